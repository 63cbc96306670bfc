using System.IO;
using forever.Networking.Types;
using forever.RuntimeSupport;
using ProtoBuf;
using UnityEngine;

namespace forever.Networking.Serializers
{
    /// <summary>
    /// protobuf-net encoding of packet payloads, as the networking parts encode them, and the
    /// conversions between the wire types (SVector3, SQuaternion, SInputPayload, SStatePayload)
    /// and the Unity types the client works with.
    /// </summary>
    public static class UnitySerializer
    {
        public static byte[] Serialize<T>(T value)
        {
            using var stream = new MemoryStream();
            Serializer.Serialize(stream, value);
            return stream.ToArray();
        }

        /// <summary>The input goes on the wire as 001's SInputPayload.</summary>
        public static byte[] Serialize(InputPayload input) => Serialize(new SInputPayload
        {
            Tick = input.tick,
            moveAxisForward = input.MoveAxisForward,
            moveAxisRight = input.MoveAxisRight,
            cameraRotation = ToSQuaternion(input.CameraRotation),
            jumpDown = input.JumpDown,
            crouchDown = input.CrouchDown,
            crouchUp = input.CrouchUp,
            rollDown = input.RollDown,
            proneDown = input.ProneDown
        });

        public static T Deserialize<T>(byte[] data)
        {
            using var stream = new MemoryStream(data ?? System.Array.Empty<byte>());
            return Serializer.Deserialize<T>(stream);
        }

        /// <summary>A string payload (chat lines, server replies, the server hello).</summary>
        public static string ToSString(this byte[] data) => Deserialize<string>(data) ?? "";

        public static Vector3 ToVector3(byte[] data) => ToVector3(Deserialize<SVector3>(data));

        public static Vector3 ToVector3(SVector3 value) => value == null ? Vector3.zero : new Vector3(value.X, value.Y, value.Z);

        public static Quaternion ToQuaternion(SQuaternion value)
            => value == null ? Quaternion.identity : new Quaternion(value.X, value.Y, value.Z, value.W);

        public static SVector3 ToSVector3(Vector3 value) => new SVector3 { X = value.x, Y = value.y, Z = value.z };

        public static SQuaternion ToSQuaternion(Quaternion value) => new SQuaternion { X = value.x, Y = value.y, Z = value.z, W = value.w };

        /// <summary>The server's state on the wire (SStatePayload) as the client's StatePayload.</summary>
        public static StatePayload ToStatePayload(SStatePayload state) => new StatePayload
        {
            tick = state.Tick,
            position = ToVector3(state.Position),
            rotation = ToQuaternion(state.Rotation),
            velocity = ToVector3(state.Velocity),
            flying = state.Flying,
            posture = state.Posture,
            rollRemaining = state.rollRemaining,
            rollCooldown = state.rollCooldown,
            crouchHeld = state.crouchHeld,
            workAction = state.workAction,
            movementState = state.movementState
        };
    }
}
