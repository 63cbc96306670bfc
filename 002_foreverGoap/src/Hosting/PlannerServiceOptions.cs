using System;
using System.Collections.Generic;
using System.Diagnostics;
using forever.Goap.Protocol;

namespace forever.Goap.Hosting;

/// <summary>Construction config for a planner service: where to connect, its
/// identity, and the roles it volunteers to serve.</summary>
public sealed class PlannerServiceOptions {
    public string Host = "127.0.0.1";
    public int Port = AgentProtocol.DefaultPort;
    /// <summary>
    /// Including the process id keeps two services on one machine distinct.
    /// </summary>
    public string ServiceId = "goap-" + Environment.MachineName.ToLowerInvariant() +
        "-" + Process.GetCurrentProcess().Id;
    public List<string> Roles = new();
    /// <summary>
    /// One processor is left free, with a floor of 1 worker.
    /// </summary>
    public int Workers = Math.Max(1, Environment.ProcessorCount - 1);
    public double MetricsIntervalSeconds = 2.0;
    public double HeartbeatSeconds = 2.0;
    public double HostTimeoutSeconds = 10.0;
    public double ReconnectSeconds = 2.0;
}
