// Stand-in for the game's network (ZNet, ZNetPeer, ZRpc, ZRoutedRpc, ZPackage), not the game's
// code: one machine's side of it, with the far end of each connection played by the host or a
// test. What goes to a remote peer is kept where a test can read it, and a message from a remote
// peer can be handed in. Methods that the plug-in patches are kept from being inlined.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    // Set by GameWorld before the network starts, as the game does from its start menu.
    internal static bool StartAsServer;
    internal static string WorldName;
    internal static long WorldUid;

    internal readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private bool _server;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        _server = StartAsServer;
        ZDOMan.instance = new ZDOMan();
        ZRoutedRpc.instance = new ZRoutedRpc(_server);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        instance = null;
        ZRoutedRpc.instance = null;
        ZDOMan.instance = null;
    }

    public bool IsServer() => _server;
    public ZNetPeer GetServerPeer() => _server || m_peers.Count == 0 ? null : m_peers[0];
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public string GetWorldName() => WorldName;
    public long GetWorldUID() => WorldUid;

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void OnNewConnection(ZNetPeer peer) => m_peers.Add(peer);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer) => m_peers.Remove(peer);
}

public class ZNetPeer
{
    public long m_uid;
    public ZRpc m_rpc;
    internal Vector3 m_refPos;

    public Vector3 GetRefPos() => m_refPos;
}

/// <summary>One end of a connection. Invoke runs the far end's registered handler; an unknown name is dropped.</summary>
public class ZRpc
{
    private readonly Dictionary<string, Action<ZRpc, object[]>> _handlers = new Dictionary<string, Action<ZRpc, object[]>>();

    /// <summary>The far end of this connection.</summary>
    public ZRpc Remote;

    public void Register<T>(string name, Action<ZRpc, T> f) => _handlers[name] = (rpc, args) => f(rpc, (T)args[0]);

    public void Invoke(string method, params object[] parameters)
    {
        if (Remote != null && Remote._handlers.TryGetValue(method, out var h)) { h(Remote, ZPackage.Arrived(parameters)); }
    }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;

    private readonly bool _server;
    private readonly Dictionary<string, Action<long, object[]>> _handlers = new Dictionary<string, Action<long, object[]>>();

    /// <summary>What went to a remote peer, as that peer would read it.</summary>
    public readonly List<(long Target, string Method, object[] Args)> Sent = new List<(long, string, object[])>();

    public ZRoutedRpc(bool server) => _server = server;

    public void Register<T>(string name, Action<long, T> f) => _handlers[name] = (sender, args) => f(sender, (T)args[0]);

    /// <summary>To the server: on the server itself, at once to its own handler.</summary>
    public void InvokeRoutedRPC(string methodName, params object[] parameters) =>
        InvokeRoutedRPC(_server ? ZDOMan.GetSessionID() : ZNet.instance.GetServerPeer()?.m_uid ?? 0L, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (targetPeerID == ZDOMan.GetSessionID()) { HandIn(targetPeerID, methodName, parameters); }
        else { Sent.Add((targetPeerID, methodName, ZPackage.Arrived(parameters))); }
    }

    /// <summary>A message arriving from a peer.</summary>
    public void HandIn(long sender, string methodName, params object[] parameters)
    {
        if (_handlers.TryGetValue(methodName, out var h)) { h(sender, ZPackage.Arrived(parameters)); }
    }
}

public class ZPackage
{
    private readonly MemoryStream _stream = new MemoryStream();
    private readonly BinaryWriter _writer;
    private readonly BinaryReader _reader;

    public ZPackage()
    {
        _writer = new BinaryWriter(_stream);
        _reader = new BinaryReader(_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        _stream.Write(data, 0, data.Length);
        _stream.Position = 0;
    }

    /// <summary>An int length, then the bytes.</summary>
    public void Write(byte[] bytes)
    {
        _writer.Write(bytes.Length);
        _writer.Write(bytes);
    }

    public void Write(string text) => _writer.Write(text);
    public void Write(int value) => _writer.Write(value);
    public int ReadInt() => _reader.ReadInt32();
    public string ReadString() => _reader.ReadString();
    public byte[] ReadByteArray(int count) => _reader.ReadBytes(count);
    public int Size() => (int)_stream.Length;
    public int GetPos() => (int)_stream.Position;
    public byte[] GetArray() => _stream.ToArray();

    /// <summary>What reaches a handler: each package a fresh copy read from its start, as off the network.</summary>
    internal static object[] Arrived(object[] args) =>
        Array.ConvertAll(args, a => a is ZPackage p ? new ZPackage(p.GetArray()) : a);
}
