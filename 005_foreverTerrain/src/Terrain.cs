/*
 * Describes terrain biomes as climate ranges plus terrain, color, layer and vegetation settings,
 * and resolves climate samples or water depths to indices into an ordered biome list. Definitions
 * come from the Land and Special helpers and are finished by chained WithLayers and WithVegetation
 * calls. The catalog constructor finds the five special ids and records the remaining non-water
 * biomes, in list order, as the land search order. ClassifyLand returns the first land biome whose
 * ranges all hold, and ClassifyWater picks a sea biome by fixed depth thresholds. Returned indices
 * work with the indexer and IndexOf.
 */
using System;
using System.Collections.Generic;

namespace forever.Terrain
{
    /// <summary>
    /// One biome: four half-open climate ranges [Min, Max) that decide matching, plus values read
    /// per biome, such as Uplift and Amplitude, which MaxLandRelief adds together.
    /// </summary>
    public sealed class BiomeDefinition
    {
        public string Id = "";
        public string Name = "";

        /// <summary>
        /// Each bound defaults to an infinity, so an unset side never excludes a finite input.
        /// </summary>
        public double MinTemperature = double.NegativeInfinity;
        public double MaxTemperature = double.PositiveInfinity;
        public double MinMoisture = double.NegativeInfinity;
        public double MaxMoisture = double.PositiveInfinity;
        public double MinContinental = double.NegativeInfinity;
        public double MaxContinental = double.PositiveInfinity;
        public double MinLandform = double.NegativeInfinity;
        public double MaxLandform = double.PositiveInfinity;

        public double Uplift;
        public double Amplitude;
        public double Wavelength = 200.0;
        public int Octaves = 5;
        public ReliefKind Relief;

        /// <summary>
        /// Color components default to 0.4, 0.6, 0.3, the same defaults the Land helper uses.
        /// </summary>
        public float R = 0.4f, G = 0.6f, B = 0.3f;
        public bool IsWater;
        public float Soil = 0f, Sand = 0f, Stone = 0f, Snow = 0f;
        public float TreeDensity;
        public float BushDensity = 0.3f;
        public float GrassDensity = 0.6f;

        /// <summary>
        /// Overwrites all four layer weights and returns the same instance, so calls can be chained
        /// straight after construction inside an array initializer.
        /// </summary>
        public BiomeDefinition WithLayers(float soil, float sand, float stone, float snow)
        {
            Soil = soil; Sand = sand; Stone = stone; Snow = snow;
            return this;
        }

        /// <summary>
        /// Overwrites all three densities and returns this instance for chaining, as with
        /// WithLayers.
        /// </summary>
        public BiomeDefinition WithVegetation(float trees, float bushes, float grass)
        {
            TreeDensity = trees; BushDensity = bushes; GrassDensity = grass;
            return this;
        }

        /// <summary>
        /// Lower bounds are inclusive and upper bounds exclusive, so touching ranges never both
        /// claim a boundary value. With temperature 14.0, a maxT of 14.0 fails and a minT of 14.0
        /// passes. A NaN input fails every comparison and so never matches, and +infinity fails
        /// even an unbounded upper side. Callers that leave out landform test it as 0.0, which is
        /// outside any range with minF above 0 or maxF at or below 0.
        /// </summary>
        public bool Matches(double temperature, double moisture, double continental, double landform = 0.0)
        {
            return landform >= MinLandform && landform < MaxLandform && temperature >= MinTemperature &&
                   temperature < MaxTemperature &&
                   moisture >= MinMoisture && moisture < MaxMoisture &&
                   continental >= MinContinental && continental < MaxContinental;
        }
    }

    /// <summary>
    /// Holds the biome list in the order given, so list positions are the indices that all lookups
    /// return.
    /// </summary>
    public sealed class BiomeCatalog
    {
        private readonly List<BiomeDefinition> biomes;
        /// <summary>
        /// Indices of the land biomes in list order. Because ClassifyLand returns the first match,
        /// this order is a priority order.
        /// </summary>
        private readonly int[] landOrder;

        /// <summary>
        /// Each special index stays -1 until the constructor finds its id. A catalog that is built
        /// successfully never leaves one of them at -1.
        /// </summary>
        public int CoastalSea { get; } = -1;
        public int Ocean { get; } = -1;
        public int DeepOcean { get; } = -1;
        public int Beach { get; } = -1;
        public int Rock { get; } = -1;

