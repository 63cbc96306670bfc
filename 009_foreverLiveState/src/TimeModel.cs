using System;
using System.Diagnostics;

namespace forever.LiveState
{
    /// <summary>World simulation time; immutable value independent of wall and monotonic time.</summary>
    public readonly struct WorldTime : IEquatable<WorldTime>, IComparable<WorldTime>
    {
        public readonly double Hours;
        public WorldTime(double hours)
        {
            // Rejecting NaN keeps Equals, GetHashCode and CompareTo consistent; negative hours are
            // not allowed.
            if (double.IsNaN(hours) || double.IsInfinity(hours) || hours < 0d) throw new ArgumentOutOfRangeException(nameof(hours));
            Hours = hours;
        }
        public bool Equals(WorldTime other)=>Hours.Equals(other.Hours);
        public override bool Equals(object obj)=>obj is WorldTime other&&Equals(other);
        public override int GetHashCode()=>Hours.GetHashCode();
        public int CompareTo(WorldTime other)=>Hours.CompareTo(other.Hours);
    }

    /// <summary>Real process clock backed by a stopwatch and the system UTC time.</summary>
    public sealed class SystemTechnicalClock : ITechnicalClock
    {
        /// <summary>
        /// A single shared stopwatch keeps all Monotonic readings comparable across callers.
        /// </summary>
        public static readonly SystemTechnicalClock Instance=new();
        private readonly Stopwatch stopwatch=Stopwatch.StartNew();
        private SystemTechnicalClock(){}
        public TimeSpan Monotonic=>stopwatch.Elapsed;
        public DateTime UtcNow=>DateTime.UtcNow;
    }

    /// <summary>Deterministic manually advanced clock for tests.</summary>
    public sealed class ManualTechnicalClock : ITechnicalClock
    {
        private TimeSpan monotonic;
        private DateTime utc;
        /// <summary>
        /// SpecifyKind relabels the value as UTC without converting, so a local time keeps its
        /// clock digits.
        /// </summary>
        public ManualTechnicalClock(DateTime utcStart){utc=DateTime.SpecifyKind(utcStart, DateTimeKind.Utc);}
        public TimeSpan Monotonic=>monotonic;
        public DateTime UtcNow=>utc;
        /// <summary>
        /// A negative delta is rejected, so Monotonic never decreases. Both clocks move together.
        /// </summary>
        public void Advance(TimeSpan delta){ if (delta<TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(delta)); monotonic+=delta; utc+=delta; }
        /// <summary>Changes only coarse wall-clock windows; monotonic deadline order remains unchanged.</summary>
        public void SetWallClock(DateTime newUtc)=>utc=DateTime.SpecifyKind(newUtc, DateTimeKind.Utc);
    }
}
