/*
 * Reads and writes GAMESETTINGS documents, identified by scope, owner and name, through Business
 * Central's settingDocuments entity. ListAsync builds an OData filter from validated key literals,
 * and UpsertAsync uses that list to choose between PATCH and POST. ReplaceAsync, SaveExactAsync
 * and ApplyUserDefaultsAsync require the exact ETag of a persisted row, so a change applies only
 * to the revision the caller read. FromJson turns every response row into a SettingDocumentRecord,
 * and Literal rejects key text that could not be placed inside a quoted filter literal.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace forever.Goap.Authority
{
    /// <summary>GAMESETTINGS documents; ETag preconditions guard concurrent changes.</summary>
    public sealed class BusinessCentralSettingsStore : IDisposable
    {
        /// <summary>
        /// Scope values callers can pass as the scope argument; nothing in this class checks for
        /// them.
        /// </summary>
        public const string ServerScope = "SERVER";
        public const string GameScope = "GAME";
        public const string UserScope = "USER";
        private readonly BusinessCentralHttp http;
        public BusinessCentralSettingsStore(BusinessCentralOptions options, HttpMessageHandler handler = null)
        { http = new BusinessCentralHttp(options, handler, true); }
        /// <summary>
        /// Relative collection path under the helper's WorldPath; id-keyed calls append "(id)" to
        /// it.
        /// </summary>
        private string EntityPath => http.WorldPath + "settingDocuments";
        public async Task<IReadOnlyList<SettingDocumentRecord>> ListAsync(string scope, string owner,
            CancellationToken ct)
        {
            // Both values pass Literal first, and its pattern excludes quotes, so neither can
            // close the quoted literal; for example scope "GAME" and owner "" give "scope eq
            // 'GAME' and owner eq ''".
            string filter = "scope eq '" + Literal(scope) + "' and owner eq '" + Literal(owner, true) + "'";
            var result = new List<SettingDocumentRecord>();
            // The whole filter is escaped with Uri.EscapeDataString before it joins the query
            // string; every returned row goes through FromJson.
            foreach (JObject row in await http.GetAllAsync(EntityPath + "?$filter=" + Uri.EscapeDataString(filter),
                         100, ct).ConfigureAwait(false)) { result.Add(FromJson(row)); }
            return result;
        }
        public async Task<SettingDocumentRecord> UpsertAsync(string scope, string owner, string name,
            string content, string hash, string changedBy, CancellationToken ct)
        {
            // Validation only: the return value is discarded, and an invalid name throws before
            // any request is sent.
            Literal(name);
            var body = new JObject { ["contentJson"] = content, ["contentHash"] = hash,
                ["changedBy"] = Truncate(changedBy, 50) };
            SettingDocumentRecord existing = null;
            // If more than one row matches, the last one in list order wins; FromJson lowercases
            // names, and the comparison ignores case either way.
            foreach (SettingDocumentRecord row in await ListAsync(scope, owner, ct).ConfigureAwait(false))
            { if (string.Equals(row.Name, name, StringComparison.OrdinalIgnoreCase)) existing = row; }
            HttpResponseMessage response;
            // An existing row is patched by id with content fields only, so its scope, owner and
            // name stay as they were.
            if (existing != null)
            { response = await http.SendAsync(new HttpMethod("PATCH"), EntityPath + "(" + existing.Id + ")",
                body, ct, 0, true).ConfigureAwait(false); }
            else
            {
                // Only a new row needs its identifying fields, and here they are added to the same
                // body.
                body["scope"] = scope; body["owner"] = owner; body["name"] = name;
                response = await http.SendAsync(HttpMethod.Post, EntityPath, body, ct).ConfigureAwait(false);
            }
            // The response is disposed after its body has been parsed into a record.
            using (response) return FromJson(await BusinessCentralHttp.ReadResponseAsync(response).ConfigureAwait(false));
        }
        /// <summary>Restores a captured backup row exactly. Callers must pass a non-null
        /// ownership scope; do not use UpsertAsync semantics for rollback.</summary>
        public async Task<SettingDocumentRecord> SaveExactAsync(SettingDocumentRecord existing, string scope,
            string owner, string name, string content, string hash, string changedBy, CancellationToken ct)
        {
            // When a backup row is given, its id and ETag decide the target, and scope, owner and
            // name are ignored.
            if (existing != null)
                return await ReplaceAsync(existing, content, hash, changedBy, ct).ConfigureAwait(false);
            // Owner may be empty, but scope and name must match the key pattern before the POST.
            Literal(scope); Literal(owner, true); Literal(name);
            var body = new JObject { ["scope"] = scope, ["owner"] = owner, ["name"] = name,
                ["contentJson"] = content, ["contentHash"] = hash, ["changedBy"] = Truncate(changedBy, 50) };
            HttpResponseMessage response = await http.SendAsync(HttpMethod.Post, EntityPath, body, ct,
                seatConsumingSuccessStatus: true).ConfigureAwait(false);
            try { return FromJson(await BusinessCentralHttp.ReadResponseAsync(response).ConfigureAwait(false)); }
            finally { if (response != null) response.Dispose(); }
        }

        /// <summary>Applies an exact defaults revision and the replacement user row atomically in BC.</summary>
        public async Task ApplyUserDefaultsAsync(SettingDocumentRecord defaults, string owner,
            JObject request, CancellationToken ct)
        {
            Literal(owner);
            // "*" is the HTTP If-Match wildcard that matches any version, so it is rejected
            // together with empty ETags and ids that are not GUIDs.
            if (!Guid.TryParse(defaults.Id, out _) || string.IsNullOrEmpty(defaults.ETag) || defaults.ETag == "*")
                throw new ArgumentException("Persisted defaults with an exact ETag are required.", nameof(defaults));
            // These fields are written into the caller's JObject, so the caller sees the added
            // owner and defaults revision and content afterwards.
            request["owner"] = owner;
            request["defaultsRevision"] = defaults.Revision;
            request["defaultsContent"] = defaults.Content;
            // The request is sent as a single compact JSON string in a "request" property, to the
            // applyUserDefaults action bound to the defaults row, with that row's ETag as ifMatch.
            HttpResponseMessage response = await http.SendAsync(HttpMethod.Post,
                EntityPath + "(" + defaults.Id + ")/Microsoft.NAV.applyUserDefaults",
                new JObject { ["request"] = request.ToString(Formatting.None) }, ct,
                seatConsumingSuccessStatus: true, ifMatch: defaults.ETag)
                .ConfigureAwait(false);
            try { await BusinessCentralHttp.ReadResponseAsync(response).ConfigureAwait(false); }
            finally { if (response != null) response.Dispose(); }
        }

        /// <summary>Idempotent DELETE.</summary>
        public async Task DeleteAsync(string id, CancellationToken ct)
        {
            // Requiring a GUID keeps arbitrary text out of the "(id)" key segment of the path.
            if (!Guid.TryParse(id, out _)) throw new ArgumentException("Invalid settings document id.", nameof(id));
            using (HttpResponseMessage response = await http.SendAsync(HttpMethod.Delete,
                       EntityPath + "(" + id + ")", null, ct, 0, true).ConfigureAwait(false))
            {
                // A success body is never read; only a failure status is passed to
                // ReadResponseAsync, so its error handling decides what the caller sees.
                if (!response.IsSuccessStatusCode)
                {
                    await BusinessCentralHttp.ReadResponseAsync(response).ConfigureAwait(false);
                }
            }
        }
        /// <summary>Applies a new BC ETag only when BC reports it still matches.</summary>
        public async Task<SettingDocumentRecord> ReplaceAsync(SettingDocumentRecord existing, string content,
            string hash, string changedBy, CancellationToken ct)
        {
            // Same guard as ApplyUserDefaultsAsync: an exact ETag is needed because it is passed
            // as ifMatch below.
            if (!Guid.TryParse(existing.Id, out _) || string.IsNullOrEmpty(existing.ETag)
                || existing.ETag == "*")
                throw new ArgumentException("A persisted settings document with an exact ETag is required.",
                    nameof(existing));
            var body = new JObject { ["contentJson"] = content, ["contentHash"] = hash,
                ["changedBy"] = Truncate(changedBy, 50) };
            HttpResponseMessage response = await http.SendAsync(new HttpMethod("PATCH"), EntityPath + "(" + existing.Id + ")",
                body, ct, seatConsumingSuccessStatus: true, ifMatch: existing.ETag).ConfigureAwait(false);
            try { return FromJson(await BusinessCentralHttp.ReadResponseAsync(response).ConfigureAwait(false)); }
            finally { if (response != null) response.Dispose(); }
        }
        public static SettingDocumentRecord FromJson(JObject row)
        {
            return new SettingDocumentRecord
            {
                Id = row.Value<string>("id") ?? "",
                Scope = row.Value<string>("scope") ?? "",
                Owner = row.Value<string>("owner") ?? "",
                Name = (row.Value<string>("name") ?? "").ToLowerInvariant(),
                Content = row.Value<string>("contentJson") ?? "",
                ContentHash = row.Value<string>("contentHash") ?? "",
                Revision = row.Value<int?>("revision") ?? 0,
                ChangedBy = row.Value<string>("changedBy") ?? "",
                ETag = row.Value<string>("@odata.etag") ?? ""
            };
        }
        /// <summary>
        /// Between 1 and 50 characters drawn from ASCII letters, digits, underscore, dot, at sign
        /// and hyphen; CultureInvariant keeps the character ranges independent of the current
        /// culture.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex KeyPattern =
            new System.Text.RegularExpressions.Regex(@"^[A-Za-z0-9_.@-]{1,50}$",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        private static string Literal(string value) { return Literal(value, false); }
        /// <summary>
        /// The value is returned unchanged when it is valid; callers use the result inside quoted
        /// OData literals.
        /// </summary>
        private static string Literal(string value, bool allowEmpty)
        {
            // An empty owner is a valid persisted value. Reject non-empty values that do not
            // match the key grammar before building OData filter literals.
            if (allowEmpty && value.Length == 0) return value;
            string v = value;
            if (!KeyPattern.IsMatch(v))
                throw new ArgumentException("Invalid settings key '" + value + "'.");
            return v;
        }
        private static string Truncate(string value, int length)
        {
            return value.Length > length ? value.Substring(0, length) : value;
        }

        /// <summary>
        /// Disposes the HTTP helper that the constructor created.
        /// </summary>
        public void Dispose() { http.Dispose(); }
    }
}
