/*
 * An immutable double-precision 3D vector with the usual arithmetic, dot and cross products,
 * length, normalisation and angle. Every operation returns a new value and never changes the
 * operands.
 */
using System;

namespace forever.Terrain
{
    /// <summary>Double-precision 3D vector shared by terrain, movement, client and live state;
    /// free of engine types.</summary>
    public readonly struct Vec3d : IEquatable<Vec3d>
    {
        public static readonly Vec3d Zero = new Vec3d(0, 0, 0);
        public static readonly Vec3d UnitY = new Vec3d(0, 1, 0);

        public readonly double X;
        public readonly double Y;
        public readonly double Z;

        public Vec3d(double x, double y, double z)
        {
            X = x; Y = y; Z = z;
        }

        public double LengthSquared => X * X + Y * Y + Z * Z;
        public double Length => Math.Sqrt(LengthSquared);

        /// <summary>Unit vector of the same direction; a zero vector stays zero.</summary>
        public Vec3d Normalized()
        {
            double length = Length;
            // A zero or NaN length fails the test, so the zero vector comes back as Zero instead
            // of a division by zero.
            return length > 0.0 ? this / length : Zero;
        }

        public static double Dot(Vec3d a, Vec3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

        public static Vec3d Cross(Vec3d a, Vec3d b) =>
            new Vec3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        /// <summary>Angle between two vectors in radians.</summary>
        public static double Angle(Vec3d a, Vec3d b) => Math.Atan2(Cross(a, b).Length, Dot(a, b));

        public static Vec3d operator +(Vec3d a, Vec3d b) => new Vec3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vec3d operator -(Vec3d a, Vec3d b) => new Vec3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vec3d operator -(Vec3d a) => new Vec3d(-a.X, -a.Y, -a.Z);
        public static Vec3d operator *(Vec3d a, double s) => new Vec3d(a.X * s, a.Y * s, a.Z * s);
        public static Vec3d operator /(Vec3d a, double s) => new Vec3d(a.X / s, a.Y / s, a.Z / s);

        /// <summary>
        /// double.Equals, unlike ==, treats NaN as equal to NaN, so a vector with NaN components
        /// still equals itself and can be a dictionary key.
        /// </summary>
        public bool Equals(Vec3d other) => X.Equals(other.X) && Y.Equals(other.Y) && Z.Equals(other.Z);
        public override bool Equals(object? obj) => obj is Vec3d other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
    }
}
