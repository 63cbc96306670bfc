/*
 * Runs a singleton Unity panel that shows the local character's two hands, backpack and, when one
 * is open, a chest. It turns clicks, drags and probe commands into equipment requests and applies
 * the server's responses. Receive decodes each payload and puts it on a concurrent queue tagged
 * with the session generation, and Update drains that queue each frame. Only one request is in
 * flight at a time: Send records its id in pending, and a matching reply or a 20-second timeout
 * clears it. Matching "changed" pushes also refresh the view. OnGUI draws the window, and
 * ResetSession bumps the generation so that queued or late responses from an earlier session are
 * ignored.
 */
using forever.Networking.Equipment;
using forever.Networking.NetworkPacket;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

public sealed class EquipmentPanel : MonoBehaviour
{
    /// <summary>
    /// Set by Awake. OnDestroy clears it only while it still points at the same component, so a
    /// newer panel is never unregistered by an older one. The static accessors below return false,
    /// -1 or "none" while it is null.
    /// </summary>
    private static EquipmentPanel instance;
    /// <summary>
    /// Each entry carries the generation that was current when Receive queued it. Receive caps the
    /// queue at 64 entries, and Update discards entries whose generation is not this panel's
    /// sessionGeneration.
    /// </summary>
    private static readonly ConcurrentQueue<(int Generation, EquipmentResponse Response)> received = new();
    private static int generation;
    /// <summary>
    /// Copied from generation only in Awake. After ResetSession increments the shared counter, this
    /// instance's Update returns at once for the rest of its life, so only a newly awakened panel
    /// processes responses again.
    /// </summary>
    private int sessionGeneration;
    private bool open;
    private bool loaded;
    /// <summary>
    /// chest is the open chest's id, or Guid.Empty when only the character view is shown. pending
    /// is the Id of the single request awaiting a reply, or Guid.Empty when nothing is in flight.
    /// </summary>
    private Guid chest, pending;
    private Guid characterId;
    /// <summary>
    /// Filled by CaptureContext, read by OpenContextChest and cleared by ResetSession, so a chest
    /// focused earlier can be opened after the focus has moved away.
    /// </summary>
    private static Guid contextChest;
    /// <summary>
    /// Unscaled time of the last Send, used by Update's 20-second timeout so that pausing
    /// Time.timeScale does not stall it.
    /// </summary>
    private float sentAt;
    private string status = "";
    private Vector2 backpackScroll, chestScroll;
    /// <summary>
    /// Keyed by container role ("backpack", "chest"). It is rebuilt from each successful response,
    /// so its entries always come from the latest server reply.
    /// </summary>
    private readonly Dictionary<string, EquipmentContainer> containers = new();
    private List<EquipmentHand> hands = new();
    /// <summary>
    /// Drag state: the pressed entry and its source role are set on mouse down over a row. dragging
    /// only turns true once the pointer has moved more than 4 pixels.
    /// </summary>
    private EquipmentEntry dragged;
    private string dragSource;
    private int dragControl;
    private Vector2 dragStart;
    private bool dragging;
    /// <summary>
    /// Cursor lock and visibility captured when the panel first opens, and handed back by Close.
    /// </summary>
    private CursorLockMode previousLock;
    private bool previousVisible;
    /// <summary>
    /// Ground object created by the last successful drop, or the one a probe pickup asked for. Drop
    /// probes reset it to Guid.Empty.
    /// </summary>
    private Guid lastGroundId;
    /// <summary>
    /// The drop-ahead ray starts DropAhead units in front of the character and 2 units above it,
    /// then searches DropSearch units downward.
    /// </summary>
    private const float DropAhead = 1.5f;
    private const float DropSearch = 4f;
    private string lastDropOutcome = "";
    private string assetInfoItem = "";
    /// <summary>
    /// Counters read only by the probe commands: snapshotRequests counts RequestSnapshot calls,
    /// receivedPushes counts applied "changed" pushes, and idleRequestBaseline stores the count at
    /// idle_start.
    /// </summary>
    private int snapshotRequests;
    private int receivedPushes;
    private int idleRequestBaseline;
    /// <summary>
    /// Screen-space rectangles of painted rows, keyed "role:itemKey". They are cleared at each
    /// repaint and refilled as rows are drawn, so verify_row only sees rows painted in the latest
    /// frame.
    /// </summary>
    private readonly Dictionary<string, Rect> rowRects = new();
    /// <summary>
    /// Label for how the last press or drag ended, such as "pressed", "panel_target",
    /// "unseen_release" or "world:drop_sent".
    /// </summary>
    private string lastRelease = "none";
    public static bool IsOpen => instance != null && instance.open;
    public static bool HasPendingRequest => instance != null && instance.pending != Guid.Empty;
    public static bool HasEquippedItem(string itemKey) => instance != null
        && instance.hands.Exists(h => h.ItemKey == itemKey);
    /// <summary>
    /// Unlike BackpackQuantity, this does not check loaded, so it answers from whatever backpack
    /// container is held.
    /// </summary>
    public static bool HasBackpackItem(string itemKey) => instance != null
        && instance.containers.TryGetValue("backpack", out var backpack)
        && backpack.Entries.Exists(e => e.ItemKey == itemKey && e.Quantity > 0);
    /// <summary>
    /// Returns -1 when the answer is unknown: no panel, no loaded snapshot, or no backpack.
    /// Otherwise it sums every entry with the key, because one item can fill several entries. For
    /// example, entries Stone×3 and Stone×5 give 8.
    /// </summary>
    public static int BackpackQuantity(string itemKey)
    {
        if (instance == null || !instance.loaded || !instance.containers.TryGetValue("backpack", out var backpack)) return -1;
        int quantity = 0;
        foreach (var item in backpack.Entries) if (item.ItemKey == itemKey) quantity += item.Quantity;
        return quantity;
    }
    /// <summary>
    /// Comma-joined "key=quantity" pairs in entry order, such as "Stone=3,Stone=5", or "none" when
    /// there is no panel or backpack.
    /// </summary>
    public static string BackpackSummary => instance != null
        && instance.containers.TryGetValue("backpack", out var backpack)
        ? string.Join(",", System.Linq.Enumerable.Select(backpack.Entries, e => e.ItemKey + "=" + e.Quantity)) : "none";
    /// <summary>
    /// Refuses while the panel is open or a request is pending. A true result only means a snapshot
    /// was attempted, because Send still stops without a network client and then only sets status.
    /// </summary>
    public static bool RequestRefresh()
    {
        if (instance == null || instance.open || instance.pending != Guid.Empty) return false;
        instance.RequestSnapshot();
        return true;
    }
    /// <summary>
    /// One semicolon-separated line of the panel's state, appended to probe error messages.
    /// </summary>
    public static string DiagnosticSnapshot => instance == null ? "missing"
        : $"open={instance.open};loaded={instance.loaded};character={instance.characterId};pending={instance.pending};"
          + $"chest={instance.chest};hands={instance.hands.Count};snapshots={instance.snapshotRequests};"
          + $"pushes={instance.receivedPushes};lastGround={instance.lastGroundId};lastDrop={instance.lastDropOutcome};"
          + $"drag={instance.dragged?.ItemKey ?? "none"}/{instance.dragging};release={instance.lastRelease};"
          + $"rows={instance.RowSummary()};surface={Screen.width}x{Screen.height};status={instance.status};"
          + AssetPreviewResolver.ItemPaintSummary("equipment");
    private string RowSummary()
    {
        var rows = new List<string>();
        foreach (var row in rowRects)
            rows.Add($"{row.Key}@{row.Value.x:0},{row.Value.y:0},{row.Value.width:0}x{row.Value.height:0}");
        return string.Join("|", rows);
    }
    /// <summary>
    /// Warns and refuses while another request is pending. The ground object's id travels in
    /// ChestId, and the item goes into the backpack. It returns true once Send is reached, even if
    /// Send stops for lack of a network client.
    /// </summary>
    public static bool RequestPickup(Guid groundId)
    {
        if (instance == null || groundId == Guid.Empty) return false;
        if (instance.pending != Guid.Empty)
        {
            SimpleChatHandler.AddWarning(Localization.Ui("equipment_pending"));
            return false;
        }
        instance.Send(new EquipmentRequest { Action = "pickup", ChestId = groundId,
            TargetContainer = "backpack" });
        return true;
    }

