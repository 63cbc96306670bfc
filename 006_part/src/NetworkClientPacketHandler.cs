/*
 * Routes every packet the game client receives to a typed event or a panel's receive method.
 * HandleNetworkPacketReceived first handles a few packet types itself. Craft, building, settlement
 * and login packets are delivered only when they come from the current GameClient.NetworkClient
 * while it is connected. Synchronized packets are unpacked by ClientStateSync and replayed through
 * ApplySynchronized, and while sync is enabled the same world-state types arriving live are
 * dropped. Everything else is looked up in packetHandlers, whose handlers mostly deserialize the
 * payload and raise a static event. Buildable asset chunks are assembled under one lock, and
 * failures are published through BuildableAssetsError.
 */
using forever.Networking;
using forever.Networking.Assets;
using forever.Networking.NetworkPacket;
using forever.Networking.Serializers;
using forever.Networking.Types;
using forever.RuntimeSupport;
using forever.Terrain;
using forever.UnityLogger;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using UnityEngine;

public static class NetworkClientPacketHandler
{
    /// <summary>
    /// Dispatch table shared by live dispatch and ApplySynchronized. Types missing from it are
    /// logged as unknown on the live path and silently skipped on replay. Types that
    /// HandleNetworkPacketReceived consumes before the lookup, such as CraftRequest or LoginResult,
    /// need no entry here.
    /// </summary>
    private static readonly Dictionary<PacketType, Action<NetworkPacket>> packetHandlers = new()
    {
        { PacketType.Init, HandleInitPacket },
        { PacketType.RandomPosition, HandleRandomPositionPacket },
        { PacketType.TerrainNeighbors, HandleChunkPacket },
        { PacketType.SimpleChat, HandleChatPacket },
        { PacketType.StatePayload, HandleStatePayloadPacket },
        { PacketType.SpawnObject, HandleSpawnObjectPacket },
        { PacketType.DeSpawnObject, HandleDeSpawnObjectPacket },
        { PacketType.SpawnPlayer, HandleSpawnPlayerPacket },
        { PacketType.SpawnNpc, HandleSpawnNpcPacket },
        { PacketType.NetEntitySpawn, HandleNetEntitiesPacket },
        { PacketType.AssetsResponse, HandleBuildableAssetsPacket },
        { PacketType.AssetMetadataResponse, packet => ItemAssetMetadataClient.Receive(packet.PacketData) },
        { PacketType.InventoryItems, HandleInventoryItemsPacket },
        { PacketType.InventoryItemCreatedResponse, HandleInventoryItemCreatedResponsePacket },
        { PacketType.TerrainUnload, HandleChunkUnloadPacket },
        { PacketType.WorldParameters, HandleWorldParametersPacket },
        { PacketType.PlayerSettings, HandlePlayerSettingsPacket },
        { PacketType.WorldTime, HandleWorldTimePacket },
        { PacketType.ResourceDeltas, HandleResourceDeltasPacket },
        { PacketType.Teleportation, HandleTeleportPacket },
        { PacketType.DeSpawnPlayer, HandleDeSpawnPlayerPacket },
        { PacketType.DeSpawnNpc, HandleDeSpawnNpcPacket },
        { PacketType.GoapDashboard, packet => OnGoapDashboard?.Invoke(packet.PacketData) },
        { PacketType.GoapInspect, packet => OnGoapInspect?.Invoke(packet.PacketData) },
        { PacketType.ClientPermissions, packet => ClientPermissions.Apply(packet.PacketData) },
        { PacketType.BotLaunch, packet => HeadlessBotLauncher.Enqueue(packet.PacketData) },
        { PacketType.ServerPerf, packet => ServerPerfPanel.Receive(packet.PacketData) },
        { PacketType.VersionMismatch, packet => ClientUpdateCheck.ReportServerMismatch(packet.PacketData) },
        { PacketType.UserSettings, packet => UserSettings.OnManifest(packet.PacketData) },
        { PacketType.UserSettingsDocuments, packet => { if (!ReceiveDesignerSettings(packet.PacketData)) UserSettings.OnDocuments(packet.PacketData); } },
        { PacketType.UserSettingsAck, packet => { if (!ReceiveDesignerSettings(packet.PacketData)) UserSettings.OnAck(packet.PacketData); } },
        { PacketType.Exploration, packet => ClientExploration.OnState(packet.PacketData) },
        { PacketType.ExplorationReveal, packet => ClientExploration.OnReveal(packet.PacketData) },
        { PacketType.Feedback, packet => FeedbackPanel.Receive(packet.PacketData) },
        { PacketType.FeedbackHistory, packet => FeedbackHistoryPanel.Receive(packet.PacketData) },
        { PacketType.Equipment, packet => EquipmentPanel.Receive(packet.PacketData) },
        { PacketType.GlobeData, packet => GlobeView.Receive(packet.PacketData) },
        { PacketType.SoundEvent, packet => SoundPlayer.Receive(packet.PacketData) }
    };

