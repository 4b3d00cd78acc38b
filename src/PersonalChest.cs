using HarmonyLib;
using UnityEngine;

namespace Runeforged
{
    // Marks the Sealed Chest's piece prefab: the damage and removal patches look for it.
    public class PersonalChest : MonoBehaviour { }

    // Only the player who built the Sealed Chest may deconstruct it.
    [HarmonyPatch(typeof(Piece), nameof(Piece.CanBeRemoved))]
    internal static class PersonalChestRemovePatch
    {
        static void Postfix(Piece __instance, ref bool __result)
        {
            // This only narrows the game's answer: a refused removal stays refused, and with no
            // local player the chest cannot be removed.
            if (!__result || __instance == null
                || __instance.GetComponent<PersonalChest>() == null) return;

            Player player = Player.m_localPlayer;
            if (player == null || __instance.GetCreator() != player.GetPlayerID())
                __result = false;
        }
    }
}
