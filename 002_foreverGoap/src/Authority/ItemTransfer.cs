using System;
using System.Globalization;
using System.Text;
using global::forever.Goap.Protocol;

namespace forever.Goap.Authority;

/// <summary>A parsed operator grant command.</summary>
public sealed class GrantCommand
{
    public const string Usage =
        "/grant [player:]<name|character-id>|npc:<name|id-prefix> <ItemKey|Coin> <amount 1-10000> [request-guid]";

    public const int MaxQuantity = 10000;

    public bool Resident { get; private set; }
    public string Selector { get; private set; } = "";
    public string ItemKey { get; private set; } = "";
    public int Quantity { get; private set; }
    public Guid RequestId { get; private set; }

    /// <summary>
    /// <c>/grant [player:]&lt;name|character-id&gt;|npc:&lt;name|id-prefix&gt; &lt;ItemKey|Coin&gt; &lt;amount 1-10000&gt;
    /// [request-guid]</c>, case-insensitive like every command. The optional trailing GUID pins the
    /// request id. The selector is kept as written (the authority resolves the name).
    /// </summary>
    public static bool TryParse(string[] args, out GrantCommand? command)
    {
        command = null;
        // At minimum the command needs the command word, a selector, a key and an amount.
        if (args is null || args.Length < 4 || !string.Equals(args[0], "/grant", StringComparison.OrdinalIgnoreCase))
            return false;
        int end = args.Length; Guid requestId = Guid.Empty;
        // A trailing token that parses as a GUID is taken as the request id and removed from the
        // argument span. An explicit all-zero GUID is rejected rather than treated as absent.
        if (Guid.TryParse(args[end - 1], out Guid explicitId))
        {
            if (explicitId == Guid.Empty) return false;
            requestId = explicitId; end--;
        }
        // The count is checked again after the GUID is removed. NumberStyles.None allows digits
        // only, so "+5", "-1" and "1,000" fail, and values above MaxQuantity or beyond int range
        // are rejected.
        if (end < 4 || !int.TryParse(args[end - 1], NumberStyles.None, CultureInfo.InvariantCulture, out int quantity)
            || quantity <= 0 || quantity > MaxQuantity) return false;
        string itemKey = args[end - 2];
        if (!ItemGrantRequest.ValidKey(itemKey)) return false;
        // The selector is every token from index 1 through end-3, so it may span tokens. For
        // example, ["/grant","npc:Old","Tom","Coin","5"] has end 5 and joins 2 tokens into
        // "npc:Old Tom".
        string joined = string.Join(" ", args, 1, end - 3).Trim();
        bool resident = joined.StartsWith("npc:", StringComparison.OrdinalIgnoreCase);
        // The text after either prefix is trimmed, so "npc: Tom" resolves to "Tom". Without a
        // prefix the selector names a player.
        if (resident) joined = joined.Substring(4).Trim();
        else if (joined.StartsWith("player:", StringComparison.OrdinalIgnoreCase)) joined = joined.Substring(7).Trim();
        // The 1–50 length limit applies after the prefix is stripped.
        if (joined.Length == 0 || joined.Length > 50) return false;
        command = new GrantCommand { Resident = resident, Selector = joined, ItemKey = itemKey, Quantity = quantity, RequestId = requestId };
        return true;
    }
}

/// <summary>
/// An operator item grant to a player or a resident recipient.
/// <c>GranterAccount</c> names the issuing administrator.
/// </summary>
public sealed class ItemGrantRequest
{
    public Guid CommandId { get; set; }
    public string GranterAccount { get; set; } = "";
    public Guid GranterCharacterId { get; set; }
    public Guid RecipientId { get; set; }
    public bool RecipientIsResident { get; set; }
    public string ItemKey { get; set; } = "";
    public int Quantity { get; set; }
    public string CurrencyKey { get; set; } = "Coin";
    public int WorldSeed { get; set; }

    /// <summary>A "key" in the runtime's own shape: non-empty, ≤80, no delimiter, line break or space.</summary>
    public static bool ValidKey(string? key) => key is { Length: > 0 and <= 80 } && key.IndexOfAny(new[] { ';', '=', ':', '\r', '\n', ' ' }) < 0;

    public string Validate()
    {
        // GranterAccount must be non-blank and at most 50 characters. Quantity uses the same upper
        // bound that the /grant parser enforces.
        return CommandId != Guid.Empty && GranterCharacterId != Guid.Empty && RecipientId != Guid.Empty
               && !string.IsNullOrWhiteSpace(GranterAccount) && GranterAccount.Length <= 50
               && Quantity > 0
               && Quantity <= GrantCommand.MaxQuantity
               && ValidKey(ItemKey) && ValidKey(CurrencyKey)
            ? "" : "invalid_request";
    }
}

public sealed class ItemGrantResult
{
    public bool Succeeded { get; set; }
    public bool Unknown { get; set; }
    public bool NotFound { get; set; }
    public string ReasonCode { get; set; } = "";
    public bool Replay { get; set; }
    public bool Submitted { get; set; }
    /// <summary>The recipient's coin balance.</summary>
    public int RecipientCoins { get; set; }
    /// <summary>The recipient's count for the granted key.</summary>
    public int RecipientCarryAmount { get; set; }
    public string RecipientCarryKey { get; set; } = "";
}

/// <summary>A parsed <c>/give</c> command.</summary>
public sealed class GiveCommand
{
    public const string Usage =
        "/give player:<name|character-id>|npc:<name|id-prefix> <ItemKey|Coin> <amount> [request-guid]";

