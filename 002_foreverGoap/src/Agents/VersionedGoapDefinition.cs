/*
 * Loads, validates and fingerprints a versioned GOAP catalog definition: one JSON document that
 * bundles the catalog's JSON files, an NPC threshold and hour policy and, for schema 3,
 * construction modules and optional stability profiles. The directory loaders gather the files,
 * pick the module and stability sources, build the document and pass its UTF-8 bytes to Parse, so
 * loaded and received definitions get the same validation and hashing. Parse checks size, strict
 * UTF-8, exact field sets, allowed file names, catalog contents and recipe references, then keeps
 * the exact bytes and their SHA-256 hash. NpcDefinitionPolicy holds the validated thresholds and
 * hours that both paths produce and serialize.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace forever.Goap.Agents
{
    /// <summary>
    /// Immutable once constructed, and every instance has passed the range checks, so callers can
    /// rely on thresholds in (0,1] and on ordered hours.
    /// </summary>
    public sealed class NpcDefinitionPolicy
    {
        public double HungryThreshold { get; }
        public double TiredThreshold { get; }
        public double LonelyThreshold { get; }
        public double DayStartHour { get; }
        public double NightStartHour { get; }
        public double WorkStartHour { get; }
        public double WorkEndHour { get; }

        public NpcDefinitionPolicy(double hungryThreshold = .55, double tiredThreshold = .15,
            double lonelyThreshold = .5, double dayStartHour = 6, double nightStartHour = 21,
            double workStartHour = 7, double workEndHour = 19)
        {
            // Thresholds must lie in (0,1], so zero, negatives and NaN fail. Day must start at or
            // after 0, night at or before 24, and day strictly before night, so 6 and 6 is
            // rejected.
            if (!Unit(hungryThreshold) || !Unit(tiredThreshold) || !Unit(lonelyThreshold) ||
                double.IsNaN(dayStartHour) || double.IsNaN(nightStartHour) ||
                dayStartHour < 0 || nightStartHour > 24 || dayStartHour >= nightStartHour)
                throw new ArgumentException("definition_policy_invalid");
            // Work end must be below 24, unlike night start, which may equal 24. Work start must
            // come strictly before work end.
            if (double.IsNaN(workStartHour) || double.IsNaN(workEndHour) ||
                workStartHour < 0 || workEndHour >= 24 || workStartHour >= workEndHour)
                throw new ArgumentException("definition_policy_invalid");
            WorkStartHour = workStartHour;
            WorkEndHour = workEndHour;
            HungryThreshold = hungryThreshold;
            TiredThreshold = tiredThreshold;
            LonelyThreshold = lonelyThreshold;
            DayStartHour = dayStartHour;
            NightStartHour = nightStartHour;
        }
        private static bool Unit(double x) { return !double.IsNaN(x) && x > 0 && x <= 1; }
        /// <summary>
        /// Night wraps midnight: with the defaults 6 and 21, hours 5.5 and 21 are night and 20.99
        /// is day. localHour has no range check, so 25 counts as night.
        /// </summary>
        public bool IsNight(double localHour)
        {
            return localHour < DayStartHour || localHour >= NightStartHour;
        }
        /// <summary>
        /// These key names must match the field list that ParsePolicy demands for schema 2 and
        /// above, because the loaders embed this object and Parse reads it back.
        /// </summary>
        internal JObject Json()
        {
            return new JObject { ["hungryThreshold"] = HungryThreshold,
                ["tiredThreshold"] = TiredThreshold, ["lonelyThreshold"] = LonelyThreshold,
                ["dayStartHour"] = DayStartHour, ["nightStartHour"] = NightStartHour,
                ["workStartHour"] = WorkStartHour, ["workEndHour"] = WorkEndHour };
        }
    }

    public sealed class VersionedGoapDefinition
    {
        public const string Family = "GOAP_CATALOG";
        /// <summary>
        /// Parse also accepts schema 1, which has no work hours.
        /// </summary>
        public const int Schema = 2;
        /// <summary>
        /// Used whenever construction modules are present, and Parse then requires a
        /// constructionModules root field.
        /// </summary>
        public const int ConstructionSchema = 3;
        public const string ConstructionCanonicalEncoding = "schema-3-json-v1";
        /// <summary>
        /// Upper bound on the encoded definition, checked in Parse before hashing; 786432 bytes is
        /// 768 KiB.
        /// </summary>
        public const int MaximumBytes = 786432;
        /// <summary>
        /// Validated file texts in ordinal key order, kept so CreateCatalog can rebuild the
        /// catalog.
        /// </summary>
        private readonly SortedDictionary<string, string> files;
        private readonly byte[] bytes;

        private VersionedGoapDefinition(SortedDictionary<string, string> files,
            NpcDefinitionPolicy policy, byte[] bytes, string hash, AgentCatalog parsed,
            int schema, ConstructionModuleCatalog constructionModules,
            ConstructionStabilityProfiles stabilityProfiles)
        {
            this.files = files;
            Policy = policy;
            this.bytes = bytes;
            SchemaVersion = schema;
            ConstructionModules = constructionModules;
            StabilityProfiles = stabilityProfiles;
            Hash = hash;
            // Only the version of the validated catalog is kept; the parsed catalog itself is not
            // stored.
            CatalogVersion = parsed.Version;
        }

        public string Hash { get; }
        public string CatalogVersion { get; }
        public int SchemaVersion { get; }
        public ConstructionModuleCatalog ConstructionModules { get; }
        public ConstructionStabilityProfiles StabilityProfiles { get; }
        public NpcDefinitionPolicy Policy { get; }
        /// <summary>
        /// Returns a copy so callers can't alter the bytes behind Hash.
        /// </summary>
        public byte[] Bytes { get { return (byte[])bytes.Clone(); } }

        /// <summary>
        /// Builds the catalog by parsing the stored file texts again and, for schema 3, projecting
        /// the construction modules into it, as Parse did during validation.
        /// </summary>
        public AgentCatalog CreateCatalog()
        {
            AgentCatalog catalog = AgentCatalog.Parse(files);
            if (ConstructionModules != null) ConstructionModules.Project(catalog);
            return catalog;
        }

        /// <summary>
        /// Uses modules only if the directory has construction_modules.json. A stability profiles
        /// file in the directory makes the load fail with structural_profile_opt_in_required.
        /// </summary>
        public static VersionedGoapDefinition LoadDirectory(string directory,
            NpcDefinitionPolicy policy = null)
        {
            return LoadDirectoryCore(directory, policy, false, false);
        }

        /// <summary>
        /// Falls back to the project-owned module catalog when the directory has no
        /// construction_modules.json, so the result is always schema 3.
        /// </summary>
        public static VersionedGoapDefinition LoadDirectoryWithConstructionModules(
            string directory, NpcDefinitionPolicy policy = null)
        {
            return LoadDirectoryCore(directory, policy, true, false);
        }

        /// <summary>
        /// Also requires construction_stability_profiles.json in the directory; if that file is
        /// missing, File.ReadAllText throws.
        /// </summary>
        public static VersionedGoapDefinition LoadDirectoryWithConstructionStability(
            string directory, NpcDefinitionPolicy policy = null)
        {
            return LoadDirectoryCore(directory, policy, true, true);
        }

        /// <summary>
        /// Modules come from moduleFile, and a construction_modules.json in the directory conflicts
        /// with it. Stability is included only when stabilityFile is given.
        /// </summary>
        public static VersionedGoapDefinition LoadDirectoryWithConstructionModuleFile(
            string directory, string moduleFile, string stabilityFile = null, NpcDefinitionPolicy policy = null)
        {
            if (string.IsNullOrWhiteSpace(moduleFile)) throw new ArgumentException("construction_catalog_file_missing");
            if (File.Exists(Path.Combine(directory, "construction_modules.json")))
                throw new ArgumentException("construction_catalog_source_ambiguous");
            return LoadDirectoryCore(directory, policy, true, stabilityFile != null,
                File.ReadAllText(moduleFile), stabilityFile == null ? null : File.ReadAllText(stabilityFile));
        }

        private static VersionedGoapDefinition LoadDirectoryCore(string directory, NpcDefinitionPolicy policy,
            bool projectModules, bool includeStability,
            string explicitModules = null, string explicitStability = null)
        {
            SortedDictionary<string, string> files = new SortedDictionary<string, string>(StringComparer.Ordinal);
            // Every required catalog file must exist, or File.ReadAllText throws.
            foreach (string name in AgentCatalog.Files)
                files.Add(name, File.ReadAllText(Path.Combine(directory, name)));
            foreach (string name in AgentCatalog.OptionalFiles)
            {
                if (File.Exists(Path.Combine(directory, name)))
                    files.Add(name, File.ReadAllText(Path.Combine(directory, name)));
            }
            // Applies only when there is no npc_runtime_policy.json; that file replaces any policy
            // argument.
            if (policy == null) policy = new NpcDefinitionPolicy();
            string modulePath = Path.Combine(directory, "construction_modules.json");
            // Module source order: explicit text, then the directory file, then the project-owned
            // catalog when projectModules is set. Otherwise there are no modules and the
            // definition stays schema 2.
            string sourceModules = explicitModules ?? (File.Exists(modulePath) ? File.ReadAllText(modulePath) :
                projectModules ? ConstructionModuleCatalog.ProjectOwnedJson() : null);
            // Parsed only to fail early on invalid module JSON; the result is discarded, and Parse
            // builds the catalog again from the embedded text.
            if (sourceModules != null) ConstructionModuleCatalog.Parse(sourceModules);
            string stabilityPath = Path.Combine(directory, "construction_stability_profiles.json");
            if (includeStability)
            {
                // Stability profiles depend on a module catalog, so they can't be added to a
                // schema 2 definition.
                if (sourceModules == null) throw new ArgumentException("structural_profile_definition_schema_invalid");
                if (explicitStability != null && File.Exists(stabilityPath)) throw new ArgumentException("structural_profile_source_ambiguous");
                // The profiles are stored as one more catalog file, which Parse allows only for
                // schema 3.
                files.Add("construction_stability_profiles.json", explicitStability ?? File.ReadAllText(stabilityPath));
            }
            else if (File.Exists(stabilityPath))
            {
                throw new InvalidOperationException("structural_profile_opt_in_required");
            }
            string runtimePath = Path.Combine(directory, "npc_runtime_policy.json");
            if (File.Exists(runtimePath))
            {
                string content = File.ReadAllText(runtimePath);
                // Duplicate keys are rejected only on the construction path; the schema 2 path
                // uses Newtonsoft's default duplicate handling.
                JObject value = sourceModules == null ? JObject.Parse(content) :
                    JObject.Parse(content, new JsonLoadSettings
                        { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
                if (sourceModules != null) Schema3JsonV1.RestorePolicyNumbers(value, content);
                // The file must hold exactly the seven policy fields, since ParsePolicy runs here
                // with the schema 2 rules.
                policy = ParsePolicy(value);
            }
            JObject definition = new JObject { ["schema"] = sourceModules == null ? Schema : ConstructionSchema,
                ["family"] = Family, ["files"] = JObject.FromObject(files),
                ["policy"] = policy.Json() };
            if (sourceModules != null) definition["constructionModules"] = JObject.Parse(sourceModules,
                new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
            // Schema 2 is written as compact Newtonsoft JSON and schema 3 through
            // Schema3JsonV1.SerializeDefinition. Either way the bytes pass through Parse, so
            // loaded definitions get the same checks and hash as received ones.
            return Parse(Encoding.UTF8.GetBytes(sourceModules == null ? definition.ToString(Formatting.None) :
                Schema3JsonV1.SerializeDefinition(definition, policy)));
        }

        public static VersionedGoapDefinition Parse(byte[] content)
        {
            // Null, empty or oversized input fails before any decoding.
            if (content == null || content.Length == 0 || content.Length > MaximumBytes)
                throw new ArgumentException("definition_size_invalid");
            try
            {
                // Copied first so the hashed, decoded and stored bytes can't change if the caller
                // reuses the array.
                byte[] copy = (byte[])content.Clone();
                using (SHA256 sha = SHA256.Create())
                {
                    // Lowercase hex SHA-256 of the exact bytes, 64 characters long; any byte
                    // difference, including whitespace, changes it.
                    string hash = BitConverter.ToString(sha.ComputeHash(copy)).Replace("-", "").ToLowerInvariant();
                    // The decoder throws on invalid UTF-8, and that DecoderFallbackException is
                    // reported as definition_json_invalid.
                    string source = new UTF8Encoding(false, true).GetString(copy);
                    // The raw root parts are kept so the construction modules and the schema 3
                    // policy are read from their original text.
                    Schema3JsonV1.RawParts rawParts = Schema3JsonV1.ExtractRootParts(source);
                    JObject root = JObject.Parse(source,
                        new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
                    JToken rootSchema = root["schema"];
                    // Only schema 3 allows constructionModules, and then requires it. Comparing as
                    // long avoids overflow on huge schema values.
                    if (rootSchema != null && rootSchema.Type == JTokenType.Integer && root.Value<long>("schema") == ConstructionSchema) Fields(root, "schema", "family", "files", "policy", "constructionModules");
                    else Fields(root, "schema", "family", "files", "policy");
                    // Runs after Fields, so a missing schema fails there first; a float such as
                    // 2.0 fails here.
                    if (root["schema"] == null || root["schema"].Type != JTokenType.Integer)
                        throw new ArgumentException("definition_schema_invalid");
                    int schema = root.Value<int>("schema");
                    if (schema != Schema && schema != 1 && schema != ConstructionSchema)
                        throw new ArgumentException("definition_schema_invalid");
                    // A JSON null for files or policy fails the pattern match.
                    if (root["family"] == null || root["family"].Type != JTokenType.String ||
                        root.Value<string>("family") != Family ||
                        !(root["files"] is JObject files) || !(root["policy"] is JObject policy))
                        throw new ArgumentException("definition_schema_invalid");
                    SortedDictionary<string, string> result = new SortedDictionary<string, string>(StringComparer.Ordinal);
                    HashSet<string> allowed = new HashSet<string>(AgentCatalog.Files.Concat(AgentCatalog.OptionalFiles), StringComparer.Ordinal);
                    if (schema == ConstructionSchema) allowed.Add("construction_stability_profiles.json");
                    foreach (JProperty property in files.Properties())
                    {
                        if (!allowed.Contains(property.Name) || property.Value.Type != JTokenType.String)
                            throw new ArgumentException("definition_catalog_file_invalid");
                        string value = property.Value.Value<string>();
                        // JObject.Parse throws unless the text is a JSON object, and the resulting
                        // JsonException becomes definition_json_invalid.
                        JObject.Parse(value); // detects structural invalid JSON
                        result.Add(property.Name, value);
                    }
                    if (AgentCatalog.Files.Any(name => !result.ContainsKey(name)))
                        throw new ArgumentException("definition_catalog_file_missing");
                    if (schema == ConstructionSchema) ConstructionLegacySchema.Validate(result);
                    AgentCatalog parsed = AgentCatalog.Parse(result);
                    if (parsed.Resources.Count == 0 || parsed.Jobs.Count == 0 || parsed.Recipes.Count == 0)
                        throw new ArgumentException("definition_catalog_empty");
                    foreach (RecipeDef recipe in parsed.Recipes)
                    {
                        // Reproduction recipes need no worker job; every other recipe must name an
                        // existing job. Outputs must be known resources, and SecondsPerCycle must
                        // be finite and not negative, so 0 passes.
                        if (string.IsNullOrEmpty(recipe.Id) ||
                            !recipe.IsReproduction && !parsed.Jobs.ContainsKey(recipe.WorkerJobId) ||
                            recipe.Outputs.Any(output => !parsed.Resources.ContainsKey(output)) ||
                            double.IsNaN(recipe.SecondsPerCycle) || double.IsInfinity(recipe.SecondsPerCycle) ||
                            recipe.SecondsPerCycle < 0)
                            throw new ArgumentException("definition_recipe_invalid");
                    }
                    ConstructionModuleCatalog modules = null;
                    if (schema == ConstructionSchema)
                    {
                        if (!(root["constructionModules"] is JObject) || rawParts.Construction == null || rawParts.Policy == null)
                            throw new ArgumentException("construction_catalog_schema_invalid");
                        // Catalog worksite and blueprint ids may not carry the
                        // construction.module. prefix; this is checked before the modules are
                        // projected into the parsed catalog.
                        if (parsed.Worksites.Keys.Concat(parsed.Blueprints.Keys).Any(id => id.StartsWith("construction.module.", StringComparison.Ordinal)))
                            throw new ArgumentException("construction_module_id_conflict");
                        modules = ConstructionModuleCatalog.Parse(rawParts.Construction);
                        modules.Project(parsed);
                        // Applied to the policy object before ParsePolicy reads it below.
                        Schema3JsonV1.RestorePolicyNumbers(policy, rawParts.Policy);
                    }
                    ConstructionStabilityProfiles stability = null;
                    if (result.TryGetValue("construction_stability_profiles.json", out string rawProfiles))
                    {
                        if (schema != ConstructionSchema || modules == null)
                            throw new ArgumentException("structural_profile_definition_schema_invalid");
                        // Profiles are parsed against the module catalog and this definition's
                        // hash.
                        stability = ConstructionStabilityProfiles.Parse(rawProfiles, modules, hash);
                    }
                    return new VersionedGoapDefinition(result, ParsePolicy(policy, schema), copy, hash, parsed, schema, modules, stability);
                }
            }
            catch (Exception exception) when (exception is JsonException ||
                exception is DecoderFallbackException || exception is InvalidCastException ||
                exception is KeyNotFoundException || exception is FormatException ||
                exception is OverflowException || exception is InvalidDataException)
            {
                throw new ArgumentException("definition_json_invalid", exception);
            }
        }

        /// <summary>
        /// Schema 1 policies have exactly five fields and get work hours 7 and 19. Later schemas
        /// need exactly seven fields.
        /// </summary>
        private static NpcDefinitionPolicy ParsePolicy(JObject policy, int schema = Schema)
        {
            if (schema == 1)
                Fields(policy, "hungryThreshold", "tiredThreshold", "lonelyThreshold",
                    "dayStartHour", "nightStartHour");
            else
                Fields(policy, "hungryThreshold", "tiredThreshold", "lonelyThreshold",
                    "dayStartHour", "nightStartHour", "workStartHour", "workEndHour");
            return new NpcDefinitionPolicy(Number(policy, "hungryThreshold"), Number(policy, "tiredThreshold"),
                Number(policy, "lonelyThreshold"), Number(policy, "dayStartHour"), Number(policy, "nightStartHour"),
                schema == 1 ? 7 : Number(policy, "workStartHour"), schema == 1 ? 19 : Number(policy, "workEndHour"));
        }

        /// <summary>
        /// The key set must equal names exactly, compared ordinally, so any extra or missing key
        /// throws. A key holding JSON null counts as present, because Newtonsoft returns a
        /// null-typed JValue, and the typed checks reject it later.
        /// </summary>
        private static void Fields(JObject value, params string[] names)
        {
            if (value.Properties().Any(p => !names.Contains(p.Name, StringComparer.Ordinal)) ||
                names.Any(n => value[n] == null)) throw new ArgumentException("definition_field_invalid");
        }
        private static double Number(JObject policy, string key)
        {
            // Integers and floats are accepted; strings, nulls and booleans fail. Range checks are
            // left to the NpcDefinitionPolicy constructor.
            if (!(policy[key] is JValue v) || v.Type != JTokenType.Float && v.Type != JTokenType.Integer)
                throw new ArgumentException("definition_policy_invalid");
            return v.Value<double>();
        }
    }
}
