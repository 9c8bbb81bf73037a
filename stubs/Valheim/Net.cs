// Stand-in for the game's networking and object registry: ZPackage (real binary serialisation, gzip), ZRpc over a
// small socket interface (ISocket, with an in-process loopback pair; the TCP socket and ZNet's hosting and joining
// are in NetTcp.cs), ZRoutedRpc (routed calls with typed arguments, kept by the stable hash of their name), ZNet
// (time, world, peers, admin list), ZDO/ZDOMan (networked values), ZNetView and ZNetScene (prefab registry and live
// instances), plus the string hash and prefab-name helpers.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using UnityEngine;
using Object = UnityEngine.Object;

public static class StringExtensionMethods
{
    // FNV-1a over the text's UTF-16 units: the same text gives the same number in every process and on every machine.
    public static int GetStableHashCode(this string str)
    {
        // The game hashes its strings with a different algorithm, so these numbers don't match the
        // game's. Hashes taken from real save data or real game code won't find anything
        // registered here.
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str ?? "") hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}

public static class Utils
{
    // "Boar(Clone)" and "Boar (1)" both give "Boar".
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int cut = name.IndexOf('(');
        return (cut >= 0 ? name.Substring(0, cut) : name).Trim();
    }
}

public static class ZLog
{
    public static void Log(object o) => System.Console.WriteLine(o);
    public static void LogWarning(object o) => System.Console.WriteLine("[Warning] " + o);
    public static void LogError(object o) => System.Console.WriteLine("[Error] " + o);
}

// A growable byte buffer with one read/write position; writing appends, reading starts where the position is.
public class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public ZPackage(string base64) : this(Convert.FromBase64String(base64 ?? ""))
    {
    }

    public void Clear()
    {
        m_writer.Flush();
        m_stream.SetLength(0);
        m_stream.Position = 0;
    }

    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(ulong data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(byte data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");

    public void Write(byte[] array)
    {
        m_writer.Write(array.Length);
        m_writer.Write(array);
    }

    public void Write(ZPackage pkg) => Write(pkg.GetArray());

    public void Write(Vector3 v)
    {
        Write(v.x);
        Write(v.y);
        Write(v.z);
    }

    public void Write(Quaternion q)
    {
        Write(q.x);
        Write(q.y);
        Write(q.z);
        Write(q.w);
    }

    public void Write(ZDOID id)
    {
        Write(id.UserID);
        Write(id.ID);
    }

    // The package's bytes gzipped, written as one byte array.
    public void WriteCompressed(ZPackage pkg)
    {
        byte[] raw = pkg.GetArray();
        using (var packed = new MemoryStream())
        {
            using (var gzip = new GZipStream(packed, System.IO.Compression.CompressionLevel.Optimal, true))
            {
                gzip.Write(raw, 0, raw.Length);
            }
            Write(packed.ToArray());
        }
    }

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public ulong ReadULong() => m_reader.ReadUInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public byte ReadByte() => m_reader.ReadByte();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(ReadLong(), ReadUInt());

    public ZPackage ReadCompressedPackage()
    {
        using (var gzip = new GZipStream(new MemoryStream(ReadByteArray()), CompressionMode.Decompress))
        using (var raw = new MemoryStream())
        {
            gzip.CopyTo(raw);
            return new ZPackage(raw.ToArray());
        }
    }

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int pos) => m_stream.Position = pos;
    public int Size()
    {
        m_writer.Flush();
        return (int)m_stream.Length;
    }

    // One RPC argument, by its runtime type.
    public void WriteObject(object value)
    {
        switch (value)
        {
            case int v: Write(v); break;
            case uint v: Write(v); break;
            case long v: Write(v); break;
            case ulong v: Write(v); break;
            case float v: Write(v); break;
            case double v: Write(v); break;
            case bool v: Write(v); break;
            case byte v: Write(v); break;
            case string v: Write(v); break;
            case byte[] v: Write(v); break;
            case ZPackage v: Write(v); break;
            case Vector3 v: Write(v); break;
            case Quaternion v: Write(v); break;
            case ZDOID v: Write(v); break;
            case IList<string> v:
                Write(v.Count);
                foreach (string s in v) Write(s);
                break;
            default: throw new ArgumentException("ZPackage can't send a " + (value == null ? "null" : value.GetType().Name));
        }
    }

    // One RPC argument of the handler's parameter type.
    public object ReadObject(Type type)
    {
        if (type == typeof(int)) return ReadInt();
        if (type == typeof(uint)) return ReadUInt();
        if (type == typeof(long)) return ReadLong();
        if (type == typeof(ulong)) return ReadULong();
        if (type == typeof(float)) return ReadSingle();
        if (type == typeof(double)) return ReadDouble();
        if (type == typeof(bool)) return ReadBool();
        if (type == typeof(byte)) return ReadByte();
        if (type == typeof(string)) return ReadString();
        if (type == typeof(byte[])) return ReadByteArray();
        if (type == typeof(ZPackage)) return ReadPackage();
        if (type == typeof(Vector3)) return ReadVector3();
        if (type == typeof(Quaternion)) return ReadQuaternion();
        if (type == typeof(ZDOID)) return ReadZDOID();
        if (type == typeof(List<string>) || type == typeof(string[]))
        {
            var list = new List<string>();
            for (int n = ReadInt(); n > 0; n--) list.Add(ReadString());
            return type == typeof(string[]) ? (object)list.ToArray() : list;
        }
        throw new ArgumentException("ZPackage can't read a " + type.Name);
    }

    // Reads a handler's arguments (after the first, which the caller gives) and calls it.
    internal static void Call(Delegate handler, object first, ZPackage pkg)
    {
        var parameters = handler.GetType().GetMethod("Invoke").GetParameters();
        var args = new object[parameters.Length];
        args[0] = first;
        for (int i = 1; i < parameters.Length; i++) args[i] = pkg.ReadObject(parameters[i].ParameterType);
        try
        {
            handler.DynamicInvoke(args);
        }
        catch (TargetInvocationException e) when (e.InnerException != null)
        {
            ExceptionDispatchInfo.Capture(e.InnerException).Throw();
        }
    }
}

