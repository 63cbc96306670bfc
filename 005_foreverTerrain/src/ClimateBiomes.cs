/*
 * Maps a temperature and moisture pair onto a three-by-four grid of twelve biomes, stored row by
 * row so that index / 4 is the temperature knot and index % 4 is the moisture knot. Interval finds
 * the grid cell and its two blend fractions. Weight, Mix and TreeDensity turn these into bilinear
 * weights on the cell's four corners, so surface, dominant biome and tree density change smoothly
 * across ecotones. ConfigureVegetation gives each species an ecology label, which Suitability
 * later scores against the climate.
 */
using System;
using System.Collections.Generic;

namespace forever.Terrain
{
    /// <summary>Continuous climate-ecotone biome set: three temperature and four moisture knots give
    /// exactly twelve bilinear surface/decoration and vegetation-suitability regimes.</summary>
    public static class ClimateBiomes
    {
        public const string Model = "climate-ecotones-v1";
        public const string TemperaturePalette = "temperature-colors-v1";
        /// <summary>
        /// Cold, temperate and hot rows of four, driest first. The trees, bushes, grasses and
        /// groundColors tables use the same index, so all five must stay in step.
        /// </summary>
        static readonly string[] ids = {
            "polar_semidesert","cold_grass_steppe","boreal_tundra_ecotone","boreal_woodland",
            "temperate_semidesert","dry_grass_steppe","forest_steppe_ecotone","mesic_woodland",
            "hot_semidesert","desert_savanna_ecotone","savanna_woodland_ecotone","humid_tropical_woodland"};
        static readonly double[] temperatures = { -8, 10, 28 };
        static readonly double[] moistures = { .08, .32, .55, .85 };
        static readonly float[] trees = { 0, .015f, .08f, .40f, .002f, .03f, .25f, .80f, .001f, .04f, .30f, .93f };
        static readonly float[] bushes = { .02f, .12f, .25f, .30f, .05f, .24f, .40f, .45f, .04f, .30f, .48f, .60f };
        static readonly float[] grasses = { .02f, .32f, .42f, .35f, .05f, .82f, .88f, .60f, .03f, .72f, .90f, .65f };
        static readonly float[,] groundColors = {
            {.68f,.66f,.60f},{.55f,.60f,.50f},{.38f,.54f,.49f},{.24f,.43f,.40f},
            {.73f,.63f,.43f},{.59f,.65f,.35f},{.36f,.58f,.29f},{.20f,.44f,.25f},
            {.86f,.66f,.36f},{.73f,.67f,.30f},{.47f,.60f,.23f},{.16f,.39f,.20f}
        };

        /// <summary>
        /// Returns a copy, so callers cannot change the internal table.
        /// </summary>
        public static string[] Selection { get { return (string[])ids.Clone(); } }
        public static int Count { get { return ids.Length; } }

        /// <summary>
        /// Accepts only the exact twelve ids in table order. A null or wrong-length array gets the
        /// first error; a mismatch at any position gets the second.
        /// </summary>
        public static void ValidateSelection(string[] selection)
        {
            if (selection == null || selection.Length != ids.Length)
                throw new FormatException("The explicit climate-ecotones-v1 selection must include its complete climate grid.");
            for (int i = 0; i < ids.Length; i++)
                if (selection[i] != ids[i])
                    throw new FormatException("Unknown, reordered or incomplete biome selection.");
        }

        public static IEnumerable<BiomeDefinition> Definitions(bool temperaturePalette = false)
        {
            for (int i = 0; i < ids.Length; i++)
            {
                // Moisture knot rescaled to 0, 1/3, 2/3 or 1. The default colours, soil and sand
                // depend only on it: the driest column gets R .74, soil .10 and sand .78, and the
                // wettest gets R .19, soil .35 and sand 0.
                float moisture = (i % 4) / 3.0f;
                yield return new BiomeDefinition
                {
                    Id = ids[i], Name = ids[i], Amplitude = 0, MinLandform = double.PositiveInfinity,
                    R = temperaturePalette ? groundColors[i,0] : .74f - .55f * moisture,
                    G = temperaturePalette ? groundColors[i,1] : .65f - .18f * moisture,
                    B = temperaturePalette ? groundColors[i,2] : .38f - .16f * moisture,
                    Soil = .10f + .25f * moisture, Sand = .78f * (1 - moisture) * (1 - moisture), Stone = .04f,
                    TreeDensity = trees[i], BushDensity = bushes[i], GrassDensity = grasses[i]
                };
            }
        }

