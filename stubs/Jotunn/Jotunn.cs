// Stand-in for Jotunn: cloned and empty prefabs, the prefab cache, custom items (with their recipes),
// pieces and status effects registered into the game when the host raises the registration, the
// translations, and RenderManager (a renderer, not rebuilt: Render gives a blank sprite). Not Jotunn.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }

    /// <summary>
    /// Empty in this stub; Jotunn's Logger provides static logging methods such as LogInfo,
    /// LogWarning and LogError.
    /// </summary>
    public static class Logger { }
}

namespace Jotunn.Utils
{
    /// <summary>
    /// Only the one member in use exists here; Jotunn's CompatibilityLevel and VersionStrictness
    /// enums also define other levels, for example NotEnforced and None.
    /// </summary>
    public enum CompatibilityLevel { EveryoneMustHaveMod }
    public enum VersionStrictness { Minor }
}

namespace Jotunn.Extensions
{
    /// <summary>Jotunn's extension methods; the plug-in imports the namespace and calls none of them.</summary>
    public static class GameObjectExtensions { }
}

/// <summary>Jotunn's network compatibility declaration (read by its version check, which isn't rebuilt).</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class NetworkCompatibilityAttribute : Attribute
{
    public Jotunn.Utils.CompatibilityLevel EnforceModOnClients { get; }
    public Jotunn.Utils.VersionStrictness EnforceSameVersion { get; }
    public NetworkCompatibilityAttribute(Jotunn.Utils.CompatibilityLevel enforceMod, Jotunn.Utils.VersionStrictness enforceVersion)
    {
        EnforceModOnClients = enforceMod; EnforceSameVersion = enforceVersion;
    }
}

namespace Jotunn.Configs
{
    public static class CraftingStations
    {
        public const string Workbench = "piece_workbench";
        public const string Forge = "forge";
        public const string BlackForge = "blackforge";
    }

    public static class PieceTables
    {
        public const string Hammer = "_HammerPieceTable";
    }

    public static class PieceCategories
    {
        public const string Furniture = "Furniture";
    }

    public class RequirementConfig
    {
        public string Item;
        public int Amount;
        public int AmountPerLevel;
        public bool Recover;
        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover;
        }

        internal Piece.Requirement Resolve() => new Piece.Requirement
        {
            m_resItem = ObjectDB.instance.GetItemPrefab(Item)?.GetComponent<ItemDrop>(),
            m_amount = Amount, m_amountPerLevel = AmountPerLevel, m_recover = Recover,
        };

        internal static CraftingStation Station(string name) =>
            string.IsNullOrEmpty(name) ? null : ZNetScene.instance.GetPrefab(name)?.GetComponent<CraftingStation>();
    }

    public class ItemConfig
    {
        public string Name;
        public string Description;
        public string CraftingStation;
        public int MinStationLevel = 1;
        public RequirementConfig[] Requirements = new RequirementConfig[0];
    }

    public class PieceConfig
    {
        public string Name;
        public string Description;
        public string PieceTable;
        public string Category;
        public string CraftingStation;
        public RequirementConfig[] Requirements = new RequirementConfig[0];
    }

    /// <summary>Read by the configuration manager (not part of this stand-in).</summary>
    public class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
    }
}

