// SKELETON
using System.Collections.Generic;
using UnityEngine;

namespace KinematicCharacterController.Examples
{
    public class ExampleCharacterCamera : MonoBehaviour
    {
        public Camera Camera;
        public Transform Transform { get; private set; }
        public Vector3 PlanarDirection { get; set; }
        public float MaxDistance = 10f, DefaultDistance = 6f, TargetDistance;
        public float FollowDeadzone, FollowDelay, FollowSmoothTime, RotationDelay, RotationSmoothTime;
        public bool DelayedThirdPersonFollow;
        public bool RotateWithPhysicsMover;
        public List<Collider> IgnoredColliders = new List<Collider>();
        public void SetFollowTransform(Transform t) { }
        public void UpdateWithInput(float deltaTime, float zoomInput, Vector3 rotationInput) { }
        public void ResetDelayedFollow() { }
        public void ShiftOrigin(Vector3 delta) { }
    }
}