        static void Interval(double value, double[] knots, out int index, out double fraction)
        {
            // Picks the knot pair around value and stays on the first or last pair outside the
            // range. Temperature 15 stops at index 1 (10..28), moisture .60 stops at index 2
            // (.55..85), and moisture .95 also ends at index 2.
            index = 0; while (index < knots.Length - 2 && value > knots[index + 1]) index++;
            fraction = VegetationScatter.SmoothStep(knots[index], knots[index + 1], value);
        }

        public static double Weight(int index, double temperature, double moisture)
        {
            if (index < 0 || index >= ids.Length || double.IsNaN(temperature) || double.IsNaN(moisture))
                throw new ArgumentOutOfRangeException("index");
            int temperatureIndex, moistureIndex; double temperatureFraction, moistureFraction;
            Interval(temperature, temperatures, out temperatureIndex, out temperatureFraction);
            Interval(moisture, moistures, out moistureIndex, out moistureFraction);
            int temperatureKnot = index / 4, moistureKnot = index % 4;
            // Only the four corners of the located cell get a nonzero weight. Because (1-f)+f is 1
            // on each axis, all twelve weights add to 1. Biome 6 (temperature knot 1, moisture
            // knot 2) at temperature 15 and moisture .60 gets (1-t)(1-m).
            double temperatureWeight = temperatureKnot == temperatureIndex ? 1 - temperatureFraction
                : temperatureKnot == temperatureIndex + 1 ? temperatureFraction : 0;
            double moistureWeight = moistureKnot == moistureIndex ? 1 - moistureFraction
                : moistureKnot == moistureIndex + 1 ? moistureFraction : 0;
            return temperatureWeight * moistureWeight;
        }

        internal static SurfaceMix Mix(BiomeCatalog catalog, double temperature, double moisture, out int dominant)
        {
            SurfaceMix mix = new SurfaceMix();
            // Climate biomes are taken as the last Count entries of the catalog, so the catalog
            // index is offset plus the grid index.
            int offset = catalog.Count - Count;
            // highest starts at -1, so the first corner always becomes dominant. A later corner
            // replaces it only with a strictly larger weight, so ties keep the earlier corner.
            dominant = offset; double highest = -1;
            int temperatureIndex, moistureIndex; double t, m;
            Interval(temperature, temperatures, out temperatureIndex, out t);
            Interval(moisture, moistures, out moistureIndex, out m);
            for (int a = 0; a < 2; a++) for (int b = 0; b < 2; b++)
            {
                // temperatureIndex 1 and moistureIndex 2 with a = 1 and b = 1 give 2*4+3 = 11.
                int local = (temperatureIndex + a) * 4 + moistureIndex + b;
                double weight = (a == 0 ? 1 - t : t) * (b == 0 ? 1 - m : m);
                mix.Add(catalog[offset + local], weight);
                if (weight > highest) { highest = weight; dominant = offset + local; }
            }
            return mix;
        }

        public static double TreeDensity(double temperature, double moisture)
        {
            double result = 0;
            // Blends the trees table bilinearly; each Weight call locates the cell again.
            for (int i = 0; i < Count; i++) result += Weight(i, temperature, moisture) * trees[i];
            return result;
        }

