/*
 * Works out what a settlement is short of. It starts from open orders, unpaid costs of unfinished
 * buildings, trade-good targets and a food reserve, then walks recipe chains back to inputs and
 * tools. ProductionDemand is built once through Compute and then only answers queries about short
 * keys and wanted recipes. The other types hold per-action, command, migration and scheduler data;
 * each has a copy method where it needs one. ResidentCheckpointEquality compares resident records
 * field by field, and compares nested action payloads by their JSON text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using forever.Goap.Protocol;

namespace forever.Goap.Agents;

/// <summary>
/// Can only be created through Compute, because the constructor is private. Its maps are filled
/// during Compute and are only read afterwards.
/// </summary>
public sealed class ProductionDemand
{
    /// <summary>
    /// Compute passes depth 3 to Short, and Short passes the same depth on to ShortRecipe. Each
    /// ShortRecipe lowers the depth by one for its inputs, so at most three levels of recipes are
    /// expanded.
    /// </summary>
    const int MaxDepth = 3;
    readonly AgentCatalog catalog;
    readonly SettlementEvaluator evaluator;
    /// <summary>
    /// Each output key maps to the largest single missing amount recorded for it. Amounts are not
    /// summed: demands of 3 and 5 for the same key leave 5.
    /// </summary>
    readonly Dictionary<string, int> shortByKey = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the ids of recipes already expanded. A failed Add stops a recipe from being expanded
    /// twice, which also ends cyclic chains.
    /// </summary>
    readonly HashSet<string> recipes = new(StringComparer.OrdinalIgnoreCase);

    ProductionDemand(AgentCatalog catalog, SettlementEvaluator evaluator)
    {
        this.catalog = catalog;
        this.evaluator = evaluator;
    }

    public int FoodShortage { get; private set; }

    /// <summary>
    /// "food" is a category tracked only by FoodShortage. Any other key counts as short if it was
    /// recorded directly, or if it is a food item while food is short.
    /// </summary>
    public bool IsShort(string resourceKey)
    {
        if (string.Equals(resourceKey, "food", StringComparison.OrdinalIgnoreCase)) return FoodShortage > 0;
        // && binds tighter than ||, so the food check applies only to the second operand.
        return shortByKey.ContainsKey(resourceKey) || FoodShortage > 0 && catalog.IsFood(resourceKey);
    }

    /// <summary>
    /// Returns 0 for unrecorded keys and ignores FoodShortage.
    /// </summary>
    public int Shortage(string resourceKey) => shortByKey.TryGetValue(resourceKey, out var amt) ? amt : 0;

    /// <summary>
    /// A recipe is wanted if it was expanded during Compute or if any of its outputs is short.
    /// </summary>
    public bool Wants(RecipeDef recipe) =>
        recipes.Contains(recipe.Id) || recipe.Outputs.Any(IsShort);

    /// <summary>
    /// Exposes the live dictionary rather than a copy.
    /// </summary>
    public IEnumerable<KeyValuePair<string, int>> ShortKeys => shortByKey;

    public static ProductionDemand Compute(AgentCatalog catalog, SettlementEvaluator evaluator)
    {
        var demand = new ProductionDemand(catalog, evaluator);
        var s = evaluator.Settlement;
        // Food orders are skipped here and folded into FoodShortage below.
        foreach (var order in s.Orders)
            if (order.Value > 0 && !string.Equals(order.Key, "food", StringComparison.OrdinalIgnoreCase))
                demand.Short(new ResourceSelector { Key = order.Key }, order.Value, MaxDepth);
        foreach (var b in s.Buildings)
        {
            // Skips completed buildings and buildings whose worksite id has no blueprint.
            if (b.Completed || !catalog.Blueprints.TryGetValue(b.WorksiteId, out var bp)) continue;
            for (int i = 0; i < bp.Costs.Count; i++)
            {
                // For example, a remaining cost of 10 with 4 matching items stored gives 6
                // missing.
                var missing = SettlementEvaluator.RemainingCost(b, bp, i) - evaluator.StoredMatching(bp.Costs[i]);
                if (missing > 0) demand.Short(bp.Costs[i], missing, MaxDepth);
            }
        }
        // Trade goods count only while the economy is enabled. A stock at or above target gives a
        // non-positive amount, which Short ignores.
        if (catalog.Economy.Enabled)
        {
            foreach (var good in evaluator.Strategy.TradeGoods)
            {
                var selector = new ResourceSelector { Key = good.Key };
                demand.Short(selector, good.Value - evaluator.StoredMatching(selector), MaxDepth);
            }
        }
        // If there is no food order, foodOrder stays 0.
        s.Orders.TryGetValue("food", out var foodOrder);
        // For example, a food order of 5, a reserve target of 20 and 12 stored give max(5, 8) = 8.
        demand.FoodShortage = Math.Max(foodOrder, evaluator.FoodReserveTarget - evaluator.FoodStored);
        // Food-producing consume recipes are expanded directly, so food outputs are never added to
        // shortByKey.
        if (demand.FoodShortage > 0)
            foreach (var recipe in catalog.Recipes.Where(r => r.IsConsume && r.Outputs.Any(catalog.IsFood)))
                demand.ShortRecipe(recipe, demand.FoodShortage, MaxDepth);
        return demand;
    }

    /// <summary>
    /// Records matching outputs of harvest and consume recipes, but expands only the consume
    /// recipes. Recipes of neither kind are ignored.
    /// </summary>
    void Short(ResourceSelector selector, int missing, int depth)
    {
        if (missing <= 0) return;
        foreach (var recipe in catalog.Recipes)
        {
            if (recipe.IsHarvest)
            {
                foreach (var o in recipe.Outputs.Where(o => catalog.Matches(selector, o)))
                    shortByKey[o] = Math.Max(Shortage(o), missing);
            }
            else if (recipe.IsConsume && recipe.Outputs.Any(o => catalog.Matches(selector, o)))
            {
                foreach (var o in recipe.Outputs.Where(o => catalog.Matches(selector, o)))
                    shortByKey[o] = Math.Max(Shortage(o), missing);
                ShortRecipe(recipe, missing, depth);
            }
        }
    }

    void ShortRecipe(RecipeDef recipe, int missingOutput, int depth)
    {
        // Stops when the depth is used up, when no worksite of the recipe's kinds is completed, or
        // when the recipe was already expanded. Short-circuiting means Add only runs once the
        // first two checks pass.
        if (depth <= 0 || !recipe.WorksiteKinds.Any(k => evaluator.Completed(k) > 0) || !recipes.Add(recipe.Id)) return;
        // For example, 7 missing with an output of 3 per batch gives ceil(7/3) = 3 batches. An
        // output amount of zero or less is treated as 1, and at least one batch is planned.
        var batches = Math.Max(1, (int)Math.Ceiling(missingOutput / (double)Math.Max(1, recipe.OutputAmount)));
        // For example, 2 per batch times 3 batches minus 4 stored leaves 2 missing for that input.
        foreach (var input in recipe.Inputs) Short(input, input.Amount * batches - evaluator.StoredMatching(input), depth - 1);
        // Tools are counted once and are not scaled by the batch count.
        foreach (var tool in recipe.Tools) Short(tool, tool.Amount - evaluator.StoredMatching(tool), depth - 1);
    }
}

public sealed class SocialActionState
{
    public Guid SessionId;
    public Guid TargetId;
    public List<Guid> Participants = new();
    public double DurationSeconds;
    public bool Applied;
    /// <summary>
    /// The participant list is duplicated, so the copy and the original do not share it.
    /// </summary>
    public SocialActionState Copy() => new() { SessionId = SessionId, TargetId = TargetId, Participants = new(Participants), DurationSeconds = DurationSeconds, Applied = Applied };
}

public sealed class TravelActionState
{
    public Vec3 Start;
    public Vec3? Destination;
    public bool Founding;
    public bool SearchCompleted;
    public Vec3? FoundingSite;
    /// <summary>
    /// All fields are value types, so a shallow clone leaves nothing shared.
    /// </summary>
    public TravelActionState Copy() => (TravelActionState)MemberwiseClone();
}

public sealed class MarketActionState
{
    public Guid VenueId;
    public string Sell = "", Buy = "", Failure = "";
    public int Amount;
    /// <summary>
    /// Only value types and immutable strings are held, so a memberwise clone is enough.
    /// </summary>
    public MarketActionState Copy() => (MarketActionState)MemberwiseClone();
}

public sealed class WorldCommandReceipt
{
    public Guid CommandId, ActorId;
    public string UnitKey = "", Kind = "", Target = "";
    public int Amount;
    public CommandStatus Status;
    public string Reason = "";
    public WorldCommandReceipt Copy() => (WorldCommandReceipt)MemberwiseClone();
    /// <summary>
    /// Every field takes part, including Status and Reason.
    /// </summary>
    internal bool SameContent(WorldCommandReceipt other) =>
        CommandId == other.CommandId && ActorId == other.ActorId && UnitKey == other.UnitKey &&
        Kind == other.Kind && Target == other.Target && Amount == other.Amount &&
        Status == other.Status && Reason == other.Reason;
}

public sealed class PendingWorldAction
{
    /// <summary>
    /// A new pending action begins in the "search" phase.
    /// </summary>
    public string Phase = "search";
    public Guid CommandId;
    public Vec3? Site;
    public float Yaw;
    public Guid EntityId;
    public PendingWorldAction Copy() => (PendingWorldAction)MemberwiseClone();
}

public sealed class MigrationArrivalRecord
{
    public Guid SettlementId;
    public List<double> Hours = new();
    /// <summary>
    /// The hours list is duplicated instead of shared.
    /// </summary>
    public MigrationArrivalRecord Copy() => new() { SettlementId = SettlementId, Hours = new(Hours) };
}

internal static class ResidentCheckpointEquality
{
    /// <summary>
    /// Doubles are compared with Equals, so NaN matches NaN and the comparison stays reflexive.
    /// </summary>
    internal static bool Same(ResidentRecord a, ResidentRecord b) =>
        a.Id == b.Id && a.SettlementId == b.SettlementId && a.Name == b.Name && a.Gender == b.Gender && a.JobId == b.JobId &&
        SamePosition(a.Position, b.Position) && a.Hunger.Equals(b.Hunger) && a.Energy.Equals(b.Energy) &&
        a.Social.Equals(b.Social) && a.CarryKey == b.CarryKey && a.CarryAmount == b.CarryAmount && a.HomeId == b.HomeId &&
        a.PartnerId == b.PartnerId && a.BornHours.Equals(b.BornHours) && a.Coins == b.Coins && a.CarryQuality == b.CarryQuality &&
        SameTravel(a.Travel, b.Travel) && SameState(a.SimulationState, b.SimulationState);

    /// <summary>
    /// Two null travel states are equal through ReferenceEquals; one null and one non-null are not.
    /// </summary>
    static bool SameTravel(TravelState? a, TravelState? b) => ReferenceEquals(a, b) ||
        a != null && b != null && a.ArchetypeId == b.ArchetypeId && a.Legs == b.Legs && a.FromId == b.FromId &&
        a.Culture == b.Culture && a.Leader == b.Leader;

    internal static bool SameState(ResidentSimulationState a, ResidentSimulationState b) => SameState(a, b, false);
    /// <summary>
    /// The checkpoint variant ignores WorkCreditSeconds, LastTierUpdateHours and
    /// NextDecisionTimeHours.
    /// </summary>
    internal static bool SameCheckpointPhase(ResidentSimulationState a, ResidentSimulationState b) => SameState(a, b, true);
    static bool SameState(ResidentSimulationState a, ResidentSimulationState b, bool checkpointPhase)
    {
        // Resident-owned runtime payloads are compared by their serialized
        // encoding, not CLR identity.
        if (ReferenceEquals(a, b)) return true;
        return a.FormatVersion == b.FormatVersion && a.StateVersion == b.StateVersion && a.SimulationTimeHours.Equals(b.SimulationTimeHours) &&
            a.Goal == b.Goal && a.CurrentAction == b.CurrentAction && a.TaskKind == b.TaskKind && a.TaskTarget == b.TaskTarget &&
            a.UnitKey == b.UnitKey && a.ActiveCommandId == b.ActiveCommandId && a.WorksiteId == b.WorksiteId && a.ReservationId == b.ReservationId &&
            a.ReservationResourceKey == b.ReservationResourceKey && a.ReservationAmount == b.ReservationAmount && a.TaskAmount == b.TaskAmount &&
            SamePosition(a.MovementTarget, b.MovementTarget) && a.WorkRemainingSeconds.Equals(b.WorkRemainingSeconds) &&
            a.WorkTotalSeconds.Equals(b.WorkTotalSeconds) && (checkpointPhase || a.WorkCreditSeconds.Equals(b.WorkCreditSeconds)) &&
            a.LastResourceOperationId == b.LastResourceOperationId && a.PickupSequence == b.PickupSequence &&
            a.ExpectedWorksiteRevision == b.ExpectedWorksiteRevision && a.SimulationTier == b.SimulationTier &&
            (checkpointPhase || a.LastTierUpdateHours.Equals(b.LastTierUpdateHours) && a.NextDecisionTimeHours.Equals(b.NextDecisionTimeHours)) &&
            a.LastCommandId == b.LastCommandId && a.LastCommandKind == b.LastCommandKind && a.LastCommandTarget == b.LastCommandTarget &&
            a.LastCommandAmount == b.LastCommandAmount && a.LastCommandUnitKey == b.LastCommandUnitKey && a.LastCommandStatus == b.LastCommandStatus &&
            a.LastCommandReason == b.LastCommandReason && SamePayload(a.Gather, b.Gather) && SamePayload(a.Produce, b.Produce) &&
            SamePayload(a.Social, b.Social) && SamePayload(a.TravelAction, b.TravelAction) && SamePayload(a.Market, b.Market);
    }
    /// <summary>
    /// Payloads are equal when their Newtonsoft JSON text matches, so any serialized difference
    /// counts.
    /// </summary>
    static bool SamePayload<T>(T? a, T? b) where T : class =>
        ReferenceEquals(a, b) || a != null && b != null &&
        Newtonsoft.Json.JsonConvert.SerializeObject(a) == Newtonsoft.Json.JsonConvert.SerializeObject(b);
    /// <summary>
    /// Compares each component with Equals, so NaN components match.
    /// </summary>
    static bool SamePosition(Vec3 a, Vec3 b) => a.X.Equals(b.X) && a.Y.Equals(b.Y) && a.Z.Equals(b.Z);
    /// <summary>
    /// Equal when both are empty, or when both hold equal positions.
    /// </summary>
    static bool SamePosition(Vec3? a, Vec3? b) => a.HasValue == b.HasValue && (!a.HasValue || SamePosition(a.Value, b.Value));
}

public sealed class ResidentSchedulerOptions
{
    public ResidentSchedulingMode Mode;
    /// <summary>
    /// By default, capacity and activations per tick are effectively unbounded.
    /// </summary>
    public int Capacity = 1_000_000;
    public int MaxActivationsPerTick = int.MaxValue;
    public const int ServerMaxActivationsPerTick = 4096;
    public double? MaxCatchUpHours;
    public bool CoalesceTimedWork;
    public long AuthorityEpoch;
    public long? TakeoverFromAuthorityEpoch;
    public double JuvenileAuditIntervalHours = 1;
    /// <summary>
    /// Picks the two-tier mode when simulation tiers are enabled and UniformV2 otherwise. It caps
    /// activations at 4096 per tick.
    /// </summary>
    public static ResidentSchedulerOptions ForServer(bool simulationTiersEnabled) =>
        new()
        {
            Mode = simulationTiersEnabled ? ResidentSchedulingMode.HierarchicalTwoTier : ResidentSchedulingMode.UniformV2,
            MaxActivationsPerTick = ServerMaxActivationsPerTick
        };
    /// <summary>
    /// Every field is a value type, so the clone is independent.
    /// </summary>
    public ResidentSchedulerOptions Clone() => (ResidentSchedulerOptions)MemberwiseClone();
    /// <summary>
    /// Throws ArgumentOutOfRangeException, naming the first field that breaks its rule.
    /// </summary>
    internal void Validate()
    {
        if (!Enum.IsDefined(typeof(ResidentSchedulingMode), Mode)) throw new ArgumentOutOfRangeException(nameof(Mode));
        if (Capacity <= 0) throw new ArgumentOutOfRangeException(nameof(Capacity));
        if (MaxActivationsPerTick <= 0) throw new ArgumentOutOfRangeException(nameof(MaxActivationsPerTick));
        if (MaxCatchUpHours.HasValue && (double.IsNaN(MaxCatchUpHours.Value) || double.IsInfinity(MaxCatchUpHours.Value) || MaxCatchUpHours.Value <= 0))
            throw new ArgumentOutOfRangeException(nameof(MaxCatchUpHours));
        if (AuthorityEpoch < 0) throw new ArgumentOutOfRangeException(nameof(AuthorityEpoch));
        // The takeover epoch must lie below the current one; for example, AuthorityEpoch 5 allows
        // 0 to 4.
        if (TakeoverFromAuthorityEpoch.HasValue && (TakeoverFromAuthorityEpoch.Value < 0 || TakeoverFromAuthorityEpoch.Value >= AuthorityEpoch))
            throw new ArgumentOutOfRangeException(nameof(TakeoverFromAuthorityEpoch));
        if (double.IsNaN(JuvenileAuditIntervalHours) || double.IsInfinity(JuvenileAuditIntervalHours) || JuvenileAuditIntervalHours <= 0)
            throw new ArgumentOutOfRangeException(nameof(JuvenileAuditIntervalHours));
    }
}

public sealed class ResidentSchedulerMetrics
{
    public long Ticks, Activations, TaskRuns, Notifications, Reschedules;
    public int LastTickActivations;
    public long DeferredNotifications, CoalescedWakes, OrphanEvents, StaleContextEvents;
    public double DroppedCatchUpHours, ClockDiscontinuityHours;
    public bool HasDueBacklog;
    public double OldestDueLatenessHours;
    public int Pending;
    public double? NextDueHours;
    public long JuvenileRepairSweeps;
    public long GlobalResidentVisits;
    public int LastTickResidentVisits;
    /// <summary>
    /// Returns a shallow snapshot, and since every field is a value type, later updates do not
    /// change it.
    /// </summary>
    public ResidentSchedulerMetrics Clone() => (ResidentSchedulerMetrics)MemberwiseClone();
}

public sealed class TownDirective
{
    public string GoalId = "";
    public StrategyActionDef Action = new();
    public List<string> TargetWorksiteIds = new();
    public int Priority;
    public override string ToString() => $"{GoalId}/{Action.Id}({string.Join(",", TargetWorksiteIds)})@{Priority}";
}
