/*
 * Loads a versioned JSON document of structural stability values and answers lookups per module
 * and per pair of materials. Parse checks every field strictly and throws ArgumentException with a
 * code on any deviation. It builds bindings keyed by definition epoch and hash, each tied to one
 * module catalog, where epoch 0 with an empty hash is the binding for the current catalog.
 * TryResolve picks the current binding or an older one from the active and site definition
 * versions. TryContact looks up how support passes from one material to another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.ObjectModel;

namespace forever.Goap.Agents;

/// <summary>
/// Per-module stability values. Parse keeps capacity and groundCapacity in 0..1,000,000 and
/// requiredSupport in 1..1,000,000, and only code in this assembly can create one.
/// </summary>
public sealed class ConstructionStabilityRule {
    internal ConstructionStabilityRule(string material,int capacity,int requiredSupport,int groundCapacity){Material=material;Capacity=capacity;RequiredSupport=requiredSupport;GroundCapacity=groundCapacity;}
    public string Material{get;}
    public int Capacity{get;}
    public int RequiredSupport{get;}
    public int GroundCapacity{get;}
}

/// <summary>
/// How support passes from a supporter material to a dependent one. Parse keeps transmission in
/// 1..10,000 basis points, where 10,000 is full transmission, and loss in 0..1,000,000.
/// </summary>
public readonly struct ConstructionStabilityContactRule {
    internal ConstructionStabilityContactRule(int transmissionBasisPoints,int loss){TransmissionBasisPoints=transmissionBasisPoints;Loss=loss;}
    public int TransmissionBasisPoints{get;}
    public int Loss{get;}
}

public sealed class ConstructionStabilityProfiles {
    public const string SourceFile="construction_stability_profiles.json";
    public const int FormatVersion=1, ModelVersion=1;
    /// <summary>
    /// MaxSupport is the upper bound for every capacity, support and loss value. FullTransmission
    /// is the largest allowed basis-point value.
    /// </summary>
    const int MaxSupport=1_000_000,FullTransmission=10_000;
    const string Format="forever.structural-stability-profiles";
    /// <summary>
    /// The key (0, empty) holds the binding for the current catalog. Older definitions are keyed by
    /// their positive epoch and 64-character hash.
    /// </summary>
    readonly Dictionary<(long epoch,string hash),Binding> bindings;
    /// <summary>
    /// Keys are ordered pairs, so (stone, wood) and (wood, stone) are separate entries.
    /// </summary>
    readonly Dictionary<(string supporter,string dependent),ConstructionStabilityContactRule> contacts;
    /// <summary>
    /// Hash of the definition these profiles were parsed for. TryResolve fails unless the active
    /// hash equals it.
    /// </summary>
    readonly string definitionHash;

    ConstructionStabilityProfiles(Dictionary<(long,string),Binding> bindings,Dictionary<(string,string),ConstructionStabilityContactRule> contacts,string definitionHash){
        this.bindings=bindings;this.contacts=contacts;this.definitionHash=definitionHash;
    }

    /// <summary>
    /// Fails without throwing in these cases: an epoch is not positive, the site epoch is ahead of
    /// the active one, a hash is not 64 lowercase hex characters, or the site shares the active
    /// epoch but not its hash.
    /// </summary>
    public bool TryResolve(long activeEpoch,string activeHash,long siteEpoch,string siteHash,ConstructionModuleCatalog catalog,string moduleId,out ConstructionStabilityRule rule){
        rule=null;
        if(activeEpoch<=0||siteEpoch<=0||siteEpoch>activeEpoch||!Hash(activeHash)||activeHash!=definitionHash||!Hash(siteHash)||(siteEpoch==activeEpoch&&siteHash!=activeHash)||catalog==null||string.IsNullOrEmpty(moduleId))return false;
        // A site on the active epoch uses the current binding. For example, active epoch 5 with
        // site epoch 3 looks up (3, siteHash), which Parse must have loaded for resolution to
        // succeed.
        var key=siteEpoch==activeEpoch?(0L,string.Empty):(siteEpoch,siteHash);
        // The binding must have been built against this catalog's id and hash, and the module must
        // exist in both the catalog and the binding. A positive ground capacity is refused for a
        // module without terrain support faces.
        if(!bindings.TryGetValue(key,out var b)||b.CatalogId!=catalog.Id||b.CatalogHash!=catalog.Hash||!catalog.Modules.TryGetValue(moduleId,out var module)||!b.Modules.TryGetValue(moduleId,out var resolved)||resolved.GroundCapacity>0&&module.TerrainSupportFaces.Count==0)return false;
        rule=resolved;return true;
    }
    /// <summary>
    /// A null material becomes the empty string, which Key never accepts, so the lookup then fails.
    /// </summary>
    public bool TryContact(string supporterMaterial,string dependentMaterial,out ConstructionStabilityContactRule rule)
        =>contacts.TryGetValue((supporterMaterial??string.Empty,dependentMaterial??string.Empty),out rule);

    internal static ConstructionStabilityProfiles Parse(string text,ConstructionModuleCatalog currentCatalog,string definitionHash){
        // Duplicate property names make parsing throw instead of letting the last value win.
        JObject root=JObject.Parse(text,new JsonLoadSettings{DuplicatePropertyNameHandling=DuplicatePropertyNameHandling.Error});
        // Requires exactly these properties, so an extra or missing one throws.
        Fields(root,"format","version","modelVersion","bindings","contacts");
        // Integer with equal min and max already throws for any other version number, so a wrong
        // version is rejected by that range check.
        if(Text(root["format"])!=Format||Integer(root["version"],FormatVersion,FormatVersion)!=FormatVersion||Integer(root["modelVersion"],ModelVersion,ModelVersion)!=ModelVersion)throw new ArgumentException("structural_profile_version_unsupported");
        var out_=new Dictionary<(long,string),Binding>();
        // Between 1 and 64 bindings are accepted.
        foreach(JToken t in Array(root["bindings"],1,64)){
            var b=Object(t);Fields(b,"definitionEpoch","definitionHash","catalogId","catalogHash","modules");
            long epoch=Long(b["definitionEpoch"],0,long.MaxValue);string hash=Text(b["definitionHash"]);
            // Epoch 0 must carry an empty hash, and every other epoch needs a 64-character
            // lowercase hex hash.
            if((epoch==0&&hash.Length!=0)||(epoch!=0&&!Hash(hash)))throw new ArgumentException("structural_profile_binding_invalid");
            string cid=Text(b["catalogId"]),chash=Text(b["catalogHash"]);
            // A catalog id that has a fixed hash must match it exactly. Any other id is accepted
            // only if it is a data catalog id.
            if(!Hash(chash)||(ConstructionModuleCatalog.TryGetFixedHash(cid,out string expectedHash)?chash!=expectedHash:!ConstructionModuleCatalog.IsDataCatalogId(cid)))throw new ArgumentException("structural_profile_catalog_invalid");
            // The epoch 0 binding describes the present catalog, so it must match currentCatalog
            // by id and hash. This also guarantees currentCatalog is non-null for the module
            // checks below.
            if(epoch==0){if(currentCatalog==null||currentCatalog.Id!=cid||currentCatalog.Hash!=chash)throw new ArgumentException("structural_profile_catalog_invalid");}
            var modules=new Dictionary<string,ConstructionStabilityRule>(StringComparer.Ordinal);
            // Each binding lists 1 to 32 modules.
            foreach(JToken mt in Array(b["modules"],1,32)){
                var m=Object(mt);Fields(m,"moduleId","material","capacity","requiredSupport","groundCapacity");
                string id=Key(m["moduleId"]),material=Key(m["material"]);int capacity=Integer(m["capacity"],0,MaxSupport),req=Integer(m["requiredSupport"],1,MaxSupport),ground=Integer(m["groundCapacity"],0,MaxSupport);
                // Module ids need the construction.module. prefix, and a repeated id throws. For
                // the current binding, each id must exist in the catalog and may have ground
                // capacity only when the module has terrain support faces.
                if(!id.StartsWith("construction.module.",StringComparison.Ordinal)||(epoch==0&&(!currentCatalog.Modules.TryGetValue(id,out var module)||(ground>0&&module.TerrainSupportFaces.Count==0)))||!modules.TryAdd(id,new ConstructionStabilityRule(material,capacity,req,ground)))throw new ArgumentException("structural_profile_module_invalid");
            }
            // A second binding with the same epoch and hash throws, and that includes a second
            // epoch 0 binding.
            if(!out_.TryAdd((epoch,hash),new Binding(cid,chash,modules)))throw new ArgumentException("structural_profile_binding_invalid");
        }
        var contacts=new Dictionary<(string,string),ConstructionStabilityContactRule>();
        // The contact list may be empty and holds at most 4096 entries. A repeated material pair
        // throws.
        foreach(JToken t in Array(root["contacts"],0,4096)){
            var c=Object(t);Fields(c,"supporterMaterial","dependentMaterial","transmissionBasisPoints","loss");
            var key=(Key(c["supporterMaterial"]),Key(c["dependentMaterial"]));
            var rule=new ConstructionStabilityContactRule(Integer(c["transmissionBasisPoints"],1,FullTransmission),Integer(c["loss"],0,MaxSupport));
            if(!contacts.TryAdd(key,rule))throw new ArgumentException("structural_profile_contact_invalid");
        }
        // definitionHash is stored as given and is not checked here.
        return new ConstructionStabilityProfiles(out_,contacts,definitionHash);
    }

    /// <summary>
    /// Catalog identity plus the module rules of one binding, exposed through a read-only wrapper.
    /// </summary>
    sealed class Binding { public Binding(string catalogId,string catalogHash,Dictionary<string,ConstructionStabilityRule> modules){CatalogId=catalogId;CatalogHash=catalogHash;Modules=new ReadOnlyDictionary<string,ConstructionStabilityRule>(modules);} public string CatalogId{get;} public string CatalogHash{get;} public IReadOnlyDictionary<string,ConstructionStabilityRule> Modules{get;} }
    static JObject Object(JToken value)=>value as JObject??throw new ArgumentException("structural_profile_field_invalid");
    static JArray Array(JToken value,int min,int max){var a=value as JArray??throw new ArgumentException("structural_profile_field_invalid");if(a.Count<min||a.Count>max)throw new ArgumentException("structural_profile_field_invalid");return a;}
    /// <summary>
    /// A JSON null is a token of type Null, so it passes Fields but fails here.
    /// </summary>
    static string Text(JToken value){if(value==null||value.Type!=JTokenType.String)throw new ArgumentException("structural_profile_field_invalid");return value.Value<string>();}
    /// <summary>
    /// Keys are 1 to 128 characters long and use only lowercase letters, digits, '.', '-' or '_'.
    /// </summary>
    static string Key(JToken value){string s=Text(value);return s.Length>0&&s.Length<=128&&s.All(ch=>ch is>='a'and<='z'||ch is>='0'and<='9'||ch is'.'or'-'or'_')?s:throw new ArgumentException("structural_profile_key_invalid");}
    /// <summary>
    /// Only JSON integer tokens pass, so floats and numeric strings throw.
    /// </summary>
    static long Long(JToken value,long min,long max){if(value?.Type!=JTokenType.Integer)throw new ArgumentException("structural_profile_field_invalid");long n=value.Value<long>();if(n<min||n>max)throw new ArgumentException("structural_profile_field_invalid");return n;}
    /// <summary>
    /// The bounds are int, so after the range check the checked cast cannot overflow.
    /// </summary>
    static int Integer(JToken value,int min,int max)=>checked((int)Long(value,min,max));
    static bool Hash(string value)=>value!=null&&value.Length==64&&value.All(ch=>ch is>='0'and<='9'||ch is>='a'and<='f');
    /// <summary>
    /// Property names compare ordinally. value[n] is C# null only when the property is absent.
    /// </summary>
    static void Fields(JObject value,params string[] names){
        if(value.Properties().Any(p=>!names.Contains(p.Name,StringComparer.Ordinal))||names.Any(n=>value[n]==null))throw new ArgumentException("structural_profile_field_invalid");
    }
}
