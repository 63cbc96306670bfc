using System;
using System.Threading;
using forever.Networking.NetworkPacket;
using forever.RuntimeSupport;
using forever.UnityLogger;
using UnityEngine;

/// <summary>
/// The player's bug and feedback report (feedback key, F10): a category, a subject and a text,
/// sent as FeedbackSubmit with the machine's summary and answered by FeedbackResult once the
/// server has stored it. It opens over other panels without closing them; they leave Escape to
/// it while it is open, and it runs after them, so they still see it open on the Escape that
/// closes it.
/// </summary>
[DefaultExecutionOrder(100)]
public class FeedbackPanel : MonoBehaviour
{
    private const string Window = "feedback";
    /// <summary>The server gives storage 60 s before it answers with storage_failed.</summary>
    private const float ReplySeconds = 75f;

    /// <summary>Written by Receive, which may run off the main thread, and taken by Update.</summary>
    private static FeedbackResult incoming;
    private static FeedbackResult result;
    private static int category;
    private static string subject = "", body = "", status = "";
    private static bool sending, focusSubject;
    private static float sentAt;
    private static (CursorLockMode Lock, bool Visible) previousCursor;
    private Vector2 scroll;

    public static bool IsOpen { get; private set; }
    /// <summary>The id the server's last answer names; empty when it could not read the report.</summary>
    public static Guid LastId => result?.Id ?? Guid.Empty;
    public static bool LastStored => result != null && result.Stored;

    public static void Open()
    {
        if (IsOpen) return;
        previousCursor = FreeCursor();
        IsOpen = true;
        focusSubject = true;
    }

    public static void Close()
    {
        if (!IsOpen) return;
        IsOpen = false;
        GUIUtility.keyboardControl = 0;
        Closed(Window, previousCursor);
    }

    /// <summary>Frees the cursor for a feedback window; returns the state to give back when it closes.</summary>
    internal static (CursorLockMode Lock, bool Visible) FreeCursor()
    {
        ClientInputFocus.RememberCursor();
        var previous = (Cursor.lockState, Cursor.visible);
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        return previous;
    }

    /// <summary>A feedback window has closed: it no longer counts, and the cursor goes back unless another window still holds it.</summary>
    internal static void Closed(string window, (CursorLockMode Lock, bool Visible) previous)
    {
        ClientWindowLayout.Release(window);
        ClientInputFocus.ConsumeGameplayFrame();
        ClientInputFocus.RestoreCursor(previous.Lock, previous.Visible);
    }

    public static void Receive(byte[] payload)
    {
        try { Interlocked.Exchange(ref incoming, FeedbackProtocol.DecodeResult(payload)); }
        catch (Exception error) when (error is Newtonsoft.Json.JsonException || error is ArgumentException)
        { UnityLogger.Warn("[Feedback] Invalid result: " + error.GetType().Name); }
    }

    /// <summary>Sends the text as subject (its first 100 characters) and description; an empty text is not sent.</summary>
    public static void SubmitAutomation(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        text = text.Trim();
        Submit(text.Length > 100 ? text.Substring(0, 100) : text, text);
    }

    /// <summary>True when the draft's fields hold exactly these texts, as typed into them.</summary>
    public static bool DraftMatches(string expectedSubject, string expectedBody) =>
        IsOpen && string.Equals(subject, expectedSubject, StringComparison.Ordinal) && string.Equals(body, expectedBody, StringComparison.Ordinal);

    private static void Submit(string reportSubject, string description)
    {
        if (sending || !GameClient.IsConnected) return;
        var submission = new FeedbackSubmission
        {
            Id = Guid.NewGuid(),
            Category = FeedbackProtocol.Categories[category],
            Subject = reportSubject.Trim(),
            Description = description.Trim(),
            SystemInfo = ClientPerfMonitor.SystemSummary,
            SubmittedClientVersion = ClientVersionInfo.ClientVersion
        };
        byte[] payload;
        try { payload = FeedbackProtocol.EncodeSubmission(submission); }
        catch (ArgumentException) { status = "feedback_invalid"; return; }
        GameClient.NetworkClient.Send(new NetworkPacket
        {
            PacketType = (int)PacketType.FeedbackSubmit,
            Flags = (int)PacketFlags.Reliable,
            PacketData = payload
        });
        sending = true;
        sentAt = Time.unscaledTime;
        status = "feedback_sending";
    }