    /// <summary>
    /// The panels are tried in order, and || stops at the first one that returns true. A payload
    /// that DesignerBuildPanel accepts is never offered to the later panels, and UserSettings only
    /// sees a payload that none of them claims.
    /// </summary>
    private static bool ReceiveDesignerSettings(byte[] payload)
    {
        return DesignerBuildPanel.Receive(payload)
            || EquipmentFittingPanel.Receive(payload)
            || ItemBrowserPanel.Receive(payload);
    }

    /// <summary>
    /// The long is the building-session generation. For live packets it is read when the packet
    /// arrives, and for replays it is read when the enclosing Synchronized packet arrived.
    /// </summary>
    public static event Action<byte[], long> OnSettlementView;

    public static event Action<byte[]> OnGoapDashboard;

    public static event Action<byte[]> OnGoapInspect;

    public static event Action<Guid> OnDeSpawnNpc;

    private static void HandleDeSpawnNpcPacket(NetworkPacket packet)
    {
        OnDeSpawnNpc?.Invoke(UnitySerializer.Deserialize<Guid>(packet.PacketData));
    }

    /// <summary>
    /// Order matters here. Each early branch that returns keeps its packet away from the table and
    /// the unknown-type warning. The Init reset must run before Init reaches the table, and the
    /// sync filter must come after the Synchronized branch so replays are not themselves filtered.
    /// </summary>
    public static void HandleNetworkPacketReceived(object sender, NetworkPacketReceivedEventArgs e)
    {
        NetworkPacket packet = e.Packet;
        // The sender check drops packets raised by a client object that is no longer
        // GameClient.NetworkClient, and it drops anything arriving while disconnected.
        if (packet.PacketType == (int)PacketType.CraftRequest)
        {
            if (sender == GameClient.NetworkClient && GameClient.IsConnected) CraftRequestClient.Receive(packet.PacketData);
            return;
        }
        if (packet.PacketType == (int)PacketType.BuildableRecipes
            || packet.PacketType == (int)PacketType.BuildableRecipeDetail)
        {
            // Without a building identity the packet is discarded. The out generation is the
            // session generation that the identity belongs to.
            if (!ClientLogin.TryGetBuildingIdentity(out BuildingRequestIdentity identity, out long generation)) return;
            // Recipe lists go to PlayerCraftPanel and recipe details go to CraftingPanel, so the
            // session generation is read from whichever panel will receive it. The panel gets both
            // numbers, so it can compare them against its own state.
            int sessionGeneration = packet.PacketType == (int)PacketType.BuildableRecipes
                ? PlayerCraftPanel.SessionGeneration
                : CraftingPanel.SessionGeneration;
            // The identity must belong to the current building session. For example, an identity
            // of generation 4 while BuildingSessionGeneration is 5 causes the packet to be dropped
            // even from a connected client.
            if (sender == GameClient.NetworkClient
                && GameClient.IsConnected
                && generation == ClientLogin.BuildingSessionGeneration)
            {
                if (packet.PacketType == (int)PacketType.BuildableRecipes)
                    PlayerCraftPanel.Receive(packet.PacketData, sessionGeneration, generation);
                else
                    CraftingPanel.Receive(packet.PacketData, sessionGeneration, generation);
            }
            return;
        }
        if (packet.PacketType == (int)PacketType.BuildingAccessUsage)
        {
            if (sender == GameClient.NetworkClient && GameClient.IsConnected)
                BuildingAccessPanel.Receive(packet.PacketData);
            return;
        }
        if (packet.PacketType == (int)PacketType.BuildingRequest)
        {
            if (sender == GameClient.NetworkClient && GameClient.IsConnected)
                BuildingRequestClient.Receive(packet.PacketData);
            return;
        }
        if (packet.PacketType == (int)PacketType.BuildingRequestDetail)
        {
            if (sender == GameClient.NetworkClient && GameClient.IsConnected)
                BuildingRequestClient.ReceiveDetail(packet.PacketData);
            return;
        }
        if (packet.PacketType == (int)PacketType.SettlementView)
        {
            // The generation is captured at arrival and passed along, so subscribers can compare
            // it with the session they are showing.
            long generation = ClientLogin.BuildingSessionGeneration;
            if (sender == GameClient.NetworkClient
                && GameClient.IsConnected)
                OnSettlementView?.Invoke(
                    packet.PacketData,
                    generation);
            return;
        }
        if (packet.PacketType == (int)PacketType.LoginResult)
        {
            if (sender == GameClient.NetworkClient && GameClient.IsConnected) ClientLogin.OnResult(packet.PacketData);
            return;
        }
        // There is no return here. Init continues through the sync filter, which does not list it,
        // into the table, where HandleInitPacket does nothing.
        if (packet.PacketType == (int)PacketType.Init)
        {
            ClientStateSync.Reset();
            ResetBuildableAssets();
        }
        if (packet.PacketType == (int)PacketType.ClientRestore)
        {
            ClientStateSync.MarkStale();
            return;
        }
        if (packet.PacketType == (int)PacketType.Synchronized)
        {
            // The lambda closes over the generation read now. Packets replayed by
            // ClientStateSync.Receive therefore carry the session generation of the Synchronized
            // packet's arrival, even if the callback runs after it changes.
            long generation = ClientLogin.BuildingSessionGeneration;
            if (sender == GameClient.NetworkClient
                && GameClient.IsConnected)
                ClientStateSync.Receive(
                    packet.PacketData,
                    synchronized => ApplySynchronized(synchronized, generation));
            return;
        }
        // While sync is enabled, these eight world-state types from live traffic are discarded.
        // Copies replayed through ApplySynchronized bypass this filter. Teleportation, terrain and
        // other types still flow live.
        if (ClientStateSync.Enabled)
        {
            var type = (PacketType)packet.PacketType;
            if (type == PacketType.StatePayload || type == PacketType.NetEntitySpawn || type == PacketType.SpawnNpc
                || type == PacketType.SpawnObject || type == PacketType.DeSpawnObject || type == PacketType.DeSpawnNpc
                || type == PacketType.DeSpawnPlayer || type == PacketType.ResourceDeltas)
                return;
        }
        // The int is cast to the enum without validation. An undefined value is not found in the
        // table, and the warning prints it as a plain number.
        if (packetHandlers.ContainsKey((PacketType)packet.PacketType))
        {
            packetHandlers[(PacketType)packet.PacketType](packet);
        }
        else
        {
            UnityLogger.Warn("[NetworkClientPacketHandler] HandleNetworkPacketReceived() received unknown packet type: " + (PacketType)packet.PacketType);
        }
    }

