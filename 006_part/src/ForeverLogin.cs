/*
 * Runs the account login screen and, when the server asks for it, a character selection panel
 * drawn with immediate-mode GUI. Start adds a password field, a remember toggle and a status line
 * next to the scene's name field, and routes the button and Enter key through the static
 * OnTryForeverLogin event. The event's handler checks the input and hands the attempt to
 * ClientLogin. While waiting is set, Update polls ClientLogin.TakeResult and passes the result to
 * Complete. That result either stores a roster for OnGUI to show, or sets the local identity,
 * clears DoUpdate and raises OnForeverLoginComplete.
 */
using System;
using System.Net.Sockets;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using forever.RuntimeSupport;
using forever.Networking.Types;
using forever.Networking.NetworkPacket;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using forever.Networking.UdpServer;
using forever.LiveState;
using forever.UnityLogger;
using forever.RuntimeSupport.Unity;


public class ForeverLogin : MonoBehaviour
{
    /// <summary>
    /// Raised by Complete only after a successful result passes the character identity checks.
    /// </summary>
    public delegate void OnLoginComplete();
    public static event OnLoginComplete OnForeverLoginComplete;

    /// <summary>
    /// Raised by the login button and by Enter in either field; every ForeverLogin subscribed in
    /// Start runs its handler on the same call.
    /// </summary>
    public delegate void OnTryLogin();
    public static event OnTryLogin OnTryForeverLogin;

    /// <summary>The server's explanation from the last failed login, cleared on each attempt.</summary>
    public static string LastFailure { get; private set; }

    [SerializeField] private Button buttonLogin;
    [SerializeField] private InputField usernameInput;
    [SerializeField] public EventSystem eventSystem;
    /// <summary>
    /// True from the end of Start until a login completes; it gates Update, OnGUI and the Enter
    /// handlers, and this class never sets it back to true.
    /// </summary>
    bool DoUpdate;
    /// <summary>
    /// Set when a login or character request is sent and cleared only in Complete, so at most one
    /// request is pending and the buttons stay disabled meanwhile.
    /// </summary>
    bool waiting;
    /// <summary>
    /// Status shown at the bottom of the character panel, separate from the account status line.
    /// </summary>
    string characterStatus = "";
    /// <summary>
    /// Replaced by a fresh instance in LeaveCharacterSelection, which discards any selection and
    /// creation draft.
    /// </summary>
    CharacterSelectionState characterSelection = new CharacterSelectionState();
    private readonly CharacterModelPreview creationPreview = new CharacterModelPreview();


    InputField passwordInput;
    Toggle rememberToggle;
    Text statusText;
    Canvas accountCanvas;
    /// <summary>
    /// Non-null means the character panel is active; Update, LateUpdate and OnGUI only do preview
    /// and panel work while it is set.
    /// </summary>
    LoginResult roster;
    Vector2 rosterScroll;
    bool automation;
    /// <summary>
    /// previewAppearance holds the JSON of the appearance last loaded into the preview, so Update
    /// can compare it with the draft and reload on any change.
    /// </summary>
    string previewAppearance, previewError;
    /// <summary>
    /// previewLoadAttempted makes the preview asset request happen once; only the retry button
    /// resets it, LeaveCharacterSelection does not.
    /// </summary>
    bool previewLoading, previewLoadAttempted, previewModelMissing;
    float previewTime;

    void Start()
    {
        // Must run first because the password field it creates gets a listener two lines below.
        BuildExtraControls();
        buttonLogin.onClick.AddListener(OnTryLoginRequest);
        OnTryForeverLogin += ForeverLogin_OnTryForeverLogin;
        // onEndEdit also fires when focus simply leaves the field, so the attempt starts only if
        // Enter is physically held at that moment.
        usernameInput.onEndEdit.AddListener((string _) => { if (DoUpdate && EnterHeld()) OnTryLoginRequest(); });
        passwordInput.onEndEdit.AddListener((string _) => { if (DoUpdate && EnterHeld()) OnTryLoginRequest(); });
        DoUpdate = true;
        FocusName();
    }

    void OnDestroy()
    {
        // The event is static and would otherwise keep calling into this destroyed component.
        OnTryForeverLogin -= ForeverLogin_OnTryForeverLogin;
        creationPreview.Dispose();
    }

