/*
 * Checks the shipped agent catalog directory: that it loads with a content-derived version, that
 * load errors name the file and key, what the validator reports, and that the brains can found and
 * run a village from it. Files reads every required and optional catalog file that is present into
 * a name-to-text map. Edited changes one substring in one file of that map. Each test therefore
 * breaks exactly one thing in memory or in a temporary copy, and the shipped directory is never
 * modified.
 */
using forever.Goap.Agents;
using forever.Goap.Protocol;

namespace foreverGoap.Tests;

public class CatalogTests
{
    static readonly string Shipped = AgentCatalog.FindDefaultDirectory();
    /// <summary>
    /// The validator receives these species-to-item pairs as the sources that harvesting yields.
    /// </summary>
    static readonly HarvestSource[] Harvest = { new() { Species = "Oak", Item = "Wood" }, new() { Species = "Granite", Item = "Stone" },
        new() { Species = "bush", Item = "PlantFiber" }, new() { Species = "branch", Item = "Branch" } };

    static Dictionary<string, string> Files() =>
        AgentCatalog.Files.Concat(AgentCatalog.OptionalFiles).Where(f => File.Exists(Path.Combine(Shipped, f)))
            .ToDictionary(f => f, f => File.ReadAllText(Path.Combine(Shipped, f)));

    static Dictionary<string, string> Edited(string file, string from, string to)
    {
        var files = Files();
        // The assertion ensures that the edit really matched. Without it, a changed catalog would
        // make a test pass on unmodified text.
        Assert.Contains(from, files[file]);
        files[file] = files[file].Replace(from, to);
        return files;
    }

    [Fact]
    public void ShippedCatalogLoadsWithAVersionThatFollowsItsContent()
    {
        var catalog = AgentCatalog.LoadDirectory(Shipped);
        // The version is 64 characters long. It stays the same across loads and equals the
        // CatalogVersion that VersionedGoapDefinition reads.
        Assert.Equal(64, catalog.Version.Length);
        Assert.Equal(catalog.Version, AgentCatalog.LoadDirectory(Shipped).Version);
        Assert.Equal(catalog.Version, VersionedGoapDefinition.LoadDirectory(Shipped).CatalogVersion);

        // The copy differs from the shipped files only in grow_grain's output amount, which goes
        // from 2 to 3. That single change is enough to change the version.
        var copy = Directory.CreateTempSubdirectory().FullName;
        foreach (var (name, text) in Edited("production_recipes.json", "\"outputAmount\": 2, \"secondsPerCycle\": 12", "\"outputAmount\": 3, \"secondsPerCycle\": 12"))
            File.WriteAllText(Path.Combine(copy, name), text);
        var changed = AgentCatalog.LoadDirectory(copy);
        Assert.NotEqual(catalog.Version, changed.Version);
        Assert.Equal(3, changed.Recipes.Single(r => r.Id == "grow_grain").OutputAmount);

        // Strategies are wired to their goals and the goals to actions from both action files.
        var village = catalog.DefaultStrategy;
        Assert.Equal(("village", "TownCenter"), (village.Id, Assert.Single(catalog.CityKinds).WorksiteId));
        // The first two distinct action kinds are taken in goal order.
        Assert.Equal(new[] { "initialize_settlement", "assign_worker_job" }, village.Goals.SelectMany(g => g.Actions).Select(a => a.Kind).Distinct().Take(2));
        Assert.Equal(20, village.InitialResources["wood"]);
        Assert.True(catalog.Economy.Enabled && catalog.IsFood("Grain") && catalog.Jobs["builder"].CanConstruct);
        // A count written as a number is a constant formula.
        Assert.Equal(1, village.RolePolicies[0].DesiredCount.Evaluate(null));
    }

