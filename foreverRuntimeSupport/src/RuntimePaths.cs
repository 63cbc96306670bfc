using System;
using System.IO;

namespace forever.RuntimeSupport;

/// <summary>
/// Where the client keeps its files and fetches its assets. A path's command-line option wins
/// (the launcher passes them on to the bots it starts), then its FOREVER_ environment variable
/// where the client names one, then the place under the user's configuration or data directory.
/// </summary>
public static class RuntimePaths
{
    /// <summary>The release gateway's port and path on a server's host.</summary>
    const int AssetPort = 5080;
    const string AssetPath = "/a/b/";

    /// <summary>The selected server's asset URL, put into place at start.</summary>
    public static string? FallbackAssetUrl { get; set; }
    /// <summary>The asset URL of a server chosen later, or of the local fallback.</summary>
    public static string? SelectedAssetUrl { get; set; }

    /// <summary>The argument after the option's name; "" when the name ends the line, null when absent.</summary>
    public static string? Option(string[] args, string name)
    {
        int at = args == null ? -1 : Array.IndexOf(args, name);
        return at < 0 ? null : at + 1 < args!.Length ? args[at + 1] : "";
    }

    public static string ConfigurationDirectory() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "forever");

    internal static string DataDirectory() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "forever");

    /// <summary>The device key file (-clientIdentity).</summary>
    public static string ClientIdentityPath() => ClientIdentityPath(Environment.GetCommandLineArgs());

    internal static string ClientIdentityPath(string[] args) =>
        Given(Option(args, "-clientIdentity")) ?? Path.Combine(ConfigurationDirectory(), "identity.key");

    /// <summary>The local movement settings file (-playerSettingsPath, FOREVER_PLAYER_SETTINGS_PATH).</summary>
    public static string PlayerSettingsPath() => PlayerSettingsPath(Environment.GetCommandLineArgs());

    internal static string PlayerSettingsPath(string[] args) =>
        Given(Option(args, "-playerSettingsPath")) ?? Given(Environment.GetEnvironmentVariable("FOREVER_PLAYER_SETTINGS_PATH"))
        ?? Path.Combine(ConfigurationDirectory(), "PlayerSettings.json");

    /// <summary>The asset base: the launcher's -assetBundleBaseUrl, else the selected, else the start-up URL.</summary>
    public static Uri AssetBaseUri() => AssetBaseUri(Environment.GetCommandLineArgs());

    internal static Uri AssetBaseUri(string[] args) =>
        ValidateAssetUri(Given(Option(args, "-assetBundleBaseUrl")) ?? SelectedAssetUrl ?? FallbackAssetUrl ?? AssetUrlForHost("localhost"));

    /// <summary>The release gateway of a server host.</summary>
    public static string AssetUrlForHost(string host) => new UriBuilder(Uri.UriSchemeHttp, host.Trim(), AssetPort, AssetPath).Uri.AbsoluteUri;

    /// <summary>An absolute http(s) URL with a host and no credentials, query or fragment, as a base ending in '/'.</summary>
    public static Uri ValidateAssetUri(string url)
    {
        if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps
            || uri.Host.Length == 0 || uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0)
            throw new ArgumentException("Asset URL must be an absolute http or https address: '" + url + "'.", nameof(url));
        return uri.AbsolutePath.EndsWith('/') ? uri : new Uri(uri.AbsoluteUri + "/");
    }

    static string? Given(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;
}
