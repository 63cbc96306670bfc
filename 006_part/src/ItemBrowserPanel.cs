/*
 * A MonoBehaviour singleton whose network callbacks only queue data; Update drains the queues on
 * the main thread into the two Apply overloads. It runs two separate channels with one request in
 * flight on each. Document loads and saves are tracked by pending, saving and the last confirmed
 * hash, while catalogue, grant and spawn requests are tracked by equipmentPending and the awaited
 * ids. Editing runs from Select through ResetDraft to Changed, then Save. Apply checks a save by
 * comparing the returned preset with the submitted copy. RunProbe drives the same steps from text
 * commands.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using forever.Networking.Equipment;
using forever.Networking.NetworkPacket;
using forever.RuntimeSupport;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>
/// Designer item browser: the server's item catalogue with a 3D preview of each item, the item's
/// look (scale, tint, material colours) saved in the shared item_visual_presets document, and
/// grants or spawns of the item for testing. For every player it keeps ItemVisualRuntime's
/// mirror of the confirmed looks current, loading the document at start and every
/// PeriodicSeconds, as the fitting panel does for the equipment presets.
/// </summary>
public sealed class ItemBrowserPanel : MonoBehaviour
{
    /// <summary>
    /// The key under which ClientWindowLayout keeps this window's rectangle; Close releases it.
    /// </summary>
    private const string WindowId = "itemBrowser";
    private const string Document = "item_visual_presets";
    /// <summary>
    /// Update drops a document request after this many seconds without a reply.
    /// </summary>
    private const float ReplySeconds = 25f;
    private const float EquipmentReplySeconds = 20f;
    /// <summary>
    /// Each Request schedules the next periodic load this many seconds later through nextSync.
    /// </summary>
    private const float PeriodicSeconds = 30f;

    /// <summary>
    /// This is the live panel. While it is null the static entry points do nothing, report false,
    /// or report "unavailable".
    /// </summary>
    private static ItemBrowserPanel instance;
    /// <summary>Filled by Receive and ReceiveEquipment, which may run off the main thread, and drained by Update.</summary>
    private static readonly ConcurrentQueue<SettingsDocumentData> documents = new ConcurrentQueue<SettingsDocumentData>();
    private static readonly ConcurrentQueue<EquipmentResponse> replies = new ConcurrentQueue<EquipmentResponse>();
    /// <summary>The ids of this panel's equipment requests that await their answer; all others pass to the equipment panel.</summary>
    private static readonly ConcurrentDictionary<Guid, byte> awaited = new ConcurrentDictionary<Guid, byte>();

    /// <summary>
    /// The preview owns the 3D model of the selected item, and Close disposes it.
    /// </summary>
    private readonly ItemVisualPreview preview = new ItemVisualPreview();
    /// <summary>
    /// The catalogue is replaced and sorted by item key whenever a catalogue reply succeeds.
    /// </summary>
    private List<EquipmentCatalogItem> catalog = new List<EquipmentCatalogItem>();
    /// <summary>The catalogue's categories after "" (all).</summary>
    private string[] categories = { "" };
    /// <summary>
    /// These are the preview model's tintable materials, addressed by target 1..Count, with 0
    /// standing for the whole item.
    /// </summary>
    private List<(string label, string path, int slot)> targets = new List<(string, string, int)>();
    /// <summary>
    /// The draft is the look being edited. The submitted copy is what the last save sent, kept so
    /// the reply can be checked against it.
    /// </summary>
    private ItemVisualPreset draft, submitted;
    /// <summary>
    /// The hash is the last confirmed document hash. Null means the confirmed state is unknown, and
    /// Save refuses until a load succeeds.
    /// </summary>
    private string item = "", filter = "", category = "", status = "", previewReason = "", quantityText = "1", hash;
    /// <summary>
    /// Pending means a document request is in flight, and saving means that request is a save.
    /// Dirty marks edits made since the last reset, and sessionRequested records that the session's
    /// first load went out.
    /// </summary>
    private bool pending, saving, dirty, sessionRequested;
    /// <summary>
    /// Holds the id of the single equipment request in flight, or Guid.Empty when there is none.
    /// </summary>
    private Guid equipmentPending;
    private float sentAt, equipmentSentAt, nextSync;
    private int target;
    private Vector2 listScroll, editorScroll;
    /// <summary>
    /// The cursor state is captured on opening and restored on closing.
    /// </summary>
    private CursorLockMode previousLock;
    private bool previousVisible;

    public static bool IsOpen { get; private set; }
    public static bool CanOpen => instance != null && GameClient.IsConnected && ClientPermissions.Has("world.design");
    /// <summary>
    /// True while either the document channel or the equipment channel awaits a reply.
    /// </summary>
    public static bool HasPendingRequest => instance != null && (instance.pending || instance.equipmentPending != Guid.Empty);
    /// <summary>
    /// A one-line state dump that RunProbe returns as the reason when it fails.
    /// </summary>
    public static string DiagnosticSnapshot => instance == null ? "unavailable" :
        $"open={IsOpen};item={instance.item};asset={instance.preview.AssetKey};placeholder={instance.preview.IsPlaceholder};" +
        $"visual={instance.preview.Model != null};reason={instance.previewReason};catalog={instance.catalog.Count};" +
        $"pending={instance.pending};equipmentPending={instance.equipmentPending != Guid.Empty};confirmed={instance.hash != null};" +
        $"presets={ItemVisualRuntime.Count};dirty={instance.dirty};material={instance.target}/{instance.targets.Count};" +
        $"status={instance.status};draft={(instance.draft == null ? "none" : JsonConvert.SerializeObject(instance.draft))}";

    public static void Open() { if (CanOpen) instance.OpenWindow(); }
    public static void ClosePanel() { if (instance != null) instance.Close(); }

    /// <summary>Takes the item_visual_presets documents of a settings reply; false when it holds none.</summary>
    public static bool Receive(byte[] payload)
    {
        try
        {
            // Only documents named item_visual_presets are taken. The result is false when the
            // reply holds none, or when decoding throws one of the listed exceptions.
            List<SettingsDocumentData> mine = SettingsSync.Decode(payload).Where(document => document.Name == Document).ToList();
            foreach (SettingsDocumentData document in mine) documents.Enqueue(document);
            return mine.Count > 0;
        }
        catch (Exception error) when (error is System.IO.InvalidDataException || error is JsonException || error is ArgumentException) { return false; }
    }

    /// <summary>Claims the answers to this panel's own catalogue, grant and spawn requests.</summary>
    public static bool ReceiveEquipment(EquipmentResponse response)
    {
        if (!awaited.ContainsKey(response.Id)) return false;
        replies.Enqueue(response);
        return true;
    }

    private void Awake()
    {
        instance = this;
        // What a panel of an earlier session left unread does not belong to this one.
        while (documents.TryDequeue(out _)) { }
        while (replies.TryDequeue(out _)) { }
        awaited.Clear();
        ItemVisualRuntime.Install();
    }

    /// <summary>
    /// A panel replaced by a later Awake is no longer the instance, and it must not close or clear
    /// the newer one.
    /// </summary>
    private void OnDestroy()
    {
        if (instance != this) return;
        Close();
        instance = null;
    }

    private void OpenWindow()
    {
        if (IsOpen) return;
        if (ClickToBuild.buildModeEnabled) ClickToBuild.ToggleMode();
        ClientInputFocus.PrepareModalSwitch(true);
        // The cursor state is saved before unlocking, so Close can put it back.
        previousLock = Cursor.lockState; previousVisible = Cursor.visible;
        Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
        IsOpen = true;
        // The catalogue is asked afresh on each opening; a load in flight is not repeated.
        SendEquipment(new EquipmentRequest { Action = EquipmentKeys.Catalog });
        // This is a load, and it is skipped while another document request is pending.
        Request(null);
        // Close disposed the preview and cleared the draft and targets, so the previous item is
        // selected again to rebuild them.
        if (item.Length > 0) Select(item);
    }

    private void Close()
    {
        if (!IsOpen) return;
        IsOpen = false;
        // Unsaved edits are dropped here, and reopening restores the item's confirmed look through
        // Select.
        preview.Dispose(); draft = null; dirty = false; targets.Clear(); target = 0;
        ClientWindowLayout.Release(WindowId);
        ClientInputFocus.ConsumeGameplayFrame();
        ClientInputFocus.RestoreCursor(previousLock, previousVisible);
        GUIUtility.keyboardControl = 0;
    }

    private void Update()
    {
        // This runs while the window is closed too, which keeps ItemVisualRuntime's mirror
        // current. The first load goes out once the client is connected and playing, and the next
        // ones whenever nextSync has passed. A request already in flight postpones the load.
        if ((!sessionRequested || Time.unscaledTime >= nextSync) && !pending
            && GameClient.IsConnected && UnitySceneManager.GameState == ForeverGameState.Play)
        { sessionRequested = true; Request(null); }
        while (documents.TryDequeue(out SettingsDocumentData document)) Apply(document);
        while (replies.TryDequeue(out EquipmentResponse response)) Apply(response);
        // A document that never came leaves the confirmed state unknown, so a save waits for a reload.
        if (pending && Time.unscaledTime - sentAt > ReplySeconds) { pending = false; hash = null; status = "item_visual_confirmation_timeout_reload"; }
        // The id leaves awaited, so a reply that arrives late is no longer claimed here.
        if (equipmentPending != Guid.Empty && Time.unscaledTime - equipmentSentAt > EquipmentReplySeconds)
        { awaited.TryRemove(equipmentPending, out _); equipmentPending = Guid.Empty; status = "equipment_unconfirmed"; }
        if (!IsOpen) return;
        // Losing the connection, the Play state or the design permission closes the open window.
        if (!GameClient.IsConnected || UnitySceneManager.GameState != ForeverGameState.Play || !ClientPermissions.Has("world.design")) { Close(); return; }
        // A feedback window over this one takes Escape first.
        if (!FeedbackPanel.IsOpen && !FeedbackHistoryPanel.IsOpen && Input.GetKeyDown(KeyCode.Escape)) Close();
    }

    private void LateUpdate()
    {
        if (IsOpen) preview.LateUpdate();
    }

    /// <summary>
    /// A reply without a hash is an error; content left out with the hash held means unchanged.
    /// Otherwise the content must match its hash, and becomes the confirmed mirror.
    /// </summary>
    private void Apply(SettingsDocumentData document)
    {
        // The order matters. An error reply comes first, then the unchanged shortcut, then
        // decoding and the hash check, then the confirmed mirror, and the save check comes last.
        try
        {
            if (string.IsNullOrEmpty(document.Hash))
            {
                status = JObject.Parse(document.Content ?? "{}").Value<string>("error") ?? "item_visual_invalid_response";
                pending = false; hash = null;
                return;
            }
            // The unchanged shortcut covers only a load (not saving). A reply to a save always
            // goes through decoding and the hash check.
            if (document.Content == null && document.Hash == hash && !saving) { pending = false; status = "item_visual_unchanged"; return; }
            List<ItemVisualPreset> loaded = ItemVisualPresets.Decode(document.Content ?? "");
            // A mismatch becomes a FormatException, which the catch turns into
            // "item_visual_invalid_response" with the hash cleared.
            if (document.Hash != ItemVisualPresets.Hash(document.Content)) throw new FormatException("item_visual_hash_mismatch");
            // The mirror takes the host's version even when the save check below fails.
            ItemVisualRuntime.SetConfirmed(loaded, document.Hash);
            hash = document.Hash;
            // Only a reply to a save that was in flight counts as a save confirmation.
            bool confirmedSave = pending && saving;
            pending = saving = false;
            // On a mismatch the draft stays as it is, so the edit is not lost.
            if (confirmedSave && !SubmittedConfirmed()) { status = "item_visual_confirmation_mismatch"; return; }
            // A periodic load leaves a dirty draft alone. A clean draft, or one whose save was
            // just confirmed, restarts from the confirmed look.
            if (draft != null && (!dirty || confirmedSave)) ResetDraft();
            status = confirmedSave ? "item_visual_saved_in_bc" : "item_visual_loaded";
        }
        catch (Exception error) when (error is FormatException || error is JsonException) { pending = false; hash = null; status = "item_visual_invalid_response"; }
    }

    private void Apply(EquipmentResponse response)
    {
        // An interim answer keeps the request open.
        if (response.Reason == "confirmation_pending") return;
        // The reply is final, so the id stops being awaited and the channel frees up when it was
        // the pending one.
        awaited.TryRemove(response.Id, out _);
        if (response.Id == equipmentPending) equipmentPending = Guid.Empty;
        // The status key comes from the action on success or the reason on failure. A failure with
        // Reason "x" gives "equipment_x".
        status = response.Success ? "item_browser_done_" + response.Action : "equipment_" + response.Reason;
        if (!response.Success || response.Action != EquipmentKeys.Catalog) return;
        catalog = response.Catalog.OrderBy(entry => entry.ItemKey, StringComparer.Ordinal).ToList();
        // The first entry is always "" (all), followed by the distinct non-empty categories in
        // ordinal order.
        categories = new[] { "" }.Concat(catalog.Select(entry => entry.Category).Where(c => c.Length > 0).Distinct().OrderBy(c => c, StringComparer.Ordinal)).ToArray();
        // A selected category that the new catalogue lacks falls back to all.
        if (Array.IndexOf(categories, category) < 0) category = "";
    }

    /// <summary>
    /// There is one request at a time, and a call is dropped silently while one is pending or the
    /// client is offline. Callers detect a drop by comparing equipmentPending with their own
    /// request's id.
    /// </summary>
    private void SendEquipment(EquipmentRequest request)
    {
        if (equipmentPending != Guid.Empty || !GameClient.IsConnected) return;
        request.Id = Guid.NewGuid();
        // The id is registered before sending, so a reply handled off the main thread right after
        // Send is already claimed.
        awaited[request.Id] = 0;
        GameClient.NetworkClient.Send(new NetworkPacket { PacketType = (int)PacketType.EquipmentRequest, PacketData = request.Encode() });
        equipmentPending = request.Id;
        equipmentSentAt = Time.unscaledTime;
        status = "equipment_pending";
    }

    /// <summary>Grants the item into the backpack, or spawns it on the ground ahead of the character.</summary>
    private bool Give(bool spawn, out string error)
    {
        error = "";
        // The quantity is parsed with the invariant culture and must fall within
        // 1..MaxGrantQuantity. "0", "-2" and "1,5" are all refused.
        if (!int.TryParse(quantityText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int quantity)
            || quantity < 1 || quantity > EquipmentKeys.MaxGrantQuantity || !EquipmentKeys.IsItemKey(item))
        { error = "item_browser_invalid_grant"; return false; }
        var request = new EquipmentRequest { Action = spawn ? EquipmentKeys.Spawn : EquipmentKeys.Grant, ItemKey = item, Quantity = quantity, TargetContainer = EquipmentKeys.Backpack };
        if (spawn)
        {
            // A spawn needs a surface ahead of the character, and that point is sent as an x, y, z
            // array.
            if (!EquipmentPanel.TryDropTargetAhead(out Vector3 world)) { error = "equipment_no_surface"; return false; }
            request.Target = new[] { world.x, world.y, world.z };
        }
        SendEquipment(request);
        // The result is true only when this request became the one in flight.
        return equipmentPending == request.Id;
    }

    /// <summary>A load (content null) or a save of the document, based on the hash last confirmed.</summary>
    private void Request(string content)
    {
        // A load is also skipped while a save is pending, and a save while a load is pending.
        if (pending || !GameClient.IsConnected) return;
        // Every request, including a save or a manual reload, pushes the next periodic load back
        // by PeriodicSeconds.
        pending = true; saving = content != null; sentAt = Time.unscaledTime; nextSync = sentAt + PeriodicSeconds;
        status = saving ? "item_visual_saving" : "item_visual_loading";
        GameClient.NetworkClient.Send(new NetworkPacket
        {
            PacketType = saving ? (int)PacketType.ClientSaveAssetData : (int)PacketType.ClientGetAssetData,
            PacketData = SettingsSync.Encode(new[] { new SettingsDocumentData { Name = Document, Hash = hash ?? "", Content = content } })
        });
    }

    private bool Save(out string error)
    {
        error = "";
        if (draft == null || !ClientPermissions.Has("world.design")) { error = "item_visual_permission_or_item_missing"; return false; }
        // A save is based on the last confirmed hash, so it needs one and needs no request in
        // flight.
        if (pending || hash == null) { error = "item_visual_reload_required"; return false; }
        string content;
        try { content = ItemVisualPresets.Encode(new[] { draft }); }
        catch (FormatException invalid) { error = invalid.Message; return false; }
        // The copy is taken before sending, so edits made while waiting do not change what the
        // reply is checked against.
        submitted = draft.Copy();
        Request(content);
        // The result is false only when Request skipped the send because the client was offline.
        return pending;
    }

    /// <summary>The saved look came back as it was sent.</summary>
    private bool SubmittedConfirmed() => submitted == null || ItemVisualRuntime.TryGet(submitted.Item, out ItemVisualPreset confirmed)
        && ItemVisualPresets.Encode(new[] { confirmed }) == ItemVisualPresets.Encode(new[] { submitted });

    private void Select(string key)
    {
        item = key;
        // The preview loads first because the tint targets are read from its model. The old target
        // index belongs to the previous model, so it goes back to 0.
        preview.Load(key, out previewReason);
        targets = ItemVisualRuntime.TintTargets(preview.Model);
        target = 0;
        ResetDraft();
    }

    /// <summary>The draft starts from the item's confirmed look, or the plain item when it has none.</summary>
    private void ResetDraft()
    {
        draft = ItemVisualRuntime.TryGet(item, out ItemVisualPreset confirmed) ? confirmed : new ItemVisualPreset { Item = item };
        dirty = false;
        preview.Apply(draft);
    }

    /// <summary>The colour at the current target: the item's tint (0) or one material's (1..Count).</summary>
    private float[] TargetColor() => target == 0 ? draft.Tint : draft.ColorOf(targets[target - 1].path, targets[target - 1].slot);

    /// <summary>
    /// Any earlier entry for the same path and slot is removed before adding, so each material
    /// holds at most one tint, and null only removes it.
    /// </summary>
    private void SetTargetColor(float[] color)
    {
        if (target == 0) draft.Tint = color;
        else
        {
            var (_, path, slot) = targets[target - 1];
            draft.Materials.RemoveAll(tint => tint.Path == path && tint.Material == slot);
            if (color != null) draft.Materials.Add(new EquipmentMaterialTint { Path = path, Material = slot, Color = color });
        }
        Changed();
    }

    /// <summary>
    /// Every edit marks the draft dirty and shows it on the preview at once.
    /// </summary>
    private void Changed()
    {
        dirty = true;
        preview.Apply(draft);
    }

    private void OnGUI()
    {
        if (!IsOpen) return;
        // The window is capped at 1100 x 720 and keeps a 12-pixel margin on each side of smaller
        // screens.
        float width = Mathf.Min(1100f, Screen.width - 24f), height = Mathf.Min(720f, Screen.height - 24f);
        Rect rect = ClientWindowLayout.Apply(WindowId, new Rect((Screen.width - width) / 2f, (Screen.height - height) / 2f, width, height), new Vector2(760f, 480f));
        UiTheme.DrawPanel(rect);
        GUI.Label(new Rect(rect.x + 8f, rect.y + 2f, rect.width - 16f, 22f), Localization.Ui("item_browser_title"));
        GUILayout.BeginArea(new Rect(rect.x + 8f, rect.y + 22f, rect.width - 16f, rect.height - 40f));
        GUILayout.BeginHorizontal();
        bool enabled = GUI.enabled;
        // The list and the grant and spawn buttons stay disabled while either channel awaits a
        // reply.
        GUI.enabled = enabled && !pending && equipmentPending == Guid.Empty;

        GUILayout.BeginVertical(GUILayout.Width(rect.width * .3f));
        GUILayout.Label(Localization.Ui("item_browser_items") + " (" + catalog.Count + ")");
        filter = GUILayout.TextField(filter, 64);
        category = categories[GUILayout.Toolbar(Array.IndexOf(categories, category),
            Array.ConvertAll(categories, c => c.Length == 0 ? Localization.Ui("designer_category_all") : Localization.Ui(c)))];
        listScroll = GUILayout.BeginScrollView(listScroll);
        foreach (EquipmentCatalogItem entry in catalog)
        {
            string label = Localization.Item(entry.ItemKey);
            if (category.Length > 0 && entry.Category != category) continue;
            // The filter matches the key or the localized label, ignoring case. An empty filter
            // matches every entry, because IndexOf("") is 0.
            if (entry.ItemKey.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0 && label.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) continue;
            // Clicking the entry that is already selected does not reload it.
            if (AssetPreviewResolver.Toggle(entry.ItemKey == item, AssetPreviewResolver.Item(entry.ItemKey, label)) && entry.ItemKey != item) Select(entry.ItemKey);
        }
        GUILayout.EndScrollView();
        GUILayout.EndVertical();

        GUILayout.BeginVertical(GUILayout.Width(rect.width * .38f));
        // The preview is a square at least 200 pixels wide. With a 1100 x 720 window, the side is
        // min(402, 432) = 402.
        float side = Mathf.Max(200f, Mathf.Min(rect.width * .38f - 16f, rect.height * .6f));
        preview.Draw(GUILayoutUtility.GetRect(side, side, GUILayout.ExpandWidth(true), GUILayout.Height(side)), previewReason);
        GUILayout.Label(Localization.Ui("character_preview_rotate"));
        if (item.Length > 0)
        {
            GUILayout.Label(Localization.Item(item) + " · " + item);
            GUILayout.BeginHorizontal();
            quantityText = GUILayout.TextField(quantityText, 5, GUILayout.Width(60f));
            if (GUILayout.Button(Localization.Ui("item_browser_grant")) && !Give(false, out string error)) status = error;
            if (GUILayout.Button(Localization.Ui("item_browser_spawn")) && !Give(true, out error)) status = error;
            GUILayout.EndHorizontal();
        }
        GUILayout.EndVertical();

        GUILayout.BeginVertical();
        editorScroll = GUILayout.BeginScrollView(editorScroll);
        if (draft != null) DrawEditor();
        GUILayout.EndScrollView();
        // Save needs a confirmed hash, a draft and no document request in flight.
        GUI.enabled = enabled && !pending && hash != null && draft != null;
        if (GUILayout.Button(Localization.Ui("designer_save")) && !Save(out string saveError)) status = saveError;
        GUI.enabled = enabled && !pending;
        if (GUILayout.Button(Localization.Ui("designer_reload"))) Request(null);
        GUI.enabled = enabled;
        if (GUILayout.Button(Localization.Ui("close"))) Close();
        GUILayout.EndVertical();

        GUILayout.EndHorizontal();
        // A leading "* " marks unsaved edits.
        GUILayout.Label((dirty ? "* " : "") + Localization.Ui(status), new GUIStyle(GUI.skin.label) { wordWrap = true });
        GUILayout.EndArea();
        ClientWindowLayout.DrawGrip(rect);
    }

    private void DrawEditor()
    {
        GUILayout.Label(Localization.Ui("equipment_fitting_scale") + ": " + draft.Scale.ToString("0.##", CultureInfo.InvariantCulture));
        // The slider range 0.05..10 matches the range the "scale" probe accepts.
        float scale = GUILayout.HorizontalSlider(draft.Scale, .05f, 10f);
        // A move under 1e-4 is ignored, so redrawing the slider alone does not mark the draft
        // dirty.
        if (Mathf.Abs(scale - draft.Scale) > 1e-4f) { draft.Scale = scale; Changed(); }
        // Without a tintable material there is nothing a colour could show on.
        if (targets.Count == 0) { GUILayout.Label(Localization.Ui("equipment_fitting_tint_unavailable")); return; }
        GUILayout.Label(Localization.Ui("equipment_fitting_material_target"));
        GUILayout.BeginHorizontal();
        // Target 0 is the whole item, 1..Count one material each; stepping back wraps to Count.
        if (GUILayout.Button("<", GUILayout.Width(28f))) target = (target + targets.Count) % (targets.Count + 1);
        GUILayout.Label(target == 0 ? Localization.Ui("equipment_fitting_all_materials") : targets[target - 1].label, new GUIStyle(GUI.skin.label) { wordWrap = true });
        // With 3 materials, ">" from 3 gives (3 + 1) % 4 = 0, which is the whole item again.
        if (GUILayout.Button(">", GUILayout.Width(28f))) target = (target + 1) % (targets.Count + 1);
        GUILayout.EndHorizontal();
        float[] color = TargetColor();
        // Turning the tint on starts from opaque white (1, 1, 1, 1), and turning it off removes
        // the colour.
        if (GUILayout.Toggle(color != null, Localization.Ui("equipment_fitting_tint")) != (color != null))
            SetTargetColor(color == null ? new[] { 1f, 1f, 1f, 1f } : null);
        // The colour is read again because the toggle may have just added or removed it.
        color = TargetColor();
        if (color == null) return;
        // The sliders change the colour array in place; it is the draft's own.
        for (int channel = 0; channel < 4; channel++)
        {
            GUILayout.Label("RGBA"[channel] + ": " + color[channel].ToString("0.##", CultureInfo.InvariantCulture));
            float value = GUILayout.HorizontalSlider(color[channel], 0f, 1f);
            if (value != color[channel]) { color[channel] = value; Changed(); }
        }
    }

    /// <summary>
    /// Runs the panel from text commands. Open, close, confirmed and preset work without the
    /// window, while the others need it open and idle. Editing commands also need a draft. On
    /// failure the reason names the cause.
    /// </summary>
    public static bool RunProbe(string[] arguments, out string reason)
    {
        reason = "";
        ItemBrowserPanel panel = instance;
        if (panel == null || arguments == null) { reason = "item_browser_unavailable"; return false; }
        string command = arguments.Length > 0 ? arguments[0] : "";
        if (arguments.Length == 1 && command == "open") { Open(); if (!IsOpen) reason = "item_browser_not_open"; return IsOpen; }
        if (arguments.Length == 1 && command == "close") { ClosePanel(); return true; }
        if (arguments.Length == 1 && command == "confirmed")
        {
            // Confirmed means there is a known hash, nothing is pending, and the last save came
            // back unchanged.
            if (panel.hash != null && !panel.pending && panel.SubmittedConfirmed()) return true;
            reason = DiagnosticSnapshot; return false;
        }
        if (arguments.Length == 2 && command == "preset")
        {
            if (ItemVisualRuntime.TryGet(arguments[1], out _)) return true;
            reason = "item_visual_confirmed_preset_missing"; return false;
        }
        // The commands below work on the open panel with no request in flight.
        if (!IsOpen) { reason = "item_browser_not_open"; return false; }
        if (HasPendingRequest) { reason = "item_browser_request_pending"; return false; }
        if (arguments.Length == 1 && command == "catalog")
        {
            if (panel.catalog.Count > 0) return true;
            reason = "item_browser_catalog_empty:" + panel.status; return false;
        }
        // The item must be in the loaded catalogue, and success also requires that a preview model
        // was built.
        if (arguments.Length == 2 && command == "item" && panel.catalog.Any(entry => entry.ItemKey == arguments[1]))
        {
            panel.Select(arguments[1]);
            if (panel.preview.Model != null) return true;
            reason = panel.previewReason; return false;
        }
        if (arguments.Length == 1 && command == "reload") { panel.Request(null); return panel.pending; }
        if (arguments.Length == 1 && command == "save") return panel.Save(out reason);
        // The argument becomes the quantity text, which Give then validates.
        if (arguments.Length == 2 && (command == "grant" || command == "spawn")) { panel.quantityText = arguments[1]; return panel.Give(command == "spawn", out reason); }
        if (arguments.Length == 3 && command == "rotate" && float.TryParse(arguments[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float yaw)
            && float.TryParse(arguments[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float pitch))
        { panel.preview.Rotate(yaw, pitch); return true; }
        if (panel.draft != null)
        {
            if (arguments.Length == 2 && command == "scale" && float.TryParse(arguments[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float scale)
                && scale >= .05f && scale <= 10f)
            { panel.draft.Scale = scale; panel.Changed(); return true; }
            // The index covers 0..Count, where 0 is the whole item.
            if (arguments.Length == 2 && command == "material" && int.TryParse(arguments[1], out int material) && material >= 0 && material <= panel.targets.Count)
            { panel.target = material; return true; }
            if (arguments.Length == 2 && command == "tint" && arguments[1] == "none") { panel.SetTargetColor(null); return true; }
            if (arguments.Length == 5 && command == "tint")
            {
                var color = new float[4];
                for (int channel = 0; channel < 4; channel++)
                    if (!float.TryParse(arguments[channel + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out color[channel]) || !(color[channel] >= 0f && color[channel] <= 1f))
                    { reason = "item_visual_invalid_tint"; return false; }
                panel.SetTargetColor(color);
                return true;
            }
        }
        // An unmatched or invalid command reports the arguments together with the state dump.
        reason = "item_browser_probe_failed: " + string.Join(" ", arguments) + "; " + DiagnosticSnapshot;
        return false;
    }
}
