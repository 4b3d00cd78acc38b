/*
 * Defines four hidden tool items built from base game prefabs: hoe, cultivator, scythe and a
 * golden hammer. ApplyTool makes each one free of durability, caps attack stamina at 1, limits
 * quality to 1 and tints its materials. The hammer also gets an equip status effect that cuts fall
 * damage, made once by Build and tuned by its config binding. Build has to run before the hammer's
 * Customize, because Customize attaches the effect only if it already exists.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Runeforged
{
    internal static class ToolEffects
    {
        internal const string HoeName = "RF_EternalHoe";
        internal const string HammerName = "RF_GoldenHammer";
        internal const string CultivatorName = "RF_EternalCultivator";
        internal const string ScytheName = "RF_EternalScythe";
        private const string FallName = "SE_Runeforged_QuedaLeve";
        private static readonly Color Gold = new Color(1f, 0.78f, 0.22f);
        private static readonly Color Eternal = new Color(0.55f, 0.85f, 1f);
        private static SE_Stats lightFall;

        /// <summary>
        /// An iterator, so each item is created only when the sequence is enumerated; the
        /// Customize, BindEffects and DescribeEffects delegates run later.
        /// </summary>
        internal static IEnumerable<ArsenalItem> CreateItems()
        {
            yield return new ArsenalItem { PrefabName = HoeName, BasePrefab = "Hoe",
                NameEN = "Eternal Hoe", NamePT = "Enxada Eterna",
                DescEN = "A hoe that never wears out and barely tires you.",
                DescPT = "Uma enxada que nunca se gasta e quase não cansa.",
                Hidden = true, CopyBaseRecipe = false,
                Customize = (item, log) => ApplyTool(item, Eternal, log) };
            yield return new ArsenalItem { PrefabName = CultivatorName, BasePrefab = "Cultivator",
                NameEN = "Eternal Cultivator", NamePT = "Cultivador Eterno",
                DescEN = "A cultivator that never wears out and barely tires you.",
                DescPT = "Um cultivador que nunca se gasta e quase não cansa.",
                Hidden = true, CopyBaseRecipe = false,
                Customize = (item, log) => ApplyTool(item, Eternal, log) };
            yield return new ArsenalItem { PrefabName = ScytheName, BasePrefab = "Scythe",
                NameEN = "Eternal Scythe", NamePT = "Foice Eterna",
                DescEN = "A harvesting scythe that never wears out and barely tires you.",
                DescPT = "Uma foice de colheita que nunca se gasta e quase não cansa.",
                Hidden = true, CopyBaseRecipe = false,
                Customize = (item, log) => ApplyTool(item, Eternal, log) };
            yield return new ArsenalItem { PrefabName = HammerName, BasePrefab = "Hammer",
                NameEN = "Golden Hammer", NamePT = "Martelo Dourado",
                DescEN = "A golden hammer that never breaks and barely tires you. Builders who hold it land softly.",
                DescPT = "Um martelo dourado que nunca parte e quase não cansa. Quem o segura cai com leveza.",
                Hidden = true, CopyBaseRecipe = false,
                Customize = (item, log) =>
                {
                    ApplyTool(item, Gold, log);
                    if (lightFall != null) { item.ItemDrop.m_itemData.m_shared.m_equipStatusEffect = lightFall; }
                },
                BindEffects = s => s.Bind<float>("Fall Damage Reduction", 0.9f,
                    "Fall damage removed while the hammer is in your hand (0.9 = 90% less, 0 = off).",
                    v => { if (lightFall != null) { lightFall.m_fallDamageModifier = -Mathf.Clamp01(v); } },
                    new BepInEx.Configuration.AcceptableValueRange<float>(0f, 1f)),
                DescribeEffects = pt =>
                {
                    // Reads the percentage back from the live modifier, so the text follows the
                    // config; at 0 the text is empty.
                    int pct = lightFall != null ? Mathf.RoundToInt(-lightFall.m_fallDamageModifier * 100f) : 0;
                    return pct > 0 ? (pt ? $"<color=#FFD15C>Queda Leve</color>: -{pct}% de dano de queda enquanto o seguras."
                        : $"<color=#FFD15C>Light Fall</color>: -{pct}% fall damage while you hold it.") : "";
                } };
        }

        internal static void Build(ManualLogSource log)
        {
            // A non-null lightFall means Build already ran; repeat calls keep the first instance.
            if (lightFall != null) { return; }
            lightFall = ScriptableObject.CreateInstance<SE_Stats>();
            lightFall.name = FallName;
            lightFall.m_name = "$se_runeforged_quedaleve";
            lightFall.m_tooltip = "$se_runeforged_quedaleve_tooltip";
            lightFall.m_fallDamageModifier = -0.9f;
            // Uses the base Hammer's first icon; any missing link in the chain leaves the icon
            // null.
            lightFall.m_icon = BloodEffects.Find<GameObject>("Hammer")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_icons?[0];
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(lightFall, false));
        }

        private static void ApplyTool(CustomItem item, Color tint, ManualLogSource log)
        {
            ItemDrop.ItemData.SharedData s = item.ItemDrop.m_itemData.m_shared;
            s.m_useDurability = false;
            // Primary attack stamina is set to 1, and the secondary attack is only lowered to 1
            // when it costs more, never raised.
            s.m_attack.m_attackStamina = 1f;
            if (s.m_secondaryAttack != null && s.m_secondaryAttack.m_attackStamina > 1f) { s.m_secondaryAttack.m_attackStamina = 1f; }
            s.m_maxQuality = 1;
            Renderer[] renderers = item.ItemPrefab.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer r = renderers[i];
                // Particle renderers and renderers with no material are skipped; the others each
                // get a new material copied from their shared one, so the tint stays on this item.
                if (r is ParticleSystemRenderer || r.sharedMaterial == null) { continue; }
                Material mat = new Material(r.sharedMaterial) { name = item.ItemPrefab.name + "_mat" };
                // Each property is set only if the shader has it, so other shaders keep their own
                // values.
                if (mat.HasProperty("_Color")) { mat.SetColor("_Color", tint); }
                if (mat.HasProperty("_Metallic")) { mat.SetFloat("_Metallic", 0.8f); }
                if (mat.HasProperty("_Glossiness")) { mat.SetFloat("_Glossiness", 0.7f); }
                r.sharedMaterial = mat;
            }
        }

        /// <summary>
        /// The keys omit the leading $ used in the status effect's m_name and m_tooltip tokens.
        /// </summary>
        internal static void AddTranslations(Dictionary<string, string> en, Dictionary<string, string> pt)
        {
            en["se_runeforged_quedaleve"] = "Light Fall";
            en["se_runeforged_quedaleve_tooltip"] = "The Golden Hammer softens your landings.";
            pt["se_runeforged_quedaleve"] = "Queda Leve";
            pt["se_runeforged_quedaleve_tooltip"] = "O Martelo Dourado amortece as tuas quedas.";
        }
    }
}
