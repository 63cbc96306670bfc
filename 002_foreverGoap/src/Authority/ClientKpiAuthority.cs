/*
 * Accepts client performance reports, logs each one that is accepted, and hands them to an
 * optional storage back end through a bounded queue. Receive applies a 20-second per-account limit
 * that ignores case, parses the payload, and enqueues it only while storage is active, releasing
 * the semaphore once for each enqueue. A single StoreLoop task per Start waits on that semaphore,
 * stores the report at the head of the queue and removes it afterwards, so reports are stored in
 * arrival order. Interlocked counters track received, stored, dropped and failed reports, and
 * Start and Stop replace the storage and its worker.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace forever.Goap.Authority
{
    /// <summary>Bounded, ordered ingestion/storage for client performance reports. The queue
    /// and slow storage call run on a background worker, away from the caller's thread.</summary>
    public sealed class ClientKpiAuthority
    {
        /// <summary>
        /// Minimum gap between accepted reports from one account; rejected attempts do not move the
        /// window forward.
        /// </summary>
        public const double MinIntervalSeconds = 20.0;
        /// <summary>
        /// Queue bound; reports that arrive while the queue is full are still logged and returned,
        /// but counted as dropped and never stored.
        /// </summary>
        public const int MaxQueued = 200;
        private readonly Action<string> info;
        private readonly Action<string> warn;
        private readonly Func<DateTime> now;
        private readonly ConcurrentQueue<ClientKpiReport> queue = new ConcurrentQueue<ClientKpiReport>();
        private readonly ConcurrentDictionary<string, DateTime> lastAccepted =
            new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Counts enqueued reports, so StoreLoop wakes once for each one.
        /// </summary>
        private readonly SemaphoreSlim signal = new SemaphoreSlim(0);
        private CancellationTokenSource cts;
        private IClientKpiStorage store;
        private Task loop;
        /// <summary>
        /// Changed only through Interlocked and read through the properties below.
        /// </summary>
        private long received, stored, dropped, failed;

        public ClientKpiAuthority(Action<string> info, Action<string> warn, Func<DateTime> now = null)
        {
            this.info = info ?? throw new ArgumentNullException(nameof(info));
            this.warn = warn ?? throw new ArgumentNullException(nameof(warn));
            this.now = now ?? (() => DateTime.UtcNow);
        }

        public long Received => Interlocked.Read(ref received);
        public long Stored => Interlocked.Read(ref stored);
        public long Dropped => Interlocked.Read(ref dropped);
        public long Failed => Interlocked.Read(ref failed);
        public bool Storing => store != null;

        public void Start(IClientKpiStorage storage)
        {
            // Stopping first ensures that at most one worker runs; with null storage the authority
            // stays in log-only mode.
            Stop();
            if (storage == null)
            {
                info("[ClientKpi] Reports are logged only (no Business Central storage).");
                return;
            }
            store = storage;
            cts = new CancellationTokenSource();
            var token = cts.Token;
            // The loop owns the storage and disposes it when it exits.
            loop = Task.Run(() => StoreLoop(storage, token), token);
        }

        /// <summary>
        /// Cancels the worker and returns its task without awaiting it; queued reports stay in the
        /// queue.
        /// </summary>
        public Task Stop()
        {
            cts?.Cancel();
            cts = null;
            store = null;
            Task old = loop;
            loop = null;
            return old ?? Task.CompletedTask;
        }

        public ClientKpiReport Receive(string account, byte[] data)
        {
            if (string.IsNullOrEmpty(account) || data == null || data.Length == 0) return null;
            // Counted before the rate limit, so Received includes reports later dropped for
            // arriving too soon or for a full queue.
            Interlocked.Increment(ref received);
            DateTime at = now();
            // Example: a report accepted at 0 s makes one at 15 s be dropped; the stored time
            // stays 0 s, so a report at 21 s is accepted.
            if (lastAccepted.TryGetValue(account, out DateTime prev)
                && (at - prev).TotalSeconds < MinIntervalSeconds)
            {
                Interlocked.Increment(ref dropped);
                return null;
            }
            // The time is recorded before parsing, so a payload that fails to parse still starts a
            // new 20-second window for that account.
            lastAccepted[account] = at;
            ClientKpiReport report = ClientKpiReport.Parse(account, ClientKpiReport.Decode(data), at);
            info(Format(report));
            // In log-only mode the parsed report is returned without being queued.
            if (store == null) return report;
            if (queue.Count >= MaxQueued)
            {
                Interlocked.Increment(ref dropped);
                return report;
            }
            queue.Enqueue(report);
            signal.Release();
            return report;
        }

        public static string Format(ClientKpiReport report)
        {
            // The invariant culture keeps '.' as the decimal separator; p99 and uptime are
            // appended only when the report has them.
            return string.Format(CultureInfo.InvariantCulture,
                "[ClientKpi] player={0};fps={1:F1};frameAvg={2:F1}ms;p95={3:F1}ms;max={4:F0}ms;gcAlloc={5:F0}KB;managed={6:F0}MB;process={7:F0}MB;cpu={8} x{9};ram={10}MB;gpu={11};os={12};res={13};client={14}",
                report.PlayerName, report.FpsAvg, report.FrameAvgMs, report.FrameP95Ms,
                report.FrameMaxMs, report.GcAllocKbPerFrame, report.ManagedMemoryMb, report.ProcessMemoryMb,
                report.ProcessorType, report.ProcessorCount, report.SystemMemoryMb, report.GraphicsDevice,
                report.OperatingSystem, report.Resolution, report.ClientVersion)
                + (report.FrameP99Ms.HasValue
                    ? string.Format(CultureInfo.InvariantCulture, ";p99={0:F1}ms", report.FrameP99Ms.Value) : "")
                + (report.ClientUptimeSeconds.HasValue
                    ? string.Format(CultureInfo.InvariantCulture, ";uptime={0:F0}s", report.ClientUptimeSeconds.Value) : "");
        }

        private async Task StoreLoop(IClientKpiStorage storage, CancellationToken token)
        {
            // Ensures that a run of failures produces one warning, and that recovery produces one
            // info line.
            bool failing = false;
            using (storage)
            {
                while (!token.IsCancellationRequested)
                {
                    try { await signal.WaitAsync(token).ConfigureAwait(false); }
                    catch (OperationCanceledException) { return; }
                    // An empty queue can happen after a restart leaves extra semaphore counts, so
                    // the loop just waits again.
                    if (!queue.TryPeek(out ClientKpiReport report)) continue;
                    try
                    {
                        // The report is removed only after it is stored, and since this worker is
                        // the only one removing items, order is kept.
                        await storage.CreateAsync(report, token).ConfigureAwait(false);
                        queue.TryDequeue(out _);
                        Interlocked.Increment(ref stored);
                        if (failing) info("[ClientKpi] Business Central storage works again.");
                        failing = false;
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
                    catch (Exception ex)
                    {
                        // Drop the failing row so one bad report cannot pin the only storage worker.
                        Interlocked.Increment(ref failed);
                        queue.TryDequeue(out _);
                        if (!failing)
                        {
                            Exception baseEx = ex.GetBaseException();
                            warn("[ClientKpi] Business Central storage failed (" + baseEx.GetType().Name
                                + ": " + baseEx.Message + "); report dropped.");
                        }
                        failing = true;
                    }
                }
            }
        }
    }
}
