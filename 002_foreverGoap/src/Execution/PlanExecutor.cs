using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using forever.Goap.Authority;
using forever.Goap.Planning;

namespace forever.Goap.Execution;

/// <summary>
/// Progress through a plan. The property names are its JSON: journals read it back through the
/// constructor with unknown fields refused.
/// </summary>
public sealed class ExecutionCheckpoint
{
    public ExecutionCheckpoint(string definitionVersion, IReadOnlyList<string> actionIds, int cursor, ActionRequest? pendingRequest)
    {
        DefinitionVersion = definitionVersion;
        ActionIds = actionIds;
        Cursor = cursor;
        PendingRequest = pendingRequest;
    }

    public string DefinitionVersion { get; }
    public IReadOnlyList<string> ActionIds { get; }
    /// <summary>Index of the next action; equal to the action count once the plan is done.</summary>
    public int Cursor { get; }
    /// <summary>The request sent for the action at Cursor and not yet answered, if any.</summary>
    public ActionRequest? PendingRequest { get; }
}

public enum ExecutionStatus
{
    Ready,
    Completed,
    Rejected
}

public interface IExecutionCheckpointStore
{
    Task SaveAsync(ExecutionCheckpoint checkpoint, CancellationToken cancellationToken);
}

/// <summary>The authority that decides and commits each action; idempotent per command id.</summary>
public interface IAuthoritativeActionPort
{
    Task<ActionReceipt> ExecuteAsync(ActionRequest request, CancellationToken cancellationToken);
    Task<ActionReceipt?> FindReceiptAsync(Guid actorId, Guid commandId, CancellationToken cancellationToken);
}

/// <summary>A resident's supply authority: its authoritative facts and the meal demand besides the actions.</summary>
public interface IResidentSupplyPort : IAuthoritativeActionPort
{
    Task<SupplySnapshot> CaptureAsync(Guid actorId, CancellationToken cancellationToken);
    Task<ActionReceipt> BeginMealAsync(ActionRequest request, CancellationToken cancellationToken);
}

/// <summary>
/// Runs a plan one action at a time against the authority. Before a request is sent, the
/// checkpoint is saved with it as pending; after its success, the cursor moves one on with no
/// pending request. A restart from a checkpoint with a pending request sends that same request
/// (same command id) again, so a finished action is never run twice.
/// </summary>
public sealed class PlanExecutor
{
    private readonly GoapDomain domain;
    private readonly Guid actorId;
    private readonly IAuthoritativeActionPort port;
    private readonly IExecutionCheckpointStore store;
    private ExecutionCheckpoint checkpoint;

    public PlanExecutor(GoapDomain domain, Guid actorId, IAuthoritativeActionPort port, IExecutionCheckpointStore store, ExecutionCheckpoint checkpoint)
    {
        this.domain = domain ?? throw new ArgumentNullException(nameof(domain));
        this.port = port ?? throw new ArgumentNullException(nameof(port));
        this.store = store ?? throw new ArgumentNullException(nameof(store));
        this.actorId = actorId;
        this.checkpoint = checkpoint ?? throw new ArgumentNullException(nameof(checkpoint));
        Status = checkpoint.Cursor >= checkpoint.ActionIds.Count ? ExecutionStatus.Completed : ExecutionStatus.Ready;
    }

    public ExecutionStatus Status { get; private set; }

    /// <summary>
    /// Sends the next action (or resends the pending one) and returns its receipt; null when the
    /// plan is already done. A rejection leaves the checkpoint as it was and sets Rejected.
    /// </summary>
    public async Task<ActionReceipt?> ExecuteNextAsync(long expectedActorVersion, CancellationToken cancellationToken)
    {
        ExecutionCheckpoint current = checkpoint;
        if (current.Cursor >= current.ActionIds.Count) { Status = ExecutionStatus.Completed; return null; }
        ActionRequest? request = current.PendingRequest;
        if (request == null)
        {
            request = new ActionRequest(Guid.NewGuid(), actorId, domain.Version, current.ActionIds[current.Cursor], expectedActorVersion);
            current = new ExecutionCheckpoint(current.DefinitionVersion, current.ActionIds, current.Cursor, request);
            await store.SaveAsync(current, cancellationToken).ConfigureAwait(false);
            checkpoint = current;
        }
        ActionReceipt receipt = await port.ExecuteAsync(request, cancellationToken).ConfigureAwait(false);
        if (!receipt.Request.Matches(request)) throw new InvalidOperationException("The authority answered another request.");
        if (!receipt.Succeeded) { Status = ExecutionStatus.Rejected; return receipt; }
        var next = new ExecutionCheckpoint(current.DefinitionVersion, current.ActionIds, current.Cursor + 1, null);
        await store.SaveAsync(next, cancellationToken).ConfigureAwait(false);
        checkpoint = next;
        Status = next.Cursor >= next.ActionIds.Count ? ExecutionStatus.Completed : ExecutionStatus.Ready;
        return receipt;
    }
}
