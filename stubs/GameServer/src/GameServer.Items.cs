// Stand-in for the game server: the items job. The player's rows, hands and the piles on the
// ground are 002's Business Central resource store: ReadEquipmentAsync for what a player holds,
// MoveAsync with InventoryMovement's requests (backpack, hands, piles), TransferAsync and GrantAsync
// for /give and /grant (ItemTransfer, checked by PermissionAuthority), HarvestAsync for felling,
// breaking and picking, a ResourceDeltaWriter for what is planted. 002 keeps none of these stores
// in memory, so the job runs only with --bc. The client's packets are read and answered with the
// project's codecs (NetInventoryItems, EquipmentRequest/EquipmentResponse, ServerReplyKeys);
// vegetation changes reach every client in its live state as 005's VegetationDeltaCodec batches.
using forever.Goap.Agents;
using forever.Goap.Authority;
using forever.Goap.Protocol;
using forever.LiveState;
using forever.Networking.Equipment;
using forever.Networking.Inventory;
using forever.Networking.NetworkPacket;
using forever.Networking.Types;
using forever.RuntimeSupport;
using forever.Terrain;

namespace forever.Stubs.GameServer;

/// <summary>A pile dropped on the ground: its container id, what was dropped, its model and place.</summary>
public sealed record GroundPile(Guid Id, string ItemKey, string AssetKey, Vec3d Position);

public sealed partial class GameServer
{
    /// <summary>How far a player reaches a pile, another player or a plant (the client's drop distance).</summary>
    private const double Reach = EquipmentKeys.MaxDropDistance;
    private const string CommandUsage = "command_usage", GiveDone = "give_done", GiveReceived = "give_received",
        GiveRefused = "give_refused", GrantDone = "grant_done", GrantRefused = "grant_refused", HarvestRefused = "harvest_refused",
        HarvestPrefix = "[Ernte] ";
    private BusinessCentralResourceStore resources = null!;
    private ResourceCatalog yields = null!;
    private ResourceDeltaWriter plantings = null!;
    private readonly Guid serverEpoch = Guid.NewGuid();
    private readonly Dictionary<Guid, GroundPile> piles = new();
    private readonly Dictionary<Guid, VegetationDelta> vegetationDeltas = new();
    private readonly Dictionary<Guid, List<EquipmentHand>> handsOf = new();
    private readonly Dictionary<int, Guid> openPile = new();
    /// <summary>Live-state operations waiting for a session's next batch.</summary>
    private readonly Dictionary<int, List<StateSyncOperation>> pendingLive = new();

    partial void StartItems()
    {
        if (businessCentral == null)
        {
            log("[GameServer] items off: inventory, equipment, harvest, give and grant are kept in Business Central (--bc)");
            return;
        }
        resources = new BusinessCentralResourceStore(businessCentral);
        yields = ResourceCatalog.LoadOrDefault(null);
        foreach (var record in Wait(resources.LoadDeltasAsync(options.Seed, stopping.Token)))
            if (ToDelta(record) is { } delta) Remember(delta);
        plantings = new ResourceDeltaWriter(resources, TimeSpan.FromMilliseconds(200));
        plantings.Start();
        Route(PacketType.InventoryItems, OnInventory);
        Route(PacketType.EquipmentRequest, OnEquipment);
        routes.TryGetValue(PacketType.DestroyWorldEntity, out var destroyOther);
        Route(PacketType.DestroyWorldEntity, (session, packet) => OnHarvest(session, packet, destroyOther));
        Route(PacketType.PlantResource, OnPlant);
        chatCommands["/give"] = OnGive;
        chatCommands["/grant"] = OnGrant;
        liveState.Add(AddItemsLiveState);
        StartCrafting();
        log($"[GameServer] items in Business Central; {vegetationDeltas.Count} vegetation changes");
    }

    private static T Wait<T>(Task<T> task) => task.GetAwaiter().GetResult();

    private EquipmentSnapshot Snapshot(Session session, Guid pile) => Wait(resources.ReadEquipmentAsync(session.Character, pile, stopping.Token));

