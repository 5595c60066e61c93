// Stand-in for the game's network (ZPackage, ZNet, ZNetPeer, ZRpc, ZRoutedRpc), scene and world
// (ZNetScene, ZoneSystem). PLACEHOLDER: single process only, replaced by the loopback TCP version.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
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
    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public int Size() => (int)m_stream.Length;
    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int pos) => m_stream.Position = pos;
    public byte[] GetArray() => m_stream.ToArray();
}

public interface ISocket { string GetHostName(); }

public class ZRpc
{
    private readonly ISocket m_socket;
    public ZRpc(ISocket socket) { m_socket = socket; }
    public ISocket GetSocket() => m_socket;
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
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (m_functions.TryGetValue(methodName, out var f)) f(ZNet.GetUID(), new ZPackage(((ZPackage)parameters[0]).GetArray()));
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private void Awake() { instance = this; ZRoutedRpc.instance = new ZRoutedRpc(); }
    private void OnDestroy() { if (instance == this) { instance = null; ZRoutedRpc.instance = null; } }
    public static long GetUID() => 1L;
    public bool IsServer() => true;
    public ZNetPeer GetServerPeer() => null;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public List<ZNetPeer> GetPeers() => new List<ZNetPeer>(m_peers);
    public bool IsAdmin(string hostName) => false;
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
