using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace forever.RuntimeSupport;

public static partial class CharacterBodyAssets
{
    /// <summary>The prefab of a body key in the asset release (the default body's for an invalid key).</summary>
    public static string AssetPath(string? key) => "assets/thirdparty/curatedb6/generated/" + KeyOrDefault(key) + ".prefab";

    /// <summary>Bodies outside the player appearances: they bring their own materials and clips.</summary>
    public static bool IsSourceLocalBody(string body) => Array.IndexOf(CharacterAppearanceCatalog.Bodies, body) < 0;
}

/// <summary>The bodies a preview can show: the player bodies and the resident and creature bodies.</summary>
public static class CharacterPreviewCatalog
{
    static readonly string[] Bodies = CharacterAppearanceCatalog.Bodies.Concat(new[]
        { "polytope_zombie", "polytope_plague_doctor", "polytope_priest", "polytope_skeleton", "ursa_goat", "ursa_sheep" }).ToArray();

    /// <summary>The bodies whose prefab is loaded.</summary>
    public static string[] AvailableBodies(Func<string, bool> loaded) => Bodies.Where(body => loaded(CharacterBodyAssets.AssetPath(body))).ToArray();

    public static string[] Filter(string[] bodies, string filter) =>
        string.IsNullOrWhiteSpace(filter) ? bodies : bodies.Where(body => body.Contains(filter.Trim(), StringComparison.OrdinalIgnoreCase)).ToArray();

