#pragma warning disable CS0618 // Uses the IMGui client UI stack selected for legacy hardware support.
using UnityEngine;
using UnityEngine.UI;

/// <summary>The severity of a status line on the pre-game screens and in the chat.</summary>
public enum UiSeverity
{
    Info,
    Warning,
    Error
}

/// <summary>
/// The client's colours and panel drawing: dark translucent panels with neon-green text, shared by
/// the IMGUI windows and the uGUI pre-game screens.
/// </summary>
public static class UiTheme
{
    public static readonly Color NeonGreen = new Color(0.22f, 1f, 0.35f);
    public static readonly Color DimGreen = new Color(0.12f, 0.55f, 0.2f);
    public static readonly Color Info = new Color(0.75f, 0.95f, 0.8f);
    public static readonly Color Warning = new Color(1f, 0.8f, 0.25f);
    public static readonly Color Error = new Color(1f, 0.35f, 0.3f);
    public static readonly Color PanelBackground = new Color(0.02f, 0.06f, 0.03f, 0.88f);
    public static readonly Color ControlBackground = new Color(0.05f, 0.12f, 0.07f, 1f);
    private static readonly Color Border = new Color(0.12f, 0.55f, 0.2f, 0.9f);

    /// <summary>A panel of the theme's background with its border.</summary>
    public static void DrawPanel(Rect rect) => DrawPanel(rect, PanelBackground, true);

    /// <summary>Fills rect with color; with a border, a one-pixel green frame goes round it.</summary>
    public static void DrawPanel(Rect rect, Color color, bool border)
    {
        if (Event.current != null && Event.current.type != EventType.Repaint) return;
        Color old = GUI.color;
        GUI.color = color;
        GUI.DrawTexture(rect, Texture2D.whiteTexture);
        if (border)
        {
            GUI.color = Border;
            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, 1f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.yMax - 1f, rect.width, 1f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.y, 1f, rect.height), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.xMax - 1f, rect.y, 1f, rect.height), Texture2D.whiteTexture);
        }
        GUI.color = old;
    }

    /// <summary>Draws a panel and opens a layout area on it; the caller ends it with GUILayout.EndArea.</summary>
    public static void BeginPanel(Rect rect)
    {
        DrawPanel(rect, PanelBackground, true);
        GUILayout.BeginArea(new Rect(rect.x + 10f, rect.y + 8f, rect.width - 20f, rect.height - 16f));
    }

    public static Color ColorOf(UiSeverity severity) => severity switch
    {
        UiSeverity.Error => Error,
        UiSeverity.Warning => Warning,
        _ => Info
    };

    /// <summary>Rich text in the colour of the severity; the text itself is escaped.</summary>
    public static string Colorize(string text, UiSeverity severity)
        => "<color=" + Hex(ColorOf(severity)) + ">" + Escape(text) + "</color>";

    public static string Hex(Color color)
        => "#" + Channel(color.r) + Channel(color.g) + Channel(color.b);

    private static string Channel(float value) => Mathf.RoundToInt(Mathf.Clamp01(value) * 255f).ToString("X2");

    /// <summary>Keeps rich-text tags in user or server text from being interpreted.</summary>
    public static string Escape(string text)
        => string.IsNullOrEmpty(text) ? "" : text.Replace("<", "<\u200B");

    /// <summary>Gives the uGUI controls under root (the pre-game screens) the theme's colours.</summary>
    public static void ApplyPreGame(Transform root)
    {
        if (root == null) return;
        foreach (var text in root.GetComponentsInChildren<Text>(true))
            if (text.color == Color.white || text.color == Color.black) text.color = NeonGreen;
        foreach (var image in root.GetComponentsInChildren<Image>(true)) image.color = ControlBackground;
    }
}