    /// <summary>InventoryItems 15: the player's own container (its character id) as its rows stand.</summary>
    private void OnInventory(Session session, NetworkPacket packet)
    {
        var id = Proto.Deserialize<Guid>(packet.PacketData);
        if (!session.InWorld || id != session.Character) return;
        var items = new NetInventoryItems { containerId = id.ToString() };
        foreach (var row in Snapshot(session, Guid.Empty).In(id))
            items.Items.Add(new NetInventoryItem { entryNo = row.EntryNo, entityType = "Item", entityId = row.ItemId.ToString(), itemName = row.ItemKey, Quantity = row.Quantity, Etag = "" });
        session.Send(PacketType.InventoryItems, Proto.Serialize(items));
    }

    /// <summary>EquipmentRequest 62: the move goes to the authority; EquipmentResponse 63 carries its reason and the rows after it.</summary>
    private void OnEquipment(Session session, NetworkPacket packet)
    {
        if (!session.InWorld) return;
        var request = EquipmentRequest.Decode(packet.PacketData);
        openPile.TryGetValue(session.Id, out var open);
        Guid ground = Guid.Empty;
        string reason = "ok";
        switch (request.Action)
        {
            case EquipmentKeys.Snapshot:
                foreach (var other in sessions.Values.Where(o => o != session && o.InWorld && handsOf.GetValueOrDefault(o.Character)?.Count > 0))
                    session.Send(PacketType.EquipmentResponse, Appearance(other.Character).Encode());
                break;
            case EquipmentKeys.Close:
                open = Guid.Empty;
                break;
            case EquipmentKeys.Open:
                reason = !TryGetChest(request.ChestId, out var pile) ? "source_empty"
                    : (pile.Position - session.Player!.State.Position).Length > Reach ? "out_of_range" : "ok";
                if (reason == "ok") open = request.ChestId;
                break;
            case EquipmentKeys.Catalog:
                break;
            case EquipmentKeys.Grant:
            case EquipmentKeys.Spawn:
                reason = !permissions.Has(session.Account, ForeverPermissions.ItemGrant) ? "permission_denied" : Grant(session, session, new ItemGrantRequest
                {
                    CommandId = request.Id, GranterAccount = session.Account, GranterCharacterId = session.Character, RecipientId = session.Character,
                    ItemKey = request.ItemKey, Quantity = request.Quantity, WorldSeed = options.Seed
                }).ReasonCode;
                // A spawned item is granted, then dropped where the designer aimed.
                if (reason == "ok" && request.Action == EquipmentKeys.Spawn)
                    reason = Move(session, new EquipmentRequest { Id = request.Id, Action = EquipmentKeys.Drop, ItemKey = request.ItemKey,
                        Quantity = request.Quantity, Target = request.Target }, open, out ground);
                break;
            default:
                reason = Move(session, request, open, out ground);
                break;
        }
        // A pile emptied by the move is gone.
        if (open != Guid.Empty && !TryGetChest(open, out _)) open = Guid.Empty;
        if (open == Guid.Empty) openPile.Remove(session.Id);
        else openPile[session.Id] = open;
        var response = Response(session, request.Id, request.Action, reason, open, ground);
        // The item catalogue: the equippable items and the resources that have a model.
        if (request.Action == EquipmentKeys.Catalog)
            response.Catalog.AddRange(EquipmentCatalog.All.Select(item => new EquipmentCatalogItem { ItemKey = item.ItemKey, Category = "equipment" })
                .Concat(ItemModelCatalog.ResourceModels.Keys.Select(key => new EquipmentCatalogItem { ItemKey = key, Category = "resource" })));
        session.Send(PacketType.EquipmentResponse, response.Encode());
        if (reason != "ok" || request.Action is EquipmentKeys.Snapshot or EquipmentKeys.Open or EquipmentKeys.Close) return;
        log($"[GameServer] session {session.Id}: {request.Action} {request.ItemKey}{request.Slot} -> ok");
        // The others at the same pile see it change.
        foreach (var other in sessions.Values.Where(o => o != session && openPile.TryGetValue(o.Id, out var at) && at == open && open != Guid.Empty))
            Push(other);
    }

