/*
 * Validates resident intents, runs the accepted ones as step routines, and ends them through a
 * checkpoint-aware finish. StartResidentTask either returns a reason code or attaches a TaskRun
 * whose Routine is an iterator of steps. PrepareTaskWork banks elapsed simulated time as
 * work-credit seconds. AdvanceTask pulls steps from the routine and uses Advance and Move to spend
 * that credit on work, waits, conditions, checkpoints and walking. When a routine ends or aborts,
 * FinishTask releases reservations and social links, and for persisted kinds it records a terminal
 * state and holds the task until a durable checkpoint lets FinalizeTask report completion.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using forever.Goap.Authority;
using forever.Goap.Protocol;

namespace forever.Goap.Agents;

public sealed partial class AgentWorld
{
    /// <summary>
    /// Returns "accepted" or a short reason code. Each check runs before r.Task is assigned, so a
    /// rejected intent leaves the resident as it was. The checks run in order: the actor must
    /// exist, the resident must be old enough for work kinds, the resident must not be busy, and
    /// then each kind has its own preconditions.
    /// </summary>
    private string StartResidentTask(IntentMessage intent)
    {
        if (!residentById.TryGetValue(intent.ActorId, out Resident? r))
        {
            return "unknown_actor";
        }

        // The age check applies only to kinds that IsWorkTask reports as work, so a too-young
        // resident can still eat, sleep or socialize.
        if (!CanWork(r) && IsWorkTask(intent.Kind))
        {
            return "too_young_to_work";
        }

        // A resident that another resident is approaching for a conversation counts as busy, even
        // without a task of its own.
        if (r.Task != null || r.SocialApproaches.Count > 0)
        {
            return "busy";
        }

        IEnumerator<Step> routine;
        // The TaskRun is built before the switch because gather, produce, construct, socialize and
        // the market kinds fill in or keep fields on it. A rejected intent simply drops it.
        TaskRun task = new()
        {
            CommandId = intent.CommandId,
            UnitKey = intent.UnitKey,
            Kind = intent.Kind,
            Target = intent.Target
        };

        switch (intent.Kind)
        {
            case "eat":
                if (r.Record.CarryAmount <= 0 || !catalog.IsFood(r.Record.CarryKey))
                {
                    return "nothing_to_eat";
                }

                routine = EatRoutine(r);
                break;
            case "withdraw":
                if (r.Settlement == null)
                {
                    return "no_settlement";
                }

                if (r.Record.CarryAmount > 0)
                {
                    return "hands_full";
                }

                if (PickStock(r.Settlement, intent.Target) == null)
                {
                    return "out_of_stock";
                }

                // Amounts of zero or below are raised to 1. The same clamp is stored as TaskAmount
                // further down, so a resumed withdraw uses the same figure.
                routine = WithdrawRoutine(r, intent.Target, Math.Max(1, intent.Amount));
                break;
            case "deposit":
                if (r.Settlement == null)
                {
                    return "no_settlement";
                }

                if (r.Record.CarryAmount <= 0)
                {
                    return "nothing_to_store";
                }

                routine = DepositRoutine(r);
                break;
            case "gather":
                if (adapter is not IResourceInteractionAdapter)
                {
                    return "resource_recovery_unsupported";
                }

                if (r.Record.CarryAmount > 0) return "hands_full";
                // An empty source list means the target cannot be harvested. The list is handed to
                // the routine rather than looked up again.
                var gatherSources = HarvestSources(intent.Target);
                if (gatherSources.Count == 0) return "not_harvestable";
                routine = GatherRoutine(r, task, intent.Target, gatherSources);
                break;
            case "produce":
                if (r.Settlement == null)
                {
                    return "no_settlement";
                }

                // Only consume recipes match. The resident's job must cover the recipe's worker
                // job before a worksite is searched for.
                RecipeDef? recipe = catalog.Recipes.FirstOrDefault(x => x.Id == intent.Target && x.IsConsume);
                if (recipe == null) return "unknown_recipe";
                if (!catalog.Covers(r.Record.JobId, recipe.WorkerJobId)) return "wrong_job";
                // Any completed building of one of the recipe's worksite kinds serves.
                Building? site = Nearest(r, r.Settlement.Buildings.Where(x =>
                    x.Blueprint != null && x.Record.Completed &&
                    recipe.WorksiteKinds.Contains(x.Record.WorksiteId, StringComparer.OrdinalIgnoreCase)));
                if (site == null) return "no_worksite";
                if (!HasInputs(r.Settlement, recipe)) return "missing_inputs";
                task.SiteId = site.Record.Id;
                routine = ProduceRoutine(r, task, recipe, site);
                break;
            case "construct":
                if (r.Settlement == null)
                {
                    return "no_settlement";
                }

                if (r.Record.CarryAmount > 0)
                {
                    return "hands_full";
                }

                // A target that parses as the Guid of a known building selects that building. Any
                // other target falls back to the unfinished building with the highest Progress in
                // the resident's settlement. An explicit pick still has to be unfinished, have a
                // blueprint and belong to the same settlement.
                Building? picked = Guid.TryParse(intent.Target, out Guid selected)
                        && buildingById.TryGetValue(selected, out Building? chosen) ? chosen
                    : r.Settlement.Buildings.Where(x => !x.Record.Completed)
                        .OrderByDescending(x => x.Progress).FirstOrDefault();
                if (picked == null || picked.Record.Completed || picked.Blueprint == null
                    || picked.Record.SettlementId != r.Settlement.Record.Id)
                    return "no_construction_site";
                // A non-empty OwnerPlayer marks a player-owned site. Helping there also needs a
                // strategy that accepts foreign builds, a suitable job, an awake resident that is
                // not hungry or tired, a site within the help radius, room under the helper cap,
                // and a non-negative surplus cost.
                if (picked.Record.OwnerPlayer.Length > 0)
                {
                    if (!catalog.Strategy(r.Settlement.Record.StrategyId).AcceptsForeignBuilds
                        || !AgentBrains.SuitablePlayerHelper(r.Record.JobId) || r.Sleeping
                        || r.Record.Hunger >= AgentBrains.HungryThreshold || r.Record.Energy < AgentBrains.TiredThreshold)
                        return "unsuitable_helper";
                    if (Vec3.Distance(r.Record.Position, picked.Record.Position) > AgentBrains.PlayerHelpRadius) return "site_too_far";
                    // This counts residents already running a construct task on this exact site,
                    // and it stops further helpers once the cap is reached.
                    if (r.Settlement.Residents.Count(x => x.Task?.Kind == "construct"
                        && x.Task.SiteId == picked.Record.Id) >= AgentBrains.MaxPlayerSiteHelpers) return "enough_helpers";
                    if (NextPlayerConstructionCost(r.Settlement, picked) < 0) return "missing_surplus";
                }
                if (!HasTools(r.Settlement, picked.Blueprint)) return "missing_tool";
                // A negative cost means the next construction stage cannot be paid from settlement
                // stock.
                if (NextConstructionCost(r.Settlement, picked) < 0) return "missing_materials";
                task.SiteId = picked.Record.Id;
                // The site's revision is captured at acceptance time, before any construction work
                // has run.
                r.Record.SimulationState.ExpectedWorksiteRevision = picked.Record.Revision;
                routine = ConstructRoutine(r, task, picked);
                break;
            case "sleep":
                // Sleep has no preconditions. Its site is the resident's home.
                task.SiteId = r.Record.HomeId;
                routine = SleepRoutine(r);
                break;
            case "socialize":
                if (r.Settlement == null)
                {
                    return "no_settlement";
                }

                if (!ConversationReady(r)) return "not_ready_to_socialize";
                Resident? partner;
                // An explicit target must be the Guid of a known resident. An unparseable or
                // unknown id gives "nobody_available" and does not fall back to the nearest
                // candidate.
                if (intent.Target.Length > 0)
                {
                    partner = Guid.TryParse(intent.Target, out Guid partnerId)
                              && residentById.TryGetValue(partnerId, out Resident? found) ? found : null;
                }
                else
                {
                    // This picks the nearest eligible resident, and ties go to the lower Id so the
                    // choice is deterministic.
                    partner = r.Settlement.Residents.Where(x => SocialCandidate(r, x))
                        .OrderBy(x => Vec3.Distance(x.Record.Position, r.Record.Position))
                        .ThenBy(x => x.Record.Id).FirstOrDefault();
                }

                // An explicitly named partner is also checked with SocialCandidate, so both paths
                // apply the same rule.
                if (partner == null || !SocialCandidate(r, partner)) return "nobody_available";
                // The "N" format writes the Guid as 32 hex digits with no hyphens.
                task.Target = partner.Record.Id.ToString("N");
                task.SocialTarget = partner;
                // Registering the approach makes the partner count as busy in StartResidentTask.
                // It also lets FinishTask cancel this task if the partner's own socialize task
                // ends first.
                partner.SocialApproaches.Add(r);
                routine = SocializeRoutine(r, partner);
                break;
            case "wander":
                // With a settlement, the wander point is offset around its center by 0.4 of
                // SettlementRadius, for example 40 for a radius of 100. Without one, it is offset
                // by 40 around the resident's own position.
                Vec3 anchor = r.Settlement?.Record.Center ?? r.Record.Position;
                task.MovementTarget = Offset(anchor,
                    r.Settlement != null ? options.SettlementRadius * 0.4 : 40);
                routine = WanderRoutine(r);
                break;
            case "travel":
            {
                // An empty error string means the travel routine was created.
                string error = StartTravelTask(r, out routine);
                if (error.Length > 0) return error;
                break;
            }
            case "attend_market":
            case "trade":
            {
                string error = StartMarketTask(r, intent, task, out routine);
                if (error.Length > 0) return error;
                break;
            }
            default:
                return "unknown_intent";
        }

        // Only accepted intents get here. Starting any task wakes the resident.
        task.Routine = routine;
        r.Task = task;
        r.Sleeping = false;
        // Persisted kinds take their first phase from the first entry in the registry's
        // RestorePhases list. Each kind's action state is then replaced with a fresh object, so
        // state from an earlier run of that kind does not carry over. A kind with no registered
        // phase throws instead of returning a code.
        if (IsPersistedTask(task.Kind))
        {
            if (!ActionRegistry.TryGet(task.Kind, out var descriptor)
                || descriptor.RestorePhases.Count == 0)
            {
                throw new InvalidOperationException("Persisted action has no registered initial phase.");
            }

            string phase = descriptor.RestorePhases[0];
            SetCurrentTaskState(r, task, phase, intent.Goal);
            r.Record.SimulationState.MovementTarget = task.MovementTarget;
            if (task.Kind == "gather")
            {
                r.Record.SimulationState.Gather = new GatherActionState();
            }
            if (task.Kind == "produce")
            {
                r.Record.SimulationState.Produce = new ProduceActionState
                {
                    RecipeId = task.Target,
                    SettlementId = r.Settlement!.Record.Id
                };
            }
            if (task.Kind == "socialize")
            {
                r.Record.SimulationState.Social = new SocialActionState
                {
                    TargetId = task.SocialTarget!.Record.Id
                };
            }
            if (task.Kind == "travel")
            {
                r.Record.SimulationState.TravelAction = new TravelActionState();
            }

            if (task.Kind == "withdraw")
            {
                r.Record.SimulationState.TaskAmount = Math.Max(1, intent.Amount);
            }

            if (task.Kind == "trade")
            {
                r.Record.SimulationState.TaskAmount = Math.Max(1, intent.Amount);
            }
        }

        return "accepted";
    }
    /// <summary>
    /// Converts elapsed simulated hours into banked work-credit seconds as hours divided by
    /// NormalHoursPerSecond. For example, 0.05 hours at 0.01 hours per second adds 5 seconds.
    /// Nothing is banked while a task is finalizing. Invalid prior credit or a non-finite sum
    /// faults the action instead of being stored.
    /// </summary>
    private void PrepareTaskWork(Resident r, double elapsedHours)
    {
        if (r.Task == null || r.Task.Finalizing || elapsedHours <= 0 ||
            adapter.NormalHoursPerSecond <= 0) return;
        ResidentSimulationState state = r.Record.SimulationState;
        double seconds = state.WorkCreditSeconds + elapsedHours / adapter.NormalHoursPerSecond;
        if (!state.HasValidWorkCredit || double.IsNaN(seconds) || double.IsInfinity(seconds))
        {
            FaultUnrecoverableAction(r, "invalid_work_credit"); return;
        }
        state.FormatVersion = 2;
        state.WorkCreditSeconds = seconds;
    }

    /// <summary>
    /// When Performance is null, the default Measurement gives the using statement a value to
    /// dispose, so AdvanceTask runs the same way either way.
    /// </summary>
    private void RunTask(Resident r)
    {
        using var measurement = Performance?.Measure(SimulationStage.DomainTransition)
                                ?? default(SimulationPerformance.Measurement);
        AdvanceTask(r);
    }

    private void AdvanceTask(Resident r)
    {
        TaskRun task = r.Task!;
        // This diagnostic is written once per pending checkpoint token, and only for the resident
        // that token belongs to.
        if (CheckpointTrace && pendingCheckpointToken != 0 &&
            r.Record.Id == pendingCheckpointResidentId &&
            lastCheckpointTaskRunDiagnosticToken != pendingCheckpointToken)
        {
            lastCheckpointTaskRunDiagnosticToken = pendingCheckpointToken;
            Diagnostics?.Invoke($"[GOAP] checkpoint owner task running token={pendingCheckpointToken} kind={task.Kind} step={task.Current?.GetType().Name ?? "unstarted"} finalizing={task.Finalizing}");
        }
        // A finalizing task does no more work. It is retried on each call until its checkpoint is
        // durable, and only then cleared by FinalizeTask.
        if (task.Finalizing)
        {
            if (CheckpointSnapshot(r.Record.Id) != PersistenceCheckpointStatus.Durable)
            {
                r.Activity = "saving_state";
                return;
            }

            FinalizeTask(r, task);
            return;
        }

        // Socialize is rechecked on every call until its social effect has been applied. After
        // that, losing the partner no longer fails the task.
        if (task.Kind == "socialize" &&
            r.Record.SimulationState.Social?.Applied != true &&
            !ValidSocialTask(r, task))
        {
            task.FailReason = "conversation_unavailable";
            FinishTask(r, task);
            return;
        }

        ResidentSimulationState state = r.Record.SimulationState;
        // Spend at most one frame's worth of banked work credit; the unspent rest
        // is returned to the resident afterwards.
        double frameCap = adapter.NormalHoursPerSecond <= 0 ? 0 :
            (ResidentSchedulerActive ? SchedulerCatchUpHours() : options.MaxTickHours) /
            adapter.NormalHoursPerSecond;
        // The frame cap is one tick's worth of time converted to seconds. For example, a 0.5 hour
        // tick at 0.01 hours per second gives a 50 second cap. With 120 seconds banked, 50 are
        // spent now and 70 stay banked.
        double budget = Math.Min(state.WorkCreditSeconds, frameCap);
        state.WorkCreditSeconds -= budget;
        try
        {
            // At most 32 steps run per call, so a routine made of many instant steps cannot take a
            // whole tick. Any rest continues on the next call.
            for (int steps = 0; steps < 32; steps++)
            {
                if (task.Current == null)
                {
                    bool more;
                    try { more = task.Routine.MoveNext(); }
                    catch (Exception ex)
                    {
                        // If a gather routine throws while a harvest operation is recorded but not
                        // yet applied, the action is faulted as unrecoverable. It does not end as
                        // an ordinary failed task.
                        if (r.Record.SimulationState.Gather?.Operation != null
                            && !r.Record.SimulationState.Gather.Applied)
                        {
                            FaultUnrecoverableAction(r, "harvest_reconciliation_exception:" + ex.GetType().Name);
                            return;
                        }
                        Diagnostics?.Invoke($"[GOAP] action failed: resident={r.Record.Id:D} kind={task.Kind} error={ex.GetType().Name}");
                        task.FailReason = "exception:" + ex.GetType().Name;
                        more = false;
                    }

                    if (!more)
                    {
                        FinishTask(r, task);
                        return;
                    }

                    // The current step is kept on the task, so a step that could not finish is
                    // picked up again on the next call without advancing the iterator.
                    task.Current = task.Routine.Current;
                }

                // False means the step is still pending, such as waiting for a path, a condition,
                // a deadline or a checkpoint, or running out of budget.
                if (!Advance(r, task.Current, ref budget))
                {
                    return;
                }

                task.Current = null;
                // Move sets Abort after "no_path" or "stuck", and the task ends here without
                // pulling another step.
                if (task.Abort)
                {
                    FinishTask(r, task);
                    return;
                }
            }
        }
        finally
        {
            // Unspent budget goes back to the bank only while this task is still the resident's
            // and is not finalizing. Budget left when a task ends is discarded.
            if (ReferenceEquals(r.Task, task) && !task.Finalizing)
            {
                state.WorkCreditSeconds += budget;
            }
        }
    }

    private void FinishTask(Resident r, TaskRun task)
    {
        // A travel task that ends during its search phase clears foundingPending.
        if (task.Kind == "travel" &&
            r.Record.SimulationState.CurrentAction == "travel_search")
        {
            foundingPending = false;
        }
        if (task.ReservedNode != null) reservedNodes.Remove(task.ReservedNode);
        task.SocialTarget?.SocialApproaches.Remove(r);
        if (task.Kind == "socialize")
        {
            // The list is copied because finishing each approacher removes it from this resident's
            // SocialApproaches while the loop runs. Approachers without a task are skipped and
            // stay in the list.
            foreach (Resident approacher in r.SocialApproaches.ToList())
            {
                TaskRun? approachTask = approacher.Task;
                if (approachTask != null)
                {
                    approachTask.FailReason = "conversation_unavailable";
                    FinishTask(approacher, approachTask);
                }
            }
        }

        // Disposing the iterator runs any finally blocks of a routine that stopped early.
        task.Routine.Dispose();
        LeaveConversation(r, task.FailReason);

        if (task.Kind == "sleep")
        {
            r.Sleeping = false;
        }

        // Only sleep clears Sleeping here. A resident that is still sleeping keeps its current
        // activity instead of showing "idle".
        if (!r.Sleeping)
        {
            r.Activity = "idle";
        }

        Dirty = true;
        // For persisted kinds, a produce cycle is refunded, Finalizing is set and the terminal
        // state is recorded before the checkpoint is attempted. The status is Succeeded exactly
        // when FailReason is empty. If the checkpoint is not durable yet, the task stays on the
        // resident and AdvanceTask retries the finalize.
        if (IsPersistedTask(task.Kind))
        {
            // Record the terminal state first; the task is only released once
            // its checkpoint has completed.
            if (task.Kind == "produce")
            {
                RefundProduceCycle(r, task);
            }

            task.Finalizing = true;
            SetTerminalState(r, task.CommandId, task.UnitKey, task.Kind, task.Target,
                task.FailReason.Length == 0 ? CommandStatus.Succeeded : CommandStatus.Failed,
                task.FailReason);
            if (CheckpointSnapshot(r.Record.Id) != PersistenceCheckpointStatus.Durable)
            {
                r.Activity = "saving_state";
                return;
            }
        }

        FinalizeTask(r, task);
    }

    /// <summary>
    /// The task is detached before Complete runs, so the resident is free once the command is
    /// reported.
    /// </summary>
    private void FinalizeTask(Resident r, TaskRun task)
    {
        r.Task = null;
        Complete(task.CommandId, r.Record.Id, task.UnitKey,
            task.FailReason.Length == 0 ? CommandStatus.Succeeded : CommandStatus.Failed,
            task.FailReason, task.Kind, task.Target);
    }

    /// <summary>
    /// Returns true when the step is finished. It can shrink budget by the time the step used, or
    /// set it to zero when the step must wait.
    /// </summary>
    private bool Advance(Resident r, Step step, ref double budget)
    {
        switch (step)
        {
            case WorkStep work:
                // Once the conversation's effect has been applied, any remaining work steps of a
                // socialize task finish at once.
                if (r.Task?.Kind == "socialize" &&
                    r.Record.SimulationState.Social?.Applied == true)
                {
                    return true;
                }

                r.Activity = work.Activity;
                bool canResume = r.Task != null && IsPersistedTask(r.Task.Kind);
                ResidentSimulationState state = r.Record.SimulationState;
                // A Total of zero or less marks a work step that has not been seen yet. For a
                // persisted task with saved progress (WorkRemainingSeconds of 0 or more), the
                // saved remaining and total are restored so resumed work continues. Otherwise
                // Total is taken from Seconds. A value of -1 means nothing is saved.
                if (work.Total <= 0)
                {
                    if (canResume && state.WorkRemainingSeconds >= 0)
                    {
                        work.Seconds = state.WorkRemainingSeconds;
                        work.Total = state.WorkTotalSeconds;
                    }
                    else
                    {
                        work.Total = work.Seconds;
                    }
                }
                // For example, a budget of 10 against 4 seconds of work spends 4, finishes the
                // step and leaves 6 for the next step in the same call.
                double spent = Math.Min(budget, work.Seconds);
                work.Seconds -= spent;
                budget -= spent;
                if (canResume)
                {
                    // A finished step saves -1 and 0, so the next work step does not pick up this
                    // step's progress. The 0.000001 tolerance absorbs floating-point remainders.
                    state.WorkRemainingSeconds = work.Seconds <= 0.000001 ? -1 : work.Seconds;
                    state.WorkTotalSeconds = work.Seconds <= 0.000001 ? 0 : work.Total;
                }
                return work.Seconds <= 0.000001;

            case AwaitStep wait:
                // An AwaitStep ends when its flag is set or when its 8 second real-time deadline
                // passes. While it waits, both the budget and the banked credit are zeroed, so
                // waiting does not build up work time.
                bool done = wait.Done || realClock.ElapsedMilliseconds > wait.DeadlineMs;
                if (!done)
                {
                    budget = 0;
                    r.Record.SimulationState.WorkCreditSeconds = 0;
                }

                return done;

            case UntilStep until:
                r.Activity = until.Activity;
                bool ready = until.Condition();
                if (!ready)
                {
                    budget = 0;
                    r.Record.SimulationState.WorkCreditSeconds = 0;
                }
                return ready;

            case CheckpointStep:
                // The unspent budget is added to the banked credit before the snapshot so that the
                // checkpoint includes it. If the snapshot is durable, the bank is restored and the
                // budget carries on to later steps. If not, the budget stays in the bank and is
                // zeroed here so it is not counted twice.
                double reserved = r.Record.SimulationState.WorkCreditSeconds;
                r.Record.SimulationState.WorkCreditSeconds = reserved + budget;
                if (CheckpointSnapshot(r.Record.Id) == PersistenceCheckpointStatus.Durable)
                {
                    r.Record.SimulationState.WorkCreditSeconds = reserved;
                    return true;
                }

                budget = 0;
                r.Activity = "saving_state";
                return false;

            case MoveStep move:
                bool arrived = Move(r, move, ref budget);
                if (!arrived)
                {
                    // If the resident has not arrived, the budget is dropped. While the path is
                    // still unknown, the banked credit is dropped too, so route planning does not
                    // build up walking time.
                    budget = 0;
                    if (move.Path == null)
                    {
                        r.Record.SimulationState.WorkCreditSeconds = 0;
                    }
                }

                return arrived;
        }

        // Step types not listed above count as finished.
        return true;
    }

    private bool Move(Resident r, MoveStep move, ref double budget)
    {
        // A resident already within tolerance arrives without ever requesting a path.
        if (Vec3.Distance(r.Record.Position, move.Target) <= move.Tolerance)
        {
            return true;
        }

        if (move.Path == null)
        {
            // The path is requested once per step. The result is applied through Marshal, and it
            // is ignored if the resident's task has changed or the resident is no longer present.
            if (!move.Requested)
            {
                move.Requested = true;
                move.RequestedMs = realClock.ElapsedMilliseconds;
                TaskRun? requestedTask = r.Task;
                adapter.FindPath(r.Record.Position, move.Target,
                    Marshal<IReadOnlyList<Vec3>>(path =>
                    {
                        if (!ReferenceEquals(r.Task, requestedTask) || !Present(r)) return;
                        // When a path is required, a result that arrives more than 5 seconds after
                        // the request becomes an empty path, which leads to "no_path".
                        if (move.RequirePath &&
                            realClock.ElapsedMilliseconds - move.RequestedMs > 5000)
                        {
                            move.Path = new();
                            return;
                        }
                        // An empty or missing result falls back to a straight line to the target,
                        // unless a path is required. Returned waypoints are projected onto the
                        // surface.
                        move.Path = path == null || path.Count == 0
                            ? [.. move.RequirePath ? Array.Empty<Vec3>() : new[] { move.Target }]
                            : [.. path.Select(adapter.ProjectToSurface)];
                        // A required path whose last point is farther than the tolerance from the
                        // target is treated as no path.
                        if (move.RequirePath && move.Path.Count > 0 &&
                            Vec3.Distance(move.Path[^1], move.Target) > move.Tolerance)
                        {
                            move.Path.Clear();
                        }
                    }));
            }

            // After 5 seconds without a result, the same fallback as for an empty result is
            // applied.
            if (realClock.ElapsedMilliseconds - move.RequestedMs > 5000)
            {
                move.Path = [.. move.RequirePath ? Array.Empty<Vec3>() : new[] { move.Target }];
            }

            if (move.Path == null)
            {
                r.Activity = "planning_route";
                return false;
            }
        }

        // This returns true with Abort set, so AdvanceTask ends the task as failed instead of
        // waiting.
        if (move.RequirePath && move.Path.Count == 0)
        {
            Fail(r, "no_path");
            r.Task!.Abort = true;
            return true;
        }

        r.Activity = "walking";
        // The budget in seconds becomes a walking distance. For example, 2 seconds at a WalkSpeed
        // of 3 gives 6 units.
        double distance = budget * options.WalkSpeed;
        Vec3 position = r.Record.Position;
        double remaining = distance;
        Vec3 previous = position;
        while (remaining > 0.000001 && move.Index < move.Path.Count)
        {
            // The last waypoint is replaced by the exact target.
            Vec3 waypoint = move.Index == move.Path.Count - 1 ? move.Target : move.Path[move.Index];
            double segment = Vec3.Distance(position, waypoint);
            // Waypoints within 0.25 are snapped to even when less distance remains, which avoids
            // tiny leftover moves. Remaining distance never goes below zero.
            if (segment <= Math.Max(remaining, 0.25))
            {
                position = waypoint;
                remaining = Math.Max(0, remaining - segment);
                move.Index++;
            }
            else
            {
                // When the segment is longer than the remaining distance, the position moves the
                // remaining distance along it.
                position += (waypoint - position) * (remaining / segment);
                remaining = 0;
            }
        }

        // After this, distance is the distance actually walked, and any unused distance goes back
        // into the budget as seconds.
        distance -= remaining;
        budget = remaining / options.WalkSpeed;
        previous = r.Record.Position;
        r.Record.Position = adapter.ProjectToSurface(position);
        RefreshSimulationTierIfMoved(r);
        if (move.Index >= move.Path.Count || Vec3.Distance(r.Record.Position, move.Target) <= move.Tolerance)
        {
            return true;
        }

        // A move that covers less than 10% of the intended distance adds the intended walking time
        // to StalledSeconds. For example, moving 0.3 of an intended 6 units at WalkSpeed 3 adds 2
        // seconds. Once the total passes 20 seconds, the move fails as "stuck".
        move.StalledSeconds = Vec3.Distance(previous, r.Record.Position) < distance * 0.1
            ? move.StalledSeconds + distance / options.WalkSpeed
            : 0;
        if (move.StalledSeconds <= 20)
        {
            return false;
        }

        Fail(r, "stuck");
        r.Task!.Abort = true;
        return true;
    }

    private MoveStep MoveTo(Vec3 target, double tolerance = 1.5, bool requirePath = false)
    {
        return new MoveStep { Target = target, Tolerance = tolerance, RequirePath = requirePath };
    }

    private AwaitStep Await()
    {
        return new AwaitStep { DeadlineMs = realClock.ElapsedMilliseconds + 8000 };
    }

    /// <summary>
    /// Routines skip their earlier steps when CurrentAction already shows their final phase, so a
    /// routine resumed after a checkpoint does not repeat them. Eating takes 4 seconds of work and
    /// is checkpointed before any food is used up.
    /// </summary>
    private IEnumerator<Step> EatRoutine(Resident r)
    {
        ResidentSimulationState state = r.Record.SimulationState;
        if (state.CurrentAction != "consume")
        {
            yield return new WorkStep { Seconds = 4, Activity = "eating" };
            SetCurrentTaskState(r, r.Task!, "consume", state.Goal);
            yield return new CheckpointStep();
        }
        // Units are eaten one at a time while the resident still carries food and Hunger is above
        // 0.1. For example, with Hunger 1.0 and a FoodSatiety of 0.4, hunger goes 0.6, then 0.2,
        // then 0, which uses 3 units.
        while (r.Record.CarryAmount > 0 && catalog.IsFood(r.Record.CarryKey) && r.Record.Hunger > 0.1f)
        {
            r.Record.CarryAmount--;
            r.Record.Hunger = Math.Max(0, r.Record.Hunger - options.FoodSatiety);
        }

        if (r.Record.CarryAmount <= 0)
        {
            r.Record.CarryKey = "";
            r.Record.CarryQuality = 0;
        }
    }

    /// <summary>
    /// The routine walks to a storage building, works for 3 seconds and checkpoints. The stock is
    /// checked again afterwards because it may have changed since the intent was accepted.
    /// </summary>
    private IEnumerator<Step> WithdrawRoutine(Resident r, string target, int amount)
    {
        ResidentSimulationState state = r.Record.SimulationState;
        if (state.CurrentAction != "take")
        {
            Building storage = StorageFor(r.Settlement!, r.Record.Position);
            yield return MoveTo(storage.Record.Position, storage.Radius + 1.5);
            yield return new WorkStep { Seconds = 3, Activity = "withdrawing" };
            SetCurrentTaskState(r, r.Task!, "take", state.Goal);
            yield return new CheckpointStep();
        }

        string? item = PickStock(r.Settlement!, target);
        if (item == null)
        {
            Fail(r, "out_of_stock");
            yield break;
        }

        // The amount taken is capped by the request, the item's stack size and the stock on hand.
        // For example, a request of 10 with a stack size of 5 and 3 in stock takes 3.
        int carried = Math.Min(Math.Min(amount, catalog.StackSize(item)), StockLedger.Amount(r.Settlement!.Record, item));
        r.Record.CarryQuality = TakeStock(r.Settlement, item, carried);
        r.Record.CarryKey = item;
        r.Record.CarryAmount = carried;
    }

    private IEnumerator<Step> DepositRoutine(Resident r)
    {
        ResidentSimulationState state = r.Record.SimulationState;
        if (state.CurrentAction != "deposit")
        {
            Building storage = StorageFor(r.Settlement!, r.Record.Position);
            yield return MoveTo(storage.Record.Position, storage.Radius + 1.5);
            yield return new WorkStep { Seconds = 3, Activity = "storing" };
            SetCurrentTaskState(r, r.Task!, "deposit", state.Goal);
            yield return new CheckpointStep();
        }

        // The carried stack goes into the ledger with its quality, and matching orders are reduced
        // by that amount. The carry is cleared in every case.
        if (r.Record.CarryAmount > 0 && r.Record.CarryKey.Length > 0)
        {
            StockLedger.Add(r.Settlement!.Record, r.Record.CarryKey,
                r.Record.CarryAmount, r.Record.CarryQuality);
            ReduceOrder(r.Settlement, r.Record.CarryKey, r.Record.CarryAmount);
        }

        r.Record.CarryAmount = 0;
        r.Record.CarryKey = "";
        r.Record.CarryQuality = 0;
    }
    /// <summary>
    /// A receipt must be known and must match the request's command id and fingerprint. A success
    /// also needs a quantity between 1 and the requested amount, a quality equal to the request's
    /// that is already clamped, and the same item name ignoring case. Contract version 3 also
    /// checks the source revision transition.
    /// </summary>
    private bool ValidHarvestReceipt(ResourceHarvestRequest operation, ResourceHarvestResult result)
    {
        return !result.Unknown &&
               result.CommandId == operation.CommandId &&
               result.RequestFingerprint == operation.Fingerprint() &&
               (!result.Succeeded || result.Quantity > 0 &&
                   result.Quantity <= operation.Quantity &&
                   result.Quality >= 0 && result.Quality == operation.Quality &&
                   result.Quality == catalog.ClampQuality(result.Quality) &&
                   string.Equals(result.ItemName, operation.ItemName, StringComparison.OrdinalIgnoreCase)) &&
               (operation.ContractVersion != 3 ||
                   ValidSourceRevisionTransition(operation, result));
    }

    /// <summary>
    /// Revisions must not be negative. A failed harvest must leave the revision unchanged. A
    /// success must start at the expected revision and advance it by exactly 1, and a starting
    /// value of long.MaxValue is rejected so the +1 cannot overflow.
    /// </summary>
    private static bool ValidSourceRevisionTransition(
        ResourceHarvestRequest operation, ResourceHarvestResult result)
    {
        if (result.SourceRevisionBefore < 0 || result.SourceRevisionAfter < 0)
        {
            return false;
        }

        if (!result.Succeeded)
        {
            return result.SourceRevisionAfter == result.SourceRevisionBefore;
        }

        return result.SourceRevisionBefore != long.MaxValue &&
               result.SourceRevisionBefore == operation.ExpectedSourceRevision &&
               result.SourceRevisionAfter == result.SourceRevisionBefore + 1;
    }
}