// A connection that carries whole packages. The game plugs a TCP socket in here; ZLoopSocket is the in-process pair.
public interface ISocket
{
    bool IsConnected();
    void Send(ZPackage pkg);
    ZPackage Recv();
    bool GotNewData();
    int GetSendQueueSize();
    // The other end's name: on the host's end of a connection, the joining player's name.
    string GetHostName();
    void Close();
}

// Two ends in one process: what one sends the other receives, in order.
public class ZLoopSocket : ISocket
{
    private readonly Queue<byte[]> m_inbox = new Queue<byte[]>();
    private ZLoopSocket m_other;
    private string m_otherName;
    private bool m_open = true;

    // a.GetHostName() gives nameB and b.GetHostName() gives nameA.
    public static void Pair(string nameA, string nameB, out ZLoopSocket a, out ZLoopSocket b)
    {
        a = new ZLoopSocket { m_otherName = nameB };
        b = new ZLoopSocket { m_otherName = nameA };
        a.m_other = b;
        b.m_other = a;
    }

    public bool IsConnected() => m_open && m_other != null && m_other.m_open;

    public void Send(ZPackage pkg)
    {
        if (IsConnected()) m_other.m_inbox.Enqueue(pkg.GetArray());
    }

    public ZPackage Recv() => m_inbox.Count > 0 ? new ZPackage(m_inbox.Dequeue()) : null;
    public bool GotNewData() => m_inbox.Count > 0;
    // What this end sent that the other end has not read yet.
    public int GetSendQueueSize() => m_other == null ? 0 : m_other.m_inbox.Sum(b => b.Length);
    public string GetHostName() => m_otherName;
    public void Close() => m_open = false;
}

