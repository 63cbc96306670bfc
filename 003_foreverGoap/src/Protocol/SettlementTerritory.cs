/*
 * Computes settlement territory sizes and resolves which settlement owns a point. The radius grows
 * with residents and is clamped. Strength is derived from the radius, and it scales the distance
 * so that larger settlements win contested ground.
 */
using System;
using System.Collections.Generic;

namespace forever.Goap.Protocol
{
    public sealed class TerritoryParameters
    {
        public double BaseRadius = 150;
        public double RadiusPerResident = 8;
        public double MaxRadius = 450;
        public double MinStrength = 0.8;
        public double MaxStrength = 1.45;
        public double StrengthExponent = 0.45;
    }

    public static class SettlementTerritory
    {
        /// <summary>
        /// Clamped to [BaseRadius, MaxRadius]. With the defaults, 20 residents give 150 + 19*8 =
        /// 302; 50 residents give 542, which is capped at 450; 0 or 1 resident gives 150.
        /// </summary>
        public static double Radius(TerritoryParameters p, int residents)
        {
            var radius = p.BaseRadius + Math.Max(0, residents - 1) * p.RadiusPerResident;
            return Math.Max(p.BaseRadius, Math.Min(p.MaxRadius, radius));
        }

        /// <summary>
        /// Strength is (radius / BaseRadius)^exponent, clamped to [MinStrength, MaxStrength]. With
        /// the defaults, 302 gives about 1.37, 150 gives 1.0, and 450 gives about 1.64, which is
        /// clamped to 1.45.
        /// </summary>
        public static double Strength(TerritoryParameters p, double radius)
        {
            var ratio = Math.Max(0.0001, radius) / Math.Max(1, p.BaseRadius);
            return Math.Max(p.MinStrength, Math.Min(p.MaxStrength, Math.Pow(ratio, p.StrengthExponent)));
        }

        /// <summary>
        /// Bounded deterministic resolution: inside at least one radius, the smallest strength-adjusted distance
        /// wins, then the lowest index; no match means unowned.
        /// </summary>
        public static int OwnerIndex(IReadOnlyList<SettlementView> sites, Vec3 position)
        {
            var found = -1;
            var best = double.MaxValue;
            for (var i = 0; i < sites.Count; i++)
            {
                var site = sites[i];
                // A site with no positive radius never claims territory.
                if (site.TerritoryRadius <= 0) continue;
                var distance = Vec3.Distance(site.Center, position);
                if (distance > site.TerritoryRadius) continue;
                var pull = distance / Math.Max(0.0001, site.TerritoryStrength);
                // The strict comparison keeps the earlier index on ties and never lets a NaN pull
                // win. With distance 100 and strength 1.37 the pull is about 73, which beats a
                // site at distance 80 with strength 1.
                if (!(pull < best)) continue;
                best = pull;
                found = i;
            }
            return found;
        }

        public static SettlementView Owner(IReadOnlyList<SettlementView> sites, Vec3 position)
        {
            var index = OwnerIndex(sites, position);
            return index >= 0 ? sites[index] : null;
        }
    }
}