    // Replays synchronised packets through the same handlers as live traffic.
    private static void ApplySynchronized(NetworkPacket packet, long generation)
    {
        // SettlementView has no table entry, so replay handles it here with the captured
        // generation rather than the current one. Replay does not check the sender or the
        // connection.
        if (packet.PacketType == (int)PacketType.SettlementView)
        {
            OnSettlementView?.Invoke(packet.PacketData, generation);
            return;
        }
        if (packetHandlers.TryGetValue((PacketType)packet.PacketType, out var handler))
            handler(packet);
    }

    /// <summary>
    /// Init's reset work happens in HandleNetworkPacketReceived before dispatch. This entry only
    /// keeps Init in the table so it is not logged as unknown.
    /// </summary>
    private static void HandleInitPacket(NetworkPacket packet)
    {
        // Intentionally left blank.
    }

    public delegate void ReceiveStatePayload(StatePayload statePayload);
    public static event ReceiveStatePayload OnStatePayloadReceived;

    private static void HandleStatePayloadPacket(NetworkPacket packet)
    {
        // The wire form SStatePayload is deserialized first, then converted to StatePayload before
        // subscribers see it.
        OnStatePayloadReceived?.Invoke(UnitySerializer.ToStatePayload(UnitySerializer.Deserialize<SStatePayload>(packet.PacketData)));
    }

    public static event ReceiveStatePayload OnTeleportReceived;

    private static void HandleTeleportPacket(NetworkPacket packet)
    {
        // Teleport packets use the same payload format as ordinary state payloads but are raised
        // on their own event.
        OnTeleportReceived?.Invoke(UnitySerializer.ToStatePayload(UnitySerializer.Deserialize<SStatePayload>(packet.PacketData)));
    }