    /// <summary>
    /// Unlike RequestPickup, it remembers the ground id, so verify_picked can later check that the
    /// object is gone.
    /// </summary>
    internal static bool RequestProbePickup(Guid groundId)
    {
        if (!RequestPickup(groundId)) return false;
        instance.lastGroundId = groundId;
        return true;
    }

    /// <summary>
    /// Text command dispatcher for scripted checks. "open", "close", "verify_icon" and "chest
    /// &lt;guid&gt;" work at any time. Every later command first needs a loaded snapshot and no
    /// pending request, so those commands act only on authoritative state. An unmatched command
    /// returns false with "Invalid equipment probe command."
    /// </summary>
    public static bool RunProbe(string[] args, out string error)
    {
        error = "";
        var self = instance;
        if (self == null) { error = "Equipment panel missing."; return false; }
        if (args.Length == 1 && args[0] == "open") { OpenCharacter(); return true; }
        if (args.Length == 1 && args[0] == "close") { ClosePanel(); return true; }
        if (args.Length == 3 && args[0] == "verify_icon")
        {
            if (!self.open || ItemBrowserPanel.IsOpen)
            {
                error = "Inventory is not visible.";
                return false;
            }
            return AssetPreviewResolver.VerifyItemPaint("equipment", args[1], args[2], out error);
        }
        if (args.Length == 2 && args[0] == "chest" && Guid.TryParse(args[1], out var id)) { self.Open(id); return true; }
        // Placed after the commands that open or close views, because those commands themselves
        // start the request whose reply makes the panel ready.
        if (self.pending != Guid.Empty || !self.loaded)
        {
            error = "Authoritative equipment snapshot not ready: " + DiagnosticSnapshot;
            return false;
        }
        if (args.Length == 1 && args[0] == "idle_start")
        {
            // idle_start records the snapshot request count. idle_verify then fails if even one
            // more snapshot request was made in between.
            self.idleRequestBaseline = self.snapshotRequests;
            return true;
        }
        if (args.Length == 1 && args[0] == "idle_verify")
        {
            if (self.idleRequestBaseline == self.snapshotRequests) return true;
            error = "Unexpected idle inventory snapshot requests: " + DiagnosticSnapshot;
            return false;
        }
        if (args.Length == 1 && args[0] == "verify_push")
        {
            if (self.receivedPushes > 0) return true;
            error = "No confirmed inventory push received.";
            return false;
        }
        if (args.Length == 3 && args[0] == "verify" && EquipmentKeys.IsSlot(args[1]))
        {
            // "empty" expects no hand in the slot. Any other value must equal the held item key,
            // and the renderer must report that item as drawn for this character.
            var hand = self.hands.Find(h => h.Slot == args[1]);
            bool ok = args[2] == "empty" ? hand == null : hand != null && hand.ItemKey == args[2]
                && CharacterEquipmentRenderer.HasRenderedHand(self.characterId, hand.Slot, hand.ItemId);
            if (!ok) error = "Hand/item/visual mismatch: " + DiagnosticSnapshot;
            return ok;
        }
        // Sums all entries with the key in the named container. For example, "quantity backpack
        // Stone 8" passes for Stone×3 plus Stone×5.
        if (args.Length == 4 && args[0] == "quantity" && int.TryParse(args[3], out var expected))
        {
            int actual = 0;
            if (!self.containers.TryGetValue(args[1], out var container)) { error = "Container not loaded."; return false; }
            foreach (var item in container.Entries) if (item.ItemKey == args[2]) actual += item.Quantity;
            if (actual == expected) return true;
            error = $"Expected {expected} {args[2]} in {args[1]}, actual {actual}.";
            return false;
        }
        if (args.Length == 2 && args[0] == "unequip" && EquipmentKeys.IsSlot(args[1]))
        {
            self.Send(new EquipmentRequest { Action = "unequip", TargetContainer = "backpack", Slot = args[1] });
            return true;
        }
        if (args.Length == 3 && args[0] == "equip" && EquipmentKeys.IsSlot(args[1])
            && self.containers.TryGetValue("backpack", out var source))
        {
            // Takes the first backpack entry with the key and a positive quantity, and equips
            // exactly one.
            var item = source.Entries.Find(e => e.ItemKey == args[2] && e.Quantity > 0);
            if (item == null) { error = "No owned " + args[2] + " in authoritative backpack."; return false; }
            self.Send(new EquipmentRequest { Action = "equip", SourceContainer = "backpack",
                EntryNo = item.EntryNo, Quantity = 1, Slot = args[1] });
            return true;
        }
        // Needs an open chest, and a single entry holding at least the amount, because quantities
        // are not summed here. Items move from backpack to chest, or from chest to backpack.
        if (args.Length == 4 && args[0] == "transfer" && EquipmentKeys.IsStorage(args[1])
            && int.TryParse(args[3], out var amount) && amount > 0 && self.chest != Guid.Empty
            && self.containers.TryGetValue(args[1], out var sourceContainer))
        {
            var item = sourceContainer.Entries.Find(e => e.ItemKey == args[2] && e.Quantity >= amount);
            if (item == null) { error = "Transfer source item/quantity missing."; return false; }
            self.Transfer(item, args[1], args[1] == "backpack" ? "chest" : "backpack", amount);
            return true;
        }
        if (args.Length == 3 && args[0] == "drop" && int.TryParse(args[2], out var dropAmount) && dropAmount > 0
            && self.containers.TryGetValue("backpack", out var dropContainer))
        {
            var item = dropContainer.Entries.Find(e => e.ItemKey == args[1] && e.Quantity >= dropAmount);
            if (item == null) { error = "No " + dropAmount + " " + args[1] + " in authoritative backpack."; return false; }
            if (!TryDropTargetAhead(out var world)) { error = "No ground in front of the character."; return false; }
            // Clearing both values first means verify_drop sees only this drop's outcome, which
            // Update fills in when the reply arrives.
            self.lastGroundId = Guid.Empty;
            self.lastDropOutcome = "";
            self.Drop(item, dropAmount, world);
            return true;
        }
        if (args.Length == 2 && args[0] == "verify_drop")
        {
            // "ok" also requires the spawned ground object to be present. Any other argument is
            // compared with the failure reason string that Update stored.
            bool present = self.lastGroundId != Guid.Empty
                && UnityQueuedObjectSpawner.Objects != null
                && UnityQueuedObjectSpawner.Objects.ContainsKey(self.lastGroundId);
            bool ok = args[1] == "ok" ? (self.lastDropOutcome == "ok" && present)
                : self.lastDropOutcome == args[1];
            if (!ok) error = "Drop outcome/visibility mismatch: " + DiagnosticSnapshot;
            return ok;
        }
        if (args.Length == 3 && args[0] == "verify_row" && EquipmentKeys.IsStorage(args[1]))
        {
            // Passes only if the row was painted with a positive width during the latest repaint
            // while the panel was open.
            if (self.open && self.rowRects.TryGetValue(args[1] + ":" + args[2], out var row) && row.width > 0f) return true;
            error = "Item row not painted: " + DiagnosticSnapshot;
            return false;
        }
        if (args.Length == 1 && args[0] == "reset_drag_release")
        {
            self.lastRelease = "none";
            return true;
        }
        if (args.Length == 2 && args[0] == "verify_drag_release")
        {
            if (self.lastRelease == args[1]) return true;
            error = "Drag release mismatch, expected " + args[1] + ": " + DiagnosticSnapshot;
            return false;
        }
        if (args.Length == 1 && args[0] == "pickup_last")
        {
            if (self.lastGroundId == Guid.Empty) { error = "No confirmed ground item from the last drop."; return false; }
            return RequestPickup(self.lastGroundId);
        }
        if (args.Length == 1 && args[0] == "verify_picked")
        {
            // Passes when a ground id is known and the spawned-object table is missing or no
            // longer holds it.
            bool gone = self.lastGroundId != Guid.Empty
                && (UnityQueuedObjectSpawner.Objects == null || !UnityQueuedObjectSpawner.Objects.ContainsKey(self.lastGroundId));
            if (!gone) error = "Ground item still present: " + DiagnosticSnapshot;
            return gone;
        }
        error = "Invalid equipment probe command.";
        return false;
    }