    /// <summary>A move of the backpack, a hand or a pile as InventoryMovement states it; the authority's reason.</summary>
    private string Move(Session session, EquipmentRequest request, Guid open, out Guid ground)
    {
        ground = Guid.Empty;
        var position = session.Player!.State.Position;
        var move = new InventoryMoveRequest
        {
            CommandId = EquipmentKeys.DerivedId(session.Character, request.Id, "move"), CharacterId = session.Character,
            Action = request.Action, EntryNo = request.EntryNo, Quantity = request.Quantity, CharacterPosition = V(position),
            InteractionRange = Reach, WorldSeed = options.Seed
        };
        var snapshot = Snapshot(session, open);
        GroundPile? pile = null;
        string Expected(Guid container) => snapshot.In(container).FirstOrDefault(r => r.EntryNo == request.EntryNo)?.ItemKey ?? "";
        switch (request.Action)
        {
            case EquipmentKeys.Equip:
                move.SourceRole = EquipmentKeys.Backpack;
                move.TargetRole = move.Slot = request.Slot;
                move.ExpectedItemKey = Expected(session.Character);
                if (move.ExpectedItemKey.Length == 0) return "source_empty";
                if (!EquipmentCatalog.TryGet(move.ExpectedItemKey, out var item) || !item.Allows(request.Slot)) return "not_equippable";
                break;
            case EquipmentKeys.Unequip:
                move.SourceRole = move.Slot = request.Slot;
                move.TargetRole = EquipmentKeys.Backpack;
                move.Quantity = 1;
                break;
            case EquipmentKeys.Transfer:
                if (request.ChestId != open || !TryGetChest(open, out pile)) return "chest_not_open";
                (move.ChestId, move.ChestAssetKey, move.ChestPosition) = (open, pile.AssetKey, V(pile.Position));
                (move.SourceRole, move.TargetRole) = (request.SourceContainer, request.TargetContainer);
                move.ExpectedItemKey = Expected(request.SourceContainer == EquipmentKeys.Backpack ? session.Character : open);
                break;
            case EquipmentKeys.Drop:
                ground = EquipmentKeys.DerivedId(session.Character, request.Id, "ground");
                var at = new Vec3d(request.Target[0], request.Target[1], request.Target[2]);
                pile = new GroundPile(ground, request.ItemKey, ItemModelCatalog.GroundAssetKeyOf(request.ItemKey), at);
                (move.ChestId, move.ChestAssetKey, move.ChestPosition) = (ground, pile.AssetKey, V(at));
                (move.SourceRole, move.TargetRole, move.ExpectedItemKey) = (EquipmentKeys.Backpack, InventoryMoveRequest.GroundRole, request.ItemKey);
                move.SpawnData = Convert.ToBase64String(Proto.Serialize(Spawn(pile)));
                break;
            case EquipmentKeys.Pickup:
                if (!piles.TryGetValue(request.ChestId, out pile)) return "source_empty";
                (move.ChestId, move.ChestPosition) = (pile.Id, V(pile.Position));
                (move.SourceRole, move.TargetRole) = (InventoryMoveRequest.GroundRole, EquipmentKeys.Backpack);
                break;
            default:
                return "invalid_request";
        }
        var result = Wait(resources.MoveAsync(move, stopping.Token));
        if (!result.Succeeded) return result.ReasonCode;
        if (request.Action == EquipmentKeys.Drop) Publish(Spawn(piles[ground] = pile!));
        // An empty pile is gone.
        else if (move.ChestId != Guid.Empty && !Snapshot(session, move.ChestId).In(move.ChestId).Any() && piles.Remove(move.ChestId)) RemoveFromWorld(move.ChestId);
        return "ok";
    }

    /// <summary>The answer with the player's backpack, the open pile and its hands; a changed hand is shown to the others.</summary>
    private EquipmentResponse Response(Session session, Guid id, string action, string reason, Guid open, Guid ground = default)
    {
        var response = new EquipmentResponse { Id = id, Action = action, Success = reason == "ok", Reason = reason, CharacterId = session.Character, ChestId = open, GroundId = ground };
        if (!response.Success) return response;
        var snapshot = Snapshot(session, open);
        response.Containers.Add(Container(snapshot, session.Character, EquipmentKeys.Backpack));
        if (open != Guid.Empty) response.Containers.Add(Container(snapshot, open, EquipmentKeys.Chest));
        foreach (var (slot, container) in snapshot.HandContainers)
            if (snapshot.In(container).FirstOrDefault() is { } held)
                response.Hands.Add(new EquipmentHand { Slot = slot, ItemId = held.ItemId, ItemKey = held.ItemKey, AssetKey = EquipmentCatalog.HandAssetKeyOf(held.ItemKey) });
        var before = handsOf.GetValueOrDefault(session.Character) ?? new List<EquipmentHand>();
        handsOf[session.Character] = response.Hands;
        if (!before.Select(Describe).OrderBy(h => h).SequenceEqual(response.Hands.Select(Describe).OrderBy(h => h)))
        {
            byte[] appearance = Appearance(session.Character).Encode();
            foreach (var other in sessions.Values.Where(o => o != session && o.InWorld)) other.Send(PacketType.EquipmentResponse, appearance);
        }
        return response;
    }

