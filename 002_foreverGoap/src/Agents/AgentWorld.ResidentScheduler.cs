using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using forever.Goap;
using forever.Goap.Planning;

namespace forever.Goap.Agents;

public sealed partial class AgentWorld
{
    /// <summary>Reconfigures resident scheduling. Switching to the queue rebuilds it from the
    /// resident set; switching to the sweep drops the queue.</summary>
    public void ConfigureResidentScheduler(ResidentSchedulerOptions options)
    {
        // Null options are rejected before any state changes.
        if (options == null) throw new ArgumentNullException(nameof(options));
        // Scheduler ownership mutates the same cursor/cache graph dispatch drains: a hook that
        // reconfigures mid-drain could rebuild beneath it and let acknowledgements publish cursors
        // from the old ownership epoch. Reject explicitly rather than ordering it silently.
        if (residentSchedulerDraining)
            throw new InvalidOperationException("Cannot reconfigure the scheduler while it is dispatching.");
        // A pending checkpoint and its acknowledgements still reference the current mode:
        // reconfiguring now could leave them under an ownership the resumed loop will not keep.
        if (PersistenceCheckpointPending || collectingCheckpointBatch || checkpointAcknowledgements.Count != 0)
            throw new InvalidOperationException("Cannot reconfigure scheduler ownership across an unresolved action checkpoint.");
        // The clone is validated and kept, so later edits to the caller's object do not reach the
        // scheduler.
        var normalized = options.Clone();
        normalized.Validate();
        // Checked before any assignment, so a rejected configuration leaves the current options
        // and queue in place.
        if (normalized.Mode == ResidentSchedulingMode.Queue && residentById.Count > normalized.Capacity)
            throw new InvalidOperationException($"Resident scheduler capacity {normalized.Capacity} is below the {residentById.Count} loaded residents.");

        residentSchedulerOptions = normalized;
        residentSchedulerFaulted = false;
        if (normalized.Mode == ResidentSchedulingMode.Queue)
        {
            // The rebuild continues from the old queue's last revision and clock, so revisions
            // stay monotonic across a reconfiguration.
            SchedulerRebuild(residentQueue?.LastRevision ?? 0L,
                             residentQueue?.SimulationTimeHours ?? Math.Max(0d, Hours));
        }
        else
        {
            residentQueue = null;   // stopped, not lost: a sweep fallback never drives a queue
        }
    }

    internal void SchedulerBeginLoad()
    {
        if (residentSchedulerDraining)
            throw new InvalidOperationException("Cannot load while the scheduler is dispatching.");
        SchedulerResetCaches();
        residentQueue = null;   // faulted until import or a complete queue rebuild says otherwise
        // Only queue mode is faulted, until an import or rebuild installs a queue.
        residentSchedulerFaulted = residentSchedulerOptions.Mode == ResidentSchedulingMode.Queue;
    }

    private void SchedulerResetCaches()
    {
        residentSchedulerSettlementVersions.Clear();
        // The slot and settlement versions were just cleared, so the global version is bumped past
        // every value handed out before. Otherwise a later FactsChangeVersion could fall back to
        // an already-sent number.
        residentSchedulerGlobalChangeVersion = ++residentSchedulerChangeVersion;
        // NaN makes the next tick treat any recorded conflict time as new and bump the global
        // version.
        residentSchedulerSeenConflictHours = double.NaN;
        residentSchedulerJuvenileDirty = true;   // the next sweep re-verifies; it does not trust restored care state
        residentSchedulerJuvenileSweepHours = double.NaN;
        residentSchedulerJuvenileSeenHours = double.NaN;
        residentSchedulerSweepVisitsThisTick = 0;
        residentSchedulerDeferred.Clear();
        residentSchedulerSlots.Clear();
        residentSchedulerEventIds.Clear();
        residentSchedulerDeferredSet.Clear();
        residentSchedulerFlushing.Clear();
        residentSchedulerDiscontinuityHours = 0d;
    }

    /// <summary>A resident entered this domain (load, birth, travel arrival).</summary>

    internal void SchedulerTrack(Resident resident)
    {
        residentSchedulerJuvenileDirty = true;
        // In sweep mode only the juvenile flag is kept.
        if (residentQueue == null) return;
        SchedulerMarkChanged(resident, global: false);
        SchedulerSlotOf(resident);
        SchedulerResync(resident.Record.Id);
    }

    /// <summary>A resident's decision changed (thought, pause, conversation, verdict settlement).</summary>

    internal void SchedulerDecisionChanged(Resident resident)
    {
        SchedulerMarkChanged(resident, global: false);
        SchedulerResync(resident.Record.Id);
    }

    /// <summary>A task, travel, prerequisite or actor-readiness fact of the resident changed
    /// (task advance/finish, completed travel, queued work, delivery). Marks the resident's
    /// facts changed and republishes its queue entry.</summary>

    internal void SchedulerReadinessChanged(Resident resident)
    {
        SchedulerMarkChanged(resident, global: false);
        SchedulerResync(resident.Record.Id);
    }

