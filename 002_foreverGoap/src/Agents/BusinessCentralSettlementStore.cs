/*
 * Saves an agent world snapshot to Business Central entity sets as one HTTP write per changed row,
 * and reads each row back into a typed record. SaveAsync turns every record into a JObject through
 * the Write* methods. NetworkStore.Store then compares each row's compact JSON with that set's
 * Confirmed map and queues a Post, Patch or Delete. WriteBatchAsync sends those writes as
 * multipart batches, and only rows that succeed update Confirmed, so any failed row shows up again
 * in the next save's diff. The Confirmed maps, firstFailure and the batch timer are shared by all
 * calls of one save, which saveGate serialises against loads and fixture cleanup.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using forever.Goap.Authority;
using forever.Goap.Protocol;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace forever.Goap.Agents;

/// <summary>The agent-settlement world lives in Business Central as fixed-identity rows.
/// BC's transaction model is per-document, so a snapshot save cannot be one atomic write: each
/// row is its own POST (new), PATCH (changed) or DELETE (removed), diffed against the rows
/// currently confirmed. A write that fails is kept as pending and retried by the next save.</summary>
public sealed partial class BusinessCentralSettlementStore : ISettlementStore, ISettlementRecoveryPreparation, IDisposable,
    IWorldCommandReceiptArchive, IWorldCommandReceiptArchiveProvider
{
    /// <summary>
    /// Page size for the GetAllAsync reads of settlement, building, resident, action, world and
    /// hot-receipt rows, and of single-receipt fetches.
    /// </summary>
    public const int PageSize = 1000;

    /// <summary>
    /// Larger page size, used only for the id/status receipt index and full ledger reads.
    /// </summary>
    public const int ReceiptIndexPageSize = 10000;
    /// <summary>
    /// Character limits that both the writers and the readers enforce; an over-long value throws
    /// InvalidDataException and is never clipped.
    /// </summary>
    internal const int MaxSimulationStateLength = 16 * 1024;
    internal const int MaxActionPayloadLength = 16 * 1024;
    /// <summary>
    /// Shared by the scheduler state and the world execution checkpoint, since both live on the
    /// single world-state row.
    /// </summary>
    internal const int MaxSchedulerStateLength = 16 * 1024 * 1024;
    /// <summary>
    /// Stored lastGrowthHours for a settlement that never grew: RoundHours writes it for any value
    /// below -9.99999999e8 (such as double.MinValue), and ReadSettlement turns it back into
    /// double.MinValue.
    /// </summary>
    private const decimal NoGrowthSentinel = -999999999m;

    /// <summary>
    /// Client for Business Central requests; it also keeps the batch request, byte and millisecond
    /// totals that each save subtracts to get its own figures.
    /// </summary>
    private readonly BusinessCentralHttp http;
    /// <summary>
    /// Written into every row, used in every $filter, and in text form it is the key of the
    /// world-state row.
    /// </summary>
    private readonly int worldSeed;
    /// <summary>
    /// Stopwatch ticks summed over every batch call of the current save, updated with Interlocked;
    /// SaveAsync resets it to zero when it starts.
    /// </summary>
    private long batchElapsedTicks;
    /// <summary>
    /// Becomes true only after LoadAsync rebuilds the receipt index; until then the archive queries
    /// throw.
    /// </summary>
    private bool receiptIndexLoaded;
    /// <summary>
    /// First recorded write diagnostic of the current save or cleanup, appended to the exception
    /// message when rows fail.
    /// </summary>
    private string? firstFailure;
    /// <summary>
    /// One permit, so a save, the confirmation step of a load and a fixture cleanup never overlap.
    /// </summary>
    private readonly SemaphoreSlim saveGate = new(1, 1);
    /// <summary>
    /// Each Name is the API entity set name used in the URL; Confirmed holds the compact JSON last
    /// known to be stored for each key.
    /// </summary>
    private readonly EntitySet settlements = new() { Name = "agentSettlements" };
    private readonly EntitySet buildings = new() { Name = "agentBuildings" };
    private readonly EntitySet residents = new() { Name = "agentResidents" };
    private readonly EntitySet actionStates = new() { Name = "agentActionStates" };
    private readonly EntitySet worldStates = new() { Name = "agentWorldStates" };
    private readonly EntitySet commandReceipts = new() { Name = "agentCommandReceipts" };

    public BusinessCentralSettlementStore(BusinessCentralOptions options, int worldSeed,
        HttpMessageHandler? handler = null)
    {
        // All requests, including the batch writes and the paged reads, go through this client.
        http = new BusinessCentralHttp(options, handler, interactiveRequests: false);
        this.worldSeed = worldSeed;
    }

    /// <summary>Rows written by the most recent save (create/update/delete); 0 when nothing
    /// changed — the diff makes a quiet tick's save free.</summary>
    public int LastSaveWrites { get; private set; }
    /// <summary>Rows whose write failed and will be retried by the next save.</summary>
    public int LastSaveFailures { get; private set; }
    /// <summary>Requests, content bytes and wall time of the multipart $batch writes of the most
    /// recent save (0 when nothing was pending).</summary>
    public long LastSaveBatchRequests { get; private set; }
    public long LastSaveBatchBytes { get; private set; }
    public double LastSaveBatchMs { get; private set; }
    public double LastSaveBatchRequestMs { get; private set; }
    /// <summary>Total wall time of the most recent save.</summary>
    public double LastSaveDurationMs { get; private set; }
    public int LastSaveArchivedVerified { get; private set; }
    public double LastSaveArchiveVerifyMs { get; private set; }
    public int LastSaveReceiptsArchived { get; private set; }
    /// <summary>Total wall time and hot-receipt size of the most recent snapshot load.</summary>
    public double LastLoadDurationMs { get; private set; }
    public double LastLoadReceiptIndexMs { get; private set; }
    public int LastLoadReceiptIndexRows { get; private set; }
    public int LastLoadHotReceipts { get; private set; }

    /// <summary>
    /// Blocking wrappers over the async versions, for callers of the synchronous ISettlementStore
    /// members.
    /// </summary>
    public AgentWorldSnapshot Load() => LoadAsync(CancellationToken.None).GetAwaiter().GetResult();

    public void Save(AgentWorldSnapshot snapshot) => SaveAsync(snapshot, CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>
    /// Refuses recovery when Business Central is already ahead of the journal snapshot: a higher
    /// revision, or the same revision with later SavedHours once both are rounded to four decimals
    /// (for example 12.5 against 12.4999). Calling Load here also replaces every Confirmed baseline
    /// and the receipt index.
    /// </summary>
    public void PrepareRecovery(AgentWorldSnapshot snapshot)
    {
        if (snapshot is null) throw new ArgumentNullException(nameof(snapshot));
        var authoritative = Load();
        if (authoritative.SnapshotRevision > snapshot.SnapshotRevision ||
            (authoritative.SnapshotRevision == snapshot.SnapshotRevision &&
             Round(authoritative.SavedHours) > Round(snapshot.SavedHours)))
            throw new InvalidDataException("Business Central has a newer recovery boundary than the journal.");
    }

    public async Task SaveAsync(AgentWorldSnapshot snapshot, CancellationToken ct)
    {
        // Counts this save's successful and failed row writes.
        var runtime = new NetworkStore(this, ct);
        var stopwatch = Stopwatch.StartNew();
        // The gate is taken before the try, so the finally block releases only a permit that was
        // actually acquired.
        await saveGate.WaitAsync(ct).ConfigureAwait(false);
        // Batch counters from before the save; the finally block subtracts them to get this save's
        // figures.
        var batchStart = (Requests: http.BatchRequestCount, Bytes: http.BatchRequestBytes, Ms: http.BatchRequestMs);
        try
        {
            Interlocked.Exchange(ref batchElapsedTicks, 0);
            runtime.writes = 0;
            runtime.failures = 0;
            firstFailure = null;

            // ToDictionary throws on a duplicate id, and the Write* methods throw on invalid
            // records, so input like that fails before any request is sent.
            var settlementRows = snapshot.Settlements.ToDictionary(s => s.Id.ToString("D"), WriteSettlement);
            var buildingRows = snapshot.Buildings.ToDictionary(b => b.Id.ToString("D"), WriteBuilding);
            var residentRows = snapshot.Residents.ToDictionary(r => r.Id.ToString("D"), WriteResident);
            var actionRows = snapshot.ActionStates.ToDictionary(a => a.Id.ToString("D"), WriteActionState);
            var receiptRows = snapshot.CommandReceipts.ToDictionary(r => r.CommandId.ToString("D"), WriteCommandReceipt);
            // Must run before the receipt Store: it removes re-sent archived receipts from
            // receiptRows and moves terminal confirmed receipts that left the snapshot into the
            // archive index. It returns the size of that index.
            var archiveWorkCount = await ReconcileArchivedReceiptsAsync(receiptRows, ct).ConfigureAwait(false);
            // Built before any write, so a scheduler or checkpoint that fails validation aborts
            // the save before a row changes.
            var worldRow = WriteWorldState(snapshot);
            // Settlements, buildings and residents are upserted first, parents before children,
            // but their deletes wait until action states and receipts are done, and then run child
            // before parent.
            await runtime.Store(settlements, settlementRows, deletes: false, "").ConfigureAwait(false);
            await runtime.Store(buildings, buildingRows, deletes: false, "").ConfigureAwait(false);
            await runtime.Store(residents, residentRows, deletes: false, "").ConfigureAwait(false);
            await runtime.Store(actionStates, actionRows, deletes: true, "").ConfigureAwait(false);
            await runtime.Store(commandReceipts, receiptRows, deletes: true, "").ConfigureAwait(false);
            // A resident can move into another settlement's dictionary between two atomic world
            // snapshots; removing it from its former parent must not invalidate its live action.
            await runtime.Store(residents, residentRows, deletes: true, "", writeRows: false).ConfigureAwait(false);
            await runtime.Store(buildings, buildingRows, deletes: true, "", writeRows: false).ConfigureAwait(false);
            await runtime.Store(settlements, settlementRows, deletes: true, "", writeRows: false).ConfigureAwait(false);

            // The world row stays while anything else belongs to the seed, archived receipts
            // included; otherwise it is deleted. For example, an empty snapshot with no archive
            // leaves an empty map, and deletes: true removes a confirmed world row.
            var hasWorldRows = settlementRows.Count > 0 || buildingRows.Count > 0 ||
                residentRows.Count > 0 || actionRows.Count > 0 || snapshot.Scheduler != null ||
                receiptRows.Count > 0 || archiveWorkCount > 0 ||
                snapshot.PendingWorldActions.Count > 0 || snapshot.MigrationArrivals.Count > 0;
            Dictionary<string, JObject> world = hasWorldRows
                ? new() { [WorldStateKey] = worldRow }
                : [];
            await runtime.Store(worldStates, world, deletes: !hasWorldRows, "").ConfigureAwait(false);

            // Set before the throw, so callers can read the counts even when the save fails.
            LastSaveWrites = runtime.writes;
            LastSaveFailures = runtime.failures;
            // Raised only after every set was tried; rows that were written stay confirmed, and
            // failed rows stay out of Confirmed and differ again next time.
            if (runtime.failures > 0)
                throw new InvalidOperationException($"{runtime.failures.ToString(CultureInfo.InvariantCulture)} agent world rows could not be written to Business Central; they are retried with the next save." +
                    (firstFailure is null ? "" : $" First failure: {firstFailure}"));
        }
        finally
        {
            // Runs on success and failure alike, so the batch and duration figures always describe
            // this save.
            stopwatch.Stop();
            LastSaveBatchRequests = http.BatchRequestCount - batchStart.Requests;
            LastSaveBatchBytes = http.BatchRequestBytes - batchStart.Bytes;
            LastSaveBatchMs = Interlocked.Read(ref batchElapsedTicks) * 1000.0 / Stopwatch.Frequency;
            LastSaveBatchRequestMs = http.BatchRequestMs - batchStart.Ms;
            LastSaveDurationMs = stopwatch.Elapsed.TotalMilliseconds;
            saveGate.Release();
        }
    }

    /// <summary>
    /// Created per save; writes and failures add up over all Store calls of that save.
    /// </summary>
    private sealed class NetworkStore(BusinessCentralSettlementStore store, CancellationToken token)
    {
        public int writes;
        public int failures;

        /// <summary>
        /// keyQuote is placed around the key in the entity path, and each caller passes "" for the
        /// unquoted GUID keys. When writeRows is false only the delete pass runs.
        /// </summary>
        internal async Task Store(EntitySet set, Dictionary<string, JObject> rows, bool deletes, string keyQuote,
            bool writeRows = true)
        {
            var work = new List<RowWrite>();
            if (writeRows)
                foreach (var entry in rows)
                {
                    // Rendered once, so the value stored in Confirmed is exactly the one compared
                    // here.
                    var canonical = Canonical(entry.Value);
                    // A key missing from Confirmed becomes a Post, a different rendering becomes a
                    // Patch, and an identical one needs no request.
                    if (!set.Confirmed.TryGetValue(entry.Key, out var confirmed))
                        work.Add(new RowWrite(entry.Key, entry.Value, canonical, WriteKind.Post));
                    else if (confirmed != canonical)
                        work.Add(new RowWrite(entry.Key, entry.Value, canonical, WriteKind.Patch));
                }
            // Any confirmed key no longer among the rows is deleted; Delete writes carry no body
            // or canonical text.
            if (deletes)
                foreach (var key in set.Confirmed.Keys.Where(k => !rows.ContainsKey(k)))
                    work.Add(new RowWrite(key, null, null, WriteKind.Delete));

            await store.WriteBatchAsync(set.Name, keyQuote, work, token).ConfigureAwait(false);
            // Confirmed is changed under receiptLock because the archive queries read the receipt
            // set under that lock.
            lock (store.receiptLock)
            {
                foreach (var row in work)
                    if (!row.Done) failures++;
                    else
                    {
                        writes++;
                        // A null Canonical marks a finished delete, so the key leaves the
                        // baseline; any other finished write stores its rendering.
                        if (row.Canonical is null) set.Confirmed.Remove(row.Key);
                        else set.Confirmed[row.Key] = row.Canonical;
                    }
                // Raised after every Store of the receipt set, even one with no work, so readers
                // of ConfirmationVersion can tell the hot receipts may have changed.
                if (ReferenceEquals(set, store.commandReceipts)) store.receiptConfirmationVersion++;
            }
        }
    }

    /// <summary>One logical row write inside a multipart chunk. <see cref="Canonical"/> is the body
    /// serialised the same way confirmed rows are stored (and diffed), captured exactly once so the
    /// diff can never compare a different rendering than the one sent. A <c>Patch</c> that answers 404
    /// (removed while its delete was pending) is converted to a <c>Post</c> and retried; a <c>Post</c>
    /// that answers 409/400 (the row already exists) is converted to a <c>Patch</c>.</summary>
    private enum WriteKind { Post, Patch, Delete }
    private sealed class RowWrite(string key, JObject? body, string? canonical, WriteKind kind)
    {
        public string Key { get; } = key;
        public JObject? Body { get; } = body;
        public string? Canonical { get; } = canonical;
        /// <summary>
        /// Kind can be changed so a write can be flipped; Retried makes sure each row flips at most
        /// once, which bounds the WriteBatchAsync loop.
        /// </summary>
        public WriteKind Kind { get; set; } = kind;
        /// <summary>
        /// Set by WriteBatchAsync; Store counts a row that is not Done as a failure and leaves its
        /// baseline as it was.
        /// </summary>
        public bool Done { get; set; }
        public bool Retried { get; set; }
    }

    private sealed class EntitySet
    {
        public string Name = "";
        /// <summary>
        /// Keyed by the id in "D" format with ordinal comparison, matching the keys the snapshot
        /// dictionaries and Confirm build.
        /// </summary>
        public readonly Dictionary<string, string> Confirmed = new(StringComparer.Ordinal);
    }

    // Checkpoint of the pending world actions and migration arrivals, stored with the world state row.
    private sealed class WorldExecutionCheckpoint
    {
        public long SnapshotRevision;
        /// <summary>
        /// ValidateExecutionState accepts only version 1.
        /// </summary>
        public int SchemaVersion = 1;
        public List<PendingWorldAction> PendingWorldActions = [];
        public List<MigrationArrivalRecord> MigrationArrivals = [];
    }

    /// <summary>
    /// Each pass sends every pending write of one set in a single batch, and reads the results by
    /// the same index as the operations. Rows that flipped kind form the next pass, so there are at
    /// most two passes. A transport failure ends the loop and leaves that pass's rows not Done.
    /// </summary>
    private async Task WriteBatchAsync(string set, string keyQuote,
        List<RowWrite> work, CancellationToken ct)
    {
        while (work.Count > 0)
        {
            // One multipart request carries every pending row operation of this set.
            var operations = new List<BatchOperation>(work.Count);
            foreach (var row in work)
            {
                // Patch and Delete address the keyed entity; Post goes to the collection path.
                var entityPath = $"{http.CompanySegment}{set}({keyQuote}{row.Key}{keyQuote})";
                operations.Add(row.Kind switch
                {
                    WriteKind.Post => new BatchOperation("POST", $"{http.CompanySegment}{set}", row.Body!, ifMatchAny: false),
                    WriteKind.Patch => new BatchOperation("PATCH", entityPath, row.Body!, ifMatchAny: true),
                    _ => new BatchOperation("DELETE", entityPath, null, ifMatchAny: true)
                });
            }
            var stopwatch = Stopwatch.StartNew();
            IReadOnlyList<BatchResult> statuses;
            // A TaskCanceledException counts as a timeout only when the caller's token was not
            // cancelled; a real cancellation propagates.
            try { statuses = await http.BatchAsync(http.WorldGroupPath, operations, ct).ConfigureAwait(false); }
            catch (Exception exception) when (exception is HttpRequestException or BusinessCentralApiException or InvalidDataException ||
                                              (exception is TaskCanceledException && !ct.IsCancellationRequested))
            {
                NoteFailure(set, exception switch
                {
                    BusinessCentralApiException batchFailure => batchFailure.Message,
                    InvalidDataException dataFailure => dataFailure.Message,
                    TaskCanceledException => "timeout",
                    _ => exception.Message
                });
                // No row of this pass is marked Done, so Store counts each of them as a failure.
                break;
            }
            finally
            {
                stopwatch.Stop();
                // Added even when the batch throws, so LastSaveBatchMs includes failed attempts.
                Interlocked.Add(ref batchElapsedTicks, stopwatch.ElapsedTicks);
            }
            var next = new List<RowWrite>();
            for (var index = 0; index < work.Count; index++)
            {
                var row = work[index];
                var status = statuses[index];
                // A delete that answers 404 counts as done, because the row is already gone.
                if (status.Succeeded || (row.Kind == WriteKind.Delete && (int)status.Status == 404))
                {
                    row.Done = true;
                    continue;
                }
                // A Patch that answers 404 becomes a Post, and a Post that answers 409 or 400
                // becomes a Patch, each only once. A row that fails again after flipping falls
                // through to a recorded failure.
                if (!row.Retried && ((row.Kind == WriteKind.Patch && (int)status.Status == 404) ||
                                     (row.Kind == WriteKind.Post &&
                                      ((int)status.Status == 409 || (int)status.Status == 400))))
                {
                    row.Kind = row.Kind == WriteKind.Patch ? WriteKind.Post : WriteKind.Patch;
                    row.Retried = true;
                    next.Add(row);
                    continue;
                }
                // The message text is read from the error object of the batch response body, if
                // there is one.
                NoteFailure(set, $"{row.Kind} {row.Key} {status.ErrorCode} {status.Body?["error"]?.Value<string>("message")}");
            }
            work = next;
        }
    }

    /// <summary>
    /// Keeps the first diagnostic, except that one containing " http_0" is replaced by the first
    /// later one without it. For example, "agentResidents: Post … http_0" gives way to a following
    /// "agentBuildings: Patch … 409 …".
    /// </summary>
    private void NoteFailure(string set, string reason)
    {
        // An actual service/data failure is more informative than the matching timeout sharing this
        // transport chunk; preserve the first such diagnostic.
        if (firstFailure is null || (firstFailure.Contains(" http_0") && !reason.Contains(" http_0")))
            firstFailure = $"{set}: {reason}";
    }

    /// <summary>
    /// Compact JSON in the property order the Write* methods build, so the same record always
    /// renders the same string.
    /// </summary>
    private static string Canonical(JObject row) => row.ToString(Formatting.None);
    /// <summary>
    /// Rounds to four decimals through decimal, with Math.Round's default round-half-to-even;
    /// 1.23456 becomes 1.2346. The cast throws OverflowException for NaN, infinity or values beyond
    /// decimal's range.
    /// </summary>
    private static decimal Round(double value) => Math.Round((decimal)value, 4);
    /// <summary>
    /// Example: double.MinValue would overflow the decimal cast, so it is stored as -999999999, and
    /// ReadSettlement maps that back to double.MinValue.
    /// </summary>
    private static decimal RoundHours(double value) => value < -9.99999999e8 ? -999999999 : Round(value);
    /// <summary>
    /// Null, empty or malformed text gives Guid.Empty instead of throwing.
    /// </summary>
    private static Guid ParseGuid(string text) => Guid.TryParse(text, out var g) ? g : Guid.Empty;
    /// <summary>
    /// Cuts off the tail past max characters.
    /// </summary>
    private static string Clip(string text, int max) => text.Length <= max ? text : text[..max];
    /// <summary>
    /// Text fields are clipped to their column lengths. LoadAsync confirms rows through this same
    /// writer, so a clipped value still matches its baseline after a reload.
    /// </summary>
    private JObject WriteSettlement(SettlementRecord r) => new()
    {
        ["id"] = r.Id.ToString("D"), ["worldSeed"] = worldSeed,
        ["name"] = Clip(r.Name, 80), ["strategyId"] = Clip(r.StrategyId, 50), ["cityWorksiteId"] = Clip(r.CityWorksiteId, 50),
        ["centerX"] = Round(r.Center.X), ["centerY"] = Round(r.Center.Y), ["centerZ"] = Round(r.Center.Z),
        ["colorRgba"] = r.ColorRgba, ["foundedHours"] = Round(r.FoundedHours), ["lastGrowthHours"] = RoundHours(r.LastGrowthHours),
        ["bootstrapSpawned"] = r.BootstrapSpawned,
        ["stock"] = Clip(AgentWorldSnapshots.EncodeCounts(r.Stock), 2048), ["orders"] = Clip(AgentWorldSnapshots.EncodeCounts(r.Orders), 2048),
        ["archetypeId"] = Clip(r.ArchetypeId, 50), ["culture"] = Clip(r.Culture, 50), ["affiliatedSettlementId"] = r.AffiliatedSettlementId.ToString("D"),
        ["treasury"] = r.Treasury, ["stockQuality"] = Clip(AgentWorldSnapshots.EncodeCounts(r.StockQuality), 2048),
        ["relations"] = Clip(AgentWorldSnapshots.EncodeRelations(r.Conflicts, r.TradeTies), 2048)
    };
    /// <summary>
    /// Missing fields fall back to defaults, and colorRgba defaults to 0xFFFFFFFF. A missing or
    /// sentinel lastGrowthHours gives double.MinValue.
    /// </summary>
    private static SettlementRecord ReadSettlement(JObject row)
    {
        var growth = row.Value<decimal?>("lastGrowthHours") ?? NoGrowthSentinel;
        var (conflicts, ties) = AgentWorldSnapshots.DecodeRelations(row.Value<string>("relations"));
        return new SettlementRecord
        {
            Id = ParseGuid(row.Value<string>("id")!), Name = row.Value<string>("name") ?? "",
            StrategyId = row.Value<string>("strategyId") ?? "", CityWorksiteId = row.Value<string>("cityWorksiteId") ?? "",
            Center = new Vec3(row.Value<double?>("centerX") ?? 0, row.Value<double?>("centerY") ?? 0, row.Value<double?>("centerZ") ?? 0),
            ColorRgba = (uint)(row.Value<long?>("colorRgba") ?? 0xFFFFFFFF),
            FoundedHours = row.Value<double?>("foundedHours") ?? 0, LastGrowthHours = growth <= NoGrowthSentinel ? double.MinValue : (double)growth,
            BootstrapSpawned = row.Value<int?>("bootstrapSpawned") ?? 0,
            Stock = AgentWorldSnapshots.DecodeCounts(row.Value<string>("stock")), Orders = AgentWorldSnapshots.DecodeCounts(row.Value<string>("orders")),
            ArchetypeId = row.Value<string>("archetypeId") ?? "", Culture = row.Value<string>("culture") ?? "",
            AffiliatedSettlementId = ParseGuid(row.Value<string>("affiliatedSettlementId")!), Treasury = row.Value<int?>("treasury") ?? 0,
            StockQuality = AgentWorldSnapshots.DecodeCounts(row.Value<string>("stockQuality")),
            Conflicts = conflicts, TradeTies = ties
        };
    }

    /// <summary>
    /// Delivered becomes "n=&lt;length&gt;", followed by ";" and the slot counts keyed by index
    /// only if some slot is non-zero. For example [0,0] gives "n=2", while [0,3,0] gives "n=3;"
    /// plus the encoded counts for slots 0 to 2.
    /// </summary>
    private JObject WriteBuilding(BuildingRecord b)
    {
        var delivered = new Dictionary<string, int>();
        for (var i = 0; i < b.Delivered.Length; i++) delivered[i.ToString(CultureInfo.InvariantCulture)] = b.Delivered[i];
        return new JObject
        {
            ["id"] = b.Id.ToString("D"), ["worldSeed"] = worldSeed, ["settlementId"] = b.SettlementId.ToString("D"),
            ["worksiteId"] = Clip(b.WorksiteId, 50), ["positionX"] = Round(b.Position.X), ["positionY"] = Round(b.Position.Y), ["positionZ"] = Round(b.Position.Z),
            ["yaw"] = Round(b.Yaw), ["completed"] = b.Completed, ["revision"] = b.Revision, ["ownerPlayer"] = Clip(b.OwnerPlayer, 80),
            ["modifiers"] = Clip(AgentWorldSnapshots.EncodeModifiers(b.Modifiers), 1024),
            ["ledger"] = Clip(AgentWorldSnapshots.EncodeCounts(b.Ledger), 2048), ["ledgerQuality"] = Clip(AgentWorldSnapshots.EncodeCounts(b.LedgerQuality), 1024),
            ["coins"] = b.Coins,
            ["delivered"] = Clip("n=" + b.Delivered.Length.ToString(CultureInfo.InvariantCulture) +
                                          (delivered.Values.Any(v => v != 0) ? ";" + AgentWorldSnapshots.EncodeCounts(delivered) : ""), 250)
        };
    }
    /// <summary>
    /// The "n" entry sets the array length, which is clamped to 0–64. Numeric keys inside that
    /// range fill their slots and other keys are ignored, so a row saying n=100 reads back as 64
    /// slots.
    /// </summary>
    private static BuildingRecord ReadBuilding(JObject row)
    {
        var delivered = AgentWorldSnapshots.DecodeCounts(row.Value<string>("delivered"));
        delivered.TryGetValue("n", out var length);
        // Business Central text is a persistence boundary, not proof of a legal world size. Clamp
        // while reading and let gameplay identity/slot validation reject any bad row/value.
        var values = new int[Math.Max(0, Math.Min(length, 64))];
        foreach (var entry in delivered)
            if (int.TryParse(entry.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out var index) &&
                index >= 0 && index < values.Length) values[index] = entry.Value;
        return new BuildingRecord
        {
            Id = ParseGuid(row.Value<string>("id")!), SettlementId = ParseGuid(row.Value<string>("settlementId")!),
            WorksiteId = row.Value<string>("worksiteId") ?? "",
            Position = new Vec3(row.Value<double?>("positionX") ?? 0, row.Value<double?>("positionY") ?? 0, row.Value<double?>("positionZ") ?? 0),
            Yaw = row.Value<float?>("yaw") ?? 0, Completed = row.Value<bool?>("completed") ?? false,
            Revision = row.Value<long?>("revision") ?? 0, Delivered = values, OwnerPlayer = row.Value<string>("ownerPlayer") ?? "",
            Modifiers = AgentWorldSnapshots.DecodeModifiers(row.Value<string>("modifiers")),
            Ledger = AgentWorldSnapshots.DecodeCounts(row.Value<string>("ledger")),
            LedgerQuality = AgentWorldSnapshots.DecodeCounts(row.Value<string>("ledgerQuality")),
            Coins = Math.Max(0, row.Value<int?>("coins") ?? 0)
        };
    }

    /// <summary>
    /// EncodeSimulationState validates the state and rejects an over-long encoding, so an invalid
    /// resident aborts the whole save.
    /// </summary>
    private JObject WriteResident(ResidentRecord r) => new()
    {
        ["id"] = r.Id.ToString("D"), ["worldSeed"] = worldSeed,
        // Must fit Agent Resident.Name (String[80]).
        ["settlementId"] = r.SettlementId.ToString("D"), ["name"] = Clip(r.Name, 80),
        ["gender"] = (int)r.Gender, ["jobId"] = Clip(r.JobId, 50),
        ["positionX"] = Round(r.Position.X), ["positionY"] = Round(r.Position.Y), ["positionZ"] = Round(r.Position.Z),
        ["hunger"] = Round(r.Hunger), ["energy"] = Round(r.Energy), ["social"] = Round(r.Social),
        ["carryKey"] = Clip(r.CarryKey, 50), ["carryAmount"] = r.CarryAmount,
        ["homeId"] = r.HomeId.ToString("D"), ["partnerId"] = r.PartnerId.ToString("D"), ["bornHours"] = Round(r.BornHours),
        ["coins"] = r.Coins, ["carryQuality"] = r.CarryQuality,
        ["travel"] = Clip(r.Travel?.Encode() ?? "", 200),
        ["simulationState"] = EncodeSimulationState(r.SimulationState)
    };
    /// <summary>
    /// Empty simulation text gives a fresh ResidentSimulationState. Over-long, null-decoding or
    /// invalid-credit states throw, and that fails the whole load.
    /// </summary>
    private static ResidentRecord ReadResident(JObject row)
    {
        var simulationText = row.Value<string>("simulationState") ?? "";
        if (simulationText.Length > MaxSimulationStateLength)
            throw new InvalidDataException($"Business Central returned a resident simulation state above {MaxSimulationStateLength} characters.");
        var simulation = simulationText.Length == 0
            ? new ResidentSimulationState()
            : JsonConvert.DeserializeObject<ResidentSimulationState>(simulationText)
              ?? throw new InvalidDataException("Business Central returned an empty resident simulation state.");
        if (!simulation.HasValidWorkCredit)
            throw new InvalidDataException($"Invalid resident simulation state version or work credit ({simulation.FormatVersion}).");
        return new ResidentRecord
        {
            Id = ParseGuid(row.Value<string>("id")!), SettlementId = ParseGuid(row.Value<string>("settlementId")!),
            Name = row.Value<string>("name") ?? "", Gender = (Gender)(byte)(row.Value<int?>("gender") ?? 0),
            JobId = row.Value<string>("jobId") ?? "",
            Position = new Vec3(row.Value<double?>("positionX") ?? 0, row.Value<double?>("positionY") ?? 0, row.Value<double?>("positionZ") ?? 0),
            Hunger = row.Value<float?>("hunger") ?? 0, Energy = row.Value<float?>("energy") ?? 1, Social = row.Value<float?>("social") ?? 0,
            CarryKey = row.Value<string>("carryKey") ?? "", CarryAmount = row.Value<int?>("carryAmount") ?? 0,
            HomeId = ParseGuid(row.Value<string>("homeId")!), PartnerId = ParseGuid(row.Value<string>("partnerId")!), BornHours = row.Value<double?>("bornHours") ?? 0,
            Coins = row.Value<int?>("coins") ?? 0, CarryQuality = row.Value<int?>("carryQuality") ?? 0,
            Travel = TravelState.Decode(row.Value<string>("travel")),
            SimulationState = simulation
        };
    }

    /// <summary>Durable input and phase of an in-progress action.</summary>
    private JObject WriteActionState(ResidentActionStateRecord action)
    {
        // Every check throws instead of clipping; an action state that cannot be stored exactly
        // stops the save before any request is sent.
        if (!ResidentActionStateRecord.IsSupportedFormatVersion(action.FormatVersion))
            throw new InvalidDataException($"Unsupported resident action state version {action.FormatVersion}.");
        if (action.Id == Guid.Empty || action.ResidentId == Guid.Empty || action.CommandId == Guid.Empty)
            throw new InvalidDataException("Resident action state requires non-empty action, resident and command IDs.");
        // An action state shares its key with the command it runs, so Id and CommandId must be
        // equal.
        if (action.Id != action.CommandId || action.Revision < 0)
            throw new InvalidDataException("Resident action state ID must equal its command ID and revision cannot be negative.");
        if (action.Payload is null || action.IntentKind is null || action.IntentTarget is null ||
            action.UnitKey is null || action.Phase is null)
            throw new InvalidDataException("Resident action state strings cannot be null.");
        if (action.Payload.Length > MaxActionPayloadLength)
            throw new InvalidDataException($"Resident action payload exceeds the Business Central limit of {MaxActionPayloadLength} characters.");
        // Reject too long before writing: silently truncating would corrupt the durable action.
        if (action.IntentKind.Length > 50 || action.IntentTarget.Length > 250 ||
            action.UnitKey.Length > 100 ||
            action.Phase.Length > 50)
            throw new InvalidDataException("Resident action state metadata exceeds its Business Central field limit.");
        // After the length checks above, these Clip calls leave the strings unchanged.
        return new JObject
        {
            ["id"] = action.Id.ToString("D"), ["worldSeed"] = worldSeed,
            ["residentId"] = action.ResidentId.ToString("D"), ["commandId"] = action.CommandId.ToString("D"),
            ["formatVersion"] = action.FormatVersion, ["revision"] = action.Revision,
            ["intentKind"] = Clip(action.IntentKind, 50), ["intentTarget"] = Clip(action.IntentTarget, 250),
            ["unitKey"] = Clip(action.UnitKey, 100), ["phase"] = Clip(action.Phase, 50),
            ["payload"] = action.Payload, ["simulationTimeHours"] = Round(action.SimulationTimeHours)
        };
    }

    /// <summary>
    /// Repeats the version, id, revision and payload checks of WriteActionState on data read back;
    /// the shorter metadata fields are not length-checked here.
    /// </summary>
    private static ResidentActionStateRecord ReadActionState(JObject row)
    {
        var record = new ResidentActionStateRecord
        {
            FormatVersion = row.Value<int?>("formatVersion") ?? 0, Id = ParseGuid(row.Value<string>("id")!),
            ResidentId = ParseGuid(row.Value<string>("residentId")!), CommandId = ParseGuid(row.Value<string>("commandId")!),
            Revision = row.Value<long?>("revision") ?? 0, IntentKind = row.Value<string>("intentKind") ?? "",
            IntentTarget = row.Value<string>("intentTarget") ?? "", UnitKey = row.Value<string>("unitKey") ?? "",
            Phase = row.Value<string>("phase") ?? "", Payload = row.Value<string>("payload") ?? "",
            SimulationTimeHours = row.Value<double?>("simulationTimeHours") ?? 0
        };
        if (!ResidentActionStateRecord.IsSupportedFormatVersion(record.FormatVersion))
            throw new InvalidDataException($"Business Central returned unsupported resident action state version {record.FormatVersion}.");
        if (record.Id == Guid.Empty || record.ResidentId == Guid.Empty || record.CommandId == Guid.Empty ||
            record.Id != record.CommandId || record.Revision < 0 || record.Payload.Length > MaxActionPayloadLength)
            throw new InvalidDataException("Business Central returned invalid resident action-state metadata.");
        return record;
    }

    /// <summary>
    /// Throws on invalid work credit or on JSON longer than 16 KiB.
    /// </summary>
    private static string EncodeSimulationState(ResidentSimulationState state)
    {
        if (!state.HasValidWorkCredit)
            throw new InvalidDataException($"Invalid resident simulation state version or work credit ({state.FormatVersion}).");
        var encoded = JsonConvert.SerializeObject(state);
        if (encoded.Length > MaxSimulationStateLength)
            throw new InvalidDataException($"Resident simulation state exceeds the Business Central limit of {MaxSimulationStateLength} characters.");
        return encoded;
    }

    /// <summary>
    /// The row has no id property; its key is WorldStateKey. The scheduler is validated against
    /// SavedHours while encoding, so a scheduler ahead of its checkpoint stops the save.
    /// </summary>
    private JObject WriteWorldState(AgentWorldSnapshot snapshot) => new()
    {
        ["worldSeed"] = worldSeed, ["savedHours"] = Round(snapshot.SavedHours), ["schedulerState"] = EncodeSchedulerState(snapshot.Scheduler, snapshot.SavedHours),
        ["executionState"] = EncodeExecutionState(snapshot)
    };

    // A confirmed receipt is an immutable ownership fact. Mirror AL constraints in full before
    // serialising so an oversized diagnostic or identity cannot enter a shared durable ledger.
    private JObject WriteCommandReceipt(WorldCommandReceipt receipt)
    {
        // Status must be 1 to 5 as a byte.
        if (receipt.CommandId == Guid.Empty || (byte)receipt.Status < 1 || (byte)receipt.Status > 5)
            throw new InvalidDataException("Agent command receipt has an invalid identity or status.");
        // ExactText throws instead of clipping, unlike the other writers, so a receipt is stored
        // exactly or not at all.
        return new JObject
        {
            ["id"] = receipt.CommandId.ToString("D"), ["worldSeed"] = worldSeed,
            ["actorId"] = receipt.ActorId.ToString("D"), ["unitKey"] = ExactText(receipt.UnitKey, 100),
            ["kind"] = ExactText(receipt.Kind, 50, required: true), ["target"] = ExactText(receipt.Target, 250),
            ["amount"] = receipt.Amount, ["status"] = (int)receipt.Status, ["reason"] = ExactText(receipt.Reason, 250)
        };
    }

    private WorldCommandReceipt ReadCommandReceipt(JObject row)
    {
        // Both ids must parse, and status (1–5) and amount must be present as integers; otherwise
        // the row is rejected.
        if (!Guid.TryParse(row.Value<string>("id"), out var id) ||
            !Guid.TryParse(row.Value<string>("actorId"), out var actorId) ||
            row.Value<int?>("status") is not int status || status is < 1 or > 5 ||
            row.Value<int?>("amount") is not int amount)
            throw new InvalidDataException("Business Central returned an invalid agent command receipt.");
        var receipt = new WorldCommandReceipt
        {
            CommandId = id, ActorId = actorId, UnitKey = row.Value<string>("unitKey"), Kind = row.Value<string>("kind"),
            Target = row.Value<string>("target"), Amount = amount, Status = (CommandStatus)(byte)status,
            Reason = row.Value<string>("reason")
        };
        WriteCommandReceipt(receipt); // shared bounds/null validation; discard the serialization
        return receipt;
    }

    /// <summary>
    /// Null is rejected even for optional fields, while "" passes unless required. For example, a
    /// null Reason throws, an empty Reason is stored, and a blank Kind throws.
    /// </summary>
    private static string ExactText(string? value, int limit, bool required = false)
    {
        if (value is null || value.Length > limit || (required && string.IsNullOrWhiteSpace(value)))
            throw new InvalidDataException("Agent command metadata is missing or exceeds its Business Central field limit.");
        return value;
    }

    private static string EncodeExecutionState(AgentWorldSnapshot snapshot)
    {
        // The global revision is zero both for the historical schema and for a fresh world before
        // any transition. Keep the wire condition aligned with ReadExecutionState's "" default,
        // so the first durable revision (1) remains distinguishable.
        if (snapshot.SnapshotRevision == 0 && snapshot.PendingWorldActions.Count == 0 &&
            snapshot.MigrationArrivals.Count == 0)
            return "";
        // The lists are placed in the checkpoint as they are and validated before serialising.
        var checkpoint = new WorldExecutionCheckpoint
        {
            SnapshotRevision = snapshot.SnapshotRevision,
            PendingWorldActions = snapshot.PendingWorldActions,
            MigrationArrivals = snapshot.MigrationArrivals
        };
        ValidateExecutionState(checkpoint);
        var encoded = JsonConvert.SerializeObject(checkpoint);
        return encoded.Length <= MaxSchedulerStateLength
            ? encoded
            : throw new InvalidDataException("World execution state exceeds the Business Central checkpoint limit.");
    }

    /// <summary>
    /// Empty text leaves the snapshot's revision and lists as they were; anything else must be
    /// valid JSON that passes ValidateExecutionState.
    /// </summary>
    private static void ReadExecutionState(string json, AgentWorldSnapshot snapshot)
    {
        if (string.IsNullOrEmpty(json)) return;
        if (json.Length > MaxSchedulerStateLength)
            throw new InvalidDataException("Business Central returned an oversized world execution state.");
        WorldExecutionCheckpoint checkpoint;
        // JSON errors are wrapped as InvalidDataException, so callers handle a single exception
        // type for bad stored data.
        try { checkpoint = JsonConvert.DeserializeObject<WorldExecutionCheckpoint>(json) ?? throw new InvalidDataException("Business Central returned a null world execution state."); }
        catch (JsonException exception) { throw new InvalidDataException("Business Central returned an invalid world execution state.", exception); }
        ValidateExecutionState(checkpoint);
        // Only reached after validation, so the snapshot is never half-filled from a bad
        // checkpoint.
        snapshot.SnapshotRevision = checkpoint.SnapshotRevision;
        snapshot.PendingWorldActions = checkpoint.PendingWorldActions;
        snapshot.MigrationArrivals = checkpoint.MigrationArrivals;
    }

    private static void ValidateExecutionState(WorldExecutionCheckpoint checkpoint)
    {
        // Duplicates are found by comparing the distinct-id count with the list count: ids [A, A]
        // give 1 against 2 and throw. Two null entries count as duplicates too.
        if (checkpoint.SchemaVersion != 1 || checkpoint.SnapshotRevision < 0 ||
            checkpoint.PendingWorldActions is null || checkpoint.MigrationArrivals is null ||
            checkpoint.PendingWorldActions.Select(p => p?.CommandId).Distinct().Count() != checkpoint.PendingWorldActions.Count ||
            checkpoint.MigrationArrivals.Select(p => p?.SettlementId).Distinct().Count() != checkpoint.MigrationArrivals.Count)
            throw new InvalidDataException("Invalid world execution checkpoint schema or duplicate identities.");
        // Each pending action needs an id, a non-blank phase of at most 50 characters and a finite
        // yaw, plus finite coordinates when it has a site.
        foreach (var action in checkpoint.PendingWorldActions)
            if (action is null || action.CommandId == Guid.Empty || string.IsNullOrWhiteSpace(action.Phase) ||
                action.Phase.Length > 50 || float.IsNaN(action.Yaw) || float.IsInfinity(action.Yaw) ||
                action.Site is { } site && (double.IsNaN(site.X) || double.IsInfinity(site.X) ||
                double.IsNaN(site.Y) || double.IsInfinity(site.Y) ||
                double.IsNaN(site.Z) || double.IsInfinity(site.Z)))
                throw new InvalidDataException("Invalid pending world action checkpoint.");
        // A null Hours list makes the ?. expression null, which is not false, so an arrival
        // without hours is rejected along with any non-finite hour.
        foreach (var arrival in checkpoint.MigrationArrivals)
            if (arrival is null || arrival.SettlementId == Guid.Empty ||
                arrival.Hours?.Any(hour => double.IsNaN(hour) || double.IsInfinity(hour)) != false)
                throw new InvalidDataException("Invalid migration arrival checkpoint.");
    }

    /// <summary>
    /// No scheduler is stored as "", which ReadSchedulerState turns back into null.
    /// </summary>
    private static string EncodeSchedulerState(SimulationEventQueueSnapshot? scheduler, double savedHours)
    {
        if (scheduler is null) return "";
        ValidateSchedulerState(scheduler, savedHours);
        var encoded = JsonConvert.SerializeObject(scheduler);
        return encoded.Length <= MaxSchedulerStateLength ? encoded
            : throw new InvalidDataException($"Scheduler state exceeds the Business Central limit of {MaxSchedulerStateLength} characters.");
    }

    private static SimulationEventQueueSnapshot? ReadSchedulerState(string json, double savedHours)
    {
        if (string.IsNullOrEmpty(json)) return null;
        if (json.Length > MaxSchedulerStateLength)
            throw new InvalidDataException($"Business Central returned a scheduler state above {MaxSchedulerStateLength} characters.");
        SimulationEventQueueSnapshot scheduler;
        try { scheduler = JsonConvert.DeserializeObject<SimulationEventQueueSnapshot>(json) ?? throw new InvalidDataException("Business Central returned a null scheduler state."); }
        catch (JsonException exception) { throw new InvalidDataException("Business Central returned an invalid scheduler state.", exception); }
        ValidateSchedulerState(scheduler, savedHours);
        return scheduler;
    }

    /// <summary>
    /// The scheduler may be ahead of the saved hours by at most 0.0001: with savedHours 10, a time
    /// of 10.00005 passes and 10.0002 throws. TryValidate receives a capacity of at least 1, even
    /// for an empty queue.
    /// </summary>
    private static void ValidateSchedulerState(SimulationEventQueueSnapshot scheduler, double savedHours)
    {
        if (double.IsNaN(savedHours) || double.IsInfinity(savedHours) || scheduler.SimulationTimeHours > savedHours + 0.0001)
            throw new InvalidDataException("Scheduler time is ahead of its domain checkpoint.");
        if (!SimulationEventQueue.TryValidate(scheduler, Math.Max(1, scheduler.Events?.Count ?? 0), out var reason))
            throw new InvalidDataException($"Scheduler checkpoint violates the event queue contract: {reason}");
    }

    /// <summary>
    /// Releases the HTTP client and the save gate; the archive fetch gate in the archive part is
    /// not disposed here.
    /// </summary>
    public void Dispose()
    {
        http.Dispose();
        saveGate.Dispose();
    }
}
