/*
 * Supports player crafting with three parts: enumeration of tool-slot combinations, a plan record,
 * and a catalog that turns a recipe id or output name into a plan for some number of cycles.
 * Combinations expands each slot's equivalent tools into a capped product, WithoutHeld then strips
 * tools already held and merges duplicates, and Describe renders the slots as text. TryPlan scales
 * a matched inventory recipe's inputs, outputs and time by the cycle count, and ToExchange turns a
 * plan's give and take maps into an item exchange request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using forever.Goap.Authority;
using forever.Goap.Protocol;

namespace forever.Goap.Agents;
/// <summary>Deterministic bounded enumeration plus authority-visible overlap normalization.</summary>
public static class PlayerToolChoice
{
    public const int MaxCombinations = 8;

    /// <summary>
    /// Builds the product one slot at a time and truncates to max (at least 1) after each slot, so
    /// the kept combinations are the earliest in order. A slot's choices are its options, or the
    /// tool alone if it has none, and the preferred tool is put first when the options omit it.
    /// Tools [axe, saw] with options [[axe, hatchet]] yield [axe, saw] and [hatchet, saw]. No tools
    /// yields one empty combination, meaning bare hands.
    /// </summary>
    public static List<List<string>> Combinations(IReadOnlyList<string> tools, IReadOnlyList<string[]>? options, int max = MaxCombinations)
    {
        var results = new List<List<string>> { new() };
        for (var i = 0; i < tools.Count; i++)
        {
            var choices = options != null && i < options.Count && options[i].Length != 0 ? options[i] : [tools[i]];
            if (!choices.Contains(tools[i], StringComparer.OrdinalIgnoreCase))
                choices = [tools[i], .. choices];
            results = results.SelectMany(prefix => choices.Select(choice => new List<string>(prefix) { choice }))
                .Take(Math.Max(1, max)).ToList();
        }
        // Repeated tools within one combination collapse, ignoring case, keeping the first
        // position.
        return results.Select(c => c.Distinct(StringComparer.OrdinalIgnoreCase).ToList()).ToList();
    }

    /// <summary>Deduplicates combinations that differ only by held overlap before any mutation.</summary>
    public static List<List<string>> WithoutHeld(IEnumerable<List<string>> combinations, ICollection<string> held)
    {
        var result = new List<List<string>>();
        foreach (var combo in combinations)
        {
            // Membership uses the held collection's own comparer, while remainders are compared
            // ignoring case; order is kept and the first of each remainder wins. Held {axe,
            // hatchet} turns [axe, saw] and [hatchet, saw] into a single [saw].
            var rest = combo.Where(t => !held.Contains(t)).ToList();
            if (!result.Any(r => r.SequenceEqual(rest, StringComparer.OrdinalIgnoreCase))) result.Add(rest);
        }
        return result;
    }

    /// <summary>
    /// Slots with two or more options print them joined by " / "; every other slot prints its
    /// preferred tool.
    /// </summary>
    public static string Describe(IReadOnlyList<string> tools, IReadOnlyList<string[]>? options) =>
        string.Join(", ", tools.Select((t, i) => options != null && i < options.Count && options[i].Length > 1
            ? string.Join(" / ", options[i]) : t));
}

/// <summary>An every-cycle hand recipe. Empty tools means bare hands.</summary>
public sealed class PlayerCraftPlan
{
    public Guid Id = Guid.NewGuid();
    public string WorksiteId = "";
    public Guid SiteId;
    public string RecipeId = "";
    public Dictionary<string, int> Give = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, int> Take = new(StringComparer.OrdinalIgnoreCase);
    public List<string> Tools = [];
    /// <summary>Per-slot equivalent tools; Tools[i] is the preferred item.</summary>
    public List<string[]> ToolOptions = [];
    public int Cycles;
    public double Seconds;
    public Vec3 SitePosition;
    public bool Inventory;

    /// <summary>
    /// Each request reuses the plan's Id as its command id and gets its own case-insensitive copies
    /// of the maps.
    /// </summary>
    public ItemExchangeRequest ToExchange(Guid containerId) => new()
    {
        CommandId = Id, ContainerId = containerId,
        Give = new(Give, StringComparer.OrdinalIgnoreCase), Take = new(Take, StringComparer.OrdinalIgnoreCase)
    };
}

public sealed class InventoryCraftingCatalog
{
    private readonly List<(CraftRecipe Recipe, double Seconds)> recipes;
    private readonly HashSet<string> known;
    internal InventoryCraftingCatalog(List<(CraftRecipe, double)> recipes, IEnumerable<RecipeDef> all)
    {
        this.recipes = recipes;
        // Known names cover every recipe id and output in the full recipe list, not only inventory
        // recipes, so TryPlan can tell a workstation recipe from an unknown name.
        known = new(all.SelectMany(r => new[] { r.Id }.Concat(r.Outputs)), StringComparer.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Returns copies, so callers cannot change the catalog's recipes; seconds narrow to float.
    /// </summary>
    public List<CraftRecipe> Recipes() => recipes.Select(r => new CraftRecipe
    {
        Id = r.Recipe.Id, Seconds = (float)r.Seconds,
        Inputs = new(r.Recipe.Inputs, StringComparer.OrdinalIgnoreCase),
        Outputs = new(r.Recipe.Outputs, StringComparer.OrdinalIgnoreCase),
        Tools = new(r.Recipe.Tools), ToolOptions = r.Recipe.ToolOptions.Select(o => o.ToArray()).ToList()
    }).ToList();

    /// <summary>
    /// Plans cycles of an inventory recipe, found by id before output name. A recipe that exists
    /// but needs a workstation is told apart from an unknown one.
    /// </summary>
    public bool TryPlan(string player, string recipeOrOutput, int cycles, out PlayerCraftPlan plan, out string error)
    {
        // The out plan is always assigned and marked as an inventory plan, even when planning
        // fails.
        plan = new PlayerCraftPlan { Inventory = true };
        error = "";
        if (string.IsNullOrWhiteSpace(player)) { error = "unknown_player"; return false; }
        if (cycles < 1 || cycles > AgentWorld.MaxPlayerCraftCycles) { error = "invalid_amount"; return false; }
        var match = recipes.FirstOrDefault(r => string.Equals(r.Recipe.Id, recipeOrOutput, StringComparison.OrdinalIgnoreCase));
        // A null name is looked up as an empty string; with no id match, the first recipe listing
        // the name as an output is used.
        if (match.Recipe == null) match = recipes.FirstOrDefault(r => r.Recipe.Outputs.ContainsKey(recipeOrOutput ?? ""));
        if (match.Recipe == null)
        {
            error = known.Contains(recipeOrOutput ?? "") ? "not_inventory_craftable" : "unknown_recipe";
            return false;
        }
        plan.RecipeId = match.Recipe.Id;
        plan.Cycles = cycles;
        // Amounts scale linearly with cycles: an input of 2 planks over 3 cycles gives 6, and
        // Seconds below scales the same way.
        plan.Give = match.Recipe.Inputs.ToDictionary(i => i.Key, i => i.Value * cycles, StringComparer.OrdinalIgnoreCase);
        plan.Take = match.Recipe.Outputs.ToDictionary(o => o.Key, o => o.Value * cycles, StringComparer.OrdinalIgnoreCase);
        plan.Tools = new(match.Recipe.Tools);
        plan.ToolOptions = match.Recipe.ToolOptions.Select(o => o.ToArray()).ToList();
        plan.Seconds = match.Seconds * cycles;
        return true;
    }
}