// Routed calls are kept as these; ZRoutedRpc and ZNetView hold them by the stable hash of the name.
public interface RoutedMethodBase
{
    void Invoke(long rpc, ZPackage pkg);
}

internal sealed class RoutedMethod : RoutedMethodBase
{
    private readonly Delegate m_action;
    public RoutedMethod(Delegate action) { m_action = action; }
    public void Invoke(long rpc, ZPackage pkg) => ZPackage.Call(m_action, rpc, pkg);
}

// Direct calls over one connection: a message is the name's hash followed by the arguments.
public class ZRpc : IDisposable
{
    public interface RpcMethodBase
    {
        void Invoke(ZRpc rpc, ZPackage pkg);
    }

    private sealed class RpcMethod : RpcMethodBase
    {
        private readonly Delegate m_action;
        public RpcMethod(Delegate action) { m_action = action; }
        public void Invoke(ZRpc rpc, ZPackage pkg) => ZPackage.Call(m_action, rpc, pkg);
    }

    private ISocket m_socket;
    private Dictionary<int, RpcMethodBase> m_functions = new Dictionary<int, RpcMethodBase>();

    public ZRpc(ISocket socket)
    {
        m_socket = socket;
    }

    public ISocket GetSocket() => m_socket;
    public bool IsConnected() => m_socket != null && m_socket.IsConnected();

    public void Register(string name, Action<ZRpc> f) => Add(name, f);
    public void Register<T>(string name, Action<ZRpc, T> f) => Add(name, f);
    public void Register<T, U>(string name, Action<ZRpc, T, U> f) => Add(name, f);
    public void Register<T, U, V>(string name, Action<ZRpc, T, U, V> f) => Add(name, f);
    public void Register<T, U, V, B>(string name, Action<ZRpc, T, U, V, B> f) => Add(name, f);
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    // Registering a name again replaces its handler.
    private void Add(string name, Delegate f)
    {
        int hash = name.GetStableHashCode();
        m_functions.Remove(hash);
        m_functions.Add(hash, new RpcMethod(f));
    }

    public void Invoke(string method, params object[] parameters)
    {
        if (!IsConnected()) return;
        var pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        foreach (object p in parameters) pkg.WriteObject(p);
        m_socket.Send(pkg);
    }

    // Runs the handler of every message that came in; false once the connection is gone.
    public bool Update()
    {
        if (!IsConnected()) return false;
        while (m_socket.GotNewData())
        {
            var pkg = m_socket.Recv();
            if (pkg == null) break;
            int hash = pkg.ReadInt();
            if (!m_functions.TryGetValue(hash, out var method)) continue;
            try
            {
                method.Invoke(this, pkg);
            }
            catch (Exception e)
            {
                ZLog.LogError("RPC handler failed: " + e);
            }
        }
        return IsConnected();
    }

    public void Dispose() => m_socket?.Close();
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public bool m_server;
    public string m_playerName = "";
    public Vector3 m_refPos;
    public ZDOID m_characterID = ZDOID.None;
    // Set once the peer's hello came over the network: the revisions of the players' ZDOs it has been sent.
    internal Dictionary<ZDOID, uint> m_zdoRevisions;

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }
}

