/*
 * Holds the data shapes for conditions. ConditionDef describes one sensor comparison and its
 * optional resource, role and worksite filters, with empty strings and arrays as defaults.
 * ConditionGroup nests conditions and sub-groups to any depth.
 */
using System;
using System.Collections.Generic;

namespace forever.Goap.Agents
{
    public sealed class ConditionDef
    {
        public string SensorId = "";
        /// <summary>
        /// The comparison is stored as text, and "GreaterThanOrEqual" is used when none is set.
        /// </summary>
        public string Comparison = "GreaterThanOrEqual";
        public double Threshold;
        public string ThresholdMetricKey = "";
        public double Add;
        public double MaxContribution;
        public string NeedId = "";
        public string ResourceTargetId = "";
        public string ResourceKey = "";
        public string CompareResourceKey = "";
        public string Role = "";
        public string[] WorksiteIds = Array.Empty<string>();
        public string[] WorksiteTagsAll = Array.Empty<string>();
        public string[] FallbackWorksiteIds = Array.Empty<string>();
    }

    public sealed class ConditionGroup
    {
        public bool All = true;
        public List<ConditionDef> Conditions = new List<ConditionDef>();
        public List<ConditionGroup> Groups = new List<ConditionGroup>();
        /// <summary>
        /// A group holding only empty sub-groups still counts as non-empty, because only direct
        /// list counts are checked.
        /// </summary>
        public bool IsEmpty { get { return Conditions.Count == 0 && Groups.Count == 0; } }
    }
}
