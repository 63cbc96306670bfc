using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using forever.Goap.Protocol;

namespace forever.Goap.Agents;

public sealed partial class AgentWorld
{
    /// <summary>A world site search that has not answered after this long fails the command.</summary>
    private const long WorldSearchTimeoutMs = 8000;

    /// <summary>Simulation hours, taken from the adapter's clock on every tick.</summary>
    public double Hours { get; private set; }
    /// <summary>Unsaved changes; the host clears it when it saves.</summary>
    public bool Dirty { get; set; }
    public double LastTickSimSeconds { get; private set; }
    public long ProducedUnits { get; private set; }
    /// <summary>Latched by a failed checkpoint or an unrecoverable persisted action; the world stops ticking.</summary>
    public bool PersistenceFaulted { get; private set; }
    public bool PersistenceCheckpointPending => pendingCheckpointToken != 0;
    public long PendingCheckpointToken => pendingCheckpointToken;
    public Guid PendingCheckpointResidentId => pendingCheckpointResidentId;
    public bool InitialCommandCheckpointPending => initialCommandCheckpointPending;
    public long LastResolvedCheckpointToken { get; private set; }
    public PersistenceCheckpointStatus LastResolvedCheckpointStatus { get; private set; }
    /// <summary>Makes a snapshot durable under a token; Pending is asked again with the same token.
    /// Without it, every transition counts as durable at once.</summary>
    public Func<long, AgentWorldSnapshot, PersistenceCheckpointStatus>? PersistenceCheckpoint { get; set; }
    /// <summary>Results decided after Execute returned: finished tasks and world commands.</summary>
    public event Action<ResultMessage>? ResultReady;
    /// <summary>Stage profiling; null turns it off.</summary>
    public SimulationPerformance? Performance { get; set; }
    /// <summary>Where receipts go once they left the snapshot; replays of them are answered from it.</summary>
    public IWorldCommandReceiptArchive? ReceiptArchive { get; set; }
    public AgentCatalog Catalog => catalog;
    public int SettlementCount => settlements.Count;
    public int ResidentCount => residentById.Count;

    /// <summary>What the pending checkpoint waits on, for diagnostics.</summary>
    public string PendingCheckpointResumeState =>
        pendingCheckpointToken == 0 ? "none"
        : pendingCheckpointBatch ? $"batch:{checkpointBatchOwners.Count}"
        : residentById.TryGetValue(pendingCheckpointResidentId, out var owner)
            ? $"{owner.Task?.Kind ?? "no_task"}:{owner.Record.SimulationState.CurrentAction}"
            : pendingCheckpointToken == worldCheckpointToken ? "world_command" : "world";

    public PopulationMetrics GetPopulationMetrics()
    {
        var metrics = new PopulationMetrics();
        foreach (var resident in residentById.Values)
        {
            var state = resident.Record.SimulationState;
            switch (state.SimulationTier)
            {
                case ResidentSimulationTier.Full: metrics.Full++; break;
                case ResidentSimulationTier.Reduced: metrics.Reduced++; break;
                default: metrics.Abstract++; break;
            }
            if (state.WorkCreditSeconds <= 0) continue;
            metrics.WorkingResidents++;
            metrics.OutstandingWorkSeconds += state.WorkCreditSeconds;
            metrics.MaxOutstandingWorkSeconds = Math.Max(metrics.MaxOutstandingWorkSeconds, state.WorkCreditSeconds);
        }
        return metrics;
    }

    // ── World commands: site searches run through the adapter; their outcome is released
    //    only once a checkpoint holding it is durable. ──────────────────────────────────

    /// <summary>Starts the site search of a found_settlement or place_building intent.</summary>
    private string BeginWorldPlacement(IntentMessage intent)
    {
        if (pendingWorldActions.ContainsKey(intent.CommandId)) return "command_in_progress";
        if (intent.Kind == IntentKinds.FoundSettlement)
        {
            if (CityKind(intent.Target) == null) return "unknown_city_kind";
            int founding = pendingWorldActions.Keys.Count(id => worldCommandReceipts.TryGetValue(id, out var r) && r.Kind == IntentKinds.FoundSettlement);
            if (CapitalCount() + founding >= options.MaxSettlements) return "max_settlements";
        }
        else
        {
            if (!settlementById.TryGetValue(intent.ActorId, out var s)) return "unknown_settlement";
            if (!catalog.Worksites.ContainsKey(intent.Target) || !catalog.Blueprints.ContainsKey(intent.Target)) return "unknown_blueprint";
            if (s.PlacementPending) return "placement_pending";
        }
        var action = new PendingWorldAction { CommandId = intent.CommandId, EntityId = Guid.NewGuid() };
        pendingWorldActions.Add(action.CommandId, action);
        StartWorldSearch(action, intent.Kind, intent.ActorId, intent.Target);
        return "accepted";
    }

