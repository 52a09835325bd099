// Stand-in of Valheim's network layer for the Coastal Fishing mod: not the real game.
// One process is one peer that owns every object; RPCs are called locally.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        int h1 = 5381, h2 = h1;
        for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
        {
            h1 = ((h1 << 5) + h1) ^ str[i];
            if (i == str.Length - 1 || str[i + 1] == '\0') break;
            h2 = ((h2 << 5) + h2) ^ str[i + 1];
        }
        return h1 + h2 * 1566083941;
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID;
    public uint ID;
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    public static ZDOID None => default;
    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID o) => o.UserID == UserID && o.ID == ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
}

/// <summary>A networked object's data: each value type kept apart, by the stable hash of its key.</summary>
public sealed class ZDO
{
    private static uint _next;
    public ZDOID m_uid;
    private int _prefab;
    private Vector3 _position;
    private Quaternion _rotation = Quaternion.identity;
    private readonly Dictionary<int, int> _ints = new();
    private readonly Dictionary<int, long> _longs = new();
    private readonly Dictionary<int, float> _floats = new();
    private readonly Dictionary<int, string> _strings = new();
    private readonly Dictionary<int, Vector3> _vecs = new();
    private readonly Dictionary<int, Quaternion> _quats = new();
    private readonly Dictionary<int, ZDOID> _ids = new();

    internal ZDO(int prefab, Vector3 position, Quaternion rotation)
    {
        m_uid = new ZDOID(ZNet.LocalUserID, ++_next);
        _prefab = prefab;
        _position = position;
        _rotation = rotation;
    }

    public int GetPrefab() => _prefab;
    public Vector3 GetPosition() => _position;
    public void SetPosition(Vector3 p) => _position = p;
    public Quaternion GetRotation() => _rotation;
    public void SetRotation(Quaternion r) => _rotation = r;

    private static T Get<T>(Dictionary<int, T> d, int key, T def) => d.TryGetValue(key, out var v) ? v : def;

    public void Set(int key, int v) => _ints[key] = v;
    public void Set(int key, long v) => _longs[key] = v;
    public void Set(int key, float v) => _floats[key] = v;
    public void Set(int key, string v) => _strings[key] = v;
    public void Set(int key, bool v) => _ints[key] = v ? 1 : 0;
    public void Set(int key, Vector3 v) => _vecs[key] = v;
    public void Set(int key, Quaternion v) => _quats[key] = v;
    public void Set(int key, ZDOID v) => _ids[key] = v;
    public void Set(string key, int v) => Set(key.GetStableHashCode(), v);
    public void Set(string key, long v) => Set(key.GetStableHashCode(), v);
    public void Set(string key, float v) => Set(key.GetStableHashCode(), v);
    public void Set(string key, string v) => Set(key.GetStableHashCode(), v);
    public void Set(string key, bool v) => Set(key.GetStableHashCode(), v);
    public void Set(string key, Vector3 v) => Set(key.GetStableHashCode(), v);
    public void Set(string key, Quaternion v) => Set(key.GetStableHashCode(), v);
    public void Set(string key, ZDOID v) => Set(key.GetStableHashCode(), v);

    public int GetInt(int key, int def = 0) => Get(_ints, key, def);
    public long GetLong(int key, long def = 0) => Get(_longs, key, def);
    public float GetFloat(int key, float def = 0f) => Get(_floats, key, def);
    public string GetString(int key, string def = "") => Get(_strings, key, def);
    public bool GetBool(int key, bool def = false) => _ints.TryGetValue(key, out var v) ? v != 0 : def;
    public Vector3 GetVec3(int key, Vector3 def) => Get(_vecs, key, def);
    public Quaternion GetQuaternion(int key, Quaternion def) => Get(_quats, key, def);
    public ZDOID GetZDOID(int key) => Get(_ids, key, ZDOID.None);
    public int GetInt(string key, int def = 0) => GetInt(key.GetStableHashCode(), def);
    public long GetLong(string key, long def = 0) => GetLong(key.GetStableHashCode(), def);
    public float GetFloat(string key, float def = 0f) => GetFloat(key.GetStableHashCode(), def);
    public string GetString(string key, string def = "") => GetString(key.GetStableHashCode(), def);
    public bool GetBool(string key, bool def = false) => GetBool(key.GetStableHashCode(), def);
    public Vector3 GetVec3(string key, Vector3 def) => GetVec3(key.GetStableHashCode(), def);
    public Quaternion GetQuaternion(string key, Quaternion def) => GetQuaternion(key.GetStableHashCode(), def);
    public ZDOID GetZDOID(string key) => GetZDOID(key.GetStableHashCode());
}

