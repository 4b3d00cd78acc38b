// The host's part: boots the stand-in game with a plug-in in the order BepInEx, the game and Jotunn do
// it (config folder and plug-in Awake; ZNetScene and ObjectDB with the placeholder prefabs; Jotunn's
// vanilla-prefabs event, its registration and its events; Game.Start; the local player), then runs frames.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Host
{
    public static class Boot
    {
        public static BaseUnityPlugin Plugin { get; private set; }

        /// <summary>Starts the game with the [BepInPlugin] type of pluginAssembly; once a process.</summary>
        public static BaseUnityPlugin Start(Assembly pluginAssembly, string configFolder = null)
        {
            if (Plugin != null) throw new InvalidOperationException("The game is already running");
            Paths.ConfigPath = configFolder ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            Type type = pluginAssembly.GetTypes().First(t => t.IsDefined(typeof(BepInPlugin)) && typeof(BaseUnityPlugin).IsAssignableFrom(t));
            Plugin = (BaseUnityPlugin)new GameObject("BepInEx_Manager").AddComponent(type);

            var main = new GameObject("_GameMain");
            main.AddComponent<ZNetScene>();
            main.AddComponent<ObjectDB>();
            main.AddComponent<ZoneSystem>();
            Content.Load(ZNetScene.instance, ObjectDB.instance);
            PrefabManager.VanillaPrefabsAvailable();
            foreach (GameObject prefab in PrefabManager.Instance.Prefabs) ZNetScene.instance.AddPrefab(prefab);
            ItemManager.Instance.Register();
            PieceManager.Instance.Register();

            ZRoutedRpc.instance = new ZRoutedRpc(ZNetView.LocalPeer);
            main.AddComponent<Game>();
            Engine.Step(0f);
            Player.m_localPlayer = Spawn("Player", Vector3.zero).GetComponent<Player>();
            Player.m_localPlayer.SetPlayerID(4242);
            return Plugin;
        }

        /// <summary>An instance of a registered prefab, placed in the world.</summary>
        public static GameObject Spawn(string prefab, Vector3 position) =>
            Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), position, Quaternion.identity);

        /// <summary>Runs frames of dt seconds for the given time.</summary>
        public static void Run(float seconds, float dt = 0.02f)
        {
            for (float t = 0f; t < seconds - 1e-4f; t += dt) Engine.Step(dt);
        }
    }
}
