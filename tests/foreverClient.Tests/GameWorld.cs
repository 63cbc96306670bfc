using forever.Stubs.GameServer;

// Each test starts real client processes against in-process servers: one collection at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace forever.Client.Tests;

/// <summary>
/// The game-server stand-in in this process (port 0, its asset gateway on port 0, a small planet)
/// for the client tests, which start the real client on the player runner against it.
/// </summary>
public sealed class GameWorld : IDisposable
{
    private readonly List<string> lines = new();
    private readonly string directory = Directory.CreateTempSubdirectory("forever-server-").FullName;

    public GameWorld() : this(null) { }

    /// <summary>A world whose stores (and the settlement host's) are the Business Central of the options file, the host's journal beside the key.</summary>
    internal GameWorld(string? businessCentral)
    {
        Server = new GameServer(new GameServerOptions
        {
            Port = 0, AssetPort = 0, Radius = 30000, KeyPath = Path.Combine(directory, "server.key"), Admins = new[] { "admin" },
            BusinessCentral = businessCentral, Journal = Path.Combine(directory, "goap-world.journal")
        }, line => { lock (lines) lines.Add(line); });
        Server.Start();
    }

    public GameServer Server { get; }

    /// <summary>The client's options for this server: the local profile pointed at its ports.</summary>
    public string[] ClientArguments => new[]
    {
        "-serverProfile", "local", "-serverHost", "127.0.0.1", "-serverPort", Server.Port.ToString(),
        "-assetBundleBaseUrl", $"http://127.0.0.1:{Server.AssetPort}/a/b/"
    };

    public int LineCount { get { lock (lines) return lines.Count; } }

    public string[] Lines(int from) { lock (lines) return lines.Skip(from).ToArray(); }

    /// <summary>The first server log line from index <paramref name="from"/> on that contains the text.</summary>
    public string WaitFor(string text, int seconds = 60, int from = 0)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < deadline)
        {
            lock (lines)
                for (int i = from; i < lines.Count; i++)
                    if (lines[i].Contains(text, StringComparison.Ordinal)) return lines[i];
            Thread.Sleep(50);
        }
        lock (lines) throw new TimeoutException($"'{text}' not in the server log:\n{string.Join("\n", lines)}");
    }

    /// <summary>
    /// A client that logs in (registering the account on first use), creates the character when the
    /// roster does not hold it yet, selects it and waits until it plays in the world.
    /// </summary>
    public Player Join(string account, string password, string character, Player? reuse = null)
    {
        var player = reuse ?? new Player(ClientArguments);
        player.WaitFor("[Player] scene Login loaded");
        int from = LineCount;
        player.Do("type UsernameInput " + account, "type PasswordInput " + password, "click btnLogin");
        WaitFor($"login '{account}' action 'list' -> roster", 60, from);
        // The server logs the roster before it sends it, so the roster is looked at once it is on screen.
        WorldTests.WaitForScreen(player, "Charakterauswahl");
        if (!player.Screen(character).Contains(character))
        {
            from = LineCount;
            player.Do("click Neuen Charakter erstellen", "text " + character, "click Charakter erstellen");
            WaitFor($"login '{account}' action 'create' -> roster", 60, from);
        }
        player.Do("click " + character, "click Mit ausgewähltem Charakter spielen");
        player.WaitFor("[Player] scene Play loaded");
        player.WaitFor("Spawned Player with WorldEntityId");
        return player;
    }

    /// <summary>Whether the condition comes true within the time, tried every 300 ms.</summary>
    public static bool Eventually(Func<bool> condition, int seconds = 30)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > until) return false;
            Thread.Sleep(300);
        }
        return true;
    }

    public void Dispose()
    {
        Server.Dispose();
        try { Directory.Delete(directory, true); } catch (IOException) { }
    }
}

[CollectionDefinition("world")]
public sealed class WorldCollection : ICollectionFixture<GameWorld> { }
