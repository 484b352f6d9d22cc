/*
 * Tests how a second cast of the magic shield is handled when one is already active. A recast can
 * arrive through a hit (Session.Cast), through the status-effect manager by hash, or through the
 * manager by template object. A recast worth less than the protection still left is refused and
 * leaves the shield untouched. A recast worth at least that much replaces both remaining and full
 * protection with its own value and restarts the shield's time. Other effects, the mod switched
 * off, and world level are checked against these same rules.
 */
using System.Text.RegularExpressions;
using ImprovedMagicShield;
using UnityEngine;
using Xunit;

// A cast is worth 50 + 2 x skill (+ 25 x world level): skill 75 gives 200, 50 gives 150, 25 gives 100.
public class RefreshTests
{
    /// <summary>
    /// The stable hash of PlaceholderWorld.OtherEffect is used both as a hit's status-effect hash
    /// and as the key for the manager, so both refresh paths reach the same effect.
    /// </summary>
    static readonly int Burning = PlaceholderWorld.OtherEffect.GetStableHashCode();

    // A shield of 200 cast on the player, 1 s of frames, then 60 damage: 140 of 200 left.
    static SE_Shield Damaged(Session session)
    {
        Session.Cast(session.Player, 75f);
        EngineLoop.Run(1f);
        Session.Hit(session.Player, 60f);
        return Session.ShieldOf(session.Player);
    }

    /// <summary>
    /// Remaining and full protection are compared exactly, but duration only to three decimals,
    /// because elapsed time is summed from float frame steps.
    /// </summary>
    static void AssertShield(SE_Shield shield, float remaining, float total, float time)
    {
        Assert.Equal(remaining, ShieldRefresh.Remaining(shield));
        Assert.Equal(total, ShieldRefresh.Capacity(shield));
        Assert.Equal(time, shield.GetDuration(), 3);
    }

    /// <summary>
    /// Counts each "got &lt;effect&gt;" line in the session log, so the count grows by one for
    /// every accepted add or refresh of that effect.
    /// </summary>
    static int Got(Session session, string effect) => Regex.Matches(session.Log.ToString(), "got " + effect).Count;

    [Fact]
    public void RecastByHit_WeakerIsRefused_StrongerRestartsTheShield()
    {
        using var session = new Session();
        var shield = Damaged(session);

        Session.Cast(session.Player, 25f);
        AssertShield(shield, 140f, 200f, 1f);
        Assert.Equal(1, Got(session, "Shield")); // the refused effect is null after the block

        // Skill 50 is worth 150, which is at least the 140 left, so the recast is accepted:
        // remaining and full both become 150 and the time drops to 0.
        Session.Cast(session.Player, 50f);
        AssertShield(shield, 150f, 150f, 0f);
        Assert.Equal(2, Got(session, "Shield"));
        // The restarted shield keeps counting time from the recast.
        EngineLoop.Run(0.5f);
        Assert.Equal(0.5f, shield.GetDuration(), 3);
    }

    [Fact]
    public void RecastByHash_EqualProtectionIsAccepted_JustBelowIsRefused_WithoutResetTimeTheGameDecides()
    {
        using var session = new Session();
        var shield = Damaged(session);
        var seman = session.Player.GetSEMan();

        Assert.Same(shield, seman.AddStatusEffect(Session.Shield, false, 0, 25f)); // game's own: no change
        AssertShield(shield, 140f, 200f, 1f);

        Assert.Null(seman.AddStatusEffect(Session.Shield, true, 0, 44.5f)); // worth 139
        AssertShield(shield, 140f, 200f, 1f);

        Assert.Null(seman.AddStatusEffect(Session.Shield, true, 0, 45f)); // worth 140
        // Worth 140 equals the 140 left, so the recast is accepted, even though this overload
        // returns null in both the refused and the accepted case.
        AssertShield(shield, 140f, 140f, 0f);
    }

    [Fact]
    public void RecastByObject_AddsWhenAbsent_HitVariantChangesOnlyWhenAccepted()
    {
        using var session = new Session();
        var seman = session.Player.GetSEMan();
        var template = ObjectDB.instance.GetStatusEffect(Session.Shield);

        // Adding by template gives the player its own copy, so later checks must use the returned
        // shield, not the template.
        var shield = (SE_Shield)seman.AddStatusEffect(template, true, 0, 75f);
        Assert.NotSame(template, shield);
        Session.Hit(session.Player, 60f);
        EngineLoop.Run(1f);

        // The hit variant 7 is applied only together with an accepted recast; skill 25 is worth
        // 100 against 140, so the variant stays 0.
        Assert.Null(seman.AddStatusEffect(template, true, 0, 25f, 7));
        Assert.Equal(0, shield.m_hitVariant);
        AssertShield(shield, 140f, 200f, 1f);

        Assert.Null(seman.AddStatusEffect(template, true, 0, 50f, 7));
        Assert.Equal(7, shield.m_hitVariant);
        AssertShield(shield, 150f, 150f, 0f);
    }

    [Fact]
    public void AnotherEffect_IsRefreshedPlainly_ByHitAndByManager_LeavingTheShieldAlone()
    {
        using var session = new Session();
        var shield = Damaged(session);
        var seman = session.Player.GetSEMan();
        // Burning is applied through a hit that carries its hash, and the effect instance is kept
        // to check its timer later.
        session.Player.RPC_Damage(0, new HitData { m_statusEffectHash = Burning });
        var burning = seman.GetStatusEffect(Burning);
        EngineLoop.Run(1f);

        // A second hit with the same hash restarts the existing Burning rather than adding
        // another, and it is logged again.
        session.Player.RPC_Damage(0, new HitData { m_statusEffectHash = Burning });
        Assert.Equal(0f, burning.GetDuration());
        Assert.Equal(2, Got(session, "Burning"));

        EngineLoop.Run(1f);
        Assert.Same(burning, seman.AddStatusEffect(Burning, true));
        Assert.Equal(0f, burning.GetDuration());
        // The shield has run through all three one-second steps untouched, so its time reads 3.
        AssertShield(shield, 140f, 200f, 3f);
    }

    [Fact]
    public void EnabledOff_WeakerRecastsRefreshAsTheGameWould_ByHitAndByManager()
    {
        using var session = new Session();
        var shield = Damaged(session);
        session.Set("1 - General", "Enabled", false);

        Session.Cast(session.Player, 25f); // game: total set to 100, damage kept, time reset
        AssertShield(shield, 40f, 100f, 0f);
        Assert.Equal(2, Got(session, "Shield"));

        EngineLoop.Run(1f);
        // With the mod off the game's own refresh applies: skill 10 is worth 70, the 60 damage is
        // kept, so 10 of 70 remain and the same shield is returned.
        Assert.Same(shield, session.Player.GetSEMan().AddStatusEffect(Session.Shield, true, 0, 10f));
        AssertShield(shield, 10f, 70f, 0f);
    }

    [Fact]
    public void WorldLevel_CountsTowardTheNewProtection()
    {
        using var session = new Session();
        var shield = Damaged(session);
        Game.m_worldLevel = 2; // worth 100 + 50 = 150 against 140; without it 100 would be refused

        Session.Cast(session.Player, 25f);
        AssertShield(shield, 150f, 150f, 0f);
    }
}
