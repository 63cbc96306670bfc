/*
 * Runs resident activities as coroutines that yield steps: production cycles at a worksite,
 * hauling and delivering construction materials, sleeping, conversations and wandering. A few
 * helpers support them by picking harvest sources and checking stock. Each routine reads its phase
 * from the resident's SimulationState.CurrentAction, so a resumed routine skips phases it has
 * already finished. Progress is marked by calling SetCurrentTaskState and then yielding a
 * CheckpointStep. Fail only writes the task's FailReason, so every caller ends the routine itself
 * right after it. Production takes its inputs before the work starts and records them on the
 * produce state, so RefundProduceCycle can return them if the cycle is cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using forever.Goap.Protocol;
namespace forever.Goap.Agents
{
    public sealed partial class AgentWorld
    {
        /// <summary>
        /// Loops through the phases approach_worksite, produce_ready and producing, then returns to
        /// produce_ready for the next cycle. It stops when MaxProduceCycles is reached, when inputs
        /// run out, or when the output is no longer wanted after at least one cycle. A stop counts
        /// as a failure only if no cycle has completed yet.
        /// </summary>
        IEnumerator<Step> ProduceRoutine(Resident r, TaskRun task, RecipeDef recipe, Building site)
        {
            var state = r.Record.SimulationState;
            var produce = state.Produce;
            var s = settlementById[produce.SettlementId];
            // A routine resumed in produce_ready or producing skips the walk, because the phase is
            // read from the saved state.
            if (state.CurrentAction == "approach_worksite")
            {
                yield return MoveTo(site.Record.Position, site.Radius + 1.5, false);
                SetCurrentTaskState(r, task, "produce_ready", state.Goal);
                yield return new CheckpointStep();
            }
            while (true)
            {
                if (state.CurrentAction == "produce_ready")
                {
                    // The deferred interrupt is checked here, between cycles, so a cycle already
                    // in producing runs to its end before the reason takes effect.
                    if (produce.DeferredInterruptReason.Length > 0)
                    {
                        Fail(r, produce.DeferredInterruptReason);
                        yield break;
                    }

                    // && binds tighter than ||, so StillWanted is only consulted once at least one
                    // cycle has completed. With zero cycles, only the cycle cap and the inputs
                    // decide.
                    if (produce.CompletedCycles >= MaxProduceCycles || !HasInputs(s, recipe) || produce.CompletedCycles > 0 && !StillWanted(s, recipe))
                    {
                        if (produce.CompletedCycles == 0)
                            Fail(r, "missing_inputs");
                        yield break;
                    }

                    var effect = EffectOf(site);
                    // The roll depends only on the command id and the cycle number, so replaying
                    // the same cycle gives the same output amount.
                    var outputRoll = ProduceOutputRoll(task.CommandId, produce.CompletedCycles);
                    var consumed = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    var lostQuality = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    // Inputs are taken one unit at a time, so PickStock can choose a different
                    // matching key for each unit. The stock quality before and after each take is
                    // summed per key as the quality removed, and the refund puts it back.
                    foreach (var input in recipe.Inputs)
                        for (var i = 0; i < input.Amount; i++)
                        {
                            var key = PickStock(s, input);
                            s.Record.StockQuality.TryGetValue(key, out var before);
                            TakeStock(s, key, 1);
                            s.Record.StockQuality.TryGetValue(key, out var after);
                            consumed[key] = consumed.TryGetValue(key, out var n) ? n + 1 : 1;
                            lostQuality[key] = lostQuality.TryGetValue(key, out var lost) ? lost + before - after : before - after;
                        }
                    // This flag is set before the checkpoint, so a cancellation from here until
                    // ClearProduceCycle makes RefundProduceCycle return these inputs.
                    produce.CycleInputsConsumed = true;
                    produce.CycleInputs = consumed;
                    produce.CycleInputQuality = lostQuality;
                    produce.CycleQuality = catalog.ClampQuality(recipe.BaseQuality + effect.QualityDelta);
                    produce.CycleOutputFactor = effect.OutputFactor;
                    produce.CycleWorkSeconds = CycleSeconds(recipe, effect);
                    produce.CycleWorkStarted = false;
                    produce.CycleOutputRoll = outputRoll;
                    produce.CycleOutputAmount = ProduceOutputAmount(recipe, effect.OutputFactor, outputRoll);
                    SetCurrentTaskState(r, task, "producing", state.Goal);
                    Dirty = true;
                    yield return new CheckpointStep();
                }

                if (state.CurrentAction != "producing")
                {
                    Fail(r, "invalid_produce_phase");
                    yield break;
                }

                // Work is skipped only on a resume where the cycle's work has already started and
                // WorkRemainingSeconds is negative.
                if (!produce.CycleWorkStarted || state.WorkRemainingSeconds >= 0)
                {
                    produce.CycleWorkStarted = true;
                    yield return new WorkStep { Seconds = produce.CycleWorkSeconds, Activity = "producing" };
                }

                // The same amount is added to every output key. A zero or negative amount adds
                // nothing and leaves orders unchanged.
                var amount = produce.CycleOutputAmount;
                foreach (var u in recipe.Outputs)
                {
                    if (amount <= 0) break;
                    StockLedger.Add(s.Record, u, amount, produce.CycleQuality);
                    ReduceOrder(s, u, amount);
                }
                // Counts one entry per output key, with negative amounts counted as zero. For
                // example, an amount of 3 with 2 outputs adds 6.
                var producedEntries = (long)Math.Max(0, amount) * recipe.Outputs.Count;
                ProducedUnits += producedEntries;
                produce.OutputUnits += producedEntries;
                produce.LastOutputRoll = produce.CycleOutputRoll;
                produce.LastOutputAmount = amount;
                produce.CompletedCycles++;
                // Clearing the cycle here stops a later refund from returning inputs that have
                // already become output.
                ClearProduceCycle(produce);
                SetCurrentTaskState(r, task, "produce_ready", state.Goal);
                Dirty = true;
                yield return new CheckpointStep();
            }
        }

        /// <summary>
        /// Resets every per-cycle field. The roll goes to -1, which lies outside the [0, 1) range
        /// that ProduceOutputRoll returns, and CycleInputsConsumed goes to false so a refund does
        /// nothing.
        /// </summary>
        static void ClearProduceCycle(ProduceActionState produce)
        {
            produce.CycleInputsConsumed = false;
            produce.CycleInputs = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            produce.CycleInputQuality = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            produce.CycleQuality = 0;
            produce.CycleOutputFactor = 0;
            produce.CycleWorkSeconds = 0;
            produce.CycleWorkStarted = false;
            produce.CycleOutputRoll = -1;
            produce.CycleOutputAmount = 0;
        }

        /// <summary>
        /// Computes floor(max(1, OutputAmount) × factor + roll). Because the roll lies in [0, 1),
        /// it rounds the fractional part up or down at random. For example, 2 × 1.25 = 2.5 gives 3
        /// when the roll is 0.6 (3.1) and 2 when the roll is 0.4 (2.9).
        /// </summary>
        static int ProduceOutputAmount(RecipeDef recipe, double factor, double roll)
        {
            var exact = Math.Max(1, recipe.OutputAmount) * factor + roll;
            return (int)Math.Floor(exact);
        }

        /// <summary>
        /// Hashes the context string with SHA-256 and reads the first 8 bytes as a UInt64, using
        /// BitConverter byte order. Shifting right by 11 keeps 53 bits, and scaling by 2^-53 maps
        /// them into [0, 1), so the same command and cycle always give the same value.
        /// </summary>
        static double ProduceOutputRoll(Guid commandId, int cycle)
        {
            var context = string.Join(
                "|",
                "produce-output-roll:v2",
                commandId.ToString("N"),
                cycle.ToString(System.Globalization.CultureInfo.InvariantCulture));
            using var sha = System.Security.Cryptography.SHA256.Create();
            var value = BitConverter.ToUInt64(
                sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(context)),
                0) >> 11;
            return value * (1.0 / (1UL << 53));
        }

        /// <summary>
        /// Does something only when the resident's active command is this task and the cycle's
        /// inputs were consumed. The amounts are added back to the settlement stock, and the cycle
        /// is cleared even if the settlement no longer exists.
        /// </summary>
        void RefundProduceCycle(Resident r, TaskRun task)
        {
            var state = r.Record.SimulationState;
            var produce = state.ActiveCommandId == task.CommandId
                ? state.Produce
                : null;
            if (produce is null || !produce.CycleInputsConsumed)
                return;
            if (settlementById.TryGetValue(produce.SettlementId, out var s))
            {
                foreach (var entry in produce.CycleInputs)
                {
                    s.Record.Stock[entry.Key] = StockLedger.Amount(s.Record, entry.Key) + entry.Value;
                    var lost = produce.CycleInputQuality.TryGetValue(entry.Key, out var q) ? q : 0;
                    // Only positive quality losses are put back, added on top of whatever quality
                    // the key holds now.
                    if (lost > 0)
                        s.Record.StockQuality[entry.Key] = (s.Record.StockQuality.TryGetValue(entry.Key, out var current) ? current : 0) + lost;
                }
                Diagnostics?.Invoke($"[GOAP] production cycle cancelled, inputs returned: resident={r.Record.Id:D} command={task.CommandId:D} reason={task.FailReason}");
            }
            else
                Diagnostics?.Invoke($"[GOAP] production cycle cancelled without settlement, inputs lost: resident={r.Record.Id:D} command={task.CommandId:D}");
            ClearProduceCycle(produce);
            Dirty = true;
        }

        /// <summary>
        /// Moves through the phases to_storage, to_worksite and delivering. It picks up at most 4
        /// units of one cost from storage, then delivers one unit per work step with a checkpoint
        /// after each. The reservation fields on the simulation state record the load between
        /// phases.
        /// </summary>
        IEnumerator<Step> ConstructRoutine(Resident r, TaskRun task, Building site)
        {
            var s = r.Settlement;
            var state = r.Record.SimulationState;
            var phase = state.CurrentAction;
            if (phase == "to_storage")
            {
                var storage = StorageFor(s, r.Record.Position);
                yield return MoveTo(storage.Record.Position, storage.Radius + 2, true);
                // A site whose settlement differs from the resident's settlement is not supplied.
                if (site.Record.SettlementId != s.Record.Id) { Fail(r, "territory_changed"); yield break; }
                var playerSite = site.Record.OwnerPlayer.Length > 0;
                // A site with a non-empty OwnerPlayer may only draw stock beyond what unfinished
                // buildings still need, measured by PlayerSurplus.
                var selectedIndex = playerSite ? NextPlayerConstructionCost(s, site) : NextConstructionCost(s, site);
                if (site.Record.Completed || selectedIndex < 0)
                {
                    Fail(r, "missing_materials");
                    yield break;
                }
                var selected = site.Blueprint.Costs[selectedIndex];
                // NextPlayerConstructionCost has just confirmed that a matching key with surplus
                // exists, and nothing yields in between, so First finds one.
                var key = playerSite
                    ? s.Record.Stock.First(p => PlayerSurplus(s, p.Key) > 0 && catalog.Matches(selected, p.Key)).Key
                    : PickStock(s, selected);
                // Takes the smallest of 4, the stack size, the stock on hand and the amount still
                // outstanding. For example, with a stack of 10, 7 in stock and 3 outstanding, the
                // resident picks up 3.
                var amount = Math.Min(4, Math.Min(catalog.StackSize(key), Math.Min(s.Record.Stock[key], Outstanding(s, site, selectedIndex))));
                if (playerSite)
                    amount = Math.Min(amount, PlayerSurplus(s, key));
                if (amount <= 0)
                {
                    Fail(r, "missing_surplus");
                    yield break;
                }
                // TakeStock's return value is stored as the quality of the carried load.
                r.Record.CarryQuality = TakeStock(s, key, amount);
                r.Record.CarryKey = key;
                r.Record.CarryAmount = amount;
                // The site revision is recorded so the arrival step can tell whether the site
                // changed while the resident was walking.
                state.ExpectedWorksiteRevision = site.Record.Revision;
                // The id is built from the seed, resident, command, site, cost index and pickup
                // count. The count is then increased, with an overflow check, so each pickup gets
                // a different id.
                state.ReservationId = StableOperationId.ConstructionReservation(
                    options.Seed,
                    r.Record.Id,
                    task.CommandId,
                    site.Record.Id,
                    selectedIndex,
                    state.PickupSequence);
                state.PickupSequence = checked(state.PickupSequence + 1);
                state.ReservationResourceKey = key;
                state.ReservationAmount = amount;
                SetCurrentTaskState(r, task, "to_worksite", state.Goal);
                Dirty = true;
                yield return new CheckpointStep();
                // phase was read only once at the start, so it is moved forward here by hand to
                // run the next block in the same pass.
                phase = "to_worksite";
            }

            if (phase == "to_worksite")
            {
                // The reservation must agree with the carried load, with a matching key and
                // positive amounts, before the resident walks to the site. This catches a resumed
                // state that is inconsistent.
                if (state.ReservationId == Guid.Empty
                    || state.ReservationAmount <= 0
                    || r.Record.CarryAmount <= 0
                    || !string.Equals(state.ReservationResourceKey, r.Record.CarryKey, StringComparison.OrdinalIgnoreCase))
                {
                    Fail(r, "reservation_missing");
                    yield break;
                }
                yield return MoveTo(site.Record.Position, site.Radius + 2, true);
                // Only when the site's revision has moved does the routine recheck whether the
                // site still accepts the carried key.
                if (state.ExpectedWorksiteRevision != site.Record.Revision)
                {
                    state.ExpectedWorksiteRevision = site.Record.Revision;
                    if (site.Record.Completed || FirstOpenCost(site, r.Record.CarryKey) < 0)
                    {
                        Fail(r, "worksite_changed");
                        yield break;
                    }
                }
                SetCurrentTaskState(r, task, "delivering", state.Goal);
                yield return new CheckpointStep();
            }
            else if (phase != "delivering")
            {
                // Any phase other than to_storage, to_worksite or delivering is rejected.
                Fail(r, "invalid_construction_phase");
                yield break;
            }

            var delivered = 0;
            // Each checkpoint represents one delivered construction unit, so a
            // resumed routine never credits several units at once.
            while (!site.Record.Completed && r.Record.CarryAmount > 0 && delivered < 4)
            {
                // The territory is checked before each unit and again after its work step, because
                // the work step can take simulated time.
                if (site.Record.SettlementId != s.Record.Id)
                {
                    Fail(r, "territory_changed");
                    yield break;
                }
                state.ExpectedWorksiteRevision = site.Record.Revision;
                // Picks the first cost slot that is still short and matches the carried key.
                var index = -1;
                for (var i = 0; i < site.Blueprint.Costs.Count; i++)
                    if (site.Record.Delivered[i] < site.Blueprint.Costs[i].Amount && catalog.Matches(site.Blueprint.Costs[i], r.Record.CarryKey))
                    {
                        index = i;
                        break;
                    }
                if (index < 0) break;
                yield return new WorkStep { Seconds = ConstructionSecondsPerUnit(site.Blueprint), Activity = "building" };
                // The slot is checked again after the work, because another delivery may have
                // filled it. If it has, the loop searches for a different slot.
                if (site.Record.SettlementId != s.Record.Id) { Fail(r, "territory_changed"); yield break; }
                if (!site.Record.Completed && site.Record.Delivered[index] < site.Blueprint.Costs[index].Amount)
                {
                    site.Record.Delivered[index]++;
                    site.Record.Revision++;
                    state.ExpectedWorksiteRevision = site.Record.Revision;
                    r.Record.CarryAmount--;
                    if (r.Record.CarryAmount == 0)
                    {
                        r.Record.CarryKey = "";
                        r.Record.CarryQuality = 0;
                    }
                    state.ReservationAmount = r.Record.CarryAmount;
                    if (state.ReservationAmount == 0)
                    {
                        state.ReservationId = Guid.Empty;
                        state.ReservationResourceKey = "";
                    }
                    delivered++;
                    // The site is complete once every cost slot has reached its amount. Completing
                    // it marks homes as dirty and clears its footprint.
                    if (site.Blueprint.Costs.Select((c, i) => site.Record.Delivered[i] >= c.Amount).All(x => x))
                    {
                        site.Record.Completed = true;
                        homesDirty = true;
                        adapter.ClearFootprint(site.Record.Position, site.Radius + 1);
                    }
                    // The decision time is set to the current time, so the scheduler reconsiders
                    // the resident after every unit.
                    state.StateVersion++;
                    state.SimulationTimeHours = Hours;
                    state.NextDecisionTimeHours = Hours;
                    SchedulerDecisionChanged(r);
                    Dirty = true;
                    yield return new CheckpointStep();
                }
            }
            // If no unit was delivered, for any reason including a site already complete, the task
            // fails. Any load left over after 4 units or on completion stays with the resident.
            if (delivered == 0) Fail(r, "missing_materials");
        }

        /// <summary>
        /// Subtracts from the stock the remaining need of every matching cost slot on unfinished
        /// buildings with a blueprint, including this site, with a floor of 0. For example, 10 wood
        /// in stock with 4 and 3 still needed leaves a surplus of 3.
        /// </summary>
        int PlayerSurplus(Settlement s, string key)
        {
            s.Record.Stock.TryGetValue(key, out var visible);
            foreach (var b in s.Buildings.Where(b => !b.Record.Completed && b.Blueprint != null))
                for (var i = 0; i < b.Blueprint.Costs.Count; i++)
                    if (catalog.Matches(b.Blueprint.Costs[i], key))
                        visible -= Math.Max(0, b.Blueprint.Costs[i].Amount - b.Record.Delivered[i]);
            return Math.Max(0, visible);
        }

        /// <summary>
        /// Returns the first cost slot that still has an outstanding amount and some stock key with
        /// a positive surplus that matches it, or -1 if there is none.
        /// </summary>
        int NextPlayerConstructionCost(Settlement s, Building site)
        {
            for (var i = 0; i < site.Blueprint.Costs.Count; i++)
                if (Outstanding(s, site, i) > 0
                    && s.Record.Stock.Any(p => PlayerSurplus(s, p.Key) > 0 && catalog.Matches(site.Blueprint.Costs[i], p.Key)))
                    return i;
            return -1;
        }

        /// <summary>
        /// Home is the position of the task's site building if it is known, otherwise the
        /// settlement center, otherwise the resident's own position.
        /// </summary>
        IEnumerator<Step> SleepRoutine(Resident r)
        {
            var state = r.Record.SimulationState;
            var home = r.Task != null && r.Task.SiteId != Guid.Empty && buildingById.TryGetValue(r.Task.SiteId, out var homeBuilding)
                ? homeBuilding.Record.Position
                : (r.Settlement?.Record.Center ?? r.Record.Position);
            if (state.CurrentAction != "resting")
            {
                yield return MoveTo(home, 3, false);
            }
            // Sleeping is set again on a resume, which skips both the walk and the phase change.
            r.Sleeping = true;
            if (state.CurrentAction != "resting")
            {
                SetCurrentTaskState(r, r.Task, "resting", state.Goal);
                yield return new CheckpointStep();
            }
            // && binds tighter than ||. The resident wakes when energy reaches 0.98 outside night
            // hours, or early when hunger reaches 0.95 with at least 0.5 energy.
            yield return new UntilStep
            {
                Activity = "sleeping",
                Condition = () => r.Record.Energy >= 0.98f
                    && !SimTime.IsNight(adapter.LocalHour(r.Record.Position))
                    || r.Record.Hunger >= 0.95f && r.Record.Energy >= 0.5f
            };
            r.Sleeping = false;
        }

        bool ConversationReady(Resident r) => !r.Sleeping && r.Record.Hunger < AgentBrains.HungryThreshold && r.Record.Energy >= AgentBrains.TiredThreshold;

        /// <summary>
        /// The other resident must be in the same settlement, idle or already talking, and ready.
        /// They must also be open to talking: already in a conversation, with Social above 0.5, or
        /// an adult without a partner. They must not already be approached unless they are in a
        /// conversation, and must be within ReprojectToleranceMetres.
        /// </summary>
        bool SocialCandidate(Resident r, Resident other)
            => !ReferenceEquals(other, r)
                && other.Settlement == r.Settlement
                && (other.Task is null || other.Conversation is not null)
                && ConversationReady(other)
                && (other.Conversation is not null || other.Record.Social > 0.5f || (!IsChild(other) && other.Record.PartnerId == Guid.Empty))
                && (other.SocialApproaches.Count == 0 || other.Conversation is not null)
                && Vec3.Distance(r.Record.Position, other.Record.Position) <= ReprojectToleranceMetres;

        /// <summary>
        /// Requires the registered instance for the id to be this exact object, so a stale copy of
        /// a resident does not count as present.
        /// </summary>
        bool Present(Resident r) => residentById.TryGetValue(r.Record.Id, out var live) && ReferenceEquals(live, r);

        /// <summary>
        /// Inside a conversation, at least one other present, ready participant from the same
        /// settlement must be within 3 metres. Otherwise, the approached target must still meet the
        /// candidate rules and still list this resident among its approaches.
        /// </summary>
        bool ValidSocialTask(Resident r, TaskRun task)
        {
            if (!Present(r) || !ConversationReady(r)) return false;
            var conversation = r.Conversation;
            if (conversation is not null)
                return conversation.Participants.Contains(r)
                    && conversation.Participants.Any(other =>
                        !ReferenceEquals(other, r)
                        && Present(other)
                        && other.Settlement == r.Settlement
                        && ConversationReady(other)
                        && Vec3.Distance(r.Record.Position, other.Record.Position) <= 3);
            var target = task.SocialTarget;
            return target is not null
                && Present(target)
                && target.Settlement == r.Settlement
                && ConversationReady(target)
                && target.SocialApproaches.Contains(r)
                && (target.Task is null || target.Conversation is not null)
                && (target.Conversation is not null || target.Record.Social > 0.5f || (!IsChild(target) && target.Record.PartnerId == Guid.Empty))
                && Vec3.Distance(r.Record.Position, target.Record.Position) <= ReprojectToleranceMetres;
        }

        /// <summary>
        /// When two or more participants remain, their sorted participant lists and task state are
        /// refreshed. Otherwise, the conversation is dissolved and the last member's socialize task
        /// is finished.
        /// </summary>
        void LeaveConversation(Resident r, string reason)
        {
            var c = r.Conversation;
            if (c is null) return;
            r.Conversation = null;
            c.Participants.Remove(r);
            if (c.Participants.Count >= 2)
            {
                foreach (var survivor in c.Participants)
                {
                    survivor.Record.SimulationState.Social.Participants = c.Participants.Select(x => x.Record.Id).OrderBy(x => x).ToList();
                    SetCurrentTaskState(survivor, survivor.Task, survivor.Record.SimulationState.CurrentAction, survivor.Goal);
                }
                return;
            }
            // The list is copied because participants are removed while it is being iterated.
            foreach (var other in c.Participants.ToList())
            {
                other.Conversation = null;
                c.Participants.Remove(other);
                if (other.Task?.Kind == "socialize")
                {
                    var task = other.Task;
                    // An empty reason leaves any existing FailReason in place.
                    if (reason.Length > 0) task.FailReason = reason;
                    FinishTask(other, task);
                }
            }
        }

        /// <summary>
        /// Requires the joiner's own task to be valid and the two residents to be within 3 metres.
        /// If the other resident is not talking yet, a conversation is created and the other
        /// resident is given a socialize task that runs ConversationRoutine.
        /// </summary>
        bool JoinConversation(Resident r, Resident other)
        {
            if (!ValidSocialTask(r, r.Task) || Vec3.Distance(r.Record.Position, other.Record.Position) > 3) return false;
            var c = other.Conversation ?? new Conversation();
            if (other.Conversation is null)
            {
                // A busy resident cannot be pulled into a new conversation, and the unused
                // Conversation instance is dropped.
                if (other.Task is not null) return false;
                other.Conversation = c;
                c.Participants.Add(other);
                other.Task = new TaskRun { CommandId = Guid.NewGuid(), Kind = "socialize", Target = r.Record.Id.ToString("N"), Routine = ConversationRoutine(other) };
                other.Record.SimulationState.Social = new SocialActionState();
                SetCurrentTaskState(other, other.Task, "social_participating", other.Goal);
                other.Goal = IsChild(other) ? "leisure/play_learn" : "social/conversation";
            }
            r.Conversation = c;
            c.Participants.Add(r);
            other.SocialApproaches.Remove(r);
            r.Task.SocialTarget = null;
            r.Activity = IsChild(r) ? "learning" : "socializing";
            other.Activity = IsChild(other) ? "learning" : "socializing";
            foreach (var participant in c.Participants)
            {
                var progress = participant.Record.SimulationState.Social;
                progress.SessionId = c.Id;
                // Each participant's duration is drawn once, between 30 and 50 seconds, so a later
                // joiner does not reset an existing duration.
                if (progress.DurationSeconds <= 0)
                    progress.DurationSeconds = 30 + random.NextDouble() * 20;
                progress.Participants = c.Participants.Select(x => x.Record.Id).OrderBy(x => x).ToList();
                SetCurrentTaskState(participant, participant.Task, "social_participating", participant.Goal);
            }
            return true;
        }

        IEnumerator<Step> SocializeRoutine(Resident r, Resident other)
        {
            yield return new MoveStep { Target = other.Record.Position, Tolerance = 2.5, RequirePath = true };
            if (!JoinConversation(r, other))
            {
                Fail(r, "conversation_unavailable");
                yield break;
            }
            yield return new CheckpointStep();
            // The participation enumerator is disposed with the outer routine, even if the outer
            // routine is abandoned partway.
            using (var participation = ConversationRoutine(r))
                while (participation.MoveNext())
                    yield return participation.Current;
        }

        IEnumerator<Step> ConversationRoutine(Resident r)
        {
            var progress = r.Record.SimulationState.Social;
            // Applied is checked before and after the work, so a resumed routine never applies the
            // effects twice.
            if (progress.Applied) yield break;
            yield return new WorkStep { Seconds = progress.DurationSeconds, Activity = IsChild(r) ? "learning" : "socializing" };
            if (progress.Applied) yield break;
            if (!ValidSocialTask(r, r.Task)) { Fail(r, "conversation_unavailable"); yield break; }
            // The effect is applied only if the conversation is still valid after the work.
            r.Record.Social = 0;
            progress.Applied = true;
            SetCurrentTaskState(r, r.Task, "social_applied", r.Goal);
            // The chosen partner is the nearest present, unpaired adult of a different gender
            // within 3 metres, with ties broken by id. The pair forms only if this resident is
            // also an unpaired adult and the PartnerChance roll succeeds, and it is set on both
            // sides.
            var partner = r.Conversation.Participants
                .Where(x => !ReferenceEquals(x, r) && Present(x) && Vec3.Distance(r.Record.Position, x.Record.Position) <= 3
                    && x.Record.PartnerId == Guid.Empty && !IsChild(x) && x.Record.Gender != r.Record.Gender)
                .OrderBy(x => Vec3.Distance(r.Record.Position, x.Record.Position)).ThenBy(x => x.Record.Id).FirstOrDefault();
            if (partner is not null
                && r.Record.PartnerId == Guid.Empty && !IsChild(r) && random.NextDouble() < options.PartnerChance)
            {
                r.Record.PartnerId = partner.Record.Id;
                partner.Record.PartnerId = r.Record.Id;
                homesDirty = true;
            }
            yield return new CheckpointStep();
        }

        IEnumerator<Step> WanderRoutine(Resident r)
        {
            var state = r.Record.SimulationState;
            if (state.CurrentAction != "loitering")
            {
                // MovementTarget is asserted to be non-null, so a wander task needs a target set.
                yield return MoveTo(r.Task.MovementTarget!.Value, 2, false);
                SetCurrentTaskState(r, r.Task, "loitering", state.Goal);
                yield return new CheckpointStep();
            }
            yield return new WorkStep { Seconds = 20, Activity = IsChild(r) ? "playing" : "resting" };
        }

        /// <summary>
        /// This only records the reason, and callers yield break themselves. A resident with no
        /// task is left unchanged.
        /// </summary>
        void Fail(Resident r, string reason) { if (r.Task is not null) r.Task.FailReason = reason; }
        /// <summary>
        /// The amount is clamped to at least 1 and at most the stack size, with 1 winning if the
        /// stack size is below 1. Quality starts at 0.
        /// </summary>
        void Carry(Resident r, string key, int amount) { r.Record.CarryKey = key; r.Record.CarryAmount = Math.Max(1, Math.Min(amount, catalog.StackSize(key))); r.Record.CarryQuality = 0; }

        /// <summary>
        /// The target "food" matches any harvest recipe with a food output, and any other target
        /// must match an output name exactly. Each match adds one entry per worksite kind of the
        /// recipe.
        /// </summary>
        List<(RecipeDef Recipe, string Kind)> HarvestSources(string target)
        {
            var food = string.Equals(target, "food", StringComparison.OrdinalIgnoreCase);
            var result = new List<(RecipeDef, string)>();
            foreach (var recipe in catalog.Recipes.Where(x => x.IsHarvest))
                if (food
                    ? recipe.Outputs.Any(catalog.IsFood)
                    : recipe.Outputs.Any(o => string.Equals(o, target, StringComparison.OrdinalIgnoreCase)))
                    foreach (var wanted in recipe.WorksiteKinds)
                        result.Add((recipe, wanted));
            return result;
        }

        string HarvestOutput(RecipeDef recipe, WorksiteDef? site, string target)
        {
            // A null site makes the lifted comparison false, so the code falls through to the
            // checks below.
            if (site?.HarvestedResourceKey.Length > 0)
                return site.HarvestedResourceKey;
            if (recipe.Outputs.Any(o => string.Equals(o, target, StringComparison.OrdinalIgnoreCase)))
                return target;
            if (site is not null)
            {
                // StartsWith ignores case, but Contains compares ordinally and is case-sensitive.
                var hinted = recipe.Outputs.FirstOrDefault(o => site.Id.StartsWith(o, StringComparison.OrdinalIgnoreCase) || site.Id.Contains(o));
                if (hinted is not null) return hinted;
            }
            return recipe.Outputs.FirstOrDefault() ?? target;
        }

        /// <summary>
        /// Each input and tool must find enough matching stock after subtracting what earlier
        /// inputs reserved. Only inputs reserve, and only against their first matching key. For
        /// example, with 3 wheat in stock and two inputs that each need 2 wheat, the first reserves
        /// 2 and the second sees only 1, so the check fails.
        /// </summary>
        bool HasInputs(Settlement s, RecipeDef recipe)
        {
            var reserved = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var input in recipe.Inputs.Concat(recipe.Tools))
            {
                var visible = s.Record.Stock.Where(x => catalog.Matches(input, x.Key)).Sum(x => x.Value - (reserved.TryGetValue(x.Key, out var n) ? n : 0));
                if (visible < input.Amount) return false;
                if (recipe.Inputs.Contains(input))
                    foreach (var candidate in s.Record.Stock.Where(x => catalog.Matches(input, x.Key)).Take(1))
                        reserved[candidate.Key] = (reserved.TryGetValue(candidate.Key, out var n) ? n : 0) + input.Amount;
            }
            return true;
        }

        /// <summary>
        /// Returns the first cost slot that still has an outstanding amount and some stock
        /// PickStock can take for it. It returns -1 for a site without a blueprint.
        /// </summary>
        int NextConstructionCost(Settlement s, Building site)
        {
            if (site.Blueprint is null) return -1;
            for (var i = 0; i < site.Blueprint.Costs.Count; i++)
                if (Outstanding(s, site, i) > 0 && PickStock(s, site.Blueprint.Costs[i]) is not null) return i;
            return -1;
        }
    }
}
