/*
 * Builds and wires the Thunderfang daggers' effects. Build clones and retunes the game's chain
 * lightning and prepares the dash sound and burst. Apply then reads what Build made: it reshapes
 * the item prefab (world model, a skinned dagger in each fist, hip copies, aura) and hooks the
 * chain onto both attacks. RebuildSkinned regenerates the fist mesh whenever the size, flip or
 * reverse settings change, through setters registered in BindSettings. Describe turns the current
 * chain and dash values into tooltip lines. Dash carries out the jump-turned-dash that
 * ThunderDashPatch triggers. All state lives in static fields, so one set of values serves every
 * copy of the item.
 */
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Runeforged
{
    internal static class DaggerEffects
    {
        internal const string ItemName = "Thunderfang";
        private const string ChainName = "Runeforged_RaioTrovao";

        internal static readonly Color Electric = new Color(0.35f, 0.6f, 1f);

        private static GameObject chain;
        private static GameObject aura;

        internal static void Build(BepInEx.Logging.ManualLogSource log)
        {
            // Once the clone exists, later calls return at once. If the source prefab was missing,
            // chain stays null and the next call looks for it again.
            if (chain != null) return;

            // the game's chain lightning, cloned and turned electric blue
            GameObject source = BloodEffects.Find<GameObject>("ChainLightningRed");
            if (source != null)
            {
                // The clone is the object that gets tuned, so the red source keeps its own values.
                chain = PrefabManager.Instance.CreateClonedPrefab(ChainName, source);
                Aoe aoe = chain.GetComponent<Aoe>();
                if (aoe != null)
                {
                    // The clone's chain object points back at the clone, so each jump spawns this
                    // blue, retuned version rather than the source.
                    aoe.m_chainObj = chain;
                    // The fresh damage structs carry only lightning, 25 per strike plus 3 per
                    // level; every other damage type of the source ends up zero.
                    aoe.m_damage = new HitData.DamageTypes { m_lightning = 25f };
                    aoe.m_damagePerLevel = new HitData.DamageTypes { m_lightning = 3f };
                    aoe.m_radius = 6f;
                    // clone each of the bolt's effect prefabs before tinting so the
                    // shared original is not painted
                    if (aoe.m_chainEffects?.m_effectPrefabs != null)
                    {
                        foreach (var ed in aoe.m_chainEffects.m_effectPrefabs)
                        {
                            // Empty entries are skipped, so the list keeps its length and order.
                            if (ed.m_prefab == null) continue;
                            ed.m_prefab = PrefabManager.Instance.CreateClonedPrefab(
                                ed.m_prefab.name + "_Runeforged", ed.m_prefab);
                            VfxTint.Apply(ed.m_prefab, Electric);
                        }
                    }
                }
                VfxTint.Apply(chain, Electric);
                // The clone is registered with Jotunn's PrefabManager only after all tinting, so
                // the prefab handed over is already finished.
                PrefabManager.Instance.AddPrefab(chain);
            }
            else log.LogWarning("ChainLightningRed not found: Chain Lightning disabled");

            // the electric zap - added to the hit effects and played by the dash
            thunderSfx = BloodEffects.Find<GameObject>("sfx_weapons_lightning_impact");

            // the dash burst: the lightning weapon's hit flash tinted electric, with its
            // ZSFX/AudioSource bits stripped - the dash plays its own sound
            dashFx = VoidEffects.LocalFx(DashFxName, "fx_lightningweapon_hit", Electric, log);
            NetSync.RegisterFx(dashFx);
            if (dashFx != null)
            {
                // DestroyImmediate removes the components at once instead of at the end of the
                // frame, so nothing spawned from dashFx afterwards carries them.
                foreach (ZSFX sfx in dashFx.GetComponentsInChildren<ZSFX>(true)) UnityEngine.Object.DestroyImmediate(sfx);
                foreach (AudioSource src in dashFx.GetComponentsInChildren<AudioSource>(true)) UnityEngine.Object.DestroyImmediate(src);
            }
        }

        // bone indexes inside each fist, captured when the mesh is built
        internal static bool AuraEnabled = true;
        /// <summary>
        /// DashThunder gates only the zap sound in Dash; the bursts play regardless.
        /// </summary>
        internal static bool DashThunder = true;
        /// <summary>
        /// These stay -1 until Apply finds the bones; RebuildSkinned writes them as the bone weight
        /// indexes.
        /// </summary>
        private static int rightBone = -1, leftBone = -1;

        internal static void Apply(CustomItem item, BepInEx.Logging.ManualLogSource log)
        {
            GameObject prefab = item.ItemPrefab;
            // The shared data is kept for BindSettings and Describe, which read and change the
            // item's attack values after Apply.
            shared = item.ItemDrop.m_itemData.m_shared;

            // ---- visual world prefab ----
            // both daggers of the world prefab share the first one's mesh and material
            Transform skoll = prefab.transform.Find("attach/skoll");
            Transform hatti = prefab.transform.Find("attach/hatti");

            // skoll's mesh is the source for the second world dagger, the fist daggers and the hip
            // copies; without it none of them are built.
            daggerMesh = skoll?.GetComponent<MeshFilter>()?.sharedMesh;
            Material daggerMaterial = skoll?.GetComponent<MeshRenderer>()?.sharedMaterial;

            // The turn is also the base rotation that the model settings start from, so they keep it.
            if (skoll != null) skoll.localRotation = RuneforgedPlugin.Items.Find(i => i.PrefabName == ItemName).MeshBaseRotation = Quaternion.Euler(90f, 0f, 0f);

            if (hatti != null && daggerMesh != null)
            {
                hatti.GetComponent<MeshFilter>().sharedMesh = daggerMesh;
                hatti.GetComponent<MeshRenderer>().sharedMaterials = new Material[] { daggerMaterial };

                // The second world dagger sits 0.09 to the side and is turned a further 180
                // degrees around Z compared with skoll's 90,0,0.
                hatti.localPosition = new Vector3(0.09f, 0f, 0f);
                hatti.localRotation = Quaternion.Euler(90f, 0f, 180f);

                BoxCollider box = hatti.GetComponent<BoxCollider>();
                if (box != null)
                {
                    // The collider is resized to the borrowed mesh's bounds, so it matches the
                    // dagger now shown.
                    box.center = daggerMesh.bounds.center;
                    box.size = daggerMesh.bounds.size;
                }

                hatti.gameObject.AddComponent<Faisca>();
            }

            skoll?.gameObject.AddComponent<Faisca>();

            // a skinned dagger in each fist, weighted fully to its hand bone

            Transform skin = prefab.transform.Find("attach_skin");
            SkinnedMeshRenderer hands = skin?.GetComponentInChildren<SkinnedMeshRenderer>(true);

            if (hands != null && daggerMesh != null)
            {
                var bones = hands.bones;
                // The bone count is kept so RebuildSkinned can give one bind pose per bone of this
                // renderer.
                boneCount = bones.Length;
                rightBone = Array.FindIndex(bones, b => b != null && b.name == "RightHand");
                leftBone = Array.FindIndex(bones, b => b != null && b.name == "LeftHand");

                // Both hands are needed; if either is missing, the skinned mesh is left as it was
                // and only an error is logged.
                if (rightBone < 0 || leftBone < 0)
                {
                    log.LogError("Thunderfang: hand bones not found in Skoll and Hati");
                }
                else
                {
                    skinned = new Mesh { name = "Thunderfang_skinned" };
                    // Fills the new mesh from daggerMesh using the current size, flip and reverse
                    // settings.
                    RebuildSkinned();

                    // The renderer keeps this exact Mesh object, so later RebuildSkinned calls
                    // change what it draws without any reassignment.
                    hands.sharedMesh = skinned;
                    hands.sharedMaterials = new Material[] { daggerMaterial };
                    hands.updateWhenOffscreen = true; // the blade lives off the skinned bounds
                    hands.gameObject.AddComponent<Faisca>();
                }
            }
            else log.LogError("Thunderfang: Skoll and Hati's skinned mesh not found");

            // ---- daggers on the hips while the fists hold nothing ----
            // two copies that HipSheath places on the hips every frame; the holder
            // is the prefab's first child and starts inactive
            if (daggerMesh != null && prefab.transform.Find("attach_back") == null)
            {
                // Checking for an existing attach_back keeps a repeated Apply from adding a second
                // holder.
                var back = new GameObject("attach_back");
                back.transform.SetParent(prefab.transform, false);
                back.transform.SetAsFirstSibling();

                foreach (string side in new[] { "hip_right", "hip_left" })
                {
                    // Each copy takes the prefab's layer, matching the rest of the item.
                    var copy = new GameObject(side) { layer = prefab.layer };
                    copy.transform.SetParent(back.transform, false);
                    copy.AddComponent<MeshFilter>().sharedMesh = daggerMesh;
                    copy.AddComponent<MeshRenderer>().sharedMaterials = new Material[] { daggerMaterial };
                    copy.AddComponent<Faisca>();
                }

                back.AddComponent<HipSheath>();
                // While the holder is inactive, HipSheath's Start and LateUpdate do not run, so
                // the copies are neither found nor placed until something turns the holder on.
                back.SetActive(false);
            }

            // ---- hit sound: the thunder daggers (game's electric SFX) ----
            if (thunderSfx != null && shared.m_hitEffect != null)
            {
                // The existing entries are copied into a new list, starting from an empty array
                // when there were none, and the zap is appended last.
                var fx = new List<EffectList.EffectData>(shared.m_hitEffect.m_effectPrefabs ?? Array.Empty<EffectList.EffectData>());
                fx.Add(new EffectList.EffectData { m_prefab = thunderSfx, m_enabled = true, m_variant = -1 });
                // A new EffectList replaces the reference instead of editing the old one's array
                // in place.
                shared.m_hitEffect = new EffectList { m_effectPrefabs = fx.ToArray() };
            }

            // ---- chain lightning: 20% on a hit ----
            // the chain itself: 25 +3/level, radius 6
            shared.m_damages.m_lightning = 15f;
            // The weapon's own hits deal 15 lightning plus 2 per level, separate from the chain's
            // 25 plus 3.
            shared.m_damagesPerLevel.m_lightning = 2f;
            // Without the chain clone, both attacks keep whatever spawn-on-hit settings they
            // already had.
            if (chain != null)
            {
                shared.m_attack.m_spawnOnHit = chain;
                // A chance of 0.2 means that, on average, one hit in five calls down the chain.
                shared.m_attack.m_spawnOnHitChance = 0.2f;

                // the secondary attack calls the chain too
                shared.m_secondaryAttack.m_spawnOnHit = chain;
                shared.m_secondaryAttack.m_spawnOnHitChance = 0.2f;
            }

            VfxTint.Apply(prefab, Electric, log, ItemName);

            // the thunder aura around the character, from the bundle's Runeforged_AuraTrovao
            GameObject auraPrefab = RuneforgedPlugin.Bundle != null
                ? RuneforgedPlugin.Bundle.LoadAsset<GameObject>("Runeforged_AuraTrovao") : null;
            // attach_skin is looked up again here, so the aura is placed even when the skinned
            // setup above stopped early.
            Transform skinMount = prefab.transform.Find("attach_skin");
            if (auraPrefab != null && skinMount != null)
            {
                // instantiateInWorldSpace = false: identity local on the dagger's attach_skin
                aura = UnityEngine.Object.Instantiate(auraPrefab, skinMount, false);
                // The name is set explicitly because Instantiate appends "(Clone)" to the copy's
                // name.
                aura.name = "Runeforged_AuraTrovao";
                // each particle system picks its own seed, so the bolts don't all
                // trace the same arc
                foreach (ParticleSystem ps in aura.GetComponentsInChildren<ParticleSystem>(true))
                    ps.useAutoRandomSeed = true;
                // aura is a child inside the item prefab, so this switch and the one in
                // BindSettings affect the copies made on later equips; that is why the setting
                // asks for a re-equip.
                aura.SetActive(AuraEnabled);
            }
            else log.LogWarning("Thunderfang: Thunder Aura effect not found in the bundle");
        }

        // the skinned dagger: mesh vertices into both fists (in bone space - skinning
        // carries the rest), each side weighted fully to its hand bone
        private static readonly Vector3 GripRight = new Vector3(0.045f, 0.1f, 0.037f);
        /// <summary>
        /// The grip offsets are in the hand bone's frame and are added to the rotated mesh before
        /// the 0.01 scale; the left offset roughly mirrors the right one in x.
        /// </summary>
        private static readonly Vector3 GripLeft = new Vector3(-0.05f, 0.103f, 0.032f);

        private static Mesh daggerMesh;
        /// <summary>
        /// The mesh is created once by Apply and afterwards only refilled in place. It stays null
        /// until Apply finds both hand bones, which makes RebuildSkinned do nothing before that.
        /// </summary>
        private static Mesh skinned;
        private static int boneCount;
        private static ItemDrop.ItemData.SharedData shared;

        // no flips by default: both daggers keep the mesh's own build, only turned
        // around their up axis
        internal static bool FlipRight, FlipLeft;

        // reverse points the blade out of the other end of the fist

        internal static bool ReverseRight;
        internal static bool ReverseLeft = true; // only one dagger 180 degrees

        internal static float DaggerScale = 1.3f; // the size of the daggers in the hands

        internal static void RebuildSkinned()
        {
            // Setters in BindSettings can call this before Apply has run, or after it found no
            // bones; in that case there is nothing to rebuild.
            if (skinned == null || daggerMesh == null) return;

            Vector3[] verts = daggerMesh.vertices;
            Vector3[] normals = daggerMesh.normals;
            Vector4[] tangents = daggerMesh.tangents;
            Vector2[] uvs = daggerMesh.uv;
            int[] tris = daggerMesh.triangles;
            int n = verts.Length;

            // the right look and its mirror for the left hand; flip turns a dagger
            // around its up axis, reverse around its forward axis

            Quaternion right = Quaternion.LookRotation(Vector3.forward, Vector3.left);
            Quaternion left = Quaternion.LookRotation(Vector3.forward, Vector3.right);
            // Each extra turn is multiplied on the right, so it acts in the mesh's own axes before
            // the base look; when both are set, reverse reaches the vertices first, then flip.
            if (FlipRight) right *= Quaternion.AngleAxis(180f, Vector3.up);
            if (FlipLeft) left *= Quaternion.AngleAxis(180f, Vector3.up);
            if (ReverseRight) right *= Quaternion.AngleAxis(180f, Vector3.forward);
            if (ReverseLeft) left *= Quaternion.AngleAxis(180f, Vector3.forward);

            // Every array is twice the source size. Indexes 0 to n-1 hold the right dagger and n
            // to 2n-1 the left; with n = 400, the left copy of vertex 7 sits at 407.
            var v = new Vector3[n * 2];
            var nm = new Vector3[n * 2];
            var tg = new Vector4[n * 2];
            var uv = new Vector2[n * 2];
            var tr = new int[tris.Length * 2];
            var w = new BoneWeight[n * 2];

            for (int i = 0; i < n; i++)
            {
                for (int side = 0; side < 2; side++)
                {
                    Quaternion q = side == 0 ? right : left;
                    Vector3 grip = side == 0 ? GripRight : GripLeft;
                    int d = i + side * n;

                    // Each vertex is scaled, then rotated, then offset by the grip, and the whole
                    // result is multiplied by 0.01. A vertex 10 units from the mesh origin, at
                    // DaggerScale 1.3, lands 0.13 away from the scaled grip point.
                    v[d] = (grip + q * (verts[i] * DaggerScale)) * 0.01f;
                    // Normals and tangents get only the rotation. If the source mesh lacks them,
                    // their slots stay zero, and the same holds for uv.
                    if (normals.Length == n) nm[d] = q * normals[i];
                    if (tangents.Length == n)
                    {
                        Vector3 t = q * new Vector3(tangents[i].x, tangents[i].y, tangents[i].z);
                        // w holds the tangent's handedness sign, so it is copied unchanged.
                        tg[d] = new Vector4(t.x, t.y, t.z, tangents[i].w);
                    }
                    if (uvs.Length == n) uv[d] = uvs[i];
                    // Each vertex follows a single bone at full weight, so each blade moves
                    // rigidly with its hand.
                    w[d] = new BoneWeight { boneIndex0 = side == 0 ? rightBone : leftBone, weight0 = 1f };
                }
            }

            for (int i = 0; i < tris.Length; i++)
            {
                tr[i] = tris[i];
                // The second copy of every triangle is shifted by n so it indexes the left
                // dagger's vertices; (0,1,2) becomes (n, n+1, n+2).
                tr[i + tris.Length] = tris[i] + n;
            }

            // Clearing first drops the old triangles, so setting the new vertices cannot clash
            // with indexes from an earlier rebuild.
            skinned.Clear();
            skinned.vertices = v;
            skinned.normals = nm;
            skinned.tangents = tg;
            skinned.uv = uv;
            skinned.triangles = tr;
            skinned.boneWeights = w;
            // Identity bind poses for every bone index let the vertices be given directly in bone
            // space, which is what the grip math above produces.
            skinned.bindposes = Enumerable.Repeat(Matrix4x4.identity, boneCount).ToArray();
            skinned.RecalculateBounds();
        }

        /// <summary>
        /// Each tunable is bound to a setting whose setter writes the live field. Values that are
        /// read on every use, such as the dash fields in Dash and the sheath fields in
        /// HipSheath.LateUpdate, take effect at once. The chain settings are bound only when the
        /// clone and its Aoe exist, and they read shared, so Apply must already have run.
        /// </summary>
        internal static void BindSettings(ItemSettings s)
        {
            if (chain != null)
            {
                var aoe = chain.GetComponent<Aoe>();
                if (aoe != null)
                {
                    // The one chance value is written to both attacks, keeping the primary and
                    // secondary chances equal; Describe shows only the primary one.
                    s.Bind("Chain Lightning Chance", shared.m_attack.m_spawnOnHitChance,
                        "Chance (0-1) that a hit calls down chain lightning.", v => { shared.m_attack.m_spawnOnHitChance = v; shared.m_secondaryAttack.m_spawnOnHitChance = v; }, new AcceptableValueRange<float>(0f, 1f));
                    s.Bind("Chain Lightning Damage", aoe.m_damage.m_lightning,
                        "Lightning damage of each strike.", v => aoe.m_damage.m_lightning = v);
                    s.Bind("Chain Lightning Damage Per Level", aoe.m_damagePerLevel.m_lightning,
                        "Extra lightning damage per upgrade level.", v => aoe.m_damagePerLevel.m_lightning = v);
                    s.Bind("Chain Lightning Radius", aoe.m_radius,
                        "Radius of each strike and of the jumps (m).", v => aoe.m_radius = v);
                    // The jump count is limited to the range 0 to 10.
                    s.Bind("Chain Lightning Max Jumps", aoe.m_chainMaxTargets,
                        "How many enemies the lightning can jump to.", v => aoe.m_chainMaxTargets = v, new AcceptableValueRange<int>(0, 10));
                }
            }

            s.Bind("Thunder Dash", DashEnabled,
                "Jumping while moving becomes a low, fast dash.", v => DashEnabled = v);
            s.Bind("Thunder Dash Sound", DashThunder,
                "Play a short electric zap on every dash.", v => DashThunder = v);
            s.Bind("Thunder Aura", AuraEnabled,
                "Lightning arcs orbit the character while the daggers are equipped (re-equip to apply).", v =>
                {
                    AuraEnabled = v;
                    if (aura != null) aura.SetActive(v);
                });
            s.Bind("Thunder Dash Speed", DashSpeed,
                "How fast the dash goes.", v => DashSpeed = v);
            s.Bind("Thunder Dash Lift", DashUp,
                "How much it leaves the ground (low = a dash, high = a leap).", v => DashUp = v);
            s.Bind("Thunder Dash Seconds", DashSeconds,
                "How long the dash speed is held (distance = speed x seconds).", v => DashSeconds = v, new AcceptableValueRange<float>(0.05f, 1f));
            s.Bind("Thunder Dash Stamina", DashStamina,
                "Stamina each dash costs.", v => DashStamina = v);
            // The size, reverse and flip setters rebuild the fist mesh at once, since the renderer
            // holds that same Mesh.
            s.Bind("Daggers Size", DaggerScale,
                "Size of the daggers in the hands.", v => { DaggerScale = v; RebuildSkinned(); }, new AcceptableValueRange<float>(0.3f, 3f));
            s.Bind("Sheath Side", HipSheath.Side,
                "Sheathed daggers: distance from the middle of the hips to each side (m).", v => HipSheath.Side = v);
            s.Bind("Sheath Height", HipSheath.Height,
                "Sheathed daggers: height of the grips relative to the hips (m, negative = lower).", v => HipSheath.Height = v);
            s.Bind("Sheath Forward", HipSheath.Forward,
                "Sheathed daggers: forward (+) or back (-) on the hips (m).", v => HipSheath.Forward = v);
            s.Bind("Sheath Tilt", HipSheath.Tilt,
                "Sheathed daggers: how far the blades lean back (degrees, 0 = straight down).", v => HipSheath.Tilt = v, new AcceptableValueRange<float>(-90f, 90f));
            s.Bind("Sheath Turn", HipSheath.Turn,
                "Sheathed daggers: turns each blade around its own length (degrees; 90 = flat against the leg).", v => HipSheath.Turn = v, new AcceptableValueRange<float>(-180f, 180f));

            s.Bind("Reverse Right Dagger", ReverseRight,
                "Point the right-hand dagger's blade out of the other end of the fist.", v => { ReverseRight = v; RebuildSkinned(); });
            s.Bind("Reverse Left Dagger", ReverseLeft,
                "Point the left-hand dagger's blade out of the other end of the fist.", v => { ReverseLeft = v; RebuildSkinned(); });
            s.Bind("Flip Right Dagger", FlipRight,
                "Turn the right-hand dagger's edge to the other side.", v => { FlipRight = v; RebuildSkinned(); });
            s.Bind("Flip Left Dagger", FlipLeft,
                "Turn the left-hand dagger's edge to the other side.", v => { FlipLeft = v; RebuildSkinned(); });
        }

        /// <summary>
        /// Collects tooltip lines; pt picks the first text of each pair.
        /// </summary>
        internal static string Describe(bool pt)
        {
            var lines = new List<string>();
            if (chain != null && shared != null)
            {
                var aoe = chain.GetComponent<Aoe>();
                if (aoe != null)
                {
                    // A chance of 0.2 becomes 20 and prints as "20%"; the 0.# format shows 0.125
                    // as 12.5 and drops a zero decimal.
                    float chance = shared.m_attack.m_spawnOnHitChance * 100f;
                    lines.Add(pt
                        ? $"<color=#7FB2FF>Corrente de Trovão</color>: {chance:0.#}% dos golpes chamam um raio que salta entre até {aoe.m_chainMaxTargets} inimigos."
                        : $"<color=#7FB2FF>Chain Lightning</color>: {chance:0.#}% of hits call lightning that jumps between up to {aoe.m_chainMaxTargets} enemies.");
                }
            }
            if (DashEnabled)
                lines.Add(pt
                    ? $"<color=#7FB2FF>Investida Relâmpago</color>: saltar enquanto corres vira uma investida rasteira e rápida ({DashStamina:0} de stamina)."
                    : $"<color=#7FB2FF>Thunder Dash</color>: jumping while running becomes a low, fast dash ({DashStamina:0} stamina).");
            // The result is an empty string when neither the chain nor the dash applies.
            return string.Join("\n", lines);
        }

        // the jump becomes a low dart: the dash's velocity is set over the jump's and
        // held for DashSeconds
        internal static bool DashEnabled = true;
        /// <summary>
        /// DashSpeed times DashSeconds gives the distance the held velocity covers: 18 x 0.28 =
        /// 5.04 m with the defaults.
        /// </summary>
        internal static float DashSpeed = 18f;
        internal static float DashUp = 3f;
        internal static float DashStamina = 14f;
        /// <summary>
        /// ThunderDashPatch leaves a jump alone when the horizontal speed is below this value.
        /// </summary>
        internal static float DashMinSpeed = 1.2f;
        internal static float DashSeconds = 0.28f;

        private static GameObject thunderSfx, dashFx;
        private const string DashFxName = "Runeforged_InvestidaFx";

        // the dash: stamina, a low jump, the held velocity, then the zap and a row of
        // bursts along the dash's path, shown on every peer
        internal static void Dash(Player p, Vector3 dir)
        {
            // ThunderDashPatch checks stamina before calling Dash; Dash itself spends it without
            // checking.
            p.UseStamina(DashStamina);
            p.ForceJump(dir * DashSpeed + Vector3.up * DashUp, false);
            // The ground timeout lasts 0.1 s longer than the held velocity, 0.38 s with the
            // defaults.
            p.TimeoutGroundForce(DashSeconds + 0.1f);

            // Each player gets one DashDriver, added on the first dash and reused afterwards.
            var driver = p.GetComponent<DashDriver>() ?? p.gameObject.AddComponent<DashDriver>();
            // The driver re-sets the horizontal velocity for DashSeconds, while the vertical part
            // is left to the jump.
            driver.Go(dir * DashSpeed, DashSeconds);

            if (DashThunder && thunderSfx != null)
                NetSync.Fx(thunderSfx, p.transform.position, Quaternion.identity);
            if (dashFx != null)
            {
                // LookRotation needs a non-zero dir; ThunderDashPatch passes a normalised
                // horizontal velocity of at least DashMinSpeed.
                Quaternion fxRot = Quaternion.LookRotation(dir);
                // Four bursts are spaced a third of the span apart, each 1 m up; with the defaults
                // they sit 0, 1.68, 3.36 and 5.04 m ahead along dir.
                float span = DashSpeed * DashSeconds;
                for (int i = 0; i <= 3; i++)
                    NetSync.Fx(dashFx, p.transform.position + dir * (span * i / 3f) + Vector3.up,fxRot);
            }
        }
    }
}
