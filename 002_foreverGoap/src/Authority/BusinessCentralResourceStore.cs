/*
 * Talks to a remote OData service through a shared HTTP helper to read and write world resource
 * deltas and to run item commands: harvests, consumes, exchanges, inventory moves, starter grants
 * and player transfers. Every command body carries a command id, and the service can be asked for
 * its receipt under that id. Most command methods therefore pair a POST with a GET of that id, and
 * the GET decides the outcome when the POST fails, times out or was already committed. Receipts
 * are checked field by field against the request before they are returned. A receipt that is not
 * provably terminal comes back flagged unknown or pending rather than as a failure. Requests go
 * out through SendAsync and responses come back through ReadResponseAsync, both of which delegate
 * to the helper created in the constructor and released by Dispose.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace forever.Goap.Authority
{
    /// <summary>
    /// Thin OData client for world resource deltas and item commands. Concurrency and
    /// idempotency are the service's responsibility; receipts are looked up by command id.
    /// </summary>
    public sealed class BusinessCentralResourceStore : IDisposable
    {
        /// <summary>
        /// Passed as the page size argument to each GetAllAsync call here. Total row counts are
        /// capped separately, by MaxSnapshotRows and by the caller's maxItems.
        /// </summary>
        public const int PageSize = 1000;
        /// <summary>
        /// Single transport for every request. It is created once in the constructor and disposed
        /// by Dispose, so the store cannot be used after Dispose.
        /// </summary>
        private readonly BusinessCentralHttp http;
        /// <summary>
        /// Base path of the world entity sets, copied once from the helper. Each entity URL here is
        /// this path with a set name appended, and InventoryPath is derived from it.
        /// </summary>
        private readonly string worldPath;
        /// <summary>
        /// Cap on the item rows kept by ReadEquipmentAsync. The check runs after each add, so
        /// keeping a 1025th row throws.
        /// </summary>
        public const int MaxSnapshotRows = 1024;

        /// <summary>
        /// The helper is built with interactiveRequests false, but each call still chooses its own
        /// interactive flag through SendAsync. The handler argument, null included, is handed to
        /// the helper unchanged.
        /// </summary>
        public BusinessCentralResourceStore(
            BusinessCentralOptions options, HttpMessageHandler handler = null)
        {
            this.http = new BusinessCentralHttp(options, handler, interactiveRequests: false);
            this.worldPath = this.http.WorldPath;
        }

        /// <summary>
        /// Fetches every delta row for one world seed across all pages and maps each row with
        /// ReadDelta. Rows are neither validated nor filtered here, so any missing field takes
        /// ReadDelta's default. No rows gives an empty list. The seed is formatted with the
        /// invariant culture, so a seed of -5 appears in the filter as "-5" under any locale.
        /// </summary>
        public async Task<List<ResourceDeltaRecord>> LoadDeltasAsync(
            int worldSeed, CancellationToken ct)
        {
            var deltas = new List<ResourceDeltaRecord>();
            var rows = await this.http.GetAllAsync(
                this.worldPath
                + "resourceDeltas?$filter=worldSeed eq "
                + worldSeed.ToString(CultureInfo.InvariantCulture),
                PageSize, ct).ConfigureAwait(false);
            foreach (var row in rows)
            {
                deltas.Add(ReadDelta(row));
            }
            return deltas;
        }

        public async Task<long> GetSourceRevisionAsync(
            int worldSeed, string cellKey, int layer, int instanceIndex,
            CancellationToken ct)
        {
            // A cell key must be non-blank and at most 40 characters. A 41-character key throws
            // before any request is made.
            if (string.IsNullOrWhiteSpace(cellKey) || cellKey.Length > 40)
            {
                throw new ArgumentException("A valid resource cell key is required.", nameof(cellKey));
            }
            // Valid layers are 0 through 4 inclusive, and the instance index must not be negative.
            // The exception names layer even when instanceIndex is the value that failed.
            if (layer < 0 || layer > 4 || instanceIndex < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(layer), "Invalid resource identity.");
            }
            // Single quotes are doubled to escape them inside the OData string literal: a key of
            // a'b becomes a''b. The raw cellKey, not this escaped copy, is what each returned row
            // is compared against.
            string key = cellKey.Replace("'", "''");
            var filter = "worldSeed eq " + worldSeed.ToString(CultureInfo.InvariantCulture)
                + " and cellKey eq '" + key
                + "' and layer eq " + layer.ToString(CultureInfo.InvariantCulture)
                + " and instanceIndex eq " + instanceIndex.ToString(CultureInfo.InvariantCulture);
            // The whole filter is percent-escaped because it now holds spaces and quotes.
            // LoadDeltasAsync, by contrast, appends its numeric filter unescaped.
            var rows = await this.http.GetAllAsync(
                this.worldPath + "resourceRevisions?$filter="
                + Uri.EscapeDataString(filter), PageSize, ct).ConfigureAwait(false);
            // With no matching row the loop never runs and the method returns 0, so a source with
            // no revision row reads as revision 0.
            long revision = 0;
            bool found = false;
            foreach (var row in rows)
            {
                // A row is rejected when any of these holds: a row was already accepted, an
                // identity field differs from the request, or the revision is missing or not
                // positive. A single exact row with revision 7 returns 7. A second row, or a row
                // with revision 0, throws.
                if (found
                    || row.Value<int?>("worldSeed") != worldSeed
                    || row.Value<string>("cellKey") != cellKey
                    || row.Value<int?>("layer") != layer
                    || row.Value<int?>("instanceIndex") != instanceIndex
                    || row.Value<long?>("revision") is not long value
                    || value <= 0)
                {
                    // The revision is a per-source CAS guard. Do not choose among
                    // ambiguous duplicates or turn query failure into zero.
                    throw new InvalidDataException(
                        "Resource revision response does not match the requested source.");
                }
                revision = value;
                found = true;
            }
            return revision;
        }

        /// <summary>
        /// Posts one delta row. The response body is read but not used, and no result is returned.
        /// </summary>
        public async Task CreateDeltaAsync(ResourceDeltaRecord delta, CancellationToken ct)
        {
            // Exact delta id is the idempotency key. A lost 2xx on timeout therefore
            // can only have committed this same immutable row.
            using (var response = await SendAsync(HttpMethod.Post,
                this.worldPath + "resourceDeltas", WriteDelta(delta), ct,
                interactive: false).ConfigureAwait(false))
            {
                // The body is read only so that ReadResponseAsync sees the status of the POST. The
                // parsed object is discarded.
                await ReadResponseAsync(response).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Deletes one delta by id, formatted as a hyphenated GUID inside the entity key.
        /// </summary>
        public async Task DeleteDeltaAsync(Guid id, CancellationToken ct)
        {
            using var response = await SendAsync(
                HttpMethod.Delete, this.worldPath + "resourceDeltas(" + id.ToString("D") + ")",
                null, ct, interactive: false).ConfigureAwait(false);
            // A 404 is treated as success, so deleting an id that is already gone completes
            // quietly and repeated deletes are harmless.
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                return;
            }
            // A successful response is never read. Only a failing, non-404 status is handed to
            // ReadResponseAsync, whose handling decides what the caller sees.
            if (!response.IsSuccessStatusCode)
            {
                await ReadResponseAsync(response).ConfigureAwait(false);
            }
        }
        /// <summary>Submits resource changes as one batch. A null delta deletes the row
        /// named by the change id; a missing row counts as deleted.</summary>
        public async Task<IReadOnlyList<string>> WriteDeltasAsync(
            IReadOnlyList<(Guid ChangeID, ResourceDeltaRecord Delta)> writes, CancellationToken ct)
        {
            // Operations are built in the same order as writes, and that order is what lets
            // results be matched back to writes by index below.
            var operations = new List<BatchOperation>(writes.Count);
            foreach (var (changeID, delta) in writes)
            {
                // Both operations use CompanySegment-relative paths rather than worldPath. A
                // DELETE sends no body, while a POST sends the delta serialized by WriteDelta.
                operations.Add(delta == null
                    ? new BatchOperation("DELETE",
                        this.http.CompanySegment + "resourceDeltas(" + changeID.ToString("D") + ")", null, true)
                    : new BatchOperation("POST", this.http.CompanySegment + "resourceDeltas",
                        WriteDelta(delta), false));
            }
            // The whole list goes to the helper's batch call against WorldGroupPath in one
            // request.
            var results = await this.http.BatchAsync(this.http.WorldGroupPath, operations, ct).ConfigureAwait(false);
            // Position i holds the outcome for writes[i]: an empty string for success, otherwise
            // the result's ErrorCode. This assumes the batch returns one result per operation, in
            // order.
            var codes = new string[results.Count];
            for (int i = 0; i < results.Count; i++)
            {
                // The batch uses a non-atomic change set, so a failed delete can coexist
                // with successful creates. Delete retains its per-id 404 idempotency
                // semantics rather than being contaminated by another resource's failure.
                codes[i] = results[i].Succeeded || (writes[i].Delta == null && results[i].Status == System.Net.HttpStatusCode.NotFound)
                    ? "" : results[i].ErrorCode;
            }
            return codes;
        }

        /// <summary>
        /// Runs one harvest command. For contract version 2 and above, a stored receipt is looked
        /// up first. Otherwise the request is POSTed, and when the POST fails or its outcome is
        /// uncertain the receipt is looked up again. When the result cannot be proven, a result
        /// flagged Unknown is returned. Receipt mismatches surface as InvalidDataException from
        /// ReadHarvest.
        /// </summary>
        public async Task<ResourceHarvestResult> HarvestAsync(
            ResourceHarvestRequest request, CancellationToken ct)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }
            // Every later step uses the copy returned by Copy, and ValidateContract runs on it
            // once before any network call.
            ResourceHarvestRequest command = request.Copy();
            command.ValidateContract();
            bool allowPendingLookup = command.ContractVersion >= 2;
            // Only a versioned request may be followed by an exact lookup. Service v1
            // remains a single-attempt effect.
            if (allowPendingLookup)
            {
                // A previous owner may have committed but lost the response. Always ask
                // the immutable command id before submitting the same request again.
                ResourceHarvestResult lookedUp = await LookupHarvestAsync(command, ct).ConfigureAwait(false);
                if (lookedUp != null)
                {
                    return lookedUp;
                }
            }
            // The body is built once, outside the try, so a serialization failure propagates
            // rather than being treated as a transport fault.
            JObject body = WriteHarvest(command);
            try
            {
                using var response = await SendAsync(HttpMethod.Post,
                    this.worldPath + "resourceHarvests", body, ct,
                    interactive: false).ConfigureAwait(false);
                // A 2xx receipt still passes through ReadHarvest, so a receipt with the wrong id
                // or fingerprint throws even though the status was successful.
                if (response.IsSuccessStatusCode)
                {
                    return ReadHarvest(await ReadResponseAsync(response).ConfigureAwait(false), command);
                }
                // A retry after commit must observe the durable receipt, not duplicate
                // the consume/quantity/tombstone mutation. 5xx is also indeterminate
                // because the service may commit before the error response is formed.
                ResourceHarvestResult lookup;
                // This second lookup runs for every contract version, including version 1, once
                // the POST has returned a non-success status.
                try
                {
                    lookup = await LookupHarvestAsync(command, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (IsUnavailable(ex, ct))
                {
                    // Only a version-2-or-later request that got a 5xx may become Unknown when the
                    // lookup itself is unreachable. A 4xx, or a version 1 request, goes on to
                    // surface the original response instead.
                    if (command.ContractVersion >= 2
                        && (int)response.StatusCode >= 500)
                    {
                        return Unknown(command);
                    }
                    // The original failed response is read so its status surfaces. If that
                    // returns, the lookup exception is rethrown, and a rethrown transport
                    // exception is then caught by the outer IsTransport filter, because this block
                    // sits inside the outer try.
                    await ReadResponseAsync(response).ConfigureAwait(false);
                    throw;
                }
                // A receipt found after a failed POST wins over the failure status, so a request
                // that committed but answered with an error still reports its stored outcome.
                if (lookup != null)
                {
                    return lookup;
                }
                // This is the same versioned 5xx rule as in the catch above, applied when the
                // lookup answered 404.
                if (command.ContractVersion >= 2
                    && (int)response.StatusCode >= 500)
                {
                    return Unknown(command);
                }
                // Trust/contract/request failures must not erase a valid user claim.
                await ReadResponseAsync(response).ConfigureAwait(false);
                // Only reached if ReadResponseAsync returns normally for a non-success response.
                // This throw keeps the method from ever falling through with no result.
                throw new InvalidOperationException("Unreachable: unsuccessful harvest response did not throw.");
            }
            catch (Exception ex) when (IsTransport(ex, ct))
            {
                // A transport failure or timeout leaves the outcome unknown, so one lookup is
                // tried. A 404 or an unreachable lookup both yield Unknown, while a receipt
                // mismatch from ReadHarvest still throws.
                try
                {
                    return await LookupHarvestAsync(command, ct).ConfigureAwait(false)
                        ?? Unknown(command);
                }
                catch (Exception ex2) when (IsUnavailable(ex2, ct))
                {
                    return Unknown(command);
                }
            }
        }

        /// <summary>
        /// Fetches the harvest receipt by command id. A 404 returns null, which the callers treat
        /// as "not committed". Any other response is parsed and checked by ReadHarvest, and network
        /// errors propagate.
        /// </summary>
        public async Task<ResourceHarvestResult> LookupHarvestAsync(
            ResourceHarvestRequest request, CancellationToken ct)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }
            ResourceHarvestRequest command = request.Copy();
            using var stored = await SendAsync(HttpMethod.Get,
                this.worldPath + "resourceHarvests(" + command.CommandId.ToString("D") + ")",
                null, ct, interactive: false).ConfigureAwait(false);
            if (stored.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                return null;
            }
            return ReadHarvest(await ReadResponseAsync(stored).ConfigureAwait(false), command);
        }

        /// <summary>
        /// A transport fault is an HTTP request failure, or a cancellation the caller did not ask
        /// for, such as a timeout. A cancellation requested through ct is deliberately excluded so
        /// that it propagates.
        /// </summary>
        private static bool IsTransport(Exception exception, CancellationToken ct)
            => exception is HttpRequestException
                || (exception is OperationCanceledException && !ct.IsCancellationRequested);

        /// <summary>
        /// Widens the transport test to include errors from the service API, so a lookup that fails
        /// for either reason counts as unavailable.
        /// </summary>
        private static bool IsUnavailable(Exception exception, CancellationToken ct)
            => IsTransport(exception, ct)
            || exception is BusinessCentralApiException;

        /// <summary>
        /// The request fingerprint is copied only for version 2 and above. A version 1 Unknown
        /// result carries an empty fingerprint.
        /// </summary>
        private static ResourceHarvestResult Unknown(ResourceHarvestRequest command)
            => new ResourceHarvestResult
            {
                Succeeded = false,
                Unknown = true,
                ReasonCode = "harvest_outcome_unknown",
                CommandId = command.CommandId,
                RequestFingerprint = command.ContractVersion >= 2
                    ? command.Fingerprint() : ""
            };

        /// <summary>
        /// Version 1 bodies stop after the base fields. Version 2 adds actor, command links, recipe
        /// data and the fingerprint, and version 3 adds the revision guard and sequence. Positions
        /// are rounded to four decimals by Round.
        /// </summary>
        private static JObject WriteHarvest(ResourceHarvestRequest request)
        {
            JObject body = new JObject
            {
                ["commandId"] = request.CommandId.ToString("D"),
                ["worldSeed"] = request.WorldSeed,
                ["cellKey"] = request.CellKey,
                ["layer"] = request.Layer,
                ["instanceIndex"] = request.InstanceIndex,
                ["species"] = request.Species,
                ["positionX"] = Round(request.PositionX),
                ["positionY"] = Round(request.PositionY),
                ["positionZ"] = Round(request.PositionZ),
                ["respawnAt"] = request.RespawnAt,
                ["containerId"] = request.ContainerId.ToString("D"),
                ["itemName"] = request.ItemName,
                ["itemCategory"] = request.ItemCategory,
                ["itemSubcategory"] = request.ItemSubcategory,
                ["quantity"] = request.Quantity
            };
            // Version 1 requests send no contractVersion field at all. Receipts for them are only
            // checked loosely in ReadHarvest.
            if (request.ContractVersion < 2)
            {
                return body;
            }
            body["contractVersion"] = request.ContractVersion;
            body["actorId"] = request.ActorId.ToString("D");
            body["goapCommandId"] = request.GoapCommandId.ToString("D");
            body["expectedDeltaId"] = request.ExpectedDeltaId.ToString("D");
            body["interactionId"] = request.InteractionId;
            body["recipeId"] = request.RecipeId;
            body["definitionVersion"] = request.DefinitionVersion;
            body["quality"] = request.Quality;
            body["requestFingerprint"] = request.Fingerprint();
            // The version 3 fields let the service reject a harvest whose source revision moved.
            // ReadHarvest then checks the receipt's transition against this same
            // expectedSourceRevision.
            if (request.ContractVersion >= 3)
            {
                body["expectedSourceRevision"] = request.ExpectedSourceRevision;
                body["operationSequence"] = request.OperationSequence;
            }
            return body;
        }

        /// <summary>
        /// Turns a receipt into a result after checking that it belongs to this request. A returned
        /// command id is compared whenever the request is version 2 or above, or the receipt
        /// carries one. The fingerprint is compared for version 2 and above, and the revision
        /// transition for version 3 and above. Any violation throws InvalidDataException rather
        /// than yielding a result.
        /// </summary>
        private static ResourceHarvestResult ReadHarvest(
            JObject json, ResourceHarvestRequest request)
        {
            // ReceiptGuid returns Guid.Empty for a missing or empty id and throws for a malformed
            // one. A version 2 receipt with no id therefore fails the comparison unless the
            // request id is itself empty.
            Guid returnedId = ReceiptGuid(json, "commandId");
            if ((request.ContractVersion >= 2
                || json["commandId"] != null)
                && returnedId != request.CommandId)
            {
                throw new InvalidDataException("Harvest receipt belongs to a different command id.");
            }
            // A missing fingerprint becomes an empty string, which fails the ordinal comparison
            // for any version 2 request with a non-empty fingerprint.
            string fingerprint = json.Value<string>("requestFingerprint") ?? "";
            if (request.ContractVersion >= 2
                && !string.Equals(fingerprint, request.Fingerprint(),
                    StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "Harvest receipt fingerprint does not match the request.");
            }
            // Missing succeeded, quantity or quality fields default to false, 0 and 0. Negative
            // amounts are rejected outright.
            bool succeeded = json.Value<bool?>("succeeded") ?? false;
            int quantity = json.Value<int?>("quantity") ?? 0;
            int quality = json.Value<int?>("quality") ?? 0;
            if (quantity < 0 || quality < 0)
            {
                throw new InvalidDataException("Harvest receipt contains negative amounts.");
            }
            long revisionBefore = json.Value<long?>("sourceRevisionBefore") ?? 0;
            long revisionAfter = json.Value<long?>("sourceRevisionAfter") ?? 0;
            // For version 3, both revision fields must be present. A success must move from the
            // expected revision to exactly one more, so with expected 7 only before 7 and after 8
            // passes. A failure must leave them equal, as with 7 and 7. The long.MaxValue test
            // keeps before + 1 from overflowing.
            if (request.ContractVersion >= 3
                && (json["sourceRevisionBefore"] == null
                    || json["sourceRevisionAfter"] == null
                    || revisionBefore < 0
                    || revisionAfter < revisionBefore
                    || (succeeded && (revisionBefore == long.MaxValue
                        || revisionBefore != request.ExpectedSourceRevision
                        || revisionAfter != revisionBefore + 1))
                    || (!succeeded && revisionAfter != revisionBefore)))
            {
                throw new InvalidDataException(
                    "Harvest receipt contains an invalid source revision transition.");
            }
            // The request's command id stands in when the receipt has none. Quantity is forced to
            // 0 on failure even if the receipt reported one.
            return new ResourceHarvestResult
            {
                Succeeded = succeeded,
                ReasonCode = json.Value<string>("reasonCode") ?? "",
                ItemId = ReceiptGuid(json, "itemId"),
                DeltaId = ReceiptGuid(json, "deltaId"),
                CommandId = returnedId == Guid.Empty ? request.CommandId : returnedId,
                RequestFingerprint = fingerprint,
                ItemName = json.Value<string>("itemName") ?? "",
                Quantity = succeeded ? quantity : 0,
                Quality = quality,
                SourceRevisionBefore = revisionBefore,
                SourceRevisionAfter = revisionAfter
            };
        }

        /// <summary>
        /// Reads an optional GUID field from a receipt. Absent or empty text gives Guid.Empty,
        /// while text that fails to parse throws and names the field.
        /// </summary>
        private static Guid ReceiptGuid(JObject json, string name)
        {
            string text = json.Value<string>(name);
            if (string.IsNullOrEmpty(text))
            {
                return Guid.Empty;
            }
            if (!Guid.TryParse(text, out Guid value))
            {
                throw new InvalidDataException("Harvest receipt contains a malformed " + name + ".");
            }
            return value;
        }

        /// <summary>Atomically satisfies requiredItems and requiredTools from the named
        /// container rows and reports which named items were consumed.</summary>
        public async Task<ItemConsumeResult> ConsumeAsync(ItemConsumeRequest request, CancellationToken ct)
        {
            // Items are serialized with ItemConsumeResult.Encode and tools are joined with
            // semicolons, so tools "axe" and "saw" become "axe;saw".
            var body = new JObject
            {
                ["commandId"] = request.CommandId.ToString("D"),
                ["containerId"] = request.ContainerId.ToString("D"),
                ["requiredItems"] = ItemConsumeResult.Encode(request.Items),
                ["requiredTools"] = string.Join(";", request.Tools)
            };
            JObject json;
            using (var response = await SendAsync(HttpMethod.Post,
                this.worldPath + "itemConsumes", body, ct, interactive: true).ConfigureAwait(false))
            {
                // Consume calls use the interactive flag, unlike the delta and harvest calls.
                if (response.IsSuccessStatusCode)
                {
                    json = await ReadResponseAsync(response).ConfigureAwait(false);
                }
                else
                {
                    // Earlier completion is only a replay once the service has committed it;
                    // unknown/write-conflict is not equivalent to a judged shortage.
                    using var stored = await SendAsync(HttpMethod.Get,
                        this.worldPath + "itemConsumes(" + request.CommandId.ToString("D") + ")",
                        null, ct, interactive: true).ConfigureAwait(false);
                    // When the stored lookup also fails, the original POST response is handed to
                    // ReadResponseAsync so its status is the one surfaced.
                    if (!stored.IsSuccessStatusCode)
                    {
                        await ReadResponseAsync(response).ConfigureAwait(false);
                    }
                    // If the POST failed but a receipt exists, that receipt is used exactly as a
                    // fresh response would be.
                    json = await ReadResponseAsync(stored).ConfigureAwait(false);
                }
            }
            // The result is built from the chosen JSON. A missing consumed field decodes from an
            // empty string.
            return new ItemConsumeResult
            {
                Succeeded = json.Value<bool?>("succeeded") ?? false,
                ReasonCode = json.Value<string>("reasonCode") ?? "",
                Consumed = ItemConsumeResult.Decode(json.Value<string>("consumed") ?? "")
            };
        }

        /// <summary>Atomically consumes Give before sourcing Take for one validated user
        /// trade.</summary>
        public async Task<ItemExchangeResult> ExchangeAsync(ItemExchangeRequest request, CancellationToken ct)
        {
            // Give and Take are both encoded with ItemConsumeResult.Encode into separate fields of
            // one body.
            var body = new JObject
            {
                ["commandId"] = request.CommandId.ToString("D"),
                ["containerId"] = request.ContainerId.ToString("D"),
                ["giveItems"] = ItemConsumeResult.Encode(request.Give),
                ["takeItems"] = ItemConsumeResult.Encode(request.Take)
            };
            // Records whether the POST got a definite 4xx. Only that case, combined with a 404
            // lookup, allows a final rejection.
            bool rejected = false;
            try
            {
                using (var response = await SendAsync(HttpMethod.Post,
                    this.worldPath + "itemExchanges", body, ct, interactive: true).ConfigureAwait(false))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        return ReadExchange(await ReadResponseAsync(response).ConfigureAwait(false));
                    }
                    int status = (int)response.StatusCode;
                    // A 4xx marks the request rejected. A 5xx leaves rejected false, so a later
                    // 404 lookup still reports Unknown.
                    rejected = status >= 400 && status < 500;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // A dropped POST or timeout may have committed. Resolve the deterministic
                // id before choosing an outcome.
            }
            // The lookup always runs after a failed or thrown POST, whatever the status was.
            var lookupResult = await LookupExchangeAsync(request.CommandId, ct).ConfigureAwait(false);
            // A 4xx with no stored receipt is final. For example, a 400 followed by a 404 lookup
            // returns invalid_request.
            if (rejected && lookupResult.NotFound)
            {
                return new ItemExchangeResult { Succeeded = false, ReasonCode = "invalid_request" };
            }
            // Without a 4xx, a 404 lookup cannot prove that nothing committed, so it becomes
            // Unknown. A found or Unknown lookup is returned as it is.
            return lookupResult.NotFound ? Unknown() : lookupResult;
        }

        /// <summary>
        /// Fetches the exchange receipt. A 2xx is parsed, a 404 returns a NotFound result, and
        /// every other status or swallowed exception returns Unknown. Only caller-requested
        /// cancellation propagates.
        /// </summary>
        public async Task<ItemExchangeResult> LookupExchangeAsync(Guid commandId, CancellationToken ct)
        {
            try
            {
                using (var stored = await SendAsync(HttpMethod.Get,
                    this.worldPath + "itemExchanges(" + commandId.ToString("D") + ")",
                    null, ct, interactive: true).ConfigureAwait(false))
                {
                    if (stored.IsSuccessStatusCode)
                    {
                        return ReadExchange(await ReadResponseAsync(stored).ConfigureAwait(false));
                    }
                    if (stored.StatusCode == System.Net.HttpStatusCode.NotFound)
                    {
                        return new ItemExchangeResult { Succeeded = false, ReasonCode = "not_found", NotFound = true };
                    }
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // Preserve unknown rather than implying that no consume committed.
            }
            return Unknown();
        }

        private static ItemExchangeResult Unknown() =>
            new ItemExchangeResult { Succeeded = false, ReasonCode = "unknown", Unknown = true };

        /// <summary>
        /// Only succeeded and reasonCode are read from an exchange receipt, defaulting to false and
        /// an empty string.
        /// </summary>
        private static ItemExchangeResult ReadExchange(JObject json) => new ItemExchangeResult
        {
            Succeeded = json.Value<bool?>("succeeded") ?? false,
            ReasonCode = json.Value<string>("reasonCode") ?? ""
        };

        /// <summary>
        /// Maps one OData row to a delta record. Every missing field gets a default, and a missing
        /// state becomes "Removed". An unparsable id becomes Guid.Empty rather than throwing.
        /// </summary>
        internal static ResourceDeltaRecord ReadDelta(JObject row)
        {
            return new ResourceDeltaRecord
            {
                Id = ParseGuid(row.Value<string>("id")),
                WorldSeed = row.Value<int?>("worldSeed") ?? 0,
                CellKey = row.Value<string>("cellKey") ?? "",
                Layer = row.Value<int?>("layer") ?? 0,
                InstanceIndex = row.Value<int?>("instanceIndex") ?? 0,
                State = row.Value<string>("state") ?? "Removed",
                Species = row.Value<string>("species") ?? "",
                PositionX = row.Value<double?>("positionX") ?? 0,
                PositionY = row.Value<double?>("positionY") ?? 0,
                PositionZ = row.Value<double?>("positionZ") ?? 0,
                Scale = row.Value<double?>("scale") ?? 0,
                PlantedAt = row.Value<long?>("plantedAt") ?? 0,
                MatureAt = row.Value<long?>("matureAt") ?? 0,
                RespawnAt = row.Value<long?>("respawnAt") ?? 0
            };
        }

        /// <summary>
        /// Serializes every delta field. Position and scale go through Round, so the stored values
        /// carry at most four decimals.
        /// </summary>
        private static JObject WriteDelta(ResourceDeltaRecord delta)
        {
            return new JObject
            {
                ["id"] = delta.Id.ToString("D"),
                ["worldSeed"] = delta.WorldSeed,
                ["cellKey"] = delta.CellKey,
                ["layer"] = delta.Layer,
                ["instanceIndex"] = delta.InstanceIndex,
                ["state"] = delta.State,
                ["species"] = delta.Species,
                ["positionX"] = Round(delta.PositionX),
                ["positionY"] = Round(delta.PositionY),
                ["positionZ"] = Round(delta.PositionZ),
                ["scale"] = Round(delta.Scale),
                ["plantedAt"] = delta.PlantedAt,
                ["matureAt"] = delta.MatureAt,
                ["respawnAt"] = delta.RespawnAt
            };
        }

        /// <summary>
        /// Converts a double to decimal and rounds it to four places, so 1.23456 becomes 1.2346.
        /// The cast throws OverflowException for NaN, infinities or values beyond the decimal
        /// range.
        /// </summary>
        private static decimal Round(double value)
        {
            return Math.Round((decimal)value, 4);
        }

        /// <summary>
        /// Lenient parse used for delta ids: any unparsable or null text yields Guid.Empty.
        /// </summary>
        private static Guid ParseGuid(string text)
        {
            return Guid.TryParse(text, out var value) ? value : Guid.Empty;
        }

        // Interactive containment signals a player; writes keep their durable margin.
        private Task<HttpResponseMessage> SendAsync(
            HttpMethod method, string path, JObject body, CancellationToken ct,
            bool interactive = false)
        {
            return this.http.SendAsync(
                method, path, body, ct,
                interactive: interactive);
        }

        /// <summary>
        /// All response parsing in this class goes through this one wrapper.
        /// </summary>
        private static Task<JObject> ReadResponseAsync(HttpResponseMessage response)
        {
            return BusinessCentralHttp.ReadResponseAsync(response);
        }

        /// <summary>
        /// Releases the helper, which ends use of this store.
        /// </summary>
        public void Dispose()
        {
            this.http.Dispose();
        }

        // ------------------------ InventoryRuntime v2 account resource ------------

        /// <summary>Atomically transfers equipment or capacity-checked bulk containment
        /// under the service proof for the current character cycle.</summary>
        public async Task<InventoryMoveResult> MoveAsync(InventoryMoveRequest request, CancellationToken ct)
        {
            // Duplicate delivery must become a terminal replay, so the stored receipt
            // is looked up before anything is submitted.
            InventoryMoveResult first = await LookupMoveAsync(request, ct).ConfigureAwait(false);
            // Any lookup result other than NotFound is returned immediately, including a conflict
            // or an Unknown from an unreachable lookup, so no POST is attempted in those cases.
            if (!first.NotFound) return first;
            // Validation runs only after the lookup, so a request that is invalid now but already
            // has a stored receipt still replays that receipt.
            string invalid = request.Validate();
            if (invalid.Length > 0) return new InventoryMoveResult { ReasonCode = invalid };
            // Inside this try, a success returns the parsed receipt and 401 or 403 ends with
            // authority_denied. Any other status triggers a second lookup.
            try
            {
                using (var response = await SendAsync(HttpMethod.Post, this.worldPath + "inventoryMoves",
                    WriteMove(request), ct, interactive: true).ConfigureAwait(false))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        return ReadMove(await ReadResponseAsync(response).ConfigureAwait(false), request, false);
                    }
                    if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized
                        || response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                    {
                        return new InventoryMoveResult { ReasonCode = "authority_denied" };
                    }
                    // A rejected POST is expected for an input already committed by a
                    // lost attempt; its deterministic id must prevail over the status.
                    var stored = await LookupMoveAsync(request, ct).ConfigureAwait(false);
                    // A receipt found after a failed POST is returned with Replay cleared, because
                    // this call may itself have committed it.
                    if (!stored.NotFound) { stored.Replay = false; return stored; }
                    // A 4xx other than 408 or 429 with no stored receipt is final. Timeouts,
                    // throttling and 5xx fall through to confirmation_pending.
                    if ((int)response.StatusCode >= 400 && (int)response.StatusCode < 500
                        && (int)response.StatusCode != 408 && (int)response.StatusCode != 429)
                    {
                        return new InventoryMoveResult { ReasonCode = "authority_rejected" };
                    }
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                or BusinessCentralApiException or JsonException or FormatException
                or InvalidCastException or OverflowException)
            {
                // The recovery lookup catches the same exception types itself, so an unreachable
                // lookup comes back as Unknown, not NotFound, and is returned as it is.
                var recovered = await LookupMoveAsync(request, ct).ConfigureAwait(false);
                if (!recovered.NotFound) { recovered.Replay = false; return recovered; }
            }
            // Reached when no receipt is found and the failure is not a final 4xx. The outcome
            // stays pending, not failed.
            return new InventoryMoveResult { Unknown = true, ReasonCode = "confirmation_pending" };
        }

        /// <summary>Looks up a deterministic inventory command by the request's
        /// command id.</summary>
        public async Task<InventoryMoveResult> LookupMoveAsync(InventoryMoveRequest request, CancellationToken ct)
        {
            // Fetches the move receipt. A 404 is NotFound, and any other response is checked by
            // ReadMove with replay set. The listed exceptions become Unknown with
            // confirmation_pending.
            try
            {
                using var response = await SendAsync(HttpMethod.Get,
                    this.worldPath + "inventoryMoves(" + request.CommandId.ToString("D") + ")",
                    null, ct, interactive: true).ConfigureAwait(false);
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    return new InventoryMoveResult { NotFound = true, ReasonCode = "not_found" };
                }
                return ReadMove(await ReadResponseAsync(response).ConfigureAwait(false), request, true);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                or BusinessCentralApiException or JsonException or FormatException
                or InvalidCastException or OverflowException)
            {
                return new InventoryMoveResult { Unknown = true, ReasonCode = "confirmation_pending" };
            }
        }

        /// <summary>Reads the hand container registry and the non-zero inventory rows of
        /// the character, its hands and the optional chest.</summary>
        public async Task<EquipmentSnapshot> ReadEquipmentAsync(
            Guid characterId, Guid chestId, CancellationToken ct)
        {
            // The character id must be set, and the chest id must differ from it. An empty chest
            // id is allowed and means no chest.
            if (characterId == Guid.Empty || chestId == characterId) throw new ArgumentException("Invalid snapshot owner.");
            var snapshot = new EquipmentSnapshot { CharacterId = characterId, ChestId = chestId };
            // Reads the hand containers owned by the character across all pages.
            foreach (var row in await this.http.GetAllAsync(this.worldPath +
                "itemContainers?$filter=ownerId eq " + characterId.ToString("D") + " and kind eq 'Hand'",
                PageSize, ct).ConfigureAwait(false))
            {
                // Only RightHand and LeftHand map to a role. Any other slot gives an empty role,
                // which the next check rejects.
                string role = row.Value<string>("slot") switch { "RightHand" => "main_hand", "LeftHand" => "off_hand", _ => "" };
                Guid id = GuidOf(row, "containerId");
                // An unknown slot, an owner mismatch or a second container for the same role all
                // throw. For example, two RightHand rows make TryAdd fail on the second.
                if (role.Length == 0 || GuidOf(row, "ownerId") != characterId
                    || !snapshot.HandContainers.TryAdd(role, id))
                    throw new InvalidDataException("Inconsistent hand container registry.");
            }
            // The snapshot scope is the character itself, each registered hand, and the chest when
            // one is given.
            var containers = new List<Guid> { characterId };
            containers.AddRange(snapshot.HandContainers.Values);
            if (chestId != Guid.Empty) containers.Add(chestId);
            // Inventory rows are read from the inventory API path rather than the world path.
            string filter = string.Join(" or ", containers.Select(id => "containerId eq " + id.ToString("D")));
            // Inventory rows with quantity above 0 are fetched for any container in scope, using
            // one OData or-filter such as "containerId eq A or containerId eq B".
            foreach (var row in await this.http.GetAllAsync(this.InventoryPath
                + "inventory?$filter=(" + filter + ") and quantity gt 0", PageSize, ct).ConfigureAwait(false))
            {
                // Required GUID fields go through GuidOf, which throws on a missing or malformed
                // value.
                var item = new InventoryRow
                {
                    ContainerId = GuidOf(row, "containerId"),
                    EntryNo = row.Value<int>("entryNo"),
                    ItemId = GuidOf(row, "entityId"),
                    ItemKey = row.Value<string>("itemName") ?? "",
                    Quantity = row.Value<int>("quantity")
                };
                // Each returned row must belong to a requested container and have a positive
                // quantity and a non-negative entry number. Otherwise the whole read fails.
                if (!containers.Contains(item.ContainerId) || item.Quantity <= 0 || item.EntryNo < 0)
                    throw new InvalidDataException("Unexpected inventory row.");
                // Only Item rows that have both a name and an id are kept. Other valid rows are
                // skipped silently, and only kept rows count toward MaxSnapshotRows.
                if (item.ItemKey.Length != 0 && item.ItemId != Guid.Empty
                    && row.Value<string>("entityType") == "Item")
                {
                    snapshot.Rows.Add(item);
                    if (snapshot.Rows.Count > MaxSnapshotRows) throw new InvalidDataException("Inventory snapshot too large.");
                }
            }
            return snapshot;
        }

        /// <summary>Reads the full adapted inventory Item master as data. Keys and
        /// categories cross the bridge; resolved display prefabs never do.</summary>
        public async Task<List<KeyValuePair<string, string>>> ReadItemCatalogAsync(
            int maxItems, CancellationToken ct)
        {
            // Builds a name-to-category list from the inventory items set, reading every page.
            var list = new List<KeyValuePair<string, string>>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var row in await this.http.GetAllAsync(this.InventoryPath + "items",
                PageSize, ct).ConfigureAwait(false))
            {
                var name = row.Value<string>("name") ?? "";
                // Blank names are skipped, and for a repeated name only the first row's category
                // is kept.
                if (name.Length == 0 || !seen.Add(name)) continue;   // defensive dedupe
                list.Add(new KeyValuePair<string, string>(name, row.Value<string>("category") ?? ""));
                // The limit is checked after adding, so maxItems distinct names pass and one more
                // throws. With maxItems 2, a third distinct name throws.
                if (list.Count > maxItems) throw new InvalidDataException("Item catalog too large.");
            }
            // Sorting with ordinal comparison gives the same order for the same names regardless
            // of culture or page order.
            list.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));   // catalogVersion stability
            return list;
        }

        /// <summary>
        /// Swaps the world path segment for the inventory one. A worldPath without that segment is
        /// returned unchanged.
        /// </summary>
        private string InventoryPath =>
            this.worldPath.Replace("forever/world/v2.0/", "forever/inventory/v2.0/");

        /// <summary>
        /// Strict GUID reader for snapshot rows. Null or unparsable text throws
        /// InvalidDataException naming the key.
        /// </summary>
        private static Guid GuidOf(JObject row, string key) =>
            Guid.TryParse(row.Value<string>(key), out var id)
            ? id : throw new InvalidDataException("Missing " + key + ".");

        /// <summary>
        /// Adds spawnData to the common move fields only when it is non-empty.
        /// </summary>
        internal static JObject WriteMove(InventoryMoveRequest r)
        {
            var body = WriteMoveFields(r);
            // Spawn data travels only when the request carries it.
            if (r.SpawnData.Length > 0) body["spawnData"] = r.SpawnData;
            return body;
        }

        /// <summary>
        /// Positions and range are sent as given, without the four-decimal rounding used for deltas
        /// and harvests.
        /// </summary>
        private static JObject WriteMoveFields(InventoryMoveRequest r) => new JObject
        {
            ["commandId"] = r.CommandId.ToString("D"), ["action"] = r.Action,
            ["characterId"] = r.CharacterId.ToString("D"), ["chestId"] = r.ChestId.ToString("D"),
            ["sourceRole"] = r.SourceRole, ["targetRole"] = r.TargetRole,
            ["entryNo"] = r.EntryNo, ["quantity"] = r.Quantity,
            ["slot"] = r.Slot, ["expectedItemKey"] = r.ExpectedItemKey,
            ["chestAssetKey"] = r.ChestAssetKey,
            ["characterX"] = r.CharacterPosition.X, ["characterY"] = r.CharacterPosition.Y,
            ["characterZ"] = r.CharacterPosition.Z, ["chestX"] = r.ChestPosition.X,
            ["chestY"] = r.ChestPosition.Y, ["chestZ"] = r.ChestPosition.Z,
            ["interactionRange"] = r.InteractionRange, ["worldSeed"] = r.WorldSeed
        };

        /// <summary>
        /// Checks a move receipt against the request and returns request_id_conflict on any
        /// identity or parameter mismatch. A receipt that is not terminal, or is
        /// self-contradictory, returns confirmation_pending. Only a consistent terminal receipt
        /// becomes a real result, with Replay as passed in.
        /// </summary>
        private static InventoryMoveResult ReadMove(JObject row, InventoryMoveRequest r, bool replay)
        {
            // The entry number is skipped for unequip actions. Every other listed field must match
            // exactly; strings are compared ordinally and a missing int never matches.
            if (!Guid.TryParse(row.Value<string>("commandId"), out Guid id)
                || !Guid.TryParse(row.Value<string>("characterId"), out Guid character)
                || !Guid.TryParse(row.Value<string>("chestId"), out Guid chest)
                || id != r.CommandId || character != r.CharacterId || chest != r.ChestId
                || row.Value<string>("action") != r.Action
                || row.Value<string>("sourceRole") != r.SourceRole
                || row.Value<string>("targetRole") != r.TargetRole
                || row.Value<string>("slot") != r.Slot
                || row.Value<int?>("quantity") != r.Quantity
                || row.Value<int?>("worldSeed") != r.WorldSeed
                || (r.Action != "unequip" && row.Value<int?>("entryNo") != r.EntryNo)
                || row.Value<string>("expectedItemKey") != r.ExpectedItemKey)
                return new InventoryMoveResult { ReasonCode = "request_id_conflict" };
            // Only a terminal receipt proves the global result exactly once. A PENDING row
            // must remain locally provisional even though caller/identity checks passed.
            if (row.Value<bool?>("succeeded") == null
                || String.IsNullOrEmpty(row.Value<string>("reasonCode"))
                || row.Value<string>("completedAt") == null)
                return new InventoryMoveResult { Unknown = true, ReasonCode = "confirmation_pending" };
            // Present fields alone could describe an impossible point-in-time mixture.
            // Only exact ok success and nonempty failure truth are acceptable receipts.
            bool succeeded = row.Value<bool>("succeeded");
            // A true succeeded flag must come with reason "ok", and a false one with any other
            // non-empty reason. For example, false with "ok" stays pending.
            string reason = row.Value<string>("reasonCode");
            if (succeeded != (reason == "ok"))
                return new InventoryMoveResult { Unknown = true, ReasonCode = "confirmation_pending" };
            // ItemKey is the one receipt field not checked above; missing, it becomes an empty
            // string.
            return new InventoryMoveResult
            {
                Succeeded = succeeded,
                ReasonCode = reason,
                Replay = replay,
                ItemKey = row.Value<string>("itemKey") ?? ""
            };
        }

        // ----------------------------------------------------------- ItemJournal ---

        /// <summary>Issues one untransferable authored starter. Verify first so a
        /// timed-out request that committed returns its persisted receipt without a
        /// second grant. Only a 4xx rejection without a stored receipt is final;
        /// connection/5xx failure remains provisional.</summary>
        public async Task<ItemGrantResult> GrantAsync(ItemGrantRequest request, CancellationToken ct)
        {
            // A lookup result other than NotFound, including Unknown, is returned before
            // validation or any POST, as in MoveAsync.
            ItemGrantResult first = await LookupGrantAsync(request, ct).ConfigureAwait(false);
            if (!first.NotFound) return first;
            string invalid = request.Validate();
            if (invalid.Length > 0) return new ItemGrantResult { ReasonCode = invalid };
            // Grants are sent non-interactive. After a POST attempt, every result except
            // authority_denied or authority_rejected is marked Submitted.
            try
            {
                using (var response = await SendAsync(HttpMethod.Post, this.worldPath + "itemGrants",
                    WriteGrant(request), ct, interactive: false).ConfigureAwait(false))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        // A fresh 2xx receipt is still checked by ReadGrant, so a conflicting or
                        // pending receipt is returned as such, marked Submitted.
                        ItemGrantResult granted = ReadGrant(await ReadResponseAsync(response).ConfigureAwait(false), request, false);
                        granted.Submitted = true;   // committed for this exact request
                        return granted;
                    }
                    if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized
                        || response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                        return new ItemGrantResult { ReasonCode = "authority_denied" };
                    // A 4xx for a committed/race-lost input is resolved to its deterministic
                    // receipt. Every real replay/conflict is submitted; only lookup NotFound
                    // (and a genuine rejection) leaves the claim retriable.
                    var stored = await LookupGrantAsync(request, ct).ConfigureAwait(false);
                    // Whatever the lookup finds after a failed POST, even an Unknown or a
                    // conflict, is returned as submitted, with Replay cleared.
                    if (!stored.NotFound)
                    {
                        stored.Replay = false;
                        stored.Submitted = true;
                        return stored;
                    }
                    // A 4xx other than 408 or 429 with no receipt is final and not Submitted, so
                    // the claim stays retriable.
                    if ((int)response.StatusCode >= 400 && (int)response.StatusCode < 500
                        && (int)response.StatusCode != 408 && (int)response.StatusCode != 429)
                        return new ItemGrantResult { ReasonCode = "authority_rejected" };
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                or JsonException or FormatException or InvalidCastException or OverflowException)
            {
                var recovered = await LookupGrantAsync(request, ct).ConfigureAwait(false);
                if (!recovered.NotFound)
                {
                    recovered.Replay = false;
                    recovered.Submitted = true;
                    return recovered;
                }
            }
            // With no receipt and no final rejection, the grant is reported as submitted and
            // pending.
            return new ItemGrantResult
            {
                Unknown = true, Submitted = true, ReasonCode = "confirmation_pending"
            };
        }

        /// <summary>Reads the deterministic ItemJournal id for a starter command. A
        /// 200 row is replayed after checking that every immutable field still names
        /// this grant (a colliding id is a fault, never later player state).</summary>
        public async Task<ItemGrantResult> LookupGrantAsync(ItemGrantRequest request, CancellationToken ct)
        {
            // Fetches the grant receipt. A 404 gives NotFound, a 2xx or other readable response
            // goes through ReadGrant with replay set, and the listed exceptions become pending.
            try
            {
                using var response = await SendAsync(HttpMethod.Get,
                    this.worldPath + "itemGrants(" + request.CommandId.ToString("D") + ")",
                    null, ct, interactive: false).ConfigureAwait(false);
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    return new ItemGrantResult { NotFound = true, ReasonCode = "not_found" };
                }
                return ReadGrant(await ReadResponseAsync(response).ConfigureAwait(false), request, true);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                or BusinessCentralApiException or JsonException or FormatException
                or InvalidCastException or OverflowException)
            {
                return new ItemGrantResult { Unknown = true, ReasonCode = "confirmation_pending" };
            }
        }

        /// <summary>
        /// The granter account is sent as given, but it is compared case-insensitively when the
        /// receipt is read.
        /// </summary>
        internal static JObject WriteGrant(ItemGrantRequest r) => new JObject
        {
            ["commandId"] = r.CommandId.ToString("D"), ["granterAccount"] = r.GranterAccount,
            ["granterCharacterId"] = r.GranterCharacterId.ToString("D"),
            ["recipientId"] = r.RecipientId.ToString("D"),
            ["recipientIsResident"] = r.RecipientIsResident, ["itemKey"] = r.ItemKey,
            ["quantity"] = r.Quantity, ["currencyKey"] = r.CurrencyKey, ["worldSeed"] = r.WorldSeed
        };

        /// <summary>
        /// Checks a grant receipt, rejecting any identity or parameter mismatch as
        /// request_id_conflict. The granter account is compared ignoring case. Completion also
        /// needs the coin and carry fields when the recipient is resident.
        /// </summary>
        private static ItemGrantResult ReadGrant(JObject row, ItemGrantRequest r, bool replay)
        {
            if (!Guid.TryParse(row.Value<string>("commandId"), out Guid id)
                || !Guid.TryParse(row.Value<string>("granterCharacterId"), out Guid granter)
                || !Guid.TryParse(row.Value<string>("recipientId"), out Guid recipient)
                || id != r.CommandId || granter != r.GranterCharacterId || recipient != r.RecipientId
                || !string.Equals(row.Value<string>("granterAccount"), r.GranterAccount, StringComparison.OrdinalIgnoreCase)
                || row.Value<bool?>("recipientIsResident") != r.RecipientIsResident
                || row.Value<string>("itemKey") != r.ItemKey || row.Value<int?>("quantity") != r.Quantity
                || row.Value<string>("currencyKey") != r.CurrencyKey
                || row.Value<int?>("worldSeed") != r.WorldSeed)
                return new ItemGrantResult { ReasonCode = "request_id_conflict" };
            // Field presence alone can straddle inline completion. Only a completed row
            // is a collected receipt, the same gate as ReadMove; a resident recipient
            // also needs its coin and carry fields.
            bool completed = row.Value<bool?>("succeeded") != null
                && !String.IsNullOrEmpty(row.Value<string>("reasonCode"))
                && row.Value<string>("completedAt") != null
                && (!r.RecipientIsResident || (row.Value<int?>("recipientCoins") != null
                    && row.Value<string>("recipientCarryKey") != null
                    && row.Value<int?>("recipientCarryAmount") != null));
            // Unlike ReadMove, there is no check tying succeeded to reason "ok". A completed row
            // is returned with whatever flag and reason it holds.
            if (!completed)
                return new ItemGrantResult { Unknown = true, ReasonCode = "confirmation_pending" };
            // The coin and carry fields default to 0 and empty, which happens only for
            // non-resident recipients because resident ones must have them present.
            return new ItemGrantResult
            {
                Succeeded = row.Value<bool>("succeeded"),
                ReasonCode = row.Value<string>("reasonCode"),
                Replay = replay,
                RecipientCoins = row.Value<int?>("recipientCoins") ?? 0,
                RecipientCarryKey = row.Value<string>("recipientCarryKey") ?? "",
                RecipientCarryAmount = row.Value<int?>("recipientCarryAmount") ?? 0
            };
        }
        // ------------------------------------------------------ player-to-player --

        /// <summary>Atomically debits the gifter and credits an equal recipient item or
        /// Gold balance.</summary>
        public async Task<ItemTransferResult> TransferAsync(ItemTransferRequest request, CancellationToken ct)
        {
            // Follows the same order as GrantAsync: lookup first, then validation, POST and
            // recovery lookups, with the same Submitted and rejection rules.
            ItemTransferResult first = await LookupTransferAsync(request, ct).ConfigureAwait(false);
            if (!first.NotFound) return first;
            string invalid = request.Validate();
            if (invalid.Length > 0) return new ItemTransferResult { ReasonCode = invalid };
            try
            {
                // Transfers are sent non-interactive, like grants.
                using (var response = await SendAsync(HttpMethod.Post, this.worldPath + "itemTransfers",
                    WriteTransfer(request), ct, interactive: false).ConfigureAwait(false))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        ItemTransferResult moved = ReadTransfer(await ReadResponseAsync(response).ConfigureAwait(false), request, false);
                        moved.Submitted = true;   // committed for this exact request
                        return moved;
                    }
                    if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized
                        || response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                        return new ItemTransferResult { ReasonCode = "authority_denied" };
                    // A 4xx for a committed/race-lost input is resolved to its deterministic
                    // receipt; a real replay/conflict is submitted, never silently dropped.
                    var stored = await LookupTransferAsync(request, ct).ConfigureAwait(false);
                    if (!stored.NotFound)
                    {
                        stored.Replay = false;
                        stored.Submitted = true;
                        return stored;
                    }
                    if ((int)response.StatusCode >= 400 && (int)response.StatusCode < 500
                        && (int)response.StatusCode != 408 && (int)response.StatusCode != 429)
                        return new ItemTransferResult { ReasonCode = "authority_rejected" };
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                or JsonException or FormatException or InvalidCastException or OverflowException)
            {
                var recovered = await LookupTransferAsync(request, ct).ConfigureAwait(false);
                if (!recovered.NotFound)
                {
                    recovered.Replay = false;
                    recovered.Submitted = true;
                    return recovered;
                }
            }
            return new ItemTransferResult { Unknown = true, Submitted = true, ReasonCode = "confirmation_pending" };
        }

        /// <summary>Looks up the deterministic transfer row and checks sender, recipient
        /// and immutable amount.</summary>
        public async Task<ItemTransferResult> LookupTransferAsync(ItemTransferRequest request, CancellationToken ct)
        {
            // Fetches the transfer receipt. A 404 gives NotFound, a readable response goes through
            // ReadTransfer with replay set, and the listed exceptions become pending.
            try
            {
                using var response = await SendAsync(HttpMethod.Get,
                    this.worldPath + "itemTransfers(" + request.CommandId.ToString("D") + ")",
                    null, ct, interactive: false).ConfigureAwait(false);
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    return new ItemTransferResult { NotFound = true, ReasonCode = "not_found" };
                }
                return ReadTransfer(await ReadResponseAsync(response).ConfigureAwait(false), request, true);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                or BusinessCentralApiException or JsonException or FormatException
                or InvalidCastException or OverflowException)
            {
                return new ItemTransferResult { Unknown = true, ReasonCode = "confirmation_pending" };
            }
        }

        /// <summary>
        /// Sends both parties' positions and the interaction range alongside the item, quantity and
        /// currency.
        /// </summary>
        internal static JObject WriteTransfer(ItemTransferRequest r) => new JObject
        {
            ["commandId"] = r.CommandId.ToString("D"), ["senderId"] = r.SenderId.ToString("D"),
            ["recipientId"] = r.RecipientId.ToString("D"),
            ["recipientIsResident"] = r.RecipientIsResident, ["itemKey"] = r.ItemKey,
            ["quantity"] = r.Quantity, ["currencyKey"] = r.CurrencyKey,
            ["senderX"] = r.SenderPosition.X, ["senderY"] = r.SenderPosition.Y, ["senderZ"] = r.SenderPosition.Z,
            ["recipientX"] = r.RecipientPosition.X, ["recipientY"] = r.RecipientPosition.Y, ["recipientZ"] = r.RecipientPosition.Z,
            ["interactionRange"] = r.InteractionRange, ["worldSeed"] = r.WorldSeed
        };

        /// <summary>
        /// Checks a transfer receipt: sender, recipient, residency, item, quantity, currency and
        /// seed must all match, or request_id_conflict is returned. Positions and range are not
        /// compared.
        /// </summary>
        private static ItemTransferResult ReadTransfer(JObject row, ItemTransferRequest r, bool replay)
        {
            if (!Guid.TryParse(row.Value<string>("commandId"), out Guid id)
                || !Guid.TryParse(row.Value<string>("senderId"), out Guid sender)
                || !Guid.TryParse(row.Value<string>("recipientId"), out Guid recipient)
                || id != r.CommandId || sender != r.SenderId || recipient != r.RecipientId
                || row.Value<bool?>("recipientIsResident") != r.RecipientIsResident
                || row.Value<string>("itemKey") != r.ItemKey || row.Value<int?>("quantity") != r.Quantity
                || row.Value<string>("currencyKey") != r.CurrencyKey
                || row.Value<int?>("worldSeed") != r.WorldSeed)
                return new ItemTransferResult { ReasonCode = "request_id_conflict" };
            // Presence alone can straddle inline completion. Terminal-only, matching
            // ReadMove and the sibling ReadGrant gate.
            bool completed = row.Value<bool?>("succeeded") != null
                && !String.IsNullOrEmpty(row.Value<string>("reasonCode"))
                && row.Value<string>("completedAt") != null
                && (!r.RecipientIsResident || (row.Value<int?>("recipientCoins") != null
                    && row.Value<string>("recipientCarryKey") != null
                    && row.Value<int?>("recipientCarryAmount") != null));
            // The completion rule is the same as in ReadGrant, including the resident-only coin
            // and carry fields. There is no check tying succeeded to reason "ok".
            if (!completed)
                return new ItemTransferResult { Unknown = true, ReasonCode = "confirmation_pending" };
            return new ItemTransferResult
            {
                Succeeded = row.Value<bool>("succeeded"),
                ReasonCode = row.Value<string>("reasonCode"),
                Replay = replay,
                RecipientCoins = row.Value<int?>("recipientCoins") ?? 0,
                RecipientCarryKey = row.Value<string>("recipientCarryKey") ?? "",
                RecipientCarryAmount = row.Value<int?>("recipientCarryAmount") ?? 0
            };
        }

    }
}
