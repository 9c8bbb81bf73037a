// Stand-in for the game's networking between machines: a TCP socket (ZTcpSocket) carrying whole packages framed by
// their length, and ZNet's hosting (listening on 127.0.0.1) and joining, with a hello from each side (peer id, name,
// the host's clock and world) and the players shared: each machine sends its own player's ZDO (the host sends every
// player's), and the other shows it as a player it doesn't own. Other objects are not shared. Sockets only read and
// write on their own threads; everything that was received is handled on the main thread, in ZNet's frame.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using Object = UnityEngine.Object;

// One TCP connection. A package goes as 4 bytes of length (little-endian) and its bytes. Each end first sends its own
// name, which is the other end's GetHostName. The reader thread only queues what came in; Recv takes it on the main
// thread. Send queues for the writer thread, so GetSendQueueSize is the bytes not yet written to the connection.
public class ZTcpSocket : ISocket
{
    private const int MaxPackage = 64 << 20;
    private readonly TcpClient m_client;
    private readonly NetworkStream m_stream;
    private readonly ConcurrentQueue<byte[]> m_inbox = new ConcurrentQueue<byte[]>();
    private readonly Queue<byte[]> m_outbox = new Queue<byte[]>();
    private int m_queued;
    private volatile string m_hostName;
    private volatile bool m_open = true;
    private volatile bool m_alive = true;

    public ZTcpSocket(TcpClient client, string ownName)
    {
        m_client = client;
        m_client.NoDelay = true;
        m_stream = client.GetStream();
        var hello = new ZPackage();
        hello.Write(ownName ?? "");
        Queue(hello.GetArray());
        new Thread(ReadLoop) { IsBackground = true, Name = "ZTcpSocket read" }.Start();
        new Thread(WriteLoop) { IsBackground = true, Name = "ZTcpSocket write" }.Start();
    }

    // Connects to 127.0.0.1:port; throws a SocketException when nobody listens there.
    public static ZTcpSocket Connect(int port, string ownName)
    {
        var client = new TcpClient(AddressFamily.InterNetwork);
        try
        {
            client.Connect(IPAddress.Loopback, port);
        }
        catch
        {
            client.Dispose();
            throw;
        }
        return new ZTcpSocket(client, ownName);
    }

    public bool IsConnected() => m_open && m_alive;

    public void Send(ZPackage pkg)
    {
        if (IsConnected()) Queue(pkg.GetArray());
    }

    public ZPackage Recv() => m_inbox.TryDequeue(out var data) ? new ZPackage(data) : null;
    public bool GotNewData() => !m_inbox.IsEmpty;

    public int GetSendQueueSize()
    {
        lock (m_outbox) return m_queued;
    }

    public string GetHostName() => m_hostName ?? "";

    // What was queued still goes out; then the connection closes.
    public void Close()
    {
        lock (m_outbox)
        {
            m_open = false;
            Monitor.PulseAll(m_outbox);
        }
    }

    private void Queue(byte[] data)
    {
        lock (m_outbox)
        {
            m_outbox.Enqueue(data);
            m_queued += data.Length;
            Monitor.PulseAll(m_outbox);
        }
    }

    private void ReadLoop()
    {
        try
        {
            var head = new byte[4];
            while (Fill(head))
            {
                int size = BitConverter.ToInt32(head, 0);
                if (size < 0 || size > MaxPackage) throw new InvalidDataException("a package of " + size + " bytes");
                var data = new byte[size];
                if (!Fill(data)) break;
                if (m_hostName == null) m_hostName = new ZPackage(data).ReadString();
                else m_inbox.Enqueue(data);
            }
        }
        catch (Exception)
        {
            // the connection broke or was closed
        }
        lock (m_outbox)
        {
            m_alive = false;
            Monitor.PulseAll(m_outbox);
        }
    }

    private bool Fill(byte[] buffer)
    {
        for (int got = 0; got < buffer.Length;)
        {
            int n = m_stream.Read(buffer, got, buffer.Length - got);
            if (n <= 0) return false;
            got += n;
        }
        return true;
    }

