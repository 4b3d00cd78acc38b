/*
 * Builds and wires the two attacks of one weapon. The secondary attack spawns an invisible,
 * collider-less networked prefab carrying Impulso, which launches its owner and grants a custom
 * no-fall-damage status effect; the primary attack spawns a crescent cut made by BloodEffects.
 * Build must run first: Apply, BindSettings and Describe all check the static prefab references
 * and skip whatever is still null. The settings write straight into the components on the prefabs,
 * so later spawns, which are cloned from those prefabs, pick up the new values.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Runeforged
{
    /// Effects of the Eclipse Reaper: a dark thrust used as a secondary attack, and a dimensional cut thrown by the primary combo.
    internal static class ReaperEffects
    {
        internal static readonly Color Eclipse = new(0.45f, 0.08f, 1f);

        private const string ThrustName = "Runeforged_Impulso";
        /// <summary>
        /// Impulso finds the status effect through the stable hash of this name, so it must equal
        /// noFall.name.
        /// </summary>
        private const string NoFallName = "SE_Runeforged_SemQueda";
        private const string CutName = "Runeforged_CorteDimensional";
        private const string BurstFxName = "Runeforged_ImpulsoFx";

        /// <summary>
        /// Built once and shared by every item. A non-null thrust also marks Build as done.
        /// </summary>
        private static GameObject thrust;
        private static GameObject cut;
        private static SE_Stats noFall;

        internal static void Build(ManualLogSource log)
        {
            // Keeps repeated calls from creating and registering the status effect and prefabs a
            // second time.
            if (thrust != null) return;

            // The fall-damage immunity the thrust grants is a custom status effect.
            noFall = ScriptableObject.CreateInstance<SE_Stats>();
            noFall.name = NoFallName;
            noFall.m_name = "$se_runeforged_semqueda";
            noFall.m_tooltip = "$se_runeforged_semqueda_tooltip";
            // Three seconds is the default; BindSettings can overwrite it, and 0 turns the effect
            // off.
            noFall.m_ttl = 3f;
            noFall.m_fallDamageModifier = -1f;
            // Borrows the first icon of the Feathers item; each null-conditional leaves the icon
            // null if any step along the way is missing.
            noFall.m_icon = BloodEffects.Find<GameObject>("Feathers")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_icons?[0];
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(noFall, false));

            GameObject burstFx = null;

            // The empty prefab is stripped of colliders, renderers and mesh filters, so it neither
            // hits nor shows anything; only its Impulso script does work.
            thrust = PrefabManager.Instance.CreateEmptyPrefab(ThrustName, true);
            foreach (var col in thrust.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(col);
            foreach (var rend in thrust.GetComponentsInChildren<Renderer>(true)) Object.DestroyImmediate(rend);
            foreach (var mfn in thrust.GetComponentsInChildren<MeshFilter>(true)) Object.DestroyImmediate(mfn);
            // Non-persistent, so spawned copies are not saved with the world.
            thrust.GetComponent<ZNetView>().m_persistent = false;
            var imp = thrust.AddComponent<Impulso>();
            // Setup looks up NoFallEffect by name hash each time it runs, so the effect must
            // already be registered before then.
            imp.Fx = burstFx; imp.NoFallEffect = NoFallName;
            PrefabManager.Instance.AddPrefab(thrust);

            // Base damage is 130 slash plus 30 spirit, with 6 extra slash per upgrade level,
            // tinted with the Eclipse colour.
            cut = BloodEffects.MakeCrescentCut(CutName, new HitData.DamageTypes { m_slash = 130, m_spirit = 30 }, new HitData.DamageTypes { m_slash = 6 }, null, Eclipse, 3, log);
        }

        internal static void Apply(CustomItem item, ManualLogSource log)
        {
            var shared = item.ItemDrop.m_itemData.m_shared;
            // Zeroes both base and per-level chop damage.
            shared.m_damages.m_chop = 0; shared.m_damagesPerLevel.m_chop = 0;
            // Each attack is wired only if its prefab was built; a missing one leaves the vanilla
            // attack unchanged.
            if (cut != null) shared.m_attack.m_spawnOnTrigger = cut;
            if (thrust != null) { shared.m_secondaryAttack.m_spawnOnTrigger = thrust; shared.m_secondaryAttack.m_attackStamina = 25; }
            VfxTint.Apply(item.ItemPrefab, Eclipse, log, "EclipseReaper");
        }

        internal static void BindSettings(ItemSettings s)
        {
            // Each callback edits the Impulso on the prefab, so the change applies to thrusts
            // spawned afterwards.
            if (thrust != null && thrust.GetComponent<Impulso>() is { } imp)
            {
                s.Bind("Recoil Thrust Forward", imp.Forward, "Forward speed of the thrust (metres per second).", v => imp.Forward = v);
                s.Bind("Recoil Thrust Up", imp.Up, "How hard it throws you up.", v => imp.Up = v);
                s.Bind("Recoil Thrust Seconds", imp.Seconds, "Seconds the forward speed is held (distance = Forward x Seconds).", v => imp.Seconds = v, new AcceptableValueRange<float>(0f, 2f));
                s.Bind("Recoil Thrust Only On Ground", imp.OnlyOnGround, "The thrust only fires with your feet on the ground (false = it can be chained in mid-air).",
                    v => imp.OnlyOnGround = v);
                s.Bind("Recoil Thrust Cooldown", imp.Cooldown, "Seconds between two thrusts. The secondary attack still swings during the cooldown.", v => imp.Cooldown = v);
            }
            // Changes the shared status effect's duration. 0 turns the immunity off: an effect of
            // duration 0 would never end, so the thrust then adds none.
            if (noFall != null) s.Bind("Recoil Thrust No Fall Damage Seconds", noFall.m_ttl, "Seconds without fall damage after a thrust (0 = off).",
                v => { noFall.m_ttl = v; if (thrust != null) thrust.GetComponent<Impulso>().NoFallEffect = v > 0f ? NoFallName : null; });
            // The range 0–3 matches Describe, which treats 0 or less as every hit.
            if (cut != null && cut.GetComponent<CorteSombrio>() is { } c)
            {
                s.Bind("Dimensional Cut On Combo Hit", c.OnComboHit, "Which hit of the primary combo throws the cut (the combo has 3 hits; 0 = every hit).", v => c.OnComboHit = v, new AcceptableValueRange<int>(0, 3));
                s.Bind("Dimensional Cut Slash Damage", c.Damage.m_slash, "Slash damage of the flying cut.", v => c.Damage.m_slash = v);
                s.Bind("Dimensional Cut Spirit Damage", c.Damage.m_spirit, "Spirit damage of the flying cut.", v => c.Damage.m_spirit = v);
                s.Bind("Dimensional Cut Slash Damage Per Level", c.DamagePerLevel.m_slash, "Extra slash damage per upgrade level.", v => c.DamagePerLevel.m_slash = v);
                s.Bind("Dimensional Cut Speed", c.Speed, "Speed of the cut (metres per second). Range = speed x lifetime.", v => c.Speed = v);
                s.Bind("Dimensional Cut Lifetime", c.Life, "Seconds the cut flies.", v => c.Life = v);
            }
        }

        /// <summary>
        /// The pt flag chooses the Portuguese text. Range is Speed × Life rounded to whole metres;
        /// for example, 30 m/s for 1.5 s shows "45 m". Returns an empty string if neither prefab
        /// exists.
        /// </summary>
        internal static string Describe(bool pt)
        {
            var lines = new List<string>();
            if (thrust != null) lines.Add(pt
                ? "<color=#A37CFF>Impulso de Recuo</color> (ataque secundário): o propulsor dispara energia para trás e lança-te para a frente e para o ar, sem dano de queda."
                : "<color=#A37CFF>Recoil Thrust</color> (secondary attack): the vent fires energy backwards and throws you forward and up, with no fall damage.");
            if (cut != null && cut.GetComponent<CorteSombrio>() is { } c)
            {
                string which = c.OnComboHit <= 0 ? (pt ? "cada golpe" : "every hit") : (pt ? $"o {c.OnComboHit}.º golpe do combo" : $"hit {c.OnComboHit} of the combo");
                lines.Add(pt
                    ? $"<color=#A37CFF>Corte Dimensional</color>: {which} lança uma meia-lua de energia escura que corta tudo em linha reta ({c.Speed * c.Life:0} m)."
                    : $"<color=#A37CFF>Dimensional Cut</color>: {which} throws a dark crescent of energy that cuts through everything in a line ({c.Speed * c.Life:0} m).");
            }
            return string.Join("\n", lines);
        }

        /// <summary>
        /// The keys are the status effect's tokens without their leading $.
        /// </summary>
        internal static void AddTranslations(Dictionary<string, string> en, Dictionary<string, string> pt)
        {
            en["se_runeforged_semqueda"] = "Eclipse Flight"; en["se_runeforged_semqueda_tooltip"] = "Carried by the thrust: no fall damage.";
            pt["se_runeforged_semqueda"] = "Voo do Eclipse"; pt["se_runeforged_semqueda_tooltip"] = "Levado pelo impulso: sem dano de queda.";
        }
    }

    /// Thrust as an attack that makes no damage: a projectile with no collider, spawned by the weapon's secondary attack. It ignores the velocity it is given and launches its owner in the direction they face, with a no-fall-damage status effect, then removes itself.
    public class Impulso : MonoBehaviour, IProjectile
    {
        /// <summary>
        /// Name of the status effect to grant. Null or empty grants none.
        /// </summary>
        public string NoFallEffect;
        public GameObject Fx;
        public float Forward = 12f;
        public float Up = 7f;
        public float Seconds = 0.5f;
        public bool OnlyOnGround = true;
        public float Cooldown = 2f;
        /// <summary>
        /// Static because every Impulso instance is destroyed inside Setup. That means a single
        /// cooldown is shared by all instances and owners. Starting at -100 lets the first thrust
        /// pass any cooldown of up to 100 s.
        /// </summary>
        private static float lastThrust = -100f;

        public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
        {
            // The owner is launched only if it exists, the ground rule allows it, and the cooldown
            // has elapsed. Otherwise the attack still swings but moves no one.
            if (owner != null && (!OnlyOnGround || owner.IsOnGround()) && Time.time - lastThrust >= Cooldown)
            {
                lastThrust = Time.time;
                // Flattening the facing keeps the push horizontal even when the owner looks up or
                // down; the vertical part comes only from Up.
                var dir = owner.transform.forward; dir.y = 0f;
                // The burst appears 0.6 m behind the owner and 1.2 m above its feet.
                if (Fx != null) Instantiate(Fx, owner.transform.position - dir.normalized * 0.6f + Vector3.up * 1.2f, Quaternion.identity);
                if (!string.IsNullOrEmpty(NoFallEffect))
                    owner.GetSEMan()?.AddStatusEffect(NoFallEffect.GetStableHashCode(), true);

                // With the defaults the launch velocity is 12 m/s forward plus 7 m/s up.
                owner.ForceJump(dir.normalized * Forward + Vector3.up * Up, true);

                // Holds the forward speed for Seconds so the thrust covers distance.
                if (Seconds > 0f)
                {
                    // Reuses a DashDriver already on the owner, adding one only the first time.
                    // Defaults hold 12 m/s for 0.5 s, so about 6 m.
                    var driver = owner.GetComponent<DashDriver>();
                    if (driver == null) driver = owner.gameObject.AddComponent<DashDriver>();
                    driver.Go(dir.normalized * Forward, Seconds);
                }
            }
            // Runs whether or not the thrust fired, so spawns that were blocked by the cooldown or
            // by being airborne never linger.
            ZNetScene.instance.Destroy(gameObject);
        }

        /// <summary>
        /// Returns no tooltip, since the thrust has no damage to describe.
        /// </summary>
        public string GetTooltipString(int itemQuality) => "";
    }
}