    /// <summary>
    /// Registers this panel and pins it to the current generation, so later ResetSession calls
    /// retire it.
    /// </summary>
    private void Awake() { instance = this; sessionGeneration = Volatile.Read(ref generation); }
    /// <summary>
    /// Loads hands and backpack at startup, so HasEquippedItem and BackpackQuantity can answer
    /// before the panel is ever opened.
    /// </summary>
    private void Start() { RequestSnapshot(); }
    private void OnDestroy() { Close(); if (instance == this) instance = null; }

    /// <summary>
    /// A FormatException from decoding is logged and the payload is dropped. ItemBrowserPanel gets
    /// the first look and can claim a response. When 64 entries are already queued, new responses
    /// are logged and discarded.
    /// </summary>
    public static void Receive(byte[] payload)
    {
        try
        {
            var response = EquipmentResponse.Decode(payload);
            if (ItemBrowserPanel.ReceiveEquipment(response)) return;
            if (received.Count >= 64) { Debug.LogError("[EquipmentPanel] Equipment response queue is full."); return; }
            received.Enqueue((Volatile.Read(ref generation), response));
        }
        catch (FormatException error) { Debug.LogError("[EquipmentPanel] Rejected invalid equipment response: " + error.Message); }
    }

    /// <summary>
    /// The generation is incremented before the queue is drained, so anything queued afterwards
    /// carries the new value. The current panel's Update also stops, because its sessionGeneration
    /// no longer matches. ClosePanel sends a "close" request if a chest was open.
    /// </summary>
    public static void ResetSession()
    {
        Interlocked.Increment(ref generation);
        ClosePanel();
        contextChest = Guid.Empty;
        while (received.TryDequeue(out _)) { }
        CharacterEquipmentRenderer.ResetSession();
    }

