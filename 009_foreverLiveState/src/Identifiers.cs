/*
 * Typed value wrappers for ids, counters and reference keys. The Guid ids reject Guid.Empty in
 * their constructors, and the counters reject negative values in theirs. A default struct skips
 * the constructor, though, so IsEmpty, None and the null-to-empty Value and Key properties exist
 * to handle those zero states. Each Next uses checked arithmetic, so incrementing at long.MaxValue
 * throws OverflowException instead of wrapping to a negative value. Equality, hashing and ordering
 * always go through the wrapped value, and string values use ordinal comparison.
 */
using System;
namespace forever.LiveState;
/// <summary>UUID v4 command id.</summary>
public readonly struct CommandId : IEquatable<CommandId>, IComparable<CommandId> {
    public readonly Guid Value;
    /// <summary>
    /// Only the constructor rejects Guid.Empty; default(CommandId) still holds Guid.Empty, and
    /// IsEmpty is how to detect it.
    /// </summary>
    public CommandId(Guid value) { if (value == Guid.Empty) throw new ArgumentException("command_id_empty", nameof(value)); Value = value; }
    public static CommandId New() => new CommandId(Guid.NewGuid());
    public bool IsEmpty => Value == Guid.Empty;
    public bool Equals(CommandId other) => Value == other.Value;
    public override bool Equals(object? obj) => obj is CommandId id && Equals(id);
    public override int GetHashCode() => Value.GetHashCode();
    /// <summary>
    /// Ordering follows Guid.CompareTo, which gives a stable total order for sorting but says
    /// nothing about creation time.
    /// </summary>
    public int CompareTo(CommandId other) => Value.CompareTo(other.Value);
    public static bool operator ==(CommandId a, CommandId b) => a.Equals(b);
    public static bool operator !=(CommandId a, CommandId b) => !a.Equals(b);
    /// <summary>
    /// The "N" format is 32 hex digits with no hyphens.
    /// </summary>
    public override string ToString() => Value.ToString("N");
}

/// <summary>UUID v4 transaction id.</summary>
public readonly struct TransactionId : IEquatable<TransactionId> {
    public readonly Guid Value;
    /// <summary>
    /// Same empty-Guid rule as CommandId; unlike CommandId, this type defines no ordering.
    /// </summary>
    public TransactionId(Guid value) { if (value == Guid.Empty) throw new ArgumentException("transaction_id_empty", nameof(value)); Value = value; }
    public static TransactionId New() => new TransactionId(Guid.NewGuid());
    public bool IsEmpty => Value == Guid.Empty;
    public bool Equals(TransactionId other) => Value == other.Value;
    public override bool Equals(object? obj) => obj is TransactionId id && Equals(id);
    public override int GetHashCode() => Value.GetHashCode();
    public static bool operator ==(TransactionId a, TransactionId b) => a.Equals(b);
    public static bool operator !=(TransactionId a, TransactionId b) => !a.Equals(b);
    public override string ToString() => Value.ToString("N");
}