    private CityKindDef? CityKind(string worksiteId) =>
        catalog.CityKinds.FirstOrDefault(k => string.Equals(k.WorksiteId, worksiteId, StringComparison.OrdinalIgnoreCase));

    private void StartWorldSearch(PendingWorldAction action, string kind, Guid actorId, string target)
    {
        worldSearchDeadlines[action.CommandId] = realClock.ElapsedMilliseconds + WorldSearchTimeoutMs;
        Settlement? owner = null;
        Action<Vec3?> found = Marshal<Vec3?>(site =>
        {
            // A load or a timeout may have replaced or ended the action meanwhile.
            if (!pendingWorldActions.TryGetValue(action.CommandId, out var current) || !ReferenceEquals(current, action)
                || action.Phase != "search") return;
            worldSearchDeadlines.Remove(action.CommandId);
            if (owner != null) owner.PlacementPending = false;
            action.Phase = "site";
            action.Site = site.HasValue ? adapter.ProjectToSurface(site.Value) : null;
            Dirty = true;
            if (worldContinuationPosted) return;
            // Applied in this same inbox drain rather than on the next tick.
            worldContinuationPosted = true;
            Post(() => { worldContinuationPosted = false; SchedulerAdvanceWorldCommands(); });
        });
        if (kind == IntentKinds.FoundSettlement)
        {
            adapter.FindSettlementSite(settlements.Select(s => s.Record.Center).ToList(), options.SettlementSpacing, found);
            return;
        }
        if (!settlementById.TryGetValue(actorId, out owner) || !catalog.Worksites.TryGetValue(target, out var def))
        {
            found(null);
            return;
        }
        owner.PlacementPending = true;
        var occupied = buildingById.Values.Select(b => (b.Record.Position, b.Radius + 2.0)).ToList();
        adapter.FindBuildingSite(owner.Record.Center, FootprintRadius(def),
            Math.Max(options.SettlementRadius, options.SettlementSpacing * .5), occupied, found);
    }

    /// <summary>Restarts searches a load left without a running search, applies answered ones,
    /// fails timed-out ones and releases outcomes that became durable.</summary>
    private void AdvanceWorldCommands()
    {
        if (PersistenceFaulted) return;
        foreach (var action in pendingWorldActions.Values.ToList())
        {
            if (!worldCommandReceipts.TryGetValue(action.CommandId, out var receipt))
            {
                // Nothing can report an action whose command left no receipt.
                pendingWorldActions.Remove(action.CommandId);
                worldSearchDeadlines.Remove(action.CommandId);
                continue;
            }
            if (action.Phase == "site")
            {
                string outcome = ApplyWorldPlacement(action, receipt);
                FinishWorldAction(action, receipt, outcome == "completed" ? CommandStatus.Completed : CommandStatus.Failed,
                    outcome == "completed" ? "" : outcome);
            }
            else if (!worldSearchDeadlines.TryGetValue(action.CommandId, out var deadline))
                StartWorldSearch(action, receipt.Kind, receipt.ActorId, receipt.Target);
            else if (realClock.ElapsedMilliseconds > deadline)
            {
                if (settlementById.TryGetValue(receipt.ActorId, out var owner)) owner.PlacementPending = false;
                FinishWorldAction(action, receipt, CommandStatus.Failed, "site_search_timeout");
            }
        }
        ReleaseDurableWorldResults();
    }

    /// <summary>"completed", or the reason the found site can no longer be used.</summary>
    private string ApplyWorldPlacement(PendingWorldAction action, WorldCommandReceipt receipt)
    {
        if (!action.Site.HasValue) return "no_site";
        Vec3 site = action.Site.Value;
        if (receipt.Kind == IntentKinds.FoundSettlement)
        {
            var kind = CityKind(receipt.Target);
            if (kind == null) return "unknown_city_kind";
            if (CapitalCount() >= options.MaxSettlements) return "max_settlements";
            // Another settlement may have been founded near the site while the search ran.
            if (settlements.Any(s => Vec3.Distance(s.Record.Center, site) < options.SettlementSpacing - 0.5)) return "site_taken";
            CreateSettlement(kind, site);
            return "completed";
        }
        if (!settlementById.TryGetValue(receipt.ActorId, out var settlement)) return "unknown_settlement";
        if (!catalog.Worksites.TryGetValue(receipt.Target, out var def) || !catalog.Blueprints.ContainsKey(def.Id)) return "unknown_blueprint";
        double radius = FootprintRadius(def);
        if (buildingById.Values.Any(b => Vec3.Distance(b.Record.Position, site) < b.Radius + radius + OverlapClearanceMetres)) return "site_taken";
        var building = AddBuilding(settlement, new BuildingRecord
        {
            Id = action.EntityId, SettlementId = settlement.Record.Id, WorksiteId = def.Id, Position = site, Yaw = action.Yaw
        });
        adapter.ClearFootprint(building.Record.Position, building.Radius + 1.0);
        return "completed";
    }

