/*
 * Defines the protobuf-net message that carries every packet: header integers, a flag bit set, the
 * raw PacketData payload and optional terrain strings, plus helpers for checking packet type and
 * flags.
 */
using ProtoBuf;
using System;
using System.ComponentModel;

namespace forever.Networking.NetworkPacket
{
    [Serializable]
    [ProtoContract]
    public class NetworkPacket : IExtensible
    {
        private IExtension __pbn__extensionData;

        /// <summary>
        /// ProtoMember numbers are the wire tags, and changing one makes already-encoded packets
        /// decode into the wrong property.
        /// </summary>
        [ProtoMember(1)]
        public int SenderId { get; set; }

        [ProtoMember(2)]
        public int SessionId { get; set; }

        [ProtoMember(3)]
        public int Tick { get; set; }

        [ProtoMember(4)]
        public int TransactionId { get; set; }

        [ProtoMember(5)]
        public int SequenceNumber { get; set; }

        [ProtoMember(6)]
        public int PacketType { get; set; }

        [ProtoMember(7)]
        public int Flags { get; set; }

        /// <summary>
        /// DefaultValue matches the "" initializer, so protobuf-net leaves empty strings off the
        /// wire and an absent field keeps "".
        /// </summary>
        [ProtoMember(8)]
        [DefaultValue("")]
        public string Description { get; set; } = "";

        [ProtoMember(9)]
        public byte[] PacketData { get; set; }

        [ProtoMember(10)]
        [DefaultValue("")]
        public string TerrainDetailsJson { get; set; } = "";

        [ProtoMember(11)]
        [DefaultValue("")]
        public string TerrainDetailsHash { get; set; } = "";

        public bool IsPacketTypeOf(PacketType type) => PacketType == (int)type;

        /// <summary>
        /// True only when every bit of flag is set: with Flags 0b0101, a flag of 0b0101 passes but
        /// 0b0111 fails.
        /// </summary>
        public bool HasFlag(PacketFlags flag) => (Flags & (int)flag) == (int)flag;

        public void AddFlag(PacketFlags flag) => SetFlag(flag, true);

        /// <summary>
        /// Clearing removes every bit of flag and leaves the other flags set.
        /// </summary>
        public void SetFlag(PacketFlags flag, bool setOrUnset)
        {
            if (setOrUnset)
                Flags |= (int)flag;
            else
                Flags &= ~(int)flag;
        }

        /// <summary>
        /// Holds fields with undeclared tags so that they survive a deserialize and re-serialize.
        /// </summary>
        IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
            Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
    }
}