    /// <summary>Snapshot poll rather than <c>Input.GetKeyDown(KeyCode…)</c>: <c>SendKeyEvents</c> re-raises a
    /// still-held key as a repeated <c>keyDown</c>, so an event-based test fires repeatedly on a single press.</summary>
    static bool EnterHeld() => Input.GetKey(KeyCode.Return) || Input.GetKey(KeyCode.KeypadEnter);

    /// <summary>Adds a password field, a remember-this-device toggle and a status line to the Canvas the scene
    /// serialized.</summary>
    void BuildExtraControls()
    {
        accountCanvas = usernameInput.GetComponentInParent<Canvas>();
        RectTransform userRect = usernameInput.transform as RectTransform;
        // Vertical spacing is the name field height plus 4; for a 30-high field, step is 34,
        // placing the password at −34, the toggle at −68, the button at −102 and the status at
        // −146.
        float step = userRect.sizeDelta.y + 4f;

        // Cloning the name field gives the password field the same look and size; the changes
        // below reset its text and listeners and mask the input.
        passwordInput = Instantiate(usernameInput, usernameInput.transform.parent);
        passwordInput.name = "PasswordInput";
        passwordInput.onEndEdit.RemoveAllListeners();
        passwordInput.text = "";
        passwordInput.contentType = InputField.ContentType.Password;
        passwordInput.characterLimit = 128;
        if (passwordInput.placeholder is Text placeholder) placeholder.text = "Passwort";
        (passwordInput.transform as RectTransform).anchoredPosition = userRect.anchoredPosition - new Vector2(0f, step);
        if (usernameInput.placeholder is Text namePlaceholder) namePlaceholder.text = "Name";
        Font controlFont = usernameInput.textComponent.font;

        var toggleArgs = new UnityEngine.UI.DefaultControls.Resources();
        GameObject toggleObject = UnityEngine.UI.DefaultControls.CreateToggle(toggleArgs);
        toggleObject.name = "RememberToggle";
        toggleObject.transform.SetParent(usernameInput.transform.parent, false);
        rememberToggle = toggleObject.GetComponent<Toggle>();
        // Remembering the device is on by default; its state is passed to ClientLogin.Begin on
        // each attempt.
        rememberToggle.isOn = true;
        Text toggleLabel = toggleObject.GetComponentInChildren<Text>();
        toggleLabel.font = controlFont;
        toggleLabel.text = "Gerät merken";
        toggleLabel.raycastTarget = true;
        RectTransform toggleRect = toggleObject.transform as RectTransform;
        toggleRect.anchoredPosition = userRect.anchoredPosition - new Vector2(0f, 2f * step);
        // The toggle matches the name field's width with a fixed 20-unit height.
        toggleRect.sizeDelta = new Vector2(userRect.sizeDelta.x, 20f);

        (buttonLogin.transform as RectTransform).anchoredPosition = userRect.anchoredPosition - new Vector2(0f, 3f * step);

        var status = new GameObject("LoginStatus", typeof(RectTransform), typeof(Text));
        status.transform.SetParent(usernameInput.transform.parent, false);
        statusText = status.GetComponent<Text>();
        statusText.font = controlFont;
        statusText.fontSize = 14;
        statusText.alignment = TextAnchor.UpperCenter;
        statusText.supportRichText = true;
        statusText.raycastTarget = false;
        statusText.text = "";
        RectTransform statusRect = status.transform as RectTransform;
        // The status line sits 10 units below the slot after the button so its 60-unit-high box
        // clears the button.
        statusRect.anchoredPosition = userRect.anchoredPosition - new Vector2(0f, 4f * step + 10f);
        statusRect.sizeDelta = new Vector2(420f, 60f);

        // Applied after every control is created so the added ones get the theme too.
        UiTheme.ApplyPreGame(usernameInput.transform.parent);
    }

    void FocusName()
    {
        // Guards against an unassigned or already destroyed field reference.
        if (usernameInput == null) return;
        usernameInput.Select();
        usernameInput.ActivateInputField();
    }

