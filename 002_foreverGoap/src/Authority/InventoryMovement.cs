using System;
using System.Collections.Generic;
using System.Linq;
using forever.Goap.Protocol;

namespace forever.Goap.Authority;

/// <summary>
/// Validated inventory-movement intent. The client's view of the row
/// (<c>ExpectedItemKey</c>) rides along as the expectation cross-check.
/// </summary>
public sealed class InventoryMoveRequest
{
    public Guid CommandId { get; set; }
    public Guid CharacterId { get; set; }
    public string Action { get; set; } = "";
    public Guid ChestId { get; set; }
    public string SourceRole { get; set; } = "";
    public string TargetRole { get; set; } = "";
    public string Slot { get; set; } = "";
    public int EntryNo { get; set; }
    public int Quantity { get; set; }
    public string ExpectedItemKey { get; set; } = "";
    public string ChestAssetKey { get; set; } = "";
    public string SpawnData { get; set; } = "";
    public Vec3 CharacterPosition { get; set; }
    public Vec3 ChestPosition { get; set; }
    public double InteractionRange { get; set; }
    public int WorldSeed { get; set; }

    public const double MaxRange = 100.0;
    public const int MaxSpawnDataLength = 2048;
    public const string GroundRole = "ground";
    /// <summary>Sentinel for <see cref="EntryNo"/>, accepted only on a drop.</summary>
    public const int AnyEntry = -1;

    /// <summary>
    /// Actions: <c>transfer</c> (backpack to chest or back), <c>pickup</c> (ground to backpack),
    /// <c>drop</c> (backpack to the ground; the SpawnData token must be base64 of
    /// non-empty bytes, see <see cref="IsBase64"/>), <c>equip</c> (backpack to a hand slot) and
    /// <c>unequip</c> (hand slot to the backpack). Returns an empty string when valid,
    /// otherwise <c>invalid_request</c> or <c>out_of_range</c>.
    /// </summary>
    public string Validate()
    {
        // && binds tighter than ||, so a negative EntryNo fails here unless it is exactly AnyEntry
        // on a drop. Pickup is exempt from the positive-quantity rule because its own case
        // requires Quantity to be exactly 0.
        if (CommandId == Guid.Empty || CharacterId == Guid.Empty
            || EntryNo < 0 && !(Action == "drop" && EntryNo == AnyEntry)
            || Quantity <= 0 && Action != "pickup"
            || ExpectedItemKey.Length > 80 || ChestAssetKey.Length > 100
            || SpawnData.Length > MaxSpawnDataLength)
            return "invalid_request";
        // SpawnData is meaningful only for drop; carrying it on any other action is an impossible combination.
        if (Action != "drop" && SpawnData.Length > 0) return "invalid_request";

        // Action is compared ordinally, so "Drop" or "DROP" falls to the default case.
        switch (Action)
        {
            // ChestId must be set and differ from CharacterId, and Slot must be empty.
            // out_of_range is reached only after every shape check passes.
            case "drop":
                // All three range inputs must be live (finite, positive, <= MaxRange),
                // so a malformed request degrades to invalid_request, never out_of_range.
                return ChestId != Guid.Empty && ChestId != CharacterId && Slot.Length == 0
                       && ChestAssetKey.Length > 0
                       && SourceRole == "backpack" && TargetRole == GroundRole
                       && ExpectedItemKey.Length > 0
                       && IsBase64(SpawnData)
                       && InRangeInputs()
                    ? (global::forever.Goap.Protocol.Vec3.Distance(CharacterPosition, ChestPosition) > InteractionRange ? "out_of_range" : "")
                    : "invalid_request";
            // Pickup carries neither a quantity nor an entry number, so both must be 0. Unlike
            // drop and transfer, it does not require ChestAssetKey or ExpectedItemKey.
            case "pickup":
                return ChestId != Guid.Empty && ChestId != CharacterId && Slot.Length == 0 && Quantity == 0 && EntryNo == 0
                       && SourceRole == GroundRole && TargetRole == "backpack"
                       && InRangeInputs()
                    ? (global::forever.Goap.Protocol.Vec3.Distance(CharacterPosition, ChestPosition) > InteractionRange ? "out_of_range" : "")
                    : "invalid_request";
            case "transfer":
                {
                    if (!(ChestId != Guid.Empty && ChestId != CharacterId && Slot.Length == 0 && ChestAssetKey.Length > 0))
                        return "invalid_request";
                    // transfer is ONLY backpack<->chest.
                    bool scoped = (SourceRole == "backpack" && TargetRole == "chest")
                               || (SourceRole == "chest" && TargetRole == "backpack");
                    // This is the same liveness test as InRangeInputs. A distance exactly equal to
                    // InteractionRange counts as in range, because the comparison is strict.
                    if (scoped && Finite(InteractionRange) && InteractionRange > 0
                        && InteractionRange <= MaxRange && Finite(CharacterPosition) && Finite(ChestPosition))
                        return global::forever.Goap.Protocol.Vec3.Distance(CharacterPosition, ChestPosition) > InteractionRange ? "out_of_range" : "";
                    return "invalid_request";
                }
            // Hand moves involve no chest, so ChestId must be empty and no range is checked.
            // TargetRole must name the same slot as Slot.
            case "equip":
                return ChestId == Guid.Empty && IsSlot(Slot) && Quantity == 1 && SourceRole == "backpack" && TargetRole == Slot
                       && ExpectedItemKey.Length > 0
                    ? ""
                    : "invalid_request";
            // The unequipped item goes to backpack entry 0 and needs no expected key.
            case "unequip":
                return ChestId == Guid.Empty && IsSlot(Slot) && Quantity == 1 && SourceRole == Slot && TargetRole == "backpack" && EntryNo == 0
                    ? ""
                    : "invalid_request";
            default:
                return "invalid_request";
        }
    }

