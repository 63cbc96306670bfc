using System.Text.RegularExpressions;
using forever.Goap.Agents;
using forever.Goap.Hosting;
using forever.Goap.Protocol;
using forever.LiveState;
using forever.Movement;
using forever.Networking.NetworkPacket;
using forever.Networking.Types;
using forever.RuntimeSupport;
using forever.Terrain;
using ProtoBuf;
using Wire = forever.Client.Tests.ProtocolTests.Wire;

namespace forever.Client.Tests;

/// <summary>The settlements of the in-process GOAP host in the client and on the wire.</summary>
[Collection("bc-world")]
public class SettlementTests
{
    private readonly BusinessCentralWorld settlements;
    private GameWorld World => settlements.World;

    public SettlementTests(BusinessCentralWorld settlements) => this.settlements = settlements;

    [Fact]
    public void TheSettlementItsResidentsDashboardAndInspectionShowInTheClient()
    {
        using var player = World.Join("admin", "secret123", "Ada Admin");
        string name = settlements.Settlement;
        string hud = WaitForScreen(player, "Gebiet: " + name);
        Assert.True(int.Parse(Regex.Match(hud, @"NPCs (\d+)").Groups[1].Value) > 0, hud);
        // The floating labels of what is near (the inspection) and the dashboard (F6).
        WaitForScreen(player, "<b>" + Player.Text("building", "TownCenter") + "</b> · " + name);
        player.Do("key F6");
        Assert.Contains(name + " (", WaitForScreen(player, Player.Ui("goap_dashboard.mode")));
        player.Do("key K");
        WaitForScreen(player, Player.Ui("character_info.territory") + ": " + name);
    }

    [Fact]
    public void APlayerPlacesDeliversSharesAndDemolishesASiteOnce()
    {
        // The settlement is founded first: a player's first view may come before it.
        string name = settlements.Settlement;
        using var olga = Enter("olga", out var olgaId);
        using var pia = Enter("pia", out var piaId);
        var center = View(olga).Settlements.First(s => s.Name == name).Center;
        // Water refuses a placement with the terrain's reason.
        var water = Request(olga, BuildingClientAction.PlaceBlueprint, worksite: "House", at: WaterNear(center));
        Assert.Equal("site_water", water.Reason);
        Assert.Equal(BuildingRefusalCategory.Terrain, BuildingClientResultDetail.Decode(olga.Read(PacketType.BuildingResultDetail).PacketData).Category);
        // The first free spot around the settlement takes a house.
        byte[] placed = Array.Empty<byte>();
        foreach (var at in Around(center))
        {
            placed = Encode(BuildingClientAction.PlaceBlueprint, worksite: "House", at: at);
            if (Answer(olga, placed).Reason == "ok") break;
        }
        // Every client sees the site, with its building and owner.
        Assert.True(GameWorld.Eventually(() => Sites(pia, olgaId).Count == 1));
        var site = Sites(pia, olgaId).Single();
        Assert.NotEqual(Guid.Empty, site.BuildingId);

        // Sent again after a reconnect, the same request gets the same answer and no second site.
        using (var again = Enter("olga", out _))
        {
            again.Send(PacketType.BuildingRequest, placed);
            Assert.True(again.Read(PacketType.BuildingRequest).PacketData.SequenceEqual(BuildingClientResult.Answer(placed, Decode(placed), true, "ok").Encode()));
            Thread.Sleep(1500);
            Assert.Single(Sites(again, olgaId));
        }

        // The owner shares the building with pia; pia may not change its lists.
        Assert.Equal("ok", Request(olga, BuildingClientAction.AddBuilder, building: site.BuildingId, principal: piaId).Reason);
        var page = Page(olga, site, BuildingAccessList.Builders);
        Assert.Equal((BuildingAccessStatus.Ok, piaId), (page.Status, page.Entries.Single().Principal));
        Assert.Equal("not_owner", Request(pia, BuildingClientAction.RemoveBuilder, building: site.BuildingId, principal: piaId, grant: page.Entries[0].Grant).Reason);

        // A builder delivers what it carries: carrying nothing, it is refused; what the site needs
        // leaves the backpack, once, even when the delivery is sent again.
        Assert.Equal("missing_items", Request(pia, BuildingClientAction.Deliver, site: site.Id).Reason);
        Assert.Equal(BuildingRefusalCategory.Materials, BuildingClientResultDetail.Decode(pia.Read(PacketType.BuildingResultDetail).PacketData).Category);
        Grant(pia, "pia", "Wood 7", "Stone 2");
        byte[] delivery = Encode(BuildingClientAction.Deliver, site: site.Id);
        Assert.Equal("ok", Answer(pia, delivery).Reason);
        Assert.Equal((1, 0), (Carried(pia, "Wood"), Carried(pia, "Stone")));
        Assert.Equal("ok", Answer(pia, delivery).Reason);
        Assert.Equal(1, Carried(pia, "Wood"));
        // Delivered, the site is complete; demolished, it is gone.
        Assert.True(GameWorld.Eventually(() => Sites(olga, olgaId).Single().Completed));
        Assert.Equal("ok", Request(olga, BuildingClientAction.DemolishSite, site: site.Id).Reason);
        Assert.True(GameWorld.Eventually(() => Sites(olga, olgaId).Count == 0));
    }

