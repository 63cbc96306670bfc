/*
 * Accepts feedback submissions and history queries from authenticated service peers, rate-limits
 * them per account, runs the storage calls on the thread pool, and queues encoded replies that the
 * owner delivers by calling Pump. Start installs a storage factory and run metadata and creates a
 * cancellation source. Stop cancels that source, clears every per-account timestamp and queued
 * reply, resets the active count, and increments an epoch counter. Each request captures the epoch
 * under the lock, and replies or slot releases tagged with an older epoch are dropped. Work that
 * outlives a Stop/Start cycle therefore cannot reach peers or disturb the new active count.
 * Background tasks never send directly; they only enqueue.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using forever.RuntimeSupport;
using Newtonsoft.Json;

namespace forever.Goap.Authority
{
    public sealed class FeedbackAuthority
    {
        /// <summary>
        /// Holds a reply together with the account and epoch captured when the request was
        /// accepted. Pump uses them to discard the reply if the peer has logged out, switched
        /// account, or the authority was restarted.
        /// </summary>
        private sealed class PendingReply
        {
            public PendingReply(IServicePeer peer, string account, int epoch, ServiceReply kind, byte[] payload)
            {
                Peer = peer;
                Account = account;
                Epoch = epoch;
                Kind = kind;
                Payload = payload;
            }
            public IServicePeer Peer { get; }
            public string Account { get; }
            public int Epoch { get; }
            public ServiceReply Kind { get; }
            public byte[] Payload { get; }
        }

        /// <summary>
        /// Minimum gap between accepted submissions from one account. Rejected attempts do not
        /// update the stored timestamp.
        /// </summary>
        public const double SubmitIntervalSeconds = 30.0;
        public const double HistoryIntervalSeconds = 1.0;
        /// <summary>
        /// Cap on in-flight submit and history tasks combined, since both share the single active
        /// counter.
        /// </summary>
        public const int MaxActive = 4;
        /// <summary>
        /// Upper bound on queued replies. Queue silently drops anything beyond it.
        /// </summary>
        public const int MaxReplies = 64;
        public const int RepliesPerPump = 16;
        public static readonly TimeSpan SubmitTimeout = TimeSpan.FromSeconds(60);
        public static readonly TimeSpan HistoryTimeout = TimeSpan.FromSeconds(30);

        private readonly Action<string> info;
        private readonly Action<string> warn;
        private readonly Func<DateTime> now;
        /// <summary>
        /// Keys are case-insensitive, so account names differing only in case share one cooldown.
        /// Pump compares accounts the same way.
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTime> lastRequest = new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, DateTime> lastHistory = new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentQueue<PendingReply> replies = new ConcurrentQueue<PendingReply>();
        private readonly object gate = new object();
        /// <summary>
        /// storage and lifetime are non-null together only between a successful Start and the next
        /// Stop. Both are read and written under gate.
        /// </summary>
        private Func<IFeedbackStorage> storage;
        private CancellationTokenSource lifetime;
        private Guid serverRunId;
        private string settingsVersion = "";
        /// <summary>
        /// Number of in-flight background tasks. Stop resets it to 0, and Release decrements it
        /// only for tasks from the current epoch.
        /// </summary>
        private int active;
        /// <summary>
        /// Incremented by every Stop. Pump and Submit's decode-failure path read it without the
        /// lock, through Volatile.Read.
        /// </summary>
        private int epoch;

        public FeedbackAuthority(Action<string> info, Action<string> warn, Func<DateTime> now = null)
        {
            this.info = info ?? throw new ArgumentNullException("info");
            this.warn = warn ?? throw new ArgumentNullException("warn");
            this.now = now ?? (() => DateTime.UtcNow);
        }

        public bool Available
        {
            get
            {
                // Reports true only while a started configuration exists and its lifetime has not
                // been cancelled.
                lock (gate)
                    return storage != null && lifetime != null && !lifetime.IsCancellationRequested;
            }
        }

        public void Start(Func<IFeedbackStorage> storageFactory, Guid currentServerRunId, string currentSettingsVersion)
        {
            // Stopping first means a Start that fails validation leaves the authority stopped
            // rather than keeping the previous configuration.
            Stop();
            if (storageFactory == null)
            {
                warn("[Feedback] Unavailable: Business Central is not configured.");
                return;
            }
            // Requires both a non-empty run id and a settings version that
            // AuthorityRunLogReceipt.IsSettingsVersion accepts.
            if (currentServerRunId == Guid.Empty ||
                !AuthorityRunLogReceipt.IsSettingsVersion(currentSettingsVersion))
            {
                warn("[Feedback] Unavailable: no immutable Business Central run metadata was supplied.");
                return;
            }
            lock (gate)
            {
                storage = storageFactory;
                serverRunId = currentServerRunId;
                settingsVersion = currentSettingsVersion;
                lifetime = new CancellationTokenSource();
            }
        }

        public void Stop()
        {
            lock (gate)
            {
                // Bumping the epoch invalidates every pending reply and Release from tasks begun
                // earlier, even though they may still be running. Their shared token is cancelled
                // on the next line.
                epoch++;
                lifetime?.Cancel();
                lifetime = null;
                storage = null;
                serverRunId = Guid.Empty;
                settingsVersion = "";
                active = 0;
                lastRequest.Clear();
                lastHistory.Clear();
                while (replies.TryDequeue(out _)) { }
            }
        }

        public void Pump()
        {
            // Delivers at most RepliesPerPump replies per call. A reply is sent only if its epoch
            // is current and the peer is still authenticated on the same account (compared
            // case-insensitively). Otherwise it is dequeued and discarded.
            for (var i = 0; i < RepliesPerPump
                && replies.TryDequeue(out var reply); i++)
                if (reply.Epoch == Volatile.Read(ref epoch) &&
                    reply.Peer.Authenticated && string.Equals(
                        reply.Peer.Account, reply.Account,
                        StringComparison.OrdinalIgnoreCase))
                    reply.Peer.Send(reply.Kind, reply.Payload);
        }

        /// <summary>
        /// Returns null when the request is rejected synchronously, even if a failure reply was
        /// queued, and otherwise returns the background storage task. Unauthenticated or
        /// account-less peers get no reply at all.
        /// </summary>
        public Task Submit(IServicePeer peer, byte[] data)
        {
            if (peer == null || !peer.Authenticated ||
                string.IsNullOrEmpty(peer.Account)) return null;
            var account = peer.Account;
            FeedbackSubmission submission;
            // Null data is decoded as an empty array. The listed decode errors produce an
            // "invalid" result with Guid.Empty, since no id is known yet. Other exception types
            // propagate to the caller.
            try { submission = FeedbackProtocol.Decode(data ?? new byte[0]); }
            catch (Exception error) when (error is InvalidDataException ||
                error is JsonException ||
                error is System.Text.DecoderFallbackException ||
                error is ArgumentException)
            {
                warn("[Feedback] Invalid submission (" + error.GetType().Name + ").");
                Result(peer, account, Volatile.Read(ref epoch), Guid.Empty, false, "invalid");
                return null;
            }
            CancellationToken token;
            Func<IFeedbackStorage> factory;
            Guid run;
            string version;
            int current;
            // The checks and the slot reservation happen under one lock, so two concurrent
            // submissions from one account cannot both pass the interval check or push active past
            // MaxActive.
            lock (gate)
            {
                current = epoch;
                if (storage == null || lifetime == null || lifetime.IsCancellationRequested)
                {
                    Result(peer, account, current, submission.Id, false, "unavailable");
                    return null;
                }
                var moment = now();
                // Example: previous accepted at 10:00:00 and moment 10:00:20 gives 20 < 30, so the
                // reply is rate_limit. At 10:00:30 the gap is 30, which is not below the limit, so
                // the submission proceeds.
                if (lastRequest.TryGetValue(account, out var previous) &&
                    (moment - previous).TotalSeconds < SubmitIntervalSeconds)
                {
                    Result(peer, account, current, submission.Id, false, "rate_limit");
                    return null;
                }
                if (active >= MaxActive)
                {
                    Result(peer, account, current, submission.Id, false, "busy");
                    return null;
                }
                active++;
                // The timestamp is recorded only once a slot is reserved, so unavailable or busy
                // rejections never start a cooldown.
                lastRequest[account] = moment;
                // Token, factory and run metadata are copied under the lock, so the task keeps
                // using this epoch's configuration even if Stop or Start run meanwhile.
                token = lifetime.Token;
                factory = storage;
                run = serverRunId;
                version = settingsVersion;
            }
            return Task.Run(async () =>
            {
                try
                {
                    // The linked source cancels on Stop, through lifetime, or after SubmitTimeout,
                    // whichever comes first. A fresh store is created per task and disposed when
                    // it ends.
                    using (var timeout = CancellationTokenSource
                        .CreateLinkedTokenSource(token))
                    using (var store = factory())
                    {
                        timeout.CancelAfter(SubmitTimeout);
                        // now() is evaluated again here, so the stored time is when the storage
                        // call begins, not when the request was accepted.
                        await store.CreateAsync(account, submission, now(), run,
                            version, timeout.Token).ConfigureAwait(false);
                        Result(peer, account, current, submission.Id, true, "");
                        info("[Feedback] Stored report " +
                            submission.Id.ToString("D") + ".");
                    }
                }
                catch (Exception error) when (error is HttpRequestException ||
                    error is BusinessCentralApiException ||
                    error is IOException ||
                    error is JsonException ||
                    error is OperationCanceledException ||
                    error is InvalidOperationException)
                {
                    warn("[Feedback] Storage failed for " +
                        submission.Id.ToString("D") + " (" +
                        error.GetType().Name + ").");
                    Result(peer, account, current, submission.Id, false,
                        "storage_failed");
                }
                finally { Release(current); }
            });
        }

        /// <summary>
        /// Follows the same flow as Submit with these differences: decode failures return null
        /// without any reply, whitespace-only accounts are rejected, and the cooldown is
        /// HistoryIntervalSeconds in its own timestamp map. The active slots are still shared with
        /// Submit.
        /// </summary>
        public Task History(IServicePeer peer, byte[] data)
        {
            if (peer == null || !peer.Authenticated ||
                string.IsNullOrWhiteSpace(peer.Account)) return null;
            var account = peer.Account;
            FeedbackHistoryRequest request;
            try
            {
                request = FeedbackProtocol.DecodeHistoryRequest(
                    data ?? new byte[0]);
            }
            catch (Exception error) when (error is IOException ||
                error is JsonException ||
                error is System.Text.DecoderFallbackException ||
                error is ArgumentException)
            { return null; }
            // The reply is prefilled with RequestId and Offset, so early rejections still echo
            // which request they answer.
            var reply = new FeedbackHistoryResponse
            {
                RequestId = request.RequestId,
                Offset = request.Offset
            };
            CancellationToken token;
            Func<IFeedbackStorage> factory;
            int current;
            lock (gate)
            {
                current = epoch;
                if (storage == null || lifetime == null ||
                    lifetime.IsCancellationRequested)
                {
                    HistoryReply(peer, account, current, reply, "unavailable");
                    return null;
                }
                var moment = now();
                if (lastHistory.TryGetValue(account, out var previous) &&
                    (moment - previous).TotalSeconds < HistoryIntervalSeconds)
                {
                    HistoryReply(peer, account, current, reply, "rate_limit");
                    return null;
                }
                if (active >= MaxActive)
                {
                    HistoryReply(peer, account, current, reply, "busy");
                    return null;
                }
                active++;
                lastHistory[account] = moment;
                token = lifetime.Token;
                factory = storage;
            }
            return Task.Run(async () =>
            {
                try
                {
                    using (var timeout = CancellationTokenSource
                        .CreateLinkedTokenSource(token))
                    using (var store = factory())
                    {
                        timeout.CancelAfter(HistoryTimeout);
                        var response = await store.ListOwnAsync(account, request,
                            timeout.Token).ConfigureAwait(false);
                        // Sends the store's own response. A null Error is normalised to an empty
                        // string, because HistoryReply overwrites the field.
                        HistoryReply(peer, account, current, response,
                            response.Error ?? "");
                    }
                }
                catch (Exception error) when (error is HttpRequestException ||
                    error is BusinessCentralApiException ||
                    error is IOException ||
                    error is JsonException ||
                    error is OperationCanceledException ||
                    error is InvalidOperationException ||
                    error is ArgumentException || error is FormatException)
                {
                    warn("[Feedback] History failed (" +
                        error.GetType().Name + ").");
                    // The prefilled reply is reused for failures, with items cleared and HasMore
                    // false, so a storage failure carries no page data.
                    reply.Items.Clear();
                    reply.HasMore = false;
                    HistoryReply(peer, account, current, reply,
                        "storage_failed");
                }
                finally { Release(current); }
            });
        }

        /// <summary>
        /// Decrements active only when the task's epoch is still current. Stop has already zeroed
        /// the count for older epochs.
        /// </summary>
        private void Release(int run)
        {
            lock (gate)
                if (epoch == run) active--;
        }

        private void Result(IServicePeer peer, string account, int run,
            Guid id, bool stored, string error)
        {
            Queue(peer, account, run, ServiceReply.FeedbackResult,
                FeedbackProtocol.EncodeResult(new FeedbackResult
                {
                    Id = id,
                    Stored = stored,
                    Error = error
                }));
        }

        /// <summary>
        /// Mutates the caller's response by setting Error before encoding it.
        /// </summary>
        private void HistoryReply(IServicePeer peer, string account, int run,
            FeedbackHistoryResponse response, string error)
        {
            response.Error = error;
            Queue(peer, account, run, ServiceReply.FeedbackHistory,
                FeedbackProtocol.EncodeHistoryResponse(response));
        }

        private void Queue(IServicePeer peer, string account, int run,
            ServiceReply kind, byte[] payload)
        {
            lock (gate)
            {
                // The epoch and capacity checks run under gate, so they cannot interleave with
                // Stop's drain. Pump dequeues without the lock, which can only lower Count.
                if (run != epoch || replies.Count >= MaxReplies) return;
                replies.Enqueue(new PendingReply(peer, account, run, kind,
                    payload));
            }
        }
    }
}
