/*
 * Checks legacy construction JSON text against a fixed schema, and defines the immutable data
 * types for construction modules built from rotated boxes. Validate sends each file through a
 * raw-text duplicate-key scan, a parse, and then allowed-key and value-type checks. Two id sets
 * are shared across the files, so worksite ids and blueprint worksiteKind values must be unique
 * over everything checked together. Every schema failure is an ArgumentException carrying a short
 * code string. ConstructionSolid tests whether a point is inside it and computes axis-aligned half
 * extents from its quaternion, and ConstructionModuleDefinition combines those extents into bounds
 * once, when it is created.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace forever.Goap.Agents;

internal static class ConstructionLegacySchema
{
    /// <summary>
    /// The two required file names are read with the indexer, so a missing one throws
    /// KeyNotFoundException instead of an ArgumentException. Files are checked in a fixed order:
    /// worksites, then blueprints, then the optional extensions. Any later repeat of an id already
    /// added therefore fails.
    /// </summary>
    internal static void Validate(IReadOnlyDictionary<string, string> files)
    {
        // Both sets ignore case, so "Hut" in one file and "hut" in another count as a duplicate.
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var blueprints = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        ValidateFile(files["worksite_definitions.json"], "worksites", ids, blueprints);
        ValidateFile(files["blueprint_recipes.json"], "blueprints", ids, blueprints);
        if (files.TryGetValue("server_catalog_extensions.json", out var extensions)) ValidateFile(extensions, "", ids, blueprints);
    }
    /// <summary>
    /// An empty expectedSection marks the extensions file, which may hold any of eight sections.
    /// Otherwise the file may hold only the named section, and that section is required.
    /// </summary>
    private static void ValidateFile(string text, string expectedSection, HashSet<string> ids, HashSet<string> blueprints)
    {
        // This runs on the raw text because a parsed JObject keeps one value per property name, so
        // repeated keys can no longer be seen after parsing.
        CheckDuplicates(text);
        var document = JObject.Parse(text);
        Allowed(document, expectedSection.Length == 0 ? new[]{"resources","worksites","blueprints","recipes","jobs","actions","strategyGoals","strategies"} : new[]{expectedSection});
        if (expectedSection.Length != 0 && document[expectedSection] is not JArray) throw new ArgumentException("construction_legacy_field_invalid");
        // Every top-level section must be an array. Only the worksites and blueprints arrays are
        // checked element by element below; elements of the other sections are checked only by the
        // duplicate-key scan.
        foreach (var prop in document.Properties()) if (prop.Value is not JArray) throw new ArgumentException("construction_legacy_field_invalid");
        foreach (var worksite in Objects(document["worksites"]))
        {
            Allowed(worksite, "id","displayName","placementMode","placementGroup","primitiveType","footprintPrimitiveType","completedObjectName","scale","surfaceOffset","color","tags","isStorageContainer","acceptedStorageFilters","childWorksites","harvestedResourceKey","fruitSpawner","harvestableResource","resourceNodeSpawn","privateHouseholdStorage","recipeIds","variantOf","tier","upgradeTo","housingCapacity");
            Strings(worksite,"id","displayName","placementMode","placementGroup","primitiveType","footprintPrimitiveType","completedObjectName","harvestedResourceKey","variantOf","upgradeTo");
            Booleans(worksite,"isStorageContainer","privateHouseholdStorage");
            Numbers(worksite,"surfaceOffset","tier","housingCapacity");
            StringArray(worksite["tags"]); StringArray(worksite["recipeIds"]);
            NestedNumbers(worksite["scale"],"x","y","z"); NestedNumbers(worksite["color"],"r","g","b","a");
            foreach (var accepted in Objects(worksite["acceptedStorageFilters"])) Selector(accepted);
            foreach (var child in Objects(worksite["childWorksites"])) { Allowed(child,"worksiteId","localOffset"); Strings(child,"worksiteId"); NestedNumbers(child["localOffset"],"x","y","z"); }
            var fruit = worksite["fruitSpawner"];
            if (fruit != null) { var obj=Object(fruit); Allowed(obj,"decayChance","decayCheckIntervalSeconds","fruitClearance","fruitLifetimeSeconds","fruitWorksiteId","heightOffset","maxActiveFruits","maxRadialOffset","minRadialOffset","regrowthTreeWorksiteId","spawnAttempts","spawnIntervalSeconds"); Strings(obj,"fruitWorksiteId","regrowthTreeWorksiteId"); Numbers(obj,"decayChance","decayCheckIntervalSeconds","fruitClearance","fruitLifetimeSeconds","heightOffset","maxActiveFruits","maxRadialOffset","minRadialOffset","spawnAttempts","spawnIntervalSeconds"); }
            var harvestable = worksite["harvestableResource"];
            if (harvestable != null) { var obj=Object(harvestable); Allowed(obj,"depleteOnHarvest","initialResourceYield"); Booleans(obj,"depleteOnHarvest"); Numbers(obj,"initialResourceYield"); }
            var spawn = worksite["resourceNodeSpawn"];
            if (spawn != null) { var obj=Object(spawn); Allowed(obj,"clearanceMultiplier","depleteOnHarvest","enabled","initialResourceYield","maxWorldCount","minimumClearance","minimumFootprintRadius","placementAttempts"); Booleans(obj,"depleteOnHarvest","enabled"); Numbers(obj,"clearanceMultiplier","initialResourceYield","maxWorldCount","minimumClearance","minimumFootprintRadius","placementAttempts"); }
            // The id check runs after the shape checks. A missing or empty id fails, and so does
            // any id already seen in this file or an earlier one.
            var worksiteId=worksite.Value<string>("id") ?? ""; if (worksiteId.Length==0 || !ids.Add(worksiteId)) throw new ArgumentException("construction_legacy_id_invalid");
        }
        foreach (var blueprint in Objects(document["blueprints"]))
        {
            Allowed(blueprint,"blueprintLabel","costs","secondsPerResourceUnit","worksiteKind","requiredToolSelectors"); Strings(blueprint,"blueprintLabel","worksiteKind"); Numbers(blueprint,"secondsPerResourceUnit");
            foreach (var cost in Objects(blueprint["costs"])) Selector(cost);
            foreach (var tool in Objects(blueprint["requiredToolSelectors"])) Selector(tool);
            // worksiteKind is optional. Only non-empty values must be unique, so several
            // blueprints may leave it out.
            var worksiteKind=blueprint.Value<string>("worksiteKind") ?? ""; if (worksiteKind.Length!=0 && !blueprints.Add(worksiteKind)) throw new ArgumentException("construction_legacy_id_invalid");
        }
    }
    /// <summary>
    /// Keeps one set of names for each open JSON object, pushed at StartObject and popped at
    /// EndObject. A name is therefore a duplicate only within its own object, and the same key may
    /// appear in sibling or nested objects.
    /// </summary>
    private static void CheckDuplicates(string text)
    {
        using var reader = new Newtonsoft.Json.JsonTextReader(new StringReader(text));
        var stack = new Stack<HashSet<string>>();
        // The one tolerated repeat is blueprintLabel placed directly in a blueprints element. For
        // "blueprints[3].blueprintLabel", the text after the first ']' is ".blueprintLabel", so it
        // passes. For "blueprints[3].costs[0].blueprintLabel", that text is
        // ".costs[0].blueprintLabel", so it throws.
        while (reader.Read()) { if (reader.TokenType == Newtonsoft.Json.JsonToken.StartObject) stack.Push(new(StringComparer.Ordinal)); else if (reader.TokenType == Newtonsoft.Json.JsonToken.EndObject) stack.Pop(); else if (reader.TokenType == Newtonsoft.Json.JsonToken.PropertyName) { var name=(string)reader.Value!; if (!stack.Peek().Add(name)) { var path=reader.Path; var index=path.IndexOf(']'); if (name!="blueprintLabel" || !path.StartsWith("blueprints[",StringComparison.Ordinal) || index<0 || path.Substring(index+1)!=".blueprintLabel") throw new ArgumentException("construction_legacy_duplicate_field"); } } }
    }
    /// <summary>
    /// Each of the three keys is optional. A selector that is an empty object passes.
    /// </summary>
    private static void Selector(JObject selector)
    {
        Allowed(selector,"resourceKey","tags","amount");
        Strings(selector,"resourceKey");
        StringArray(selector["tags"]);
        Numbers(selector,"amount");
    }
    private static JObject Object(JToken? token) => token as JObject ?? throw new ArgumentException("construction_legacy_field_invalid");
    /// <summary>
    /// A C# null, meaning the key is absent, yields nothing, so missing arrays are allowed. A JSON
    /// null is a JValue, not an array, so it throws. Because this is an iterator, the checks run
    /// only as the caller enumerates it.
    /// </summary>
    private static IEnumerable<JObject> Objects(JToken? token)
    {
        if (token == null) yield break;
        if (token is not JArray array) throw new ArgumentException("construction_legacy_field_invalid");
        foreach (var value in array) yield return Object(value);
    }
    private static void Allowed(JObject obj, params string[] names)
    {
        // Key names are compared case-sensitively. The listed names are permitted but not
        // required.
        if (obj.Properties().Any(p=>!names.Contains(p.Name, StringComparer.Ordinal))) throw new ArgumentException("construction_legacy_field_invalid");
    }
    private static void Strings(JObject obj, params string[] names)
    {
        // Absent keys pass. A present value of any other type fails, including an explicit JSON
        // null.
        foreach(var name in names) if (obj[name] is {} token && token.Type != JTokenType.String) throw new ArgumentException("construction_legacy_field_invalid");
    }
    private static void Booleans(JObject obj, params string[] names)
    {
        foreach(var name in names) if (obj[name] is {} token && token.Type != JTokenType.Boolean) throw new ArgumentException("construction_legacy_field_invalid");
    }
    private static void Numbers(JObject obj, params string[] names)
    {
        // Both Integer and Float tokens are accepted. A Float token can still hold NaN or
        // infinity, so those values are rejected as well.
        foreach(var name in names) if (obj[name] is {} token && (token.Type != JTokenType.Integer && token.Type != JTokenType.Float || double.IsNaN(token.Value<double>()) || double.IsInfinity(token.Value<double>()))) throw new ArgumentException("construction_legacy_field_invalid");
    }
    /// <summary>
    /// The value must be an object that holds only the given components, each one a finite number.
    /// Components may be left out.
    /// </summary>
    private static void NestedNumbers(JToken? token, params string[] names)
    {
        if (token == null) return;
        var obj=Object(token); Allowed(obj,names); Numbers(obj,names);
    }
    private static void StringArray(JToken? token)
    {
        if (token == null) return;
        // An empty array passes. A single non-string element fails the whole array.
        if (token is not JArray array || array.Any(value => value.Type != JTokenType.String)) throw new ArgumentException("construction_legacy_field_invalid");
    }
}

/// <summary>
/// A plain triple of doubles, used for positions, sizes and extents.
/// </summary>
public readonly struct ConstructionVector
{
    public ConstructionVector(double x,double y,double z){X=x;Y=y;Z=z;}
    public double X{get;}public double Y{get;}public double Z{get;}
}
/// <summary>
/// A box with a center, a full edge-length Size, and a rotation quaternion (RotationX, RotationY,
/// RotationZ, RotationW) that the math below treats as unit length.
/// </summary>
public sealed class ConstructionSolid
{
    internal ConstructionSolid(string id,ConstructionVector center,ConstructionVector size,double x,double y,double z,double w){Id=id;Center=center;Size=size;RotationX=x;RotationY=y;RotationZ=z;RotationW=w;}
    public string Id{get;}public ConstructionVector Center{get;}public ConstructionVector Size{get;}
    public double RotationX{get;}public double RotationY{get;}public double RotationZ{get;}public double RotationW{get;}
    /// <summary>
    /// Moves the point into the box frame: it subtracts the center, then rotates by the conjugate
    /// quaternion using v + w·t − q×t with t = −2(q×v). The comparisons are strict, so surface
    /// points are outside. With Size (2,2,2) and no rotation, (1,0,0) gives |1| &lt; 1, which is
    /// false.
    /// </summary>
    public bool ContainsInterior(ConstructionVector point)
    {
        var px=point.X-Center.X; var py=point.Y-Center.Y; var pz=point.Z-Center.Z;
        var x=RotationX; var y=RotationY; var z=RotationZ; var w=RotationW;
        var tx=-2*(y*pz-z*py); var ty=-2*(z*px-x*pz); var tz=-2*(x*py-y*px);
        var local_x=px+w*tx-(y*tz-z*ty); var local_y=py+w*ty-(z*tx-x*tz); var local_z=pz+w*tz-(x*ty-y*tx);
        return Math.Abs(local_x)<Size.X/2 && Math.Abs(local_y)<Size.Y/2 && Math.Abs(local_z)<Size.Z/2;
    }
    /// <summary>
    /// Projects each rotated half-axis onto the world axes with the absolute rotation-matrix
    /// entries, giving the half size of the enclosing axis-aligned box. For a 90° turn about Z (z =
    /// w = √½) and Size (4,2,1), the result is (1,2,0.5).
    /// </summary>
    internal ConstructionVector HalfBounds()
    {
        var x=RotationX; var y=RotationY; var z=RotationZ; var w=RotationW;
        var half_x=Size.X/2; var half_y=Size.Y/2; var half_z=Size.Z/2;
        return new(
            Math.Abs(1-2*(y*y+z*z))*half_x+Math.Abs(2*(x*y-z*w))*half_y+Math.Abs(2*(x*z+y*w))*half_z,
            Math.Abs(2*(x*y+z*w))*half_x+Math.Abs(1-2*(x*x+z*z))*half_y+Math.Abs(2*(y*z-x*w))*half_z,
            Math.Abs(2*(x*z-y*w))*half_x+Math.Abs(2*(y*z+x*w))*half_y+Math.Abs(1-2*(x*x+y*y))*half_z);
    }
}
/// <summary>
/// Names one face of one solid, both given as strings.
/// </summary>
public readonly struct ConstructionFace
{
    internal ConstructionFace(string solid,string face){Solid=solid;Face=face;}
    public string Solid{get;}public string Face{get;}
}
/// <summary>
/// Mesh and Texture are optional. SourceCenter and SourceSize keep the values passed in.
/// </summary>
public sealed class ConstructionModuleVisual
{
    internal ConstructionModuleVisual(string composition,string asset,string manifest,string prefab,int vertices,ConstructionVector center,ConstructionVector size,string? mesh=null,string? texture=null)
    {Composition=composition;Asset=asset;Manifest=manifest;Prefab=prefab;Vertices=vertices;SourceCenter=center;SourceSize=size;Mesh=mesh;Texture=texture;}
    public string? Mesh{get;}public string? Texture{get;}
    public string Composition{get;}
    public string Asset{get;}public string Manifest{get;}public string Prefab{get;}
    public int Vertices{get;}public ConstructionVector SourceCenter{get;}public ConstructionVector SourceSize{get;}
}
public readonly struct ConstructionMaterial
{
    internal ConstructionMaterial(string key,int amount){Key=key;Amount=amount;}
    public string Key{get;}public int Amount{get;}
}
public sealed class ConstructionTool
{
    /// <summary>
    /// AsReadOnly wraps the caller's list without copying it, so later changes to that list show
    /// through Alternatives.
    /// </summary>
    internal ConstructionTool(string key,List<string> alternatives){Key=key;Alternatives=alternatives.AsReadOnly();}
    public string Key{get;}public IReadOnlyList<string> Alternatives{get;}
}
public sealed class ConstructionModuleDefinition
{
    internal ConstructionModuleDefinition(string id,string kind,double work,List<ConstructionMaterial> materials,List<ConstructionTool> tools,List<ConstructionSolid> solids,List<ConstructionFace> terrain,List<ConstructionFace> module,List<ConstructionFace> host,ConstructionModuleVisual? visual=null)
    {
        Id=id;Kind=kind;SecondsPerResourceUnit=work;Visual=visual;
        Materials=materials.AsReadOnly();Tools=tools.AsReadOnly();Solids=solids.AsReadOnly();TerrainSupportFaces=terrain.AsReadOnly();ModuleSupportFaces=module.AsReadOnly();HostFaces=host.AsReadOnly();
        // The bounds start at ±infinity, so a module with no solids keeps BoundsMin at +∞ and
        // BoundsMax at −∞.
        var minX=double.PositiveInfinity;var minY=double.PositiveInfinity;var minZ=double.PositiveInfinity;var maxX=double.NegativeInfinity;var maxY=double.NegativeInfinity;var maxZ=double.NegativeInfinity;
        // The bounds are computed only here. If the caller changes the solids list afterwards,
        // Solids shows the change but BoundsMin and BoundsMax do not.
        foreach(var solid in solids)
        {
            var h=solid.HalfBounds();var c=solid.Center;
            minX=Math.Min(minX,c.X-h.X);maxX=Math.Max(maxX,c.X+h.X);
            minY=Math.Min(minY,c.Y-h.Y);maxY=Math.Max(maxY,c.Y+h.Y);
            minZ=Math.Min(minZ,c.Z-h.Z);maxZ=Math.Max(maxZ,c.Z+h.Z);
        }
        BoundsMin=new(minX,minY,minZ);BoundsMax=new(maxX,maxY,maxZ);
    }
    public string Id{get;}public string Kind{get;}public double SecondsPerResourceUnit{get;}
    public IReadOnlyList<ConstructionMaterial> Materials{get;}public IReadOnlyList<ConstructionTool> Tools{get;}
    public IReadOnlyList<ConstructionSolid> Solids{get;}
    public IReadOnlyList<ConstructionFace> TerrainSupportFaces{get;}public IReadOnlyList<ConstructionFace> ModuleSupportFaces{get;}public IReadOnlyList<ConstructionFace> HostFaces{get;}
    public ConstructionVector BoundsMin{get;}public ConstructionVector BoundsMax{get;}
    public ConstructionModuleVisual? Visual{get;}
    /// <summary>
    /// A point counts as inside when it lies strictly within any solid. With no solids, the result
    /// is false.
    /// </summary>
    public bool ContainsInterior(ConstructionVector point)=>Solids.Any(solid=>solid.ContainsInterior(point));
}
