/*
 * Tests the settings, feedback, client KPI and globe authorities against stores reached through
 * StandIn's options and handler. SettingsPeer and ServicePeer capture what each authority sends.
 * Settings covers manifests, document requests, uploads with validation, and game-document saves
 * based on hashes. Feedback covers submitting and listing. KPI and globe requests are throttled by
 * a clock that the test injects and moves forward by hand.
 */
using System.Collections.Concurrent;
using System.Text;
using forever.Goap.Authority;
using forever.RuntimeSupport;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace foreverGoap.Tests;

/// <summary>A signed-in session as the settings authority sees it; it keeps what it is sent.</summary>
sealed class SettingsPeer : ISettingsPeer
{
    /// <summary>
    /// Each reply is decoded as it is sent and queued, and Next takes replies in send order. A test
    /// must therefore read them in the order the authority sends them.
    /// </summary>
    public readonly BlockingCollection<(SettingsReply Kind, List<SettingsDocumentData> Documents)> Sent = new();
    public SettingsPeer(string account) => Account = account;
    public string Account { get; }
    public int SessionId => 1;
    public bool Authenticated => true;
    public void Send(SettingsReply kind, byte[] payload) => Sent.Add((kind, SettingsSync.Decode(payload)));

    /// <summary>
    /// Waits up to 20 seconds for the next reply and fails if its kind is not the expected one.
    /// </summary>
    public List<SettingsDocumentData> Next(SettingsReply kind)
    {
        Assert.True(Sent.TryTake(out var reply, TimeSpan.FromSeconds(20)), "no reply");
        Assert.Equal(kind, reply.Kind);
        return reply.Documents;
    }

    /// <summary>
    /// Encodes documents as the payload that HandleRequest and HandleUpload take.
    /// </summary>
    public static byte[] Documents(params SettingsDocumentData[] documents) => SettingsSync.Encode(documents);
}

public class ServiceAuthorityTests
{
    static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task SettingsAnswerWithManifestAndDocumentsAndTakeOnlyCurrentGameDocumentSaves()
    {
        var options = await StandIn.OptionsAsync();
        const string defaults = """{"graphics":{"objectDistance":600},"ui":{"language":"de"}}""";
        // Seeds user_defaults at GAME scope with the hash of its exact content. This uses a
        // separate store that is disposed before the authority opens its own, so the authority can
        // find the defaults only in the stored data.
        using (var seed = new BusinessCentralSettingsStore(options, StandIn.Handler()))
            await seed.SaveExactAsync(null, "GAME", "", "user_defaults", defaults, SettingsSync.Hash(defaults), "test", None);
        // The permission callback grants every permission to the test account only, and the
        // designer game-document policy is the only one registered.
        using var settings = new SettingsAuthority(new BusinessCentralSettingsStore(options, StandIn.Handler()), (account, permission) => account == "Ann",
            new[] { GameDocumentPolicy.Designer() }, _ => { }, _ => { });
        var peer = new SettingsPeer("Ann");

        // A new account is put on the published defaults; its manifest lists them and the offer.
        settings.SendManifest(peer);
        var manifest = peer.Next(SettingsReply.Manifest);
        // The sorted manifest lists the offer plus one document for each top-level section of the
        // defaults, and the offer is not pending.
        Assert.Equal(new[] { "defaults_offer", "graphics", "ui" }, manifest.Select(d => d.Name).OrderBy(n => n));
        Assert.False(JObject.Parse(manifest.Single(d => d.Name == "defaults_offer").Content).Value<bool>("pending"));
        settings.HandleRequest(peer, SettingsPeer.Documents(new SettingsDocumentData { Name = "graphics" }));
        Assert.Equal("""{"objectDistance":600}""", peer.Next(SettingsReply.Documents).Single().Content);
        Assert.Equal(600f, settings.ObjectDistance("Ann"));

        settings.HandleUpload(peer, SettingsPeer.Documents(new SettingsDocumentData { Name = "graphics", Content = """{ "vSync": true, "objectDistance": 900 }""" }));
        // Uploaded content is normalized before it is hashed, with whitespace dropped and keys
        // sorted. The ack hash is therefore the hash of the compact, sorted form.
        Assert.Equal(SettingsSync.Hash("""{"objectDistance":900,"vSync":true}"""), peer.Next(SettingsReply.Ack).Single().Hash);
        settings.HandleUpload(peer, SettingsPeer.Documents(new SettingsDocumentData { Name = "graphics", Content = """{"objectDistance":99999}""" }));
        // An out-of-range distance is acknowledged with status settings_invalid_document and
        // followed by the stored document, which still holds 900.
        Assert.Equal("settings_invalid_document", JObject.Parse(peer.Next(SettingsReply.Ack).Single().Content).Value<string>("status"));
        Assert.Contains("900", peer.Next(SettingsReply.Documents).Single().Content);

        // A game document save must name the hash it was based on.
        settings.HandleRequest(peer, SettingsPeer.Documents(new SettingsDocumentData { Name = "designer_presets" }));
        // A game document that was never saved comes back as "[]" with a hash, and that hash is
        // the base for the first save.
        var empty = peer.Next(SettingsReply.GameDocument).Single();
        Assert.Equal("[]", empty.Content);
        string presets = DesignerPlacement.Encode(new[] { new PlacementPreset { Asset = "designer_campfire", Name = "low", Height = -0.5f } });
        settings.HandleUpload(peer, SettingsPeer.Documents(new SettingsDocumentData { Name = "designer_presets", Hash = empty.Hash, Content = presets }));
        var saved = peer.Next(SettingsReply.GameDocument).Single();
        Assert.Equal(presets, saved.Content);
        // Resending with the same base hash, which is now out of date, is refused as
        // designer_presets_changed even though the content is identical.
        settings.HandleUpload(peer, SettingsPeer.Documents(new SettingsDocumentData { Name = "designer_presets", Hash = empty.Hash, Content = presets }));
        Assert.Equal("designer_presets_changed", JObject.Parse(peer.Next(SettingsReply.GameError).Single().Content).Value<string>("error"));
    }

