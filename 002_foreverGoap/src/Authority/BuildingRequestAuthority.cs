using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using forever.Goap.Agents;
using forever.Goap.Hosting;
using forever.Goap.Protocol;
using forever.RuntimeSupport;

namespace forever.Goap.Authority;

/// <summary>A player as the building requests name it: character id (the owner id) and display
/// name (the world's OwnerPlayer).</summary>
public readonly record struct BuildingPlayer(Guid Character, string Name);

/// <summary>
/// The server half of the journaled building requests (RuntimeSupport's BuildingClientRequest).
/// Player sites live in the host's AgentWorld; this keeps what the world does not: the building
/// a site belongs to, its owner, and the building's builder and site worker lists. Every request
/// id is answered once and its answer kept until the client acknowledges it, so a request resent
/// after a reconnect gets the same answer and is not applied twice. World calls run on the host's
/// simulation thread; answers arrive through the callback from there. A delivery brings what the
/// player carries: the world holds what the site still needs of it, the resource store takes that
/// from the player's backpack, and the world then gets what was taken.
/// </summary>
public sealed class BuildingRequestAuthority
{
    /// <summary>Encoded result and, for a refusal, its detail.</summary>
    public delegate void Answer(byte[] result, byte[]? detail);

    sealed class Receipt
    {
        public Guid Player;
        public byte[] Request = Array.Empty<byte>();
        public byte[]? Result, Detail;
    }

    sealed class Building
    {
        public Guid Owner;
        public readonly List<Guid> Sites = new();
        /// <summary>The pitch and roll each site was posed at (the world keeps a site's yaw only).</summary>
        public readonly Dictionary<Guid, (float Pitch, float Roll)> Angles = new();
        public readonly List<BuildingAccessEntry> Builders = new();
        public readonly Dictionary<Guid, List<BuildingAccessEntry>> Workers = new();
    }

    static readonly Dictionary<string, BuildingRefusalCategory> Categories = new()
    {
        ["not_owner"] = BuildingRefusalCategory.Permission, ["site_water"] = BuildingRefusalCategory.Terrain,
        ["site_steep"] = BuildingRefusalCategory.Terrain, ["site_blocked"] = BuildingRefusalCategory.Terrain,
        ["occupied"] = BuildingRefusalCategory.Placement, ["unknown_blueprint"] = BuildingRefusalCategory.Placement,
        ["missing_items"] = BuildingRefusalCategory.Materials, ["missing_tools"] = BuildingRefusalCategory.Tools
    };

    readonly AgentHost host;
    readonly Func<Vec3, string> ground;
    readonly Func<Guid, string> nameOf;
    readonly Func<Guid, EquipmentSnapshot> carried;
    readonly Func<ItemConsumeRequest, ItemConsumeResult> take;
    readonly object gate = new();
    readonly Dictionary<Guid, Receipt> receipts = new();
    readonly Dictionary<Guid, Building> buildings = new();
    readonly Dictionary<Guid, Guid> buildingOfSite = new();

    /// <param name="ground">Why the ground refuses a building at a position ("" when it takes one).</param>
    /// <param name="nameOf">The name of a player or resident, for the access lists.</param>
    /// <param name="carried">What a player's character carries: its backpack (the character's container) and hands.</param>
    /// <param name="take">Takes items from a character's backpack (the resource store's consume).</param>
    public BuildingRequestAuthority(AgentHost host, Func<Vec3, string> ground, Func<Guid, string> nameOf,
        Func<Guid, EquipmentSnapshot> carried, Func<ItemConsumeRequest, ItemConsumeResult> take)
    {
        this.host = host;
        this.ground = ground;
        this.nameOf = nameOf;
        this.carried = carried;
        this.take = take;
    }

    /// <summary>
    /// One request as the client sent it. A known id is answered from its receipt (a status while
    /// the world still works on it); a new one is checked and handed to the world.
    /// </summary>
    public void Handle(BuildingPlayer player, byte[] bytes, Answer answer)
    {
        var request = BuildingClientRequest.Decode(bytes);
        Receipt receipt;
        lock (gate)
        {
            if (receipts.TryGetValue(request.Id, out var known))
            {
                answer(known.Result ?? BuildingClientResult.Answer(known.Request, request.Id, false, "ok").Encode(), known.Detail);
                return;
            }
            receipts[request.Id] = receipt = new Receipt { Player = player.Character, Request = bytes };
        }
        void Done(string reason)
        {
            lock (gate)
            {
                receipt.Result = BuildingClientResult.Answer(bytes, request.Id, true, reason).Encode();
                receipt.Detail = reason == "ok" ? null : new BuildingClientResultDetail
                {
                    Id = request.Id, Reason = reason, Category = Categories.GetValueOrDefault(reason, BuildingRefusalCategory.Placement)
                }.Encode();
            }
            answer(receipt.Result, receipt.Detail);
        }
        string refusal = Check(player, request);
        if (refusal.Length > 0) { Done(refusal); return; }
        if (request.Action == BuildingClientAction.Deliver) Deliver(player, request, Done);
        else host.Post(world => Done(Apply(world, player, request)));
    }