/// <summary>Stable simulation/storage shard id.</summary>
public readonly struct ShardId : IEquatable<ShardId> {
    /// <summary>
    /// Length limit applied by IsValid, so the largest valid shard id has 64 characters.
    /// </summary>
    public const int MaxLength = 64;
    private readonly string value;
    /// <summary>
    /// The constructor runs IsValid, so a constructed ShardId is never empty; only default(ShardId)
    /// leaves the field null.
    /// </summary>
    public ShardId(string value) { if (!IsValid(value)) throw new ArgumentException("shard_id_invalid", nameof(value)); this.value = value; }
    /// <summary>
    /// Maps the null field of default(ShardId) to "", so equality and hashing never see null.
    /// </summary>
    public string Value => value ?? string.Empty;
    public bool IsEmpty => string.IsNullOrEmpty(value);
    /// <summary>
    /// Valid ids are 1 to 64 characters of lowercase ASCII letters, digits and hyphens, with no
    /// hyphen at either end. For example, "eu-2" and "a--b" pass, while "-a", "a-", "A1" and ""
    /// fail.
    /// </summary>
    public static bool IsValid(string? value) {
        if (string.IsNullOrEmpty(value) || value.Length > MaxLength) return false;
        if (value[0] == '-' || value[value.Length - 1] == '-') return false;
        foreach (char c in value) if (!((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-')) return false;
        return true;
    }
    /// <summary>
    /// Ordinal comparison is case-sensitive, but the case question never arises because IsValid
    /// allows only lowercase letters; two default ShardIds compare equal through their "" Value.
    /// </summary>
    public bool Equals(ShardId other) => string.Equals(Value, other.Value, StringComparison.Ordinal);
    public override bool Equals(object? obj) => obj is ShardId id && Equals(id);
    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Value);
    public static bool operator ==(ShardId a, ShardId b) => a.Equals(b);
    public static bool operator !=(ShardId a, ShardId b) => !a.Equals(b);
    public override string ToString() => Value;
}

/// <summary>Per-collection document revision.</summary>
public readonly struct Revision : IEquatable<Revision>, IComparable<Revision> {
    /// <summary>
    /// Revision 0 is the starting point, and Next gives 1, 2 and so on.
    /// </summary>
    public static readonly Revision Initial = new Revision(0);
    public readonly long Value;
    public Revision(long value) { if (value < 0) throw new ArgumentOutOfRangeException(nameof(value)); Value = value; }
    /// <summary>
    /// With checked, long.MaxValue + 1 throws OverflowException. Without it, the sum would wrap to
    /// long.MinValue, and the constructor would then reject it with ArgumentOutOfRangeException.
    /// </summary>
    public Revision Next() => new Revision(checked(Value + 1));
    public bool Equals(Revision other) => Value == other.Value;
    public override bool Equals(object? obj) => obj is Revision r && Equals(r);
    public override int GetHashCode() => Value.GetHashCode();
    public int CompareTo(Revision other) => Value.CompareTo(other.Value);
    public static bool operator ==(Revision a, Revision b) => a.Value == b.Value;
    public static bool operator !=(Revision a, Revision b) => a.Value != b.Value;
    public static bool operator <(Revision a, Revision b) => a.Value < b.Value;
    public static bool operator >(Revision a, Revision b) => a.Value > b.Value;
    public static bool operator <=(Revision a, Revision b) => a.Value <= b.Value;
    public static bool operator >=(Revision a, Revision b) => a.Value >= b.Value;
}

/// <summary>
/// Epoch counter in which 0 is the None state and 1 is the first valid epoch.
/// </summary>
public readonly struct AuthorityEpoch : IEquatable<AuthorityEpoch>, IComparable<AuthorityEpoch> {
    public static readonly AuthorityEpoch None = default;
    public static readonly AuthorityEpoch First = new AuthorityEpoch(1);
    public readonly long Value;
    /// <summary>
    /// The constructor accepts 0, so None can be built explicitly; validity is checked separately
    /// through IsValid.
    /// </summary>
    public AuthorityEpoch(long value) { if (value < 0) throw new ArgumentOutOfRangeException(nameof(value)); Value = value; }
    /// <summary>
    /// Only epochs of 1 or more are valid; None and new AuthorityEpoch(0) both report false.
    /// </summary>
    public bool IsValid => Value > 0;
    public AuthorityEpoch Next() => new AuthorityEpoch(checked(Value + 1));
    public bool Equals(AuthorityEpoch other) => Value == other.Value;
    public override bool Equals(object? obj) => obj is AuthorityEpoch e && Equals(e);
    public override int GetHashCode() => Value.GetHashCode();
    public int CompareTo(AuthorityEpoch other) => Value.CompareTo(other.Value);
    public static bool operator ==(AuthorityEpoch a, AuthorityEpoch b) => a.Value == b.Value;
    public static bool operator !=(AuthorityEpoch a, AuthorityEpoch b) => a.Value != b.Value;
    public static bool operator <(AuthorityEpoch a, AuthorityEpoch b) => a.Value < b.Value;
    public static bool operator >(AuthorityEpoch a, AuthorityEpoch b) => a.Value > b.Value;
    public static bool operator <=(AuthorityEpoch a, AuthorityEpoch b) => a.Value <= b.Value;
    public static bool operator >=(AuthorityEpoch a, AuthorityEpoch b) => a.Value >= b.Value;
}

/// <summary>
/// Sequence counter whose default, 0, is None. It defines only the &lt; and &gt; operators; use
/// CompareTo for &lt;= and &gt;=.
/// </summary>
public readonly struct EventSequence : IEquatable<EventSequence>, IComparable<EventSequence> {
    public static readonly EventSequence None = default;
    public readonly long Value;
    public EventSequence(long value) { if (value < 0) throw new ArgumentOutOfRangeException(nameof(value)); Value = value; }
    public EventSequence Next() => new EventSequence(checked(Value + 1));
    public bool Equals(EventSequence other) => Value == other.Value;
    public override bool Equals(object? obj) => obj is EventSequence s && Equals(s);
    public override int GetHashCode() => Value.GetHashCode();
    public int CompareTo(EventSequence other) => Value.CompareTo(other.Value);
    public static bool operator ==(EventSequence a, EventSequence b) => a.Value == b.Value;
    public static bool operator !=(EventSequence a, EventSequence b) => a.Value != b.Value;
    public static bool operator <(EventSequence a, EventSequence b) => a.Value < b.Value;
    public static bool operator >(EventSequence a, EventSequence b) => a.Value > b.Value;
}

/// <summary>
/// Generation counter with 0 as None. It has only equality operators, so ordering must go through
/// CompareTo.
/// </summary>
public readonly struct CheckpointGeneration : IEquatable<CheckpointGeneration>, IComparable<CheckpointGeneration> {
    public static readonly CheckpointGeneration None = default;
    public readonly long Value;
    public CheckpointGeneration(long value) { if (value < 0) throw new ArgumentOutOfRangeException(nameof(value)); Value = value; }
    public CheckpointGeneration Next() => new CheckpointGeneration(checked(Value + 1));
    public bool Equals(CheckpointGeneration other) => Value == other.Value;
    public override bool Equals(object? obj) => obj is CheckpointGeneration c && Equals(c);
    public override int GetHashCode() => Value.GetHashCode();
    public int CompareTo(CheckpointGeneration other) => Value.CompareTo(other.Value);
    public static bool operator ==(CheckpointGeneration a, CheckpointGeneration b) => a.Value == b.Value;
    public static bool operator !=(CheckpointGeneration a, CheckpointGeneration b) => a.Value != b.Value;
}

/// <summary>Immutable reference-data key plus exact version.</summary>
public readonly struct DefinitionRef : IEquatable<DefinitionRef> {
    /// <summary>
    /// Limit on key length; keys may hold any characters within 1 to 128.
    /// </summary>
    public const int MaxKeyLength = 128;
    private readonly string key;
    public readonly int Version;
    /// <summary>
    /// Rejects a null, empty or longer-than-128 key and any version of 0 or below, so a constructed
    /// reference always has a version of at least 1.
    /// </summary>
    public DefinitionRef(string key, int version) { if (string.IsNullOrEmpty(key) || key.Length > MaxKeyLength) throw new ArgumentException("definition_key_invalid", nameof(key)); if (version <= 0) throw new ArgumentOutOfRangeException(nameof(version)); this.key = key; this.Version = version; }
    /// <summary>
    /// default(DefinitionRef) has a null key, which reads as "", and a Version of 0.
    /// </summary>
    public string Key => key ?? string.Empty;
    public bool Equals(DefinitionRef other) => string.Equals(Key, other.Key, StringComparison.Ordinal) && Version == other.Version;
    public override bool Equals(object? obj) => obj is DefinitionRef d && Equals(d);
    /// <summary>
    /// Combines the ordinal key hash with Version, matching Equals, which requires both to match.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(StringComparer.Ordinal.GetHashCode(Key), Version);
}
