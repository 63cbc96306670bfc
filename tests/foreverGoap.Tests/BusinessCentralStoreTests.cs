/*
 * Runs each Business Central store family through its public calls against a server that StandIn
 * starts: accounts and login, world settings and wipes, run logs, resource deltas and harvests,
 * item commands, journaled settlement saves across restarts, and the ETag, paging and batch rules
 * the stores depend on. Most tests share the server behind StandIn.OptionsAsync. Tests that need
 * an empty company or a restart call StandIn.OwnAsync and dispose the server they get. Each test
 * writes through a store and then reads back through a store built from the same options, so the
 * assertions check what the server kept and not only what a call returned.
 */
using System.Net;
using forever.Goap.Agents;
using forever.Goap.Authority;
using forever.Goap.Protocol;
using forever.RuntimeSupport;
using forever.Stubs.BusinessCentral;
using Newtonsoft.Json.Linq;

namespace foreverGoap.Tests;

/// <summary>Each store family's main call, through the store class, against the Business Central stand-in.</summary>
public class BusinessCentralStoreTests
{
    /// <summary>
    /// Every store call in these tests takes this token, so none of them is cancelled from outside.
    /// </summary>
    static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task AnAccountIsRegisteredLogsInAndRemembersItsDevice()
    {
        using var accounts = new BusinessCentralAccountStore(await StandIn.OptionsAsync(), StandIn.Handler());
        // The hash delegate prefixes "h:", and the verifier recomputes that prefix, so the stored
        // hash "h:secret1" matches only the password "secret1". The last delegate returns null for
        // any input.
        var login = new AccountLoginService(accounts, p => "h:" + p, (p, h) => h == "h:" + p, _ => null);
        // A login for an unknown name registers the account, and Remember with a device key id and
        // public key stores that device on it. The key id contains an apostrophe, which has to
        // survive the round trip to the server.
        var registered = await login.LoginAsync(new() { Name = "Dana", Password = "secret1", Remember = true, DeviceKeyId = "o'key", DevicePublicKey = "pk1" }, None);
        Assert.True(registered.Ok && registered.Registered && registered.Remembered && registered.CharacterId.Length > 0);
        // The name lookup ignores case, so "dana" reaches the account. The wrong password gives
        // wrong_password and raises the failed-login count to 1.
        Assert.Equal("wrong_password", (await login.LoginAsync(new() { Name = "dana", Password = "secret2" }, None)).Reason);
        Assert.Equal(1, (await accounts.FindAsync("Dana", None)).FailedLogins);

        // The remembered device logs in without a password; remembering it again replaces its key.
        var device = await login.LoginAsync(new() { Name = "Dana", DeviceKeyId = "o'key", DevicePublicKey = "pk1" }, None);
        // The device login finds the same character and does not register the account again.
        Assert.Equal((true, false, registered.CharacterId), (device.Ok, device.Registered, device.CharacterId));
        await accounts.RememberDeviceAsync("Dana", "o'key", "pk2", None);
        var account = await accounts.FindAsync("DANA", None);
        // The successful device login has reset the failed count to 0. A lookup by "DANA" returns
        // the stored spelling. The device list still holds one entry, and its key is now pk2.
        Assert.Equal(("Dana", 0, "pk2"), (account.Name, account.FailedLogins, account.Devices.Single().PublicKey));
        // Creation fails because the new name differs from the existing one only in case.
        Assert.False(await accounts.CreateAsync("dana", "h:other", None));

        // A bot account enters only its bound character, with the device key reserved for it.
        var key = new byte[32];
        key[0] = 7;
        var bound = Guid.NewGuid();
        // The bot's account row is posted directly, with the bot password marker as its hash and
        // bound to a fresh character id. The next call creates that character under the same id.
        await StandIn.PostAsync("playerAccounts", new { playerName = "Bot-7", passwordHash = PlayerAccountRecord.BotPasswordMarker, isBot = true, botCharacterId = bound });
        await accounts.CreateCharacterAsync("Bot-7", "Seven", new CharacterAppearance(), bound, None);
        await StandIn.PostAsync("botIdentities", new { botName = "Bot-7", devicePublicKey = Convert.ToBase64String(key), characterId = bound, displayName = "Seven",
            appearanceJson = JObject.FromObject(new CharacterAppearance()).ToString(Newtonsoft.Json.Formatting.None), appearanceVersion = 1, legacyDefault = true });
        // The key id comes from IdentityKey.KeyIdOf over the same 32 bytes whose base64 form the
        // identity row holds. The preauthorisation lasts one minute, and the login below presents
        // no password.
        Assert.True(login.PreauthoriseBotDevice("Bot-7", IdentityKey.KeyIdOf(key), key, TimeSpan.FromMinutes(1)));
        var bot = await login.LoginAsync(new() { Name = "Bot-7", DeviceKeyId = IdentityKey.KeyIdOf(key), DevicePublicKey = Convert.ToBase64String(key) }, None);
        // The bot result carries the bound id as a string and the display name from the identity
        // row.
        Assert.Equal((true, true, bound.ToString(), "Seven"), (bot.Ok, bot.IsBot, bot.CharacterId, bot.DisplayName));
    }

