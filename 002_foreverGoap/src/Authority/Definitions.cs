/*
 * Persists one actor's meal cycle to a JSON journal and drives that cycle one command per call
 * against an external supply port; it also provides a catalog of resource species rules loaded
 * from JSON. ResidentMealSession reads the journal and captures an authoritative snapshot from the
 * port. It then resolves any pending meal demand, or plans with GoapPlanner and runs one action
 * through PlanExecutor, which writes its progress back through the journal's SaveAsync. BeginCycle
 * must activate the journal before AdvanceAsync will run, and CompleteCycle ends a cycle only when
 * no command is outstanding. Every journal change is built on a copy and written to disk before it
 * replaces the in-memory state, and ResourceCatalog checks each species rule and its fruit and
 * growth references when built.
 */
using forever.Goap.Execution;
using forever.Goap.Planning;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace forever.Goap.Authority
{
    /// <summary>
    /// Journal for one actor and one domain version. Mutators take the lock, copy the state, edit
    /// the copy and commit it, so a failed file write leaves the previous state in memory. It also
    /// serves as the executor's checkpoint store, which is how consumption results get recorded.
    /// </summary>
    public sealed class ResidentMealJournal : IExecutionCheckpointStore
    {
        readonly string path;
        readonly GoapDomain domain;
        /// <summary>
        /// Replaced as a whole by Commit and never edited in place, so readers under the lock see
        /// either the old journal or the new one.
        /// </summary>
        JournalData state;
        /// <summary>
        /// Held only in memory, so after a restart it reads 0 until ObserveHunger or BeginCycle
        /// sets it. SaveAsync derives the post-meal hunger from it.
        /// </summary>
        float observedHunger;
        /// <summary>
        /// The constructor only accepts values in (0, 100].
        /// </summary>
        readonly float hungerRestore;
        readonly object gate = new object();
        /// <summary>
        /// Serialized shape of the journal. Properties marked Required.Always must be present in
        /// the file or deserialization fails.
        /// </summary>
        sealed class JournalData
        {
            /// <summary>
            /// The constructor accepts only format 2.
            /// </summary>
            [JsonProperty(Required = Required.Always)] public int FormatVersion { get; set; } = 2;
            [JsonProperty(Required = Required.Always)] public Guid ActorId { get; set; }
            [JsonProperty(Required = Required.Always)] public string? DefinitionVersion { get; set; } = "";
            [JsonProperty(Required = Required.Always)] public bool Active { get; set; }
            /// <summary>
            /// Execution checkpoint of the current plan. CompleteCycle keeps it; BeginCycle and
            /// ClearPlan clear it.
            /// </summary>
            public ExecutionCheckpoint? Plan { get; set; }
            /// <summary>
            /// A begin_meal request that has been recorded but whose receipt has not yet been
            /// resolved.
            /// </summary>
            public ActionRequest? PendingNeed { get; set; }
            [JsonProperty(Required = Required.Always)] public long CycleId { get; set; }
            /// <summary>
            /// Cycle in which the last consumption was recorded. The constructor requires it to be
            /// non-negative and no greater than CycleId.
            /// </summary>
            [JsonProperty(Required = Required.Always)] public long LastConsumptionCycleId { get; set; }
            /// <summary>
            /// Guid.Empty means no consumption has been recorded. It must be empty exactly when
            /// HungerAfterConsumption is null.
            /// </summary>
            public Guid LastConsumptionId { get; set; }
            public float? HungerAfterConsumption { get; set; }
            /// <summary>
            /// Field-by-field copy used as the starting point of each commit, so edits never touch
            /// the live state before the write succeeds.
            /// </summary>
            public JournalData Copy() => new JournalData
            {
                FormatVersion = FormatVersion,
                ActorId = ActorId,
                DefinitionVersion = DefinitionVersion,
                Active = Active,
                Plan = Plan,
                PendingNeed = PendingNeed,
                CycleId = CycleId,
                LastConsumptionCycleId = LastConsumptionCycleId,
                LastConsumptionId = LastConsumptionId,
                HungerAfterConsumption = HungerAfterConsumption
            };
        }

        /// <summary>
        /// Loads the journal at path, or starts a fresh inactive one in memory that is not written
        /// until the first commit. It then rejects any state that does not match this actor and
        /// domain version.
        /// </summary>
        public ResidentMealJournal(string path, GoapDomain domain, Guid actorId, float hungerRestore = 50f)
        {
            // hungerRestore must be finite and in (0, 100]; for example, 0 or 150 throws.
            if (actorId == Guid.Empty || float.IsNaN(hungerRestore) || float.IsInfinity(hungerRestore)
                || hungerRestore <= 0f || hungerRestore > 100f)
                throw new ArgumentException("A valid actor and hunger restore amount are required.");
            this.path = Path.GetFullPath(path);
            this.domain = domain;
            this.hungerRestore = hungerRestore;
            // MissingMemberHandling.Error makes any unknown property in the file fail the load. A
            // file holding only JSON null deserializes to null and is reported as empty.
            state = File.Exists(this.path)
                ? JsonConvert.DeserializeObject<JournalData>(File.ReadAllText(this.path), new JsonSerializerSettings { MissingMemberHandling = MissingMemberHandling.Error })
                    ?? throw new InvalidDataException("Resident meal journal is empty.")
                : new JournalData { ActorId = actorId, DefinitionVersion = domain.Version };
            // An inactive journal may not carry an outstanding command, because CompleteCycle
            // refuses to end a cycle while one exists.
            if (state.FormatVersion != 2 || state.ActorId != actorId || state.DefinitionVersion != domain.Version
                || state.CycleId < 0 || state.LastConsumptionCycleId < 0 || state.LastConsumptionCycleId > state.CycleId
                || !state.Active && (state.PendingNeed != null || state.Plan?.PendingRequest != null))
                throw new InvalidDataException("Resident meal journal is incompatible with this actor or definition.");
            if (state.Plan != null)
            {
                if (state.Plan.DefinitionVersion != domain.Version
                    || state.Plan.PendingRequest != null && state.Plan.PendingRequest.ActorId != actorId)
                    throw new InvalidDataException("Resident plan checkpoint belongs to a different actor or definition.");
                // Each stored action id is passed to domain.GetAction, so any failure from that
                // lookup surfaces at construction rather than during execution.
                foreach (string id in state.Plan.ActionIds) domain.GetAction(id);
            }
            if (state.PendingNeed != null)
            {
                ActionRequest r = state.PendingNeed;
                // Only begin_meal requests are accepted as pending needs, which is the only kind
                // ResidentMealSession stores.
                if (r.ActorId != actorId || r.DefinitionVersion != domain.Version || r.ActionId != "begin_meal")
                    throw new InvalidDataException("Invalid pending meal observation.");
            }
            if (state.HungerAfterConsumption.HasValue) RequireHunger(state.HungerAfterConsumption.Value);
            // SaveAsync writes a confirmed hunger value and a consumption id together, so one
            // without the other is rejected as corrupt.
            if (state.HungerAfterConsumption.HasValue != (state.LastConsumptionId != Guid.Empty))
                throw new InvalidDataException("Incomplete confirmed hunger checkpoint.");
        }

        public bool Active { get { lock (gate) return state.Active; } }
        public ExecutionCheckpoint? Plan { get { lock (gate) return state.Plan; } }
        public ActionRequest? PendingNeed { get { lock (gate) return state.PendingNeed; } }
        /// <summary>
        /// Read without the lock. Copy carries ActorId over unchanged and the constructor verified
        /// it, so it always equals the constructor argument.
        /// </summary>
        public Guid ActorId => state.ActorId;
        /// <summary>
        /// Validates before taking the lock, so an out-of-range value throws without changing the
        /// stored hunger.
        /// </summary>
        public void ObserveHunger(float hunger) { RequireHunger(hunger); lock (gate) observedHunger = hunger; }
        /// <summary>
        /// Returns true only when a consumption was recorded in the current cycle. Otherwise the
        /// outputs still carry the last id and hunger (0 when none) but should be ignored. After
        /// BeginCycle increments CycleId, this returns false until the next consumption.
        /// </summary>
        public bool TryGetConfirmedHunger(out Guid consumptionId, out float hunger)
        {
            lock (gate)
            {
                consumptionId = state.LastConsumptionId;
                hunger = state.HungerAfterConsumption ?? 0;
                return state.HungerAfterConsumption.HasValue && state.LastConsumptionCycleId == state.CycleId;
            }
        }
        /// <summary>
        /// Starts a new cycle unless one is already active; in that case only the observed hunger
        /// is updated.
        /// </summary>
        public void BeginCycle(float hunger, CancellationToken ct)
        {
            ObserveHunger(hunger);
            lock (gate)
            {
                if (state.Active) return;
                var next = state.Copy();
                next.Active = true;
                // checked makes a CycleId overflow throw before anything is committed.
                next.CycleId = checked(next.CycleId + 1);
                // A new cycle starts without a plan or pending demand, so the session plans afresh
                // from its next snapshot.
                next.Plan = null;
                next.PendingNeed = null;
                Commit(next, ct);
            }
        }
        public void SetPendingNeed(ActionRequest? request, CancellationToken ct)
        {
            lock (gate)
            {
                var next = state.Copy();
                next.PendingNeed = request;
                Commit(next, ct);
            }
        }
        public void ClearPlan(CancellationToken ct)
        {
            lock (gate)
            {
                var next = state.Copy();
                next.Plan = null;
                Commit(next, ct);
            }
        }
        /// <summary>
        /// Marks the cycle finished but keeps the last plan and consumption record. It throws while
        /// a begin_meal request or an executor request is still unresolved.
        /// </summary>
        public void CompleteCycle(CancellationToken ct)
        {
            lock (gate)
            {
                if (state.PendingNeed != null || state.Plan?.PendingRequest != null)
                    throw new InvalidOperationException("Cannot finish a meal with an unresolved command.");
                var next = state.Copy();
                next.Active = false;
                Commit(next, ct);
            }
        }
        /// <summary>
        /// Checkpoint store hook called by PlanExecutor. It also detects when the previously
        /// pending action was a consumption and records its result.
        /// </summary>
        public Task SaveAsync(ExecutionCheckpoint checkpoint, CancellationToken ct)
        {
            lock (gate)
            {
                if (checkpoint.DefinitionVersion != domain.Version) throw new ArgumentException("Checkpoint definition mismatch.");
                var next = state.Copy();
                var prior = state.Plan;
                // The prior checkpoint had an outstanding request and the new one advances the
                // cursor by exactly one, so that request was acknowledged. Only consume operations
                // update hunger.
                if (prior?.PendingRequest != null && checkpoint.Cursor == prior.Cursor + 1
                    && SupplyDefinition.ResolveOperation(domain.GetAction(prior.PendingRequest.ActionId)) == SupplyOperation.Consume)
                {
                    next.LastConsumptionId = prior.PendingRequest.CommandId;
                    next.LastConsumptionCycleId = state.CycleId;
                    // Clamped at zero: observed 70 with restore 50 gives 20, and observed 30 gives
                    // 0.
                    next.HungerAfterConsumption = Math.Max(0, observedHunger - hungerRestore);
                }
                next.Plan = checkpoint;
                Commit(next, ct);
            }
            return Task.CompletedTask;
        }
        /// <summary>
        /// Writes first and swaps second. If AtomicCheckpointFile.Write throws, state keeps its
        /// previous value and the caller sees the exception.
        /// </summary>
        void Commit(JournalData next, CancellationToken ct)
        {
            AtomicCheckpointFile.Write(path, next, ct);
            state = next;
        }
        /// <summary>
        /// Hunger values must be finite and between 0 and 100 inclusive.
        /// </summary>
        static void RequireHunger(float hunger)
        {
            if (float.IsNaN(hunger) || float.IsInfinity(hunger) || hunger < 0f || hunger > 100f)
                throw new ArgumentOutOfRangeException(nameof(hunger));
        }
    }
    /// <summary>
    /// Outcome of one session step: a status text, the receipt if a command was sent or found,
    /// whether the cycle completed, and the plan result when one was computed in that step.
    /// </summary>
    public sealed class ResidentMealStep
    {
        public ResidentMealStep(string status, ActionReceipt? receipt, bool completed, PlanResult? plan = null)
        { Status = status; Receipt = receipt; Completed = completed; Plan = plan; }
        public string Status { get; }
        public ActionReceipt? Receipt { get; }
        public bool Completed { get; }
        public PlanResult? Plan { get; }
    }
    /// <summary>
    /// Advances the journal's active meal cycle by at most one command per call. The cached
    /// executor is reused across calls and dropped whenever the plan is replaced or cleared, so it
    /// never runs a stale checkpoint.
    /// </summary>
    public sealed class ResidentMealSession
    {
        readonly SupplyDefinition definition;
        readonly IResidentSupplyPort port;
        readonly ResidentMealJournal journal;
        /// <summary>
        /// Serializes AdvanceAsync calls so that executor and journal updates from two callers
        /// cannot interleave.
        /// </summary>
        readonly System.Threading.SemaphoreSlim gate = new System.Threading.SemaphoreSlim(1, 1);
        PlanExecutor? executor;
        public ResidentMealSession(SupplyDefinition definition, IResidentSupplyPort port, ResidentMealJournal journal)
        { this.definition = definition; this.port = port; this.journal = journal; }
        public async Task<ResidentMealStep> AdvanceAsync(CancellationToken ct)
        {
            // The finally block releases the semaphore on every exit, including exceptions from
            // the port, planner or journal.
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                if (!journal.Active) throw new InvalidOperationException("No active resident meal demand.");
                SupplySnapshot snapshot = await port.CaptureAsync(journal.ActorId, ct).ConfigureAwait(false);
                // An outstanding demand is resolved before anything else; the snapshot just
                // captured is not used on that path.
                if (journal.PendingNeed != null) return await ResolveNeedAsync(journal.PendingNeed, ct).ConfigureAwait(false);
                ExecutionCheckpoint? value = journal.Plan;
                // A fully executed plan with no outstanding request ends the cycle only if the
                // fresh snapshot satisfies the goal.
                if (value?.PendingRequest == null && value != null && value.Cursor == value.ActionIds.Count
                    && definition.Domain.IsGoalSatisfied(snapshot.Facts)) { journal.CompleteCycle(ct); return new ResidentMealStep("meal_confirmed", null, true); }
                // Otherwise a finished plan is dropped, so a new one is made from this snapshot.
                if (value?.PendingRequest == null && value != null && value.Cursor == value.ActionIds.Count)
                { journal.ClearPlan(ct); executor = null; value = null; }
                // With no plan and the snapshot reporting Fed, a begin_meal demand is sent instead
                // of planning. The request is persisted before it is sent, so after a restart
                // ResolveNeedAsync looks up its receipt rather than issuing a new command id.
                if (value == null && snapshot.Actor.Fed)
                {
                    var pending = new ActionRequest(Guid.NewGuid(), journal.ActorId, definition.Domain.Version, "begin_meal", snapshot.Actor.Version);
                    journal.SetPendingNeed(pending, ct);
                    return await ResolveNeedAsync(pending, ct).ConfigureAwait(false);
                }
                PlanResult? selected = null;
                if (value == null)
                {
                    selected = GoapPlanner.Search(definition.Domain, snapshot.Facts, null, ct);
                    // For any status other than Found, nothing is saved, and the status text
                    // carries the planner's status and reason code.
                    if (selected.Status != PlanStatus.Found) return new ResidentMealStep("planning_" + selected.Status + ":" + selected.ReasonCode, null, false, selected);
                    var ids = new List<string>(); foreach (ActionDefinition action in selected.Actions) ids.Add(action.Id);
                    // A new checkpoint starts at cursor 0 with no pending request and is saved
                    // before execution, so the executor starts from persisted state.
                    value = new ExecutionCheckpoint(definition.Domain.Version, ids, 0, null);
                    await journal.SaveAsync(value, ct).ConfigureAwait(false);
                    executor = null;
                }
                // The journal is passed as the checkpoint store, so each step the executor takes
                // reaches SaveAsync.
                executor ??= new PlanExecutor(definition.Domain, journal.ActorId, port, journal, value);
                ActionReceipt receipt = await executor.ExecuteNextAsync(snapshot.Actor.Version, ct).ConfigureAwait(false)
                    ?? throw new InvalidOperationException("Resident meal plan has no executable action.");
                // A rejected action drops the whole plan, so the next call replans from a new
                // snapshot.
                if (!receipt.Succeeded) { journal.ClearPlan(ct); executor = null; return new ResidentMealStep("rejected:" + receipt.ReasonCode, receipt, false, selected); }
                bool completed = executor.Status == ExecutionStatus.Completed;
                if (completed)
                {
                    // Completion is confirmed with a second snapshot. If the goal is still unmet,
                    // this throws and leaves the cycle active.
                    SupplySnapshot after = await port.CaptureAsync(journal.ActorId, ct).ConfigureAwait(false);
                    if (!definition.Domain.IsGoalSatisfied(after.Facts)) throw new InvalidOperationException("Completed plan did not satisfy the authoritative meal goal.");
                    journal.CompleteCycle(ct);
                }
                return new ResidentMealStep(completed ? "meal_confirmed" : "acknowledged:" + receipt.Request.ActionId, receipt, completed, selected);
            }
            finally { gate.Release(); }
        }
        /// <summary>
        /// Delivers a begin_meal demand at most once per command id: an existing receipt is reused,
        /// otherwise the command is sent. The pending need is cleared only after a matching
        /// receipt, so a failure before that point retries with the same command id.
        /// </summary>
        async Task<ResidentMealStep> ResolveNeedAsync(ActionRequest request, CancellationToken ct)
        {
            ActionReceipt? receipt = await port.FindReceiptAsync(request.ActorId, request.CommandId, ct).ConfigureAwait(false);
            if (receipt == null) receipt = await port.BeginMealAsync(request, ct).ConfigureAwait(false);
            // A receipt for a different request throws and leaves the pending need stored.
            if (!receipt.Request.Matches(request)) throw new InvalidOperationException("Meal demand acknowledgement mismatch.");
            journal.SetPendingNeed(null, ct);
            // Dropping the cached executor makes the next step rebuild it from the journal's
            // current checkpoint.
            executor = null;
            // Even a successful demand leaves Completed false; completion comes from a later
            // AdvanceAsync.
            return new ResidentMealStep(receipt.Succeeded ? "meal_demand_started" : "rejected:" + receipt.ReasonCode, receipt, false);
        }
    }
    /// <summary>
    /// Harvest yield and spreading parameters for one species, deserialized by property name from
    /// the catalog JSON.
    /// </summary>
    public sealed class ResourceSpeciesRule
    {
        public string Species { get; set; } = "";
        public bool Harvestable { get; set; }
        public string ItemName { get; set; } = "";
        public string ItemCategory { get; set; } = "";
        public string ItemSubcategory { get; set; } = "";
        public int Quantity { get; set; }
        public double RespawnHours { get; set; }
        public double SeedIntervalMinutes { get; set; }
        public double GerminationChance { get; set; }
        public double SeedRotMinutes { get; set; }
        public double SeedRadius { get; set; }
        public double MatureHours { get; set; }
        public int MaxPlantedPerCell { get; set; }
        public int MaxWorldCount { get; set; }
        public string FruitSpecies { get; set; } = "";
        public string GrowsInto { get; set; } = "";
        /// <summary>
        /// True when a fruit species is named; the catalog requires that name to exist.
        /// </summary>
        public bool BearsFruit => !string.IsNullOrEmpty(FruitSpecies);
        /// <summary>
        /// In the default catalog, deciduous spreads because 20, 0.2 and 6 are all positive. Apple
        /// does not spread, since it has no SeedIntervalMinutes or MatureHours.
        /// </summary>
        public bool Spreads => SeedIntervalMinutes > 0 && GerminationChance > 0 && MatureHours > 0;
    }
    /// <summary>
    /// Species rules keyed by exact species name, with a built-in default set used when no file is
    /// supplied.
    /// </summary>
    public sealed class ResourceCatalog
    {
        public const string DefaultJson = @"{
  ""species"": [
    { ""Species"": ""deciduous"",  ""Harvestable"": true, ""ItemName"": ""Wood"",  ""ItemCategory"": ""Material"", ""ItemSubcategory"": ""Wood"",  ""Quantity"": 4,
      ""SeedIntervalMinutes"": 20, ""GerminationChance"": 0.2, ""SeedRotMinutes"": 10, ""SeedRadius"": 14, ""MatureHours"": 6, ""MaxPlantedPerCell"": 6,
      ""FruitSpecies"": ""apple"" },
    { ""Species"": ""autumn"",     ""Harvestable"": true, ""ItemName"": ""Wood"",  ""ItemCategory"": ""Material"", ""ItemSubcategory"": ""Wood"",  ""Quantity"": 4,
      ""SeedIntervalMinutes"": 20, ""GerminationChance"": 0.2, ""SeedRotMinutes"": 10, ""SeedRadius"": 14, ""MatureHours"": 6, ""MaxPlantedPerCell"": 6,
      ""FruitSpecies"": ""cherry"" },
    { ""Species"": ""dry_autumn"", ""Harvestable"": true, ""ItemName"": ""Wood"",  ""ItemCategory"": ""Material"", ""ItemSubcategory"": ""Wood"",  ""Quantity"": 3,
      ""SeedIntervalMinutes"": 40, ""GerminationChance"": 0.1, ""SeedRotMinutes"": 10, ""SeedRadius"": 12, ""MatureHours"": 8, ""MaxPlantedPerCell"": 4 },
    { ""Species"": ""winter"",     ""Harvestable"": true, ""ItemName"": ""Wood"",  ""ItemCategory"": ""Material"", ""ItemSubcategory"": ""Wood"",  ""Quantity"": 3,
      ""SeedIntervalMinutes"": 40, ""GerminationChance"": 0.1, ""SeedRotMinutes"": 15, ""SeedRadius"": 12, ""MatureHours"": 10, ""MaxPlantedPerCell"": 4 },
    { ""Species"": ""bamboo"",     ""Harvestable"": true, ""ItemName"": ""Bamboo"", ""ItemCategory"": ""Material"", ""ItemSubcategory"": ""Wood"", ""Quantity"": 2,
      ""SeedIntervalMinutes"": 15, ""GerminationChance"": 0.3, ""SeedRotMinutes"": 5, ""SeedRadius"": 6, ""MatureHours"": 3, ""MaxPlantedPerCell"": 8 },
    { ""Species"": ""bush"",       ""Harvestable"": true, ""ItemName"": ""PlantFiber"", ""ItemCategory"": ""Material"", ""ItemSubcategory"": ""Fiber"", ""Quantity"": 2,
      ""SeedIntervalMinutes"": 30, ""GerminationChance"": 0.15, ""SeedRotMinutes"": 10, ""SeedRadius"": 8, ""MatureHours"": 2, ""MaxPlantedPerCell"": 6, ""RespawnHours"": 3 },
    { ""Species"": ""boulder"",    ""Harvestable"": true, ""ItemName"": ""Stone"", ""ItemCategory"": ""Material"", ""ItemSubcategory"": ""Stone"", ""Quantity"": 6, ""RespawnHours"": 12 },
    { ""Species"": ""stone"",      ""Harvestable"": true, ""ItemName"": ""Stone"", ""ItemCategory"": ""Material"", ""ItemSubcategory"": ""Stone"", ""Quantity"": 1, ""RespawnHours"": 2 },
    { ""Species"": ""river_stone"", ""Harvestable"": true, ""ItemName"": ""Stone"", ""ItemCategory"": ""Material"", ""ItemSubcategory"": ""Stone"", ""Quantity"": 1, ""RespawnHours"": 2 },
    { ""Species"": ""mushroom"",   ""Harvestable"": true, ""ItemName"": ""Mushroom"",  ""ItemCategory"": ""Food"",  ""ItemSubcategory"": ""Mushroom"",  ""Quantity"": 1, ""RespawnHours"": 1 },
    { ""Species"": ""branch"",     ""Harvestable"": true, ""ItemName"": ""Branch"",   ""ItemCategory"": ""Material"", ""ItemSubcategory"": ""Wood"",  ""Quantity"": 1, ""RespawnHours"": 0.5 },
    { ""Species"": ""grass"",      ""Harvestable"": false },
    { ""Species"": ""apple"",      ""Harvestable"": true, ""ItemName"": ""Apple"",   ""ItemCategory"": ""Food"", ""ItemSubcategory"": ""Fruit"", ""Quantity"": 1,
      ""SeedRotMinutes"": 45, ""GerminationChance"": 0.25, ""GrowsInto"": ""deciduous"", ""MaxPlantedPerCell"": 12, ""MaxWorldCount"": 300 },
    { ""Species"": ""cherry"",     ""Harvestable"": true, ""ItemName"": ""Cherry"", ""ItemCategory"": ""Food"", ""ItemSubcategory"": ""Fruit"", ""Quantity"": 1,
      ""SeedRotMinutes"": 30, ""GerminationChance"": 0.25, ""GrowsInto"": ""autumn"", ""MaxPlantedPerCell"": 12, ""MaxWorldCount"": 300 }
  ]
}";
        /// <summary>
        /// StringComparer.Ordinal keeps lookups case-sensitive, so "Apple" and "apple" are
        /// different species.
        /// </summary>
        readonly Dictionary<string, ResourceSpeciesRule> rules = new Dictionary<string, ResourceSpeciesRule>(StringComparer.Ordinal);
        public ResourceCatalog(IEnumerable<ResourceSpeciesRule> entries)
        {
            foreach (var entry in entries)
            {
                // Blank names are rejected, which also means TryGet's fallback key "" never
                // matches.
                if (string.IsNullOrWhiteSpace(entry.Species)) throw new InvalidDataException("Resource rule without species.");
                // Yield limits apply only to harvestable species; grass in the default set passes
                // with no item fields.
                if (entry.Harvestable && (string.IsNullOrWhiteSpace(entry.ItemName) || entry.ItemName.Length > 80
                    || entry.ItemCategory.Length > 10 || entry.ItemSubcategory.Length > 10 || entry.Quantity <= 0))
                    throw new InvalidDataException("Invalid harvest yield for species " + entry.Species + ".");
                // A duplicate species replaces the earlier entry rather than failing.
                rules[entry.Species] = entry;
            }
            // References are checked only after all entries are loaded, so a fruit may appear
            // before or after the tree that drops it. In the defaults, deciduous names apple as
            // its fruit and apple grows into deciduous.
            foreach (ResourceSpeciesRule rule in rules.Values)
            {
                if (rule.BearsFruit && !rules.ContainsKey(rule.FruitSpecies))
                    throw new InvalidDataException("Species " + rule.Species + " drops unknown fruit " + rule.FruitSpecies + ".");
                if (!string.IsNullOrEmpty(rule.GrowsInto) && !rules.ContainsKey(rule.GrowsInto))
                    throw new InvalidDataException("Fruit " + rule.Species + " grows into unknown species " + rule.GrowsInto + ".");
            }
        }
        public IEnumerable<ResourceSpeciesRule> Rules => rules.Values;
        /// <summary>
        /// A null species is looked up as "", which never matches, so the call returns false.
        /// </summary>
        public bool TryGet(string? species, out ResourceSpeciesRule rule) => rules.TryGetValue(species ?? "", out rule!);
        public static ResourceCatalog Parse(string json)
        {
            // The root must be a JSON object with a "species" array. A missing key throws
            // InvalidDataException, and malformed text throws from JObject.Parse.
            var species = JObject.Parse(json)["species"]?.ToObject<List<ResourceSpeciesRule>>()
                ?? throw new InvalidDataException("Missing 'species' array.");
            return new ResourceCatalog(species);
        }
        /// <summary>
        /// Falls back to DefaultJson when path is null, empty or names no existing file. A file
        /// that exists but fails to parse or validate throws.
        /// </summary>
        public static ResourceCatalog LoadOrDefault(string? path)
            => string.IsNullOrEmpty(path) || !File.Exists(path) ? Parse(DefaultJson) : Parse(File.ReadAllText(path));
        /// <summary>
        /// Serializes the current rules under a "species" key, the same shape Parse expects. The
        /// output also includes the computed BearsFruit and Spreads values.
        /// </summary>
        public string ToJson() => new JObject { ["species"] = JArray.FromObject(rules.Values) }.ToString(Formatting.Indented);
    }
}