    /// <summary>ReadinessChanged for callers that hold only the resident id. Marks the change when
    /// the resident is loaded and republishes either way, so a departed resident's entry is
    /// cancelled.</summary>

    internal void SchedulerReadinessChanged(Guid residentId)
    {
        // An empty id is ignored.
        if (residentId == Guid.Empty) return;
        if (residentById.TryGetValue(residentId, out var resident))
            SchedulerMarkChanged(resident, global: false);
        SchedulerResync(residentId);
    }

    /// <summary>An actor-independent fact changed (a conflict began). No domain event can
    /// enumerate the cached facts this touches, so every cached version goes stale.</summary>

    internal void SchedulerNoteExternalChange()
    {
        if (residentQueue != null)
            residentSchedulerGlobalChangeVersion = ++residentSchedulerChangeVersion;
    }

    /// <summary>Advances queued world commands. Expiring or granting them changes facts nothing
    /// else reports, so whenever there was work every cached fact version goes stale.</summary>

    internal void SchedulerAdvanceWorldCommands()
    {
        // Sampled before AdvanceWorldCommands, which may empty both collections.
        bool hadWork = pendingWorldActions.Count > 0 || worldReceiptsAwaitingDurability.Count > 0;
        AdvanceWorldCommands();
        if (hadWork)
            SchedulerNoteExternalChange();
    }

    /// <summary>The change version of the facts in scope. Null is the fail-CLOSED answer: no queue
    /// is evaluating, so no cached evaluation in the scope is known current. Settlement membership
    /// is part of the value, so a resident's settlement version counts with its own. Residents
    /// outside the domain cached no evaluation of it and contribute nothing.</summary>
    public long? FactsChangeVersion(UnitScope scope)
    {
        if (scope == null) throw new ArgumentNullException(nameof(scope));
        if (residentQueue == null) return null;   // fail closed: nothing is being evaluated
        // Every change increments this counter, so an all-settlement scope sees any change at all.
        if (scope.AllSettlements) return residentSchedulerChangeVersion;
        // A global change reaches every bound cache.
        long version = residentSchedulerGlobalChangeVersion;
        foreach (var actorId in scope.ActorIds)
        {
            if (residentSchedulerSlots.TryGetValue(actorId, out var slot))
                version = Math.Max(version, slot.ChangeVersion);
            // The resident's settlement version counts too, because settlement membership is part
            // of the cached value.
            if (residentById.TryGetValue(actorId, out var member) && member.Settlement != null
                && residentSchedulerSettlementVersions.TryGetValue(member.Settlement.Record.Id, out var seen))
                version = Math.Max(version, seen);
        }
        // A settlement scope reaches every change recorded against the settlement.
        foreach (var settlementId in scope.SettlementIds)
            if (residentSchedulerSettlementVersions.TryGetValue(settlementId, out var v))
                version = Math.Max(version, v);
        return version;
    }

    /// <summary>True when facts must be evaluated: no cached version in scope, or the bound cached
    /// evaluation has either a changed version or exceeded the shared staleness bound.</summary>
    public bool ShouldBuildFacts(UnitScope scope, long? lastSentVersion,
        double lastSentHours, double maxStaleHours)
    {
        long? current = FactsChangeVersion(scope);
        // A clock that moved backwards, or a NaN send time, also forces a rebuild. Example:
        // lastSent 10 h, maxStale 1 h, Hours 11 gives true.
        return current == null || lastSentVersion == null
            || double.IsNaN(lastSentHours)
            || current.Value != lastSentVersion.Value
            || Hours - lastSentHours >= maxStaleHours
            || Hours < lastSentHours;
    }

    internal SimulationEventQueueSnapshot SchedulerExport(bool shareCheckpointEntries = false)
    {
        using var _ = Performance?.Measure(SimulationStage.SchedulerExport);
        return CaptureScheduler(shareCheckpointEntries);
    }

