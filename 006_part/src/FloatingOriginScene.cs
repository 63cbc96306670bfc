/*
 * Keeps world coordinates near zero by moving the loaded scene whenever a tracked position drifts
 * 500 units from the origin. RebaseIfNeeded triggers the shift, and OnShifted, subscribed once by
 * Install, moves character motors and cameras through their own ShiftOrigin. It then moves network
 * entities and every scene root except the terrain root, and syncs physics. It also records the
 * frame, the time taken and the largest pose error for diagnostics.
 */
using System;
using System.Diagnostics;
using System.Linq;
using forever.Terrain.Unity;
using forever.UnityLogger;
using KinematicCharacterController;
using KinematicCharacterController.Examples;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class FloatingOriginScene
{
    public const float RebaseDistance = 500f;
    private const string TerrainLevelRoot = "Level";
    private const int MaxContainerDepth = 4;
    private static bool installed;
    public static int LastShiftFrame { get; private set; } = -1;
    public static double LastShiftMs { get; private set; }
    public static float LastShiftPoseError { get; private set; }

    public static void Install()
    {
        // Enabled is set on every call, but the handler is added only once.
        FloatingOrigin.Enabled = true;
        if (installed) return;
        installed = true;
        FloatingOrigin.Shifted += OnShifted;
    }

    public static bool RebaseIfNeeded(Vector3 local)
    {
        // Squared lengths are compared to avoid a square root, so the 500-unit threshold becomes
        // 250000.
        if (!FloatingOrigin.Enabled || local.sqrMagnitude < RebaseDistance * RebaseDistance) return false;
        var delta = FloatingOrigin.ShiftTo(local);
        // A zero delta means ShiftTo moved nothing, so no rebase is reported.
        if (delta == Vector3.zero) return false;
        UnityLogger.Info($"[FloatingOrigin] rebase {FloatingOrigin.ShiftCount}: delta={delta} offset={FloatingOrigin.Offset}");
        return true;
    }

    private static void OnShifted(Vector3 delta)
    {
        var stopwatch = Stopwatch.GetTimestamp();
        LastShiftFrame = Time.frameCount;
        LastShiftPoseError = 0;
        foreach (var motor in KinematicCharacterSystem.CharacterMotors)
        {
            if (motor == null) continue;
            // The pose error is the largest gap between a position moved by -delta and where the
            // object's own ShiftOrigin actually left it. Zero means every self-shift matched.
            var expected = motor.TransientPosition - delta;
            motor.ShiftOrigin(delta);
            LastShiftPoseError = Mathf.Max(LastShiftPoseError, Vector3.Distance(expected, motor.TransientPosition));
        }
        foreach (var camera in UnityEngine.Object.FindObjectsOfType<ExampleCharacterCamera>())
        {
            var expected = camera.transform.position - delta;
            camera.ShiftOrigin(delta);
            LastShiftPoseError = Mathf.Max(LastShiftPoseError, Vector3.Distance(expected, camera.transform.position));
        }
        NetEntityUpdateHandler.ShiftOrigin(delta);
        for (var s = 0; s < SceneManager.sceneCount; s++)
        {
            var scene = SceneManager.GetSceneAt(s);
            if (!scene.isLoaded) continue;
            foreach (var root in scene.GetRootGameObjects())
                if (root.name != TerrainLevelRoot) Shift(root.transform, delta, 0);
        }
        // Physics sees the moved colliders before its next step.
        Physics.SyncTransforms();
        LastShiftMs = (Stopwatch.GetTimestamp() - stopwatch) * 1000.0 / Stopwatch.Frequency;
    }

    private static void Shift(Transform transform, Vector3 delta, int depth)
    {
        if (transform is RectTransform) return;
        // Character motors and their camera shift themselves.
        if (transform.GetComponent<KinematicCharacterMotor>() != null ||
            transform.GetComponent<ExampleCharacterCamera>() != null) return;
        // An identity transform is treated as a plain container, and its children are shifted one
        // by one instead. A container reached at depth 4 is left unmoved along with its subtree.
        if (transform.localPosition == Vector3.zero && transform.localRotation == Quaternion.identity &&
            transform.localScale == Vector3.one)
        {
            if (depth >= MaxContainerDepth) return;
            for (var i = 0; i < transform.childCount; i++) Shift(transform.GetChild(i), delta, depth + 1);
            return;
        }
        // Character motors and cameras below this transform already shifted themselves, so they
        // are put back where their own shift left them after the transform moves.
        var selfShifted = transform.GetComponentsInChildren<Transform>()
            .Where(t => t.GetComponent<KinematicCharacterMotor>() != null || t.GetComponent<ExampleCharacterCamera>() != null)
            .ToArray();
        var positions = selfShifted.Select(t => t.position).ToArray();
        // Moving this transform carries its whole subtree with it; for example, a delta of
        // (600,0,0) takes an object at (610,0,0) to (10,0,0).
        transform.position -= delta;
        for (var i = 0; i < selfShifted.Length; i++) selfShifted[i].position = positions[i];
    }
}
