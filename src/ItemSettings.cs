/*
 * Binds a per-item set of admin-only config entries for the recipe, the model, the stats and each
 * damage type. Every entry runs its apply action once when bound and again on each change. Create
 * binds the recipe, then the stats, then the item's own effect hook, and adds the instance to All.
 * ApplyRecipe rebuilds the recipe's requirements from the cost strings and records an
 * UpgradeAmounts for each in Upgrades. UpgradeCostPatch then reads that table to replace the
 * amounts for upgrades above level 1. TooltipPatch appends an item's effect description to its
 * tooltip.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;

namespace Runeforged
{
    // One item with settings of its own, bound in the .cfg under a section named
    // after the item's English name. Every value is applied once when it is
    // bound and again whenever it changes.
    internal class ItemSettings
    {
        /// <summary>
        /// Holds every instance Create has built, in creation order; ApplyAllRecipes walks this
        /// list.
        /// </summary>
        internal static readonly List<ItemSettings> All = new List<ItemSettings>();

        // Upgrade cost tables per recipe requirement, read by UpgradeCostPatch.
        internal static readonly Dictionary<Piece.Requirement, UpgradeAmounts> Upgrades = new Dictionary<Piece.Requirement, UpgradeAmounts>();

        /// <summary>
        /// Only real stations are listed. Inventory, Custom and Disabled have no prefab here, so
        /// ApplyRecipe handles them before it indexes this map.
        /// </summary>
        private static readonly Dictionary<CraftingTable, string> StationPrefabs = new Dictionary<CraftingTable, string>
        {
            { CraftingTable.Workbench, "piece_workbench" },
            { CraftingTable.Forge, "forge" },
            { CraftingTable.BlackForge, "blackforge" },
            { CraftingTable.Cauldron, "piece_cauldron" },
            { CraftingTable.ArtisanTable, "piece_artisanstation" },
            { CraftingTable.StoneCutter, "piece_stonecutter" },
            { CraftingTable.MageTable, "piece_magetable" }
        };

        internal readonly ArsenalItem Item;
        internal readonly CustomItem Custom;
        /// <summary>
        /// Section name is the English name with apostrophes removed, so an item named "Odin's Axe"
        /// lands in section "Odins Axe".
        /// </summary>
        internal readonly string Section;

        private readonly ConfigFile config;
        private readonly ManualLogSource log;
        /// <summary>
        /// The five recipe entries are kept as fields because ApplyRecipe reads all of them
        /// together whenever any one of them changes.
        /// </summary>
        private ConfigEntry<CraftingTable> station;
        private ConfigEntry<string> customStation;
        private ConfigEntry<int> stationLevel;
        private ConfigEntry<string> craftCosts;
        private ConfigEntry<string> upgradeCosts;

        private ItemSettings(ConfigFile config, ArsenalItem item, CustomItem custom, ManualLogSource log)
        {
            this.config = config;
            this.log = log;
            Item = item;
            Custom = custom;
            Section = item.NameEN.Replace("'", "");
        }

        internal static ItemSettings Create(ConfigFile config, ArsenalItem item, CustomItem custom, ManualLogSource log)
        {
            ItemSettings settings = new ItemSettings(config, item, custom, log);
            settings.BindRecipe();
            settings.BindStats();
            // The optional effects hook gets this instance, so it can bind its own keys through
            // Bind under the same section.
            item.BindEffects?.Invoke(settings);
            All.Add(settings);
            return settings;
        }

        /// <summary>
        /// Resolved through Custom each time it is read, so the apply lambdas always write to the
        /// item's current shared data.
        /// </summary>
        private ItemDrop.ItemData.SharedData Shared => Custom.ItemDrop.m_itemData.m_shared;

        // Every setting is admin only.
        internal ConfigEntry<T> Bind<T>(string key, T defaultValue, string description, Action<T> apply, AcceptableValueBase acceptable = null)
        {
            ConfigEntry<T> entry = config.Bind(Section, key, defaultValue, new ConfigDescription(
                description, acceptable, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // The apply action is wrapped so a throwing apply is logged with its section and key
            // instead of escaping from the bind or from the SettingChanged event.
            Action run = () =>
            {
                try
                {
                    apply(entry.Value);
                }
                catch (Exception ex)
                {
                    log.LogError("[" + Section + "] " + key + ": " + ex.Message);
                }
            };
            // The first run uses the loaded value, from the file or the default, so binding alone
            // is enough to apply the setting.
            run();
            entry.SettingChanged += (_, __) => run();
            return entry;
        }

        // ---------------------------------------------------------------------
        // Recipe

        private void BindRecipe()
        {
            string item = Item.NameEN;
            // When nothing matches, FirstOrDefault yields the enum's default value, which the next
            // lines overwrite. For example, "forge" gives Forge, an empty station gives Inventory,
            // an unknown prefab gives Custom, and Hidden forces Disabled whatever the station is.
            CraftingTable currentStation = StationPrefabs.FirstOrDefault(p => p.Value == Item.Station).Key;
            if (string.IsNullOrEmpty(Item.Station)) currentStation = CraftingTable.Inventory;
            else if (!StationPrefabs.ContainsValue(Item.Station)) currentStation = CraftingTable.Custom;
            if (Item.Hidden) currentStation = CraftingTable.Disabled;

            string craft = "";
            string upgrade = "";
            if (!Item.CopyBaseRecipe && Item.Requirements != null)
            {
                // Builds the default strings from the item's requirements. Iron with amount 10 and
                // per-level 5, plus Wood with amount 0 and per-level 2, gives craft "Iron:10" and
                // upgrade "Iron:5,Wood:2". With CopyBaseRecipe both stay empty, so the base recipe
                // gets copied.
                craft = string.Join(",", Item.Requirements.Where(r => r.Amount > 0).Select(r => $"{r.Item}:{r.Amount}"));
                upgrade = string.Join(",", Item.Requirements.Where(r => r.PerLevel > 0).Select(r => $"{r.Item}:{r.PerLevel}"));
            }

            string note = Item.CopyBaseRecipe
                ? " Leave empty to use exactly the " + Item.BasePrefab + " recipe."
                : "";

            // Binding runs every apply once; ready keeps the recipe from being
            // applied before all of its entries exist.
            bool ready = false;
            Action reapply = () =>
            {
                // Without the item database there is nothing to resolve names against, so the
                // apply waits for ApplyAllRecipes.
                if (ready && ObjectDB.instance != null) ApplyRecipe();
            };

            station = Bind<CraftingTable>("Crafting Station", currentStation,
                "Crafting station where " + item + " is made. Disabled = can't be crafted, Inventory = no station.",
                _ => reapply(), null);
            customStation = Bind("Custom Crafting Station", currentStation == CraftingTable.Custom ? Item.Station : "",
                "Prefab name of the station when Crafting Station = Custom.", _ => reapply(), null);
            // Math.Max keeps the default at level 1 or above, which is the lower end of the
            // allowed range.
            stationLevel = Bind("Crafting Station Level", Math.Max(1, Item.StationLevel),
                "Station level required to craft " + item + ". Each upgrade needs one level more.",
                _ => reapply(), new AcceptableValueRange<int>(1, 10));
            craftCosts = Bind("Crafting Costs", craft,
                "Item costs to craft " + item + ": Item:amount,Item:amount." + note, _ => reapply(), null);
            upgradeCosts = Bind("Upgrading Costs", upgrade,
                "Item costs to upgrade " + item + ": Item:amount (every upgrade) or Item:amount:level (only that level)." + note,
                _ => reapply(), null);
            ready = true;
            // A single apply, made once all five entries exist.
            reapply();
        }

        internal static void ApplyAllRecipes()
        {
            foreach (ItemSettings settings in All) settings.ApplyRecipe();
        }

        private void ApplyRecipe()
        {
            // Items without a recipe have nothing to rewrite.
            Recipe recipe = Custom.Recipe?.Recipe;
            if (recipe == null || ObjectDB.instance == null) { return; }

            // Disabled only switches the recipe off. The level and resources below are still
            // rewritten.
            recipe.m_enabled = station.Value != CraftingTable.Disabled;
            if (station.Value == CraftingTable.Inventory)
            {
                recipe.m_craftingStation = null;
            }
            else if (station.Value != CraftingTable.Disabled)
            {
                string prefab = station.Value == CraftingTable.Custom ? customStation.Value : StationPrefabs[station.Value];
                CraftingStation resolved = ResolveStation(prefab);
                // If the station can't be found, the recipe keeps whatever station it had before.
                if (resolved != null) recipe.m_craftingStation = resolved;
                else log.LogWarning("[" + Section + "] crafting station '" + prefab + "' not found");
            }
            recipe.m_repairStation = null;
            recipe.m_minStationLevel = stationLevel.Value;

            // The removal happens before either branch. Requirements copied from the base recipe
            // therefore get no entry, and their upgrade amounts come from the game's own
            // calculation.
            foreach (Piece.Requirement req in recipe.m_resources ?? new Piece.Requirement[0]) Upgrades.Remove(req);
            // The base recipe is copied only when both strings are blank. If only one string has
            // text, the blank one means no crafting costs, or no upgrade costs.
            if (Item.CopyBaseRecipe && string.IsNullOrWhiteSpace(craftCosts.Value) && string.IsNullOrWhiteSpace(upgradeCosts.Value))
            {
                CopyBaseResources(recipe);
                return;
            }

            // Keeps first-appearance order: items from the crafting costs come first, then items
            // that appear only in the upgrade costs.
            List<string> names = new List<string>();
            Dictionary<string, int> craft = new Dictionary<string, int>();
            Dictionary<string, UpgradeAmounts> byItem = new Dictionary<string, UpgradeAmounts>();
            foreach (string[] part in Parse(craftCosts.Value))
            {
                if (!names.Contains(part[0])) names.Add(part[0]);
                // Repeated items add up: "Iron:10,Iron:5" gives a crafting cost of 15.
                craft[part[0]] = (craft.TryGetValue(part[0], out int amount) ? amount : 0) + ToInt(part[1]);
            }
            foreach (string[] part in Parse(upgradeCosts.Value))
            {
                if (!names.Contains(part[0])) names.Add(part[0]);
                if (!byItem.TryGetValue(part[0], out UpgradeAmounts costs)) byItem[part[0]] = costs = new UpgradeAmounts();
                // "Bronze:5:3" sets the cost of level 3 to 5, and "Bronze:5" sets the cost of
                // every upgrade to 5. For the same item and level, a later part overwrites an
                // earlier one.
                if (part.Length >= 3) costs.PerLevel[ToInt(part[2])] = ToInt(part[1]);
                else costs.Every = ToInt(part[1]);
            }

            List<Piece.Requirement> resources = new List<Piece.Requirement>();
            foreach (string name in names)
            {
                ItemDrop drop = ResolveItem(name);
                // An unresolved name is dropped from the requirements and from Upgrades.
                if (drop == null) { log.LogWarning("[" + Section + "] recipe item '" + name + "' not found, skipped"); continue; }
                byItem.TryGetValue(name, out UpgradeAmounts costs);
                Piece.Requirement req = new Piece.Requirement
                {
                    m_resItem = drop,
                    m_amount = craft.TryGetValue(name, out int amt) ? amt : 0,
                    m_amountPerLevel = costs != null ? costs.Every : 0,
                    m_recover = true
                };
                resources.Add(req);
                // Every resolved requirement gets an entry, even an empty one. An item that
                // appears only in the crafting costs therefore costs 0 for each upgrade.
                Upgrades[req] = costs ?? new UpgradeAmounts();
            }
            recipe.m_resources = resources.ToArray();
        }

        private void CopyBaseResources(Recipe ours)
        {
            // The base recipe is found by the prefab name of the item it crafts. If none is found,
            // the recipe's requirements stay as they were.
            Recipe original = ObjectDB.instance.m_recipes.FirstOrDefault(r => r && r.m_item && r.m_item.name == Item.BasePrefab);
            if (original == null) return;
            // Fresh requirement objects, so the base recipe's own ones are never shared.
            ours.m_resources = original.m_resources.Select(req => new Piece.Requirement
            {
                m_resItem = req.m_resItem,
                m_amount = req.m_amount,
                m_extraAmountOnlyOneIngredient = req.m_extraAmountOnlyOneIngredient,
                m_amountPerLevel = req.m_amountPerLevel,
                m_upgraderResource = req.m_upgraderResource,
                m_recover = req.m_recover
            }).ToArray();
        }

        // "Iron:10, Bronze:5:3" -> [ [Iron,10], [Bronze,5,3] ]
        private static IEnumerable<string[]> Parse(string costs)
        {
            // An empty or whitespace string yields no parts.
            if (string.IsNullOrWhiteSpace(costs)) yield break;
            foreach (string part in costs.Split(','))
            {
                string[] fields = part.Trim().Split(':').Select(x => x.Trim()).ToArray();
                // Parts without both a name and an amount are ignored, such as "Iron" or ":5".
                // Fields after the third are never read.
                if (fields.Length >= 2 && fields[0].Length > 0) yield return fields;
            }
        }

        private static int ToInt(string s)
        {
            // Text that isn't a number counts as 0, and negative numbers are raised to 0: "abc"
            // gives 0 and "-3" gives 0.
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? Math.Max(0, value) : 0;
        }

        /// <summary>
        /// Tries the game's item database first, then this mod's own created items, then Jotunn's
        /// prefab cache. It returns null if all three miss.
        /// </summary>
        private static ItemDrop ResolveItem(string name)
        {
            UnityEngine.GameObject prefab = ObjectDB.instance?.GetItemPrefab(name);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop != null) return drop;
            if (RuneforgedPlugin.Created.TryGetValue(name, out CustomItem ours)) return ours.ItemDrop;
            return PrefabManager.Cache.GetPrefab(typeof(ItemDrop), name) as ItemDrop;
        }

        private static CraftingStation ResolveStation(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return null;
            // Tries Jotunn's prefab cache first, then the scene's prefab list. It returns null for
            // an empty name or when both miss.
            if (PrefabManager.Cache.GetPrefab(typeof(CraftingStation), prefab) is CraftingStation cached) return cached;
            return ZNetScene.instance?.GetPrefab(prefab)?.GetComponent<CraftingStation>();
        }

        // ---------------------------------------------------------------------
        // Stats (ItemData fields)

        private void BindStats()
        {
            // Defaults are read from the current shared data, so values from the file override the
            // item's built-in stats.
            ItemDrop.ItemData.SharedData shared = Shared;
            string item = Item.NameEN;

            // The model entries are bound only for items that have a mesh transform to scale and
            // rotate.
            if (Item.MeshTransform != null)
            {
                Bind("Model Size", Item.VisualScale, "Size of the whole " + item + " model (1 = as modelled).",
                    v => { Item.VisualScale = v; Item.ApplyScale(); },
                    new AcceptableValueRange<float>(0.3f, 3f));
                Bind("Turn Model Around", Item.TurnAround, "Turn " + item + " back to front (for a shield that shows its back).",
                    v => { Item.TurnAround = v; Item.ApplyRotation(); }, null);
                Bind("Model Rotation X", Item.ModelRotation.x, "Tilts " + item + " forward/back (degrees).",
                    v => { Item.ModelRotation.x = v; Item.ApplyRotation(); }, new AcceptableValueRange<float>(-180f, 180f));
                Bind("Model Rotation Y", Item.ModelRotation.y, "Turns " + item + " around its long axis (degrees).",
                    v => { Item.ModelRotation.y = v; Item.ApplyRotation(); }, new AcceptableValueRange<float>(-180f, 180f));
                Bind("Model Rotation Z", Item.ModelRotation.z, "Rolls " + item + " in its own plane, like a clock hand (degrees).",
                    v => { Item.ModelRotation.z = v; Item.ApplyRotation(); }, new AcceptableValueRange<float>(-180f, 180f));
                Bind("Mirror Model", Item.Mirror, "Mirror " + item + " left/right (for a blade that should face the other side of the swing).",
                    v => { Item.Mirror = v; Item.ApplyScale(); }, null);
            }

            // The blade width entry is bound only for items that have a reshapable shape.
            if (Item.Shape != null)
                Bind("Blade Width", Item.BladeWidth, "Width of the blade of " + item + " only (1 = as modelled). The hilt, guard and amulet keep their shape.",
                    // The skinned copies in the fists are rebuilt from their reshaped blades.
                    v => { Item.Shape.SetWidth(v); DaggerEffects.RebuildSkinned(); GauntletEffects.RebuildSkinned(); }, new AcceptableValueRange<float>(0.5f, 3f));

            Bind("Max Upgrade Level", shared.m_maxQuality, "Highest upgrade level of " + item + ".", v => Shared.m_maxQuality = v, new AcceptableValueRange<int>(1, 10));
            Bind("Uses Durability", shared.m_useDurability, "false = " + item + " never wears out.", v => Shared.m_useDurability = v, null);
            Bind("Durability", shared.m_maxDurability, "Durability of " + item + ".", v => Shared.m_maxDurability = v, null);
            Bind("Durability Per Level", shared.m_durabilityPerLevel, "Extra durability per upgrade level of " + item + ".", v => Shared.m_durabilityPerLevel = v, null);
            Bind("Movement Speed Modifier", shared.m_movementModifier, "Movement speed modifier while holding " + item + " (-0.05 = 5% slower).", v => Shared.m_movementModifier = v, null);
            Bind("Block Armor", shared.m_blockPower, "Block armor of " + item + ".", v => Shared.m_blockPower = v, null);
            Bind("Block Armor Per Level", shared.m_blockPowerPerLevel, "Extra block armor per upgrade level of " + item + ".", v => Shared.m_blockPowerPerLevel = v, null);
            Bind("Block Force", shared.m_deflectionForce, "Block force (knockback on block) of " + item + ".", v => Shared.m_deflectionForce = v, null);
            Bind("Parry Bonus", shared.m_timedBlockBonus, "Parry bonus of " + item + ".", v => Shared.m_timedBlockBonus = v, null);
            Bind("Attack Stamina", shared.m_attack.m_attackStamina, "Stamina used by the primary attack of " + item + ".", v => Shared.m_attack.m_attackStamina = v, null);
            Bind("Secondary Attack Stamina", shared.m_secondaryAttack.m_attackStamina, "Stamina used by the secondary attack of " + item + ".", v => Shared.m_secondaryAttack.m_attackStamina = v, null);

            // Each damage type gets two entries, base and per level, which makes 22 entries for
            // the 11 fields.
            foreach (DamageField field in DamageFields)
            {
                Bind(field.Name + " Damage", field.Get(shared.m_damages), field.Name + " damage dealt by " + item + ".",
                    v => Shared.m_damages = field.Set(Shared.m_damages, v), null);
                Bind(field.Name + " Damage Per Level", field.Get(shared.m_damagesPerLevel), field.Name + " damage added per upgrade level of " + item + ".",
                    v => Shared.m_damagesPerLevel = field.Set(Shared.m_damagesPerLevel, v), null);
            }
        }

        /// <summary>
        /// Pairs a damage type's display name with a getter and a setter, so one loop can bind
        /// every type.
        /// </summary>
        private sealed class DamageField
        {
            public string Name;
            public Func<HitData.DamageTypes, float> Get;
            public Func<HitData.DamageTypes, float, HitData.DamageTypes> Set;
        }

        private static readonly DamageField[] DamageFields =
        {
            new DamageField { Name = "True", Get = d => d.m_damage, Set = (d, v) => { d.m_damage = v; return d; } },
            new DamageField { Name = "Slash", Get = d => d.m_slash, Set = (d, v) => { d.m_slash = v; return d; } },
            new DamageField { Name = "Pierce", Get = d => d.m_pierce, Set = (d, v) => { d.m_pierce = v; return d; } },
            new DamageField { Name = "Blunt", Get = d => d.m_blunt, Set = (d, v) => { d.m_blunt = v; return d; } },
            new DamageField { Name = "Chop", Get = d => d.m_chop, Set = (d, v) => { d.m_chop = v; return d; } },
            new DamageField { Name = "Pickaxe", Get = d => d.m_pickaxe, Set = (d, v) => { d.m_pickaxe = v; return d; } },
            new DamageField { Name = "Fire", Get = d => d.m_fire, Set = (d, v) => { d.m_fire = v; return d; } },
            new DamageField { Name = "Frost", Get = d => d.m_frost, Set = (d, v) => { d.m_frost = v; return d; } },
            new DamageField { Name = "Lightning", Get = d => d.m_lightning, Set = (d, v) => { d.m_lightning = v; return d; } },
            new DamageField { Name = "Poison", Get = d => d.m_poison, Set = (d, v) => { d.m_poison = v; return d; } },
            new DamageField { Name = "Spirit", Get = d => d.m_spirit, Set = (d, v) => { d.m_spirit = v; return d; } }
        };
    }

    /// <summary>
    /// Every is the fallback upgrade cost. PerLevel maps a quality level to the cost at that level
    /// only.
    /// </summary>
    internal class UpgradeAmounts
    {
        public int Every;
        public readonly Dictionary<int, int> PerLevel = new Dictionary<int, int>();
    }

    // Upgrades past level 1 cost what the item's table says: the amount set for
    // that level if there is one, otherwise the amount for every upgrade.
    [HarmonyLib.HarmonyPatch(typeof(Piece.Requirement), "GetAmount")]
    internal static class UpgradeCostPatch
    {
        /// <summary>
        /// Level 1 is the crafting cost and is left unchanged. For a requirement in the table with
        /// Every 5 and PerLevel {3: 20}, level 2 costs 5 and level 3 costs 20. Requirements not in
        /// the table keep the game's result.
        /// </summary>
        private static void Postfix(Piece.Requirement __instance, int qualityLevel, ref int __result)
        {
            if (qualityLevel <= 1 || !ItemSettings.Upgrades.TryGetValue(__instance, out UpgradeAmounts costs)) return;
            __result = costs.PerLevel.TryGetValue(qualityLevel, out int amount) ? amount : costs.Every;
        }
    }

    // Adds the description of an item's effects to its tooltip, in Portuguese
    // when the game runs in Portuguese.
    [HarmonyLib.HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    internal static class TooltipPatch
    {
        private static void Postfix(ItemDrop.ItemData item, bool appending, ref string __result)
        {
            // Skipped for appended tooltip parts and for items whose shared data isn't mapped to
            // one of this mod's items.
            if (appending || item?.m_shared == null || !RuneforgedPlugin.BySharedData.TryGetValue(item.m_shared, out ArsenalItem arsenalItem)) return;
            if (arsenalItem.DescribeEffects == null) return;
            string text = arsenalItem.DescribeEffects(IsPortuguese());
            // Text is appended after a blank line, and only when there is some.
            if (!string.IsNullOrEmpty(text)) __result += "\n\n" + text;
        }

        private static bool IsPortuguese()
        {
            // Reads the saved language preference, with English as the fallback. Any language name
            // starting with "Portuguese", in any case, counts as Portuguese.
            return UnityEngine.PlayerPrefs.GetString("language", "English").StartsWith("Portuguese", StringComparison.OrdinalIgnoreCase);
        }
    }
}
