/*
 * Exercises the supply authority end to end on a one-site meal domain. First, a resident meal
 * session walks, picks up and eats. Then a plan executor is crashed between a committed command
 * and its checkpoint, and a resumed run must resend that command rather than repeat it.
 * RecordingCheckpoints sits between the executor and a file checkpoint store. It records each save
 * and can throw before a chosen one, so that crash can be staged. The resumed executor is built
 * from what the file store holds, so the order of saves decides what gets resumed.
 */
using forever.Goap.Authority;
using forever.Goap.Execution;

namespace foreverGoap.Tests;

/// <summary>Keeps every checkpoint it is given and writes it on to a file store; one save may be made to fail.</summary>
sealed class RecordingCheckpoints : IExecutionCheckpointStore
{
    /// <summary>
    /// Every checkpoint that got past Crash, in save order; a save that throws is never added.
    /// </summary>
    public readonly List<ExecutionCheckpoint> Saved = new();
    /// <summary>
    /// The store that actually persists; loading it gives the state a resumed executor starts from.
    /// </summary>
    public readonly FileExecutionCheckpointStore File;
    /// <summary>
    /// Decides per checkpoint whether the save throws; by default none does.
    /// </summary>
    public Func<ExecutionCheckpoint, bool> Crash = _ => false;
    public RecordingCheckpoints(string path) => File = new FileExecutionCheckpointStore(path);

    public Task SaveAsync(ExecutionCheckpoint checkpoint, CancellationToken ct)
    {
        // Throwing before both the record and the file write leaves the file holding the previous
        // checkpoint.
        if (Crash(checkpoint)) throw new IOException("crash before the checkpoint was written");
        Saved.Add(checkpoint);
        return File.SaveAsync(checkpoint, ct);
    }
}

/// <summary>
/// Each test makes its own scenario actors and temp directory, so runs share no supply state.
/// </summary>
public class SupplyTests
{
    /// <summary>One source two steps away; walk there, pick up one portion, eat it.</summary>
    const string Definition = """
        { "Version": "meal-v1", "InventoryCapacity": 2, "MovementSpeed": 1000,
          "Facts": [ { "Id": "location", "Kind": "Integer", "Minimum": 0, "Maximum": 1 }, { "Id": "food", "Kind": "Integer", "Minimum": 0, "Maximum": 2 },
                     { "Id": "fed", "Kind": "Boolean", "Minimum": 0, "Maximum": 1 }, { "Id": "source_a", "Kind": "Integer", "Minimum": 0, "Maximum": 5 } ],
          "Actions": [
            { "Id": "walk_a", "ExecutorKey": "Arrive", "TargetId": "source_a", "Amount": 0, "Cost": 1, "Preconditions": [],
              "Effects": [ { "FactId": "location", "Kind": "Set", "Value": 1 } ] },
            { "Id": "take_a", "ExecutorKey": "Pickup", "TargetId": "source_a", "Amount": 1, "Cost": 1,
              "Preconditions": [ { "FactId": "location", "Comparison": "EqualTo", "Value": 1 }, { "FactId": "source_a", "Comparison": "AtLeast", "Value": 1 } ],
              "Effects": [ { "FactId": "food", "Kind": "Increase", "Value": 1 }, { "FactId": "source_a", "Kind": "Increase", "Value": -1 } ] },
            { "Id": "eat", "ExecutorKey": "Consume", "TargetId": "", "Amount": 1, "Cost": 1,
              "Preconditions": [ { "FactId": "food", "Comparison": "AtLeast", "Value": 1 } ],
              "Effects": [ { "FactId": "food", "Kind": "Increase", "Value": -1 }, { "FactId": "fed", "Kind": "Set", "Value": 1 } ] } ],
          "Sites": [ { "TargetId": "source_a", "QuantityFactId": "source_a", "LocationIndex": 1, "PositionX": 3, "PositionZ": 4, "InitialAmount": 3 } ],
          "Goal": { "Id": "fed", "Conditions": [ { "FactId": "fed", "Comparison": "EqualTo", "Value": 1 } ] } }
        """;