    private void FinishWorldAction(PendingWorldAction action, WorldCommandReceipt receipt, CommandStatus status, string reason)
    {
        pendingWorldActions.Remove(action.CommandId);
        worldSearchDeadlines.Remove(action.CommandId);
        receipt.Status = status;
        receipt.Reason = reason;
        worldReceiptsAwaitingDurability.Add(action.CommandId);
        Dirty = true;
    }

    /// <summary>
    /// Reports finished world commands once a checkpoint captured after their outcome is durable.
    /// A checkpoint another owner opened earlier does not hold the outcome, so it is waited out.
    /// </summary>
    private void ReleaseDurableWorldResults()
    {
        if (worldReceiptsAwaitingDurability.Count == 0) return;
        if (PersistenceCheckpoint != null)
        {
            if (worldCheckpointToken != 0 && pendingCheckpointToken != worldCheckpointToken)
                worldCheckpointToken = 0;   // resolved by another owner's poll; a failure would have faulted the world
            else
            {
                if (worldCheckpointToken == 0 && pendingCheckpointToken != 0) return;
                var status = CheckpointSnapshot();
                if (status == PersistenceCheckpointStatus.Pending)
                {
                    // Like an accepted command's checkpoint, it resolves before residents run on.
                    worldCheckpointToken = pendingCheckpointToken;
                    initialCommandCheckpointPending = true;
                    return;
                }
                worldCheckpointToken = 0;
                if (status != PersistenceCheckpointStatus.Durable) return;
            }
        }
        foreach (var id in worldReceiptsAwaitingDurability.ToList())
        {
            worldReceiptsAwaitingDurability.Remove(id);
            if (worldCommandReceipts.TryGetValue(id, out var receipt))
                Complete(id, receipt.ActorId, receipt.UnitKey, receipt.Status, receipt.Reason, receipt.Kind, receipt.Target);
        }
    }

    /// <summary>Rebuilds receipts, pending world commands and migration arrivals from a snapshot.</summary>
    private void LoadWorldCommands(AgentWorldSnapshot snapshot)
    {
        var receipts = new Dictionary<Guid, WorldCommandReceipt>();
        foreach (var receipt in snapshot.CommandReceipts)
            if (receipt.CommandId == Guid.Empty || !receipts.TryAdd(receipt.CommandId, receipt.Copy()))
                throw new InvalidOperationException("The persisted command receipts contain an empty or duplicate command ID.");
        var actions = new Dictionary<Guid, PendingWorldAction>();
        foreach (var action in snapshot.PendingWorldActions)
            if (!receipts.ContainsKey(action.CommandId) || !actions.TryAdd(action.CommandId, action.Copy()))
                throw new InvalidOperationException("A persisted world action has no receipt or a duplicate command ID.");
        worldCommandReceipts = receipts;
        pendingWorldActions.Clear();
        foreach (var action in actions.Values) pendingWorldActions.Add(action.CommandId, action);
        // Searches and checkpoints of the replaced world do not carry over; searches restart.
        worldSearchDeadlines.Clear();
        worldReceiptsAwaitingDurability.Clear();
        archivedReplays.Clear();
        archivedReceiptVersion = long.MinValue;
        worldCheckpointToken = 0;
        arrivals.Clear();
        foreach (var arrival in snapshot.MigrationArrivals) arrivals[arrival.SettlementId] = new List<double>(arrival.Hours);
    }

    /// <summary>Keeps the result of a settlement or world command so a replay of its id returns it.</summary>
    private void RecordWorldCommand(IntentMessage intent, ResultMessage result)
    {
        if (intent.CommandId != Guid.Empty) worldCommandReceipts.TryAdd(intent.CommandId, NewCommandReceipt(intent, result));
    }

    private WorldCommandReceipt NewCommandReceipt(IntentMessage intent, ResultMessage result) => new WorldCommandReceipt
    {
        CommandId = intent.CommandId, ActorId = intent.ActorId, UnitKey = intent.UnitKey, Kind = intent.Kind,
        Target = intent.Target, Amount = ReceiptAmount(intent), Status = result.Status, Reason = result.Reason
    };

