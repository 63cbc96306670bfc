// Stand-in for the game server: the objects players place in the world. SpawnObject 7 is the
// designer's placement (model, size, height, rotation, "storage") for players with world.design
// (002's ForeverPermissions.WorldDesign), or a crafted placement (ConsumeItem): 002's
// CraftedPlacement names the item of the model and the transform it allows, and the resource store
// takes ItemsPerPlacement of it from the placer's backpack; either within the player's reach. A
// placed object reaches every client in its live state as SpawnObject, as a pile does, and a player
// who enters later in its snapshot; a storage object (declared, or 001's chest model) opens and
// fills through the equipment route like a pile. DestroyWorldEntity 11 with its id removes it
// (DeSpawnObject) for its placer or a designer. A refusal answers "[Bauen] Abgelehnt: reason", as
// the client reads it. No project store keeps world objects, so they last while the stand-in runs;
// like the items job, this needs --bc.
using System.Diagnostics.CodeAnalysis;
using forever.Goap.Authority;
using forever.LiveState;
using forever.Networking.CrazyTypes;
using forever.Networking.Equipment;
using forever.Networking.NetworkPacket;
using forever.Networking.Types;
using forever.Terrain;

namespace forever.Stubs.GameServer;

/// <summary>An object placed in the world: how the clients spawn it, whose character placed it, and its container if it is storage.</summary>
public sealed record PlacedObject(SpawnObjectData Spawn, Guid Placer, GroundPile? Storage);

public sealed partial class GameServer
{
    private const string BuildRefused = "[Bauen] Abgelehnt: ";
    private readonly Dictionary<Guid, PlacedObject> placed = new();

    partial void StartObjects()
    {
        if (businessCentral == null) return;
        Route(PacketType.SpawnObject, OnSpawnObject);
        Route(PacketType.DestroyWorldEntity, OnDestroyObject);
        liveState.Add((session, batch) =>
        {
            if (batch.Snapshot) batch.Operations.AddRange(placed.Values.Select(o => SpawnOperation(o.Spawn)));
        });
    }

    /// <summary>SpawnObject 7: the object is placed and shown to everyone, or the placer is told why not.</summary>
    private void OnSpawnObject(Session session, NetworkPacket packet)
    {
        var request = Proto.Deserialize<SpawnObjectData>(packet.PacketData);
        if (!session.InWorld || request.NetEntityData == null) return;
        string reason = Place(session, request, out var id);
        log($"[GameServer] session {session.Id}: place {request.AssetName}{(request.ConsumeItem ? " (crafted)" : "")} -> {(reason == "ok" ? "ok " + id : reason)}");
        if (reason != "ok") Reply(session, BuildRefused + reason);
    }

    private string Place(Session session, SpawnObjectData request, out Guid id)
    {
        id = Guid.Empty;
        var at = request.NetEntityData;
        var position = new Vec3d(at.positionX, at.positionY, at.positionZ);
        // Within the player's reach, as the client's build reach (the robot asks out of it and expects a refusal).
        if ((position - session.Player!.State.Position).Length > Reach) return "out_of_range";
        if (request.ConsumeItem)
        {
            if (!CraftedPlacement.TryGetItem(request.AssetName, out var item) || !CraftedPlacement.IsOrdinaryTransform(request.Scale, request.PlacementHeight))
                return "invalid_request";
            var consumed = Wait(resources.ConsumeAsync(new ItemConsumeRequest
            {
                ContainerId = session.Character, Items = { [item] = CraftedPlacement.ItemsPerPlacement }
            }, stopping.Token));
            if (!consumed.Succeeded) return consumed.ReasonCode;
            Push(session);
        }
        else if (!permissions.Has(session.Account, ForeverPermissions.WorldDesign)) return "permission_denied";
        else if (string.IsNullOrWhiteSpace(request.AssetName)) return "invalid_request";
        id = Guid.NewGuid();
        var spawn = new SpawnObjectData
        {
            AssetName = request.AssetName, Scale = request.Scale, PlacementHeight = request.PlacementHeight, WorldEntityId = id.ToString(),
            IsStorage = request.IsStorage || EquipmentCatalog.IsChestAsset(request.AssetName),
            NetEntityData = new NetEntityData
            {
                Type = (int)NetEntityDataType.Object, worldEntityId = id.ToString(), positionX = at.positionX, positionY = at.positionY, positionZ = at.positionZ,
                rotationX = at.rotationX, rotationY = at.rotationY, rotationZ = at.rotationZ, rotationW = at.rotationW, scaleX = 1, scaleY = 1, scaleZ = 1
            }
        };
        var storage = spawn.IsStorage ? new GroundPile(id, "", Path.GetFileNameWithoutExtension(request.AssetName).ToLowerInvariant(), position) : null;
        placed[id] = new PlacedObject(spawn, session.Character, storage);
        Publish(spawn);
        return "ok";
    }

    /// <summary>A pile, or a placed storage object, as the equipment route opens and fills it.</summary>
    private bool TryGetChest(Guid id, [NotNullWhen(true)] out GroundPile? chest) =>
        piles.TryGetValue(id, out chest) || (chest = placed.GetValueOrDefault(id)?.Storage) != null;

    /// <summary>
    /// DestroyWorldEntity 11 with a placed object's id (the harvest route hands on what is no plant):
    /// removed for everyone by its placer or a designer; any other id is refused.
    /// </summary>
    private void OnDestroyObject(Session session, NetworkPacket packet)
    {
        string id = Proto.Deserialize<string>(packet.PacketData) ?? "";
        if (!session.InWorld) return;
        string reason = !Guid.TryParse(id, out var entity) || !placed.TryGetValue(entity, out var found) ? "not_found"
            : found.Placer != session.Character && !permissions.Has(session.Account, ForeverPermissions.WorldDesign) ? "permission_denied" : "ok";
        log($"[GameServer] session {session.Id}: remove {id} -> {reason}");
        if (reason != "ok")
        {
            Reply(session, BuildRefused + reason);
            return;
        }
        placed.Remove(entity);
        RemoveFromWorld(entity);
    }

    /// <summary>An object gone from the world: closed for whoever had it open, despawned for everyone.</summary>
    private void RemoveFromWorld(Guid id)
    {
        foreach (var at in openPile.Where(o => o.Value == id).ToList()) openPile.Remove(at.Key);
        foreach (var other in sessions.Values.Where(o => o.InWorld))
            Queue(other, new StateSyncOperation { Entity = id, PacketType = (int)PacketType.DeSpawnObject, DespawnType = -1, Payload = Proto.Serialize(id) });
    }
}
