#pragma warning disable CS0618 // Uses the IMGui client UI stack selected for legacy hardware support.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Where the play screens' windows are: each open window (Apply) can be moved by its title strip
/// and resized by its grip (DrawGrip), stays on screen, and keeps its place until it is closed
/// (Release). Fixed areas (MarkArea: HUD, minimap) count as UI for the pointer like windows.
/// </summary>
public static class ClientWindowLayout
{
    private const float TitleHeight = 22f;
    private const float GripSize = 16f;

    private sealed class Window
    {
        public Rect Rect;
        public Vector2 MinSize;
        public int Frame;
        public bool Area;
    }

    private static readonly Dictionary<string, Window> windows = new Dictionary<string, Window>();
    private static string dragging;
    private static bool resizing;
    private static Vector2 grabOffset;

    /// <summary>True while a window is being moved or resized.</summary>
    public static bool IsInteracting => dragging != null;

    /// <summary>True while the pointer is over a window or area drawn this or last frame.</summary>
    public static bool PointerOverWindow => WindowAt(PointerPosition) != null;

    /// <summary>Every open window lies wholly on screen.</summary>
    public static bool VisibleBoundsValid
    {
        get
        {
            foreach (var window in windows.Values)
            {
                if (window.Area || !Shown(window)) continue;
                var r = window.Rect;
                if (r.x < 0f || r.y < 0f || r.xMax > Screen.width || r.yMax > Screen.height) return false;
            }
            return true;
        }
    }

    private static Vector2 PointerPosition => new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);

    private static bool Shown(Window window) => window.Frame >= Time.frameCount - 1;

    /// <summary>
    /// The window's rectangle this frame: its default the first time, then where the player put
    /// it. Handles the moving of the window by its title strip.
    /// </summary>
    public static Rect Apply(string id, Rect defaultRect, Vector2 minSize)
    {
        if (!windows.TryGetValue(id, out var window))
        {
            window = new Window { Rect = defaultRect, MinSize = minSize };
            windows[id] = window;
        }
        window.MinSize = minSize;
        window.Area = false;
        window.Frame = Time.frameCount;
        var e = Event.current;
        if (e != null)
        {
            var title = new Rect(window.Rect.x, window.Rect.y, window.Rect.width - GripSize, TitleHeight);
            if (e.type == EventType.MouseDown && e.button == 0 && dragging == null && title.Contains(e.mousePosition))
            {
                dragging = id; resizing = false; grabOffset = e.mousePosition - window.Rect.position;
                ClientPointerEventGate.Press("window");
                e.Use();
            }
            else if (dragging == id && !resizing && e.type == EventType.MouseDrag)
            {
                long started = ClientPointerEventGate.Begin();
                window.Rect.position = e.mousePosition - grabOffset;
                e.Use();
                ClientPointerEventGate.Drag(started);
            }
            else if (dragging == id && e.type == EventType.MouseUp)
                EndDrag(e);
        }
        window.Rect = Clamp(window.Rect, window.MinSize);
        return window.Rect;
    }

    /// <summary>The resize grip at the bottom right of a window drawn this frame.</summary>
    public static void DrawGrip(Rect rect)
    {
        var grip = new Rect(rect.xMax - GripSize, rect.yMax - GripSize, GripSize, GripSize);
        var e = Event.current;
        string id = null;
        foreach (var pair in windows)
            if (!pair.Value.Area && pair.Value.Rect == rect) { id = pair.Key; break; }
        if (e != null && id != null)
        {
            var window = windows[id];
            if (e.type == EventType.MouseDown && e.button == 0 && dragging == null && grip.Contains(e.mousePosition))
            {
                dragging = id; resizing = true; grabOffset = e.mousePosition - new Vector2(rect.xMax, rect.yMax);
                ClientPointerEventGate.Press("window");
                e.Use();
            }
            else if (dragging == id && resizing && e.type == EventType.MouseDrag)
            {
                long started = ClientPointerEventGate.Begin();
                var corner = e.mousePosition - grabOffset;
                window.Rect.width = Mathf.Max(window.MinSize.x, corner.x - window.Rect.x);
                window.Rect.height = Mathf.Max(window.MinSize.y, corner.y - window.Rect.y);
                e.Use();
                ClientPointerEventGate.Drag(started);
            }
            else if (dragging == id && e.type == EventType.MouseUp)
                EndDrag(e);
        }
        if (e == null || e.type == EventType.Repaint)
        {
            Color old = GUI.color;
            GUI.color = UiTheme.DimGreen;
            GUI.DrawTexture(new Rect(grip.xMax - 4f, grip.y + 4f, 2f, GripSize - 6f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(grip.x + 4f, grip.yMax - 4f, GripSize - 6f, 2f), Texture2D.whiteTexture);
            GUI.color = old;
        }
    }

    private static void EndDrag(Event e)
    {
        dragging = null;
        ClientPointerEventGate.End("window", true);
        e.Use();
    }

    /// <summary>A fixed area of UI (not movable) drawn this frame.</summary>
    public static void MarkArea(string id, Rect rect)
    {
        if (!windows.TryGetValue(id, out var window)) windows[id] = window = new Window();
        window.Rect = rect;
        window.Area = true;
        window.Frame = Time.frameCount;
    }

    /// <summary>The window was closed: it no longer counts, and a drag on it ends.</summary>
    public static void Release(string id)
    {
        if (dragging == id) { dragging = null; ClientPointerEventGate.End("window", false); }
        if (windows.TryGetValue(id, out var window)) window.Frame = int.MinValue;
    }

    /// <summary>The id of the topmost window or area drawn this or last frame under a GUI point, or null.</summary>
    public static string WindowAt(Vector2 guiPoint)
    {
        string found = null;
        int frame = int.MinValue;
        foreach (var pair in windows)
        {
            if (!Shown(pair.Value) || !pair.Value.Rect.Contains(guiPoint)) continue;
            if (found == null || !pair.Value.Area && pair.Value.Frame >= frame) { found = pair.Key; frame = pair.Value.Frame; }
        }
        return found;
    }

    /// <summary>After a resize of the screen, every window is moved back on it.</summary>
    public static void ClampToScreen()
    {
        foreach (var window in windows.Values)
            if (!window.Area) window.Rect = Clamp(window.Rect, window.MinSize);
    }

    private static Rect Clamp(Rect rect, Vector2 minSize)
    {
        rect.width = Mathf.Clamp(rect.width, Mathf.Min(minSize.x, Screen.width), Screen.width);
        rect.height = Mathf.Clamp(rect.height, Mathf.Min(minSize.y, Screen.height), Screen.height);
        rect.x = Mathf.Clamp(rect.x, 0f, Screen.width - rect.width);
        rect.y = Mathf.Clamp(rect.y, 0f, Screen.height - rect.height);
        return rect;
    }
}
