// Stand-in for the game server, which is not in the tree: it owns the client connections (the
// length-framed NetworkPacket stream over TCP of 008's PacketFraming, the UDP session socket that
// the HELLO announces) and routes every request to the project's own classes, which compute the
// answer (002's authorities, 004's movement, 005's terrain, 009's live state, the GOAP host). The
// handlers of each job live in the partial files beside this one.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using forever.Networking.NetworkPacket;

namespace forever.Stubs.GameServer;

public sealed class GameServerOptions
{
    public int Port = 27017;
    public string? BusinessCentral;
    /// <summary>The settlement host's journal beside the Business Central store (default goap-world-SEED.journal).</summary>
    public string? Journal;
    public int Seed;
    public double Radius = 97000.0;
    public double Hours = 8.0;
    public string KeyPath = "game-server.key";
    public string[] Admins = Array.Empty<string>();
    /// <summary>The asset gateway's port (the local profile names 5080); 0 picks a free one.</summary>
    public int AssetPort = 5080;
}

public sealed partial class GameServer : IDisposable
{
    private readonly GameServerOptions options;
    private readonly Action<string> log;
    private readonly Dictionary<PacketType, Action<Session, NetworkPacket>> routes = new();
    private readonly ConcurrentDictionary<int, Session> sessions = new();
    private readonly CancellationTokenSource stopping = new();
    /// <summary>One lock for the world: handlers of all sessions run under it, one at a time.</summary>
    private readonly object world = new();
    private const double StaleSeconds = 5.0;
    private TcpListener? tcp;
    private UdpClient? udp;
    private int nextSession;

    public GameServer(GameServerOptions options, Action<string> log)
    {
        this.options = options;
        this.log = log;
    }

    public int Port { get; private set; }
    public int UdpPort { get; private set; }

    public void Start()
    {
        StartAuthorities();
        StartWorld();
        StartObjects();
        StartItems();
        StartSettlements();
        StartPanels();
        StartBots();
        tcp = new TcpListener(IPAddress.Loopback, options.Port);
        tcp.Start();
        Port = ((IPEndPoint)tcp.LocalEndpoint).Port;
        udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        UdpPort = ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
        StartAssetGateway();
        new Thread(AcceptLoop) { IsBackground = true, Name = "GameServer accept" }.Start();
        new Thread(UdpLoop) { IsBackground = true, Name = "GameServer UDP" }.Start();
        new Thread(TickLoop) { IsBackground = true, Name = "GameServer tick" }.Start();
        log($"[GameServer] listening on 127.0.0.1:{Port} (UDP {UdpPort}), world seed {options.Seed}");
    }

    // The jobs beyond connect, login and world (objects, items, settlements, panels, bots) register their routes here.
    partial void StartObjects();
    partial void StartItems();
    partial void StartSettlements();
    partial void StartPanels();
    partial void StartBots();
    partial void StopSettlements();

    /// <summary>A request type and the handler that answers it.</summary>
    private void Route(PacketType type, Action<Session, NetworkPacket> handler) => routes[type] = handler;

    private void AcceptLoop()
    {
        while (!stopping.IsCancellationRequested)
        {
            TcpClient client;
            try { client = tcp!.AcceptTcpClient(); }
            catch (Exception e) when (e is SocketException or ObjectDisposedException) { return; }
            client.NoDelay = true;
            var session = new Session(Interlocked.Increment(ref nextSession), client);
            sessions[session.Id] = session;
            new Thread(() => Receive(session)) { IsBackground = true, Name = "GameServer session " + session.Id }.Start();
        }
    }

    private void Receive(Session session)
    {
        log($"[GameServer] session {session.Id} connected from {session.Remote}");
        try
        {
            Hello(session);
            byte[]? frame;
            while ((frame = PacketFraming.ReadFrame(session.Stream)) != null)
                Dispatch(session, NetworkPacketSerializer.FromBytes(frame), "TCP");
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidDataException) { }
        finally
        {
            sessions.TryRemove(session.Id, out _);
            lock (world) Leave(session, "connection closed");
            session.Close();
        }
    }

