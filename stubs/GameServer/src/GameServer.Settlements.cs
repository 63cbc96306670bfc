// Stand-in for the game server: the settlements job. The GOAP settlement server runs in this
// process as foreverGoapHost starts it (Program.StartHost on the same planet: seed, radius and
// clock hours of the game world, the Business Central store with --bc; two planner services).
// The players' positions go to its world; what the host computes (AgentHost.LatestView and
// LatestDashboard) goes to the clients: settlements and sites as settlement commits, residents
// near a player as NPC entities in the live state, the dashboard and an inspection of what is
// near. Building requests, access pages and NPC talk are answered by 002's
// BuildingRequestAuthority, the host's world and 002's NpcSpeechTable; a delivery takes what the
// player carries from its backpack in the items job's resource store (so it needs --bc).
using System.Diagnostics;
using System.Globalization;
using forever.Goap.Agents;
using forever.Goap.Authority;
using forever.Goap.Hosting;
using forever.Goap.Protocol;
using forever.Goap.Speech;
using forever.LiveState;
using forever.Movement;
using forever.Networking.NetworkPacket;
using forever.Networking.Types;
using forever.RuntimeSupport;
using forever.Terrain;

namespace forever.Stubs.GameServer;

public sealed partial class GameServer
{
    private const int Planners = 2;
    /// <summary>Residents and buildings this near a player are in its inspection (the floating labels' reach).</summary>
    private const double InspectRadius = 60.0;
    /// <summary>The client's build reach (12 m) and what a resident walks between two views.</summary>
    private const double TalkReach = 16.0;
    private AgentHost? host;
    private readonly List<PlannerService> planners = new();
    private BuildingRequestAuthority buildingRequests = null!;
    private List<BlueprintOption> blueprints = new();
    /// <summary>The construction modules of the host's catalog, which the view names for its parts.</summary>
    private ConstructionModuleCatalog modules = null!;
    private long viewVersion = -1;
    private byte[] viewBytes = Array.Empty<byte>();
    private Guid firstSettlement;
    /// <summary>Per session: the settlement view version it was sent and the residents it sees.</summary>
    private readonly Dictionary<int, (long Version, HashSet<Guid> Residents)> settlementState = new();
    /// <summary>Where each resident stood in the last view and how far it walked since the one before.</summary>
    private readonly Dictionary<Guid, (Vec3d At, Vec3d Walked)> residentMotion = new();

    /// <summary>
    /// The host's settlement world (the items job crafts with it). It belongs to the host's
    /// simulation thread: call it only inside host.Post(world => ...).
    /// </summary>
    private AgentWorld? SettlementWorld { get; set; }

    partial void StartSettlements()
    {
        var goap = new Dictionary<string, string>
        {
            ["seed"] = options.Seed.ToString(CultureInfo.InvariantCulture), ["radius"] = options.Radius.ToString("R", CultureInfo.InvariantCulture),
            ["hours"] = options.Hours.ToString("R", CultureInfo.InvariantCulture), ["port"] = "0"
        };
        if (options.BusinessCentral != null) goap["bc"] = options.BusinessCentral;
        if (options.Journal != null) goap["journal"] = options.Journal;
        host = forever.Goap.Hosting.Program.StartHost(goap, log);
        modules = forever.Goap.Hosting.Program.Definition(goap).ConstructionModules;
        // The items job crafts and gives to residents through the host's simulation thread.
        withAgents = work => host.Post(work);
        host.Post(world =>
        {
            SettlementWorld = world;
            blueprints = world.BlueprintOptions();
        });
        for (int i = 0; i < Planners; i++)
            planners.Add(forever.Goap.Hosting.Program.StartPlanner(new Dictionary<string, string> { ["port"] = host.Port.ToString(CultureInfo.InvariantCulture) }, log));
        buildingRequests = new BuildingRequestAuthority(host,
            position => TerrainWorldAdapter.SiteRefusal(terrain, vegetation, new Vec3d(position.X, position.Y, position.Z), 0), NameOf,
            character => businessCentral == null ? new EquipmentSnapshot() : Wait(resources.ReadEquipmentAsync(character, Guid.Empty, stopping.Token)), TakeForSite);
        Route(PacketType.BuildingRequest, OnBuildingRequest);
        Route(PacketType.BuildingAck, (session, packet) => buildingRequests.Acknowledge(Principal(session), BuildingClientAck.Decode(packet.PacketData)));
        Route(PacketType.BuildingAccessQuery, (session, packet) => session.Send(PacketType.BuildingAccessPage,
            buildingRequests.Page(Principal(session), BuildingAccessQuery.Decode(packet.PacketData)).Encode()));
        Route(PacketType.NpcTalk, OnNpcTalk);
    }