namespace Jotunn.Entities
{
    public class CustomRecipe
    {
        public Recipe Recipe { get; }
        public CustomRecipe(Recipe recipe) { Recipe = recipe; }
    }

    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        /// <summary>Made when the items are registered into ObjectDB.</summary>
        public CustomRecipe Recipe { get; set; }
        internal readonly ItemConfig Config;

        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            Config = itemConfig;
            ItemPrefab = Managers.PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            ItemDrop = ItemPrefab != null ? ItemPrefab.GetComponent<ItemDrop>() : null;
            if (ItemDrop == null) return;
            ItemDrop.m_itemData.m_shared.m_name = itemConfig.Name ?? ItemDrop.m_itemData.m_shared.m_name;
            ItemDrop.m_itemData.m_shared.m_description = itemConfig.Description ?? ItemDrop.m_itemData.m_shared.m_description;
        }
    }

    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        internal readonly PieceConfig Config;

        public CustomPiece(string name, string basePrefabName, PieceConfig pieceConfig)
        {
            Config = pieceConfig;
            PiecePrefab = Managers.PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            Piece = PiecePrefab != null ? PiecePrefab.GetComponent<Piece>() : null;
            if (Piece == null) return;
            Piece.m_name = pieceConfig.Name ?? Piece.m_name;
            Piece.m_description = pieceConfig.Description ?? Piece.m_description;
            // Only names of the game's own Piece.PieceCategory values take effect in this stub,
            // and any other category is silently ignored; Jotunn instead creates a custom build
            // category for a name it doesn't know.
            if (Enum.TryParse(pieceConfig.Category, out Piece.PieceCategory category)) Piece.m_category = category;
        }
    }

    public class CustomStatusEffect
    {
        public StatusEffect StatusEffect { get; }
        /// <summary>
        /// fixReference is ignored in this stub; in Jotunn, passing true has the mock references
        /// inside the status effect replaced by the game's real objects once those are loaded.
        /// </summary>
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference) { StatusEffect = statusEffect; }
    }

    public class CustomLocalization
    {
        public void AddTranslation(string language, Dictionary<string, string> tokens) => Localization.AddWords(language, tokens);
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;

        private GameObject container;
        internal readonly List<GameObject> Prefabs = new List<GameObject>();

        /// <summary>Jotunn's prefabs sit under an inactive holder, so none of them runs.</summary>
        internal Transform Container
        {
            get
            {
                if (container == null) { container = new GameObject("JotunnPrefabs"); container.SetActive(false); }
                return container.transform;
            }
        }

        public GameObject CreateClonedPrefab(string name, string baseName) =>
            Cache.GetPrefab(typeof(GameObject), baseName) is GameObject original ? CreateClonedPrefab(name, original) : null;

        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            GameObject clone = Object.Instantiate(prefab, Container);
            clone.name = name;
            return clone;
        }

        public GameObject CreateEmptyPrefab(string name, bool addZNetView = true)
        {
            GameObject prefab = Blank.Model(name, Container);
            prefab.AddComponent<BoxCollider>();
            if (addZNetView) prefab.AddComponent<ZNetView>();
            return prefab;
        }

        public void AddPrefab(GameObject prefab)
        {
            if (prefab == null || Prefabs.Contains(prefab)) return;
            Prefabs.Add(prefab);
            ZNetScene.instance?.AddPrefab(prefab);
        }

        public GameObject GetPrefab(string name) =>
            Prefabs.FirstOrDefault(p => p != null && p.name == name) ?? Cache.GetPrefab(typeof(GameObject), name) as GameObject;

        internal static void VanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        /// <summary>Objects already loaded (the game's prefabs and status effects), by type and name.</summary>
        public static class Cache
        {
            public static Object GetPrefab(Type type, string name)
            {
                if (typeof(StatusEffect).IsAssignableFrom(type))
                    return ObjectDB.instance?.m_StatusEffects.FirstOrDefault(se => se != null && se.name == name && type.IsInstanceOfType(se));
                IEnumerable<GameObject> loaded = (ZNetScene.instance?.m_prefabs ?? new List<GameObject>())
                    .Concat(ObjectDB.instance?.m_items ?? new List<GameObject>()).Concat(Instance.Prefabs)
                    .Concat(Instance.container != null ? Instance.Container.Cast<Transform>().Select(t => t.gameObject) : new GameObject[0]); // clones not added are loaded too
                GameObject go = loaded.FirstOrDefault(p => p != null && p.name == name);
                if (go == null || type == typeof(GameObject)) return go;
                return go.GetComponent(type);
            }
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();
        public static event Action OnItemsRegistered;

        public readonly List<CustomItem> Items = new List<CustomItem>();
        internal readonly List<CustomStatusEffect> StatusEffects = new List<CustomStatusEffect>();

        public bool AddItem(CustomItem item)
        {
            if (item?.ItemPrefab == null || Items.Contains(item)) return false;
            Items.Add(item);
            return true;
        }

        public bool AddStatusEffect(CustomStatusEffect statusEffect)
        {
            StatusEffects.Add(statusEffect);
            return true;
        }

        /// <summary>Status effects, then the items' prefabs, then their recipes (names resolved), then the event.</summary>
        internal void Register()
        {
            ObjectDB db = ObjectDB.instance;
            foreach (CustomStatusEffect se in StatusEffects) if (!db.m_StatusEffects.Contains(se.StatusEffect)) db.m_StatusEffects.Add(se.StatusEffect);
            foreach (CustomItem item in Items)
            {
                ZNetScene.instance.AddPrefab(item.ItemPrefab);
                db.m_items.Add(item.ItemPrefab);
                item.ItemDrop.m_itemData.m_dropPrefab = item.ItemPrefab;
            }
            foreach (CustomItem item in Items)
            {
                Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.name = "Recipe_" + item.ItemPrefab.name;
                recipe.m_item = item.ItemDrop;
                recipe.m_craftingStation = RequirementConfig.Station(item.Config.CraftingStation);
                recipe.m_minStationLevel = item.Config.MinStationLevel;
                recipe.m_resources = item.Config.Requirements.Select(r => r.Resolve()).Where(r => r.m_resItem != null).ToArray();
                item.Recipe = new CustomRecipe(recipe);
                db.m_recipes.Add(recipe);
            }
            OnItemsRegistered?.Invoke();
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();
        public static event Action OnPiecesRegistered;
        internal readonly List<CustomPiece> Pieces = new List<CustomPiece>();

        public bool AddPiece(CustomPiece piece)
        {
            if (piece?.PiecePrefab == null) return false;
            Pieces.Add(piece);
            return true;
        }

        /// <summary>Each piece into ZNetScene and its piece table, its station and costs resolved, then the event.</summary>
        internal void Register()
        {
            foreach (CustomPiece piece in Pieces)
            {
                ZNetScene.instance.AddPrefab(piece.PiecePrefab);
                piece.Piece.m_craftingStation = RequirementConfig.Station(piece.Config.CraftingStation);
                piece.Piece.m_resources = piece.Config.Requirements.Select(r => r.Resolve()).Where(r => r.m_resItem != null).ToArray();
                PieceTable table = ObjectDB.instance.m_items.Select(i => i.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces)
                    .FirstOrDefault(t => t != null && t.name == piece.Config.PieceTable);
                table?.m_pieces.Add(piece.PiecePrefab);
            }
            OnPiecesRegistered?.Invoke();
        }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        private readonly CustomLocalization localization = new CustomLocalization();
        public CustomLocalization GetLocalization() => localization;
    }

    /// <summary>Jotunn's icon renderer: a renderer isn't rebuilt here, so Render gives a blank sprite.</summary>
    public class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();
        public static readonly Quaternion IsometricRotation = Quaternion.Euler(23f, 51f, 25.8f);
        public Sprite Render(GameObject target, Quaternion rotation) => new Sprite { name = target.name + "_icon" };
    }
}
