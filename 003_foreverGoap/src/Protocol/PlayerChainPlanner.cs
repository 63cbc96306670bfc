/*
 * Chooses the single next action a player should take toward building a goal worksite. It recurses
 * from the goal's tools and costs through recipes offered by the blueprint options, down to items
 * that can be harvested or bought. Building and Item return false when a requirement cannot be
 * met; otherwise they return a step for the first unmet requirement, or a null step when nothing
 * is missing. Next builds a fresh Context for each call. Simulate alternates Next and Apply on
 * copies of the inventory and owned set to produce a whole plan.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace forever.Goap.Protocol
{
    /// <summary>
    /// Backchains blueprint recipes from a build objective to resources a player harvests.
    /// </summary>
    public static class PlayerChainPlanner
    {
        /// <summary>
        /// Caps the recursion depth through Item, Obtainable and Usable, so deep recipe chains end
        /// in failure or a purchase instead of recursing without limit.
        /// </summary>
        const int MaxDepth = 6;

        /// <summary>
        /// Parses "wood=3;stone=2" into {wood:3, stone:2} with case-insensitive keys. Entries
        /// without exactly one '=', with a non-integer amount or with an amount &lt;= 0 are
        /// dropped, and a repeated key keeps its last amount.
        /// </summary>
        public static Dictionary<string, int> Costs(BlueprintOption option)
        {
            var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var part in (option.Costs ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var pair = part.Split('=');
                if (pair.Length == 2 && int.TryParse(pair[1], out var amount) && amount > 0) result[pair[0]] = amount;
            }
            return result;
        }

        /// <summary>
        /// Tool names are split on ';' with no trimming or case folding; a null Tools string gives
        /// an empty list.
        /// </summary>
        public static List<string> Tools(BlueprintOption option) =>
            (option.Tools ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries).ToList();

        /// <summary>
        /// Per-call search state. visiting and canBuy are changed during recursion and restored in
        /// finally blocks, so a Context serves only one planning pass.
        /// </summary>
        sealed class Context
        {
            readonly IReadOnlyList<BlueprintOption> options;
            readonly IReadOnlyDictionary<string, int> inventory;
            readonly ICollection<string> harvestable;
            readonly ICollection<string> own;
            bool canBuy;
            /// <summary>
            /// Items whose crafting is being explored on the current recursion path; re-entering
            /// one is treated as a cycle and not expanded again.
            /// </summary>
            readonly HashSet<string> visiting = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            public Context(IReadOnlyList<BlueprintOption> options, IReadOnlyDictionary<string, int> inventory,
                ICollection<string> harvestable, ICollection<string> own, bool canBuy)
            {
                this.options = options;
                this.inventory = inventory;
                this.harvestable = harvestable;
                this.own = own;
                this.canBuy = canBuy;
            }

            int Have(string item) => inventory.TryGetValue(item, out var value) ? value : 0;

            /// <summary>
            /// Checks tools first (one of each), then costs, in order. The first requirement that
            /// yields a step ends the scan, so the returned step always addresses the earliest
            /// unmet need. A true result with a null step means the option can be built now.
            /// </summary>
            public bool Building(BlueprintOption option, int depth, out PlayerChainStep step)
            {
                step = null;
                foreach (var item in Tools(option))
                {
                    if (!Item(item, 1, depth + 1, out step)) return false;
                    if (step != null) return true;
                }

                foreach (var cost in Costs(option))
                {
                    if (!Item(cost.Key, cost.Value, depth + 1, out step)) return false;
                    if (step != null) return true;
                }

                return true;
            }

            /// <summary>
            /// Falls back in this order: already held, then gather, then craft, then buy. Only the
            /// missing part is requested: needing 5 while holding 2 gives a Gather or Buy of 3.
            /// </summary>
            public bool Item(string item, int amount, int depth, out PlayerChainStep step)
            {
                step = null;
                var missing = amount - Have(item);
                if (missing <= 0) return true;
                if (harvestable.Contains(item))
                {
                    step = new PlayerChainStep { Action = PlayerChainAction.Gather, Item = item, Amount = missing };
                    return true;
                }

                // Crafting is tried only below MaxDepth, and only if the item is not already on
                // the current path.
                if (depth < MaxDepth && visiting.Add(item))
                {
                    try
                    {
                        // Recipes at worksites the player already owns come first; ties go to the
                        // worksite with the lowest total build cost.
                        var craftable = options.SelectMany(o => CraftRecipe.Parse(o.Recipes).Where(r => r.Outputs.ContainsKey(item))
                                .Select(r => (Option: o, Recipe: r)))
                            .OrderBy(c => own.Contains(c.Option.WorksiteId) ? 0 : 1)
                            .ThenBy(c => Costs(c.Option).Values.Sum());
                        // Buying is disabled while crafting candidates are explored, so nested
                        // requirements must be met without purchases. The finally block restores
                        // it, which lets the Buy fallback below still apply to this item.
                        var buy = canBuy; canBuy = false;
                        try
                        {
                            foreach (var candidate in craftable)
                                if (Craft(candidate.Option, candidate.Recipe, item, missing, depth, out var found))
                                {
                                    step = found;
                                    return true;
                                }
                        }
                        finally { canBuy = buy; }
                    }
                    finally { visiting.Remove(item); }
                }

                // If crafting found no usable candidate, the item is bought when buying is
                // allowed; otherwise the whole chain fails.
                if (!canBuy) return false;
                step = new PlayerChainStep { Action = PlayerChainAction.Buy, Item = item, Amount = missing };
                return true;
            }

            /// <summary>
            /// A cheaper, step-free feasibility test used to filter candidates. It shares the
            /// visiting set and the depth limit with Item, and sees canBuy as false while called
            /// from within crafting.
            /// </summary>
            bool Obtainable(string item, int depth)
            {
                if (Have(item) > 0 || harvestable.Contains(item) || canBuy) return true;
                if (depth >= MaxDepth || !visiting.Add(item)) return false;
                try
                {
                    return options.Any(o => CraftRecipe.Parse(o.Recipes)
                        .Any(r => r.Outputs.ContainsKey(item) && Usable(o, r, depth)));
                }
                finally { visiting.Remove(item); }
            }

            bool Usable(BlueprintOption site, CraftRecipe recipe, int depth)
            {
                // An unowned worksite must itself be buildable, so all of its tools and costs must
                // be obtainable.
                if (!own.Contains(site.WorksiteId) &&
                    !Tools(site).Concat(Costs(site).Keys).All(k => Obtainable(k, depth + 1))) return false;
                // Each tool slot needs at least one obtainable item among its accepted
                // alternatives.
                if (!recipe.Tools.Select((_, i) => recipe.Accepted(i)).All(accepted =>
                        accepted.Any(k => Obtainable(k, depth + 1)))) return false;
                return recipe.Inputs.Keys.All(k => Obtainable(k, depth + 1));
            }

            /// <summary>
            /// After Usable passes, an unowned site yields a step toward building it (or
            /// BuildWorksite once it is affordable). An owned site resolves its tool slots, then
            /// its inputs, then returns a Craft step.
            /// </summary>
            bool Craft(BlueprintOption site, CraftRecipe recipe, string item, int missing, int depth, out PlayerChainStep step)
            {
                step = null;
                if (!Usable(site, recipe, depth)) return false;
                if (!own.Contains(site.WorksiteId))
                {
                    if (!Building(site, depth, out step)) return false;
                    step ??= new PlayerChainStep
                    {
                        Action = PlayerChainAction.BuildWorksite,
                        WorksiteId = site.WorksiteId
                    };
                    return true;
                }

                var yield = Math.Max(1, recipe.Outputs[item]);
                // Runs round up and are capped at 10: missing 7 with a yield of 3 gives (7+2)/3 =
                // 3 runs. Math.Max keeps a zero yield from dividing by zero.
                var runs = Math.Min(10, (missing + yield - 1) / yield);
                for (var i = 0; i < recipe.Tools.Count; i++)
                {
                    // A slot already satisfied by any accepted item in the inventory needs no
                    // action.
                    if (recipe.Accepted(i).Any(k => Have(k) > 0)) continue;
                    var acquired = false;
                    foreach (var accepted in recipe.Accepted(i))
                    {
                        // Alternatives are tried in order and the first one that Item can resolve
                        // is used; its step, if any, becomes the next action.
                        if (!Item(accepted, 1, depth + 1, out step)) continue;
                        acquired = true;
                        break;
                    }

                    if (!acquired) return false;
                    if (step != null) return true;
                }
                // ratio is how many runs the current inputs already cover, for example holding 4
                // of an input that needs 2 per run gives 2. With no inputs, all runs are covered.
                var ratio = recipe.Inputs.Count == 0 ? runs : recipe.Inputs.Min(i => Have(i.Key) / i.Value);
                // When not even one run is covered, inputs are requested for the full run count,
                // and the first one that yields a step is returned.
                if (ratio < 1)
                {
                    foreach (var input in recipe.Inputs)
                        if (!Item(input.Key, input.Value * runs, depth + 1, out step)) return false;
                        else if (step != null) return true;
                }
                step = new PlayerChainStep
                {
                    Action = PlayerChainAction.Craft,
                    Item = item,
                    WorksiteId = site.WorksiteId,
                    RecipeId = recipe.Id,
                    Amount = Math.Max(1, Math.Min(runs, ratio))
                };
                return true;
            }
        }

        public static PlayerChainStep Next(string goal,
            IReadOnlyList<BlueprintOption> options,
            IReadOnlyDictionary<string, int> inventory,
            ICollection<string> harvestable,
            ICollection<string> ownWorksites,
            bool canBuy)
        {
            var option = options.FirstOrDefault(o => string.Equals(o.WorksiteId, goal, StringComparison.OrdinalIgnoreCase));
            if (option == null) return null;
            // A successful Building with no outstanding step means every requirement is met, so
            // the goal itself is built. Failure, or a goal id that matches no option, returns
            // null.
            return new Context(options, inventory, harvestable, ownWorksites, canBuy).Building(option, 0, out var step)
                ? step ?? new PlayerChainStep { Action = PlayerChainAction.BuildGoal, WorksiteId = option.WorksiteId }
                : null;
        }

        /// <summary>
        /// Checks that the goal can be reached from an empty inventory without buying.
        /// </summary>
        public static bool Reachable(string goal, IReadOnlyList<BlueprintOption> options,
            ICollection<string> harvestable, ICollection<string> ownWorksites) =>
            Simulate(goal, options, new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase),
                harvestable, ownWorksites, false) != null;

        public static List<PlayerChainStep> Simulate(string goal,
            IReadOnlyList<BlueprintOption> options,
            IReadOnlyDictionary<string, int> inventory,
            ICollection<string> harvestable,
            ICollection<string> ownWorksites,
            bool canBuy,
            int maxSteps = 64)
        {
            // Keys are copied into a case-insensitive dictionary so lookups match the planner's
            // own comparers, whatever comparer the caller's inventory uses.
            var working = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in inventory) working[pair.Key] = pair.Value;
            // Reachability is evaluated on copies so the live inventory and owned worksites stay unchanged.
            var own = new HashSet<string>(ownWorksites, StringComparer.OrdinalIgnoreCase);
            var result = new List<PlayerChainStep>();
            // Each iteration plans one step and applies it. A null step, or reaching maxSteps (64
            // by default) without BuildGoal, makes the whole simulation return null.
            for (var iteration = 0; iteration < maxSteps; iteration++)
            {
                var step = Next(goal, options, working, harvestable, own, canBuy);
                if (step == null) return null;
                result.Add(step);
                if (step.Action == PlayerChainAction.BuildGoal) return result;
                Apply(step, options, working, own);
            }
            return null;
        }

        /// <summary>
        /// Updates the simulated inventory and owned worksites after a planned step.
        /// </summary>
        public static void Apply(PlayerChainStep step, IReadOnlyList<BlueprintOption> options,
            Dictionary<string, int> inventory, ICollection<string> ownWorksites)
        {
            // Inventory counts are clamped at zero, so over-spending in the simulation never
            // produces negative stock.
            void Add(string item, int amount) => inventory[item] =
                Math.Max(0, (inventory.TryGetValue(item, out var current) ? current : 0) + amount);
            var option = options.FirstOrDefault(o => string.Equals(o.WorksiteId, step.WorksiteId, StringComparison.OrdinalIgnoreCase));
            switch (step.Action)
            {
                case PlayerChainAction.Gather:
                case PlayerChainAction.Buy:
                    Add(step.Item, step.Amount);
                    break;
                case PlayerChainAction.BuildGoal:
                case PlayerChainAction.BuildWorksite:
                    // An unknown WorksiteId, including a null one on a step that has no worksite,
                    // makes Build and Craft steps leave the state unchanged.
                    if (option == null) break;
                    foreach (var cost in Costs(option)) Add(cost.Key, -cost.Value);
                    ownWorksites.Add(option.WorksiteId);
                    break;
                case PlayerChainAction.Craft:
                    // The recipe is matched by exact, case-sensitive Id within the step's
                    // worksite. Inputs and outputs are scaled by the number of runs.
                    var recipe = option == null ? null : CraftRecipe.Parse(option.Recipes).FirstOrDefault(r => r.Id == step.RecipeId);
                    if (recipe == null) break;
                    foreach (var input in recipe.Inputs) Add(input.Key, -input.Value * step.Amount);
                    foreach (var output in recipe.Outputs) Add(output.Key, output.Value * step.Amount);
                    break;
            }
        }
    }
}
