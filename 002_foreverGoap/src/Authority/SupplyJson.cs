/*
 * Parses a supply definition from JSON strictly. First it deserializes into private shapes where
 * every property is required, unknown properties are rejected and enums must be written by name.
 * It then derives a version string from the declared Version plus a hash of the compact JSON.
 * Finally it copies facts, actions, sites and the goal into domain objects and wraps them in a
 * SupplyDefinition.
 */
using forever.Goap.Planning;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace forever.Goap.Authority;

public static class SupplyJson
{
    /// <summary>
    /// MissingMemberHandling.Error makes an unexpected property fail the parse. AllowIntegerValues
    /// = false rejects numeric enum values, so "Kind": 0 fails while a name is accepted.
    /// </summary>
    private static readonly JsonSerializerSettings Settings = new()
    {
        MissingMemberHandling = MissingMemberHandling.Error,
        Converters = { new StringEnumConverter { AllowIntegerValues = false } }
    };

    /// <summary>
    /// Required.Always fails the parse both when a property is absent and when it is explicitly
    /// null.
    /// </summary>
    private sealed class Document
    {
        [JsonProperty(Required = Required.Always)] public string Version { get; set; } = "";
        [JsonProperty(Required = Required.Always)] public List<FactData> Facts { get; set; } = [];
        [JsonProperty(Required = Required.Always)] public List<ActionData> Actions { get; set; } = [];
        [JsonProperty(Required = Required.Always)] public List<SiteData> Sites { get; set; } = [];
        [JsonProperty(Required = Required.Always)] public GoalData Goal { get; set; } = new();
        [JsonProperty(Required = Required.Always)] public int InventoryCapacity { get; set; }
        [JsonProperty(Required = Required.Always)] public double MovementSpeed { get; set; }
    }

    private sealed class FactData
    {
        [JsonProperty(Required = Required.Always)] public string Id { get; set; } = "";
        [JsonProperty(Required = Required.Always)] public FactKind Kind { get; set; }
        [JsonProperty(Required = Required.Always)] public int Minimum { get; set; }
        [JsonProperty(Required = Required.Always)] public int Maximum { get; set; }
    }

    private sealed class ConditionData
    {
        [JsonProperty(Required = Required.Always)] public string FactId { get; set; } = "";
        [JsonProperty(Required = Required.Always)] public Comparison Comparison { get; set; }
        [JsonProperty(Required = Required.Always)] public int Value { get; set; }
    }

    private sealed class EffectData
    {
        [JsonProperty(Required = Required.Always)] public string FactId { get; set; } = "";
        [JsonProperty(Required = Required.Always)] public EffectKind Kind { get; set; }
        [JsonProperty(Required = Required.Always)] public int Value { get; set; }
    }

    private sealed class ActionData
    {
        [JsonProperty(Required = Required.Always)] public string Id { get; set; } = "";
        [JsonProperty(Required = Required.Always)] public string ExecutorKey { get; set; } = "";
        [JsonProperty(Required = Required.Always)] public string TargetId { get; set; } = "";
        [JsonProperty(Required = Required.Always)] public int Amount { get; set; }
        [JsonProperty(Required = Required.Always)] public double Cost { get; set; }
        [JsonProperty(Required = Required.Always)] public List<ConditionData> Preconditions { get; set; } = [];
        [JsonProperty(Required = Required.Always)] public List<EffectData> Effects { get; set; } = [];
    }

    private sealed class SiteData
    {
        [JsonProperty(Required = Required.Always)] public string TargetId { get; set; } = "";
        [JsonProperty(Required = Required.Always)] public string QuantityFactId { get; set; } = "";
        [JsonProperty(Required = Required.Always)] public int LocationIndex { get; set; }
        /// <summary>
        /// Positions are read as decimal rather than double.
        /// </summary>
        [JsonProperty(Required = Required.Always)] public decimal PositionX { get; set; }
        [JsonProperty(Required = Required.Always)] public decimal PositionZ { get; set; }
        [JsonProperty(Required = Required.Always)] public int InitialAmount { get; set; }
    }

    private sealed class GoalData
    {
        [JsonProperty(Required = Required.Always)] public string Id { get; set; } = "";
        [JsonProperty(Required = Required.Always)] public List<ConditionData> Conditions { get; set; } = [];
    }

    public static SupplyDefinition Parse(string json)
    {
        // JSON text that is just "null" deserializes to null and is reported as empty.
        var document = JsonConvert.DeserializeObject<Document>(json, Settings)
            ?? throw new ArgumentException("Supply definition is empty.");
        // Re-parsing and printing with Formatting.None removes whitespace, so the hash does not
        // change with indentation or line breaks. A change in property order or values still
        // changes it.
        var canonical = JToken.Parse(json).ToString(Formatting.None);
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(canonical));
        // The first 8 hash bytes become 16 lowercase hex digits, because BitConverter puts dashes
        // between bytes and those are removed. Version "v1" gives "v1-" followed by 16 hex digits,
        // 19 characters in all.
        var version = document.Version + "-" + BitConverter.ToString(hash, 0, 8).Replace("-", "").ToLowerInvariant();
        // With 17 characters taken by the dash and hash, the declared Version can be at most 23
        // characters long.
        if (version.Length > 40) throw new ArgumentException("Definition version is too long for the command contract.");

        var facts = new List<FactDefinition>();
        // Facts keep their document order. Any range checks are left to the FactDefinition
        // constructor.
        foreach (var f in document.Facts) facts.Add(new FactDefinition(f.Id, f.Kind, f.Minimum, f.Maximum));
        var actions = new List<ActionDefinition>();
        foreach (var a in document.Actions)
        {
            var effects = new List<FactEffect>();
            foreach (var e in a.Effects) effects.Add(new FactEffect(e.FactId, e.Kind, e.Value));
            // Each action gets fresh lists for its effects and preconditions, so the results share
            // no lists with the parsed document.
            actions.Add(new ActionDefinition(a.Id, a.ExecutorKey, a.TargetId, a.Amount, a.Cost, Conditions(a.Preconditions), effects));
        }
        var sites = new List<SupplySiteDefinition>();
        foreach (var s in document.Sites) sites.Add(new SupplySiteDefinition(s.TargetId, s.QuantityFactId, s.LocationIndex, s.PositionX, s.PositionZ, s.InitialAmount));
        var goal = new GoalDefinition(document.Goal.Id, Conditions(document.Goal.Conditions));
        // The derived version, not the raw Version field, goes into the domain. Inventory capacity
        // and speed stay beside it on the definition.
        return new SupplyDefinition(new GoapDomain(version, facts, actions, goal), sites, document.InventoryCapacity, document.MovementSpeed);
    }

    private static List<FactCondition> Conditions(IEnumerable<ConditionData> values)
    {
        var result = new List<FactCondition>();
        // Keeps the input order.
        foreach (var c in values) result.Add(new FactCondition(c.FactId, c.Comparison, c.Value));
        return result;
    }
}
