/*
 * Defines the durable and wire types for resource harvesting and item movement.
 * ResourceHarvestRequest is the centre: ValidateContract enforces per-version rules, and
 * Fingerprint hashes a fixed, length-prefixed rendering of every field, so equal content always
 * yields the same digest. ItemConsumeResult turns item-count dictionaries into "name=count;..."
 * text and back. The result types carry success flags, reason codes, and for harvests the ids,
 * fingerprint and revisions of the completed mutation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace forever.Goap.Authority;

/// <summary>Durable natural resource state. State is Planted or Removed (stored as text).</summary>
public sealed class ResourceDeltaRecord
{
    public Guid Id { get; set; }
    public int WorldSeed { get; set; }
    public string CellKey { get; set; } = "";

    public int Layer { get; set; }
    public int InstanceIndex { get; set; }
    public string State { get; set; } = "Removed";  // Planted | Removed
    public double PositionX { get; set; }
    public double PositionY { get; set; }
    public double PositionZ { get; set; }
    public double Scale { get; set; }
    public long PlantedAt { get; set; }
    public long MatureAt { get; set; }
    public long RespawnAt { get; set; }
    public string Species { get; set; } = "";

    /// <summary>State is opaque text, compared culture-free and case-insensitively.</summary>
    public bool IsPlanted => string.Equals(State, "Planted", StringComparison.OrdinalIgnoreCase);
}

/// <summary>Harvest mutation request with a unique command id and a content fingerprint.</summary>
public sealed class ResourceHarvestRequest
{
    /// <summary>Wire contract version. Version 1 skips validation; versions 2 and 3 are validated.</summary>
    public int ContractVersion { get; set; } = 1;

    /// <summary>Unique command id. Non-empty required.</summary>
    public Guid CommandId { get; set; } = Guid.NewGuid();
    public int WorldSeed { get; set; }
    public string CellKey { get; set; } = "";

    public int Layer { get; set; }
    public int InstanceIndex { get; set; }
    public string Species { get; set; } = "";
    public double PositionX { get; set; }
    public double PositionY { get; set; }
    public double PositionZ { get; set; }
    public long RespawnAt { get; set; }
    public Guid ContainerId { get; set; }
    public string ItemName { get; set; } = "";
    public string ItemCategory { get; set; } = "";
    public string ItemSubcategory { get; set; } = "";
    public int Quantity { get; set; }
    public Guid ActorId { get; set; }
    public Guid GoapCommandId { get; set; }
    public Guid ExpectedDeltaId { get; set; }
    public string InteractionId { get; set; } = "";
    public string RecipeId { get; set; } = "";
    public int DefinitionVersion { get; set; } = 1;
    public int Quality { get; set; }

    /// <summary>Expected source revision; non-zero only with contract v3.</summary>
    public long ExpectedSourceRevision { get; set; }

    /// <summary>Harvest operation sequence; non-zero only with contract v3.</summary>
    public long OperationSequence { get; set; }

    /// <summary>
    /// Every property is a value type or a string, so this shallow copy shares no mutable state
    /// with the original.
    /// </summary>
    public ResourceHarvestRequest Copy() =>
        (ResourceHarvestRequest)MemberwiseClone();

    /// <summary>Validates v2 and v3 requests: ids, text lengths, non-negative values and
    /// finite positions.</summary>
    public void ValidateContract()
    {
        // Version 1 returns before any check, so even an empty command id or a non-finite position
        // is accepted here.
        if (ContractVersion == 1)
        {
            return;
        }
        if (ContractVersion != 2 && ContractVersion != 3)
        {
            throw new System.ArgumentException(
                "Unsupported harvest contract version " +
                ContractVersion.ToString(CultureInfo.InvariantCulture) + ".");
        }
        // This runs for v2 as well as v3, so a v2 request with a negative sequence gets this
        // message rather than the v3-only one below.
        if (ExpectedSourceRevision < 0 || ExpectedSourceRevision == long.MaxValue ||
            OperationSequence < 0)
        {
            throw new System.ArgumentException("Harvest revision/operation sequence is invalid.");
        }
        // A v2 request must leave both fields at zero; v3 accepts zero or any positive value below
        // the limits above.
        if (ContractVersion == 2 &&
            (ExpectedSourceRevision != 0 || OperationSequence != 0))
        {
            throw new System.ArgumentException(
                "Source revisions and operation sequences require harvest contract v3.");
        }
        if (CommandId == Guid.Empty)
        {
            throw new System.ArgumentException("Harvest v2 requires a command id.");
        }
        if (ActorId == Guid.Empty)
        {
            throw new System.ArgumentException("Harvest v2 requires an actor id.");
        }
        // At least one of the container id and the GOAP command id must be set; both may be.
        if (ContainerId == Guid.Empty && GoapCommandId == Guid.Empty)
        {
            throw new System.ArgumentException(
                "Harvest v2 without container requires a GOAP command id.");
        }
        // Whitespace-only text and text longer than 100 characters are both rejected, with the
        // same message.
        if (string.IsNullOrWhiteSpace(InteractionId) || InteractionId.Length > MaxTextIdLength)
        {
            throw new System.ArgumentException("Harvest v2 requires an interaction id.");
        }
        if (string.IsNullOrWhiteSpace(RecipeId) || RecipeId.Length > MaxTextIdLength)
        {
            throw new System.ArgumentException("Harvest v2 requires a recipe id.");
        }
        if (Quantity <= 0)
        {
            throw new System.ArgumentException("Harvest v2 requires a positive quantity.");
        }
        if (DefinitionVersion <= 0)
        {
            throw new System.ArgumentException(
                "Harvest v2 requires a positive definition version.");
        }
        if (Quality < 0 || InstanceIndex < 0 || RespawnAt < 0)
        {
            throw new System.ArgumentException("Harvest v2 request contains negative values.");
        }
        // Accepted layers are 0 through 4 inclusive.
        if (Layer < 0 || Layer > MaxLayer)
        {
            throw new System.ArgumentException("Harvest v2 layer is out of range.");
        }
        ValidatePosition(PositionX, nameof(PositionX));
        ValidatePosition(PositionY, nameof(PositionY));
        ValidatePosition(PositionZ, nameof(PositionZ));
        // These checks use IsNullOrEmpty, so whitespace-only text passes, while null or empty
        // categories are always accepted.
        if (string.IsNullOrEmpty(CellKey) || CellKey.Length > MaxCellKeyLength)
        {
            throw new System.ArgumentException("Harvest v2 requires a cell key of at most 40 characters.");
        }
        if (string.IsNullOrEmpty(Species) || Species.Length > MaxSpeciesLength)
        {
            throw new System.ArgumentException("Harvest v2 requires a species of at most 30 characters.");
        }
        if (string.IsNullOrEmpty(ItemName) || ItemName.Length > MaxItemNameLength)
        {
            throw new System.ArgumentException("Harvest v2 requires an item name of at most 80 characters.");
        }
        if ((ItemCategory ?? "").Length > MaxItemCategoryLength ||
            (ItemSubcategory ?? "").Length > MaxItemCategoryLength)
        {
            throw new System.ArgumentException(
                "Harvest v2 item category and subcategory are limited to 10 characters.");
        }
    }

    // Field length limits and the highest layer accepted by validation.
    public const int MaxTextIdLength = 100;
    public const int MaxCellKeyLength = 40;
    public const int MaxSpeciesLength = 30;
    public const int MaxItemNameLength = 80;
    public const int MaxItemCategoryLength = 10;
    public const int MaxLayer = 4;

    /// <summary>
    /// Mirrors the decimal rounding in Fingerprint, so any validated position can be fingerprinted
    /// without an exception.
    /// </summary>
    private static void ValidatePosition(double value, string name)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            throw new System.ArgumentException("Harvest v2 position must be finite.", name);
        }
        // Reject values that do not fit a decimal.
        try
        {
            // The cast to decimal throws OverflowException when the magnitude exceeds the decimal
            // range, for example 1e30, and this is turned into an ArgumentException.
            _ = decimal.Round((decimal)value, 4);
        }
        catch (System.OverflowException)
        {
            throw new System.ArgumentException(
                "Harvest v2 position is not representable as a decimal.", name);
        }
    }

    /// <summary>SHA-256 hex digest of the canonical content of this harvest request.</summary>
    public string Fingerprint()
    {
        // Fingerprint does not call ValidateContract; a position outside the decimal range throws
        // OverflowException from the cast in Position.
        static string Number(long value) =>
            value.ToString(CultureInfo.InvariantCulture);
        // Round half-even to four decimals.
        static string Position(double value) =>
            decimal.Round((decimal)value, 4).ToString("F4", CultureInfo.InvariantCulture);
        var text = new System.Text.StringBuilder(
            "forever.resourceHarvest\n");
        // Each line is name=length:value, for example "species=3:oak". The length prefix stops a
        // value containing '=' or a newline from shifting the field boundaries.
        void Add(string name, string value)
        {
            text.Append(name).Append('=')
                .Append(value.Length.ToString(CultureInfo.InvariantCulture))
                .Append(':').Append(value).Append('\n');
        }
        // The field order, names and formats are part of the digest; changing any of them changes
        // the fingerprint of every request.
        Add("contractVersion", Number(ContractVersion));
        Add("commandId", CommandId.ToString("D"));
        Add("worldSeed", Number(WorldSeed));
        Add("cellKey", CellKey ?? "");
        Add("layer", Number(Layer));
        Add("instanceIndex", Number(InstanceIndex));
        Add("species", Species ?? "");
        Add("positionX", Position(PositionX));
        Add("positionY", Position(PositionY));
        Add("positionZ", Position(PositionZ));
        Add("respawnAt", Number(RespawnAt));
        Add("containerId", ContainerId.ToString("D"));
        Add("itemName", ItemName ?? "");
        Add("itemCategory", ItemCategory ?? "");
        Add("itemSubcategory", ItemSubcategory ?? "");
        Add("quantity", Number(Quantity));
        Add("actorId", ActorId.ToString("D"));
        Add("goapCommandId", GoapCommandId.ToString("D"));
        Add("expectedDeltaId", ExpectedDeltaId.ToString("D"));
        Add("interactionId", InteractionId ?? "");
        Add("recipeId", RecipeId ?? "");
        Add("definitionVersion", Number(DefinitionVersion));
        Add("quality", Number(Quality));
        // The revision fields are added only from v3 on, so v1 and v2 digests do not depend on
        // them.
        if (ContractVersion >= 3)
        {
            Add("expectedSourceRevision", Number(ExpectedSourceRevision));
            Add("operationSequence", Number(OperationSequence));
        }
        // The 32-byte hash is written as 64 lowercase hex characters.
        using var sha = System.Security.Cryptography.SHA256.Create();
        byte[] hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text.ToString()));
        var result = new System.Text.StringBuilder(64);
        foreach (byte b in hash)
        {
            result.Append(b.ToString("x2", CultureInfo.InvariantCulture));
        }
        return result.ToString();
    }
}

public sealed class ItemConsumeRequest
{
    /// <summary>Unique command id. Non-empty required.</summary>
    public Guid CommandId { get; set; } = Guid.NewGuid();
    public Guid ContainerId { get; set; }
    /// <summary>
    /// Item names are matched case-insensitively, so "Wood" and "wood" are one entry.
    /// </summary>
    public Dictionary<string, int> Items { get; set; } = new(System.StringComparer.OrdinalIgnoreCase);
    public List<string> Tools { get; set; } = new();
}

public sealed class ItemConsumeResult
{
    public bool Succeeded { get; set; }
    public string ReasonCode { get; set; } = "";
    public Dictionary<string, int> Consumed { get; set; } = new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>Encodes positive item counts as name=count pairs separated by semicolons.</summary>
    public static string Encode(IReadOnlyDictionary<string, int> items)
    {
        var parts = new List<string>();
        foreach (var pair in items)
        {
            if (pair.Value > 0 && pair.Key.Length > 0)
            {
                parts.Add(pair.Key + "=" + pair.Value.ToString(CultureInfo.InvariantCulture));
            }
        }
        return string.Join(";", parts);
    }

    public static Dictionary<string, int> Decode(string text)
    {
        var result = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
        // Empty segments from doubled or trailing semicolons are skipped by the split.
        foreach (string pair in text.Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries))
        {
            int separator = pair.IndexOf('=');
            // A pair is skipped if it has no '=', starts with '=', has a count that is not an
            // integer, or has a count that is not positive.
            if (separator <= 0 || !int.TryParse(pair.Substring(separator + 1).Trim(),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) || value <= 0)
            {
                continue;
            }
            string name = pair.Substring(0, separator).Trim();
            // Repeated names add up case-insensitively under the first casing seen, so
            // "wood=3;Wood=2;x=-1" decodes to {wood:5}.
            result[name] = (result.TryGetValue(name, out int old) ? old : 0) + value;
        }
        return result;
    }
}

/// <summary>Multi-item exchange request. Counts are keyed by item name.</summary>
public sealed class ItemExchangeRequest
{
    /// <summary>Unique command id. Non-empty required.</summary>
    public Guid CommandId { get; set; } = Guid.NewGuid();
    public Guid ContainerId { get; set; }
    public Dictionary<string, int> Give { get; set; } = new(System.StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, int> Take { get; set; } = new(System.StringComparer.OrdinalIgnoreCase);
}

public sealed class ItemExchangeResult
{
    public bool Succeeded { get; set; }
    public string ReasonCode { get; set; } = "";

    // Outcome details for callers that must not guess.
    public bool Unknown { get; set; }
    public bool NotFound { get; set; }
}

/// <summary>Harvest mutation result.</summary>
public sealed class ResourceHarvestResult
{
    public bool Succeeded { get; set; }
    public Guid ItemId { get; set; }
    public Guid DeltaId { get; set; }
    public bool Unknown { get; set; }

    // Recovery data. Results serialized without these fields read back as the defaults below.
    public const string OutcomeUnknown = "harvest_outcome_unknown";
    public Guid CommandId { get; set; }
    public string RequestFingerprint { get; set; } = "";
    public string ItemName { get; set; } = "";
    public int Quantity { get; set; }
    public int Quality { get; set; }
    public long SourceRevisionBefore { get; set; }
    public long SourceRevisionAfter { get; set; }
    public string ReasonCode { get; set; } = "";

    /// <summary>
    /// Every property is a value type or a string, so the copy shares no mutable state with the
    /// original.
    /// </summary>
    public ResourceHarvestResult Copy() =>
        (ResourceHarvestResult)MemberwiseClone();
}
