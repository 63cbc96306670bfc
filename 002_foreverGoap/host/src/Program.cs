/*
 * Reads the command line into a map of option names to text, then starts either the authoritative
 * AgentHost (plus any in-process planner services) or a single planner service. It logs a status
 * line every few seconds until a stop signal arrives. Option names are checked against a fixed
 * list, and numbers parse with the invariant culture. Any ArgumentException raised during parsing
 * or startup ends with the usage text and exit code 2. On stop, planners are disposed before the
 * host is stopped, and every log line starts with the local time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using forever.Goap.Agents;
using forever.Goap.Authority;
using forever.Goap.Protocol;
using forever.Terrain;

namespace forever.Goap.Hosting;

/// <summary>
/// The GOAP settlement server's start. "host" runs the authoritative AgentHost on the planet
/// terrain (optionally with planner services in the same process); "planner" runs one planner
/// service that joins a host. Both run until Ctrl+C or SIGTERM.
/// </summary>
public static class Program
{
    /// <summary>
    /// Every accepted option name, without its leading dashes; Options rejects any other name.
    /// </summary>
    static readonly string[] Names =
    {
        "catalog", "seed", "radius", "hours", "bind", "port", "mode", "planners", "bc", "journal",
        "status-seconds", "host", "roles", "workers"
    };

    const string Usage = """
        usage: foreverGoapHost host [--port 7790] [--bind 127.0.0.1] [--mode city|dynamic|thematic]
                                    [--planners N] [--seed 0] [--radius 97000] [--hours 8]
                                    [--bc bc-options.json [--journal goap-world-SEED.journal]]
                                    [--catalog DIR] [--status-seconds 5]
               foreverGoapHost planner [--host 127.0.0.1] [--port 7790] [--roles a,b] [--workers N]
                                    [--catalog DIR]
        """;

    public static int Main(string[] args)
    {
        try
        {
            // The command word must come first, and everything after it is read as --name value
            // pairs.
            if (args.Length == 0 || args[0] is not ("host" or "planner")) throw new ArgumentException("host or planner?");
            return Run(args[0], Options(args.Skip(1).ToArray()));
        }
        catch (ArgumentException e)
        {
            Console.Error.WriteLine(e.Message);
            Console.Error.WriteLine(Usage);
            // Exit code 2 marks a usage error, as distinct from the 0 returned after a normal
            // stop.
            return 2;
        }
    }

    static int Run(string command, Dictionary<string, string> options)
    {
        // Ctrl+C and SIGTERM only set this event and cancel the default termination, so the wait
        // loops below can end and shut down in order.
        using var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; stop.Set(); });
        // The wait timeout is also the status interval: with --status-seconds 5 a line is logged
        // every 5 seconds, and Wait returns true as soon as stop is set.
        double seconds = Number(options, "status-seconds", 5);
        if (command == "planner")
        {
            using var planner = StartPlanner(options, Log);
            while (!stop.Wait(TimeSpan.FromSeconds(seconds)))
                Log(FormattableString.Invariant($"[GOAP] planner connected={planner.Connected} units={planner.LeasedUnits}"));
            return 0;
        }
        // The host is started first, so its Port is known before the in-process planners are
        // pointed at it.
        var host = StartHost(options, Log);
        // In-process planners reach the host through loopback when it binds every address.
        var local = new Dictionary<string, string>(options)
        {
            ["host"] = options.GetValueOrDefault("bind", "127.0.0.1") == "0.0.0.0" ? "127.0.0.1" : options.GetValueOrDefault("bind", "127.0.0.1"),
            ["port"] = host.Port.ToString(CultureInfo.InvariantCulture)
        };
        // --planners 3 starts three planners that share the local options. The count is truncated
        // from the parsed double, and a negative count throws from Enumerable.Range, which Main
        // reports as a usage error.
        var planners = Enumerable.Range(0, (int)Number(options, "planners", 0)).Select(_ => StartPlanner(local, Log)).ToList();
        // One window is kept across all loop turns and passed to every StatusLine call.
        var window = new RejectReasonWindow();
        while (!stop.Wait(TimeSpan.FromSeconds(seconds)))
            if (host.LatestDashboard is { } dashboard) Log(StatusLine(dashboard, window, seconds));
        foreach (var planner in planners) planner.Dispose();
        host.Stop(true);
        Log("[GOAP] host stopped");
        return 0;
    }

    /// <summary>Catalog, terrain adapter, world, settlement store (Business Central behind a
    /// journal when an options file is given, else none) and the started host.</summary>
    public static AgentHost StartHost(IReadOnlyDictionary<string, string> options, Action<string> log)
    {
        var catalog = Catalog(options);
        // The seed is truncated to int and also names the default journal, e.g. seed 42 gives
        // goap-world-42.journal.
        int seed = (int)Number(options, "seed", 0);
        var parameters = new WorldParameters { Seed = seed };
        // The radius of WorldParameters is the fallback, so it stays unchanged unless --radius is
        // given.
        parameters.Radius = Number(options, "radius", parameters.Radius);
        var clock = new WorldClock { ElapsedHours = Number(options, "hours", 8) };
        var world = new AgentWorld(catalog, new TerrainWorldAdapter(catalog, parameters, clock), new AgentWorldOptions());
        // With --bc, the Business Central store is wrapped in a journal; without it, the store is
        // null.
        ISettlementStore? store = options.TryGetValue("bc", out var bc)
            ? new JournaledSettlementStore(new BusinessCentralSettlementStore(BusinessCentralOptions.Load(bc), seed),
                options.GetValueOrDefault("journal", $"goap-world-{seed}.journal"), seed)
            : null;
        var hostOptions = new AgentHostOptions();
        hostOptions.BindAddress = options.GetValueOrDefault("bind", hostOptions.BindAddress);
        hostOptions.Port = (int)Number(options, "port", hostOptions.Port);
        // Mode keeps the AgentHostOptions default unless --mode is given, and an unparseable value
        // is a usage error.
        if (options.TryGetValue("mode", out var mode) && !PartitionModes.TryParse(mode, out hostOptions.Mode))
            throw new ArgumentException("unknown partition mode " + mode);
        var host = new AgentHost(world, store!, hostOptions, log);
        // The host is already running when it is returned, and the caller owns stopping it.
        host.Start();
        return host;
    }

    public static PlannerService StartPlanner(IReadOnlyDictionary<string, string> options, Action<string> log)
    {
        var plannerOptions = new PlannerServiceOptions();
        plannerOptions.Host = options.GetValueOrDefault("host", plannerOptions.Host);
        plannerOptions.Port = (int)Number(options, "port", plannerOptions.Port);
        plannerOptions.Workers = (int)Number(options, "workers", plannerOptions.Workers);
        if (options.TryGetValue("roles", out var roles))
            plannerOptions.Roles = roles.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        // Each planner loads its own catalog from the same --catalog option that the host reads.
        var service = new PlannerService(new AgentBrains(Catalog(options)), plannerOptions, log);
        service.Start();
        return service;
    }

    /// <summary>World hours, settlements, residents and how many are busy, buildings, the first
    /// settlement's stock, units, intents, each service's leased units, then the reject window.</summary>
    public static string StatusLine(GoapDashboardPacket dashboard, RejectReasonWindow window, double seconds)
    {
        // A metric the host didn't report reads as 0.
        double Metric(string key) => dashboard.HostMetrics.TryGetValue(key, out var value) ? value : 0;
        // An agent counts as working when its activity is anything other than empty, idle,
        // sleeping or resting.
        int working = dashboard.Agents.Count(a => a.Activity is not ("" or "idle" or "sleeping" or "resting"));
        var services = dashboard.Services.Select(s => s.ServiceId + ":" + s.Units.ToString(CultureInfo.InvariantCulture));
        var text = new StringBuilder()
            .Append(FormattableString.Invariant($"[GOAP] status hours={dashboard.ElapsedHours:0.00} settlements={Metric("settlements")} residents={Metric("residents")} working={working} "))
            .Append(FormattableString.Invariant($"buildings={dashboard.Settlements.Sum(s => s.Buildings)}(+{dashboard.Settlements.Sum(s => s.UnderConstruction)}) "))
            .Append(FormattableString.Invariant($"stock={dashboard.Settlements.FirstOrDefault()?.Stock ?? "-"} units={Metric("units")}({Metric("units_unassigned")} free) "))
            .Append(FormattableString.Invariant($"intents={Metric("intents_accepted")}/{Metric("intents_rejected")} services={string.Join(",", services.DefaultIfEmpty("none"))} "));
        // The window is updated with this dashboard's metrics before its text is appended.
        window.Update(dashboard.HostMetrics);
        window.AppendTo(text, seconds);
        return text.ToString();
    }

    /// <summary>The catalog's definition with the construction modules (the directory's
    /// construction_modules.json, else the project's fixed catalog); its catalog version is still
    /// that of the files, which host and planners compare at Hello.</summary>
    public static VersionedGoapDefinition Definition(IReadOnlyDictionary<string, string> options) =>
        VersionedGoapDefinition.LoadDirectoryWithConstructionModules(options.GetValueOrDefault("catalog") ?? AgentCatalog.FindDefaultDirectory()
            ?? throw new ArgumentException("no catalog directory found; give --catalog DIR"));

    static AgentCatalog Catalog(IReadOnlyDictionary<string, string> options) => Definition(options).CreateCatalog();

    static Dictionary<string, string> Options(string[] args)
    {
        var options = new Dictionary<string, string>(StringComparer.Ordinal);
        for (int i = 0; i < args.Length; i += 2)
        {
            // A token without "--" gets an empty name, which is never in Names, so it is rejected.
            string name = args[i].StartsWith("--", StringComparison.Ordinal) ? args[i][2..] : "";
            // A name with no value after it is rejected, e.g. a trailing --seed.
            if (!Names.Contains(name) || i + 1 >= args.Length) throw new ArgumentException("bad option " + args[i]);
            // When an option is repeated, its last value wins.
            options[name] = args[i + 1];
        }
        return options;
    }

    /// <summary>
    /// A missing option gives the fallback, while one that is present but unparseable is a usage
    /// error, e.g. --port abc.
    /// </summary>
    static double Number(IReadOnlyDictionary<string, string> options, string name, double fallback) =>
        !options.TryGetValue(name, out var text) ? fallback
        : double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value
        : throw new ArgumentException($"--{name} needs a number, not {text}");

    /// <summary>
    /// Every line is prefixed with the local wall-clock time to the second.
    /// </summary>
    static void Log(string line) => Console.WriteLine(DateTime.Now.ToString("HH:mm:ss ", CultureInfo.InvariantCulture) + line);
}
