#pragma warning disable CS0618 // Uses the IMGui client UI stack selected for legacy hardware support.
using UnityEngine;

/// <summary>
/// Which of the play screens' exclusive windows is open (inventory, build menu), and the list
/// window they share.
/// </summary>
public static class UnityUI
{
    public static bool ShowInventory { get; set; }
    public static bool ShowBuildMenu { get; set; }

    private static GUIStyle rowStyle;
    private static GUIStyle selectedStyle;

    /// <summary>Per frame in Play: after a resize the moved windows are brought back on screen.</summary>
    public static void Update(bool screenChanged)
    {
        if (screenChanged) ClientWindowLayout.ClampToScreen();
    }

    /// <summary>A read-only list window.</summary>
    public static void DrawList(string title, string[] lines, ref Vector2 scroll)
        => DrawList(title, lines, -1, ref scroll, true, false);

    /// <summary>
    /// The list window at the left of the screen: a title and one row per line. With selectable
    /// rows a click returns the row's index (else -1); the selected row is highlighted; wrap lets
    /// long rows break.
    /// </summary>
    public static int DrawList(string title, string[] lines, int selected, ref Vector2 scroll, bool wrap, bool selectable)
    {
        rowStyle ??= new GUIStyle(GUI.skin.button) { alignment = TextAnchor.MiddleLeft, richText = true };
        selectedStyle ??= new GUIStyle(rowStyle) { fontStyle = FontStyle.Bold };
        rowStyle.wordWrap = selectedStyle.wordWrap = wrap;
        selectedStyle.normal.textColor = UiTheme.NeonGreen;

        float width = Mathf.Min(420f, Screen.width * 0.4f);
        var rect = new Rect(12f, 90f, width, Mathf.Max(160f, Screen.height - 180f));
        ClientWindowLayout.MarkArea("list", rect);
        UiTheme.BeginPanel(rect);
        GUILayout.Label("<b>" + UiTheme.Escape(title) + "</b>", new GUIStyle(GUI.skin.label) { richText = true });
        int picked = -1;
        scroll = GUILayout.BeginScrollView(scroll);
        for (int i = 0; i < (lines?.Length ?? 0); i++)
        {
            if (!selectable)
            {
                GUILayout.Label(lines[i], new GUIStyle(GUI.skin.label) { wordWrap = wrap, richText = true });
                continue;
            }
            if (GUILayout.Button(lines[i], i == selected ? selectedStyle : rowStyle)) picked = i;
        }
        GUILayout.EndScrollView();
        GUILayout.EndArea();
        return picked;
    }
}
