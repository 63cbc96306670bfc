using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The ring menu on the radial-menu key (Q) in Play. GameClient builds its rings after loading, so
/// they are static and the menu has its own hidden host like ClientFunctionKeys. Items sit clockwise
/// from the top around the screen centre; the pointer's direction from the centre marks one, and
/// releasing the key or clicking picks it. An item without an action is shown but does nothing; an
/// action closes the menu itself when it wants to. Escape goes back to the parent ring and closes at
/// the main ring; the key closes the menu too.
/// </summary>
public class RadialMenu : MonoBehaviour
{
    private sealed class Ring
    {
        public int Parent;
        public float Radius;
        public readonly List<(string Label, Action Action)> Items = new List<(string Label, Action Action)>();
    }

    private const float ItemWidth = 130f;
    private const float ItemHeight = 30f;
    /// <summary>Pointer moves closer than this to the centre mark nothing.</summary>
    private const float DeadZone = 24f;
    private static readonly List<Ring> rings = new List<Ring>();
    private static int active;
    private static int pointed = -1;
    private static GUIStyle style;

    public static bool ShowMenu { get; private set; }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void Bootstrap()
    {
        GameObject host = new GameObject(nameof(RadialMenu));
        DontDestroyOnLoad(host);
        host.AddComponent<RadialMenu>();
    }

    /// <summary>A new ring and its id; ring 0 is the one the key opens. Radius is in pixels at a
    /// 540-pixel-high screen.</summary>
    public static int CreateRing(int parent, float radius)
    {
        rings.Add(new Ring { Parent = parent, Radius = radius });
        return rings.Count - 1;
    }

    public static void AddMenuItem(int ring, string label, Action action) => rings[ring].Items.Add((label, action));

    public static void SetActiveRing(int ring)
    {
        if (ring < 0 || ring >= rings.Count) return;
        active = ring;
        pointed = -1;
    }

    public static void Close()
    {
        if (!ShowMenu) return;
        ShowMenu = false;
        pointed = -1;
        ClientInputFocus.ConsumeGameplayFrame();
        ClientInputFocus.RestoreCursor(CursorLockMode.Locked, false);
    }

    private static void Open()
    {
        ClientInputFocus.PrepareModalSwitch(true);
        // The chest in focus now is the one "open_storage" opens, wherever the pointer goes meanwhile.
        EquipmentPanel.CaptureContext();
        SetActiveRing(0);
        ShowMenu = true;
        // Unlocking puts the pointer at the screen centre, the menu's centre.
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    private void Update()
    {
        KeyCode key = KeyBindings.Get("radialMenu");
        if (!ShowMenu)
        {
            if (UnitySceneManager.GameState == ForeverGameState.Play && rings.Count > 0
                && ClientInputFocus.CanSwitchMenus && !WorldMap.IsOpen && !GlobeView.IsOpen
                && ClientFunctionKeys.GetKeyDown(key))
                Open();
            return;
        }
        if (UnitySceneManager.GameState != ForeverGameState.Play || ClientFunctionKeys.GetKeyDown(key))
        {
            Close();
            return;
        }
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            if (rings[active].Parent == active) Close();
            else SetActiveRing(rings[active].Parent);
            return;
        }
        pointed = Pointed();
        // Releasing the key picks like a click, once the pointer points at an item.
        if (pointed >= 0 && (Input.GetMouseButtonDown(0) || Input.GetKeyUp(key)))
            rings[active].Items[pointed].Action?.Invoke();
    }

    /// <summary>The item in the pointer's direction from the screen centre, or -1.</summary>
    private static int Pointed()
    {
        var items = rings[active].Items;
        var offset = new Vector2(Input.mousePosition.x - Screen.width * 0.5f, Input.mousePosition.y - Screen.height * 0.5f);
        if (items.Count == 0 || offset.magnitude < DeadZone) return -1;
        // Clockwise from the top (Input's y points up), each item owning the sector around it.
        float angle = Mathf.Repeat(Mathf.Atan2(offset.x, offset.y) * Mathf.Rad2Deg, 360f);
        return Mathf.RoundToInt(angle / (360f / items.Count)) % items.Count;
    }

    private void OnGUI()
    {
        if (!ShowMenu || Event.current.type != EventType.Repaint) return;
        style ??= new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 14 };
        var ring = rings[active];
        float radius = ring.Radius * Mathf.Max(1f, Screen.height / 540f);
        for (int i = 0; i < ring.Items.Count; i++)
        {
            float angle = i * 2f * Mathf.PI / ring.Items.Count;
            var rect = new Rect(Screen.width * 0.5f + Mathf.Sin(angle) * radius - ItemWidth * 0.5f,
                Screen.height * 0.5f - Mathf.Cos(angle) * radius - ItemHeight * 0.5f, ItemWidth, ItemHeight);
            bool usable = ring.Items[i].Action != null;
            UiTheme.DrawPanel(rect, i == pointed && usable ? UiTheme.DimGreen : UiTheme.PanelBackground, true);
            style.normal.textColor = !usable ? Color.gray : i == pointed ? Color.white : UiTheme.NeonGreen;
            GUI.Label(rect, Localization.Ui(ring.Items[i].Label), style);
        }
    }
}
