using forever.Goap.Authority;
using forever.Networking.Assets;
using static forever.Client.Tests.Player;
using static forever.Client.Tests.WorldTests;

namespace forever.Client.Tests;

/// <summary>The client's panels whose authorities keep their data in Business Central: settings, feedback, KPI reports, designer presets.</summary>
[Collection("bc-world")]
public class StoredPanelTests
{
    private readonly BusinessCentralWorld stores;
    private readonly GameWorld world;

    public StoredPanelTests(BusinessCentralWorld stores)
    {
        this.stores = stores;
        world = stores.World;
    }

    [Fact]
    public void ACameraSettingSurvivesAReconnectAndADocumentOverTheLimitIsRefused()
    {
        using (var first = world.Join("sam", "secret123", "Sam Settings"))
        {
            first.WaitFor("[UserSettings] manifest:");
            OpenSettings(first);
            first.Do("slide 75 " + Ui("field_of_view"), "click " + Ui("apply"));
            world.WaitFor("[UserSettings] sam/graphics stored");
        }
        // Another machine (a fresh home, no cache) is sent the stored document.
        using var second = world.Join("sam", "secret123", "Sam Settings");
        second.WaitFor("[UserSettings] graphics from server");
        OpenSettings(second);
        Assert.Contains(Ui("field_of_view") + ": 75", WaitForScreen(second, Ui("field_of_view") + ": "));

        // A hand-edited cache goes up with the next manifest; the authority refuses it and sends the stored one back.
        string cached = Directory.GetFiles(second.Home, "graphics.json", SearchOption.AllDirectories).Single();
        File.WriteAllText(cached, File.ReadAllText(cached).Replace("\"fieldOfView\":75.0", "\"fieldOfView\":500.0"));
        int from = world.LineCount;
        second.Do("click " + Ui("defaults_refresh"));
        world.WaitFor("[UserSettings] rejected document 'graphics' from sam.", 30, from);
        Assert.NotEqual("", WaitForScreen(second, Ui("settings_invalid_document")));
        Assert.Contains("\"fieldOfView\":75.0", File.ReadAllText(cached));
    }

    [Fact]
    public void OnAFreshStoreTheShippedDefaultsArePublishedAndTheAdminPublishesTheCurrentValues()
    {
        using var fresh = new BusinessCentralWorld();
        using var settings = new BusinessCentralSettingsStore(fresh.Options);
        SettingDocumentRecord Published() => settings.ListAsync("GAME", "", CancellationToken.None).GetAwaiter().GetResult().Single(r => r.Name == "user_defaults");
        Assert.Equal(1, Published().Revision);
        using (var admin = fresh.World.Join("admin", "secret123", "Ada Admin"))
        {
            // As a player waits for the window's "noch abgeglichen" line to go: the documents the manifest asks
            // for have come, so none of them arrives after the edit and takes its place.
            admin.WaitFor("[UserSettings] ui from server");
            OpenSettings(admin);
            admin.Do("slide 70 " + Ui("field_of_view"), "click " + Ui("apply"));
            fresh.World.WaitFor("[UserSettings] admin/graphics stored");
            OpenSettings(admin);
            admin.Do("click " + Ui("defaults_publish_current_applied"), "click " + Ui("defaults_publish_confirm"));
            Assert.NotEqual("", WaitForScreen(admin, Ui("defaults_published")));
        }
        Assert.Equal((2, 70), (Published().Revision, Newtonsoft.Json.Linq.JObject.Parse(Published().Content)["graphics"]!.Value<int>("fieldOfView")));
        // The next start leaves the published document as it is.
        fresh.World.Dispose();
        using (new GameWorld(fresh.OptionsFile)) Assert.Equal(2, Published().Revision);
    }

