/*
 * Holds data records for settlement planning: needs with Formula-valued target, supply and
 * shortage, resource targets, role policies built from conditions and rules, and city kinds that
 * tie a worksite to a strategy. Formula fields start at Formula.Zero.
 */
using System.Collections.Generic;

namespace forever.Goap.Agents
{
    public sealed class NeedDef
    {
        public string Id = "";
        public Formula Target = Formula.Zero;
        public Formula PlannedSupply = Formula.Zero;
        public Formula Shortage = Formula.Zero;
        public string PreferredWorksiteId = "";
        public List<string> RelatedWorksiteIds = new List<string>();
    }

    public sealed class ResourceTargetDef
    {
        public string Id = "";
        public string ResourceKey = "";
        public Formula DesiredAmount = Formula.Zero;
    }

    public sealed class RoleRule
    {
        /// <summary>
        /// Pairs a count with a ConditionGroup. The group is empty by default.
        /// </summary>
        public int Count;
        public ConditionGroup When = new ConditionGroup();
    }

    public sealed class RolePolicyDef
    {
        public string Id = "";
        public string Role = "";
        public Formula DesiredCount;
        /// <summary>
        /// int.MaxValue means no fixed cap unless one is configured.
        /// </summary>
        public int MaxDesiredCount = int.MaxValue;
        public Formula MaxDesiredCountFormula;
        public List<ConditionDef> Contributors = new List<ConditionDef>();
        public List<RoleRule> MaxRules = new List<RoleRule>();
        public List<RoleRule> MinimumRules = new List<RoleRule>();
    }

    public sealed class CityKindDef
    {
        public string WorksiteId = "";
        public string StrategyId = "";
        public string Name = "";
        public uint ColorRgba = 0xFFFFFFFFu;
    }
}
