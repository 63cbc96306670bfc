/*
 * Holds commands whose dependencies are not yet final in a bounded queue, up to Capacity. Each
 * parked command gets a deadline of the monotonic time plus Timeout. Dependency state comes from
 * receipts returned by lookup. Release has to be called repeatedly, because the gate does nothing
 * on its own. Each call moves ready commands out, turns failed or overdue ones into
 * DependencyFailed receipts and keeps the rest in their original order. RemoveWhere and CopyParked
 * read or prune that same queue in order.
 */
using System;
using System.Collections.Generic;

namespace forever.LiveState
{
    /// <summary>Monotonic bounded dependency parking and per-command deadlines.</summary>
    public sealed class DependencyGate
    {
        /// <summary>
        /// A null receipt means the dependency has no result yet and is treated as pending.
        /// </summary>
        private readonly Func<CommandId, Receipt> lookup;
        private readonly ITechnicalClock clock;
        private readonly List<Waiting> waiting = new();

        public DependencyGate(Func<CommandId, Receipt> lookup, ITechnicalClock clock, int capacity, TimeSpan timeout)
        {
            this.lookup=lookup ?? throw new ArgumentNullException(nameof(lookup));
            this.clock=clock ?? throw new ArgumentNullException(nameof(clock));
            if (capacity<=0) throw new ArgumentOutOfRangeException(nameof(capacity)); if (timeout<=TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(timeout));
            Capacity=capacity; Timeout=timeout;
        }

        public int Capacity { get; }
        public TimeSpan Timeout { get; }
        public int Count => waiting.Count;

        public List<CommandEnvelope> RemoveWhere(Func<CommandEnvelope,bool> predicate)
        {
            var removed=new List<CommandEnvelope>();
            // Walks backwards so RemoveAt does not shift entries not yet visited. Reverse then
            // restores queue order.
            for (int i=waiting.Count-1;i>=0;i--) if (predicate(waiting[i].Command)) { removed.Add(waiting[i].Command); waiting.RemoveAt(i); }
            removed.Reverse();
            return removed;
        }

        public DependencyState Evaluate(CommandEnvelope command, out string reasonKey)
        {
            // A command with no dependencies evaluates as Ready.
            reasonKey=string.Empty; var result=DependencyState.Ready;
            foreach (var dependency in command.Dependencies)
            {
                var receipt=lookup(dependency);
                // A pending dependency does not end the loop, so a later dependency with a
                // non-Executed final receipt still makes the result Failed. The first such receipt
                // supplies the reason.
                if (receipt==null || !receipt.IsFinal) result=DependencyState.Pending;
                else if (receipt.Outcome!=CommandOutcome.Executed) { reasonKey=FailureReason(receipt.Outcome); return DependencyState.Failed; }
            }
            return result;
        }

        private static string FailureReason(CommandOutcome outcome)=>outcome switch
        {
            CommandOutcome.Rejected=>"dependency_rejected",
            CommandOutcome.Conflict=>"dependency_conflict",
            CommandOutcome.StaleEpoch=>"dependency_stale_epoch",
            CommandOutcome.DependencyFailed=>"dependency_failed",
            _=>"dependency_not_executed"
        };

        /// <summary>Copies the parked commands into target in queue order.</summary>
        public void CopyParked(List<CommandEnvelope> target)
        {
            if (target==null) throw new ArgumentNullException(nameof(target));
            foreach (var item in waiting) target.Add(item.Command);
        }

        public bool TryPark(CommandEnvelope command)
        {
            if (command==null) throw new ArgumentNullException(nameof(command));
            // When full, nothing is parked and false is returned, leaving the command with the
            // caller.
            if (waiting.Count>=Capacity) return false;
            // The deadline uses the monotonic clock, so wall-clock changes do not move it. For
            // example, parking at 10s with a 5s Timeout gives a deadline of 15s.
            waiting.Add(new Waiting(command, clock.Monotonic+Timeout));
            return true;
        }

        public void Release(List<CommandEnvelope> ready, List<Receipt> failed)
        {
            if (ready==null) throw new ArgumentNullException(nameof(ready)); if (failed==null) throw new ArgumentNullException(nameof(failed));
            // Entries that stay are copied down to index write, compacting the list in place in
            // one pass.
            var now=clock.Monotonic; int write=0;
            for (int i=0;i<waiting.Count;i++)
            {
                var item=waiting[i]; var state=Evaluate(item.Command,out var reason);
                // The timeout applies only to commands still pending. A command whose dependencies
                // all executed is released even past its deadline. Continuing the example, a
                // Release at exactly 15s fails a still-pending command with dependency_timeout.
                if (state==DependencyState.Pending && now>=item.Deadline) { state=DependencyState.Failed; reason="dependency_timeout"; }
                if (state==DependencyState.Ready) ready.Add(item.Command);
                else if (state==DependencyState.Failed) failed.Add(Receipt.For(item.Command.CommandId,CommandOutcome.DependencyFailed,reason));
                else waiting[write++]=item;
            }
            // Drops the tail left over after compaction. Only the kept, still-pending entries
            // remain.
            waiting.RemoveRange(write, waiting.Count-write);
        }

        private readonly struct Waiting
        {
            public Waiting(CommandEnvelope command, TimeSpan deadline){Command=command;Deadline=deadline;}
            public CommandEnvelope Command { get; }
            public TimeSpan Deadline { get; }
        }
    }
}
