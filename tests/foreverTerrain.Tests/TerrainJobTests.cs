/*
 * Exercises the procedural planet end to end: seeded heights and biomes, hydrology built, cached
 * to disk and reloaded, standing-water levels, vegetation scatter with removal deltas sent through
 * the byte codec, seeded weather and grid navigation. Tests that change state work on their own
 * PlanetTerrain or VegetationScatter, and the shared Planet.Terrain is only read. The hydrology
 * test uses a fresh temporary directory and deletes it afterwards. Most assertions compare two
 * independent routes to one answer, such as a built map against the one loaded from cache, or
 * LakeAt against WaterLevelAt.
 */
using forever.Terrain;

public class TerrainJobTests
{
    static PlanetTerrain Terrain => Planet.Terrain;

    [Fact]
    public void ASeedGivesTheSamePlanetAndSamplesAgreeWithSeaLevel()
    {
        // This is built anew from the same default parameters, so matching heights show that
        // generation depends only on the parameters. Seed 8 must differ somewhere.
        var again = new PlanetTerrain(Planet.Parameters());
        var other = new PlanetTerrain(Planet.Parameters(seed: 8));
        var directions = Planet.Directions(300).ToList();
        Assert.All(directions, d => Assert.Equal(Terrain.Height(d), again.Height(d)));
        Assert.Contains(directions, d => Terrain.Height(d) != other.Height(d));
        var samples = directions.Select(d => Terrain.Sample(d)).ToList();
        // The water flag of a sample's biome and a negative height must agree in every sample.
        Assert.All(samples, s => Assert.Equal(s.Height < 0, Terrain.Catalog[s.Biome].IsWater));
        // Both sea and land higher than 10 must occur among the 300 directions, so the check above
        // is not vacuous.
        Assert.Contains(samples, s => s.Height < 0);
        Assert.Contains(samples, s => s.Height > 10);
    }

    [Fact]
    public void HydrologyIsCachedAndLoadedBackEqualAndLakesReportTheirLevel()
    {
        // A unique folder per run keeps cache files from earlier runs or other tests out of the
        // way.
        string cache = Path.Combine(Path.GetTempPath(), "forever-hydrology-" + Guid.NewGuid().ToString("N"));
        try
        {
            var terrain = new PlanetTerrain(Planet.Parameters());
            var log = new List<string>();
            HydrologyMap built = HydrologyMap.LoadOrBuild(terrain, cache, log: log.Add);
            // The cache file is named by the parameters' CacheKey plus .bin, so worlds with
            // different keys write different files.
            Assert.True(File.Exists(Path.Combine(cache, HydrologyMap.CacheKey(terrain.Parameters) + ".bin")));
            // The second call must take the cache path, which the log line proves.
            HydrologyMap loaded = HydrologyMap.LoadOrBuild(terrain, cache, log: log.Add);
            Assert.Contains(log, line => line.StartsWith("hydrology loaded from cache"));
            Assert.Equal((built.CellCount, built.Bodies.Count, built.Straits.Count), (loaded.CellCount, loaded.Bodies.Count, loaded.Straits.Count));
            Assert.All(Planet.Directions(200), d => Assert.Equal(built.Query(d), loaded.Query(d)));
            Assert.Equal(built.Bodies.Select(b => (b.Class, b.Area)), loaded.Bodies.Select(b => (b.Class, b.Area)));

            StandingWater standing = StandingWater.LoadOrBuild(terrain, loaded, cache, log.Add);
            terrain.AttachHydrology(loaded, standing);
            // Picks a freshwater lake whose level lies more than 1 above sea level.
            Lake lake = standing.Lakes.First(l => l.Kind == LiquidKind.Water && l.Level > terrain.Parameters.SeaLevel + 1);
            // Finds the lowest cell of that lake: OrderBy on CellHeight followed by First gives
            // the minimum.
            int deepest = Enumerable.Range(0, loaded.CellCount).Where(c => standing.AtCell(c) == lake)
                .OrderBy(loaded.CellHeight).First();
            Vec3d point = loaded.CellDirection(deepest);
            // Where basins overlap the lowest lake wins, so the level is the one LakeAt reports.
            Lake at = standing.LakeAt(terrain, loaded, deepest, point, terrain.Height(point), LiquidKind.Water);
            Assert.True(at.Level > terrain.Parameters.SeaLevel + 1 && terrain.Height(point) < at.Level);
            // The position-only lookup must agree with LakeAt to six decimals.
            Assert.Equal(at.Level, StandingWater.WaterLevelAt(terrain, point), 6);
        }
        finally { if (Directory.Exists(cache)) Directory.Delete(cache, true); }
    }

