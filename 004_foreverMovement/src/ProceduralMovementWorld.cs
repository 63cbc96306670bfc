/*
 * Movement world backed by procedural terrain and vegetation. It answers surface radius from the
 * terrain, water radius from standing water, and round obstacles from the vegetation scatter.
 * Construction requires both hydrology and standing water on the terrain.
 */
namespace forever.Movement;

using System;
using System.Collections.Generic;
using forever.Terrain;

/// <summary>Headless procedural surface reader.</summary>
public sealed class ProceduralMovementWorld : IMovementWorld
{
    private readonly VegetationScatter scatter; private readonly List<VegetationObstacle> buffer = new();
    public ProceduralMovementWorld(VegetationScatter scatter)
    {
        this.scatter = scatter ?? throw new ArgumentNullException(nameof(scatter));
        if (scatter.Terrain.Hydrology is null || scatter.Terrain.StandingWater is null) throw new InvalidOperationException("terrain_hydrology_missing");
    }
    public PlanetTerrain Terrain => scatter.Terrain;
    public double SurfaceRadius(Vec3d direction) => Terrain.SurfaceRadius(direction);
    public double WaterSurfaceRadius(Vec3d direction)
    {
        double level = StandingWater.WaterLevelAt(Terrain, direction);
        // NaN signals dry land: terrain at or above the local water level has no water surface.
        return Terrain.Height(direction) >= level ? double.NaN : Terrain.Radius + level;
    }
    public void Obstacles(Vec3d position, double radius, List<MovementObstacle> result)
    {
        // The search is widened by the largest collider radius so that trees centred outside the
        // query radius whose collider still reaches in are found; results are appended, and the
        // caller clears the list.
        buffer.Clear(); scatter.Obstacles(position, radius + scatter.MaxColliderRadius, buffer);
        foreach (VegetationObstacle o in buffer) result.Add(new MovementObstacle { Position = o.Position, Radius = o.Radius });
    }
}