    private void Update()
    {
        FeedbackResult answer = Interlocked.Exchange(ref incoming, null);
        if (answer != null)
        {
            result = answer;
            sending = false;
            status = answer.Stored ? "feedback_stored" : "feedback_error_" + answer.Error;
            // Only a stored report empties the draft; after an error it can be sent again.
            if (answer.Stored) subject = body = "";
        }
        if (sending && Time.unscaledTime - sentAt > ReplySeconds) { sending = false; status = "feedback_error_timeout"; }

        KeyCode key = KeyBindings.Get("feedback");
        if (ClientFunctionKeys.GetKeyDown(key) && ClientInputFocus.CanUseShortcut(key))
        {
            if (IsOpen) Close();
            else if (GameClient.IsConnected && UnitySceneManager.GameState == ForeverGameState.Play) Open();
            return;
        }
        if (!IsOpen) return;
        if (!GameClient.IsConnected || UnitySceneManager.GameState != ForeverGameState.Play) { Close(); return; }
        // The history above this panel takes Escape first; its closing marks the frame as switched.
        if (!FeedbackHistoryPanel.IsOpen && !ClientInputFocus.SwitchedThisFrame && Input.GetKeyDown(KeyCode.Escape)) Close();
    }

    private void OnDestroy() => Close();

    private void OnGUI()
    {
        if (!IsOpen) return;
        float width = Mathf.Min(560f, Screen.width - 24f), height = Mathf.Min(520f, Screen.height - 24f);
        Rect rect = ClientWindowLayout.Apply(Window, new Rect((Screen.width - width) / 2f, (Screen.height - height) / 2f, width, height), new Vector2(380f, 320f));
        UiTheme.DrawPanel(rect);
        GUI.Label(new Rect(rect.x + 8f, rect.y + 2f, rect.width - 16f, 22f), Localization.Ui("feedback_title"));
        GUILayout.BeginArea(new Rect(rect.x + 8f, rect.y + 24f, rect.width - 16f, rect.height - 42f));
        string[] categories = Array.ConvertAll(FeedbackProtocol.Categories, c => Localization.Ui("feedback_category_" + c));
        category = GUILayout.Toolbar(category, categories);
        GUILayout.Label(Localization.Ui("feedback_subject"));
        GUI.SetNextControlName("feedback_subject");
        subject = GUILayout.TextField(subject, 100);
        GUILayout.Label(Localization.Ui("feedback_description"));
        scroll = GUILayout.BeginScrollView(scroll);
        GUI.SetNextControlName("feedback_body");
        body = GUILayout.TextArea(body, GUILayout.ExpandHeight(true));
        if (body.Length > 4000) body = body.Substring(0, 4000);
        GUILayout.EndScrollView();
        GUILayout.BeginHorizontal();
        bool enabled = GUI.enabled;
        GUI.enabled = enabled && !sending && subject.Trim().Length >= 3 && body.Trim().Length > 0;
        if (GUILayout.Button(Localization.Ui("feedback_send"))) Submit(subject, body);
        GUI.enabled = enabled;
        if (GUILayout.Button(Localization.Ui("feedback_history"))) FeedbackHistoryPanel.Open();
        if (GUILayout.Button(Localization.Ui("close"))) Close();
        GUILayout.EndHorizontal();
        if (status.Length > 0) GUILayout.Label(Localization.Ui(status), new GUIStyle(GUI.skin.label) { wordWrap = true });
        GUILayout.EndArea();
        ClientWindowLayout.DrawGrip(rect);
        // The subject takes the keyboard on opening, so typing goes straight into the report.
        if (focusSubject && IsOpen) { focusSubject = false; GUI.FocusControl("feedback_subject"); }
    }
}