public class ZNetView : MonoBehaviour
{
    public bool m_persistent;
    internal static ZDO m_initZDO;
    private ZDO m_zdo;
    private bool m_valid;
    private readonly Dictionary<string, Delegate> m_functions = new();

    private void Awake()
    {
        m_zdo = m_initZDO ?? new ZDO(Utils.GetPrefabName(gameObject).GetStableHashCode(), transform.position, transform.rotation);
        m_initZDO = null;
        m_valid = true;
        ZNetScene.Instances.TryAdd(m_zdo.m_uid, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.Instances.TryGetValue(m_zdo.m_uid, out var v) && v == this) ZNetScene.Instances.Remove(m_zdo.m_uid);
    }

    public bool IsValid() => m_valid && m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => IsValid();
    public void ClaimOwnership() { }
    internal void Invalidate() => m_valid = false;

    public void Register(string name, Action<long> f) => m_functions[name] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name] = f;

    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!m_functions.TryGetValue(method, out var f)) return;
        var args = new object[parameters.Length + 1];
        args[0] = ZNet.LocalUserID;
        Array.Copy(parameters, 0, args, 1, parameters.Length);
        f.DynamicInvoke(args);
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    internal static readonly Dictionary<ZDOID, ZNetView> Instances = new();
    public List<GameObject> m_prefabs = new();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        foreach (var p in m_prefabs)
            if (p != null) m_namedPrefabs[p.name.GetStableHashCode()] = p;
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var p) ? p : null;

    public GameObject FindInstance(ZDOID id) =>
        Instances.TryGetValue(id, out var v) && v != null ? v.gameObject : null;

    /// <summary>
    /// Always true here, so no caller ever waits, where the game gives false until the zones around
    /// the point are loaded.
    /// </summary>
    public bool IsAreaReady(Vector3 point) => true;

    /// <summary>Another object on an existing ZDO, as a second client sees the same thing.</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        var prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.m_initZDO = zdo;
        return Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
    }

    public void Destroy(GameObject go)
    {
        var view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            Instances.Remove(view.GetZDO().m_uid);
            view.Invalidate();
        }
        UnityEngine.Object.Destroy(go);
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    internal const long LocalUserID = 1;
    private double m_netTime;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    private void Update() => m_netTime += Time.deltaTime;

    public double GetTimeSeconds() => m_netTime;
    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));
}

public class ZSyncTransform : MonoBehaviour
{
    /// <summary>
    /// Only the two flags are kept: nothing is copied between the transform and the ZDO, where the
    /// game's component writes the transform into the object's ZDO and applies it on other peers.
    /// </summary>
    public bool m_syncPosition = true;
    public bool m_syncRotation = true;
}

public class ZSyncAnimation : MonoBehaviour
{
    public string m_lastTrigger;
    /// <summary>
    /// Only the name is remembered: no animator is triggered and nothing is shared, where the game
    /// sets the trigger on the animator and passes it to other peers through the ZDO.
    /// </summary>
    public void SetTrigger(string name) => m_lastTrigger = name;
}

public static class Utils
{
    public static string GetPrefabName(GameObject go)
    {
        int i = go.name.IndexOf('(');
        return (i > 0 ? go.name.Substring(0, i) : go.name).Trim();
    }
}
