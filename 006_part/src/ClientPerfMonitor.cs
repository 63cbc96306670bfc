using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using forever.Networking.NetworkPacket;
using forever.RuntimeSupport;
using Unity.Profiling;
using UnityEngine;

/// <summary>
/// The client's own performance over a window of ReportSeconds of frames: frame times, garbage,
/// memory and the traced sections. Shown on the clientPerf key (F9) and, at the end of each window
/// in play, sent as a KPI report (packet ClientKpi): the "key=value" lines that the server's
/// ClientKpiReport.Parse reads.
/// </summary>
public sealed class ClientPerfMonitor : MonoBehaviour
{
    /// <summary>Well above the server's 20 s per account, so no report is dropped for coming too soon.</summary>
    private const double ReportSeconds = 60;
    private const float RefreshSeconds = .5f;
    private const string Window = "clientPerf";

    public static int KpiSent { get; private set; }

    /// <summary>The build and the machine as "key=value" lines: the head of a KPI report and a feedback report's system info.</summary>
    public static string SystemSummary
    {
        get
        {
            var sb = new StringBuilder(512);
            Line(sb, "clientVersion", ClientVersionInfo.ClientVersion);
            Line(sb, "netcode", N(ClientVersionInfo.NetcodeVersion));
            Line(sb, "platform", Application.platform.ToString());
            Line(sb, "os", SystemInfo.operatingSystem);
            Line(sb, "cpu", SystemInfo.processorType);
            Line(sb, "cores", N(SystemInfo.processorCount));
            Line(sb, "cpuMhz", N(SystemInfo.processorFrequency));
            Line(sb, "systemMb", N(SystemInfo.systemMemorySize));
            Line(sb, "gpu", SystemInfo.graphicsDeviceName);
            Line(sb, "gpuMb", N(SystemInfo.graphicsMemorySize));
            Line(sb, "resolution", Screen.width + "x" + Screen.height);
            Line(sb, "quality", QualitySettings.names[QualitySettings.GetQualityLevel()]);
            return sb.ToString();
        }
    }

    private readonly List<float> frameMs = new List<float>(8192);
    private readonly double[] sections = new double[FrameTrace.Count];
    private readonly ProcessTelemetry process = new ProcessTelemetry();
    private ProfilerRecorder gcAllocated;
    private double windowMs, gcBytes, dispatchMs;
    private long drags, dropped, leaks;
    private float spikeMs;
    private string spike = "";
    private bool visible;
    private float nextRefresh;
    private string text = "";
    private Vector2 scroll;

    private void OnEnable() => gcAllocated = ProfilerRecorder.StartNew(ProfilerCategory.Memory, "GC Allocated In Frame");
    private void OnDisable() => gcAllocated.Dispose();
    private void OnDestroy() => process.Dispose();

    private void Update()
    {
        KeyCode key = KeyBindings.Get("clientPerf");
        if (ClientFunctionKeys.GetKeyDown(key) && ClientInputFocus.CanUseShortcut(key)) { visible = !visible; nextRefresh = 0f; }
        Record();
        if (windowMs >= ReportSeconds * 1000.0)
        {
            if (GameClient.IsConnected && UnitySceneManager.GameState == ForeverGameState.Play) Send();
            Restart();
        }
        if (!visible || Time.unscaledTime < nextRefresh) return;
        nextRefresh = Time.unscaledTime + RefreshSeconds;
        text = Report() + "kpiSent=" + KpiSent;
    }

    /// <summary>The frame that just ended: its time, its traced sections, its garbage and pointer work.</summary>
    private void Record()
    {
        float ms = Time.unscaledDeltaTime * 1000f;
        frameMs.Add(ms);
        windowMs += ms;
        double[] last = FrameTrace.Last;
        for (int i = 0; i < sections.Length; i++) sections[i] += last[i];
        if (gcAllocated.Valid && gcAllocated.Count > 0) gcBytes += gcAllocated.LastValue;
        var pointer = ClientPointerEventGate.ForFrame(Time.frameCount - 1);
        drags += pointer.Drags; dropped += pointer.Dropped; leaks += pointer.Leaks; dispatchMs += pointer.DispatchMs;
        // The slowest frame keeps what its sections took, to tell where a spike came from.
        if (ms > spikeMs) { spikeMs = ms; spike = "frame=" + (Time.frameCount - 1) + ";ms=" + N(ms) + ";" + Sections(last, 1.0); }
    }

    private void Restart()
    {
        frameMs.Clear();
        Array.Clear(sections, 0, sections.Length);
        windowMs = gcBytes = dispatchMs = 0;
        drags = dropped = leaks = 0;
        spikeMs = 0f;
        spike = "";
    }

    private void Send()
    {
        GameClient.NetworkClient.Send(new NetworkPacket
        {
            PacketType = (int)PacketType.ClientKpi,
            Flags = (int)PacketFlags.Reliable,
            PacketData = Encoding.UTF8.GetBytes(Report())
        });
        KpiSent++;
    }

    /// <summary>The report of the window so far; percentiles by nearest rank.</summary>
    private string Report()
    {
        float[] sorted = frameMs.ToArray();
        Array.Sort(sorted);
        int frames = sorted.Length;
        double Percentile(double p) => sorted[Math.Max(0, (int)Math.Ceiling(frames * p) - 1)];
        process.Sample();
        var memory = process.Metrics().ToDictionary(pair => pair.Key, pair => pair.Value);
        var sb = new StringBuilder(SystemSummary, 2048);
        Line(sb, "window", N(windowMs / 1000.0));
        Line(sb, "fps", N(frames * 1000.0 / windowMs));
        Line(sb, "frameAvgMs", N(windowMs / frames));
        Line(sb, "frameP50Ms", N(Percentile(.5)));
        Line(sb, "frameP95Ms", N(Percentile(.95)));
        Line(sb, "frameP99Ms", N(Percentile(.99)));
        Line(sb, "frameMaxMs", N(sorted[frames - 1]));
        Line(sb, "gcAllocKb", N(gcBytes / 1024.0 / frames));
        Line(sb, "managedMb", N(memory["process_managed_mb"]));
        Line(sb, "processMb", N(memory["process_working_set_mb"]));
        Line(sb, "sections", Sections(sections, 1.0 / frames));
        Line(sb, "clientUptimeSeconds", N(Time.realtimeSinceStartup));
        Line(sb, "inputSummary", "drags=" + drags + ";dropped=" + dropped + ";leaks=" + leaks + ";dispatchMs=" + N(dispatchMs));
        Line(sb, "spikeContext", spike);
        return sb.ToString();
    }

    /// <summary>The traced sections' milliseconds times scale, those that took any time: "name:ms,…".</summary>
    private static string Sections(double[] values, double scale) =>
        string.Join(",", FrameTrace.Names.Select((name, i) => (name, ms: values[i] * scale))
            .Where(section => section.ms >= .005).Select(section => section.name + ":" + N(section.ms)));

    /// <summary>One line; a line break inside the value would end it early, so it becomes a space.</summary>
    private static void Line(StringBuilder sb, string key, string value) =>
        sb.Append(key).Append('=').Append(value.Replace('\r', ' ').Replace('\n', ' ')).Append('\n');

    private static string N(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    private void OnGUI()
    {
        if (!visible || text.Length == 0) return;
        float width = Mathf.Min(360f, Screen.width - 24f);
        ServerPerfPanel.DrawTextWindow(Window, new Rect(Screen.width - width - 12f, 48f, width, Mathf.Min(520f, Screen.height - 96f)),
            Localization.Ui("client_perf_title"), text, ref scroll);
    }
}