    static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task AMealRunsArrivePickupConsumeAndAResumedPlanRepeatsNoFinishedAction()
    {
        var definition = SupplyJson.Parse(Definition);
        // The store is disposed when the test ends, and the authority over it commits the
        // definition's actions.
        using var store = new BusinessCentralInventoryStore(await StandIn.OptionsAsync(), StandIn.Handler());
        var authority = new SupplyAuthority(definition, store, new RealtimeMovementDelay());
        var directory = Directory.CreateTempSubdirectory().FullName;

        // The resident's meal: the demand first (the scenario's actor starts fed), then the plan.
        Guid resident = (await store.CreateTestScenarioAsync(definition, None))[0];
        var journal = new ResidentMealJournal(Path.Combine(directory, "meal.json"), definition.Domain, resident);
        // The cycle starts at hunger 70, which the Consume step later brings down.
        journal.BeginCycle(70, None);
        var session = new ResidentMealSession(definition, authority, journal);
        var steps = new List<string>();
        // Advancing is capped at six calls and stops at meal_confirmed. The eat step never shows
        // up as its own acknowledged entry; its completion is reported as meal_confirmed.
        for (int i = 0; i < 6 && !steps.Contains("meal_confirmed"); i++) steps.Add((await session.AdvanceAsync(None)).Status);
        Assert.Equal(new[] { "meal_demand_started", "acknowledged:walk_a", "acknowledged:take_a", "meal_confirmed" }, steps);
        // The journal saw the Consume checkpoint move one past its pending request: 70 - 50.
        Assert.True(new ResidentMealJournal(Path.Combine(directory, "meal.json"), definition.Domain, resident).TryGetConfirmedHunger(out _, out float hunger));
        Assert.Equal(20f, hunger);

        // The executor alone: pending request saved before each send, cursor+1 without it after.
        Guid actor = (await store.CreateTestScenarioAsync(definition, None))[0];
        var checkpoints = new RecordingCheckpoints(Path.Combine(directory, "plan.json"))
        { Crash = c => c.Cursor == 2 && c.PendingRequest == null };
        // A fresh plan at cursor 0, with no pending request, tagged with the domain version.
        var plan = new ExecutionCheckpoint(definition.Domain.Version, new[] { "walk_a", "take_a", "eat" }, 0, null);
        var executor = new PlanExecutor(definition.Domain, actor, authority, checkpoints, plan);
        // The actor's current version is passed to each step as the version it expects.
        long version = (await authority.CaptureAsync(actor, None)).Actor.Version;
        Assert.True((await executor.ExecuteNextAsync(version, None)).Succeeded);
        // The walk raised the actor version by one. The pickup then commits, and its completion
        // save throws.
        await Assert.ThrowsAsync<IOException>(() => executor.ExecuteNextAsync(version + 1, None));
        // The saves run: walk pending at cursor 0, walk done at cursor 1, take pending at cursor
        // 1. The take-done save never got recorded.
        Assert.Equal(new[] { (0, "walk_a"), (1, null), (1, "take_a") }, checkpoints.Saved.Select(c => (c.Cursor, c.PendingRequest?.ActionId)));

        // After the crash the pickup had been committed but not checkpointed; the resumed
        // executor resends the same command and gets its receipt, not a second portion.
        var resumed = checkpoints.File.Load();
        checkpoints.Crash = _ => false;
        // The resumed executor writes to the same recording store, now with no crash.
        executor = new PlanExecutor(definition.Domain, actor, authority, checkpoints, resumed);
        var replay = await executor.ExecuteNextAsync(0, None);
        // The resend carries the saved command id, so the authority answers from the existing
        // receipt.
        Assert.Equal(resumed.PendingRequest.CommandId, replay.Request.CommandId);
        // The version from the replayed receipt is used for the next step, which is the eat
        // action.
        Assert.Equal("eat", (await executor.ExecuteNextAsync(replay.ActorVersion, None)).Request.ActionId);
        Assert.Equal(ExecutionStatus.Completed, executor.Status);
        var facts = (await authority.CaptureAsync(actor, None)).Facts;
        // The source started at 3 and lost only one portion despite the resend (3 - 1 = 2). Food
        // rose once and fell once, and fed is set.
        Assert.Equal((2, 0, 1), (facts.Get("source_a"), facts.Get("food"), facts.Get("fed")));
        // A completed executor returns null for any further call.
        Assert.Null(await executor.ExecuteNextAsync(0, None));
    }
}
