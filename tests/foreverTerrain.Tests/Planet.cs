using forever.Terrain;

/// <summary>A small planet shared by the terrain tests, and a Fibonacci sweep of directions.</summary>
static class Planet
{
    public static WorldParameters Parameters(int seed = 7) => new WorldParameters
    { Seed = seed, Radius = 2000, RegionSize = 200, RegionBlend = 20, HydrologyMaxDepth = 5, ColliderDepth = 8, RenderDepth = 6 };

    static readonly Lazy<PlanetTerrain> shared = new(() => new PlanetTerrain(Parameters()));
    public static PlanetTerrain Terrain => shared.Value;

    public static IEnumerable<Vec3d> Directions(int count)
    {
        for (int i = 0; i < count; i++)
        {
            double y = 1 - (i + 0.5) * 2 / count, ring = Math.Sqrt(1 - y * y), angle = i * 2.399963229728653;
            yield return new Vec3d(Math.Cos(angle) * ring, y, Math.Sin(angle) * ring);
        }
    }

    /// <summary>Unit direction at a surface distance (metres) from dir along a heading (radians).</summary>
    public static Vec3d Toward(Vec3d dir, double heading, double metres)
    {
        Vec3d east = Vec3d.Cross(Vec3d.UnitY, dir).Normalized(), north = Vec3d.Cross(dir, east);
        double angle = metres / Terrain.Radius;
        return (dir * Math.Cos(angle) + (east * Math.Cos(heading) + north * Math.Sin(heading)) * Math.Sin(angle)).Normalized();
    }
}
