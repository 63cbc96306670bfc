/*
 * Opening the map frees the cursor and stores its previous state; closing cancels any sampling and
 * gives that state back. Each Update reads zoom and pan input, compares the wanted view with the
 * frame the current texture was sampled for, and, when the budget allows, starts a background task
 * that colours one pixel per projected surface point. FinishSampling copies a completed result
 * into the texture on the main thread. OnGUI draws that texture shifted and scaled to the live
 * centre and zoom. It then overlays explored settlements, remote players and a heading arrow for
 * the character.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using KinematicCharacterController.Examples;
using forever.RuntimeSupport;
using forever.RuntimeSupport.Unity;
using forever.LiveState;
using forever.Terrain;
using forever.Terrain.Unity;
using forever.Goap.Protocol;
using static UiTheme;
using static ClientInputFocus;
using static Localization;

/// <summary>
/// Mittabstandstreue Kartenprojektion um einen verschiebbaren Mittelpunkt. Die Oberfläche
/// wird im Hintergrund in eine quadratische Textur abgetastet; Zoom und Verschieben
/// erfolgen per Mausrad, Bildtasten, WASD und Ziehen.
/// </summary>
public class WorldMap : MonoBehaviour
{
    public ExampleCharacterController Character;
    public Camera ViewCamera;
    public Minimap MinimapView;
    public bool Visible;

    public const float MinViewRadius = 200f;
    public const float DefaultViewRadius = 1500f;
    /// <summary>
    /// This is the distance in metres from the map centre to the edge of the square map. Zoom
    /// multiplies it, and every Update clamps it with MapViewLimits.
    /// </summary>
    public float ViewRadius = 1500f;
    /// <summary>
    /// Each scroll notch multiplies ViewRadius by 1.25 to the power of minus the scroll amount. One
    /// notch up from 1500 gives 1200; one notch down gives 1875.
    /// </summary>
    private const float ZoomStep = 1.25f;
    /// <summary>
    /// A change in exploration alone triggers a resample at most once per this many seconds.
    /// </summary>
    private const float FogRebuildSeconds = 1f;

    private Texture2D ground, pixel, arrow;
    private Task<Color32[]> pending;
    private CancellationTokenSource samplingCancellation;
    /// <summary>
    /// This describes the task in flight. textureFrame describes what the ground texture currently
    /// shows, and OnGUI projects with textureFrame so overlays line up with the image while a newer
    /// sample runs.
    /// </summary>
    private Frame pendingFrame;
    private Frame textureFrame;
    private bool hasTexture;
    private GUIStyle labelStyle, hintStyle;
    private Rect window;
    private Vector3 mapCenter;
    private bool centerReady;
    private bool dragging;
    private bool savedVisible;
    private CursorLockMode savedLock;
    private Vector2 lastMouse;
    /// <summary>
    /// The initial value lies far in the past, so the first fog-driven rebuild is not held back by
    /// FogRebuildSeconds.
    /// </summary>
    private float lastBuild = -999f;
    private readonly MapRenderWorkBudget workBudget = new MapRenderWorkBudget();
    private const string WindowId = "world-map";
    public static KeyCode ToggleKey => KeyBindings.Get("map");
    public static bool IsOpen { get; private set; }
    public bool HasTexture => hasTexture;
    public Vector3 MapCenter => mapCenter;
    private static readonly Color32 Outside = new(0, 0, 0, 255);
    private static readonly Color NeonGreen = new(0.22f, 1f, 0.08f, 1f);

    /// <summary>
    /// Holds everything the background sampler needs. Being a struct, it is copied into the task,
    /// so the worker never reads fields the main thread keeps changing. East and North are unit
    /// tangents at Center. Radius is the view radius and SphereRadius the planet radius, both in
    /// metres.
    /// </summary>
    private struct Frame
    {
        public Vector3 Center, East, North;
        public float Radius, SphereRadius;
        public int FogVersion, Size;
        public bool HydrologyReady;
    }

    private void Awake()
    {
        // This is the initial texture. FinishSampling resizes it whenever a finished frame has a
        // different Size.
        ground = new Texture2D(256, 256, TextureFormat.RGBA32, false)
        { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        pixel = new Texture2D(1, 1);
        pixel.SetPixel(0, 0, Color.white);
        pixel.Apply();
        arrow = Minimap.CreateArrow(32);
        // The -worldMap option opens the map at start for "open", "1" or "true". -worldMapRadius
        // sets the initial zoom, parsed with invariant culture and floored at MinViewRadius.
        if (RuntimePaths.Option(Environment.GetCommandLineArgs(), "-worldMap") is "open" or "1" or "true") Open();
        if (float.TryParse(RuntimePaths.Option(Environment.GetCommandLineArgs(), "-worldMapRadius"),
            NumberStyles.Float, CultureInfo.InvariantCulture, out float radius))
            ViewRadius = Mathf.Max(MinViewRadius, radius);
    }

    public void Open()
    {
        if (Visible) return;
        // The lock state and visibility are also kept locally so that Close can pass them to
        // RestoreCursor.
        RememberCursor();
        savedLock = Cursor.lockState;
        savedVisible = Cursor.visible;
        IsOpen = Visible = true;
        ConsumeGameplayFrame();
        // Without a character, centerReady stays false, and Update centres the map on the
        // character once one appears.
        centerReady = Character != null && Character.Motor != null;
        if (centerReady) mapCenter = FloatingOrigin.ToWorldVector3(Character.Motor.TransientPosition);
        Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
    }

    public void Close()
    {
        // Close returns early only when both flags are already false, so it still runs when just
        // one of them is set.
        if (!Visible && !IsOpen) return;
        IsOpen = Visible = dragging = false;
        // Cancelling lets a running sample stop early. FinishSampling then drops its result
        // because cancellation was requested.
        samplingCancellation?.Cancel();
        ConsumeGameplayFrame();
        ClientWindowLayout.Release(WindowId);
        RestoreCursor(savedLock, savedVisible);
    }

    private void OnDisable() => Close();
    private void OnDestroy()
    {
        Close();
        samplingCancellation?.Cancel();
        samplingCancellation?.Dispose();
        Destroy(ground);
        Destroy(pixel);
        Destroy(arrow);
    }

    private void Update()
    {
        // These branches reconcile changes to the public Visible field made from outside. The flag
        // is first put back to its old value so that Open or Close passes its own checks and runs
        // the full cursor handling.
        if (Visible && !IsOpen)
        {
            Visible = false;
            Open();
        }
        else if (!Visible && IsOpen)
        {
            Visible = true;
            Close();
        }

        // The toggle key and Escape are honoured only when menus may switch and neither the radial
        // menu nor the globe view is open. The toggle key takes precedence over Escape.
        if (CanSwitchMenus && !RadialMenu.ShowMenu && !GlobeView.IsOpen)
        {
            if (Input.GetKeyDown(ToggleKey)) { if (Visible) Close(); else Open(); }
            else if (Visible && Input.GetKeyDown(KeyCode.Escape)) Close();
        }
        IsOpen = Visible;
        if (Character == null || Character.Motor == null) return;
        // Hiding the map cancels any sample and collects the task once it has completed, so no
        // result is applied while the map is closed.
        if (!Visible) { samplingCancellation?.Cancel(); FinishSampling(); return; }
        PlanetTerrain terrain = MapManager.Terrain;
        if (terrain == null) return;
        float sphereRadius = (float)terrain.Parameters.Radius;
        float scroll = 0f;
        // Wheel zoom counts only while the pointer is over the map square. The mouse y is flipped
        // from Unity's bottom-left origin to GUI's top-left origin. Page Up and Page Down each add
        // one notch wherever the pointer is.
        if (!HasKeyboardModal && !ClientWindowLayout.IsInteracting)
        {
            Rect contentRect = MapRect();
            if (contentRect.Contains(new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y)))
                scroll = Input.mouseScrollDelta.y;
            if (Input.GetKeyDown(KeyCode.PageUp)) scroll += 1f;
            if (Input.GetKeyDown(KeyCode.PageDown)) scroll -= 1f;
        }
        if (scroll != 0f) ViewRadius *= Mathf.Pow(ZoomStep, -scroll);
        ViewRadius = MapViewLimits.Clamp(ViewRadius, sphereRadius);

        Vector3 position = FloatingOrigin.ToWorldVector3(Character.Motor.TransientPosition);
        if (!centerReady) { mapCenter = position; centerReady = true; }
        Vector3 previousCenter = mapCenter;
        Pan(sphereRadius);
        // Motion is reported when panning moved the centre or the zoom changed. This lets the
        // budget tell active interaction from a still view.
        workBudget.ObserveMotion(Time.unscaledTime, mapCenter != previousCenter || scroll != 0f);
        // While the user is interacting, a running 256-pixel sample is cancelled rather than left
        // to finish.
        if (pending != null && pendingFrame.Size == 256 && workBudget.IsInteracting(Time.unscaledTime))
            samplingCancellation.Cancel();
        FinishSampling();
        // A new sample is wanted in any of these cases: there is no texture; hydrology appeared or
        // vanished; zoom differs by more than 1 %; the centre moved more than 1 % of the view
        // radius; the budget now wants another resolution; or exploration changed and at least
        // FogRebuildSeconds have passed since the last build. At ViewRadius 1500, for example, a
        // 15 m pan keeps the texture and a 16 m pan does not.
        bool wantsNew = !hasTexture
            || textureFrame.HydrologyReady != (terrain.Hydrology != null)
            || Mathf.Abs(textureFrame.Radius / ViewRadius - 1f) > 0.01f
            || Vector3.Distance(mapCenter, textureFrame.Center) > ViewRadius * 0.01f
            || textureFrame.Size != workBudget.SampleSize(Time.unscaledTime)
            || (textureFrame.FogVersion != ClientExploration.Version && Time.unscaledTime - lastBuild >= FogRebuildSeconds);
        if (!workBudget.TryStartSample(Time.unscaledTime, pending != null, wantsNew, hasTexture ? textureFrame.Size : 0)) return;
        lastBuild = Time.unscaledTime;

        // East is up × north, giving the tangent basis that both SampleGround and MapCoordinates
        // project with.
        Vector3 up = mapCenter.normalized;
        Vector3 north = Minimap.NorthAt(mapCenter);
        Frame frame = new Frame
        {
            Center = mapCenter, North = north, East = Vector3.Cross(up, north).normalized,
            Radius = ViewRadius, SphereRadius = sphereRadius,
            FogVersion = ClientExploration.Version,
            Size = workBudget.SampleSize(Time.unscaledTime),
            HydrologyReady = terrain.Hydrology != null
        };
        // The fog snapshot is captured here on the main thread and handed to the worker, which
        // never calls ClientExploration itself.
        ClientExploration.Snapshot fog = ClientExploration.Capture();
        pendingFrame = frame;
        samplingCancellation = new CancellationTokenSource();
        CancellationToken cancellation = samplingCancellation.Token;
        // The token goes to Task.Run, so a cancel before start skips the work. It is also passed
        // on to the sampler.
        pending = System.Threading.Tasks.Task.Run(() => SampleGround(terrain, fog, frame, cancellation), cancellation);
    }

    private void FinishSampling()
    {
        // Nothing happens until the task has completed in some state. The texture is only touched
        // here, on the main thread.
        if (pending == null || !pending.IsCompleted) return;
        // A result is applied only if the task ran to completion, no cancel was requested and the
        // map is still visible. A cancelled result is dropped silently; a faulted one logs its
        // base exception.
        if (pending.Status == TaskStatus.RanToCompletion && !samplingCancellation.IsCancellationRequested && Visible)
        {
            if (ground.width != pendingFrame.Size) ground.Reinitialize(pendingFrame.Size, pendingFrame.Size);
            ground.SetPixels32(pending.Result);
            // Apply(false) uploads the pixels without rebuilding mipmaps; the texture was created
            // without any.
            ground.Apply(false);
            textureFrame = pendingFrame;
            hasTexture = true;
        }
        else if (pending.IsFaulted)
            Debug.LogError("[WorldMap] Surface sampling failed: " + pending.Exception?.GetBaseException().Message);
        // Task and token source are cleared in every completed case, so the next start begins
        // fresh.
        pending = null;
        samplingCancellation.Dispose();
        samplingCancellation = null;
    }

    private Rect MapRect()
    {
        // The map is the largest square that fits the window after 16 px of side margin and 76 px
        // for the title and hint rows, and never smaller than 1 px. An 800×600 window, for
        // example, gives min(784, 524) = 524.
        float size = Mathf.Max(1f, Mathf.Min(window.width - 16f, window.height - 76f));
        return new Rect(window.center.x - size * 0.5f, window.y + 28f, size, size);
    }

    private void Pan(float sphereRadius)
    {
        // Dragging stops and input is ignored while a keyboard modal is open, ClientWindowLayout
        // reports an interaction, or the application lacks focus.
        if (HasKeyboardModal
            || ClientWindowLayout.IsInteracting || !Application.isFocused)
        {
            dragging = false;
            return;
        }
        Vector2 mouse = new(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
        Rect contentRect = MapRect();
        // A drag starts only when the button is pressed inside the map. It ends when the button is
        // released anywhere.
        if (Input.GetMouseButtonDown(0) && contentRect.Contains(mouse)) { dragging = true; lastMouse = mouse; }
        if (!Input.GetMouseButton(0)) dragging = false;
        float right = (Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f);
        float forward = (Input.GetKey(KeyCode.W) ? 1f : 0f) - (Input.GetKey(KeyCode.S) ? 1f : 0f);
        MapInteractionBudget.NormalizePan(ref right, ref forward);
        Vector2 metres = new(right, forward);
        // Keys pan ViewRadius metres per second, so panning speed scales with zoom. At 1500 m and
        // 1/60 s per frame, that is 25 m per frame.
        metres *= ViewRadius * Time.unscaledDeltaTime;
        if (dragging)
        {
            // 2 * ViewRadius entspricht der gesamten quadratischen Kartenbreite.
            Vector2 mouseDelta = mouse - lastMouse;
            // The x delta is negated so that dragging right moves the view west. Screen y grows
            // downward, so a downward drag pans north. A 500 px wide map at 1500 m gives 6 m per
            // pixel.
            metres += new Vector2(-mouseDelta.x, mouseDelta.y) * (2f * ViewRadius / contentRect.width);
            lastMouse = mouse;
        }
        if (metres.sqrMagnitude == 0f) return;
        Vector3 up = mapCenter.normalized;
        Vector3 north = Minimap.NorthAt(mapCenter);
        Vector3 offset = Vector3.Cross(up, north).normalized * metres.x + north * metres.y;
        // The tangent offset becomes an arc angle capped at 0.1 rad per frame. The centre is then
        // rotated along that great circle and kept exactly at the sphere radius.
        float angle = Mathf.Min(offset.magnitude / sphereRadius, 0.1f);
        mapCenter = (up * Mathf.Cos(angle) + offset.normalized * Mathf.Sin(angle)) * sphereRadius;
    }

    private static Color32[] SampleGround(PlanetTerrain terrain, ClientExploration.Snapshot fog, Frame frame, CancellationToken cancellation)
    {
        Vector3 up = frame.Center.normalized;
        // Each pixel centre maps to the range -1 to 1 on both axes. Its distance from the middle
        // times frame.Radius gives the ground distance, and that distance over the planet radius
        // gives the angle from the centre. With Radius 1500, a corner pixel lies about 2121 m
        // away.
        return MapRenderWorkBudget.Sample(frame.Size, cancellation, (x, y) =>
        {
            // SetPixels32 fills rows from the bottom, so y rising toward North puts north at the
            // top of the drawn image.
            float dy = (y + 0.5f) / frame.Size * 2f - 1f;
            float dx = (x + 0.5f) / frame.Size * 2f - 1f;
            double radial = Math.Sqrt(dx * dx + dy * dy) * frame.Radius;
            double angle = radial / frame.SphereRadius;
            // Pixels beyond the antipode have no surface point and are painted black.
            if (angle > Math.PI) return Outside;
            // At the exact centre the direction is undefined, so it falls back to zero and the
            // pixel samples the centre itself.
            Vector3 direction = radial > 0.001 ? (frame.East * dx + frame.North * dy).normalized : Vector3.zero;
            Vector3 world = up * (float)Math.Cos(angle) + direction * (float)Math.Sin(angle);
            Vec3d point = new(world.x, world.y, world.z);
            // Unexplored points get the fog colour without any terrain lookup.
            if (fog != null && !fog.IsExplored(point)) return Minimap.FogColor;
            TerrainSample sample = TerrainMapColor.Sample(terrain, point);
            return new Color32(ToByte(sample.R), ToByte(sample.G), ToByte(sample.B), 255);
        });
    }

    /// <summary>
    /// Rounds and clamps a 0–1 channel to a byte. For example, 0.2 becomes 51, -0.1 becomes 0 and
    /// 1.2 becomes 255.
    /// </summary>
    private static byte ToByte(float v) => (byte)Mathf.Clamp(Mathf.RoundToInt(v * 255f), 0, 255);

    /// <summary>
    /// This inverts SampleGround's projection and returns a position in frame units, where ±1 is
    /// the texture edge. The great-circle angle times the sphere radius, divided by the view
    /// radius, gives the scaled distance. The direction comes from the tangent's East and North
    /// components. The centre and its antipode have no tangent and return zero.
    /// </summary>
    private static Vector2 MapCoordinates(Frame frame, Vector3 world)
    {
        Vector3 up = frame.Center.normalized;
        Vector3 point = world.normalized;
        float cosine = Mathf.Clamp(Vector3.Dot(up, point), -1f, 1f);
        Vector3 tangent = point - up * cosine;
        if (tangent.sqrMagnitude < 1e-12f) return Vector2.zero;
        tangent.Normalize();
        float scaledDistance = Mathf.Acos(cosine) * frame.SphereRadius / frame.Radius;
        return new Vector2(Vector3.Dot(tangent, frame.East), Vector3.Dot(tangent, frame.North)) * scaledDistance;
    }

    private void OnGUI()
    {
        if (!Visible) return;
        // The default window covers 64 % by 76 % of the screen, with a minimum size of 360 by 360.
        window = ClientWindowLayout.Apply(WindowId, new Rect(Screen.width * 0.18f, Screen.height * 0.12f,
            Screen.width * 0.64f, Screen.height * 0.76f), new Vector2(360f, 360f));
        DrawPanel(window, PanelBackground, true);
        GUI.Label(new Rect(window.x + 8f, window.y, window.width - 48f, 22f), Ui("world_map_title"));
        if (GUI.Button(new Rect(window.xMax - 28f, window.y + 2f, 24f, 20f), "×")) { Close(); return; }
        ClientWindowLayout.DrawGrip(window);
        // Title, close button and grip are handled on every event so they stay usable. The map
        // content waits for the repaint budget, a texture and a character.
        if (!workBudget.TryRepaint(Time.frameCount, Event.current.type == EventType.Repaint)
            || !hasTexture || Character == null || Character.Motor == null) return;
        if (labelStyle == null)
        {
            labelStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, normal = { textColor = Color.white } };
            hintStyle = new GUIStyle(GUI.skin.label) { fontSize = 14, wordWrap = true, alignment = TextAnchor.MiddleCenter, normal = { textColor = NeonGreen } };
        }

        Rect rect = MapRect();
        GUI.BeginGroup(rect);
        rect = new Rect(0f, 0f, rect.width, rect.height);
        Frame frame = textureFrame;
        // The view may have moved or zoomed since the texture was sampled. The live centre's
        // position in textureFrame and the ratio of the two radii shift and scale the image to
        // follow the view. A texture sampled at 1500 m while zoomed to 1200 m is drawn 1.25 times
        // the map width.
        Vector2 center = MapCoordinates(frame, mapCenter);
        float visibleHalfSpan = frame.Radius / ViewRadius;
        Vector2 imageCenter = rect.center + new Vector2(-center.x, center.y) * (rect.width * 0.5f * visibleHalfSpan);
        float imageSize = rect.width * visibleHalfSpan;
        // Projects a world point to GUI pixels with the same offset and scale. The y component is
        // negated because GUI y grows downward.
        Vector2 Project(Vector3 world)
        {
            Vector2 @as = MapCoordinates(frame, world);
            return new Vector2(imageCenter.x + @as.x * imageSize * 0.5f, imageCenter.y - @as.y * imageSize * 0.5f);
        }
        // Fog colour fills the square first, so areas a shifted or shrunken image leaves uncovered
        // still look unexplored.
        GUI.DrawTexture(rect, pixel, ScaleMode.StretchToFill, false, 0f, Minimap.FogColor, 0f, 0f);
        GUI.DrawTexture(new Rect(imageCenter.x - imageSize * 0.5f, imageCenter.y - imageSize * 0.5f, imageSize, imageSize), ground);

        foreach (SettlementView view in GoapClientView.Settlements)
        {
            Vector3 world = new((float)view.Center.X, (float)view.Center.Y, (float)view.Center.Z);
            if (!ClientExploration.IsExplored(world)) continue;
            Vector2 point = Project(world);
            if (!rect.Contains(point)) continue;
            uint rgba = view.ColorRgba;
            // The packed colour holds red in the highest byte. A 9 px black dot behind a 7 px
            // coloured one gives each settlement a 1 px outline.
            Color color = new((rgba >> 24 & 255u) / 255f, (rgba >> 16 & 255u) / 255f, (rgba >> 8 & 255u) / 255f, 1f);
            Dot(point, 9f, Color.black);
            Dot(point, 7f, color);
            GUI.Label(new Rect(point.x + 7f, point.y - 9f, 220f, 20f), view.Name, labelStyle);
        }
        foreach (NetEntityUpdateHandler.RemoteEntity remote in NetEntityUpdateHandler.RemotePlayers())
        {
            Vector3 world = FloatingOrigin.ToWorldVector3(remote.Position);
            if (!ClientExploration.IsExplored(world)) continue;
            Vector2 point = Project(world);
            if (rect.Contains(point)) Dot(point, 6f, Color.white);
        }
        Vector3 characterPosition = FloatingOrigin.ToWorldVector3(Character.Motor.TransientPosition);
        Vector3 characterUp = characterPosition.normalized;
        Vector3 facing = ViewCamera != null ? ViewCamera.transform.forward : Character.Motor.CharacterForward;
        // The facing is projected onto the local tangent plane. A point ahead by at least 1 m, or
        // 1 % of the sample radius, is then projected so the arrow follows the map's own
        // directions.
        facing = (facing - characterUp * Vector3.Dot(facing, characterUp)).normalized;
        Vector2 playerPoint = Project(characterPosition);
        Vector2 headPoint = Project(characterPosition + facing * Mathf.Max(1f, frame.Radius * 0.01f));
        // Atan2 of dx and -dy gives degrees clockwise from screen up, which RotateAroundPivot
        // expects. The GUI matrix is restored right after drawing.
        float angle = Mathf.Atan2(headPoint.x - playerPoint.x, playerPoint.y - headPoint.y) * Mathf.Rad2Deg;
        Matrix4x4 previousMatrix = GUI.matrix; GUIUtility.RotateAroundPivot(angle, playerPoint);
        GUI.DrawTexture(new Rect(playerPoint.x - 10f, playerPoint.y - 10f, 20f, 20f), arrow); GUI.matrix = previousMatrix;
        // For example, 1500 shows as "1.5 km" and 800 as "800 m".
        string meters = ViewRadius >= 1000f ? (ViewRadius / 1000f).ToString("0.#", CultureInfo.InvariantCulture) + " km" : Mathf.RoundToInt(ViewRadius) + " m";
        GUI.EndGroup();
        GUI.Label(new Rect(window.x + 8f, window.yMax - 44f, window.width - 24f, 40f), string.Format(Ui("world_map_window_hint"), ToggleKey, meters), hintStyle);
    }

    /// <summary>
    /// The corner radius is half the size, so each square is drawn as a circle.
    /// </summary>
    private void Dot(Vector2 p, float size, Color color) => GUI.DrawTexture(new Rect(p.x - size * 0.5f, p.y - size * 0.5f, size, size), pixel, ScaleMode.StretchToFill, false, 0f, color, 0f, size * 0.5f);
}