    /// <summary>The amount a receipt keeps: the task amount for resident kinds (at least 1 for
    /// withdraw and trade, else none), the intent's own for the others.</summary>
    private static int ReceiptAmount(IntentMessage intent) =>
        !IntentKinds.IsResidentKind(intent.Kind) ? intent.Amount
        : intent.Kind == IntentKinds.Withdraw || intent.Kind == IntentKinds.Trade ? Math.Max(1, intent.Amount) : 0;

    private bool TryReplayWorldCommand(IntentMessage intent, out ResultMessage result)
    {
        result = null!;
        if (intent.CommandId == Guid.Empty || !worldCommandReceipts.TryGetValue(intent.CommandId, out var receipt)) return false;
        result = Replay(intent, receipt);
        // An outcome that is not durable yet is still reported as accepted.
        if (result.Status != CommandStatus.Rejected && worldReceiptsAwaitingDurability.Contains(intent.CommandId))
        {
            result.Status = CommandStatus.Accepted;
            result.Reason = "";
        }
        return true;
    }

    /// <summary>The stored outcome for the same command; another command under that id is refused.</summary>
    private static ResultMessage Replay(IntentMessage intent, WorldCommandReceipt receipt)
    {
        bool same = receipt.Kind == intent.Kind && receipt.Target == intent.Target && receipt.UnitKey == intent.UnitKey
            && receipt.ActorId == intent.ActorId && receipt.Amount == ReceiptAmount(intent);
        return new ResultMessage
        {
            CommandId = intent.CommandId, ActorId = intent.ActorId, UnitKey = intent.UnitKey,
            Status = same ? receipt.Status : CommandStatus.Rejected, Reason = same ? receipt.Reason : "command_id_conflict"
        };
    }

    /// <summary>
    /// A command whose receipt was archived is answered from the archive. A receipt the archive
    /// has to fetch first is reported through ResultReady; the intent is acknowledged meanwhile.
    /// </summary>
    private bool TryReplayArchivedCommand(IntentMessage intent, out ResultMessage result)
    {
        result = null!;
        var archive = ReceiptArchive;
        if (intent.CommandId == Guid.Empty || archive == null || !archive.IsAvailable || !archive.Contains(intent.CommandId)) return false;
        result = new ResultMessage { CommandId = intent.CommandId, ActorId = intent.ActorId, UnitKey = intent.UnitKey, Status = CommandStatus.Accepted };
        if (archivedReplays.TryGetValue(intent.CommandId, out var waiting))
        {
            waiting.Add(intent);
            return true;
        }
        if (archivedReplays.Count >= MaxArchivedReplays)
        {
            result.Status = CommandStatus.Rejected;
            result.Reason = "receipt_archive_busy";
            return true;
        }
        var load = archive.LoadAsync(intent.CommandId, CancellationToken.None);
        if (load.IsCompletedSuccessfully)
        {
            result = Replay(intent, load.Result);
            return true;
        }
        archivedReplays[intent.CommandId] = new List<IntentMessage> { intent };
        load.ContinueWith(done => Post(() =>
        {
            if (!archivedReplays.Remove(intent.CommandId, out var intents)) return;
            foreach (var replayed in intents)
                ResultReady?.Invoke(done.IsCompletedSuccessfully ? Replay(replayed, done.Result) : new ResultMessage
                {
                    CommandId = replayed.CommandId, ActorId = replayed.ActorId, UnitKey = replayed.UnitKey,
                    Status = CommandStatus.Failed, Reason = "receipt_archive_unavailable"
                });
        }), TaskScheduler.Default);
        return true;
    }

    /// <summary>Drops terminal receipts the archive holds durably, so snapshots stay small. Runs
    /// again only after the archive confirmed something new.</summary>
    private void ArchiveConfirmedCommandReceipts()
    {
        var archive = ReceiptArchive;
        if (archive == null || !archive.IsAvailable) return;
        long version = archive.ConfirmationVersion;
        if (version == archivedReceiptVersion) return;
        archivedReceiptVersion = version;
        foreach (var receipt in worldCommandReceipts.Values.ToList())
        {
            if (receipt.Status == CommandStatus.Accepted || worldReceiptsAwaitingDurability.Contains(receipt.CommandId)
                || !archive.IsConfirmedTerminal(receipt)) continue;
            worldCommandReceipts.Remove(receipt.CommandId);
            checkpointReceipts.Remove(receipt.CommandId);
        }
    }

    // ── Scheduler helpers ─────────────────────────────────────────────────────

