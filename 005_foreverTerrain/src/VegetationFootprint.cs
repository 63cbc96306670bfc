/*
 * Tests whether a circle of the given radius around (x, z) reaches a rectangle with half-sizes
 * halfX and halfZ centered at the origin; any height beyond 50 in magnitude counts as no overlap.
 */
using System;

namespace forever.Terrain
{
    public static class VegetationFootprint
    {
        public static bool Overlaps(
            double height, double x, double z,
            double halfX, double halfZ, double radius)
        {
            if (Math.Abs(height) > 50d)
            {
                return false;
            }
            double outsideX = Math.Max(0d, Math.Abs(x) - halfX);
            double outsideZ = Math.Max(0d, Math.Abs(z) - halfZ);
            return outsideX * outsideX + outsideZ * outsideZ <=
                radius * radius;
        }
    }
}
