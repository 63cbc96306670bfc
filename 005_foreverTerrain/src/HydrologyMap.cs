/*
 * Samples a planet's height and plate fields on a geodesic lattice, made by subdividing the 20
 * icosahedron faces at a chosen frequency. From those samples it derives each cell's distance to
 * the shore, labels connected water into numbered bodies, classifies them and records the straits
 * where two bodies touch. Build creates the lattice through the constructor, fills the sampled
 * arrays in parallel, then runs ComputeShoreDistance and finally Classify, which reads shore
 * distances and must come second. Query, CellAt and BodyAt read the finished arrays. LoadOrBuild
 * stores the result in a binary cache named by a hash of the parameters and settings, and Save and
 * Load must keep the same field order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace forever.Terrain;

/// <summary>
/// Only Build and Load create usable instances, since the constructor is private and lays out the
/// lattice alone. The sampled and classified arrays stay null until one of those two fills them.
/// </summary>
public sealed class HydrologyMap
{
    /// <summary>
    /// Save writes this number and Load rejects any other. It is also part of CacheKey, so changing
    /// it also changes every cache file name.
    /// </summary>
    public const int FormatVersion = 3;
    public const int MinDepth = 6;
    /// <summary>
    /// This is the stride of the neighbours array. AddNeighbour throws if a cell would receive a
    /// seventh distinct neighbour.
    /// </summary>
    private const int MaxNeighbours = 6;

    /// <summary>
    /// Unit direction vectors, one per cell, addressed by the flat numbering of Index and
    /// EdgePoint.
    /// </summary>
    private Vec3d[] position;
    /// <summary>
    /// Per-cell area in square metres, scaled in BuildLattice so that all cells sum to 4πR².
    /// </summary>
    private float[] area;
    private int[] neighbours;           // six slots per cell, -1 padded. Exactly twelve
                                        // cells have five real neighbours, every other
                                        // cell has six.
    private float[] height;
    /// <summary>
    /// Cast from PlateSample.Plate to short. It stays 0 for every cell when no plate field is
    /// given.
    /// </summary>
    private short[] plate;
    private byte[] boundaryKind;
    /// <summary>
    /// Set to positive infinity when Build has no plate field.
    /// </summary>
    private float[] boundaryDistance;
    /// <summary>
    /// -1 for land, otherwise an index into bodies. Body 0 is the ocean once Classify has run.
    /// </summary>
    private int[] body;
    /// <summary>
    /// Metres to the nearest change between land and water, measured along lattice edges. It holds
    /// for land and water cells alike.
    /// </summary>
    private float[] shoreDistance;
    /// <summary>
    /// Indexed by plate id, with length equal to the highest sampled plate id plus one.
    /// </summary>
    private bool[] oceanicPlate;

    // The lattice indexing is affine: interior cells of a face in rows keyed by i,
    // edge cells by edge and parameter, so neither needs a dictionary.
    private int[,] edgeIndex;
    /// <summary>
    /// Count of the cells strictly inside one face, (n-1)(n-2)/2. For example n = 4 gives 3.
    /// </summary>
    private int interiorPerFace;
    /// <summary>
    /// Offset of interior row i inside a face block. For n = 4 it holds rowStart[1] = 0 and
    /// rowStart[2] = 2, because row 1 holds j = 1..2 and row 2 holds j = 1.
    /// </summary>
    private int[] rowStart;

    /// <summary>
    /// Half the logical processors, clamped to between 1 and 8. For example 12 processors give 6, 2
    /// give 1 and 32 give 8.
    /// </summary>
    public static int DefaultMaxParallelism
        => Math.Max(1, Math.Min(8, Environment.ProcessorCount / 2));

    private int maxParallelism = DefaultMaxParallelism;

    private readonly List<WaterBody> bodies = new();
    private readonly List<Strait> straits = new();

    /// <summary>
    /// Stays -1 when the map has no water cell, because Classify returns before assigning it.
    /// Otherwise it is 0.
    /// </summary>
    public int OceanBody { get; private set; } = -1;

    /// <summary>
    /// Computes only the geometry (positions, areas, neighbours and spacing). Enclosure relies on
    /// this to build a cheap coarse lattice.
    /// </summary>
    private HydrologyMap(double radius, int frequency, double seaLevel)
    {
        Radius = radius;
        Frequency = frequency;
        SeaLevel = seaLevel;
        BuildLattice();
    }

    public double Radius { get; }
    public int Frequency { get; }
    public double SeaLevel { get; }
    public int CellCount => position.Length;
    /// <summary>
    /// The mean length of one edge direction per small triangle, converted from the unit sphere to
    /// metres.
    /// </summary>
    public double CellSpacing { get; private set; }
    public IReadOnlyList<WaterBody> Bodies => bodies;
    public IReadOnlyList<Strait> Straits => straits;

    /// <summary>
    /// 12 corner vertices, plus 30 edges with n-1 inner cells each, plus 20 faces with (n-1)(n-2)/2
    /// interior cells, simplifies to 10n²+2. For example n = 2 gives 42 cells.
    /// </summary>
    public static int CellCountFor(int frequency) => 10 * frequency * frequency + 2;

    /// <summary>
    /// The lattice frequency whose cells are no larger than cellArea, clamped between
    /// 2^min(6, maxDepth) and 2^maxDepth.
    /// </summary>
    public static int FrequencyFor(double radius, double cellArea, int maxDepth)
    {
        // Solves 10n²+2 ≥ sphere area / cellArea for n. For example, if wanted is 1002, then
        // sqrt(1000/10) = 10 and n = 10.
        double wanted = 4 * Math.PI * radius * radius / cellArea;
        double n = Math.Ceiling(Math.Sqrt(Math.Max(0.0, wanted - 2.0) / 10.0));
        int capacity = 1 << maxDepth;
        // Clamps n between a floor of 2^min(6, maxDepth) and 2^maxDepth. With maxDepth = 8 the n =
        // 10 above becomes 64. When maxDepth is below 6, the floor and the cap are equal.
        return (int)Math.Max(1 << Math.Min(6, maxDepth), Math.Min(capacity, n));
    }

    public Vec3d CellDirection(int cell) => position[cell];
    public double CellArea(int cell) => area[cell];
    public double CellHeight(int cell) => height[cell];
    public int CellBody(int cell) => body[cell];
    public double CellShoreDistance(int cell) => shoreDistance[cell];

    /// <summary>Writes the (up to six) neighbours of a cell, returns how many.</summary>
    public int Neighbours(int cell, Span<int> result)
    {
        // Slots fill from the front and are padded with -1, so the first negative slot ends the
        // list. The result span must hold at least as many entries as the cell has neighbours.
        int n = 0;
        for (int i = 0; i < MaxNeighbours; i++)
        {
            int other = neighbours[cell * MaxNeighbours + i];
            if (other < 0) break;
            result[n++] = other;
        }
        return n;
    }

    /// <summary>
    /// For land the sample reports IsWater false, Body -1 and Class Ocean, with Depth 0. For water,
    /// Depth is clamped so it is never negative.
    /// </summary>
    public HydrologySample Query(Vec3d direction)
    {
        int cell = CellAt(direction);
        int b = body[cell];
        double h = height[cell];
        return new HydrologySample
        {
            Cell = cell,
            IsWater = b >= 0,
            Body = b,
            Class = b >= 0 ? bodies[b].Class : WaterBodyClass.Ocean,
            Height = h,
            Depth = b >= 0 ? Math.Max(0.0, SeaLevel - h) : 0.0,
            ShoreDistance = shoreDistance[cell],
            Plate = plate[cell],
            BoundaryKind = (PlateBoundaryKind)boundaryKind[cell],
            BoundaryDistance = boundaryDistance[cell],
        };
    }

    public WaterBody BodyAt(Vec3d direction)
    {
        // Returns null for land, because body is -1 there.
        int b = body[CellAt(direction)];
        return b < 0 ? null : bodies[b];
    }

    /// <summary>
    /// The lattice cell containing a direction: choose the face whose triangle contains
    /// it best, then the nearest of the four lattice vertices around it on that face.
    /// </summary>
    public int CellAt(Vec3d direction)
    {
        // The face test below assumes a unit direction, so the input is normalised first.
        Vec3d d = direction.Normalized();

        int face = 0;
        double bu = 0.0, bv = 0.0, best = double.NegativeInfinity;
        for (int f = 0; f < 20; f++)
        {
            IcoSphere.FaceCorners(f, out Vec3d p0, out Vec3d p1, out Vec3d p2);

            // Only faces the direction points into can contain it.
            Vec3d a = p1 - p0, c = p2 - p0;
            // The face normal's dot with d is positive only when the ray from the centre along d
            // meets the face plane in front. e is that hit point, relative to the corner p0.
            Vec3d normal = Vec3d.Cross(a, c);
            double nd = Vec3d.Dot(normal, d);
            if (nd <= 0.0) continue;
            Vec3d e = (d * (Vec3d.Dot(normal, p0) / nd)) - p0;

            // Solves the 2×2 Gram system, so that e ≈ ku·a + kv·c, giving the barycentric
            // coordinates of the hit point in the face.
            double aa = Vec3d.Dot(a, a), ac = Vec3d.Dot(a, c), cc = Vec3d.Dot(c, c);
            double be = Vec3d.Dot(e, a), ce = Vec3d.Dot(e, c);
            double det = aa * cc - ac * ac;
            double ku = (cc * be - ac * ce) / det;
            double kv = (aa * ce - ac * be) / det;
            // The smallest of the three barycentric weights is positive only inside the triangle.
            // Keeping the face with the largest value still picks a face when rounding puts a
            // point on an edge slightly outside every face.
            double inside = Math.Min(Math.Min(ku, kv), 1.0 - ku - kv);
            if (inside > best)
            {
                best = inside;
                face = f;
                bu = ku;
                bv = kv;
            }
        }

        // Converts barycentric coordinates to lattice steps. The floors give the lower corner of
        // the small quad holding the point.
        int n = Frequency;
        double fi = bu * n, fj = bv * n;
        int bi = (int)Math.Floor(fi), bj = (int)Math.Floor(fj);

        int bestCell = -1;
        double bestDot = double.NegativeInfinity;
        for (int di = 0; di <= 1; di++)
            for (int dj = 0; dj <= 1; dj++)
            {
                // Clamps so that i stays in 0..n and j stays in 0..n-i. For n = 4 and bi = 4, for
                // example, i stays 4 and j is forced to 0.
                int i = Math.Max(0, Math.Min(n, bi + di));
                int j = Math.Max(0, Math.Min(n - i, bj + dj));
                int cell = Index(face, i, j);
                // On the unit sphere the largest dot product is the smallest angle, so the closest
                // of the candidate vertices wins.
                double w = Vec3d.Dot(position[cell], d);
                if (w > bestDot)
                {
                    bestDot = w;
                    bestCell = cell;
                }
            }
        return bestCell;
    }

    /// <summary>Builds the map for a planet at the resolution its parameters ask for.</summary>
    public static HydrologyMap Build(PlanetTerrain terrain, HydrologySettings settings = null,
        CancellationToken cancellation = default, Action<string> log = null, int maxParallelism = 0)
    {
        WorldParameters parameters = terrain.Parameters;
        // The lattice frequency follows from the planet's requested cell area and maximum depth.
        // When no settings are passed, defaults are derived from the radius.
        int frequency = FrequencyFor(terrain.Radius, parameters.HydrologyCellArea, parameters.HydrologyMaxDepth);
        TectonicPlates plates = terrain.Plates;
        return Build(terrain.Radius, frequency, parameters.SeaLevel, terrain.Height, d => plates.Sample(d),
            plates.IsOceanic, settings ?? HydrologySettings.ForRadius(terrain.Radius), cancellation, log, maxParallelism);
    }

    /// <summary>
    /// Samples the height and plate fields on the lattice, then measures shore distances
    /// and classifies the water bodies.
    /// </summary>
    public static HydrologyMap Build(double radius, int frequency, double seaLevel,
        Func<Vec3d, double> heightField, Func<Vec3d, PlateSample> plateField = null,
        Func<int, bool> isOceanicPlate = null, HydrologySettings settings = null,
        CancellationToken cancellation = default, Action<string> log = null, int maxParallelism = 0)
    {
        // A frequency below 1 would give no lattice steps. A parallelism of 0 means the default.
        if (frequency < 1) throw new ArgumentOutOfRangeException(nameof(frequency));
        if (maxParallelism < 0) throw new ArgumentOutOfRangeException(nameof(maxParallelism));
        settings ??= HydrologySettings.ForRadius(radius);

        Stopwatch clock = Stopwatch.StartNew();
        var map = new HydrologyMap(radius, frequency, seaLevel);
        map.maxParallelism = maxParallelism == 0 ? DefaultMaxParallelism : maxParallelism;
        int cells = map.CellCount;
        log?.Invoke($"hydrology lattice n={frequency}, {cells} cells, spacing {map.CellSpacing:F0} m, workers<={map.maxParallelism} ({clock.ElapsedMilliseconds} ms)");

        map.height = new float[cells];
        map.plate = new short[cells];
        map.boundaryKind = new byte[cells];
        map.boundaryDistance = new float[cells];
        var options = new ParallelOptions { CancellationToken = cancellation, MaxDegreeOfParallelism = map.maxParallelism };
        // Splits the work into blocks of 4096 cells. Each worker writes only its own indices, so
        // no locking is needed. Because of this, heightField and plateField are called
        // concurrently. The block count is a ceiling division: 42 cells give 1 block.
        Parallel.For(0, (cells + 4095) / 4096, options, block =>
        {
            for (int cell = block * 4096, end = Math.Min(cells, cell + 4096); cell < end; cell++)
            {
                Vec3d direction = map.position[cell];
                map.height[cell] = (float)heightField(direction);
                if (plateField != null)
                {
                    PlateSample sample = plateField(direction);
                    map.plate[cell] = (short)sample.Plate;
                    map.boundaryKind[cell] = (byte)sample.BoundaryKind;
                    map.boundaryDistance[cell] = (float)sample.BoundaryDistance;
                }
                else
                {
                    // Without a plate field, plate and boundaryKind keep their zero defaults and
                    // only the distance is marked as unbounded.
                    map.boundaryDistance[cell] = float.PositiveInfinity;
                }
            }
        });

        int plates = 0;
        // The plate count is the highest id plus one. Without a plate field all cells are plate 0,
        // so one plate exists, and it is oceanic only if isOceanicPlate says so.
        for (int cell = 0; cell < cells; cell++) plates = Math.Max(plates, map.plate[cell] + 1);
        map.oceanicPlate = new bool[plates];
        for (int i = 0; i < plates; i++) map.oceanicPlate[i] = isOceanicPlate != null && isOceanicPlate(i);
        log?.Invoke($"hydrology sampled ({clock.ElapsedMilliseconds} ms)");

        // The later stages take no token, so cancellation is checked between stages instead of
        // inside them.
        cancellation.ThrowIfCancellationRequested();
        // Shore distance must exist before Classify, because SplitMarginalSeas,
        // ComputeBodyStatistics and FindStraits all read it.
        map.ComputeShoreDistance();
        log?.Invoke($"hydrology shore distance ({clock.ElapsedMilliseconds} ms)");

        cancellation.ThrowIfCancellationRequested();
        map.Classify(settings);
        log?.Invoke($"hydrology classified: {map.bodies.Count} bodies, {map.straits.Count} straits ({clock.ElapsedMilliseconds} ms)");
        return map;
    }

    /// <summary>Flat index of lattice vertex (i, j) on a face of the coarse icosahedron.</summary>
    private int Index(int face, int i, int j)
    {
        int n = Frequency;
        IcoSphere.FaceCornerIndices(face, out int v0, out int v1, out int v2);
        if (j == 0) return i == 0 ? v0 : i == n ? v1 : EdgePoint(v0, v1, i);
        if (i == 0) return j == n ? v2 : EdgePoint(v0, v2, j);
        // On the edge from v1 to v2 the parameter is j: j = 0 is v1 and j = n is v2.
        if (i + j == n) return EdgePoint(v1, v2, j);
        return 12 + 30 * (n - 1) + face * interiorPerFace + rowStart[i] + (j - 1);
    }

    /// <summary>
    /// Edge cells are stored counted from the lower-numbered corner, so the two faces that share an
    /// edge get the same indices whatever their winding. For example, with n = 4, from = 7, to = 3
    /// and t = 1, p is 3.
    /// </summary>
    private int EdgePoint(int from, int to, int t)
    {
        int n = Frequency;
        int a = Math.Min(from, to), b = Math.Max(from, to);
        int p = from == a ? t : n - t;
        return 12 + edgeIndex[a, b] * (n - 1) + (p - 1);
    }

    private void BuildLattice()
    {
        int n = Frequency;
        int cells = CellCountFor(n);
        // Edges are numbered in the order faces first mention them. Only the lower-upper corner
        // pair is ever filled.
        edgeIndex = new int[12, 12];
        for (int a = 0; a < 12; a++)
            for (int b = 0; b < 12; b++) edgeIndex[a, b] = -1;
        int edges = 0;
        for (int f = 0; f < 20; f++)
        {
            IcoSphere.FaceCornerIndices(f, out int v0, out int v1, out int v2);
            foreach ((int p, int q) in new[] { (v0, v1), (v1, v2), (v0, v2) })
            {
                int a = Math.Min(p, q), b = Math.Max(p, q);
                if (edgeIndex[a, b] < 0) edgeIndex[a, b] = edges++;
            }
        }
        // The edge-cell block assumes exactly 30 edges, so a different IcoSphere face table would
        // break every index past the corners.
        if (edges != 30) throw new InvalidOperationException("icosahedron must have 30 edges");

        interiorPerFace = (n - 1) * (n - 2) / 2;
        // Kept at least length 1 so the array is never empty. Row 0 and row n-1 contribute no
        // interior cells.
        rowStart = new int[Math.Max(1, n)];
        int acc = 0;
        for (int i = 1; i < n; i++)
        {
            rowStart[i] = acc;
            acc += Math.Max(0, n - 1 - i);
        }

        position = new Vec3d[cells];
        area = new float[cells];
        neighbours = new int[cells * MaxNeighbours];
        // The -1 padding is what Neighbours and every traversal loop stop on.
        for (int k = 0; k < neighbours.Length; k++) neighbours[k] = -1;

        // Accumulate flat triangle areas over the triangulation, then scale so
        // the tiles sum to the sphere exactly.
        var areaSum = new double[cells];
        double spacing = 0.0;
        long spacingCount = 0;
        for (int f = 0; f < 20; f++)
        {
            IcoSphere.FaceCorners(f, out Vec3d c0, out Vec3d c1, out Vec3d c2);
            // Lattice points are placed on the flat face and then projected onto the unit sphere.
            // Because of this, the cell spacing is not perfectly uniform.
            Vec3d u = (c1 - c0) * (1.0 / n), v = (c2 - c0) * (1.0 / n);
            for (int i = 0; i <= n; i++)
                for (int j = 0; j <= n - i; j++)
                    position[Index(f, i, j)] = (c0 + u * i + v * j).Normalized();

            for (int i = 0; i < n; i++)
                for (int j = 0; j < n - i; j++)
                {
                    int a = Index(f, i, j);
                    int b = Index(f, i + 1, j);
                    int c = Index(f, i, j + 1);

                    // The upward triangle (i,j), (i+1,j), (i,j+1) exists for every (i,j) in this
                    // loop. Its i-direction edge feeds the spacing average.
                    AddTriangle(a, b, c, areaSum);
                    spacing += (position[a] - position[b]).Length;
                    spacingCount++;
                    // The downward triangle exists only when its far corner (i+1,j+1) still lies
                    // inside the face. Every other row has one fewer.
                    if (i + j < n - 1)
                        AddTriangle(b, Index(f, i + 1, j + 1), c, areaSum);
                }
        }

        double sum = 0.0;
        for (int i = 0; i < cells; i++) sum += areaSum[i];
        // Flat triangles cover less than the sphere, so this scale stretches the summed areas to
        // exactly 4πR².
        double scale = 4.0 * Math.PI * Radius * Radius / sum;
        for (int i = 0; i < cells; i++) area[i] = (float)(areaSum[i] * scale);
        CellSpacing = spacing / spacingCount * Radius;
    }

    private void AddTriangle(int a, int b, int c, double[] areaSum)
    {
        // Each corner receives a third of the flat triangle's area on the unit sphere. The result
        // is later scaled to metres.
        double cellArea = 0.5 * Vec3d.Cross(position[b] - position[a], position[c] - position[a]).Length / 3.0;
        areaSum[a] += cellArea;
        areaSum[b] += cellArea;
        areaSum[c] += cellArea;
        // Neighbouring faces and triangles link the same pair more than once. AddNeighbour ignores
        // the repeats.
        Link(a, b);
        Link(b, c);
        Link(c, a);
    }

    private void Link(int a, int b)
    {
        AddNeighbour(a, b);
        AddNeighbour(b, a);
    }

    /// <summary>
    /// Neighbours keep the order in which they were first linked. A duplicate returns early without
    /// changing anything.
    /// </summary>
    private void AddNeighbour(int cell, int other)
    {
        int start = cell * MaxNeighbours;
        for (int i = 0; i < MaxNeighbours; i++)
        {
            int existing = neighbours[start + i];
            if (existing == other) return;
            if (existing < 0)
            {
                neighbours[start + i] = other;
                return;
            }
        }
        throw new InvalidOperationException("lattice cell with more than six neighbours");
    }

    /// <summary>
    /// A straight chord between unit positions, multiplied by the radius. It is not a great-circle
    /// arc.
    /// </summary>
    private double Distance(int a, int b) => (position[a] - position[b]).Length * Radius;

    /// <summary>
    /// A cell exactly at sea level counts as land.
    /// </summary>
    private bool IsWaterCell(int cell) => height[cell] < SeaLevel;

    /// <summary>
    /// Distance from every cell to the shore, for water and land alike. Coastal cells
    /// start at half the edge to their nearest neighbour across the shore; every other
    /// cell is relaxed from its neighbours of the same kind.
    /// </summary>
    private void ComputeShoreDistance()
    {
        int cells = CellCount;
        shoreDistance = new float[cells];
        var queue = new Queue<int>();
        var queued = new bool[cells];

        // Seeds every cell that has a neighbour of the other kind with half the chord to that
        // neighbour, so a shore sits midway between a land cell and a water cell. Cells with no
        // such neighbour start at infinity. If the planet is all water or all land, every cell
        // stays infinite.
        for (int i = 0; i < cells; i++)
        {
            bool water = IsWaterCell(i);
            double initial = double.PositiveInfinity;
            for (int k = 0; k < MaxNeighbours; k++)
            {
                int other = neighbours[i * MaxNeighbours + k];
                if (other < 0) break;
                if (IsWaterCell(other) != water) initial = Math.Min(initial, 0.5 * Distance(i, other));
            }
            shoreDistance[i] = (float)initial;
            if (!double.IsInfinity(initial))
            {
                queue.Enqueue(i);
                queued[i] = true;
            }
        }

        // This is a queue-based label-correcting shortest path. A cell can be queued again
        // whenever its distance improves, and the queued flags keep any cell from being in the
        // queue twice at once.
        while (queue.Count > 0)
        {
            int cell = queue.Dequeue();
            queued[cell] = false;
            bool water = IsWaterCell(cell);
            for (int k = 0; k < MaxNeighbours; k++)
            {
                int other = neighbours[cell * MaxNeighbours + k];
                if (other < 0) break;
                // Paths never cross the shore, so water distances run only through water and land
                // distances only through land.
                if (IsWaterCell(other) != water) continue;
                float candidate = (float)(shoreDistance[cell] + Distance(cell, other));
                // The 1e-3 margin ignores float-level gains, which could otherwise keep requeuing
                // cells without real change.
                if (candidate < shoreDistance[other] - 1e-3f)
                {
                    shoreDistance[other] = candidate;
                    if (!queued[other])
                    {
                        queue.Enqueue(other);
                        queued[other] = true;
                    }
                }
            }
        }
    }

    private void Classify(HydrologySettings settings)
    {
        int cells = CellCount;
        body = new int[cells];
        for (int i = 0; i < cells; i++) body[i] = -1;
        bodies.Clear();
        straits.Clear();

        int[] component = new int[cells];
        for (int i = 0; i < cells; i++) component[i] = -1;
        var componentArea = new List<double>();
        var stack = new Stack<int>();

        // Flood-fills each unlabelled water cell with an explicit stack. This gives connected
        // water components and their areas.
        for (int start = 0; start < cells; start++)
        {
            if (component[start] >= 0 || !IsWaterCell(start)) continue;
            int id = componentArea.Count;
            double areaSum = 0.0;
            component[start] = id;
            stack.Push(start);
            while (stack.Count > 0)
            {
                int cell = stack.Pop();
                areaSum += area[cell];
                for (int k = 0; k < MaxNeighbours; k++)
                {
                    int other = neighbours[cell * MaxNeighbours + k];
                    if (other < 0) break;
                    if (component[other] < 0 && IsWaterCell(other))
                    {
                        component[other] = id;
                        stack.Push(other);
                    }
                }
            }
            componentArea.Add(areaSum);
        }

        // Without water, body stays -1 everywhere, bodies stays empty and OceanBody stays -1.
        if (componentArea.Count == 0) return;

        // The ocean is the largest component, wherever it is. The rest are ranked
        // by area descending with the lower component index as the tie-break.
        int ocean = 0;
        for (int i = 1; i < componentArea.Count; i++)
            if (componentArea[i] > componentArea[ocean]) ocean = i;

        var order = new List<int>();
        for (int i = 0; i < componentArea.Count; i++) if (i != ocean) order.Add(i);
        // For component areas [5, 9, 5, 2] the ocean is component 1 and the order becomes [0, 2,
        // 3].
        order.Sort((x, y) => componentArea[y] != componentArea[x]
            ? componentArea[y].CompareTo(componentArea[x]) : x.CompareTo(y));

        var bodyOf = new int[componentArea.Count];
        OceanBody = 0;
        // The other bodies start as Pond placeholders. The loop below reclassifies them once the
        // statistics exist.
        bodies.Add(new WaterBody { Id = 0, Class = WaterBodyClass.Ocean });
        bodyOf[ocean] = 0;
        foreach (int index in order)
        {
            bodyOf[index] = bodies.Count;
            bodies.Add(new WaterBody { Id = bodies.Count, Class = WaterBodyClass.Pond });
        }

        for (int cell = 0; cell < cells; cell++)
            if (component[cell] >= 0) body[cell] = bodyOf[component[cell]];

        // Split the marginal and the enclosed seas off the ocean, then measure every body.
        SplitMarginalSeas(settings, componentArea[ocean]);
        // Runs after SplitMarginalSeas, so its seas are inserted after the seas found there. Both
        // passes take the ocean area from before any split.
        SplitEnclosedSeas(settings, componentArea[ocean]);
        // The statistics are measured after the splits, so each sea gets its own figures and the
        // ocean loses the cells it gave up.
        ComputeBodyStatistics();

        // Every other body is an inland sea when it is large enough, or when it is
        // deep and mostly on oceanic crust; otherwise a lake or pond by its area.
        foreach (WaterBody water in bodies)
        {
            // The ocean and the marginal seas keep their class. Every other body is reclassified
            // from its measured area, depth and oceanic share.
            if (water.Id == OceanBody || water.Class == WaterBodyClass.MarginalSea) continue;
            bool saltBasin = water.Area >= settings.InlandSeaArea
                || (water.OceanicShare >= 0.5 && water.Area >= settings.OceanicInlandSeaArea
                    && water.MeanDepth >= settings.OceanicInlandSeaMinDepth);
            if (saltBasin)
                water.Class = WaterBodyClass.InlandSea;
            else if (water.Area >= settings.LargeLakeArea)
                water.Class = WaterBodyClass.LargeLake;
            else if (water.Area >= settings.MediumLakeArea)
                water.Class = WaterBodyClass.MediumLake;
            else if (water.Area >= settings.PondArea)
                water.Class = WaterBodyClass.SmallLake;
            else
                water.Class = WaterBodyClass.Pond;
        }

        // Runs last, so strait body ids match the final numbering.
        FindStraits();
    }

    /// <summary>
    /// Splits off the ocean the seas joined to it only through narrow gateways. The ocean
    /// cells farther than half a gateway from any shore fall apart into parts; every part
    /// but the biggest that is large enough becomes a marginal sea, and the remaining
    /// ocean cells go to whichever part reaches them first.
    /// </summary>
    private void SplitMarginalSeas(HydrologySettings settings, double oceanArea)
    {
        int cells = CellCount;
        // A gateway is the larger of a cell-count width and a fraction of the radius. Cells at the
        // centre of a channel narrower than a gateway lie less than half a gateway from the shore.
        // Dropping those cells cuts the ocean at its narrows.
        double gateway = Math.Max(settings.StraitCells * CellSpacing, settings.StraitRadiusFactor * Radius);
        double peek = 0.5 * gateway;
        // A sea must reach the smaller of an absolute area and a share of the ocean.
        double minimum = Math.Min(settings.MarginalSeaArea, settings.MarginalSeaOceanShare * oceanArea);

        // Cut the ocean along its narrows: the parts of it at least half a gateway
        // away from any shore.
        int[] part = new int[cells];
        for (int i = 0; i < cells; i++) part[i] = -1;
        var partArea = new List<double>();
        var partSeed = new List<int>();
        var stack = new Stack<int>();
        for (int cell = 0; cell < cells; cell++)
        {
            // Only ocean cells at least peek from the shore take part. Each fill over them forms
            // one part.
            if (body[cell] != 0 || part[cell] >= 0 || shoreDistance[cell] < peek) continue;
            int id = partArea.Count;
            double areaSum = 0.0;
            part[cell] = id;
            stack.Push(cell);
            while (stack.Count > 0)
            {
                int current = stack.Pop();
                areaSum += area[current];
                for (int k = 0; k < MaxNeighbours; k++)
                {
                    int other = neighbours[current * MaxNeighbours + k];
                    if (other < 0) break;
                    if (part[other] < 0 && body[other] == 0 && shoreDistance[other] >= peek)
                    {
                        part[other] = id;
                        stack.Push(other);
                    }
                }
            }
            partArea.Add(areaSum);
            partSeed.Add(cell);
        }
        // With fewer than two parts there are no narrows that separate anything.
        if (partArea.Count < 2) return;

        int biggest = 0;
        for (int i = 1; i < partArea.Count; i++) if (partArea[i] > partArea[biggest]) biggest = i;
        // The biggest part stays ocean; every other part large enough becomes a sea,
        // and smaller parts are left to whichever part grows into them.
        var candidate = new int[partArea.Count];
        int seas = 0;
        for (int i = 0; i < partArea.Count; i++)
        {
            // The biggest part is labelled 0 and stays ocean. Large parts are numbered 1..seas.
            // Small parts are labelled -1 and are not used as seeds.
            if (i == biggest) candidate[i] = 0;
            else if (partArea[i] >= minimum) candidate[i] = ++seas;
            else candidate[i] = -1;
        }
        if (seas == 0) return;

        // Every other ocean cell goes to the part that reaches it first, breadth first.
        var labelled = new int[cells];
        for (int i = 0; i < cells; i++) labelled[i] = -1;
        var query = new Queue<int>();
        // Every cell of every kept part is a seed at once, so the breadth-first pass gives each
        // remaining ocean cell to the part that is fewest steps away. Body 0 is connected, so
        // every ocean cell ends up labelled.
        for (int cell = 0; cell < cells; cell++)
            if (part[cell] >= 0 && candidate[part[cell]] >= 0)
            {
                labelled[cell] = candidate[part[cell]];
                query.Enqueue(cell);
            }
        while (query.Count > 0)
        {
            int cell = query.Dequeue();
            for (int k = 0; k < MaxNeighbours; k++)
            {
                int other = neighbours[cell * MaxNeighbours + k];
                if (other < 0) break;
                if (labelled[other] < 0 && body[other] == 0)
                {
                    labelled[other] = labelled[cell];
                    query.Enqueue(other);
                }
            }
        }

        // Cells labelled 0 stay ocean, and a label k > 0 becomes the k-th new sea.
        InsertMarginalSeas(labelled, seas);
    }

    /// <summary>
    /// Splits enclosed seas off the ocean. Ocean cells whose rays mostly meet land within
    /// the enclosure angle form seeds; seed regions large enough become seas and grow
    /// through ocean cells that are still fairly enclosed. The largest part of the ocean
    /// left over stays ocean, and the seas take the rest of the ocean that they reach.
    /// </summary>
    private void SplitEnclosedSeas(HydrologySettings settings, double oceanArea)
    {
        // Setting no rays or a zero angle turns this pass off.
        if (settings.EnclosureRays <= 0 || settings.EnclosureRadiusFactor <= 0.0) return;

        int cells = CellCount;
        double minimum = Math.Min(settings.MarginalSeaArea, settings.MarginalSeaOceanShare * oceanArea);
        // Non-ocean cells read 0 here.
        float[] enclosure = Enclosure(settings);

        // Enclosed regions large enough become seas; smaller ones are released.
        int[] part = new int[cells];
        for (int i = 0; i < cells; i++) part[i] = -1;
        var stack = new Stack<int>();
        var seeds = new List<int>();
        int parts = 0;
        // The values of part mean: -1 unvisited, -2 in the current fill (so no cell is pushed
        // twice before the fill's label is known), -3 a region too small, and positive numbers are
        // sea ids.
        for (int start = 0; start < cells; start++)
        {
            if (body[start] != 0 || part[start] != -1) continue;
            if (enclosure[start] < settings.EnclosureThreshold) continue;
            seeds.Clear();
            double areaSum = 0.0;
            part[start] = -2;
            stack.Push(start);
            while (stack.Count > 0)
            {
                int cell = stack.Pop();
                seeds.Add(cell);
                areaSum += area[cell];
                for (int k = 0; k < MaxNeighbours; k++)
                {
                    int other = neighbours[cell * MaxNeighbours + k];
                    if (other < 0) break;
                    if (part[other] == -1 && body[other] == 0
                        && enclosure[other] >= settings.EnclosureThreshold)
                    {
                        part[other] = -2;
                        stack.Push(other);
                    }
                }
            }
            // A region smaller than the minimum gets -3 so the outer loop does not start from its
            // cells again.
            int label = areaSum >= minimum ? ++parts : -3;
            foreach (int cell in seeds) part[cell] = label;
        }

        if (parts == 0) return;

        // Small regions go back to -1, so the growth steps below may claim them.
        for (int cell = 0; cell < cells; cell++)
            if (part[cell] < 0) part[cell] = -1;

        // Grow the seas through ocean cells that are still fairly enclosed.
        var growQueue = new Queue<int>();
        for (int cell = 0; cell < cells; cell++)
            if (part[cell] > 0) growQueue.Enqueue(cell);
        while (growQueue.Count > 0)
        {
            int cell = growQueue.Dequeue();
            for (int k = 0; k < MaxNeighbours; k++)
            {
                int other = neighbours[cell * MaxNeighbours + k];
                if (other < 0) break;
                if (part[other] == -1 && body[other] == 0
                    && enclosure[other] >= settings.EnclosureGrowThreshold)
                {
                    part[other] = part[cell];
                    growQueue.Enqueue(other);
                }
            }
        }

        // The largest part of the ocean left over stays ocean; the seas grow into
        // every other part they touch.
        int[] keep = new int[cells];
        for (int i = 0; i < cells; i++) keep[i] = -1;
        var keptArea = new List<double>();
        // Fills the ocean cells left unclaimed after growth into connected pieces with their
        // areas.
        for (int start = 0; start < cells; start++)
        {
            if (body[start] != 0 || part[start] > 0 || keep[start] >= 0) continue;
            int index = keptArea.Count;
            double sum = 0.0;
            keep[start] = index;
            stack.Push(start);
            while (stack.Count > 0)
            {
                int cell = stack.Pop();
                sum += area[cell];
                for (int k = 0; k < MaxNeighbours; k++)
                {
                    int other = neighbours[cell * MaxNeighbours + k];
                    if (other < 0) break;
                    if (keep[other] < 0 && body[other] == 0 && part[other] <= 0)
                    {
                        keep[other] = index;
                        stack.Push(other);
                    }
                }
            }
            keptArea.Add(sum);
        }
        int keepBest = 0;
        for (int i = 1; i < keptArea.Count; i++)
            if (keptArea[i] > keptArea[keepBest]) keepBest = i;
        // Marking the biggest piece as 0 shields it from the second growth, whose test admits only
        // negative parts. Every sea cell is queued again for that growth.
        for (int cell = 0; cell < cells; cell++)
        {
            if (keep[cell] == keepBest) part[cell] = 0;
            else if (part[cell] > 0) growQueue.Enqueue(cell);
        }

        // This growth ignores enclosure, so a sea takes every leftover piece it touches.
        while (growQueue.Count > 0)
        {
            int cell = growQueue.Dequeue();
            for (int k = 0; k < MaxNeighbours; k++)
            {
                int other = neighbours[cell * MaxNeighbours + k];
                if (other < 0) break;
                if (part[other] < 0 && body[other] == 0)
                {
                    part[other] = part[cell];
                    growQueue.Enqueue(other);
                }
            }
        }

        // Ocean cells no sea reached stay ocean.
        for (int cell = 0; cell < cells; cell++)
            if (body[cell] == 0 && part[cell] < 0) part[cell] = 0;

        // Pieces not touching any sea were set to 0 above, so only positive parts move into new
        // seas.
        InsertMarginalSeas(part, parts);
    }

    /// <summary>
    /// For every ocean cell, the share of evenly spread rays that leave the ocean within
    /// the enclosure angle. The rays are traced on a coarser lattice and read back per cell.
    /// </summary>
    private float[] Enclosure(HydrologySettings settings)
    {
        double angle = settings.EnclosureRadiusFactor;
        // The coarse frequency is ceil(17.712 / angle), clamped to at least 4 and at most the
        // map's own frequency. An angle of 0.5 gives 36.
        int steps = Math.Max(4, Math.Min(Frequency, (int)Math.Ceiling(17.712 / angle)));
        // Only the coarse lattice's geometry and CellAt are used. Its data arrays are never
        // filled.
        var coarse = new HydrologyMap(Radius, steps, SeaLevel);
        int coarseCells = coarse.CellCount;
        var open = new bool[coarseCells];
        for (int cell = 0; cell < coarseCells; cell++)
            open[cell] = body[CellAt(coarse.position[cell])] == 0;

        int rays = settings.EnclosureRays;
        var coarseEnclosure = new float[coarseCells];
        // These options carry no cancellation token, so this pass runs to completion once started.
        var options = new ParallelOptions { MaxDegreeOfParallelism = maxParallelism };
        Parallel.For(0, coarseCells, options, cell =>
        {
            if (!open[cell]) return;
            Vec3d centre = coarse.position[cell];
            // Builds a tangent frame at the centre. The X axis replaces the Y axis near the poles,
            // where the cross product with Y would nearly vanish.
            Vec3d east = Vec3d.Cross(centre, Math.Abs(centre.Y) < 0.9 ? new Vec3d(0.0, 1.0, 0.0) : new Vec3d(1.0, 0.0, 0.0)).Normalized();
            Vec3d north = Vec3d.Cross(centre, east);
            int blocked = 0;
            for (int ray = 0; ray < rays; ray++)
            {
                double azimuth = 2.0 * Math.PI * ray / rays;
                Vec3d heading = east * Math.Cos(azimuth) + north * Math.Sin(azimuth);
                // Each ray samples 16 evenly spaced points along its great circle up to the angle.
                // The first closed sample counts the ray as blocked.
                for (int step = 1; step <= 16; step++)
                {
                    double reach = angle * step / 16.0;
                    // Because heading is a unit vector perpendicular to centre, this point is on
                    // the unit sphere at arc distance reach from the centre.
                    if (!open[coarse.CellAt(centre * Math.Cos(reach) + heading * Math.Sin(reach))])
                    {
                        blocked++;
                        break;
                    }
                }
            }
            // The share of rays blocked. For example, 12 blocked out of 16 rays gives 0.75.
            coarseEnclosure[cell] = (float)blocked / rays;
        });

        var result = new float[CellCount];
        // Each fine ocean cell takes the value of the coarse cell that contains it.
        Parallel.For(0, (CellCount + 4095) / 4096, options, block =>
        {
            for (int cell = block * 4096, end = Math.Min(CellCount, cell + 4096); cell < end; cell++)
            {
                if (body[cell] != 0) continue;
                result[cell] = coarseEnclosure[coarse.CellAt(position[cell])];
            }
        });
        return result;
    }

    /// <summary>
    /// Inserts new marginal sea bodies after the existing marginal seas, renumbers the
    /// bodies behind them, and moves every ocean cell with a positive owner into its sea.
    /// </summary>
    private void InsertMarginalSeas(int[] owner, int seas)
    {
        // The new seas go after the ocean and any existing marginal seas. With bodies [ocean, sea,
        // pond, pond] and two new seas, firstSea is 2: the ponds become 4 and 5, and the new seas
        // are 2 and 3.
        int firstSea = 1;
        while (firstSea < bodies.Count && bodies[firstSea].Class == WaterBodyClass.MarginalSea) firstSea++;

        // Later bodies keep their place in the list, but their Ids shift by the number of inserted
        // seas, so Id stays equal to the list index.
        for (int i = firstSea; i < bodies.Count; i++) bodies[i].Id += seas;
        var created = new List<WaterBody>();
        for (int i = 0; i < seas; i++)
            created.Add(new WaterBody { Id = firstSea + i, Class = WaterBodyClass.MarginalSea, Parent = 0 });
        bodies.InsertRange(firstSea, created);

        int cells = CellCount;
        // The shift is tested first on the old id, and body 0 never matches it because firstSea is
        // at least 1. Owner k > 0 moves an ocean cell to sea firstSea + k - 1.
        for (int cell = 0; cell < cells; cell++)
            if (body[cell] >= firstSea) body[cell] += seas;
            else if (body[cell] == 0 && owner[cell] > 0) body[cell] = firstSea + owner[cell] - 1;
    }

    private void ComputeBodyStatistics()
    {
        int n = bodies.Count;
        var acc = new double[n];
        var depthSum = new double[n];
        var deepest = new double[n];
        var edge = new double[n];
        var widest = new double[n];
        var oceanic = new double[n];
        var cellCount = new int[n];
        var weighted = new Vec3d[n];
        double circumference = Math.PI / (4.0 * Math.Sqrt(3.0));

        // One pass accumulates area-weighted sums for each body. Land cells are skipped.
        for (int cell = 0; cell < CellCount; cell++)
        {
            int b = body[cell];
            if (b < 0) continue;
            double a = area[cell];
            double depth = SeaLevel - height[cell];
            cellCount[b]++;
            acc[b] += a;
            depthSum[b] += a * depth;
            // Water cells lie below sea level, so depth is positive and the zero start never wins
            // over a real cell.
            deepest[b] = Math.Max(deepest[b], depth);
            widest[b] = Math.Max(widest[b], shoreDistance[cell]);
            // Plate ids at or past the end of oceanicPlate count as continental.
            if (plate[cell] < oceanicPlate.Length && oceanicPlate[plate[cell]]) oceanic[b] += a;
            weighted[b] += position[cell] * a;

            for (int k = 0; k < MaxNeighbours; k++)
            {
                int other = neighbours[cell * MaxNeighbours + k];
                if (other < 0) break;
                // Each water-to-land neighbour contributes its chord length times a fixed factor
                // to the shore length.
                if (body[other] < 0) edge[b] += Distance(cell, other) * circumference;
            }
        }

        for (int b = 0; b < n; b++)
        {
            WaterBody water = bodies[b];
            water.CellCount = cellCount[b];
            water.Area = acc[b];
            // A body with no area reports 0 for its mean depth and oceanic share, rather than
            // dividing by zero.
            water.MeanDepth = acc[b] > 0.0 ? depthSum[b] / acc[b] : 0.0;
            water.MaxDepth = deepest[b];
            water.OceanicShare = acc[b] > 0.0 ? oceanic[b] / acc[b] : 0.0;
            water.ShoreLength = edge[b];
            water.MaxShoreDistance = widest[b];
            // The centroid is the area-weighted mean direction, normalised. A zero sum falls back
            // to the direction of cell 0.
            water.Centroid = weighted[b].LengthSquared > 0.0 ? weighted[b].Normalized() : position[0];
        }
    }

    private void FindStraits()
    {
        var found = new Dictionary<long, Strait>();
        for (int cell = 0; cell < CellCount; cell++)
        {
            int ba = body[cell];
            if (ba < 0) continue;
            for (int k = 0; k < MaxNeighbours; k++)
            {
                int other = neighbours[cell * MaxNeighbours + k];
                if (other < 0) break;
                int bb = body[other];
                // Skipping bb ≤ ba drops land neighbours, same-body neighbours and the mirrored
                // pair, so each pair of bodies is seen only from its lower id.
                if (bb <= ba) continue;
                // Puts ba in the high 32 bits and bb in the low bits, so sorting keys orders
                // straits by BodyA, then BodyB.
                long key = ((long)ba << 32) | (uint)bb;
                // Twice the smaller shore distance across the contact estimates how wide the water
                // is there.
                double width = 2.0 * Math.Min(shoreDistance[cell], shoreDistance[other]);
                if (!found.TryGetValue(key, out Strait strait))
                {
                    strait = new Strait { BodyA = ba, BodyB = bb, Width = -1.0 };
                    found.Add(key, strait);
                }
                // The -1 starting width makes the first contact always count. After that only a
                // wider contact replaces the width and position, which is the midpoint of the two
                // cells.
                if (width > strait.Width)
                {
                    strait.Width = width;
                    strait.Position = (position[cell] + position[other]).Normalized();
                }
            }
        }
        // Sorted keys give a fixed strait order, whatever order the dictionary returns.
        var ordered = new List<long>(found.Keys);
        ordered.Sort();
        foreach (long key in ordered) straits.Add(found[key]);
    }

    /// <summary>
    /// Cache key covering the planet's parameters and the file format, so a changed
    /// planet regenerates instead of loading a stale table.
    /// </summary>
    public static string CacheKey(WorldParameters parameters)
    {
        // FNV-1a over the parameter bytes. Any change to parameters.ToBytes() gives a different
        // file name.
        ulong hash = 14695981039346656037UL;
        foreach (byte b in parameters.ToBytes())
        {
            hash ^= b;
            hash *= 1099511628211UL;
        }
        return $"hydrology-v{FormatVersion}-g2-{hash:x16}";
    }

    /// <summary>Key suffix covering every setting that Build reads.</summary>
    private static string SettingsKey(HydrologySettings settings)
    {
        ulong hash = 14695981039346656037UL;
        // Integer settings are widened to double, so each value contributes its eight bytes of a
        // double to the hash.
        double[] values =
        {
            settings.StraitCells, settings.StraitRadiusFactor,
            settings.MarginalSeaArea, settings.MarginalSeaOceanShare,
            settings.EnclosureRays, settings.EnclosureRadiusFactor,
            settings.EnclosureThreshold, settings.EnclosureGrowThreshold,
            settings.InlandSeaArea, settings.OceanicInlandSeaArea,
            settings.OceanicInlandSeaMinDepth, settings.LargeLakeArea,
            settings.MediumLakeArea, settings.PondArea,
        };
        foreach (double value in values)
            foreach (byte b in BitConverter.GetBytes(value))
            {
                hash ^= b;
                hash *= 1099511628211UL;
            }
        return $"-s{hash:x16}";
    }

    /// <summary>
    /// Builds the map, or loads the exact same map from cacheDirectory when a
    /// previous run built it for the same planet.
    /// </summary>
    public static HydrologyMap LoadOrBuild(PlanetTerrain terrain, string cacheDirectory,
        HydrologySettings settings = null, CancellationToken cancellation = default,
        Action<string> log = null)
    {
        // The settings suffix is added only when settings are passed explicitly. When they are
        // null, the key covers parameters alone.
        string key = CacheKey(terrain.Parameters) + (settings == null ? string.Empty : SettingsKey(settings));
        // With no directory, caching is skipped in both directions.
        string path = string.IsNullOrEmpty(cacheDirectory) ? null : Path.Combine(cacheDirectory, key + ".bin");

        if (path != null && File.Exists(path))
        {
            try
            {
                using FileStream stream = File.OpenRead(path);
                // Load throws InvalidDataException when the stored key or format differs, which
                // leads to a rebuild below.
                HydrologyMap cached = Load(stream, key);
                log?.Invoke("hydrology loaded from cache " + path);
                return cached;
            }
            catch (Exception error) when (error is IOException or InvalidDataException or EndOfStreamException)
            {
                // A stale or truncated entry is not an error: rebuild and replace it.
                log?.Invoke("hydrology cache " + path + " unusable (" + error.Message + "); rebuilding");
            }
        }

        // The rebuild always uses the default parallelism.
        HydrologyMap built = Build(terrain, settings, cancellation, log);

        if (path != null)
        {
            // Writing to a uniquely named temporary file first means the final path only ever
            // holds a completely written file.
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                Directory.CreateDirectory(cacheDirectory);
                using (FileStream stream = File.Create(temporary)) built.Save(stream, key);
                // The existing file is deleted first, because File.Move with two arguments throws
                // when the destination exists.
                if (File.Exists(path)) File.Delete(path);
                File.Move(temporary, path);
                log?.Invoke("hydrology cached at " + path);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // Caching is an optimisation, never a reason to fail a map load.
                log?.Invoke("hydrology cache " + path + " not written (" + error.Message + ")");
                // Cleanup failures are ignored, so the built map is still returned.
                try { if (File.Exists(temporary)) File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
        return built;
    }

    public void Save(Stream stream, string key)
    {
        // leaveOpen leaves the stream to the caller. The field order below must match Load
        // exactly.
        using var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, leaveOpen: true);
        writer.Write(key ?? string.Empty);
        writer.Write(FormatVersion);
        writer.Write(Radius);
        writer.Write(Frequency);
        writer.Write(SeaLevel);
        writer.Write(oceanicPlate.Length);
        foreach (bool oceanic in oceanicPlate) writer.Write(oceanic);
        int cells = CellCount;
        // Each cell takes 19 bytes: a float, a short, a byte, a float, an int and a float.
        // Positions, areas and neighbours are not stored, because Load rebuilds them from the
        // frequency.
        for (int cell = 0; cell < cells; cell++)
        {
            writer.Write(height[cell]);
            writer.Write(plate[cell]);
            writer.Write(boundaryKind[cell]);
            writer.Write(boundaryDistance[cell]);
            writer.Write(body[cell]);
            writer.Write(shoreDistance[cell]);
        }
        writer.Write(OceanBody);
        writer.Write(bodies.Count);
        // Body Ids are not written. Load restores each Id from its position in the list.
        foreach (WaterBody water in bodies)
        {
            writer.Write((byte)water.Class);
            writer.Write(water.Parent);
            writer.Write(water.CellCount);
            writer.Write(water.Area);
            writer.Write(water.MeanDepth);
            writer.Write(water.MaxDepth);
            writer.Write(water.Centroid.X);
            writer.Write(water.Centroid.Y);
            writer.Write(water.Centroid.Z);
            writer.Write(water.ShoreLength);
            writer.Write(water.MaxShoreDistance);
            writer.Write(water.OceanicShare);
        }
        writer.Write(straits.Count);
        foreach (Strait strait in straits)
        {
            writer.Write(strait.BodyA);
            writer.Write(strait.BodyB);
            writer.Write(strait.Width);
            writer.Write(strait.Position.X);
            writer.Write(strait.Position.Y);
            writer.Write(strait.Position.Z);
        }
    }

    public static HydrologyMap Load(Stream stream, string expectedKey = null)
    {
        using var reader = new BinaryReader(stream, System.Text.Encoding.UTF8, leaveOpen: true);
        string key = reader.ReadString();
        // The key is compared only when the caller supplies one.
        if (expectedKey != null && key != expectedKey)
            throw new InvalidDataException($"cache key {key} != {expectedKey}");
        int version = reader.ReadInt32();
        if (version != FormatVersion) throw new InvalidDataException($"hydrology format {version} != {FormatVersion}");

        double radius = reader.ReadDouble();
        int frequency = reader.ReadInt32();
        double seaLevel = reader.ReadDouble();
        // The constructor rebuilds the lattice geometry and CellSpacing from the stored frequency.
        // Parallelism reverts to the default.
        var map = new HydrologyMap(radius, frequency, seaLevel);

        int plates = reader.ReadInt32();
        map.oceanicPlate = new bool[plates];
        for (int i = 0; i < plates; i++) map.oceanicPlate[i] = reader.ReadBoolean();

        // The cell count comes from the rebuilt lattice, not from the file, so a frequency that
        // disagrees with the data misreads every field after it.
        int cells = map.CellCount;
        map.height = new float[cells];
        map.plate = new short[cells];
        map.boundaryKind = new byte[cells];
        map.boundaryDistance = new float[cells];
        map.body = new int[cells];
        map.shoreDistance = new float[cells];
        for (int cell = 0; cell < cells; cell++)
        {
            map.height[cell] = reader.ReadSingle();
            map.plate[cell] = reader.ReadInt16();
            map.boundaryKind[cell] = reader.ReadByte();
            map.boundaryDistance[cell] = reader.ReadSingle();
            map.body[cell] = reader.ReadInt32();
            map.shoreDistance[cell] = reader.ReadSingle();
        }
        // The ocean index is read back as stored, including -1 for a map without water.
        map.OceanBody = reader.ReadInt32();

        int bodyCount = reader.ReadInt32();
        // Object initialisers run in textual order, so the reads follow the order Save wrote the
        // fields in.
        for (int i = 0; i < bodyCount; i++)
            map.bodies.Add(new WaterBody
            {
                Id = i,
                Class = (WaterBodyClass)reader.ReadByte(),
                Parent = reader.ReadInt32(),
                CellCount = reader.ReadInt32(),
                Area = reader.ReadDouble(),
                MeanDepth = reader.ReadDouble(),
                MaxDepth = reader.ReadDouble(),
                Centroid = new Vec3d(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble()),
                ShoreLength = reader.ReadDouble(),
                MaxShoreDistance = reader.ReadDouble(),
                OceanicShare = reader.ReadDouble(),
            });

        // Straits come back in the sorted order Save wrote them.
        int straitCount = reader.ReadInt32();
        for (int i = 0; i < straitCount; i++)
            map.straits.Add(new Strait
            {
                BodyA = reader.ReadInt32(),
                BodyB = reader.ReadInt32(),
                Width = reader.ReadDouble(),
                Position = new Vec3d(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble()),
            });

        return map;
    }
}
