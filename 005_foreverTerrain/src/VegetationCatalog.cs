/*
 * Builds the vegetation catalogue, which is an ordered list of species rows whose list positions
 * serve as species indices, plus per-layer index arrays that hold only rows marked Generated.
 * CreateDefault supplies the stock rows. CreateWithImportedDetails appends rows built from
 * validated ImportedNatureDetail records after those stock rows, so stock indices stay where they
 * were. Both factories end in the constructor, which does the per-layer grouping.
 * VegetationInstance records each placed plant with a short species index into this list, which is
 * why the factory caps the row count at what a short can address.
 */
using System;
using System.Collections.Generic;

namespace forever.Terrain
{
    /// <summary>
    /// The editable set of things that can grow. Species are a catalogue rather
    /// than hard-coded enum branches, so later artwork adds rows without changing
    /// the code.
    /// </summary>
    public sealed class VegetationCatalog
    {
        /// <summary>
        /// The mesh name used by the stock grass row.
        /// </summary>
        public const string PolytopeGrassMesh = "PolytopeNature/PT_Grass_02";

        /// <summary>
        /// Held in constructor order, so a row's position here is the species index stored in
        /// VegetationInstance.Species.
        /// </summary>
        private readonly List<VegetationSpecies> species;
        /// <summary>
        /// Indexed by (int)VegetationLayer; each inner array lists species indices for that layer
        /// in catalogue order.
        /// </summary>
        private readonly int[][] byLayer;

        /// <summary>Placement spacing per layer.</summary>
        public readonly double[] Spacing = new double[] { 6d, 4d, 8d, 6d, 1.6d };

        /// <summary>
        /// The entries are enumerated once into a private list, so later changes to the caller's
        /// collection do not reach the catalogue.
        /// </summary>
        public VegetationCatalog(IEnumerable<VegetationSpecies> entries)
        {
            species = new List<VegetationSpecies>(entries);
            // Five buckets, one per layer value; a row whose Layer casts outside 0..4 throws
            // IndexOutOfRangeException here.
            var lists = new List<int>[5];
            for (int i = 0; i < lists.Length; i++) lists[i] = new List<int>();
            for (int i = 0; i < species.Count; i++)
            {
                // Non-generated species stay in the catalogue so placements and
                // saved references bind, but never auto-receive placement weight.
                if (species[i].Generated) lists[(int)species[i].Layer].Add(i);
            }
            // A layer with no generated rows ends up as an empty array rather than null.
            byLayer = Array.ConvertAll(lists, (List<int> l) => l.ToArray());
        }

        public int Count => species.Count;

        /// <summary>
        /// Reaches every row, including non-generated ones that SpeciesOf leaves out.
        /// </summary>
        public VegetationSpecies this[int index] => species[index];

        /// <summary>Catalogued species belonging to one layer.</summary>
        public int[] SpeciesOf(VegetationLayer layer) => byLayer[(int)layer];

        /// <summary>Finds a species by stable id for proofs and tools.</summary>
        public int IndexOf(string id) => species.FindIndex((VegetationSpecies s) => s.Id == id);

