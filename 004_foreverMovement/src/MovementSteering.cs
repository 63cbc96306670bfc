/*
 * Produces one tick of input that walks a character toward a target across the sphere surface and
 * reports whether it is already within the arrival radius.
 */
namespace forever.Movement;

using System;
using forever.Terrain;

/// <summary>Pure steering control toward a sphere-surface point.</summary>
public static class MovementSteering
{
    public static MovementInput Toward(Vec3d position, Vec3d target, double arriveRadius, long tick, out bool arrived)
    {
        Vec3d tangent = MovementMath.Tangent(target - position, position.Normalized());
        double distance = tangent.Length; arrived = distance <= arriveRadius;
        // On arrival, no movement is requested and the heading is an arbitrary tangent.
        if (arrived) return new MovementInput { Tick = tick, CameraForward = MovementMath.AnyTangent(position.Normalized()) };
        // Speed eases down within four arrival radii but never below 0.25: with radius 1 at
        // distance 2 the request is 0.5, and at distance 0.5 it becomes 0.25.
        double speedRequest = arriveRadius > 0 ? Math.Min(1, distance / (arriveRadius * 4)) : 1;
        return new MovementInput { Tick = tick, Forward = (float)Math.Max(0.25, speedRequest), CameraForward = tangent / distance };
    }
}
