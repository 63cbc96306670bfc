using System.Text.Json;
using System.Text.RegularExpressions;
using forever.Goap.Protocol;
using forever.Movement;
using forever.RuntimeSupport;
using forever.Terrain;
using static forever.Client.Tests.SettlementTests;

namespace forever.Client.Tests;

/// <summary>
/// Bots and the acceptance robot: the operator's bot command starts bot clients on a player's client
/// (or is refused there), a bot plays its profile, the robot walks its plan; each ends with its report.
/// The world founds settlements, on whose land players build.
/// </summary>
[Collection("bc-world")]
public class BotTests
{
    private readonly GameWorld world;

    public BotTests(BusinessCentralWorld settlements) => world = settlements.World;

    [Fact]
    public void ABotCommandStartsBotsThatLogInAndPlayUntilTheStopCommand()
    {
        using var host = world.Join("hanna", "secret123", "Hanna Host", new Player(world.ClientArguments.Concat(new[] { "-botsMaxAlive", "1" }).ToArray()));
        int from = world.LineCount;
        world.Server.Operator("bots hanna chat 2 30");
        // Two were asked for; -botsMaxAlive lets one start.
        host.WaitFor("[Bots] 1 Bot(s) 'chat' gestartet");
        string bot = Regex.Match(host.WaitFor("[Bots] started name="), "name=(\\w+)").Groups[1].Value;
        string character = world.WaitFor($"login '{bot}' action '' -> character ", 90, from).Split(" -> character ")[1];
        world.WaitFor($"chat {bot}: Hallo zusammen!", 60, from);
        world.Server.Operator("bots hanna stop");
        host.WaitFor("[Bots] 1 Bot(s) beendet.");
        world.WaitFor($"{character} left (connection closed)", 30, from);

        // A client that does not host bots refuses the command and says so in its chat.
        using var other = world.Join("ivo", "secret123", "Ivo Host", new Player(world.ClientArguments.Concat(new[] { "-allowBots", "0" }).ToArray()));
        world.Server.Operator("bots ivo walk 1 30");
        other.WaitFor("[Bots] command of 'operator' ignored (bot=False, allowed=False)");
        Assert.Contains("Bot-Anforderung von operator abgelehnt", other.Screen("abgelehnt"));
        Assert.DoesNotContain("[Bots] started", other.Log);
    }

    [Fact]
    public void AWalkBotPlaysItsProfileAndReportsIt()
    {
        using var account = LoggedOut("jana", "Jana Walker");
        string report = Path.Combine(account.Home, "walk.json");
        using (var bot = Robot(account, "jana", "-botProfile", "walk", "-botPlaySeconds", "5", "-autoReport", report))
            Assert.Equal(0, bot.WaitForExit(120));
        var walked = JsonDocument.Parse(File.ReadAllText(report)).RootElement;
        Assert.Equal((true, "walk", "observed", "play_seconds"), (walked.GetProperty("Passed").GetBoolean(), walked.GetProperty("BotProfile").GetString(),
            walked.GetProperty("BotWorkloadStatus").GetString(), walked.GetProperty("BotCompletion").GetString()));
        Assert.True(walked.GetProperty("BotDistanceMoved").GetSingle() >= 20f);

        // A profile the driver does not know ends the run before the login.
        string refused = Path.Combine(account.Home, "fly.json");
        using (var bot = Robot(account, "jana", "-botProfile", "fly", "-autoReport", refused))
            Assert.Equal(1, bot.WaitForExit(60));
        Assert.StartsWith("-botProfile must be one of walk, chat", JsonDocument.Parse(File.ReadAllText(refused)).RootElement.GetProperty("Reason").GetString());
    }

    [Fact]
    public void TheRobotWalksItsPlanAndReportsAFailedStepWithItsReason()
    {
        using var account = LoggedOut("kira", "Kira Tester");
        string plan = Path.Combine(account.Home, "plan.txt"), report = Path.Combine(account.Home, "robot.json");
        File.WriteAllLines(plan, new[] { "Hallo vom Roboter", "@motion reset", "@jump", "@wait 2", "@motion verify jump", "@motion verify roll" });
        int from = world.LineCount;
        using (var robot = Robot(account, "kira", "-autoMoveSeconds", "2", "-autoCommandFile", plan, "-autoReport", report))
            Assert.Equal(1, robot.WaitForExit(120));
        world.WaitFor("chat kira: Hallo vom Roboter", 10, from);
        var result = JsonDocument.Parse(File.ReadAllText(report)).RootElement;
        Assert.False(result.GetProperty("Passed").GetBoolean());
        Assert.StartsWith("Actual motion was not observed: Motion roll frames=0", result.GetProperty("Reason").GetString());
        Assert.True(result.GetProperty("MovedDistance").GetSingle() > 3f);
        Assert.StartsWith("Motion jump frames=", result.GetProperty("Interactions")[0].GetString());
    }