    public static void Toggle()
    {
        if (instance == null) return;
        if (instance.open) ClosePanel();
        else OpenCharacter();
    }
    public static void OpenCharacter() { if (instance != null) instance.Open(Guid.Empty); }
    public static void OpenChest(Guid id) { if (instance != null && id != Guid.Empty) instance.Open(id); }
    public static void ClosePanel() { if (instance != null) instance.Close(); }

    /// <summary>
    /// Remembers the storage entity focused right now, or Guid.Empty if none is focused.
    /// </summary>
    public static void CaptureContext() => contextChest = FocusedChest();
    public static void OpenContextChest()
    {
        if (contextChest == Guid.Empty) { SimpleChatHandler.AddWarning(Localization.Ui("storage_no_target")); return; }
        if (instance != null) instance.Open(contextChest);
    }
    public static bool TryOpenFocusedChest()
    {
        var chest = FocusedChest();
        if (chest == Guid.Empty) return false;
        if (instance != null) instance.Open(chest);
        return true;
    }
    /// <summary>
    /// Returns Guid.Empty unless the focus is an entity that is not null and is flagged as storage.
    /// </summary>
    private static Guid FocusedChest()
    {
        if (!TargetingOverlay.TryGetFocus(out var focus)
            || focus.Kind != TargetingOverlay.FocusKind.Entity
            || focus.Entity == null || !focus.Entity.IsStorage) return Guid.Empty;
        return focus.Entity.Id;
    }

    /// <summary>
    /// Refuses with a warning while a request is pending. The cursor state is saved only when the
    /// panel was closed, so switching from the character view to a chest keeps the cursor state
    /// from before the panel opened. Containers are cleared and loaded is reset, so nothing stale
    /// is drawn before the new reply arrives.
    /// </summary>
    private void Open(Guid id)
    {
        if (pending != Guid.Empty)
        {
            SimpleChatHandler.AddWarning(Localization.Ui("equipment_pending"));
            return;
        }
        ClientInputFocus.PrepareModalSwitch(true);
        if (!open)
        {
            previousLock = Cursor.lockState;
            previousVisible = Cursor.visible;
            PlayOpenGesture();
        }
        open = true;
        UnityUI.ShowInventory = true;
        chest = id;
        loaded = false;
        containers.Clear();
        status = "";
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        // chest has just been set, so this sends "open" for a chest id, or "snapshot" for the
        // character view.
        RequestSnapshot();
        ClientInputFocus.ConsumeGameplayFrame();
    }

    private static void PlayOpenGesture()
    {
        // Plays the inventory animation on the controlled character, if one exists and has a
        // CharacterAnimationDriver in its children.
        var controlled = ClickToBuild.Active != null ? ClickToBuild.Active.Character : null;
        var driver = controlled != null ? controlled.GetComponentInChildren<CharacterAnimationDriver>() : null;
        if (driver != null) driver.PlayInventory();
    }
    /// <summary>
    /// Does nothing when the panel is already closed. The chest "close" request goes straight to
    /// the network client rather than through Send, so it skips the pending check and never sets
    /// pending. Its reply therefore never matches pending and is ignored unless it is a push. Only
    /// the chest container is removed, so backpack queries keep working after the panel closes.
    /// </summary>
    private void Close()
    {
        if (!open) return;
        open = false;
        UnityUI.ShowInventory = false;
        CancelDrag();
        ClientWindowLayout.Release("equipment");
        ClientInputFocus.RestoreCursor(previousLock, previousVisible);
        ClientInputFocus.ConsumeGameplayFrame();
        if (chest != Guid.Empty && GameClient.NetworkClient != null)
            GameClient.NetworkClient.Send(new NetworkPacket
            {
                PacketType = 62,
                PacketData = new EquipmentRequest { Id = Guid.NewGuid(), Action = "close" }.Encode()
            });
        chest = Guid.Empty;
        containers.Remove("chest");
    }

