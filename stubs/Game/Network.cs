// Stand-in for the game's network (ZPackage, ISocket, ZRpc, ZNetPeer, ZRoutedRpc, ZNet), scene and
// world (ZNetScene, ZoneSystem): a plain routed RPC over loopback TCP between processes. Alone the
// world is a single-player server; SetServer opens it on 127.0.0.1, SetServerHost joins one. Each
// connection's reader thread queues what arrives; ZNet.Update handles it on the main thread.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BepInEx;
using UnityEngine;

public enum GlobalKeys { DeathSkillsReset }

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;
    public ZPackage() : this(Array.Empty<byte>()) { }
    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8, true);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8, true);
    }
    public void Write(int data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data);
    public void Write(byte[] data) { m_writer.Write(data.Length); m_writer.Write(data); }
    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public int Size() => (int)m_stream.Length;
    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int pos) => m_stream.Position = pos;
    public byte[] GetArray() => m_stream.ToArray();
}

public interface ISocket
{
    /// <summary>The remote end's platform id (on the host: the one the client gave in its hello).</summary>
    string GetHostName();
    void Send(ZPackage package);
    /// <summary>The next received package, or null.</summary>
    ZPackage Recv();
    bool IsConnected();
    void Close();
}

/// <summary>A TCP connection carrying packages as a length and their bytes.</summary>
public class ZSocket : ISocket
{
    private readonly TcpClient m_client;
    private readonly NetworkStream m_stream;
    private readonly ConcurrentQueue<ZPackage> m_received = new ConcurrentQueue<ZPackage>();
    private volatile bool m_closed;
    internal string m_hostName = "";
    public ZSocket(TcpClient client)
    {
        m_client = client;
        m_client.NoDelay = true;
        m_stream = client.GetStream();
        new Thread(Receive) { IsBackground = true }.Start();
    }
    public string GetHostName() => m_hostName;
    public void Send(ZPackage package)
    {
        byte[] data = package.GetArray();
        try { m_stream.Write(BitConverter.GetBytes(data.Length)); m_stream.Write(data); }
        catch (Exception) { m_closed = true; }
    }
    public ZPackage Recv() => m_received.TryDequeue(out var package) ? package : null;
    public bool IsConnected() => !m_closed;
    public void Close() { m_closed = true; m_client.Close(); }
    private void Receive()
    {
        try
        {
            var reader = new BinaryReader(m_stream);
            while (true)
            {
                int length = reader.ReadInt32();
                byte[] data = reader.ReadBytes(length);
                if (data.Length != length) break;
                m_received.Enqueue(new ZPackage(data));
            }
        }
        catch (Exception) { }
        m_closed = true;
    }
}

/// <summary>Named calls on one connection, each carrying one package.</summary>
public class ZRpc
{
    private readonly ISocket m_socket;
    private readonly Dictionary<string, Action<ZRpc, ZPackage>> m_functions = new Dictionary<string, Action<ZRpc, ZPackage>>();
    public ZRpc(ISocket socket) { m_socket = socket; }
    public ISocket GetSocket() => m_socket;
    public void Register(string name, Action<ZRpc, ZPackage> f) => m_functions[name] = f;
    public void Invoke(string method, ZPackage package)
    {
        var frame = new ZPackage();
        frame.Write(method);
        frame.Write(package.GetArray());
        m_socket.Send(frame);
    }
    /// <summary>Handles what arrived since the last call; false once the connection is closed.</summary>
    public bool Update()
    {
        bool connected = m_socket.IsConnected();
        for (ZPackage frame; (frame = m_socket.Recv()) != null;)
            if (m_functions.TryGetValue(frame.ReadString(), out var f)) f(this, new ZPackage(frame.ReadByteArray()));
        return connected;
    }
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName;
    public ZRpc m_rpc;
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private readonly Dictionary<string, Action<long, ZPackage>> m_functions = new Dictionary<string, Action<long, ZPackage>>();
    public void Register<T>(string name, Action<long, T> f) where T : ZPackage => m_functions[name] = (sender, pkg) => f(sender, (T)pkg);
    /// <summary>Carries the package in parameters[0] to the peer with this uid.</summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        Route(ZNet.GetUID(), targetPeerID, methodName, ((ZPackage)parameters[0]).GetArray());

