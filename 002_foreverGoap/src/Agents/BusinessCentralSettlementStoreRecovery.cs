/*
 * Reads every row of the seed from Business Central and rebuilds the store's in-memory state.
 * LoadAsync first fetches each entity set and the receipt index, then decodes the rows, so
 * malformed data throws before any state changes. Only after that, under saveGate and receiptLock,
 * does it replace each Confirmed baseline with the writers' rendering and rebuild the
 * archived-receipt index. The remaining helpers build the seed-filtered queries, fetch single
 * receipts and scan the full ledger for archive checks.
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
using Newtonsoft.Json.Linq;

namespace forever.Goap.Agents;
public sealed partial class BusinessCentralSettlementStore
{
    /// <summary>
    /// Readable name of the store: the world path and the seed.
    /// </summary>
    public string Description => $"Business Central {http.WorldPath} (world seed {worldSeed.ToString(CultureInfo.InvariantCulture)})";

    /// <summary>The single world-state row of a seed is keyed by the seed itself.</summary>
    private string WorldStateKey => worldSeed.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Example: set "agentResidents", seed -3 and filter " and id eq X" give
    /// "&lt;WorldPath&gt;agentResidents?$filter=worldSeed eq -3 and id eq X".
    /// </summary>
    private string SeedQuery(string set, string filter = "") =>
        $"{http.WorldPath}{set}?$filter=worldSeed eq {WorldStateKey}{filter}";

    /// <summary>
    /// Reads every row of this seed. Each row becomes the confirmed baseline of the next save in
    /// the rendering its writer gives, so an unchanged world saves nothing. Pending receipts are
    /// hot and return with the snapshot; the ids of terminal ones form the archive index.
    /// </summary>
    public async Task<AgentWorldSnapshot> LoadAsync(CancellationToken ct)
    {
        var stopwatch = Stopwatch.StartNew();
        var snapshot = new AgentWorldSnapshot();
        // The sets are read one after another; the confirmed state changes only after all reads
        // and decodes have succeeded.
        var settlementRows = await http.GetAllAsync(SeedQuery(settlements.Name), PageSize, ct).ConfigureAwait(false);
        var buildingRows = await http.GetAllAsync(SeedQuery(buildings.Name), PageSize, ct).ConfigureAwait(false);
        var residentRows = await http.GetAllAsync(SeedQuery(residents.Name), PageSize, ct).ConfigureAwait(false);
        var actionRows = await http.GetAllAsync(SeedQuery(actionStates.Name), PageSize, ct).ConfigureAwait(false);
        var worldRows = await http.GetAllAsync(SeedQuery(worldStates.Name), PageSize, ct).ConfigureAwait(false);
        var indexWatch = Stopwatch.StartNew();
        // The index reads only id and status, with the larger page size, because archived receipts
        // can far outnumber the other rows.
        var index = await http.GetAllAsync(SeedQuery(commandReceipts.Name) + "&$select=id,status", ReceiptIndexPageSize, ct).ConfigureAwait(false);
        // Only pending receipts are loaded in full as hot rows; terminal ones are kept as ids in
        // the index.
        var hotRows = await http.GetAllAsync(SeedQuery(commandReceipts.Name,
            " and status eq " + ((int)CommandStatus.Pending).ToString(CultureInfo.InvariantCulture)), PageSize, ct).ConfigureAwait(false);
        LastLoadReceiptIndexMs = indexWatch.Elapsed.TotalMilliseconds;

        // The Read* methods throw on invalid rows, so a bad row fails the load while the previous
        // baselines are left unchanged.
        snapshot.Settlements = settlementRows.Select(ReadSettlement).ToList();
        snapshot.Buildings = buildingRows.Select(ReadBuilding).ToList();
        snapshot.Residents = residentRows.Select(ReadResident).ToList();
        snapshot.ActionStates = actionRows.Select(ReadActionState).ToList();
        snapshot.CommandReceipts = hotRows.Select(ReadCommandReceipt).ToList();
        if (worldRows.Count > 1) throw new InvalidDataException("Business Central holds more than one world state row for the seed.");
        if (worldRows.Count == 1)
        {
            // SavedHours is read first because the scheduler is checked against it.
            snapshot.SavedHours = worldRows[0].Value<double?>("savedHours") ?? 0;
            snapshot.Scheduler = ReadSchedulerState(worldRows[0].Value<string>("schedulerState") ?? "", snapshot.SavedHours);
            ReadExecutionState(worldRows[0].Value<string>("executionState") ?? "", snapshot);
        }

        // Waits for any running save, so its Confirmed updates cannot mix with the new baselines.
        await saveGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            lock (receiptLock)
            {
                // Baselines come from the writers' rendering, not the raw response, so an
                // unchanged world saves nothing on the next save.
                Confirm(settlements, snapshot.Settlements.Select(s => (s.Id, WriteSettlement(s))));
                Confirm(buildings, snapshot.Buildings.Select(b => (b.Id, WriteBuilding(b))));
                Confirm(residents, snapshot.Residents.Select(r => (r.Id, WriteResident(r))));
                Confirm(actionStates, snapshot.ActionStates.Select(a => (a.Id, WriteActionState(a))));
                Confirm(commandReceipts, snapshot.CommandReceipts.Select(r => (r.CommandId, WriteCommandReceipt(r))));
                // The world row is confirmed only when exactly one was found; otherwise the next
                // save that needs it posts it.
                worldStates.Confirmed.Clear();
                if (worldRows.Count == 1) worldStates.Confirmed[WorldStateKey] = Canonical(WriteWorldState(snapshot));
                archivedReceipts.Clear();
                archiveCache.Clear();
                archiveCacheOrder.Clear();
                // Only rows with a non-pending status and a parseable id go into the index.
                foreach (var row in index)
                    if (row.Value<int?>("status") is int status && status != (int)CommandStatus.Pending
                        && Guid.TryParse(row.Value<string>("id"), out var id))
                        archivedReceipts.Add(id);
                // Lookups work from here on, and the version bump tells receipt readers the
                // confirmed state changed.
                receiptIndexLoaded = true;
                receiptConfirmationVersion++;
            }
        }
        finally { saveGate.Release(); }
        LastLoadReceiptIndexRows = index.Count;
        LastLoadHotReceipts = snapshot.CommandReceipts.Count;
        LastLoadDurationMs = stopwatch.Elapsed.TotalMilliseconds;
        return snapshot;
    }

    /// <summary>
    /// Replaces the set's whole baseline, keyed by each id in "D" format.
    /// </summary>
    private static void Confirm(EntitySet set, IEnumerable<(Guid Id, JObject Row)> rows)
    {
        set.Confirmed.Clear();
        foreach (var (id, row) in rows) set.Confirmed[id.ToString("D")] = Canonical(row);
    }

    private async Task<WorldCommandReceipt> FetchReceiptAsync(Guid commandId, CancellationToken ct)
    {
        // Zero rows or more than one give KeyNotFoundException.
        var rows = await http.GetAllAsync(SeedQuery(commandReceipts.Name, $" and id eq {commandId:D}"), PageSize, ct).ConfigureAwait(false);
        return rows.Count == 1 ? ReadCommandReceipt(rows[0])
            : throw new KeyNotFoundException($"Agent command receipt {commandId:D} is not in the Business Central ledger.");
    }

    /// <summary>Every receipt of the seed, hot and archived.</summary>
    public async Task<IReadOnlyList<WorldCommandReceipt>> LoadReceiptLedgerAsync(CancellationToken ct) =>
        (await http.GetAllAsync(SeedQuery(commandReceipts.Name), ReceiptIndexPageSize, ct).ConfigureAwait(false))
            .Select(ReadCommandReceipt).ToList();

    /// <summary>Each reappeared receipt must be in the ledger with exactly the same content.</summary>
    private async Task VerifyArchivedByLedgerScanAsync(Dictionary<Guid, string> reappeared, CancellationToken ct)
    {
        // ToDictionary throws if the ledger holds the same command id twice.
        var ledger = (await LoadReceiptLedgerAsync(ct).ConfigureAwait(false)).ToDictionary(r => r.CommandId);
        foreach (var entry in reappeared)
            if (!ledger.TryGetValue(entry.Key, out var fetched) || Canonical(WriteCommandReceipt(fetched)) != entry.Value)
                throw ArchivedConflict(entry.Key);
    }
}
