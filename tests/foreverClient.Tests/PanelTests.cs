using System.Globalization;
using System.Text.RegularExpressions;
using static forever.Client.Tests.Player;
using static forever.Client.Tests.WorldTests;

namespace forever.Client.Tests;

/// <summary>The client's panels against the game-server stand-in: maps, globe, exploration, server figures, sound, screenshots, menus.</summary>
[Collection("world")]
public class PanelTests
{
    private readonly GameWorld world;

    public PanelTests(GameWorld world) => this.world = world;

    [Fact]
    public void TheWorldHudAndTheWorldMapShowThePlanetAroundThePlayer()
    {
        using var player = world.Join("mia", "secret123", "Mia Mapper");
        // Date, time and weather of the world clock; F3 hides and shows them.
        Assert.Matches(@"Jahr 1, Tag \d+ \| \d\d:\d\d Ortszeit .*°C", WaitForScreen(player, "Ortszeit"));
        player.Do("key F3");
        Assert.Equal("", player.Screen("Ortszeit"));
        player.Do("key F3");
        Assert.NotEqual("", WaitForScreen(player, "Ortszeit"));
        // The map's hint is drawn once the ground around the player is sampled; PageUp zooms in.
        player.Do("key M");
        Assert.Contains(string.Format(Ui("world_map_window_hint"), "M", "1.5 km"), WaitForScreen(player, "1.5 km"));
        player.Do("key PageUp");
        Assert.NotEqual("", WaitForScreen(player, "1.2 km"));
        player.Do("key M");
        Assert.Equal("", player.Screen(Ui("world_map_title")));
    }

    [Fact]
    public void TheGlobeShowsTheServersSnapshotOnlyToPlayersWithWorldGeo()
    {
        using (var admin = world.Join("admin", "secret123", "Ada Admin", new Player(false, world.ClientArguments)))
        {
            admin.Do("key G");
            // The snapshot's terrain is uploaded (no loading line) and its markers name the players.
            Assert.Contains("Ada Admin", WaitForScreen(admin, "Ada Admin"));
            Assert.Equal("", admin.Screen(Ui("globe_loading")));
            Assert.NotEqual("", admin.Screen(Ui("globe_title")));
            // A right click on the globe (cmd.tp.geo) teleports there: 100 px east of the player at its centre.
            double Longitude() => double.Parse(Regex.Match(WaitForScreen(admin, "Lon "), @"Lon (-?[\d.]+)").Groups[1].Value, CultureInfo.InvariantCulture);
            double before = Longitude();
            admin.Do("mouse 740 370", "key Mouse1");
            Assert.True(GameWorld.Eventually(() => Longitude() - before > 10), "the player did not move east");
        }
        using var player = world.Join("gil", "secret123", "Gil Guest", new Player(false, world.ClientArguments));
        int from = world.LineCount;
        player.Do("key G");
        Thread.Sleep(1500);
        Assert.Equal("", player.Screen(Ui("globe_title")));
        Assert.DoesNotContain(world.Lines(from), line => line.Contains("GlobeRequest"));
    }

    [Fact]
    public void WalkingRevealsCellsThatTheNextPlayerIsSentAsExplored()
    {
        using var walker = world.Join("eve", "secret123", "Eve Explorer");
        int before = Explored(walker.WaitFor("[Exploration] "));
        // Back and to the left, where the other tests' players do not walk from the spawn.
        walker.Do("axis Vertical -1", "axis Horizontal -1");
        Thread.Sleep(5000);
        walker.Do("axis Vertical 0", "axis Horizontal 0");
        Thread.Sleep(500);
        using var follower = world.Join("fay", "secret123", "Fay Follower");
        Assert.True(Explored(follower.WaitFor("[Exploration] ")) > before, "no cell revealed by walking");
    }

    [Fact]
    public void ServerFiguresReachEveryoneAndProcessMetricsOnlyTheAllowed()
    {
        using var admin = world.Join("admin", "secret123", "Ada Admin");
        using var player = world.Join("pia", "secret123", "Pia Player");
        admin.Do("key F8");
        Assert.Matches(@"players: 2 .*process_working_set_mb: \d", WaitForScreen(admin, "players: 2"));
        // Everyone's HUD counts the players; the overlay stays closed without ui.perf.server.
        Assert.NotEqual("", WaitForScreen(player, Ui("Players") + " 2"));
        player.Do("key F8");
        Assert.Equal("", player.Screen("process_"));
    }

