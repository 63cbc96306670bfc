/*
 * Drives the designer build window: it filters the buildable catalog into sorted rows and edits a
 * placement draft (scale, height, yaw, pitch, roll, storage) through text fields, sliders, the
 * mouse wheel and rotation keys. It also keeps named per-asset presets in a server-held
 * "designer_presets" settings document. Requests go out as packet 41 (load) or 43 (save with
 * content); replies handed to Receive are queued and drained in Update, which checks the document
 * hash before accepting them and gives up after 25 seconds. Static members reach the live instance
 * set in Awake and do nothing, or return defaults, when there is none. The text fields are the
 * editable form of the draft: ReadDraft parses them into it, SyncFields writes it back, so code
 * that changes the draft directly must call SyncFields. RunProbe and ProbeWorkflow form a
 * command-driven self-test that restores all state it touches.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using forever.Networking.Assets;
using forever.Networking.NetworkPacket;
using forever.RuntimeSupport;
using forever.RuntimeSupport.Unity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

public sealed class DesignerBuildPanel : MonoBehaviour {
    /// <summary>
    /// Set by Awake; OnDestroy clears it only while it still points at the destroyed component, so
    /// every static entry point falls back to a default when it is null.
    /// </summary>
    private static DesignerBuildPanel instance;
    /// <summary>
    /// Replies accepted by Receive wait here until Update drains them; Receive drops new ones once
    /// eight are waiting, and ResetSession empties it.
    /// </summary>
    private readonly ConcurrentQueue<SettingsDocumentData> received = new ConcurrentQueue<SettingsDocumentData>();
    private List<PlacementPreset> presets = new List<PlacementPreset>();
    private PlacementPreset draft = new PlacementPreset();
    /// <summary>
    /// hash stays null until a server document has been confirmed, and both saving and deleting
    /// require it. status holds a localization key, and an empty status is what lets DrawWindow
    /// fire the first automatic load.
    /// </summary>
    private string query = "", category = "", hash, presetName = "", status = "";
    /// <summary>
    /// Set by Request and cleared by any drained reply or by the 25 second timeout in Update; while
    /// it is set, the save, reload and delete buttons are disabled.
    /// </summary>
    private bool pending;
    private float sentAt;
    /// <summary>
    /// Edit buffers for the draft's numbers; they only reach draft when ReadDraft accepts all five
    /// at once.
    /// </summary>
    private string scaleText = "1", heightText = "0", yawText = "0", pitchText = "0", rollText = "0";
    /// <summary>
    /// The loaded* values remember what UserSettings held at the last load, so LoadStepSettings
    /// overwrites an edit buffer only when the stored setting itself changes.
    /// </summary>
    private string yawStepText, heightStepText, loadedYawStep, loadedHeightStep, stepStatus = "";
    private Vector2 scroll, presetScroll, modelInfoScroll;
    private bool showModelInfo;
    private GameObject inspectedModel;
    private ModelInspection modelInfo;
    private ClickToBuild builder;
    /// <summary>
    /// Cached visible rows. RefreshRows rebuilds them only when the catalog reference, the query or
    /// the category differs from the cached trio below.
    /// </summary>
    private readonly List<(int Index, string Asset, string Label)> rows = new List<(int Index, string Asset, string Label)>();
    private IReadOnlyList<NetAssetData> cachedCatalog;
    private string cachedQuery, cachedCategory;
    /// <summary>
    /// True while a control named with the "designer_" prefix has keyboard focus. CanAdjust then
    /// refuses wheel and key input, so typing does not also rotate or reselect.
    /// </summary>
    public static bool IsEditingText { get; private set; }
    /// <summary>
    /// Returns a copy, so callers cannot change the panel's draft through it.
    /// </summary>
    public static PlacementPreset Current => instance != null ? instance.draft.Copy() : new PlacementPreset();
    /// <summary>
    /// Calling this also commits the parsed text fields into the draft when they are all valid.
    /// </summary>
    public static bool ValidDraft => instance != null && instance.ReadDraft();
    public static bool HasPendingRequest => instance != null && instance.pending;
    public static string DiagnosticSnapshot => instance == null ? "unavailable" : $"pending={instance.pending};status={instance.status};hash={instance.hash};presets={instance.presets.Count};asset={instance.draft.Asset};scale={instance.scaleText};height={instance.heightText};storage={instance.draft.Storage}";
    /// <summary>
    /// Command probe. "open" and "close" toggle build mode only when needed, and every other
    /// command is refused while a request is pending. Each command returns true on success; a
    /// command that does not apply falls through to the generic error carrying a diagnostic
    /// snapshot.
    /// </summary>
    public static bool RunProbe(string[] args, out string error) {
        error = "";
        if (instance == null || !ClientPermissions.Has("world.design")) { error = "Designer permission/panel unavailable."; return false; }
        var panel = instance;
        if (args.Length == 1 && args[0] == "open") { if (!ClickToBuild.buildModeEnabled) ClickToBuild.ToggleMode(); return true; }
        if (args.Length == 1 && args[0] == "close") { if (ClickToBuild.buildModeEnabled) ClickToBuild.ToggleMode(); return true; }
        if (panel.pending) { error = "Designer request pending."; return false; }
        if (args.Length == 1 && args[0] == "workflow") return panel.ProbeWorkflow(out error);
        if (args.Length == 1 && args[0] == "reload") { panel.Request(false); return true; }
        if (args.Length == 1 && args[0] == "confirmed") { if (panel.hash != null && panel.status == "designer_presets_confirmed") return true; error = "No confirmed preset document: " + DiagnosticSnapshot; return false; }
        // Selects only when exactly one catalog name ends in "/<name>.prefab", ignoring case; for
        // example "select crate" matches ".../Crate.prefab", but two such entries make the command
        // fail.
        if (args.Length == 2 && args[0] == "select" && panel.builder.Buildable != null) {
            var matches = Enumerable.Range(0, panel.builder.Buildable.Count).Where(i => panel.builder.Buildable[i].Name.EndsWith("/" + args[1] + ".prefab", StringComparison.OrdinalIgnoreCase)).ToArray();
            if (matches.Length == 1) { panel.builder.SelectAsset(matches[0]); return true; }
        }
        // Expects six arguments after the command: scale, height, yaw, pitch, roll and a bool for
        // storage. The command succeeds only if ReadDraft accepts all five numbers.
        if (args.Length == 7 && args[0] == "transform" && bool.TryParse(args[6], out var probeStorage)) {
            panel.scaleText = args[1]; panel.heightText = args[2]; panel.yawText = args[3]; panel.pitchText = args[4]; panel.rollText = args[5]; panel.draft.Storage = probeStorage;
            if (panel.ReadDraft()) return true;
        }
        if (args.Length == 2 && args[0] == "save") { panel.presetName = args[1]; return panel.SavePreset(out error); }
        // Matches a preset by the current draft's asset and an exact, case-sensitive name. Delete
        // also needs a confirmed hash because it resends the whole remaining list.
        if (args.Length == 2 && (args[0] == "load" || args[0] == "delete")) {
            var preset = panel.presets.SingleOrDefault(p => p.Asset == panel.draft.Asset && p.Name == args[1]);
            if (preset != null) {
                if (args[0] == "load") { panel.draft = preset.Copy(); panel.SyncFields(); return true; }
                if (panel.hash != null) { panel.presets.Remove(preset); panel.Request(true); return true; }
            }
        }
        error = "Invalid designer probe or draft: " + string.Join(" ", args) + "; " + DiagnosticSnapshot;
        return false;
    }
    /// <summary>
    /// Self-test of row filtering, wheel navigation with wrap-around, wheel step adjustment and
    /// rotation keys. It needs adjustable build mode and a catalog of 2 to 20000 entries.
    /// </summary>
    bool ProbeWorkflow(out string error) {
        error = "";
        if (!CanAdjust || builder.Buildable == null || builder.Buildable.Count < 2 || builder.Buildable.Count > 20000) { error = "Workflow probe blocked: mode=" + ClickToBuild.buildModeEnabled + ";builder=" + (builder != null) + ";catalog=" + (builder?.Buildable?.Count.ToString() ?? "null") + ";crafted=" + ClickToBuild.CraftedPlacementActive + ";blueprint=" + ClickToBuild.BlueprintModeEnabled + ";text=" + IsEditingText + ";gameplayBlocked=" + ClientInputFocus.BlocksGameplay + ";pointerOverWindow=" + ClientWindowLayout.PointerOverWindow + ". Keep designer mode open; move pointer outside UI windows, release text/modal focus, then retry after a frame."; return false; }
        // Snapshot every field the test touches so the finally block can put the panel back as it
        // was, whether the test passes or throws.
        var oldQuery = query; var oldCategory = category; var oldPreset = presetName; var oldIndex = builder.SelectedIndex;
        var oldDraft = draft.Copy(); var oldFields = new[] { scaleText, heightText, yawText, pitchText, rollText, yawStepText, heightStepText, loadedYawStep, loadedHeightStep, stepStatus };
        var oldCatalog = cachedCatalog; var oldRowQuery = cachedQuery; var oldRowCategory = cachedCategory; var oldRows = rows.ToArray();
        var oldScroll = scroll; var oldPresetScroll = presetScroll;
        // A failed check throws, so the first failing message ends up in the catch and is returned
        // as the error.
        Action<bool, string> assert = (condition, message) => { if (!condition) throw new InvalidOperationException(message); };
        try {
            var assets = builder.Buildable.Select((asset, index) => new { Index = index, Asset = asset.Name, Label = DesignerPlacement.Label(asset.Name), Category = DesignerPlacement.Category(asset.Name) }).ToArray();
            // Uses the largest category; when two categories tie, the one whose first asset comes
            // first in the catalog wins because the ordering is stable.
            var group = assets.GroupBy(asset => asset.Category).OrderByDescending(items => items.Count()).First();
            assert(group.Count() >= 2, "No category with at least two visible assets.");
            // Picks the first label's initial letter that occurs in at least two labels of that
            // category. If none does, the query is empty, and an empty query matches every label
            // because IndexOf("") is 0.
            category = group.Key; query = group.Where(asset => asset.Label.Length > 0).Select(asset => asset.Label.Substring(0, 1)).FirstOrDefault(term => group.Count(asset => asset.Label.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0) >= 2) ?? "";
            // Rebuilds the expected row order on its own terms (category ordinal, label ignoring
            // case, asset name ordinal, then index), so it can be compared with
            // DesignerWorkflow.VisibleRows.
            var expected = assets.Where(asset => asset.Category == category && (asset.Label.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)).OrderBy(asset => asset.Category, StringComparer.Ordinal).ThenBy(asset => asset.Label, StringComparer.OrdinalIgnoreCase).ThenBy(asset => asset.Asset, StringComparer.Ordinal).ThenBy(asset => asset.Index).Select(asset => asset.Index).ToArray();
            RefreshRows(); assert(rows.Select(row => row.Index).SequenceEqual(expected), "Visible filtered/sorted row order differs.");
            assert(expected.Length >= 2, "Filtered list has fewer than two rows.");
            // From the first row: forward reaches the second row, back returns to the first, back
            // again wraps to the last, and forward wraps to the first.
            builder.SelectAsset(expected[0]); assert(HandleWheel(1f, false, false) && builder.SelectedIndex == expected[1], "Forward wheel ignored visible order.");
            assert(HandleWheel(-1f, false, false) && builder.SelectedIndex == expected[0], "Backward wheel ignored visible order.");
            assert(HandleWheel(-1f, false, false) && builder.SelectedIndex == expected[^1], "Backward list wrap failed.");
            assert(HandleWheel(1f, false, false) && builder.SelectedIndex == expected[0], "Forward list wrap failed.");
            assert(DesignerWorkflow.TryStep("yawStep", UserSettings.Get("designer", "yawStep"), out var yawStep), "Invalid account yaw step.");
            assert(DesignerWorkflow.TryStep("heightStep", UserSettings.Get("designer", "heightStep"), out var heightStep), "Invalid account height step.");
            draft = new PlacementPreset { Asset = builder.SelectedAssetName }; SyncFields();
            // With a fresh draft, a ctrl wheel step of +1 must change only yaw, by one account
            // step; the check expects a 180 step to come out as -180.
            assert(HandleWheel(1f, true, false) && Mathf.Abs(draft.Yaw - (yawStep == 180f ? -180f : yawStep)) < 0.001f && draft.Height == 0f && builder.SelectedIndex == expected[0], "Ctrl wheel did not apply account yaw step only.");
            assert(HandleWheel(1f, false, true) && Mathf.Abs(draft.Height - heightStep) < 0.001f && builder.SelectedIndex == expected[0], "Alt wheel did not apply account height step only.");
            // Insert/Delete drive yaw, Home/End pitch and PageUp/PageDown roll; even positions add
            // 90 and odd positions subtract 90.
            var keys = new[] { KeyCode.Insert, KeyCode.Delete, KeyCode.Home, KeyCode.End, KeyCode.PageUp, KeyCode.PageDown };
            for (var i = 0; i < keys.Length; i++) {
                draft.Yaw = draft.Pitch = draft.Roll = 0; SyncFields(); var direction = i % 2 == 0 ? 90f : -90f;
                assert(HandleRotationKey(keys[i]), "Rotation key was not consumed: " + keys[i]);
                assert(draft.Yaw == (i < 2 ? direction : 0) && draft.Pitch == (i >= 2 && i < 4 ? direction : 0) && draft.Roll == (i >= 4 ? direction : 0), "Wrong axis/sign for " + keys[i]);
                // Checks wrapping past ±180: 179 + 90 = 269 must read -91, and -179 - 90 = -269
                // must read 91.
                draft.Yaw = draft.Pitch = draft.Roll = i % 2 == 0 ? 179 : -179; SyncFields();
                assert(HandleRotationKey(keys[i]), "Wrap key was not consumed: " + keys[i]);
                assert((i < 2 ? draft.Yaw : i < 4 ? draft.Pitch : draft.Roll) == (i % 2 == 0 ? -91 : 91), "Angle wrap failed for " + keys[i]);
                assert(ReadDraft(), "Key operation left invalid transform fields.");
            }
            return true;
        } catch (Exception caught) { error = "Designer workflow probe failed: " + caught.Message; return false; }
        finally { builder.SelectAsset(oldIndex); query = oldQuery; category = oldCategory; presetName = oldPreset; draft = oldDraft; scaleText = oldFields[0]; heightText = oldFields[1]; yawText = oldFields[2]; pitchText = oldFields[3]; rollText = oldFields[4]; yawStepText = oldFields[5]; heightStepText = oldFields[6]; loadedYawStep = oldFields[7]; loadedHeightStep = oldFields[8]; stepStatus = oldFields[9]; cachedCatalog = oldCatalog; cachedQuery = oldRowQuery; cachedCategory = oldRowCategory; rows.Clear(); rows.AddRange(oldRows); scroll = oldScroll; presetScroll = oldPresetScroll; }
    }
    /// <summary>
    /// Requires a confirmed hash, no pending request, a valid draft and a non-blank name. A preset
    /// for the same asset whose name matches ignoring case is replaced; for example, saving "tall "
    /// replaces "Tall".
    /// </summary>
    bool SavePreset(out string error) {
        error = "";
        if (pending || hash == null || !ReadDraft() || string.IsNullOrWhiteSpace(presetName)) { error = "designer_invalid_preset"; return false; }
        var saved = draft.Copy(); saved.Name = presetName.Trim();
        var next = presets.Where(p => p.Asset != saved.Asset || !string.Equals(p.Name, saved.Name, StringComparison.OrdinalIgnoreCase)).ToList();
        next.Add(saved);
        // Encoding first works as a validation step. On FormatException, presets stay unchanged,
        // nothing is sent, and the exception message is used as the status key. Request then
        // encodes the list again to send it.
        try { DesignerPlacement.Encode(next); presets = next; Request(true); return true; }
        catch (FormatException caught) { status = error = caught.Message; SimpleChatHandler.AddError(Localization.Ui(status)); return false; }
    }
    /// <summary>
    /// Needs a ClickToBuild on the same GameObject. Subscribing to UserSettings.Changed keeps the
    /// step buffers following account changes.
    /// </summary>
    void Awake() { instance = this; builder = GetComponent<ClickToBuild>(); UserSettings.Changed += LoadStepSettings; LoadStepSettings(); }
    void OnDestroy() { UserSettings.Changed -= LoadStepSettings; if (instance == this) { instance = null; IsEditingText = false; } }
    public static void ResetSession() {
        if (instance == null) return;
        // Forgets the server document and nulls the step buffers, so the next LoadStepSettings
        // refills them from UserSettings.
        instance.presets.Clear(); instance.hash = instance.yawStepText = instance.heightStepText = instance.loadedYawStep = instance.loadedHeightStep = null; instance.pending = false; instance.stepStatus = "";
        while (instance.received.TryDequeue(out _)) { }
    }
    /// <summary>
    /// Returns true for exactly one "designer_presets" document, even when no panel exists to take
    /// it. Anything else returns false. At most eight replies wait at once, and extras are logged
    /// and dropped.
    /// </summary>
    public static bool Receive(byte[] payload) {
        var documents = SettingsSync.Decode(payload);
        if (documents.Count != 1 || documents[0].Name != "designer_presets") return false;
        if (instance != null) { if (instance.received.Count >= 8) Debug.LogError("[Designer] Response queue full."); else instance.received.Enqueue(documents[0]); }
        return true;
    }
    /// <summary>
    /// Starts a fresh default draft only when the selected asset changes; a null asset becomes "".
    /// Wheel, key and draw handlers call this first so the draft follows the builder's selection.
    /// </summary>
    public static void Selected(string asset) { if (instance == null || instance.draft.Asset == asset) return; instance.draft = new PlacementPreset { Asset = asset ?? "" }; instance.presetName = ""; instance.SyncFields(); }
    /// <summary>
    /// DrawWindow calls this every frame. A buffer is overwritten only when the stored value
    /// differs from the last load or the buffer is null, so unsaved typing survives until the
    /// setting itself changes.
    /// </summary>
    void LoadStepSettings() {
        var yaw = UserSettings.Get("designer", "yawStep");
        var height = UserSettings.Get("designer", "heightStep");
        if (yaw != loadedYawStep || yawStepText == null) yawStepText = yaw;
        if (height != loadedHeightStep || heightStepText == null) heightStepText = height;
        loadedYawStep = yaw; loadedHeightStep = height;
    }
    /// <summary>
    /// The catalog is compared by reference, so a new list object triggers a rebuild even when its
    /// contents are the same.
    /// </summary>
    void RefreshRows() {
        if (ReferenceEquals(cachedCatalog, builder.Buildable) && cachedQuery == query && cachedCategory == category) return;
        cachedCatalog = builder.Buildable; cachedQuery = query; cachedCategory = category; rows.Clear();
        if (cachedCatalog != null) rows.AddRange(DesignerWorkflow.VisibleRows(cachedCatalog.Select(asset => asset.Name).ToArray(), query, category));
    }
    /// <summary>
    /// Input adjustments require the designer permission and plain build mode, meaning no crafted
    /// placement or blueprint mode, plus no text focus and no gameplay-blocking focus.
    /// </summary>
    static bool CanAdjust => instance != null && instance.builder != null && ClickToBuild.buildModeEnabled && !ClickToBuild.CraftedPlacementActive && !ClickToBuild.BlueprintModeEnabled && ClientPermissions.Has("world.design") && !IsEditingText && !ClientInputFocus.BlocksGameplay;
    /// <summary>
    /// Returns true when the input is consumed. Zero, NaN or infinite deltas and disallowed states
    /// return false. A draft or step that fails validation still consumes the wheel but changes
    /// nothing.
    /// </summary>
    public static bool HandleWheel(float delta, bool control, bool alt) {
        if (!CanAdjust || delta == 0f || float.IsNaN(delta) || float.IsInfinity(delta)) return false;
        var panel = instance; Selected(panel.builder.SelectedAssetName);
        // Ctrl wins over alt. The change is step times delta; for example, a yaw step of 15 with
        // delta 2 rotates yaw by 30.
        if (control || alt) {
            if (!panel.ReadDraft()) return true;
            var key = control ? "yawStep" : "heightStep";
            if (!DesignerWorkflow.TryStep(key, UserSettings.Get("designer", key), out var step)) return true;
            if (control) panel.draft.Yaw = DesignerWorkflow.Rotate(panel.draft.Yaw, step * delta); else panel.draft.Height = DesignerWorkflow.OffsetHeight(panel.draft.Height, step * delta);
            panel.SyncFields();
        } else {
            // Without modifiers, only the sign of delta counts: the selection moves one visible
            // row, and a negative result from NextIndex leaves it unchanged.
            panel.RefreshRows(); var next = DesignerWorkflow.NextIndex(panel.rows, panel.builder.SelectedIndex, delta > 0 ? 1 : -1);
            if (next >= 0) panel.builder.SelectAsset(next);
        }
        return true;
    }
    public static bool HandleRotationKey(KeyCode key) {
        if (!CanAdjust) return false;
        // Keys other than these six map to 0 and are returned unconsumed.
        var angle = key is KeyCode.Insert or KeyCode.Home or KeyCode.PageUp ? 90f : key is KeyCode.Delete or KeyCode.End or KeyCode.PageDown ? -90f : 0f;
        if (angle == 0f) return false;
        var panel = instance; Selected(panel.builder.SelectedAssetName); if (!panel.ReadDraft()) return true;
        if (key is KeyCode.Insert or KeyCode.Delete) panel.draft.Yaw = DesignerWorkflow.Rotate(panel.draft.Yaw, angle);
        else if (key is KeyCode.Home or KeyCode.End) panel.draft.Pitch = DesignerWorkflow.Rotate(panel.draft.Pitch, angle);
        else panel.draft.Roll = DesignerWorkflow.Rotate(panel.draft.Roll, angle);
        panel.SyncFields(); return true;
    }
    /// <summary>
    /// Drops text focus when build mode closes. Escape, or a mouse click outside UI windows, clears
    /// focus and marks the frame through ClientInputFocus.ConsumeGameplayFrame.
    /// </summary>
    void Update() {
        if (!ClickToBuild.buildModeEnabled) IsEditingText = false;
        if (IsEditingText && (Input.GetKeyDown(KeyCode.Escape) || ((Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1)) && !ClientWindowLayout.PointerOverWindow))) { GUI.FocusControl(null); IsEditingText = false; ClientInputFocus.ConsumeGameplayFrame(); }
        // Each drained reply clears pending, including error replies, which only set status and
        // report it in chat.
        while (received.TryDequeue(out var document)) {
            pending = false;
            try {
                // The content is first parsed to detect a server error reply, an object holding
                // "error". Empty content throws a JsonException, which the filter below catches.
                if (JToken.Parse(document.Content ?? "") is JObject error && error["error"] != null) { status = error.Value<string>("error"); SimpleChatHandler.AddError(Localization.Ui(status)); continue; }
                // Decoding comes before the hash check, so malformed content and a hash mismatch
                // both end in "designer_invalid_document". Presets and hash change only when both
                // checks pass.
                var decoded = DesignerPlacement.Decode(document.Content);
                if (document.Hash != SettingsSync.Hash(document.Content, 16384)) throw new FormatException("designer_invalid_document");
                presets = decoded; hash = document.Hash; status = "designer_presets_confirmed";
            } catch (Exception caught) when (caught is FormatException || caught is JsonException) { status = "designer_invalid_document"; Debug.LogError("[Designer] " + caught.Message); }
        }
        // After 25 seconds of unscaled time with no reply, the hash is dropped so saving stays
        // disabled until a reload is confirmed.
        if (pending && Time.unscaledTime - sentAt > 25f) { pending = false; hash = null; status = "designer_confirmation_timeout"; SimpleChatHandler.AddError(Localization.Ui(status)); }
    }
    /// <summary>
    /// A load sends packet 41 with null content; a save sends packet 43 with the full encoded
    /// preset list. Both carry the current hash, or "" when none has been confirmed.
    /// </summary>
    void Request(bool save) {
        pending = true; sentAt = Time.unscaledTime; status = "equipment_pending";
        GameClient.NetworkClient.Send(new NetworkPacket { PacketType = save ? 43 : 41,
            PacketData = SettingsSync.Encode(new[] { new SettingsDocumentData { Name = "designer_presets", Hash = hash ?? "", Content = save ? DesignerPlacement.Encode(presets) : null } }) });
    }
    /// <summary>
    /// Each value is written with at most three decimals in invariant culture; for example, 1.23456
    /// becomes "1.235" and 2 becomes "2".
    /// </summary>
    void SyncFields() { scaleText = Number(draft.Scale); heightText = Number(draft.Height); yawText = Number(draft.Yaw); pitchText = Number(draft.Pitch); rollText = Number(draft.Roll); }
    static string Number(float value) => value.ToString("0.###", CultureInfo.InvariantCulture);
    /// <summary>
    /// All or nothing: the draft is updated only if all five fields parse and pass their
    /// DesignerPlacement range checks. NumberStyles.Float allows no thousands separator, so "1,5"
    /// is rejected.
    /// </summary>
    bool ReadDraft() {
        if (!float.TryParse(scaleText, NumberStyles.Float, CultureInfo.InvariantCulture, out var scale) || !DesignerPlacement.ValidScale(scale)
            || !float.TryParse(heightText, NumberStyles.Float, CultureInfo.InvariantCulture, out var height) || !DesignerPlacement.ValidHeight(height)
            || !float.TryParse(yawText, NumberStyles.Float, CultureInfo.InvariantCulture, out var yaw) || !DesignerPlacement.ValidAngle(yaw)
            || !float.TryParse(pitchText, NumberStyles.Float, CultureInfo.InvariantCulture, out var pitch) || !DesignerPlacement.ValidAngle(pitch)
            || !float.TryParse(rollText, NumberStyles.Float, CultureInfo.InvariantCulture, out var roll) || !DesignerPlacement.ValidAngle(roll)) return false;
        draft.Scale = scale; draft.Height = height; draft.Yaw = yaw; draft.Pitch = pitch; draft.Roll = roll; return true;
    }
    public static void Draw() { if (instance != null) instance.DrawWindow(); }
    void DrawWindow() {
        // Losing the permission closes build mode and the menu and reports an error for that call.
        if (!ClientPermissions.Has("world.design")) { ClickToBuild.buildModeEnabled = false; UnityUI.ShowBuildMenu = false; SimpleChatHandler.AddError(Localization.Ui("designer_permission_denied")); return; }
        Selected(builder.SelectedAssetName); LoadStepSettings();
        // The automatic first load happens only while status is empty; after an error or timeout,
        // status is set and the user must press reload.
        if (hash == null && !pending && status == "") Request(false);
        var rect = ClientWindowLayout.Apply("build", new Rect(12, 90, 710, 650), new Vector2(620, 450)); GUI.Box(rect, Localization.Ui("designer_title"));
        GUILayout.BeginArea(new Rect(rect.x + 10, rect.y + 26, rect.width - 20, rect.height - 36));
        GUILayout.BeginHorizontal(); GUILayout.Label(Localization.Ui("designer_search"), GUILayout.Width(65));
        // Control names with the "designer_" prefix are what the last line of DrawWindow reads to
        // set IsEditingText.
        GUI.SetNextControlName("designer_search"); query = GUILayout.TextField(query, 80);
        if (GUILayout.Button("×", GUILayout.Width(30))) { query = ""; GUI.FocusControl(null); }
        if (GUILayout.Button(Localization.Ui("close"), GUILayout.Width(65))) ClickToBuild.ToggleMode();
        GUILayout.EndHorizontal();
        GUILayout.BeginHorizontal();
        if (GUILayout.Button(Localization.Ui("equipment_fitting_title"))) { ClickToBuild.ToggleMode(); EquipmentFittingPanel.Open(null, null, "main_hand"); }
        if (GUILayout.Button(Localization.Ui("item_browser_title"))) { ClickToBuild.ToggleMode(); ItemBrowserPanel.Open(); }
        GUILayout.EndHorizontal();
        var categories = new[] { "", "vegetation", "rocks", "mushrooms", "equipment", "interior", "props", "characters" };
        GUILayout.BeginHorizontal();
        // Toggles styled as buttons act like radio buttons; the empty category means all assets.
        foreach (var value in categories) if (GUILayout.Toggle(category == value, Localization.Ui("designer_category_" + (value == "" ? "all" : value)), GUI.skin.button)) category = value;
        GUILayout.EndHorizontal();
        GUILayout.BeginHorizontal();
        GUILayout.BeginVertical(GUILayout.Width(rect.width * 0.45f));
        scroll = GUILayout.BeginScrollView(scroll, GUILayout.Height(Mathf.Max(150f, rect.height - 260f)));
        if (builder.Buildable == null) GUILayout.Label(Localization.Ui("loading"));
        else {
            RefreshRows();
            // Clicking a row selects it in the builder, and the draft follows through Selected on
            // the next draw.
            foreach (var row in rows) if (AssetPreviewResolver.Toggle(builder.SelectedIndex == row.Index, AssetPreviewResolver.Asset(builder.Buildable[row.Index].Name, row.Label))) builder.SelectAsset(row.Index);
        }
        GUILayout.EndScrollView(); GUILayout.EndVertical(); GUILayout.BeginVertical();
        GUILayout.Label(DesignerPlacement.Label(draft.Asset)); DrawModelInfo();
        // Sliders cover scale 0.05 to 10, height ±MaxHeight and angles ±180; height and yaw also
        // get their step buffers.
        Numeric("designer_scale", ref scaleText, .05f, 10);
        Numeric("designer_height", ref heightText, -DesignerPlacement.MaxHeight, DesignerPlacement.MaxHeight, "heightStep"); Numeric("designer_yaw", ref yawText, -180, 180, "yawStep");
        Numeric("designer_pitch", ref pitchText, -180, 180); Numeric("designer_roll", ref rollText, -180, 180);
        var stepsValid = DesignerWorkflow.TryStep("yawStep", yawStepText, out _) && DesignerWorkflow.TryStep("heightStep", heightStepText, out _);
        // Saving steps is allowed only when both buffers parse as steps, account settings are
        // synchronized and no defaults request is pending.
        GUI.enabled = stepsValid && UserSettings.Synchronized && !UserSettings.DefaultsRequestPending;
        if (GUILayout.Button(Localization.Ui("designer_steps_save"))) {
            // On success the status only says the change was submitted; otherwise the returned
            // reason key is shown.
            if (UserSettings.SetMany(new[] { ("designer", "yawStep", yawStepText), ("designer", "heightStep", heightStepText) }, out var reason)) stepStatus = "designer_steps_submitted";
            else stepStatus = reason;
        }
        GUI.enabled = true;
        if (!stepsValid) GUILayout.Label(Localization.Ui("designer_steps_invalid"), new GUIStyle(GUI.skin.label) { wordWrap = true });
        if (stepStatus != "") GUILayout.Label(Localization.Ui(stepStatus), new GUIStyle(GUI.skin.label) { wordWrap = true });
        // Storage is written straight into the draft, not through a text buffer.
        draft.Storage = GUILayout.Toggle(draft.Storage, Localization.Ui("designer_storage"));
        // Reset keeps the asset and returns every transform to the PlacementPreset defaults.
        if (GUILayout.Button(Localization.Ui("designer_reset"))) { draft = new PlacementPreset { Asset = draft.Asset }; SyncFields(); }
        // Besides deciding the warning and the save button, this commits the edited fields into
        // the draft every frame.
        var valid = ReadDraft();
        if (!valid) GUILayout.Label(Localization.Ui("designer_invalid_preset"));
        GUILayout.Label(Localization.Ui("designer_presets"));
        GUI.SetNextControlName("designer_name"); presetName = GUILayout.TextField(presetName, 50);
        GUILayout.BeginHorizontal();
        GUI.enabled = !pending; if (GUILayout.Button(Localization.Ui("designer_reload"))) Request(false);
        GUI.enabled = !pending && hash != null && valid && !string.IsNullOrWhiteSpace(presetName);
        if (GUILayout.Button(Localization.Ui("designer_save"))) SavePreset(out _);
        GUI.enabled = true; GUILayout.EndHorizontal();
        presetScroll = GUILayout.BeginScrollView(presetScroll, GUILayout.Height(90));
        // Only presets for the draft's asset are listed; loading one fills the name field so
        // saving again replaces it.
        var assetPresets = presets.Where(p => p.Asset == draft.Asset).ToArray();
        foreach (var preset in assetPresets) {
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(preset.Name)) { draft = preset.Copy(); presetName = draft.Name; SyncFields(); }
            // Deletion filters by reference and immediately resends the whole remaining list.
            GUI.enabled = !pending && hash != null; if (GUILayout.Button("×", GUILayout.Width(30))) { presets = presets.Where(p => p != preset).ToList(); Request(true); } GUI.enabled = true;
            GUILayout.EndHorizontal();
        }
        GUILayout.EndScrollView(); GUILayout.EndVertical(); GUILayout.EndHorizontal();
        GUILayout.Label(Localization.Ui("designer_usage")); if (status != "") GUILayout.Label(Localization.Ui(status));
        // Computed after all controls are drawn, from whichever control now has focus, including
        // search, name, numeric and step fields.
        IsEditingText = GUI.GetNameOfFocusedControl().StartsWith("designer_", StringComparison.Ordinal); GUILayout.EndArea(); ClientWindowLayout.DrawGrip(rect);
    }
    /// <summary>
    /// The asset is looked up by name ignoring case; if it is not in the catalog, nothing beyond
    /// the toggle is drawn.
    /// </summary>
    void DrawModelInfo() {
        showModelInfo = GUILayout.Toggle(showModelInfo, Localization.Ui("designer_model_info"), GUI.skin.button);
        if (!showModelInfo) return;
        var asset = builder.Buildable?.FirstOrDefault(row => string.Equals(row.Name, draft.Asset, StringComparison.OrdinalIgnoreCase));
        if (asset == null) return;
        var style = new GUIStyle(GUI.skin.label) { wordWrap = true };
        modelInfoScroll = GUILayout.BeginScrollView(modelInfoScroll, GUILayout.Height(150));
        GUILayout.Label(string.Format(Localization.Ui("designer_model_identity"), asset.Id, asset.assetBundleName, asset.Name), style);
        DrawProvenance(asset.provenanceJson, style);
        GUILayout.Label(AssetPreviewResolver.Details(asset.Name), style);
        if (AssetCache.Memory.TryGetValue(asset.Name, out var raw) && raw is GameObject model) {
            // Inspection results are cached per GameObject reference and captured again only when
            // a different object is loaded under that name.
            if (!ReferenceEquals(inspectedModel, model) || modelInfo == null) { inspectedModel = model; modelInfo = ModelInspection.Capture(model); }
            GUILayout.Label(string.Format(CultureInfo.CurrentCulture, Localization.Ui("designer_model_geometry"), modelInfo.boundsSize.x, modelInfo.boundsSize.y, modelInfo.boundsSize.z, modelInfo.renderers, modelInfo.meshes, modelInfo.vertices, modelInfo.skins, modelInfo.bones, modelInfo.rootScale.x, modelInfo.rootScale.y, modelInfo.rootScale.z), style);
            GUILayout.Label(string.Format(Localization.Ui("designer_model_rig"), modelInfo.animators, modelInfo.humanoidAnimators, modelInfo.genericAnimators, modelInfo.invalidAvatars), style);
            GUILayout.Label(string.Format(Localization.Ui("designer_model_clips"), modelInfo.clips.Length, string.Join(", ", modelInfo.clips.Select(clip => clip.name + " (" + Number(clip.length) + "s; hasCurves=" + clip.hasCurves + "; pose=" + clip.pose + ")"))), style);
            GUILayout.Label(Localization.Ui("designer_model_runtime_only"), style);
        } else GUILayout.Label(Localization.Ui("loading"));
        GUILayout.EndScrollView();
    }
    /// <summary>
    /// Shows the missing notice for blank JSON or an empty source list. Only the listed
    /// parse-related exception types become the invalid notice; any other exception propagates.
    /// </summary>
    static void DrawProvenance(string json, GUIStyle style) {
        GUILayout.Label(Localization.Ui("designer_model_provenance"), style);
        if (string.IsNullOrWhiteSpace(json)) { GUILayout.Label(Localization.Ui("designer_model_provenance_missing"), style); return; }
        try {
            var document = AssetProvenanceDocument.Parse(json);
            var sources = document.CurrentSources();
            if (sources.Count == 0) GUILayout.Label(Localization.Ui("designer_model_provenance_missing"), style);
            foreach (var source in sources) {
                // An empty review basis is shown as "publisher-license", and that value also
                // drives the two special notices below.
                var review = string.IsNullOrEmpty(source.PackageReviewBasis) ? "publisher-license" : source.PackageReviewBasis;
                if (review == "legacy-owner-attested") GUILayout.Label(Localization.Ui("designer_model_review_legacy_owner"), style);
                else if (source.LicenseId == "custom" && (source.PackageKey == "brokenvector_low_poly_tree_pack" || source.PackageKey == "almighty_assets_rocks_natural_3d_low_poly_props")) GUILayout.Label(Localization.Ui("designer_model_terms_owner_separate"), style);
                foreach (var line in new[] {
                    ("packageKey", source.PackageKey), ("packageName", source.PackageName), ("packageVersion", source.PackageVersion), ("creator", source.Creator), ("publisher", source.Publisher),
                    ("firstRepositoryImportAtUtc", source.FirstRepositoryImportAtUtc?.ToString("O") ?? "unknown"), ("packageReviewBasis", review), ("sourceAssetKey", source.SourceAssetKey),
                    ("componentRole", source.ComponentRole), ("sourceCommit", source.SourceCommit), ("sourceFormat", source.SourceFormat), ("sourceUrl", source.SourceUrl),
                    ("originalPath", source.OriginalPath), ("originalFileSha256", source.OriginalFileSha256), ("runtimePath", source.RuntimePath), ("runtimeFileSha256", source.RuntimeFileSha256),
                    ("licenseId", source.LicenseId), ("licenseVersion", source.LicenseVersion), ("licenseUrl", source.LicenseUrl), ("licenseEvidenceUri", source.LicenseEvidenceUri),
                    ("licenseEvidenceSha256", source.LicenseEvidenceSha256), ("requiredAttribution", source.RequiredAttribution), ("modificationNotice", source.ModificationNotice),
                    ("conditions", source.Conditions), ("rightsStatus", source.RightsStatus), ("packageRightsStatus", source.PackageRightsStatus), ("reviewedBy", source.ReviewedBy),
                    ("reviewedAtUtc", source.ReviewedAtUtc?.ToString("O")), ("importVersion", source.ImportVersion)
                })
                    if (!string.IsNullOrWhiteSpace(line.Item2)) GUILayout.Label(line.Item1 + ": " + (line.Item2.Equals("unknown", StringComparison.OrdinalIgnoreCase) ? Localization.Ui("unknown") : line.Item2), style);
                // The four permission flags are printed for every source, whether or not the text
                // fields above were shown.
                GUILayout.Label("allowGameUse: " + source.AllowGameUse + " · allowRuntimeDistribution: " + source.AllowRuntimeDistribution + "\nallowSourceRedistribution: " + source.AllowSourceRedistribution + " · allowModdingDistribution: " + source.AllowModdingDistribution, style);
                GUILayout.Space(4);
            }
        } catch (Exception caught) when (caught is JsonException || caught is FormatException || caught is InvalidCastException || caught is System.IO.InvalidDataException) {
            GUILayout.Label(Localization.Ui("designer_model_provenance_invalid"), style);
        }
    }

    /// <summary>
    /// The slider appears only while the text parses inside [min, max]. The text is rewritten only
    /// when the slider moves by more than 0.0001, so typed forms such as "1.50" are not reformatted
    /// every frame.
    /// </summary>
    void Numeric(string key, ref string text, float min, float max, string stepKey = null) {
        GUILayout.BeginHorizontal(); GUILayout.Label(Localization.Ui(key), GUILayout.Width(85)); GUI.SetNextControlName(key); text = GUILayout.TextField(text, 12, GUILayout.Width(65));
        if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && value >= min && value <= max) { var next = GUILayout.HorizontalSlider(value, min, max); if (Mathf.Abs(next - value) > .0001f) text = Number(next); }
        if (stepKey != null) {
            GUILayout.Label(new GUIContent(Localization.Ui("designer_steps_short"), Localization.Ui("designer_steps_help")), GUILayout.Width(38));
            GUI.SetNextControlName("designer_step_" + stepKey);
            if (stepKey == "yawStep") yawStepText = GUILayout.TextField(yawStepText, 12, GUILayout.Width(48));
            else heightStepText = GUILayout.TextField(heightStepText, 12, GUILayout.Width(48));
        }
        GUILayout.EndHorizontal();
    }
}
