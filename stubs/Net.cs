// Stand-in for the game's network layer: ZNet (server or client over loopback TCP), ZNetPeer,
// ZRoutedRpc and ZPackage. Not the game's protocol: its own small one. Every message is a
// length-prefixed ZPackage: kind 0 introduces a peer (uid, player id, character, world,
// dedicated), kind 1 carries a routed RPC (sender, target, method hash, arguments). All socket
// work happens in ZNet.Update, on the frame, so the plug-in sees one thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

/// <summary>
/// Each package reads and writes through one MemoryStream. The byte-array constructor copies the
/// data and rewinds, so a received package is read from its start, while a new empty package is
/// written from its start.
/// </summary>
public sealed class ZPackage
{
    private readonly MemoryStream stream;
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        stream = new MemoryStream();
        stream.Write(data, 0, data.Length);
        stream.Position = 0;
        writer = new BinaryWriter(stream, Encoding.UTF8);
        reader = new BinaryReader(stream, Encoding.UTF8);
    }

    public void Write(string value) { writer.Write(value); }
    public void Write(bool value) { writer.Write(value); }
    public void Write(int value) { writer.Write(value); }
    public void Write(long value) { writer.Write(value); }
    public void Write(uint value) { writer.Write(value); }
    public void Write(ZPackage value) { Write(value.GetArray()); }
    public void Write(byte[] value) { writer.Write(value.Length); writer.Write(value); }
    public string ReadString() { return reader.ReadString(); }
    public bool ReadBool() { return reader.ReadBoolean(); }
    public int ReadInt() { return reader.ReadInt32(); }
    public long ReadLong() { return reader.ReadInt64(); }
    public uint ReadUInt() { return reader.ReadUInt32(); }
    public byte[] ReadByteArray() { return reader.ReadBytes(reader.ReadInt32()); }
    public ZPackage ReadPackage() { return new ZPackage(ReadByteArray()); }
    public int Size() { return (int)stream.Length; }
    public int GetPos() { return (int)stream.Position; }
    public byte[] GetArray() { return stream.ToArray(); }
}

public sealed class ZNetPeer
{
    public long m_uid;
    public long m_playerID;
    public ZDOID m_characterID = ZDOID.None;
    internal readonly TcpClient Socket;
    internal readonly List<byte> Received = new List<byte>();
    internal bool Ready;

    internal ZNetPeer(TcpClient socket) { Socket = socket; }

    public bool IsReady() { return Ready; }

    internal void Send(ZPackage package)
    {
        byte[] data = package.GetArray();
        var stream = Socket.GetStream();
        stream.Write(BitConverter.GetBytes(data.Length), 0, 4);
        stream.Write(data, 0, data.Length);
    }

    /// <summary>
    /// Reads what has arrived and returns each whole message; false once the other side closed.
    /// </summary>
    internal bool Receive(List<ZPackage> messages)
    {
        var socket = Socket.Client;
        if (socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0)
            return false;
        if (socket.Available > 0)
        {
            byte[] buffer = new byte[socket.Available];
            Received.AddRange(new ArraySegment<byte>(buffer, 0, socket.Receive(buffer)));
        }
        while (Received.Count >= 4)
        {
            int length = BitConverter.ToInt32(Received.ToArray(), 0);
            if (Received.Count < 4 + length)
                break;
            messages.Add(new ZPackage(Received.GetRange(4, length).ToArray()));
            Received.RemoveRange(0, 4 + length);
        }
        return true;
    }
}

/// <summary>
/// RPCs by name: arguments go over the wire as a package, read back by the registered types.
/// </summary>
public sealed class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private readonly Dictionary<int, Delegate> methods = new Dictionary<int, Delegate>();
    private readonly ZNet net;

    internal ZRoutedRpc(ZNet net) { this.net = net; }

    public void Register(string name, Action<long> method) { methods[name.GetStableHashCode()] = method; }
    public void Register<T>(string name, Action<long, T> method) { methods[name.GetStableHashCode()] = method; }
    public void Register<T, U>(string name, Action<long, T, U> method) { methods[name.GetStableHashCode()] = method; }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        var args = new ZPackage();
        foreach (object value in parameters)
        {
            switch (value)
            {
            case bool b: args.Write(b); break;
            case int i: args.Write(i); break;
            case long l: args.Write(l); break;
            case string s: args.Write(s); break;
            case ZPackage p: args.Write(p); break;
            // Only bool, int, long, string and ZPackage arguments are accepted here, and any other
            // type, such as a float, throws. The game's RPC serializer also takes floats, vectors,
            // ZDOIDs and more.
            default: throw new ArgumentException("Unsupported RPC argument " + value?.GetType());
            }
        }
        if (targetPeerID == net.GetUID())
        {
            Handle(net.GetUID(), methodName.GetStableHashCode(), args);
            return;
        }
        // There is no broadcast target here, unlike the game, which sends a call aimed at
        // Everybody (0) to every peer. A target that matches no peer, 0 included, goes only to the
        // server peer, and on the server it is dropped. It can also reach a connected peer that
        // has not introduced itself yet, because that peer's uid is still 0.
        ZNetPeer peer = net.GetPeer(targetPeerID) ?? net.GetServerPeer();
        if (peer == null)
            return;
        var message = new ZPackage();
        message.Write(1);
        message.Write(net.GetUID());
        message.Write(targetPeerID);
        message.Write(methodName.GetStableHashCode());
        message.Write(args);
        peer.Send(message);
    }

    internal void Handle(long sender, int method, ZPackage args)
    {
        if (!methods.TryGetValue(method, out Delegate handler))
            return;
        Type[] types = handler.GetType().GetGenericArguments();
        var values = new object[types.Length];
        values[0] = sender;
        for (int i = 1; i < types.Length; i++)
            values[i] = types[i] == typeof(bool) ? args.ReadBool() : types[i] == typeof(int) ? args.ReadInt() :
                types[i] == typeof(long) ? args.ReadLong() : types[i] == typeof(string) ? (object)args.ReadString() :
                args.ReadPackage();
        handler.DynamicInvoke(values);
    }
}

