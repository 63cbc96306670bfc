/*
 * Holds the static definitions behind production and building. WorksiteDef describes a building
 * kind, its storage, housing, variants and upgrade chain. ModifierDef describes a bonus and which
 * worksites it matches. ProductionEffect carries the multiplicative factors that result.
 * BlueprintDef lists construction costs and tools, and RecipeDef describes a production cycle with
 * inputs, outputs, odds and cooldowns.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace forever.Goap.Agents
{
    public sealed class WorksiteDef
    {
        public string Id = "";
        /// <summary>
        /// Compared case-insensitively, and AppliesTo relies on this through Overlaps.
        /// </summary>
        public HashSet<string> Tags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public string PlacementMode = "";
        public double ScaleX = 1;
        public double ScaleY = 1;
        public double ScaleZ = 1;
        public uint ColorRgba = 0xB0B0B0FFu;
        /// <summary>
        /// Matches "Settlement" in any letter case. An empty PlacementMode yields false.
        /// </summary>
        public bool IsSettlementBuilding { get { return string.Equals(PlacementMode, "Settlement", StringComparison.OrdinalIgnoreCase); } }
        public bool IsStorage;
        public List<ResourceSelector> AcceptedStorage = new List<ResourceSelector>();
        public int HousingCapacity;
        public string HarvestedResourceKey = "";
        public List<string> ChildWorksites = new List<string>();
        /// <summary>
        /// When set, this names a base worksite id. ModifierDef.AppliesTo also matches modifiers
        /// listed under that base id.
        /// </summary>
        public string VariantOf = "";
        public int Tier = 1;
        public string UpgradeTo = "";
    }

    public sealed class ModifierDef
    {
        public string Id = "";
        public string Source = "upgrade";
        /// <summary>
        /// Case-insensitive, so a modifier listing "mill" matches a site with Id "Mill".
        /// </summary>
        public HashSet<string> WorksiteIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> Tags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public string StackGroup = "";
        public List<ResourceSelector> Cost = new List<ResourceSelector>();
        public double DurationPercent;
        public double OutputPercent;
        public int QualityDelta;
        public double DurationHours;
        public int AutoMinResidents;
        /// <summary>
        /// Defaults to 2.0.
        /// </summary>
        public double AutoReserveFactor = 2.00;

        /// <summary>
        /// Applies to the listed worksites (a variant through its base id) and to worksites carrying
        /// one of the tags.
        /// </summary>
        public bool AppliesTo(WorksiteDef site) =>
            site != null && (WorksiteIds.Contains(site.Id) || (site.VariantOf.Length > 0 && WorksiteIds.Contains(site.VariantOf)) || Tags.Overlaps(site.Tags));
    }

    public struct ProductionEffect
    {
        public double DurationFactor;
        public double OutputFactor;
        public int QualityDelta;
        /// <summary>
        /// A default(ProductionEffect) has zero factors, which would zero out durations and outputs
        /// when multiplied. None sets both factors to the neutral 1.0 and QualityDelta to 0.
        /// </summary>
        public static ProductionEffect None { get { return new ProductionEffect { DurationFactor = 1.0, OutputFactor = 1.0 }; } }
    }

    public sealed class BlueprintDef
    {
        public string WorksiteId = "";
        public List<ResourceSelector> Costs = new List<ResourceSelector>();
        /// <summary>
        /// Defaults to 2 seconds per unit.
        /// </summary>
        public double SecondsPerResourceUnit = 2.00;
        public List<ResourceSelector> Tools = new List<ResourceSelector>();
        /// <summary>
        /// Sums the amounts of all costs and floors the result at 1. Costs of 3 and 2 give 5. An
        /// empty cost list, or amounts summing to 0 or less, give 1.
        /// </summary>
        public int TotalUnits { get { var sum = 0; foreach (var c in Costs) sum += c.Amount; return Math.Max(1, sum); } }
    }

    public sealed class RecipeDef
    {
        public string Id = "";
        public string WorkerJobId = "";
        public List<string> WorksiteKinds = new List<string>();
        public string Mode = "";
        public double SecondsPerCycle = 1.0;
        public List<ResourceSelector> Inputs = new List<ResourceSelector>();
        public List<ResourceSelector> Tools = new List<ResourceSelector>();
        public List<ResourceSelector> PlayerTools = new List<ResourceSelector>();
        public List<string> Outputs = new List<string>();
        public int OutputAmount = 1;
        /// <summary>
        /// 1.0 by default, so a cycle always succeeds unless configured otherwise.
        /// </summary>
        public double SuccessChance = 1.0;
        public int RequiredParticipants;
        public double SuccessCooldownSeconds;
        public double FailureCooldownSeconds;
        public List<string> PlayerContexts = new List<string>();
        public const string InventoryContext = "inventory";
        /// <summary>
        /// Case-insensitive LINQ Contains, so "Inventory" in PlayerContexts also counts.
        /// </summary>
        public bool InventoryCraftable { get { return PlayerContexts.Contains(InventoryContext, StringComparer.OrdinalIgnoreCase); } }
        public int BaseQuality;
        /// <summary>
        /// Mode is matched case-insensitively. The three mode checks compare against distinct
        /// strings, so at most one of them is true.
        /// </summary>
        public bool IsHarvest { get { return string.Equals(Mode, "HarvestWorld", StringComparison.OrdinalIgnoreCase); } }
        public bool IsConsume { get { return string.Equals(Mode, "ConsumeSettlement", StringComparison.OrdinalIgnoreCase); } }
        public bool IsReproduction { get { return string.Equals(Mode, "SpawnResident", StringComparison.OrdinalIgnoreCase); } }
    }
}
