namespace forever.LiveState;

using System;
using System.Collections.Generic;
using forever.Terrain;
using Wire = forever.Codec.Wire;

/// <summary>Serializable intent envelope. Transport optimization is not durable identity truth.</summary>
public sealed class CommandEnvelope {
    public const ushort CurrentSchemaVersion = 1;
    public const int MaxDependencies = 16;
    public const int MaxPayloadBytes = 1024 * 1024;
    public const int MaxTypeKeyLength = 128;
    /// <summary>Largest DateTime ticks value: 9999-12-31T23:59:59.9999999Z.</summary>
    public const long MaxIssuedUtcTicks = 3155378975999999999L;
    public ushort SchemaVersion { get; set; } = CurrentSchemaVersion;
    public CommandId CommandId { get; set; }
    public Guid CorrelationId { get; set; }
    public Guid CausationId { get; set; }
    public EntityId Actor { get; set; }
    public EntityId Target { get; set; }
    public RegionId Region { get; set; }
    public ShardId SourceShard { get; set; }
    public ShardId TargetShard { get; set; }
    public AuthorityEpoch Epoch { get; set; }
    public Revision? ExpectedRevision { get; set; }
    public List<CommandId> Dependencies { get; } = new List<CommandId>();
    public string TypeKey { get; set; } = string.Empty;
    public byte[] Payload { get; set; } = Array.Empty<byte>();
    /// <summary>Zero means optional/no session ordering; positive uses the server-owned expected sequence.</summary>
    public long SessionSequence { get; set; }
    /// <summary>Issue time in UTC ticks.</summary>
    public long IssuedUtcTicks { get; set; }
    /// <summary>Closed command intake result. Unknown schema or limit exceedances reject.</summary>
    public string? Validate() {
        if (SchemaVersion != CurrentSchemaVersion) return "schema_version_unsupported";
        if (CommandId.IsEmpty) return "command_id_missing";
        if (string.IsNullOrEmpty(TypeKey) || TypeKey.Length > MaxTypeKeyLength) return "type_key_invalid";
        if (Payload == null) return "payload_missing";
        if (Payload.Length > MaxPayloadBytes) return "payload_too_large";
        if (Dependencies.Count > MaxDependencies) return "too_many_dependencies";
        for (int index = 0; index < Dependencies.Count; index++) {
            if (Dependencies[index].IsEmpty) return "dependency_id_missing";
            if (Dependencies[index] == CommandId) return "dependency_self";
            // The pairwise duplicate scan is bounded by MaxDependencies: 16 entries need at most
            // 120 comparisons.
            for (int previous = 0; previous < index; previous++)
                if (Dependencies[previous] == Dependencies[index]) return "dependency_duplicate";
        }
        if (SessionSequence < 0) return "session_sequence_negative";
        if (IssuedUtcTicks < 0 || IssuedUtcTicks > MaxIssuedUtcTicks) return "issued_time_invalid";
        return null;
    }
}

/// <summary>A committed authoritative fact. <see cref="ResultRevision"/> is the post-state of the affected object.</summary>
public sealed class EventRecord {
    public const ushort CurrentSchemaVersion = 1;
    public const int MaxPayloadBytes = 4 * 1024 * 1024;
    public const int MaxTypeKeyLength = 128;
    public ushort SchemaVersion { get; set; } = CurrentSchemaVersion;
    public EventSequence Sequence { get; set; }
    public RegionId Region { get; set; }
    public ShardId Shard { get; set; }
    /// <summary>Authority epoch the event committed under.</summary>
    public AuthorityEpoch Epoch { get; set; }
    /// <summary>Zero denotes system events; non-zero is the committing command id (Migration §3.6).</summary>
    public CommandId CausationCommand { get; set; }
    public string TypeKey { get; set; } = string.Empty;
    public EntityId Entity { get; set; }
    public Revision ResultRevision { get; set; }
    public WorldTime WorldTime { get; set; }
    public byte[] Payload { get; set; } = Array.Empty<byte>();
    /// <summary>Closed event intake result. Zero sequence, invalid epoch, missing shard, or oversized payload is rejected.</summary>
    public string? Validate() {
        if (SchemaVersion != CurrentSchemaVersion) return "schema_version_unsupported";
        // Sequences start at 1, because receipts use 0 to mean "no event".
        if (Sequence.Value <= 0) return "sequence_invalid";
        if (!Epoch.IsValid) return "epoch_invalid";
        if (Shard.IsEmpty) return "shard_missing";
        if (string.IsNullOrEmpty(TypeKey) || TypeKey.Length > MaxTypeKeyLength) return "type_key_invalid";
        if (Payload == null) return "payload_missing";
        if (Payload.Length > MaxPayloadBytes) return "payload_too_large";
        return null;
    }
}

/// <summary>The recorded outcome of one command and how durably it is stored.</summary>
public sealed class Receipt {
    public const ushort CurrentSchemaVersion = 1;
    public const int MaxReasonKeyLength = 128;
    public ushort SchemaVersion { get; set; } = CurrentSchemaVersion;
    public CommandId CommandId { get; set; }
    public CommandOutcome Outcome { get; set; }
    public string ReasonKey { get; set; } = string.Empty;
    public ShardId Shard { get; set; }
    public AuthorityEpoch Epoch { get; set; }
    public Revision Revision { get; set; }
    public EventSequence FirstEvent { get; set; }
    public EventSequence LastEvent { get; set; }
    public Durability Durability { get; set; }
    /// <summary>Accepted, pending, and unknown outcomes are still open; all others are final.</summary>
    public bool IsFinal =>
        Outcome != CommandOutcome.Accepted && Outcome != CommandOutcome.Pending && Outcome != CommandOutcome.Unknown;
    /// <summary>
    /// This is a shallow copy. The ledger stores and hands out clones, so a caller's copy cannot
    /// change ledger state.
    /// </summary>
    public Receipt Clone() => (Receipt)MemberwiseClone();
    public static Receipt For(CommandId id, CommandOutcome outcome, string? reasonKey = "") =>
        new Receipt { CommandId = id, Outcome = outcome, ReasonKey = reasonKey ?? string.Empty };
}
