using ProtoBuf;

namespace forever.Networking.Types
{
    /// <summary>
    /// Payload of the spawn packets: which asset to place where. A Scale of 0 (absent) leaves the
    /// prefab's scale; WorldEntityId is a Guid as text.
    /// </summary>
    [ProtoContract]
    public class SpawnObjectData : IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing) => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        [ProtoMember(1)]
        public string AssetName { get; set; }

        [ProtoMember(2)]
        public NetEntityData NetEntityData { get; set; }

        [ProtoMember(3)]
        public float Scale { get; set; }

        [ProtoMember(4)]
        public float PlacementHeight { get; set; }

        [ProtoMember(5)]
        public bool IsStorage { get; set; }

        [ProtoMember(6)]
        public bool ConsumeItem { get; set; }

        [ProtoMember(7)]
        public string WorldEntityId { get; set; }

        [ProtoMember(8)]
        public string WorldEntityType { get; set; }
    }
}
