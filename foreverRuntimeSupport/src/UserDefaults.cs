using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace forever.RuntimeSupport;

/// <summary>
/// The published user defaults ({"graphics":{..},"ui":{..}}), their validation and the
/// acknowledgement that records which revision an account accepted or declined.
/// </summary>
public static class UserDefaults
{
    static readonly string[] UiFlags = { "allowBots", "showTargetBounds", "showBreadcrumbs", "buildCtrlSuspendsSnap", "buildAltSuspendsGrid" };

    /// <summary>Parses and validates a defaults document; throws FormatException when invalid.</summary>
    public static JObject Parse(string json)
    {
        JObject root = SettingsSync.Parse(json) as JObject ?? throw new FormatException("defaults_invalid_document");
        if (root.Count != 2 || !(root["graphics"] is JObject graphics) || !(root["ui"] is JObject ui))
            throw new FormatException("defaults_invalid_document");
        Validate("graphics", graphics);
        Validate("ui", ui);
        return root;
    }

    /// <summary>Checks every key of a graphics or ui document against its rule.</summary>
    public static void Validate(string name, JObject document)
    {
        foreach (JProperty property in document.Properties())
            if (!(name == "graphics" ? ValidGraphics(property.Name, property.Value) : name == "ui" && ValidUi(property.Name, property.Value)))
                throw new FormatException("defaults_invalid_" + name + "_" + property.Name);
    }

    static bool ValidGraphics(string key, JToken value) => key switch
    {
        "windowMode" => value.Type == JTokenType.String && ((string)value! is "fullscreen" or "borderless" or "windowed"),
        "grassDistance" or "objectDistance" => InRange(value, GraphicsDistances.Min(key), GraphicsDistances.Max(key)),
        "fieldOfView" => InRange(value, 40, 110),
        "viewDistance" => InRange(value, 250, 10000),
        "detailDistance" => InRange(value, .25, 2),
        "fogStart" => InRange(value, .05, .95),
        "fullscreen" or "vSync" => value.Type == JTokenType.Boolean,
        "qualityLevel" or "targetFrameRate" => value.Type == JTokenType.Integer && (long)value >= -1 && (long)value <= 1000,
        _ => false
    };

    static bool ValidUi(string key, JToken value) =>
        key == "language" ? value.Type == JTokenType.String && ((string)value!).Length <= 10
        : key == "audioDistance" ? InRange(value, 5, 100)
        : key == "mouseSensitivity" ? InRange(value, .1, 5)
        : key == "maxZoomDistance" ? InRange(value, 6, 100)
        : UiFlags.Contains(key) ? value.Type == JTokenType.Boolean
        : ThirdPersonCameraSettings.Contains(key) && InRange(value, 0, ThirdPersonCameraSettings.Maximum(key));

    static bool InRange(JToken value, double min, double max) =>
        (value.Type == JTokenType.Float || value.Type == JTokenType.Integer) && (double)value >= min && (double)value <= max;

    /// <summary>True when the acknowledgement names exactly this revision and hash.</summary>
    public static bool IsAcknowledged(string? ackContent, int revision, string hash)
    {
        if (string.IsNullOrEmpty(ackContent)) return false;
        try
        {
            return SettingsSync.Parse(ackContent) is JObject ack && ack.Value<int?>("revision") == revision && ack.Value<string>("hash") == hash;
        }
        catch (Newtonsoft.Json.JsonException) { return false; }
    }

    /// <summary>A defaults command must name the revision and hash on offer; otherwise the client reloads.</summary>
    public static void RequireVersion(JObject request, int revision, string hash)
    {
        if (request.Value<int?>("revision") != revision || request.Value<string>("hash") != hash)
            throw new InvalidOperationException("defaults_changed_reload");
    }

    /// <summary>The user's document with the defaults' keys set over it, in canonical form.</summary>
    public static string Apply(string? currentDocument, JObject defaults)
    {
        var merged = string.IsNullOrEmpty(currentDocument) ? new JObject() : (JObject)SettingsSync.Parse(currentDocument);
        foreach (JProperty property in defaults.Properties()) merged[property.Name] = property.Value.DeepClone();
        return SettingsSync.Canonicalize(merged.ToString());
    }
}