        public static double CanopyProbability(double forestMask, double treeDensity)
        {
            // With mask 1 the result is the density itself. With mask 0 it falls to the sparse
            // term .025*(.2+d)*min(1, 20d), which is 0 at d = 0; for example, d = .40 gives
            // .025*.6*1 = .015.
            return forestMask * treeDensity + (1 - forestMask) * .025 * (.2 + treeDensity)
                * Math.Min(1, treeDensity * 20);
        }

        internal static void ConfigureVegetation(VegetationCatalog catalog, bool temperaturePalette = false)
        {
            for (int i = 0; i < catalog.Count; i++)
            {
                VegetationSpecies species = catalog[i]; if (species.Aquatic) continue;
                string id = species.Id;
                // Rules are tried in order and the first match wins, so an id containing both
                // "cactus" and "dead" is arid. Species that match no rule keep the ecology they
                // already had.
                if (id.Contains("cactus")) species.Ecology = "arid";
                else if (id.Contains("palm") || id == "bamboo") species.Ecology = "warm_moist";
                else if (id.Contains("pinetree") || id == "winter") species.Ecology = "cool_woodland";
                else if (id.Contains("dead") || id == "branch") species.Ecology = "deadwood";
                else if (id.Contains("birch") || id.Contains("willow") || id == "deciduous" || id == "autumn") species.Ecology = "mesic";
                else if (species.Layer == VegetationLayer.Trees) species.Ecology = "woodland";
                else if (id.Contains("mushroom")) species.Ecology = "damp";
                if (temperaturePalette && TerrainDetailsDocument.IsImportedNatureKey(id)
                    && (species.Layer == VegetationLayer.Trees || species.Layer == VegetationLayer.Bushes
                        || species.Layer == VegetationLayer.Grass) && species.Ecology != "deadwood")
                    species.TintStrength = .45f;
                // Pine trees get a fixed temperature window and minimum moisture whatever their
                // ecology; their maximum moisture is left unchanged.
                if (id.Contains("pinetree")) { species.MinTemperature = -12; species.MaxTemperature = 20; species.MinMoisture = .25; }
                // Rocks, except snow and winter variants, are allowed in every climate.
                if (species.Layer == VegetationLayer.Rocks && !id.Contains("snow") && !id.Contains("winter"))
                {
                    species.MinTemperature = double.NegativeInfinity; species.MaxTemperature = double.PositiveInfinity;
                    species.MinMoisture = double.NegativeInfinity; species.MaxMoisture = double.PositiveInfinity;
                }
            }
            VegetationSpecies bambooSpecies = catalog[catalog.IndexOf("bamboo")];
            bambooSpecies.Meshes = new List<string>(bambooSpecies.Meshes) { "Bamboo_03" }.ToArray();
            VegetationSpecies mushroomSpecies = catalog[catalog.IndexOf("mushroom")];
            mushroomSpecies.Meshes = new List<string>(mushroomSpecies.Meshes) { "Mushroom_01" }.ToArray();
        }

        /// <summary>
        /// Scores ConfigureVegetation's labels as products of SmoothStep ramps over temperature t
        /// and moisture m. "deadwood" and any unknown label score 1.
        /// </summary>
        public static double Suitability(string ecology, double t, double m)
        {
            switch (ecology)
            {
                case "arid": return VegetationScatter.SmoothStep(6, 18, t)
                    * (1 - VegetationScatter.SmoothStep(.22, .45, m));
                case "warm_moist": return VegetationScatter.SmoothStep(12, 23, t)
                    * VegetationScatter.SmoothStep(.30, .60, m);
                case "cool_woodland": return (1 - VegetationScatter.SmoothStep(14, 25, t))
                    * VegetationScatter.SmoothStep(.22, .55, m);
                case "mesic": return VegetationScatter.SmoothStep(-5, 5, t)
                    * (1 - VegetationScatter.SmoothStep(26, 35, t)) * VegetationScatter.SmoothStep(.25, .55, m);
                case "woodland": return VegetationScatter.SmoothStep(.25, .60, m);
                case "damp": return VegetationScatter.SmoothStep(.45, .75, m);
                default: return 1;
            }
        }
    }
}
