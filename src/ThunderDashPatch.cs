using HarmonyLib;
using UnityEngine;

namespace Runeforged
{
    // the daggers' dash: while the daggers are held, a jump made on the ground while
    // moving becomes a dash straight ahead
    [HarmonyPatch(typeof(Character), "Jump")]
    internal static class ThunderDashPatch
    {
        /// <summary>
        /// Returning true lets the game's jump run; false replaces it with the dash. Forced jumps
        /// and other characters always pass through.
        /// </summary>
        private static bool Prefix(Character __instance, bool force)
        {
            if (force || !DaggerEffects.DashEnabled || __instance == null ||
                __instance != Player.m_localPlayer) return true;

            Player p = (Player)__instance;
            ItemDrop.ItemData weapon = p.GetCurrentWeapon();
            // Matched by the drop prefab's name.
            if (weapon?.m_dropPrefab == null || weapon.m_dropPrefab.name != DaggerEffects.ItemName) return true;
            if (!p.IsOnGround() || p.InAttack() || p.InDodge() || p.IsSwimming()) return true;

            Vector3 v = p.GetVelocity();
            // Only horizontal speed counts, so rising or falling alone never triggers a dash.
            v.y = 0f;
            if (v.magnitude < DaggerEffects.DashMinSpeed) return true;
            if (!p.HaveStamina(DaggerEffects.DashStamina)) return true;

            DaggerEffects.Dash(p, v.normalized);
            return false;
        }
    }
}
