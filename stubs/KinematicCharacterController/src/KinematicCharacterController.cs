// Stand-in for the KinematicCharacterController asset: the core types as the client uses them.
// The client never lets the system simulate (AutoSimulation off; movement comes from forever.Movement
// through the project's own controller), so motors hold their pose, velocity and grounding, and the
// system keeps the interpolation bookkeeping between fixed ticks.
using System.Collections.Generic;
using UnityEngine;

namespace KinematicCharacterController
{
    public enum BonusOrientationMethod { None, TowardsGravity }

    public struct CharacterGroundingReport
    {
        public bool FoundAnyGround;
        public bool IsStableOnGround;
        public Vector3 GroundNormal;
    }

    public class KCCSettings : ScriptableObject
    {
        public bool AutoSimulation = true;
        public bool Interpolate = true;
    }

    public class KinematicCharacterMotor : MonoBehaviour
    {
        public CapsuleCollider Capsule;
        public CharacterGroundingReport GroundingStatus;
        public Vector3 BaseVelocity;
        public Rigidbody AttachedRigidbody;

        private Transform m_Transform;
        private Vector3 m_TransientPosition;
        private Quaternion m_TransientRotation = Quaternion.identity;

        public Transform Transform => m_Transform;
        public Vector3 TransientPosition => m_TransientPosition;
        public Quaternion TransientRotation => m_TransientRotation;
        public Vector3 CharacterUp => m_TransientRotation * Vector3.up;
        public Vector3 CharacterForward => m_TransientRotation * Vector3.forward;

        /// <summary>The pose at the start of the current fixed tick, where interpolation begins.</summary>
        public Vector3 InitialTickPosition { get; set; }
        public Quaternion InitialTickRotation { get; set; } = Quaternion.identity;

        private void Awake()
        {
            m_Transform = transform;
            Capsule = GetComponent<CapsuleCollider>() ?? gameObject.AddComponent<CapsuleCollider>();
            m_TransientPosition = InitialTickPosition = m_Transform.position;
            m_TransientRotation = InitialTickRotation = m_Transform.rotation;
            GroundingStatus.GroundNormal = CharacterUp;
        }

        private void OnEnable()
        {
            KinematicCharacterSystem.EnsureCreation();
            KinematicCharacterSystem.CharacterMotors.Add(this);
        }

        private void OnDisable() => KinematicCharacterSystem.CharacterMotors.Remove(this);

        public void SetCapsuleDimensions(float radius, float height, float yOffset)
        {
            Capsule.radius = radius;
            Capsule.height = Mathf.Max(height, radius * 2f);
            Capsule.center = new Vector3(0f, yOffset, 0f);
        }

        /// <summary>Moves the motor; bypassing interpolation also moves the start of the current tick.</summary>
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation, bool bypassInterpolation = true)
        {
            m_Transform.SetPositionAndRotation(position, rotation);
            m_TransientPosition = position;
            m_TransientRotation = rotation;
            if (bypassInterpolation)
            {
                InitialTickPosition = position;
                InitialTickRotation = rotation;
            }
        }

        /// <summary>The world moved by delta (floating origin): every stored position follows.</summary>
        public void ShiftOrigin(Vector3 delta)
        {
            m_TransientPosition -= delta;
            InitialTickPosition -= delta;
            m_Transform.position -= delta;
        }
    }

    /// <summary>A moving platform; nothing moves it here, so interpolation turns it by nothing.</summary>
    public class PhysicsMover : MonoBehaviour
    {
        public Quaternion RotationDeltaFromInterpolation => Quaternion.identity;
    }

    public class KinematicCharacterSystem : MonoBehaviour
    {
        private static KinematicCharacterSystem s_Instance;
        private static float s_LastTickTime, s_LastTickDelta;

        public static KCCSettings Settings;
        public static List<KinematicCharacterMotor> CharacterMotors = new List<KinematicCharacterMotor>();

        public static void EnsureCreation()
        {
            if (s_Instance != null) return;
            var go = new GameObject("KinematicCharacterSystem");
            DontDestroyOnLoad(go);
            s_Instance = go.AddComponent<KinematicCharacterSystem>();
            Settings = ScriptableObject.CreateInstance<KCCSettings>();
        }

        /// <summary>Before a tick: the transforms go back to the last simulated pose, which becomes the tick's start.</summary>
        public static void PreSimulationInterpolationUpdate(float deltaTime)
        {
            foreach (var motor in CharacterMotors)
            {
                motor.InitialTickPosition = motor.TransientPosition;
                motor.InitialTickRotation = motor.TransientRotation;
                motor.Transform.SetPositionAndRotation(motor.TransientPosition, motor.TransientRotation);
            }
        }

        /// <summary>After a tick: the transforms show the tick's start pose, from which frames interpolate.</summary>
        public static void PostSimulationInterpolationUpdate(float deltaTime)
        {
            s_LastTickTime = Time.time;
            s_LastTickDelta = deltaTime;
            foreach (var motor in CharacterMotors)
                motor.Transform.SetPositionAndRotation(motor.InitialTickPosition, motor.InitialTickRotation);
        }

        /// <summary>Interpolates by the time passed since the last tick.</summary>
        public static void CustomInterpolationUpdate()
            => CustomInterpolationUpdate(s_LastTickDelta > 0f ? Mathf.Clamp01((Time.time - s_LastTickTime) / s_LastTickDelta) : 1f);

        /// <summary>Places every motor the given fraction of the way from the tick's start pose to its end pose.</summary>
        public static void CustomInterpolationUpdate(float interpolationFactor)
        {
            float f = Mathf.Clamp01(interpolationFactor);
            foreach (var motor in CharacterMotors)
                motor.Transform.SetPositionAndRotation(
                    Vector3.Lerp(motor.InitialTickPosition, motor.TransientPosition, f),
                    Quaternion.Slerp(motor.InitialTickRotation, motor.TransientRotation, f));
        }
    }
}