    partial void StopSettlements()
    {
        foreach (var planner in planners) planner.Dispose();
        host?.Stop(true);
    }

    /// <summary>
    /// Players arrive beside the first settlement once the host has founded it (20 m off its centre; where a
    /// tree, a rock or a finished part stands there, the nearest free metre to either side), else where the
    /// world puts them.
    /// </summary>
    private Vec3d SpawnDirection()
    {
        var center = host?.LatestView?.Settlements.FirstOrDefault()?.Center;
        if (center is not { } c) return spawnDirection;
        var up = new Vec3d(c.X, c.Y, c.Z).Normalized();
        var along = MovementMath.AnyTangent(up);
        Vec3d At(int metres) => (up + (along * 20.0 + Vec3d.Cross(up, along) * metres) * (1 / terrain.Radius)).Normalized();
        int aside = 0;
        while (Math.Abs(aside) < 20 && !Clear(terrain.SurfacePoint(At(aside)))) aside = aside > 0 ? -aside : 1 - aside;
        return At(aside);
    }

    /// <summary>Whether a body stands free at the point: no tree or rock, no finished part within its radius.</summary>
    private bool Clear(Vec3d point)
    {
        var solids = new List<MovementSolid>();
        movementWorld.Solids(point, solver.Settings.BodyRadius, solids);
        return solids.Count == 0 && vegetation.IsClear(point, solver.Settings.BodyRadius);
    }

    /// <summary>Each second: the players' positions to the host; the dashboard and an inspection of what is near to each player.</summary>
    private void TickSettlements()
    {
        if (host == null) return;
        var players = sessions.Values.Where(s => s.InWorld).ToList();
        var positions = players.GroupBy(s => s.DisplayName).ToDictionary(g => g.Key, g => V(g.First().Player!.State.Position));
        host.Post(world => world.SetPlayerPositions(positions));
        var view = host.LatestView;
        if (view?.Settlements.FirstOrDefault() is { } first && first.Id != firstSettlement)
        {
            firstSettlement = first.Id;
            log($"[GameServer] first settlement '{first.Name}' at ({first.Center.X:F1}, {first.Center.Y:F1}, {first.Center.Z:F1})");
        }
        byte[]? dashboard = host.LatestDashboard?.Serialize();
        foreach (var session in players)
        {
            if (dashboard != null && permissions.Has(session.Account, ForeverPermissions.GoapUi)) session.Send(PacketType.GoapDashboard, dashboard);
            if (view != null) session.Send(PacketType.GoapInspect, Inspect(view, session.Player!.State.Position).Serialize());
        }
    }

    /// <summary>
    /// The settlement part of a player's live-state batch: the host's view as a settlement commit
    /// when it is new to the player, and the residents within NPC interest (entities, or a
    /// despawn for those that left it or the world).
    /// </summary>
    private void AddSettlementState(Session session, Player player, StateSyncBatch batch, bool snapshot)
    {
        var view = host?.LatestView;
        if (view == null) return;
        if (snapshot || !settlementState.TryGetValue(session.Id, out var state)) settlementState[session.Id] = state = (-1, new HashSet<Guid>());
        if (state.Version == view.Version) return;
        settlementState[session.Id] = (view.Version, state.Residents);
        batch.Operations.Add(new StateSyncOperation { PacketType = (int)PacketType.SettlementView, Payload = ViewBytes(view) });
        var present = new HashSet<Guid>();
        double sampleTime = (double)view.SampledAtTimestamp / Stopwatch.Frequency;
        foreach (var resident in view.Residents)
        {
            present.Add(resident.Id);
            var at = new Vec3d(resident.Position.X, resident.Position.Y, resident.Position.Z);
            if (InterestPolicy.Relevant(player.State.Position, at, InterestCategory.Npc, state.Residents.Contains(resident.Id)))
            {
                state.Residents.Add(resident.Id);
                batch.Operations.Add(new StateSyncOperation { Entity = resident.Id, PacketType = (int)PacketType.NetEntities,
                    DespawnType = (int)PacketType.DeSpawnNpc, Payload = Proto.Serialize(new NetEntityDataSet { Entities = { Resident(resident, at, sampleTime) } }) });
            }
            else if (state.Residents.Remove(resident.Id)) batch.Operations.Add(Despawn(resident.Id));
        }
        foreach (var gone in state.Residents.Where(id => !present.Contains(id)).ToList())
        {
            state.Residents.Remove(gone);
            batch.Operations.Add(Despawn(gone));
        }
    }