    [Fact]
    public void ScatterPlacesOnlyWhereSpeciesMayGrowAndARemovalDeltaRoundTrips()
    {
        var scatter = new VegetationScatter(Terrain);
        var placed = new List<(ChunkKey Cell, VegetationLayer Layer, VegetationInstance Instance)>();
        foreach (Vec3d d in Planet.Directions(40))
        {
            // Each direction maps to the scatter cell at its depth. Every layer of that cell is
            // collected along with its cell and layer, for the delta round trip below.
            ChunkKey cell = IcoSphere.Locate(d, scatter.CellDepth);
            foreach (VegetationLayer layer in Enum.GetValues<VegetationLayer>())
                placed.AddRange(scatter.GetCell(cell, layer).Select(i => (cell, layer, i)));
        }
        Assert.True(placed.Count > 100);
        Assert.Contains(placed, p => p.Layer == VegetationLayer.Trees);
        foreach (var (_, _, instance) in placed)
        {
            VegetationSpecies species = scatter.Catalog[instance.Species];
            Vec3d dir = instance.Position.Normalized();
            TerrainSample s = Terrain.Sample(dir);
            // Water depth is the water level minus the ground height. Land species need it
            // negative and aquatic ones positive, as TerrainRuleTests checks.
            Assert.True(species.SupportsWaterDepth(StandingWater.WaterLevelAt(Terrain, dir) - s.Height), species.Id);
            Assert.True(species.ClimateWeight(s.Temperature, s.Moisture, s.Snow) > 0, species.Id);
        }

        // Fells the first tree: a Removed delta for its cell, layer and index, with a respawn time
        // of 99.
        var tree = placed.First(p => p.Layer == VegetationLayer.Trees);
        var felled = new VegetationDelta { Id = Guid.NewGuid(), Cell = tree.Cell, Layer = tree.Layer, Index = tree.Instance.Index,
            State = VegetationDeltaState.Removed, Species = tree.Instance.Species, Position = tree.Instance.Position, RespawnAt = 99 };
        // The delta is encoded at time 1234, not as a full replacement, in the world-clock domain.
        // Decoding must return all three values and an equal delta.
        byte[] bytes = VegetationDeltaCodec.Encode(1234, false,
            [new VegetationDeltaCodec.Entry { Delta = felled }], VegetationDeltaCodec.ClockDomain.WorldClock);
        var entries = new List<VegetationDeltaCodec.Entry>();
        VegetationDeltaCodec.Decode(bytes, out long now, out bool replaceAll, entries, out var domain);
        Assert.Equal((1234L, false, VegetationDeltaCodec.ClockDomain.WorldClock), (now, replaceAll, domain));
        Assert.Equal(felled, Assert.Single(entries).Delta);
        // Applying the decoded entries to the scatter's delta store hides the instance from
        // GetCell and marks it as removed.
        VegetationDeltaCodec.Apply(scatter.Deltas, replaceAll, entries);
        Assert.DoesNotContain(scatter.GetCell(tree.Cell, tree.Layer), i => i.Index == tree.Instance.Index);
        Assert.True(scatter.Deltas.IsRemoved(tree.Cell, tree.Layer, tree.Instance.Index));
    }

