/*
 * Poses oriented boxes for hosted structures and answers movement queries against them beside an
 * inner terrain view, to which the terrain members forward. TryUpright builds a box whose Y axis
 * matches a given up. Replace publishes a fresh array of boxes, and TrySupport and Solids each
 * read it once, so a query sees one whole set.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using forever.Terrain;

namespace forever.Movement
{
    /// <summary>
    /// A convex oriented solid normally posed by a hosted structure.
    /// </summary>
    public readonly struct MovementSolid
    {
        public MovementSolid(Vec3d center, Vec3d axisX, Vec3d axisY, Vec3d axisZ, Vec3d halfExtents)
        {
            Center = center; AxisX = axisX; AxisY = axisY; AxisZ = axisZ; HalfExtents = halfExtents;
        }

        public Vec3d Center { get; }
        public Vec3d AxisX { get; }
        public Vec3d AxisY { get; }
        public Vec3d AxisZ { get; }
        public Vec3d HalfExtents { get; }
        /// <summary>
        /// Radius through the box corners, used by both queries for a cheap distance reject.
        /// </summary>
        public double BoundingRadius => HalfExtents.Length;

        /// <summary>
        /// Rotates a local structure frame exactly onto <paramref name="up"/>,
        /// preserving handedness and then applies yaw around that new axis.
        /// </summary>
        public static bool TryUpright(Vec3d origin, Vec3d up, double yawDegrees,
            Vec3d localCenter, Vec3d size, out MovementSolid solid)
        {
            solid = default;
            // The negated comparisons also reject NaN sizes, and an up vector too short to
            // normalize fails too.
            if (!Finite(origin) || !Finite(up) || !Finite(localCenter) || !Finite(size) ||
                double.IsNaN(yawDegrees) || double.IsInfinity(yawDegrees) ||
                !(size.X > 0d) || !(size.Y > 0d) || !(size.Z > 0d) ||
                !(up.LengthSquared > 1e-12)) return false;
            Vec3d u = up.Normalized();
            double denominator = 1d + u.Y;
            if (!(denominator > 1e-9)) return false; // -Y is a 180 degree singularity.
            // World Y cross u, which is zero when up is +Y, so Align is then the identity; Align
            // is the Rodrigues form turning +Y onto u, dividing by 1 + cos.
            Vec3d axis = new Vec3d(u.Z, 0d, -u.X);
            // Half the yaw in radians; Yaw rebuilds the full angle through 1-2s² = cos and 2sc =
            // sin.
            double k = yawDegrees * Math.PI / 360d;
            double s = Math.Sin(k), c = Math.Cos(k);
            Vec3d Align(Vec3d v)
            {
                Vec3d q = Vec3d.Cross(axis, v);
                return v + q + Vec3d.Cross(axis, q) / denominator;
            }
            // Turns about local Y; at 90 degrees (1,0,0) becomes (0,0,-1).
            Vec3d Yaw(Vec3d v) => new Vec3d(
                v.X * (1d - 2d * s * s) + v.Z * 2d * s * c,
                v.Y,
                -v.X * 2d * s * c + v.Z * (1d - 2d * s * s));
            // Yawing before aligning equals turning about the new up axis.
            Vec3d x = Align(Yaw(new Vec3d(1, 0, 0)));
            Vec3d y = Align(new Vec3d(0, 1, 0));
            Vec3d z = Align(Yaw(new Vec3d(0, 0, 1)));
            Vec3d center = origin + Align(Yaw(localCenter));
            solid = new MovementSolid(center, x, y, z, size * 0.5d);
            // solid is already set, so a false result here still leaves it filled.
            return Finite(center) && Finite(x) && Finite(z);
        }

        private static bool Finite(Vec3d v) => !double.IsNaN(v.X) && !double.IsNaN(v.Y) &&
            !double.IsNaN(v.Z) && !double.IsInfinity(v.X) && !double.IsInfinity(v.Y) &&
            !double.IsInfinity(v.Z);
    }

    /// <summary>Terrain view extended with hosted structure solids.</summary>
    public sealed class StructureMovementWorld : IMovementWorld, IMovementStructures
    {
        private static readonly MovementSolid[] None = new MovementSolid[0];
        private readonly IMovementWorld inner;
        /// <summary>
        /// Never null: Replace stores a new array, which is empty for a null list.
        /// </summary>
        private MovementSolid[] solids = None;
        public StructureMovementWorld(IMovementWorld inner) =>
            this.inner = inner ?? throw new ArgumentNullException(nameof(inner));
        public IMovementWorld Inner => inner;
        public int Count => Volatile.Read(ref solids).Length;
        public void Replace(IReadOnlyList<MovementSolid> next)
        {
            MovementSolid[] copy = new MovementSolid[next?.Count ?? 0];
            for (int i = 0; i < copy.Length; i++) copy[i] = next[i];
            // Published only after the copy is complete.
            Volatile.Write(ref solids, copy);
        }
        public double SurfaceRadius(Vec3d direction) => inner.SurfaceRadius(direction);
        public double WaterSurfaceRadius(Vec3d direction) => inner.WaterSurfaceRadius(direction);
        public void Obstacles(Vec3d position, double radius, List<MovementObstacle> result) =>
            inner.Obstacles(position, radius, result);

        public bool TrySupport(Vec3d position, double reach, out double radius)
        {
            radius = 0d; bool found = false;
            double length = position.Length;
            if (!(length > 0d)) return false;
            // Unit direction of position; top faces are intersected along this ray from the
            // origin.
            Vec3d down = position / length;
            MovementSolid[] current = Volatile.Read(ref solids);
            for (int i = 0; i < current.Length; i++)
            {
                MovementSolid s = current[i];
                Vec3d d = position - s.Center;
                if (d.LengthSquared > Square(s.BoundingRadius + reach)) continue;
                double localX = Vec3d.Dot(d, s.AxisX), localZ = Vec3d.Dot(d, s.AxisZ);
                // The position must lie in the box's X-Z footprint.
                if (Math.Abs(localX) > s.HalfExtents.X || Math.Abs(localZ) > s.HalfExtents.Z) continue;
                double cos = Vec3d.Dot(down, s.AxisY);
                // The up axis must be within 60 degrees of the ray, which keeps the division below
                // far from zero.
                if (!(cos > .5d)) continue;
                // Ray distance to the top face plane; e.g. top center (0,11,0), AxisY (0,1,0),
                // position (0,10.5,0) and reach 1 give r 11, which is kept since 11 <= 11.5.
                double r = Vec3d.Dot(s.Center + s.AxisY * s.HalfExtents.Y, s.AxisY) / cos;
                if (!(r <= length + reach)) continue;
                // Keeps the largest r, so tops at 10 and 12 give 12.
                if (!found || !(r <= radius)) { radius = r; found = true; }
            }
            return found;
        }

        /// <summary>
        /// Appends to result without clearing it, testing bounding spheres only.
        /// </summary>
        public void Solids(Vec3d position, double radius, List<MovementSolid> result)
        {
            MovementSolid[] current = Volatile.Read(ref solids);
            for (int i = 0; i < current.Length; i++)
                if ((position - current[i].Center).LengthSquared <= Square(current[i].BoundingRadius + radius))
                    result.Add(current[i]);
        }
        private static double Square(double value) => value * value;
    }
}
