/*
 * Stores and reads player feedback through a remote OData-style HTTP API, using one
 * BusinessCentralHttp helper that the constructor creates and Dispose releases. Creating feedback
 * posts a hashed submission. A conflict or bad-request reply counts as a harmless retry only when
 * the stored row has the same account and the same hash. Reads check that each returned row
 * matches the requested id, carries an exact ETag and has a known implementation status. All
 * workflow writes go through ExactPatchAsync, which sends a single PATCH with an If-Match header
 * inside a $batch request. The reviewed variants first re-read the work item and compare its ETag,
 * and the QA-note append also reads the implementation row back after writing.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using forever.RuntimeSupport;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace forever.Goap.Authority
{
    /// <summary>
    /// Its only state is the HTTP helper. Each method builds its own request path from
    /// http.WorldPath, or from http.WorldGroupPath for batches.
    /// </summary>
    public sealed class BusinessCentralFeedbackStore : IFeedbackStorage, IDisposable
    {
        private readonly BusinessCentralHttp http;

        /// <summary>
        /// The optional handler is handed straight to the helper, so callers can substitute the
        /// HTTP transport. This instance owns the helper and disposes it in Dispose.
        /// </summary>
        public BusinessCentralFeedbackStore(BusinessCentralOptions options, System.Net.Http.HttpMessageHandler handler = null)
        {
            http = new BusinessCentralHttp(options, handler, false);
        }

        public async Task CreateAsync(
            string account,
            FeedbackSubmission submission,
            DateTime receivedAt,
            Guid serverRunId,
            string settingsVersion,
            CancellationToken ct)
        {
            // All argument checks run before any request is sent, so invalid input never reaches
            // the server.
            FeedbackProtocol.Validate(submission);
            if (serverRunId == Guid.Empty)
                throw new ArgumentException("A Business Central server-run identity is required.", nameof(serverRunId));
            if (!AuthorityRunLogReceipt.IsSettingsVersion(settingsVersion))
                throw new ArgumentException("The settings version must be the run log's SHA-256 value.", nameof(settingsVersion));

            // The hash is stored with the row so that a later retry of the same id can be
            // recognised as the same submission rather than a different one.
            var hash = FeedbackProtocol.Hash(submission);
            var payload = new JObject
            {
                ["id"] = submission.Id.ToString("D"),
                ["playerName"] = account,
                ["reportedAt"] = receivedAt.ToUniversalTime().ToString(
                    "yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture),
                ["category"] = submission.Category,
                ["subject"] = submission.Subject,
                ["submittedClientVersion"] = submission.SubmittedClientVersion,
                ["serverRunId"] = serverRunId.ToString("D"),
                ["settingsVersion"] = settingsVersion,
                ["description"] = submission.Description,
                ["systemInfo"] = submission.SystemInfo,
                ["screenshotBase64"] = submission.ScreenshotBase64,
                ["submissionHash"] = hash
            };
            // The response is inspected before it is read, so a duplicate id can be resolved
            // instead of surfacing as an error.
            using (var response = await http.SendAsync(System.Net.Http.HttpMethod.Post,
                http.WorldPath + "feedbackSubmissions", payload, ct,
                acceptSuccessStatuses: true).ConfigureAwait(false))
            {
                // Either status may mean the id already exists, so both lead to a lookup of the
                // existing row.
                if (response.StatusCode == System.Net.HttpStatusCode.Conflict ||
                    response.StatusCode == System.Net.HttpStatusCode.BadRequest)
                {
                    // Looks up the row by the same id in the work-item entity set rather than the
                    // submission set it was posted to.
                    using (var existingResponse = await http.SendAsync(
                        System.Net.Http.HttpMethod.Get,
                        http.WorldPath + "feedbackWorkItems(" + submission.Id.ToString("D") + ")",
                        null, ct, acceptSuccessStatuses: true).ConfigureAwait(false))
                    {
                        if (existingResponse.IsSuccessStatusCode)
                        {
                            var existing = await BusinessCentralHttp.ReadResponseAsync(
                                existingResponse).ConfigureAwait(false);
                            // The player name is compared ordinally, so case matters. A matching
                            // account and hash means this is a resubmission of identical content,
                            // which returns as success.
                            if (string.Equals(existing.Value<string>("playerName"), account,
                                    StringComparison.Ordinal) &&
                                existing.Value<string>("submissionHash") == hash)
                                return;
                            // The id exists, but under another account or with different content,
                            // so the write is refused rather than merged.
                            throw new InvalidDataException("Feedback id belongs to a different submission.");
                        }
                    }
                }
                // Reached on success, or when the lookup itself failed. In the failure case
                // ReadResponseAsync handles the original POST status.
                await BusinessCentralHttp.ReadResponseAsync(response).ConfigureAwait(false);
            }
        }

        public Task<List<JObject>> ListAsync(string status, CancellationToken ct)
        {
            // Only values listed in FeedbackProtocol.Statuses reach the filter text below.
            if (Array.IndexOf(FeedbackProtocol.Statuses, status) < 0)
                throw new ArgumentException("Invalid triage status.", nameof(status));
            var filter = Uri.EscapeDataString("status eq '" + status + "'");
            // Sorts by descending priority, then oldest report first within the same priority.
            return http.GetAllAsync(http.WorldPath +
                "feedbackWorkItems?$filter=" + filter +
                "&$orderby=priority desc,reportedAt asc", 100, ct);
        }

        public async Task<JObject> GetAsync(Guid id, bool includeEvidence, CancellationToken ct)
        {
            if (id == Guid.Empty) throw new ArgumentException("Feedback id is required.", nameof(id));
            // includeEvidence selects the set CreateAsync posts to, whose payload carries the
            // description, system info and screenshot. Otherwise the lighter work-item set is
            // read.
            var entitySet = includeEvidence ? "feedbackSubmissions" : "feedbackWorkItems";
            using (var response = await http.SendAsync(System.Net.Http.HttpMethod.Get,
                http.WorldPath + entitySet + "(" + id.ToString("D") + ")", null, ct).ConfigureAwait(false))
                return await BusinessCentralHttp.ReadResponseAsync(response).ConfigureAwait(false);
        }

        public async Task<FeedbackHistoryResponse> ListOwnAsync(
            string account,
            FeedbackHistoryRequest request,
            CancellationToken ct)
        {
            FeedbackProtocol.ValidateHistoryRequest(request);
            // The account must be non-blank and at most 50 characters before it is embedded in the
            // filter.
            if (string.IsNullOrWhiteSpace(account) || account.Length > 50)
                throw new ArgumentException("An authenticated account is required.", nameof(account));
            // Single quotes are doubled as OData string literals require. For example, a'b becomes
            // 'a''b'.
            var filter = "playerName eq '" + account.Replace("'", "''") + "'";
            // Asks for at most 21 rows from the caller's offset. Rows beyond
            // FeedbackProtocol.PageSize are never returned to the caller; they only feed HasMore.
            var path = http.WorldPath + "feedbackHistoryItems?$filter=" + Uri.EscapeDataString(filter)
                + "&$orderby=reportedAt desc,id asc&$top=" + 21.ToString()
                + "&$skip=" + request.Offset.ToString();
            using (var response = await http.SendAsync(System.Net.Http.HttpMethod.Get,
                path, null, ct, acceptSuccessStatuses: true).ConfigureAwait(false))
            {
                var body = await BusinessCentralHttp.ReadResponseAsync(response).ConfigureAwait(false);
                // A missing value array, or more rows than requested, is treated as a malformed
                // reply rather than truncated.
                if (!(body["value"] is JArray rows) || rows.Count > 21)
                    throw new InvalidDataException("Invalid bounded feedback history response.");
                var result = new FeedbackHistoryResponse
                {
                    RequestId = request.RequestId,
                    Offset = request.Offset,
                    HasMore = rows.Count > FeedbackProtocol.PageSize && request.Offset < FeedbackProtocol.MaxOffset
                };
                foreach (var token in rows)
                {
                    // Ownership is checked on every returned row, including the surplus rows that
                    // are not added.
                    if (!string.Equals(token.Value<string>("playerName"), account, StringComparison.Ordinal))
                        throw new InvalidDataException("Feedback history ownership mismatch.");
                    // Once the page is full, the remaining rows are only ownership-checked and
                    // then skipped.
                    if (result.Items.Count == FeedbackProtocol.PageSize) continue;
                    if (!Guid.TryParse(token.Value<string>("id"), out var id) || id == Guid.Empty)
                        throw new InvalidDataException("Invalid feedback history identity.");
                    result.Items.Add(new FeedbackHistoryItem
                    {
                        Id = id,
                        Subject = token.Value<string>("subject") ?? "",
                        Category = token.Value<string>("category") ?? "",
                        ReportedAt = token.Value<DateTime>("reportedAt"),
                        Status = token.Value<string>("status") ?? "",
                        ImplementationStatus = token.Value<string>("implementationStatus") ?? "",
                        PlannedVersion = token.Value<string>("plannedVersion") ?? "",
                        ReleasedVersion = token.Value<string>("releasedVersion") ?? "",
                        SubmittedClientVersion = token.Value<string>("submittedClientVersion") ?? ""
                    });
                }
                FeedbackProtocol.EncodeHistoryResponse(result);
                return result;
            }
        }

        public async Task<JObject> GetImplementationAsync(Guid id, CancellationToken ct)
        {
            if (id == Guid.Empty) throw new ArgumentException("Feedback id is required.", nameof(id));
            using (var response = await http.SendAsync(System.Net.Http.HttpMethod.Get,
                http.WorldPath + "feedbackImplementations(" + id.ToString("D") + ")", null, ct)
                .ConfigureAwait(false))
            {
                var implementation = await BusinessCentralHttp.ReadResponseAsync(response)
                    .ConfigureAwait(false);
                if (!Guid.TryParse(implementation.Value<string>("id"), out var returnedId) || returnedId != id)
                    throw new InvalidDataException("BC returned a different feedback implementation row.");
                // A wildcard tag is rejected because the ETag is later sent in If-Match, where "*"
                // would match any version of the row.
                if (!System.Net.Http.Headers.EntityTagHeaderValue.TryParse(
                        implementation.Value<string>("@odata.etag"), out var etag) || etag.Tag == "*")
                    throw new InvalidDataException("BC did not return an exact implementation ETag.");
                var status = implementation.Value<string>("implementationStatus");
                // Only these five statuses are accepted, compared case-sensitively. Anything else
                // means the reply cannot be trusted for workflow decisions.
                if (status != "NotStarted" && status != "InDevelopment" && status != "ReadyForTest" &&
                    status != "Returned" && status != "Completed")
                    throw new InvalidDataException("BC returned an unknown implementation status.");
                return implementation;
            }
        }

        public async Task CreateRelationAsync(Guid sourceId, Guid targetId, string relation, CancellationToken ct)
        {
            // Both ids must be set and must differ, so a row cannot be related to itself.
            if (sourceId == Guid.Empty || targetId == Guid.Empty || sourceId == targetId)
                throw new ArgumentException("Distinct source and target feedback ids are required.");
            // The relation name must be one of five exact, case-sensitive values.
            if (relation != "Duplicate" && relation != "Supplements" && relation != "Related" &&
                relation != "Supersedes" && relation != "DependsOn")
                throw new ArgumentException("Invalid feedback relation.", nameof(relation));
            var json = new JObject { ["sourceId"] = sourceId.ToString("D"),
                ["targetId"] = targetId.ToString("D"), ["relationType"] = relation };
            // A plain POST with no ETag, since it creates a new relation row rather than changing
            // an existing one.
            using (var response = await http.SendAsync(System.Net.Http.HttpMethod.Post,
                http.WorldPath + "feedbackRelations", json, ct).ConfigureAwait(false))
                await BusinessCentralHttp.ReadResponseAsync(response).ConfigureAwait(false);
        }

        /// <summary>
        /// Convenience overload that leaves the released version untouched.
        /// </summary>
        public async Task MarkReadyForTestAsync(Guid id, string etag, string plannedVersion, CancellationToken ct)
        {
            await MarkReadyForTestAsync(id, etag, plannedVersion, null, ct).ConfigureAwait(false);
        }

        public async Task MarkReviewedReadyForTestAsync(
            Guid id,
            string implementationEtag,
            string workItemEtag,
            string plannedVersion,
            string releasedVersion,
            CancellationToken ct)
        {
            // Validates every argument up front so that bad input sends no requests at all.
            ValidateReadyForTest(id, implementationEtag, plannedVersion, releasedVersion);
            // Two separate ETags guard two entity sets: the work-item ETag is checked here, and
            // the implementation ETag guards the PATCH that follows.
            await GetReviewedAsync(id, workItemEtag, ct).ConfigureAwait(false);
            await MarkReadyForTestAsync(id, implementationEtag, plannedVersion, releasedVersion, ct)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Re-reads the work item and throws unless its current ETag equals the one the caller
        /// reviewed. ValidateReadyForTest is reused only for its id and ETag checks.
        /// </summary>
        private async Task<JObject> GetReviewedAsync(Guid id, string workItemEtag, CancellationToken ct)
        {
            var reviewedWorkItem = ValidateReadyForTest(id, workItemEtag, null, null);
            var workItem = await GetAsync(id, includeEvidence: false, ct).ConfigureAwait(false);
            if (!Guid.TryParse(workItem.Value<string>("id"), out var returnedId) || returnedId != id)
                throw new InvalidDataException("BC returned a different feedback work item.");
            // Both sides are compared in their parsed ToString form, which includes the W/ prefix.
            // A weak and a strong tag with the same value therefore do not match.
            if (!System.Net.Http.Headers.EntityTagHeaderValue.TryParse(
                    workItem.Value<string>("@odata.etag"), out var currentEtag) ||
                currentEtag.ToString() != reviewedWorkItem.ToString())
                throw new InvalidOperationException("Feedback work item changed since the reviewed snapshot; no update sent.");
            return workItem;
        }

        public async Task AppendReviewedQANoteAsync(
            Guid id,
            string implementationEtag,
            string workItemEtag,
            string note,
            CancellationToken ct)
        {
            // The implementation ETag is parsed first and later reused both for the freshness
            // check and for If-Match.
            var exact = ValidateReadyForTest(id, implementationEtag, null, null);
            // The note must contain 1 to 16000 characters and not be only whitespace.
            if (string.IsNullOrWhiteSpace(note) || note.Length > 16000)
                throw new ArgumentException("A QA note must contain 1 to 16000 characters.", nameof(note));
            await GetReviewedAsync(id, workItemEtag, ct).ConfigureAwait(false);
            var before = await GetImplementationAsync(id, ct).ConfigureAwait(false);
            // The raw server string is compared with the parsed form's ToString, so the server's
            // ETag must already be in that exact text form.
            if (before.Value<string>("@odata.etag") != exact.ToString())
                throw new InvalidOperationException("Feedback implementation changed since the reviewed snapshot; no update sent.");
            // A null qaNotes field is treated as an unreadable row, not as empty notes. This stops
            // existing history from being overwritten.
            var existing = before.Value<string>("qaNotes") ?? throw new InvalidDataException("BC did not return the existing QA notes.");
            // Notes are joined with a blank line. For example, existing "a" plus note "b" gives
            // "a\n\nb", which is 4 characters.
            var combined = existing.Length == 0 ? note : existing + "\n\n" + note;
            // The limit applies to the joined text. For example, 15990 existing characters plus 2
            // separators plus a 10-character note makes 16002, which is rejected before any write.
            if (combined.Length > 16000)
                throw new InvalidOperationException("Appending would exceed BC's 16000-character QA-note limit; history was not changed.");
            // The If-Match uses the reviewed implementation ETag, so a concurrent change makes the
            // server refuse the PATCH.
            await ExactPatchAsync("feedbackImplementations", id, exact,
                new JObject { ["qaNotes"] = combined }, ct).ConfigureAwait(false);
            // The readback confirms that only qaNotes changed. These errors tell the caller the
            // write may already have landed, so a blind retry would append the note twice.
            var after = await GetImplementationAsync(id, ct).ConfigureAwait(false);
            foreach (var name in new[] { "implementationStatus", "plannedVersion", "releasedVersion" })
            {
                if (!JToken.DeepEquals(before[name], after[name]))
                    throw new InvalidDataException("QA-note write acknowledged but workflow/version readback changed; review before retrying.");
            }
            if (after.Value<string>("qaNotes") != combined)
                throw new InvalidDataException("QA-note write acknowledged but notes readback differs; review before retrying.");
        }

        /// <summary>
        /// Shared check for every ETag-guarded write. A null version means that field is not being
        /// set, while a non-null version must be 1 to 30 characters and not only whitespace.
        /// </summary>
        private static System.Net.Http.Headers.EntityTagHeaderValue ValidateReadyForTest(
            Guid id,
            string etag,
            string plannedVersion,
            string releasedVersion)
        {
            if (id == Guid.Empty) throw new ArgumentException("Feedback id is required.", nameof(id));
            // TryParse needs the quoted header form, such as "abc" in quotes or W/"abc". The
            // wildcard is refused so that a write can never skip the concurrency check.
            if (!System.Net.Http.Headers.EntityTagHeaderValue.TryParse(etag, out var exact) || exact.Tag == "*")
                throw new ArgumentException("An exact BC ETag is required; wildcard overwrites are forbidden.",
                    nameof(etag));
            if (plannedVersion != null && (string.IsNullOrWhiteSpace(plannedVersion) || plannedVersion.Length > 30))
                throw new ArgumentException("Planned version must contain 1 to 30 characters.", nameof(plannedVersion));
            if (releasedVersion != null &&
                (string.IsNullOrWhiteSpace(releasedVersion) || releasedVersion.Length > 30))
                throw new ArgumentException("Released version must contain 1 to 30 characters.", nameof(releasedVersion));
            return exact;
        }

        public async Task MarkReadyForTestAsync(
            Guid id,
            string etag,
            string plannedVersion,
            string releasedVersion,
            CancellationToken ct)
        {
            var exact = ValidateReadyForTest(id, etag, plannedVersion, releasedVersion);
            // The status is always set to ReadyForTest. Versions are added only when given, so
            // omitted ones keep their server values.
            var body = new JObject { ["implementationStatus"] = "ReadyForTest" };
            if (plannedVersion != null) body["plannedVersion"] = plannedVersion;
            if (releasedVersion != null) body["releasedVersion"] = releasedVersion;
            await ExactPatchAsync("feedbackImplementations", id, exact, body, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Applies the same id, ETag and status checks as GetImplementationAsync, but to the
        /// feedbackVersions row.
        /// </summary>
        public async Task<JObject> GetVersionsAsync(Guid id, CancellationToken ct)
        {
            if (id == Guid.Empty) throw new ArgumentException("Feedback id is required.", nameof(id));
            using (var response = await http.SendAsync(System.Net.Http.HttpMethod.Get,
                http.WorldPath + "feedbackVersions(" + id.ToString("D") + ")", null, ct)
                .ConfigureAwait(false))
            {
                var version = await BusinessCentralHttp.ReadResponseAsync(response).ConfigureAwait(false);
                if (!Guid.TryParse(version.Value<string>("id"), out var returnedId) || returnedId != id)
                    throw new InvalidDataException("BC returned a different feedback version row.");
                if (!System.Net.Http.Headers.EntityTagHeaderValue.TryParse(
                        version.Value<string>("@odata.etag"), out var etag) || etag.Tag == "*")
                    throw new InvalidDataException("BC did not return an exact version ETag.");
                var status = version.Value<string>("implementationStatus");
                if (status != "NotStarted" && status != "InDevelopment" && status != "ReadyForTest" &&
                    status != "Returned" && status != "Completed")
                    throw new InvalidDataException("BC returned an unknown implementation status.");
                return version;
            }
        }

        public async Task UpdateVersionsAsync(
            Guid id, string versionEtag, string plannedVersion, string releasedVersion, CancellationToken ct)
        {
            var exact = ValidateReadyForTest(id, versionEtag, plannedVersion, releasedVersion);
            // At least one version is required, so the PATCH body is never empty.
            if (plannedVersion == null && releasedVersion == null)
                throw new ArgumentException("At least one planned or released version is required.");
            var body = new JObject();
            if (plannedVersion != null) body["plannedVersion"] = plannedVersion;
            if (releasedVersion != null) body["releasedVersion"] = releasedVersion;
            await ExactPatchAsync("feedbackVersions", id, exact, body, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Trims the input, upper-cases it with invariant rules, then allows at most 50 characters
        /// from A-Z, 0-9, underscore and hyphen. For example, " bug-fix_2 " becomes "BUG-FIX_2".
        /// Whitespace-only input yields an empty code.
        /// </summary>
        public static string NormalizeTopicCode(string topic)
        {
            if (topic == null) throw new ArgumentNullException(nameof(topic));
            // Upper-casing happens before the character check so lowercase ASCII is accepted.
            // Accented letters still fail after upper-casing.
            var code = topic.Trim().ToUpperInvariant();
            if (code.Length > 50)
                throw new ArgumentException("Topic code exceeds 50 characters.", nameof(topic));
            foreach (var character in code)
                if ((character < 'A' || character > 'Z') &&
                    (character < '0' || character > '9') &&
                    character != '_' && character != '-')
                    throw new ArgumentException("Topic codes use English letters, digits, underscores or hyphens.", nameof(topic));
            return code;
        }

        public Task SetTopicAsync(Guid id, string metadataEtag, string topic, CancellationToken ct)
        {
            // Only the id and metadata ETag are checked here. The topic is normalised and checked
            // before any request is sent.
            var exact = ValidateReadyForTest(id, metadataEtag, null, null);
            var code = NormalizeTopicCode(topic);
            return ExactPatchAsync("feedbackVersions", id, exact,
                new JObject { ["topicCode"] = code }, ct);
        }

        private async Task ExactPatchAsync(string entitySet, Guid id,
            System.Net.Http.Headers.EntityTagHeaderValue etag, JObject body, CancellationToken ct)
        {
            // Builds one JSON batch entry with the fixed id "ready". Its URL is relative to the
            // company segment, because the batch itself is posted to the world-group path.
            var batchPatch = new JObject(
                new JProperty("id", "ready"),
                new JProperty("method", "PATCH"),
                new JProperty("url", http.CompanySegment + entitySet + "(" + id.ToString("D") + ")"),
                new JProperty("headers", new JObject(
                    new JProperty("If-Match", etag.ToString()),
                    new JProperty("Content-Type", "application/json"))),
                new JProperty("body", body));
            var batch = new JObject(new JProperty("requests", new JArray(batchPatch)));
            using (var response = await http.SendAsync(System.Net.Http.HttpMethod.Post,
                http.WorldGroupPath + "$batch", batch, ct).ConfigureAwait(false))
            {
                var result = await BusinessCentralHttp.ReadResponseAsync(response).ConfigureAwait(false);
                // The reply must contain exactly one response, whose id echoes "ready" and whose
                // status is an integer from 100 to 599.
                if (!(result["responses"] is JArray responses) || responses.Count != 1 ||
                    !(responses[0] is JObject single) || single.Value<string>("id") != "ready" ||
                    single.Value<int?>("status") is not int status || status < 100 || status > 599)
                    throw new InvalidDataException("Expected one feedback workflow PATCH result.");
                // Only 200 and 204 count as success. Any other status, such as a 412 from a stale
                // If-Match, becomes a BusinessCentralApiException carrying the inner error code or
                // a default code.
                if (status != 200 && status != 204)
                    throw new BusinessCentralApiException((System.Net.HttpStatusCode)status,
                        single["body"]?["error"]?.Value<string>("code") ?? "feedback_workflow_patch_failed");
            }
        }

        public void Dispose()
        {
            // Releases the helper this instance created, so the store cannot be used after
            // disposal.
            http.Dispose();
        }
    }
}
