using System;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Runeforged
{
    /// <summary>A hit of the local player's Starcrusher staggers the enemy only with SlamStaggerChance;
    /// the rift's own hits are left alone.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class SlamStaggerPatch
    {
        /// <summary>
        /// This runs before every Character.Damage. Only hits whose attacker is the local player
        /// holding the Starcrusher reach the roll. This includes the implosion's pull hits, but
        /// never the rift's.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null || VoidEffects.OwnHit) return;
            var player = Player.m_localPlayer;
            if (player == null || hit.GetAttacker() != player) return;
            var weapon = player.GetCurrentWeapon();
            if (weapon?.m_dropPrefab == null || weapon.m_dropPrefab.name != VoidEffects.ItemName) return;

            // At the default 0.25, about three hits in four lose their stagger.
            if (UnityEngine.Random.value >= VoidEffects.SlamStaggerChance)
                hit.m_staggerMultiplier = 0f;
        }
    }
}
