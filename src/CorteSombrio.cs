using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace Runeforged;

/// <summary>
/// Dark Cut: a short-ranged crescent-moon lunge. AOE on the configured damage (scaled by item quality),
/// optionally requiring full Combustion stacks, optionally only triggered by its OnComboHit combo.
/// </summary>
public class CorteSombrio : MonoBehaviour, IProjectile
{
    public float Speed = 18f;
    public float Life = 0.8f;
    public float Radius = 1.6f;
    public int OnComboHit;
    public bool RequireFullCombustion;
    public HitData.DamageTypes Damage;
    public HitData.DamageTypes DamagePerLevel;
    public string StatusEffect;
    public GameObject HitVfx;

    private ZNetView nview;
    private Character owner;
    private float age;
    private int quality = 1;
    private Transform visual;
    private readonly HashSet<Character> hit = new();
    /// <summary>
    /// This buffer is shared by every slash. Overlaps beyond 64 colliders in one query are dropped.
    /// </summary>
    private static readonly Collider[] buffer = new Collider[64];
    private static int mask;

    void Awake()
    {
        nview = GetComponent<ZNetView>();
        visual = transform.Find("visual");
        if (mask == 0) mask = LayerMask.GetMask("character", "character_net", "character_ghost", "character_noenv");
    }

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        // A nonzero OnComboHit accepts only that combo hit, and zero accepts any. A slash that
        // fails either gate is destroyed before it moves or deals damage.
        if ((OnComboHit > 0 && VoidEffects.ComboHit(owner) != OnComboHit) ||
            (RequireFullCombustion && GauntletEffects.Charges < GauntletEffects.MaxCharges))
        {
            ZNetScene.instance.Destroy(gameObject);
            return;
        }
        this.owner = owner;
        // Without an item, quality stays 1, so no per-level damage is added.
        quality = item?.m_quality ?? 1;

