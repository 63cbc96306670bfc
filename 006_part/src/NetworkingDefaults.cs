using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using forever.RuntimeSupport;
using forever.UnityLogger;
using UnityEngine;
using UnityLogger = forever.UnityLogger.UnityLogger;

/// <summary>Central networking defaults and endpoint resolution for Forever.</summary>
public static class NetworkingDefaults
{
    /// <summary>Dev/Test host.</summary>
    public const string PRIMARY_TCP_CONNECT_SERVER_HOSTNAME = "dev.game.example";
    public const uint AssetBundleRootCRC = 2267330794;
    /// <summary>TCP game server port.</summary>
    public const int TCP_SERVER_PORT = 27017;

    /// <summary>Asset base address for the selected server (launcher override, else the fallback put into place at application start).</summary>
    public static string ASSET_BUNDLE_BASEURL => RuntimePaths.AssetBaseUri().ToString();
    public const int UDP_CLIENT_PORT = 0;

    public static string ServerHostname => ServerProfiles.Active.Host;
    public static int ServerPort => ServerProfiles.Active.Port;

    public static IPEndPoint PrimaryTcpConnectServerIPEndPoint =>
        Resolve(ServerHostname, ServerPort);

    public static IPEndPoint Resolve(string hostname, int port)
    {
        if (IPAddress.TryParse(hostname, out var parsed))
            return new IPEndPoint(parsed, port);

        if (string.Equals(hostname, "localhost", StringComparison.OrdinalIgnoreCase))
            return new IPEndPoint(IPAddress.Loopback, port);

        // Prefers IPv6 here, the reverse of ResolveAll. Each family lookup is a separate DNS
        // query, and the local name can end up holding an IPv4 address.
        var ipv6 = IsIPv6Supported() ? ResolveIPv6(hostname) : null;
        if (ipv6 == null)
            ipv6 = ResolveIPv4(hostname);

        if (ipv6 == null)
            throw new InvalidOperationException("Unable to resolve hostname for either IPv6 or IPv4.");

        return new IPEndPoint(ipv6, port);
    }

    /// <summary>
    /// Every IP a hostname resolves to, IPv4 first, then IPv6 when supported.
    /// Callers try each address in turn.
    /// </summary>
    public static System.Collections.Generic.List<IPEndPoint> ResolveAll(string hostname, int port)
    {
        var results = new System.Collections.Generic.List<IPEndPoint>();
        // A literal IP skips DNS and is returned as the only endpoint.
        if (IPAddress.TryParse(hostname, out var parsed))
        {
            results.Add(new IPEndPoint(parsed, port));
            return results;
        }

        // localhost yields both loopbacks, and the IPv6 one is dropped when IPv6 is unavailable.
        var addresses = string.Equals(hostname, "localhost", StringComparison.OrdinalIgnoreCase)
            ? new[] { IPAddress.Loopback, IPAddress.IPv6Loopback }
            : Dns.GetHostAddresses(hostname);

        // Fixed family order: all IPv4 addresses, then all IPv6. Repeated addresses appear once.
        foreach (var family in new[] { AddressFamily.InterNetwork, AddressFamily.InterNetworkV6 })
        {
            if (family == AddressFamily.InterNetworkV6 && !IsIPv6Supported())
                continue;
            foreach (var address in addresses)
                if (address.AddressFamily == family && !results.Exists(e => e.Address.Equals(address)))
                    results.Add(new IPEndPoint(address, port));
        }

        if (results.Count == 0)
            throw new InvalidOperationException("Unable to resolve hostname for either IPv6 or IPv4.");

        return results;
    }

    public static IPAddress ResolveIPv6(string hostname)
    {
        foreach (var address in Dns.GetHostAddresses(hostname))
        {
            if (address.AddressFamily == AddressFamily.InterNetworkV6)
                return address;
        }
        return null;
    }

    public static IPAddress ResolveIPv4(string hostname)
    {
        foreach (var address in Dns.GetHostAddresses(hostname))
        {
            if (address.AddressFamily == AddressFamily.InterNetwork)
                return address;
        }
        return null;
    }