    private SimulationEventQueueSnapshot CaptureScheduler(bool shareCheckpointEntries)
    {
        // Checked before the null test: a faulted scheduler also has a null queue but must not
        // export as a sweep.
        if (residentSchedulerFaulted)
            throw new InvalidOperationException(
                "Resident scheduler has no valid queue to export (load pending or scheduler state rejected).");
        if (residentQueue == null) return null;   // stopped fallback: no scheduler is not lost authority

        SimulationEventQueueSnapshot snap;
        using (Performance?.Measure(SimulationStage.QueueSnapshot))
            snap = residentQueue.Snapshot(shareCheckpointEntries, residentById.Count);
        // Owner, region and action revision are re-derived from the live domain, never trusted
        // from the queue copy.
        for (int i = 0; i < snap.Events.Count; i++)
        {
            var e = snap.Events[i];
            if (!residentSchedulerEventIds.TryGetValue(e.Id, out var slot)
                || !residentById.TryGetValue(slot.ResidentId, out var resident))
                throw new InvalidOperationException($"Resident scheduler holds an orphan event '{e.Id}'.");
            var region = SchedulerContextOf(resident, slot).RegionId;
            long actionRevision = resident.Record.SimulationState.StateVersion;
            if (e.OwnerId != slot.OwnerId || e.RegionId != region
                || e.ActionRevision != actionRevision)
            {
                if (shareCheckpointEntries)
                {
                    var prior = slot.CheckpointExport;
                    // The prior clone is reused only when this same queue entry produced it and it
                    // still matches the live owner, region and action revision.
                    if (ReferenceEquals(slot.ExportSource, e) && prior != null
                        && prior.OwnerId == slot.OwnerId && prior.RegionId == region
                        && prior.ActionRevision == actionRevision)
                    {
                        snap.Events[i] = prior;   // clean cursor: share last save's snapshot too
                        continue;
                    }
                    slot.ExportSource = e;
                    snap.Events[i] = e = e.Clone();   // queue copy stays untouched
                    slot.CheckpointExport = e;
                }
                e.OwnerId = slot.OwnerId;
                e.RegionId = region;
                e.ActionRevision = actionRevision;
            }
        }
        // Residents outside the queue at export are ONLY the deferred (due) residents of an open
        // checkpoint wave — scheduled, event removed for the batch, waiting for their post-commit
        // prepare+activate, carried out-of-band by the host across the real commit. Any other
        // missing resident mid-tick would mean a dropped resident and is refused. Conditions
        // re-derive from the unchanged domain facts (the checkpoint policy consumes only
        // post-commit facts); the cursor is assigned past every live revision — the allocator is
        // deliberately non-rewinding.
        if (snap.Events.Count != residentById.Count)
        {
            // Outside a drain no resident may be missing from the queue.
            if (!residentSchedulerDraining)
                throw new InvalidOperationException(
                    $"Resident scheduler covers {snap.Events.Count} events for {residentById.Count} residents.");
            // Deferred residents get fresh revisions after the snapshot's last. Example:
            // LastRevision 40 with two deferred residents gives 41 and 42, then a reservation
            // through 42.
            var revision = snap.LastRevision;
            foreach (var deferredId in residentSchedulerDeferred)
            {
                // A deferred resident that has since left is skipped; the count check below
                // decides whether the export still holds.
                if (!residentById.TryGetValue(deferredId, out var resident)) continue;
                var slot = SchedulerSlotOf(resident);
                // A deferred resident whose event is back in the queue was already exported above.
                if (residentQueue.TryGet(slot.EventId, out _)) continue;
                var desired = SchedulerDesiredDue(resident, out var priority);
                var context = SchedulerContextOf(resident, slot);
                var cached = slot.DeferredCheckpoint;
                // A cached verdict is reused, keeping its revision, only while due, priority,
                // owner, region, epoch and action revision all still match.
                if (cached == null || cached.DueTimeHours != desired || cached.Priority != priority
                    || cached.OwnerId != context.OwnerId || cached.RegionId != context.RegionId
                    || cached.AuthorityEpoch != context.AuthorityEpoch
                    || cached.ActionRevision != resident.Record.SimulationState.StateVersion)
                    slot.DeferredCheckpoint = cached =
                        SchedulerEventSnapshot(resident, ++revision);
                // Without sharing, the caller receives a clone, so the cached checkpoint entry
                // cannot be altered through the snapshot.
                snap.Events.Add(shareCheckpointEntries ? cached : cached.Clone());
            }
            snap.LastRevision = revision;
            // Keeps the queue from later issuing revisions already handed out to deferred entries.
            residentQueue.ReserveRevisionsThrough(revision);
            if (snap.Events.Count != residentById.Count)
                throw new InvalidOperationException(
                    $"Resident scheduler covers {snap.Events.Count} events for {residentById.Count} residents.");
        }
        return snap;
    }

    /// <summary>Installs a restored queue after validating every event against the loaded
    /// residents; in queue mode each event is re-derived from the domain under the current
    /// authority epoch. A missing snapshot rebuilds in queue mode; an invalid one throws and
    /// leaves the scheduler faulted.</summary>

