using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace forever.RuntimeSupport;

/// <summary>The forms in which an asset reaches the client.</summary>
public enum AssetDistribution
{
    ClientMesh,
    ClientIcon
}

/// <summary>The rights evidence of one source an asset is made from; a superseded one is history.</summary>
public sealed class AssetSourceEvidence
{
    public string PackageKey { get; set; } = "";
    public string PackageName { get; set; } = "";
    public string PackageVersion { get; set; } = "";
    public string Creator { get; set; } = "";
    public string Publisher { get; set; } = "";
    public DateTime? FirstRepositoryImportAtUtc { get; set; }
    public string PackageReviewBasis { get; set; } = "";
    public string SourceAssetKey { get; set; } = "";
    public string ComponentRole { get; set; } = "";
    public string SourceCommit { get; set; } = "";
    public string SourceFormat { get; set; } = "";
    public string SourceUrl { get; set; } = "";
    public string OriginalPath { get; set; } = "";
    public string OriginalFileSha256 { get; set; } = "";
    public string RuntimePath { get; set; } = "";
    public string RuntimeFileSha256 { get; set; } = "";
    public string LicenseId { get; set; } = "";
    public string LicenseVersion { get; set; } = "";
    public string LicenseUrl { get; set; } = "";
    public string LicenseEvidenceUri { get; set; } = "";
    public string LicenseEvidenceSha256 { get; set; } = "";
    public string RequiredAttribution { get; set; } = "";
    public string ModificationNotice { get; set; } = "";
    public string Conditions { get; set; } = "";
    public string RightsStatus { get; set; } = "";
    public string PackageRightsStatus { get; set; } = "";
    public string ReviewedBy { get; set; } = "";
    public DateTime? ReviewedAtUtc { get; set; }
    public string ImportVersion { get; set; } = "";
    public bool AllowGameUse { get; set; }
    public bool AllowRuntimeDistribution { get; set; }
    public bool AllowSourceRedistribution { get; set; }
    public bool AllowModdingDistribution { get; set; }
    public DateTime? SupersededAtUtc { get; set; }
}

/// <summary>One file a preview was rendered from, by its runtime path and SHA-256.</summary>
public sealed class AssetPreviewInput
{
    public string RuntimePath { get; set; } = "";
    public string Sha256 { get; set; } = "";
}

/// <summary>The rendered preview icon of an asset: what it was rendered from, with which renderer, and the digest of the image.</summary>
public sealed class AssetPreviewMetadata
{
    public Guid AssetId { get; set; }
    public string AssetPath { get; set; } = "";
    public string RuntimePath { get; set; } = "";
    public string RendererVersion { get; set; } = "";
    public string InputSha256 { get; set; } = "";
    public string OutputSha256 { get; set; } = "";
    public List<AssetPreviewInput> SourceBindings { get; set; } = new List<AssetPreviewInput>();

    /// <summary>The preview of a provenance document; null when it has none.</summary>
    public static AssetPreviewMetadata? FromProvenance(string json) => AssetProvenanceDocument.Parse(json).Preview;

    /// <summary>Importer settings (.meta) the renderer read beside the sources; they carry no rights of their own.</summary>
    public static bool IsTechnicalInput(string runtimePath) => runtimePath != null && runtimePath.EndsWith(".meta", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The preview must be rendered for this asset, and every input that is not technical must be
    /// a runtime file of one of the given sources with the same digest. InvalidDataException otherwise.
    /// </summary>
    public void Validate(Guid assetId, string path, IReadOnlyList<AssetSourceEvidence> sources)
    {
        if (AssetId != assetId || !string.Equals(AssetPath, path, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("asset_preview_other_asset");
        foreach (var input in SourceBindings.Where(input => !IsTechnicalInput(input.RuntimePath)))
            if (!sources.Any(source => string.Equals(source.RuntimePath, input.RuntimePath, StringComparison.OrdinalIgnoreCase) && source.RuntimeFileSha256 == input.Sha256))
                throw new InvalidDataException("asset_preview_input_without_evidence: " + input.RuntimePath);
    }

    internal bool Valid() =>
        AssetId != Guid.Empty && !string.IsNullOrEmpty(AssetPath) && !string.IsNullOrEmpty(RuntimePath) && !string.IsNullOrEmpty(RendererVersion)
        && AssetProvenanceDocument.Sha256(InputSha256) && AssetProvenanceDocument.Sha256(OutputSha256) && SourceBindings != null
        && SourceBindings.Count > 0 && SourceBindings.All(input => input != null && !string.IsNullOrEmpty(input.RuntimePath) && AssetProvenanceDocument.Sha256(input.Sha256));
}

/// <summary>
/// An asset's provenance as the server publishes it (NetAssetData.provenanceJson): {"assetId",
/// "sources":[evidence…], "preview":{…} or absent}. Digests are 64 lower-case hex digits or,
/// for evidence, empty. Anything else is a FormatException.
/// </summary>
public sealed class AssetProvenanceDocument
{
    public Guid AssetId { get; set; }
    public List<AssetSourceEvidence> Sources { get; set; } = new List<AssetSourceEvidence>();
    public AssetPreviewMetadata? Preview { get; set; }

    public static AssetProvenanceDocument Parse(string json)
    {
        var document = Wire.Decode<AssetProvenanceDocument>(Encoding.UTF8.GetBytes(json ?? ""));
        Wire.Require(document.AssetId != Guid.Empty && document.Sources != null && document.Sources.All(source => source != null
            && Digest(source.OriginalFileSha256) && Digest(source.RuntimeFileSha256) && Digest(source.LicenseEvidenceSha256))
            && (document.Preview == null || document.Preview.Valid()), "asset_provenance_invalid");
        return document;
    }

    /// <summary>The evidence in force: the sources not superseded.</summary>
    public IReadOnlyList<AssetSourceEvidence> CurrentSources() => Sources.Where(source => source.SupersededAtUtc == null).ToArray();

    /// <summary>
    /// The current sources, when this is the asset's document and every one of them allows the
    /// distribution: mesh and icon both ship to players, so they need game use and runtime
    /// distribution under a named licence. An asset without current evidence has no rights to
    /// ship. InvalidDataException otherwise.
    /// </summary>
    public IReadOnlyList<AssetSourceEvidence> RequireDistribution(Guid assetId, AssetDistribution distribution)
    {
        if (AssetId != assetId) throw new InvalidDataException("asset_provenance_other_asset");
        var sources = CurrentSources();
        if (sources.Count == 0) throw new InvalidDataException("asset_provenance_no_evidence");
        foreach (var source in sources)
            if (!source.AllowGameUse || !source.AllowRuntimeDistribution || string.IsNullOrWhiteSpace(source.LicenseId))
                throw new InvalidDataException("asset_distribution_not_allowed: " + distribution + " " + source.PackageKey);
        return sources;
    }

    static bool Digest(string value) => value == "" || Sha256(value);

    internal static bool Sha256(string value) => value != null && value.Length == 64 && value.All(c => c >= '0' && c <= '9' || c >= 'a' && c <= 'f');
}
