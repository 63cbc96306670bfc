/*
 * Checks chat commands from two sides. A joined client (Player) is driven by typed keys, and its
 * drawn screen and log are read back. A raw ProtocolTests.Wire connection sends chat lines and
 * movement inputs and reads the server's packets. Both tests share the BusinessCentralWorld
 * fixture of the bc-world collection, so accounts such as admin and the settlement exist across
 * tests. Command and Preview each read one packet type in a loop and drop what does not match, so
 * a test blocks until the answer comes or the Wire's read times out.
 */
using System.Text;
using forever.Goap.Protocol;
using forever.Networking.NetworkPacket;
using forever.RuntimeSupport;
using Newtonsoft.Json.Linq;
using ProtoBuf;
using static forever.Client.Tests.ItemTests;
using static forever.Client.Tests.Player;
using static forever.Client.Tests.WorldTests;
using Wire = forever.Client.Tests.ProtocolTests.Wire;

namespace forever.Client.Tests;

/// <summary>The chat commands the client's panels and robot send: /tp, /movement, /perms, and any other.</summary>
[Collection("bc-world")]
public class CommandTests
{
    private readonly BusinessCentralWorld stores;
    private readonly GameWorld world;

    public CommandTests(BusinessCentralWorld stores) => (this.stores, world) = (stores, stores.World);

    [Fact]
    public void TeleportsGoToAPlaceACityAndAResidentAndRefusalsGoToTheSenderAlone()
    {
        using var admin = world.Join("admin", "secret123", "Ada Admin");
        string city = stores.Settlement;
        Chat(admin, "/tp geo 10 20");
        Assert.Contains("Lat 10.000 Lon 20.000", WaitForScreen(admin, "Lat 10.000"));
        Chat(admin, "/tp city " + city);
        Assert.NotEqual("", WaitForScreen(admin, "Gebiet: " + city));
        Chat(admin, "/perms");
        Assert.NotEqual("", WaitForScreen(admin, "cmd.tp.geo"));

        // tess enters as a second account over the wire; it supplies the resident id for the NPC
        // teleport and then acts as the sender without teleport rights.
        using var wire = Wire.Enter(world.Server.Port, "tess");
        var resident = SettlementTests.Residents(wire).First().worldEntityId;
        Chat(admin, "/tp npc " + resident);
        ShowsReply(admin, ServerReplyKeys.NpcTeleported, ("npc", resident));
        Chat(admin, "/tp city Nirgendwo");
        ShowsReply(admin, "not_found");
        // A player without the rights is refused; an unknown command is answered to its sender and shown to no one else.
        Assert.Equal(ServerReplyKeys.CommandUnknown, Command(wire, "tess: /tp geo 1 2"));
        Assert.Equal(ServerReplyKeys.Format(ServerReplyKeys.NpcTeleportFailed, ("npc", resident)), Command(wire, "tess: /tp npc " + resident));
        Assert.Equal(ServerReplyKeys.CommandUnknown, Command(wire, "tess: /frobnicate now"));
        // Gives the server a second to send anything about the unknown command to others, so the
        // absence check on admin's log is not made before such a line could arrive.
        Thread.Sleep(1000);
        Assert.DoesNotContain("frobnicate", admin.Log);
    }

    [Fact]
    public void AMovementPreviewStepsThatPlayerOnTheServerUntilItIsReset()
    {
        using (var admin = world.Join("admin", "secret123", "Ada Admin"))
        {
            OpenMovement(admin);
            admin.Do("slide 12 " + Ui("movement_max_speed"), "click " + Ui("movement_preview_try"));
            world.WaitFor("movement preview -> ok");
            OpenMovement(admin);
            Assert.NotEqual("", WaitForScreen(admin, Ui("movement_preview_active")));
            admin.Do("click " + Ui("movement_preview_reset"));
            Assert.NotEqual("", WaitForScreen(admin, Ui("movement_preview_scope")));
        }
        // On the wire: the preview's speed is the one the server steps that player with, until reset.
        using var wire = new Wire(world.Server.Port);
        Assert.True(wire.Login(new LoginRequest { Name = "admin", Password = "secret123" }).Ok);
        // The hash of the settings document as received becomes the source revision that /movement
        // preview must name; a revision of 64 zeros is refused below with
        // source_revision_conflict.
        string hash = SettingsSync.Hash(Encoding.UTF8.GetString(wire.Read(PacketType.PlayerSettings).PacketData), 16384);
        wire.Send(PacketType.SpawnPlayer, Array.Empty<byte>());
        Assert.Equal("source_revision_conflict", Command(wire, "admin: /movement preview 12 9 10 " + new string('0', 64)));
        // tick is shared by every Speed call and only rises, since the server does not step an
        // input whose tick is older than one it already stepped.
        int tick = 0;
        double Speed()
        {
            // Sixty inputs pushing forward at full axis, then the velocity magnitude of the state
            // at the last tick; the assertions expect 8 by default and 12 while the preview is
            // active, each within 0.5.
            for (int i = 0; i < 60; i++) wire.Input(++tick, 1f);
            var velocity = wire.State(tick).Velocity;
            return Math.Sqrt(velocity.X * velocity.X + velocity.Y * velocity.Y + velocity.Z * velocity.Z);
        }
        Assert.Equal(8, Speed(), 0.5);
        // The same speed of 12 as the client's slider, now with the matching hash and a
        // RollSpeed=7 override that the preview document echoes back.
        wire.Say("admin: /movement preview 12 9 10 " + hash + " RollSpeed=7");
        var preview = Preview(wire);
        Assert.Equal((true, 12f, 7f), (preview.Value<bool>("active"), preview["movement"]!["Controller"]!.Value<float>("MaxStableMoveSpeed"),
            preview["movement"]!["Controller"]!.Value<float>("RollSpeed")));
        Assert.Equal(12, Speed(), 0.5);
        wire.Say("admin: /movement reset");
        Assert.False(Preview(wire).Value<bool>("active"));
        Assert.Equal(8, Speed(), 0.5);
    }

    /// <summary>Radial menu, settings, then the movement tab.</summary>
    private static void OpenMovement(Player player) =>
        player.Do("mouse 640 360", "key Q", "mouse 640 460", "key Mouse0", "key Mouse0", "click " + Ui("movement"));

    /// <summary>The server's answer to a chat line (others arriving or leaving passed over).</summary>
    private static string Command(Wire wire, string line)
    {
        wire.Say(line);
        while (true)
        {
            string reply = Serializer.Deserialize<string>(new MemoryStream(wire.Read(PacketType.Chat).PacketData));
            // Chat lines beginning with player_ are skipped, so the first other line is taken as
            // the reply to this one.
            if (!reply.StartsWith("player_", StringComparison.Ordinal)) return reply;
        }
    }

    /// <summary>The next movement.preview document the wire is sent.</summary>
    private static JObject Preview(Wire wire)
    {
        while (true)
            foreach (var document in SettingsSync.Decode(wire.Read(PacketType.SettingsDocuments).PacketData))
                if (document.Name == "movement.preview") return JObject.Parse(document.Content!);
    }
}