/// <summary>The grass and object view distances: their bounds, defaults and resolution.</summary>
public static partial class GraphicsDistances
{
    public static float Min(string key) => key == "objectDistance" ? 50f : 10f;
    public static float Max(string key) => key == "objectDistance" ? 5000f : 500f;
    public static float Default(string key) => key == "objectDistance" ? 380f : 120f;

    /// <summary>A stored distance wins (clamped); without one, the default scaled by the detail distance.</summary>
    public static float Resolve(string key, float? stored, float? detailDistance) =>
        Math.Clamp(stored ?? Default(key) * (detailDistance ?? 1f), Min(key), Max(key));

    /// <summary>Resolves from a graphics document's JSON; an unreadable document gives the default.</summary>
    public static float ResolveFromDocument(string key, string graphicsJson)
    {
        try
        {
            var graphics = SettingsSync.Parse(graphicsJson) as JObject;
            return Resolve(key, graphics?.Value<float?>(key), graphics?.Value<float?>("detailDistance"));
        }
        catch (Exception e) when (e is Newtonsoft.Json.JsonException || e is FormatException || e is InvalidCastException) { return Default(key); }
    }

    public static bool TryParse(string key, string value, ref float distance, ref string? error)
    {
        if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed)
            || float.IsNaN(parsed) || parsed < Min(key) || parsed > Max(key))
        {
            error = string.Format(CultureInfo.InvariantCulture, "number {0}..{1} expected", Min(key), Max(key));
            return false;
        }
        distance = parsed;
        return true;
    }
}

/// <summary>The account's designer document: the yaw and height steps of the build tools.</summary>
public static partial class DesignerWorkflow
{
    public static bool TryStep(string key, string? value, out float step)
    {
        step = 0f;
        return value != null && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out step) && ValidStep(key, step);
    }

    /// <summary>Yaw steps are (0, 180] degrees, height steps (0, 12] metres.</summary>
    static bool ValidStep(string key, double step) =>
        key == "yawStep" ? step > 0 && step <= 180 : key == "heightStep" && step > 0 && step <= DesignerPlacement.MaxHeight;

    public static void Validate(JObject document)
    {
        foreach (JProperty property in document.Properties())
            if (!(property.Value.Type == JTokenType.Float || property.Value.Type == JTokenType.Integer)
                || !ValidStep(property.Name, (double)property.Value))
                throw new FormatException("designer_steps_invalid");
    }

    /// <summary>Turns an angle and wraps it into [-180, 180).</summary>
    public static float Rotate(float angle, float delta)
    {
        float turned = (angle + delta + 180f) % 360f;
        return (turned < 0f ? turned + 360f : turned) - 180f;
    }

    /// <summary>
    /// The asset index of the visible row after (direction 1) or before (-1) the selected asset,
    /// wrapping at both ends; from an asset not in the rows, the first or last row; -1 without rows.
    /// </summary>
    public static int NextIndex(List<(int Index, string Asset, string Label)> rows, int selectedIndex, int direction)
    {
        if (rows.Count == 0) return -1;
        int at = rows.FindIndex(row => row.Index == selectedIndex);
        int next = at < 0 ? (direction > 0 ? 0 : rows.Count - 1) : ((at + Math.Sign(direction)) % rows.Count + rows.Count) % rows.Count;
        return rows[next].Index;
    }

    public static float OffsetHeight(float height, float delta) =>
        Math.Clamp(height + delta, -DesignerPlacement.MaxHeight, DesignerPlacement.MaxHeight);
}

/// <summary>The account's interactions document: per target category, its default action.</summary>
public static class InteractionPreferences
{
    static readonly Dictionary<string, string[]> Actions = new Dictionary<string, string[]>(StringComparer.Ordinal)
    {
        ["npc"] = new[] { "talk" }, ["storage"] = new[] { "open" }, ["site"] = new[] { "deliver", "cancel", "extend" },
        ["worksite"] = new[] { "craft", "extend" }, ["pickup"] = new[] { "pickup" }, ["vegetation"] = new[] { "harvest" }
    };

    /// <summary>Whether the action may be saved as the category's default (removal never may).</summary>
    public static bool Allows(string category, string? action) =>
        action != null && Actions.TryGetValue(category, out string[]? allowed) && Array.IndexOf(allowed, action) >= 0;

    public static void Validate(JObject document)
    {
        foreach (JProperty property in document.Properties())
            if (property.Value.Type != JTokenType.String || !Allows(property.Name, (string?)property.Value))
                throw new FormatException("interaction_invalid_preference");
    }
}