    public static string GetLocalIPv6Address()
    {
        try
        {
            var networkInterface = NetworkInterface.GetAllNetworkInterfaces()
            .FirstOrDefault(ni =>
                ni.Supports(NetworkInterfaceComponent.IPv6) &&
                ni.OperationalStatus == OperationalStatus.Up);

            if (networkInterface != null)
            {
                var ipAddress = networkInterface.GetIPProperties().UnicastAddresses
                    .FirstOrDefault(addr => addr.Address.AddressFamily == AddressFamily.InterNetworkV6);

                if (ipAddress != null)
                    return ipAddress.Address.ToString();
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error getting local IPv6 address: " + ex.Message);
        }
        // Also returned when no interface qualifies or enumeration throws.
        return "::1";
    }

    public static bool IsIPv6Supported()
    {
        try
        {
            // A UDP connect sends no packet. It fails only when the OS cannot open or route an
            // IPv6 socket to ::1, which makes it a cheap capability probe.
            var socket = new Socket(AddressFamily.InterNetworkV6, SocketType.Dgram, ProtocolType.Udp);
            socket.Connect("::1", 1);
            socket.Close();
            return true;
        }
        catch
        {
            return false;
        }
    }
}

/// <summary>A game server endpoint plus its matching release asset host.</summary>
public sealed class ServerProfile
{
    public string Key { get; }
    public string Label { get; }
    public string Host { get; }
    public int Port { get; }
    public string AssetUrl { get; }

    public ServerProfile(string key, string label, string host, int port, string assetUrl)
    {
        Key = key;
        Label = label;
        Host = host;
        Port = port;
        // Stored as the absolute form of the validated URI.
        AssetUrl = RuntimePaths.ValidateAssetUri(assetUrl).AbsoluteUri;
    }

    public override string ToString() => $"{Label} ({Host}:{Port}, assets {AssetUrl})";
}

/// <summary>Resolves which Forever server the TCP game client and release assets belong to.</summary>
/// <remarks>
/// The game port and the asset host always move as a pair: a profile is the only way to configure them.
/// </remarks>
public static class ServerProfiles
{
    /// <summary>Game server and release gateway on this machine.</summary>
    public static readonly ServerProfile Local = new(
        key: "local", label: "Localhost",
        host: "localhost", port: NetworkingDefaults.TCP_SERVER_PORT,
        assetUrl: "http://127.0.0.1:5080/a/b/");

    /// <summary>The Dev server (also the default when nothing is chosen).</summary>
    public static readonly ServerProfile Test = new(
        key: "test", label: "Dev/Test",
        host: NetworkingDefaults.PRIMARY_TCP_CONNECT_SERVER_HOSTNAME, port: NetworkingDefaults.TCP_SERVER_PORT,
        assetUrl: RuntimePaths.AssetUrlForHost(NetworkingDefaults.PRIMARY_TCP_CONNECT_SERVER_HOSTNAME));

    /// <summary>The Live server.</summary>
    public static readonly ServerProfile Live = new(
        key: "live", label: "Live",
        host: "live.game.example", port: NetworkingDefaults.TCP_SERVER_PORT,
        assetUrl: RuntimePaths.AssetUrlForHost("live.game.example"));

    /// <summary>
    /// Static initializers run in textual order, so this array must stay below Local, Test and Live
    /// or it would hold nulls.
    /// </summary>
    public static readonly ServerProfile[] All = { Local, Test, Live };

    static ServerProfile active;
    static bool explicitSelection;
    static bool assetFallbackUsed;

    /// <summary>The profile in effect. -serverProfile (else FOREVER_SERVER_PROFILE) picks a profile, Test by default; a host, port or asset URL override (-serverHost, -serverPort, -assetBundleBaseUrl or their FOREVER_ variables) turns it into a custom profile.</summary>
    public static ServerProfile Active
    {
        get
        {
            EnsureInitialized();
            return active;
        }
    }

    /// <summary>True when the server was chosen on purpose (launcher option, environment, or a dialog entry) and must not be replaced automatically.</summary>
    public static bool IsExplicit
    {
        get
        {
            EnsureInitialized();
            return explicitSelection;
        }
    }