        var dir = velocity;
        dir.y = 0f;
        // Velocity is flattened to the ground plane. If it is vertical or zero, the owner's facing
        // is used, because LookRotation needs a non-zero direction.
        if (dir.sqrMagnitude < 0.0001f)
            dir = owner != null ? owner.transform.forward : transform.forward;
        transform.rotation = Quaternion.LookRotation(dir.normalized);
        // start just outside the wielder
        transform.position += transform.forward * 0.8f;
    }

    public string GetTooltipString(int itemQuality) => "";

    void Update()
    {
        age += Time.deltaTime;
        float t = Mathf.Clamp01(age / Life);
        // The visual widens from 1 to 1.4 on x and z over its life. At half life it is 1.2.
        if (visual != null) visual.localScale = new Vector3(1f + 0.4f * t, 1f, 1f + 0.4f * t);

        // Only the network owner moves the slash and deals damage. Every client still scales the
        // visual.
        if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;

        transform.position += transform.forward * (Speed * Time.deltaTime);
        HitAround();
        // The slash is destroyed after HitAround, so hits on the final frame still land.
        if (age >= Life) ZNetScene.instance.Destroy(gameObject);
    }

    private void HitAround()
    {
        if (owner == null) return;
        int n = Physics.OverlapSphereNonAlloc(transform.position, Radius, buffer, mask);
        for (int i = 0; i < n; i++)
        {
            var c = buffer[i].GetComponentInParent<Character>();
            // A character with several colliders is found once per collider. The hit set limits it
            // to one hit per slash.
            if (c == null || c == owner || c.IsDead() || hit.Contains(c)) continue;
            if (!BaseAI.IsEnemy(owner, c)) continue;
            hit.Add(c);

            var dmg = Damage.Clone();
            var per = DamagePerLevel.Clone();
            // Quality 3 adds DamagePerLevel twice. The clones keep the configured fields
            // unchanged.
            per.Modify(Mathf.Max(0, quality - 1));
            dmg.Add(per);

            var h = new HitData
            {
                m_damage = dmg,
                m_point = c.GetCenterPoint(),
                m_dir = transform.forward,
                m_pushForce = 40f,
                m_skill = Skills.SkillType.Swords,
                m_dodgeable = true,
                m_blockable = true,
                m_hitType = owner is Player ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit,
            };
            if (!string.IsNullOrEmpty(StatusEffect))
                h.m_statusEffectHash = StatusEffect.GetStableHashCode();
            h.SetAttacker(owner);
            c.Damage(h);
            if (HitVfx != null) Instantiate(HitVfx, h.m_point, Quaternion.identity);
        }
    }

    /// <summary>
    /// The crescent-moon: a thin quad band between an outer arc of the given radius and an inner edge
    /// pulled in by up to the given width, flat. UVs: u along the arc, v inner-to-outer edge.
    /// </summary>
    internal static Mesh BuildCrescent(float radius, float width, float arcDegrees, int segments)
    {
        var verts = new List<Vector3>();
        var normals = new List<Vector3>();
        var uvs = new List<Vector2>();
        var tris = new List<int>();
        // two bands — one for the front (+Y) face, one for the back (-Y) face, so the blade
        // reads from both sides
        for (int b = 0; b < 2; b++)
        {
            int vstart = verts.Count;
            Vector3 normal = b == 0 ? Vector3.up : Vector3.down;
            for (int i = 0; i <= segments; i++)
            {
                // Segments must be at least 1, or t divides by zero.
                float t = (float)i / segments;
                float ang = Mathf.Deg2Rad * Mathf.Lerp(-arcDegrees / 2f, arcDegrees / 2f, t);
                // taper: zero width at the ends, widest in the middle
                float w = width * Mathf.Sin(Mathf.PI * t);
                // Zero degrees points along +Z, so the arc is centred on the slash's forward
                // direction.
                var dir = new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang));
                verts.Add(dir * (radius - w)); normals.Add(normal); uvs.Add(new Vector2(t, 0f)); // inner
                verts.Add(dir * radius);       normals.Add(normal); uvs.Add(new Vector2(t, 1f)); // outer
            }
            for (int i = 0; i < segments; i++)
            {
                // Each column i holds inner vertex 2i and outer vertex 2i+1. Vstart offsets the
                // back band, which has its own vertices so its normals can point down.
                int a = vstart + i * 2, c = a + 1, d = a + 2, e = a + 3;
                // both windings, so it's visible from either side
                if (b == 0)
                    tris.AddRange(new[] { a, d, c, c, d, e });
                else
                    tris.AddRange(new[] { a, c, d, c, e, d });
            }
        }
        // The mesh has 4 × (segments + 1) vertices and 4 × segments triangles. For example, 16
        // segments give 68 vertices and 64 triangles.
        var mesh = new Mesh { name = "Runeforged_Corte" };
        mesh.SetVertices(verts);
        mesh.SetNormals(normals);
        mesh.SetUVs(0, uvs);
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Glow texture: bright toward the outer edge (v = 1) with a faint core at the inner edge, on a
    /// near-black field, brightest in the middle of the arc along u.
    /// </summary>
    internal static Texture2D BuildGlowTexture()
    {
        // Clamp wrapping keeps the dark ends at u = 0 and u = 1 from blending into each other.
        var tex = new Texture2D(128, 32, TextureFormat.RGBA32, false) { name = "Runeforged_Corte_glow", wrapMode = TextureWrapMode.Clamp };
        for (int y = 0; y < 32; y++)
        for (int x = 0; x < 128; x++)
        {
            // Dividing by 127 and 31 maps the last pixel to exactly 1.
            float u = x / 127f, v = y / 31f;
            float along = Mathf.Pow(Mathf.Sin(Mathf.PI * u), 0.7f); // brightest at the center
            float line = Mathf.Pow(v, 3f);                          // strong at the outer edge
            float core = 0.12f * (1f - v) * (1f - v);
            // At the arc centre, lum is 1 on the outer edge, 0.12 on the inner edge and about 0.19
            // at mid-band.
            float lum = Mathf.Clamp01((line + core) * along);
            tex.SetPixel(x, y, new Color(lum, lum, lum, 1f));
        }
        tex.Apply();
        return tex;
    }
}
