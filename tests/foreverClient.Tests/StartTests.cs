/*
 * Starts the client against a free loopback port with no server and drives its server-choice
 * screen through Player commands. The first failed connect is shown in the status. A non-numeric
 * port is refused before any connect is tried. A second free port is then tried and reported
 * unreachable, and quitting must end the process with exit code 0.
 */
namespace forever.Client.Tests;

/// <summary>The client's start on the player runner, with no game server listening.</summary>
public class StartTests
{
    [Fact]
    public void WithoutServerTheClientOffersServerChoiceRetriesTypedAddressAndQuits()
    {
        int port = Player.FreePort();
        using var player = new Player("-serverProfile", "local", "-serverHost", "127.0.0.1", "-serverPort", port.ToString());
        player.WaitFor("[Player] scene StartUp loaded");
        player.WaitFor("[Player] scene AskForServerIP loaded");
        Assert.Contains("Keine Verbindung zu 127.0.0.1:" + port, player.Show("ServerSelectionStatus"));

        player.Send("type InputServerPort abc");
        player.Send("click btnConnect");
        Assert.Contains("Server port must be between 1 and 65535.", player.Show("ServerSelectionStatus"));

        int other = Player.FreePort();
        player.Send("type InputServerIP 127.0.0.1");
        player.Send("type InputServerPort " + other);
        player.Send("click btnConnect");
        player.WaitFor("Connect to: 127.0.0.1:" + other);
        Assert.Contains("127.0.0.1:" + other + " ist nicht erreichbar", player.Show("ServerSelectionStatus"));

        player.Send("click btnQuit");
        Assert.Equal(0, player.WaitForExit());
    }
}