    [Fact]
    public void FeedbackIsStoredAndListedAndAnEmptyTextIsNotSent()
    {
        using var player = world.Join("fin", "secret123", "Fin Feedback");
        player.Do("key F10");
        Assert.NotEqual("", WaitForScreen(player, Ui("feedback_title")));
        // Without subject and text the send button is disabled.
        int from = player.LineCount;
        player.Do("click " + Ui("feedback_send"));
        Thread.Sleep(1000);
        Assert.DoesNotContain("type FeedbackSubmit", string.Join("\n", player.Log.Split('\n').Skip(from)));

        player.Do("text Door stuck", "focus feedback_body", "text The door does not open.", "click " + Ui("feedback_send"));
        world.WaitFor("[Feedback] Stored report");
        Assert.NotEqual("", WaitForScreen(player, Ui("feedback_stored")));
        player.Do("click " + Ui("feedback_history"));
        Assert.Contains("<b>Door stuck</b>", WaitForScreen(player, "Door stuck"));
    }

    [Fact]
    public void TheClientsKpiReportIsStoredForItsPlayer()
    {
        using var player = world.Join("kim", "secret123", "Kim Kpi");
        player.Do("key F9");
        Assert.NotEqual("", WaitForScreen(player, "kpiSent=0"));
        // The client reports once a minute.
        world.WaitFor("[ClientKpi] player=kim;fps=", 90);
        Assert.NotEqual("", WaitForScreen(player, "kpiSent=1"));
        using var kpis = new BusinessCentralClientKpiStore(stores.Options);
        for (int i = 0; i < 100 && kpis.ListAsync("kim", CancellationToken.None).GetAwaiter().GetResult().Count == 0; i++) Thread.Sleep(200);
        Assert.Single(kpis.ListAsync("kim", CancellationToken.None).GetAwaiter().GetResult());
    }

    [Fact]
    public void TheDesignerListsBuildablesWithProvenanceSavesPresetsAndOpensThePreviews()
    {
        using (var admin = world.Join("admin", "secret123", "Ada Admin"))
        {
            admin.WaitFor("[ItemAssetMetadata] authoritative catalog complete: " + ItemAssetMetadataProtocol.ModelAssetNames.Count);
            admin.Do("hold LeftAlt", "key B", "release LeftAlt");
            world.WaitFor("buildable assets");
            admin.Do("click " + Ui("designer_model_info"));
            Assert.NotEqual("", WaitForScreen(admin, Ui("designer_model_provenance_missing")));
            Assert.Contains("assetId: ", admin.Screen("assetId: "));
            admin.Do("focus designer_name", "text low campfire", "click " + Ui("designer_save"));
            world.WaitFor("[designer_presets] admin: BC revision");
            Assert.NotEqual("", WaitForScreen(admin, Ui("designer_presets_confirmed")));
            // The fitting panel opens on the placeholder bodies and loads its presets; F5 previews the animations.
            admin.Do("click " + Ui("equipment_fitting_title"));
            Assert.NotEqual("", WaitForScreen(admin, Ui("equipment_visual_unchanged")));
            admin.Do("key Escape", "key F5");
            Assert.NotEqual("", WaitForScreen(admin, Ui("animation_preview_title")));
        }
        // The next session loads the saved preset; a player without world.design gets no designer.
        using (var again = world.Join("admin", "secret123", "Ada Admin"))
        {
            again.Do("hold LeftAlt", "key B", "release LeftAlt");
            Assert.NotEqual("", WaitForScreen(again, "low campfire"));
            // The item browser opens from the designer and lists the server's item catalogue.
            again.Do("click " + Ui("item_browser_title"));
            Assert.True(GameWorld.Eventually(() => System.Text.RegularExpressions.Regex.Match(again.Screen(Ui("item_browser_items") + " ("), @"\((\d+)\)") is { Success: true } m
                && int.Parse(m.Groups[1].Value) > 0));
        }
        using var guest = world.Join("dan", "secret123", "Dan Guest");
        guest.Do("hold LeftAlt", "key B", "release LeftAlt");
        Assert.NotEqual("", WaitForScreen(guest, Ui("designer_permission_denied")));
        Assert.Equal("", guest.Screen(Ui("designer_model_info")));
    }

    /// <summary>Radial menu, settings, graphics: the pointer starts at the centre and goes to the top entry twice.</summary>
    private static void OpenSettings(Player player) => player.Do("mouse 640 360", "key Q", "mouse 640 460", "key Mouse0", "key Mouse0");
}