    private void WriteLoop()
    {
        try
        {
            while (true)
            {
                byte[] data;
                lock (m_outbox)
                {
                    while (m_outbox.Count == 0 && m_open && m_alive) Monitor.Wait(m_outbox);
                    if (m_outbox.Count == 0 || !m_alive) break;
                    data = m_outbox.Peek();
                }
                var frame = new byte[4 + data.Length];
                BitConverter.GetBytes(data.Length).CopyTo(frame, 0);
                data.CopyTo(frame, 4);
                m_stream.Write(frame, 0, frame.Length);
                lock (m_outbox)
                {
                    m_outbox.Dequeue();
                    m_queued -= data.Length;
                }
            }
        }
        catch (Exception)
        {
            // the connection broke
        }
        m_alive = false;
        m_client.Close();
    }
}

public partial class ZNet
{
    private TcpListener m_listener;
    private string m_ownName = "";
    private readonly List<ZNetPeer> m_joining = new List<ZNetPeer>();
    private readonly List<ZDOID> m_gone = new List<ZDOID>();
    private float m_lastClockSent = float.MinValue;

    // A host (m_isServer) listens on 127.0.0.1:port; ownName is its player's name, which joining machines see.
    public void Host(int port, string ownName)
    {
        if (!m_isServer) throw new InvalidOperationException("Only a server hosts: boot the world with server true.");
        if (m_listener != null) throw new InvalidOperationException("Already hosting.");
        m_ownName = ownName ?? "";
        var listener = new TcpListener(IPAddress.Loopback, port);
        try
        {
            listener.Start();
        }
        catch (SocketException e)
        {
            throw new IOException("Can't host on 127.0.0.1:" + port + ": " + e.Message, e);
        }
        m_listener = listener;
        ZLog.Log("Hosting on 127.0.0.1:" + port);
    }

    // A joining machine (not m_isServer) connects to the host on 127.0.0.1:port as ownName, trying for up to
    // 10 s, and waits up to 5 s for the host's hello, which the next frame handles (the host becomes a peer then).
    public void Join(int port, string ownName)
    {
        if (m_isServer) throw new InvalidOperationException("A machine that joins is booted with server false.");
        if (GetServerPeer() != null || m_joining.Count > 0) throw new InvalidOperationException("Already joined.");
        m_ownName = ownName ?? "";
        var until = DateTime.UtcNow.AddSeconds(10);
        ZTcpSocket socket = null;
        while (socket == null)
        {
            try
            {
                socket = ZTcpSocket.Connect(port, m_ownName);
            }
            catch (SocketException e)
            {
                if (DateTime.UtcNow > until) throw new IOException("Nobody hosts on 127.0.0.1:" + port + " (tried for 10 s)", e);
                Thread.Sleep(200);
            }
        }
        Connected(socket, true);
        for (int i = 0; i < 100 && !socket.GotNewData() && socket.IsConnected(); i++) Thread.Sleep(50);
        ZLog.Log("Connected to 127.0.0.1:" + port);
    }

    private void StopNetwork()
    {
        m_listener?.Stop();
        m_listener = null;
        foreach (var peer in m_joining) peer.m_rpc.Dispose();
        m_joining.Clear();
    }

    // Takes in new connections and serves the ones whose hello hasn't come yet.
    private void UpdateNetwork()
    {
        while (m_listener != null && m_listener.Pending()) Connected(new ZTcpSocket(m_listener.AcceptTcpClient(), m_ownName), false);
        foreach (var peer in m_joining.ToList())
            if (!peer.m_rpc.Update() && m_joining.Remove(peer))
            {
                peer.m_rpc.Dispose();
                ZLog.LogWarning("A connection closed before its hello");
            }
    }