    [Fact]
    public async Task WorldSettingsAreCreatedOnceWipedAndCheckpointTheirClockForTheCurrentWipe()
    {
        // A fresh company id gives an empty settings table, so the first LoadOrCreateAsync must
        // report a new row.
        var (server, options) = await StandIn.OwnAsync(Guid.NewGuid());
        await using var running = server;
        using var settings = new BusinessCentralWorldSettingsStore(options, StandIn.Handler());
        using var resources = new BusinessCentralResourceStore(options, StandIn.Handler());
        var (created, isNew) = await settings.LoadOrCreateAsync(new WorldSettingsRecord { WorldSeed = 5, Radius = 1200.5 }, None);
        Assert.True(isNew && created.MobSettingsAvailable && created.WorldSeed == 5);
        // The second call finds the existing row, so seed 6 is ignored and Created is false.
        Assert.False((await settings.LoadOrCreateAsync(new WorldSettingsRecord { WorldSeed = 6 }, None)).Created);
        // One delta under seed 5 gives the wipe a record to count and remove.
        await resources.CreateDeltaAsync(new ResourceDeltaRecord { Id = Guid.NewGuid(), WorldSeed = 5, CellKey = "c", State = "Planted" }, None);

        // The wipe moves the generation from 0 to 1. It counts the single delta in LastWipeRecords
        // and keeps the old radius of 1200.5 as PreviousRadius.
        var wiped = await settings.WipeAsync(None);
        Assert.Equal((1, 1, 1200.5), (wiped.WipeGeneration, wiped.LastWipeRecords, wiped.PreviousRadius));
        Assert.Empty(await resources.LoadDeltasAsync(5, None));
        // The generation passed here, 1, matches the current wipe, so the checkpoint is stored
        // together with that generation.
        await settings.CheckpointClockAsync("AAEC", 3.5, 1, None);
        var read = await settings.ReadAsync(None);
        Assert.Equal(("AAEC", 1), (read.ClockState, read.ClockWipeGeneration));
        // A clock read before the wipe must not land after it.
        await Assert.ThrowsAsync<BusinessCentralApiException>(() => settings.CheckpointClockAsync("AAED", 4, 0, None));
        // The refused checkpoint left the stored clock state as it was.
        Assert.Equal("AAEC", (await settings.ReadAsync(None)).ClockState);
    }