    internal void SchedulerImport(SimulationEventQueueSnapshot snapshot)
    {
        // Set faulted before any validation, so every throw below leaves queue mode faulted with
        // no queue.
        SchedulerResetCaches();
        residentQueue = null;
        // Sweep mode is never faulted, since it has no queue to lose.
        residentSchedulerFaulted = residentSchedulerOptions.Mode == ResidentSchedulingMode.Queue;
        if (snapshot == null)
        {
            // No scheduler state was saved. Queue mode rebuilds the schedule from the residents.
            if (residentSchedulerOptions.Mode == ResidentSchedulingMode.Queue)
                SchedulerRebuild(0L, Math.Max(0d, Hours));
            residentSchedulerFaulted = false;
            return;
        }

        SimulationEventQueue imported;
        try { imported = SimulationEventQueue.Restore(snapshot, residentSchedulerOptions.Capacity); }
        catch (ArgumentException ex)
        {
            throw new InvalidOperationException("Resident scheduler state is invalid: " + ex.Message, ex);
        }
        if (imported.Count != residentById.Count)
            throw new InvalidOperationException(
                $"Resident scheduler state covers {imported.Count} events for {residentById.Count} residents.");

        // One event id belongs to exactly one resident — owner and resident must agree.
        var ownerIds = new Dictionary<Guid, long>(imported.Count);
        foreach (var e in snapshot.Events)
        {
            if (!SchedulerTryParseResidentId(e.Id, out var residentId))
                throw new InvalidOperationException(
                    $"Resident scheduler event '{e.Id}' has no resident identity.");
            if (!string.Equals(e.OwnerId, residentId.ToString("N"), StringComparison.Ordinal))
                throw new InvalidOperationException(
                    $"Resident scheduler event '{e.Id}' has a foreign owner.");
            if (!residentById.TryGetValue(residentId, out var resident))
                throw new InvalidOperationException(
                    $"Resident scheduler event '{e.Id}' has no loaded resident.");
            // Exact-epoch uniqueness is part of ownership. One handoff is permitted only when the
            // caller supplies the exact prior epoch it is superseding; never infer adoption from
            // an arbitrary lower epoch in the snapshot.
            long expectedEpoch = residentSchedulerOptions.AuthorityEpoch;
            // The epoch is enforced only in queue mode. The only accepted non-current epoch is the
            // exact TakeoverFromAuthorityEpoch.
            if (residentSchedulerOptions.Mode == ResidentSchedulingMode.Queue
                && e.AuthorityEpoch != expectedEpoch
                && e.AuthorityEpoch != residentSchedulerOptions.TakeoverFromAuthorityEpoch)
                throw new InvalidOperationException(
                    $"Resident scheduler event '{e.Id}' belongs to authority epoch {e.AuthorityEpoch}, scheduler owns {expectedEpoch}.");
            if (!string.Equals(e.RegionId, SchedulerRegion(resident), StringComparison.Ordinal))
                throw new InvalidOperationException(
                    $"Resident scheduler event '{e.Id}' is routed to region '{e.RegionId}', " +
                    $"domain has '{SchedulerRegion(resident)}'.");
            if (e.ActionRevision != resident.Record.SimulationState.StateVersion)
                throw new InvalidOperationException(
                    $"Resident scheduler event '{e.Id}' is bound to action revision {e.ActionRevision}, " +
                    $"domain has {resident.Record.SimulationState.StateVersion}.");
            // Add rejects a second event for the same resident. Together with the count check,
            // events and loaded residents are then one-to-one.
            ownerIds.Add(residentId, e.Revision);
        }

        // Sweep mode validates the snapshot but installs nothing, so residentQueue stays null and
        // the scheduler is not faulted.
        if (residentSchedulerOptions.Mode != ResidentSchedulingMode.Queue) return;

        // Re-own every event under the current authority epoch with its due instant re-derived
        // from the domain; only the revisions carry over from the snapshot.
        var reowned = new SimulationEventQueueSnapshot
        {
            LastRevision = imported.LastRevision,
            SimulationTimeHours = Math.Min(imported.SimulationTimeHours, Math.Max(0d, Hours)),
            Events = new List<SimulationEventSnapshot>(ownerIds.Count)
        };
        foreach (var kv in ownerIds)
            reowned.Events.Add(SchedulerEventSnapshot(residentById[kv.Key], kv.Value));
        residentQueue = SimulationEventQueue.Restore(reowned, residentSchedulerOptions.Capacity);
        foreach (var resident in residentById.Values)
            SchedulerSlotOf(resident).DiscontinuityAt = 0d;   // imported cursors predate this process's clock
        residentSchedulerFaulted = false;
    }

    /* ------------------------------------------------------------------
       Per-tick scheduling. Residents are advanced ONLY from the drain below: the checkpoint
       owner and a resumed resident first, then due queue entries up to the activation budget.
       ------------------------------------------------------------------ */

    internal bool SchedulerTickResidents(double dHours, double rawDeltaHours,
        Guid checkpointResumeResidentId, bool initialCheckpointResumed)
    {
        using var _ = Performance?.Measure(SimulationStage.ResidentScheduling);
        return TickScheduledResidents(dHours, rawDeltaHours, checkpointResumeResidentId, initialCheckpointResumed);
    }

