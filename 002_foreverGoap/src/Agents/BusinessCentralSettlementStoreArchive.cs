/*
 * Keeps the command-receipt archive: hot receipts are the rows in commandReceipts.Confirmed, and
 * archived receipts are the ids of terminal receipts that have left the snapshot. LoadAsync
 * rebuilds the index, and each save calls ReconcileArchivedReceiptsAsync to check receipts that
 * come back and to move terminal ones that left into the index. That keeps them stored in Business
 * Central instead of deleted. Lookups answer from a small first-in-first-out cache, then the hot
 * set, then a single-row fetch. All of this state is shared under receiptLock, and lookups throw
 * until a load has run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using forever.Goap.Protocol;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace forever.Goap.Agents;

public sealed partial class BusinessCentralSettlementStore
{
    /// <summary>
    /// Guards receiptIndexLoaded, archivedReceipts, the cache and its order queue,
    /// receiptConfirmationVersion, and the Confirmed maps when they change.
    /// </summary>
    private readonly object receiptLock = new();
    /// <summary>
    /// Terminal receipts that are no longer hot. Their rows stay in Business Central because they
    /// were removed from Confirmed before the delete pass.
    /// </summary>
    private readonly HashSet<Guid> archivedReceipts = [];
    private readonly Dictionary<Guid, WorldCommandReceipt> archiveCache = [];
    /// <summary>
    /// Order in which entries were added to the cache, so the oldest is evicted first once the
    /// limit is passed.
    /// </summary>
    private readonly Queue<Guid> archiveCacheOrder = new();
    /// <summary>
    /// Allows at most two archive fetches at once.
    /// </summary>
    private readonly SemaphoreSlim archiveFetchGate = new(2, 2);
    internal const int ArchiveCacheLimit = 1024;
    /// <summary>
    /// Up to this many reappearing receipts are checked with one fetch each; above it the whole
    /// ledger is read once.
    /// </summary>
    internal const int ArchiveBulkVerificationThreshold = 64;
    public IWorldCommandReceiptArchive ReceiptArchive => this;
    public bool IsAvailable { get { lock (receiptLock) return receiptIndexLoaded; } }
    /// <summary>
    /// Raised by every receipt Store, every load and every fixture cleanup.
    /// </summary>
    public long ConfirmationVersion { get { lock (receiptLock) return receiptConfirmationVersion; } }
    long receiptConfirmationVersion;
    public int ArchivedReceiptCount { get { lock (receiptLock) return archivedReceipts.Count; } }
    public int HotConfirmedReceiptCount { get { lock (receiptLock) return commandReceipts.Confirmed.Count; } }
    /// <summary>
    /// True for an archived id or a hot terminal receipt; a hot pending receipt or an unknown id
    /// gives false.
    /// </summary>
    public bool Contains(Guid commandId)
    {
        lock (receiptLock)
        {
            if (!receiptIndexLoaded) throw new InvalidOperationException("The command receipt archive is not loaded.");
            return archivedReceipts.Contains(commandId) ||
                (commandReceipts.Confirmed.TryGetValue(commandId.ToString("D"), out var canonical) && IsTerminal(canonical));
        }
    }

    // The cache is only valid while Load's index confirms exactly this terminal receipt; any
    // lifecycle/diagnostic mismatch feeds the next save's ordinary diff instead of being coerced.
    public bool IsConfirmedTerminal(WorldCommandReceipt? receipt)
    {
        // A receipt the writer rejects gives false instead of an exception. Otherwise the result
        // is true only if its rendering equals the confirmed hot row exactly.
        if (receipt is null || receipt.Status == CommandStatus.Pending) return false;
        string canonical;
        try { canonical = Canonical(WriteCommandReceipt(receipt)); } catch (InvalidDataException) { return false; }
        lock (receiptLock)
            return receiptIndexLoaded && commandReceipts.Confirmed.TryGetValue(receipt.CommandId.ToString("D"), out var current)
                && current == canonical;
    }

    /// <summary>
    /// Checks the cache, then a hot terminal row re-read from its stored JSON, then the archive
    /// index; an id known to none of them throws KeyNotFoundException. Only archived ids lead to a
    /// network fetch, which runs outside the lock.
    /// </summary>
    public async Task<WorldCommandReceipt> LoadAsync(Guid commandId, CancellationToken ct)
    {
        lock (receiptLock)
        {
            if (!receiptIndexLoaded) throw new InvalidOperationException("The command receipt archive is not loaded.");
            if (archiveCache.TryGetValue(commandId, out var cached)) return cached.Copy();
            if (commandReceipts.Confirmed.TryGetValue(commandId.ToString("D"), out var canonical) && IsTerminal(canonical))
                return ReadCommandReceipt(JObject.Parse(canonical));
            if (!archivedReceipts.Contains(commandId)) throw new KeyNotFoundException("The command receipt is not archived.");
        }
        // Keep concurrent archive detail reads bounded.
        await archiveFetchGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var receipt = await FetchReceiptAsync(commandId, ct).ConfigureAwait(false);
            // An archived id must resolve to a terminal receipt; a pending one means the ledger
            // and the index disagree.
            if (receipt.Status == CommandStatus.Pending)
                throw new InvalidDataException("Business Central returned a non-terminal archived command receipt.");
            lock (receiptLock)
                if (!archiveCache.ContainsKey(commandId))
                {
                    archiveCache[commandId] = receipt.Copy();
                    archiveCacheOrder.Enqueue(commandId);
                    while (archiveCacheOrder.Count > ArchiveCacheLimit) archiveCache.Remove(archiveCacheOrder.Dequeue());
                }
            return receipt;
        }
        finally { archiveFetchGate.Release(); }
    }

    /// <summary>
    /// A row with no integer status counts as not terminal.
    /// </summary>
    private static bool IsTerminal(string canonical) =>
        JObject.Parse(canonical).Value<int?>("status") is int status && status != (int)CommandStatus.Pending;

    /// <summary>
    /// Reappearing archived receipts are checked against the ledger, and any difference throws
    /// before the save writes anything. Matching ones are dropped from receiptRows so they are not
    /// posted again. Afterwards, terminal hot receipts missing from the snapshot are moved into the
    /// index and out of Confirmed, so the delete pass leaves them alone; pending ones stay and are
    /// deleted.
    /// </summary>
    private async Task<int> ReconcileArchivedReceiptsAsync(Dictionary<string, JObject> receiptRows, CancellationToken ct)
    {
        // A receipt that reappears in the snapshot must exactly match its archived ledger entry.
        var reappeared = new Dictionary<Guid, string>();
        LastSaveArchivedVerified = 0;
        LastSaveArchiveVerifyMs = 0;
        LastSaveReceiptsArchived = 0;
        lock (receiptLock)
            foreach (var row in receiptRows)
                if (archivedReceipts.Contains(Guid.Parse(row.Key))) reappeared[Guid.Parse(row.Key)] = Canonical(row.Value);
        if (reappeared.Count > 0)
        {
            var verify = Stopwatch.StartNew();
            // With 64 or fewer reappeared receipts, each one is fetched; with 65 or more, a single
            // ledger scan is used.
            if (reappeared.Count <= ArchiveBulkVerificationThreshold)
            {
                foreach (var entry in reappeared)
                {
                    var fetched = await FetchReceiptAsync(entry.Key, ct).ConfigureAwait(false);
                    // The fetched receipt is rendered by the same writer, so the comparison does
                    // not depend on how Business Central formats the row.
                    if (Canonical(WriteCommandReceipt(fetched)) != entry.Value)
                        throw ArchivedConflict(entry.Key);
                }
            }
            else
            {
                // One ledger scan is cheaper than one read per id for large sets; the same
                // comparison fences every hit.
                await VerifyArchivedByLedgerScanAsync(reappeared, ct).ConfigureAwait(false);
            }
            foreach (var id in reappeared.Keys) receiptRows.Remove(id.ToString("D"));
            LastSaveArchivedVerified = reappeared.Count;
            LastSaveArchiveVerifyMs = verify.Elapsed.TotalMilliseconds;
        }
        lock (receiptLock)
        {
            // ToList takes a copy before Confirmed is changed inside the loop.
            foreach (var stale in commandReceipts.Confirmed.Where(x => !receiptRows.ContainsKey(x.Key) && IsTerminal(x.Value)).ToList())
            { archivedReceipts.Add(Guid.Parse(stale.Key)); commandReceipts.Confirmed.Remove(stale.Key); LastSaveReceiptsArchived++; }
            // The returned count keeps the world-state row alive while archived receipts exist.
            return archivedReceipts.Count;
        }
    }

    public IReadOnlyList<WorldCommandReceipt> LoadReceiptLedger() => LoadReceiptLedgerAsync(CancellationToken.None).GetAwaiter().GetResult();

    public int DeleteOwnedFixtureReceipts(IReadOnlyCollection<Guid> ownedCommandIds) =>
        DeleteOwnedFixtureReceiptsAsync(ownedCommandIds, CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>
    /// Deletes every ledger receipt of a negative test seed, but only when all of them belong to
    /// the fixture and no world rows are confirmed. If any receipt belongs to someone else, nothing
    /// is deleted.
    /// </summary>
    public async Task<int> DeleteOwnedFixtureReceiptsAsync(IReadOnlyCollection<Guid> ownedCommandIds, CancellationToken ct)
    {
        if (worldSeed >= 0) throw new InvalidOperationException("Fixture receipt cleanup is only allowed for isolated negative test world seeds.");
        if (ownedCommandIds is null || ownedCommandIds.Count == 0 || ownedCommandIds.Contains(Guid.Empty))
            throw new ArgumentException("Owned fixture command ids must be a non-empty list of non-empty GUIDs.", nameof(ownedCommandIds));
        var owned = new HashSet<Guid>(ownedCommandIds);
        await saveGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            lock (receiptLock)
            {
                if (!receiptIndexLoaded) throw new InvalidOperationException("Load the fixture seed before cleaning up its receipts.");
                // Needs a prior empty-snapshot save, so no confirmed row of any set remains.
                if (settlements.Confirmed.Count + buildings.Confirmed.Count + residents.Confirmed.Count +
                    actionStates.Confirmed.Count + commandReceipts.Confirmed.Count > 0)
                    throw new InvalidOperationException("Clear the fixture's world rows (save an empty snapshot) before deleting its receipts.");
            }
            var all = await LoadReceiptLedgerAsync(ct).ConfigureAwait(false);
            var foreign = all.Count(x => !owned.Contains(x.CommandId));
            if (foreign > 0) throw new InvalidOperationException($"{foreign.ToString(CultureInfo.InvariantCulture)} command receipts of this seed are not owned by the fixture; nothing was deleted.");
            // The whole ledger is deleted; owned ids that are not in the ledger are ignored.
            var work = all.Select(x => new RowWrite(x.CommandId.ToString("D"), null, null, WriteKind.Delete)).ToList();
            firstFailure = null;
            // A delete answering 404 counts as done, so a receipt that is already gone is still
            // counted as deleted.
            await WriteBatchAsync(commandReceipts.Name, "", work, ct).ConfigureAwait(false);
            var deleted = 0;
            lock (receiptLock)
            {
                // Only deletes that succeeded leave the index and cache; any failure is reported
                // by the throw below.
                foreach (var row in work.Where(x => x.Done))
                {
                    var id = Guid.Parse(row.Key);
                    archivedReceipts.Remove(id);
                    archiveCache.Remove(id);
                    deleted++;
                }
                receiptConfirmationVersion++;
            }
            if (deleted != work.Count)
                throw new InvalidOperationException($"{(work.Count - deleted).ToString(CultureInfo.InvariantCulture)} owned fixture receipts could not be deleted." +
                    (firstFailure is null ? "" : $" First failure: {firstFailure}"));
            return deleted;
        }
        finally { saveGate.Release(); }
    }

    private static InvalidDataException ArchivedConflict(Guid id) =>
        new($"Agent command receipt {id:D} conflicts with its confirmed Business Central ledger entry.");
}
