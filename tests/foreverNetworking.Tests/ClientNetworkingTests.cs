using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using forever.Networking.NetworkPacket;
using forever.Networking.UdpServer;

namespace foreverNetworking.Tests;

public class ClientNetworkingTests
{
    [Fact]
    public void UdpServersExchangePacketsBothWaysAndStopEndsTheLoop()
    {
        int port;
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
        var serverTarget = new IPEndPoint(IPAddress.Loopback, port);
        var server = new UdpServer(IPAddress.Loopback, port);
        var client = new UdpServer(IPAddress.Loopback, 0);
        var atServer = new BlockingCollection<NetworkPacket>();
        var atClient = new BlockingCollection<(IPEndPoint From, NetworkPacket Packet)>();
        // The server answers to the endpoint the datagram came from, as a session server does.
        server.UdpDataReceived += (_, e) =>
        {
            var packet = NetworkPacketSerializer.FromBytes(e.Data);
            atServer.Add(packet);
            server.Send(new NetworkPacket { PacketType = (int)PacketType.StatePayload, Tick = packet.Tick + 1 }.ToBytes(), e.EndPoint);
        };
        client.UdpDataReceived += (_, e) => atClient.Add((e.EndPoint, NetworkPacketSerializer.FromBytes(e.Data)));
        server.Start();
        client.Start();

        client.Send(new NetworkPacket { PacketType = NetworkPacketType.INPUT, Tick = 42 }.ToBytes(), serverTarget);
        Assert.True(atServer.TryTake(out var request, 5000));
        Assert.Equal((42, (int)PacketType.InputPayload), (request.Tick, request.PacketType));
        Assert.True(atClient.TryTake(out var reply, 5000));
        Assert.Equal((43, port), (reply.Packet.Tick, reply.From.Port));

        // After Stop the port is free, and only the new socket's loop sees the next datagram.
        server.Stop();
        var successor = new UdpServer(IPAddress.Loopback, port);
        var atSuccessor = new BlockingCollection<byte[]>();
        successor.UdpDataReceived += (_, e) => atSuccessor.Add(e.Data);
        successor.Start();
        client.Send(new NetworkPacket { Tick = 7 }.ToBytes(), serverTarget);
        Assert.True(atSuccessor.TryTake(out _, 5000));
        Assert.Empty(atServer);
        successor.Stop();
        client.Stop();
    }
}