    private bool TickScheduledResidents(double dHours, double rawDeltaHours,
        Guid checkpointResumeResidentId, bool initialCheckpointResumed)
    {
        // Callable only in queue mode with a valid queue.
        var queue = residentQueue
            ?? throw new InvalidOperationException("Resident scheduler has no valid queue (load pending or scheduler state rejected).");
        var metrics = residentSchedulerMetrics;
        metrics.Ticks++;
        // A conflict boundary changes facts no resident event reports.
        if (lastConflictHours != residentSchedulerSeenConflictHours
            && (!double.IsNaN(lastConflictHours) || !double.IsNaN(residentSchedulerSeenConflictHours)))
        {
            residentSchedulerSeenConflictHours = lastConflictHours;
            residentSchedulerGlobalChangeVersion = ++residentSchedulerChangeVersion;
        }
        metrics.LastTickActivations = 0;
        metrics.LastTickResidentVisits = residentSchedulerSweepVisitsThisTick;
        residentSchedulerSweepVisitsThisTick = 0;
        // The part of the raw step the clock did not apply is a discontinuity. Example: raw 5 h,
        // clamped 1 h, so 4 h accumulate.
        double discontinuity = Math.Max(0d, rawDeltaHours - dHours);
        residentSchedulerDiscontinuityHours += discontinuity;
        metrics.ClockDiscontinuityHours += discontinuity;
        int budget = residentSchedulerOptions.MaxActivationsPerTick;
        bool keepLease = true;
        // The draining flag is set before the priority residents run, so any resync they trigger
        // is deferred to the flush.
        residentSchedulerPrepared.Clear();
        residentSchedulerDraining = true;
        try
        {
            // The checkpoint owner and the resumed resident run ahead of the queue.
            var priorityIds = new[]
            {
                pendingCheckpointToken != 0L ? pendingCheckpointResidentId : Guid.Empty,
                initialCheckpointResumed ? checkpointResumeResidentId : Guid.Empty
            };
            foreach (var priorityId in priorityIds)
            {
                // Priority residents spend activation budget; a budget of zero activates nobody.
                if (budget <= 0 || priorityId == Guid.Empty
                    || !residentById.TryGetValue(priorityId, out var resident)) continue;
                var slot = SchedulerSlotOf(resident);
                // The checkpoint owner and the resumed resident may be the same id; it is prepared
                // only once per tick.
                if (slot.ActivatedTick == metrics.Ticks) continue;
                if (pendingCheckpointToken != 0L && lastCheckpointEligibilityDiagnosticToken != pendingCheckpointToken)
                {
                    lastCheckpointEligibilityDiagnosticToken = pendingCheckpointToken;
                    Diagnostics?.Invoke(
                        $"[GOAP] checkpoint resume eligibility token={pendingCheckpointToken} owner_tick=True owner_due=True state={PendingCheckpointResumeState} scheduler=queue");
                }
                budget--;
                slot.ActivatedTick = metrics.Ticks;
                residentSchedulerPrepared.Add((resident, slot, 0d));
                SchedulerDefer(priorityId);
            }

            if (budget > 0)
            {
                // Never drains behind the queue's own clock, even if the world clock went
                // backwards.
                double until = Math.Max(queue.SimulationTimeHours, Math.Max(0d, Hours));
                queue.DrainUntil(until, budget, entry =>
                {
                    Guid residentId;
                    if (residentSchedulerEventIds.TryGetValue(entry.Id, out var slot))
                        residentId = slot.ResidentId;
                    else if (!SchedulerTryParseResidentId(entry.Id, out residentId))
                        residentId = Guid.Empty;
                    if (residentId == Guid.Empty || !residentById.TryGetValue(residentId, out var resident))
                    {
                        metrics.OrphanEvents++;
                        // Returning true consumes the orphan entry and counts it, without
                        // activating anything.
                        return true;
                    }
                    slot ??= SchedulerSlotOf(resident);
                    var context = SchedulerContextOf(resident, slot);
                    if (!ReferenceEquals(entry.Context, context) && !SchedulerSameContext(entry.Context, context))
                    {
                        // An owner or epoch mismatch is fatal. Only a region mismatch is repaired.
                        if (entry.Context.AuthorityEpoch != context.AuthorityEpoch
                            || !string.Equals(entry.Context.OwnerId, context.OwnerId, StringComparison.Ordinal))
                            throw new InvalidOperationException(
                                $"Resident scheduler event '{entry.Id}' carries owner '{entry.Context.OwnerId}' epoch {entry.Context.AuthorityEpoch}; " +
                                $"domain expects '{context.OwnerId}' epoch {context.AuthorityEpoch}.");
                        // Only the region moved: re-route the entry in place.
                        metrics.StaleContextEvents++;
                        // The due time, priority and revision are kept. The resident is not
                        // activated this tick.
                        queue.TryReplace(entry.Id, entry.Revision, entry.DueTimeHours, entry.Priority, context, out _);
                        return true;
                    }
                    SchedulerDefer(residentId);
                    // A resident already prepared this tick is only deferred, never activated
                    // twice.
                    if (slot.ActivatedTick == metrics.Ticks) return true;
                    slot.ActivatedTick = metrics.Ticks;
                    residentSchedulerPrepared.Add((resident, slot, 0d));
                    return true;
                });
            }

            // Needs for every prepared resident are updated before any task runs, in the same
            // order as the sweep.
            for (int i = 0; i < residentSchedulerPrepared.Count; i++)
            {
                var (resident, slot, _) = residentSchedulerPrepared[i];
                residentSchedulerPrepared[i] = (resident, slot, SchedulerUpdateNeeds(resident, slot, dHours));
            }
            // A persistence fault after the need updates stops all activations. The finally block
            // still flushes the deferred residents.
            if (PersistenceFaulted) return false;
            foreach (var (resident, slot, elapsedHours) in residentSchedulerPrepared)
            {
                if (!SchedulerActivate(resident, slot, elapsedHours))
                {
                    keepLease = false;
                    // Residents after the one that lost the lease are not activated, but their
                    // entries are still flushed.
                    break;
                }
            }
        }
        finally
        {
            // Cleared before the flush, because while the flag is set ResyncResident only defers.
            residentSchedulerDraining = false;
            // The backlog metrics are read before the deferred entries are republished.
            var queueMetrics = queue.GetMetrics();
            metrics.HasDueBacklog = queueMetrics.HasDueBacklog;
            metrics.OldestDueLatenessHours = queueMetrics.OldestDueLatenessHours;
            SchedulerFlushDeferred();
            metrics.Pending = queue.Count;
            residentSchedulerPrepared.Clear();
        }
        return keepLease;
    }

