using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using forever.Networking;
using forever.Networking.Serializers;
using forever.Networking.NetworkPacket;
using forever.Networking.UdpServer;
using forever.RuntimeSupport;
using forever.UnityLogger;

public class NetworkClient
{
    public event EventHandler<NetworkPacketReceivedEventArgs> NetworkPacketReceived;

    /// <summary>
    /// Raised when an *established* session's transport is lost (TCP socket dies or the receive
    /// loop ends). Never raised for the initial connect attempt — <see cref="Start"/> just returns
    /// false there so <see cref="ClientLogin"/> can retry. Subscribers run on a background receive
    /// thread and must marshal any Unity work to the main thread.
    /// </summary>
    public event Action ConnectionLost;

    /// <summary>
    /// These are static, so they are shared by every instance. Constructing or starting another
    /// NetworkClient replaces them for all instances.
    /// </summary>
    private static TcpClient tcpClient;
    private static UdpServer udpClient;
    private static IPEndPoint tcpServerEndPoint;
    private static IPEndPoint udpServerEndPoint;
    /// <summary>True once an intentional logout starts. Blocks reconnect and menu status traffic.</summary>
    private volatile bool stopping;
    /// <summary>True once the logout packet has been sent; no further packets are emitted.</summary>
    private volatile bool logoutRequested;
    /// <summary>
    /// True only after the server has announced a concrete session endpoint. Keep-alives are
    /// only sent while a session exists.
    /// </summary>
    private volatile bool hasSession;

    /// <summary>
    /// Reports false as soon as a logout starts, even before hasSession is cleared.
    /// </summary>
    public bool HasSession { get { return hasSession && !stopping; } }

    private int udpClientPort = 27019;
    private int sequenceNo = 0;
    public int SessionID { get; private set; }
    private readonly object processLock = new object();
    // Guards NetworkStream.Write: the packet queue flushes from the main thread,
    // the receive thread sends path-MTU reports; interleaving bytes would corrupt the frame stream.
    private readonly object tcpSendLock = new object();
    public IPEndPoint ServerEndpoint { get { return tcpServerEndPoint; } }
    /// <summary>Why the last <see cref="Start"/> failed (SocketError message), or null.</summary>
    public string LastError { get; private set; }

    public NetworkClient(IPEndPoint tcpServerEndpoint, int udpClientPort)
    {
        NetworkClient.tcpServerEndPoint = tcpServerEndpoint;
        this.udpClientPort = udpClientPort;
    }

    public bool Start()
    {
        LastError = null;
        // Creates a fresh socket on every attempt, in the server endpoint's address family. Any
        // previous socket is replaced.
        tcpClient = new TcpClient(tcpServerEndPoint.AddressFamily);
        try
        {
            tcpClient.Connect(tcpServerEndPoint);
            // Sends small packets immediately instead of letting them wait to be batched.
            tcpClient.NoDelay = true;
            // The server hello with the session uri and every later packet arrive on this TCP
            // socket. Loss is detected by reads throwing and surfaces via ConnectionLost.
            new Thread(TcpReceiveLoop) { IsBackground = true, Name = "NetworkClient TCP receive" }.Start();
            UnityLogger.Verbose($"[NETCLIENT] [TCP] connected to server {tcpServerEndPoint}");
        }
        catch (SocketException se)
        {
            LastError = $"{se.SocketErrorCode}: {se.Message}";
            UnityLogger.Warn($"[NETCLIENT] [TCP] Server {tcpServerEndPoint} not reachable ({se.SocketErrorCode}). " +
                              "Check that the server is running and reports '[UGS] Network ready', and that TCP/UDP ports are open.");
            return false;
        }
        catch (Exception e)
        {
            LastError = $"{e.GetType().Name}: {e.Message}";
            UnityLogger.Exception(e);
            return false;
        }
        return true;
    }

    public void Stop()
    {
        // Set before the sockets go so the peer's close (and our own threads' IO errors) read as expected.
        stopping = true;
        hasSession = false;
        tcpClient?.Close();
        StopUdp();
    }

    private static void StopUdp()
    {
        // Cleared before the socket stops. OnUdpDataReceived then rejects late datagrams, and Send
        // routes keep-alives over TCP.
        udpServerEndPoint = null;
        udpClient?.Stop();
        udpClient = null;
    }