    private static string Describe(EquipmentHand hand) => hand.Slot + "=" + hand.ItemId;

    private EquipmentResponse Appearance(Guid character) => new()
    {
        Id = Guid.NewGuid(), Action = EquipmentKeys.Appearance, Success = true, Reason = "ok", CharacterId = character, Hands = handsOf[character]
    };

    private static EquipmentContainer Container(EquipmentSnapshot snapshot, Guid id, string role) => new()
    {
        ContainerId = id, Role = role,
        Entries = snapshot.In(id).Select(r => new EquipmentEntry { EntryNo = r.EntryNo, ItemId = r.ItemId, Quantity = r.Quantity, ItemKey = r.ItemKey }).ToList()
    };

    /// <summary>A "changed" push: the player's rows after something that was not its own request (a gift, a harvest, another at its pile).</summary>
    private void Push(Session session)
    {
        if (!session.InWorld) return;
        openPile.TryGetValue(session.Id, out var open);
        session.Send(PacketType.EquipmentResponse, Response(session, Guid.NewGuid(), EquipmentKeys.Changed, "ok", open).Encode());
    }

    /// <summary>A pile as the clients spawn it: its ground model, named by the item it holds.</summary>
    private static SpawnObjectData Spawn(GroundPile pile) => new()
    {
        AssetName = ItemModelCatalog.PrefabPathOf(pile.AssetKey), WorldEntityId = pile.Id.ToString(), WorldEntityType = EquipmentKeys.GroundItemType(pile.ItemKey),
        Scale = 1, NetEntityData = new NetEntityData
        {
            Type = (int)forever.Networking.CrazyTypes.NetEntityDataType.Object, worldEntityId = pile.Id.ToString(),
            positionX = (float)pile.Position.X, positionY = (float)pile.Position.Y, positionZ = (float)pile.Position.Z, rotationW = 1, scaleX = 1, scaleY = 1, scaleZ = 1
        }
    };

    private static StateSyncOperation SpawnOperation(SpawnObjectData spawn) => new()
    {
        Entity = Guid.Parse(spawn.WorldEntityId), PacketType = (int)PacketType.SpawnObject, DespawnType = (int)PacketType.DeSpawnObject, Payload = Proto.Serialize(spawn)
    };

    private void Publish(SpawnObjectData spawn)
    {
        foreach (var other in sessions.Values.Where(o => o.InWorld)) Queue(other, SpawnOperation(spawn));
    }

    /// <summary>An operation for a session's live state, sent at once in a batch of its own.</summary>
    private void Queue(Session session, StateSyncOperation operation)
    {
        if (!pendingLive.TryGetValue(session.Id, out var pending)) pendingLive[session.Id] = pending = new();
        pending.Add(operation);
        SendLiveState(session, false);
    }

    /// <summary>A snapshot holds every pile and all vegetation changes; a delta what was queued since.</summary>
    private void AddItemsLiveState(Session session, StateSyncBatch batch)
    {
        if (batch.Snapshot)
        {
            pendingLive.Remove(session.Id);
            batch.Operations.AddRange(piles.Values.Select(p => SpawnOperation(Spawn(p))));
            batch.Operations.Add(VegetationOperation(true, vegetationDeltas.Values));
        }
        else if (pendingLive.Remove(session.Id, out var pending)) batch.Operations.AddRange(pending);
    }

