/*
 * Tests the wire formats used by the agent and client code. Every agent message must survive
 * AgentProtocol framing, and frames with a bad length or unknown content must be refused. Each
 * client packet must round-trip through its codec. PlayerChainPlanner must give the right next
 * step toward a worksite, and the German client table must cover every reply key and speech rule.
 * Equality is judged by comparing Json.NET serializations, so nested lists and dictionaries are
 * compared by content.
 */
using System.Runtime.CompilerServices;
using forever.Goap.Protocol;
using forever.Goap.Speech;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace foreverGoap.Tests;

public class ProtocolTests
{
    /// <summary>
    /// The ids differ from run to run. They are only compared after round trips, never against
    /// fixed values.
    /// </summary>
    static readonly Guid A = Guid.NewGuid(), B = Guid.NewGuid();

    /// <summary>
    /// Two objects count as equal when their Json.NET text matches, so the test does not rely on
    /// the message types' Equals.
    /// </summary>
    static void AssertSame(object expected, object actual) =>
        Assert.Equal(JsonConvert.SerializeObject(expected), JsonConvert.SerializeObject(actual));

    [Fact]
    public void EveryAgentMessageRoundTripsThroughFrames()
    {
        // The same building appears twice in one message, once among the settlement's buildings
        // and once as a player site, so a repeated reference must also round-trip.
        var building = new BuildingFact { Id = A, WorksiteId = "House", Progress = 0.5f, OwnerId = B, Position = new Vec3(1, 2, 3), Delivered = { 4 }, Modifiers = { "warm" } };
        var messages = new AgentMessage[]
        {
            new HelloMessage { ServiceId = "svc", Roles = { "town" }, Workers = 4, CatalogVersion = "c1" },
            new WelcomeMessage { Accepted = true, Mode = "city", HostId = "host", CatalogVersion = "c1" },
            new AssignMessage { Granted = { new UnitLease { Key = "town:1", Role = "town", Epoch = 7 } }, Revoked = { "bucket:0" } },
            new FactsMessage
            {
                UnitKey = "town:1", Role = "town", Epoch = 7, Sequence = 2, ElapsedHours = 5.5, MaxSettlements = 3,
                Settlements = { new SettlementFact { Id = A, Name = "Ost", Center = new Vec3(4, 5, 6), Stock = { ["wood"] = 3 }, Buildings = { building },
                    Residents = { new ResidentSummary { Id = B, JobId = "builder", Gender = Gender.Female, Task = "haul", Position = new Vec3(7, 8, 9) } },
                    PlayerSites = { building }, Allies = { B } } },
                Actors = { new ActorFact { Id = B, Name = "Ida", Gender = Gender.Female, LastStatus = CommandStatus.Failed, LastReason = "blocked", StateVersion = 9, Coins = 12 } },
                Markets = { new MarketFact { SettlementId = A, Open = true, BuyPrices = { ["wood"] = 2 } } }
            },
            new IntentMessage { CommandId = A, UnitKey = "town:1", Epoch = 7, ActorId = B, Kind = "gather", Target = "wood", Amount = 2, Goal = "work" },
            new ResultMessage { CommandId = A, ActorId = B, UnitKey = "town:1", Status = CommandStatus.Completed, Reason = "" },
            new MetricsMessage { ServiceId = "svc", Values = { ["plans"] = 3 } },
            new HeartbeatMessage { SentAtMs = 1234 },
        };
        var stream = new MemoryStream();
        // All frames are written back to back into one stream and read in order. Each frame must
        // therefore tell Read exactly where it ends, or the next read would start in the middle of
        // a message.
        foreach (var message in messages) stream.Write(AgentProtocol.Encode(message));
        stream.Position = 0;
        foreach (var message in messages)
        {
            var back = AgentProtocol.Read(stream);
            Assert.Equal(message.Type, back.Type);
            AssertSame(message, back);
        }
        // After the last frame, Read returns null at a clean end of stream instead of throwing.
        Assert.Null(AgentProtocol.Read(stream));
        // PlannerService never sets the version; the host accepts only its own.
        Assert.Equal(AgentProtocol.Version, ((HelloMessage)messages[0]).ProtocolVersion);
    }

