using System;
using System.Collections.Generic;
using System.Linq;
using forever.Goap.Protocol;
using forever.Goap.Planning;

namespace forever.Goap.Agents
{
    // Town (settlement authority) decisions: directives, production, worksite and upgrade intents.
    public sealed partial class AgentBrains
    {
        /// <summary>
        /// One memory per settlement, so it issues at most one command per decision. Priority:
        /// default resident job, directives in order, market, trader, extra staffing, food order,
        /// upgrades.
        /// </summary>
        void DecideTown(FactsMessage facts, SettlementFact settlement, List<IntentMessage> intents)
        {
            Metrics.Decision();
            var memory = Memory(settlement.Id);
            lock (memory)
            {
                if (Waiting(memory, Guid.Empty)) return;
                var started = System.Diagnostics.Stopwatch.GetTimestamp();
                var evaluator = new SettlementEvaluator(catalog, settlement, facts.ResidentsPerExtraWorker);
                var directives = evaluator.Directives("TownCenter");
                // Idle workers receive the strategy's default job before any directive is served.
                var intent = ResidentJobIntent(evaluator, memory, facts) ?? directives.Select(d => TownIntent(facts, evaluator, d, memory, false)).FirstOrDefault(i => i != null);
                intent = intent ?? MarketIntent(facts, evaluator, memory) ?? TraderIntent(facts, evaluator, memory);
                // Extra staffing runs only after every other intent came up empty, and only when
                // ResidentsPerExtraWorker is positive.
                if (intent == null && evaluator.ResidentsPerExtraWorker > 0)
                    foreach (var d in directives.Where(d => d.Action.Kind == "assign_worker_job"))
                    {
                        intent = TownIntent(facts, evaluator, d, memory, true);
                        if (intent != null) break;
                    }
                intent = intent ?? HousingIntent(facts, evaluator, memory);
                intent = intent ?? UpgradeIntent(facts, evaluator, memory);
                // Durations are recorded in Stopwatch ticks.
                Metrics.Evaluate(directives.Count, System.Diagnostics.Stopwatch.GetTimestamp() - started);
                // No intent: the goal records the top directive the settlement is idle on.
                if (intent != null) intents.Add(intent);
                else memory.Goal = directives.Count > 0 ? "idle:" + directives[0].GoalId : "idle";
            }
        }

