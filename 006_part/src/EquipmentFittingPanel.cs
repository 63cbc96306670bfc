/*
 * A singleton Unity component drives a modal window where a user with the world.design permission
 * previews a character body holding an equipment item, plays animation clips on it, and edits that
 * body/item/slot visual preset: position, rotation, scale, tints and the torch arm pose. Server
 * replies reach the static Receive methods, which queue them in a concurrent queue with
 * interlocked counters, and Update drains them on the main loop. The pending, saving and hash
 * fields tie each outgoing Request to the reply that confirms it. OpenWindow loads the catalogs,
 * clips, body and item in that order, and OnGUI and RunProbe both drive the same private methods.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using forever.RuntimeSupport;
using forever.Networking.Equipment;
using forever.Networking.NetworkPacket;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>Client-side character/item asset tester; persistent presets still use server policy and permission already in the session.</summary>
[DefaultExecutionOrder(210)]
public sealed class EquipmentFittingPanel : MonoBehaviour
{
    /// <summary>
    /// Key passed to ClientWindowLayout when drawing and releasing the window, so its placement is
    /// stored under this name.
    /// </summary>
    public const string WindowId = "equipmentFitting";
    public static bool IsOpen { get; private set; }
    /// <summary>
    /// False when no panel instance exists yet, as well as when no request is in flight.
    /// </summary>
    public static bool HasPendingRequest { get { return instance != null && instance.pending; } }
    /// <summary>
    /// One line of semicolon-separated key=value pairs read from the live instance; RunProbe
    /// returns it as error text when a check fails.
    /// </summary>
    public static string DiagnosticSnapshot
    {
        get
        {
            return instance == null ? "unavailable" :
                $"baseClip={instance.currentClip?.name ?? "none"};baseTime={Number(instance.playTime)};" +
                $"handViewport={instance.preview.FocusViewport};handCentered={instance.preview.FocusCentered};" +
                $"open={IsOpen};body={instance.body};item={instance.item};slot={instance.slot};pending={instance.pending};" +
                $"dirty={instance.dirty};confirmed={instance.hash != null};presets={instance.confirmedPresets.Count};" +
                $"visual={instance.visual != null};tint={EquipmentVisuals.SupportsTint(instance.visual)};" +
                $"material={instance.tintTarget}/{instance.tintTargets.Count};basis={instance.basis};pose={instance.pose?.DiagnosticSnapshot ?? "none"};" +
                $"shaftUp={(instance.visual == null ? "none" : Number(Vector3.Dot(instance.visual.transform.up, Vector3.up)))};" +
                $"status={instance.status};draft={(instance.draft == null ? "none" : EquipmentVisualPresets.Encode(new[] { instance.draft }))}";
        }
    }
    /// <summary>
    /// Update abandons a request after this many unscaled seconds without a reply and clears hash,
    /// so saving is blocked until a reload succeeds.
    /// </summary>
    const float MaxReceiveSeconds = 25;
    /// <summary>
    /// Each Request moves nextSync this far ahead; Update then sends a fresh load once no request
    /// is pending.
    /// </summary>
    const float PeriodicSeconds = 30;
    readonly CharacterModelPreview preview = new CharacterModelPreview();
    readonly List<(string Label, AnimationClip Clip)> clips = new List<(string Label, AnimationClip Clip)>();
    /// <summary>
    /// Presets from the last accepted server document; the whole list is replaced on each accepted
    /// reply, not merged.
    /// </summary>
    List<EquipmentVisualPreset> confirmedPresets = new List<EquipmentVisualPreset>();
    string[] bodies = Array.Empty<string>(), items = Array.Empty<string>();
    string body, item, slot = "main_hand", bodyFilter = "", itemFilter = "", animationFilter = "";
    /// <summary>
    /// ownBody and appearance come from Configure; hash is null until a server document is
    /// accepted, and status holds a localization key that is shown under the window.
    /// </summary>
    string ownBody, appearance, status = "", hash, basis = "";
    /// <summary>
    /// draft is the preset being edited; submitted is a copy taken at save time and compared with
    /// the server's reply in SubmittedConfirmed.
    /// </summary>
    EquipmentVisualPreset draft, submitted;
    GameObject visual;
    /// <summary>
    /// Nine text boxes: indexes 0-2 are position X/Y/Z, 3-5 rotation and 6-8 scale.
    /// </summary>
    string[] fields = new string[9];
    Vector2 bodyScroll, itemScroll, animationScroll, editorScroll;
    /// <summary>
    /// 0 selects the whole-item tint; n ≥ 1 selects tintTargets[n - 1] for a per-material override.
    /// </summary>
    int tintTarget;
    List<(string Label, string Path, int Material)> tintTargets = new List<(string, string, int)>();
    Rect previewRect;
    EquipmentTorchPose pose;
    bool pending, saving, dirty, paused, loop = true, sessionRequested, showBodyInfo, showItemInfo;
    /// <summary>
    /// All three are in Time.unscaledTime seconds.
    /// </summary>
    float sentAt, playTime, nextSync;
    AnimationClip currentClip;
    /// <summary>
    /// Cursor state captured on the first open and put back by Close.
    /// </summary>
    CursorLockMode previousLock;
    bool previousVisible;
    static readonly ConcurrentQueue<SettingsDocumentData> received = new ConcurrentQueue<SettingsDocumentData>();
    /// <summary>
    /// queued counts entries in received so Receive can cap it at 8; overflow is a flag set by
    /// Receive and consumed by Update.
    /// </summary>
    static int queued, overflow;
    static EquipmentFittingPanel instance;

    /// <summary>Returns the panel on the host, adding it when missing.</summary>
    public static EquipmentFittingPanel EnsureComponent(GameObject host)
    {
        // A null host fails at once instead of inside GetComponent.
        if (host == null) throw new ArgumentNullException("host");
        EquipmentFittingPanel panel = host.GetComponent<EquipmentFittingPanel>();
        return panel != null ? panel : host.AddComponent<EquipmentFittingPanel>();
    }

    /// <summary>
    /// The appearance JSON is used only when the previewed body equals bodyAsset; other bodies get
    /// DefaultAppearance.
    /// </summary>
    public void Configure(string appearanceJson, string bodyAsset) { appearance = appearanceJson; ownBody = bodyAsset; }
    /// <summary>
    /// Ignores documents with other names, sets the overflow flag for content over 1048576 UTF-8
    /// bytes or when 8 are already queued, and otherwise enqueues a new object holding the three
    /// fields. The counter is incremented first and checked afterwards: the ninth call sees 9,
    /// decrements back to 8 and drops its document.
    /// </summary>
    public static void Receive(SettingsDocumentData document)
    {
        if (document == null || document.Name != "equipment_visual_presets") return;
        if (document.Content != null && Encoding.UTF8.GetByteCount(document.Content) > 1048576)
        { Interlocked.Exchange(ref overflow, 1); return; }
        if (Interlocked.Increment(ref queued) > 8)
        { Interlocked.Decrement(ref queued); Interlocked.Exchange(ref overflow, 1); return; }
        received.Enqueue(new SettingsDocumentData { Name = document.Name, Content = document.Content, Hash = document.Hash });
    }
    /// <summary>
    /// Returns true when at least one decoded document has the presets name; format, JSON and
    /// argument errors yield false, while other exceptions still propagate to the caller.
    /// </summary>
    public static bool Receive(byte[] payload)
    {
        try { bool accepted = false; foreach (SettingsDocumentData document in SettingsSync.Decode(payload)) if (document.Name == "equipment_visual_presets") { Receive(document); accepted = true; } return accepted; }
        catch (Exception error) when (error is FormatException || error is JsonException || error is ArgumentException) { return false; }
    }
    /// <summary>
    /// Refuses without an instance, a connection or the world.design permission; the window itself
    /// can still refuse when the catalogs are empty.
    /// </summary>
    public static bool Open(string bodyKey = null, string itemKey = null, string hand = "main_hand")
    {
        if (instance == null || !GameClient.IsConnected || !ClientPermissions.Has("world.design")) return false;
        return instance.OpenWindow(bodyKey, itemKey, hand);
    }
    public static void ClosePanel() { if (instance != null) instance.Close(); }
    /// <summary>
    /// Drains the queue and decrements once per entry so queued returns to zero, then clears the
    /// overflow flag and all request state; with sessionRequested false, the next Update sends a
    /// fresh load.
    /// </summary>
    public static void ResetSession()
    {
        ClosePanel(); SettingsDocumentData stale;
        while (received.TryDequeue(out stale)) Interlocked.Decrement(ref queued);
        Interlocked.Exchange(ref overflow, 0); EquipmentVisuals.ResetSession();
        if (instance != null)
        {
            instance.hash = null; instance.pending = false; instance.draft = instance.submitted = null;
            instance.confirmedPresets.Clear(); instance.dirty = false; instance.sessionRequested = false; instance.nextSync = 0;
        }
    }

    /// <summary>
    /// A second panel destroys only its own component and leaves the registered instance in place.
    /// </summary>
    void Awake()
    {
        if (instance != null && instance != this) { Destroy(this); return; }
        instance = this;
    }

    void OnEnable() => ItemVisualRuntime.Changed += RefreshItemTint;
    void OnDisable() => ItemVisualRuntime.Changed -= RefreshItemTint;

    /// <summary>
    /// Reapplies the current draft when item visuals change, so tints survive a runtime refresh
    /// while the window is open.
    /// </summary>
    void RefreshItemTint()
    {
        if (IsOpen && draft != null && visual != null) EquipmentVisuals.Apply(visual, draft);
    }

    void OnDestroy()
    {
        // Only the registered instance closes the window and clears the static reference; a
        // duplicate destroyed in Awake leaves both alone.
        if (instance != this) return;
        Close(); instance = null;
    }

    /// <summary>
    /// Rebuilds both catalogs on each call, so it also serves to switch selection while the window
    /// is already open. Only bodies whose asset is already held in AssetCache.Memory as a
    /// GameObject are listed.
    /// </summary>
    bool OpenWindow(string bodyKey, string itemKey, string hand)
    {
        bodies = CharacterPreviewCatalog.AvailableBodies(path => AssetCache.Memory.TryGetValue(path, out object value) && value is GameObject);
        items = EquipmentCatalog.All.Select(entry => entry.ItemKey).OrderBy(key => key, StringComparer.Ordinal).ToArray();
        if (bodies.Length == 0 || items.Length == 0) { status = "equipment_fitting_catalog_unavailable"; return false; }
        // Cursor state and build mode are touched only on the first open; reopening would
        // otherwise overwrite the saved cursor with the unlocked one.
        if (!IsOpen)
        {
            if (ClickToBuild.buildModeEnabled) ClickToBuild.ToggleMode();
            ClientInputFocus.PrepareModalSwitch(true);
            previousLock = Cursor.lockState; previousVisible = Cursor.visible; IsOpen = true;
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
        }
        // Falls back from the requested key to ownBody and then to the first catalog entry.
        body = bodies.Contains(bodyKey) ? bodyKey : bodies.Contains(ownBody) ? ownBody : bodies[0];
        // An unknown or null item key falls back to "Torch" without checking that it is in the
        // catalog.
        item = itemKey != null && items.Contains(itemKey) ? itemKey : "Torch";
        slot = EquipmentKeys.IsSlot(hand) ? hand : "main_hand";
        LoadClips(); LoadBody();
        // A load is sent only when no request is already in flight.
        if (!pending) Request(false);
        return true;
    }

    void Close()
    {
        // The draft and dirty flag are dropped here, so unsaved edits are lost on close.
        if (!IsOpen) return;
        IsOpen = false; DestroyVisual(); preview.Dispose(); currentClip = null; draft = null; dirty = false; tintTargets = EquipmentVisuals.TintTargets(visual); tintTarget = 0;
        ClientWindowLayout.Release(WindowId);
        // The saved cursor from OpenWindow is restored after the layout is released.
        ClientInputFocus.ConsumeGameplayFrame();
        ClientInputFocus.RestoreCursor(previousLock, previousVisible);
        GUIUtility.keyboardControl = 0;
    }

    /// <summary>
    /// Reads the animation catalog JSON from the cache, then for each library whose controller is
    /// cached adds its distinct non-null clips labelled "library/clip", sorted ordinally. On a
    /// FormatException, clips added before the failure stay in the list unsorted.
    /// </summary>
    void LoadClips()
    {
        clips.Clear();
        if (!AssetCache.Memory.TryGetValue("assets/thirdparty/quaternius/animationcatalog.json", out object catalogObject) ||
            !(catalogObject is TextAsset catalogAsset))
        { status = "equipment_fitting_animation_catalog_missing"; return; }
        try
        {
            foreach (AnimationPreviewLibrary library in AnimationPreviewCatalog.Parse(catalogAsset.text).Libraries)
                if (AssetCache.Memory.TryGetValue(library.Controller, out object controllerObject) && controllerObject is RuntimeAnimatorController controller)
                    foreach (AnimationClip clip in controller.animationClips.Where(c => c != null).Distinct())
                        clips.Add((library.Key + "/" + clip.name, clip));
            clips.Sort((a, b) => string.CompareOrdinal(a.Label, b.Label));
        }
        catch (FormatException) { status = "equipment_fitting_animation_catalog_invalid"; }
    }

    void LoadBody()
    {
        // The old clip, time and pause state are kept so that switching bodies continues the same
        // animation at the same point.
        AnimationClip oldClip = currentClip; float oldTime = playTime; bool oldPaused = paused; DestroyVisual();
        if (!preview.Load(body, body == ownBody ? appearance : DefaultAppearance(body))) { status = "equipment_fitting_body_missing"; return; }
        // Without a previous clip, the first clip named Idle_Loop is used, if any.
        currentClip = oldClip != null ? oldClip : clips.Select(c => c.Clip).FirstOrDefault(c => c.name == "Idle_Loop");
        if (currentClip != null)
        {
            if (!preview.Play(currentClip)) status = "equipment_fitting_animation_unavailable";
            else { playTime = Mathf.Clamp(oldTime, 0, currentClip.length); paused = oldPaused; preview.Evaluate(playTime); }
        }
        // Reached only after a successful body load, so the item is rebuilt on the new model's
        // animator.
        SelectItem();
    }

    /// <summary>
    /// Serializes an appearance with only the body set, then fills every other option field that
    /// has values with its first value, producing compact JSON.
    /// </summary>
    static string DefaultAppearance(string bodyKey)
    {
        JObject root = JObject.FromObject(new CharacterAppearance { Body = bodyKey });
        foreach (AppearanceOption option in CharacterAppearanceCatalog.Options(bodyKey))
            if (option.Field != nameof(CharacterAppearance.Body) && option.Values.Length > 0) root[option.Field] = option.Values[0];
        return root.ToString(Formatting.None);
    }

    void SelectItem()
    {
        DestroyVisual();
        // Resolve returns the preset that applies to this body/item/slot and sets basis, which the
        // editor shows as a localization key.
        draft = EquipmentVisuals.Resolve(preview.ModelAnimator, body, item, slot, out basis);
        visual = EquipmentVisuals.Create(preview.ModelAnimator, item, slot);
        if (visual == null) status = "equipment_fitting_item_or_humanoid_unavailable";
        else { EquipmentVisuals.Apply(visual, draft); if (item == "Torch") PropFireEffects.Attach(visual, false, 0); preview.IncludeVisual(visual); }
        // Selecting an item discards unsaved edits: dirty is cleared, the text fields are refilled
        // from the resolved draft, and the tint target returns to whole-item.
        dirty = false; SyncFields(); tintTargets = EquipmentVisuals.TintTargets(visual); tintTarget = 0; RebuildPose();
    }

    void RebuildPose()
    {
        // The arm pose exists only for a torch whose draft enables it and whose visual was
        // created.
        pose?.Dispose(); pose = null;
        if (item == "Torch" && draft != null && draft.TorchPose && visual != null)
            pose = new EquipmentTorchPose(preview.ModelAnimator, body);
    }

    void DestroyVisual()
    {
        pose?.Dispose(); pose = null;
        // SetActive(false) hides the object at once, since Unity's Destroy takes effect only at
        // the end of the frame.
        if (visual != null) { visual.SetActive(false); Destroy(visual); }
        visual = null;
    }

    void Update()
    {
        // Sends the first load as soon as connected and in Play, then again each time nextSync
        // passes; Request itself moves nextSync forward.
        if (!sessionRequested || Time.unscaledTime >= nextSync)
        {
            if (!pending && GameClient.IsConnected && UnitySceneManager.GameState == ForeverGameState.Play)
            { sessionRequested = true; Request(false); }
        }
        // A dropped reply could be the answer to the pending request, so the request is abandoned
        // and hash cleared to force a reload.
        if (Interlocked.Exchange(ref overflow, 0) != 0) { status = "equipment_visual_response_queue_full"; pending = false; hash = null; }
        while (received.TryDequeue(out SettingsDocumentData document))
        {
            // Keeps queued equal to the queue length so that Receive's cap of 8 stays accurate.
            Interlocked.Decrement(ref queued);
            try
            {
                // An empty hash marks an error reply whose content is a JSON object with an
                // optional "error" key.
                if (string.IsNullOrEmpty(document.Hash))
                {
                    JObject error = JObject.Parse(document.Content ?? "{}");
                    status = error.Value<string>("error") ?? "equipment_visual_invalid_response";
                    pending = false; hash = null; continue;
                }
                // Null content with the current hash means the server copy is unchanged; this is
                // not accepted for a save, which must return content to confirm.
                if (document.Content == null && document.Hash == hash && !saving)
                { pending = false; status = "equipment_visual_unchanged"; continue; }
                List<EquipmentVisualPreset> loaded = EquipmentVisualPresets.Decode(document.Content ?? "");
                // The reply's hash must match the hash of its content; a mismatch takes the
                // invalid-response path below.
                if (document.Hash != EquipmentVisualPresets.Hash(document.Content)) throw new FormatException("equipment_visual_hash_mismatch");
                EquipmentVisuals.SetConfirmed(loaded); confirmedPresets = loaded; hash = document.Hash;
                // Whether this reply confirms a save is captured before both flags are cleared.
                bool confirmedSave = pending && saving; pending = false; saving = false;
                // The new document is already adopted, but the draft is left as is and the status
                // reports that the saved preset differs.
                if (confirmedSave && !SubmittedConfirmed()) { status = "equipment_visual_confirmation_mismatch"; continue; }
                // Reselects to show the confirmed preset only when there are no unsaved edits or a
                // save was just confirmed, so a background sync never overwrites edits.
                if (IsOpen && draft != null && (!dirty || confirmedSave)) SelectItem();
                status = confirmedSave ? "equipment_visual_saved_in_bc" : "equipment_visual_loaded";
            }
            catch (Exception error) when (error is FormatException || error is JsonException) { pending = false; hash = null; status = "equipment_visual_invalid_response"; }
        }
        if (pending && Time.unscaledTime - sentAt > MaxReceiveSeconds) { pending = false; hash = null; status = "equipment_visual_confirmation_timeout_reload"; }
        if (!IsOpen) return;
        // Closes when the connection, Play state or permission is lost while the window is open.
        if (!GameClient.IsConnected || UnitySceneManager.GameState != ForeverGameState.Play || !ClientPermissions.Has("world.design")) { Close(); return; }
        if (Input.GetKeyDown(KeyCode.Escape)) { Close(); return; }
        if (currentClip != null)
        {
            // Unscaled time keeps the preview playing when the game's time scale is zero.
            if (!paused)
                playTime = AnimationPreviewCatalog.Advance(playTime, Time.unscaledDeltaTime, currentClip.length, loop, out _);
            preview.Evaluate(playTime);
        }
    }

    void LateUpdate()
    {
        if (!IsOpen) return;
        preview.LateUpdate();
        // Runs after the animator, so the arm pose is applied on top of the evaluated clip; a
        // paused preview passes a zero delta.
        pose?.Evaluate(slot == "main_hand", slot == "off_hand", paused ? 0 : Time.unscaledDeltaTime);
        preview.UpdateFraming();
    }

    void Play(AnimationClip clip)
    {
        // On failure the previous clip and time stay in place.
        if (!preview.Play(clip)) { status = "equipment_fitting_animation_unavailable"; return; }
        currentClip = clip; playTime = 0; paused = false; preview.Evaluate(0);
    }

    /// <summary>
    /// Does nothing while a request is pending or when disconnected. The current hash (or "" if
    /// none) is sent so the server can reply unchanged; a save sends a one-preset document built
    /// from a copy of the draft, while a load sends null content. submitted is set before sending,
    /// and any send error clears pending and logs only the exception type name.
    /// </summary>
    void Request(bool save)
    {
        if (pending || !GameClient.IsConnected) return;
        pending = true; saving = save; sentAt = Time.unscaledTime; nextSync = Time.unscaledTime + PeriodicSeconds; status = save ? "equipment_visual_saving" : "equipment_visual_loading";
        try
        {
            if (save) submitted = draft.Copy();
            GameClient.NetworkClient.Send(new forever.Networking.NetworkPacket.NetworkPacket
            {
                PacketType = save ? (int)PacketType.ClientSaveAssetData : (int)PacketType.ClientGetAssetData,
                PacketData = SettingsSync.Encode(new[] { new SettingsDocumentData {
                    Name = "equipment_visual_presets", Hash = hash ?? "",
                    Content = save ? EquipmentVisualPresets.Encode(new[] { draft.Copy() }) : null
                } })
            });
        }
        catch (Exception error)
        {
            pending = false; status = "equipment_visual_send_failed";
            Debug.LogError("[EquipmentFitting] " + error.GetType().Name);
        }
    }

    /// <summary>
    /// True when nothing was submitted; otherwise the confirmed preset with the same key must
    /// encode to exactly the same text as the submitted copy, so any field that differs counts as a
    /// mismatch.
    /// </summary>
    bool SubmittedConfirmed()
    {
        if (submitted == null) return true;
        EquipmentVisualPreset confirmed = confirmedPresets.SingleOrDefault(p => EquipmentVisualPresets.Key(p) == EquipmentVisualPresets.Key(submitted));
        return confirmed != null && EquipmentVisualPresets.Encode(new[] { confirmed }) == EquipmentVisualPresets.Encode(new[] { submitted });
    }

    /// <summary>
    /// Requires a draft, a visual and the permission, a loaded hash and no request in flight, and
    /// nine fields that parse and validate. It returns pending, which stays false when Request
    /// sends nothing or its send fails, in which case error is left empty.
    /// </summary>
    bool Save(out string error)
    {
        error = "";
        if (draft == null || visual == null || !ClientPermissions.Has("world.design")) { error = "equipment_visual_permission_or_visual_missing"; return false; }
        if (pending || hash == null) { error = "equipment_visual_reload_required"; return false; }
        if (!ReadFields()) { error = "equipment_visual_invalid_preset"; return false; }
        Request(true); return pending;
    }

    void SyncFields()
    {
        if (draft == null) return;
        // Index 4 maps to Rotation[1] and index 7 to Scale[1].
        for (int index = 0; index < 9; index++)
            fields[index] = Number(index < 3 ? draft.Position[index] : index < 6 ? draft.Rotation[index - 3] : draft.Scale[index - 6]);
    }

    /// <summary>
    /// Up to four decimals in invariant culture: 0.123456 gives "0.1235" and 2 gives "2".
    /// </summary>
    static string Number(float value) { return value.ToString("0.####", CultureInfo.InvariantCulture); }

    /// <summary>
    /// Parses all nine fields into a copy; any parse or validation failure leaves the draft and the
    /// visual unchanged, and only a valid candidate replaces the draft and is applied.
    /// </summary>
    bool ReadFields()
    {
        if (draft == null) return false;
        EquipmentVisualPreset candidate = draft.Copy();
        for (int index = 0; index < 9; index++)
        {
            if (!float.TryParse(fields[index], NumberStyles.Float, CultureInfo.InvariantCulture, out float value)) return false;
            if (index < 3) candidate.Position[index] = value;
            else if (index < 6) candidate.Rotation[index - 3] = value;
            else candidate.Scale[index - 6] = value;
        }
        try { EquipmentVisualPresets.Validate(candidate); } catch (FormatException) { return false; }
        draft = candidate; EquipmentVisuals.Apply(visual, draft); return true;
    }

    void OnGUI()
    {
        if (!IsOpen) return;
        // The window is capped at 1360x820 and keeps a 12-pixel margin on each side of smaller
        // screens.
        float width = Mathf.Min(1360, Screen.width - 24), height = Mathf.Min(820, Screen.height - 24);
        Rect rect = ClientWindowLayout.Apply(WindowId, new Rect((Screen.width - width) / 2, (Screen.height - height) / 2, width, height), new Vector2(1080, 680)); UiTheme.DrawPanel(rect);
        GUI.Label(new Rect(rect.x + 8, rect.y + 2, rect.width - 16, 22), Localization.Ui("equipment_fitting_title"));
        GUILayout.BeginArea(new Rect(rect.x + 8, rect.y + 22, rect.width - 16, rect.height - 22 - 18)); GUILayout.BeginHorizontal();
        // Controls are disabled while a request is pending; the prior enabled state is restored
        // before the bottom buttons.
        bool enabled = GUI.enabled; GUI.enabled = enabled && !pending;
        GUILayout.BeginVertical(GUILayout.Width(rect.width * .22f));
        GUILayout.Label(Localization.Ui("equipment_fitting_bodies") + " (" + bodies.Length + ")");
        bodyFilter = GUILayout.TextField(bodyFilter, 64); bodyScroll = GUILayout.BeginScrollView(bodyScroll, GUILayout.Height(height * .25f));
        // Clicking the body that is already selected does not reload it.
        foreach (string key in CharacterPreviewCatalog.Filter(bodies, bodyFilter)) if (AssetPreviewResolver.Button(AssetPreviewResolver.Asset(CharacterBodyAssets.AssetPath(key), (key == body ? "> " : "") + key)) && key != body) { body = key; LoadBody(); }
        GUILayout.EndScrollView(); showBodyInfo = GUILayout.Toggle(showBodyInfo, Localization.Ui("designer_model_info") + " · " + body, GUI.skin.button);
        if (showBodyInfo) GUILayout.TextArea(AssetPreviewResolver.Details(CharacterBodyAssets.AssetPath(body)), GUILayout.Height(100));
        GUILayout.Label(Localization.Ui("equipment_fitting_items") + " (" + items.Length + ")");
        itemFilter = GUILayout.TextField(itemFilter, 64); itemScroll = GUILayout.BeginScrollView(itemScroll);
        // Item filtering is a case-insensitive substring match on the key.
        foreach (string key in items.Where(key => key.IndexOf(itemFilter, StringComparison.OrdinalIgnoreCase) >= 0)) if (AssetPreviewResolver.Button(AssetPreviewResolver.Item(key, (key == item ? "> " : "") + key)) && key != item) { item = key; SelectItem(); }
        GUILayout.EndScrollView(); showItemInfo = GUILayout.Toggle(showItemInfo, Localization.Ui("designer_model_info") + " · " + Localization.Item(item), GUI.skin.button);
        if (showItemInfo) GUILayout.TextArea(AssetPreviewResolver.ItemDetails(item), GUILayout.Height(100));
        GUILayout.EndVertical();
        // The square preview is the smaller of the column width minus 28 and 57% of the height,
        // with 240 as a floor; at 1080x680 that is min(436.4, 387.6) = 387.6.
        GUILayout.BeginVertical(GUILayout.Width(rect.width * .43f)); float side = Mathf.Max(240, Mathf.Min(rect.width * .43f - 28, rect.height * .57f));
        previewRect = GUILayoutUtility.GetRect(side, side, GUILayout.ExpandWidth(true), GUILayout.Height(side)); preview.Draw(previewRect);
        GUILayout.Label(Localization.Ui("character_preview_rotate")); GUILayout.Label(Localization.Ui("equipment_fitting_zoom_hint"));
        GUILayout.BeginHorizontal(); if (GUILayout.Button(Localization.Ui("equipment_fitting_focus_hand"))) { preview.FocusHand(slot == "main_hand"); preview.SetZoom(3); } if (GUILayout.Button(Localization.Ui("equipment_fitting_frame_body"))) preview.ResetFraming(); GUILayout.EndHorizontal();
        preview.SetZoom(GUILayout.HorizontalSlider(preview.Zoom, .6f, 10)); GUILayout.BeginHorizontal();
        paused = GUILayout.Toggle(paused, Localization.Ui("equipment_fitting_pause")); loop = GUILayout.Toggle(loop, Localization.Ui("animation_preview_loop"));
        if (GUILayout.Button(Localization.Ui("equipment_fitting_restart")) && currentClip != null) Play(currentClip);
        // Dragging the slider sets playTime, and Update evaluates it on the next frame.
        GUILayout.EndHorizontal(); if (currentClip != null) { GUILayout.Label(currentClip.name + " " + Number(playTime) + "/" + Number(currentClip.length)); playTime = GUILayout.HorizontalSlider(playTime, 0, currentClip.length); }
        animationFilter = GUILayout.TextField(animationFilter, 64); animationScroll = GUILayout.BeginScrollView(animationScroll);
        foreach ((string label, AnimationClip value) in clips) if (label.IndexOf(animationFilter, StringComparison.OrdinalIgnoreCase) >= 0 && GUILayout.Button(label)) Play(value);
        GUILayout.EndScrollView(); GUILayout.EndVertical();
        GUILayout.BeginVertical(); editorScroll = GUILayout.BeginScrollView(editorScroll);
        if (draft != null)
        {
            // Switching hands reselects the item, which resolves that slot's preset and discards
            // unsaved edits.
            string oldHand = slot; slot = GUILayout.Toolbar(slot == "main_hand" ? 0 : 1, new[] { "main_hand", "off_hand" }) == 0 ? "main_hand" : "off_hand";
            if (slot != oldHand) { SelectItem(); }
            bool changed = false; string[] groups = { "position", "rotation", "scale" };
            for (int group = 0; group < 3; group++) { GUILayout.Label(Localization.Ui(groups[group] == "position" ? "equipment_fitting_position" : groups[group] == "rotation" ? "equipment_fitting_rotation" : "equipment_fitting_scale"));
                for (int axis = 0; axis < 3; axis++) { int index = group * 3 + axis; GUILayout.BeginHorizontal(); char name = "XYZ"[axis]; GUILayout.Label(name.ToString(), GUILayout.Width(18));
                    string edited = GUILayout.TextField(fields[index], 16, GUILayout.Width(65)); if (edited != fields[index]) { fields[index] = edited; changed = true; }
                    // Rotation sliders span -180..180, scale .01..10 and position -2..2.
                    float min = group == 1 ? -180 : group == 2 ? .01f : -2, max = group == 1 ? 180 : group == 2 ? 10 : 2;
                    // Text that does not parse gives 0 for the slider.
                    float.TryParse(fields[index], NumberStyles.Float, CultureInfo.InvariantCulture, out float current); float slider = GUILayout.HorizontalSlider(current, min, max);
                    // The slider writes back only when moved: it is compared with the clamped
                    // value, so a typed 5 for position shows the slider at 2 without being
                    // overwritten.
                    if (Mathf.Abs(slider - Mathf.Clamp(current, min, max)) > 1e-5f) { fields[index] = Number(slider); changed = true; } GUILayout.EndHorizontal(); } }
            // Invalid text marks the editor dirty but keeps the last valid draft on screen and
            // shows the error status.
            if (changed) { dirty = true; if (!ReadFields()) status = "equipment_visual_invalid_preset"; }
            GUILayout.Label(Localization.Ui("equipment_fitting_material_target"));
            // Steps backward with wraparound over Count + 1 choices: with 3 targets, 0 becomes 3
            // and 2 becomes 1.
            if (tintTargets.Count > 0) { GUILayout.BeginHorizontal(); if (GUILayout.Button("<", GUILayout.Width(28))) tintTarget = (tintTarget + tintTargets.Count) % (tintTargets.Count + 1);
                GUILayout.Label(tintTarget == 0 ? Localization.Ui("equipment_fitting_all_materials") : tintTargets[tintTarget - 1].Label, new GUIStyle(GUI.skin.label) { wordWrap = true });
                if (GUILayout.Button(">", GUILayout.Width(28))) tintTarget = (tintTarget + 1) % (tintTargets.Count + 1); GUILayout.EndHorizontal(); }
            // The override for the selected target is matched by both renderer path and material
            // index.
            EquipmentMaterialTint materialOverride = tintTarget == 0 ? null : draft.Materials.FirstOrDefault(t => t.Path == tintTargets[tintTarget - 1].Path && t.Material == tintTargets[tintTarget - 1].Material);
            float[] tint = tintTarget == 0 ? draft.Tint : materialOverride?.Color; bool useTint = GUILayout.Toggle(tint != null, Localization.Ui("equipment_fitting_tint"));
            // Turning tint on gives opaque white; for a material target, any existing override is
            // removed and a new one added. Nothing changes when the visual cannot be tinted.
            if (useTint != (tint != null) && EquipmentVisuals.SupportsTint(visual))
            { tint = useTint ? new[] { 1f, 1f, 1f, 1f } : null; if (tintTarget == 0) draft.Tint = tint; else if (materialOverride != null) draft.Materials.Remove(materialOverride); if (tintTarget > 0 && tint != null) draft.Materials.Add(new EquipmentMaterialTint { Path = tintTargets[tintTarget - 1].Path, Material = tintTargets[tintTarget - 1].Material, Color = tint }); dirty = true; EquipmentVisuals.Apply(visual, draft); }
            if (!EquipmentVisuals.SupportsTint(visual)) GUILayout.Label(Localization.Ui("equipment_fitting_tint_unavailable"));
            // The sliders edit the array in place, which is the draft's Tint or the override's
            // Color, so the draft changes directly.
            if (tint != null) { for (int index = 0; index < 4; index++) { char name = "RGBA"[index]; GUILayout.Label(name + ": " + Number(tint[index])); float value = GUILayout.HorizontalSlider(tint[index], 0, 1); if (value != tint[index]) { tint[index] = value; dirty = true; EquipmentVisuals.Apply(visual, draft); } } }
            if (item == "Torch")
            {
                bool torchPose = GUILayout.Toggle(draft.TorchPose, Localization.Ui("equipment_fitting_torch_arm_pose"));
                // The pose object is rebuilt whenever the torch pose flag changes.
                if (torchPose != draft.TorchPose) { draft.TorchPose = torchPose; dirty = true; RebuildPose(); }
                GUILayout.Label(Localization.Ui(pose == null ? "equipment_torch_pose_disabled" : pose.Status));
            }
            GUILayout.Label(Localization.Ui(basis), new GUIStyle(GUI.skin.label) { wordWrap = true });
        }
        // Saving needs a loaded hash, no pending request and a live visual.
        GUILayout.EndScrollView(); GUI.enabled = enabled && !pending && hash != null && visual != null;
        if (GUILayout.Button(Localization.Ui("equipment_fitting_save_bc"))) { if (!Save(out string error)) status = error; }
        GUI.enabled = enabled && !pending; if (GUILayout.Button(Localization.Ui("equipment_fitting_reload_bc"))) Request(false);
        GUI.enabled = enabled; if (GUILayout.Button(Localization.Ui("close"))) Close();
        // An asterisk before the status shows that there are unsaved edits.
        GUILayout.EndVertical(); GUILayout.EndHorizontal(); GUILayout.Label((dirty ? "* " : "") + Localization.Ui(status), new GUIStyle(GUI.skin.label) { wordWrap = true }); GUILayout.EndArea();
        ClientWindowLayout.DrawGrip(rect);
    }

    /// <summary>
    /// Text command interface returning true on success; on failure error holds a reason, often
    /// DiagnosticSnapshot. The pattern "? true : (error = text) == null" stores the text and
    /// returns false, since the text is never null. The first commands work while the window is
    /// closed; the rest need it open, the permission and no pending request.
    /// </summary>
    public static bool RunProbe(string[] args, out string error)
    {
        error = "";
        if (instance == null || args == null) { error = "equipment_fitting_unavailable"; return false; }
        EquipmentFittingPanel panel = instance;
        // "select key value" is rewritten to the two-argument "key value" form.
        if (args.Length == 3 && args[0] == "select") args = new[] { args[1], args[2] };
        if (args.Length == 1 && args[0] == "open") return Open(null, null, "main_hand");
        if (args.Length == 1 && args[0] == "close") { ClosePanel(); return true; }
        // Succeeds only after a load or save is accepted, nothing is pending and any submitted
        // preset matches the confirmed one.
        if (args.Length == 1 && args[0] == "confirmed") return panel.hash != null && !panel.pending && panel.SubmittedConfirmed() ? true : (error = DiagnosticSnapshot) == null;
        if (args.Length == 4 && args[0] == "preset") return panel.hash != null && panel.confirmedPresets.Any(p => p.Body == args[1] && p.Item == args[2] && p.Slot == args[3]) ? true : (error = "equipment_visual_confirmed_preset_missing") == null;
        if (!IsOpen || !ClientPermissions.Has("world.design")) { error = "equipment_fitting_not_open"; return false; }
        if (panel.pending) { error = "equipment_visual_request_pending"; return false; }
        if (args.Length == 1 && args[0] == "reload") { panel.Request(false); return panel.pending; }
        if (args.Length == 1 && args[0] == "save") return panel.Save(out error);
        // Reports success only when the preview produced a texture for the new body.
        if (args.Length == 2 && args[0] == "body" && panel.bodies.Contains(args[1])) { panel.body = args[1]; panel.LoadBody(); return panel.preview.Texture != null; }
        if (args.Length == 2 && args[0] == "item" && panel.items.Contains(args[1])) { panel.item = args[1]; panel.SelectItem(); return panel.visual != null; }
        if (args.Length == 2 && args[0] == "slot" && EquipmentKeys.IsSlot(args[1])) { panel.slot = args[1]; panel.SelectItem(); return panel.visual != null; }
        if (args.Length == 2 && args[0] == "clip")
        {
            (string, AnimationClip clip) match = panel.clips.FirstOrDefault(c => c.Label == args[1]);
            if (match.clip != null) { panel.Play(match.clip); return panel.currentClip == match.clip; }
        }
        if (args.Length == 2 && args[0] == "pause" && bool.TryParse(args[1], out bool pausedValue)) { panel.paused = pausedValue; return true; }
        if (args.Length == 2 && args[0] == "loop" && bool.TryParse(args[1], out bool loopValue)) { panel.loop = loopValue; return true; }
        // Accepts the same .6..10 range as the zoom slider.
        if (args.Length == 2 && args[0] == "zoom" && float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float zoomValue) &&
            !float.IsNaN(zoomValue) && zoomValue >= .6f && zoomValue <= 10)
        { panel.preview.SetZoom(zoomValue); return true; }
        if (args.Length == 1 && args[0] == "focus-hand")
        {
            panel.preview.FocusHand(panel.slot == "main_hand");
            panel.preview.SetZoom(3);
            return panel.preview.FocusCentered ? true :
                (error = "equipment_fitting_hand_not_centered:" + panel.preview.FocusViewport) == null;
        }
        if (args.Length == 1 && args[0] == "hand-centered")
            return panel.preview.FocusCentered ? true :
                (error = "equipment_fitting_hand_not_centered:" + panel.preview.FocusViewport) == null;
        if (args.Length == 2 && args[0] == "base-clip")
            return panel.currentClip != null && panel.currentClip.name == args[1] ? true :
                (error = "equipment_fitting_base_clip:" + (panel.currentClip == null ? "none" : panel.currentClip.name)) == null;
        if (args.Length == 1 && args[0] == "frame-body") { panel.preview.ResetFraming(); return true; }
        // The 240-pixel check matches the floor on the preview side in OnGUI.
        if (args.Length == 1 && args[0] == "preview-size") return panel.previewRect.width >= 240 && panel.previewRect.height >= 240
            ? true : (error = "equipment_fitting_preview_too_small:" + panel.previewRect.width + "x" + panel.previewRect.height) == null;
        // Needs a current clip and a time within 0..length; the clip is evaluated at once rather
        // than on the next Update.
        if (args.Length == 2 && args[0] == "seek" && panel.currentClip != null && float.TryParse(args[1], NumberStyles.Float,
            CultureInfo.InvariantCulture, out float seek) && !float.IsNaN(seek) && seek >= 0 && seek <= panel.currentClip.length)
        { panel.playTime = seek; panel.preview.Evaluate(seek); return true; }
        // 0 selects the whole-item tint and 1..Count a material; larger values are rejected.
        if (args.Length == 2 && args[0] == "material" && int.TryParse(args[1], out int materialTarget) &&
            materialTarget >= 0 && materialTarget <= panel.tintTargets.Count)
        { panel.tintTarget = materialTarget; return true; }
        if (args.Length == 2 && args[0] == "pose" && bool.TryParse(args[1], out bool poseEnabled) && panel.draft != null)
        { panel.draft.TorchPose = poseEnabled; panel.dirty = true; panel.RebuildPose(); return true; }
        if (args.Length == 10 && args[0] == "transform")
        {
            // The fields are overwritten and marked dirty before validation, so on failure they
            // keep the rejected text and the command falls through to the generic failure.
            Array.Copy(args, 1, panel.fields, 0, 9); panel.dirty = true;
            if (panel.ReadFields()) return true;
        }
        // Needs four values in 0..1; for a material target, any existing override for that path
        // and material is replaced.
        if (args.Length == 5 && args[0] == "tint" && panel.draft != null && EquipmentVisuals.SupportsTint(panel.visual))
        {
            float[] color = new float[4];
            for (int index = 0; index < 4; index++)
                if (!float.TryParse(args[index + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out color[index]) || float.IsNaN(color[index]) || color[index] < 0 || color[index] > 1)
                { error = "equipment_visual_invalid_tint"; return false; }
            if (panel.tintTarget == 0) panel.draft.Tint = color;
            else { var selected = panel.tintTargets[panel.tintTarget - 1]; panel.draft.Materials.RemoveAll(t => t.Path == selected.Path && t.Material == selected.Material);
                panel.draft.Materials.Add(new EquipmentMaterialTint { Path = selected.Path, Material = selected.Material, Color = color }); }
            panel.dirty = true; EquipmentVisuals.Apply(panel.visual, panel.draft); return true;
        }
        if (args.Length == 1 && args[0] == "visual" && panel.visual != null) return true;
        // Succeeds only when an arm pose exists and reports that it is ready and has measurements.
        if (args.Length == 1 && args[0] == "torch-pose" && panel.pose != null && panel.pose.Ready && panel.pose.HasMeasurements) return true;
        if (args.Length == 3 && args[0] == "runtime-torch" && Guid.TryParse(args[1], out Guid uid))
            return CharacterEquipmentRenderer.TryTorchPose(uid, args[2], out error);
        // Unmatched or failed commands report the arguments together with the full diagnostic
        // snapshot.
        error = "equipment_fitting_probe_failed: " + string.Join(" ", args) + "; " + DiagnosticSnapshot;
        return false;
    }
}
