// Test helper: a fresh placeholder world with the plugin loaded as the loader loads it, its settings
// from a new config file, and the console (where the plugin and the engine log) captured.
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using ImprovedMagicShield;
using UnityEngine;
using Xunit;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

sealed class Session : IDisposable
{
    public static readonly int Shield = PlaceholderWorld.ShieldEffect.GetStableHashCode();
    readonly TextWriter console = Console.Out;
    public readonly StringWriter Log = new StringWriter();
    public readonly Player Player;
    public readonly Plugin Plugin;

    // The displays named are turned on, as a player would in the config file.
    public Session(params string[] displays)
    {
        if (Directory.Exists("BepInEx")) Directory.Delete("BepInEx", true);
        Console.SetOut(Log);
        Player = PlaceholderWorld.Create();
        Chainloader.PluginInfos.Clear();
        Plugin = Chainloader.LoadPlugin<Plugin>();
        foreach (var display in displays) Display(display);
    }

    public void Set<T>(string section, string key, T value)
    {
        Assert.True(Plugin.Config.TryGetEntry(section, key, out BepInEx.Configuration.ConfigEntry<T> entry));
        entry.Value = value;
    }

    public void Display(string key, bool on = true) => Set("2 - Display", key, on);

    // A cast reaching the character by a hit, worth 50 + 2 per skill level (see the placeholder world).
    public static void Cast(Character target, float skillLevel) =>
        target.RPC_Damage(0, new HitData { m_statusEffectHash = Shield, m_skillLevel = skillLevel });

    public static void Hit(Character target, float damage) => target.RPC_Damage(0, new HitData { m_damage = damage });

    public static SE_Shield ShieldOf(Character character) => (SE_Shield)character.GetSEMan().GetStatusEffect(Shield);

    public static GameObject Find(string name) =>
        Resources.FindObjectsOfTypeAll<GameObject>().FirstOrDefault(o => o.name == name && o.activeInHierarchy);

    public static string[] PatchOwners() => Harmony.GetAllPatchedMethods()
        .SelectMany(m => Harmony.GetPatchInfo(m).Owners).Distinct().ToArray();

    public void Dispose()
    {
        if (Plugin) UnityEngine.Object.Destroy(Plugin.gameObject);
        Console.SetOut(console);
    }
}
