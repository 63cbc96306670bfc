using System.Text.RegularExpressions;
using forever.Goap.Protocol;
using forever.LiveState;
using forever.Networking.Assets;
using forever.Networking.Equipment;
using forever.Networking.NetworkPacket;
using forever.Networking.Types;
using forever.RuntimeSupport;

namespace forever.Client.Tests;

/// <summary>Objects placed in the running client: the designer's, storage, a crafted campfire, and their removal.</summary>
[Collection("bc-world")]
public class ObjectTests
{
    private const string Refused = "[Bauen] Abgelehnt: ";
    private readonly GameWorld world;

    public ObjectTests(BusinessCentralWorld stores) => world = stores.World;

    [Fact]
    public void TheDesignersPlacementIsSeenByAnotherClientAndRefusedWithoutWorldDesign()
    {
        using var admin = world.Join("admin", "secret123", "Ada Admin");
        using var wes = Enter("wes");
        string rock = Designer(admin, "nebula rock 004");
        // The placer's client shows it, and the other player is sent it.
        Assert.True(GameWorld.Eventually(() => !admin.Show(rock).Contains("(not shown)")), "the rock is not shown");
        Assert.Equal(rock, Spawned(wes).WorldEntityId + "-designer_nebula_rock_004(Clone)");
        // A player without world.design is refused, and so is a place out of reach.
        Place(wes, "designer_nebula_rock_004", false);
        Assert.Equal(Refused + "permission_denied", Reply(wes));
        Place(wes, "designer_nebula_rock_004", false, 60);
        Assert.Equal(Refused + "out_of_range", Reply(wes));
    }

    [Fact]
    public void AnObjectPlacedAsStorageOpensAndKeepsWhatIsPutIn()
    {
        using var admin = world.Join("admin", "secret123", "Ada Admin");
        string chest = Designer(admin, "chest");
        Assert.True(GameWorld.Eventually(() => !admin.Show(chest).Contains("(not shown)")), "the chest is not shown");
        admin.Do("hold LeftAlt", "key B", "release LeftAlt");
        ItemTests.Chat(admin, "/grant player:Ada Admin Wood 3");
        string granted = Shown.Reply(ServerReplyKeys.Format("grant_done", ("item", "Wood"), ("amount", "3"), ("name", "Ada Admin")));
        Assert.Contains(granted, ItemTests.Screen(admin, granted));
        // Its default action opens it (Lager öffnen), empty; the first item of the backpack goes in.
        admin.Do("key E");
        string storage = Shown.Ui("storage") + "\n";
        Assert.True(GameWorld.Eventually(() => admin.Screen("").Contains(storage + Shown.Ui("inventory_empty"))), "the chest did not open");
        admin.Do("click →");
        string stored = "";
        Assert.True(GameWorld.Eventually(() => (stored = Regex.Match(admin.Screen(""), storage + ".+ × 1\n").Value).Length > 0), "nothing went into the chest");
        // Closed and opened again, the chest still holds it.
        admin.Do("click X", "key E");
        Assert.True(GameWorld.Eventually(() => admin.Screen("").Contains(stored)), "the chest did not keep the item");
    }

    [Fact]
    public void ACampfireInTheBackpackIsPlacedAndLeavesItAndWithoutOneIsRefused()
    {
        using var granter = Enter("admin");
        using var carl = world.Join("carl", "secret123", "Carl Camper");
        granter.Say("/grant player:Carl Camper Campfire 1");
        carl.Do("key I");
        Assert.Contains(Shown.Item("Campfire") + " × 1", ItemTests.Screen(carl, Shown.Item("Campfire") + " ×"));
        int from = world.LineCount;
        carl.Do("click " + Shown.Ui("crafted_place"), "mouse 640 150", "key Mouse0");
        string id = world.WaitFor("designer_campfire.prefab (crafted) -> ok", 30, from).Split(' ').Last();
        Assert.True(GameWorld.Eventually(() => !carl.Show(id + "-designer_campfire(Clone)").Contains("(not shown)")), "the campfire is not shown");
        carl.Do("key I");
        Assert.Contains(Shown.Ui("inventory_empty"), ItemTests.Screen(carl, Shown.Ui("inventory_empty")));
        // With none in the backpack the placement is refused.
        Place(granter, "designer_campfire", true);
        Assert.Equal(Refused + "missing_items", Reply(granter));
    }

