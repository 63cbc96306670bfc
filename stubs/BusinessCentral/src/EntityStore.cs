// Stand-in for the tables behind the Business Central OData API (forever/world/v2.0,
// forever/inventory/v2.0, forever/simulation/v1.0) that the server's stores call: one in-memory
// table per company and entity set, rows keyed by the set's key fields, a fresh @odata.etag on
// every change, optionally saved to a JSON file so a restart keeps the data.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace forever.Stubs.BusinessCentral;

/// <summary>An entity set: its API group, the table that holds its rows (several sets may be
/// views of one table) and its key fields. AutoKey sets fill a missing single key on create.</summary>
internal sealed class SetDefinition
{
    public SetDefinition(string group, string name, string table, bool autoKey, params string[] keys)
    {
        Group = group; Name = name; Table = table; AutoKey = autoKey; Keys = keys;
    }
    public string Group { get; }
    public string Name { get; }
    public string Table { get; }
    public bool AutoKey { get; }
    public string[] Keys { get; }
}

internal sealed class ODataException : Exception
{
    public ODataException(int status, string code, string message) : base(message)
    {
        Status = status; Code = code;
    }
    public int Status { get; }
    public string Code { get; }
}

internal sealed class EntityStore
{
    public static readonly Dictionary<string, SetDefinition> Sets = Define();
    /// <summary>Writes quotes and apostrophes as they are, not as \u escapes.</summary>
    public static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private readonly Dictionary<string, SortedDictionary<string, JsonObject>> tables = new(StringComparer.Ordinal);
    private readonly string? file;
    private long etag;
    private long entryNo;
    private bool dirty;

    public EntityStore(string? file)
    {
        this.file = file;
        if (file == null || !File.Exists(file)) return;
        var saved = JsonNode.Parse(File.ReadAllText(file))!.AsObject();
        etag = (long)saved["etag"]!;
        entryNo = (long)saved["entryNo"]!;
        foreach (var table in saved["tables"]!.AsObject())
            tables[table.Key] = new SortedDictionary<string, JsonObject>(
                table.Value!.AsObject().ToDictionary(row => row.Key, row => row.Value!.AsObject()), StringComparer.Ordinal);
    }

    private static Dictionary<string, SetDefinition> Define()
    {
        var sets = new List<SetDefinition>();
        void World(string name, params string[] keys) => sets.Add(new SetDefinition("world", name, name, false, keys));
        World("playerAccounts", "playerName"); World("playerDevices", "playerName", "keyId");
        World("botIdentities", "botName"); World("playerCharacters", "id"); World("worldSettings", "code");
        World("authorityRunLogs", "runId"); World("permissionGroups", "code");
        World("groupPermissions", "groupCode", "permissionCode"); World("playerPermissionGroups", "playerName");
        World("feedbackRelations", "sourceId", "targetId"); World("clientKpis", "id");
        World("resourceDeltas", "id"); World("resourceRevisions", "worldSeed", "cellKey", "layer", "instanceIndex");
        foreach (var receipt in new[] { "resourceHarvests", "itemConsumes", "itemExchanges", "inventoryMoves", "itemGrants", "itemTransfers" })
            World(receipt, "commandId");
        World("itemContainers", "containerId");
        foreach (var agent in new[] { "agentSettlements", "agentBuildings", "agentResidents", "agentActionStates", "agentCommandReceipts" })
            World(agent, "id");
        World("agentWorldStates", "worldSeed");
        // The feedback sets are views of one report row, so they share its ETag.
        foreach (var view in new[] { "feedbackSubmissions", "feedbackWorkItems", "feedbackHistoryItems", "feedbackImplementations", "feedbackVersions" })
            sets.Add(new SetDefinition("world", view, "feedback", false, "id"));
        sets.Add(new SetDefinition("world", "settingDocuments", "settingDocuments", true, "id"));
        sets.Add(new SetDefinition("inventory", "inventory", "inventory", true, "entryNo"));
        sets.Add(new SetDefinition("inventory", "items", "items", false, "name"));
        sets.Add(new SetDefinition("simulation", "actors", "actors", false, "actorId"));
        sets.Add(new SetDefinition("simulation", "sites", "sites", false, "siteId"));
        sets.Add(new SetDefinition("simulation", "commands", "commands", false, "commandId"));
        sets.Add(new SetDefinition("simulation", "testScenarios", "testScenarios", false, "scenarioId"));
        return sets.ToDictionary(s => s.Group + "/" + s.Name, StringComparer.Ordinal);
    }

