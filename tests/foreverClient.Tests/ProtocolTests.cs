/*
 * Speaks the login and input protocol over a bare TCP connection. Wire reads the server hello for
 * the server key, challenge and session id. It seals each login with a per-connection device key,
 * frames every packet with the session id, and reads frames until one of the wanted type arrives.
 * The single test walks a version mismatch, a foreign character selection and a stale input tick.
 * The other test classes reuse Wire through Enter, Say, Input and State.
 */
using System.Net.Sockets;
using forever.LiveState;
using forever.Networking.NetworkPacket;
using forever.Networking.Types;
using forever.RuntimeSupport;
using ProtoBuf;

namespace forever.Client.Tests;

/// <summary>The game-server stand-in's refusals, spoken to on the wire as the client speaks.</summary>
[Collection("world")]
public class ProtocolTests
{
    private readonly GameWorld world;

    public ProtocolTests(GameWorld world) => this.world = world;

    [Fact]
    public void AnOldNetcodeAnUnknownCharacterAndAStaleInputAreRefused()
    {
        using (var old = new Wire(world.Server.Port))
        {
            // With an older netcode, Login returns an empty result without reading, and the server
            // answers with a VersionMismatch that carries its own version.
            old.Login(new LoginRequest { Name = "gus", Password = "secret123" }, NetcodeInfo.Version - 1);
            var mismatch = old.Read(PacketType.VersionMismatch);
            Assert.Equal(NetcodeInfo.Version, NetcodeInfo.ParseMismatchServerVersion(mismatch.PacketData));
        }

        using var wire = new Wire(world.Server.Port);
        // Listing characters yields a selection token; selecting an unknown character id with it
        // is refused.
        var roster = wire.Login(new LoginRequest { Name = "hal", Password = "secret123", CharacterAction = "list" });
        Assert.True(roster.SelectionRequired);
        var stranger = wire.Login(new LoginRequest { Name = "hal", SelectionToken = roster.SelectionToken, CharacterAction = "select", CharacterId = Guid.NewGuid().ToString() });
        Assert.Equal("character_not_owned", stranger.Reason);

        var entered = wire.Login(new LoginRequest { Name = "hal", Password = "secret123" });
        Assert.True(entered.Ok && !entered.SelectionRequired);
        wire.Send(PacketType.SpawnPlayer, Array.Empty<byte>());
        wire.Read(PacketType.SpawnPlayer);
        // The input at tick 5 is stepped; the later input at tick 3 is older and must be ignored.
        wire.Input(5, 1f);
        var moved = wire.State(5);
        wire.Input(3, 1f);
        // The stale tick was not stepped: the next state still stands at tick 5, where it was.
        var after = wire.State(0);
        Assert.Equal(5, after.Tick);
        Assert.Equal((moved.Position.X, moved.Position.Y, moved.Position.Z), (after.Position.X, after.Position.Y, after.Position.Z));
    }

    /// <summary>A connection that reads the HELLO and seals requests with a device key of its own.</summary>
    internal sealed class Wire : IDisposable
    {
        private readonly TcpClient client = new();
        private readonly NetworkStream stream;
        /// <summary>
        /// A new key file in the temp directory for each connection, so each Wire logs in as a
        /// different device.
        /// </summary>
        private readonly IdentityKey device = IdentityKey.LoadOrCreate(Path.Combine(Path.GetTempPath(), "forever-wire-" + Guid.NewGuid() + ".key"));
        private readonly byte[] serverKey, challenge;
        private readonly int session;

        public Wire(int port)
        {
            client.Connect("127.0.0.1", port);
            stream = client.GetStream();
            var hello = Read(PacketType.ServerHello);
            Assert.True(LoginProtocol.TryParseServerHello(Text(hello.PacketData), out var uri, out serverKey!, out challenge!));
            // The session id is the number after the last slash of the hello's uri; int.Parse
            // throws if it is not one.
            session = int.Parse(uri[(uri.LastIndexOf('/') + 1)..]);
        }

        public LoginResult Login(LoginRequest request, int netcode = NetcodeInfo.Version)
        {
            Send(PacketType.Login, LoginProtocol.EncodeRequest(netcode, device, serverKey, challenge, request));
            // A mismatched netcode gets no LoginResult, so nothing is read here, and the caller
            // reads the VersionMismatch itself.
            if (netcode != NetcodeInfo.Version) return new LoginResult();
            return LoginProtocol.DecodeResult(device, serverKey, challenge, Read(PacketType.LoginResult).PacketData)!;
        }

        /// <summary>A connection of the account (registered on first use) whose player is in the world.</summary>
        public static Wire Enter(int port, string account)
        {
            var wire = new Wire(port);
            Assert.True(wire.Login(new LoginRequest { Name = account, Password = "secret123" }).Ok);
            wire.Send(PacketType.SpawnPlayer, Array.Empty<byte>());
            wire.Read(PacketType.SpawnPlayer);
            return wire;
        }

        /// <summary>A chat line, as the client sends it.</summary>
        public void Say(string line)
        {
            using var data = new MemoryStream();
            Serializer.Serialize(data, line);
            Send(PacketType.Chat, data.ToArray());
        }

        public void Input(int tick, float forward, SQuaternion? camera = null)
        {
            using var data = new MemoryStream();
            // Without a camera, the identity rotation with W = 1 is sent.
            Serializer.Serialize(data, new SInputPayload { Tick = tick, moveAxisForward = forward, cameraRotation = camera ?? new SQuaternion { W = 1 } });
            Send(PacketType.InputPayload, data.ToArray());
        }

        /// <summary>The player's own state from the live-state batches, once it reached the tick.</summary>
        public SStatePayload State(int tick)
        {
            while (true)
            {
                var batch = StateSyncBatch.Decode(Read(PacketType.StateSync).PacketData);
                // Only StatePayload operations are read; a batch whose states are all before the
                // tick is passed over, and the next one is read.
                foreach (var operation in batch.Operations.Where(o => o.PacketType == (int)PacketType.StatePayload))
                {
                    var state = Serializer.Deserialize<SStatePayload>(new MemoryStream(operation.Payload));
                    if (state.Tick >= tick) return state;
                }
            }
        }

        public void Send(PacketType type, byte[] data)
        {
            byte[] frame = PacketFraming.Frame(new NetworkPacket { PacketType = (int)type, SessionId = session, PacketData = data }.ToBytes());
            stream.Write(frame, 0, frame.Length);
        }

        /// <summary>The next packet of the type, within 30 s.</summary>
        public NetworkPacket Read(PacketType type)
        {
            // ReceiveTimeout bounds each blocking read at 30 s, and the loop bounds the whole
            // wait. Frames of other types are dropped, and a closed stream throws IOException.
            client.ReceiveTimeout = 30000;
            for (var until = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < until;)
            {
                var packet = NetworkPacketSerializer.FromBytes(PacketFraming.ReadFrame(stream) ?? throw new IOException("closed"));
                if (packet.PacketType == (int)type) return packet;
            }
            throw new TimeoutException(type + " not received");
        }

        private static string Text(byte[] data) => Serializer.Deserialize<string>(new MemoryStream(data));

        public void Dispose() => client.Dispose();
    }
}