    [Fact]
    public async Task ARunLogRowIsCreatedOnceAndARetryIsAcceptedOnlyWithTheSameContent()
    {
        using var log = new BusinessCentralRunLogStore(await StandIn.OptionsAsync(), StandIn.Handler());
        // The configuration JSON strings use mixed spacing and key order.
        var run = new AuthorityRunLogSnapshot
        {
            RunId = Guid.NewGuid(), StartedAtUtc = DateTime.UtcNow, WorldSeed = 5, WorldClockCheckpoint = "AAEC",
            WorldSchemaId = "world", WorldSchemaVersion = "1", WorldConfigurationJson = """{ "radius": 1200 }""",
            GenerationSchemaId = "terrain", GenerationSchemaVersion = "1", GenerationConfigurationJson = """{"b":1,"a":[2]}""",
            SimulationSchemaId = "goap", SimulationSchemaVersion = "1", SimulationConfigurationJson = "{}"
        };
        var receipt = await log.CreateAsync(run, None);
        // The first create echoes the run id as the server run id and returns a settings version
        // that IsSettingsVersion accepts.
        Assert.True(receipt.ServerRunId == run.RunId && AuthorityRunLogReceipt.IsSettingsVersion(receipt.SettingsVersion));
        // Creating the same snapshot again returns the same settings version instead of failing.
        Assert.Equal(receipt.SettingsVersion, (await log.CreateAsync(run, None)).SettingsVersion);
        run.WorldSeed = 6;
        // The same RunId with a different seed is rejected with InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => log.CreateAsync(run, None));
    }

    [Fact]
    public async Task ResourceDeltasAreWrittenInBatchesAndAHarvestAdvancesItsSourceOnce()
    {
        using var resources = new BusinessCentralResourceStore(await StandIn.OptionsAsync(), StandIn.Handler());
        // The writer buffers creates and deletes. The test pushes them to the store only through
        // FlushAsync.
        using var writer = new ResourceDeltaWriter(resources, TimeSpan.FromMinutes(1));
        // All planted deltas share seed 101 and the cell key "c'1", and each carries a
        // five-decimal X position.
        ResourceDeltaRecord Planted(int index) =>
            new() { Id = Guid.NewGuid(), WorldSeed = 101, CellKey = "c'1", InstanceIndex = index, State = "Planted", Species = "oak", PositionX = 1.23456 };
        var tree = Planted(0);
        var sapling = Planted(1);
        writer.Create(tree);
        writer.Create(sapling);
        // Deleting the sapling before any flush cancels its pending create. The writer's Cancelled
        // count becomes 1, and only the tree reaches the store.
        writer.Delete(sapling.Id);
        await writer.FlushAsync(None);
        var stored = Assert.Single(await resources.LoadDeltasAsync(101, None));
        // The stored position is rounded to four decimals, so 1.23456 is read back as 1.2346.
        Assert.Equal((tree.Id, "Planted", 1.2346, 1L, 0L), (stored.Id, stored.State, stored.PositionX, writer.Cancelled, writer.Failures));

        var container = Guid.NewGuid();
        // The request targets instance 0, the stored tree. Its expected revision is the one read
        // before the harvest, which is 0.
        var harvest = new ResourceHarvestRequest
        {
            ContractVersion = 3, WorldSeed = 101, CellKey = "c'1", InstanceIndex = 0, Species = "oak", ContainerId = container,
            ItemName = "Log", ItemCategory = "wood", Quantity = 2, ActorId = Guid.NewGuid(), InteractionId = "chop", RecipeId = "log",
            ExpectedDeltaId = Guid.NewGuid(), ExpectedSourceRevision = await resources.GetSourceRevisionAsync(101, "c'1", 0, 0, None)
        };
        // The harvest moves the source revision from 0 to 1 and reports the delta id the request
        // expected. It also turns the tree's delta to Removed and puts 2 Log into the container.
        var felled = await resources.HarvestAsync(harvest, None);
        Assert.Equal((true, 0L, 1L, harvest.ExpectedDeltaId), (felled.Succeeded, felled.SourceRevisionBefore, felled.SourceRevisionAfter, felled.DeltaId));
        Assert.Equal(1, await resources.GetSourceRevisionAsync(101, "c'1", 0, 0, None));
        Assert.Equal("Removed", Assert.Single(await resources.LoadDeltasAsync(101, None)).State);
        Assert.Equal(("Log", 2), (await resources.ReadEquipmentAsync(container, Guid.Empty, None)).In(container).Select(r => (r.ItemKey, r.Quantity)).Single());

        // The same command is answered from its receipt; another one at the old revision is refused.
        Assert.Equal(felled.ItemId, (await resources.HarvestAsync(harvest, None)).ItemId);
        // The copy keeps the expected revision 0, which is now stale, and gets a new CommandId so
        // that it is not answered from the first receipt.
        var late = harvest.Copy();
        late.CommandId = Guid.NewGuid();
        var refused = await resources.HarvestAsync(late, None);
        Assert.Equal((false, 1L, 1L), (refused.Succeeded, refused.SourceRevisionBefore, refused.SourceRevisionAfter));
        // The refused harvest added nothing, so the container still holds the first 2 logs.
        Assert.Equal(2, (await resources.ReadEquipmentAsync(container, Guid.Empty, None)).In(container).Single().Quantity);

        // A batch that Stop cancels while it is being written is written by the final flush.
        var writing = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // This writer wraps the store's WriteDeltasAsync in a delegate and passes TimeSpan.Zero.
        using var stopping = new ResourceDeltaWriter(async (batch, ct) =>
        {
            // TrySetResult succeeds only on the first call. The first batch therefore blocks until
            // its token is cancelled, and every later batch writes straight through.
            if (writing.TrySetResult()) await Task.Delay(Timeout.Infinite, ct);
            return await resources.WriteDeltasAsync(batch, ct);
        }, TimeSpan.Zero);
        var seedling = Planted(2);
        stopping.Start();
        stopping.Create(seedling);
        // Waiting here ensures that Stop cancels a batch that is already in flight. Without the
        // wait, Stop could run before any write had begun.
        await writing.Task;
        stopping.Stop(TimeSpan.FromSeconds(10));
        // The seedling is stored even though its first write was cancelled, which shows that the
        // final flush wrote it again.
        Assert.Contains(seedling.Id, (await resources.LoadDeltasAsync(101, None)).Select(d => d.Id));
    }

