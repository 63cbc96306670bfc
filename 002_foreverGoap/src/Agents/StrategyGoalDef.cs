using System;
using System.Collections.Generic;

namespace forever.Goap.Agents
{
    /// <summary>
    /// A strategy goal: while Relevance holds, its controller (the town centre) works through the
    /// available actions, goals in SequenceOrder.
    /// </summary>
    public sealed class StrategyGoalDef
    {
        public string Id = "";
        public string Controller = "";
        public int SequenceOrder;
        public ConditionGroup Relevance = new ConditionGroup();
        public List<StrategyActionDef> Actions = new List<StrategyActionDef>();
    }

    /// <summary>
    /// One directive kind of a goal (build_worksite, build_storage, assign_worker_job,
    /// ensure_resource_target, ...) with the worksites, role or resource target it is about.
    /// </summary>
    public sealed class StrategyActionDef
    {
        public string Id = "";
        public string Kind = "";
        public int Priority;
        public ConditionGroup Availability = new ConditionGroup();
        public List<string> TargetWorksiteIds = new List<string>();
        public List<ConditionalTargetDef> ConditionalTargets = new List<ConditionalTargetDef>();
        public string DesiredRolePolicyId = "";
        public string WorkerJobId = "";
        public string ResourceTargetId = "";
    }

    /// <summary>A worksite to build instead while the named need is short.</summary>
    public sealed class ConditionalTargetDef
    {
        public string NeedId = "";
        public string FallbackWorksiteId = "";
    }

    /// <summary>
    /// A kind of pioneer group: who may set out, the strategy and culture of the settlement it
    /// founds, the goods it takes along (null: the strategy's initial resources) and how it travels
    /// (null or no legs: the emigration default).
    /// </summary>
    public sealed class ArchetypeDef
    {
        public string Id = "";
        public string Culture = "";
        public string StrategyId = "";
        /// <summary>"none" founds an independent settlement instead of one affiliated to its donor.</summary>
        public string Affiliation = "";
        public int MinAdults;
        public int MinDonorResidents;
        public double Weight = 1.0;
        public Dictionary<string, int>? StartKit;
        public TravelDef? Travel;
    }
}
