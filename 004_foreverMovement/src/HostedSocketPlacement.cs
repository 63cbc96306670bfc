/*
 * Works out where a child block sits against a host box that stands upright on the host's up
 * vector and yaw, from the point being aimed at. The Try methods build the host as a MovementSolid
 * centred half its height above the origin, so the origin is its bottom centre. Each then projects
 * the aim onto the host's X and Z axes and picks the face or edge nearest the aim. The result is a
 * child origin and yaw, and false is returned for non-finite or non-positive input.
 * ClassifySideSlabTerrain grades sampled ground heights separately.
 */
using System;
using forever.Terrain;

namespace forever.Movement
{
    public static class HostedSocketPlacement
    {
        /// <summary>
        /// Gap TryFoundationSide keeps between the host face and the child's nearest corner.
        /// </summary>
        public const double LateralClearance = 1.0 / 1024.0;
        /// <summary>
        /// The next three constants are used only by ClassifySideSlabTerrain, with heights measured
        /// from the slab bottom.
        /// </summary>
        public const double SideSlabFaceMargin = 0.06;
        public const double SideSlabSupportGap = 0.7;
        public const double SideSlabContactFraction = 0.30;

        /// <summary>
        /// Places a child on the host's top face; the first branch matching the host and child
        /// shapes sets kind, and a failed placement returns false with kind None.
        /// </summary>
        public static bool TryFindSocket(Vec3d hostOrigin, Vec3d hostUp, double hostYawDegrees, Vec3d hostSize,
            Vec3d childSize, Vec3d aimed, out Vec3d childOrigin, out double childYawDegrees, out HostedSocketKind kind)
        {
            // Outputs are zeroed first, so every false return leaves them at these defaults.
            childOrigin = Vec3d.Zero; childYawDegrees = 0; kind = HostedSocketKind.None;
            MovementSolid host;
            if (!MovementSolid.TryUpright(hostOrigin, hostUp, hostYawDegrees, new Vec3d(0, hostSize.Y * .5, 0), hostSize, out host)
                || !Finite(aimed) || !Positive(childSize)) return false;
            Vec3d relative = aimed - hostOrigin;
            // x and z are the aim in host-local coordinates; the vertical part is ignored.
            double x = Vec3d.Dot(relative, host.AxisX), z = Vec3d.Dot(relative, host.AxisZ);
            double halfX = hostSize.X * .5, halfZ = hostSize.Z * .5;
            double local, lateral, finalRot;
            // Upright panel means Z is strictly the thinnest dimension.
            bool upright = IsUprightPanel(hostSize);
            // A flat child at least as large as the host in X and Z is shifted toward the aimed Z
            // side, so one edge is flush with the host face: host Z 0.2 and child Z 1 give lateral
            // ±0.4.
            if (upright && childSize.Y <= Math.Min(childSize.X, childSize.Z)
                && childSize.Z >= hostSize.Z && childSize.X >= hostSize.X)
            {
                kind = HostedSocketKind.PanelTopEdge;
                local = 0; lateral = Math.Sign(z == 0 ? 1 : z) * (childSize.Z * .5 - halfZ); finalRot = 0;
            }
            else if (upright && IsUprightPanel(childSize) && childSize.Z <= hostSize.Z)
            {
                kind = HostedSocketKind.PanelTopStack; local = lateral = finalRot = 0;
            }
            else if (upright) return false;
            else if (childSize.Y <= Math.Min(childSize.X, childSize.Z))
            {
                kind = HostedSocketKind.TopCenter; local = lateral = finalRot = 0;
            }
            else if (!IsUprightPanel(childSize) && childSize.Z > childSize.X)
            {
                kind = HostedSocketKind.StairsEdge;
                // halfZ - |z| is the aim's distance to the nearer Z face; the edge with the
                // smaller distance wins, and ties pick the Z edge.
                bool viaZ = halfZ - Math.Abs(z) <= halfX - Math.Abs(x);
                // An aim of exactly zero on the chosen axis counts as the positive side.
                double edgeSign = Math.Sign((viaZ ? z : x) == 0 ? 1 : (viaZ ? z : x));
                double edgeHalf = viaZ ? halfZ : halfX, other = viaZ ? halfX : halfZ;
                // The child must fit inside the host top both across and along the edge.
                if (childSize.Z * .5 > edgeHalf || childSize.X * .5 > other) return false;
                double normal = edgeSign * (edgeHalf - childSize.Z * .5);
                double grid = childSize.X * .5;
                double limit = other - childSize.X * .5;
                // Snaps the along-edge position to multiples of half the child width, clamped to
                // stay on the host: half-width 2, child X 1 and aim 0.8 give round(1.6)·0.5 = 1.0,
                // within the limit 1.5.
                double t = Math.Max(-limit, Math.Min(limit, Math.Round((viaZ ? x : z) / grid) * grid));
                local = viaZ ? t : normal; lateral = viaZ ? normal : t;
                // Yaw is 0 for the +Z edge, 180 for -Z, 90 for +X and -90 for -X.
                finalRot = viaZ ? (edgeSign > 0 ? 0 : 180) : (edgeSign > 0 ? 90 : -90);
            }
            else if (childSize.Z < childSize.X && childSize.Z < childSize.Y && childSize.Z < Math.Min(hostSize.X, hostSize.Z))
            {
                kind = HostedSocketKind.TopEdge;
                double half = childSize.Z * .5;
                // A thin wall is placed flush with the nearer edge, and is turned 90 degrees when
                // that edge is an X face.
                if (halfZ - Math.Abs(z) <= halfX - Math.Abs(x))
                { local = 0; lateral = Math.Sign(z == 0 ? 1 : z) * (halfZ - half); finalRot = 0; }
                else
                { local = Math.Sign(x == 0 ? 1 : x) * (halfX - half); lateral = 0; finalRot = 90; }
            }
            else return false;
            // Every top socket is raised by the full host height to sit on its top face.
            childOrigin = hostOrigin + host.AxisX * local + host.AxisY * hostSize.Y + host.AxisZ * lateral;
            childYawDegrees = NormalizeDegrees(hostYawDegrees + finalRot);
            return Finite(childOrigin);
        }

