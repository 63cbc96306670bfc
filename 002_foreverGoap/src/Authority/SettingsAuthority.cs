/*
 * Serves per-account user settings documents and shared game documents to connected peers, backed
 * by a settings store plus an in-memory cache. The request, upload and manifest entry points check
 * the peer and then hand work to Run. Run runs all work for one account one at a time behind a
 * per-account semaphore, under a 15-second timeout, and on failure drops that account's cache and
 * sends a status. User documents come from Documents, which loads, canonicalizes and caches an
 * account's records; uploads are canonicalized, hashed, saved only when changed, and written back
 * into that cache. Names listed in the game-document policies take a separate path, each policy
 * having its own gate and queue limit.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using forever.RuntimeSupport;

namespace forever.Goap.Authority
{
    /// <summary>
    /// Owns the store passed to it and every policy gate, and releases them in Dispose.
    /// </summary>
    public sealed class SettingsAuthority : IDisposable
    {
        /// <summary>
        /// Upload allowance per session within a one-minute window, enforced by AllowUpload and
        /// also applied to "defaults_offer" requests.
        /// </summary>
        public const int MaxUploadsPerMinute = 20;

        private readonly BusinessCentralSettingsStore store;
        private readonly Func<string, string, bool> hasPermission;
        private readonly Action<string> info;
        private readonly Action<string> warn;
        /// <summary>
        /// Filled once by the constructor, keyed by each policy's Document name with exact-case
        /// matching, and only read afterwards.
        /// </summary>
        private readonly Dictionary<string, GameDocumentPolicy> gameDocuments =
            new Dictionary<string, GameDocumentPolicy>(StringComparer.Ordinal);
        /// <summary>
        /// Upper bound on requests per policy that are running or waiting for its gate, counted in
        /// policy.Queued.
        /// </summary>
        const int MaxQueuedGameDocuments = 8;
        /// <summary>
        /// Account names match case-insensitively, document names exactly. Inner dictionaries are
        /// changed under lock(docs). An entry is removed whenever store state may have moved on, so
        /// the next Documents call reloads it.
        /// </summary>
        readonly ConcurrentDictionary<string, Dictionary<string, SettingsDocumentData>> cache =
            new ConcurrentDictionary<string, Dictionary<string, SettingsDocumentData>>(
                StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One single-slot semaphore per account, created on first use by Run and kept for the
        /// lifetime of this object.
        /// </summary>
        readonly ConcurrentDictionary<string, SemaphoreSlim> accountLocks =
            new ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Session id mapped to the start of its current window and the uploads counted in it;
        /// Forget removes the entry.
        /// </summary>
        readonly ConcurrentDictionary<int, (DateTime Start, int Count)> uploadRate =
            new ConcurrentDictionary<int, (DateTime, int)>();
        /// <summary>
        /// Resolved object distance per account, stored with the graphics hash it came from so the
        /// value is reused until that hash changes.
        /// </summary>
        readonly ConcurrentDictionary<string, (string Hash, float Distance)> objectDistances =
            new ConcurrentDictionary<string, (string, float)>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A null store is accepted: Available then reports false and the entry points reply
        /// "defaults_authority_unavailable". Two policies with the same Document name make
        /// Dictionary.Add throw.
        /// </summary>
        public SettingsAuthority(BusinessCentralSettingsStore store,
            Func<string, string, bool> hasPermission,
            IEnumerable<GameDocumentPolicy> gameDocumentPolicies,
            Action<string> info, Action<string> warn)
        { this.store = store; this.hasPermission = hasPermission ?? throw new ArgumentNullException(nameof(hasPermission)); this.info = info ?? throw new ArgumentNullException(nameof(info)); this.warn = warn ?? throw new ArgumentNullException(nameof(warn));
            foreach (GameDocumentPolicy policy in gameDocumentPolicies ?? throw new ArgumentNullException(nameof(gameDocumentPolicies))) gameDocuments.Add(policy.Document, policy); }
        public bool Available { get { return store != null; } }
        /// <summary>
        /// Sends one document as a Documents reply without touching the cache or the store.
        /// </summary>
        public static void SendTransient(ISettingsPeer peer, SettingsDocumentData document)
        {
            peer.Send(SettingsReply.Documents, SettingsSync.Encode(new[] { document }));
        }
        /// <summary>
        /// Peers without an account are ignored silently. The cache is dropped inside the queued
        /// work so the manifest is rebuilt from the store.
        /// </summary>
        public void SendManifest(ISettingsPeer peer)
        {
            string account = peer.Account;
            if (string.IsNullOrEmpty(account)) return;
            if (store == null) { Result(peer, "defaults_authority_unavailable"); return; }
            Run(peer, async ct => { cache.TryRemove(account, out _); await SendCurrentManifest(store, peer, ct).ConfigureAwait(false); });
        }
        /// <summary>
        /// A payload that fails to decode is logged and gets no reply. If any item names a game
        /// document, that path takes over. A request containing "defaults_offer" counts against the
        /// upload limit and is answered with the full manifest. Otherwise only names already in the
        /// cache are returned, unknown names are skipped, and nothing is sent if none match.
        /// </summary>
        public void HandleRequest(ISettingsPeer peer, byte[] payload)
        {
            string account = peer.Account;
            if (string.IsNullOrEmpty(account)) return;
            if (store == null) { Result(peer, "defaults_authority_unavailable"); return; }
            List<SettingsDocumentData> requested;
            try { requested = SettingsSync.Decode(payload); }
            catch (Exception ex)
            { warn("[UserSettings] invalid request from " + account + ": " + ex.Message); return; }
            if (TryGameDocument(peer, requested, false)) return;
            Run(peer, async ct =>
            {
                if (requested.Exists(d => d.Name == "defaults_offer"))
                {
                    if (!AllowUpload(peer.SessionId))
                    { Result(peer, "settings_rate_limited_retry"); return; }
                    await SendCurrentManifest(store, peer, ct).ConfigureAwait(false); return;
                }
                Dictionary<string, SettingsDocumentData> docs =
                    await Documents(store, account, ct).ConfigureAwait(false);
                var documents = new List<SettingsDocumentData>();
                // Locked because ObjectDistance reads the same dictionary from other threads,
                // outside the account semaphore.
                lock (docs)
                    foreach (SettingsDocumentData document in requested)
                        if (docs.TryGetValue(document.Name, out SettingsDocumentData current))
                            documents.Add(current);
                if (documents.Count > 0)
                    peer.Send(SettingsReply.Documents, SettingsSync.Encode(documents));
            });
        }
        /// <summary>
        /// The rate limit is counted before decoding, so malformed payloads also use up the
        /// session's allowance. The "cmd.movement" check for "defaults_publish" happens here,
        /// before queueing, and again in HandleDefaults.
        /// </summary>
        public void HandleUpload(ISettingsPeer peer, byte[] payload)
        {
            string account = peer.Account;
            if (string.IsNullOrEmpty(account)) return;
            if (store == null) { Result(peer, "defaults_authority_unavailable"); return; }
            if (!AllowUpload(peer.SessionId))
            {
                warn("[UserSettings] upload rate limit for " + account + "; ignored.");
                Result(peer, "settings_rate_limited_retry");
                return;
            }
            List<SettingsDocumentData> uploads;
            try { uploads = SettingsSync.Decode(payload); }
            catch (Exception ex)
            { warn("[UserSettings] invalid upload from " + account + ": " + ex.Message); Result(peer, "settings_invalid_request"); return; }
            if (TryGameDocument(peer, uploads, true)) return;
            if (uploads.Exists(d => d.Name == "defaults_publish") &&
                !hasPermission(account, "cmd.movement"))
            { Result(peer, "defaults_permission_denied"); return; }
            Run(peer, async ct =>
            {
                if (uploads.Exists(d => d.Name == "defaults_publish" || d.Name == "defaults_decision"))
                {
                    // A defaults command mixed with other items throws FormatException, which Run
                    // reports as "settings_not_saved_or_synchronized" because it is not an
                    // InvalidOperationException.
                    if (uploads.Count != 1) throw new FormatException("Defaults commands must be sent separately.");
                    await HandleDefaults(store, peer, uploads[0], ct).ConfigureAwait(false);
                    return;
                }
                Dictionary<string, SettingsDocumentData> docs =
                    await Documents(store, account, ct).ConfigureAwait(false);
                // Raw records are listed because the cache holds only canonical content and
                // hashes. SaveExactAsync needs the existing record, or null for a new name.
                IReadOnlyList<SettingDocumentRecord> records =
                    await store.ListAsync("USER", account, ct).ConfigureAwait(false);
                var acks = new List<SettingsDocumentData>(); var rejected = new List<SettingsDocumentData>();
                foreach (SettingsDocumentData upload in uploads)
                {
                    string canonical;
                    // An invalid item sends its own status and is skipped while the rest of the
                    // batch continues. The previously cached copy, if any, is collected so it can
                    // be sent back to the peer.
                    if (!SettingsSync.IsUserDocument(upload.Name) || upload.Content == null ||
                        !TryUserCanonical(upload.Name, upload.Content, out canonical))
                    {
                        warn("[UserSettings] rejected document '" + upload.Name + "' from " + account + ".");
                        Result(peer, "settings_invalid_document");
                        lock (docs) if (docs.TryGetValue(upload.Name, out SettingsDocumentData old)) rejected.Add(old);
                        continue;
                    }
                    string hash = SettingsSync.Hash(canonical);
                    SettingDocumentRecord record = records.FirstOrDefault(
                        r => r.Name == upload.Name);
                    // Compares the hash of the stored raw content with the hash of the new
                    // canonical text, so a stored record whose content is not canonical is written
                    // again even when the values match.
                    bool unchanged = record != null &&
                        SettingsSync.Hash(record.Content) == hash;
                    if (!unchanged)
                        await store.SaveExactAsync(record, "USER", account,
                            upload.Name, canonical, hash, account, ct).ConfigureAwait(false);
                    // The cache is refreshed even when nothing was saved, so later requests return
                    // the canonical text.
                    lock (docs)
                        docs[upload.Name] = new SettingsDocumentData { Name = upload.Name, Content = canonical, Hash = hash };
                    acks.Add(new SettingsDocumentData { Name = upload.Name, Hash = hash });
                    // Needs the hash to have at least 12 characters for the log prefix.
                    info("[UserSettings] " + account + "/" + upload.Name + " " + (unchanged ? "unchanged" : "stored") + " (" + hash.Substring(0, 12) + ").");
                    canonical = null;
                }
                // Acks carry only name and hash. Rejected documents go out afterwards as a
                // separate Documents reply.
                if (acks.Count > 0)
                    peer.Send(SettingsReply.Ack, SettingsSync.Encode(acks));
                if (rejected.Count > 0)
                    peer.Send(SettingsReply.Documents, SettingsSync.Encode(rejected));
            });
        }
        /// <summary>
        /// Call when a session ends; otherwise its rate-limit entry stays.
        /// </summary>
        public void Forget(int sessionId) { uploadRate.TryRemove(sessionId, out _); }
        /// <summary>
        /// Reads only the cache and never the store, so it returns 380 when the account is empty,
        /// not yet loaded, or has no "graphics" document. While the graphics hash stays the same,
        /// the earlier resolved value is returned without parsing again.
        /// </summary>
        public float ObjectDistance(string account)
        {
            string setting = null, hash = null;
            if (!string.IsNullOrEmpty(account) && cache.TryGetValue(account, out var docs))
                lock (docs) if (docs.TryGetValue("graphics", out SettingsDocumentData document))
                    { setting = document.Content; hash = document.Hash; }
            if (setting == null) return 380f;
            if (objectDistances.TryGetValue(account, out var cached) && cached.Hash == hash) return cached.Distance;
            float resolved = GraphicsDistances.ResolveFromDocument("objectDistance", setting);
            objectDistances[account] = (hash ?? "", resolved);
            return resolved;
        }
        /// <summary>
        /// An unknown document name throws KeyNotFoundException from the dictionary indexer. The
        /// read runs under the policy gate so its Validate and Confirmed calls cannot overlap a
        /// save. The content that was read is discarded.
        /// </summary>
        public async Task LoadGameDocumentAsync(string document, CancellationToken ct)
        {
            if (store == null) throw new InvalidOperationException("defaults_authority_unavailable");
            GameDocumentPolicy policy = gameDocuments[document];
            await policy.Gate.WaitAsync(ct).ConfigureAwait(false);
            try { await ReadGameDocument(store, policy, ct).ConfigureAwait(false); }
            finally { policy.Gate.Release(); }
        }
        /// <summary>
        /// Disposes the store and every policy gate; tasks still running at that point would hit
        /// disposed objects.
        /// </summary>
        public void Dispose()
        {
            store?.Dispose();
            foreach (GameDocumentPolicy policy in gameDocuments.Values) policy.Gate.Dispose();
        }

        /// <summary>
        /// Returns true whenever any item names a game document, so the caller stops. With more
        /// than one item the whole batch is refused with "settings_invalid_request", including any
        /// user documents in it.
        /// </summary>
        bool TryGameDocument(ISettingsPeer peer, List<SettingsDocumentData> documents, bool save)
        {
            GameDocumentPolicy policy = null;
            foreach (SettingsDocumentData data in documents)
                if (gameDocuments.TryGetValue(data.Name, out GameDocumentPolicy candidate))
                { policy = candidate; break; }
            if (policy == null) return false;
            if (documents.Count != 1) Result(peer, "settings_invalid_request");
            else HandleGameDocument(peer, policy, documents[0], save);
            return true;
        }
        /// <summary>
        /// Checks run in this order: authentication, then permission (always for saves, for reads
        /// only when the policy says so), then store availability, then the queue cap. Queued is
        /// raised before it is compared; for example, a ninth concurrent request sees 9 &gt; 8,
        /// undoes its increment and gets "busy".
        /// </summary>
        void HandleGameDocument(ISettingsPeer peer, GameDocumentPolicy policy, SettingsDocumentData request, bool save)
        {
            BusinessCentralSettingsStore store = this.store;
            if (!peer.Authenticated || string.IsNullOrEmpty(peer.Account))
            { GameReply(peer, policy, null, policy.Key("authentication_required"), false); return; }
            if (save || policy.ReadRequiresPermission)
                if (!hasPermission(peer.Account, policy.Permission))
                { GameReply(peer, policy, null, policy.Key("permission_denied"), false); return; }
            if (store == null)
            { GameReply(peer, policy, null, policy.Key("authority_unavailable"), false); return; }
            if (Interlocked.Increment(ref policy.Queued) > MaxQueuedGameDocuments)
            {
                Interlocked.Decrement(ref policy.Queued);
                GameReply(peer, policy, null, policy.Key("busy"), false);
                return;
            }
            // One 20-second token covers waiting for the gate plus the read and the save.
            Task.Run(async () => { try { using (var timeout = new CancellationTokenSource(GameDocumentTimeout)) {
                await policy.Gate.WaitAsync(timeout.Token).ConfigureAwait(false);
                try {
                    (SettingDocumentRecord record, string current) = await ReadGameDocument(store, policy, timeout.Token).ConfigureAwait(false);
                    if (save)
                    {
                        // Permission is checked again after the gate, because the peer's state can
                        // change while the request waits.
                        if (!peer.Authenticated || !hasPermission(peer.Account, policy.Permission))
                            throw new InvalidOperationException(policy.Key("permission_denied"));
                        // Optimistic concurrency: the client must send the hash of the content it
                        // edited. A mismatch replies with policy.Changed instead of merging.
                        if (request.Hash != policy.Hash(current)) throw new InvalidOperationException(policy.Changed);
                        string replacement = policy.Merge(current, request.Content ?? "");
                        SettingDocumentRecord saved = await store.SaveExactAsync(record, "GAME", "", policy.Document,
                            replacement, policy.Hash(replacement), peer.Account, timeout.Token).ConfigureAwait(false);
                        // The content returned by the store is validated and confirmed again, so
                        // Confirmed always receives content that has been saved.
                        current = saved.Content; policy.Validate(current); policy.Confirmed?.Invoke(current);
                        info(string.Format("[{0}] {1}: BC revision {2}.", policy.Document, peer.Account, saved.Revision));
                    }
                    // A read is marked unchanged only when the policy allows omitting content and
                    // the client already has the current hash. The reply then carries the hash but
                    // no content.
                    GameReply(peer, policy, current, null, !save && policy.OmitUnchangedContent && request.Hash == policy.Hash(current));
                } finally { policy.Gate.Release(); }
            } } catch (Exception ex) { warn("[" + policy.Document + "] " + peer.Account +
                ": request failed (" + ex.GetType().Name + ").");
                // Store status 412 or 409 maps to policy.Changed. FormatException and
                // InvalidOperationException messages pass through Bounded. Anything else becomes
                // "authority_unavailable". Queued is decremented in every case.
                GameReply(peer, policy, null, ex is BusinessCentralApiException api &&
                    ((int)api.Status == 412 || (int)api.Status == 409) ? policy.Changed :
                    ex is FormatException || ex is InvalidOperationException ?
                        Bounded(policy, ex.Message) : policy.Key("authority_unavailable"), false); }
            finally { Interlocked.Decrement(ref policy.Queued); } });
        }
        /// <summary>
        /// SingleOrDefault throws if the store lists two records with this name. A missing record
        /// yields policy.Empty(). A Validate failure propagates to the caller before Confirmed is
        /// called.
        /// </summary>
        static async Task<(SettingDocumentRecord Record, string Content)> ReadGameDocument(BusinessCentralSettingsStore store, GameDocumentPolicy policy, CancellationToken ct)
        {
            SettingDocumentRecord record = (await store.ListAsync("GAME", "", ct)
                .ConfigureAwait(false)).SingleOrDefault(r => r.Name == policy.Document);
            string content = record == null ? policy.Empty() : record.Content;
            policy.Validate(content);
            policy.Confirmed?.Invoke(content);
            return (record, content);
        }
        /// <summary>
        /// Only messages that start with the policy prefix followed by "_" and are at most 64
        /// characters reach the client; anything else becomes that policy's "invalid_document" key.
        /// </summary>
        static string Bounded(GameDocumentPolicy policy, string message)
        {
            return message != null && message.StartsWith(policy.Prefix + "_", StringComparison.Ordinal) &&
                message.Length <= 64 ? message : policy.Key("invalid_document");
        }
        /// <summary>
        /// An error reply is a GameError whose content is a JSON object holding "error" and whose
        /// hash is empty. A success reply hashes the content, or "" when the content is null.
        /// </summary>
        static void GameReply(ISettingsPeer peer, GameDocumentPolicy policy, string content, string error, bool unchanged = false)
        {
            var document = new SettingsDocumentData {
                Name = policy.Document,
                Content = error == null ? (unchanged ? null : content) :
                    new JObject { ["error"] = error }.ToString(),
                Hash = error == null ? policy.Hash(content ?? "") : "" };
            peer.Send(error == null ? SettingsReply.GameDocument : SettingsReply.GameError,
                SettingsSync.Encode(new[] { document }));
        }

        /// <summary>
        /// Requires a "user_defaults" game record with a positive revision, parses it (Parse throws
        /// on bad content), and rejects it if a stored ContentHash disagrees with the recomputed
        /// hash. Its InvalidOperationException messages reach the client through Run.
        /// </summary>
        static async Task<SettingDocumentRecord> Defaults(BusinessCentralSettingsStore store,
            CancellationToken ct)
        {
            SettingDocumentRecord defaults = (await store.ListAsync("GAME", "", ct)
                .ConfigureAwait(false)).FirstOrDefault(r => r.Name == "user_defaults");
            if (defaults == null || defaults.Revision <= 0)
                throw new InvalidOperationException("defaults_authority_unavailable");
            UserDefaults.Parse(defaults.Content);
            string hash = SettingsSync.Hash(defaults.Content);
            if (!string.IsNullOrEmpty(defaults.ContentHash) && defaults.ContentHash != hash)
                throw new InvalidOperationException("defaults_authority_hash_mismatch");
            return defaults;
        }

        /// <summary>
        /// An account with no "defaults_ack" and no "graphics" or "ui" record accepts the current
        /// defaults automatically, then the list is fetched again. The cache is dropped and
        /// reloaded so the manifest matches the store. "pending" is true while the ack does not
        /// match the current revision and hash.
        /// </summary>
        async Task SendCurrentManifest(BusinessCentralSettingsStore store, ISettingsPeer peer,
            CancellationToken ct)
        {
            string account = peer.Account;
            SettingDocumentRecord defaults = await Defaults(store, ct).ConfigureAwait(false);
            IReadOnlyList<SettingDocumentRecord> users = await store
                .ListAsync("USER", account, ct).ConfigureAwait(false);
            SettingDocumentRecord ack = users.FirstOrDefault(
                r => r.Name == "defaults_ack");
            if (ack == null && !users.Any(
                    r => r.Name == "graphics" || r.Name == "ui"))
            {
                await DecideDefaults(store, account, defaults, users, "accept",
                    ct).ConfigureAwait(false);
                users = await store.ListAsync("USER", account, ct).ConfigureAwait(false);
                ack = users.FirstOrDefault(r => r.Name == "defaults_ack");
            }
            cache.TryRemove(account, out _);
            var docs = await Documents(store, account, ct).ConfigureAwait(false);
            string defaultsHash = SettingsSync.Hash(defaults.Content);
            var offer = new JObject {
                ["revision"] = defaults.Revision,
                ["hash"] = defaultsHash,
                ["pending"] = !UserDefaults.IsAcknowledged(ack?.Content,
                    defaults.Revision, defaultsHash) };
            var response = new List<SettingsDocumentData>();
            // Cached documents are listed by name and hash only; the offer is the only entry that
            // carries content.
            lock (docs) foreach (SettingsDocumentData document in docs.Values)
                    response.Add(new SettingsDocumentData { Name = document.Name, Hash = document.Hash });
            response.Add(new SettingsDocumentData { Name = "defaults_offer",
                Content = offer.ToString(), Hash = defaultsHash });
            peer.Send(SettingsReply.Manifest, SettingsSync.Encode(response));
        }

        /// <summary>
        /// The command's JSON must name the current defaults revision and hash, or RequireVersion
        /// fails. Publishing checks permission again, normalizes the new defaults through Parse and
        /// Canonicalize, and replaces the record. Both branches end by sending a fresh manifest.
        /// </summary>
        async Task HandleDefaults(BusinessCentralSettingsStore store, ISettingsPeer peer,
            SettingsDocumentData command, CancellationToken ct)
        {
            string account = peer.Account;
            if (command.Content == null) throw new FormatException("Missing defaults command.");
            var request = JObject.Parse(SettingsSync.Canonicalize(command.Content));
            SettingDocumentRecord defaults = await Defaults(store, ct).ConfigureAwait(false);
            UserDefaults.RequireVersion(request, defaults.Revision, SettingsSync.Hash(defaults.Content));
            if (command.Name == "defaults_publish")
            {
                if (!hasPermission(account, "cmd.movement"))
                    throw new UnauthorizedAccessException("defaults_permission_denied");
                string normalized = SettingsSync.Canonicalize(
                    UserDefaults.Parse(request["defaults"]?.ToString() ?? "").ToString());
                await store.ReplaceAsync(defaults, normalized,
                    SettingsSync.Hash(normalized), account, ct).ConfigureAwait(false);
                Result(peer, "defaults_published");
            }
            else
            {
                string decision = request.Value<string>("decision");
                // Only "accept" and "decline" are valid. A decision that is already acknowledged
                // is not written again, but the status reply is still sent.
                if (decision != "accept" && decision != "decline")
                    throw new FormatException("Invalid defaults decision.");
                IReadOnlyList<SettingDocumentRecord> users = await store
                    .ListAsync("USER", account, ct).ConfigureAwait(false);
                if (!UserDefaults.IsAcknowledged(users.FirstOrDefault(
                    r => r.Name == "defaults_ack")?.Content, defaults.Revision,
                        SettingsSync.Hash(defaults.Content)))
                    await DecideDefaults(store, account, defaults, users, decision, ct)
                        .ConfigureAwait(false);
                Result(peer, decision == "accept" ? "defaults_accepted" : "defaults_declined");
            }
            await SendCurrentManifest(store, peer, ct).ConfigureAwait(false);
        }
        /// <summary>
        /// Builds the merged graphics and ui texts plus a canonical ack, then passes them to the
        /// store as one command. The current revisions are included, using 0 for records that do
        /// not exist. The cache is dropped afterwards because the user records have changed.
        /// </summary>
        async Task DecideDefaults(BusinessCentralSettingsStore store, string account,
            SettingDocumentRecord defaults, IReadOnlyList<SettingDocumentRecord> users,
            string decision, CancellationToken ct)
        {
            var values = UserDefaults.Parse(defaults.Content);
            string graphics = UserDefaults.Apply(users.FirstOrDefault(
                r => r.Name == "graphics")?.Content, (JObject)values["graphics"]);
            string ui = UserDefaults.Apply(users.FirstOrDefault(
                r => r.Name == "ui")?.Content, (JObject)values["ui"]);
            // The ack ties the decision to this defaults revision and content hash; IsAcknowledged
            // compares against those values.
            string ack = SettingsSync.Canonicalize(new JObject {
                ["revision"] = defaults.Revision,
                ["hash"] = SettingsSync.Hash(defaults.Content),
                ["decision"] = decision }.ToString());
            var command = new JObject {
                ["decision"] = decision,
                ["hash"] = SettingsSync.Hash(defaults.Content),
                ["graphicsRevision"] = users.FirstOrDefault(r => r.Name == "graphics")?.Revision ?? 0,
                ["uiRevision"] = users.FirstOrDefault(r => r.Name == "ui")?.Revision ?? 0,
                ["ackRevision"] = users.FirstOrDefault(r => r.Name == "defaults_ack")?.Revision ?? 0,
                ["graphicsContent"] = graphics, ["graphicsHash"] = SettingsSync.Hash(graphics),
                ["uiContent"] = ui, ["uiHash"] = SettingsSync.Hash(ui),
                ["ackContent"] = ack, ["ackHash"] = SettingsSync.Hash(ack) };
            await store.ApplyUserDefaultsAsync(defaults, account, command, ct)
                .ConfigureAwait(false);
            cache.TryRemove(account, out _);
        }

        /// <summary>
        /// Every status, including ones unrelated to defaults, travels as an Ack holding a single
        /// "defaults_result" document.
        /// </summary>
        static void Result(ISettingsPeer peer, string status)
        {
            peer.Send(SettingsReply.Ack, SettingsSync.Encode(new[] { new SettingsDocumentData {
                Name = "defaults_result", Content = new JObject { ["status"] = status }.ToString() } }));
        }

        /// <summary>
        /// Any exception during canonicalization or validation yields false with canonical set to
        /// "". Only "graphics", "ui", "designer" and "interactions" get schema checks; other names
        /// only need to canonicalize.
        /// </summary>
        static bool TryUserCanonical(string name, string content, out string canonical)
        {
            try
            {
                canonical = SettingsSync.Canonicalize(content);
                if (name == "graphics" || name == "ui")
                    UserDefaults.Validate(name, JObject.Parse(canonical));
                if (name == "designer")
                    DesignerWorkflow.Validate(JObject.Parse(canonical));
                if (name == "interactions")
                    InteractionPreferences.Validate(JObject.Parse(canonical));
                return true;
            }
            catch (Exception) { canonical = ""; return false; }
        }
        /// <summary>
        /// The window restarts once more than a minute has passed since its start. For example, the
        /// 21st call inside one window brings Count to 21, which exceeds 20 and returns false;
        /// denied calls keep raising the count.
        /// </summary>
        bool AllowUpload(int sessionId)
        {
            DateTime now = DateTime.UtcNow;
            return uploadRate.AddOrUpdate(sessionId, _ => (now, 1), (_, old) =>
                now - old.Start > TimeSpan.FromMinutes(1) ? (now, 1) : (old.Start, old.Count + 1)).Count
                    <= MaxUploadsPerMinute;
        }

        /// <summary>
        /// Returns the cached map when present. Otherwise it skips server-owned and non-user
        /// records, and throws if a stored user document fails canonicalization, so Run drops the
        /// cache and reports failure. If another task added a map first, GetOrAdd returns that one.
        /// </summary>
        async Task<Dictionary<string, SettingsDocumentData>> Documents(
            BusinessCentralSettingsStore store, string account, CancellationToken ct)
        {
            if (cache.TryGetValue(account, out var documents)) return documents;
            var loaded = new Dictionary<string, SettingsDocumentData>(StringComparer.Ordinal);
            foreach (SettingDocumentRecord record in await store.ListAsync("USER", account, ct).ConfigureAwait(false))
            {
                if (SettingsSync.IsServerOwnedUserDocument(record.Name) || !SettingsSync.IsUserDocument(record.Name)) continue;
                if (!TryUserCanonical(record.Name, record.Content, out string canonical))
                    throw new FormatException("Invalid authoritative BC document " + account + "/" + record.Name + ".");
                loaded[record.Name] = new SettingsDocumentData { Name = record.Name, Content = canonical, Hash = SettingsSync.Hash(canonical) };
            }
            return cache.GetOrAdd(account, loaded);
        }

        /// <summary>
        /// Runs on the thread pool without being awaited. The semaphore wait has no timeout; the
        /// 15-second token limits only the work itself. An InvalidOperationException message is
        /// sent to the client as the status, and any other failure gets a generic status.
        /// </summary>
        void Run(ISettingsPeer peer, Func<CancellationToken, Task> work)
        {
            string account = peer.Account;
            SemaphoreSlim accountLock = accountLocks.GetOrAdd(
                account, _ => new SemaphoreSlim(1, 1));
            Task.Run(async () =>
            {
                await accountLock.WaitAsync().ConfigureAwait(false);
                try
                {
                    using (var timeout = new CancellationTokenSource(Timeout))
                        await work(timeout.Token).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    cache.TryRemove(account, out _);
                    Result(peer, ex is InvalidOperationException ? ex.Message :
                        "settings_not_saved_or_synchronized");
                    warn(string.Format("[UserSettings] {0} (session {1}): {2}",
                        account, peer.SessionId, ex.GetBaseException().Message));
                }
                finally { accountLock.Release(); }
            });
        }
        /// <summary>
        /// Applies to each piece of account work queued through Run.
        /// </summary>
        static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);
        /// <summary>
        /// Applies to each game-document request, including its wait for the policy gate.
        /// </summary>
        static readonly TimeSpan GameDocumentTimeout = TimeSpan.FromSeconds(20);
    }
}
