namespace forever.Terrain
{
    /// <summary>Vegetation layers; the value indexes the catalogue's per-layer lists and
    /// spacing table, goes on the wire as a byte and into vegetation ids.</summary>
    public enum VegetationLayer : byte { Trees = 0, Bushes = 1, Rocks = 2, Details = 3, Grass = 4 }

    /// <summary>Liquid filling a basin; stored as a byte in the basin cache.</summary>
    public enum LiquidKind : byte { Water = 0, Lava = 1 }

    /// <summary>Water body classes from largest to smallest: up to InlandSea is salt, from
    /// LargeLake on a lake. Stored as a byte in the hydrology cache.</summary>
    public enum WaterBodyClass : byte { Ocean, MarginalSea, InlandSea, LargeLake, MediumLake, SmallLake, Pond }

    /// <summary>Relative motion across a plate boundary; None far from any boundary.</summary>
    public enum PlateBoundaryKind : byte { None, Convergent, Divergent, Transform }

    /// <summary>Per-instance vegetation override; the names are persisted by the server.</summary>
    public enum VegetationDeltaState : byte { Planted, Removed, Felled }

    public enum VegetationCollisionKind { None, SpeciesCapsule, TrunkCapsule, InscribedFootprint }

    public enum VegetationCapsuleSweepResult { Clear, OverlapAtSample, Indeterminate }

    /// <summary>Relief noise of a biome; Rolling is the default.</summary>
    public enum ReliefKind { Rolling, Hills, Ridged, Dunes, Mesa }

    public enum VolcanoKind { ContinentalArc, IslandArc }

    /// <summary>Where a creature moves and spawns (server kind catalogue: land, aquatic, amphibious).</summary>
    public enum CreatureHabitat { Land, Aquatic, Amphibious }

    /// <summary>Weather kinds; Cold and Haze are the names the environment effects read for
    /// Snow and Fog.</summary>
    public enum WeatherKind { Clear, Fair, Cloudy, Overcast, Fog, Drizzle, Rain, Thunderstorm, Snow, Cold = Snow, Haze = Fog }

    public enum NavigationStatus { Found, NoPath, GoalBlocked, OutOfRange, LimitReached }

    public enum TerrainMode { ProceduralPlanet }

    /// <summary>One plate boundary near a sample point, seen from plate A (the sample's own plate):
    /// Across is the distance to the boundary, Envelope its fading weight.</summary>
    public struct PlateEdge
    {
        public int PlateA, PlateB;
        public bool OceanicA, OceanicB;
        public double Across, Envelope, Convergence, Shear;
        public PlateBoundaryKind Kind;
    }

    /// <summary>Plate at a point: continental (+) or oceanic (-) crust blended across nearby
    /// boundaries, and the nearest boundary.</summary>
    public struct PlateSample
    {
        public int Plate;
        public double Crust;
        public PlateBoundaryKind BoundaryKind;
        public double BoundaryDistance;
    }

    public struct RegionWeight
    {
        public int Region;
        public double Weight;
        public double Distance;
    }

    public struct HydrologySample
    {
        public int Cell;
        public bool IsWater;
        public int Body;
        public WaterBodyClass Class;
        public double Height;
        public double Depth;
        public double ShoreDistance;
        public int Plate;
        public PlateBoundaryKind BoundaryKind;
        public double BoundaryDistance;
    }

    public struct VegetationObstacle
    {
        public Vec3d Position;
        public double Radius;
    }

    public struct BuoyancyState
    {
        public double Height, VerticalVelocity, Pitch, Roll;
        public bool Grounded;
    }
}
