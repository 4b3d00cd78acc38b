// Stand-in for the game's status effects: SEMan (add by hash or by effect as a clone then Setup, reset
// on a repeat, update every frame, stop and remove past the time to live), StatusEffect and SE_Stats
// (ticking health, damage modifiers, fall damage and speed). Plain host behaviour; not the game.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class SEMan
{
    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character) { m_character = character; }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects.ToList();
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.FirstOrDefault(se => se.NameHash() == nameHash);
    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect template = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return template != null ? AddStatusEffect(template, resetTime, itemLevel, skillLevel) : null;
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null)
        {
            if (resetTime) existing.ResetTime();
            return existing;
        }
        StatusEffect added = statusEffect.Clone();
        m_statusEffects.Add(added);
        added.Setup(m_character);
        return added;
    }

    public bool RemoveStatusEffect(int nameHash)
    {
        StatusEffect se = GetStatusEffect(nameHash);
        if (se == null) return false;
        se.Stop();
        m_statusEffects.Remove(se);
        return true;
    }

    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToList())
        {
            se.m_time += dt;
            se.UpdateStatusEffect(dt);
            if (!se.IsDone()) continue;
            se.Stop();
            m_statusEffects.Remove(se);
        }
    }

    public void ModifyFallDamage(float baseDamage, ref float damage)
    {
        foreach (SE_Stats se in m_statusEffects.OfType<SE_Stats>()) damage += baseDamage * se.m_fallDamageModifier;
        damage = Mathf.Max(0f, damage);
    }

    public void ApplyStatusEffectSpeedMods(ref float speed)
    {
        float mod = m_statusEffects.OfType<SE_Stats>().Sum(se => se.m_speedModifier);
        speed *= Mathf.Max(0f, 1f + mod);
    }

    internal void ApplyDamageMods(ref HitData.DamageTypes damage)
    {
        foreach (SE_Stats se in m_statusEffects.OfType<SE_Stats>())
            foreach (HitData.DamageModPair pair in se.m_mods ?? new List<HitData.DamageModPair>())
                damage.Scale(pair.m_type, pair.m_modifier switch
                {
                    HitData.DamageModifier.Resistant => 0.5f, HitData.DamageModifier.VeryResistant => 0.25f,
                    HitData.DamageModifier.SlightlyResistant => 0.75f, HitData.DamageModifier.Weak => 1.5f,
                    HitData.DamageModifier.VeryWeak => 2f, HitData.DamageModifier.SlightlyWeak => 1.25f,
                    HitData.DamageModifier.Immune => 0f, HitData.DamageModifier.Ignore => 0f, _ => 1f,
                });
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public float m_time;
    protected Character m_character;

    public StatusEffect Clone() => (StatusEffect)CloneAsset();
    public int NameHash() => name.GetStableHashCode();

    public virtual void Setup(Character character) => m_character = character;
    public virtual void ResetTime() => m_time = 0f;
    /// <summary>
    /// Empty in this stub, unlike the game's StatusEffect, whose base update is what advances
    /// m_time. Here SEMan.Update advances m_time before it calls this, so an override that skips
    /// base still ages and expires.
    /// </summary>
    public virtual void UpdateStatusEffect(float dt) { }
    public virtual void Stop() { }
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public virtual string GetIconText() => "";
}

public class SE_Stats : StatusEffect
{
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
    public float m_tickInterval;
    public float m_healthPerTick;
    public float m_healthPerTickMinHealthPercentage;
    public float m_speedModifier;
    public float m_fallDamageModifier;
    public EffectList m_tickEffect = new EffectList();

    private float m_tickTimer;

    /// <summary>Every m_tickInterval, m_healthPerTick heals, or hurts down to its health floor.</summary>
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_tickInterval <= 0f || m_character == null) return;
        m_tickTimer += dt;
        if (m_tickTimer < m_tickInterval) return;
        m_tickTimer = 0f;
        if (m_healthPerTick > 0f) m_character.Heal(m_healthPerTick);
        else if (m_healthPerTick < 0f)
        {
            float floor = m_character.GetMaxHealth() * m_healthPerTickMinHealthPercentage;
            float health = m_character.GetHealth();
            if (health > floor) m_character.SetHealth(Mathf.Max(floor, health + m_healthPerTick));
        }
        m_tickEffect?.Create(m_character.GetCenterPoint(), Quaternion.identity);
    }
}
