/*
 * Keeps a registry of host-published assets keyed by runtime path and turns each asset into GUI
 * content: an icon texture plus a tooltip with credits from its provenance sources. ReplaceCatalog
 * passes each asset of a channel through Register and then drops paths that no channel lists any
 * more. Asset, Item and Details read that registry, and Asset returns a texture only when the
 * loaded output hash matches the published preview digest. The drawing helpers count icon draws
 * per surface during Repaint events, so ItemPaintSummary and VerifyItemPaint can check that an
 * icon really appeared within the last two frames. ResetSession clears all of this shared state
 * together.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using forever.Networking.Assets;
using forever.Networking.Equipment;
using forever.RuntimeSupport;
using Newtonsoft.Json;
using UnityEngine;

public static class AssetPreviewResolver
{
    /// <summary>
    /// Registered record for one asset; Preview stays null when the provenance has no preview or
    /// when parsing or validation failed.
    /// </summary>
    private sealed class Original
    {
        public Guid Id;
        public string Path;
        public string Provenance;
        public AssetPreviewMetadata Preview;
        public IReadOnlyList<AssetSourceEvidence> Sources;
    }

    /// <summary>
    /// One repaint pass of a surface: the frame it began in, and how many times each item key was
    /// drawn with an image.
    /// </summary>
    private sealed class ItemPaint
    {
        public int Frame;
        public readonly Dictionary<string, int> Loaded = new Dictionary<string, int>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Keyed by runtime path without regard to case, so two paths differing only in case share one
    /// entry; the catalog path sets use the same comparer.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Original> originals = new ConcurrentDictionary<string, Original>(StringComparer.OrdinalIgnoreCase);
    private static readonly object gate = new object();
    /// <summary>
    /// Maps a channel to the paths it currently publishes; a path stays in originals while any
    /// channel still lists it.
    /// </summary>
    private static readonly Dictionary<string, HashSet<string>> catalogs = new Dictionary<string, HashSet<string>>();
    /// <summary>
    /// Holds each warning text already logged, so an identical message is logged once until
    /// ResetSession.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> reported = new ConcurrentDictionary<string, byte>();
    private static readonly Dictionary<string, ItemPaint> itemPaints = new Dictionary<string, ItemPaint>();

    public static void BeginItemPaint(string surface)
    {
        // Only Repaint events start a pass, so the counts reflect drawn frames and not layout or
        // input passes.
        if (Event.current == null || Event.current.type != EventType.Repaint) return;
        itemPaints[surface] = new ItemPaint { Frame = Time.frameCount };
    }

    public static void RecordItemPaint(string surface, string itemKey, GUIContent content)
    {
        if (Event.current == null || Event.current.type != EventType.Repaint || content.image == null ||
            !itemPaints.TryGetValue(surface, out ItemPaint paint) || paint.Frame != Time.frameCount) return;
        // TryGetValue leaves draws at 0 for a key not yet seen, so the first draw stores 1.
        paint.Loaded.TryGetValue(itemKey, out int draws);
        paint.Loaded[itemKey] = draws + 1;
    }

    public static string ItemIconSource(string itemKey)
    {
        // Builds a diagnostic line; fields of an unregistered asset come out empty, or 0 for
        // sourceCount.
        string asset = ItemModelCatalog.GroundAssetKeyOf(itemKey);
        string path = ItemModelCatalog.PrefabPathOf(asset);
        originals.TryGetValue(path, out Original meta);
        return "item=" + itemKey + ",originalModel=" + ItemModelCatalog.ModelAssetKeyOf(itemKey) +
            ",displayAsset=" + asset + ",assetId=" + (meta == null ? "" : meta.Id.ToString("D")) +
            ",previewPath=" + (meta?.Preview?.RuntimePath ?? "") + ",iconLoaded=" + (Item(itemKey, "").image != null) +
            ",sourceCount=" + (meta?.Sources?.Count ?? 0) +
            ",attribution=" + string.Join(" / ", (meta?.Sources ?? Array.Empty<AssetSourceEvidence>()).Select(source =>
                source.Publisher + " · " + source.PackageName + " · " + source.LicenseId + " " + source.LicenseVersion + " · " + source.SourceUrl).Distinct());
    }

    public static string ItemPaintSummary(string surface)
    {
        // A pass older than two frames counts as stale: begun at frame 100, it reads as unpainted
        // at frame 103.
        if (!itemPaints.TryGetValue(surface, out ItemPaint paint) || Time.frameCount - paint.Frame > 2) return "itemIcons=unpainted";
        return "itemIcons=" + string.Join("|", paint.Loaded.Select(pair => ItemIconSource(pair.Key) + ",loadedDrawCount=" + pair.Value));
    }

    public static bool VerifyItemPaint(string surface, string itemKey, string expectedAssetKey, out string error)
    {
        // Passes only with a fresh pass, at least one recorded draw, the expected ground asset,
        // and an icon that still resolves to a texture now.
        bool ok = itemPaints.TryGetValue(surface, out ItemPaint paint) && Time.frameCount - paint.Frame <= 2 &&
                  paint.Loaded.TryGetValue(itemKey, out int draws) && draws > 0 &&
                  ItemModelCatalog.GroundAssetKeyOf(itemKey) == expectedAssetKey && Item(itemKey, "").image != null;
        error = ok ? "" : "Expected current icon draw: " + ItemIconSource(itemKey) + ";" + ItemPaintSummary(surface);
        return ok;
    }

    private static void Invalid(string identity, string failure)
    {
        string message = "[AssetPreview] " + identity + ": " + failure;
        // TryAdd fails for a message already present, so repeated failures of the same asset do
        // not flood the log.
        if (reported.TryAdd(message, 0)) Debug.LogWarning(message);
    }

    /// <summary>Registers one server-published asset without shadow metadata or aliases.</summary>
    public static void Register(NetAssetData asset)
    {
        if (asset == null) { Invalid("<null>", "Catalog asset is null."); return; }
        // Rejects an id that is not a GUID or is the empty GUID, and a blank name.
        if (!Guid.TryParse(asset.Id, out Guid assetId) || assetId == Guid.Empty || string.IsNullOrWhiteSpace(asset.Name))
        {
            Invalid(asset.Id + " / " + asset.Name, "Catalog asset identity/path is invalid.");
            // Drops any earlier entry under this name, so a previously valid registration is not
            // drawn after an invalid republish.
            if (!string.IsNullOrEmpty(asset.Name)) originals.TryRemove(asset.Name, out _);
            return;
        }
        var original = new Original
        {
            Id = assetId,
            Path = asset.Name,
            Provenance = asset.provenanceJson
        };
        // On a caught exception of the listed types the asset is still stored, with Preview null;
        // any other exception leaves it unregistered.
        try
        {
            var document = AssetProvenanceDocument.Parse(original.Provenance);
            original.Sources = document.CurrentSources();
            // The return value is not kept; this call only gates the asset on its ClientMesh
            // distribution.
            document.RequireDistribution(original.Id, AssetDistribution.ClientMesh);
            original.Preview = AssetPreviewMetadata.FromProvenance(original.Provenance);
            if (original.Preview != null)
            {
                // With a preview, Sources is replaced by the sources of the ClientIcon
                // distribution, and tooltips and Details show these.
                original.Sources = document.RequireDistribution(original.Id, AssetDistribution.ClientIcon);
                original.Preview.Validate(original.Id, original.Path, original.Sources);
            }
        }
        catch (Exception exception) when (exception is InvalidDataException || exception is JsonException || exception is ArgumentException || exception is FormatException)
        {
            // Sources may already be set by the earlier steps, so Details can still list them
            // without a preview.
            original.Preview = null;
            Invalid(asset.Id + " / " + asset.Name, exception.GetType().Name + ": " + exception.Message);
        }
        // Overwrites any earlier record for the same path.
        originals[asset.Name] = original;
    }

    public static void ReplaceCatalog(string channel, IEnumerable<NetAssetData> assets)
    {
        lock (gate)
        {
            // Argument checks run before any state changes.
            if (string.IsNullOrEmpty(channel)) throw new ArgumentException("Preview catalog channel is missing.", "channel");
            if (assets == null) throw new ArgumentNullException("assets");
            var next = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Names go into the new set even when Register rejected the asset's identity, as long
            // as the name is not empty; null assets are skipped.
            foreach (var asset in assets) { Register(asset); if (asset != null && !string.IsNullOrEmpty(asset.Name)) next.Add(asset.Name); }
            catalogs.TryGetValue(channel, out HashSet<string> current);
            catalogs[channel] = next;
            // Removes only the paths of the old set that no channel lists, the new set included:
            // if A had {x, y}, now has {y}, and B lists x, nothing is removed.
            if (current != null) foreach (var path in current)
                if (!catalogs.Values.Any(owned => owned.Contains(path))) originals.TryRemove(path, out _);
        }
    }

    /// <summary>Removes data from an exited/failed session without freeing shared UI textures.</summary>
    public static void ResetSession()
    {
        // Clearing under gate keeps this from interleaving with a running ReplaceCatalog.
        lock (gate) { originals.Clear(); catalogs.Clear(); reported.Clear(); itemPaints.Clear(); }
    }

    public static GUIContent Asset(string path, string label)
    {
        // Only an asset published by the host may be drawn. A client must not invent
        // identity or replace it with a texture belonging to a local path.
        if (string.IsNullOrEmpty(path) || !originals.TryGetValue(path, out Original original))
            return new GUIContent(label, Localization.Ui("asset_preview_unavailable"));
        var preview = original.Preview;
        // A missing preview, a cache that is not ready, or a cached value that is not a Texture2D
        // all give the text-only fallback.
        if (preview == null || !AssetCache.IsReady || !AssetCache.Memory.TryGetValue(preview.RuntimePath, out object value) || !(value is Texture2D texture))
            return new GUIContent(label, Localization.Ui("asset_preview_unavailable"));
        // A cached texture is refused when its recorded output hash differs from the published
        // OutputSha256; the mismatch is warned about once.
        if (!AssetCache.TryPreviewOutputHash(preview.RuntimePath, out string loadedOutput) || loadedOutput != preview.OutputSha256)
        {
            Invalid(original.Id + " / " + original.Path, "BC preview output digest does not match the loaded release.");
            return new GUIContent(label, Localization.Ui("asset_preview_unavailable"));
        }
        // One credit entry for each distinct publisher, package, license and URL combination, so
        // duplicate sources collapse.
        string credits = string.Join("\n", original.Sources.Select(source =>
            source.Publisher + " · " + source.PackageName + " · " + source.LicenseId + " " + source.LicenseVersion + "\n" + source.SourceUrl).Distinct());
        return new GUIContent(label, texture, Localization.Ui("asset_preview_original") + "\n" + credits);
    }

    public static GUIContent Item(string itemKey, string label)
    {
        // The icon always shows the item's ground asset preview.
        string asset = ItemModelCatalog.GroundAssetKeyOf(itemKey);
        GUIContent result = Asset(ItemModelCatalog.PrefabPathOf(asset), label);
        // An empty model key means the item has no model of its own, so the tooltip starts with
        // the placeholder note and the ground asset key.
        if (ItemModelCatalog.ModelAssetKeyOf(itemKey).Length == 0)
            result.tooltip = PlaceholderDetails(asset) + "\n" + result.tooltip;
        return result;
    }

    public static string ItemDetails(string itemKey)
    {
        string asset = ItemModelCatalog.GroundAssetKeyOf(itemKey);
        string details = Details(ItemModelCatalog.PrefabPathOf(asset));
        return ItemModelCatalog.ModelAssetKeyOf(itemKey).Length == 0 ? PlaceholderDetails(asset) + "\n" + details : details;
    }

    private static string PlaceholderDetails(string model)
    {
        return Localization.Ui("item_no_model") + "\nplaceholderAssetKey: " + model;
    }

    public static string Details(string path)
    {
        if (string.IsNullOrEmpty(path) || !originals.TryGetValue(path, out Original original))
            return Localization.Ui("asset_preview_unavailable");
        StringBuilder result = new StringBuilder();
        result.AppendLine("assetId: " + original.Id).AppendLine("runtimePath: " + original.Path);
        foreach (AssetSourceEvidence source in original.Sources ?? Array.Empty<AssetSourceEvidence>())
            result.AppendLine("publisher: " + source.Publisher)
                .AppendLine("creator: " + source.Creator)
                .AppendLine("packageKey: " + source.PackageKey)
                .AppendLine("packageVersion: " + source.PackageVersion)
                .AppendLine("licenseId: " + source.LicenseId)
                .AppendLine("licenseVersion: " + source.LicenseVersion)
                .AppendLine("sourceUrl: " + source.SourceUrl)
                .AppendLine("originalPath: " + source.OriginalPath)
                .AppendLine("originalFileSha256: " + source.OriginalFileSha256)
                .AppendLine("licenseEvidenceSha256: " + source.LicenseEvidenceSha256)
                .AppendLine("rightsStatus: " + source.RightsStatus)
                .AppendLine("requiredAttribution: " + source.RequiredAttribution)
                .AppendLine("conditions: " + source.Conditions);
        if (original.Preview == null) result.AppendLine(Localization.Ui("asset_preview_unavailable"));
        else
        {
            result.AppendLine("rendererVersion: " + original.Preview.RendererVersion)
                .AppendLine("inputSha256: " + original.Preview.InputSha256)
                .AppendLine("outputSha256: " + original.Preview.OutputSha256);
            // Lists only the bindings that IsTechnicalInput accepts, not every source binding.
            foreach (AssetPreviewInput input in original.Preview.SourceBindings.Where(i => AssetPreviewMetadata.IsTechnicalInput(i.RuntimePath)))
                result.AppendLine("technicalImporterBinding: " + input.RuntimePath + " · " + input.Sha256);
        }
        return result.ToString();
    }

    public static void DrawItem(Rect rect, string itemKey, string label)
    {
        GUIContent content = Item(itemKey, label);
        if (content.image != null)
        {
            // The icon is a square capped at 48: a rect 60 high gives a 48 icon and moves the
            // label 52 to the right.
            float size = Mathf.Min(rect.height, 48f);
            GUI.DrawTexture(new Rect(rect.x, rect.y, size, size), content.image, ScaleMode.ScaleToFit, true);
            // Counts under the "equipment" surface; the draw is ignored unless
            // BeginItemPaint("equipment") ran in this frame.
            RecordItemPaint("equipment", itemKey, content);
            rect.xMin += size + 4f;
        }
        GUI.Label(rect, new GUIContent(content.text, content.tooltip));
    }

    public static bool Toggle(bool selected, GUIContent content)
    {
        Rect rect = GUILayoutUtility.GetRect(new GUIContent(content.text), GUI.skin.button, GUILayout.Height(42), GUILayout.ExpandWidth(true));
        // The left padding of 44 leaves room for the 36-pixel icon at offset 3, so the text does
        // not run under it.
        GUIStyle style = new GUIStyle(GUI.skin.button) { padding = new RectOffset(44, 6, 4, 4), alignment = TextAnchor.MiddleLeft };
        bool result = GUI.Toggle(rect, selected, new GUIContent(content.text, content.tooltip), style);
        // The icon is drawn after the toggle so it sits on top of the button face.
        if (content.image != null) GUI.DrawTexture(new Rect(rect.x + 3, rect.y + 3, 36, 36), content.image, ScaleMode.ScaleToFit, true);
        return result;
    }

    public static bool Button(GUIContent content, string itemKey = null)
    {
        Rect rect = GUILayoutUtility.GetRect(new GUIContent(content.text), GUI.skin.button, GUILayout.Height(42), GUILayout.ExpandWidth(true));
        GUIStyle style = new GUIStyle(GUI.skin.button) { padding = new RectOffset(44, 6, 4, 4), alignment = TextAnchor.MiddleLeft };
        bool result = GUI.Button(rect, new GUIContent(content.text, content.tooltip), style);
        if (content.image != null)
        {
            GUI.DrawTexture(new Rect(rect.x + 3, rect.y + 3, 36, 36), content.image, ScaleMode.ScaleToFit, true);
            // Draws are counted under "crafting" only when the caller passes an item key.
            if (itemKey != null)
                RecordItemPaint("crafting", itemKey, content);
        }
        return result;
    }
}
