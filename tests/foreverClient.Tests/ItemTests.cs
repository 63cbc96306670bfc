/*
 * Tests items end to end by driving running clients through `Player` (join, key presses, clicks,
 * screen reads) and raw protocol connections through `ProtocolTests.Wire`: the inventory window,
 * equipment slots, ground piles, give and grant, harvesting and planting, and hand crafting.
 * `ConsoleTests` checks the client's developer console in the same way. `Shown` turns localization
 * keys into the German texts the client draws, so assertions compare against what is on screen.
 * The shared helpers `Equipment`, `Screen`, `Chat` and `ShowsReply` wrap request/answer pairing,
 * polling and chat input. Tests marked "bc-world" share one `BusinessCentralWorld` fixture, so
 * accounts such as "admin" are joined again by several tests against the same server.
 */
using forever.Goap.Authority;
using forever.Goap.Protocol;
using forever.Movement;
using forever.Networking.Equipment;
using forever.Networking.Inventory;
using forever.Networking.NetworkPacket;
using forever.Networking.Types;
using forever.RuntimeSupport;
using forever.Terrain;
using Newtonsoft.Json.Linq;

namespace forever.Client.Tests;

/// <summary>Items in the running client: inventory, equipment, give and grant through the client's windows and chat.</summary>
[Collection("bc-world")]
public class ItemTests
{
    /// <summary>
    /// Kept beside the world for its `Options`, which the harvesting test uses to open the resource
    /// store directly.
    /// </summary>
    private readonly BusinessCentralWorld stores;
    private readonly GameWorld world;

    public ItemTests(BusinessCentralWorld stores) => (this.stores, world) = (stores, stores.World);

    [Fact]
    public void TheInventoryWindowListsWhatThePlayerHoldsAndRefreshesWhileOpen()
    {
        using var admin = world.Join("admin", "secret123", "Ada Admin");
        using var ina = world.Join("ina", "secret123", "Ina Holder");
        // The first "key I" opens the window; a fresh account holds nothing yet, so the empty
        // label is expected.
        ina.Do("key I");
        Assert.Contains(Shown.Ui("inventory_empty"), Screen(ina, Shown.Ui("inventory_empty")));
        Chat(admin, "/grant player:Ina Holder Wood 3");
        // The grant lands while the window is still open, so the new row must appear without
        // closing and reopening it.
        Assert.Contains(Shown.Item("Wood") + " × 3", Screen(ina, Shown.Item("Wood") + " ×"));
        ina.Do("key I");
        // Read once through `player.Screen` rather than the polling helper, so an empty answer
        // means the row is gone after the second "key I" closed the window.
        Assert.Equal("", ina.Screen(Shown.Item("Wood") + " ×"));
        // InventoryItems 15 answers a player's own container from its rows, and no other.
        using var wire = new ProtocolTests.Wire(world.Server.Port);
        Assert.True(wire.Login(new LoginRequest { Name = "ivo", Password = "secret123" }).Ok);
        wire.Send(PacketType.SpawnPlayer, Array.Empty<byte>());
        // The spawn answer carries the entity id, which the server also uses as the id of this
        // player's container.
        var ivo = Guid.Parse(ProtoBuf.Serializer.Deserialize<SpawnObjectData>(new MemoryStream(wire.Read(PacketType.SpawnPlayer).PacketData)).WorldEntityId);
        Chat(admin, "/grant player:ivo Stone 2");
        // Waiting for the "changed" push makes sure the grant is stored before the inventory is
        // asked for.
        Equipment(wire, null);
        // A request for an unknown container is sent first; if it were answered, that answer would
        // be read next and the container id assertion would fail.
        wire.Send(PacketType.InventoryItems, Serialize(Guid.NewGuid()));
        wire.Send(PacketType.InventoryItems, Serialize(ivo));
        var items = ProtoBuf.Serializer.Deserialize<NetInventoryItems>(new MemoryStream(wire.Read(PacketType.InventoryItems).PacketData));
        Assert.Equal(ivo.ToString(), items.containerId);
        Assert.Equal(("Stone", 2), (items.Items.Single().itemName, items.Items.Single().Quantity));
    }