    /// <summary>The idle clip among a controller's clips: "Idle_Loop", else the first named Idle; null without one.</summary>
    public static string? IdleClip(IEnumerable<string> clipNames)
    {
        string[] names = clipNames.ToArray();
        return names.FirstOrDefault(name => name == "Idle_Loop") ?? names.FirstOrDefault(name => name.Contains("Idle", StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>The preview camera's zoom: 0.5 to 3 times, as a narrower field of view than the 30° at 1.</summary>
public static class CharacterPreviewFraming
{
    const float MinZoom = .5f, MaxZoom = 3f, BaseFieldOfView = 30f;

    public static float ClampZoom(float zoom) => float.IsNaN(zoom) ? 1f : Math.Clamp(zoom, MinZoom, MaxZoom);

    public static float FieldOfView(float zoom) => BaseFieldOfView / ClampZoom(zoom);

    /// <summary>A wheel notch away from the viewer (positive) zooms out by a tenth.</summary>
    public static float ScrollZoom(float zoom, float scrollDelta) => ClampZoom(zoom * MathF.Pow(1.1f, -scrollDelta));

    /// <summary>In front of the camera and within the central 40% of the viewport both ways.</summary>
    public static bool IsCentralViewport(float x, float y, float depth) => depth > 0f && Math.Abs(x - .5f) <= .2f && Math.Abs(y - .5f) <= .2f;
}

/// <summary>The asset bundles a character preview needs: the character and animation bundles.</summary>
public static class CharacterPreviewBundles
{
    public static bool Contains(string bundle) =>
        bundle != null && (bundle.StartsWith("characters", StringComparison.Ordinal) || bundle.StartsWith("animations", StringComparison.Ordinal));
}

/// <summary>A clip of an animation library: its name in the controller, label, length in seconds, and whether it loops.</summary>
public sealed class AnimationPreviewClip
{
    public string Name { get; set; } = "";
    public string Label { get; set; } = "";
    public float Length { get; set; }
    public bool Loop { get; set; }
}

/// <summary>An animation controller in the release and the clips of it the preview lists.</summary>
public sealed class AnimationPreviewLibrary
{
    public string Key { get; set; } = "";
    public string Controller { get; set; } = "";
    public List<AnimationPreviewClip> Clips { get; set; } = new List<AnimationPreviewClip>();
}

/// <summary>One row of the animation preview: a clip of a library, shown under a label (its name when none).</summary>
public readonly struct AnimationPreviewEntry
{
    public AnimationPreviewEntry(string library, string group, string label, AnimationPreviewClip clip)
    {
        Library = library;
        Group = group;
        Label = string.IsNullOrEmpty(label) ? clip.Name : label;
        Clip = clip.Name;
        Length = clip.Length;
        Loop = clip.Loop;
    }

    public string Library { get; }
    public string Group { get; }
    public string Label { get; }
    public string Clip { get; }
    public float Length { get; }
    public bool Loop { get; }
}

/// <summary>
/// The animation catalog of the release (animationcatalog.json): {"Libraries":[{"Key",
/// "Controller","Clips":[{"Name","Label","Length","Loop"}]}]}. Anything else is a FormatException.
/// </summary>
public sealed class AnimationPreviewCatalog
{
    public List<AnimationPreviewLibrary> Libraries { get; set; } = new List<AnimationPreviewLibrary>();

    public static AnimationPreviewCatalog Parse(string json)
    {
        var catalog = Wire.Decode<AnimationPreviewCatalog>(Encoding.UTF8.GetBytes(json ?? ""));
        Wire.Require(catalog.Libraries != null && catalog.Libraries.All(l => l != null && Wire.Key(l.Key, 1, 64) && !string.IsNullOrEmpty(l.Controller)
            && l.Clips != null && l.Clips.All(c => c != null && !string.IsNullOrEmpty(c.Name) && c.Label != null && c.Length >= 0 && float.IsFinite(c.Length)))
            && catalog.Libraries.Select(l => l.Key).Distinct().Count() == catalog.Libraries.Count, "animation_catalog_invalid");
        return catalog;
    }

    public IReadOnlyList<AnimationPreviewEntry> Entries() =>
        Libraries.SelectMany(library => library.Clips.Select(clip => new AnimationPreviewEntry(library.Key, library.Key, clip.Label, clip))).ToArray();

    /// <summary>The entries whose label, clip or group contains the filter, ignoring case.</summary>
    public static IReadOnlyList<AnimationPreviewEntry> Filter(IReadOnlyList<AnimationPreviewEntry> entries, string filter)
    {
        if (string.IsNullOrWhiteSpace(filter)) return entries;
        string term = filter.Trim();
        return entries.Where(e => e.Label.Contains(term, StringComparison.OrdinalIgnoreCase) || e.Clip.Contains(term, StringComparison.OrdinalIgnoreCase)
            || e.Group.Contains(term, StringComparison.OrdinalIgnoreCase)).ToArray();
    }

    /// <summary>Single-frame reference poses (A pose, T pose).</summary>
    public static bool IsKnownPose(string clip) => clip != null && clip.EndsWith("Pose", StringComparison.OrdinalIgnoreCase);

    /// <summary>The selection moved by delta within the list; -1 for an empty list.</summary>
    public static int MoveSelection(int selected, int delta, int count) =>
        count <= 0 ? -1 : selected < 0 ? (delta >= 0 ? 0 : count - 1) : Math.Clamp(selected + delta, 0, count - 1);

    /// <summary>The play time after delta seconds: wrapped when looping, else held at the end, which finishes it.</summary>
    public static float Advance(float time, float delta, float length, bool loop, out bool finished)
    {
        finished = false;
        if (!(length > 0f)) { finished = !loop; return 0f; }
        float next = time + Math.Max(0f, delta);
        if (loop) return next % length;
        finished = next >= length;
        return Math.Min(next, length);
    }
}

/// <summary>A colour a body's material property takes.</summary>
public sealed class AppearanceColor
{
    public string Property { get; set; } = "";
    public float R { get; set; }
    public float G { get; set; }
    public float B { get; set; }
}

/// <summary>
/// The renderer parts of a body that an appearance switches, and the colours it sets. The
/// appearance catalog offers only the body, so a valid appearance shows its body whole.
/// </summary>
public sealed class CharacterAppearanceParts
{
    readonly string[] parts;

    CharacterAppearanceParts(string[] parts) { this.parts = parts; }

    public static CharacterAppearanceParts Find(string body) => new CharacterAppearanceParts(Array.Empty<string>());

    public IEnumerable<string> AllParts() => parts;

    /// <summary>A resident's appearance, the same for the same id.</summary>
    public static CharacterAppearance ResidentAppearance(string residentId) => new CharacterAppearance();

    public static bool TryResolve(CharacterAppearance appearance, out string[] selected, out AppearanceColor[] colors)
    {
        selected = CharacterAppearanceCatalog.IsValid(appearance) ? Find(appearance.Body).AllParts().ToArray() : Array.Empty<string>();
        colors = Array.Empty<AppearanceColor>();
        return CharacterAppearanceCatalog.IsValid(appearance);
    }
}

public static partial class DesignerPlacement
{
    static readonly (string Category, string[] Words)[] Categories =
    {
        ("mushrooms", new[] { "mushroom" }),
        ("vegetation", new[] { "tree", "bush", "plant", "grass", "flower", "fern", "branch" }),
        ("rocks", new[] { "rock", "stone", "boulder", "cliff" }),
        ("characters", new[] { "polytope", "ursa", "quaternius", "character", "mannequin" }),
        ("equipment", new[] { "axe", "sword", "hammer", "shield", "dagger", "mace", "torch", "bek_" }),
        ("interior", new[] { "chair", "table", "bed", "chest", "barrel", "shelf", "cabinet", "bench" })
    };

    /// <summary>The asset's name to show: its file name without the "designer_" prefix, words spaced.</summary>
    public static string Label(string asset)
    {
        string name = Path.GetFileNameWithoutExtension(asset ?? "");
        if (name.StartsWith("designer_", StringComparison.Ordinal)) name = name.Substring("designer_".Length);
        return name.Replace('_', ' ').Trim();
    }

    /// <summary>The designer category of an asset by the words of its name; "props" for the rest.</summary>
    public static string Category(string asset)
    {
        string name = Path.GetFileNameWithoutExtension(asset ?? "").ToLowerInvariant();
        return Categories.FirstOrDefault(c => c.Words.Any(name.Contains)).Category ?? "props";
    }
}

public static partial class DesignerWorkflow
{
    /// <summary>
    /// The catalog rows of a category ("" for all) whose label contains the query, ordered by
    /// category, label (ignoring case), asset name and index.
    /// </summary>
    public static List<(int Index, string Asset, string Label)> VisibleRows(string[] assets, string query, string category) =>
        assets.Select((asset, index) => (Index: index, Asset: asset, Label: DesignerPlacement.Label(asset), Category: DesignerPlacement.Category(asset)))
            .Where(row => (string.IsNullOrEmpty(category) || row.Category == category) && row.Label.Contains(query ?? "", StringComparison.OrdinalIgnoreCase))
            .OrderBy(row => row.Category, StringComparer.Ordinal).ThenBy(row => row.Label, StringComparer.OrdinalIgnoreCase)
            .ThenBy(row => row.Asset, StringComparer.Ordinal).ThenBy(row => row.Index)
            .Select(row => (row.Index, row.Asset, row.Label)).ToList();
}

public static partial class GraphicsDistances
{
    /// <summary>The vegetation layers' view ranges at the default distances, by VegetationLayer (trees, bushes, rocks, details, grass).</summary>
    static readonly float[] DefaultLayerRanges = { 380f, 150f, 180f, 60f, 55f };
    static readonly bool[] GrassLayer = { false, false, false, true, true };

    /// <summary>Each layer's range scaled with the object or grass distance from the defaults.</summary>
    public static void LayerRanges(float objectDistance, float grassDistance, float[] ranges)
    {
        for (int layer = 0; layer < ranges.Length && layer < DefaultLayerRanges.Length; layer++)
            ranges[layer] = DefaultLayerRanges[layer] * (GrassLayer[layer]
                ? grassDistance / Default("grassDistance") : objectDistance / Default("objectDistance"));
    }
}
