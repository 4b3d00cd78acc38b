using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Runeforged
{
    // The Sealed Chest: a built piece that is the gilded Grausten chest with the
    // Glitnir emblem on its face, but personal - only the player who builds it can
    // open it: its Container is set to Private.
    // The chest can be made indestructible: its WearNTear then takes no damage at all.
    // An empty one can be deconstructed back into a Chest Seal and rebuilt anywhere else.
    internal static class ChestEffects
    {
        /// <summary>
        /// The piece and item names below are also the keys the registration, hooks and patches
        /// use, so renaming one breaks the link.
        /// </summary>
        internal const string PieceName = "RF_SealedChest";
        const string BasePiece = "piece_chest_grausten";

        // Glitnir emblem mesh in the asset bundle.
        const string EmblemVisual = "GlitnirEmblem_visual";

        const string Section = "Sealed Chest";

        internal const string NameEN = "Sealed Chest";
        internal const string NamePT = "Baú Selado";

        internal const string DescEN = "A sealed chest of golden stone. Only the one who built it can open it.";
        internal const string DescPT = "Um baú selado de pedra dourada. Só quem o construiu o pode abrir.";

        static CustomPiece custom;
        static ManualLogSource log;

        static ConfigEntry<bool> enabled;
        static ConfigEntry<string> station;
        static ConfigEntry<string> costs;

        static Mesh emblemMesh;
        static Material emblemMat;

        // Deconstructing an empty chest gives this item back, so any number of
        // chests can be placed without wasting materials.
        internal const string SealName = "RF_ChestSeal";

        /// <summary>
        /// Read by the damage patch on every hit, so a change reaches chests that are already built
        /// straight away.
        /// </summary>
        internal static bool Indestructible = true;

        internal static Color StoneColor = new Color(1f, 0.8f, 0.42f);
        internal static Color MetalColor = new Color(1f, 0.7f, 0.22f);
        internal static float Shine = 0.35f;
        static readonly List<Material> gilded = new List<Material>();

        internal static void Build(ManualLogSource logger, ConfigFile config, AssetBundle bundle)
        {
            log = logger;

            var pieceConfig = new PieceConfig
            {
                Name = "$piece_rf_sealedchest",
                Description = "$piece_rf_sealedchest_desc",
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Furniture,
                CraftingStation = CraftingStations.Workbench,
                // Building one spends a Chest Seal; deconstructing your empty chest
                // gives the seal back, so many chests, one seal each.
                Requirements = new[] { new RequirementConfig(SealName, 1, 0, true) }
            };

            custom = new CustomPiece(PieceName, BasePiece, pieceConfig);
            GameObject prefab = custom.PiecePrefab;
            // Without the base chest there is nothing to clone, so no settings or hooks are set up
            // either.
            if (prefab == null)
            {
                log.LogError("piece_chest_grausten not found: no Sealed Chest");
                return;
            }

            // Private: only its builder opens it.
            Container cont = prefab.GetComponent<Container>();
            if (cont != null)
            {
                cont.m_name = "$piece_rf_sealedchest";
                cont.m_privacy = Container.PrivacySetting.Private;
            }

            WearNTear wear = prefab.GetComponent<WearNTear>();
            if (wear != null)
            {
                // Without support wear, roof wear, fire, ash or snow damage, weather and placement
                // never wear it down.
                wear.m_noSupportWear = true;
                wear.m_noRoofWear = true;
                wear.m_burnable = false;
                wear.m_ashDamageImmune = true;
                wear.m_snowDamageImmune = true;
            }

            // Marker the damage and removal patches look for; pieces without it keep the game's
            // rules.
            prefab.AddComponent<PersonalChest>();

            Gild(prefab);
            AddEmblem(prefab, bundle);

            // A failed render leaves the icon inherited from the base chest instead of stopping
            // the build.
            try
            {
                Sprite icon = RenderManager.Instance.Render(prefab, RenderManager.IsometricRotation);
                if (icon != null) custom.Piece.m_icon = icon;
            }
            catch (System.Exception e)
            {
                log.LogWarning("Sealed Chest: icon render failed, keeping the base icon (" + e.Message + ")");
            }

            PieceManager.Instance.AddPiece(custom);
            BindSettings(config);

            // The build station and costs are resolved from ObjectDB, so they are
            // applied again once the pieces and the items have been registered.
            PieceManager.OnPiecesRegistered += ApplyPiece;
            ItemManager.OnItemsRegistered += ApplyPiece;
            log.LogInfo(string.Format("{0} added (clone of {1}, {2}x{3} slots, private)",
                PieceName, BasePiece, cont?.m_width, cont?.m_height));
        }

        // A setting that can change while the game runs: applies at boot and on every change.
        static ConfigEntry<T> Bind<T>(ConfigFile config, string key, T value, string description,
            System.Action<T> apply, AcceptableValueBase acceptable = null)
        {
            var entry = config.Bind(Section, key, value, new ConfigDescription(description, acceptable,
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // A failing apply is logged under its section and key, and the other settings still
            // bind and apply.
            System.Action run = () => { try { apply(entry.Value); } catch (System.Exception e) { log.LogError("[" + Section + "] " + key + ": " + e.Message); } };
            // Applied once now so the stored value takes effect at boot, not only after the first
            // change.
            run();
            entry.SettingChanged += (_, __) => run();
            return entry;
        }

        static void BindSettings(ConfigFile config)
        {
            // Enabled is bound first, so its first ApplyPiece runs while station and costs are
            // still null and returns early.
            enabled = Bind(config, "Enabled", true,
                "false = the chest is not in the hammer menu (chests already built stay).",
                (bool _) => ApplyPiece());

            station = Bind(config, "Build Station", "piece_workbench",
                "Prefab of the station that must be nearby to build it (empty = none).",
                (string _) => ApplyPiece());

            costs = Bind(config, "Build Costs", "RF_ChestSeal:1",
                "What building it costs: Item:amount,Item:amount (prefab names). Default: one Chest Seal, which comes back when the owner deconstructs the empty chest.",
                (string _) => ApplyPiece());

            Bind(config, "Chest Color", StoneColor,
                "Tint of the whole chest (the grey stone turns this colour).",
                (Color v) => { StoneColor = v; ApplyGold(); });
            Bind(config, "Chest Metal Color", MetalColor,
                "Tint of the chest's metal fittings.",
                (Color v) => { MetalColor = v; ApplyGold(); });
            Bind(config, "Chest Shine", Shine,
                "How glossy the chest is (0 = matte stone, 1 = polished).",
                (float v) => { Shine = v; ApplyGold(); },
                new AcceptableValueRange<float>(0f, 1f));
            Bind(config, "Indestructible", true,
                "true = the chest takes no damage at all (its items can never drop for others to take).",
                (bool v) => Indestructible = v);

            // Every placement setting bumps Version, and each emblem re-places itself on its next
            // frame.
            Bind(config, "Emblem Side", EmblemPlacer.Side,
                "Which face of the chest carries the emblem.",
                (EmblemPlacer.Face v) => { EmblemPlacer.Side = v; EmblemPlacer.Version++; });
            Bind(config, "Emblem Height", EmblemPlacer.Height,
                "Height of the emblem's centre, as a fraction of the chest's height (0 = bottom, 1 = top).",
                (float v) => { EmblemPlacer.Height = v; EmblemPlacer.Version++; },
                new AcceptableValueRange<float>(0f, 1f));
            Bind(config, "Emblem Shift", EmblemPlacer.Shift,
                "Moves the emblem sideways along the face (m).",
                (float v) => { EmblemPlacer.Shift = v; EmblemPlacer.Version++; });
            Bind(config, "Emblem Depth", EmblemPlacer.Depth,
                "Moves the emblem out of (+) or into (-) the face (m).",
                (float v) => { EmblemPlacer.Depth = v; EmblemPlacer.Version++; });
            Bind(config, "Emblem Size", EmblemPlacer.Size,
                "Size of the emblem (1 = 40 cm across).",
                (float v) => { EmblemPlacer.Size = v; EmblemPlacer.Version++; },
                new AcceptableValueRange<float>(0.1f, 3f));
            Bind(config, "Emblem Turn", EmblemPlacer.Turn,
                "Turns the emblem around the vertical axis (degrees; 180 = shows its back).",
                (float v) => { EmblemPlacer.Turn = v; EmblemPlacer.Version++; },
                new AcceptableValueRange<float>(-180f, 180f));
            Bind(config, "Emblem Roll", EmblemPlacer.Roll,
                "Rolls the emblem in its own plane, like a clock hand (degrees).",
                (float v) => { EmblemPlacer.Roll = v; EmblemPlacer.Version++; },
                new AcceptableValueRange<float>(-180f, 180f));
        }

        // Applies the availability, build station and build costs to the live Piece.
        internal static void ApplyPiece()
        {
            Piece piece = custom?.Piece;
            // Also covers the calls made while BindSettings is still binding these entries.
            if (piece == null || enabled == null || station == null || costs == null) return;
            // The costs are looked up in ObjectDB: skip until it is filled; the
            // registration hooks and the next change apply them then.
            if (ObjectDB.instance == null || ObjectDB.instance.m_items == null
                || ObjectDB.instance.m_items.Count == 0) return;

            piece.m_enabled = enabled.Value;

            string stationName = station.Value?.Trim();
            if (string.IsNullOrEmpty(stationName))
            {
                piece.m_craftingStation = null;
            }
            else
            {
                // Before ZNetScene exists, the prefab is looked up through Jotunn instead.
                GameObject stationPrefab = ZNetScene.instance != null
                    ? ZNetScene.instance.GetPrefab(stationName)
                    : PrefabManager.Instance.GetPrefab(stationName);
                var cs = stationPrefab != null ? stationPrefab.GetComponent<CraftingStation>() : null;
                // An unknown station leaves the previous one in place.
                if (cs != null) piece.m_craftingStation = cs;
                else log.LogWarning("[Sealed Chest] build station '" + stationName + "' not found");
            }

            var reqs = new List<Piece.Requirement>();
            // "RF_ChestSeal:1, Wood:5" gives two requirements. "Wood" with no colon and "Wood:0"
            // are skipped, and in "Wood:5:x" only the first two parts are read.
            foreach (string token in (costs.Value ?? "").Split(','))
            {
                string[] kv = token.Trim().Split(':');
                if (kv.Length < 2) continue;
                string itemName = kv[0].Trim();
                if (itemName.Length == 0) continue;
                if (!int.TryParse(kv[1].Trim(), out int amount) || amount <= 0) continue;

                GameObject itemPrefab = ObjectDB.instance.GetItemPrefab(itemName);
                ItemDrop item = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
                if (item == null) { log.LogWarning("[Sealed Chest] build cost item '" + itemName + "' not found, skipped"); continue; }
                reqs.Add(new Piece.Requirement { m_resItem = item, m_amount = amount, m_recover = true });
            }
            // If no token is valid, the previous costs stay, so an empty or broken setting never
            // makes the chest free.
            if (reqs.Count > 0) piece.m_resources = reqs.ToArray();
        }

        static void Gild(GameObject prefab)
        {
            // Give the chest its own material instances before tinting them: the
            // Grausten materials are shared with the base game.
            var tinted = new Dictionary<Material, Material>();
            // The true argument includes inactive children, so hidden parts are tinted too.
            foreach (Renderer rend in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers' materials are not ours to gild.
                if (rend is ParticleSystemRenderer) continue;
                Material[] mats = rend.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null || !mats[i].HasProperty("_Color")) continue;
                    // A material used by several renderers gets a single copy, and gilded holds
                    // each copy once.
                    if (!tinted.TryGetValue(mats[i], out Material own))
                    {
                        own = new Material(mats[i]);
                        own.name = mats[i].name + "_rf_gold";
                        tinted[mats[i]] = own;
                        gilded.Add(own);
                    }
                    mats[i] = own;
                }
                // sharedMaterials hands back a copy of the array, so the edited array has to be
                // assigned back.
                rend.sharedMaterials = mats;
            }
            log.LogInfo(string.Format("Sealed Chest: {0} material(s) gilded ({1})", gilded.Count,
                string.Join(", ", gilded.Select(m => m.shader != null ? m.shader.name : "?").Distinct())));
            // Applies the current colours to the new copies; later changes call ApplyGold again.
            ApplyGold();
        }

        // Recolours the whole chest (Chest Color, Chest Metal Color and Chest Shine).
        static void ApplyGold()
        {
            foreach (Material gild in gilded)
            {
                // A material Unity has destroyed compares equal to null and is skipped.
                if (gild == null) continue;
                gild.SetColor("_Color", StoneColor);
                // The two properties are optional, so only shaders that have them get metal colour
                // or shine.
                if (gild.HasProperty("_MetalColor")) gild.SetColor("_MetalColor", MetalColor);
                if (gild.HasProperty("_Glossiness")) gild.SetFloat("_Glossiness", Shine);
            }
        }

        // Loads the Glitnir emblem mesh and builds one material for it, once:
        // the seal item and the chest share them.
        static bool LoadEmblem(AssetBundle bundle)
        {
            // Cached after the first success; a failed load is tried again on the next call.
            if (emblemMesh != null) return true;

            GameObject visual = bundle != null ? bundle.LoadAsset<GameObject>(EmblemVisual) : null;
            MeshFilter emblemMF = visual != null ? visual.GetComponentInChildren<MeshFilter>(true) : null;
            if (emblemMF == null) return false;

            Material src = emblemMF.GetComponent<MeshRenderer>().sharedMaterial;

            // Copy the emblem's textures onto a vanilla material (the iron sword's),
            // so it renders with the game's own shader.
            GameObject sword = PrefabManager.Instance.GetPrefab("SwordIron");
            Renderer look = sword != null ? sword.GetComponentsInChildren<MeshRenderer>(true).FirstOrDefault() : null;
            // Without the sword, the copy starts from the emblem's own material.
            Material mat = new Material(look != null ? look.sharedMaterial : src);
            mat.name = "RF_Emblem_mat";
            foreach (string prop in new[] { "_MainTex", "_BumpMap", "_MetallicGlossMap", "_EmissionMap" })
                if (src.HasProperty(prop) && src.GetTexture(prop) != null && mat.HasProperty(prop))
                    mat.SetTexture(prop, src.GetTexture(prop));
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
            if (src.GetTexture("_EmissionMap") != null)
            {
                // A white emission at twice full intensity lets the emission map glow past the lit
                // colour.
                mat.SetColor("_EmissionColor", Color.white * 2f);
                mat.EnableKeyword("_EMISSION");
            }

            emblemMesh = emblemMF.sharedMesh;
            emblemMat = mat;
            return true;
        }

        static void AddEmblem(GameObject prefab, AssetBundle bundle)
        {
            if (!LoadEmblem(bundle))
            {
                log.LogWarning("GlitnirEmblem_visual not found in the bundle: the chest has no emblem");
                return;
            }

            // Chest bounds in the prefab's local space, the same space the emblem holder uses as a
            // child.
            Bounds chestB = new Bounds();
            bool first = true;
            foreach (MeshFilter mf in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null || mf.gameObject.GetComponent<MeshRenderer>() == null) continue;
                Bounds lb = mf.sharedMesh.bounds;
                // All eight corners are transformed, not just min and max, so rotated or scaled
                // children still give a box that encloses them. For example i = 5 has bits 1 and 4
                // set, giving (max.x, min.y, max.z).
                for (int i = 0; i < 8; i++)
                {
                    Vector3 c = new Vector3((i & 1) == 0 ? lb.min.x : lb.max.x,
                        (i & 2) == 0 ? lb.min.y : lb.max.y, (i & 4) == 0 ? lb.min.z : lb.max.z);
                    Vector3 p = prefab.transform.InverseTransformPoint(mf.transform.TransformPoint(c));
                    // The first corner seeds the box; encapsulating into the default Bounds would
                    // stretch it to include the origin.
                    if (first) { chestB = new Bounds(p, Vector3.zero); first = false; }
                    else chestB.Encapsulate(p);
                }
            }
            log.LogInfo(string.Format("Sealed Chest: chest bounds {0:F3} size {1:F3}", chestB.center, chestB.size));

            var holder = new GameObject("RF_GlitnirEmblem");
            holder.layer = prefab.layer;
            // With worldPositionStays false, the local position from Apply is measured from the
            // chest's origin.
            holder.transform.SetParent(prefab.transform, false);
            holder.AddComponent<MeshFilter>().sharedMesh = emblemMesh;
            holder.AddComponent<MeshRenderer>().sharedMaterial = emblemMat;

            var placer = holder.AddComponent<EmblemPlacer>();
            // Both must be set before Apply reads them. With no mesh found they stay zero, and the
            // emblem sits at the chest's origin.
            placer.ChestCenter = chestB.center;
            placer.ChestSize = chestB.size;
            placer.Apply();
        }

        // The Chest Seal: the item that builds a Sealed Chest with the hammer and
        // comes back when you deconstruct your empty chest.
        //
        // CopyBaseRecipe = false: the seal does not get the Ruby's recipe.
        internal static IEnumerable<ArsenalItem> CreateItems()
        {
            yield return new ArsenalItem
            {
                PrefabName = SealName, BasePrefab = "Ruby",
                NameEN = "Chest Seal", NamePT = "Selo de Baú",
                DescEN = "Builds a Sealed Chest with the hammer. Deconstruct your empty chest to get the seal back and place it somewhere else.",
                DescPT = "Constrói um Baú Selado com o martelo. Desmonta o teu baú vazio para recuperar o selo e colocá-lo noutro sítio.",
                Hidden = true,
                CopyBaseRecipe = false,
                Customize = MakeSeal
            };
        }

        // The seal is the Glitnir emblem itself - just the emblem shape, on its
        // own in the world and in the hand - and a Ruby for anything else.
        static void MakeSeal(CustomItem item, ManualLogSource logger)
        {
            var shared = item.ItemDrop.m_itemData.m_shared;
            // Up to ten seals to a stack, instead of the Ruby's hundred.
            shared.m_maxStackSize = 10;
            shared.m_weight = 1f;
            shared.m_value = 0;
            // The seal can go through portals.
            shared.m_teleportable = true;

            // No upgrade levels.
            shared.m_maxQuality = 1;

            if (!LoadEmblem(RuneforgedPlugin.Bundle))
            {
                logger.LogWarning("GlitnirEmblem_visual not found in the bundle: the seal keeps the base look");
                return;
            }

            GameObject prefab = item.ItemPrefab;

            // The item prefab inherits the Ruby's colliders; the emblem gets its
            // own tight box instead, so those colliders go.
            MeshFilter itemMF = prefab.GetComponentsInChildren<MeshFilter>(true)
                .FirstOrDefault(mf => mf.GetComponent<MeshRenderer>() != null);
            if (itemMF == null) return;

            foreach (MeshRenderer r in prefab.GetComponentsInChildren<MeshRenderer>(true))
            {
                // Only the first renderer that has a mesh is kept and shows the emblem.
                if (r.gameObject != itemMF.gameObject) r.enabled = false;
            }
            foreach (Collider c in prefab.GetComponentsInChildren<Collider>(true))
                Object.DestroyImmediate(c);

            itemMF.sharedMesh = emblemMesh;
            itemMF.GetComponent<MeshRenderer>().sharedMaterials = new[] { emblemMat };
            itemMF.transform.localPosition = Vector3.zero;
            itemMF.transform.localRotation = Quaternion.identity;
            itemMF.transform.localScale = Vector3.one * 0.6f;

            var box = itemMF.gameObject.AddComponent<BoxCollider>();
            // The box sits on the emblem's own object, so it follows the 0.6 scale along with the
            // mesh.
            box.center = emblemMesh.bounds.center;
            box.size = emblemMesh.bounds.size;

            // Far away the Ruby model's LODGroup would swap the emblem for a sphere.
            var lod = prefab.GetComponent<LODGroup>();
            if (lod != null) Object.DestroyImmediate(lod);
        }

        internal static void AddTranslations(Dictionary<string, string> en, Dictionary<string, string> pt)
        {
            en["piece_rf_sealedchest"] = NameEN;
            en["piece_rf_sealedchest_desc"] = DescEN;
            pt["piece_rf_sealedchest"] = NamePT;
            pt["piece_rf_sealedchest_desc"] = DescPT;
        }
    }

    // Where the Glitnir emblem sits on the chest, relative to the chest's own
    // bounds. The placement settings adjust it live.
    public class EmblemPlacer : MonoBehaviour
    {
        public enum Face { Front, Back, Left, Right }

        // Shared by every chest: a config change bumps the version, and each
        // emblem re-applies on its next frame.
        public static int Version;
        public static Face Side = Face.Front;
        public static float Height = 0.45f;
        public static float Shift = -0.139f;
        public static float Depth = -0.2f;

        // 1 = 40 cm across.
        public static float Size = 1f;

        // Extra turn around the vertical axis, on top of the face: turns the
        // emblem round, so it shows its back or its other side.
        public static float Turn;

        // Rolls the emblem in its own plane, like a clock hand.
        public static float Roll;

        public Vector3 ChestCenter;
        public Vector3 ChestSize;

        /// <summary>
        /// Version starts at 0 and only grows, so -1 never matches it, and an emblem that has not
        /// applied yet applies on its first Update.
        /// </summary>
        int applied = -1;

        void Update()
        {
            if (applied != Version) Apply();
        }

        // Local space: the holder is a child of the chest prefab.
        public void Apply()
        {
            applied = Version;

            Vector3 half = ChestSize * 0.5f;
            // Height is measured up from the bottom of the bounds. With center.y 0.5, size.y 1 and
            // Height 0.45, y is 0 + 0.45 = 0.45.
            float y = ChestCenter.y - half.y + ChestSize.y * Height;
            Vector3 pos;
            float yaw;
            switch (Side)
            {
                // Front is +Z, back -Z, left -X and right +X.
                case Face.Back: pos = new Vector3(ChestCenter.x - Shift, y, ChestCenter.z - half.z - Depth); yaw = 180f; break;
                case Face.Left: pos = new Vector3(ChestCenter.x - half.x - Depth, y, ChestCenter.z + Shift); yaw = -90f; break;
                case Face.Right: pos = new Vector3(ChestCenter.x + half.x + Depth, y, ChestCenter.z - Shift); yaw = 90f; break;
                default: pos = new Vector3(ChestCenter.x + Shift, y, ChestCenter.z + half.z + Depth); yaw = 0f; break;
            }

            transform.localPosition = pos;
            // Roll turns the emblem about its own Z axis first, then the face yaw plus Turn swings
            // it round the vertical axis.
            transform.localRotation = Quaternion.Euler(0f, yaw + Turn, 0f) * Quaternion.Euler(0f, 0f, Roll);
            transform.localScale = Vector3.one * Size;
        }
    }

    // While Indestructible is on, the Sealed Chest's WearNTear takes no damage at all.
    [HarmonyPatch(typeof(WearNTear), "ApplyDamage")]
    internal static class PersonalChestDamagePatch
    {
        static bool Prefix(WearNTear __instance, ref bool __result)
        {
            // Other pieces, and this chest while Indestructible is off, take damage as usual.
            if (!ChestEffects.Indestructible || __instance == null
                || __instance.GetComponent<PersonalChest>() == null) return true;
            // A false result with the original skipped means the hit is not applied at all.
            __result = false;
            return false;
        }
    }
}
