using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Text;
using forever.Goap.Authority;
using forever.Goap.Protocol;
using forever.RuntimeSupport;
using forever.Stubs.BusinessCentral;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace foreverGoap.Tests;

/// <summary>The Business Central stand-in, started once on 127.0.0.1 for the authority tests.</summary>
static class StandIn
{
    /// <summary>
    /// One company id for the shared server and for every row seeded into it.
    /// </summary>
    static readonly Guid Company = Guid.NewGuid();
    /// <summary>
    /// Lazy runs the start only once, and every caller awaits the same task.
    /// </summary>
    static readonly Lazy<Task<BusinessCentralStandIn>> Server = new(() => BusinessCentralStandIn.StartAsync("forever", "test", Company));

    /// <summary>
    /// Builds the API base from the port the started server chose.
    /// </summary>
    public static async Task<BusinessCentralOptions> OptionsAsync() =>
        new(new Uri("https://127.0.0.1:" + (await Server.Value).Port + "/BC/api/"), Company, "forever", "test");

    /// <summary>A stand-in of the test's own, its data kept in dataFile if one is given. The shared
    /// one starts first, so only one start makes the certificate.</summary>
    public static async Task<(BusinessCentralStandIn Server, BusinessCentralOptions Options)> OwnAsync(Guid company, string? dataFile = null)
    {
        await Server.Value;
        var server = await BusinessCentralStandIn.StartAsync("forever", "test", company, dataFile);
        return (server, new BusinessCentralOptions(new Uri("https://127.0.0.1:" + server.Port + "/BC/api/"), company, "forever", "test"));
    }

    /// <summary>The stand-in's certificate is its own; the stores get a handler that accepts it.</summary>
    public static HttpMessageHandler Handler() =>
        new HttpClientHandler { ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator };

    /// <summary>Seeds a world row as an operator would.</summary>
    public static async Task PostAsync(string set, object row)
    {
        // Posts under forever/world/v2.0 for the shared company, with basic credentials matching
        // those the server was started with; a status other than success throws.
        var options = await OptionsAsync();
        using var client = new HttpClient(Handler());
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("forever:test")));
        using var response = await client.PostAsync(new Uri(options.ApiBase, "forever/world/v2.0/companies(" + Company.ToString("D") + ")/" + set),
            new StringContent(JsonConvert.SerializeObject(row), Encoding.UTF8, "application/json"));
        response.EnsureSuccessStatusCode();
    }

    public static void Eventually(Func<bool> condition)
    {
        // Polls every 20 ms and fails the test after 20 s.
        var until = DateTime.UtcNow.AddSeconds(20);
        while (!condition()) { Assert.True(DateTime.UtcNow < until, "condition not reached"); Thread.Sleep(20); }
    }
}

/// <summary>A signed-in session as the feedback and globe authorities see it; it keeps what it is sent.</summary>
sealed class ServicePeer : IServicePeer
{
    /// <summary>
    /// Replies in the order they were sent.
    /// </summary>
    public readonly ConcurrentQueue<(ServiceReply Kind, byte[] Payload)> Sent = new();
    public ServicePeer(string account) => Account = account;
    /// <summary>
    /// Always signed in, so the services' authentication check always passes.
    /// </summary>
    public bool Authenticated => true;
    public string Account { get; }
    public void Send(ServiceReply kind, byte[] payload) => Sent.Enqueue((kind, payload));

    /// <summary>
    /// Takes the oldest reply, fails if there is none or it is of another kind, and decodes its
    /// UTF-8 JSON into T.
    /// </summary>
    public T Reply<T>(ServiceReply kind)
    {
        Assert.True(Sent.TryDequeue(out var reply));
        Assert.Equal(kind, reply.Kind);
        return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(reply.Payload));
    }
}