    /// <summary>Automation: the login goes through the ordinary client path. Returns false when login cannot
    /// start.</summary>
    public bool AutomationLogin(string username, string password = "")
    {
        if (!DoUpdate || waiting) return false;
        usernameInput.text = username;
        passwordInput.text = password ?? "";
        // automation is true unless the -autoCharacterSelection option equals "true" in any case;
        // Begin receives its negation, and the flag stays set for later manual attempts.
        automation = !string.Equals(RuntimePaths.Option(Environment.GetCommandLineArgs(), "-autoCharacterSelection"), "true", StringComparison.OrdinalIgnoreCase);
        OnTryLoginRequest();
        // The event handler runs synchronously, so waiting is true here only if the attempt was
        // accepted and sent.
        return waiting;
    }

    void OnTryLoginRequest()
    {
        OnTryForeverLogin?.Invoke();
    }

    private void ForeverLogin_OnTryForeverLogin()
    {
        // Ignored while a request is pending or while the update check blocks login.
        if (waiting || ClientUpdateCheck.LoginBlocked) return;

        // A null text stays null after the conditional Trim and is passed to AccountNames.IsValid
        // as is.
        string name = usernameInput.text?.Trim();
        if (!AccountNames.IsValid(name))
        {
            ShowStatus(ClientLogin.Describe("invalid_name"), UiSeverity.Error);
            return;
        }

        if (!GameClient.IsConnected)
        {
            ShowStatus(ClientLogin.Describe("not_connected"), UiSeverity.Error);
            return;
        }

        // One attempt at a time.
        waiting = true;
        LastFailure = null;
        buttonLogin.interactable = false;
        ShowStatus("Anmeldung läuft …", UiSeverity.Info);
        // Permissions from any earlier session are dropped before the new attempt.
        ClientPermissions.Clear();
        ClientLogin.Begin(name, passwordInput.text, rememberToggle.isOn, !automation);
        passwordInput.text = ""; // never keep the password in a visible, editable widget after submitting
    }

    void ShowStatus(string text, UiSeverity severity)
    {
        // Null or empty text clears the label instead of being colorized.
        if (statusText != null) statusText.text = string.IsNullOrEmpty(text) ? "" : UiTheme.Colorize(text, severity);
    }

    void Update()
    {
        // Losing the connection while the panel is open and no request is pending returns to the
        // account form; a pending request is left for the poll below.
        if (DoUpdate && roster != null && !waiting && !GameClient.IsConnected)
        {
            LeaveCharacterSelection();
            ShowStatus(ClientLogin.Describe("not_connected"), UiSeverity.Error);
        }

        if (waiting)
        {
            // TakeResult returns null until a result is available, so this poll repeats every
            // frame while waiting.
            LoginResult result = ClientLogin.TakeResult();
            if (result != null) Complete(result);
        }

        // Re-enable the EventSystem only while the game is back at the login state.
        if (DoUpdate && !eventSystem.enabled)
        {
            // Stays disabled until the game state is back at Login, then focus returns to the name
            // field.
            eventSystem.enabled = UnitySceneManager.GameState == ForeverGameState.Login;
            if (eventSystem.enabled) FocusName();
        }

        // Tab from the name moves to the password field.
        if (DoUpdate && Input.GetKeyDown(KeyCode.Tab) && usernameInput.isFocused)
        {
            passwordInput.Select();
            passwordInput.ActivateInputField();
        }

        if (DoUpdate && roster != null)
        {
            if (!previewLoadAttempted)
            {
                // Both flags are set before the request so later frames neither repeat it nor load
                // a model until the callback clears previewLoading.
                previewLoadAttempted = true;
                previewLoading = true;
                AssetCache.LoadCharacterPreviewAssets(failure =>
                {
                    // The callback may arrive after this component is destroyed; Unity's
                    // destroyed-object equality makes this check catch that.
                    if (this == null) return;
                    previewError = failure;
                    previewLoading = false;
                });
            }

            CharacterAppearance draftPreview = characterSelection.PreviewAppearance;
            // Serializing lets a string comparison detect any field change in the draft, not just
            // a new object.
            string draftJson = draftPreview == null ? null : JsonConvert.SerializeObject(draftPreview);
            if (draftPreview == null && previewAppearance != null)
            {
                creationPreview.Dispose();
                previewAppearance = null;
            }

            // A model loads only after the assets loaded without error and only when the draft
            // differs from what is shown; the animation restarts at time zero.
            if (draftPreview != null && !previewLoading && previewError == null && previewAppearance != draftJson)
            {
                previewAppearance = draftJson;
                previewTime = 0f;
                // previewAppearance is updated even when Load fails, so a missing model is not
                // reloaded every frame until the draft changes.
                previewModelMissing = !creationPreview.Load(draftPreview.Body, draftJson);
            }

            if (creationPreview.HasIdle)
            {
                // Advances the idle clip with unscaled time, looping over its length.
                previewTime = AnimationPreviewCatalog.Advance(previewTime, Time.unscaledDeltaTime, creationPreview.Length, true, out _);
                creationPreview.Evaluate(previewTime);
            }
        }
    }

