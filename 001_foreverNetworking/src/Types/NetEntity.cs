/*
 * Protobuf-net messages for entities. NetEntityDataSet groups NetEntityData records, and
 * NetEntityProperty carries one tick-stamped typed value. SVector2 and SVector3 are float vectors
 * used by ChunkMeshData and the movement payloads. Each keeps unknown fields through IExtensible.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace forever.Networking.Types
{

    [ProtoContract]
    public class NetEntityDataSet : IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing) => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        /// <summary>
        /// Get-only and initialized empty, so decoded entities are added to this list.
        /// </summary>
        [ProtoMember(1, Name = @"entities")]
        public List<NetEntityData> Entities { get; } = new List<NetEntityData>();
    }

    [ProtoContract]
    public class NetEntityProperty : IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing) => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        /// <summary>
        /// Fields equal to their defaults (0, or an empty Svalue) are not written, so a receiver
        /// cannot tell a zero Fvalue from an absent one.
        /// </summary>
        [ProtoMember(1, Name = @"tick")]
        public int Tick { get; set; }
        [ProtoMember(2, Name = @"type")]
        public int Type { get; set; }
        [ProtoMember(3, Name = @"id")]
        public int Id { get; set; }
        [ProtoMember(4, Name = @"fvalue")]
        public float Fvalue { get; set; }
        [ProtoMember(5, Name = @"svalue")]
        [System.ComponentModel.DefaultValue("")]
        public string Svalue { get; set; } = "";
    }

    [ProtoContract]
    public class SVector2 : IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing) => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        /// <summary>
        /// Components equal to 0 are omitted on the wire and read back as 0.
        /// </summary>
        [ProtoMember(1, Name = @"x")]
        public float X { get; set; }

        [ProtoMember(2, Name = @"y")]
        public float Y { get; set; }
    }
    [ProtoContract]
    public class SVector3 : IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing) => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        [ProtoMember(1, Name = @"x")]
        public float X { get; set; }

        [ProtoMember(2, Name = @"y")]
        public float Y { get; set; }

        [ProtoMember(3, Name = @"z")]
        public float Z { get; set; }
    }
}