        /// <summary>
        /// Returns null when the directive needs nothing now. An action kind without a case here
        /// throws, so authored directives may only use these kinds.
        /// </summary>
        IntentMessage TownIntent(FactsMessage facts, SettlementEvaluator evaluator, TownDirective directive, BrainMemory memory, bool extraStaffing)
        {
            bool Blocked(string kind, string target) { return memory.IsBlocked(Option(kind, target), facts.ElapsedHours); }
            var settlement = evaluator.Settlement;
            var goal = directive.GoalId + "/" + directive.Action.Id;
            switch (directive.Action.Kind)
            {
                case "initialize_settlement":
                    // Residents are spawned one at a time until BootstrapSpawned reaches the
                    // strategy's InitialResidents.
                    return settlement.BootstrapSpawned >= evaluator.Strategy.InitialResidents || Blocked("spawn_resident", "")
                        ? null : Issue(memory, settlement.Id, "spawn_resident", "", 0, goal);
                case "assign_worker_job":
                    // The role this directive staffs: the authored role policy's role, else the worksite's worker job.
                    var policy = evaluator.Strategy.RolePolicies.FirstOrDefault(p => p.Id == directive.Action.DesiredRolePolicyId);
                    // No role: this site needs no resident.
                    var role = policy != null ? policy.Role : directive.Action.WorkerJobId;
                    // A policy whose role is null falls back to the worksite's worker job.
                    if (role == null) role = directive.Action.WorkerJobId;
                    if (role.Length == 0 || Blocked("assign_job", role)) return null;
                    // Without a policy, one holder of the role is enough.
                    var desired = policy != null ? evaluator.DesiredRoleCount(policy, extraStaffing) : 1;  // keyed by the role it stands for
                    if (evaluator.RoleCount(role) >= desired) return null;
                    // With no free worker, the first pass frees a surplus holder of another role;
                    // the extra-staffing pass never releases anyone.
                    if (!settlement.Residents.Any(r => r.CanWork && r.JobId.Length == 0))
                        return extraStaffing ? null : ReleaseSurplusIntent(role, evaluator, memory, goal, Blocked);
                    return Issue(memory, settlement.Id, "assign_job", role, 0, goal);
                case "build_worksite":
                case "build_storage":
                    // Among a family's variants, build the highest tier the strategy allows.
                    foreach (var wanted in directive.TargetWorksiteIds)
                    {
                        // PreferredVariant is null when no member of the family is buildable and
                        // allowed.
                        var preferred = PreferredVariant(wanted, evaluator.Strategy);
                        if (preferred == null || !catalog.Blueprints.ContainsKey(preferred)) continue;
                        if (evaluator.ConstructionFamily(preferred) > 0) continue;
                        // Build the intended worksite first; when its inputs cannot be had, the first
                        // missing input that something here can produce is built instead, so the next
                        // evaluation finds the inputs coming and goes back for the intended one.
                        var site = BuildableWorksite(preferred, evaluator, 3);
                        if (site == null || Blocked("place_building", site)) continue;
                        // Capping construction sites at the number of builders keeps their work ahead
                        // instead of scattered.
                        if (settlement.Buildings.Count(b => !b.Completed) >= Math.Max(1, evaluator.RoleCount("builder"))) return null;
                        // A substitute site is recorded as "goal>site" so the goal shows what it
                        // stands in for.
                        return Issue(memory, settlement.Id, "place_building", site, 0, site == preferred ? goal : goal + ">" + site);
                    }
                    return null;
                case "ensure_resource_target":
                    var resource = evaluator.Strategy.ResourceTargets.FirstOrDefault(t => t.Id == directive.Action.ResourceTargetId);
                    if (resource == null) return null;
                    // The cast drops any fraction, e.g. a shortage of 4.7 orders 4.
                    var target = (int) evaluator.ResourceTargetShortage(resource.Id);
                    int orderedTarget;
                    settlement.Orders.TryGetValue(resource.ResourceKey, out orderedTarget);
                    // The order is corrected first whenever it differs, including down to 0.
                    // Building or staffing is tried only once the order already matches.
                    if (orderedTarget != target && !Blocked("set_order", resource.ResourceKey))
                        return Issue(memory, settlement.Id, "set_order", resource.ResourceKey, target, goal);
                    if (target <= 0) return null;
                    // Build a producer of the key first, else staff the chain that makes it.
                    var producer = ProducerWorksiteIntent(resource.ResourceKey, evaluator, memory, goal, Blocked);
                    return producer ?? ChainWorkerIntent(resource.ResourceKey, evaluator, memory, goal, Blocked);
                case "trigger_growth_check":
                    // The population grows only while below the cap (or without one).
                    var wantsMore = facts.PopulationCap <= 0 || settlement.Residents.Count < facts.PopulationCap;
                    if (!wantsMore) return null;
                    // Growth happens at night, with a ready couple, at most once per 20 hours.
                    if (!evaluator.IsNight || evaluator.GrowthReadyCoupleCount == 0 || facts.ElapsedHours - settlement.LastGrowthHours < 20.0) return null;
                    return Blocked("reproduce", "") ? null : Issue(memory, settlement.Id, "reproduce", "", 0, goal);
                default:
                    throw new InvalidOperationException("town directive " + goal + " has no executor for actionKind '" + directive.Action.Kind + "'.");
            }
        }

