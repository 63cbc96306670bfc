/*
 * Shows a draggable orthographic globe window built from server snapshots. Receive decodes a
 * snapshot into a static slot. Each Update takes the latest one, uploads its terrain bytes into a
 * small texture and handles toggling, dragging, arrow keys and right-click teleport picks.
 * UpdateProjection blits that terrain through the GlobeProjection material into a cached render
 * texture, paced and sized by the work budget. RebuildMarkerOverlay rasterizes markers for the
 * same view, and OnGUI draws everything. The view is kept as lat/lon in radians;
 * projectedLat/projectedLon record the view the cached image was drawn with, so picking, markers
 * and the player dot stay aligned with it.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using forever.Goap;
using forever.Networking.NetworkPacket;
using forever.RuntimeSupport;
using forever.Terrain;
using forever.Terrain.Unity;
using Newtonsoft.Json;
using UnityEngine;
using UnityLogger = forever.UnityLogger.UnityLogger;

/// <summary>
/// Displays position on an authoritative orthographic planetary terrain chart. A graphics blit
/// orients the cached terrain around the player; UI interaction never samples the planet.
/// </summary>
public class GlobeView : MonoBehaviour
{
    /// <summary>
    /// Static copy of Visible, set in Open and Close and resynced every Update, so other code can
    /// check it without a reference to this component.
    /// </summary>
    public static bool IsOpen { get; private set; }
    public static int ProjectionDraws { get; private set; }
    public static double LastProjectionSubmitMs { get; private set; }
    public int MarkerOverlayBuilds { get; private set; }
    public double LastMarkerOverlayBuildMs { get; private set; }
    /// <summary>
    /// Reports zero whenever labels are hidden, even if labels from the last overlay rebuild are
    /// still stored.
    /// </summary>
    public int VisibleMarkerLabels => showMarkers ? markerLabels.Count : 0;
    public bool HasTerrain => hasTexture;
    public int TerrainUploads { get; private set; }
    public int SnapshotsReceived { get; private set; }
    public int PlayerMarkers { get; private set; }
    public int SettlementMarkers { get; private set; }
    public int ProjectionTextureCreates { get; private set; }
    public double ViewLatitude => lat;
    public double ViewLongitude => lon;
    private static readonly Color NeonGreen = new(0.22f, 1f, 0.08f, 1f);
    public KinematicCharacterController.Examples.ExampleCharacterController Character;
    public bool Visible;
    public static KeyCode ToggleKey => KeyBindings.Get("globe");
    private Texture2D ground;
    private Texture2D pixel;
    private Material projection;
    private RenderTexture projected;
    private RenderTexture interactionProjection;
    private RenderTexture detailProjection;
    /// <summary>
    /// Receive and UpdateGlobe swap this with Interlocked.Exchange, so only the newest decoded
    /// snapshot waits here. A snapshot replaced before Update takes it is dropped.
    /// </summary>
    private static GlobeSnapshot incoming;
    private GlobeSnapshot snapshot = new();
    /// <summary>
    /// nextRequest is the unscaled time the next snapshot request may be sent. lastReply is when
    /// the last snapshot was taken in, which drives the stale status after 4 seconds.
    /// </summary>
    private float nextRequest, lastReply;
    private bool hasTexture;
    /// <summary>
    /// View centre in radians: lat is clamped to ±1.5 and lon is wrapped to [-π, π] in UpdateGlobe.
    /// </summary>
    private double lat, lon;
    private CursorLockMode savedLock;
    private bool savedVisible, dragging, autoOpen;
    private Vector2 lastMouse;
    private GUIStyle hintStyle;
    private GUIStyle markerStyle;
    private const string WindowId = "globe-map";
    private Rect window;
    /// <summary>
    /// Reused 512 × 512 pixel buffer for the marker overlay, cleared at the start of each rebuild.
    /// </summary>
    private readonly Color32[] overlayPixels = new Color32[512 * 512];
    private Texture2D markerOverlay;
    private readonly System.Collections.Generic.List<MarkerLabel> markerLabels = new();
    private readonly MapInteractionBudget overlayBudget = new();
    private readonly MapRenderWorkBudget workBudget = new();
    /// <summary>
    /// Set when a snapshot arrives, when the globe opens and after each reprojection; cleared only
    /// by RebuildMarkerOverlay.
    /// </summary>
    private bool overlayDirty = true;
    private bool showMarkers;
    /// <summary>
    /// NaN marks the cached projection as invalid: NaN never compares equal, so the unchanged-view
    /// check in UpdateProjection fails and a blit runs.
    /// </summary>
    private double projectedLat = double.NaN;
    private double projectedLon = double.NaN;

    /// <summary>
    /// Only I/O, JSON and text-decoding errors are caught and logged; in that case any pending
    /// snapshot stays in the slot untouched.
    /// </summary>
    public static void Receive(byte[] bytes)
    {
        try { Interlocked.Exchange(ref incoming, GlobeProtocol.Decode(bytes)); }
        catch (Exception ex) when (ex is System.IO.IOException or JsonException or System.Text.DecoderFallbackException)
        { UnityLogger.Warn("[Globe] Invalid snapshot: " + ex.Message); }
    }

    private void Awake()
    {
        // The slot is static, so a snapshot left over from an earlier instance is discarded.
        Interlocked.Exchange(ref incoming, null);
        if (Application.isBatchMode) { enabled = false; return; }
        // Because LoadRawTextureData needs exactly this format's raw size, a snapshot's terrain
        // must be 512 × 256 × 3 = 393,216 bytes. U repeats across the longitude seam; V clamps at
        // the poles.
        ground = new Texture2D(512, 256, TextureFormat.RGB24, false)
        { wrapModeU = TextureWrapMode.Repeat, wrapModeV = TextureWrapMode.Clamp,
          filterMode = FilterMode.Bilinear };
        var shader = Resources.Load<Shader>("GlobeProjection");
        // Without a usable shader the component disables itself before the pixel and overlay
        // textures exist.
        if (shader == null || !shader.isSupported) { UnityLogger.Error("[Globe] Projection shader unavailable."); enabled = false; return; }
        projection = new Material(shader);
        pixel = new Texture2D(1, 1); pixel.SetPixel(0, 0, Color.white); pixel.Apply();
        markerOverlay = new Texture2D(512, 512, TextureFormat.RGBA32, false)
        { name = "GlobeMarkerOverlay", wrapMode = TextureWrapMode.Clamp,
          filterMode = FilterMode.Bilinear };
        // "-globe open", "1" or "true" opens the globe once, as soon as a character motor is
        // available.
        string globe = RuntimePaths.Option(Environment.GetCommandLineArgs(), "-globe");
        autoOpen = globe == "open" || globe == "1" || globe == "true";
    }

    private void OnDisable() { Close(); }
    private void OnDestroy()
    {
        Close();
        Destroy(ground); Destroy(pixel); Destroy(projection); Destroy(markerOverlay);
        ReleaseProjection(interactionProjection);
        ReleaseProjection(detailProjection);
        Interlocked.Exchange(ref incoming, null);
    }

    public void Open()
    {
        // Does nothing if the globe is already visible or the world.geo permission is missing.
        if (Visible || !ClientPermissions.Has("world.geo")) return;
        ClientInputFocus.RememberCursor();
        IsOpen = Visible = true;
        // The cursor state saved here is what Close hands back to ClientInputFocus.RestoreCursor.
        savedLock = Cursor.lockState; savedVisible = Cursor.visible;
        Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
        // Zero makes the next Update send a snapshot request at once.
        nextRequest = 0f;
        overlayDirty = true;
        if (Character != null && Character.Motor != null)
        {
            // Centres the view on the character. WorldClock gives degrees, which are converted to
            // radians.
            var world = FloatingOrigin.ToWorldVector3(Character.Motor.TransientPosition);
            lat = WorldClock.Latitude(new Vec3d(world.x, world.y, world.z)) * Math.PI / 180.0;
            lon = WorldClock.Longitude(new Vec3d(world.x, world.y, world.z)) * Math.PI / 180.0;
        }
    }

    public void Close()
    {
        if (!Visible && !IsOpen) return;
        Visible = false; IsOpen = false; ClientInputFocus.RestoreCursor(savedLock, savedVisible); dragging = false;
        ClientWindowLayout.Release(WindowId);
    }

    /// <summary>
    /// Builds an orthonormal frame for a view centred at lat/lon with y as the pole: center is the
    /// surface normal, right points toward increasing longitude, and up is center × right. For
    /// example, lat = lon = 0 gives center (0,0,1), right (1,0,0) and up (0,1,0). Project, TryPick,
    /// RebuildMarkerOverlay and the shader vectors all use this frame, so they agree.
    /// </summary>
    private static void Basis(double lat, double lon,
        out Vec3d center, out Vec3d right, out Vec3d up)
    {
        center = new Vec3d(Math.Cos(lat) * Math.Sin(lon), Math.Sin(lat),
            Math.Cos(lat) * Math.Cos(lon));
        right = new Vec3d(Math.Cos(lon), 0, -Math.Sin(lon));
        up = new Vec3d(center.Y * right.Z - center.Z * right.Y,
            center.Z * right.X - center.X * right.Z,
            center.X * right.Y - center.Y * right.X);
    }

    private void Update()
    {
        long started = FrameTrace.Begin();
        // The finally block closes the MapData trace even if the update throws.
        try { UpdateGlobe(); }
        finally { FrameTrace.End(FramePhase.MapData, started); }
    }

    private void UpdateGlobe()
    {
        // Losing world.geo closes the globe on the very next frame.
        if (!ClientPermissions.Has("world.geo")) { Close(); return; }
        if (autoOpen && Character != null && Character.Motor != null) { autoOpen = false; Open(); }
        // The toggle and Escape keys work only when menus may switch and neither the radial menu
        // nor the world map is open.
        if (ClientInputFocus.CanSwitchMenus && !RadialMenu.ShowMenu && !WorldMap.IsOpen)
        {
            if (Input.GetKeyDown(ToggleKey)) { if (Visible) Close(); else Open(); }
            else if (Visible && Input.GetKeyDown(KeyCode.Escape)) Close();
        }
        IsOpen = Visible;
        // Takes the pending snapshot and leaves the slot empty.
        var next = Interlocked.Exchange(ref incoming, null);
        if (next != null)
        {
            SnapshotsReceived++;
            snapshot = next;
            SettlementMarkers = PlayerMarkers = 0;
            foreach (var marker in snapshot.Markers)
                if (marker.Settlement) SettlementMarkers++; else PlayerMarkers++;
            overlayDirty = true;
            lastReply = Time.unscaledTime;
            // Snapshots without terrain bytes update only markers and keep the old texture. After
            // an upload the bytes are dropped from the stored snapshot, and projectedLat is reset
            // to NaN so the new terrain is reprojected.
            if (next.Terrain.Length > 0)
            {
                ground.LoadRawTextureData(next.Terrain); ground.Apply(false, false);
                snapshot.Terrain = Array.Empty<byte>(); hasTexture = true; TerrainUploads++;
                projectedLat = double.NaN;
            }
        }
        if (!Visible) return;
        // Requests at most once per second while visible. The single payload byte is 1 until
        // terrain has been loaded, then 0.
        if (Time.unscaledTime >= nextRequest && GameClient.IsConnected)
        {
            nextRequest = Time.unscaledTime + 1f;
            GameClient.NetworkClient.Send(new NetworkPacket
            {
                PacketType = (int)PacketType.GlobeRequestSnapshot,
                Flags = (int)PacketFlags.Reliable,
                PacketData = new[]{ hasTexture ? (byte)0 : (byte)1 }
            });
        }
        // Ignore drag input while another panel is modal or the application lacks focus.
        var mouse = (Vector2)Input.mousePosition;
        bool inputBlocked = FeedbackPanel.IsOpen || FeedbackHistoryPanel.IsOpen
            || ClientWindowLayout.IsInteracting || !Application.isFocused;
        if (inputBlocked) dragging = false;
        else if (Input.GetMouseButtonDown(0) && InsideGlobe(mouse)) { dragging = true; lastMouse = mouse; }
        // Releasing the left button always ends a drag, even when input is blocked.
        if (!Input.GetMouseButton(0)) dragging = false;
        double previousLat = lat, previousLon = lon;
        // size is the globe radius in pixels, so dragging one radius turns the view one radian.
        // With a 300 px radius, a 150 px drag to the right lowers lon by 0.5.
        float size = GlobeRect().width * 0.5f;
        if (dragging)
        {
            var delta = mouse - lastMouse;
            lon -= delta.x / size; lat -= delta.y / size; lastMouse = mouse;
        }
        // Arrow keys turn the view at 1.2 radians per second of unscaled time, and not at all
        // while input is blocked.
        float step = inputBlocked ? 0f : Time.unscaledDeltaTime * 1.2f;
        if (Input.GetKey(KeyCode.LeftArrow)) lon -= step;
        if (Input.GetKey(KeyCode.RightArrow)) lon += step;
        if (Input.GetKey(KeyCode.UpArrow)) lat += step;
        if (Input.GetKey(KeyCode.DownArrow)) lat -= step;
        // ±1.5 radians is about ±85.9°.
        lat = Math.Max(-1.5, Math.Min(1.5, lat));
        // IEEERemainder wraps into [-π, π]; for example 3.5 becomes about -2.78.
        lon = Math.IEEERemainder(lon, 2.0 * Math.PI);
        // The picked point is sent as degrees with four decimals in invariant culture; for example
        // 0.5 rad becomes 28.6479.
        if (!inputBlocked && Input.GetMouseButtonDown(1) && TryPick(mouse, out double clickLat, out double clickLon))
            GameClient.SendChatBroadcast(string.Format(CultureInfo.InvariantCulture,
                "/tp geo {0:0.0000} {1:0.0000}", clickLat * 180 / Math.PI, clickLon * 180 / Math.PI));
        // Motion is reported before UpdateProjection so the budget can choose the interaction or
        // the detail texture for this frame.
        workBudget.ObserveMotion(Time.unscaledTime, lat != previousLat || lon != previousLon);
        UpdateProjection();
        bool wasShowingMarkers = showMarkers;
        // Holding a drag counts as a view change even when the mouse has not moved.
        bool viewChanged = dragging || lat != previousLat || lon != previousLon;
        showMarkers = overlayBudget.LabelsVisible(Time.unscaledTime, viewChanged);
        // A rebuild is requested when labels are shown over loaded terrain. It is forced when the
        // overlay is dirty or labels have just reappeared, and the budget decides whether it runs
        // now.
        if (overlayBudget.RefreshOverlay(Time.unscaledTime, showMarkers && hasTexture,
            overlayDirty || (!wasShowingMarkers && showMarkers))) RebuildMarkerOverlay();
    }

    /// <summary>
    /// Keeps two cached targets, one for interaction and one for detail, with a size chosen by the
    /// budget. A target is recreated when its width changes. Switching targets resets projectedLat
    /// so the switched-to texture is redrawn, and an unchanged view skips the blit.
    /// </summary>
    private void UpdateProjection()
    {
        if (!hasTexture || projection == null || !workBudget.ProjectionDue(Time.unscaledTimeAsDouble)) return;
        int size = workBudget.ProjectionSize(Time.unscaledTime, GlobeRect().width);
        bool interacting = workBudget.IsInteracting(Time.unscaledTime);
        RenderTexture target = interacting ? interactionProjection : detailProjection;
        if (target == null || target.width != size)
        {
            ReleaseProjection(target);
            target = new RenderTexture(size, size, 0, RenderTextureFormat.ARGB32)
            { name = "GlobeProjectionCache", filterMode = FilterMode.Bilinear,
              wrapMode = TextureWrapMode.Clamp };
            target.Create();
            if (interacting) interactionProjection = target; else detailProjection = target;
            ProjectionTextureCreates++;
        }
        if (projected != target) { projected = target; projectedLat = double.NaN; }
        if (lat == projectedLat && lon == projectedLon) return;
        long started = FrameTrace.Begin();
        Basis(lat, lon, out var center, out var right, out var up);
        projection.SetVector("_Center", new Vector4((float)center.X, (float)center.Y, (float)center.Z, 0));
        projection.SetVector("_Right", new Vector4((float)right.X, (float)right.Y, (float)right.Z, 0));
        projection.SetVector("_Up", new Vector4((float)up.X, (float)up.Y, (float)up.Z, 0));
        Graphics.Blit(ground, projected, projection);
        // Measures only CPU time to submit the blit, converted from Stopwatch ticks to
        // milliseconds.
        LastProjectionSubmitMs = (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency;
        ProjectionDraws++;
        projectedLat = lat; projectedLon = lon;
        // Markers must be re-rasterized for the new view.
        overlayDirty = true;
        workBudget.RecordProjection(Time.unscaledTimeAsDouble);
    }

    private static void ReleaseProjection(RenderTexture texture)
    {
        if (texture == null) return;
        // Frees the GPU surface before destroying the object.
        texture.Release();
        Destroy(texture);
    }

    private Rect GlobeRect()
    {
        // The largest square that fits the window with 8 px side margins, a 28 px title band and
        // 48 px under it, at least 1 px. An 800 × 600 window gives min(784, 524) = 524. Before the
        // first OnGUI the window rect is empty, so this is 1.
        float diameter = Mathf.Max(1f, Mathf.Min(window.width - 16f, window.height - 76f));
        return new Rect(window.center.x - diameter * 0.5f, window.y + 28f, diameter, diameter);
    }

    private bool InsideGlobe(Vector2 mouse)
    {
        Rect g = GlobeRect();
        // Input.mousePosition has its origin at the bottom left and GUI rects at the top left, so
        // y is flipped with Screen.height.
        Vector2 local = new Vector2(mouse.x - g.center.x, Screen.height - mouse.y - g.center.y);
        return local.sqrMagnitude <= g.width * g.width * 0.25f;
    }

    private bool TryPick(Vector2 mouse, out double pickLat, out double pickLon)
    {
        pickLat = pickLon = 0;
        if (!hasTexture) return false;
        Rect g = GlobeRect();
        // Maps the mouse to unit-disc coordinates, with x to the right and y upward, so points
        // outside the disc return false.
        double x = (mouse.x - g.center.x) / (g.width * 0.5f);
        double y = (Screen.height - mouse.y - g.center.y) / -(g.height * 0.5f);
        double d = x * x + y * y;
        if (d > 1) return false;
        // Uses the view the cached image was drawn with, so the pick matches what is on screen.
        Basis(projected != null ? projectedLat : lat, projected != null ? projectedLon : lon,
            out var center, out var right, out var up);
        // z is how far the sphere point lies toward the viewer. A click at the centre gives x = y
        // = 0, so n equals center and the view's own lat/lon is returned.
        double z = Math.Sqrt(1 - d);
        double nx = center.X * z + right.X * x + up.X * y;
        double ny = center.Y * z + right.Y * x + up.Y * y;
        double nz = center.Z * z + right.Z * x + up.Z * y;
        // The clamp keeps rounding from pushing ny outside asin's domain. atan2(nx, nz) inverts
        // the longitude in Basis.
        pickLat = Math.Asin(Math.Max(-1, Math.Min(1, ny)));
        pickLon = Math.Atan2(nx, nz);
        return true;
    }

    /// <summary>
    /// Projects the direction of a world position onto the globe rect. It returns false on the far
    /// hemisphere, and GUI y grows downward, hence the minus.
    /// </summary>
    private static bool Project(double lat, double lon, Vector3 world, Rect g, out Vector2 screen)
    {
        Basis(lat, lon, out var ground, out var right, out var up);
        var n = world.normalized;
        double dot = n.x * ground.X + n.y * ground.Y + n.z * ground.Z;
        double v = n.x * right.X + n.y * right.Y + n.z * right.Z;
        double u = n.x * up.X + n.y * up.Y + n.z * up.Z;
        screen = new Vector2((float)(g.center.x + v * g.width * 0.5), (float)(g.center.y - u * g.height * 0.5));
        return dot > 0;
    }

    private void OnGUI()
    {
        if (!Visible) return;
        // By default the window sits 18% / 12% in from the top left and covers 64% × 76% of the
        // screen, with a 360 × 360 minimum size.
        window = ClientWindowLayout.Apply(WindowId,
            new Rect(Screen.width * 0.18f, Screen.height * 0.12f,
                Screen.width * 0.64f, Screen.height * 0.76f), new Vector2(360f, 360f));
        UiTheme.DrawPanel(window, UiTheme.PanelBackground, true);
        GUI.Label(new Rect(window.x + 8f, window.y, window.width - 48f, 22f), Localization.Ui("globe_title"));
        // Returns right away so nothing is drawn after closing.
        if (GUI.Button(new Rect(window.xMax - 28f, window.y + 2f, 24f, 20f), "×")) { Close(); return; }
        ClientWindowLayout.DrawGrip(window);
        // The work budget can skip GUI passes; skipped passes still draw the frame and title
        // above.
        if (!workBudget.TryRepaint(Time.frameCount, Event.current.type == EventType.Repaint)) return;
        long started = FrameTrace.Begin();
        try { DrawGlobe(); }
        finally { FrameTrace.End(FramePhase.MapRender, started); }
    }

    private void DrawGlobe()
    {
        #pragma warning disable CS0618 // IMGui is the selected legacy-capable client UI stack.
        // Styles are created lazily here because GUI.skin is available only inside OnGUI.
        if (hintStyle == null)
        {
            hintStyle = new GUIStyle(GUI.skin.label) { fontSize = 14, wordWrap = true,
                alignment = TextAnchor.MiddleCenter, normal = { textColor = NeonGreen } };
            markerStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, richText = false,
                normal = { textColor = Color.white } };
        }
        Rect g = GlobeRect();
        // Only Repaint events draw the texture; the blit itself happens in Update.
        if (projected != null && Event.current.type == EventType.Repaint)
            GUI.DrawTexture(g, projected); // Submit current GPU texture; never rebuild every render pass.
        if (showMarkers && hasTexture)
        {
            GUI.DrawTexture(g, markerOverlay);
            GUI.BeginGroup(g);
            foreach (var label in markerLabels)
            {
                var item = label;
                // Label positions are normalized overlay coordinates scaled to the rect. Each
                // label sits 8 px right of its marker, and x is clamped so the 220 px label stays
                // inside the globe.
                GUI.Label(new Rect(Mathf.Clamp(item.Position.x * g.width + 8f, 0f,
                    Mathf.Max(0f, g.width - 220f)), item.Position.y * g.height - 10f, 220f, 22f),
                    item.Name, markerStyle);
            }
            GUI.EndGroup();
        }
        if (Character != null && Character.Motor != null)
        {
            var origin = FloatingOrigin.ToWorldVector3(Character.Motor.TransientPosition);
            // Drawn with the same view as the cached image. An 8 px green dot over an 11 px black
            // one gives an outline, and the dot is hidden on the far side.
            if (Project(projected != null ? projectedLat : lat, projected != null ? projectedLon : lon,
                origin, g, out var dot)) { Dot(dot, 11f, Color.black); Dot(dot, 8f, NeonGreen); }
        }
        GUI.Label(new Rect(window.x + 8f, window.yMax - 44f, window.width - 24f, 40f),
            string.Format(Localization.Ui("globe_window_hint"), ToggleKey), hintStyle);
        // Priority is: any error other than "preparing" shows failed, then missing terrain shows
        // loading, then more than 4 s since the last snapshot shows stale, and otherwise nothing.
        string status = !string.IsNullOrEmpty(snapshot.Error) && snapshot.Error != "preparing"
            ? Localization.Ui("globe_failed")
            : (!hasTexture ? Localization.Ui("globe_loading")
            : (Time.unscaledTime - lastReply > 4f ? Localization.Ui("globe_stale") : ""));
        if (status.Length > 0) GUI.Label(new Rect(g.x, g.y, g.width, 26f), status, hintStyle);
        #pragma warning restore CS0618
    }

    /// <summary>
    /// Rasterizes every front-facing marker into the 512 × 512 buffer using the view of the cached
    /// projection and collects up to 64 name labels. Dots are drawn for all markers, even past the
    /// label cap.
    /// </summary>
    private void RebuildMarkerOverlay()
    {
        long started = Stopwatch.GetTimestamp();
        Array.Clear(overlayPixels, 0, overlayPixels.Length);
        markerLabels.Clear();
        Rect g = new(0, 0, 512, 512);
        Basis(projected != null ? projectedLat : lat, projected != null ? projectedLon : lon,
            out var center, out var right, out var up);
        foreach (var marker in snapshot.Markers)
        {
            Vector3 n = new Vector3((float)marker.X, (float)marker.Y, (float)marker.Z).normalized;
            if (n.x * center.X + n.y * center.Y + n.z * center.Z <= 0) continue;
            // u and v run from 0 to 1 with v measured from the top. A marker at the view centre
            // gives u = v = 0.5, which maps to pixel (256, 256).
            float u = (float)(0.5 + (n.x * right.X + n.y * right.Y + n.z * right.Z) * 0.5);
            float v = (float)(0.5 - (n.x * up.X + n.y * up.Y + n.z * up.Z) * 0.5);
            int cx = Mathf.RoundToInt(u * (g.width - 1f));
            // Uses 1 - v because Texture2D rows start at the bottom.
            int cy = Mathf.RoundToInt((1f - v) * (g.height - 1f));
            // Settlements get a yellow disc of radius 3 and other markers a white disc of radius
            // 2, clipped at the texture edges.
            int radius = marker.Settlement ? 3 : 2;
            Color32 color = marker.Settlement ? Color.yellow : Color.white;
            for (int dy = -radius; dy <= radius; dy++)
                for (int dx = -radius; dx <= radius; dx++)
                {
                    int px = cx + dx, py = cy + dy;
                    if (dx * dx + dy * dy <= radius * radius && px >= 0 && px < 512 && py >= 0 && py < 512)
                        overlayPixels[py * 512 + px] = color;
                }
            if (markerLabels.Count < 64)
                markerLabels.Add(new MarkerLabel { Position = new Vector2(u, v), Name = marker.Name });
        }
        markerOverlay.SetPixels32(overlayPixels);
        markerOverlay.Apply(false, false);
        overlayDirty = false;
        MarkerOverlayBuilds++;
        LastMarkerOverlayBuildMs = (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency;
    }

    /// <summary>
    /// Position is in normalized overlay coordinates with a top-left origin.
    /// </summary>
    private struct MarkerLabel { public Vector2 Position; public string Name; }

    private void Dot(Vector2 p, float size, Color color)
    {
        // A border radius of half the size turns the white pixel into a tinted circle.
        GUI.DrawTexture(new Rect(p.x - size * 0.5f, p.y - size * 0.5f, size, size), pixel,
            ScaleMode.StretchToFill, false, 0, color, 0, size * 0.5f);
    }
}
