/*
 * Tests the agent host and its planner services, the partition directory that leases units to
 * services, the reject-reason status window and terrain harvesting. The host tests start a host on
 * port 0 and read back the port it chose, connect planners to it, and poll with StandIn.Eventually
 * until the dashboard or the shared log shows the expected state. Both host tests stop the host in
 * a finally block. The partition tests call PartitionDirectory directly: Update takes a WorldShape
 * and returns grants and revocations per service, and Validate returns null for an accepted intent
 * or a reason code otherwise.
 */
using System.Collections.Concurrent;
using System.Text;
using forever.Goap.Agents;
using forever.Goap.Authority;
using forever.Goap.Hosting;
using forever.Goap.Protocol;
using forever.Stubs.BusinessCentral;
using forever.Terrain;
using Newtonsoft.Json;

namespace foreverGoap.Tests;

public class HostingTests
{
    /// <summary>
    /// Loads the catalog from its default directory, the same files the hello test copies to build
    /// a mismatching catalog.
    /// </summary>
    static AgentCatalog ShippedCatalog() => AgentCatalog.LoadDirectory(AgentCatalog.FindDefaultDirectory());

    /// <summary>
    /// Turns a callback-style adapter call into a plain return value. The callback stores the value
    /// and sets the event, and the caller blocks for up to 20 seconds. If nothing answers, the
    /// assertion fails instead of the test hanging.
    /// </summary>
    static T Answer<T>(Action<Action<T>> search)
    {
        using var done = new ManualResetEventSlim();
        T result = default!;
        search(value => { result = value; done.Set(); });
        Assert.True(done.Wait(TimeSpan.FromSeconds(20)), "search did not answer");
        return result;
    }

    [Fact]
    public async Task HostWithOnePlannerFoundsASettlementOnTheTerrain()
    {
        var company = Guid.NewGuid();
        await using var bc = await BusinessCentralStandIn.StartAsync("forever", "test", company);
        string directory = Directory.CreateTempSubdirectory().FullName;
        string options = Path.Combine(directory, "bc-options.json");
        File.WriteAllText(options, JsonConvert.SerializeObject(new
        {
            BcServerFqdn = "127.0.0.1", BcServerInstance = "BC", BcServerODataPort = bc.Port, CompanyId = company,
            Username = "forever", Password = "test"
        }));
        var log = new ConcurrentQueue<string>();
        // Port 0 lets the host pick a free port, which later code reads from host.Port. Log lines
        // from the host and the planner go into one queue.
        var host = Program.StartHost(new Dictionary<string, string>
        {
            ["port"] = "0", ["seed"] = "3", ["bc"] = options, ["journal"] = Path.Combine(directory, "world.journal")
        }, log.Enqueue);
        try
        {
            using var planner = Program.StartPlanner(new Dictionary<string, string> { ["port"] = host.Port.ToString() }, log.Enqueue);
            // Polls until the latest dashboard counts at least one settlement and one resident.
            // This can only happen once the planner has leased units and acted on them.
            StandIn.Eventually(() => host.LatestDashboard is { } dashboard
                && dashboard.HostMetrics["settlements"] >= 1 && dashboard.HostMetrics["residents"] >= 1);
            Assert.True(planner.LeasedUnits > 0);
            Assert.Contains("working=", Program.StatusLine(host.LatestDashboard, new RejectReasonWindow(), 5));
        }
        finally { host.Stop(false); }
    }

