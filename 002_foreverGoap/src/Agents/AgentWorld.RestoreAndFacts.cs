/*
 * Rebuilds each resident's persisted task after a load and validates the saved record kind by kind
 * before it attaches a fresh TaskRun and routine. The first inconsistency stops the whole restore
 * through FaultUnrecoverableAction, which records the fault and leaves the saved state as it is.
 * The file also assigns settlement houses to residents, keeping partners together where capacity
 * allows. It exposes resident queries and an admin teleport. It builds FactsMessage snapshots per
 * unit scope, and the batch form computes market facts once and caches settlement facts so they
 * are shared across the scopes in one call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using forever.Goap.Protocol;

namespace forever.Goap.Agents
{
public sealed partial class AgentWorld
{
    /// <summary>
    /// Walks every resident and resumes the task named by SimulationState.TaskKind. Each fault path
    /// returns from the whole method rather than continuing, so later residents stay unrestored and
    /// RestoreConversations is not reached.
    /// </summary>
    private void RestorePersistentTasks()
    {
        foreach (var resident in residentById.Values)
        {
            var state = resident.Record.SimulationState;
            // A resident with invalid work credit halts the restore before its task kind is even
            // examined.
            if (!state.HasValidWorkCredit)
            {
                FaultUnrecoverableAction(resident, "restore_invalid_work_credit");
                return;
            }
            // RestoreAdditionalTask gets the first chance at every resident; when it reports true,
            // the kind-specific handling below is skipped.
            if (RestoreAdditionalTask(resident)) continue;
            bool construct = string.Equals(state.TaskKind, "construct", StringComparison.Ordinal);
            bool sleep = string.Equals(state.TaskKind, "sleep", StringComparison.Ordinal);
            bool eat = string.Equals(state.TaskKind, "eat", StringComparison.Ordinal);
            bool withdraw = string.Equals(state.TaskKind, "withdraw", StringComparison.Ordinal);
            bool deposit = string.Equals(state.TaskKind, "deposit", StringComparison.Ordinal);
            bool wander = string.Equals(state.TaskKind, "wander", StringComparison.Ordinal);
            bool gather = string.Equals(state.TaskKind, "gather", StringComparison.Ordinal);
            bool produce = string.Equals(state.TaskKind, "produce", StringComparison.Ordinal);
            // Unrecognised kinds and residents with no saved command are skipped silently and keep
            // no task.
            if (!construct && !sleep && !eat && !withdraw && !deposit && !wander && !gather && !produce) continue;
            if (state.ActiveCommandId == Guid.Empty) continue;
            // Work progress must be finite. A remaining value of -1 marks "not started" and is
            // allowed only with a total of 0; otherwise remaining must lie in 0..total with total
            // above 0. For example, remaining 4 with total 10 passes, and -1 with 0 passes. Both
            // -1 with 3 and 0 with 0 fault.
            if (double.IsNaN(state.WorkRemainingSeconds) || double.IsInfinity(state.WorkRemainingSeconds) || double.IsNaN(state.WorkTotalSeconds) || double.IsInfinity(state.WorkTotalSeconds) || state.WorkRemainingSeconds < 0.0 && state.WorkRemainingSeconds != -1.0 || state.WorkTotalSeconds < 0.0 || state.WorkRemainingSeconds == -1.0 && state.WorkTotalSeconds != 0.0 || state.WorkRemainingSeconds >= 0.0 && (state.WorkTotalSeconds <= 0.0 || state.WorkRemainingSeconds > state.WorkTotalSeconds))
            {
                FaultUnrecoverableAction(resident, "restore_invalid_work_progress");
                return;
            }
            // A missing loaded action state is tolerated here, but every kind except construct
            // requires one further down; a present one must agree with the resident.
            if (loadedActionStates.TryGetValue(state.ActiveCommandId, out var detail) && !MatchesResidentActionState(resident, state, detail)) { FaultUnrecoverableAction(resident, "restore_action_state_mismatch"); return; }
            if (gather)
            {
                var gatherState = state.Gather;
                string currentGatherAction = state.CurrentAction;
                // Every gather stage after "searching" needs a resolved source, and the two
                // harvest stages additionally need an operation.
                bool gatherResourceStage = currentGatherAction != "searching";
                bool receiptStage = currentGatherAction == "harvest_pending" || currentGatherAction == "harvest_receipt";
                // The source must have an id, finite positive work seconds, an output key and a
                // finite position. Nothing may be carried before "gather_applied".
                // "harvest_receipt" needs a known receipt. "local_harvest" needs no operation, a
                // worksite and a quantity between 1 and the stack size. "gather_applied" needs the
                // Applied flag and a positive carry; when an operation exists, it also needs a
                // succeeded receipt whose item, quantity and quality equal the carry, and the last
                // resource operation id must equal the operation's command id.
                if (!(adapter is IResourceInteractionAdapter) || !loadedActionStates.ContainsKey(state.ActiveCommandId) || gatherState == null || !new[] { "searching", "approach_source", "gather_work", "local_harvest", "harvest_pending", "harvest_receipt", "gather_applied" }.Contains(currentGatherAction, StringComparer.Ordinal) || gatherState.SearchAttempt < 0 ||
                    gatherResourceStage && (gatherState.Source == null || gatherState.Source.Id.Length == 0 || !IsFinitePositive(gatherState.WorkSeconds) ||
                    gatherState.OutputKey.Length == 0 || double.IsNaN(gatherState.Source.Position.X) || double.IsInfinity(gatherState.Source.Position.X) || double.IsNaN(gatherState.Source.Position.Y) || double.IsInfinity(gatherState.Source.Position.Y) || double.IsNaN(gatherState.Source.Position.Z) || double.IsInfinity(gatherState.Source.Position.Z)) ||
                    (currentGatherAction != "gather_applied" && resident.Record.CarryAmount != 0) || (receiptStage && gatherState.Operation == null) ||
                    (currentGatherAction == "harvest_receipt" && (gatherState.Receipt == null || gatherState.Receipt.Unknown)) ||
                    (currentGatherAction == "local_harvest" && (gatherState.Operation != null || state.WorksiteId == Guid.Empty || gatherState.LocalQuantity <= 0 || gatherState.LocalQuantity > catalog.StackSize(gatherState.OutputKey))) ||
                    (currentGatherAction == "gather_applied" && (!gatherState.Applied || resident.Record.CarryAmount <= 0 ||
                    gatherState.Operation != null && (gatherState.Receipt == null || !gatherState.Receipt.Succeeded || resident.Record.CarryKey != gatherState.Receipt.ItemName ||
                    resident.Record.CarryAmount != gatherState.Receipt.Quantity || resident.Record.CarryQuality != gatherState.Receipt.Quality || state.LastResourceOperationId != gatherState.Operation.CommandId))))
                {
                    FaultUnrecoverableAction(resident, "restore_invalid_gather_state");
                    return;
                }
                if (gatherState.Operation != null)
                {
                    // ValidateContract signals a bad contract by throwing ArgumentException, which
                    // is turned into the same fault as the field checks below.
                    try { gatherState.Operation.ValidateContract(); }
                    catch (ArgumentException) { FaultUnrecoverableAction(resident, "restore_invalid_harvest_operation"); return; }
                }
                var op = gatherState.Operation;
                // Contract version 2 requires sequence and expected revision 0, and version 3 only
                // requires them to be non-negative. The command id is recomputed from seed, actor,
                // command, source id and sequence, so an operation whose id does not derive from
                // those inputs is rejected. A known receipt must carry the same command id and
                // request fingerprint and pass ValidHarvestReceipt.
                if (op != null && (op.ActorId != resident.Record.Id || op.GoapCommandId != state.ActiveCommandId || (op.ContractVersion != 2 && op.ContractVersion != 3) ||
                    op.OperationSequence < 0 || op.ExpectedSourceRevision < 0 || op.ContractVersion == 2 && (op.OperationSequence != 0 || op.ExpectedSourceRevision != 0) ||
                    op.Quantity <= 0 || op.Quantity > catalog.StackSize(op.ItemName) ||
                    op.CommandId != StableOperationId.ResourceHarvest(op.WorldSeed, resident.Record.Id, state.ActiveCommandId, gatherState.Source.Id, op.OperationSequence) ||
                    gatherState.Receipt != null && !gatherState.Receipt.Unknown &&
                    (gatherState.Receipt.CommandId != op.CommandId || gatherState.Receipt.RequestFingerprint != op.Fingerprint() || !ValidHarvestReceipt(op, gatherState.Receipt))))
                { FaultUnrecoverableAction(resident, "restore_invalid_harvest_operation"); return; }
                var task = new TaskRun { CommandId = state.ActiveCommandId, UnitKey = state.UnitKey, Kind = "gather", Target = state.TaskTarget, SiteId = state.WorksiteId };
                // Only sources with a pending harvest request hold a node reservation. A failed
                // Add means the node is already reserved, for example by a resident restored
                // earlier in this loop.
                if (gatherState.Source?.HarvestRequest != null)
                {
                    if (!reservedNodes.Add(gatherState.Source.Id)) { FaultUnrecoverableAction(resident, "restore_duplicate_resource_reservation"); return; }
                    task.ReservedNode = gatherState.Source.Id;
                }
                // The routine gets a fresh source list for the target, so it resumes from the
                // current world.
                task.Routine = GatherRoutine(resident, task, state.TaskTarget, HarvestSources(state.TaskTarget));
                resident.Task = task;
                // Gather is the one kind whose activity is restored as the raw saved action name.
                resident.Activity = currentGatherAction;
                continue;
            }
            if (produce)
            {
                if (!loadedActionStates.ContainsKey(state.ActiveCommandId)) { FaultUnrecoverableAction(resident, "restore_action_state_missing"); return; }
                // InvalidProduceRestore returns null when the record is usable and otherwise a
                // reason that is appended to the fault text; on success it also yields the recipe
                // and site the routine needs.
                string produceFault = InvalidProduceRestore(resident, state, out var recipe, out var produceSite);
                if (produceFault != null) { FaultUnrecoverableAction(resident, "restore_invalid_produce_state:" + produceFault); return; }
                var task = new TaskRun { CommandId = state.ActiveCommandId, UnitKey = state.UnitKey, Kind = "produce", Target = state.TaskTarget, SiteId = state.WorksiteId };
                task.Routine = ProduceRoutine(resident, task, recipe, produceSite);
                resident.Task = task;
                resident.Activity = state.CurrentAction == "approach_worksite" ? "walking" : "producing";
                continue;
            }
            if (wander)
            {
                var target = state.MovementTarget;
                if (!loadedActionStates.ContainsKey(state.ActiveCommandId)) { FaultUnrecoverableAction(resident, "restore_action_state_missing"); return; }
                // Wander resumes only from "wandering" or "loitering" and only with a finite saved
                // movement target.
                if ((state.CurrentAction != "wandering" && state.CurrentAction != "loitering") || !target.HasValue ||
                    double.IsNaN(target.Value.X) || double.IsInfinity(target.Value.X) || double.IsNaN(target.Value.Y) || double.IsInfinity(target.Value.Y) || double.IsNaN(target.Value.Z) || double.IsInfinity(target.Value.Z))
                { FaultUnrecoverableAction(resident, "restore_invalid_wander_state"); return; }
                var task = new TaskRun { CommandId = state.ActiveCommandId, UnitKey = state.UnitKey, Kind = "wander", Target = state.TaskTarget, MovementTarget = target };
                task.Routine = WanderRoutine(resident);
                resident.Task = task;
                resident.Activity = state.CurrentAction == "wandering" ? "walking" : "resting";
                continue;
            }
            if (sleep)
            {
                if (!loadedActionStates.ContainsKey(state.ActiveCommandId)) { FaultUnrecoverableAction(resident, "restore_action_state_missing"); return; }
                if (state.CurrentAction != "approach" && state.CurrentAction != "resting") { FaultUnrecoverableAction(resident, "restore_invalid_sleep_phase"); return; }
                // An empty worksite id means sleeping without a bed; otherwise the bed must be a
                // completed building in the resident's own settlement.
                if (state.WorksiteId != Guid.Empty && (!buildingById.TryGetValue(state.WorksiteId, out var bed) || !bed.Record.Completed || bed.Record.SettlementId != resident.Record.SettlementId)) { FaultUnrecoverableAction(resident, "restore_invalid_sleep_target"); return; }
                var task = new TaskRun { CommandId = state.ActiveCommandId, UnitKey = state.UnitKey, Kind = "sleep", Target = state.TaskTarget, SiteId = state.WorksiteId };
                task.Routine = SleepRoutine(resident);
                resident.Task = task;
                // Sleeping is set only for the "resting" phase, so a resident still approaching
                // its bed restores as walking.
                resident.Sleeping = state.CurrentAction == "resting";
                resident.Activity = resident.Sleeping ? "sleeping" : "walking";
                continue;
            }
            if (eat)
            {
                if (!loadedActionStates.ContainsKey(state.ActiveCommandId)) { FaultUnrecoverableAction(resident, "restore_action_state_missing"); return; }
                // Eating resumes only while the resident still carries a positive amount of an
                // item the catalog counts as food.
                if ((state.CurrentAction != "eating" && state.CurrentAction != "consume") || resident.Record.CarryAmount <= 0 || !catalog.IsFood(resident.Record.CarryKey)) { FaultUnrecoverableAction(resident, "restore_invalid_eat_state"); return; }
                var task = new TaskRun { CommandId = state.ActiveCommandId, UnitKey = state.UnitKey, Kind = "eat", Target = state.TaskTarget };
                task.Routine = EatRoutine(resident);
                resident.Task = task;
                resident.Activity = "eating";
                continue;
            }
            if (withdraw)
            {
                if (!loadedActionStates.ContainsKey(state.ActiveCommandId)) { FaultUnrecoverableAction(resident, "restore_action_state_missing"); return; }
                // Withdrawing requires a settlement, a positive requested amount and empty hands,
                // since the take adds to the carry.
                if (resident.Settlement == null || (state.CurrentAction != "approach_storage" && state.CurrentAction != "take") || state.TaskAmount <= 0 || resident.Record.CarryAmount > 0) { FaultUnrecoverableAction(resident, "restore_invalid_withdraw_state"); return; }
                var task = new TaskRun { CommandId = state.ActiveCommandId, UnitKey = state.UnitKey, Kind = "withdraw", Target = state.TaskTarget };
                task.Routine = WithdrawRoutine(resident, state.TaskTarget, state.TaskAmount);
                resident.Task = task;
                resident.Activity = state.CurrentAction == "take" ? "withdrawing" : "walking";
                continue;
            }
            if (deposit)
            {
                if (!loadedActionStates.ContainsKey(state.ActiveCommandId)) { FaultUnrecoverableAction(resident, "restore_action_state_missing"); return; }
                // Depositing requires something carried with a non-empty item key.
                if (resident.Settlement == null || (state.CurrentAction != "approach_storage" && state.CurrentAction != "deposit") || resident.Record.CarryAmount <= 0 || resident.Record.CarryKey.Length == 0) { FaultUnrecoverableAction(resident, "restore_invalid_deposit_state"); return; }
                var task = new TaskRun { CommandId = state.ActiveCommandId, UnitKey = state.UnitKey, Kind = "deposit", Target = state.TaskTarget };
                task.Routine = DepositRoutine(resident);
                resident.Task = task;
                resident.Activity = state.CurrentAction == "deposit" ? "storing" : "walking";
                continue;
            }
            // Only construct tasks reach this point. If the worksite was completed while the task
            // was pending, the command is closed as Completed instead of resumed, and Dirty marks
            // the change for saving.
            if (buildingById.TryGetValue(state.WorksiteId, out var site) && site.Record.Completed)
            {
                SetTerminalState(resident, state.ActiveCommandId, state.UnitKey, "construct", state.TaskTarget, CommandStatus.Completed, "");
                Dirty = true;
                continue;
            }
            // The worksite must still exist, have a blueprint and belong to the resident's current
            // settlement.
            if (resident.Settlement == null || !buildingById.TryGetValue(state.WorksiteId, out var targetSite) || targetSite.Blueprint == null || targetSite.Record.SettlementId != resident.Settlement.Record.Id)
            {
                FaultUnrecoverableAction(resident, "restore_invalid_worksite");
                return;
            }
            string action = state.CurrentAction;
            if (action != "to_storage" && action != "to_worksite" && action != "delivering")
            {
                FaultUnrecoverableAction(resident, "restore_invalid_action");
                return;
            }
            var reservedTask = new TaskRun { CommandId = state.ActiveCommandId, UnitKey = state.UnitKey, Kind = "construct", Target = state.TaskTarget, SiteId = state.WorksiteId };
            reservedTask.Routine = ConstructRoutine(resident, reservedTask, targetSite);
            resident.Task = reservedTask;
            // With an active reservation, the reserved amount is reset to what the resident
            // actually carries, clamped at 0; carrying 3 gives 3 and carrying 0 gives 0.
            if (state.ReservationId != Guid.Empty) state.ReservationAmount = Math.Max(0, resident.Record.CarryAmount);
            resident.Activity = action == "delivering" ? "building" : "walking";
        }
        // Conversations are restored only after every resident's task has been rebuilt without a
        // fault.
        RestoreConversations();
    }

    /// <summary>
    /// Records the failure without touching the resident or its action, and callers return
    /// immediately afterwards. The reason is suffixed with resident and command ids in hyphenated
    /// "D" format, which keeps the message comparable across runs.
    /// </summary>
    private void FaultUnrecoverableAction(Resident resident, string reason)
    {
        var state = resident.Record.SimulationState;
        PersistenceFaulted = true;
        PersistenceFaultReason = $"{reason} resident={resident.Record.Id:D} command={state.ActiveCommandId:D}";
        Diagnostics?.Invoke("[GOAP] unrecoverable persisted action; authority paused without changing the action state: " + PersistenceFaultReason);
    }

    /// <summary>
    /// Works per settlement. It counts occupants of completed houses, clears homes that are not
    /// such houses and consolidates couples. It then places homeless residents in id order, each
    /// into a partner's house with room or else the least occupied house with room. Once no house
    /// has room the loop stops, and the remaining residents stay homeless.
    /// </summary>
    private void AssignHomes()
    {
        homesDirty = false;
        foreach (var settlement in settlements)
        {
        var houses = settlement.Buildings.Where(b => b.Record.Completed && IsHouse(b.Def)).ToList();
        var occupancy = houses.ToDictionary(h => h.Record.Id, h => settlement.Residents.Count(r => r.Record.HomeId == h.Record.Id));
        // After this clearing, every non-empty HomeId in the settlement is a key of occupancy,
        // which ConsolidateCouples relies on when it indexes the dictionary directly.
        foreach (var resident in settlement.Residents.Where(r => r.Record.HomeId == Guid.Empty || !occupancy.ContainsKey(r.Record.HomeId)))
            resident.Record.HomeId = Guid.Empty;
        ConsolidateCouples(settlement, occupancy);
        foreach (var resident in settlement.Residents.Where(r => r.Record.HomeId == Guid.Empty).OrderBy(r => r.Record.Id))
        {
            // The partner may be found in any settlement, but the occupancy lookup only succeeds
            // for houses in this one.
            if (residentById.TryGetValue(resident.Record.PartnerId, out var partner)
                && partner.Record.HomeId != Guid.Empty
                && occupancy.TryGetValue(partner.Record.HomeId, out var count)
                && count < Capacity(partner.Record.HomeId, houses))
            {
                resident.Record.HomeId = partner.Record.HomeId;
                occupancy[partner.Record.HomeId]++;
                continue;
            }
            // Ties on occupancy keep the building order because OrderBy is stable. With houses at
            // 1/4 and 3/4, the first is chosen; if every house is full, null ends the assignment.
            var home = houses.Where(h => occupancy[h.Record.Id] < Capacity(h))
                .OrderBy(h => occupancy[h.Record.Id])
                .FirstOrDefault();
            if (home == null) break;
            resident.Record.HomeId = home.Record.Id;
            occupancy[home.Record.Id]++;
        }
        }
    }

    /// <summary>
    /// For each resident whose partner lives in a different house of the same settlement, the
    /// resident moves into the partner's house if it has room, or else the partner moves into the
    /// resident's. When both are full, an occupant of the partner's house whose own partner does
    /// not live there swaps into the resident's house. The swap leaves both counts unchanged, which
    /// is why no occupancy update follows it.
    /// </summary>
    private void ConsolidateCouples(Settlement s, Dictionary<Guid, int> occupancy)
    {
        foreach (var resident in s.Residents)
        {
            if (resident.Record.HomeId == Guid.Empty
                || !residentById.TryGetValue(resident.Record.PartnerId, out var partner)
                || !ReferenceEquals(partner.Settlement, s)
                || partner.Record.HomeId == Guid.Empty
                || partner.Record.HomeId == resident.Record.HomeId) continue;
            var mine = resident.Record.HomeId;
            var theirs = partner.Record.HomeId;
            var houses = s.Buildings.Where(b => b.Record.Completed && IsHouse(b.Def)).ToList();
            if (occupancy[theirs] < Capacity(theirs, houses))
            {
                occupancy[mine]--;
                occupancy[theirs]++;
                resident.Record.HomeId = theirs;
            }
            else if (occupancy[mine] < Capacity(mine, houses))
            {
                occupancy[theirs]--;
                occupancy[mine]++;
                partner.Record.HomeId = mine;
            }
            else
            {
                var extra = s.Residents.FirstOrDefault(x => !ReferenceEquals(x, partner) && x.Record.HomeId == theirs
                    && (!residentById.TryGetValue(x.Record.PartnerId, out var extraPartner) || extraPartner.Record.HomeId != theirs));
                // With no such occupant, the couple stays split and Dirty is not set for this
                // pair.
                if (extra == null) continue;
                extra.Record.HomeId = mine;
                resident.Record.HomeId = theirs;
            }
            Dirty = true;
        }
    }

    /// <summary>
    /// A house definition without a positive capacity falls back to the configured default.
    /// </summary>
    private int Capacity(Building house) => house.Def.HousingCapacity > 0 ? house.Def.HousingCapacity : options.HouseCapacity;
    /// <summary>
    /// An id that is not among the given houses also gets the configured default capacity.
    /// </summary>
    private int Capacity(Guid houseId, List<Building> houses) => houses.FirstOrDefault(h => h.Record.Id == houseId) is Building house ? Capacity(house) : options.HouseCapacity;
    private static bool IsHouse(WorksiteDef def) => SocietyDef.IsHouse(def);

    public IEnumerable<(Guid Id, int Residents)> SettlementLoad() =>
        settlements.Select(s => (s.Record.Id, s.Residents.Count));

    public IEnumerable<Guid> ResidentIds(Guid settlementId) =>
        settlementById.TryGetValue(settlementId, out var s) ? s.Residents.Select(r => r.Record.Id) : Enumerable.Empty<Guid>();

    public IEnumerable<Guid> AllResidentIds() => residentById.Keys;

    public IEnumerable<Guid> IndependentIds() => independents.Select(r => r.Record.Id);

    public bool HasResident(Guid id) => residentById.ContainsKey(id);

    /// <summary>
    /// Returns false for an unknown id. The target is projected onto the surface before the current
    /// action is interrupted. The simulation tier is refreshed because the position changed, and
    /// activity and goal are cleared so the agent replans from the new spot.
    /// </summary>
    public bool TeleportResident(Guid id, Vec3 position)
    {
        if (!residentById.TryGetValue(id, out var resident)) return false;
        var projected = adapter.ProjectToSurface(position);
        Interrupt(resident, "admin_teleport");
        resident.Record.Position = projected;
        RefreshSimulationTier(resident);
        resident.Activity = "idle";
        resident.Goal = "";
        Dirty = true;
        return true;
    }

    public Guid SettlementOf(Guid residentId) =>
        residentById.TryGetValue(residentId, out var r) ? r.Record.SettlementId : Guid.Empty;

    public FactsMessage BuildFacts(UnitScope scope, long sequence)
    {
        // Territories are refreshed first so the settlement facts reflect current player sites.
        RefreshPlayerSiteTerritories();
        return BuildFacts(scope, sequence, null, null);
    }

    /// <summary>
    /// Territories and market facts are computed once for the whole batch, and market facts are
    /// skipped entirely for an empty list. Sequence numbers run consecutively, so 3 scopes starting
    /// at 10 get 10, 11 and 12.
    /// </summary>
    public IReadOnlyList<FactsMessage> BuildFactsBatch(IReadOnlyList<UnitScope> scopes, long firstSequence)
    {
        if (scopes is null) throw new ArgumentNullException(nameof(scopes));
        RefreshPlayerSiteTerritories();
        // Settlement facts are cached by id, so scopes that share a settlement receive the same
        // SettlementFact object.
        var settlementFacts = new Dictionary<Guid, SettlementFact>();
        var marketTemplate = new FactsMessage();
        if (scopes.Count > 0) AddMarketFacts(marketTemplate);
        var result = new List<FactsMessage>(scopes.Count);
        for (int i = 0; i < scopes.Count; i++)
            result.Add(BuildFacts(scopes[i], firstSequence + i, settlementFacts, marketTemplate.Markets));
        return result;
    }

    /// <summary>
    /// With null caches, every settlement and market fact is built fresh for this message. Unknown
    /// actor ids are skipped. A settlement is included when the scope covers all settlements, lists
    /// it, or has a listed actor living in it.
    /// </summary>
    private FactsMessage BuildFacts(UnitScope scope, long sequence,
        Dictionary<Guid, SettlementFact> settlementFacts, IReadOnlyList<MarketFact> marketFacts)
    {
        var facts = new FactsMessage
        {
            UnitKey = scope.Key,
            Role = scope.Role,
            Epoch = scope.Epoch,
            Sequence = sequence,
            ElapsedHours = Hours,
            TimeScale = TimeScale,
            MaxSettlements = options.MaxSettlements,
            MaxPioneerSettlements = options.MaxPioneerSettlements,
            PopulationCap = options.PopulationCap,
            ResidentsPerExtraWorker = options.ResidentsPerExtraWorker,
            HouseCapacity = options.HouseCapacity
        };
        var actorSettlements = new HashSet<Guid>(scope.SettlementIds);
        foreach (var actorId in scope.ActorIds)
        {
            if (!residentById.TryGetValue(actorId, out var resident)) continue;
            facts.Actors.Add(ActorFact(resident));
            if (resident.Settlement != null) actorSettlements.Add(resident.Settlement.Record.Id);
        }
        foreach (var settlement in settlements)
        {
            if (!scope.AllSettlements && !actorSettlements.Contains(settlement.Record.Id)) continue;
            if (settlementFacts is null) facts.Settlements.Add(SettlementFact(settlement));
            else
            {
                if (!settlementFacts.TryGetValue(settlement.Record.Id, out var fact))
                    settlementFacts[settlement.Record.Id] = fact = SettlementFact(settlement);
                facts.Settlements.Add(fact);
            }
        }
        if (marketFacts is null) AddMarketFacts(facts);
        else facts.Markets.AddRange(marketFacts);
        return facts;
    }

    /// <summary>
    /// ActiveCommand falls back from the resident's own task to the first social approach's task
    /// and then to Guid.Empty. IsAdolescent marks a child who can already work. Traveling and
    /// TravelLeader hold only while a travel record exists and the resident has no settlement, and
    /// TravelLeader also needs the record's Leader flag.
    /// </summary>
    private ActorFact ActorFact(Resident r) => new ActorFact
    {
        Id = r.Record.Id,
        StateVersion = r.Record.SimulationState.StateVersion,
        SettlementId = r.Record.SettlementId,
        Name = r.Record.Name,
        Gender = r.Record.Gender,
        JobId = r.Record.JobId,
        Position = r.Record.Position,
        Hunger = r.Record.Hunger,
        Energy = r.Record.Energy,
        Social = r.Record.Social,
        CarryKey = r.Record.CarryKey,
        CarryAmount = r.Record.CarryAmount,
        Activity = r.Activity,
        ActiveCommand = r.Task?.CommandId ?? r.SocialApproaches.FirstOrDefault()?.Task?.CommandId ?? Guid.Empty,
        LastCommand = r.LastCommand,
        LastStatus = r.LastStatus,
        LastReason = r.LastReason,
        HomeId = r.Record.HomeId,
        PartnerId = r.Record.PartnerId,
        AgeDays = (float)AgeDays(r),
        IsChild = IsChild(r),
        IsAdolescent = IsChild(r) && CanWork(r),
        LocalHour = adapter.LocalHour(r.Record.Position),
        Coins = r.Record.Coins,
        Traveling = r.Record.Travel != null && r.Settlement == null,
        TravelLeader = r.Record.Travel is { Leader: true } && r.Settlement == null
    };
}
}
