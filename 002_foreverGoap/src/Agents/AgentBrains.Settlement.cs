/*
 * Runs the provincial authority: while capitals are below the allowed count it issues a founding
 * intent for the next capital kind, and once the count is reached it may send emigrants from the
 * town under most pressure. Both paths use the single strategy memory keyed by Guid.Empty.
 */
using System;
using System.Linq;
using forever.Goap.Protocol;

namespace forever.Goap.Agents
{
    // Strategy (provincial authority): which settlements may exist, and where emigrants leave from.
    public sealed partial class AgentBrains
    {
        // Distance within which a resident may help a player site.
        public const double PlayerHelpRadius = 60.0;
        /// <summary>
        /// At most two residents construct at one player site.
        /// </summary>
        public const int MaxPlayerSiteHelpers = 2;

        void DecideStrategy(FactsMessage facts, System.Collections.Generic.List<IntentMessage> intents)
        {
            Metrics.Decision();
            var memory = Memory(Guid.Empty);
            lock (memory)
            {
                if (Waiting(memory, Guid.Empty)) return;
                // Only settlements with no archetype and no affiliation count toward the limit.
                var liveSettlements = facts.Settlements.Count(IsCapital);
                if (liveSettlements >= facts.MaxSettlements || catalog.CityKinds.Count == 0)
                {
                    var intent = EmigrationIntent(facts, memory);
                    if (intent != null) intents.Add(intent);
                    return;
                }
                else
                {
                    // The next kind depends on how many capitals exist; with one capital and a
                    // limit of three, the goal reads expand:2/3.
                    var kind = catalog.CapitalKindAt(liveSettlements);
                    if (memory.IsBlocked(Option("found_settlement", kind.WorksiteId), facts.ElapsedHours)) return;
                    intents.Add(Issue(memory, Guid.Empty, "found_settlement", kind.WorksiteId, 0, "expand:" + (liveSettlements + 1) + "/" + facts.MaxSettlements));
                }
                return;
            }
        }

        internal static double Pressure(EmigrationDef def, SettlementFact s, int cap)
        {
            var adults = s.Residents.Where(r => !r.IsChild).ToList();
            return def.Pressure(s.Residents.Count, cap,
                adults.Count, adults.Count(r => r.HomeId == Guid.Empty), adults.Count(r => r.JobId.Length == 0));
        }

        static bool IsCapital(SettlementFact s) { return s.ArchetypeId.Length == 0 && s.AffiliatedSettlementId == Guid.Empty; }

        IntentMessage EmigrationIntent(FactsMessage facts, BrainMemory memory)
        {
            var def = catalog.Emigration;
            if (def.MaxTravellingGroups <= 0) return null;   // group travel disabled: emigrants have nowhere to go
            // Eligible towns are old enough, off their cooldown, have a spare adult and reach the
            // pressure threshold; the highest pressure wins.
            var source = facts.Settlements
                .Where(s => facts.ElapsedHours - s.FoundedHours >= def.MinTownAgeDays * 24.0
                    && !memory.IsBlocked(EmigrationCooldown + s.Id.ToString("N"), facts.ElapsedHours)
                    && HasSpareAdult(s))
                .Select(s => new { Town = s, Pressure = Pressure(def, s, facts.PopulationCap) })
                .Where(t => t.Pressure >= def.Threshold)
                .OrderByDescending(t => t.Pressure)
                .Select(t => t.Town)
                .FirstOrDefault();
            if (source == null) return null;
            // The source waits the configured interval before its next attempt.
            memory.BlockedUntilHours[EmigrationCooldown + source.Id.ToString("N")] = facts.ElapsedHours + def.IntervalHours;
            // The goal carries the town name after the cooldown prefix.
            return Issue(memory, Guid.Empty, "pioneer", source.Id.ToString("N"), 0, EmigrationCooldown + source.Name);
        }

        static bool HasSpareAdult(SettlementFact s)
        {
            // An adult is spare when jobless or when another resident shares its job, so no sole
            // holder of a role leaves.
            return s.Residents.Any(r => !r.IsChild && (r.JobId.Length == 0 || s.Residents.Count(o => o.JobId == r.JobId) > 1));
        }
    }
}