    /// <summary>Another catalog, or a role no unit has, is refused with the reason; an id already
    /// connected is suffixed from its trimmed form.</summary>
    [Fact]
    public void HelloRefusesAnotherCatalogAndUnknownRolesAndSuffixesDuplicateIds()
    {
        string other = Directory.CreateTempSubdirectory().FullName;
        foreach (var file in Directory.GetFiles(AgentCatalog.FindDefaultDirectory()))
            File.Copy(file, Path.Combine(other, Path.GetFileName(file)));
        // One appended newline is enough for the copied catalog to count as another catalog; the
        // host then rejects the planner with catalog_mismatch.
        File.AppendAllText(Path.Combine(other, "resource_definitions.json"), "\n");
        var catalog = ShippedCatalog();
        var log = new ConcurrentQueue<string>();
        // Searches are held, so no settlement is founded and the store-less host never checkpoints.
        var host = new AgentHost(new AgentWorld(catalog, new SphereAdapter { HoldSearches = true }, new AgentWorldOptions()),
            null!, new AgentHostOptions { Port = 0 }, log.Enqueue);
        host.Start();
        try
        {
            var port = new Dictionary<string, string> { ["port"] = host.Port.ToString() };
            // Disposing the refused planner at the end of the using block keeps it from trying to
            // connect again while the later checks run.
            using (var refused = Program.StartPlanner(new Dictionary<string, string>(port) { ["catalog"] = other }, log.Enqueue))
                StandIn.Eventually(() => log.Any(line => line.Contains("host rejected service") && line.EndsWith(": catalog_mismatch")));
            // No unit in this host has the "mayor" role, so this service's hello ends in
            // unknown_role.
            using (var mayor = new PlannerService(new AgentBrains(catalog), new PlannerServiceOptions { Port = host.Port, Roles = { "mayor" } }, log.Enqueue))
            {
                mayor.Start();
                StandIn.Eventually(() => log.Any(line => line.EndsWith(": unknown_role")));
            }
            // Both services ask for the id " svc ". The first is registered as the trimmed "svc";
            // the second, whose trimmed id is already taken, becomes "svc#2".
            using var first = new PlannerService(new AgentBrains(catalog), new PlannerServiceOptions { Port = host.Port, ServiceId = " svc " });
            using var second = new PlannerService(new AgentBrains(catalog), new PlannerServiceOptions { Port = host.Port, ServiceId = " svc " });
            first.Start();
            // Waiting for the first connection fixes which service gets the plain id and which
            // gets the suffix.
            StandIn.Eventually(() => first.Connected);
            second.Start();
            StandIn.Eventually(() => host.LatestDashboard?.Services.Select(s => s.ServiceId).OrderBy(id => id).SequenceEqual(new[] { "svc", "svc#2" }) == true);
        }
        finally { host.Stop(false); }
    }

    static readonly Guid S1 = new("00000000-0000-0000-0000-0000000000a1"), S2 = new("00000000-0000-0000-0000-0000000000a2");
    /// <summary>
    /// Four resident ids whose last digit runs from 1 to 4. Members maps an id back to its index in
    /// this array, so the dynamic-bucket asserts read "0,1" and not Guids.
    /// </summary>
    static readonly Guid[] R = Enumerable.Range(1, 4).Select(i => new Guid("00000000-0000-0000-0000-00000000000" + i)).ToArray();

    static WorldShape Shape(params (Guid Settlement, Guid[] Residents)[] settlements)
    {
        var shape = new WorldShape();
        foreach (var (settlement, residents) in settlements) shape.Settlements.Add((settlement, residents.ToList()));
        return shape;
    }

    /// <summary>
    /// Uses the unit's current epoch, or 0 for an unknown key such as "town:none". An intent built
    /// before a lease moves therefore keeps the old epoch.
    /// </summary>
    static IntentMessage Intent(PartitionDirectory directory, string unit, string kind, Guid actor) =>
        new() { UnitKey = unit, Kind = kind, ActorId = actor, Epoch = directory.TryGetUnit(unit, out var u) ? u.Epoch : 0 };

