using System;
using System.Linq;
using System.Security.Cryptography;

namespace forever.RuntimeSupport;

/// <summary>A character's looks; its JSON is stored with the character and sent to clients.</summary>
public sealed class CharacterAppearance
{
    public string Body { get; set; } = CharacterAppearanceCatalog.DefaultBody;
}

/// <summary>One character of an account's roster.</summary>
public sealed class CharacterSummary
{
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public bool LegacyDefault { get; set; }
    public int AppearanceVersion { get; set; } = 1;
    public CharacterAppearance Appearance { get; set; } = new CharacterAppearance();
}

/// <summary>One appearance field and the values offered for it; an empty Bodies list applies to every body.</summary>
public sealed class AppearanceOption
{
    public string Field { get; set; } = "";
    public string[] Values { get; set; } = Array.Empty<string>();
    public string[] Bodies { get; set; } = Array.Empty<string>();
}

/// <summary>The closed set of appearances a player character may have.</summary>
public static class CharacterAppearanceCatalog
{
    public const string DefaultBody = "polytope_peasant_male";
    public static readonly string[] Bodies = { DefaultBody, "ual_mannequin" };

    public static AppearanceOption[] Options(string body) =>
        new[] { new AppearanceOption { Field = nameof(CharacterAppearance.Body), Values = (string[])Bodies.Clone() } };

    public static bool IsValid(CharacterAppearance appearance) =>
        appearance != null && Options(appearance.Body).All(option =>
            option.Field != nameof(CharacterAppearance.Body) || Array.IndexOf(option.Values, appearance.Body) >= 0);
}

/// <summary>Keys of character body assets, as NPC kinds and equipment presets name them.</summary>
public static partial class CharacterBodyAssets
{
    /// <summary>1 to 64 lower-case ASCII letters, digits and underscores, starting with a letter.</summary>
    public static bool IsValidKey(string? key) =>
        !string.IsNullOrEmpty(key) && key.Length <= 64 && key[0] >= 'a' && key[0] <= 'z' &&
        key.All(c => c >= 'a' && c <= 'z' || c >= '0' && c <= '9' || c == '_');

    public static string KeyOrDefault(string? key) => IsValidKey(key) ? key! : CharacterAppearanceCatalog.DefaultBody;
}

public static class AccountNames
{
    /// <summary>Account names are 3 to 24 ASCII letters, digits, underscores or hyphens.</summary>
    public static bool IsValid(string? name) =>
        name != null && name.Length >= 3 && name.Length <= 24 &&
        name.All(c => c < 128 && (char.IsLetterOrDigit(c) || c == '_' || c == '-'));
}

/// <summary>A device's public identity key.</summary>
public sealed partial class IdentityKey
{
    /// <summary>The key id of a public key: the first 8 bytes of its SHA-256, as lower-case hex.</summary>
    public static string KeyIdOf(byte[] publicKey) =>
        Convert.ToHexString(SHA256.HashData(publicKey), 0, 8).ToLowerInvariant();
}
