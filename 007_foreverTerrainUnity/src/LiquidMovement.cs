using UnityEngine;

namespace forever.Terrain.Unity;

/// <summary>
/// Helpers that let character controllers react to the terrain's standing water:
/// slowed movement, water depth queries and horizontal speed limiting.
/// </summary>
public static class LiquidMovement
{
    /// <summary>
    /// Multiplier applied to a character's ground movement speed while its feet are
    /// in standing water. <c>1</c> on land or where no liquid can be present.
    /// </summary>
    public static float SpeedFactor(PlanetTerrain terrain, Vector3 feet)
    {
        if (terrain?.Hydrology == null)
        {
            return 1f;
        }

        Vec3d world = FloatingOrigin.ToWorld(feet);
        // A point within a metre of the origin has no usable direction, so it is treated as dry
        // ground.
        if (world.Length < 1.0)
        {
            return 1f;
        }
        // The submersion query is skipped when there is no standing-water data or the cell is
        // ruled out for water; either way movement is unslowed.
        if (terrain.StandingWater == null || !terrain.StandingWater.MayContainLiquid(
                terrain.Hydrology.CellAt(world), LiquidKind.Water))
        {
            return 1f;
        }
        LiquidKind kind;
        bool supported;
        // The liquid kind from the submersion query picks the slowdown; the support flag is not
        // used.
        return (float)StandingWater.MovementSpeedFactor(
            StandingWater.LiquidSubmersion(terrain, world, out kind, out supported), kind);
    }

    /// <summary>
    /// Depth, in metres, of standing water at a world-space point, or <c>0</c> when
    /// the point is not submerged in water.
    /// </summary>
    public static float WaterDepth(PlanetTerrain terrain, Vector3 feet)
    {
        if (terrain?.Hydrology == null)
        {
            return 0f;
        }

        Vec3d world = FloatingOrigin.ToWorld(feet);
        if (world.Length < 1.0)
        {
            return 0f;
        }
        double depth = StandingWater.LiquidSubmersion(
            terrain, world, out LiquidKind kind, out _);
        // Other liquids and non-positive depths both read as zero, so callers only ever see water
        // depth.
        return kind == LiquidKind.Water && depth > 0.0 ? (float)depth : 0f;
    }

    /// <summary>
    /// Water depth, in metres, measured at the terrain <em>surface</em> in the
    /// point's direction, or <c>0</c> when that surface is not under water.
    /// </summary>
    public static float WaterColumn(PlanetTerrain terrain, Vector3 feet)
    {
        if (terrain?.Hydrology == null)
        {
            return 0f;
        }

        Vec3d world = FloatingOrigin.ToWorld(feet);
        if (world.Length < 1.0)
        {
            return 0f;
        }
        // Moves the point radially onto the terrain surface, so this measures the whole water
        // column over the ground rather than the depth at the feet.
        Vec3d surface = world.Normalized() * (terrain.Radius + terrain.Height(world));
        double depth = StandingWater.LiquidSubmersion(
            terrain, surface, out LiquidKind kind, out _);
        return kind == LiquidKind.Water && depth > 0.0 ? (float)depth : 0f;
    }

    /// <summary>
    /// Clamps the part of <paramref name="velocity"/> perpendicular to
    /// <paramref name="up"/> to <paramref name="maxSpeed"/>, leaving the vertical
    /// part untouched.
    /// </summary>
    public static void LimitHorizontal(ref Vector3 velocity, Vector3 up, float maxSpeed)
    {
        Vector3 horizontal = Vector3.ProjectOnPlane(velocity, up);
        // Only the difference between the clamped and the original horizontal part is added, so
        // the vertical part is untouched. For example, horizontal (6,0,8) with maxSpeed 5 becomes
        // (3,0,4), and velocity changes by (-3,0,-4).
        velocity += Vector3.ClampMagnitude(horizontal, maxSpeed) - horizontal;
    }
}