// Calls routed by peer id: to one peer, to everybody (0), or to a networked object (a ZDO) on its owner.
// The host routes between its peers; a joined machine sends everything through the host.
public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    public Action<long> m_onNewPeer;

    public class RoutedRPCData
    {
        public long m_msgID;
        public long m_senderPeerID;
        public long m_targetPeerID;
        public ZDOID m_targetZDO = ZDOID.None;
        public int m_methodHash;
        public ZPackage m_parameters = new ZPackage();

        public void Serialize(ZPackage pkg)
        {
            pkg.Write(m_msgID);
            pkg.Write(m_senderPeerID);
            pkg.Write(m_targetPeerID);
            pkg.Write(m_targetZDO);
            pkg.Write(m_methodHash);
            pkg.Write(m_parameters);
        }

        public void Deserialize(ZPackage pkg)
        {
            m_msgID = pkg.ReadLong();
            m_senderPeerID = pkg.ReadLong();
            m_targetPeerID = pkg.ReadLong();
            m_targetZDO = pkg.ReadZDOID();
            m_methodHash = pkg.ReadInt();
            m_parameters = pkg.ReadPackage();
        }
    }

    private Dictionary<int, RoutedMethodBase> m_functions = new Dictionary<int, RoutedMethodBase>();
    private List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private bool m_server;
    private long m_id;
    private int m_rpcMsgID = 1;

    public ZRoutedRpc(bool server)
    {
        m_server = server;
    }

    public void SetUID(long uid) => m_id = uid;
    public long GetUID() => m_id;

    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("RoutedRPC", RPC_RoutedRPC);
        m_onNewPeer?.Invoke(peer.m_uid);
    }

    public void RemovePeer(ZNetPeer peer) => m_peers.Remove(peer);

    // A name can be registered once; take it out of m_functions first to register it again.
    public void Register(string name, Action<long> f) => Add(name, f);
    public void Register<T>(string name, Action<long, T> f) => Add(name, f);
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Add(name, f);
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => Add(name, f);
    private void Add(string name, Delegate f) => m_functions.Add(name.GetStableHashCode(), new RoutedMethod(f));

    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(Everybody, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
        => InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        var data = new RoutedRPCData
        {
            m_msgID = m_id + m_rpcMsgID++,
            m_senderPeerID = m_id,
            m_targetPeerID = targetPeerID,
            m_targetZDO = targetZDO,
            m_methodHash = methodName.GetStableHashCode()
        };
        foreach (object p in parameters) data.m_parameters.WriteObject(p);
        if (targetPeerID != m_id)
        {
            if (m_server) RouteRPC(data);
            else foreach (var peer in m_peers.ToList()) if (peer.m_server) Send(peer, data);
        }
        if (targetPeerID == m_id || targetPeerID == Everybody) HandleRoutedRPC(data);
    }

    private void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        var data = new RoutedRPCData();
        data.Deserialize(pkg);
        if (m_server && data.m_targetPeerID != m_id) RouteRPC(data);
        if (data.m_targetPeerID == m_id || data.m_targetPeerID == Everybody) HandleRoutedRPC(data);
    }

    private void RouteRPC(RoutedRPCData data)
    {
        foreach (var peer in m_peers.ToList())
            if (peer.m_uid != data.m_senderPeerID && (data.m_targetPeerID == Everybody || data.m_targetPeerID == peer.m_uid))
                Send(peer, data);
    }

    private static void Send(ZNetPeer peer, RoutedRPCData data)
    {
        var pkg = new ZPackage();
        data.Serialize(pkg);
        peer.m_rpc.Invoke("RoutedRPC", pkg);
    }

    public void HandleRoutedRPC(RoutedRPCData data)
    {
        data.m_parameters.SetPos(0);
        if (data.m_targetZDO.IsNone())
        {
            if (m_functions.TryGetValue(data.m_methodHash, out var method)) method.Invoke(data.m_senderPeerID, data.m_parameters);
            return;
        }
        var zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(data.m_targetZDO) : null;
        var view = zdo != null && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
        if (view != null) view.HandleRoutedRPC(data);
    }
}

