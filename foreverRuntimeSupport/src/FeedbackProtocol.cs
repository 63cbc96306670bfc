/*
 * Carries a player's feedback reports and their history pages between client and server as UTF-8
 * JSON, with one shared class per message. The client runs EncodeSubmission and
 * EncodeHistoryRequest, and the server runs Decode and DecodeHistoryRequest. Both sides apply the
 * same Validate and ValidateHistoryRequest rules, so a request that passes on the client also
 * passes on the server. Replies go through EncodeResult and EncodeHistoryResponse and come back
 * through DecodeResult and DecodeHistoryResponse, which check only the JSON against the class.
 * Read and Write share one strict encoding and one set of serializer settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace forever.RuntimeSupport;

/// <summary>A player's bug or feedback report as the client submits it.</summary>
public sealed class FeedbackSubmission
{
    public Guid Id { get; set; }
    public string Category { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Description { get; set; } = "";
    public string SystemInfo { get; set; } = "";
    /// <summary>
    /// May be empty; otherwise it is at most 4,000,000 characters and must parse as Base64.
    /// </summary>
    public string ScreenshotBase64 { get; set; } = "";
    public string SubmittedClientVersion { get; set; } = "";
}

/// <summary>The answer to a submission; Error is empty when it was stored.</summary>
public sealed class FeedbackResult
{
    public Guid Id { get; set; }
    public bool Stored { get; set; }
    public string Error { get; set; } = "";
}

/// <summary>A page request of the player's own reports; Offset counts reports, in pages of 20.</summary>
public sealed class FeedbackHistoryRequest
{
    public Guid RequestId { get; set; }
    /// <summary>
    /// Valid offsets are 0, 20, 40 and so on up to 980.
    /// </summary>
    public int Offset { get; set; }
}

public sealed class FeedbackHistoryItem
{
    public Guid Id { get; set; }
    public string Subject { get; set; } = "";
    public string Category { get; set; } = "";
    public DateTime ReportedAt { get; set; }
    public string Status { get; set; } = "";
    public string ImplementationStatus { get; set; } = "";
    public string PlannedVersion { get; set; } = "";
    public string ReleasedVersion { get; set; } = "";
    public string SubmittedClientVersion { get; set; } = "";
}

public sealed class FeedbackHistoryResponse
{
    public Guid RequestId { get; set; }
    public int Offset { get; set; }
    public bool HasMore { get; set; }
    public string? Error { get; set; }
    public List<FeedbackHistoryItem> Items { get; set; } = new List<FeedbackHistoryItem>();
}

/// <summary>
/// Feedback payloads are UTF-8 JSON objects with exactly the properties of their class. A
/// malformed one throws JsonException, DecoderFallbackException or ArgumentException.
/// </summary>
public static class FeedbackProtocol
{
    public const int PageSize = 20;
    /// <summary>
    /// This is the start of the last page a request may ask for. With PageSize 20, offsets 0 to 980
    /// give 50 pages, or at most 1000 reports.
    /// </summary>
    public const int MaxOffset = 980;
    public static readonly string[] Categories = { "bug", "feedback", "idea" };
    /// <summary>Triage states of a report.</summary>
    public static readonly string[] Statuses = { "New", "Triaged", "Closed", "Rejected" };

    /// <summary>
    /// Writes no byte order mark and throws DecoderFallbackException on invalid UTF-8 instead of
    /// substituting characters.
    /// </summary>
    static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
    /// <summary>
    /// A JSON property the class lacks is an error, while a missing property keeps its default.
    /// Date strings are not parsed early; they are read as UTF when bound to a DateTime.
    /// </summary>
    static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
    {
        MissingMemberHandling = MissingMemberHandling.Error, DateParseHandling = DateParseHandling.None,
        DateTimeZoneHandling = DateTimeZoneHandling.Utc
    };

    public static FeedbackSubmission Decode(byte[] payload)
    {
        var submission = Read<FeedbackSubmission>(payload);
        Validate(submission);
        return submission;
    }

    public static void Validate(FeedbackSubmission submission)
    {
        // A null text fails every length check. The Base64 buffer is as long as the string, which
        // always holds the decoded bytes, so a false result can only mean malformed text.
        if (submission.Id == Guid.Empty || Array.IndexOf(Categories, submission.Category) < 0
            || Bad(submission.Subject, 3, 100) || Bad(submission.Description, 1, 4000) || Bad(submission.SystemInfo, 0, 4000)
            || Bad(submission.SubmittedClientVersion, 1, 50) || Bad(submission.ScreenshotBase64, 0, 4_000_000)
            || submission.ScreenshotBase64.Length > 0 && !Convert.TryFromBase64String(submission.ScreenshotBase64, new byte[submission.ScreenshotBase64.Length], out _))
            throw new ArgumentException("Invalid feedback submission.", nameof(submission));
    }

    /// <summary>Identifies a report's content: SHA-256 (lower-case hex) of its fields in order.</summary>
    public static string Hash(FeedbackSubmission submission) =>
        SettingsSync.Hash(JsonConvert.SerializeObject(submission, Formatting.None));

    public static FeedbackHistoryRequest DecodeHistoryRequest(byte[] payload)
    {
        var request = Read<FeedbackHistoryRequest>(payload);
        ValidateHistoryRequest(request);
        return request;
    }

    public static void ValidateHistoryRequest(FeedbackHistoryRequest request)
    {
        // Example: an offset of 40 passes, 30 fails the multiple-of-20 check, and 1000 fails
        // MaxOffset.
        if (request.RequestId == Guid.Empty || request.Offset < 0 || request.Offset > MaxOffset || request.Offset % PageSize != 0)
            throw new ArgumentException("Invalid feedback history request.", nameof(request));
    }

    public static byte[] EncodeResult(FeedbackResult result) => Write(result);

    /// <summary>Also the check of a page read from storage: at most one page of items.</summary>
    public static byte[] EncodeHistoryResponse(FeedbackHistoryResponse response)
    {
        // A page of 21 items is refused before anything is serialized.
        if (response.Items.Count > PageSize || response.Items.Any(item => item == null || item.Id == Guid.Empty))
            throw new ArgumentException("Invalid feedback history page.", nameof(response));
        return Write(response);
    }

    /// <summary>The client's side: what it sends is checked as the server will check it.</summary>
    public static byte[] EncodeSubmission(FeedbackSubmission submission)
    {
        Validate(submission);
        return Write(submission);
    }

    public static byte[] EncodeHistoryRequest(FeedbackHistoryRequest request)
    {
        ValidateHistoryRequest(request);
        return Write(request);
    }

    /// <summary>
    /// Only the JSON shape is checked here. The Id, Stored and Error values are taken as they come.
    /// </summary>
    public static FeedbackResult DecodeResult(byte[] payload) => Read<FeedbackResult>(payload);

    public static FeedbackHistoryResponse DecodeHistoryResponse(byte[] payload) => Read<FeedbackHistoryResponse>(payload);

    static bool Bad(string? text, int min, int max) => text == null || text.Length < min || text.Length > max;

    /// <summary>
    /// A payload that deserializes to null, such as the JSON literal null, is turned into an
    /// ArgumentException.
    /// </summary>
    static T Read<T>(byte[] payload) where T : class =>
        JsonConvert.DeserializeObject<T>(StrictUtf8.GetString(payload), Settings) ?? throw new ArgumentException("Empty feedback payload.");

    /// <summary>
    /// Uses the same strict encoding and settings as Read, so what is written here can be read back
    /// by Read.
    /// </summary>
    static byte[] Write(object value) => StrictUtf8.GetBytes(JsonConvert.SerializeObject(value, Formatting.None, Settings));
}
