/*
 * Combines open-panel and typing flags from many client components into static gates that other
 * code polls, and manages the cursor around modals. RememberCursor keeps the first cursor state it
 * sees until RestoreCursor applies and drops it. PrepareModalSwitch closes the keyboard panels and
 * marks the current frame, so BlocksMovement and BlocksGameplay stay true for the rest of that
 * frame. BlocksMotionGestures and BlocksCameraScroll each extend BlocksGameplay with build-mode
 * and held-key conditions.
 */
using UnityEngine;

/// <summary>
/// Cross-component text-ownership and menu-transition gates.
/// </summary>
public static class ClientInputFocus
{
    /// <summary>
    /// True only while PrepareModalSwitch closes panels with cursor capture; during that time
    /// RestoreCursor keeps the cursor free in play.
    /// </summary>
    private static bool switching;
    private static bool hasCursorSnapshot;
    private static CursorLockMode savedLock;
    private static bool savedVisible;

    /// <summary>Server-supplied modal with no persistent self-owned panel.</summary>
    public static bool BuildingRequestModalOpen { get; set; }

    /// <summary>
    /// Frame on which gameplay input was last consumed; -1 matches no frame.
    /// </summary>
    private static int switchFrame = -1;
    public static bool SwitchedThisFrame => switchFrame == Time.frameCount;
    public static void ConsumeGameplayFrame() => switchFrame = Time.frameCount;

    public static bool CanSwitchMenus => !BuildingRequestModalOpen
        && !BuildingAccessPanel.IsOpen
        && !DesignerBuildPanel.IsEditingText
        && !SimpleChatHandler.IsTyping
        && !ConsoleController.IsOpen && !FeedbackPanel.IsOpen
        && !FeedbackHistoryPanel.IsOpen && !CraftingPanel.IsOpen;

    /// <summary>
    /// Any panel counted here keeps the cursor unlocked and visible when RestoreCursor runs in
    /// play.
    /// </summary>
    public static bool HasKeyboardModal =>
        SimpleChatHandler.IsTyping
        || ConsoleController.IsOpen
        || RadialMenu.ShowMenu
        || CameraSettingsPanel.IsOpen
        || AnimationPreviewPanel.IsOpen
        || EquipmentFittingPanel.IsOpen
        || ItemBrowserPanel.IsOpen
        || FeedbackPanel.IsOpen
        || FeedbackHistoryPanel.IsOpen
        || GlobeView.IsOpen
        || ObjectInteractionMenu.IsOpen
        || CraftingPanel.IsOpen
        || BuildingRequestModalOpen
        || BuildingAccessPanel.IsOpen;

    /// <summary>
    /// Captures the prevailing cursor state before a modal opens.
    /// Nested transitions keep the first snapshot so paired modal
    /// switches cannot restore an intermediate state.
    /// </summary>
    public static void RememberCursor()
    {
        if (hasCursorSnapshot) return;
        savedLock = Cursor.lockState;
        savedVisible = Cursor.visible;
        hasCursorSnapshot = true;
    }

    /// <summary>
    /// Restores the saved cursor state once connected play has no modal open.
    /// While a modal switch or keyboard-owning screen is active, the cursor
    /// stays unlocked and visible.
    /// </summary>
    public static void RestoreCursor(CursorLockMode fallbackLock, bool fallbackVisible)
    {
        // Outside connected play, the cursor is always unlocked and visible. In play, while a
        // switch, keyboard modal, inventory or world map is active, the cursor is freed and the
        // snapshot is kept for a later call. Otherwise the snapshot, or the fallback when there is
        // none, is applied and discarded: a saved Locked, hidden state comes back as Locked and
        // hidden.
        bool inPlay = GameClient.IsConnected && UnitySceneManager.GameState == ForeverGameState.Play;
        if (inPlay && (switching || HasKeyboardModal || UnityUI.ShowInventory || WorldMap.IsOpen))
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            return;
        }

