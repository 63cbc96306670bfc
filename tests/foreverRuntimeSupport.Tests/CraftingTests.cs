/*
 * Round-trips the player crafting messages: the catalog with recipes and owned counts, the job
 * status, and the client intent. It then answers an intent and records that answer in a
 * CraftRequestJournal. Along the way it checks that Succeeded follows the reason, that recipe
 * availability scales with cycles, and that unknown phases or an empty site id are refused.
 */
using forever.RuntimeSupport;

public class CraftingTests
{
    [Fact]
    public void CatalogStatusAndIntentRoundTripAndAnIntentResultDecodes()
    {
        var catalog = new PlayerCraftCatalog
        {
            Action = PlayerCraftAction.List, Context = PlayerCraftContext.Worksite, SiteId = Guid.NewGuid(), WorksiteId = "Workbench",
            Reason = "ok", InventoryKnown = true, CraftV2Available = true, DefinitionHash = "d1",
            Recipes = { new PlayerCraftRecipeView
            {
                // Owned counts make cycles matter: 3 wood covers one cycle at 2 but not two, and
                // the axe tool is not owned at all.
                Id = "plank", SecondsPerCycle = 4, Inputs = { new PlayerCraftItem { Key = "Wood", Amount = 2, Owned = 3 } },
                Tools = { new PlayerCraftItem { Key = "Axe", Amount = 1, Owned = 0 } }, Outputs = { new PlayerCraftItem { Key = "Plank", Amount = 4 } }
            } }
        };
        PlayerCraftCatalog decoded = PlayerCraftCatalog.Decode(catalog.Encode());
        Assert.True(decoded.Succeeded);
        Assert.Equal((PlayerCraftAction.List, catalog.SiteId, "Workbench", "d1", 4.0), (decoded.Action, decoded.SiteId, decoded.WorksiteId, decoded.DefinitionHash, decoded.Recipes[0].SecondsPerCycle));
        PlayerCraftRecipeView recipe = decoded.Recipes.Single();
        // HasAll(1) is false because the tool's owned count is 0, even though one cycle of input
        // is covered.
        Assert.False(recipe.HasAll(1));
        // For two cycles the input needs 4 against 3 owned, so it is missing; for one cycle the 2
        // needed are there.
        Assert.True(recipe.IsMissing(recipe.Inputs[0], false, 2) && !recipe.IsMissing(recipe.Inputs[0], false, 1));
        // A catalog whose reason is missing_items decodes as not succeeded.
        Assert.False(PlayerCraftCatalog.Decode(new PlayerCraftCatalog { Action = PlayerCraftAction.Establish, Reason = "missing_items" }.Encode()).Succeeded);

        var status = new PlayerCraftStatus { JobId = Guid.NewGuid(), Active = true, Phase = PlayerCraftPhase.Working, Recipe = "plank", Cycles = 2,
            Worksite = "Workbench", Progress = .5f, ElapsedSeconds = 4, DurationSeconds = 8, Inputs = "4× Wood", Outputs = "8× Plank" };
        PlayerCraftStatus read = PlayerCraftStatus.Decode(status.Encode());
        Assert.Equal((status.JobId, PlayerCraftPhase.Working, .5f, 8.0, "8× Plank"), (read.JobId, read.Phase, read.Progress, read.DurationSeconds, read.Outputs));
        // An unknown phase name fails decoding instead of mapping to a default phase.
        Assert.Throws<FormatException>(() => PlayerCraftStatus.Decode(System.Text.Encoding.UTF8.GetBytes("{\"Phase\":\"Exploded\"}")));

        // The intent id is derived from its issue time through NewId, and the same ticks go into
        // IssuedUtcTicks.
        long issued = CraftClientIntent.IssueTime(DateTime.UtcNow);
        var intent = new CraftClientIntent { Id = CraftClientIntent.NewId(issued), IssuedUtcTicks = issued, Context = PlayerCraftContext.Worksite,
            SiteId = catalog.SiteId, Recipe = "plank", Cycles = 2, DefinitionHash = "d1" };
        byte[] bytes = intent.Encode();
        CraftClientIntent again = CraftClientIntent.Decode(bytes);
        Assert.Equal((intent.Id, issued, catalog.SiteId, "plank", 2, "d1"), (again.Id, again.IssuedUtcTicks, again.SiteId, again.Recipe, again.Cycles, again.DefinitionHash));
        // An intent without a site is refused at encode.
        intent.SiteId = Guid.Empty;
        Assert.Throws<FormatException>(() => intent.Encode());

        CraftClientIntentResult result = CraftClientIntentResult.Decode(CraftClientIntentResult.Answer(bytes, again.Id, true, "ok").Encode());
        Assert.Equal((again.Id, true, "ok"), (result.Id, result.Final, result.Reason));
        string directory = Path.Combine(Path.GetTempPath(), "forever-tests-" + Guid.NewGuid().ToString("N"));
        // The craft journal takes the same identity type as building requests, here with capacity
        // 64.
        using var journal = new CraftRequestJournal(directory, new BuildingRequestIdentity("localhost", 27017, new byte[32], "alice", Guid.NewGuid()), 64);
        journal.Add(bytes);
        // The answer was built from this intent's own bytes and id, so it matches the stored
        // request and the first record returns true.
        Assert.True(journal.RecordResult(result.Encode()));
    }
}