        /// <summary>
        /// The definitions are copied into a new list, but the list holds the same definition
        /// objects, so later changes to a definition show through the catalog.
        /// </summary>
        public BiomeCatalog(IEnumerable<BiomeDefinition> definitions)
        {
            biomes = new List<BiomeDefinition>(definitions);
            var land = new List<int>();
            for (int i = 0; i < biomes.Count; i++)
            {
                // A special id sets its index, and `continue` moves on to the next loop pass, so
                // beach and rock never enter the land order even though they are not water. If an
                // id appears twice, the later index replaces the earlier one.
                switch (biomes[i].Id)
                {
                    case "coastal_sea": CoastalSea = i; continue;
                    case "ocean": Ocean = i; continue;
                    case "deep_ocean": DeepOcean = i; continue;
                    case "beach": Beach = i; continue;
                    case "rock": Rock = i; continue;
                }
                // A water biome whose id is not special is neither land nor a special index, so
                // neither Classify method can return it.
                if (!biomes[i].IsWater) land.Add(i);
            }
            // Construction fails unless all five special ids are present and at least one land
            // biome exists. Because of this, ClassifyLand can always fall back to landOrder[0].
            if (CoastalSea < 0 || Ocean < 0 || DeepOcean < 0 || Beach < 0 || Rock < 0 || land.Count == 0)
                throw new ArgumentException(
                    "Catalog requires coastal_sea, ocean, deep_ocean, beach, rock and at least one land biome.");
            landOrder = land.ToArray();
        }

        public int Count => biomes.Count;
        public BiomeDefinition this[int index] => biomes[index];

        /// <summary>
        /// Returns the first biome with this id, or -1 if there is none.
        /// </summary>
        public int IndexOf(string id)
        {
            return biomes.FindIndex(b => b.Id == id);
        }

        /// <summary>
        /// The default definitions come first and the climate set is appended after them. Because
        /// of that, default land biomes come before the added ones in the search order and win
        /// wherever both match. A special id among the added definitions would replace the default
        /// index, while IndexOf would still find the default one first. The default catalog is
        /// fully built and checked first, and only its list is reused.
        /// </summary>
        internal static BiomeCatalog CreateWithClimateBiomes(bool temperaturePalette = false)
        {
            var combined = new List<BiomeDefinition>(CreateDefault().biomes);
            combined.AddRange(ClimateBiomes.Definitions(temperaturePalette));
            return new BiomeCatalog(combined);
        }

        /// <summary>
        /// The first pass returns the first land biome whose Matches holds. For example, with the
        /// default catalog, temperature 25, moisture 0.1, continental 0.5 and landform 0: mesa,
        /// badlands and the other landform-gated entries fail minF, salt_flat fails maxF -0.3, and
        /// cold_desert fails maxT 14. Desert (minT 14, maxM 0.22) is the first to match.
        /// </summary>
        public int ClassifyLand(double temperature, double moisture, double continental, double landform = 0.0)
        {
            for (int r = 0; r < landOrder.Length; r++)
                if (biomes[landOrder[r]].Matches(temperature, moisture, continental, landform))
                    return landOrder[r];
            // If nothing matches (for example, with NaN input), this returns the last land biome
            // whose MinLandform is not +infinity. Only when every land biome has that bound does
            // it return the first land biome.
            for (int r = landOrder.Length - 1; r >= 0; r--)
                if (!double.IsPositiveInfinity(biomes[landOrder[r]].MinLandform))
                    return landOrder[r];
            return landOrder[0];
        }

        /// <summary>
        /// The depth thresholds are fixed, and each upper limit is exclusive. Depth 19.9 gives
        /// CoastalSea, 20.0 gives Ocean, and 150.0 gives DeepOcean. Zero or negative depth gives
        /// CoastalSea, and NaN fails both tests and gives DeepOcean.
        /// </summary>
        public int ClassifyWater(double depthBelowSeaLevel)
        {
            if (depthBelowSeaLevel < 20.0) return CoastalSea;
            if (depthBelowSeaLevel < 150.0) return Ocean;
            return DeepOcean;
        }

