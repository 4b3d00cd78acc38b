/*
 * Turns an unarmed gauntlet item into a charge-driven weapon. Build creates the fire wave and the
 * parry effect, then Apply merges the prefab's plate meshes into one skinned mesh, adds fire
 * damage and sets the wave as the attack's spawn-on-trigger object. CombustionPatch calls
 * AddCharge when the local player's unarmed hit lands. Tick clears the charges after ChargeSeconds
 * and scales the attack animation speed, and Brasa reads the same static Charges to drive the
 * glow. CounterPatch detects a parry inside the perfect-block window and calls Counter, while
 * BindSettings lets config changes overwrite the statics and rebuild the mesh live.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Jotunn.Entities;
using UnityEngine;

namespace Runeforged
{
    /// <summary>
    /// Crimson Fury. Same fists as always; every hit that lands loads a charge
    /// (up to eight), each charge gives a little attack speed, and at eight your
    /// punches throw a wave of fire.
    /// </summary>
    internal static class GauntletEffects
    {
        /// <summary>
        /// Wearing compares this against the equipped weapon's drop prefab name, so it must match
        /// that prefab's name exactly.
        /// </summary>
        internal const string ItemName = "CrimsonFury";
        private const string WaveName = "Runeforged_OndaFuria";
        private const string BlastFxName = "Runeforged_ContraAtaqueFx";
        internal static readonly Color Ember = new Color(1f, 0.3f, 0.04f);

        // The meshes taken from the prefab's attach object, keyed by the bone
        // suffix they are skinned onto.
        private static readonly List<KeyValuePair<string, Mesh>> pieces = new List<KeyValuePair<string, Mesh>>();

        /// <summary>
        /// Build creates these, and they stay null until it runs; Apply, BindSettings and Counter
        /// each check for null before using them.
        /// </summary>
        private static GameObject wave;
        private static GameObject blastFx;
        /// <summary>
        /// Apply sets these only when it finds a skin renderer, and RebuildSkinned does nothing
        /// while either one is null.
        /// </summary>
        private static Mesh skinned;
        private static string[] boneNames;

        /// <summary>
        /// BindSettings overwrites these with the configured values.
        /// </summary>
        internal static int MaxCharges = 8;
        internal static float ChargeSeconds = 4f;
        internal static float SpeedPerCharge = .05f; // 8 charges = +40% on the whole punch
        internal static float CounterFire = 55f;     // fire explosion when you parry
        internal static float CounterPush = 200f;
        internal static float CounterStaggerChance = .2f;
        internal static float Size = 1.3f;
        internal static bool FlipPlates;

        /// <summary>
        /// Charges is shared state read by Tick and Brasa, and lastHit is the Time.time of the last
        /// counted hit. speedApplied records that Tick changed the animation speed, so the speed
        /// can be reset to 1 once after the boost ends.
        /// </summary>
        internal static int Charges;
        private static float lastHit;
        private static bool speedApplied;

        /// <summary>The wave thrown at full combustion, and the effect of the
        /// parry explosion.</summary>
        internal static void Build(ManualLogSource log)
        {
            // A second call returns here, so the prefabs are created only once.
            if (wave != null) return;
            wave = BloodEffects.MakeCrescentCut(WaveName,
                new HitData.DamageTypes { m_blunt = 40f, m_fire = 40f },
                new HitData.DamageTypes { m_blunt = 3f, m_fire = 3f },
                null, Ember, 0, log);
            // RequireFullCombustion ties the spawned wave to the charge count. BindSettings later
            // exposes these default values, showing the reach as Speed times Life.
            var cs = wave.GetComponent<CorteSombrio>();
            if (cs != null)
            {
                cs.RequireFullCombustion = true;
                cs.Speed = 16f;
                cs.Life = .30f;          // seconds, so the wave runs Speed x Life = 4.8 m
                cs.Radius = 1.3f;
            }

            // Counter plays this effect through NetSync.Fx, and the effect is shrunk to 60% of its
            // size.
            blastFx = VoidEffects.LocalFx(BlastFxName, "fx_sledge_demolisher_hit", Ember, log);
            NetSync.RegisterFx(blastFx);
            if (blastFx != null) blastFx.transform.localScale = Vector3.one * .6f;
        }

        internal static void Apply(CustomItem item, ManualLogSource log)
        {
            var prefab = item.ItemPrefab;
            var shared = item.ItemDrop.m_itemData.m_shared;

            // A piece's bone suffix is whatever comes after the *last* underscore
            // of its name.
            var attach = prefab.transform.Find("attach");
            // The attach object's own mesh is stored under the key Hand, and its material becomes
            // the skinned renderer's only material.
            var hand = attach?.GetComponent<MeshFilter>()?.sharedMesh;
            var ironMaterial = attach?.GetComponent<MeshRenderer>()?.sharedMaterial;
            // Clearing the list keeps a repeated Apply from stacking duplicate pieces.
            pieces.Clear();
            if (hand != null) pieces.Add(new KeyValuePair<string, Mesh>("Hand", hand));
            if (attach != null)
                foreach (Transform child in attach)
                {
                    var mf = child.GetComponent<MeshFilter>();
                    // A child with no underscore or no MeshFilter is skipped. For a child named
                    // X_Y the key is Y, which RebuildSkinned later prefixes with Left or Right to
                    // find the bone.
                    var cut = child.name.LastIndexOf('_');
                    if (mf != null && cut >= 0) pieces.Add(new KeyValuePair<string, Mesh>(child.name.Substring(cut + 1), mf.sharedMesh));
                }

            var skinRenderer = prefab.transform.Find("attach_skin")?.GetComponentInChildren<SkinnedMeshRenderer>(true);
            // If there is no skin renderer or only one piece, nothing is skinned and an error is
            // logged instead.
            if (skinRenderer != null && pieces.Count > 1)
            {
            // The bone names keep the renderer's order, so an index found in RebuildSkinned is the
            // renderer's bone index. A missing bone becomes an empty name that no lookup matches.
            boneNames = skinRenderer.bones.Select(b => b != null ? b.name : "").ToArray();
            skinned = new Mesh { name = "CrimsonFury_skinned" };
            RebuildSkinned(log);
            skinRenderer.sharedMesh = skinned;
            skinRenderer.sharedMaterials = new[] { ironMaterial };
            // Bounds are recomputed from the animated bones every frame instead of using the
            // mesh's stored bounds.
            skinRenderer.updateWhenOffscreen = true;
            // The plates glow hotter with the combustion.
            skinRenderer.gameObject.AddComponent<Brasa>();
            }
            else log.LogError("Crimson Fury: the fists' skinned mesh or our pieces were not found");

            // Base fire damage is 20, plus 2 per item level. The wave is attached only if Build
            // has already run.
            shared.m_damages.m_fire = 20f;
            shared.m_damagesPerLevel.m_fire = 2f;
            if (wave != null) shared.m_attack.m_spawnOnTrigger = wave;

            // Tint the item's effects ember.
            VfxTint.Apply(prefab, Ember, log, ItemName);
        }

        /// <summary>The plates as one mesh, skinned onto the left and right hand
        /// bones and scaled by Size.</summary>
        internal static void RebuildSkinned(ManualLogSource log = null)
        {
            if (skinned == null || boneNames == null) return;
            var verts = new List<Vector3>();
            var normals = new List<Vector3>();
            var tangents = new List<Vector4>();
            var uv = new List<Vector2>();
            var tris = new List<int>();
            var weights = new List<BoneWeight>();
            // The default dir of -1 (FlipPlates false) negates x and z, turning each plate half a
            // turn about the y axis.
            float dir = FlipPlates ? 1f : -1f;
            foreach (var side in new[] { "Left", "Right" })
                foreach (var piece in pieces)
                {
                    // Each piece is placed twice, so key Hand yields LeftHand and then RightHand.
                    // A bone that is not found logs a warning, and that copy is skipped.
                    int bi = System.Array.IndexOf(boneNames, side + piece.Key);
                    if (bi < 0) { log?.LogWarning("Crimson Fury: bone " + side + piece.Key + " not found"); continue; }
                    var m = piece.Value;
                    var v = m.vertices; var n = m.normals; var t = m.tangents; var u = m.uv;
                    // offset is the vertex count before this piece, and adding it shifts the
                    // piece's triangle indices onto its own vertices in the merged list.
                    int offset = verts.Count;
                    for (int i = 0; i < v.Length; i++)
                    {
                        // Positions are scaled by Size/100, so Size 1.3 gives 0.013. Normals and
                        // tangents get the same sign flip, and fixed fallbacks are used when a
                        // source array's length differs from the vertex count.
                        verts.Add(new Vector3(dir * v[i].x, v[i].y, dir * v[i].z) * (Size * .01f));
                        normals.Add(n.Length == v.Length ? new Vector3(dir * n[i].x, n[i].y, dir * n[i].z) : Vector3.up);
                        tangents.Add(t.Length == v.Length ? new Vector4(dir * t[i].x, t[i].y, dir * t[i].z, t[i].w) : new Vector4(1, 0, 0, 1));
                        uv.Add(u.Length == v.Length ? u[i] : Vector2.zero);
                        // Each vertex is bound to one bone with full weight, so every plate moves
                        // rigidly with its bone.
                        weights.Add(new BoneWeight { boneIndex0 = bi, weight0 = 1f });
                    }
                    foreach (var i in m.triangles) tris.Add(offset + i);
                }
            // Clearing first keeps the old triangles from referring to vertices that no longer
            // exist.
            skinned.Clear();
            skinned.SetVertices(verts);
            skinned.SetNormals(normals);
            skinned.SetTangents(tangents);
            skinned.SetUVs(0, uv);
            skinned.SetTriangles(tris, 0);
            skinned.boneWeights = weights.ToArray();
            // One identity bind pose per bone means vertices are read in each bone's local space.
            skinned.bindposes = Enumerable.Repeat(Matrix4x4.identity, boneNames.Length).ToArray();
            skinned.RecalculateBounds();
        }

        internal static void BindSettings(ItemSettings s)
        {
            // Each Bind takes the current value as its default and a setter that writes the new
            // value back.
            s.Bind("Combustion Max Charges", MaxCharges, "Charges needed for full combustion.",
                v => MaxCharges = v, new BepInEx.Configuration.AcceptableValueRange<int>(1, 30));
            s.Bind("Combustion Seconds", ChargeSeconds, "Seconds the charges last after the last punch that landed.",
                v => ChargeSeconds = v);
            s.Bind("Combustion Attack Speed Per Charge", SpeedPerCharge, "Extra attack speed per charge (0.05 = +5%).",
                v => SpeedPerCharge = v, new BepInEx.Configuration.AcceptableValueRange<float>(0f, .3f));
            if (wave != null)
            {
                var cs = wave.GetComponent<CorteSombrio>();
                if (cs != null)
                {
                    s.Bind("Fire Wave Blunt Damage", cs.Damage.m_blunt, "Blunt damage of the wave thrown at full combustion.",
                        v => cs.Damage.m_blunt = v);
                    s.Bind("Fire Wave Fire Damage", cs.Damage.m_fire, "Fire damage of the wave.",
                        v => cs.Damage.m_fire = v);
                    // Reach is shown as Speed × Life (4.8 m by default) and is stored back as
                    // Life. A reach of 8 m becomes 8/16 = 0.5 s, and any value under 0.05 m is
                    // raised to 0.05.
                    s.Bind("Fire Wave Reach", cs.Speed * cs.Life, "How far the wave reaches (m).",
                        v => cs.Life = Mathf.Max(.05f, v) / cs.Speed);
                }
            }
            s.Bind("Explosive Counter Fire Damage", CounterFire, "Fire damage of the parry explosion (0 = off).",
                v => CounterFire = v);
            s.Bind("Explosive Counter Push", CounterPush, "How hard the parry explosion throws the attacker.",
                v => CounterPush = v);
            s.Bind("Explosive Counter Stagger Chance", CounterStaggerChance, "Chance (0-1) that the explosion itself staggers the attacker (the game's own parry stagger still applies).",
                v => CounterStaggerChance = v, new BepInEx.Configuration.AcceptableValueRange<float>(0f, 1f));
            // Size and flip changes call RebuildSkinned at once, so the gauntlets on the arms
            // update without re-applying the item.
            s.Bind("Gauntlets Size", Size, "Size of the gauntlets on the arms.",
                v => { Size = v; RebuildSkinned(); }, new BepInEx.Configuration.AcceptableValueRange<float>(.3f, 3f));
            s.Bind("Flip Gauntlet Plates", FlipPlates, "Turn the plates to the other side of the arm (if they sit on the palm side).",
                v => { FlipPlates = v; RebuildSkinned(); });
        }

        /// <summary>
        /// When pt is true, the Portuguese text is returned. The percentage is SpeedPerCharge ×
        /// 100, so .05 shows as 5. The counter line is left out when CounterFire is 0 or less, the
        /// same case in which Counter does nothing.
        /// </summary>
        internal static string Describe(bool pt)
        {
            var lines = new List<string>();
            lines.Add(pt
                ? $"<color=#FF8A3C>Combustão</color>: cada soco que acerta dá uma carga (até {MaxCharges}); cada carga dá +{SpeedPerCharge * 100f:0.#}% de velocidade de ataque. No máximo, os socos lançam uma onda de fogo."
                : $"<color=#FF8A3C>Combustion</color>: each punch that lands adds a charge (up to {MaxCharges}); each gives +{SpeedPerCharge * 100f:0.#}% attack speed. At full charge your punches throw a wave of fire.");
            if (CounterFire > 0f)
                lines.Add(pt
                    ? "<color=#FF8A3C>Contra-ataque Explosivo</color>: um bloqueio no momento exato solta uma explosão que atira o inimigo para longe."
                    : "<color=#FF8A3C>Explosive Counter</color>: a perfectly timed block sets off an explosion that hurls the attacker away.");
            return string.Join("\n", lines);
        }

        internal static bool Wearing(Player p)
        {
            var w = p != null ? p.GetCurrentWeapon() : null;
            return w?.m_dropPrefab != null && w.m_dropPrefab.name == ItemName;
        }

        /// <summary>A punch just landed.</summary>
        internal static void AddCharge()
        {
            // The count is capped at MaxCharges, and every counted hit restarts the expiry timer.
            Charges = Mathf.Min(MaxCharges, Charges + 1);
            lastHit = Time.time;
        }

        /// <summary>
        /// The charges expire, and while attacking with the gauntlets the
        /// animation speed is raised by the current charges.
        /// </summary>
        internal static void Tick()
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            // All charges drop at once, ChargeSeconds after the last counted hit, instead of
            // decaying one by one.
            if (Charges > 0 && Time.time - lastHit > ChargeSeconds) Charges = 0;

            // With 8 charges the speed is 1 + 8 × .05 = 1.4. When the boost ends, speedApplied
            // lets one more Tick set the speed back to 1, and after that the speed is left
            // untouched.
            bool boost = Charges > 0 && Wearing(p) && p.InAttack();
            if (boost || speedApplied)
            {
                var zsa = p.GetComponent<ZSyncAnimation>();
                if (zsa != null) zsa.SetSpeed(boost ? 1f + Charges * SpeedPerCharge : 1f);
                speedApplied = boost;
            }
        }

        /// <summary>
        /// A parried hit (from CounterPatch): an explosion of embers on the
        /// attacker, thrown back, with a chance to stagger — the game's own parry
        /// already staggers, so this is a bonus, not the only one.
        /// </summary>
        internal static void Counter(Player p, Character attacker)
        {
            if (CounterFire <= 0f || attacker == null) return;
            // The direction is flattened to the horizontal, so the push runs along the ground.
            var dir = attacker.transform.position - p.transform.position; dir.y = 0;
            if (blastFx != null) NetSync.Fx(blastFx, attacker.GetCenterPoint(), Quaternion.identity);
            // The stagger multiplier is 10 when the roll falls under CounterStaggerChance (20% by
            // default) and 0 otherwise. The hit can't be blocked or dodged.
            var hit = new HitData
            {
                m_point = attacker.GetCenterPoint(),
                m_dir = dir.normalized,
                m_pushForce = CounterPush,
                m_staggerMultiplier = Random.value < CounterStaggerChance ? 10f : 0f,
                m_skill = Skills.SkillType.Unarmed,
                m_hitType = HitData.HitType.PlayerHit,
                m_blockable = false,
                m_dodgeable = false,
            };
            hit.m_damage.m_fire = CounterFire;
            // With the player set as attacker, CombustionPatch sees an unarmed hit by the local
            // player, so the explosion also adds a charge while the gauntlets are worn.
            hit.SetAttacker(p);
            attacker.Damage(hit);
            // When the attacker is a player, UseStamina is called with 9999 on them.
            if (attacker.IsPlayer())
                attacker.UseStamina(9999);
        }
    }

    /// <summary>
    /// Every unarmed hit of yours that lands on another character adds a charge,
    /// and the hit itself is still exactly what it was.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class CombustionPatch
    {
        /// <summary>
        /// This runs before Character.Damage and only reads the hit, so the damage is unchanged.
        /// Dead targets, other skills, other attackers and hits on yourself add no charge.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null || __instance == null || __instance.IsDead()) return;
            var p = Player.m_localPlayer;
            if (p == null) return;
            if (hit.m_skill != Skills.SkillType.Unarmed || hit.GetAttacker() != p) return;
            if (__instance == p) return; // not your own punch
            if (GauntletEffects.Wearing(p)) GauntletEffects.AddCharge();
        }
    }

    /// <summary>
    /// Right after Humanoid.BlockAttack returns true, the block timer is still
    /// inside the perfect block interval for a parry, so that is where the
    /// explosion is decided.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    internal static class CounterPatch
    {
        /// <summary>
        /// These private fields are read by reflection, and if either one is not found the postfix
        /// returns without acting.
        /// </summary>
        private static readonly System.Reflection.FieldInfo Timer =
            HarmonyLib.AccessTools.Field(typeof(Humanoid), "m_blockTimer");
        private static readonly System.Reflection.FieldInfo Interval =
            HarmonyLib.AccessTools.Field(typeof(Humanoid), "m_perfectBlockInterval");

        private static void Postfix(Humanoid __instance, Character attacker, bool __result)
        {
            if (!__result || __instance != Player.m_localPlayer || Timer == null || Interval == null) return;
            if (!GauntletEffects.Wearing(Player.m_localPlayer)) return;
            // A parry here is a successful block with the timer inside [0, interval). For example,
            // an interval of 0.25 and a timer of 0.1 triggers Counter, while a negative timer does
            // not.
            float t = (float)Timer.GetValue(__instance);
            if (t >= 0 && t < (float)Interval.GetValue(__instance))
                GauntletEffects.Counter(Player.m_localPlayer, attacker);
        }
    }

    /// <summary>The gauntlets' glow carries the combustion: the closer to full
    /// charge, the hotter and faster it flickers. Only the local player's own
    /// gauntlets follow the charges.</summary>
    public class Brasa : MonoBehaviour
    {
        private Renderer rend;
        private MaterialPropertyBlock block;
        /// <summary>
        /// Start decides this once, and only renderers under the local player's transform follow
        /// the charges. All others stay at the no-charge glow.
        /// </summary>
        private bool mine;
        private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");

        private void Awake()
        {
            rend = GetComponent<Renderer>();
            block = new MaterialPropertyBlock();
        }

        private void Start() =>
            mine = Player.m_localPlayer != null && transform.IsChildOf(Player.m_localPlayer.transform);

        private void Update()
        {
            if (rend == null) return;
            // 0 with no charges … 1 at full charge.
            float c = mine ? (float)GauntletEffects.Charges / Mathf.Max(1, GauntletEffects.MaxCharges) : 0f;
            // Flicker: faster and hotter the more charged.
            float pulse = .9f + .1f * Mathf.Sin(Time.time * (6f + 14f * c));
            rend.GetPropertyBlock(block);
            // Emission is 6 × (.45 + 1.3c) × pulse, which gives 2.7 with no charges and 10.5 at
            // full charge before the pulse. The property block sets it per renderer and leaves the
            // shared material unchanged.
            block.SetColor(EmissionId, Color.white * (6f * (.45f + 1.3f * c) * pulse));
            rend.SetPropertyBlock(block);
        }
    }
}
