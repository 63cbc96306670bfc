using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace forever.RuntimeSupport;

/// <summary>
/// The roll, prone, swim and jump-gravity values of the settings document's Controller section,
/// with the ranges server and client accept.
/// </summary>
public static class MotionTuning
{
    /// <summary>A tunable value; a Boolean one is stored as 0 or 1.</summary>
    public readonly struct Field
    {
        public Field(string name, float min, float max) { Name = name; Min = min; Max = max; Boolean = false; }
        public string Name { get; }
        public bool Boolean { get; }
        public float Min { get; }
        public float Max { get; }
    }

    public static readonly IReadOnlyList<Field> Fields = new[]
    {
        new Field("RollSpeed", 0.5f, 30f),
        new Field("RollDuration", 0.1f, 3f),
        new Field("RollCooldown", 0f, 10f),
        new Field("RollRecoveryDuration", 0f, 3f),
        new Field("ProneSpeedFactor", 0.05f, 1f),
        new Field("ProneCapsuleHeight", 0.2f, 3f),
        new Field("SwimSpeed", 0.1f, 20f),
        new Field("SwimSharpness", 0.1f, 30f),
        new Field("JumpGravityFactor", 0.1f, 5f),
    };

    /// <summary>
    /// Every field must be a JSON number within its range; anything else throws FormatException
    /// naming the key.
    /// </summary>
    public static Dictionary<string, float> Read(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) throw new FormatException("motion_document_empty");
        if (JObject.Parse(json)["Controller"] is not JObject controller) throw new FormatException("motion_section_missing Controller");
        Dictionary<string, float> values = new();
        foreach (Field field in Fields)
        {
            JToken? token = controller[field.Name];
            if (token is null || token.Type is not JTokenType.Float and not JTokenType.Integer) throw new FormatException("motion_value_missing Controller." + field.Name);
            float value = (float)token;
            if (!(value >= field.Min && value <= field.Max)) throw new FormatException("motion_value_invalid Controller." + field.Name);
            values[field.Name] = value;
        }
        return values;
    }

    public static void Validate(string json) => Read(json);

    /// <summary>A local value is pulled into the field's range, so no client runs a motion the server refuses.</summary>
    public static float Resolve(string name, float fallback)
    {
        foreach (Field field in Fields)
            if (field.Name == name) return float.IsNaN(fallback) ? field.Min : Math.Clamp(fallback, field.Min, field.Max);
        throw new ArgumentException("motion_field_unknown " + name, nameof(name));
    }
}
