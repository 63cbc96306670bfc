/*
 * Queues create and delete requests for resource entities keyed by Guid, then hands them to a
 * batch write delegate, either from a background timer loop or from explicit flushes. Create and
 * Delete update a shared dictionary under one lock and wake the loop through a semaphore.
 * FlushAsync drains that dictionary in request order and turns each per-request result string into
 * a failure callback. A second semaphore lets only one flush write at a time, so the timer flush,
 * a full flush and a single-entity flush never overlap. GameDocumentPolicy bundles per-document
 * settings and the hashing, validation and merge hooks for three preset documents.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using forever.RuntimeSupport;

namespace forever.Goap.Authority;

// One writer for every resource-entity request. Requests are queued and written
// in batches; a later request for the same entity replaces the earlier one, and
// deleting a still-queued create cancels it.
public sealed class ResourceDeltaWriter : IDisposable
{
    private readonly object gate = new();
    private readonly Dictionary<Guid, Pending> queued = new();
    private readonly SemaphoreSlim signal = new(0);
    private readonly SemaphoreSlim flushGate = new(1, 1);
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// The delegate gets (id, record) pairs, where a null record means delete, and returns results
    /// matched to requests by position; a null or empty string means success, and anything else is
    /// the failure message.
    /// </summary>
    private readonly Func<IReadOnlyList<(Guid, ResourceDeltaRecord)>, CancellationToken, Task<IReadOnlyList<string>>> write;
    private readonly TimeSpan interval;
    /// <summary>
    /// A counter stamped on each request so a batch is written in arrival order, even after
    /// replacements reshuffle the dictionary.
    /// </summary>
    private long sequence;
    private Task? loop;
    /// <summary>
    /// Public counters updated with Interlocked. Sent counts requests handed to the write delegate,
    /// including ones that then failed.
    /// </summary>
    public long Batches, Sent, Cancelled, Failures;

    public ResourceDeltaWriter(BusinessCentralResourceStore store, TimeSpan interval)
        : this(store.WriteDeltasAsync, interval) { }

    public ResourceDeltaWriter(
        Func<IReadOnlyList<(Guid, ResourceDeltaRecord)>, CancellationToken, Task<IReadOnlyList<string>>> write, TimeSpan interval)
    {
        this.write = write ?? throw new ArgumentNullException(nameof(write));
        this.interval = interval;
    }

    public int PendingCount { get { lock (gate) return queued.Count; } }

    public void Start()
    {
        // The ??= under the lock makes repeated Start calls share one loop.
        lock (gate) loop ??= Task.Run(RunAsync);
    }

    public void Create(ResourceDeltaRecord record, Action<string>? failed = null)
    {
        if (record is null) throw new ArgumentNullException(nameof(record));
        // Replaces any queued create or delete for this id, so only the newer request is written,
        // and it gets a fresh, higher sequence.
        lock (gate)
            queued[record.Id] = new Pending
            {
                Id = record.Id,
                Create = record,
                Failed = failed,
                Sequence = ++sequence
            };
        // Released outside the lock; the loop merges extra releases into one flush.
        signal.Release();
    }

    public void Delete(Guid id, Action<string>? failed = null)
    {
        lock (gate)
        {
            // A queued create that was never written is simply dropped, so the delete costs no
            // write and its failed callback is never used. A queued delete, or no entry at all,
            // falls through and queues a delete.
            if (queued.TryGetValue(id, out var pending) && pending.Create is not null)
            {
                queued.Remove(id);
                Interlocked.Increment(ref Cancelled);
                return;
            }
            // Create is left null, which marks this as a delete for the write delegate.
            queued[id] = new Pending { Id = id, Failed = failed, Sequence = ++sequence };
        }
        signal.Release();
    }

    // Drains everything currently queued. It also waits for an in-flight timer
    // batch so callers do not observe a half-flushed batch.
    public async Task FlushAsync(CancellationToken ct)
    {
        await flushGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            List<Pending> batch;
            lock (gate)
            {
                if (queued.Count == 0) return;
                // Snapshot and clear under the lock, so requests made during the write land in a
                // fresh queue.
                batch = [.. queued.Values];
                queued.Clear();
            }
            // Example: Create A (seq 1), Create B (seq 2), then Create A again (seq 3) leaves A=3
            // and B=2, so B is written before A.
            batch.Sort(static (a, b) => a.Sequence.CompareTo(b.Sequence));
            var requests = new List<(Guid, ResourceDeltaRecord)>(batch.Count);
            foreach (var item in batch) requests.Add((item.Id, item.Create!));
            IReadOnlyList<string> results;
            try { results = await write(requests, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // A cancelled batch goes back to the queue unless a newer request replaced it.
                lock (gate) foreach (var item in batch) queued.TryAdd(item.Id, item);
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure marks every request in the batch as failed with the same base
                // exception message, so each callback still fires.
                var message = ex.GetBaseException().Message;
                var all = new string[batch.Count];
                Array.Fill(all, message);
                results = all;
            }
            // Counters rise once per attempted batch, whether or not the write succeeded.
            Interlocked.Increment(ref Batches);
            Interlocked.Add(ref Sent, batch.Count);
            for (int i = 0; i < batch.Count; i++)
            {
                // Results are read by position, so results[i] belongs to batch[i] after the sort.
                if (string.IsNullOrEmpty(results[i])) continue;
                Interlocked.Increment(ref Failures);
                // Callback exceptions are swallowed so one callback cannot stop the rest or skip
                // the release of flushGate.
                try { batch[i].Failed?.Invoke(results[i]); } catch (Exception) { }
            }
        }
        finally { flushGate.Release(); }
    }

    // Same-entity synchronous barrier: lifecycle mutations need an exact
    // observable result, but must not drain unrelated batched attempts.
    public async Task FlushAsync(Guid id, CancellationToken ct)
    {
        Pending? mine;
        // Waiting on flushGate first lets an in-flight batch that may hold an earlier request
        // for this id finish before this entity is taken out.
        await flushGate.WaitAsync(ct).ConfigureAwait(false);
        IReadOnlyList<string> results;
        try
        {
            lock (gate)
            {
                // Only this entity is taken out and written on its own, so
                // unrelated queued requests stay for the timer.
                queued.TryGetValue(id, out mine);
                if (mine is not null) queued.Remove(id);
            }
            if (mine is null)
            {
                // Nothing queued for this id.
                return;
            }
            // Unlike the full flush, a cancelled write here is not put back; the entity has
            // already left the queue when the exception propagates.
            try
            {
                // Written as a one-element batch; a queued delete passes a null record here too.
                results = await write([(mine.Id, mine.Create!)], ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) { results = [ex.GetBaseException().Message]; }
        }
        finally { flushGate.Release(); }
        // Counters and the callback run after flushGate is released, so a slow callback does not
        // hold up other flushes.
        Interlocked.Increment(ref Batches);
        Interlocked.Increment(ref Sent);
        // An empty result list counts as success.
        if (results.Count > 0 && !string.IsNullOrEmpty(results[0]))
        {
            Interlocked.Increment(ref Failures);
            try { mine.Failed?.Invoke(results[0]); } catch (Exception) { }
        }
    }

    private async Task RunAsync()
    {
        var ct = stop.Token;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Waits for at least one request, then sleeps for the batch window so requests
                // arriving meanwhile join the same flush.
                await signal.WaitAsync(ct).ConfigureAwait(false);
                await Task.Delay(interval, ct).ConfigureAwait(false);         // batch window
                while (signal.CurrentCount > 0) signal.Wait(0);               // coalesce signals
                await FlushAsync(ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
    }

    public void Stop(TimeSpan timeout)
    {
        // Ends the loop. If a write in progress throws on cancellation, its requests go back to
        // the queue for the final flush below.
        stop.Cancel();
        try { loop?.Wait(timeout); } catch (AggregateException) { }
        // The stop token is already cancelled, so the final flush gets its own token bounded by
        // the same timeout; Stop can block for about twice the timeout in all.
        using var bounded = new CancellationTokenSource(timeout);
        try { FlushAsync(bounded.Token).Wait(timeout); } catch (AggregateException) { }
    }

    /// <summary>
    /// Cancels the loop without flushing, so requests still queued are not written here.
    /// </summary>
    public void Dispose() { stop.Cancel(); stop.Dispose(); }

    private sealed class Pending
    {
        public Guid Id;
        /// <summary>
        /// Null for a delete request.
        /// </summary>
        public ResourceDeltaRecord? Create;
        public Action<string>? Failed;
        public long Sequence;
    }
}

/// <summary>
/// Per-document configuration: the document name, the permission it needs, the key prefix, and
/// hooks for hashing, validating and merging content. By default there is no validation, and a
/// merge takes the requested content unchanged.
/// </summary>
public sealed class GameDocumentPolicy
{
    public string Document { get; set; } = "";
    public string Permission { get; set; } = "";
    public string Prefix { get; set; } = "";
    public bool ReadRequiresPermission { get; set; }
    public bool OmitUnchangedContent { get; set; }
    public Func<string> Empty { get; set; } = () => "";
    public Func<string, string> Hash { get; set; } = c => SettingsSync.Hash(c, 16384);
    public Action<string> Validate { get; set; } = _ => { };
    public Func<string, string, string> Merge { get; set; } = (_, requested) => requested;
    public Action<string>? Confirmed { get; set; }
    public string ChangedKey { get; set; } = "";
    internal int Queued;
    internal readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// Example: Prefix "designer" with suffix "state" gives "designer_state".
    /// </summary>
    public string Key(string suffix) => Prefix + "_" + suffix;
    /// <summary>
    /// Falls back to Key("changed_reload") when ChangedKey is blank, for example
    /// "item_visual_changed_reload" for the item visuals policy.
    /// </summary>
    internal string Changed => string.IsNullOrEmpty(ChangedKey) ? Key("changed_reload") : ChangedKey;

    /// <summary>
    /// Merge ignores the current content and stores a decode-then-encode round trip of the request,
    /// replacing the whole document.
    /// </summary>
    public static GameDocumentPolicy Designer() => new()
    {
        Document = "designer_presets", Permission = "world.design", Prefix = "designer",
        ReadRequiresPermission = true, ChangedKey = "designer_presets_changed",
        Empty = () => DesignerPlacement.Encode([]),
        Validate = content => DesignerPlacement.Decode(content),
        Merge = (_, requested) => DesignerPlacement.Encode(DesignerPlacement.Decode(requested))
    };

    public static GameDocumentPolicy EquipmentVisuals(
        Func<string, string, bool> slotAllowed) => new()
        {
            Document = "equipment_visual_presets", Permission = "world.design", Prefix = "equipment_visual",
            OmitUnchangedContent = true,
            Empty = () => EquipmentVisualPresets.Encode([]), Hash = EquipmentVisualPresets.Hash,
            Validate = content => EquipmentVisualPresets.Decode(content),
            Merge = (current, requested) => {
                // Every requested item and slot pair is checked before anything is merged, so one
                // disallowed pair rejects the whole request.
                var requests = EquipmentVisualPresets.Decode(requested);
                foreach (var request in requests)
                    if (!slotAllowed(request.Item, request.Slot))
                        throw new FormatException("equipment_visual_invalid_item_slot");
                return EquipmentVisualPresets.Encode(
                    EquipmentVisualPresets.Merge(EquipmentVisualPresets.Decode(current), requests));
            }
        };

    /// <summary>
    /// Confirmed, when given, receives the content already decoded into presets. Passing null
    /// leaves the hook unset.
    /// </summary>
    public static GameDocumentPolicy ItemVisuals(
        Action<List<ItemVisualPreset>>? confirmed) => new()
        {
            Document = "item_visual_presets", Permission = "world.design", Prefix = "item_visual",
            OmitUnchangedContent = true,
            Empty = () => ItemVisualPresets.Empty, Hash = ItemVisualPresets.Hash,
            Validate = content => ItemVisualPresets.Decode(content),
            Merge = (current, requested) => {
                var requests = ItemVisualPresets.Decode(requested);
                // Reject an explicit blank document instead of turning it into a clear.
                if (requests.Count == 0) throw new FormatException("item_visual_invalid_document");
                // The request is combined with the decoded current document by
                // ItemVisualPresets.Merge, then encoded again.
                return ItemVisualPresets.Encode(
                    ItemVisualPresets.Merge(ItemVisualPresets.Decode(current), requests));
            },
            Confirmed = confirmed is null ? null : content => confirmed(ItemVisualPresets.Decode(content))
        };
}
