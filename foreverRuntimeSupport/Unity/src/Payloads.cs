using UnityEngine;

namespace forever.RuntimeSupport
{
    /// <summary>
    /// One sampled movement input as the client holds it: 001's SInputPayload with the camera
    /// rotation as a Unity quaternion. UnitySerializer puts it on the wire as SInputPayload.
    /// </summary>
    public class InputPayload
    {
        public int tick;
        public float MoveAxisForward;
        public float MoveAxisRight;
        public Quaternion CameraRotation = Quaternion.identity;
        public bool JumpDown;
        public bool CrouchDown;
        public bool CrouchUp;
        public bool RollDown;
        public bool ProneDown;
    }

    /// <summary>
    /// The server's authoritative state of the local character: 001's SStatePayload with Unity
    /// vectors (UnitySerializer.ToStatePayload).
    /// </summary>
    public class StatePayload
    {
        public int tick;
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 velocity;
        public bool flying;
        public int posture;
        public float rollRemaining;
        public float rollCooldown;
        public bool crouchHeld;
        public int workAction;
        public byte[] movementState;
    }
}
