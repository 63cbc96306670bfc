/*
 * Assigns directions on a sphere to the nearest of a set of jittered sites and, near borders,
 * blends several regions with weights. The constructor places the sites, then buckets them into a
 * uniform 3D grid over the unit cube. Each grid cell is a run of a sorted index array, found by
 * its packed cell coordinates. Query scans the 27 cells around a direction for the nearest site
 * and falls back to scanning every site when those cells are empty. It then adds sites whose
 * distance exceeds the nearest by less than twice the blend width and normalises their weights.
 * Nearest is Query with room for one result.
 */
using System;
using System.Collections.Generic;

namespace forever.Terrain;

/// <summary>
/// Seed-derived, jittered spherical regions. Sites are Fibonacci directions
/// displaced by a random offset of up to 30 percent of their spacing per axis.
/// </summary>
public sealed class SphereRegions
{
    public const int MaxBlendRegions = 8;

    private readonly Vec3d[] sites;
    private readonly double radius;
    private readonly double blend;
    private readonly double cellSize;
    private readonly int gridOffset;
    private readonly int gridStride;
    private readonly int[] cellSites;
    private readonly Dictionary<int, (int Offset, int Count)> cells = new();

    public SphereRegions(int seed, double radius, double regionSize, double regionBlend)
    {
        this.radius = radius;
        // Site count is the sphere's area divided by one square region, clamped to 32..20000;
        // radius 1000 and regionSize 100 give round(1256.6) = 1257 sites.
        int count = (int)Math.Round(4.0 * Math.PI * radius * radius /
                                    (regionSize * regionSize));
        count = Math.Max(32, Math.Min(20000, count));
        // Angular spacing on the unit sphere: each site owns about 4π/count steradians, so 1257
        // sites lie roughly 0.1 apart.
        double spacing = Math.Sqrt(4.0 * Math.PI / count);
        // The blend width in metres is capped at half the site spacing converted to metres.
        blend = Math.Min(regionBlend, 0.5 * spacing * radius);
        sites = new Vec3d[count];
        var jitter = new SplitMix64(SplitMix64.Mix(seed, 24301));
        double golden = Math.PI * (3.0 - Math.Sqrt(5.0));
        for (int i = 0; i < count; i++)
        {
            // Fibonacci lattice: h steps evenly from near 1 to near -1 so every band has equal
            // area, and each point turns by the golden angle around the axis.
            double h = 1.0 - (i + 0.5) * 2.0 / count;
            double r = Math.Sqrt(Math.Max(0.0, 1.0 - h * h));
            double a = i * golden;
            var seedPoint = new Vec3d(Math.Cos(a) * r, h, Math.Sin(a) * r);
            // Each axis moves by up to ±0.3 spacing before the point is projected back onto the
            // unit sphere.
            var offset = new Vec3d(
                jitter.NextDouble() - 0.5,
                jitter.NextDouble() - 0.5,
                jitter.NextDouble() - 0.5) * (0.6 * spacing);
            sites[i] = (seedPoint + offset).Normalized();
        }

        // A grid cell spans 1.6 spacings plus the blend zone expressed on the unit sphere, and
        // Query searches only the 3×3×3 block of cells around a direction.
        cellSize = 1.6 * spacing + 2.0 * blend / radius;
        // For coordinates in [-1, 1] the +2 margin keeps cell indices between 1 and stride-1 even
        // after Query's ±1 neighbour offsets, so packed keys never collide.
        gridOffset = (int)Math.Ceiling(1.0 / cellSize) + 2;
        gridStride = 2 * gridOffset + 1;
        var keys = new int[count];
        var order = new int[count];
        for (int i = 0; i < count; i++)
        {
            keys[i] = CellKey(sites[i]);
            order[i] = i;
        }
        // Sorting a copy of the keys, with order as the companion array, groups order by cell key
        // while keys stays indexed by site.
        Array.Sort((int[])keys.Clone(), order);
        cellSites = order;
        // Each run of equal keys in sorted order becomes one cell entry: its start in cellSites
        // and its length.
        for (int i = 0; i < count;)
        {
            int key = keys[order[i]];
            int offset = i;
            while (i < count && keys[order[i]] == key) i++;
            cells[key] = (offset, i - offset);
        }
    }