    /// <summary>Datagrams of a session: the client's keep-alives and inputs (type 5), from the endpoint that first used its id.</summary>
    private void UdpLoop()
    {
        var remote = new IPEndPoint(IPAddress.Any, 0);
        while (!stopping.IsCancellationRequested)
        {
            byte[] data;
            try { data = udp!.Receive(ref remote); }
            catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionReset) { continue; }
            catch (Exception e) when (e is SocketException or ObjectDisposedException) { return; }
            NetworkPacket packet;
            try { packet = NetworkPacketSerializer.FromBytes(data); }
            catch (Exception) { continue; }
            if (!sessions.TryGetValue(packet.SessionId, out var session)) continue;
            if (session.UdpPeer == null)
            {
                session.UdpPeer = new IPEndPoint(remote.Address, remote.Port);
                ProbePathMtu(session);
            }
            else if (!session.UdpPeer.Equals(remote)) continue;
            Dispatch(session, packet, "UDP");
        }
    }

    private void Dispatch(Session session, NetworkPacket packet, string transport)
    {
        var type = (PacketType)packet.PacketType;
        if (!routes.TryGetValue(type, out var handler))
        {
            log($"[GameServer] session {session.Id}: no route for {type} ({transport})");
            return;
        }
        try
        {
            lock (world) handler(session, packet);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            log($"[GameServer] session {session.Id}: {type} failed: {e.Message}");
        }
    }

    /// <summary>008's path MTU probes, one datagram of each candidate size; the client reports the largest that arrived (MtuReport 35).</summary>
    private void ProbePathMtu(Session session)
    {
        foreach (int mtu in PathMtu.Candidates)
        {
            byte[] probe = PathMtu.BuildProbe(mtu, false, session.Id);
            try { udp!.Send(probe, probe.Length, session.UdpPeer); }
            catch (SocketException) { }
        }
    }

    /// <summary>Sends to every session in the world (optionally but one).</summary>
    private void Broadcast(PacketType type, byte[] data, Session? except = null)
    {
        foreach (var other in sessions.Values)
            if (other != except && other.InWorld) other.Send(type, data);
    }

    private void TickLoop()
    {
        var last = DateTime.UtcNow;
        while (!stopping.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(1)))
        {
            var now = DateTime.UtcNow;
            lock (world)
            {
                // A tick that comes far too late means the world the clients were sent fell behind.
                if ((now - last).TotalSeconds > StaleSeconds)
                    foreach (var session in sessions.Values.Where(s => s.InWorld)) session.Send(PacketType.ShardStale, Array.Empty<byte>());
                Tick((now - last).TotalSeconds);
            }
            last = now;
        }
    }

    public void Stop()
    {
        if (stopping.IsCancellationRequested) return;
        stopping.Cancel();
        tcp?.Stop();
        udp?.Close();
        foreach (var session in sessions.Values) session.Close();
        StopAssetGateway();
        StopSettlements();
        StopAuthorities();
        log("[GameServer] stopped");
    }

    public void Dispose() => Stop();
}

/// <summary>One client connection and what the server knows of it.</summary>
public sealed class Session
{
    private readonly TcpClient client;
    private readonly object sendLock = new();
    private int sequence;

    public Session(int id, TcpClient client)
    {
        Id = id;
        this.client = client;
        Stream = client.GetStream();
        Remote = client.Client.RemoteEndPoint?.ToString() ?? "?";
    }

    public int Id { get; }
    public NetworkStream Stream { get; }
    public string Remote { get; }
    public IPEndPoint? UdpPeer { get; set; }
    public byte[] Challenge = Array.Empty<byte>();
    public byte[]? DeviceKey;
    public string Account = "";
    public Guid Character;
    public string DisplayName = "";
    public string Appearance = "";
    public bool InWorld;
    public Player? Player;

    public void Send(PacketType type, byte[] data) => Send(new NetworkPacket { PacketType = (int)type, PacketData = data });

    /// <summary>Writes one frame on the session's TCP stream; a dead connection is left to its receive loop.</summary>
    public void Send(NetworkPacket packet)
    {
        packet.SessionId = Id;
        lock (sendLock)
        {
            packet.SequenceNumber = sequence++;
            byte[] frame = PacketFraming.Frame(packet.ToBytes());
            try { Stream.Write(frame, 0, frame.Length); }
            catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException) { }
        }
    }

    public void Close()
    {
        try { client.Close(); } catch (ObjectDisposedException) { }
    }
}

/// <summary>protobuf-net payloads, as the client's UnitySerializer writes and reads them.</summary>
internal static class Proto
{
    public static byte[] Serialize<T>(T value)
    {
        using var stream = new MemoryStream();
        ProtoBuf.Serializer.Serialize(stream, value);
        return stream.ToArray();
    }

    public static T Deserialize<T>(byte[]? data)
    {
        using var stream = new MemoryStream(data ?? Array.Empty<byte>());
        return ProtoBuf.Serializer.Deserialize<T>(stream);
    }
}