        /// <summary>
        /// Adds verified imported nature rows to the stock catalogue.
        /// </summary>
        public static VegetationCatalog CreateWithImportedDetails(IEnumerable<ImportedNatureDetail> approvedDetails)
        {
            // Stock rows come first so their indices match a plain CreateDefault catalogue, and
            // imported rows take the indices after them.
            var entries = new List<VegetationSpecies>(CreateDefault().species);
            // The input is copied to a list because it is walked twice: first to validate and
            // count, then to build rows.
            var details = new List<ImportedNatureDetail>(approvedDetails ?? throw new ArgumentNullException(nameof(approvedDetails)));
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            // Seeded with the stock ids, so an imported key equal to a stock id such as "grass" is
            // rejected as a duplicate, just as two equal imported keys are.
            var keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (var entry in entries) keys.Add(entry.Id);
            // Every detail is validated and counted before any row is built, so a bad record
            // anywhere throws before the catalogue is changed.
            foreach (var detail in details)
            {
                detail.Validate();
                if (!keys.Add(detail.Key))
                    throw new ArgumentException("Duplicate imported nature key: " + detail.Key);
                string group = detail.Category + "/" + detail.Climate;
                counts.TryGetValue(group, out int count);
                // Counts rows per category/climate pair, for example "tree/temperate", so the
                // second pass can divide weight among them.
                counts[group] = count + 1;
            }
            foreach (var detail in details)
            {
                // flower, mushroom and deadwood fall through to Details; Validate has already
                // rejected any other category.
                var layer = detail.Category == "tree" || detail.Category == "palm" ? VegetationLayer.Trees
                    : detail.Category == "rock" ? VegetationLayer.Rocks
                    : detail.Category == "shrub" ? VegetationLayer.Bushes
                    : detail.Category == "grass" ? VegetationLayer.Grass : VegetationLayer.Details;
                var species = new VegetationSpecies
                {
                    Id = detail.Key, Meshes = new[] { detail.Key },
                    Layer = layer, Weight = 0.35d / counts[detail.Category + "/" + detail.Climate],
                    MinScale = 1f, MaxScale = 1f, MaxSlope = layer == VegetationLayer.Trees ? 30d : 40d,
                    TintStrength = 0f, Pickable = false
                };
                // Validate allows only these four climates, so every row matches one case and no
                // default branch is needed.
                switch (detail.Climate) {
                    case "temperate": species.MinTemperature = 3d; species.MaxTemperature = 26d; species.MinMoisture = 0.2d; break;
                    case "desert": species.MinTemperature = 16d; species.MaxMoisture = 0.3d; break;
                    // Winter rows give snow an affinity equal to their split weight, such as 0.35
                    // / 2 = 0.175 for a pair.
                    case "winter": species.MaxTemperature = 3d; species.SnowAffinity = species.Weight; break;
                    case "tropical": species.MinTemperature = 20d; species.MinMoisture = 0.5d; break;
                }
                // A null CollisionProfile on the detail falls back to LegacyAssignment, which is
                // chosen from the key and category.
                VegetationCollisionProfiles.ApplyImported(species, detail, detail.CollisionProfile ?? VegetationCollisionProfiles.LegacyAssignment(detail.Key, detail.Category));
                entries.Add(species);
            }
            // 32767 is short.MaxValue, the largest value VegetationInstance.Species can hold; with
            // at most 32767 rows the highest index is 32766.
            if (entries.Count > 32767)
                throw new ArgumentException("Vegetation species index exceeds the persisted short address.");
            return new VegetationCatalog(entries);
        }

        /// <summary>
        /// Builds numbered mesh names padded to two digits: Range("SpringTree", 1, 7) gives
        /// "SpringTree_01" through "SpringTree_07", seven names. When to is less than from - 1 the
        /// array length is negative and creation throws.
        /// </summary>
        private static string[] Range(string prefix, int from, int to)
        {
            var list = new string[to - from + 1];
            for (int i = from; i <= to; i++) list[i - from] = $"{prefix}_{i:00}";
            return list;
        }

