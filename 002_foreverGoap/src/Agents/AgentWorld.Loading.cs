/*
 * Holds the agent world's state and rebuilds it from a saved snapshot, then repairs layout
 * problems the save may contain. The constructor validates the simulation-tier options and seeds
 * the random source from the adapter's clock and options. Load clears every collection and
 * validates persisted action states. It then reprojects settlement centres, and moves buildings
 * and residents by the same offset their centre moved. It imports scheduler state, pushes
 * settlements that are too close apart, and queues overlapping buildings for relocation.
 * Relocation runs one adapter search at a time; callbacks come back through the inbox and are
 * dropped if a later load has bumped the relocation generation.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using forever.Goap.Agents;
using forever.Goap.Protocol;

namespace forever.Goap.Agents
{
    public sealed partial class AgentWorld
    {
        private readonly Dictionary<Guid, CheckpointOwner> checkpointBatchOwners = new Dictionary<Guid, CheckpointOwner>();
        /// <summary>
        /// Cleared at the start of every Load.
        /// </summary>
        private readonly Dictionary<Guid, CheckpointOwner> checkpointAcknowledgements = new Dictionary<Guid, CheckpointOwner>();
        private readonly List<Guid> staleCheckpointAcknowledgements = new List<Guid>();
        /// <summary>
        /// Keyed by player name, compared without regard to case.
        /// </summary>
        private readonly Dictionary<string, Vec3> playerPositions = new Dictionary<string, Vec3>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<Guid, List<double>> arrivals = new Dictionary<Guid, List<double>>();
        /// <summary>
        /// Starts as NaN, which compares unequal to every number, itself included, so any
        /// comparison with a real time fails.
        /// </summary>
        private double lastConflictHours = double.NaN;
        private readonly Dictionary<Guid, PlayerTradeReservation> playerTrades = new Dictionary<Guid, PlayerTradeReservation>();
        private ResidentSchedulerOptions residentSchedulerOptions = new ResidentSchedulerOptions();
        private readonly ResidentSchedulerMetrics residentSchedulerMetrics = new ResidentSchedulerMetrics();
        private readonly List<Guid> residentSchedulerDeferred = new List<Guid>();
        private readonly HashSet<Guid> residentSchedulerDeferredSet = new HashSet<Guid>();
        private readonly List<Guid> residentSchedulerFlushing = new List<Guid>();
        private readonly List<(Resident, SchedulerSlot, double)> residentSchedulerPrepared = new List<(Resident, SchedulerSlot, double)>();
        private readonly Dictionary<Guid, SchedulerSlot> residentSchedulerSlots = new Dictionary<Guid, SchedulerSlot>();
        /// <summary>
        /// Event IDs are compared ordinally, so keys differing only in case are distinct.
        /// </summary>
        private readonly Dictionary<string, SchedulerSlot> residentSchedulerEventIds = new Dictionary<string, SchedulerSlot>(StringComparer.Ordinal);
        /// <summary>
        /// Starts true so juvenile state is treated as needing work before anything has marked it.
        /// </summary>
        private bool residentSchedulerJuvenileDirty = true;
        private double residentSchedulerJuvenileSweepHours = double.NaN;
        private double residentSchedulerJuvenileSeenHours = double.NaN;
        private readonly Dictionary<Guid, long> residentSchedulerSettlementVersions = new Dictionary<Guid, long>();
        private double residentSchedulerSeenConflictHours = double.NaN;
        /// <summary>
        /// Not readonly, unlike its neighbours, so the whole dictionary can be replaced rather than
        /// only mutated.
        /// </summary>
        private Dictionary<Guid, WorldCommandReceipt> worldCommandReceipts = new Dictionary<Guid, WorldCommandReceipt>();
        private readonly Dictionary<Guid, PendingWorldAction> pendingWorldActions = new Dictionary<Guid, PendingWorldAction>();
        private readonly Dictionary<Guid, long> worldSearchDeadlines = new Dictionary<Guid, long>();
        private readonly HashSet<Guid> worldReceiptsAwaitingDurability = new HashSet<Guid>();
        private readonly Dictionary<Guid, List<IntentMessage>> archivedReplays = new Dictionary<Guid, List<IntentMessage>>();
        /// <summary>
        /// Starts at the lowest long, below any real version number.
        /// </summary>
        private long archivedReceiptVersion = long.MinValue;

        /// <summary>
        /// Work posted from outside the simulation is queued here; ConcurrentQueue lets Post be
        /// called from any thread.
        /// </summary>
        private readonly ConcurrentQueue<Action> inbox = new ConcurrentQueue<Action>();
        /// <summary>
        /// Started when the world is constructed, so it measures real elapsed time since then.
        /// </summary>
        private readonly System.Diagnostics.Stopwatch realClock = System.Diagnostics.Stopwatch.StartNew();

        private readonly List<Settlement> settlements = new List<Settlement>();
        private readonly Dictionary<Guid, Settlement> settlementById = new Dictionary<Guid, Settlement>();
        private readonly Dictionary<Guid, Resident> residentById = new Dictionary<Guid, Resident>();
        private readonly Dictionary<Guid, Building> buildingById = new Dictionary<Guid, Building>();
        private readonly Dictionary<Guid, ResidentActionStateRecord> loadedActionStates = new Dictionary<Guid, ResidentActionStateRecord>();
        private readonly List<Building> playerSites = new List<Building>();
        /// <summary>
        /// For each key, the site it belongs to and item counts keyed by item name.
        /// </summary>
        private readonly Dictionary<Guid, (Guid Site, Dictionary<string, int> Items)> playerLoads = new Dictionary<Guid, (Guid Site, Dictionary<string, int> Items)>();
        private readonly HashSet<string> reservedNodes = new HashSet<string>(StringComparer.Ordinal);
        private readonly List<Resident> independents = new List<Resident>();
        /// <summary>
        /// Load sets this back to true after rebuilding residents and buildings.
        /// </summary>
        private bool homesDirty = true;
        private double lastHours = double.NaN;
        private readonly Dictionary<Guid, WorldCommandReceipt> checkpointReceipts = new Dictionary<Guid, WorldCommandReceipt>();

        public bool ReuseCheckpointRecords { get; set; } = true;
        public string PersistenceFaultReason { get; private set; } = "";
        public double TimeScale { get; private set; } = 1.0;

        /// <summary>
        /// The head is the building currently being placed; RelocateNext peeks at it and the search
        /// callback dequeues it.
        /// </summary>
        private readonly Queue<Building> relocations = new Queue<Building>();
        /// <summary>
        /// Settlements that already had one town move attempted; cleared on Load, so each
        /// settlement gets at most one town move per load.
        /// </summary>
        private readonly HashSet<Guid> townMoveTried = new HashSet<Guid>();
        /// <summary>
        /// Incremented on every Load; relocation callbacks capture it and do nothing if it has
        /// changed since their search began.
        /// </summary>
        private int relocationGeneration;

        /// <summary>
        /// Rejects bad options before any state is set up. For example, FullSimulationRadius 100
        /// with ReducedSimulationRadius 300 passes, but equal radii throw. The abstract interval
        /// may equal the reduced interval but not be shorter. Hysteresis may be zero but not
        /// negative.
        /// </summary>
        public AgentWorld(AgentCatalog catalog, IWorldAdapter adapter, AgentWorldOptions options = null)
        {
            this.catalog = catalog;
            this.adapter = adapter;
            this.options = options ?? new AgentWorldOptions();
            if (!IsFinitePositive(this.options.ChildDays))
                throw new ArgumentOutOfRangeException(nameof(options), "ChildDays must be finite and positive.");
            double hysteresis = this.options.SimulationTierHysteresisMeters;
            if (!IsFinitePositive(this.options.FullSimulationRadius)
                || !IsFinitePositive(this.options.ReducedSimulationRadius)
                || this.options.ReducedSimulationRadius <= this.options.FullSimulationRadius
                || double.IsNaN(hysteresis) || double.IsInfinity(hysteresis) || hysteresis < 0
                || !IsFinitePositive(this.options.ReducedSimulationIntervalHours)
                || !IsFinitePositive(this.options.AbstractSimulationIntervalHours)
                || this.options.AbstractSimulationIntervalHours < this.options.ReducedSimulationIntervalHours)
                throw new ArgumentOutOfRangeException(nameof(options),
                    "Simulation tier radii and intervals must be finite, positive, and strictly ordered.");
            // System.Random with a fixed seed yields the same sequence each run.
            random = new Random(this.options.Seed);
            // World time starts from the adapter's game clock.
            Hours = adapter.GameHours;
            // Scheduler options depend only on whether simulation tiers are enabled.
            residentSchedulerOptions = ResidentSchedulerOptions.ForServer(this.options.SimulationTiersEnabled);
        }

        /// <summary>
        /// False for NaN, either infinity, zero and negatives.
        /// </summary>
        private static bool IsFinitePositive(double value) =>
            !double.IsNaN(value) && !double.IsInfinity(value) && value > 0;

        public void Post(Action action) => inbox.Enqueue(action);

        /// <summary>
        /// Wraps a callback so that invoking it only queues the real call, with its argument
        /// captured, on the inbox.
        /// </summary>
        private System.Action<T> Marshal<T>(System.Action<T> callback) => delegate(T value)
        {
            this.Post(delegate { callback(value); });
        };


        /// <summary>
        /// Replaces all loaded world state with the snapshot's contents. Settlements must be
        /// registered before buildings and residents so their stored offsets can be resolved.
        /// Layout repairs run last, on the final positions.
        /// </summary>
        public void Load(AgentWorldSnapshot snapshot)
        {
            // Refused while a checkpoint batch is pending; the check comes before anything is
            // cleared.
            if (pendingCheckpointBatch)
                throw new InvalidOperationException("A pending checkpoint batch cannot be replaced by a load.");
            checkpointAcknowledgements.Clear();
            SchedulerBeginLoad();
            if (snapshot.SnapshotRevision < 0)
                throw new InvalidOperationException("Invalid negative world snapshot revision.");
            // The revision never moves backwards: with a current revision of 7 and a snapshot
            // revision of 5, it stays 7.
            this.snapshotRevision = Math.Max(this.snapshotRevision, snapshot.SnapshotRevision);
            this.checkpointActionCapacity = 0;
            this.checkpointReceipts.Clear();
            LoadWorldCommands(snapshot);
            settlements.Clear(); settlementById.Clear();
            residentById.Clear(); buildingById.Clear();
            independents.Clear(); playerSites.Clear(); reservedNodes.Clear();
            loadedActionStates.Clear();
            // Every record needs a supported format, non-empty IDs, and an Id equal to its
            // CommandId. TryAdd fails on a repeated command ID, so duplicates throw as well.
            foreach (var action in snapshot.ActionStates)
                if (!ResidentActionStateRecord.IsSupportedFormatVersion(action.FormatVersion)
                    || action.Id == Guid.Empty
                    || action.CommandId == Guid.Empty
                    || action.ResidentId == Guid.Empty
                    || action.Id != action.CommandId
                    || !this.loadedActionStates.TryAdd(action.CommandId, action))
                    throw new InvalidOperationException(
                        "The persisted resident action-state set is invalid or contains duplicate command IDs.");

            // Bumping the generation makes any site search still in flight from before this load
            // ignore its result.
            relocations.Clear(); this.relocationRunning = false; townMoveTried.Clear();
            this.relocationGeneration++;
            this.SettlementsRelocated = 0;
            SettlementsMovedOnLoad = 0; BuildingsQueuedOnLoad = 0; BuildingsRelocated = 0; BuildingRelocationsFailed = 0;
            // Centres as saved, before reprojection, so members can keep their offset from the
            // centre.
            var storedCenters = new Dictionary<Guid, Vec3>();
            foreach (SettlementRecord s in snapshot.Settlements)
            {
                storedCenters[s.Id] = s.Center;
                s.Center = Reproject(s.Center);
                Settlement settlement = new Settlement { Record = s, Strategy = catalog.Strategy(s.StrategyId) };
                // An empty culture is filled in from the settlement's strategy.
                if (s.Culture.Length == 0) s.Culture = settlement.Strategy.Culture;
                this.settlements.Add(settlement);
                this.settlementById[s.Id] = settlement;
            }
            foreach (BuildingRecord b in snapshot.Buildings)
            {
                b.Position = this.ReprojectInSettlement(b.Position, b.SettlementId, storedCenters);
                // Player-owned buildings are always kept as player sites. If their settlement is
                // unknown, the link is cleared to Guid.Empty instead of dropping the building.
                if (b.OwnerPlayer.Length > 0)
                {
                    if (!this.settlementById.ContainsKey(b.SettlementId))
                        b.SettlementId = Guid.Empty;
                    AddPlayerSite(b);
                    continue;
                }
                // A non-player building whose settlement is not in the snapshot is silently
                // dropped.
                if (this.settlementById.TryGetValue(b.SettlementId, out Settlement owner)) AddBuilding(owner, b);
            }
            foreach (ResidentRecord r in snapshot.Residents)
            {
                r.Position = this.ReprojectInSettlement(r.Position, r.SettlementId, storedCenters);
                // Residents are added even when their settlement is unknown; owner is then null.
                settlementById.TryGetValue(r.SettlementId, out Settlement owner);
                this.AddResident(owner, r);
                // The next decision is never left in the past: at Hours 10, a saved time of 8
                // becomes 10 and a saved 12 stays 12.
                r.SimulationState.LastTierUpdateHours = this.Hours;
                r.SimulationState.NextDecisionTimeHours = Math.Max(
                    this.Hours, r.SimulationState.NextDecisionTimeHours);
            }
            SchedulerImport(snapshot.Scheduler);
            RepairJuvenileState();
            this.homesDirty = true;
            // Settlements are separated before the overlap check, because moving a settlement also
            // rotates its buildings.
            SeparateSettlements();
            RepairOverlappingBuildings();
            RestorePersistentTasks();
        }
        // ── Repairs performed when an old save is loaded ─────────────────────────
        public int LoadRepairs => SettlementsMovedOnLoad + BuildingsQueuedOnLoad;
        public int SettlementsMovedOnLoad { get; private set; }
        public int BuildingsQueuedOnLoad { get; private set; }
        public int BuildingRelocationsFailed { get; private set; }
        /// <summary>
        /// Optional sink for log lines; every call site uses a null-conditional invoke.
        /// </summary>
        public Action<string> Diagnostics { get; set; }
        public bool CheckpointTrace { get; set; }

        /// <summary>
        /// Pushes apart settlement centres closer than SettlementSpacing, with a 0.5 tolerance.
        /// Each pass checks every pair and moves only the later one in the list. Passes stop early
        /// when nothing moved, and there are at most 8, since one move can create a new overlap.
        /// </summary>
        private void SeparateSettlements()
        {
            double min = options.SettlementSpacing;
            for (int pass = 0; pass < 8; pass++)
            {
                bool moved = false;
                for (int i = 0; i < settlements.Count; i++)
                    for (int j = i + 1; j < settlements.Count; j++)
                    {
                        Vec3 a = settlements[i].Record.Center, b = settlements[j].Record.Center;
                        double distance = Vec3.Distance(a, b);
                        if (distance >= min - 0.5) continue;
                        // The centre's direction from the origin serves as local up; the offset to
                        // j is flattened onto the plane perpendicular to it.
                        Vec3 up = b.Normalized();
                        Vec3 tangent = b - a;
                        tangent = tangent - up * Vec3.Dot(tangent, up);
                        // When the flattened offset is near zero, any direction perpendicular to
                        // up is used. It is built from the Y axis unless up is nearly vertical, in
                        // which case the X axis is used.
                        if (tangent.Length < 1e-6)
                            tangent = Vec3.Cross(up, Math.Abs(up.Y) < 0.9 ? new Vec3(0, 1, 0) : new Vec3(1, 0, 0));
                        // Moves j away by the shortfall plus 1: with spacing 200 and distance 150,
                        // j moves 51 along the tangent before projection.
                        MoveSettlement(settlements[j], adapter.ProjectToSurface(b + tangent.Normalized() * (min - distance + 1.0)));
                        SettlementsMovedOnLoad++; moved = true;
                    }
                if (!moved) break;
            }
        }

        /// <summary>
        /// Decides whether a persisted action-state record still describes this resident's current
        /// state. Cheap revision and string checks run first; the JSON payload is only deserialized
        /// once they pass. Nested action states are compared as JSON trees with a default instance
        /// standing in for null. Produce, Social, TravelAction and Market also compare null-ness
        /// explicitly; Gather does not, so a null Gather equals a default one.
        /// </summary>
        private static bool MatchesResidentActionState(
            Resident resident,
            ResidentSimulationState current,
            ResidentActionStateRecord actionState)
        {
            if (actionState.ResidentId != resident.Record.Id
                || actionState.Revision != current.StateVersion
                || !string.Equals(actionState.IntentKind, current.TaskKind, StringComparison.Ordinal)
                || !string.Equals(actionState.IntentTarget, current.TaskTarget, StringComparison.Ordinal)
                || !string.Equals(actionState.UnitKey, current.UnitKey, StringComparison.Ordinal)
                || !string.Equals(actionState.Phase, current.CurrentAction, StringComparison.Ordinal))
                return false;
            ResidentSimulationState saved =
                Newtonsoft.Json.JsonConvert.DeserializeObject<ResidentSimulationState>(actionState.Payload);
            return saved != null
                && actionState.IsCompatibleWith(saved)
                && current.HasValidWorkCredit
                && saved.FormatVersion == current.FormatVersion
                && saved.StateVersion == current.StateVersion
                && saved.Goal == current.Goal
                && saved.CurrentAction == current.CurrentAction
                && saved.TaskKind == current.TaskKind
                && saved.TaskTarget == current.TaskTarget
                && saved.UnitKey == current.UnitKey
                && saved.ActiveCommandId == current.ActiveCommandId
                && saved.WorksiteId == current.WorksiteId
                && saved.ReservationId == current.ReservationId
                && saved.ReservationResourceKey == current.ReservationResourceKey
                && saved.ReservationAmount == current.ReservationAmount
                && saved.TaskAmount == current.TaskAmount
                && Nullable.Equals(saved.MovementTarget, current.MovementTarget)
                && saved.WorkRemainingSeconds == current.WorkRemainingSeconds
                && saved.WorkTotalSeconds == current.WorkTotalSeconds
                && saved.WorkCreditSeconds == current.WorkCreditSeconds
                && Newtonsoft.Json.Linq.JToken.DeepEquals(
                    Newtonsoft.Json.Linq.JToken.FromObject(saved.Gather ?? new GatherActionState()),
                    Newtonsoft.Json.Linq.JToken.FromObject(current.Gather ?? new GatherActionState()))
                && (saved.Produce == null) == (current.Produce == null)
                && Newtonsoft.Json.Linq.JToken.DeepEquals(
                    Newtonsoft.Json.Linq.JToken.FromObject(saved.Produce ?? new ProduceActionState()),
                    Newtonsoft.Json.Linq.JToken.FromObject(current.Produce ?? new ProduceActionState()))
                && (saved.Social == null) == (current.Social == null)
                && Newtonsoft.Json.Linq.JToken.DeepEquals(
                    Newtonsoft.Json.Linq.JToken.FromObject(
                        saved.Social ?? new SocialActionState()),
                    Newtonsoft.Json.Linq.JToken.FromObject(
                        current.Social ?? new SocialActionState()))
                && (saved.TravelAction == null) == (current.TravelAction == null)
                && Newtonsoft.Json.Linq.JToken.DeepEquals(
                    Newtonsoft.Json.Linq.JToken.FromObject(saved.TravelAction ?? new TravelActionState()),
                    Newtonsoft.Json.Linq.JToken.FromObject(current.TravelAction ?? new TravelActionState()))
                && (saved.Market == null) == (current.Market == null)
                && Newtonsoft.Json.Linq.JToken.DeepEquals(
                    Newtonsoft.Json.Linq.JToken.FromObject(saved.Market ?? new MarketActionState()),
                    Newtonsoft.Json.Linq.JToken.FromObject(current.Market ?? new MarketActionState()))
                && saved.LastResourceOperationId == current.LastResourceOperationId
                && saved.PickupSequence == current.PickupSequence
                && saved.ExpectedWorksiteRevision == current.ExpectedWorksiteRevision;
        }

        /// <summary>
        /// Rotates all buildings and residents by the rotation that carries the old centre's
        /// direction to the new one, then projects them to the surface. This keeps their layout
        /// around the centre.
        /// </summary>
        private void MoveSettlement(Settlement s, Vec3 newCenter)
        {
            Vec3 oldUp = s.Record.Center.Normalized(), newUp = newCenter.Normalized();
            s.Record.Center = adapter.ProjectToSurface(newCenter);
            foreach (Building building in s.Buildings) building.Record.Position = adapter.ProjectToSurface(Rotate(building.Record.Position, oldUp, newUp));
            foreach (Resident resident in s.Residents)
            {
                resident.Record.Position = adapter.ProjectToSurface(Rotate(resident.Record.Position, oldUp, newUp));
                // The resident's position changed, so its simulation tier is recomputed.
                this.RefreshSimulationTier(resident);
            }
        }

        /// <summary>
        /// Rotates p about the axis perpendicular to both unit vectors, by the angle between them,
        /// using Rodrigues' formula. For example, from (0,0,1) to (1,0,0) gives axis (0,1,0), sin 1
        /// and cos 0, so p = (0,0,1) maps to (1,0,0).
        /// </summary>
        private static Vec3 Rotate(Vec3 p, Vec3 from, Vec3 to)
        {
            Vec3 axis = Vec3.Cross(from, to);
            double sin = axis.Length;
            double cos = Vec3.Dot(from, to);
            // Parallel directions: p is unchanged if they point the same way, otherwise negated.
            if (sin < 1e-12) return cos > 0 ? p : p * -1;
            axis *= 1 / sin;
            return p * cos + Vec3.Cross(axis, p) * sin + axis * (Vec3.Dot(axis, p) * (1 - cos));
        }

        // Keeps a position at the same offset from its settlement's centre when that centre was moved
        // by reprojection.
        private Vec3 ReprojectInSettlement(Vec3 stored, Guid settlementId, Dictionary<Guid, Vec3> storedCenters)
        {
            // Falls back to plain reprojection when the settlement is unknown or its centre moved
            // less than 1e-6.
            if (!storedCenters.TryGetValue(settlementId, out Vec3 storedCenter)
                || !settlementById.TryGetValue(settlementId, out Settlement settlement)
                || Vec3.Distance(storedCenter, settlement.Record.Center) < 1e-6)
                return Reproject(stored);
            // Applies the saved offset to the new centre: stored centre (100,0,0), position
            // (102,1,0) and new centre (100,5,0) give (102,6,0) before projection.
            return adapter.ProjectToSurface(settlement.Record.Center + (stored - storedCenter));
        }

        // ── Buildings overlapping another building's footprint are queued for
        //    relocation to a free site in their settlement. ────────────────────
        public int BuildingsAwaitingRelocation => relocations.Count;
        public int BuildingsRelocated { get; private set; }
        public int SettlementsRelocated { get; private set; }

        /// <summary>
        /// Greedily keeps buildings that fit and queues the rest for relocation. Completed
        /// buildings come first, then those with more progress, then by ID, so ordering is
        /// deterministic. Player sites always count as occupied and are never queued. Two buildings
        /// overlap when closer than their radii plus 1: radii 4 and 3 at distance 7.5 overlap.
        /// </summary>
        private void RepairOverlappingBuildings()
        {
            var occupied = new List<Building>(playerSites); var queue = new List<Building>();
            foreach (Building candidate in buildingById.Values.Where(b => b.Record.OwnerPlayer.Length == 0).OrderByDescending(b => b.Record.Completed).ThenByDescending(b => b.Progress).ThenBy(b => b.Record.Id))
            {
                if (occupied.Any(other => Vec3.Distance(other.Record.Position, candidate.Record.Position) < other.Radius + candidate.Radius + 1.0))
                    queue.Add(candidate);
                else
                    occupied.Add(candidate);
            }
            foreach (Building building in queue) relocations.Enqueue(building);
            this.BuildingsQueuedOnLoad = queue.Count;
            // Starts the first asynchronous search; the rest follow one at a time from the
            // callbacks.
            this.RelocateNext();
        }

        /// <summary>
        /// Asks the adapter for new land at least SettlementSpacing from every existing centre,
        /// this settlement's own included. Setting relocationRunning keeps RelocateNext from
        /// starting another search meanwhile.
        /// </summary>
        private void RelocateTown(Settlement s)
        {
            relocationRunning = true; s.PlacementPending = true;
            var existing = settlements.Select(x => x.Record.Center).ToList();
            double minimum = options.SettlementSpacing;
            int generation = this.relocationGeneration;
            adapter.FindSettlementSite(existing, minimum, this.Marshal<Vec3?>(center =>
            {
                // A callback from a search started before the last load is ignored.
                if (generation != this.relocationGeneration) return;
                this.relocationRunning = false;
                s.PlacementPending = false;
                // The settlement is moved only if a site was found and it still exists.
                if (center.HasValue && settlementById.ContainsKey(s.Record.Id))
                {
                    MoveSettlement(s, center.Value);
                    foreach (Building building in s.Buildings) adapter.ClearFootprint(building.Record.Position, building.Radius + 1.0);
                    SettlementsRelocated++; Dirty = true;
                    Diagnostics?.Invoke($"[GOAP] town {s.Record.Name} moved to new land at {s.Record.Center}");
                }
                // The building that triggered the town move is still at the head of the queue, so
                // it is retried around the new centre.
                this.RelocateNext();
            }));
        }

        /// <summary>
        /// Starts a search for the building at the head of the queue. The loop only skips entries
        /// whose building or settlement no longer exists. Once a search starts, relocationRunning
        /// ends the loop, and the callback calls back in to continue.
        /// </summary>
        private void RelocateNext()
        {
            while (!relocationRunning && relocations.Count > 0)
            {
                Building building = relocations.Peek();
                if (!buildingById.ContainsKey(building.Record.Id) || !settlementById.TryGetValue(building.Record.SettlementId, out Settlement s))
                { relocations.Dequeue(); continue; }

                // Obstacles are every other building not itself waiting to move, each padded by 2.
                var occupied = buildingById.Values.Where(b => !ReferenceEquals(b, building) && !relocations.Contains(b))
                                                 .Select(b => (b.Record.Position, b.Radius + 2.0)).ToList();
                relocationRunning = true; s.PlacementPending = true;
                int generation = this.relocationGeneration;
                // Searches within the larger of SettlementRadius and half the spacing around the
                // centre.
                adapter.FindBuildingSite(s.Record.Center, building.Radius, Math.Max(options.SettlementRadius, options.SettlementSpacing * .5), occupied,
                    this.Marshal<Vec3?>(site =>
                    {
                        // A callback from a search started before the last load is ignored.
                        if (generation != this.relocationGeneration) return;
                        this.relocationRunning = false;
                        s.PlacementPending = false;
                        // On a settlement's first failure, the building stays queued and the whole
                        // town is moved instead. A later failure for the same settlement counts as
                        // a failed relocation.
                        if (!site.HasValue && this.townMoveTried.Add(s.Record.Id)) { this.RelocateTown(s); return; }
                        relocations.Dequeue();
                        if (site.HasValue && buildingById.ContainsKey(building.Record.Id))
                        {
                            building.Record.Position = adapter.ProjectToSurface(site.Value);
                            adapter.ClearFootprint(building.Record.Position, building.Radius + 1.0);
                            BuildingsRelocated++; Dirty = true;
                        }
                        else if (!site.HasValue) BuildingRelocationsFailed++;
                        // Logged once the queue drains, with the totals for this load.
                        if (this.relocations.Count == 0)
                            Diagnostics?.Invoke($"[GOAP] building relocation finished: {BuildingsRelocated} moved, {this.BuildingRelocationsFailed} without a free site, {this.SettlementsRelocated} towns moved to new land");
                        this.RelocateNext();
                    }));
            }
        }

        /// <summary>
        /// Positions within 1e-6 of the origin are returned unchanged. Otherwise the stored
        /// position is kept if it lies within ReprojectToleranceMetres of its surface projection,
        /// and replaced by the projection if not.
        /// </summary>
        private Vec3 Reproject(Vec3 stored)
        {
            if (stored.Length < 1e-6) return stored;
            Vec3 centred = adapter.ProjectToSurface(stored);
            return Vec3.Distance(centred, stored) <= ReprojectToleranceMetres
                ? stored : centred;
        }

        // ── Snapshotting the world for saving ────────
        public AgentWorldSnapshot Snapshot()
        {
            using (Performance?.Measure(SimulationStage.Snapshot))
                return CaptureSnapshot(false);
        }

    }
}