    [Fact]
    public void PartsAreOfferedAndAFloorAttachedToACompletedFoundationIsSeenByAnotherClient()
    {
        string name = settlements.Settlement;
        using var uma = Enter("uma", out var umaId);
        using var vic = Enter("vic", out _);
        // The parts are offered with their costs and tools, bound to the module catalog the client knows.
        var view = View(uma);
        Assert.Equal((ConstructionModuleCatalog.CatalogId, ConstructionModuleCatalog.FixedV3Hash), (view.ModuleCatalogId, view.ModuleCatalogHash));
        var offered = view.Blueprints.Single(b => b.WorksiteId == Floor);
        Assert.Equal(("Wood=2;Boards=6", "PrimitiveStoneHammer", 4.0), (offered.Costs, offered.Tools, offered.Size.X));

        // A foundation is placed as a blueprint, delivered and completed.
        var center = view.Settlements.First(s => s.Name == name).Center;
        BuildingView? foundation = null;
        foreach (var at in Around(center))
            if (Request(uma, BuildingClientAction.PlaceBlueprint, worksite: Foundation, at: at).Reason == "ok"
                && GameWorld.Eventually(() => (foundation = Sites(uma, umaId).FirstOrDefault()) != null)) break;
        // Its materials without its tool are refused, with the tools category.
        Grant(uma, "uma", "Stone 8", "Boards 4");
        Assert.Equal("missing_tools", Request(uma, BuildingClientAction.Deliver, site: foundation!.Id).Reason);
        Assert.Equal(BuildingRefusalCategory.Tools, BuildingClientResultDetail.Decode(uma.Read(PacketType.BuildingResultDetail).PacketData).Category);
        Grant(uma, "uma", "PrimitiveStoneHammer 1");
        Assert.Equal("ok", Request(uma, BuildingClientAction.Deliver, site: foundation.Id).Reason);
        Assert.True(GameWorld.Eventually(() => Sites(uma, umaId).Single().Completed));

        // A floor on it, tilted as the client posed it, joins its building; the other client sees it there.
        var up = new Vec3d(foundation.Up.X, foundation.Up.Y, foundation.Up.Z) * foundation.Size.Y;
        var top = new Vec3(foundation.Position.X + up.X, foundation.Position.Y + up.Y, foundation.Position.Z + up.Z);
        Assert.Equal("ok", Attach(uma, foundation.BuildingId, foundation.Id, top, pitch: 5).Reason);
        BuildingView? floor = null;
        Assert.True(GameWorld.Eventually(() => (floor = Sites(vic, umaId).FirstOrDefault(s => s.WorksiteId == Floor)) != null));
        Assert.Equal((foundation.BuildingId, top, 5f, ConstructionModuleCatalog.CatalogId), (floor!.BuildingId, floor.Position, floor.Pitch, floor.CatalogId));

        // Another player's building is not a host, an unknown host is none, and a part of another building is refused there.
        Assert.Equal("not_owner", Attach(vic, foundation.BuildingId, foundation.Id, top).Reason);
        Assert.Equal("unknown_site", Attach(uma, foundation.BuildingId, Guid.NewGuid(), top).Reason);
        Assert.Equal("occupied", Attach(vic, Guid.Empty, Guid.Empty, top).Reason);
    }