    /// <summary>
    /// Liveness of the three interaction range inputs — the exact condition
    /// that makes the TRANSFER walk return out_of_range instead of
    /// escalating, so drop and pickup reject a malformed walk
    /// with invalid_request.
    /// </summary>
    private bool InRangeInputs()
    {
        return Finite(InteractionRange) && InteractionRange > 0 && InteractionRange <= MaxRange
               && Finite(CharacterPosition) && Finite(ChestPosition);
    }

    /// <summary>
    /// SpawnData wire shape for a drop: the canonical base64 length/padding
    /// (<c>length % 4 == 0</c>, empty impossible) decoding to non-empty bytes.
    /// </summary>
    private static bool IsBase64(string value)
    {
        // A length that is not a multiple of 4 is rejected before decoding. Illegal characters or
        // misplaced padding surface as FormatException. For example, "AA==" decodes to one byte
        // and passes.
        if (value.Length == 0 || value.Length % 4 != 0) return false;
        try { return Convert.FromBase64String(value).Length > 0; }
        catch (FormatException) { return false; }
    }

    /// <summary>
    /// An occupiable hand slot, identified on the wire by its name
    /// ("main_hand" or "off_hand").
    /// </summary>
    public static bool IsSlot(string slot)
    {
        return slot == "main_hand" || slot == "off_hand";
    }

    /// <summary>
    /// NaN fails every comparison, so a NaN position could produce a distance that the "&gt;
    /// InteractionRange" test never rejects. Positions are therefore checked for finiteness before
    /// any distance is taken.
    /// </summary>
    private static bool Finite(double n) => !double.IsNaN(n) && !double.IsInfinity(n);

    private static bool Finite(Vec3 v) => Finite(v.X) && Finite(v.Y) && Finite(v.Z);
}

public sealed class InventoryMoveResult
{
    public bool Succeeded { get; set; }
    public bool Unknown { get; set; }
    public bool NotFound { get; set; }
    public bool Replay { get; set; }
    public string ReasonCode { get; set; } = "";
    public string ItemKey { get; set; } = "";
}

public sealed class InventoryRow
{
    public Guid ContainerId { get; set; }
    public int EntryNo { get; set; }
    public Guid ItemId { get; set; }
    public string ItemKey { get; set; } = "";
    public int Quantity { get; set; }
}

/// <summary>
/// Server-side containers of one player together with the chest the player is at.
/// </summary>
public sealed class EquipmentSnapshot
{
    public Guid CharacterId { get; set; }
    public Guid ChestId { get; set; }
    public List<InventoryRow> Rows { get; } = new();
    /// <summary>Hand-slot name → owning container uuid.</summary>
    public Dictionary<string, Guid> HandContainers { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// The query is deferred: each enumeration re-reads Rows and yields that container's rows by
    /// ascending EntryNo.
    /// </summary>
    public IEnumerable<InventoryRow> In(Guid containerId)
    {
        return Rows.Where(r => r.ContainerId == containerId).OrderBy(r => r.EntryNo);
    }
}
