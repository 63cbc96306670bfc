/*
 * Defines three kinds of visual preset (a designer placement of a buildable asset, an item held in
 * one hand slot of one body, and an item's general look) and the shared JSON document for each.
 * Each static class hands PresetJson its own entry check, its key function and its error key.
 * PresetJson then turns a list into a compact JSON array, or parses one back. It rejects
 * oversized, malformed, invalid or duplicate-key documents with a FormatException carrying that
 * error key. Merge replaces entries by key or appends new ones, and Hash passes the text and
 * MaxChars on to SettingsSync.Hash.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace forever.RuntimeSupport;

/// <summary>A saved designer placement of one buildable asset.</summary>
public sealed class PlacementPreset
{
    public string Asset { get; set; } = "";
    public string Name { get; set; } = "";
    public float Scale { get; set; } = 1f;
    public float Height { get; set; }
    public float Yaw { get; set; }
    public float Pitch { get; set; }
    public float Roll { get; set; }
    public bool Storage { get; set; }

    /// <summary>
    /// A member-wise clone is enough here because every property is a string, float or bool, so the
    /// copy shares no state that can change.
    /// </summary>
    public PlacementPreset Copy() => (PlacementPreset)MemberwiseClone();
}

/// <summary>The shared designer_presets document: a JSON array of placement presets.</summary>
public static partial class DesignerPlacement
{
    public const float MaxHeight = 12f;

    /// <summary>
    /// Both bounds are inclusive, so 0.05 and 10 pass and zero or negative scales fail. NaN fails
    /// too, since every comparison with NaN is false.
    /// </summary>
    public static bool ValidScale(float scale) => scale >= .05f && scale <= 10f;
    public static bool ValidHeight(float height) => height >= -MaxHeight && height <= MaxHeight;
    public static bool ValidAngle(float angle) => angle >= -180f && angle <= 180f;

    /// <summary>
    /// The key joins the asset and the lower-cased name with a newline. Two presets of one asset
    /// whose names differ only in case are therefore duplicates and the whole list is refused. The
    /// same name on different assets is allowed.
    /// </summary>
    public static string Encode(IEnumerable<PlacementPreset> presets) =>
        PresetJson.Encode(presets.ToList(), Validate, p => p.Asset + "\n" + p.Name.ToLowerInvariant(), "designer_invalid_document");

    public static List<PlacementPreset> Decode(string content) =>
        PresetJson.Decode<PlacementPreset>(content, Validate, p => p.Asset + "\n" + p.Name.ToLowerInvariant(), "designer_invalid_document");

    /// <summary>
    /// Asset may be up to 128 characters and Name up to 40, and whitespace-only values fail.
    /// Storage takes no part in the check.
    /// </summary>
    static bool Validate(PlacementPreset p) =>
        !string.IsNullOrWhiteSpace(p.Asset) && p.Asset.Length <= 128 && !string.IsNullOrWhiteSpace(p.Name) && p.Name.Length <= 40
        && ValidScale(p.Scale) && ValidHeight(p.Height) && ValidAngle(p.Yaw) && ValidAngle(p.Pitch) && ValidAngle(p.Roll);
}

/// <summary>A colour for one material of one renderer (path below the model, material index), RGBA.</summary>
public sealed class EquipmentMaterialTint
{
    public string Path { get; set; } = "";
    public int Material { get; set; }
    /// <summary>
    /// The default is opaque white. PresetJson.Materials accepts only exactly four components, each
    /// between 0 and 1.
    /// </summary>
    public float[] Color { get; set; } = { 1f, 1f, 1f, 1f };
}

/// <summary>How one item sits in one hand slot of one body.</summary>
public sealed class EquipmentVisualPreset
{
    public string Body { get; set; } = "";
    public string Item { get; set; } = "";
    public string Slot { get; set; } = "";
    public float[] Position { get; set; } = { 0f, 0f, 0f };
    public float[] Rotation { get; set; } = { 0f, 0f, 0f };
    public float[] Scale { get; set; } = { 1f, 1f, 1f };
    /// <summary>
    /// Null means no tint and is written as a JSON null. When set, it must be four RGBA values
    /// between 0 and 1.
    /// </summary>
    public float[]? Tint { get; set; }
    public List<EquipmentMaterialTint> Materials { get; set; } = new List<EquipmentMaterialTint>();
    public bool TorchPose { get; set; }

    /// <summary>
    /// The JSON round trip gives the copy its own arrays and list, so editing the copy's Position
    /// or Materials leaves this preset unchanged.
    /// </summary>
    public EquipmentVisualPreset Copy() => PresetJson.Clone(this);
}

/// <summary>The shared equipment_visual_presets document: one preset per body, item and slot.</summary>
public static class EquipmentVisualPresets
{
    const string Invalid = "equipment_visual_invalid_document";

    /// <summary>
    /// For example, body "b", item "sword" and slot "main_hand" give "b|sword|main_hand".
    /// Comparison is ordinal, so unlike placement keys these are case-sensitive.
    /// </summary>
    public static string Key(EquipmentVisualPreset preset) => preset.Body + "|" + preset.Item + "|" + preset.Slot;

    public static string Encode(IEnumerable<EquipmentVisualPreset> presets) => PresetJson.Encode(presets.ToList(), Valid, Key, Invalid);
    public static List<EquipmentVisualPreset> Decode(string content) => PresetJson.Decode<EquipmentVisualPreset>(content, Valid, Key, Invalid);
    public static string Hash(string content) => SettingsSync.Hash(content, PresetJson.MaxChars);

    public static void Validate(EquipmentVisualPreset preset)
    {
        // A single bad preset is reported with the same error key as a bad document.
        if (!Valid(preset)) throw new FormatException(Invalid);
    }

    /// <summary>The current presets with each request replacing the one of its key, or added.</summary>
    public static List<EquipmentVisualPreset> Merge(IEnumerable<EquipmentVisualPreset> current, IEnumerable<EquipmentVisualPreset> requests) =>
        PresetJson.Merge(current, requests, Key);

    /// <summary>
    /// Position components must lie in -2..2, rotation in -360..360 and scale in 0.01..10. Slot
    /// must be exactly "main_hand" or "off_hand", with case counting.
    /// </summary>
    static bool Valid(EquipmentVisualPreset p) =>
        CharacterBodyAssets.IsValidKey(p.Body) && PresetJson.ValidItem(p.Item) && (p.Slot == "main_hand" || p.Slot == "off_hand")
        && PresetJson.Vector(p.Position, 3, -2f, 2f) && PresetJson.Vector(p.Rotation, 3, -360f, 360f) && PresetJson.Vector(p.Scale, 3, .01f, 10f)
        && (p.Tint == null || PresetJson.Color(p.Tint)) && PresetJson.Materials(p.Materials);
}

/// <summary>How one item looks wherever it is shown: scale, tint, per-material colours.</summary>
public sealed class ItemVisualPreset
{
    public string Item { get; set; } = "";
    public float Scale { get; set; } = 1f;
    public float[]? Tint { get; set; }
    public List<EquipmentMaterialTint> Materials { get; set; } = new List<EquipmentMaterialTint>();

    public ItemVisualPreset Copy() => PresetJson.Clone(this);

    /// <summary>The colour given to one material, or null for the material's own.</summary>
    public float[]? ColorOf(string path, int material) =>
        Materials.FirstOrDefault(t => t.Path == path && t.Material == material)?.Color;
}

/// <summary>The shared item_visual_presets document: one preset per item.</summary>
public static class ItemVisualPresets
{
    const string Invalid = "item_visual_invalid_document";

    /// <summary>
    /// Decoding this text gives an empty list.
    /// </summary>
    public static string Empty => "[]";

    /// <summary>
    /// The key is the item text as it stands, so "Sword" and "sword" are two separate presets.
    /// </summary>
    public static string Encode(IEnumerable<ItemVisualPreset> presets) => PresetJson.Encode(presets.ToList(), Valid, p => p.Item, Invalid);
    public static List<ItemVisualPreset> Decode(string content) => PresetJson.Decode<ItemVisualPreset>(content, Valid, p => p.Item, Invalid);
    public static string Hash(string content) => SettingsSync.Hash(content, PresetJson.MaxChars);

    public static List<ItemVisualPreset> Merge(IEnumerable<ItemVisualPreset> current, IEnumerable<ItemVisualPreset> requests) =>
        PresetJson.Merge(current, requests, p => p.Item);

    /// <summary>
    /// The scale range is the same as DesignerPlacement.ValidScale, written out here.
    /// </summary>
    static bool Valid(ItemVisualPreset p) =>
        PresetJson.ValidItem(p.Item) && p.Scale >= .05f && p.Scale <= 10f && (p.Tint == null || PresetJson.Color(p.Tint)) && PresetJson.Materials(p.Materials);
}

/// <summary>
/// The preset documents are JSON arrays in the fixed property order of their class, so a
/// decode and encode round trip gives the same text and the same hash. Every entry is checked,
/// and keys are unique; a failure is a FormatException carrying the document's error key.
/// </summary>
internal static class PresetJson
{
    /// <summary>
    /// Decode refuses longer text before it attempts any parsing.
    /// </summary>
    internal const int MaxChars = 262144;
    /// <summary>
    /// Both Encode and Decode check this count.
    /// </summary>
    const int MaxPresets = 4096;
    /// <summary>
    /// MissingMemberHandling.Error turns an unknown property into a JsonException, which Decode
    /// reports as invalid. Replace makes parsed arrays and lists take the place of the default ones
    /// instead of being merged into them. Include writes a null Tint as a property, so every entry
    /// keeps the same property order on the way out.
    /// </summary>
    static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
    {
        MissingMemberHandling = MissingMemberHandling.Error, NullValueHandling = NullValueHandling.Include,
        ObjectCreationHandling = ObjectCreationHandling.Replace, FloatParseHandling = FloatParseHandling.Double
    };

    internal static string Encode<T>(List<T> presets, Func<T, bool> valid, Func<T, string> key, string invalid)
    {
        // The check runs first, so an invalid list never becomes text.
        Check(presets, valid, key, invalid);
        return JsonConvert.SerializeObject(presets, Formatting.None, Settings);
    }

    internal static List<T> Decode<T>(string content, Func<T, bool> valid, Func<T, string> key, string invalid)
    {
        List<T>? presets;
        // The JSON text "null" parses to a null list, which the next line treats like a parse
        // failure. Only JsonException is caught here.
        try { presets = content.Length > MaxChars ? null : JsonConvert.DeserializeObject<List<T>>(content, Settings); }
        catch (JsonException) { presets = null; }
        if (presets == null) throw new FormatException(invalid);
        Check(presets, valid, key, invalid);
        return presets;
    }

    static void Check<T>(List<T> presets, Func<T, bool> valid, Func<T, string> key, string invalid)
    {
        // The count is tested first. Null and invalid entries are tested before keys, so the key
        // function never sees null. Keys compare ordinally; for example, two item presets keyed
        // "axe" make the distinct count one less than the list count, and the list is refused.
        if (presets.Count > MaxPresets || presets.Any(p => p == null || !valid(p)) || presets.Select(key).Distinct(StringComparer.Ordinal).Count() != presets.Count)
            throw new FormatException(invalid);
    }

    /// <summary>
    /// Cloning uses the same settings as the documents, so a clone matches what an encode and
    /// decode would give.
    /// </summary>
    internal static T Clone<T>(T value) => JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value, Settings), Settings)!;

    /// <summary>
    /// Replaced entries keep their position and new keys are added in request order. A later
    /// request with the same key as an earlier one replaces it, because the earlier one is already
    /// in the merged list. Nothing is validated here; Encode's check catches invalid results.
    /// </summary>
    internal static List<T> Merge<T>(IEnumerable<T> current, IEnumerable<T> requests, Func<T, string> key)
    {
        var merged = current.ToList();
        foreach (T request in requests)
        {
            int at = merged.FindIndex(p => key(p) == key(request));
            if (at >= 0) merged[at] = request; else merged.Add(request);
        }
        return merged;
    }

    /// <summary>
    /// Item keys may be up to 64 characters, and whitespace-only keys fail.
    /// </summary>
    internal static bool ValidItem(string item) => !string.IsNullOrWhiteSpace(item) && item.Length <= 64;

    /// <summary>
    /// A null array, a wrong length or any NaN component fails.
    /// </summary>
    internal static bool Vector(float[] values, int length, float min, float max) =>
        values != null && values.Length == length && values.All(v => v >= min && v <= max);

    internal static bool Color(float[] rgba) => Vector(rgba, 4, 0f, 1f);

    /// <summary>
    /// At most 64 entries are allowed, with a path of up to 256 characters and a material index of
    /// 0 or more. Each path and index pair must be unique: "Body" with 0 and "Body" with 1 pass,
    /// but two "Body" entries with 0 are refused.
    /// </summary>
    internal static bool Materials(List<EquipmentMaterialTint> materials) =>
        materials != null && materials.Count <= 64 && materials.All(t => t != null && t.Path != null && t.Path.Length <= 256 && t.Material >= 0 && Color(t.Color))
        && materials.Select(t => t.Path + "#" + t.Material).Distinct(StringComparer.Ordinal).Count() == materials.Count;
}
