/*
 * Captures checkpoint snapshots of the world, advances the simulation each tick, and executes
 * intent messages against residents, settlements and world commands. Tick first settles pending
 * persistence work, then advances world commands and drains the inbox, derives a clamped time
 * delta, and ticks residents inside a checkpoint batch, either through the scheduler or through a
 * fallback loop that picks residents by tier interval and due work. ExecuteIntent answers repeated
 * command ids from stored receipts or resident state, dispatches new intents by kind, and
 * checkpoints accepted persisted tasks at once, rolling the resident back if that checkpoint
 * fails. The two halves share worldCommandReceipts, the pending-checkpoint fields and each
 * resident's SimulationState, which SetCurrentTaskState and SetTerminalState rewrite and which the
 * snapshot serializes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using forever.Goap.Protocol;
using Newtonsoft.Json;

namespace forever.Goap.Agents
{
    /// <summary>
    /// Host-owned residents, their data-driven resident coroutines, shared
    /// settlement/building state, and deterministic domain updates.
    /// </summary>
    public sealed partial class AgentWorld
    {
        /// <summary>
        /// Builds a snapshot of settlements, buildings, receipts, residents, action states and the
        /// scheduler. With shareCheckpointRecords set, each record's clone is cached on its owner
        /// and reused while the live record still compares equal, so unchanged objects are shared
        /// between consecutive snapshots. Without it every record is freshly cloned and no cache is
        /// read or written.
        /// </summary>
        private AgentWorldSnapshot CaptureSnapshot(bool shareCheckpointRecords)
        {
            // Runs before any receipt is copied, so whatever it removes from worldCommandReceipts
            // is absent from this snapshot.
            ArchiveConfirmedCommandReceipts();
            // The revision counter advances on every capture, shared or not, so two captures never
            // carry the same revision.
            var snapshot = new AgentWorldSnapshot { SnapshotRevision = ++snapshotRevision, SavedHours = Hours };
            using (Performance?.Measure(SimulationStage.DomainClone))
            {
                snapshot.PendingWorldActions = pendingWorldActions.Values.Select(action => action.Copy()).ToList();
                // Keeps only arrivals less than 24 hours old. With Hours = 100, an arrival at 80
                // (age 20) is kept and one at 76 (age exactly 24) is dropped. An hour later than
                // Hours gives a negative age and is also kept.
                snapshot.MigrationArrivals = arrivals.Select(x => new MigrationArrivalRecord { SettlementId = x.Key, Hours = x.Value.Where(hour => Hours - hour < 24.0).ToList() }).ToList();
                // Pre-sizing only; the building list is sized from buildingById, while the loops
                // below add settlement buildings and then player sites.
                snapshot.Settlements.Capacity = settlements.Count;
                snapshot.Buildings.Capacity = buildingById.Count;
                foreach (var settlement in settlements)
                {
                    SettlementRecord settlementRecord;
                    if (shareCheckpointRecords)
                    {
                        // A clone is made only when no cached record exists or the live record no
                        // longer matches it, so an unchanged settlement reuses the same object.
                        if (settlement.CheckpointRecord == null || !DomainCheckpointEquality.Same(settlement.Record, settlement.CheckpointRecord))
                            settlement.CheckpointRecord = AgentWorldSnapshots.CloneSettlement(settlement.Record);
                        settlementRecord = settlement.CheckpointRecord;
                    }
                    else
                        settlementRecord = AgentWorldSnapshots.CloneSettlement(settlement.Record);
                    snapshot.Settlements.Add(settlementRecord);
                    // Each settlement's buildings follow it, and player sites are appended after
                    // every settlement.
                    foreach (var building in settlement.Buildings)
                        snapshot.Buildings.Add(CaptureBuilding(building, shareCheckpointRecords));
                }
                foreach (var building in playerSites)
                    snapshot.Buildings.Add(CaptureBuilding(building, shareCheckpointRecords));
            }
            snapshot.Residents.Capacity = residentById.Count;
            // The capacity hint is the action count from the last shared capture, which is stored
            // at the end of this method.
            snapshot.ActionStates.Capacity = checkpointActionCapacity;
            snapshot.CommandReceipts.Capacity = worldCommandReceipts.Count;
            foreach (var receipt in worldCommandReceipts.Values)
            {
                WorldCommandReceipt receiptRecord;
                if (shareCheckpointRecords)
                {
                    // Receipt clones are cached by CommandId and replaced when missing or when the
                    // live receipt's content differs.
                    if (!checkpointReceipts.TryGetValue(receipt.CommandId, out receiptRecord) || !receipt.SameContent(receiptRecord))
                        checkpointReceipts[receipt.CommandId] = receiptRecord = CloneCheckpointReceipt(receipt);
                }
                else
                    receiptRecord = CloneCheckpointReceipt(receipt);
                snapshot.CommandReceipts.Add(receiptRecord);
            }
            foreach (var resident in residentById.Values)
            {
                var record = resident.Record;
                ResidentRecord residentRecord;
                if (shareCheckpointRecords)
                {
                    var cachedRecord = resident.CheckpointRecord;
                    // Same reuse rule as settlements, tested with the resident-specific equality
                    // check.
                    if (cachedRecord == null || !ResidentCheckpointEquality.Same(record, cachedRecord))
                        resident.CheckpointRecord = cachedRecord = CloneCheckpointResident(record);
                    residentRecord = cachedRecord;
                }
                else
                    residentRecord = CloneCheckpointResident(record);
                snapshot.Residents.Add(residentRecord);
                // The state is read from the snapshot record, which may be a cached clone, not
                // from the live resident record.
                var state = residentRecord.SimulationState;
                // A resident with no active command adds no action record. In shared mode its
                // cached action is also cleared, so a later command cannot match a stale cache.
                if (state.ActiveCommandId == Guid.Empty)
                {
                    if (shareCheckpointRecords)
                    {
                        resident.CheckpointAction = null;
                        resident.CheckpointActionState = null;
                    }
                    continue;
                }
                if (resident.Task == null)
                {
                    // Without a live Task, the action state loaded for the active command is
                    // carried forward field by field. If none was loaded, nothing is added for
                    // this resident.
                    if (loadedActionStates.TryGetValue(state.ActiveCommandId, out var loaded))
                        snapshot.ActionStates.Add(new ResidentActionStateRecord
                        {
                            FormatVersion = loaded.FormatVersion, Id = loaded.Id, ResidentId = loaded.ResidentId,
                            CommandId = loaded.CommandId, Revision = loaded.Revision, IntentKind = loaded.IntentKind,
                            IntentTarget = loaded.IntentTarget, UnitKey = loaded.UnitKey, Phase = loaded.Phase,
                            Payload = loaded.Payload, SimulationTimeHours = loaded.SimulationTimeHours
                        });
                }
                else if (shareCheckpointRecords && resident.CheckpointAction != null && resident.CheckpointActionState != null &&
                         ResidentCheckpointEquality.SameState(state, resident.CheckpointActionState))
                {
                    // This branch is reached only when a cached action exists whose state matches
                    // this one. If the resident record was re-cloned, the state is a different
                    // object, so the cached payload is remembered against the new state object
                    // before the cached record is reused.
                    if (!ReferenceEquals(state, resident.CheckpointActionState))
                        CheckpointActionPayloadCache.Remember(state, resident.CheckpointAction.Payload);
                    snapshot.ActionStates.Add(resident.CheckpointAction);
                }
                else
                {
                    // Id and CommandId are both the active command id, Revision is the state's
                    // StateVersion, and Payload is the whole simulation state as JSON.
                    var actionState = new ResidentActionStateRecord
                    {
                        Id = state.ActiveCommandId, ResidentId = resident.Record.Id, CommandId = state.ActiveCommandId,
                        Revision = state.StateVersion, IntentKind = state.TaskKind, IntentTarget = state.TaskTarget,
                        UnitKey = state.UnitKey, Phase = state.CurrentAction, Payload = SerializeActionState(state),
                        SimulationTimeHours = state.SimulationTimeHours
                    };
                    snapshot.ActionStates.Add(actionState);
                    // The new record is cached together with the exact state object it came from,
                    // so the next shared capture can reuse it by reference or by SameState.
                    if (shareCheckpointRecords)
                    {
                        CheckpointActionPayloadCache.Remember(state, actionState.Payload);
                        resident.CheckpointActionState = state;
                        resident.CheckpointAction = actionState;
                    }
                }
            }
            if (shareCheckpointRecords)
                checkpointActionCapacity = snapshot.ActionStates.Count;
            snapshot.Scheduler = SchedulerExport(shareCheckpointRecords);
            return snapshot;
        }

        /// <summary>
        /// Uses the same reuse rule as settlements, caching on the building itself. In unshared
        /// mode the cache is left untouched.
        /// </summary>
        private static BuildingRecord CaptureBuilding(Building building, bool shareCheckpointRecords)
        {
            if (!shareCheckpointRecords)
                return AgentWorldSnapshots.CloneBuilding(building.Record);
            if (building.CheckpointRecord == null || !DomainCheckpointEquality.Same(building.Record, building.CheckpointRecord))
                building.CheckpointRecord = AgentWorldSnapshots.CloneBuilding(building.Record);
            return building.CheckpointRecord;
        }

        private ResidentRecord CloneCheckpointResident(ResidentRecord record)
        {
            // Performance may be null; a using declaration over null simply skips disposal, so
            // cloning is then unmeasured.
            using var _ = Performance?.Measure(SimulationStage.DomainClone);
            return AgentWorldSnapshots.CloneResident(record);
        }

        private WorldCommandReceipt CloneCheckpointReceipt(WorldCommandReceipt receipt)
        {
            using var _ = Performance?.Measure(SimulationStage.DomainClone);
            return receipt.Copy();
        }

        private string SerializeActionState(ResidentSimulationState state)
        {
            using var _ = Performance?.Measure(SimulationStage.ActionSerialization);
            // Serializes the full ResidentSimulationState with default Newtonsoft settings. This
            // string becomes the action record's Payload.
            return JsonConvert.SerializeObject(state);
        }

        /// <summary>
        /// One simulation step. Persistence work is handled first: a faulted store stops
        /// everything, a pending batch is only polled, and a pending initial command checkpoint is
        /// retried before any world or resident work.
        /// </summary>
        public void Tick(bool processInbox = true)
        {
            if (PersistenceFaulted) return;
            if (pendingCheckpointBatch)
            {
                // While a batch is outstanding, a tick does nothing but poll it.
                PollCheckpointBatch();
                return;
            }
            // Read before the checkpoint is retried, so the resident awaiting resumption is known
            // even after the flags change.
            var resumeResidentId = pendingCheckpointResidentId;
            var initialCheckpointResumed = false;
            // Set by ExecuteIntent when an accepted task's checkpoint returned Pending. A Pending
            // result ends the tick again, and Failed clears the flag but still ends this tick. On
            // success the resuming resident is marked so TickResidents treats it as due.
            if (initialCommandCheckpointPending)
            {
                var status = CheckpointSnapshot();
                if (status == PersistenceCheckpointStatus.Pending)
                    return;
                initialCommandCheckpointPending = false;
                if (status == PersistenceCheckpointStatus.Failed)
                    return;
                initialCheckpointResumed = resumeResidentId != Guid.Empty;
            }
            SchedulerAdvanceWorldCommands();
            // Advancing world commands can itself leave a checkpoint pending or fault the store,
            // so the tick stops before touching the inbox.
            if (initialCommandCheckpointPending || PersistenceFaulted) return;
            if (processInbox)
                while (inbox.TryDequeue(out var work))
                {
                    // Work items run one at a time, each followed by a scheduler change notice. A
                    // checkpoint or fault stops the drain and leaves later items queued for a
                    // following tick.
                    work();
                    SchedulerNoteExternalChange();
                    if (PersistenceCheckpointPending || PersistenceFaulted)
                        return;
                }
            var now = adapter.GameHours;
            // On the first tick lastHours is NaN, so it is set to now and both deltas are zero.
            if (double.IsNaN(lastHours)) lastHours = now;
            var rawDeltaHours = Math.Max(0.0, now - lastHours);
            // rawDeltaHours only drops negative values, while deltaHours is also capped at
            // MaxTickHours. With lastHours 10, now 13 and a cap of 1, raw is 3 and delta is 1. If
            // game time goes backwards, both are 0 and lastHours follows now down.
            var deltaHours = Math.Max(0.0, Math.Min(options.MaxTickHours, now - lastHours));
            lastHours = now;
            Hours = now;
            // Tiers are assigned lazily on the first tick that reaches this point.
            if (!tierAssignmentsInitialized)
                RefreshAllSimulationTiers();
            if (ResidentSchedulerActive)
                SchedulerRepairJuvenileState();
            else
                RepairJuvenileState();
            // Converts game hours to real seconds at the normal rate. For example, 0.5 hours at
            // 0.01 hours per second gives 50 seconds, and a non-positive rate gives 0.
            LastTickSimSeconds = adapter.NormalHoursPerSecond > 0 ? deltaHours / adapter.NormalHoursPerSecond : 0;
            if (homesDirty) AssignHomes();
            UpdateConflicts();
            var checkpointTickFinished = false;
            // The batch is opened before residents run, and the finally block always closes it.
            // EndCheckpointBatch is told whether TickResidents completed, and any exception still
            // propagates.
            BeginCheckpointBatch();
            try
            {
                TickResidents(deltaHours, rawDeltaHours, resumeResidentId, initialCheckpointResumed);
                checkpointTickFinished = true;
            }
            finally
            {
                EndCheckpointBatch(checkpointTickFinished);
            }
        }

        /// <summary>
        /// Advances residents either through the scheduler or through the fallback loop below. The
        /// loop selects due residents, updates their needs and prepares their work, then runs their
        /// tasks with any pending checkpoint owner first.
        /// </summary>
        private void TickResidents(double dHours, double rawDeltaHours, Guid checkpointResumeResidentId, bool initialCheckpointResumed)
        {
            if (ResidentSchedulerActive)
            {
                // When the scheduler reports false, the world is not marked dirty for this tick.
                if (!SchedulerTickResidents(dHours, rawDeltaHours, checkpointResumeResidentId, initialCheckpointResumed))
                    return;
                if (dHours > 0)
                    Dirty = true;
                return;
            }
            // Iterates a copy, because interrupting participants can change resident state while
            // looping.
            var rs = residentById.Values.ToList();
            // Each shared conversation is visited once, and its participants who are no longer
            // Present are interrupted.
            foreach (var convo in rs.Select(r => r.Conversation).OfType<Conversation>().Distinct().ToList())
                foreach (var participant in convo.Participants.Where(r => !Present(r)).ToList())
                    Interrupt(participant, "conversation_unavailable");
            var tickStates = new List<(Resident resident, double dHours, double simulationInterval)>();
            foreach (var r in rs)
            {
                var state = r.Record.SimulationState;
                var simulationInterval = SimulationInterval(state.SimulationTier);
                // A resident with a task is due when its task is aborting, its awaited step is
                // done, it holds work credit, its checkpoint phase is ready, it owns the pending
                // checkpoint token, or it is resuming after the initial command checkpoint.
                var due = r.Task != null && (r.Task.Abort ||
                    (r.Task.Current is AwaitStep activeWork && activeWork.Done) ||
                    state.WorkCreditSeconds > 0 || CheckpointPhaseReady(r.Record.Id) ||
                    (r.Record.Id == pendingCheckpointResidentId && pendingCheckpointToken != 0) ||
                    (r.Record.Id == checkpointResumeResidentId && initialCheckpointResumed));
                // Full tier has interval 0, so those residents are selected every tick. Other
                // tiers wait until Hours reaches NextDecisionTimeHours unless due.
                if (due || simulationInterval <= 0 || Hours >= state.NextDecisionTimeHours)
                {
                    // Elapsed time is the larger of the tick delta and the time since the last
                    // update, capped. A Reduced resident last updated at hour 10 and selected at
                    // 12.5, with dHours 0.1 and a cap of 1, gets 1 hour, and the rest is not
                    // applied.
                    var elapsedHours = Math.Min(options.MaxTickHours,
                        Math.Max(dHours, Math.Max(0, Hours - state.LastTierUpdateHours)));
                    if (elapsedHours > 0)
                        UpdateNeeds(r, elapsedHours);
                    // Called even when elapsed is zero, while needs change only for positive
                    // elapsed time.
                    PrepareTaskWork(r, elapsedHours);
                    // Resets the base so the next elapsed time is measured from this tick.
                    state.LastTierUpdateHours = Hours;
                    tickStates.Add((r, elapsedHours, simulationInterval));
                }
            }
            // Checked after preparation, so a fault raised while preparing stops the run before
            // any task executes.
            if (PersistenceFaulted)
                return;
            if (pendingCheckpointToken != 0)
            {
                // Moves the checkpoint owner to the front so its task runs before any other
                // resident's. An index of 0 or -1, meaning already first or not due, leaves the
                // order unchanged.
                var owner = tickStates.FindIndex(item => item.resident.Record.Id == pendingCheckpointResidentId);
                if (owner > 0)
                {
                    var state = tickStates[owner];
                    tickStates.RemoveAt(owner);
                    tickStates.Insert(0, state);
                }
            }
            // Emits once per token whether the owner exists and whether it was selected this tick.
            if (CheckpointTrace && pendingCheckpointToken != 0 && lastCheckpointEligibilityDiagnosticToken != pendingCheckpointToken)
            {
                lastCheckpointEligibilityDiagnosticToken = pendingCheckpointToken;
                var ownerTick = rs.Any(r => r.Record.Id == pendingCheckpointResidentId);
                var ownerDue = tickStates.Any(item => item.resident.Record.Id == pendingCheckpointResidentId);
                Diagnostics?.Invoke($"[GOAP] checkpoint resume eligibility token={pendingCheckpointToken} owner_tick={ownerTick} owner_due={ownerDue} state={PendingCheckpointResumeState}");
            }
            foreach (var item in tickStates)
            {
                var r = item.resident;
                var simulationInterval = item.simulationInterval;
                var state = r.Record.SimulationState;
                if (CheckpointTrace && pendingCheckpointToken != 0 && r.Record.Id == pendingCheckpointResidentId &&
                    lastCheckpointTaskRunDiagnosticToken != pendingCheckpointToken)
                {
                    lastCheckpointTaskRunDiagnosticToken = pendingCheckpointToken;
                    Diagnostics?.Invoke($"[GOAP] checkpoint owner entered due loop token={pendingCheckpointToken} task_present={r.Task != null} state={PendingCheckpointResumeState}");
                }
                // Residents selected without a task still get their next decision time pushed
                // forward.
                if (r.Task != null) RunTask(r);
                // For Full tier the interval is 0, so the next decision time is simply the current
                // hour.
                state.NextDecisionTimeHours = Hours + simulationInterval;
                // Stops at the first pending checkpoint or fault. Residents later in the list keep
                // their updated needs and LastTierUpdateHours but do not run tasks or get a new
                // decision time, and Dirty is not set.
                if (PersistenceCheckpointPending || PersistenceFaulted)
                    return;
            }
            if (dHours > 0) Dirty = true;
        }

        /// <summary>
        /// Picks a tier from the distance to the nearest player, with hysteresis. The current tier
        /// is kept while the distance stays inside its band widened by the margin, and otherwise
        /// the plain radii decide. With Full 50, Reduced 150 and margin 5: Full holds to 55,
        /// Reduced holds from 45 to 155, and Abstract holds above 145. A Full resident at 56
        /// becomes Reduced, and an Abstract resident at 144 becomes Reduced.
        /// </summary>
        private ResidentSimulationTier SelectSimulationTier(Resident resident)
        {
            if (!options.SimulationTiersEnabled)
                return ResidentSimulationTier.Full;
            // With no player positions, everyone is Abstract, which also keeps Min from running on
            // an empty sequence.
            if (playerPositions.Count == 0)
                return ResidentSimulationTier.Abstract;
            var distance = playerPositions.Values.Min(position => Vec3.Distance(position, resident.Record.Position));
            var margin = options.SimulationTierHysteresisMeters;
            switch (resident.Record.SimulationState.SimulationTier)
            {
                case ResidentSimulationTier.Full:
                    if (distance <= options.FullSimulationRadius + margin) return ResidentSimulationTier.Full;
                    break;
                case ResidentSimulationTier.Reduced:
                    if (distance >= options.FullSimulationRadius - margin && distance <= options.ReducedSimulationRadius + margin)
                        return ResidentSimulationTier.Reduced;
                    break;
                case ResidentSimulationTier.Abstract:
                    if (distance > options.ReducedSimulationRadius - margin) return ResidentSimulationTier.Abstract;
                    break;
            }
            if (distance <= options.FullSimulationRadius) return ResidentSimulationTier.Full;
            if (distance <= options.ReducedSimulationRadius) return ResidentSimulationTier.Reduced;
            return ResidentSimulationTier.Abstract;
        }

        private void RefreshAllSimulationTiers()
        {
            // Set first, so Tick does not repeat the full refresh.
            tierAssignmentsInitialized = true;
            foreach (var resident in residentById.Values)
                RefreshSimulationTier(resident);
        }

        private void RefreshSimulationTier(Resident resident)
        {
            var state = resident.Record.SimulationState;
            var tier = SelectSimulationTier(resident);
            // The check position is updated even when the tier is unchanged, so the moved test
            // measures from the last evaluation.
            resident.TierCheckPosition = resident.Record.Position;
            if (state.SimulationTier == tier)
                return;
            state.SimulationTier = tier;
            // A tier change makes the resident due immediately and notifies the scheduler.
            state.NextDecisionTimeHours = Hours;
            SchedulerDecisionChanged(resident);
            Dirty = true;
        }

        private void RefreshSimulationTierIfMoved(Resident resident)
        {
            // Re-evaluates only after the resident has moved at least 5 units since its last tier
            // check.
            if (Vec3.Distance(resident.TierCheckPosition, resident.Record.Position) >= 5)
                RefreshSimulationTier(resident);
        }

        private double SimulationInterval(ResidentSimulationTier tier)
        {
            switch (tier)
            {
                case ResidentSimulationTier.Full: return 0;
                case ResidentSimulationTier.Reduced:
                    return options.ReducedSimulationIntervalHours;
                case ResidentSimulationTier.Abstract:
                    return options.AbstractSimulationIntervalHours;
                default:
                    // Any tier value outside the three handled cases throws.
                    throw new ArgumentOutOfRangeException(nameof(tier));
            }
        }

        public void SetTimeScale(double scale)
        {
            // Only stores the value; nothing in this file reads TimeScale.
            TimeScale = scale;
        }

        private void UpdateNeeds(Resident r, double dHours)
        {
            var record = r.Record;
            // Hunger rises at half rate while sleeping. For example, 0.9 plus 2 hours at 0.1 per
            // hour while awake gives 1.1, clamped to 1.
            record.Hunger = Clamp01(record.Hunger + (float)(dHours * options.HungerPerHour * (r.Sleeping ? 0.5 : 1)));
            // Energy rises by the sleep rate while sleeping and falls by the awake rate otherwise.
            record.Energy = Clamp01(record.Energy + (float)(r.Sleeping ? dHours * options.EnergyPerSleepHour : -dHours * options.EnergyPerAwakeHour));
            // Socializing or learning lowers Social by 4 per hour; any other activity raises it by
            // SocialPerHour.
            record.Social = Clamp01(record.Social + (float)(r.Activity == "socializing" || r.Activity == "learning" ? -dHours * 4 : dHours * options.SocialPerHour));
        }

        private static float Clamp01(float v)
        {
            // NaN fails both comparisons and is returned unchanged.
            return v < 0 ? 0 : v > 1 ? 1 : v;
        }

        public ResultMessage Execute(IntentMessage intent)
        {
            using var _ = Performance?.Measure(SimulationStage.Intent);
            return ExecuteIntent(intent);
        }

        /// <summary>
        /// Validates, deduplicates and dispatches one intent. The result starts as Rejected, so any
        /// early return reports rejection unless a replay supplies a stored outcome.
        /// </summary>
        private ResultMessage ExecuteIntent(IntentMessage intent)
        {
            var result = new ResultMessage { CommandId = intent.CommandId, ActorId = intent.ActorId, UnitKey = intent.UnitKey, Status = CommandStatus.Rejected };
            if (!IntentKinds.IsSupported(intent.Kind))
            {
                result.Reason = "unknown_intent";
                Diagnostics?.Invoke($"[GOAP] rejected unregistered intent '{intent.Kind}' for actor {intent.ActorId:D}.");
                return result;
            }
            // Looked up before the replays; the value is null when the actor is not a resident,
            // for example a settlement.
            residentById.TryGetValue(intent.ActorId, out var replayResident);
            // Receipt replays run before the missing-id check, so a repeated command returns its
            // recorded result unchanged.
            if (TryReplayWorldCommand(intent, out var receiptResult)) return receiptResult;
            if (TryReplayArchivedCommand(intent, out var archivedResult)) return archivedResult;
            // Resident intent kinds may arrive without a command id, but every other kind needs
            // one.
            if (!IntentKinds.IsResidentKind(intent.Kind) && intent.CommandId == Guid.Empty)
            {
                result.Reason = "missing_command_id";
                return result;
            }
            // A true return always comes with a result, so any id match with the resident's active
            // or last command is answered here.
            if (replayResident != null && TryReplayConstructionCommand(replayResident, intent, out var construction) && construction != null) return construction;
            // A negative expected version skips the check. A mismatch is rejected and recorded on
            // the resident as its last command.
            if (replayResident != null && intent.ExpectedActorStateVersion >= 0 && intent.ExpectedActorStateVersion != replayResident.Record.SimulationState.StateVersion)
            {
                result.Reason = "stale_state_version";
                replayResident.LastCommand = intent.CommandId;
                replayResident.LastStatus = result.Status;
                replayResident.LastReason = result.Reason;
                return result;
            }
            ResidentSimulationState priorState = null;
            try
            {
                // A copy is kept only for persisted task kinds on a resident, so a failed
                // checkpoint can restore it.
                if (replayResident != null && IsPersistedTask(intent.Kind))
                    priorState = replayResident.Record.SimulationState.Copy();
                // Any kind not listed here, including every resident task kind, goes to
                // StartResidentTask.
                var status = intent.Kind switch
                {
                    "found_settlement" => FoundSettlement(intent),
                    "spawn_resident" => SpawnBootstrapResident(intent),
                    "assign_job" => AssignJob(intent),
                    "release_job" => ReleaseJob(intent),
                    "place_building" => PlaceBuilding(intent),
                    "set_order" => SetOrder(intent),
                    "reproduce" => Reproduce(intent),
                    "migrate" => Migrate(intent),
                    "pioneer" => Pioneer(intent),
                    "upgrade" => Upgrade(intent),
                    _ => StartResidentTask(intent)
                };
                // Handler strings map to statuses. For example, "failed:no_path" becomes Failed
                // with reason "no_path", since the 7-character prefix is stripped. Any
                // unrecognized string stays Rejected, with the string as the reason.
                if (status == "accepted") result.Status = CommandStatus.Accepted;
                else if (status == "completed") result.Status = CommandStatus.Completed;
                else if (status.StartsWith("failed:", StringComparison.Ordinal)) { result.Status = CommandStatus.Failed; result.Reason = status.Substring(7); }
                else result.Reason = status;
            }
            catch (Exception e)
            {
                // The exception becomes a reason such as "exception:InvalidOperationException",
                // and no state is rolled back here.
                result.Status = CommandStatus.Failed;
                result.Reason = "exception:" + e.GetType().Name;
            }
            // Accepted results leave the resident's last-command fields untouched; every other
            // outcome overwrites them.
            if (replayResident != null && result.Status != CommandStatus.Accepted)
            {
                replayResident.LastCommand = intent.CommandId;
                replayResident.LastStatus = result.Status;
                replayResident.LastReason = result.Reason;
            }
            // An accepted persisted task is checkpointed immediately for this resident, with its
            // receipt stored first when it has an id.
            if (replayResident != null && result.Status == CommandStatus.Accepted && IsPersistedTask(intent.Kind))
            {
                if (intent.CommandId != Guid.Empty)
                    worldCommandReceipts.Add(intent.CommandId, NewCommandReceipt(intent, result));
                var checkpoint = CheckpointSnapshot(replayResident.Record.Id);
                if (checkpoint == PersistenceCheckpointStatus.Failed)
                {
                    // The task is torn down only if it belongs to this command. The resident's
                    // state then reverts to the copy, or to a fresh state when no copy was taken,
                    // and the receipt is removed.
                    if (replayResident.Task != null && replayResident.Task.CommandId == intent.CommandId)
                    {
                        replayResident.Task.SocialTarget?.SocialApproaches.Remove(replayResident);
                        replayResident.Task.Routine.Dispose();
                        replayResident.Task = null;
                    }
                    replayResident.Record.SimulationState = priorState ?? new ResidentSimulationState();
                    worldCommandReceipts.Remove(intent.CommandId);
                    result.Status = CommandStatus.Rejected;
                    result.Reason = "persistence_unavailable";
                    replayResident.LastCommand = intent.CommandId;
                    replayResident.LastStatus = result.Status;
                    replayResident.LastReason = result.Reason;
                    return result;
                }
                // Tick retries this checkpoint before doing any other work.
                if (checkpoint == PersistenceCheckpointStatus.Pending)
                    initialCommandCheckpointPending = true;
            }
            if (result.Status != CommandStatus.Rejected)
            {
                // The goal goes to the resident, or else to a settlement whose id is the actor id,
                // for any non-rejected result.
                if (replayResident != null) replayResident.Goal = intent.Goal;
                else if (settlementById.TryGetValue(intent.ActorId, out var fromSettlement)) fromSettlement.Goal = intent.Goal;
                Dirty = true;
            }
            // Only non-resident kinds are recorded as world commands, and only when not rejected.
            if (!IntentKinds.IsResidentKind(intent.Kind) && result.Status != CommandStatus.Rejected)
                RecordWorldCommand(intent, result);
            return result;
        }

        /// <summary>
        /// Answers a repeated command id from the resident's own state, preferring the active
        /// command over the last finished one; an empty id never matches. The result is a match
        /// only when kind, target and unit key agree ordinally, and for withdraw or trade the
        /// amount must also equal the intent amount raised to at least 1. A last trade of 3 retried
        /// with Amount 0 compares 3 with 1 and is rejected as command_id_conflict.
        /// </summary>
        private bool TryReplayConstructionCommand(Resident resident, IntentMessage intent, out ResultMessage result)
        {
            var state = resident.Record.SimulationState;
            var active = state.ActiveCommandId == intent.CommandId && intent.CommandId != Guid.Empty;
            var recent = state.LastCommandId == intent.CommandId && intent.CommandId != Guid.Empty;
            if (!active && !recent)
            {
                result = null;
                return false;
            }
            var kind = active ? state.TaskKind : state.LastCommandKind;
            var target = active ? state.TaskTarget : state.LastCommandTarget;
            var unitKey = active ? state.UnitKey : state.LastCommandUnitKey;
            var same = string.Equals(kind, intent.Kind, StringComparison.Ordinal) &&
                string.Equals(target, intent.Target, StringComparison.Ordinal) &&
                ((!string.Equals(kind, "withdraw", StringComparison.OrdinalIgnoreCase) &&
                  !string.Equals(kind, "trade", StringComparison.OrdinalIgnoreCase)) ||
                 (active ? state.TaskAmount : state.LastCommandAmount) == Math.Max(1, intent.Amount)) &&
                string.Equals(unitKey, intent.UnitKey, StringComparison.Ordinal);
            result = new ResultMessage
            {
                CommandId = intent.CommandId,
                ActorId = intent.ActorId,
                UnitKey = intent.UnitKey,
                Status = same ? (active ? CommandStatus.Accepted : state.LastCommandStatus) : CommandStatus.Rejected,
                Reason = same ? (active ? "" : state.LastCommandReason) : "command_id_conflict"
            };
            return true;
        }

        /// <summary>
        /// Rewrites the resident state to describe the running task. StateVersion rises on every
        /// call, which is what stale_state_version checks compare against.
        /// </summary>
        private void SetCurrentTaskState(Resident resident, TaskRun task, string phase, string goal)
        {
            var state = resident.Record.SimulationState;
            // Work credit survives only when the same command is being updated.
            if (state.ActiveCommandId != task.CommandId)
                state.WorkCreditSeconds = 0;
            state.FormatVersion = 2;
            state.StateVersion++;
            state.SimulationTimeHours = Hours;
            state.Goal = goal;
            state.CurrentAction = phase;
            state.TaskKind = task.Kind;
            state.TaskTarget = task.Target;
            state.UnitKey = task.UnitKey;
            state.ActiveCommandId = task.CommandId;
            state.WorksiteId = task.SiteId;
            // Makes the resident due at once and notifies the scheduler.
            state.NextDecisionTimeHours = Hours;
            SchedulerDecisionChanged(resident);
        }

        /// <summary>
        /// Records a task's final outcome in its receipt and clears the resident's task state,
        /// keeping the command as Last* fields for replay. An accepted receipt may be finalized
        /// once, and repeating the same terminal status and reason is allowed. Any other change
        /// throws before state is touched.
        /// </summary>
        private void SetTerminalState(Resident resident, Guid commandId, string unitKey, string kind, string target, CommandStatus status, string reason)
        {
            var state = resident.Record.SimulationState;
            // Captured before TaskAmount is cleared, so both the new receipt and LastCommandAmount
            // keep the task's amount.
            var archivedAmount = state.TaskAmount;
            if (worldCommandReceipts.TryGetValue(commandId, out var receipt))
            {
                if (receipt.Status != CommandStatus.Accepted && (receipt.Status != status || receipt.Reason != reason))
                    throw new InvalidOperationException("A terminal command receipt cannot be changed.");
                receipt.Status = status;
                receipt.Reason = reason;
            }
            else if (commandId != Guid.Empty)
                worldCommandReceipts.Add(commandId, new WorldCommandReceipt
                {
                    CommandId = commandId, ActorId = resident.Record.Id, UnitKey = unitKey,
                    Kind = kind, Target = target, Amount = archivedAmount, Status = status, Reason = reason
                });
            state.FormatVersion = 2;
            state.StateVersion = state.StateVersion + 1;
            state.SimulationTimeHours = Hours;
            state.CurrentAction = "";
            state.TaskKind = "";
            state.TaskTarget = "";
            state.UnitKey = "";
            state.ActiveCommandId = Guid.Empty;
            state.WorksiteId = Guid.Empty;
            state.ReservationId = Guid.Empty;
            state.ReservationResourceKey = "";
            state.ReservationAmount = 0;
            state.TaskAmount = 0;
            state.MovementTarget = null;
            state.WorkRemainingSeconds = -1;
            state.WorkTotalSeconds = 0;
            state.WorkCreditSeconds = 0;
            state.Gather = null;
            state.Produce = null;
            state.Social = null;
            state.TravelAction = null;
            state.Market = null;
            // These are the fields TryReplayConstructionCommand compares once the command is no
            // longer active.
            state.LastCommandId = commandId;
            state.LastCommandKind = kind;
            state.LastCommandTarget = target;
            state.LastCommandAmount = archivedAmount;
            state.LastCommandUnitKey = unitKey;
            state.LastCommandStatus = status;
            state.LastCommandReason = reason;
            state.NextDecisionTimeHours = Hours;
            SchedulerDecisionChanged(resident);
        }
        /// <summary>
        /// Measured under the Checkpoint stage. With the default empty id, as Tick uses it, no
        /// resident is named, and the status comes straight from ResolveCheckpoint.
        /// </summary>
        private PersistenceCheckpointStatus CheckpointSnapshot(Guid residentId = default)
        {
            using var _ = Performance?.Measure(SimulationStage.Checkpoint);
            return ResolveCheckpoint(residentId);
        }
    }
}
