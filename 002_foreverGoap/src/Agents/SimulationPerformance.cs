/*
 * Times nested simulation stages on each thread and adds their elapsed time and allocated bytes
 * into one shared total per stage. Measure pushes a frame on the calling thread's stack and
 * returns a Measurement whose Dispose calls End. End pops that frame, charges its cost to the
 * enclosing frame as child cost, and adds its figures to the totals under a lock. Measurements
 * must be disposed on the thread that opened them, in reverse opening order. Snapshot returns
 * copies of the totals, with -1 for bytes when the allocation counter did not move.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace forever.Goap.Agents
{
    /// <summary>
    /// Running totals for one stage. Inclusive figures include the time and bytes of nested stages;
    /// exclusive figures subtract what the nested measurements recorded. For example, a 10 ms stage
    /// holding a 4 ms nested stage adds 10 inclusive and 6 exclusive.
    /// </summary>
    public sealed class SimulationStageMeasurement
    {
        public SimulationStage Stage { get; set; }
        public long Calls { get; set; }
        public double InclusiveMilliseconds { get; set; }
        public double ExclusiveMilliseconds { get; set; }
        public long InclusiveAllocatedBytes { get; set; }
        public long ExclusiveAllocatedBytes { get; set; }
    }

    /// <summary>Low-allocation, thread-safe stage counters.</summary>
    public sealed class SimulationPerformance
    {
        /// <summary>
        /// One entry per stage, indexed by the stage's numeric value. It is shared by all threads
        /// and changed only under gate.
        /// </summary>
        private readonly SimulationStageMeasurement[] totals;
        public bool AllocationCountersAvailable { get; }

        public SimulationPerformance()
        {
            // Allocates a 1 KB probe and checks whether the per-thread allocation counter rose. If
            // it did not, byte figures are meaningless and Snapshot reports them as -1.
            long before = GC.GetAllocatedBytesForCurrentThread(); byte[] probe = new byte[1024];
            AllocationCountersAvailable = GC.GetAllocatedBytesForCurrentThread() > before; GC.KeepAlive(probe);
            int stages = Enum.GetValues(typeof(SimulationStage)).Length;
            totals = new SimulationStageMeasurement[stages];
            for (int stage = 0; stage < stages; stage++) totals[stage] = new SimulationStageMeasurement { Stage = (SimulationStage)stage };
        }
        private struct Frame
        {
            public SimulationStage Stage;
            public long Started, Allocated, ChildTicks, ChildBytes;
        }
        /// <summary>
        /// Each thread keeps its own stack of open frames, so Measure and the stack work in End
        /// need no lock.
        /// </summary>
        private readonly ThreadLocal<List<Frame>> frames = new ThreadLocal<List<Frame>>(() => new List<Frame>(16));
        private readonly object gate = new object();

        public Measurement Measure(SimulationStage stage)
        {
            // The unsigned cast turns negative values into large ones, so one comparison rejects
            // both values below zero and values past the last stage.
            if ((uint)(int)stage >= (uint)totals.Length) throw new ArgumentOutOfRangeException(nameof(stage));
            var stack = frames.Value;
            stack.Add(new Frame { Stage = stage, Allocated = GC.GetAllocatedBytesForCurrentThread(), Started = Stopwatch.GetTimestamp() });
            // Depth is the stack size after the push, so the first open measurement on a thread
            // has depth 1. End uses it to check that this is the innermost frame.
            return new Measurement(this, stack.Count, Thread.CurrentThread.ManagedThreadId);
        }

        public IReadOnlyList<SimulationStageMeasurement> Snapshot()
        {
            lock (gate)
            {
                var snapshot = new List<SimulationStageMeasurement>(totals.Length);
                foreach (var source in totals)
                    snapshot.Add(new SimulationStageMeasurement
                    {
                        Stage = source.Stage, Calls = source.Calls,
                        InclusiveMilliseconds = source.InclusiveMilliseconds, ExclusiveMilliseconds = source.ExclusiveMilliseconds,
                        InclusiveAllocatedBytes = AllocationCountersAvailable ? source.InclusiveAllocatedBytes : -1,
                        ExclusiveAllocatedBytes = AllocationCountersAvailable ? source.ExclusiveAllocatedBytes : -1
                    });
                return snapshot;
            }
        }

        private void End(int depth, int threadId)
        {
            if (threadId != Thread.CurrentThread.ManagedThreadId) throw new InvalidOperationException("A simulation measurement cannot cross threads.");
            var stack = frames.Value;
            // Closing an outer measurement before an inner one throws here and leaves the stack
            // untouched.
            if (stack.Count != depth) throw new InvalidOperationException("Simulation measurements must close in nesting order.");
            var completed = stack[depth - 1];
            long elapsedTicks = Stopwatch.GetTimestamp() - completed.Started;
            long allocatedBytes = GC.GetAllocatedBytesForCurrentThread() - completed.Allocated;
            stack.RemoveAt(depth - 1);
            if (stack.Count > 0)
            {
                var parent = stack[stack.Count - 1];
                // Frame is a struct, so the indexer returns a copy; the write-back on the next
                // line is what actually stores the child cost.
                parent.ChildTicks += elapsedTicks; parent.ChildBytes += allocatedBytes;
                stack[stack.Count - 1] = parent;
            }
            lock (gate)
            {
                var total = totals[(int)completed.Stage];
                total.Calls++;
                total.InclusiveMilliseconds += elapsedTicks * 1000.0 / Stopwatch.Frequency;
                total.ExclusiveMilliseconds += (elapsedTicks - completed.ChildTicks) * 1000.0 / Stopwatch.Frequency;
                total.InclusiveAllocatedBytes += allocatedBytes;
                total.ExclusiveAllocatedBytes += allocatedBytes - completed.ChildBytes;
            }
        }

        public readonly struct Measurement : IDisposable
        {
            private readonly SimulationPerformance owner;
            private readonly int depth;
            private readonly int threadId;
            internal Measurement(SimulationPerformance owner, int depth, int threadId) { this.owner = owner; this.depth = depth; this.threadId = threadId; }
            /// <summary>
            /// A default Measurement has no owner, so disposing it does nothing.
            /// </summary>
            public void Dispose() { owner?.End(depth, threadId); }
        }
    }
}