    /// <summary>City mode leases each settlement's tree to one service, moves at most one tree to
    /// a joining service while that relieves the busiest, and re-leases a leaving service's units.</summary>
    [Fact]
    public void PartitionLeasesCityTreesRebalancesAndReleasesOnLeave()
    {
        var directory = new PartitionDirectory(PartitionMode.City);
        var shape = Shape((S1, new[] { R[0], R[1] }), (S2, new[] { R[2] }));
        directory.AddService("a", Array.Empty<string>(), 1);
        var granted = directory.Update(shape)["a"].Granted.Select(l => l.Key).OrderBy(k => k).ToList();
        string t1 = "town:" + S1.ToString("N"), r1 = "residents:" + S1.ToString("N");
        // Unit keys join a kind with the settlement id in "N" form (no dashes). Sorting places
        // residents before strategy before town.
        Assert.Equal(new[] { r1, "residents:" + S2.ToString("N"), "strategy", t1, "town:" + S2.ToString("N") }, granted);

        // Validate returns null when it accepts an intent. Each assert below changes one thing:
        // the service, the actor's unit, or the kind allowed for the unit.
        Assert.Null(directory.Validate(Intent(directory, t1, IntentKinds.SetOrder, S1), "a"));
        Assert.Null(directory.Validate(Intent(directory, "strategy", IntentKinds.FoundSettlement, Guid.Empty), "a"));
        Assert.Equal("not_owner", directory.Validate(Intent(directory, t1, IntentKinds.SetOrder, S1), "b"));
        Assert.Equal("actor_not_in_unit", directory.Validate(Intent(directory, t1, IntentKinds.SetOrder, S2), "a"));
        Assert.Equal("kind_not_allowed", directory.Validate(Intent(directory, t1, IntentKinds.Gather, S1), "a"));
        Assert.Equal("kind_not_allowed", directory.Validate(Intent(directory, "strategy", IntentKinds.FoundSettlement, S1), "a"));
        Assert.Equal("unknown_unit", directory.Validate(Intent(directory, "town:none", IntentKinds.SetOrder, S1), "a"));
        // Built while "a" owns r1, so it carries the epoch from before the rebalance.
        var stale = Intent(directory, r1, IntentKinds.Gather, R[0]);

        // Loads a=15 (strategy 2, tree S1 7, tree S2 6), b=0: the heaviest tree that still leaves
        // a at least as loaded as b moves, whole; then 8 against 7 stays.
        directory.AddService("b", Array.Empty<string>(), 1);
        var moved = directory.Update(shape);
        Assert.Equal(new[] { r1, t1 }, moved["a"].Revoked.OrderBy(k => k));
        Assert.Equal(new[] { r1, t1 }, moved["b"].Granted.Select(l => l.Key).OrderBy(k => k));
        // A second Update with an unchanged shape and unchanged services returns no changes, so
        // leases do not move back and forth.
        Assert.Empty(directory.Update(shape));
        Assert.Equal("not_owner", directory.Validate(stale, "a"));
        // The intent is now refused by both services: "a" no longer owns the unit, and "b" owns it
        // under a newer epoch, so the moved lease got a new epoch.
        Assert.Equal("stale_epoch", directory.Validate(stale, "b"));

        directory.RemoveService("b");
        // After "b" leaves, the next Update grants the tree it held back to "a", so every unit has
        // an owner again.
        var back = directory.Update(shape);
        Assert.Equal(new[] { r1, t1 }, back["a"].Granted.Select(l => l.Key).OrderBy(k => k));
        Assert.All(directory.Units, unit => Assert.Equal("a", unit.Owner));
    }

    [Fact]
    public void PartitionOwnersMustAcceptEveryRoleOfAGroupAndBucketsAreLongLived()
    {
        var shape = Shape((S1, new[] { R[0] }));
        foreach (var mode in new[] { PartitionMode.City, PartitionMode.Thematic })
        {
            var directory = new PartitionDirectory(mode);
            directory.AddService("towns", new[] { "strategy", "town" }, 1);
            directory.AddService("people", new[] { "residents" }, 1);
            directory.Update(shape);
            directory.TryGetUnit("residents:" + S1.ToString("N"), out var residents);
            directory.TryGetUnit("town:" + S1.ToString("N"), out var town);
            // In City mode no service takes the whole tree, so it stays unleased.
            Assert.Equal(mode == PartitionMode.City ? null : "people", residents.Owner);
            Assert.Equal(mode == PartitionMode.City ? null : "towns", town.Owner);
        }

        var dynamic = new PartitionDirectory(PartitionMode.Dynamic, bucketSize: 2);
        string Members(string key) => dynamic.TryGetUnit(key, out var unit) ? string.Join(",", unit.Scope.ActorIds.OrderBy(id => id).Select(id => Array.IndexOf(R, id))) : "-";
        // With bucketSize 2, three residents fill bucket 0 with residents 0 and 1 and put resident
        // 2 in bucket 1.
        dynamic.Update(Shape((S1, R[..3])));
        Assert.Equal(("0,1", "2"), (Members("bucket:0"), Members("bucket:1")));
        // When resident 3 joins, bucket 0 stays as it is and the new resident fills the free place
        // in bucket 1. Existing members keep their bucket.
        dynamic.Update(Shape((S1, R)));
        Assert.Equal(("0,1", "2,3"), (Members("bucket:0"), Members("bucket:1")));
    }

