/*
 * Tests AgentWorld against SphereAdapter, a world whose searches answer deterministically. Village
 * builds a small catalog in which wood is sawn into boards at a TownCenter and houses cost boards.
 * It collects ResultReady into a list and drives the clock: each Run tick adds 0.05 game hours to
 * the adapter and then calls Tick. Commands go through Execute with a command id. Asynchronous
 * ones first answer Accepted and later report Completed or a failure reason through ResultReady.
 * The tests cover founding and id replay, refusals and timeouts, durable checkpoints, production,
 * JSON snapshots, facts and views, need evaluation and pinned catalog hashes.
 */
using forever.Goap.Agents;
using forever.Goap.Protocol;
using Newtonsoft.Json;

namespace foreverGoap.Tests;

/// <summary>
/// Test double of the game world: a sphere of radius 1000, straight paths, a settlement site
/// straight "up" and building sites east of the centre it is asked about. Searches answer at once
/// (the world still queues the answer into its inbox); a held search never answers.
/// </summary>
sealed class SphereAdapter : IWorldAdapter
{
    public const double Radius = 1000;
    /// <summary>
    /// Top of the sphere. FindSettlementSite answers with it unless searches are held, so every
    /// settlement founded here is centred at this point.
    /// </summary>
    public static readonly Vec3 SettlementSite = new(0, Radius, 0);
    /// <summary>
    /// Clock the world reads; Village moves it forward by 0.05 per tick, and a restored Village
    /// starts from the saved value.
    /// </summary>
    public double GameHours { get; set; } = 10;
    /// <summary>
    /// One sixtieth of a game hour per second, so one game hour takes 60 seconds.
    /// </summary>
    public double NormalHoursPerSecond => 1.0 / 60;
    /// <summary>
    /// While this is true, both site searches drop their callback, so the command waiting on them
    /// can only end through the world's timeout.
    /// </summary>
    public bool HoldSearches;
    /// <summary>
    /// Noon at every position.
    /// </summary>
    public double LocalHour(Vec3 position) => 12;
    /// <summary>
    /// Scales any point to length 1000; for example, (3,4,0) becomes (600,800,0).
    /// </summary>
    public Vec3 ProjectToSurface(Vec3 p) => p.Normalized() * Radius;
    public void ClearFootprint(Vec3 center, double radius) { }
    /// <summary>
    /// Sites step along x by 20 + 15 per occupied entry: with no entries a site lands 20 from the
    /// centre, with one entry 35, which is the distance the placement test expects.
    /// </summary>
    public void FindBuildingSite(Vec3 center, double radius, double maxDistance, List<(Vec3 Position, double Radius)> occupied, Action<Vec3?> done)
    { if (!HoldSearches) done(center + new Vec3(20 + 15 * occupied.Count, 0, 0)); }
    /// <summary>
    /// Straight two-point path, answered at once.
    /// </summary>
    public void FindPath(Vec3 from, Vec3 to, Action<IReadOnlyList<Vec3>> done) => done(new[] { from, to });
    /// <summary>
    /// No resource nodes exist, so every resource search answers null.
    /// </summary>
    public void FindResource(List<string> worksiteIds, Vec3 near, double radius, IReadOnlyCollection<string> reserved, Action<ResourceNode> done) => done(null);
    public void FindSettlementSite(List<Vec3> existingCenters, double minimumSpacing, Action<Vec3?> done)
    { if (!HoldSearches) done(SettlementSite); }
    /// <summary>
    /// Searches for a settlement near a point always answer null.
    /// </summary>
    public void FindSettlementSiteNear(Vec3 near, List<Vec3> existingCenters, double spacing, double searchRadius, Action<Vec3?> done) => done(null);
}

/// <summary>A village built in code: wood is sawn into boards at the town centre, houses cost boards.</summary>
sealed class Village
{
    public readonly SphereAdapter Adapter = new();
    public readonly AgentWorld World;
    /// <summary>
    /// Every result the world raises, in order; tests look up asynchronous outcomes here by command
    /// id.
    /// </summary>
    public readonly List<ResultMessage> Results = new();

