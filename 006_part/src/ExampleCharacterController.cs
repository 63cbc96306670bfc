using forever.Movement;
using forever.RuntimeSupport;
using forever.Terrain.Unity;
using UnityEngine;

namespace KinematicCharacterController.Examples
{
    /// <summary>
    /// The project's copy of the asset's example controller. It never simulates: the KCC system
    /// runs with AutoSimulation off and forever.Movement predicts each tick, so this only shows a
    /// predicted MovementState on the motor, the capsule and the mesh, and keeps the tuning values
    /// the HUD and the animation read. NPC and remote bodies carry it only as a spawn-time holder.
    /// </summary>
    public class ExampleCharacterController : MonoBehaviour
    {
        /// <summary>The movement contract has no crouch height; a crouch halves the standing capsule.</summary>
        private const float CrouchHeightFactor = 0.5f;
        /// <summary>Surface speed (m/s) above which a prone body crawls rather than lies still.</summary>
        private const float CrawlSpeed = 0.1f;

        public KinematicCharacterMotor Motor;
        /// <summary>Points to the planet core from the last shown position.</summary>
        public Vector3 Gravity = new Vector3(0, -30f, 0);
        /// <summary>Set by the spawners; the rotation itself comes with each presented state.</summary>
        public BonusOrientationMethod BonusOrientationMethod = BonusOrientationMethod.None;
        public float MaxStableMoveSpeed = 10f, MaxAirMoveSpeed = 15f, JumpUpSpeed = 10f, CrouchedSpeedFactor = 0.5f;
        public float RollSpeed, RollDuration, RollCooldown, RollRecoveryDuration, ProneCapsuleHeight, ProneSpeedFactor, SwimSpeed, SwimSharpness;
        public float RollRemaining { get; private set; }
        public bool Rolling { get; private set; }
        public bool Swimming { get; private set; }
        /// <summary>Free flight: the Jump posture of the movement state.</summary>
        public bool Flying { get; private set; }
        /// <summary>Top speed of the shown posture relative to MaxStableMoveSpeed.</summary>
        public float MoveSpeedFactor { get; private set; } = 1f;
        /// <summary>Shrinks the mesh with the capsule; off when an animator shows the posture.</summary>
        public bool ScaleMeshWhenCrouched = true;
        public Transform MeshRoot;
        public Transform CameraFollowPoint;
        public CharacterMotionSnapshot MotionSnapshot { get; private set; }

        private float standRadius, standHeight, standCenter, shownHeight;
        private int jumpSequence;

        /// <summary>
        /// Shows one predicted state: the pose (planet coordinates brought into the floating
        /// origin's frame), velocity and grounding on the motor, the posture capsule, and the motion
        /// the animation reads. snap places the pose without interpolating from the tick's start.
        /// </summary>
        public void PresentMovement(MovementState state, Quaternion rotation, bool snap)
        {
            Vector3 up = state.Position.Normalized().ToVector3();
            bool wasGrounded = Motor.GroundingStatus.IsStableOnGround;
            Motor.SetPositionAndRotation(FloatingOrigin.ToLocal(state.Position), rotation, snap);
            Motor.BaseVelocity = state.Velocity.ToVector3();
            Motor.GroundingStatus.IsStableOnGround = Motor.GroundingStatus.FoundAnyGround = state.Grounded;
            Motor.GroundingStatus.GroundNormal = up;
            Gravity = -up * Gravity.magnitude;

            RollRemaining = state.RollRemaining;
            Rolling = state.RollRemaining > 0f;
            Swimming = state.Swimming;
            Flying = state.Posture == CharacterPosture.Jump;
            MoveSpeedFactor = state.Posture switch
            {
                CharacterPosture.Crouched => CrouchedSpeedFactor,
                CharacterPosture.Prone => ProneSpeedFactor,
                CharacterPosture.Swim => SwimSpeed / MaxStableMoveSpeed,
                CharacterPosture.Jump => MaxAirMoveSpeed / MaxStableMoveSpeed,
                _ => 1f
            };
            ApplyPostureHeight(state.Posture);

            float radialSpeed = Vector3.Dot(Motor.BaseVelocity, up);
            // A jump leaves the ground rising. Walking off a ledge, entering water or flight, and a
            // snapped pose are no jumps.
            if (!snap && wasGrounded && !state.Grounded && !Swimming && !Flying && radialSpeed > 0f)
            {
                jumpSequence = (jumpSequence + 1) & 0xFF;
            }
            bool crawling = state.Posture == CharacterPosture.Prone &&
                (Motor.BaseVelocity - up * radialSpeed).sqrMagnitude > CrawlSpeed * CrawlSpeed;
            MotionSnapshot = new CharacterMotionSnapshot(crawling ? CharacterPosture.Crawling : state.Posture,
                state.Grounded, Rolling, jumpSequence);
        }

        /// <summary>
        /// Takes the movement values of a settings document (the server's, or a movement preview)
        /// through the predictor's own fail-closed codec, so the HUD, the capsule and the roll
        /// animation match the movement being shown. The crouch factor is the contract's fixed one.
        /// </summary>
        public void ApplyMovementTuning(string json)
        {
            MovementSettings settings = MovementSettingsCodec.Parse(json);
            MaxStableMoveSpeed = (float)settings.MaxGroundSpeed;
            MaxAirMoveSpeed = (float)settings.MaxAirSpeed;
            JumpUpSpeed = (float)settings.JumpSpeed;
            Gravity = Gravity.normalized * (float)settings.Gravity;
            CrouchedSpeedFactor = settings.CrouchSpeedFactor;
            RollSpeed = settings.RollSpeed;
            RollDuration = settings.RollDuration;
            RollCooldown = settings.RollCooldown;
            RollRecoveryDuration = settings.RollRecoveryDuration;
            ProneSpeedFactor = settings.ProneSpeedFactor;
            SwimSpeed = settings.SwimSpeed;
            SwimSharpness = settings.SwimSharpness;
            // The solver has no use for the prone height, so the codec does not carry it.
            ProneCapsuleHeight = MotionTuning.Read(json)["ProneCapsuleHeight"];
        }

        /// <summary>
        /// Crouching and lying down shrink the capsule the spawner gave the standing body, scaled
        /// about the character's origin (the feet the prediction places), and the mesh with it.
        /// </summary>
        private void ApplyPostureHeight(CharacterPosture posture)
        {
            if (standHeight <= 0f)
            {
                CapsuleCollider capsule = Motor.Capsule;
                standRadius = capsule.radius;
                standHeight = shownHeight = capsule.height;
                standCenter = capsule.center.y;
            }

            float height = posture == CharacterPosture.Crouched ? standHeight * CrouchHeightFactor
                : posture == CharacterPosture.Prone ? ProneCapsuleHeight : standHeight;
            float scale = height / standHeight;
            if (height != shownHeight)
            {
                Motor.SetCapsuleDimensions(Mathf.Min(standRadius, height * 0.5f), height, standCenter * scale);
                shownHeight = height;
            }
            if (MeshRoot != null)
            {
                MeshRoot.localScale = new Vector3(1f, ScaleMeshWhenCrouched ? scale : 1f, 1f);
            }
        }
    }
}
