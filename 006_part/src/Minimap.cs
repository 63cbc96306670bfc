/*
 * Draws a square minimap in the screen's top-right corner. It shows a ground texture sampled from
 * the planet terrain on a worker task, with territory borders, building footprints, NPC and player
 * dots and a heading arrow drawn over it. Update collects a finished sample, records the center
 * and east/north axes it was sampled with, and starts a new sample when the player has moved, fog
 * has changed, or the terrain kind has changed. DrawMap reads those recorded axes to place the
 * texture and uses the current axes for overlays. Unexplored ground is painted FogColor, and
 * unexplored objects and border points are skipped.
 */
using System.Collections.Generic;
using forever.Goap.Protocol;
using forever.Terrain;
using forever.Terrain.Unity;
using System.Threading.Tasks;
using UnityEngine;

public class Minimap : MonoBehaviour
{
    /// <summary>
    /// Distance from the player to the map edge. Overlay scale is 220 / 1000 = 0.22 pixels per
    /// world unit.
    /// </summary>
    public const float ViewRadius = 500f;
    /// <summary>
    /// The texture spans 1200 units for 160 texels, 7.5 units per texel. That leaves a 100 unit
    /// margin beyond the view radius.
    /// </summary>
    private const float TextureRadius = 600f;
    /// <summary>
    /// Resampling after 50 units of travel keeps the 500 unit view inside the 600 unit texture.
    /// </summary>
    private const float RebuildDistance = 50f;
    private const int TextureSize = 160;
    private const float ScreenSize = 220f;
    private const float Margin = 10f;
    /// <summary>
    /// This throttle applies only to fog-triggered rebuilds. Movement and terrain changes rebuild
    /// at once.
    /// </summary>
    private const float FogRebuildSeconds = 1f;
    private static readonly Color32 LegacyGround = new Color32(92, 120, 84, 255);
    private static readonly Color NpcColor = new Color(0.6f, 0.6f, 0.6f);
    private static readonly Color PlayerColor = Color.white;
    private static readonly Color DefaultBuildingColor = new Color(0.75f, 0.6f, 0.45f);
    public static readonly Color32 FogColor = new Color32(14, 18, 22, 255);
    /// <summary>
    /// Static and shared by every minimap. Entries are drawn as rotated rectangles using their own
    /// size, rotation and color.
    /// </summary>
    public static readonly Dictionary<string, MinimapMarker> Buildings = new();
    public static KeyCode ToggleKey => KeyBindings.Get("minimap");
    public KinematicCharacterController.Examples.ExampleCharacterController Character;
    public Camera ViewCamera;
    public bool Visible = true;
    public Vector3 MapNorth => mapNorth;
    public bool HasGroundTexture => hasTexture;
    public bool IsProceduralGround => hasTexture && !legacyTexture;
    private Texture2D ground, pixel, arrow;
    /// <summary>
    /// At most one sample runs at a time, because a new one starts only when this is null.
    /// </summary>
    private Task<Color32[]> pending;
    /// <summary>
    /// The pending values are captured when sampling starts and copied to the texture values only
    /// on success, so the drawn texture always matches the frame it was sampled in.
    /// </summary>
    private Vector3 pendingCenter, textureCenter, pendingEast, pendingNorth, textureEast, textureNorth, mapNorth;
    private int pendingFogVersion, textureFogVersion = -1;
    private bool hasTexture, pendingHydrology, textureHydrology, legacyTexture;
    /// <summary>
    /// Starting far in the past lets the first fog throttle check pass immediately.
    /// </summary>
    private float lastBuild = -999f;
    private const int TerritoryRays = 120;
    // Territory boundary points share a three-state fog lifecycle:
    // zero means unknown, one means visible, two means explored but hidden.
    // Boundary curves are only recomputed when the set of towns changes,
    // and fog states only when the observation version changes.
    private IReadOnlyList<SettlementView> borderSource;
    /// <summary>
    /// Caches Measure results per spawned Transform, so renderer bounds are collected once per
    /// object.
    /// </summary>
    private readonly Dictionary<Transform,(Vector3 size,Color color)> objectLooks=new();
    private readonly List<Transform> staleLooks=new();
    private readonly List<(Vector3 position,Color color)> borderPoints=new();
    /// <summary>
    /// Parallel to borderPoints and holds each point's fog state. A version of -1 forces it to be
    /// reset on the next draw.
    /// </summary>
    private byte[] borderFog=System.Array.Empty<byte>();
    private int borderFogVersion=-1;
    private readonly MapRenderWorkBudget drawBudget=new MapRenderWorkBudget();