    /// <summary>Server-maintained fields a created row starts with when the body leaves them out.</summary>
    private static readonly Dictionary<string, string> Defaults = new(StringComparer.Ordinal)
    {
        ["playerAccounts"] = """{"blocked":false,"isBot":false,"failedLogins":0,"effectiveCharacterLimit":5}""",
        ["worldSettings"] = """{"previousRadius":0,"wipeGeneration":0,"lastWipeRecords":0,"clockState":"","clockWipeGeneration":0,"registrationClosed":false}""",
        ["settingDocuments"] = """{"revision":1}""",
        ["feedback"] = """{"status":"New","priority":0,"implementationStatus":"NotStarted","qaNotes":"","plannedVersion":"","releasedVersion":"","topicCode":""}"""
    };

    public static SetDefinition Set(string group, string name) =>
        Sets.TryGetValue(group + "/" + name, out var set) ? set
            : throw new ODataException(404, "BadRequest_ResourceNotFound", "No entity set '" + name + "' in the " + group + " API.");

    public SortedDictionary<string, JsonObject> Rows(string company, SetDefinition set)
    {
        string name = company + "/" + set.Table;
        if (!tables.TryGetValue(name, out var rows)) tables[name] = rows = new SortedDictionary<string, JsonObject>(StringComparer.Ordinal);
        return rows;
    }

    public JsonObject? Find(string company, SetDefinition set, string key) =>
        Rows(company, set).TryGetValue(key, out var row) ? row : null;

    /// <summary>Key text compared case-insensitively, as the service's collation does: strings and
    /// GUIDs lower-cased, numbers as written.</summary>
    public static string KeyPart(JsonNode? value) =>
        value is JsonValue v && v.TryGetValue(out string? text) ? text.ToLowerInvariant() : value?.ToJsonString() ?? "";

    public static string KeyOf(SetDefinition set, JsonObject row) => string.Join("\u001f", set.Keys.Select(k => KeyPart(row[k])));

    public JsonObject Insert(string company, SetDefinition set, JsonObject body)
    {
        var row = body.DeepClone().AsObject();
        row.Remove("@odata.etag");
        // A created row holds only the fields the body sent plus these defaults, and unknown
        // fields are kept as sent. The real API rejects properties that its page does not define,
        // and it returns every page field, blank or zero when unset, so a read here can lack
        // fields that the service would return.
        if (Defaults.TryGetValue(set.Table, out var defaults))
            foreach (var field in JsonNode.Parse(defaults)!.AsObject())
                if (!row.ContainsKey(field.Key)) row[field.Key] = field.Value!.DeepClone();
        if (set.AutoKey && row[set.Keys[0]] == null)
            row[set.Keys[0]] = set.Keys[0] == "entryNo" ? JsonValue.Create(++entryNo) : JsonValue.Create(Guid.NewGuid().ToString("D"));
        if (set.Keys.Any(k => row[k] == null))
            throw new ODataException(400, "BadRequest", "The key fields " + string.Join(", ", set.Keys) + " are required.");
        string key = KeyOf(set, row);
        var rows = Rows(company, set);
        if (rows.ContainsKey(key))
            throw new ODataException(409, "Internal_EntityWithSameKeyExists", "The record already exists.");
        rows[key] = row;
        Touch(row);
        return row;
    }

    public void Touch(JsonObject row)
    {
        row["@odata.etag"] = "W/\"" + (++etag).ToString(CultureInfo.InvariantCulture) + "\"";
        dirty = true;
    }

    public bool Delete(string company, SetDefinition set, string key)
    {
        dirty = true;
        return Rows(company, set).Remove(key);
    }

    public void Save()
    {
        if (file == null || !dirty) return;
        var saved = new JsonObject { ["etag"] = etag, ["entryNo"] = entryNo, ["tables"] = new JsonObject(
            tables.Select(t => new KeyValuePair<string, JsonNode?>(t.Key, new JsonObject(
                t.Value.Select(r => new KeyValuePair<string, JsonNode?>(r.Key, r.Value.DeepClone())))))) };
        File.WriteAllText(file + ".tmp", saved.ToJsonString(Json));
        File.Move(file + ".tmp", file, true);
        dirty = false;
    }
}