    /// <summary>
    /// Deliver: the site's tools (one of each tool's alternatives) must be among what the player
    /// carries (held, not spent); what its backpack holds that the site still needs is held in the
    /// world, taken by the resource store under the request's id (a take is never made twice) and
    /// then delivered; a take the store refuses releases the hold.
    /// </summary>
    void Deliver(BuildingPlayer player, BuildingClientRequest request, Action<string> done)
    {
        var snapshot = carried(player.Character);
        var backpack = snapshot.In(player.Character).GroupBy(r => r.ItemKey, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Sum(r => r.Quantity), StringComparer.OrdinalIgnoreCase);
        host.Post(world =>
        {
            var record = world.PlayerSites.FirstOrDefault(s => s.Id == request.Site);
            Dictionary<string, int> held = new();
            string refusal = record == null ? "unknown_site" : record.Completed ? "site_completed"
                : !world.Catalog.Blueprints[record.WorksiteId].Tools.All(tool => snapshot.Rows.Any(r => r.Quantity > 0 && world.Catalog.Matches(tool, r.ItemKey))) ? "missing_tools"
                : !world.HoldPlayerDelivery(request.Id, request.Site, backpack, out held) ? "missing_items" : "";
            if (refusal.Length > 0) { done(refusal); return; }
            Task.Run(() =>
            {
                var taken = take(new ItemConsumeRequest { CommandId = request.Id, ContainerId = player.Character, Items = held });
                host.Post(after =>
                {
                    if (!taken.Succeeded) after.ReleasePlayerDelivery(request.Id);
                    done(!taken.Succeeded ? taken.ReasonCode : after.CompletePlayerDelivery(request.Id, taken.Consumed, out _) ? "ok" : "unknown_site");
                });
            });
        });
    }

    /// <summary>BuildingAck: the player has seen these answers; their receipts go.</summary>
    public void Acknowledge(BuildingPlayer player, IEnumerable<Guid> ids)
    {
        lock (gate)
            foreach (var id in ids)
                if (receipts.TryGetValue(id, out var receipt) && receipt.Player == player.Character) receipts.Remove(id);
    }

    /// <summary>One page of a building's builders or a site's workers; only its owner and builders see it.</summary>
    public BuildingAccessPage Page(BuildingPlayer player, BuildingAccessQuery query)
    {
        lock (gate)
        {
            if (!buildings.TryGetValue(query.Building, out var building)
                || query.List == BuildingAccessList.Workers && !building.Sites.Contains(query.Site))
                return new BuildingAccessPage(query, BuildingAccessStatus.Unavailable, false, new List<BuildingAccessEntry>());
            if (building.Owner != player.Character && !building.Builders.Any(b => b.Principal == player.Character))
                return new BuildingAccessPage(query, BuildingAccessStatus.NotShared, false, new List<BuildingAccessEntry>());
            var list = query.List == BuildingAccessList.Builders ? building.Builders : building.Workers.GetValueOrDefault(query.Site) ?? new();
            var after = list.OrderBy(e => e.Principal).SkipWhile(e => query.After != Guid.Empty && e.Principal.CompareTo(query.After) <= 0).ToList();
            return new BuildingAccessPage(query, BuildingAccessStatus.Ok, after.Count > BuildingAccessPage.MaxEntries,
                after.Take(BuildingAccessPage.MaxEntries).ToList());
        }
    }

    /// <summary>The building and owner of every player site the authority placed, for the view's rights block, and the
    /// pitch and roll of its parts.</summary>
    public void Annotate(IEnumerable<BuildingView> views)
    {
        lock (gate)
            foreach (var view in views)
                if (buildingOfSite.TryGetValue(view.Id, out var id))
                {
                    view.BuildingId = id;
                    view.OwnerId = buildings[id].Owner;
                    (view.Pitch, view.Roll) = buildings[id].Angles.GetValueOrDefault(view.Id);
                }
    }