    /// <summary>Queues a resident's resync for the end of the drain, once.</summary>
    private void SchedulerDefer(Guid residentId)
    {
        if (residentSchedulerDeferredSet.Add(residentId)) residentSchedulerDeferred.Add(residentId);
    }

    /// <summary>Republishes every resident deferred during the drain.</summary>
    private void SchedulerFlushDeferred()
    {
        residentSchedulerFlushing.Clear();
        residentSchedulerFlushing.AddRange(residentSchedulerDeferred);
        residentSchedulerDeferred.Clear();
        residentSchedulerDeferredSet.Clear();
        foreach (var id in residentSchedulerFlushing) SchedulerResync(id);
        residentSchedulerFlushing.Clear();
    }

    /// <summary>Events are routed by settlement; residents outside any settlement share one region.</summary>
    private static string SchedulerRegion(Resident resident) =>
        resident.Settlement?.Record.Id.ToString("N") ?? "independent";

    private static bool SchedulerTryParseResidentId(string eventId, out Guid residentId)
    {
        residentId = Guid.Empty;
        return eventId != null && eventId.StartsWith(ResidentEventPrefix, StringComparison.Ordinal)
            && Guid.TryParseExact(eventId.Substring(ResidentEventPrefix.Length), "N", out residentId);
    }

    // ── Restores, crafting and emigrant choice ────────────────────────────────

    /// <summary>Null when a saved produce action can resume; otherwise what is wrong with it.</summary>
    private string? InvalidProduceRestore(Resident r, ResidentSimulationState state, out RecipeDef recipe, out Building site)
    {
        recipe = catalog.Recipes.FirstOrDefault(x => x.Id == state.TaskTarget && x.IsConsume)!;
        buildingById.TryGetValue(state.WorksiteId, out site!);
        var produce = state.Produce;
        if (produce == null) return "missing_state";
        if (r.Settlement == null || produce.SettlementId != r.Settlement.Record.Id) return "settlement";
        if (recipe == null || produce.RecipeId != recipe.Id) return "recipe";
        if (site == null || !site.Record.Completed || site.Record.SettlementId != r.Settlement.Record.Id) return "worksite";
        if (produce.CompletedCycles < 0) return "cycles";
        // Inputs are taken when "producing" begins and given back or output before it ends.
        return state.CurrentAction switch
        {
            "approach_worksite" or "produce_ready" => produce.CycleInputsConsumed ? "cycle" : null,
            "producing" => produce.CycleInputsConsumed ? null : "cycle",
            _ => "phase"
        };
    }

    /// <summary>Fills a player's craft plan for a number of cycles of a recipe at a site.</summary>
    private bool Fill(PlayerCraftPlan plan, RecipeDef recipe, int cycles, ProductionEffect effect, out string error)
    {
        error = "";
        if (cycles < 1 || cycles > MaxPlayerCraftCycles)
        {
            error = "invalid_amount";
            return false;
        }
        plan.RecipeId = recipe.Id;
        plan.Cycles = cycles;
        plan.Give = Sum(recipe.Inputs, cycles);
        plan.Take = recipe.Outputs.ToDictionary(o => o, _ => Math.Max(1, recipe.OutputAmount) * cycles, StringComparer.OrdinalIgnoreCase);
        plan.Tools = PlayerToolKeys(recipe, out var toolOptions);
        plan.ToolOptions = toolOptions;
        plan.Seconds = CycleSeconds(recipe, effect) * cycles;
        return true;
    }

    /// <summary>An adult settled in a town and not on a journey.</summary>
    private bool ClockLocalCore(Resident r) => !IsChild(r) && r.Settlement != null && r.Record.Travel == null;

    /// <summary>The only holder of its job in its settlement: moving it would empty the role.</summary>
    private static bool InProtectedCivicService(Resident r) =>
        r.Record.JobId.Length > 0 && r.Settlement != null
        && r.Settlement.Residents.Count(o => string.Equals(o.Record.JobId, r.Record.JobId, StringComparison.OrdinalIgnoreCase)) == 1;

    /// <summary>Can move without breaking work in progress: idle, or only producing (which a move
    /// interrupts), outside any conversation.</summary>
    private bool MigrationDecisionIsSafe(Resident r) =>
        ClockLocalCore(r) && !InProtectedCivicService(r) && (r.Task == null || r.Task.Kind == "produce")
        && r.Conversation == null && r.SocialApproaches.Count == 0;

    /// <summary>How many of the town's residents share the resident's job; a jobless one counts 0.</summary>
    private static double Skill(Resident r, Dictionary<string, int> roles) =>
        roles.TryGetValue(r.Record.JobId, out int holders) ? holders : 0;
}
