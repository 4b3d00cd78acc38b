// The start: boots the stand-in game with the plug-in as BepInEx and Jotunn do, prints every item the
// plug-in registered and the Sealed Chest piece, then runs frames in real time until standard input
// reads "quit" or ends. An optional argument sets the game's language (e.g. Portuguese_European).
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

if (args.Length > 0) PlayerPrefs.SetString("language", args[0]);
Host.Boot.Start(typeof(Runeforged.RuneforgedPlugin).Assembly);

Console.WriteLine();
foreach (CustomItem item in ItemManager.Instance.Items)
{
    ItemDrop.ItemData data = item.ItemDrop.m_itemData;
    Recipe recipe = item.Recipe.Recipe;
    string station = recipe.m_craftingStation != null ? recipe.m_craftingStation.name : "inventory";
    string costs = string.Join(", ", recipe.m_resources.Select(r => $"{r.m_resItem.name} {r.m_amount} (+{r.GetAmount(2)}/level)"));
    Console.WriteLine($"{item.ItemPrefab.name}: {Localization.instance.Localize(data.m_shared.m_name)}");
    Console.WriteLine($"  recipe: {(recipe.m_enabled ? "" : "disabled, ")}{station} level {recipe.m_minStationLevel}: {costs}");
    Console.WriteLine("  " + ItemDrop.ItemData.GetTooltip(data, 1, false, 0f).Replace("\n", "\n  "));
}
GameObject chest = ZNetScene.instance.GetPrefab("RF_SealedChest");
if (chest != null)
{
    Piece piece = chest.GetComponent<Piece>();
    Console.WriteLine($"{chest.name}: {Localization.instance.Localize(piece.m_name)} ({piece.m_category}), built at "
        + $"{(piece.m_craftingStation != null ? piece.m_craftingStation.name : "none")} for "
        + string.Join(", ", piece.m_resources.Select(r => $"{r.m_resItem.name} {r.m_amount}")));
}

Console.WriteLine("\nRunning; type quit to stop.");
bool quit = false;
new Thread(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null && line.Trim() != "quit") { }
    quit = true;
}) { IsBackground = true }.Start();
var clock = Stopwatch.StartNew();
float last = 0f;
while (!quit)
{
    Thread.Sleep(16);
    float now = (float)clock.Elapsed.TotalSeconds;
    Engine.Step(now - last);
    last = now;
}
