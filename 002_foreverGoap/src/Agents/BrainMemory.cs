using System;
using System.Collections.Generic;
using forever.Goap.Protocol;

namespace forever.Goap.Agents
{
    /// <summary>The inspectable belief state of one commander mind (spec §14.4): the
    /// goal it is pursuing, the command it last issued, and whether that command was
    /// retired — so a display can always say what is wanted, what is being done
    /// about it, and whether any progress has been made.</summary>
    internal sealed class BrainMemory
    {
        public string Goal = "";
        public Guid PendingCommand;
        public long PendingSinceMs;
        public bool PendingAcknowledged;
        /// <summary>Server state version when the pending intent was accepted (spec §5).</summary>
        public long PendingActorStateVersion = -1;
        public Guid LastProcessedResult;
        public readonly Dictionary<Guid, string> Issued = new Dictionary<Guid, string>();
        /// <summary>
        /// Option names match case-insensitively, while Issued is keyed by command id.
        /// </summary>
        public readonly System.Collections.Generic.Dictionary<string, double> BlockedUntilHours = new System.Collections.Generic.Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Uses a strict comparison, so an option is free again at exactly its stored hour. An
        /// option that was never recorded is never blocked. A null option throws.
        /// </summary>
        public bool IsBlocked(string option, double nowHours)
        {
            double until;
            return BlockedUntilHours.TryGetValue(option, out until) && until > nowHours;
        }
    }
}