    [Fact]
    public void AnInventoryRequestLeftUnansweredWhileTheWindowIsClosedDoesNotLockIt()
    {
        // A world of its own with a data file, so its rows survive the `Outage` and the shared
        // fixture's server is left untouched.
        using var own = new BusinessCentralWorld(Path.Combine(Path.GetTempPath(), "forever-bc-" + Guid.NewGuid() + ".json"));
        using var uma = own.World.Join("uma", "secret123", "Uma Unanswered");
        // Opened while Business Central is away, the snapshot is never answered; the window is closed within the 20 s limit.
        own.Outage(() => { uma.Do("key I", "key I"); Thread.Sleep(2000); });
        // Waiting past the 20 s limit lets the unanswered request expire; the window must then
        // open again and show its contents.
        Thread.Sleep(21000);
        uma.Do("key I");
        Assert.Contains(Shown.Ui("inventory_empty"), Screen(uma, Shown.Ui("inventory_empty")));
    }

    [Fact]
    public void AnEquippedItemIsInTheHandAndAFullSlotIsRefusedWithTheAuthoritysReason()
    {
        using var admin = world.Join("admin", "secret123", "Ada Admin");
        using var eli = world.Join("eli", "secret123", "Eli Hands");
        Chat(admin, "/grant player:Eli Hands Axe 2");
        // The expected admin line is built from the same reply key and fields the server formats,
        // then rendered as the chat shows it.
        string granted = Shown.Reply(ServerReplyKeys.Format("grant_done", ("item", "Axe"), ("amount", "2"), ("name", "Eli Hands")));
        Assert.Contains(granted, Screen(admin, granted));
        string axes = Shown.Item("Axe") + " ×";
        eli.Do("key I");
        Assert.Contains(axes + " 2", Screen(eli, axes));
        // Marks the admin log so the wait below only matches lines written after the equip.
        int from = admin.LineCount;
        eli.Do("click " + Shown.Ui("main_hand"));
        // Equipping takes one of the two axes out of the backpack, so the row drops from 2 to 1.
        Assert.Contains(axes + " 1", Screen(eli, axes));
        // An empty search text returns every drawn text, in which the slot label is directly
        // followed by the item's name.
        Assert.Contains(Shown.Ui("main_hand") + "\n" + Shown.Item("Axe"), Screen(eli, ""));
        // The other client is told what Eli holds and hands it to its character renderer.
        admin.WaitFor("[CharacterEquipment]", 30, from);
        // A second click tries to equip into the slot that is already holding an axe and must be
        // refused with the server's reason.
        eli.Do("click " + Shown.Ui("main_hand"));
        string occupied = Shown.Ui("equipment_error") + ": " + Shown.Ui("equipment_slot_occupied");
        Assert.Contains(occupied, Screen(eli, occupied));
        eli.Do("click " + Shown.Ui("unequip"));
        Assert.Contains(axes + " 2", Screen(eli, axes));
    }