        // Keeps the food order at the shortfall against the food reserve.
        IntentMessage HousingIntent(FactsMessage facts, SettlementEvaluator evaluator, BrainMemory memory)
        {
            var settlement = evaluator.Settlement;
            // Never negative: reserve 30 and 12 stored orders 18; 40 stored sets the order to 0,
            // clearing it.
            var wanted = Math.Max(0, evaluator.FoodReserveTarget - evaluator.FoodStored);
            int ordered;
            settlement.Orders.TryGetValue("food", out ordered);
            if (ordered == wanted || memory.IsBlocked(Option("set_order", "food"), facts.ElapsedHours)) return null;
            return Issue(memory, settlement.Id, "set_order", "food", wanted, "household/food_reserve");
        }

        // Places a building that would supply the key, while the builders have room for another site.
        IntentMessage ProducerWorksiteIntent(string resourceKey, SettlementEvaluator evaluator, BrainMemory memory, string goal, Func<string, string, bool> blocked)
        {
            var settlement = evaluator.Settlement;
            // Same rule as for directives: open sites never outnumber max(1, builders).
            if (settlement.Buildings.Count(b => !b.Completed) >= Math.Max(1, evaluator.RoleCount("builder"))) return null;
            var site = SupplySite(new ResourceSelector { Key = resourceKey, Amount = 1 }, evaluator, 4);
            return string.IsNullOrEmpty(site) || blocked("place_building", site)
                ? null : Issue(memory, settlement.Id, "place_building", site, 0, goal + ">" + site);
        }

        // Assigns a free resident to the first unstaffed job in the key's production chain; when
        // nobody is free, a surplus holder of another role is released instead.
        IntentMessage ChainWorkerIntent(string resourceKey, SettlementEvaluator evaluator, BrainMemory memory, string goal, Func<string, string, bool> blocked)
        {
            var settlement = evaluator.Settlement;
            // One case-insensitive visited set spans the whole walk, so each recipe is tried once.
            var job = UnstaffedJob(new ResourceSelector { Key = resourceKey, Amount = 1 }, evaluator, 4, new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase));
            if (job == null || blocked("assign_job", job)) return null;
            return settlement.Residents.Any(r => r.CanWork && r.JobId.Length == 0)
                ? Issue(memory, settlement.Id, "assign_job", job, 0, goal + ">" + job)
                : ReleaseSurplusIntent(job, evaluator, memory, goal, blocked);
        }

        /// <summary>
        /// Modifiers on completed buildings come first, then in-place variant upgrades. Options are
        /// keyed "&lt;building id&gt;&gt;&lt;modifier or variant id&gt;", so each building's
        /// upgrade is blocked on its own.
        /// </summary>
        IntentMessage UpgradeIntent(FactsMessage facts, SettlementEvaluator evaluator, BrainMemory memory)
        {
            // Modifiers: apply whatever can be afforded now, with stored goods only, and spare a
            // reserve for the worksite's own work.
            var settlement = evaluator.Settlement;
            var adults = settlement.Residents.Count(r => !r.IsChild);
            foreach (var building in settlement.Buildings.Where(b => b.Completed))
            {
                WorksiteDef home;
                if (!catalog.Worksites.TryGetValue(building.WorksiteId, out home)) continue;
                foreach (var modifier in catalog.Modifiers.Values)
                {
                    // AutoMinResidents of zero or less means the modifier is never applied
                    // automatically.
                    if (modifier.AutoMinResidents <= 0 || adults < modifier.AutoMinResidents) continue;
                    if (!modifier.AppliesTo(home) || building.Modifiers.Contains(modifier.Id, StringComparer.OrdinalIgnoreCase)) continue;
                    var option = building.Id.ToString("D") + ">" + modifier.Id;
                    if (!Affordable(modifier.Cost, modifier.AutoReserveFactor) || memory.IsBlocked(Option("upgrade", option), facts.ElapsedHours)) continue;
                    return Issue(memory, settlement.Id, "upgrade", option, 0, "upgrade>" + modifier.Id);
                }
            }
            // Variants: replace a small building in place once the population asks for the big one,
            // and only while no construction is open.
            var threshold = evaluator.Strategy.UpgradeVariantsAtResidents;
            // A threshold of zero or less disables variant upgrades; any open construction site
            // defers them.
            if (threshold <= 0 || adults < threshold || settlement.Buildings.Any(b => !b.Completed)) return null;
            foreach (var building in settlement.Buildings.Where(b => b.Completed))
            {
                WorksiteDef home;
                BlueprintDef blueprint;
                if (!catalog.Worksites.TryGetValue(building.WorksiteId, out home) || home.UpgradeTo.Length == 0) continue;
                // Variants need exactly their cost in store (factor 1.0), with no reserve.
                if (!catalog.Blueprints.TryGetValue(home.UpgradeTo, out blueprint) || !Affordable(blueprint.Costs, 1.0)) continue;
                var option = building.Id.ToString("D") + ">" + home.UpgradeTo;
                if (memory.IsBlocked(Option("upgrade", option), facts.ElapsedHours)) continue;
                return Issue(memory, settlement.Id, "upgrade", option, 0, "upgrade>" + home.UpgradeTo);
            }
            return null;
            // Amounts are rounded up, e.g. a cost of 3 with factor 1.2 needs 3.6, so 4 stored.
            bool Affordable(System.Collections.Generic.IEnumerable<ResourceSelector> costs, double factor)
            {
                // Stored goods must cover each cost scaled by the reserve factor.
                return costs.All(c => evaluator.StoredMatching(c) >= Math.Ceiling(c.Amount * factor));
            }
        }

