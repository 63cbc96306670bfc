using System;

namespace forever.Terrain
{
    /// <summary>A hydrologically connected body of water: class, area, depth statistics, shoreline and parent.</summary>
    public sealed class WaterBody
    {
        public int Id { get; internal set; }
        public WaterBodyClass Class { get; internal set; }
        /// <summary>
        /// This depends on enum order: every class up to InlandSea counts as salt, so reordering
        /// WaterBodyClass changes the result.
        /// </summary>
        public bool IsSalt { get { return Class <= WaterBodyClass.InlandSea; } }
        public int CellCount { get; internal set; }
        public double Area { get; internal set; }
        public double MeanDepth { get; internal set; }
        public double MaxDepth { get; internal set; }
        public Vec3d Centroid { get; internal set; }
        public double ShoreLength { get; internal set; }
        public double MaxShoreDistance { get; internal set; }
        /// <summary>Wind/wave fetch proxy ~ diameter of the equal-area disc: 2 sqrt(A/pi).</summary>
        public double Fetch { get { return 2.0 * Math.Sqrt(Area / Math.PI); } }
        /// <summary>Fraction of the body adjacent to open ocean.</summary>
        public double OceanicShare { get; internal set; }
        /// <summary>Enclosing body in the parent graph, -1 for root bodies.</summary>
        public int Parent { get; internal set; } = -1;
    }

    /// <summary>A connectivity strait between two bodies, with its width and a representative position.</summary>
    public sealed class Strait
    {
        public int BodyA { get; internal set; }
        public int BodyB { get; internal set; }
        public double Width { get; internal set; }
        public Vec3d Position { get; internal set; }
    }

    /// <summary>Hydrology parameters. Area thresholds are absolute (square metres) for the reference radius.</summary>
    public sealed class HydrologySettings
    {
        /// <summary>
        /// The defaults below equal ForRadius(ReferenceRadius).
        /// </summary>
        public const double ReferenceRadius = 97000.0;
        public double InlandSeaArea = 5.0e8;
        public double LargeLakeArea = 2.5e7;
        public double MediumLakeArea = 1.0e6;
        public double PondArea = 5.0e4;
        public double MarginalSeaArea = 5.0e8;
        public double MarginalSeaOceanShare = 0.05;
        public double StraitCells = 3.0;
        public double StraitRadiusFactor = 0.05;
        public double OceanicInlandSeaArea = 2.5e7;
        public double OceanicInlandSeaMinDepth = 20.0;
        public double EnclosureRadiusFactor = 0.5;
        public int EnclosureRays = 16;
        public double EnclosureThreshold = 0.6;
        public double EnclosureGrowThreshold = 0.45;
        public static HydrologySettings ForRadius(double radius)
        {
            // Area thresholds scale with the square of the radius relative to the reference world.
            if (!(radius > 0) || double.IsNaN(radius) || double.IsInfinity(radius))
                throw new ArgumentOutOfRangeException("radius", radius, "must be finite and positive");
            // Areas scale with radius squared. For example, radius 48500 gives scale .25 and
            // InlandSeaArea 1.25e8. Non-area settings keep their defaults.
            double scale = radius / ReferenceRadius; scale *= scale;
            return new HydrologySettings
            {
                InlandSeaArea = 5.0e8 * scale, LargeLakeArea = 2.5e7 * scale,
                MediumLakeArea = 1.0e6 * scale, PondArea = 5.0e4 * scale,
                MarginalSeaArea = 5.0e8 * scale, OceanicInlandSeaArea = 2.5e7 * scale
            };
        }
    }
}
