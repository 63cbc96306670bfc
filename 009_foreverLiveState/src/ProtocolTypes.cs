/*
 * Byte-sized enums label protocol frames, durability levels, admission results, command outcomes
 * and dependency states. A clock interface supplies both monotonic elapsed time and UTC wall time.
 */
using System;

namespace forever.LiveState
{
    /// <summary>
    /// No member here is zero, so a default value matches none of them.
    /// </summary>
    public enum FrameKind : byte { Command = 1, Event = 2, Receipt = 3 }
    public enum Durability : byte { None = 0, LocalJournal = 1, Mirror = 2, Checkpoint = 3 }
    public enum AdmissionKind : byte { New = 1, Duplicate = 2, SequenceGap = 3, SequenceStale = 4, IdConflict = 5 }
    public enum CommandOutcome : byte { Accepted = 1, Executed = 2, Rejected = 3, Conflict = 4, StaleEpoch = 5, Duplicate = 6, DependencyFailed = 7, Pending = 8, Unknown = 9 }
    public enum DependencyState : byte { Ready = 1, Pending = 2, Failed = 3 }

    public interface ITechnicalClock
    {
        TimeSpan Monotonic { get; }
        DateTime UtcNow { get; }
    }
}
