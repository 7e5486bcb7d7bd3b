// Stand-in for the game's network layer (ZNet, ZNetPeer, ZRpc, ZRoutedRpc, ZSocket) over loopback TCP (game not available here)
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using UnityEngine;

public enum NetMode { Host, Server, Client }

public static class StringExtensionMethods
{
    // FNV-1a over the UTF-16 code units: the same name gives the same number in every process.
    public static int GetStableHashCode(this string str)
    {
        // The game's own GetStableHashCode uses a different algorithm, so a name hashed in this
        // stub gives a different number from the one the game computes for the same name.
        uint hash = 2166136261;
        foreach (char c in str)
        {
            hash = (hash ^ c) * 16777619;
        }
        return (int)hash;
    }
}

// Wire format: every frame is a 4-byte little-endian length N, then N bytes: one kind byte and its fields.
// Strings are BinaryWriter strings (7-bit length, UTF-8). Arguments: int count, then per argument a tag byte
// and its value (see WriteArgs).
internal enum NetFrame : byte { Hello = 1, Welcome = 2, Time = 3, Routed = 4, Rpc = 5 }

public class ZSocket
{
    private readonly Socket socket;
    private byte[] received = new byte[4096];
    private int receivedCount;
    private readonly MemoryStream pending = new MemoryStream();
    private readonly byte[] chunk = new byte[8192];
    internal string hostName = "";
    internal bool closed;

    internal ZSocket(Socket socket)
    {
        this.socket = socket;
        socket.Blocking = false;
        socket.NoDelay = true;
    }

    public string GetHostName() => hostName;

    internal void Send(byte[] payload)
    {
        if (closed)
        {
            return;
        }
        var length = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(length, payload.Length);
        pending.Write(length);
        pending.Write(payload);
        Flush();
    }

    internal void Flush()
    {
        if (closed || pending.Length == 0)
        {
            return;
        }
        byte[] data = pending.GetBuffer();
        int sent = socket.Send(data, 0, (int)pending.Length, SocketFlags.None, out SocketError error);
        if (error != SocketError.Success && error != SocketError.WouldBlock)
        {
            Close();
            return;
        }
        byte[] rest = data.AsSpan(sent, (int)pending.Length - sent).ToArray();
        pending.SetLength(0);
        pending.Write(rest);
    }

    // Reads what has arrived and returns the complete frames; the socket is closed when the other side is gone.
    internal List<byte[]> Receive()
    {
        var frames = new List<byte[]>();
        while (!closed && socket.Poll(0, SelectMode.SelectRead))
        {
            int n = socket.Receive(chunk, 0, chunk.Length, SocketFlags.None, out SocketError error);
            if (error == SocketError.WouldBlock)
            {
                break;
            }
            if (error != SocketError.Success || n == 0)
            {
                Close();
                break;
            }
            if (receivedCount + n > received.Length)
            {
                Array.Resize(ref received, Math.Max(received.Length * 2, receivedCount + n));
            }
            Buffer.BlockCopy(chunk, 0, received, receivedCount, n);
            receivedCount += n;
        }
        int offset = 0;
        while (receivedCount - offset >= 4)
        {
            int length = BinaryPrimitives.ReadInt32LittleEndian(received.AsSpan(offset));
            if (length <= 0)
            {
                Close();
                break;
            }
            if (receivedCount - offset - 4 < length)
            {
                break;
            }
            frames.Add(received.AsSpan(offset + 4, length).ToArray());
            offset += 4 + length;
        }
        Buffer.BlockCopy(received, offset, received, 0, receivedCount - offset);
        receivedCount -= offset;
        return frames;
    }

    internal void Close()
    {
        if (closed)
        {
            return;
        }
        closed = true;
        try
        {
            socket.Close();
        }
        catch (SocketException)
        {
        }
    }
}

public class ZRpc
{
    private readonly ZSocket m_socket;
    private readonly Dictionary<int, Action<ZRpc, object[]>> m_functions = new Dictionary<int, Action<ZRpc, object[]>>();