    [Fact]
    public void RejectReasonWindowShowsTheTopReasonsOfTheLatestInterval()
    {
        var window = new RejectReasonWindow(top: 3);
        string Line(Dictionary<string, double> metrics, double seconds)
        {
            window.Update(metrics);
            var text = new StringBuilder();
            window.AppendTo(text, seconds);
            return text.ToString();
        }
        // The first update only sets the baseline totals, busy 4 and not_owner 1. "ticks" has no
        // "reject:" prefix and is not a reason.
        Line(new() { ["reject:busy"] = 4, ["reject:not_owner"] = 1, ["ticks"] = 50 }, 5);
        // Deltas 5 and 5 (ties by key), new reasons count whole; blank and odd keys are named safely.
        Assert.Equal("rejectReasons=window:15,busy=5(1.00/s);not_owner=5(1.00/s);unspecified=3(0.60/s),other:2(0.40/s)",
            Line(new() { ["reject:busy"] = 9, ["reject:not_owner"] = 6, ["reject:"] = 3, ["reject:stale epoch"] = 2 }, 5));
        // A counter below its previous total restarted; a reason absent from an update is forgotten.
        Assert.Equal("rejectReasons=window:2,busy=2(0.00/s),other:0(0.00/s)", Line(new() { ["reject:busy"] = 2 }, 0));
        // Busy rose from 2 to 2, a delta of 0, so it does not appear. not_owner was forgotten in
        // the update before, so its 6 counts whole, which over 2 seconds gives 3.00/s.
        Assert.Equal("rejectReasons=window:6,not_owner=6(3.00/s),other:0(0.00/s)", Line(new() { ["reject:busy"] = 2, ["reject:not_owner"] = 6 }, 2));
    }

    /// <summary>A rock near a settlement site is broken once: the retry of the same command gets
    /// the same receipt, another command finds it gone, and the next search passes it by.</summary>
    [Fact]
    public void TerrainHarvestIsIdempotentPerCommandAndRemovesTheSource()
    {
        // A fixed seed and a fixed clock keep the site and the rock that the searches find the
        // same from run to run.
        var adapter = new TerrainWorldAdapter(ShippedCatalog(), new WorldParameters { Seed = 0 }, new WorldClock { ElapsedHours = 8 });
        var site = Answer<Vec3?>(done => adapter.FindSettlementSite(new List<Vec3>(), 350, done))!.Value;
        var rock = Answer<ResourceNode>(done => adapter.FindResource(new List<string> { "Rock" }, site, 260, Array.Empty<string>(), done));
        var request = rock.HarvestRequest!.Copy();
        // Version 2 of the contract needs an actor, a GOAP command, a recipe and a command id. The
        // command id is derived from the world seed, the actor, the command and the resource id,
        // so a retry gets the same id.
        request.ContractVersion = 2;
        request.ActorId = request.GoapCommandId = Guid.NewGuid();
        request.RecipeId = "break_stone";
        request.CommandId = StableOperationId.ResourceHarvest(request.WorldSeed, request.ActorId, request.GoapCommandId, rock.Id);
        request.ValidateContract();

        var receipt = Answer<ResourceHarvestResult>(done => adapter.Harvest(request, done));
        Assert.True(receipt.Succeeded);
        Assert.Equal(("Stone", request.Fingerprint()), (receipt.ItemName, receipt.RequestFingerprint));
        // Repeating the same request returns the stored receipt with the same item, so the rock is
        // not broken a second time.
        Assert.Equal(receipt.ItemId, Answer<ResourceHarvestResult>(done => adapter.Harvest(request.Copy(), done)).ItemId);
        var another = request.Copy();
        another.CommandId = Guid.NewGuid();
        // A new command id for the same rock means a new operation, and the rock is already gone.
        var gone = Answer<ResourceHarvestResult>(done => adapter.Harvest(another, done));
        Assert.Equal((false, "resource_gone"), (gone.Succeeded, gone.ReasonCode));
        // The search that follows skips the broken rock and returns another one, or null.
        var next = Answer<ResourceNode>(done => adapter.FindResource(new List<string> { "Rock" }, site, 260, Array.Empty<string>(), done));
        Assert.NotEqual(rock.Id, next?.Id);
        // The same actor and command harvest a second source under an operation id of its own.
        var second = next!.HarvestRequest!.Copy();
        (second.ContractVersion, second.ActorId, second.GoapCommandId, second.RecipeId) = (2, request.ActorId, request.GoapCommandId, "break_stone");
        // The same actor and command on another resource give a different derived command id, so
        // this harvest is not taken for a retry of the first one.
        second.CommandId = StableOperationId.ResourceHarvest(second.WorldSeed, second.ActorId, second.GoapCommandId, next.Id);
        var taken = Answer<ResourceHarvestResult>(done => adapter.Harvest(second, done));
        Assert.Equal((true, second.Fingerprint()), (taken.Succeeded, taken.RequestFingerprint));
    }
}
