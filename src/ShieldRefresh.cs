/*
 * Reads and writes the shield effect's private total and damage fields by reflection to compute
 * remaining and full protection, and gates shield refreshes. RefreshFromHit and
 * InterceptManagerRefresh only reset a shield when its full protection is at least what remains,
 * so a weaker cast cannot replace a stronger one. VerifyFields checks those fields exist as
 * floats; the other members cast without checking.
 */
using System;
using System.Reflection;

namespace ImprovedMagicShield;

internal static class ShieldRefresh
{
    private static readonly FieldInfo total = typeof(SE_Shield).GetField("m_totalAbsorbDamage", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo damage = typeof(SE_Shield).GetField("m_damage", BindingFlags.Instance | BindingFlags.NonPublic);

    internal static void VerifyFields()
    {
        if (total == null || damage == null || total.FieldType != typeof(float) || damage.FieldType != typeof(float))
            throw new MissingFieldException("SE_Shield protection fields are incompatible.");
    }

    internal static float FullProtection(SE_Shield shield, float skillLevel)
    {
        // For example, base 10, 2 per skill level at level 20, and 5 per world level at level 2
        // give 10 + 40 + 10 = 60.
        float full = shield.m_absorbDamage + shield.m_absorbDamagePerSkillLevel * skillLevel;
        if (Game.m_worldLevel > 0) full += shield.m_absorbDamageWorldLevel * Game.m_worldLevel;
        return full;
    }

    // A shield is only refreshed when its full protection is at least the protection that remains.
    internal static bool TryRefresh(SE_Shield shield, int itemLevel, float skillLevel)
    {
        float full = FullProtection(shield, skillLevel);
        // This can be negative, for example total 30 and damage 40 gives −10.
        float remaining = (float)total.GetValue(shield) - (float)damage.GetValue(shield);
        // The negated comparison also refuses when either value is NaN.
        if (!(full >= remaining)) return false;
        shield.ResetTime();
        shield.SetLevel(itemLevel, skillLevel);
        damage.SetValue(shield, 0f);
        return true;
    }

    /// <summary>
    /// Clamped so absorbed overflow never shows as negative.
    /// </summary>
    internal static float Remaining(SE_Shield shield) =>
        Math.Max(0f, (float)total.GetValue(shield) - (float)damage.GetValue(shield));

    internal static float Capacity(SE_Shield shield) => (float)total.GetValue(shield);

    internal static SE_Shield FindShield(Character character)
    {
        foreach (StatusEffect effect in character.GetSEMan().GetStatusEffects())
            if (effect is SE_Shield shield) return shield;
        return null;
    }

    internal static StatusEffect RefreshFromHit(StatusEffect effect, HitData hit)
    {
        if (Plugin.IsEnabled && effect is SE_Shield shield)
        {
            // A refused shield refresh returns null; other effects always reset time and level.
            if (!TryRefresh(shield, hit.m_itemLevel, hit.m_skillLevel)) return null;
        }
        else
        {
            effect.ResetTime();
            effect.SetLevel(hit.m_itemLevel, hit.m_skillLevel);
        }
        return effect;
    }

    internal static bool InterceptManagerRefresh(SEMan manager, int hash, bool resetTime,
        int itemLevel, float skillLevel, short variant, ref StatusEffect result)
    {
        // True means the call is not intercepted; a shield refreshed with reset time returns false
        // with a null result whether or not it refreshed, and takes the variant only on success.
        if (!Plugin.IsEnabled || !resetTime || manager.GetStatusEffect(hash) is not SE_Shield shield) return true;
        if (TryRefresh(shield, itemLevel, skillLevel)) shield.m_hitVariant = variant;
        result = null;
        return false;
    }
}
