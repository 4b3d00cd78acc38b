/*
 * Names where a recipe is crafted, from disabled to a custom station.
 */
using BepInEx.Configuration;

namespace Runeforged
{
    public enum CraftingTable { Disabled, Inventory, Workbench, Forge, BlackForge, Cauldron, ArtisanTable, StoneCutter, MageTable, Custom }
}