    public delegate void ReceiveRandomPosition(Vector3 position);
    public static event ReceiveRandomPosition OnRandomPositionReceived;

    private static void HandleRandomPositionPacket(NetworkPacket packet)
    {
        OnRandomPositionReceived?.Invoke(UnitySerializer.ToVector3(packet.PacketData));
    }

    public delegate void ReceiveSpawnObject(SpawnObjectData spawnObjectData);
    public static event ReceiveSpawnObject OnSpawnObjectPositionReceived;
    public static event ReceiveSpawnObject OnSpawnPlayerPositionReceived;

    public delegate void ReceiveDeSpawnObject(Guid worldEntityId);
    public static event ReceiveDeSpawnObject OnDeSpawnObject;

    public delegate void EntityData(NetEntityData data);
    public static event EntityData OnNetEntitySpawn;

    public delegate void EntityDataSet(NetEntityDataSet data);
    public static event EntityDataSet OnNetEntityUpdate;

    public delegate void AssetDataSet(NetAssetDataSet data);
    public static event AssetDataSet OnBuildableAssetsReceived;

    public delegate void InventoryData(forever.Networking.Inventory.NetInventoryItems items);
    public static event InventoryData OnInventoryDataReceived;

    public delegate void InventoryItemData(forever.Inventory.InventoryItem item);
    public static event InventoryItemData OnInventoryItemDataReceived;

    private static void HandleSpawnObjectPacket(NetworkPacket packet)
    {
        OnSpawnObjectPositionReceived?.Invoke(UnitySerializer.Deserialize<SpawnObjectData>(packet.PacketData));
    }

    private static void HandleDeSpawnObjectPacket(NetworkPacket packet)
    {
        OnDeSpawnObject?.Invoke(UnitySerializer.Deserialize<Guid>(packet.PacketData));
    }

    private static void HandleSpawnPlayerPacket(NetworkPacket packet)
    {
        // A player spawn is raised on both events. Generic object-spawn subscribers run first,
        // then player-spawn subscribers receive the same SpawnObjectData instance.
        SpawnObjectData spawnObjectData = UnitySerializer.Deserialize<SpawnObjectData>(packet.PacketData);
        OnSpawnObjectPositionReceived?.Invoke(spawnObjectData);
        OnSpawnPlayerPositionReceived?.Invoke(spawnObjectData);
    }

    public static event Action<Guid> OnDeSpawnPlayer;

    private static void HandleDeSpawnPlayerPacket(NetworkPacket packet)
    {
        OnDeSpawnPlayer?.Invoke(UnitySerializer.Deserialize<Guid>(packet.PacketData));
    }

    private static void HandleSpawnNpcPacket(NetworkPacket packet)
    {
        NetEntityData netEntityData = UnitySerializer.Deserialize<NetEntityData>(packet.PacketData);
        UnityLogger.Verbose("[NetworkClientPacketHandler] HandleSpawnNpcPacket(): Spawning NPC with WorldEntityId " + netEntityData.worldEntityId);
        OnNetEntitySpawn?.Invoke(netEntityData);
    }

    private static void HandleNetEntitiesPacket(NetworkPacket packet)
    {
        NetEntityDataSet data = UnitySerializer.Deserialize<NetEntityDataSet>(packet.PacketData);
        OnNetEntityUpdate?.Invoke(data);
    }

    /// <summary>
    /// BuildableGate serializes Reset, CheckTimeout and Accept on the one shared assembler. The
    /// error string is volatile so BuildableAssetsError can be read without taking the lock.
    /// </summary>
    private static readonly object BuildableGate = new object();
    private static readonly BuildableAssetsAssembler BuildableAssembler = new BuildableAssetsAssembler();
    /// <summary>
    /// An empty string means no error is recorded.
    /// </summary>
    private static volatile string buildableAssetsError = "";

    public static string BuildableAssetsError => buildableAssetsError;

    public static void ResetBuildableAssets()
    {
        lock (BuildableGate) { BuildableAssembler.Reset(); buildableAssetsError = ""; }
    }

    public static void RequestBuildableAssets()
    {
        // Resetting first discards any partly assembled earlier transfer before a new one starts.
        // The request travels under PacketType.AssetsResponse, the same type whose replies
        // HandleBuildableAssetsPacket assembles.
        ResetBuildableAssets();
        GameClient.NetworkClient.Send(new NetworkPacket { PacketType = (int)PacketType.AssetsResponse, PacketData = BuildableAssetsProtocol.EncodeRequest() });
    }