    [Fact]
    public void APlayerCraftsAtItsFarmOnceEvenWhenTheIntentIsResent()
    {
        string name = settlements.Settlement;
        using var wire = Enter("ruth", out var ruthId);
        var center = View(wire).Settlements.First(s => s.Name == name).Center;
        BuildingView? farm = null;
        foreach (var at in Around(center))
            if (Request(wire, BuildingClientAction.PlaceBlueprint, worksite: "Farm", at: at).Reason == "ok"
                && GameWorld.Eventually(() => (farm = Sites(wire, ruthId).FirstOrDefault()) != null)) break;
        Assert.NotNull(farm);
        Grant(wire, "ruth", "Wood 4");
        Assert.Equal("ok", Request(wire, BuildingClientAction.Deliver, site: farm!.Id).Reason);
        Assert.True(GameWorld.Eventually(() => Sites(wire, ruthId).Single().Completed, 60));
        // Crafting is done at the farm: the player walks up to it.
        var me = wire.State(0).Position;
        var target = new Vec3d(farm.Position.X, farm.Position.Y, farm.Position.Z);
        int tick = 1;
        Assert.True(GameWorld.Eventually(() =>
        {
            var toward = target - new Vec3d(me.X, me.Y, me.Z);
            if (toward.Length < 4 + Math.Max(farm.Size.X, farm.Size.Z) / 2) return true;
            for (int i = 0; i < 15; i++) wire.Input(tick++, 1f, Facing(toward.Normalized()));
            me = wire.State(tick - 1).Position;
            return false;
        }, 90));

        wire.Send(PacketType.CraftRequest, new PlayerCraftRequest { Action = PlayerCraftAction.List, Context = PlayerCraftContext.Worksite, SiteId = farm.Id }.Encode());
        var catalog = PlayerCraftCatalog.Decode(wire.Read(PacketType.CraftResponse).PacketData);
        var recipe = catalog.Recipes.Single(r => r.Id == "grow_grain");
        // A recipe the farm does not offer is refused before anything starts.
        Assert.Equal("unknown_recipe", Craft(wire, catalog, farm.Id, "chop_wood", out _).Reason);

        var first = Craft(wire, catalog, farm.Id, recipe.Id, out byte[] intent);
        Assert.Equal(("ok", false), (first.Reason, first.Final));
        wire.Send(PacketType.CraftIntent, intent);
        Assert.False(CraftClientIntentResult.Decode(wire.Read(PacketType.CraftRequest).PacketData).Final);
        Assert.True(CraftClientIntentResult.Decode(wire.Read(PacketType.CraftRequest).PacketData).Final);
        // Sent again after it finished, the intent is answered but crafted no second time.
        int grain = Carried(wire, "Grain");
        wire.Send(PacketType.CraftIntent, intent);
        Assert.True(CraftClientIntentResult.Decode(wire.Read(PacketType.CraftRequest).PacketData).Final);
        Thread.Sleep(2000);
        Assert.Equal((2, grain), (grain, Carried(wire, "Grain")));
    }

