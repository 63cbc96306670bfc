/*
 * Keeps future simulation events in a binary min-heap ordered by due time, then higher priority,
 * then ordinal ID, alongside a dictionary from ID to entry. Each entry stores its HeapIndex, so
 * removal and replacement can reposition it in place. Every scheduled or replaced event takes a
 * fresh revision from a rising watermark, and TryReplace and TryCancel act only when the caller's
 * expected revision still matches. DrainUntil moves the clock forward and hands due events to a
 * callback in heap order. Snapshot and Restore copy events, watermark and clock out and back in
 * after validation.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace forever.Goap.Agents
{
    public sealed class SimulationEventQueueMetrics
    {
        public int PendingCount { get; }
        public double? NextDueTimeHours { get; }
        public bool HasDueBacklog { get; }
        public double OldestDueLatenessHours { get; }

        /// <summary>
        /// Backlog means the earliest event is due at or before now. For example, now 10 and next
        /// due 7.5 give a lateness of 2.5. An empty queue reports no backlog and a lateness of 0.
        /// </summary>
        internal SimulationEventQueueMetrics(int count, double? nextDue, double now)
        {
            PendingCount = count;
            NextDueTimeHours = nextDue;
            HasDueBacklog = nextDue.HasValue && nextDue.Value <= now;
            OldestDueLatenessHours = HasDueBacklog ? now - nextDue.Value : 0;
        }
    }

    /// <summary>A strict non-thread-safe future-event queue with stable replacement and snapshots.</summary>
    public sealed class SimulationEventQueue
    {
        /// <summary>
        /// Starts with 16 slots and grows in Add, never past the larger of Capacity and 16. Only
        /// the first _count slots hold entries.
        /// </summary>
        private ScheduledSimulationEvent[] _heap = new ScheduledSimulationEvent[16];
        /// <summary>
        /// Holds exactly the queued entries. Whenever an entry leaves this map, its HeapIndex is
        /// also set to -1.
        /// </summary>
        private readonly Dictionary<string, ScheduledSimulationEvent> _byId = new Dictionary<string, ScheduledSimulationEvent>(StringComparer.Ordinal);
        private int _count;
        /// <summary>
        /// Highest revision issued or reserved. NextRevision pre-increments it, so a fresh queue's
        /// first event gets revision 1.
        /// </summary>
        private long _lastRevision;
        private double _simulationTimeHours;
        /// <summary>
        /// Set while DrainUntil runs, so a dispatch callback cannot start a nested drain.
        /// </summary>
        private bool _draining;
        private const string InvalidTimeError = "Simulation time must be finite and non-negative.";

        public int Capacity { get; }
        public int Count => _count;
        public double SimulationTimeHours => _simulationTimeHours;
        public long LastRevision => _lastRevision;

        public SimulationEventQueue(int capacity)
        {
            if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity));
            Capacity = capacity;
        }

        public ScheduledSimulationEvent Schedule(string id, double dueTimeHours, int priority, SimulationEventContext context)
        {
            ValidateEvent(id, dueTimeHours, context);
            // An ID already in the queue cannot be scheduled again; the caller must hold its
            // current revision and use TryReplace.
            if (_byId.ContainsKey(id)) throw new ArgumentException("ID is already scheduled; use revision-checked replacement.", nameof(id));
            if (Count == Capacity) throw new InvalidOperationException("Event queue capacity reached.");
            // The revision is taken only after all checks pass, so a rejected call leaves the
            // watermark unchanged.
            var entry = new ScheduledSimulationEvent(id, dueTimeHours, priority, NextRevision(), context);
            Add(entry);
            return entry;
        }

        public bool TryReplace(string id, long expectedRevision, double dueTimeHours, int priority,
                               SimulationEventContext context, out ScheduledSimulationEvent replacement)
        {
            ValidateEvent(id, dueTimeHours, context);
            replacement = null;
            // A missing ID or a stale revision returns false without consuming a revision.
            // Arguments are validated first, so invalid ones throw rather than return false.
            if (!_byId.TryGetValue(id, out var current) || current.Revision != expectedRevision) return false;
            replacement = new ScheduledSimulationEvent(id, dueTimeHours, priority, NextRevision(), context);
            int index = current.HeapIndex;
            // Marking the old object as unqueued lets a drain that is dispatching it see that it
            // was replaced, so the drain leaves the replacement in place.
            current.HeapIndex = -1;
            _byId[id] = replacement;
            replacement.HeapIndex = index;
            _heap[index] = replacement;
            // The new due time or priority can move the entry either up or down from the old slot.
            Reposition(index);
            return true;
        }

        public bool TryCancel(string id, long expectedRevision)
        {
            ValidateId(id);
            if (!_byId.TryGetValue(id, out var current) || current.Revision != expectedRevision) return false;
            Remove(current);
            return true;
        }

        public bool TryGet(string id, out ScheduledSimulationEvent entry)
        {
            ValidateId(id);
            return _byId.TryGetValue(id, out entry);
        }
        public int Drain(double simulationTimeHours, int maxEvents, Action<ScheduledSimulationEvent> dispatch)
        {
            if (dispatch == null) throw new ArgumentNullException(nameof(dispatch));
            // Every dispatch is treated as asking to continue, so only maxEvents and due time end
            // this drain.
            return DrainUntil(simulationTimeHours, maxEvents, entry => { dispatch(entry); return true; });
        }

        /// <summary>Dispatches due events in order, stopping after an event whose dispatch returns false.
        /// Because an action may replace or cancel its own event, its heap entry is removed only when it
        /// is still queued.</summary>
        public int DrainUntil(double simulationTimeHours, int maxEvents, Func<ScheduledSimulationEvent, bool> dispatch)
        {
            ValidateTime(simulationTimeHours, nameof(simulationTimeHours));
            if (simulationTimeHours < _simulationTimeHours)
                throw new ArgumentOutOfRangeException(nameof(simulationTimeHours), "Simulation time cannot move backwards.");
            if (maxEvents <= 0) throw new ArgumentOutOfRangeException(nameof(maxEvents));
            if (dispatch == null) throw new ArgumentNullException(nameof(dispatch));
            if (_draining) throw new InvalidOperationException("Recursive drain is not supported.");

            // The clock advances before any callback runs, so metrics or snapshots taken during
            // dispatch already see the new time.
            _simulationTimeHours = simulationTimeHours;
            _draining = true;
            int count = 0;
            try
            {
                while (count < maxEvents && _count > 0)
                {
                    var entry = _heap[0];
                    // The heap root is the earliest event under Compare, so if it is not yet due,
                    // no event is.
                    if (entry.DueTimeHours > simulationTimeHours) break;
                    bool continueDraining = dispatch(entry);
                    // If the callback throws, this line is skipped and the event stays queued; the
                    // finally block still clears the draining flag.
                    if (entry.HeapIndex >= 0) Remove(entry);
                    // The event whose callback returned false is counted. Events a callback
                    // schedules at or before the drain time can be dispatched in the same call
                    // while the limit allows.
                    count++;
                    if (!continueDraining) break;
                }
            }
            finally { _draining = false; }
            return count;
        }

        /// <summary>
        /// Raises the watermark without issuing a revision. For example, last revision 5 and a
        /// reservation through 9 make the next Schedule use 10. Lower values leave the watermark
        /// unchanged.
        /// </summary>
        public void ReserveRevisionsThrough(long revision)
        {
            if (revision < 0) throw new ArgumentOutOfRangeException(nameof(revision));
            if (revision > _lastRevision) _lastRevision = revision;
        }

        public SimulationEventQueueMetrics GetMetrics()
        {
            return new SimulationEventQueueMetrics(Count, _count == 0 ? (double?)null : _heap[0].DueTimeHours, _simulationTimeHours);
        }

        public SimulationEventQueueSnapshot Snapshot()
        {
            return Snapshot(false);
        }

        /// <summary>Produces a snapshot whose queue allocation is independent of its copied event metadata.
        /// Event objects may be shared because all snapshot data is immutable once captured.</summary>
        internal SimulationEventQueueSnapshot Snapshot(bool shareCheckpointEntries, int minimumCapacity = 0)
        {
            var snapshot = new SimulationEventQueueSnapshot
            {
                LastRevision = _lastRevision,
                SimulationTimeHours = _simulationTimeHours,
                // A prepared snapshot can reserve the world's queue capacity so the later atomic save
                // does not allocate while holding the save-blocking section.
                Events = new List<SimulationEventSnapshot>(Math.Max(_count, minimumCapacity))
            };
            var entries = _heap;
            // Sharing mode walks the heap array in its raw heap order; otherwise a sorted copy
            // yields events in Compare order.
            if (!shareCheckpointEntries)
            {
                entries = new ScheduledSimulationEvent[_count];
                Array.Copy(_heap, entries, _count);
                Array.Sort(entries, Compare);
            }
            for (int index = 0; index < _count; index++)
            {
                var x = entries[index];
                SimulationEventSnapshot item;
                // In sharing mode, an entry that already carries a checkpoint item reuses it. A
                // newly built item is cached on the entry for the next shared snapshot.
                if (!shareCheckpointEntries || x.CheckpointEntry == null)
                {
                    item = new SimulationEventSnapshot
                    {
                        Id = x.Id,
                        DueTimeHours = x.DueTimeHours,
                        Priority = x.Priority,
                        Revision = x.Revision,
                        OwnerId = x.Context.OwnerId,
                        RegionId = x.Context.RegionId,
                        AuthorityEpoch = x.Context.AuthorityEpoch
                    };
                }
                else
                    item = x.CheckpointEntry;
                if (shareCheckpointEntries)
                    x.CheckpointEntry = item;
                snapshot.Events.Add(item);
            }
            return snapshot;
        }

        public static SimulationEventQueue Restore(SimulationEventQueueSnapshot snapshot, int capacity)
        {
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
            if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity));
            string error = Validate(snapshot, capacity);
            // The time error is recognised by its message so it surfaces as
            // ArgumentOutOfRangeException; every other validation failure becomes
            // ArgumentException.
            if (error == InvalidTimeError) throw new ArgumentOutOfRangeException(nameof(snapshot), error);
            if (error != null) throw new ArgumentException(error, nameof(snapshot));
            var queue = new SimulationEventQueue(capacity);
            // Events keep their saved revisions. Add rebuilds the heap order whatever order the
            // list had.
            foreach (var item in snapshot.Events)
                queue.Add(new ScheduledSimulationEvent(item.Id, item.DueTimeHours, item.Priority, item.Revision,
                    new SimulationEventContext(item.OwnerId, item.RegionId, item.AuthorityEpoch)));
            // Set after the events are added. Validation guarantees that every event revision is
            // at most this watermark, so later revisions cannot collide with restored ones.
            queue._lastRevision = snapshot.LastRevision;
            queue._simulationTimeHours = snapshot.SimulationTimeHours;
            return queue;
        }

        public static bool TryValidate(SimulationEventQueueSnapshot snapshot, int maxEvents, out string error)
        {
            // The event limit serves as the capacity check, so a snapshot holding more events than
            // maxEvents fails.
            error = snapshot == null ? "Missing event queue snapshot." : maxEvents <= 0 ? "Invalid event limit."
                : Validate(snapshot, maxEvents);
            return error == null;
        }

        /// <summary>
        /// Returns the message for the first failed check, or null when the snapshot passes. The
        /// revision and ID sets catch duplicates across events.
        /// </summary>
        private static string Validate(SimulationEventQueueSnapshot snapshot, int capacity)
        {
            if (snapshot.SchemaVersion != 1) return "Unsupported event queue schema.";
            if (!IsValidTime(snapshot.SimulationTimeHours)) return InvalidTimeError;
            if (snapshot.LastRevision < 0) return "Invalid revision watermark.";
            if (snapshot.Events == null || snapshot.Events.Count > capacity) return "Invalid event list or queue capacity exceeded.";
            var revisions = new HashSet<long>();
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in snapshot.Events)
            {
                if (item == null) return "Null event.";
                if (string.IsNullOrWhiteSpace(item.Id)) return "Stable event ID is required.";
                if (!IsValidTime(item.DueTimeHours)) return InvalidTimeError;
                if (string.IsNullOrWhiteSpace(item.OwnerId) || string.IsNullOrWhiteSpace(item.RegionId) || item.AuthorityEpoch < 0)
                    return "Invalid event context.";
                if (item.Revision <= 0 || item.Revision > snapshot.LastRevision || !revisions.Add(item.Revision))
                    return "Invalid or duplicate event revision.";
                if (item.ActionRevision < 0) return "Invalid action revision.";
                if (!ids.Add(item.Id)) return "Duplicate event ID.";
            }
            return null;
        }

        private static bool IsValidTime(double time) { return !double.IsNaN(time) && !double.IsInfinity(time) && time >= 0; }
        /// <summary>
        /// For two events due at 5.0 with priorities 3 and 1, the priority-3 event comes first;
        /// with equal priority, ID "a" precedes "b". The ID tiebreak gives distinct queued events a
        /// strict order, so drains and sorted snapshots are deterministic.
        /// </summary>
        private static int Compare(ScheduledSimulationEvent x, ScheduledSimulationEvent y)
        {
            if (ReferenceEquals(x, y)) return 0;
            int cmp = x.DueTimeHours.CompareTo(y.DueTimeHours);
            if (cmp != 0) return cmp;
            cmp = y.Priority.CompareTo(x.Priority); // larger priority first
            return cmp != 0 ? cmp : string.CompareOrdinal(x.Id, y.Id);
        }

        private long NextRevision()
        {
            // Throws instead of letting the counter wrap to a negative revision.
            if (_lastRevision == long.MaxValue) throw new InvalidOperationException("Event revision space exhausted.");
            return ++_lastRevision;
        }
        private void Add(ScheduledSimulationEvent entry)
        {
            // Dictionary.Add throws on a duplicate ID before the heap is touched.
            _byId.Add(entry.Id, entry);
            // With Capacity 40 the array grows from 16 to 32 to 40. Schedule's capacity check and
            // Restore's validation keep the count within that size.
            if (_count == _heap.Length) Array.Resize(ref _heap, Math.Min(Math.Max(16, _heap.Length * 2), Math.Max(Capacity, 16)));
            entry.HeapIndex = _count;
            _heap[_count++] = entry;
            SiftUp(entry.HeapIndex);
        }
        private void Remove(ScheduledSimulationEvent entry)
        {
            _byId.Remove(entry.Id);
            int index = entry.HeapIndex;
            entry.HeapIndex = -1;
            int last = --_count;
            // The last entry fills the hole and is repositioned. Clearing the vacated slot drops
            // the heap's reference to the moved entry.
            if (index != last)
            {
                var moved = _heap[last];
                _heap[index] = moved;
                moved.HeapIndex = index;
                _heap[last] = null;
                Reposition(index);
            }
            else _heap[last] = null;
        }
        private void Reposition(int index)
        {
            // A moved entry may be smaller than its new parent or larger than a child, never both,
            // so one direction is enough.
            if (index > 0 && Compare(_heap[index], _heap[(index - 1) >> 1]) < 0) SiftUp(index);
            else SiftDown(index);
        }
        /// <summary>
        /// Moves the item up by shifting larger parents down, writes the item once at its final
        /// slot, and updates HeapIndex for every entry moved.
        /// </summary>
        private void SiftUp(int index)
        {
            var item = _heap[index];
            while (index > 0)
            {
                int parentIndex = (index - 1) >> 1;
                var parent = _heap[parentIndex];
                if (Compare(item, parent) >= 0) break;
                _heap[index] = parent; parent.HeapIndex = index; index = parentIndex;
            }
            _heap[index] = item; item.HeapIndex = index;
        }
        private void SiftDown(int index)
        {
            var item = _heap[index];
            while (true)
            {
                int child = index * 2 + 1;
                if (child >= _count) break;
                // Follows the smaller child so the parent stays no larger than both children.
                if (child + 1 < _count && Compare(_heap[child + 1], _heap[child]) < 0) child++;
                var childEntry = _heap[child];
                if (Compare(childEntry, item) >= 0) break;
                _heap[index] = childEntry; childEntry.HeapIndex = index; index = child;
            }
            _heap[index] = item; item.HeapIndex = index;
        }
        private static void ValidateEvent(string id, double dueTimeHours, SimulationEventContext context)
        {
            ValidateId(id);
            ValidateTime(dueTimeHours, nameof(dueTimeHours));
            if (context == null) throw new ArgumentNullException(nameof(context));
        }
        private static void ValidateId(string id) { if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("Stable event ID is required.", nameof(id)); }
        private static void ValidateTime(double time, string parameter)
        {
            if (double.IsNaN(time) || double.IsInfinity(time) || time < 0) throw new ArgumentOutOfRangeException(parameter, InvalidTimeError);
        }
    }
}