    public static void CheckBuildableAssetsTimeout()
    {
        lock (BuildableGate)
        {
            // A null result leaves the current error untouched. A non-null result records its
            // Reason, which is what callers later see through BuildableAssetsError.
            ItemAssetMetadataResult result = BuildableAssembler.CheckTimeout(DateTime.UtcNow);
            if (result != null) buildableAssetsError = result.Reason;
        }
    }

    private static void HandleBuildableAssetsPacket(NetworkPacket packet)
    {
        lock (BuildableGate)
        {
            // Rejected records the reason and stops. Any status other than Complete means more
            // data is expected, so it returns quietly. Only Complete clears the error, replaces
            // the "buildables" preview catalog and raises the event.
            ItemAssetMetadataResult result = BuildableAssembler.Accept(packet.PacketData, DateTime.UtcNow);
            if (result.Status == ItemAssetMetadataStatus.Rejected) { buildableAssetsError = result.Reason; return; }
            if (result.Status != ItemAssetMetadataStatus.Complete) return;

            buildableAssetsError = "";
            forever.Networking.Assets.NetAssetDataSet assets = result.Assets;
            AssetPreviewResolver.ReplaceCatalog("buildables", assets.Assets);
            // The event is raised inside the lock, so subscribers run while holding BuildableGate.
            OnBuildableAssetsReceived?.Invoke(assets);
        }
    }

    private static void HandleInventoryItemsPacket(NetworkPacket packet)
    {
        forever.Networking.Inventory.NetInventoryItems netInventoryItems = UnitySerializer.Deserialize<forever.Networking.Inventory.NetInventoryItems>(packet.PacketData);

        OnInventoryDataReceived?.Invoke(netInventoryItems);
    }

    private static void HandleInventoryItemCreatedResponsePacket(NetworkPacket packet)
    {
        forever.Networking.Inventory.NetInventoryItems netInventoryItems = UnitySerializer.Deserialize<forever.Networking.Inventory.NetInventoryItems>(packet.PacketData);
        // Items is accessed without a null check here. A payload with no item list would throw
        // before any event is raised.
        UnityLogger.Info(string.Format("[NetworkClientPacketHandler] HandleInventoryItemCreatedResponsePacket(containerId:{0}, items.Count:{1})", netInventoryItems.containerId, netInventoryItems.Items.Count));

        // One event is raised per item. Guid.Parse throws FormatException on a malformed
        // containerId or entityId, which stops the loop; items already raised stay delivered. The
        // container id is re-parsed on every iteration.
        for (int idx = 0; idx < netInventoryItems.Items.Count; idx++)
        {
            UnityLogger.Info(string.Format("[NetworkClientPacketHandler] Fire OnInventoryItemDataReceived (containerId:{0}, entryNo:{1})", netInventoryItems.containerId, netInventoryItems.Items[idx].entryNo));
            OnInventoryItemDataReceived?.Invoke(new forever.Inventory.InventoryItem
            {
                ContainerId = Guid.Parse(netInventoryItems.containerId),
                EntryNo = netInventoryItems.Items[idx].entryNo,
                EntityType = netInventoryItems.Items[idx].entityType,
                EntityId = Guid.Parse(netInventoryItems.Items[idx].entityId),
                ItemName = netInventoryItems.Items[idx].itemName,
                Quantity = netInventoryItems.Items[idx].Quantity,
                ETag = netInventoryItems.Items[idx].Etag,
            });
        }
    }

    public delegate void ReceiveChunkMeshData(ChunkMeshData chunkMeshData);
    public static event ReceiveChunkMeshData OnChunkMeshDataReceived;

    private static void HandleChunkPacket(NetworkPacket packet)
    {
        // The success flag separates a failed deserialization from a successful one. Only
        // exceptions from Deserialize are caught and logged. An exception from a subscriber is
        // outside the try and propagates to the caller.
        ChunkMeshData chunkMeshData = null;
        bool success = false;

        UnityLogger.Verbose("[NetworkClientPacketHandler] ChunkMeshDataSerializer.Deserialize(data) received " + packet.PacketData.Length + " bytes.");

        try
        {
            chunkMeshData = UnitySerializer.Deserialize<ChunkMeshData>(packet.PacketData);

            success = true;
        }
        catch (Exception ex)
        {
            UnityLogger.Error("[NetworkClientPacketHandler] ChunkMeshDataSerializer.Deserialize(data) FAILED");
            UnityLogger.Exception(ex, null);
        }

        if (success)
        {
            OnChunkMeshDataReceived?.Invoke(chunkMeshData);
        }
    }