public class AuthorityTests
{
    static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task LoginRegistersRefusesAWrongPasswordAndManagesCharacters()
    {
        var store = new InMemoryAccountStore();
        // The hash is "h:" followed by the password, and the check compares against that;
        // passwords under 6 characters are refused with the given reason.
        var login = new AccountLoginService(store, p => "h:" + p, (p, h) => h == "h:" + p, p => p.Length < 6 ? "password_too_short" : null);
        Assert.Equal("password_too_short", (await login.LoginAsync(new() { Name = "Ann", Password = "abc" }, None)).Reason);
        // The first good login under an unknown name registers the account and gives it a
        // character.
        var registered = await login.LoginAsync(new() { Name = "Ann", Password = "secret1" }, None);
        Assert.True(registered.Ok && registered.Registered && registered.CharacterId.Length > 0);
        // "ann" reaches the account registered as "Ann", so names match regardless of case, and
        // the wrong password is refused.
        Assert.Equal("wrong_password", (await login.LoginAsync(new() { Name = "ann", Password = "secret2" }, None)).Reason);

        // A character still named after its account gets a name of its own at the next login.
        await store.CreateCharacterAsync("Ann", "ann", new CharacterAppearance(), Guid.Empty, None);
        var list = await login.LoginAsync(new() { Name = "Ann", Password = "secret1", CharacterAction = "list" }, None);
        // With two characters the login asks for a choice and returns a token that later steps use
        // instead of the password.
        Assert.True(list.SelectionRequired);
        Assert.Equal(2, list.Characters.Length);
        Assert.DoesNotContain(list.Characters, c => c.DisplayName.Equals("ann", StringComparison.OrdinalIgnoreCase));

        AccountLoginAttempt Pending(string action) => new() { Name = "Ann", SelectionToken = list.SelectionToken, CharacterAction = action };
        var oddLooks = Pending("create"); oddLooks.DisplayName = "Berta"; oddLooks.Appearance = new CharacterAppearance { Body = "no_such_body" };
        Assert.Equal("invalid_appearance", (await login.LoginAsync(oddLooks, None)).Reason);
        var create = Pending("create"); create.DisplayName = "Berta";
        var created = await login.LoginAsync(create, None);
        // Creating succeeds with an empty reason but still asks for a choice.
        Assert.True(created.SelectionRequired && created.Reason == "");
        var select = Pending("select"); select.CharacterId = created.Characters.Single(c => c.DisplayName == "Berta").Id;
        var playing = await login.LoginAsync(select, None);
        Assert.True(playing.Ok && !playing.SelectionRequired);
        Assert.Equal("Berta", playing.DisplayName);
        // Selecting used up the token, so a later list with it is refused.
        Assert.Equal("selection_expired", (await login.LoginAsync(Pending("list"), None)).Reason);
    }

    [Fact]
    public async Task PermissionsGiveAdminsEverythingPlayersTheirGroupAndFollowAGroupChange()
    {
        // Local authority with Root as admin; "root" passing shows names match regardless of case.
        var local = PermissionAuthority.Local(new[] { "Root" }, _ => { }, _ => { });
        Assert.All(ForeverPermissions.All, permission => Assert.True(local.Has("root", permission)));
        Assert.Empty(local.PermissionsOf("Ann"));
        // Without a BusinessCentral store, group changes are refused.
        Assert.Equal("group_bc_required", await local.ChangeGroupAsync("Root", "Ann", "ADMIN", None));

        // PLAYER is the default group and grants WorldGeo; BUILDER grants WorldDesign.
        await StandIn.PostAsync("permissionGroups", new { code = "PLAYER", isDefault = true });
        await StandIn.PostAsync("permissionGroups", new { code = "BUILDER", isDefault = false });
        await StandIn.PostAsync("groupPermissions", new { groupCode = "PLAYER", permissionCode = ForeverPermissions.WorldGeo });
        await StandIn.PostAsync("groupPermissions", new { groupCode = "BUILDER", permissionCode = ForeverPermissions.WorldDesign });
        using var bc = PermissionAuthority.BusinessCentral(new BusinessCentralPermissionStore(await StandIn.OptionsAsync(), StandIn.Handler()),
            new[] { "Root" }, _ => { }, _ => { });
        // The store is read in the background; Source becomes "bc" once it has loaded.
        StandIn.Eventually(() => bc.Source == "bc");
        Assert.True(bc.Has("Ann", ForeverPermissions.WorldGeo));
        Assert.False(bc.Has("Ann", ForeverPermissions.WorldDesign));
        // Only an admin may change groups; anyone else gets command_unknown.
        Assert.Equal("command_unknown", await bc.ChangeGroupAsync("Ann", "Bob", "BUILDER", None));
        Assert.Equal("group_unknown", await bc.ChangeGroupAsync("Root", "Ann", "NOBODY", None));
        // Group codes match regardless of case. The change replaces PLAYER rather than adding to
        // it, and a fresh store read shows the assignment was stored.
        Assert.Equal("group_assigned", await bc.ChangeGroupAsync("Root", "Ann", "builder", None));
        Assert.True(bc.Has("Ann", ForeverPermissions.WorldDesign));
        Assert.False(bc.Has("Ann", ForeverPermissions.WorldGeo));
        Assert.Equal("BUILDER", (await new BusinessCentralPermissionStore(await StandIn.OptionsAsync(), StandIn.Handler()).LoadAsync(None)).GroupOf("Ann"));
    }