// The session: time, world, server or joined, its peers and the admin list (adminlist.txt in the game folder).
public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;

    // Set before the object wakes (World.Boot does).
    public bool m_isServer = true;
    public string m_worldName = "World";
    public long m_worldUID;
    public string m_gameDir = "";

    private long m_uid;
    private double m_netTime;
    private float m_lastTime;
    private List<ZNetPeer> m_peers = new List<ZNetPeer>();

    private void Awake()
    {
        instance = this;
        m_peers = new List<ZNetPeer>();
        m_uid = (BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0) & long.MaxValue) | 1L;
        new ZDOMan(m_uid);
        ZRoutedRpc.instance = new ZRoutedRpc(m_isServer);
        ZRoutedRpc.instance.SetUID(m_uid);
        m_lastTime = Time.time;
    }

    private void OnDestroy()
    {
        foreach (var peer in m_peers) peer.m_rpc.Dispose();
        StopNetwork();
        if (instance != this) return;
        instance = null;
        ZRoutedRpc.instance = null;
        ZDOMan.instance = null;
    }

    private void Update()
    {
        float now = Time.time;
        m_netTime += Math.Max(0f, now - m_lastTime);
        m_lastTime = now;
        UpdateNetwork();
        foreach (var peer in m_peers.ToList())
            if (!peer.m_rpc.Update()) Disconnect(peer);
        SendPlayers();
    }

    public bool IsServer() => m_isServer;
    public long GetUID() => m_uid;
    public long GetWorldUID() => m_worldUID;
    public string GetWorldName() => m_worldName;
    public double GetTimeSeconds() => m_netTime;
    public void SetNetTime(double seconds) => m_netTime = seconds;

    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.FirstOrDefault(p => p.m_server);
    public int GetNrOfPlayers() => Math.Max(1, Player.GetAllPlayers().Count);

    // A connection that finished its hello: its calls are served each frame and routed calls reach it.
    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        ZRoutedRpc.instance?.AddPeer(peer);
    }

    public void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer)) return;
        ZRoutedRpc.instance?.RemovePeer(peer);
        peer.m_rpc.Dispose();
        Dropped(peer);
    }

    // Read from the file at each check, so an edit applies at once. One id a line; # starts a comment.
    public bool IsAdmin(string hostName)
    {
        string path = Path.Combine(m_gameDir ?? "", "adminlist.txt");
        if (string.IsNullOrEmpty(hostName) || !File.Exists(path)) return false;
        return File.ReadAllLines(path).Select(l => l.Trim()).Any(l => l.Length > 0 && !l.StartsWith("#") && l == hostName);
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

// The names of the ZDO values the game's objects use.
public static class ZDOVars
{
    public static readonly int s_follow = "follow".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_stack = "stack".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_pickedTime = "picked_time".GetStableHashCode();
}

// One networked object's values, kept by the hash of their name, with its owner (a peer id) and prefab hash.
public class ZDO
{
    public ZDOID m_uid;
    public uint DataRevision;
    private long m_owner;
    private int m_prefab;
    private bool m_valid = true;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();
    private Dictionary<int, Quaternion> m_quats = new Dictionary<int, Quaternion>();
    private Dictionary<int, byte[]> m_bytes = new Dictionary<int, byte[]>();

    public ZDO(ZDOID uid, Vector3 position)
    {
        m_uid = uid;
        m_position = position;
    }

    public bool IsValid() => m_valid;
    internal void Invalidate() => m_valid = false;

    public long GetOwner() => m_owner;
    public bool IsOwner() => m_owner != 0L && m_owner == ZDOMan.GetSessionID();
    public void SetOwner(long uid)
    {
        if (m_owner == uid) return;
        m_owner = uid;
        DataRevision++;
    }

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector3 GetPosition() => m_position;
    public Quaternion GetRotation() => m_rotation;

    public void SetPosition(Vector3 position)
    {
        if (m_position == position) return;
        m_position = position;
        DataRevision++;
    }

    public void SetRotation(Quaternion rotation)
    {
        m_rotation = rotation;
        DataRevision++;
    }

    private void Put<T>(Dictionary<int, T> map, int hash, T value)
    {
        if (map.TryGetValue(hash, out var had) && EqualityComparer<T>.Default.Equals(had, value)) return;
        map[hash] = value;
        DataRevision++;
    }

    private static T Take<T>(Dictionary<int, T> map, int hash, T defaultValue) => map.TryGetValue(hash, out var v) ? v : defaultValue;

    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Quaternion value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, byte[] value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, float value) => Put(m_floats, hash, value);
    public void Set(int hash, int value) => Put(m_ints, hash, value);
    public void Set(int hash, long value) => Put(m_longs, hash, value);
    public void Set(int hash, bool value) => Put(m_ints, hash, value ? 1 : 0);
    public void Set(int hash, string value) => Put(m_strings, hash, value ?? "");
    public void Set(int hash, Vector3 value) => Put(m_vec3, hash, value);
    public void Set(int hash, Quaternion value) => Put(m_quats, hash, value);
    public void Set(int hash, byte[] value) => Put(m_bytes, hash, value);

    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Take(m_floats, hash, defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Take(m_ints, hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Take(m_longs, hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Take(m_ints, hash, defaultValue ? 1 : 0) != 0;
    public string GetString(int hash, string defaultValue = "") => Take(m_strings, hash, defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Take(m_vec3, hash, defaultValue);
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => Take(m_quats, hash, defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Take(m_bytes, hash, defaultValue);

    // Everything but the id, for sending the object to another machine.
    public void Serialize(ZPackage pkg)
    {
        pkg.Write(m_owner);
        pkg.Write(m_prefab);
        pkg.Write(m_position);
        pkg.Write(m_rotation);
        Write(pkg, m_floats, pkg.Write);
        Write(pkg, m_ints, pkg.Write);
        Write(pkg, m_longs, pkg.Write);
        Write(pkg, m_strings, pkg.Write);
        Write(pkg, m_vec3, pkg.Write);
        Write(pkg, m_quats, pkg.Write);
        Write(pkg, m_bytes, pkg.Write);
    }

    public void Deserialize(ZPackage pkg)
    {
        m_owner = pkg.ReadLong();
        m_prefab = pkg.ReadInt();
        m_position = pkg.ReadVector3();
        m_rotation = pkg.ReadQuaternion();
        m_floats = Read(pkg, pkg.ReadSingle);
        m_ints = Read(pkg, pkg.ReadInt);
        m_longs = Read(pkg, pkg.ReadLong);
        m_strings = Read(pkg, pkg.ReadString);
        m_vec3 = Read(pkg, pkg.ReadVector3);
        m_quats = Read(pkg, pkg.ReadQuaternion);
        m_bytes = Read(pkg, pkg.ReadByteArray);
        DataRevision++;
    }

    private static void Write<T>(ZPackage pkg, Dictionary<int, T> map, Action<T> write)
    {
        pkg.Write(map.Count);
        foreach (var kv in map)
        {
            pkg.Write(kv.Key);
            write(kv.Value);
        }
    }

    private static Dictionary<int, T> Read<T>(ZPackage pkg, Func<T> read)
    {
        var map = new Dictionary<int, T>();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            int key = pkg.ReadInt();
            map[key] = read();
        }
        return map;
    }
}

// This machine's networked objects, by id. New objects belong to this session.
public class ZDOMan
{
    public static ZDOMan instance;
    private long m_sessionID;
    private uint m_nextUid = 1;
    private Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID)
    {
        instance = this;
        m_sessionID = sessionID;
    }

    public static long GetSessionID() => instance != null ? instance.m_sessionID : 0L;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = CreateNewZDO(new ZDOID(m_sessionID, m_nextUid++), position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(m_sessionID);
        return zdo;
    }

    // An object another machine made (its id and owner come from there).
    public ZDO CreateNewZDO(ZDOID uid, Vector3 position)
    {
        var zdo = new ZDO(uid, position);
        m_objectsByID[uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;
    public List<ZDO> GetAllZDOs() => m_objectsByID.Values.ToList();

    /// <summary>
    /// Removes the object only from this machine's table. The game's ZDOMan also tells its peers,
    /// so their copies are destroyed too.
    /// </summary>
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null) return;
        m_objectsByID.Remove(zdo.m_uid);
        zdo.Invalidate();
    }
}

// Ties a live object to its ZDO (made on Awake, or given by m_initZDO for an object another machine owns) and
// serves the routed calls aimed at that object.
[DefaultExecutionOrder(-100)]
public class ZNetView : MonoBehaviour
{
    public static ZDO m_initZDO;
    public static bool m_forceDisableInit;
    public bool m_persistent = true;
    private ZDO m_zdo;
    private Dictionary<int, RoutedMethodBase> m_functions = new Dictionary<int, RoutedMethodBase>();

    private void Awake()
    {
        m_functions = new Dictionary<int, RoutedMethodBase>();
        m_zdo = null;
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
            transform.position = m_zdo.GetPosition();
            transform.rotation = m_zdo.GetRotation();
        }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
        }
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public ZDO GetZDO() => m_zdo;
    public void ResetZDO() => m_zdo = null;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public void Register(string name, Action<long> f) => Add(name, f);
    public void Register<T>(string name, Action<long, T> f) => Add(name, f);
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Add(name, f);
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => Add(name, f);
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());
    private void Add(string name, Delegate f) => m_functions.Add(name.GetStableHashCode(), new RoutedMethod(f));

    // To the machine targetID (0: everybody), which runs it on its copy of this object.
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (IsValid() && ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
    }

    // To the object's owner.
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (IsValid()) InvokeRPC(m_zdo.GetOwner(), method, parameters);
    }

    public void HandleRoutedRPC(ZRoutedRpc.RoutedRPCData data)
    {
        if (m_functions.TryGetValue(data.m_methodHash, out var method)) method.Invoke(data.m_senderPeerID, data.m_parameters);
    }

    public void Destroy()
    {
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Object.Destroy(gameObject);
    }
}

