/*
 * Part of AgentWorld that rebuilds residents' social, travel, trade and market-attendance tasks
 * from saved simulation state, and faults any resident whose saved phase breaks the rules below.
 * It also coordinates persistence checkpoints, either one resident at a time or as a batch. A
 * batch follows BeginCheckpointBatch, then ResolveCheckpoint calls that register owners, then
 * EndCheckpointBatch, which issues one token and polls it. A durable result becomes per-resident
 * acknowledgements, which later ResolveCheckpoint calls consume. The rest checks and applies
 * confirmed gifts and grants, tracks player positions for tier refresh, and quotes market prices
 * for settlement and player-owned market venues.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using forever.Goap;
using forever.Goap.Planning;
using forever.Goap.Protocol;

using forever.Goap.Authority;

namespace forever.Goap.Agents
{
    public sealed partial class AgentWorld
    {
        /// <summary>
        /// True only between BeginCheckpointBatch and EndCheckpointBatch, and only when batching is
        /// enabled and PersistenceCheckpoint is set. While it is true, ResolveCheckpoint registers
        /// batch owners instead of resolving each resident alone.
        /// </summary>
        private bool collectingCheckpointBatch;
        /// <summary>
        /// Set by EndCheckpointBatch once owners were gathered and a token was issued.
        /// PollCheckpointBatch clears it as soon as the status is anything other than Pending.
        /// </summary>
        private bool pendingCheckpointBatch;
        public const int MaxPlayerCraftCycles = 10;
        public const int MaxLedgerKeys = 40;
        private const string ResidentEventPrefix = "resident:";
        private const int NormalResidentPriority = 0;
        private const int ReadyResidentPriority = 1;
        private SimulationEventQueue residentQueue;
        private bool residentSchedulerDraining;
        private double residentSchedulerDiscontinuityHours;
        private int residentSchedulerSweepVisitsThisTick;
        private long residentSchedulerChangeVersion;
        private long residentSchedulerGlobalChangeVersion;
        private bool residentSchedulerFaulted;
        private bool worldContinuationPosted;
        private long worldCheckpointToken;
        internal const int MaxArchivedReplays = 64;
        private readonly AgentCatalog catalog;
        private readonly IWorldAdapter adapter;
        private readonly AgentWorldOptions options;
        private readonly Random random;
        private long snapshotRevision;
        private bool foundingPending;
        private bool tierAssignmentsInitialized;
        private long viewVersion;
        private long nextCheckpointToken;
        private long pendingCheckpointToken;
        private AgentWorldSnapshot pendingCheckpointSnapshot;
        private int checkpointActionCapacity;
        private long lastCheckpointEligibilityDiagnosticToken;
        private long lastCheckpointTaskRunDiagnosticToken;
        /// <summary>
        /// In batch mode this holds the smallest owner id by Guid.CompareTo, and that one id is
        /// used to resolve the whole batch.
        /// </summary>
        private Guid pendingCheckpointResidentId;
        private bool initialCommandCheckpointPending;
        private bool relocationRunning;
        internal const double OverlapClearanceMetres = 1d;
        private const double ReprojectToleranceMetres = 25d;
        private const int MaxProduceCycles = 4;
        /// <summary>
        /// A null point counts as not finite, so optional positions fail unless they are present
        /// and all three coordinates are real numbers.
        /// </summary>
        static bool Finite(Vec3? point) => point.HasValue && !double.IsNaN(point.Value.X)
            && !double.IsInfinity(point.Value.X) && !double.IsNaN(point.Value.Y)
            && !double.IsInfinity(point.Value.Y) && !double.IsNaN(point.Value.Z)
            && !double.IsInfinity(point.Value.Z);

        /// <summary>
        /// Returns false when there is no active command or the kind is not one handled here, so
        /// the caller can restore the task another way. Returns true whenever this method took
        /// charge of the kind, even if it faulted the resident.
        /// </summary>
        private bool RestoreAdditionalTask(Resident resident)
        {
            var state = resident.Record.SimulationState;
            if (state.ActiveCommandId == Guid.Empty) return false;
            if (state.TaskKind == "socialize")
            {
                RestoreSocialTask(resident);
                return true;
            }
            if (state.TaskKind == "travel")
            {
                RestoreTravelTask(resident);
                return true;
            }
            // Trade and attend_market share the general validity and settlement checks below; any
            // other kind is left to the caller.
            if (state.TaskKind != "trade" && state.TaskKind != "attend_market") return false;
            if (!ValidAdditionalState(resident) || resident.Settlement == null)
            {
                FaultUnrecoverableAction(resident, "restore_invalid_market_state");
                return true;
            }
            var task = RestoredTask(state);
            if (state.TaskKind == "attend_market")
            {
                // An attendant must still be a merchant, and its saved worksite must be a
                // completed building in its own settlement. Its phase must be approach or
                // attending.
                if (!IsMerchant(resident) || !buildingById.TryGetValue(state.WorksiteId, out var site)
                    || !site.Record.Completed || site.Record.SettlementId != resident.Record.SettlementId
                    || (state.CurrentAction != "market_approach" && state.CurrentAction != "attending"))
                {
                    FaultUnrecoverableAction(resident, "restore_invalid_attendant");
                    return true;
                }
                task.Routine = AttendMarketRoutine(resident, site);
            }
            else
            {
                var action = state.Market;
                // A trade must carry a positive amount equal to TaskAmount and be in a known
                // phase. Its venue must not be the resident's own settlement, must still resolve
                // to a market whose site is the saved worksite, and in the stored phase the carry
                // must already be empty.
                if (action == null || action.Amount <= 0 || action.Amount != state.TaskAmount
                    || !new[] { "market_prepare", "market_withdrawn", "market_dealing",
                          "market_return", "market_storing", "market_stored"
                      }.Contains(state.CurrentAction)
                    || action.VenueId == resident.Record.SettlementId
                    || VenueById(action.VenueId) is not MarketVenue restoredVenue
                    || restoredVenue.Site.Record.Id != state.WorksiteId
                    || (state.CurrentAction == "market_stored" && resident.Record.CarryAmount != 0))
                {
                    FaultUnrecoverableAction(resident, "restore_invalid_trade");
                    return true;
                }
                // The routine is rebuilt from the saved sell side, buy side and amount, so it
                // resumes the same deal.
                task.Routine = TradeRoutine(resident, restoredVenue, action.Sell,
                    action.Buy, action.Amount);
            }
            resident.Task = task;
            return true;
        }

        /// <summary>
        /// Copies only the identity fields; every caller sets Routine itself.
        /// </summary>
        private static TaskRun RestoredTask(ResidentSimulationState state)
        {
            return new TaskRun
            {
                CommandId = state.ActiveCommandId,
                UnitKey = state.UnitKey,
                Kind = state.TaskKind,
                Target = state.TaskTarget,
                SiteId = state.WorksiteId
            };
        }

        /// <summary>
        /// Requires a loaded action state that matches the resident, plus finite work timers.
        /// Either remaining is -1 with total 0 (no timer), or 0 ≤ remaining ≤ total with total &gt;
        /// 0. For example, 5 of 10 passes and -1 of 0 passes, but 0 of 0 fails.
        /// </summary>
        private bool ValidAdditionalState(Resident resident)
        {
            var state = resident.Record.SimulationState;

            return loadedActionStates.TryGetValue(state.ActiveCommandId, out var action)
                && MatchesResidentActionState(resident, state, action)
                && !double.IsNaN(state.WorkRemainingSeconds)
                && !double.IsInfinity(state.WorkRemainingSeconds)
                && !double.IsNaN(state.WorkTotalSeconds)
                && !double.IsInfinity(state.WorkTotalSeconds)
                && ((state.WorkRemainingSeconds == -1 && state.WorkTotalSeconds == 0)
                    || (state.WorkRemainingSeconds >= 0 && state.WorkTotalSeconds > 0
                        && state.WorkRemainingSeconds <= state.WorkTotalSeconds));
        }

        private void RestoreTravelTask(Resident resident)
        {
            var state = resident.Record.SimulationState;
            var travel = state.TravelAction;
            var phases = new[] { "travel_prepare", "travel_moving", "travel_search", "travel_site",
                "travel_arrived", "travel_following" };
            // && binds tighter than ||, so each line is its own rejection rule. Positions need
            // only be finite after travel_prepare. travel_site needs a completed search. A leader
            // may not be following, and a follower may only be preparing, moving or following. A
            // resident with no travel party must still belong to a settlement.
            if (travel == null || !phases.Contains(state.CurrentAction) || !ValidAdditionalState(resident)
                || state.CurrentAction != "travel_prepare" && !Finite(travel.Destination)
                || state.CurrentAction != "travel_prepare" && !Finite(travel.Start)
                || state.CurrentAction == "travel_site" && !travel.SearchCompleted
                || travel.FoundingSite.HasValue && !Finite(travel.FoundingSite)
                || resident.Record.Travel != null && (resident.Record.Travel.Legs < 0
                    || (resident.Record.Travel.Leader
                        && state.CurrentAction == "travel_following")
                    || (!resident.Record.Travel.Leader
                        && state.CurrentAction != "travel_prepare"
                        && state.CurrentAction != "travel_moving"
                        && state.CurrentAction != "travel_following"))
                || resident.Record.Travel == null && resident.Settlement == null)
            {
                FaultUnrecoverableAction(resident, "restore_invalid_travel");
                return;
            }
            var task = RestoredTask(state);
            // With no travel party record the routine is an empty enumerator; otherwise it depends
            // on whether the resident leads the party.
            task.Routine = resident.Record.Travel == null ? Enumerable.Empty<Step>().GetEnumerator()
                : resident.Record.Travel.Leader ? TravelLeaderRoutine(resident)
                : TravelFollowerRoutine(resident);
            resident.Task = task;
            // A resident restored in the search phase raises foundingPending again.
            if (state.CurrentAction == "travel_search") foundingPending = true;
        }

        private void RestoreSocialTask(Resident resident)
        {
            var state = resident.Record.SimulationState;
            var social = state.Social;
            // The applied flag must agree with the social_applied phase. An approach must have no
            // session and no participants yet. Later phases need a session, at least two distinct
            // participants that include this resident, and a finite positive duration.
            if (social == null || !ValidAdditionalState(resident) || resident.Settlement == null
                || !new[] { "social_approach", "social_participating", "social_applied" }
                    .Contains(state.CurrentAction)
                || (state.CurrentAction == "social_applied") != social.Applied
                || state.CurrentAction == "social_approach"
                    && (social.SessionId != Guid.Empty || social.Participants.Count != 0)
                || state.CurrentAction != "social_approach"
                    && (social.SessionId == Guid.Empty || social.Participants.Count < 2
                        || social.Participants.Distinct().Count() != social.Participants.Count
                        || !social.Participants.Contains(resident.Record.Id)
                        || !IsFinitePositive(social.DurationSeconds)))
            {
                FaultUnrecoverableAction(resident, "restore_invalid_social_state");
                return;
            }
            var task = RestoredTask(state);
            // An approach only resumes if its target still exists in the same settlement; it is
            // registered again in the target's SocialApproaches.
            if (state.CurrentAction == "social_approach")
            {
                if (!residentById.TryGetValue(social.TargetId, out var target)
                    || target.Settlement != resident.Settlement)
                {
                    FaultUnrecoverableAction(resident, "restore_missing_social_target");
                    return;
                }
                task.SocialTarget = target;
                target.SocialApproaches.Add(resident);
                task.Routine = SocializeRoutine(resident, target);
            }
            else
            {
                // The Conversation object is not attached here; RestoreConversations links it
                // after all tasks are restored.
                task.Routine = ConversationRoutine(resident);
            }
            resident.Task = task;
        }

        /// <summary>
        /// Must run after the social tasks are restored, because it groups residents whose restored
        /// task is socialize by saved session id. Sessions where every member has already applied
        /// its effect are left unchecked.
        /// </summary>
        private void RestoreConversations()
        {
            var sessions = new Dictionary<Guid, Conversation>();
            foreach (var resident in residentById.Values)
            {
                var social = resident.Record.SimulationState.Social;
                if (resident.Task?.Kind != "socialize" || social == null
                    || social.SessionId == Guid.Empty)
                {
                    continue;
                }
                if (!sessions.TryGetValue(social.SessionId, out var conversation))
                {
                    conversation = new Conversation { Id = social.SessionId };
                    sessions[social.SessionId] = conversation;
                }
                conversation.Participants.Add(resident);
                resident.Conversation = conversation;
            }
            foreach (var conversation in sessions.Values)
            {
                if (conversation.Participants.All(x => x.Record.SimulationState.Social.Applied))
                    continue;
                // Sorting makes the comparison with each participant's saved list independent of
                // order.
                var ids = conversation.Participants.Select(x => x.Record.Id).OrderBy(x => x).ToArray();
                foreach (var participant in conversation.Participants)
                {
                    var state = participant.Record.SimulationState.Social;
                    // Valid only if the loaded members number at least two, match each member's
                    // saved participant list exactly, and all share one settlement within 3 metres
                    // of each other. For example, a saved list {A,B,C} with only A and B restored
                    // fails for every member.
                    bool valid = conversation.Participants.Count >= 2
                        && state.Participants.OrderBy(x => x).SequenceEqual(ids)
                        && !conversation.Participants.Any(other => other.Settlement != participant.Settlement
                            || Vec3.Distance(other.Record.Position, participant.Record.Position) > 3);
                    if (valid) continue;
                    FaultUnrecoverableAction(participant, "restore_invalid_social_session");
                    // Only the first invalid participant is faulted, and the method then returns
                    // without examining the remaining sessions.
                    return;
                }
            }
        }

        public bool ResidentCheckpointBatchingEnabled { get; private set; }
        public long CheckpointBatches { get; private set; }
        public long CheckpointBatchParticipants { get; private set; }

        /// <summary>
        /// Reports the batch owner count while a batch is pending; otherwise it reports 1 or 0
        /// depending on whether a single checkpoint is pending.
        /// </summary>
        public int PendingCheckpointOwners => pendingCheckpointBatch
            ? checkpointBatchOwners.Count : (PersistenceCheckpointPending ? 1 : 0);

        /// <summary>
        /// Switching to the current value does nothing. Switching while a checkpoint, a batch
        /// collection or any acknowledgement is outstanding throws, so one boundary never mixes
        /// both modes.
        /// </summary>
        public void ConfigureCheckpointBatching(bool enabled)
        {
            if (enabled == ResidentCheckpointBatchingEnabled) return;
            if (PersistenceCheckpointPending || collectingCheckpointBatch
                || checkpointAcknowledgements.Count != 0)
            {
                throw new InvalidOperationException("Checkpoint batching cannot change across an unresolved action boundary.");
            }
            ResidentCheckpointBatchingEnabled = enabled;
        }

        /// <summary>
        /// A resident is ready when it holds an acknowledgement or belongs to the batch currently
        /// pending.
        /// </summary>
        private bool CheckpointPhaseReady(Guid id) =>
            checkpointAcknowledgements.ContainsKey(id) || (pendingCheckpointBatch
                && checkpointBatchOwners.ContainsKey(id));

        /// <summary>
        /// Drops acknowledgements whose resident is gone or whose task object has since been
        /// replaced, so a stale durable phase cannot satisfy a new task.
        /// </summary>
        private void BeginCheckpointBatch()
        {
            staleCheckpointAcknowledgements.Clear();
            foreach (var acknowledgement in checkpointAcknowledgements)
            {
                if (!residentById.TryGetValue(acknowledgement.Key, out var current)
                    || !ReferenceEquals(current.Task, acknowledgement.Value.Task))
                    staleCheckpointAcknowledgements.Add(acknowledgement.Key);
            }
            // Removal happens after the enumeration, because changing a Dictionary while it is
            // being enumerated throws; the scratch list is cleared again for the next use.
            foreach (var id in staleCheckpointAcknowledgements)
                checkpointAcknowledgements.Remove(id);
            staleCheckpointAcknowledgements.Clear();
            collectingCheckpointBatch = ResidentCheckpointBatchingEnabled
                && PersistenceCheckpoint != null;
        }

        /// <summary>
        /// Called with completed false when the sweep did not finish. If no owners were registered,
        /// only the collection flag is reset.
        /// </summary>
        private void EndCheckpointBatch(bool completed)
        {
            collectingCheckpointBatch = false;
            if (checkpointBatchOwners.Count == 0) return;
            // An interrupted sweep or an earlier persistence fault discards the owners without a
            // token, and the whole persistence layer is marked faulted.
            if (!completed || PersistenceFaulted)
            {
                PersistenceFaulted = true;
                PersistenceFaultReason = "checkpoint_batch_interrupted";
                Diagnostics?.Invoke("[GOAP] resident checkpoint batch interrupted; unconfirmed transitions remain paused.");
                checkpointBatchOwners.Clear();
                return;
            }
            // Only one checkpoint boundary may be outstanding at a time.
            if (pendingCheckpointToken != 0)
                throw new InvalidOperationException("A resident checkpoint batch cannot replace another pending boundary.");
            pendingCheckpointBatch = true;
            pendingCheckpointToken = ++nextCheckpointToken;
            pendingCheckpointResidentId = Guid.Empty;
            // Each owner is reported to the scheduler while the loop keeps the smallest id as the
            // batch's representative key.
            foreach (var id in checkpointBatchOwners.Keys)
            {
                if (pendingCheckpointResidentId == Guid.Empty
                    || id.CompareTo(pendingCheckpointResidentId) < 0)
                    pendingCheckpointResidentId = id;
                SchedulerReadinessChanged(id);
            }
            CheckpointBatches++;
            CheckpointBatchParticipants += checkpointBatchOwners.Count;
            // The measurement scope covers PollCheckpointBatch and is disposed when the method
            // returns.
            using var _ = Performance?.Measure(SimulationStage.Checkpoint);
            PollCheckpointBatch();
        }

        /// <summary>
        /// Resolves the whole batch through the representative id. Pending leaves everything in
        /// place. Durable turns each owner into an acknowledgement holding its captured state. Any
        /// other status clears the owners without acknowledging them.
        /// </summary>
        private PersistenceCheckpointStatus PollCheckpointBatch()
        {
            var status = ResolveSingleCheckpoint(pendingCheckpointResidentId,
                out var batchBoundary);
            if (status == PersistenceCheckpointStatus.Pending) return status;
            List<(Resident, CheckpointOwner)> finalizable = null;
            if (status == PersistenceCheckpointStatus.Durable)
            {
                int acknowledged = 0;
                // A durable result must come with the captured boundary, because the owners'
                // states are read from it.
                if (batchBoundary == null)
                {
                    PersistenceFaulted = true;
                    PersistenceFaultReason = "checkpoint_batch_boundary_missing";
                    throw new InvalidOperationException("A durable checkpoint batch has no captured boundary.");
                }
                foreach (var resident in batchBoundary.Residents)
                {
                    // Boundary residents outside this batch are ignored; every owner must still be
                    // found, which the count check below enforces.
                    if (!checkpointBatchOwners.TryGetValue(resident.Id, out var owner))
                        continue;
                    owner.State = resident.SimulationState;
                    checkpointAcknowledgements[resident.Id] = owner;
                    acknowledged++;
                    // Finalizing tasks are collected here and finished only after the batch flags
                    // are cleared.
                    if (owner.Task.Finalizing
                        && residentById.TryGetValue(resident.Id, out var ownerResident))
                    {
                        (finalizable ?? (finalizable =
                            new List<(Resident, CheckpointOwner)>())).Add((ownerResident, owner));
                    }
                }
                // If any owner is missing from the durable boundary, its phase was never
                // persisted, so persistence is faulted and the method throws.
                if (acknowledged != checkpointBatchOwners.Count)
                {
                    PersistenceFaulted = true;
                    PersistenceFaultReason = "checkpoint_batch_owner_missing";
                    throw new InvalidOperationException("A durable checkpoint batch is missing a resident owner.");
                }
            }
            // Reached for Durable and for every other non-pending status alike.
            checkpointBatchOwners.Clear();
            pendingCheckpointBatch = false;
            if (finalizable != null)
            {
                foreach (var resident in finalizable)
                {
                    // Finalizes only when the task object is unchanged and the live phase still
                    // equals the one made durable. The acknowledgement is consumed before
                    // FinalizeTask runs.
                    if (ReferenceEquals(resident.Item1.Task, resident.Item2.Task)
                        && resident.Item2.State != null
                        && ResidentCheckpointEquality.SameCheckpointPhase(
                            resident.Item1.Record.SimulationState, resident.Item2.State))
                    {
                        checkpointAcknowledgements.Remove(resident.Item1.Record.Id);
                        FinalizeTask(resident.Item1, resident.Item2.Task);
                    }
                }
            }
            return status;
        }

        /// <summary>
        /// Checks a stored acknowledgement first, then a single boundary pending during collection,
        /// then batch registration, and finally resolves on its own.
        /// </summary>
        private PersistenceCheckpointStatus ResolveCheckpoint(Guid residentId)
        {
            residentById.TryGetValue(residentId, out var resident);
            if (checkpointAcknowledgements.TryGetValue(residentId, out var acknowledged))
            {
                // The acknowledgement is consumed even when it no longer matches, so a mismatch
                // falls through to a fresh resolution.
                checkpointAcknowledgements.Remove(residentId);
                var state = acknowledged.State ?? throw new InvalidOperationException(
                    "A checkpoint acknowledgement has no durable phase.");
                // A live StateVersion below the durable one means the resident went backwards,
                // which cannot be recovered.
                if (resident != null && resident.Record.SimulationState.StateVersion
                    < state.StateVersion)
                {
                    FaultUnrecoverableAction(resident, "checkpoint_phase_revision_regressed");
                    return PersistenceCheckpointStatus.Failed;
                }
                if (resident != null && ReferenceEquals(resident.Task, acknowledged.Task)
                    && ResidentCheckpointEquality.SameCheckpointPhase(
                        resident.Record.SimulationState, state))
                {
                    return PersistenceCheckpointStatus.Durable;
                }
            }
            // A single boundary issued before batching started still holds the token: only its
            // resident may resolve it, and everyone else waits.
            if (collectingCheckpointBatch && pendingCheckpointToken != 0
                && !pendingCheckpointBatch)
            {
                return residentId == pendingCheckpointResidentId
                    ? ResolveSingleCheckpoint(residentId, out _)
                    : PersistenceCheckpointStatus.Pending;
            }
            if (collectingCheckpointBatch)
            {
                var task = resident?.Task;
                // Only persisted task kinds join the batch; a repeated call replaces the owner
                // entry with one for the current task.
                if (task != null && IsPersistedTask(task.Kind))
                {
                    checkpointBatchOwners[residentId] = new CheckpointOwner { Task = task };
                    return PersistenceCheckpointStatus.Pending;
                }
            }
            return ResolveSingleCheckpoint(residentId, out _);
        }

        /// <summary>
        /// Matching is case-insensitive. The currency key is checked first, then the first catalog
        /// resource whose key matches; an unknown key yields an empty string.
        /// </summary>
        public string CanonicalGiftKey(string key)
        {
            if (string.Equals(key, Economy.CurrencyKey, StringComparison.OrdinalIgnoreCase))
                return Economy.CurrencyKey;
            return catalog.Resources.Keys.FirstOrDefault(k => string.Equals(k, key,
                StringComparison.OrdinalIgnoreCase)) ?? "";
        }

        public string ValidateResidentGift(ItemTransferRequest request)
        {
            return ValidateResidentReceipt(request.RecipientId, request.ItemKey, request.Quantity);
        }

        /// <summary>
        /// A grant needs the exact canonical spelling, so "Wood" is refused when the catalog key is
        /// "wood". The gift path does not apply this check.
        /// </summary>
        public string ValidateResidentGrant(ItemGrantRequest request)
        {
            return CanonicalGiftKey(request.ItemKey) == request.ItemKey
                ? ValidateResidentReceipt(request.RecipientId, request.ItemKey, request.Quantity)
                : "unknown_item";
        }

        /// <summary>
        /// An empty string means accepted. Currency is only checked for overflow and is allowed
        /// even while the resident is busy. Items need an idle resident, an empty or same-key
        /// carry, and room in the stack: with stack 20, carry 15 and quantity 6, 6 &gt; 5 gives
        /// inventory_full.
        /// </summary>
        private string ValidateResidentReceipt(Guid recipient, string itemKey, int quantity)
        {
            if (!residentById.TryGetValue(recipient, out var resident)) return "recipient_missing";
            if (itemKey == Economy.CurrencyKey)
                return resident.Record.Coins >= 0
                    && resident.Record.Coins <= int.MaxValue - quantity ? "" : "quantity_overflow";
            if (resident.Task != null) return "recipient_busy";
            if (resident.Record.CarryAmount > 0 && resident.Record.CarryKey != itemKey)
                return "recipient_carry_conflict";
            if (quantity > catalog.StackSize(itemKey) - resident.Record.CarryAmount)
                return "inventory_full";
            return resident.Record.CarryAmount >= 0
                && resident.Record.CarryAmount <= int.MaxValue - quantity
                ? "" : "quantity_overflow";
        }

        /// <summary>
        /// Overwrites coins and carry with the recipient values from the result instead of adding
        /// the quantity, and marks the world dirty.
        /// </summary>
        public void ApplyConfirmedResidentGift(Guid recipient, ItemTransferResult result)
        {
            if (!result.Succeeded || result.Replay || result.Unknown || result.NotFound
                || !residentById.TryGetValue(recipient, out var resident))
                throw new InvalidOperationException("Cannot apply an unconfirmed resident gift.");
            resident.Record.Coins = result.RecipientCoins;
            resident.Record.CarryKey = result.RecipientCarryKey;
            resident.Record.CarryAmount = result.RecipientCarryAmount;
            Dirty = true;
        }

        public void ApplyConfirmedResidentGrant(Guid recipient, ItemGrantResult result)
        {
            if (!result.Succeeded || result.Replay || result.Unknown || result.NotFound
                || !residentById.TryGetValue(recipient, out var resident))
                throw new InvalidOperationException("Cannot apply an unconfirmed resident grant.");
            resident.Record.Coins = result.RecipientCoins;
            resident.Record.CarryKey = result.RecipientCarryKey;
            resident.Record.CarryAmount = result.RecipientCarryAmount;
            Dirty = true;
        }

        public long TradedUnits { get; private set; }

        EconomyDef Economy => catalog.Economy;

        /// <summary>
        /// Returns the first completed building whose worksite matches the market worksite id
        /// case-insensitively; null when there is none or the economy is off.
        /// </summary>
        Building MarketOf(Settlement s)
        {
            if (!Economy.Enabled) return null;
            return s.Buildings.FirstOrDefault(b => b.Record.Completed
                && string.Equals(b.Record.WorksiteId, Economy.MarketWorksiteId,
                    StringComparison.OrdinalIgnoreCase));
        }

        bool IsMerchant(Resident r)
        {
            return string.Equals(r.Record.JobId, Economy.MerchantJobId,
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A settlement market is open only while an awake merchant stands within the attendant
        /// radius plus the site radius.
        /// </summary>
        bool MarketOpen(Settlement s, Building site)
        {
            return s.Residents.Any(r => !r.Sleeping && IsMerchant(r)
                && Vec3.Distance(r.Record.Position, site.Record.Position)
                    <= Economy.AttendantRadius + site.Radius);
        }

        /// <summary>
        /// Blank names are dropped and names are case-insensitive, so entries differing only by
        /// case keep the later value. The first call always refreshes every tier; after that, tiers
        /// refresh per resident and only when a position was added, removed or moved.
        /// </summary>
        public void SetPlayerPositions(IReadOnlyDictionary<string, Vec3> positions)
        {
            var normalized = new Dictionary<string, Vec3>(StringComparer.OrdinalIgnoreCase);
            foreach (var position in positions)
            {
                if (!string.IsNullOrWhiteSpace(position.Key))
                    normalized[position.Key] = position.Value;
            }
            // When the counts are equal, any changed name shows up as a missing key, so a swapped
            // player still counts as a change.
            bool changed = normalized.Count != playerPositions.Count
                || normalized.Any(entry => !playerPositions.TryGetValue(entry.Key, out var previous)
                    || Vec3.Distance(previous, entry.Value) > 0);
            playerPositions.Clear();
            foreach (var position in normalized) playerPositions[position.Key] = position.Value;
            if (!changed && tierAssignmentsInitialized) return;
            if (!tierAssignmentsInitialized) RefreshAllSimulationTiers();
            else
            {
                foreach (var resident in residentById.Values)
                {
                    RefreshSimulationTier(resident);
                }
            }
        }

        /// <summary>
        /// A player market must be a completed, player-owned site listed in playerSites whose
        /// worksite is one of the configured player market worksites.
        /// </summary>
        bool IsPlayerMarket(Building b)
        {
            return Economy.Enabled && b.Record.Completed && b.Record.OwnerPlayer.Length > 0
                && playerSites.Contains(b) && Economy.PlayerMarketWorksites.Contains(
                    b.Record.WorksiteId, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Lazily yields every settlement market and then every player market, creating a new venue
        /// object on each enumeration.
        /// </summary>
        IEnumerable<MarketVenue> Venues()
        {
            if (!Economy.Enabled) yield break;
            foreach (var settlement in settlements)
            {
                var site = MarketOf(settlement);
                if (site != null)
                    yield return new MarketVenue { Settlement = settlement, Site = site };
            }
            foreach (var site in playerSites)
            {
                if (IsPlayerMarket(site))
                    yield return new MarketVenue { Site = site };
            }
        }

        /// <summary>
        /// The id is tried as a settlement id first and then as a player-market building id; null
        /// if neither resolves.
        /// </summary>
        MarketVenue VenueById(Guid id)
        {
            if (!Economy.Enabled) return null;
            if (settlementById.TryGetValue(id, out var settlement))
            {
                var site = MarketOf(settlement);
                return site == null ? null : new MarketVenue { Settlement = settlement, Site = site };
            }
            return buildingById.TryGetValue(id, out var building) && IsPlayerMarket(building)
                ? new MarketVenue { Site = building } : null;
        }

        /// <summary>
        /// A player venue is open only while the position reported for v.OwnerPlayer lies within
        /// the attendant radius plus the site radius.
        /// </summary>
        bool VenueOpen(MarketVenue v)
        {
            if (v.Settlement != null) return MarketOpen(v.Settlement, v.Site);
            return playerPositions.TryGetValue(v.OwnerPlayer, out var p)
                && Vec3.Distance(p, v.Site.Record.Position)
                    <= Economy.AttendantRadius + v.Site.Radius;
        }

        /// <summary>
        /// Settlement markets hold back KeepStock units from sale; player venues hold back nothing.
        /// </summary>
        int Reserve(MarketVenue v)
        {
            return v.Settlement == null ? 0 : Economy.KeepStock;
        }

        /// <summary>
        /// Adds the pooled "food" order to a food item's own order and clamps the result at zero:
        /// an order of 3 with a pooled -5 gives 0.
        /// </summary>
        int MarketDemand(MarketVenue v, string key)
        {
            if (v.Settlement == null) return 0;
            var record = v.Settlement.Record;
            int exact = record.Orders.TryGetValue(key, out var explicitOrder) ? explicitOrder : 0;
            if (catalog.IsFood(key) && record.Orders.TryGetValue("food", out var pooled))
                exact += pooled;
            return Math.Max(0, exact);
        }

        /// <summary>
        /// The shifts let a caller price a hypothetical stock or demand change; both inputs are
        /// clamped at zero before Economy.Price.
        /// </summary>
        int Quote(MarketVenue v, TradeSide side, string key, int quality,
            Guid traderId, int supplyShift = 0, int demandShift = 0)
        {
            return Economy.Price(side, key, quality,
                Math.Max(0, StockLedger.Amount(v.Stock, key) + supplyShift),
                Math.Max(0, MarketDemand(v, key) + demandShift), traderId, v.Id);
        }

        /// <summary>
        /// Publishes one fact per venue with its open state, treasury and quality-0 price tables.
        /// </summary>
        void AddMarketFacts(FactsMessage facts)
        {
            foreach (var v in Venues())
            {
                var market = new MarketFact
                {
                    SettlementId = v.Settlement?.Record.Id ?? Guid.Empty,
                    BuildingId = v.Site.Record.Id, Position = v.Site.Record.Position,
                    Open = VenueOpen(v), Treasury = v.Till
                };
                FillPrices(v, market.BuyPrices, market.SellPrices);
                facts.Markets.Add(market);
            }
        }

        /// <summary>
        /// Keys come from the base prices plus the venue's stock, deduplicated case-insensitively.
        /// A buy price is always listed, but a sell price only when stock exceeds the reserve, so
        /// KeepStock 5 with stock 5 lists none.
        /// </summary>
        void FillPrices(MarketVenue v, Dictionary<string, int> buyPrices,
            Dictionary<string, int> sellPrices)
        {
            foreach (var key in Economy.BasePrices.Keys.Concat(v.Stock.Keys)
                .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                buyPrices[key] = Quote(v, TradeSide.MarketBuys, key, 0, Guid.Empty);
                if (StockLedger.Amount(v.Stock, key) > Reserve(v))
                    sellPrices[key] = Quote(v, TradeSide.MarketSells, key, 0, Guid.Empty);
            }
        }

        (Vec3 position, double radius) StoragePoint(Settlement s, Vec3 from)
        {
            // Prefers the nearest completed storage building, then any building at all, and
            // finally the settlement centre with radius 3. The building radius is padded by 1.5.
            var storageSite = s.Buildings.Where(b => b.Record.Completed && b.Def.IsStorage)
                .OrderBy(b => Vec3.Distance(b.Record.Position, from)).FirstOrDefault()
                ?? s.Buildings.FirstOrDefault();
            return storageSite == null
                ? (s.Record.Center, 3d) : (storageSite.Record.Position,
                    storageSite.Radius + 1.5);
        }
    }
}
