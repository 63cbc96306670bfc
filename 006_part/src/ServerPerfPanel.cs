using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using forever.RuntimeSupport;
using forever.UnityLogger;
using UnityEngine;

/// <summary>
/// The game server's status (packet ServerPerf, a ServerPerfSample): players online and the
/// simulation speed for the HUD and, on the serverPerf key (F8) for clients with ui.perf.server,
/// a window with every status figure and the server's process metrics.
/// </summary>
public class ServerPerfPanel : MonoBehaviour
{
    private const double StaleSeconds = 10;
    private const float RefreshSeconds = .5f;
    private const string Window = "serverPerf";

    /// <summary>Written by Receive, which may run off the main thread; read whole by Update.</summary>
    private static ServerPerfSample latest;
    private static long receivedAt;
    private static int samples;
    private static bool visible;
    private ServerPerfSample shown;
    private float nextRefresh;
    private string text = "";
    private Vector2 scroll;

    public static bool IsVisible => visible && ClientPermissions.Has(ClientPermissions.ServerPerfUi);
    public static int SamplesReceived => Volatile.Read(ref samples);
    /// <summary>
    /// The last sample's status figures, replaced whole. When the sample carried process metrics,
    /// "processes" says how many, so what the server handed this client shows in one place.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Status { get; private set; } = new Dictionary<string, string>();
    /// <summary>No sample yet, or none for StaleSeconds.</summary>
    public static bool StatusIsStale
    {
        get
        {
            long at = Interlocked.Read(ref receivedAt);
            return at == 0 || (Stopwatch.GetTimestamp() - at) / (double)Stopwatch.Frequency > StaleSeconds;
        }
    }
    /// <summary>The speed factor as "1.5×"; text that is no number is shown as it came.</summary>
    public static string SimulationSpeedText
    {
        get
        {
            if (!Status.TryGetValue("simSpeed", out string value)) return "–";
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double factor)
                ? factor.ToString("0.##", CultureInfo.InvariantCulture) + "×" : value;
        }
    }

    public sealed class ProcessTable { public List<KeyValuePair<string, double>> Rows; }
    /// <summary>The process metrics of the last sample, by name; empty when it carried none.</summary>
    public ProcessTable ProcessSnapshot { get; private set; }

    public static string StatusValue(string key) => Status.TryGetValue(key, out string value) ? value : "–";

    public static void Receive(byte[] payload)
    {
        try
        {
            ServerPerfSample sample = ServerPerfSample.Decode(payload);
            var status = new Dictionary<string, string>(sample.Status, StringComparer.Ordinal);
            if (sample.Processes != null) status["processes"] = sample.Processes.Count.ToString(CultureInfo.InvariantCulture);
            Status = status;
            Volatile.Write(ref latest, sample);
            Interlocked.Exchange(ref receivedAt, Stopwatch.GetTimestamp());
            Interlocked.Increment(ref samples);
        }
        catch (FormatException error) { UnityLogger.Warn("[ServerPerf] Invalid sample: " + error.Message); }
    }

    public void SetVisible(bool show)
    {
        visible = show;
        nextRefresh = 0f;
    }

    private void Update()
    {
        ServerPerfSample sample = Volatile.Read(ref latest);
        if (sample != null && sample != shown)
        {
            shown = sample;
            ProcessSnapshot = new ProcessTable
            {
                Rows = sample.Processes == null ? new List<KeyValuePair<string, double>>()
                    : sample.Processes.OrderBy(row => row.Key, StringComparer.Ordinal).ToList()
            };
        }
        KeyCode key = KeyBindings.Get("serverPerf");
        if (ClientFunctionKeys.GetKeyDown(key) && ClientInputFocus.CanUseShortcut(key)) SetVisible(!visible);
        if (!IsVisible || Time.unscaledTime < nextRefresh) return;
        nextRefresh = Time.unscaledTime + RefreshSeconds;
        text = Describe();
    }

    private string Describe()
    {
        var sb = new StringBuilder(1024);
        foreach (var pair in Status.OrderBy(pair => pair.Key, StringComparer.Ordinal))
            sb.Append(pair.Key).Append(": ").Append(pair.Value).Append('\n');
        if (StatusIsStale) sb.Append(Localization.Ui("ServerStatusStale")).Append('\n');
        if (ProcessSnapshot != null && ProcessSnapshot.Rows.Count > 0)
        {
            sb.Append("— ").Append(Localization.Ui("server_perf_processes")).Append(" —\n");
            foreach (var row in ProcessSnapshot.Rows)
                sb.Append(row.Key).Append(": ").Append(row.Value.ToString("0.##", CultureInfo.InvariantCulture)).Append('\n');
        }
        sb.Append(Localization.Ui("server_perf_samples")).Append(": ").Append(SamplesReceived);
        return sb.ToString();
    }

    private void OnGUI()
    {
        if (!IsVisible || UnitySceneManager.GameState != ForeverGameState.Play) return;
        float width = Mathf.Min(340f, Screen.width - 24f);
        DrawTextWindow(Window, new Rect(Screen.width - width - 12f, 120f, width, Mathf.Min(420f, Screen.height - 140f)),
            Localization.Ui("server_perf_title"), text, ref scroll);
    }

    /// <summary>A movable window of plain text under a title, as the server and client perf overlays show.</summary>
    internal static void DrawTextWindow(string id, Rect defaultRect, string title, string text, ref Vector2 scroll)
    {
        Rect rect = ClientWindowLayout.Apply(id, defaultRect, new Vector2(220f, 160f));
        UiTheme.DrawPanel(rect);
        GUI.Label(new Rect(rect.x + 6f, rect.y + 2f, rect.width - 12f, 22f), title);
        GUILayout.BeginArea(new Rect(rect.x + 6f, rect.y + 24f, rect.width - 12f, rect.height - 42f));
        scroll = GUILayout.BeginScrollView(scroll);
        GUILayout.Label(text);
        GUILayout.EndScrollView();
        GUILayout.EndArea();
        ClientWindowLayout.DrawGrip(rect);
    }
}
