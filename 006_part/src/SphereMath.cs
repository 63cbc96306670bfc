/*
 * Collects static vector helpers for points on a sphere centred at the origin: normalising, random
 * surface points, several ways to get a direction from one point toward another, and conversion to
 * angles. Most direction helpers write into a ref or out parameter, and a few also have a
 * returning overload. The azimuth helpers and SphereDistanceTo go through CartesianToSpherical,
 * which packs (radius, azimuth Atan2(z, x), angle from +Y) into x, y and z.
 */
using UnityEngine;

public static class SphereMath
{
    public static Vector3 NormalizeVertexOnUnitSphere(Vector3 v)
    {
        v.Normalize();
        float f = Mathf.Sqrt(v.x * v.x + v.y * v.y + v.z * v.z);
        return new Vector3(v.x / f, v.y / f, v.z / f);
    }

    /// <summary>
    /// Generates a random position on the surface of a sphere.
    /// </summary>
    /// <param name="center">The centre of the sphere.</param>
    /// <param name="radius">The radius of the sphere.</param>
    /// <returns>A random position on the sphere surface.</returns>
    public static Vector3 RandomSphereSurfacePosition(Vector3 center, float radius)
    {
        // Generate random spherical coordinates.
        float phi = Random.Range(0f, (float)(2 * System.Math.PI));
        float theta = Random.Range(0f, (float)System.Math.PI);

        // Convert spherical coordinates into Cartesian coordinates.
        float x = center.x + radius * Mathf.Sin(theta) * Mathf.Cos(phi);
        float y = center.y + radius * Mathf.Sin(theta) * Mathf.Sin(phi);
        // Here theta is measured from the +Z axis, while CartesianToSpherical measures its polar
        // angle from +Y.
        float z = center.z + radius * Mathf.Cos(theta);

        return new Vector3(x, y, z);
    }

    /// <summary>
    /// Gives the straight chord direction through the sphere, not a direction along its surface;
    /// equal positions give the zero vector.
    /// </summary>
    public static void StraightLineDirectionTo(Vector3 fromPosition, Vector3 toPosition, ref Vector3 direction)
    {
        direction = (toPosition - fromPosition).normalized;
    }

    /// <summary>
    /// Result is in radians and not wrapped, so it can fall anywhere in (−2π, 2π); e.g. from
    /// (1,0,0) at azimuth 0 to (0,0,1) at azimuth π/2 gives π/2.
    /// </summary>
    public static void AzimuthAngle(Vector3 fromPosition, Vector3 toPosition, out float azimuthAngle)
    {
        Vector3 sphericalFrom;
        CartesianToSpherical(fromPosition, out sphericalFrom);

        Vector3 sphericalTo;
        CartesianToSpherical(toPosition, out sphericalTo);

        azimuthAngle = sphericalTo.y - sphericalFrom.y;
    }

    public static Vector3 SurfaceProjectionDirectionTo(Vector3 fromPosition, Vector3 toPosition)
    {
        float azimuthAngle;
        AzimuthAngle(fromPosition, toPosition, out azimuthAngle);

        // Unity's positive Y rotation turns +X toward −Z, the opposite sense to Atan2(z, x), hence
        // the minus sign; e.g. from (1,0,0) to (0,0,1) rotates by −90° and gives (0,0,1), keeping
        // from's height.
        return Quaternion.Euler(0, -azimuthAngle * Mathf.Rad2Deg, 0) * fromPosition.normalized;
    }

    public static void SurfaceProjectionDirectionTo(Vector3 fromPosition, Vector3 toPosition, ref Vector3 direction)
    {
        float azimuthAngle;
        AzimuthAngle(fromPosition, toPosition, out azimuthAngle);

        direction = Quaternion.Euler(0, -azimuthAngle * Mathf.Rad2Deg, 0) * fromPosition.normalized;
    }

