/*
 * Tests the resource bar that shows the local player's shield as "remaining / full" on the HUD.
 * Its fill is the fraction left, and its width is full protection divided by the "Protection per
 * segment" setting, times 32. The bar stays opaque for five quiet seconds and then fades out over
 * half a second, after which Find no longer returns it. Damage, an accepted recast, or an alerted
 * enemy in view that targets the player brings it back. The tests also cover the states that hide
 * it and a HUD whose layout cannot be cloned.
 */
using System;
using System.Linq;
using ImprovedMagicShield;
using TMPro;
using UnityEngine;
using Xunit;

public class ShieldBarTests
{
    const string BarName = "ImprovedMagicShield.ResourceBar", Segment = "Protection per segment";

    /// <summary>
    /// Looks the bar up by name each time, because it is removed once faded or hidden, and a cached
    /// reference would go stale.
    /// </summary>
    static GameObject Bar() => Session.Find(BarName);

    /// <summary>
    /// Every GuiBar under the bar must show the same fill and width, so the check loops over all of
    /// them.
    /// </summary>
    static void AssertBar(string caption, double fill, double width)
    {
        var bar = Bar();
        Assert.NotNull(bar);
        Assert.Equal(caption, bar.GetComponentInChildren<TMP_Text>().text);
        foreach (var gui in bar.GetComponentsInChildren<GuiBar>())
        {
            Assert.Equal(fill, gui.m_value, 3);
            Assert.Equal(width, gui.m_width, 3);
        }
    }

    static float Alpha() => Bar().GetComponent<CanvasGroup>().alpha;

    [Fact]
    public void OwnShieldShowsRemainingOverFull_FadesWhenQuiet_ReturnsWhenAnAlertedEnemyTargetsYou()
    {
        using var session = new Session();
        Session.Cast(session.Player, 75);
        EngineLoop.Run(0.1f);
        // 200 of 200 fills the bar, and 128 is the width the default segment setting gives for 200
        // full protection.
        AssertBar("200 / 200", 1, 128);
        Assert.Same(Hud.instance.m_rootObject.transform, Bar().transform.parent);
        var fast = Bar().GetComponentsInChildren<GuiBar>().Single(b => b.name == "BarFast");
        Assert.Equal(new Color(0.68f, 0.35f, 0.90f, 1f), fast.m_color);

        Session.Hit(session.Player, 60);
        EngineLoop.Run(0.1f);
        // After 60 damage, 140 / 200 gives a fill of 0.7 while the width stays tied to the full
        // 200.
        AssertBar("140 / 200", 0.7, 128);
        EngineLoop.Run(6f);
        Assert.Null(Bar());

        // An alerted enemy 10 units away brings the faded bar back with the same values.
        PlaceholderWorld.Spawn("Greyling", new Vector3(0f, 0f, 10f)).GetBaseAI().SetAlerted(true);
        EngineLoop.Run(0.1f);
        AssertBar("140 / 200", 0.7, 128);
        session.Set("2 - Display", Segment, 100);
        EngineLoop.RunFrame();
        // A segment setting of 100 gives 200 / 100 = 2 segments of 32, so the width is 64, applied
        // on the very next frame.
        AssertBar("140 / 200", 0.7, 64);
    }

    [Fact]
    public void OpaqueForFiveQuietSeconds_HalfAt5_25_GoneAt5_5_DamageAndRecastRestartTheCount()
    {
        using var session = new Session();
        const float dt = 0.25f; // exact in float, so shield time lands on the boundaries
        Session.Cast(session.Player, 75);
        EngineLoop.RunFrame(dt); // first sight of the shield: quiet time 0
        EngineLoop.Run(5f, dt);
        // Exactly five quiet seconds have passed, and the bar is still fully opaque.
        Assert.Equal(1f, Alpha());
        EngineLoop.RunFrame(dt);
        // One more 0.25 s frame is halfway through the half-second fade.
        Assert.Equal(0.5f, Alpha(), 3);
        EngineLoop.RunFrame(dt);
        Assert.Null(Bar());

        // Damage restarts the quiet count, so the bar again lasts five seconds plus the fade.
        Session.Hit(session.Player, 10);
        EngineLoop.RunFrame(dt);
        EngineLoop.Run(5f, dt);
        Assert.Equal(1f, Alpha());
        EngineLoop.Run(0.5f, dt);
        Assert.Null(Bar());

        // Skill 75 is worth 200, against the 190 left after the 10 damage, so the recast is
        // accepted.
        Session.Cast(session.Player, 75); // accepted refresh resets the shield's time: counted from the recast
        EngineLoop.RunFrame(dt);
        Assert.Equal(1f, Alpha());
        EngineLoop.Run(5.5f, dt);
        Assert.Null(Bar());
    }

