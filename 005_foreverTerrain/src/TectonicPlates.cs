using System;

namespace forever.Terrain
{
    public sealed partial class TectonicPlates
    {
        /// <summary>
        /// Plate at a direction with the boundaries within <see cref="BoundaryWidth"/>, strongest
        /// first (as many as the span holds). Across is the arc from the warped direction to the
        /// bisector of the two sites, zero on the boundary from either side. Crust is +1
        /// continental / -1 oceanic, averaged with every plate whose site is nearly as close (by
        /// the gap in dot products, which both sides of a boundary share), so it has no step; the
        /// nearest boundary fills BoundaryKind/Distance. The result does not depend on the span.
        /// </summary>
        public PlateSample Sample(Vec3d direction, Span<PlateEdge> edges, out int edgeCount)
        {
            Vec3d dir = direction.Normalized();
            Vec3d warped = Warp(dir);
            int plate = PlateAt(dir);
            edgeCount = 0;
            double crust = oceanic[plate] ? -1.0 : 1.0, weights = 1.0, own = Vec3d.Dot(warped, sites[plate]);
            double nearest = double.PositiveInfinity;
            int nearestPlate = -1;
            for (int other = 0; other < sites.Length; other++)
            {
                if (other == plate) continue;
                double weight = 1.0 - PlanetTerrain.SmoothStep(0.0, 0.5 * BoundaryWidth / Radius, own - Vec3d.Dot(warped, sites[other]));
                crust += weight * (oceanic[other] ? -1.0 : 1.0);
                weights += weight;
                Vec3d normal = (sites[plate] - sites[other]).Normalized();
                double across = Radius * (0.5 * Math.PI - Acos(Vec3d.Dot(warped, normal)));
                if (across < nearest) { nearest = across; nearestPlate = other; }
                if (across >= BoundaryWidth) continue;
                double envelope = 1.0 - PlanetTerrain.SmoothStep(0.5 * BoundaryWidth, BoundaryWidth, across);
                InsertByStrength(edges, ref edgeCount, Edge(plate, other, dir, across, envelope), BoundaryWidth);
            }
            return new PlateSample
            {
                Plate = plate, Crust = crust / weights,
                BoundaryKind = nearestPlate >= 0 && nearest < BoundaryWidth
                    ? Edge(plate, nearestPlate, dir, nearest, 1.0).Kind : PlateBoundaryKind.None,
                BoundaryDistance = nearest,
            };
        }
    }
}