    [Fact]
    public void APileDroppedOnTheGroundShowsForOthersOpensLikeAChestAndIsPickedUp()
    {
        using var admin = world.Join("admin", "secret123", "Ada Admin");
        using var wire = ProtocolTests.Wire.Enter(world.Server.Port, "otto");
        // The spawn position is the reference point; the drop target is one unit along X from it.
        var at = wire.State(0).Position;
        Chat(admin, "/grant player:otto Wood 3");
        var granted = Backpack(Equipment(wire, null)).Single(e => e.ItemKey == "Wood");
        var drop = Equipment(wire, new EquipmentRequest { Action = "drop", SourceContainer = "backpack", EntryNo = granted.EntryNo, Quantity = 2, ItemKey = "Wood",
            Target = new[] { at.X + 1f, at.Y, at.Z } });
        Assert.True(drop.Success, drop.Reason);
        // The pile object is named after the ground id and the item's ground asset, with "(Clone)"
        // as Unity names instantiated copies.
        string pile = drop.GroundId + "-" + ItemModelCatalog.GroundAssetKeyOf("Wood") + "(Clone)";
        Assert.True(GameWorld.Eventually(() => !admin.Show(pile).Contains("(not shown)")), "the pile is not shown to the other client");
        // Opened like a chest: one back into the backpack, then the rest picked up, and the pile is gone.
        var open = Equipment(wire, new EquipmentRequest { Action = "open", ChestId = drop.GroundId });
        var inPile = open.Containers.Single(c => c.Role == "chest").Entries.Single();
        Assert.Equal(("Wood", 2), (inPile.ItemKey, inPile.Quantity));
        // Moving one of the two dropped back leaves 1 + 1 = 2 Wood in the backpack.
        var moved = Equipment(wire, new EquipmentRequest { Action = "transfer", ChestId = drop.GroundId, SourceContainer = "chest", TargetContainer = "backpack",
            EntryNo = inPile.EntryNo, Quantity = 1 });
        Assert.Equal(2, Backpack(moved).Where(e => e.ItemKey == "Wood").Sum(e => e.Quantity));
        // Picking up the pile takes the remaining one, so all 3 granted are back.
        var picked = Equipment(wire, new EquipmentRequest { Action = "pickup", ChestId = drop.GroundId, TargetContainer = "backpack" });
        Assert.Equal(3, Backpack(picked).Where(e => e.ItemKey == "Wood").Sum(e => e.Quantity));
        Assert.True(GameWorld.Eventually(() => admin.Show(pile).Contains("(not shown)")), "the pile is still shown");
        // Once the pile is gone, opening it again is refused as an empty source.
        Assert.Equal("source_empty", Equipment(wire, new EquipmentRequest { Action = "open", ChestId = drop.GroundId }).Reason);
    }

    /// <summary>Sends the request (with a new id) and reads its answer; without one, reads the next push.</summary>
    private static EquipmentResponse Equipment(ProtocolTests.Wire wire, EquipmentRequest request)
    {
        // With a request, a fresh id is set so its answer can be told apart from pushes and other
        // answers.
        if (request != null)
        {
            request.Id = Guid.NewGuid();
            wire.Send(PacketType.EquipmentRequest, request.Encode());
        }
        // Reads and discards responses until the right one arrives: the "changed" push when there
        // is no request, else the answer carrying the request's id.
        while (true)
        {
            var response = EquipmentResponse.Decode(wire.Read(PacketType.EquipmentResponse).PacketData);
            if (request == null ? response.Action == "changed" : response.Id == request.Id) return response;
        }
    }

    /// <summary>
    /// `Single` throws unless the response holds exactly one backpack container.
    /// </summary>
    private static List<EquipmentEntry> Backpack(EquipmentResponse response) => response.Containers.Single(c => c.Role == "backpack").Entries;

    [Fact]
    public void GiveMovesItemsToAnotherPlayerAndGrantNeedsThePermission()
    {
        using var admin = world.Join("admin", "secret123", "Ada Admin");
        using var gus = world.Join("gus", "secret123", "Gus Giver");
        using var hal = world.Join("hal", "secret123", "Hal Taker");
        Chat(admin, "/grant player:Gus Giver Stone 4");
        // Gus gives 3 of the 4 granted, keeping 1.
        Chat(gus, "/give player:Hal Taker Stone 3");
        ShowsReply(gus, "give_done", ("item", "Stone"), ("amount", "3"), ("name", "Hal Taker"));
        ShowsReply(hal, "give_received", ("item", "Stone"), ("amount", "3"), ("name", "Gus Giver"));
        hal.Do("key I");
        Assert.Contains(Shown.Item("Stone") + " × 3", Screen(hal, Shown.Item("Stone") + " ×"));
        // The same words again are a new transfer: the client names each /give anew.
        Chat(gus, "/give player:Hal Taker Stone 3");
        ShowsReply(gus, "give_refused", ("reason", "insufficient_items"));
        Chat(gus, "/grant player:Gus Giver Stone 5");
        // Only "admin" is listed among the server's admins, so a grant from Gus is refused.
        ShowsReply(gus, "grant_refused", ("reason", "permission_denied"));
        Chat(gus, "/give Hal Stone");
        // Without the "player:" target form and an amount, the command is answered with its usage
        // text.
        ShowsReply(gus, "command_usage", ("usage", GiveCommand.Usage));
    }

