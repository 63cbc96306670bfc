/*
 * Defines, validates, hashes and publishes catalogs of construction modules: fixed solid boxes
 * with named contact faces, each carrying material and tool costs and a work rate. There are two
 * source forms. Fixed catalogs are generated in code, use integer schema 1, and must match a known
 * hash for their id. Data-driven catalogs use a string schema, carry their own hash, and give
 * every module a visual. Parse checks every field strictly and returns an immutable catalog. Seal
 * stamps a content hash into a data source, Project registers modules into an AgentCatalog, and
 * ToClientView builds the protocol view. All hashing relies on the canonical writer at the end.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace forever.Goap.Agents
{
    /// <summary>Project-owned construction composition catalog. The definitions are fixed geometry and cost metadata.</summary>
    public sealed class ConstructionModuleCatalog
    {
        /// <summary>
        /// Written as the integer schema of the fixed sources, and the only integer schema Parse
        /// accepts.
        /// </summary>
        public const int FormatVersion = 1;
        /// <summary>
        /// These three ids are the only fixed catalog ids; TryGetFixedHash maps each one to its
        /// hash constant below.
        /// </summary>
        public const string LegacyV1CatalogId = "forever.fixed-construction.v1";
        public const string LegacyV2CatalogId = "forever.fixed-construction.v2";
        public const string CatalogId = "forever.fixed-construction.v3";
        /// <summary>
        /// ProjectOwnedJson and LegacyV2Json throw if the in-code source no longer hashes to its
        /// constant, so any edit to CreateProjectSource must be matched here. CurrentHash holds the
        /// same text as FixedV3Hash.
        /// </summary>
        public const string FixedV1Hash = "e8527179a1c349f8768767c1137204c9fbbffdb1c62676904c64fd866e4106a3";
        public const string FixedV2Hash = "01de6939ded189f27977ba05d313168ea18a67de491e5f7e7976322bf3410d20";
        public const string FixedV3Hash = "6eb3a89573da810c00433e8c62039a33553e1784a1b3af087564456622783763";
        public const string CurrentHash = "6eb3a89573da810c00433e8c62039a33553e1784a1b3af087564456622783763";
        /// <summary>
        /// Parse rejects any module id without this prefix; CreateProjectSource prepends it to
        /// every fixed id.
        /// </summary>
        public const string ComponentPrefix = "construction.module.";
        public const string SourceFile = "construction_modules.json";
        /// <summary>
        /// Parse and Seal both require this exact schema string for data catalogs.
        /// </summary>
        public const string DataSchema = "forever.construction-modules.v4";
        public const string DataCatalogPrefix = "forever.construction.";
        /// <summary>
        /// Caps the module count of a data catalog. The same value of 64 is also used as the
        /// required hash length, the texture length, and the maximum number of faces per contact
        /// list.
        /// </summary>
        public const int MaxDataModules = 64;
        /// <summary>
        /// Checked only for data catalogs; fixed modules are not validated against this list.
        /// </summary>
        public static readonly IReadOnlyCollection<string> Kinds = new ReadOnlyCollection<string>(new[]
        {"foundation","wall-solid","wall-door","wall-window","floor","stairs","roof-flat","roof-sloped","entry-steps"});
        /// <summary>
        /// Both sources are built once. They differ only in catalog id and in the resource key used
        /// for the door module's rope cost.
        /// </summary>
        static readonly JObject ProjectSource = CreateProjectSource(CatalogId, "PrimitiveRope");
        static readonly JObject LegacyV2Source = CreateProjectSource(LegacyV2CatalogId, "Rope");
        /// <summary>
        /// The fixed v3 catalog is parsed on first use. The fixed source has no visuals, so parsing
        /// it never touches this set again and cannot recurse.
        /// </summary>
        static readonly Lazy<IReadOnlyDictionary<string, ConstructionModuleDefinition>> ProjectModuleSet = new Lazy<IReadOnlyDictionary<string, ConstructionModuleDefinition>>(() => Parse(ProjectOwnedJson()).Modules);
        private readonly ReadOnlyDictionary<string, ConstructionModuleDefinition> modules;
        static IReadOnlyDictionary<string, ConstructionModuleDefinition> ProjectModules => ProjectModuleSet.Value;
        /// <summary>
        /// Takes over the dictionary from Parse, which uses a case-insensitive key comparer, and
        /// exposes it read-only.
        /// </summary>
        private ConstructionModuleCatalog(string id, string hash, Dictionary<string, ConstructionModuleDefinition> entries, bool dataDriven)
        { Id = id; Hash = hash; IsDataDriven = dataDriven; modules = new ReadOnlyDictionary<string, ConstructionModuleDefinition>(entries); }
        public string Id { get; } public string Hash { get; } public bool IsDataDriven { get; }
        public IReadOnlyDictionary<string, ConstructionModuleDefinition> Modules => modules;
        /// <summary>
        /// Returns null for fixed catalogs. Modules are sorted by id with an ordinal comparer, so
        /// the output order never depends on dictionary order.
        /// </summary>
        public forever.Goap.Protocol.ModuleCatalogView ToClientView()
        {
            // Converts faces while keeping their source order, which SameShape also depends on.
            List<forever.Goap.Protocol.ModuleFaceView> F(IEnumerable<ConstructionFace> faces) => faces.Select(f => new forever.Goap.Protocol.ModuleFaceView { Solid = f.Solid, Face = f.Face }).ToList();
            if (!IsDataDriven) return null;
            var value = new forever.Goap.Protocol.ModuleCatalogView { Id = Id, Hash = Hash };
            foreach (var m in modules.Values.OrderBy(m => m.Id, StringComparer.Ordinal)) {
                // Parse gives every data-driven module a visual, so this only fires if a
                // definition was built some other way.
                var visual = m.Visual ?? throw new InvalidOperationException("construction_module_visual_missing");
                value.Modules.Add(new forever.Goap.Protocol.ModuleView {
                    Id = m.Id, Kind = m.Kind, BoundsMin = V(m.BoundsMin), BoundsMax = V(m.BoundsMax),
                    Solids = m.Solids.Select(s => new forever.Goap.Protocol.ModuleSolidView { Id = s.Id, Center = V(s.Center), Size = V(s.Size), RotationX = s.RotationX, RotationY = s.RotationY, RotationZ = s.RotationZ, RotationW = s.RotationW }).ToList(),
                    TerrainFaces = F(m.TerrainSupportFaces), ModuleFaces = F(m.ModuleSupportFaces), HostFaces = F(m.HostFaces),
                    VisualComposition = visual.Composition ?? "", VisualAsset = visual.Asset ?? "", VisualManifest = visual.Manifest ?? "",
                    VisualPrefab = visual.Prefab ?? "", VisualVertices = visual.Vertices, VisualMesh = visual.Mesh ?? "",
                    VisualTexture = visual.Texture ?? "", VisualCenter = V(visual.SourceCenter), VisualSize = V(visual.SourceSize)
                });
            }
            return value;
        }
        /// <summary>
        /// The hash is checked over the source without contentHash. The property is then added to a
        /// clone so the shared ProjectSource stays unstamped, and compact canonical JSON is
        /// returned.
        /// </summary>
        public static string ProjectOwnedJson()
        {
            // Parse later accepts this text only if ComputeSourceHash of it also equals
            // FixedV3Hash.
            if (ComputeHash(ProjectSource) != FixedV3Hash) throw new InvalidOperationException("construction_catalog_compiled_source_mismatch");
            var source = (JObject)ProjectSource.DeepClone(); source["contentHash"] = FixedV3Hash; return SerializeCanonical(source);
        }
        public static string LegacyV2Json()
        {
            if (ComputeHash(LegacyV2Source) != FixedV2Hash) throw new InvalidOperationException("construction_catalog_compiled_source_mismatch");
            var source = (JObject)LegacyV2Source.DeepClone(); source["contentHash"] = FixedV2Hash; return SerializeCanonical(source);
        }
        /// <summary>
        /// Ids are compared case-sensitively. An unknown id yields an empty hash and false.
        /// </summary>
        public static bool TryGetFixedHash(string catalogId, out string hash) { hash = catalogId == LegacyV1CatalogId ? FixedV1Hash : catalogId == LegacyV2CatalogId ? FixedV2Hash : catalogId == CatalogId ? FixedV3Hash : ""; return hash.Length != 0; }
        public static ConstructionModuleCatalog FromSource(string rawSource) => Parse(rawSource);

        /// <summary>
        /// The schema's JSON type decides the path: a string means a data catalog, anything else
        /// must be the integer 1. Both paths require exactly the four top-level fields, and
        /// duplicate property names are rejected while parsing.
        /// </summary>
        internal static ConstructionModuleCatalog Parse(string rawSource)
        {
            var sourceHash = ComputeSourceHash(rawSource);
            var root = JObject.Parse(rawSource, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
            bool data = root["schema"]?.Type == JTokenType.String;
            if (data) { Fields(root, "schema", "id", "modules", "contentHash"); if (root.Value<string>("schema") != DataSchema) throw new ArgumentException("construction_catalog_schema_invalid"); }
            else { Fields(root, "schema", "id", "modules", "contentHash"); if (root["schema"]?.Type != JTokenType.Integer || root.Value<int>("schema") != 1) throw new ArgumentException("construction_catalog_schema_invalid"); }
            if (root["id"]?.Type != JTokenType.String || root["contentHash"]?.Type != JTokenType.String) throw new ArgumentException("construction_catalog_schema_invalid");
            var id = root.Value<string>("id"); string expected;
            // A data catalog is checked only against its own computed hash. A fixed catalog must
            // match the constant for its id, so an edited fixed source fails even when its
            // contentHash is recomputed.
            if (data) { if (!IsDataCatalogId(id)) throw new ArgumentException("construction_catalog_id_invalid"); expected = sourceHash; }
            else if (!TryGetFixedHash(id, out expected)) throw new ArgumentException("construction_catalog_schema_invalid");
            var declared = root.Value<string>("contentHash");
            // For example, a data source produced by Seal passes only if ComputeSourceHash of the
            // sealed text reproduces the contentHash that Seal wrote.
            if (declared.Length != MaxDataModules || declared != sourceHash || declared != expected) throw new ArgumentException("construction_catalog_hash_mismatch");
            // Data catalogs may hold 1 to 64 modules; fixed catalogs may hold 1 to 32.
            var modules = ArrayValue(root["modules"], 1, data ? MaxDataModules : 32);
            var result = new Dictionary<string, ConstructionModuleDefinition>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in modules) {
                var module = Object(raw);
                if (data) Fields(module, "id", "kind", "secondsPerResourceUnit", "materials", "tools", "solids", "contacts", "visual");
                else Fields(module, "id", "kind", "secondsPerResourceUnit", "materials", "tools", "solids", "contacts");
                var moduleId = Text(module["id"]); var kind = Text(module["kind"]);
                // Ids may use only lowercase ASCII letters, digits, '-' and '.', so the
                // case-insensitive dictionary never meets two ids that differ only in case.
                if (!moduleId.StartsWith(ComponentPrefix, StringComparison.Ordinal) || moduleId.Length > 128 || moduleId.Any(ch => !((ch is >= 'a' and <= 'z') || (ch is >= '0' and <= '9') || ch is '-' or '.'))) throw new ArgumentException("construction_module_id_invalid");
                if (data && !Kinds.Contains(kind)) throw new ArgumentException("construction_module_kind_invalid");
                // Work time must lie in the range (0, 86400] seconds.
                double work = Number(module["secondsPerResourceUnit"]); if (work <= 0 || work > 86400) throw new ArgumentException("construction_module_work_invalid");
                var materials = new List<ConstructionMaterial>(); var materialKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Each module needs 1 to 32 materials. Keys must be unique ignoring case, and each
                // amount must be a JSON integer from 1 to 100000.
                foreach (var rawMaterial in ArrayValue(module["materials"], 1, 32)) { var m = Object(rawMaterial); Fields(m, "key", "amount"); var key = Text(m["key"]); if (m["amount"]?.Type != JTokenType.Integer || !materialKeys.Add(key)) throw new ArgumentException("construction_module_material_invalid"); int amount = m.Value<int>("amount"); if (amount <= 0 || amount > 100000) throw new ArgumentException("construction_module_material_invalid"); materials.Add(new ConstructionMaterial(key, amount)); }
                var tools = new List<ConstructionTool>();
                foreach (var rawTool in ArrayValue(module["tools"], 1, 16)) {
                    // The set is seeded with the tool key, so an alternative may not repeat the
                    // key or another alternative, ignoring case. Each tool may list at most 15
                    // alternatives.
                    var t = Object(rawTool); Fields(t, "key", "alternatives"); var key = Text(t["key"]); var local = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { key }; var alternatives = new List<string>();
                    foreach (var name in ArrayValue(t["alternatives"], 0, 15).Select(Text)) { if (!local.Add(name)) throw new ArgumentException("construction_module_tool_invalid"); alternatives.Add(name); }
                    tools.Add(new ConstructionTool(key, alternatives));
                }
                var solids = new List<ConstructionSolid>(); var solidIds = new HashSet<string>(StringComparer.Ordinal);
                foreach (var rawSolid in ArrayValue(module["solids"], 1, 32)) {
                    // Rotation is read as a quaternion in x, y, z, w order.
                    var s = Object(rawSolid); Fields(s, "id", "center", "size", "rotation"); var solidId = Text(s["id"]); var center = Vector(s["center"]); var size = Vector(s["size"]); var q = ArrayValue(s["rotation"], 4, 4); double qx = Number(q[0]), qy = Number(q[1]), qz = Number(q[2]), qw = Number(q[3]);
                    // Solid ids must be unique under ordinal comparison. Each size axis must lie
                    // in (0, 100] and each centre axis within ±100. The quaternion must have w ≥ 0
                    // and unit length within 1e-12; the roof-sloped values 0.2588… and 0.9659…
                    // square to about 0.067 and 0.933, which sum to 1.
                    if (!solidIds.Add(solidId) || size.X <= 0 || size.Y <= 0 || size.Z <= 0 || size.X > 100 || size.Y > 100 || size.Z > 100 || Math.Abs(center.X) > 100 || Math.Abs(center.Y) > 100 || Math.Abs(center.Z) > 100 || qw < 0 || Math.Abs(qx*qx+qy*qy+qz*qz+qw*qw-1) > 1e-12) throw new ArgumentException("construction_module_solid_invalid"); solids.Add(new ConstructionSolid(solidId, center,size,qx,qy,qz,qw));
                }
                var contacts = Object(module["contacts"]); Fields(contacts, "terrain", "module", "host");
                // Faces may only name solids declared above, so solids must be parsed first.
                var terrain = Faces(contacts["terrain"], solidIds); var support = Faces(contacts["module"], solidIds); var host = Faces(contacts["host"], solidIds);
                // A module needs at least one terrain or module support face; host faces alone are
                // not enough. For example, wall-solid has no terrain faces but one module face.
                if (terrain.Count + support.Count == 0) throw new ArgumentException("construction_module_support_missing");
                var visual = data ? ParseVisual(module["visual"]) : null;
                var definition = new ConstructionModuleDefinition(moduleId, kind, work, materials, tools, solids, terrain, support, host, visual);
                // The lowest point must sit at Y = 0 within 1e-10. The fixed boxes achieve this by
                // centring each box at half its height, for example the foundation slab at 0.25
                // with height 0.5.
                var bounds = definition.BoundsMin;
                // A duplicate module id, which the case-insensitive TryAdd detects, is reported
                // with the same bounds error code.
                if (Math.Abs(bounds.Y) > 1e-10 || !result.TryAdd(moduleId, definition)) throw new ArgumentException("construction_module_bounds_invalid");
                // A composition visual must reuse the exact shape of the fixed module it names.
                // ParseVisual has already confirmed that the name exists.
                if (visual?.Composition != null && !SameShape(definition, ProjectModules[visual.Composition])) throw new ArgumentException("construction_module_visual_composition_shape_mismatch");
            }
            // The catalog keeps the declared hash, which at this point equals the computed one.
            return new ConstructionModuleCatalog(id, declared, result, data);
        }
        public static string ComputeSourceHash(string rawSource) => Schema3JsonV1.HashConstructionCatalog(rawSource);
        /// <summary>
        /// Returns a snapshot of the fixed v3 module ids.
        /// </summary>
        public static IReadOnlyCollection<string> FixedCompositions => ProjectModules.Keys.ToArray();
        /// <summary>
        /// Compares raw JSON against the v3 source with JToken.DeepEquals. It looks up the id
        /// case-sensitively and returns false for an unknown composition. It does not parse or
        /// validate the module.
        /// </summary>
        public static bool MatchesFixedShape(JObject module, string composition) {
            var fixedModule = ((JArray)ProjectSource["modules"]).OfType<JObject>().FirstOrDefault(entry => entry.Value<string>("id") == composition);
            return fixedModule != null && JToken.DeepEquals(module["kind"], fixedModule["kind"]) && JToken.DeepEquals(module["solids"], fixedModule["solids"]) && JToken.DeepEquals(module["contacts"], fixedModule["contacts"]);
        }
        /// <summary>
        /// For example, "forever.construction." alone fails because it is no longer than the
        /// prefix, while "forever.construction.town-1" passes. The limit is 96 characters.
        /// </summary>
        public static bool IsDataCatalogId(string id) => id != null && id.Length > DataCatalogPrefix.Length && id.Length <= 96 && id.StartsWith(DataCatalogPrefix, StringComparison.Ordinal) && id.All(ch => (ch is >= 'a' and <= 'z') || (ch is >= '0' and <= '9') || ch is '.' or '-');
        /// <summary>
        /// Any existing contentHash is removed first. The indexer's receiver and key are evaluated
        /// before the right-hand side, so the hash covers the source without it, and the new
        /// property is appended last.
        /// </summary>
        public static string Seal(string rawSource) {
            var source = JObject.Parse(rawSource, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
            if (source["schema"]?.Type != JTokenType.String || source.Value<string>("schema") != DataSchema) throw new ArgumentException("construction_catalog_schema_invalid");
            source.Remove("contentHash"); source["contentHash"] = ComputeHash(source);
            using var stringWriter = new StringWriter(CultureInfo.InvariantCulture); using (var writer = new JsonTextWriter(stringWriter) { Formatting = Formatting.Indented, Indentation = 2, Culture = CultureInfo.InvariantCulture }) WriteCanonical(source, writer);
            // Output is 2-space indented with LF line endings and a trailing newline. The final
            // Parse throws unless ComputeSourceHash agrees with the SHA-256 computed here and
            // every field is valid.
            var value = stringWriter.ToString().Replace("\r\n", "\n") + "\n"; Parse(value); return value;
        }
        /// <summary>
        /// Accepts one of two forms: an object whose only field is a fixed composition id, or a
        /// full asset description with exactly eight fields.
        /// </summary>
        private static ConstructionModuleVisual ParseVisual(JToken value)
        {
            var v = Object(value);
            if (v["composition"] != null) {
                Fields(v, "composition"); var composition = Text(v["composition"]);
                if (!ProjectModules.ContainsKey(composition)) throw new ArgumentException("construction_module_visual_composition_unknown");
                return new ConstructionModuleVisual(composition, null, null, null, 0, default, default, null, null);
            }
            Fields(v, "asset", "manifest", "prefab", "mesh", "texture", "vertices", "boundsCenter", "boundsSize");
            string asset = Text(v["asset"]), manifest = Text(v["manifest"]), prefab = Text(v["prefab"]), mesh = Text(v["mesh"]), texture = Text(v["texture"]);
            // The mesh must be at most 128 ASCII letters, digits, '_', '-' or '.'. The texture
            // must be exactly 64 lowercase hex digits. The prefab must sit under "Assets/", end in
            // ".prefab", and contain no ".." or backslash.
            if (mesh.Length > 128 || mesh.Any(ch => (!char.IsLetterOrDigit(ch) && ch is not '_' and not '-' and not '.') || ch > 127) || texture.Length != MaxDataModules || texture.Any(ch => (ch is < '0' or > '9') && (ch is < 'a' or > 'f'))
                || asset.Any(ch => !((ch is >= 'a' and <= 'z') || (ch is >= '0' and <= '9') || ch is '_' or '-')) || manifest.Any(ch => !((ch is >= 'a' and <= 'z') || (ch is >= '0' and <= '9') || ch is '.' or '-')) || !prefab.StartsWith("Assets/", StringComparison.Ordinal) || !prefab.EndsWith(".prefab", StringComparison.Ordinal) || prefab.Contains("..") || prefab.Contains("\\")) throw new ArgumentException("construction_module_visual_invalid");
            if (v["vertices"]?.Type != JTokenType.Integer) throw new ArgumentException("construction_module_visual_invalid");
            // The vertex count is read as a long so that oversized values fail the range check
            // before the cast to int.
            long vertices = v.Value<long>("vertices"); var center = Vector(v["boundsCenter"]); var size = Vector(v["boundsSize"]);
            // The bounds follow the same limits as solids, and the vertex count must be between 1
            // and 1,000,000.
            if (vertices < 1 || vertices > 1_000_000 || size.X <= 0 || size.Y <= 0 || size.Z <= 0 || size.X > 100 || size.Y > 100 || size.Z > 100 || Math.Abs(center.X) > 100 || Math.Abs(center.Y) > 100 || Math.Abs(center.Z) > 100) throw new ArgumentException("construction_module_visual_invalid");
            return new ConstructionModuleVisual(null, asset, manifest, prefab, (int)vertices, center, size, mesh, texture);
        }
        /// <summary>
        /// Solids and faces are compared pairwise in order with exact double equality. The same
        /// solids in a different order count as a different shape.
        /// </summary>
        private static bool SameShape(ConstructionModuleDefinition a, ConstructionModuleDefinition b) => a.Kind == b.Kind && a.Solids.Count == b.Solids.Count && a.Solids.Zip(b.Solids, (l, r) => l.Id == r.Id && SameVector(l.Center, r.Center) && SameVector(l.Size, r.Size) && l.RotationX == r.RotationX && l.RotationY == r.RotationY && l.RotationZ == r.RotationZ && l.RotationW == r.RotationW).All(v => v) && Faces(a.TerrainSupportFaces, b.TerrainSupportFaces) && Faces(a.ModuleSupportFaces, b.ModuleSupportFaces) && Faces(a.HostFaces, b.HostFaces);
        private static bool Faces(IReadOnlyList<ConstructionFace> x, IReadOnlyList<ConstructionFace> y) => x.Count == y.Count && x.Zip(y, (l, r) => l.Solid == r.Solid && l.Face == r.Face).All(v => v);

        /// <summary>Registers the modules as component-only worksites and their blueprints.</summary>
        internal void Project(AgentCatalog catalog)
        {
            // Each module is checked and added in turn. If a later module conflicts or names an
            // unknown resource, the earlier modules have already been added to the catalog.
            foreach (var definition in modules.Values)
            {
                if (catalog.Worksites.ContainsKey(definition.Id) || catalog.Blueprints.ContainsKey(definition.Id)) throw new ArgumentException("construction_module_id_conflict");
                // Every material and tool key, including each alternative, must name an existing resource exactly.
                foreach (var material in definition.Materials)
                    if (!catalog.Resources.TryGetValue(material.Key, out var exact) || exact.Key != material.Key) throw new ArgumentException("construction_module_resource_unknown");
                foreach (var tool in definition.Tools) {
                    if (!catalog.Resources.TryGetValue(tool.Key, out var exact) || exact.Key != tool.Key || tool.Alternatives.Any(name => !catalog.Resources.TryGetValue(name, out var candidate) || candidate.Key != name)) throw new ArgumentException("construction_module_tool_unknown");
                }
                // Scale is the extent of the module's bounds on each axis.
                var worksite = new WorksiteDef { Id = definition.Id, PlacementMode = "Component", ScaleX = definition.BoundsMax.X - definition.BoundsMin.X, ScaleY = definition.BoundsMax.Y - definition.BoundsMin.Y, ScaleZ = definition.BoundsMax.Z - definition.BoundsMin.Z };
                worksite.Tags.Add("ComponentOnly");
                var blueprint = new BlueprintDef { WorksiteId = definition.Id, SecondsPerResourceUnit = definition.SecondsPerResourceUnit };
                foreach (var material in definition.Materials) blueprint.Costs.Add(new ResourceSelector { Key = material.Key, Amount = material.Amount });
                // Alternatives are copied into a new array, so the blueprint does not share the
                // definition's list.
                foreach (var tool in definition.Tools) blueprint.Tools.Add(new ResourceSelector { Key = tool.Key, AlternativeKeys = tool.Alternatives.ToArray() });
                catalog.Worksites.Add(definition.Id, worksite); catalog.Blueprints.Add(definition.Id, blueprint);
            }
        }
        /// <summary>
        /// Each list may hold 0 to 64 faces. Each face must reference a known solid and one of the
        /// six signed axis names, and each solid and face pair may appear only once.
        /// </summary>
        private static List<ConstructionFace> Faces(JToken value, HashSet<string> ids) {
            var result = new List<ConstructionFace>(); var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var raw in ArrayValue(value, 0, MaxDataModules)) { var face = Object(raw); Fields(face, "solid", "face"); var solid = Text(face["solid"]); var name = Text(face["face"]); if (!ids.Contains(solid) || name is not ("-X" or "+X" or "-Y" or "+Y" or "-Z" or "+Z") || !seen.Add(solid + "\0" + name)) throw new ArgumentException("construction_module_face_invalid"); result.Add(new ConstructionFace(solid, name)); }
            return result;
        }
        /// <summary>
        /// Builds eight fixed modules. Values and property order feed the hash, so any edit changes
        /// it. Every id ends in ".v1" except stairs, which is renamed to ".v2".
        /// </summary>
        private static JObject CreateProjectSource(string catalogId, string doorRope) {
        JArray modules = new(), steps = new(); string[] stepIds = new string[16];
        modules.Add(Module("foundation", "foundation", new JArray(Box("slab",0,0.25,0,4,0.5,4)), new[]{"slab"}, new[]{"slab"}, new[]{"slab"}, stone:8, boards:4));
        modules.Add(Module("wall-solid", "wall-solid", new JArray(Box("panel",0,1.5,0,4,3,0.2)), Array.Empty<string>(), new[]{"panel"}, new[]{"panel"}, wood:2, boards:6));
        modules.Add(Module("wall-door", "wall-door", new JArray(Box("left",-1.3,1.5,0,1.4,3,0.2), Box("right",1.3,1.5,0,1.4,3,0.2), Box("lintel",0,2.6,0,1.2,0.8,0.2)), Array.Empty<string>(), new[]{"left","right"}, new[]{"left","right","lintel"}, wood:2, boards:7, rope:1));
        modules.Add(Module("wall-window", "wall-window", new JArray(Box("left",-1.4,1.5,0,1.2,3,0.2), Box("right",1.4,1.5,0,1.2,3,0.2), Box("sill",0,0.45,0,1.6,0.9,0.2), Box("lintel",0,2.55,0,1.6,0.9,0.2)), Array.Empty<string>(), new[]{"left","right","sill"}, new[]{"left","right","lintel"}, wood:2, boards:7));
        modules.Add(Module("floor", "floor", new JArray(Box("slab",0,0.1,0,4,0.2,4)), Array.Empty<string>(), new[]{"slab"}, new[]{"slab"}, wood:2, boards:6));
        // Step i has height (i+1)·0.2 and is centred at half that height, so it rests on Y = 0.
        // Steps start at Z = -1.875 and advance 0.25. For example, i = 0 gives height 0.2, centre
        // Y 0.1, Z -1.875; i = 15 gives height 3.2, centre Y 1.6, Z 1.875.
        for (int i = 0; i < 16; i++) { stepIds[i] = "step-" + i.ToString(CultureInfo.InvariantCulture); double h=(i+1)*0.2; steps.Add(Box(stepIds[i],0,h/2,-1.875+0.25*i,2,h,0.25)); }
        var stairs = Module("stairs", "stairs", steps, Array.Empty<string>(), stepIds, Array.Empty<string>(), wood:3, boards:8);
        stairs["id"] = ComponentPrefix + "stairs.v2";
        modules.Add(stairs);
        modules.Add(Module("roof-flat", "roof-flat", new JArray(Box("slab",0,0.1,0,4,0.2,4)), Array.Empty<string>(), new[]{"slab"}, Array.Empty<string>(), wood:2, boards:6));
        modules.Add(Module("roof-sloped", "roof-sloped", new JArray(Box("slab",0,1.0866025403784438,0,4,0.2,4,0.25881904510252074,0.9659258262890683)), Array.Empty<string>(), new[]{"slab"}, Array.Empty<string>(), wood:2, boards:7));
        // No contentHash is included; ProjectOwnedJson and LegacyV2Json add it after checking the
        // hash.
        return new JObject { ["schema"] = FormatVersion, ["id"] = catalogId, ["modules"] = modules };
        // Only positive costs are added, always in the order Stone, Wood, Boards, rope. Every
        // module takes 2.0 seconds per unit and uses the same hammer with one alternative. Support
        // faces are -Y and host faces are +Y.
        JObject Module(string id,string kind,JArray solids, string[] terrain,string[] support,string[] host,int stone=0,int wood=0,int boards=0,int rope=0) { var costs=new JArray(); if(stone>0)costs.Add(new JObject{["key"]="Stone",["amount"]=stone}); if(wood>0)costs.Add(new JObject{["key"]="Wood",["amount"]=wood}); if(boards>0)costs.Add(new JObject{["key"]="Boards",["amount"]=boards}); if(rope>0)costs.Add(new JObject{["key"]=doorRope,["amount"]=rope}); return new JObject{["id"]=ComponentPrefix+id+".v1",["kind"]=kind,["secondsPerResourceUnit"]=2.0,["materials"]=costs,["tools"]=new JArray(new JObject{["key"]="PrimitiveStoneHammer",["alternatives"]=new JArray("SmithHammer")}),["solids"]=solids,["contacts"]=new JObject{["terrain"]=Faces(terrain,"-Y"),["module"]=Faces(support,"-Y"),["host"]=Faces(host,"+Y")}}; }
    }
    private static JObject Object(JToken value) => value as JObject ?? throw new ArgumentException("construction_catalog_field_invalid");
    /// <summary>
    /// Both count bounds are inclusive.
    /// </summary>
    private static JArray ArrayValue(JToken value, int min, int max) { if (value is not JArray a || a.Count < min || a.Count > max) throw new ArgumentException("construction_catalog_field_invalid"); return a; }
    /// <summary>
    /// The object must have exactly the listed properties (compared ordinally), with none extra and
    /// none absent.
    /// </summary>
    private static void Fields(JObject value, params string[] names) { if (value.Properties().Any(p => !names.Contains(p.Name, StringComparer.Ordinal)) || names.Any(n => value[n] == null)) throw new ArgumentException("construction_catalog_field_invalid"); }
    /// <summary>
    /// Accepts only non-empty JSON strings of at most 128 characters.
    /// </summary>
    private static string Text(JToken value) => value?.Type == JTokenType.String && value.Value<string>() is { Length: > 0 and <=128 } text ? text : throw new ArgumentException("construction_catalog_field_invalid");
    /// <summary>
    /// Accepts JSON integers or floats, but rejects NaN and infinities.
    /// </summary>
    private static double Number(JToken value) { if (value?.Type != JTokenType.Float && value?.Type != JTokenType.Integer) throw new ArgumentException("construction_catalog_field_invalid"); double v=value.Value<double>(); if (double.IsNaN(v) || double.IsInfinity(v)) throw new ArgumentException("construction_catalog_field_invalid"); return v; }
    private static forever.Goap.Protocol.Vec3 V(ConstructionVector v) => new forever.Goap.Protocol.Vec3(v.X, v.Y, v.Z);
    /// <summary>
    /// Uses exact equality with no tolerance, matching the exact quaternion checks in SameShape.
    /// </summary>
    private static bool SameVector(ConstructionVector x, ConstructionVector y) => x.X == y.X && x.Y == y.Y && x.Z == y.Z;
    private static ConstructionVector Vector(JToken value) { var a = ArrayValue(value,3,3); return new ConstructionVector(Number(a[0]),Number(a[1]),Number(a[2])); }
    /// <summary>
    /// Returns the SHA-256 of the UTF-8 compact canonical text as lowercase hex.
    /// </summary>
    private static string ComputeHash(JObject source) { using var sha = SHA256.Create(); return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(SerializeCanonical(source)))); }
    internal static string SerializeCanonical(JToken source) { using var writer = new StringWriter(CultureInfo.InvariantCulture); using (var json = new JsonTextWriter(writer)) { json.Formatting=Formatting.None; json.Culture=CultureInfo.InvariantCulture; WriteCanonical(source,json); json.Flush(); return writer.ToString(); } }
        /// <summary>
        /// Object property order is preserved, not sorted, so reordering fields changes the hash.
        /// Floats are written through the portable number formatter, and a float token that does
        /// not hold a double throws.
        /// </summary>
        internal static void WriteCanonical(JToken token, JsonTextWriter writer) { switch (token) { case JObject o: writer.WriteStartObject(); foreach (var p in o.Properties()){ writer.WritePropertyName(p.Name); WriteCanonical(p.Value,writer);} writer.WriteEndObject(); break; case JArray a: writer.WriteStartArray(); foreach (var item in a){WriteCanonical(item,writer);} writer.WriteEndArray(); break; case JValue number when token.Type == JTokenType.Float: writer.WriteRawValue(Schema3JsonV1.PortableSchema3NumberV1.Format(number.Value is double d ? d : throw new ArgumentException("construction_catalog_hash_mismatch"))); break; default: token.WriteTo(writer); break; } }
    /// <summary>
    /// Rotation is always about the X axis only; the defaults give the identity quaternion.
    /// </summary>
    private static JObject Box(string id,double x,double y,double z,double sx,double sy,double sz,double qx=0,double qw=1) => new JObject{["id"]=id,["center"]=new JArray(x,y,z),["size"]=new JArray(sx,sy,sz),["rotation"]=new JArray(qx,0,0,qw)};
    private static JObject Face(string solid,string name) => new JObject{["solid"]=solid,["face"]=name};
    /// <summary>
    /// All faces produced here share the same side.
    /// </summary>
    private static JArray Faces(IEnumerable<string> names,string side) => new JArray(names.Select(name=>Face(name,side)));
    private static string Hex(byte[] value)=>BitConverter.ToString(value).Replace("-","").ToLowerInvariant();
}
}