    [Fact]
    public async Task ItemsAreGrantedGivenMovedExchangedAndConsumedOnce()
    {
        var options = await StandIn.OptionsAsync();
        using var accounts = new BusinessCentralAccountStore(options, StandIn.Handler());
        using var items = new BusinessCentralResourceStore(options, StandIn.Handler());
        // Each character comes from a new account with a fixed hash, and the helper returns the id
        // of the character it created.
        async Task<Guid> Character(string account)
        {
            Assert.True(await accounts.CreateAsync(account, "h:x", None));
            return Guid.Parse((await accounts.CreateCharacterAsync(account, account + " Hero", new CharacterAppearance(), Guid.Empty, None)).Id);
        }
        Guid erin = await Character("Erin"), finn = await Character("Finn");

        // Three axes are granted to the first character. Repeating the same CommandId is answered
        // as a replay.
        var grant = new ItemGrantRequest { CommandId = Guid.NewGuid(), GranterAccount = "Root", GranterCharacterId = Guid.NewGuid(), RecipientId = erin, ItemKey = "Axe", Quantity = 3 };
        var granted = await items.GrantAsync(grant, None);
        Assert.True(granted.Succeeded && granted.Submitted && !granted.Replay);
        Assert.True((await items.GrantAsync(grant, None)).Replay);
        // A resident gets coins on its own row; the receipt carries its totals.
        var resident = Guid.NewGuid();
        // The resident row starts with 2 coins, so a grant of 5 coins reports 7 on the receipt.
        await StandIn.PostAsync("agentResidents", new { id = resident, worldSeed = 101, coins = 2, carryKey = "", carryAmount = 0 });
        var paid = await items.GrantAsync(new ItemGrantRequest { CommandId = Guid.NewGuid(), GranterAccount = "Root", GranterCharacterId = grant.GranterCharacterId, RecipientId = resident, RecipientIsResident = true, ItemKey = "Coin", Quantity = 5 }, None);
        Assert.Equal((true, 7), (paid.Succeeded, paid.RecipientCoins));
        // The recipient stands at x = 2, inside the interaction range of 3. After the transfer the
        // recipient carries 1 axe and the sender keeps 2.
        var give = new ItemTransferRequest { CommandId = Guid.NewGuid(), SenderId = erin, RecipientId = finn, ItemKey = "Axe", Quantity = 1, InteractionRange = 3, RecipientPosition = new Vec3(2, 0, 0) };
        var given = await items.TransferAsync(give, None);
        Assert.Equal((true, 1), (given.Succeeded, given.RecipientCarryAmount));
        give.CommandId = Guid.NewGuid();
        give.Quantity = 5;
        // The sender has 2 axes left, so a request for 5 fails even under a new CommandId.
        Assert.False((await items.TransferAsync(give, None)).Succeeded);

        // Erin puts one axe into a chest and takes another into her hand.
        var chest = Guid.NewGuid();
        // The sender's remaining axes sit in one backpack entry, and both moves below take from
        // that entry.
        int entry = (await items.ReadEquipmentAsync(erin, chest, None)).In(erin).Single().EntryNo;
        // The chest is at x = 2, inside the range of 3. The move puts one axe from the backpack
        // into the chest.
        var store = new InventoryMoveRequest { CommandId = Guid.NewGuid(), CharacterId = erin, ChestId = chest, Action = "transfer", SourceRole = "backpack", TargetRole = "chest",
            EntryNo = entry, Quantity = 1, ExpectedItemKey = "Axe", ChestAssetKey = "chest", InteractionRange = 3, ChestPosition = new Vec3(2, 0, 0) };
        Assert.True((await items.MoveAsync(store, None)).Succeeded);
        // Sending the same CommandId again is answered as a replay and moves nothing more.
        Assert.True((await items.MoveAsync(store, None)).Replay);
        var equip = new InventoryMoveRequest { CommandId = Guid.NewGuid(), CharacterId = erin, Action = "equip", SourceRole = "backpack", TargetRole = "main_hand",
            Slot = "main_hand", EntryNo = entry, Quantity = 1, ExpectedItemKey = "Axe" };
        var held = await items.MoveAsync(equip, None);
        Assert.Equal(("ok", "Axe"), (held.ReasonCode, held.ItemKey));
        var after = await items.ReadEquipmentAsync(erin, chest, None);
        // The backpack is now empty: 2 axes minus 1 moved to the chest and 1 equipped. The chest
        // and the main_hand container each hold 1.
        Assert.Equal((0, 1, 1), (after.In(erin).Count(), after.In(chest).Single().Quantity, after.In(after.HandContainers["main_hand"]).Single().Quantity));

        // The recipient gives its single axe and takes 5 coins.
        Assert.True((await items.ExchangeAsync(new ItemExchangeRequest { ContainerId = finn, Give = { ["Axe"] = 1 }, Take = { ["Coin"] = 5 } }, None)).Succeeded);
        Assert.Equal(5, (await items.ConsumeAsync(new ItemConsumeRequest { ContainerId = finn, Items = { ["Coin"] = 5 } }, None)).Consumed["Coin"]);
        // Those 5 coins were all consumed, so asking for 1 more fails.
        Assert.False((await items.ConsumeAsync(new ItemConsumeRequest { ContainerId = finn, Items = { ["Coin"] = 1 } }, None)).Succeeded);
        // The catalog read includes "Axe" with an empty value.
        Assert.Contains(new KeyValuePair<string, string>("Axe", ""), await items.ReadItemCatalogAsync(1000, None));
    }

