using System.Diagnostics;
using System.Threading;
using forever.Goap.Planning;

namespace forever.Goap.Agents
{
    /// <summary>Planner counters read by the load runner (Architecture §14: plan
    /// requests, expanded nodes, planner latency, intents per second).</summary>
    public sealed class BrainMetrics
    {
        /// <summary>
        /// Every counter changes only through Interlocked, so threads can record at the same time.
        /// Each read is atomic, but the reads together are not one consistent snapshot.
        /// </summary>
        private long plans;
        private long planTicks;
        private long expanded;
        private long intents;
        private long failures;
        private long decisions;
        private long heldUnprocessed;
        private long probed;
        private long cooled;
        /// <summary>
        /// Per Decide call on the calling thread: decisions that reached the planner, and decisions
        /// held by a command in flight.
        /// </summary>
        [System.ThreadStatic] private static int callPlans, callHeld;

        public void Plan(PlanResult result, long ticks)
        {
            Interlocked.Increment(ref plans);
            Interlocked.Add(ref planTicks, ticks);
            Interlocked.Add(ref expanded, result.ExpandedNodes);
            callPlans++;
            // Only NoPlan and NoEvidence count as failures. Any other status is recorded as a plan
            // without a failure.
            if (result.Status == PlanStatus.NoPlan || result.Status == PlanStatus.NoEvidence) Interlocked.Increment(ref failures);
        }

        /// <summary>A directive evaluation counts as one "plan" for the load runner's
        /// per-minute comparison (spec §36.10) while also exposing the directive count.</summary>
        public void Evaluate(int directives, long ticks)
        {
            Interlocked.Increment(ref plans);
            Interlocked.Add(ref planTicks, ticks);
            // Directive counts go into the same total as planner nodes, so ExpandedNodes mixes
            // both.
            Interlocked.Add(ref expanded, directives);
            callPlans++;
        }

        internal void BeginCall() { callPlans = 0; callHeld = 0; }
        internal void Held() => callHeld++;

        /// <summary>A call in which nothing reached the planner only probed commands in flight, or
        /// was settled by cooldowns and blocked options.</summary>
        internal void EndCall()
        {
            if (callPlans > 0) return;
            if (callHeld > 0) Interlocked.Increment(ref probed);
            else Interlocked.Increment(ref cooled);
        }

        public void Intent() => Interlocked.Increment(ref intents);
        public void Decision() => Interlocked.Increment(ref decisions);
        public void HeldUnprocessed() => Interlocked.Increment(ref heldUnprocessed);
        public long Plans => Interlocked.Read(ref plans);
        public long Intents => Interlocked.Read(ref intents);
        public long Failures => Interlocked.Read(ref failures);
        public long Decisions => Interlocked.Read(ref decisions);
        public long HeldUnprocessedIntents => Interlocked.Read(ref heldUnprocessed);
        public long ProbedCalls => Interlocked.Read(ref probed);
        public long CooledCalls => Interlocked.Read(ref cooled);
        public long ExpandedNodes => Interlocked.Read(ref expanded);
        /// <summary>
        /// Ticks are Stopwatch ticks. For example, 20,000,000 ticks at a 10 MHz frequency is 2,000
        /// ms.
        /// </summary>
        public double PlanMilliseconds => Interlocked.Read(ref planTicks) * 1000.0 / Stopwatch.Frequency;
    }
}
