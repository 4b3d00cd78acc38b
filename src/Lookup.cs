using Jotunn.Managers;
using UnityEngine;

namespace Runeforged
{
    internal static partial class BloodEffects
    {
        /// <summary>
        /// A vanilla object (a prefab, or a component or status effect of that name) looked up through
        /// Jotunn's prefab cache, as ItemSettings does. Null when the game has none.
        /// </summary>
        internal static T Find<T>(string name) where T : Object
        {
            return PrefabManager.Cache.GetPrefab(typeof(T), name) as T;
        }
    }

    internal static partial class DeepNorthEffects
    {
        private static T Find<T>(string name) where T : Object
        {
            return BloodEffects.Find<T>(name);
        }
    }
}