    /// <summary>What can be refused before the world is asked: ownership, the named building and site, the ground.</summary>
    string Check(BuildingPlayer player, BuildingClientRequest request)
    {
        lock (gate)
        {
            Guid buildingId = request.Action switch
            {
                BuildingClientAction.PlaceBlueprint => Guid.Empty,
                BuildingClientAction.ExtendBlueprint or BuildingClientAction.AttachComponent => request.Building,
                BuildingClientAction.Deliver or BuildingClientAction.CancelSite or BuildingClientAction.DemolishSite => buildingOfSite.GetValueOrDefault(request.Site),
                _ => request.Building
            };
            // A part with neither building nor host starts a new building.
            if (request.Action != BuildingClientAction.PlaceBlueprint
                && !(request.Action == BuildingClientAction.AttachComponent && buildingId == Guid.Empty && request.Site == Guid.Empty))
            {
                if (!buildings.TryGetValue(buildingId, out var building)) return request.Site != Guid.Empty ? "unknown_site" : "unknown_building";
                bool builder = building.Builders.Any(b => b.Principal == player.Character);
                // Builders may deliver to the building's sites and attach parts to it; everything else is the owner's.
                if (building.Owner != player.Character
                    && !(builder && request.Action is BuildingClientAction.Deliver or BuildingClientAction.AttachComponent)) return "not_owner";
                if (request.Site != Guid.Empty && !building.Sites.Contains(request.Site)) return "unknown_site";
                string listed = request.Action switch
                {
                    BuildingClientAction.AddBuilder => building.Builders.Any(b => b.Principal == request.Principal) ? "already_listed" : "",
                    BuildingClientAction.RemoveBuilder => building.Builders.Any(b => b.Grant == request.ExpectedGrant) ? "" : "grant_changed",
                    BuildingClientAction.AddWorker => Workers(building, request.Site).Any(w => w.Principal == request.Principal) ? "already_listed" : "",
                    BuildingClientAction.RemoveWorker => Workers(building, request.Site).Any(w => w.Grant == request.ExpectedGrant) ? "" : "grant_changed",
                    _ => ""
                };
                if (listed.Length > 0) return listed;
            }
        }
        return request.Action is BuildingClientAction.PlaceBlueprint or BuildingClientAction.ExtendBlueprint or BuildingClientAction.AttachComponent
            ? ground(new Vec3(request.X, request.Y, request.Z)) : "";
    }

    /// <summary>The request's change, on the simulation thread: the world's player sites, then the lists.</summary>
    string Apply(AgentWorld world, BuildingPlayer player, BuildingClientRequest request)
    {
        switch (request.Action)
        {
            case BuildingClientAction.PlaceBlueprint:
            case BuildingClientAction.ExtendBlueprint:
            case BuildingClientAction.AttachComponent:
                // A part stands at its pose, beside and on the parts of its own building; its host must still stand.
                List<Guid>? parts = null;
                if (request.Action == BuildingClientAction.AttachComponent)
                {
                    if (request.Site != Guid.Empty && world.PlayerSites.All(s => s.Id != request.Site)) return "unknown_site";
                    lock (gate) parts = buildings.TryGetValue(request.Building, out var joined) ? joined.Sites.ToList() : new List<Guid>();
                }
                if (!world.PlacePlayerSite(player.Name, request.Worksite, new Vec3(request.X, request.Y, request.Z), request.Yaw, parts, out var site, out var error))
                    return error;
                lock (gate)
                {
                    Guid id = request.Building != Guid.Empty ? request.Building : Guid.NewGuid();
                    if (!buildings.TryGetValue(id, out var building)) buildings[id] = building = new Building { Owner = player.Character };
                    building.Sites.Add(site);
                    buildingOfSite[site] = id;
                    building.Angles[site] = (request.Pitch, request.Roll);
                }
                return "ok";
            case BuildingClientAction.CancelSite:
            case BuildingClientAction.DemolishSite:
                var record = world.PlayerSites.FirstOrDefault(s => s.Id == request.Site);
                if (record == null) return "unknown_site";
                if (request.Action == BuildingClientAction.CancelSite && record.Completed) return "site_completed";
                world.RemoveBuilding(request.Site, out _);
                lock (gate)
                {
                    var building = buildings[buildingOfSite[request.Site]];
                    building.Sites.Remove(request.Site);
                    building.Angles.Remove(request.Site);
                    building.Workers.Remove(request.Site);
                    buildingOfSite.Remove(request.Site);
                }
                return "ok";
            default:
                lock (gate)
                {
                    var building = buildings[request.Building];
                    var list = request.Action is BuildingClientAction.AddBuilder or BuildingClientAction.RemoveBuilder
                        ? building.Builders : Workers(building, request.Site);
                    if (request.Action is BuildingClientAction.AddBuilder or BuildingClientAction.AddWorker)
                        list.Add(new BuildingAccessEntry { Principal = request.Principal, Grant = Guid.NewGuid(), Name = BuildingAccessPage.SafeName(nameOf(request.Principal)) });
                    else list.RemoveAll(e => e.Grant == request.ExpectedGrant);
                }
                return "ok";
        }
    }

    static List<BuildingAccessEntry> Workers(Building building, Guid site)
    {
        if (!building.Workers.TryGetValue(site, out var list)) building.Workers[site] = list = new List<BuildingAccessEntry>();
        return list;
    }
}
