using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using forever.Goap.Agents;
using forever.Goap.Authority;
using forever.Goap.Protocol;
using forever.Terrain;

namespace forever.Goap.Hosting;

/// <summary>
/// The settlement world over the planet terrain: heights and site search from PlanetTerrain,
/// paths from NavigationGrid, resource sources and cleared footprints from VegetationScatter, time
/// from WorldClock. The GOAP Vec3 and the terrain Vec3d meet only here. Searches run on the thread
/// pool and answer through their callback, which the world queues into its inbox.
/// </summary>
public sealed class TerrainWorldAdapter : IWorldAdapter, IResourceInteractionAdapter
{
    /// <summary>Rise over run a site may have (about 19 degrees), gauged 3 m around it.</summary>
    const double SiteSlope = 0.35;
    const double SlopeProbe = 3.0;
    const double MinAboveWater = 2.0;
    /// <summary>A settlement centre keeps this much room from trees and rocks.</summary>
    const double SettlementClearance = 4.0;
    static readonly VegetationLayer[] SourceLayers = { VegetationLayer.Trees, VegetationLayer.Rocks };
    static readonly VegetationLayer[] FootprintLayers = { VegetationLayer.Trees, VegetationLayer.Bushes, VegetationLayer.Rocks };

    readonly AgentCatalog catalog;
    readonly ResourceCatalog yields = ResourceCatalog.LoadOrDefault(null);
    readonly PlanetTerrain terrain;
    readonly VegetationScatter vegetation;
    readonly NavigationGrid navigation;
    readonly WorldClock clock;
    readonly Stopwatch realTime = Stopwatch.StartNew();
    double advancedSeconds;
    /// <summary>Fruit trees already picked; the tree itself stays standing.</summary>
    readonly ConcurrentDictionary<string, bool> picked = new(StringComparer.Ordinal);
    /// <summary>Receipts by command id, so a resent harvest gets the same answer.</summary>
    readonly Dictionary<Guid, ResourceHarvestResult> receipts = new();

    public TerrainWorldAdapter(AgentCatalog catalog, WorldParameters parameters, WorldClock clock)
    {
        this.catalog = catalog;
        this.clock = clock;
        terrain = new PlanetTerrain(parameters);
        vegetation = new VegetationScatter(terrain);
        navigation = new NavigationGrid(terrain, vegetation);
    }

    public int Seed => terrain.Parameters.Seed;

    /// <summary>Reading the hours advances the clock by the real time since the last read.</summary>
    public double GameHours
    {
        get
        {
            lock (clock)
            {
                double now = realTime.Elapsed.TotalSeconds;
                clock.Advance(now - advancedSeconds);
                advancedSeconds = now;
                return clock.ElapsedHours;
            }
        }
    }

    public double NormalHoursPerSecond { get { lock (clock) return clock.NormalHoursPerSecond; } }

    /// <summary>Solar time at the position's longitude, as WorldClock.LocalTimeText shows it.</summary>
    public double LocalHour(Vec3 position)
    {
        double hours;
        lock (clock) hours = clock.ElapsedHours;
        double day = (hours + WorldClock.Longitude(D(position)) / 15.0) / WorldClock.HoursPerDay;
        return (day - Math.Floor(day)) * WorldClock.HoursPerDay;
    }

    public Vec3 ProjectToSurface(Vec3 position) => V(terrain.SurfacePoint(D(position)));

    /// <summary>Trees, bushes and rocks within the radius are removed from the scatter.</summary>
    public void ClearFootprint(Vec3 center, double radius)
    {
        var point = terrain.SurfacePoint(D(center));
        var cells = new List<ChunkKey>();
        IcoSphere.Query(point, (radius + vegetation.MaxColliderRadius) / terrain.Radius, vegetation.CellDepth, cells);
        foreach (var cell in cells)
        foreach (var layer in FootprintLayers)
        foreach (var instance in vegetation.GetCell(cell, layer))
            if ((instance.Position - point).Length <= radius) Remove(cell, layer, instance);
    }

    public void FindBuildingSite(Vec3 center, double radius, double maxDistance,
        List<(Vec3 Position, double Radius)> occupied, Action<Vec3?> done)
    {
        var taken = occupied.Select(o => (Position: D(o.Position), o.Radius)).ToList();
        Answer(() => Search(D(center), Math.Max(2.0, radius), maxDistance, point =>
            taken.All(o => (point - o.Position).Length >= radius + o.Radius + 1.0) && Buildable(point, 0)), done);
    }

    /// <summary>Straight to the goal where the grid cannot answer: beyond its range or expansion
    /// budget, or a goal inside an obstacle such as the tree a resident fells.</summary>
    public void FindPath(Vec3 from, Vec3 to, Action<IReadOnlyList<Vec3>> done) => Answer(() =>
    {
        var path = navigation.FindPath(terrain.SurfacePoint(D(from)), terrain.SurfacePoint(D(to)));
        return path.Status switch
        {
            NavigationStatus.Found => path.Waypoints.Select(V).ToList(),
            NavigationStatus.NoPath => null,
            _ => (IReadOnlyList<Vec3>)new[] { to }
        };
    }, done);

