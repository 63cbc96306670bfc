using forever.Movement;
using forever.Terrain;

/// <summary>A small generated planet with its hydrology, and a smooth sphere with an optional sea.</summary>
static class Worlds
{
    static readonly Lazy<ProceduralMovementWorld> planet = new(() =>
    {
        var terrain = new PlanetTerrain(new WorldParameters
        { Seed = 7, Radius = 2000, RegionSize = 200, RegionBlend = 20, HydrologyMaxDepth = 5, ColliderDepth = 8, RenderDepth = 6 });
        string cache = Path.Combine(Path.GetTempPath(), "forever-movement-" + Guid.NewGuid().ToString("N"));
        try
        {
            HydrologyMap map = HydrologyMap.LoadOrBuild(terrain, cache);
            terrain.AttachHydrology(map, StandingWater.LoadOrBuild(terrain, map, cache));
        }
        finally { if (Directory.Exists(cache)) Directory.Delete(cache, true); }
        return new ProceduralMovementWorld(new VegetationScatter(terrain));
    });
    public static ProceduralMovementWorld Planet => planet.Value;

    /// <summary>Where the body starts on a sphere of radius 1000.</summary>
    public static readonly Vec3d Start = new(0, 1000, 0);
    public static readonly Vec3d North = new(0, 0, 1);

    public sealed class Sphere(double radius, double water = double.NaN) : IMovementWorld
    {
        public double SurfaceRadius(Vec3d direction) => radius;
        public double WaterSurfaceRadius(Vec3d direction) => water;
        public void Obstacles(Vec3d position, double r, List<MovementObstacle> result) { }
    }

    public static MovementInput Input(long tick, float forward = 0, Vec3d? camera = null) =>
        new() { Tick = tick, Forward = forward, CameraForward = camera ?? North };

    /// <summary>Steps the state once per input, ticks numbered on from the state.</summary>
    public static void Run(KinematicCharacterSolver solver, ref MovementState state, int ticks, Func<long, MovementInput> input)
    {
        for (int i = 0; i < ticks; i++) solver.Step(ref state, input(state.LastTick + 1), MovementPrediction.TickSeconds);
    }
}
