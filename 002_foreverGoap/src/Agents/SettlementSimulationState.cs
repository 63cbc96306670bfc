/*
 * Defines the saved records for settlements, buildings and residents, plus a resident's simulation
 * state and travel data. The records are plain mutable fields, and their string-keyed dictionaries
 * compare keys without regard to case. ResidentSimulationState carries a format version and checks
 * during JSON deserialization that its work credit was present, filling it in only for version 1
 * data. Its Copy gives a snapshot with each action state copied. TravelState packs its fields into
 * one pipe-separated string and parses that string back leniently.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using forever.Goap.Authority;
using forever.Goap.Protocol;
using Newtonsoft.Json;

namespace forever.Goap.Agents;

public sealed class SettlementRecord
{
    public Guid Id;
    public string Name = "";
    public Vec3 Center;
    public double FoundedHours;
    public string StrategyId = "";
    /// <summary>
    /// Defaults to 0xff in all four channel bytes.
    /// </summary>
    public uint ColorRgba = 0xff_ff_ff_ff;
    public double LastGrowthHours = double.MinValue;
    public int BootstrapSpawned;
    public Guid AffiliatedSettlementId;
    /// <summary>
    /// Stock, Orders and the other maps here treat "Wood" and "wood" as one key.
    /// </summary>
    public Dictionary<string, int> Stock = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, int> Orders = new(StringComparer.OrdinalIgnoreCase);
    public int Treasury;
    public string ArchetypeId = "";
    public string CityWorksiteId = "";
    public string Culture = "";
    public Dictionary<string, int> StockQuality = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, int> Conflicts = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, int> TradeTies = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class BuildingRecord
{
    public Guid Id, SettlementId;
    public string WorksiteId = "";
    public Vec3 Position;
    public float Yaw;
    public bool Completed;
    /// <summary>
    /// An empty array by default, so a new record never holds null here.
    /// </summary>
    public int[] Delivered = Array.Empty<int>();
    public long Revision;
    public string OwnerPlayer = "";
    public int Coins;
    public Dictionary<string, double> Modifiers = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, int> Ledger = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, int> LedgerQuality = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class ResidentRecord
{
    public Guid Id, SettlementId;
    public string Name = "";
    public Gender Gender;
    public Vec3 Position;
    /// <summary>
    /// Only Energy has an initializer, so a new resident starts with Hunger 0 and Energy 1.
    /// </summary>
    public float Hunger, Energy = 1f;
    public float Social;
    public string JobId = "";
    public string CarryKey = "";
    public int CarryAmount, CarryQuality;
    public Guid HomeId, PartnerId;
    public double BornHours;
    public int Coins;
    public TravelState? Travel;
    public ResidentSimulationState SimulationState = new();
}

public sealed class ResidentSimulationState
{
    /// <summary>
    /// Version written by new states. HasValidWorkCredit accepts only versions 1 and 2.
    /// </summary>
    public const int CurrentFormatVersion = 2;
    public int FormatVersion = CurrentFormatVersion;
    /// <summary>
    /// Not written to JSON and not carried over by Copy.
    /// </summary>
    [JsonIgnore] internal string? SerializedCheckpointPayload;
    public long StateVersion;
    public double SimulationTimeHours;
    public string Goal = "";
    public string CurrentAction = "";
    public string TaskKind = "";
    public string TaskTarget = "";
    public Guid ActiveCommandId, WorksiteId, ReservationId;
    public string UnitKey = "";
    public string ReservationResourceKey = "";
    public int ReservationAmount;
    public int TaskAmount;
    public Vec3? MovementTarget;
    public double WorkRemainingSeconds = -1;
    public double WorkTotalSeconds;
    /// <summary>
    /// A backing field plus a flag recording whether the setter ran. This is how deserialization
    /// tells a missing work credit from a stored zero.
    /// </summary>
    private double workCreditSeconds;
    private bool workCreditRead;

    public double WorkCreditSeconds
    {
        get => workCreditSeconds;
        set
        {
            workCreditSeconds = value;
            workCreditRead = true;
        }
    }

    /// <summary>
    /// Requires a finite, non-negative credit under version 1 or 2, and exactly 0 for version 1.
    /// Version 2 with 3.5 is valid; version 1 with 3.5 is not.
    /// </summary>
    [JsonIgnore]
    public bool HasValidWorkCredit => (FormatVersion == 1 || FormatVersion == 2)
        && !double.IsNaN(WorkCreditSeconds) && !double.IsInfinity(WorkCreditSeconds)
        && WorkCreditSeconds >= 0
        && (FormatVersion != 1 || WorkCreditSeconds == 0);

    /// <summary>
    /// Newtonsoft calls this before filling members. Clearing the flag means only a value present
    /// in the JSON marks the credit as read.
    /// </summary>
    [OnDeserializing]
    private void BeginReadingWorkCredit(StreamingContext context) => workCreditRead = false;

    /// <summary>
    /// After filling, a credit that never arrived is set to 0 for version 1 data and rejected for
    /// any other version. JSON without FormatVersion keeps the default 2, so it also needs the
    /// credit.
    /// </summary>
    [OnDeserialized]
    private void FinishReadingWorkCredit(StreamingContext context)
    {
        if (workCreditRead) return;
        if (FormatVersion == 1) WorkCreditSeconds = 0;
        else throw new InvalidDataException("Resident simulation state is missing its work credit.");
    }

    public GatherActionState? Gather;
    public ProduceActionState? Produce;
    public SocialActionState? Social;
    public TravelActionState? TravelAction;
    public MarketActionState? Market;
    public string LastCommandKind = "", LastCommandTarget = "", LastCommandUnitKey = "", LastCommandReason = "";
    public Guid LastCommandId, LastResourceOperationId;
    public long PickupSequence;
    public int LastCommandAmount;
    public long ExpectedWorksiteRevision;
    public CommandStatus LastCommandStatus;
    public ResidentSimulationTier SimulationTier;
    public double LastTierUpdateHours, NextDecisionTimeHours;

    /// <summary>
    /// Action states are copied through their own Copy methods. Assigning WorkCreditSeconds runs
    /// the setter, so the copy's read flag is set.
    /// </summary>
    public ResidentSimulationState Copy() => new()
    {
        FormatVersion = FormatVersion,
        StateVersion = StateVersion, SimulationTimeHours = SimulationTimeHours, Goal = Goal,
        CurrentAction = CurrentAction, TaskKind = TaskKind, TaskTarget = TaskTarget,
        UnitKey = UnitKey, ActiveCommandId = ActiveCommandId, WorksiteId = WorksiteId,
        ReservationId = ReservationId, ReservationResourceKey = ReservationResourceKey,
        ReservationAmount = ReservationAmount, TaskAmount = TaskAmount,
        MovementTarget = MovementTarget, WorkRemainingSeconds = WorkRemainingSeconds,
        WorkTotalSeconds = WorkTotalSeconds, WorkCreditSeconds = WorkCreditSeconds,
        Gather = Gather?.Copy(), Produce = Produce?.Copy(), Social = Social?.Copy(),
        TravelAction = TravelAction?.Copy(), Market = Market?.Copy(),
        LastResourceOperationId = LastResourceOperationId, PickupSequence = PickupSequence,
        ExpectedWorksiteRevision = ExpectedWorksiteRevision, SimulationTier = SimulationTier,
        LastTierUpdateHours = LastTierUpdateHours,
        NextDecisionTimeHours = NextDecisionTimeHours,
        LastCommandId = LastCommandId, LastCommandKind = LastCommandKind,
        LastCommandTarget = LastCommandTarget, LastCommandAmount = LastCommandAmount,
        LastCommandUnitKey = LastCommandUnitKey, LastCommandStatus = LastCommandStatus,
        LastCommandReason = LastCommandReason
    };
}

/// <summary>Traveller bookkeeping encoded onto the resident row.</summary>
public sealed class TravelState
{
    public string ArchetypeId = "";
    public int Legs;
    public Guid FromId;
    public string Culture = "";
    public bool Leader = true;

    public TravelState Copy() => new()
    {
        ArchetypeId = ArchetypeId, Legs = Legs, FromId = FromId, Culture = Culture, Leader = Leader
    };

    /// <summary>
    /// Joins five fields with '|': ArchetypeId, Legs in invariant digits, FromId as 32 hex digits
    /// without hyphens, Culture, and "L" or "F". An example is "a|2|&lt;id&gt;|c|L".
    /// </summary>
    public string Encode() => string.Join("|", ArchetypeId, Legs.ToString(System.Globalization.CultureInfo.InvariantCulture),
            FromId.ToString("N"), Culture, Leader ? "L" : "F");

    /// <summary>
    /// Returns null for blank text, fewer than five parts or a non-integer leg count. Negative legs
    /// clamp to 0, an unreadable id becomes Guid.Empty, any final part other than "F" means leader,
    /// and parts past the fifth are ignored.
    /// </summary>
    public static TravelState? Decode(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        string[] parts = text.Split('|');
        if (parts.Length < 5 || !int.TryParse(parts[1], System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out int legs)) return null;
        return new TravelState
        {
            ArchetypeId = parts[0], Legs = Math.Max(0, legs), FromId = Guid.TryParse(parts[2], out Guid id) ? id : Guid.Empty,
            Culture = parts[3], Leader = parts[4] != "F"
        };
    }
}
