/*
 * Shows server decision statistics as text in a toggled panel. Update rebuilds the text at most
 * every half second from GoapClientView.Dashboard, using Describe. The text is blank when there is
 * no packet, the ui.goap permission is missing, or the packet is 10 s old or older. OnGUI draws
 * only non-empty text, inside a movable window with a scroll view sized to that text.
 */
#pragma warning disable CS0618 // Uses the IMGui client UI stack selected for legacy hardware support.
using System;
using System.Globalization;
using UnityEngine;
using forever.Goap;
using forever.Goap.Protocol;

/// <summary>Player-facing server-decision statistics.</summary>
public partial class GoapDashboardPanel : MonoBehaviour
{
    /// <summary>
    /// Dashboard packets received this many seconds ago or earlier are treated as absent.
    /// </summary>
    private const float StaleSeconds = 10f;
    private const float RefreshSeconds = 0.5f;
    public bool Visible;
    public static KeyCode ToggleKey => KeyBindings.Get("goapDashboard");
    private Vector2 scroll;
    private GUIStyle style;
    private float nextRefresh;
    private string text = "";
    /// <summary>
    /// Ordered statistic keys. Most are plain names; the rest carry world: or server: prefixes.
    /// </summary>
    private static readonly string[] HostKeys = {
        "tick_ms", "settlements", "residents", "units", "units_unassigned",
        "intents_accepted", "intents_rejected", "reassignments", "saves", "save_errors",
        "save_ms", "store_loaded",
        "world:path_requests", "world:path_failures", "world:resource_requests",
        "world:resource_misses", "world:harvests", "world:harvest_failures",
        "world:footprints_cleared", "server:resident_proxies", "server:building_objects" };

    private void Update()
    {
        // The text keeps its last value while hidden and is refreshed on the first Update after
        // the panel is shown again.
        if (ClientFunctionKeys.GetKeyDown(ToggleKey)) Visible = !Visible;
        if (!Visible || Time.unscaledTime < nextRefresh) return;
        nextRefresh = Time.unscaledTime + RefreshSeconds;
        var packet = GoapClientView.Dashboard;
        text = packet == null || !ClientPermissions.Has("ui.goap")
            || Time.unscaledTime - GoapClientView.DashboardReceivedAt >= StaleSeconds
            ? "" : Describe(packet);
    }

    /// <summary>
    /// Values within 1e-9 of a whole number print without decimals, others with up to two. For
    /// example 3.0000000001 gives "3" and 1.234 gives "1.23".
    /// </summary>
    private static string F(double v) => v.ToString(Math.Abs(v - Math.Round(v)) < 1e-9 ? "0" : "0.##",
        CultureInfo.InvariantCulture);

    private void OnGUI()
    {
        if (!Visible || text.Length == 0) return;
        if (style == null) style = new GUIStyle(GUI.skin.box)
            { alignment = TextAnchor.UpperLeft, fontSize = 12, richText = false, wordWrap = false };
        var content = new GUIContent(text);
        // With word wrap off, CalcSize returns the full unwrapped extent of the text.
        Vector2 size = style.CalcSize(content);
        Rect r = ClientWindowLayout.Apply("goapDashboard",
            new Rect(10f, 120f, Mathf.Min(760f, Screen.width - 260f),
                Mathf.Max(160f, Screen.height - 140f)), new Vector2(280f, 180f));
        UiTheme.DrawPanel(r, UiTheme.PanelBackground, true);
        GUI.Label(new Rect(r.x + 6f, r.y + 2f, r.width - 12f, 22f), "GOAP");
        GUILayout.BeginArea(new Rect(r.x, r.y + 24f, r.width, r.height - 42f));
        // The view is no taller than the text plus 24 px, so short text leaves no empty scroll
        // space.
        scroll = GUILayout.BeginScrollView(scroll,
            GUILayout.Width(r.width), GUILayout.Height(Mathf.Min(r.height - 42f, size.y + 24f)));
        // The box is at least as wide as its longest line, so wide text scrolls horizontally
        // instead of being cut off.
        GUILayout.Box(content, style, GUILayout.Width(Mathf.Max(size.x + 8f, r.width - 24f)));
        GUILayout.EndScrollView();
        GUILayout.EndArea();
        ClientWindowLayout.DrawGrip(r);
    }
}
#pragma warning restore CS0618