    [Fact]
    public void HarvestingRemovesTheSourceForEveryClientAndPutsTheYieldInTheBackpack()
    {
        using var observer = world.Join("olga", "secret123", "Olga Observer");
        using var wire = ProtocolTests.Wire.Enter(world.Server.Port, "hank");
        var at = wire.State(0).Position;
        // What grows within reach of the harvester, as the world's vegetation places it.
        var parameters = new WorldParameters { Seed = 0, Radius = 30000 };
        // The terrain, water and vegetation are rebuilt here with seed 0 and radius 30000, so
        // plants are placed as this code computes them and the id sent below can name a real
        // plant.
        parameters.TerrainDetails = TerrainDetailsDocument.Parse(TerrainDetailsDocument.LegacyJson, TerrainDetailsDocument.ContentHash(TerrainDetailsDocument.LegacyJson));
        var terrain = new PlanetTerrain(parameters);
        string cache = Path.Combine(Path.GetTempPath(), "forever-game-server", "hydrology");
        var hydrology = HydrologyMap.LoadOrBuild(terrain, cache);
        terrain.AttachHydrology(hydrology, StandingWater.LoadOrBuild(terrain, hydrology, cache, _ => { }));
        var vegetation = new VegetationScatter(terrain, parameters.TerrainDetails.Catalog);
        var yields = ResourceCatalog.LoadOrDefault(null);
        // Searches bushes and detail plants within drop distance of the spawn for the nearest one
        // whose species has a harvestable yield rule.
        Assert.True(vegetation.FindNearest(new Vec3d(at.X, at.Y, at.Z), EquipmentKeys.MaxDropDistance, new[] { VegetationLayer.Bushes, VegetationLayer.Details },
            plant => yields.TryGet(vegetation.Catalog[plant.Species].Id, out var rule) && rule.Harvestable, out var cell, out var layer, out var found));
        yields.TryGet(vegetation.Catalog[found.Species].Id, out var yield);
        // The entity id combines the cell, the layer and the plant's index within it.
        string id = VegetationId.Format(cell, layer, found.Index);

        int from = observer.LineCount;
        // Destroying a vegetation entity is the harvest request.
        wire.Send(PacketType.DestroyWorldEntity, Serialize(id));
        // The harvester is told as the client's bots and robot read it: "[Ernte] … geerntet" with "+N Item".
        Assert.Equal($"[Ernte] {vegetation.Catalog[found.Species].Id} geerntet: +{yield.Quantity} {yield.ItemName}", Deserialize(wire.Read(PacketType.Chat).PacketData));
        var changed = Equipment(wire, null);
        Assert.Contains(changed.Containers.Single(c => c.Role == "backpack").Entries, e => e.ItemKey == yield.ItemName && e.Quantity == yield.Quantity);
        // The observer gets a single incremental delta, not a full replacement.
        observer.WaitFor("Resource deltas received: 1 (replaceAll=False)", 30, from);
        // The source is gone: a second harvest is refused as a removal of nothing, and a client that comes later is told in its snapshot.
        wire.Send(PacketType.DestroyWorldEntity, Serialize(id));
        Assert.Equal("[Bauen] Abgelehnt: source_missing", Deserialize(wire.Read(PacketType.Chat).PacketData));

        // Planting adds a plant where the player stands, for every client and in the world's resource store.
        short species = Enumerable.Range(0, vegetation.Catalog.Count).Select(i => (short)i).First(i =>
            yields.TryGet(vegetation.Catalog[i].Id, out var rule) && rule.MatureHours > 0 && vegetation.CanGrow(i, new Vec3d(at.X, at.Y, at.Z), out _));
        var plant = new ResourcePlantRequest { Id = Guid.NewGuid(), Species = vegetation.Catalog[species].Id, X = at.X, Y = at.Y, Z = at.Z };
        from = observer.LineCount;
        wire.Send(PacketType.PlantResource, plant.Encode());
        observer.WaitFor("Resource deltas received: 1 (replaceAll=False)", 30, from);
        using var resources = new BusinessCentralResourceStore(stores.Options);
        // Polls the store until the planted delta is written, since persisting follows the
        // broadcast.
        Assert.True(GameWorld.Eventually(() => resources.LoadDeltasAsync(0, CancellationToken.None).GetAwaiter().GetResult().Any(d => d.Id == plant.Id && d.IsPlanted)));
        using var late = world.Join("lena", "secret123", "Lena Late");
        // A client joining now gets the full set in its snapshot: the harvested removal and the
        // plant, 2 deltas with replaceAll set.
        late.WaitFor("Resource deltas received: 2 (replaceAll=True)", 30);
        // The plant stands where players arrive, so the next one arrives clear of it.
        var planted = resources.LoadDeltasAsync(0, CancellationToken.None).GetAwaiter().GetResult().Single(d => d.Id == plant.Id);
        using var arriving = ProtocolTests.Wire.Enter(world.Server.Port, "lenz");
        var stands = arriving.State(0).Position;
        // Distance between the new arrival and the plant, measured along the surface as the
        // tangent part of their offset.
        var apart = new Vec3d(stands.X - planted.PositionX, stands.Y - planted.PositionY, stands.Z - planted.PositionZ);
        // The arrival must be at least the plant's collider radius plus the player's body radius
        // away, so the two do not overlap.
        Assert.True(MovementMath.Tangent(apart, new Vec3d(planted.PositionX, planted.PositionY, planted.PositionZ).Normalized()).Length
            >= vegetation.Catalog[species].ColliderRadius + MovementSettingsCodec.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "PlayerSettings.json"))).BodyRadius);
    }

    [Fact]
    public void TheInventoryListsTheHandRecipesAndCraftsAnAxeButNoBoardsWithoutOne()
    {
        using var admin = world.Join("admin", "secret123", "Ada Admin");
        using var wire = ProtocolTests.Wire.Enter(world.Server.Port, "hugo");
        // Each grant is followed by reading its push, so all four items are stored before the
        // recipes are listed.
        foreach (string item in new[] { "StoneBlade 1", "Branch 1", "PrimitiveRope 1", "Wood 2" })
        {
            Chat(admin, "/grant player:hugo " + item);
            Equipment(wire, null);
        }
        wire.Send(PacketType.CraftRequest, new PlayerCraftRequest { Action = PlayerCraftAction.List, Context = PlayerCraftContext.Inventory }.Encode());
        var catalog = PlayerCraftCatalog.Decode(wire.Read(PacketType.CraftResponse).PacketData);
        // Ids are sorted before comparison so the catalog's order does not matter.
        Assert.Equal(new[] { "boards_with_axe_by_hand", "campfire_kit_by_hand", "primitive_rope_by_hand", "primitive_stone_axe_by_hand",
            "primitive_stone_hammer_by_hand", "stone_blade_by_hand", "stone_blade_knapped_with_hammer_by_hand" }, catalog.Recipes.Select(r => r.Id).Order());
        Assert.True(catalog.Recipes.Single(r => r.Id == "primitive_stone_axe_by_hand").HasAll(1));

        // Boards need an axe in hand or backpack; with none the start is refused.
        Assert.Equal("missing_tools", SettlementTests.Craft(wire, catalog, Guid.Empty, "boards_with_axe_by_hand", out _).Reason);
        var axe = SettlementTests.Craft(wire, catalog, Guid.Empty, "primitive_stone_axe_by_hand", out _);
        // The first answer only confirms the start; it is not final.
        Assert.Equal(("ok", false), (axe.Reason, axe.Final));
        // The final result follows as a separate packet once crafting finishes.
        var done = CraftClientIntentResult.Decode(wire.Read(PacketType.CraftRequest).PacketData);
        Assert.Equal(("ok", true), (done.Reason, done.Final));
        var backpack = Backpack(Equipment(wire, null));
        Assert.Equal(1, backpack.Where(e => e.ItemKey == "PrimitiveStoneAxe").Sum(e => e.Quantity));
        // The blade, branch and rope were consumed as the axe's inputs.
        Assert.DoesNotContain(backpack, e => e.ItemKey is "StoneBlade" or "Branch" or "PrimitiveRope");
    }

    internal static byte[] Serialize<T>(T value)
    {
        using var data = new MemoryStream();
        ProtoBuf.Serializer.Serialize(data, value);
        return data.ToArray();
    }

    /// <summary>
    /// Decodes a protobuf string payload, as chat packets carry it.
    /// </summary>
    internal static string Deserialize(byte[] data) => ProtoBuf.Serializer.Deserialize<string>(new MemoryStream(data));

    /// <summary>The server's reply as the client renders it in the chat.</summary>
    internal static void ShowsReply(Player player, string key, params (string, string)[] fields)
    {
        // The chat escapes '<' in what it shows, so the reply is found by its text before one.
        string shown = Shown.Reply(ServerReplyKeys.Format(key, fields)).Split('<')[0];
        Assert.Contains(shown, Screen(player, shown));
    }

    /// <summary>
    /// Return opens the chat input, the line is typed, and a second Return sends it.
    /// </summary>
    internal static void Chat(Player player, string line) => player.Do("key Return", "text " + line, "key Return");

    /// <summary>The IMGUI texts with the text once one is drawn (the chat's colour tags removed), else "".</summary>
    internal static string Screen(Player player, string text)
    {
        // Tries 60 times at 250 ms, about 15 seconds, before giving up with "".
        for (int i = 0; i < 60; i++)
        {
            // Colour tags are stripped so assertions compare plain text.
            string shown = System.Text.RegularExpressions.Regex.Replace(player.Screen(text), "<[^>]*>", "");
            if (shown.Length > 0) return shown;
            Thread.Sleep(250);
        }
        return "";
    }
}

