/*
 * Keeps terrain and vegetation collision loaded around tracked owners, picks a view-dependent
 * level-of-detail cut of the planet surface to draw, and prepares one shared surface material with
 * detail textures. TerrainColliderSet turns each owner's position and radius into collider chunk
 * keys at one depth and requires them from its TerrainChunkSet on every call. Chunk load and
 * cleanup callbacks add or remove a holder of capsule colliders for vegetation, and vegetation
 * change events queue cells that Update rebuilds later. TerrainLodRenderer subdivides the twenty
 * icosahedron faces by distance on a fixed cadence, then chooses which loaded chunks to show.
 * TerrainMaterials builds detail textures on a worker task and applies them when an Update call
 * finds the task finished.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace forever.Terrain.Unity {
    // Ground and vegetation colliders use collider chunks at one depth.
    public sealed class TerrainColliderSet : IDisposable {
        readonly PlanetTerrain terrain;
        readonly TerrainChunkSet chunks;
        readonly VegetationScatter vegetation;
        /// <summary>
        /// Owner state by caller id; an owner not seen for more than 30 time units is dropped in
        /// Update.
        /// </summary>
        readonly Dictionary<int, OwnerState> owners = new Dictionary<int, OwnerState>();
        /// <summary>
        /// Scratch list so stale owners can be removed after enumerating the dictionary, not during
        /// it.
        /// </summary>
        readonly List<int> staleOwners = new List<int>();
        /// <summary>
        /// Maps each capsule back to its vegetation cell, layer and index for TryGetVegetation.
        /// </summary>
        readonly Dictionary<Collider, VegetationRef> vegetationColliders
            = new Dictionary<Collider, VegetationRef>();
        /// <summary>
        /// At most one holder per collider chunk key; chunks with no tree or rock instances have
        /// none.
        /// </summary>
        readonly Dictionary<ChunkKey, VegetationHolder> vegetationHolders
            = new Dictionary<ChunkKey, VegetationHolder>();
        /// <summary>
        /// Cells are only queued by the change event and drained in RefreshVegetation during
        /// Update.
        /// </summary>
        readonly ConcurrentQueue<ChunkKey> changedCells = new ConcurrentQueue<ChunkKey>();
        /// <summary>
        /// Scratch list reused for each growth poll.
        /// </summary>
        readonly List<(ChunkKey Cell, VegetationLayer Layer)> growing
            = new List<(ChunkKey, VegetationLayer)>();
        /// <summary>
        /// Deduplicates cells from events and growth polling within one refresh.
        /// </summary>
        readonly HashSet<ChunkKey> refreshCells = new HashSet<ChunkKey>();
        /// <summary>
        /// An owner must move more than this before its keys are queried again; the same amount
        /// pads the query radius.
        /// </summary>
        const float RequeryDistance = 2f;
        const float GrowthRefreshInterval = 5f;
        /// <summary>
        /// Starts at zero, so the first growth poll happens once now reaches 5.
        /// </summary>
        float lastGrowthRefresh;
        /// <summary>
        /// Set only while Dispose runs, to reject a nested Dispose call.
        /// </summary>
        bool disposing;

        /// <summary>
        /// Keys and Priorities are parallel lists: Priorities[i] belongs to Keys[i].
        /// </summary>
        sealed class OwnerState {
            public Vector3 Position;
            public float Radius;
            public float LastSeen;
            public readonly List<ChunkKey> Keys = new List<ChunkKey>();
            public readonly List<double> Priorities = new List<double>();
        }

        /// <summary>
        /// Holder object under a chunk plus the capsules on it, kept so they can be unregistered on
        /// detach.
        /// </summary>
        sealed class VegetationHolder {
            public GameObject Object;
            public List<CapsuleCollider> Colliders;
        }

        /// <summary>
        /// Depth comes from the terrain's collider depth; normals and colors are built only when a
        /// visual material is given. Vegetation hooks are installed only when a scatter is passed.
        /// </summary>
        public TerrainColliderSet(PlanetTerrain terrain, Transform parent,
            Material visualMaterial, int layer = 0, VegetationScatter vegetation = null) {
            this.terrain = terrain;
            Depth = terrain.Parameters.ColliderDepth;
            bool visual = visualMaterial != null;
            chunks = new TerrainChunkSet(terrain, parent, "TerrainCollider_",
                key => new PatchBuildOptions {
                    WorldSpace = true, WorldOrigin = ColliderOrigin(key),
                    Normals = visual, Colors = visual },
                visualMaterial, colliders: true, layer);
            this.vegetation = vegetation;
            if (vegetation != null) {
                // The list built here reaches AttachVegetationColliders as its extra argument when
                // the chunk loads.
                chunks.BuildExtra = key => {
                    var list = new List<VegetationInstance>();
                    vegetation.CollidersInChunk(key, list);
                    return list;
                };
                chunks.ChunkLoaded = AttachVegetationColliders;
                chunks.ChunkCleanup = DetachVegetationColliders;
                vegetation.Deltas.Changed += OnDeltasChanged;
            }
        }

        /// <summary>
        /// The cell is only queued; its collider chunks are rebuilt on the next Update.
        /// </summary>
        void OnDeltasChanged(ChunkKey cell, VegetationLayer layer) {
            // Only tree and rock layers have colliders.
            if (layer == VegetationLayer.Trees || layer == VegetationLayer.Rocks)
                changedCells.Enqueue(cell);
        }

        public struct VegetationRef {
            public ChunkKey Cell;
            public VegetationLayer Layer;
            public int Index;
            /// <summary>
            /// Formatted anew on each access.
            /// </summary>
            public string Id => VegetationId.Format(Cell, Layer, Index);
        }

        public bool TryGetVegetation(Collider collider, out VegetationRef reference) {
            reference = default;
            // A null collider returns false without a lookup; on a miss the reference stays
            // default.
            return collider != null && vegetationColliders.TryGetValue(collider, out reference);
        }

        public VegetationScatter Vegetation => vegetation;
        /// <summary>
        /// Raised by the number of capsules on attach and lowered once per collider actually
        /// removed on detach.
        /// </summary>
        public int VegetationColliderCount { get; private set; }

        /// <summary>
        /// Builds one child holder under the chunk, rotated so its local up points away from the
        /// planet center, and adds one upright capsule per tree or rock instance. The holder and
        /// its colliders are registered only after every capsule is made.
        /// </summary>
        void AttachVegetationColliders(ChunkKey key, GameObject chunk, object extra) {
            var placed = extra as List<VegetationInstance>;
            ChunkKey cell = vegetation.CellOf(key);
            // The list built with the chunk is used only when the cell has no tree or rock deltas.
            // Otherwise, and on refresh (null extra), the instances are queried again here so they
            // reflect the current deltas.
            if (placed == null || vegetation.Deltas.TryGetCell(cell,
                VegetationLayer.Trees, out _, out _)
                || vegetation.Deltas.TryGetCell(cell, VegetationLayer.Rocks, out _, out _)) {
                placed = new List<VegetationInstance>();
                vegetation.CollidersInChunk(key, placed);
            }
            // An empty chunk gets no holder, so a later detach for it returns at once.
            if (placed.Count == 0) return;
            // All dimensions are checked before any object is created, so an invalid species
            // throws without leaving a partial holder.
            var dimensions = new VegetationColliderDimensions[placed.Count];
            for (int i = 0; i < placed.Count; i++) {
                if (!VegetationColliderCapsule.TryDimensions(
                    vegetation.Catalog[(int)placed[i].Species],
                    placed[i].Scale, out dimensions[i])) {
                    Debug.LogError($"[Terrain] vegetation_collider_invalid: chunk {key}, "
                        + $"species {placed[i].Species}, instance {placed[i].Index}");
                    throw new InvalidOperationException("vegetation_collider_invalid");
                }
            }
            // Unit direction of the chunk center, used as the outward axis of the holder.
            Vector3 center = TerrainConvert.ToVector3(IcoSphere.Center(key));
            // World-space origin of the chunk, subtracted from instance positions below.
            Vec3d origin = FloatingOrigin.ToWorld(chunk.transform.position);
            GameObject holder = new GameObject("Vegetation") { layer = chunk.layer };
            var colliders = new List<CapsuleCollider>(placed.Count);
            bool completed = false;
            try {
                holder.transform.SetParent(chunk.transform, false);
                holder.transform.SetPositionAndRotation(chunk.transform.position,
                    Quaternion.FromToRotation(Vector3.up, center));
                // Rotates world-space offsets into the holder's local frame, where capsule centers
                // are expressed.
                Quaternion inverseRotation = Quaternion.Inverse(holder.transform.rotation);
                for (int i = 0; i < placed.Count; i++) {
                    var instance = placed[i];
                    var species = vegetation.Catalog[(int)instance.Species];
                    var collider = holder.AddComponent<CapsuleCollider>();
                    colliders.Add(collider);
                    collider.radius = dimensions[i].Radius;
                    collider.height = dimensions[i].Height;
                    // Direction 1 is the Y axis, so each capsule stands along the holder's local
                    // up.
                    collider.direction = 1;
                    // Local offset of the instance from the chunk origin, lifted along local up by
                    // CenterOffset so the capsule sits above the ground point.
                    collider.center = inverseRotation * TerrainConvert.ToVector3(
                        instance.Position - origin)
                        + Vector3.up * dimensions[i].CenterOffset;
                    vegetationColliders[collider] = new VegetationRef {
                        Cell = cell,
                        Layer = species.Layer,
                        Index = instance.Index,
                    };
                }
                // Registered only after every collider is made; a throw before this leaves neither
                // the holder nor the count changed.
                vegetationHolders[key] = new VegetationHolder {
                    Object = holder, Colliders = colliders,
                };
                VegetationColliderCount += colliders.Count;
                completed = true;
            }
            finally {
                // On failure the holder is deactivated at once (Destroy is deferred to the end of
                // the frame) and its capsules are unregistered.
                if (!completed) {
                    holder.SetActive(false);
                    foreach (var collider in colliders)
                        vegetationColliders.Remove(collider);
                    UnityEngine.Object.Destroy(holder);
                }
            }
        }

        void DetachVegetationColliders(ChunkKey key) {
            // A key with no holder is ignored, so a detach twice or after an empty attach does
            // nothing.
            if (!vegetationHolders.TryGetValue(key, out var holder)) return;
            vegetationHolders.Remove(key);
            foreach (var collider in holder.Colliders) {
                // Only colliders still in the map lower the count, so it cannot be lowered twice
                // for one collider.
                if (vegetationColliders.Remove(collider))
                    VegetationColliderCount--;
            }
            // If the holder object is already destroyed, only the bookkeeping above is done.
            if (holder.Object == null) return;
            holder.Object.SetActive(false);
            UnityEngine.Object.Destroy(holder.Object);
        }

        // Collider chunks may be finer than vegetation cells. Map a cell
        // down to the collider chunks it overlaps.
        List<ChunkKey> ColliderChunksOfCell(ChunkKey cell) {
            // Each extra level of depth splits every key into four; with Depth 7 and a cell at
            // depth 5, up is 2 and the cell yields 1, then 4, then 16 keys. A cell deeper than
            // Depth yields none, so its changes refresh nothing.
            int up = Depth - cell.Depth;
            if (up < 0) return new List<ChunkKey>();
            var keys = new List<ChunkKey> { cell };
            for (int i = 0; i < up; i++) {
                var next = new List<ChunkKey>(keys.Count * 4);
                foreach (var key in keys)
                    for (int child = 0; child < 4; child++) next.Add(key.Child(child));
                keys = next;
            }
            return keys;
        }

        void RefreshChunk(ChunkKey key) {
            // Chunks that are not loaded are skipped; they get current vegetation through
            // ChunkLoaded when they load.
            if (!chunks.TryGetLoaded(key, out var chunk)) return;
            DetachVegetationColliders(key);
            // A null extra makes the attach query instances again, so they reflect current deltas.
            AttachVegetationColliders(key, chunk, null);
        }

        // Rebuild the holder of every collider chunk overlapping a changed
        // vegetation cell. One snapshot covers all cells changed this frame.
        void RefreshVegetation(float now) {
            // Without a scatter no cells are queued and growth is never polled.
            if (vegetation == null) return;
            refreshCells.Clear();
            while (changedCells.TryDequeue(out var changed)) refreshCells.Add(changed);
            // Growing tree and rock cells are polled every 5 s so capsule sizes follow growth.
            // Changed events alone do not cover this.
            if (now - lastGrowthRefresh >= GrowthRefreshInterval) {
                lastGrowthRefresh = now;
                growing.Clear();
                // Growing cells are read at the deltas' own clock, not at the now passed to
                // Update.
                vegetation.Deltas.GrowingCells(growing, vegetation.Deltas.Now);
                foreach (var (cell, layer) in growing)
                    if (layer == VegetationLayer.Trees ||
                        layer == VegetationLayer.Rocks) refreshCells.Add(cell);
            }
            // Nothing changed and no growth poll found work, so no batch is opened.
            if (refreshCells.Count == 0) return;
            // Neighbouring cells can map to the same collider chunk; seen keeps each key once, in
            // first-seen order.
            var keys = new List<ChunkKey>();
            var seen = new HashSet<ChunkKey>();
            foreach (var cell in refreshCells)
                foreach (var key in ColliderChunksOfCell(cell))
                    if (seen.Add(key)) keys.Add(key);
            // Every refresh in this call happens inside one invalidation batch on the chunk set.
            chunks.BeginInvalidationBatch(keys);
            try {
                foreach (var key in keys) RefreshChunk(key);
            }
            catch (Exception error) {
                var cleanupErrors = new List<Exception>();
                CleanupChunks(keys, chunks.PrepareInvalidation, cleanupErrors);
                CleanupChunks(keys, DetachVegetationColliders, cleanupErrors);
                CleanupChunks(keys, chunks.Invalidate, cleanupErrors);
                // If cleanup also failed, the refresh error comes first in the aggregate;
                // otherwise the refresh error is rethrown unchanged.
                if (cleanupErrors.Count > 0) {
                    cleanupErrors.Insert(0, error);
                    throw new AggregateException(
                        "terrain_vegetation_refresh_cleanup_failed",
                        cleanupErrors);
                }
                throw;
            }
            finally {
                // The batch is closed on every path, including after a rethrow.
                chunks.EndInvalidationBatch(keys);
            }
        }

        /// <summary>
        /// Runs the cleanup for each key and collects any exceptions instead of stopping at the
        /// first.
        /// </summary>
        static void CleanupChunks(List<ChunkKey> keys,
            Action<ChunkKey> cleanup, List<Exception> errors) {
            foreach (var key in keys) {
                try { cleanup(key); }
                catch (Exception error) { errors.Add(error); }
            }
        }

        public int Depth { get; }
        /// <summary>
        /// With a floating origin, each collider chunk is built around a snapped point at the chunk
        /// center scaled to planet radius; otherwise around zero.
        /// </summary>
        Vec3d ColliderOrigin(ChunkKey key) => FloatingOrigin.Enabled
            ? FloatingOrigin.Snap(IcoSphere.Center(key) * terrain.Radius)
            : Vec3d.Zero;

        public TerrainChunkSet Chunks => chunks;

        public float UnloadDelay {
            get => chunks.UnloadDelay;
            set => chunks.UnloadDelay = value;
        }

        public ChunkKey KeyAt(Vector3 position) =>
            IcoSphere.Locate(FloatingOrigin.ToWorld(position), Depth);

        /// <summary>
        /// An unset position always reports not loaded.
        /// </summary>
        public bool IsGroundLoaded(Vector3 position) =>
            IsSet(position) && chunks.IsLoaded(KeyAt(position));

        /// <summary>
        /// A world position within 0.001 of the planet center, whose squared length is at most
        /// 1e-6, counts as unset.
        /// </summary>
        static bool IsSet(Vector3 position) => FloatingOrigin.ToWorld(position).LengthSquared > 1e-6;

        /// <summary>
        /// Chunk keys are recomputed only when the owner moved more than RequeryDistance or changed
        /// radius, but the cached keys are required on every call. Each key's priority is its angle
        /// from the owner's direction plus priorityOffset.
        /// </summary>
        public void RequireAround(int ownerId, Vector3 position, float radius, float now, double priorityOffset = 0) {
            chunks.EnsureUsable();
            if (!IsSet(position)) return;
            if (!owners.TryGetValue(ownerId, out var owner)) {
                // An x of float.MaxValue guarantees the first call for a new owner requeries.
                owner = new OwnerState { Position = new Vector3(float.MaxValue, 0, 0) };
                owners.Add(ownerId, owner);
            }
            owner.LastSeen = now;
            bool requery = (owner.Position - position).sqrMagnitude > RequeryDistance * RequeryDistance
                || !Mathf.Approximately(owner.Radius, radius);
            if (requery) {
                owner.Position = position; owner.Radius = radius;
                owner.Keys.Clear(); owner.Priorities.Clear();
                // Query angle in radians: radius 100 on a planet of radius 6000 gives (100 + 2) /
                // 6000, about 0.017.
                double angle = (radius + RequeryDistance) / terrain.Radius;
                Vec3d worldPosition = FloatingOrigin.ToWorld(position);
                IcoSphere.Query(worldPosition, angle, Depth, owner.Keys);
                Vec3d direction = worldPosition.Normalized();
                foreach (ChunkKey key in owner.Keys)
                    owner.Priorities.Add(Vec3d.Angle(direction, IcoSphere.Center(key)));
            }
            for (int i = 0; i < owner.Keys.Count; i++)
                chunks.Require(owner.Keys[i], now, owner.Priorities[i] + priorityOffset);
        }

        /// <summary>
        /// Loads chunks synchronously within radius, with no padding, no owner tracking and no
        /// unset-position check.
        /// </summary>
        public void EnsureLoadedNow(Vector3 position, float radius, float now) {
            chunks.EnsureUsable();
            var keys = new List<ChunkKey>();
            IcoSphere.Query(FloatingOrigin.ToWorld(position), radius / terrain.Radius, Depth, keys);
            foreach (ChunkKey key in keys) chunks.EnsureLoadedNow(key, now);
        }

        /// <summary>
        /// Prunes stale owners, steps the chunk set within the budget, then rebuilds vegetation for
        /// changed cells after that frame's loads. Removing an owner only stops this class
        /// requiring its keys.
        /// </summary>
        public void Update(float now, double budgetMs) {
            chunks.EnsureNoInvalidationBatch();
            chunks.EnsureUsable();
            staleOwners.Clear();
            foreach (var pair in owners)
                if (now - pair.Value.LastSeen > 30) staleOwners.Add(pair.Key);
            foreach (int id in staleOwners) owners.Remove(id);
            // Materials are updated only when the chunks are drawn, since only then does the
            // shared surface material matter.
            if (chunks.HasVisuals) TerrainMaterials.Update();
            chunks.Update(now, budgetMs);
            RefreshVegetation(now);
        }

        /// <summary>
        /// Unsubscribes first so no new cells are queued, disposes the chunks, then detaches any
        /// holders still recorded. Every failure is collected and thrown together after the flag is
        /// cleared.
        /// </summary>
        public void Dispose() {
            chunks.EnsureCanDispose();
            if (disposing) throw new InvalidOperationException(
                "terrain_chunk_disposal_in_progress");
            disposing = true;
            var errors = new List<Exception>();
            try {
                if (vegetation != null)
                    vegetation.Deltas.Changed -= OnDeltasChanged;
                try { chunks.Dispose(); } catch (Exception error) { errors.Add(error); }
                // Keys are copied because detaching removes entries from vegetationHolders.
                foreach (ChunkKey key in new List<ChunkKey>(vegetationHolders.Keys)) {
                    try { DetachVegetationColliders(key); }
                    catch (Exception error) { errors.Add(error); }
                }
            }
            finally {
                disposing = false;
            }
            TerrainChunkSet.ThrowCleanupFailures(errors, "terrain_collider_disposal_failed");
        }
    }

    // View-dependent terrain cut over a spherical quadtree. Near terrain is
    // refined down to maxDepth; far terrain is coarser. Readiness updates happen
    // on a cadence, but visibility can change every frame without rebuilding meshes.
    public sealed class TerrainLodRenderer : IDisposable {
        readonly PlanetTerrain terrain;
        readonly TerrainChunkSet chunks;
        readonly int maxDepth;
        /// <summary>
        /// Leaves of the current cut, rebuilt on each refresh.
        /// </summary>
        readonly HashSet<ChunkKey> selected = new HashSet<ChunkKey>();
        /// <summary>
        /// Chunks currently visible; may include unselected keys kept until coverage lets them go.
        /// </summary>
        readonly HashSet<ChunkKey> shown = new HashSet<ChunkKey>();
        readonly HashSet<ChunkKey> nextShown = new HashSet<ChunkKey>();
        /// <summary>
        /// Leaves in traversal order, filled by SelectNode and copied into selected.
        /// </summary>
        readonly List<ChunkKey> selectedList = new List<ChunkKey>();
        readonly LodCoverage coverage = new LodCoverage();
        /// <summary>
        /// Distance of each selected leaf, used as its load priority.
        /// </summary>
        readonly Dictionary<ChunkKey, double> distances = new Dictionary<ChunkKey, double>();
        /// <summary>
        /// Created once so each coverage rebuild reuses the same delegate.
        /// </summary>
        readonly Func<ChunkKey, bool> isLoaded;
        /// <summary>
        /// Starts at zero, so the first Update with a valid camera selects.
        /// </summary>
        float nextRefresh;
        /// <summary>
        /// Terrain height below the camera and the camera's height above it, set in Select and read
        /// by every SelectNode call.
        /// </summary>
        double groundHeight;
        double cameraAltitude;

        /// <summary>
        /// A node splits while its distance is below LodFactor times its edge length.
        /// </summary>
        public double LodFactor = 1.6;
        /// <summary>
        /// Minimum time between selections, in the same units as now.
        /// </summary>
        public float RefreshInterval = 0.15f;

        public TerrainLodRenderer(PlanetTerrain terrain, Transform parent, Material material, int maxDepth)
            : this(terrain, parent, material, maxDepth, "TerrainLod_", null) { }

        // Derivative renderers use the same selector with different materials,
        // chunk naming and optional chunk options.
        public TerrainLodRenderer(PlanetTerrain terrain, Transform parent, Material material,
            int maxDepth, string namePrefix,
            Func<ChunkKey, PatchBuildOptions> optionsFor) {
            // A negative maxDepth is clamped to 0, which selects only the 20 root faces.
            this.terrain = terrain; this.maxDepth = Math.Max(0, maxDepth);
            int segments = terrain.Parameters.PatchSegments;
            chunks = new TerrainChunkSet(terrain, parent, namePrefix,
                optionsFor ?? (key => PatchBuildOptions.Render(SkirtDepth(key, segments))),
                material);
            // Chunks start hidden; UpdateShown and the per-frame loop in Update decide visibility.
            chunks.UnloadDelay = 1.0f;
            chunks.DefaultVisible = false;
            isLoaded = chunks.IsLoaded;
        }

        double SkirtDepth(ChunkKey key, int segments) {
            // Skirt is 5% of the edge plus two segment lengths, kept between 1 and 80: edge 100
            // with 32 segments gives 5 + 6.25 = 11.25, while edge 1000 gives 112.5, clamped to 80.
            double edge = IcoSphere.EdgeLength(key.Depth, terrain.Radius);
            return Math.Max(1, Math.Min(80, edge * 0.05 + 2 * edge / segments));
        }

        public int SelectedCount => selected.Count;
        public int ShownCount => shown.Count;
        public double LastSelectionMs { get; private set; }
        public double LastChunkUpdateMs { get; private set; }
        public double LastVisibilityMs { get; private set; }
        /// <summary>
        /// Counted afresh on each read by checking every selected key.
        /// </summary>
        public int SelectedLoadedCount {
            get {
                int count = 0;
                foreach (ChunkKey key in selected) if (chunks.IsLoaded(key)) count++;
                return count;
            }
        }
        public TerrainChunkSet Chunks => chunks;

        // Conservative horizon for a surface viewer on the loaded peak-height
        // datum.
        public static float ViewDistance(PlanetTerrain terrain, Vector3 viewer) {
            // Sums the tangent distance from the viewer to the horizon and from the horizon to the
            // highest peak, plus 10%. With radius 1000, altitude 2 and peak 10 this is (sqrt(4004)
            // + sqrt(20100)) * 1.1, about (63.3 + 141.8) * 1.1 = 225.6. Altitude is at least 2.
            double radius = terrain.Radius;
            double altitude = Math.Max(2, FloatingOrigin.ToWorld(viewer).Length - radius);
            double horizon = Math.Sqrt((radius + altitude) * (radius + altitude) - radius * radius);
            double peak = Math.Sqrt((radius + terrain.PeakHeight) * (radius + terrain.PeakHeight) - radius * radius);
            return (float)((horizon + peak) * 1.1);
        }

        public void Update(Vector3 camera, float now, double budgetMs) {
            long stage = Stopwatch.GetTimestamp();
            LastSelectionMs = 0;
            Vec3d worldCamera = FloatingOrigin.ToWorld(camera);
            // Selection runs only on the refresh cadence and when the camera is more than one unit
            // from the planet center.
            if (now >= nextRefresh && worldCamera.LengthSquared > 1.0) {
                nextRefresh = now + RefreshInterval;
                Select(worldCamera);
                UpdateShown();
                LastSelectionMs = ElapsedMs(stage);
            }
            stage = Stopwatch.GetTimestamp();
            // Both selected and shown keys are required every frame, so coarser chunks kept on
            // screen stay loaded; keys without a distance get priority 0.
            foreach (ChunkKey key in selected)
                chunks.Require(key, now, distances.TryGetValue(key, out double distance) ? distance : 0);
            foreach (ChunkKey key in shown)
                chunks.Require(key, now, distances.TryGetValue(key, out double distance) ? distance : 0);
            TerrainMaterials.Update();
            chunks.Update(now, budgetMs);
            LastChunkUpdateMs = ElapsedMs(stage);
            stage = Stopwatch.GetTimestamp();
            // Runs every frame, so a selected chunk becomes visible once it is in shown even
            // between refreshes.
            foreach (ChunkKey key in selected) chunks.SetVisible(key, shown.Contains(key));
            LastVisibilityMs = ElapsedMs(stage);
        }

        static double ElapsedMs(long started) =>
            (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency;

        /// <summary>
        /// Angular cutoff is the viewer's horizon angle plus the angle at which the highest peak
        /// can still rise above it, the angular form of ViewDistance.
        /// </summary>
        void Select(Vec3d camera) {
            selected.Clear(); selectedList.Clear(); distances.Clear();
            double radius = terrain.Radius;
            double altitude = Math.Max(2, camera.Length - radius);
            double horizon = Math.Acos(radius / (radius + altitude))
                + Math.Acos(radius / (radius + terrain.PeakHeight));
            Vec3d direction = camera.Normalized();
            groundHeight = terrain.Height(direction);
            // Altitude above the actual ground below the camera, not above the base radius.
            cameraAltitude = camera.Length - radius - groundHeight;
            Vec3d a, b, c;
            for (int face = 0; face < 20; face++) {
                IcoSphere.FaceCorners(face, out a, out b, out c);
                SelectNode(new ChunkKey(face, 0, 0), a, b, c, camera, direction, horizon);
            }
            foreach (ChunkKey key in selectedList) selected.Add(key);
        }

        /// <summary>
        /// Culls nodes beyond the horizon, measures the nearest possible distance to the node, and
        /// either recurses into the four children or records the node as a leaf with that distance.
        /// </summary>
        void SelectNode(ChunkKey key, Vec3d a, Vec3d b, Vec3d c, Vec3d camera, Vec3d direction, double horizon) {
            Vec3d center = (a + b + c).Normalized();
            // Extent is the angle from the centroid to the farthest corner, a bound on the node's
            // angular radius.
            double extent = Math.Max(Vec3d.Angle(center, a),
                Math.Max(Vec3d.Angle(center, b), Vec3d.Angle(center, c)));
            double centerAngle = Vec3d.Angle(direction, center);
            // Even the nearest point of the node lies beyond the horizon, so it and its whole
            // subtree are dropped.
            if (centerAngle - extent > horizon) return;
            double radius = terrain.Radius;
            // Arc length to the nearest point of the node, zero when the camera lies over it.
            double groundDistance = Math.Max(0, (centerAngle - extent) * radius);
            // Only the camera's height above the terrain envelope that may lie
            // between it and the chunk counts toward the distance.
            double containingHeight = Math.Min(terrain.PeakHeight + Math.Abs(groundHeight),
                groundDistance);
            double cameraAboveEnvelope = Math.Max(0, cameraAltitude - containingHeight);
            double distance = Math.Sqrt(groundDistance * groundDistance + cameraAboveEnvelope * cameraAboveEnvelope);
            Vec3d ab, bc, ca;
            // With LodFactor 1.6 and an edge of 500, the node splits while distance is below 800,
            // unless it is already at maxDepth.
            if (key.Depth < maxDepth && distance < LodFactor * IcoSphere.EdgeLength(key.Depth, radius)) {
                for (int child = 0; child < 4; child++) {
                    IcoSphere.ChildCorners(child, a, b, c, out ab, out bc, out ca);
                    SelectNode(key.Child(child), ab, bc, ca, camera, direction, horizon);
                }
            }
            else { selectedList.Add(key); distances[key] = distance; }
        }

        /// <summary>
        /// Keeps previously shown coarse chunks until coverage says their area is covered, adds
        /// loaded selected chunks that have no shown ancestor, then drops unselected chunks that
        /// sit under another shown chunk.
        /// </summary>
        void UpdateShown() {
            coverage.Rebuild(selected, isLoaded);
            nextShown.Clear();
            foreach (ChunkKey key in shown) {
                // An old chunk stays shown while coverage cannot release it and the chunk set
                // still holds it.
                if (!selected.Contains(key) && !coverage.CanRelease(key) && chunks.Contains(key)) nextShown.Add(key);
            }
            foreach (ChunkKey key in selected) {
                // Checks ancestors in nextShown, which holds the kept chunks and the selected
                // chunks added so far, so a loaded selected chunk under a kept coarser one stays
                // hidden.
                if (chunks.IsLoaded(key) && !HasShownAncestor(key)) nextShown.Add(key);
            }
            // Removes unselected chunks that now have a shown ancestor, such as finer old chunks
            // under a newly shown coarse one.
            nextShown.RemoveWhere(key => !selected.Contains(key) && HasShownAncestorIn(key, nextShown));
            // Hides only chunks leaving the set before showing the new set.
            foreach (ChunkKey key in shown) {
                if (!nextShown.Contains(key)) chunks.SetVisible(key, false);
            }
            shown.Clear();
            foreach (ChunkKey key in nextShown) { shown.Add(key); chunks.SetVisible(key, true); }
        }

        bool HasShownAncestor(ChunkKey key) => HasShownAncestorIn(key, nextShown);

        /// <summary>
        /// Walks up from the parent to depth 0; the key itself is not checked.
        /// </summary>
        static bool HasShownAncestorIn(ChunkKey key, HashSet<ChunkKey> set) {
            ChunkKey p = key;
            while (p.Depth > 0) { p = p.Parent; if (set.Contains(p)) return true; }
            return false;
        }

        public void Dispose() => chunks.Dispose();
    }

    public static class TerrainMaterials {
        /// <summary>
        /// Each texture layer is DetailSize * DetailSize * 4 bytes, 1,048,576 for 512.
        /// </summary>
        public const int DetailSize = 512;
        static Material surface;
        /// <summary>
        /// Started at most once, from the first Surface access.
        /// </summary>
        static System.Threading.Tasks.Task<(byte[] Near, byte[] Distant)> generation;
        /// <summary>
        /// Set once the textures are applied, generation failed, or no generation will run.
        /// </summary>
        static bool applied;

        /// <summary>
        /// Built lazily: tries each shader in order and takes the first that loads and is
        /// supported, then starts detail texture work.
        /// </summary>
        public static Material Surface {
            get {
                if (surface != null) return surface;
                Shader shader = Resources.Load<Shader>("ForeverTerrainSplat");
                if (shader == null || !shader.isSupported)
                    shader = Resources.Load<Shader>("ForeverTerrainVertexColor");
                if (shader == null || !shader.isSupported) shader = Shader.Find("Standard");
                surface = new Material(shader) { name = "ForeverTerrainSurface" };
                StartDetailTextures();
                return surface;
            }
        }

        /// <summary>
        /// Also true when generation failed or was skipped, so it marks that nothing more is
        /// pending, not that textures exist.
        /// </summary>
        public static bool DetailReady => applied;

        static void StartDetailTextures() {
            // If a task already exists or there is no graphics device, detail is marked applied
            // and no new task starts.
            if (generation != null || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) {
                applied = true; return;
            }
            // File name includes the texture size, so a cache of another size is not reused.
            string cache = System.IO.Path.Combine(Application.persistentDataPath,
                "ForeverTerrain",
                $"detail-v1-{DetailSize}.bin");
            generation = System.Threading.Tasks.Task.Run(() => LoadOrGenerate(cache));
        }

        /// <summary>
        /// Runs on a thread pool thread and uses only file input and output and byte arrays.
        /// </summary>
        static (byte[] Near, byte[] Distant) LoadOrGenerate(string cache) {
            const int layer = DetailSize * DetailSize * 4;
            try {
                if (System.IO.File.Exists(cache)) {
                    byte[] stored = System.IO.File.ReadAllBytes(cache);
                    // A cache of any other length is ignored and the textures are generated again.
                    if (stored.Length == layer * 2) {
                        var near = new byte[layer]; var distant = new byte[layer];
                        Buffer.BlockCopy(stored, 0, near, 0, layer);
                        Buffer.BlockCopy(stored, layer, distant, 0, layer);
                        return (near, distant);
                    }
                }
            }
            catch (System.IO.IOException) { }
            // Generate before touching storage so a deleted cache, missing
            // directory, read-only cache, or replace conflict cannot prevent
            // terrain from using the procedural fallback textures.
            DetailTextureGenerator.Generate(DetailSize, out byte[] generatedNear,
                out byte[] generatedDistant);
            try {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(cache));
                byte[] data = new byte[layer * 2];
                Buffer.BlockCopy(generatedNear, 0, data, 0, layer);
                Buffer.BlockCopy(generatedDistant, 0, data, layer, layer);
                // Written under a temporary name first so the cache name never points at a partial
                // file; the old file is deleted because a two-argument File.Move does not
                // overwrite.
                string written = cache + ".tmp";
                System.IO.File.WriteAllBytes(written, data);
                if (System.IO.File.Exists(cache)) System.IO.File.Delete(cache);
                System.IO.File.Move(written, cache);
            }
            catch (System.IO.IOException) { }
            catch (UnauthorizedAccessException) { }
            return (generatedNear, generatedDistant);
        }

        /// <summary>
        /// Applies at most once, on the first call after the task completes; later calls return at
        /// once.
        /// </summary>
        public static void Update() {
            if (applied || generation == null || !generation.IsCompleted) return;
            applied = true;
            if (generation.IsFaulted) {
                Debug.LogWarning($"[Terrain] Detail texture generation failed: " +
                    $"{generation.Exception?.GetBaseException().Message}");
                return;
            }
            // surface is non-null here because the task is started only from the Surface getter
            // after it is assigned.
            var (near, distant) = generation.Result;
            surface.SetTexture("_DetailA", CreateTexture("ForeverTerrainDetailA", near));
            surface.SetTexture("_DetailB", CreateTexture("ForeverTerrainDetailB", distant));
        }

        static Texture2D CreateTexture(string name, byte[] rgba) {
            // Mipmapped and linear RGBA32; the byte array must hold DetailSize * DetailSize * 4
            // bytes for mip 0.
            var texture = new Texture2D(DetailSize, DetailSize, TextureFormat.RGBA32, true, true) {
                name = name, wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Trilinear, anisoLevel = 8
            };
            texture.SetPixelData(rgba, 0);
            // Builds the mipmaps and releases the CPU copy, so the texture cannot be read back
            // afterwards.
            texture.Apply(true, true);
            return texture;
        }
    }
}
