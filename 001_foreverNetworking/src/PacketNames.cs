using forever.Networking.NetworkPacket;

namespace forever.Networking
{
    /// <summary>
    /// Client names for PacketFlags values; the client casts them to byte.
    /// </summary>
    public enum NetworkPacketFlags
    {
        reliable = (int)PacketFlags.Reliable,
        first = (int)PacketFlags.TransactionBegin,
        final = (int)PacketFlags.TransactionEnd
    }

    /// <summary>
    /// Client names for PacketType numbers, used by the live test automation.
    /// </summary>
    public static class PacketTypes
    {
        public const int Log = (int)PacketType.Chat;
        public const int TrySpawnObject = (int)PacketType.SpawnObject;
        public const int DespawnGameObject = (int)PacketType.DeSpawnObject;
        public const int AddInventoryItems = (int)PacketType.InventoryItems;
        public const int BuildableAssets = (int)PacketType.BuildableAssets;
    }
}