    [Fact]
    public void AnotherPlayersJumpIsPlayed()
    {
        using var listener = world.Join("sue", "secret123", "Sue Sound");
        using var jumper = world.Join("jon", "secret123", "Jon Jumper");
        listener.WaitFor("remote player 'Jon Jumper'");
        // The jumper lands from its spawn first: only a jump off the ground is a jump.
        Thread.Sleep(2000);
        int own = jumper.LineCount;
        jumper.Send("key Space");
        // The emitter lives as long as the clip (the placeholder's second); the jumper does not hear its own jump.
        for (int i = 0; i < 25 && !Regex.IsMatch(listener.Log, @"CharacterJumpAudio at \(-?\d"); i++)
        {
            listener.Send("where CharacterJumpAudio");
            jumper.Send("where CharacterJumpAudio");
            Thread.Sleep(120);
        }
        Assert.Matches(@"CharacterJumpAudio at \(-?\d", listener.Log);
        Assert.DoesNotMatch(@"CharacterJumpAudio at \(-?\d", string.Join("\n", jumper.Log.Split('\n').Skip(own)));
    }

    [Fact]
    public void ScreenshotsAreWrittenOutsideBatchModeOnly()
    {
        string shots = Path.Combine(Path.GetTempPath(), "forever-shots-" + Guid.NewGuid()), quiet = shots + "-batch";
        using (var player = new Player(false, world.ClientArguments.Concat(new[] { "-screenshotDir", shots, "-screenshotEvery", "0.5" }).ToArray()))
        {
            string file = player.WaitFor("[ClientScreenshotter] ").Split("[ClientScreenshotter] ")[1];
            byte[] png = File.ReadAllBytes(file);
            Assert.Equal(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, png.Take(8));
            Assert.Equal((1280, 720), (BigEndian(png, 16), BigEndian(png, 20)));
        }
        using (var batch = new Player(world.ClientArguments.Concat(new[] { "-screenshotDir", quiet, "-screenshotEvery", "0.5" }).ToArray()))
        {
            batch.WaitFor("[Player] scene Login loaded");
            Thread.Sleep(1500);
            Assert.False(Directory.Exists(quiet));
        }
        Directory.Delete(shots, true);
    }

    [Fact]
    public void TheRadialMenuOpensWhatItsEntriesNameAndKeysWaitWhileTyping()
    {
        using var player = world.Join("rae", "secret123", "Rae Radial");
        // The pointer starts at the centre, where it points at no entry.
        player.Do("mouse 640 360", "key Q");
        Assert.NotEqual("", WaitForScreen(player, Ui("leave_session")));
        // Settings (at the top) opens its own ring, whose graphics entry (at the top) opens the settings panel.
        player.Do("mouse 640 460", "key Mouse0");
        Assert.NotEqual("", WaitForScreen(player, Ui("audio")));
        player.Do("key Mouse0");
        Assert.NotEqual("", WaitForScreen(player, Ui("field_of_view") + ": "));
        player.Do("click " + Ui("close"));
        // Leave (at the upper left) ends the session.
        int from = player.LineCount;
        player.Do("mouse 640 360", "key Q", "mouse 570 430", "key Mouse0");
        world.WaitFor("Rae Radial left (logout)");
        player.WaitFor("[Player] scene AskForServerIP loaded", 30, from);

        using var typist = world.Join("tia", "secret123", "Tia Typist");
        // While the chat line has the keyboard, the map key is typing, not the map.
        typist.Do("key Return", "key M");
        Assert.Equal("", typist.Screen(Ui("world_map_title")));
        typist.Do("key Return", "key M");
        Assert.NotEqual("", WaitForScreen(typist, Ui("world_map_title")));
    }

    private static int Explored(string line) => int.Parse(Regex.Match(line, @"\] (\d+)/").Groups[1].Value, CultureInfo.InvariantCulture);

    private static int BigEndian(byte[] bytes, int at) => bytes[at] << 24 | bytes[at + 1] << 16 | bytes[at + 2] << 8 | bytes[at + 3];
}