    /// <summary>Handles a call meant for this peer; the server passes others on to their peer, a client sends them to the server.</summary>
    internal void Route(long sender, long target, string method, byte[] data)
    {
        if (target == ZNet.GetUID())
        {
            if (m_functions.TryGetValue(method, out var f)) f(sender, new ZPackage(data));
            return;
        }
        var peer = ZNet.instance.IsServer() ? ZNet.instance.GetPeer(target) : ZNet.instance.GetServerPeer();
        if (peer == null) return;
        var package = new ZPackage();
        package.Write(sender); package.Write(target); package.Write(method); package.Write(data);
        peer.m_rpc.Invoke("RoutedRPC", package);
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static readonly long m_uid = new System.Random().NextInt64(1, long.MaxValue);
    private static bool m_isServer = true, m_openServer;
    private static string m_serverHost, m_platformId;
    private static int m_port;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly ConcurrentQueue<TcpClient> m_accepted = new ConcurrentQueue<TcpClient>();
    private HashSet<string> m_adminList = new HashSet<string>();
    private TcpListener m_listener;
    private bool m_peerInfoSent;

    /// <summary>Before the world is made: host it, open to clients on 127.0.0.1:port when openServer (port 0: any free one).</summary>
    public static void SetServer(bool openServer, int port) { m_isServer = true; m_openServer = openServer; m_port = port; }
    /// <summary>Before the world is made: join the host at host:port as the player with this platform id.</summary>
    public static void SetServerHost(string host, int port, string platformId) { m_isServer = false; m_serverHost = host; m_port = port; m_platformId = platformId; }

    private void Awake()
    {
        instance = this;
        ZRoutedRpc.instance = new ZRoutedRpc();
        if (m_isServer)
        {
            string admins = Path.Combine(Paths.GameRootPath, "adminlist.txt");
            if (File.Exists(admins)) m_adminList = new HashSet<string>(File.ReadAllLines(admins).Select(l => l.Trim()).Where(l => l != "" && !l.StartsWith("//")));
            if (!m_openServer) return;
            m_listener = new TcpListener(IPAddress.Loopback, m_port);
            m_listener.Start();
            System.Console.WriteLine("Listening on 127.0.0.1:" + ((IPEndPoint)m_listener.LocalEndpoint).Port);
            new Thread(() => { try { while (true) m_accepted.Enqueue(m_listener.AcceptTcpClient()); } catch (Exception) { } }) { IsBackground = true }.Start();
            return;
        }
        var client = new TcpClient();
        client.Connect(m_serverHost, m_port);
        m_peers.Add(NewPeer(client));
    }

    private ZNetPeer NewPeer(TcpClient client)
    {
        var peer = new ZNetPeer { m_rpc = new ZRpc(new ZSocket(client)) };
        peer.m_rpc.Register("PeerInfo", (rpc, package) => RPC_PeerInfo(peer, package));
        peer.m_rpc.Register("RoutedRPC", (rpc, package) =>
        {
            long sender = package.ReadLong();
            // A client's calls carry its own uid, whatever it wrote.
            if (peer.m_uid != 0) ZRoutedRpc.instance.Route(m_isServer ? peer.m_uid : sender, package.ReadLong(), package.ReadString(), package.ReadByteArray());
        });
        return peer;
    }

    /// <summary>The client's hello (uid, player name, platform id); the host answers with its uid and name.</summary>
    private void RPC_PeerInfo(ZNetPeer peer, ZPackage package)
    {
        peer.m_uid = package.ReadLong();
        peer.m_playerName = package.ReadString();
        if (m_isServer)
        {
            ((ZSocket)peer.m_rpc.GetSocket()).m_hostName = package.ReadString();
            SendPeerInfo(peer, "");
            System.Console.WriteLine("Peer connected: " + peer.m_playerName + " [" + peer.m_uid + "]");
        }
        else System.Console.WriteLine("Connected to " + m_serverHost + ":" + m_port + ", host " + peer.m_playerName + " [" + peer.m_uid + "]");
    }

    private static void SendPeerInfo(ZNetPeer peer, string platformId)
    {
        var info = new ZPackage();
        info.Write(m_uid); info.Write(Player.m_localPlayer ? Player.m_localPlayer.GetPlayerName() : "Host"); info.Write(platformId);
        peer.m_rpc.Invoke("PeerInfo", info);
    }

    private void Update()
    {
        while (m_accepted.TryDequeue(out var client)) m_peers.Add(NewPeer(client));
        // A client says who it is once its character is there.
        if (!m_isServer && !m_peerInfoSent && Player.m_localPlayer) { SendPeerInfo(m_peers[0], m_platformId); m_peerInfoSent = true; }
        foreach (var peer in m_peers.ToList())
        {
            if (peer.m_rpc.Update()) continue;
            m_peers.Remove(peer);
            System.Console.WriteLine(m_isServer ? "Peer disconnected: " + peer.m_playerName + " [" + peer.m_uid + "]" : "Disconnected from the host");
        }
    }

    private void OnDestroy()
    {
        m_listener?.Stop();
        foreach (var peer in m_peers) peer.m_rpc.GetSocket().Close();
        if (instance == this) { instance = null; ZRoutedRpc.instance = null; }
    }

    public static long GetUID() => m_uid;
    public bool IsServer() => m_isServer;
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.FirstOrDefault();
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    /// <summary>The host's connected clients; a client's only peer is the host.</summary>
    public List<ZNetPeer> GetPeers() => new List<ZNetPeer>(m_peers);
    /// <summary>Whether this platform id is in the host's adminlist.txt.</summary>
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    private void Awake() => instance = this;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public readonly HashSet<string> m_globalKeys = new HashSet<string>();
    private void Awake() => instance = this;
    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key.ToString());
}
