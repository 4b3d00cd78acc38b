// Stand-in for the game's characters (Character, Humanoid, Player, BaseAI, VisEquipment), hits (HitData)
// and skills: health, damage with its status effect, push, stagger and block, jumps, launches and fall
// damage on the stand-in's rigidbodies, equipment shown in hand and holstered, attacks and stamina.
// Plain host behaviour for the plug-in to run on; not the game.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Skills
{
    public enum SkillType { None, Swords, Knives, Clubs, Blocking, Axes, Unarmed, Farming }
}

public class HitData
{
    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public DamageTypes Clone() => this;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier;
            m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier; m_blunt += other.m_blunt * multiplier; m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier; m_chop += other.m_chop * multiplier; m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier; m_frost += other.m_frost * multiplier; m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier; m_spirit += other.m_spirit * multiplier;
        }

        public float GetTotalDamage() =>
            m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        internal void Scale(DamageType type, float factor)
        {
            if ((type & DamageType.Blunt) != 0) m_blunt *= factor;
            if ((type & DamageType.Slash) != 0) m_slash *= factor;
            if ((type & DamageType.Pierce) != 0) m_pierce *= factor;
            if ((type & DamageType.Chop) != 0) m_chop *= factor;
            if ((type & DamageType.Pickaxe) != 0) m_pickaxe *= factor;
            if ((type & DamageType.Fire) != 0) m_fire *= factor;
            if ((type & DamageType.Frost) != 0) m_frost *= factor;
            if ((type & DamageType.Lightning) != 0) m_lightning *= factor;
            if ((type & DamageType.Poison) != 0) m_poison *= factor;
            if ((type & DamageType.Spirit) != 0) m_spirit *= factor;
        }
    }

    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }

    [Flags]
    public enum DamageType { Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512 }

    [Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float m_pushForce;
    public float m_staggerMultiplier = 1f;
    public int m_statusEffectHash;
    public HitType m_hitType;
    public Skills.SkillType m_skill;
    public bool m_blockable;
    public bool m_dodgeable;
    private Character m_attacker;

    public void SetAttacker(Character attacker) => m_attacker = attacker;
    public Character GetAttacker() => m_attacker;
    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public HitData Clone() => (HitData)MemberwiseClone();
}

public class Character : MonoBehaviour
{
    public enum Faction { Players, ForestMonsters, Boss }

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss;
    public float m_health = 100f;
    public float m_jumpForce = 8f;
    /// <summary>The game reads these off its Tameable, its animator and the water; plain flags here.</summary>
    public bool m_tamed, m_inDodge, m_swimming;

    protected Rigidbody m_body;
    protected SEMan m_seman;
    private float m_currentHealth;
    private float m_staggerUntil = -1f;
    private float m_groundForceUntil = -1f;

    protected virtual void Awake()
    {
        m_body = GetComponent<Rigidbody>();
        m_seman = new SEMan(this);
        m_currentHealth = m_health;
    }

    protected virtual void Update()
    {
        m_seman.Update(Time.deltaTime);
        UpdateFall();
    }

    /// <summary>Falls up to this height are safe; each metre beyond costs this much health.</summary>
    internal const float SafeFallHeight = 4f, FallDamagePerMetre = 10f;
    private float m_maxAirAltitude;

