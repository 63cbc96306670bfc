/*
 * Entry point for decisions: Decide dispatches on the facts' role to the strategy, town or
 * resident logic and stamps each resulting intent with the unit key and epoch. Each decider keeps
 * a BrainMemory per id holding one pending command, the option each issued command stands for, and
 * blocks that expire in sim hours. Issue records a command as pending, Waiting holds the actor
 * until it resolves or times out, and Resolve, called from OnResult or from results echoed in
 * later facts, clears the pending command and blocks failed options.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using forever.Goap.Protocol;
using forever.Goap.Planning;

namespace forever.Goap.Agents
{
    public sealed partial class AgentBrains
    {
        public const double SocialSearchRadius = 25.0, SocialInteractionRadius = 3.0;
        /// <summary>
        /// A dropped or failed option stays blocked for this many sim hours.
        /// </summary>
        public const double BlockHours = 0.5;
        /// <summary>
        /// Prefix of per-town emigration cooldown keys, followed by the town id.
        /// </summary>
        const string EmigrationCooldown = "emigrate:";
        public AgentCatalog Catalog { get { return catalog; } }
        public BrainMetrics Metrics { get; } = new BrainMetrics();
        // A command in flight holds its actor at most this long before it is forgotten.
        public const long PendingTimeoutMs = 5000;
        // A command the game has not acknowledged may hold its actor at most this long.
        public const long UnprocessedPendingTimeoutMs = 60000;
        readonly AgentCatalog catalog;
        /// <summary>
        /// Wall-clock milliseconds used for the pending timeouts; the internal constructor lets a
        /// caller supply it.
        /// </summary>
        readonly Func<long> nowMilliseconds;

        public AgentBrains(AgentCatalog catalog) : this(catalog, null) { }

        internal AgentBrains(AgentCatalog catalog, Func<long> nowMilliseconds)
        {
            this.catalog = catalog;
            // Without a supplied clock, time counts from construction.
            if (nowMilliseconds == null) { var clock = Stopwatch.StartNew(); nowMilliseconds = () => clock.ElapsedMilliseconds; }
            this.nowMilliseconds = nowMilliseconds;
        }

        public List<IntentMessage> Decide(FactsMessage facts)
        {
            var intents = new List<IntentMessage>();
            Metrics.BeginCall();
            switch (facts.Role)
            {
                case "strategy":
                    DecideStrategy(facts, intents);
                    break;
                case "town":
                    foreach (var settlement in facts.Settlements) DecideTown(facts, settlement, intents);
                    break;
                default:
                    // Any other role is treated as residents: each actor gets its settlement, or
                    // null when that settlement is absent from the facts, which the resident logic
                    // treats as being outside any settlement.
                    var settlements = facts.Settlements.ToDictionary(s => s.Id);
                    foreach (var actor in facts.Actors)
                    {
                        SettlementFact home;
                        settlements.TryGetValue(actor.SettlementId, out home);
                        var intent = DecideResident(facts, actor, home);
                        if (intent != null) intents.Add(intent);
                    }
                    break;
            }
            foreach (var intent in intents)
            {
                intent.UnitKey = facts.UnitKey;
                intent.Epoch = facts.Epoch;
                Metrics.Intent();
            }
            Metrics.EndCall();
            return intents;
        }

        public void OnResult(ResultMessage result, double nowHours)
        {
            BrainMemory memory;
            // Results for an id with no memory are ignored.
            if (!memories.TryGetValue(result.ActorId, out memory)) return;
            lock (memory) Resolve(memory, result.CommandId, result.Status, nowHours);
        }

        public void ForgetPendingCommands()
        {
            foreach (var memory in memories.Values)
            {
                lock (memory)
                {
                    if (memory.PendingCommand == Guid.Empty) continue;
                    // The wire was replaced: the command may never report. Forget it rather than
                    // hold the actor for the whole timeout.
                    memory.Issued.Remove(memory.PendingCommand);
                    memory.PendingCommand = Guid.Empty;
                }
            }
        }

        public string GoalOf(Guid id)
        {
            BrainMemory memory;
            return memories.TryGetValue(id, out memory) ? memory.Goal : "";
        }

        BrainMemory Memory(Guid id) { return memories.GetOrAdd(id, _ => new BrainMemory()); }

        /// <summary>
        /// Clears the pending command on any status but Accepted, which instead marks it
        /// acknowledged. Other statuses then forget the issued option: Dropped or Failed block it
        /// for BlockHours, any other lifts its block.
        /// </summary>
        static void Resolve(BrainMemory memory, Guid commandId, CommandStatus status, double nowHours)
        {
            if (commandId == Guid.Empty) return;
            if (memory.PendingCommand == commandId)
            {
                if (status != CommandStatus.Accepted) memory.PendingCommand = Guid.Empty;
                else memory.PendingAcknowledged = true;
            }
            string option;
            if (status == CommandStatus.Accepted || !memory.Issued.TryGetValue(commandId, out option)) return;
            memory.Issued.Remove(commandId);
            if (status == CommandStatus.Dropped || status == CommandStatus.Failed) memory.BlockedUntilHours[option] = nowHours + BlockHours;
            else memory.BlockedUntilHours.Remove(option);
        }

        /// <summary>
        /// Holds while the game reports an active command, and for PendingTimeoutMs after issuing.
        /// Past that, an unacknowledged command issued with a state version keeps holding while the
        /// actor still shows that version, up to UnprocessedPendingTimeoutMs; at 8000 ms it holds
        /// with the version unchanged and is dropped once the version has moved.
        /// </summary>
        bool Waiting(BrainMemory memory, Guid activeCommand, long observedActorStateVersion = -1)
        {
            if (activeCommand != Guid.Empty) { Metrics.Held(); return true; }
            if (memory.PendingCommand == Guid.Empty) return false;
            var age = nowMilliseconds() - memory.PendingSinceMs;
            if (age < PendingTimeoutMs) { Metrics.Held(); return true; }
            // A command the game has not acknowledged stays live while the actor still stands on the
            // state version it was issued against, up to the longer timeout.
            if (!memory.PendingAcknowledged && memory.PendingActorStateVersion >= 0
                && observedActorStateVersion == memory.PendingActorStateVersion
                && age < UnprocessedPendingTimeoutMs)
            {
                Metrics.HeldUnprocessed();
                Metrics.Held();
                return true;
            }
            // A timed-out command is forgotten without blocking its option.
            memory.Issued.Remove(memory.PendingCommand);
            memory.PendingCommand = Guid.Empty;
            return false;
        }

        /// <summary>
        /// Each memory has one pending slot, so issuing replaces any earlier pending command; the
        /// option string is kept so Resolve can block or unblock it.
        /// </summary>
        IntentMessage Issue(BrainMemory memory, Guid actorId, string kind, string target, int amount, string goal, long expectedActorStateVersion = -1)
        {
            var intent = new IntentMessage { CommandId = Guid.NewGuid(), ActorId = actorId, Kind = kind, Target = target, Amount = amount, Goal = goal, ExpectedActorStateVersion = expectedActorStateVersion };
            memory.PendingCommand = intent.CommandId;
            memory.PendingSinceMs = nowMilliseconds();
            memory.PendingActorStateVersion = expectedActorStateVersion;
            memory.PendingAcknowledged = false;
            memory.Issued[intent.CommandId] = Option(kind, target);
            memory.Goal = goal;
            return intent;
        }

        /// <summary>
        /// Option keys join kind and target with a colon, such as withdraw:food.
        /// </summary>
        static string Option(string kind, string target) { return kind + ":" + target; }
        readonly ConcurrentDictionary<Guid, BrainMemory> memories = new ConcurrentDictionary<Guid, BrainMemory>();
        /// <summary>
        /// Caches planning domains by key: the eat domain under its name, work domains under their
        /// option list.
        /// </summary>
        readonly ConcurrentDictionary<string, GoapDomain> domains = new ConcurrentDictionary<string, GoapDomain>(StringComparer.Ordinal);
        readonly SearchBudget budget = new SearchBudget(512, 8, 20);
    }
}
