// Stand-in for the game's network on one machine: this peer, the other peers the host sets, network
// objects with their values and owners, and remote calls that are recorded and delivered locally.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetPeer
{
    public long m_uid;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static bool m_publicServer;
    private static bool m_openServer;
    private static long m_uid = 1;
    public bool m_isServer = true, m_isDedicated;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    public static bool IsOpenServer() => m_openServer;
    public static long GetUID() => m_uid;
    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public List<ZNetPeer> GetConnectedPeers() => m_peers;

    /// <summary>What the host sets: a public server, an open one.</summary>
    public static void SetServerFlags(bool publicServer, bool openServer)
    {
        m_publicServer = publicServer;
        m_openServer = openServer;
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID;
    public uint ID;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override string ToString() => $"{UserID}:{ID}";
}

public class ZDO
{
    public ZDOID m_uid;
    private long m_owner;
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();

    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public void Set(int hash, int value) => m_ints[hash] = value;
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
}

public class ZDOMan
{
    public static ZDOMan instance = new ZDOMan();
    private uint m_next;
    /// <summary>Every ZDO sent at once, with the peer it was sent for.</summary>
    public readonly List<(long peer, ZDOID id)> m_forced = new List<(long, ZDOID)>();

    public ZDO CreateNewZDO() => new ZDO { m_uid = new ZDOID { UserID = ZNet.GetUID(), ID = ++m_next } };
    public void ForceSendZDO(long peerID, ZDOID id) => m_forced.Add((peerID, id));
}

// A network object: its ZDO (made on Awake unless init is off), owner and remote calls.
public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    /// <summary>Remote calls sent to another peer: target, object, method and arguments.</summary>
    public static readonly List<(long target, string method, object[] args)> Sent = new List<(long, string, object[])>();
    public long m_initialOwner = 0;
    private ZDO m_zdo;
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    private void Awake()
    {
        if (m_forceDisableInit) return;
        m_zdo = ZDOMan.instance.CreateNewZDO();
        m_zdo.SetOwner(m_initialOwner != 0 ? m_initialOwner : ZNet.GetUID());
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.GetOwner() == ZNet.GetUID();
    public bool HasOwner() => m_zdo != null && m_zdo.GetOwner() != 0;
    public void ClaimOwnership() => m_zdo?.SetOwner(ZNet.GetUID());

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;

    /// <summary>Goes to the owner: run here when that is this peer, else recorded as sent.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (m_zdo == null) return;
        if (IsOwner()) HandleRPC(ZNet.GetUID(), method, parameters);
        else Sent.Add((m_zdo.GetOwner(), method, parameters));
    }

    /// <summary>A call that arrived from a peer.</summary>
    public void HandleRPC(long sender, string method, params object[] parameters)
    {
        if (m_functions.TryGetValue(method, out Delegate f))
            f.DynamicInvoke(new object[] { sender }.Concat(parameters));
    }
}

internal static class ArrayConcat
{
    internal static object[] Concat(this object[] a, object[] b)
    {
        object[] all = new object[a.Length + b.Length];
        a.CopyTo(all, 0);
        b.CopyTo(all, a.Length);
        return all;
    }
}