    /// <summary>Reads framed packets from the TCP stream until it closes.</summary>
    private void TcpReceiveLoop()
    {
        try
        {
            NetworkStream stream = tcpClient.GetStream();
            byte[] frame;
            // A null frame means the server closed the stream cleanly. Both the clean and the
            // failed path fall through to the loss handling below.
            while ((frame = PacketFraming.ReadFrame(stream)) != null)
            {
                HandleIncomingBytes(frame, "TCP");
            }
            UnityLogger.Info("[NETCLIENT] [TCP] Server disconnected (clean).");
        }
        catch (Exception e) when (e is System.IO.IOException || e is ObjectDisposedException || e is System.IO.InvalidDataException)
        {
            // Expected whenever Stop() closes the socket underneath a blocking read.
            if (stopping) return;
            UnityLogger.Warn($"[NETCLIENT] [TCP] connection to server {tcpServerEndPoint} lost: {e.Message}");
        }

        // Unplanned loss: drop the session and its UDP half, notify subscribers and
        // return to server selection.
        if (stopping) return;
        hasSession = false;
        StopUdp();
        try { tcpClient.Close(); } catch (Exception) { /* already dead */ }
        // Runs on this receive thread before the scene switches to server selection.
        ConnectionLost?.Invoke();
        UnitySceneManager.EnterState(ForeverGameState.AskForServerIP);
    }

    private void OnUdpDataReceived(object sender, DataReceivedEventArgs e)
    {
        // Only accept datagrams from the server endpoint this socket sends to.
        if (udpServerEndPoint == null ||
            !e.EndPoint.Address.Equals(udpServerEndPoint.Address) || e.EndPoint.Port != udpServerEndPoint.Port)
        {
            return;
        }
        HandleIncomingBytes(e.Data, "UDP");
    }

    /// <summary>
    /// Decode a packet and process it under the process lock, so packets from both transports
    /// never interleave in the handlers.
    ///
    /// The following packet types are TCP-only and are dropped when they arrive over UDP:
    ///   - LOGIN_ACTION_PACK (74): the pre-session login handshake.
    ///   - CLIENT_PACKET_MACHINE_ACK (81): the stream-ACK receipt.
    ///   - LOGOUT (76).
    ///   - ADMIN_UDP_DATA_TRANSFER_NOTIFICATION (38).
    ///   - APARTMENT_SERVER_ADDRESS, TextToSpeech (61/65) and STREAM (79).
    /// Everything else is accepted on both transports.
    /// </summary>
    private void HandleIncomingBytes(byte[] data, string transport)
    {
        NetworkPacket packet;
        try
        {
            // A packet that cannot be decoded is dropped on its own, and the receive loop keeps
            // running.
            packet = NetworkPacketSerializer.FromBytes(data);
        }
        catch (Exception e)
        {
            UnityLogger.Warn($"[NETCLIENT] [{transport}] dropped undecodable packet ({data.Length} bytes): {e.Message}");
            return;
        }

        // Only the exact string "TCP" passed by TcpReceiveLoop counts as TCP.
        if ((packet.PacketType == (byte)PacketType.LoginActionPack || packet.PacketType == (byte)PacketType.AckReceipt
             || packet.PacketType == (byte)PacketType.Logout || packet.PacketType == (byte)PacketType.AdminUdpDataTransferNotification
             || packet.PacketType == (byte)PacketType.ApartmentServerAddress || packet.PacketType == (byte)PacketType.TextToSpeech
             || packet.PacketType == (byte)PacketType.StreamEncrypted) && transport != "TCP")
        {
            return;
        }

        // Handlers mutate shared UI/world state, so serialize every handler entry across BOTH transports.
        try
        {
            // Handler exceptions are logged and swallowed here. A failing handler therefore cannot
            // end TcpReceiveLoop, which only catches IO-type errors.
            lock (processLock)
            {
                ProcessNetworkPacket(packet);
            }
        }
        catch (Exception e)
        {
            UnityLogger.Error($"[NETCLIENT] [{transport}] handling of {(PacketType)packet.PacketType} failed: {e}");
        }
    }


