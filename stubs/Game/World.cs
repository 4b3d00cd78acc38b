// Stand-in for the game's world on one machine: network views and ZDOs owned here, ZNetScene,
// ZRoutedRpc (delivering to this machine's handlers), the flat ground of ZoneSystem, ObjectDB with
// recipes and status effects, crafting stations, pieces, WearNTear, containers, Game and the
// localisation of $tokens. Plain host behaviour; not the game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash of the text that is the same in every run (FNV-1a over its characters).</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            // This is FNV-1a, which is not the string hash the game's GetStableHashCode uses. A
            // hash value copied from the game therefore will not match a name hashed here, so
            // prefab and status-effect lookups by hash only work on names hashed in this stub.
            uint hash = 2166136261;
            foreach (char c in text) { hash ^= c; hash *= 16777619; }
            return (int)hash;
        }
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    public ZDOID m_uid;
    private long m_owner;
    public ZDO(ZDOID uid, long owner) { m_uid = uid; m_owner = owner; }
    public long GetOwner() => m_owner;
    public void SetOwner(long owner) => m_owner = owner;
}

public class ZNetView : MonoBehaviour
{
    /// <summary>This machine's peer id: the owner of what it creates.</summary>
    internal const long LocalPeer = 1;
    private static uint nextId;

    public bool m_persistent = true;
    private ZDO m_zdo;

    private void Awake()
    {
        if (ZNetScene.instance == null) return;
        m_zdo = new ZDO(new ZDOID(LocalPeer, ++nextId), LocalPeer);
        ZNetScene.instance.m_instances[m_zdo.m_uid] = this;
    }

    private void OnDestroy()
    {
        if (m_zdo != null) ZNetScene.instance?.m_instances.Remove(m_zdo.m_uid);
    }

    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.GetOwner() == LocalPeer;
    public ZDO GetZDO() => m_zdo;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    internal readonly Dictionary<ZDOID, ZNetView> m_instances = new Dictionary<ZDOID, ZNetView>();

    private void Awake() => instance = this;

    internal void AddPrefab(GameObject prefab)
    {
        if (prefab != null && !m_prefabs.Contains(prefab)) m_prefabs.Add(prefab);
    }

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p != null && p.name == name);
    public GameObject GetPrefab(int hash) => m_prefabs.FirstOrDefault(p => p != null && p.name.GetStableHashCode() == hash);

    public GameObject FindInstance(ZDOID id) => m_instances.TryGetValue(id, out ZNetView view) && view != null ? view.gameObject : null;

    public void Destroy(GameObject go) => UnityEngine.Object.Destroy(go);
}

/// <summary>Routed calls between peers; only this machine is here, so a call reaches it when it targets
/// everybody (0) or this peer, and goes nowhere otherwise.</summary>
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public readonly long m_id;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    public ZRoutedRpc(long id) { m_id = id; }

    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (targetPeerID != 0 && targetPeerID != m_id) return;
        if (m_functions.TryGetValue(methodName.GetStableHashCode(), out Delegate f))
            f.DynamicInvoke(new object[] { m_id }.Concat(parameters).ToArray());
    }
}

public class ZSyncTransform : MonoBehaviour { }

public class ZSFX : MonoBehaviour { }

public class ZSyncAnimation : MonoBehaviour
{
    private float m_speed = 1f;
    public void SetSpeed(float speed) => m_speed = speed;
    public float GetSpeed() => m_speed;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private void Awake() => instance = this;

    /// <summary>The world here is flat ground at y = 0.</summary>
    public bool GetSolidHeight(Vector3 p, out float height)
    {
        height = 0f;
        return true;
    }
}

public class Game : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    private void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i != null && i.name == name);
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(se => se != null && se.NameHash() == nameHash);
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Furniture }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_extraAmountOnlyOneIngredient;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public bool m_upgraderResource;

        /// <summary>Crafting (level 1) costs m_amount, each upgrade m_amountPerLevel.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : m_amountPerLevel;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public bool m_enabled = true;
    public PieceCategory m_category;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    /// <summary>The game keeps the creator in the piece's ZDO; a field here.</summary>
    private long m_creator;
    public bool m_canBeRemoved = true;

    public void SetCreator(long uid) => m_creator = uid;
    public long GetCreator() => m_creator;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanBeRemoved() => m_canBeRemoved;
}

public class WearNTear : MonoBehaviour
{
    public float m_health = 1000f;
    public bool m_noSupportWear, m_noRoofWear, m_burnable = true, m_ashDamageImmune, m_snowDamageImmune;
    private float m_healthNow = -1f;

    private void Awake() => m_healthNow = m_health;

    public float GetHealth() => m_healthNow;

    /// <summary>Takes damage off the piece's health; at none left the piece breaks.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ApplyDamage(float damage)
    {
        if (damage <= 0f || m_healthNow <= 0f) return false;
        m_healthNow = Mathf.Max(0f, m_healthNow - damage);
        if (m_healthNow <= 0f) ZNetScene.instance.Destroy(gameObject);
        return true;
    }
}

public class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Public }
    public string m_name = "Container";
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public int m_width = 3;
    public int m_height = 2;
}

/// <summary>The game's localisation: $tokens replaced by the words of the language in PlayerPrefs
/// ("language", English by default), English where that language lacks one.</summary>
public class Localization
{
    public static Localization instance { get; } = new Localization();
    private static readonly Dictionary<string, Dictionary<string, string>> words = new Dictionary<string, Dictionary<string, string>>();

    internal static void AddWords(string language, Dictionary<string, string> tokens)
    {
        if (!words.TryGetValue(language, out var table)) words[language] = table = new Dictionary<string, string>();
        foreach (var kv in tokens) table[kv.Key] = kv.Value;
    }

    public string GetSelectedLanguage() => PlayerPrefs.GetString("language", "English");

    public string Localize(string text) => Regex.Replace(text ?? "", @"\$(\w+)", m =>
        Word(GetSelectedLanguage(), m.Groups[1].Value) ?? Word("English", m.Groups[1].Value) ?? m.Value);

    private static string Word(string language, string key) =>
        words.TryGetValue(language, out var table) && table.TryGetValue(key, out string word) ? word : null;
}
