using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Runeforged;
using UnityEngine;
using Xunit;

// One booted game for the whole run, as the plug-in loads once in the game.
[CollectionDefinition("game")]
public class GameCollection : ICollectionFixture<World> { }

public class World
{
    /// <summary>Added before the boot: its visual isn't in the bundle, so it must be skipped.</summary>
    public const string BrokenItem = "BrokenBlade";
    public static readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "runeforged-tests-" + Guid.NewGuid().ToString("N"));

    public World()
    {
        RuneforgedPlugin.Items.Insert(1, new ArsenalItem
        {
            PrefabName = BrokenItem, BasePrefab = "SwordGold", MeshPath = "attach/default", Visual = "Missing_visual",
            NameEN = "Broken Blade", DescEN = "-",
        });
        Host.Boot.Start(typeof(RuneforgedPlugin).Assembly, ConfigFolder);
    }

    public static string Log
    {
        get { lock (BepInEx.Logging.Logger.Lines) return string.Join("\n", BepInEx.Logging.Logger.Lines); }
    }

    public static ConfigFile Config => Host.Boot.Plugin.Config;
    public static ConfigEntry<T> Setting<T>(string section, string key) => Config.Bind(section, key, default(T));
    public static GameObject Item(string name) => ObjectDB.instance.GetItemPrefab(name);
    public static ItemDrop.ItemData.SharedData Shared(string name) => Item(name).GetComponent<ItemDrop>().m_itemData.m_shared;
    public static void Run(float seconds) => Host.Boot.Run(seconds);
}
