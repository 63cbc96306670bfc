/*
 * Holds one settlement strategy's configuration: city kinds, starting residents and resources,
 * needs, resource targets, role policies, growth settings, goals and trade goods, each with a
 * default.
 */
using System;
using System.Collections.Generic;

namespace forever.Goap.Agents
{
    public sealed class StrategyDef
    {
        public string Id = "";
        public bool IsDefault;
        public List<CityKindDef> CityKinds = new List<CityKindDef>();
        public double CityInfluenceRadiusMultiplier = 5.0;
        public string TownCenterWorksiteId = "TownCenter";
        public int InitialResidents = 4;
        /// <summary>
        /// Resource keys compare case-insensitively. TradeGoods uses the same rule.
        /// </summary>
        public Dictionary<string, int> InitialResources = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        public List<NeedDef> Needs = new List<NeedDef>();
        public List<ResourceTargetDef> ResourceTargets = new List<ResourceTargetDef>();
        public List<RolePolicyDef> RolePolicies = new List<RolePolicyDef>();
        public List<string> GrowthBlockingNeeds = new List<string>();
        /// <summary>
        /// Defaults to 0.25.
        /// </summary>
        public double NightGrowthChance = 0.25;
        public bool AcceptsForeignBuilds = true;
        public double HouseholdFoodReadyFillRatio = 0.15;
        public int UpgradeVariantsAtResidents;
        public List<StrategyGoalDef> Goals = new List<StrategyGoalDef>();
        public string BaseStrategyId = "";
        public string Culture = "";
        public string SettlementScale = "";
        /// <summary>
        /// int.MaxValue leaves building tiers unlimited unless this is set.
        /// </summary>
        public int MaxBuildingTier = int.MaxValue;
        public string ResidentJobId = "";
        public Dictionary<string, int> TradeGoods = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    }
}
