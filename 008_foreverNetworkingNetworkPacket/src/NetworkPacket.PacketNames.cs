namespace forever.Networking.NetworkPacket
{
    /// <summary>
    /// Client names for PacketType numbers, as int constants because the client assigns them to
    /// NetworkPacket.PacketType without a cast.
    /// </summary>
    public static class NetworkPacketType
    {
        public const int INPUT = (int)PacketType.InputPayload;
        public const int InventoryContainerData = (int)PacketType.InventoryItems;
        public const int BuildingStructureIntent = (int)PacketType.CraftIntent;
        public const int BuildingResultAck = (int)PacketType.CraftIntentAck;
    }

    /// <summary>
    /// Packet types the client test automation observes.
    /// </summary>
    public static class Packets
    {
        public const int ChatMessage = (int)PacketType.Chat;
        public const int TerrainEcologyData = (int)PacketType.Chunk;
        public const int EntityMoved = (int)PacketType.StatePayload;
        public const int NpcUpdate = (int)PacketType.NetEntities;
        public const int TerrainChunkUnload = (int)PacketType.ChunkUnload;
        public const int StateSync = (int)PacketType.StateSync;
        public const int ServerStopping = (int)PacketType.ShardStale;
    }
}