    [Fact]
    public void OnlyAnAlertedTargetingNotificationForTheLocalPlayerWithTheModOnRevealsTheBar()
    {
        using var session = new Session();
        Session.Cast(session.Player, 75);
        EngineLoop.Run(6f);
        Assert.Null(Bar());

        // Each notification below should not reveal the bar: the alerted enemy is out of view, the
        // near one is calm, the targeted player is someone else, the flags mean sensed only, or
        // the mod is off at that moment.
        PlaceholderWorld.Spawn("Greyling", new Vector3(0f, 0f, 40f)).GetBaseAI().SetAlerted(true); // beyond view range
        var calm = PlaceholderWorld.Spawn("Greyling", new Vector3(0f, 0f, 5f)); // not alerted
        ((Player)PlaceholderWorld.Spawn("Player", new Vector3(3f, 0f, 0f))).RPC_OnTargeted(0, false, true);
        session.Player.RPC_OnTargeted(0, true, false); // sensed only
        session.Set("1 - General", "Enabled", false);
        session.Player.RPC_OnTargeted(0, false, true);
        session.Set("1 - General", "Enabled", true);
        EngineLoop.Run(0.5f);
        Assert.Null(Bar());

        // Alerting the nearby enemy alone is enough to bring the bar back at full opacity on the
        // next frame.
        calm.GetBaseAI().SetAlerted(true);
        EngineLoop.RunFrame();
        Assert.Equal(1f, Alpha());
    }

    [Fact]
    public void HiddenWithoutShield_DeadTeleporting_HudHidden_InCutscene_SettingOff_ModOff()
    {
        using var session = new Session();
        var player = session.Player;
        EngineLoop.RunFrame();
        Assert.Null(Bar());
        Session.Cast(player, 75);
        (Action on, Action off)[] states =
        {
            (() => player.m_health = 0f, () => player.m_health = 100f),
            (() => player.m_teleporting = true, () => player.m_teleporting = false),
            (() => Hud.instance.m_userHidden = true, () => Hud.instance.m_userHidden = false),
            (() => player.m_inCutscene = true, () => player.m_inCutscene = false),
            (() => session.Display("Show local shield bar", false), () => session.Display("Show local shield bar")),
            (() => session.Set("1 - General", "Enabled", false), () => session.Set("1 - General", "Enabled", true)),
        };
        // Each state must hide the bar in the frame after it is set, and the bar must return once
        // that state is undone.
        for (var i = 0; i < states.Length; i++)
        {
            EngineLoop.RunFrame();
            Assert.NotNull(Bar());
            states[i].on();
            EngineLoop.RunFrame();
            Assert.True(Bar() == null, "state " + i);
            states[i].off();
        }
        // A 200 hit breaks the shield, and the bar goes with it.
        Session.Hit(player, 200); // breaks the shield
        EngineLoop.Run(0.1f);
        Assert.Null(Bar());
    }

    [Fact]
    public void WidthFollowsTheAppliedFullProtection_FrameAddsBorder_CaptionFitsAShortFrame()
    {
        using var session = new Session();
        Session.Cast(session.Player, 75);
        // A segment setting of 10 gives 200 / 10 = 20 segments of 32, so the bar is 640 wide; the
        // frame adds 16 more, making 656.
        session.Set("2 - Display", Segment, 10);
        EngineLoop.RunFrame();
        var text = Bar().GetComponentInChildren<TMP_Text>();
        AssertBar("200 / 200", 1, 640);
        Assert.Equal(656f, ((RectTransform)Bar().transform).rect.width, 3);
        Assert.Equal(640f, text.rectTransform.rect.width, 3);

        session.Set("2 - Display", Segment, 500);
        Session.Cast(session.Player, 125); // a stronger recast: 300
        EngineLoop.RunFrame();
        // A segment setting of 500 gives 300 / 500 × 32 = 19.2, which is narrower than the
        // caption.
        AssertBar("300 / 300", 1, 19.2);
        // When the bar is too short, the caption box grows to the text's preferred width plus 8.
        Assert.Equal(text.GetPreferredValues("300 / 300").x + 8f, text.rectTransform.rect.width, 3);
    }

    [Fact]
    public void AHudThatCannotBeClonedWarnsOnce_AndShieldRulesStay()
    {
        using var session = new Session();
        var hud = Hud.instance;
        // Moving the Eitr text out of the Eitr subtree makes the native HUD impossible to clone.
        hud.m_eitrText.transform.SetParent(hud.m_staminaBar2Root, false); // Eitr text outside the Eitr subtree
        Session.Cast(session.Player, 75);
        EngineLoop.Run(1f);
        Session.Cast(session.Player, 0); // weaker recast: refused
        Session.Hit(session.Player, 60);
        EngineLoop.Run(1f);

        // The failure is logged once over all frames, and FindObjectsOfTypeAll shows that no bar
        // exists, not even an inactive one.
        Assert.Single(session.Log.ToString().Split('\n'), l => l.Contains("native resource HUD could not be cloned"));
        Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<GameObject>(), o => o.name == BarName);
        // The plugin stays enabled: the recast worth 50 was refused, so after the 60 hit the
        // shield shows 140 of 200.
        Assert.True(Plugin.IsEnabled);
        var shield = Session.ShieldOf(session.Player);
        Assert.Equal(140f, ShieldRefresh.Remaining(shield));
        Assert.Equal(200f, ShieldRefresh.Capacity(shield));
    }
}
