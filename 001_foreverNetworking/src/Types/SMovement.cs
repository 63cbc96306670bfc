/*
 * Protobuf-net payloads for movement. SInputPayload carries one tick's axis input, camera rotation
 * and button flags. SStatePayload carries position, rotation, velocity, posture, roll timers and
 * related state for a tick number. Both keep unknown fields through IExtensible.
 */
using ProtoBuf;

namespace forever.Networking.Types
{
    [ProtoContract]
    public class SInputPayload : IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing) => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        [ProtoMember(1, Name = @"tick")]
        public int Tick { get; set; }

        [ProtoMember(2)]
        public float moveAxisForward { get; set; }

        [ProtoMember(3)]
        public float moveAxisRight { get; set; }

        /// <summary>
        /// This nested message has no initializer, so it stays null until set, and also after
        /// decoding a payload that omitted it.
        /// </summary>
        [ProtoMember(4)]
        public SQuaternion cameraRotation { get; set; }

        /// <summary>
        /// Each flag is sent only when true, since false is the default and is not written.
        /// </summary>
        [ProtoMember(5)]
        public bool jumpDown { get; set; }

        [ProtoMember(6)]
        public bool crouchDown { get; set; }

        [ProtoMember(7)]
        public bool crouchUp { get; set; }

        [ProtoMember(8)]
        public bool rollDown { get; set; }

        [ProtoMember(9)]
        public bool proneDown { get; set; }
    }

    [ProtoContract]
    public class SStatePayload : IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing) => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        [ProtoMember(1, Name = @"tick")]
        public int Tick { get; set; }

        /// <summary>
        /// A null position, rotation or velocity is simply not sent.
        /// </summary>
        [ProtoMember(2, Name = @"position")]
        public SVector3 Position { get; set; }

        [ProtoMember(3, Name = @"rotation")]
        public SQuaternion Rotation { get; set; }

        [ProtoMember(4, Name = @"velocity")]
        public SVector3 Velocity { get; set; }

        [ProtoMember(5, Name = @"flying")]
        public bool Flying { get; set; }

        [ProtoMember(6, Name = @"posture")]
        public int Posture { get; set; }

        [ProtoMember(7)]
        public float rollRemaining { get; set; }

        [ProtoMember(8)]
        public float rollCooldown { get; set; }

        [ProtoMember(9)]
        public bool crouchHeld { get; set; }

        [ProtoMember(10)]
        public int workAction { get; set; }

        /// <summary>
        /// Raw bytes carried as-is, with no structure defined by this contract.
        /// </summary>
        [ProtoMember(11)]
        public byte[] movementState { get; set; }
    }
}
