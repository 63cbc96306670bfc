/*
 * Drives a stripped-down clone of a character body with the "Idle_Torch_Loop" clip and copies its
 * arm muscles onto a live humanoid. The constructor strips the clone of behaviours, physics,
 * audio, cameras, lights and legacy animation, then builds a manually ticked PlayableGraph on its
 * humanoid Animator. It decides once, at clip time 0, which donor arm is raised and maps both live
 * arms to that donor side. Each Evaluate advances the clip, overwrites the live arm muscles for
 * the requested hand(s) and records how much the live pose and root moved elsewhere, exposed
 * through DiagnosticSnapshot. Dispose tears everything down and is also the constructor's failure
 * path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using forever.RuntimeSupport;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

/// <summary>Offscreen last-torch pose donor; no inactive/persistent clone mutation.</summary>
public sealed class EquipmentTorchPose : IDisposable
{
    GameObject root;
    Animator donor, liveAnimator;
    HumanPoseHandler source, target;
    HumanPose sourcePose, targetPose, observedPose;
    PlayableGraph graph;
    AnimationClipPlayable playable;
    float time, length;
    /// <summary>
    /// Live muscles captured before this frame's overwrite, compared against the pose read back
    /// after SetHumanPose.
    /// </summary>
    readonly float[] beforeMuscles = new float[HumanTrait.MuscleCount];
    /// <summary>
    /// Marks live muscle indices written this frame so the drift measurement skips them.
    /// </summary>
    readonly bool[] overwritten = new bool[HumanTrait.MuscleCount];
    /// <summary>
    /// Pairs of live muscle index and donor muscle index; the right list serves the main hand and
    /// the left list serves the off hand.
    /// </summary>
    readonly List<(int Target, int Source)> right = new List<(int Target, int Source)>();
    readonly List<(int Target, int Source)> left = new List<(int Target, int Source)>();
    int measuredFrames;
    float untouchedError, rootError;
    /// <summary>
    /// True only after the constructor has created both pose handlers; Dispose clears them, so
    /// Evaluate becomes a no-op afterwards.
    /// </summary>
    public bool Ready { get { return source != null && target != null; } }
    public bool HasMeasurements { get { return measuredFrames > 0; } }
    /// <summary>
    /// Stays at this value when the live animator is null or not humanoid, when the body asset is
    /// not cached as a GameObject, or when no humanoid donor animator is found.
    /// </summary>
    public string Status { get; private set; } = "equipment_torch_pose_unavailable";
    public string DiagnosticSnapshot
    {
        get
        {
            return "clip=Idle_Torch_Loop;status=" + Status + ";frames=" + measuredFrames +
                ";untouchedMuscleMaxDelta=" + untouchedError.ToString("G6", CultureInfo.InvariantCulture) +
                ";rootPositionDelta=" + rootError.ToString("G6", CultureInfo.InvariantCulture);
        }
    }

    public EquipmentTorchPose(Animator live, string body)
    {
        object asset;
        if (live == null || !live.isHuman || !AssetCache.Memory.TryGetValue(CharacterBodyAssets.AssetPath(body), out asset) || !(asset is GameObject donorPrefab))
            return;
        var clip = FindClip();
        if (clip == null)
        {
            Status = "equipment_torch_clip_missing";
            return;
        }
        try
        {
            // The root is inactive while the clone is stripped, so components on the copy are not
            // enabled during stripping; it is also parked far below the scene.
            root = new GameObject("EquipmentTorchPose (visual donor)");
            root.SetActive(false);
            root.transform.position = new Vector3(0, -20000f, 0);
            var copy = UnityEngine.Object.Instantiate(donorPrefab, root.transform, false);
            foreach (var behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true))
                UnityEngine.Object.DestroyImmediate(behaviour);
            foreach (var joint in copy.GetComponentsInChildren<Joint>(true))
                UnityEngine.Object.DestroyImmediate(joint);
            foreach (var collider in copy.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.DestroyImmediate(collider);
            foreach (var rigidbody in copy.GetComponentsInChildren<Rigidbody>(true))
                UnityEngine.Object.DestroyImmediate(rigidbody);
            // Cloth is matched by its full type name instead of by type.
            foreach (var component in copy.GetComponentsInChildren<Component>(true))
                if (component != null && component.GetType().FullName == "UnityEngine.Cloth")
                    UnityEngine.Object.DestroyImmediate(component);
            foreach (var audioSource in copy.GetComponentsInChildren<AudioSource>(true))
                UnityEngine.Object.DestroyImmediate(audioSource);
            foreach (var listener in copy.GetComponentsInChildren<AudioListener>(true))
                UnityEngine.Object.DestroyImmediate(listener);
            foreach (var camera in copy.GetComponentsInChildren<Camera>(true))
                UnityEngine.Object.DestroyImmediate(camera);
            foreach (var light in copy.GetComponentsInChildren<Light>(true))
                UnityEngine.Object.DestroyImmediate(light);
            foreach (var legacy in copy.GetComponentsInChildren<Animation>(true))
                UnityEngine.Object.DestroyImmediate(legacy);
            // Renderers are only disabled, so the clone keeps its meshes but never draws.
            foreach (var renderer in copy.GetComponentsInChildren<Renderer>(true))
                renderer.enabled = false;
            foreach (var effect in copy.GetComponentsInChildren<ParticleSystem>(true))
                effect.gameObject.SetActive(false);
            foreach (var animator in copy.GetComponentsInChildren<Animator>(true))
            {
                // The first humanoid animator with a valid avatar becomes the donor. Its
                // controller is removed so only the playable graph poses it, and every other
                // animator is disabled.
                if (donor == null && animator.avatar != null && animator.avatar.isValid && animator.isHuman)
                    donor = animator;
                animator.runtimeAnimatorController = null;
                animator.enabled = animator == donor;
                animator.applyRootMotion = false;
                animator.fireEvents = false;
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            }
            // Without a donor, the partial clone is destroyed and Status keeps its default value.
            if (donor == null) { Dispose(); return; }
            // Activated only after stripping, so the donor animator can be evaluated.
            root.SetActive(true);
            source = new HumanPoseHandler(donor.avatar, donor.transform);
            target = new HumanPoseHandler(live.avatar, live.transform);
            liveAnimator = live;
            graph = PlayableGraph.Create("EquipmentTorchPose");
            // Manual mode means the clip advances only through the explicit SetTime and Evaluate
            // calls in this class.
            graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
            playable = AnimationClipPlayable.Create(graph, clip);
            playable.SetApplyFootIK(false);
            playable.Pause();
            AnimationPlayableOutput.Create(graph, "Torch donor", donor).SetSourcePlayable(playable);
            length = clip.length;
            // The pose at time 0 is evaluated first so that HandHeight measures the clip's first
            // frame.
            playable.SetTime(0);
            graph.Evaluate(0f);
            // Detect which arm the donor raises, then permit only that
            // source side to drive the requested live hand(s).
            var rightHand = HandHeight(true) >= HandHeight(false);
            for (int i = 0; i < HumanTrait.MuscleName.Length; ++i)
            {
                var name = HumanTrait.MuscleName[i];
                if (!ArmMuscle(name)) continue;
                // Both live sides read from the same donor side. For example, with a raised donor
                // right arm, a live name such as "Left Forearm Stretch" pairs with "Right Forearm
                // Stretch".
                if (name.StartsWith("Right", StringComparison.Ordinal)) Add(right, i, name, rightHand ? "Right" : "Left");
                if (name.StartsWith("Left", StringComparison.Ordinal)) Add(left, i, name, rightHand ? "Right" : "Left");
            }
            Status = rightHand ? "equipment_torch_pose_source_right" : "equipment_torch_pose_source_left";
        }
        catch (Exception error) { Dispose(); Status = "equipment_torch_pose_failed"; Debug.LogError("[EquipmentTorchPose] " + error.GetType().Name); }
    }
    static bool ArmMuscle(string name)
    {
        // Uses substring tests, so any muscle whose name contains one of these words counts as an
        // arm muscle.
        return name.Contains("Shoulder") || name.Contains("Arm") || name.Contains("Forearm") || name.Contains("Hand");
    }
    static void Add(List<(int Target, int Source)> list, int targetIndex, string name, string sourceSide)
    {
        // 5 and 4 are the lengths of "Right" and "Left". The remainder keeps its leading space, so
        // the side prefix can be prepended directly.
        var prefixLength = name.StartsWith("Right", StringComparison.Ordinal) ? 5 : 4;
        var source = Array.IndexOf(HumanTrait.MuscleName, sourceSide + name.Substring(prefixLength));
        // A live muscle with no donor muscle of the mirrored name is left out of the list and is
        // never overwritten.
        if (source >= 0) list.Add((targetIndex, source));
    }
    float HandHeight(bool rightHand)
    {
        var hand = donor.GetBoneTransform(rightHand ? HumanBodyBones.RightHand : HumanBodyBones.LeftHand);
        var upperArm = donor.GetBoneTransform(rightHand ? HumanBodyBones.RightUpperArm : HumanBodyBones.LeftUpperArm);
        // Gives the height of the hand above the upper arm along the donor's up axis; the value is
        // positive when the hand sits above the shoulder joint.
        return hand == null || upperArm == null ? float.NegativeInfinity : Vector3.Dot(hand.position - upperArm.position, donor.transform.up);
    }

    public static AnimationClip FindClip()
    {
        object source;
        // The clip is found by name among the clips of every controller listed in the cached
        // animation catalog; the first match wins.
        if (!AssetCache.Memory.TryGetValue("assets/thirdparty/quaternius/animationcatalog.json", out source) || !(source is TextAsset text)) return null;
        try
        {
            foreach (var library in AnimationPreviewCatalog.Parse(text.text).Libraries)
            {
                object controller;
                if (!AssetCache.Memory.TryGetValue(library.Controller, out controller) || !(controller is RuntimeAnimatorController runtime)) continue;
                foreach (var candidate in runtime.animationClips)
                    if (candidate != null && candidate.name == "Idle_Torch_Loop") return candidate;
            }
        }
        catch (FormatException) { }
        return null;
    }

    public void Evaluate(bool mainHand, bool offHand, float delta)
    {
        if (!Ready || (!mainHand && !offHand)) return;
        // Time wraps around the clip length. For example, with length 2, time 1.9 and delta 0.3,
        // the sum is 2.2 and the new time is 0.2. Negative deltas are clamped to 0.
        time = length > 0 ? Mathf.Repeat(time + Mathf.Max(0f, delta), length) : 0f;
        playable.SetTime(time);
        graph.Evaluate(0f);
        source.GetHumanPose(ref sourcePose);
        target.GetHumanPose(ref targetPose);
        // The pre-copy values are kept in a separate array because targetPose.muscles is
        // overwritten by Copy and by the later reads.
        Array.Copy(targetPose.muscles, beforeMuscles, beforeMuscles.Length);
        Array.Clear(overwritten, 0, overwritten.Length);
        var before = liveAnimator.transform.position;
        if (mainHand) Copy(right);
        if (offHand) Copy(left);
        // Writing the pose and reading it straight back shows how much SetHumanPose shifts muscles
        // that were not copied.
        target.SetHumanPose(ref targetPose);
        target.GetHumanPose(ref observedPose);
        untouchedError = 0f;
        for (int i = 0; i < beforeMuscles.Length; ++i)
            if (!overwritten[i]) untouchedError = Mathf.Max(untouchedError, Mathf.Abs(observedPose.muscles[i] - beforeMuscles[i]));
        // Measures how far the live transform moved during SetHumanPose, reported as the root
        // position delta.
        rootError = Vector3.Distance(before, liveAnimator.transform.position);
        measuredFrames++;
    }
    /// <summary>
    /// Copies each mapped donor value into the live pose and flags that index as overwritten.
    /// </summary>
    void Copy(List<(int Target, int Source)> muscles)
    {
        foreach (var pair in muscles)
        {
            targetPose.muscles[pair.Target] = sourcePose.muscles[pair.Source];
            overwritten[pair.Target] = true;
        }
    }
    public void Dispose()
    {
        // The IsValid guard allows Dispose to run before the graph is created or more than once.
        if (graph.IsValid()) graph.Destroy();
        source?.Dispose(); target?.Dispose();
        source = target = null;
        // The clone is deactivated before Destroy because Destroy only takes effect later in the
        // frame.
        if (root != null) { root.SetActive(false); UnityEngine.Object.Destroy(root); }
        root = null; donor = liveAnimator = null;
    }
}
