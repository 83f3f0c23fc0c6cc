// Stand-in for the game's network layer: one peer's view of its networked objects. A ZDO is
// an object's shared key-value store with an owner; ZNetView ties it to a game object and holds
// its named RPCs; ZNet is this peer, with its id and the world's clock; ZNetScene lists prefabs.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZDO
{
    readonly Dictionary<string, object> values = new Dictionary<string, object>();
    public long m_owner;

    public bool GetBool(string name, bool defaultValue) => values.TryGetValue(name, out object v) ? (bool)v : defaultValue;
    public long GetLong(string name, long defaultValue) => values.TryGetValue(name, out object v) ? (long)v : defaultValue;
    public void Set(string name, bool value) { values[name] = value; }
    public void Set(string name, long value) { values[name] = value; }
}

public class ZNetView : MonoBehaviour
{
    ZDO m_zdo;
    public readonly Dictionary<string, Action<long>> m_functions = new Dictionary<string, Action<long>>();

    // A view gets its ZDO when it wakes, owned by the peer that made it.
    void Awake() { m_zdo = new ZDO { m_owner = ZNet.instance != null ? ZNet.instance.GetUID() : 0L }; }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && ZNet.instance != null && m_zdo.m_owner == ZNet.instance.GetUID();
    public void ClaimOwnership() { if (m_zdo != null) m_zdo.m_owner = ZNet.instance.GetUID(); }
    public void Register(string name, Action<long> handler) { m_functions[name] = handler; }
    public void Unregister(string name) { m_functions.Remove(name); }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    long m_uid;
    // World time when this peer joined; it then advances with the frames.
    public double m_worldTimeAtStart = 1000.0;
    float m_startedAt;

    void Awake()
    {
        instance = this;
        m_uid = new System.Random().NextInt64(1L, long.MaxValue);
        m_startedAt = Time.time;
    }

    public long GetUID() => m_uid;
    public double GetTimeSeconds() => m_worldTimeAtStart + (Time.time - m_startedAt);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    void Awake() { instance = this; }
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}
