using System.Collections.Generic;

namespace forever.Terrain
{
    /// <summary>Result of a navigation query: status, path length, grid spacing,
    /// number of expanded cells and the waypoints.</summary>
    public sealed class NavigationPath
    {
        public NavigationStatus Status;
        public double Length;
        public double CellSize;
        /// <summary>
        /// Number of cells expanded by the search.
        /// </summary>
        public int Expanded;
        public readonly List<Vec3d> Waypoints = new List<Vec3d>();
    }

    public sealed class NavigationSettings
    {
        /// <summary>
        /// With the defaults, 192 cells at spacing 2.0 span 384 units per axis.
        /// </summary>
        public double CellSize = 2.0;
        public int MaxCellsPerAxis = 192;
        public double MaxRange = 300.0;
        public double Margin = 40.0;
        public double MaxSlopeDegrees = 40.0;
        public double SlopeCost = 3.0;
        public double AgentRadius = 0.5;
        public double WaterMargin = 0.2;
        public int MaxExpansions = 40000;
    }
}