    [Fact]
    public void OversizedOrUnknownFramesAreRefused()
    {
        // The prefix is written by BitConverter in the machine's byte order, and a length one
        // above MaxFrameBytes must be refused with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => AgentProtocol.Read(new MemoryStream(BitConverter.GetBytes(AgentProtocol.MaxFrameBytes + 1))));
        // Five bytes that do not form a known message are refused with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => AgentProtocol.Read(new MemoryStream(new byte[] { 1, 0, 0, 0, 99 })));
        var frame = AgentProtocol.Encode(new HeartbeatMessage());
        // Raising the first byte of a valid heartbeat frame makes Read expect more bytes than the
        // stream holds. Read then ends with EndOfStreamException instead of returning a partial
        // message.
        frame[0]++;
        Assert.Throws<EndOfStreamException>(() => AgentProtocol.Read(new MemoryStream(frame)));
    }

    [Fact]
    public void ClientPacketsRoundTripThroughTheirCodecs()
    {
        // The first building sets nearly every field and the second only a few, so unset fields
        // must keep their defaults through the round trip. CatalogHash is a 64-character string.
        var view = new SettlementViewPacket
        {
            Settlements = { new SettlementView { Id = A, Name = "Ost", Center = new Vec3(1, 2, 3), Residents = 4, TerritoryRadius = 150 } },
            Buildings =
            {
                new BuildingView { Id = A, SettlementId = A, WorksiteId = "House", Position = new Vec3(1, 2, 3), Up = new Vec3(0, 1, 0), Pitch = 10, Roll = -5,
                    BuildingId = B, OwnerId = Guid.NewGuid(), CatalogId = "modules", CatalogHash = new string('a', 64) },
                new BuildingView { Id = B, WorksiteId = "Well", Completed = true, OwnerPlayer = "ida" },
            },
            Blueprints = { new BlueprintOption { WorksiteId = "House", Costs = "wood=4", Recipes = "plank:wood=1>plank=2@3" } },
            BuildingRightsActive = true,
        };
        AssertSame(view, SettlementViewPacket.Deserialize(view.Serialize()));

        var dashboard = new GoapDashboardPacket
        {
            Mode = "city", ElapsedHours = 3, TimeScale = 60, HostMetrics = { ["ticks"] = 9 },
            Services = { new ServiceStatus { ServiceId = "svc", Roles = "all", Connected = true, Units = 2, Metrics = { ["plans"] = 1 } } },
            Settlements = { new SettlementStatus { Name = "Ost", Residents = 4, Stock = "wood=3" } },
            Agents = { new AgentStatus { Name = "Ida", Hunger = 0.25f, Carry = "wood" } },
        };
        // Each packet type's Serialize and Deserialize must be inverses for values in nested lists
        // and dictionaries.
        AssertSame(dashboard, GoapDashboardPacket.Deserialize(dashboard.Serialize()));

        var inspect = new GoapInspectPacket
        {
            Residents = { new ResidentInspect { Id = A, Name = "Ida", Sleeping = true, HasPartner = true, PartnerId = B, PartnerName = "Bo", AgeDays = 20 } },
            Buildings = { new BuildingInspect { Id = B, WorksiteId = "Well", Progress = 1, Completed = true, Detail = "ok" } },
        };
        AssertSame(inspect, GoapInspectPacket.Deserialize(inspect.Serialize()));
    }