    [Fact]
    public void ARemovedObjectDisappearsForTheOtherClient()
    {
        using var granter = Enter("admin");
        using var pete = Enter("pete");
        using var nora = Enter("nora");
        using var oskar = world.Join("oskar", "secret123", "Oskar Onlooker");
        granter.Say("/grant player:pete Campfire 1");
        pete.Read(PacketType.EquipmentResponse);
        Place(pete, "designer_campfire", true);
        var campfire = Spawned(pete).WorldEntityId;
        string shown = campfire + "-designer_campfire(Clone)";
        Assert.True(GameWorld.Eventually(() => !oskar.Show(shown).Contains("(not shown)")), "the campfire is not shown to the other client");
        // Only its placer (or a designer) removes it.
        nora.Send(PacketType.DestroyWorldEntity, ItemTests.Serialize(campfire));
        Assert.Equal(Refused + "permission_denied", Reply(nora));
        pete.Send(PacketType.DestroyWorldEntity, ItemTests.Serialize(campfire));
        Assert.True(GameWorld.Eventually(() => oskar.Show(shown).Contains("(not shown)")), "the campfire is still shown");
    }

    /// <summary>The designer (Alt+B) places the model where the pointer aims; the object's name in the scene.</summary>
    private string Designer(Player player, string model)
    {
        player.WaitFor("[ItemAssetMetadata] authoritative catalog complete: " + ItemAssetMetadataProtocol.ModelAssetNames.Count);
        int from = world.LineCount;
        player.Do("hold LeftAlt", "key B", "release LeftAlt");
        world.WaitFor("buildable assets", 30, from);
        player.Do("click " + model, "mouse 800 150", "key Mouse0");
        string placed = world.WaitFor(".prefab -> ok", 30, from);
        return placed.Split(' ').Last() + "-" + Path.GetFileNameWithoutExtension(placed.Split(' ')[^4]) + "(Clone)";
    }

    /// <summary>A player in the world on the wire.</summary>
    private ProtocolTests.Wire Enter(string account) => ProtocolTests.Wire.Enter(world.Server.Port, account);

    /// <summary>SpawnObject 7 as the client's RequestSpawnObject sends it, beside the player (a metre away unless told).</summary>
    private static void Place(ProtocolTests.Wire wire, string asset, bool consumeItem, float away = 1)
    {
        var at = wire.State(0).Position;
        wire.Send(PacketType.SpawnObject, ItemTests.Serialize(new SpawnObjectData
        {
            AssetName = ItemModelCatalog.PrefabPathOf(asset), Scale = 1, ConsumeItem = consumeItem,
            NetEntityData = new NetEntityData { positionX = at.X + away, positionY = at.Y, positionZ = at.Z, rotationW = 1 }
        }));
    }

    /// <summary>The next object spawned in the player's live state (after the snapshot of what was there), within 30 s.</summary>
    private static SpawnObjectData Spawned(ProtocolTests.Wire wire)
    {
        for (var until = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < until;)
            foreach (var operation in StateSyncBatch.Decode(wire.Read(PacketType.StateSync).PacketData) is { Snapshot: false } batch ? batch.Operations : new())
                if (operation.PacketType == (int)PacketType.SpawnObject)
                    return ProtoBuf.Serializer.Deserialize<SpawnObjectData>(new MemoryStream(operation.Payload));
        throw new TimeoutException("nothing spawned");
    }

    /// <summary>The server's next reply about building, within 30 s.</summary>
    private static string Reply(ProtocolTests.Wire wire)
    {
        for (var until = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < until;)
            if (ItemTests.Deserialize(wire.Read(PacketType.Chat).PacketData) is var line && line.StartsWith("[Bauen] ", StringComparison.Ordinal)) return line;
        throw new TimeoutException("no reply about building");
    }
}
