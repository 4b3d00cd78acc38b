// Stand-in for the game's items and attacks: ItemDrop with its ItemData and SharedData, Attack (melee
// hits, projectiles, spawn on trigger and on hit), IProjectile, Aoe (areas and chains), Projectile, TimedDestruction,
// EffectList and MeleeWeaponTrail. Plain host behaviour for the plug-in to run on; not the game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);
    string GetTooltipString(int itemQuality);
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public enum ItemType { Material, OneHandedWeapon, Shield, TwoHandedWeapon, Tool }

        public SharedData m_shared = new SharedData();
        public int m_quality = 1;
        public bool m_equipped;
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        public HitData.DamageTypes GetDamage()
        {
            HitData.DamageTypes damage = m_shared.m_damages.Clone();
            if (m_quality > 1) damage.Add(m_shared.m_damagesPerLevel, m_quality - 1);
            return damage;
        }

        public float GetBlockPower() => m_shared.m_blockPower + Mathf.Max(0, m_quality - 1) * m_shared.m_blockPowerPerLevel;

        /// <summary>The item's tooltip: its localised description.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool appending = false) =>
            Localization.instance.Localize(item.m_shared.m_description);

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public Sprite[] m_icons = new Sprite[0];
            public ItemType m_itemType = ItemType.Material;
            public Skills.SkillType m_skillType = Skills.SkillType.None;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_movementModifier;
            public float m_blockPower;
            public float m_blockPowerPerLevel;
            public float m_deflectionForce;
            public float m_deflectionForcePerLevel;
            public float m_timedBlockBonus = 1.5f;
            public int m_toolTier;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack { m_attackType = Attack.AttackType.None };
            public StatusEffect m_attackStatusEffect;
            public float m_attackStatusEffectChance = 1f;
            public StatusEffect m_equipStatusEffect;
            public EffectList m_hitEffect = new EffectList();
            public PieceTable m_buildPieces;
        }
    }
}

[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area }

    internal const int ChainLevels = 3;
    /// <summary>The layers characters are hit on.</summary>
    internal static readonly int CharacterMask = LayerMask.GetMask("character", "character_net", "character_ghost", "character_noenv");

    public AttackType m_attackType = AttackType.Horizontal;
    public float m_attackStamina = 10f;
    public float m_attackHealthPercentage;
    public bool m_attackHealthLowBlockUse = true;
    public float m_attackHealthReturnHit;
    public float m_attackRange = 2.5f;
    public float m_attackAngle = 120f;
    public float m_attackForce = 20f;
    public float m_forceMultiplier = 1f;
    public float m_staggerMultiplier = 1f;
    public float m_damageMultiplier = 1f;
    public GameObject m_spawnOnHit;
    public float m_spawnOnHitChance;
    public GameObject m_spawnOnTrigger;
    public GameObject m_attackProjectile;
    public int m_projectiles = 1;
    public float m_projectileVel = 10f;
    public float m_projectileVelMin = 2f;
    public float m_projectileAccuracy = 10f;
    public float m_projectileAccuracyMin = 20f;
    public EffectList m_hitEffect = new EffectList();

    private int m_currentAttackCainLevel;
    internal bool m_secondary;
    internal int ChainLevel => m_currentAttackCainLevel;

    public Attack Clone() => (Attack)MemberwiseClone();

    /// <summary>The swing itself: what it spawns on trigger, then its projectiles or its melee hits.</summary>
    internal void Run(Humanoid character, ItemDrop.ItemData weapon, int chainLevel, bool secondary)
    {
        // Everything in the swing happens at once when it starts here, with no animation timing;
        // the game triggers its hits from animation events during the swing.
        m_currentAttackCainLevel = chainLevel;
        m_secondary = secondary;
        Transform t = character.transform;
        // The hit's damage here is the weapon's times m_damageMultiplier only; the game also
        // scales it by the attacker's skill.
        var baseHit = new HitData { m_damage = weapon.GetDamage(), m_skill = weapon.m_shared.m_skillType };
        baseHit.m_damage.Modify(m_damageMultiplier);
        baseHit.SetAttacker(character);

        if (m_spawnOnTrigger != null)
        {
            GameObject spawned = Object.Instantiate(m_spawnOnTrigger, t.position + t.forward, t.rotation);
            spawned.GetComponent<IProjectile>()?.Setup(character, t.forward, -1f, baseHit.Clone(), weapon, null);
        }

        if (m_attackType == AttackType.Projectile)
        {
            for (int i = 0; i < m_projectiles && m_attackProjectile != null; i++)
            {
                float spread = UnityEngine.Random.Range(-m_projectileAccuracy, m_projectileAccuracy);
                Vector3 dir = Quaternion.AngleAxis(spread, Vector3.up) * t.forward;
                GameObject shot = Object.Instantiate(m_attackProjectile, t.position + Vector3.up * 1.5f, Quaternion.LookRotation(dir));
                shot.GetComponent<IProjectile>()?.Setup(character, dir * UnityEngine.Random.Range(m_projectileVelMin, m_projectileVel), -1f,
                    baseHit.Clone(), weapon, null);
            }
            return;
        }

        var done = new HashSet<Character>();
        foreach (Collider col in Physics.OverlapSphere(t.position + Vector3.up, m_attackRange, CharacterMask))
        {
            Character target = col.GetComponentInParent<Character>();
            if (target == null || target == character || target.IsDead() || !done.Add(target) || !BaseAI.IsEnemy(character, target)) continue;
            Vector3 dir = target.transform.position - t.position;
            dir.y = 0f;
            if (dir.sqrMagnitude > 1e-6f && Vector3.Angle(t.forward, dir) > m_attackAngle / 2f) continue;

            HitData hit = baseHit.Clone();
            hit.m_point = target.GetCenterPoint();
            hit.m_dir = dir.normalized;
            hit.m_pushForce = m_attackForce * m_forceMultiplier;
            hit.m_staggerMultiplier = m_staggerMultiplier;
            hit.m_hitType = character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
            hit.m_blockable = true;
            hit.m_dodgeable = true;
            StatusEffect effect = weapon.m_shared.m_attackStatusEffect;
            if (effect != null && UnityEngine.Random.value < weapon.m_shared.m_attackStatusEffectChance) hit.m_statusEffectHash = effect.NameHash();
            target.Damage(hit);
            weapon.m_shared.m_hitEffect.Create(hit.m_point, Quaternion.identity);

            if (m_spawnOnHit != null && UnityEngine.Random.value < m_spawnOnHitChance)
            {
                GameObject spawned = Object.Instantiate(m_spawnOnHit, hit.m_point, Quaternion.identity);
                spawned.GetComponent<IProjectile>()?.Setup(character, Vector3.zero, -1f, hit, weapon, null);
            }
            if (m_attackHealthReturnHit > 0f) character.Heal(m_attackHealthReturnHit);
        }
    }
}