    internal void SchedulerRepairJuvenileState()
    {
        if (residentQueue == null) { RepairJuvenileState(); return; }
        // A rewound clock forces a repair sweep even when nothing is dirty.
        bool clockRewound = !double.IsNaN(residentSchedulerJuvenileSeenHours) && Hours < residentSchedulerJuvenileSeenHours;
        residentSchedulerJuvenileSeenHours = Hours;
        // NaN means no sweep has run yet, so the first call always sweeps.
        bool periodicDue = double.IsNaN(residentSchedulerJuvenileSweepHours)
            || Hours - residentSchedulerJuvenileSweepHours >= residentSchedulerOptions.JuvenileAuditIntervalHours;
        if (!residentSchedulerJuvenileDirty && !clockRewound && !periodicDue) return;
        residentSchedulerJuvenileDirty = false;
        residentSchedulerJuvenileSweepHours = Hours;
        RepairJuvenileState();
        var metrics = residentSchedulerMetrics;
        // The repair may change any resident's care state, so every cached version goes stale.
        residentSchedulerGlobalChangeVersion = ++residentSchedulerChangeVersion;
        metrics.JuvenileRepairSweeps++;
        metrics.GlobalResidentVisits += residentById.Count;
        residentSchedulerSweepVisitsThisTick += residentById.Count;
    }

    private void SchedulerMarkChanged(Resident r, bool global)
    {
        if (residentQueue == null) return;
        // One shared counter keeps versions unique and increasing. The settlement takes the latest
        // member change.
        long version = ++residentSchedulerChangeVersion;
        SchedulerSlotOf(r).ChangeVersion = version;
        if (r.Settlement != null) residentSchedulerSettlementVersions[r.Settlement.Record.Id] = version;
        if (global) residentSchedulerGlobalChangeVersion = version;
    }

    /// <summary>Catch-up with the SAME per-resident interval clamp and tier transition the sweep
    /// applied (invariants 1, 7).</summary>
    private double SchedulerUpdateNeeds(Resident r, SchedulerSlot slot, double dHours)
    {
        var metrics = residentSchedulerMetrics;
        metrics.LastTickResidentVisits++;
        var state = r.Record.SimulationState;
        var maxCatchUp = SchedulerCatchUpHours();
        // Discontinuity is the delta BETWEEN activations, not the total pause since the last
        // tier update — so a resident that merely lingered past a discontinuity while ticking
        // every frame is never charged it twice.
        double discontinuity = Math.Max(0d, Hours - state.LastTierUpdateHours
            - Math.Max(0d, residentSchedulerDiscontinuityHours - slot.DiscontinuityAt));
        double needsHours = Math.Max(dHours, discontinuity);
        // Hours beyond the catch-up bound are dropped and counted, not carried forward.
        if (needsHours > maxCatchUp)
        {
            metrics.DroppedCatchUpHours += needsHours - maxCatchUp;
            needsHours = maxCatchUp;
        }
        if (needsHours > 0d) UpdateNeeds(r, needsHours);
        PrepareTaskWork(r, needsHours);   // bank BEFORE the timing decision, like the sweep
        state.LastTierUpdateHours = Hours;
        // Records the accumulator as seen, so the next activation is charged only discontinuity
        // that arrives after this one.
        slot.DiscontinuityAt = residentSchedulerDiscontinuityHours;
        return needsHours;
    }