    private static StateSyncOperation Despawn(Guid resident) => new()
        { Entity = resident, PacketType = (int)PacketType.DeSpawnNpc, DespawnType = -1, Payload = Proto.Serialize(resident) };

    /// <summary>
    /// SettlementView 24: the view's settlements and sites, the blueprints, the building rights of the player sites, and
    /// the module catalog its parts are bound to (a fixed catalog has no client view: the client knows its modules).
    /// </summary>
    private byte[] ViewBytes(AgentWorldView view)
    {
        if (view.Version == viewVersion) return viewBytes;
        buildingRequests.Annotate(view.Buildings);
        viewVersion = view.Version;
        foreach (var resident in view.Residents)
        {
            var at = new Vec3d(resident.Position.X, resident.Position.Y, resident.Position.Z);
            residentMotion[resident.Id] = (at, residentMotion.TryGetValue(resident.Id, out var last) ? at - last.At : Vec3d.Zero);
        }
        foreach (var part in view.Buildings.Where(b => modules.Modules.ContainsKey(b.WorksiteId)))
            (part.CatalogId, part.CatalogHash) = (modules.Id, modules.Hash);
        // The players walk on and against the finished parts from the view the clients are sent.
        movementWorld.Replace(StructureSolids(view.Buildings));
        return viewBytes = new SettlementViewPacket
        {
            Settlements = view.Settlements, Buildings = view.Buildings, Blueprints = blueprints, BuildingRightsActive = true,
            ModuleCatalogId = modules.Id, ModuleCatalogHash = modules.Hash,
            ModuleCatalogs = modules.ToClientView() is { } catalog ? new() { catalog } : new()
        }.Serialize();
    }

    /// <summary>
    /// The solids of the finished parts as the client makes them (GoapClientView.PublishStructureSolids): a completed,
    /// level part of the catalog gets each solid of its data module when none is rotated, else the foundation, the
    /// floor and the solid wall one box of their size; the others get none.
    /// </summary>
    private List<MovementSolid> StructureSolids(List<BuildingView> parts)
    {
        var solids = new List<MovementSolid>();
        foreach (var part in parts.Where(b => b.Completed && b.Pitch == 0f && b.Roll == 0f && modules.Modules.ContainsKey(b.WorksiteId)))
        {
            var (origin, up) = (new Vec3d(part.Position.X, part.Position.Y, part.Position.Z), new Vec3d(part.Up.X, part.Up.Y, part.Up.Z));
            var module = modules.Modules[part.WorksiteId];
            if (modules.IsDataDriven && module.Solids.All(s => s.RotationX == 0 && s.RotationY == 0 && s.RotationZ == 0 && s.RotationW == 1))
            {
                // All or nothing, as the client's.
                var posed = new List<MovementSolid>();
                foreach (var s in module.Solids)
                    if (MovementSolid.TryUpright(origin, up, part.Yaw, new Vec3d(s.Center.X, s.Center.Y, s.Center.Z), new Vec3d(s.Size.X, s.Size.Y, s.Size.Z), out var solid))
                        posed.Add(solid);
                if (posed.Count == module.Solids.Count) solids.AddRange(posed);
                continue;
            }
            var size = new Vec3d(part.Size.X, part.Size.Y, part.Size.Z);
            if (SingleSolidModules.Contains(part.WorksiteId) && MovementSolid.TryUpright(origin, up, part.Yaw, new Vec3d(0, size.Y * 0.5, 0), size, out var box))
                solids.Add(box);
        }
        return solids;
    }

    /// <summary>The modules the client stands on as one box of the part's size (ConstructionModuleVisuals.SingleSolidModules).</summary>
    private static readonly HashSet<string> SingleSolidModules = new(StringComparer.Ordinal)
        { "construction.module.foundation.v1", "construction.module.floor.v1", "construction.module.wall-solid.v1" };

    /// <summary>A resident as the client shows it (type 2, GoapResident): upright, facing where it walked since the last view.</summary>
    private NetEntityData Resident(ResidentView resident, Vec3d at, double sampleTime)
    {
        var state = MovementState.At(at);
        state.Velocity = residentMotion.GetValueOrDefault(resident.Id).Walked;
        var rotation = Facing(state, Vec3d.Zero);
        return new NetEntityData
        {
            Type = 2, worldEntityId = resident.Id.ToString(), worldEntityType = "GoapResident", displayName = resident.Name,
            positionX = (float)at.X, positionY = (float)at.Y, positionZ = (float)at.Z,
            rotationX = rotation.X, rotationY = rotation.Y, rotationZ = rotation.Z, rotationW = rotation.W,
            scaleX = 1, scaleY = 1, scaleZ = 1, sampleTime = sampleTime
        };
    }

