/*
 * Runs item prefabs frame by frame through World.Run to check their visual behaviours:
 * Starcrusher's spinning core and bobbing stones, the Pulsar pulse, the Pendulo pendant, the
 * Faisca sparks, an effect that destroys itself, and VfxTint recolouring. Each test works on its
 * own instance and destroys it in finally, so the prefabs are never changed. Emission readings
 * come from the renderer's property block, not from its material.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Jotunn.Managers;
using Runeforged;
using UnityEngine;
using Xunit;

[Collection("game")]
public class VisualTests
{
    /// <summary>
    /// The property id is looked up once and reused for every reading.
    /// </summary>
    private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");

    private static float Emission(Component c)
    {
        var block = new MaterialPropertyBlock();
        c.GetComponent<Renderer>().GetPropertyBlock(block);
        // Only the red channel is read, and the tests use it as the brightness.
        return block.GetColor(EmissionId).r;
    }

    [Fact]
    public void StarcrushersCoreSpinsAboutItsAxisAndItsStonesBob()
    {
        GameObject sword = Object.Instantiate(World.Item("Starcrusher"));
        try
        {
            Transform core = sword.transform.Find("attach/default/Nucleo"), stones = sword.transform.Find("attach/default/Pedras");
            Quaternion start = core.localRotation;
            Vector3 rest = stones.localPosition;
            World.Run(1f);
            // One second of frames turns the core 70 degrees about the tilted axis, so it spins at
            // 70 degrees a second.
            Quaternion expected = start * Quaternion.AngleAxis(70f, new Vector3(0.3f, 1f, 0.2f));
            Assert.InRange(Quaternion.Angle(expected, core.localRotation), 0f, 0.1f);
            float highest = 0f;
            for (int i = 0; i < 250; i++)
            {
                World.Run(0.02f);
                float bob = stones.localPosition.y - rest.y;
                // The offset follows 0.03 × sin(1.3 × Time.time) every frame, to within 1e-4.
                Assert.Equal(Mathf.Sin(Time.time * 1.3f) * 0.03f, bob, 1e-4);
                highest = Mathf.Max(highest, bob);
            }
            // The 250 frames cover 5 s, longer than one period of sin(1.3t) (about 4.8 s), so the
            // peak of 0.03 must be reached.
            Assert.InRange(highest, 0.029f, 0.03f);
        }
        finally { Object.DestroyImmediate(sword); }
    }

    [Fact]
    public void PulsarPeaksAtThePeriodsStartBeatsAgainAndRestsBetween()
    {
        GameObject sword = Object.Instantiate(World.Item("Starcrusher"));
        try
        {
            Pulsar pulse = sword.transform.Find("attach/default/Nucleo").GetComponent<Pulsar>();
            float At(float phase)
            {
                // frames up to just before the wanted point of the next period, then one that ends on it
                float at = Time.time - Time.time % pulse.Period + (1f + phase) * pulse.Period;
                // Runs ordinary frames up to 0.03 s before the target, then one exact step so the
                // last frame ends on it.
                World.Run(at - Time.time - 0.03f);
                Engine.Step(at - Time.time);
                return Emission(pulse);
            }
            Assert.Equal(pulse.Intensity, At(0.001f), 0.01);
            // At 0.22 of the period the glow is 70% of the way from Low to full; with Low 0.3 that
            // is 0.3 + 0.7 × 0.7 = 0.79 of Intensity.
            Assert.Equal(pulse.Intensity * (pulse.Low + (1f - pulse.Low) * 0.7f), At(0.22f), 0.01);
            // Halfway through the period it rests at Low.
            Assert.Equal(pulse.Intensity * pulse.Low, At(0.5f), 0.01);
        }
        finally { Object.DestroyImmediate(sword); }
    }

    [Fact]
    public void PendantSwingsAfterItsParentTurnsAndSettles()
    {
        GameObject sword = Object.Instantiate(World.Item("Bloodheart4"));
        try
        {
            Transform krom = sword.transform.Find("attach/Krom"), pendant = krom.Find("Pingente");
            Pendulo pendulum = pendant.GetComponent<Pendulo>();
            pendant.localPosition = new Vector3(0f, 0.1f, 0f); // off the turn's centre, so the turn moves its pivot
            // The angle between the chain axis in world space and gravity; 0 means hanging
            // straight down.
            float Tilt() => Vector3.Angle(pendant.rotation * pendulum.chainAxis, Physics.gravity);
            World.Run(0.5f);
            Assert.InRange(Tilt(), 0f, 1f);
            krom.localRotation = Quaternion.Euler(0f, 0f, 90f) * krom.localRotation;
            World.Run(0.02f);
            // One frame after the parent turns 90 degrees, the pendant lags at between 20 and 90
            // degrees.
            float swing = Tilt();
            World.Run(0.2f);
            Assert.InRange(swing, 20f, 90f);
            // After another 0.2 s it is still moving.
            Assert.NotEqual(swing, Tilt(), 1f);
            // turned back upright, it settles hanging down again, never flipping over on the way
            krom.localRotation = Quaternion.Euler(0f, 0f, -90f) * krom.localRotation;
            for (int i = 0; i < 250; i++)
            {
                World.Run(0.02f);
                Assert.InRange(Tilt(), 0f, 90f);
            }
            Assert.InRange(Tilt(), 0f, 1f);
        }
        finally { Object.DestroyImmediate(sword); }
    }

    [Fact]
    public void ThunderfangsSparksFlickerWithinTheirRange()
    {
        GameObject daggers = Object.Instantiate(World.Item("Thunderfang"));
        try
        {
            Faisca spark = daggers.GetComponentInChildren<Faisca>();
            var seen = new List<float>();
            for (int i = 0; i < 250; i++)
            {
                World.Run(0.02f);
                seen.Add(Emission(spark));
            }
            // Every reading stays between 0.45 and 2 times Intensity.
            Assert.All(seen, e => Assert.InRange(e, spark.Intensity * 0.45f, spark.Intensity * 2f));
            Assert.True(seen.Min() < spark.Intensity && seen.Max() > spark.Intensity * 1.3f, "dim crackle and bright flashes");
            // More than ten distinct values show that the brightness keeps changing.
            Assert.True(seen.Distinct().Count() > 10);
        }
        finally { Object.DestroyImmediate(daggers); }
    }

    [Fact]
    public void LocalEffectRemovesItselfAfterFourSeconds()
    {
        GameObject prefab = PrefabManager.Instance.GetPrefab("Runeforged_ImplosaoFx");
        GameObject fx = Object.Instantiate(prefab);
        try
        {
            // Still alive at 3.96 s and gone by 4.06 s; Unity's == reports a destroyed object as
            // null.
            World.Run(3.96f);
            Assert.True(fx != null);
            World.Run(0.1f);
            Assert.True(fx == null);
            // Only the instance is destroyed, never the prefab.
            Assert.True(prefab != null);
        }
        finally { Object.DestroyImmediate(fx); }
    }

    /// <summary>
    /// Flattens a gradient to its colours for each mode; the remaining modes, such as RandomColor,
    /// read g.gradient.
    /// </summary>
    private static Color[] Colors(ParticleSystem.MinMaxGradient g) => g.mode switch
    {
        ParticleSystemGradientMode.Color => new[] { g.color },
        ParticleSystemGradientMode.TwoColors => new[] { g.colorMin, g.colorMax },
        ParticleSystemGradientMode.TwoGradients => g.gradientMin.colorKeys.Concat(g.gradientMax.colorKeys).Select(k => k.color).ToArray(),
        _ => g.gradient.colorKeys.Select(k => k.color).ToArray(),
    };

    [Fact]
    public void VfxTintTakesTheTargetsHueAndKeepsValueAndAlpha()
    {
        var root = new GameObject("tinted");
        try
        {
            // b is above 1 in two channels, so the test also shows that HSV values above 1 are
            // kept.
            Color a = new Color(0.2f, 0.6f, 0.3f, 0.5f), b = new Color(1.5f, 1.2f, 0.3f, 0.8f), target = new Color(0.1f, 0.2f, 0.9f);
            Gradient Two() => new Gradient { colorKeys = new[] { new GradientColorKey(a, 0f), new GradientColorKey(b, 1f) } };
            var starts = new ParticleSystem.MinMaxGradient[]
            {
                new(a), new(a, b), new(Two()), new(Two(), Two()), new(Two()) { mode = ParticleSystemGradientMode.RandomColor },
            };
            var systems = starts.Select(g =>
            {
                var ps = new GameObject(g.mode.ToString()).AddComponent<ParticleSystem>();
                ps.transform.SetParent(root.transform);
                var main = ps.main;
                main.startColor = g;
                return ps;
            }).ToArray();
            // Colour over lifetime is turned on only for the first system; the second keeps its
            // white default, which is off.
            var overLifetime = systems[0].colorOverLifetime;
            overLifetime.enabled = true;
            overLifetime.color = new(Two());
            Light light = root.AddComponent<Light>();
            light.color = a;
            var trail = root.AddComponent<MeleeWeaponTrail>();
            // The trail keeps its colours and material in private fields, so they are set and read
            // by reflection.
            FieldInfo colors = typeof(MeleeWeaponTrail).GetField("_colors", BindingFlags.NonPublic | BindingFlags.Instance);
            FieldInfo material = typeof(MeleeWeaponTrail).GetField("_material", BindingFlags.NonPublic | BindingFlags.Instance);
            // A copy, so the shared Starcrusher material is never changed.
            var mat = new Material(World.Item("Starcrusher").transform.Find("attach/default").GetComponent<Renderer>().sharedMaterial);
            mat.SetColor("_Color", b);
            colors.SetValue(trail, new[] { a, b });
            material.SetValue(trail, mat);

            VfxTint.Apply(root, target);

            var pairs = new List<(Color from, Color to)>();
            for (int i = 0; i < starts.Length; i++)
            {
                Assert.Equal(starts[i].mode, systems[i].main.startColor.mode);
                pairs.AddRange(Colors(starts[i]).Zip(Colors(systems[i].main.startColor)));
            }
            pairs.AddRange(new[] { a, b }.Zip(Colors(systems[0].colorOverLifetime.color)));
            pairs.Add((a, light.color));
            pairs.AddRange(new[] { a, b }.Zip((Color[])colors.GetValue(trail)));
            pairs.Add((b, ((Material)material.GetValue(trail)).GetColor("_Color")));
            Assert.Equal(b, mat.GetColor("_Color")); // the trail's own material is copied, not changed
            Assert.All(Colors(systems[1].colorOverLifetime.color), c => Assert.Equal(Color.white, c)); // off: left alone
            // Start colours give 1 + 2 + 2 + 4 + 2 = 11 pairs, then 2 over lifetime, 1 light, 2
            // trail colours and 1 trail material, for 17 in all.
            Assert.Equal(17, pairs.Count);
            Color.RGBToHSV(target, out float hue, out _, out _);
            // Each colour takes the target's hue but keeps its own HSV value and alpha.
            foreach (var (from, to) in pairs)
            {
                Color.RGBToHSV(from, out _, out _, out float value);
                Color.RGBToHSV(to, out float h, out _, out float v);
                Assert.Equal(hue, h, 1e-4);
                Assert.Equal(value, v, 1e-4);
                Assert.Equal(from.a, to.a);
            }
            // the plug-in's own weapons are tinted too: Thunderfang's trail turns electric blue
            var own = World.Item("Thunderfang").GetComponentInChildren<MeleeWeaponTrail>(true);
            // The same private field is read on the plug-in's own Thunderfang trail.
            Color.RGBToHSV(((Color[])colors.GetValue(own))[0], out float ownHue, out _, out _);
            Color.RGBToHSV(DaggerEffects.Electric, out float electric, out _, out _);
            Assert.Equal(electric, ownHue, 1e-4);
        }
        finally { Object.DestroyImmediate(root); }
    }
}