    private void RequestSnapshot()
    {
        ItemAssetMetadataClient.RequestIfNeeded();
        // Counted before Send, so a request that Send refuses for being busy or offline still
        // counts as a snapshot request.
        snapshotRequests++;
        Send(new EquipmentRequest { Action = chest == Guid.Empty ? "snapshot" : "open", ChestId = chest });
    }

    /// <summary>
    /// Enforces the single in-flight request. While one is pending, the new request is dropped and
    /// only status changes. Without a network client, pending stays empty, so the UI does not wait
    /// for a reply.
    /// </summary>
    private void Send(EquipmentRequest request)
    {
        if (pending != Guid.Empty) { status = Localization.Ui("equipment_pending"); return; }
        request.Id = Guid.NewGuid();
        if (GameClient.NetworkClient == null)
        {
            status = Localization.Ui("inventory_unavailable");
            return;
        }
        GameClient.NetworkClient.Send(new NetworkPacket { PacketType = 62, PacketData = request.Encode() });
        pending = request.Id;
        sentAt = Time.unscaledTime;
        status = Localization.Ui("equipment_pending");
    }

    private void Update()
    {
        // A panel from an older session drains nothing, so responses stay queued for a newer
        // panel.
        if (sessionGeneration != Volatile.Read(ref generation)) return;
        while (received.TryDequeue(out var item))
        {
            if (item.Generation != sessionGeneration) continue;
            var response = item.Response;
            // Every successful response updates the character renderer, even one that matches no
            // pending request, so other characters' hands stay current.
            if (response.Success)
                CharacterEquipmentRenderer.Apply(response.CharacterId, response.Hands);
            // Appearance responses only feed the renderer and never change the panel.
            if (response.Action == "appearance") continue;
            // A push is a "changed" event for this character and the chest now shown, where
            // Guid.Empty matches when no chest is open. Pushes are skipped while a request is
            // pending, so that request's own reply decides the state. Other responses are used
            // only if their Id equals pending.
            bool push = response.Action == "changed" && response.CharacterId == characterId
                && response.ChestId == chest;
            if (push && pending != Guid.Empty) continue;
            if (!push && response.Id != pending) continue;
            // Leaves pending set, so the panel keeps waiting, and the 20-second timeout still
            // applies.
            if (response.Reason == "confirmation_pending")
            {
                status = Localization.Ui("equipment_pending");
                continue;
            }
            if (!push) pending = Guid.Empty;
            // The reason is stored as the drop outcome whether or not the drop succeeded. The
            // ground id is stored only on success.
            if (response.Action == "drop")
            {
                lastDropOutcome = response.Reason;
                if (response.Success) lastGroundId = response.GroundId;
            }
            if (!response.Success)
            {
                // A failed push with "out_of_range" closes the chest locally without sending
                // "close", and any drag is cancelled because its entry may belong to the chest.
                if (push && response.Reason == "out_of_range")
                {
                    chest = Guid.Empty;
                    containers.Remove("chest");
                    CancelDrag();
                }
                // The message key is built from the reason. For example, "out_of_range" looks up
                // "equipment_out_of_range".
                status = Localization.Ui("equipment_error") + ": " + Localization.Ui("equipment_" + response.Reason);
                SimpleChatHandler.AddWarning(status);
            }
            else
            {
                if (push) receivedPushes++;
                // Drop and pickup replies can arrive without a chest container. The previous chest
                // container is kept for them, so the chest column does not empty while the chest
                // is still open.
                containers.TryGetValue("chest", out var retainedChest);
                bool preserveChest = (response.Action == "drop" || response.Action == "pickup")
                    && chest != Guid.Empty && retainedChest != null;
                // The drag is cancelled because the dragged entry belongs to the containers being
                // replaced.
                containers.Clear();
                CancelDrag();
                foreach (var container in response.Containers) containers.Add(container.Role, container);
                if (preserveChest && !containers.ContainsKey("chest"))
                    containers.Add("chest", retainedChest);
                // The hand list is replaced as a whole, so a slot missing from the reply shows as
                // empty.
                hands = response.Hands;
                characterId = response.CharacterId;
                loaded = true;
                status = "";
            }
        }
        // After 20 unscaled seconds the wait is abandoned so the controls unlock. A reply that
        // arrives later has an Id that no longer matches pending and is dropped.
        if (pending != Guid.Empty && Time.unscaledTime - sentAt > 20f)
        {
            pending = Guid.Empty;
            status = Localization.Ui("equipment_unconfirmed");
            SimpleChatHandler.AddWarning(status);
        }
        // The else-if keeps one frame from both toggling and closing. Escape is ignored while
        // another keyboard modal holds input.
        if (ClientInputFocus.CanSwitchMenus && !WorldMap.IsOpen && !GlobeView.IsOpen && Input.GetKeyDown(KeyBindings.Get("inventory"))) Toggle();
        else if (open && !ClientInputFocus.HasKeyboardModal && Input.GetKeyDown(KeyCode.Escape)) Close();
        if (!open) return;
        // A drag cannot survive loss of application focus, because the release may never reach
        // this window.
        if (!Application.isFocused) CancelDrag();
        // The left button is neither held nor released this frame, so its release was missed. The
        // drag is ended and the release is marked as unseen.
        if (dragged != null && !Input.GetMouseButton(0) && !Input.GetMouseButtonUp(0))
        {
            lastRelease = "unseen_release";
            CancelDrag();
        }
    }