    /// <summary>GoapInspect 26: the residents and buildings within the inspection radius of a position.</summary>
    private static GoapInspectPacket Inspect(AgentWorldView view, Vec3d position)
    {
        var names = view.Settlements.ToDictionary(s => s.Id, s => s.Name);
        bool Near(Vec3 at) => (new Vec3d(at.X, at.Y, at.Z) - position).Length <= InspectRadius;
        var packet = new GoapInspectPacket();
        foreach (var r in view.Residents.Where(r => Near(r.Position)))
            packet.Residents.Add(new ResidentInspect
            {
                Id = r.Id, Name = r.Name, Settlement = names.GetValueOrDefault(r.SettlementId, ""), JobId = r.JobId, Activity = r.Activity,
                Goal = r.Goal, Task = r.Task, StepProgress = r.StepProgress, Hunger = r.Hunger, Energy = r.Energy, Carry = r.Carry,
                Sleeping = r.Sleeping, IsChild = r.IsChild, HasHome = r.HasHome, HasPartner = r.HasPartner, PartnerId = r.PartnerId,
                PartnerName = r.PartnerName, AgeDays = r.AgeDays, EquivalentAgeYears = r.EquivalentAgeYears
            });
        foreach (var b in view.Buildings.Where(b => Near(b.Position)))
            packet.Buildings.Add(new BuildingInspect
            {
                Id = b.Id, WorksiteId = b.WorksiteId, Settlement = names.GetValueOrDefault(b.SettlementId, ""),
                Progress = b.Progress, Completed = b.Completed, Detail = b.Detail
            });
        return packet;
    }

    /// <summary>BuildingRequest 73: the authority's result on 73 and, for a refusal, its detail on 81.</summary>
    private void OnBuildingRequest(Session session, NetworkPacket packet)
    {
        if (!session.InWorld) return;
        buildingRequests.Handle(Principal(session), packet.PacketData, (result, detail) =>
        {
            log($"[GameServer] session {session.Id}: building request -> {BuildingClientResult.Decode(result).Reason}");
            session.Send(PacketType.BuildingRequest, result);
            if (detail != null) session.Send(PacketType.BuildingResultDetail, detail);
        });
    }

    /// <summary>NpcTalk 31: the resident's speech (NpcSpeechTable) as a keyed chat line; one out of reach says so.</summary>
    private void OnNpcTalk(Session session, NetworkPacket packet)
    {
        string id = Proto.Deserialize<string>(packet.PacketData) ?? "";
        var resident = host?.LatestView?.Residents.FirstOrDefault(r => r.Id.ToString() == id);
        if (session.Player is not { } player || resident == null)
        {
            session.Send(PacketType.Chat, Proto.Serialize(ServerReplyKeys.Format(ServerReplyKeys.NpcNotFound, ("npc", id))));
            return;
        }
        var at = new Vec3d(resident.Position.X, resident.Position.Y, resident.Position.Z);
        string settlement = host!.LatestView!.Settlements.FirstOrDefault(s => s.Id == resident.SettlementId)?.Name ?? "";
        var fields = (at - player.State.Position).Length > TalkReach
            ? new[] { new KeyValuePair<string, string>(NpcSpeechKeys.Rule, NpcSpeechKeys.TooFar), new(NpcSpeechKeys.Name, resident.Name) }
            : NpcSpeechTable.Default.Phrase(NpcSpeechContext.FromResident(resident, settlement));
        string line = NpcSpeechKeys.Format(resident.Name, fields);
        log($"[GameServer] session {session.Id}: talk {line}");
        session.Send(PacketType.Chat, Proto.Serialize(line));
    }

    /// <summary>A delivery's take from the backpack; the player's inventory window then shows what is left.</summary>
    private ItemConsumeResult TakeForSite(ItemConsumeRequest request)
    {
        var taken = Wait(resources.ConsumeAsync(request, stopping.Token));
        if (taken.Succeeded)
            lock (world)
                foreach (var session in sessions.Values.Where(s => s.Character == request.ContainerId)) Push(session);
        return taken;
    }

    private static BuildingPlayer Principal(Session session) => new(session.Character, session.DisplayName);

    /// <summary>A player's or resident's name, for the access lists.</summary>
    private string NameOf(Guid id) =>
        sessions.Values.FirstOrDefault(s => s.Character == id)?.DisplayName
        ?? host?.LatestView?.Residents.FirstOrDefault(r => r.Id == id)?.Name ?? "";

    private static Vec3 V(Vec3d v) => new(v.X, v.Y, v.Z);
}