    /// <summary>Landing from above the safe height hurts, the more the higher, as a Fall hit whose damage
    /// the status effects modify.</summary>
    private void UpdateFall()
    {
        float y = transform.position.y;
        if (!IsOnGround()) { m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, y); return; }
        float height = m_maxAirAltitude - y;
        m_maxAirAltitude = y;
        if (height <= SafeFallHeight) return;
        // Here the damage grows without limit, 10 per metre past the safe 4, so a 14 m fall costs
        // 100; the game's grows over the 16 m past the safe height and stops at 100.
        float damage = (height - SafeFallHeight) * FallDamagePerMetre;
        var hit = new HitData { m_damage = { m_damage = damage }, m_hitType = HitData.HitType.Fall, m_dir = Vector3.down };
        m_seman.ModifyFallDamage(damage, ref hit.m_damage.m_damage);
        Damage(hit);
    }

    /// <summary>Applies a hit after the patches ran: block, resistances, health, status effect, push and stagger.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (hit == null || IsDead()) return;
        if (this is Humanoid humanoid && hit.m_blockable && humanoid.IsBlocking()) humanoid.BlockAttack(hit, hit.GetAttacker());
        m_seman.ApplyDamageMods(ref hit.m_damage);
        float total = hit.GetTotalDamage();
        SetHealth(m_currentHealth - total);
        if (hit.m_statusEffectHash != 0 && !IsDead()) m_seman.AddStatusEffect(hit.m_statusEffectHash, true);
        if (m_body != null && hit.m_pushForce != 0f) m_body.linearVelocity += hit.m_dir * (hit.m_pushForce / m_body.mass);
        // Any damaging hit with a positive multiplier staggers here; the game instead adds the
        // damage times the multiplier to a stagger total and staggers only once that total passes
        // a threshold.
        if (hit.m_staggerMultiplier > 0f && total > 0f) Stagger(hit.m_dir);
    }

    /// <summary>
    /// forceDirection is ignored and a stagger simply lasts one second here; the game turns the
    /// character to face the force and plays a stagger animation.
    /// </summary>
    public void Stagger(Vector3 forceDirection) => m_staggerUntil = Time.time + 1f;
    public bool IsStaggering() => Time.time < m_staggerUntil;

    public float GetHealth() => m_currentHealth;
    public float GetMaxHealth() => m_health;
    public float GetHealthPercentage() => m_currentHealth / m_health;
    public void SetHealth(float health) => m_currentHealth = Mathf.Clamp(health, 0f, m_health);
    public void Heal(float hp, bool showText = true) { if (!IsDead()) SetHealth(m_currentHealth + hp); }
    public bool IsDead() => m_currentHealth <= 0f;

    public SEMan GetSEMan() => m_seman;
    /// <summary>
    /// A tamed character counts as Players here; the game's GetFaction returns m_faction, and
    /// tameness is weighed in BaseAI.IsEnemy.
    /// </summary>
    public Faction GetFaction() => m_tamed ? Faction.Players : m_faction;
    public bool IsPlayer() => this is Player;
    public bool IsBoss() => m_boss;
    public bool IsTamed() => m_tamed;

    public Vector3 GetCenterPoint()
    {
        Collider body = GetComponent<Collider>();
        return body != null ? body.WorldBounds.center : transform.position + Vector3.up;
    }

    public Vector3 GetVelocity() => m_body != null ? m_body.linearVelocity : Vector3.zero;
    /// <summary>
    /// Ground here means being at or below height 0.05 and not rising, a flat floor at zero; the
    /// game takes ground contact from collisions.
    /// </summary>
    public bool IsOnGround() => transform.position.y <= 0.05f && GetVelocity().y <= 0.01f;
    public virtual bool InAttack() => false;
    public bool InDodge() => m_inDodge;
    public bool IsSwimming() => m_swimming;
    public virtual bool HaveStamina(float amount = 0f) => true;
    public virtual void UseStamina(float stamina) { }

    /// <summary>A jump: a lift when on the ground (or forced).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Jump(bool force = false)
    {
        if (m_body == null || !force && !IsOnGround()) return;
        Vector3 v = m_body.linearVelocity;
        m_body.linearVelocity = new Vector3(v.x, m_jumpForce, v.z);
    }

    public void ForceJump(Vector3 vel, bool resetVelocity = true)
    {
        if (m_body == null) return;
        m_body.linearVelocity = resetVelocity ? vel : m_body.linearVelocity + vel;
    }

    /// <summary>The time the character isn't held to the ground.</summary>
    public void TimeoutGroundForce(float time) => m_groundForceUntil = Time.time + time;
}

public class Humanoid : Character
{
    /// <summary>How long an attack lasts, and how soon after it the next one continues the combo.</summary>
    public float m_attackDuration = 0.5f, m_comboWindow = 0.6f;
    public ItemDrop m_unarmedWeapon;