/// <summary>
/// The session: a server listens on 127.0.0.1 at m_serverPort (0 picks a free port, then
/// GetListenPort tells it), a client connects to m_serverHost:m_serverPort. The host sets these
/// before adding the component.
/// </summary>
public sealed class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static bool m_isServer = true, m_isDedicated;
    public static string m_serverHost, m_worldName = "Dedicated";
    public static int m_serverPort;
    private static readonly System.Random Ids = new System.Random();
    private readonly List<ZNetPeer> peers = new List<ZNetPeer>();
    private long uid;
    private TcpListener listener;
    private string worldName;
    private long sentPlayerID;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        uid = 1L + (long)(Ids.NextDouble() * long.MaxValue / 2);
        ZDOMan.instance = new ZDOMan(uid);
        ZRoutedRpc.instance = new ZRoutedRpc(this);
        WorldGenerator.instance = new WorldGenerator();
        if (m_isServer)
        {
            worldName = m_worldName;
            listener = new TcpListener(IPAddress.Loopback, m_serverPort);
            listener.Start();
            return;
        }
        var peer = new ZNetPeer(new TcpClient(m_serverHost, m_serverPort) { NoDelay = true });
        peers.Add(peer);
        SendPeerInfo(peer);
    }

    private void OnDestroy()
    {
        StopAll();
        if (instance == this)
            instance = null;
    }

    private void Update()
    {
        while (listener != null && listener.Pending())
        {
            var peer = new ZNetPeer(listener.AcceptTcpClient());
            peer.Socket.NoDelay = true;
            peers.Add(peer);
        }
        Player player = Player.m_localPlayer;
        if (!m_isServer && player && player.GetPlayerID() != sentPlayerID && GetServerPeer() != null)
        {
            sentPlayerID = player.GetPlayerID();
            SendPeerInfo(GetServerPeer());
        }
        foreach (var peer in peers.ToArray())
        {
            var messages = new List<ZPackage>();
            bool open;
            try { open = peer.Receive(messages); }
            catch (IOException) { open = false; }
            catch (SocketException) { open = false; }
            foreach (var message in messages)
                Handle(peer, message);
            if (!open && peers.Contains(peer))
                Disconnect(peer);
        }
    }

    private void SendPeerInfo(ZNetPeer peer)
    {
        Player player = Player.m_localPlayer;
        var info = new ZPackage();
        info.Write(0);
        info.Write(uid);
        info.Write(player ? player.GetPlayerID() : 0L);
        ZDOID character = player ? player.GetZDOID() : ZDOID.None;
        info.Write(character.UserID);
        info.Write(character.ID);
        info.Write(worldName ?? "");
        info.Write(m_isDedicated);
        peer.Send(info);
    }

    private void Handle(ZNetPeer peer, ZPackage message)
    {
        if (message.ReadInt() == 1)
        {
            long sender = message.ReadLong();
            long target = message.ReadLong();
            int method = message.ReadInt();
            if (peer.Ready && target == uid)
                ZRoutedRpc.instance?.Handle(sender, method, message.ReadPackage());
            return;
        }
        peer.m_uid = message.ReadLong();
        peer.m_playerID = message.ReadLong();
        peer.m_characterID = new ZDOID(message.ReadLong(), message.ReadUInt());
        string world = message.ReadString();
        if (!m_isServer)
            worldName = world;
        else if (!peer.Ready)
            SendPeerInfo(peer);
        if (!peer.Ready)
            Console.WriteLine(m_isServer ? "[net] peer " + peer.m_uid + " joined" : "[net] connected to world " + world);
        peer.Ready = true;
    }

    public long GetUID() { return uid; }
    public bool IsServer() { return m_isServer; }
    public bool IsDedicated() { return m_isServer && m_isDedicated; }
    public string GetWorldName() { return worldName; }
    public int GetListenPort() { return ((IPEndPoint)listener.LocalEndpoint).Port; }
    public List<ZNetPeer> GetPeers() { return peers; }
    public ZNetPeer GetServerPeer() { return m_isServer || peers.Count == 0 ? null : peers[0]; }
    public ZNetPeer GetPeer(long peerUid) { return peers.Find(peer => peer.m_uid == peerUid); }

    /// <summary>
    /// Network time: the world starts at noon of day 1 and runs with the real clock.
    /// </summary>
    public double GetTimeSeconds() { return 2700.0 + Time.realtimeSinceStartupAsDouble; }
    public DateTime GetTime() { return new DateTime(2000, 1, 1).AddSeconds(GetTimeSeconds()); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer)
    {
        if (!peers.Remove(peer))
            return;
        peer.Socket.Client.Shutdown(SocketShutdown.Both);
        peer.Socket.Close();
        Console.WriteLine(m_isServer ? "[net] peer " + peer.m_uid + " left" : "[net] disconnected from server");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopAll()
    {
        foreach (var peer in peers.ToArray())
            Disconnect(peer);
        listener?.Stop();
        listener = null;
    }
}