/// <summary>An area of effect: on its first frame it hits each character of its owner's enemies within its
/// radius once; with m_chainObj set it is a chain, striking the enemy nearest to it and jumping on from it.</summary>
public class Aoe : MonoBehaviour, IProjectile
{
    public HitData.DamageTypes m_damage;
    public HitData.DamageTypes m_damagePerLevel;
    public float m_radius = 4f;
    public float m_attackForce;
    public string m_statusEffect = "";
    public bool m_hitOwner, m_hitParent = true, m_hitSame, m_hitFriendly = true, m_hitEnemy = true, m_hitCharacters = true;
    public bool m_hitProps = true, m_hitTerrain = true, m_dodgeable, m_blockable, m_useTriggers;
    public float m_ttl = 4f;
    public GameObject m_chainObj;
    public EffectList m_chainEffects = new EffectList();
    public int m_chainMaxTargets = 3;

    private Character m_owner;
    private int m_level = 1;
    private bool m_done;
    /// <summary>A chain's characters struck so far and its jumps made, handed on to each jump.</summary>
    private HashSet<Character> m_struck;
    private int m_jumps;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_level = item != null ? item.m_quality : 1;
    }

    public string GetTooltipString(int itemQuality) => "";

    private void Start() { if (m_ttl > 0f) Destroy(gameObject, m_ttl); }

    private void Update()
    {
        if (m_done || !m_hitCharacters) return;
        m_done = true;
        if (m_chainObj != null) { Chain(); return; }
        var hitAlready = new HashSet<Character>();
        foreach (Collider col in Physics.OverlapSphere(transform.position, m_radius, Attack.CharacterMask))
        {
            Character c = col.GetComponentInParent<Character>();
            if (c == null || c.IsDead() || !hitAlready.Add(c) || c == m_owner && !m_hitOwner) continue;
            if (m_owner != null && c != m_owner && (BaseAI.IsEnemy(m_owner, c) ? !m_hitEnemy : !m_hitFriendly)) continue;
            Hit(c);
        }
    }

    /// <summary>Strikes the enemy nearest to the chain; then, while jumps are left, an m_chainObj instance
    /// playing m_chainEffects jumps to the enemy nearest to the struck one that isn't struck yet.</summary>
    private void Chain()
    {
        m_struck ??= new HashSet<Character>();
        Character target = NearestEnemy(transform.position);
        if (target == null) return;
        m_struck.Add(target);
        Hit(target);
        Character next = m_jumps < m_chainMaxTargets ? NearestEnemy(target.GetCenterPoint()) : null;
        if (next == null) return;
        Aoe jump = Instantiate(m_chainObj, next.GetCenterPoint(), Quaternion.identity).GetComponent<Aoe>();
        m_chainEffects.Create(next.GetCenterPoint(), Quaternion.identity);
        if (jump == null) return;
        jump.m_done = false; // a chain object pointing at itself copies this one, which is done
        jump.m_owner = m_owner;
        jump.m_level = m_level;
        jump.m_struck = m_struck;
        jump.m_jumps = m_jumps + 1;
    }

    private Character NearestEnemy(Vector3 from) =>
        Physics.OverlapSphere(from, m_radius, Attack.CharacterMask).Select(col => col.GetComponentInParent<Character>())
            .FirstOrDefault(c => c != null && !c.IsDead() && !m_struck.Contains(c) && (m_owner == null || BaseAI.IsEnemy(m_owner, c)));

    private void Hit(Character c)
    {
        HitData.DamageTypes damage = m_damage.Clone();
        damage.Add(m_damagePerLevel, Mathf.Max(0, m_level - 1));
        Vector3 dir = c.transform.position - transform.position;
        dir.y = 0f;
        var hit = new HitData
        {
            m_damage = damage, m_point = c.GetCenterPoint(), m_dir = dir.normalized, m_pushForce = m_attackForce,
            m_dodgeable = m_dodgeable, m_blockable = m_blockable,
            m_hitType = m_owner != null && m_owner.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit,
            m_statusEffectHash = string.IsNullOrEmpty(m_statusEffect) ? 0 : m_statusEffect.GetStableHashCode(),
        };
        hit.SetAttacker(m_owner);
        c.Damage(hit);
    }
}

