/*
 * Builds MovementSettings from a JSON document and throws on anything missing or out of range.
 * Controller, Planet and Motor sections supply numeric values, each checked for presence, numeric
 * type, finiteness and sign. Roll, prone, swim and gravity-factor values then come from
 * MotionTuning.Read over the same text. Any fields not set here, such as CrouchSpeedFactor and
 * GroundSnapDistance, keep their defaults.
 */
namespace forever.Movement;

using System;
using forever.RuntimeSupport;
using Newtonsoft.Json.Linq;

/// <summary>Fail-closed parser for the movement settings document.</summary>
public static class MovementSettingsCodec
{
    public static MovementSettings Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) throw new FormatException("movement_document_empty");
        // Malformed JSON, or a top-level value that is not an object, throws from JObject.Parse.
        JObject root = JObject.Parse(json);
        MovementSettings settings = new()
        {
            MaxGroundSpeed = Number(root, "Controller", "MaxStableMoveSpeed", true),
            GroundSharpness = Number(root, "Controller", "StableMovementSharpness", true),
            MaxAirSpeed = Number(root, "Controller", "MaxAirMoveSpeed", false),
            AirAcceleration = Number(root, "Controller", "AirAccelerationSpeed", false),
            AirDrag = Number(root, "Controller", "Drag", false),
            JumpSpeed = Number(root, "Controller", "JumpUpSpeed", false),
            Gravity = Number(root, "Planet", "GravityStrength", true),
            BodyRadius = Number(root, "Motor", "CapsuleRadius", true),
            StandHeight = Number(root, "Motor", "CapsuleHeight", true),
            StepHeight = Number(root, "Motor", "MaxStepHeight", false),
            MaxSlopeDegrees = Number(root, "Motor", "MaxStableSlopeAngle", true),
        };
        // Slope must also stay below 90° here, and the capsule height must cover at least its two
        // end radii.
        if (settings.MaxSlopeDegrees >= 90 || settings.StandHeight < 2 * settings.BodyRadius) throw new FormatException("movement_capsule_or_slope_invalid");
        System.Collections.Generic.Dictionary<string, float> shared = MotionTuning.Read(json);
        // A key missing from the shared tuning dictionary throws KeyNotFoundException from the
        // indexer.
        settings.RollSpeed = shared["RollSpeed"]; settings.RollDuration = shared["RollDuration"]; settings.RollCooldown = shared["RollCooldown"]; settings.RollRecoveryDuration = shared["RollRecoveryDuration"]; settings.ProneSpeedFactor = shared["ProneSpeedFactor"]; settings.SwimSpeed = shared["SwimSpeed"]; settings.SwimSharpness = shared["SwimSharpness"]; settings.JumpGravityFactor = shared["JumpGravityFactor"];
        return settings;
    }
    /// <summary>
    /// positive demands a value above zero; otherwise zero is also allowed and only negatives fail.
    /// Strings and other token types are rejected even when they hold numbers.
    /// </summary>
    private static double Number(JObject root, string section, string key, bool positive)
    {
        if (root[section] is not JObject group) throw new FormatException("movement_section_missing " + section);
        JToken? token = group[key]; if (token is null || token.Type is not JTokenType.Float and not JTokenType.Integer) throw new FormatException("movement_value_missing " + section + "." + key);
        double value = (double)token; if (double.IsNaN(value) || double.IsInfinity(value) || (positive ? value <= 0 : value < 0)) throw new FormatException("movement_value_invalid " + section + "." + key); return value;
    }
}
