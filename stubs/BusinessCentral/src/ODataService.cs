// Stand-in for the Business Central OData v4 JSON API that the server's stores call: entity
// paths with keys ('text', guid, int, compound a='x',b='y'), GET by key and by collection with
// $filter (eq, gt, and, or, parentheses; quote-doubled literals), $orderby, $top/$skip and
// Prefer: odata.maxpagesize paging by @odata.nextLink, POST/PATCH/DELETE with If-Match,
// bound actions, JSON $batch with Prefer: odata.continue-on-error, and errors as
// {"error":{"code","message"}}.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.WebUtilities;

namespace forever.Stubs.BusinessCentral;

internal sealed class ODataService
{
    private static readonly Dictionary<string, string> Groups = new(StringComparer.Ordinal)
    {
        ["forever/world/v2.0"] = "world", ["forever/inventory/v2.0"] = "inventory", ["forever/simulation/v1.0"] = "simulation"
    };
    private readonly EntityStore store;
    private readonly Commands commands;
    private readonly Guid companyId;

    public ODataService(EntityStore store, Guid companyId)
    {
        this.store = store;
        this.companyId = companyId;
        commands = new Commands(store);
    }

    public static JsonObject Error(string code, string message) =>
        new() { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } };

    /// <summary>One request; path and query are relative to the API root, apiBase is its absolute
    /// URL for next links. Requests run one at a time, and the data file is written after each.</summary>
    public (int Status, JsonNode? Body) Handle(string method, string path, IReadOnlyDictionary<string, string> query,
        string ifMatch, string prefer, JsonObject? body, string apiBase)
    {
        // Every request, including a whole $batch, runs under this one lock, so requests never
        // interleave here as they can on the real service. A 412 only arises when a client sends a
        // stale ETag that it read earlier.
        lock (store)
        {
            try { return Run(method, path, query, ifMatch, prefer, body, apiBase); }
            finally { store.Save(); }
        }
    }

    private (int Status, JsonNode? Body) Run(string method, string path, IReadOnlyDictionary<string, string> query,
        string ifMatch, string prefer, JsonObject? body, string apiBase)
    {
        try { return Dispatch(method, path, query, ifMatch, prefer, body, apiBase); }
        catch (ODataException e) { return (e.Status, Error(e.Code, e.Message)); }
        catch (Exception e) when (e is InvalidOperationException or FormatException or JsonException or OverflowException)
        { return (400, Error("BadRequest", e.Message)); }
    }

    private (int Status, JsonNode? Body) Dispatch(string method, string path, IReadOnlyDictionary<string, string> query,
        string ifMatch, string prefer, JsonObject? body, string apiBase)
    {
        string[] parts = path.Split('/');
        string groupPath = string.Join('/', parts.Take(3));
        if (parts.Length < 4 || !Groups.TryGetValue(groupPath, out var group))
            throw NotFound("No API at '" + path + "'.");
        if (parts.Length == 4 && parts[3] == "$batch" && method == "POST")
            return (200, Batch(groupPath + "/", body, prefer.Contains("odata.continue-on-error", StringComparison.Ordinal), apiBase));
        // When companyId is empty, any well-formed company GUID is accepted and gets its own empty
        // tables, whereas the real service answers 404 for a company that does not exist.
        if (parts.Length < 5 || parts.Length > 6 || !parts[3].StartsWith("companies(", StringComparison.Ordinal) || !parts[3].EndsWith(')')
            || !Guid.TryParse(parts[3][10..^1], out var company) || (companyId != Guid.Empty && company != companyId))
            throw NotFound("No company at '" + path + "'.");
        string segment = parts[4];
        int open = segment.IndexOf('(');
        var set = EntityStore.Set(group, open < 0 ? segment : segment[..open]);
        string tenant = company.ToString("D");
        if (open < 0)
        {
            if (parts.Length == 6) throw NotFound("Actions are bound to one row.");
            if (method == "GET") return (200, Collection(tenant, set, path, query, prefer, apiBase));
            if (method == "POST") return (201, commands.Create(tenant, set, body ?? throw BadRequest("A body is required.")).DeepClone());
            throw new ODataException(405, "BadRequest_MethodNotAllowed", method + " needs a key.");
        }
        if (!segment.EndsWith(')')) throw BadRequest("Malformed key in '" + segment + "'.");
        var row = store.Find(tenant, set, Key(set, segment[(open + 1)..^1]))
            ?? throw NotFound("The " + set.Name + " row " + segment[open..] + " does not exist.");
        if (method == "GET" && parts.Length == 5) return (200, row.DeepClone());
        // "*" matches any row; anything else must be the row's current ETag.
        if (ifMatch.Length > 0 && ifMatch != "*" && ifMatch != (string?)row["@odata.etag"])
            throw new ODataException(412, "Request_EntityChanged", "The row was changed by another user.");
        if (method == "POST" && parts.Length == 6)
            return commands.Action(tenant, set, parts[5], row, body ?? new JsonObject()) is JsonNode result ? (200, result) : (204, null);
        if (method == "PATCH" && parts.Length == 5)
        {
            body ??= new JsonObject();
            if (set.Keys.Any(k => body[k] != null && EntityStore.KeyPart(body[k]) != EntityStore.KeyPart(row[k])))
                throw BadRequest("Key fields cannot be changed.");
            commands.Patch(tenant, set, row, body);
            // As on create, fields unknown to the entity are stored as sent instead of being
            // rejected as the real API does.
            foreach (var field in body.Where(f => f.Key != "@odata.etag").ToList()) row[field.Key] = field.Value?.DeepClone();
            store.Touch(row);
            return (200, row.DeepClone());
        }
        if (method == "DELETE" && parts.Length == 5)
        {
            store.Delete(tenant, set, EntityStore.KeyOf(set, row));
            return (204, null);
        }
        throw new ODataException(405, "BadRequest_MethodNotAllowed", method + " is not supported here.");
    }

    /// <summary>Key text inside the parentheses: one value for a one-field key, or name=value pairs.
    /// Quoted values have their doubled quotes undone.</summary>
    private static string Key(SetDefinition set, string text)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string part in SplitOutsideQuotes(text, ','))
        {
            int equals = part.IndexOf('=');
            int quote = part.IndexOf('\'');
            bool named = equals > 0 && (quote < 0 || equals < quote);
            string name = named ? part[..equals].Trim() : set.Keys.Length == 1 ? set.Keys[0] : throw BadRequest("Name the key fields.");
            string value = named ? part[(equals + 1)..].Trim() : part.Trim();
            values[name] = (value.StartsWith('\'') ? Field.Unquote(value) : value).ToLowerInvariant();
        }
        if (values.Count != set.Keys.Length || set.Keys.Any(k => !values.ContainsKey(k)))
            throw BadRequest("The key of " + set.Name + " is " + string.Join(", ", set.Keys) + ".");
        return string.Join("\u001f", set.Keys.Select(k => values[k]));
    }

    private static IEnumerable<string> SplitOutsideQuotes(string text, char separator)
    {
        int start = 0;
        bool quoted = false;
        for (int i = 0; i <= text.Length; i++)
        {
            if (i < text.Length && text[i] == '\'') quoted = !quoted;
            else if (i == text.Length || (!quoted && text[i] == separator)) { yield return text[start..i]; start = i + 1; }
        }
    }

    private JsonObject Collection(string company, SetDefinition set, string path, IReadOnlyDictionary<string, string> query,
        string prefer, string apiBase)
    {
        // Query options other than $filter, $orderby, $skip, $top and $skiptoken, such as $select
        // and $expand, are ignored and every stored field comes back, where the real service
        // narrows or expands the result.
        IEnumerable<JsonObject> rows = store.Rows(company, set).Values;
        if (query.TryGetValue("$filter", out var filter)) rows = rows.Where(Field.Filter(filter));
        if (query.TryGetValue("$orderby", out var orderBy))
        {
            IOrderedEnumerable<JsonObject>? ordered = null;
            foreach (string clause in orderBy.Split(','))
            {
                string[] words = clause.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                bool descending = words.Length > 1 && words[1] == "desc";
                Func<JsonObject, JsonNode?> field = row => row[words[0]];
                ordered = ordered == null
                    ? descending ? rows.OrderByDescending(field, Field.Order) : rows.OrderBy(field, Field.Order)
                    : descending ? ordered.ThenByDescending(field, Field.Order) : ordered.ThenBy(field, Field.Order);
            }
            rows = ordered ?? rows;
        }
        if (query.TryGetValue("$skip", out var skip)) rows = rows.Skip(int.Parse(skip, CultureInfo.InvariantCulture));
        if (query.TryGetValue("$top", out var top)) rows = rows.Take(int.Parse(top, CultureInfo.InvariantCulture));
        var list = rows.ToList();
        int offset = query.TryGetValue("$skiptoken", out var token) ? int.Parse(token, CultureInfo.InvariantCulture) : 0;
        // Without the odata.maxpagesize preference, all remaining rows come back in one page; the
        // real service also splits pages at its own server-side limit.
        int pageSize = prefer.Split(',', ';').Select(p => p.Trim()).Where(p => p.StartsWith("odata.maxpagesize=", StringComparison.Ordinal))
            .Select(p => int.Parse(p[18..], CultureInfo.InvariantCulture)).FirstOrDefault();
        int count = pageSize > 0 ? Math.Min(pageSize, Math.Max(0, list.Count - offset)) : Math.Max(0, list.Count - offset);
        var page = new JsonObject { ["value"] = new JsonArray(list.Skip(offset).Take(count).Select(r => (JsonNode)r.DeepClone()).ToArray()) };
        if (offset + count < list.Count)
            page["@odata.nextLink"] = apiBase + path + "?" + string.Join("&", query.Where(q => q.Key != "$skiptoken")
                .Select(q => q.Key + "=" + Uri.EscapeDataString(q.Value)).Append("$skiptoken=" + (offset + count).ToString(CultureInfo.InvariantCulture)));
        return page;
    }

    /// <summary>Runs the operations in order, each URL relative to the group path. Without
    /// odata.continue-on-error the first failing operation ends the batch.</summary>
    private JsonObject Batch(string groupPath, JsonObject? body, bool continueOnError, string apiBase)
    {
        var requests = body?["requests"] as JsonArray ?? throw BadRequest("A $batch body needs a requests array.");
        var responses = new JsonArray();
        foreach (var operation in requests.Select(r => r!.AsObject()))
        {
            string url = ((string?)operation["url"] ?? "").TrimStart('/');
            int question = url.IndexOf('?');
            var query = question < 0 ? new Dictionary<string, string>()
                : QueryHelpers.ParseQuery(url[(question + 1)..]).ToDictionary(q => q.Key, q => q.Value.ToString());
            string Header(string name) => (operation["headers"] as JsonObject)?
                .FirstOrDefault(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase)).Value?.ToString() ?? "";
            var (status, result) = Run((string?)operation["method"] ?? "GET", groupPath + (question < 0 ? url : url[..question]), query,
                Header("If-Match"), Header("Prefer"), operation["body"] as JsonObject, apiBase);
            var response = new JsonObject { ["id"] = operation["id"]?.DeepClone(), ["status"] = status };
            if (result != null)
            {
                response["headers"] = new JsonObject { ["content-type"] = "application/json" };
                response["body"] = result;
            }
            responses.Add(response);
            if (status >= 400 && !continueOnError) break;
        }
        return new JsonObject { ["responses"] = responses };
    }

    private static ODataException NotFound(string message) => new(404, "BadRequest_NotFound", message);

    private static ODataException BadRequest(string message) => new(400, "BadRequest", message);
}