        /// <summary>
        /// Largest Uplift + Amplitude over the land biomes, never below 0 because the running
        /// maximum starts there. Beach and rock are left out. For the default catalog, alpine gives
        /// 45 + 60 = 105, which is more than mountains at 90 and mesa at 85.
        /// </summary>
        public double MaxLandRelief()
        {
            double max = 0;
            foreach (int i in landOrder) max = Math.Max(max, biomes[i].Uplift + biomes[i].Amplitude);
            return max;
        }

        /// <summary>
        /// List order decides ClassifyLand results, because narrow entries placed early capture a
        /// point before broader ones further down are tested. temperate_forest sets no bounds, so
        /// it matches every finite input. The five special definitions have no ranges, so they rely
        /// on the constructor's id switch to keep them out of the land order.
        /// </summary>
        public static BiomeCatalog CreateDefault()
        {
            return new BiomeCatalog(new[]
            {
                Land("ice",          "Eis",
                    maxT: -16.0,
                    uplift: 12.0, amp: 10.0, wl: 260.0, relief: ReliefKind.Hills,
                    r: 0.92f, g: 0.95f, b: 0.98f).WithLayers(0f, 0f, 0.1f, 0.9f).WithVegetation(0f, 0f, 0f),
                Land("mesa",         "Tafelberge",
                    minT: 12.0, maxM: 0.4, minF: 0.55,
                    uplift: 25.0, amp: 60.0, wl: 700.0, oct: 3, relief: ReliefKind.Mesa,
                    r: 0.74f, g: 0.46f, b: 0.3f).WithLayers(0.03f, 0.3f, 0.6f, 0f).WithVegetation(0.01f, 0.08f, 0.1f),
                Land("alpine",       "Hochgebirge",
                    maxT: 2.0, minC: 0.85, minF: 0.4,
                    uplift: 45.0, amp: 60.0, wl: 520.0, oct: 7, relief: ReliefKind.Ridged,
                    r: 0.62f, g: 0.6f, b: 0.6f).WithLayers(0.05f, 0f, 0.55f, 0.4f).WithVegetation(0.02f, 0.05f, 0.1f),
                Land("mountains",    "Gebirge",
                    minC: 0.88, minF: 0.45,
                    uplift: 40.0, amp: 50.0, wl: 480.0, oct: 7, relief: ReliefKind.Ridged,
                    r: 0.48f, g: 0.45f, b: 0.4f).WithLayers(0.15f, 0f, 0.7f, 0f).WithVegetation(0.12f, 0.2f, 0.2f),
                Land("badlands",     "Badlands",
                    minT: 12.0, maxM: 0.35, minF: 0.25,
                    uplift: 6.0, amp: 24.0, wl: 150.0, oct: 6, relief: ReliefKind.Ridged,
                    r: 0.70f, g: 0.52f, b: 0.37f).WithLayers(0.02f, 0.3f, 0.5f, 0f).WithVegetation(0f, 0.04f, 0.04f),
                Land("plateau",      "Hochland",
                    minT: 0.0, minF: 0.55,
                    uplift: 30.0, amp: 28.0, wl: 900.0, oct: 4, relief: ReliefKind.Mesa,
                    r: 0.50f, g: 0.56f, b: 0.34f).WithLayers(0.2f, 0f, 0.15f, 0f).WithVegetation(0.15f, 0.35f, 0.8f),
                Land("cloud_forest", "Nebelwald",
                    minT: 14.0, minM: 0.6, minF: 0.25,
                    uplift: 18.0, amp: 28.0, wl: 260.0, oct: 6, relief: ReliefKind.Hills,
                    r: 0.12f, g: 0.38f, b: 0.24f).WithLayers(0.35f, 0f, 0.05f, 0f).WithVegetation(0.9f, 0.5f, 0.6f),
                Land("alpine_meadow","Almwiesen",
                    minT: -3.0, maxT: 8.0, minF: 0.25,
                    uplift: 22.0, amp: 26.0, wl: 300.0, oct: 6, relief: ReliefKind.Hills,
                    r: 0.46f, g: 0.62f, b: 0.36f).WithLayers(0.1f, 0f, 0.25f, 0f).WithVegetation(0.05f, 0.25f, 0.9f),
                Land("montane_forest","Bergwald",
                    minT: 5.0, minM: 0.5, minF: 0.25,
                    uplift: 14.0, amp: 30.0, wl: 280.0, oct: 6, relief: ReliefKind.Hills,
                    r: 0.18f, g: 0.44f, b: 0.22f).WithLayers(0.3f, 0f, 0.15f, 0f).WithVegetation(0.85f, 0.4f, 0.5f),
                Land("hill_grassland","Hügeliges Grasland",
                    minT: 4.0, maxM: 0.5, minF: 0.25,
                    uplift: 6.0, amp: 20.0, wl: 260.0, oct: 6, relief: ReliefKind.Hills,
                    r: 0.44f, g: 0.64f, b: 0.3f).WithLayers(0.1f, 0f, 0.05f, 0f).WithVegetation(0.06f, 0.2f, 1.0f),
                Land("dry_hills",    "Trockenhügel",
                    minT: 14.0, maxM: 0.5, minF: 0.25,
                    uplift: 6.0, amp: 18.0, wl: 220.0, oct: 6, relief: ReliefKind.Hills,
                    r: 0.68f, g: 0.60f, b: 0.38f).WithLayers(0.1f, 0.2f, 0.25f, 0f).WithVegetation(0.04f, 0.25f, 0.3f),
                Land("salt_flat",    "Salzpfanne",
                    minT: 14.0, maxM: 0.18, maxF: -0.3,
                    uplift: 0.5, amp: 0.4, wl: 300.0, oct: 3, relief: ReliefKind.Rolling,
                    r: 0.92f, g: 0.90f, b: 0.84f).WithLayers(0f, 0.9f, 0f, 0f).WithVegetation(0f, 0f, 0f),
                Land("cold_desert",  "Kältewüste",
                    minT: -3.0, maxT: 14.0, maxM: 0.2,
                    uplift: 3.0, amp: 7.0, wl: 200.0, oct: 5, relief: ReliefKind.Dunes,
                    r: 0.64f, g: 0.60f, b: 0.52f).WithLayers(0.05f, 0.5f, 0.45f, 0f).WithVegetation(0.005f, 0.06f, 0.08f),
                Land("bog",          "Hochmoor",
                    minT: -3.0, maxT: 6.0, minM: 0.55, maxF: -0.3,
                    uplift: 0.0, amp: 1.2, wl: 120.0, oct: 4, relief: ReliefKind.Rolling,
                    r: 0.40f, g: 0.36f, b: 0.30f).WithLayers(0.8f, 0f, 0f, 0f).WithVegetation(0.05f, 0.3f, 0.6f),
                Land("marsh",        "Marsch",
                    minT: 6.0, minM: 0.55, maxF: -0.35,
                    uplift: -0.5, amp: 0.8, wl: 110.0, oct: 4, relief: ReliefKind.Rolling,
                    r: 0.36f, g: 0.50f, b: 0.26f).WithLayers(0.6f, 0f, 0f, 0f).WithVegetation(0.15f, 0.45f, 0.9f),
                Land("heath",        "Heide",
                    minT: 3.0, maxT: 18.0, maxM: 0.55, minF: -0.3, maxF: 0.0,
                    uplift: 1.5, amp: 5.0, wl: 180.0, oct: 5, relief: ReliefKind.Rolling,
                    r: 0.52f, g: 0.42f, b: 0.46f).WithLayers(0.2f, 0.25f, 0.05f, 0f).WithVegetation(0.04f, 0.5f, 0.6f),
                Land("scrubland",    "Strauchland",
                    minT: 18.0, minM: 0.22, maxM: 0.42,
                    uplift: 2.0, amp: 5.0, wl: 200.0, oct: 5, relief: ReliefKind.Rolling,
                    r: 0.58f, g: 0.56f, b: 0.32f).WithLayers(0.2f, 0.25f, 0.05f, 0f).WithVegetation(0.03f, 0.7f, 0.4f),
                Land("seasonal_forest","Regenzeitwald",
                    minT: 20.0, minM: 0.4, maxM: 0.6,
                    uplift: 3.0, amp: 8.0, wl: 220.0, oct: 6, relief: ReliefKind.Hills,
                    r: 0.28f, g: 0.48f, b: 0.18f).WithLayers(0.3f, 0.05f, 0f, 0f).WithVegetation(0.7f, 0.4f, 0.6f),
                Land("plains",       "Flachland",
                    minT: 6.0, maxT: 24.0, minM: 0.25, maxM: 0.6, maxF: -0.35,
                    uplift: 0.5, amp: 0.9, wl: 400.0, oct: 4, relief: ReliefKind.Rolling,
                    r: 0.46f, g: 0.68f, b: 0.30f).WithLayers(0.05f, 0f, 0f, 0f).WithVegetation(0.08f, 0.2f, 1.0f),
                Land("highlands",    "Hügelland",
                    minC: 0.62, minF: 0.1,
                    uplift: 8.0, amp: 25.0, wl: 320.0, oct: 6, relief: ReliefKind.Hills,
                    r: 0.42f, g: 0.55f, b: 0.30f).WithLayers(0.25f, 0f, 0.1f, 0f).WithVegetation(0.3f, 0.35f, 0.7f),
                Land("frost_hills",  "Frosthügel",
                    minT: -16.0, maxT: -3.0, minF: 0.25,
                    uplift: 10.0, amp: 24.0, wl: 240.0, oct: 6, relief: ReliefKind.Hills,
                    r: 0.58f, g: 0.58f, b: 0.54f).WithLayers(0.1f, 0f, 0.4f, 0.3f).WithVegetation(0f, 0.05f, 0.2f),
                Land("tundra",       "Tundra",
                    maxT: -3.0,
                    uplift: 2.0, amp: 4.0, wl: 160.0, oct: 5, relief: ReliefKind.Rolling,
                    r: 0.60f, g: 0.62f, b: 0.52f).WithLayers(0.35f, 0f, 0.05f, 0.15f).WithVegetation(0.03f, 0.25f, 0.5f),
                Land("taiga",        "Taiga",
                    maxT: 4.0,
                    uplift: 3.0, amp: 8.0, wl: 200.0, oct: 6, relief: ReliefKind.Rolling,
                    r: 0.20f, g: 0.36f, b: 0.24f).WithLayers(0.45f, 0f, 0f, 0.05f).WithVegetation(0.75f, 0.3f, 0.4f),
                Land("cold_steppe",  "Kalte Steppe",
                    maxT: 10.0, maxM: 0.35,
                    uplift: 2.0, amp: 5.0, wl: 220.0, oct: 5, relief: ReliefKind.Rolling,
                    r: 0.62f, g: 0.62f, b: 0.40f).WithLayers(0.3f, 0.1f, 0.02f, 0f).WithVegetation(0.03f, 0.2f, 0.8f),
                Land("swamp",        "Sumpf",
                    minT: 5.0, minM: 0.8,
                    uplift: -1.0, amp: 1.5, wl: 90.0, oct: 4, relief: ReliefKind.Rolling,
                    r: 0.26f, g: 0.34f, b: 0.20f).WithLayers(0.7f, 0f, 0f, 0f).WithVegetation(0.35f, 0.5f, 0.7f),
                Land("desert",       "Wüste",
                    minT: 14.0, maxM: 0.22,
                    uplift: 3.0, amp: 6.0, wl: 80.0, oct: 5, relief: ReliefKind.Dunes,
                    r: 0.86f, g: 0.76f, b: 0.50f).WithLayers(0.03f, 0.95f, 0.02f, 0f).WithVegetation(0.005f, 0.06f, 0.05f),
                Land("tropical_rainforest","Tropischer Regenwald",
                    minT: 22.0, minM: 0.6,
                    uplift: 3.0, amp: 10.0, wl: 180.0, oct: 6, relief: ReliefKind.Hills,
                    r: 0.08f, g: 0.40f, b: 0.12f).WithLayers(0.35f, 0f, 0f, 0f).WithVegetation(0.95f, 0.6f, 0.5f),
                Land("savanna",      "Savanne",
                    minT: 20.0,
                    uplift: 2.0, amp: 4.0, wl: 240.0, oct: 5, relief: ReliefKind.Rolling,
                    r: 0.7f, g: 0.64f, b: 0.30f).WithLayers(0.25f, 0.15f, 0f, 0f).WithVegetation(0.08f, 0.3f, 0.9f),
                Land("mediterranean","Mediterran",
                    minT: 14.0, maxM: 0.5,
                    uplift: 4.0, amp: 12.0, wl: 260.0, oct: 6, relief: ReliefKind.Hills,
                    r: 0.55f, g: 0.56f, b: 0.32f).WithLayers(0.35f, 0.05f, 0.1f, 0f).WithVegetation(0.25f, 0.5f, 0.5f),
                Land("temperate_grassland","Grasland",
                    maxM: 0.45,
                    uplift: 1.0, amp: 3.0, wl: 150.0, oct: 6, relief: ReliefKind.Rolling,
                    r: 0.42f, g: 0.66f, b: 0.28f).WithLayers(0.05f, 0f, 0f, 0f).WithVegetation(0.04f, 0.15f, 1.0f),
                Land("temperate_rainforest","Gemäßigter Regenwald",
                    minM: 0.72,
                    uplift: 3.0, amp: 9.0, wl: 200.0, oct: 6, relief: ReliefKind.Hills,
                    r: 0.14f, g: 0.42f, b: 0.20f).WithLayers(0.35f, 0f, 0f, 0f).WithVegetation(0.9f, 0.5f, 0.6f),
                Land("temperate_forest","Laubwald",
                    uplift: 2.0, amp: 6.0, wl: 200.0, oct: 6, relief: ReliefKind.Rolling,
                    r: 0.24f, g: 0.50f, b: 0.20f).WithLayers(0.3f, 0f, 0f, 0f).WithVegetation(0.7f, 0.4f, 0.6f),

                // ---- Special biomes: excluded from climate classification.
                Special("beach",       "Küste",        false, 0.85f, 0.80f, 0.60f).WithLayers(0f, 1f, 0f, 0f).WithVegetation(0f, 0.04f, 0.05f),
                Special("rock",        "Fels",         false, 0.45f, 0.43f, 0.40f).WithLayers(0.05f, 0f, 0.95f, 0f).WithVegetation(0f, 0.05f, 0f),
                Special("coastal_sea", "Küstenmeer",   true,  0.55f, 0.62f, 0.52f).WithLayers(0.2f, 0.8f, 0f, 0f).WithVegetation(0f, 0f, 0f),
                Special("ocean",       "Ozean",        true,  0.35f, 0.40f, 0.38f).WithLayers(0.5f, 0.5f, 0f, 0f).WithVegetation(0f, 0f, 0f),
                Special("deep_ocean",  "Tiefsee",      true,  0.18f, 0.22f, 0.26f).WithLayers(0.8f, 0f, 0.2f, 0f).WithVegetation(0f, 0f, 0f),
            });
        }

