// SKELETON
using forever.Movement;
using forever.RuntimeSupport;
using UnityEngine;

namespace KinematicCharacterController.Examples
{
    public class ExampleCharacterController : MonoBehaviour
    {
        public KinematicCharacterMotor Motor;
        public Vector3 Gravity = new Vector3(0, -30f, 0);
        public BonusOrientationMethod BonusOrientationMethod = BonusOrientationMethod.None;
        public float MaxStableMoveSpeed = 10f, MaxAirMoveSpeed = 15f, JumpUpSpeed = 10f, CrouchedSpeedFactor = 0.5f;
        public float RollSpeed, RollDuration, RollCooldown, RollRecoveryDuration, ProneCapsuleHeight, ProneSpeedFactor, SwimSpeed, SwimSharpness;
        public float RollRemaining { get; private set; }
        public bool Rolling { get; private set; }
        public bool Swimming { get; private set; }
        public bool Flying { get; private set; }
        public float MoveSpeedFactor { get; private set; } = 1f;
        public bool ScaleMeshWhenCrouched = true;
        public Transform MeshRoot;
        public Transform CameraFollowPoint;
        public CharacterMotionSnapshot MotionSnapshot { get; private set; }
        public void PresentMovement(MovementState state, Quaternion rotation, bool snap) { }
        public void ApplyMovementTuning(string json) { }
    }
}
