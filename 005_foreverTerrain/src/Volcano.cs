/*
 * Immutable record of one placed volcano: its direction, kind, plate number, and cone and crater
 * sizes, all fixed when it is constructed.
 */
namespace forever.Terrain
{
    /// <summary>
    /// One placed volcano.
    /// </summary>
    public readonly struct Volcano
    {
        /// <summary>
        /// Stores each argument as given, without checking or deriving anything, so how the sizes
        /// relate to each other is left to the caller.
        /// </summary>
        public Volcano(Vec3d direction, VolcanoKind kind, int plate,
                       double height, double baseRadius, double craterRadius, double craterDepth)
        {
            Direction = direction;
            Kind = kind;
            Plate = plate;
            Height = height;
            BaseRadius = baseRadius;
            CraterRadius = craterRadius;
            CraterDepth = craterDepth;
        }

        public Vec3d Direction { get; }
        public VolcanoKind Kind { get; }
        public int Plate { get; }
        public double Height { get; }
        public double BaseRadius { get; }
        public double CraterRadius { get; }
        public double CraterDepth { get; }
    }
}