    internal ZRpc(ZSocket socket)
    {
        m_socket = socket;
    }

    public ZSocket GetSocket() => m_socket;

    public void Register<T>(string name, Action<ZRpc, T> f)
    {
        m_functions[name.GetStableHashCode()] = (rpc, args) => f(rpc, (T)args[0]);
    }

    public void Unregister(string name)
    {
        m_functions.Remove(name.GetStableHashCode());
    }

    public void Invoke(string method, params object[] parameters)
    {
        var w = ZNet.Writer(NetFrame.Rpc);
        w.Write(method);
        ZNet.WriteArgs(w, parameters);
        m_socket.Send(ZNet.Bytes(w));
    }

    internal void Handle(BinaryReader r)
    {
        string method = r.ReadString();
        object[] args = ZNet.ReadArgs(r);
        if (m_functions.TryGetValue(method.GetStableHashCode(), out var f))
        {
            f(this, args);
        }
    }
}

public class ZNetPeer
{
    public long m_uid;
    public ZRpc m_rpc;
    public ZSocket m_socket;
    public bool m_server;
    internal bool ready;

    internal ZNetPeer(ZSocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }

    public bool IsReady() => ready && !m_socket.closed;
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    public readonly Dictionary<int, Action<long, object[]>> m_functions = new Dictionary<int, Action<long, object[]>>();
    internal long m_id;
    private readonly ZNet net;

    internal ZRoutedRpc(ZNet net, long id)
    {
        this.net = net;
        m_id = id;
    }

    public void Register<T>(string name, Action<long, T> f)
    {
        m_functions[name.GetStableHashCode()] = (sender, args) => f(sender, (T)args[0]);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        Route(m_id, targetPeerID, methodName.GetStableHashCode(), parameters ?? new object[0], null);
    }

    // A server delivers to the target (relaying client-to-client calls); a client hands everything not meant
    // for itself to the server. Everybody runs on every peer and here.
    internal void Route(long sender, long target, int hash, object[] args, ZNetPeer from)
    {
        if (net.IsServer())
        {
            if (target == Everybody)
            {
                foreach (var peer in net.GetPeers().Where(p => p != from && p.IsReady()))
                {
                    Send(peer, sender, target, hash, args);
                }
                Handle(sender, hash, args);
            }
            else if (target == m_id)
            {
                Handle(sender, hash, args);
            }
            else
            {
                var peer = net.GetPeer(target);
                if (peer != null && peer.IsReady())
                {
                    Send(peer, sender, target, hash, args);
                }
            }
            return;
        }
        if (from != null || target == m_id)
        {
            Handle(sender, hash, args);
            return;
        }
        var server = net.GetServerPeer();
        if (server != null && server.IsReady())
        {
            Send(server, sender, target, hash, args);
        }
        if (target == Everybody)
        {
            Handle(sender, hash, args);
        }
    }

    private static void Send(ZNetPeer peer, long sender, long target, int hash, object[] args)
    {
        var w = ZNet.Writer(NetFrame.Routed);
        w.Write(sender);
        w.Write(target);
        w.Write(hash);
        ZNet.WriteArgs(w, args);
        peer.m_socket.Send(ZNet.Bytes(w));
    }