    private void Awake()
    {
        // Clamp stops texture coordinates near the edge from wrapping to the opposite side.
        ground = new Texture2D(TextureSize, TextureSize, TextureFormat.RGBA32, false)
        { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        // A 1x1 white texture tinted by the draw color, used for dots, rectangles and the
        // backdrop.
        pixel = new Texture2D(1, 1);
        pixel.SetPixel(0, 0, Color.white);
        pixel.Apply();
        arrow = CreateArrow(32);
    }

    /// <summary>
    /// Runtime-created textures are not freed with the component, so they are destroyed here.
    /// </summary>
    private void OnDestroy()
    {
        Object.Destroy(ground);
        Object.Destroy(pixel);
        Object.Destroy(arrow);
    }

    private void Update()
    {
        if (ClientFunctionKeys.GetKeyDown(ToggleKey) && ClientInputFocus.CanUseShortcut(ToggleKey))
            Visible = !Visible;
        // Returning here also leaves a finished task unconsumed until a character exists again.
        if (Character == null || Character.Motor == null) return;
        var position = FloatingOrigin.ToWorldVector3(Character.Motor.TransientPosition);

        if (pending != null && pending.IsCompleted)
        {
            // On fault or cancellation the old texture and frame stay in use. Clearing pending
            // lets a later Update retry.
            if (pending.Status == TaskStatus.RanToCompletion)
            {
                ground.SetPixels32(pending.Result);
                ground.Apply(false);
                textureCenter = pendingCenter;
                textureEast = pendingEast;
                textureNorth = pendingNorth;
                textureFogVersion = pendingFogVersion;
                hasTexture = true;
                textureHydrology = pendingHydrology;
            }
            else Debug.LogError("[Minimap] Surface sampling failed: " + pending.Exception?.GetBaseException().Message);
            pending = null;
        }
        UpdateFrame(position);
        var terrain = MapManager.Terrain;
        bool fogStale = textureFogVersion != ClientExploration.Version
            && Time.unscaledTime - lastBuild >= FogRebuildSeconds;
        // Also rebuilds when terrain appears or disappears (legacy flat color versus sampled) or
        // when hydrology data becomes available or goes away.
        bool rebuild = !hasTexture || fogStale
            || Vector3.Distance(position, textureCenter) > RebuildDistance
            || legacyTexture != (terrain == null)
            || textureHydrology != (terrain?.Hydrology != null);
        // While hidden, no sampling starts. The rebuild condition stays true, so sampling resumes
        // as soon as the map is shown.
        if (Visible && pending == null && rebuild)
        {
            lastBuild = Time.unscaledTime;
            pendingFogVersion = ClientExploration.Version;
            pendingHydrology = terrain?.Hydrology != null;
            // The fog snapshot is taken on the main thread, and the worker task reads only this
            // snapshot.
            var fog = ClientExploration.Capture();
            pendingCenter = position;
            legacyTexture = terrain == null;
            // Locals are captured by the lambda, so the worker reads fixed values rather than
            // instance fields.
            Vector3 center = position;
            Frame(position, out pendingEast, out pendingNorth);
            Vector3 east = pendingEast, north = pendingNorth;
            pending = Task.Run(() => SampleGround(terrain, fog, center, east, north));
        }
    }

    /// <summary>
    /// Fills a row-major grid in which column x is an east offset and row y a north offset, over a
    /// plane tangent at the center's radius. For example, row 0 gives north0 = (0.5/160*2-1)*600 =
    /// -596.25, so row zero is the southern edge.
    /// </summary>
    private static Color32[] SampleGround(PlanetTerrain terrain, ClientExploration.Snapshot fog,
        Vector3 center, Vector3 east, Vector3 north)
    {
        var pixels = new Color32[TextureSize * TextureSize];
        if (terrain == null)
        {
            for (int i = 0; i < pixels.Length; i++) pixels[i] = LegacyGround;
            return pixels;
        }
        Vector3 up = center.normalized;
        double radius = center.magnitude;
        for (int y = 0; y < TextureSize; y++)
        {
            float north0 = ((y + 0.5f) / TextureSize * 2f - 1f) * TextureRadius;
            for (int x = 0; x < TextureSize; x++)
            {
                float east0 = ((x + 0.5f) / TextureSize * 2f - 1f) * TextureRadius;
                var world = up * (float)radius + east * east0 + north * north0;
                var sampleWorld = new Vec3d(world.x, world.y, world.z);
                // Unexplored texels skip terrain sampling entirely.
                if (fog != null && !fog.IsExplored(sampleWorld)) { pixels[y * TextureSize + x] = FogColor; continue; }
                var sample = TerrainMapColor.Sample(terrain, sampleWorld);
                pixels[y * TextureSize + x] = new Color32(
                    ToByte(sample.R), ToByte(sample.G), ToByte(sample.B), 255);
            }
        }
        return pixels;
    }

    /// <summary>
    /// Values outside 0..1 are clamped. For example, 0.5 gives 127.5, which rounds to 128.
    /// </summary>
    private static byte ToByte(float v) =>
        (byte)Mathf.Clamp(Mathf.RoundToInt(v * 255f), 0, 255);

    private void UpdateFrame(Vector3 position)
    {
        mapNorth = NorthAt(position);
    }

    /// <summary>
    /// Projects world up onto the plane perpendicular to the local up. At (1,0,0) the local up is
    /// (1,0,0) and north is (0,1,0). A zero position falls back to Vector3.up as the local up.
    /// </summary>
    public static Vector3 NorthAt(Vector3 position)
    {
        var up = position.sqrMagnitude > 0.000001f ? position.normalized : Vector3.up;
        var north = Vector3.up - up * Vector3.Dot(Vector3.up, up);
        // Do not invent a geographic north at either pole. The most stable
        // replacement direction keeps the frame usable until the player moves.
        if (north.sqrMagnitude < 0.0001f)
            north = Vector3.forward - up * Vector3.Dot(Vector3.forward, up);
        return north.normalized;
    }

    private void Frame(Vector3 position, out Vector3 east, out Vector3 north)
    {
        var up = position.sqrMagnitude > 0.000001f ? position.normalized : Vector3.up;
        north = NorthAt(position);
        // For up (1,0,0) and north (0,1,0) this gives east (0,0,1).
        east = Vector3.Cross(up, north).normalized;
    }

    private void OnGUI()
    {
        // Drawing happens only when the budget accepts this frame and event. The trace is ended in
        // finally, so it closes even if drawing throws.
        if (!drawBudget.TryRepaint(Time.frameCount,Event.current.type==EventType.Repaint))return;
        long marker=FrameTrace.Begin();
        try{DrawMap();}
        finally{FrameTrace.End(FrameTraceLane.Map,marker);}
    }
    private void DrawMap()
    {
        if (!Visible || Character == null || Character.Motor == null || !hasTexture) return;
        var position = FloatingOrigin.ToWorldVector3(Character.Motor.TransientPosition);
        var map = new Rect(Screen.width - ScreenSize - Margin, Margin, ScreenSize, ScreenSize);
        ClientWindowLayout.MarkArea("minimap", map);
        // The texture was sampled along these stored axes, so its coordinates must use them. The
        // current axes replace them further down for overlays.
        var east = textureEast; var north = textureNorth;
        const float scale = ScreenSize / (ViewRadius * 2f);
        // Screen y grows downward, so north is subtracted. An object 100 units north lands 22
        // pixels above the center.
        Vector2 Project(Vector3 world) { var d=world-position; return new Vector2(map.center.x+Vector3.Dot(d,east)*scale,map.center.y-Vector3.Dot(d,north)*scale); }
        var relative = position - textureCenter;
        float viewSize = ViewRadius / TextureRadius;
        // The offset divided by the 1200 unit texture span converts world units to UV. With the
        // player at textureCenter, u = 0.5 - 0.8333/2 ≈ 0.083. Moving 50 units east adds about
        // 0.042.
        float u = 0.5f + Vector3.Dot(relative, east) / 1200f - viewSize * 0.5f;
        float v = 0.5f + Vector3.Dot(relative, north) / 1200f - viewSize * 0.5f;
        // A 2 pixel translucent black frame behind the map.
        GUI.DrawTexture(new Rect(map.x - 2, map.y - 2, map.width + 4, map.height + 4), pixel,
            ScaleMode.StretchToFill, false, 0, new Color(0, 0, 0, 0.6f), 0, 0);
        GUI.DrawTextureWithTexCoords(map, ground, new Rect(u, v, viewSize, viewSize));
        Frame(position, out east, out north);
        // Draw territory boundaries before objects so the landmarks remain
        // on top.
        DrawTerritoryBorders(map,position,Project);
        DrawBuildings(map, position, east, north, scale, Project);
        // Characters in unexplored areas are hidden. Players are drawn after NPCs and larger, so
        // they appear on top.
        foreach (var character in NetEntityUpdateHandler.Npcs())
        {
            var cp = FloatingOrigin.ToWorldVector3(character.Position);
            if (ClientExploration.IsExplored(cp)) DrawDot(map, Project(cp), 3, NpcColor);
        }
        foreach (var character in NetEntityUpdateHandler.RemotePlayers())
        {
            var cp = FloatingOrigin.ToWorldVector3(character.Position);
            if (ClientExploration.IsExplored(cp)) DrawDot(map, Project(cp), 4, PlayerColor);
        }
        var actorForward = ViewCamera != null ? ViewCamera.transform.forward : Character.Motor.CharacterForward;
        // Gives the clockwise angle from north. Facing east yields 90 degrees, which rotates the
        // arrow to point right.
        float heading = Mathf.Atan2(Vector3.Dot(actorForward, east), Vector3.Dot(actorForward, north)) * Mathf.Rad2Deg;
        var old = GUI.matrix;
        GUIUtility.RotateAroundPivot(heading, map.center);
        GUI.DrawTexture(new Rect(map.center.x - 8, map.center.y - 8, 16, 16), arrow);
        // Restoring the matrix keeps the rotation from leaking into later GUI drawing.
        GUI.matrix = old;
    }

    private void DrawBuildings(Rect map, Vector3 position, Vector3 east, Vector3 north, float scale,
        System.Func<Vector3,Vector2> project)
    {
        // This is a squared radius, compared against sqrMagnitude.
        const float range = ViewRadius * ViewRadius;
        // Measure each object once and cache its footprint. Drawing is one
        // rectangle per visible object.
        staleLooks.Clear();
        // Destroyed Unity objects compare equal to null. They are collected first because the
        // dictionary cannot be changed while its keys are enumerated.
        foreach (var cached in objectLooks.Keys) if (cached == null) staleLooks.Add(cached);
        foreach (var gone in staleLooks) objectLooks.Remove(gone);
        // UnityQueuedObjectSpawner keeps the live Transform for every
        // spawned object, so draw those footprints straight from their
        // Transform. MinimapMarker entries are drawn afterwards.
        if (UnityQueuedObjectSpawner.Objects != null) foreach (var kv in UnityQueuedObjectSpawner.Objects)
        {
            var transform = kv.Value;
            if (transform == null) continue;
            var p = FloatingOrigin.ToWorldVector3(transform.position);
            if ((p - position).sqrMagnitude > range || !ClientExploration.IsExplored(p)) continue;
            if (!objectLooks.TryGetValue(transform, out var look)) objectLooks[transform] = look = Measure(transform);
            // Projects the world-space bounds size onto the east axis. With east (0,0,1), the
            // width is size.z.
            float width = Mathf.Abs(east.x) * look.size.x + Mathf.Abs(east.y) * look.size.y + Mathf.Abs(east.z) * look.size.z;
            float height = Mathf.Abs(north.x) * look.size.x + Mathf.Abs(north.y) * look.size.y + Mathf.Abs(north.z) * look.size.z;
            DrawRect(map, project(p), width * scale, height * scale, 0, look.color);
        }
        foreach (var marker in Buildings.Values)
        {
            if ((marker.Position - position).sqrMagnitude > range || !ClientExploration.IsExplored(marker.Position)) continue;
            var right = marker.Rotation * Vector3.right;
            // The marker's right vector is measured counter-clockwise from east. It is negated
            // because GUI rotation turns clockwise on screen.
            float angle = Mathf.Atan2(Vector3.Dot(right, north), Vector3.Dot(right, east)) * Mathf.Rad2Deg;
            DrawRect(map, project(marker.Position), marker.Size.x * scale, marker.Size.y * scale, -angle, marker.Color);
        }
    }
    private void DrawTerritoryBorders(Rect map,Vector3 position,System.Func<Vector3,Vector2>project)
    {
        var sites=GoapClientView.Settlements;
        // Borders are rebuilt only when a different list instance arrives. In-place edits to the
        // same list are not noticed.
        if(!ReferenceEquals(sites,borderSource)){borderSource=sites;RebuildBorders(sites,borderPoints);borderFogVersion=-1;}
        // New or resized points start at state zero, and a version change clears every point back
        // to zero.
        if(borderFogVersion!=ClientExploration.Version||borderFog.Length!=borderPoints.Count){borderFogVersion=ClientExploration.Version;if(borderFog.Length!=borderPoints.Count)borderFog=new byte[borderPoints.Count];else System.Array.Clear(borderFog,0,borderFog.Length);}
        const float range=ViewRadius*ViewRadius;
        for(int i=0;i<borderPoints.Count;i++)
        {
            var item=borderPoints[i];var point=item.position;
            if((point-position).sqrMagnitude>range)continue;
            // Points are classified lazily, only once in range, and keep their state until the
            // exploration version changes.
            if(borderFog[i]==0)borderFog[i]=ClientExploration.IsExplored(point)?(byte)1:(byte)2;
            if(borderFog[i]==1)DrawDot(map,project(point),2,item.color);
        }
    }
    /// <summary>
    /// For each site with a positive radius, casts 120 rays 3 degrees apart and binary-searches 14
    /// steps for where ownership ends. The result is precise to radius/16384, about 0.06 units for
    /// a radius of 1000.
    /// </summary>
    private static void RebuildBorders(IReadOnlyList<SettlementView> sites,List<(Vector3,Color)> points)
    {
        points.Clear();
        for(int owner=0;owner<sites.Count;owner++)
        {
            var site=sites[owner];if(site.TerritoryRadius<=0)continue;
            var center=new Vector3((float)site.Center.X,(float)site.Center.Y,(float)site.Center.Z);
            var up=center.normalized;
            // The helper axis is switched near the Y poles so the cross product never collapses to
            // zero.
            var tangent=Vector3.Cross(up,Mathf.Abs(up.y)<0.9f?Vector3.up:Vector3.right).normalized;
            var bitangent=Vector3.Cross(up,tangent);
            uint packed=site.ColorRgba;
            // Red is read from the top byte of the packed color. The packed alpha is replaced with
            // 0.9.
            var color=new Color(((packed>>24)&255)/255f,((packed>>16)&255)/255f,((packed>>8)&255)/255f,0.9f);
            float radius=center.magnitude;
            for(int ray=0;ray<TerritoryRays;ray++)
            {
                float angle=ray*Mathf.PI*2f/TerritoryRays;
                var direction=tangent*Mathf.Cos(angle)+bitangent*Mathf.Sin(angle);
                float inside=0,outside=site.TerritoryRadius;
                // The owner set is monotone along each ray, so this finds the
                // outer edge without allocating an intermediate sample list.
                for(int step=0;step<14;step++)
                {
                    float test=(inside+outside)*0.5f;
                    // Each probe is pulled back onto the sphere at the site's radius before its
                    // owner is checked.
                    var sample=(center+direction*test).normalized*radius;
                    if(SettlementTerritory.OwnerIndex(sites,new Vec3(sample.x,sample.y,sample.z))==owner)inside=test;
                    else outside=test;
                }
                // If the site never owns any probe, inside stays zero and the ray adds no point.
                if(inside>1)points.Add((((center+direction*inside).normalized*radius),color));
            }
        }
    }

    /// <summary>
    /// Uses the union of all child renderer bounds as the footprint, and the first renderer's
    /// material color. An object with no renderers gets a unit size and the default color.
    /// </summary>
    private static (Vector3 size, Color color) Measure(Transform t)
    {
        var renderers = t.GetComponentsInChildren<Renderer>();
        if (renderers.Length == 0) return (Vector3.one, DefaultBuildingColor);
        var bounds = renderers[0].bounds;
        for (int i = 1; i < renderers.Length; i++) bounds.Encapsulate(renderers[i].bounds);
        Color color = DefaultBuildingColor;
        var material = renderers[0].sharedMaterial;
        if (material != null)
        {
            if (material.HasProperty("_BaseColor")) color = material.GetColor("_BaseColor");
            else if (material.HasProperty("_Color")) color = material.color;
        }
        // Alpha is forced to opaque whichever color source was used.
        color.a = 1;
        return (bounds.size, color);
    }

    private void DrawDot(Rect map, Vector2 p, float size, Color color)
    {
        if (!map.Contains(p)) return;
        // A corner radius of half the size turns the square into a round dot.
        GUI.DrawTexture(new Rect(p.x - size * .5f, p.y - size * .5f, size, size), pixel,
            ScaleMode.StretchToFill, false, 0, color, 0, size * .5f);
    }

    private void DrawRect(Rect map, Vector2 center, float width, float height, float angle, Color color)
    {
        if (!map.Contains(center)) return;
        // The three pixel minimum keeps small or distant objects visible.
        width = Mathf.Max(3, width);
        height = Mathf.Max(3, height);
        var old = GUI.matrix;
        if (angle != 0) GUIUtility.RotateAroundPivot(angle, center);
        GUI.DrawTexture(new Rect(center.x - width * .5f, center.y - height * .5f, width, height), pixel,
            ScaleMode.StretchToFill, false, 0, color, 0, 0);
        GUI.matrix = old;
    }

    public static Texture2D CreateArrow(int size)
    {
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
        var pixels = new Color32[size * size];
        for (int y = 0; y < size; y++)
        {
            // Row zero is the bottom of the texture, so the arrow narrows to
            // its tip at the top row.
            float half = (1f - y / (float)(size - 1)) * size * .45f;
            for (int x = 0; x < size; x++)
            {
                float dx = Mathf.Abs(x + .5f - size * .5f);
                var color = new Color32(0, 0, 0, 0);
                if (dx <= half)
                {
                    // Texels within 1.5 of the slanted edge, and the bottom two rows, form a dark
                    // outline around the yellow fill.
                    bool edge = dx >= half - 1.5f || y < 2;
                    color = edge ? new Color32(20, 20, 20, 255) : new Color32(255, 220, 60, 255);
                }
                pixels[y * size + x] = color;
            }
        }
        texture.SetPixels32(pixels);
        // Marking the texture no longer readable releases its CPU-side copy, so its pixels cannot
        // be changed afterwards.
        texture.Apply(false, true);
        return texture;
    }
}
