/*
 * Per-tick movement input: a tick number, forward and right axis values, a camera forward vector,
 * and jump, crouch press and release, prone and roll flags.
 */
using forever.Terrain;

namespace forever.Movement
{
    public struct MovementInput
    {
        public long Tick;
        public float Forward;
        public float Right;
        public Vec3d CameraForward;
        public bool Jump;
        public bool CrouchPressed;
        public bool CrouchReleased;
        public bool Prone;
        public bool Roll;
    }
}