    public static ServerProfile Find(string key) => All.FirstOrDefault(
        p => string.Equals(p.Key, key?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Lazy one-time setup; a non-null active marks it done. A launcher option always beats its
    /// environment variable, and an unknown profile name throws from the first read of Active or
    /// IsExplicit.
    /// </summary>
    static void EnsureInitialized()
    {
        if (active != null) return;

        var args = Environment.GetCommandLineArgs();
        var profileName = RuntimePaths.Option(args, "-serverProfile")
            ?? Environment.GetEnvironmentVariable("FOREVER_SERVER_PROFILE");

        var profile = Test;
        if (!string.IsNullOrWhiteSpace(profileName))
            profile = Find(profileName)
                ?? throw new ArgumentException($"Unknown server profile '{profileName}' (local, test, live).");

        var customHost = RuntimePaths.Option(args, "-serverHost")
            ?? Environment.GetEnvironmentVariable("FOREVER_SERVER_HOST");
        var customPort = RuntimePaths.Option(args, "-serverPort")
            ?? Environment.GetEnvironmentVariable("FOREVER_SERVER_PORT");
        var customAssetUrl = RuntimePaths.Option(args, "-assetBundleBaseUrl")
            ?? Environment.GetEnvironmentVariable("FOREVER_ASSET_BUNDLE_URL");

        // A present but blank -serverProfile still counts as explicit while keeping Test.
        explicitSelection = profileName != null || customHost != null || customPort != null || customAssetUrl != null;

        // Any override yields a "custom" profile. For example, -serverProfile live -serverPort
        // 28000 gives live.game.example:28000 with Live's asset URL.
        if (customHost != null || customPort != null || customAssetUrl != null)
        {
            var host = string.IsNullOrWhiteSpace(customHost) ? profile.Host : customHost.Trim();
            var port = customPort == null ? profile.Port : ParsePort(customPort);
            profile = new ServerProfile("custom", "Custom", host, port,
                customAssetUrl ?? (customHost != null ? RuntimePaths.AssetUrlForHost(host) : profile.AssetUrl));
        }

        active = profile;
        // Publishes the startup fallback that ASSET_BUNDLE_BASEURL uses when no launcher override
        // exists.
        RuntimePaths.FallbackAssetUrl = profile.AssetUrl;
    }

    public static int ParsePort(string value)
    {
        // Trims first, so " 27017 " is accepted, while "0", "70000" or null throw.
        if (!int.TryParse(value?.Trim(), out var port) || port < 1 || port > 65535)
            throw new ArgumentException("Server port must be between 1 and 65535.");
        return port;
    }

    /// <summary>Switches to a different server. The update check then follows that server's assets.</summary>
    public static void Select(ServerProfile profile, bool persist)
    {
        // Must run first: once active is set, initialization is skipped for good, and launcher
        // options would never feed explicitSelection.
        EnsureInitialized();
        active = profile ?? throw new ArgumentNullException(nameof(profile));
        RuntimePaths.SelectedAssetUrl = profile.AssetUrl;
        // A non-user switch never clears an earlier explicit choice.
        if (persist) explicitSelection = true;
        // The new server gets its own single local asset fallback.
        assetFallbackUsed = false;
        UnityLogger.Info($"[SERVER] selected {profile}");
        ClientUpdateCheck.Recheck();
    }

    /// <summary>
    /// Profile to fall back to when nothing answers on the chosen server. Only automatic
    /// choices fall back — an explicit choice is an instruction.
    /// </summary>
    public static ServerProfile AutomaticFallback =>
        !IsExplicit && Active != Local ? Local : null;

    /// <summary>Per-step connection results (DNS, TCP), reset on <see cref="ClearAttempts"/>.</summary>
    static readonly System.Collections.Generic.List<string> attempts = new();
    /// <summary>
    /// Grows with every attempt until ClearAttempts.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<string> Attempts => attempts;
    public static void ClearAttempts() => attempts.Clear();

    /// <summary>
    /// Connects the TCP game client to a profile.
    /// Every resolved address is tried in turn (IPv4 first, then IPv6) and each result is recorded.
    /// </summary>
    public static bool TryConnect(ServerProfile profile, bool showServerSelectionOnFailure = false)
    {
        // ResolveAll never returns an empty list, so at least one connect is attempted or the DNS
        // branch runs.
        System.Collections.Generic.List<IPEndPoint> endpoints;
        try
        {
            endpoints = NetworkingDefaults.ResolveAll(profile.Host, profile.Port);
        }
        catch (Exception ex) when (ex is SocketException or ArgumentException or InvalidOperationException)
        {
            Record($"{profile.Label}: {profile.Host} → DNS-Auflösung fehlgeschlagen ({ex.Message})");
            if (showServerSelectionOnFailure)
                UnitySceneManager.EnterState(ForeverGameState.AskForServerIP);
            return false;
        }

        for (var i = 0; i < endpoints.Count; i++)
        {
            var endpoint = endpoints[i];
            var lastAttempt = i == endpoints.Count - 1;
            // Only the last address may open server selection, so a failure on an earlier one
            // moves on silently.
            if (GameClient.Connect(endpoint, NetworkingDefaults.UDP_CLIENT_PORT, showServerSelectionOnFailure && lastAttempt))
            {
                Record($"{profile.Label}: {profile.Host} → {endpoint} TCP (Spielserver): verbunden");
                return true;
            }

            // The client's last error is read right after each attempt so each record names its
            // own endpoint's failure.
            var error = GameClient.NetworkClient?.LastError ?? "unbekannter Fehler";
            Record($"{profile.Label}: {profile.Host} → {endpoint} TCP (Spielserver): {error}");
        }
        return false;
    }

    static void Record(string line)
    {
        attempts.Add(line);
        UnityLogger.Warn($"[SERVER] {line}");
    }

    /// <summary>
    /// Resolves a profile's host to one endpoint. A missing address is reported as an error
    /// instead of being thrown.
    /// </summary>
    public static bool TryResolve(ServerProfile profile, out IPEndPoint endpoint, out string error)
    {
        endpoint = null;
        error = null;
        try
        {
            // Single endpoint with IPv6 preferred, unlike the IPv4-first order TryConnect uses.
            endpoint = NetworkingDefaults.Resolve(profile.Host, profile.Port);
            return true;
        }
        catch (Exception ex) when (ex is SocketException or ArgumentException or InvalidOperationException)
        {
            error = $"{profile.Host} could not be resolved ({ex.Message})";
            return false;
        }
    }

    /// <summary>True when an address belongs to this machine.</summary>
    public static bool IsLocalAddress(IPAddress address)
    {
        if (address == null) return false;
        if (address.IsIPv4MappedToIPv6)
            address = address.MapToIPv4();
        if (IPAddress.IsLoopback(address))
            return true;
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(ni => ni.GetIPProperties().UnicastAddresses)
                .Any(a => (a.Address.IsIPv4MappedToIPv6 ? a.Address.MapToIPv4() : a.Address)
                    .Equals(address));
        }
        catch (NetworkInformationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Switches the release asset source to the release gateway on 127.0.0.1 when the
    /// release index cannot be fetched from a remote host while the game server runs on
    /// this machine. Applies only to an unconfigured asset source — explicit choices stay
    /// authoritative. Returns true (once) when the source was switched so the update check runs again.
    /// </summary>
    public static bool TryLocalAssetFallback(string failure)
    {
        // Fires at most once per selection, and only for the exact index-download message (ordinal
        // prefix match).
        if (assetFallbackUsed || IsExplicitAssetUrl() || failure == null
            || !failure.StartsWith("Asset release index download failed: ", StringComparison.Ordinal))
            return false;

        var unreachable = RuntimePaths.AssetBaseUri();
        // An asset host already on this machine gains nothing from switching.
        if (unreachable.IsLoopback) return false;

        var server = GameClient.NetworkClient?.ServerEndpoint;
        // Switch only when the connected game server itself is on this machine.
        if (server == null || !IsLocalAddress(server.Address)) return false;

        var local = new Uri("http://127.0.0.1:5080/a/b/");
        assetFallbackUsed = true;
        RuntimePaths.SelectedAssetUrl = local.AbsoluteUri;
        UnityLogger.Warn($"[SERVER] asset host {unreachable} unreachable; the server runs on this machine, using {local}.");
        return true;
    }

    /// <summary>
    /// Only asset URL options count here. A server profile or host chosen explicitly does not by
    /// itself block the local asset switch.
    /// </summary>
    static bool IsExplicitAssetUrl() =>
        RuntimePaths.Option(Environment.GetCommandLineArgs(), "-assetBundleBaseUrl") != null
        || Environment.GetEnvironmentVariable("FOREVER_ASSET_BUNDLE_URL") != null;
}