    /// <summary>
    /// The nearest unreserved tree or rock that yields a worksite's harvested resource: felled or
    /// broken for the species' own item, picked for its fruit's item (ResourceCatalog's yields).
    /// </summary>
    public void FindResource(List<string> worksiteIds, Vec3 near, double radius,
        IReadOnlyCollection<string> reserved, Action<ResourceNode> done) => Answer(() =>
    {
        var sources = Sources(worksiteIds);
        if (sources.Count == 0) return null;
        var position = terrain.SurfacePoint(D(near));
        double bestSquared = radius * radius;
        ResourceNode? best = null;
        foreach (var (cell, cellDistance) in IcoSphere.QueryNearest(position, radius / terrain.Radius, vegetation.CellDepth))
        {
            // Cells come nearest first, so none further on can hold a closer source.
            if (cellDistance > bestSquared) break;
            foreach (var layer in SourceLayers)
            foreach (var instance in vegetation.GetCell(cell, layer))
            {
                double squared = (instance.Position - position).LengthSquared;
                if (squared > bestSquared || !sources.TryGetValue(instance.Species, out var source)) continue;
                string id = VegetationId.Format(cell, layer, instance.Index);
                if (reserved.Contains(id) || picked.ContainsKey(id)) continue;
                bestSquared = squared;
                best = Node(id, source.Worksite, source.Yield, cell, layer, instance);
            }
        }
        return best;
    }, done);

    public void FindSettlementSite(List<Vec3> existingCenters, double minimumSpacing, Action<Vec3?> done)
    {
        var existing = existingCenters.Select(D).ToList();
        // The first settlement is sought from longitude 0, later ones beside the first.
        var origin = existing.Count > 0 ? existing[0] : new Vec3d(0, 0, 1);
        Answer(() => Search(origin, minimumSpacing * 0.5, Math.PI * terrain.Radius,
            point => SettlementSite(point, existing, minimumSpacing)), done);
    }

    public void FindSettlementSiteNear(Vec3 near, List<Vec3> existingCenters, double spacing,
        double searchRadius, Action<Vec3?> done)
    {
        var existing = existingCenters.Select(D).ToList();
        Answer(() => Search(D(near), Math.Max(20.0, spacing * 0.25), searchRadius,
            point => SettlementSite(point, existing, spacing)), done);
    }

    /// <summary>
    /// Fells the tree or breaks the rock (a removed delta in the scatter), or picks the fruit of a
    /// tree, once per source. The receipt echoes the request's command id and fingerprint.
    /// </summary>
    public void Harvest(ResourceHarvestRequest request, Action<ResourceHarvestResult> done)
    {
        ResourceHarvestResult result;
        lock (receipts)
        {
            if (!receipts.TryGetValue(request.CommandId, out result!))
            {
                result = new ResourceHarvestResult
                {
                    CommandId = request.CommandId, RequestFingerprint = request.Fingerprint(),
                    ItemName = request.ItemName, Quality = request.Quality
                };
                var layer = (VegetationLayer)request.Layer;
                string id = ChunkKey.TryParse(request.CellKey, out var cell)
                    ? VegetationId.Format(cell, layer, request.InstanceIndex) : "";
                if (id.Length == 0 || picked.ContainsKey(id)
                    || !vegetation.TryGetInstance(cell, layer, request.InstanceIndex, out var instance))
                    result.ReasonCode = "resource_gone";
                else
                {
                    result.Succeeded = true;
                    result.ItemId = Guid.NewGuid();
                    result.Quantity = request.Quantity;
                    bool fruit = yields.TryGet(request.Species, out var own)
                        && !string.Equals(own.ItemName, request.ItemName, StringComparison.OrdinalIgnoreCase);
                    if (fruit) picked[id] = true;
                    else result.DeltaId = Remove(cell, layer, instance);
                }
                receipts[request.CommandId] = result;
            }
        }
        done(result.Copy());
    }

    /// <summary>Vegetation species index → the worksite it serves and the yield it gives.</summary>
    Dictionary<short, (string Worksite, ResourceSpeciesRule Yield)> Sources(List<string> worksiteIds)
    {
        var sources = new Dictionary<short, (string, ResourceSpeciesRule)>();
        foreach (var worksiteId in worksiteIds)
        {
            if (!catalog.Worksites.TryGetValue(worksiteId, out var worksite) || worksite.HarvestedResourceKey.Length == 0) continue;
            for (short species = 0; species < vegetation.Catalog.Count; species++)
            {
                if (!SourceLayers.Contains(vegetation.Catalog[species].Layer)
                    || !yields.TryGet(vegetation.Catalog[species].Id, out var rule) || !rule.Harvestable) continue;
                var yield = string.Equals(rule.ItemName, worksite.HarvestedResourceKey, StringComparison.OrdinalIgnoreCase) ? rule
                    : rule.BearsFruit && yields.TryGet(rule.FruitSpecies, out var fruit)
                      && string.Equals(fruit.ItemName, worksite.HarvestedResourceKey, StringComparison.OrdinalIgnoreCase) ? fruit : null;
                if (yield != null) sources.TryAdd(species, (worksiteId, yield));
            }
        }
        return sources;
    }

