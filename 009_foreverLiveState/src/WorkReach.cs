/*
 * Fixed reach distances for work actions. Site reach grows by a footprint radius computed from the
 * width and depth of the target.
 */
namespace forever.LiveState
{
    /// <summary>Work extents. Placement is not inflated by a target footprint.</summary>
    public static class WorkReach
    {
        public const double Placement = 8d;
        public const double SiteBase = 8d;

        public static double Site(double footprintRadius)
        {
            return SiteBase + footprintRadius;
        }

        public static double FootprintRadius(double sizeX, double sizeZ)
        {
            // Half of the rectangle's diagonal: sizes 6 and 8 give 5, so SiteFromSize returns 13.
            return System.Math.Sqrt((sizeX * sizeX) + (sizeZ * sizeZ)) * 0.5;
        }

        public static double SiteFromSize(double sizeX, double sizeZ)
        {
            return Site(FootprintRadius(sizeX, sizeZ));
        }
    }
}
