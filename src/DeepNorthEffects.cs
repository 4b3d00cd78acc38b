/*
 * Builds an item's frost effects once and attaches them to it. The effects are a stacking
 * Frostbite debuff, a Winter's Blessing equip buff with frost resistance and faster regeneration,
 * an optional ice-spike area prefab spawned on some primary hits, and a projectile secondary
 * attack. Build must run first because Apply, BindSettings and Describe read the static objects it
 * fills. Apply wires those objects into the item's shared data and keeps that data in rimeShared.
 * BindSettings exposes the live values as settings whose callbacks write straight back into the
 * same objects, and Describe renders a tooltip from whatever values they hold when it is called.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Runeforged
{
    internal static partial class DeepNorthEffects
    {
        /// <summary>
        /// Registered name of the Frostbite effect; the ice-spike Aoe refers to the effect by this
        /// string, so both uses must stay equal.
        /// </summary>
        internal const string FrostbiteName = "SE_Runeforged_Congelamento";
        internal const string BlessingName = "SE_Runeforged_Inverno";
        internal const string WrathPrefabName = "Runeforged_IraDoRei";

        /// <summary>
        /// Probability per primary hit (0.12 = 12%) of spawning the ice spikes; Apply copies it
        /// into the attack, and BindSettings can change it later.
        /// </summary>
        private const float WrathChance = 0.12f;

        /// <summary>
        /// Base frost damage of the spikes, with WrathFrostPerLevel added for each level the Aoe
        /// scales by.
        /// </summary>
        private const float WrathFrost = 110f;
        private const float WrathFrostPerLevel = 10f;
        private const float WrathRadius = 4.5f;

        /// <summary>
        /// Secondary-attack fan of ShardCount projectiles, each dealing 0.6 of a normal hit,
        /// costing 45 stamina per throw.
        /// </summary>
        private const int ShardCount = 5;
        private const float ShardDamageMultiplier = 0.6f;
        private const float ShardStamina = 45f;

        /// <summary>
        /// Shared by every method here; all stay null until Build runs, and wrath stays null when
        /// its source effect cannot be found.
        /// </summary>
        private static SE_Congelamento frostbite;
        private static SE_Stats blessing;
        private static GameObject wrath;
        /// <summary>
        /// Shared data of the item passed to Apply, kept so Describe can read its current attack
        /// values.
        /// </summary>
        private static ItemDrop.ItemData.SharedData rimeShared;

        internal static void Build(ManualLogSource log)
        {
            // Makes Build idempotent: a second call keeps the existing objects instead of
            // registering duplicate status effects and prefabs.
            if (frostbite != null)
            {
                return;
            }

            frostbite = ScriptableObject.CreateInstance<SE_Congelamento>();
            frostbite.name = FrostbiteName;
            frostbite.m_name = "$se_runeforged_congelamento";
            frostbite.m_tooltip = "$se_runeforged_congelamento_tooltip";
            // Six seconds of chill after the last hit; each re-application restarts the timer,
            // which is what lets stacks build up before it expires.
            frostbite.m_ttl = 6f;
            // May be null; Freeze then skips the visual.
            frostbite.FreezeVfx = Find<GameObject>("fx_iceshard_hit");
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(frostbite, false));

            blessing = ScriptableObject.CreateInstance<SE_Stats>();
            blessing.name = BlessingName;
            blessing.m_name = "$se_runeforged_inverno";
            blessing.m_tooltip = "$se_runeforged_inverno_tooltip";
            blessing.m_healthRegenMultiplier = 1.15f;
            blessing.m_staminaRegenMultiplier = 1.15f;
            // Single-entry list: Describe and the frost-modifier setting both treat index 0 as the
            // frost entry.
            blessing.m_mods = new List<HitData.DamageModPair>
            {
                new HitData.DamageModPair
                {
                    m_type = HitData.DamageType.Frost,
                    m_modifier = HitData.DamageModifier.Resistant
                }
            };
            // Borrows the icon of the stock frost resistance potion; if that lookup fails, the
            // blessing simply has no icon.
            StatusEffect frost = Find<StatusEffect>("Potion_frostresist");
            if  (frost != null)
            {
                blessing.m_icon = frost.m_icon;
            }

            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(blessing, false));

            GameObject spikes = Find<GameObject>("fx_frozenking_punch_aoe");
            // A missing source effect skips only the spikes: both status effects are already
            // registered, and Apply then leaves the attack's spawn-on-hit untouched.
            if (spikes == null)
            {
                log.LogWarning("fx_frozenking_punch_aoe not found: Frozen King's Wrath disabled");
                return;
            }

            // Clones the stock frost punch effect and adds an Aoe to it, so the visual also deals
            // damage.
            wrath = PrefabManager.Instance.CreateClonedPrefab(WrathPrefabName, "fx_frozenking_punch_aoe");
            Aoe aoe = wrath.AddComponent<Aoe>();
            aoe.m_damage = new HitData.DamageTypes
            {
                m_frost = WrathFrost
            };
            aoe.m_damagePerLevel = new HitData.DamageTypes
            {
                m_frost = WrathFrostPerLevel
            };
            aoe.m_radius = WrathRadius;
            aoe.m_attackForce = 50f;
            // Each enemy caught by the spikes also gets Frostbite, by the registered name.
            aoe.m_statusEffect = FrostbiteName;
            // Only enemies are hit, never the owner, its parent, friendlies or terrain, and the
            // blast can be neither dodged nor blocked.
            aoe.m_hitOwner = false;
            aoe.m_hitParent = false;
            aoe.m_hitSame = false;
            aoe.m_hitFriendly = false;
            aoe.m_hitEnemy = true;
            aoe.m_hitTerrain = false;
            aoe.m_dodgeable = false;
            aoe.m_blockable = false;
            aoe.m_useTriggers = false;
            aoe.m_ttl = 6f;
            PrefabManager.Instance.AddPrefab(wrath);
        }

        /// <summary>
        /// Must run after Build: it assigns whatever the static fields hold, so an earlier call
        /// would attach null effects.
        /// </summary>
        internal static void Apply(CustomItem item, ManualLogSource log)
        {
            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            rimeShared = shared;

            shared.m_equipStatusEffect = blessing;
            // Chance 1 makes every primary hit apply Frostbite, which is how the stacks climb
            // toward StacksToFreeze.
            shared.m_attackStatusEffect = frostbite;
            shared.m_attackStatusEffectChance = 1f;

            // Spike spawning is wired only when Build managed to create the prefab.
            if (wrath != null)
            {
                shared.m_attack.m_spawnOnHit = wrath;
                shared.m_attack.m_spawnOnHitChance = WrathChance;
            }

            GameObject projectile = Find<GameObject>("staff_iceshard_projectile");
            if (projectile != null)
            {
                // Edits the item's existing secondary attack in place; BindSettings and Describe
                // recognise the change by its Projectile attack type.
                Attack secondary = shared.m_secondaryAttack;
                secondary.m_attackType = Attack.AttackType.Projectile;
                secondary.m_attackProjectile = projectile;
                secondary.m_projectiles = ShardCount;
                secondary.m_projectileVel = 35f;
                secondary.m_projectileVelMin = 30f;
                // Equal minimum and maximum accuracy keep the spread of the shards the same on
                // every throw.
                secondary.m_projectileAccuracy = 12f;
                secondary.m_projectileAccuracyMin = 12f;
                secondary.m_damageMultiplier = ShardDamageMultiplier;
                secondary.m_attackStamina = ShardStamina;
                // Returning here skips the warning below, so it is logged only when the projectile
                // is missing.
                return;
            }

            log.LogWarning("staff_iceshard_projectile not found: Glacial Blade disabled");
        }

        /// <summary>
        /// Each Bind takes the current value as its default, plus a callback that writes changes
        /// into the live effect objects, so this must run after Apply has configured the item.
        /// </summary>
        internal static void BindSettings(ItemSettings s)
        {
            ItemDrop.ItemData.SharedData shared = s.Custom.ItemDrop.m_itemData.m_shared;

            if (blessing != null)
            {
                s.Bind<float>("Winters Blessing Health Regen", blessing.m_healthRegenMultiplier,
                    "Health regeneration multiplier while equipped (1.15 = +15%).",
                    delegate(float v) { blessing.m_healthRegenMultiplier = v; });
                s.Bind<float>("Winters Blessing Stamina Regen", blessing.m_staminaRegenMultiplier,
                    "Stamina regeneration multiplier while equipped (1.15 = +15%).",
                    delegate(float v) { blessing.m_staminaRegenMultiplier = v; });
                // A change replaces the whole mods list with one frost entry, which keeps index 0
                // as the modifier Describe reads.
                s.Bind<HitData.DamageModifier>("Winters Blessing Frost Modifier",
                    HitData.DamageModifier.Resistant,
                    "Frost damage taken while equipped (Normal = no protection).",
                    delegate(HitData.DamageModifier v)
                    {
                        blessing.m_mods = new List<HitData.DamageModPair>
                        {
                            new HitData.DamageModPair
                            {
                                m_type = HitData.DamageType.Frost,
                                m_modifier = v
                            }
                        };
                    });
            }

            if (wrath != null)
            {
                // The callbacks below capture this Aoe on the prefab, so later spawns use the
                // edited values.
                Aoe aoe = wrath.GetComponent<Aoe>();
                if (aoe != null)
                {
                    // Bound from the attack's current chance and kept within 0 to 1 by the range.
                    s.Bind<float>("Frozen Kings Wrath Chance", shared.m_attack.m_spawnOnHitChance,
                        "Chance (0-1) that a primary hit bursts the Frozen King's ice spikes.",
                        delegate(float v) { shared.m_attack.m_spawnOnHitChance = v; },
                        new AcceptableValueRange<float>(0f, 1f));
                    s.Bind<float>("Frozen Kings Wrath Frost Damage", aoe.m_damage.m_frost,
                        "Frost damage of the ice spikes.",
                        delegate(float v) { aoe.m_damage.m_frost = v; });
                    s.Bind<float>("Frozen Kings Wrath Frost Damage Per Level", aoe.m_damagePerLevel.m_frost,
                        "Extra frost damage of the ice spikes per upgrade level.",
                        delegate(float v) { aoe.m_damagePerLevel.m_frost = v; });
                    s.Bind<float>("Frozen Kings Wrath Radius", aoe.m_radius,
                        "Radius of the ice spikes (metres).",
                        delegate(float v) { aoe.m_radius = v; });
                }
            }

            if (frostbite != null)
            {
                // Range 1 to 50; with 1 the very first hit freezes, because Setup checks the
                // threshold at once.
                s.Bind<int>("Frostbite Hits To Freeze", frostbite.StacksToFreeze,
                    "Hits in a row that freeze the enemy.",
                    delegate(int v) { frostbite.StacksToFreeze = v; },
                    new AcceptableValueRange<int>(1, 50));
                // Stored negative as a speed modifier but shown positive: the value is negated on
                // read and on write, so a setting of 0.05 becomes SlowPerStack -0.05.
                s.Bind<float>("Frostbite Slow Per Hit", -frostbite.SlowPerStack,
                    "Speed the enemy loses per hit before freezing (0.05 = 5%).",
                    delegate(float v) { frostbite.SlowPerStack = -v; });
                s.Bind<float>("Frostbite Duration", frostbite.m_ttl,
                    "Seconds the chill lasts after the last hit.",
                    delegate(float v) { frostbite.m_ttl = v; });
                s.Bind<float>("Freeze Seconds", frostbite.FreezeSeconds,
                    "How long a frozen enemy stays frozen.",
                    delegate(float v) { frostbite.FreezeSeconds = v; });
                // Same sign flip: a setting of 0.85 becomes FreezeSlow -0.85.
                s.Bind<float>("Freeze Slow", -frostbite.FreezeSlow,
                    "Speed a frozen enemy loses (0.85 = 85%).",
                    delegate(float v) { frostbite.FreezeSlow = -v; });
            }

            Attack secondary = shared.m_secondaryAttack;
            // Bound only when the secondary attack is a projectile attack, which Apply makes it
            // when the shard projectile exists.
            if (secondary.m_attackType == Attack.AttackType.Projectile)
            {
                s.Bind<int>("Glacial Blade Shards", secondary.m_projectiles,
                    "Ice shards thrown by the secondary attack.",
                    delegate(int v) { secondary.m_projectiles = v; },
                    new AcceptableValueRange<int>(1, 20));
                s.Bind<float>("Glacial Blade Shard Damage Multiplier", secondary.m_damageMultiplier,
                    "Damage of each shard, as a fraction of a normal hit.",
                    delegate(float v) { secondary.m_damageMultiplier = v; });
            }
        }

        /// <summary>
        /// Builds one tooltip line per active feature from the live values and joins them with
        /// newlines; pt picks the Portuguese wording. The result is an empty string when nothing is
        /// set up.
        /// </summary>
        internal static string Describe(bool pt)
        {
            List<string> lines = new List<string>();
            string heading = "<color=#7FD4FF>";

            // Omitted when Apply never ran, the spike prefab is missing, or the chance is 0.
            if (rimeShared != null && wrath != null && rimeShared.m_attack.m_spawnOnHitChance > 0f)
            {
                // 0.12 becomes 12 and prints as "12"; 0.125 would print as "12.5".
                float pct = rimeShared.m_attack.m_spawnOnHitChance * 100f;
                lines.Add(pt
                    ? heading + "Ira do Rei Congelado</color>: " + pct.ToString("0.#")
                        + "% dos golpes rebentam os picos de gelo do Rei Congelado à volta do alvo."
                    : heading + "Frozen King's Wrath</color>: " + pct.ToString("0.#")
                        + "% of hits burst the Frozen King's ice spikes around the target.");
            }

            if (frostbite != null)
            {
                lines.Add(pt
                    ? heading + "Congelamento</color>: cada golpe arrefece o inimigo; "
                        + frostbite.StacksToFreeze + " golpes seguidos congelam-no."
                    : heading + "Frostbite</color>: every hit chills the enemy; "
                        + frostbite.StacksToFreeze + " hits in a row freeze it.");
            }

            if (rimeShared != null && rimeShared.m_secondaryAttack.m_attackType == Attack.AttackType.Projectile)
            {
                lines.Add(pt
                    ? heading + "Lâmina Glacial</color>: o ataque secundário lança um leque de "
                        + rimeShared.m_secondaryAttack.m_projectiles + " estilhaços de gelo."
                    : heading + "Glacial Blade</color>: the secondary attack throws a fan of "
                        + rimeShared.m_secondaryAttack.m_projectiles + " ice shards.");
            }

            if (blessing != null)
            {
                // Falls back to Normal when the list is empty or null, and FrostText turns Normal
                // into no text.
                string protect = FrostText(blessing.m_mods != null && blessing.m_mods.Count > 0
                    ? blessing.m_mods[0].m_modifier
                    : HitData.DamageModifier.Normal, pt);
                // A multiplier of 1.15 gives 15, formatted "+15"; a multiplier below 1 gets a
                // minus sign, so 0.9 shows "-10".
                float hpPct = (blessing.m_healthRegenMultiplier - 1f) * 100f;
                float staPct = (blessing.m_staminaRegenMultiplier - 1f) * 100f;
                lines.Add(pt
                    ? heading + "Bênção do Inverno</color> (equipada): " + protect + hpPct.ToString("+0;-0")
                        + "% de regeneração de vida, " + staPct.ToString("+0;-0") + "% de stamina."
                    : heading + "Winter's Blessing</color> (equipped): " + protect
                        + hpPct.ToString("+0;-0") + "% health regeneration, "
                        + staPct.ToString("+0;-0") + "% stamina.");
            }

            return string.Join("\n", lines);
        }

        /// <summary>
        /// Returns a phrase ending in a comma and space so it can sit before the regeneration text;
        /// any modifier other than the three cases yields an empty string.
        /// </summary>
        private static string FrostText(HitData.DamageModifier mod, bool pt)
        {
            switch (mod)
            {
                case HitData.DamageModifier.Resistant:
                    return pt ? "resistência ao gelo, " : "frost resistance, ";
                case HitData.DamageModifier.VeryResistant:
                    return pt ? "grande resistência ao gelo, " : "strong frost resistance, ";
                case HitData.DamageModifier.Immune:
                    return pt ? "imunidade ao gelo, " : "frost immunity, ";
                default:
                    return "";
            }
        }
    }
}
