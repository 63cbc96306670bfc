using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace forever.RuntimeSupport;

/// <summary>
/// Samples this process's CPU share and memory. Sample takes a new reading; Metrics gives the
/// figures of the last one (CPU as the share of all cores since the reading before).
/// </summary>
public sealed class ProcessTelemetry : IDisposable
{
    private readonly Process process = Process.GetCurrentProcess();
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private TimeSpan lastCpu;
    private double lastSeconds;
    private readonly Dictionary<string, double> values = new Dictionary<string, double>(StringComparer.Ordinal);

    public void Sample()
    {
        process.Refresh();
        TimeSpan cpu = process.TotalProcessorTime;
        double seconds = clock.Elapsed.TotalSeconds;
        if (seconds > lastSeconds)
            values["process_cpu_pct"] = 100.0 * (cpu - lastCpu).TotalSeconds / ((seconds - lastSeconds) * Environment.ProcessorCount);
        lastCpu = cpu; lastSeconds = seconds;
        values["process_working_set_mb"] = process.WorkingSet64 / 1048576.0;
        values["process_private_mb"] = process.PrivateMemorySize64 / 1048576.0;
        values["process_managed_mb"] = GC.GetTotalMemory(false) / 1048576.0;
        values["process_threads"] = process.Threads.Count;
    }

    public IEnumerable<KeyValuePair<string, double>> Metrics() => new Dictionary<string, double>(values, StringComparer.Ordinal);

    public void Dispose() => process.Dispose();
}

/// <summary>
/// The game server's status for its players (packet ServerPerf), in the JSON form of Wire.
/// Status holds the figures every player sees by name, as text: "players" (players online) and
/// "simSpeed" (the simulation's speed factor, an invariant number), and whatever else the server
/// adds. Processes, only for clients with the permission ui.perf.server and otherwise null, are
/// the metrics of the server's ProcessTelemetry.
/// </summary>
public sealed class ServerPerfSample : WireMessage<ServerPerfSample>
{
    public Dictionary<string, string> Status { get; set; } = new Dictionary<string, string>(StringComparer.Ordinal);
    public Dictionary<string, double>? Processes { get; set; }

    internal override bool Valid() =>
        Status != null && Status.Count <= 64 && Status.All(p => Name(p.Key) && Wire.Text(p.Value, 200))
        && (Processes == null || Processes.Count <= 64 && Processes.All(p => Name(p.Key) && Wire.Finite(p.Value)));

    static bool Name(string key) => key.Length > 0 && Wire.Text(key, 64);
}
