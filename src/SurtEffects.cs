/*
 * Adds fire effects to a sword and a shield, driven by shared static state. Sword hits by the
 * local player build Heat, and each charge adds fire damage to later hits until Tick clears it.
 * Blocks with the shield can fire a cone of fire on a perfect parry, build CoreCharges toward a
 * fire burst, and, with the sword also held, set Heat to full. Build must run before ApplySword
 * and BindSword so the strike prefab exists. The config setters rewrite these statics at runtime,
 * and BrilhoCargas reads Heat or CoreCharges each frame to drive its glow.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Runeforged
{
    internal static class SurtEffects
    {
        internal static readonly Color Lava = new Color(1f, 0.32f, 0.03f);
        internal const string SwordName = "SurtSword";
        internal const string ShieldName = "SurtShield";
        private const string StrikeName = "Runeforged_GolpeDeSurt";
        private const string LavaFxName = "Runeforged_LavaFx";
        private const string NovaFxName = "Runeforged_LavaNova";
        /// <summary>
        /// Private equipped left-hand item read by reflection; if the field is not found this is
        /// null and HasShield returns false.
        /// </summary>
        private static readonly FieldInfo LeftItem = AccessTools.Field(typeof(Humanoid), "m_leftItem");
        private static GameObject strike;
        private static GameObject lavaFx;
        private static GameObject novaFx;
        internal static int MaxHeat = 5;
        internal static float HeatFirePerCharge = 12f;
        internal static float HeatSeconds = 4f;
        internal static float BreathFire = 70f;
        internal static float BreathRange = 5f;
        internal static float BreathAngle = 60f;
        internal static int CoreChargesNeeded = 3;
        internal static float CoreFire = 90f;
        internal static float CoreRadius = 4f;
        internal static bool HeirOfSurt = true;
        /// <summary>
        /// Charges on the blade, from 0 to MaxHeat; shared by SwordHit, Blocked, Tick and the sword
        /// glow.
        /// </summary>
        internal static int Heat;
        /// <summary>
        /// Blocked hits stored toward the burst; reset to 0 when the burst fires.
        /// </summary>
        internal static int CoreCharges;
        private static float lastHeat;
        /// <summary>
        /// Layer mask for FireArea, built on first use; 0 means not built yet.
        /// </summary>
        private static int mask;
        internal static void Build(ManualLogSource log)
        {
            // A non-null strike means Build already ran, so repeat calls do nothing.
            if (strike != null) { return; }
            lavaFx = VoidEffects.LocalFx(LavaFxName, "vfx_torch_hit", Lava, log);
            if (lavaFx != null) { lavaFx.transform.localScale = Vector3.one * 2.2f; }
            // If the nova effect cannot be made, the lava effect is used for the burst too.
            novaFx = VoidEffects.LocalFx(NovaFxName, "fx_fireskeleton_nova", Lava, log) ?? lavaFx;
            NetSync.RegisterFx(lavaFx);
            NetSync.RegisterFx(novaFx);
            strike = VoidEffects.NetworkedEmpty(StrikeName);
            strike.AddComponent<ZSyncTransform>();
            FendaVazio slash = strike.AddComponent<FendaVazio>();
            slash.OnComboHit = 0;
            slash.TrailFx = lavaFx;
            slash.TrailEvery = 1.3f;
            slash.Speed = 20f;
            slash.Life = 0.45f;
            slash.Radius = 1.2f;
            slash.Launch = 0f;
            slash.StaggerChance = 0.2f;
            slash.Damage = new HitData.DamageTypes { m_slash = 60f, m_fire = 90f };
            slash.DamagePerLevel = new HitData.DamageTypes { m_fire = 6f };
            PrefabManager.Instance.AddPrefab(strike);
        }
        internal static void ApplySword(CustomItem item, ManualLogSource log)
        {
            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_damages.m_fire = 20f;
            shared.m_damagesPerLevel.m_fire = 2f;
            if (strike != null) { shared.m_secondaryAttack.m_spawnOnTrigger = strike; }
            Transform attach = item.ItemPrefab.transform.Find("attach/default");
            if (attach != null)
            {
                attach.gameObject.AddComponent<BrilhoCargas>().Source = 0;
            }
            VfxTint.Apply(item.ItemPrefab, Lava, log, SwordName);
        }
        internal static void BindSword(ItemSettings s)
        {
            s.Bind<int>("Incandescent Blade Max Charges", MaxHeat, "Heat charges the blade can hold.",
                v => { MaxHeat = v; }, new AcceptableValueRange<int>(1, 20));
            s.Bind<float>("Incandescent Blade Fire Per Charge", HeatFirePerCharge, "Extra fire damage per heat charge on every hit.",
                v => { HeatFirePerCharge = v; }, null);
            s.Bind<float>("Incandescent Blade Seconds", HeatSeconds, "Seconds the heat lasts after the last hit.",
                v => { HeatSeconds = v; }, null);
            if (strike != null)
            {
                FendaVazio slash = strike.GetComponent<FendaVazio>();
                if (slash != null)
                {
                    // The config value is a distance, stored as Speed times Life (20 × 0.45 = 9 m
                    // by default); the setter converts back, so 12 m gives Life 0.6 s, and inputs
                    // below 0.05 m are raised to 0.05.
                    s.Bind<float>("Surts Strike Length", slash.Speed * slash.Life, "How far the lava eruptions run (m).",
                        v => { slash.Life = Mathf.Max(0.05f, v) / slash.Speed; }, null);
                    s.Bind<float>("Surts Strike Slash Damage", slash.Damage.m_slash, "Slash damage of the eruptions.",
                        v => { slash.Damage.m_slash = v; }, null);
                    s.Bind<float>("Surts Strike Fire Damage", slash.Damage.m_fire, "Fire damage of the eruptions.",
                        v => { slash.Damage.m_fire = v; }, null);
                    s.Bind<float>("Surts Strike Stagger Chance", slash.StaggerChance, "Chance (0-1) that an enemy caught by the eruptions is staggered.",
                        v => { slash.StaggerChance = v; }, new AcceptableValueRange<float>(0f, 1f));
                }
            }
        }
        /// <summary>
        /// pt selects the Portuguese text; the lines are joined with newlines for the tooltip.
        /// </summary>
        internal static string DescribeSword(bool pt)
        {
            List<string> lines = new List<string>();
            lines.Add(pt ? $"<color=#FF8A3C>Lâmina Incandescente</color>: cada golpe aquece a lâmina (até {MaxHeat} cargas, +{HeatFirePerCharge:0.#} de fogo por carga). Arrefece {HeatSeconds:0.#} s depois do último golpe."
                : $"<color=#FF8A3C>Incandescent Blade</color>: every hit heats the blade (up to {MaxHeat} charges, +{HeatFirePerCharge:0.#} fire each). It cools {HeatSeconds:0.#} s after the last hit.");
            if (strike != null)
            {
                FendaVazio slash = strike.GetComponent<FendaVazio>();
                if (slash != null)
                {
                    lines.Add(pt ? $"<color=#FF8A3C>Golpe de Surt</color> (ataque secundário): erupções de lava correm {slash.Speed * slash.Life:0} m à tua frente."
                        : $"<color=#FF8A3C>Surt's Strike</color> (secondary attack): lava eruptions run {slash.Speed * slash.Life:0} m in front of you.");
                }
            }
            if (HeirOfSurt)
            {
                lines.Add(pt ? "<color=#FF8A3C>Herdeiro de Surt</color> (com o Escudo da Forja de Surt): um parry perfeito põe a lâmina no calor máximo."
                    : "<color=#FF8A3C>Heir of Surt</color> (with Surt's Forge Shield): a perfect parry sets the blade to full heat.");
            }
            return string.Join("\n", lines);
        }
        internal static void ApplyShield(CustomItem item, ManualLogSource log)
        {
            VfxTint.Apply(item.ItemPrefab, Lava, log, ShieldName);
        }
        internal static void BindShield(ItemSettings s)
        {
            s.Bind<float>("Forge Breath Fire Damage", BreathFire, "Fire damage of the cone released by a perfect parry (0 = off).",
                v => { BreathFire = v; }, null);
            s.Bind<float>("Forge Breath Range", BreathRange, "Reach of the cone (m).",
                v => { BreathRange = v; }, null);
            s.Bind<float>("Forge Breath Angle", BreathAngle, "Width of the cone (degrees).",
                v => { BreathAngle = v; }, new AcceptableValueRange<float>(10f, 180f));
            s.Bind<int>("Charged Core Blocks", CoreChargesNeeded, "Blocked hits needed to charge the magma ball.",
                v => { CoreChargesNeeded = v; }, new AcceptableValueRange<int>(1, 20));
            s.Bind<float>("Charged Core Fire Damage", CoreFire, "Fire damage of the burst when a charged core blocks (0 = off).",
                v => { CoreFire = v; }, null);
            s.Bind<float>("Charged Core Radius", CoreRadius, "Radius of the burst (m).",
                v => { CoreRadius = v; }, null);
            s.Bind<bool>("Heir Of Surt", HeirOfSurt, "Set bonus with Surt's Forge Sword: a perfect parry sets the blade to full heat.",
                v => { HeirOfSurt = v; }, null);
        }
        /// <summary>
        /// Each feature that is switched off leaves out its line, so this returns an empty string
        /// when all three are off.
        /// </summary>
        internal static string DescribeShield(bool pt)
        {
            List<string> lines = new List<string>();
            if (BreathFire > 0f)
            {
                lines.Add(pt ? $"<color=#FF8A3C>Sopro da Forja</color>: um parry perfeito liberta um cone de fogo à tua frente ({BreathRange:0.#} m)."
                    : $"<color=#FF8A3C>Forge Breath</color>: a perfect parry releases a cone of fire in front of you ({BreathRange:0.#} m).");
            }
            if (CoreFire > 0f)
            {
                lines.Add(pt ? $"<color=#FF8A3C>Núcleo Carregado</color>: cada golpe bloqueado carrega o magma. Com {CoreChargesNeeded} cargas, o bloqueio seguinte explode em fogo à tua volta."
                    : $"<color=#FF8A3C>Charged Core</color>: every blocked hit charges the magma. With {CoreChargesNeeded} charges, the next block bursts in fire around you.");
            }
            if (HeirOfSurt)
            {
                lines.Add(pt ? "<color=#FF8A3C>Herdeiro de Surt</color> (com a Espada da Forja de Surt): um parry perfeito põe a lâmina no calor máximo."
                    : "<color=#FF8A3C>Heir of Surt</color> (with Surt's Forge Sword): a perfect parry sets the blade to full heat.");
            }
            return string.Join("\n", lines);
        }
        internal static bool HasSword(Player p)
        {
            ItemDrop.ItemData w = p != null ? p.GetCurrentWeapon() : null;
            return w?.m_dropPrefab != null && w.m_dropPrefab.name == SwordName;
        }
        internal static bool HasShield(Player p)
        {
            ItemDrop.ItemData leftItem = p != null ? LeftItem?.GetValue(p) as ItemDrop.ItemData : null;
            return leftItem?.m_dropPrefab != null && leftItem.m_dropPrefab.name == ShieldName;
        }
        internal static void Tick()
        {
            // Cooling only happens here, so Heat holds its value until this runs more than
            // HeatSeconds after the last hit.
            if (Heat > 0 && Time.time - lastHeat > HeatSeconds) { Heat = 0; }
        }
        internal static void SwordHit(HitData hit)
        {
            // The bonus uses the Heat from before this hit, so the first hit after cooling adds no
            // fire; with 12 per charge and Heat 2 a hit gains 24 fire and Heat rises to 3.
            hit.m_damage.m_fire += HeatFirePerCharge * Heat;
            // Heat is capped at MaxHeat, so hits at the cap still refresh the timer without adding
            // charges.
            Heat = Mathf.Min(MaxHeat, Heat + 1);
            lastHeat = Time.time;
        }
        internal static void Blocked(Player p, Character attacker, bool perfect)
        {
            if (perfect)
            {
                // The cone starts half a metre in front of the player and points forward.
                if (BreathFire > 0f) { FireArea(p, p.transform.position + p.transform.forward * 0.5f, BreathRange, BreathAngle, BreathFire); }
                if (HeirOfSurt && HasSword(p)) { Heat = MaxHeat; lastHeat = Time.time; }
            }
            if (CoreFire <= 0f) { return; }
            // Charges count up on each block until they reach the target; with CoreChargesNeeded
            // 3, blocks one to three store charges and the fourth bursts and resets to 0.
            if (CoreCharges >= CoreChargesNeeded)
            {
                CoreCharges = 0;
                FireArea(p, p.transform.position, CoreRadius, 360f, CoreFire);
            }
            else { CoreCharges++; }
        }
        /// <summary>
        /// An angle of 360 or more makes a full circle with the nova effect; a smaller angle makes
        /// a forward cone with lava effects.
        /// </summary>
        private static void FireArea(Player p, Vector3 origin, float range, float angle, float fire)
        {
            if (mask == 0) { mask = LayerMask.GetMask("character", "character_net", "character_ghost", "character_noenv"); }
            if (angle >= 360f)
            {
                if (novaFx != null) { NetSync.Fx(novaFx, origin + Vector3.up * 0.2f, Quaternion.identity); }
            }
            else if (lavaFx != null)
            {
                for (int i = 1; i <= 3; i++)
                {
                    // Three lava effects go along the forward line at range/3.5, 2·range/3.5 and
                    // 3·range/3.5; with range 5 that is about 1.4, 2.9 and 4.3 m.
                    NetSync.Fx(lavaFx, origin + p.transform.forward * (range * i / 3.5f) + Vector3.up * 0.2f, Quaternion.identity);
                }
            }
            // A character with several colliders would be found more than once, so this set makes
            // each one take at most one hit.
            HashSet<Character> hit = new HashSet<Character>();
            Collider[] cols = Physics.OverlapSphere(origin, range, mask);
            for (int i = 0; i < cols.Length; i++)
            {
                Character c = cols[i].GetComponentInParent<Character>();
                // Skips missing, self, dead, already counted and non-enemy targets; the set add
                // comes before the enemy check, so non-enemies are also counted once.
                if (c == null || c == p || c.IsDead() || !hit.Add(c) || !BaseAI.IsEnemy(p, c)) { continue; }
                Vector3 dir = c.transform.position - origin;
                dir.y = 0f;
                // The direction is flattened, so only horizontal angle counts; a 60° cone accepts
                // targets within 30° of the player's forward.
                if (angle < 360f && Vector3.Angle(p.transform.forward, dir) > angle / 2f) { continue; }
                HitData h = new HitData { m_point = c.GetCenterPoint(), m_dir = dir.normalized, m_pushForce = 40f,
                    m_staggerMultiplier = 0f, m_skill = Skills.SkillType.Blocking, m_hitType = HitData.HitType.PlayerHit,
                    m_blockable = false, m_dodgeable = false };
                h.m_damage.m_fire = fire;
                h.SetAttacker(p);
                // The flag makes SurtHeatPatch ignore this hit, so Blocking-skill fire damage
                // never builds blade heat; the finally clears it even if Damage throws.
                VoidEffects.OwnHit = true;
                try { c.Damage(h); }
                finally { VoidEffects.OwnHit = false; }
            }
        }
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class SurtHeatPatch
    {
        /// <summary>
        /// Runs before Character.Damage and adds heat fire only to Swords-skill hits from the local
        /// player on another, living character while the sword is held.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null || VoidEffects.OwnHit || __instance == null || __instance.IsDead() || Player.m_localPlayer == null) { return; }
            if (hit.m_skill != Skills.SkillType.Swords || hit.GetAttacker() != Player.m_localPlayer || __instance == Player.m_localPlayer) { return; }
            if (SurtEffects.HasSword(Player.m_localPlayer)) { SurtEffects.SwordHit(hit); }
        }
    }

    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    internal static class SurtBlockPatch
    {
        private static readonly FieldInfo Timer = AccessTools.Field(typeof(Humanoid), "m_blockTimer");
        private static readonly FieldInfo Interval = AccessTools.Field(typeof(Humanoid), "m_perfectBlockInterval");
        /// <summary>
        /// Runs only after a successful block by the local player holding the shield; a block
        /// counts as perfect when the block timer is at least 0 and below the perfect-block
        /// interval, and as not perfect if either field cannot be read.
        /// </summary>
        private static void Postfix(Humanoid __instance, Character attacker, bool __result)
        {
            if (!__result || __instance != Player.m_localPlayer || !SurtEffects.HasShield(Player.m_localPlayer)) { return; }
            bool perfect = false;
            if (Timer != null && Interval != null)
            {
                float t = (float)Timer.GetValue(__instance), win = (float)Interval.GetValue(__instance);
                perfect = t >= 0f && t < win;
            }
            SurtEffects.Blocked(Player.m_localPlayer, attacker, perfect);
        }
    }

    /// <summary>
    /// Makes its renderer's emission flicker, faster and brighter as the chosen charge fills;
    /// Source 0 follows blade Heat and any other value follows CoreCharges.
    /// </summary>
    public class BrilhoCargas : MonoBehaviour
    {
        private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");

        public int Source;
        private Renderer rend;
        private MaterialPropertyBlock block;
        private bool mine;

        private void Awake()
        {
            rend = GetComponent<Renderer>();
            block = new MaterialPropertyBlock();
        }

        private void Start()
        {
            // Checked once at Start; renderers not under the local player's transform always glow
            // as if at zero charge.
            mine = Player.m_localPlayer != null && transform.IsChildOf(Player.m_localPlayer.transform);
        }

        private void Update()
        {
            if (rend == null) { return; }
            float charge = 0f;
            // Charge is a 0–1 fraction; Mathf.Max(1, …) keeps a zero setting from dividing by
            // zero.
            if (mine) { charge = Source == 0 ? (float)SurtEffects.Heat / Mathf.Max(1, SurtEffects.MaxHeat) : (float)SurtEffects.CoreCharges / Mathf.Max(1, SurtEffects.CoreChargesNeeded); }
            // The flicker rate goes from 1.6 at zero charge to 5.1 at full charge.
            float t = Time.time * (1.6f + 3.5f * charge);
            // The sine amplitudes sum to 0.5, so flicker stays within 0 to 1.
            float flicker = 0.5f + 0.32f * Mathf.Sin(t) + 0.18f * Mathf.Sin(t * 2.7f + 1.3f);
            // Glow runs from 0.3 × 0.75 at the dimmest to 1 at full charge and peak flicker, and
            // is scaled by 6 for the emission colour.
            float glow = Mathf.Lerp(0.3f, 1f, flicker) * (0.75f + 0.25f * charge);
            // Reading the block first keeps any other properties already set on this renderer.
            rend.GetPropertyBlock(block);
            block.SetColor(EmissionId, Color.white * (6f * glow));
            rend.SetPropertyBlock(block);
        }
    }
}