    private void OnGUI()
    {
        // Called before the early returns, so it happens on every OnGUI pass even while the panel
        // is hidden.
        AssetPreviewResolver.BeginItemPaint("equipment");
        if (!open || UnitySceneManager.GameState != ForeverGameState.Play) return;
        if (ItemBrowserPanel.IsOpen) return;
        // Cleared only on repaint, because rows are recorded only during repaint events.
        if (Event.current.type == EventType.Repaint) rowRects.Clear();
        long pointerStart = ClientPointerEventGate.Begin();
        var window = ClientWindowLayout.Apply("equipment", new Rect(20, 100, 760, 460), new Vector2(460, 320));
        UiTheme.DrawPanel(window, UiTheme.PanelBackground, true);
        GUI.Label(new Rect(window.x + 8, window.y + 1, window.width - 44, 22), Localization.Ui(chest == Guid.Empty ? "equipment" : "storage_and_equipment"));
        if (GUI.Button(new Rect(window.xMax - 28, window.y + 1, 26, 21), "X")) { Close(); return; }
        GUILayout.BeginArea(new Rect(window.x + 8, window.y + 28, window.width - 16, window.height - 56));
        // ready gates every action control: no action is offered until a snapshot is loaded and
        // nothing is in flight.
        bool ready = loaded && pending == Guid.Empty;
        GUI.enabled = pending == Guid.Empty;
        GUILayout.BeginHorizontal();
        if (GUILayout.Button(Localization.Ui("designer_reload"), GUILayout.Width(120))) RequestSnapshot();
        GUI.enabled = true;
        GUI.enabled = dragged == null;
        if (GUILayout.Button(Localization.Ui("craft_inventory_open"), GUILayout.Width(110))) CraftingPanel.OpenInventory();
        GUI.enabled = true;
        if (ItemBrowserPanel.CanOpen && !ItemBrowserPanel.IsOpen)
        {
            GUI.enabled = dragged == null;
            if (GUILayout.Button(Localization.Ui("item_browser_title"), GUILayout.Width(140)))
                ItemBrowserPanel.Open();
            GUI.enabled = true;
        }
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        GUILayout.BeginHorizontal();
        DrawHand("main_hand", ready);
        DrawHand("off_hand", ready);
        GUILayout.EndHorizontal();
        GUILayout.BeginHorizontal();
        DrawContainer("backpack", ref backpackScroll, ready);
        if (chest != Guid.Empty) DrawContainer("chest", ref chestScroll, ready);
        GUILayout.EndHorizontal();
        // Shows "loading" only before the first load and when no status message has been set.
        GUILayout.Label(!loaded && string.IsNullOrEmpty(status) ? Localization.Ui("loading") : status);
        GUILayout.EndArea();
        ClientWindowLayout.DrawGrip(window);
        // Runs after every drop target has been drawn. A release that a target already took has
        // been used, so it no longer reaches the MouseUp check below.
        if (dragged != null)
        {
            if (Event.current.type == EventType.MouseDrag)
            {
                // 16 is 4 squared, so the drag starts after 4 pixels of movement from the press
                // point. Once set, dragging stays true until CancelDrag.
                dragging |= (GUIUtility.GUIToScreenPoint(Event.current.mousePosition) - dragStart).sqrMagnitude > 16f;
                Event.current.Use();
                ClientPointerEventGate.Drag(pointerStart);
            }
            if (dragging) AssetPreviewResolver.DrawItem(new Rect(
                Event.current.mousePosition + new Vector2(12, 10), new Vector2(220, 42)), dragged.ItemKey,
                Localization.Item(dragged.ItemKey) + " × " + dragged.Quantity);
            if (Event.current.type == EventType.MouseUp && Event.current.button == 0
                && ReleaseOutsideTargets(Event.current.mousePosition, Event.current.shift)) Event.current.Use();
        }
    }

    /// <summary>
    /// The box becomes a drop target only when the slot is empty and the panel is ready. Only
    /// backpack entries are accepted, and one unit is equipped.
    /// </summary>
    private void DrawHand(string slot, bool ready)
    {
        var hand = hands.Find(h => h.Slot == slot);
        GUILayout.BeginVertical(GUI.skin.box, GUILayout.MinWidth(140));
        GUILayout.Label(Localization.Ui(slot));
        if (hand == null) GUILayout.Label(Localization.Ui("equipment_empty_slot"));
        else AssetPreviewResolver.DrawItem(GUILayoutUtility.GetRect(GUIContent.none, GUI.skin.label,
            GUILayout.Height(42), GUILayout.ExpandWidth(true)), hand.ItemKey, Localization.Item(hand.ItemKey));
        // Pressing info for the item already shown hides its details, and pressing it for another
        // item switches to that item.
        if (hand != null && GUILayout.Button(Localization.Ui("designer_model_info")))
            assetInfoItem = assetInfoItem == hand.ItemKey ? "" : hand.ItemKey;
        if (hand != null && assetInfoItem == hand.ItemKey)
            GUILayout.TextArea(AssetPreviewResolver.ItemDetails(hand.ItemKey), GUILayout.Height(100));
        GUI.enabled = ready && hand != null;
        if (GUILayout.Button(Localization.Ui("unequip"))) Send(new EquipmentRequest
            { Action = "unequip", TargetContainer = "backpack", Slot = slot });
        GUI.enabled = true;
        GUILayout.EndVertical();
        // After EndVertical this is the whole slot box, so a release anywhere in it counts as a
        // drop on the slot.
        var rect = GUILayoutUtility.GetLastRect();
        if (ready && hand == null && DropOn(rect, out var item, out var source))
        {
            if (source != "backpack") { status = Localization.Ui("equipment_from_backpack"); return; }
            Send(new EquipmentRequest
            { Action = "equip", SourceContainer = source, EntryNo = item.EntryNo, Quantity = 1, Slot = slot });
        }
    }