    [Fact]
    public async Task FeedbackIsStoredAndListedAndKpiReportsAreParsedAndThrottled()
    {
        var options = await StandIn.OptionsAsync();
        var feedback = new FeedbackAuthority(_ => { }, _ => { });
        feedback.Start(() => new BusinessCentralFeedbackStore(options, StandIn.Handler()), Guid.NewGuid(), new string('a', 64));
        var peer = new ServicePeer("Cleo");
        var report = new FeedbackSubmission { Id = Guid.NewGuid(), Category = "bug", Subject = "Door stuck", Description = "The door does not open.", SubmittedClientVersion = "1.0" };
        // Submit returns a task, and the reply reaches the peer only when Pump runs, so each Reply
        // follows a Pump.
        await feedback.Submit(peer, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(report)));
        feedback.Pump();
        var stored = peer.Reply<FeedbackResult>(ServiceReply.FeedbackResult);
        Assert.True(stored.Stored && stored.Id == report.Id);
        // A payload whose Id is not a GUID makes Submit return null, and after the pump the reply
        // carries the error "invalid".
        Assert.Null(feedback.Submit(peer, Encoding.UTF8.GetBytes("""{"Id":"not-a-guid"}""")));
        feedback.Pump();
        Assert.Equal("invalid", peer.Reply<FeedbackResult>(ServiceReply.FeedbackResult).Error);
        await feedback.History(peer, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new FeedbackHistoryRequest { RequestId = Guid.NewGuid() })));
        feedback.Pump();
        var history = peer.Reply<FeedbackHistoryResponse>(ServiceReply.FeedbackHistory);
        // History lists the one stored report with its subject, status New and an empty error.
        Assert.Equal(("", "Door stuck", "New"), (history.Error, history.Items.Single().Subject, history.Items.Single().Status));

        var now = new DateTime(2030, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        // The authority reads the time through the lambda, so assigning to now moves its clock.
        var kpi = new ClientKpiAuthority(_ => { }, _ => { }, () => now);
        kpi.Start(new BusinessCentralClientKpiStore(options, StandIn.Handler()));
        // The report is parsed from key=value lines, and an unknown key does not stop parsing.
        var parsed = kpi.Receive("Cleo", Encoding.UTF8.GetBytes("clientVersion=1.0\nfps=59.5\nunknown=1\n"));
        Assert.Equal(("1.0", 59.5), (parsed.ClientVersion, parsed.FpsAvg));
        now = now.AddSeconds(10);
        // Ten seconds later, a report under the same account name in lower case is dropped and
        // Receive returns null.
        Assert.Null(kpi.Receive("cleo", Encoding.UTF8.GetBytes("fps=30\n")));
        // Storing is asynchronous, so the test waits for one stored report and checks that one was
        // dropped. Stop is awaited before a fresh store lists exactly one report for the account.
        StandIn.Eventually(() => kpi.Stored == 1);
        Assert.Equal(1, kpi.Dropped);
        await kpi.Stop();
        using var kpis = new BusinessCentralClientKpiStore(options, StandIn.Handler());
        Assert.Single(await kpis.ListAsync("Cleo", None));
    }

    [Fact]
    public void GlobeRequestsGetARasterSnapshotAndAreThrottled()
    {
        var now = new DateTime(2030, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        var globe = new GlobeAuthority(_ => { }, _ => { }, () => now);
        var peer = new ServicePeer("Dana");
        // The byte cast wraps each index, so the raster holds i modulo 256 at position i.
        var raster = Enumerable.Range(0, GlobeProtocol.TerrainBytes).Select(i => (byte)i).ToArray();
        var source = new GlobeTerrainSource(new object(), false, () => raster);
        GlobeSnapshot snapshot;
        // Each pass moves the clock forward 1 s. The first request is accepted, an immediate
        // second one is refused, and Pump answers with a single reply. The loop repeats while the
        // snapshot reports "preparing", so the raster may take more than one pump to arrive.
        do
        {
            now = now.AddSeconds(1);
            Assert.True(globe.Receive(peer, true, new byte[] { 1 }));
            Assert.False(globe.Receive(peer, true, new byte[] { 1 }));
            globe.Pump(_ => true, () => source, markers => markers.Add(new GlobeMarker { X = 1, Settlement = true, Name = "Ost" }));
            Assert.True(peer.Sent.TryDequeue(out var reply));
            snapshot = GlobeProtocol.Decode(reply.Payload);
        } while (snapshot.Error == "preparing");
        // The final snapshot carries the raster unchanged, plus the marker added by the Pump
        // callback.
        Assert.Equal(raster, snapshot.Terrain);
        Assert.Equal("Ost", snapshot.Markers.Single().Name);
        // Without moving the clock, a further request is refused.
        Assert.False(globe.Receive(peer, true, new byte[] { 2 }));
        // A request that Clear drops leaves the peer free to ask again.
        now = now.AddSeconds(1);
        Assert.True(globe.Receive(peer, true, new byte[] { 0 }));
        globe.Clear();
        now = now.AddSeconds(1);
        Assert.True(globe.Receive(peer, true, new byte[] { 0 }));
        // Encode throws InvalidDataException for a terrain of only five bytes.
        Assert.Throws<InvalidDataException>(() => GlobeProtocol.Encode(new GlobeSnapshot { Terrain = new byte[5] }));
    }
}