    // Both ends say hello first: peer id, player name, clock, world.
    private void Connected(ISocket socket, bool toServer)
    {
        var peer = new ZNetPeer(socket, toServer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", (rpc, pkg) => RPC_PeerInfo(peer, pkg));
        m_joining.Add(peer);
        var hello = new ZPackage();
        hello.Write(m_uid);
        hello.Write(m_ownName);
        hello.Write(m_netTime);
        hello.Write(m_worldUID);
        hello.Write(m_worldName);
        peer.m_rpc.Invoke("PeerInfo", hello);
    }

    // The other side's hello: the peer is added (m_onNewPeer runs) and players are shared with it from now on.
    // A joined machine takes the host's clock and world.
    private void RPC_PeerInfo(ZNetPeer peer, ZPackage pkg)
    {
        if (!m_joining.Remove(peer)) return;
        peer.m_uid = pkg.ReadLong();
        peer.m_playerName = pkg.ReadString();
        double time = pkg.ReadDouble();
        long worldUID = pkg.ReadLong();
        string worldName = pkg.ReadString();
        if (peer.m_server)
        {
            SetNetTime(time);
            m_worldUID = worldUID;
            m_worldName = worldName;
        }
        peer.m_zdoRevisions = new Dictionary<ZDOID, uint>();
        peer.m_rpc.Register<ZPackage>("ZDOData", (rpc, data) => RPC_ZDOData(peer, data));
        ZLog.Log(peer.m_server ? "Joined " + peer.m_playerName + "'s world " + m_worldName : peer.m_playerName + " joined");
        AddPeer(peer);
    }

    // To each peer that said hello: the players' ZDOs it doesn't own that changed since it was last sent them (a
    // joined machine sends only its own), the players that left (from the host), and the host's clock each second.
    private void SendPlayers()
    {
        bool clock = m_isServer && Time.time - m_lastClockSent >= 1f;
        if (clock) m_lastClockSent = Time.time;
        var zdos = Player.GetAllPlayers().Select(p => p.GetComponent<ZNetView>()).Where(v => v != null && v.IsValid())
            .Select(v => v.GetZDO()).Where(z => m_isServer || z.IsOwner()).ToList();
        foreach (var peer in m_peers)
        {
            var sent = peer.m_zdoRevisions;
            if (sent == null || !peer.m_rpc.IsConnected()) continue;
            var changed = zdos.Where(z => z.GetOwner() != peer.m_uid && (!sent.TryGetValue(z.m_uid, out uint rev) || rev != z.DataRevision)).ToList();
            if (changed.Count == 0 && m_gone.Count == 0 && !clock) continue;
            var pkg = new ZPackage();
            pkg.Write(m_netTime);
            pkg.Write(changed.Count);
            foreach (var zdo in changed)
            {
                var data = new ZPackage();
                zdo.Serialize(data);
                pkg.Write(zdo.m_uid);
                pkg.Write(data);
                sent[zdo.m_uid] = zdo.DataRevision;
            }
            pkg.Write(m_gone.Count);
            foreach (var id in m_gone) pkg.Write(id);
            peer.m_rpc.Invoke("ZDOData", pkg);
        }
        m_gone.Clear();
    }

    // Players from another machine: a new one is made from its prefab on the ZDO (ZNetView.m_initZDO), a known one
    // takes the new values (the character follows its ZDO), one that left is taken out.
    private void RPC_ZDOData(ZNetPeer peer, ZPackage pkg)
    {
        double time = pkg.ReadDouble();
        if (peer.m_server) SetNetTime(time);
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            var id = pkg.ReadZDOID();
            var data = pkg.ReadPackage();
            var zdo = ZDOMan.instance.GetZDO(id);
            if (zdo != null && zdo.IsOwner()) continue;
            bool fresh = zdo == null;
            if (fresh) zdo = ZDOMan.instance.CreateNewZDO(id, Vector3.zero);
            zdo.Deserialize(data);
            if (zdo.GetOwner() == peer.m_uid)
            {
                peer.m_characterID = id;
                peer.m_refPos = zdo.GetPosition();
            }
            var prefab = fresh && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
            if (prefab == null) continue;
            ZNetView.m_initZDO = zdo;
            Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
            ZNetView.m_initZDO = null;
        }
        for (int n = pkg.ReadInt(); n > 0; n--) Forget(ZDOMan.instance.GetZDO(pkg.ReadZDOID()));
    }

    // A peer left: what it owned goes from this machine (and, from the host, from the others).
    private void Dropped(ZNetPeer peer)
    {
        if (peer.m_zdoRevisions == null) return;
        ZLog.Log(peer.m_server ? "The host " + peer.m_playerName + " closed the connection" : peer.m_playerName + " left");
        if (ZDOMan.instance == null) return;
        foreach (var zdo in ZDOMan.instance.GetAllZDOs())
            if (zdo.GetOwner() == peer.m_uid) Forget(zdo);
    }

    private void Forget(ZDO zdo)
    {
        if (zdo == null || zdo.IsOwner()) return;
        var view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
        ZDOMan.instance.DestroyZDO(zdo);
        if (view != null) Object.Destroy(view.gameObject);
        if (m_isServer) m_gone.Add(zdo.m_uid);
    }
}