    private ItemDrop.ItemData m_rightItem;
    private ItemDrop.ItemData m_leftItem;
    private ItemDrop.ItemData m_hiddenRightItem, m_hiddenLeftItem;
    private VisEquipment m_visEquipment;
    private Attack m_currentAttack;
    private Attack m_previousAttack;
    private float m_attackEnd = -100f;
    private bool m_blocking;
    private float m_blockTimer = -1f;
    private float m_perfectBlockInterval = 0.25f;

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
    }

    protected override void Update()
    {
        base.Update();
        if (m_blocking) m_blockTimer += Time.deltaTime;
    }

    public void EquipItem(ItemDrop.ItemData item)
    {
        if (item == null) return;
        ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
        if (type == ItemDrop.ItemData.ItemType.Shield) { UnequipItem(m_leftItem); m_leftItem = item; }
        else
        {
            UnequipItem(m_rightItem);
            if (type == ItemDrop.ItemData.ItemType.TwoHandedWeapon) UnequipItem(m_leftItem);
            m_rightItem = item;
        }
        item.m_equipped = true;
        if (item.m_shared.m_equipStatusEffect != null) m_seman.AddStatusEffect(item.m_shared.m_equipStatusEffect);
        m_hiddenRightItem = m_hiddenLeftItem = null;
        UpdateVisuals();
    }

    public void UnequipItem(ItemDrop.ItemData item)
    {
        if (item == null) return;
        if (item == m_rightItem) m_rightItem = null;
        if (item == m_leftItem) m_leftItem = null;
        item.m_equipped = false;
        if (item.m_shared.m_equipStatusEffect != null) m_seman.RemoveStatusEffect(item.m_shared.m_equipStatusEffect.NameHash());
        UpdateVisuals();
    }

    /// <summary>Holsters the items in hand: they are unequipped and shown on the back.</summary>
    public void HideHandItems()
    {
        ItemDrop.ItemData right = m_rightItem, left = m_leftItem;
        UnequipItem(right);
        UnequipItem(left);
        m_hiddenRightItem = right ?? m_hiddenRightItem;
        m_hiddenLeftItem = left ?? m_hiddenLeftItem;
        UpdateVisuals();
    }

    /// <summary>Takes the holstered items back in hand.</summary>
    public void ShowHandItems()
    {
        ItemDrop.ItemData right = m_hiddenRightItem, left = m_hiddenLeftItem;
        EquipItem(right);
        EquipItem(left);
    }

    private void UpdateVisuals()
    {
        if (m_visEquipment != null) m_visEquipment.SetItems(m_rightItem, m_leftItem, m_hiddenRightItem, m_hiddenLeftItem);
    }

    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public ItemDrop.ItemData GetLeftItem() => m_leftItem;

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null) return m_rightItem;
        if (m_leftItem != null && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield) return m_leftItem;
        return m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null;
    }

    public override bool InAttack() => m_currentAttack != null && Time.time < m_attackEnd;

    /// <summary>Starts the current weapon's attack (or its secondary) toward target, continuing the combo
    /// when it follows the last primary attack closely.</summary>
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || IsDead() || InAttack()) return false;
        Attack template = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (template == null || template.m_attackType == Attack.AttackType.None || !HaveStamina(template.m_attackStamina)) return false;
        if (target != null)
        {
            Vector3 to = target.transform.position - transform.position;
            to.y = 0f;
            if (to.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(to);
        }
        Attack attack = template.Clone();
        bool combo = !secondaryAttack && m_previousAttack != null && !m_previousAttack.m_secondary && Time.time - m_attackEnd <= m_comboWindow;
        int chain = combo ? (m_previousAttack.ChainLevel + 1) % Attack.ChainLevels : 0;
        m_currentAttack = attack;
        m_attackEnd = Time.time + m_attackDuration;
        UseStamina(attack.m_attackStamina);
        if (attack.m_attackHealthPercentage > 0f) SetHealth(GetHealth() * (1f - attack.m_attackHealthPercentage / 100f));
        attack.Run(this, weapon, chain, secondaryAttack);
        m_previousAttack = attack;
        return true;
    }

    public void StartBlocking() { m_blocking = true; m_blockTimer = 0f; }
    public void StopBlocking() { m_blocking = false; m_blockTimer = -1f; }
    public bool IsBlocking() => m_blocking;

    /// <summary>Blocks a hit with the shield (or the weapon): its block power, times the parry bonus
    /// within the perfect interval, is taken off the hit; a perfect parry staggers the attacker.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool BlockAttack(HitData hit, Character attacker)
    {
        ItemDrop.ItemData blocker = m_leftItem ?? GetCurrentWeapon();
        if (!m_blocking || blocker == null) return false;
        bool perfect = m_blockTimer >= 0f && m_blockTimer < m_perfectBlockInterval;
        // No stamina is spent and m_deflectionForce goes unused here; the game's block drains
        // stamina and pushes the attacker back by the deflection force.
        float power = blocker.GetBlockPower() * (perfect ? blocker.m_shared.m_timedBlockBonus : 1f);
        float total = hit.GetTotalDamage();
        if (total > 0f) hit.m_damage.Modify(Mathf.Max(0f, total - power) / total);
        hit.m_pushForce = 0f;
        hit.m_staggerMultiplier = 0f;
        if (perfect && attacker != null) attacker.Stagger(-hit.m_dir);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public float m_maxStamina = 100f;
    private float m_stamina;
    private long m_playerID;

    protected override void Awake()
    {
        base.Awake();
        m_stamina = m_maxStamina;
    }

    public long GetPlayerID() => m_playerID;
    public void SetPlayerID(long playerID) => m_playerID = playerID;
    public float GetStamina() => m_stamina;
    public override bool HaveStamina(float amount = 0f) => m_stamina >= amount;
    public override void UseStamina(float stamina) => m_stamina = Mathf.Max(0f, m_stamina - stamina);
    public void AddStamina(float v) => m_stamina = Mathf.Min(m_maxStamina, m_stamina + v);

    /// <summary>Builds a piece where the player places it, with the player as its creator.</summary>
    public GameObject PlacePiece(Piece piece, Vector3 position, Quaternion rotation)
    {
        GameObject built = Instantiate(piece.gameObject, position, rotation);
        built.GetComponent<Piece>().SetCreator(m_playerID);
        return built;
    }
}

