/*
 * Vector helpers for the sphere controller: camera heading from a quaternion, projection onto the
 * plane perpendicular to up, and a fallback tangent.
 */
namespace forever.Movement;

using System;
using forever.Terrain;

public static class MovementMath
{
    /// <summary>Rotates +Z by the incoming quaternion.</summary>
    public static Vec3d CameraForward(double x, double y, double z, double w)
    {
        double lengthSquared = x * x + y * y + z * z + w * w;
        // A quaternion that is non-finite, or whose squared length is 1% or more off unit, yields
        // plain +Z instead of a distorted rotation.
        if (double.IsNaN(lengthSquared) || double.IsInfinity(lengthSquared) || Math.Abs(lengthSquared - 1) >= .01) return new Vec3d(0, 0, 1);
        Vec3d u = new(x, y, z), source = new(0, 0, 1);
        // Quaternion rotation of +Z in the form v + w·t + u×t with t = 2(u×v).
        Vec3d t = Vec3d.Cross(u, source) * 2;
        return source + t * w + Vec3d.Cross(u, t);
    }
    public static Vec3d Tangent(Vec3d v, Vec3d up) => v - up * Vec3d.Dot(v, up);
    public static Vec3d TangentDirection(Vec3d v, Vec3d up) { Vec3d t = Tangent(v, up); double n = t.Length; return n < 1e-9 ? Vec3d.Zero : t / n; }
    /// <summary>
    /// The helper axis is switched away from Y when up is near ±Y, so the cross product never
    /// collapses.
    /// </summary>
    public static Vec3d AnyTangent(Vec3d up) => Vec3d.Cross(Math.Abs(up.Y) < .9 ? new Vec3d(0, 1, 0) : new Vec3d(1, 0, 0), up).Normalized();
    public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
}
