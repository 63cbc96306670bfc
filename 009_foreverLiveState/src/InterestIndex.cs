/*
 * InterestPolicy decides exact relevance by comparing squared distance with a per-category radius.
 * The radius is widened by Hysteresis for entities that are already visible. InterestIndex buckets
 * items by the region RegionLayout.Locate assigns them and keeps one cell per occupied region.
 * Candidates returns every item in any cell whose angular cap may overlap the query, so the result
 * is coarse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using forever.Terrain;
namespace forever.LiveState;
/// <summary>Server-side interest policy: per-category relevance radii with hysteresis for entities
/// that are already visible.</summary>
public static class InterestPolicy {
    public const double Hysteresis = 40.0;
    public static double Radius(InterestCategory category) => category switch {
        InterestCategory.Player => 400,
        InterestCategory.Npc => 300,
        InterestCategory.GroundItem => 100,
        InterestCategory.Building => 600,
        InterestCategory.Resource => 250,
        _ => throw new ArgumentOutOfRangeException(nameof(category)),
    };
    public static bool Relevant(Vec3d observer, Vec3d entity, InterestCategory category, bool alreadyVisible) {
        // For an Npc, the radius is 300 for a new entity and 340 for a visible one. An entity at
        // distance 320 therefore stays visible but would not be admitted fresh.
        double radius = Radius(category) + (alreadyVisible ? Hysteresis : 0.0);
        // Comparing squared lengths avoids a square root.
        return (observer - entity).LengthSquared <= radius * radius;
    }
}

/// <summary>Spherical cap prefilter. It intentionally returns every entity inside a cell whose cap
/// intersects the query; exact distance checks run afterwards.</summary>
public sealed class InterestIndex<T> where T : notnull {
    /// <summary>
    /// Center is a unit direction, and Angle is the angular radius in radians to the farthest
    /// corner.
    /// </summary>
    private sealed class Cell { public Vec3d Center; public double Angle; public readonly HashSet<T> Items = new HashSet<T>(); }
    private readonly RegionLayout layout;
    private readonly Dictionary<RegionId, Cell> cells = new Dictionary<RegionId, Cell>();
    private readonly Dictionary<T, RegionId> locations = new Dictionary<T, RegionId>();
    public InterestIndex(RegionLayout layout) { this.layout = layout ?? throw new ArgumentNullException(nameof(layout)); }
    public int Count => locations.Count;
    public void Upsert(T id, Vec3d position) {
        RegionId next = layout.Locate(position);
        // An item staying in the same region needs no work. A move first removes the item from its
        // old cell, which may delete that cell.
        if (locations.TryGetValue(id, out RegionId previous)) { if (previous == next) return; Remove(id); }
        if (!cells.TryGetValue(next, out Cell? cell)) {
            // Cells are built only when first occupied; Remove deletes them once empty.
            IcoSphere.Corners(next.Key, out Vec3d a, out Vec3d b, out Vec3d c);
            Vec3d center = (a + b + c).Normalized();
            cell = new Cell { Center = center, Angle = Math.Max(Angle(center, a), Math.Max(Angle(center, b), Angle(center, c))) };
            cells.Add(next, cell);
        }
        cell.Items.Add(id); locations[id] = next;
    }
    public void Remove(T id) {
        if (!locations.TryGetValue(id, out RegionId region)) return;
        locations.Remove(id); Cell cell = cells[region];
        cell.Items.Remove(id);
        if (cell.Items.Count == 0) cells.Remove(region);
    }
    public IEnumerable<T> Candidates(Vec3d observer, double radius) {
        if (observer.LengthSquared == 0.0) yield break;
        // Gives the half-angle of the cone from the origin that touches the query sphere. For a
        // distance of 1000 and a radius of 500, the angle is asin(0.5), about 0.5236 rad. When the
        // radius reaches the observer's distance, the sphere contains the origin, and PI admits
        // every cell.
        double query = radius >= observer.Length ? Math.PI : Math.Asin(radius / observer.Length);
        Vec3d direction = observer.Normalized();
        foreach (Cell cell in cells.Values) {
            // Tests whether the two caps may overlap: centre separation against the sum of both
            // angular radii. The small epsilon keeps touching caps from being dropped through
            // rounding.
            if (Angle(direction, cell.Center) <= query + cell.Angle + 1e-10) {
                foreach (T item in cell.Items) yield return item;
            }
        }
    }
    /// <summary>
    /// Clamping keeps rounding errors from pushing the dot product outside [-1, 1], where Acos
    /// would return NaN. The dot product equals the cosine only for unit vectors.
    /// </summary>
    private static double Angle(Vec3d a, Vec3d b) => Math.Acos(Math.Max(-1, Math.Min(1, Vec3d.Dot(a, b))));
}