        /// <summary>
        /// The stock catalogue.
        /// </summary>
        public static VegetationCatalog CreateDefault()
        {
            // Order matters: each row's position becomes its species index, so inserting or
            // reordering rows changes which row an existing index refers to.
            var entries = new[]
            {
                new VegetationSpecies
                {
                    Id = "deciduous", Layer = VegetationLayer.Trees,
                    Meshes = Range("SpringTree", 1, 7),
                    MinTemperature = 6d, MaxTemperature = 27d, MinMoisture = 0.25d,
                    MinScale = 0.75f, MaxScale = 1.3f, MaxSlope = 35d,
                    ColliderRadius = 0.35f, ColliderHeight = 4f, TintStrength = 0.6f
                },
                new VegetationSpecies
                {
                    Id = "autumn", Layer = VegetationLayer.Trees,
                    Meshes = Range("AutumnTree", 1, 6),
                    MinTemperature = -1d, MaxTemperature = 12d, Weight = 0.9d,
                    MinScale = 0.75f, MaxScale = 1.25f, MaxSlope = 35d,
                    ColliderRadius = 0.35f, ColliderHeight = 4f, TintStrength = 0.25f
                },
                new VegetationSpecies
                {
                    Id = "dry_autumn", Layer = VegetationLayer.Trees,
                    Meshes = Range("AutumnTree", 1, 6),
                    // A warmer, dry version of the autumn set: shorter and thinner.
                    MinTemperature = 12d, MaxTemperature = 30d, MaxMoisture = 0.4d,
                    Weight = 0.6d, MinScale = 0.6f, MaxScale = 1f, MaxSlope = 35d,
                    ColliderRadius = 0.3f, ColliderHeight = 3.5f, TintStrength = 0.35f
                },
                new VegetationSpecies
                {
                    Id = "winter", Layer = VegetationLayer.Trees,
                    Meshes = Range("WinterTree", 1, 6),
                    MaxTemperature = 2d, SnowAffinity = 3d,
                    MinScale = 0.7f, MaxScale = 1.2f, MaxSlope = 38d,
                    ColliderRadius = 0.35f, ColliderHeight = 4f, TintStrength = 0.1f
                },
                new VegetationSpecies
                {
                    Id = "bamboo", Layer = VegetationLayer.Trees,
                    Meshes = new[] { "Bamboos_01", "Bamboos_02", "Bamboo_01", "Bamboo_02" },
                    MinTemperature = 19d, MinMoisture = 0.55d, Weight = 0.7d,
                    MinScale = 0.9f, MaxScale = 1.6f, MaxSlope = 30d,
                    ColliderRadius = 0.45f, ColliderHeight = 3.5f, TintStrength = 0.4f
                },
                new VegetationSpecies
                {
                    Id = "bush", Layer = VegetationLayer.Bushes,
                    Meshes = Range("Bush", 1, 4),
                    MinTemperature = -6d, MinScale = 0.6f, MaxScale = 1.3f,
                    MaxSlope = 40d, TintStrength = 0.7f
                },
                new VegetationSpecies
                {
                    Id = "boulder", Layer = VegetationLayer.Rocks,
                    Meshes = new[] { "Rock_01", "Rock_06" },
                    Weight = 0.35d, MinScale = 0.8f, MaxScale = 2f, MaxSlope = 50d,
                    ColliderRadius = 0.85f, ColliderHeight = 1.4f, TintStrength = 0.2f
                },
                new VegetationSpecies
                {
                    Id = "stone", Layer = VegetationLayer.Rocks,
                    Meshes = new[] { "Rock_02", "Rock_04", "Rock_05" },
                    MinScale = 0.4f, MaxScale = 1f, MaxSlope = 55d, TintStrength = 0.2f
                },
                new VegetationSpecies
                {
                    Id = "mushroom", Layer = VegetationLayer.Details,
                    Meshes = Range("Mushroom", 2, 16),
                    MinTemperature = 2d, MaxTemperature = 28d, MinMoisture = 0.45d,
                    MinScale = 0.5f, MaxScale = 1f, TintStrength = 0f, Pickable = true
                },
                new VegetationSpecies
                {
                    Id = "branch", Layer = VegetationLayer.Details,
                    Meshes = new[] { "Branch_01", "Branch_02" },
                    MinScale = 0.7f, MaxScale = 1.3f, TintStrength = 0f, Pickable = true
                },
                new VegetationSpecies
                {
                    Id = "grass", Layer = VegetationLayer.Grass,
                    Meshes = new[] { PolytopeGrassMesh },
                    MinTemperature = -8d, MinScale = 0.6f, MaxScale = 1.3f, TintStrength = 1f
                },
                new VegetationSpecies
                {
                    // Never auto-placed: both fruit exist only where a player plants them.
                    Id = "apple", Layer = VegetationLayer.Details,
                    Meshes = new[] { "@fruit" }, Generated = false, Pickable = true,
                    MinScale = 0.85f, MaxScale = 1.15f, TintStrength = 0f,
                    ColorR = 0.82f, ColorG = 0.18f, ColorB = 0.16f, FruitRadius = 0.05f
                },
                new VegetationSpecies
                {
                    Id = "cherry", Layer = VegetationLayer.Details,
                    Meshes = new[] { "@fruit" }, Generated = false, Pickable = true,
                    MinScale = 0.85f, MaxScale = 1.15f, TintStrength = 0f,
                    ColorR = 0.62f, ColorG = 0.08f, ColorB = 0.16f, FruitRadius = 0.03f
                },
                new VegetationSpecies
                {
                    // Aquatic rows are meant for underwater placement only.
                    Id = "river_stone", Layer = VegetationLayer.Rocks,
                    Meshes = new[] { "Rock_02", "Rock_04", "Rock_05" },
                    Aquatic = true,
                    MinScale = 0.3f, MaxScale = 0.9f, MaxSlope = 55d, TintStrength = 0.1f
                },
                new VegetationSpecies
                {
                    Id = "water_weed", Layer = VegetationLayer.Grass,
                    Meshes = new[] { "@grass" }, Aquatic = true,
                    MinScale = 0.7f, MaxScale = 1.5f, TintStrength = 0f
                }
            };
            return WithBuiltInProfiles(entries);
        }