    [Fact]
    public void PlayerChainPlannerGivesTheNextStepForAMissingInput()
    {
        // The House costs planks, which only the Workbench's recipe makes, and the Workbench
        // itself costs wood, which is harvestable.
        var options = new List<BlueprintOption>
        {
            new() { WorksiteId = "Workbench", Costs = "wood=2", Recipes = "plank:wood=1>plank=2@3" },
            new() { WorksiteId = "House", Costs = "plank=4" },
        };
        var harvestable = new[] { "wood" };
        // With no stock, the first step is gathering 2 wood, which matches the Workbench's wood
        // cost. With those 2 wood in stock, the next step is researching the Workbench.
        var step = PlayerChainPlanner.Next("House", options, new Dictionary<string, int>(), harvestable, new List<string>(), false);
        Assert.Equal((PlayerChainAction.Gather, "wood", 2), (step.Action, step.Item, step.Amount));
        step = PlayerChainPlanner.Next("House", options, new Dictionary<string, int> { ["wood"] = 2 }, harvestable, new List<string>(), false);
        Assert.Equal((PlayerChainAction.Research, "Workbench"), (step.Action, step.WorksiteId));
        // Simulate returns the whole list of steps, and its last step places the House.
        var plan = PlayerChainPlanner.Simulate("House", options, new Dictionary<string, int>(), harvestable, new List<string>(), false);
        Assert.Equal(PlayerChainAction.Place, plan[^1].Action);
        // Four crafting levels down to a harvested resource are as reachable as Item plans them.
        var chain = new List<BlueprintOption>
        {
            new() { WorksiteId = "Workbench", Recipes = "a:wood=1>a=1@1|b:a=1>b=1@1|c:b=1>c=1@1|d:c=1>d=1@1" },
            new() { WorksiteId = "Tower", Costs = "d=1" },
        };
        // With Workbench in the list argument, the first step toward Tower is still gathering
        // wood, at the bottom of the chain d, c, b, a.
        step = PlayerChainPlanner.Next("Tower", chain, new Dictionary<string, int>(), harvestable, new List<string> { "Workbench" }, false);
        Assert.Equal((PlayerChainAction.Gather, "wood"), (step.Action, step.Item));
    }

    /// <summary>
    /// The client's German table (006_part/Resources/Localization/de.json) must give every reply
    /// key and every speech rule the server can send a text, with no placeholder left unfilled,
    /// or the player reads raw keys.
    /// </summary>
    [Fact]
    public void GermanClientTableCoversEveryReplyKeyAndSpeechRule()
    {
        var table = JObject.Parse(File.ReadAllText(ClientTable()));
        // Lookup returns null when either the section or the key is missing from the table.
        string Lookup(string section, string key) => (string)table[section]?[key];
        // Every literal string constant of ServerReplyKeys except Section names a reply key that
        // must have text under Section.
        foreach (var key in typeof(ServerReplyKeys).GetFields().Where(f => f.IsLiteral && f.Name != nameof(ServerReplyKeys.Section)))
            Assert.True(Lookup(ServerReplyKeys.Section, (string)key.GetValue(null)) != null, "no text for reply " + key.GetValue(null));
        // These values fill every placeholder a rule may use, and "rule" is set on each pass.
        // Every default rule, plus the fallback and too-far keys, needs text. Rendering must leave
        // no "{", so each placeholder in the table must be one of these fields.
        var fields = new Dictionary<string, string> { ["name"] = "Ida", ["job"] = "builder", ["target"] = "Wood", ["building"] = "House",
            ["workplace"] = "Farm", ["carry"] = "Wood", ["amount"] = "3", ["settlement"] = "Ost", ["greeting"] = "named" };
        foreach (var rule in NpcSpeechTable.Default.Rules.Select(r => r.Id).Append(NpcSpeechKeys.Fallback).Append(NpcSpeechKeys.TooFar))
        {
            Assert.True(Lookup(NpcSpeechKeys.RuleSection, rule) != null, "no text for speech rule " + rule);
            fields["rule"] = rule;
            Assert.DoesNotContain("{", NpcSpeechKeys.Render(fields, Lookup));
        }
    }

    /// <summary>
    /// CallerFilePath fills in this source file's path at compile time. The table is therefore
    /// found relative to the source tree, not the build output, and the sources must be present
    /// when the test runs.
    /// </summary>
    static string ClientTable([CallerFilePath] string here = "") =>
        Path.Combine(Path.GetDirectoryName(here)!, "..", "..", "006_part", "Resources", "Localization", "de.json");
}