    /// <summary>One resident's per-tick behaviors — conversation pruning, task advance, republish —
    /// in the exact order the sweep ran them. Returns false when the visit loses the lease (its
    /// side effects already happened in sweep order; remaining residents resync on the next tick).</summary>
    private bool SchedulerActivate(Resident r, SchedulerSlot slot, double elapsedHours)
    {
        var metrics = residentSchedulerMetrics;
        metrics.Activations++;
        metrics.LastTickActivations++;
        if (r.Conversation != null)
        {
            // ToList takes the absent participants before any Interrupt runs.
            foreach (var participant in r.Conversation.Participants.Where(p => !Present(p)).ToList())
                Interrupt(participant, "conversation_unavailable");
        }

        var state = r.Record.SimulationState;
        // The interval is read before RunTask, so a tier change during the task does not alter
        // this wake.
        double nextInterval = SimulationInterval(state.SimulationTier);
        if (pendingCheckpointToken != 0L && r.Record.Id == pendingCheckpointResidentId
            && lastCheckpointTaskRunDiagnosticToken != pendingCheckpointToken)
        {
            lastCheckpointTaskRunDiagnosticToken = pendingCheckpointToken;
            Diagnostics?.Invoke(
                $"[GOAP] checkpoint owner entered due loop token={pendingCheckpointToken} task_present={r.Task != null} state={PendingCheckpointResumeState} scheduler=queue");
        }
        bool ranTask = r.Task != null;
        if (ranTask) { metrics.TaskRuns++; RunTask(r); }
        // A task run bumps the global version; a visit without a task marks only this resident and
        // its settlement.
        SchedulerMarkChanged(r, global: ranTask);   // a finished task moves the directive layer
        state.NextDecisionTimeHours = Hours + nextInterval;

        // Opt-in: a resident on a timed work step that is not ready sleeps for the step's stride,
        // capped by the catch-up bound, instead of waking every interval.
        if (residentSchedulerOptions.CoalesceTimedWork && nextInterval > 0d
            && adapter.NormalHoursPerSecond > 0d && state.WorkCreditSeconds == 0d
            && (r.Task?.Current as WorkStep) is WorkStep timed && !SchedulerReady(r))
        {
            double stride = timed.Seconds * adapter.NormalHoursPerSecond;
            if (stride > nextInterval)
            {
                state.NextDecisionTimeHours = Hours + Math.Min(stride, SchedulerCatchUpHours());
                metrics.CoalescedWakes++;
            }
        }

        // A checkpoint that blocked during the visit's task advance must not leak post-commit
        // behavior of this batch.
        return !PersistenceCheckpointPending && !PersistenceFaulted;
    }

    /// <summary>The longest one tick may credit at once: the configured catch-up bound, or the
    /// world's maximum tick when none is set.</summary>
    private double SchedulerCatchUpHours()
    {
        // Settings missing this knob (pre-existing saves/presets) inherit MaxTickHours.
        return residentSchedulerOptions.MaxCatchUpHours ?? options.MaxTickHours;
    }

    /// <summary>Whether a resident with a task has a step to take right now: an abort, a finished
    /// await, banked work credit, a ready checkpoint phase, or being the pending checkpoint owner.
    /// A finalizing task is never ready while a checkpoint batch is pending.</summary>
    private bool SchedulerReady(Resident r)
    {
        if (r.Task == null) return false;
        // PumpTaskFinalization is the only driver of a finalizing task while a checkpoint batch
        // is pending.
        if (pendingCheckpointBatch && r.Task.Finalizing) return false;
        if (r.Task.Abort) return true;
        if (r.Task.Current is AwaitStep { Done: true }) return true;
        if (r.Record.SimulationState.WorkCreditSeconds > 0d) return true;
        if (CheckpointPhaseReady(r.Record.Id)) return true;
        return pendingCheckpointToken != 0L && r.Record.Id == pendingCheckpointResidentId;
    }

    /// <summary>The resident's due instant: its next decision time, pulled forward to now when it
    /// is ready or runs on a zero interval. Ready residents take the front priority.</summary>
    private double SchedulerDesiredDue(Resident r, out int priority)
    {
        var state = r.Record.SimulationState;
        bool ready = SchedulerReady(r);
        // Ready residents get priority 1 so they sort to the front; everyone else gets 0.
        priority = ready ? ReadyResidentPriority : NormalResidentPriority;
        // A NaN or infinite decision time is treated as due now.
        double wake = double.IsNaN(state.NextDecisionTimeHours) || double.IsInfinity(state.NextDecisionTimeHours)
            ? Hours : state.NextDecisionTimeHours;
        double activateDue = Math.Max(0d, Hours);
        // Ready or zero-interval residents are pulled forward to now but never pushed later. The
        // result is never below zero.
        return Math.Max(0d, ready || SimulationInterval(state.SimulationTier) <= 0d
            ? Math.Min(wake, activateDue) : wake);
    }

    private SimulationEventSnapshot SchedulerEventSnapshot(Resident r, long revision)
    {
        double due = SchedulerDesiredDue(r, out var priority);
        var slot = SchedulerSlotOf(r);
        return new SimulationEventSnapshot
        {
            Id = slot.EventId, DueTimeHours = due, Priority = priority, Revision = revision,
            OwnerId = slot.OwnerId, RegionId = SchedulerContextOf(r, slot).RegionId,
            AuthorityEpoch = residentSchedulerOptions.AuthorityEpoch, ActionRevision = r.Record.SimulationState.StateVersion
        };
    }