    public int Count => sites.Length;
    public Vec3d Site(int region) => sites[region];

    private int Cell(double v) => (int)Math.Floor(v / cellSize) + gridOffset;
    private int CellKey(int x, int y, int z) => (x * gridStride + y) * gridStride + z;
    private int CellKey(Vec3d p) => CellKey(Cell(p.X), Cell(p.Y), Cell(p.Z));

    public int Query(Vec3d direction, Span<RegionWeight> result)
    {
        int ix = Cell(direction.X), iy = Cell(direction.Y), iz = Cell(direction.Z);
        double exactBest = double.MaxValue;
        int nearest = -1;
        for (int dx = -1; dx <= 1; dx++)
        for (int dy = -1; dy <= 1; dy++)
        for (int dz = -1; dz <= 1; dz++)
            if (cells.TryGetValue(CellKey(ix + dx, iy + dy, iz + dz), out var run))
                for (int k = run.Offset; k < run.Offset + run.Count; k++)
                {
                    // Squared chord lengths on the unit sphere rank sites the same way arc lengths
                    // would, without a square root.
                    var d = sites[cellSites[k]] - direction;
                    double s = d.LengthSquared;
                    if (s < exactBest)
                    {
                        exactBest = s;
                        nearest = cellSites[k];
                    }
                }
        // When none of the 27 cells holds a site, every site is scanned, so a nearest region is
        // still found.
        if (nearest < 0)
            for (int s = 0; s < sites.Length; s++)
            {
                var d = sites[s] - direction;
                double l = d.LengthSquared;
                if (l < exactBest) { exactBest = l; nearest = s; }
            }

        // This chord distance in metres is the same measure the blend pass compares against.
        double best = Math.Sqrt(exactBest) * radius;
        int count = 0;
        result[count++] = new RegionWeight { Region = nearest, Weight = 1.0, Distance = best };
        // With blending off, or no room for a second entry, the nearest region alone is returned
        // with weight 1.
        if (blend <= 0.0 || result.Length == 1) return 1;

        double zone = 2.0 * blend;
        for (int dx = -1; dx <= 1; dx++)
        for (int dy = -1; dy <= 1; dy++)
        for (int dz = -1; dz <= 1; dz++)
        {
            if (!cells.TryGetValue(CellKey(ix + dx, iy + dy, iz + dz), out var run)) continue;
            for (int k = run.Offset; k < run.Offset + run.Count; k++)
            {
                int s = cellSites[k];
                if (s == nearest) continue;
                var d = sites[s] - direction;
                double distance = d.Length * radius;
                double over = distance - best;
                if (over >= zone) continue;
                // Weight falls quadratically from 1 for a site as close as the nearest to 0 at
                // 2×blend farther; with blend 10 m, a site 5 m farther gets t = 0.75 and weight
                // 0.5625.
                double t = 1.0 - over / zone;
                double weight = t * t;
                if (count < result.Length)
                {
                    result[count++] = new RegionWeight { Region = s, Weight = weight, Distance = distance };
                    continue;
                }
                // When result is full, the lowest-weight entry from slot 1 on is replaced if the
                // new site weighs more; slot 0 keeps the nearest region.
                int weakest = 1;
                for (int m = 2; m < count; m++)
                    if (result[m].Weight < result[weakest].Weight) weakest = m;
                if (result[weakest].Weight < weight)
                    result[weakest] = new RegionWeight { Region = s, Weight = weight, Distance = distance };
            }
        }

        // Weights are scaled to sum to 1: weights of 1 and 0.5625 become 0.64 and 0.36.
        double total = 0.0;
        for (int i = 0; i < count; i++) total += result[i].Weight;
        for (int i = 0; i < count; i++) result[i].Weight /= total;
        return count;
    }

    public int Nearest(Vec3d direction)
    {
        // A one-slot span makes Query return right after finding the nearest site.
        Span<RegionWeight> one = stackalloc RegionWeight[1];
        Query(direction, one);
        return one[0].Region;
    }
}