    [Fact]
    public void TheRobotWithoutAPlanWalksAndPassesItsChecksFromTheSpawnOn()
    {
        using var account = LoggedOut("lars", "Lars Tester");
        string report = Path.Combine(account.Home, "checks.json");
        using (var robot = Robot(account, "lars", "-autoMoveSeconds", "2", "-autoReport", report))
            Assert.Equal(0, robot.WaitForExit(120));
        var checks = JsonDocument.Parse(File.ReadAllText(report)).RootElement;
        Assert.True(checks.GetProperty("Passed").GetBoolean());
        // The server steps each input as the client predicts it: no more than the few corrections of the arrival.
        Assert.InRange(checks.GetProperty("Corrections").GetInt32(), 0, 3);
    }

    [Fact]
    public void TheBuildersRobotWalksOntoItsFinishedFloorAndIsStoppedByItsWall()
    {
        using var account = LoggedOut("mara", "Mara Builder");
        // A foundation, a floor on it and a wall on the floor's edge, built and completed over the wire.
        using (var mara = Enter(world.Server.Port, "mara", out var owner))
        {
            Grant(world.Server.Port, mara, "mara", "PrimitiveStoneHammer 1", "Stone 8", "Boards 16", "Wood 4");
            // A step rises 0.4 m at most: the foundation starts a building posed 0.45 m into level ground (as the client's
            // component mode sends a fitted one), so the floor's top stands 0.25 m above it; the wall stands on the floor's edge.
            var terrain = new PlanetTerrain(new WorldParameters { Seed = 0, Radius = 30000 });
            Vec3d Ground(Vec3 at, double along) => MovementSolid.TryUpright(new Vec3d(at.X, at.Y, at.Z), new Vec3d(at.X, at.Y, at.Z), 0,
                new Vec3d(0, 0, along), new Vec3d(1, 1, 1), out var edge) ? terrain.SurfacePoint(edge.Center.Normalized()) : Vec3d.Zero;
            BuildingView? foundation = null;
            foreach (var at in Around(View(mara).Settlements.First().Center))
            {
                var ground = Ground(at, 0);
                var sunk = ground - ground.Normalized() * .45;
                if (new[] { -2.0, 2.0 }.All(z => Math.Abs(Ground(at, z).Length - ground.Length) < .1) && Attach(mara, Guid.Empty, Guid.Empty, new Vec3(sunk.X, sunk.Y, sunk.Z), worksite: Foundation).Reason == "ok"
                    && GameWorld.Eventually(() => (foundation = Sites(mara, owner).FirstOrDefault()) != null)) break;
            }
            BuildingView Completed(BuildingView part)
            {
                Assert.Equal("ok", Request(mara, BuildingClientAction.Deliver, site: part.Id).Reason);
                Assert.True(GameWorld.Eventually(() => Sites(mara, owner).Single(s => s.Id == part.Id).Completed));
                return part;
            }
            BuildingView Attached(BuildingView host, string worksite, Vec3d offset)
            {
                Assert.True(MovementSolid.TryUpright(new Vec3d(host.Position.X, host.Position.Y, host.Position.Z), new Vec3d(host.Up.X, host.Up.Y, host.Up.Z),
                    host.Yaw, offset + new Vec3d(0, host.Size.Y, 0), new Vec3d(1, 1, 1), out var at));
                Assert.Equal("ok", Attach(mara, host.BuildingId, host.Id, new Vec3(at.Center.X, at.Center.Y, at.Center.Z), worksite: worksite).Reason);
                BuildingView? part = null;
                Assert.True(GameWorld.Eventually(() => (part = Sites(mara, owner).FirstOrDefault(s => s.WorksiteId == worksite)) != null));
                return Completed(part!);
            }
            Attached(Attached(Completed(foundation!), Floor, Vec3d.Zero), Wall, new Vec3d(0, 0, 1.9));
        }
        string report = Path.Combine(account.Home, "qawalk.json");
        using (var robot = Robot(account, "mara", "-botProfile", "qawalk", "-botPlaySeconds", "200", "-autoReport", report))
            Assert.Equal(0, robot.WaitForExit(120));
        Assert.True(JsonDocument.Parse(File.ReadAllText(report)).RootElement.GetProperty("Passed").GetBoolean());
    }

    /// <summary>An account with its character, logged in once (its device key remembered) and quit again.</summary>
    private Player LoggedOut(string name, string character)
    {
        var account = world.Join(name, "secret123", character);
        account.Send("quit");
        account.WaitForExit();
        return account;
    }

    /// <summary>The robot logging in as the account whose device key it is given (-clientIdentity), as the launcher starts a bot.</summary>
    private Player Robot(Player account, string name, params string[] options) => new(world.ClientArguments.Concat(new[]
    {
        "-clientIdentity", Path.Combine(account.Home, ".config/forever/identity.key"), "-autoPlayerName", name, "-autoQuitSeconds", "100"
    }).Concat(options).ToArray());
}
