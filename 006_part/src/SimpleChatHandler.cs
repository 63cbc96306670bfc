/*
 * Draws an immediate-mode chat overlay and keeps the message log behind it. The log is static,
 * capped at ten lines, locked on every access and versioned by a revision counter, so any code can
 * add lines while OnGUI reads them. Update opens the input on Enter during play when no listed
 * panel is open, saving and freeing the cursor; OnGUI then draws the docked panel, the scrolling
 * history and a text field. Enter in the field raises OnBroadcastMessage with the player's name
 * prefixed and Escape discards the text; both go through CloseInput, which restores the cursor.
 * Classify picks a severity for raw server text by substring matching.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

public class SimpleChatHandler : MonoBehaviour {
  [SerializeField] public InputField input = null;
  [SerializeField] public Button sendButton = null;
  [SerializeField] public Text chatMessagesText = null;

  const int MaxMessages = 10;
  const float InputHeight = 22f;
  const float Margin = 10f;

  /// <summary>
  /// Created with capacity ten and trimmed before each add, so it never grows past MaxMessages.
  /// </summary>
  static readonly List<ChatLine> messages = new List<ChatLine>(MaxMessages);
  /// <summary>
  /// Increases on every add or clear, which lets DrawHistory detect a change without comparing
  /// text.
  /// </summary>
  static long messageRevision = 0;

  static GUIStyle lineStyle;
  static GUIStyle inputStyle;

  /// <summary>
  /// The last instance to run Awake wins; ResetSession and OnDestroy use it.
  /// </summary>
  static SimpleChatHandler instance;
  static bool showChatInput = false;
  /// <summary>
  /// Saved when the input opens and handed back to ClientInputFocus.RestoreCursor by CloseInput.
  /// </summary>
  static CursorLockMode previousLock;
  static bool previousVisible;
  Vector2 historyScroll = Vector2.zero;
  string lastHistoryText = null;
  long cachedHistoryRevision = -1;
  float cachedContentWidth = -1f;
  string cachedHistoryText;
  string cachedHistoryLanguage;
  GUIContent cachedHistoryContent;
  float cachedContentHeight;
  const string InputControl = "ChatInput";
  bool focusInput = false;
  string message = "";
  /// <summary>
  /// Records the frame Enter opened the input, so the same key press is not read by DrawChat as a
  /// send.
  /// </summary>
  int openedFrame = -1;

  public delegate void OnSendBroadcastMessage(string message);
  public static event OnSendBroadcastMessage OnBroadcastMessage;

  public delegate void OnReceiveBroadcastMessage(string message);

  void Awake() {
    instance = this;
    // Disabling GUI layout skips the layout pass; every control here is placed with explicit
    // rectangles.
    useGUILayout = false;
  }

  void Start() {
    HideLegacyWidget(input != null ? input.gameObject : null);
    HideLegacyWidget(sendButton != null ? sendButton.gameObject : null);
    HideLegacyWidget(chatMessagesText != null ? chatMessagesText.gameObject : null);
  }

  void HideLegacyWidget(GameObject widget) {
    // The handler's own object is skipped, since deactivating it would stop this component too.
    if (widget != null && widget != gameObject) widget.SetActive(false);
  }

  void Update() {
    // Enter opens the input only during play and while no other panel or dialog holds the keyboard.
    if (showChatInput || UnitySceneManager.GameState != ForeverGameState.Play ||
        BuildingRequestClient.IsResultDialogOpen || AnimationPreviewPanel.IsOpen || ConsoleController.IsOpen || FeedbackPanel.IsOpen ||
        FeedbackHistoryPanel.IsOpen) return;
    if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) {
      ClientInputFocus.PrepareModalSwitch(true);
      previousLock = Cursor.lockState;
      previousVisible = Cursor.visible;
      Cursor.lockState = CursorLockMode.None;
      Cursor.visible = true;
      showChatInput = true;
      focusInput = true;
      openedFrame = Time.frameCount;
    }
  }

  public static void AddMessage(string message) {
    AddMessage(message, Classify(message));
  }

  public static void AddWarning(string message) {
    AddMessage(message, UiSeverity.Warning);
  }

  public static void AddError(string message) {
    AddMessage(message, UiSeverity.Error);
  }

  public static void AddMessage(string message, UiSeverity severity) {
    if (string.IsNullOrEmpty(message)) return;
    lock (messages) {
      // At ten lines the oldest is removed first; the eleventh message drops the first one.
      if (messages.Count == MaxMessages) messages.RemoveAt(0);
      // The timestamp is local clock time taken when the line is added, not when it is drawn.
      messages.Add(new ChatLine { Time = DateTime.Now.ToString("HH:mm:ss"), Text = message, Severity = severity });
      messageRevision++;
    }
  }

  // Server feedback distinguishes genuine denials/failures ("Kein Pfad gefunden",
  // "Ungültige Koordinaten"), warnings ("zu weit entfernt") and neutral information
  // ("Navigation zu [1.0, 2.0] gestartet"). Classify the raw string at the single
  // output sink rather than at every emitting handler.
  public static UiSeverity Classify(string message) {
    if (string.IsNullOrEmpty(message)) return UiSeverity.Info;
    // Errors are tested before warnings, so text containing both "Fehler" and " muss " is an
    // Error; all matches ignore case.
    if (Contains(message, "Abgelehnt") || Contains(message, "Fehler") ||
        Contains(message, "Keine Berechtigung") || Contains(message, "nicht gefunden") ||
        Contains(message, "Unbekannt") || Contains(message, "failed")) return UiSeverity.Error;
    if (Contains(message, "zu weit entfernt") || Contains(message, "Bitte kurz warten") ||
        Contains(message, "Verwendung:") || Contains(message, "läuft bereits") ||
        Contains(message, " muss ") || Contains(message, " müssen ") ||
        Contains(message, "nicht geladen") || StartsWithDenial(message)) return UiSeverity.Warning;
    return UiSeverity.Info;
  }

  // "Kein/Keine/Nichts/Nicht ..." at the start of a message is an unadorned denial
  // ("Kein Schild darunter.", "Keine Aktion verfügbar."), after any [CMD] prefix.
  static bool StartsWithDenial(string message) {
    var start = 0;
    // Skips each leading tag closed by "] "; for "[CMD] Kein Ziel" start becomes 6. A '[' with no
    // following "] " ends the loop.
    while (start < message.Length && message[start] == '[') {
      var close = message.IndexOf("] ", start, StringComparison.Ordinal);
      if (close < 0) break;
      start = close + 2;
    }
    foreach (var prefix in new[] { "Kein ", "Keine ", "Nichts ", "Nicht " }) {
      // Unlike Contains, this comparison is case-sensitive, so "kein " at the start does not
      // count.
      if (string.CompareOrdinal(message, start, prefix, 0, prefix.Length) == 0) return true;
    }
    return false;
  }

  static bool Contains(string text, string value) {
    return text.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
  }
  struct ChatLine {
    public string Time;
    public string Text;
    public UiSeverity Severity;
  }

  public static bool IsTyping {
    get { return showChatInput; }
  }

  public static int MessageCount {
    get { lock (messages) return messages.Count; }
  }

  public static void ResetSession() {
    lock (messages) {
      messages.Clear();
      messageRevision++;
    }
    // CloseInput does nothing when the input is already closed.
    CloseInput();
    if (instance != null) {
      instance.message = "";
      instance.historyScroll = Vector2.zero;
      instance.lastHistoryText = null;
    }
  }

  public static void CloseInput() {
    if (!showChatInput) return;
    showChatInput = false;
    // Clearing keyboard control takes focus away from the text field.
    GUIUtility.keyboardControl = 0;
    ClientWindowLayout.Release("chat");
    ClientInputFocus.RestoreCursor(previousLock, previousVisible);
    ClientInputFocus.ConsumeGameplayFrame();
  }

  void OnDestroy() {
    CloseInput();
    if (instance == this) instance = null;
  }

  void OnGUI() {
    long gui = FrameTrace.Begin();
    try { DrawChat(); } finally { FrameTrace.End(FrameTimer.Chat, gui); }
  }

  void DrawChat() {
    if (UnitySceneManager.GameState != ForeverGameState.Play) return;
    // Nothing is drawn while the log is empty and the input closed.
    if (MessageCount == 0 && !showChatInput) return;
    EnsureStyles();
    // Docked at partial height above the bar so the map stays usable. The
    // bounded message history scrolls, and expands on the drag grip.
    float width = Mathf.Min(620f, Screen.width - 2 * Margin);
    // The default rectangle is 260 tall at the bottom left; ClientWindowLayout.Apply returns the
    // rectangle used under the "chat" key that CloseInput releases.
    var rectangle = ClientWindowLayout.Apply("chat",
      new Rect(Margin, Screen.height - 260f - Margin, width, 260f), new Vector2(260f, 130f));
    // The input row sits 4 units above the panel's bottom edge and the history stops 4 units above
    // the row.
    float inputY = rectangle.yMax - InputHeight - 4f;
    DrawHistory(rectangle, inputY - 4f);
    if (!showChatInput) return;

    var current = Event.current;
    // Update opens the input on the same frame's Enter press, so a KeyDown on the opening frame is
    // ignored.
    bool send = current.type == EventType.KeyDown
      && (current.keyCode == KeyCode.Return || current.keyCode == KeyCode.KeypadEnter)
      && Time.frameCount != openedFrame;
    bool cancel = current.type == EventType.KeyDown && current.keyCode == KeyCode.Escape;
    if (send || cancel) {
      // Consuming the event keeps other GUI code from acting on the same key.
      current.Use();
      // The text is taken and cleared before closing, so the field opens empty next time; Escape
      // drops it and whitespace-only text is never sent.
      string text = message;
      message = "";
      CloseInput();
      if (send && !string.IsNullOrWhiteSpace(text)) OnBroadcastMessage?.Invoke(GameClient.LocalPlayer.Name + ": " + text);
      return;
    }

    var inputRect = new Rect(rectangle.x + 6, inputY, rectangle.width - 30, InputHeight);
    UiTheme.DrawPanel(inputRect, new Color(0f, 0f, 0f, 0.85f), true);
    GUI.SetNextControlName(InputControl);
    // Input is limited to 160 characters.
    message = GUI.TextField(inputRect, message, 160, inputStyle);
    // Focus is requested once, after the control has been named and drawn.
    if (focusInput) { GUI.FocusControl(InputControl); focusInput = false; }
  }

  void DrawHistory(Rect rect, float bottom) {
    if (MessageCount == 0 && !showChatInput) return;
    UiTheme.DrawPanel(rect, UiTheme.PanelBackground, showChatInput);
    GUI.Label(new Rect(rect.x + 6, rect.y + 2, rect.width - 12, InputHeight), Localization.Ui("chat"));
    // The log only gains a line on an event, so its rich-text string is
    // rebuilt only when the revision or the language changes.
    ChatLine[] lines = null;
    long revision;
    lock (messages) {
      revision = messageRevision;
      string language = Localization.Language;
      // Only the copy is made under the lock; the string is built outside it.
      if (cachedHistoryRevision != revision || cachedHistoryLanguage != language) {
        lines = messages.ToArray();
        cachedHistoryLanguage = language;
      }
    }
    bool rebuilt = lines != null;
    bool grew = false;
    if (rebuilt) {
      string timeHex = UiTheme.Hex(UiTheme.DimGreen);
      var builder = new System.Text.StringBuilder();
      for (int i = 0; i < lines.Length; i++) {
        if (i > 0) builder.Append('\n');
        builder.Append("<color=" + timeHex + ">" + lines[i].Time + "</color> " + UiTheme.Colorize(Localization.ServerMessage(lines[i].Text), lines[i].Severity));
      }
      cachedHistoryText = builder.ToString();
      // Compares with the text last shown, so a language change that alters the text also counts
      // as growth.
      grew = !string.Equals(cachedHistoryText, lastHistoryText, StringComparison.Ordinal);
      cachedHistoryRevision = revision;
      // Forces the height to be measured again for the new text.
      cachedContentWidth = -1f;
    }
    var view = new Rect(rect.x + 6, rect.y + InputHeight, rect.width - 12, Mathf.Max(1, bottom - rect.y - InputHeight));
    float contentWidth = Mathf.Max(1, view.width - 20);
    // GUIContent.text assignment compares string references, so the per-frame
    // refresh below copies nothing; the line style's height needs the same
    // per-width cache CalcHeight itself uses.
    if (cachedHistoryContent == null) cachedHistoryContent = new GUIContent();
    if (rebuilt || cachedHistoryContent.text != cachedHistoryText) {
      cachedHistoryContent.text = cachedHistoryText;
      lastHistoryText = cachedHistoryText;
    }
    // Height is measured only when the width changes or the text was rebuilt.
    if (cachedContentWidth != contentWidth) {
      cachedContentHeight = lineStyle.CalcHeight(cachedHistoryContent, contentWidth);
      cachedContentWidth = contentWidth;
    }
    // A fresh line older messages auto-scroll to keep it visible; manually
    // scrolled-back history holds still otherwise (clamped only at the bottom).
    if (grew) historyScroll.y = Mathf.Max(0, cachedContentHeight - view.height);
    historyScroll = GUI.BeginScrollView(view, historyScroll, new Rect(0, 0, contentWidth, cachedContentHeight));
    {
      GUI.Label(new Rect(0, 0, contentWidth, cachedContentHeight), cachedHistoryContent, lineStyle);
    }
    GUI.EndScrollView();
    ClientWindowLayout.DrawGrip(rect);
  }

  static void EnsureStyles() {
    if (lineStyle != null) return;
    // Built once and lazily, because GUI.skin can only be read inside OnGUI.
    lineStyle = new GUIStyle(GUI.skin.label) { richText = true, wordWrap = true, clipping = TextClipping.Clip, fontSize = 13 };
    lineStyle.normal.textColor = UiTheme.Info;
    inputStyle = new GUIStyle(GUI.skin.textField) { fontSize = 13 };
    // Null backgrounds let the panel drawn by UiTheme.DrawPanel show through the field.
    inputStyle.normal.background = inputStyle.focused.background = inputStyle.hover.background = null;
    inputStyle.normal.textColor = inputStyle.focused.textColor = inputStyle.hover.textColor = UiTheme.NeonGreen;
    inputStyle.padding = new RectOffset(6, 6, 3, 3);
  }
}