    void LateUpdate()
    {
        if (DoUpdate && roster != null) creationPreview.LateUpdate();
    }

    void Complete(LoginResult result)
    {
        waiting = false;
        buttonLogin.interactable = true;

        if (!result.Ok)
        {
            // On the character panel the failure is also shown in the panel; the three listed
            // reasons return to the account form.
            if (roster != null)
            {
                characterStatus = ClientLogin.Describe(result.Reason);
                if (result.Reason == "selection_expired" || result.Reason == "blocked" || result.Reason == "not_connected") LeaveCharacterSelection();
            }
            LastFailure = result.Reason;
            // A required password is shown as a warning and puts focus in the password field for
            // the next try.
            bool needsPassword = result.Reason == "password_required";
            ShowStatus(ClientLogin.Describe(result.Reason), needsPassword ? UiSeverity.Warning : UiSeverity.Error);
            if (needsPassword) { passwordInput.Select(); passwordInput.ActivateInputField(); }
            return;
        }

        // The account is known but needs a character; the roster is kept and the panel takes over
        // from the account controls.
        if (result.SelectionRequired)
        {
            roster = result;
            characterStatus = string.IsNullOrEmpty(result.Reason) ? "" : ClientLogin.Describe(result.Reason);
            SetAccountControlsVisible(false);
            characterSelection.SetRoster(roster.Characters);
            return;
        }

        // Success must carry a non-empty character Guid and a display name; otherwise it is
        // reported as "malformed" and the screen stays active.
        if (!Guid.TryParse(result.CharacterId, out Guid localCharacterId) || localCharacterId == Guid.Empty || string.IsNullOrWhiteSpace(result.DisplayName))
        {
            LastFailure = "malformed";
            UnityLogger.Warn("[ForeverLogin] Successful login omitted the selected character identity.");
            ShowStatus(ClientLogin.Describe(LastFailure), UiSeverity.Error);
            return;
        }

        GameClient.LocalPlayer.Name = result.Name; // the login response carries the account name
        GameClient.LocalCharacterName = result.DisplayName;
        if (result.Registered)
        {
            UnityLogger.Info($"[ForeverLogin] new account '{result.Name}' registered.");
        }

        ShowStatus("", UiSeverity.Info);
        // Input, per-frame work and the preview are shut down before listeners are told the login
        // finished.
        eventSystem.enabled = false;
        DoUpdate = false;
        creationPreview.Dispose();
        OnForeverLoginComplete?.Invoke();
    }

    void SetAccountControlsVisible(bool visible)
    {
        // The whole canvas is hidden along with the individual controls while the panel is shown.
        if (accountCanvas != null) accountCanvas.enabled = visible;
        usernameInput.gameObject.SetActive(visible);
        passwordInput.gameObject.SetActive(visible);
        rememberToggle.gameObject.SetActive(visible);
        buttonLogin.gameObject.SetActive(visible);
        statusText.gameObject.SetActive(visible);
    }

    void LeaveCharacterSelection()
    {
        roster = null;
        // Dropping the roster stops the panel; the asset-load flag is kept, so assets are not
        // requested again.
        characterSelection = new CharacterSelectionState();
        creationPreview.Dispose();
        previewAppearance = previewError = null;
        SetAccountControlsVisible(true);
        FocusName();
    }

