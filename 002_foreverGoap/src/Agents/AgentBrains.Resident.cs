/*
 * Chooses each resident's next command from the game's facts. Eating, sleep, travel, market trade
 * and production work are tried in that order before leisure, which covers storing, helping player
 * sites, company and wandering; the first intent found is returned. Eating and work are GOAP
 * searches whose fact values come from the actor, its settlement and the options blocked in the
 * actor's memory, and only the first planned action is issued. Construction support walks the
 * catalog's recipe chains to find raw inputs to gather or a building that would supply a missing
 * material. Every choice goes through Issue, so Waiting then holds the actor while the command is
 * pending.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using forever.Goap.Protocol;
using forever.Goap.Planning;

namespace forever.Goap.Agents
{
    // Resident decisions: personal needs, social ties, worksite work and help at player sites.
    public sealed partial class AgentBrains
    {
        /// <summary>
        /// Hunger counts upward and energy downward: hunger of 0.55 or more is hungry and 0.8 or
        /// more starving, while energy below 0.15 is tired.
        /// </summary>
        public const float HungryThreshold = 0.55f, StarvingThreshold = 0.8f, TiredThreshold = 0.15f;

        /// <summary>
        /// Runs under the actor's memory lock so OnResult cannot change the same memory
        /// mid-decision. The branches are tried in priority order and each returns as soon as it
        /// yields an intent; null means the actor is held by a pending command or every option on
        /// the way was blocked.
        /// </summary>
        IntentMessage DecideResident(FactsMessage facts, ActorFact actor, SettlementFact settlement)
        {
            Metrics.Decision();
            var memory = Memory(actor.Id);
            lock (memory)
            {
                // A reported result is applied only once: LastProcessedResult records the command
                // already resolved, so facts that keep repeating the same status do not block or
                // unblock its option again.
                if (actor.LastCommand != memory.LastProcessedResult) { Resolve(memory, actor.LastCommand, actor.LastStatus, facts.ElapsedHours); memory.LastProcessedResult = actor.LastCommand; }
                // Passing the actor's state version lets an unacknowledged command keep holding
                // the actor only while that version is unchanged.
                if (Waiting(memory, actor.ActiveCommand, actor.StateVersion)) return null;
                var local = actor.LocalHour;
                var night = SimTime.IsNight(local);
                // Carried food is checked here as well as in PlanEat because it lifts the
                // tiredness gate just below.
                var carryingFood = actor.CarryAmount > 0 && catalog.IsFood(actor.CarryKey);
                // A body too tired to act still eats when it carries food or is starving.
                if (actor.Energy >= TiredThreshold || carryingFood || actor.Hunger >= StarvingThreshold)
                    if ((actor.Hunger >= HungryThreshold || actor.Hunger >= 0.35f && night) && PlanEat(facts, actor, settlement, memory) is IntentMessage fed) return fed;
                // Sleep comes at night until energy reaches 0.95, or at any hour once energy drops
                // below TiredThreshold; for example energy 0.9 sleeps at night but not by day,
                // while 0.1 sleeps either way.
                if ((night && actor.Energy < 0.95f) || actor.Energy < TiredThreshold)
                {
                    // Non-food goods are stored before sleeping; carried food is left alone so it
                    // can still be eaten. When depositing or sleeping is blocked, the decision
                    // falls through to travel, work and leisure.
                    if (actor.CarryAmount > 0 && settlement != null && !catalog.IsFood(actor.CarryKey) && !memory.IsBlocked(Option("deposit", ""), facts.ElapsedHours))
                        return Issue(memory, actor.Id, "deposit", "", actor.CarryAmount, "sleep/store_carry", actor.StateVersion);
                    if (!memory.IsBlocked(Option("sleep", ""), facts.ElapsedHours)) return Issue(memory, actor.Id, "sleep", "", 0, "sleep", actor.StateVersion);
                }
                // A traveller outside any settlement resumes travel; the game decides where the leg goes.
                if (actor.Traveling && settlement == null && !memory.IsBlocked(Option("travel", ""), facts.ElapsedHours))
                    return Issue(memory, actor.Id, "travel", "", 0, actor.TravelLeader ? "travel/leg" : "travel/follow", actor.StateVersion);
                // Work hours are read from the actor's local hour, not a global clock.
                var workHour = SimTime.IsWorkHour(local);
                // Only an actor able to work and inside a settlement tries trade or production;
                // others go straight to leisure.
                if (actor.CanWork && settlement != null)
                {
                    // Work hours: trade first, then production.
                    if (workHour && MarketWork(facts, actor, settlement, memory) is IntentMessage trade) return trade;
                    // Reached only when MarketWork returns null, for example for a non-trader or
                    // while the trade cooldown runs.
                    if (workHour && PlanWork(facts, actor, settlement, memory) is IntentMessage work) return work;
                }
                // Leisure also runs outside work hours and for actors with no settlement.
                return Leisure(facts, actor, settlement, memory);
            }
        }

        /// <summary>
        /// Returns null only when wandering is blocked; otherwise some intent always comes out.
        /// </summary>
        IntentMessage Leisure(FactsMessage facts, ActorFact actor, SettlementFact settlement, BrainMemory memory)
        {
            // Store what is carried, help a player site, find company, else wander.
            if (actor.CarryAmount > 0 && settlement != null && !memory.IsBlocked(Option("deposit", ""), facts.ElapsedHours))
                return Issue(memory, actor.Id, "deposit", "", actor.CarryAmount, "leisure/store_carry", actor.StateVersion);
            // A helper must not be lonely, matching the Social of at most 0.5 that
            // PlanHelpPlayerSite requires of every candidate, so the actor can rank among the
            // chosen helpers.
            if (actor.CanWork && settlement != null && actor.Social <= 0.5f && PlanHelpPlayerSite(facts, actor, settlement, memory) is IntentMessage help) return help;
            // Company is sought when lonely, or by an adult without a partner.
            var wantsToSocialize = actor.Social > 0.5f || (actor.PartnerId == Guid.Empty && !actor.IsChild);
            // The nearest other resident within SocialSearchRadius who is awake, free or already
            // conversing, neither hungry nor tired, and open to company; equal distances go to the
            // lower id so the same pick repeats. A target is found even when this actor wants no
            // company, but is then ignored.
            var target = settlement == null ? null : settlement.Residents
                .Where(r => r.Id != actor.Id && !r.Sleeping && (!r.Busy || r.Conversing) && r.Hunger < HungryThreshold && r.Energy >= TiredThreshold
                    && (r.Conversing || r.Social > 0.5f || (!r.IsChild && r.PartnerId == Guid.Empty))
                    && Vec3.Distance(actor.Position, r.Position) <= SocialSearchRadius)
                .OrderBy(r => Vec3.Distance(actor.Position, r.Position))
                .ThenBy(r => r.Id)
                .FirstOrDefault();
            // The 32-digit id form doubles as the option target, so a failed socialize blocks only
            // this pairing.
            var targetId = target == null ? "" : target.Id.ToString("N");
            // The goal label depends on who is asked: children play, a target already talking
            // means joining a conversation, and an adult without a partner looks for one.
            if (target != null && wantsToSocialize && !memory.IsBlocked(Option("socialize", targetId), facts.ElapsedHours))
                return Issue(memory, actor.Id, "socialize", targetId, 0,
                    actor.IsChild ? "leisure/play_learn"
                        : target.Conversing ? "social/conversation"
                        : actor.PartnerId == Guid.Empty ? "social/find_partner" : "social/partner", actor.StateVersion);
            // Outside a settlement, wandering is migration.
            if (memory.IsBlocked(Option("wander", ""), facts.ElapsedHours)) return null;
            // Outside a settlement the same wander command is labelled as migration.
            return Issue(memory, actor.Id, "wander", "", 0, settlement == null ? "wander/migrate" : "leisure/stroll", actor.StateVersion);
        }

        // Player-task support: a free, capable resident of a suitable job may help a player site within
        // PlayerHelpRadius by constructing it.
        IntentMessage PlanHelpPlayerSite(FactsMessage facts, ActorFact actor, SettlementFact settlement, BrainMemory memory)
        {
            // Nothing is helped unless the settlement has player sites and its strategy accepts
            // foreign builds.
            if (settlement.PlayerSites.Count == 0 || !catalog.Strategy(settlement.StrategyId).AcceptsForeignBuilds) return null;
            // The actor itself must hold a suitable job and be neither hungry nor tired.
            if (!SuitablePlayerHelper(actor.JobId) || actor.Hunger >= HungryThreshold || actor.Energy < TiredThreshold) return null;
            // Stock not already needed by the settlement's own construction is the surplus a helper
            // may draw on.
            var surplus = new Dictionary<string, int>(settlement.Stock, StringComparer.OrdinalIgnoreCase);
            // Each unfinished own building reserves what it still owes: its cost amount minus what
            // was delivered, where a cost with no delivery entry counts as nothing delivered.
            // Buildings without a blueprint reserve nothing.
            foreach (var own in settlement.Buildings.Where(b => !b.Completed))
            {
                BlueprintDef ownPlan;
                if (!catalog.Blueprints.TryGetValue(own.WorksiteId, out ownPlan)) continue;
                for (var i = 0; i < ownPlan.Costs.Count; i++)
                {
                    var pending = ownPlan.Costs[i].Amount - (i < own.Delivered.Count ? own.Delivered[i] : 0);
                    // The matching keys are copied first because surplus is changed inside the
                    // loop. For example, a cost of 10 with 4 delivered leaves 6 pending; against 8
                    // stored of a matching key the surplus becomes 2, and further matching keys
                    // are drained only if the first ran short.
                    foreach (var key in surplus.Keys.Where(k => catalog.Matches(ownPlan.Costs[i], k)).ToList())
                    {
                        if (pending <= 0) break;
                        var used = Math.Min(pending, surplus[key]);
                        surplus[key] -= used;
                        pending -= used;
                    }
                }
            }
            // Sites are tried nearest first; the first one the actor may help and that is not
            // blocked wins.
            foreach (var site in settlement.PlayerSites.OrderBy(p => Vec3.Distance(p.Position, actor.Position)))
            {
                if (Vec3.Distance(site.Position, actor.Position) > PlayerHelpRadius) continue;
                // Residents already constructing here fill helper places before any new one is
                // picked.
                var helpers = settlement.Residents.Count(r => r.Task == "construct" && r.SiteId == site.Id);
                // A site that already has MaxPlayerSiteHelpers constructors gets no more.
                if (helpers >= MaxPlayerSiteHelpers) continue;
                // Only the nearest eligible residents fill the open helper places.
                if (!settlement.Residents.Where(r => r.CanWork && !r.Sleeping && !r.Busy && SuitablePlayerHelper(r.JobId) && r.Hunger < HungryThreshold && r.Energy >= TiredThreshold
                            && r.Social <= 0.5f && r.CarryAmount == 0 && Vec3.Distance(site.Position, r.Position) <= PlayerHelpRadius)
                    .OrderBy(r => Vec3.Distance(site.Position, r.Position)).ThenBy(r => r.Id).Take(MaxPlayerSiteHelpers - helpers).Any(r => r.Id == actor.Id)) continue;
                BlueprintDef plan;
                if (!catalog.Blueprints.TryGetValue(site.WorksiteId, out plan)) continue;
                // Each tool the blueprint lists must be stocked at its amount, or at one when the
                // amount is zero or less; tools count against the whole stock, not the surplus.
                if (plan.Tools.Any(t => settlement.Stock.Where(x => catalog.Matches(t, x.Key)).Sum(x => x.Value) < Math.Max(1, t.Amount))) continue;
                // Help is offered only where some cost is still owed and the surplus computed
                // above holds a positive amount of a matching key.
                if (!plan.Costs.Select((c, i) => new { c, i }).Any(x => x.c.Amount > (x.i < site.Delivered.Count ? site.Delivered[x.i] : 0) && surplus.Any(e => e.Value > 0 && catalog.Matches(x.c, e.Key)))) continue;
                var siteId = site.Id.ToString("");
                // A blocked construct on this site moves on to the next nearest site rather than
                // ending the search.
                if (!memory.IsBlocked(Option("construct", siteId), facts.ElapsedHours))
                    return Issue(memory, actor.Id, "construct", siteId, 0, "help/player_site", actor.StateVersion);
            }
            return null;
        }

        // Roles a free person may help a player site as: none (anyone able), builder, hauler.
        internal static bool SuitablePlayerHelper(string jobId)
        {
            // An empty job id counts as no job; the role names are compared without regard to
            // case.
            return jobId.Length == 0 || string.Equals(jobId, "builder", StringComparison.OrdinalIgnoreCase)
                || string.Equals(jobId, "hauler", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The eat domain is built once and shared by every resident through the domains cache;
        /// PlanEat only supplies fresh fact values.
        /// </summary>
        GoapDomain EatDomain
        {
            get
            {
                return domains.GetOrAdd("eat", _ =>
                {
                    // stock_food is an Int fact bounded to 0..1, so the -1 effect of withdraw_food
                    // leaves 0 and a second withdrawal cannot be planned.
                    var facts = new[] {
                        new FactDefinition("carry_food", FactKind.Bool, 0, 1), new FactDefinition("carry_other", FactKind.Bool, 0, 1),
                        new FactDefinition("stock_food", FactKind.Int, 0, 1), new FactDefinition("wild_food", FactKind.Bool, 0, 1),
                        new FactDefinition("has_storage", FactKind.Bool, 0, 1), new FactDefinition("fed", FactKind.Bool, 0, 1),
                    };
                    // Costs decide the plan: eating carried food costs 1, storing a foreign carry
                    // 2, withdrawing 2 and foraging 6. A resident holding stone in a settlement
                    // with food in store plans store_carry, withdraw_food, eat_carried for 5;
                    // foraging wins only without usable stock. Withdrawing and foraging need empty
                    // hands, so with foreign goods and no storage no plan exists.
                    var actions = new[] {
                        new ActionDefinition("eat_carried", "eat", "", 1, 1.0,
                            new[]{ new FactCondition("carry_food", Comparison.Equal, 1) },
                            new[]{ new FactEffect("fed", EffectKind.Set, 1), new FactEffect("carry_food", EffectKind.Set, 0) }),
                        new ActionDefinition("store_carry", "deposit", "", 0, 2.0,
                            new[]{ new FactCondition("carry_other", Comparison.Equal, 1), new FactCondition("has_storage", Comparison.Equal, 1) },
                            new[]{ new FactEffect("carry_other", EffectKind.Set, 0) }),
                        new ActionDefinition("withdraw_food", "withdraw", "food", 1, 2.0,
                            new[]{ new FactCondition("stock_food", Comparison.AtLeast, 1), new FactCondition("carry_food", Comparison.Equal, 0), new FactCondition("carry_other", Comparison.Equal, 0) },
                            new[]{ new FactEffect("carry_food", EffectKind.Set, 1), new FactEffect("stock_food", EffectKind.Add, -1) }),
                        new ActionDefinition("forage_food", "gather", "food", 1, 6.0,
                            new[]{ new FactCondition("wild_food", Comparison.Equal, 1), new FactCondition("carry_food", Comparison.Equal, 0), new FactCondition("carry_other", Comparison.Equal, 0) },
                            new[]{ new FactEffect("carry_food", EffectKind.Set, 1) }),
                    };
                    // The goal is met only through eat_carried, the sole action that sets fed.
                    return new GoapDomain("resident-eat-1", facts, actions, new GoalDefinition("fed", new[] { new FactCondition("fed", Comparison.Equal, 1) }));
                });
            }
        }

        /// <summary>
        /// Blocked options are folded into the fact values, so a withdraw, gather or deposit that
        /// recently failed drops out of the search instead of being retried.
        /// </summary>
        IntentMessage PlanEat(FactsMessage facts, ActorFact actor, SettlementFact settlement, BrainMemory memory)
        {
            var carryingFood = actor.CarryAmount > 0 && catalog.IsFood(actor.CarryKey);
            // Settlement stock counts only while withdrawing food is not blocked.
            var stockFood = settlement != null && !memory.IsBlocked(Option("withdraw", "food"), facts.ElapsedHours)
                && settlement.Stock.Any(s => s.Value > 0 && catalog.IsFood(s.Key)) ? 1 : 0;
            // Wild food counts as reachable only for an actor able to work, and storage only
            // inside a settlement.
            var values = new Dictionary<string, int>
            {
                ["carry_food"] = carryingFood ? 1 : 0,
                ["carry_other"] = actor.CarryAmount > 0 && !carryingFood ? 1 : 0,
                ["stock_food"] = stockFood,
                ["wild_food"] = actor.CanWork && !memory.IsBlocked(Option("gather", "food"), facts.ElapsedHours) ? 1 : 0,
                ["has_storage"] = settlement != null && !memory.IsBlocked(Option("deposit", ""), facts.ElapsedHours) ? 1 : 0,
                ["fed"] = 0,
            };
            return RunPlan(EatDomain, values, actor, memory, "eat");
        }

        /// <summary>
        /// Searches the domain within the shared budget, records the search time, and issues only
        /// the first action; the whole chain joined by '&gt;' is kept in the goal, for example
        /// eat:store_carry&gt;withdraw_food&gt;eat_carried. The next decision replans from new
        /// facts rather than following the rest.
        /// </summary>
        IntentMessage RunPlan(GoapDomain domain, Dictionary<string, int> values, ActorFact actor, BrainMemory memory, string goal)
        {
            var started = System.Diagnostics.Stopwatch.GetTimestamp();
            var result = GoapPlanner.Search(domain, domain.CreateState(values), budget);
            Metrics.Plan(result, System.Diagnostics.Stopwatch.GetTimestamp() - started);
            // A failed or empty search returns null so the caller falls through to its next
            // choice.
            if (result.Status != PlanStatus.Found || result.Actions.Count == 0) return null;
            var first = result.Actions[0];
            var line = string.Join(">", result.Actions.Select(a => a.Id));
            return Issue(memory, actor.Id, first.ExecutorKey, first.TargetId, first.Amount, goal + ":" + line, actor.StateVersion);
        }

        /// <summary>
        /// Collects candidate work as options, each a construct, produce or gather step with a
        /// cost, then builds a GOAP domain from them in which gathering must be followed by a
        /// deposit while constructing and producing count at once.
        /// </summary>
        IntentMessage PlanWork(FactsMessage facts, ActorFact actor, SettlementFact settlement, BrainMemory memory)
        {
            // Work options come from authored data: construction for builders, the job's recipes,
            // and gathering for whatever is short.
            var evaluator = new SettlementEvaluator(catalog, settlement, facts.ResidentsPerExtraWorker);
            var demand = evaluator.Demand;
            var options = new List<WorkOption>();
            var gatherKeys = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            var gatherPurpose = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Keeps the lowest cost seen per key with the purpose that gave it; an equal later
            // cost does not replace the earlier purpose.
            void ConsiderGathering(string resourceKey, double cost, string purpose = "")
            {
                // Only a short key that can be harvested is gathered; the cheapest reason wins.
                if (!demand.IsShort(resourceKey) || !CanHarvest(resourceKey, settlement)) return;
                double existing;
                if (gatherKeys.TryGetValue(resourceKey, out existing) && existing <= cost) return;
                gatherKeys[resourceKey] = cost;
                gatherPurpose[resourceKey] = purpose;
            }
            var job = actor.JobId;
            JobDef jobDef;
            // Construction is considered for the builder job name or any catalog job marked able
            // to construct.
            if (string.Equals(job, "builder", StringComparison.OrdinalIgnoreCase) || (catalog.Jobs.TryGetValue(job, out jobDef) && jobDef.CanConstruct))
            {
                // Only the first site that cannot be built on now has its materials gathered,
                // keeping gathering on one site.
                var openConstruction = false;
                // Most advanced sites come first, so the single construct option targets the site
                // nearest completion that has material waiting.
                foreach (var site in settlement.Buildings.Where(b => !b.Completed).OrderByDescending(b => b.Progress))
                {
                    BlueprintDef blueprint;
                    if (!catalog.Blueprints.TryGetValue(site.WorksiteId, out blueprint)) continue;
                    // A site that still owes a material the store holds can be built on now; the
                    // materials of the first site that cannot are gathered.
                    if (blueprint.Costs.Where((c, i) => evaluator.StoredMatching(c) > 0 && SettlementEvaluator.RemainingCost(site, blueprint, i) > 0).Any())
                    {
                        // One construct option at most; later buildable sites are skipped, but the
                        // loop goes on so a stalled site can still add gathering.
                        if (!options.Any(o => o.Kind == "construct")) options.Add(new WorkOption { Id = "construct", Kind = "construct", Target = site.Id.ToString("N"), Cost = 1.0, Produces = true });
                        continue;
                    }
                    if (openConstruction) continue;
                    openConstruction = true;
                    foreach (var cost in blueprint.Costs)
                        foreach (var raw in RawSources(cost, 2)) ConsiderGathering(raw, 3.0, site.WorksiteId);
                }
            }
            // The job's harvests are gathered; its transformations are produced when their inputs are
            // stored, else their raw inputs are gathered.
            foreach (var recipe in catalog.RecipesForJob(job))
            {
                if (recipe.IsHarvest)
                {
                    // Harvest outputs are gathered at 2.5, or 1.25 when an order wants them.
                    foreach (var output in recipe.Outputs) ConsiderGathering(output, OrderedCost(settlement, output, 2.5));
                    continue;
                }
                // A transformation needs a completed worksite of one of its kinds and demand that
                // wants it.
                if (!recipe.IsConsume || !recipe.WorksiteKinds.Any(k => evaluator.Completed(k) > 0) || !demand.Wants(recipe)) continue;
                // Missing inputs send gatherers to their raw sources at cost 4; when only tools
                // are missing, nothing is gathered for this recipe and it is skipped.
                if (!recipe.Inputs.All(i => evaluator.StoredMatching(i) >= i.Amount) || !recipe.Tools.All(t => evaluator.StoredMatching(t) >= t.Amount))
                {
                    foreach (var input in recipe.Inputs.Where(i => evaluator.StoredMatching(i) < i.Amount))
                        foreach (var raw in RawSources(input, 1)) ConsiderGathering(raw, 4.0, "make_" + recipe.Id);
                    continue;
                }
                // The fastest completed worksite for the recipe sets the multiplier, and 1.0
                // applies when none resolves. For example a base of 2.0 halved by an order to 1.0,
                // times a duration factor of 0.8, gives a cost of 0.8.
                var throughput = settlement.Buildings.Where(b => b.Completed && recipe.WorksiteKinds.Contains(b.WorksiteId, StringComparer.OrdinalIgnoreCase) && catalog.Worksites.ContainsKey(b.WorksiteId))
                    .Select(b => catalog.Effect(catalog.Worksites[b.WorksiteId], b.Modifiers).DurationFactor).DefaultIfEmpty(1.0).Min();
                options.Add(new WorkOption { Id = "produce_" + recipe.Id, Kind = "produce", Target = recipe.Id, Cost = OrderedCost(settlement, recipe.Outputs.FirstOrDefault() ?? "", 2.0) * throughput, Produces = true });
            }
            // When nothing else turned up, food is gathered during a shortage and raw materials of
            // every unfinished site are gathered at the highest cost, 5.
            if (options.Count == 0 && gatherKeys.Count == 0)
            {
                if (demand.FoodShortage > 0) ConsiderGathering("food", 3.0);
                foreach (var site in settlement.Buildings.Where(b => !b.Completed))
                    if (catalog.Blueprints.TryGetValue(site.WorksiteId, out var blueprint))
                        foreach (var cost in blueprint.Costs)
                            foreach (var raw in RawSources(cost, 2)) ConsiderGathering(raw, 5.0, site.WorksiteId);
            }
            foreach (var entry in gatherKeys)
            {
                if (memory.IsBlocked(Option("gather", entry.Key), facts.ElapsedHours)) continue;
                string purpose;
                options.Add(new WorkOption { Id = PlanIds.Gather(entry.Key, gatherPurpose.TryGetValue(entry.Key, out purpose) ? purpose : ""), Kind = "gather", Target = entry.Key, Cost = entry.Value });
            }
            // Construct and produce options are filtered against blocks here; blocked gather keys
            // were already skipped.
            options.RemoveAll(o => memory.IsBlocked(Option(o.Kind, o.Target), facts.ElapsedHours));
            // An actor that carries something still plans, since the lone deposit action can meet
            // the goal.
            if (options.Count == 0 && actor.CarryAmount == 0) return null;
            // The key lists every option with its cost to one decimal, so identical option sets
            // share one cached domain while any change builds another.
            var key = "work|" + string.Join("|", options.Select(o => o.Id + ">" + o.Target + "@" + o.Cost.ToString("F1", CultureInfo.InvariantCulture)));
            // Clearing also drops the eat domain, which GetOrAdd rebuilds on next use.
            if (domains.Count > 4096) domains.Clear();   // bounded: a pathological strategy cannot grow this
            var domain = domains.GetOrAdd(key, _ =>
            {
                var definitions = new List<FactDefinition> { new FactDefinition("carry", FactKind.Bool, 0, 1), new FactDefinition("contributed", FactKind.Bool, 0, 1) };
                var actions = new List<ActionDefinition> { new ActionDefinition("deposit", "deposit", "", 0, 1.0,
                    new[] { new FactCondition("carry", Comparison.Equal, 1) },
                    new[] { new FactEffect("carry", EffectKind.Set, 0), new FactEffect("contributed", EffectKind.Set, 1) }) };
                // Every option needs empty hands. Producing options meet the goal directly;
                // gathering only sets carry, so the plan adds deposit at cost 1. A gather at 3.0
                // therefore totals 4.0 and loses to a produce at 2.0.
                foreach (var option in options)
                    actions.Add(new ActionDefinition(option.Id, option.Kind, option.Target, option.Amount, option.Cost,
                        new[] { new FactCondition("carry", Comparison.Equal, 0) },
                        option.Produces ? new[] { new FactEffect("contributed", EffectKind.Set, 1) } : new[] { new FactEffect("carry", EffectKind.Set, 1) }));
                return new GoapDomain("resident-work-" + Math.Abs(key.GetHashCode()).ToString(CultureInfo.InvariantCulture), definitions, actions,
                    new GoalDefinition("contributed", new[] { new FactCondition("contributed", Comparison.Equal, 1) }));
            });
            var values = new Dictionary<string, int> { ["carry"] = actor.CarryAmount > 0 ? 1 : 0, ["contributed"] = 0 };
            return RunPlan(domain, values, actor, memory, "work:" + (job.Length > 0 ? job : "helper"));
        }

        /// <summary>
        /// Amount defaults to 1 and goes to the command unchanged; Produces marks options that
        /// contribute without a deposit.
        /// </summary>
        sealed class WorkOption { public string Id = "", Kind = "", Target = ""; public int Amount = 1; public double Cost; public bool Produces; }

        // Work on a key an active order wants (a food order counts for any food) costs half.
        double OrderedCost(SettlementFact settlement, string resourceKey, double baseCost)
        {
            int ordered;
            // A food order also covers any key the catalog counts as food. For example a base of
            // 2.5 becomes 1.25 when an order for the key is above zero.
            var wantsIt = (settlement.Orders.TryGetValue(resourceKey, out ordered) && ordered > 0)
                || (catalog.IsFood(resourceKey) && settlement.Orders.TryGetValue("food", out ordered) && ordered > 0);
            return wantsIt ? baseCost * 0.5 : baseCost;
        }

        /// <summary>
        /// Walks recipes that output the selector: harvests contribute their matching outputs,
        /// transformations recurse into their inputs while depth remains. With depth 2, a harvest
        /// three transformations away is not reached.
        /// </summary>
        IEnumerable<string> RawSources(ResourceSelector selector, int depth)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            void Walk(ResourceSelector s, int d)
            {
                foreach (var recipe in catalog.Recipes)
                    if (recipe.Outputs.Any(o => catalog.Matches(s, o)))
                    {
                        // A harvest yields the raw keys directly.
                        if (recipe.IsHarvest)
                        {
                            foreach (var o in recipe.Outputs.Where(o => catalog.Matches(s, o))) result.Add(o);
                            continue;
                        }
                        // A transformation's inputs are walked to their own raw sources.
                        if (recipe.IsConsume && d > 0)
                            foreach (var input in recipe.Inputs) Walk(input, d - 1);
                    }
            }
            Walk(selector, depth); return result;
        }

        // A key can be harvested when some recipe yields it in the open, or at a completed building
        // that provides the harvest's worksite.
        bool CanHarvest(string resourceKey, SettlementFact settlement)
        {
            // For food, any harvest with a food output qualifies. A harvest kind counts when the
            // catalog has no such worksite, when it is neither a settlement building nor attached
            // to another worksite, or when a completed building provides it.
            foreach (var recipe in catalog.Recipes)
                if (recipe.IsHarvest
                    && (string.Equals(resourceKey, "food", StringComparison.OrdinalIgnoreCase)
                        ? recipe.Outputs.Any(catalog.IsFood)
                        : recipe.Outputs.Any(o => string.Equals(o, resourceKey, StringComparison.OrdinalIgnoreCase))))
                    foreach (var kind in recipe.WorksiteKinds)
                        if (!catalog.Worksites.TryGetValue(kind, out var def) || (!def.IsSettlementBuilding && !IsAttached(kind)) || settlement.Buildings.Any(b => b.Completed && Provides(b.WorksiteId, kind))) return true;
            return false;
        }

        /// <summary>
        /// A worksite is attached when any catalog worksite lists it as a child.
        /// </summary>
        bool IsAttached(string worksiteId)
        {
            return catalog.Worksites.Values.Any(w => w.ChildWorksites.Contains(worksiteId, StringComparer.OrdinalIgnoreCase));
        }
        /// <summary>
        /// A building provides a kind when it is that kind or lists it as a child worksite,
        /// compared without case.
        /// </summary>
        bool Provides(string buildingKind, string kind)
        {
            WorksiteDef def;
            return string.Equals(buildingKind, kind, StringComparison.OrdinalIgnoreCase) || (catalog.Worksites.TryGetValue(buildingKind, out def) && def.ChildWorksites.Contains(kind, StringComparer.OrdinalIgnoreCase));
        }
        int CompletedProviding(SettlementEvaluator evaluator, string kind)
        {
            return evaluator.Settlement.Buildings.Count(b => b.Completed && Provides(b.WorksiteId, kind));
        }

        /// <summary>
        /// Yields lazily, so callers can stop at the first allowed site.
        /// </summary>
        IEnumerable<string> BuildingsProviding(string kind)
        {
            // The kind itself when it is a buildable settlement building, then each buildable worksite
            // it is attached to.
            if (catalog.Blueprints.ContainsKey(kind) && (!catalog.Worksites.TryGetValue(kind, out var s) || s.IsSettlementBuilding)) yield return kind;
            foreach (var parent in catalog.Worksites.Values.Where(w => w.ChildWorksites.Contains(kind, StringComparer.OrdinalIgnoreCase) && catalog.Blueprints.ContainsKey(w.Id))) yield return parent.Id;
        }

        // The building whose construction would make this selector obtainable; "" when one that
        // provides it is already under construction.
        string SupplySite(ResourceSelector selector, SettlementEvaluator evaluator, int depth, HashSet<string> visited = null)
        {
            // Returns null when the selector is already obtainable or depth ran out, a building id
            // to place, or an empty string when a providing building is already under
            // construction, which callers treat as nothing to place.
            if (depth < 0 || Obtainable(selector, evaluator, 3)) return null;
            // visited holds recipe ids for the whole recursion, so a cycle of recipes is walked
            // only once.
            visited = visited ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var recipe in catalog.Recipes.Where(r => (r.IsHarvest || r.IsConsume) && r.Outputs.Any(o => catalog.Matches(selector, o))))
            {
                if (!visited.Add(recipe.Id)) continue;
                foreach (var kind in recipe.WorksiteKinds)
                {
                    // A harvest in the open needs no building.
                    if (recipe.IsHarvest && catalog.Worksites.TryGetValue(kind, out var w) && !w.IsSettlementBuilding && !IsAttached(kind)) continue;
                    if (ConstructionProviding(evaluator, kind) > 0) return "";
                    if (CompletedProviding(evaluator, kind) > 0)
                    {
                        // A completed producer may still lack its inputs or tools: look for their
                        // supply instead.
                        if (recipe.IsConsume)
                            foreach (var input in recipe.Inputs.Concat(recipe.Tools))
                            {
                                var deeper = SupplySite(input, evaluator, depth - 1, visited);
                                if (deeper != null) return deeper;
                            }
                        continue;
                    }
                    // Only sites the strategy's tier filter allows are tried; BuildableWorksite
                    // may return a building that supplies that site's own missing cost instead.
                    foreach (var site in BuildingsProviding(kind).Where(b => Allowed(b, evaluator.Strategy)))
                    {
                        var buildable = BuildableWorksite(site, evaluator, depth - 1);
                        if (buildable != null) return buildable;
                    }
                }
            }
            return null;
        }

        int ConstructionProviding(SettlementEvaluator evaluator, string kind)
        {
            return evaluator.Settlement.Buildings.Count(b => !b.Completed && Provides(b.WorksiteId, kind));
        }
    }
}
