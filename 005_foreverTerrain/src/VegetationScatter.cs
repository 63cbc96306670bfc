/*
 * Places vegetation on planet cells so that the same seed always gives the same layout, keeps the
 * results in a bounded cache, and layers persistent deltas on top. GetCell first goes through
 * GeneratedCell, which returns the cached instances or builds them once through
 * GenerateMissingCell and GenerateCached. GetCell then removes instances marked Removed, adds
 * Planted ones, and caches that merged array for as long as the delta version and growth stamp
 * stay the same. The spatial queries (nearest, colliders, obstacles, clearance) all read cells
 * through these paths. The cache, the use clock, the cell counter and the per-cell species
 * summaries are shared across threads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace forever.Terrain;

/// <summary>
/// Immutable set of collider measurements; the internal constructor means only code in this
/// assembly can create one.
/// </summary>
public readonly struct VegetationColliderDimensions
{
    internal VegetationColliderDimensions(float radius, float height, float centerOffset)
    {
        Radius = radius;
        Height = height;
        CenterOffset = centerOffset;
    }

    public float Radius { get; }
    public float Height { get; }
    public float CenterOffset { get; }
}

public sealed class VegetationScatter
{
    /// <summary>
    /// The only layers consulted for colliders and obstacles; instances in other layers never block
    /// anything here.
    /// </summary>
    private static readonly VegetationLayer[] ColliderLayers =
        { VegetationLayer.Trees, VegetationLayer.Rocks };

    public VegetationScatter(PlanetTerrain terrain, VegetationCatalog? catalog = null)
    {
        this.terrain = terrain;
        Catalog = catalog ?? VegetationCatalog.CreateDefault();
        forestNoise = new SimplexNoise(terrain.Parameters.Seed, 901);
        // Taking the minimum keeps CellDepth at or above ColliderDepth, which CollidersInChunk
        // relies on: every collider-depth chunk then lies inside exactly one cell.
        CellDepth = System.Math.Min(
            terrain.Parameters.ColliderDepth,
            IcoSphere.DepthForSpacing(terrain.Radius, 1, CellSize));
    }

    public VegetationCatalog Catalog { get; }
    public PlanetTerrain Terrain => terrain;
    public int CellDepth { get; }
    /// <summary>Meters per cell side.</summary>
    public const double CellSize = 64;
    /// <summary>
    /// When the cache reaches this many entries, the next generation triggers EvictOldest, which
    /// drops the least recently used half.
    /// </summary>
    private const int MaxCachedCells = 1 << 16;
    /// <summary>
    /// Delta-applied snapshot of a cell, tagged with the delta version and growth stamp it was
    /// built from; GetCell reuses it only when both tags still match.
    /// </summary>
    private sealed class Merged
    {
        public VegetationInstance[] Instances = System.Array.Empty<VegetationInstance>();
        public int Version;
        public long GrowthStamp;
    }
    /// <summary>
    /// Generated instances for one cell and layer, the latest merged snapshot, and the useClock
    /// value of the last access, used to order evictions.
    /// </summary>
    private sealed class CacheEntry
    {
        public VegetationInstance[] Instances = System.Array.Empty<VegetationInstance>();
        public Merged? Merged;
        public long LastUse;
    }

    private readonly PlanetTerrain terrain;
    private readonly SimplexNoise forestNoise;
    // Growth advances in steps of this many milliseconds; sampling faster only rebuilds the same cell.
    public const long GrowthStepMs = 2000;
    /// <summary>
    /// Finished cells keyed by cell and layer; entries are added only by GenerateCached and removed
    /// only by EvictOldest.
    /// </summary>
    private readonly ConcurrentDictionary<(ChunkKey Cell, VegetationLayer Layer), CacheEntry> cache = new();
    /// <summary>
    /// In-flight generations, so concurrent misses on one key share a single Lazy instead of each
    /// generating.
    /// </summary>
    private readonly ConcurrentDictionary<(ChunkKey Cell, VegetationLayer Layer), Lazy<CacheEntry>> generating = new();
    /// <summary>
    /// Per-thread scratch list of cells for Obstacles, reused to avoid allocating on every query.
    /// </summary>
    private readonly ThreadLocal<List<ChunkKey>> obstacleCellBuffers =
        new(() => new(), trackAllValues: false);
    /// <summary>
    /// Distinct species each generated cell produced; GetCellForSpecies uses it to skip generation,
    /// and it is kept even after a cell is evicted from the cache.
    /// </summary>
    private readonly ConcurrentDictionary<(ChunkKey Cell, VegetationLayer Layer), short[]> generatedSpecies = new();
    /// <summary>
    /// FIFO of summary keys in insertion order; once MaxSpeciesSummaries is exceeded, the oldest
    /// summaries are dropped. Touched only under speciesLock.
    /// </summary>
    private readonly Queue<(ChunkKey Cell, VegetationLayer Layer)> speciesOrder = new();
    // Cap fixed-species skip lists too: they outlive (here, far exceed) cell caches.
    private const int MaxSpeciesSummaries = 1 << 18;
    private readonly object speciesLock = new();
    /// <summary>
    /// Incremented on every cell access; its values order entries by recency.
    /// </summary>
    private long useClock;
    private long generatedCells;
    private long sharedGenerations;
    private long evictedCells;
    private long skippedGeneration;
    private readonly object evictionLock = new();
    /// <summary>
    /// Mirrors the cache size: raised only when TryAdd succeeds and lowered only when TryRemove
    /// succeeds.
    /// </summary>
    private int cellCount;
    public long GeneratedCells => System.Threading.Interlocked.Read(ref generatedCells);
    public long SharedGenerations => System.Threading.Interlocked.Read(ref sharedGenerations);
    public long EvictedCells => System.Threading.Interlocked.Read(ref evictedCells);
    public long SpeciesSkips => System.Threading.Interlocked.Read(ref skippedGeneration);
    public int SpeciesSummaryCount { get { lock (speciesLock) return speciesOrder.Count; } }
    /// <summary>Persistent per-instance overrides on top of the deterministic generated forest.</summary>
    public VegetationDeltaSet Deltas { get; } = new();

    /// <summary>
    /// Clamps x into [0,1] between the edges, then applies 3t² − 2t³. Example: edges −0.1 and 0.25
    /// with x = 0.075 give t = 0.5 and a result of 0.5.
    /// </summary>
    public static double SmoothStep(double edge0, double edge1, double x)
    {
        double unit = System.Math.Max(0, System.Math.Min(1, (x - edge0) / (edge1 - edge0)));
        return unit * unit * (3 - 2 * unit);
    }

    /// <summary>
    /// Noise is sampled at the unit direction scaled by radius/220, so the pattern's scale is tied
    /// to surface distance rather than to the planet's size. TreeDensity 0.5 leaves the noise
    /// unshifted; at 1 it adds 0.4. Example: noise 0 with density 0.5 gives t ≈ 0.286 and a mask of
    /// ≈ 0.198.
    /// </summary>
    public double ForestMask(Vec3d dir, double treeDensity) => SmoothStep(
        -0.1, 0.25, forestNoise.Fbm(dir * (terrain.Radius / 220), 3, 2, 0.5)
                    + (treeDensity - 0.5) * 0.8);

    /// <summary>
    /// Stamps LastUse on hits and misses alike; the write is volatile because EvictOldest reads it
    /// from other threads.
    /// </summary>
    CacheEntry GeneratedCell(ChunkKey cell, VegetationLayer layer)
    {
        if (cell.Depth != CellDepth) throw new System.ArgumentException($"cell depth must be {CellDepth}", nameof(cell));
        long use = System.Threading.Interlocked.Increment(ref useClock);
        if (!cache.TryGetValue((cell, layer), out var entry)) entry = GenerateMissingCell(cell, layer);
        System.Threading.Volatile.Write(ref entry.LastUse, use);
        return entry;
    }

    /// <summary>
    /// GetOrAdd hands every racing caller the same Lazy, and ExecutionAndPublication runs
    /// GenerateCached once for all of them. The finally removes the pair only if the stored value
    /// is still this owner, so a newer Lazy is never dropped. Because Lazy caches exceptions, that
    /// removal is also what lets a later call retry after a failure.
    /// </summary>
    CacheEntry GenerateMissingCell(ChunkKey cell, VegetationLayer layer)
    {
        var key = (cell, layer);
        var fresh = new Lazy<CacheEntry>(() => GenerateCached(cell, layer),
            LazyThreadSafetyMode.ExecutionAndPublication);
        Lazy<CacheEntry> owner = generating.GetOrAdd(key, fresh);
        if (!ReferenceEquals(owner, fresh)) System.Threading.Interlocked.Increment(ref sharedGenerations);
        try { return owner.Value; }
        finally { ((ICollection<KeyValuePair<(ChunkKey Cell, VegetationLayer Layer), Lazy<CacheEntry>>>)generating).Remove(new KeyValuePair<(ChunkKey Cell, VegetationLayer Layer), Lazy<CacheEntry>>(key, owner)); }
    }

    /// <summary>
    /// Checks the cache again because a caller can miss it just before another thread finishes and
    /// removes its Lazy.
    /// </summary>
    CacheEntry GenerateCached(ChunkKey cell, VegetationLayer layer)
    {
        if (cache.TryGetValue((cell, layer), out var cached)) return cached;
        System.Threading.Interlocked.Increment(ref generatedCells);
        var list = new List<VegetationInstance>();
        Generate(cell, layer, list);
        var distinct = new HashSet<short>();
        foreach (var instance in list) distinct.Add(instance.Species);
        var exhausted = new short[distinct.Count];
        distinct.CopyTo(exhausted);
        // TryAdd keeps a cell that is regenerated after eviction from being queued twice, so the
        // queue and the dictionary hold the same keys.
        lock (speciesLock)
        {
            if (generatedSpecies.TryAdd((cell, layer), exhausted))
            {
                speciesOrder.Enqueue((cell, layer));
                while (speciesOrder.Count > MaxSpeciesSummaries)
                    generatedSpecies.TryRemove(speciesOrder.Dequeue(), out _);
            }
        }
        // Evicts before inserting, so the count stays near the cap; the new entry starts with the
        // current clock so it is not the first to go.
        if (System.Threading.Volatile.Read(ref cellCount) >= MaxCachedCells) EvictOldest();
        var entry = new CacheEntry { Instances = list.ToArray(), LastUse = System.Threading.Interlocked.Read(ref useClock) };
        if (cache.TryAdd((cell, layer), entry)) System.Threading.Interlocked.Increment(ref cellCount);
        return entry;
    }

    /// <summary>
    /// Raw deterministic layout with no deltas applied.
    /// </summary>
    public VegetationInstance[] GetGeneratedCell(ChunkKey cell, VegetationLayer layer) =>
        GeneratedCell(cell, layer).Instances;

    /// <summary>Generated forest with deltas applied. Exact cache hit on steady frames; growing
    /// cells rebuild once per GrowthStepMs, never per sample.</summary>
    public VegetationInstance[] GetCell(ChunkKey cell, VegetationLayer layer)
    {
        // With no deltas the cached generated array itself is returned, so callers share one
        // array.
        var entry = GeneratedCell(cell, layer);
        if (!Deltas.TryGetCell(cell, layer, out var cellDeltas, out int version)) return entry.Instances;

        long ms = Deltas.GrowthStamp(GrowthStepMs, out long now);
        long growthStamp = long.MinValue;
        // Only growing deltas tie the snapshot to time; otherwise the stamp stays at MinValue and
        // the snapshot lasts until the delta version changes.
        foreach (var d in cellDeltas) if (d.IsGrowing(now)) { growthStamp = ms; break; }

        var merged = System.Threading.Volatile.Read(ref entry.Merged);
        if (merged != null && merged.Version == version && merged.GrowthStamp == growthStamp)
            return merged.Instances;

        // Removed deltas hide generated instances by their sample Index. Planted deltas with an
        // out-of-range species are dropped rather than causing a throw in Catalog.
        var gone = new HashSet<int>();
        foreach (var d in cellDeltas) if (d.State == VegetationDeltaState.Removed) gone.Add(d.Index);
        var list = new List<VegetationInstance>(entry.Instances.Length + cellDeltas.Length);
        foreach (var g in entry.Instances) if (!gone.Contains(g.Index)) list.Add(g);
        foreach (var d in cellDeltas)
            if (d.State == VegetationDeltaState.Planted && d.Species >= 0 && d.Species < Catalog.Count)
                list.Add(CreatePlanted(d, now));
        merged = new Merged { Instances = list.ToArray(), Version = version, GrowthStamp = growthStamp };
        // The volatile write publishes the finished array. Two threads may both build a snapshot;
        // the last write stays.
        System.Threading.Volatile.Write(ref entry.Merged, merged);
        return merged.Instances;
    }

    /// <summary>
    /// Same answer as GetCell(cell,layer) filtered to planted deltas whose species is in
    /// <paramref name="wanted"/>, without running generation for the entire layer. Per cell we know
    /// exactly which species generation can emit (cached at first generation), so any cell whose
    /// generated set is disjoint from <paramref name="wanted"/> is skipped — its planted deltas are
    /// collected directly.
    /// </summary>
    public VegetationInstance[] GetCellForSpecies(ChunkKey cell, VegetationLayer layer,
        ISet<short> wanted)
    {
        if (cell.Depth != CellDepth) throw new System.ArgumentException($"cell depth must be {CellDepth}", nameof(cell));
        // With no summary (the cell was never generated, or its summary was trimmed), falls back
        // to the full path, which also records one.
        if (!generatedSpecies.TryGetValue((cell, layer), out var present)) return GetCell(cell, layer);
        foreach (short species in present) if (wanted.Contains(species)) return GetCell(cell, layer);

        // None of the wanted species can be generated here, so only planted deltas can match.
        // Removed deltas are irrelevant because no generated instance of these species exists.
        System.Threading.Interlocked.Increment(ref skippedGeneration);
        if (!Deltas.TryGetCell(cell, layer, out var cellDeltas, out _)) return System.Array.Empty<VegetationInstance>();
        List<VegetationInstance>? planted = null;
        long now = Deltas.Now;
        foreach (var d in cellDeltas)
        if (d.State == VegetationDeltaState.Planted && d.Species >= 0 && d.Species < Catalog.Count && wanted.Contains(d.Species))
        {
            planted ??= new List<VegetationInstance>();
            planted.Add(CreatePlanted(d, now));
        }
        return planted != null ? planted.ToArray() : System.Array.Empty<VegetationInstance>();
    }

    /// <summary>
    /// The rendering look is seeded from the delta Id, so a planted instance keeps the same yaw,
    /// variant and shade across rebuilds. The draw order (shade, yaw, variant) must stay fixed for
    /// that to hold. Scale is the delta's scale multiplied by its growth factor at now.
    /// </summary>
    public VegetationInstance CreatePlanted(in VegetationDelta delta, long now)
    {
        var species = Catalog[delta.Species];
        var bytes = delta.Id.ToByteArray();
        ulong seed = Hash(System.BitConverter.ToUInt64(bytes, 0) ^ System.BitConverter.ToUInt64(bytes, 8));
        var r = new SplitMix64(seed);
        var sample = terrain.Sample(delta.Position.Normalized());
        float shade = (float)(0.88 + r.NextDouble() * 0.24);
        Tint(sample, species.TintStrength, shade,
            out float tr, out float tg, out float tb);
        return new VegetationInstance
        {
            Position = delta.Position,
            Yaw = (float)(r.NextDouble() * 360),
            Scale = delta.Scale * delta.Growth(now),
            Species = delta.Species,
            Variant = (byte)r.NextInt(species.Meshes.Length),
            TintR = tr, TintG = tg, TintB = tb,
            Index = delta.Index,
        };
    }

    /// <summary>
    /// Scans the merged cell for the index: the sample index for generated instances, the delta
    /// Index for planted ones. A wrong depth returns false instead of throwing.
    /// </summary>
    public bool TryGetInstance(ChunkKey cell, VegetationLayer layer, int index,
        out VegetationInstance instance)
    {
        instance = default;
        if (cell.Depth != CellDepth) return false;
        foreach (var candidate in GetCell(cell, layer))
            if (candidate.Index == index) { instance = candidate; return true; }
        return false;
    }

    /// <summary>Closest instance among the given cells/layers satisfying the predicate.</summary>
    public bool FindNearest(Vec3d position, double radius, VegetationLayer[] layers,
        System.Func<VegetationInstance, bool>? accept,
        out ChunkKey cell, out VegetationLayer layer, out VegetationInstance instance)
    {
        cell = default;
        layer = VegetationLayer.Trees;
        instance = default;
        // Dividing by the planet radius turns the meter radius into the unit-sphere measure the
        // icosphere query uses.
        var cells = IcoSphere.QueryNearest(position, radius / terrain.Radius, CellDepth);
        double bestSq = radius * radius;
        bool found = false;
        foreach (var (candidateCell, distSq) in cells)
        {
            // The break assumes cells come in ascending distance; bestSq only shrinks, so no later
            // cell can hold a closer instance.
            if (distSq > bestSq) break;
            foreach (var candidateLayer in layers)
            foreach (var candidate in GetCell(candidateCell, candidateLayer))
            {
                double d2 = (candidate.Position - position).LengthSquared;
                // A match at exactly bestSq still replaces the current one, so among ties the last
                // one visited wins.
                if (d2 > bestSq || (accept != null && !accept(candidate))) continue;
                bestSq = d2; found = true;
                cell = candidateCell; layer = candidateLayer; instance = candidate;
            }
        }
        return found;
    }

    /// <summary>Whether a new plant of this species may grow here (water depth, climate, slope).</summary>
    public bool CanGrow(int speciesIndex, Vec3d direction, out Vec3d surface)
    {
        // The surface point is always set, even when growth is refused.
        direction = direction.Normalized();
        var sample = terrain.Sample(direction);
        surface = direction * (terrain.Radius + sample.Height);
        if (speciesIndex < 0 || speciesIndex >= Catalog.Count) return false;
        var species = Catalog[speciesIndex];
        if (!species.SupportsWaterDepth(
                StandingWater.WaterLevelAt(terrain, direction) - sample.Height)) return false;
        // A plant needs a climate weight of at least 5% of the species' base weight; a MaxSlope of
        // zero or less disables the slope test.
        if (species.ClimateWeight(sample.Temperature, sample.Moisture, sample.Snow) < 0.05 * species.Weight) return false;
        return species.MaxSlope <= 0 || SlopeDegrees(direction, sample.Height) <= species.MaxSlope;
    }

    public int CachedCellCount => System.Threading.Volatile.Read(ref cellCount);

    /// <summary>
    /// Rechecks the count under the lock so threads that queued behind one eviction don't evict
    /// again. It snapshots the cache, sorts by LastUse and drops the oldest half; at 65536 entries
    /// that removes 32768. Species summaries are not touched.
    /// </summary>
    void EvictOldest()
    {
        lock (evictionLock)
        {
        if (System.Threading.Volatile.Read(ref cellCount) < MaxCachedCells) return;
        var ordered = new List<KeyValuePair<(ChunkKey Cell, VegetationLayer Layer), CacheEntry>>(cache);
        ordered.Sort((a, b) => System.Threading.Volatile.Read(ref a.Value.LastUse).CompareTo(System.Threading.Volatile.Read(ref b.Value.LastUse)));
        for (int i = 0; i < ordered.Count / 2; i++) if (cache.TryRemove(ordered[i].Key, out _)) { System.Threading.Interlocked.Decrement(ref cellCount); System.Threading.Interlocked.Increment(ref evictedCells); }
        }
    }

    /// <summary>Shallowest ancestor at or below the cell depth (depths above it have no cells).</summary>
    public ChunkKey CellOf(ChunkKey key)
    {
        while (key.Depth > CellDepth) key = key.Parent;
        // A key already shallower than CellDepth comes back unchanged.
        return key;
    }

    /// <summary>
    /// Vegetation colliders owned by a collider-depth chunk. Only chunks at or above the collider
    /// depth call this, so the ancestor cell at that depth covers exactly the same area — one cell
    /// generation instead of one per child chunk.
    /// </summary>
    public void CollidersInChunk(ChunkKey chunk, List<VegetationInstance> result)
    {
        // For a chunk exactly at cell depth all instances belong to it; a deeper chunk keeps only
        // the instances whose position locates into it. Instances come from GetCell, so deltas
        // count.
        if (chunk.Depth < CellDepth) throw new System.ArgumentException("chunk is coarser than the vegetation cells", nameof(chunk));
        var cell = CellOf(chunk);
        foreach (var layer in ColliderLayers)
        foreach (var instance in GetCell(cell, layer))
        {
            if (!Catalog[instance.Species].HasCollider) continue;
            if (chunk.Depth != CellDepth
                && IcoSphere.Locate(instance.Position, chunk.Depth) != chunk) continue;
            result.Add(instance);
        }
    }

    /// <summary>Generated cells within an arbitrary world-space disc (for gravity conditions).</summary>
    public void Obstacles(Vec3d position, double radius, List<VegetationObstacle> result) =>
        Obstacles(position, radius, result, generatedOnly: false);

    /// <summary>
    /// The scratch list is cleared first because it keeps the previous query's cells. The distance
    /// filter uses instance centers only, so callers that need discs reaching into the area must
    /// widen the radius themselves. Obstacle radius is the collider radius times the instance
    /// scale.
    /// </summary>
    void Obstacles(Vec3d position, double radius, List<VegetationObstacle> result, bool generatedOnly)
    {
        var cells = obstacleCellBuffers.Value!;
        cells.Clear();
        IcoSphere.Query(position, radius / terrain.Radius, CellDepth, cells);
        double radiusSquared = radius * radius;
        foreach (var cell in cells)
        foreach (var layer in ColliderLayers)
        foreach (var instance in generatedOnly ? GetGeneratedCell(cell, layer) : GetCell(cell, layer))
        {
            var species = Catalog[instance.Species];
            if (!species.HasCollider) continue;
            if ((instance.Position - position).LengthSquared > radiusSquared) continue;
            result.Add(new VegetationObstacle
            { Position = instance.Position, Radius = species.ColliderRadius * instance.Scale });
        }
    }

    /// <summary>True if nothing solid stands within clearance of this point. Used to keep collectible items in the open.</summary>
    public bool IsClear(Vec3d position, double clearance) => IsClear(position, clearance, generatedOnly: false);

    /// <summary>Generation-only clearance; ignores planted and removed deltas.</summary>
    public bool IsClearOfGenerated(Vec3d position, double clearance) => IsClear(position, clearance, generatedOnly: true);
    /// <summary>
    /// The query is widened by the largest collider radius so no obstacle whose disc could reach
    /// the point is missed. Example: clearance 1 and an obstacle of radius 0.5 at 1.4 m give a
    /// required distance of 1.5; since 1.96 &lt; 2.25, the point is not clear.
    /// </summary>
    bool IsClear(Vec3d position, double clearance, bool generatedOnly)
    {
        var nearby = new List<VegetationObstacle>();
        Obstacles(position, clearance + MaxColliderRadius, nearby, generatedOnly);
        foreach (var obstacle in nearby)
        {
            double required = obstacle.Radius + clearance;
            if ((obstacle.Position - position).LengthSquared < required * required) return false;
        }
        return true;
    }

    /// <summary>
    /// Recomputed from the catalog on every read: the largest ColliderRadius × MaxScale among
    /// species that have colliders.
    /// </summary>
    public double MaxColliderRadius
    {
        get
        {
            double result = 0;
            for (int i = 0; i < Catalog.Count; i++) if (Catalog[i].HasCollider) result = System.Math.Max(result,
                Catalog[i].ColliderRadius * Catalog[i].MaxScale);
            return result;
        }
    }

    /// <summary>Deterministic layout of one layer within one planet cell.</summary>
    public void Generate(ChunkKey cell, VegetationLayer layer, List<VegetationInstance> result)
    {
        // The cell triangle is cut into resolution² small triangles: the upright one at (i,j) plus
        // an inverted one while i + j ≤ resolution − 2. Resolution 3 gives 6 + 3 = 9. The
        // resolution is the longest side divided by the layer's spacing, with a minimum of 1; for
        // example, 64 m over 4 m spacing gives 16, so 256 samples.
        var species = Catalog.SpeciesOf(layer);
        if (species.Length == 0) return;
        Vec3d a, b, c;
        IcoSphere.Corners(cell, out a, out b, out c);
        double sideLength = System.Math.Max((a - b).Length, System.Math.Max((b - c).Length, (c - a).Length)) * terrain.Radius;
        int resolution = System.Math.Max(1,
            (int)System.Math.Round(sideLength / Catalog.Spacing[(int)layer]));
        var edgeAB = b - a;
        var edgeAC = c - a;
        // Mixes seed, face, depth, path and layer; layer + 1 keeps layer 0 from dropping out of
        // the product.
        ulong cellHash = Hash((uint)terrain.Parameters.Seed * 0x9E3779B97F4A7C15ul
                              ^ ((ulong)cell.Face << 58) ^ ((ulong)cell.Depth << 52) ^ cell.Path
                              ^ (((ulong)layer + 1) * 0xD1B54A32D192ED03ul));
        double seaLevel = terrain.Parameters.SeaLevel;
        var weights = new double[species.Length];
        int sampleIndex = 0;
        for (int i = 0; i < resolution; i++)
        for (int j = 0; j < resolution - i; j++)
        for (int half = 0; half < 2; half++)
        {
            if (half == 1 && i + j > resolution - 2) continue;
            // The index is taken before any rejection, so each sample keeps its Index and RNG seed
            // whether or not neighbours spawn. Removed deltas depend on that.
            int index = sampleIndex++;
            var r = new SplitMix64(Hash(cellHash + (ulong)index * 0x9E3779B97F4A7C15ul));
            double u = r.NextDouble(), v = r.NextDouble();
            // Reflecting points with u + v > 1 folds the unit square onto the triangle, giving a
            // uniform spread. The inverted half mirrors from the opposite corner.
            if (u + v > 1) { u = 1 - u; v = 1 - v; }
            double eu = half == 0 ? (i + u) / resolution : (i + 1 - u) / resolution;
            double ev = half == 0 ? (j + v) / resolution : (j + 1 - v) / resolution;
            var dir = (a + edgeAB * eu + edgeAC * ev).Normalized();
            double roll = r.NextDouble();
            var s = terrain.Sample(dir);
            // Points well above sea level skip the sea check and ask for standing water; points
            // near or below sea level use sea level directly.
            double waterLevel = s.Height < seaLevel + 0.3 ? seaLevel : StandingWater.WaterLevelAt(terrain, dir);
            bool aquatic = s.Height < waterLevel + 0.3;
            // Points within 0.3 m above water count as aquatic. Water above sea level counts as
            // fresh.
            double probability = aquatic
                ? AquaticProbability(layer, waterLevel - s.Height, waterLevel > seaLevel + 0.01)
                : Probability(layer, dir, s);
            if (roll >= probability) continue;
            double totalWeight = 0;
            for (int s0 = 0; s0 < species.Length; s0++)
            {
                var candidate = Catalog[species[s0]];
                totalWeight += weights[s0] = candidate.Aquatic == aquatic &&
                                             candidate.SupportsWaterDepth(waterLevel - s.Height)
                    ? candidate.ClimateWeight(s.Temperature, s.Moisture, s.Snow)
                    : 0;
            }
            // No species fits this point (wrong aquatic flag, water depth or climate), so it stays
            // empty.
            if (totalWeight <= 1e-6) continue;
            double pick = r.NextDouble() * totalWeight;
            // Defaults to the last species in case rounding leaves pick just short of going
            // negative.
            int selected = species.Length - 1;
            for (int s0 = 0; s0 < species.Length; s0++)
            {
                pick -= weights[s0];
                if (pick < 0) { selected = s0; break; }
            }
            var chosen = Catalog[species[selected]];
            // Slope is tested after the pick, so a steep point stays empty rather than being
            // re-picked. Reordering the RNG draws here would change every generated layout.
            if (chosen.MaxSlope <= 0 || SlopeDegrees(dir, s.Height) <= chosen.MaxSlope)
            {
                float instanceScale = (float)(chosen.MinScale + (chosen.MaxScale - chosen.MinScale) * r.NextDouble());
                float shade = (float)(0.88 + 0.24 * r.NextDouble());
                Tint(s, chosen.TintStrength, shade, out float tr, out float tg, out float tb);
                result.Add(new VegetationInstance { Position = dir * (terrain.Radius + s.Height), Yaw = (float)(r.NextDouble() * 360), Scale = instanceScale, Species = (short)species[selected], Variant = (byte)r.NextInt(chosen.Meshes.Length), TintR = tr, TintG = tg, TintB = tb, Index = index });
            }
        }
    }

    /// <summary>
    /// Only points between 0.1 m deep and the maximum depth (14 m fresh, 6 m sea) qualify, with a
    /// linear falloff. Example: fresh grass at 7 m gives 0.40 × 0.5 = 0.2.
    /// </summary>
    static double AquaticProbability(VegetationLayer layer, double depth, bool fresh)
    {
        double maxDepth = fresh ? 14 : 6;
        if (depth < 0.1 || depth > maxDepth) return 0;
        double falloff = 1 - depth / maxDepth;
        return layer switch
        {
            VegetationLayer.Rocks => (fresh ? 0.14 : 0.04) * falloff,
            VegetationLayer.Grass => (fresh ? 0.40 : 0.07) * falloff,
            _ => 0
        };
    }

    /// <summary>
    /// Sand and stone thin all vegetation layers; rocks instead rise with stone.
    /// </summary>
    double Probability(VegetationLayer layer, Vec3d dir, TerrainSample s)
    {
        double sandless = (1 - s.Sand * 0.9) * (1 - s.Stone * 0.85);
        switch (layer)
        {
            case VegetationLayer.Trees:
                double mask = ForestMask(dir, s.TreeDensity);
                if (terrain.Parameters.TerrainDetails?.HasClimateBiomes == true)
                    return ClimateBiomes.CanopyProbability(mask, s.TreeDensity) * sandless;
                // Forest chance scales with TreeDensity inside the mask. Isolated trees outside it
                // vanish at density 0 and are capped by the Min factor once density reaches 0.05.
                double forest = mask * (0.45 + 0.55 * s.TreeDensity);
                double isolated = (1 - mask) * 0.025 * (0.2 + s.TreeDensity) * System.Math.Min(1, s.TreeDensity * 20);
                return (forest + isolated) * sandless;
            case VegetationLayer.Bushes:
                double bushMask = ForestMask(dir, s.TreeDensity);
                // 4m(1 − m) peaks at 1 when the mask is 0.5, at the forest edge, and is 0 deep
                // inside or outside.
                double edge = 4 * bushMask * (1 - bushMask);
                // Half from the forest edge, half scattered.
                return s.BushDensity * (0.5 + 0.5 * edge) * sandless * (1 - s.Snow * 0.7);
            case VegetationLayer.Rocks:
                return (0.03 + 0.45 * s.Stone + 0.05 * s.Sand) * (1 - s.Snow * 0.5);
            case VegetationLayer.Details:
                return 0.5 * ForestMask(dir, s.TreeDensity) * s.TreeDensity * (1f - s.Snow);
            default:
                // Grass and any other layer: dense forest halves grass at most.
                double clearing = 1 - 0.5 * ForestMask(dir, s.TreeDensity) * s.TreeDensity;
                double fieldCover = s.GrassDensity;
                double green = System.Math.Min(1.0, s.Grass * 1.4);
                return fieldCover * green * (1 - s.Snow) * clearing;
        }
    }

    double SlopeDegrees(Vec3d dir, double height)
    {
        // Near the poles UnitY is almost parallel to dir, so the X axis is used instead to keep
        // the cross product well defined.
        var tangent = System.Math.Abs(dir.Y) < 0.9 ? Vec3d.UnitY : new Vec3d(1, 0, 0);
        var east = Vec3d.Cross(dir, tangent).Normalized();
        var north = Vec3d.Cross(dir, east);
        const double span = 0.75; // meters on the ground
        double pitch = terrain.Height(dir * terrain.Radius + east * span) - height;
        double roll = terrain.Height(dir * terrain.Radius + north * span) - height;
        // Combines the east and north rises into a gradient over 0.75 m; a 0.75 m rise gives 45°.
        return System.Math.Atan(System.Math.Sqrt(pitch * pitch + roll * roll) / span) * 180 / System.Math.PI;
    }

    /// <summary>Gray-world shading of material color; alpha becomes multiplicative instance tint.</summary>
    public static void Tint(in TerrainSample s, float strength, float shade, out float r, out float g, out float b)
    {
        // The luminance floor keeps the division by lum bounded on very dark ground.
        float lum = System.Math.Max(0.05f, 0.3f * s.R + 0.59f * s.G + 0.11f * s.B);
        // Dryness is 0 at moisture 0.45 and reaches 1 at 0.05. Dry ground pushes red up and blue
        // down.
        float dryness = (float)System.Math.Max(0, System.Math.Min(1, (0.45 - s.Moisture) * 2.5));
        float rr = s.R / lum * (1f + 0.25f * dryness);
        float gg = s.G / lum;
        float bb = s.B / lum * (1f - 0.3f * dryness);
        // Each channel is capped at 1.6 and blended toward 1 by strength; gray ground gives
        // exactly the shade.
        r = shade * (1 + strength * (System.Math.Min(rr, 1.6f) - 1));
        g = shade * (1 + strength * (System.Math.Min(gg, 1.6f) - 1));
        b = shade * (1 + strength * (System.Math.Min(bb, 1.6f) - 1));
    }

    /// <summary>
    /// The SplitMix64 output mix, turning nearby inputs such as consecutive sample indices into
    /// unrelated seeds.
    /// </summary>
    static ulong Hash(ulong x)
    {
        x ^= x >> 30; x *= 0xBF58476D1CE4E5B9ul;
        x ^= x >> 27; x *= 0x94D049BB133111EBul;
        return x ^ (x >> 31);
    }

}
