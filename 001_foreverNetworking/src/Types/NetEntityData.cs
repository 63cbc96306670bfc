/*
 * Protobuf-net record for one world entity at a tick. It holds identity and type strings, then
 * position, rotation as four floats, scale and velocity as separate float fields 5 to 17. After
 * those come display name, body asset, appearance text, a double sample time and an integer motion
 * state. NetEntitySegments frames these records into segments.
 */
using ProtoBuf;

namespace forever.Networking.Types
{
    [ProtoContract]
    public class NetEntityData : IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing) => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        [ProtoMember(1, Name = @"tick")]
        public int Tick { get; set; }
        [ProtoMember(2, Name = @"type")]
        public int Type { get; set; }
        [ProtoMember(3)]
        [System.ComponentModel.DefaultValue("")]
        public string worldEntityId { get; set; } = "";

        [ProtoMember(4)]
        [System.ComponentModel.DefaultValue("")]
        public string worldEntityType { get; set; } = "";

        /// <summary>
        /// Position, rotation, scale and velocity are flat floats rather than nested SVector3 or
        /// SQuaternion messages, and any component equal to 0 is left off the wire.
        /// </summary>
        [ProtoMember(5)]
        public float positionX { get; set; }

        [ProtoMember(6)]
        public float positionY { get; set; }

        [ProtoMember(7)]
        public float positionZ { get; set; }

        [ProtoMember(8)]
        public float rotationX { get; set; }

        [ProtoMember(9)]
        public float rotationY { get; set; }

        [ProtoMember(10)]
        public float rotationZ { get; set; }

        [ProtoMember(11)]
        public float rotationW { get; set; }

        [ProtoMember(12)]
        public float scaleX { get; set; }

        [ProtoMember(13)]
        public float scaleY { get; set; }

        [ProtoMember(14)]
        public float scaleZ { get; set; }

        [ProtoMember(15)]
        public float velocityX { get; set; }

        [ProtoMember(16)]
        public float velocityY { get; set; }

        [ProtoMember(17)]
        public float velocityZ { get; set; }

        [ProtoMember(18)]
        [System.ComponentModel.DefaultValue("")]
        public string displayName { get; set; } = "";

        [ProtoMember(19)]
        [System.ComponentModel.DefaultValue("")]
        public string bodyAsset { get; set; } = "";

        [ProtoMember(20)]
        [System.ComponentModel.DefaultValue("")]
        public string appearanceJson { get; set; } = "";

        /// <summary>
        /// This is a double, unlike the other numeric fields, so the time value keeps 64-bit
        /// precision.
        /// </summary>
        [ProtoMember(21)]
        public double sampleTime { get; set; }

        [ProtoMember(22)]
        public int motionState { get; set; }
    }
}
