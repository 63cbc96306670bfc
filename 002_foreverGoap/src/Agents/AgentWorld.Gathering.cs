/*
 * Drives one resident through gathering as a resumable coroutine that yields steps to the
 * scheduler and moves between stages named by the simulation state's CurrentAction: searching,
 * approaching, working, then either a host harvest transaction or a local result. Searching
 * prefers the nearest completed settlement building that some source serves; otherwise it asks the
 * host adapter for a resource node at growing radii and reserves the node id so other operations
 * skip it. Host callbacks arrive through Marshal and count only while they still belong to the
 * current task and step. Each stage records the next action and yields a checkpoint, and because
 * the stage blocks run in order, a routine entered at a later action skips the earlier blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using forever.Goap.Authority;

namespace forever.Goap.Agents;

public sealed partial class AgentWorld
{
    /// <summary>Finds a real world resource through the host, then acquires it with
    /// bounded facility-specific work and carry-capacity checks.</summary>
    private IEnumerator<Step> GatherRoutine(Resident r, TaskRun task, string target, List<(RecipeDef Recipe, string WorksiteId)> sources)
    {
        (RecipeDef Recipe, string WorksiteId) Source(Building b) => sources.FirstOrDefault(s =>
            string.Equals(s.WorksiteId, b.Record.WorksiteId, StringComparison.OrdinalIgnoreCase)
            || b.Def.ChildWorksites.Contains(s.WorksiteId, StringComparer.OrdinalIgnoreCase));

        // Checkpoints name the owned substep; they are not accidental semantic labels.
        var state = r.Record.SimulationState;
        var gather = state.Gather;
        if (state.CurrentAction == "searching")
        {
            // Without a settlement the search goes straight to the host; otherwise only completed
            // buildings served by some source are candidates.
            var existing = r.Settlement == null ? null
                : Nearest(r, r.Settlement.Buildings.Where(b => b.Record.Completed && Source(b).Recipe != null));
            if (existing != null)
            {
                var source = Source(existing);
                var recipe = source.Recipe;
                // The worksite may be absent from the catalog, in which case HarvestOutput gets
                // the building's own definition.
                catalog.Worksites.TryGetValue(source.WorksiteId, out var worksite);
                task.SiteId = existing.Record.Id;
                gather.Source = new ResourceNode { Id = existing.Record.Id.ToString("N"), WorksiteKind = source.WorksiteId, Position = existing.Record.Position };
                gather.RecipeId = recipe.Id;
                gather.OutputKey = HarvestOutput(recipe, worksite ?? existing.Def, target);
                // Three recipe outputs, at least one each, capped at the item's stack size:
                // OutputAmount 4 with stack 10 gives min(10, 12) = 10, and OutputAmount 0 gives 3.
                // Only the local_harvest stage reads this.
                gather.LocalQuantity = Math.Min(catalog.StackSize(gather.OutputKey), Math.Max(1, recipe.OutputAmount) * 3);
                // Three cycles of at least two seconds: SecondsPerCycle 1 gives 6, SecondsPerCycle
                // 4 gives 12.
                gather.WorkSeconds = Math.Max(2, recipe.SecondsPerCycle) * 3;
            }
            else
            {
                // Only worksites that are not settlement buildings, or are unknown to the catalog,
                // are searched for in the world.
                var sourceWorksites = sources.Select(s => s.WorksiteId).Where(id => !catalog.Worksites.TryGetValue(id, out var w) || !w.IsSettlementBuilding).Distinct().ToList();
                if (sourceWorksites.Count == 0) { Fail(r, "no_source_building"); yield break; }
                // The next expanding radius searches typed occurrences not already reserved by another operation.
                while (gather.SearchAttempt <= options.GatherSearchExpansion.Length && gather.Source == null)
                {
                    // Attempt 0 uses the base radius and attempt k multiplies it by expansion
                    // entry k-1, so there are Length + 1 searches: GatherRadius 20 with expansion
                    // [2, 4] tries 20, 40, then 80. SearchAttempt lives in gather state, so a
                    // resumed search continues at the next radius.
                    var radius = options.GatherRadius * (gather.SearchAttempt == 0 ? 1 : options.GatherSearchExpansion[gather.SearchAttempt - 1]);
                    var find = Await();
                    adapter.FindResource(sourceWorksites, r.Record.Position, radius, [.. reservedNodes],
                        Marshal<ResourceNode>(node =>
                        {
                            // Drops stale callbacks: the resident is gone, the task changed, the
                            // scheduler moved past this step, or the step already completed.
                            if (!Present(r) || r.Task != task || !ReferenceEquals(task.Current, find) || find.Done) return;
                            // A node already reserved by another operation counts as no result, so
                            // the next radius is tried.
                            if (node != null && !reservedNodes.Add(node.Id)) node = null;
                            if (node != null) task.ReservedNode = node.Id;
                            gather.Source = node?.Copy();
                            find.Done = true;
                            SchedulerReadinessChanged(r);
                        }));
                    yield return find;
                    // Marks the step done whatever resumed it, so any callback arriving later
                    // fails the guard above.
                    find.Done = true;
                    gather.SearchAttempt++;
                }
                if (gather.Source == null) { Fail(r, "no_resource"); yield break; }
                var found = gather.Source;
                // Resource evidence carries its host-owned harvest contract. Never
                // invent an item from the resource kind by matching recipe strings.
                var recipe = sources.FirstOrDefault(s => string.Equals(s.WorksiteId, found.WorksiteKind, StringComparison.OrdinalIgnoreCase)).Recipe;
                // A node without a harvest request cannot become a host transaction.
                if (recipe == null || found.HarvestRequest == null) { Fail(r, "invalid_resource_contract"); yield break; }
                catalog.Worksites.TryGetValue(found.WorksiteKind, out var worksite);
                gather.OutputKey = HarvestOutput(recipe, worksite, target);
                // The item this recipe would yield must match the item the host says the node
                // gives.
                if (!string.Equals(gather.OutputKey, found.HarvestRequest.ItemName, StringComparison.OrdinalIgnoreCase)) { Fail(r, "source_output_mismatch"); yield break; }
                gather.RecipeId = recipe.Id;
                // Recipes whose outputs are all food take a fixed 3 seconds; others take their
                // cycle time but at least 5, so SecondsPerCycle 2 gives 5. An empty output list
                // uses the second rule.
                gather.WorkSeconds = recipe.Outputs.Count > 0 && recipe.Outputs.All(catalog.IsFood) ? 3 : Math.Max(5, recipe.SecondsPerCycle);
            }
            // Materialize the shared evidence or selected site before travel so an
            // aborted walk resumes with the same typed anchor and comparable evidence.
            SetCurrentTaskState(r, task, "approach_source", state.Goal);
            yield return new CheckpointStep();
        }
        if (state.CurrentAction == "approach_source")
        {
            yield return MoveTo(gather.Source.Position, 2.5, true);
            // Require a second authoritative checkpoint before work/mutation so a
            // restored path continuation cannot skip a cancellation boundary.
            SetCurrentTaskState(r, task, "gather_work", state.Goal);
            yield return new CheckpointStep();
        }
        if (state.CurrentAction == "gather_work")
        {
            // Real outputs pass through an asynchronous host transaction. Local
            // constructor semantics remain only for the explicitly local branch.
            yield return new WorkStep { Seconds = gather.WorkSeconds, Activity = "harvesting" };
            if (gather.Source.HarvestRequest != null)
            {
                var request = gather.Source.HarvestRequest.Copy();
                // Contract version 3 is kept; any other value is sent as 2.
                request.ContractVersion = request.ContractVersion == 3 ? 3 : 2;
                request.ActorId = r.Record.Id;
                request.GoapCommandId = task.CommandId;
                // The command id is built from the world seed, actor, GOAP command, node id and
                // operation sequence, and all these fields are filled before the contract is
                // validated.
                request.CommandId = StableOperationId.ResourceHarvest(request.WorldSeed, r.Record.Id, task.CommandId, gather.Source.Id, request.OperationSequence);
                request.RecipeId = gather.RecipeId;
                request.ValidateContract();
                // The host's quantity must be at least 1 and fit in one stack of that item, or the
                // task fails before anything is sent.
                if (request.Quantity <= 0 || request.Quantity > catalog.StackSize(request.ItemName)) { Fail(r, "insufficient_carry_capacity"); yield break; }
                gather.Operation = request;
            }
            SetCurrentTaskState(r, task, gather.Operation != null ? "harvest_pending" : "local_harvest", state.Goal);
            yield return new CheckpointStep();
        }
        if (state.CurrentAction == "harvest_pending")
        {
            var operation = gather.Operation!;
            // Repeats until a receipt with a known outcome arrives; each try sends a fresh copy of
            // the same operation, keeping its command id, and the await has no deadline.
            while (gather.Receipt == null || gather.Receipt.Unknown)
            {
                var wait = new AwaitStep { DeadlineMs = long.MaxValue };
                ((IResourceInteractionAdapter)adapter).Harvest(operation.Copy(),
                    Marshal<ResourceHarvestResult>(receipt =>
                    {
                        if (!Present(r) || r.Task != task || !ReferenceEquals(task.Current, wait) || wait.Done) return;
                        gather.Receipt = receipt.Copy();
                        wait.Done = true;
                        SchedulerReadinessChanged(r);
                    }));
                yield return wait;
                // An unknown outcome waits one second of real clock, after which the loop resends.
                if (gather.Receipt?.Unknown == true)
                {
                    Diagnostics?.Invoke($"[GOAP] harvest outcome unknown; retaining operation for reconciliation: actor={r.Record.Id:D} operation={operation.CommandId:D}");
                    var retryAt = realClock.ElapsedMilliseconds + 1000;
                    yield return new UntilStep { Activity = "reconciling_harvest", Condition = () => realClock.ElapsedMilliseconds >= retryAt };
                }
            }
            var receipt = gather.Receipt;
            // A receipt that does not match the operation faults the action and parks the routine
            // on a condition that never turns true, so nothing below runs.
            if (!ValidHarvestReceipt(operation, receipt))
            {
                FaultUnrecoverableAction(r, "harvest_receipt_mismatch");
                yield return new UntilStep { Condition = () => false, Activity = "persistence_fault" };
            }
            SetCurrentTaskState(r, task, "harvest_receipt", state.Goal);
            yield return new CheckpointStep();
        }
        if (state.CurrentAction == "harvest_receipt")
        {
            var receipt = gather.Receipt;
            // A failed harvest is still marked applied before the task fails with the host's
            // reason code.
            if (!receipt.Succeeded)
            {
                gather.Applied = true;
                Fail(r, receipt.ReasonCode);
                yield break;
            }
            // The receipt replaces the carry fields outright, so an existing load faults the
            // action instead of being overwritten.
            if (r.Record.CarryAmount != 0)
            {
                FaultUnrecoverableAction(r, "harvest_carry_conflict");
                yield return new UntilStep { Condition = () => false, Activity = "persistence_fault" };
            }
            r.Record.CarryKey = receipt.ItemName;
            r.Record.CarryAmount = receipt.Quantity;
            r.Record.CarryQuality = receipt.Quality;
            state.LastResourceOperationId = receipt.CommandId;
            gather.Applied = true;
            SetCurrentTaskState(r, task, "gather_applied", state.Goal);
            yield return new CheckpointStep();
        }
        if (state.CurrentAction == "local_harvest")
        {
            // This is the only branch permitted to apply a local constructor result.
            Carry(r, gather.OutputKey, gather.LocalQuantity);
            gather.Applied = true;
            SetCurrentTaskState(r, task, "gather_applied", state.Goal);
            yield return new CheckpointStep();
        }
    }
}
