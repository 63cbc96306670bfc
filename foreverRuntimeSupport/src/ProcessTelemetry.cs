using System;
using System.Collections.Generic;
using System.Diagnostics;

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
