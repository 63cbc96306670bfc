/*
 * Runs the real client against a shared GameWorld and checks behaviour on both sides from their
 * log lines. Join logs a character in, then the tests send input commands, wait for client or
 * server lines and read widget text. Waits start from a remembered LineCount, so a line from an
 * earlier step or another test cannot satisfy them. Helpers poll the UI up to 100 times at 200 ms
 * and parse positions from "(x, y, z)" log text.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using forever.Stubs.GameServer;

namespace forever.Client.Tests;

/// <summary>The client against the game-server stand-in: connect, login, characters, world, movement, chat, live state, logout.</summary>
[Collection("world")]
public class WorldTests
{
    /// <summary>
    /// Every test here reads the same world and its server log, so each test joins with account and
    /// character names of its own.
    /// </summary>
    private readonly GameWorld world;

    public WorldTests(GameWorld world) => this.world = world;

    [Fact]
    public void LoginCreatesACharacterAndEntersTheWorld()
    {
        using var player = world.Join("ada", "secret123", "Ada Lovelace");
        player.WaitFor("received sessionUri: tcp://127.0.0.1:" + world.Server.UdpPort);
        player.WaitFor("[ForeverLogin] new account 'ada' registered.");
        player.WaitFor("World parameters received: ProceduralPlanet seed 0, radius 30000 m");
        world.WaitFor("Ada Lovelace spawned at");
        world.WaitFor("path MTU 1500");
        Assert.True(File.Exists(Path.Combine(player.Home, ".config/forever/known_servers")));
    }

    [Fact]
    public void AWrongPasswordAndAChangedServerKeyAreRefused()
    {
        // A first session registers bea and quits cleanly, so the second login below meets an
        // account that already exists.
        using (var first = new Player(world.ClientArguments))
        {
            world.Join("bea", "secret123", "Bea Builder", first).Send("quit");
            Assert.Equal(0, first.WaitForExit());
        }
        using (var other = new Player(world.ClientArguments))
        {
            other.WaitFor("[Player] scene Login loaded");
            other.Do("type UsernameInput bea", "type PasswordInput wrong-password", "click btnLogin");
            Assert.Contains("Falsches Passwort.", WaitForStatus(other, "Passwort"));
        }

        // The same client home meets a server on the same address with another key.
        string keys = Directory.CreateTempSubdirectory("forever-keys-").FullName;
        // Two servers in turn on one fresh port, with key files a.key and then b.key. The first
        // run makes the client remember a key for this address, and the second presents a
        // different one.
        int port = Player.FreePort();
        var options = new GameServerOptions { Port = port, AssetPort = 0, Radius = 30000, KeyPath = Path.Combine(keys, "a.key") };
        Player player;
        using (var server = new GameServer(options, _ => { }))
        {
            server.Start();
            player = new Player("-serverProfile", "local", "-serverHost", "127.0.0.1", "-serverPort", port.ToString());
            player.WaitFor("[Player] scene Login loaded");
            player.Do("type UsernameInput cara", "type PasswordInput secret123", "click btnLogin");
            player.WaitFor("server key", 60);
            player.WaitFor("remembered.");
        }
        options.KeyPath = Path.Combine(keys, "b.key");
        using (var server = new GameServer(options, _ => { }))
        {
            server.Start();
            player.WaitFor("[Player] scene AskForServerIP loaded");
            // Only lines after this mark count, because the Login scene was already logged during
            // the first server's run.
            int from = player.LineCount;
            player.Do("click btnConnect");
            player.WaitFor("[Player] scene Login loaded", 60, from);
            player.Do("type UsernameInput cara", "type PasswordInput secret123", "click btnLogin");
            player.WaitFor("differs from the remembered one; login refused (known_servers)");
            Assert.Contains("Der Server-Schlüssel hat sich geändert", WaitForStatus(player, "Server-Schlüssel"));
        }
        // Disposed by hand because this player has to outlive the first server's using block.
        player.Dispose();
    }

    [Fact]
    public void WalkingForwardMovesTheAuthoritativePosition()
    {
        using var player = world.Join("dora", "secret123", "Dora Walker");
        var start = Where(player);
        player.Do("axis Vertical 1");
        Thread.Sleep(3000);
        player.Do("axis Vertical 0");
        // The pause after the axis is released lets movement come to rest before the final
        // position is read, so client and server compare the same spot.
        Thread.Sleep(1500);
        var end = Where(player);
        int from = world.LineCount;
        player.Send("quit");
        var server = Position(world.WaitFor("Dora Walker left (logout) at", 30, from));
        Assert.True(Distance(start, end) > 3, $"walked {Distance(start, end):F2} m");
        Assert.True(Distance(end, server) < 0.5, $"client {end} and server {server} disagree");
    }

    [Fact]
    public void ChatLinesAndPlayersReachTheOtherClient()
    {
        using var ada = world.Join("emma", "secret123", "Emma Talker");
        using var bob = world.Join("finn", "secret123", "Finn Listener");
        // Each sees the other arrive through the live state.
        bob.WaitFor("remote player 'Emma Talker'");
        ada.WaitFor("remote player 'Finn Listener'");
        ada.Do("key Return", "text Hallo Finn", "key Return");
        world.WaitFor("chat emma: Hallo Finn");
        Assert.Contains("emma: Hallo Finn", WaitForScreen(bob, "Hallo Finn"));
        // An empty line is not sent.
        int from = world.LineCount;
        ada.Do("key Return", "key Return");
        Thread.Sleep(1000);
        Assert.DoesNotContain(world.Lines(from), l => l.Contains("chat emma:"));
        // Logging out despawns the player for the other.
        from = bob.LineCount;
        ada.Send("quit");
        bob.WaitFor(") removed", 30, from);
    }

    /// <summary>
    /// Polls LoginStatus every 200 ms up to 100 times, about 20 s. On a timeout it still returns
    /// the last text, so the caller's Assert.Contains shows what was actually on screen.
    /// </summary>
    private static string WaitForStatus(Player player, string text)
    {
        for (int i = 0; i < 100; i++)
        {
            string shown = player.Show("LoginStatus");
            if (shown.Contains(text)) return shown;
            Thread.Sleep(200);
        }
        return player.Show("LoginStatus");
    }

    /// <summary>
    /// Same polling for any screen text. Screen gives an empty string until the text is shown, and
    /// an empty result after about 20 s makes the caller's Contains fail.
    /// </summary>
    internal static string WaitForScreen(Player player, string text)
    {
        for (int i = 0; i < 100; i++)
        {
            string shown = player.Screen(text);
            if (shown.Length > 0) return shown;
            Thread.Sleep(200);
        }
        return "";
    }

    /// <summary>
    /// Asks the client where Character-1 is and parses the first answer logged after the request.
    /// </summary>
    private static (double X, double Y, double Z) Where(Player player)
    {
        int from = player.LineCount;
        player.Send("where Character-1");
        return Position(player.WaitFor("[Player] Character-1 at", 20, from));
    }

    /// <summary>
    /// Takes the first parenthesised triple: "at (1.5, -2, 300)" gives (1.5, -2, 300). The
    /// invariant culture keeps the dot as the decimal separator, and a line without a triple makes
    /// the parse throw.
    /// </summary>
    private static (double X, double Y, double Z) Position(string line)
    {
        var m = Regex.Match(line, @"\((-?[\d.]+), (-?[\d.]+), (-?[\d.]+)\)");
        double N(int i) => double.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture);
        return (N(1), N(2), N(3));
    }

    /// <summary>
    /// Euclidean distance; for example, (0,0,0) to (3,4,0) is 5.
    /// </summary>
    private static double Distance((double X, double Y, double Z) a, (double X, double Y, double Z) b)
        => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y) + (a.Z - b.Z) * (a.Z - b.Z));
}