        static bool IsUprightPanel(Vec3d size) { return size.Z < size.X && size.Z < size.Y; }

        /// <summary>
        /// Hangs a flat child just outside the nearer host side with its top level with the host
        /// top; an upright host always uses its Z faces.
        /// </summary>
        public static bool TryPlateSide(Vec3d hostOrigin, Vec3d hostUp, double hostYawDegrees, Vec3d hostSize,
            Vec3d childSize, Vec3d aimed, out Vec3d childOrigin, out double childYawDegrees)
        {
            childOrigin = Vec3d.Zero; childYawDegrees = 0;
            MovementSolid host;
            if (!MovementSolid.TryUpright(hostOrigin, hostUp, hostYawDegrees, new Vec3d(0, hostSize.Y * .5, 0), hostSize, out host)
                || !Finite(aimed) || !Positive(childSize) || childSize.Y > Math.Min(childSize.X, childSize.Z)) return false;
            Vec3d relative = aimed - hostOrigin;
            double x = Vec3d.Dot(relative, host.AxisX), z = Vec3d.Dot(relative, host.AxisZ);
            double halfX = hostSize.X * .5, halfZ = hostSize.Z * .5;
            Vec3d lateral = (IsUprightPanel(hostSize) || halfZ - Math.Abs(z) <= halfX - Math.Abs(x))
                ? host.AxisZ * (Math.Sign(z == 0 ? 1 : z) * (halfZ + childSize.Z * .5))
                : host.AxisX * (Math.Sign(x == 0 ? 1 : x) * (halfX + childSize.X * .5));
            childOrigin = hostOrigin + lateral + host.AxisY * (hostSize.Y - childSize.Y);
            childYawDegrees = NormalizeDegrees(hostYawDegrees);
            return Finite(childOrigin);
        }