    /// <summary>
    /// Both resources stack to 20. TownCenter is storage and House holds 2, both placed in
    /// Settlement mode. A house costs 4 boards. The carpenter recipe draws 2 wood per cycle from
    /// settlement stock at the TownCenter. The default village strategy starts with 10 wood, and
    /// the TownCenter city kind founds with it.
    /// </summary>
    public static AgentCatalog Catalog()
    {
        var catalog = new AgentCatalog();
        foreach (var key in new[] { "wood", "boards" }) catalog.Resources[key] = new ResourceDef { Key = key, StackSize = 20 };
        catalog.Worksites["TownCenter"] = new WorksiteDef { Id = "TownCenter", PlacementMode = "Settlement", IsStorage = true };
        catalog.Worksites["House"] = new WorksiteDef { Id = "House", PlacementMode = "Settlement", HousingCapacity = 2 };
        catalog.Worksites["House"].Tags.Add("house");
        catalog.Blueprints["TownCenter"] = new BlueprintDef { WorksiteId = "TownCenter" };
        catalog.Blueprints["House"] = new BlueprintDef { WorksiteId = "House", Costs = { new ResourceSelector { Key = "boards", Amount = 4 } } };
        catalog.Jobs["carpenter"] = new JobDef { Id = "carpenter" };
        catalog.Recipes.Add(new RecipeDef
        {
            Id = "saw_boards", WorkerJobId = "carpenter", Mode = "ConsumeSettlement", WorksiteKinds = { "TownCenter" },
            Inputs = { new ResourceSelector { Key = "wood", Amount = 2 } }, Outputs = { "boards" }
        });
        var strategy = new StrategyDef { Id = "village", IsDefault = true, InitialResidents = 2 };
        strategy.InitialResources["wood"] = 10;
        catalog.Strategies["village"] = strategy;
        catalog.CityKinds.Add(new CityKindDef { WorksiteId = "TownCenter", StrategyId = "village", Name = "village" });
        return catalog;
    }

    public Village(int maxSettlements = 12, double hours = 10)
    {
        Adapter.GameHours = hours;
        // maxSettlements defaults to 12; the refusal test lowers it to 1.
        World = new AgentWorld(Catalog(), Adapter, new AgentWorldOptions { SimulationTiersEnabled = false, MaxSettlements = maxSettlements });
        // Subscribed before any command is sent, so no result is missed.
        World.ResultReady += Results.Add;
    }

    /// <summary>
    /// A default command argument gets a fresh id, so every call is a new command unless a test
    /// passes an id in order to replay one.
    /// </summary>
    public ResultMessage Execute(string kind, Guid actor, string target = "", int amount = 0, Guid command = default) =>
        World.Execute(new IntentMessage
        {
            CommandId = command == Guid.Empty ? Guid.NewGuid() : command, ActorId = actor, Kind = kind, Target = target, Amount = amount, UnitKey = "unit"
        });

    /// <summary>Advances the world clock by steps of 0.05 hours (3 s of work each).</summary>
    public void Run(int ticks)
    {
        for (int i = 0; i < ticks; i++)
        {
            // The clock moves before Tick, so every tick sees 0.05 hours more; 60 ticks make 3
            // game hours.
            Adapter.GameHours += 0.05;
            World.Tick();
        }
    }

    public Guid Found()
    {
        // Founding only answers Accepted. One tick then applies the queued site, after which
        // exactly one settlement must exist, or Single throws.
        Assert.Equal(CommandStatus.Accepted, Execute(IntentKinds.FoundSettlement, Guid.Empty, "TownCenter").Status);
        Run(1);
        return World.SettlementLoad().Single().Id;
    }

    /// <summary>A settlement with one carpenter sawing boards for an order of 3.</summary>
    public (Guid Settlement, Guid Resident, Guid Command) Producing()
    {
        // Spawning, assigning and ordering complete at once, while Produce is only Accepted and
        // finishes later through ResultReady. The returned command id lets a test find that later
        // result.
        var settlement = Found();
        Assert.Equal(CommandStatus.Completed, Execute(IntentKinds.SpawnResident, settlement).Status);
        Assert.Equal(CommandStatus.Completed, Execute(IntentKinds.AssignJob, settlement, "carpenter").Status);
        Assert.Equal(CommandStatus.Completed, Execute(IntentKinds.SetOrder, settlement, "boards", 3).Status);
        // One spawn leaves exactly one resident.
        var resident = World.ResidentIds(settlement).Single();
        var produce = Execute(IntentKinds.Produce, resident, "saw_boards");
        Assert.Equal(CommandStatus.Accepted, produce.Status);
        return (settlement, resident, produce.CommandId);
    }

    /// <summary>
    /// Reads the stock through a one-scope facts batch starting at sequence 1 and takes the single
    /// settlement it lists.
    /// </summary>
    public Dictionary<string, int> Stock(Guid settlement) =>
        World.BuildFactsBatch(new[] { new UnitScope { Key = "town", Role = "town", SettlementIds = { settlement } } }, 1)[0]
            .Settlements.Single().Stock;
}

