using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Runeforged
{
    // Routed RPCs for the mod: a leap is applied on the machine that owns the
    // character, and visual effects are spawned on every nearby client.
    internal static class NetSync
    {
        private const string LaunchRpc = "RF_Launch";
        private const string FxRpc = "RF_Fx";

        // Applied locally when this machine owns the character, otherwise sent
        // to the owner.
        internal static void Launch(Character c, Vector3 velocity)
        {
            ZNetView view = c != null ? c.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid()) return;
            // Without routed RPCs there is no owner to ask, so the leap is applied here.
            if (view.IsOwner() || ZRoutedRpc.instance == null)
            {
                c.ForceJump(velocity, true);
                return;
            }
            // Sent to the peer that owns the ZDO, identified by its ZDOID.
            ZRoutedRpc.instance.InvokeRoutedRPC(view.GetZDO().GetOwner(), LaunchRpc, view.GetZDO().m_uid, velocity);
        }

        // Effect prefabs by the stable hash of their name; anything not
        // registered here is looked up on ZNetScene.
        private static readonly Dictionary<int, GameObject> fx = new Dictionary<int, GameObject>();

        internal static void RegisterFx(GameObject prefab)
        {
            // Keyed by the same stable hash that Fx sends; prefabs that ZNetScene does not know
            // must be registered here to be found.
            if (prefab != null) fx[prefab.name.GetStableHashCode()] = prefab;
        }

        internal static void RegisterRpcs()
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.Register<ZDOID, Vector3>(LaunchRpc, RPC_Launch);
            ZRoutedRpc.instance.Register<int, Vector3, Quaternion>(FxRpc, RPC_Fx);
        }

        private static void RPC_Launch(long sender, ZDOID id, Vector3 velocity)
        {
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            Character c = go != null ? go.GetComponent<Character>() : null;
            ZNetView view = c != null ? c.GetComponent<ZNetView>() : null;
            // Ownership is checked again, since it can change while the RPC travels. Dead
            // characters are not launched.
            if (c != null && view != null && view.IsValid() && view.IsOwner() && !c.IsDead())
                c.ForceJump(velocity, true);
        }

        // Broadcast to everybody; without routed RPCs the effect is spawned
        // locally.
        internal static void Fx(GameObject prefab, Vector3 position, Quaternion rotation)
        {
            if (prefab == null) return;
            if (ZRoutedRpc.instance == null)
            {
                Object.Instantiate(prefab, position, rotation);
                return;
            }
            // Target 0 addresses every peer.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, FxRpc, prefab.name.GetStableHashCode(), position, rotation);
        }

        private static void RPC_Fx(long sender, int hash, Vector3 position, Quaternion rotation)
        {
            // Spawns nothing on a machine with no local player.
            if (Player.m_localPlayer == null) return;
            // Only effects within 100 m of the local player are spawned.
            if (Vector3.Distance(Player.m_localPlayer.transform.position, position) > 100f) return;
            if (!fx.TryGetValue(hash, out GameObject prefab))
                prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hash) : null;
            if (prefab != null) Object.Instantiate(prefab, position, rotation);
        }
    }

    // Registers the RPCs once the game has started.
    [HarmonyPatch(typeof(Game), "Start")]
    internal static class NetSyncRegisterPatch
    {
        /// <summary>
        /// Registration is skipped while ZRoutedRpc does not exist yet.
        /// </summary>
        private static void Postfix() => NetSync.RegisterRpcs();
    }
}
