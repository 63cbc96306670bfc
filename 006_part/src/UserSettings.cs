/*
 * Keeps user settings as per-document JSON overrides on top of bundled defaults, caches them on
 * disk per server and character, and keeps them in step with the server. OnManifest reloads the
 * cache and compares local, base and server hashes for each document, then requests downloads or
 * sends uploads. OnDocuments stores downloaded copies together with their hash as the new base.
 * SetMany validates local edits, caches them and uploads them, and OnAck advances the base once
 * the server confirms a hash. A separate defaults exchange tracks a server offer and blocks edits
 * while a publish or decision is in flight. Network handlers queue Unity work on MainThread, which
 * Pump drains each frame, while Gate guards Documents.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using forever.Networking.NetworkPacket;
using forever.RuntimeSupport;
using forever.UnityLogger;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>
/// Server-synchronized user settings and their local cache per server and
/// character. Both sides negotiate through hash comparisons; graphics are
/// applied only outside batch mode.
/// </summary>
public static class UserSettings
{
    /// <summary>
    /// Prefix for info-level log lines. The warning lines write their own bracketed prefix.
    /// </summary>
    private const string Tag = "[" + nameof(UserSettings) + "] ";
    /// <summary>
    /// Guards Documents, which both network handlers and local callers read and replace.
    /// </summary>
    private static readonly object Gate = new object();
    /// <summary>
    /// Holds only the values the user or server stored, keyed by document name. Bundled defaults
    /// are never put in here, and Get and Show add them on read.
    /// </summary>
    private static readonly Dictionary<string, JObject> Documents = new Dictionary<string, JObject>();
    /// <summary>
    /// Work produced by network callbacks that must touch Unity objects. Pump.Update runs it on the
    /// main thread.
    /// </summary>
    private static readonly ConcurrentQueue<Action> MainThread = new ConcurrentQueue<Action>();
    /// <summary>
    /// Null when no local character name was known at the last manifest. Every cache read and write
    /// then does nothing.
    /// </summary>
    private static string cacheDirectory;
    /// <summary>
    /// One-shot flag. It is set when a defaults_result reports defaults_accepted, and the next
    /// OnManifest uses it to force downloads of graphics and ui and then clears it.
    /// </summary>
    private static bool acceptDownload;

    /// <summary>
    /// Raised at the end of Apply, after key bindings, language and graphics have been applied.
    /// </summary>
    public static event Action Changed;
    /// <summary>
    /// Cleared while downloads or a defaults refresh are outstanding. OnManifest sets it when
    /// nothing needs downloading, and OnDocuments sets it when non-preview documents arrive.
    /// </summary>
    public static bool Synchronized { get; private set; }
    /// <summary>
    /// The server's pending flag, read from the last defaults_offer in a manifest.
    /// </summary>
    public static bool DefaultsPending { get; private set; }
    /// <summary>
    /// True from SendDefaults until the defaults_result ack is processed on the main thread or the
    /// next manifest resets it. SetMany refuses all edits while it is set.
    /// </summary>
    public static bool DefaultsRequestPending { get; private set; }
    /// <summary>
    /// Revision from the last defaults offer. It is echoed back in every publish and decision.
    /// </summary>
    public static int DefaultsRevision { get; private set; }
    public static string DefaultsHash { get; private set; }
    public static string DefaultsStatus { get; private set; }

    public static void RefreshDefaults()
    {
        // Sends a bare defaults_offer request and clears Synchronized, so publish and decide
        // refuse until OnManifest or OnDocuments sets it again.
        if (DefaultsRequestPending || GameClient.NetworkClient == null) return;
        Synchronized = false;
        Send(PacketType.Settings, new[] { new SettingsDocumentData { Name = "defaults_offer" } });
    }

    public static bool PublishCurrentDefaults(out string error)
    {
        // Requires the cmd.movement permission, a synchronized state, a known offer hash and no
        // request in flight.
        error = null;
        if (!ClientPermissions.Has("cmd.movement"))
        {
            error = "defaults_permission_denied";
            return false;
        }
        if (!Synchronized || DefaultsHash == null || DefaultsRequestPending)
        {
            error = "defaults_not_ready";
            return false;
        }
        // Starts from the effective graphics document (defaults merged with user values) and
        // overwrites it with live values. FOV and view distance come from the main camera when one
        // exists, otherwise from stored values with fallbacks of 60 and 2000.
        JObject graphics = JObject.Parse(Show("graphics"));
        graphics["fieldOfView"] = GraphicsNumber(
            "fieldOfView", Camera.main != null ? Camera.main.fieldOfView : 60f);
        graphics["viewDistance"] = GraphicsNumber(
            "viewDistance", Camera.main != null ? Camera.main.farClipPlane : 2000f);
        graphics["grassDistance"] = GraphicsDistance("grassDistance");
        graphics["objectDistance"] = GraphicsDistance("objectDistance");
        graphics["detailDistance"] = GraphicsNumber("detailDistance", 1f);
        graphics["fogStart"] = GraphicsNumber("fogStart", 0.5f);
        graphics["qualityLevel"] = QualitySettings.GetQualityLevel();
        graphics["vSync"] = QualitySettings.vSyncCount > 0;
        graphics["targetFrameRate"] = Application.targetFrameRate;
        // Windowed maps to windowed and FullScreenWindow to borderless. Any other mode, such as
        // exclusive or maximized, is published as fullscreen.
        graphics["windowMode"] = Screen.fullScreenMode == FullScreenMode.Windowed ? "windowed"
            : Screen.fullScreenMode == FullScreenMode.FullScreenWindow ? "borderless" : "fullscreen";
        JObject payload = new JObject
        {
            ["graphics"] = graphics,
            ["ui"] = JObject.Parse(Show("ui"))
        };
        // UserDefaults.Parse serves only as a check here. Any exception it throws is returned as
        // the error, and nothing is sent.
        try { UserDefaults.Parse(payload.ToString()); }
        catch (Exception exception) { error = exception.Message; return false; }
        // The payload is nested under "defaults". SendDefaults then adds the offer's revision and
        // hash.
        SendDefaults("defaults_publish", new JObject { ["defaults"] = payload });
        return true;
    }

    public static bool DecideDefaults(bool accept, out string error)
    {
        // A decision needs a pending offer from the last manifest and no request already in
        // flight.
        error = null;
        if (!DefaultsPending || DefaultsRequestPending || !Synchronized || DefaultsHash == null)
        {
            error = "defaults_not_ready";
            return false;
        }
        SendDefaults("defaults_decision", new JObject
            { ["decision"] = accept ? "accept" : "decline" });
        return true;
    }

    private static void SendDefaults(string name, JObject command)
    {
        // Stamps the revision and hash of the last offer, sets the pending flag and status, then
        // uploads. The flag stays set until OnAck handles defaults_result or OpenCache resets it
        // on the next manifest.
        command["revision"] = DefaultsRevision;
        command["hash"] = DefaultsHash;
        DefaultsRequestPending = true;
        DefaultsStatus = "defaults_request_pending";
        Upload(new[] { new SettingsDocumentData { Name = name, Content = command.ToString() } });
    }

    /// <summary>
    /// The bundled defaults of a document.
    /// </summary>
    public static JObject Defaults(string name)
    {
        // Builds a fresh object on each call, so callers may merge into it or change it freely.
        // Names without a case, graphics among them, get an empty object, so graphics lookups fall
        // back to the defaults their callers pass.
        switch (name)
        {
            case "designer":
                return new JObject { ["yawStep"] = 15f, ["heightStep"] = 0.25f };
            case "controls":
                JObject controls = new JObject();
                // Each default key binding is stored under its action name as the KeyCode's enum
                // name.
                foreach (KeyValuePair<string, KeyCode> binding in KeyBindings.Defaults)
                    controls[binding.Key] = binding.Value.ToString();
                return controls;
            case "ui":
                return new JObject
                {
                    ["language"] = "de",
                    ["allowBots"] = true,
                    ["audioDistance"] = 35f,
                    ["mouseSensitivity"] = 1f,
                    ["maxZoomDistance"] = 40f,
                    ["cameraFollowDeadzone"] = ThirdPersonCameraSettings.Default("cameraFollowDeadzone"),
                    ["cameraFollowDelay"] = ThirdPersonCameraSettings.Default("cameraFollowDelay"),
                    ["cameraFollowSmoothTime"] = ThirdPersonCameraSettings.Default("cameraFollowSmoothTime"),
                    ["cameraRotationDelay"] = ThirdPersonCameraSettings.Default("cameraRotationDelay"),
                    ["cameraRotationSmoothTime"] = ThirdPersonCameraSettings.Default("cameraRotationSmoothTime"),
                    ["showTargetBounds"] = false,
                    ["showBreadcrumbs"] = false,
                    ["buildCtrlSuspendsSnap"] = true,
                    ["buildAltSuspendsGrid"] = true
                };
            default:
                return new JObject();
        }
    }

    public static string Get(string document, string key)
    {
        // A user value takes precedence over the default. Strings come back unquoted and other
        // tokens as compact JSON, for example a stored true becomes "true". The result is null
        // when neither the user nor the defaults has the key.
        lock (Gate)
        {
            if (Documents.TryGetValue(document, out JObject user) && user.TryGetValue(key, out JToken stored))
                return stored.Type == JTokenType.String ? (string)stored : stored.ToString(Newtonsoft.Json.Formatting.None);
        }
        // The default lookup runs outside the lock because Defaults builds a new object and
        // touches no shared state.
        JToken defaults = Defaults(document)[key];
        return defaults == null ? null
            : defaults.Type == JTokenType.String ? (string)defaults
            : defaults.ToString(Newtonsoft.Json.Formatting.None);
    }

    /// <summary>
    /// A document as it will actually be used: the bundled defaults with the
    /// user's entries merged over them.
    /// </summary>
    public static string Show(string document)
    {
        // Merge replaces each default key that the user document also holds and keeps the rest.
        // With user {"language":"en"}, the ui result has language en and every other key at its
        // default.
        JObject effective = Defaults(document);
        lock (Gate)
        {
            if (Documents.TryGetValue(document, out JObject user)) effective.Merge(user);
        }
        return effective.ToString(Newtonsoft.Json.Formatting.None);
    }

    public static bool Set(string document, string key, string value, out string error)
    {
        // A single edit goes through the same batch path, so it gets the same checks and a single
        // upload.
        return SetMany(new[] { (document, key, value) }, out error);
    }

    /// <summary>
    /// Validates and merges a whole batch before anything is applied or
    /// written, each changed document is uploaded exactly once.
    /// </summary>
    public static bool SetMany(IReadOnlyList<(string document, string key, string value)> edits, out string error)
    {
        // Edits are refused while a defaults publish or decision is in flight.
        error = null;
        if (DefaultsRequestPending)
        {
            error = "defaults_request_pending";
            return false;
        }
        // A null batch or one with more than 64 edits is rejected. An empty batch returns true and
        // changes, writes and uploads nothing.
        if (edits == null || edits.Count > 64)
        {
            error = "invalid settings batch";
            return false;
        }
        List<SettingsDocumentData> changed = new List<SettingsDocumentData>();
        lock (Gate)
        {
            // Edits go into deep clones, one per document, so a failure at any edit leaves
            // Documents untouched. Later edits in the batch see earlier ones, and for a repeated
            // key the last edit wins.
            Dictionary<string, JObject> edited = new Dictionary<string, JObject>();
            foreach ((string document, string key, string value) in edits)
            {
                if (!SettingsSync.IsUserDocument(document))
                {
                    error = "unknown document '" + document + "'";
                    return false;
                }
                if (string.IsNullOrWhiteSpace(key) || key.Length > 50)
                {
                    error = "invalid key";
                    return false;
                }
                if (!Validate(document, key, value, out JToken token, out error)) return false;
                if (!edited.TryGetValue(document, out JObject user))
                    edited[document] = user = Documents.TryGetValue(document, out JObject stored)
                        ? (JObject)stored.DeepClone() : new JObject();
                // A null token comes from a null or "default" value. It removes the key, so the
                // bundled default applies again.
                if (token == null) user.Remove(key);
                else user[key] = token;
            }
            // Every edited document is canonicalized and hashed before anything is committed. An
            // exception from either aborts the whole batch.
            try
            {
                foreach (KeyValuePair<string, JObject> item in edited)
                {
                    string canonical = SettingsSync.Canonicalize(item.Value.ToString(Newtonsoft.Json.Formatting.None));
                    string hash = SettingsSync.Hash(canonical);
                    changed.Add(new SettingsDocumentData { Name = item.Key, Content = canonical, Hash = hash });
                }
            }
            catch (Exception exception)
            {
                error = exception.Message;
                return false;
            }
            // The commit re-parses the canonical text, so memory holds exactly what is cached and
            // uploaded.
            foreach (SettingsDocumentData item in changed)
                Documents[item.Name] = JObject.Parse(item.Content);
        }
        // The cache is written outside the lock and with no base hash. The .base file keeps the
        // last agreed hash until OnAck confirms the new content.
        foreach (SettingsDocumentData item in changed)
            WriteCache(item.Name, item.Content, null);
        // Apply runs synchronously on the caller's thread here, whereas network handlers queue it
        // on MainThread.
        if (changed.Count > 0) { Upload(changed); Apply(); }
        return true;
    }

    private static bool Validate(string document, string key, string value,
        out JToken token, out string error)
    {
        // Turns the text value into a typed token. Returning true with a null token means "remove
        // the key". Documents are matched in order, and any document not matched by name falls
        // through to the ui rules at the end.
        token = null;
        error = null;
        if (value == null || value == "default") return true;
        if (document == "interactions")
        {
            if (!InteractionPreferences.Allows(key, value))
            {
                error = "interaction_invalid_preference";
                return false;
            }
            token = value;
            return true;
        }
        if (document == "designer")
        {
            if (DesignerWorkflow.TryStep(key, value, out float step))
            {
                token = step;
                return true;
            }
            error = "designer_steps_invalid";
            return false;
        }
        if (document == "controls")
        {
            if (!KeyBindings.Defaults.ContainsKey(key))
            {
                error = "unknown action '" + key + "' (" + string.Join(", ", KeyBindings.Defaults.Keys) + ")";
                return false;
            }
            // Parsing ignores case, and the key is stored under its enum name, so "space" is
            // stored as "Space". KeyCode.None is refused.
            if (!Enum.TryParse(value, true, out KeyCode code) || code == KeyCode.None)
            {
                error = "unknown key '" + value + "'";
                return false;
            }
            token = code.ToString();
            return true;
        }
        if (document == "graphics")
        {
            switch (key)
            {
                case "windowMode":
                    if (value != "fullscreen" && value != "borderless" && value != "windowed")
                    { error = "fullscreen|borderless|windowed expected"; return false; }
                    token = value;
                    return true;
                case "grassDistance":
                case "objectDistance":
                    float distance = 0f;
                    // GraphicsDistances fills in both the parsed distance and the error message
                    // through the ref arguments.
                    if (!GraphicsDistances.TryParse(key, value, ref distance, ref error))
                        return false;
                    token = distance;
                    return true;
                case "fieldOfView":
                case "viewDistance":
                case "detailDistance":
                case "fogStart":
                    // The allowed ranges are fieldOfView 40..110, viewDistance 250..10000,
                    // detailDistance 0.25..2 and fogStart 0.05..0.95. For example, fieldOfView
                    // "120" fails with "number 40..110 expected", while "90" is stored as the
                    // float 90.
                    float minimum = key == "fieldOfView" ? 40f : key == "viewDistance" ? 250f :
                        key == "detailDistance" ? .25f : .05f;
                    float maximum = key == "fieldOfView" ? 110f : key == "viewDistance" ? 10000f :
                        key == "detailDistance" ? 2f : .95f;
                    if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float number)
                        || float.IsNaN(number) || float.IsInfinity(number) || number < minimum || number > maximum)
                    { error = string.Format("number {0}..{1} expected", minimum, maximum); return false; }
                    token = number;
                    return true;
                // "fullscreen" is a boolean that ApplyGraphics uses only when windowMode is
                // absent.
                case "fullscreen":
                case "vSync":
                    if (!bool.TryParse(value, out bool flag)) { error = "true|false expected"; return false; }
                    token = flag;
                    return true;
                case "qualityLevel":
                case "targetFrameRate":
                    // Both keys share the range -1..1000. ApplyGraphics ignores any quality level
                    // outside QualitySettings.names.
                    if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int whole)
                        || whole < -1 || whole > 1000)
                    { error = "integer -1..1000 expected"; return false; }
                    token = whole;
                    return true;
                default:
                    error = "graphics keys: windowMode, fieldOfView, viewDistance, grassDistance, "
                          + "objectDistance, detailDistance, fogStart, fullscreen, vSync, qualityLevel, targetFrameRate";
                    return false;
            }
        }
        // UI
        if (key == "audioDistance")
        {
            // audioDistance must be a finite invariant-culture number from 5 to 100.
            if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float distance)
                || float.IsNaN(distance) || float.IsInfinity(distance)
                || distance < 5f || distance > 100f)
            { error = string.Format("number {0}..{1} expected", 5f, 100f); return false; }
            token = distance;
            return true;
        }
        if (ThirdPersonCameraSettings.Contains(key))
        {
            // Camera timing keys take their limits from ThirdPersonCameraSettings. The error
            // message always names 0 as the lower bound.
            if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds)
                || !ThirdPersonCameraSettings.IsValid(key, seconds))
            { error = "number 0.." + ThirdPersonCameraSettings.Maximum(key) + " expected"; return false; }
            token = seconds;
            return true;
        }
        if (key == "mouseSensitivity" || key == "maxZoomDistance")
        {
            if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float number)
                || !(key == "mouseSensitivity" ? ClientCameraPreferences.IsValidSensitivity(number)
                    : ClientCameraPreferences.IsValidMaxZoom(number)))
            { error = key == "mouseSensitivity" ? "number 0.1..5 expected" : "number 6..100 expected"; return false; }
            token = number;
            return true;
        }
        if (key == "allowBots" || key == "showTargetBounds" || key == "showBreadcrumbs"
            || key == "buildCtrlSuspendsSnap" || key == "buildAltSuspendsGrid")
        {
            // bool.TryParse accepts "true" and "false" in any letter case.
            if (!bool.TryParse(value, out bool flag)) { error = "true|false expected"; return false; }
            token = flag;
            return true;
        }
        // The only key left is language. Its length limit of 10 is checked before trimming, and
        // the value is stored trimmed and lowercased, so " DE " becomes "de".
        if (key != "language" || value.Length > 10)
        {
            error = "ui keys: language, allowBots, audioDistance, mouseSensitivity, maxZoomDistance, "
                  + "showTargetBounds, showBreadcrumbs, buildCtrlSuspendsSnap, buildAltSuspendsGrid";
            return false;
        }
        token = value.Trim().ToLowerInvariant();
        return true;
    }

    /// <summary>
    /// Compares the cached documents with the server manifest and downloads or
    /// uploads each one as the hashes decide.
    /// </summary>
    public static void OnManifest(byte[] payload)
    {
        // Bots ignore manifests completely, so no cache is opened and nothing is loaded or sent.
        if (ClientBotDriver.IsBot) return;
        List<SettingsDocumentData> manifest;
        // An undecodable manifest is logged and dropped with all state unchanged.
        try { manifest = forever.RuntimeSupport.SettingsSync.Decode(payload); }
        catch (Exception exception)
        {
            UnityLogger.Warn("[UserSettings] invalid manifest: " + exception.Message);
            return;
        }
        // OpenCache resets the defaults state and clears Documents before they are reloaded. Any
        // document that is neither cached nor downloaded then reads as its defaults.
        OpenCache();
        SettingsDocumentData defaultsOffer = manifest.FirstOrDefault(document => document.Name == "defaults_offer");
        if (defaultsOffer?.Content != null)
        {
            JObject offer = JObject.Parse(SettingsSync.Canonicalize(defaultsOffer.Content));
            DefaultsRevision = offer.Value<int>("revision");
            DefaultsHash = offer.Value<string>("hash");
            DefaultsPending = offer.Value<bool>("pending");
            DefaultsRequestPending = false;
            // The check runs when the queued action runs on the main thread, not when it is
            // queued.
            MainThread.Enqueue(() => { if (DefaultsPending) CameraSettingsPanel.Open(); });
        }
        Dictionary<string, SettingsDocumentData> server = manifest
            .Where(document => SettingsSync.IsUserDocument(document.Name)).ToDictionary(document => document.Name);
        List<SettingsDocumentData> download = new List<SettingsDocumentData>();
        List<SettingsDocumentData> upload = new List<SettingsDocumentData>();
        // Walks every known user document, including ones the manifest does not list, which get a
        // null server hash.
        foreach (string name in SettingsSync.UserDocumentNames)
        {
            // The base hash is the last hash that both sides were recorded as sharing. It and the
            // canonical cached content feed Decide.
            string content = ReadCache(name, out string baseHash);
            string userHash = content == null ? null : SettingsSync.Hash(content);
            string serverHash = server.TryGetValue(name, out SettingsDocumentData entry) ? entry.Hash : null;
            // Cached values are loaded right away, whatever their state
            // relative to the server.
            if (content != null) lock (Gate) Documents[name] = JObject.Parse(content);
            // After an accepted defaults request, graphics and ui are downloaded whenever the
            // server lists them, even over local edits. Every other case is left to Decide with
            // the local, base and server hashes.
            SettingsSyncAction action = acceptDownload && (name == "graphics" || name == "ui") && serverHash != null
                ? SettingsSyncAction.Download : SettingsSync.Decide(userHash, baseHash, serverHash);
            switch (action)
            {
                case SettingsSyncAction.Download:
                    download.Add(new SettingsDocumentData { Name = name });
                    break;
                case SettingsSyncAction.Upload:
                    upload.Add(new SettingsDocumentData { Name = name, Content = content, Hash = userHash });
                    break;
                default:
                    // When no transfer is needed, a local hash that differs from the base is
                    // recorded as the new base for the next comparison.
                    if (userHash != null && userHash != baseHash) WriteBase(name, userHash);
                    break;
            }
        }
        acceptDownload = false;
        UnityLogger.Info(Tag + string.Format("manifest: {0} on server, download {1}, upload {2}.",
            manifest.Count, download.Count, upload.Count));
        if (download.Count > 0) Send(PacketType.Settings, download);
        if (upload.Count > 0) Upload(upload);
        // Synchronized stays false while requested downloads are outstanding. OnDocuments sets it
        // once they arrive.
        Synchronized = download.Count == 0;
        MainThread.Enqueue(Apply);
    }

    public static void OnDocuments(byte[] payload)
    {
        // Handles server replies carrying document contents, either downloaded user documents or
        // movement previews.
        List<SettingsDocumentData> documents;
        try { documents = SettingsSync.Decode(payload); }
        catch (Exception exception)
        {
            UnityLogger.Warn("[UserSettings] invalid documents: " + exception.Message);
            return;
        }
        foreach (SettingsDocumentData document in documents)
        {
            if (document.Name == "movement.preview")
            {
                // A movement preview answer is handed to the input client
                // together with the current generation and not stored.
                if (document.Content != null)
                {
                    // The generation is read when the reply arrives, not when the queued action
                    // runs.
                    int generation = InputClient.MovementGeneration;
                    MainThread.Enqueue(() =>
                        InputClient.ApplyMovementPreview(document.Content, generation));
                }
                continue;
            }
            // Unknown names and entries without content are skipped.
            if (!SettingsSync.IsUserDocument(document.Name) || document.Content == null) continue;
            string canonical;
            // A document that fails to canonicalize is dropped alone, and the rest of the reply is
            // still processed.
            try { canonical = SettingsSync.Canonicalize(document.Content); }
            catch (Exception exception)
            {
                UnityLogger.Warn("[UserSettings] document '" + document.Name + "' rejected: " + exception.Message);
                continue;
            }
            string hash = SettingsSync.Hash(canonical);
            // The server copy replaces memory and cache, and its hash becomes the base, marking
            // both sides as agreed.
            lock (Gate) Documents[document.Name] = JObject.Parse(canonical);
            WriteCache(document.Name, canonical, hash);
            UnityLogger.Info(Tag + document.Name + " from server (" + hash.Substring(0, 12) + ").");
        }
        // A reply holding only previews, or an empty reply (TrueForAll is true for an empty list),
        // leaves Synchronized unchanged and does not trigger Apply.
        if (documents.TrueForAll(document => document.Name == "movement.preview")) return;
        Synchronized = true;
        MainThread.Enqueue(Apply);
    }

    public static void OnAck(byte[] payload)
    {
        List<SettingsDocumentData> entries;
        try { entries = SettingsSync.Decode(payload); }
        catch (Exception exception)
        {
            UnityLogger.Warn("[UserSettings] invalid ack: " + exception.Message);
            return;
        }
        foreach (SettingsDocumentData entry in entries)
        {
            if (entry.Name == "defaults_result" && entry.Content != null)
            {
                // Status and the pending flag change on the main thread, but acceptDownload is set
                // at once, so the next manifest sees it.
                string status = JObject.Parse(entry.Content).Value<string>("status");
                MainThread.Enqueue(() =>
                {
                    DefaultsStatus = status;
                    DefaultsRequestPending = false;
                    if (status == "defaults_accepted") CameraSettingsPanel.ClosePanel();
                });
                if (status == "defaults_accepted") acceptDownload = true;
            }
            else if (SettingsSync.IsUserDocument(entry.Name))
            {
                // The base advances only if the cache still holds the acknowledged content. If the
                // user edited again in the meantime, the hashes differ and the newer edit still
                // counts as local.
                string content = ReadCache(entry.Name, out _);
                if (content != null && SettingsSync.Hash(content) == entry.Hash) WriteBase(entry.Name, entry.Hash);
                UnityLogger.Info(Tag + entry.Name + " stored on server ("
                    + entry.Hash.Substring(0, Math.Min(12, entry.Hash.Length)) + ").");
            }
        }
    }

    private static void Upload(IEnumerable<SettingsDocumentData> documents)
    {
        // Uploads are skipped for bots and without a connection.
        if (GameClient.NetworkClient == null || ClientBotDriver.IsBot) return;
        Send(PacketType.SettingsSet, documents);
    }

    private static void Send(PacketType type, IEnumerable<SettingsDocumentData> documents)
    {
        // Encodes the documents into a single packet of the given type. Without a client the
        // null-conditional call sends nothing.
        GameClient.NetworkClient?.Send(new forever.Networking.NetworkPacket.NetworkPacket
        {
            PacketType = (int)type,
            PacketData = SettingsSync.Encode(documents)
        });
    }

    private static void OpenCache()
    {
        // Resets the defaults state on every manifest. OnManifest fills it again only when an
        // offer is present.
        DefaultsHash = null;
        DefaultsRevision = 0;
        DefaultsPending = false;
        DefaultsRequestPending = false;
        // With no character name, caching turns off and Documents is not cleared.
        string character = GameClient.LocalPlayer?.Name;
        if (string.IsNullOrWhiteSpace(character))
        {
            cacheDirectory = null;
            return;
        }
        // The cache path is the configuration directory, then cache, then host_port, then the
        // lowercased character name, each part sanitized by Safe.
        string server = Safe(NetworkingDefaults.ServerHostname + "_" + NetworkingDefaults.ServerPort);
        cacheDirectory = Path.Combine(RuntimePaths.ConfigurationDirectory(), "cache", server,
            Safe(character.ToLowerInvariant()));
        lock (Gate) Documents.Clear();
    }

    private static string Safe(string value)
    {
        // Keeps letters, digits, '.', '-' and '_' and turns every other character into '_', so "my
        // server:1" becomes "my_server_1".
        StringBuilder builder = new StringBuilder(value.Length);
        foreach (char character in value)
            builder.Append(char.IsLetterOrDigit(character) || character == '.' || character == '-' || character == '_'
                ? character : '_');
        return builder.ToString();
    }

    private static string ReadCache(string name, out string baseHash)
    {
        // Any I/O error makes the local copy count as absent. The base hash keeps whatever was
        // read before the failure.
        baseHash = null;
        if (cacheDirectory == null) return null;
        try
        {
            string baseFile = Path.Combine(cacheDirectory, name + ".base");
            if (File.Exists(baseFile)) baseHash = File.ReadAllText(baseFile).Trim();
            string file = Path.Combine(cacheDirectory, name + ".json");
            return File.Exists(file) ? SettingsSync.Canonicalize(File.ReadAllText(file)) : null;
        }
        catch (Exception exception)
        {
            UnityLogger.Warn("[UserSettings] cache '" + name + "' unreadable, server state is used: " + exception.Message);
            return null;
        }
    }

    private static void WriteCache(string name, string canonical, string baseHash)
    {
        if (cacheDirectory == null) return;
        try
        {
            Directory.CreateDirectory(cacheDirectory);
            string file = Path.Combine(cacheDirectory, name + ".json");
            // The new content is written to a .tmp file and moved into place, so a failed write
            // leaves the previous JSON intact. The old file is deleted first because File.Move
            // does not overwrite.
            File.WriteAllText(file + ".tmp", canonical);
            if (File.Exists(file)) File.Delete(file);
            File.Move(file + ".tmp", file);
            // A base hash is written only for server-sourced content. Local edits pass null.
            if (baseHash != null) WriteBase(name, baseHash);
        }
        catch (Exception exception) { UnityLogger.Warn("[UserSettings] cache '" + name + "' not written: " + exception.Message); }
    }

    private static void WriteBase(string name, string hash)
    {
        // The directory is not created here, and any failure is only logged.
        if (cacheDirectory == null) return;
        try
        {
            File.WriteAllText(Path.Combine(cacheDirectory, name + ".base"), hash);
        }
        catch (Exception exception) { UnityLogger.Warn("[UserSettings] base '" + name + "' not written: " + exception.Message); }
    }

    public static float UiNumber(string key, float fallback)
    {
        // Only mouseSensitivity and maxZoomDistance can return a stored value, each after its own
        // range check. Any other key always yields the fallback.
        if (!float.TryParse(Get("ui", key), NumberStyles.Float,
                CultureInfo.InvariantCulture, out float value)
            || !(key == "mouseSensitivity" ? ClientCameraPreferences.IsValidSensitivity(value)
                : key == "maxZoomDistance" && ClientCameraPreferences.IsValidMaxZoom(value))) return fallback;
        return value;
    }

    /// <summary>
    /// Applies the effective settings to the running client. In batch mode
    /// the graphics are left untouched.
    /// </summary>
    private static void Apply()
    {
        // Order: key bindings are reloaded, the language is set, then graphics, and listeners run
        // last, so they see the applied state.
        KeyBindings.Reload();
        string language = Get("ui", "language");
        // The language is changed only when one is set and differs from the current one.
        if (!string.IsNullOrEmpty(language) && language != Localization.Language) Localization.Language = language;
        if (!Application.isBatchMode) ApplyGraphics();
        Changed?.Invoke();
    }

    private static void ApplyGraphics()
    {
        // Reads only the user graphics document, so settings the user never stored leave the
        // current engine state as it is.
        JObject graphics;
        lock (Gate)
            graphics = Documents.TryGetValue("graphics", out JObject stored)
                ? (JObject)stored.DeepClone() : new JObject();
        // A -targetFrameRate command-line argument stops vSync and frame rate from being applied.
        // The quality level still applies.
        bool commandLineFrameRate = Environment.GetCommandLineArgs().Contains("-targetFrameRate");
        // The quality level is applied only when it is within QualitySettings.names and differs
        // from the current level.
        if (graphics.TryGetValue("qualityLevel", out JToken quality) && (int)quality >= 0
            && (int)quality < QualitySettings.names.Length && (int)quality != QualitySettings.GetQualityLevel())
            QualitySettings.SetQualityLevel((int)quality, true);
        if (!commandLineFrameRate && graphics.TryGetValue("vSync", out JToken vSync))
            QualitySettings.vSyncCount = (bool)vSync ? 1 : 0;
        if (!commandLineFrameRate && graphics.TryGetValue("targetFrameRate", out JToken frameRate))
            Application.targetFrameRate = (int)frameRate;
        // windowMode takes precedence. Otherwise the boolean fullscreen maps true to fullscreen
        // and false to windowed. With neither key present, the window is left alone.
        string windowMode = graphics.TryGetValue("windowMode", out JToken mode)
            ? (string)mode
            : graphics.TryGetValue("fullscreen", out JToken legacy)
                ? (bool)legacy ? "fullscreen" : "windowed"
                : null;
        if (windowMode != null)
        {
            // On Linux players, "fullscreen" also becomes FullScreenWindow rather than exclusive
            // fullscreen.
            FullScreenMode fullscreen = windowMode == "windowed" ? FullScreenMode.Windowed
                : windowMode == "borderless" || Application.platform == RuntimePlatform.LinuxPlayer
                    ? FullScreenMode.FullScreenWindow : FullScreenMode.ExclusiveFullScreen;
            // Linux players use borderless fullscreen at the display's
            // native resolution.
            if (Application.platform == RuntimePlatform.LinuxPlayer && fullscreen != FullScreenMode.Windowed)
            {
                int width = Display.main.systemWidth;
                int height = Display.main.systemHeight;
                // The resolution is reset only when the mode or size differs, so repeated Apply
                // calls do not resize again.
                if (Screen.fullScreenMode != fullscreen || Screen.width != width || Screen.height != height)
                    Screen.SetResolution(width, height, fullscreen);
            }
            else if (Screen.fullScreenMode != fullscreen) Screen.fullScreenMode = fullscreen;
        }
        // Only the field of view is pushed to the camera here, from the effective value with a
        // fallback of 60.
        if (Camera.main != null)
            Camera.main.fieldOfView = GraphicsNumber("fieldOfView", 60f);
    }
    
    /// <summary>
    /// Grass and object distances are resolved from their stored value and
    /// the stored detail distance.
    /// </summary>
    public static float GraphicsDistance(string key)
    {
        // Missing or non-numeric stored values reach GraphicsDistances.Resolve as null.
        return GraphicsDistances.Resolve(key, StoredGraphicsNumber(key), StoredGraphicsNumber("detailDistance"));
    }

    private static float? StoredGraphicsNumber(string key)
    {
        // Reads the raw stored graphics value without defaults. Non-numeric tokens, NaN and
        // infinity give null.
        lock (Gate)
        {
            if (!Documents.TryGetValue("graphics", out JObject graphics)
                || !graphics.TryGetValue(key, out JToken token)) return null;
            if (token.Type != JTokenType.Float && token.Type != JTokenType.Integer) return null;
            float value = (float)token;
            return float.IsNaN(value) || float.IsInfinity(value) ? (float?)null : value;
        }
    }

    public static float GraphicsNumber(string key, float defaultValue)
    {
        // Goes through Get, so a stored 75 comes back as text and parses to 75. A missing key uses
        // Defaults, which has no graphics entries, so defaultValue is returned.
        if (!float.TryParse(Get("graphics", key), NumberStyles.Float,
                CultureInfo.InvariantCulture, out float value)
            || float.IsNaN(value) || float.IsInfinity(value)) return defaultValue;
        return value;
    }

    /// <summary>
    /// Runs queued work from asynchronous replies on the Unity main thread.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    private static void CreatePump()
    {
        // Runs once after the first scene loads. The hidden host survives scene changes, and
        // queued actions wait until it exists.
        GameObject host = new GameObject("User Settings") { hideFlags = HideFlags.HideInHierarchy };
        UnityEngine.Object.DontDestroyOnLoad(host);
        host.AddComponent<Pump>();
    }

    /// <summary>
    /// Component whose only job is to drain MainThread from Unity's update loop.
    /// </summary>
    private sealed class Pump : MonoBehaviour
    {
        private void Update()
        {
            // Drains the whole queue each frame, including actions queued during the drain. An
            // exception is logged, and the next action still runs.
            while (MainThread.TryDequeue(out Action action))
            {
                try { action(); }
                catch (Exception exception) { UnityLogger.Exception(exception); }
            }
        }
    }
}