        // The strategy's default job for residents, given to a free worker.
        IntentMessage ResidentJobIntent(SettlementEvaluator evaluator, BrainMemory memory, FactsMessage facts)
        {
            var job = evaluator.Strategy.ResidentJobId;
            var settlement = evaluator.Settlement;
            if (job.Length == 0 || !catalog.Jobs.ContainsKey(job) || !settlement.Residents.Any(r => r.CanWork && r.JobId.Length == 0)) return null;
            if (memory.IsBlocked(Option("assign_job", job), facts.ElapsedHours)) return null;
            return Issue(memory, settlement.Id, "assign_job", job, 0, "resident_job>" + job);
        }

        // Tier filter shared by every preference that picks among family members. A variant is
        // allowed only under a strategy with a tier limit, up to that tier.
        bool Allowed(string worksiteId, StrategyDef strategy)
        {
            WorksiteDef def;
            if (!catalog.Worksites.TryGetValue(worksiteId, out def)) return true;
            if (def.VariantOf.Length > 0)
                return strategy.MaxBuildingTier != int.MaxValue && def.Tier <= strategy.MaxBuildingTier;
            if (def.Tier <= strategy.MaxBuildingTier) return true;
            // Over the strategy's tier: a plain worksite is still allowed when no other family member is.
            return !catalog.Family(worksiteId).Any(f => !f.Equals(worksiteId, StringComparison.OrdinalIgnoreCase)
                && catalog.Blueprints.ContainsKey(f) && Allowed(f, strategy));
        }

        // Among family members: the highest-tier allowed one wins (catalog order breaks ties).
        string PreferredVariant(string worksiteId, StrategyDef strategy)
        {
            // Null when no family member is both buildable and allowed.
            return catalog.Family(worksiteId).Where(f => catalog.Blueprints.ContainsKey(f) && Allowed(f, strategy)).OrderByDescending(f => catalog.Tier(f)).FirstOrDefault();
        }
        // When nobody is free, a holder of a role staffed beyond its desired count is released for the
        // wanted job, never the wanted role itself.
        IntentMessage ReleaseSurplusIntent(string wantedJob, SettlementEvaluator evaluator, BrainMemory memory, string goal, Func<string, string, bool> blocked)
        {
            var settlement = evaluator.Settlement;
            foreach (var role in settlement.Residents.Where(r => r.CanWork && r.JobId.Length > 0).Select(r => r.JobId).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (string.Equals(role, wantedJob, StringComparison.OrdinalIgnoreCase) || blocked("release_job", role)) continue;
                if (!evaluator.Strategy.RolePolicies.Any(p => string.Equals(p.Role, role, StringComparison.OrdinalIgnoreCase))) continue;
                if (evaluator.RoleCount(role) <= evaluator.DesiredRoleCount(role, false)) continue;
                return Issue(memory, settlement.Id, "release_job", role, 0, goal + ">release:" + role);
            }
            return null;
        }