    public delegate void ReceiveWorldParameters(forever.Terrain.WorldParameters parameters);
    public static event ReceiveWorldParameters OnWorldParametersReceived;

    public delegate void ReceiveWorldTime(forever.Terrain.WorldClock clock);
    public static event ReceiveWorldTime OnWorldTimeReceived;

    public delegate void ReceiveResourceDeltas(
        long serverNow,
        bool replaceAll,
        List<forever.Terrain.VegetationDeltaCodec.Entry> entries,
        forever.Terrain.VegetationDeltaCodec.ClockDomain clockDomain);
    public static event ReceiveResourceDeltas OnResourceDeltasReceived;

    private static void HandleWorldParametersPacket(NetworkPacket packet)
    {
        // The binary body supplies the parameters. The terrain details come from the packet's
        // separate TerrainDetailsJson and TerrainDetailsHash fields and are attached before
        // subscribers see the result.
        forever.Terrain.WorldParameters parameters = forever.Terrain.WorldParameters.FromBytes(packet.PacketData);
        parameters.TerrainDetails = forever.Terrain.TerrainDetailsDocument.Parse(
            packet.TerrainDetailsJson, packet.TerrainDetailsHash);
        UnityLogger.Info(string.Format("[NetworkClientPacketHandler] World parameters received: {0}", parameters));
        OnWorldParametersReceived?.Invoke(parameters);
    }

    private static void HandlePlayerSettingsPacket(NetworkPacket packet)
    {
        try
        {
            // The payload is decoded as UTF-8 text. Any exception from applying it is logged and
            // swallowed, so a bad settings packet does not interrupt dispatch of later packets.
            GameSettings.ApplyServerSettings(System.Text.Encoding.UTF8.GetString(packet.PacketData));
        }
        catch (Exception ex)
        {
            UnityLogger.Error("[NetworkClientPacketHandler] server player settings rejected; prediction uses the local file");
            UnityLogger.Exception(ex, null);
        }
    }

    private static void HandleWorldTimePacket(NetworkPacket packet)
    {
        forever.Terrain.WorldClock clock = forever.Terrain.WorldClock.FromBytes(packet.PacketData);
        UnityLogger.Verbose(string.Format("[NetworkClientPacketHandler] World time received: {0}", clock));
        OnWorldTimeReceived?.Invoke(clock);
    }

    private static void HandleResourceDeltasPacket(NetworkPacket packet)
    {
        // Decode fills this list and sets the out values. replaceAll is passed on so subscribers
        // can tell a full set from an incremental one.
        var entries = new List<forever.Terrain.VegetationDeltaCodec.Entry>();
        long serverNow;
        bool replaceAll;
        forever.Terrain.VegetationDeltaCodec.ClockDomain clockDomain;
        forever.Terrain.VegetationDeltaCodec.Decode(
            packet.PacketData, out serverNow, out replaceAll, entries, out clockDomain);
        UnityLogger.Verbose(string.Format(
            "[NetworkClientPacketHandler] Resource deltas received: {0} (replaceAll={1})",
            entries.Count,
            replaceAll));
        OnResourceDeltasReceived?.Invoke(serverNow, replaceAll, entries, clockDomain);
    }

    public delegate void ChunksUnloaded(string[] chunkIds);
    public static event ChunksUnloaded OnChunksUnloaded;

    private static void HandleChunkUnloadPacket(NetworkPacket packet)
    {
        // Chunk ids are newline separated. RemoveEmptyEntries drops blank lines, so "a\n\nb\n"
        // yields two ids. An empty payload yields an empty array, and the event is still raised
        // with it.
        string[] split_chunkids = UnitySerializer.ToSString(packet.PacketData).Split('\n', System.StringSplitOptions.RemoveEmptyEntries);
        OnChunksUnloaded?.Invoke(split_chunkids);
    }

    private static void HandleChatPacket(NetworkPacket packet)
    {
        string message = UnitySerializer.ToSString(packet.PacketData);
        // The exact text "ok" is a server acknowledgement. It is logged and kept out of chat.
        // Every other message goes to SettlementPanel.Observe first and is then added to chat.
        if (message == "ok")
        {
            UnityLogger.Info("[Chat] server reply ok (not shown in chat)");
            return;
        }
        SettlementPanel.Observe(message);
        SimpleChatHandler.AddMessage(message);
    }
}