    private void SchedulerRebuild(long lastRevision, double simulationTimeHours)
    {
        residentSchedulerJuvenileDirty = true;
        if (residentById.Count > residentSchedulerOptions.Capacity)
            throw new InvalidOperationException(
                $"Resident scheduler capacity {residentSchedulerOptions.Capacity} is below the {residentById.Count} loaded residents.");
        var snapshot = new SimulationEventQueueSnapshot
        {
            LastRevision = lastRevision + residentById.Count,
            SimulationTimeHours = simulationTimeHours,
            Events = new List<SimulationEventSnapshot>(residentById.Count)
        };
        long revision = lastRevision;
        foreach (var resident in residentById.Values)
            snapshot.Events.Add(SchedulerEventSnapshot(resident, ++revision));
        residentQueue = SimulationEventQueue.Restore(snapshot, residentSchedulerOptions.Capacity);
        foreach (var resident in residentById.Values)
            SchedulerSlotOf(resident).DiscontinuityAt = residentSchedulerDiscontinuityHours;
    }

    /// <summary>Refreshes one resident's queue entry (re-route on a settlement move, re-time on a
    /// need-interval change). Never a rebuild: events mutate in place, revisions stay monotonic.</summary>
    private void SchedulerResync(Guid residentId)
    {
        using var _ = Performance?.Measure(SimulationStage.Rescheduling);
        ResyncResident(residentId);
    }

    private void ResyncResident(Guid residentId)
    {
        var queue = residentQueue;
        if (queue == null) return;   // host-managed scheduling has its own (ignored) notifications
        residentSchedulerMetrics.Notifications++;
        if (residentSchedulerDraining)
        {
            // Settled at the batch's end (SchedulerFlushDeferred).
            residentSchedulerMetrics.DeferredNotifications++;
            SchedulerDefer(residentId);
            return;
        }
        if (!residentById.TryGetValue(residentId,
                out var resident))
        {
            // Removal or move away: cancel the queue entry and forget the slot.
            string staleEventId = residentSchedulerSlots.TryGetValue(residentId, out var removedSlot)
                ? removedSlot.EventId
                : ResidentEventPrefix + residentId.ToString("N");
            if (queue.TryGet(staleEventId, out var stale) && stale != null)
                queue.TryCancel(staleEventId, stale.Revision);
            if (removedSlot != null) { residentSchedulerSlots.Remove(residentId); residentSchedulerEventIds.Remove(removedSlot.EventId); }
            return;
        }
        var slot = SchedulerSlotOf(resident);
        slot.DeferredCheckpoint = null;   // no longer the cached batch verdict
        string eventId = slot.EventId;
        double dueHours = SchedulerDesiredDue(resident, out int priority);
        var context = SchedulerContextOf(resident, slot);
        if (queue.TryGet(eventId, out var existing) && existing != null)
        {
            if (existing.DueTimeHours == dueHours && existing.Priority == priority
                // Interned contexts make the drain's steady state an O(1) reference compare.
                && (ReferenceEquals(existing.Context, context) || SchedulerSameContext(existing.Context, context)))
                return;   // an exact cursor duplicate changes nothing
        }
        // Capacity is checked only when adding a new entry; a replacement does not grow the queue.
        if (existing == null && queue.Count >= queue.Capacity)
            throw new InvalidOperationException("Resident scheduler capacity reached.");
        if (existing == null)
            queue.Schedule(eventId, dueHours, priority, context);
        else queue.TryReplace(eventId, existing.Revision, dueHours, priority, context, out _);
        residentSchedulerMetrics.Reschedules++;
    }

    private SchedulerSlot SchedulerSlotOf(Resident resident)
    {
        var id = resident.Record.Id;
        if (!residentSchedulerSlots.TryGetValue(id, out var slot))
        {
            var owner = id.ToString("N");
            slot = new SchedulerSlot
            {
                ResidentId = id, OwnerId = owner, EventId = ResidentEventPrefix + owner,
                DiscontinuityAt = residentSchedulerDiscontinuityHours   // a new slot owes no discontinuity
            };
            residentSchedulerSlots[id] = slot;
            // The reverse map lets the drain and export find a slot by event id.
            residentSchedulerEventIds[slot.EventId] = slot;
        }
        return slot;
    }

    private SimulationEventContext SchedulerContextOf(Resident resident, SchedulerSlot slot)
    {
        long authorityEpoch = residentSchedulerOptions.AuthorityEpoch;
        // The cached context is rebuilt when the settlement reference or the epoch changes; the
        // settlement is compared by reference.
        if (slot.Context == null || !ReferenceEquals(slot.Region, resident.Settlement)
            || slot.Context.AuthorityEpoch != authorityEpoch)
        {
            // One settlement reference and authority epoch share one interned context instead of
            // allocating a new one for every resident per tick.
            slot.Region = resident.Settlement;
            slot.Context = new SimulationEventContext(slot.OwnerId, SchedulerRegion(resident),
                authorityEpoch);
        }
        return slot.Context;
    }

    /// <summary>
    /// Field comparison for contexts that are not the same instance.
    /// </summary>
    private static bool SchedulerSameContext(SimulationEventContext a, SimulationEventContext b)
        => a.AuthorityEpoch == b.AuthorityEpoch
           && string.Equals(a.RegionId, b.RegionId, StringComparison.Ordinal)
           && string.Equals(a.OwnerId, b.OwnerId, StringComparison.Ordinal);
}
