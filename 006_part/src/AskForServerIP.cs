/*
 * Builds the server selection screen and connects the client to the server the user picks. Start
 * fills the input placeholders from the active profile and wires the Connect button to the manual
 * fields. It then clones that button into a Quit button and one quick-connect button per
 * configured profile, and adds a status panel along the bottom. Both the manual path and the
 * profile buttons end in ConnectProfile, which saves the choice, clears the attempt history and
 * tries to connect. On failure it shows the error with recent attempts; on success it locks the UI
 * and raises OnConnectCompleted.
 */
using forever.RuntimeSupport;
using forever.UnityLogger;
using UnityEngine;
using UnityEngine.UI;

public class AskForServerIP : MonoBehaviour
{
    [SerializeField]
    public InputField serverIPInput;
    [SerializeField]
    public InputField serverPortInput;
    [SerializeField]
    public Button buttonConnect;
    [SerializeField]
    public UnityEngine.EventSystems.EventSystem eventSystem;
    
    /// <summary>
    /// Created at the end of Start; until then it is null and SetStatus does nothing.
    /// </summary>
    Text status;

    /// <summary>
    /// True once Start has finished building the screen, false after a successful connect. Update
    /// only touches the event system while this is true.
    /// </summary>
    bool doUpdate;
    
    /// <summary>
    /// Raised once after each successful ConnectProfile. It is static, so listeners need no
    /// reference to this component.
    /// </summary>
    public static event System.Action OnConnectCompleted;
    
    void Start()
    {
        // Pre-fill the manual fields' placeholders from the active profile.
        ServerProfile active = ServerProfiles.Active;
        SetPlaceholder(serverIPInput, active.Host);
        SetPlaceholder(serverPortInput, active.Port.ToString());


        buttonConnect.onClick.AddListener(ConnectManual);
        // The cursor is unlocked and shown so the mouse can reach the fields and buttons.
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        
        //Instantiate button after main server button
        Button btnQuit = Instantiate(buttonConnect, buttonConnect.transform.parent);
        btnQuit.name = "btnQuit";
        btnQuit.onClick.RemoveAllListeners();
        btnQuit.onClick.AddListener(Application.Quit);
        Text txtBtn = btnQuit.GetComponentInChildren<Text>();
        if (txtBtn != null) txtBtn.text = Localization.Ui("quit");
        btnQuit.transform.GetComponent<RectTransform>().anchoredPosition = buttonConnect.transform.GetComponent<RectTransform>().anchoredPosition + new Vector2(0f, -90f);


        // One quick-connect button per configured server profile.
        for (int i = 0; i < ServerProfiles.All.Length; i++)
        {
            ServerProfile profile = ServerProfiles.All[i];
            Button button = Instantiate(buttonConnect, buttonConnect.transform.parent);
            button.name = "btnProfile_" + profile.Key;
            button.onClick.RemoveAllListeners();
            // profile is a new local in each iteration, so each lambda captures its own profile
            // rather than the shared loop index.
            button.onClick.AddListener(() => ConnectProfile(profile));
            Text label = button.GetComponentInChildren<Text>();
            if (label != null) label.text = profile.Label;
            // Profiles sit in a row 45 units below Connect: i = 0 is at x − 170, i = 1 is directly
            // below, i = 2 is at x + 170. The Quit button is 90 units below Connect.
            button.transform.GetComponent<RectTransform>().anchoredPosition =
                buttonConnect.transform.GetComponent<RectTransform>().anchoredPosition +
                new Vector2((i - 1) * 170f, -45f);
        }

        status = CreateStatusPanel(buttonConnect);
        // Passing true shows the history left by earlier TryConnect calls above this warning.
        SetStatus($"Keine Verbindung zu {active.Host}:{active.Port}. Server wählen oder Adresse eingeben.", UiSeverity.Warning, true);
        // Called after every clone and the status panel exist, so all of them are already under
        // the root it receives.
        UiTheme.ApplyPreGame(buttonConnect.transform.root);
        doUpdate = true;
    }

    static void SetPlaceholder(InputField field, string value)
    {
        if (field == null) return;
        // The hint is only set when the placeholder is a Text; any other graphic is left
        // unchanged.
        if (field.placeholder is Text hint) hint.text = value;
    }
    