/// <summary>Field values as the filter, order and commands read them.</summary>
internal static class Field
{
    public static readonly IComparer<JsonNode?> Order = Comparer<JsonNode?>.Create(CompareValues);

    public static string Text(JsonNode? value) =>
        value is JsonValue v && v.TryGetValue(out string? text) ? text : value?.ToJsonString() ?? "";

    public static decimal? Number(JsonNode? value) =>
        value is JsonValue && decimal.TryParse(Text(value), NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : null;

    public static string Unquote(string literal) => literal[1..^1].Replace("''", "'");

    /// <summary>Numbers compare by value, everything else as text ignoring case; absent values first.</summary>
    private static int CompareValues(JsonNode? a, JsonNode? b) =>
        a == null || b == null ? (a == null ? 0 : 1) - (b == null ? 0 : 1)
        : Number(a) is decimal x && Number(b) is decimal y ? x.CompareTo(y)
        : string.Compare(Text(a), Text(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>field eq|gt literal terms joined by and/or, with parentheses; "and" binds first.</summary>
    public static Func<JsonObject, bool> Filter(string text)
    {
        var tokens = Tokens(text);
        int at = 0;
        string Next() => at < tokens.Count ? tokens[at++] : throw new ODataException(400, "BadRequest", "Incomplete $filter: " + text);
        bool Take(string word)
        {
            if (at >= tokens.Count || !string.Equals(tokens[at], word, StringComparison.OrdinalIgnoreCase)) return false;
            at++;
            return true;
        }
        Func<JsonObject, bool> Or()
        {
            var left = And();
            while (Take("or")) { var l = left; var r = And(); left = row => l(row) || r(row); }
            return left;
        }
        Func<JsonObject, bool> And()
        {
            var left = Term();
            while (Take("and")) { var l = left; var r = Term(); left = row => l(row) && r(row); }
            return left;
        }
        Func<JsonObject, bool> Term()
        {
            if (Take("("))
            {
                var inner = Or();
                return Take(")") ? inner : throw new ODataException(400, "BadRequest", "Unbalanced $filter: " + text);
            }
            string field = Next(), op = Next(), literal = Next();
            // Only eq and gt exist here. The ne, lt, ge and le operators, not, and functions such
            // as contains or startswith, which the real service accepts, end in a 400.
            if (op != "eq" && op != "gt") throw new ODataException(400, "BadRequest", "Unsupported $filter operator " + op + ".");
            // A row that lacks the field never matches, so a misspelled field name gives an empty
            // result rather than the error the real service returns for a property it does not
            // know.
            return row => Compare(row[field], literal) is int c && (op == "gt" ? c > 0 : c == 0);
        }
        var test = Or();
        return at == tokens.Count ? test : throw new ODataException(400, "BadRequest", "Unexpected $filter text: " + text);
    }

    private static int? Compare(JsonNode? value, string literal)
    {
        if (value == null) return null;
        if (literal.StartsWith('\'')) return string.Compare(Text(value), Unquote(literal), StringComparison.OrdinalIgnoreCase);
        if (literal is "true" or "false") return value is JsonValue v && v.TryGetValue(out bool flag) ? flag.CompareTo(literal == "true") : null;
        if (decimal.TryParse(literal, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            return Number(value) is decimal n ? n.CompareTo(number) : null;
        return string.Compare(Text(value), literal, StringComparison.OrdinalIgnoreCase);
    }

    private static List<string> Tokens(string text)
    {
        var tokens = new List<string>();
        for (int i = 0; i < text.Length;)
        {
            if (char.IsWhiteSpace(text[i])) { i++; continue; }
            int start = i;
            if (text[i] is '(' or ')') i++;
            else if (text[i] == '\'')
            {
                for (i++; ; i++)
                {
                    if (i >= text.Length) throw new ODataException(400, "BadRequest", "Unterminated literal in $filter: " + text);
                    if (text[i] != '\'') continue;
                    // A doubled quote stays inside the literal.
                    if (i + 1 < text.Length && text[i + 1] == '\'') { i++; continue; }
                    break;
                }
                i++;
            }
            else while (i < text.Length && !char.IsWhiteSpace(text[i]) && text[i] is not ('(' or ')')) i++;
            tokens.Add(text[start..i]);
        }
        return tokens;
    }
}
