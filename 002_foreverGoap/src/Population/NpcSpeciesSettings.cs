/*
 * Holds two NPC kind catalogs parsed from a versioned JSON settings document, and creates that
 * document from built-in defaults when the store does not have it. Parsing checks the version and
 * requires both catalogs to be present and non-empty. It also fills a default speed for local
 * mobs, rejects ids that differ only by case, and requires Goat, Sheep and Skeleton as non-flying
 * land kinds with the "bt" brain. A separate builder turns an asset handoff document into aquatic
 * kinds, but only when every listed fish passes animation and geometry checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using forever.Goap.Authority;
using forever.RuntimeSupport;
using Newtonsoft.Json.Linq;

namespace forever.Goap.Population
{
    /// <summary>Authoritative persisted species and their explicit editor import mapping.</summary>
    public sealed class NpcSpeciesSettings
    {
        /// <summary>
        /// Matched case-insensitively when LoadOrInitializeAsync looks the document up.
        /// </summary>
        public const string DocumentName = "npc-species";
        /// <summary>
        /// Parse rejects every other version, including a missing version field.
        /// </summary>
        public const int CurrentVersion = 1;
        /// <summary>
        /// Kinds in the catalog shape used below. Each entry sets weight, brain, habitat, speed,
        /// wander distance and clearance, and the aquatic entry also sets spawnHabitat,
        /// minWaterDepth and waterSurfaceOffset.
        /// </summary>
        public const string ImportedCreatureJson =
            "{\n" +
            "            \"kinds\": [\n" +
            "                { \"id\": \"m2m_fox\", \"entityType\": \"Fox\", \"bodyAsset\": \"m2m_fox\", \"weight\": 2,\n" +
            "                  \"brain\": \"bt\", \"habitat\": \"land\", \"speedFactor\": 0.24, \"wanderDistance\": 120, \"shoreClearance\": 2, \"agentRadius\": 2 },\n" +
            "                { \"id\": \"m2m_spider\", \"entityType\": \"Spider\", \"bodyAsset\": \"m2m_spider\", \"weight\": 2,\n" +
            "                  \"brain\": \"bt\", \"habitat\": \"land\", \"speedFactor\": 0.15, \"wanderDistance\": 80, \"shoreClearance\": 2, \"agentRadius\": 2 },\n" +
            "                { \"id\": \"m2m_snake\", \"entityType\": \"Snake\", \"bodyAsset\": \"m2m_snake\", \"weight\": 2,\n" +
            "                  \"brain\": \"bt\", \"habitat\": \"land\", \"speedFactor\": 0.12, \"wanderDistance\": 80, \"shoreClearance\": 2, \"agentRadius\": 2 },\n" +
            "                { \"id\": \"m2m_shark\", \"entityType\": \"Shark\", \"bodyAsset\": \"m2m_shark\", \"weight\": 2,\n" +
            "                  \"brain\": \"bt\", \"habitat\": \"aquatic\", \"spawnHabitat\": \"aquatic\",\n" +
            "                  \"speedFactor\": 0.35, \"wanderDistance\": 200,\n" +
            "                  \"minWaterDepth\": 5, \"waterSurfaceOffset\": -2.2, \"shoreClearance\": 4, \"agentRadius\": 4 },\n" +
            "                { \"id\": \"m2m_horse\", \"entityType\": \"Horse\", \"bodyAsset\": \"m2m_horse\", \"weight\": 2,\n" +
            "                  \"brain\": \"bt\", \"habitat\": \"land\", \"speedFactor\": 0.30, \"wanderDistance\": 150, \"shoreClearance\": 2, \"agentRadius\": 2 }\n" +
            "            ]}";
        public NpcKindCatalog NpcKinds { get; }
        public NpcKindCatalog LocalMobKinds { get; }
        /// <summary>
        /// Private, so instances exist only after Parse has validated both catalogs.
        /// </summary>
        private NpcSpeciesSettings(NpcKindCatalog npcKinds, NpcKindCatalog localMobKinds)
        {
            NpcKinds = npcKinds;
            LocalMobKinds = localMobKinds;
        }
        /// <summary>
        /// Compact JSON of version 1 with both default catalogs. LoadOrInitializeAsync saves
        /// exactly this text and hashes it.
        /// </summary>
        public static string InitialJson() =>
            new JObject
            {
                ["version"] = CurrentVersion,
                ["npcKinds"] = InitialNpcKinds(),
                ["localMobKinds"] = InitialLocalMobKinds(),
            }.ToString(Newtonsoft.Json.Formatting.None);
        /// <summary>
        /// Contains exactly the three ids Parse requires. Their speedFactor is the rounded form of
        /// the default Parse fills in when the field is absent.
        /// </summary>
        private static JObject InitialLocalMobKinds() =>
            JObject.Parse("""
                {
                "kinds": [
                    { "id": "Goat", "bodyAsset": "ursa_goat", "weight": 3, "habitat": "land", "speedFactor": 0.12857143 },
                    { "id": "Sheep", "bodyAsset": "ursa_sheep", "weight": 3, "habitat": "land", "speedFactor": 0.12857143 },
                    { "id": "Skeleton", "bodyAsset": "polytope_skeleton", "weight": 2, "habitat": "land", "speedFactor": 0.12857143 }
                ]}
                """);
        /// <summary>
        /// Each kind's weight is given in the kind's "weight" field. nameFormat uses a {name}
        /// placeholder, the dragon is the flying kind, and the trigger kind uses the "trigger"
        /// brain with a radius, a cooldown and message lines.
        /// </summary>
        private static JObject InitialNpcKinds() =>
            JObject.Parse("""
                {
                  "kinds": [
                    { "id": "wanderer", "entityType": "Wanderer", "weight": 50, "brain": "bt", "speedFactor": 0.22, "wanderDistance": 250 },
                    { "id": "zombie", "entityType": "Zombie", "bodyAsset": "polytope_zombie", "weight": 10, "brain": "bt", "speedFactor": 0.16, "wanderDistance": 150 },
                    { "id": "plague_doctor", "entityType": "PlagueDoctor", "bodyAsset": "polytope_plague_doctor", "weight": 5, "brain": "bt", "speedFactor": 0.20, "wanderDistance": 200 },
                    { "id": "priest", "entityType": "Priest", "bodyAsset": "polytope_priest", "weight": 5, "brain": "bt", "speedFactor": 0.20, "wanderDistance": 200 },
                    { "id": "named", "entityType": "Named", "weight": 12, "brain": "bt", "nameFormat": "{name} aus der Ferne", "speedFactor": 0.28, "wanderDistance": 400 },
                    { "id": "giant", "entityType": "Giant", "weight": 4, "brain": "bt", "nameFormat": "{name} der Riese", "scale": 4.5, "speedFactor": 0.28, "wanderDistance": 350, "roam": "world" },
                    { "id": "dragon", "entityType": "Dragon", "weight": 2, "brain": "bt", "nameFormat": "{name} der Drache", "scale": 4.5, "speedFactor": 1.0, "wanderDistance": 900, "movement": "fly", "flightAltitude": 60, "roam": "world" },
                    { "id": "trigger", "entityType": "EventTrigger", "weight": 12, "brain": "trigger", "triggerRadius": 20, "triggerCooldownSeconds": 600,
                      "triggerMessages": [
                        "Ein kalter Windhauch streift dich, obwohl sich kein Blatt bewegt.",
                        "Irgendwo in der Nähe knackt ein Ast. Du bist nicht allein.",
                        "Du findest alte Fußspuren, viel größer als deine eigenen.",
                        "Ein fernes Grollen rollt über das Land.",
                        "Für einen Moment glaubst du, leise Stimmen zu hören."
                      ] }
                  ]
                }
                """);
        /// <summary>
        /// For each fish type, exactly one animated asset with the derived key must exist; Single
        /// throws when there is none or more than one. That asset must pass the bundle, prefab, id,
        /// pixel, swim-clip, margin and scale checks, otherwise FormatException is thrown. Valid
        /// assets become aquatic kinds with weight 1 and speed 0.20, returned as a {"kinds": [...]}
        /// object.
        /// </summary>
        public static JObject VerifiedFishAdditions(string handoffJson)
        {
            JObject[] assets = ((JArray)JObject.Parse(handoffJson)["assets"]!)
                .OfType<JObject>().Where(a => a.Value<bool>("animated")).ToArray();
            // These four arrays are aligned by index, so the type at position i uses offsets[i],
            // depths[i] and radii[i].
            string[] types = ["dolphin", "fish1", "fish2", "fish3", "manta_ray", "shark", "whale"];
            double[] offsets = [-3, -1, -1, -0.8, -2.8, -4.2, -5.2];
            double[] depths = [5, 2, 2.2, 1.6, 6, 7, 15];
            double[] radii = [6, 3, 2, 1.5, 10, 10, 22];
            JArray kinds = [];
            for (int i = 0; i < types.Length; i++)
            {
                string key = "quaternius_fish_" + types[i];
                JObject asset = assets.Single(a => a.Value<string>("key") == key);
                // The swim proof needs a clip named "Armature|Swim" that is not a pose and has
                // curves, deformed vertices and a positive length. gpuErrorPixels must be exactly
                // 0, and a missing foreground count counts as 0.
                if (asset.Value<string>("bundle") != "characters_b6_fish"
                    || asset.Value<string>("runtimePrefab") !=
                        "assets/thirdparty/curatedb6/generated/" + key + ".prefab"
                    || !Guid.TryParse(asset.Value<string>("assetId"), out _)
                    || asset.Value<int?>("gpuErrorPixels") != 0 || (asset.Value<int?>("gpuForegroundPixels") ?? 0) <= 0
                    || asset["ownClipProofs"] is not JArray clips || !clips.OfType<JObject>().Any(c =>
                    c.Value<string>("name") == "Armature|Swim" && c.Value<bool?>("pose") == false && c.Value<int?>("curves") > 0 && c.Value<int?>("deformedVertices") > 0 && c.Value<double?>("length") > 0)) throw new FormatException("Verified source-local swimming proof missing for " + key);
                // Missing values become NaN, which fails the !(x >= 0) and !(x > 0) tests below.
                double submergence = asset.Value<double?>("minimumRootDepthToSubmerge") ?? double.NaN;
                double bed = asset.Value<double?>("minimumRootHeightAboveBed") ?? double.NaN;
                double radius = asset.Value<double?>("horizontalEnvelopeRadius") ?? double.NaN;
                // Each margin compares the profile with the asset. For the dolphin (offset −3,
                // depth 5, radius 6), submergence must be at most 2.75, bed height at most 1.6,
                // and envelope radius at most 5.5.
                if (!(submergence >= 0) || -offsets[i] - submergence < 0.25
                    || !(bed >= 0) || depths[i] + offsets[i] - bed < 0.40
                    || !(radius > 0) || radii[i] - radius < 0.50)
                    throw new FormatException("Fish geometry exceeds reviewed profile margins for " + key);
                // Each axis must be exactly 1; a missing rootScale yields null, which also throws.
                foreach (string axis in new[] { "x", "y", "z" }) if (asset["rootScale"]?.Value<double?>(axis) != 1)
                    throw new FormatException("Fish root must preserve proven unit-scale geometry.");
                kinds.Add(new JObject
                {
                    ["id"] = key, ["bodyAsset"] = key, ["entityType"] = types[i],
                    ["weight"] = 1, ["brain"] = "bt", ["habitat"] = "aquatic",
                    ["spawnHabitat"] = "aquatic", ["speedFactor"] = 0.20,
                    ["minWaterDepth"] = depths[i], ["waterSurfaceOffset"] = offsets[i],
                    ["shoreClearance"] = radii[i], ["agentRadius"] = radii[i],
                });
            }
            return new JObject { ["kinds"] = kinds };
        }

        /// <summary>
        /// Parses the whole document, reads both catalogs, then applies the cross-catalog and
        /// required-kind rules. Any violation throws FormatException.
        /// </summary>
        public static NpcSpeciesSettings Parse(string json)
        {
            JObject root = JObject.Parse(json);
            NpcKindCatalog ReadCatalog(string name)
            {
                if (root[name] is not JObject catalog || catalog["kinds"] is not JArray kinds || kinds.Count == 0)
                    throw new FormatException("Missing NPC species catalog: " + name);
                // Works on a clone, so filling in defaults does not change root.
                JObject normalized = (JObject)catalog.DeepClone();
                if (name == "localMobKinds")
                    foreach (JObject kind in (JArray)normalized["kinds"]!)
                        if (kind["speedFactor"] is null)
                            kind["speedFactor"] = 0.1285714285714286;
                // Re-serializes the normalized catalog so NpcKindCatalog.Parse sees the filled-in
                // values.
                NpcKindCatalog parsed = NpcKindCatalog.Parse(normalized.ToString(Newtonsoft.Json.Formatting.None));
                // Ids are compared ignoring case, so "Fox" and "fox" count as a duplicate.
                if (parsed.Kinds.Select(k => k.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() != parsed.Kinds.Count)
                    throw new FormatException("Duplicate NPC species id in " + name);
                return parsed;
            }
            // The version is checked before either catalog is read.
            if (root.Value<int?>("version") != CurrentVersion) throw new FormatException("Unsupported NPC species settings version.");
            NpcKindCatalog npcKinds = ReadCatalog("npcKinds"), localMobKinds = ReadCatalog("localMobKinds");
            // Every local mob must be a "bt", non-flying kind.
            if (localMobKinds.Kinds.Any(k => k.Flies || k.Brain != "bt"))
                throw new FormatException("Local creatures use the existing surface habitat mover, not GOAP towns or unaccepted flight.");
            foreach (string id in new[] { "Goat", "Sheep", "Skeleton" })
            {
                NpcKind kind = localMobKinds.Find(id) ?? throw new FormatException("Missing local mob habitat: " + id);
                // Both Habitat and SpawnHabitat must be "land" for each required local kind.
                if (kind.Habitat != "land" || kind.SpawnHabitat != "land") throw new FormatException(id + " must remain a land creature.");
            }
            return new NpcSpeciesSettings(npcKinds, localMobKinds);
        }
        /// <summary>
        /// An existing document is parsed as stored, and a parse error propagates without falling
        /// back to defaults. Otherwise the default JSON is saved and the content the store returns
        /// is parsed, so the result matches what was persisted.
        /// </summary>
        public static async Task<NpcSpeciesSettings> LoadOrInitializeAsync(
            BusinessCentralSettingsStore store, IReadOnlyList<SettingDocumentRecord> documents, CancellationToken cancellationToken)
        {
            SettingDocumentRecord? current = documents.FirstOrDefault(d => string.Equals(d.Name, DocumentName, StringComparison.OrdinalIgnoreCase));
            if (current is not null) return Parse(current.Content);
            string json = InitialJson();
            SettingDocumentRecord created = await store.SaveExactAsync(null, "SERVER", "", DocumentName, json,
                SettingsSync.Hash(json, 16384), "server-initial-profile-v1", cancellationToken).ConfigureAwait(false);
            return Parse(created.Content);
        }
    }
}
