/*
 * Tests the shield appearance feature end to end through Session and EngineLoop. Turning the Magic
 * Shield Effect setting on restyles the bubble and the effect prefabs that shields start. Turning
 * it off puts back the original materials, mesh, light and particles. A conflicting plugin or an
 * error suspends the effect and logs a warning the tests count. The helpers give every prefab a
 * light of intensity 2, so a restyled light reads 0.7 and an untouched one reads 2. Each test owns
 * a Session in a using block, and the error test also patches VisualState.Apply process-wide until
 * its finally block.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using ImprovedMagicShield.Visuals;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class AppearanceTests
{
    /// <summary>
    /// Original is how Looks prints the untouched bubble: first material colour, light intensity,
    /// then sphere width. Conflict and Fault are the log fragments that Count looks for.
    /// </summary>
    const string Section = "3 - Magic Shield", Conflict = "Magic Shield Effect suspended", Fault = "after an error", Original = "RGBA(0.6, 0.3, 1, 0.8) 2 2";

    /// <summary>
    /// A test plugin with two config entries that the mod reads as a shield control. The conflict
    /// test shows that with both entries true it suspends the effect, and with either one false it
    /// does not.
    /// </summary>
    [BepInPlugin("Belbevel.EffectsControl", "EffectsControl", "1.0")]
    sealed class EffectsControl : BaseUnityPlugin
    {
        internal ConfigEntry<bool> Enabled, MagicShield;
        void Awake() { Enabled = Config.Bind("1. General", "Enable mod", true, ""); MagicShield = Config.Bind("1. General", "Magic shield", true, ""); }
    }

    /// <summary>
    /// One frame is run so the changed setting is applied before the caller asserts.
    /// </summary>
    static void Effect(Session session, bool on = true) { session.Set(Section, "Magic Shield Effect", on); EngineLoop.RunFrame(); }
    /// <summary>
    /// Only metadata is registered, with no instance, which is enough for the mod to notice the
    /// plugin by GUID or by name.
    /// </summary>
    static void Register(string guid, string name) => Chainloader.PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, name, "1.0") };
    /// <summary>
    /// Splitting on the text gives one more piece than there are occurrences: a log holding it
    /// twice splits into three pieces, giving 2.
    /// </summary>
    static int Count(Session session, string text) => session.Log.ToString().Split(text).Length - 1;
    /// <summary>
    /// Rounded to three places so that a light scaled in floats, such as 2 × 0.35, compares equal
    /// to 0.7.
    /// </summary>
    static double Lit(Component c) => Math.Round(c.GetComponent<Light>().intensity, 3);

    static GameObject Prefab(string name) { var prefab = GameObject.CreatePrefab(name); prefab.AddComponent<Light>().intensity = 2f; return prefab; }

    static SE_Shield ShieldWith(params GameObject[] prefabs) => new SE_Shield
        { name = prefabs[0].name, m_absorbDamage = 50f, m_startEffects = { m_effectPrefabs = prefabs.Select(p => new EffectList.EffectData { m_prefab = p }).ToArray() } };

    /// <summary>
    /// The sphere's width is how ovality shows up: 2 originally, and 1.5 after Ovality 50 in the
    /// first test.
    /// </summary>
    static string Looks(Transform bubble)
    {
        var sphere = bubble.Find("Sphere");
        return $"{sphere.GetComponent<MeshRenderer>().sharedMaterials[0].GetColor("_Color")} {Lit(bubble)} {sphere.GetComponent<MeshFilter>().sharedMesh.bounds.size.x}";
    }

    static Transform Bubble(Session session) { Session.Cast(session.Player, 0); return Session.Find("ShieldBubble(Clone)").transform; }

    [Fact]
    public void EffectRestylesTheBubble_OffRestoresIt_ASubtleShieldPluginSuspendsIt()
    {
        using var session = new Session();
        var bubble = Bubble(session);
        foreach (var (key, value) in new[] { ("Color", 120), ("Glow", 50), ("Opacity", 50), ("Light brightness", 35), ("Ovality", 50) })
            session.Set(Section, key, value);
        Effect(session);
        // The light goes from 2 to 0.7, which is 35% of it, and alpha goes from 0.8 to 0.4, half
        // of it, matching the brightness and opacity set above.
        Assert.Equal("RGBA(0, 0.5, 0, 0.4) 0.7 1.5", Looks(bubble));
        Effect(session, false);
        Assert.Equal(Original, Looks(bubble));

        // A GUID containing subtleshield is enough to suspend the effect: the look returns to
        // Original, and half a second of frames warns only once.
        Register("a.subtleshield", "A");
        Effect(session);
        EngineLoop.Run(0.5f);
        Assert.Equal((Original, 1), (Looks(bubble), Count(session, Conflict)));
    }

    [Fact]
    public void OffPutsBackEveryOriginalAndReleasesTheClones_SoDoesABrokenShieldsBubble()
    {
        using var session = new Session();
        var bubble = Bubble(session);
        var renderers = bubble.GetComponentsInChildren<Renderer>();
        // Compared by reference: restyling swaps these for clones, and turning the effect off must
        // hand back the very same objects.
        Object[] Parts() => renderers.Select(r => r.sharedMaterials[0]).Append<Object>(bubble.GetComponentInChildren<MeshFilter>().sharedMesh).ToArray();
        // Reads the colour of the first live particle, which restyling changes as well.
        Color32 Spark() { var live = new ParticleSystem.Particle[1]; bubble.GetComponent<ParticleSystem>().GetParticles(live); return live[0].startColor; }
        var (originals, spark) = (Parts(), Spark());
        session.Set(Section, "Opacity", 0);
        Effect(session);
        var clones = Parts();
        // Opacity 0 hides every renderer through forceRenderingOff.
        Assert.All(renderers, r => Assert.True(r.forceRenderingOff));
        Assert.NotEqual(spark, Spark());

        Effect(session, false);
        Assert.Equal(originals, Parts());
        Assert.All(renderers, r => Assert.False(r.forceRenderingOff));
        Assert.Equal(spark, Spark());
        // Unity's bool conversion is false for destroyed objects, so every clone was released.
        Assert.All(clones, clone => Assert.False(clone));

        Effect(session);
        clones = Parts();
        // A 100-point hit breaks the shield, and one frame later the bubble is gone along with the
        // clones applied to it.
        Session.Hit(session.Player, 100);
        EngineLoop.RunFrame();
        Assert.False(bubble);
        Assert.All(clones, clone => Assert.False(clone));
    }

    [Fact]
    public void EffectsAreFoundAtSetupAndNetworkCreation_ExceptThoseHoldingACharacterOrPiece()
    {
        using var session = new Session();
        // Ward is a plain effect, Totem holds a Piece, and Wisp holds a Character on an inactive
        // child. Only the Ward clones are expected to be restyled.
        var (ward, piece, creature) = (Prefab("Ward"), Prefab("Totem"), Prefab("Wisp"));
        piece.AddComponent<Piece>();
        var body = new GameObject("Body");
        body.SetActive(false);
        body.transform.SetParent(creature.transform, false);
        body.AddComponent<Character>();
        Effect(session);
        // A shield missing from the database: its lists are learned when it is set up, and a
        // catalog rebuild due in the same frame keeps them.
        ObjectDB.instance.CopyOtherDB(ObjectDB.instance);
        session.Player.GetSEMan().AddStatusEffect(ShieldWith(ward, piece, creature));
        ZNetScene.instance.m_prefabs.Add(ward);
        // Ward is registered with the network scene and spawned, so the network creation path
        // finds it too, giving the fourth entry.
        PlaceholderWorld.Spawn("Ward", Vector3.one);
        EngineLoop.RunFrame();
        // Only objects in a valid scene count, which leaves out the prefabs themselves. The three
        // start effects come first, then the spawned Ward.
        Assert.Equal(new[] { "Ward(Clone) 0.7", "Totem(Clone) 2", "Wisp(Clone) 2", "Ward(Clone) 0.7" },
            Resources.FindObjectsOfTypeAll<Light>().Where(l => l.gameObject.scene.IsValid()).Select(l => l.name + " " + Lit(l)));
    }

    [Fact]
    public void CatalogIsRebuiltWhenTheDatabaseIsCopiedOrWakesOrTheSceneWakes()
    {
        using var session = new Session();
        Effect(session);
        // Each round adds a shield after the catalog was last built. Its effect therefore stays at
        // 2 until that round's reload rebuilds the catalog.
        foreach (var (name, reload) in new (string, Action)[]
        {
            ("Aura", () => ObjectDB.instance.CopyOtherDB(ObjectDB.instance)),
            ("Halo", () => { var list = ObjectDB.instance.m_StatusEffects; new GameObject("DB").AddComponent<ObjectDB>().m_StatusEffects = list; }),
            ("Mist", () => new GameObject("Scene").AddComponent<ZNetScene>())
        })
        {
            var prefab = Prefab(name);
            // The instance is made before its shield exists, so the catalog rebuild has to restyle
            // an object already in the scene.
            var effect = Object.Instantiate(prefab).transform;
            ObjectDB.instance.m_StatusEffects.Add(ShieldWith(prefab));
            EngineLoop.RunFrame();
            Assert.Equal(2, Lit(effect));
            reload();
            EngineLoop.RunFrame();
            Assert.Equal(0.7, Lit(effect));
        }
    }

    [Fact]
    public void ConflictingShieldControlsSuspendTheEffect_WarningOncePerEpisode()
    {
        using var session = new Session();
        var bubble = Bubble(session);
        Effect(session);
        // Runs a tenth of a second, then checks the bubble's light and the total number of
        // conflict warnings so far.
        void Expect(double light, int warnings) { EngineLoop.Run(0.1f); Assert.Equal((light, warnings), (Lit(bubble), Count(session, Conflict))); }
        // Matched by display name this time, with an unrelated GUID.
        Register("b", "SubtleShield");
        Expect(2, 1);
        Chainloader.PluginInfos.Remove("b");
        Expect(0.7, 1);

        // Leaving and re-entering a conflict starts a new episode, hence the second warning.
        var control = Chainloader.LoadPlugin<EffectsControl>();
        Expect(2, 2);
        control.MagicShield.Value = false;
        Expect(0.7, 2);
        (control.MagicShield.Value, control.Enabled.Value) = (true, false);
        // With Enabled false the control is off, so the effect stays on even though MagicShield is
        // true.
        Expect(0.7, 2);
        // Settings that can't be read count as a conflict.
        Chainloader.PluginInfos["Belbevel.EffectsControl"].Instance = null;
        Expect(2, 3);
    }

    /// <summary>
    /// Static because the Harmony prefix must be a static method. It is read on each call of
    /// VisualState.Apply.
    /// </summary>
    static bool fail;
    static void Fail() { if (fail) throw new InvalidOperationException("test fault"); }

    [Fact]
    public void AnErrorWhileApplyingSuspendsUntilTurnedOffAndOn_WarningFiveTimesAtMost()
    {
        var harmony = new Harmony("tests.appearance");
        // Fail becomes a prefix, so Apply throws whenever fail is set.
        harmony.Patch(typeof(VisualState).GetMethod(nameof(VisualState.Apply)), new HarmonyMethod(((Action)Fail).Method));
        // The patch is process-wide, so the finally block resets the flag and removes the patch
        // even when an assertion fails.
        try
        {
            using var session = new Session();
            var bubble = Bubble(session);
            Effect(session);
            fail = true;
            // Half a second of failures, then half a second without: the effect stays suspended at
            // Original and warns once.
            EngineLoop.Run(0.5f);
            fail = false;
            EngineLoop.Run(0.5f);
            Assert.Equal((Original, 1), (Looks(bubble), Count(session, Fault)));
            // Only switching the effect off and on again resumes it.
            Effect(session, false);
            Effect(session);
            Assert.Equal(0.7, Lit(bubble));

            fail = true;
            // Six more failing episodes bring the total, the earlier warning included, only to 5,
            // so warnings stop at five.
            for (var i = 0; i < 6; i++) { Effect(session, false); Effect(session); }
            Assert.Equal(5, Count(session, Fault));
        }
        finally { fail = false; harmony.UnpatchSelf(); }
    }
}