    private void Handle(long sender, int hash, object[] args)
    {
        if (m_functions.TryGetValue(hash, out var f))
        {
            f(sender, args);
        }
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private const long ServerUid = 1L;
    private NetMode mode;
    private int port;
    private string hostName = "";
    private readonly HashSet<string> admins = new HashSet<string>();
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private Socket listener;
    private Socket connecting;
    private float retryAt;
    private double m_netTime;
    private float timeSentAt = -1f;
    private float clock;

    public static ZNet Create(NetMode mode, int port, string[] admins, string hostName)
    {
        var net = new GameObject("_NetScene").AddComponent<ZNet>();
        net.mode = mode;
        net.port = port;
        net.hostName = hostName ?? "";
        net.admins.UnionWith(admins ?? new string[0]);
        ZRoutedRpc.instance = new ZRoutedRpc(net, mode == NetMode.Client ? 0L : ServerUid);
        if (mode == NetMode.Server || (mode == NetMode.Host && port > 0))
        {
            net.listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            net.listener.Bind(new IPEndPoint(IPAddress.Loopback, port));
            net.listener.Listen(16);
            net.listener.Blocking = false;
            Debug.Log("ZNet: listening on 127.0.0.1:" + port);
        }
        if (mode == NetMode.Client)
        {
            net.Connect();
        }
        return net;
    }

    private void Awake()
    {
        instance = this;
    }

    public bool IsServer() => mode != NetMode.Client;


    public ZNetPeer GetServerPeer() => m_peers.FirstOrDefault(p => p.m_server);

    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);

    public List<ZNetPeer> GetPeers() => m_peers;

    public double GetTimeSeconds() => m_netTime;

    public void SetTimeSeconds(double t)
    {
        if (IsServer())
        {
            m_netTime = t;
            timeSentAt = -1f;
        }
    }

    public bool IsAdmin(string hostName) => admins.Contains(hostName);

