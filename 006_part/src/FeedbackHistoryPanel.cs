/*
 * Keeps one page of the player's own reports in static state shared by every instance: Open clears
 * it and requests the first page, Request sends a page request under a fresh id, Receive decodes
 * the answer into a single slot, and Update takes it on the main thread, keeps it only if it
 * answers the current request, and applies the timeout. Show turns a page into prebuilt rich-text
 * lines that OnGUI draws with the paging buttons, so the strings are not rebuilt on every GUI
 * event.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using forever.Networking.NetworkPacket;
using forever.RuntimeSupport;
using forever.UnityLogger;
using UnityEngine;

/// <summary>
/// The player's own feedback reports, newest first, one page of FeedbackProtocol.PageSize at a
/// time (FeedbackHistoryRequest, answered by FeedbackHistoryResponse). Opened from the feedback
/// panel and drawn over it; like that panel it runs after the others for Escape.
/// </summary>
[DefaultExecutionOrder(100)]
public class FeedbackHistoryPanel : MonoBehaviour
{
    private const string Window = "feedbackHistory";
    /// <summary>The server gives storage 30 s before it answers with storage_failed.</summary>
    private const float ReplySeconds = 40f;

    /// <summary>Written by Receive, which may run off the main thread, and taken by Update.</summary>
    private static FeedbackHistoryResponse incoming;
    /// <summary>
    /// Holds only the page last shown, so ContainsReport can find a report only while its page is
    /// on screen.
    /// </summary>
    private static List<FeedbackHistoryItem> items = new List<FeedbackHistoryItem>();
    private static string[] lines = Array.Empty<string>();
    /// <summary>
    /// A reply is accepted only when its RequestId equals this id, so one that arrives after a
    /// timeout or a newer request is dropped.
    /// </summary>
    private static Guid requestId;
    /// <summary>
    /// Offset of the shown page, a multiple of PageSize when it comes from the buttons; for example
    /// an offset of twice PageSize shows as page 3.
    /// </summary>
    private static int offset;
    private static bool hasMore;
    private static float sentAt;
    /// <summary>
    /// Saved on the first Open only, so reopening while open keeps the cursor state from before the
    /// first window.
    /// </summary>
    private static (CursorLockMode Lock, bool Visible) previousCursor;
    private Vector2 scroll;

    public static bool IsOpen { get; private set; }
    /// <summary>A page has come without error since the panel was opened.</summary>
    public static bool Loaded { get; private set; }
    public static bool Pending { get; private set; }
    /// <summary>The last answer's error, "timeout" when none came in time, "" when all is well.</summary>
    public static string ErrorCode { get; private set; } = "";
    public static int EntryCount => items.Count;

    public static void Open()
    {
        if (!IsOpen)
        {
            // Unlocks and shows the cursor and returns the previous state, which Close hands back
            // to FeedbackPanel.Closed.
            previousCursor = FeedbackPanel.FreeCursor();
            IsOpen = true;
        }
        // Each opening shows the newest page afresh, nothing from before.
        Loaded = false;
        items = new List<FeedbackHistoryItem>();
        lines = Array.Empty<string>();
        // If a request is still pending this sends nothing, and the earlier request's page fills
        // the cleared list when it arrives.
        Request(0);
    }

    public static void Close()
    {
        // Pending is left as is, so a reply that comes after closing is still taken by Update.
        if (!IsOpen) return;
        IsOpen = false;
        FeedbackPanel.Closed(Window, previousCursor);
    }

    public static bool ContainsReport(Guid id) => items.Exists(item => item.Id == id);

    public static void Receive(byte[] payload)
    {
        // Swapping in the decoded page means a second page arriving before Update runs replaces
        // the first; only JSON and argument errors are logged, any other exception leaves this
        // method.
        try { Interlocked.Exchange(ref incoming, FeedbackProtocol.DecodeHistoryResponse(payload)); }
        catch (Exception error) when (error is Newtonsoft.Json.JsonException || error is ArgumentException)
        { UnityLogger.Warn("[Feedback] Invalid history page: " + error.GetType().Name); }
    }

    private static void Request(int pageOffset)
    {
        // Disconnected or already waiting: the request is skipped without setting an error.
        if (Pending || !GameClient.IsConnected) return;
        requestId = Guid.NewGuid();
        GameClient.NetworkClient.Send(new NetworkPacket
        {
            PacketType = (int)PacketType.FeedbackHistoryRequest,
            Flags = (int)PacketFlags.Reliable,
            PacketData = FeedbackProtocol.EncodeHistoryRequest(new FeedbackHistoryRequest { RequestId = requestId, Offset = pageOffset })
        });
        Pending = true;
        sentAt = Time.unscaledTime;
    }

    private void Update()
    {
        // Takes the page and empties the slot in one step, so a reply is handled at most once.
        FeedbackHistoryResponse answer = Interlocked.Exchange(ref incoming, null);
        // An answer to an earlier request, one that timed out, is dropped.
        if (answer != null && Pending && answer.RequestId == requestId)
        {
            Pending = false;
            ErrorCode = answer.Error ?? "";
            // After an error the page shown before stays.
            if (ErrorCode.Length == 0) Show(answer);
        }
        // After 40 s without a matching reply the request is given up; the answer, should it still
        // come, fails the Pending check above.
        if (Pending && Time.unscaledTime - sentAt > ReplySeconds) { Pending = false; ErrorCode = "timeout"; }
        // Replies and timeouts are still handled while the panel is closed; only input and the
        // close checks need it open.
        if (!IsOpen) return;
        if (!GameClient.IsConnected || UnitySceneManager.GameState != ForeverGameState.Play) { Close(); return; }
        if (Input.GetKeyDown(KeyCode.Escape)) Close();
    }

    private static void Show(FeedbackHistoryResponse page)
    {
        items = page.Items;
        offset = page.Offset;
        hasMore = page.HasMore;
        Loaded = true;
        lines = items.ConvertAll(item =>
        {
            // The subject and the version fields are escaped because the labels render rich text;
            // category and status go through localization keys instead.
            var text = new StringBuilder("<b>").Append(UiTheme.Escape(item.Subject)).Append("</b>\n")
                .Append(item.ReportedAt.ToLocalTime().ToString("g", CultureInfo.CurrentCulture))
                .Append(" · ").Append(Localization.Ui("feedback_category_" + item.Category))
                .Append(" · ").Append(Localization.Ui("feedback_status_" + item.Status));
            Detail(text, "feedback_history_implementation", item.ImplementationStatus);
            Detail(text, "feedback_history_planned", item.PlannedVersion);
            Detail(text, "feedback_history_released", item.ReleasedVersion);
            Detail(text, "feedback_history_client", item.SubmittedClientVersion);
            return text.ToString();
        }).ToArray();
    }

    /// <summary>A further line of a report, left out when the server has no value for it.</summary>
    private static void Detail(StringBuilder text, string key, string value)
    {
        if (!string.IsNullOrEmpty(value)) text.Append('\n').Append(Localization.Ui(key)).Append(": ").Append(UiTheme.Escape(value));
    }

    private void OnDestroy() => Close();

    private void OnGUI()
    {
        if (!IsOpen) return;
        // Keeps a 12-pixel margin on each side on small screens.
        float width = Mathf.Min(640f, Screen.width - 24f), height = Mathf.Min(560f, Screen.height - 24f);
        // Placed 30 pixels right and down from the centre so it stands offset over the feedback
        // panel; 420 by 300 is the smallest size.
        Rect rect = ClientWindowLayout.Apply(Window, new Rect((Screen.width - width) / 2f + 30f, (Screen.height - height) / 2f + 30f, width, height), new Vector2(420f, 300f));
        UiTheme.DrawPanel(rect);
        GUI.Label(new Rect(rect.x + 8f, rect.y + 2f, rect.width - 16f, 22f), Localization.Ui("feedback_history_title"));
        GUILayout.BeginArea(new Rect(rect.x + 8f, rect.y + 24f, rect.width - 16f, rect.height - 42f));
        var style = new GUIStyle(GUI.skin.label) { wordWrap = true, richText = true };
        scroll = GUILayout.BeginScrollView(scroll);
        // The loading text shows only before the first page; a reload keeps the old lines visible.
        if (!Loaded && Pending) GUILayout.Label(Localization.Ui("loading"), style);
        else if (Loaded && lines.Length == 0) GUILayout.Label(Localization.Ui("feedback_history_empty"), style);
        foreach (string line in lines) { GUILayout.Label(line, style); GUILayout.Space(6f); }
        GUILayout.EndScrollView();
        if (ErrorCode.Length > 0) GUILayout.Label(Localization.Ui("feedback_error_" + ErrorCode), style);
        GUILayout.BeginHorizontal();
        bool enabled = GUI.enabled;
        // Previous is disabled on the first page and while a request is pending.
        GUI.enabled = enabled && !Pending && offset > 0;
        if (GUILayout.Button(Localization.Ui("feedback_history_previous"))) Request(offset - FeedbackProtocol.PageSize);
        // Next needs the server's HasMore and keeps the next offset within
        // FeedbackProtocol.MaxOffset.
        GUI.enabled = enabled && !Pending && hasMore && offset + FeedbackProtocol.PageSize <= FeedbackProtocol.MaxOffset;
        if (GUILayout.Button(Localization.Ui("feedback_history_next"))) Request(offset + FeedbackProtocol.PageSize);
        GUI.enabled = enabled && !Pending;
        // Reload asks again for the shown offset, which also retries after an error.
        if (GUILayout.Button(Localization.Ui("designer_reload"))) Request(offset);
        // Restores the enabled state the caller had, so later controls are not left disabled.
        GUI.enabled = enabled;
        GUILayout.Label(string.Format(CultureInfo.CurrentCulture, Localization.Ui("feedback_history_page"), offset / FeedbackProtocol.PageSize + 1));
        if (GUILayout.Button(Localization.Ui("close"))) Close();
        GUILayout.EndHorizontal();
        GUILayout.EndArea();
        ClientWindowLayout.DrawGrip(rect);
    }
}
