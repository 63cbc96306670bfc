/*
 * Holds society settings and the formulas that use them: culture rules, per-strategy immigration
 * limits, diplomacy rates, travel scoring and emigration pressure. SocietyDef decides whether an
 * immigrant is refused at a town, how much two towns' influence overlaps, and how conflict between
 * them changes over days. EmigrationDef measures the pressure to leave and the chance that a
 * travelling group founds a settlement, with TravelDef scoring destinations. Lookups by culture or
 * strategy ID ignore case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace forever.Goap.Agents
{
    public sealed class CultureDef
    {
        public string Id = "";
        public HashSet<string> Accepts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> Allies = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public int MinFreeBeds;
        public int MaxPerDay;

        /// <summary>
        /// An empty Accepts set, or one holding "*", admits every culture.
        /// </summary>
        public bool AcceptsAll => Accepts.Count == 0 || Accepts.Contains("*");
    }

    public sealed class ImmigrationRule
    {
        public int MaxPerDay;
        public int MaxResidents;
    }

    public sealed class DiplomacyDef
    {
        public double InfluenceBase = 1.0, InfluencePerResident = 0.05;
        public double ConflictPerDay = 2.0, DecayPerDay = 0.5, RefuseAbove = 5.0, MaxConflict = 10.0;
        public double TiePerUnit = 0.1, TieDecayPerDay = 0.5, MaxTie = 10.0, AllianceAbove = 5.0;
    }

    public sealed class SocietyDef
    {
        public int DefaultMaxPerDay = 4;
        public Dictionary<string, ImmigrationRule> Immigration = new Dictionary<string, ImmigrationRule>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, CultureDef> Cultures = new Dictionary<string, CultureDef>(StringComparer.OrdinalIgnoreCase);
        public DiplomacyDef Diplomacy = new DiplomacyDef();

        /// <summary>A worksite counts as a house when its ID is "House" or it carries the "housing" or
        /// "house" tag.</summary>
        public static bool IsHouse(WorksiteDef def)
        {
            return string.Equals(def.Id, "House", StringComparison.OrdinalIgnoreCase)
                || def.Tags.Contains("housing") || def.Tags.Contains("house");
        }

        public CultureDef Culture(string id)
        {
            // A null ID is looked up as the empty string; an unknown culture yields null.
            return Cultures.TryGetValue(id ?? "", out var c) ? c : null;
        }

        public bool Friendly(string a, string b)
        {
            if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase)) return true;
            // Either side listing the other as an ally is enough, so an alliance declared by one
            // culture works in both directions.
            return (Culture(a)?.Allies.Contains(b) ?? false) || (Culture(b)?.Allies.Contains(a) ?? false);
        }

        public int MaxPerDay(string culture, string strategyId)
        {
            // Precedence is a positive per-strategy limit, then a positive culture limit, then
            // DefaultMaxPerDay. Zero or negative values count as unset.
            if (Immigration.TryGetValue(strategyId ?? "", out var rule) && rule.MaxPerDay > 0)
                return rule.MaxPerDay;
            var c = Culture(culture);
            return c != null && c.MaxPerDay > 0 ? c.MaxPerDay : DefaultMaxPerDay;
        }

        /// <summary>Static front-door refusal reason, ignoring the daily immigration ration.</summary>
        public string StaticRefusal(string targetCulture, string targetStrategyId, int targetResidents, int freeBeds, string immigrantCulture)
        {
            // Friendly immigrants skip every check below. An empty string means admitted, and the
            // check order decides which reason is reported when several apply.
            if (Friendly(targetCulture, immigrantCulture)) return "";
            var culture = Culture(targetCulture);
            if (culture != null && !culture.AcceptsAll && !culture.Accepts.Contains(immigrantCulture)) return "culture_refused";
            if (Immigration.TryGetValue(targetStrategyId ?? "", out var rule)
                && rule.MaxResidents > 0 && targetResidents >= rule.MaxResidents)
                return "immigration_closed";
            // A town whose culture sets MinFreeBeds refuses when fewer beds are free than that.
            if (culture != null && freeBeds < culture.MinFreeBeds) return "no_free_beds";
            return "";
        }

        public double Overlap(double distance, double settlementRadius, int residentsA, int residentsB)
        {
            // Influence radius grows with population. With radius 1 and 20 residents each, both
            // radii are 1 × (1 + 0.05 × 20) = 2, so the limit is 4. A distance of 1 then gives (4
            // − 1) / 4 = 0.75, and at distance 4 or more the overlap is 0.
            double radiusA = settlementRadius * (Diplomacy.InfluenceBase + Diplomacy.InfluencePerResident * Math.Max(0, residentsA));
            double radiusB = settlementRadius * (Diplomacy.InfluenceBase + Diplomacy.InfluencePerResident * Math.Max(0, residentsB));
            double limit = radiusA + radiusB;
            return limit <= 0 ? 0 : Math.Max(0, limit - distance) / limit;
        }

        public double NextConflict(double current, double overlap, double days)
        {
            // The daily change is overlap times ConflictPerDay minus DecayPerDay, and the result
            // is clamped to 0..MaxConflict. For example, current 3, overlap 0.75 and 2 days give 3
            // + (1.5 − 0.5) × 2 = 5.
            return Math.Max(0, Math.Min(Diplomacy.MaxConflict, current + (overlap * Diplomacy.ConflictPerDay - Diplomacy.DecayPerDay) * days));
        }

        /// <summary>Every culture referenced by the register, for load-time validation.</summary>
        public IEnumerable<string> ReferencedCultures()
        {
            // Wildcards are dropped, and a culture named in several sets appears once per mention.
            return Cultures.Values.SelectMany(c => c.Accepts.Concat(c.Allies)).Where(id => id != "*");
        }
    }

    public sealed class TravelDef
    {
        public double LegDistance = 1.0;
        public double SearchRadius = 1.5;
        public double JoinThreshold = 0.5;
        public int MaxLegs;
        public double WeightBeds = 1.0, WeightJobs = 0.5, WeightMarket = 0.5, WeightCrowding = 1.0, WeightDistance = 0.5;

        /// Score a destination: capacity first (beds, then jobs), then whether it has a market, against
        /// how crowded it is (head count relative to its cap) and how far the walk is relative to the
        /// search radius.
        public double Score(int freeBeds, int openJobs, bool hasMarket, int residents, int cap, double distance, double radius)
        {
            // Beds and jobs saturate at four each. With default weights, 2 beds, 6 jobs, a market,
            // 15 of 20 residents and distance 0.3 in radius 0.6 score 0.5 + 0.5 + 0.5 − 0.75 −
            // 0.25 = 0.5. A cap or radius of zero drops that penalty.
            return WeightBeds * Math.Min(Math.Max(0, freeBeds), 4) / 4.0
                + WeightJobs * Math.Min(Math.Max(0, openJobs), 4) / 4.0
                + (hasMarket ? WeightMarket : 0)
                - WeightCrowding * (cap > 0 ? (double)residents / cap : 0)
                - WeightDistance * (radius > 0 ? distance / radius : 0);
        }
    }

    /// Emigration pressure from crowding, homelessness and joblessness, compared against a threshold.
    public sealed class EmigrationDef
    {
        public double Threshold = 1.0;
        public double CrowdingFrom = 0.75;
        public double WeightCrowding = 1.0, WeightHomeless = 0.4, WeightJobless = 0.3;
        public double MinTownAgeDays = 3.0;
        public double IntervalHours = 12.0;
        public int MaxTravellingGroups = 8;
        public int MinLegsBeforeFounding = 1;
        public double FoundChance = 0.25;
        public double FoundChancePerLeg = 0.15;
        public double Drift = 0.35;
        public int Provisions = 6;
        /// <summary>
        /// Emigration overrides the TravelDef defaults with shorter legs, a tighter search radius
        /// and a lower join threshold.
        /// </summary>
        public TravelDef Travel = new TravelDef { MaxLegs = 4, LegDistance = 0.8, SearchRadius = 0.6, JoinThreshold = 0.3 };

        /// Pressure from crowding above CrowdingFrom and from the homeless and jobless shares of the
        /// town's adults, each capped at one.
        public double Pressure(int residents, int cap, int adults, int homelessAdults, int joblessAdults)
        {
            double share(int n) => adults <= 0 ? 0 : Math.Min(1.0, (double)n / adults);
            // Crowding counts only above CrowdingFrom, scaled so a full town scores 1: 18 of 20
            // residents give (0.9 − 0.75) / 0.25 = 0.6. The 1e-6 floor avoids dividing by zero
            // when CrowdingFrom is 1.
            double crowd = cap > 0 ? Math.Max(0, (residents / (double)cap - CrowdingFrom) / Math.Max(1e-6, 1 - CrowdingFrom)) : 0;
            // Adding 5 homeless and 2 jobless out of 10 adults gives 0.6 + 0.4 × 0.5 + 0.3 × 0.2 =
            // 0.86, below the default Threshold of 1.
            return WeightCrowding * Math.Min(1.0, crowd)
                + WeightHomeless * share(homelessAdults)
                + WeightJobless * share(joblessAdults);
        }

        /// The chance to found a settlement: none before MinLegsBeforeFounding legs, certain at maxLegs,
        /// and growing with each leg walked in between.
        public double FoundingChance(int legs, int maxLegs)
        {
            if (legs < MinLegsBeforeFounding) return 0;
            // The minimum-leg check comes first, so a maxLegs below MinLegsBeforeFounding still
            // yields 0 on those legs. With defaults, 3 legs out of 4 give 0.25 + 0.15 × 2 = 0.55.
            return legs >= maxLegs ? 1.0
                : Math.Min(1.0, FoundChance + FoundChancePerLeg * (legs - MinLegsBeforeFounding));
        }
    }
}
