/*
 * Turns a list of item definitions into custom Valheim items, each a Jotunn clone of a vanilla
 * prefab, most of them reskinned with meshes and textures from an AssetBundle embedded in the
 * assembly. Awake loads the bundle, adds English and Portuguese text, applies the Harmony patches
 * and waits for vanilla prefabs. When they are ready, AddItems builds every effect class, creates
 * each item and records it in Created and BySharedData, saves the config once and starts watching
 * its file. Update ticks the gauntlet and Surt effects every frame and reloads the config on the
 * main thread after the watcher flags a change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Runeforged
{
    /// <summary>
    /// Jotunn's network check requires every client and the server to run this mod, with matching
    /// versions up to the minor number.
    /// </summary>
    [BepInPlugin(Guid, PluginName, Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(Jotunn.Utils.CompatibilityLevel.EveryoneMustHaveMod, Jotunn.Utils.VersionStrictness.Minor)]
    public class RuneforgedPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id in Awake.
        /// </summary>
        public const string Guid = "runeforged.valheim";
        public const string PluginName = "Runeforged";
        public const string Version = "1.1.1";

        /// <summary>
        /// Name of the manifest resource that holds the AssetBundle; Awake stops early when no
        /// resource has this name.
        /// </summary>
        private const string BundleResource = "runeforged";

        /// <summary>
        /// The seven entries written here come first, followed by the entries from BloodEffects,
        /// ToolEffects and ChestEffects. AddItems creates the items in this order. Entries without
        /// a Visual get the vanilla model through AddPlainItem. AddItems assigns Damages,
        /// DamagesPerLevel and BlockArmor last, so these values replace whatever DamageMultiplier
        /// or Customize produced. In each Req, the second number is the amount to craft and the
        /// third is the extra amount per upgrade level.
        /// </summary>
        internal static readonly List<ArsenalItem> Items = new List<ArsenalItem>
        {
            new ArsenalItem
            {
                // Rimeheart needs 20 FlametalNew to craft and 10 more for each upgrade level. Its
                // base damage of 150 slash, 70 frost and 15 fire is assigned after
                // DeepNorthEffects.Apply runs.
                PrefabName = "Rimeheart", BasePrefab = "THSwordGold_FrostFire", MeshPath = "attach/Krom", Visual = "EspadonaEscura_visual",
                NameEN = "Rimeheart", NamePT = "Rimeheart",
                DescEN = "Forged in the Deep North. Ice veins pulse along the blackened blade around a burning red star.",
                DescPT = "Forjada no Deep North. Veias de gelo pulsam na lâmina enegrecida à volta de uma estrela vermelha em brasa.",
                DescribeEffects = DeepNorthEffects.Describe,
                BindEffects = DeepNorthEffects.BindSettings,
                CopyBaseRecipe = false,
                Station = CraftingStations.BlackForge, StationLevel = 3,
                Requirements = new[] { new Req("FlametalNew", 20, 10), new Req("GemstoneBlue", 1), new Req("MorgenSinew", 3, 1), new Req("TrophyFallenValkyrie", 1) },
                Damages = new HitData.DamageTypes { m_slash = 150f, m_frost = 70f, m_fire = 15f },
                DamagesPerLevel = new HitData.DamageTypes { m_slash = 6f, m_frost = 3f },
                PulseEmission = true,
                Customize = DeepNorthEffects.Apply,
            },
            new ArsenalItem
            {
                PrefabName = "Starcrusher", BasePrefab = "SledgeDemolisher", MeshPath = "attach/default", Visual = "Starcrusher_visual",
                NameEN = "Starcrusher", NamePT = "Esmagador Estelar",
                DescEN = "A colossal hammer of blackened iron. In its cage an unstable sphere of void bends the world around it.",
                DescPT = "Um martelo colossal de ferro negro. Na sua gaiola, uma esfera instável de vazio dobra o mundo à sua volta.",
                CopyBaseRecipe = false,
                Station = CraftingStations.BlackForge, StationLevel = 2,
                Requirements = new[] { new Req("Iron", 30, 15), new Req("Eitr", 15, 8), new Req("BlackCore", 3), new Req("TrophySeekerBrute", 1) },
                PendulumChildMarker = null, // no pendant on this model
                ChildSetup = new Dictionary<string, Action<GameObject>>
                {
                    ["Nucleo"] = go => { var g = go.AddComponent<Girar>(); g.Axis = new Vector3(0.3f, 1f, 0.2f); g.Speed = 70f; go.AddComponent<Pulsar>().Period = 1.1f; },
                    ["Pedras"] = go => { var g = go.AddComponent<Girar>(); g.Speed = 35f; g.Bob = 0.03f; }, // the stones orbit
                },
                Customize = VoidEffects.Apply,
                BindEffects = VoidEffects.BindSettings,
                DescribeEffects = VoidEffects.Describe,
            },
            new ArsenalItem
            {
                PrefabName = "EclipseReaper", BasePrefab = "BattleaxeGold", MeshPath = "attach/battleaxe", Visual = "EclipseReaper_visual",
                NameEN = "Eclipse Reaper", NamePT = "Ceifadora do Eclipse",
                DescEN = "A massive mechanical scythe. Its blade is pure dark energy, held by gears and runes.",
                DescPT = "Uma foice mecânica colossal. A lâmina é energia escura pura, presa por engrenagens e runas.",
                CopyBaseRecipe = false,
                Station = CraftingStations.BlackForge, StationLevel = 1,
                Requirements = new[] { new Req("Iron", 30, 15), new Req("Eitr", 15, 8), new Req("MechanicalSpring", 5), new Req("TrophyGjall", 1) },
                Damages = new HitData.DamageTypes { m_slash = 165f, m_spirit = 20f },
                DamagesPerLevel = new HitData.DamageTypes { m_slash = 6f },
                PendulumChildMarker = null,
                PulseEmission = true, // the blade edge glows
                Mirror = true, // the blade was modelled with the wrong handedness
                ChildSetup = new Dictionary<string, Action<GameObject>>
                {
                    ["Engrenagem"] = go => { var g = go.AddComponent<Girar>(); g.Axis = Vector3.forward; g.Speed = 90f; },
                },
                Customize = ReaperEffects.Apply,
                BindEffects = ReaperEffects.BindSettings,
                DescribeEffects = ReaperEffects.Describe,
            },
            new ArsenalItem
            {
                PrefabName = "Thunderfang", BasePrefab = "KnifeSkollAndHati", MeshPath = "attach/skoll", Visual = "Thunderfang_visual",
                NameEN = "Thunderfang", NamePT = "Presas do Trovão",
                DescEN = "Twin daggers of dark storm-metal with edges of bone. Lightning never stops crawling over them.",
                DescPT = "Adagas gémeas de metal de tempestade, com gumes de osso. Os relâmpagos nunca param de as percorrer.",
                CopyBaseRecipe = false,
                Station = CraftingStations.Forge, StationLevel = 3,
                Requirements = new[] { new Req("Silver", 20, 10), new Req("Crystal", 10, 5), new Req("Thunderstone", 3), new Req("TrophySGolem", 1) },
                Damages = new HitData.DamageTypes { m_slash = 28f, m_pierce = 28f, m_lightning = 12f },
                DamagesPerLevel = new HitData.DamageTypes { m_slash = 1f, m_pierce = 1f, m_lightning = 2f },
                PendulumChildMarker = null,
                Customize = DaggerEffects.Apply,
                BindEffects = DaggerEffects.BindSettings,
                DescribeEffects = DaggerEffects.Describe,
            },
            new ArsenalItem
            {
                PrefabName = "CrimsonFury", BasePrefab = "FistGold", MeshPath = "attach", Visual = "CrimsonFury_visual",
                NameEN = "Crimson Fury", NamePT = "Punhos da Fúria Carmesim",
                DescEN = "Heavy combustion gauntlets with claws of steel. The harder you fight, the hotter they burn.",
                DescPT = "Manoplas pesadas de combustão com garras de aço. Quanto mais lutas, mais quentes ardem.",
                CopyBaseRecipe = false,
                Station = CraftingStations.Forge, StationLevel = 4,
                Requirements = new[] { new Req("BlackMetal", 20, 10), new Req("Tar", 10, 5), new Req("GoblinTotem", 3), new Req("TrophyGoblinBrute", 1) },
                Damages = new HitData.DamageTypes { m_blunt = 62f, m_fire = 18f },
                DamagesPerLevel = new HitData.DamageTypes { m_blunt = 3f, m_fire = 2f },
                PendulumChildMarker = null,
                Customize = GauntletEffects.Apply,
                BindEffects = GauntletEffects.BindSettings,
                DescribeEffects = GauntletEffects.Describe,
            },
            new ArsenalItem
            {
                PrefabName = "SurtSword", BasePrefab = "SwordGold", MeshPath = "attach/default", Visual = "SurtSword_visual",
                NameEN = "Surt's Forge Sword", NamePT = "Espada da Forja de Surt",
                DescEN = "Oxidized steel bound in molten obsidian. The runes on its core never cool.",
                DescPT = "Aço oxidado envolto em obsidiana derretida. As runas do seu núcleo nunca arrefecem.",
                CopyBaseRecipe = false,
                Station = CraftingStations.BlackForge, StationLevel = 3,
                Requirements = new[] { new Req("FlametalNew", 15, 8), new Req("GemstoneRed", 1), new Req("MorgenSinew", 2, 1), new Req("TrophyMorgen", 1) },
                Damages = new HitData.DamageTypes { m_slash = 115f, m_fire = 20f },
                DamagesPerLevel = new HitData.DamageTypes { m_slash = 5f, m_fire = 2f },
                PendulumChildMarker = null,
                Customize = SurtEffects.ApplySword,
                BindEffects = SurtEffects.BindSword,
                DescribeEffects = SurtEffects.DescribeSword,
            },
            new ArsenalItem
            {
                PrefabName = "SurtShield", BasePrefab = "ShieldGold", MeshPath = "attach/default", Visual = "SurtShield_visual",
                NameEN = "Surt's Forge Shield", NamePT = "Escudo da Forja de Surt",
                DescEN = "Interlocking basalt plates around a caged ball of magma.",
                DescPT = "Placas de basalto encaixadas à volta de uma esfera de magma enjaulada.",
                CopyBaseRecipe = false,
                Station = CraftingStations.BlackForge, StationLevel = 3,
                Requirements = new[] { new Req("FlametalNew", 15, 8), new Req("Blackwood", 10, 5), new Req("MoltenCore", 3), new Req("TrophyCharredMelee", 1) },
                BlockArmor = 110f,
                PendulumChildMarker = null,
                KeepMeshPosition = true, // the model was modelled at the origin: it sits level with the handle
                TurnAround = true, // it lay edge-on to the player: played on its side
                ModelRotation = new Vector3(0, 0, 180), // and even turned about, its face pointed away
                ChildSetup = new Dictionary<string, Action<GameObject>>
                {
                    ["Magma"] = go => { go.AddComponent<Girar>().Speed = 25f; go.AddComponent<BrilhoCargas>().Source = 1; },
                },
                Customize = SurtEffects.ApplyShield,
                BindEffects = SurtEffects.BindShield,
                DescribeEffects = SurtEffects.DescribeShield,
            },
        }.Concat(BloodEffects.CreateItems()).Concat(ToolEffects.CreateItems()).Concat(ChestEffects.CreateItems()).ToList();

        /// <summary>
        /// The loaded bundle, read by AddItem for each visual asset and handed to
        /// ChestEffects.Build.
        /// </summary>
        private AssetBundle bundle;

        /// <summary>
        /// Static copy of the bundle for other classes. It stays null when the embedded resource
        /// could not be loaded.
        /// </summary>
        internal static AssetBundle Bundle;
        /// <summary>
        /// Maps each prefab name to its CustomItem. An item added later with the same name replaces
        /// the earlier entry.
        /// </summary>
        internal static readonly Dictionary<string, CustomItem> Created = new Dictionary<string, CustomItem>();
        /// <summary>
        /// Maps each clone's SharedData instance back to its definition, so code that holds an
        /// item's data can find its ArsenalItem.
        /// </summary>
        internal static readonly Dictionary<ItemDrop.ItemData.SharedData, ArsenalItem> BySharedData =
            new Dictionary<ItemDrop.ItemData.SharedData, ArsenalItem>();

        /// <summary>
        /// The steps run in order: bundle, then translations, then patches, then event hooks. A
        /// missing bundle stops all of them.
        /// </summary>
        private void Awake()
        {
            // GetManifestResourceStream gives null when no resource has this name. That leaves
            // bundle null and triggers the early return below.
            using (Stream stream = typeof(RuneforgedPlugin).Assembly.GetManifestResourceStream(BundleResource))
            {
                if (stream != null)
                {
                    // LoadFromMemory takes a byte array, so the resource stream is copied into
                    // memory first.
                    using (MemoryStream mem = new MemoryStream())
                    {
                        stream.CopyTo(mem);
                        bundle = AssetBundle.LoadFromMemory(mem.ToArray());
                    }
                }
            }

            // Without the bundle, no translations, patches or items are registered.
            if (bundle == null)
            {
                Logger.LogError("Embedded AssetBundle 'runeforged' not found");
                return;
            }

            Bundle = bundle;
            AddTranslations();

            // The patch failure is caught and logged, so the items are still registered.
            try { new Harmony(Guid).PatchAll(typeof(RuneforgedPlugin).Assembly); }
            catch (Exception e) { Logger.LogError("Harmony patches failed (items still work): " + e); }

            // AddItems unsubscribes itself on its first call, so the items are created only once.
            PrefabManager.OnVanillaPrefabsAvailable += AddItems;
            // Recipes from the settings are applied after Jotunn has registered the items.
            Jotunn.Managers.ItemManager.OnItemsRegistered += ItemSettings.ApplyAllRecipes;
        }

        /// <summary>
        /// The effect ticks run every frame, whether or not the config changed.
        /// </summary>
        void Update()
        {
            GauntletEffects.Tick();
            SurtEffects.Tick();
            // The watcher sets the flag on a background thread. Checking it here keeps
            // Config.Reload on Unity's main thread.
            if (!configChanged) return;
            // The flag is cleared before the reload, so a file change that arrives during the
            // reload triggers another reload on the next frame.
            configChanged = false;
            try { Config.Reload(); Logger.LogInfo("Config reloaded"); }
            catch (Exception e) { Logger.LogWarning("Config reload failed: " + e.Message); }
        }

        /// <summary>
        /// Watches only the config file, not the other files in its folder. AddItems starts it
        /// after its single Config.Save. From then on, any write to the file raises the flag,
        /// including one made by this process.
        /// </summary>
        private void WatchConfig()
        {
            configWatcher = new FileSystemWatcher(Path.GetDirectoryName(Config.ConfigFilePath),
                                                  Path.GetFileName(Config.ConfigFilePath))
            {
                NotifyFilter = NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.FileName,
                IncludeSubdirectories = false,
            };
            // Changed, Created and Renamed all set the flag, so a save that writes a new file or
            // renames one over the old file is also caught.
            configWatcher.Changed += (_, __) => configChanged = true;
            configWatcher.Created += (_, __) => configChanged = true;
            configWatcher.Renamed += (_, __) => configChanged = true;
            configWatcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Volatile because the watcher threads write this field and Update reads it on the main
        /// thread.
        /// </summary>
        volatile bool configChanged;
        /// <summary>
        /// Kept in a field so the watcher stays referenced while it raises events.
        /// </summary>
        FileSystemWatcher configWatcher;

        /// <summary>
        /// Each item gets two keys, its Token for the name and Token + "_desc" for the description.
        /// The Portuguese text falls back to English when NamePT or DescPT is null.
        /// </summary>
        private void AddTranslations()
        {
            var loc = LocalizationManager.Instance.GetLocalization();

            var en = new Dictionary<string, string>();
            var pt = new Dictionary<string, string>();
            foreach (ArsenalItem it in Items)
            {
                en[it.Token] = it.NameEN;
                en[it.Token + "_desc"] = it.DescEN;
                pt[it.Token] = it.NamePT ?? it.NameEN;
                pt[it.Token + "_desc"] = it.DescPT ?? it.DescEN;
            }

            // Names and tooltips of the two Rimeheart status effects.
            en["se_runeforged_inverno"] = "Winter's Blessing";
            en["se_runeforged_inverno_tooltip"] = "Frost resistance, +15% health and stamina regeneration.";
            en["se_runeforged_congelamento"] = "Frostbite";
            en["se_runeforged_congelamento_tooltip"] = "Chilled by Rimeheart. Five hits freeze.";
            pt["se_runeforged_inverno"] = "Bênção do Inverno";
            pt["se_runeforged_inverno_tooltip"] = "Resistência ao gelo, +15% de regeneração de vida e de stamina.";
            pt["se_runeforged_congelamento"] = "Congelamento";
            pt["se_runeforged_congelamento_tooltip"] = "Arrefecido pela Rimeheart. Cinco golpes congelam.";

            // The effect classes write their own keys into the same dictionaries. When two of them
            // use the same key, the later write wins.
            BloodEffects.AddTranslations(en, pt);
            VoidEffects.AddTranslations(en, pt);
            ReaperEffects.AddTranslations(en, pt);
            ToolEffects.AddTranslations(en, pt);
            ChestEffects.AddTranslations(en, pt);

            // The same Portuguese dictionary is registered for both European and Brazilian
            // Portuguese.
            loc.AddTranslation("English", en);
            loc.AddTranslation("Portuguese_European", pt);
            loc.AddTranslation("Portuguese_Brazilian", pt);
        }

        /// <summary>
        /// Runs once the vanilla prefabs exist, so the clones have base prefabs to copy.
        /// </summary>
        private void AddItems()
        {
            // Unsubscribing first keeps a second raise of the event from creating every item
            // again.
            PrefabManager.OnVanillaPrefabsAvailable -= AddItems;

            // Each Build is wrapped on its own, so a failing effect class is logged and the rest
            // still build. All Builds except ChestEffects run before any item is created.
            try { DeepNorthEffects.Build(Logger); }
            catch (Exception e) { Logger.LogError("Deep North effects: " + e); }

            try { BloodEffects.Build(Logger); }
            catch (Exception e) { Logger.LogError("Blood effects: " + e); }

            try { VoidEffects.Build(Logger); }
            catch (Exception e) { Logger.LogError("Void effects: " + e); }

            try { ReaperEffects.Build(Logger); }
            catch (Exception e) { Logger.LogError("Reaper effects: " + e); }

            try { DaggerEffects.Build(Logger); }
            catch (Exception e) { Logger.LogError("Dagger effects: " + e); }

            try { GauntletEffects.Build(Logger); }
            catch (Exception e) { Logger.LogError("Gauntlet effects: " + e); }

            try { SurtEffects.Build(Logger); }
            catch (Exception e) { Logger.LogError("Surt effects: " + e); }

            try { ToolEffects.Build(Logger); }
            catch (Exception e) { Logger.LogError("Tool effects: " + e); }

            // creating each item would save the config again: defer until everything is set
            Config.SaveOnConfigSet = false;
            // An item that throws is logged and skipped; the items after it are still created.
            foreach (ArsenalItem it in Items)
            {
                try { AddItem(it); }
                catch (Exception e) { Logger.LogError($"{it.PrefabName}: {e}"); }
            }
            // ChestEffects is built after all items exist and receives the config and the bundle
            // directly.
            try { ChestEffects.Build(Logger, Config, bundle); }
            catch (Exception e) { Logger.LogError("Sealed Chest: " + e); }
            // One save holds every setting created above. Auto-save on set is turned back on
            // afterwards.
            Config.Save();
            Config.SaveOnConfigSet = true;

            // reload the config whenever its file changes while the game runs
            WatchConfig();
        }

        // the tools: they use the vanilla model from their material, with their own name and icon
        private void AddPlainItem(ArsenalItem it)
        {
            // Used when an item has no Visual. Without a Station the default is the Workbench;
            // without Requirements it is one Wood. Recover marks each requirement as refundable.
            var config = new ItemConfig
            {
                Name = "$" + it.Token,
                Description = "$" + it.Token + "_desc",
                CraftingStation = it.Station ?? CraftingStations.Workbench,
                MinStationLevel = it.StationLevel,
                Requirements = (it.Requirements ?? new[] { new Req("Wood", 1) })
                    .Select(r => new RequirementConfig(r.Item, r.Amount, r.PerLevel, recover: true)).ToArray(),
            };
            // Jotunn clones BasePrefab under the new PrefabName.
            CustomItem custom = new CustomItem(it.PrefabName, it.BasePrefab, config);
            // Customize runs before the icon render, so any change it makes to the prefab shows in
            // the icon.
            it.Customize?.Invoke(custom, Logger);

            // render the icon from the in-game model so it matches the vanilla ones
            try
            {
                // When rendering throws or gives null, the icon copied from the base prefab stays.
                Sprite icon = RenderManager.Instance.Render(custom.ItemPrefab, RenderManager.IsometricRotation);
                if (icon != null) custom.ItemDrop.m_itemData.m_shared.m_icons = new[] { icon };
            }
            catch (Exception e)
            {
                Logger.LogWarning($"{it.PrefabName}: icon render failed, keeping the base icon ({e.Message})");
            }

            // The item is registered first and then indexed. ItemSettings.Create then binds its
            // config entries.
            ItemManager.Instance.AddItem(custom);
            Created[it.PrefabName] = custom;
            BySharedData[custom.ItemDrop.m_itemData.m_shared] = it;
            ItemSettings.Create(Config, it, custom, Logger);
            Logger.LogInfo($"{it.PrefabName} added (clone of {it.BasePrefab}, vanilla model). Spawn: spawn {it.PrefabName}");
        }

        /// <summary>
        /// The item is built in this order: mesh, material, collider, extra child parts, LOD, icon,
        /// damage, Customize, explicit overrides, and finally registration. A throw at any step
        /// skips the item in AddItems.
        /// </summary>
        private void AddItem(ArsenalItem it)
        {
            // Without a Visual, the item keeps the vanilla model and only gets its own name,
            // recipe and icon.
            if (string.IsNullOrEmpty(it.Visual))
            {
                AddPlainItem(it);
                return;
            }

            // A missing asset throws, and the item is skipped with a logged error.
            GameObject visual = bundle.LoadAsset<GameObject>(it.Visual);
            if (visual == null) throw new Exception($"{it.Visual} not found in the bundle");

            // Here the station defaults to the Forge, not the Workbench as in AddPlainItem.
            var config = new ItemConfig
            {
                Name = "$" + it.Token,
                Description = "$" + it.Token + "_desc",
                CraftingStation = it.Station ?? CraftingStations.Forge,
                MinStationLevel = it.StationLevel,
                Requirements = (it.Requirements ?? new[] { new Req("Wood", 1) })
                    .Select(r => new RequirementConfig(r.Item, r.Amount, r.PerLevel, recover: true)).ToArray(),
            };
            CustomItem custom = new CustomItem(it.PrefabName, it.BasePrefab, config);

            // put our mesh on the clone's own blade mesh, at the same path
            GameObject prefab = custom.ItemPrefab;
            // MeshPath is relative to the prefab root, for example "attach/Krom" for Rimeheart. A
            // path that is not found throws instead of returning null.
            Transform blade = prefab.transform.Find(it.MeshPath) ?? throw new Exception($"{it.MeshPath} not found in {it.BasePrefab}");
            // The node at MeshPath must carry a MeshFilter and a MeshRenderer; when either is
            // missing, the lines below throw.
            MeshFilter baseFilter = blade.GetComponent<MeshFilter>();
            MeshRenderer baseRenderer = blade.GetComponent<MeshRenderer>();

            MeshFilter visualFilter = visual.GetComponent<MeshFilter>();
            // The visual asset's root object must also have a MeshRenderer. Only its material's
            // textures are used.
            Material srcMat = visual.GetComponent<MeshRenderer>().sharedMaterial;

            // keep the vanilla metal's lighting response, put the palette texture on it
            Material mat = new Material(baseRenderer.sharedMaterial) { name = it.PrefabName + "_mat" };
            // Only textures that exist on the source material and are set are copied. Other
            // properties keep the vanilla material's values.
            foreach (string prop in new[] { "_MainTex", "_BumpMap", "_MetallicGlossMap", "_EmissionMap" })
                if (srcMat.HasProperty(prop) && srcMat.GetTexture(prop) != null) mat.SetTexture(prop, srcMat.GetTexture(prop));
            // When an emission map is present, emission is switched on at six times white.
            if (srcMat.GetTexture("_EmissionMap") != null) { mat.SetColor("_EmissionColor", Color.white * 6f); mat.EnableKeyword("_EMISSION"); }

            // swap a MeshCollider for a BoxCollider
            MeshCollider oldCol = blade.GetComponent<MeshCollider>();
            // DestroyImmediate removes the MeshCollider right away instead of at the end of the
            // frame. When the blade has no MeshCollider, no BoxCollider is added here, and the
            // GetComponent below may give null.
            if (oldCol != null) { UnityEngine.Object.DestroyImmediate(oldCol); blade.gameObject.AddComponent<BoxCollider>(); }

            // BladeShape builds the item's mesh from the visual's mesh and gets the blade's
            // BoxCollider. SetWidth then applies the item's BladeWidth.
            it.Shape = new BladeShape(visualFilter.sharedMesh, it.PrefabName + "_mesh", blade.GetComponent<BoxCollider>());
            it.Shape.SetWidth(it.BladeWidth);

            // The clone keeps its own renderer and transform, so only the mesh and the materials
            // change.
            baseFilter.sharedMesh = it.Shape.Mesh;
            baseRenderer.sharedMaterials = new[] { mat };
            // Without KeepMeshPosition, the mesh is moved to its parent's origin. The Surt shield
            // keeps the clone's offset because its model was made at the origin.
            if (!it.KeepMeshPosition) blade.localPosition = Vector3.zero;
            // These values are stored after the position reset but before ApplyRotation and
            // ApplyScale run, so they hold the clone's own rotation and scale.
            it.MeshTransform = blade;
            it.MeshBaseScale = blade.localScale;
            it.MeshBaseRotation = blade.localRotation;

            Logger.LogInfo($"{it.PrefabName}: base mesh '{(baseFilter.sharedMesh != null ? baseFilter.sharedMesh.name : "?")}' bounds {(baseFilter.sharedMesh != null ? baseFilter.sharedMesh.bounds.ToString("F3") : "?")}, ours {visualFilter.sharedMesh.bounds.ToString("F3")}, local pos {blade.localPosition:F3} rot {blade.localRotation.eulerAngles:F1} scale {blade.localScale:F3}");

            it.ApplyRotation();
            it.ApplyScale();

            // the extra parts that are pieces of the model (gems): clones of its meshes, under the blade
            var extras = new List<Renderer>();
            // Only direct children of the visual are read. A child without a MeshFilter is
            // skipped.
            foreach (Transform child in visual.transform)
            {
                MeshFilter childFilter = child.GetComponent<MeshFilter>();
                if (childFilter == null) continue; // Pendulo_pingente and any armature bits

                // A child counts as a pendant when its name contains PendulumChildMarker. A null
                // or empty marker, as on every entry written in Items, means no child is a
                // pendant.
                bool pendant = !string.IsNullOrEmpty(it.PendulumChildMarker) && child.name.Contains(it.PendulumChildMarker);
                if (pendant && !it.ShowPendant) continue;

                // Each piece is created on the blade's layer and takes the blade material.
                // SetParent with false keeps the local position, rotation and scale copied from
                // the visual child.
                var piece = new GameObject(child.name) { layer = blade.gameObject.layer };
                piece.transform.SetParent(blade, false);
                piece.transform.localPosition = child.localPosition;
                piece.transform.localRotation = child.localRotation;
                piece.transform.localScale = child.localScale;
                piece.AddComponent<MeshFilter>().sharedMesh = childFilter.sharedMesh;
                var renderer = piece.AddComponent<MeshRenderer>();
                renderer.sharedMaterials = new[] { mat };
                extras.Add(renderer);
                if (pendant) piece.AddComponent<Pendulo>();
                // Every ChildSetup key contained in the child's name is applied, so one child can
                // match several keys. For example, a child named "Nucleo_core" on the Starcrusher
                // gets the Girar and Pulsar setup.
                if (it.ChildSetup != null) foreach (var kv in it.ChildSetup) if (child.name.Contains(kv.Key)) kv.Value(piece);
            }

            // the extra parts join the first LOD so they are drawn with the blade
            LODGroup lod = prefab.GetComponent<LODGroup>();
            // Only the first LOD gets the extra renderers. Without a LODGroup, or with no extras,
            // nothing changes.
            if (lod != null && extras.Count > 0)
            {
                LOD[] lods = lod.GetLODs();
                if (lods.Length > 0) { lods[0].renderers = lods[0].renderers.Concat(extras).ToArray(); lod.SetLODs(lods); }
            }

            // the HUD icon: rendered from the same prefab the game uses
            try
            {
                Sprite icon = RenderManager.Instance.Render(prefab, RenderManager.IsometricRotation);
                if (icon != null) custom.ItemDrop.m_itemData.m_shared.m_icons = new[] { icon };
            }
            catch (Exception e)
            {
                Logger.LogWarning($"{it.PrefabName}: icon render failed, keeping the base icon ({e.Message})");
            }

            // When DamageMultiplier is not 1, base and per-level damage are scaled before
            // Customize runs. If Damages is also set, for example a multiplier of 1.5 on an item
            // with Damages of 150 slash, the item ends up with the 150 from the override.
            ItemDrop.ItemData.SharedData sh = custom.ItemDrop.m_itemData.m_shared;
            if (!Mathf.Approximately(it.DamageMultiplier, 1f))
            {
                sh.m_damages.Modify(it.DamageMultiplier);
                sh.m_damagesPerLevel.Modify(it.DamageMultiplier);
            }
            // Pulsar goes on the blade node itself, so it affects the main mesh and not the extra
            // pieces.
            if (it.PulseEmission) blade.gameObject.AddComponent<Pulsar>();
            it.Customize?.Invoke(custom, Logger);
            if (it.Damages.HasValue) sh.m_damages = it.Damages.Value;
            if (it.DamagesPerLevel.HasValue) sh.m_damagesPerLevel = it.DamagesPerLevel.Value;
            if (it.BlockArmor.HasValue) sh.m_blockPower = it.BlockArmor.Value;

            // Registration and indexing match AddPlainItem, with the SharedData key taken from the
            // same object changed above.
            ItemManager.Instance.AddItem(custom);
            Created[it.PrefabName] = custom;
            BySharedData[sh] = it;
            ItemSettings.Create(Config, it, custom, Logger);
            Logger.LogInfo($"{it.PrefabName} added (clone of {it.BasePrefab}). Spawn: spawn {it.PrefabName}");
        }
    }
}
