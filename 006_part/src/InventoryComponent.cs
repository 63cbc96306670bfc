/*
 * Shows the contents of one networked inventory container, identified by Id, on the client. The
 * two network handlers drop data for other containers and enqueue changes instead of touching
 * Items directly; Update applies the queued changes on the main thread before doing anything else.
 * For the player object, a key binding or Escape toggles an IMGUI list. While that list is open,
 * the client requests the container contents every 3 seconds. When an EquipmentPanel sits on the
 * same object, that panel handles toggling and drawing instead. Opening the list frees the cursor,
 * and closing it or destroying the component restores the saved cursor state.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System;
using forever.Inventory;
using forever.Networking.Inventory;
using forever.Networking.NetworkPacket;
using forever.Networking.Serializers;
using UnityEngine;

public class InventoryComponent : MonoBehaviour
{
    private System.Guid _id;

    public System.Guid Id
    {
        get
        {
            return _id;
        }

        set
        {
            _id = value;
        }
    }
    public bool IsPlayer;

    public Dictionary<int, InventoryItem> Items = new Dictionary<int, InventoryItem>();

    private bool _openInventory;
    private Vector2 scroll;
    /// <summary>
    /// Holds deferred changes to Items. They are applied only in Update, so OnGUI and Items reads
    /// see them on the main thread.
    /// </summary>
    private readonly ConcurrentQueue<Action> updates = new ConcurrentQueue<Action>();
    private float nextRefresh;
    private bool loaded;
    private float openedAt;
    private CursorLockMode previousLock;
    private bool previousVisible;

    private void Awake()
    {
        NetworkClientPacketHandler.OnInventoryDataReceived += NetworkClientPacketHandler_OnInventoryDataReceived;
        NetworkClientPacketHandler.OnInventoryItemDataReceived += NetworkClientPacketHandler_OnInventoryItemDataReceived;
    }

    void Update()
    {
        while (updates.TryDequeue(out var applyUpdate))
            applyUpdate();
        // The queue is still drained above this early return, so Items stays current even when
        // EquipmentPanel owns the UI.
        if (IsPlayer && GetComponent<EquipmentPanel>() != null) return;
        if (!IsPlayer)
            return;
        if (ClientInputFocus.CanSwitchMenus && !WorldMap.IsOpen && !GlobeView.IsOpen)
        {
            // Escape only closes an open list, and only when no keyboard modal is active and no
            // menu switched this frame.
            if (Input.GetKeyDown(KeyBindings.Get("inventory")) || (_openInventory && !ClientInputFocus.HasKeyboardModal && !ClientInputFocus.SwitchedThisFrame && Input.GetKeyDown(KeyCode.Escape)))
                ToggleInventory();
        }
        if (_openInventory && Time.unscaledTime >= nextRefresh)
        {
            // Requests are throttled to one every 3 seconds. Opening resets nextRefresh to 0, so
            // the first request goes out immediately.
            nextRefresh = Time.unscaledTime + 3;
            var msg = new NetworkPacket()
            {
                PacketType = NetworkPacketType.InventoryContainerData,
                PacketData = UnitySerializer.Serialize(_id)
            };

            GameClient.NetworkClient.Send(msg);
        }
    }

    private void OnRectTransformDimensionsChange()
    {
        forever.UnityLogger.UnityLogger.Info($"Window dimensions changed to {Screen.width}x{Screen.height}");
    }

    public void ToggleInventory()
    {
        if (IsPlayer && GetComponent<EquipmentPanel>() != null)
        {
            EquipmentPanel.Toggle();
            return;
        }
        if (!IsPlayer)
            return;

        if (!_openInventory) ClientInputFocus.PrepareModalSwitch(true);
        _openInventory = !_openInventory;
        UnityUI.ShowInventory = _openInventory;
        if (_openInventory)
        {
            // The cursor state is saved on open so closing or destroying can restore it.
            previousLock = Cursor.lockState;
            previousVisible = Cursor.visible;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            nextRefresh = 0;
            openedAt = Time.unscaledTime;
            // Resetting loaded makes OnGUI show a loading line until a container packet for this
            // Id is applied.
            loaded = false;
        }
        else
        {
            ClientWindowLayout.Release("inventory");
            ClientInputFocus.RestoreCursor(previousLock, previousVisible);
        }
        ClientInputFocus.ConsumeGameplayFrame();
    }

    public static void ClosePlayerInventory()
    {
        EquipmentPanel.ClosePanel();
        foreach (var inventory in FindObjectsOfType<InventoryComponent>())
            if (inventory.IsPlayer && inventory._openInventory)
                inventory.ToggleInventory();
    }

    void NetworkClientPacketHandler_OnInventoryDataReceived(NetInventoryItems container)
    {
        // Compares the container id string against the default Guid string form of this Id.
        if (container.containerId != _id.ToString())
            return;

        updates.Enqueue(() => ApplyInventory(container));
    }

    void ApplyInventory(NetInventoryItems container)
    {
        loaded = true;
        // The list is fully replaced. Dictionary.Add throws if the packet repeats an entryNo, and
        // Guid.Parse throws on a malformed id.
        Items.Clear();

        foreach (var item in container.Items)
            Items.Add(item.entryNo, new InventoryItem
            {
                ContainerId = Guid.Parse(container.containerId),
                EntryNo = item.entryNo,
                EntityType = item.entityType,
                EntityId = Guid.Parse(item.entityId),
                ItemName = item.itemName,
                Quantity = item.Quantity,
                ETag = item.Etag
            });
    }

    void NetworkClientPacketHandler_OnInventoryItemDataReceived(InventoryItem item)
    {
        if (item.ContainerId != _id)
            return;
        // A single-item update inserts or replaces the entry at its EntryNo.
        updates.Enqueue(() => Items[item.EntryNo] = item);
    }

    void OnGUI()
    {
        if (IsPlayer && GetComponent<EquipmentPanel>() != null) return;
        if (!IsPlayer || !_openInventory)
            return;
        // Hides items with zero or negative quantity, sorts by name using ordinal comparison, and
        // falls back to the entity id when the name is empty.
        var lines = Items.Values.Where(item => item.Quantity > 0).OrderBy(item => item.ItemName, StringComparer.Ordinal).Select(item => Localization.Item(string.IsNullOrEmpty(item.ItemName) ? item.EntityId.ToString() : item.ItemName) + "  × " + item.Quantity).ToArray();
        // Before data arrives, "loading" is shown for 15 seconds after opening, then
        // "inventory_unavailable". For example, if opened at 100, a frame at 116 shows
        // unavailable.
        if (!loaded)
            lines = new[] { Localization.Ui(Time.unscaledTime - openedAt < 15 ? "loading" : "inventory_unavailable") };
        else if (lines.Length == 0)
            lines = new[] { Localization.Ui("inventory_empty") };
        UnityUI.DrawList(Localization.Ui("inventory"), lines, scroll: ref scroll);
    }

    private void OnDestroy()
    {
        NetworkClientPacketHandler.OnInventoryDataReceived -= NetworkClientPacketHandler_OnInventoryDataReceived;
        NetworkClientPacketHandler.OnInventoryItemDataReceived -= NetworkClientPacketHandler_OnInventoryItemDataReceived;
        // Restores the cursor if the component is destroyed while the list is open.
        if (IsPlayer && _openInventory)
        {
            UnityUI.ShowInventory = false;
            ClientInputFocus.RestoreCursor(previousLock, previousVisible);
        }
    }
}
