/*
 * Wraps an HttpClient for a Business Central OData API that uses Basic authentication. SendAsync
 * is the single path to the network. It limits how many requests run at once through a semaphore
 * and retries throttling and gateway statuses with backoff. GetAllAsync follows next links page by
 * page through SendAsync. BatchAsync splits operations into $batch posts of at most
 * MaxBatchOperations each and retries only the operations whose own status was transient.
 * ReadResponseAsync turns a response into a JObject or throws on a failure status.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace forever.Goap.Authority;

internal sealed class BusinessCentralHttp : IDisposable
{
    /// <summary>
    /// Three-slot gate kept in the AppDomain data store, so every instance in the domain draws from
    /// the same three slots.
    /// </summary>
    private static readonly SemaphoreSlim ConcurrencyGate = SharedGate();
    /// <summary>
    /// Separate two-slot gate used when the call or the instance is marked interactive, so those
    /// requests do not wait behind the shared gate.
    /// </summary>
    private static readonly SemaphoreSlim InteractiveGate = new SemaphoreSlim(2, 2);
    /// <summary>
    /// Applies both to whole HTTP requests and to the per-operation retry rounds in BatchAsync.
    /// </summary>
    internal static int MaxAttempts = 6;
    internal static TimeSpan RetryBaseDelay = TimeSpan.FromSeconds(1);
    private readonly HttpClient client;
    private readonly string authentication;
    private readonly bool interactiveRequests;
    /// <summary>
    /// Batch counters change only through Interlocked, because concurrent batch chunks update them
    /// from parallel tasks.
    /// </summary>
    private long batchRequestCount;
    private long batchRequestBytes;
    private long batchRequestTicks;

    public const int MaxBatchOperations = 50;

    public BusinessCentralHttp(BusinessCentralOptions options, HttpMessageHandler handler, bool interactiveRequests = false)
    {
        this.interactiveRequests = interactiveRequests;
        if (handler == null)
            handler = new HttpClientHandler { AllowAutoRedirect = false };
        client = new HttpClient(handler)
        {
            BaseAddress = options.ApiBase,
            Timeout = TimeSpan.FromSeconds(30)
        };
        // Basic credentials are the Base64 of UTF-8 "username:password" and are built once for
        // every request.
        authentication = Convert.ToBase64String(
            Encoding.UTF8.GetBytes(options.Username + ":" + options.Password));
        WorldGroupPath = "forever/world/v2.0/";
        // The "D" format writes the GUID as 32 hex digits with hyphens and no braces, inside
        // "companies(...)/".
        CompanySegment = "companies(" + options.CompanyId.ToString("D") + ")/";
        WorldPath = WorldGroupPath + CompanySegment;
    }

    public string WorldPath { get; }

    public string WorldGroupPath { get; }

    public string CompanySegment { get; }

    public long BatchRequestCount => Interlocked.Read(ref batchRequestCount);

    public long BatchRequestBytes => Interlocked.Read(ref batchRequestBytes);

    /// <summary>
    /// Converts accumulated Stopwatch ticks to milliseconds; for example, 2 × Frequency ticks gives
    /// 2000.
    /// </summary>
    public double BatchRequestMs => Interlocked.Read(ref batchRequestTicks) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;

    public async Task<List<JObject>> GetAllAsync(string path, int pageSize, CancellationToken ct)
    {
        var result = new List<JObject>();
        string next = path;
        while (next != null)
        {
            // Every page repeats the page-size Prefer header. A failure status throws from
            // ReadResponseAsync, so pages read before the failure are discarded.
            using (var response = await SendAsync(HttpMethod.Get, next, null, ct, pageSize).ConfigureAwait(false))
            {
                var page = await ReadResponseAsync(response).ConfigureAwait(false);
                var values = page["value"] as JArray
                    ?? throw new InvalidDataException("Expected an OData collection.");
                foreach (var item in values)
                    result.Add(item as JObject ?? throw new InvalidDataException("Invalid OData row."));
                // A null return from NextLink ends the loop; any other value is a path relative to
                // BaseAddress.
                next = NextLink(page);
            }
        }
        return result;
    }

    public string NextLink(JObject page)
    {
        string link = page.Value<string>("@odata.nextLink");
        if (string.IsNullOrEmpty(link))
            return null;
        // Links that are not absolute are returned unchanged and resolved against BaseAddress by
        // HttpClient.
        if (!Uri.TryCreate(link, UriKind.Absolute, out var uri))
            return link;
        var baseUri = client.BaseAddress;
        if (uri.Scheme != baseUri.Scheme ||
            uri.Host != baseUri.Host ||
            uri.Port != baseUri.Port)
            throw new InvalidDataException("OData next link leaves the configured service.");
        // Example: base path "/api/" and link path-and-query "/api/items?$skiptoken=5" return
        // "items?$skiptoken=5".
        if (!uri.PathAndQuery.StartsWith(baseUri.AbsolutePath, StringComparison.Ordinal))
            throw new InvalidDataException("Unexpected OData next link.");
        return uri.PathAndQuery.Substring(baseUri.AbsolutePath.Length);
    }

    private static SemaphoreSlim SharedGate()
    {
        var domain = AppDomain.CurrentDomain;
        // Locking on the domain object makes the check and the store one step, so two first
        // callers cannot create different semaphores.
        lock (domain)
        {
            if (domain.GetData(SharedGateKey) is SemaphoreSlim existing)
                return existing;
            var fresh = new SemaphoreSlim(3, 3);
            domain.SetData(SharedGateKey, fresh);
            return fresh;
        }
    }

    internal const string SharedGateKey = "forever.BusinessCentral.ConcurrencyGate";

    /// <summary>
    /// Every status is handed back to the caller, success or not, so acceptSuccessStatuses and
    /// seatConsumingSuccessStatus change nothing.
    /// </summary>
    public async Task<HttpResponseMessage> SendAsync(
        HttpMethod method, string path, JObject body, CancellationToken ct, int maxPageSize = 0, bool ifMatchAny = false, bool continueOnError = false, bool interactive = false, string ifMatch = null,
        bool acceptSuccessStatuses = false, bool seatConsumingSuccessStatus = false)
    {
        // The gate applies per attempt. It is released before any retry delay, so waiting on
        // backoff holds no slot.
        var gateToUse = interactive || interactiveRequests ? InteractiveGate : ConcurrencyGate;
        // The body is serialized once and reused, because each attempt needs a fresh
        // HttpRequestMessage.
        var content = body?.ToString(Formatting.None);
        for (int attempt = 1; ; attempt++)
        {
            using (var message = new HttpRequestMessage(method, path))
            {
                message.Headers.Authorization = new AuthenticationHeaderValue("Basic", authentication);
                message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                if (ifMatch != null)
                    message.Headers.TryAddWithoutValidation("If-Match", ifMatch);
                else if (ifMatchAny)
                    message.Headers.TryAddWithoutValidation("If-Match", "*");
                if (maxPageSize > 0)
                    message.Headers.TryAddWithoutValidation("Prefer", "odata.maxpagesize=" +
                        maxPageSize.ToString(System.Globalization.CultureInfo.InvariantCulture));
                if (continueOnError)
                    message.Headers.TryAddWithoutValidation("Prefer", "odata.continue-on-error");
                if (content != null)
                    message.Content = new StringContent(content, Encoding.UTF8, "application/json");
                await gateToUse.WaitAsync(ct).ConfigureAwait(false);
                HttpResponseMessage response;
                // Only POSTs whose path ends in "$batch" update the batch counters.
                bool measureBatch = method == HttpMethod.Post && path.EndsWith("$batch", StringComparison.Ordinal);
                var batchWatch = measureBatch ? System.Diagnostics.Stopwatch.StartNew() : null;
                try
                {
                    response = await client.SendAsync(message, ct).ConfigureAwait(false);
                }
                finally
                {
                    // The counters run in finally, so a send that throws or is cancelled is still
                    // counted and timed.
                    if (batchWatch != null)
                    {
                        batchWatch.Stop();
                        Interlocked.Increment(ref batchRequestCount);
                        Interlocked.Add(ref batchRequestTicks, batchWatch.ElapsedTicks);
                        Interlocked.Add(ref batchRequestBytes, Encoding.UTF8.GetByteCount(content ?? ""));
                    }
                    gateToUse.Release();
                }
                // On the last attempt a transient response is returned like any other status
                // instead of being retried.
                if (!IsTransient(response.StatusCode) || attempt >= MaxAttempts)
                    return response;
                var wait = RetryDelay(response.Headers.RetryAfter, attempt, DateTimeOffset.UtcNow);
                response.Dispose();
                // Cancellation during the delay throws instead of returning the last response.
                await Task.Delay(wait, ct).ConfigureAwait(false);
            }
        }
    }

    internal static bool IsTransient(HttpStatusCode status) =>
        status == (HttpStatusCode)429 || status == (HttpStatusCode)503 || status == (HttpStatusCode)504;

    internal static TimeSpan RetryDelay(RetryConditionHeaderValue retryAfter, int attempt, DateTimeOffset now)
    {
        // Exponential backoff with the shift capped at 5: with a 1-second base, attempt 3 waits 4
        // s and attempt 6 or later waits 32 s.
        var wait = TimeSpan.FromTicks(RetryBaseDelay.Ticks << Math.Min(attempt - 1, 5));
        // A Retry-After delta or date replaces the computed backoff. A date already in the past
        // clamps to zero, and every wait is capped at two minutes.
        if (retryAfter?.Delta is TimeSpan delta)
            wait = delta;
        else if (retryAfter?.Date is DateTimeOffset when)
            wait = when - now;
        if (wait < TimeSpan.Zero)
            wait = TimeSpan.Zero;
        return wait > TimeSpan.FromMinutes(2) ? TimeSpan.FromMinutes(2) : wait;
    }

    public async Task<IReadOnlyList<BatchResult>> BatchAsync(
        string groupPath, IReadOnlyList<BatchOperation> operations, CancellationToken ct)
    {
        var results = new BatchResult[operations.Count];
        var pending = new List<int>(operations.Count);
        for (int i = 0; i < operations.Count; i++) pending.Add(i);
        // Each round rebuilds chunks only from the indexes still pending; operations settled
        // earlier keep their results.
        for (int attempt = 1; pending.Count > 0; attempt++)
        {
            var retry = new List<int>();
            RetryConditionHeaderValue retryAfter = null;
            var chunks = new List<(int Start, int Count, JObject Body)>();
            for (int start = 0; start < pending.Count; start += MaxBatchOperations)
            {
                int count = Math.Min(MaxBatchOperations, pending.Count - start);
                var requests = new JArray();
                for (int i = 0; i < count; i++)
                {
                    var source = operations[pending[start + i]];
                    var item = new JObject
                    {
                        ["method"] = source.Method,
                        ["id"] = (start + i).ToString(System.Globalization.CultureInfo.InvariantCulture),
                        ["url"] = source.Url
                    };
                    var headers = new JObject();
                    if (source.IfMatchAny) headers["If-Match"] = "*";
                    if (source.Body != null)
                    {
                        headers["Content-Type"] = "application/json";
                        item["body"] = source.Body;
                    }
                    if (headers.Count > 0) item["headers"] = headers;
                    requests.Add(item);
                }
                chunks.Add((start, count, new JObject { ["requests"] = requests }));
            }
            // All chunks of a round are sent in parallel, so the gate in SendAsync decides how
            // many run at once.
            var responses = await Task.WhenAll(chunks.Select(async chunk =>
            {
                using (var response = await SendAsync(HttpMethod.Post, groupPath + "$batch",
                    chunk.Body, ct, continueOnError: true).ConfigureAwait(false))
                {
                    return (chunk.Start, chunk.Count, await ReadResponseAsync(response).ConfigureAwait(false));
                }
            })).ConfigureAwait(false);
            foreach (var (chunkStart, chunkCount, page) in responses)
            {
                var parsed = page["responses"] as JArray
                    ?? throw new InvalidDataException("Expected a $batch response.");
                foreach (var item in parsed)
                {
                    var response = item as JObject;
                    // An id that falls outside the chunk it came from aborts the whole batch call.
                    if (response == null || !int.TryParse(response.Value<string>("id"),
                        System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out int local)
                        || local < chunkStart || local >= chunkStart + chunkCount)
                        throw new InvalidDataException("Unexpected $batch response id.");
                    int global = pending[local];
                    // A missing status becomes 0, which is not transient and so is stored as a
                    // final result.
                    int status = response.Value<int?>("status") ?? 0;
                    var body = response["body"] as JObject;
                    // Once attempt reaches MaxAttempts, transient statuses are stored as final
                    // results instead of being queued again.
                    if (IsTransient((HttpStatusCode)status) && attempt < MaxAttempts)
                    {
                        retry.Add(global);
                        var headers = response["headers"] as JObject;
                        if (headers?.Properties().FirstOrDefault(p =>
                            string.Equals(p.Name, "retry-after", StringComparison.OrdinalIgnoreCase))?.Value is JToken token &&
                            RetryConditionHeaderValue.TryParse(token.ToString(), out var header))
                            retryAfter = header;
                    }
                    else results[global] = new BatchResult((HttpStatusCode)status, body);
                }
                // Operations in the chunk that got no response entry are given status 0 with no
                // body instead of being retried.
                for (int i = 0; i < chunkCount; i++)
                    if (results[pending[chunkStart + i]] == null && !retry.Contains(pending[chunkStart + i]))
                        results[pending[chunkStart + i]] = new BatchResult(0, null);
            }
            // The next round's pending list holds indexes into operations. Its new positions
            // become the next round's ids.
            pending = retry;
            if (pending.Count > 0) await Task.Delay(
                RetryDelay(retryAfter, attempt, DateTimeOffset.UtcNow), ct).ConfigureAwait(false);
        }
        return results;
    }

    public static async Task<JObject> ReadResponseAsync(HttpResponseMessage response)
    {
        string content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        // The body is read before the status check, so error payloads can supply a code.
        if (!response.IsSuccessStatusCode)
        {
            string code = "http_failure";
            // The media type must match "application/json" exactly. Otherwise, or when parsing
            // fails, the code stays "http_failure".
            if (response.Content.Headers.ContentType?.MediaType == "application/json")
            {
                try { code = JObject.Parse(content)["error"]?.Value<string>("code") ?? code; }
                catch (JsonException) { /* preserve HTTP failure class */ }
            }
            throw new BusinessCentralApiException(response.StatusCode, code);
        }
        // An empty or whitespace body, as from a 204, yields an empty JObject rather than a parse
        // error.
        return string.IsNullOrWhiteSpace(content) ? new JObject() : JObject.Parse(content);
    }

    public void Dispose() => client.Dispose();
}

internal sealed class BatchOperation
{
    public BatchOperation(string method, string url, JObject body = null, bool ifMatchAny = false)
    {
        Method = method;
        Url = url;
        Body = body;
        IfMatchAny = ifMatchAny;
    }

    public string Method { get; }

    public string Url { get; }

    public JObject Body { get; }

    public bool IfMatchAny { get; }
}

internal sealed class BatchResult
{
    public BatchResult(HttpStatusCode status, JObject body)
    {
        Status = status;
        Body = body;
    }
    public HttpStatusCode Status { get; }
    public JObject Body { get; }
    public bool Succeeded => (int)Status >= 200 && (int)Status < 300;
    /// <summary>
    /// Falls back to "http_" plus the numeric status; for example, 404 gives "http_404", and a
    /// missing batch response gives "http_0".
    /// </summary>
    public string ErrorCode => Body?["error"]?.Value<string>("code") ??
        "http_" + ((int)Status).ToString(System.Globalization.CultureInfo.InvariantCulture);
}