    /// <summary>A journaled start, as the craft window sends it: at the site, or without one from the inventory.</summary>
    internal static CraftClientIntentResult Craft(Wire wire, PlayerCraftCatalog catalog, Guid site, string recipe, out byte[] bytes)
    {
        var context = site == Guid.Empty ? PlayerCraftContext.Inventory : PlayerCraftContext.Worksite;
        var intent = new CraftClientIntent { Context = context, SiteId = site, Recipe = recipe, Cycles = 1,
            DefinitionHash = catalog.DefinitionHash, IssuedUtcTicks = CraftClientIntent.IssueTime(DateTime.UtcNow) };
        intent.Id = CraftClientIntent.NewId(intent.IssuedUtcTicks);
        wire.Send(PacketType.CraftIntent, bytes = intent.Encode());
        return CraftClientIntentResult.Decode(wire.Read(PacketType.CraftRequest).PacketData);
    }

    private void Grant(Wire wire, string player, params string[] items) => Grant(World.Server.Port, wire, player, items);

    /// <summary>The admin grants the player items ("Wood 4"); each arrives in its backpack.</summary>
    internal static void Grant(int port, Wire wire, string player, params string[] items)
    {
        using var admin = Wire.Enter(port, "admin");
        foreach (string item in items)
        {
            admin.Say("/grant player:" + player + " " + item);
            wire.Read(PacketType.EquipmentResponse);
        }
    }

    private static int Carried(Wire wire, string item)
    {
        wire.Send(PacketType.EquipmentRequest, new forever.Networking.Equipment.EquipmentRequest { Id = Guid.NewGuid(), Action = "snapshot" }.Encode());
        return forever.Networking.Equipment.EquipmentResponse.Decode(wire.Read(PacketType.EquipmentResponse).PacketData)
            .Containers[0].Entries.Where(e => e.ItemKey == item).Sum(e => e.Quantity);
    }

    [Fact]
    public void AResidentAnswersInItsOwnWordsAndFromAfarSaysItIsTooFar()
    {
        // The settlement is founded first: a player arrives beside it, among its residents.
        _ = settlements.Settlement;
        using var wire = Enter("quinn", out _);
        var me = wire.State(0).Position;
        double Distance(NetEntityData r) => Math.Sqrt(Math.Pow(r.positionX - me.X, 2) + Math.Pow(r.positionY - me.Y, 2) + Math.Pow(r.positionZ - me.Z, 2));
        Assert.Contains("npc_not_found", Talk(wire, Guid.NewGuid()));

        // Residents walk fast (the world clock runs 30 times real time): one well out of reach.
        NetEntityData far = null!;
        Assert.True(GameWorld.Eventually(() => Distance(far = Residents(wire).OrderByDescending(Distance).First()) > 30));
        Assert.True(NpcSpeechKeys.TryParse(Talk(wire, Guid.Parse(far.worldEntityId)), out _, out var fields));
        Assert.Equal(NpcSpeechKeys.TooFar, fields[NpcSpeechKeys.Rule]);

        // The player walks up to the nearest resident, who answers with its rule.
        string answer = "";
        int tick = 1;
        Assert.True(GameWorld.Eventually(() =>
        {
            var near = Residents(wire).OrderBy(Distance).First();
            if (Distance(near) < 10) return NpcSpeechKeys.TryParse(answer = Talk(wire, Guid.Parse(near.worldEntityId)), out _, out var said) && said[NpcSpeechKeys.Rule] != NpcSpeechKeys.TooFar;
            var toward = new Vec3d(near.positionX - me.X, near.positionY - me.Y, near.positionZ - me.Z).Normalized();
            // It holds forward until the world's next tick brings the residents again (a second): one input a movement tick.
            for (int i = 0; i < 1 / MovementPrediction.TickSeconds; i++) wire.Input(tick++, 1f, Facing(toward));
            me = wire.State(tick - 1).Position;
            return false;
        }, 90), answer);
        Assert.StartsWith("[", answer);
    }