    [Fact]
    public void WeatherIsDeterministicForATimeAndPlaceAndFollowsAnOverride()
    {
        // An ElapsedHours of 30.5 fixes the time. Clone must carry enough state to give the same
        // sample.
        var clock = new WorldClock { ElapsedHours = 30.5 };
        Vec3d place = Planet.Directions(7).ElementAt(3) * Terrain.Radius;
        WeatherSample first = new WeatherModel(Terrain).Sample(place, clock);
        Assert.Equal(first, new WeatherModel(Terrain).Sample(place, clock.Clone()));
        // Some other place must give a different sample, so the model is not constant.
        Assert.Contains(Planet.Directions(50), d => !new WeatherModel(Terrain).Sample(d, clock).Equals(first));
        // The override must force snow, with a temperature of -1 or lower and some precipitation,
        // at a place chosen without regard to weather.
        clock.WeatherOverride = WeatherKind.Snow;
        WeatherSample snow = new WeatherModel(Terrain).Sample(place, clock);
        Assert.Equal(WeatherKind.Snow, snow.Kind);
        Assert.True(snow.TemperatureC <= -1 && snow.Precipitation > 0);
    }

    [Fact]
    public void NavigationGoesAroundAnObstacleAndFindsNoWayIntoTheSea()
    {
        Vec3d start = Terrain.FindLandDirection(new Vec3d(0.3, 0.5, 0.8), minAboveSea: 6, maxSlope: 0.2);
        // Tries 16 headings in 22.5-degree steps at distance 40. It takes the first point on land
        // that is within 6 of the start's height, so the way there is walkable when no obstacle is
        // in it.
        Vec3d goalDir = Enumerable.Range(0, 16).Select(h => Planet.Toward(start, h * Math.PI / 8, 40))
            .First(d => Terrain.Height(d) > 3 && Math.Abs(Terrain.Height(d) - Terrain.Height(start)) < 6);
        Vec3d middle = (start + goalDir).Normalized();
        // A single species with collider radius 6 is planted at the normalized midpoint, which
        // lies on the great circle between start and goal.
        var catalog = new VegetationCatalog([new VegetationSpecies { Id = "pillar", Meshes = ["x"], ColliderRadius = 6, Generated = false }]);
        var scatter = new VegetationScatter(Terrain, catalog);
        scatter.Deltas.Apply(new VegetationDelta { Id = Guid.NewGuid(), Cell = IcoSphere.Locate(middle, scatter.CellDepth),
            Index = VegetationDelta.PlantedIndexBase, State = VegetationDeltaState.Planted, Position = Terrain.SurfacePoint(middle), Scale = 1 });
        var grid = new NavigationGrid(Terrain, scatter);
        Vec3d from = Terrain.SurfacePoint(start), to = Terrain.SurfacePoint(goalDir);

        NavigationPath path = grid.FindPath(from, to);
        Assert.Equal(NavigationStatus.Found, path.Status);
        Assert.Equal(to, path.Waypoints[^1]);
        // The detour must be more than 1 longer than the straight line and stay farther than 6
        // from the pillar. The same search on a grid without vegetation must give a shorter path.
        Assert.True(path.Length > (to - from).Length + 1);
        Vec3d pillar = Terrain.SurfacePoint(middle);
        Assert.All(path.Waypoints, w => Assert.True((w - pillar).Length > 6));
        Assert.Equal(NavigationStatus.Found, new NavigationGrid(Terrain).FindPath(from, to).Status);
        Assert.True(new NavigationGrid(Terrain).FindPath(from, to).Length < path.Length);

        // Starts from a point deeper than -20, finds shore land at least 2 above sea, then a point
        // 150 away that is still below -1. A path there must end as GoalBlocked with no waypoints.
        Vec3d sea = Planet.Directions(400).First(d => Terrain.Height(d) < -20);
        Vec3d shore = Terrain.FindLandDirection(sea, minAboveSea: 2, maxSlope: 1);
        Vec3d offshore = Enumerable.Range(0, 16).Select(h => Planet.Toward(shore, h * Math.PI / 8, 150))
            .First(d => Terrain.Height(d) < -1);
        NavigationPath wet = grid.FindPath(Terrain.SurfacePoint(shore), Terrain.SurfacePoint(offshore));
        Assert.Equal(NavigationStatus.GoalBlocked, wet.Status);
        Assert.Empty(wet.Waypoints);
        // A goal 400 away along heading 0 is reported as OutOfRange.
        Assert.Equal(NavigationStatus.OutOfRange, grid.FindPath(from, Terrain.SurfacePoint(Planet.Toward(start, 0, 400))).Status);
    }
}
