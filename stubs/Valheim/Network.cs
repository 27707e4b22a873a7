// Stand-in for the game's network and prefab registry, which can't run here. One process plays
// every peer: ZDO.LocalPeer is the peer whose code runs now, and an RPC runs on its owner.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>FNV-1a: the same hash for the same name in every run, unlike string.GetHashCode.</summary>
    public static int GetStableHashCode(this string text)
    {
        var hash = 2166136261;
        foreach (var character in text) hash = (hash ^ character) * 16777619;
        return (int)hash;
    }
}

public readonly record struct ZDOID(long UserID, uint ID)
{
    public static ZDOID None => default;
}

public sealed class ZDO(int prefab)
{
    public static long LocalPeer = 1;
    private static uint lastId;
    private readonly Dictionary<int, bool> bools = new();
    private long owner = LocalPeer;
    public readonly ZDOID m_uid = new(LocalPeer, ++lastId);

    public int GetPrefab() => prefab;
    public bool GetBool(int hash, bool defaultValue = false) => bools.GetValueOrDefault(hash, defaultValue);
    public void Set(int hash, bool value) => bools[hash] = value;
    public bool IsOwner() => owner == LocalPeer;
    public long GetOwner() => owner;
    public void SetOwner(long uid) => owner = uid;
}

public sealed class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;
    private Dictionary<string, Delegate> m_functions;

    private void Awake()
    {
        // A placed instance gets network data whose prefab is its name less "(Clone)", owned by
        // the peer that placed it.
        m_zdo = new ZDO(name.Replace("(Clone)", "").GetStableHashCode());
        m_functions = new();
    }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo.IsOwner();
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;

    public void InvokeRPC(string method, params object[] parameters)
    {
        // The owner runs the handler, told which peer sent it.
        var sender = ZDO.LocalPeer;
        ZDO.LocalPeer = m_zdo.GetOwner();
        try { m_functions[method].DynamicInvoke([sender, .. parameters]); }
        finally { ZDO.LocalPeer = sender; }
    }
}

public sealed class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new();

    private void Awake()
    {
        instance = this;
        foreach (var prefab in m_prefabs) m_namedPrefabs.Add(prefab.name.GetStableHashCode(), prefab);
    }

    public GameObject GetPrefab(string name) => m_namedPrefabs.GetValueOrDefault(name.GetStableHashCode());
}

public sealed class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    private readonly Dictionary<int, GameObject> m_itemByHash = new();

    private void Awake()
    {
        instance = this;
        foreach (var item in m_items) m_itemByHash.Add(item.name.GetStableHashCode(), item);
    }

    public GameObject GetItemPrefab(string name) => m_itemByHash.GetValueOrDefault(name.GetStableHashCode());
}
