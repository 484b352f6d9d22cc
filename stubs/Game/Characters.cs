// Stand-in for the host game's characters and status effects (not the game itself): effects with their
// time, level and effect objects, the magic shield that absorbs damage, each character's status-effect
// manager, characters taking hits, the local player and creature AI that alerts on the player.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    public float m_ttl;
    public EffectList m_startEffects = new EffectList();
    public EffectList m_stopEffects = new EffectList();
    protected Character m_character;
    protected float m_time;
    private GameObject[] m_startEffectInstances = new GameObject[0];

    public int NameHash() => name.GetStableHashCode();
    public float GetDuration() => m_time;
    public void ResetTime() => m_time = 0f;
    public virtual void SetLevel(int itemLevel, float skillLevel) { }

    public virtual void Setup(Character character)
    {
        m_character = character;
        m_startEffectInstances = m_startEffects.Create(character.transform.position, character.transform.rotation, character.transform);
    }

    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public virtual void OnDamaged(HitData hit) { }

    public virtual void Stop()
    {
        foreach (var instance in m_startEffectInstances) Object.Destroy(instance);
        m_stopEffects.Create(m_character.transform.position, m_character.transform.rotation);
    }

    // Each character gets its own copy of the database's effect.
    public StatusEffect Clone() => (StatusEffect)Copy();
}

public class SE_Shield : StatusEffect
{
    public float m_absorbDamage;
    public float m_absorbDamagePerSkillLevel;
    public float m_absorbDamageWorldLevel;
    public short m_hitVariant;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_breakEffects = new EffectList();
    private float m_totalAbsorbDamage;
    private float m_damage;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Setup(Character character) => base.Setup(character);

    public override void SetLevel(int itemLevel, float skillLevel)
    {
        m_totalAbsorbDamage = m_absorbDamage + m_absorbDamagePerSkillLevel * skillLevel;
        if (Game.m_worldLevel > 0) m_totalAbsorbDamage += m_absorbDamageWorldLevel * Game.m_worldLevel;
    }

    public override bool IsDone() => base.IsDone() || m_damage >= m_totalAbsorbDamage;

    // The shield takes the whole hit; once its damage reaches its total it breaks.
    public override void OnDamaged(HitData hit)
    {
        if (m_damage >= m_totalAbsorbDamage) return;
        // One damage number stands for the whole hit here; the game's HitData holds its damage
        // split by type.
        m_damage += hit.m_damage;
        hit.m_damage = 0f;
        var body = m_character.transform;
        m_hitEffects.Create(body.position, body.rotation, body);
        if (m_damage >= m_totalAbsorbDamage) m_breakEffects.Create(body.position, body.rotation);
    }
}

public class SEMan
{
    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character) { m_character = character; }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(effect => effect.NameHash() == nameHash);

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f) =>
        Internal_AddStatusEffect(nameHash, resetTime, itemLevel, skillLevel, 0);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private StatusEffect Internal_AddStatusEffect(int nameHash, bool resetTime, int itemLevel, float skillLevel, short variant)
    {
        var existing = GetStatusEffect(nameHash);
        if (existing != null) return Refresh(existing, resetTime, itemLevel, skillLevel);
        var template = ObjectDB.instance.GetStatusEffect(nameHash);
        return template == null ? null : AddStatusEffect(template, resetTime, itemLevel, skillLevel, variant);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short variant = 0)
    {
        var existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null) return Refresh(existing, resetTime, itemLevel, skillLevel);
        var effect = statusEffect.Clone();
        m_statusEffects.Add(effect);
        effect.Setup(m_character);
        effect.SetLevel(itemLevel, skillLevel);
        return effect;
    }

    private static StatusEffect Refresh(StatusEffect effect, bool resetTime, int itemLevel, float skillLevel)
    {
        if (!resetTime) return effect;
        effect.ResetTime();
        effect.SetLevel(itemLevel, skillLevel);
        return effect;
    }

    public void Update(float dt)
    {
        foreach (var effect in m_statusEffects.ToArray())
        {
            effect.UpdateStatusEffect(dt);
            if (!effect.IsDone()) continue;
            m_statusEffects.Remove(effect);
            effect.Stop();
        }
    }

    public void OnDamaged(HitData hit)
    {
        foreach (var effect in m_statusEffects.ToArray()) effect.OnDamaged(hit);
    }
}

public class HitData
{
    public float m_damage;
    public int m_statusEffectHash;
    public int m_itemLevel;
    public float m_skillLevel;
}

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public bool m_boss;
    public float m_health = 100f;
    public float m_height = 1.8f;
    protected SEMan m_seman;
    private BaseAI m_baseAI;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_seman = new SEMan(this);
        m_baseAI = GetComponent<BaseAI>();
    }

    private void OnDestroy() => s_characters.Remove(this);

    // Status effects run on the peer that owns the character.
    private void Update()
    {
        if (GetComponent<ZNetView>().IsOwner()) m_seman.Update(Time.deltaTime);
    }

    public static List<Character> GetAllCharacters() => s_characters;
    public SEMan GetSEMan() => m_seman;
    public BaseAI GetBaseAI() => m_baseAI;
    public bool IsBoss() => m_boss;
    public bool IsDead() => m_health <= 0f;
    public Vector3 GetTopPoint() => transform.position + Vector3.up * m_height;

    // A hit's status effect is added, or refreshed when the character has it already; then the
    // character's effects take the hit and what is left is taken from health.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead()) return;
        SEMan seman = m_seman;
        int effectHash = hit.m_statusEffectHash;
        float healthBefore = m_health;
        Vector3 point = GetTopPoint();
        if (effectHash != 0)
        {
            StatusEffect effect = seman.GetStatusEffect(effectHash);
            if (effect == null)
            {
                effect = seman.AddStatusEffect(effectHash, false, hit.m_itemLevel, hit.m_skillLevel);
            }
            else
            {
                effect.ResetTime();
                effect.SetLevel(hit.m_itemLevel, hit.m_skillLevel);
            }
            if (effect != null) Debug.Log(m_name + " got " + effect.name + " at " + point);
        }
        seman.OnDamaged(hit);
        // Health is a plain field cut by the raw damage left after the effects; the game keeps
        // health in the character's network object and applies resistances and armour first.
        m_health = healthBefore - hit.m_damage;
    }
}

public class Player : Character
{
    public static Player m_localPlayer;
    public bool m_teleporting;
    public bool m_inCutscene;

    public bool IsTeleporting() => m_teleporting;
    public bool InCutscene() => m_inCutscene;

    // An enemy that sensed or is alerted to this player tells it that it is targeted.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_OnTargeted(long sender, bool sensed, bool alerted)
    {
        if (this == m_localPlayer && alerted) Debug.Log("An alerted enemy targets you.");
    }
}

public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 30f;
    private bool m_alerted;
    private Character m_targetCreature;

    public bool IsAlerted() => m_alerted;
    public bool HaveTarget() => m_targetCreature;
    public void SetAlerted(bool alerted) => m_alerted = alerted;

    // An alerted creature takes the local player in view as its target and tells the player.
    private void Update()
    {
        if (!m_alerted) m_targetCreature = null;
        if (!m_alerted || m_targetCreature && !m_targetCreature.IsDead()) return;
        var player = Player.m_localPlayer;
        if (!player || player.IsDead() || Vector3.Distance(player.transform.position, transform.position) > m_viewRange) return;
        m_targetCreature = player;
        player.RPC_OnTargeted(GetComponent<ZNetView>().GetZDO().GetOwner(), false, true);
    }
}