    private void ProcessNetworkPacket(NetworkPacket packet)
    {
        // There is no return in this branch, so the hello also reaches NetworkPacketReceived
        // subscribers below.
        if (packet.IsPacketTypeOf(PacketType.ServerHello))
        {
            string fullString = UnitySerializer.ToSString(packet.PacketData);
            string sessionUri = LoginProtocol.TryParseServerHello(fullString, out string parsedUri,
                out byte[] serverEphemeralPublicKey, out byte[] serverSignature)
                    ? parsedUri : fullString.Split('\n')[0].Trim();
            // ClientLogin receives the whole hello even when the session uri fails to parse.
            ClientLogin.OnHello(fullString);
            if (TryParseSessionUri(sessionUri, out bool tcp, out IPEndPoint endPoint, out int sessionId))
            {
                // This order matters. UDP is set up, and SessionID is assigned, before hasSession
                // turns true. The first keep-alive allowed by Send therefore goes over UDP and
                // carries the new id.
                ConnectUdp(endPoint);
                SessionID = sessionId;
                hasSession = true;
            }
            else
            {
                UnityLogger.Error($"[NETCLIENT] Failed to parse session uri '{sessionUri}'!");
            }
        }

        // Report a path MTU larger than the last reported one back to the server over TCP.
        if (packet.IsPacketTypeOf(PacketType.PathMtuProbe))
        {
            int pathMtu = PathMtu.Read(packet.PacketData);
            // Only strictly larger values are reported. For example, probes of 1400, 1200 and 1500
            // report 1400 and then 1500.
            if (pathMtu > reportedPathMtu && !stopping && hasSession)
            {
                reportedPathMtu = pathMtu;
                // Goes straight to SendTcp, so Send's stale and logout gating does not apply. This
                // runs on the receive thread, which is why SendTcp locks.
                SendTcp(new NetworkPacket
                {
                    PacketType = (byte)PacketType.PathMtuReport, SessionId = SessionID,
                    SequenceNumber = sequenceNo++, Flags = (byte)NetworkPacketFlags.reliable,
                    PacketData = PathMtu.Report(pathMtu)
                });
            }
            // Probe packets are consumed here and never reach subscribers.
            return;
        }

        NetworkPacketReceived?.Invoke(this, new NetworkPacketReceivedEventArgs(packet));
    }

    private int reportedPathMtu;


    // Pattern to match an IPv4 or IPv6 address followed by a port number
    // Assumes an optional '/' at the end before the session ID
    private bool TryParseSessionUri(string input, out bool tcp, out IPEndPoint endPoint, out int sessionId)
    {
        UnityLogger.Info($"[NETCLIENT] received sessionUri: {input}");
        tcp = false; endPoint = null; sessionId = 0;
        bool isTcp = input.StartsWith("tcp://");
        string ipAddressPattern = @"(?<ipAddress>(\d{1,3}\.){3}\d{1,3}|\[[^\]]+\])";  // IPv4 or [IPv6]
        string portPattern = @":(\d+)(?=/|$)"; // Port number follows ipAddress and may be at the end
        string sessionIdPattern = @"/(\d+)$";  // Session ID at the end, using / as separator

        Match ipAddressMatch = Regex.Match(input, ipAddressPattern);
        Match portMatch = Regex.Match(input, portPattern);
        Match sessionIdMatch = Regex.Match(input, sessionIdPattern);

        if (ipAddressMatch.Success && portMatch.Success && sessionIdMatch.Success)
        {
            // The brackets are stripped before parsing. An octet above 255 passes the regex but
            // fails here.
            if (!IPAddress.TryParse(ipAddressMatch.Groups["ipAddress"].Value.TrimStart('[').TrimEnd(']'),
                out IPAddress ip))
            {
                UnityLogger.Error($"[NETCLIENT] Failed to parse session server ip (value: {ipAddressMatch.Groups["ipAddress"].Value})!");
                return false;
            }

            if (!int.TryParse(portMatch.Groups[1].Value, out int port))
            {
                UnityLogger.Error($"[NETCLIENT] Failed to parse session server port (value: {portMatch.Groups[1].Value})!");
                return false;
            }

            if (!int.TryParse(sessionIdMatch.Groups[1].Value, out sessionId))
            {
                UnityLogger.Error($"[NETCLIENT] Failed to parse session id (value: {sessionIdMatch.Groups[1].Value})!");
                return false;
            }

            endPoint = new IPEndPoint(ip, port);
            tcp = isTcp;
            return true;
        }

        UnityLogger.Error($"[NETCLIENT] Failed to parse server session uri (value: {input})!");
        return false;
    }


    private void ConnectUdp(IPEndPoint endPoint)
    {
        // The session server is at the same address we already reach TCP on; only the port comes from the hello.
        // Using the TCP address family also avoids a v6 session over a v4 TCP link (or vice versa).
        IPAddress ip = tcpServerEndPoint.Address.IsIPv4MappedToIPv6 ? tcpServerEndPoint.Address.MapToIPv4() : tcpServerEndPoint.Address;
        var target = new IPEndPoint(ip, endPoint.Port);
        UnityLogger.Info($"[NETCLIENT] UDP server {target} (announced {endPoint})");
        // The previous session's socket is stopped first, because both would use udpClientPort.
        udpClient?.Stop();
        // Listens on any local address of the same family as the target.
        udpClient = new UdpServer(ip.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, udpClientPort);
        udpClient.UdpDataReceived += OnUdpDataReceived;
        // Set before Start so the first datagrams are not filtered out by OnUdpDataReceived.
        udpServerEndPoint = target;
        udpClient.Start();
    }