        /// <summary>
        /// Places a block beside the host on a world whose up at any point is the direction from
        /// the world origin, pushing it out until it clears the host.
        /// </summary>
        public static bool TryFoundationSide(Vec3d hostOrigin, Vec3d hostUp, double hostYawDegrees, Vec3d hostSize,
            Vec3d childSize, Vec3d aimed, double childLift, out Vec3d childOrigin, out double childYawDegrees)
        {
            childOrigin = Vec3d.Zero; childYawDegrees = 0;
            MovementSolid host;
            if (!MovementSolid.TryUpright(hostOrigin, hostUp, hostYawDegrees, new Vec3d(0, hostSize.Y * .5, 0), hostSize, out host)
                || !Finite(aimed) || !Positive(childSize) || double.IsNaN(childLift) || double.IsInfinity(childLift)
                || IsUprightPanel(hostSize) || IsUprightPanel(childSize)) return false;
            Vec3d relative = aimed - hostOrigin;
            double x = Vec3d.Dot(relative, host.AxisX);
            double z = Vec3d.Dot(relative, host.AxisZ);
            double halfX = hostSize.X * .5, halfZ = hostSize.Z * .5;
            Vec3d lateral;
            double hostReach, childReach;
            bool viaZ = halfZ - Math.Abs(z) <= halfX - Math.Abs(x);
            if (viaZ)
            {
                lateral = host.AxisZ * (double)Math.Sign(z == 0 ? 1 : z);
                hostReach = halfZ; childReach = childSize.Z * .5;
            }
            else
            {
                lateral = host.AxisX * (double)Math.Sign(x == 0 ? 1 : x);
                hostReach = halfX; childReach = childSize.X * .5;
            }
            // The first guess touches the host face plus clearance, raised by childLift along the
            // host's up.
            var child = hostOrigin + lateral * (hostReach + childReach + LateralClearance)
                + host.AxisY * childLift;
            double yaw = 0;
            // At most 8 corrections are made; if the last one still overlaps, the position is
            // returned anyway.
            for (int iteration = 0; iteration < 8; iteration++)
            {
                // The child must be at least 1 unit from the world origin; a NaN length also fails
                // here.
                if (!(child.LengthSquared >= 1)) return false;
                Vec3d outward = child.Normalized();
                MovementSolid childTangent;
                if (!MovementSolid.TryUpright(child, outward, 0, Vec3d.Zero, childSize, out childTangent)) return false;
                // Host X is projected onto the child's tangent plane, so the child's X axis
                // follows the host's.
                Vec3d childForward = host.AxisX - outward * Vec3d.Dot(host.AxisX, outward);
                // The float cast rounds the yaw to single precision.
                yaw = (float)(Math.Atan2(
                    -Vec3d.Dot(childForward, childTangent.AxisZ),
                    Vec3d.Dot(childForward, childTangent.AxisX)) * 180 / Math.PI);
                MovementSolid center;
                if (!MovementSolid.TryUpright(child, outward, yaw, new Vec3d(0, childSize.Y * .5, 0),
                    childSize, out center)) return false;

                double childMinimum = double.PositiveInfinity;
                // The three bits of sign pick the minus or plus half extent on each axis, giving
                // all 8 corners.
                for (int sign = 0; sign < 8; sign++)
                {
                    Vec3d corner = center.Center
                        + center.AxisX * ((sign & 1) == 0 ? -center.HalfExtents.X : center.HalfExtents.X)
                        + center.AxisY * ((sign & 2) == 0 ? -center.HalfExtents.Y : center.HalfExtents.Y)
                        + center.AxisZ * ((sign & 4) == 0 ? -center.HalfExtents.Z : center.HalfExtents.Z);
                    childMinimum = Math.Min(childMinimum, Vec3d.Dot(corner - host.Center, lateral));
                }
                // Positive when the child's nearest corner is still inside the host face plus
                // clearance; the step adds 1/4096 more so the next pass clears.
                double penetration = hostReach + LateralClearance - childMinimum;
                if (penetration <= 0) break;
                child += lateral * (penetration + 1.0 / 4096.0);
            }
            childOrigin = child; childYawDegrees = yaw;
            return Finite(childOrigin) && !double.IsNaN(childYawDegrees);
        }