    /// <summary>
    /// The forward value is only a placeholder; the callee overwrites it.
    /// </summary>
    public static Vector3 PerpendicularVectorDirectionTo(Vector3 fromPosition, Vector3 toPosition)
    {
        Vector3 direction = Vector3.forward;
        PerpendicularVectorDirectionTo(fromPosition, toPosition, ref direction);

        return direction;
    }

    public static void PerpendicularVectorDirectionTo(Vector3 fromPosition, Vector3 toPosition, ref Vector3 direction)
    {
        direction = CalculatePerpendicularVector(fromPosition, toPosition).normalized;
    }

    public static void GreatCircleDirectionTo(Vector3 fromPosition, Vector3 toPosition, ref Vector3 direction)
    {
        // Crossing the plane normal with from gives a tangent at from that lies in the
        // great-circle plane and points toward to; e.g. from (1,0,0), to (0,1,0): normal (0,0,1),
        // result (0,1,0). Collinear points give zero.
        direction = Vector3.Cross(CalculatePerpendicularVector(fromPosition, toPosition), fromPosition).normalized;
    }

    /// <summary>
    /// Same construction as GreatCircleDirectionTo, but on normalised inputs and without
    /// normalising the result, so its length equals the sine of the angle between from and to.
    /// </summary>
    public static void DirectionTowards(Vector3 from, Vector3 to, ref Vector3 direction)
    {
        Vector3 from_normalized = from.normalized;
        Vector3 to_normalized = to.normalized;
        Vector3 cross1 = Vector3.Cross(from_normalized, to_normalized);
        direction = Vector3.Cross(cross1, from_normalized);
    }

    /// <summary>
    /// Written-out cross product from × to, normal to the plane through the origin and both points;
    /// e.g. (1,0,0) and (0,1,0) give (0,0,1).
    /// </summary>
    private static Vector3 CalculatePerpendicularVector(Vector3 fromPosition, Vector3 toPosition)
    {
        return new Vector3(
            fromPosition.y * toPosition.z - fromPosition.z * toPosition.y,
            fromPosition.z * toPosition.x - fromPosition.x * toPosition.z,
            fromPosition.x * toPosition.y - fromPosition.y * toPosition.x);
    }

    public static void SphereDistanceTo(Vector3 fromPosition, Vector3 toPosition, out float distance)
    {
        // convert to spherical coordinates
        Vector3 sphericalCoordinatesFrom;
        CartesianToSpherical(fromPosition, out sphericalCoordinatesFrom);

        Vector3 sphericalCoordinatesTo;
        CartesianToSpherical(toPosition, out sphericalCoordinatesTo);

        // the following will calculate the arc-length
        float azimuthAngle = sphericalCoordinatesTo.y - sphericalCoordinatesFrom.y; // IMPORTANT: This only works when the sphere is sliced exactly in half.
        // Signed result: e.g. (2,0,0) to (0,0,2) gives 2 · π/2 = π, and swapping the points gives
        // −π.
        distance = azimuthAngle * sphericalCoordinatesFrom.x;
    }

    public static void CartesianToSpherical(Vector3 cartesian, out Vector3 spherical)
    {
        spherical.x = cartesian.magnitude;
        spherical.y = Mathf.Atan2(cartesian.z, cartesian.x);
        // A zero vector gives radius 0 and a 0/0 division, so the polar angle is NaN; (0,2,0)
        // gives radius 2, azimuth 0, polar angle 0.
        spherical.z = Mathf.Acos(cartesian.y / spherical.x);
    }

    public static Vector2 ToLatLong(Vector3 position, float sphereRadius)
    {
        // The first value is the angle from +Y for the given radius, 0 at the top. The second uses
        // Atan, not Atan2, so it stays in (−π/2, π/2); opposite points such as (1,0,1) and
        // (−1,0,−1) both give π/4.
        return new Vector2(
            Mathf.Acos(position.y / sphereRadius),
            Mathf.Atan(position.x / position.z));
    }
}