    void SendCharacterAction(string action)
    {
        // Creation needs creation mode and a free slot; selection needs a selected id outside
        // creation mode; any request needs a roster and no pending request.
        if (waiting || roster == null || (action == "create" && (!characterSelection.Creating || roster.Characters.Length >= roster.CharacterLimit)) || (action == "select" && (characterSelection.Creating || string.IsNullOrEmpty(characterSelection.SelectedId)))) return;
        // The reply comes back through the same Update poll into Complete, which shows a new
        // roster or finishes the login.
        waiting = true;
        characterStatus = "Anfrage läuft …";
        ClientLogin.CharacterRequest(roster.Name, roster.SelectionToken, action, characterSelection.SelectedId, characterSelection.DraftName, characterSelection.DraftAppearance);
    }

    void OnGUI()
    {
        if (!DoUpdate || roster == null) return;
        // The panel is at most 940×720 and otherwise keeps 8 units of margin per side; an 800×600
        // screen gives 784×584 at (8, 8).
        float w = Mathf.Min(940f, Screen.width - 16f), h = Mathf.Min(720f, Screen.height - 16f);
        Color oldContent = GUI.contentColor, oldBackground = GUI.backgroundColor;
        GUI.contentColor = UiTheme.NeonGreen; GUI.backgroundColor = new Color(0.10f, 0.60f, 0.10f);
        UiTheme.BeginPanel(new Rect((Screen.width - w) / 2f, (Screen.height - h) / 2f, w, h));
        GUILayout.Label("Charakterauswahl – Konto: " + roster.Name);
        GUILayout.Label(roster.Characters.Length + " / " + roster.CharacterLimit + " Charaktere (bestehende bleiben bei niedrigerem Limit erhalten)");
        // The caller's GUI.enabled is saved here and restored before the final status label.
        bool gui = GUI.enabled; GUI.enabled = !waiting;
        GUILayout.BeginHorizontal();
        // The list column takes 62% of the panel width but never less than 260.
        GUILayout.BeginVertical(GUILayout.Width(Mathf.Max(260f, w * 0.62f)));
        rosterScroll = GUILayout.BeginScrollView(rosterScroll);
        foreach (CharacterSummary c in roster.Characters)
        {
            // The marker shows the selected character only outside creation mode.
            string marker = !characterSelection.Creating && characterSelection.SelectedId == c.Id ? "> " : "";
            if (GUILayout.Button(marker + c.DisplayName + (c.LegacyDefault ? " (bisheriger Charakter)" : ""))) characterSelection.Select(c.Id);
        }
        // Play is clickable only with a selection and no draft in progress.
        GUI.enabled = !waiting && !characterSelection.Creating && !string.IsNullOrEmpty(characterSelection.SelectedId);
        if (GUILayout.Button("Mit ausgewähltem Charakter spielen", GUILayout.Height(32f))) SendCharacterAction("select");
        // This state also covers the creation form below, so the form is disabled once the
        // character limit is reached.
        GUI.enabled = !waiting && roster.Characters.Length < roster.CharacterLimit;
        GUILayout.Space(18f);
        if (GUILayout.Button("Neuen Charakter erstellen", GUILayout.Height(32f))) characterSelection.ToggleCreation();
        if (characterSelection.Creating)
        {
            // The draft name is limited to 30 characters.
            characterSelection.DraftName = GUILayout.TextField(characterSelection.DraftName, 30);
            GUILayout.Label("Aussehen – nur tatsächlich verfügbare Optionen");
            // A JObject lets the server's option list address appearance fields by name.
            JObject appearance = JObject.FromObject(characterSelection.DraftAppearance);
            foreach (AppearanceOption option in roster.AppearanceOptions)
            {
                string body = appearance.Value<string>("Body") ?? "";
                // An option with a non-empty Bodies list is shown only for those bodies; an empty
                // list applies to every body.
                if (option.Bodies.Length > 0 && Array.IndexOf(option.Bodies, body) < 0) continue;
                if (option.Values.Length == 0) continue;
                GUILayout.BeginHorizontal();
                GUILayout.Label(AppearanceLabel(option.Field), GUILayout.Width(140f));
                string current = appearance.Value<string>(option.Field) ?? "";
                if (GUILayout.Button(current))
                {
                    // Cycles to the next value; an unknown current value gives index −1 and so
                    // picks the first. For values [a, b, c] and current c, index 2 wraps to a.
                    int at = Array.IndexOf(option.Values, current);
                    appearance[option.Field] = option.Values[(at + 1) % option.Values.Length];
                    // After a body change, each option that applies to the new body but holds a
                    // value it doesn't list is reset to its first value.
                    if (option.Field == "Body")
                    {
                        string newBody = appearance.Value<string>("Body") ?? "";
                        foreach (AppearanceOption dependent in roster.AppearanceOptions)
                        {
                            if (dependent.Field == "Body" || dependent.Values.Length == 0) continue;
                            if (dependent.Bodies.Length > 0 && Array.IndexOf(dependent.Bodies, newBody) < 0) continue;
                            // A missing field reads as null, which IndexOf doesn't find, so it is
                            // reset too.
                            string currentDependent = appearance.Value<string>(dependent.Field);
                            if (Array.IndexOf(dependent.Values, currentDependent) < 0) appearance[dependent.Field] = dependent.Values[0];
                        }
                    }
                }
                GUILayout.EndHorizontal();
            }
            // Written back every frame so the preview in Update sees the current draft.
            characterSelection.DraftAppearance = appearance.ToObject<CharacterAppearance>();
            if (GUILayout.Button("Charakter erstellen", GUILayout.Height(32f))) SendCharacterAction("create");
            GUILayout.Label("Name und Identität sind nach dem Erstellen unveränderlich. Keine Löschung oder Umbenennung.");
        }
        // The play, create and draft controls sit inside the scroll view together with the
        // character list.
        GUILayout.EndScrollView();
        GUILayout.EndVertical();
        GUI.enabled = !waiting;
        GUILayout.BeginVertical(GUILayout.ExpandWidth(true));
        // The right column shows the 3D preview only while there is a draft or selection to
        // render.
        if (characterSelection.PreviewAppearance != null)
        {
            GUILayout.Label(Localization.Ui("character_preview_title"));
            // Requests an expanding area between 140 and 4000 units on each side for the rendered
            // model.
            Rect previewRect = GUILayoutUtility.GetRect(140f, 4000f, 140f, 4000f, GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));
            creationPreview.Draw(previewRect);
            // Loading has priority over failure, failure over a missing idle clip; otherwise the
            // looping animation note is shown.
            GUILayout.Label(previewLoading ? Localization.Ui("character_preview_loading") : (previewError != null || previewModelMissing) ? Localization.Ui("character_preview_unavailable") : (!creationPreview.HasIdle ? Localization.Ui("character_preview_no_idle") : Localization.Ui("animation_preview_loop")));
            GUILayout.Label(Localization.Ui("character_preview_rotate"), new GUIStyle(GUI.skin.label) { wordWrap = true });
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("◀")) creationPreview.Rotate(-15f);
            if (GUILayout.Button("▶")) creationPreview.Rotate(15f);
            GUILayout.EndHorizontal();
            // Retry resets the preview so the next Update requests the assets again and reloads
            // the model.
            if (!previewLoading && (previewError != null || previewModelMissing) && GUILayout.Button(Localization.Ui("character_preview_retry")))
            {
                creationPreview.Dispose();
                previewAppearance = previewError = null;
                previewLoadAttempted = false;
            }
        }
        GUILayout.EndVertical();
        GUILayout.EndHorizontal();
        GUI.enabled = !waiting;
        if (GUILayout.Button("Zurück zur Kontoanmeldung")) LeaveCharacterSelection();
        GUI.enabled = gui;
        GUILayout.Label(characterStatus);
        GUILayout.EndArea();
        GUI.contentColor = oldContent; GUI.backgroundColor = oldBackground;
    }

    /// <summary>
    /// Maps known appearance fields to German labels; any other field shows its raw name.
    /// </summary>
    static string AppearanceLabel(string field) => field switch
    {
        "Body" => "Körper / Modell",
        "Hair" => "Haare",
        "Beard" => "Bart",
        "SkinColor" => "Hautfarbe",
        "HairColor" => "Haarfarbe",
        "EyeColor" => "Augenfarbe",
        "Clothing" => "Kleidung",
        "Armor" => "Rüstung",
        _ => field
    };
}
