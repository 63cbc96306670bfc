/*
 * Finds lakes in closed depressions of the hydrology grid and answers which liquid covers a point.
 * Build gives every cell a spill level by a priority flood from the sea. It then groups connected
 * cells sharing a spill level into water or lava lakes and indexes each lake under nearby cells.
 * LoadOrBuild attaches a LakeBasin to each lake, either restored from a binary cache or built in
 * parallel and saved. Point queries test candidate lakes for a cell, build missing basins lazily
 * and keep the lowest-level basin containing the point. The static helpers turn that result into
 * water levels, submersion depths with rendered waves, and movement factors.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace forever.Terrain;

public sealed class Lake
{
    public int Id { get; internal set; }
    public LiquidKind Kind { get; internal set; }
    public WaterBodyClass Class { get; internal set; }
    /// <summary>Height of the liquid surface, metres.</summary>
    public double Level { get; internal set; }
    public double Area { get; internal set; }
    public double MaxDepth { get; internal set; }
    public int CellCount { get; internal set; }
    /// <summary>
    /// Fetch is the diameter of a circle with the lake's area: 314 m² gives about 20 m.
    /// </summary>
    public double Fetch => 2.0 * Math.Sqrt(Area / Math.PI);
}

/// <summary>
/// Filled lakes. A priority flood seeded at the sea boundary finds the spill
/// level of every depression; each connected, deep enough depression above sea
/// level becomes a lake, or a lava lake near a volcano crater. Where basins
/// overlap, the lowest-level one containing a point wins.
/// </summary>
public sealed class StandingWater
{
    /// <summary>
    /// Minimum depth below its spill level, in metres, that a cell needs to start a lake in Build.
    /// </summary>
    public const double MinDepth = 5.0;
    /// <summary>
    /// Water lakes smaller than this many pond areas are dropped.
    /// </summary>
    public const double MinAreaFactor = 8.0;
    /// <summary>
    /// Fraction of the basin depth that a lava lake fills.
    /// </summary>
    public const double LavaFill = 0.35;

    /// <summary>
    /// Lake id per cell; -1 where no lake lies at least 0.05 m deep.
    /// </summary>
    private readonly int[] lakeOfCell;
    private readonly List<Lake> lakes = new();
    /// <summary>
    /// All cells grouped into each lake, by lake id, including those too shallow to be wetted;
    /// basins are built from these.
    /// </summary>
    private readonly List<List<int>> lakeMembers = new();
    /// <summary>
    /// Basins by lake id, wrapped in Lazy so concurrent queries build each basin only once.
    /// </summary>
    private readonly ConcurrentDictionary<int, Lazy<LakeBasin>> basins = new();
    /// <summary>
    /// Lake ids to test at each cell, filled by IndexCandidates.
    /// </summary>
    private readonly Dictionary<int, int[]> candidatesByCell = new();

    private StandingWater(int cells)
    {
        lakeOfCell = new int[cells];
        Array.Fill(lakeOfCell, -1);
    }

    public IReadOnlyList<Lake> Lakes => lakes;

    public static StandingWater LoadOrBuild(
        PlanetTerrain terrain, HydrologyMap map, string cacheDirectory,
        Action<string> log = null)
    {
        var wall = Stopwatch.StartNew();
        // Lakes are always rebuilt from the terrain; only the basins can come from the cache.
        var result = Build(terrain, map);
        // The key ties the file to the terrain parameters; the header repeats it with the lake
        // count, so a file for other terrain or another lake set is rejected.
        string key = HydrologyMap.CacheKey(terrain.Parameters) + "-basins-v2";
        string path = Path.Combine(cacheDirectory, key + ".bin");
        if (File.Exists(path))
        {
            try
            {
                using var input = new BinaryReader(File.OpenRead(path));
                if (input.ReadString() != key || input.ReadInt32() != result.lakes.Count)
                    throw new InvalidDataException("Lake basin cache version mismatch.");
                // Basins are stored in lake order, and each restored basin is checked against the
                // freshly built lake at the same position.
                foreach (Lake source in result.lakes)
                {
                    var basin = new LakeBasin(input);
                    if (basin.Lake != null &&
                        (basin.Lake.Id != source.Id || basin.Lake.Kind != source.Kind))
                        throw new InvalidDataException("Lake basin cache id/kind mismatch.");
                    result.basins[source.Id] = new(() => basin);
                }
                log?.Invoke(
                    $"lake basins restored ({wall.ElapsedMilliseconds} ms)");
                return result;
            }
            catch (Exception exception) when (exception is IOException or
                InvalidDataException or ArgumentException)
            {
                // A partly restored set is discarded so the parallel build starts from an empty
                // dictionary.
                result.basins.Clear();
                log?.Invoke($"lake basin cache rejected; rebuilding: " +
                            exception.Message);
            }
        }

        log?.Invoke($"preparing {result.lakes.Count} lake basins, workers<=" +
                    HydrologyMap.DefaultMaxParallelism);
        // Each lake's basin is built independently and stored in a Lazy that just returns it.
        Parallel.ForEach(result.lakes,
            new ParallelOptions { MaxDegreeOfParallelism = HydrologyMap.DefaultMaxParallelism },
            source =>
            {
                var basin = new LakeBasin(terrain, map, source, result.lakeMembers[source.Id]);
                result.basins[source.Id] = new(() => basin);
            });
        // Writing to a uniquely named temporary file and then moving it means a half-written file
        // never sits at the cache path.
        string partial = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(cacheDirectory);
            using (var output = new BinaryWriter(File.Create(partial)))
            {
                output.Write(key);
                output.Write(result.lakes.Count);
                foreach (Lake source in result.lakes)
                    result.basins[source.Id].Value.Write(output);
            }
            // The two-argument File.Move throws if the target exists, so an old cache is deleted
            // first.
            if (File.Exists(path)) File.Delete(path);
            File.Move(partial, path);
            log?.Invoke(
                $"lake basins prepared and cached ({wall.ElapsedMilliseconds} ms)");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            log?.Invoke($"lake basins prepared, but cache could not be saved: {exception.Message}");
        }
        finally
        {
            // Remove the temporary file if it was not moved into place.
            if (File.Exists(partial)) File.Delete(partial);
        }
        return result;
    }

    public Lake AtCell(int cell)
    {
        // Lake ids equal list indices, so the per-cell id indexes lakes directly.
        int index = lakeOfCell[cell];
        return index < 0 ? null : lakes[index];
    }

    public bool MayContainLiquid(int cell, LiquidKind kind)
    {
        // A quick filter: true if any lake of this kind is indexed near the cell, without building
        // a basin.
        if (candidatesByCell.TryGetValue(cell, out var ids))
            foreach (int id in ids)
                if (lakes[id].Kind == kind) return true;
        return false;
    }

    public Lake LakeAt(PlanetTerrain terrain, HydrologyMap map, int cell,
                       Vec3d direction, double height, LiquidKind kind)
    {
        Lake at = AtCell(cell);
        // Fast refusals for the common ocean and lava-lake cases come before
        // any basin is built.
        if (kind == LiquidKind.Water && (height < map.SeaLevel ||
            (at != null && at.Kind == LiquidKind.Lava))) return null;
        Lake best = null;
        // Only lakes of the requested kind are tested; when several basins contain the point,
        // ConsiderBasin keeps the one with the lowest level.
        if (candidatesByCell.TryGetValue(cell, out var ids))
            foreach (int id in ids)
            {
                Lake candidate = lakes[id];
                if (candidate.Kind != kind) continue;
                ConsiderBasin(terrain, map, candidate, direction, height, ref best);
            }
        return best;
    }

    private void ConsiderBasin(PlanetTerrain terrain, HydrologyMap map, Lake source,
                               Vec3d direction, double height, ref Lake best)
    {
        // Points 6 m or more above the lake surface are refused before the basin is touched.
        if (source == null || height >= source.Level + 6.0) return;
        // TryGetValue first avoids allocating a factory on the common path; GetOrAdd may run its
        // factory more than once under contention but stores one Lazy, and ExecutionAndPublication
        // lets only one thread build the basin.
        if (!basins.TryGetValue(source.Id, out var cached))
            cached = basins.GetOrAdd(source.Id, _ => new(() =>
                new LakeBasin(terrain, map, lakes[source.Id], lakeMembers[source.Id]),
                LazyThreadSafetyMode.ExecutionAndPublication));
        LakeBasin basin = cached.Value;
        if (!basin.Contains(terrain, direction, height)) return;
        Lake candidate = basin.Lake;
        // Candidates arrive in ascending lake id, so a tie in level keeps the lower id.
        if (best == null || candidate.Level < best.Level) best = candidate;
    }

    /// <summary>Height of the water surface in the given direction.</summary>
    public static double WaterLevelAt(PlanetTerrain terrain, Vec3d direction)
    {
        // Sea level is the answer when there is no standing water, and it is the floor when a lake
        // lies lower.
        double level = terrain.Parameters.SeaLevel;
        var map = terrain.Hydrology;
        var water = map != null ? terrain.StandingWater : null;
        if (water == null) return level;
        int cell = map.CellAt(direction);
        Lake lake = water.LakeAt(terrain, map, cell, direction, terrain.Height(direction),
            LiquidKind.Water);
        if (lake != null) level = Math.Max(level, lake.Level);
        return level;
    }

    /// <summary>Positive metres below the water surface, else <= 0.</summary>
    public static double Submersion(PlanetTerrain terrain, Vec3d position, out bool fresh)
    {
        fresh = false;
        var map = terrain.Hydrology;
        // position is measured from the planet centre; within 1 m of the centre nothing counts as
        // submerged.
        double r = position.Length;
        if (map == null || r < 1.0) return 0.0;
        Vec3d dir = position / r;
        // Altitude of the position above the planet radius, in metres, compared against the liquid
        // level.
        double radius = r - terrain.Radius;
        double level = terrain.Parameters.SeaLevel;
        int cell = map.CellAt(dir);
        Lake lake = terrain.StandingWater?.LakeAt(terrain, map, cell, dir,
            terrain.Height(dir), LiquidKind.Water);
        if (lake != null)
        {
            if (lake.Kind == LiquidKind.Lava) return 0.0;
            level = lake.Level;
            // fresh marks lake water as opposed to sea.
            fresh = true;
        }
        // Zero when the ground reaches the surface level; otherwise the level minus the altitude,
        // which is negative for points above the surface.
        return terrain.Height(dir) >= level ? 0.0 : level - radius;
    }

    /// <summary>Returns whichever liquid, if any, covers the position.
    /// Positive metres below that liquid's surface.</summary>
    public static double LiquidSubmersion(PlanetTerrain terrain, Vec3d position,
        out LiquidKind kind, out bool fresh)
    {
        kind = LiquidKind.Water;
        fresh = false;
        if (terrain == null || position.Length < 1.0) return 0.0;
        var map = terrain.Hydrology;
        if (map != null && terrain.StandingWater != null)
        {
            Vec3d direction = position.Normalized();
            int cell = map.CellAt(direction);
            // Lava is checked first, and MayContainLiquid skips the basin lookup where no lava
            // lake is indexed.
            Lake lava = terrain.StandingWater.MayContainLiquid(cell, LiquidKind.Lava)
                ? terrain.StandingWater.LakeAt(terrain, map, cell, direction,
                    terrain.Height(direction), LiquidKind.Lava)
                : null;
            if (lava != null)
            {
                kind = LiquidKind.Lava;
                // Once lava covers the point, water is not considered.
                return lava.Level - (position.Length - terrain.Radius);
            }
        }
        return Submersion(terrain, position, out fresh);
    }

    /// <summary>Like <see cref="LiquidSubmersion"/> but adds the rendered wave
    /// height over water, so buoyancy agrees with what gets painted.</summary>
    public static double RenderedLiquidSubmersion(
        PlanetTerrain terrain, Vec3d position, WindSample wind, double seconds,
        out LiquidKind kind, out bool fresh)
    {
        TryRenderedLiquidSubmersion(terrain, position, wind, seconds, out double submersion,
            out kind, out fresh);
        return submersion;
    }

    /// <summary>
    /// Like <see cref="RenderedLiquidSubmersion"/>, also reporting when no
    /// liquid covers the position so callers sampling a whole disk can stop at
    /// the first dry point instead of feeding it a meaningless zero depth.
    /// </summary>
    public static bool TryRenderedLiquidSubmersion(
        PlanetTerrain terrain, Vec3d position, WindSample wind, double seconds,
        out double submersion, out LiquidKind kind, out bool fresh)
    {
        // Depth without waves comes first; the rest only adds the wave height over water.
        submersion = LiquidSubmersion(terrain, position, out kind, out fresh);
        if (terrain?.Hydrology == null || position.Length < 1.0) return false;
        // Lava has no waves and counts as covering the point.
        if (kind != LiquidKind.Water) return true;
        Vec3d direction = position.Normalized();
        double height = terrain.Height(direction);
        HydrologyMap map = terrain.Hydrology;
        // The lake is looked up again only for fresh water; otherwise sea level applies.
        Lake lake = fresh ? terrain.StandingWater?.LakeAt(
            terrain, map, map.CellAt(direction), direction, height, LiquidKind.Water) : null;
        double level = lake?.Level ?? terrain.Parameters.SeaLevel;
        // Over dry ground the method reports false, leaving the depth without waves.
        if (height >= level) return false;
        // The wave response comes from the lake, else the ocean body at this direction, else open
        // ocean with unbounded fetch.
        WaterBody ocean = lake == null ? map.BodyAt(direction) : null;
        WaterSurface.BodyResponse(
            lake?.Class ?? ocean?.Class ?? WaterBodyClass.Ocean,
            lake?.Fetch ?? ocean?.Fetch ?? double.MaxValue, terrain.Radius,
            out float dampening, out float swell);
        // Waves are sampled at the liquid surface above this direction, with water depth level -
        // height.
        submersion += WaterSurface.RenderedHeight(
            direction * (terrain.Radius + level), seconds,
            wind.Direction, wind.SpeedMetersPerSecond,
            dampening, swell, level - height);
        return true;
    }

    /// <summary>Horizontal movement multiplier for a liquid depth; any depth of
    /// lava slows movement to a quarter.</summary>
    public static double MovementSpeedFactor(double depth, LiquidKind kind)
    {
        // !(depth > 0) also treats NaN as no liquid.
        if (!(depth > 0.0) || kind != LiquidKind.Lava) return 1.0;
        return 0.25;
    }

    public static StandingWater Build(PlanetTerrain terrain, HydrologyMap map)
    {
        int cells = map.CellCount;
        double level = map.SeaLevel;
        HydrologySettings settings = HydrologySettings.ForRadius(terrain.Radius);
        var water = new StandingWater(cells);
        // Pass 1: priority flood from the sea boundary gives every cell its spill level.
        var spill = new float[cells];
        var inSea = new bool[cells];
        var heap = new MinHeap(1024);
        Span<int> scratch = stackalloc int[6];
        // Cells below sea level start as sea with their spill level at sea level.
        for (int i = 0; i < cells; i++)
            if (map.CellHeight(i) < level) { inSea[i] = true; spill[i] = (float)level; }
        // Only sea cells with a non-sea neighbour seed the heap, keyed by sea level.
        for (int i = 0; i < cells; i++)
        {
            if (!inSea[i] || map.CellHeight(i) >= level) continue;
            int n = map.Neighbours(i, scratch);
            for (int k = 0; k < n; k++)
                if (!inSea[scratch[k]]) { heap.Push(spill[i], i); break; }
        }
        // Cells leave the heap in rising spill order, so each land cell is first reached along its
        // lowest route to the sea and spills at the higher of its own height and that route's
        // highest point: with sea at 0, a 40 m pit floor behind a 60 m rim gets spill 60.
        while (heap.Count > 0)
        {
            heap.Pop(out float key, out int cell);
            int n = map.Neighbours(cell, scratch);
            for (int k = 0; k < n; k++)
            {
                int b = scratch[k];
                if (inSea[b]) continue;
                // Marking a cell when it is pushed means each cell gets its spill level once.
                inSea[b] = true;
                spill[b] = Math.Max((float)map.CellHeight(b), key);
                heap.Push(spill[b], b);
            }
        }

        // Pass 2: each connected depression above sea level is a lake at its spill level.
        var visited = new bool[cells];
        var lakeCells = new List<int>();
        var stack = new Stack<int>();
        for (int start = 0; start < cells; start++)
        {
            // A lake starts only at an unvisited land cell at least MinDepth below its spill
            // level; the 40 m pit under a 60 m spill, 20 m deep, qualifies.
            if (visited[start] || spill[start] - map.CellHeight(start) < MinDepth) continue;
            if (map.CellHeight(start) < level) continue;
            float surface = spill[start];
            lakeCells.Clear();
            stack.Push(start);
            visited[start] = true;
            // Depth-first fill through neighbours above sea level that share the start's spill
            // level within 0.01 m and lie at least 0.05 m below it; rejected neighbours stay
            // unvisited and may join another group.
            while (stack.Count > 0)
            {
                int cell = stack.Pop();
                lakeCells.Add(cell);
                int n = map.Neighbours(cell, scratch);
                for (int k = 0; k < n; k++)
                {
                    int b = scratch[k];
                    if (visited[b]) continue;
                    // A cell on a different spill level belongs to another lake.
                    if (map.CellHeight(b) < level ||
                        Math.Abs(spill[b] - surface) > 0.01f ||
                        spill[b] - map.CellHeight(b) < 0.05) continue;
                    visited[b] = true;
                    stack.Push(b);
                }
            }
            // Add may still reject the group, whose cells then stay visited but belong to no lake.
            water.Add(terrain, map, settings, lakeCells, surface);
        }
        water.IndexCandidates(map);
        return water;
    }

    /// <summary>
    /// Indexes every lake under its member cells and three rings of
    /// neighbouring cells around them.
    /// </summary>
    private void IndexCandidates(HydrologyMap map)
    {
        var candidates = new Dictionary<int, List<int>>();
        var scratch = new int[6];
        foreach (Lake lake in lakes)
        {
            // The set grows ring by ring and only newly added cells form the next shell, so each
            // cell is expanded once per lake.
            var cells = new HashSet<int>(lakeMembers[lake.Id]);
            var shell = new List<int>(cells);
            for (int ring = 0; ring < 3; ring++)
            {
                var next = new List<int>();
                foreach (int cell in shell)
                {
                    int n = map.Neighbours(cell, scratch);
                    for (int j = 0; j < n; j++)
                        if (cells.Add(scratch[j])) next.Add(scratch[j]);
                }
                shell = next;
            }
            // Ids are appended in lake order, so each cell's list ascends by id.
            foreach (int cell in cells)
            {
                if (!candidates.TryGetValue(cell, out var ids))
                    candidates.Add(cell, ids = new List<int>());
                ids.Add(lake.Id);
            }
        }
        foreach (var value in candidates)
            candidatesByCell.Add(value.Key, value.Value.ToArray());
    }

    private void Add(PlanetTerrain terrain, HydrologyMap map, HydrologySettings settings,
                     List<int> members, double surface)
    {
        // The floor height sets the lava level; the summed cell directions give the point used for
        // the volcano lookup.
        double lowest = double.MaxValue;
        Vec3d direction = default;
        foreach (int cell in members)
        {
            lowest = Math.Min(lowest, map.CellHeight(cell));
            direction += map.CellDirection(cell);
        }

        // A lake near the crater of an even-indexed volcano becomes a lava
        // lake, filled only partway up its basin.
        LiquidKind kind = LiquidKind.Water;
        double level = surface;
        int volcano = terrain.Volcanoes.Nearest(direction, out double volcanoDistance);
        if (volcano >= 0 && volcanoDistance <= terrain.Volcanoes[volcano].CraterRadius * 1.3 &&
            (volcano & 1) == 0)
        {
            kind = LiquidKind.Lava;
            // Lava fills 35 percent of the basin depth: a 100 m floor under a 140 m spill gives a
            // level of 114 m.
            level = lowest + LavaFill * (surface - lowest);
        }

        // Only cells more than 0.05 m below the chosen level count towards area, depth and cell
        // count.
        double area = 0.0, maximumDepth = 0.0;
        int wetted = 0;
        foreach (int cell in members)
        {
            double depth = level - map.CellHeight(cell);
            if (depth <= 0.05) continue;
            area += map.CellArea(cell);
            maximumDepth = Math.Max(maximumDepth, depth);
            wetted++;
        }
        // Groups with no wetted cell are dropped, and so are water lakes under eight pond areas,
        // so only lava lakes can be classed as Pond.
        if (wetted == 0 || (kind == LiquidKind.Water &&
            area < settings.PondArea * MinAreaFactor)) return;
        // Id is the list index before adding, which lakeOfCell, lakeMembers and basins all index
        // by.
        var lake = new Lake
        {
            Id = lakes.Count,
            Kind = kind,
            Level = level,
            Area = area,
            MaxDepth = maximumDepth,
            CellCount = wetted,
            Class = area >= settings.LargeLakeArea ? WaterBodyClass.LargeLake :
                area >= settings.MediumLakeArea ? WaterBodyClass.MediumLake :
                area >= settings.PondArea ? WaterBodyClass.SmallLake : WaterBodyClass.Pond,
        };
        lakes.Add(lake);
        // members is copied because Build reuses its list for the next group.
        lakeMembers.Add(new List<int>(members));
        foreach (int cell in members)
            if (level - map.CellHeight(cell) > 0.05) lakeOfCell[cell] = lake.Id;
    }

    /// <summary>Binary min-heap over float keys.</summary>
    internal sealed class MinHeap
    {
        /// <summary>
        /// Parallel arrays: keys[i] is the priority of values[i], and the heap order holds on keys.
        /// </summary>
        private float[] keys;
        private int[] values;

        public MinHeap(int capacity)
        {
            keys = new float[capacity];
            values = new int[capacity];
        }

        public int Count { get; private set; }

        public void Push(float key, int value)
        {
            // Capacity doubles when full.
            if (Count == keys.Length)
            {
                Array.Resize(ref keys, Count * 2);
                Array.Resize(ref values, Count * 2);
            }
            int i = Count++;
            // Sift up by moving parents down into the hole; an equal parent key stops the climb.
            while (i > 0)
            {
                int parent = (i - 1) >> 1;
                if (keys[parent] <= key) break;
                keys[i] = keys[parent];
                values[i] = values[parent];
                i = parent;
            }
            keys[i] = key;
            values[i] = value;
        }

        public void Pop(out float key, out int value)
        {
            // Callers must check Count first; the root holds the smallest key.
            key = keys[0];
            value = values[0];
            Count--;
            if (Count == 0) return;
            // The last element is reinserted from the root, moving the smaller child up at each
            // level until it fits.
            float last = keys[Count];
            int lastValue = values[Count];
            int i = 0;
            while (true)
            {
                int child = 2 * i + 1;
                if (child >= Count) break;
                if (child + 1 < Count && keys[child + 1] < keys[child]) child++;
                if (keys[child] >= last) break;
                keys[i] = keys[child];
                values[i] = values[child];
                i = child;
            }
            keys[i] = last;
            values[i] = lastValue;
        }
    }
}
