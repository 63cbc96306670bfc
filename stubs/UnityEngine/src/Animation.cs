// Stand-in for the Unity engine: animation. Nothing plays; animators, clips, avatars, human poses
// and playable graphs hold what is set on them. Animator.StringToHash is Unity's CRC-32 of the name.
using System;
using UnityEngine.Playables;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public enum HumanBodyBones
    {
        LeftUpperArm, RightUpperArm, LeftHand, RightHand, LeftIndexProximal, LeftMiddleProximal, LeftLittleProximal,
        RightIndexProximal, RightMiddleProximal, RightLittleProximal,
    }

    public class AnimationClip : Object
    {
        public float length { get; set; }
        public bool humanMotion { get; set; }
        public bool isLooping { get; set; }
        /// <summary>True for a clip without curves or events.</summary>
        public bool empty { get; set; }
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = Array.Empty<AnimationClip>();
    }

    public class Avatar : Object
    {
        public bool isValid { get; set; }
        public bool isHuman { get; set; }
    }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
        public int nameHash => Animator.StringToHash(name);
    }

    public struct AnimatorStateInfo
    {
        public int fullPathHash { get; set; }
        public bool IsName(string name) => fullPathHash != 0 && fullPathHash == Animator.StringToHash(name);
    }

    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public Avatar avatar { get; set; }
        public bool isHuman => avatar != null && avatar.isHuman;
        public bool applyRootMotion { get; set; }
        public bool fireEvents { get; set; } = true;
        public AnimatorCullingMode cullingMode { get; set; }
        /// <summary>
        /// Always empty, unlike Unity, where it lists the assigned controller's parameters.
        /// </summary>
        public AnimatorControllerParameter[] parameters => Array.Empty<AnimatorControllerParameter>();

        /// <summary>
        /// Always null, even with a human avatar, where Unity returns that bone's transform.
        /// </summary>
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => null;
        /// <summary>
        /// Always a default state with fullPathHash 0, so IsName on it is false, while Unity
        /// reports the layer's current state.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => default;
        public void SetTrigger(int id) { }
        public void SetBool(string name, bool value) { }
        public void SetBool(int id, bool value) { }
        public void SetFloat(int id, float value) { }
        public void SetInteger(int id, int value) { }
        public void Play(int stateNameHash, int layer, float normalizedTime) { }
        public void Rebind() { }

        /// <summary>CRC-32 (IEEE) of the UTF-8 name.</summary>
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return unchecked((int)~crc);
        }
    }

    public class Animation : Behaviour { }

    public struct HumanPose
    {
        public float[] muscles;
    }

    public class HumanPoseHandler : IDisposable
    {
        public HumanPoseHandler(Avatar avatar, Transform root) { }

        public void GetHumanPose(ref HumanPose humanPose)
        {
            humanPose.muscles ??= new float[HumanTrait.MuscleCount];
        }

        public void SetHumanPose(ref HumanPose humanPose) { }
        public void Dispose() { }
    }

    public class HumanTrait
    {
        /// <summary>
        /// Empty here, so MuscleCount is 0 and GetHumanPose makes a zero-length muscles array,
        /// while Unity names every humanoid muscle.
        /// </summary>
        public static string[] MuscleName { get; } = Array.Empty<string>();
        public static int MuscleCount => MuscleName.Length;
    }
}

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock, GameTime, UnscaledGameTime, Manual }

    public interface IPlayable { }
    public interface IPlayableOutput { }

    public struct Playable : IPlayable { }
    public struct PlayableOutput : IPlayableOutput { }

    public struct PlayableGraph
    {
        private bool m_Valid;

        public static PlayableGraph Create(string name) => new PlayableGraph { m_Valid = true };
        public bool IsValid() => m_Valid;
        public void SetTimeUpdateMode(DirectorUpdateMode value) { }
        public void Evaluate(float deltaTime) { }
        public PlayableOutput GetOutput(int index) => default;
        public void Destroy() => m_Valid = false;
    }

    public static class PlayableExtensions
    {
        /// <summary>
        /// True for every playable, even a default or destroyed one, where Unity gives false.
        /// </summary>
        public static bool IsValid<U>(this U playable) where U : struct, IPlayable => true;
        public static void SetTime<U>(this U playable, double value) where U : struct, IPlayable { }
        public static void Pause<U>(this U playable) where U : struct, IPlayable { }
        public static void Destroy<U>(this U playable) where U : struct, IPlayable { }
    }

    public static class PlayableOutputExtensions
    {
        public static void SetSourcePlayable<U, V>(this U output, V value) where U : struct, IPlayableOutput where V : struct, IPlayable { }
    }
}

namespace UnityEngine.Animations
{
    public struct AnimationClipPlayable : IPlayable
    {
        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip) => default;
        public void SetApplyFootIK(bool value) { }
    }

    public struct AnimationPlayableOutput : IPlayableOutput
    {
        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target) => default;
    }
}
