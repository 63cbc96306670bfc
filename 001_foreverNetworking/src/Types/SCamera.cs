/*
 * Protobuf-net float messages: SColor holds r, g, b and a for ChunkMeshData colors, and
 * SQuaternion holds x, y, z and w for the rotations in SInputPayload and SStatePayload.
 */
using ProtoBuf;

namespace forever.Networking.Types
{
    [ProtoContract]
    public class SColor : IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing) => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        /// <summary>
        /// Channels are plain floats, and no range is enforced here.
        /// </summary>
        [ProtoMember(1, Name = @"r")]
        public float R { get; set; }

        [ProtoMember(2, Name = @"g")]
        public float G { get; set; }

        [ProtoMember(3, Name = @"b")]
        public float B { get; set; }

        [ProtoMember(4, Name = @"a")]
        public float A { get; set; }
    }

    [ProtoContract]
    public class SQuaternion : IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing) => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        /// <summary>
        /// Components equal to 0 are not written, and a receiver reads them back as 0.
        /// </summary>
        [ProtoMember(1, Name = @"x")]
        public float X { get; set; }

        [ProtoMember(2, Name = @"y")]
        public float Y { get; set; }

        [ProtoMember(3, Name = @"z")]
        public float Z { get; set; }

        [ProtoMember(4, Name = @"w")]
        public float W { get; set; }
    }
}
