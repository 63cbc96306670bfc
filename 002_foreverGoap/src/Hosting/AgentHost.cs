/*
 * Runs one simulation world on a dedicated thread and accepts planner-service TCP connections on a
 * second thread. Network messages, posted actions and persistence outcomes are all queued and then
 * applied by the simulation loop, which owns the world, the sessions and the routing dictionaries.
 * Saves and domain checkpoints run as chained thread-pool continuations on one or two ordered
 * lanes. Finished checkpoints are reported back through an interlocked token/status pair and a
 * wake event, and other persistence results come back through a completion queue. Start must run
 * first, and the world neither ticks, saves nor accepts persistent mutations until LoadStore
 * succeeds. Stop joins the simulation thread, waits for both lanes, and then may write a final
 * snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace forever.Goap.Hosting
{
public sealed class AgentHost : System.IDisposable
{
    readonly forever.Goap.Agents.AgentWorld world;
    readonly forever.Goap.Agents.ISettlementStore store;
    readonly AgentHostOptions options;
    readonly System.Action<string> log;

    /// <summary>
    /// Filled from any thread (Post, channel callbacks, PostPersistentMutation) and drained only by
    /// SimulationLoop. Draining pauses while a checkpoint is pending, a mutation snapshot is being
    /// saved, or the host has faulted, so queued work is held until then rather than dropped.
    /// </summary>
    readonly System.Collections.Concurrent.ConcurrentQueue<System.Action> inbox
        = new System.Collections.Concurrent.ConcurrentQueue<System.Action>();
    /// <summary>
    /// Persistence workers put follow-up actions here so that flag and Dirty changes happen on the
    /// simulation thread. The loop drains this queue first in every iteration, before it decides
    /// whether to resume a checkpoint, drain the inbox or tick.
    /// </summary>
    readonly System.Collections.Concurrent.ConcurrentQueue<System.Action> persistenceCompletions
        = new System.Collections.Concurrent.ConcurrentQueue<System.Action>();
    /// <summary>
    /// Guards both lane tails and the queue-wait statistics. EnqueuePersistence replaces a tail
    /// under this lock, and Stop reads both tails under it so it waits on the latest ones.
    /// </summary>
    readonly object persistenceQueueGate = new object();
    /// <summary>
    /// Set by each checkpoint completion and by Stop. While a checkpoint is pending the loop waits
    /// on this event instead of sleeping, so a durable result is handled before the tick interval
    /// would otherwise end.
    /// </summary>
    readonly System.Threading.AutoResetEvent checkpointCompletedWake
        = new System.Threading.AutoResetEvent(false);
    /// <summary>
    /// Holds only sessions whose Hello was accepted, keyed by the deduplicated service id.
    /// </summary>
    readonly System.Collections.Generic.Dictionary<string, ServiceSession> sessions
        = new System.Collections.Generic.Dictionary<string, ServiceSession>(System.StringComparer.Ordinal);
    readonly PartitionDirectory directory;
    /// <summary>
    /// Maps an accepted command to the service that submitted it, so later asynchronous results go
    /// back to that service. An entry is removed when a non-Accepted result is routed or when its
    /// deferred checkpoint response fails.
    /// </summary>
    readonly System.Collections.Generic.Dictionary<System.Guid, string> commandOwner
        = new System.Collections.Generic.Dictionary<System.Guid, string>();
    /// <summary>
    /// Holds accepted intent responses that wait for a checkpoint, keyed by the checkpoint token,
    /// with one entry per token.
    /// </summary>
    readonly System.Collections.Generic.Dictionary<long, DeferredCommandResponse> deferredCheckpointResponses
        = new System.Collections.Generic.Dictionary<long, DeferredCommandResponse>();
    /// <summary>
    /// Rejection counts by reason string; PublishDashboard exports each entry as a
    /// "reject:&lt;reason&gt;" metric.
    /// </summary>
    readonly System.Collections.Generic.Dictionary<string, long> rejectReasons
        = new System.Collections.Generic.Dictionary<string, long>(System.StringComparer.Ordinal);
    /// <summary>
    /// For each unit key, records the owner, epoch, facts change version and world hours at the
    /// last facts send. SendFacts skips a unit while all of these still match, and UpdatePartition
    /// prunes keys of units that no longer exist.
    /// </summary>
    readonly System.Collections.Generic.Dictionary<string, (string owner, long epoch, long? factsVersion, double factsHours)> sentFacts
        = new System.Collections.Generic.Dictionary<string, (string owner, long epoch, long? factsVersion, double factsHours)>(System.StringComparer.Ordinal);
    /// <summary>
    /// Monotonic time base for tick scheduling, session LastSeenMs and heartbeat timestamps.
    /// </summary>
    readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
    /// <summary>
    /// Set after the first successful LoadStore and never reset here; WaitLoaded and Loaded read
    /// it.
    /// </summary>
    readonly System.Threading.ManualResetEventSlim loaded = new System.Threading.ManualResetEventSlim(false);
    /// <summary>
    /// Last task on the main persistence lane. Each new operation is chained onto it, so saves run
    /// one at a time in the order they were enqueued.
    /// </summary>
    System.Threading.Tasks.Task persistenceTail = System.Threading.Tasks.Task.CompletedTask;
    /// <summary>
    /// Last task on the checkpoint lane, which is used only when the journaled store reports that
    /// it supports concurrent checkpoints.
    /// </summary>
    System.Threading.Tasks.Task checkpointPersistenceTail = System.Threading.Tasks.Task.CompletedTask;
    System.Net.Sockets.TcpListener listener;
    System.Threading.Thread simThread;
    System.Threading.Thread acceptThread;
    /// <summary>
    /// Volatile because the accept thread, the simulation thread and Stop's caller all read it.
    /// </summary>
    volatile bool running;
    /// <summary>
    /// Last facts sequence number issued. SendFacts passes sequence + 1 as the first number of a
    /// batch and then advances sequence by the batch size.
    /// </summary>
    long sequence;
    /// <summary>
    /// Token of the checkpoint currently handed to persistence, or 0 when none is. It is claimed
    /// and released by compare-exchange so that only one checkpoint is in flight.
    /// </summary>
    long activeCheckpointId;
    /// <summary>
    /// Written by the persistence worker after completedCheckpointStatus. The simulation thread
    /// compares it with the world's pending token to learn that a result is ready.
    /// </summary>
    long completedCheckpointId;
    /// <summary>
    /// Stored as an int so it can be read and written with Volatile; it holds a
    /// PersistenceCheckpointStatus value.
    /// </summary>
    int completedCheckpointStatus;
    /// <summary>
    /// Incremented for each enqueued persistence operation and decremented once that operation has
    /// run. SaveAsync skips while it is nonzero, so periodic saves never stack up.
    /// </summary>
    int persistenceBacklog;
    /// <summary>
    /// Highest backlog seen, raised through a compare-exchange loop in EnqueuePersistence.
    /// </summary>
    int persistenceBacklogHighWater;
    double lastPersistenceQueueWaitMs;
    double maxPersistenceQueueWaitMs;
    double lastCheckpointMs;
    long checkpointsCompleted;
    long savesSuperseded;

    /// <summary>
    /// Ring buffer of the most recent 2048 tick durations in milliseconds, used for dashboard
    /// percentiles. tickLatencyIndex is the next slot to write, and tickLatencyCount stops growing
    /// at capacity.
    /// </summary>
    const int TickLatencyCapacity = 2048;
    readonly double[] tickLatencySamples = new double[TickLatencyCapacity];
    int tickLatencyCount;
    int tickLatencyIndex;
    long regularTicks;
    long checkpointResumeTicks;
    /// <summary>
    /// True from the moment PostPersistentMutation takes its pre-mutation snapshot until that
    /// save's completion runs on the simulation thread. While it is true, inbox draining, ticks and
    /// periodic saves stop.
    /// </summary>
    bool persistenceMutationPreparing;
    /// <summary>
    /// Latch set by TripPersistenceFault; no code in this class clears it. Once it is set, intents
    /// are rejected and no ticks, saves, checkpoints or mutations run.
    /// </summary>
    bool persistenceFaulted;

    /// <summary>
    /// Adds the Stopwatch ticks elapsed since stage to total and moves stage to now. Consecutive
    /// calls therefore charge each interval to exactly one bucket, in raw ticks, summed over the
    /// host's whole lifetime.
    /// </summary>
    static void Stage(ref long total, ref long stage)
    {
        long now = System.Diagnostics.Stopwatch.GetTimestamp();
        total += now - stage;
        stage = now;
    }

    /// <summary>
    /// Converts accumulated Stopwatch ticks to milliseconds rounded to 0.1. Example: Frequency
    /// 10,000,000 and total 25,000,000 give 2500.0 ms.
    /// </summary>
    static double StageMs(long total) => System.Math.Round(
        total * 1000d / System.Diagnostics.Stopwatch.Frequency, 1);

    /// <summary>
    /// Set only when LoadStore completes. Ticks, saves, persistent mutations and checkpoint
    /// durability all require it.
    /// </summary>
    bool loadSucceeded;
    /// <summary>
    /// A mutation whose pre-mutation snapshot was saved successfully. SimulationLoop retries it
    /// every 3 seconds until it returns true, and no regular tick runs meanwhile.
    /// </summary>
    System.Func<forever.Goap.Agents.AgentWorld, bool> persistentMutation;
    double nextMutationAttempt;
    double tickMsAverage;
    double tickMsMax;
    double lastSaveMs;
    double storeLoadMs;
    double worldRehydrateMs;
    /// <summary>
    /// World hours when the last full view was built. The dashboard reports this figure when it
    /// carries that view, so the elapsed time matches the view's content.
    /// </summary>
    double lastPublishedViewHours;
    /// <summary>
    /// Per-stage Stopwatch tick totals filled by Stage and reported as cumulative milliseconds by
    /// StageMs.
    /// </summary>
    long stageInbox, stageWorld, stagePartition, stageFacts, stageSave, stageView;
    long ticks, factsSent, factsSkipped, intentsAccepted, intentsRejected, intentsDroppedClosedSession, resultsRouted, saves, saveErrors;
    /// <summary>
    /// Volatile so that readers on other threads see the most recently published reference.
    /// </summary>
    volatile forever.Goap.Agents.AgentWorldView latestView;
    volatile forever.Goap.Protocol.GoapDashboardPacket latestDashboard;

    /// <summary>
    /// Validates the options, wraps the logger, and connects the world's result, diagnostics and
    /// checkpoint hooks to this host. A world fed through this host has checkpoint batching enabled
    /// and asks CheckpointDomainTransition whether its checkpoint tokens are durable.
    /// </summary>
    public AgentHost(forever.Goap.Agents.AgentWorld world, forever.Goap.Agents.ISettlementStore store,
        AgentHostOptions options = null, System.Action<string> log = null)
    {
        this.world = world;
        this.store = store;
        this.options = options ?? new AgentHostOptions();
        // NaN fails every comparison, so it is tested explicitly alongside the infinities. Zero
        // and negative values are rejected as well.
        if (double.IsNaN(this.options.FactsMaxStaleHours)
            || double.IsInfinity(this.options.FactsMaxStaleHours)
            || this.options.FactsMaxStaleHours <= 0)
        {
            throw new System.ArgumentOutOfRangeException(
                nameof(options), "FactsMaxStaleHours must be finite and positive.");
        }
        // Without a logger, lines are discarded. With one, each line is timed under the
        // DiagnosticOutput stage when world.Performance exists, and the span is disposed in
        // finally so a throwing logger still closes it.
        this.log = log == null
            ? (System.Action<string>)(_ => { })
            : line => { var span = world.Performance?.Measure(forever.Goap.Agents.SimulationStage.DiagnosticOutput) ?? default; try { log(line); } finally { span.Dispose(); } };
        directory = new PartitionDirectory(this.options.Mode, this.options.BucketSize);
        world.ResultReady += RouteResult;
        world.Diagnostics = this.log;
        world.CheckpointTrace = this.options.CheckpointTrace;
        world.ConfigureCheckpointBatching(true);
        // The world calls back with a checkpoint token and snapshot, and the host answers with
        // Pending, Durable or Failed.
        world.PersistenceCheckpoint = CheckpointDomainTransition;
        // Gives the journaled store the world's performance recorder so its timings appear in the
        // same profile.
        if (store is forever.Goap.Agents.JournaledSettlementStore journaled) journaled.Performance = world.Performance;
    }

    public int Port { get; private set; }
    public PartitionMode Mode => options.Mode;
    public bool Loaded => loaded.IsSet;
    public forever.Goap.Agents.AgentWorldView LatestView => latestView;
    public forever.Goap.Protocol.GoapDashboardPacket LatestDashboard => latestDashboard;

    /// <summary>
    /// A second call returns at once. The listener binds before either thread starts, so Port is
    /// known when Start returns.
    /// </summary>
    public void Start()
    {
        if (running) return;
        running = true;
        listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Parse(options.BindAddress), options.Port);
        listener.Start();
        // Reads the bound endpoint back, so Port holds the system-assigned port when options.Port
        // is 0.
        Port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        simThread = new System.Threading.Thread(SimulationLoop) { IsBackground = true, Name = "goap-host-sim" };
        acceptThread = new System.Threading.Thread(AcceptLoop) { IsBackground = true, Name = "goap-host-accept" };
        simThread.Start();
        acceptThread.Start();
        log(string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "[GOAP] host '{0}' listening on {1}:{2} (mode {3})",
            options.HostId, options.BindAddress, Port, options.Mode.ToString().ToLowerInvariant()));
    }

    public bool WaitLoaded(System.TimeSpan timeout) => loaded.Wait(timeout);

    /// <summary>
    /// The action runs later on the simulation thread, once the inbox is drained; nothing reports
    /// its outcome back.
    /// </summary>
    public void Post(System.Action<forever.Goap.Agents.AgentWorld> action)
        => inbox.Enqueue(() => action(world));

    /// <summary>
    /// Works in two phases. First, on the simulation thread, the current world is snapshotted and
    /// saved on the main lane. Only after that save succeeds is the mutation installed for
    /// SimulationLoop to apply. refused is called on the simulation thread when the host cannot act
    /// or the save fails; success is not reported.
    /// </summary>
    public void PostPersistentMutation(System.Func<forever.Goap.Agents.AgentWorld, bool> mutation, System.Action<string> refused)
    {
        inbox.Enqueue(() =>
        {
            if (!loadSucceeded || store == null || persistenceFaulted)
            {
                refused("authority_unavailable");
                return;
            }
            // Block all later simulation until this exact snapshot is either
            // acknowledged by the durable store or refused.
            persistenceMutationPreparing = true;
            var snapshot = world.Snapshot();
            // Dirty is cleared because the snapshot just taken covers all changes so far.
            world.Dirty = false;
            // Both outcomes are posted to persistenceCompletions, so the flags change on the
            // simulation thread rather than on the persistence worker.
            EnqueuePersistence(() => store.Save(snapshot), error => persistenceCompletions.Enqueue(() =>
            {
                persistenceMutationPreparing = false;
                if (error != null)
                {
                    // Marks the world dirty again so a later periodic save retries the state the
                    // failed snapshot held.
                    world.Dirty = true;
                    refused("authority_unavailable");
                    return;
                }
                persistentMutation = mutation;
                // Zero makes the first attempt happen in the next loop iteration instead of
                // waiting 3 seconds.
                nextMutationAttempt = 0;
            }));
        });
    }

    public bool HasPendingPersistentMutation => persistentMutation != null || persistenceMutationPreparing;

    /// <summary>
    /// Handles one token at a time. The first call for a new token claims activeCheckpointId,
    /// enqueues the durable write and returns Pending. Later calls return Pending until the worker
    /// has published a result for that token. The call after that returns the stored status and
    /// releases the claim. A call with a different token while one is active gets Pending, and
    /// nothing is enqueued for it.
    /// </summary>
    forever.Goap.Agents.PersistenceCheckpointStatus CheckpointDomainTransition(
        long checkpointId,
        forever.Goap.Agents.AgentWorldSnapshot snapshot)
    {
        if (!loadSucceeded || store == null || persistenceFaulted)
            return forever.Goap.Agents.PersistenceCheckpointStatus.Failed;
        // The completed-token check comes first, so repeated calls after completion return the
        // outcome instead of starting a second write.
        if (System.Threading.Interlocked.Read(ref completedCheckpointId) == checkpointId)
        {
            var resolved = (forever.Goap.Agents.PersistenceCheckpointStatus)System.Threading.Volatile.Read(
                ref completedCheckpointStatus);
            // Clears the claim only if it still belongs to this token, so a newer claim is left
            // alone.
            System.Threading.Interlocked.CompareExchange(ref activeCheckpointId, 0, checkpointId);
            if (options.CheckpointTrace)
                log($"[GOAP] consuming durable checkpoint token={checkpointId} status={resolved}");
            return resolved;
        }
        long active = System.Threading.Interlocked.Read(ref activeCheckpointId);
        if (active == checkpointId) return forever.Goap.Agents.PersistenceCheckpointStatus.Pending;
        if (active != 0) return forever.Goap.Agents.PersistenceCheckpointStatus.Pending;
        // The compare-exchange closes the gap between reading activeCheckpointId and claiming it.
        // If another claim got in first, the answer is Pending.
        if (System.Threading.Interlocked.CompareExchange(
                ref activeCheckpointId, checkpointId, 0) != 0)
            return forever.Goap.Agents.PersistenceCheckpointStatus.Pending;

        var durabilityWatch = System.Diagnostics.Stopwatch.StartNew();
        // A journaled store writes through Checkpoint; any other store writes the full snapshot
        // with Save.
        Action persist = () =>
        {
            if (store is forever.Goap.Agents.JournaledSettlementStore journaled)
                journaled.Checkpoint(snapshot);
            else
                store.Save(snapshot);
        };
        // Runs on the persistence worker. The status is written before the token, so a reader that
        // sees the token through Interlocked.Read also reads the matching status.
        Action<Exception> completed = error =>
        {
            lastCheckpointMs = durabilityWatch.Elapsed.TotalMilliseconds;
            System.Threading.Interlocked.Increment(ref checkpointsCompleted);
            var status = error == null
                ? forever.Goap.Agents.PersistenceCheckpointStatus.Durable
                : forever.Goap.Agents.PersistenceCheckpointStatus.Failed;
            System.Threading.Volatile.Write(ref completedCheckpointStatus, (int)status);
            System.Threading.Interlocked.Exchange(ref completedCheckpointId, checkpointId);
            checkpointCompletedWake.Set();
            if (error != null)
                log("[GOAP] durable construction checkpoint failed: " + error.Message);
        };
        // The lane is chosen by the store capability, not by runtime mode.
        bool checkpointLane = store is forever.Goap.Agents.JournaledSettlementStore supports
            && supports.SupportsConcurrentCheckpoints;
        EnqueuePersistence(persist, completed, checkpointLane);
        return forever.Goap.Agents.PersistenceCheckpointStatus.Pending;
    }

    /// <summary>
    /// Shuts down in this order: clear running, wake the loop, stop the listener, join the
    /// simulation thread for up to 5 seconds, close channels, then wait up to 2 minutes for both
    /// persistence lanes. With saveFinal false, either timeout throws TimeoutException. With
    /// saveFinal true, a timeout is logged and the final snapshot is skipped.
    /// </summary>
    public void Stop(bool saveFinal)
    {
        if (!running) return;
        running = false;
        // Wakes a loop that is waiting on the checkpoint event, so the join does not wait out the
        // sleep.
        checkpointCompletedWake.Set();
        // Stopping the listener makes AcceptTcpClient throw, which lets AcceptLoop see running as
        // false and exit.
        try { listener?.Stop(); } catch { }
        bool simulationStopped = simThread == null || simThread.Join(5000);
        foreach (var s in sessions.Values.ToList()) s.Channel.Close();
        if (!simulationStopped)
        {
            if (!saveFinal)
                throw new System.TimeoutException("A persistent host operation is still running; refusing a world wipe.");
            log("[GOAP] host operation still running: final snapshot deliberately suppressed.");
            return;
        }
        System.Threading.Tasks.Task persistenceAtStop;
        // The tails are read under the gate because EnqueuePersistence swaps them under the same
        // lock.
        lock (persistenceQueueGate)
            persistenceAtStop = System.Threading.Tasks.Task.WhenAll(persistenceTail, checkpointPersistenceTail);
        if (!persistenceAtStop.Wait(System.TimeSpan.FromMinutes(2)))
        {
            if (!saveFinal)
                throw new System.TimeoutException("A settlement persistence operation is still running.");
            log("[GOAP] persistence operation still running: final snapshot deliberately suppressed.");
            return;
        }
        if (!saveFinal)
        {
            log("[GOAP] host stopped without saving (state discarded).");
            return;
        }
        // Any unresolved mutation, pending checkpoint or fault suppresses the final snapshot.
        if (persistentMutation != null || persistenceMutationPreparing || persistenceFaulted || world.PersistenceCheckpointPending)
        {
            log("[GOAP] unresolved persistence mutation: final snapshot deliberately suppressed.");
            return;
        }
        // Only a world that loaded and has unsaved changes is written. The save is synchronous on
        // the caller's thread, and its errors are logged rather than thrown.
        if (loadSucceeded && store != null && world.Dirty)
        {
            try
            {
                store.Save(world.Snapshot());
                log("[GOAP] final snapshot saved to " + store.Description);
            }
            catch (System.Exception exc) { log("[GOAP] final save failed: " + exc.Message); }
        }
    }

    /// <summary>
    /// Calls Stop(true), which never throws its timeouts but may return without writing a snapshot.
    /// </summary>
    public void Dispose() => Stop(true);

    /// <summary>
    /// Accept errors, including the one raised by listener.Stop, are retried after 100 ms while
    /// running. Each client gets a session whose LastSeenMs starts at the accept time.
    /// </summary>
    void AcceptLoop()
    {
        while (running)
        {
            System.Net.Sockets.TcpClient client;
            try { client = listener.AcceptTcpClient(); }
            catch
            {
                if (running) System.Threading.Thread.Sleep(100);
                continue;
            }
            var session = new ServiceSession { LastSeenMs = clock.ElapsedMilliseconds };
            // The message callback updates LastSeenMs at once on the channel's own thread, which
            // is why it uses Interlocked. It then queues Handle for the simulation thread, and
            // disconnects queue Disconnected in the same way.
            var channel = new AgentChannel(client,
                (c, m) => { System.Threading.Interlocked.Exchange(
                    ref ((ServiceSession)c.Tag).LastSeenMs, clock.ElapsedMilliseconds); inbox.Enqueue(() => Handle((ServiceSession)c.Tag, m)); },
                (c, ex) => inbox.Enqueue(() => Disconnected((ServiceSession)c.Tag, ex)));
            // Tag is set before Start because both callbacks cast c.Tag to find the session.
            channel.Tag = session;
            session.Channel = channel;
            channel.Start("goap-host-" + channel.Remote);
        }
    }

    /// <summary>
    /// Each iteration drains completions, warns every 30 seconds while a checkpoint waits, and
    /// resumes a checkpoint whose result has arrived. It then drains the inbox and performs at most
    /// one of: a mutation attempt, a load retry or a regular tick. Afterwards it runs partition,
    /// facts and save work if a tick happened, latches world faults, sends heartbeats, publishes
    /// the view, and sleeps to hold TickHz.
    /// </summary>
    void SimulationLoop()
    {
        // If this first load fails, the loop retries it every 30 seconds without ticking.
        LoadStore();
        double nextFacts = 0d, nextPartition = 0d, nextView = 0d, nextHeartbeat = 0d;
        // The first periodic save comes one interval after startup, not right away.
        double nextSave = options.SaveIntervalSeconds;
        double nextInteractiveView = 0d;
        double nextLoadAttempt = 30d;
        double nextCheckpointWarning = 0d;
        long lastCheckpointDiagnostic = 0, lastMissedResume = 0;
        // TickHz is clamped to at least 1, so a step is at most one second; TickHz 20 gives a step
        // of 0.05 s.
        double step = 1d / System.Math.Max(1d, options.TickHz);
        while (running)
        {
            double start = clock.Elapsed.TotalSeconds;
            try
            {
                long stageStart = System.Diagnostics.Stopwatch.GetTimestamp();
                // Apply completions on the simulation thread.
                while (persistenceCompletions.TryDequeue(out var completion)) completion();
                if (world.PersistenceCheckpointPending && start >= nextCheckpointWarning)
                {
                    nextCheckpointWarning = start + 30.0;
                    log(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "[GOAP] simulation waiting for durable checkpoint token={0} owner={1} completed={2} active={3} persistence_backlog={4}",
                        world.PendingCheckpointToken, world.PendingCheckpointResidentId,
                        System.Threading.Interlocked.Read(ref completedCheckpointId),
                        System.Threading.Interlocked.Read(ref activeCheckpointId),
                        System.Threading.Volatile.Read(ref persistenceBacklog)));
                }
                bool simulated = false;
                bool resumedCheckpoint = false;
                if (world.PersistenceCheckpointPending)
                {
                    long checkpointId = world.PendingCheckpointToken;
                    // Only the token the world is waiting for counts; a completion for an older
                    // token leaves the world paused.
                    if (System.Threading.Interlocked.Read(ref completedCheckpointId) == checkpointId)
                    {
                        // The status is compared as a byte, which matches the enum value stored in
                        // completedCheckpointStatus.
                        bool durablePublicationDue =
                            (byte)System.Threading.Volatile.Read(ref completedCheckpointStatus)
                                == (byte)forever.Goap.Agents.PersistenceCheckpointStatus.Durable
                            && start >= nextView;
                        if (durablePublicationDue)
                        {
                            // Publish the view before resuming the durable checkpoint.
                            nextView = start + options.ViewIntervalSeconds;
                            nextInteractiveView = nextView;
                            PublishView();
                        }
                        if (options.CheckpointTrace && lastCheckpointDiagnostic != checkpointId)
                        {
                            lastCheckpointDiagnostic = checkpointId;
                            log($"[GOAP] resuming durable checkpoint token={checkpointId} status={(forever.Goap.Agents.PersistenceCheckpointStatus)System.Threading.Volatile.Read(ref completedCheckpointStatus)}");
                        }
                        Stage(ref stageInbox, ref stageStart);
                        // This tick is what lets the world consume the resolved token.
                        // LastResolvedCheckpointToken shows afterwards whether it did.
                        world.Tick(false);
                        Stage(ref stageWorld, ref stageStart);
                        checkpointResumeTicks++;
                        ticks++;
                        simulated = true;
                        resumedCheckpoint = true;
                        if (world.LastResolvedCheckpointToken == checkpointId)
                        {
                            if (options.CheckpointTrace)
                                log($"[GOAP] durable checkpoint resumed token={checkpointId} pending={world.PendingCheckpointToken}");
                            lastCheckpointDiagnostic = 0;
                            lastMissedResume = 0;
                            // A durable result releases the deferred intent response. A failed one
                            // rejects that response and trips the host fault.
                            if (world.LastResolvedCheckpointStatus == forever.Goap.Agents.PersistenceCheckpointStatus.Durable)
                                ResolveDeferredCheckpointResponse(checkpointId, true);
                            else
                            {
                                ResolveDeferredCheckpointResponse(checkpointId, false);
                                TripPersistenceFault("construction checkpoint failed");
                            }
                        }
                        else if (lastMissedResume != checkpointId)
                        {
                            lastMissedResume = checkpointId;
                            log($"[GOAP] durable checkpoint resume did not resolve token={checkpointId} pending={world.PendingCheckpointToken} owner={world.PendingCheckpointResidentId} initial={world.InitialCommandCheckpointPending} state={world.PendingCheckpointResumeState}");
                        }
                    }
                }

                // While a persistent mutation is pending, later inbox work stays queued.
                if (!resumedCheckpoint && !world.PersistenceCheckpointPending && !persistenceFaulted
                    && !persistenceMutationPreparing)
                    while (persistentMutation == null && inbox.TryDequeue(out var work))
                    {
                        work();
                        // Each external change is reported to the world's resident scheduler.
                        world.SchedulerNoteExternalChange();
                        if (world.PersistenceCheckpointPending
                            || persistenceMutationPreparing || persistenceFaulted) break;
                    }
                Stage(ref stageInbox, ref stageStart);
                // The three branches exclude each other: an installed mutation takes the tick, an
                // unloaded world only retries its load, and a loaded world with nothing pending
                // ticks normally.
                if (!resumedCheckpoint && !world.PersistenceCheckpointPending && !persistenceFaulted
                    && !persistenceMutationPreparing
                    && persistentMutation != null)
                {
                    if (start >= nextMutationAttempt)
                    {
                        // A mutation that returns false stays installed and is tried again 3
                        // seconds later.
                        nextMutationAttempt = start + 3;
                        // The mutation has exclusive ownership of this tick; the
                        // normal simulation tick does not run until it succeeds.
                        if (persistentMutation(world))
                        {
                            persistentMutation = null;
                            world.SchedulerNoteExternalChange();
                        }
                    }
                }
                else if (!resumedCheckpoint && !world.PersistenceCheckpointPending && !persistenceFaulted
                    && !persistenceMutationPreparing && !loadSucceeded)
                {
                    // Never reuse an unloaded (empty) world as authority: doing so would
                    // eventually overwrite the archive's real population.
                    if (start >= nextLoadAttempt)
                    {
                        nextLoadAttempt = start + 30;
                        LoadStore();
                    }
                }
                else if (!resumedCheckpoint && !world.PersistenceCheckpointPending && !persistenceFaulted
                    && !persistenceMutationPreparing && persistentMutation == null && loadSucceeded)
                {
                    world.Tick(true);
                    regularTicks++;
                    ticks++;
                    simulated = true;
                    Stage(ref stageWorld, ref stageStart);
                }

                // Partition, facts and save work run only after a tick, and only while the world
                // itself reports no pending checkpoint and no fault.
                if (simulated && !world.PersistenceCheckpointPending && !world.PersistenceFaulted)
                {
                    if (start >= nextPartition)
                    {
                        nextPartition = start + options.PartitionIntervalSeconds;
                        UpdatePartition();
                    }
                    Stage(ref stagePartition, ref stageStart);
                    if (start >= nextFacts)
                    {
                        nextFacts = start + options.FactsIntervalSeconds;
                        SendFacts();
                    }
                    Stage(ref stageFacts, ref stageStart);
                    if (start >= nextSave)
                    {
                        nextSave = start + options.SaveIntervalSeconds;
                        SaveAsync();
                    }
                    Stage(ref stageSave, ref stageStart);
                }
                // Copies a world-side fault into the host latch, using a default reason when the
                // world gives an empty one.
                if (world.PersistenceFaulted && !persistenceFaulted)
                    TripPersistenceFault(world.PersistenceFaultReason.Length > 0 ? world.PersistenceFaultReason : "domain checkpoint could not be confirmed");
                // Heartbeats continue while the host is paused, so service timeouts are still
                // detected.
                if (start >= nextHeartbeat)
                {
                    nextHeartbeat = start + options.HeartbeatSeconds;
                    Heartbeat();
                }
                // A full view is built only when no checkpoint is pending and the host has not
                // faulted. Otherwise the dashboard is refreshed from the last view and marked
                // diagnostics_only.
                if (start >= nextView && !world.PersistenceCheckpointPending && !persistenceFaulted)
                {
                    nextView = start + options.ViewIntervalSeconds;
                    nextInteractiveView = nextView;
                    PublishView();
                }
                else if (start >= nextInteractiveView)
                {
                    nextInteractiveView = start + options.ViewIntervalSeconds;
                    PublishDashboard(latestView, true);
                }
                Stage(ref stageView, ref stageStart);
            }
            catch (System.Exception exc) { log("[GOAP] simulation tick failed: " + exc); }

            double elapsed = clock.Elapsed.TotalSeconds - start;
            tickLatencySamples[tickLatencyIndex] = elapsed * 1000;
            tickLatencyIndex = (tickLatencyIndex + 1) % TickLatencyCapacity;
            tickLatencyCount = System.Math.Min(TickLatencyCapacity, tickLatencyCount + 1);
            // Exponential average with weight 0.1: an average of 10 ms followed by a 20 ms tick
            // gives 11 ms. tickMsMax is reset by each dashboard publish.
            tickMsAverage = tickMsAverage * 0.9 + (elapsed * 1000) * 0.1;
            if (elapsed * 1000 > tickMsMax) tickMsMax = elapsed * 1000;
            // With a step of 0.05 s and 0.012 s of work, the loop sleeps 38 ms. An overrunning
            // tick yields a negative value and no sleep.
            int sleepMs = (int)((step - elapsed) * 1000);
            if (sleepMs > 0)
            {
                // While a checkpoint is pending, a worker completion wakes this loop early.
                if (world.PersistenceCheckpointPending)
                    checkpointCompletedWake.WaitOne(sleepMs);
                else
                    System.Threading.Thread.Sleep(sleepMs);
            }
        }
    }

    /// <summary>
    /// Sets loadSucceeded and opens the loaded gate only after both the store read and the world
    /// rehydration finish. Any exception leaves both untouched, so the loop retries. With no store,
    /// the world is marked loaded without reading a snapshot.
    /// </summary>
    void LoadStore()
    {
        try
        {
            var totalWatch = System.Diagnostics.Stopwatch.StartNew();
            var journaled = store as forever.Goap.Agents.JournaledSettlementStore;
            if (journaled != null) journaled.Diagnostics = log;
            var snapshot = store?.Load();
            double loadMs = totalWatch.Elapsed.TotalMilliseconds;
            totalWatch.Restart();
            // The receipt archive is attached before world.Load, and becomes null when the store
            // does not provide one.
            world.ReceiptArchive = (store as forever.Goap.Agents.IWorldCommandReceiptArchiveProvider)?.ReceiptArchive;
            if (snapshot != null) world.Load(snapshot);
            worldRehydrateMs = totalWatch.Elapsed.TotalMilliseconds;
            storeLoadMs = loadMs;
            loadSucceeded = true;
            // Repairs made during load mark the world dirty, so the next periodic save persists
            // them.
            world.Dirty |= world.LoadRepairs > 0;
            if (world.LoadRepairs > 0)
                log($"[GOAP] layout repaired on load: {world.SettlementsMovedOnLoad} settlement moves, {world.BuildingsQueuedOnLoad} overlapping buildings queued for a new site");
            log(FormattableString.Invariant($"[GOAP] world loaded from {store?.Description ?? "nothing (no store)"}: {world.SettlementCount} settlements, {world.ResidentCount} residents; storeLoad={storeLoadMs:0.00}ms rehydrate={worldRehydrateMs:0.00}ms"));
            loaded.Set();
        }
        catch (System.Exception exc)
        {
            // Do not enter the loaded gate without the durable journal. The loop retries.
            log("[GOAP] loading the settlement store failed; simulation paused until it succeeds: " + exc.Message);
        }
    }

    /// <summary>
    /// Saves only a dirty world, and only when no persistence operation is queued on either lane
    /// and nothing is pending or faulted. The snapshot is taken on the simulation thread and Dirty
    /// is cleared at once. If the save fails or is superseded, a completion sets Dirty back on the
    /// simulation thread so a later save retries.
    /// </summary>
    void SaveAsync()
    {
        if (store == null || !world.Dirty || persistenceBacklog != 0
            || world.PersistenceCheckpointPending || persistenceMutationPreparing || persistenceFaulted)
            return;
        var snapshot = world.Snapshot();
        world.Dirty = false;
        var watch = System.Diagnostics.Stopwatch.StartNew();
        // Written by the operation and read by its completion; both run in the same continuation,
        // one after the other.
        bool superseded = false;
        EnqueuePersistence(() =>
        {
            if (store is forever.Goap.Agents.JournaledSettlementStore journaled)
                superseded = !journaled.TrySaveLatest(snapshot);
            else
                store.Save(snapshot);
        }, error =>
        {
            lastSaveMs = watch.Elapsed.TotalMilliseconds;
            if (error == null && superseded)
            {
                System.Threading.Interlocked.Increment(ref savesSuperseded);
                // Mark the world dirty again on the simulation thread.
                persistenceCompletions.Enqueue(() => world.Dirty = true);
                log($"[GOAP] periodic save superseded by a newer durable journal boundary: snapshot_revision={snapshot.SnapshotRevision}");
                return;
            }
            if (store is forever.Goap.Agents.JournaledSettlementStore journalDiagnostics)
            {
                // Store-local time is the total save duration minus the batch wall time, floored
                // at zero; 120 ms total with 90 ms of batching gives 30.0.
                double requestSum = journalDiagnostics.LastSaveBatchRequestMs;
                double storeLocal = System.Math.Max(0d, journalDiagnostics.LastSaveDurationMs - journalDiagnostics.LastSaveBatchMs);
                log($"[GOAP] persistence save: elapsed_ms={lastSaveMs:F1} writes={journalDiagnostics.LastSaveWrites} failures={journalDiagnostics.LastSaveFailures} "
                    + $"batch_requests={journalDiagnostics.LastSaveBatchRequests} batch_body_bytes={journalDiagnostics.LastSaveBatchBytes} "
                    + $"batch_wall_ms={journalDiagnostics.LastSaveBatchMs:F1} batch_request_ms_sum={requestSum:F1} "
                    + $"store_local_ms={storeLocal:F1} journal_ms={journalDiagnostics.LastJournalWriteMs:F1} journal_bytes={journalDiagnostics.LastJournalBytes} status={(error == null ? "confirmed" : "failed")}");
            }
            // Interlocked, because completions run on persistence workers while PublishDashboard
            // reads these counters on the simulation thread.
            if (error == null) System.Threading.Interlocked.Increment(ref saves);
            else
            {
                System.Threading.Interlocked.Increment(ref saveErrors);
                log("[GOAP] saving the settlement snapshot failed: " + error.Message);
                persistenceCompletions.Enqueue(() => world.Dirty = true);
            }
        });
    }

    /// <summary>
    /// Chains the operation onto the chosen lane's tail, so operations on one lane run strictly in
    /// order on the default thread-pool scheduler. An exception from the operation is passed to
    /// completed instead of being thrown. An exception from completed is logged, so the lane keeps
    /// running.
    /// </summary>
    void EnqueuePersistence(Action operation, Action<Exception> completed, bool checkpointLane = false)
    {
        long enqueued = System.Diagnostics.Stopwatch.GetTimestamp();
        int depth = System.Threading.Interlocked.Increment(ref persistenceBacklog);
        int prior;
        // Raises the high-water mark without a lock. With prior 3 and depth 4 it tries to write 4;
        // if another thread stored 5 first, the retry reads 5 and stops.
        do
        {
            prior = System.Threading.Volatile.Read(ref persistenceBacklogHighWater);
            if (depth <= prior) break;
        }
        while (System.Threading.Interlocked.CompareExchange(ref persistenceBacklogHighWater, depth, prior) != prior);
        lock (persistenceQueueGate)
        {
            // Saves stay ordered on their lane; checkpoints may run on a separate lane.
            var tail = (checkpointLane ? checkpointPersistenceTail : persistenceTail).ContinueWith(_ =>
        {
            lock (persistenceQueueGate)
            {
                // Measures from enqueue to start, so the value includes time spent waiting behind
                // earlier operations on the same lane.
                lastPersistenceQueueWaitMs =
                    (System.Diagnostics.Stopwatch.GetTimestamp() - enqueued)
                    * 1000d / System.Diagnostics.Stopwatch.Frequency;
                maxPersistenceQueueWaitMs =
                    System.Math.Max(maxPersistenceQueueWaitMs, lastPersistenceQueueWaitMs);
            }
            Exception error = null;
            try { operation(); }
            catch (Exception exc) { error = exc; }
            finally { System.Threading.Interlocked.Decrement(ref persistenceBacklog); }
            try { completed(error); }
            catch (Exception exc)
            { log("[GOAP] persistence completion callback failed: " + exc.Message); }
        }, System.Threading.CancellationToken.None, System.Threading.Tasks.TaskContinuationOptions.None,
            System.Threading.Tasks.TaskScheduler.Default);
            if (checkpointLane) checkpointPersistenceTail = tail; else persistenceTail = tail;
        }
    }

    /// <summary>
    /// Does nothing when no response waits on this token. Otherwise it either sends the original
    /// accepted result or turns it into a persistence_unavailable rejection with the same ids, and
    /// counts it as rejected.
    /// </summary>
    void ResolveDeferredCheckpointResponse(long checkpointId, bool durable)
    {
        if (!deferredCheckpointResponses.TryGetValue(checkpointId,
                out DeferredCommandResponse deferred)) return;
        deferredCheckpointResponses.Remove(checkpointId);
        if (durable)
        {
            intentsAccepted++;
            deferred.Session.Channel.Send(deferred.Result);
        }
        else
        {
            commandOwner.Remove(deferred.Result.CommandId);
            intentsRejected++;
            rejectReasons.TryGetValue("persistence_unavailable", out long rejects);
            rejectReasons["persistence_unavailable"] = rejects + 1;
            deferred.Session.Channel.Send(new forever.Goap.Protocol.ResultMessage
            {
                CommandId = deferred.Result.CommandId,
                ActorId = deferred.Result.ActorId,
                UnitKey = deferred.Result.UnitKey,
                Status = forever.Goap.Protocol.CommandStatus.Rejected,
                Reason = "persistence_unavailable"
            });
        }
    }

    /// <summary>
    /// Latches the fault, stops accepting connections, then closes and forgets every session.
    /// Facts, heartbeats and deferred responses therefore have nowhere left to go.
    /// </summary>
    void TripPersistenceFault(string reason)
    {
        persistenceFaulted = true;
        log("[GOAP] authority paused fail-closed: " + reason + "; restart required to reload durable state.");
        try { listener?.Stop(); } catch { }
        foreach (var session in sessions.Values.ToList()) session.Channel.Close();
        sessions.Clear();
    }

    /// <summary>
    /// Intents are dropped and counted when the channel has closed, and ignored before an accepted
    /// Hello; other message types are ignored.
    /// </summary>
    void Handle(ServiceSession session, forever.Goap.Protocol.AgentMessage message)
    {
        switch (message)
        {
            case forever.Goap.Protocol.HelloMessage hello:
                Hello(session, hello);
                break;
            case forever.Goap.Protocol.IntentMessage intent:
                if (session.Channel.IsClosed) intentsDroppedClosedSession++;
                else if (session.Ready) Intent(session, intent);
                break;
            case forever.Goap.Protocol.MetricsMessage metrics:
                session.Metrics = metrics.Values;
                session.MetricsReceivedMs = clock.ElapsedMilliseconds;
                break;
        }
    }

    /// <summary>
    /// Checks the Hello in order: protocol version 13, then the catalog version (only when the
    /// service sends one), then that every role is known. A Welcome is sent whether or not the
    /// Hello is accepted.
    /// </summary>
    void Hello(ServiceSession session, forever.Goap.Protocol.HelloMessage hello)
    {
        string rejection =
            hello.ProtocolVersion != 13
                ? $"protocol {hello.ProtocolVersion} != 13"
            : hello.CatalogVersion.Length > 0 && hello.CatalogVersion != world.Catalog.Version
                ? "catalog_mismatch"
            : hello.Roles.Any(r => !forever.Goap.Protocol.UnitRoles.All.Contains(r))
                ? "unknown_role"
            : null;
        string baseId = string.IsNullOrWhiteSpace(hello.ServiceId) ? "service" : hello.ServiceId.Trim();
        string serviceId = baseId;
        int suffix = 2;
        while (sessions.ContainsKey(serviceId)) serviceId = baseId + "#" + suffix++;
        session.Channel.Send(new forever.Goap.Protocol.WelcomeMessage
        {
            Accepted = rejection == null,
            Reason = rejection ?? "",
            Mode = options.Mode.ToString().ToLowerInvariant(),
            HostId = options.HostId,
            CatalogVersion = world.Catalog.Version
        });
        if (rejection != null)
        {
            log("[GOAP] rejected planner service '" + hello.ServiceId + "' from "
                + session.Channel.Remote + ": " + rejection);
            return;
        }
        session.Id = serviceId;
        // An empty role list is shown as "all" on the dashboard; the directory receives the list
        // as sent.
        session.Roles = hello.Roles.Count == 0 ? "all" : string.Join(",", hello.Roles);
        session.Ready = true;
        sessions[serviceId] = session;
        directory.AddService(serviceId, hello.Roles, hello.Workers);
        log(string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "[GOAP] planner service '{0}' connected from {1} (roles {2}, {3} workers)",
            serviceId, session.Channel.Remote, session.Roles, hello.Workers));
        // Units are reassigned immediately only when the world is loaded; before that,
        // partitioning waits for the loop.
        if (loadSucceeded) UpdatePartition();
    }

    void Disconnected(ServiceSession session, System.Exception error)
    {
        // Ignores sessions that were never accepted, and sessions whose id now belongs to a newer
        // session, so a stale disconnect cannot remove its replacement.
        if (!session.Ready || !sessions.TryGetValue(session.Id, out var current) || current != session) return;
        sessions.Remove(session.Id);
        directory.RemoveService(session.Id);
        log("[GOAP] planner service '" + session.Id + "' disconnected"
            + (error != null ? ": " + error.Message : "") + "; reassigning its units");
        if (loadSucceeded) UpdatePartition();
    }

    /// <summary>
    /// A directory rejection string short-circuits world.Execute. An accepted result produced while
    /// a checkpoint is pending is deferred, and it is counted and sent only when that checkpoint
    /// resolves.
    /// </summary>
    void Intent(ServiceSession session, forever.Goap.Protocol.IntentMessage intent)
    {
        if (persistenceFaulted)
        {
            session.Channel.Send(new forever.Goap.Protocol.ResultMessage
            {
                CommandId = intent.CommandId, ActorId = intent.ActorId, UnitKey = intent.UnitKey,
                Status = forever.Goap.Protocol.CommandStatus.Rejected,
                Reason = "persistence_unavailable"
            });
            return;
        }
        string ownership = directory.Validate(intent, session.Id);
        var result = ownership != null
            ? new forever.Goap.Protocol.ResultMessage
            {
                CommandId = intent.CommandId,
                ActorId = intent.ActorId,
                UnitKey = intent.UnitKey,
                Status = forever.Goap.Protocol.CommandStatus.Rejected,
                Reason = ownership
            }
            : world.Execute(intent);
        // Deferral applies only to Accepted results, because only those depend on the checkpoint
        // becoming durable.
        if (result.Status == forever.Goap.Protocol.CommandStatus.Accepted
            && world.PersistenceCheckpointPending)
        {
            // The response waits until the pending checkpoint is resolved.
            long checkpointId = world.PendingCheckpointToken;
            commandOwner[intent.CommandId] = session.Id;
            deferredCheckpointResponses[checkpointId] = new DeferredCommandResponse
            {
                Session = session,
                Result = result
            };
            return;
        }
        // Rejected and Failed results are counted by reason. Every other status counts as
        // accepted, but only Accepted records the command owner.
        if (result.Status == forever.Goap.Protocol.CommandStatus.Rejected
            || result.Status == forever.Goap.Protocol.CommandStatus.Failed)
        {
            intentsRejected++;
            rejectReasons.TryGetValue(result.Reason, out long rejects);
            rejectReasons[result.Reason] = rejects + 1;
        }
        else intentsAccepted++;
        if (result.Status == forever.Goap.Protocol.CommandStatus.Accepted)
            commandOwner[intent.CommandId] = session.Id;
        session.Channel.Send(result);
    }

    /// <summary>
    /// Invoked through world.ResultReady. The tracked submitter takes priority, and the unit's
    /// current owner is the fallback. Any non-Accepted result ends tracking of that command.
    /// Results for unknown or disconnected owners are dropped without counting.
    /// </summary>
    void RouteResult(forever.Goap.Protocol.ResultMessage result)
    {
        if (!commandOwner.TryGetValue(result.CommandId, out string owner))
            owner = directory.OwnerOf(result.UnitKey);
        if (result.Status != forever.Goap.Protocol.CommandStatus.Accepted)
            commandOwner.Remove(result.CommandId);
        if (owner == null || !sessions.TryGetValue(owner, out var session)) return;
        session.Channel.Send(result);
        resultsRouted++;
    }

    void UpdatePartition()
    {
        // directory.Update returns one assignment message per service; messages for services
        // without a live session are skipped.
        var shape = WorldShape.Of(world);
        foreach (var assignment in directory.Update(shape))
        {
            if (sessions.TryGetValue(assignment.Key, out var session))
                session.Channel.Send(assignment.Value);
        }
        // Forget the facts ledger of units that no longer exist.
        var currentKeys = new System.Collections.Generic.HashSet<string>(
            directory.Units.Select(unit => unit.Key), System.StringComparer.Ordinal);
        foreach (var key in sentFacts.Keys.Where(key => !currentKeys.Contains(key)).ToList())
            sentFacts.Remove(key);
    }

    /// <summary>
    /// Builds facts only for units that have a connected owner and whose facts changed. A unit is
    /// skipped when its owner and epoch match the ledger and the world says its facts are neither
    /// changed nor older than FactsMaxStaleHours.
    /// </summary>
    void SendFacts()
    {
        var owners = new List<ServiceSession>();
        var scopes = new List<forever.Goap.Agents.UnitScope>();
        foreach (var unit in directory.Units)
        {
            if (unit.Owner == null) continue;
            if (!sessions.TryGetValue(unit.Owner, out var session)) continue;
            if (sentFacts.TryGetValue(unit.Key, out var sent)
                && sent.owner == unit.Owner && sent.epoch == unit.Epoch
                && !world.ShouldBuildFacts(unit.Scope, sent.factsVersion,
                    sent.factsHours, options.FactsMaxStaleHours))
            {
                factsSkipped++;
                continue;
            }
            owners.Add(session);
            scopes.Add(unit.Scope);
        }
        // owners and scopes are parallel lists, and the batch is read by the same index. With
        // sequence 40 and three scopes, the batch starts at 41 and sequence becomes 43.
        var batch = world.BuildFactsBatch(scopes, sequence + 1);
        sequence += batch.Count;
        for (int index = 0; index < batch.Count; index++)
        {
            owners[index].Channel.Send(batch[index]);
            var scope = scopes[index];
            // Records what was sent, so the next pass can skip this unit while nothing changes.
            sentFacts[scope.Key] = (owners[index].Id, scope.Epoch,
                world.FactsChangeVersion(scope), world.Hours);
            factsSent++;
        }
    }

    /// <summary>
    /// A session silent for longer than ServiceTimeoutSeconds × 1000 ms (for example 15 s gives
    /// 15000 ms) is closed and disconnected; every other session gets a heartbeat.
    /// </summary>
    void Heartbeat()
    {
        long now = clock.ElapsedMilliseconds;
        // The list is copied because Disconnected removes entries from sessions during the loop.
        foreach (var session in sessions.Values.ToList())
        {
            if (now - System.Threading.Interlocked.Read(ref session.LastSeenMs)
                > options.ServiceTimeoutSeconds * 1000.0)
            {
                log("[GOAP] planner service '" + session.Id + "' timed out");
                session.Channel.Close();
                Disconnected(session, null);
                continue;
            }
            session.Channel.Send(new forever.Goap.Protocol.HeartbeatMessage { SentAtMs = now });
        }
    }

    void PublishView()
    {
        var view = world.BuildView();
        latestView = view;
        lastPublishedViewHours = world.Hours;
        PublishDashboard(view, false);
    }

    /// <summary>
    /// Builds a full metrics packet. Without a view it carries only host and service data; with a
    /// view it also carries settlement and agent status with owners.
    /// </summary>
    void PublishDashboard(forever.Goap.Agents.AgentWorldView view, bool diagnosticsOnly)
    {
        var dash = new forever.Goap.Protocol.GoapDashboardPacket
        {
            Mode = options.Mode.ToString().ToLowerInvariant(),
            ElapsedHours = view == null ? world.Hours : lastPublishedViewHours,
            TimeScale = world.TimeScale
        };
        dash.HostMetrics["diagnostics_only"] = diagnosticsOnly ? 1 : 0;
        dash.HostMetrics["tick_ms"] = System.Math.Round(tickMsAverage, 3);
        dash.HostMetrics["tick_ms_max"] = System.Math.Round(tickMsMax, 3);
        // Resetting here makes tick_ms_max the largest tick since the previous dashboard.
        tickMsMax = 0;
        dash.HostMetrics["tick_hz"] = options.TickHz;
        if (tickLatencyCount > 0)
        {
            var ordered = new double[tickLatencyCount];
            System.Array.Copy(tickLatencySamples, ordered, tickLatencyCount);
            System.Array.Sort(ordered);
            // Nearest-rank percentiles over the sorted samples. With 2048 samples, p95 reads index
            // ceil(1945.6) − 1 = 1945; with a single sample, all three read index 0.
            dash.HostMetrics["tick_ms_p50"] = ordered[(int)System.Math.Ceiling(tickLatencyCount * 0.50) - 1];
            dash.HostMetrics["tick_ms_p95"] = ordered[(int)System.Math.Ceiling(tickLatencyCount * 0.95) - 1];
            dash.HostMetrics["tick_ms_p99"] = ordered[(int)System.Math.Ceiling(tickLatencyCount * 0.99) - 1];
            dash.HostMetrics["tick_latency_samples"] = tickLatencyCount;
        }
        dash.HostMetrics["stage_inbox_ms"] = StageMs(stageInbox);
        dash.HostMetrics["stage_world_ms"] = StageMs(stageWorld);
        dash.HostMetrics["stage_partition_ms"] = StageMs(stagePartition);
        dash.HostMetrics["stage_facts_ms"] = StageMs(stageFacts);
        dash.HostMetrics["stage_save_ms"] = StageMs(stageSave);
        dash.HostMetrics["stage_view_ms"] = StageMs(stageView);
        dash.HostMetrics["ticks"] = ticks;
        dash.HostMetrics["regular_ticks"] = regularTicks;
        dash.HostMetrics["checkpoint_resume_ticks"] = checkpointResumeTicks;
        dash.HostMetrics["settlements"] = world.SettlementCount;
        dash.HostMetrics["residents"] = world.ResidentCount;
        var populationMetrics = world.GetPopulationMetrics();
        dash.HostMetrics["residents_tier_full"] = populationMetrics.Full;
        dash.HostMetrics["residents_tier_reduced"] = populationMetrics.Reduced;
        dash.HostMetrics["residents_tier_abstract"] = populationMetrics.Abstract;
        dash.HostMetrics["work_credit_residents"] = populationMetrics.WorkingResidents;
        dash.HostMetrics["work_credit_seconds"] = populationMetrics.OutstandingWorkSeconds;
        dash.HostMetrics["work_credit_max_seconds"] = populationMetrics.MaxOutstandingWorkSeconds;
        dash.HostMetrics["checkpoint_batches"] = (double)world.CheckpointBatches;
        dash.HostMetrics["checkpoint_batching"] = (double)(world.ResidentCheckpointBatchingEnabled ? 1 : 0);
        dash.HostMetrics["checkpoint_batch_participants"] = world.CheckpointBatchParticipants;
        dash.HostMetrics["checkpoint_pending_owners"] = world.PendingCheckpointOwners;
        dash.HostMetrics["units"] = directory.Units.Count;
        dash.HostMetrics["units_unassigned"] = directory.Units.Count(u => u.Owner == null);
        dash.HostMetrics["facts_sent"] = factsSent;
        dash.HostMetrics["facts_skipped_unchanged"] = factsSkipped;
        var scheduler = world.ResidentSchedulerMetrics;
        dash.HostMetrics["scheduler_queue_active"] = world.ResidentSchedulerActive ? 1 : 0;
        dash.HostMetrics["scheduler_activations"] = scheduler.Activations;
        dash.HostMetrics["scheduler_task_runs"] = scheduler.TaskRuns;
        dash.HostMetrics["scheduler_pending"] = scheduler.Pending;
        dash.HostMetrics["scheduler_last_tick_activations"] = scheduler.LastTickActivations;
        dash.HostMetrics["scheduler_global_resident_visits"] = scheduler.GlobalResidentVisits;
        dash.HostMetrics["scheduler_last_tick_resident_visits"] = scheduler.LastTickResidentVisits;
        dash.HostMetrics["scheduler_reschedules"] = scheduler.Reschedules;
        dash.HostMetrics["scheduler_stale_context_events"] = scheduler.StaleContextEvents;
        dash.HostMetrics["scheduler_coalesced_wakes"] = scheduler.CoalescedWakes;
        dash.HostMetrics["scheduler_due_backlog"] = scheduler.HasDueBacklog ? 1 : 0;
        dash.HostMetrics["scheduler_oldest_due_lateness_hours"] = scheduler.OldestDueLatenessHours;
        dash.HostMetrics["scheduler_dropped_catchup_hours"] = scheduler.DroppedCatchUpHours;
        dash.HostMetrics["scheduler_clock_discontinuity_hours"] = scheduler.ClockDiscontinuityHours;
        dash.HostMetrics["intents_accepted"] = intentsAccepted;
        dash.HostMetrics["intents_rejected"] = intentsRejected;
        dash.HostMetrics["intents_dropped_closed_session"] = intentsDroppedClosedSession;
        dash.HostMetrics["results_routed"] = resultsRouted;
        dash.HostMetrics["reassignments"] = directory.Reassignments;
        dash.HostMetrics["saves"] = System.Threading.Interlocked.Read(ref saves);
        dash.HostMetrics["save_errors"] = System.Threading.Interlocked.Read(ref saveErrors);
        dash.HostMetrics["save_ms"] = System.Math.Round(lastSaveMs, 1);
        dash.HostMetrics["persistence_backlog"] = System.Threading.Volatile.Read(ref persistenceBacklog);
        dash.HostMetrics["persistence_backlog_high_water"] = System.Threading.Volatile.Read(ref persistenceBacklogHighWater);
        dash.HostMetrics["persistence_queue_wait_ms"] = lastPersistenceQueueWaitMs;
        dash.HostMetrics["persistence_queue_wait_max_ms"] = maxPersistenceQueueWaitMs;
        dash.HostMetrics["checkpoint_durable_ms"] = lastCheckpointMs;
        dash.HostMetrics["checkpoints_completed"] = System.Threading.Interlocked.Read(ref checkpointsCompleted);
        dash.HostMetrics["saves_superseded"] = System.Threading.Interlocked.Read(ref savesSuperseded);
        if (world.Performance != null)
        {
            dash.HostMetrics["profile_allocation_counters_available"] = world.Performance.AllocationCountersAvailable ? 1 : 0;
            foreach (var measurement in world.Performance.Snapshot())
            {
                string prefix = "profile_" + measurement.Stage.ToString().ToLowerInvariant();
                dash.HostMetrics[prefix + "_calls"] = measurement.Calls;
                dash.HostMetrics[prefix + "_inclusive_ms"] = measurement.InclusiveMilliseconds;
                dash.HostMetrics[prefix + "_exclusive_ms"] = measurement.ExclusiveMilliseconds;
                dash.HostMetrics[prefix + "_inclusive_bytes"] = measurement.InclusiveAllocatedBytes;
                dash.HostMetrics[prefix + "_exclusive_bytes"] = measurement.ExclusiveAllocatedBytes;
            }
        }
        if (store is forever.Goap.Agents.JournaledSettlementStore journal)
        {
            dash.HostMetrics["save_writes"] = journal.LastSaveWrites;
            dash.HostMetrics["save_failures"] = journal.LastSaveFailures;
            dash.HostMetrics["save_batch_requests"] = journal.LastSaveBatchRequests;
            dash.HostMetrics["save_batch_bytes"] = journal.LastSaveBatchBytes;
            dash.HostMetrics["save_batch_ms"] = System.Math.Round(journal.LastSaveBatchMs, 1);
            dash.HostMetrics["save_batch_request_ms_sum"] = System.Math.Round(journal.LastSaveBatchRequestMs, 1);
            dash.HostMetrics["save_store_ms"] = System.Math.Round(journal.LastSaveDurationMs, 1);
            dash.HostMetrics["save_journal_ms"] = System.Math.Round(journal.LastJournalWriteMs, 1);
            dash.HostMetrics["save_journal_bytes"] = journal.LastJournalBytes;
        }
        dash.HostMetrics["checkpoint_pending"] = world.PersistenceCheckpointPending ? 1 : 0;
        dash.HostMetrics["persistence_faulted"] = persistenceFaulted ? 1 : 0;
        dash.HostMetrics["store_loaded"] = loadSucceeded ? 1 : 0;
        dash.HostMetrics["store_load_ms"] = storeLoadMs;
        dash.HostMetrics["world_rehydrate_ms"] = worldRehydrateMs;
        dash.HostMetrics["persistent_mutation_pending"] = persistentMutation != null ? 1 : 0;
        dash.HostMetrics["persistent_mutation_preparing"] = persistenceMutationPreparing ? 1 : 0;
        foreach (var reason in rejectReasons)
            dash.HostMetrics["reject:" + reason.Key] = reason.Value;
        long now = clock.ElapsedMilliseconds;
        foreach (var session in sessions.Values)
        {
            var status = new forever.Goap.Protocol.ServiceStatus
            {
                ServiceId = session.Id,
                Roles = session.Roles,
                Connected = !session.Channel.IsClosed,
                Units = directory.UnitCount(session.Id),
                LastSeenSeconds = (now - System.Threading.Interlocked.Read(ref session.LastSeenMs)) / 1000.0,
                Metrics = new Dictionary<string, double>(session.Metrics)
            };
            status.Metrics["load"] = directory.LoadOf(session.Id);
            // Age of the service's process sample: seconds since its metrics arrived, plus the age
            // the service itself reported, which is 0 when absent.
            double providerAge = (now - session.MetricsReceivedMs) / 1000.0
                + (session.Metrics.TryGetValue("process_sample_age_s", out var povAge) ? povAge : 0);
            status.Metrics["process_sample_age_s"] = providerAge;
            status.Metrics["queued_frames"] = session.Channel.QueuedFrames;
            status.Metrics["dropped_frames"] = session.Channel.DroppedFrames;
            dash.Services.Add(status);
        }
        if (view == null)
        {
            latestDashboard = dash;
            return;
        }
        // Settlement owners come from town units and actor owners from resident and independent
        // units; unassigned units show "-".
        var settlementOwner = new Dictionary<System.Guid, string>();
        foreach (var unit in directory.Units.Where(u => u.Role == "town"))
            foreach (var id in unit.Scope.SettlementIds)
                settlementOwner[id] = unit.Owner ?? "-";
        var actorOwner = new Dictionary<System.Guid, string>();
        foreach (var unit in directory.Units.Where(u => u.Role == "residents"
                                                     || u.Role == "independents"))
            foreach (var id in unit.Scope.ActorIds)
                actorOwner[id] = unit.Owner ?? "-";
        var names = view.Settlements.ToDictionary(s => s.Id, s => s.Name);
        // SettlementStatus and Settlements are paired by index, up to the shorter of the two
        // lists.
        for (int i = 0; i < view.SettlementStatus.Count && i < view.Settlements.Count; i++)
        {
            var status = view.SettlementStatus[i];
            settlementOwner.TryGetValue(view.Settlements[i].Id, out var owner);
            status.Owner = owner ?? "-";
            dash.Settlements.Add(status);
        }
        // Agent rows are capped at DashboardAgents, and a negative setting yields none.
        foreach (var resident in view.Residents.Take(System.Math.Max(0, options.DashboardAgents)))
        {
            actorOwner.TryGetValue(resident.Id, out var owner);
            names.TryGetValue(resident.SettlementId, out var settlement);
            dash.Agents.Add(new forever.Goap.Protocol.AgentStatus
            {
                Name = resident.Name, Settlement = settlement ?? "-", JobId = resident.JobId,
                Activity = resident.Activity, Goal = resident.Goal,
                Hunger = resident.Hunger, Energy = resident.Energy,
                Carry = resident.Carry, Owner = owner ?? "-"
            });
        }
        latestDashboard = dash;
    }

    /// <summary>
    /// Per-connection state. LastSeenMs is written by the channel thread and read with Interlocked;
    /// the other fields change on the simulation thread. Ready turns true only after an accepted
    /// Hello.
    /// </summary>
    sealed class ServiceSession
    {
        public string Id = "";
        public string Roles = "";
        public System.Collections.Generic.Dictionary<string, double> Metrics = new System.Collections.Generic.Dictionary<string, double>();
        public bool Ready;
        public long LastSeenMs;
        public long MetricsReceivedMs;
        public AgentChannel Channel;
    }

    /// <summary>
    /// An accepted intent result held until its checkpoint token resolves, together with the
    /// session that should receive it.
    /// </summary>
    sealed class DeferredCommandResponse
    {
        public ServiceSession Session;
        public forever.Goap.Protocol.ResultMessage Result;
    }
}
}