        Cursor.lockState = !inPlay ? CursorLockMode.None
            : hasCursorSnapshot ? savedLock : fallbackLock;
        Cursor.visible = !inPlay || (hasCursorSnapshot ? savedVisible : fallbackVisible);
        hasCursorSnapshot = false;
    }

    /// <summary>
    /// One-press modal swap. Closes ordinary keyboard modals and consumes
    /// this frame's gameplay input.
    /// </summary>
    public static void PrepareModalSwitch(bool captureCursor = true)
    {
        if (captureCursor) RememberCursor();
        // Panels close with switching set, so any RestoreCursor call made in play during the
        // closes leaves the cursor free; finally clears the flag even if a close throws.
        switching = captureCursor;
        try
        {
            SimpleChatHandler.CloseInput();
            ConsoleController.ClosePanel();
            CameraSettingsPanel.ClosePanel();
            AnimationPreviewPanel.ClosePanel();
            EquipmentFittingPanel.ClosePanel();
            ItemBrowserPanel.ClosePanel();
            RadialMenu.Close();
            ObjectInteractionMenu.Close();
            CraftingPanel.ClosePanel();
            BuildingAccessPanel.ClosePanel();
        }
        finally
        {
            switching = false;
        }
        // Makes SwitchedThisFrame true, so the movement and gameplay gates block for the rest of
        // this frame.
        ConsumeGameplayFrame();
    }

    /// <summary>
    /// Unlike BlocksGameplay, this also blocks on the frame the map key goes down, but not when the
    /// pointer is merely over a client window.
    /// </summary>
    public static bool BlocksMovement => BuildingRequestModalOpen
        || BuildingAccessPanel.IsOpen
        || DesignerBuildPanel.IsEditingText
        || SimpleChatHandler.IsTyping
        || RadialMenu.ShowMenu
        || WorldMap.IsOpen
        || Input.GetKeyDown(KeyBindings.Get("map"))
        || GlobeView.IsOpen
        || CameraSettingsPanel.IsOpen
        || AnimationPreviewPanel.IsOpen
        || EquipmentFittingPanel.IsOpen
        || ItemBrowserPanel.IsOpen
        || FeedbackPanel.IsOpen
        || FeedbackHistoryPanel.IsOpen
        || UnityUI.ShowInventory
        || ConsoleController.IsOpen
        || ObjectInteractionMenu.IsOpen
        || CraftingPanel.IsOpen
        || SwitchedThisFrame
        || ClientWindowLayout.IsInteracting;

    public static bool BlocksGameplay => BuildingRequestModalOpen
        || BuildingAccessPanel.IsOpen
        || DesignerBuildPanel.IsEditingText
        || SimpleChatHandler.IsTyping
        || RadialMenu.ShowMenu
        || WorldMap.IsOpen
        || GlobeView.IsOpen
        || CameraSettingsPanel.IsOpen
        || AnimationPreviewPanel.IsOpen
        || EquipmentFittingPanel.IsOpen
        || ItemBrowserPanel.IsOpen
        || FeedbackPanel.IsOpen
        || FeedbackHistoryPanel.IsOpen
        || UnityUI.ShowInventory
        || ConsoleController.IsOpen
        || ObjectInteractionMenu.IsOpen
        || CraftingPanel.IsOpen
        || SwitchedThisFrame
        || ClientWindowLayout.IsInteracting
        || ClientWindowLayout.PointerOverWindow;

    /// <summary>
    /// Adds build, blueprint and crafted-placement modes, and a held Control or build key, to
    /// BlocksGameplay.
    /// </summary>
    public static bool BlocksMotionGestures => BlocksGameplay
        || ClickToBuild.buildModeEnabled
        || ClickToBuild.BlueprintModeEnabled
        || ClickToBuild.CraftedPlacementActive
        || Input.GetKey(KeyCode.LeftControl)
        || Input.GetKey(KeyCode.RightControl)
        || Input.GetKey(KeyBindings.Get("build"));

    /// <summary>
    /// Stronger than BlocksGameplay: placement is also a pointer interaction with
    /// the world, even when movement remains available.
    /// </summary>
    public static bool BlocksCameraScroll => BlocksGameplay
        || ClickToBuild.buildModeEnabled
        || ClickToBuild.BlueprintModeEnabled
        || ClickToBuild.CraftedPlacementActive
        || Input.GetKey(KeyBindings.Get("map"))
        || Input.GetKey(KeyBindings.Get("globe"))
        || Input.GetKey(KeyBindings.Get("radialMenu"));

    /// <summary>Centralized text-focus veto for non-movement gameplay shortcuts.</summary>
    public static bool CanUseShortcut(KeyCode key) => !BuildingRequestModalOpen
        && !BuildingAccessPanel.IsOpen
        && ((!SimpleChatHandler.IsTyping && !DesignerBuildPanel.IsEditingText)
            || (key >= KeyCode.F1 && key <= KeyCode.F15));
}