    public bool Resident { get; private set; }
    public string Selector { get; private set; } = "";
    public string ItemKey { get; private set; } = "";
    public int Quantity { get; private set; }
    /// <summary>Explicit request id, or <see cref="Guid.Empty"/> for the implicit derivation.</summary>
    public Guid RequestId { get; private set; }

    /// <summary>
    /// The implicit id: a stable hash of the server epoch, the sender, the
    /// session and the lower-cased command arguments.
    /// </summary>
    public static Guid ImplicitId(Guid serverEpoch, Guid sender, int session, string[] args)
    {
        // Identical inputs always yield the same id. The arguments are lower-cased, so commands
        // differing only in case share one id, matching the case-insensitive parse.
        using var sha = System.Security.Cryptography.SHA256.Create();
        byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(
            serverEpoch + "|" + sender + "|" + session + "|" + string.Join(" ", args).ToLowerInvariant()));
        byte[] bytes = new byte[16];
        // Only the first 16 of the 32 hash bytes are kept, which is the width of a Guid.
        Buffer.BlockCopy(hash, 0, bytes, 0, bytes.Length);
        return new Guid(bytes);
    }

    /// <summary>
    /// <c>/give player:&lt;name|character-id&gt;|npc:&lt;name|id-prefix&gt; ItemKey amount [request-guid]</c>,
    /// case-insensitive like every command. The optional trailing GUID pins the
    /// request id. The selector is kept as written (the bundle resolves the name).
    /// </summary>
    public static bool TryParse(string[] args, out GiveCommand? command)
    {
        command = null;
        if (args.Length < 4 ||
            !string.Equals(args[0], "/give", StringComparison.OrdinalIgnoreCase))
            return false;
        int end = args.Length;
        Guid requestId = Guid.Empty;
        if (Guid.TryParse(args[end - 1], out Guid explicitId))
        {
            if (explicitId == Guid.Empty) return false;
            requestId = explicitId;
            end--;
        }
        // Unlike /grant, there is no cap beyond int range. An amount that overflows int makes
        // TryParse fail, so the command is rejected.
        if (end < 4 || !int.TryParse(args[end - 1], NumberStyles.None, CultureInfo.InvariantCulture,
                out int quantity) || quantity <= 0)
            return false;
        string itemKey = args[end - 2];
        // This key check does not exclude spaces, unlike ItemGrantRequest.ValidKey.
        if (itemKey.Length == 0 || itemKey.Length > 80 || itemKey.IndexOfAny(new[] { ';', '=', ':', '\r', '\n' }) >= 0)
            return false;
        // The selector is everything between the command word and the item key;
        // the "player:"/"npc:" prefix is required and case-insensitive.
        string joined = string.Join(" ", args, 1, end - 3);
        bool resident = joined.StartsWith("npc:", StringComparison.OrdinalIgnoreCase);
        // /give requires an explicit prefix, whereas /grant defaults to a player.
        if (!resident && !joined.StartsWith("player:", StringComparison.OrdinalIgnoreCase)) return false;
        joined = joined.Substring(resident ? 4 : 7).Trim();
        if (joined.Length == 0) return false;
        command = new GiveCommand { Resident = resident, Selector = joined, ItemKey = itemKey, Quantity = quantity, RequestId = requestId };
        return true;
    }
}

/// <summary>
/// A validated item transfer from a player to a player or resident. Range is
/// measured on the two reported positions.
/// </summary>
public sealed class ItemTransferRequest
{
    public Guid CommandId { get; set; }
    public Guid SenderId { get; set; }
    public Guid RecipientId { get; set; }
    public bool RecipientIsResident { get; set; }
    public string ItemKey { get; set; } = "";
    public int Quantity { get; set; }
    public string CurrencyKey { get; set; } = "Coin";
    public Vec3 SenderPosition { get; set; }
    public Vec3 RecipientPosition { get; set; }
    public double InteractionRange { get; set; }
    public int WorldSeed { get; set; }

    public string Validate()
    {
        // A sender cannot give to itself. The range ceiling is shared with
        // InventoryMoveRequest.MaxRange, and every coordinate must be finite before a distance is
        // taken.
        if (CommandId == Guid.Empty || SenderId == Guid.Empty || RecipientId == Guid.Empty
            || SenderId == RecipientId
            || Quantity <= 0
            || ItemKey.Length == 0 || ItemKey.Length > 80
            || CurrencyKey.Length == 0 || CurrencyKey.Length > 80
            || !Finite(InteractionRange) || InteractionRange <= 0 || InteractionRange > InventoryMoveRequest.MaxRange
            || !Finite(SenderPosition.X) || !Finite(SenderPosition.Y) || !Finite(SenderPosition.Z)
            || !Finite(RecipientPosition.X) || !Finite(RecipientPosition.Y) || !Finite(RecipientPosition.Z))
            return "invalid_request";
        // The comparison is strict, so a distance equal to InteractionRange is in range.
        return Vec3.Distance(SenderPosition, RecipientPosition) > InteractionRange ? "out_of_range" : "";
    }

    private static bool Finite(double n) => !double.IsNaN(n) && !double.IsInfinity(n);
}

public sealed class ItemTransferResult
{
    public bool Succeeded { get; set; }
    public bool Unknown { get; set; }
    public bool NotFound { get; set; }
    public string ReasonCode { get; set; } = "";
    public bool Replay { get; set; }
    public bool Submitted { get; set; }
    /// <summary>The recipient's coin balance.</summary>
    public int RecipientCoins { get; set; }
    /// <summary>The recipient's count for the transferred key.</summary>
    public int RecipientCarryAmount { get; set; }
    public string RecipientCarryKey { get; set; } = "";
}
