using System;

namespace forever.Goap.Execution;

/// <summary>
/// One command for the authority. Its public properties are its JSON: journals read it back with
/// unknown fields refused, through the constructor, whose parameter names match them.
/// </summary>
public sealed class ActionRequest
{
    public ActionRequest(Guid commandId, Guid actorId, string definitionVersion, string actionId, long expectedActorVersion)
    {
        CommandId = commandId;
        ActorId = actorId;
        DefinitionVersion = definitionVersion;
        ActionId = actionId;
        ExpectedActorVersion = expectedActorVersion;
    }

    public Guid CommandId { get; }
    public Guid ActorId { get; }
    public string DefinitionVersion { get; }
    public string ActionId { get; }
    public long ExpectedActorVersion { get; }

    /// <summary>True when all five fields are equal, so a receipt answers exactly this request.</summary>
    public bool Matches(ActionRequest other) =>
        other != null && other.CommandId == CommandId && other.ActorId == ActorId &&
        other.DefinitionVersion == DefinitionVersion && other.ActionId == ActionId &&
        other.ExpectedActorVersion == ExpectedActorVersion;
}

/// <summary>The authority's answer to one request; a rejection carries its reason code.</summary>
public sealed class ActionReceipt
{
    public ActionReceipt(ActionRequest request, bool succeeded, string reasonCode, long actorVersion, SupplyMovementProof? movementProof)
    {
        Request = request;
        Succeeded = succeeded;
        ReasonCode = reasonCode;
        ActorVersion = actorVersion;
        MovementProof = movementProof;
    }

    public ActionRequest Request { get; }
    public bool Succeeded { get; }
    public string ReasonCode { get; }
    public long ActorVersion { get; }
    public SupplyMovementProof? MovementProof { get; }
}

public sealed class SupplyPosition
{
    public SupplyPosition(double x, double y, double z) { X = x; Y = y; Z = z; }

    public double X { get; }
    public double Y { get; }
    public double Z { get; }
}

/// <summary>Evidence of a physical arrival: where the actor was sent, where it stopped.</summary>
public sealed class SupplyMovementProof
{
    public SupplyMovementProof(SupplyPosition requestedTarget, SupplyPosition acceptedTarget, SupplyPosition actualPosition, double stoppingDistance)
    {
        RequestedTarget = requestedTarget;
        AcceptedTarget = acceptedTarget;
        ActualPosition = actualPosition;
        StoppingDistance = stoppingDistance;
    }

    public SupplyPosition RequestedTarget { get; }
    public SupplyPosition AcceptedTarget { get; }
    public SupplyPosition ActualPosition { get; }
    public double StoppingDistance { get; }
}
