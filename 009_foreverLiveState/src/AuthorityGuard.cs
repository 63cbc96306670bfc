/*
 * Decides whether a command may write to one shard, using the shard, the current authority epoch
 * and a writable flag. Check admits a command only when the guard is unfenced, the shard matches
 * or is left empty, the epoch matches exactly and any expected revision matches. Otherwise it
 * returns a final receipt. Advance moves to a strictly newer epoch and reopens writes. Fence
 * closes them until the next successful Advance.
 */
using System;

namespace forever.LiveState
{
    /// <summary>Write and epoch fence for one shard.</summary>
    public sealed class AuthorityGuard
    {
        public AuthorityGuard(ShardId shard, AuthorityEpoch epoch)
        {
            if (shard.IsEmpty) throw new ArgumentException("shard_missing", nameof(shard));
            if (!epoch.IsValid) throw new ArgumentException("epoch_invalid", nameof(epoch));
            Shard = shard;
            Epoch = epoch;
        }

        public ShardId Shard { get; }
        public AuthorityEpoch Epoch { get; private set; }
        /// <summary>
        /// Starts writable. Only Fence clears it and only a successful Advance sets it again.
        /// </summary>
        public bool IsWritable { get; private set; } = true;

        /// <summary>Accepts only a strictly newer epoch; returns false for retry or regression traffic.</summary>
        public bool Advance(AuthorityEpoch granted)
        {
            // An equal epoch returns false and leaves a fenced guard fenced.
            if (granted <= Epoch) return false;
            Epoch = granted; IsWritable = true; return true;
        }

        public void Fence() => IsWritable = false;

        /// <summary>Returns null to admit; otherwise a final terminating receipt.</summary>
        public Receipt Check(CommandEnvelope command, Revision currentTargetRevision)
        {
            if (command == null) throw new ArgumentNullException(nameof(command));
            // Checks run in this order, so a fenced guard reports authority_fenced even for a
            // wrong shard or a stale epoch.
            if (!IsWritable) return Final(command, CommandOutcome.StaleEpoch, "authority_fenced", currentTargetRevision);
            // A command with an empty target shard passes this check.
            if (!command.TargetShard.IsEmpty && command.TargetShard != Shard) return Final(command, CommandOutcome.StaleEpoch, "wrong_shard", currentTargetRevision);
            if (!command.Epoch.IsValid) return Final(command, CommandOutcome.Rejected, "epoch_missing", currentTargetRevision);
            if (command.Epoch < Epoch) return Final(command, CommandOutcome.StaleEpoch, "epoch_stale", currentTargetRevision);
            // A command from a newer epoch than the guard holds is also refused as StaleEpoch.
            if (command.Epoch > Epoch) return Final(command, CommandOutcome.StaleEpoch, "epoch_ahead", currentTargetRevision);
            // The command's expected revision is compared against the caller-supplied current
            // revision. No expected revision skips the test.
            if (command.ExpectedRevision.HasValue && command.ExpectedRevision.Value != currentTargetRevision)
                return Final(command, CommandOutcome.Conflict, "revision_mismatch", currentTargetRevision);
            return null;
        }

        private Receipt Final(CommandEnvelope command, CommandOutcome outcome, string reason, Revision revision)
        {
            Receipt receipt=Receipt.For(command.CommandId,outcome,reason);
            // The receipt carries the guard's epoch, not the command's.
            receipt.Shard=Shard; receipt.Epoch=Epoch; receipt.Revision=revision; return receipt;
        }
    }
}
