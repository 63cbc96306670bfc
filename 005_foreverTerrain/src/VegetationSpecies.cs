namespace forever.Terrain
{
    /// <summary>One catalogue row: where a species grows, how it looks and whether it blocks.
    /// Unset climate bounds are open; MaxSlope &lt;= 0 means no slope limit.</summary>
    public sealed class VegetationSpecies
    {
        public string Id = "";
        public VegetationLayer Layer;
        public string[] Meshes = new string[0];
        public double MinTemperature = double.NegativeInfinity;
        public double MaxTemperature = double.PositiveInfinity;
        public double MinMoisture = double.NegativeInfinity;
        public double MaxMoisture = double.PositiveInfinity;
        public float MinScale = 1f, MaxScale = 1f;
        public double MaxSlope;
        public float ColliderRadius, ColliderHeight;
        public float TintStrength;
        /// <summary>Base placement weight.</summary>
        public double Weight = 1d;
        /// <summary>Extra weight per unit of snow cover.</summary>
        public double SnowAffinity;
        public bool Pickable;
        /// <summary>False for rows that exist only where a player plants them.</summary>
        public bool Generated = true;
        /// <summary>Grows under water only.</summary>
        public bool Aquatic;
        public float ColorR, ColorG, ColorB;
        public float FruitRadius;
        public string CollisionProfile = "";
        /// <summary>ClimateBiomes ecology rule; null is unrestricted.</summary>
        public string? Ecology;

        public bool HasCollider => ColliderRadius > 0f;

        /// <summary>depth is the water level minus the ground: aquatic rows need the ground
        /// submerged, land rows need it dry.</summary>
        public bool SupportsWaterDepth(double depth) => Aquatic ? depth > 0d : depth < 0d;

        /// <summary>Placement weight for a climate: zero outside the temperature and moisture
        /// ranges, else the base weight plus snow affinity, scaled by the ecology's suitability.</summary>
        public double ClimateWeight(double temperature, double moisture, float snow)
        {
            if (!(temperature >= MinTemperature && temperature <= MaxTemperature
                && moisture >= MinMoisture && moisture <= MaxMoisture)) return 0d;
            return (Weight + SnowAffinity * snow) * ClimateBiomes.Suitability(Ecology!, temperature, moisture);
        }
    }
}