    public void Send(NetworkPacket packet)
    {
        // While the client state is stale only cookie, logout and path-MTU packets go out.
        if (ClientStateSync.IsStale && packet.PacketType != (byte)PacketType.CookieRequest
            && packet.PacketType != (byte)PacketType.LogoutRequest
            && packet.PacketType != (byte)PacketType.PathMtuReport) return;
        if (stopping || logoutRequested ||
            (packet.PacketType == (byte)PacketType.NoAction && !hasSession))
        {
            return;
        }
        // The logout request itself still goes out, because the check above runs first. Every
        // later Send then returns early.
        if (packet.PacketType == (byte)PacketType.LogoutRequest) logoutRequested = true;
        if (packet.PacketType != (byte)PacketType.NoAction)
        {
            UnityLogger.Info("[NETCLIENT] send NetworkPacket of type " + (PacketType)packet.PacketType + " from session " + SessionID);
        }
        // Before any hello has been handled, SessionID is 0.
        packet.SessionId = SessionID;
        packet.SequenceNumber = sequenceNo++;

        // Snapshot the endpoint references once so a concurrent transition cannot route half this
        // packet to the old session socket and the other half to the replacement.
        UdpServer udp = udpClient;
        IPEndPoint udpTarget = udpServerEndPoint;
        // Keep-alives go over UDP once the session's UDP socket is up; everything else,
        // and keep-alives before that, go over TCP.
        if (packet.PacketType == (byte)PacketType.NoAction && udp != null && udpTarget != null)
        {
            SendUdp(packet, udp, udpTarget);
        }
        else
        {
            SendTcp(packet);
        }
    }

    /// <summary>
    /// Write one packet on the session TCP stream as a frame. Errors of a dead socket
    /// propagate to the caller.
    /// </summary>
    private void SendTcp(NetworkPacket packet)
    {
        byte[] frame = PacketFraming.Frame(NetworkPacketSerializer.ToBytes(packet));
        lock (tcpSendLock)
        {
            tcpClient.GetStream().Write(frame, 0, frame.Length);
        }
    }

    /// <summary>
    /// Send a (small) packet over UDP, splitting it into chunks of at most 60000 bytes only when the
    /// whole packet exceeds that budget. UDP delivery/ordering is not assured.
    /// </summary>
    private void SendUdp(NetworkPacket packet, UdpServer udp, IPEndPoint target)
    {
        var raw = NetworkPacketSerializer.ToBytes(packet);
        var packetByteSize = raw.Length;
        // Example: a 130000-byte packet becomes three chunks of 60000, 60000 and 10000 bytes. Only
        // the first chunk gets the first flag and only the last gets final. Packets at or under
        // 60000 bytes go out whole.
        if (packetByteSize > 60_000)
        {
            UnityLogger.Verbose($"[NETCLIENT] [UDP] SplitNetworkPacket(NetworkPacket, {packetByteSize}, 60.000");
            var networkPackets = SplitNetworkPacket(packet, packetByteSize, 60_000);
            for (var index = 0; index < networkPackets.Length; index++)
            {
                var item = networkPackets[index];
                // The flags are added to the original packet's flags, which each chunk copies.
                item.Flags |= index == 0 ? (byte)NetworkPacketFlags.first : (byte)0;
                item.Flags |= index == networkPackets.Length - 1 ? (byte)NetworkPacketFlags.final : (byte)0;
                var bytes = NetworkPacketSerializer.ToBytes(item);
                udp.Send(bytes, target);
            }
        }
        else
        {
            udp.Send(raw, target);
        }
    }

    private NetworkPacket[] SplitNetworkPacket(NetworkPacket packet, int packetByteSize, int maxDatagramLength)
    {
        // Calculate the total number of chunks (packets)
        int totalChunks = (int)Math.Ceiling((double)packetByteSize / maxDatagramLength);

        // Initialize an array of NetworkPacket objects with the calculated number of chunks
        NetworkPacket[] networkPackets = new NetworkPacket[totalChunks];

        // Serialize the original packet into a byte array
        byte[] serializedData = NetworkPacketSerializer.ToBytes(packet);

        // Initialize variables to keep track of the offset and the remaining size
        int offset = 0;
        for (int i = 0; i < totalChunks; i++)
        {
            // Calculate the size of the data for this chunk
            int chunkSize = Math.Min(maxDatagramLength, packetByteSize - offset);

            // Create a new NetworkPacket for this chunk
            networkPackets[i] = new NetworkPacket
            {
                PacketType = packet.PacketType,
                PacketData = new byte[chunkSize],
                Flags = packet.Flags
            };

            // Copy the chunk of serialized data into this packet
            Buffer.BlockCopy(serializedData, offset, networkPackets[i].PacketData, 0, chunkSize);

            // Update the offset for the next chunk
            offset += chunkSize;
        }

        return networkPackets;
    }

}
