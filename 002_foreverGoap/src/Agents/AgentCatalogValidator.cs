/*
 * Checks a GOAP agent catalog for broken references, bad raw JSON amounts and resources that no
 * chain of producers can reach, and collects the findings as DefinitionIssue entries in a
 * CatalogValidationReport. ValidateFiles parses the content files, projects the optional
 * construction modules into the catalog and then calls Validate. Validate runs the reference gate,
 * the raw amount scan, the S0 reachability pass, the module material and tool checks and the
 * settlement production graph, in that order, all appending to one issue list. Both reachability
 * passes turn harvest rules, recipes and blueprints into Producer objects, and Run fires those
 * producers until a fixed point over a set of owned keys. For each key that stays unowned, Explain
 * walks back through the least-blocked producer and builds a chain that callers join with " <- ".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace forever.Goap.Agents;

/// <summary>
/// Catalog safety gates for the whole GOAP catalog: broken references are reported
/// as errors, raw JSON amounts are checked, and unreachable resource targets are
/// reported (S0 analysis).
/// </summary>
public static partial class AgentCatalogValidator
{
    /// <summary>
    /// Worksites share the owned set and producer outputs with items, so each worksite id is stored
    /// with this prefix. This keeps a worksite and a resource with the same name as separate keys,
    /// and Explain uses the prefix to tell them apart.
    /// </summary>
    private const string WorksitePrefix = "worksite:";

    /// <summary>Resource targets that must be reachable at S0 by default.</summary>
    public static readonly string[] DefaultS0Targets = { "Wood" };

    /// <summary>Parse the content files (and optionally the construction module
    /// definitions), run every authority gate, and return the machine report.</summary>
    public static CatalogValidationReport ValidateFiles(
        IReadOnlyDictionary<string, string> files,
        string constructionModulesJson,
        IEnumerable<HarvestSource> harvest,
        IEnumerable<string>? s0Targets = null,
        IEnumerable<string>? externalItems = null)
    {
        // Parsing happens before projection so that, if projection fails, the files can be parsed
        // again and give a catalog without any module changes.
        var catalog = AgentCatalog.Parse(files);
        ConstructionModuleCatalog? modules = constructionModulesJson == null
            ? null
            : ConstructionModuleCatalog.Parse(constructionModulesJson);
        string? projectError = null;
        try
        {
            // The null-conditional call means projectError can only be set when modules exist,
            // which keeps the modules! dereference further down valid.
            modules?.Project(catalog);
        }
        catch (ArgumentException e)
        {
            projectError = e.Message;
            // the failing projection may have left partial construction structure behind;
            // report the referenced problems against a clean catalog instead of cascading noise
            catalog = AgentCatalog.Parse(files);
        }

        // The modules are still passed in after a failed projection, so their material and tool
        // references are checked against the clean catalog.
        var report = Validate(catalog, files, harvest, modules, s0Targets, externalItems);
        if (projectError != null)
        {
            // The projection error is added after the other gates, so it ends up as the last issue
            // in the report.
            report.Issues.Add(new DefinitionIssue(DefinitionIssueSeverity.Error,
                "construction_projection_failed", modules!.Id,
                $"modules were not projected into the catalog ({projectError}); fix the referenced errors"));
        }
        return report;
    }

    /// <summary>Run every authority gate over an in-memory catalog.
    /// <paramref name="files"/> (optional) enables the raw JSON amount scan;
    /// <paramref name="modules"/> (optional) adds the module material/tool gate.</summary>
    public static CatalogValidationReport Validate(
        AgentCatalog catalog,
        IReadOnlyDictionary<string, string>? files,
        IEnumerable<HarvestSource> harvest,
        ConstructionModuleCatalog? modules = null,
        IEnumerable<string>? s0Targets = null,
        IEnumerable<string>? externalItems = null)
    {
        // Keys listed here count as harvest tools even when the catalog does not define them.
        // CheckReferences reports them as Info, not Error.
        HashSet<string> externalItemSet = new(externalItems ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
        var report = new CatalogValidationReport { Catalog = catalog, ConstructionModules = modules?.Modules.Count ?? 0 };
        // The harvest sequence is read once into a list because every later gate enumerates it
        // again.
        List<HarvestSource> harvestRules = harvest.ToList();

        // The order of the steps fixes the order of issues in the report: references, raw amounts,
        // S0 blocks, module reachability, production graph.
        CheckReferences(catalog, harvestRules, modules, externalItemSet, report.Issues);
        if (files != null)
        {
            CheckRawAmounts(files, report.Issues);
        }

        // When the caller passes no targets, only DefaultS0Targets must be reachable. Each
        // unreachable target becomes one Error whose message is its Explain chain.
        report.S0 = EvaluateS0(catalog, harvestRules, s0Targets ?? DefaultS0Targets);
        foreach (var blocked in report.S0.Blocked)
        {
            report.Issues.Add(new DefinitionIssue(DefinitionIssueSeverity.Error, "s0_blocked", blocked.Key,
                string.Join(" <- ", blocked.Value)));
        }

        if (modules != null)
        {
            // Modules are sorted by ordinal id so that the warnings come out in the same order on
            // every run.
            foreach (var module in modules.Modules.Values.OrderBy(m => m.Id, StringComparer.Ordinal))
            {
                // Materials are checked only against what S0 can produce (harvest rules plus
                // inventory recipes), not against the full production graph, so a material made
                // only at a worksite still raises this warning.
                foreach (var m in module.Materials.Where(m => !report.S0.Owned.Contains(m.Key)))
                {
                    report.Issues.Add(new DefinitionIssue(DefinitionIssueSeverity.Warning,
                        "s0_construction_material_unreachable", module.Id,
                        string.Join(" <- ", Explain(m.Key, S0Producers(catalog, harvestRules), report.S0.Owned, catalog))));
                }

                foreach (var t in module.Tools.Where(t => !report.S0.Owned.Contains(t.Key)))
                {
                    report.Issues.Add(new DefinitionIssue(DefinitionIssueSeverity.Warning,
                        "s0_construction_tool_unreachable", module.Id,
                        string.Join(" <- ", Explain(t.Key, S0Producers(catalog, harvestRules), report.S0.Owned, catalog))));
                }
            }
        }

        // The production graph is checked last. Its reachable and unreachable counters are set on
        // the report there, in addition to the warnings it adds.
        CheckProductionGraph(catalog, harvestRules, report);

        return report;
    }

    /// <summary>Which targets can be owned from scratch, and for the unreachable
    /// ones a textual chain of what blocks them. Producers are harvest rules and
    /// InventoryCraftable recipes.</summary>
    public static S0Result EvaluateS0(AgentCatalog catalog, IEnumerable<HarvestSource> harvest, IEnumerable<string> targets)
    {
        // S0 means starting from nothing: the owned set starts empty, so only producers with no
        // requirements can fire first, for example a harvest rule that needs no tool.
        var producers = S0Producers(catalog, harvest.ToList());

        var result = new S0Result();
        // Run fills Owned in place and logs one step per producer that adds something new, in
        // firing order.
        Run(producers, result.Owned, result.Steps);

        // Targets that differ only in case are checked once, and the first spelling seen becomes
        // the Blocked key.
        foreach (string target in targets.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!result.Owned.Contains(target))
            {
                result.Blocked[target] = Explain(target, producers, result.Owned, catalog);
            }
        }
        return result;
    }

    /// <summary>producers shared by EvaluateS0 and Validate: every harvest
    /// rule plus every InventoryCraftable recipe.</summary>
    private static List<Producer> S0Producers(AgentCatalog catalog, List<HarvestSource> harvest)
    {
        // Harvest producers come first, sorted with the tool-free ones at the front, and inventory
        // recipes follow in catalog order.
        List<Producer> producers = HarvestProducers(harvest);
        foreach (var recipe in catalog.Recipes.Where(r => r.InventoryCraftable))
        {
            // Inventory crafting counts player tools as requirements but ignores worksites,
            // because at S0 no building exists yet.
            producers.Add(RecipeProducer(catalog, recipe, "inventory recipe", true, false));
        }
        return producers;
    }

    /// <summary>
    /// The settlement production graph: everything residents can come to hold when harvest rules,
    /// harvest and production recipes (at their worksites) and blueprints (costs and tools, giving
    /// the worksite and its children) may all fire, starting from the worksites the world itself
    /// offers (no settlement building, no building's child). Catalog resources outside it are
    /// counted as unreachable and reported as warnings with the chain that blocks them.
    /// </summary>
    private static void CheckProductionGraph(AgentCatalog catalog, List<HarvestSource> harvest, CatalogValidationReport report)
    {
        // Unlike S0, this graph uses harvest and consume recipes at their worksites and skips
        // inventory-craftable status and player tools. Reproduction recipes are left out unless
        // they are also harvest or consume.
        List<Producer> producers = HarvestProducers(harvest);
        foreach (var recipe in catalog.Recipes.Where(r => r.IsHarvest || r.IsConsume))
        {
            producers.Add(RecipeProducer(catalog, recipe, "recipe", false, true));
        }
        foreach (var blueprint in catalog.Blueprints.Values)
        {
            // A blueprint whose worksite is not in the catalog still yields its own prefixed id,
            // with no children, because site is then null.
            catalog.Worksites.TryGetValue(blueprint.WorksiteId, out var site);
            var producer = new Producer
            {
                Label = $"blueprint '{blueprint.WorksiteId}'",
                Outputs = new[] { blueprint.WorksiteId }.Concat(site?.ChildWorksites ?? new List<string>()).Select(w => WorksitePrefix + w).ToArray()
            };
            // Building a blueprint needs every cost and every tool, and each of these is one
            // Requirement that any of its candidates can meet.
            producer.Requirements.AddRange(blueprint.Costs.Select(cost => Selector(catalog, cost, "cost")));
            producer.Requirements.AddRange(blueprint.Tools.Select(tool => Selector(catalog, tool, "tool")));
            producers.Add(producer);
        }
        // The starting set holds the worksites the world provides: not settlement buildings and
        // not listed as a child of any worksite (matched case-insensitively). Every other worksite
        // has to be reached through a blueprint.
        var owned = new HashSet<string>(catalog.Worksites.Values
            .Where(w => !w.IsSettlementBuilding && !catalog.Worksites.Values.Any(p => p.ChildWorksites.Contains(w.Id, StringComparer.OrdinalIgnoreCase)))
            .Select(w => WorksitePrefix + w.Id), StringComparer.OrdinalIgnoreCase);
        // Steps are not recorded here, so only the owned set matters.
        Run(producers, owned, null);
        // Every catalog resource is counted exactly once, either as reachable or as unreachable,
        // and warnings follow ordinal key order.
        foreach (string key in catalog.Resources.Keys.OrderBy(k => k, StringComparer.Ordinal))
        {
            if (owned.Contains(key))
            {
                report.ReachableItems++;
                continue;
            }
            report.UnreachableItems++;
            report.Issues.Add(new DefinitionIssue(DefinitionIssueSeverity.Warning, "production_unreachable", key,
                string.Join(" <- ", Explain(key, producers, owned, catalog))));
        }
    }

    /// <summary>
    /// A requirement is met when any one of its Candidates is owned. With an empty Candidates array
    /// it can never be met, so its producer never fires.
    /// </summary>
    private sealed class Requirement
    {
        public string Text = "";
        public string[] Candidates = Array.Empty<string>();
    }

    /// <summary>
    /// A producer fires once all of its Requirements are met and then adds every key in Outputs to
    /// the owned set. Label and the requirement Text only serve messages.
    /// </summary>
    private sealed class Producer
    {
        public string Label = "";
        public string[] Outputs = Array.Empty<string>();
        public List<Requirement> Requirements = new();
    }

    private static List<Producer> HarvestProducers(List<HarvestSource> harvest)
    {
        // Rules with an empty item or a quantity of zero or less produce nothing and are dropped
        // here.
        return harvest
            .Where(h => h.Item.Length > 0 && h.Quantity > 0)
            .GroupBy(h => h.Item + "\0" + string.Join(",", h.Tools.OrderBy(t => t, StringComparer.Ordinal)), StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                // The label uses the species that sorts first. For example, three hand rules for
                // Wood from Birch, Oak and Pine become "harvest 'Birch' (+2 rules) by hand".
                HarvestSource first = g.OrderBy(h => h.Species, StringComparer.Ordinal).First();
                int count = g.Count();
                var producer = new Producer
                {
                    Label = $"harvest '{first.Species}'" + (count > 1 ? $" (+{count - 1} rules)" : "") + (first.Tools.Count == 0 ? " by hand" : ""),
                    Outputs = new[] { first.Item }
                };
                if (first.Tools.Count > 0)
                {
                    // All tools of a rule form one Requirement, so owning any single listed tool
                    // is enough.
                    producer.Requirements.Add(new Requirement
                    {
                        Text = $"tool one of [{string.Join(", ", first.Tools)}]",
                        Candidates = first.Tools.ToArray()
                    });
                }
                return producer;
            })
            .OrderBy(p => p.Requirements.Count)
            .ThenBy(p => p.Label, StringComparer.Ordinal)
            .ToList();
    }

    private static Producer RecipeProducer(AgentCatalog catalog, RecipeDef recipe, string kind, bool playerTools, bool worksites)
    {
        // The recipe's outputs are copied into a new array, so later changes to the producer do
        // not touch the recipe.
        var producer = new Producer { Label = $"{kind} '{recipe.Id}'", Outputs = recipe.Outputs.ToArray() };
        foreach (var input in recipe.Inputs)
        {
            producer.Requirements.Add(Selector(catalog, input, "input"));
        }
        foreach (var tool in recipe.Tools)
        {
            producer.Requirements.Add(Selector(catalog, tool, "tool"));
        }
        if (playerTools)
        {
            foreach (var tool in recipe.PlayerTools)
            {
                producer.Requirements.Add(Selector(catalog, tool, "player tool"));
            }
        }
        // With an empty WorksiteKinds list no worksite requirement is added, so such a recipe can
        // fire anywhere once its inputs and tools are owned.
        if (worksites && recipe.WorksiteKinds.Count > 0)
        {
            producer.Requirements.Add(new Requirement
            {
                Text = $"worksite one of [{string.Join(", ", recipe.WorksiteKinds)}]",
                Candidates = recipe.WorksiteKinds.Select(w => WorksitePrefix + w).ToArray()
            });
        }
        return producer;
    }

    private static Requirement Selector(AgentCatalog catalog, ResourceSelector selector, string role)
    {
        // A keyed selector offers its key followed by its alternatives. A keyless selector offers
        // every catalog resource that catalog.Matches accepts, in ordinal order, and that list can
        // be empty.
        string[] candidates = selector.Key.Length > 0
            ? new[] { selector.Key }.Concat(selector.AlternativeKeys).ToArray()
            : catalog.Resources.Keys.Where(k => catalog.Matches(selector, k)).OrderBy(k => k, StringComparer.Ordinal).ToArray();
        string label = selector.Key.Length > 0
            ? selector.Key + (selector.AlternativeKeys.Length == 0 ? "" : " (or " + string.Join("/", selector.AlternativeKeys) + ")")
            : "[tags " + string.Join(",", selector.Tags) + "]";
        // For example, key "Planks" with alternative "Logs" and Amount 3 in the role "input" gives
        // the text "input Planks (or Logs) x3". The amount only appears in the text; reachability
        // ignores it.
        return new Requirement { Text = $"{role} {label} x{selector.Amount}", Candidates = candidates };
    }

    private static void Run(List<Producer> producers, HashSet<string> owned, List<string>? steps)
    {
        // pending holds the producers that have already fired, so each producer fires at most
        // once.
        var pending = new HashSet<Producer>();
        bool gained = true;
        // Passes repeat until one adds nothing. Outputs gained late in a pass can enable producers
        // earlier in the list on the next pass.
        while (gained)
        {
            gained = false;
            foreach (var producer in producers)
            {
                if (pending.Contains(producer))
                {
                    continue;
                }
                if (!producer.Requirements.All(r => r.Candidates.Any(owned.Contains)))
                {
                    continue;
                }
                // A producer is marked as fired even when all its outputs are already owned, so it
                // is not checked again.
                pending.Add(producer);
                string[] newOutputs = producer.Outputs.Where(o => !owned.Contains(o)).ToArray();
                if (newOutputs.Length > 0)
                {
                    owned.UnionWith(newOutputs);
                    // Only the outputs that are new are logged. For example, Wood from a second
                    // harvest producer adds no step once the first one has made Wood.
                    steps?.Add($"{producer.Label} -> {string.Join(", ", newOutputs)}");
                    gained = true;
                }
            }
        }
    }

    private static List<string> Explain(string item, List<Producer> producers, HashSet<string> owned, AgentCatalog catalog)
    {
        var chain = new List<string>();
        // visiting compares without case, so "wood" and "Wood" count as the same node in the walk.
        var visiting = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string current = item;
        while (true)
        {
            chain.Add(current);
            // A key seen a second time ends the walk with a cycle note instead of looping forever.
            if (!visiting.Add(current))
            {
                chain.Add($"cycle: '{current}' is only producible with itself");
                return chain;
            }
            string label = current.StartsWith(WorksitePrefix, StringComparison.Ordinal) ? current : $"'{current}'";
            // A worksite key counts as known if the catalog defines that worksite. An item counts
            // as known if it is a catalog resource or is the output of some producer, which covers
            // harvest yields outside the catalog.
            bool referenced = current.StartsWith(WorksitePrefix, StringComparison.Ordinal)
                ? catalog.Worksites.ContainsKey(current.Substring(WorksitePrefix.Length))
                : catalog.Resources.ContainsKey(current) || producers.Any(p => p.Outputs.Contains(current, StringComparer.OrdinalIgnoreCase));
            if (!referenced)
            {
                chain.Add($"unknown {label} (not defined in the catalog)");
                return chain;
            }
            // Among the producers of the current key, the walk follows the one with the fewest
            // unmet requirements. Ties go to the one with fewer requirements that have no
            // candidates at all.
            var blocked = producers
                .Where(p => p.Outputs.Contains(current, StringComparer.OrdinalIgnoreCase))
                .Select(p => (Producer: p, Missing: p.Requirements.Where(r => !r.Candidates.Any(owned.Contains)).ToList()))
                .OrderBy(x => x.Missing.Count)
                .ThenBy(x => x.Missing.Sum(m => m.Candidates.Length == 0 ? 1 : 0))
                .ToList();
            if (blocked.Count == 0)
            {
                chain.Add($"no producer for {label}" + (current.StartsWith(WorksitePrefix, StringComparison.Ordinal) ? "" : " (no harvest rule and no recipe in scope)"));
                return chain;
            }
            // A listed producer is unblocked only if the key is owned, and callers only explain
            // unowned keys, so the chosen producer always has at least one missing requirement.
            var (producer, missing) = blocked[0];
            string extra = blocked.Count > 1 ? $" [{blocked.Count - 1} other producer(s) also blocked]" : "";
            // Only the first missing requirement is followed, so the chain shows a single path and
            // not every blocker.
            var requirement = missing[0];
            chain[chain.Count - 1] = current;
            // For example, the chain can read "Planks <- inventory recipe 'planks' missing input
            // Logs x2 <- Logs <- no producer for 'Logs' (no harvest rule and no recipe in scope)".
            chain.Add(producer.Label + " missing " + requirement.Text + extra);
            if (requirement.Candidates.Length == 0)
            {
                chain.Add("unknown reference: " + requirement.Text + " matches no catalog resource");
                return chain;
            }
            // Catalog resources and worksites are preferred as the next step, so the walk stays on
            // keys it can explain further. Any unvisited candidate is used only as a fallback.
            string next = requirement.Candidates.FirstOrDefault(c => !visiting.Contains(c) && (catalog.Resources.ContainsKey(c) || c.StartsWith(WorksitePrefix, StringComparison.Ordinal)))
                          ?? requirement.Candidates.FirstOrDefault(c => !visiting.Contains(c));
            // When every candidate is already in the chain, the requirement can only be met
            // through itself, and the walk stops with a cycle note.
            if (next == null)
            {
                chain.Add("cycle: " + requirement.Text + " is only producible with itself");
                return chain;
            }
            current = next;
        }
    }

    private static void CheckReferences(
        AgentCatalog c,
        List<HarvestSource> harvest,
        ConstructionModuleCatalog? modules,
        HashSet<string> external,
        List<DefinitionIssue> issues)
    {
        // Every problem found here is an Error except the external harvest tool notes added near
        // the end, which are Info.
        void Error(string code, string subject, string message) => issues.Add(new DefinitionIssue(DefinitionIssueSeverity.Error, code, subject, message));

        // A keyed selector is checked for its key. A keyless one must have tags and match at least
        // one resource. Each alternative is checked separately, so one selector can give several
        // errors.
        void Sel(string subject, string role, ResourceSelector s)
        {
            if (s.Key.Length > 0 && !c.Resources.ContainsKey(s.Key))
            {
                Error("reference_unknown", subject, $"{role} resource '{s.Key}' is not defined");
            }
            else if (s.Key.Length == 0 && (s.Tags.Length == 0 || !c.Resources.Keys.Any(k => c.Matches(s, k))))
            {
                Error("reference_unknown", subject, $"{role} tag selector [{string.Join(",", s.Tags)}] matches no resource");
            }
            foreach (string alternative in s.AlternativeKeys.Where(a => !c.Resources.ContainsKey(a)))
            {
                Error("reference_unknown", subject, $"{role} alternative '{alternative}' is not defined");
            }
        }

        // An empty id means the reference is optional and is not checked.
        void Ws(string subject, string role, string id)
        {
            if (id.Length > 0 && !c.Worksites.ContainsKey(id))
            {
                Error("reference_unknown", subject, $"{role} worksite '{id}' is not defined");
            }
        }

        foreach (var r in c.Recipes)
        {
            string subject = "recipe " + r.Id;
            foreach (var i in r.Inputs) Sel(subject, "input", i);
            foreach (var t in r.Tools) Sel(subject, "tool", t);
            foreach (var t in r.PlayerTools) Sel(subject, "player tool", t);
            foreach (var o in r.Outputs.Where(o => !c.Resources.ContainsKey(o)))
            {
                Error("reference_unknown", subject, $"output '{o}' is not defined");
            }
            foreach (var w in r.WorksiteKinds)
            {
                Ws(subject, "production", w);
            }
            // Reproduction recipes are exempt from the worker job check and from the check that
            // requires outputs.
            if (!r.IsReproduction && !c.Jobs.ContainsKey(r.WorkerJobId))
            {
                Error("reference_unknown", subject, $"worker job '{r.WorkerJobId}' is not defined");
            }
            if (!r.IsReproduction && r.Outputs.Count == 0)
            {
                Error("recipe_output_missing", subject, "recipe produces nothing");
            }
            // A recipe has to be in at least one of the harvest, reproduction or consume modes.
            // Any other Mode value is reported.
            if (!r.IsHarvest && !r.IsReproduction && !r.IsConsume)
            {
                Error("recipe_mode_unknown", subject, $"productionMode '{r.Mode}' is not supported");
            }
            // Zero seconds per cycle is accepted; negative, NaN and infinite values are not.
            if (r.SecondsPerCycle < 0 || double.IsNaN(r.SecondsPerCycle) || double.IsInfinity(r.SecondsPerCycle))
            {
                Error("quantity_invalid", subject, "secondsPerCycle must be finite and not negative");
            }
            if (r.SuccessChance <= 0 || r.SuccessChance > 1)
            {
                Error("quantity_invalid", subject, "successChance must be in (0, 1]");
            }
            // Each input selector is compared with each output through catalog.Matches, so a tag
            // selector that covers one of the outputs is also reported.
            if (r.Inputs.Any(i => r.Outputs.Any(o => c.Matches(i, o))))
            {
                Error("production_cycle", subject, "an input is also the recipe's own output");
            }
            foreach (var tool in r.Tools.Concat(r.PlayerTools))
            {
                // Tool candidates are worked out the same way as in Selector: key plus
                // alternatives, or every resource whose tags match.
                string[] symbols = tool.Key.Length > 0
                    ? new[] { tool.Key }.Concat(tool.AlternativeKeys).ToArray()
                    : c.Resources.Keys.Where(k => c.Matches(tool, k)).ToArray();
                // The error needs every candidate to be an output of this recipe alone, with no
                // other recipe or harvest rule yielding it. An empty candidate list is skipped
                // because All would be true for it.
                if (symbols.Length > 0 && symbols.All(a => r.Outputs.Contains(a) && !c.Recipes.Any(x => x != r && x.Outputs.Contains(a)) && !harvest.Any(h => h.Item == a)))
                {
                    Error("production_cycle", subject, $"tool [{string.Join(", ", symbols)}] is only producible by this recipe itself");
                }
            }
        }

        foreach (var b in c.Blueprints.Values)
        {
            string subject = "blueprint " + b.WorksiteId;
            Ws(subject, "blueprint", b.WorksiteId);
            foreach (var cost in b.Costs) Sel(subject, "cost", cost);
            foreach (var tool in b.Tools) Sel(subject, "tool", tool);
            // The negated comparison also rejects NaN, which would get past a plain "<= 0" test.
            if (!(b.SecondsPerResourceUnit > 0))
            {
                Error("quantity_invalid", subject, "secondsPerResourceUnit must be positive");
            }
        }

        foreach (var w in c.Worksites.Values)
        {
            string subject = "worksite " + w.Id;
            if (w.HarvestedResourceKey.Length > 0 && !c.Resources.ContainsKey(w.HarvestedResourceKey))
            {
                Error("reference_unknown", subject, $"harvested resource '{w.HarvestedResourceKey}' is not defined");
            }
            foreach (var s in w.AcceptedStorage) Sel(subject, "storage filter", s);
            // Child, variantOf and upgradeTo links are all worksite ids, and empty ones are
            // skipped by Ws.
            foreach (string child in w.ChildWorksites) Ws(subject, "child", child);
            Ws(subject, "variantOf", w.VariantOf);
            Ws(subject, "upgradeTo", w.UpgradeTo);
        }

        foreach (var j in c.Jobs.Values)
        {
            foreach (string covered in j.CoversJobs.Where(x => !c.Jobs.ContainsKey(x)))
            {
                Error("reference_unknown", "job " + j.Id, $"covered job '{covered}' is not defined");
            }
        }

        foreach (var m in c.Modifiers.Values)
        {
            foreach (var cost in m.Cost) Sel("modifier " + m.Id, "cost", cost);
        }

        foreach (var s in c.Strategies.Values)
        {
            string subject = "strategy " + s.Id;
            foreach (var r in s.InitialResources.Where(r => !c.Resources.ContainsKey(r.Key)))
            {
                Error("reference_unknown", subject, $"bootstrap resource '{r.Key}' is not defined");
            }
            foreach (string good in s.TradeGoods.Keys.Where(k => !c.Resources.ContainsKey(k)))
            {
                Error("reference_unknown", subject, $"trade good '{good}' is not defined");
            }
            foreach (var t in s.ResourceTargets.Where(t => !c.Resources.ContainsKey(t.ResourceKey)))
            {
                Error("reference_unknown", subject, $"resource target '{t.Id}' references unknown resource '{t.ResourceKey}'");
            }
            // Each need can name related worksites and a preferred worksite, and each of these is
            // checked.
            foreach (var n in s.Needs)
            {
                foreach (string relatedId in n.RelatedWorksiteIds) Ws(subject, "need " + n.Id, relatedId);
                Ws(subject, "need " + n.Id + " preferred", n.PreferredWorksiteId);
            }
            foreach (var k in s.CityKinds) Ws(subject, "city kind", k.WorksiteId);
            if (s.ResidentJobId.Length > 0 && !c.Jobs.ContainsKey(s.ResidentJobId))
            {
                Error("reference_unknown", subject, $"resident job '{s.ResidentJobId}' is not defined");
            }
            foreach (var action in s.Goals.SelectMany(g => g.Actions))
            {
                foreach (string target in action.TargetWorksiteIds) Ws(subject, "action " + action.Id, target);
                if (action.WorkerJobId.Length > 0 && !c.Jobs.ContainsKey(action.WorkerJobId))
                {
                    Error("reference_unknown", subject, $"action '{action.Id}' worker job '{action.WorkerJobId}' is not defined");
                }
            }
        }

        foreach (var a in c.Archetypes)
        {
            // StartKit can be null, and then there is nothing to check.
            foreach (string r in (a.StartKit?.Keys ?? Enumerable.Empty<string>()).Where(k => !c.Resources.ContainsKey(k)))
            {
                Error("reference_unknown", "archetype " + a.Id, $"start kit resource '{r}' is not defined");
            }
        }

        foreach (var h in harvest)
        {
            string subject = "harvest rule " + h.Species;
            // An empty yield is not an error here. HarvestProducers simply ignores such a rule.
            if (h.Item.Length > 0 && !c.Resources.ContainsKey(h.Item))
            {
                Error("reference_unknown", subject, $"yield '{h.Item}' is not a catalog resource");
            }
            // External items are accepted as harvest tools but still reported below as Info.
            foreach (string tool in h.Tools.Where(t => !c.Resources.ContainsKey(t) && !external.Contains(t)))
            {
                Error("reference_unknown", subject, $"tool '{tool}' is neither a catalog resource nor a known external item");
            }
        }
        // Each external, non-catalog tool is grouped with the rules that accept it, giving one
        // Info issue per tool in ordinal order.
        foreach (var group in harvest
                     .SelectMany(h => h.Tools.Where(t => !c.Resources.ContainsKey(t) && external.Contains(t)).Select(t => (Tool: t, Rule: h)))
                     .GroupBy(x => x.Tool, x => x.Rule, StringComparer.Ordinal)
                     .OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            issues.Add(new DefinitionIssue(DefinitionIssueSeverity.Info, "harvest_tool_external", group.Key,
                $"{group.Count()} harvest rule(s) accept external item '{group.Key}' (not a GOAP catalog resource, not producible by any catalog recipe)" +
                (!group.All(h => h.Tools.Any(t => c.Resources.ContainsKey(t)))
                    ? "; rules without catalog alternative: " + string.Join(", ", group.Where(h => !h.Tools.Any(t => c.Resources.ContainsKey(t))).Select(h => h.Item).Distinct().OrderBy(x => x, StringComparer.Ordinal))
                    : "; every such rule also accepts a catalog tool")));
        }

        if (modules != null)
        {
            foreach (var module in modules.Modules.Values)
            {
                string subject = "construction module " + module.Id;
                foreach (var m in module.Materials.Where(m => !c.Resources.ContainsKey(m.Key)))
                {
                    Error("reference_unknown", subject, $"material '{m.Key}' is not defined");
                }
                // The primary key and every alternative of each module tool are checked
                // separately, so each undefined name gets its own error.
                foreach (string t in module.Tools.SelectMany(t => new[] { t.Key }.Concat(t.Alternatives)).Where(t => !c.Resources.ContainsKey(t)))
                {
                    Error("reference_unknown", subject, $"tool '{t}' is not defined");
                }
            }
        }
    }

    private static void CheckRawAmounts(IReadOnlyDictionary<string, string> files, List<DefinitionIssue> issues)
    {
        // Only arrays under these property names are scanned, at any depth in the file.
        string[] amountArrays = { "inputCosts", "requiredToolSelectors", "playerRequiredToolSelectors", "costs", "cost", "initialResources", "startKit" };
        // Files are checked in ordinal path order so the issue order is stable.
        foreach (var file in files.OrderBy(f => f.Key, StringComparer.Ordinal))
        {
            string path = file.Key;
            JToken root;
            try
            {
                root = JToken.Parse(file.Value);
            }
            catch (JsonException e)
            {
                // A file that does not parse gets a single json_invalid error, and its other
                // checks are skipped.
                issues.Add(new DefinitionIssue(DefinitionIssueSeverity.Error, "json_invalid", path, e.Message));
                continue;
            }

            // The matches are copied into a list before looping. A root that is not a container,
            // such as a bare value, gives no matches.
            foreach (var property in (root as JContainer)?.Descendants().OfType<JProperty>().Where(p => p.Value is JArray && amountArrays.Contains(p.Name)).ToList() ?? new List<JProperty>())
            {
                foreach (JObject entry in ((JArray)property.Value).OfType<JObject>())
                {
                    var amount = entry["amount"];
                    // The raw token type is checked, so 2.0, "3", 0 and -1 are all reported.
                    // Entries without an amount are not reported.
                    if (amount != null && (amount.Type != JTokenType.Integer || (long)amount <= 0))
                    {
                        issues.Add(new DefinitionIssue(DefinitionIssueSeverity.Error, "quantity_invalid", path,
                            $"{property.Path}: amount {amount} must be a positive integer"));
                    }
                }
            }

            // Only a top-level "blueprints" array is checked. Entries whose worksiteKind is
            // missing, null or whitespace get a warning that names their label.
            foreach (var module in ((root as JObject)?["blueprints"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
            {
                if (string.IsNullOrWhiteSpace((string?)module["worksiteKind"]))
                {
                    issues.Add(new DefinitionIssue(DefinitionIssueSeverity.Warning, "blueprint_ignored", path,
                        $"{module.Path} ('{(string?)module["blueprintLabel"]}') has no worksiteKind and is ignored by the loader"));
                }
            }
        }
    }
}
