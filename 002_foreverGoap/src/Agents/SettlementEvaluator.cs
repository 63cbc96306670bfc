/*
 * Answers questions about one settlement snapshot for a strategy. It counts residents, couples,
 * roles, buildings and stock, and works out need and resource-target shortages. It implements
 * IFormulaContext, so strategy formulas call back into Metric and the named functions while they
 * are evaluated. Names it cannot resolve are collected in UnknownSymbols and yield a default
 * value. Need shortages, target shortages and Demand are cached for the life of the instance and
 * never invalidated. Directives ties everything together: goal relevance and action availability
 * groups are tested through Satisfied, Check and Sensor, and the surviving actions come back with
 * resolved worksite targets.
 */
using forever.Goap.Protocol;

namespace forever.Goap.Agents;

public sealed class SettlementEvaluator
    (AgentCatalog catalog, SettlementFact settlement, int residentsPerExtraWorker = 0) : IFormulaContext
{
    private readonly AgentCatalog catalog = catalog;
    private readonly SettlementFact settlement = settlement;
    /// <summary>
    /// Memo of clamped need shortages, keyed case-insensitively; entries are only added, never
    /// removed.
    /// </summary>
    private readonly Dictionary<string, double> needShortage = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Needs whose formulas are running right now; a need reached again during its own evaluation
    /// yields 0 instead of recursing.
    /// </summary>
    private readonly HashSet<string> evaluatingNeeds = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, double> targetShortage = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Values exposed as the "target" and "plannedSupply" metrics; NeedShortage sets them only
    /// while one need evaluates and restores them afterwards, so nested needs do not leak values.
    /// </summary>
    private double currentTarget, currentPlannedSupply;
    private ProductionDemand? demand;

    public StrategyDef Strategy { get; } = catalog.Strategy(settlement.StrategyId);
    public bool IsNight { get; } = SimTime.IsNight(settlement.LocalHour);
    /// <summary>
    /// Negative inputs clamp to 0, which turns off resident-based scaling in DesiredRoleCount.
    /// </summary>
    public int ResidentsPerExtraWorker { get; } = Math.Max(0, residentsPerExtraWorker);
    public HashSet<string> UnknownSymbols { get; } = new(StringComparer.OrdinalIgnoreCase);

    public SettlementFact Settlement => settlement;
    public int ResidentCount => settlement.Residents.Count;
    public int AdultCount => settlement.Residents.Count(r => !r.IsChild);
    public int CoupleCount
    {
        get
        {
            var ids = new HashSet<Guid>(settlement.Residents.Select(r => r.Id));
            // Counts residents whose partner is present, then halves; mutual A↔B plus C→A gives 3
            // / 2 = 1.
            return settlement.Residents.Count(r => r.PartnerId != Guid.Empty && ids.Contains(r.PartnerId)) / 2;
        }
    }
    /// <summary>Couples whose partners are both adults, share a home, and differ in gender.</summary>
    public int GrowthReadyCoupleCount
    {
        get
        {
            var byId = settlement.Residents.ToDictionary(r => r.Id);
            var pairs = 0;
            foreach (var resident in settlement.Residents)
            {
                // The Guid comparison counts each pair once, from the partner with the smaller id.
                if (resident.PartnerId == Guid.Empty || resident.Id.CompareTo(resident.PartnerId) > 0 ||
                    resident.IsChild || resident.HomeId == Guid.Empty ||
                    !byId.TryGetValue(resident.PartnerId, out var partner) ||
                    partner.IsChild || partner.HomeId != resident.HomeId || resident.Gender == partner.Gender)
                {
                    continue;
                }
                pairs++;
            }
            return pairs;
        }
    }
    /// <summary>
    /// Residents without a job never count; coverage of a role is decided by the catalog.
    /// </summary>
    public int RoleCount(string role) => settlement.Residents.Count(r => r.JobId.Length > 0 && catalog.Covers(r.JobId, role));
    public int Completed(string worksiteId) => settlement.Buildings.Count(b => b.Completed && string.Equals(b.WorksiteId, worksiteId, StringComparison.OrdinalIgnoreCase));
    public int Construction(string worksiteId) => settlement.Buildings.Count(b => !b.Completed && string.Equals(b.WorksiteId, worksiteId, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Sums over every worksite id the catalog groups with the given one.
    /// </summary>
    public int CompletedFamily(string worksiteId) => catalog.Family(worksiteId).Sum(Completed);
    public int ConstructionFamily(string worksiteId) => catalog.Family(worksiteId).Sum(Construction);
    /// <summary>
    /// A null key is looked up as the empty string; absent keys give 0.
    /// </summary>
    public int Stored(string resourceKey) => settlement.Stock.TryGetValue(resourceKey ?? "", out var n) ? n : 0;
    /// <summary>
    /// A selector with a key uses exact lookup; otherwise every stock entry the catalog matches is
    /// summed.
    /// </summary>
    public int StoredMatching(ResourceSelector selector) => selector.Key.Length > 0
        ? Stored(selector.Key)
        : settlement.Stock.Where(s => catalog.Matches(selector, s.Key)).Sum(s => s.Value);
    public int FoodStored => settlement.Stock.Where(s => catalog.IsFood(s.Key)).Sum(s => s.Value);

    /// <summary>
    /// Sums the remaining cost of every unfinished building, over each blueprint cost that matches
    /// the resource; buildings without a blueprint add nothing.
    /// </summary>
    public int PendingConstructionDemand(string resourceKey)
    {
        var total = 0;
        foreach (var site in settlement.Buildings)
        {
            if (site.Completed || !catalog.Blueprints.TryGetValue(site.WorksiteId, out var blueprint)) continue;
            for (var i = 0; i < blueprint.Costs.Count; i++)
            {
                if (catalog.Matches(blueprint.Costs[i], resourceKey)) total += RemainingCost(site, blueprint, i);
            }
        }
        return total;
    }

    /// <summary>
    /// Prefers the per-cost delivered count when the site tracks one for this index; otherwise
    /// estimates from progress clamped to 0..1, e.g. amount 10 at progress 0.25 gives ceil(7.5) =
    /// 8. The 1e-6 keeps float noise just above a whole number from rounding up.
    /// </summary>
    public static int RemainingCost(BuildingFact site, BlueprintDef blueprint, int index)
    {
        if (site.Completed) return 0;
        var required = blueprint.Costs[index].Amount;
        if (index < site.Delivered.Count) return Math.Max(0, required - site.Delivered[index]);
        return (int)Math.Ceiling(required * (1f - Math.Max(0f, Math.Min(1f, site.Progress))) - 1e-6);
    }

    /// <summary>
    /// A building matches only if its worksite definition carries every tag; an empty tag array
    /// matches every known worksite in that state.
    /// </summary>
    private int CountBuildingsByTags(string[] tags, bool completed) =>
        settlement.Buildings.Count(b =>
            b.Completed == completed &&
            catalog.Worksites.TryGetValue(b.WorksiteId, out var def) &&
            tags.All(def.Tags.Contains));

    private int HouseholdStorageCount(bool includeConstruction) =>
        settlement.Buildings.Count(b => (b.Completed || includeConstruction) &&
            catalog.Worksites.TryGetValue(b.WorksiteId, out var d) && d.Tags.Contains("household_storage"));

    /// <summary>
    /// Distinct homes of partnered residents; it does not check that the partner lives there.
    /// </summary>
    private int CoupleHouseCount =>
        settlement.Residents.Where(r => r.PartnerId != Guid.Empty && r.HomeId != Guid.Empty).Select(r => r.HomeId).Distinct().Count();

    /// <summary>Couple houses fully supplied under the configured stored-food ratio.</summary>
    private int CoupleHousesWithFood
    {
        get
        {
            var houses = CoupleHouseCount;
            // Zero unless at least one completed household storage building exists.
            if (houses == 0 || HouseholdStorageCount(false) == 0) return 0;
            // Food per house is ceil(ratio × Apple stack size), at least 1; ratio 0.5 and stack 20
            // give 10, so 35 stored food with 4 houses yields min(4, 3) = 3.
            var per = Math.Max(1, (int)Math.Ceiling(Strategy.HouseholdFoodReadyFillRatio * catalog.StackSize("Apple")));
            return Math.Min(houses, FoodStored / per);
        }
    }

    public int HouseholdFoodRequired => CoupleHouseCount * Math.Max(1, (int)Math.Ceiling(Strategy.HouseholdFoodReadyFillRatio * catalog.StackSize("Apple")));
    /// <summary>
    /// With 6 residents and 2 couple houses needing 10 each: max(18, 20 + 12) = 32.
    /// </summary>
    public int FoodReserveTarget => Math.Max(ResidentCount * 3, HouseholdFoodRequired + ResidentCount * 2);

    public ProductionDemand Demand => demand ??= ProductionDemand.Compute(catalog, this);

    /// <summary>
    /// The fixed names are tested before the need-id case, so a need sharing one of those names is
    /// shadowed. A need id gives 1 when that need is short, else 0; anything else is recorded as
    /// unknown and yields 0.
    /// </summary>
    public double Metric(string key) => key switch
    {
        "InitialResidentTargetCount" => Strategy.InitialResidents,
        "residentCount" => ResidentCount,
        "residentCoupleCount" => CoupleCount,
        "target" => currentTarget,
        "plannedSupply" => currentPlannedSupply,
        "plannedCompatibleFoodStorageCount" => HouseholdStorageCount(true),
        "sharedCoupleHouseCount" => CoupleHouseCount,
        "sharedCoupleHousesWithReadyFoodStorage" => CoupleHousesWithFood,
        "householdFoodSupplyShortageCount" => Math.Max(0, CoupleHouseCount - CoupleHousesWithFood),
        "householdFoodReadyFillRatio" => Strategy.HouseholdFoodReadyFillRatio,
        "cityStressMultiplier" => 1,
        _ when Strategy.Needs.Any(n => string.Equals(n.Id, key, StringComparison.OrdinalIgnoreCase)) => NeedShortage(key) > 0 ? 1 : 0,
        _ => UnknownSymbol<double>(key)
    };

    double IFormulaContext.Identifier(string name) => Metric(name);

    /// <summary>
    /// Unknown functions are recorded as "name()" and return null, the default of double?.
    /// </summary>
    double? IFormulaContext.Function(string name, string argument) => name switch
    {
        "completed" or "trackedCompleted" => CompletedFamily(argument),
        "construction" or "trackedConstruction" => ConstructionFamily(argument),
        "reserved" => 0,
        "residentRoleCount" => RoleCount(argument),
        "stored" => Stored(argument),
        "stackSize" => catalog.StackSize(argument),
        "pendingConstructionDemand" => PendingConstructionDemand(argument),
        "needActive" => NeedShortage(argument) > 0 ? 1 : 0,
        "needShortage" => NeedShortage(argument),
        "resourceTargetShortage" => ResourceTargetShortage(argument),
        _ => UnknownSymbol<double?>(name + "()")
    };

    /// <summary>
    /// default! is 0 for double and null for double?.
    /// </summary>
    private T UnknownSymbol<T>(string symbol)
    {
        UnknownSymbols.Add(symbol);
        return default!;
    }

    /// <summary>
    /// Unknown needs and re-entrant calls return 0 without caching. If a formula throws, nothing is
    /// cached, and the finally block still restores state.
    /// </summary>
    public double NeedShortage(string needId)
    {
        if (needShortage.TryGetValue(needId, out var known)) return known;
        var def = Strategy.Needs.FirstOrDefault(n => string.Equals(n.Id, needId, StringComparison.OrdinalIgnoreCase));
        if (def is null || !evaluatingNeeds.Add(needId)) return 0;
        var priorTarget = currentTarget;
        var priorPlanned = currentPlannedSupply;
        try
        {
            // Order matters: the Shortage formula can read the target and planned supply set here.
            currentTarget = def.Target.Evaluate(this);
            currentPlannedSupply = def.PlannedSupply.Evaluate(this);
            return needShortage[needId] = Math.Max(0, def.Shortage.Evaluate(this));
        }
        finally
        {
            currentTarget = priorTarget;
            currentPlannedSupply = priorPlanned;
            evaluatingNeeds.Remove(needId);
        }
    }

    public IEnumerable<(NeedDef Need, double Shortage)> ActiveNeeds() =>
        Strategy.Needs.Select(n => (n, Shortage: NeedShortage(n.Id))).Where(x => x.Shortage > 0);

    public double ResourceTargetShortage(string targetId)
    {
        if (targetShortage.TryGetValue(targetId, out var known)) return known;
        var def = Strategy.ResourceTargets.FirstOrDefault(t => string.Equals(t.Id, targetId, StringComparison.OrdinalIgnoreCase));
        // Ceiling of the desired amount minus stock, floored at 0; desired 12.2 with 10 stored
        // gives 3. Unknown target ids are cached as 0.
        var value = def is null ? 0 : Math.Max(0,
            Math.Ceiling(def.DesiredAmount.Evaluate(this)) - Stored(def.ResourceKey));
        targetShortage[targetId] = value;
        return value;
    }

    public bool GrowthAvailable =>
        Strategy.GrowthBlockingNeeds.All(id => NeedShortage(id) <= 0) &&
        FoodStored > 0;

    public int DesiredRoleCount(RolePolicyDef policy) => DesiredRoleCount(policy, true);
    /// <summary>
    /// Without an explicit formula, contributors are summed: a capped sensor value when
    /// MaxContribution &gt; 0, otherwise Add (or 1) for any positive sensor.
    /// </summary>
    public int DesiredRoleCount(RolePolicyDef policy, bool includeScaling)
    {
        var desired = policy.DesiredCount is not null ? policy.DesiredCount.Evaluate(this) : 0.0;
        if (policy.DesiredCount is null)
        {
            foreach (var c in policy.Contributors)
            {
                var x = Sensor(c);
                if (c.MaxContribution > 0) desired += Math.Min(c.MaxContribution, x);
                else if (x > 0) desired += c.Add != 0 ? c.Add : 1;
            }
        }
        // The cap is the lowest of MaxDesiredCount, the cap formula and every satisfied max rule.
        // Minimum rules raise the desired count afterwards, but the final Min still applies the
        // cap, so the cap wins.
        var maxAllowed = (double)policy.MaxDesiredCount;
        if (policy.MaxDesiredCountFormula is not null) maxAllowed = Math.Min(maxAllowed, policy.MaxDesiredCountFormula.Evaluate(this));
        foreach (var rule in policy.MaxRules)
            if (Satisfied(rule.When)) maxAllowed = Math.Min(maxAllowed, rule.Count);
        foreach (var rule in policy.MinimumRules)
            if (Satisfied(rule.When)) desired = Math.Max(desired, rule.Count);
        // Every ResidentsPerExtraWorker residents add one worker to a non-zero demand, and
        // the cap is lifted by the same amount. Callers asking for components of the demand
        // rather than the demand itself opt out.
        if (includeScaling && desired > 0 && ResidentsPerExtraWorker > 0)
        {
            // With ResidentsPerExtraWorker 5 and 12 residents, integer division adds 2 to both the
            // desired count and the cap.
            var extra = ResidentCount / ResidentsPerExtraWorker;
            desired += extra;
            maxAllowed += extra;
        }
        // The 1e-9 stops float noise from adding a worker: 2.0000000001 gives 2, while 2.3 gives 3
        // before the cap.
        return (int)Math.Max(0, Math.Min(maxAllowed, Math.Ceiling(desired - 1e-9)));
    }
    /// <summary>
    /// Takes the highest count across all policies for the role, or 0 when none exist.
    /// </summary>
    public int DesiredRoleCount(string role, bool includeScaling = true) => Strategy.RolePolicies
        .Where(p => string.Equals(p.Role, role, StringComparison.OrdinalIgnoreCase))
        .Select(p => DesiredRoleCount(p, includeScaling)).DefaultIfEmpty(0).Max();

    /// <summary>
    /// Flag sensors return 1 or 0. An unrecognised sensor id is recorded as "sensor:&lt;id&gt;" and
    /// yields 0.
    /// </summary>
    public double Sensor(ConditionDef c)
    {
        switch (c.SensorId)
        {
            case "NeedFlag": return NeedShortage(c.NeedId) > 0 ? 1 : 0;
            case "NeedShortageCount": return NeedShortage(c.NeedId);
            case "ResourceTargetShortage": return ResourceTargetShortage(c.ResourceTargetId);
            case "ConstructionInProgress": return c.WorksiteIds.Sum(ConstructionFamily);
            case "CompletedWorksiteCount":
                return c.WorksiteTagsAll.Length > 0
                    ? CountBuildingsByTags(c.WorksiteTagsAll, completed: true)
                    : c.WorksiteIds.Sum(CompletedFamily);
            case "ConstructionInProgressByAllTags":
            {
                var byTag = CountBuildingsByTags(c.WorksiteTagsAll, completed: false);
                // Exact, non-family construction counts are used only when no tagged building is
                // under construction.
                return byTag > 0 ? byTag : c.FallbackWorksiteIds.Sum(Construction);
            }
            case "PendingConstructionDemand": return PendingConstructionDemand(c.ResourceKey);
            case "PendingDemandExceedsStored":
                var comparedKey = c.CompareResourceKey.Length > 0 ? c.CompareResourceKey : c.ResourceKey;
                return PendingConstructionDemand(c.ResourceKey) > Stored(comparedKey) ? 1 : 0;
            case "ResidentCount": return ResidentCount;
            case "ResidentRoleCount": return RoleCount(c.Role);
            case "ResidentFemaleCount": return settlement.Residents.Count(r => r.Gender == Gender.Female);
            case "ResidentMaleCount": return settlement.Residents.Count(r => r.Gender == Gender.Male);
            case "ResidentCoupleCount": return CoupleCount;
            case "SleepingResidentCount": return settlement.Residents.Count(r => r.Sleeping);
            case "GrowthReadyCoupleCount": return GrowthReadyCoupleCount;
            case "GrowthAvailability": return GrowthAvailable ? 1 : 0;
            // The threshold comes from Metric; an unknown key yields 0, so Below is false and
            // AtLeast is true.
            case "ResidentCountBelow": return ResidentCount < Metric(c.ThresholdMetricKey) ? 1 : 0;
            case "ResidentCountAtLeast": return ResidentCount >= Metric(c.ThresholdMetricKey) ? 1 : 0;
            // Gives 1 when a consuming recipe takes this resource and at least one of its worksite
            // kinds has a completed building.
            case "HasProductionRecipeConsuming": return catalog.Recipes.Any(r => r.IsConsume &&
                r.Inputs.Any(i => catalog.Matches(i, c.ResourceKey)) &&
                r.WorksiteKinds.Any(k => Completed(k) > 0)) ? 1 : 0;
            default: return UnknownSymbol<double>("sensor:" + c.SensorId);
        }
    }

    public bool Check(ConditionDef c)
    {
        var x = Sensor(c);
        // Any unrecognised comparison means x >= Threshold; equality tests use a 1e-9 tolerance.
        return c.Comparison switch
        {
            "GreaterThan" => x > c.Threshold,
            "LessThan" => x < c.Threshold,
            "LessThanOrEqual" => x <= c.Threshold,
            "Equal" or "Equals" => Math.Abs(x - c.Threshold) < 1e-9,
            "NotEqual" => Math.Abs(x - c.Threshold) >= 1e-9,
            _ => x >= c.Threshold
        };
    }
    /// <summary>
    /// Empty groups pass; All requires every condition and nested group to hold, otherwise any one
    /// suffices.
    /// </summary>
    public bool Satisfied(ConditionGroup group) => group.IsEmpty ||
        (group.All
            ? group.Conditions.Select(Check).Concat(group.Groups.Select(Satisfied)).All(x => x)
            : group.Conditions.Select(Check).Concat(group.Groups.Select(Satisfied)).Any(x => x));

    /// <summary>
    /// Goals are visited in SequenceOrder and filtered by controller and relevance; each available
    /// action becomes one directive.
    /// </summary>
    public List<TownDirective> Directives(string controller = "TownCenter")
    {
        var result = new List<TownDirective>();
        foreach (var goal in Strategy.Goals.OrderBy(g => g.SequenceOrder))
        {
            if (!string.Equals(goal.Controller, controller, StringComparison.OrdinalIgnoreCase) || !Satisfied(goal.Relevance)) continue;
            foreach (var action in goal.Actions)
            {
                if (!Satisfied(action.Availability)) continue;
                result.Add(new TownDirective
                {
                    GoalId = goal.Id,
                    Action = action,
                    Priority = action.Priority,
                    TargetWorksiteIds = ResolveTargets(action)
                });
            }
        }
        // List.Sort is unstable, so directives with equal priority may not keep goal order.
        result.Sort((a, b) => b.Priority.CompareTo(a.Priority));
        return result;
    }

    /// <summary>
    /// Three tiers, each used only if the previous one found nothing: fallback worksites for short
    /// needs, then storage worksites preferred by active needs for build_storage actions, then the
    /// action's static targets. Duplicates are not removed.
    /// </summary>
    private List<string> ResolveTargets(StrategyActionDef action)
    {
        var result = new List<string>();
        foreach (var conditional in action.ConditionalTargets)
        {
            if (conditional.FallbackWorksiteId.Length > 0 && NeedShortage(conditional.NeedId) > 0)
            {
                result.Add(conditional.FallbackWorksiteId);
            }
        }
        if (result.Count == 0 && string.Equals(action.Kind, "build_storage", StringComparison.OrdinalIgnoreCase))
        {
            foreach (var (need, _) in ActiveNeeds())
            {
                var candidate = need.PreferredWorksiteId.Length > 0
                    ? need.PreferredWorksiteId : (need.RelatedWorksiteIds.FirstOrDefault() ?? "");
                if (candidate.Length > 0 && catalog.Worksites.TryGetValue(candidate, out var def) && def.IsStorage)
                {
                    result.Add(candidate);
                }
            }
        }
        if (result.Count == 0)
        {
            result.AddRange(action.TargetWorksiteIds);
        }
        return result;
    }
}
