/*
 * Shows a modal developer window that lists animation clips from a cached catalog, stages a
 * character body in a preview model, and plays the chosen clip looped or once. Open saves the
 * cursor state, gathers the cached bodies, fills clipsByLibrary from the catalog and then loads a
 * body; Close undoes this and restores the cursor. Update handles the toggle key, Escape and
 * closing on disconnect, and advances playTime by unscaled time, while OnGUI re-filters the lists
 * only when filter text changes and draws three columns. Clip and body choices both go through
 * Play and LoadBody, which keep playing, playTime, paused and status consistent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using forever.RuntimeSupport;
using UnityEngine;

/// <summary>
/// Developer browser for every imported UAL clip. It stages the selected appearance body,
/// loops or runs the clip once, and owns its preview model.
/// </summary>
public sealed class AnimationPreviewPanel : MonoBehaviour
{
    /// <summary>
    /// WindowId keys the saved window layout used by Apply and Release; BindingAction is the name
    /// looked up in KeyBindings.
    /// </summary>
    public const string WindowId = "animationPreview";
    public const string BindingAction = "animationPreview";
    public const KeyCode DefaultKey = KeyCode.F5;
    /// <summary>
    /// Set by the latest Awake so the static ClosePanel can reach the panel; OnDestroy clears it
    /// only if it still points at this object.
    /// </summary>
    static AnimationPreviewPanel instance;
    /// <summary>
    /// entries is the active list (the humanoid catalog or a source-local body's own clips),
    /// humanoidEntries keeps the catalog list so it can be restored, and visible is entries after
    /// filtering, which selected indexes into.
    /// </summary>
    IReadOnlyList<AnimationPreviewEntry> entries = Array.Empty<AnimationPreviewEntry>();
    IReadOnlyList<AnimationPreviewEntry> humanoidEntries = Array.Empty<AnimationPreviewEntry>();
    IReadOnlyList<AnimationPreviewEntry> visible = Array.Empty<AnimationPreviewEntry>();
    /// <summary>
    /// Library key, then clip name, to clip; ordinal comparison makes lookups case-sensitive.
    /// </summary>
    readonly Dictionary<string, Dictionary<string, AnimationClip>> clipsByLibrary = new Dictionary<string, Dictionary<string, AnimationClip>>(StringComparer.Ordinal);
    /// <summary>
    /// appliedFilter and appliedBodyFilter hold the text last filtered with; null never equals the
    /// filter strings, so nulling them forces OnGUI to filter again.
    /// </summary>
    string appearanceJson, bodyAsset, filter = "", status, appliedFilter, catalogError;
    int selected = -1;
    bool loop = true;
    CursorLockMode previousLock;
    bool previousVisible;
    Vector2 scroll, bodyScroll;
    /// <summary>
    /// Captured on repaint and read on later events to decide whether the pointer is over a list.
    /// </summary>
    Rect scrollViewport, bodyViewport;
    /// <summary>
    /// Null when stopped; kept after a run-once clip finishes so its label and time stay shown.
    /// </summary>
    AnimationPreviewEntry? playing;
    float playTime;
    bool paused;
    readonly CharacterModelPreview preview = new CharacterModelPreview();
    string[] bodies = Array.Empty<string>();
    string[] visibleBodies = Array.Empty<string>();
    string bodyFilter = "", appliedBodyFilter, selectedBody;
    public static bool IsOpen { get; private set; }
    public static KeyCode Key
    {
        get
        {
            var key = KeyBindings.Get(BindingAction);
            return key == KeyCode.None ? DefaultKey : key;
        }
    }
    public void Configure(string appearance, string body)
    {
        appearanceJson = appearance;
        bodyAsset = body;   // the currently applied body, so its appearance stays as configured
    }

    public static void ClosePanel()
    {
        if (instance != null) instance.Close();
    }

    void Awake() { instance = this; }
    void OnDestroy() { Close(); if (instance == this) instance = null; }
    void Update()
    {
        // Checked before any input so an open panel closes as soon as the connection drops or the
        // state leaves Play.
        if (IsOpen && (!GameClient.IsConnected || UnitySceneManager.GameState != ForeverGameState.Play))
        {
            Close();
            return;
        }
        var key = Key;
        if (ClientFunctionKeys.GetKeyDown(key) && ClientInputFocus.CanUseShortcut(key))
        {
            if (IsOpen) Close();
            else if (!FeedbackPanel.IsOpen && !FeedbackHistoryPanel.IsOpen
                && GameClient.IsConnected && UnitySceneManager.GameState == ForeverGameState.Play)
                Open();
            // Returning here keeps a toggle frame from also handling Escape or advancing playback.
            return;
        }
        if (!IsOpen) return;
        if (!FeedbackPanel.IsOpen && !FeedbackHistoryPanel.IsOpen && Input.GetKeyDown(KeyCode.Escape))
        {
            Close();
            return;
        }
        // Unscaled time keeps the preview moving even when the game time scale is zero.
        Advance(Time.unscaledDeltaTime);
    }

    void LateUpdate()
    {
        if (!IsOpen) return;
        preview.LateUpdate();
    }

    void Open()
    {
        ClientInputFocus.PrepareModalSwitch(true);
        IsOpen = true;
        // Cursor state is saved before unlocking so Close can restore it exactly.
        previousLock = Cursor.lockState;
        previousVisible = Cursor.visible;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        status = null;
        paused = false;
        playing = null;
        appliedFilter = null;
        appliedBodyFilter = null;
        // Only bodies whose cached asset is a GameObject are offered.
        bodies = CharacterPreviewCatalog.AvailableBodies(path => AssetCache.Memory.TryGetValue(path, out var asset) && asset is GameObject);
        selectedBody = CharacterBodyAssets.KeyOrDefault(bodyAsset);
        // The catalog must load before the body, because LoadBody's SelectModelClips reads
        // humanoidEntries and resets visible and selected.
        LoadCatalog();
        CreatePreview();
    }

    void Close()
    {
        // Guarded because OnDestroy and ClosePanel may call this while already closed.
        if (!IsOpen) return;
        IsOpen = false;
        // Playback stops before the preview is disposed, since StopPlayback calls into the
        // preview.
        StopPlayback();
        DestroyPreview();
        ClientWindowLayout.Release(WindowId);
        ClientInputFocus.ConsumeGameplayFrame();
        // Clears keyboard focus left on the filter text fields.
        GUIUtility.keyboardControl = 0;
        ClientInputFocus.RestoreCursor(previousLock, previousVisible);
    }

    void LoadCatalog()
    {
        // Everything is reset first so a failed load leaves empty lists rather than stale ones.
        catalogError = null;
        entries = Array.Empty<AnimationPreviewEntry>();
        humanoidEntries = Array.Empty<AnimationPreviewEntry>();
        clipsByLibrary.Clear();
        if (!AssetCache.Memory.TryGetValue("assets/thirdparty/quaternius/animationcatalog.json", out var catalogAsset) || !(catalogAsset is TextAsset json))
        {
            catalogError = string.Format(Localization.Ui("animation_preview_missing_bundle"), "animations_ual");
            return;
        }
        AnimationPreviewCatalog catalog;
        // Only a FormatException is turned into a visible error; any other exception propagates.
        try { catalog = AnimationPreviewCatalog.Parse(json.text); }
        catch (FormatException error)
        {
            Debug.LogWarning("[AnimationPreview] invalid catalog: " + error.Message);
            catalogError = string.Format(Localization.Ui("animation_preview_invalid_catalog"), "animations_ual");
            return;
        }
        foreach (var library in catalog.Libraries)
        {
            var clips = new Dictionary<string, AnimationClip>(StringComparer.Ordinal);
            // A library whose controller is not cached still gets an empty dictionary, so its
            // entries list with a ⚠ mark because TryClip fails.
            if (AssetCache.Memory.TryGetValue(library.Controller, out var controllerAsset) && controllerAsset is RuntimeAnimatorController controller)
                foreach (var clip in controller.animationClips)
                    if (clip != null && !clips.ContainsKey(clip.name)) clips.Add(clip.name, clip);
            clipsByLibrary[library.Key] = clips;
        }
        entries = catalog.Entries();
        humanoidEntries = entries;
        // SelectModelClips, called from LoadBody, later resets this against the filtered list.
        selected = entries.Count > 0 ? 0 : -1;
    }

    bool TryClip(AnimationPreviewEntry entry, out AnimationClip clip)
    {
        clip = null;
        // False when either the library key or the clip name is absent.
        return clipsByLibrary.TryGetValue(entry.Library, out var clips) && clips.TryGetValue(entry.Clip, out clip);
    }

    void CreatePreview()
    {
        // If the configured body fails to load, the mannequin is tried; the result of that second
        // load is not checked, so its status message is what shows.
        if (!LoadBody(selectedBody))
        {
            selectedBody = "ual_mannequin";
            LoadBody(selectedBody);
        }
    }

    /// <summary>Loads a selected body without losing the player's current shared appearance.</summary>
    bool LoadBody(string body)
    {
        // Only the player's configured body receives appearanceJson; any other body gets a
        // generated default appearance.
        bool loaded = preview.Load(body, body == CharacterBodyAssets.KeyOrDefault(bodyAsset) ? appearanceJson : DefaultAppearance(body));
        SelectModelClips(body);
        preview.Stop();
        // Status is the unavailable text if loading failed, the no-idle text if the model cannot
        // animate, otherwise cleared.
        status = !loaded ? Localization.Ui("character_preview_unavailable")
            : !preview.CanAnimate ? Localization.Ui("character_preview_no_idle") : null;
        return loaded;
    }

    /// <summary>
    /// Humanoid bodies rotate one shared clip set; a rigid body contributes its own embedded
    /// non-humanoid clips as a separate collection. The list, filter and selection all derive
    /// from this.
    /// </summary>
    void SelectModelClips(string body)
    {
        // Reset first so switching from a source-local body back to a humanoid one restores the
        // catalog list.
        entries = humanoidEntries;
        if (CharacterBodyAssets.IsSourceLocalBody(body))
        {
            // The synthetic library shares clipsByLibrary with catalog libraries and is replaced
            // on every load of that body.
            var library = "source_local_" + body;
            var clips = new Dictionary<string, AnimationClip>(StringComparer.Ordinal);
            if (AssetCache.Memory.TryGetValue(CharacterBodyAssets.AssetPath(body), out var asset) && asset is GameObject gameObject)
                foreach (var animator in gameObject.GetComponentsInChildren<Animator>(true))
                    if (animator.runtimeAnimatorController != null)
                        foreach (var clip in animator.runtimeAnimatorController.animationClips)
                            if (clip != null && !clip.humanMotion && !clips.ContainsKey(clip.name)) clips.Add(clip.name, clip);
            clipsByLibrary[library] = clips;
            // Entries are sorted by clip name with ordinal comparison, so the list order is stable
            // across loads.
            entries = clips.Values.OrderBy(clip => clip.name, StringComparer.Ordinal).Select(clip =>
                new AnimationPreviewEntry(library, body, "", new AnimationPreviewClip { Name = clip.name, Length = clip.length, Loop = clip.isLooping })).ToArray();
        }
        // Setting appliedFilter here stops OnGUI from filtering the same list again; selection
        // resets to the first row or -1.
        visible = AnimationPreviewCatalog.Filter(entries, filter);
        selected = visible.Count == 0 ? -1 : 0;
        appliedFilter = filter;
    }

    /// <summary>Complete, serializer-valid default appearance for the preview-only model switch.</summary>
    static string DefaultAppearance(string body)
    {
        // Starts from an appearance with only Body set, then gives every other field with options
        // its first option value, e.g. a field offering values a and b gets a.
        var json = Newtonsoft.Json.Linq.JObject.FromObject(new CharacterAppearance { Body = body });
        foreach (var option in CharacterAppearanceCatalog.Options(body))
            if (option.Field != nameof(CharacterAppearance.Body) && option.Values.Length > 0)
                json[option.Field] = option.Values[0];
        return json.ToString(Newtonsoft.Json.Formatting.None);
    }

    void DestroyPreview()
    {
        preview.Dispose();
    }

    void Play(int index)
    {
        // Any out-of-range index, including -1 when nothing is selected, is ignored.
        if (index < 0 || index >= visible.Count) return;
        selected = index;
        var entry = visible[index];
        // On a missing clip the previous playback is left running and only the status changes.
        if (!TryClip(entry, out var clip))
        {
            status = string.Format(Localization.Ui("animation_preview_clip_missing"), entry.Label, "animations_ual");
            return;
        }
        if (!preview.Play(clip))
        {
            status = Localization.Ui("character_preview_no_idle");
            return;
        }
        playing = entry;
        // Restarts at time 0 and evaluates at once so the first pose shows without waiting for
        // Update.
        playTime = 0f;
        paused = false;
        status = null;
        Evaluate();
    }

    void StopPlayback()
    {
        playing = null;
        paused = false;
        playTime = 0f;
        preview.Stop();
    }

    void Advance(float delta)
    {
        if (playing == null || paused) return;
        // AnimationPreviewCatalog.Advance returns the new time and reports when a non-looping run
        // ends; pausing then stops further evaluation until Play restarts it.
        playTime = AnimationPreviewCatalog.Advance(playTime, delta, playing.Value.Length, loop, out var finished);
        Evaluate();
        if (finished) paused = true;
    }

    void Evaluate()
    {
        preview.Evaluate(playTime);
    }

    void OnGUI()
    {
        if (!IsOpen) return;
        if (appliedBodyFilter != bodyFilter)
        {
            visibleBodies = CharacterPreviewCatalog.Filter(bodies, bodyFilter);
            appliedBodyFilter = bodyFilter;
        }
        if (appliedFilter != filter)
        {
            // The selected entry is remembered by library and clip, then found again in the new
            // list; if it is filtered out the selection falls back to the first row or -1.
            var selectedEntry = selected >= 0 && selected < visible.Count ? visible[selected] : (AnimationPreviewEntry?)null;
            visible = AnimationPreviewCatalog.Filter(entries, filter);
            appliedFilter = filter;
            selected = visible.Count == 0 ? -1 : 0;
            for (int index = 0; selectedEntry.HasValue && index < visible.Count; index++)
                if (visible[index].Library == selectedEntry.Value.Library && visible[index].Clip == selectedEntry.Value.Clip)
                { selected = index; break; }
        }
        // Runs before the filter text field is drawn, so arrow and Enter keys it uses are not
        // handled again by the field in this pass.
        HandleKeys();
        // The window is at most 1040 by 560, and keeps 12 pixels on each side on small screens;
        // the centred rect is only a default for Apply, with 660 by 340 as minimum.
        float width = Mathf.Min(1040f, Screen.width - 24f);
        float height = Mathf.Min(560f, Screen.height - 24f);
        var rect = ClientWindowLayout.Apply(WindowId, new Rect((Screen.width - width) / 2f, (Screen.height - height) / 2f, width, height), new Vector2(660f, 340f));
        UiTheme.DrawPanel(rect, UiTheme.PanelBackground, true);
        GUI.Label(new Rect(rect.x + 8f, rect.y + 2f, rect.width - 16f, 22f), Localization.Ui("animation_preview_title"));
        GUILayout.BeginArea(new Rect(rect.x + 8f, rect.y + 22f, rect.width - 16f, rect.height - 22f - 18f));
        // The catalog error is hidden for a source-local body, whose clips do not come from the
        // catalog.
        if (catalogError != null && !CharacterBodyAssets.IsSourceLocalBody(selectedBody))
            GUILayout.Label(UiTheme.Colorize(catalogError, UiSeverity.Warning));
        GUILayout.BeginHorizontal();
        GUILayout.Label(Localization.Ui("animation_preview_filter"), GUILayout.ExpandWidth(false));
        GUI.SetNextControlName("AnimationPreviewFilter");
        filter = GUILayout.TextField(filter ?? "", 64);
        GUILayout.Label(string.Format(Localization.Ui("animation_preview_count"), visible.Count, entries.Count), GUILayout.ExpandWidth(false));
        GUILayout.EndHorizontal();
        GUILayout.BeginHorizontal();
        GUILayout.BeginVertical(GUILayout.Width(Mathf.Max(170f, rect.width * 0.29f)));
        // Uses the viewport rect from the last repaint; clicks on rows when the pointer is outside
        // the visible list area are ignored.
        bool pointerInsideViewport = scrollViewport.Contains(Event.current.mousePosition);
        scroll = GUILayout.BeginScrollView(scroll);
        string[] labels = new string[visible.Count];
        for (int index = 0; index < labels.Length; index++)
            labels[index] = (TryClip(visible[index], out _) ? "" : "⚠ ") + visible[index].Label
                + (AnimationPreviewCatalog.IsKnownPose(visible[index].Clip) ? " [pose]" : visible[index].Loop ? " ↻" : "");
        int choice = ClipList(labels, pointerInsideViewport);
        if (choice >= 0) Play(choice);
        GUILayout.EndScrollView();
        // GetLastRect only holds the real layout rect during repaint.
        if (Event.current.type == EventType.Repaint) scrollViewport = GUILayoutUtility.GetLastRect();
        GUILayout.EndVertical();
        GUILayout.BeginVertical(GUILayout.Width(Mathf.Max(160f, rect.width * 0.44f - 32f)));
        var viewport = GUILayoutUtility.GetRect(160f, 4000, 160f, 4000, GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));
        preview.Draw(viewport);
        GUILayout.Label(Localization.Ui("character_preview_rotate"), new GUIStyle(GUI.skin.label) { wordWrap = true });
        GUILayout.Label(playing == null ? Localization.Ui("animation_preview_stopped")
            : string.Format(Localization.Ui("animation_preview_playing"), playing.Value.Label, playTime, playing.Value.Length),
            new GUIStyle(GUI.skin.label) { wordWrap = true });
        GUILayout.BeginHorizontal();
        loop = GUILayout.Toggle(loop, Localization.Ui("animation_preview_loop"));
        if (GUILayout.Button(Localization.Ui("animation_preview_play"))) Play(selected);
        if (GUILayout.Button(Localization.Ui("animation_preview_stop"))) StopPlayback();
        GUILayout.EndHorizontal();
        // This button only closes the panel.
        if (GUILayout.Button(Localization.Ui("animation_preview_resume"))) Close();
        GUILayout.EndVertical();
        GUILayout.BeginVertical(GUILayout.Width(Mathf.Max(150f, rect.width * 0.23f)));
        GUILayout.Label(Localization.Ui("animation_preview_models") + " (" + visibleBodies.Length + "/" + bodies.Length + ")");
        GUI.SetNextControlName("AnimationPreviewBodyFilter");
        bodyFilter = GUILayout.TextField(bodyFilter, 64);
        bool bodyPointer = bodyViewport.Contains(Event.current.mousePosition);
        bodyScroll = GUILayout.BeginScrollView(bodyScroll);
        for (int index = 0; index < visibleBodies.Length; index++)
        {
            // A body click counts only when the pointer was inside the body list's visible area.
            if (GUILayout.Button((visibleBodies[index] == selectedBody ? "> " : "") + visibleBodies[index]) && bodyPointer)
            {
                // The running clip is restarted from 0 on the new body only if the body loads, the
                // clip is still found and the preview accepts it; otherwise playback stays
                // stopped.
                var resume = playing;
                selectedBody = visibleBodies[index];
                playing = null;
                paused = false;
                playTime = 0f;
                if (LoadBody(selectedBody) && resume is AnimationPreviewEntry entry && TryClip(entry, out var clip) && preview.Play(clip))
                {
                    playing = entry;
                    Evaluate();
                }
            }
        }
        GUILayout.EndScrollView();
        if (Event.current.type == EventType.Repaint) bodyViewport = GUILayoutUtility.GetLastRect();
        if (visibleBodies.Length == 0) GUILayout.Label(Localization.Ui("character_preview_no_matches"));
        GUILayout.Label(selectedBody);
        GUILayout.EndVertical();
        GUILayout.EndHorizontal();
        if (status != null) GUILayout.Label(UiTheme.Colorize(status, UiSeverity.Warning), new GUIStyle(GUI.skin.label) { wordWrap = true });
        GUILayout.Label(string.Format(Localization.Ui("animation_preview_hint"), Key));
        GUILayout.EndArea();
        ClientWindowLayout.DrawGrip(rect);
    }

    /// <summary>
    /// Draws each clip row with its own style and returns the clicked index, or -1 when nothing was
    /// clicked; the selected row uses the on-normal look, and hover shows only while the pointer is
    /// in the viewport.
    /// </summary>
    int ClipList(string[] labels, bool pointerInsideViewport)
    {
        int hit = -1;
        for (int index = 0; index < labels.Length; index++)
        {
            var style = new GUIStyle(GUI.skin.button) { alignment = TextAnchor.MiddleLeft };
            var content = new GUIContent(labels[index]);
            var area = GUILayoutUtility.GetRect(content, style, GUILayout.ExpandWidth(true));
            bool hovered = pointerInsideViewport && area.Contains(Event.current.mousePosition);
            style.normal = index == selected ? style.onNormal : hovered ? style.hover : style.normal;
            // Hover is made equal to the chosen look so Unity's own hover does not appear for rows
            // outside the viewport.
            style.hover = style.normal;
            if (GUI.Button(area, content, style) && pointerInsideViewport) hit = index;
        }
        return hit;
    }

    void HandleKeys()
    {
        var e = Event.current;
        if (e.type != EventType.KeyDown) return;
        // Keys go to the body filter while it has focus; the clip filter field still lets arrows
        // move and Enter play.
        if (GUI.GetNameOfFocusedControl() == "AnimationPreviewBodyFilter") return;
        if (e.keyCode == KeyCode.UpArrow || e.keyCode == KeyCode.DownArrow)
        {
            // MoveSelection gets the current index, a step of -1 or +1, and the visible count.
            selected = AnimationPreviewCatalog.MoveSelection(selected, e.keyCode == KeyCode.UpArrow ? -1 : 1, visible.Count);
            e.Use();
        }
        else if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
        {
            Play(selected);
            e.Use();
        }
    }
}