    private void DrawContainer(string role, ref Vector2 scroll, bool ready)
    {
        GUILayout.BeginVertical(GUI.skin.box, GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));
        GUILayout.Label(Localization.Ui(role == "backpack" ? "inventory" : "storage"));
        scroll = GUILayout.BeginScrollView(scroll);
        if (containers.TryGetValue(role, out var container))
        {
            foreach (var item in container.Entries)
            {
                // Entries with zero or negative quantity are not drawn and cannot be dragged.
                if (item.Quantity <= 0) continue;
                GUILayout.BeginHorizontal();
                AssetPreviewResolver.DrawItem(GUILayoutUtility.GetRect(new GUIContent(Localization.Item(item.ItemKey) + " × " + item.Quantity),
                    GUI.skin.label, GUILayout.ExpandWidth(true), GUILayout.Height(42)),
                    item.ItemKey, Localization.Item(item.ItemKey) + " × " + item.Quantity);
                var rowRect = GUILayoutUtility.GetLastRect();
                if (GUILayout.Button(Localization.Ui("designer_model_info"), GUILayout.ExpandWidth(false)))
                    assetInfoItem = assetInfoItem == item.ItemKey ? "" : item.ItemKey;
                // Row positions are converted to screen space during repaint, so the probes can
                // compare them independently of the GUI area.
                if (Event.current.type == EventType.Repaint)
                {
                    var min = GUIUtility.GUIToScreenPoint(rowRect.min);
                    var max = GUIUtility.GUIToScreenPoint(rowRect.max);
                    rowRects[role + ":" + item.ItemKey] = Rect.MinMaxRect(min.x, min.y, max.x, max.y);
                }
                // Pressing a row only arms a drag. Taking hotControl keeps the following mouse
                // events for this panel, and dragStart is kept in screen space to match the
                // MouseDrag test in OnGUI.
                if (ready && Event.current.type == EventType.MouseDown && Event.current.button == 0
                    && rowRect.Contains(Event.current.mousePosition))
                {
                    dragged = item;
                    dragSource = role;
                    lastRelease = "pressed";
                    dragStart = GUIUtility.GUIToScreenPoint(Event.current.mousePosition);
                    dragControl = GUIUtility.GetControlID(FocusType.Passive);
                    GUIUtility.hotControl = dragControl;
                    ClientPointerEventGate.Press("equipment");
                    Event.current.Use();
                }
                if (role == "backpack")
                {
                    // Campfire entries get a place button that closes the panel before crafted
                    // placement starts, so the build tool gets the cursor.
                    if (item.ItemKey == "Campfire")
                    {
                        GUI.enabled = ready;
                        if (GUILayout.Button(Localization.Ui("crafted_place"), GUILayout.ExpandWidth(false)))
                        {
                            Close();
                            ClickToBuild.StartCraftedPlacement(item.ItemKey);
                        }
                    }
                    GUI.enabled = ready;
                    // A shift-click drops the whole entry and a plain click drops one, at the
                    // ground found ahead of the character.
                    if (GUILayout.Button(Localization.Ui("item_drop"), GUILayout.ExpandWidth(false)))
                    {
                        if (TryDropTargetAhead(out var world))
                            Drop(item, Event.current.shift ? item.Quantity : 1, world);
                        else status = Localization.Ui("equipment_no_surface");
                    }
                    // The equip buttons are enabled only for keys found in EquipmentCatalog.
                    bool equippable = EquipmentCatalog.TryGet(item.ItemKey, out _);
                    GUI.enabled = ready && equippable;
                    if (GUILayout.Button(Localization.Ui("main_hand"), GUILayout.ExpandWidth(false)))
                        Send(new EquipmentRequest { Action = "equip", SourceContainer = role, EntryNo = item.EntryNo, Quantity = 1, Slot = "main_hand" });
                    if (GUILayout.Button(Localization.Ui("off_hand"), GUILayout.ExpandWidth(false)))
                        Send(new EquipmentRequest { Action = "equip", SourceContainer = role, EntryNo = item.EntryNo, Quantity = 1, Slot = "off_hand" });
                }
                // Transfer arrows appear only while a chest is open. Shift moves the whole entry,
                // and a plain click moves one.
                if (chest != Guid.Empty)
                {
                    GUI.enabled = ready;
                    if (GUILayout.Button(role == "backpack" ? "→" : "←", GUILayout.Width(28)))
                        Transfer(item, role, role == "backpack" ? "chest" : "backpack", Event.current.shift ? item.Quantity : 1);
                }
                GUI.enabled = true;
                GUILayout.EndHorizontal();
                if (assetInfoItem == item.ItemKey)
                    GUILayout.TextArea(AssetPreviewResolver.ItemDetails(item.ItemKey), GUILayout.Height(100));
            }
            if (container.Entries.Count == 0) GUILayout.Label(Localization.Ui("inventory_empty"));
        }
        GUILayout.EndScrollView();
        GUILayout.EndVertical();
        // The whole container box is a drop target. DropOn ends the drag whenever the release
        // lands inside it, so releasing on the entry's own container ends the drag without sending
        // anything.
        var inventoryRect = GUILayoutUtility.GetLastRect();
        if (ready && DropOn(inventoryRect, out var otherItem, out var otherSource)
            && otherSource != role && chest != Guid.Empty)
            Transfer(otherItem, otherSource, role, Event.current.shift ? otherItem.Quantity : 1);
    }

    /// <summary>
    /// Always carries the currently open chest's id.
    /// </summary>
    private void Transfer(EquipmentEntry item, string source, string target, int quantity)
        => Send(new EquipmentRequest { Action = "transfer", ChestId = chest,
            SourceContainer = source, TargetContainer = target, EntryNo = item.EntryNo, Quantity = quantity });

    /// <summary>
    /// Fires only on a left-button MouseUp inside the target while an entry is held. Movement is
    /// not required, so a press and release on the same target also counts. The event is used so
    /// that later targets and ReleaseOutsideTargets do not handle it again.
    /// </summary>
    private bool DropOn(Rect target, out EquipmentEntry item, out string source)
    {
        item = null; source = null;
        if (dragged == null || Event.current.type != EventType.MouseUp || Event.current.button != 0
            || !target.Contains(Event.current.mousePosition)) return false;
        item = dragged; source = dragSource;
        lastRelease = "panel_target";
        ClientPointerEventGate.End("equipment", true);
        CancelDrag();
        Event.current.Use();
        return true;
    }

    /// <summary>
    /// Handles a release that landed on no panel target. Only a real drag of a backpack item
    /// released over no window becomes a world drop. The return value tells OnGUI whether to use
    /// the event: true over no window or over this panel, and false over another window.
    /// </summary>
    private bool ReleaseOutsideTargets(Vector2 guiPoint, bool wholeStack)
    {
        var item = dragged;
        string windowAtRelease = ClientWindowLayout.WindowAt(guiPoint);
        bool outsideWindow = dragging && dragSource == "backpack" && windowAtRelease == null;
        // For example, a press and release without movement outside every window records
        // "no_drag_motion".
        lastRelease = windowAtRelease != null ? "window:" + windowAtRelease
            : !dragging ? "no_drag_motion" : dragSource != "backpack" ? "not_backpack" : "world";
        ClientPointerEventGate.End("equipment", true);
        CancelDrag();
        // A world drop is refused while a request is pending or before loading, and the release is
        // recorded as "world_busy".
        if (outsideWindow && (pending != Guid.Empty || !loaded)) lastRelease = "world_busy";
        if (!outsideWindow || item == null || pending != Guid.Empty || !loaded)
            return windowAtRelease == null || windowAtRelease == "equipment";
        // An empty string means a target was found. Any other value becomes both the lastRelease
        // suffix and the status key. For example, "out_of_range" looks up
        // "equipment_out_of_range".
        string failure = TryDropTargetAtPointer(out var world);
        lastRelease = "world:" + (failure.Length > 0 ? failure : "drop_sent");
        if (failure.Length > 0)
        {
            status = Localization.Ui("equipment_" + failure);
            SimpleChatHandler.AddWarning(status);
            return true;
        }
        Drop(item, wholeStack ? item.Quantity : 1, world);
        return true;
    }

    /// <summary>
    /// The quantity is clamped to between 1 and the entry's quantity. For example, asking for 10
    /// from an entry of 3 sends 3, and asking for 0 sends 1.
    /// </summary>
    private void Drop(EquipmentEntry item, int quantity, Vector3 world) => Send(
        new EquipmentRequest { Action = "drop", SourceContainer = "backpack",
            EntryNo = item.EntryNo, Quantity = Mathf.Clamp(quantity, 1, item.Quantity),
            ItemKey = item.ItemKey, Target = new[] { world.x, world.y, world.z } });

    /// <summary>
    /// Casts from the camera through the pointer. Trigger hits and points out of the controller's
    /// reach are rejected, and the hit is converted to world coordinates.
    /// </summary>
    private static string TryDropTargetAtPointer(out Vector3 world)
    {
        world = Vector3.zero;
        var controller = ClickToBuild.Active;
        if (controller == null || !controller.TryRaycastFromCamera(out var hit)) return "no_surface";
        if (hit.collider.isTrigger) return "no_surface";
        if (!controller.InReach(hit.point)) return "out_of_range";
        world = forever.Terrain.Unity.FloatingOrigin.ToWorldVector3(hit.point);
        return "";
    }

    /// <summary>
    /// "Up" is the direction of the actor's world position, with actor.up as the fallback when that
    /// position normalizes to nearly zero. The ray starts ahead of and above the actor and casts
    /// down. Mask ~4 skips colliders on layer 2, and triggers are ignored. RaycastAll returns hits
    /// unordered, so they are sorted, and the nearest hit not on the actor's own hierarchy wins.
    /// For example, hits at 1.8 on the actor's collider and at 2.0 on the ground pick the ground.
    /// </summary>
    internal static bool TryDropTargetAhead(out Vector3 world)
    {
        world = Vector3.zero;
        var actor = ClickToBuild.Active != null ? ClickToBuild.Active.Character : null;
        if (actor == null) return false;
        var up = forever.Terrain.Unity.FloatingOrigin.ToWorldVector3(actor.position).normalized;
        if (up.sqrMagnitude < 0.5f) up = actor.up;
        var forward = Vector3.ProjectOnPlane(actor.forward, up).normalized;
        var hits = Physics.RaycastAll(actor.position + forward * DropAhead + up * 2f,
            -up, DropSearch, ~4, QueryTriggerInteraction.Ignore);
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (var hit in hits) if (!hit.transform.IsChildOf(actor))
        {
            world = forever.Terrain.Unity.FloatingOrigin.ToWorldVector3(hit.point);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Releases hotControl only if this panel still holds it, so another control's capture is left
    /// alone. It then clears every drag field.
    /// </summary>
    private void CancelDrag()
    {
        if (dragControl != 0 && GUIUtility.hotControl == dragControl) GUIUtility.hotControl = 0;
        // A drag still pressed here ends without its release.
        ClientPointerEventGate.End("equipment", false);
        dragControl = 0;
        dragged = null; dragSource = null; dragging = false;
    }
}
