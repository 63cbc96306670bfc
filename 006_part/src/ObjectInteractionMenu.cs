/*
 * Three independent client UI pieces share this file. ObjectInteractionMenu works out which
 * actions fit the object under the crosshair, opens a popup of them, and runs the chosen one,
 * either through SettlementPanel or through the active ClickToBuild controller. Holding the
 * interact key over a button saves that action as the default for the object's category. PerfGraph
 * keeps a ring buffer of per-section frame timings and draws them as a stacked-bar texture with a
 * legend. PlayerCraftPanel takes crafting-status payloads into a bounded concurrent queue and
 * applies them on Update only if they match the current session generation and connection, then
 * draws the status.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using forever.RuntimeSupport;
using UnityEngine;
/// <summary>
/// The static API acts on whichever instance last ran Awake, so Open does nothing until one exists.
/// </summary>
public sealed class ObjectInteractionMenu : MonoBehaviour
{
    /// <summary>
    /// Filled once per Open. OnGUI still re-checks availability every frame, so a button can turn
    /// disabled while the menu stays open.
    /// </summary>
    readonly List<string> actions = new List<string>();
    static ObjectInteractionMenu instance;
    TargetingOverlay.Focus target;
    Rect rect;
    /// <summary>
    /// holding is the action the interact key has been held on, and heldSince is when that hold
    /// started in unscaled time.
    /// </summary>
    string category, hovered, holding;
    float heldSince;
    bool open;
    public static bool IsOpen => instance != null && instance.open;
    /// <summary>
    /// Used for diagnostics only. Note that it re-evaluates DefaultAction, and so the available
    /// action list, each time it is read.
    /// </summary>
    public static string DiagnosticSnapshot => IsOpen
        ? "target=" + instance.target.ResourceId + ";category=" + instance.category + ";default=" + DefaultAction(instance.target) + ";actions=" + string.Join(",", instance.actions)
        : "closed";
    void Awake() { instance = this; forever.Terrain.Unity.FloatingOrigin.Shifted += OnOriginShift; }
    void OnDestroy() { forever.Terrain.Unity.FloatingOrigin.Shifted -= OnOriginShift; Close(); if (instance == this) instance = null; }
    /// <summary>
    /// Any floating-origin shift closes the menu; the delta itself is ignored.
    /// </summary>
    void OnOriginShift(Vector3 delta) { Close(); }
    /// <summary>
    /// Maps a focus to a category key. A player NPC, a null payload or an unknown kind yields "".
    /// Entities split into "storage" and "entity", and buildings split into "worksite" when
    /// Completed and "site" otherwise.
    /// </summary>
    public static string Category(TargetingOverlay.Focus focus) =>
        focus.Kind == TargetingOverlay.FocusKind.Npc && focus.Npc != null && !focus.Npc.IsPlayer ? "npc"
        : focus.Kind == TargetingOverlay.FocusKind.Pickup ? "pickup"
        : focus.Kind == TargetingOverlay.FocusKind.Vegetation ? "vegetation"
        : focus.Kind == TargetingOverlay.FocusKind.Entity && focus.Entity != null ? (focus.Entity.IsStorage ? "storage" : "entity")
        : focus.Kind == TargetingOverlay.FocusKind.Building && focus.Building != null ? (focus.Building.Completed ? "worksite" : "site")
        : "";
    /// <summary>
    /// Action order matters: category actions come first, then SettlementPanel additions, then
    /// extend, remove and building_access. DefaultAction falls back to the first entry.
    /// </summary>
    static List<string> Available(TargetingOverlay.Focus focus)
    {
        var result = new List<string>();
        switch (Category(focus))
        {
            case "npc": result.Add("talk"); break;
            case "storage": result.Add("open"); break;
            case "site":
                // Without building rights, deliver is offered only on the player's own site. With
                // rights, it is offered on any site whose BuildingId is non-empty, and cancel is
                // added too.
                if (!GoapClientView.BuildingRightsActive ? focus.Building.IsPlayerSite : focus.Building.BuildingId != Guid.Empty)
                {
                    result.Add("deliver");
                    if (GoapClientView.BuildingRightsActive) result.Add("cancel");
                }
                break;
            // The comparison against false means craft is hidden only when HasRecipeFor answers
            // false; any other answer offers it.
            case "worksite": if (CraftingPanel.HasRecipeFor(focus.Building.WorksiteId) != false) result.Add("craft"); break;
            case "pickup": result.Add("pickup"); break;
            case "vegetation": result.Add("harvest"); break;
        }
        SettlementPanel.AddActions(focus, result);
        // An owned site is a building focus with rights active and a non-empty id, and it gains
        // extend, remove and building_access.
        bool ownedSite = focus.Kind == TargetingOverlay.FocusKind.Building && focus.Building != null
            && GoapClientView.BuildingRightsActive && focus.Building.BuildingId != Guid.Empty;
        if (ownedSite) result.Add("extend");
        // && binds tighter than ||. Remove therefore appears for an entity with world.design, for
        // an owned site, or for a building without rights when world.building.remove is held.
        if (focus.Kind == TargetingOverlay.FocusKind.Entity && ClientPermissions.Has("world.design")
            || ownedSite
            || focus.Kind == TargetingOverlay.FocusKind.Building
               && !GoapClientView.BuildingRightsActive && ClientPermissions.Has("world.building.remove"))
            result.Add("remove");
        if (ownedSite) result.Add("building_access");
        return result;
    }
    /// <summary>
    /// A saved preference wins only if it is still in the available list. Otherwise the first
    /// action is used unless it is "remove" or explicit-only, and null means no default. For
    /// example, storage with no preference yields "open".
    /// </summary>
    public static string DefaultAction(TargetingOverlay.Focus focus)
    {
        var available = Available(focus);
        var preferred = UserSettings.Get("interactions", Category(focus));
        if (preferred != null && available.Contains(preferred)) return preferred;
        return available.Count > 0 && available[0] != "remove"
            && !SettlementPanel.IsExplicitOnly(available[0]) ? available[0] : null;
    }
    /// <summary>
    /// Returns false without any message when nothing qualifies. Otherwise Execute still applies
    /// its own reach and availability checks.
    /// </summary>
    public static bool UseDefault(TargetingOverlay.Focus focus)
    {
        var action = DefaultAction(focus);
        if (action == null) return false;
        Execute(focus, action);
        return true;
    }
    public static void Open(TargetingOverlay.Focus focus)
    {
        if (instance == null) return;
        instance.actions.Clear();
        instance.actions.AddRange(Available(focus));
        // With no actions the menu stays closed and only a chat warning appears.
        if (instance.actions.Count == 0)
        {
            SimpleChatHandler.AddWarning(Localization.Ui("interaction_none"));
            return;
        }
        ClientInputFocus.PrepareModalSwitch(true);
        instance.target = focus; instance.category = Category(focus); instance.open = true; instance.hovered = instance.holding = null;
        // Places a 300x300 box at the mouse, flipping y into GUI space, clamped on screen, with
        // Max(0, …) keeping the bound non-negative on tiny screens. On a 1920x1080 screen with the
        // mouse at (1800,100), x becomes 1620 and y becomes 980, clamped to 780.
        instance.rect = new Rect(Mathf.Clamp(Input.mousePosition.x, 0, Mathf.Max(0, Screen.width - 300)),
            Mathf.Clamp(Screen.height - Input.mousePosition.y, 0, Mathf.Max(0, Screen.height - 300)), 300, 300);
        Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
    }
    public static void Close()
    {
        // Returns early when already closed, so repeated calls from OnDestroy, origin shifts and
        // buttons have no further effect.
        if (!IsOpen) return;
        instance.open = false; instance.holding = instance.hovered = null; ClientWindowLayout.Release("object_context");
        ClientInputFocus.ConsumeGameplayFrame();
        // Relocks and hides the cursor that Open unlocked.
        ClientInputFocus.RestoreCursor(CursorLockMode.Locked, false);
    }
    void Update()
    {
        if (!open) return;
        // Converts to GUI coordinates (top-left origin) so the test matches rect.
        var mouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
        // Escape or a click outside the box closes the menu. Clicks inside are left to the OnGUI
        // buttons.
        if (Input.GetKeyDown(KeyCode.Escape) || ((Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1)) && !rect.Contains(mouse))) Close();
        else if (Input.GetKey(KeyBindings.Get("interact")) && hovered != null && Available(target).Contains(hovered)
            && InteractionPreferences.Allows(category, hovered))
        {
            // Moving to another button restarts the timer. After 3 s of unscaled time the hovered
            // action is saved as the category default and the menu closes. For example, 1.5 s
            // shows 50% in OnGUI.
            if (holding != hovered) { holding = hovered; heldSince = Time.unscaledTime; }
            else if (Time.unscaledTime - heldSince >= 3f)
            {
                // Set can refuse with a reason key, which is localized and shown as an error. The
                // menu closes either way.
                if (!UserSettings.Set("interactions", category, holding, out var reason)) SimpleChatHandler.AddError(Localization.Ui(reason));
                else SimpleChatHandler.AddMessage(Localization.Ui("interaction_default_saved"));
                Close();
            }
        }
        else holding = null;
    }
    void OnGUI()
    {
        if (!open) return;
        // Apply may move or resize the box, down to a minimum of 260x220. Storing the result keeps
        // drags between frames.
        rect = ClientWindowLayout.Apply("object_context", rect, new Vector2(260, 220));
        GUI.Box(rect, TargetingOverlay.DisplayName(target));
        GUILayout.BeginArea(new Rect(rect.x + 10, rect.y + 28, rect.width - 20, rect.height - 38));
        // Rebuilt on every GUI pass, and Update reads whatever the last pass left.
        hovered = null;
        var preferred = DefaultAction(target);
        foreach (var action in actions)
        {
            // A button is disabled once its action is gone or the target is out of reach. The
            // previous GUI.enabled is restored after each button.
            var oldEnabled = GUI.enabled; GUI.enabled = oldEnabled && Available(target).Contains(action) && InReach(target);
            // The default action is tagged with the interact binding. Close runs before Execute,
            // so the menu is already shut when the action fires.
            if (GUILayout.Button(Localization.Ui("interaction_" + action) + (action == preferred ? " [" + KeyBindings.Get("interact") + "]" : ""), GUILayout.Height(28))) { Close(); Execute(target, action); }
            GUI.enabled = oldEnabled;
            var last = GUILayoutUtility.GetLastRect(); if (last.Contains(Event.current.mousePosition)) hovered = action;
        }
        // Tells the user whether the hovered action may become a default.
        GUILayout.Label(Localization.Ui(hovered != null && !InteractionPreferences.Allows(category, hovered) ? "interaction_default_unavailable" : "interaction_default_hold"));
        if (holding != null) GUILayout.Label(Mathf.Clamp01((Time.unscaledTime - heldSince) / 3f).ToString("P0"));
        if (!InReach(target)) GUILayout.Label(Localization.Ui("interaction_out_of_reach"));
        if (GUILayout.Button(Localization.Ui("close"))) Close();
        GUILayout.EndArea(); ClientWindowLayout.DrawGrip(rect);
    }
    /// <summary>
    /// Returns false when there is no active controller or character. Buildings without an entity
    /// use their own work-reach test.
    /// </summary>
    internal static bool InReach(TargetingOverlay.Focus focus)
    {
        if (ClickToBuild.Active == null || ClickToBuild.Active.Character == null) return false;
        if (focus.Entity == null && focus.Building != null)
        {
            return focus.Building.InWorkReach(ClickToBuild.Active.Character.position, out _);
        }
        // Entity wins over building, then NPC capsule, and pickups and vegetation use the focus
        // box transform. Any other focus is out of reach.
        Matrix4x4 world;
        if (focus.Entity != null) world = focus.Entity.transform.localToWorldMatrix;
        else if (focus.Building != null) world = focus.Building.transform.localToWorldMatrix;
        else if (focus.Npc != null && focus.Npc.Capsule != null) world = focus.Npc.Capsule.transform.localToWorldMatrix;
        else if (focus.Kind == TargetingOverlay.FocusKind.Pickup || focus.Kind == TargetingOverlay.FocusKind.Vegetation)
            world = focus.BoxToWorld;
        else return false;
        // The character is moved into the object's local space so LocalBox.ClosestPoint works on
        // an axis-aligned box. The nearest point is then mapped back to world space for the reach
        // test.
        var character = world.inverse.MultiplyPoint3x4(ClickToBuild.Active.Character.position);
        return ClickToBuild.Active.InReach(world.MultiplyPoint3x4(focus.LocalBox.ClosestPoint(character)));
    }
    /// <summary>
    /// Reach is checked before availability. On success why is "" and the action runs.
    /// </summary>
    internal static bool AutomationExecute(TargetingOverlay.Focus focus, string action, out string why)
    {
        why = !InReach(focus) ? "out_of_reach" : !Available(focus).Contains(action) ? "unavailable" : "";
        if (why.Length > 0) return false;
        Execute(focus, action);
        return true;
    }
    /// <summary>
    /// Both checks repeat here because callers may hold a stale action list. A passing InReach also
    /// guarantees that ClickToBuild.Active is non-null for the final call.
    /// </summary>
    static void Execute(TargetingOverlay.Focus focus, string action)
    {
        if (!InReach(focus)) { SimpleChatHandler.AddWarning(Localization.Ui("interaction_out_of_reach")); return; }
        if (!Available(focus).Contains(action)) { SimpleChatHandler.AddError(Localization.Ui("interaction_unavailable")); return; }
        // SettlementPanel gets first claim on the action, and only unclaimed actions reach the
        // controller.
        if (SettlementPanel.TryExecute(focus, action)) return;
        ClickToBuild.Active.Interact(focus, action);
    }
}
/// <summary>
/// Each of the Columns samples holds one value per section plus a total. Columns map one-to-one
/// onto texture pixels.
/// </summary>
public sealed class PerfGraph
{
    public const int Columns = 240;
    const int Height = 120;
    static readonly Color32 Background = new Color32(20, 27, 36, 255), Grid = new Color32(46, 61, 77, 255),
        Line60 = new Color32(87, 219, 128, 255), Line30 = new Color32(235, 84, 84, 255), OtherColor = new Color32(110, 118, 128, 255);
    static readonly Color32[] Palette =
    {
        new Color32(79,163,255,255), new Color32(255,170,64,255), new Color32(186,104,255,255), new Color32(64,214,200,255),
        new Color32(255,105,180,255), new Color32(220,220,90,255), new Color32(255,120,80,255), new Color32(140,230,110,255),
        new Color32(170,150,255,255), new Color32(255,210,150,255),
    };
    readonly string[] sections;
    readonly float[][] values = new float[Columns][];
    readonly float[] totals = new float[Columns];
    /// <summary>
    /// head is the next slot to write, and count grows up to Columns and then stays there while
    /// head wraps and overwrites the oldest sample.
    /// </summary>
    int count, head;
    Texture2D texture, swatch;
    Color32[] pixels;
    bool dirty;
    GUIStyle textStyle;
    /// <summary>
    /// The section count is fixed here. Add copies exactly sections.Length values, so each
    /// sectionMs array must be at least that long.
    /// </summary>
    public PerfGraph(params string[] sections) { this.sections = sections; for (int i = 0; i < Columns; i++) values[i] = new float[sections.Length]; }
    public IReadOnlyList<string> Sections => sections;
    public int Count => count;
    public static Color SectionColor(int index) => Palette[index % Palette.Length];
    public void Add(float[] sectionMs, float totalMs)
    {
        Array.Copy(sectionMs, values[head], sections.Length); totals[head] = totalMs;
        head = (head + 1) % Columns; if (count < Columns) count++;
        dirty = true;
    }
    /// <summary>
    /// The newest sample sits just behind head, wrapped. With head 0 it reads slot 239.
    /// </summary>
    public float Latest(int section) => count == 0 ? 0 : values[(head - 1 + Columns) % Columns][section];
    public float LatestTotal => count == 0 ? 0 : totals[(head - 1 + Columns) % Columns];
    public float AverageTotal()
    {
        if (count == 0) return 0; float sum = 0;
        // Walks back from the newest sample. Adding Columns*2 keeps the index non-negative: head 0
        // and i 239 gives -240+480, which wraps to 0.
        for (int i = 0; i < count; i++) sum += totals[(head - 1 - i + Columns * 2) % Columns];
        return sum / count;
    }
    /// <summary>Draws the graph within <paramref name="area"/>; returns the height used.</summary>
    public float Draw(Rect area, string title, string extra)
    {
        if (textStyle == null) textStyle = new GUIStyle(GUI.skin.label) { fontSize = 12, richText = false, wordWrap = false, normal = { textColor = new Color(.93f, .95f, .98f) } };
        if (swatch == null) { swatch = new Texture2D(1, 1); swatch.SetPixel(0, 0, Color.white); swatch.Apply(); }
        // The scale is at least 40 ms, otherwise the largest total plus 10%. A 50 ms peak gives 55
        // ms.
        float maxMs = Mathf.Max(40, MaxTotal() * 1.1f);
        // The texture is rebuilt only after new data or on first draw.
        if (dirty || texture == null) Render(maxMs);
        UiTheme.DrawPanel(area, UiTheme.PanelBackground, true);
        float y = area.y + 4;
        GUI.Label(new Rect(area.x + 8, y, area.width - 16, 18), title, textStyle); y += 20;
        var graph = new Rect(area.x + 8, y, area.width - 16, Height);
        GUI.DrawTexture(graph, texture);
        GUI.Label(new Rect(graph.xMax - 70, graph.y, 70, 16), FormattableString.Invariant($"{maxMs:0} ms"), textStyle);
        y += Height + 4;
        // Legend: a wide or maximized graph can hold more than one row of swatches.
        float x = area.x + 8;
        // One extra pass adds "other", the latest total minus the summed sections, floored at
        // zero.
        for (int i = 0; i <= sections.Length; i++)
        {
            bool other = i == sections.Length;
            float ms = other ? Mathf.Max(0, LatestTotal - SumLatest()) : Latest(i);
            string entry = (other ? "other" : sections[i]) + " " + ms.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
            float width = textStyle.CalcSize(new GUIContent(entry)).x + 18;
            // Entries that would overflow the right edge start a new 16 px row.
            if (x + width > area.xMax - 8) { x = area.x + 8; y += 16; }
            var old = GUI.color; GUI.color = other ? OtherColor : SectionColor(i);
            GUI.DrawTexture(new Rect(x, y + 3, 10, 10), swatch); GUI.color = old;
            GUI.Label(new Rect(x + 13, y, width, 16), entry, textStyle);
            x += width;
        }
        y += 18;
        if (!string.IsNullOrEmpty(extra)) { float h = textStyle.CalcHeight(new GUIContent(extra), area.width - 16); GUI.Label(new Rect(area.x + 8, y, area.width - 16, h), extra, textStyle); y += h; }
        // Reports the height used, including the 4 px bottom padding, so callers can stack panels.
        return y - area.y + 4;
    }
    float SumLatest() { float sum = 0; for (int i = 0; i < sections.Length; i++) sum += Latest(i); return sum; }
    /// <summary>
    /// Scanning slots 0..count-1 is enough, because slots fill from 0 until the buffer is full.
    /// </summary>
    float MaxTotal() { float max = 0; for (int i = 0; i < count; i++) max = Mathf.Max(max, totals[i]); return max; }
    void Render(float maxMs)
    {
        // Created lazily. Point filtering keeps each one-pixel column sharp when the texture is
        // stretched.
        if (texture == null) { texture = new Texture2D(Columns, Height, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp }; pixels = new Color32[Columns * Height]; }
        for (int i = 0; i < pixels.Length; i++) pixels[i] = Background;
        // Grid lines every 10 ms below the scale top.
        for (int ms = 10; ms < maxMs; ms += 10) HLine(ToY(ms, maxMs), Grid);
        for (int c = 0; c < count; c++)
        {
            // s is the ring slot of the c-th oldest sample, and x right-aligns the data. With 100
            // samples, columns 140..239 are drawn and the newest is at 239.
            int s = (head - count + c + Columns) % Columns, x = Columns - count + c;
            // Sections stack upward from texture row 0, which is the bottom row in Unity texture
            // space.
            int bottom = 0; float acc = 0;
            for (int i = 0; i < sections.Length; i++)
            {
                // Negative timings are clamped so they cannot lower the stack.
                acc += Mathf.Max(0, values[s][i]);
                int top = ToY(acc, maxMs);
                for (int y = bottom; y < top; y++) pixels[y * Columns + x] = Palette[i % Palette.Length];
                // Keeps bottom from moving down when rounding makes a tiny section map to the same
                // row.
                bottom = Math.Max(bottom, top);
            }
            // The remainder up to the total is drawn grey, matching the legend's "other".
            int total = ToY(totals[s], maxMs);
            for (int y = bottom; y < total; y++) pixels[y * Columns + x] = OtherColor;
        }
        // Drawn last so the 16.7 ms and 33.3 ms reference lines stay on top of the bars.
        HLine(ToY(1000f / 60f, maxMs), Line60); HLine(ToY(1000f / 30f, maxMs), Line30);
        texture.SetPixels32(pixels); texture.Apply(false);
        dirty = false;
    }
    /// <summary>
    /// Maps milliseconds to rows 0..119. At a 40 ms scale, 20 ms gives RoundToInt(59.5), which is
    /// 60.
    /// </summary>
    static int ToY(float ms, float maxMs) => Mathf.Clamp(Mathf.RoundToInt(ms / maxMs * (Height - 1)), 0, Height - 1);
    void HLine(int y, Color32 color) { for (int x = 0; x < Columns; x++) pixels[y * Columns + x] = color; }
    /// <summary>
    /// Formats pairs as "key value", separated by three spaces, with a newline before every
    /// perLine-th entry. With perLine 2 the output is "a 1   b 2\nc 3".
    /// </summary>
    public static string Join(System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> pairs, int perLine)
    {
        var result = new System.Text.StringBuilder();
        int n = 0;
        foreach (var pair in pairs)
        {
            if (n > 0) result.Append(n % perLine == 0 ? "\n" : "   ");
            result.Append(pair.Key).Append(' ').Append(pair.Value);
            n++;
        }
        return result.ToString();
    }
}
public sealed class PlayerCraftPanel : MonoBehaviour
{
    /// <summary>
    /// Read with Volatile and bumped with Interlocked, because Receive and ResetSession consult it
    /// outside Update.
    /// </summary>
    public static int SessionGeneration => Volatile.Read(ref generation);
    static int generation;
    static PlayerCraftPanel instance;
    PlayerCraftStatus status;
    float receivedAt;
    Vector2 scroll;
    /// <summary>
    /// Captured at Awake and checked by Current, so a panel created under an earlier session or
    /// connection reports nothing.
    /// </summary>
    int sessionGeneration;
    long statusConnection;
    /// <summary>
    /// Fresh means active, with positive duration and elapsed time, and received within the last 3
    /// unscaled seconds.
    /// </summary>
    public static bool HasFreshProgress => Current is { Active: true, DurationSeconds: > 0, ElapsedSeconds: > 0 }
        && Time.unscaledTime - instance.receivedAt <= 3f;
    public static bool Completed => Current is { Phase: PlayerCraftPhase.Completed };
    /// <summary>
    /// Null unless connected, the building identity resolves, and both the generation and
    /// connection match. Every public read goes through here.
    /// </summary>
    public static PlayerCraftStatus Current => instance != null && GameClient.IsConnected
        && ClientLogin.TryGetBuildingIdentity(out _, out var connection) && instance.sessionGeneration == SessionGeneration
        && instance.statusConnection == connection ? instance.status : null;
    public static string DiagnosticSnapshot => Current is { } value
        ? FormattableString.Invariant($"phase={value.Phase};job={value.JobId};elapsed={value.ElapsedSeconds:R};duration={value.DurationSeconds:R};progress={value.Progress:R};age={Time.unscaledTime - instance.receivedAt:F2}")
        : "phase=none";
    const string ConstructionRecipePrefix = "construction:";
    void Awake() { sessionGeneration = SessionGeneration; statusConnection = ClientLogin.BuildingSessionGeneration; instance = this; }
    void OnDestroy() { ClientWindowLayout.Release("craft"); if (instance == this) instance = null; }
    /// <summary>
    /// Payloads from an old generation or another connection are dropped before decoding. At most
    /// 16 decoded statuses wait in the queue and extras are discarded. A FormatException is logged,
    /// while other exceptions propagate to the caller.
    /// </summary>
    public static void Receive(byte[] payload, int panelGeneration, long connection)
    {
        if (panelGeneration != SessionGeneration || !ClientLogin.TryGetBuildingIdentity(out _, out var live)
            || connection != live) return;
        try
        {
            var value = PlayerCraftStatus.Decode(payload);
            if (received.Count < 16) received.Enqueue((panelGeneration, connection, value));
        }
        catch (System.FormatException error) { UnityEngine.Debug.LogError("[PlayerCraftPanel] Rejected invalid crafting status: " + error.Message); }
    }
    /// <summary>
    /// Bumping the generation invalidates existing panels and any queued entries, and the queue is
    /// drained as well.
    /// </summary>
    public static void ResetSession()
    {
        Interlocked.Increment(ref generation);
        while (received.TryDequeue(out _)) { }
        ClientWindowLayout.Release("craft");
    }
    void Start() => GameClient.NetworkClient?.Send(new forever.Networking.NetworkPacket.NetworkPacket
    { PacketType = 60, PacketData = Array.Empty<byte>() });
    void Update()
    {
        // A panel from an older generation clears its status and ignores the queue.
        if (sessionGeneration != SessionGeneration) { status = null; return; }
        var connection = ClientLogin.BuildingSessionGeneration;
        if (statusConnection != connection) status = null;
        // Drains everything, keeping only entries for this generation and the live connection. The
        // last match wins and sets receivedAt.
        while (received.TryDequeue(out var value))
            if (value.Item1 == sessionGeneration && value.Item2 == connection
                && value.Item2 == ClientLogin.BuildingSessionGeneration)
            { status = value.Item3; statusConnection = value.Item2; receivedAt = Time.unscaledTime; }
    }
    static readonly System.Collections.Concurrent.ConcurrentQueue<(int Generation, long Connection, PlayerCraftStatus Value)> received = new();
    void OnGUI()
    {
        // A completed status is non-active; show it briefly after the job ends
        // so polling does not keep stale completion chrome on screen.
        if (UnitySceneManager.GameState != ForeverGameState.Play || Current == null
            || status.Phase == PlayerCraftPhase.None)
            return;
        // Inactive statuses such as Completed stay visible for 12 s after receipt.
        if (!status.Active && Time.unscaledTime - receivedAt > 12f) return;
        // Default placement and a 260x150 minimum size for the movable "craft" window.
        var rect = ClientWindowLayout.Apply("craft", new Rect(16, 85, 380, 190), new Vector2(260, 150));
        UiTheme.DrawPanel(rect, UiTheme.PanelBackground, true);
        GUI.Label(new Rect(rect.x + 8, rect.y + 2, rect.width - 16, 22), Localization.Ui("crafting"));
        GUILayout.BeginArea(new Rect(rect.x + 8, rect.y + 26, rect.width - 16, rect.height - 44));
        scroll = GUILayout.BeginScrollView(scroll);
        GUILayout.Label(Heading(status));
        GUILayout.Label(Localization.Ui("craft_" + status.Phase.ToString().ToLowerInvariant()));
        var bar = GUILayoutUtility.GetRect(10, 18, GUILayout.ExpandWidth(true));
        UiTheme.DrawPanel(bar, new Color(.05f, .1f, .06f), false);
        UiTheme.DrawPanel(new Rect(bar.x, bar.y, bar.width * status.Progress, bar.height), UiTheme.DimGreen, false);
        GUI.Label(bar, $"{status.Progress:P0}  ({status.ElapsedSeconds:0.0}/{status.DurationSeconds:0.0} s)");
        var multiline = new GUIStyle(GUI.skin.label) { wordWrap = true };
        GUILayout.Label(Localization.Ui("materials") + ": " + status.Inputs + " → " + status.Outputs, multiline);
        // An active job with no update for over 3 s is flagged as stale.
        if (status.Active && Time.unscaledTime - receivedAt > 3f) GUILayout.Label(Localization.Ui("craft_stale"));
        GUILayout.EndScrollView(); GUILayout.EndArea();
        ClientWindowLayout.DrawGrip(rect);
    }
    /// <summary>
    /// A "construction:" recipe is shown as the building name plus a construction-site tag.
    /// Otherwise it shows item ×cycles with the worksite, or the inventory label when there is no
    /// worksite. For example, "construction:hut" shows the localized "hut" building name.
    /// </summary>
    static string Heading(PlayerCraftStatus status)
    {
        var recipe = status.Recipe ?? "";
        if (recipe.StartsWith(ConstructionRecipePrefix, StringComparison.Ordinal))
            return Localization.Building(recipe.Substring(ConstructionRecipePrefix.Length))
                + " | " + Localization.Ui("construction_site");
        return Localization.Item(recipe) + " ×" + status.Cycles + " | "
            + (string.IsNullOrEmpty(status.Worksite) ? Localization.Ui("craft_context_inventory") : Localization.Item(status.Worksite));
    }
}