public class AgentWorldTests
{
    [Fact]
    public void FoundingSettlesAtTheAdapterSiteAndItsCommandIdReplays()
    {
        var village = new Village();
        var intent = new IntentMessage { CommandId = Guid.NewGuid(), Kind = IntentKinds.FoundSettlement, Target = "TownCenter", UnitKey = "strategy" };
        Assert.Equal(CommandStatus.Accepted, village.World.Execute(intent).Status);
        // Accepted but not yet founded: the settlement appears only after a tick applies the site
        // the adapter queued.
        Assert.Equal(0, village.World.SettlementCount);
        village.Run(1);

        var view = village.World.BuildView();
        var settlement = Assert.Single(view.Settlements);
        Assert.Equal(SphereAdapter.SettlementSite, settlement.Center);
        Assert.Equal("TownCenter", Assert.Single(view.Buildings).WorksiteId);
        // The founding command's Completed result is the only result raised.
        var result = Assert.Single(village.Results);
        Assert.Equal((intent.CommandId, CommandStatus.Completed), (result.CommandId, result.Status));

        // The same command again returns its outcome and founds nothing more; another command
        // under the same id is refused.
        Assert.Equal(CommandStatus.Completed, village.World.Execute(intent).Status);
        var conflict = village.World.Execute(new IntentMessage { CommandId = intent.CommandId, Kind = IntentKinds.FoundSettlement, Target = "Hamlet", UnitKey = "strategy" });
        Assert.Equal((CommandStatus.Rejected, "command_id_conflict"), (conflict.Status, conflict.Reason));
        // Further ticks found nothing more, so the replay only returned the earlier outcome.
        village.Run(2);
        Assert.Equal(1, village.World.SettlementCount);
    }

    [Fact]
    public void WorldCommandsAreRefusedOrFailedByTheirRules()
    {
        var village = new Village(maxSettlements: 1);
        // An intent without a CommandId is refused before anything else is checked.
        Assert.Equal("missing_command_id", village.World.Execute(new IntentMessage { Kind = IntentKinds.FoundSettlement, Target = "TownCenter" }).Reason);
        Assert.Equal("unknown_city_kind", village.Execute(IntentKinds.FoundSettlement, Guid.Empty, "Castle").Reason);
        var settlement = village.Found();
        // The pending and the founded capital count against MaxSettlements.
        Assert.Equal("max_settlements", village.Execute(IntentKinds.FoundSettlement, Guid.Empty, "TownCenter").Reason);

        // A building goes to the site the adapter found for it.
        var placed = village.Execute(IntentKinds.PlaceBuilding, settlement, "House");
        Assert.Equal(CommandStatus.Accepted, placed.Status);
        // While the first house's site answer waits in the inbox, a second placement is refused.
        Assert.Equal("placement_pending", village.Execute(IntentKinds.PlaceBuilding, settlement, "House").Reason);
        village.Run(1);
        var house = village.World.BuildView().Buildings.Single(b => b.WorksiteId == "House");
        // The house is placed but not built. It stands 35 from the centre: 20 + 15 for the one
        // occupied footprint.
        Assert.Equal((false, 35.0), (house.Completed, Math.Round(Vec3.Distance(house.Position, SphereAdapter.SettlementSite))));
        Assert.Contains(village.Results, r => r.CommandId == placed.CommandId && r.Status == CommandStatus.Completed);

        // A search that never answers fails the command after its timeout.
        village.Adapter.HoldSearches = true;
        var held = village.Execute(IntentKinds.PlaceBuilding, settlement, "House");
        village.Run(1);
        // After one tick the held search leaves the command open, with no result yet.
        Assert.DoesNotContain(village.Results, r => r.CommandId == held.CommandId);
        // The timeout runs on wall-clock time, because a tick adds only 0.05 game hours; after
        // this sleep the next tick fails the command.
        Thread.Sleep(8100);
        village.Run(1);
        Assert.Contains(village.Results, r => r.CommandId == held.CommandId && r.Reason == "site_search_timeout");
    }

