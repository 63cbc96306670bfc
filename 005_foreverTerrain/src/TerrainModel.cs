using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace forever.Terrain
{
    /// <summary>
    /// Deterministic plate partition of the sphere: warped nearest-site cells
    /// (seeds placed with a minimum separation, ownership through a 3D simplex
    /// warp) each carrying a rigid-body angular velocity and a continental or
    /// oceanic character drawn against a target surface-area fraction. Edge
    /// classification follows from the relative velocity of the two plates
    /// across their boundary.
    /// </summary>
    public sealed partial class TectonicPlates
    {
        /// <summary>
        /// Inclusive plate-count range for generation.
        /// </summary>
        public const int MinPlates = 4;
        public const int MaxPlates = 64;

        /// <summary>
        /// Low-frequency directional warp applied before the nearest-site query.
        /// </summary>
        const double WarpAmplitude = 0.12;
        const double WarpFrequency = 2.5;
        const int AreaSamples = 8192;

        readonly Vec3d[] sites;
        readonly Vec3d[] poles;
        readonly double[] spins;
        readonly bool[] oceanic;
        readonly double[] areaFraction;
        readonly SimplexNoise warpX;
        readonly SimplexNoise warpY;
        readonly SimplexNoise warpZ;

        public TectonicPlates(
            int seed,
            double radius,
            int plateCount = 0,
            double oceanFraction = 0.0,
            double boundaryWidth = 0.0)
        {
            Radius = radius;
            // Every random draw comes from this one stream in a fixed order, so moving or adding a
            // draw changes every layout produced from the same seed.
            var random = new SplitMix64(SplitMix64.Mix(seed, 0x7EC7));

            // A non-positive request picks twelve to twenty plates; any count is
            // clamped to the supported range.
            int plates = plateCount > 0
                ? plateCount
                : 12 + random.NextInt(9);
            // Explicit counts are clamped as well, so a request of 100 yields 64 plates.
            plates = Math.Max(MinPlates, Math.Min(MaxPlates, plates));
            // Explicit fractions are clamped to [0.05, 0.95]. The default falls in [0.60, 0.70).
            TargetOceanFraction = oceanFraction > 0.0
                ? Math.Min(0.95, Math.Max(0.05, oceanFraction))
                : 0.60 + 0.10 * random.NextDouble();
            // Non-positive values use the default width. Positive values are
            // explicit geometry.
            BoundaryWidth = boundaryWidth > 0.0
                ? boundaryWidth
                : DefaultBoundaryWidth(radius);

            // Distinct channel numbers keep the three warp axes from sharing one noise field while
            // staying fixed for a given seed.
            warpX = new SimplexNoise(seed, 300);
            warpY = new SimplexNoise(seed, 301);
            warpZ = new SimplexNoise(seed, 302);

            // Seed placement: a candidate closer than the minimum angle to an
            // existing site is rejected, until the attempt budget runs out.
            sites = new Vec3d[plates];
            // Half the angular spacing of equal-area cells. For 16 plates, sqrt(4π/16) ≈ 0.886
            // rad, so about 0.443 rad (25.4°).
            double minimumAngle = 0.5 * Math.Sqrt(4.0 * Math.PI / plates);
            int placed = 0;
            for (int attempt = 0; placed < plates; attempt++)
            {
                Vec3d candidate = RandomDirection(ref random);
                // After 20000 attempts every candidate is accepted, so the loop ends even when the
                // spacing cannot be met.
                bool accepted = attempt > 20000;
                if (!accepted)
                {
                    accepted = true;
                    // The comparison is strict, so a candidate exactly at the minimum angle is
                    // rejected.
                    for (int i = 0; i < placed && accepted; i++)
                        accepted = Vec3d.Dot(sites[i], candidate) < Math.Cos(minimumAngle);
                }
                if (accepted)
                    sites[placed++] = candidate;
            }

            poles = new Vec3d[plates];
            spins = new double[plates];
            for (int i = 0; i < plates; i++)
            {
                // Rotation poles are drawn independently of the sites, so a plate may spin about
                // any axis.
                poles[i] = RandomDirection(ref random);
                // Spin magnitude lies in [0.4, 1.0), with either sign equally likely.
                spins[i] = (0.4 + 0.6 * random.NextDouble())
                    * (random.NextDouble() < 0.5 ? -1.0 : 1.0);
            }

            // Area fractions from a Fibonacci lattice of equal-area sample
            // directions on the sphere.
            areaFraction = new double[plates];
            // The golden angle, about 2.39996 rad, spreads successive samples evenly in longitude.
            double increment = Math.PI * (3.0 - Math.Sqrt(5.0));
            for (int index = 0; index < AreaSamples; index++)
            {
                // Band centres evenly spaced in z cover equal areas, since sphere area is uniform
                // in z.
                double z = 1.0 - (index + 0.5) * 2.0 / AreaSamples;
                double ring = Math.Sqrt(Math.Max(0.0, 1.0 - z * z));
                double theta = increment * index;
                // This needs the sites and warp noise set up first, because PlateAt reads both.
                // Each sample adds 1/8192, so the fractions sum to about 1.
                areaFraction[PlateAt(new Vec3d(Math.Cos(theta) * ring, z,
                    Math.Sin(theta) * ring))] += 1.0 / AreaSamples;
            }

            // Oceanic assignment meets the requested surface fraction by adding
            // plates in a seeded random order until their accumulated area
            // fraction reaches the target (one plate always stays continental).
            oceanic = new bool[plates];
            int[] order = new int[plates];
            for (int i = 0; i < plates; i++) order[i] = i;
            // Fisher–Yates shuffle, drawn after the area pass so the order depends on the same
            // stream.
            for (int i = plates - 1; i > 0; i--)
            {
                int j = random.NextInt(i + 1);
                (order[i], order[j]) = (order[j], order[i]);
            }
            double accumulated = 0.0;
            int assigned = 0;
            foreach (int candidate in order)
            {
                // This caps oceanic plates at plates - 1.
                if (assigned >= plates - 1) break;
                // Cross the target by at most half a plate area: a plate that
                // would overshoot it by more than that is skipped even if the
                // accumulated total is still short.
                if (assigned > 0
                    && accumulated + 0.5 * areaFraction[candidate]
                    > TargetOceanFraction) continue;
                oceanic[candidate] = true;
                accumulated += areaFraction[candidate];
                assigned++;
            }
            // The result can differ from the target by up to about half a plate area, or more when
            // the first plate is large.
            OceanicPlateFraction = accumulated;
        }

        /// <summary>
        /// Boundary envelope width used when no explicit value is provided
        /// (about 10.8 deg of arc).
        /// </summary>
        public static double DefaultBoundaryWidth(double radius)
        {
            // Scaling by the radius makes this an arc length of fixed angle.
            return 0.18849555921538758 * radius;
        }

        public double Radius { get; }
        public int Count => sites.Length;
        /// <summary>Requested oceanic surface fraction for the surface-drawn plates.</summary>
        public double TargetOceanFraction { get; }
        /// <summary>Realised surface fraction belonging to oceanic plates.</summary>
        public double OceanicPlateFraction { get; }
        /// <summary>Blend distance on the sphere, in the units of the radius.</summary>
        public double BoundaryWidth { get; }

        public Vec3d Site(int plate) => sites[plate];
        public bool IsOceanic(int plate) => oceanic[plate];
        public double AreaFraction(int plate) => areaFraction[plate];

        /// <summary>Surface velocity of a plate at a point: rigid spin, v = omega x r_hat.</summary>
        public Vec3d Velocity(int plate, Vec3d direction)
        {
            // Velocity is on the unit sphere and not scaled by Radius. Its magnitude is
            // |spin|·sin(angle to pole), which is zero at the pole.
            return Vec3d.Cross(poles[plate], direction.Normalized())
                * spins[plate];
        }

        /// <summary>Plate whose site has the largest dot product with the warped
        /// direction.</summary>
        public int PlateAt(Vec3d direction)
        {
            // Warping before the nearest-site test makes cell borders wander. Because the test is
            // strict, ties go to the lower index.
            Vec3d warped = Warp(direction.Normalized());
            int best = 0;
            double bestDot = double.NegativeInfinity;
            for (int i = 0; i < sites.Length; i++)
            {
                double dot = Vec3d.Dot(warped, sites[i]);
                if (dot > bestDot)
                {
                    bestDot = dot;
                    best = i;
                }
            }
            return best;
        }

        public PlateSample Sample(Vec3d direction)
        {
            int overflow;
            // With an empty span no edge can be stored, so overflow carries no edges.
            return Sample(direction, Span<PlateEdge>.Empty, out overflow);
        }

        /// <summary>Inserts an edge keeping the span ordered by falling strength;
        /// the weakest edge drops out when the span is full.</summary>
        static void InsertByStrength(Span<PlateEdge> edges, ref int count, PlateEdge edge, double width)
        {
            // Envelope falls off linearly to zero at the boundary width. For example, envelope 1
            // at across = 0.5·width gives 0.5, and beyond the width the value is negative.
            double strength = edge.Envelope * (1.0 - Math.Abs(edge.Across) / width);
            int position = count;
            // Because the test is strict, a new edge goes after existing edges of equal strength.
            while (position > 0
                && edges[position - 1].Envelope * (1.0 - Math.Abs(edges[position - 1].Across) / width) < strength)
                position--;
            // The edge is weaker than every stored one and the span is full, so it is dropped. An
            // empty span always returns here.
            if (position >= edges.Length) return;
            // Shifts entries right. When the span is full, the last one is overwritten and lost.
            for (int i = Math.Min(count, edges.Length - 1); i > position; i--)
                edges[i] = edges[i - 1];
            edges[position] = edge;
            if (count < edges.Length) count++;
        }

        PlateEdge Edge(int plateA, int plateB, Vec3d direction, double across, double envelope)
        {
            Vec3d separation = sites[plateB] - sites[plateA];
            // The site separation is projected onto the tangent plane at the sample, giving a
            // normal that points from A's side toward B.
            Vec3d normal = separation - direction * Vec3d.Dot(direction, separation);
            double length = normal.Length;
            // Coincident or degenerate sites give a zero normal, so convergence becomes 0 and the
            // edge is classed as a transform.
            normal = length > 1e-12 ? normal / length : Vec3d.Zero;
            // Velocity of A relative to B.
            Vec3d relative = Velocity(plateA, direction) - Velocity(plateB, direction);
            // Positive when A moves toward B. Both terms are halved, so each is the per-plate
            // share.
            double convergence = 0.5 * Vec3d.Dot(relative, normal);
            double shear = 0.5 * (relative - normal * (2.0 * convergence)).Length;
            // Convergent or divergent needs |convergence| ≥ 0.15 and at least half the shear. For
            // example, convergence 0.2 with shear 0.5 gives 0.2 < 0.25, so the edge is a
            // transform.
            PlateBoundaryKind kind = Math.Abs(convergence) >= 0.15 && Math.Abs(convergence) >= 0.5 * shear
                ? (convergence > 0.0 ? PlateBoundaryKind.Convergent : PlateBoundaryKind.Divergent)
                : PlateBoundaryKind.Transform;
            return new PlateEdge {
                PlateA = plateA, PlateB = plateB,
                OceanicA = oceanic[plateA], OceanicB = oceanic[plateB],
                Across = across, Envelope = envelope,
                Convergence = convergence, Shear = shear, Kind = kind
            };
        }

        Vec3d Warp(Vec3d direction)
        {
            Vec3d scaled = direction * WarpFrequency;
            Vec3d offset = new Vec3d(
                warpX.Fbm(scaled, 2, 2.0, 0.5),
                warpY.Fbm(scaled, 2, 2.0, 0.5),
                warpZ.Fbm(scaled, 2, 2.0, 0.5));
            // Renormalising keeps the result on the unit sphere; the displacement is at most about
            // 0.12·|offset|.
            return (direction + offset * WarpAmplitude).Normalized();
        }

        static double Acos(double value)
        {
            // Clamping stops rounding in dot products just outside [-1, 1] from producing NaN.
            return Math.Acos(value < -1.0 ? -1.0 : value > 1.0 ? 1.0 : value);
        }

        static Vec3d RandomDirection(ref SplitMix64 random)
        {
            // Uniform z with uniform longitude gives directions uniform over the sphere.
            double z = 2.0 * random.NextDouble() - 1.0;
            double theta = 2.0 * Math.PI * random.NextDouble();
            double ring = Math.Sqrt(Math.Max(0.0, 1.0 - z * z));
            return new Vec3d(Math.Cos(theta) * ring, z, Math.Sin(theta) * ring);
        }
    }

    public sealed class TerrainDetailsDocument
    {
        public const string Name = "terrain-details";
        public const string Schema = "forever.terrain-details";
        public const int Version = 1;
        public string Json { get; }
        public string Hash { get; }
        public VegetationCatalog Catalog { get; }
        /// <summary>True when the document selects climate biomes (version 2 or later).</summary>
        public bool HasClimateBiomes { get; private set; }
        public bool HasTemperaturePalette { get; private set; }

        /// <summary>
        /// Empty version 1 baseline. FromVerifiedHandoff starts from it.
        /// </summary>
        public static string LegacyJson => new JObject { ["schema"] = Schema, ["version"] = 1,
            ["baseCatalog"] = "legacy-v1", ["details"] = new JArray() }.ToString(Formatting.None);
        TerrainDetailsDocument(string json,string hash,VegetationCatalog catalog) {
            Json=json;Hash=hash;Catalog=catalog;
        }
        public static bool IsImportedNatureKey(string key) {
            // Verified sources only, by exact key prefix.
            return !string.IsNullOrEmpty(key) && (
                key.StartsWith("craftpix_",StringComparison.Ordinal)
                || key.StartsWith("quaternius_nature_",StringComparison.Ordinal)
                || key.StartsWith("brokenvector_tree_",StringComparison.Ordinal)
                || key.StartsWith("godgoldfear_dead_tree_",StringComparison.Ordinal)
                || key.StartsWith("almighty_rock_",StringComparison.Ordinal));
        }
        public static string PrefabPath(string key) {
            if (!IsImportedNatureKey(key)) throw new ArgumentException("Unknown imported nature key.");
            // Only lowercase ASCII letters, digits and '_' are allowed, so a key cannot add
            // separators or dots to the prefab path.
            foreach(char character in key)
                if ((character<'a'||character>'z') && (character<'0'||character>'9') && character!='_')
                    throw new ArgumentException("Invalid imported nature key.");
            // craftpix keys map to their own folder; all other accepted prefixes share the second
            // one.
            return "assets/thirdparty/"+(key.StartsWith("craftpix_",StringComparison.Ordinal)
                ?"craftpix":"curatedb6")+"/generated/"+key+".prefab";
        }
        public static bool IsTerrainCandidate(JObject asset) {
            string key=asset.Value<string>("key"),category=asset.Value<string>("category");
            // A null or missing key is rejected first, before key.IndexOf is reached.
            if (!IsImportedNatureKey(key)||asset.Value<bool>("designerOnly")
                ||asset.Value<bool>("animated")||category=="mountain"
                ||category=="designer-prop"||category=="crop"||category=="aquatic-plant"
                ||key.IndexOf("road_stone",StringComparison.OrdinalIgnoreCase)>=0) return false;
            // Rock arches, climbing pillars and rock walls are landmarks, not
            // distributed surface details.
            if (key.StartsWith("almighty_rock_rockform_",StringComparison.Ordinal)
                || key.StartsWith("almighty_rock_rockwall_",StringComparison.Ordinal)) return false;
            // craftpix assets are accepted as surface details; other imported
            // sources must be explicitly marked as static land candidates.
            if (!key.StartsWith("craftpix_",StringComparison.Ordinal)
                && asset.Value<string>("terrainDisposition")!="static-land-candidate") return false;
            return true;
        }
        public static string ContentHash(string json) {
            // Lowercase hex of 64 characters. The ordinal comparison in Parse therefore needs a
            // lowercase expected hash.
            using(var sha=SHA256.Create()) return BitConverter.ToString(
                sha.ComputeHash(Encoding.UTF8.GetBytes(json))).Replace("-","").ToLowerInvariant();
        }
        public static TerrainDetailsDocument Parse(string json,string expectedHash) {
            // The hash covers the exact string, so any reformatting or reordering of properties
            // changes it. The limit is 1,048,576 characters.
            if(string.IsNullOrEmpty(json)||json.Length>1048576||string.IsNullOrEmpty(expectedHash)
                ||!string.Equals(ContentHash(json),expectedHash,StringComparison.Ordinal))
                throw new FormatException("Missing, oversized or hash-mismatched authoritative terrain details.");
            JObject o=JObject.Parse(json);
            int version=o.Value<int?>("version")??0;
            var details=o["details"] as JArray;
            if(o.Value<string>("schema")!=Schema||(version!=1&&version!=2&&version!=3)
                ||o.Value<string>("baseCatalog")!="legacy-v1"
                ||details==null||details.Count>1024)
                throw new FormatException("Unsupported terrain details schema.");
            var added=new List<VegetationCatalog.ImportedNatureDetail>();
            // Indices continue the default catalog. With N default entries, details must read N,
            // N+1, N+2 and so on, in document order.
            int expected=VegetationCatalog.CreateDefault().Count;
            foreach(JObject item in details) {
                if((item.Value<int?>("index")??-1)!=expected+added.Count)
                    throw new FormatException("Terrain detail indices must be explicit, contiguous and append-only.");
                var detail=item.ToObject<VegetationCatalog.ImportedNatureDetail>();
                detail.Validate(); added.Add(detail);
            }
            var catalog=VegetationCatalog.CreateWithImportedDetails(added);
            bool palette=false;
            // Biome fields are allowed only from version 2 on, and the palette only at version 3.
            if(version>=2) {
                // Version 2 and later require an explicit supported biome model
                // and selection.
                if(o.Value<string>("biomeModel")!="climate-ecotones-v1"
                    || !(o["biomeSelection"] is JArray selection))
                    throw new FormatException("Climate documents require an explicit supported biome selection.");
                ClimateBiomes.ValidateSelection(selection.ToObject<string[]>());
                if(version==3) {
                    if(o.Value<string>("biomePalette")!="temperature-colors-v1")
                        throw new FormatException("Unsupported explicit climate colour palette.");
                    palette=true;
                } else if(o["biomePalette"]!=null)
                    throw new FormatException("Temperature colours require an explicit version 3 migration.");
                ClimateBiomes.ConfigureVegetation(catalog,palette);
            } else if(o["biomeModel"]!=null||o["biomeSelection"]!=null
                ||o["biomePalette"]!=null)
                throw new FormatException("Biome selection requires an explicit version 2 migration.");
            return new TerrainDetailsDocument(json,expectedHash,catalog){
                HasClimateBiomes=version>=2,HasTemperaturePalette=palette};
        }
        /// <summary>Moves a climate document to version 3 with the given colour
        /// palette.</summary>
        public static string SelectClimatePalette(TerrainDetailsDocument current,string palette) {
            if(!current.HasClimateBiomes
                ||palette!="temperature-colors-v1")
                throw new FormatException("An explicit climate model and supported palette are required.");
            var o=JObject.Parse(current.Json);
            o["version"]=3;
            o["biomePalette"]=palette;
            string json=o.ToString(Formatting.None);
            // Reparsing validates the new document and throws before any invalid JSON is returned.
            Parse(json,ContentHash(json));
            return json;
        }
        public static string SelectClimateBiomes(TerrainDetailsDocument current,string model) {
            if(model!="climate-ecotones-v1")
                throw new FormatException("Unsupported explicit biome selection.");
            var o=JObject.Parse(current.Json);
            // An existing palette keeps version 3; otherwise the document becomes version 2,
            // including from version 1.
            o["version"]=current.HasTemperaturePalette?3:2;
            o["biomeModel"]=model;
            o["biomeSelection"]=new JArray(
                (object[])ClimateBiomes.Selection);
            string json=o.ToString(Formatting.None);
            Parse(json,ContentHash(json));
            return json;
        }
        /// <summary>Builds a document from the terrain candidates of a verified
        /// import handoff; incomplete render or geometry proof is rejected.</summary>
        public static string FromVerifiedHandoff(string handoffJson) {
            JObject h=JObject.Parse(handoffJson);
            var selected=new JArray();int index=VegetationCatalog.CreateDefault().Count;
            // A missing or non-array "assets" throws here.
            foreach(JObject asset in (JArray)h["assets"]) {
                string key=asset.Value<string>("key"),category=asset.Value<string>("category");
                if(!IsTerrainCandidate(asset)) continue;
                if(asset.Value<int>("gpuErrorPixels")!=0||asset.Value<int>("gpuForegroundPixels")<=0
                    ||asset["rootScale"].Value<double>("x")!=1.0||asset["rootScale"].Value<double>("y")!=1.0
                    ||asset["rootScale"].Value<double>("z")!=1.0)
                    throw new FormatException("Nature import geometry/render proof incomplete.");
                string runtimePrefab=asset.Value<string>("runtimePrefab");
                // runtimePrefab is optional. When present it must equal the derived path, and
                // PrefabPath throws on disallowed key characters.
                if(runtimePrefab!=null && runtimePrefab!=PrefabPath(key))
                    throw new FormatException("Nature runtime identity mismatch.");
                // PascalCase names match what Parse deserialises into ImportedNatureDetail.
                // Indices follow handoff order after the default catalog.
                selected.Add(new JObject{["index"]=index+selected.Count,["Key"]=key,["Category"]=category,["Climate"]=asset["climate"],
                    ["CenterX"]=asset["boundsCenter"]["x"],["CenterZ"]=asset["boundsCenter"]["z"],
                    ["SizeX"]=asset["boundsSize"]["x"],["SizeY"]=asset["boundsSize"]["y"],["SizeZ"]=asset["boundsSize"]["z"],
                    ["GroundMinY"]=asset["groundMinY"]});
                // Additive: the collision profile is copied only when the
                // handoff classifies the asset.
                if(asset["collisionProfile"]!=null)
                    ((JObject)selected[selected.Count-1])["CollisionProfile"]=asset["collisionProfile"];
            }
            // The output is always version 1 with no biome fields.
            var o=JObject.Parse(LegacyJson);o["details"]=selected;
            string json=o.ToString(Formatting.None);Parse(json,ContentHash(json));return json;
        }
        /// <summary>Appends only novel native terrain candidates; existing
        /// definitions must match exactly. There is deliberately no replacement
        /// until a versioned compatibility migration is specified.</summary>
        public static string AppendVerified(TerrainDetailsDocument current,string handoffJson) {
            var o=JObject.Parse(current.Json);
            var existing=(JArray)o["details"];
            var existingByKey=new Dictionary<string,JObject>(StringComparer.Ordinal);
            // Add throws on a duplicate key already in the document.
            foreach(JObject item in existing) existingByKey.Add(item.Value<string>("Key"),item);
            // Candidates go through the same filtering and proof checks. Their handoff indices are
            // replaced below.
            var candidates=(JArray)JObject.Parse(FromVerifiedHandoff(handoffJson))["details"];
            int index=VegetationCatalog.CreateDefault().Count;
            foreach(JObject candidate in candidates) {
                string key=candidate.Value<string>("Key");JObject found;
                if(existingByKey.TryGetValue(key,out found)) {
                    // The existing index is copied so the equality check ignores handoff
                    // numbering.
                    candidate["index"]=found["index"];
                    // The handoff may predate a classifier rule; never let it
                    // silently override (or falsely flag) a deliberate existing
                    // catalog definition -- only the legacy assignment is implicit.
                    if(found["CollisionProfile"]==null) {
                        string assigned=candidate.Value<string>("CollisionProfile");
                        // Only a profile equal to the legacy assignment is dropped; any other
                        // profile makes the comparison fail.
                        if(assigned!=null && assigned==VegetationCollisionProfiles.LegacyAssignment(key,candidate.Value<string>("Category")))
                            candidate.Remove("CollisionProfile");
                    }
                    if(!JToken.DeepEquals(found,candidate)) throw new FormatException("Existing nature definition must not be replaced: "+key);
                } else {
                    // existing.Count grows with each append, so new indices stay contiguous. With
                    // N defaults and 3 existing entries, the next index is N+3.
                    candidate["index"]=index+existing.Count;
                    existing.Add(candidate.DeepClone());
                }
            }
            // Version and biome fields of the current document are kept unchanged.
            string json=o.ToString(Formatting.None);
            Parse(json,ContentHash(json));return json;
        }
    }
}
