/*
 * Two runtime effects for the local player. A Harmony prefix on Character.Damage adds lethal
 * damage when the local player's hit lands on a living, untamed non-player whose health is at or
 * below the threshold stored for the current weapon's prefab, and it plays a blood effect. VfxTint
 * walks a prefab's particle systems, lights and melee trails and shifts their colors to the target
 * hue. Each color keeps its own brightness and alpha, and materials are copied before they are
 * recolored.
 */
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using System.Linq;
using UnityEngine;

namespace Runeforged;

/// <summary>
/// Executes the local player's hits on low-health enemies when the current weapon has an execution threshold.
/// </summary>
[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
internal static class ExecutionPatch
{
    /// <summary>
    /// As a prefix it changes the HitData before Character.Damage applies it, so the extra damage
    /// is part of the same hit.
    /// </summary>
    private static void Prefix(Character __instance, HitData hit)
    {
        if (hit == null || __instance == null || __instance.IsPlayer() || __instance.IsDead() || __instance.IsTamed()) return;
        if (Player.m_localPlayer == null || hit.GetAttacker() != Player.m_localPlayer) return;

        ItemDrop.ItemData wpn = Player.m_localPlayer.GetCurrentWeapon();
        // The threshold is looked up by the weapon's drop prefab name, so a weapon with no drop
        // prefab or no table entry never executes.
        if (wpn?.m_dropPrefab == null || !BloodEffects.ExecutionThreshold.TryGetValue(wpn.m_dropPrefab.name, out float pct)) return;
        // A zero or negative threshold turns the effect off, and health exactly equal to the
        // threshold still executes.
        if (pct <= 0f || __instance.GetHealthPercentage() > pct) return;

        // Twice the target's maximum health goes into the untyped damage field, so a 500-health
        // enemy takes 1000 extra.
        hit.m_damage.m_damage += __instance.GetMaxHealth() * 2f;
        if (BloodEffects.BloodVfx != null)
            NetSync.Fx(BloodEffects.BloodVfx, __instance.GetCenterPoint(), Quaternion.identity);
    }
}

/// <summary>
/// Recolors a prefab's particle systems at runtime: hue-shifts startColor / color-over-lifetime /
/// light / trail colors and particle materials toward a target, while keeping their value.
/// Logs the material of each tinted system.
/// </summary>
internal static class VfxTint
{
    // MeleeWeaponTrail keeps its own palette: _colors (Color[]) and _material — recolor both.
    private static readonly FieldInfo TrailColors = typeof(MeleeWeaponTrail).GetField("_colors", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
    /// <summary>
    /// GetField returns null if the trail type has no such field, and the null-conditional calls
    /// below then skip the trail.
    /// </summary>
    private static readonly FieldInfo TrailMaterial = typeof(MeleeWeaponTrail).GetField("_material", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

    internal static void Apply(GameObject root, Color target, ManualLogSource log = null, string label = null)
    {
        int count = 0;
        // The true argument also includes inactive children, so disabled effects are recolored
        // too.
        foreach (var ps in root.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = ps.main;
            main.startColor = Tint(main.startColor, target);
            var col = ps.colorOverLifetime;
            if (col.enabled) col.color = Tint(col.color, target);
            var rend = ps.GetComponent<ParticleSystemRenderer>();
            if (rend != null && rend.sharedMaterial != null)
            {
                // Each renderer gets its own tinted copy, so the original material asset is left
                // unchanged.
                rend.sharedMaterial = TintMaterial(rend.sharedMaterial, target);
                log?.LogDebug($"{label}: particles '{ps.name}' material '{rend.sharedMaterial.name}' shader '{rend.sharedMaterial.shader.name}'");
            }
            count++;
        }
        foreach (var l in root.GetComponentsInChildren<Light>(true)) l.color = Tint(l.color, target);
        foreach (var trail in root.GetComponentsInChildren<MeleeWeaponTrail>(true))
        {
            // The palette is replaced with a new tinted array rather than edited in place.
            if (TrailColors?.GetValue(trail) is Color[] cols) TrailColors.SetValue(trail, cols.Select(c => Tint(c, target)).ToArray());
            if (TrailMaterial?.GetValue(trail) is Material mat && mat != null) TrailMaterial.SetValue(trail, TintMaterial(mat, target));
        }
        // The count covers only particle systems, not lights or trails.
        log?.LogInfo($"{label}: {count} particle systems tinted");
    }

    private static Material TintMaterial(Material m, Color target)
    {
        var copy = new Material(m) { name = m.name + "_tinted" };
        foreach (var prop in new[] { "_TintColor", "_Color", "_EmissionColor" })
            if (copy.HasProperty(prop)) copy.SetColor(prop, Tint(copy.GetColor(prop), target));
        return copy;
    }

    internal static Color Tint(Color c, Color target)
    {
        // The source's value and alpha are kept, the hue comes from the target, and saturation is
        // the larger of the source's and 0.9 times the target's. For example, grey at value 0.5
        // tinted toward pure red gives saturation 0.9, which is RGB (0.5, 0.05, 0.05).
        Color.RGBToHSV(c, out _, out float s, out float v);
        Color.RGBToHSV(target, out float th, out float ts, out _);
        var rgb = Color.HSVToRGB(th, Mathf.Max(s, ts * 0.9f), v, true);
        rgb.a = c.a;
        return rgb;
    }

    private static Gradient Tint(Gradient g, Color target) => new()
    {
        mode = g.mode, colorKeys = g.colorKeys.Select(k => new GradientColorKey(Tint(k.color, target), k.time)).ToArray(), alphaKeys = g.alphaKeys,
    };

    /// <summary>
    /// The constructor sets the gradient mode, so RandomColor is set again afterwards, and any
    /// other mode is returned unchanged.
    /// </summary>
    private static ParticleSystem.MinMaxGradient Tint(ParticleSystem.MinMaxGradient g, Color target) => g.mode switch
    {
        ParticleSystemGradientMode.Color => new ParticleSystem.MinMaxGradient(Tint(g.color, target)),
        ParticleSystemGradientMode.TwoColors => new ParticleSystem.MinMaxGradient(Tint(g.colorMin, target), Tint(g.colorMax, target)),
        ParticleSystemGradientMode.Gradient => new ParticleSystem.MinMaxGradient(Tint(g.gradient, target)),
        ParticleSystemGradientMode.TwoGradients => new ParticleSystem.MinMaxGradient(Tint(g.gradientMin, target), Tint(g.gradientMax, target)),
        ParticleSystemGradientMode.RandomColor => new ParticleSystem.MinMaxGradient(Tint(g.gradient, target)) { mode = ParticleSystemGradientMode.RandomColor },
        _ => g,
    };
}