// The registry of prefabs (by the stable hash of their name) and of the live networked objects.
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    private Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    /// <summary>
    /// This class never instantiates a prefab for a ZDO by itself; an instance is listed only when
    /// a ZNetView wakes. The game's ZNetScene creates and destroys instances every frame to match
    /// the ZDOs near the player.
    /// </summary>
    private Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_namedPrefabs = new Dictionary<int, GameObject>();
        m_instances = new Dictionary<ZDO, ZNetView>();
        foreach (var prefab in m_prefabs.Concat(m_nonNetViewPrefabs))
        {
            if (prefab == null) continue;
            int hash = prefab.name.GetStableHashCode();
            if (m_namedPrefabs.ContainsKey(hash)) ZLog.LogWarning("Two prefabs called " + prefab.name);
            else m_namedPrefabs.Add(hash, prefab);
        }
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name) => name == null ? null : GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var prefab) && prefab != null ? prefab : null;

    public void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    public void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (m_instances.TryGetValue(zdo, out var had) && ReferenceEquals(had, view)) m_instances.Remove(zdo);
    }

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out var view) && view != null ? view : null;
    public GameObject FindInstance(ZDOID id)
    {
        var view = ZDOMan.instance != null ? FindInstance(ZDOMan.instance.GetZDO(id)) : null;
        return view != null ? view.gameObject : null;
    }

    public List<ZNetView> GetAllInstances() => m_instances.Values.Where(v => v != null).ToList();

    // Takes a networked object out of the world: its ZDO (when this machine owns it) and the object.
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        var view = go.GetComponent<ZNetView>();
        var zdo = view != null ? view.GetZDO() : null;
        if (zdo != null)
        {
            m_instances.Remove(zdo);
            if (zdo.IsOwner() && ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(zdo);
            view.ResetZDO();
        }
        Object.Destroy(go);
    }
}