        /// <summary>
        /// Puts a child outside the nearer side of a non-panel host, top-aligned, snapped along
        /// that side like StairsEdge; childSize.Z is always the outward depth.
        /// </summary>
        public static bool TryEntryEdge(Vec3d hostOrigin, Vec3d hostUp, double hostYawDegrees, Vec3d hostSize,
            Vec3d childSize, Vec3d aimed, out Vec3d childOrigin, out double childYawDegrees)
        {
            childOrigin = Vec3d.Zero; childYawDegrees = 0;
            MovementSolid host;
            if (!MovementSolid.TryUpright(hostOrigin, hostUp, hostYawDegrees, new Vec3d(0, hostSize.Y * .5, 0), hostSize, out host)
                || !Finite(aimed) || !Positive(childSize) || IsUprightPanel(hostSize)) return false;
            Vec3d relative = aimed - hostOrigin;
            double x = Vec3d.Dot(relative, host.AxisX), z = Vec3d.Dot(relative, host.AxisZ);
            double halfX = hostSize.X * .5, halfZ = hostSize.Z * .5;
            bool viaZ = halfZ - Math.Abs(z) <= halfX - Math.Abs(x);
            double edgeSign = Math.Sign((viaZ ? z : x) == 0 ? 1 : (viaZ ? z : x));
            double edgeHalf = viaZ ? halfX : halfZ, other = viaZ ? halfZ : halfX;
            if (childSize.X * .5 > edgeHalf) return false;
            double normal = edgeSign * (other + childSize.Z * .5);
            double grid = childSize.X * .5;
            double limit = edgeHalf - childSize.X * .5;
            double t = Math.Max(-limit, Math.Min(limit, Math.Round((viaZ ? x : z) / grid) * grid));
            double local = viaZ ? t : normal, lateral = viaZ ? normal : t;
            // Yaw turns the child to face back toward the host: 180 on the +Z side, 0 on -Z, -90
            // on +X and 90 on -X.
            double finalRot = viaZ ? (edgeSign > 0 ? 180 : 0) : (edgeSign > 0 ? -90 : 90);
            childOrigin = hostOrigin + host.AxisX * local + host.AxisY * (hostSize.Y - childSize.Y)
                + host.AxisZ * lateral;
            childYawDegrees = NormalizeDegrees(hostYawDegrees + finalRot);
            return Finite(childOrigin);
        }

        /// <summary>
        /// Wraps into [-180, 180): 190 gives -170 and -190 gives 170.
        /// </summary>
        static double NormalizeDegrees(double value) { return (((value + 180) % 360) + 360) % 360 - 180; }

        /// <summary>
        /// Lift that levels the child top with the host top plus step; a non-finite step counts as
        /// 0, so host Y 1, child Y 0.25 and step 0.1 give 0.85.
        /// </summary>
        public static double FoundationSideLift(Vec3d hostSize, Vec3d childSize, double step)
        {
            return hostSize.Y - childSize.Y + (double.IsNaN(step) || double.IsInfinity(step) ? 0 : step);
        }

        /// <summary>
        /// Checks run in order: no data, terrain poking above the slab top, a gap below deeper than
        /// 0.64, too few contact samples, else Supported.
        /// </summary>
        public static SideSlabTerrain ClassifySideSlabTerrain(double[] heights, double thickness)
        {
            if (heights == null || heights.Length == 0 || !(thickness > 0))
                return SideSlabTerrain.NoGround;
            double minimum = double.PositiveInfinity;
            double maximum = double.NegativeInfinity;
            int contact = 0;
            foreach (double height in heights)
            {
                if (double.IsNaN(height) || double.IsInfinity(height))
                    return SideSlabTerrain.NoGround;
                minimum = Math.Min(minimum, height);
                maximum = Math.Max(maximum, height);
                // A sample counts as contact when the ground is at least the face margin above the
                // slab bottom.
                if (height >= SideSlabFaceMargin) contact++;
            }
            if (maximum > thickness - SideSlabFaceMargin)
                return SideSlabTerrain.TerrainAboveTop;
            if (minimum < -(SideSlabSupportGap - SideSlabFaceMargin)) return SideSlabTerrain.SupportGap;
            // With 10 samples at least 3 must be in contact.
            if (contact < SideSlabContactFraction * heights.Length)
                return SideSlabTerrain.NoContact;
            return SideSlabTerrain.Supported;
        }

        /// <summary>
        /// Positive also demands finite values; NaN already fails the comparisons.
        /// </summary>
        static bool Positive(Vec3d v) { return v.X > 0 && v.Y > 0 && v.Z > 0 && Finite(v); }
        static bool Finite(Vec3d v) { return !double.IsNaN(v.X) && !double.IsNaN(v.Y) && !double.IsNaN(v.Z) && !double.IsInfinity(v.X) && !double.IsInfinity(v.Y) && !double.IsInfinity(v.Z); }
    }
}