/// <summary>A projectile: flies at its velocity and hits the first enemy it reaches.</summary>
public class Projectile : MonoBehaviour, IProjectile
{
    public float m_ttl = 4f;
    public float m_rayRadius = 0.4f;

    private Character m_owner;
    private Vector3 m_vel;
    private HitData m_hitData;
    private float m_age;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_hitData = hitData ?? new HitData();
    }

    public string GetTooltipString(int itemQuality) => "";

    private void Update()
    {
        m_age += Time.deltaTime;
        // The shot flies straight, without gravity, and hits only characters here; the game's
        // projectile also falls and strikes terrain and objects.
        transform.position += m_vel * Time.deltaTime;
        Character target = Physics.OverlapSphere(transform.position, m_rayRadius, Attack.CharacterMask).Select(c => c.GetComponentInParent<Character>())
            .FirstOrDefault(c => c != null && c != m_owner && !c.IsDead() && (m_owner == null || BaseAI.IsEnemy(m_owner, c)));
        if (target != null && m_hitData != null)
        {
            HitData hit = m_hitData.Clone();
            hit.m_point = target.GetCenterPoint();
            hit.m_dir = m_vel.normalized;
            hit.SetAttacker(m_owner);
            target.Damage(hit);
            m_hitData = null;
            Destroy(gameObject);
        }
        else if (m_age > m_ttl) Destroy(gameObject);
    }
}

public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    private void Start() => Destroy(gameObject, m_timeout);
}

[Serializable]
public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
    }

    /// <summary>
    /// The scale argument is unused here, unlike the game's, which can scale the created instances.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1) =>
        m_effectPrefabs.Where(e => e.m_enabled && e.m_prefab != null && (e.m_variant < 0 || e.m_variant == variant))
            .Select(e => Object.Instantiate(e.m_prefab, basePos, baseRot, baseParent)).ToArray();
}

/// <summary>A weapon's swing trail: its palette, white fading out, and a blank particles material.</summary>
public class MeleeWeaponTrail : MonoBehaviour
{
    private Color[] _colors = { Color.white, new Color(1f, 1f, 1f, 0f) };
    private Material _material = Blank.Material("trail_mat", Blank.Particles);
}