    [Fact]
    public void LoadErrorsNameTheFileAndTheKey()
    {
        // Each edit breaks one reference, formula, worksite or JSON structure, and each error
        // message begins from the name of the file involved.
        var goal = Assert.Throws<InvalidDataException>(() => AgentCatalog.Parse(Edited("settlement_strategy_goal_definitions.json", "\"build_farm\"", "\"build_farms\"")));
        Assert.Contains("settlement_strategy_goal_definitions.json strategyGoals 'build' actionIds: unknown action 'build_farms'", goal.Message);
        var formula = Assert.Throws<InvalidDataException>(() => AgentCatalog.Parse(Edited("town_strategy_definitions.json", "ceil(residentCount / 2)", "ceil(residentCount /")));
        Assert.Contains("town_strategy_definitions.json strategies 'village' needs 'housing' target:", formula.Message);
        var economy = Assert.Throws<InvalidDataException>(() => AgentCatalog.Parse(Edited("economy_definitions.json", "\"Marketplace\"", "\"Bazaar\"")));
        Assert.StartsWith("economy_definitions.json: Economy market worksite 'Bazaar'", economy.Message);
        Assert.Contains("job_definitions.json", Assert.Throws<InvalidDataException>(() => AgentCatalog.Parse(Edited("job_definitions.json", "\"jobs\"", "\"jobs\" ]"))).Message);
    }

    [Fact]
    public void ValidatorPassesTheShippedCatalogAndReportsABrokenRecipe()
    {
        var report = AgentCatalogValidator.ValidateFiles(Files(), null, Harvest);
        Assert.True(report.Valid, string.Join("\n", report.Issues));
        // The smith's hammer is named as the construction parts' other tool; nothing in the catalog makes it.
        var unmade = Assert.Single(report.Warnings);
        // One of 13 items is unreachable, and the warning names SmithHammer.
        Assert.Equal(("production_unreachable", "SmithHammer", 12, 1), (unmade.Code, unmade.Subject, report.ReachableItems, report.UnreachableItems));

        // With the farm's output changed, the recipe now refers to an item that is not known.
        var broken = AgentCatalogValidator.ValidateFiles(Edited("production_recipes.json", "\"outputs\": [\"Grain\"]", "\"outputs\": [\"Flour\"]"), null, Harvest);
        Assert.False(broken.Valid);
        var error = Assert.Single(broken.Errors);
        Assert.Equal(("reference_unknown", "recipe grow_grain"), (error.Code, error.Subject));
        // With the farm making flour nothing yields grain any more: the production graph says so.
        var unreachable = Assert.Single(broken.Warnings, w => w.Subject == "Grain");
        Assert.Equal(("production_unreachable", 2), (unreachable.Code, broken.UnreachableItems));
        Assert.Contains("no producer for 'Grain'", unreachable.Message);
    }

    [Fact]
    public void ShippedVillageIsFoundedStaffedAndBuiltByTheBrainsAndItsFarmerProducesFood()
    {
        var catalog = AgentCatalog.LoadDirectory(Shipped);
        var adapter = new SphereAdapter();
        // With tiers disabled and at most one settlement, the brains found a single town.
        var world = new AgentWorld(catalog, adapter, new AgentWorldOptions { SimulationTiersEnabled = false, MaxSettlements = 1 });
        var brains = new AgentBrains(catalog);
        // Results raised by the world are fed back to the brains together with the current hours.
        world.ResultReady += r => brains.OnResult(r, world.Hours);
        // The loop stops at the first produced unit, or after 600 ticks.
        for (int tick = 0; tick < 600 && world.ProducedUnits == 0; tick++)
        {
            var settlements = world.SettlementLoad().Select(s => s.Id).ToHashSet();
            var scopes = new[]
            {
                new UnitScope { Key = "strategy", Role = "strategy", AllSettlements = true },
                new UnitScope { Key = "town", Role = "town", SettlementIds = settlements },
                new UnitScope { Key = "residents", Role = "resident", ActorIds = world.AllResidentIds().ToHashSet() }
            };
            foreach (var facts in world.BuildFactsBatch(scopes, 3 * tick))
                foreach (var intent in brains.Decide(facts)) brains.OnResult(world.Execute(intent), world.Hours);
            // Each tick advances game time by 0.05 hours before the world ticks.
            adapter.GameHours += 0.05;
            world.Tick();
        }

        var view = world.BuildView();
        var town = Assert.Single(view.Settlements);
        Assert.Equal(4, town.Residents);
        // The four residents include one builder, one farmer and two gatherers.
        Assert.Equal(new[] { "builder", "farmer", "gatherer", "gatherer" }, view.Residents.Select(r => r.JobId).OrderBy(j => j));
        Assert.Contains(view.Buildings, b => b.WorksiteId == "Farm" && b.Completed);
        Assert.True(world.ProducedUnits > 0);
    }
}