    /// <summary>The camera rotation that looks along a direction (+Z turned onto it).</summary>
    private static SQuaternion Facing(Vec3d direction)
    {
        var axis = Vec3d.Cross(new Vec3d(0, 0, 1), direction);
        double w = 1 + direction.Z, length = Math.Sqrt(axis.LengthSquared + w * w);
        return new SQuaternion { X = (float)(axis.X / length), Y = (float)(axis.Y / length), Z = (float)(axis.Z / length), W = (float)(w / length) };
    }

    private Wire Enter(string account, out Guid character) => Enter(World.Server.Port, account, out character);

    /// <summary>A wire client of the account in the world, and its character.</summary>
    internal static Wire Enter(int port, string account, out Guid character)
    {
        var wire = new Wire(port);
        wire.Login(new LoginRequest { Name = account, Password = "secret123", CharacterAction = "list" });
        Assert.True(wire.Login(new LoginRequest { Name = account, Password = "secret123" }).Ok);
        wire.Send(PacketType.SpawnPlayer, Array.Empty<byte>());
        character = Guid.Parse(Serializer.Deserialize<SpawnObjectData>(new MemoryStream(wire.Read(PacketType.SpawnPlayer).PacketData)).WorldEntityId);
        return wire;
    }

    /// <summary>The residents of the next live-state batch that carries some.</summary>
    internal static List<NetEntityData> Residents(Wire wire)
    {
        for (var until = DateTime.UtcNow.AddSeconds(60); DateTime.UtcNow < until;)
        {
            var residents = StateSyncBatch.Decode(wire.Read(PacketType.StateSync).PacketData).Operations
                .Where(o => o.PacketType == (int)PacketType.NetEntities)
                .SelectMany(o => Serializer.Deserialize<NetEntityDataSet>(new MemoryStream(o.Payload)).Entities).Where(e => e.Type == 2).ToList();
            if (residents.Count > 0) return residents;
        }
        throw new TimeoutException("no resident within the player's interest");
    }

    /// <summary>The next settlement commit in the wire's live state.</summary>
    internal static SettlementViewPacket View(Wire wire)
    {
        while (true)
            foreach (var operation in StateSyncBatch.Decode(wire.Read(PacketType.StateSync).PacketData).Operations)
                if (operation.PacketType == (int)PacketType.SettlementView) return SettlementViewPacket.Deserialize(operation.Payload);
    }

    /// <summary>The player sites of an owner in the current view (a resync snapshot carries it at once).</summary>
    internal static List<BuildingView> Sites(Wire wire, Guid owner)
    {
        wire.Send(PacketType.StateResyncRequest, Array.Empty<byte>());
        while (true)
        {
            var batch = StateSyncBatch.Decode(wire.Read(PacketType.StateSync).PacketData);
            var view = batch.Operations.FirstOrDefault(o => o.PacketType == (int)PacketType.SettlementView);
            if (batch.Snapshot && view != null) return SettlementViewPacket.Deserialize(view.Payload).Buildings.Where(b => b.OwnerId == owner).ToList();
        }
    }

    private static byte[] Encode(BuildingClientAction action, string worksite = "", Vec3? at = null, Guid building = default,
        Guid site = default, Guid principal = default, Guid grant = default) => new BuildingClientRequest
    {
        Id = Guid.NewGuid(), Action = action, IssuedUtcTicks = DateTime.UtcNow.Ticks, Worksite = worksite, Building = building,
        Site = site, Principal = principal, ExpectedGrant = grant, X = at?.X ?? 0, Y = at?.Y ?? 0, Z = at?.Z ?? 0
    }.Encode();

    private static Guid Decode(byte[] request) => BuildingClientRequest.Decode(request).Id;

    internal const string Foundation = "construction.module.foundation.v1", Floor = "construction.module.floor.v1", Wall = "construction.module.wall-solid.v1";

