/*
 * Tests loading and unloading the plugin. A clean start patches exactly ten game methods under the
 * plugin GUID and logs that it loaded. Once destroyed and disposed, it leaves nothing patched. A
 * start that meets another mod's rewrite of Character.RPC_Damage rolls back all its own patches,
 * stays disabled, and logs the reason.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using ImprovedMagicShield;
using Xunit;

public class LoadTests
{
    [Fact]
    public void AwakePatchesEveryHookAndLogsLoaded_OnDestroyUndoesIt()
    {
        using (var session = new Session())
        {
            // Sorting the names makes the comparison independent of patch order.
            var patched = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.PluginGuid))
                .Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n).ToArray();
            Assert.Equal(new[]
            {
                "Character.RPC_Damage", "EffectList.Create", "ObjectDB.Awake", "ObjectDB.CopyOtherDB", "Player.RPC_OnTargeted",
                "SE_Shield.Setup", "SEMan.AddStatusEffect", "SEMan.Internal_AddStatusEffect", "ZNetScene.Awake", "ZNetScene.CreateObject"
            }, patched);
            Assert.True(Plugin.IsEnabled);
            Assert.Contains("[Info: Improved Magic Shield] Improved Magic Shield 1.2.2 loaded.", session.Log.ToString());
            UnityEngine.Object.Destroy(session.Plugin.gameObject);
            Assert.False(Plugin.IsEnabled);
        }
        // After the Session is disposed, no owner has patches left.
        Assert.Empty(Session.PatchOwners());
    }

    // Another mod that rewrote the hit path's refresh block leaves the transpiler nothing to match.
    static IEnumerable<CodeInstruction> DropRefresh(IEnumerable<CodeInstruction> code) =>
        code.Select(i => i.Calls(AccessTools.Method(typeof(StatusEffect), nameof(StatusEffect.ResetTime)))
            ? new CodeInstruction(OpCodes.Pop).MoveLabelsFrom(i) : i);

    [Fact]
    public void AFailedStepUnpatchesEverythingAndLeavesTheModOff()
    {
        var other = new Harmony("other.mod");
        // The other mod's transpiler turns every StatusEffect.ResetTime call into a Pop and keeps
        // that call's labels, so jumps still land.
        other.Patch(AccessTools.Method(typeof(Character), nameof(Character.RPC_Damage)),
            transpiler: new HarmonyMethod(typeof(LoadTests), nameof(DropRefresh)));
        try
        {
            using var session = new Session();
            // Only the other mod's patch survives: whatever the plugin patched before failing was
            // undone.
            Assert.Equal(new[] { "other.mod" }, Session.PatchOwners());
            Assert.False(Plugin.IsEnabled);
            Assert.Contains("[Error: Improved Magic Shield] Improved Magic Shield disabled: incompatible status-effect hooks.", session.Log.ToString());
            Assert.Contains("Expected exactly one Character.RPC_Damage existing-effect refresh block; found 0.", session.Log.ToString());
        }
        finally { other.UnpatchAll("other.mod"); }
    }
}
