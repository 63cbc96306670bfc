/*
 * Holds the simulation's time-of-day rules and the data shapes for scheduled events. SimTime
 * classifies hours of a 24-hour day. SimulationEventContext validates owner, region and epoch when
 * it is built. ScheduledSimulationEvent holds immutable event data plus internal fields the queue
 * assigns after construction. The snapshot classes are mutable copies meant for saving state, each
 * with a Clone.
 */
namespace forever.Goap.Agents;

/// <summary>24-hour simulation clock.</summary>
public static class SimTime
{
    /// <summary>
    /// Night spans [21, 24) and [0, 6); the work hours below are a separate range.
    /// </summary>
    public const double SunriseHour = 6, SunsetHour = 21;
    public const double WorkStartHour = 7, WorkEndHour = 19;

    /// <summary>The only nighttime rule: before sunrise or at or after sunset.</summary>
    public static bool IsNight(double localHour) => localHour < SunriseHour || localHour >= SunsetHour;

    /// <summary>
    /// Half-open range: 7.0 counts as work time, 19.0 does not.
    /// </summary>
    public static bool IsWorkHour(double localHour) => localHour >= WorkStartHour && localHour < WorkEndHour;
    public static double Wrap(double hour)
    {
        // C# % keeps the sign of the dividend, so -1 stays -1 and is shifted to 23; 25 becomes 1.
        hour %= 24;
        return hour < 0 ? hour + 24 : hour;
    }
}

/// <summary>
/// Owner, region and authority epoch under which a simulation event is scheduled.
/// </summary>
public sealed class SimulationEventContext
{
    /// <summary>Actor or subsystem identity that owns this scheduled event.</summary>
    public string OwnerId { get; }

    /// <summary>Authority-local region key used for queue scoping.</summary>
    public string RegionId { get; }

    /// <summary>Authority epoch supplied by the caller.</summary>
    public long AuthorityEpoch { get; }

    public SimulationEventContext(string ownerId, string regionId, long authorityEpoch)
    {
        if (string.IsNullOrWhiteSpace(ownerId)) throw new ArgumentException("Owner is required.", nameof(ownerId));
        if (string.IsNullOrWhiteSpace(regionId)) throw new ArgumentException("Region is required.", nameof(regionId));
        // An epoch of 0 is accepted; only negative values are rejected.
        if (authorityEpoch < 0) throw new ArgumentOutOfRangeException(nameof(authorityEpoch));
        OwnerId = ownerId;
        RegionId = regionId;
        AuthorityEpoch = authorityEpoch;
    }
}

public sealed class ScheduledSimulationEvent
{
    /// <summary>
    /// Assigned after construction; it stays null until then.
    /// </summary>
    internal SimulationEventSnapshot CheckpointEntry = null!;

    public string Id { get; }
    public double DueTimeHours { get; }
    public int Priority { get; }
    public long Revision { get; }
    public SimulationEventContext Context { get; }
    internal int HeapIndex = -1;

    internal ScheduledSimulationEvent(string id, double dueTimeHours, int priority, long revision,
        SimulationEventContext context)
    {
        Id = id; DueTimeHours = dueTimeHours; Priority = priority; Revision = revision; Context = context;
    }
}

public sealed class SimulationEventSnapshot
{
    public string Id { get; set; } = "";
    public double DueTimeHours { get; set; }
    public int Priority { get; set; }
    public long Revision { get; set; }
    public string OwnerId { get; set; } = "";
    public string RegionId { get; set; } = "";
    public long AuthorityEpoch { get; set; }
    public long ActionRevision { get; set; }

    public SimulationEventSnapshot Clone() => new()
    {
        Id = Id,
        DueTimeHours = DueTimeHours,
        Priority = Priority,
        Revision = Revision,
        OwnerId = OwnerId,
        RegionId = RegionId,
        AuthorityEpoch = AuthorityEpoch,
        ActionRevision = ActionRevision
    };
}

public sealed class SimulationEventQueueSnapshot
{
    public int SchemaVersion { get; set; } = 1;
    public long LastRevision { get; set; }
    public double SimulationTimeHours { get; set; }
    public List<SimulationEventSnapshot> Events { get; set; } = [];

    /// <summary>
    /// Deep-copies the event list; a null list stays null and null entries stay null.
    /// </summary>
    public SimulationEventQueueSnapshot Clone() => new()
    {
        SchemaVersion = SchemaVersion,
        LastRevision = LastRevision,
        SimulationTimeHours = SimulationTimeHours,
        Events = Events is null ? null! : [.. Events.Select(x => x?.Clone()!)]
    };
}
