/*
 * Checks packet encoding. A NetworkPacket survives ToBytes and FromBytes with its flags, and
 * length-prefixed frames read back in order while oversized or cut-short input is refused. An MTU
 * probe has the size PathMtu predicts. Bot commands survive serialization, and malformed texts are
 * refused.
 */
using System.Text;
using forever.Networking.NetworkPacket;

namespace foreverNetworking.Tests;

public class PacketTests
{
    [Fact]
    public void PacketRoundTripsThroughBytesAndFraming()
    {
        var packet = new NetworkPacket { SenderId = 7, SessionId = 9, Tick = 42, PacketType = (int)PacketType.Chat, PacketData = Encoding.UTF8.GetBytes("hallo") };
        var back = NetworkPacketSerializer.FromBytes(packet.ToBytes());
        Assert.Equal(42, back.Tick);
        Assert.Equal("hallo", Encoding.UTF8.GetString(back.PacketData));
        // A reliable first chunk is not also the last, and clearing one flag keeps the others.
        back.AddFlag(PacketFlags.Reliable);
        back.AddFlag(PacketFlags.TransactionBegin);
        // Setting TransactionBegin does not bring TransactionEnd with it through a serialize round
        // trip.
        Assert.False(NetworkPacketSerializer.FromBytes(back.ToBytes()).HasFlag(PacketFlags.TransactionEnd));
        back.SetFlag(PacketFlags.TransactionEnd, false);
        Assert.True(back.HasFlag(PacketFlags.Reliable) && back.HasFlag(PacketFlags.TransactionBegin));

        var second = new NetworkPacket { PacketType = (int)PacketType.Teleport, Tick = 43 }.ToBytes();
        var stream = new MemoryStream();
        stream.Write(PacketFraming.Frame(packet.ToBytes()));
        stream.Write(PacketFraming.Frame(second));
        stream.Position = 0;
        Assert.Equal(42, NetworkPacketSerializer.FromBytes(PacketFraming.ReadFrame(stream)).Tick);
        Assert.Equal(43, NetworkPacketSerializer.FromBytes(PacketFraming.ReadFrame(stream)).Tick);
        // After the last whole frame, a clean end of stream gives null rather than an exception.
        Assert.Null(PacketFraming.ReadFrame(stream));

        // A length prefix one byte over MaxFrameBytes is refused with InvalidDataException on the
        // prefix alone, since no body follows it.
        var oversize = new MemoryStream(BitConverter.GetBytes(PacketFraming.MaxFrameBytes + 1));
        Assert.Throws<InvalidDataException>(() => PacketFraming.ReadFrame(oversize));
        // Four prefix bytes and one body byte make a truncated frame, which ends in
        // EndOfStreamException rather than a short result.
        Assert.Throws<EndOfStreamException>(() => PacketFraming.ReadFrame(new MemoryStream(new byte[] { 5, 0, 0, 0, 1 })));
    }

    [Fact]
    public void MtuProbeIsSizedReadAndReported()
    {
        var bytes = PathMtu.BuildProbe(1400, false, 3);
        Assert.Equal(PathMtu.UdpPayload(1400, false), bytes.Length);
        var probe = NetworkPacketSerializer.FromBytes(bytes);
        Assert.Equal((int)PacketType.MtuProbe, probe.PacketType);
        Assert.Equal(1400, PathMtu.Read(probe.PacketData));
        Assert.Equal(1400, PathMtu.Read(PathMtu.Report(1400)));
        // A report built for 1401 reads back as 0, while 1400 reads back intact.
        Assert.Equal(0, PathMtu.Read(PathMtu.Report(1401)));
    }

    [Fact]
    public void BotCommandsRoundTripAndMalformedAreRefused()
    {
        Assert.True(BotCommand.TryParse(BotCommand.Start(3, "wood", 120, "ops", new[] { "Alma", "Bert", "Cleo" }).Serialize(), out var start));
        Assert.False(start.Stop);
        Assert.Equal(new[] { "Alma", "Bert", "Cleo" }, start.Names);
        Assert.Equal("wood", start.Profile);
        // Surrounding spaces and the semicolon are stripped from the issuer, giving ops; the
        // semicolon separates fields in the texts below.
        Assert.True(BotCommand.TryParse(BotCommand.StopAll(" op;s ").Serialize(), out var stop));
        Assert.True(stop.Stop);
        Assert.Equal("ops", stop.Issuer);
        // Each hand-written text is refused: one with 50 after start, one with the profile fly,
        // and one with 2 after start but a single name.
        Assert.False(BotCommand.TryParse(Encoding.UTF8.GetBytes("start;50;walk;600;ops"), out _));
        Assert.False(BotCommand.TryParse(Encoding.UTF8.GetBytes("start;2;fly;600;ops"), out _));
        Assert.False(BotCommand.TryParse(Encoding.UTF8.GetBytes("start;2;walk;600;ops;Alma"), out _));
    }
}