    private static StateSyncOperation VegetationOperation(bool replaceAll, IEnumerable<VegetationDelta> deltas) => new()
    {
        PacketType = (int)PacketType.ResourceDeltas,
        Payload = VegetationDeltaCodec.Encode(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), replaceAll,
            deltas.Select(d => new VegetationDeltaCodec.Entry { Operation = VegetationDeltaCodec.Operation.Upsert, Delta = d }).ToList())
    };

    private VegetationDelta? ToDelta(ResourceDeltaRecord record)
    {
        int species = vegetation.Catalog.IndexOf(record.Species);
        if (!ChunkKey.TryParse(record.CellKey, out var cell) || species < 0) return null;
        return new VegetationDelta
        {
            Id = record.Id, Cell = cell, Layer = (VegetationLayer)record.Layer, Index = record.InstanceIndex, Species = (short)species,
            State = record.IsPlanted ? VegetationDeltaState.Planted : VegetationDeltaState.Removed,
            Position = new Vec3d(record.PositionX, record.PositionY, record.PositionZ), Scale = (float)record.Scale,
            PlantedAt = record.PlantedAt, MatureAt = record.MatureAt, RespawnAt = record.RespawnAt
        };
    }

    /// <summary>The server's own vegetation (movement, harvest) takes the change too.</summary>
    private void Remember(VegetationDelta delta)
    {
        vegetationDeltas[delta.Id] = delta;
        vegetation.Deltas.Apply(delta);
    }

    /// <summary>A vegetation change for the server and every client in the world.</summary>
    private void Publish(VegetationDelta delta)
    {
        Remember(delta);
        foreach (var other in sessions.Values.Where(o => o.InWorld)) Queue(other, VegetationOperation(false, new[] { delta }));
    }

    /// <summary>
    /// DestroyWorldEntity 11 with a vegetation id: felling, breaking or picking it, with the tool its
    /// layer needs, goes to the harvest authority, which removes the source and puts the yield in the
    /// backpack. Other ids (sites, world objects) go to the job that routed them before. The player
    /// is told in the chat as the client reads it: the harvest "[Ernte] bush geerntet: +2 PlantFiber"
    /// or "[Ernte] Abgelehnt: reason" (the authority's), a removal that the route's own checks refuse
    /// (nothing there, out of reach, no tool) "[Bauen] Abgelehnt: reason".
    /// </summary>
    private void OnHarvest(Session session, NetworkPacket packet, Action<Session, NetworkPacket>? other)
    {
        string id = Proto.Deserialize<string>(packet.PacketData) ?? "";
        if (!VegetationId.TryParse(id, out var cell, out var layer, out int index))
        {
            other?.Invoke(session, packet);
            return;
        }
        if (!session.InWorld) return;
        string reply = Harvest(session, cell, layer, index);
        if (!reply.StartsWith(HarvestPrefix)) reply = BuildRefused + reply;
        log($"[GameServer] session {session.Id}: harvest {id} -> {reply}");
        Reply(session, reply);
        if (reply.Contains(" geerntet: ")) Push(session);
    }

    /// <summary>The harvest's reply, or the reason that the route's own checks refuse it.</summary>
    private string Harvest(Session session, ChunkKey cell, VegetationLayer layer, int index)
    {
        if (!vegetation.TryGetInstance(cell, layer, index, out var plant)) return "source_missing";
        string species = vegetation.Catalog[plant.Species].Id;
        if (!yields.TryGet(species, out var rule) || !rule.Harvestable) return "not_harvestable";
        if ((plant.Position - session.Player!.State.Position).Length > Reach) return "out_of_range";
        var tools = HarvestTools.AcceptedFor(layer.ToString(), species);
        if (tools.Count > 0 && !Snapshot(session, Guid.Empty).Rows.Any(r => tools.Contains(r.ItemKey))) return "tool_required";
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var request = new ResourceHarvestRequest
        {
            WorldSeed = options.Seed, CellKey = cell.Id, Layer = (int)layer, InstanceIndex = index, Species = species,
            PositionX = plant.Position.X, PositionY = plant.Position.Y, PositionZ = plant.Position.Z,
            RespawnAt = rule.RespawnHours > 0 ? now + (long)(rule.RespawnHours * 3_600_000) : 0, ContainerId = session.Character,
            ItemName = rule.ItemName, ItemCategory = rule.ItemCategory, ItemSubcategory = rule.ItemSubcategory, Quantity = rule.Quantity, InteractionId = "harvest"
        };
        var result = Wait(resources.HarvestAsync(request, stopping.Token));
        if (!result.Succeeded) return HarvestPrefix + "Abgelehnt: " + result.ReasonCode;
        Publish(new VegetationDelta
        {
            Id = result.DeltaId, Cell = cell, Layer = layer, Index = index, State = VegetationDeltaState.Removed, Species = plant.Species,
            Position = plant.Position, Scale = plant.Scale, RespawnAt = request.RespawnAt
        });
        return $"{HarvestPrefix}{species} geerntet: +{rule.Quantity} {rule.ItemName}";
    }

    /// <summary>PlantResource 68: a plant of the species where it may grow, within reach, written as a planted delta.</summary>
    private void OnPlant(Session session, NetworkPacket packet)
    {
        var request = ResourcePlantRequest.Decode(packet.PacketData);
        if (!session.InWorld) return;
        int species = vegetation.Catalog.IndexOf(request.Species);
        var at = new Vec3d(request.X, request.Y, request.Z);
        yields.TryGet(request.Species, out var rule);
        string reason = species < 0 || rule is not { MatureHours: > 0 } ? "not_plantable"
            : (at - session.Player!.State.Position).Length > Reach ? "out_of_range"
            : !vegetation.CanGrow(species, at, out at) ? "cannot_grow" : "ok";
        log($"[GameServer] session {session.Id}: plant {request.Species} -> {reason}");
        if (reason != "ok")
        {
            Reply(session, ServerReplyKeys.Format(HarvestRefused, ("reason", reason)));
            return;
        }
        var cell = vegetation.CellOf(IcoSphere.Locate(at.Normalized(), vegetation.CellDepth));
        var layer = vegetation.Catalog[species].Layer;
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var record = new ResourceDeltaRecord
        {
            Id = request.Id, WorldSeed = options.Seed, CellKey = cell.Id, Layer = (int)layer, State = "Planted", Species = request.Species,
            InstanceIndex = VegetationDelta.PlantedIndexBase + vegetationDeltas.Values.Count(d => d.Cell == cell && d.Layer == layer && d.State == VegetationDeltaState.Planted),
            PositionX = at.X, PositionY = at.Y, PositionZ = at.Z, Scale = 1, PlantedAt = now, MatureAt = now + (long)(rule.MatureHours * 3_600_000)
        };
        plantings.Create(record, failed => log($"[GameServer] planting {record.Id} not written: {failed}"));
        Publish(ToDelta(record)!.Value);
    }

    /// <summary>
    /// /give player:&lt;name|id&gt;|npc:&lt;name|id-prefix&gt; &lt;item&gt; &lt;amount&gt; [id]: from the
    /// sender's backpack to a player or a resident in reach; a resident is checked and told by the
    /// settlement world.
    /// </summary>
    private void OnGive(Session session, string[] words)
    {
        if (!GiveCommand.TryParse(words, out var give))
        {
            Reply(session, ServerReplyKeys.Format(CommandUsage, ("usage", GiveCommand.Usage)));
            return;
        }
        var request = new ItemTransferRequest
        {
            CommandId = give!.RequestId != Guid.Empty ? give.RequestId : GiveCommand.ImplicitId(serverEpoch, session.Character, session.Id, words),
            SenderId = session.Character, ItemKey = give.ItemKey, Quantity = give.Quantity, SenderPosition = V(session.Player!.State.Position),
            InteractionRange = Reach, WorldSeed = options.Seed
        };
        if (give.Resident)
        {
            WithResident(session, give.Selector, GiveRefused, (settlement, resident) =>
            {
                (request.RecipientId, request.RecipientIsResident, request.RecipientPosition) = (resident.Id, true, resident.Position);
                string invalid = settlement.ValidateResidentGift(request);
                var result = invalid.Length > 0 ? new ItemTransferResult { ReasonCode = invalid } : Wait(resources.TransferAsync(request, stopping.Token));
                if (result.Succeeded && !result.Replay) settlement.ApplyConfirmedResidentGift(resident.Id, result);
                lock (world) Gave(session, request, result, resident.Name, null);
            });
            return;
        }
        var recipient = FindPlayer(give.Selector);
        if (recipient == null)
        {
            Reply(session, ServerReplyKeys.Format(GiveRefused, ("reason", "recipient_missing")));
            return;
        }
        (request.RecipientId, request.RecipientPosition) = (recipient.Character, V(recipient.Player!.State.Position));
        Gave(session, request, Wait(resources.TransferAsync(request, stopping.Token)), recipient.DisplayName, recipient);
    }

    /// <summary>The sender is told the outcome; a fresh transfer is told to a player recipient, and both see their rows.</summary>
    private void Gave(Session session, ItemTransferRequest request, ItemTransferResult result, string name, Session? recipient)
    {
        (string Field, string Value) item = ("item", request.ItemKey), amount = ("amount", request.Quantity.ToString());
        Reply(session, result.Succeeded ? ServerReplyKeys.Format(GiveDone, item, amount, ("name", name))
            : ServerReplyKeys.Format(GiveRefused, ("reason", result.ReasonCode)));
        if (!result.Succeeded || result.Replay) return;
        Push(session);
        if (recipient == null) return;
        Reply(recipient, ServerReplyKeys.Format(GiveReceived, item, amount, ("name", session.DisplayName)));
        Push(recipient);
    }

    /// <summary>/grant [player:]&lt;name|id&gt;|npc:&lt;name|id-prefix&gt; &lt;item&gt; &lt;amount&gt; [id]: new items, for those with the grant permission.</summary>
    private void OnGrant(Session session, string[] words)
    {
        if (!permissions.Has(session.Account, ForeverPermissions.ItemGrant))
        {
            Reply(session, ServerReplyKeys.Format(GrantRefused, ("reason", "permission_denied")));
            return;
        }
        if (!GrantCommand.TryParse(words, out var grant))
        {
            Reply(session, ServerReplyKeys.Format(CommandUsage, ("usage", GrantCommand.Usage)));
            return;
        }
        var request = new ItemGrantRequest
        {
            CommandId = grant!.RequestId != Guid.Empty ? grant.RequestId : Guid.NewGuid(), GranterAccount = session.Account,
            GranterCharacterId = session.Character, ItemKey = grant.ItemKey, Quantity = grant.Quantity, WorldSeed = options.Seed
        };
        void Granted(ItemGrantResult result, string name) => Reply(session, result.Succeeded
            ? ServerReplyKeys.Format(GrantDone, ("item", grant.ItemKey), ("amount", grant.Quantity.ToString()), ("name", name))
            : ServerReplyKeys.Format(GrantRefused, ("reason", result.ReasonCode)));
        if (grant.Resident)
        {
            WithResident(session, grant.Selector, GrantRefused, (settlement, resident) =>
            {
                (request.RecipientId, request.RecipientIsResident) = (resident.Id, true);
                string invalid = settlement.ValidateResidentGrant(request);
                var result = invalid.Length > 0 ? new ItemGrantResult { ReasonCode = invalid } : Wait(resources.GrantAsync(request, stopping.Token));
                if (result.Succeeded && !result.Replay) settlement.ApplyConfirmedResidentGrant(resident.Id, result);
                Granted(result, resident.Name);
            });
            return;
        }
        var recipient = FindPlayer(grant.Selector);
        if (recipient == null) Granted(new ItemGrantResult { ReasonCode = "recipient_missing" }, "");
        else
        {
            request.RecipientId = recipient.Character;
            Granted(Grant(session, recipient, request), recipient.DisplayName);
        }
    }

    private ItemGrantResult Grant(Session granter, Session recipient, ItemGrantRequest request)
    {
        var result = Wait(resources.GrantAsync(request, stopping.Token));
        log($"[GameServer] grant {request.Quantity} {request.ItemKey} to {recipient.DisplayName} by {granter.Account} -> {(result.Succeeded ? "ok" : result.ReasonCode)}");
        if (result.Succeeded && !result.Replay && recipient != granter) Push(recipient);
        return result;
    }

    /// <summary>The resident an "npc:" selector names (by name, else by the start of its id), with the settlement world, on its thread.</summary>
    private void WithResident(Session session, string selector, string refused, Action<AgentWorld, ResidentView> action) =>
        WithAgents(reason => Reply(session, ServerReplyKeys.Format(refused, ("reason", reason))), settlement =>
        {
            var residents = settlement.BuildView().Residents;
            var named = residents.Where(r => string.Equals(r.Name, selector, StringComparison.OrdinalIgnoreCase)).ToList();
            if (named.Count == 0) named = residents.Where(r => r.Id.ToString("N").StartsWith(selector.Replace("-", ""), StringComparison.OrdinalIgnoreCase)).ToList();
            if (named.Count == 1) action(settlement, named[0]);
            else Reply(session, ServerReplyKeys.Format(refused, ("reason", "recipient_missing")));
        });

    /// <summary>A player in the world by character id, display name or account name.</summary>
    private Session? FindPlayer(string selector) => sessions.Values.FirstOrDefault(s => s.InWorld
        && (s.Character.ToString() == selector.ToLowerInvariant() || string.Equals(s.DisplayName, selector, StringComparison.OrdinalIgnoreCase)
            || string.Equals(s.Account, selector, StringComparison.OrdinalIgnoreCase)));

    private static void Reply(Session session, string text) => session.Send(PacketType.Chat, Proto.Serialize(text));
}