    /// <summary>
    /// The styled status/feedback panel: along the bottom, themed background, wrapped text.
    /// </summary>
    static Text CreateStatusPanel(Button template)
    {
        // Only the template's font is reused; nothing else is shared.
        Text tpl = template.GetComponentInChildren<Text>();
        // The panel is parented to the enclosing Canvas, not the button's parent, so it can span
        // the canvas width.
        Transform host = template.GetComponentInParent<Canvas>().transform;

        GameObject panelObj = new GameObject("ServerSelectionStatusPanel",
            typeof(RectTransform), typeof(Image));
        panelObj.transform.SetParent(host, false);
        RectTransform panelRect = (RectTransform)panelObj.transform;
        panelRect.anchorMin = new Vector2(0f, 0f);
        panelRect.anchorMax = new Vector2(1f, 0f);
        panelRect.pivot = new Vector2(0.5f, 0f);
        panelRect.offsetMin = new Vector2(10f, 10f);
        // This leaves a 10-unit margin on the left, right and bottom, and a height of 180 (190 −
        // 10).
        panelRect.offsetMax = new Vector2(-10f, 190f);
        Image panelImage = panelObj.GetComponent<Image>();
        panelImage.color = UiTheme.PanelBackground;
        // With raycasting off, the panel does not catch clicks meant for the controls behind it.
        panelImage.raycastTarget = false;

        GameObject textObj = new GameObject("ServerSelectionStatus",
            typeof(RectTransform), typeof(Text));
        textObj.transform.SetParent(panelObj.transform, false);
        RectTransform textRect = (RectTransform)textObj.transform;
        textRect.anchorMin = Vector2.zero;
        textRect.anchorMax = Vector2.one;
        textRect.offsetMin = new Vector2(10f, 6f);
        textRect.offsetMax = new Vector2(-10f, -6f);
        Text text = textObj.GetComponent<Text>();
        if (tpl != null) text.font = tpl.font;
        text.fontSize = 14;
        text.supportRichText = true;
        text.alignment = TextAnchor.LowerLeft;
        text.horizontalOverflow = HorizontalWrapMode.Wrap;
        text.verticalOverflow = VerticalWrapMode.Truncate;
        text.raycastTarget = false;
        text.color = UiTheme.Info;
        return text;
    }

    /// <summary>
    /// Applies a message with its severity, optionally prefixed by the recent attempt history.
    /// </summary>
    void SetStatus(string message, UiSeverity severity, bool withAttempts)
    {
        if (status == null) return;
        System.Text.StringBuilder builder = new System.Text.StringBuilder();
        // Each history line ends with a newline, so the message starts on its own line below them.
        if(withAttempts)
            builder.Append(AttemptSummary());
        builder.Append(UiTheme.Colorize(message, severity));
        status.text = builder.ToString();
    }

    /// <summary>
    /// Worst case: manual IP/port entry. Values are validated before connecting.
    /// </summary>
    void ConnectManual()
    {
        // A blank field falls back to the active profile's value. Pressing Connect with both
        // fields empty retries the active server as a "custom" profile.
        string host = string.IsNullOrWhiteSpace(serverIPInput.text)
            ? ServerProfiles.Active.Host
            : serverIPInput.text.Trim();
        string portText = string.IsNullOrWhiteSpace(serverPortInput.text)
            ? ServerProfiles.Active.Port.ToString()
            : serverPortInput.text;
        ServerProfile profile;
        try
        {
            profile = new ServerProfile(
                "custom", "Custom", host,
                ServerProfiles.ParsePort(portText),
                RuntimePaths.AssetUrlForHost(host));
        }
        catch (System.ArgumentException exception)
        {
            SetStatus(exception.Message, UiSeverity.Error, false);
            return;
        }
        ConnectProfile(profile);
    }

    void ConnectProfile(ServerProfile profile)
    {
        // The profile is saved before the attempt, so a server that cannot be reached still
        // becomes the active choice.
        ServerProfiles.Select(profile, persist: true);
        // Clearing first means a failure message lists only this attempt's entries.
        ServerProfiles.ClearAttempts();
        SetStatus($"Verbinde mit {profile.Host}:{profile.Port} …", UiSeverity.Info, false);

        if (!ServerProfiles.TryConnect(profile))
        {
            SetStatus(
                $"{profile.Label}: {profile.Host}:{profile.Port} ist nicht erreichbar " +
                "(Server gestartet? Ports 27017/tcp, 27018-27019/udp offen?)",
                UiSeverity.Error, true);
            return;
        }

        // From here on Update() must not re-enable the event system.
        eventSystem.enabled = false;
        doUpdate = false;
        // Raised last, after the event system is disabled and doUpdate is cleared.
        OnConnectCompleted?.Invoke();
    }

    /// <summary>
    /// The attempt history, truncated to the six most recent, colorized line by line.
    /// </summary>
    static string AttemptSummary()
    {
        System.Collections.Generic.IReadOnlyList<string> attempts = ServerProfiles.Attempts;
        // Keeps the last six: with 10 attempts, first = 4 and indexes 4–9 are shown; with 3
        // attempts, first = 0.
        int first = System.Math.Max(0, attempts.Count - 6);
        System.Text.StringBuilder builder = new System.Text.StringBuilder();
        for (int i = first; i < attempts.Count; i++)
        {
            // An ordinal suffix match; only lines ending in ": verbunden" are shown as info, all
            // others as errors.
            UiSeverity severity = attempts[i].EndsWith(": verbunden", System.StringComparison.Ordinal)
                ? UiSeverity.Info : UiSeverity.Error;
            builder.Append(UiTheme.Colorize(attempts[i], severity)).Append('\n');
        }
        return builder.ToString();
    }
    
    void Update()
    {
        // While the event system is enabled nothing is written. Once disabled, it comes back only
        // while the game state is Login.
        if (doUpdate && !eventSystem.enabled)
        {
            eventSystem.enabled = UnitySceneManager.GameState == ForeverGameState.Login;
        }
    }
}
