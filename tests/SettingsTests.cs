/*
 * Checks that each per-item config entry changes the live game: recipes, stations and costs, item
 * stats, the blade model and mesh, reloads after the .cfg is edited, and tooltips. Entries are
 * reached through World.Setting by item section and key. Most tests change them only inside With,
 * which applies new values, runs assertions and then restores the old ones even when an assertion
 * throws. Many tests then check the restored state to prove each change undoes itself. Every class
 * is in the "game" collection, so xunit runs them one at a time against the same world.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx.Configuration;
using Runeforged;
using UnityEngine;
using Xunit;

[Collection("game")]
public class SettingsTests
{
    /// <summary>
    /// First throws when no recipe makes the named item, so a missing recipe fails the test at
    /// once.
    /// </summary>
    static Recipe Recipe(string item) => ObjectDB.instance.m_recipes.First(r => r.m_item.name == item);
    /// <summary>
    /// Single also fails when the item appears twice, which is how the cost tests show that
    /// repeated entries were merged into one requirement.
    /// </summary>
    static Piece.Requirement Req(Recipe recipe, string item) => recipe.m_resources.Single(r => r.m_resItem.name == item);
    static ConfigEntry<T> Rime<T>(string key) => World.Setting<T>("Rimeheart", key);

    /// <summary>Sets each entry, runs the body, then sets every entry back.</summary>
    static void With(Action body, params (ConfigEntryBase entry, object value)[] changes)
    {
        // The old values are all read before any is set, so the finally block has every original
        // value even if a later assignment throws.
        object[] old = changes.Select(c => c.entry.BoxedValue).ToArray();
        try
        {
            foreach (var c in changes) c.entry.BoxedValue = c.value;
            body();
        }
        finally
        {
            // Entries are restored in reverse, undoing the changes as a stack; because every old
            // value was read up front, an entry listed twice still ends on its value from before
            // With.
            for (int i = changes.Length - 1; i >= 0; i--) changes[i].entry.BoxedValue = old[i];
        }
    }

    [Fact]
    public void RimeheartsRecipeFollowsItsSettings()
    {
        Recipe recipe = Recipe("Rimeheart");
        Assert.Equal(("blackforge", 3), (recipe.m_craftingStation.name, recipe.m_minStationLevel));
        // Each string is "name, amount to craft, amount per upgrade": FlametalNew takes 20 to
        // craft and 10 for each upgrade, and the trophy takes 1 to craft and none to upgrade.
        Assert.Equal(new[] { "FlametalNew 20 10", "GemstoneBlue 1 0", "MorgenSinew 3 1", "TrophyFallenValkyrie 1 0" },
            recipe.m_resources.Select(r => $"{r.m_resItem.name} {r.GetAmount(1)} {r.GetAmount(2)}"));

        With(() =>
        {
            Assert.Same(ZNetScene.instance.GetPrefab("forge").GetComponent<CraftingStation>(), recipe.m_craftingStation);
            Assert.Equal(5, recipe.m_minStationLevel);
            // The crafting and upgrading costs for Iron become one requirement: 7 at quality 1 and
            // 2 for the upgrade to level 3.
            Assert.Equal(new[] { "Iron 7 2" }, recipe.m_resources.Select(r => $"{r.m_resItem.name} {r.GetAmount(1)} {r.GetAmount(3)}"));
        }, (Rime<CraftingTable>("Crafting Station"), CraftingTable.Forge), (Rime<int>("Crafting Station Level"), 5),
           (Rime<string>("Crafting Costs"), "Iron:7"), (Rime<string>("Upgrading Costs"), "Iron:2"));
        // After restoring, the station, level 3 and all four default resources are back.
        Assert.Equal(("blackforge", 3, 4), (recipe.m_craftingStation.name, recipe.m_minStationLevel, recipe.m_resources.Length));
    }

    [Fact]
    public void DisabledSwitchesOffInventoryNeedsNoStationCustomIsResolved()
    {
        Recipe recipe = Recipe("Rimeheart");
        var station = Rime<CraftingTable>("Crafting Station");
        var custom = Rime<string>("Custom Crafting Station");
        // Disabled switches the recipe off, and restoring the entry switches it back on.
        With(() => Assert.False(recipe.m_enabled), (station, CraftingTable.Disabled));
        Assert.True(recipe.m_enabled);
        // Inventory removes the station, so the recipe needs none.
        With(() => Assert.Null(recipe.m_craftingStation), (station, CraftingTable.Inventory));
        // Custom looks up the station by the name in the "Custom Crafting Station" entry.
        With(() => Assert.Equal("piece_workbench", recipe.m_craftingStation.name), (station, CraftingTable.Custom), (custom, "piece_workbench"));
        // an unknown station is reported and leaves the recipe's station as it was
        With(() =>
        {
            Assert.Contains("[Rimeheart] crafting station 'nowhere' not found", World.Log);
            Assert.Equal("blackforge", recipe.m_craftingStation.name);
        }, (station, CraftingTable.Custom), (custom, "nowhere"));
    }

    [Fact]
    public void CostsAreSummedUnknownItemsSkippedUpgradesSetPerLevel()
    {
        Recipe recipe = Recipe("Rimeheart");
        With(() =>
        {
            // Requirements keep the order in which items first appear, and the unknown NoSuchOre
            // is dropped from both lists.
            Assert.Equal(new[] { "Iron", "Eitr" }, recipe.m_resources.Select(r => r.m_resItem.name));
            Assert.Contains("[Rimeheart] recipe item 'NoSuchOre' not found, skipped", World.Log);
            Piece.Requirement iron = Req(recipe, "Iron"), eitr = Req(recipe, "Eitr");
            // Crafting costs add up: 5 + 3 = 8 at level 1. "Iron:2" has no level, so it applies to
            // every upgrade. "Iron:9:3" replaces it at level 3, giving 2, 9, 2 for levels 2 to 4.
            Assert.Equal(new[] { 8, 2, 9, 2 }, new[] { 1, 2, 3, 4 }.Select(iron.GetAmount));
            // Eitr has no crafting cost, so level 1 is 0. "Eitr:4:2" applies only to level 2, so
            // level 3 is 0.
            Assert.Equal(new[] { 0, 4, 0 }, new[] { 1, 2, 3 }.Select(eitr.GetAmount));
        }, (Rime<string>("Crafting Costs"), "Iron:5, Iron:3, NoSuchOre:2"),
           (Rime<string>("Upgrading Costs"), "Iron:2,Iron:9:3,Eitr:4:2,NoSuchOre:1"));
    }

    [Fact]
    public void HiddenItemsDefaultToDisabledAndBloodheartIICostsABloodheart()
    {
        // These items start with their crafting station set to Disabled.
        foreach (string item in new[] { "Eternal Hoe", "Eternal Cultivator", "Eternal Scythe", "Golden Hammer", "Chest Seal" })
            Assert.Equal(CraftingTable.Disabled, World.Setting<CraftingTable>(item, "Crafting Station").DefaultValue);
        Assert.False(Recipe("RF_EternalHoe").m_enabled);
        // Upgrading to the second Bloodheart takes one of the first.
        Assert.Equal(1, Req(Recipe("Bloodheart2"), "Bloodheart1").GetAmount(1));
    }

    [Fact]
    public void StatsAndDamageReachTheLiveItemClampedToTheirRange()
    {
        // The clone is taken before the change, yet the new values appear on it.
        ItemDrop.ItemData sword = World.Item("Rimeheart").GetComponent<ItemDrop>().m_itemData.Clone();
        int quality = sword.m_shared.m_maxQuality;
        With(() =>
        {
            // 20 is past the 1-10 range
            Assert.Equal(10, Rime<int>("Max Upgrade Level").Value);
            Assert.Equal(10, sword.m_shared.m_maxQuality);
            Assert.Equal(900f, sword.m_shared.m_maxDurability);
            Assert.Equal(90f, sword.GetDamage().m_frost);
            // Slash was not changed and stays at its default of 150.
            Assert.Equal(150f, sword.GetDamage().m_slash);
        }, (Rime<int>("Max Upgrade Level"), 20), (Rime<float>("Durability"), 900f), (Rime<float>("Frost Damage"), 90f));
        // Restoring puts the clone back to its old maximum quality and 70 frost.
        Assert.Equal((quality, 70f), (sword.m_shared.m_maxQuality, sword.GetDamage().m_frost));
    }

    [Fact]
    public void ModelSettingsTurnScaleAndMirrorTheBlade()
    {
        Transform blade = World.Item("Rimeheart").transform.Find("attach/Krom");
        Vector3 scale = blade.localScale;
        Quaternion rotation = blade.localRotation;
        With(() =>
        {
            // Model Size 2 doubles every axis, and Mirror Model also flips the sign of x.
            Assert.True(blade.localScale == new Vector3(-2f * scale.x, 2f * scale.y, 2f * scale.z));
            // The 90 degree Y turn is applied on top of the blade's own rotation.
            Assert.True(Quaternion.Angle(rotation * Quaternion.Euler(0f, 90f, 0f), blade.localRotation) < 0.1f);
        }, (Rime<float>("Model Size"), 2f), (Rime<bool>("Mirror Model"), true), (Rime<float>("Model Rotation Y"), 90f));
        Assert.True(blade.localScale == scale);
        Assert.True(Quaternion.Angle(rotation, blade.localRotation) < 0.1f);
    }

    [Fact]
    public void BladeWidthWidensAboveTheHiltAndRefitsTheCollider()
    {
        Transform blade = World.Item("Rimeheart").transform.Find("attach/Krom");
        Mesh mesh = blade.GetComponent<MeshFilter>().sharedMesh;
        BoxCollider box = blade.GetComponent<BoxCollider>();
        With(() =>
        {
            // the placeholder blade is a unit cube: its top is blade, its bottom hilt
            Assert.All(mesh.vertices, v => Assert.Equal(v.y > 0f ? 1f : 0.5f, Mathf.Abs(v.x), 4));
            // The box collider is refitted to the wider mesh, growing from 1 to 2 on x.
            Assert.True(box.size == new Vector3(2f, 1f, 1f));
        }, (Rime<float>("Blade Width"), 2f));
        // The collider returns to the unit size when the setting is restored.
        Assert.True(box.size == new Vector3(1f, 1f, 1f));
    }

    [Fact]
    public void SavingTheCfgReloadsItIntoTheGame()
    {
        string path = World.Config.ConfigFilePath;
        int logged = World.Log.Length;
        HitData.DamageTypes damages() => World.Shared("Rimeheart").m_damages;
        try
        {
            string text = File.ReadAllText(path);
            // The search starts at the [Rimeheart] header so it finds that item's line and not
            // another item's "Slash Damage".
            int at = text.IndexOf("Slash Damage = 150", text.IndexOf("[Rimeheart]"));
            // 18 is the length of "Slash Damage = 150", so only the number is replaced.
            File.WriteAllText(path, text.Substring(0, at) + "Slash Damage = 200" + text.Substring(at + 18));
            // Waits up to 250 rounds, each running a 0.02 s frame and sleeping 20 ms, about five
            // seconds, for the reload to reach the game.
            for (int i = 0; i < 250 && damages().m_slash != 200f; i++) { World.Run(0.02f); Thread.Sleep(20); }
            Assert.Equal(200f, damages().m_slash);
            Assert.Contains("Config reloaded", World.Log.Substring(logged));
            // an editor that saves to another file and moves it over the .cfg, once the reload's own save has settled
            for (int i = 0; i < 25; i++) { World.Run(0.02f); Thread.Sleep(20); }
            File.WriteAllText(path + ".tmp", text.Substring(0, at) + "Slash Damage = 210" + text.Substring(at + 18));
            // Overwriting the .cfg with a move replaces the file instead of writing into it.
            File.Move(path + ".tmp", path, true);
            for (int i = 0; i < 250 && damages().m_slash != 210f; i++) { World.Run(0.02f); Thread.Sleep(20); }
            Assert.Equal(210f, damages().m_slash);
        }
        finally
        {
            // Sets the entry directly, so the game has 150 again whether or not either edit was
            // read.
            Rime<float>("Slash Damage").Value = 150f;
            World.Config.Save(); // the file says 150 again even if the edit was never read
        }
        Assert.Equal(150f, damages().m_slash);
    }

    [Fact]
    public void TooltipDescribesTheLiveEffectsInEnglishAndPortuguese()
    {
        ItemDrop.ItemData rime = World.Item("Rimeheart").GetComponent<ItemDrop>().m_itemData;
        string tip() => ItemDrop.ItemData.GetTooltip(rime, 1, false, 0f, -1, false);
        Assert.Contains("12% of hits burst the Frozen King's ice spikes", tip());
        // A chance of 0.25 shows as 25%.
        With(() => Assert.Contains("25% of hits burst the Frozen King's ice spikes", tip()), (Rime<float>("Frozen Kings Wrath Chance"), 0.25f));
        try
        {
            // Switching the language in PlayerPrefs is enough for the next tooltip to come out in
            // Portuguese.
            PlayerPrefs.SetString("language", "Portuguese_European");
            Assert.Contains("12% dos golpes rebentam os picos de gelo do Rei Congelado", tip());
        }
        finally { PlayerPrefs.SetString("language", "English"); }
    }

    [Fact]
    public void TooltipIsLeftAloneWhenAppendingAndForTheGamesItems()
    {
        // The plug-in's item with appending on and a base-game sword with it off both give only
        // the localized description.
        foreach (var (item, appending) in new[] { ("Rimeheart", true), ("SwordGold", false) })
        {
            ItemDrop.ItemData data = World.Item(item).GetComponent<ItemDrop>().m_itemData;
            Assert.Equal(Localization.instance.Localize(data.m_shared.m_description),
                ItemDrop.ItemData.GetTooltip(data, 1, false, 0f, -1, appending));
        }
    }
}