/// <summary>The developer console of the running client.</summary>
[Collection("world")]
public class ConsoleTests
{
    private readonly GameWorld world;

    public ConsoleTests(GameWorld world) => this.world = world;

    [Fact]
    public void TheConsoleRunsSpawnNpcAndRefusesUnknownCommandsAndWrongArguments()
    {
        using var player = world.Join("cora", "secret123", "Cora Console");
        // Once the world shows (the HUD with the local time).
        Assert.Contains("Ortszeit", ItemTests.Screen(player, "Ortszeit"));
        player.Do("key F12");
        Assert.Contains(Shown.Ui("console"), ItemTests.Screen(player, Shown.Ui("console")));
        // Three commands in a row: a valid spawn, an unknown command, and spawn_npc with too few
        // arguments.
        player.Do("text spawn_npc 2 5", "key Return", "text fly 1 2", "key Return", "text spawn_npc 2", "key Return");
        Assert.Contains("Spawn 5 NPCs of type 2", player.Screen("Spawn"));
        string usage = string.Format(Shown.Ui("console_usage"), "spawn_npc <type, amount>");
        // Each entered line is echoed with "> " and followed by its answer.
        Assert.Contains("> fly 1 2\n" + string.Format(Shown.Ui("console_unknown_command"), "fly"), player.Screen(""));
        Assert.Contains("> spawn_npc 2\n" + usage, player.Screen(""));
        player.Do("key F12");
        // F12 again closes the console, so its usage text is no longer drawn.
        Assert.Equal("", player.Screen(usage));
    }
}

/// <summary>
/// What the client shows for its keys: the text of its German table (006_part/Resources/Localization,
/// copied beside the client) where the table has one, else the key itself, as the client does.
/// </summary>
internal static class Shown
{
    /// <summary>
    /// Loaded once, when the class is first used.
    /// </summary>
    private static readonly JObject Table = Load();

    private static JObject Load()
    {
        // The table is searched five directories above the test output; if it is not there, the
        // table is empty and every key is shown as it stands.
        string path = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../006_part/Resources/Localization/de.json"));
        return File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();
    }

    /// <summary>
    /// A missing section or key yields null, which the callers replace with the key itself.
    /// </summary>
    private static string Lookup(string section, string key) => Table[section]?[key]?.ToString();

    public static string Ui(string key) => Lookup("ui", key) ?? key;

    public static string Item(string key) => Lookup("item", key) ?? key;

    /// <summary>A server reply line as the chat renders it (Localization.ServerMessage).</summary>
    public static string Reply(string line) =>
        ServerReplyKeys.TryParse(line, out var key, out var fields) && ServerReplyKeys.Render(key, fields, Lookup) is { } text ? "[Server] " + text : line;
}