    [Fact]
    public void MoveGrantAndGiveCommandsParseOrAreRefusedWithTheirReason()
    {
        // Words between the command and the item form one selector, so "npc:Old Tom" names the
        // resident Old Tom.
        Assert.True(GrantCommand.TryParse("/grant npc:Old Tom Coin 5".Split(' '), out var grant));
        Assert.Equal(("Old Tom", true, "Coin", 5), (grant.Selector, grant.Resident, grant.ItemKey, grant.Quantity));
        // 10001 is over the allowed quantity.
        Assert.False(GrantCommand.TryParse("/grant Ann Coin 10001".Split(' '), out _));
        // A grant with an extra trailing id is refused.
        Assert.False(GrantCommand.TryParse(("/grant Ann Coin 5 " + Guid.Empty).Split(' '), out _));
        var id = Guid.NewGuid();
        // A give needs a request id at the end, and the player: prefix marks a selector that is
        // not a resident.
        Assert.True(GiveCommand.TryParse(("/give player:Ann Axe 2 " + id).Split(' '), out var give));
        Assert.Equal((id, "Ann", false, 2), (give.RequestId, give.Selector, give.Resident, give.Quantity));
        // Without the trailing request id the give is refused.
        Assert.False(GiveCommand.TryParse("/give Ann Axe 2".Split(' '), out _));
        var transfer = new ItemTransferRequest { CommandId = id, SenderId = Guid.NewGuid(), RecipientId = Guid.NewGuid(), ItemKey = "Axe", Quantity = 2,
            InteractionRange = 3, RecipientPosition = new Vec3(2, 0, 0) };
        // Within range 3, a recipient 2 away passes and one 4 away fails.
        Assert.Equal("", transfer.Validate());
        transfer.RecipientPosition = new Vec3(4, 0, 0);
        Assert.Equal("out_of_range", transfer.Validate());
        // A grant carrying only a command id, item and quantity is invalid.
        Assert.Equal("invalid_request", new ItemGrantRequest { CommandId = id, ItemKey = "Coin", Quantity = 5 }.Validate());

        var move = new InventoryMoveRequest { CommandId = id, CharacterId = Guid.NewGuid(), ChestId = Guid.NewGuid(), Action = "transfer", SourceRole = "backpack",
            TargetRole = "chest", EntryNo = 1, Quantity = 2, ChestAssetKey = "chest", InteractionRange = 3, ChestPosition = new Vec3(2, 0, 0) };
        Assert.Equal("", move.Validate());
        move.ChestPosition = new Vec3(5, 0, 0);
        Assert.Equal("out_of_range", move.Validate());
        move.TargetRole = InventoryMoveRequest.GroundRole;
        // The chest is still out of range, yet the answer is invalid_request, so a ground target
        // is refused before the range is checked.
        Assert.Equal("invalid_request", move.Validate());
    }
}
