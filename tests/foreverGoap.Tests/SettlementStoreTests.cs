using System.Net;
using System.Text.RegularExpressions;
using forever.Goap.Agents;
using forever.Goap.Authority;
using forever.Goap.Protocol;
using Newtonsoft.Json.Linq;

namespace foreverGoap.Tests;

/// <summary>
/// Test double of the Business Central world API: keeps rows per entity set, answers $batch
/// writes and "worldSeed eq N [and field eq value]" reads.
/// </summary>
sealed class BusinessCentralDouble : HttpMessageHandler
{
    public readonly Dictionary<string, Dictionary<string, JObject>> Sets = new();

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var path = Uri.UnescapeDataString(request.RequestUri.PathAndQuery);
        if (request.Method == HttpMethod.Post)
        {
            var responses = new JArray();
            foreach (JObject operation in JObject.Parse(await request.Content.ReadAsStringAsync(ct))["requests"])
            {
                var url = Regex.Match((string)operation["url"], @"(\w+)(\(([^)]*)\))?$");
                if (!Sets.TryGetValue(url.Groups[1].Value, out var set)) Sets[url.Groups[1].Value] = set = new();
                var body = operation["body"] as JObject;
                string key = url.Groups[3].Success ? url.Groups[3].Value : (string)body["id"] ?? (string)body["worldSeed"];
                int status = (string)operation["method"] switch
                {
                    "POST" => set.TryAdd(key, body) ? 201 : 409,
                    "PATCH" => set.ContainsKey(key) ? Put(set, key, body) : 404,
                    _ => set.Remove(key) ? 204 : 404
                };
                responses.Add(new JObject { ["id"] = operation["id"], ["status"] = status });
            }
            return Json(new JObject { ["responses"] = responses });
        }
        var query = Regex.Match(path, @"/(\w+)\?\$filter=worldSeed eq (-?\d+)( and (\w+) eq ([\w-]+))?");
        var rows = (Sets.TryGetValue(query.Groups[1].Value, out var rowsOfSet) ? rowsOfSet.Values : new Dictionary<string, JObject>().Values)
            .Where(row => (string)row["worldSeed"] == query.Groups[2].Value
                && (!query.Groups[3].Success || (string)row[query.Groups[4].Value] == query.Groups[5].Value));
        return Json(new JObject { ["value"] = new JArray(rows.Select(row => row.DeepClone())) });
    }

    static int Put(Dictionary<string, JObject> set, string key, JObject body) { set[key] = body; return 200; }

    static HttpResponseMessage Json(JObject body) =>
        new(HttpStatusCode.OK) { Content = new StringContent(body.ToString(), System.Text.Encoding.UTF8, "application/json") };
}

public class SettlementStoreTests
{
    static readonly BusinessCentralOptions Options = new(new Uri("https://bc.test:7048/BC/api/"), Guid.NewGuid(), "user", "secret");

    [Fact]
    public void BusinessCentralStoreLoadsWhatItSavedAndAnswersArchivedReplays()
    {
        var village = new Village();
        var (settlement, _, command) = village.Producing();
        village.Run(3);
        var saved = village.World.Snapshot();
        var service = new BusinessCentralDouble();
        new BusinessCentralSettlementStore(Options, 7, service).Save(saved);

        // A fresh store reads the world back; terminal receipts stay in the ledger as its archive,
        // and an unchanged world saves nothing.
        var store = new BusinessCentralSettlementStore(Options, 7, service);
        var loaded = store.Load();
        Assert.Equal((saved.SnapshotRevision, Math.Round(saved.SavedHours, 4)), (loaded.SnapshotRevision, loaded.SavedHours));
        Assert.Equal(saved.Residents.Single().Id, loaded.Residents.Single().Id);
        Assert.Equal(command, Assert.Single(loaded.CommandReceipts).CommandId);
        Assert.Equal(saved.CommandReceipts.Count - 1, store.ArchivedReceiptCount);
        store.Save(loaded);
        Assert.Equal(0, store.LastSaveWrites);

        var restored = new Village(hours: village.Adapter.GameHours);
        restored.World.ReceiptArchive = store.ReceiptArchive;
        restored.World.Load(loaded);
        restored.Run(60);
        Assert.Equal(3, restored.Stock(settlement)["boards"]);
        // The founding receipt left the snapshot; a replay of it is answered from the archive.
        var founding = saved.CommandReceipts.Single(r => r.Kind == IntentKinds.FoundSettlement);
        var replay = restored.World.Execute(new IntentMessage
        { CommandId = founding.CommandId, Kind = founding.Kind, Target = founding.Target, UnitKey = founding.UnitKey });
        // A replay whose receipt is still being fetched answers Accepted and reports it after a tick.
        for (int i = 0; replay.Status == CommandStatus.Accepted && i < 500; i++)
        {
            Thread.Sleep(10); restored.World.Tick();
            replay = restored.Results.LastOrDefault(r => r.CommandId == founding.CommandId) ?? replay;
        }
        Assert.Equal(CommandStatus.Completed, replay.Status);
        // Once the store confirmed the finished production, its receipt leaves the next snapshot.
        store.Save(restored.World.Snapshot());
        Assert.Empty(restored.World.Snapshot().CommandReceipts);
    }
}
