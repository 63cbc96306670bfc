/*
 * Exercises the client networking layer. Two UdpServer instances on loopback swap packets, and a
 * stopped server frees its port for a successor. Protobuf spawn and inventory payloads survive
 * serialization. Every packet type or flag spelling in a text table resolves to the number given
 * beside it. Receive handlers hand what they get to blocking collections, which the test drains
 * with five-second timeouts.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using forever.Networking;
using forever.Networking.Inventory;
using forever.Networking.NetworkPacket;
using forever.Networking.Types;
using forever.Networking.UdpServer;
using ProtoBuf;

namespace foreverNetworking.Tests;

public class ClientNetworkingTests
{
    [Fact]
    public void UdpServersExchangePacketsBothWaysAndStopEndsTheLoop()
    {
        // Binding a throwaway socket to port 0 lets the system pick a free port, and disposing it
        // releases that port for the server, which must bind the same number.
        int port;
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
        var serverTarget = new IPEndPoint(IPAddress.Loopback, port);
        var server = new UdpServer(IPAddress.Loopback, port);
        var client = new UdpServer(IPAddress.Loopback, 0);
        // Blocking collections carry packets from the receive loops to the test thread, and
        // TryTake with a timeout turns a lost datagram into a failed assert instead of a hang.
        var atServer = new BlockingCollection<NetworkPacket>();
        var atClient = new BlockingCollection<(IPEndPoint From, NetworkPacket Packet)>();
        // The server answers to the endpoint the datagram came from, as a session server does.
        server.UdpDataReceived += (_, e) =>
        {
            var packet = NetworkPacketSerializer.FromBytes(e.Data);
            atServer.Add(packet);
            // The reply carries the request tick plus one, so an answer is told apart from an
            // echo: 42 comes back as 43.
            server.Send(new NetworkPacket { PacketType = (int)PacketType.StatePayload, Tick = packet.Tick + 1 }.ToBytes(), e.EndPoint);
        };
        client.UdpDataReceived += (_, e) => atClient.Add((e.EndPoint, NetworkPacketSerializer.FromBytes(e.Data)));
        server.Start();
        client.Start();

        // The packet is sent with the NetworkPacketType constant but checked against the
        // PacketType enum, so the assert holds the two spellings to the same number.
        client.Send(new NetworkPacket { PacketType = NetworkPacketType.INPUT, Tick = 42 }.ToBytes(), serverTarget);
        Assert.True(atServer.TryTake(out var request, 5000));
        Assert.Equal((42, (int)PacketType.InputPayload), (request.Tick, request.PacketType));
        Assert.True(atClient.TryTake(out var reply, 5000));
        // A source port equal to the server's port shows the reply went out through the server's
        // own bound socket, and the client read the sender from the datagram.
        Assert.Equal((43, port), (reply.Packet.Tick, reply.From.Port));

        // After Stop the port is free, and only the new socket's loop sees the next datagram.
        server.Stop();
        var successor = new UdpServer(IPAddress.Loopback, port);
        var atSuccessor = new BlockingCollection<byte[]>();
        successor.UdpDataReceived += (_, e) => atSuccessor.Add(e.Data);
        successor.Start();
        client.Send(new NetworkPacket { Tick = 7 }.ToBytes(), serverTarget);
        Assert.True(atSuccessor.TryTake(out _, 5000));
        // The request was already taken, so any entry here would mean the stopped server's loop
        // still read the datagram.
        Assert.Empty(atServer);
        successor.Stop();
        client.Stop();
    }

    [Fact]
    public void SpawnAndInventoryPayloadsRoundTripThroughProtobuf()
    {
        var spawn = RoundTrip(new SpawnObjectData
        {
            AssetName = "crate", Scale = 1.5f, PlacementHeight = 0.25f, IsStorage = true, ConsumeItem = true,
            WorldEntityId = "6f1c2a4e-0000-4000-8000-000000000001", WorldEntityType = "construction:hut",
            NetEntityData = new NetEntityData { Type = 2, positionX = 3f, rotationW = 1f, bodyAsset = "friendly1" }
        });
        Assert.Equal(("crate", 1.5f, 0.25f, true, true), (spawn.AssetName, spawn.Scale, spawn.PlacementHeight, spawn.IsStorage, spawn.ConsumeItem));
        Assert.Equal(("6f1c2a4e-0000-4000-8000-000000000001", "construction:hut"), (spawn.WorldEntityId, spawn.WorldEntityType));
        Assert.Equal((2, 3f, 1f, "friendly1"), (spawn.NetEntityData.Type, spawn.NetEntityData.positionX, spawn.NetEntityData.rotationW, spawn.NetEntityData.bodyAsset));

        var items = new NetInventoryItems { containerId = "c" };
        items.Items.Add(new NetInventoryItem { entryNo = 1, entityType = "Item", entityId = "e1", itemName = "Wood", Quantity = 5, Etag = "W/1" });
        // The second item leaves type, id and etag unset, and the expected tuple below shows they
        // come back as null.
        items.Items.Add(new NetInventoryItem { entryNo = 2, itemName = "Stone", Quantity = 1 });
        var back = RoundTrip(items);
        Assert.Equal("c", back.containerId);
        Assert.Equal(new[] { (1, "Item", "e1", "Wood", 5, "W/1"), (2, null, null, "Stone", 1, null) },
            back.Items.Select(i => (i.entryNo, i.entityType, i.entityId, i.itemName, i.Quantity, i.Etag)));
    }

    private static T RoundTrip<T>(T value)
    {
        var stream = new MemoryStream();
        Serializer.Serialize(stream, value);
        // Serialize leaves the stream at its end, so it must be rewound or Deserialize finds no
        // data.
        stream.Position = 0;
        return Serializer.Deserialize<T>(stream);
    }

    /// <summary>Every client spelling of a packet type or flag, with the number networking.md §4 gives it.</summary>
    private const string ClientSpellings = @"
        PacketType: ServerHello=0 SimpleChat=1 SendChatPublicServerBroadcast=1 Message=1 RandomPositionRequest=2
          RandomSpawnObjectPositionRequest=2 TerrainNeighbors=3 RequestChunk=3 NoAction=5 RequestSpawnObject=7 NetEntitySpawn=10
          RequestInventory=15 AssetsResponse=18 BuildableAssetDataResult=18 TerrainUnload=19 VegetationDelta=22 Teleportation=23
          ClientPermissions=27 PathMtuProbe=34 PathMtuReport=35 BotLaunch=36 AdminUdpDataTransferNotification=38 UserSettings=40
          Settings=41 ClientGetAssetData=41 UserSettingsDocuments=42 SettingsSet=43 ClientSaveAssetData=43 UserSettingsAck=44
          Exploration=45 Feedback=48 RequestLogout=49 LogoutRequest=49 GlobeRequestSnapshot=50 GlobeData=51 FeedbackHistory=53
          SoundEvent=56 BuildableRecipes=61 ApartmentServerAddress=61 EQUIPMENT_REQUEST=62 Equipment=63 EQUIPMENT_RESPONSE=63
          EquipmentReply=63 BuildableRecipeDetail=65 CraftCatalog=65 TextToSpeech=65 AssetMetadataRequest=66
          AssetMetadataResponse=67 RequestResourcePlant=68 Synchronized=69 CookieRequest=70 StateSnapshotRequest=70
          ClientRestore=71 LoginActionPack=74 RequestBuildingAccessPage=75 BuildingAccessUsage=76 StreamEncrypted=79
          BuildingRequestDetail=81 AckReceipt=81
        NetworkPacketType: INPUT=5 InventoryContainerData=15 BuildingStructureIntent=78 BuildingResultAck=80
        Packets: ChatMessage=1 TerrainEcologyData=3 EntityMoved=6 NpcUpdate=10 TerrainChunkUnload=19 StateSync=69 ServerStopping=71
        PacketTypes: Log=1 TrySpawnObject=7 DespawnGameObject=12 AddInventoryItems=15 BuildableAssets=18
        NetworkPacketFlags: reliable=1 first=2 final=4";

    [Fact]
    public void EveryClientSpellingNamesTheNumberOfTheGapList()
    {
        // Tables are keyed by the type's simple name, so each header word in the text, minus its
        // colon, must match a type name exactly.
        var tables = new[] { typeof(PacketType), typeof(NetworkPacketType), typeof(Packets), typeof(PacketTypes), typeof(NetworkPacketFlags) }
            .ToDictionary(t => t.Name);
        var wrong = new List<string>();
        Type table = null;
        // A null separator array splits on any whitespace, so the line breaks and indentation of
        // the verbatim string fall away.
        foreach (var word in ClientSpellings.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
        {
            // A word ending in a colon switches the table for the words after it; the text must
            // open with such a header or table stays null.
            if (word.EndsWith(':')) { table = tables[word.TrimEnd(':')]; continue; }
            var (name, number) = (word.Split('=')[0], int.Parse(word.Split('=')[1]));
            // Enum tables resolve the name through Enum.TryParse, and other tables read it as a
            // constant field; a missing name gives null, which never equals the expected number
            // and is reported.
            var value = table.IsEnum ? (Enum.TryParse(table, name, out var member) ? (int?)Convert.ToInt32(member) : null)
                : (int?)table.GetField(name)?.GetRawConstantValue();
            // Mismatches are gathered rather than asserted one by one, so a single run lists every
            // wrong spelling.
            if (value != number) wrong.Add($"{table.Name}.{name}={value}, expected {number}");
        }
        Assert.Empty(wrong);
    }
}
