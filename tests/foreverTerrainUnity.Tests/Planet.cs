using forever.Terrain;
using forever.Terrain.Unity;
using UnityEngine;

// The tests share the engine's static state (objects, physics, floating origin), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A small generated planet shared by the tests, and places on it.</summary>
static class Planet
{
    static readonly Lazy<PlanetTerrain> shared = new(() => new PlanetTerrain(new WorldParameters
    { Seed = 7, Radius = 2000, RegionSize = 200, RegionBlend = 20, HydrologyMaxDepth = 5, ColliderDepth = 8, RenderDepth = 6 }));
    public static PlanetTerrain Terrain => shared.Value;

    public static IEnumerable<Vec3d> Directions(int count)
    {
        for (int i = 0; i < count; i++)
        {
            double y = 1 - (i + 0.5) * 2 / count, ring = Math.Sqrt(1 - y * y), angle = i * 2.399963229728653;
            yield return new Vec3d(Math.Cos(angle) * ring, y, Math.Sin(angle) * ring);
        }
    }

    /// <summary>The local position metres above the ground in a direction.</summary>
    public static Vector3 Above(Vec3d direction, double metres) =>
        FloatingOrigin.ToLocal(direction.Normalized() * (Terrain.Radius + Terrain.Height(direction.Normalized()) + metres));

    /// <summary>Radius of the ground under a local position.</summary>
    public static double GroundRadius(Vector3 local) => Terrain.SurfaceRadius(FloatingOrigin.ToWorld(local).Normalized());

    /// <summary>Calls step until done holds, for at most ten seconds.</summary>
    public static void Until(Func<bool> done, Action step)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(watch.Elapsed.TotalSeconds < 10, "timed out");
            step();
            Thread.Sleep(5);
        }
    }
}
