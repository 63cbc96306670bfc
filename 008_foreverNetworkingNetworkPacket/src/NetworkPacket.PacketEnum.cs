using System;

namespace forever.Networking.NetworkPacket
{
    /// <summary>
    /// Values travel as the int in NetworkPacket.PacketType. Existing numbers must keep their
    /// meaning, and new types need unused numbers.
    /// </summary>
    public enum PacketType
    {
        Init = 0,
        Chat = 1,
        RandomPosition = 2,
        Chunk = 3,
        AssetBundle = 4,
        InputPayload = 5,
        StatePayload = 6,
        SpawnObject = 7,
        SpawnPlayer = 8,
        SpawnNpc = 9,
        NetEntities = 10,
        DestroyWorldEntity = 11,
        DeSpawnObject = 12,
        DeSpawnPlayer = 13,
        DeSpawnNpc = 14,
        InventoryItems = 15,
        GmAddItemToInventoryMy = 16,
        InventoryItemCreatedResponse = 17,
        BuildableAssets = 18,
        ChunkUnload = 19,
        WorldParameters = 20,
        WorldTime = 21,
        ResourceDeltas = 22,
        Teleport = 23,
        SettlementView = 24,
        GoapDashboard = 25,
        GoapInspect = 26,
        Permissions = 27,
        ServerPerf = 28,
        ClientKpi = 29,
        VersionMismatch = 30,
        NpcTalk = 31,
        PlaceBlueprint = 32,
        DeliverToSite = 33,
        MtuProbe = 34,
        MtuReport = 35,
        BotCommand = 36,
        Login = 37,
        LoginResult = 38,
        PlayerSettings = 39,
        SettingsManifest = 40,
        SettingsRequest = 41,
        SettingsDocuments = 42,
        SettingsUpload = 43,
        SettingsAck = 44,
        ExplorationState = 45,
        ExplorationReveal = 46,
        FeedbackSubmit = 47,
        FeedbackResult = 48,
        Logout = 49,
        GlobeRequest = 50,
        GlobeSnapshot = 51,
        FeedbackHistoryRequest = 52,
        FeedbackHistoryResponse = 53,
        CharacterSound = 56,
        CraftStatusRequest = 60,
        CraftStatus = 61,
        EquipmentRequest = 62,
        EquipmentResponse = 63,
        CraftRequest = 64,
        CraftResponse = 65,
        ItemAssetMetadataRequest = 66,
        ItemAssetMetadata = 67,
        PlantResource = 68,
        StateSync = 69,
        StateResyncRequest = 70,
        ShardStale = 71,
        EquipmentStatusRequest = 72,
        BuildingRequest = 73,
        BuildingResult = 74,
        BuildingAccessQuery = 75,
        BuildingAccessPage = 76,
        BuildingAck = 77,
        CraftIntent = 78,
        CraftIntentResult = 79,
        CraftIntentAck = 80,
        BuildingResultDetail = 81,
    }

    /// <summary>
    /// Stored in NetworkPacket.Flags and tested by HasFlag, which requires every bit of the value.
    /// </summary>
    [Flags]
    public enum PacketFlags
    {
        None = 0,
        Reliable = 1,
        TransactionBegin = 2,
        TransactionEnd = 3,
        BufferRequest = 4,
        DestroyImmediate = 5
    }
}
