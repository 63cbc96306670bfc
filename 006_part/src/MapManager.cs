/*
 * Client-side static hub for the world a session receives from the server. Initialize subscribes
 * handlers to the packet events, which then store world parameters (building a procedural
 * PlanetTerrain with hydrology when asked), the latest world clock, received terrain chunks keyed
 * by id, and vegetation resource deltas. Deltas that arrive before a VegetationScatter exists are
 * buffered and replayed once one is created or attached. Scene methods then build either a
 * procedural terrain view or one combined mesh with a collider from the stored chunks. Two locks
 * split the shared state, visibleChunks for chunk data and resourceLock for vegetation, and
 * ResetSession returns everything to the empty state IsSessionClear checks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using KinematicCharacterController.Examples;
using forever.KinematicCharacterController.Planet;
using forever.Networking.NetworkPacket;
using forever.Networking.Types;
using forever.Terrain;
using forever.Terrain.Unity;
using UnityEngine;
using UnityEngine.Rendering;

public static class MapManager
{
    public static NetworkClient NetworkClient;
    public static bool HasSpawnChunk { get; private set; }
    public static bool HasSpawnPoint { get; private set; }
    public static Vector3 SpawnPoint { get; private set; }
    public static event ChunkReceive OnChunkReceived;

    /// <summary>
    /// Counter for chunks sent without an id, so each gets its own key ("anonymous-0",
    /// "anonymous-1", ...) instead of overwriting another; guarded by the visibleChunks lock.
    /// </summary>
    private static int anonymousChunks;
    /// <summary>
    /// Also serves as the lock object for anonymousChunks and chunkVersion.
    /// </summary>
    private static Dictionary<string, ChunkMeshData> visibleChunks = new Dictionary<string, ChunkMeshData>();
    private static string hydrologyCache;
    private static readonly object resourceLock = new object();
    private static VegetationScatter resourceTarget;
    /// <summary>
    /// Batches received while no scatter exists, replayed in arrival order; a replaceAll batch
    /// discards the earlier ones.
    /// </summary>
    private static readonly List<(long serverNow, bool replaceAll, List<VegetationDeltaCodec.Entry> entries, VegetationDeltaCodec.ClockDomain clockDomain)> pendingResourceDeltas = new();
    /// <summary>
    /// Clock domain of the most recently applied batch; UpdateSimulationClock uses it to choose how
    /// to resynchronize.
    /// </summary>
    private static VegetationDeltaCodec.ClockDomain resourceClockDomain;
    /// <summary>
    /// Server time minus local wall time minus simulation offset at the last wall-clock batch, e.g.
    /// serverNow 10,000, local 9,000, offset 500 gives 500. Read outside the lock, hence
    /// Interlocked.
    /// </summary>
    private static long wallSkewMs;
    /// <summary>
    /// Simulation offset last pushed into the scatter; UpdateSimulationClock compares against it to
    /// skip redundant resyncs.
    /// </summary>
    private static long appliedSimulationOffsetMs;
    /// <summary>
    /// Written by the network handler and read from other code paths, so always accessed through
    /// Volatile.
    /// </summary>
    private static WorldClock latestClock;
    /// <summary>
    /// Bumped on every change to visibleChunks so consumers can poll ChunkVersion to detect new or
    /// removed chunks.
    /// </summary>
    private static int chunkVersion;

    public static WorldParameters WorldParameters { get; private set; }
    public static PlanetTerrain Terrain { get; private set; }
    public static bool IsProcedural => Terrain != null;
    public static ProceduralTerrainView ProceduralView { get; private set; }

    /// <summary>
    /// Sets the hydrology cache directory before subscribing, so a world-parameters packet handled
    /// afterwards finds it set and attaches hydrology.
    /// </summary>
    public static void Initialize()
    {
        hydrologyCache = System.IO.Path.Combine(Application.temporaryCachePath, "hydrology");
        NetworkClientPacketHandler.OnWorldParametersReceived += NetworkClientPacketHandler_OnWorldParametersReceived;
        NetworkClientPacketHandler.OnWorldTimeReceived += NetworkClientPacketHandler_OnWorldTimeReceived;
        NetworkClientPacketHandler.OnChunkMeshDataReceived += NetworkClientPacketHandler_OnReceiveChunkMeshData;
        NetworkClientPacketHandler.OnChunksUnloaded += NetworkClientPacketHandler_OnChunksUnloaded;
        NetworkClientPacketHandler.OnResourceDeltasReceived += NetworkClientPacketHandler_OnResourceDeltasReceived;
    }

    /// <summary>
    /// Clears per-session state but keeps the event subscriptions and the hydrology cache path, so
    /// a new session can follow without calling Initialize again.
    /// </summary>
    public static void ResetSession()
    {
        lock (visibleChunks)
        {
            visibleChunks.Clear();
            anonymousChunks = 0;
            // Bumped even though the dictionary is now empty, so a consumer that saw an earlier
            // version notices the chunks are gone.
            chunkVersion++;
        }
        HasSpawnChunk = false;
        HasSpawnPoint = false;
        SpawnPoint = Vector3.zero;
        lock (resourceLock)
        {
            resourceTarget = null;
            // Back to the default domain; the first applied batch of the next session sets it
            // again.
            resourceClockDomain = VegetationDeltaCodec.ClockDomain.WallClock;
            pendingResourceDeltas.Clear();
            ResourceDeltaBatches = 0;
        }
        Interlocked.Exchange(ref wallSkewMs, 0);
        Interlocked.Exchange(ref appliedSimulationOffsetMs, 0);
        Volatile.Write(ref latestClock, null);
        WorldParameters = null;
        Terrain = null;
        ProceduralView = null;
        Sky = null;
        TerrainCollider = null;
        ProceduralTerrainView.Preloading = false;
    }

    /// <summary>
    /// True only when everything ResetSession clears is empty or null. Each lock is taken on its
    /// own, and ResourceDeltaBatches and ProceduralTerrainView.Preloading are not part of the
    /// check.
    /// </summary>
    public static bool IsSessionClear
    {
        get
        {
            lock (visibleChunks)
                if (visibleChunks.Count > 0) return false;
            lock (resourceLock)
                if (resourceTarget != null || pendingResourceDeltas.Count > 0) return false;
            return WorldParameters == null && Terrain == null && ProceduralView == null && Sky == null
                && TerrainCollider == null && !HasSpawnChunk && !HasSpawnPoint
                && Volatile.Read(ref latestClock) == null;
        }
    }

    /// <summary>
    /// Counts every batch received since the last reset, whether buffered or applied.
    /// </summary>
    public static int ResourceDeltaBatches { get; private set; }

    private static void NetworkClientPacketHandler_OnResourceDeltasReceived(
        long serverNow, bool replaceAll, List<VegetationDeltaCodec.Entry> entries, VegetationDeltaCodec.ClockDomain clockDomain)
    {
        // Buffering and applying both happen under resourceLock, so a scatter being attached
        // concurrently either sees this batch in the pending list or receives it directly, not
        // both.
        lock (resourceLock)
        {
            ResourceDeltaBatches++;
            if (resourceTarget == null)
            {
                // The meshes have not been built yet (the vast terrain data
                // is still arriving). Keep the snapshot instead of dropping it.
                if (replaceAll) pendingResourceDeltas.Clear();
                // With batches A and C arriving around a replaceAll batch B, the list goes [A],
                // then [B], then [B, C].
                pendingResourceDeltas.Add((serverNow, replaceAll, entries, clockDomain));
            }
            else
            {
                ApplyResourceDeltas(resourceTarget, serverNow, replaceAll, entries, clockDomain);
            }
        }
    }

    /// <summary>
    /// Every caller holds resourceLock. In the WorldClock domain the scatter is synced with a rate
    /// of hours per second times 3600 (game seconds per real second), or 0 when no server clock has
    /// arrived yet.
    /// </summary>
    private static void ApplyResourceDeltas(
        VegetationScatter scatter, long serverNow, bool replaceAll, List<VegetationDeltaCodec.Entry> entries,
        VegetationDeltaCodec.ClockDomain clockDomain)
    {
        resourceClockDomain = clockDomain;
        if (clockDomain == VegetationDeltaCodec.ClockDomain.WorldClock)
        {
            // Clock is used only once a server clock exists, so a sky created without one does not
            // supply a rate.
            var canonicalForRate = Volatile.Read(ref latestClock) is null ? null : Clock;
            scatter.Deltas.SynchronizeClock(
                serverNow,
                false,
                canonicalForRate is null ? 0d : canonicalForRate.EffectiveHoursPerSecond * 3600d);
            VegetationDeltaCodec.Apply(scatter.Deltas, replaceAll, entries);
            return;
        }

        // Wall-clock domain: the skew recorded here lets UpdateSimulationClock estimate server
        // time later without a new packet.
        var simulated = Clock;
        var offset = simulated?.SimulationOffsetMs ?? 0L;
        // Record the wall-clock skew and the applied simulation offset before
        // synchronizing the scatter to the server time.
        Interlocked.Exchange(ref wallSkewMs, serverNow - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - offset);
        Interlocked.Exchange(ref appliedSimulationOffsetMs, offset);
        scatter.Deltas.SynchronizeClock(serverNow);
        VegetationDeltaCodec.Apply(scatter.Deltas, replaceAll, entries);
    }

    /// <summary>
    /// Called repeatedly to keep the scatter's clock in step. It returns early when there is no
    /// clock or scatter. In the WorldClock domain it resyncs to the clock's elapsed hours on every
    /// call.
    /// </summary>
    public static void UpdateSimulationClock()
    {
        var clock = Clock;
        VegetationScatter scatter;
        lock (resourceLock)
        {
            scatter = resourceTarget;
            if (clock is null || scatter is null) return;
            if (resourceClockDomain == VegetationDeltaCodec.ClockDomain.WorldClock)
            {
                // A sky clock alone is not enough here; a server clock must have arrived.
                if (Volatile.Read(ref latestClock) is null) return;
                scatter.Deltas.SynchronizeClock(
                    VegetationDeltaCodec.WorldMilliseconds(clock.ElapsedHours), false,
                    clock.EffectiveHoursPerSecond * 3600d);
                return;
            }
        }
        // Wall-clock path, outside the lock with the scatter captured above. It resyncs only when
        // the simulation offset changed, e.g. skew 500, offset 500 to 2,000, local 20,000 gives
        // 22,500.
        var appliedOffset = clock.SimulationOffsetMs;
        if (appliedOffset == Interlocked.Read(ref appliedSimulationOffsetMs)) return;
        Interlocked.Exchange(ref appliedSimulationOffsetMs, appliedOffset);
        scatter.Deltas.SynchronizeClock(
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            + Interlocked.Read(ref wallSkewMs)
            + appliedOffset);
    }

    /// Builds the scatter for a layered terrain and replays any snapshot that
    /// arrived while the chunk meshes were still being generated/uploaded.
    public static VegetationScatter GetOrCreateVegetation(PlanetTerrain terrain)
    {
        // Throws if the world packet had no terrain details catalog. A second call with the same
        // terrain returns the existing scatter, and a different terrain instance is rejected.
        lock (resourceLock)
        {
            if (resourceTarget == null)
            {
                var details = terrain.Parameters.TerrainDetails?.Catalog
                    ?? throw new InvalidOperationException("Missing confirmed terrain details in world packet.");
                resourceTarget = new VegetationScatter(terrain, details);
                // Replayed in arrival order under the lock, so no new batch can slip in between
                // the replay and the clear.
                foreach (var p in pendingResourceDeltas)
                    ApplyResourceDeltas(resourceTarget, p.serverNow, p.replaceAll, p.entries, p.clockDomain);
                pendingResourceDeltas.Clear();
            }
            else if (!ReferenceEquals(resourceTarget.Terrain, terrain))
            {
                throw new InvalidOperationException("vegetation_terrain_mismatch");
            }

            return resourceTarget;
        }
    }

    /// Installs an already-built scatter and replays any pending snapshots on it.
    public static void AttachVegetation(VegetationScatter scatter)
    {
        // Re-attaching the same scatter is allowed. Because batches are only buffered while no
        // scatter is set, the replay then finds nothing pending.
        lock (resourceLock)
        {
            if (resourceTarget != null && !ReferenceEquals(resourceTarget, scatter))
                throw new InvalidOperationException("vegetation_scatter_conflict");
            resourceTarget = scatter;
            foreach (var p in pendingResourceDeltas)
                ApplyResourceDeltas(scatter, p.serverNow, p.replaceAll, p.entries, p.clockDomain);
            pendingResourceDeltas.Clear();
        }
    }

    /// <summary>
    /// Terrain is built only in ProceduralPlanet mode, otherwise it becomes null and IsProcedural
    /// turns false. Hydrology is attached before Terrain is published, so readers do not see the
    /// new terrain without it.
    /// </summary>
    private static void NetworkClientPacketHandler_OnWorldParametersReceived(WorldParameters parameters)
    {
        WorldParameters = parameters;
        PlanetTerrain next = parameters.Mode == TerrainMode.ProceduralPlanet
            ? new PlanetTerrain(parameters) : null;
        if (next != null && hydrologyCache != null) AttachHydrology(next);
        Terrain = next;
    }

    // --- Hydrology ---

    private static void AttachHydrology(PlanetTerrain terrain)
    {
        // The hydrology map is loaded from the cache directory or built, then standing water is
        // derived from it. Any exception is logged and the terrain is left without hydrology.
        try
        {
            var sw = Stopwatch.StartNew();
            var hydrology = HydrologyMap.LoadOrBuild(terrain, hydrologyCache,
                log: m => UnityEngine.Debug.Log("[Hydrology] " + m));
            var standing = StandingWater.LoadOrBuild(terrain, hydrology, hydrologyCache,
                log: m => UnityEngine.Debug.Log("[Hydrology] " + m));
            terrain.AttachHydrology(hydrology, standing);
            UnityEngine.Debug.Log(
                $"[Hydrology] {terrain.Hydrology.Bodies.Count} water bodies, {sw.ElapsedMilliseconds} ms");
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogError("[Hydrology] build failed, plain water colours: " + e.Message);
        }
    }

    /// The sky in the scene. Created once; later world-time packets just
    /// re-synchronize it.
    public static PlanetSkyLighting Sky { get; private set; }
    /// The most recent server clock, kept even before the scene exists.
    public static WorldClock Clock => Sky != null ? Sky.Clock : latestClock;

    /// Multiplier for the player's movement speed.
    public static float PlayerSpeedFactor
    {
        get
        {
            // Reads the server clock directly rather than the sky's clock; the factor is 1 until a
            // clock arrives.
            var c = Volatile.Read(ref latestClock);
            return c == null ? 1f : (float)c.PlayerSpeedFactor;
        }
    }

    private static void NetworkClientPacketHandler_OnWorldTimeReceived(WorldClock clock)
    {
        // Stored first so that a sky created afterwards starts from this clock; an existing sky is
        // resynced immediately.
        Volatile.Write(ref latestClock, clock);
        if (Sky != null) Sky.Synchronize(clock);
    }

    /// <summary>
    /// Does nothing if a sky already exists. The focus callback returns the local player's position
    /// in floating-origin local space, or null while there is no local player.
    /// </summary>
    public static void CreateSkyInScene()
    {
        if (Sky != null) return;
        var firstClock = Volatile.Read(ref latestClock);
        Sky = PlanetSkyLighting.Create(firstClock?.Clone(),
            focus: () => GameClient.LocalPlayer != null
                ? FloatingOrigin.ToLocal(GameClient.LocalPlayer.Position)
                : (Vector3?)null);
        forever.UnityLogger.UnityLogger.Info($"[MapManager] Sky created ({(firstClock is null ? "no server clock yet" : firstClock.ToString())})");
    }

    /// <summary>
    /// Needs Terrain to be set by a ProceduralPlanet world packet, and the two teleporter objects
    /// must already be in the scene. The PhysicsMover is created before the view is initialized.
    /// </summary>
    public static void CreateProceduralTerrainInScene()
    {
        FloatingOriginScene.Install();
        var level = new GameObject("Level");
        var planet = new GameObject("Planet-1");
        var pm = planet.AddComponent<PlanetManager>();
        pm.OnPlanetTeleportingZone = GameObject.Find("CubeTPSphereToFloor")
                                          .GetComponent<Teleporter>();
        pm.OnPlaygroundTeleportingZone = GameObject.Find("CubeTPFloorToSphere")
                                              .GetComponent<Teleporter>();
        planet.transform.parent = level.transform;

        // No mesh collider exists yet. The PhysicsMover, however, must
        // exist before the procedural view below is initialized.
        var sphere = new GameObject("Sphere-1");
        sphere.transform.SetParent(level.transform);
        pm.PhysicsMover = sphere.AddComponent<KinematicCharacterController.PhysicsMover>();

        var proc = new GameObject("ProceduralTerrain");
        proc.transform.SetParent(level.transform);
        ProceduralView = proc.AddComponent<ProceduralTerrainView>();
        ProceduralView.Initialize(Terrain);
    }

    /// <summary>
    /// Ids that are not stored are ignored. The version only changes when something was actually
    /// removed, and the log reports removed out of requested, e.g. "Unloaded 2/3 chunks".
    /// </summary>
    private static void NetworkClientPacketHandler_OnChunksUnloaded(string[] chunkIds)
    {
        int removed = 0;
        lock (visibleChunks)
        {
            foreach (var id in chunkIds)
                if (visibleChunks.Remove(id)) removed++;
            if (removed > 0) chunkVersion++;
        }
        forever.UnityLogger.UnityLogger.Verbose($"[MapManager] Unloaded {removed}/{chunkIds.Length} chunks");
    }

    public static int ChunkCount
    {
        get
        {
            lock (visibleChunks)
                return visibleChunks.Count;
        }
    }

    /// <summary>
    /// The event fires after the chunk is stored and outside the lock. It carries no data, so
    /// subscribers read ChunkCount or ChunkVersion.
    /// </summary>
    private static void NetworkClientPacketHandler_OnReceiveChunkMeshData(ChunkMeshData chunkMeshData)
    {
        AddVisibleChunk(chunkMeshData);
        OnChunkReceived?.Invoke();
    }

    /// <summary>
    /// A chunk with a known id replaces the stored one. One with a null or empty id always gets a
    /// fresh key, and any chunk marks the spawn chunk as present.
    /// </summary>
    private static void AddVisibleChunk(ChunkMeshData chunkMeshData)
    {
        lock (visibleChunks)
        {
            var id = string.IsNullOrEmpty(chunkMeshData.Id)
                ? $"anonymous-{anonymousChunks++}" : chunkMeshData.Id;
            visibleChunks[id] = chunkMeshData;
            chunkVersion++;
        }
        HasSpawnChunk = true;
    }

    public static int ChunkVersion
    {
        get
        {
            lock (visibleChunks)
                return chunkVersion;
        }
    }

    /// <summary>
    /// Set only by CreateTerrainComponentsInScene and used by HasSurfaceBelow for the
    /// non-procedural path.
    /// </summary>
    public static MeshCollider TerrainCollider { get; private set; }

    /// Forwarded by the player so the streamers build colliders around
    /// exactly where the simulation will resolve ground. Not needed for
    /// the legacy flat / static-chunk streams.
    public static void EnsureGroundNow(Vector3 position)
    {
        // No-op when there is no procedural view.
        if (ProceduralView != null)
            ProceduralView.EnsureGroundNow(position, 4f);
    }

    /// True once terrain that could stand under `position` is loaded.
    public static bool HasSurfaceBelow(Vector3 position)
    {
        // In procedural mode the view decides. Otherwise the ray starts 50 units above the
        // position along local up and is 150 long, so it finds ground up to 100 units below. It
        // returns false when there is no collider or the position is within 0.001 of the
        // floating-origin centre.
        if (ProceduralView != null)
            return ProceduralView.IsGroundLoaded(position);
        if (TerrainCollider == null || FloatingOrigin.IsNearCenter(position, 0.001)) return false;
        var up = FloatingOrigin.Up(position);
        return TerrainCollider.Raycast(new Ray(position + up * 50f, -up), out _, 150f);
    }

    /// <summary>
    /// Copies the chunks under the lock and builds without holding it. The order follows the
    /// dictionary's enumeration.
    /// </summary>
    public static void BuildTerrainMesh(ref Mesh terrainMesh)
    {
        List<ChunkMeshData> chunks;
        lock (visibleChunks)
            chunks = new List<ChunkMeshData>(visibleChunks.Values);

        var vertices = new List<Vector3>();
        var indices = new List<int>();
        var uvs = new List<Vector2>();
        var colors = new List<Color>();

        foreach (var chunk in chunks)
        {
            if (chunk == null)
                continue;

            // Triangle indices are shifted by the vertices already added, e.g. if chunk A has 4
            // vertices, chunk B's index 0 becomes 4.
            int offset = vertices.Count;
            vertices.AddRange(ConvertToVector3List(chunk.Vertices));
            foreach (var index in chunk.Triangles)
                indices.Add(index + offset);
            uvs.AddRange(ConvertToVector2List(chunk.Uvs));
            colors.AddRange(ConvertToColorArray(chunk.Colors));
        }

        terrainMesh.Clear();
        terrainMesh.SetVertices(vertices);
        terrainMesh.SetTriangles(indices, 0);
        // UVs and colours are only set when every chunk supplied one per vertex; one chunk short
        // of UVs drops the UVs for the whole mesh.
        if (uvs.Count == vertices.Count) terrainMesh.SetUVs(0, uvs);
        if (colors.Count == vertices.Count) terrainMesh.SetColors(colors);
        terrainMesh.RecalculateNormals();
        terrainMesh.RecalculateBounds();
    }

    /// <summary>
    /// Builds a Level/Planet-1/Sphere-1 hierarchy with the TerrainMaterial resource and a collider
    /// sharing the same mesh. Sphere-1 is moved from under Planet-1 to Level at the end.
    /// </summary>
    public static void CreateTerrainComponentsInScene(ref Mesh terrainMesh)
    {
        var level = new GameObject("Level");
        var planet = new GameObject("Planet-1");
        var pm = planet.AddComponent<PlanetManager>();
        pm.OnPlanetTeleportingZone = GameObject.Find("CubeTPSphereToFloor")
                                          .GetComponent<Teleporter>();
        pm.OnPlaygroundTeleportingZone = GameObject.Find("CubeTPFloorToSphere")
                                              .GetComponent<Teleporter>();
        planet.transform.parent = level.transform;

        var meshGameObject = new GameObject("Sphere-1");
        meshGameObject.transform.localScale = Vector3.one;
        meshGameObject.transform.parent = planet.transform;
        var filter = meshGameObject.AddComponent<MeshFilter>();
        var renderer = meshGameObject.AddComponent<MeshRenderer>();

        filter.sharedMesh = terrainMesh;

        var material = Resources.Load<Material>("TerrainMaterial");
        renderer.sharedMaterial = material;

        var meshCollider = meshGameObject.AddComponent<MeshCollider>();
        // Cooking options are set before sharedMesh is assigned so they apply when the collider
        // mesh is set.
        meshCollider.cookingOptions = MeshColliderCookingOptions.None;
        meshCollider.sharedMesh = terrainMesh;
        TerrainCollider = meshCollider;

        var streamer = meshGameObject.AddComponent<TerrainChunkStreamer>();
        streamer.Initialize(terrainMesh, meshCollider);

        pm.PhysicsMover = meshGameObject.AddComponent<KinematicCharacterController.PhysicsMover>();

        meshGameObject.transform.SetParent(level.transform);
    }

    /// <summary>
    /// 32-bit indices let the combined mesh exceed 65,535 vertices, which many merged chunks can
    /// do.
    /// </summary>
    public static void CreateTerrainMesh(out Mesh terrainMesh)
    {
        terrainMesh = new Mesh();

        // Set terrain mesh to use 32-bit indices.
        terrainMesh.indexFormat = IndexFormat.UInt32;
    }

    /// <summary>
    /// Loads a single chunk into the mesh and leaves the mesh untouched when the chunk is null.
    /// Optimize reorders the vertex and index data before normals are computed.
    /// </summary>
    public static void InitializeTerrainMesh(ref Mesh terrainMesh, ChunkMeshData chunkMeshData)
    {
        if (chunkMeshData == null)
        {
            return;
        }

        terrainMesh.Clear();

        terrainMesh.SetVertices(ConvertToVector3List(chunkMeshData.Vertices));
        terrainMesh.SetTriangles(chunkMeshData.Triangles, 0);
        terrainMesh.SetUVs(0, ConvertToVector2List(chunkMeshData.Uvs));
        terrainMesh.colors = ConvertToColorArray(chunkMeshData.Colors);

        terrainMesh.Optimize();
        terrainMesh.RecalculateNormals();
    }

    private static void AddChunkToTerrainMesh(ref Mesh terrainMesh, ChunkMeshData chunkMeshData)
    {
        // Create newChunkMesh
        CreateTerrainMesh(out var newChunkMesh);

        // Initialize newChunkMesh with chunkMeshData
        InitializeTerrainMesh(ref newChunkMesh, chunkMeshData);

        // Create "mesh combine" to combine terrainMesh with newChunkMesh
        var combine = new CombineInstance[2];
        combine[0].mesh = terrainMesh;
        combine[1].mesh = newChunkMesh;

        // Do the combine
        terrainMesh.CombineMeshes(combine);
        forever.UnityLogger.UnityLogger.Verbose("[MapManager] AddChunkToTerrainMesh: terrainMesh vertex count = " + terrainMesh.vertexCount);
    }

    /// <summary>
    /// Capacity is preallocated from the source count and each field is copied as is.
    /// </summary>
    private static List<Vector3> ConvertToVector3List(List<SVector3> sVector3List)
    {
        var vector3List = new List<Vector3>(sVector3List.Count);
        foreach (var sVector3 in sVector3List)
            vector3List.Add(new Vector3(sVector3.X, sVector3.Y, sVector3.Z));

        return vector3List;
    }

    /// <summary>
    /// Same element-wise copy for two-component UVs.
    /// </summary>
    private static List<Vector2> ConvertToVector2List(List<SVector2> sVector2List)
    {
        var vector2List = new List<Vector2>(sVector2List.Count);
        foreach (var sVector2 in sVector2List)
            vector2List.Add(new Vector2(sVector2.X, sVector2.Y));

        return vector2List;
    }

    /// <summary>
    /// Returns an array rather than a list because the colors property takes an array; the List
    /// overload of SetColors accepts it too.
    /// </summary>
    private static Color[] ConvertToColorArray(List<SColor> sColorList)
    {
        var colors = new Color[sColorList.Count];
        for (var i = 0; i < sColorList.Count; i++)
        {
            var color = sColorList[i];
            colors[i] = new Color(color.R, color.G, color.B, color.A);
        }

        return colors;
    }

    /// <summary>
    /// Parameterless, so handlers learn about new chunks only through MapManager's own properties.
    /// </summary>
    public delegate void ChunkReceive();
}