    [Fact]
    public async Task TheJournaledWorldIsLoadedAgainAfterBusinessCentralAndTheHostRestart()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        // The server keeps its rows in the data file, so they survive a restart. The journal file
        // belongs to the host side.
        string data = Path.Combine(directory, "bc.json"), optionsFile = Path.Combine(directory, "bc-options.json"), journal = Path.Combine(directory, "world.wal");
        var company = Guid.NewGuid();
        // Every start uses the same company and data file. The options file is rewritten because
        // the server's port can differ between starts.
        async Task<BusinessCentralStandIn> Start()
        {
            var (server, _) = await StandIn.OwnAsync(company, data);
            File.WriteAllText(optionsFile, new JObject { ["BcServerFqdn"] = "localhost", ["BcServerInstance"] = "BC", ["BcServerODataPort"] = server.Port.ToString(),
                ["CompanyId"] = company.ToString(), ["Username"] = "forever", ["Password"] = "test" }.ToString());
            return server;
        }
        // The options are loaded from the file on every call, so each store picks up the port of
        // the current server.
        JournaledSettlementStore Journaled() => new(new BusinessCentralSettlementStore(BusinessCentralOptions.Load(optionsFile), 7), journal, 7);
        // Compares worlds by revision and by the ids and names of their settlements and residents.
        static object World(AgentWorldSnapshot s) => (s.SnapshotRevision, string.Join(",", s.Settlements.Select(x => x.Id + x.Name)), string.Join(",", s.Residents.Select(r => r.Id + r.Name)));