public class BaseAI : MonoBehaviour
{
    /// <summary>
    /// Here any two different factions are enemies; the game's check also accounts for tameness and
    /// other exceptions between factions.
    /// </summary>
    public static bool IsEnemy(Character a, Character b) =>
        a != null && b != null && a != b && a.GetFaction() != b.GetFaction();
}

/// <summary>Shows what a character wears under it: an item in hand by its prefab's attach and attach_skin,
/// a holstered one by its attach_back, made active; a copy goes when its item does.</summary>
public class VisEquipment : MonoBehaviour
{
    public SkinnedMeshRenderer m_bodyModel;

    private static readonly string[][] SlotParts = { new[] { "attach", "attach_skin" }, new[] { "attach_back" } };
    private readonly ItemDrop.ItemData[] m_items = new ItemDrop.ItemData[4];
    private readonly List<GameObject>[] m_shown = { new List<GameObject>(), new List<GameObject>(), new List<GameObject>(), new List<GameObject>() };

    /// <summary>The right and left hand items, then the holstered right and left ones.</summary>
    internal void SetItems(params ItemDrop.ItemData[] items)
    {
        for (int slot = 0; slot < m_items.Length; slot++)
        {
            if (items[slot] == m_items[slot]) continue;
            m_items[slot] = items[slot];
            m_shown[slot].ForEach(go => Destroy(go));
            m_shown[slot].Clear();
            GameObject prefab = items[slot]?.m_dropPrefab;
            if (prefab == null) continue;
            foreach (string part in SlotParts[slot / 2])
            {
                Transform source = prefab.transform.Find(part);
                if (source == null) continue;
                // Copies are parented to the character's root here, where the game attaches them
                // to the hand and back joints of the body.
                GameObject shown = Instantiate(source.gameObject, transform);
                shown.SetActive(true);
                m_shown[slot].Add(shown);
            }
        }
    }
}