    [Fact]
    public void WorldOutcomeIsReportedOnlyOnceItsCheckpointIsDurable()
    {
        var village = new Village();
        var answer = PersistenceCheckpointStatus.Pending;
        AgentWorldSnapshot boundary = null;
        // The hook records the snapshot the world asks to persist and returns whatever answer
        // holds at that moment, so the test can switch it from Pending to Durable.
        village.World.PersistenceCheckpoint = (token, snapshot) => { boundary = snapshot; return answer; };
        var founding = village.Execute(IntentKinds.FoundSettlement, Guid.Empty, "TownCenter");
        village.Run(2);
        // The settlement exists and the checkpoint holds it, but the result waits; a replay is
        // still only acknowledged.
        Assert.Equal(1, village.World.SettlementCount);
        Assert.Single(boundary.Settlements);
        Assert.True(village.World.PersistenceCheckpointPending);
        Assert.Empty(village.Results);
        // A replay while the checkpoint is pending is still only Accepted.
        Assert.Equal(CommandStatus.Accepted, village.World.Execute(new IntentMessage
        { CommandId = founding.CommandId, Kind = IntentKinds.FoundSettlement, Target = "TownCenter", UnitKey = "unit" }).Status);
        answer = PersistenceCheckpointStatus.Durable;
        // Once the checkpoint answers Durable, the next tick releases the result that was held
        // back.
        village.Run(1);
        Assert.Equal(CommandStatus.Completed, Assert.Single(village.Results).Status);
        Assert.False(village.World.PersistenceCheckpointPending);
    }

    [Fact]
    public void ResidentsSpawnTakeAJobAndProduceFromStock()
    {
        var village = new Village();
        var (settlement, resident, command) = village.Producing();
        // Before any work, stock is the strategy's initial 10 wood.
        Assert.Equal(10, village.Stock(settlement)["wood"]);
        // 60 ticks give 3 game hours, enough for the three cycles.
        village.Run(60);

        // Three cycles of 2 wood each meet the order of 3 boards; then the task ends.
        var stock = village.Stock(settlement);
        Assert.Equal((4, 3), (stock["wood"], stock["boards"]));
        Assert.Equal(3, village.World.ProducedUnits);
        var done = Assert.Single(village.Results, r => r.CommandId == command);
        Assert.Equal((resident, CommandStatus.Completed), (done.ActorId, done.Status));
        // A resident of the settlement cannot be handed a job it has no worker for.
        Assert.Equal("no_candidate", village.Execute(IntentKinds.AssignJob, settlement, "carpenter").Reason);
        Assert.Equal("unknown_recipe", village.Execute(IntentKinds.Produce, resident, "bake").Reason);
    }

    [Fact]
    public void SnapshotThroughJsonLoadsAnEqualWorld()
    {
        var village = new Village();
        var (settlement, resident, command) = village.Producing();
        // Three ticks leave production part-way done, so the snapshot carries one open action
        // state.
        village.Run(3);
        var saved = village.World.Snapshot();
        Assert.Equal(command, Assert.Single(saved.ActionStates).CommandId);
        var json = JsonConvert.SerializeObject(saved);

        // The restored world starts its clock at the saved hour, so timed work continues from the
        // same time.
        var restored = new Village(hours: village.Adapter.GameHours);
        restored.World.Load(JsonConvert.DeserializeObject<AgentWorldSnapshot>(json));
        Assert.False(restored.World.PersistenceFaulted);
        var again = restored.World.Snapshot();
        // Only the revision is copied over, so the rest of the serialized JSON must match byte for
        // byte.
        again.SnapshotRevision = saved.SnapshotRevision;
        Assert.Equal(json, JsonConvert.SerializeObject(again));

        // The restored resident resumes its production where the saved one stood.
        restored.Run(60);
        Assert.Equal(3, restored.Stock(settlement)["boards"]);
        Assert.Contains(restored.Results, r => r.CommandId == command && r.ActorId == resident && r.Status == CommandStatus.Completed);
    }

