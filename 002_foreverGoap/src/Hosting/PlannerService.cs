/*
 * Runs an outbound client that connects over TCP to a planning host, announces its roles and
 * worker count, and plans the units the host leases to it. A connector thread reconnects, sends
 * heartbeats and metrics, and closes the channel when an accepted host falls silent too long.
 * Messages arrive on the channel's reader thread and update a shared table of unit slots keyed by
 * unit. Grants replace slots, and facts queue a slot only when their epoch matches it. Worker
 * threads drain one shared queue: they feed results to the brains, plan the newest facts and send
 * the intents back over the current channel. Nothing runs until Start, and Dispose stops the
 * threads and the process telemetry.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using forever.Goap.Agents;
using forever.Goap.Protocol;
using forever.RuntimeSupport;

namespace forever.Goap.Hosting;

/// <summary>
/// Outbound pool member. Connects to the host, advertises explicit roles and worker
/// capacity, receives epoch-fenced unit leases, and plans each leased unit on worker threads.
/// </summary>
public sealed class PlannerService : IDisposable
{
    /// <summary>
    /// When the host regrants a key, its slot is replaced rather than reused, so a worker still
    /// holding the old object sees Revoked and sends nothing.
    /// </summary>
    private readonly ConcurrentDictionary<string, UnitSlot> slots = new(StringComparer.Ordinal);
    /// <summary>
    /// Shared by all workers; a slot sits in it at most once at a time, guarded by
    /// UnitSlot.Scheduled.
    /// </summary>
    private readonly BlockingCollection<UnitSlot> ready = new();
    private readonly AgentBrains brains;
    private readonly PlannerServiceOptions options;
    private readonly Action<string> log;
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private readonly List<Thread> workers = new();
    private Thread? connector;
    /// <summary>
    /// Read without locks by the workers and the connector; null while no connection is assigned.
    /// </summary>
    private volatile AgentChannel? channel;
    private volatile bool running, disposed;
    /// <summary>
    /// Clock milliseconds of the last message from the host, or of the last connect; the connector
    /// compares it against HostTimeoutSeconds.
    /// </summary>
    private long lastSeenMs;
    private long factsReceived;
    private long factsSuperseded;
    private long decideTicks;
    private long decideCount;
    private long connects;
    private int busyWorkers;
    private readonly ProcessTelemetry processTelemetry = new();
    private readonly object processGate = new();
    /// <summary>
    /// Clock seconds when the next process sample is due; guarded by processGate because
    /// BuildMetrics runs both on the connector and for Snapshot callers.
    /// </summary>
    private double nextProcessSample;

    public PlannerService(AgentBrains brains, PlannerServiceOptions? options = null,
        Action<string>? log = null)
    {
        this.brains = brains;
        this.options = options ?? new PlannerServiceOptions();
        this.log = log ?? (_ => { });
    }

    public string ServiceId => options.ServiceId;
    public bool Connected { get; private set; }
    public string Mode { get; private set; } = "";
    public int LeasedUnits => slots.Count(s => !s.Value.Revoked);
    public IReadOnlyCollection<string> LeasedKeys =>
        slots.Where(s => !s.Value.Revoked).Select(s => s.Key).ToList();
    public long Connects => Interlocked.Read(ref connects);
    public BrainMetrics Metrics => brains.Metrics;
    public IReadOnlyDictionary<string, double> Snapshot() => BuildMetrics().Values;

    /// <summary>
    /// Starts at least one worker even when Workers is zero or negative, then starts the connector.
    /// A second call does nothing, and a call after Dispose throws.
    /// </summary>
    public void Start()
    {
        if (disposed) throw new ObjectDisposedException(nameof(PlannerService));
        if (running) return;
        running = true;
        for (var i = 0; i < Math.Max(1, options.Workers); i++)
        {
            var worker = new Thread(WorkerLoop) { IsBackground = true, Name = $"goap-planner-{i}" };
            workers.Add(worker);
            worker.Start();
        }
        connector = new Thread(ConnectLoop) { IsBackground = true, Name = "goap-planner-connect" };
        connector.Start();
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        // Closing the channel and completing the queue let the workers leave
        // GetConsumingEnumerable. Each join waits at most two seconds, so a thread still inside
        // Decide can outlive Dispose.
        if (running)
        {
            running = false;
            channel?.Close(null);
            ready.CompleteAdding();
            foreach (var worker in workers) worker.Join(2000);
            connector?.Join(2000);
        }
        // Runs even if Start was never called; the lock keeps it from overlapping a sample taken
        // in BuildMetrics.
        lock (processGate) processTelemetry.Dispose();
    }

    /// <summary>
    /// Polls every 50 ms, and heartbeats and metrics each keep their own schedule. Both schedules
    /// start at zero, so each message goes out on the first pass.
    /// </summary>
    private void ConnectLoop()
    {
        double nextBeat = 0, nextMetrics = 0;
        while (running)
        {
            var current = channel;
            if (current is null || current.IsClosed)
            {
                // A channel that was assigned and is now closed means the connection dropped, so
                // the old leases are discarded before reconnecting.
                if (current is not null) Lost();
                if (!TryConnect()) { Sleep(options.ReconnectSeconds); continue; }
            }
            var now = clock.Elapsed.TotalSeconds;
            // The timeout applies only after Welcome has accepted the service. For example, with
            // HostTimeoutSeconds 10, a gap over 10000 ms closes the channel, and the next pass
            // calls Lost and reconnects.
            if (Connected && clock.ElapsedMilliseconds - Interlocked.Read(ref lastSeenMs) >
                options.HostTimeoutSeconds * 1000)
            {
                log($"[GOAP] host {options.Host}:{options.Port} timed out");
                channel?.Close(null);
                continue;
            }
            if (now >= nextBeat)
            {
                nextBeat = now + options.HeartbeatSeconds;
                channel?.Send(new HeartbeatMessage { SentAtMs = clock.ElapsedMilliseconds });
            }
            if (now >= nextMetrics)
            {
                nextMetrics = now + options.MetricsIntervalSeconds;
                channel?.Send(BuildMetrics());
            }
            Thread.Sleep(50);
        }
    }

    /// <summary>
    /// Any exception while connecting or starting the channel returns false. The waiting message is
    /// logged on every failure until the first accepted join, and failed reconnects after that stay
    /// quiet.
    /// </summary>
    private bool TryConnect()
    {
        try
        {
            var client = new TcpClient();
            client.Connect(options.Host, options.Port);
            // Assign the channel before the reader starts so the host's immediate unit leases
            // cannot race ahead of it and find nowhere to go.
            var next = new AgentChannel(client, OnMessage,
                (_, ex) => { if (ex is not null && running) log($"[GOAP] host connection closed: {ex.Message}"); });
            // Resets the timeout clock so that time spent disconnected does not count against the
            // new connection.
            Interlocked.Exchange(ref lastSeenMs, clock.ElapsedMilliseconds);
            channel = next;
            next.Start("goap-planner");
            next.Send(new HelloMessage
            {
                ServiceId = options.ServiceId,
                Roles = options.Roles.ToList(),
                Workers = Math.Max(1, options.Workers),
                CatalogVersion = brains.Catalog.Version,
            });
            return true;
        }
        catch (Exception ex)
        {
            if (Connects == 0) log($"[GOAP] waiting for host {options.Host}:{options.Port} ({ex.Message})");
            return false;
        }
    }

    /// <summary>
    /// Marks every slot revoked before clearing the table, so a worker that is mid-plan skips
    /// sending its intents.
    /// </summary>
    private void Lost()
    {
        if (Connected)
            log($"[GOAP] lost host {options.Host}:{options.Port}; dropping {slots.Count} leases and reconnecting");
        Connected = false;
        channel = null;
        foreach (var slot in slots.Values) slot.Revoked = true;
        slots.Clear();
        brains.ForgetPendingCommands();
    }

    /// <summary>
    /// Runs on the channel's reader thread; any message at all counts as host activity for the
    /// timeout.
    /// </summary>
    private void OnMessage(AgentChannel source, AgentMessage message)
    {
        Interlocked.Exchange(ref lastSeenMs, clock.ElapsedMilliseconds);
        switch (message)
        {
            case WelcomeMessage welcome:
                if (!welcome.Accepted)
                {
                    log($"[GOAP] host rejected service '{options.ServiceId}': {welcome.Reason}");
                    source.Close(null);
                    return;
                }
                Connected = true;
                Mode = welcome.Mode;
                Interlocked.Increment(ref connects);
                log($"[GOAP] service '{options.ServiceId}' joined host '{welcome.HostId}' " +
                    $"(mode {welcome.Mode}, {options.Workers} workers, roles {(options.Roles.Count == 0 ? "all" : string.Join(",", options.Roles))})");
                break;

            case AssignMessage assignment:
                // Revocations are applied before grants, so a key that is both revoked and granted
                // in one message ends up leased.
                foreach (var key in assignment.Revoked)
                    if (slots.TryRemove(key, out var old)) old.Revoked = true;
                foreach (var lease in assignment.Granted)
                {
                    // A regranted key gets a fresh slot with the new epoch. Facts still waiting on
                    // the old slot are never planned, because Process returns once Revoked is set.
                    if (slots.TryRemove(lease.Key, out var old)) old.Revoked = true;
                    slots[lease.Key] = new UnitSlot { Key = lease.Key, Epoch = lease.Epoch };
                }
                break;

            case FactsMessage facts:
                Interlocked.Increment(ref factsReceived);
                // Facts are counted even when they are ignored. For example, with a slot at epoch
                // 3, facts tagged epoch 2 are dropped.
                if (!slots.TryGetValue(facts.UnitKey, out var slot) || slot.Epoch != facts.Epoch) break;
                // A newer snapshot supersedes one still queued, so planning only ever judges
                // current facts.
                if (Interlocked.Exchange(ref slot.Latest, facts) is not null)
                    Interlocked.Increment(ref factsSuperseded);
                Schedule(slot);
                break;

            case ResultMessage result:
                // Command feedback for a unit without a current slot still goes to the brains.
                if (!slots.TryGetValue(result.UnitKey, out var owner))
                {
                    // Zero is passed for the hours because there is no slot to take LastHours
                    // from.
                    brains.OnResult(result, 0);
                    break;
                }
                owner.Results.Enqueue(result);
                Schedule(owner);
                break;
        }
    }

    /// <summary>
    /// The compare-exchange from 0 to 1 lets only the first caller enqueue; later facts or results
    /// wait in the slot for the pass already due. Once CompleteAdding has run, Add throws, and the
    /// exception is swallowed during shutdown.
    /// </summary>
    private void Schedule(UnitSlot slot)
    {
        if (Interlocked.CompareExchange(ref slot.Scheduled, 1, 0) != 0) return;
        try { ready.Add(slot); }
        catch (InvalidOperationException) { }
    }

    private void WorkerLoop()
    {
        try
        {
            // Ends when the queue has been completed and drained.
            foreach (var slot in ready.GetConsumingEnumerable())
            {
                Interlocked.Increment(ref busyWorkers);
                try { Process(slot); }
                catch (Exception ex) { log($"[GOAP] planning unit {slot.Key} failed: {ex}"); }
                finally
                {
                    Interlocked.Decrement(ref busyWorkers);
                    // Clearing Scheduled before re-checking for work covers a message that arrived
                    // during Process, saw Scheduled still at 1 and did not enqueue; this re-check
                    // picks that work up.
                    Volatile.Write(ref slot.Scheduled, 0);
                    if ((Volatile.Read(ref slot.Latest) is not null || !slot.Results.IsEmpty) && !slot.Revoked)
                        Schedule(slot);
                }
            }
        }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Results are applied first, with the hours of the previously planned facts, so Decide sees
    /// the latest command feedback. Taking Latest by Exchange leaves null behind, so a snapshot
    /// arriving meanwhile sets it again and triggers another pass.
    /// </summary>
    private void Process(UnitSlot slot)
    {
        while (slot.Results.TryDequeue(out var result)) brains.OnResult(result, slot.LastHours);
        var facts = Interlocked.Exchange(ref slot.Latest, null);
        if (facts is null || slot.Revoked) return;
        slot.LastHours = facts.ElapsedHours;
        var stopwatch = Stopwatch.GetTimestamp();
        var intents = brains.Decide(facts);
        Interlocked.Add(ref decideTicks, Stopwatch.GetTimestamp() - stopwatch);
        Interlocked.Increment(ref decideCount);
        var current = channel;
        // Checked again after Decide, because the lease may be revoked or the connection lost
        // while planning.
        if (current is null || slot.Revoked) return;
        foreach (var intent in intents) current.Send(intent);
    }

    private MetricsMessage BuildMetrics()
    {
        var message = new MetricsMessage { ServiceId = options.ServiceId };
        lock (processGate)
        {
            // Takes a process sample at most once per second, however often metrics are built.
            if (clock.Elapsed.TotalSeconds >= nextProcessSample)
            {
                processTelemetry.Sample(); nextProcessSample = clock.Elapsed.TotalSeconds + 1;
            }
            foreach (var process in processTelemetry.Metrics()) message.Values[process.Key] = process.Value;
            // nextProcessSample - 1 is the time of the last sample. For example, a sample at 10.0
            // s sets the next one due at 11.0, and a build at 10.4 reports 0.4.
            message.Values["process_sample_age_s"] = Math.Max(0, clock.Elapsed.TotalSeconds
                - (nextProcessSample - 1));
        }
        var brain = brains.Metrics;
        var calls = Interlocked.Read(ref decideCount);
        message.Values["workers"] = Math.Max(1, options.Workers);
        message.Values["busy_workers"] = Volatile.Read(ref busyWorkers);
        message.Values["units"] = LeasedUnits;
        message.Values["queue"] = ready.Count;
        // Decide probes and postcondition-cooldown suppressions bypass A*; planner efficiency is
        // therefore measured against calls that actually planned, not raw Decide calls.
        message.Values["plan_evaluations"] = calls - brain.ProbedCalls - brain.CooledCalls;
        message.Values["facts"] = Interlocked.Read(ref factsReceived);
        message.Values["facts_superseded"] = Interlocked.Read(ref factsSuperseded);
        message.Values["decide_calls"] = calls;
        // Converts Stopwatch ticks to milliseconds per call, rounded to three decimals; it is zero
        // before the first call.
        message.Values["decide_ms_avg"] = calls == 0 ? 0 :
            Math.Round(Interlocked.Read(ref decideTicks) * 1000.0 / Stopwatch.Frequency / calls, 3);
        message.Values["plans"] = brain.Plans;
        message.Values["plan_ms_total"] = Math.Round(brain.PlanMilliseconds, 1);
        message.Values["expanded_nodes"] = brain.ExpandedNodes;
        message.Values["intents"] = brain.Intents;
        message.Values["plan_failures"] = brain.Failures;
        message.Values["intents_held_unprocessed"] = brain.HeldUnprocessedIntents;
        return message;
    }

    /// <summary>
    /// Sleeps in slices of up to 100 ms so Dispose is noticed quickly. For example, 2.5 s becomes
    /// 25 slices, fewer if running turns false.
    /// </summary>
    private void Sleep(double seconds)
    {
        for (var ms = (int)(seconds * 1000); running && ms > 0; ms -= 100)
            Thread.Sleep(Math.Min(ms, 100));
    }

    /// <summary>
    /// Latest holds only the newest snapshot that has not been planned. Scheduled is 1 while the
    /// slot is queued or being processed, and LastHours keeps the hours of the last planned facts
    /// for applying results.
    /// </summary>
    private sealed class UnitSlot
    {
        public string Key = "";
        public long Epoch;
        public readonly ConcurrentQueue<ResultMessage> Results = new();
        public FactsMessage? Latest;
        public double LastHours;
        public int Scheduled;
        public volatile bool Revoked;
    }
}