    /// <summary>A floor (or another part) attached to a host of a building (a new building without either), as the client's component mode sends it.</summary>
    internal static BuildingClientResult Attach(Wire wire, Guid building, Guid host, Vec3 at, double pitch = 0, string worksite = Floor)
    {
        var request = new BuildingComponentDraft { Pitch = pitch }.Request(Guid.NewGuid(), worksite, building, host, at.X, at.Y, at.Z);
        request.IssuedUtcTicks = DateTime.UtcNow.Ticks;
        return Answer(wire, request.Encode());
    }

    internal static BuildingClientResult Request(Wire wire, BuildingClientAction action, string worksite = "", Vec3? at = null,
        Guid building = default, Guid site = default, Guid principal = default, Guid grant = default)
        => Answer(wire, Encode(action, worksite, at, building, site, principal, grant));

    /// <summary>The final answer to a request (statuses while the world works on it are skipped).</summary>
    private static BuildingClientResult Answer(Wire wire, byte[] request)
    {
        wire.Send(PacketType.BuildingRequest, request);
        while (true)
        {
            var result = BuildingClientResult.Decode(wire.Read(PacketType.BuildingRequest).PacketData);
            if (result.Final) return result;
        }
    }

    private static BuildingAccessPage Page(Wire wire, BuildingView site, BuildingAccessList list)
    {
        wire.Send(PacketType.BuildingAccessQuery, new BuildingAccessQuery(Guid.NewGuid(), site.BuildingId, site.Id, list, Guid.Empty, 2).Encode());
        return BuildingAccessPage.Decode(wire.Read(PacketType.BuildingAccessPage).PacketData);
    }

    private static string Talk(Wire wire, Guid resident)
    {
        using var data = new MemoryStream();
        Serializer.Serialize(data, resident.ToString());
        wire.Send(PacketType.NpcTalk, data.ToArray());
        return Serializer.Deserialize<string>(new MemoryStream(wire.Read(PacketType.Chat).PacketData));
    }

    /// <summary>Points 40 to 160 m from the settlement's centre, in eight directions each.</summary>
    internal static IEnumerable<Vec3> Around(Vec3 center)
    {
        var up = new Vec3d(center.X, center.Y, center.Z);
        double radius = up.Length;
        up = up.Normalized();
        var east = Vec3d.Cross(Vec3d.UnitY, up).Normalized();
        var north = Vec3d.Cross(up, east);
        for (double distance = 40; distance <= 160; distance += 30)
            for (int i = 0; i < 8; i++)
            {
                var d = (up + (east * Math.Cos(i * Math.PI / 4) + north * Math.Sin(i * Math.PI / 4)) * (distance / radius)).Normalized() * radius;
                yield return new Vec3(d.X, d.Y, d.Z);
            }
    }

    /// <summary>The first point under the sea walking east from the settlement, as the host's site rule sees it.</summary>
    private static Vec3 WaterNear(Vec3 center)
    {
        var terrain = new PlanetTerrain(new WorldParameters { Seed = 0, Radius = 30000 });
        var vegetation = new VegetationScatter(terrain);
        var up = new Vec3d(center.X, center.Y, center.Z).Normalized();
        var east = Vec3d.Cross(Vec3d.UnitY, up).Normalized();
        for (double angle = 0; angle < Math.PI; angle += 50.0 / terrain.Radius)
        {
            var point = terrain.SurfacePoint(up * Math.Cos(angle) + east * Math.Sin(angle));
            if (TerrainWorldAdapter.SiteRefusal(terrain, vegetation, point, 0) == "site_water") return new Vec3(point.X, point.Y, point.Z);
        }
        throw new InvalidOperationException("no sea east of the settlement");
    }

    private static string WaitForScreen(Player player, string text)
    {
        for (int i = 0; i < 100; i++)
        {
            string shown = player.Screen(text);
            if (shown.Contains(text)) return shown;
            Thread.Sleep(300);
        }
        throw new TimeoutException($"'{text}' not on screen. Log:\n{player.Log}");
    }
}