        /// <summary>
        /// For each row, picks a profile name by HasCollider and passes the row to
        /// VegetationCollisionProfiles.Validate, then hands the whole array to the constructor.
        /// </summary>
        private static VegetationCatalog WithBuiltInProfiles(VegetationSpecies[] entries)
        {
            foreach (VegetationSpecies entry in entries)
            {
                var candidate = entry;
                candidate.CollisionProfile = candidate.HasCollider ? "legacy-v1.species-capsule" : "none";
                VegetationCollisionProfiles.Validate(entry);
            }
            return new VegetationCatalog(entries);
        }
        /// <summary>
        /// One imported nature record. Key, Category and Climate pick the species row, the size and
        /// centre fields describe its bounded geometry, and CollisionProfile may be null to request
        /// the legacy assignment.
        /// </summary>
        public sealed class ImportedNatureDetail
        {
            public string Key;
            public string Category;
            public string Climate;
            public double CenterX;
            public double CenterZ;
            public double SizeX;
            public double SizeY;
            public double SizeZ;
            public double GroundMinY;
            public string CollisionProfile;
            /// <summary>
            /// Throws ArgumentException on the first failed rule and returns with no effect when
            /// the record is acceptable.
            /// </summary>
            public void Validate()
            {
                if (!TerrainDetailsDocument.IsImportedNatureKey(Key)) throw new ArgumentException("Expected a verified imported nature key.");
                // Together the nested conditions allow only lowercase ASCII letters, digits and
                // underscore; any other character throws.
                foreach (char c in Key)
                    if (c < 'a' || c > 'z') if (c < '0' || c > '9') if (c != '_') throw new ArgumentException("Invalid nature key.");
                // Only these eight categories are accepted; any other string, including null,
                // throws.
                if (Category != "tree" && Category != "palm" && Category != "rock" && Category != "shrub"
                    && Category != "grass" && Category != "flower" && Category != "mushroom" && Category != "deadwood")
                    throw new ArgumentException("Designer-only or unknown nature category.");
                if (Climate != "temperate" && Climate != "desert" && Climate != "winter" && Climate != "tropical")
                    throw new ArgumentException("Unknown nature climate.");
                // Runs before the range check because NaN compares false against every bound and
                // would otherwise pass it.
                foreach (double value in new[] { CenterX, CenterZ, SizeX, SizeY, SizeZ, GroundMinY })
                    if (double.IsNaN(value) || double.IsInfinity(value)) throw new ArgumentException("Non-finite nature geometry.");
                // Sizes must lie in (0, 100] and the centres and GroundMinY within ±100; for
                // example, SizeY = 0 or CenterX = -100.5 both throw.
                if (SizeX <= 0d || SizeY <= 0d || SizeZ <= 0d || SizeX > 100d || SizeY > 100d || SizeZ > 100d
                    || Math.Abs(CenterX) > 100d || Math.Abs(CenterZ) > 100d || Math.Abs(GroundMinY) > 100d)
                    throw new ArgumentException("Nature geometry is outside the bounded metre contract.");
            }
        }
    }

    /// <summary>One placed plant, baked once and never simulated.</summary>
    public struct VegetationInstance
    {
        /// <summary>World position; Y is already sampled from the terrain surface.</summary>
        public Vec3d Position;

        /// <summary>Radians, about world up.</summary>
        public float Yaw;

        /// <summary>Uniform scale applied to the species' base mesh size.</summary>
        public float Scale;

        /// <summary>Catalogue index of the species.</summary>
        public short Species;

        /// <summary>Which variant of the species' mesh group this plant uses.</summary>
        public byte Variant;

        /// <summary>
        /// The per-plant tint, 0..1 per channel.
        /// </summary>
        public float TintR;
        /// <summary>
        /// Same 0..1 per-channel convention as TintR.
        /// </summary>
        public float TintG;
        public float TintB;

        /// <summary>
        /// Compared with VegetationDelta.PlantedIndexBase by IsPlanted: values at or above it mark
        /// planted fruit, and values below it come from generation.
        /// </summary>
        public int Index;

        /// <summary>True for a fruit a player planted rather than one generated.</summary>
        public bool IsPlanted => Index >= VegetationDelta.PlantedIndexBase;
    }
}
