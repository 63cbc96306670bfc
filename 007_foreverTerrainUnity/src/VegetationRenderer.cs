/*
 * Streams instanced vegetation around the camera and draws it with Graphics.DrawMeshInstanced.
 * Each Update works out which icosphere cells each layer needs and builds per-cell instance
 * matrices on thread-pool tasks. Finished cells are merged into render groups keyed by grandparent
 * cell; each group's draw batches are prepared on another task and then applied on the main thread
 * within a time budget. Every applied batch is then drawn, either one by one or packed into shared
 * buckets. The cells, queue, jobs, groups, uploads and activeUpload state stays on the calling
 * thread, while background tasks get only snapshots and are polled for completion. Floating-origin
 * shifts rewrite applied matrices in place, and Dispose drops the event subscriptions and destroys
 * the materials and meshes this class created.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using forever.Terrain;
using Renderer = UnityEngine.Renderer;
using UnityEngine;
using UnityEngine.Rendering;
using UProfiler = UnityEngine.Profiling.Profiler;

namespace forever.Terrain.Unity {
    /// <summary>
    /// Owns the whole cell-to-draw pipeline for one VegetationScatter, so Update must be called
    /// once per frame from the thread that uses the Unity API, and Dispose must be called to unhook
    /// its static event handlers.
    /// </summary>
    public sealed class VegetationRenderer : IDisposable {
        public const string MeshResourcePath = "LowpolyNatureBundle/Prefab/";
        public const string SubmissionModeEnvironment = "FOREVER_VEGETATION_SUBMISSION";
        /// <summary>
        /// Cached shader property ID for the per-instance tint array, set both on upload blocks and
        /// on packed bucket blocks so the instanced shader reads one tint per matrix.
        /// </summary>
        static readonly int TintId = Shader.PropertyToID("_Tint");
        // Per-layer sink along the outward axis, multiplied by the instance scale.
        public static float MaximumSink(VegetationLayer layer) => Sink[(int)layer];
        /// <summary>
        /// Indexed by the layer's integer value and the same length as Ranges, so a layer value
        /// outside 0 to 4 throws IndexOutOfRangeException here and in Build.
        /// </summary>
        static readonly float[] Sink = { 0.15f, 0.1f, 0.2f, 0.02f, 0.05f };

        /// <summary>
        /// Per-layer view range in terrain units, scaled by DetailScale and reduced by camera
        /// altitude in Requery; the array is public and mutable, but only SetRanges forces an
        /// immediate requery after a change.
        /// </summary>
        public readonly float[] Ranges = { 380f, 150f, 180f, 60f, 55f };
        public float DetailScale { get; set; } = 1f;
        /// <summary>
        /// Detail scale the last requery used; -1 differs from any value it is compared with in
        /// normal use, so the first Update and any Update after SetRanges changes a range trigger a
        /// requery.
        /// </summary>
        float queriedDetailScale = -1f;
        /// <summary>
        /// Output of one background Build: matrices and tints are keyed by species * 256 + variant
        /// and kept in parallel lists in the same order, and matrix translations are relative to
        /// Origin so positions far from the world origin keep float precision.
        /// </summary>
        sealed class CellData {
            public int Count;
            public Vec3d Origin;
            public readonly Dictionary<int, List<Matrix4x4>> Matrices = new();
            public readonly Dictionary<int, List<Vector4>> Tints = new();
            public readonly List<VegetationInstance> Instances = new();
        }
        /// <summary>
        /// Tracking record for one (cell, layer) in the cells map; Task is non-null only while a
        /// build runs, Data keeps the last successful build, and Requeue asks CollectJobs to
        /// rebuild once the running job ends.
        /// </summary>
        sealed class CellEntry {
            public Task<CellData> Task;
            public CancellationTokenSource Cancellation;
            public CellData Data;
            public double Priority;
            public bool Requeue;
            public RenderGroup Group;
            public (ChunkKey Cell, VegetationLayer Layer) Key;
        }
        /// <summary>
        /// Merged draw state for all cells sharing a grandparent cell and layer; Revision rises on
        /// every MarkUpload so a preparation started earlier can be recognised as stale, and Count
        /// holds the instances last applied so InstanceCount can be adjusted by difference.
        /// </summary>
        sealed class RenderGroup {
            public bool Queued;
            public int Revision;
            public int Count;
            public readonly HashSet<CellEntry> Cells = new();
            public List<DrawBatch> Batches = new();
            public VegetationRenderSnapshot Uploaded = new();
        }
        /// <summary>
        /// Snapshot of one cell handed to PrepareUpload; Shift is the cell origin in local
        /// floating-origin space at the moment the upload started.
        /// </summary>
        sealed class UploadCell {
            public (ChunkKey Cell, VegetationLayer Layer) Key;
            public CellData Data;
            public Vector3 Shift;
        }
        /// <summary>
        /// Pairs a prototype with its mesh bounds read on the main thread, so PrepareUpload on the
        /// thread pool never touches the Mesh object.
        /// </summary>
        sealed class UploadPrototype {
            public Prototype Prototype;
            public Bounds MeshBounds;
        }
        sealed class PreparedDrawBatch {
            public Prototype Prototype;
            public Matrix4x4[] Matrices;
            public Vector4[] Tints;
            public Bounds Bounds;
        }
        /// <summary>
        /// Result of PrepareUpload; Count is instances per key summed once, not once per prototype,
        /// and Uploaded becomes the group's snapshot when applied.
        /// </summary>
        sealed class PreparedUpload {
            public int Count;
            public double PreparationMilliseconds;
            public readonly List<PreparedDrawBatch> Batches = new();
            public readonly VegetationRenderSnapshot Uploaded = new();
        }
        /// <summary>
        /// Tracks the single in-flight group upload across frames; NextBatch lets AdvanceUpload
        /// resume where its time budget ran out, and StagedBatches replaces the group's batches
        /// only once all are built.
        /// </summary>
        sealed class UploadWork {
            public RenderGroup Group;
            public Task<PreparedUpload> Task;
            public PreparedUpload Prepared;
            public List<DrawBatch> StagedBatches;
            public int NextBatch;
            public int Revision;
        }
        /// <summary>
        /// One instanced draw of at most BatchSize matrices; Block carries the tint array and, for
        /// climate-coloured prototypes, an averaged colour.
        /// </summary>
        sealed class DrawBatch {
            public Prototype Prototype;
            public Matrix4x4[] Matrices;
            public MaterialPropertyBlock Block;
            public Vector4[] Tints;
            public Bounds Bounds;
        }
        /// <summary>
        /// Collects, per frame, batches sharing mesh, material, submesh and shadow settings so they
        /// can be drawn as fewer full-size calls; Packed and PackedEpoch remember what the target
        /// arrays were last filled from, and the target lists only grow so their arrays are reused.
        /// </summary>
        sealed class SubmissionBucket {
            public Mesh Mesh;
            public Material Material;
            public int SubMesh;
            public ShadowCastingMode Shadows;
            public bool ReceiveShadows;
            public bool Active;
            public int Targets;
            public readonly List<DrawBatch> Members = new();
            public readonly List<DrawBatch> Packed = new();
            public int PackedEpoch = -1;
            public readonly List<Matrix4x4[]> Matrices = new();
            public readonly List<Vector4[]> Tints = new();
            public readonly List<MaterialPropertyBlock> Blocks = new();
            public readonly List<int> Counts = new();
        }
        /// <summary>
        /// One drawable part of a vegetation variant; SubMesh -1 means every submesh of Mesh,
        /// LocalTransform places the part inside the instance frame, and Bucket caches the
        /// prototype's submission bucket.
        /// </summary>
        sealed class Prototype {
            public int SubMesh = -1;
            public Mesh Mesh;
            public Matrix4x4 LocalTransform = Matrix4x4.identity;
            public Material Material;
            public ShadowCastingMode Shadows;
            public bool ReceiveShadows = true;
            public bool ClimateColor;
            public SubmissionBucket Bucket;
        }
        [SuppressMessage("Performance", "CA1822")]
        readonly struct ProfilerSample : IDisposable {
            readonly bool enabled;
            public ProfilerSample(string name) { enabled = UProfiler.enabled; if (enabled) UProfiler.BeginSample(name); }
            public void Dispose() { if (enabled) UProfiler.EndSample(); }
        }
        readonly VegetationScatter scatter;
        /// <summary>
        /// False on a null graphics device; the constructor then returns before loading shaders or
        /// subscribing to events, and Update returns at once.
        /// </summary>
        readonly bool enabled;
        public float RebuildInterval;
        public int Layer;
        const int BatchSize = 1023;
        /// <summary>
        /// Upper bound on simultaneous cell build tasks started by StartJobs.
        /// </summary>
        public int MaxConcurrentJobs = 2;
        /// <summary>
        /// Camera travel in local units before a requery; compared squared, so 8 means 64 against
        /// sqrMagnitude.
        /// </summary>
        public float RequeryDistance = 8f;

        /// <summary>
        /// Every (cell, layer) the last requery asked for, whether built, building or still queued.
        /// </summary>
        readonly Dictionary<(ChunkKey, VegetationLayer), CellEntry> cells = new();
        /// <summary>
        /// Render groups keyed by GroupKey; a group is removed once its last cell is dropped.
        /// </summary>
        readonly Dictionary<(ChunkKey, VegetationLayer), RenderGroup> groups = new();
        /// <summary>
        /// FIFO of groups waiting for StartUpload; RenderGroup.Queued keeps each group in it at
        /// most once.
        /// </summary>
        readonly Queue<RenderGroup> uploads = new();
        UploadWork activeUpload;
        /// <summary>
        /// Set when an upload is queued and kept true by Rebuild while uploads remain, gating
        /// Rebuild in Update.
        /// </summary>
        bool dirty;
        readonly List<CellEntry> jobs = new();
        /// <summary>
        /// Keys waiting for a build, sorted by descending Priority so StartJobs pops the smallest
        /// (nearest) from the end; keys added later by Refresh or CollectJobs go to the end and are
        /// therefore built next.
        /// </summary>
        readonly List<(ChunkKey, VegetationLayer)> queue = new();
        /// <summary>
        /// Resolve cache keyed by species * 256 + variant; a missing Resources mesh is stored as
        /// null so the lookup is not repeated, while an unavailable bundle prefab is not stored and
        /// is asked for again on the next Resolve.
        /// </summary>
        readonly Dictionary<int, Prototype[]> prototypes = new();
        readonly Dictionary<int, Bounds> localBounds = new();
        readonly Func<string, GameObject> bundlePrefabResolver;
        readonly Dictionary<Material, Material> bundleMaterials = new();
        readonly Dictionary<Texture, Material> materials = new();
        readonly Dictionary<Texture, Material> cutoutGrassMaterials = new();
        /// <summary>
        /// Mesh names already warned about, so each missing asset is logged once.
        /// </summary>
        readonly HashSet<string> missing = new();
        readonly List<ChunkKey> query = new();
        readonly List<Mesh> fruitMeshes = new();
        Shader shader;
        Material grassMaterial, fruitMaterial;
        Mesh grassMesh;
        /// <summary>
        /// Starts far away so the first Update's distance test also calls for a requery.
        /// </summary>
        Vector3 lastQuery = new(float.MaxValue, 0f, 0f);
        /// <summary>
        /// Negative infinity lets the first dirty Update rebuild regardless of RebuildInterval.
        /// </summary>
        float lastRebuild = float.NegativeInfinity;
        /// <summary>
        /// Thread-safe queue filled by OnDeltasChanged and drained only by RefreshChanged on the
        /// Update thread.
        /// </summary>
        readonly ConcurrentQueue<(ChunkKey, VegetationLayer)> changed = new();
        readonly List<(ChunkKey, VegetationLayer)> growing = new();
        /// <summary>
        /// Reused buffer for the main camera's six frustum planes.
        /// </summary>
        readonly Plane[] frustum = new Plane[6];
        /// <summary>
        /// Work counters updated with Interlocked and read with Interlocked.Read.
        /// </summary>
        long completedCellJobs;
        long changedCellNotifications;
        long refreshedGrowingCells;
        public float GrowthRefreshInterval = 2f;
        float lastGrowthRefresh;
        /// <summary>
        /// Bucket lookup for BucketFor; prototypes with equal mesh, material, submesh and shadow
        /// settings share one entry.
        /// </summary>
        readonly Dictionary<(Mesh, Material, int, ShadowCastingMode, bool), SubmissionBucket> buckets = new();
        readonly List<SubmissionBucket> activeBuckets = new();
        /// <summary>
        /// Point and spot lights gathered each coalesced frame, packed as position in xyz and range
        /// in w.
        /// </summary>
        readonly List<Vector4> localLights = new();
        readonly List<VegetationSubmissionPacking.Segment> segments = new();
        readonly List<int> sourceCounts = new(), targetCounts = new();
        readonly List<Matrix4x4[]> sourceMatrices = new();
        readonly List<Vector4[]> sourceTints = new();
        readonly HashSet<ReflectionProbe> reflectionProbes = new();
        /// <summary>
        /// Raised on every origin shift; SubmitBuckets repacks any bucket whose PackedEpoch
        /// differs, because packed target arrays hold copies of matrices that OnOriginShifted does
        /// not rewrite.
        /// </summary>
        int submissionEpoch;
        bool probesPresent;
        /// <summary>
        /// Running totals since construction, added from the per-frame properties at the end of
        /// Draw.
        /// </summary>
        long totalDrawFrames, totalCoalescedFrames, totalProbeBlockedFrames;
        long totalSubmittedBatches, totalFrustumCulledBatches, totalInstancedDrawCalls;
        long totalCoalescedSourceBatches, totalCoalescedBatches;
        long totalSkippedClimate, totalSkippedTransparent, totalSkippedShadowOutsideView;
        long totalSkippedLocalLight, totalSkippedSingle, totalRepackedBuckets;
        long totalLocalLightQueries, totalLocalLightsSeen;
        /// <summary>
        /// bundlePrefabResolver may be null, in which case Resolve treats every imported bundle
        /// prefab as unavailable.
        /// </summary>
        public VegetationRenderer(VegetationScatter scatter, int layer = 0, Func<string, GameObject> bundlePrefabResolver = null) {
            this.scatter = scatter;
            this.bundlePrefabResolver = bundlePrefabResolver;
            Layer = layer;
            enabled = SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null;
            if (!enabled) { return; }
            shader = Resources.Load<Shader>("ForeverVegetationInstanced");
            // Falls back to the Standard shader when the instanced vegetation shader is missing or
            // unsupported on this device.
            if (shader == null || !shader.isSupported) { shader = Shader.Find("Standard"); }
            // These three subscriptions are removed in Dispose;
            // ReflectionProbe.reflectionProbeChanged and FloatingOrigin.Shifted are static, so an
            // undisposed renderer stays referenced by them.
            scatter.Deltas.Changed += OnDeltasChanged;
            FloatingOrigin.Shifted += OnOriginShifted;
            ReflectionProbe.reflectionProbeChanged += OnReflectionProbeChanged;
            // The probe event reports only later changes, so probes already active at construction
            // are seeded here.
            foreach (ReflectionProbe probe in UnityEngine.Object.FindObjectsByType<ReflectionProbe>(
                FindObjectsInactive.Exclude, FindObjectsSortMode.None)) {
                if (probe.isActiveAndEnabled) { reflectionProbes.Add(probe); }
            }
            // An unrecognised environment value makes ParseSubmissionMode throw, so construction
            // fails rather than choosing a mode.
            SubmissionMode = ParseSubmissionMode(Environment.GetEnvironmentVariable(SubmissionModeEnvironment));
            if (SubmissionMode != VegetationSubmissionMode.Legacy) {
                UnityEngine.Debug.Log($"[Vegetation] submission mode {SubmissionMode}");
            }
        }
        /// <summary>
        /// Null, empty or "legacy" gives Legacy and "coalesced" gives CoalescedVisible; comparison
        /// is exact and case-sensitive, so "Coalesced" throws ArgumentException.
        /// </summary>
        public static VegetationSubmissionMode ParseSubmissionMode(string value) {
            if (string.IsNullOrEmpty(value) || value == "legacy") { return VegetationSubmissionMode.Legacy; }
            if (value == "coalesced") { return VegetationSubmissionMode.CoalescedVisible; }
            throw new ArgumentException("FOREVER_VEGETATION_SUBMISSION must be 'legacy' or 'coalesced'", nameof(value));
        }
        /// <summary>
        /// Moves everything already applied into the new local frame by subtracting delta from each
        /// matrix translation and bounds centre, and from lastQuery so requery distance stays
        /// consistent; cell data needs no change because its matrices are relative to
        /// CellData.Origin and converted with ToLocal at upload start.
        /// </summary>
        void OnOriginShifted(Vector3 delta) {
            lastQuery -= delta;
            submissionEpoch++;
            foreach (RenderGroup group in groups.Values) {
                foreach (DrawBatch batch in group.Batches) {
                    for (int i = 0; i < batch.Matrices.Length; i++) {
                        batch.Matrices[i].m03 -= delta.x;
                        batch.Matrices[i].m13 -= delta.y;
                        batch.Matrices[i].m23 -= delta.z;
                    }
                    batch.Bounds.center -= delta;
                }
            }
            // An upload prepared before the shift holds stale positions; mark its group again.
            if (activeUpload != null) { MarkUpload(activeUpload.Group); }
        }
        /// <summary>
        /// Only counts and enqueues; the key is matched against tracked cells later in
        /// RefreshChanged, so notifications for untracked cells are dropped there.
        /// </summary>
        void OnDeltasChanged(ChunkKey cell, VegetationLayer layer) {
            Interlocked.Increment(ref changedCellNotifications);
            changed.Enqueue((cell, layer));
        }
        /// <summary>
        /// Returns false for keys not tracked; a key whose build is running is flagged for a
        /// rebuild after it finishes, and any other key is appended to the end of the queue, where
        /// StartJobs takes it first.
        /// </summary>
        bool Refresh((ChunkKey Cell, VegetationLayer Layer) key) {
            if (!cells.TryGetValue(key, out CellEntry existing)) { return false; }
            if (existing.Task != null) { existing.Requeue = true; return true; }
            if (!queue.Contains(key)) { queue.Add(key); }
            return true;
        }
        /// <summary>
        /// Change notifications are handled every call, but the growing-cell scan runs only once
        /// per GrowthRefreshInterval of the caller's clock; lastGrowthRefresh starts at 0, so the
        /// first scan waits until now reaches the interval.
        /// </summary>
        void RefreshChanged(float now) {
            using (new ProfilerSample("Vegetation.RefreshChanged.Queue")) {
                while (changed.TryDequeue(out (ChunkKey, VegetationLayer) key)) { Refresh(key); }
            }
            if (now - lastGrowthRefresh < GrowthRefreshInterval) { return; }
            lastGrowthRefresh = now;
            using (new ProfilerSample("Vegetation.RefreshChanged.Growth")) {
                growing.Clear();
                // Refills growing with keys from the deltas store, then refreshes only those this
                // renderer tracks and counts how many it refreshed.
                scatter.Deltas.GrowingCells(growing, scatter.Deltas.Now);
                foreach ((ChunkKey, VegetationLayer) key in growing) {
                    if (Refresh(key)) { Interlocked.Increment(ref refreshedGrowingCells); }
                }
            }
        }
        /// <summary>
        /// Needs exactly one finite, non-negative value per layer, else throws; resetting
        /// queriedDetailScale only when a value actually changed makes the next Update requery, and
        /// an unchanged array costs nothing.
        /// </summary>
        public void SetRanges(float[] ranges) {
            if (ranges == null || ranges.Length != Ranges.Length) { throw new ArgumentException("one range per vegetation layer expected", nameof(ranges)); }
            bool changed = false;
            for (int i = 0; i < Ranges.Length; i++) {
                if (float.IsNaN(ranges[i]) || float.IsInfinity(ranges[i]) || ranges[i] < 0f) {
                    throw new ArgumentOutOfRangeException(nameof(ranges), "ranges must be finite and non-negative");
                }
                if (Ranges[i] != ranges[i]) { Ranges[i] = ranges[i]; changed = true; }
            }
            if (changed) { queriedDetailScale = -1f; }
        }
        public int CellCount { get { return cells.Count; } }
        /// <summary>
        /// Keys waiting to start plus builds in flight.
        /// </summary>
        public int PendingCount { get { return queue.Count + jobs.Count; } }
        public int ActiveJobs { get { return jobs.Count; } }
        /// <summary>
        /// Queued groups plus the one upload in progress, if any.
        /// </summary>
        public int PendingUploads { get { return uploads.Count + (activeUpload == null ? 0 : 1); } }
        public int SpatialGroups { get { return groups.Count; } }
        /// <summary>
        /// Kept in step by AdvanceUpload adding each group's new count minus its old one and by
        /// Requery subtracting groups it drops.
        /// </summary>
        public int InstanceCount { get; private set; }
        public int SubmittedBatches { get; private set; }
        public int FrustumCulledBatches { get; private set; }
        public VegetationSubmissionMode SubmissionMode { get; set; }
        public int InstancedDrawCalls { get; private set; }
        public int CoalescedSourceBatches { get; private set; }
        public int CoalescedBatches { get; private set; }
        public int CoalesceSkippedClimate { get; private set; }
        public int CoalesceSkippedTransparent { get; private set; }
        public int CoalesceSkippedShadowOutsideView { get; private set; }
        public int CoalesceSkippedLocalLight { get; private set; }
        public int CoalesceSkippedSingle { get; private set; }
        public bool CoalesceBlockedByProbes { get { return probesPresent; } }
        public int LocalLightsSeen { get; private set; }
        /// <summary>
        /// Cumulative totals since construction, unlike the per-frame properties that Draw resets
        /// each call.
        /// </summary>
        public VegetationSubmissionCounters CaptureSubmissionCounters() {
            return new VegetationSubmissionCounters {
                DrawFrames = totalDrawFrames, CoalescedFrames = totalCoalescedFrames,
                ProbeBlockedFrames = totalProbeBlockedFrames, SubmittedBatches = totalSubmittedBatches,
                FrustumCulledBatches = totalFrustumCulledBatches, InstancedDrawCalls = totalInstancedDrawCalls,
                CoalescedSourceBatches = totalCoalescedSourceBatches, CoalescedBatches = totalCoalescedBatches,
                SkippedClimate = totalSkippedClimate, SkippedTransparent = totalSkippedTransparent,
                SkippedShadowOutsideView = totalSkippedShadowOutsideView, SkippedLocalLight = totalSkippedLocalLight,
                SkippedSingle = totalSkippedSingle, RepackedBuckets = totalRepackedBuckets,
                LocalLightQueries = totalLocalLightQueries, LocalLightsSeen = totalLocalLightsSeen
            };
        }
        public int RepackedBuckets { get; private set; }
        public long CompletedCellJobs { get { return Interlocked.Read(ref completedCellJobs); } }
        public long ChangedCellNotifications { get { return Interlocked.Read(ref changedCellNotifications); } }
        public long RefreshedGrowingCells { get { return Interlocked.Read(ref refreshedGrowingCells); } }
        public VegetationWorkCounters CaptureWorkCounters() {
            return new VegetationWorkCounters(Interlocked.Read(ref completedCellJobs), Interlocked.Read(ref changedCellNotifications), Interlocked.Read(ref refreshedGrowingCells));
        }
        public double LastUploadMilliseconds { get; private set; }
        public double LastUploadPreparationMilliseconds { get; private set; }
        public double LastUploadResolveMilliseconds { get; private set; }
        public double LastUploadResolveMaxItemMilliseconds { get; private set; }
        /// <summary>
        /// -1 means no prototype was resolved during the last upload step.
        /// </summary>
        public int LastUploadResolveWorstKey { get; private set; } = -1;
        public double LastUploadApplyMilliseconds { get; private set; }
        public double LastQueryMilliseconds { get; private set; }
        public double LastDrawMilliseconds { get; private set; }
        /// <summary>
        /// The order matters: requery cancels dropped cells and queues new ones, changes mark
        /// cells, finished jobs free slots before new jobs start, and Rebuild then sees any upload
        /// MarkUpload queued in this same call before Draw submits.
        /// </summary>
        public void Update(Vector3 camera, float now) {
            if (!enabled) { return; }
            Vec3d cameraWorld = FloatingOrigin.ToWorld(camera);
            // A camera within 0.001 units of the world centre is skipped, since Requery normalises
            // this position to find its direction.
            if (cameraWorld.LengthSquared < 0.000001) { return; }
            // Requeries only when DetailScale changed or the camera moved beyond RequeryDistance,
            // e.g. moving 9 units gives 81 > 64 and requeries at the default distance.
            if (queriedDetailScale != DetailScale || (camera - lastQuery).sqrMagnitude > RequeryDistance * RequeryDistance) {
                queriedDetailScale = DetailScale; lastQuery = camera;
                using (new ProfilerSample("Vegetation.Update.Requery")) { Requery(camera); }
            }
            using (new ProfilerSample("Vegetation.Update.RefreshChanged")) { RefreshChanged(now); }
            using (new ProfilerSample("Vegetation.Update.CollectJobs")) { CollectJobs(); }
            using (new ProfilerSample("Vegetation.Update.StartJobs")) { StartJobs(); }
            // Upload timings are zeroed every Update so they read zero on frames where Rebuild
            // does not run.
            LastUploadMilliseconds = 0.0;
            LastUploadResolveMilliseconds = 0.0;
            LastUploadResolveMaxItemMilliseconds = 0.0;
            LastUploadResolveWorstKey = -1;
            LastUploadApplyMilliseconds = 0.0;
            LastUploadPreparationMilliseconds = 0.0;
            // dirty is cleared before Rebuild, which sets it again if uploads remain, and
            // RebuildInterval throttles how often upload work resumes.
            if (dirty && now - lastRebuild >= RebuildInterval) { lastRebuild = now; dirty = false; using (new ProfilerSample("Vegetation.Update.Rebuild")) { Rebuild(); } }
            using (new ProfilerSample("Vegetation.Update.Draw")) { Draw(); }
        }
        /// <summary>
        /// Each layer's reach is its range times DetailScale minus the camera's height above the
        /// terrain surface, so high cameras skip short-range layers; e.g. range 60, scale 1 and
        /// altitude 20 leave 40 units, queried as 40 / Radius radians, while altitude 70 skips the
        /// layer.
        /// </summary>
        void Requery(Vector3 camera) {
            Stopwatch stopwatch = Stopwatch.StartNew();
            Vec3d world = FloatingOrigin.ToWorld(camera);
            double surface = scatter.Terrain.Radius + scatter.Terrain.Height(world);
            double altitude = Math.Max(0.0, world.Length - surface);
            HashSet<(ChunkKey, VegetationLayer)> needed = new();
            Dictionary<(ChunkKey, VegetationLayer), double> priority = new();
            Vec3d direction = world.Normalized();
            using (new ProfilerSample("Vegetation.Requery.CellQuery")) for (int layer = 0; layer < Ranges.Length; layer++) {
                double angle = (Ranges[layer] * DetailScale - altitude);
                if (angle <= 0) { continue; }
                query.Clear();
                IcoSphere.Query(direction, angle / scatter.Terrain.Radius, scatter.CellDepth, query);
                foreach (ChunkKey cell in query) {
                    (ChunkKey, VegetationLayer) key = (cell, (VegetationLayer)layer);
                    needed.Add(key);
                    // Priority is arc distance from the camera to the cell centre plus 20 per
                    // layer index, so a layer 2 cell 100 units away gets 140 and is built after a
                    // layer 0 cell 130 units away.
                    priority[key] = Vec3d.Angle(direction, IcoSphere.Center(cell)) * scatter.Terrain.Radius + (layer == 0 ? 0 : 20 * layer);
                }
            }
            // Drops cells no longer needed, cancelling their builds; a group left empty is removed
            // and its instances subtracted from InstanceCount, while a group that still has cells
            // is re-uploaded without the dropped one.
            using (new ProfilerSample("Vegetation.Requery.ReconcileCells")) {
                List<(ChunkKey, VegetationLayer)> remove = new();
                foreach (KeyValuePair<(ChunkKey, VegetationLayer), CellEntry> entry in cells) { if (!needed.Contains(entry.Key)) { remove.Add(entry.Key); } }
                foreach (var key in remove) {
                    CellEntry e = cells[key];
                    e.Cancellation?.Cancel();
                    e.Group.Cells.Remove(e);
                    if (e.Group.Cells.Count == 0) {
                        groups.Remove(GroupKey(key)); InstanceCount -= e.Group.Count;
                        e.Group.Count = 0; e.Group.Batches.Clear(); e.Group.Uploaded.Clear();
                    } else {
                        MarkUpload(e.Group);
                    }
                    cells.Remove(key);
                }
                // Queued keys outside the new set are discarded so StartJobs never builds them.
                queue.RemoveAll(k => !needed.Contains(k));
                foreach ((ChunkKey, VegetationLayer) key in needed) {
                    // Already tracked cells keep their data and only get the new priority; new
                    // cells join their group and the queue with no data until their build
                    // finishes.
                    if (cells.TryGetValue(key, out CellEntry e)) { e.Priority = priority[key]; continue; }
                    var groupKey = GroupKey(key);
                    if (!groups.TryGetValue(groupKey, out RenderGroup group)) { groups.Add(groupKey, group = new RenderGroup()); }
                    CellEntry created = new() { Priority = priority[key], Group = group, Key = key };
                    group.Cells.Add(created);
                    cells.Add(key, created);
                    queue.Add(key);
                }
                // Descending by Priority, so the lowest value (nearest cell) sits at the end where
                // StartJobs takes from.
                queue.Sort((a, b) => cells[b].Priority.CompareTo(cells[a].Priority));
            }
            LastQueryMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
        }
        /// <summary>
        /// Groups cells by their grandparent at the same layer, so one render group and one upload
        /// cover several neighbouring cells.
        /// </summary>
        static (ChunkKey Cell, VegetationLayer Layer) GroupKey((ChunkKey Cell, VegetationLayer Layer) key) {
            return (key.Cell.Parent.Parent, key.Layer);
        }
        /// <summary>
        /// Bumps Revision even when the group is already queued, so a preparation already running
        /// for it is discarded by AdvanceUpload and redone.
        /// </summary>
        void MarkUpload(RenderGroup group) {
            group.Revision++;
            if (!group.Queued) { EnqueueUpload(group); }
        }
        /// <summary>
        /// Queues without touching Revision; used where the revision has already been bumped or a
        /// stale upload is simply retried.
        /// </summary>
        void EnqueueUpload(RenderGroup group) { if (!group.Queued) { group.Queued = true; uploads.Enqueue(group); dirty = true; } }
        /// <summary>
        /// Pops from the end of the queue until MaxConcurrentJobs builds run, skipping keys no
        /// longer tracked or already building; passing the token to Task.Run lets a cancel before
        /// start end the task as canceled.
        /// </summary>
        void StartJobs() {
            while (jobs.Count < MaxConcurrentJobs && queue.Count > 0) {
                var key = queue[queue.Count - 1]; queue.RemoveAt(queue.Count - 1);
                if (!cells.TryGetValue(key, out CellEntry entry) || entry.Task != null) { continue; }
                entry.Cancellation = new CancellationTokenSource();
                var token = entry.Cancellation.Token;
                entry.Task = Task.Run(() => Build(key.Item1, key.Item2, token), token);
                jobs.Add(entry);
            }
        }
        /// <summary>
        /// Walks backwards so RemoveAt keeps later indices valid; a result is kept only if the task
        /// succeeded and the cell is still in its group, and a failed build leaves the previous
        /// Data in place.
        /// </summary>
        void CollectJobs() {
            for (int i = jobs.Count - 1; i >= 0; i--) {
                CellEntry job = jobs[i];
                if (!job.Task.IsCompleted) { continue; }
                jobs.RemoveAt(i);
                Interlocked.Increment(ref completedCellJobs);
                bool current = job.Group.Cells.Contains(job);
                if (job.Task.IsFaulted) {
                    UnityEngine.Debug.LogWarning("[Vegetation] cell generation failed: " + job.Task.Exception?.GetBaseException().Message);
                } else if (!job.Task.IsCanceled && current) {
                    job.Data = job.Task.Result;
                    MarkUpload(job.Group);
                }
                job.Task = null;
                // Disposed only after the task has completed, so the token is not in use anymore.
                job.Cancellation.Dispose();
                job.Cancellation = null;
                // A change arriving during the build is applied by building the cell again,
                // provided it is still tracked.
                if (job.Requeue && current) {
                    job.Requeue = false;
                    if (!queue.Contains(job.Key)) { queue.Add(job.Key); }
                }
            }
        }
        /// <summary>
        /// Runs on the thread pool and reads only scatter; cancellation is checked before and
        /// between instances so dropped cells stop early. Keys are species * 256 + variant, e.g.
        /// species 3 variant 2 gives 770, which assumes variants below 256.
        /// </summary>
        CellData Build(ChunkKey cell, VegetationLayer layer, CancellationToken token) {
            token.ThrowIfCancellationRequested();
            CellData data = new();
            data.Origin = IcoSphere.Center(cell) * scatter.Terrain.Radius;
            float sink = Sink[(int)layer];
            foreach (VegetationInstance instance in scatter.GetCell(cell, layer)) {
                token.ThrowIfCancellationRequested();
                data.Instances.Add(instance);
                int key = instance.Species * 256 + instance.Variant;
                if (!data.Matrices.TryGetValue(key, out List<Matrix4x4> matrices)) {
                    data.Matrices.Add(key, matrices = new List<Matrix4x4>());
                    data.Tints.Add(key, new List<Vector4>());
                }
                bool importedNaturePrefab = false;
                var mesh = scatter.Catalog[instance.Species].Meshes[instance.Variant];
                importedNaturePrefab = mesh != null && TerrainDetailsDocument.IsImportedNatureKey(mesh);
                // Imported bundle prefabs are placed with no sink, other meshes with their layer's
                // sink; matrices are relative to the cell origin.
                matrices.Add(Placement(instance, importedNaturePrefab ? 0 : sink, data.Origin));
                data.Tints[key].Add(new Vector4(instance.TintR, instance.TintG, instance.TintB, 1f));
                data.Count++;
            }
            return data;
        }
        /// <summary>
        /// Zero origin gives absolute world positions in float.
        /// </summary>
        public static Matrix4x4 Placement(in VegetationInstance instance, float sink) {
            return Placement(in instance, sink, Vec3d.Zero);
        }
        /// <summary>
        /// Builds an orthonormal frame with the outward radial direction as local up; the reference
        /// axis switches from Z to X when outward is within about 26 degrees of Z, keeping the
        /// cross product from collapsing. Yaw in degrees turns the local X axis from east toward
        /// north, all three axes are scaled uniformly, and the position is sunk by sink * scale
        /// along outward, e.g. 0.15 * 2 = 0.3 units.
        /// </summary>
        public static Matrix4x4 Placement(in VegetationInstance instance, float sink, Vec3d origin) {
            Vec3d outward = instance.Position.Normalized();
            Vec3d reference = Math.Abs(outward.Z) < 0.9 ? new Vec3d(0, 0, 1) : new Vec3d(1, 0, 0);
            Vec3d east = Vec3d.Cross(outward, reference).Normalized();
            Vec3d north = Vec3d.Cross(east, outward);
            double yaw = instance.Yaw * Math.PI / 180.0;
            Vec3d spinAxis = east * Math.Cos(yaw) + north * Math.Sin(yaw);
            Vec3d second = Vec3d.Cross(spinAxis, outward);
            float scale = instance.Scale;
            Vec3d position = instance.Position - outward * (sink * scale) - origin;
            // Unity's Matrix4x4 constructor takes columns, so the columns are local X, local Y
            // (outward), local Z and the translation.
            return new Matrix4x4(
                new Vector4((float)spinAxis.X * scale, (float)spinAxis.Y * scale, (float)spinAxis.Z * scale, 0f),
                new Vector4((float)outward.X * scale, (float)outward.Y * scale, (float)outward.Z * scale, 0f),
                new Vector4((float)second.X * scale, (float)second.Y * scale, (float)second.Z * scale, 0f),
                new Vector4((float)position.X, (float)position.Y, (float)position.Z, 1f));
        }
        /// <summary>
        /// Only one group upload is active at a time: this either advances it within a 4 ms budget
        /// measured from the start of this call or starts the next one, and leaves dirty set while
        /// any work remains.
        /// </summary>
        void Rebuild() {
            Stopwatch rebuildStopwatch = Stopwatch.StartNew();
            LastUploadResolveMilliseconds = 0.0;
            LastUploadResolveMaxItemMilliseconds = 0.0;
            LastUploadResolveWorstKey = -1;
            LastUploadApplyMilliseconds = 0.0;
            using (new ProfilerSample("Vegetation.Rebuild.UploadGroups")) {
                if (activeUpload != null) {
                    AdvanceUpload(activeUpload, rebuildStopwatch, 4.0);
                } else {
                    StartUpload();
                }
            }
            dirty = uploads.Count > 0 || activeUpload != null;
            LastUploadMilliseconds = rebuildStopwatch.Elapsed.TotalMilliseconds;
        }
        /// <summary>
        /// Dequeues until a group with cells is found and starts preparing only that one. Queued is
        /// cleared first so a MarkUpload during preparation can queue the group again. Cells still
        /// without data are left out, so a group is uploaded with whatever is built.
        /// </summary>
        void StartUpload() {
            while (uploads.Count > 0) {
                RenderGroup group = uploads.Dequeue();
                group.Queued = false;
                if (group.Cells.Count == 0) { continue; }
                var watch = Stopwatch.StartNew();
                List<UploadCell> cells = new(group.Cells.Count);
                foreach (CellEntry entry in group.Cells) {
                    if (entry.Data == null) { continue; }
                    // The cell origin is converted to local space now, with the floating origin as
                    // it is at upload start.
                    cells.Add(new UploadCell { Key = entry.Key, Data = entry.Data, Shift = FloatingOrigin.ToLocal(entry.Data.Origin) });
                }
                var prototypesByKey = new Dictionary<int, UploadPrototype[]>();
                // Resolving runs on the main thread because it loads assets and creates materials;
                // the slowest key is recorded for diagnostics, and unresolvable keys map to an
                // empty array so PrepareUpload skips them.
                foreach (UploadCell cell in cells) {
                    foreach (int key in cell.Data.Matrices.Keys) {
                        if (prototypesByKey.ContainsKey(key)) { continue; }
                        double itemStart = watch.Elapsed.TotalMilliseconds;
                        Prototype[] prototypeSet = Resolve(key);
                        double itemElapsed = watch.Elapsed.TotalMilliseconds - itemStart;
                        if (itemElapsed > LastUploadResolveMaxItemMilliseconds) { LastUploadResolveMaxItemMilliseconds = itemElapsed; LastUploadResolveWorstKey = key; }
                        UploadPrototype[] capturedPrototypes;
                        if (prototypeSet == null || prototypeSet.Length == 0) { prototypesByKey.Add(key, Array.Empty<UploadPrototype>()); continue; }
                        capturedPrototypes = new UploadPrototype[prototypeSet.Length];
                        for (int i = 0; i < prototypeSet.Length; i++) { capturedPrototypes[i] = new UploadPrototype { Prototype = prototypeSet[i], MeshBounds = prototypeSet[i].Mesh.bounds }; }
                        prototypesByKey.Add(key, capturedPrototypes);
                    }
                }
                // The revision at start is what AdvanceUpload compares against to detect changes
                // made during preparation.
                var work = new UploadWork { Group = group, Revision = group.Revision };
                var cellSnapshot = cells.ToArray();
                // Runs the matrix merge and batching on the thread pool over the snapshot array;
                // the CellData objects themselves are shared, not copied.
                work.Task = Task.Run(() => PrepareUpload(cellSnapshot, prototypesByKey));
                activeUpload = work;
                LastUploadResolveMilliseconds = watch.Elapsed.TotalMilliseconds;
                return;
            }
        }
        /// <summary>
        /// Does nothing while preparation runs, and throws if it failed or was canceled, which
        /// propagates out of Update. A group emptied or re-marked meanwhile drops this upload,
        /// re-queuing it if it still has cells.
        /// </summary>
        void AdvanceUpload(UploadWork work, Stopwatch watch, double budgetMs) {
            RenderGroup group = work.Group;
            if (work.Task != null && !work.Task.IsCompleted) { return; }
            if (work.Task != null && work.Task.IsFaulted) { throw new InvalidOperationException("Vegetation group upload preparation failed.", work.Task.Exception.GetBaseException()); }
            if (work.Task != null && work.Task.IsCanceled) { throw new InvalidOperationException("Vegetation group upload preparation was canceled."); }
            if (group.Cells.Count == 0) { activeUpload = null; return; }
            if (group.Revision != work.Revision) { activeUpload = null; EnqueueUpload(group); return; }
            // The first call after completion takes the result and sizes the staging list; later
            // calls only resume batch creation.
            if (work.Prepared == null) {
                work.Prepared = work.Task.GetAwaiter().GetResult();
                work.StagedBatches = new List<DrawBatch>(work.Prepared.Batches.Count);
                LastUploadPreparationMilliseconds = work.Prepared.PreparationMilliseconds;
            }
            var applyWatch = Stopwatch.StartNew();
            // MaterialPropertyBlock creation stays on the main thread; the budget is checked after
            // each batch, so each call stages at least one, and the remainder waits for the next
            // Rebuild.
            while (work.NextBatch < work.Prepared.Batches.Count) {
                PreparedDrawBatch source = work.Prepared.Batches[work.NextBatch++];
                var block = new MaterialPropertyBlock();
                block.SetVectorArray(TintId, source.Tints);
                if (source.Prototype.ClimateColor) { ApplyBundleClimateColor(source.Prototype.Material, source.Tints, block); }
                work.StagedBatches.Add(new DrawBatch {
                    Prototype = source.Prototype, Matrices = source.Matrices, Block = block,
                    Tints = source.Tints, Bounds = source.Bounds
                });
                if (watch.Elapsed.TotalMilliseconds >= budgetMs) { LastUploadApplyMilliseconds += applyWatch.Elapsed.TotalMilliseconds; return; }
            }
            LastUploadApplyMilliseconds += applyWatch.Elapsed.TotalMilliseconds;
            if (group.Revision != work.Revision || group.Cells.Count == 0) {
                activeUpload = null;
                if (group.Cells.Count > 0) { EnqueueUpload(group); }
                return;
            }
            // Commits by difference, e.g. a group that had 500 instances and now has 620 adds 120
            // to InstanceCount, then swaps in the staged batches and snapshot in one step.
            InstanceCount += work.Prepared.Count - group.Count;
            group.Count = work.Prepared.Count;
            group.Batches = work.StagedBatches;
            group.Uploaded = work.Prepared.Uploaded;
            activeUpload = null;
        }
        /// <summary>
        /// Runs on the thread pool. Each cell's matrices are moved into the local frame by adding
        /// its Shift, and its tints are appended in the same order so both lists stay parallel per
        /// key. Every prototype of a key then gets its own batches of at most BatchSize instances.
        /// </summary>
        static PreparedUpload PrepareUpload(UploadCell[] cells, Dictionary<int, UploadPrototype[]> prototypesByKey) {
            var preparationWatch = Stopwatch.StartNew();
            var working = new PreparedUpload();
            var matrices = new Dictionary<int, List<Matrix4x4>>();
            var tints = new Dictionary<int, List<Vector4>>();
            foreach (UploadCell cell in cells) {
                working.Uploaded.AddCell(cell.Key.Cell, cell.Key.Layer, cell.Data.Instances);
                foreach (KeyValuePair<int, List<Matrix4x4>> pair in cell.Data.Matrices) {
                    if (!matrices.TryGetValue(pair.Key, out List<Matrix4x4> merged)) { matrices.Add(pair.Key, merged = new()); tints.Add(pair.Key, new()); }
                    foreach (Matrix4x4 matrix in pair.Value) {
                        var shifted = matrix; shifted.m03 += cell.Shift.x; shifted.m13 += cell.Shift.y; shifted.m23 += cell.Shift.z;
                        merged.Add(shifted);
                    }
                    tints[pair.Key].AddRange(cell.Data.Tints[pair.Key]);
                }
            }
            foreach (KeyValuePair<int, List<Matrix4x4>> pair in matrices) {
                UploadPrototype[] prototypes;
                if (!prototypesByKey.TryGetValue(pair.Key, out prototypes) || prototypes.Length == 0) { continue; }
                foreach (UploadPrototype candidate in prototypes) {
                    if (candidate.Prototype.Shadows != ShadowCastingMode.ShadowsOnly) {
                        // A key is listed as visible when at least one of its prototypes is drawn
                        // beyond shadows only; the key splits back into species key / 256 and
                        // variant key % 256.
                        working.Uploaded.AddVisiblePrototype(pair.Key / 256, pair.Key % 256);
                        break;
                    }
                }
                // Counted once per key, so a prefab with several parts does not multiply the
                // instance count.
                working.Count += pair.Value.Count;
                List<Vector4> tintArray = tints[pair.Key];
                foreach (UploadPrototype prototypeItem in prototypes) {
                    Prototype prototype = prototypeItem.Prototype;
                    // Unity instancing caps batches at 1023.
                    for (int start = 0; start < pair.Value.Count; start += BatchSize) {
                        // Batches are cut in order, e.g. 2500 instances give 1023, 1023 and 454.
                        int count = Math.Min(BatchSize, pair.Value.Count - start);
                        Matrix4x4[] localMatrices = new Matrix4x4[count];
                        pair.Value.CopyTo(start, localMatrices, 0, count);
                        for (int i = 0; i < count; i++) {
                            // Post-multiplying applies the part's prefab-relative transform in
                            // instance space before the instance placement.
                            localMatrices[i] = localMatrices[i] * prototype.LocalTransform;
                        }
                        Bounds bounds = default;
                        for (int i = 0; i < count; i++) {
                            Bounds worldBounds = TransformBounds(prototypeItem.MeshBounds, localMatrices[i]);
                            if (i == 0) { bounds = worldBounds; } else { bounds.Encapsulate(worldBounds); }
                        }
                        // Expand grows the total size by 2, i.e. 1 unit on each side, as a margin
                        // for frustum and light tests.
                        bounds.Expand(2f);
                        Vector4[] localTints = new Vector4[count];
                        tintArray.CopyTo(start, localTints, 0, count);
                        working.Batches.Add(new PreparedDrawBatch { Prototype = prototype, Matrices = localMatrices, Tints = localTints, Bounds = bounds });
                    }
                }
            }
            working.PreparationMilliseconds = preparationWatch.Elapsed.TotalMilliseconds;
            return working;
        }
        /// <summary>
        /// Resets per-frame counters, then submits each batch of each group. Coalescing needs
        /// CoalescedVisible mode, a main camera and no reflection or light probes; a frame with
        /// probes is counted as probe-blocked and falls back to direct submission.
        /// </summary>
        void Draw() {
            Stopwatch drawWatch = Stopwatch.StartNew();
            Camera camera = Camera.main;
            // Without a main camera the plane buffer is left as it was, but every test that reads
            // it is guarded by camera != null or coalescing.
            if (camera != null) { GeometryUtility.CalculateFrustumPlanes(camera, frustum); }
            SubmittedBatches = 0;
            FrustumCulledBatches = 0;
            InstancedDrawCalls = CoalescedBatches = RepackedBuckets = CoalescedSourceBatches = 0;
            CoalesceSkippedTransparent = CoalesceSkippedShadowOutsideView = CoalesceSkippedClimate = 0;
            CoalesceSkippedSingle = CoalesceSkippedLocalLight = 0;
            LocalLightsSeen = 0;
            bool coalesce = SubmissionMode == VegetationSubmissionMode.CoalescedVisible && camera != null;
            probesPresent = coalesce && ProbesPresent();
            bool coalesceVisible = coalesce && !probesPresent;
            if (coalesceVisible) { using (new ProfilerSample("Vegetation.Draw.LocalLights")) { CollectLocalLights(); } }
            using (new ProfilerSample("Vegetation.Draw.FrustumAndSubmission")) {
            foreach (RenderGroup group in groups.Values) foreach (DrawBatch batch in group.Batches) {
                Prototype p = batch.Prototype;
                // A batch that casts no shadow cannot show from outside the camera frustum.
                if (camera != null && p.Shadows == ShadowCastingMode.Off && !GeometryUtility.TestPlanesAABB(frustum, batch.Bounds)) { FrustumCulledBatches++; continue; }
                SubmittedBatches++;
                // Batches that qualify are only collected into buckets here and drawn together by
                // SubmitBuckets after the loop.
                if (coalesceVisible && CanCoalesce(batch)) {
                    SubmissionBucket bucket = BucketFor(p);
                    if (!bucket.Active) { bucket.Active = true; activeBuckets.Add(bucket); }
                    bucket.Members.Add(batch);
                } else {
                    Submit(batch);
                }
            }
            if (coalesceVisible) { SubmitBuckets(); }
            }
            totalDrawFrames++;
            if (coalesceVisible) { totalCoalescedFrames++; }
            if (probesPresent) { totalProbeBlockedFrames++; }
            totalSubmittedBatches += SubmittedBatches;
            totalFrustumCulledBatches += FrustumCulledBatches;
            totalInstancedDrawCalls += InstancedDrawCalls;
            totalCoalescedSourceBatches += CoalescedSourceBatches;
            totalCoalescedBatches += CoalescedBatches;
            totalSkippedClimate += CoalesceSkippedClimate;
            totalSkippedTransparent += CoalesceSkippedTransparent;
            totalSkippedShadowOutsideView += CoalesceSkippedShadowOutsideView;
            totalSkippedLocalLight += CoalesceSkippedLocalLight;
            totalSkippedSingle += CoalesceSkippedSingle;
            totalRepackedBuckets += RepackedBuckets;
            totalLocalLightsSeen += LocalLightsSeen;
            LastDrawMilliseconds = drawWatch.Elapsed.TotalMilliseconds;
        }
        /// <summary>
        /// Issues one instanced call per submesh drawn: just SubMesh when set, otherwise every
        /// submesh of the mesh, e.g. a three-submesh mesh costs three calls.
        /// </summary>
        void Submit(DrawBatch batch) {
            Prototype p = batch.Prototype;
            int first = p.SubMesh >= 0 ? p.SubMesh : 0;
            int last = p.SubMesh >= 0 ? p.SubMesh + 1 : p.Mesh.subMeshCount;
            for (int sub = first; sub < last; sub++) {
                Graphics.DrawMeshInstanced(p.Mesh, sub, p.Material, batch.Matrices, batch.Matrices.Length,
                    batch.Block, p.Shadows, p.ReceiveShadows, Layer);
                InstancedDrawCalls++;
            }
        }
        /// <summary>
        /// Each rejection is counted by reason. Climate-coloured batches are kept apart because
        /// their block carries a per-batch _Color that packed blocks would lose. Render queues
        /// above 2500 are excluded, as are shadow casters whose bounds lie outside the view and
        /// batches within reach of a point or spot light.
        /// </summary>
        bool CanCoalesce(DrawBatch batch) {
            Prototype p = batch.Prototype;
            if (p.ClimateColor) { CoalesceSkippedClimate++; return false; }
            if (p.Material.renderQueue > 2500) { CoalesceSkippedTransparent++; return false; }
            if (p.Shadows != ShadowCastingMode.Off && !GeometryUtility.TestPlanesAABB(frustum, batch.Bounds)) {
                CoalesceSkippedShadowOutsideView++; return false;
            }
            if (TouchesLocalLight(batch.Bounds)) { CoalesceSkippedLocalLight++; return false; }
            return true;
        }
        /// <summary>
        /// The bucket is cached on the prototype, so the dictionary lookup happens once per
        /// prototype.
        /// </summary>
        SubmissionBucket BucketFor(Prototype prototype) {
            if (prototype.Bucket != null) { return prototype.Bucket; }
            var key = (prototype.Mesh, prototype.Material, prototype.SubMesh, prototype.Shadows, prototype.ReceiveShadows);
            if (!buckets.TryGetValue(key, out SubmissionBucket bucket)) {
                buckets.Add(key, bucket = new SubmissionBucket {
                    Mesh = prototype.Mesh, Material = prototype.Material, SubMesh = prototype.SubMesh,
                    Shadows = prototype.Shadows, ReceiveShadows = prototype.ReceiveShadows
                });
            }
            return prototype.Bucket = bucket;
        }
        /// <summary>
        /// Buckets with a single member are drawn directly. The merged bounds are tested against
        /// local lights again, since their union can reach a light that no single member touched.
        /// Packing is redone only after an origin shift or when
        /// VegetationSubmissionPacking.SameSequence says the members differ from bucket.Packed.
        /// </summary>
        void SubmitBuckets() {
            foreach (SubmissionBucket bucket in activeBuckets) {
                bucket.Active = false;
                if (bucket.Members.Count == 1) { CoalesceSkippedSingle++; Submit(bucket.Members[0]); bucket.Members.Clear(); continue; }
                Bounds bounds = bucket.Members[0].Bounds;
                for (int i = 1; i < bucket.Members.Count; i++) { bounds.Encapsulate(bucket.Members[i].Bounds); }
                if (TouchesLocalLight(bounds)) {
                    CoalesceSkippedLocalLight += bucket.Members.Count;
                    foreach (DrawBatch member in bucket.Members) { Submit(member); }
                    bucket.Members.Clear();
                    continue;
                }
                if (bucket.PackedEpoch != submissionEpoch || !VegetationSubmissionPacking.SameSequence(bucket.Members, bucket.Packed)) { Pack(bucket); }
                CoalescedSourceBatches += bucket.Members.Count;
                CoalescedBatches += bucket.Targets;
                int first = bucket.SubMesh >= 0 ? bucket.SubMesh : 0;
                int last = bucket.SubMesh >= 0 ? bucket.SubMesh + 1 : bucket.Mesh.subMeshCount;
                // Each packed target is drawn once per submesh, and Counts limits each call to the
                // filled part of its BatchSize array.
                for (int target = 0; target < bucket.Targets; target++) for (int sub = first; sub < last; sub++) {
                    Graphics.DrawMeshInstanced(bucket.Mesh, sub, bucket.Material, bucket.Matrices[target],
                        bucket.Counts[target], bucket.Blocks[target], bucket.Shadows, bucket.ReceiveShadows, Layer);
                    InstancedDrawCalls++;
                }
                bucket.Members.Clear();
            }
            activeBuckets.Clear();
        }
        /// <summary>
        /// Plan distributes the members' instance counts over targets of at most BatchSize and
        /// fills segments and targetCounts; target arrays are added only when more are needed and
        /// reused otherwise. The source lists are cleared at the end so they do not keep references
        /// to batch arrays.
        /// </summary>
        void Pack(SubmissionBucket bucket) {
            RepackedBuckets++;
            sourceCounts.Clear(); sourceMatrices.Clear(); sourceTints.Clear();
            foreach (DrawBatch member in bucket.Members) { sourceCounts.Add(member.Matrices.Length); sourceMatrices.Add(member.Matrices); sourceTints.Add(member.Tints); }
            int targets = VegetationSubmissionPacking.Plan(sourceCounts, BatchSize, segments, targetCounts);
            while (bucket.Matrices.Count < targets) {
                bucket.Matrices.Add(new Matrix4x4[BatchSize]); bucket.Tints.Add(new Vector4[BatchSize]);
                bucket.Blocks.Add(new MaterialPropertyBlock()); bucket.Counts.Add(0);
            }
            VegetationSubmissionPacking.Copy(sourceMatrices, segments, bucket.Matrices);
            VegetationSubmissionPacking.Copy(sourceTints, segments, bucket.Tints);
            for (int target = 0; target < targets; target++) {
                bucket.Counts[target] = targetCounts[target];
                // The whole BatchSize tint array is set, but only the first Counts[target] entries
                // belong to drawn instances.
                bucket.Blocks[target].SetVectorArray(TintId, bucket.Tints[target]);
            }
            bucket.Targets = targets; bucket.Packed.Clear(); bucket.Packed.AddRange(bucket.Members); bucket.PackedEpoch = submissionEpoch;
            sourceMatrices.Clear(); sourceTints.Clear();
        }
        /// <summary>
        /// Only point and spot lights are gathered, since only they carry a range to test against.
        /// </summary>
        void CollectLocalLights() {
            localLights.Clear();
            AddLights(LightType.Point);
            AddLights(LightType.Spot);
        }
        /// <summary>
        /// Inactive or destroyed lights are skipped; each remaining light stores its position and
        /// range.
        /// </summary>
        void AddLights(LightType type) {
            totalLocalLightQueries++;
            foreach (Light light in Light.GetLights(type, Layer)) {
                if (light == null || !light.isActiveAndEnabled) { continue; }
                Vector3 p = light.transform.position;
                localLights.Add(new Vector4(p.x, p.y, p.z, light.range));
                LocalLightsSeen++;
            }
        }
        /// <summary>
        /// True when the bounds come within a light's range, e.g. range 10 and a closest distance
        /// of 8 give 64 &lt;= 100; bounds containing the light have distance 0.
        /// </summary>
        bool TouchesLocalLight(Bounds bounds) {
            foreach (Vector4 light in localLights) {
                if (bounds.SqrDistance(new Vector3(light.x, light.y, light.z)) <= light.w * light.w) { return true; }
            }
            return false;
        }
        /// <summary>
        /// Active reflection probes, or any baked light probes, count as present.
        /// </summary>
        bool ProbesPresent() {
            if (reflectionProbes.Count > 0) { return true; }
            LightProbes probes = LightmapSettings.lightProbes;
            return probes != null && probes.count > 0;
        }
        /// <summary>
        /// Every event other than an addition removes the probe from the set.
        /// </summary>
        void OnReflectionProbeChanged(ReflectionProbe probe, ReflectionProbe.ReflectionProbeEvent change) {
            if (change == ReflectionProbe.ReflectionProbeEvent.ReflectionProbeAdded) { reflectionProbes.Add(probe); }
            else { reflectionProbes.Remove(probe); }
        }
        /// <summary>
        /// One colour per batch: the average of its tints multiplies the material's base _Color
        /// while keeping its alpha, e.g. tints (1, 0.8, 0.6) and (0.6, 0.8, 1) average to (0.8,
        /// 0.8, 0.8).
        /// </summary>
        static void ApplyBundleClimateColor(Material material, Vector4[] tints, MaterialPropertyBlock block) {
            Vector4 tint = Vector4.zero;
            foreach (Vector4 source in tints) { tint += source; }
            tint /= tints.Length;
            Color baseColor = material.GetColor("_Color");
            block.SetColor("_Color", new Color(baseColor.r * tint.x, baseColor.g * tint.y, baseColor.b * tint.z, baseColor.a));
        }
        /// <summary>
        /// Maps the centre through the matrix and widens each extent by the absolute linear terms,
        /// giving the axis-aligned box that contains the rotated and scaled box; Bounds takes a
        /// full size, so extents are doubled.
        /// </summary>
        static Bounds TransformBounds(Bounds bounds, Matrix4x4 matrix) {
            Vector3 c = bounds.center, e = bounds.extents;
            Vector3 worldCenter = matrix.MultiplyPoint3x4(c);
            Vector3 worldExtents = new Vector3(
                Mathf.Abs(matrix.m00) * e.x + Mathf.Abs(matrix.m01) * e.y + Mathf.Abs(matrix.m02) * e.z,
                Mathf.Abs(matrix.m10) * e.x + Mathf.Abs(matrix.m11) * e.y + Mathf.Abs(matrix.m12) * e.z,
                Mathf.Abs(matrix.m20) * e.x + Mathf.Abs(matrix.m21) * e.y + Mathf.Abs(matrix.m22) * e.z);
            return new Bounds(worldCenter, worldExtents * 2f);
        }
        /// <summary>
        /// Answers from the snapshot last applied to the group, so the result matches what is drawn
        /// rather than the scatter's current state; bounds are in prototype space and placement
        /// puts them into the current local frame.
        /// </summary>
        public bool TryGetRenderedBounds(ChunkKey cell, VegetationLayer layer, in VegetationInstance instance, out Bounds bounds, out Matrix4x4 placement) {
            bounds = default(Bounds); placement = default(Matrix4x4);
            VegetationRenderSnapshot snapshot = UploadedSnapshot(cell, layer);
            if (snapshot == null || !snapshot.TryGetUploaded(cell, layer, instance, out VegetationInstance uploaded) || !TryGetLocalBounds(uploaded.Species, uploaded.Variant, out bounds)) { return false; }
            placement = RenderedPlacement(layer, uploaded);
            return true;
        }
        /// <summary>
        /// Null when the cell's group is not tracked; otherwise the group's last applied snapshot.
        /// </summary>
        public VegetationRenderSnapshot UploadedSnapshot(ChunkKey cell, VegetationLayer layer) {
            return groups.TryGetValue(GroupKey((cell, layer)), out RenderGroup group) ? group.Uploaded : null;
        }
        /// <summary>
        /// Uses the same sink rule as Build, with the floating-origin offset as the placement
        /// origin.
        /// </summary>
        public Matrix4x4 RenderedPlacement(VegetationLayer layer, in VegetationInstance uploaded) {
            float sink = TerrainDetailsDocument.IsImportedNatureKey(scatter.Catalog[uploaded.Species].Meshes[uploaded.Variant]) ? 0f : Sink[(int)layer];
            return Placement(uploaded, sink, FloatingOrigin.Offset);
        }
        /// <summary>
        /// Looks only at prototypes Resolve has already cached, so it returns false until an upload
        /// has resolved the key; shadow-only parts are left out and the union is cached per key.
        /// </summary>
        public bool TryGetLocalBounds(int species, int variant, out Bounds bounds) {
            int key = species * 256 + variant;
            if (localBounds.TryGetValue(key, out bounds)) { return true; }
            Prototype[] resolved;
            if (!prototypes.TryGetValue(key, out resolved) || resolved == null || resolved.Length == 0) { return false; }
            bool found = false;
            foreach (Prototype prototype in resolved) {
                if (prototype.Shadows == ShadowCastingMode.ShadowsOnly) { continue; }
                Bounds transformed = TransformBounds(prototype.Mesh.bounds, prototype.LocalTransform);
                if (!found) { bounds = transformed; found = true; } else { bounds.Encapsulate(transformed); }
            }
            if (found) { localBounds[key] = bounds; }
            return found;
        }
        Prototype[] Resolve(int key) {
            if (prototypes.TryGetValue(key, out Prototype[] prototype)) { return prototype; }
            VegetationSpecies species = scatter.Catalog[key / 256];
            var meshName = species.Meshes[key % 256];
            if (TerrainDetailsDocument.IsImportedNatureKey(meshName)) {
                string bundlePath = TerrainDetailsDocument.PrefabPath(meshName);
                var resolved = bundlePrefabResolver?.Invoke(bundlePath);
                if (resolved == null) { if (missing.Add(meshName)) UnityEngine.Debug.LogWarning("[Vegetation] approved bundle prefab unavailable: " + bundlePath); return null; }
                var bundled = BundlePrototypes(resolved);
                if ((scatter.Terrain.Parameters.TerrainDetails?.HasTemperaturePalette ?? false)
                    && species.TintStrength > 0f) {
                    foreach (Prototype item in bundled) {
                        // Climate colouring writes _Color, so a bundle material without it stops
                        // resolution with an exception.
                        if (!item.Material.HasProperty("_Color")) throw new InvalidOperationException("Climate vegetation requires a source material colour: " + meshName);
                        item.ClimateColor = true;
                    }
                }
                prototypes[key] = bundled;
                return bundled;
            }
            Prototype result;
            if (meshName == "@grass") { result = new Prototype { Mesh = GrassMesh(), Material = GrassMaterial(), Shadows = ShadowCastingMode.Off }; }
            else if (meshName == "@fruit") { Mesh m = FruitMesh(species); fruitMeshes.Add(m); result = new Prototype { Mesh = m, Material = FruitMaterial(), Shadows = ShadowCastingMode.Off }; }
            else {
                string resourcePath = ResourcePathFor(meshName);
                GameObject prefab = Resources.Load<GameObject>(resourcePath);
                MeshFilter filter = prefab != null ? HighestDetailFilter(prefab) : null;
                MeshRenderer renderer = filter != null ? filter.GetComponent<MeshRenderer>() : null;
                if (filter == null || filter.sharedMesh == null || renderer == null) {
                    if (missing.Add(meshName)) { UnityEngine.Debug.LogWarning("[Vegetation] mesh '" + meshName + "' not found under Resources/" + resourcePath); }
                    prototypes[key] = null; return null;
                }
                Texture texture = renderer.sharedMaterial != null ? renderer.sharedMaterial.mainTexture : null;
                // When the renderer's material has no main texture, a texture at the same path
                // with an _Albedo suffix is tried.
                if (texture == null) { texture = Resources.Load<Texture2D>(resourcePath + "_Albedo"); }
                // Grass-layer meshes use the cutout material and cast no shadows, Details-layer
                // meshes cast none either, and all other layers cast shadows.
                bool cutoutGrass = species.Layer == VegetationLayer.Grass;
                result = new Prototype { Mesh = filter.sharedMesh, Material = cutoutGrass ? CutoutGrassMaterialFor(texture) : MaterialFor(texture),
                    Shadows = cutoutGrass || species.Layer == VegetationLayer.Details ? ShadowCastingMode.Off : ShadowCastingMode.On };
            }
            var resultSet = new Prototype[] { result };
            prototypes[key] = resultSet;
            return resultSet;
        }
        /// <summary>
        /// Accepts only keys with the exact lowercase prefix checked below and characters a to z, 0
        /// to 9 or underscore, so the returned asset path can contain no separator or dot from the
        /// key.
        /// </summary>
        public static string CraftpixPrefabPath(string key) {
            if (string.IsNullOrEmpty(key) || !key.StartsWith("craftpix_", StringComparison.Ordinal)) throw new ArgumentException("Expected an exact Craftpix catalog key.", nameof(key));
            for (int i = 0; i < key.Length; i++) { char c = key[i]; if (!((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_')) throw new ArgumentException("Invalid Craftpix catalog key.", nameof(key)); }
            return "assets/thirdparty/craftpix/generated/" + key + ".prefab";
        }
        /// <summary>
        /// Takes every enabled mesh renderer under the prefab, including inactive children, but
        /// skips parts with an inactive ancestor below the root. Each material slot must match a
        /// submesh and becomes one prototype with its transform relative to the prefab root. Source
        /// materials are cloned once with instancing on and shared across prefabs.
        /// </summary>
        Prototype[] BundlePrototypes(GameObject prefab) {
            var prototypes = new List<Prototype>();
            foreach (MeshFilter filter in prefab.GetComponentsInChildren<MeshFilter>(true)) {
                MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                if (filter.sharedMesh == null || renderer == null || !renderer.enabled) { continue; }
                bool active = true;
                for (Transform t = filter.transform; t != prefab.transform && t != null; t = t.parent) { if (!t.gameObject.activeSelf) { active = false; break; } }
                if (!active) { continue; }
                Material[] materials = renderer.sharedMaterials;
                if (materials.Length != filter.sharedMesh.subMeshCount) throw new InvalidOperationException("Vegetation bundle mesh/material slots differ: " + filter.name);
                Matrix4x4 local = prefab.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                for (int i = 0; i < materials.Length; i++) {
                    Material source = materials[i];
                    if (source == null || source.shader == null || !source.shader.isSupported) throw new InvalidOperationException("Vegetation bundle material is unavailable: " + filter.name);
                    if (!bundleMaterials.TryGetValue(source, out Material runtime)) { runtime = new Material(source) { enableInstancing = true }; bundleMaterials.Add(source, runtime); }
                    prototypes.Add(new Prototype { Mesh = filter.sharedMesh, Material = runtime, SubMesh = i, LocalTransform = local, Shadows = renderer.shadowCastingMode, ReceiveShadows = renderer.receiveShadows });
                }
            }
            if (prototypes.Count == 0) throw new InvalidOperationException("Vegetation bundle contains no static renderable parts: " + prefab.name);
            return prototypes.ToArray();
        }
        /// <summary>
        /// A bare name is placed under MeshResourcePath; a name containing '/' is used as a full
        /// Resources path.
        /// </summary>
        public static string ResourcePathFor(string meshName) { return meshName.IndexOf('/') >= 0 ? meshName : MeshResourcePath + meshName; }
        /// <summary>
        /// Prefers a filter named with the _LOD0 suffix, otherwise the first filter found, or null
        /// when there are none.
        /// </summary>
        public static MeshFilter HighestDetailFilter(GameObject prefab) {
            var filters = prefab.GetComponentsInChildren<MeshFilter>(true);
            foreach (var filter in filters) { if (filter.name.EndsWith("_LOD0", StringComparison.Ordinal)) { return filter; } }
            return filters.Length > 0 ? filters[0] : null;
        }
        /// <summary>
        /// One cutout material per texture with alpha testing at 0.5 in the AlphaTest queue (2450),
        /// which stays at or below 2500 and so still passes the coalescing render-queue check.
        /// </summary>
        Material CutoutGrassMaterialFor(Texture texture) {
            // A null texture falls back to the white texture, which then also serves as the cache
            // key.
            Texture key = texture != null ? texture : Texture2D.whiteTexture;
            if (cutoutGrassMaterials.TryGetValue(key, out Material existing)) { return existing; }
            var material = new Material(shader) {
                name = "ForeverVegetationGrassCutout_" + key.name, enableInstancing = true, mainTexture = key
            };
            material.SetFloat("_VertexColorWeight", 0f); material.SetFloat("_Wind", 1f);
            material.SetFloat("_Cull", 0f); material.SetFloat("_Glossiness", 0.05f);
            material.SetFloat("_Cutoff", 0.5f);
            material.EnableKeyword("_ALPHATEST_ON"); material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.AlphaTest;
            cutoutGrassMaterials.Add(key, material);
            return material;
        }
        /// <summary>
        /// One opaque instanced material per texture, shared by every mesh using that texture.
        /// </summary>
        Material MaterialFor(Texture texture) {
            Texture key = texture != null ? texture : Texture2D.whiteTexture;
            if (materials.TryGetValue(key, out Material existing)) { return existing; }
            var m = new Material(shader) { name = "ForeverVegetation_" + key.name, enableInstancing = true };
            m.mainTexture = key;
            materials.Add(key, m);
            return m;
        }
        /// <summary>
        /// Created once and reused; vertex colour weight 1 lets the grass mesh's root-to-tip vertex
        /// colours show.
        /// </summary>
        Material GrassMaterial() {
            if (grassMaterial != null) { return grassMaterial; }
            grassMaterial = new Material(shader) { name = "ForeverVegetationGrass", enableInstancing = true };
            grassMaterial.SetFloat("_VertexColorWeight", 1f);
            grassMaterial.SetFloat("_Wind", 1f);
            grassMaterial.SetFloat("_Cull", 0f);
            grassMaterial.SetFloat("_Glossiness", 0.05f);
            return grassMaterial;
        }
        /// <summary>
        /// Created once with wind off and a higher gloss than grass; vertex colour weight 1 shows
        /// the fruit mesh's shading gradient.
        /// </summary>
        Material FruitMaterial() {
            if (fruitMaterial != null) { return fruitMaterial; }
            fruitMaterial = new Material(shader) { name = "ForeverVegetationFruit", enableInstancing = true };
            fruitMaterial.SetFloat("_VertexColorWeight", 1f);
            fruitMaterial.SetFloat("_Wind", 0f);
            fruitMaterial.SetFloat("_Glossiness", 0.45f);
            return fruitMaterial;
        }
        /// <summary>
        /// Builds a UV sphere of 6 stacks by 8 slices, giving 63 vertices and 96 triangles, raised
        /// by 0.9 radius so only 0.1 radius sits below the pivot. Vertex colours run from 60% of
        /// the species colour at the bottom to full at the top.
        /// </summary>
        static Mesh FruitMesh(VegetationSpecies species) {
            float r = species.FruitRadius;
            Color bright = new Color(species.ColorR, species.ColorG, species.ColorB), dark = bright * 0.6f;
            dark.a = 1f;
            List<Vector3> vertices = new(), normals = new();
            List<Color> colors = new();
            List<Vector2> uvs = new();
            List<int> triangles = new();
            const int stacks = 6, slices = 8;
            for (int st = 0; st <= stacks; st++) {
                float v = Mathf.PI * st / stacks;
                for (int sl = 0; sl <= slices; sl++) {
                    float u = 2f * Mathf.PI * sl / slices;
                    Vector3 n = new Vector3(Mathf.Sin(v) * Mathf.Cos(u), Mathf.Cos(v), Mathf.Sin(v) * Mathf.Sin(u));
                    vertices.Add(n * r + Vector3.up * (r * 0.9f));
                    normals.Add(n);
                    colors.Add(Color.Lerp(dark, bright, n.y * 0.5f + 0.5f));
                    uvs.Add(new Vector2(sl / (float)slices, st / (float)stacks));
                }
            }
            // Each grid cell between rows st and st + 1 becomes two triangles; rows hold slices +
            // 1 vertices because the seam vertex is duplicated for the UVs.
            for (int st = 0; st < stacks; st++) for (int sl = 0; sl < slices; sl++) {
                int i = st * (slices + 1) + sl;
                triangles.Add(i); triangles.Add(i + 1); triangles.Add(i + slices + 1);
                triangles.Add(i + 1); triangles.Add(i + slices + 2); triangles.Add(i + slices + 1);
            }
            var mesh = new Mesh { name = "ForeverFruit_" + species.Id };
            mesh.SetVertices(vertices); mesh.SetNormals(normals); mesh.SetColors(colors); mesh.SetUVs(0, uvs); mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }
        /// <summary>
        /// Built once: three quads rotated 60 degrees apart cross at the pivot, each 0.9 wide at
        /// the base, narrowing to 0.54 at a height of 0.55, with upward normals for even lighting.
        /// </summary>
        Mesh GrassMesh() {
            if (grassMesh != null) { return grassMesh; }
            var vertices = new List<Vector3>();
            var colors = new List<Color>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            Color root = new Color(0.42f, 0.48f, 0.3f), tip = new Color(0.95f, 1.0f, 0.78f);
            for (int i = 0; i < 3; i++) {
                float angle = i * Mathf.PI / 3f;
                Vector3 w = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                int start = vertices.Count;
                vertices.Add(-w * 0.45f); vertices.Add(w * 0.45f);
                vertices.Add(w * 0.45f * 0.6f + Vector3.up * 0.55f); vertices.Add(-w * 0.45f * 0.6f + Vector3.up * 0.55f);
                colors.Add(root); colors.Add(root); colors.Add(tip); colors.Add(tip);
                for (int j = 0; j < 4; j++) { normals.Add(Vector3.up); }
                uvs.Add(new Vector2(0, 0)); uvs.Add(new Vector2(1, 0)); uvs.Add(new Vector2(1, 1)); uvs.Add(new Vector2(0, 1));
                tris.AddRange(new[] { start, start + 2, start + 1, start, start + 3, start + 2 });
            }
            grassMesh = new Mesh { name = "ForeverGrassClump" };
            grassMesh.SetVertices(vertices); grassMesh.SetColors(colors); grassMesh.SetNormals(normals); grassMesh.SetUVs(0, uvs); grassMesh.SetTriangles(tris, 0);
            grassMesh.RecalculateBounds();
            return grassMesh;
        }
        /// <summary>
        /// Cancels running builds and disposes each token source only after its task ends, through
        /// a continuation, while logging failures. An in-flight upload is left to finish with only
        /// its failure logged. Only materials and meshes this class created are destroyed, not
        /// those belonging to loaded prefabs.
        /// </summary>
        public void Dispose() {
            scatter.Deltas.Changed -= OnDeltasChanged;
            FloatingOrigin.Shifted -= OnOriginShifted;
            ReflectionProbe.reflectionProbeChanged -= OnReflectionProbeChanged;
            reflectionProbes.Clear();
            foreach (CellEntry entry in jobs) {
                entry.Cancellation.Cancel();
                var cancellation = entry.Cancellation;
                entry.Task.ContinueWith(completed => {
                    if (completed.IsFaulted) { UnityEngine.Debug.LogWarning("[Vegetation] disposed cell generation failed: " + completed.Exception?.GetBaseException().Message); }
                    cancellation.Dispose();
                }, TaskScheduler.Default);
            }
            jobs.Clear(); cells.Clear(); queue.Clear(); groups.Clear(); uploads.Clear();
            if (activeUpload?.Task != null) {
                activeUpload.Task.ContinueWith(completed => {
                    if (completed.IsFaulted) { UnityEngine.Debug.LogError($"[Vegetation] disposed group upload failed: {completed.Exception?.GetBaseException()}"); }
                }, TaskScheduler.Default);
            }
            activeUpload = null;
            foreach (Material m in materials.Values) { UnityEngine.Object.Destroy(m); }
            materials.Clear();
            foreach (Material material in bundleMaterials.Values) { UnityEngine.Object.Destroy(material); }
            bundleMaterials.Clear();
            foreach (Material m in cutoutGrassMaterials.Values) { UnityEngine.Object.Destroy(m); }
            cutoutGrassMaterials.Clear();
            if (grassMaterial != null) { UnityEngine.Object.Destroy(grassMaterial); }
            if (grassMesh != null) { UnityEngine.Object.Destroy(grassMesh); }
            if (fruitMaterial != null) { UnityEngine.Object.Destroy(fruitMaterial); }
            foreach (Mesh mesh in fruitMeshes) { if (mesh != null) { UnityEngine.Object.Destroy(mesh); } }
            fruitMeshes.Clear();
            prototypes.Clear();
            localBounds.Clear();
            buckets.Clear();
            activeBuckets.Clear();
        }
    }
}
