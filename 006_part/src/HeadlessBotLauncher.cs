/*
 * Starts client bots as separate headless copies of the running executable when bot commands
 * arrive as UDP payloads, and tracks those child processes until they exit. Any thread may call
 * Enqueue, but payloads are parsed and executed only in Update on the launcher component, which
 * Bootstrap creates once at load. The children list is the shared state: every reader takes its
 * lock and first prunes exited processes, so counts reflect only live bots. Bots can be stopped
 * forcibly through StopAll or asked to quit through the stop file each one was told to watch.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using forever.Networking;
using NetworkPacket = forever.Networking.NetworkPacket;
using forever.RuntimeSupport;

/// <summary>
/// Entfernter Client-Bot-Start ueber bestehende UDP-Pakete. Jeder Client-Bot
/// entsteht als getrennter -batchmode-/nographics-Prozess. Der Programmpfad kommt aus
/// dem laufenden Prozess.
/// </summary>
public sealed class HeadlessBotLauncher : MonoBehaviour
{
    private const string Tag = "[Bots] ";
    private const int BotFrameRate = 30;
    /// <summary>
    /// Read once at type initialization from the command line, so a changed limit needs a restart.
    /// </summary>
    public static readonly int MaxAlive = ReadMaxAlive(Environment.GetCommandLineArgs());

    private static readonly ConcurrentQueue<byte[]> pending = new ConcurrentQueue<byte[]>();
    /// <summary>
    /// Each entry keeps the bot's stop-file path so RequestGracefulStop can reach the bot without
    /// touching the process.
    /// </summary>
    private static readonly List<(Process process, string name, string profile, string stop)> children = new List<(Process process, string name, string profile, string stop)>();
    private static HeadlessBotLauncher instance;
    /// <summary>
    /// Counts every successful launch since startup; exited bots are never subtracted.
    /// </summary>
    private static int started;

    /// <summary>
    /// A missing, unparsable or below-1 value after -botsMaxAlive yields 20, and larger values are
    /// capped, so "-botsMaxAlive 250" gives 100.
    /// </summary>
    private static int ReadMaxAlive(string[] args)
    {
        var optionIndex = Array.IndexOf(args, "-botsMaxAlive");
        if (optionIndex < 0 || optionIndex + 1 >= args.Length ||
            !int.TryParse(args[optionIndex + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var maxAlive) || maxAlive < 1)
            return 20;
        return Math.Min(maxAlive, 100);
    }

    public static int Started => started;
    /// <summary>Meldet jeden tatsaechlich gestarteten Bot mit seinem Profil.</summary>
    public static event Action<string> BotLaunched;
    /// <summary>Prueft, ob eine angeforderte Bot-Identitaet noch lebt.</summary>
    public static bool IsAlive(string name)
    {
        lock (children)
        {
            PruneExited();
            return children.Exists(child => child.name == name);
        }
    }
    public static int Alive
    {
        get
        {
            lock (children)
            {
                PruneExited();
                return children.Count;
            }
        }
    }

    /// <summary>Anzahl lebender Client-Bots je Startamt. Bereinigt dabei beendete Prozesse.</summary>
    public static IReadOnlyDictionary<string, int> AliveByProfile()
    {
        lock (children)
        {
            PruneExited();
            var alive = new SortedDictionary<string, int>(StringComparer.Ordinal);
            foreach (var child in children)
                alive[child.profile] = alive.TryGetValue(child.profile, out var count) ? count + 1 : 1;
            return alive;
        }
    }

    /// <summary>
    /// Callers must hold the children lock. The loop runs backwards so RemoveAt does not shift
    /// entries that have not been checked yet.
    /// </summary>
    private static void PruneExited()
    {
        for (var childIndex = children.Count - 1; childIndex >= 0; childIndex--)
        {
            if (!HasExited(children[childIndex].process))
                continue;
            UnityEngine.Debug.Log(Tag + $"exited name={children[childIndex].name};profile={children[childIndex].profile};exit={children[childIndex].process.ExitCode}");
            children[childIndex].process.Dispose();
            children.RemoveAt(childIndex);
        }
    }

    /// <summary>
    /// Runs automatically when the game loads, so a launcher exists without being placed in a
    /// scene; quitting the application kills any remaining bots.
    /// </summary>
    [RuntimeInitializeOnLoadMethod]
    private static void Bootstrap()
    {
        if (instance)
            return;
        var owner = new GameObject("Headless Bot Launcher");
        DontDestroyOnLoad(owner);
        instance = owner.AddComponent<HeadlessBotLauncher>();
        Application.quitting += () => StopAll();
    }

    public static void Enqueue(byte[] payload) => pending.Enqueue(payload);

    private void Update()
    {
        // Drains every queued payload in one frame. A failure is reported for that payload only
        // and the loop moves on to the next.
        while (pending.TryDequeue(out var payload))
        {
            try { Execute(payload); }
            catch (Exception exception)
            {
                Report("Bots konnten nicht gestartet werden: " + exception.Message);
                UnityEngine.Debug.LogWarning(Tag + exception);
            }
        }
    }

    private static void Execute(byte[] payload)
    {
        if (!NetworkPacket.BotCommand.TryParse(payload, out var command))
        {
            UnityEngine.Debug.LogWarning("[Bots] invalid command ignored");
            return;
        }

        // A -allowBots command-line value takes precedence: only "1" allows, any other value
        // denies. Without it, hosting is allowed unless the user setting is exactly "false".
        var allowedOption = RuntimePaths.Option(Environment.GetCommandLineArgs(), "-allowBots");
        var allowed = allowedOption == null
            ? UserSettings.Get("ui", "allowBots") != "false"
            : allowedOption == "1";
        // Stop is handled before the permission check, so a non-bot client can still stop its bots
        // after hosting is disabled. A bot process ignores every command, which keeps bots from
        // spawning or stopping other bots.
        if (command.Stop && !ClientBotDriver.IsBot)
        {
            var stopped = StopAll();
            Report($"{stopped} Bot(s) beendet.");
            return;
        }
        if (ClientBotDriver.IsBot || !allowed)
        {
            UnityEngine.Debug.LogWarning(Tag + $"command of '{command.Issuer}' ignored (bot={ClientBotDriver.IsBot}, allowed={allowed})");
            if (!ClientBotDriver.IsBot)
                Report("Bot-Anforderung von " + command.Issuer + " abgelehnt (Bot-Hosting in den Client-Einstellungen deaktiviert).");
            return;
        }
        if (Application.isEditor)
        {
            Report("Bots lassen sich nur aus einem gebauten Client starten.");
            return;
        }

        // Launches only as many as the limit leaves room for, for example Count 5, limit 20 and 18
        // alive gives 2.
        var launchCount = Math.Min(command.Count, MaxAlive - Alive);
        if (launchCount <= 0)
        {
            Report($"Bereits {MaxAlive} Bots aktiv.");
            return;
        }

        var executable = Process.GetCurrentProcess().MainModule.FileName;
        var logDirectory = LogDirectory();
        Directory.CreateDirectory(logDirectory);
        var launched = 0;
        for (var launchIndex = 0; launchIndex < launchCount; launchIndex++)
        {
            // Names beyond the supplied list are generated. The integer overload of Random.Range
            // excludes its upper bound, so they range from bot10000 to bot99998.
            var name = launchIndex < command.Names.Length
                ? command.Names[launchIndex]
                : "bot" + UnityEngine.Random.Range(10000, 99999).ToString(CultureInfo.InvariantCulture);
            // The GUID suffix gives each launch its own directory, even when a name repeats.
            var botDirectory = Path.Combine(logDirectory, name + "-" + Guid.NewGuid().ToString("N"));
            // A name is rejected if its directory or any of its three files would resolve outside
            // the expected parent, such as a name containing separators or "..".
            if (!IsInside(logDirectory, botDirectory) ||
                !IsInside(botDirectory, Path.Combine(botDirectory, name + ".stop")) ||
                !IsInside(botDirectory, Path.Combine(botDirectory, name + "-report.json")) ||
                !IsInside(botDirectory, Path.Combine(botDirectory, name + ".log")))
            {
                UnityEngine.Debug.LogWarning(Tag + $"bot name '{name}' rejected: path leaves {logDirectory}");
                continue;
            }
            Directory.CreateDirectory(botDirectory);
            var process = Process.Start(new ProcessStartInfo(executable, Arguments(command, name, botDirectory))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(executable) ?? Environment.CurrentDirectory,
            });
            // An exception here leaves earlier bots from this command running and tracked, but
            // skips the summary report.
            if (process == null)
                throw new InvalidOperationException("Bot process did not start.");
            lock (children)
                children.Add((process, name, command.Profile, Path.Combine(botDirectory, name + ".stop")));
            started++;
            launched++;
            UnityEngine.Debug.Log(Tag + $"started name={name};profile={command.Profile};seconds={command.Seconds};pid={process.Id}");
            BotLaunched?.Invoke(command.Profile);
        }
        Report($"{launched} Bot(s) '{command.Profile}' gestartet (Logs: {logDirectory}).");
    }

    /// <summary>
    /// The bot gets the same server, asset base URL and client identity path as this client, plus
    /// its own stop, report and log files in logDirectory.
    /// </summary>
    private static string Arguments(NetworkPacket.BotCommand command, string name, string logDirectory)
    {
        var arguments = new List<string>
        {
            "-batchmode", "-nographics",
            "-serverHost", NetworkingDefaults.ServerHostname,
            "-serverPort", NetworkingDefaults.ServerPort.ToString(CultureInfo.InvariantCulture),
            "-assetBundleBaseUrl", RuntimePaths.AssetBaseUri().AbsoluteUri,
            "-noUpdateCheck", "1",
            "-targetFrameRate", BotFrameRate.ToString(CultureInfo.InvariantCulture),
            "-autoPlayerName", name,
            "-clientIdentity", RuntimePaths.ClientIdentityPath(),
            "-botProfile", command.Profile,
            "-botPlaySeconds", command.Seconds.ToString(CultureInfo.InvariantCulture),
            "-autoQuitSeconds", (command.Seconds + 180).ToString(CultureInfo.InvariantCulture),
            "-botStopFile", Path.Combine(logDirectory, name + ".stop"),
            "-autoReport", Path.Combine(logDirectory, name + "-report.json"),
            "-logFile", Path.Combine(logDirectory, name + ".log"),
        };
        return string.Join(" ", arguments.ConvertAll(Quote));
    }

    /// <summary>
    /// Backslashes count only when they precede a quote or the closing quote. Before a quote they
    /// are doubled plus one, and trailing ones are doubled. For example, an input with a space that
    /// ends in one backslash gets two backslashes before the closing quote, and an empty string
    /// becomes two quotes.
    /// </summary>
    private static string Quote(string value)
    {
        if (value == null)
            return value;
        // Values with no space, quote or tab are passed unchanged. An empty string still falls
        // through to be quoted, so it survives as an argument.
        if (value.Length > 0 && value.IndexOfAny(new[] { ' ', '"', '\t' }) < 0)
            return value;
        var quoted = new StringBuilder("\"");
        var backslashes = 0;
        foreach (var character in value)
        {
            if (character == '\\')
            {
                backslashes++;
                continue;
            }
            quoted.Append('\\', character == '"' ? backslashes * 2 + 1 : backslashes);
            quoted.Append(character);
            backslashes = 0;
        }
        quoted.Append('\\', backslashes * 2).Append('"');
        return quoted.ToString();
    }

    private static bool IsInside(string baseDirectory, string path)
    {
        // The trailing separator is needed so a sibling such as "bots2" does not count as inside
        // "bots". The ordinal comparison is case-sensitive.
        var root = Path.GetFullPath(baseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(root, StringComparison.Ordinal);
    }

    private static string LogDirectory()
    {
        var logArgument = RuntimePaths.Option(Environment.GetCommandLineArgs(), "-logFile");
        // If -logFile is absent or "-", bot logs go under persistentDataPath. Otherwise they go
        // beside the client's own log file, in a "bots" subfolder either way.
        var baseDirectory = !string.IsNullOrEmpty(logArgument) && logArgument != "-"
            ? Path.GetDirectoryName(Path.GetFullPath(logArgument))
            : Application.persistentDataPath;
        return Path.Combine(baseDirectory ?? Application.persistentDataPath, "bots");
    }

    /// <summary>
    /// Fordert jeden verwalteten Bot ueber seine Stop-Datei auf, sich sauber zu beenden.
    /// </summary>
    public static int RequestGracefulStop()
    {
        var requested = 0;
        lock (children)
        {
            PruneExited();
            foreach (var child in children)
            {
                // Each bot was launched with this path as -botStopFile. A write failure here
                // propagates out of the loop, so later bots get no request.
                File.WriteAllText(child.stop, "stop");
                requested++;
            }
        }
        return requested;
    }

    private static int StopAll()
    {
        var stopped = 0;
        lock (children)
        {
            PruneExited();
            // Only live processes are killed and counted; a failed kill is logged and does not
            // stop the loop.
            foreach (var (process, name, _, _) in children)
                if (!HasExited(process))
                {
                    try
                    {
                        process.Kill();
                        stopped++;
                        UnityEngine.Debug.Log(Tag + "stopped " + name);
                    }
                    catch (Exception exception)
                    {
                        UnityEngine.Debug.LogWarning(Tag + "stop " + name + " failed: " + exception.Message);
                    }
                }
            // Pruning again drops processes that have already exited after the kill. Any still
            // shutting down stay listed until a later prune.
            PruneExited();
        }
        return stopped;
    }

    private static bool HasExited(Process process)
    {
        // A process whose state can no longer be queried is treated as exited, so it gets pruned
        // instead of blocking the list.
        try { return process.HasExited; }
        catch (InvalidOperationException) { return true; }
    }

    private static void Report(string text)
    {
        // Each message goes to both the Unity log and the local chat, so the player who issued the
        // command sees the result.
        UnityEngine.Debug.Log(Tag + text);
        SimpleChatHandler.AddMessage(Tag + text);
    }
}