    [Fact]
    public void FactsAndViewListTheSettlementAndItsResidents()
    {
        var village = new Village();
        var (settlement, resident, _) = village.Producing();
        var scopes = new[]
        {
            new UnitScope { Key = "town", Role = "town", SettlementIds = { settlement } },
            new UnitScope { Key = "residents", Role = "resident", ActorIds = { resident } }
        };
        // Sequences are numbered from 7, one per scope, in the order given.
        var facts = village.World.BuildFactsBatch(scopes, 7);
        Assert.Equal((7L, 8L), (facts[0].Sequence, facts[1].Sequence));
        var fact = Assert.Single(facts[0].Settlements);
        // The resident's scope lists its settlement too, and both scopes share the same fact
        // object.
        Assert.Same(fact, Assert.Single(facts[1].Settlements));
        // No tick has run, so the stock is still the initial 10 wood and the order is 3 boards.
        Assert.Equal((settlement, 10, 3), (fact.Id, fact.Stock["wood"], fact.Orders["boards"]));
        Assert.Equal(resident, Assert.Single(fact.Residents).Id);
        var actor = Assert.Single(facts[1].Actors);
        // The resident's scope shows its job and an active command, which is the Produce; the town
        // scope lists no actors.
        Assert.Equal(("carpenter", true), (actor.JobId, actor.ActiveCommand != Guid.Empty));
        Assert.Empty(facts[0].Actors);

        var view = village.World.BuildView();
        Assert.Equal((settlement, 1), (Assert.Single(view.Settlements).Id, view.Settlements[0].Residents));
        var seen = Assert.Single(view.Residents);
        Assert.Equal((resident, "produce", "TownCenter"), (seen.Id, seen.Task, seen.WorksiteId));
    }

    [Fact]
    public void SettlementEvaluatorTurnsANeedIntoTheBuildDirective()
    {
        var catalog = Village.Catalog();
        var strategy = catalog.Strategies["village"];
        // Target is ceil(residentCount / 2) houses, supply counts houses built or under
        // construction, and the shortage is never negative. With 3 residents the target is 2, and
        // one built house leaves a shortage of 1. With 2 residents the target is 1, so there is no
        // shortage.
        strategy.Needs.Add(new NeedDef
        {
            Id = "housing", PreferredWorksiteId = "House",
            Target = Formula.Parse("ceil(residentCount / 2)"), PlannedSupply = Formula.Parse("completed(House) + construction(House)"),
            Shortage = Formula.Parse("max(0, target - plannedSupply)")
        });
        var build = new StrategyActionDef { Id = "build_house", Kind = "build_worksite", Priority = 5, TargetWorksiteIds = { "House" } };
        // The assertions below show a shortage of 1 makes this action available and a shortage of
        // 0 does not.
        build.Availability.Conditions.Add(new ConditionDef { SensorId = "NeedFlag", NeedId = "housing", Comparison = "Equal", Threshold = 1 });
        strategy.Goals.Add(new StrategyGoalDef { Id = "shelter", Controller = "TownCenter", Actions = { build } });
        // Minimal fact: noon, the given number of residents with fresh ids, and either one
        // completed house or none.
        SettlementFact Town(int residents, bool houseBuilt) => new()
        {
            StrategyId = "village", LocalHour = 12,
            Residents = Enumerable.Range(0, residents).Select(_ => new ResidentSummary { Id = Guid.NewGuid() }).ToList(),
            Buildings = houseBuilt ? new List<BuildingFact> { new() { WorksiteId = "House", Completed = true } } : new List<BuildingFact>()
        };

        var crowded = new SettlementEvaluator(catalog, Town(3, houseBuilt: true));
        Assert.Equal(1, crowded.NeedShortage("housing"));
        var directive = Assert.Single(crowded.Directives());
        Assert.Equal(("shelter", "build_house", "House"), (directive.GoalId, directive.Action.Id, Assert.Single(directive.TargetWorksiteIds)));
        Assert.Empty(new SettlementEvaluator(catalog, Town(2, houseBuilt: true)).Directives());

        // An identifier or function the context does not know is reported and counts as 0.
        var evaluator = new SettlementEvaluator(catalog, Town(2, houseBuilt: false));
        // 2 residents, plus 0 for the unknown identifier and 0 for the unknown call.
        Assert.Equal(2, Formula.Parse("residentCount + goldCount + mana(x)").Evaluate(evaluator));
        // Unknown functions are recorded with trailing parentheses, next to unknown identifiers.
        Assert.Equal(new[] { "goldCount", "mana()" }, evaluator.UnknownSymbols.OrderBy(s => s));
        // A formula that ends in an operator fails while it is parsed.
        Assert.Throws<InvalidDataException>(() => Formula.Parse("residentCount +"));
    }

    [Fact]
    public void PortableNumbersReproduceThePinnedConstructionCatalog()
    {
        // The compiled module source hashes to its pinned value only when every float is written
        // exactly as when the pin was taken.
        Assert.Contains(ConstructionModuleCatalog.FixedV3Hash, ConstructionModuleCatalog.ProjectOwnedJson());
        Assert.Contains(ConstructionModuleCatalog.FixedV2Hash, ConstructionModuleCatalog.LegacyV2Json());
    }
}