        /// <summary>
        /// The parameters map one-to-one onto BiomeDefinition fields, and every omitted range side
        /// stays infinite. The default amp of 3 differs from the field default of 0, so a biome
        /// built here without amp still gets an amplitude of 3.
        /// </summary>
        private static BiomeDefinition Land(string id, string name, double minT = double.NegativeInfinity,
            double maxT = double.PositiveInfinity, double minM = double.NegativeInfinity,
            double maxM = double.PositiveInfinity, double minC = double.NegativeInfinity,
            double maxC = double.PositiveInfinity, double minF = double.NegativeInfinity,
            double maxF = double.PositiveInfinity, double uplift = 0, double amp = 3, double wl = 200,
            int oct = 5, ReliefKind relief = ReliefKind.Rolling, float r = 0.4f, float g = 0.6f, float b = 0.3f)
        {
            return new BiomeDefinition
            {
                Id = id, Name = name,
                MinTemperature = minT, MaxTemperature = maxT,
                MinMoisture = minM, MaxMoisture = maxM,
                MinContinental = minC, MaxContinental = maxC,
                MinLandform = minF, MaxLandform = maxF,
                Uplift = uplift, Amplitude = amp, Wavelength = wl, Octaves = oct, Relief = relief,
                R = r, G = g, B = b
            };
        }

        /// <summary>
        /// Sets only identity, the water flag and color. Climate bounds stay infinite, Uplift stays
        /// 0, and Wavelength and Octaves keep the field defaults of 200 and 5. Layers and
        /// vegetation are expected from chained calls.
        /// </summary>
        private static BiomeDefinition Special(string id, string name, bool water,
            float r, float g, float b)
        {
            return new BiomeDefinition
            {
                Id = id, Name = name, IsWater = water, Amplitude = 0, R = r, G = g, B = b
            };
        }
    }
}