    private void Update()
    {
        float dt = Time.deltaTime;
        clock += dt;
        m_netTime += dt;
        Accept();
        if (connecting != null || (mode == NetMode.Client && m_peers.Count == 0 && clock >= retryAt && retryAt > 0f))
        {
            Connect();
        }
        foreach (var peer in m_peers.ToArray())
        {
            foreach (byte[] frame in peer.m_socket.Receive())
            {
                try
                {
                    Dispatch(peer, frame);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            peer.m_socket.Flush();
            if (peer.m_socket.closed)
            {
                m_peers.Remove(peer);
                Debug.Log(peer.m_server ? "ZNet: disconnected from the server" : "ZNet: peer disconnected: " + peer.m_socket.GetHostName() + " (" + peer.m_uid + ")");
            }
        }
        if (IsServer() && (timeSentAt < 0f || clock - timeSentAt >= 1f))
        {
            timeSentAt = clock;
            var w = Writer(NetFrame.Time);
            w.Write(m_netTime);
            byte[] bytes = Bytes(w);
            foreach (var peer in m_peers.Where(p => p.IsReady()))
            {
                peer.m_socket.Send(bytes);
            }
        }
    }

    private void Accept()
    {
        while (listener != null && listener.Poll(0, SelectMode.SelectRead))
        {
            Socket s;
            try
            {
                s = listener.Accept();
            }
            catch (SocketException)
            {
                break;
            }
            m_peers.Add(new ZNetPeer(new ZSocket(s), false));
        }
    }

    // Non-blocking connect; a refused attempt is retried every second until the first connection is made.
    private void Connect()
    {
        if (connecting == null)
        {
            connecting = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { Blocking = false };
            try
            {
                connecting.Connect(new IPEndPoint(IPAddress.Loopback, port));
            }
            catch (SocketException e) when (e.SocketErrorCode == SocketError.WouldBlock || e.SocketErrorCode == SocketError.InProgress)
            {
            }
            catch (SocketException)
            {
                Retry();
                return;
            }
        }
        if (connecting.Poll(0, SelectMode.SelectError) || (connecting.Poll(0, SelectMode.SelectWrite) && connecting.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Error) is int code && code != 0))
        {
            Retry();
            return;
        }
        if (!connecting.Poll(0, SelectMode.SelectWrite))
        {
            return;
        }
        var peer = new ZNetPeer(new ZSocket(connecting), true);
        connecting = null;
        retryAt = 0f;
        m_peers.Add(peer);
        var w = Writer(NetFrame.Hello);
        w.Write(hostName);
        peer.m_socket.Send(Bytes(w));
    }

    private void Retry()
    {
        connecting.Close();
        connecting = null;
        retryAt = clock + 1f;
    }

    private void Dispatch(ZNetPeer peer, byte[] frame)
    {
        var r = new BinaryReader(new MemoryStream(frame), Encoding.UTF8);
        switch ((NetFrame)r.ReadByte())
        {
            case NetFrame.Hello when IsServer() && !peer.ready:
                peer.m_socket.hostName = r.ReadString();
                peer.m_uid = NewUid();
                peer.ready = true;
                var w = Writer(NetFrame.Welcome);
                w.Write(peer.m_uid);
                w.Write(ServerUid);
                w.Write(hostName);
                w.Write(m_netTime);
                peer.m_socket.Send(Bytes(w));
                Debug.Log("ZNet: peer connected: " + peer.m_socket.hostName + " (" + peer.m_uid + ")");
                break;
            case NetFrame.Welcome when !IsServer():
                ZRoutedRpc.instance.m_id = r.ReadInt64();
                peer.m_uid = r.ReadInt64();
                peer.m_socket.hostName = r.ReadString();
                m_netTime = r.ReadDouble();
                peer.ready = true;
                Debug.Log("ZNet: connected to the server as " + ZRoutedRpc.instance.m_id);
                break;
            case NetFrame.Time when !IsServer():
                m_netTime = r.ReadDouble();
                break;
            case NetFrame.Routed when peer.IsReady():
                long sender = r.ReadInt64();
                long target = r.ReadInt64();
                int hash = r.ReadInt32();
                object[] args = ReadArgs(r);
                ZRoutedRpc.instance.Route(IsServer() ? peer.m_uid : sender, target, hash, args, peer);
                break;
            case NetFrame.Rpc when peer.IsReady():
                peer.m_rpc.Handle(r);
                break;
        }
    }

    private long NewUid()
    {
        long uid;
        do
        {
            uid = System.Random.Shared.NextInt64(2, long.MaxValue);
        }
        while (GetPeer(uid) != null);
        return uid;
    }

    private void OnDestroy()
    {
        foreach (var peer in m_peers)
        {
            peer.m_socket.Close();
        }
        m_peers.Clear();
        listener?.Close();
        connecting?.Close();
        if (instance == this)
        {
            instance = null;
            ZRoutedRpc.instance = null;
        }
    }

    internal static BinaryWriter Writer(NetFrame kind)
    {
        var w = new BinaryWriter(new MemoryStream(), Encoding.UTF8);
        w.Write((byte)kind);
        return w;
    }

    internal static byte[] Bytes(BinaryWriter w) => ((MemoryStream)w.BaseStream).ToArray();

    // Argument tags: 0 null, 1 string, 2 int, 3 long, 4 float, 5 double, 6 bool.
    internal static void WriteArgs(BinaryWriter w, object[] args)
    {
        args ??= new object[0];
        w.Write(args.Length);
        foreach (object a in args)
        {
            // Only null and these six value kinds can be sent in this stub, and any other argument
            // throws ArgumentException, whereas the game's RPC serializer also carries types such
            // as Vector3, Quaternion and ZPackage.
            switch (a)
            {
                case null: w.Write((byte)0); break;
                case string s: w.Write((byte)1); w.Write(s); break;
                case int i: w.Write((byte)2); w.Write(i); break;
                case long l: w.Write((byte)3); w.Write(l); break;
                case float f: w.Write((byte)4); w.Write(f); break;
                case double d: w.Write((byte)5); w.Write(d); break;
                case bool b: w.Write((byte)6); w.Write(b); break;
                default: throw new ArgumentException("ZNet stand-in cannot send " + a.GetType().Name);
            }
        }
    }

    internal static object[] ReadArgs(BinaryReader r)
    {
        var args = new object[r.ReadInt32()];
        for (int i = 0; i < args.Length; i++)
        {
            args[i] = r.ReadByte() switch
            {
                1 => r.ReadString(),
                2 => r.ReadInt32(),
                3 => r.ReadInt64(),
                4 => r.ReadSingle(),
                5 => r.ReadDouble(),
                6 => r.ReadBoolean(),
                _ => null
            };
        }
        return args;
    }
}