        var village = new Village();
        var (settlement, _, _) = village.Producing();
        village.Run(3);
        // The saved snapshot goes to Business Central. The later checkpointed snapshot only
        // reaches the journal.
        var saved = village.World.Snapshot();
        village.Run(3);
        var checkpointed = village.World.Snapshot();
        var running = await Start();
        using (var host = Journaled())
        {
            host.Load();
            host.Save(saved);
            host.Checkpoint(checkpointed);
        }
        // Disposing the server stands for Business Central going down. The journal file stays on
        // disk.
        await running.DisposeAsync();

        // Business Central kept what was saved, its terminal receipts as the archive, and an
        // unchanged world saves nothing; the host's journal brings the checkpoint back on top.
        await using var restarted = await Start();
        using (var plain = new BusinessCentralSettlementStore(BusinessCentralOptions.Load(optionsFile), 7))
        {
            var loaded = plain.Load();
            // SavedHours comes back rounded to four decimals, so it is compared after the same
            // rounding.
            Assert.Equal((World(saved), Math.Round(saved.SavedHours, 4)), (World(loaded), loaded.SavedHours));
            // Every saved receipt except one is held as archived.
            Assert.Equal(saved.CommandReceipts.Count - 1, plain.ArchivedReceiptCount);
            plain.Save(loaded);
            // Saving the world exactly as it was loaded results in zero writes.
            Assert.Equal(0, plain.LastSaveWrites);
        }
        using var host2 = Journaled();
        // Loading replays the journal once on top of the saved world, which restores the
        // checkpointed snapshot, and then deletes the journal file.
        var recovered = host2.Load();
        Assert.Equal(World(checkpointed), World(recovered));
        Assert.Equal(1, host2.Replays);
        Assert.False(File.Exists(journal));