    ResourceNode Node(string id, string worksite, ResourceSpeciesRule yield, ChunkKey cell,
        VegetationLayer layer, VegetationInstance instance) => new()
    {
        Id = id, WorksiteKind = worksite, Position = V(instance.Position),
        HarvestRequest = new ResourceHarvestRequest
        {
            WorldSeed = Seed, CellKey = cell.Id, Layer = (int)layer, InstanceIndex = instance.Index,
            Species = vegetation.Catalog[instance.Species].Id,
            PositionX = instance.Position.X, PositionY = instance.Position.Y, PositionZ = instance.Position.Z,
            ItemName = catalog.Resources.Keys.FirstOrDefault(k => string.Equals(k, yield.ItemName, StringComparison.OrdinalIgnoreCase)) ?? yield.ItemName,
            ItemCategory = yield.ItemCategory, ItemSubcategory = yield.ItemSubcategory,
            Quantity = yield.Quantity, InteractionId = "harvest"
        }
    };

    Guid Remove(ChunkKey cell, VegetationLayer layer, VegetationInstance instance)
    {
        var delta = new VegetationDelta
        {
            Id = Guid.NewGuid(), Cell = cell, Layer = layer, Index = instance.Index,
            State = VegetationDeltaState.Removed, Species = instance.Species,
            Position = instance.Position, Scale = instance.Scale
        };
        vegetation.Deltas.Apply(delta);
        return delta.Id;
    }

    bool SettlementSite(Vec3d point, List<Vec3d> existing, double spacing) =>
        existing.All(e => (point - e).Length >= spacing) && Buildable(point, SettlementClearance);

    bool Buildable(Vec3d point, double clearance) => SiteRefusal(terrain, vegetation, point, clearance).Length == 0;

    /// <summary>Why a building may not stand at the point: "site_water" below the water (or
    /// too close above it), "site_steep" too steep, "site_blocked" not clear of vegetation by
    /// the clearance; "" on land above the water, level enough and clear. The game server asks
    /// it for a player's placement on its own terrain.</summary>
    public static string SiteRefusal(PlanetTerrain terrain, VegetationScatter vegetation, Vec3d point, double clearance)
    {
        var up = point.Normalized();
        double height = terrain.Height(up);
        if (height < StandingWater.WaterLevelAt(terrain, up) + MinAboveWater) return "site_water";
        var east = Vec3d.Cross(Math.Abs(up.Y) < 0.9 ? Vec3d.UnitY : new Vec3d(1, 0, 0), up).Normalized();
        var north = Vec3d.Cross(up, east);
        var ground = up * terrain.Radius;
        foreach (var side in new[] { east, north, -east, -north })
            if (Math.Abs(terrain.Height(ground + side * SlopeProbe) - height) / SlopeProbe > SiteSlope) return "site_steep";
        return clearance <= 0 || vegetation.IsClear(up * (terrain.Radius + height), clearance) ? "" : "site_blocked";
    }

    /// <summary>
    /// The origin, then rings around it one step apart out to maxDistance (metres along the
    /// surface), about one sample per step of ring; the first surface point accepted is returned.
    /// </summary>
    Vec3? Search(Vec3d origin, double step, double maxDistance, Func<Vec3d, bool> accept)
    {
        var up = origin.Normalized();
        var east = Vec3d.Cross(Math.Abs(up.Y) < 0.9 ? Vec3d.UnitY : new Vec3d(1, 0, 0), up).Normalized();
        var north = Vec3d.Cross(up, east);
        double angleStep = step / terrain.Radius, maxAngle = Math.Min(Math.PI, maxDistance / terrain.Radius);
        for (double angle = 0; angle <= maxAngle; angle += angleStep)
        {
            int samples = angle == 0 ? 1 : Math.Max(8, (int)(2 * Math.PI * Math.Sin(angle) / angleStep));
            for (int i = 0; i < samples; i++)
            {
                double bearing = 2 * Math.PI * i / samples;
                var direction = up * Math.Cos(angle) + (east * Math.Cos(bearing) + north * Math.Sin(bearing)) * Math.Sin(angle);
                var point = terrain.SurfacePoint(direction);
                if (accept(point)) return V(point);
            }
        }
        return null;
    }

    /// <summary>Runs a search off the simulation thread; a search that throws finds nothing.</summary>
    static void Answer<T>(Func<T?> search, Action<T> done) => Task.Run(() =>
    {
        T? found = default;
        try { found = search(); }
        catch (Exception) { found = default; }
        done(found!);
    });

    static Vec3d D(Vec3 v) => new(v.X, v.Y, v.Z);
    static Vec3 V(Vec3d v) => new(v.X, v.Y, v.Z);
}
