/*
 * Builds the Starcrusher's shared parts once and wires them to the item. Build creates the
 * heavy-gravity status effect, a local impact effect and two networked prefabs, the implosion and
 * the rift; Apply, BindSettings and Describe check those for null, so they skip any part Build
 * could not make and need Build to run first. Apply points the item's primary swing at the
 * implosion and its secondary at a copy of the primary swing that spawns the rift. BindSettings
 * writes config values into the live status effect and prefab components, and Describe reads the
 * same fields back for the tooltip.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Runeforged
{
    /// <summary>The Starcrusher: a hammer of the void. On every hit the enemy takes a heavy-gravity curse
    /// that slows its feet and its whole body, so its blows land slower.
    ///
    ///   • primary   — STAR FALL: the slam IMPLODES (everything in 8 m dragged to the impact). The vanilla
    ///                 heavy attack stands as the base.
    ///   • secondary — VOID RIFT: a travelling fracture along the ground.
    /// </summary>
    internal static class VoidEffects
    {
        /// <summary>
        /// Also the status effect's object name; the rift and implosion look the curse up by the
        /// stable hash of this string.
        /// </summary>
        internal const string GravityName = "SE_Runeforged_Gravidade";
        private const string ImplosionName = "Runeforged_Implosao";
        private const string RiftName = "Runeforged_FendaVazio";
        private const string SlamFxName = "Runeforged_ImplosaoFx";
        private const string AuraFxName = "Runeforged_AuraGravidade";
        internal const string ItemName = "Starcrusher";

        internal static readonly Color Violet = new Color(0.5f, 0.1f, 1f);
        /// <summary>
        /// Probability in 0–1 that a slam keeps its stagger; read by the stagger patch and set from
        /// config.
        /// </summary>
        internal static float SlamStaggerChance = 0.25f;

        /// <summary>Set while the rift deals its own hits, so the slam's stagger roll leaves them alone.</summary>
        internal static bool OwnHit;

        private static SE_Gravidade gravity;
        private static GameObject implosion;
        private static GameObject rift;
        private static ItemDrop.ItemData.SharedData shared;

        internal static void Build(ManualLogSource log)
        {
            // A built curse marks the whole build as done, so repeated calls return early.
            if (gravity != null) return;

            // May be null when the vanilla effect is missing; the implosion and rift then simply
            // show no effect.
            var slamFx = LocalFx(SlamFxName, "fx_sledge_demolisher_hit", Violet, log);

            GameObject auraFx = null;
            var frostfire = BloodEffects.Find<GameObject>("THSwordGold_FrostFire");
            // The aura is a child effect of an existing sword prefab; if either is missing the
            // curse gets no aura.
            var aura = frostfire != null ? frostfire.transform.Find("attach/Krom/Burny vfx") : null;
            if (aura != null)
            {
                auraFx = Jotunn.Managers.PrefabManager.Instance.CreateClonedPrefab(AuraFxName, aura.gameObject);
                auraFx.transform.localScale = Vector3.one * 1.6f;
                VfxTint.Apply(auraFx, new Color(0.25f, 0.02f, 0.55f)); // Krom's flame is yellow: the curse is VOID
            }

            // The heavy gravity curse, which slows and weighs on the creature
            gravity = ScriptableObject.CreateInstance<SE_Gravidade>();
            gravity.name = GravityName;
            gravity.m_name = "$se_runeforged_gravidade";
            gravity.m_tooltip = "$se_runeforged_gravidade_tooltip";
            // Default duration in seconds, overridable through BindSettings.
            gravity.m_ttl = 4f;
            // Borrows the first icon of another item; any missing link in the chain leaves the
            // icon null.
            gravity.m_icon = BloodEffects.Find<GameObject>("Wishbone")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_icons?[0];
            gravity.Aura = auraFx;
            // Registration puts this instance in ObjectDB, where running curses read their current
            // values each tick.
            Jotunn.Managers.ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(gravity, false));

            // Star fall: the slam draws the enemies in
            implosion = NetworkedEmpty(ImplosionName);
            var implosao = implosion.AddComponent<Implosao>();
            implosao.Fx = slamFx;
            // Naming the curse here lets every pulled enemy receive it through the hit.
            implosao.StatusEffect = GravityName;
            Jotunn.Managers.PrefabManager.Instance.AddPrefab(implosion);

            // The void rift: a fracture of the ground
            rift = NetworkedEmpty(RiftName);
            // The synced transform lets other clients see the rift move, which their trail
            // placement depends on.
            rift.AddComponent<ZSyncTransform>();
            var fenda = rift.AddComponent<FendaVazio>();
            fenda.TrailFx = slamFx;
            fenda.StatusEffect = GravityName;
            // Base rift damage; upgrades add the per-level values, for example 6 blunt and 3
            // lightning per level above the first.
            fenda.Damage = new HitData.DamageTypes { m_blunt = 120f, m_lightning = 40f };
            fenda.DamagePerLevel = new HitData.DamageTypes { m_blunt = 6f, m_lightning = 3f };
            Jotunn.Managers.PrefabManager.Instance.AddPrefab(rift);
        }

        /// <summary>Networked prefab with no visual of its own: only its ZNetView and its scripts travel.</summary>
        internal static GameObject NetworkedEmpty(string name)
        {
            var prefab = Jotunn.Managers.PrefabManager.Instance.CreateEmptyPrefab(name, true);
            // Stripping colliders, renderers and meshes leaves only the network view and the
            // scripts added afterwards.
            foreach (var c in prefab.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(c);
            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true)) Object.DestroyImmediate(r);
            foreach (var m in prefab.GetComponentsInChildren<MeshFilter>(true)) Object.DestroyImmediate(m);
            // Non-persistent, so spawned rifts and implosions are not stored with the world.
            prefab.GetComponent<ZNetView>().m_persistent = false;
            return prefab;
        }

        /// <summary>Local-only clone of a vanilla impact effect: no damage, physics or networking,
        /// tinted and destroying itself after a while.</summary>
        internal static GameObject LocalFx(string name, string vanilla, Color color, ManualLogSource log)
        {
            var original = BloodEffects.Find<GameObject>(vanilla);
            // Returns null with a warning so callers can go on without the effect.
            if (original == null) { log.LogWarning(vanilla + " not found: no vfx for " + name); return null; }

            var fx = Jotunn.Managers.PrefabManager.Instance.CreateClonedPrefab(name, original);
            // Removes every component that could deal damage, move by physics, destroy itself on
            // its own timer or join the network, so the clone is only visual.
            foreach (var a in fx.GetComponentsInChildren<Aoe>(true)) Object.DestroyImmediate(a);
            foreach (var p in fx.GetComponentsInChildren<Projectile>(true)) Object.DestroyImmediate(p);
            foreach (var t in fx.GetComponentsInChildren<TimedDestruction>(true)) Object.DestroyImmediate(t);
            foreach (var c in fx.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(c);
            foreach (var r in fx.GetComponentsInChildren<Rigidbody>(true)) Object.DestroyImmediate(r);
            foreach (var s in fx.GetComponentsInChildren<ZSyncTransform>(true)) Object.DestroyImmediate(s);
            foreach (var n in fx.GetComponentsInChildren<ZNetView>(true)) Object.DestroyImmediate(n);
            // Replaces the stripped timed destruction: instances remove themselves after the
            // default 4 s.
            fx.AddComponent<AutoDestruir>();
            VfxTint.Apply(fx, color); // the void is violet
            return fx;
        }

        /// <summary>Point the Starcrusher at the prefabs of this file and bind both effects.</summary>
        internal static void Apply(Jotunn.Entities.CustomItem item, ManualLogSource log)
        {
            shared = item.ItemDrop.m_itemData.m_shared;

            // Every hit carries lightning damage
            shared.m_damages.m_lightning = 30f;
            // Every swing gains 30 lightning plus 3 per upgrade level.
            shared.m_damagesPerLevel.m_lightning = 3f;

            shared.m_attackStatusEffect = gravity;
            // Chance 1 means every weapon hit applies the curse.
            shared.m_attackStatusEffectChance = 1f;

            // Primary: the heavy slam (→ implosion)
            shared.m_attack.m_attackStamina = 18f;

            // Secondary: the void rift, spawned by a copy of the primary swing
            shared.m_secondaryAttack.m_attackStamina = 36f;
            // The 36 stamina set above only stands if no rift was built; otherwise the whole
            // secondary attack is replaced here.
            if (rift != null)
            {
                // The copy is taken before the primary gets the implosion and its zero force
                // multiplier, so the rift swing spawns only the rift and keeps the primary's push.
                var rasgo = shared.m_attack.Clone();
                rasgo.m_spawnOnTrigger = rift;
                rasgo.m_attackStamina = 36f;
                shared.m_secondaryAttack = rasgo;
            }

            if (implosion != null)
            {
                shared.m_attack.m_spawnOnTrigger = implosion;
                // The vanilla spawn step pushes whoever it catches away from the attacker.
                // The implosion pulls instead, so that push is switched off.
                shared.m_attack.m_forceMultiplier = 0f;
            }

            VfxTint.Apply(item.ItemPrefab, Violet, log, ItemName);
        }

        internal static void BindSettings(ItemSettings s)
        {
            // The setter writes into the static field the stagger patch reads.
            s.Bind("Slam Stagger Chance", SlamStaggerChance, "Chance (0-1) that a slam staggers each enemy it hits (1 = like the vanilla Demolisher).", v => SlamStaggerChance = v, new BepInEx.Configuration.AcceptableValueRange<float>(0f, 1f));

            if (gravity != null)
            {
                // These write into the registered curse, which running curses read every tick, so
                // changes reach curses already active.
                s.Bind("Heavy Gravity Duration", gravity.m_ttl, "Seconds an enemy stays under heavy gravity.", v => gravity.m_ttl = v, null);
                s.Bind("Heavy Gravity Slow Percent", gravity.SlowPercent, "Movement lost under heavy gravity (%).", v => gravity.SlowPercent = v, new BepInEx.Configuration.AcceptableValueRange<float>(0f, 95f));
                s.Bind("Heavy Gravity Animation Slow Percent", gravity.AnimationSlowPercent, "How much slower the whole body moves, attacks included (%). Not on players.", v => gravity.AnimationSlowPercent = v, new BepInEx.Configuration.AcceptableValueRange<float>(0f, 90f));
            }

            if (implosion != null)
            {
                var imp = implosion.GetComponent<Implosao>();
                if (imp != null)
                {
                    // Settings change the prefab component, so they apply to implosions spawned
                    // afterwards.
                    s.Bind("Implosion Radius", imp.Radius, "Enemies within this distance (m) of the slam are pulled in.", v => imp.Radius = v, null);
                    s.Bind("Implosion Pull Strength", imp.Pull, "How hard they are pulled (higher = they land closer to the impact).", v => imp.Pull = v, null);
                    s.Bind("Implosion Pulls Bosses", imp.PullBosses, "Also pull bosses.", v => imp.PullBosses = v, null);
                }
            }

            if (rift != null)
            {
                var r = rift.GetComponent<FendaVazio>();
                if (r != null)
                {
                    // Length is shown as Speed × Life and stored back as Life = length / Speed,
                    // floored at 0.1 m: 20 m gives 20 / 24 ≈ 0.83 s.
                    s.Bind("Void Rift Length", r.Speed * r.Life, "How far the rift travels (m).", v => r.Life = Mathf.Max(.1f, v) / r.Speed, null);
                    s.Bind("Void Rift Blunt Damage", r.Damage.m_blunt, "Blunt damage of the rift.", v => r.Damage.m_blunt = v, null);
                    s.Bind("Void Rift Lightning Damage", r.Damage.m_lightning, "Lightning damage of the rift.", v => r.Damage.m_lightning = v, null);
                    // Only the blunt part of the per-level damage is bound; per-level lightning
                    // keeps its built value of 3.
                    s.Bind("Void Rift Damage Per Level", r.DamagePerLevel.m_blunt, "Extra blunt damage of the rift per upgrade level.", v => r.DamagePerLevel.m_blunt = v, null);
                    s.Bind("Void Rift Launch Force", r.Launch, "How high enemies are thrown (0 = no launch).", v => r.Launch = v, null);
                    s.Bind("Void Rift Stagger Chance", r.StaggerChance, "Chance (0-1) that an enemy caught by the rift is staggered and thrown.", v => r.StaggerChance = v, new BepInEx.Configuration.AcceptableValueRange<float>(0f, 1f));
                }
            }
        }

        /// <summary>
        /// pt selects Portuguese text; each built part adds one line, joined by newlines, and
        /// nothing built gives an empty string.
        /// </summary>
        internal static string Describe(bool pt)
        {
            var texts = new List<string>();

            if (implosion != null)
            {
                var imp = implosion.GetComponent<Implosao>();
                if (imp != null)
                    texts.Add(pt
                        ? $"<color=#B07CFF>Implosão</color> (ataque principal): a pancada no chão puxa todos os inimigos a {imp.Radius:0.#} m para o impacto."
                        : $"<color=#B07CFF>Implosion</color> (primary attack): the slam pulls every enemy within {imp.Radius:0.#} m into the impact.");
            }

            if (rift != null)
            {
                var r = rift.GetComponent<FendaVazio>();
                // The length rounds to whole metres, so the default 14.88 m reads as 15.
                if (r != null)
                    texts.Add(pt
                        ? $"<color=#B07CFF>Fenda do Vazio</color> (ataque secundário): a pancada rasga o chão por {r.Speed * r.Life:0} m à tua frente e atira os inimigos ao ar."
                        : $"<color=#B07CFF>Void Rift</color> (secondary attack): the slam tears the ground for {r.Speed * r.Life:0} m in front of you and throws enemies into the air.");
            }

            if (gravity != null)
                texts.Add(pt
                    ? $"<color=#B07CFF>Gravidade Pesada</color>: cada golpe deixa o inimigo {gravity.SlowPercent:0}% mais lento e {gravity.AnimationSlowPercent:0}% mais pesado a atacar durante {gravity.m_ttl:0.#} s."
                    : $"<color=#B07CFF>Heavy Gravity</color>: every hit makes the enemy {gravity.SlowPercent:0}% slower and {gravity.AnimationSlowPercent:0}% heavier to attack for {gravity.m_ttl:0.#} s.");

            return string.Join("\n", texts);
        }

        internal static void AddTranslations(Dictionary<string, string> en, Dictionary<string, string> pt)
        {
            // Keys drop the leading $ used by the curse's m_name and tooltip.
            en["se_runeforged_gravidade"] = "Heavy Gravity";
            en["se_runeforged_gravidade_tooltip"] = "The void pulls at every limb: slower movement and attacks.";
            pt["se_runeforged_gravidade"] = "Gravidade Pesada";
            pt["se_runeforged_gravidade_tooltip"] = "O vazio puxa cada membro: movimentos e ataques mais lentos.";
        }

        // ------------------------------------------------------------------
        // Telling the player's combo swings apart
        internal static readonly FieldInfo CurrentAttack = AccessTools.Field(typeof(Humanoid), "m_currentAttack");
        /// <summary>
        /// Reflection handles to private fields; either may be null if not found, in which case
        /// ComboHit falls back to 1.
        /// </summary>
        internal static readonly FieldInfo ChainLevel = AccessTools.Field(typeof(Attack), "m_currentAttackCainLevel");

        /// <summary>The 1-based swing of the player's current combo chain, or 1 when it cannot be read.</summary>
        internal static int ComboHit(Character owner)
        {
            var humanoid = owner as Humanoid;
            if (humanoid != null && CurrentAttack?.GetValue(humanoid) is Attack attack && ChainLevel != null)
                return (int)ChainLevel.GetValue(attack) + 1;
            return 1;
        }

        /// <summary>
        /// Players' hits are marked as player hits and anyone else's as enemy hits.
        /// </summary>
        internal static HitData.HitType HitTypeOf(Character owner) =>
            owner is Player ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
    }

    /// <summary>Star fall: the slam is an implosion. Every enemy within Radius of the impact is pulled to it.</summary>
    public class Implosao : MonoBehaviour, IProjectile
    {
        public float Radius = 8f; // m
        public float Pull = 3.2f;
        public bool PullBosses = false;
        public string StatusEffect;
        public GameObject Fx;

        private ZNetView nview;
        /// <summary>
        /// Shared across implosions, computed on the first Awake.
        /// </summary>
        private static int mask;

        private void Awake()
        {
            nview = GetComponent<ZNetView>();
            if (mask == 0)
                mask = LayerMask.GetMask("character", "character_net", "character_ghost", "character_noenv");
        }

        private void Start()
        {
            // The effect plays on every client that spawns this object, but only the owner
            // schedules removal.
            if (Fx != null)
                Instantiate(Fx, transform.position, Quaternion.identity);
            if (nview != null && nview.IsValid() && nview.IsOwner())
                Invoke(nameof(Remove), 2f);
        }

        private void Remove()
        {
            // Ownership is checked again when the 2 s delay ends.
            if (nview != null && nview.IsValid() && nview.IsOwner())
                ZNetScene.instance.Destroy(gameObject);
        }

        public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
        {
            // Without an owner nothing is pulled, since the enemy check and the attacker need one.
            if (owner == null) return;
            var center = transform.position;
            var effectHash = string.IsNullOrEmpty(StatusEffect) ? 0 : StatusEffect.GetStableHashCode();
            var pulled = new HashSet<Character>();

            foreach (var col in Physics.OverlapSphere(center, Radius, mask))
            {
                var c = col.GetComponentInParent<Character>();
                // HashSet.Add fails for a character already seen through another of its colliders,
                // so each is pulled once.
                if (c == null || c == owner || c.IsDead() || !pulled.Add(c)) continue;
                if (!BaseAI.IsEnemy(owner, c)) continue;
                if (c.IsBoss() && !PullBosses) continue;

                // Distance is horizontal only, so height does not change the pull.
                var away = c.transform.position - center;
                away.y = 0f;
                var dist = away.magnitude;
                if (dist < .8f) continue; // already in the crater

                var rb = c.GetComponent<Rigidbody>();
                var mass = rb != null ? rb.mass : 1f;
                // Force grows with distance and body mass, capped at 2000: 5 m with Pull 3.2 and
                // mass 1 gives 5 × 3.2 × 1 / 2.5 = 6.4.
                var pull = Mathf.Min(dist * Pull * mass / 2.5f, 2000f);

                var hit = new HitData();
                hit.m_point = c.GetCenterPoint();
                // Unit horizontal direction from the impact to the enemy.
                hit.m_dir = away / dist;
                hit.m_pushForce = -pull; // negative: towards the source of the hit
                hit.m_statusEffectHash = effectHash;
                hit.m_hitType = VoidEffects.HitTypeOf(owner);
                hit.m_skill = Skills.SkillType.Clubs;
                hit.m_damage.m_blunt = 1f; // enough for the hit to carry the curse
                hit.SetAttacker(owner);
                c.Damage(hit);
            }
        }

        public string GetTooltipString(int itemQuality) => "";
    }
}