        // The world goes on from it. The founding receipt left its snapshot for the archive, and
        // a replay of it, answered Accepted while the archive fetches it, is reported after a tick.
        var restored = new Village(hours: village.Adapter.GameHours);
        // The archive is attached before Load, so receipts that are missing from the snapshot can
        // still be fetched from it.
        restored.World.ReceiptArchive = host2.ReceiptArchive;
        restored.World.Load(recovered);
        restored.Run(60);
        // After 60 runs the restored settlement has produced 3 boards.
        Assert.Equal(3, restored.Stock(settlement)["boards"]);
        var founding = saved.CommandReceipts.Single(r => r.Kind == IntentKinds.FoundSettlement);
        Assert.DoesNotContain(restored.World.Snapshot().CommandReceipts, r => r.CommandId == founding.CommandId);
        var replay = restored.World.Execute(new IntentMessage
        { CommandId = founding.CommandId, Kind = founding.Kind, Target = founding.Target, UnitKey = founding.UnitKey });
        // The loop polls up to 500 times, ticking every 10 ms. It stops when the replay leaves
        // Accepted, at which point the result reported for the founding command replaces the first
        // answer.
        for (int i = 0; replay.Status == CommandStatus.Accepted && i < 500; i++)
        {
            Thread.Sleep(10); restored.World.Tick();
            replay = restored.Results.LastOrDefault(r => r.CommandId == founding.CommandId) ?? replay;
        }
        Assert.Equal(CommandStatus.Completed, replay.Status);
        // Once the store confirmed the finished production, its receipt leaves the next snapshot.
        host2.Save(restored.World.Snapshot());
        // The snapshot taken after the save no longer holds any receipts.
        Assert.Empty(restored.World.Snapshot().CommandReceipts);
    }

    [Fact]
    public async Task StoresRestOnExactETagsPagingByNextLinkAndPerOperationBatchResults()
    {
        var options = await StandIn.OptionsAsync();
        using var settings = new BusinessCentralSettingsStore(options, StandIn.Handler());
        // A null current row makes SaveExactAsync create the setting.
        var first = await settings.SaveExactAsync(null, "USER", "Gail", "ui", "{}", "h0", "Gail", None);
        // Replacing from the first row's ETag succeeds and returns a new ETag.
        var second = await settings.ReplaceAsync(first, """{"a":1}""", "h1", "Gail", None);
        Assert.NotEqual(first.ETag, second.ETag);
        // A replace that presents the stale first ETag fails with 412, and the row keeps its h1
        // content.
        var stale = await Assert.ThrowsAsync<BusinessCentralApiException>(() => settings.ReplaceAsync(first, "{}", "h2", "Gail", None));
        Assert.Equal(HttpStatusCode.PreconditionFailed, stale.Status);
        Assert.Equal("h1", (await settings.ListAsync("USER", "Gail", None)).Single().ContentHash);

        // One page holds PageSize rows; the last row comes by the next link.
        using var resources = new BusinessCentralResourceStore(options, StandIn.Handler());
        // Writing PageSize + 1 rows forces the load to follow a next link to fetch the last row.
        var writes = Enumerable.Range(0, BusinessCentralResourceStore.PageSize + 1)
            .Select(i => new ResourceDeltaRecord { Id = Guid.NewGuid(), WorldSeed = 202, CellKey = "p", InstanceIndex = i })
            .Select(d => (d.Id, d)).ToList();
        // An empty code for every operation means every write succeeded.
        Assert.All(await resources.WriteDeltasAsync(writes, None), code => Assert.Equal("", code));
        Assert.Equal(writes.Select(w => w.Id).Order(), (await resources.LoadDeltasAsync(202, None)).Select(d => d.Id).Order());

        // In one batch a create of an existing row fails alone; a delete of a missing row counts as done.
        var fresh = new ResourceDeltaRecord { Id = Guid.NewGuid(), WorldSeed = 202, CellKey = "q" };
        // The batch holds three operations: a create of writes[0], which already exists; a delete
        // of a random id that was never stored; and a create of a fresh row.
        var codes = await resources.WriteDeltasAsync(new List<(Guid, ResourceDeltaRecord)> { writes[0], (Guid.NewGuid(), null), (fresh.Id, fresh) }, None);
        Assert.Equal((true, "", ""), (codes[0].Length > 0, codes[1], codes[2]));
        // The count is PageSize + 1 earlier rows plus the one fresh row. The failed create added
        // nothing.
        Assert.Equal(BusinessCentralResourceStore.PageSize + 2, (await resources.LoadDeltasAsync(202, None)).Count);
    }
}