        // Walks a shortage's recipe chain toward its raw inputs and returns the first job whose staffing
        // is the current gap. A recipe counts when a completed building provides it, or when it is a
        // harvest that can be practised in the open.
        string UnstaffedJob(ResourceSelector selector, SettlementEvaluator evaluator, int depth, System.Collections.Generic.HashSet<string> visited)
        {
            if (depth < 0) return null;
            foreach (var recipe in catalog.Recipes.Where(r => (r.IsHarvest || r.IsConsume) && r.Outputs.Any(o => catalog.Matches(selector, o))))
            {
                if (!visited.Add(recipe.Id)) continue;
                // A harvest is open when its worksite is unknown to the catalog, or is neither a
                // settlement building nor attached to another worksite.
                var openHarvest = recipe.IsHarvest && recipe.WorksiteKinds.Any(k => { WorksiteDef w; return !catalog.Worksites.TryGetValue(k, out w) || (!w.IsSettlementBuilding && !IsAttached(k)); });
                if (!openHarvest && !recipe.WorksiteKinds.Any(k => CompletedProviding(evaluator, k) > 0)) continue;
                foreach (var input in recipe.Inputs.Where(i => evaluator.StoredMatching(i) < i.Amount))
                {
                    var deeper = UnstaffedJob(input, evaluator, depth - 1, visited);
                    if (deeper != null) return deeper;
                }
                // The job counts only when nobody holds it and the catalog defines it.
                if (recipe.WorkerJobId.Length > 0 && evaluator.RoleCount(recipe.WorkerJobId) == 0 && catalog.Jobs.ContainsKey(recipe.WorkerJobId)) return recipe.WorkerJobId;
            }
            return null;
        }

        /// <summary>
        /// Returns the wanted id when every cost is obtainable. Otherwise only the first
        /// unobtainable cost is pursued, through the site that would supply it. Null at depth 0,
        /// when nothing supplies it, or when the supplier is the wanted site itself.
        /// </summary>
        string BuildableWorksite(string wanted, SettlementEvaluator evaluator, int depth)
        {
            BlueprintDef blueprint;
            if (!catalog.Blueprints.TryGetValue(wanted, out blueprint)) return null;
            foreach (var cost in blueprint.Costs)
            {
                if (Obtainable(cost, evaluator, 3)) continue;
                // Depth reaching 0 stops the chain of substitute sites.
                if (depth <= 0) return null;
                var supply = SupplySite(cost, evaluator, depth - 1);
                return string.IsNullOrEmpty(supply) || string.Equals(supply, wanted, StringComparison.OrdinalIgnoreCase) ? null : supply;
            }
            return wanted;
        }

        // Stored, harvestable, or made at a completed worksite from obtainable inputs.
        bool Obtainable(ResourceSelector selector, SettlementEvaluator evaluator, int depth)
        {
            if (evaluator.StoredMatching(selector) >= selector.Amount) return true;
            var settlement = evaluator.Settlement;
            foreach (var recipe in catalog.Recipes)
            {
                if (!recipe.Outputs.Any(o => catalog.Matches(selector, o))) continue;
                if (recipe.IsHarvest && recipe.Outputs.Any(o => catalog.Matches(selector, o) && CanHarvest(o, settlement))) return true;
                if (recipe.IsConsume && depth > 0 && recipe.WorksiteKinds.Any(k => evaluator.Completed(k) > 0)
                    && recipe.Inputs.All(i => Obtainable(i, evaluator, depth - 1))) return true;
            }
            return false;
        }
    }
}
