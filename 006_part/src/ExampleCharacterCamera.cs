using System.Collections.Generic;
using UnityEngine;

namespace KinematicCharacterController.Examples
{
    /// <summary>
    /// The project's orbit camera round the character's follow point on a round planet. Look input
    /// turns PlanarDirection about the up and tilts the view, the wheel zooms (distance 0 is first
    /// person), and scenery between the follow point and the camera pulls it in. In third person the
    /// delayed follow lets the character move a deadzone away, and the planet's up turn under it,
    /// before the camera smoothly catches up, so small steps do not shake the view.
    /// </summary>
    public class ExampleCharacterCamera : MonoBehaviour
    {
        private const float MaxVerticalAngle = 89f;
        /// <summary>Degrees per unit of look input.</summary>
        private const float RotationSpeed = 1f;
        /// <summary>Metres per unit of wheel input; one wheel notch reads 0.1.</summary>
        private const float ZoomSpeed = 10f;
        /// <summary>Gap kept to an obstruction so the near plane does not cut into it.</summary>
        private const float ObstructionMargin = 0.2f;
        /// <summary>Rate (1/s) at which the camera moves back out once the view is free.</summary>
        private const float DistanceSharpness = 10f;
        /// <summary>Angle between the shown and the character's up that counts as the up having moved.</summary>
        private const float RotationDeadzone = 0.5f;
        /// <summary>A running follow stops this close to the character's point and up.</summary>
        private const float CaughtUpDistance = 0.05f, CaughtUpDegrees = 0.05f;

        public Camera Camera;
        public Transform Transform { get; private set; }
        /// <summary>Horizontal look direction; bots and probes set it directly.</summary>
        public Vector3 PlanarDirection { get; set; }
        public float MaxDistance = 10f, DefaultDistance = 6f, TargetDistance;
        /// <summary>Delayed follow: metres the character may move, then seconds of delay and smoothing.</summary>
        public float FollowDeadzone, FollowDelay, FollowSmoothTime, RotationDelay, RotationSmoothTime;
        public bool DelayedThirdPersonFollow;
        /// <summary>Read by InputClient, which turns PlanarDirection with a carrying PhysicsMover.</summary>
        public bool RotateWithPhysicsMover;
        /// <summary>The character's own colliders, which never obstruct the view.</summary>
        public List<Collider> IgnoredColliders = new List<Collider>();

        private Transform followTransform;
        private Vector3 followPosition;
        private Vector3 followUp = Vector3.up;
        private float verticalAngle, currentDistance, followWait, rotationWait;
        private bool following, rotating;

        private void Awake()
        {
            Transform = transform;
            TargetDistance = currentDistance = DefaultDistance;
            PlanarDirection = Vector3.forward;
        }

        public void SetFollowTransform(Transform t)
        {
            followTransform = t;
            PlanarDirection = t.forward;
            ResetDelayedFollow();
        }

        /// <summary>Puts the followed point and up back on the character at once (teleport, settings change).</summary>
        public void ResetDelayedFollow()
        {
            if (followTransform != null)
            {
                followPosition = followTransform.position;
                followUp = followTransform.up;
            }
            following = rotating = false;
            followWait = rotationWait = 0f;
        }

        /// <summary>
        /// One camera frame: zoomInput is the (already negated) wheel, positive zooms out;
        /// rotationInput.x turns about the up and rotationInput.y tilts, in look-input units.
        /// </summary>
        public void UpdateWithInput(float deltaTime, float zoomInput, Vector3 rotationInput)
        {
            if (followTransform == null)
            {
                return;
            }

            Vector3 previousUp = followUp;
            Vector3 targetPosition = followTransform.position;
            Vector3 targetUp = followTransform.up;
            if (DelayedThirdPersonFollow && TargetDistance > 0f)
            {
                float gap = Vector3.Distance(followPosition, targetPosition);
                followPosition = Vector3.Lerp(followPosition, targetPosition, DelayedBlend(gap > FollowDeadzone,
                    gap < CaughtUpDistance, FollowDelay, FollowSmoothTime, ref followWait, ref following, deltaTime));
                float angle = Vector3.Angle(followUp, targetUp);
                followUp = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(followUp, targetUp), DelayedBlend(angle > RotationDeadzone,
                    angle < CaughtUpDegrees, RotationDelay, RotationSmoothTime, ref rotationWait, ref rotating, deltaTime)) * followUp;
            }
            else
            {
                ResetDelayedFollow();
            }

            // The look direction turns with the up, then by the input, and stays horizontal.
            Vector3 planar = Quaternion.AngleAxis(rotationInput.x * RotationSpeed, followUp) *
                (Quaternion.FromToRotation(previousUp, followUp) * PlanarDirection);
            planar = Vector3.ProjectOnPlane(planar, followUp);
            PlanarDirection = planar.sqrMagnitude > 0f ? planar.normalized : Vector3.ProjectOnPlane(followTransform.forward, followUp).normalized;
            verticalAngle = Mathf.Clamp(verticalAngle - rotationInput.y * RotationSpeed, -MaxVerticalAngle, MaxVerticalAngle);
            TargetDistance = Mathf.Clamp(TargetDistance + zoomInput * ZoomSpeed, 0f, MaxDistance);

            Quaternion rotation = Quaternion.LookRotation(PlanarDirection, followUp) * Quaternion.Euler(verticalAngle, 0f, 0f);
            Vector3 back = rotation * Vector3.back;
            // An obstruction pulls the camera in at once; it moves back out smoothly.
            float distance = ObstructedDistance(followPosition, back, TargetDistance);
            currentDistance = distance < currentDistance
                ? distance
                : Mathf.Lerp(currentDistance, distance, 1f - Mathf.Exp(-DistanceSharpness * deltaTime));
            Transform.SetPositionAndRotation(followPosition + back * currentDistance, rotation);
        }

        /// <summary>The floating origin moved the world by -delta; the camera and its followed point move along.</summary>
        public void ShiftOrigin(Vector3 delta)
        {
            followPosition -= delta;
            Transform.position -= delta;
        }

        /// <summary>
        /// Shared by the followed point and up: once the target has been off for delay seconds a
        /// follow runs until it has caught up. Returns this frame's share of the gap to close.
        /// </summary>
        private static float DelayedBlend(bool off, bool caughtUp, float delay, float smoothTime,
            ref float wait, ref bool active, float deltaTime)
        {
            if (active && caughtUp)
            {
                active = false;
                wait = 0f;
            }
            else if (!active)
            {
                wait = off ? wait + deltaTime : 0f;
                active = off && wait >= delay;
            }
            if (!active)
            {
                return 0f;
            }
            return smoothTime > 0f ? 1f - Mathf.Exp(-deltaTime / smoothTime) : 1f;
        }

        /// <summary>Distance the view reaches from origin along direction before a collider the camera does not ignore.</summary>
        private float ObstructedDistance(Vector3 origin, Vector3 direction, float distance)
        {
            if (distance <= 0f)
            {
                return 0f;
            }

            float reach = distance;
            // RaycastAll does not order its hits, so the nearest one is searched.
            foreach (RaycastHit hit in Physics.RaycastAll(origin, direction, distance + ObstructionMargin,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                if (!IgnoredColliders.Contains(hit.collider))
                {
                    reach = Mathf.Min(reach, Mathf.Max(0f, hit.distance - ObstructionMargin));
                }
            }
            return reach;
        }
    }
}
