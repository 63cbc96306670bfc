/*
 * Provides a modal settings window drawn with IMGUI. Open only sets a request flag; the next
 * Update on the instance registered in Awake opens the window, saves and unlocks the cursor, and
 * copies the stored settings into working fields. OnGUI edits only those fields, and nothing is
 * stored until Apply passes them all to UserSettings.SetMany in one batch. Close restores the
 * cursor and releases the window layout. Movement values come from preview or server settings JSON
 * and are sent as chat commands rather than stored locally.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using forever.RuntimeSupport;
using UnityEngine;

public sealed class CameraSettingsPanel : MonoBehaviour
{
    /// <summary>
    /// Choices for the target frame rate. The frameRate field holds an index into this array, not a
    /// rate. The -1 entry is shown with the localized default label and is stored as "-1" on apply.
    /// </summary>
    public static readonly int[] FrameRates = { -1, 30, 60, 120, 144, 240 };

    /// <summary>
    /// Set by Open and consumed by Update, so the panel opens at a frame boundary. It is static so
    /// callers need no reference to the instance.
    /// </summary>
    private static bool requested;
    public static bool IsOpen { get; private set; }
    /// <summary>
    /// Cursor lock and visibility captured at open and handed back to ClientInputFocus in Close.
    /// </summary>
    private CursorLockMode previousLock;
    private bool previousVisible;
    private float fov;
    private float distance;
    private float grass;
    private float objects;
    private float fog;
    private float audioDistance;
    /// <summary>
    /// Index in the order fullscreen, borderless, windowed. Both the selection grid and the string
    /// array in Apply use this order, so 0 is fullscreen.
    /// </summary>
    private int windowMode;
    private int frameRate;
    private bool allowBots;
    private bool vSync;
    private bool showTargetBounds;
    private bool showBreadcrumbs;
    private bool buildCtrlSuspendsSnap;
    private bool buildAltSuspendsGrid;
    private string error;
    private Vector2 scroll;
    private int tab;
    private float sensitivity;
    private float maxZoom;
    /// <summary>
    /// Parallel to ThirdPersonCameraSettings.Keys. Apply writes indices 0 to 4 under fixed key
    /// names, so the order of Keys must match that list.
    /// </summary>
    private readonly float[] followSettings = new float[ThirdPersonCameraSettings.Keys.Length];
    private float movementSpeed;
    private float jumpSpeed;
    private float rotationSharpness;
    /// <summary>
    /// Server settings hash captured by LoadMovementValues and appended to each movement command.
    /// While it is null, the movement controls are disabled.
    /// </summary>
    private string movementBaseHash;
    /// <summary>
    /// Extra tuning values keyed by field name, or null when no JSON was available.
    /// MovementSettings indexes this dictionary by every MotionTuning field name, so a missing name
    /// would throw KeyNotFoundException.
    /// </summary>
    private Dictionary<string, float> motionValues;
    /// <summary>
    /// Preview revision last loaded. Update reloads the movement values whenever InputClient
    /// reports a different one.
    /// </summary>
    private int movementRevision;
    /// <summary>
    /// Screen rect of the scroll view from the last repaint. Selection grids accept mouse-wheel
    /// changes only while the pointer is inside it.
    /// </summary>
    private Rect scrollViewport;
    /// <summary>
    /// First stage of the two-step publish confirmation. It is reset on open, on confirm and on
    /// cancel.
    /// </summary>
    private bool confirmPublish;

    public static void Open()
    {
        requested = true;
    }

    private void Update()
    {
        // A request that arrives while the panel is already open stays pending until Close clears
        // it, so it never reopens the panel.
        if (requested && !IsOpen)
        {
            ClientInputFocus.PrepareModalSwitch(true);
            requested = false;
            IsOpen = true;
            previousLock = Cursor.lockState;
            previousVisible = Cursor.visible;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            // Stored values win. Otherwise the live main camera supplies them, or 60 and 2000 when
            // there is no main camera.
            fov = UserSettings.GraphicsNumber("fieldOfView", Camera.main != null ? Camera.main.fieldOfView : 60f);
            distance = UserSettings.GraphicsNumber("viewDistance", Camera.main != null ? Camera.main.farClipPlane : 2000f);
            grass = UserSettings.GraphicsDistance("grassDistance");
            objects = UserSettings.GraphicsDistance("objectDistance");
            // Any stored vSync string other than "true" counts as off. With nothing stored, the
            // value follows QualitySettings.
            string v = UserSettings.Get("graphics", "vSync"); vSync = v != null ? v == "true" : QualitySettings.vSyncCount > 0;
            int requestedFrameRate = (int)UserSettings.GraphicsNumber("targetFrameRate", Application.targetFrameRate);
            // A stored rate that is not in FrameRates, such as 75, gives index -1 and falls back
            // to 0, the default entry.
            frameRate = Array.IndexOf(FrameRates, requestedFrameRate);
            if (frameRate < 0) frameRate = 0;
            fog = UserSettings.GraphicsNumber("fogStart", 0.5f);
            // allowBots and both build flags default to on: only a stored "false" turns them off.
            // Target bounds and breadcrumbs need an explicit "true".
            allowBots = UserSettings.Get("ui", "allowBots") != "false";
            showTargetBounds = UserSettings.Get("ui", "showTargetBounds") == "true";
            showBreadcrumbs = UserSettings.Get("ui", "showBreadcrumbs") == "true";
            buildCtrlSuspendsSnap = UserSettings.Get("ui", "buildCtrlSuspendsSnap") != "false";
            buildAltSuspendsGrid = UserSettings.Get("ui", "buildAltSuspendsGrid") != "false";
            audioDistance = SoundPlayer.Distance;
            sensitivity = UserSettings.UiNumber("mouseSensitivity", 1f);
            maxZoom = UserSettings.UiNumber("maxZoomDistance", 40f);
            // Each follow value falls back to its default when missing, and is also reset to the
            // default when IsValid rejects it.
            for (int i = 0; i < followSettings.Length; i++)
            {
                string key = ThirdPersonCameraSettings.Keys[i];
                followSettings[i] = UserSettings.UiNumber(key, ThirdPersonCameraSettings.Default(key));
                if (!ThirdPersonCameraSettings.IsValid(key, followSettings[i])) followSettings[i] = ThirdPersonCameraSettings.Default(key);
            }
            LoadMovementValues();
            string mode = UserSettings.Get("graphics", "windowMode");
            // A stored mode string wins. Otherwise the current Screen mode maps to an index:
            // Windowed gives 2, FullScreenWindow gives 1, and any other mode gives 0.
            windowMode = mode == "windowed" ? 2 : mode == "borderless" ? 1 : mode == "fullscreen" ? 0
                : Screen.fullScreenMode == FullScreenMode.Windowed ? 2 : Screen.fullScreenMode == FullScreenMode.FullScreenWindow ? 1 : 0;
            // Clears the leftovers from an earlier session so a reopened panel shows no old
            // message or armed publish confirmation.
            error = null;
            confirmPublish = false;
        }

        // Keeps the movement fields in step with previews that arrive while the panel is open.
        // This overwrites unsent slider edits.
        if (IsOpen && movementRevision != InputClient.MovementPreviewRevision)
            LoadMovementValues();

        // Escape closes the panel only while neither feedback panel is open.
        if (IsOpen && !FeedbackPanel.IsOpen && !FeedbackHistoryPanel.IsOpen && Input.GetKeyDown(KeyCode.Escape)) Close();
    }

    /// <summary>
    /// Drops any pending open request and closes the registered instance. When no instance has run
    /// Awake, it only clears the flag.
    /// </summary>
    public static void ClosePanel()
    {
        requested = false;
        if (instance != null) instance.Close();
    }

    private static CameraSettingsPanel instance;

    private void Awake()
    {
        instance = this;
    }

    private void Close()
    {
        // Returns early when already closed, so OnDestroy and repeated calls do not release the
        // layout or restore the cursor twice.
        if (!IsOpen) return;
        IsOpen = false;
        requested = false;
        ClientWindowLayout.Release("settings");
        ClientInputFocus.ConsumeGameplayFrame();
        ClientInputFocus.RestoreCursor(previousLock, previousVisible);
    }

    private void OnDestroy()
    {
        requested = false;
        // Closing before the reference is dropped restores the cursor even when the object is
        // destroyed while open.
        Close();
        // Clears the static reference only if it still points here, because a later Awake may have
        // registered another instance.
        if (instance == this) instance = null;
    }

    private void OnGUI()
    {
        if (!IsOpen) return;

        // Uses 460 by 560, shrunk to leave 12 pixels on each side. For example, a 400-pixel-wide
        // screen gives a width of 376. The rect is centred before ClientWindowLayout.Apply adjusts
        // it.
        float width = Mathf.Min(460, Screen.width - 24); float height = Mathf.Min(560, Screen.height - 24);
        Rect w = ClientWindowLayout.Apply("settings", new Rect((Screen.width - width) / 2, (Screen.height - height) / 2, width, height), new Vector2(340f, 280f));
        UiTheme.DrawPanel(w, UiTheme.PanelBackground, true);
        GUI.Label(new Rect(w.x + 8, w.y + 2, w.width - 16, 22), Localization.Ui("settings"));
        // The content area starts below the 22-pixel title row and stops 18 pixels above the
        // window bottom.
        GUILayout.BeginArea(new Rect(w.x + 8, w.y + 22, w.width - 16, w.height - 22 - 18));
        if (UserSettings.DefaultsPending)
        {
            GUILayout.Label(Localization.Ui("defaults_update_available") + " (v" + UserSettings.DefaultsRevision + ")", new GUIStyle(GUI.skin.label) { wordWrap = true });
            GUILayout.Label(Localization.Ui("defaults_keep_preferences_until_accept"), new GUIStyle(GUI.skin.label) { wordWrap = true });
            bool wasEnabled = GUI.enabled;
            // Accept and decline stay disabled until settings are synchronized and no defaults
            // request is in flight. GUI.enabled is restored afterwards so later controls are
            // unaffected.
            GUI.enabled = wasEnabled && UserSettings.Synchronized && !UserSettings.DefaultsRequestPending;
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(Localization.Ui("defaults_accept"))) UserSettings.DecideDefaults(true, out error);
            if (GUILayout.Button(Localization.Ui("defaults_decline_keep_mine"))) UserSettings.DecideDefaults(false, out error);
            GUILayout.EndHorizontal();
            GUI.enabled = wasEnabled;
        }
        int newTab = GUILayout.Toolbar(tab, new[] { Localization.Ui("graphics"), Localization.Ui("movement"), Localization.Ui("input"), Localization.Ui("audio"), Localization.Ui("general") });
        // Changing tabs resets the scroll position and clears keyboard focus, so a text control
        // from the old tab keeps no input.
        if (newTab != tab) { tab = newTab; scroll = Vector2.zero; GUIUtility.keyboardControl = 0; }
        // Uses the rect saved at the previous repaint, because this frame's scroll view rect is
        // only known after EndScrollView.
        bool canWheelScroll = scrollViewport.Contains(Event.current.mousePosition);
        scroll = GUILayout.BeginScrollView(scroll);
        if (tab == 0)
        {
            Slider("field_of_view", ref fov, 40f, 110f, "0"); Slider("view_distance", ref distance, 250f, 10000f, "0"); Slider("grass_distance", ref grass, 10f, 500f, "0"); Slider("object_distance", ref objects, 50f, 5000f, "0"); Slider("fog_start", ref fog, .05f, .95f, "0.00");
            GUILayout.Label(Localization.Ui("window_mode"));
            windowMode = ClientGuiControls.SelectionGrid(windowMode, new[] { Localization.Ui("fullscreen"), Localization.Ui("borderless"), Localization.Ui("windowed") }, 1, canWheelScroll);
            vSync = GUILayout.Toggle(vSync, Localization.Ui("vsync"));
            GUILayout.Label(Localization.Ui("target_frame_rate"));
            string[] labels = new string[FrameRates.Length];
            // Builds the frame-rate labels. The -1 entry gets the localized default text, and the
            // others are printed with invariant digits.
            for (int i = 0; i < labels.Length; i++) labels[i] = FrameRates[i] < 0 ? Localization.Ui("frame_rate_default") : FrameRates[i].ToString(CultureInfo.InvariantCulture);
            frameRate = ClientGuiControls.SelectionGrid(frameRate, labels, 3, canWheelScroll);
        }
        else if (tab == 1)
        {
            MovementSettings();
            Slider("max_zoom_distance", ref maxZoom, 6f, 100f, "0");
            for (int i = 0; i < followSettings.Length; i++)
                Slider(ThirdPersonCameraSettings.Keys[i], ref followSettings[i], 0f, ThirdPersonCameraSettings.Maximum(ThirdPersonCameraSettings.Keys[i]), "0.00");
            if (GUILayout.Button(Localization.Ui("reset_camera")))
            {
                // Reset also restores sensitivity, which is shown on the input tab. Like the other
                // fields, these values are stored only on Apply, but the camera distance is reset
                // on the first InputClient found right away.
                maxZoom = 40f; sensitivity = 1f;
                for (int i = 0; i < followSettings.Length; i++) followSettings[i] = ThirdPersonCameraSettings.Default(ThirdPersonCameraSettings.Keys[i]);
                FindObjectOfType<InputClient>()?.ResetCameraDistance();
            }
        }
        else if (tab == 2)
        {
            // Key bindings are listed read-only, as each default key name next to its current
            // binding.
            Slider("mouse_sensitivity", ref sensitivity, .1f, 5f, "0.00"); foreach (var k in KeyBindings.Defaults) GUILayout.Label(k.Key + ": " + KeyBindings.Get(k.Key));
        }
        else if (tab == 3)
        {
            Slider("audio_distance", ref audioDistance, 5f, 100f, "0");
        }
        else
        {
            allowBots = GUILayout.Toggle(allowBots, Localization.Ui("allow_bots"));
            showTargetBounds = GUILayout.Toggle(showTargetBounds, Localization.Ui("show_target_bounds"));
            showBreadcrumbs = GUILayout.Toggle(showBreadcrumbs, Localization.Ui("show_breadcrumbs"));
            buildCtrlSuspendsSnap = GUILayout.Toggle(buildCtrlSuspendsSnap, Localization.Ui("build_ctrl_suspends_snap"));
            buildAltSuspendsGrid = GUILayout.Toggle(buildAltSuspendsGrid, Localization.Ui("build_alt_suspends_grid"));
        }
        GUILayout.EndScrollView();
        // GetLastRect returns the scroll view's real rect only during Repaint, so the rect is
        // captured only then.
        if (Event.current.type == EventType.Repaint) scrollViewport = GUILayoutUtility.GetLastRect();
        if (!UserSettings.Synchronized) GUILayout.Label(Localization.Ui("settings_sync_pending"));
        if (!string.IsNullOrEmpty(UserSettings.DefaultsStatus)) GUILayout.Label(Localization.Ui(UserSettings.DefaultsStatus));
        // The refresh button is hidden while a defaults request is pending.
        if (!UserSettings.DefaultsRequestPending && GUILayout.Button(Localization.Ui("defaults_refresh"))) UserSettings.RefreshDefaults();
        if (!string.IsNullOrEmpty(error)) GUILayout.Label(error);
        // Apply sends every field in one SetMany call, and the panel closes only when that call
        // returns true. Otherwise the message in error appears on the next GUI pass. Grass and
        // object distances are rounded to whole numbers, and the window-mode and frame-rate
        // indexes are turned back into their stored strings.
        if (GUILayout.Button(Localization.Ui("apply")) && UserSettings.SetMany(new[] {
            ("graphics", "fieldOfView", Number(fov)), ("graphics", "viewDistance", Number(distance)),
            ("graphics", "grassDistance", Number(Mathf.Round(grass))), ("graphics", "objectDistance", Number(Mathf.Round(objects))),
            ("graphics", "fogStart", Number(fog)), ("graphics", "windowMode", new[] { "fullscreen", "borderless", "windowed" }[windowMode]),
            ("graphics", "vSync", vSync ? "true" : "false"), ("graphics", "targetFrameRate", FrameRates[frameRate].ToString(CultureInfo.InvariantCulture)),
            ("ui", "allowBots", allowBots ? "true" : "false"), ("ui", "audioDistance", Number(audioDistance)), ("ui", "mouseSensitivity", Number(sensitivity)),
            ("ui", "maxZoomDistance", Number(maxZoom)), ("ui", "cameraFollowDeadzone", Number(followSettings[0])),
            ("ui", "cameraFollowDelay", Number(followSettings[1])), ("ui", "cameraFollowSmoothTime", Number(followSettings[2])),
            ("ui", "cameraRotationDelay", Number(followSettings[3])), ("ui", "cameraRotationSmoothTime", Number(followSettings[4])),
            ("ui", "showTargetBounds", showTargetBounds ? "true" : "false"), ("ui", "showBreadcrumbs", showBreadcrumbs ? "true" : "false"),
            ("ui", "buildCtrlSuspendsSnap", buildCtrlSuspendsSnap ? "true" : "false"), ("ui", "buildAltSuspendsGrid", buildAltSuspendsGrid ? "true" : "false") }, out error))
            Close();
        // Publishing needs the cmd.movement permission. The first button only arms confirmPublish;
        // confirm publishes and disarms, and cancel just disarms.
        if (ClientPermissions.Has("cmd.movement"))
        {
            bool wasEnabled = GUI.enabled;
            GUI.enabled = wasEnabled && UserSettings.Synchronized && !UserSettings.DefaultsRequestPending;
            if (!confirmPublish)
            {
                if (GUILayout.Button(Localization.Ui("defaults_publish_current_applied"))) confirmPublish = true;
            }
            else
            {
                GUILayout.Label(Localization.Ui("defaults_publish_global_confirmation"), new GUIStyle(GUI.skin.label) { wordWrap = true });
                GUILayout.BeginHorizontal();
                if (GUILayout.Button(Localization.Ui("defaults_publish_confirm")))
                {
                    UserSettings.PublishCurrentDefaults(out error);
                    confirmPublish = false;
                }
                if (GUILayout.Button(Localization.Ui("cancel"))) confirmPublish = false;
                GUILayout.EndHorizontal();
            }
            GUI.enabled = wasEnabled;
        }
        if (GUILayout.Button(Localization.Ui("close"))) Close();
        GUILayout.EndArea();
        ClientWindowLayout.DrawGrip(w);
    }

    /// <summary>
    /// The movement controls can be edited only with the cmd.movement permission and a known base
    /// hash. Without them they are drawn disabled and followed by a permission notice.
    /// </summary>
    private void MovementSettings()
    {
        GUILayout.Label(Localization.Ui("movement_authority"), new GUIStyle(GUI.skin.label) { wordWrap = true });
        bool authorized = ClientPermissions.Has("cmd.movement") && movementBaseHash != null;
        bool wasEnabled = GUI.enabled;
        GUI.enabled = wasEnabled && authorized;
        Slider("movement_max_speed", ref movementSpeed, .1f, 50f, "0.00");
        Slider("movement_jump_speed", ref jumpSpeed, 0f, 50f, "0.00");
        Slider("movement_rotation", ref rotationSharpness, .1f, 100f, "0.00");
        if (motionValues != null)
        {
            foreach (MotionTuning.Field field in MotionTuning.Fields)
            {
                string label = "movement_" + field.Name;
                if (field.Boolean)
                {
                    // Boolean fields are stored as floats: any non-zero value shows as ticked, and
                    // the toggle writes back exactly 1 or 0.
                    bool enabled = GUILayout.Toggle(motionValues[field.Name] != 0f, Localization.Ui(label));
                    motionValues[field.Name] = enabled ? 1f : 0f;
                }
                else
                {
                    // The value is copied to a local because a dictionary element cannot be passed
                    // by ref to Slider.
                    float value = motionValues[field.Name];
                    Slider(label, ref value, field.Min, field.Max, "0.00");
                    motionValues[field.Name] = value;
                }
            }
        }
        GUILayout.Label(Localization.Ui(InputClient.MovementPreviewActive ? "movement_preview_active" : "movement_preview_scope"), new GUIStyle(GUI.skin.label) { wordWrap = true });
        // Sends the command with the preview word and then closes the panel.
        if (GUILayout.Button(Localization.Ui("movement_preview_try"))) { SendMovement(true); error = Localization.Ui("movement_preview_requested"); Close(); }
        // Reset sends a fixed command that carries no values.
        if (GUILayout.Button(Localization.Ui("movement_preview_reset"))) { GameClient.SendChatBroadcast("/movement reset"); error = Localization.Ui("movement_preview_requested"); }
        // Sends the same command as the preview button but without the preview word.
        if (GUILayout.Button(Localization.Ui("movement_save_restart"))) { SendMovement(false); error = Localization.Ui("movement_request_sent"); }
        GUI.enabled = wasEnabled;
        if (!authorized)
            GUILayout.Label(Localization.Ui("movement_permission_required"), new GUIStyle(GUI.skin.label) { wordWrap = true });
    }

    private void LoadMovementValues()
    {
        // Preview JSON takes precedence over server settings JSON. With neither, the shared
        // controller settings are used and motionValues becomes null, which hides the extra tuning
        // fields.
        string json = InputClient.MovementPreviewJson ?? GameSettings.ServerSettingsJson;
        GameSettings.ControllerSettings c = json == null ? GameSettings.Shared.Controller : JsonUtility.FromJson<GameSettings>(json).Controller;
        movementSpeed = c.MaxStableMoveSpeed; jumpSpeed = c.JumpUpSpeed; rotationSharpness = c.OrientationSharpness;
        // The hash always comes from the server settings, even when the values come from a
        // preview.
        movementBaseHash = GameSettings.ServerSettingsHash; motionValues = json != null ? MotionTuning.Read(json) : null;
        movementRevision = InputClient.MovementPreviewRevision;
    }

    /// <summary>
    /// Builds "/movement [preview ]speed jump rotation hash" followed by name=value pairs. For
    /// example, a preview with 7.5, 10 and 20 starts "/movement preview 7.5 10 20 ". The R format
    /// writes each float so that parsing it gives back the same value.
    /// </summary>
    private void SendMovement(bool preview)
    {
        // Decimal separators must be culture-invariant in the chat command.
        string command = string.Format(CultureInfo.InvariantCulture, "/movement {0}{1:R} {2:R} {3:R} {4}", preview ? "preview " : "", movementSpeed, jumpSpeed, rotationSharpness, movementBaseHash);
        // Each tuning pair is appended as key=value, in the dictionary's enumeration order.
        if (motionValues != null)
            foreach (KeyValuePair<string, float> pair in motionValues)
                command += " " + pair.Key + "=" + pair.Value.ToString("R", CultureInfo.InvariantCulture);
        GameClient.SendChatBroadcast(command);
    }

    /// <summary>
    /// Uses the invariant culture so stored numbers use a '.' decimal point in every locale.
    /// </summary>
    private static string Number(float value) { return value.ToString(CultureInfo.InvariantCulture); }
    /// <summary>
    /// Draws a localized label with the current value, formatted with the given pattern and
    /// invariant digits, above a horizontal slider spanning min to max.
    /// </summary>
    private static void Slider(string key, ref float value, float min, float max, string format)
    {
        GUILayout.Label(Localization.Ui(key) + ": " + value.ToString(format, CultureInfo.InvariantCulture));
        value = GUILayout.HorizontalSlider(value, min, max);
    }
}
