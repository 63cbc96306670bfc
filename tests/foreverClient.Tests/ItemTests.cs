using System.Text.Json;
using forever.Stubs.BusinessCentral;

namespace forever.Client.Tests;

/// <summary>
/// The game-server stand-in with its stores in the Business Central stand-in, both in this process:
/// inventories, hands, piles and resource changes are kept there.
/// </summary>
public sealed class ItemWorld : GameWorld
{
    private readonly BusinessCentralStandIn businessCentral;

    public ItemWorld() : this(StartBusinessCentral()) { }

    private ItemWorld((BusinessCentralStandIn StandIn, string Options) started) : base(started.Options) => businessCentral = started.StandIn;

    private static (BusinessCentralStandIn, string) StartBusinessCentral()
    {
        var company = Guid.NewGuid();
        var standIn = BusinessCentralStandIn.StartAsync("forever", "items", company).GetAwaiter().GetResult();
        string options = Path.Combine(Directory.CreateTempSubdirectory("forever-bc-").FullName, "bc-options.json");
        File.WriteAllText(options, JsonSerializer.Serialize(new
        {
            BcServerFqdn = "127.0.0.1", BcServerInstance = "BC", BcServerODataPort = standIn.Port.ToString(),
            CompanyId = company.ToString(), Username = "forever", Password = "items"
        }));
        return (standIn, options);
    }

    public override void Dispose()
    {
        base.Dispose();
        businessCentral.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }
}

[CollectionDefinition("items")]
public sealed class ItemCollection : ICollectionFixture<ItemWorld> { }

/// <summary>Items in the running client: inventory, equipment, give and grant through the client's windows and chat.</summary>
[Collection("items")]
public class ItemTests
{
    private readonly ItemWorld world;

    public ItemTests(ItemWorld world) => this.world = world;

    [Fact]
    public void TheInventoryWindowListsWhatThePlayerHoldsAndRefreshesWhileOpen()
    {
        using var admin = world.Join("admin", "secret123", "Ada Admin");
        using var ina = world.Join("ina", "secret123", "Ina Holder");
        ina.Do("key I");
        Assert.Contains("inventory_empty", Screen(ina, "inventory_empty"));
        Chat(admin, "/grant player:Ina Holder Wood 3");
        Assert.Contains("Wood × 3", Screen(ina, "Wood ×"));
        ina.Do("key I");
        Assert.Equal("", ina.Screen("Wood ×"));
    }

    [Fact]
    public void AnEquippedItemIsInTheHandAndAFullSlotIsRefusedWithTheAuthoritysReason()
    {
        using var admin = world.Join("admin", "secret123", "Ada Admin");
        using var eli = world.Join("eli", "secret123", "Eli Hands");
        Chat(admin, "/grant player:Eli Hands Axe 2");
        Assert.Contains("grant_done", Screen(admin, "grant_done"));
        eli.Do("key I");
        Assert.Contains("Axe × 2", Screen(eli, "Axe ×"));
        int from = admin.LineCount;
        eli.Do("click main_hand");
        Assert.Contains("Axe × 1", Screen(eli, "Axe ×"));
        Assert.Contains("main_hand\nAxe", Screen(eli, ""));
        // The other client is told what Eli holds and hands it to its character renderer.
        admin.WaitFor("[CharacterEquipment]", 30, from);
        eli.Do("click main_hand");
        Assert.Contains("equipment_error: equipment_slot_occupied", Screen(eli, "equipment_error"));
        eli.Do("click unequip");
        Assert.Contains("Axe × 2", Screen(eli, "Axe ×"));
    }

    [Fact]
    public void GiveMovesItemsToAnotherPlayerAndGrantNeedsThePermission()
    {
        using var admin = world.Join("admin", "secret123", "Ada Admin");
        using var gus = world.Join("gus", "secret123", "Gus Giver");
        using var hal = world.Join("hal", "secret123", "Hal Taker");
        Chat(admin, "/grant player:Gus Giver Stone 4");
        Chat(gus, "/give player:Hal Taker Stone 3");
        Assert.Contains("give_done amount=3;item=Stone;name=Hal%20Taker", Screen(gus, "give_done"));
        Assert.Contains("give_received amount=3;item=Stone;name=Gus%20Giver", Screen(hal, "give_received"));
        hal.Do("key I");
        Assert.Contains("Stone × 3", Screen(hal, "Stone ×"));
        // The same words again are a new transfer: the client names each /give anew.
        Chat(gus, "/give player:Hal Taker Stone 3");
        Assert.Contains("give_refused reason=insufficient_items", Screen(gus, "give_refused"));
        Chat(gus, "/grant player:Gus Giver Stone 5");
        Assert.Contains("grant_refused reason=permission_denied", Screen(gus, "grant_refused"));
        Chat(gus, "/give Hal Stone");
        Assert.Contains("command_usage usage=%2Fgive%20player", Screen(gus, "command_usage"));
    }

    private static void Chat(Player player, string line) => player.Do("key Return", "text " + line, "key Return");

    /// <summary>The IMGUI texts with the text once one is drawn (the chat's colour tags removed), else "".</summary>
    private static string Screen(Player player, string text)
    {
        for (int i = 0; i < 60; i++)
        {
            string shown = System.Text.RegularExpressions.Regex.Replace(player.Screen(text), "<[^>]*>", "");
            if (shown.Length > 0) return shown;
            Thread.Sleep(250);
        }
        return "";
    }
}

/// <summary>The developer console of the running client.</summary>
[Collection("world")]
public class ConsoleTests
{
    private readonly GameWorld world;

    public ConsoleTests(GameWorld world) => this.world = world;

    [Fact]
    public void TheConsoleRunsSpawnNpcAndRefusesUnknownCommandsAndWrongArguments()
    {
        using var player = world.Join("cora", "secret123", "Cora Console");
        player.Do("key F12");
        Assert.Contains("console", player.Screen("console"));
        player.Do("text spawn_npc 2 5", "key Return", "text fly 1 2", "key Return", "text spawn_npc 2", "key Return");
        Assert.Contains("Spawn 5 NPCs of type 2", player.Screen("Spawn"));
        Assert.Contains("> fly 1 2\nconsole_unknown_command", player.Screen(""));
        Assert.Contains("> spawn_npc 2\nconsole_usage", player.Screen(""));
        player.Do("key F12");
        Assert.DoesNotContain("console_usage", player.Screen("console_usage"));
    }
}
