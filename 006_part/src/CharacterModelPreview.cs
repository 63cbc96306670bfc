/*
 * Builds an off-screen preview of a character body. Load looks up the body prefab in
 * AssetCache.Memory and instantiates it under a hidden root far below the world origin. It strips
 * components that could act on the scene, then renders the model on layer 31 into a 512x512
 * RenderTexture with its own camera and light. A humanoid or source-local Animator, when present,
 * is driven by a manually updated PlayableGraph, so the pose changes only through Play and
 * Evaluate. Draw shows the texture in IMGUI and turns drag and scroll into yaw and zoom.
 * LateUpdate must run each frame to re-mask other cameras, restore the pose and reapply framing,
 * and Dispose, which Load calls first, tears everything down.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using forever.RuntimeSupport;

/// <summary>Owns one instantiated visual model and its animation playhead.</summary>
public sealed class CharacterModelPreview : System.IDisposable
{
    /// <summary>
    /// Layer 31 is the only layer the preview camera and light see, and MaskWorldCameras removes it
    /// from every other camera; int.MinValue used as a mask is exactly bit 31.
    /// </summary>
    private const int PreviewLayer = 31;
    /// <summary>
    /// Root position far below the scene; LateUpdate snaps the root back here every frame.
    /// </summary>
    private static readonly Vector3 Origin = new Vector3(0, -20000, 0);
    /// <summary>
    /// Reused by MaskWorldCameras so up to 32 cameras can be enumerated without allocating a new
    /// array.
    /// </summary>
    private readonly Camera[] cameraBuffer = new Camera[32];
    private GameObject root, model;
    private Camera camera;
    /// <summary>
    /// IMGUI control ID that owns the current rotation drag, or 0 when no drag is active.
    /// </summary>
    private int dragControl;
    /// <summary>
    /// Bone the camera aims at; null means the default whole-body framing.
    /// </summary>
    private Transform focus;
    /// <summary>
    /// Camera local position computed by FrameModel. UpdateFraming and ResetFraming return to it,
    /// and its z is reused as the viewing distance when a bone is focused.
    /// </summary>
    private Vector3 cameraFramePosition;
    public float Zoom => zoom;

    /// <summary>
    /// Viewport position of the focused bone, or (-1,-1,-1) when there is no camera or no focus;
    /// FocusCentered passes these coordinates to the central-viewport check.
    /// </summary>
    public Vector3 FocusViewport => camera != null && focus != null
        ? camera.WorldToViewportPoint(focus.position)
        : new Vector3(-1f, -1f, -1f);

    public bool FocusCentered => focus != null
        && CharacterPreviewFraming.IsCentralViewport(
            FocusViewport.x, FocusViewport.y, FocusViewport.z);

    public RenderTexture Texture { get; private set; }
    private Animator animator;
    public bool CanAnimate => animator != null;
    public Animator ModelAnimator => animator;
    /// <summary>
    /// Moves an external object and all its descendants onto the preview layer, so the preview
    /// camera renders it while cameras masked by MaskWorldCameras do not.
    /// </summary>
    public void IncludeVisual(GameObject visual)
    {
        if (visual != null) SetLayer(visual.transform);
    }

    /// <summary>
    /// Clips from a source-local Animator's controller; when the set is non-empty, Play refuses any
    /// clip not in it.
    /// </summary>
    private readonly HashSet<AnimationClip> sourceLocalClips = new HashSet<AnimationClip>();
    private PlayableGraph graph;
    private AnimationClipPlayable playable;
    /// <summary>
    /// Model local position after FrameModel centres it; Evaluate and LateUpdate put the model back
    /// here after animation may have moved it.
    /// </summary>
    private Vector3 modelPosition;
    /// <summary>
    /// Yaw is in degrees and kept within [0, 360) by Rotate; zoom starts at 1, the value that
    /// ResetFraming and a released drag return to.
    /// </summary>
    private float yaw, zoom = 1f;
    public bool HasIdle { get; private set; }
    public float Length { get; private set; }

    /// <summary>
    /// Returns false, with nothing loaded, when the cache holds no GameObject at the body's asset
    /// path; otherwise it builds the whole preview and returns true. The appearance string is
    /// applied only to bodies that are not source-local.
    /// </summary>
    public bool Load(string body, string appearance)
    {
        Dispose();
        if (!AssetCache.Memory.TryGetValue(
                CharacterBodyAssets.AssetPath(body), out object asset) || !(asset is GameObject prefab))
            return false;
        root = new GameObject("CharacterPreview (visual only)");
        // The root stays inactive while components are stripped and the camera and light are
        // added, and it is activated only after layers and camera masks are set.
        root.SetActive(false);
        root.transform.position = Origin;
        model = Object.Instantiate(prefab, root.transform, false);
        modelPosition = model.transform.localPosition;

        // Keep only inert visual data. Imported models can contain gameplay
        // controllers, Unity physics joints/cloth, audio and additional cameras.
        foreach (MonoBehaviour behaviour in model.GetComponentsInChildren<MonoBehaviour>(true))
            Object.DestroyImmediate(behaviour);
        foreach (Joint joint in model.GetComponentsInChildren<Joint>(true))
            Object.DestroyImmediate(joint);
        foreach (Collider collider in model.GetComponentsInChildren<Collider>(true))
            Object.DestroyImmediate(collider);
        foreach (Rigidbody rigidbody in model.GetComponentsInChildren<Rigidbody>(true))
            Object.DestroyImmediate(rigidbody);
        // Cloth is matched by its full type name instead of through a typed
        // GetComponentsInChildren call.
        foreach (Component component in model.GetComponentsInChildren<Component>(true))
            if (component != null && component.GetType().FullName == "UnityEngine.Cloth")
                Object.DestroyImmediate(component);
        foreach (AudioSource audio in model.GetComponentsInChildren<AudioSource>(true))
            Object.DestroyImmediate(audio);
        foreach (AudioListener listener in model.GetComponentsInChildren<AudioListener>(true))
            Object.DestroyImmediate(listener);
        foreach (Camera cam in model.GetComponentsInChildren<Camera>(true))
            Object.DestroyImmediate(cam);
        foreach (Light light in model.GetComponentsInChildren<Light>(true))
            Object.DestroyImmediate(light);
        foreach (Animation animation in model.GetComponentsInChildren<Animation>(true))
            Object.DestroyImmediate(animation);
        // Particle systems are kept, but their objects are deactivated, which also hides any
        // renderers on those objects.
        foreach (ParticleSystem particles in model.GetComponentsInChildren<ParticleSystem>(true))
            particles.gameObject.SetActive(false);
        AnimationClip idle = null;
        // The first Animator qualifies if it has a valid humanoid avatar, or, on a source-local
        // body, a controller whose clips are all non-null and non-humanoid; an empty clip list
        // passes that All check. Every Animator then loses its controller and has root motion and
        // events turned off, and only the chosen one stays enabled.
        foreach (Animator a in model.GetComponentsInChildren<Animator>(true))
        {
            bool humanRig = a.avatar != null && a.avatar.isValid && a.avatar.isHuman;
            bool sourceLocal = CharacterBodyAssets.IsSourceLocalBody(body)
                && a.runtimeAnimatorController != null
                && a.runtimeAnimatorController.animationClips.All(clip =>
                    clip != null && !clip.humanMotion);
            if (animator == null && (humanRig || sourceLocal))
            {
                animator = a;
                if (a.runtimeAnimatorController != null)
                {
                    idle = FindIdle(a.runtimeAnimatorController);
                    if (sourceLocal)
                        foreach (AnimationClip clip in a.runtimeAnimatorController.animationClips)
                            sourceLocalClips.Add(clip);
                }
            }
            a.runtimeAnimatorController = null;
            a.applyRootMotion = false;
            a.fireEvents = false;
            a.enabled = a == animator;
            a.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        }
        if (!CharacterBodyAssets.IsSourceLocalBody(body))
            CharacterAppearanceRenderer.Apply(model, appearance, body, null);
        // Shadows are turned off on every renderer, and skinned meshes keep updating even when no
        // camera sees them.
        foreach (Renderer r in model.GetComponentsInChildren<Renderer>(true))
        {
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            if (r is SkinnedMeshRenderer skinned) skinned.updateWhenOffscreen = true;
        }

        Texture = new RenderTexture(512, 512, 24) { name = "CharacterPreview" };
        GameObject cameraObject = new GameObject("PreviewCamera");
        cameraObject.transform.SetParent(root.transform, false);
        // Turned 180 degrees about Y, so the camera, placed at positive local z by FrameModel,
        // faces back toward the root.
        cameraObject.transform.localRotation = Quaternion.Euler(0, 180, 0);
        camera = cameraObject.AddComponent<Camera>();
        // int.MinValue has only bit 31 set, so this camera renders the preview layer alone.
        camera.cullingMask = int.MinValue;
        camera.clearFlags = CameraClearFlags.SolidColor;
        camera.backgroundColor = UiTheme.ControlBackground;
        camera.fieldOfView = 30;
        camera.nearClipPlane = 0.01f;
        camera.targetTexture = Texture;
        // The low depth orders this camera before cameras with higher depth; it draws only into
        // the texture.
        camera.depth = -100f;

        // This is the preview's only light and lies on its isolated layer.
        // Keeping a legacy directional light enabled would alter the frame
        // rendered by the shared main camera.
        GameObject lightObject = new GameObject("PreviewLight");
        lightObject.transform.SetParent(root.transform, false);
        lightObject.transform.localRotation = Quaternion.Euler(35, 160, 0);
        Light lightComponent = lightObject.AddComponent<Light>();
        lightComponent.type = LightType.Directional;
        lightComponent.cullingMask = int.MinValue;
        lightComponent.shadows = LightShadows.None;
        lightComponent.intensity = 1.1f;
        // The layer is set on the whole root, including the camera and light objects, before other
        // cameras are masked and the root is activated.
        SetLayer(root.transform);
        MaskWorldCameras();
        root.SetActive(true);

        if (animator != null)
        {
            graph = PlayableGraph.Create("CharacterPreview");
            // Manual update mode means the graph advances only through graph.Evaluate, which is
            // called in Evaluate.
            graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
            AnimationPlayableOutput.Create(graph, "Preview", animator);
            // A humanoid rig whose own controller has no idle falls back to the first idle found
            // among the cached catalog controllers.
            if (idle == null && animator.isHuman) idle = CachedIdle();
            HasIdle = idle != null && Play(idle);
            // Poses the model at time 0, so the first rendered frame shows the idle's opening
            // pose.
            if (HasIdle) Evaluate(0f);
        }
        // Framing runs after activation because FrameModel measures only renderers that are
        // enabled and active in the hierarchy.
        FrameModel();
        return true;
    }

    /// <summary>
    /// Asks the catalog which of the controller's non-null clip names is the idle, then returns the
    /// first clip with that name, or null.
    /// </summary>
    private static AnimationClip FindIdle(RuntimeAnimatorController controller)
    {
        string name = CharacterPreviewCatalog.IdleClip(
            controller.animationClips.Where(clip => clip != null).Select(clip => clip.name));
        return controller.animationClips.FirstOrDefault(clip => clip != null && clip.name == name);
    }

    /// <summary>
    /// Reads the animation catalog JSON from the cache and returns the first idle found among its
    /// libraries' cached controllers; a missing catalog or a FormatException while parsing yields
    /// null.
    /// </summary>
    private static AnimationClip CachedIdle()
    {
        if (!AssetCache.Memory.TryGetValue("assets/thirdparty/quaternius/animationcatalog.json", out object asset)
            || !(asset is TextAsset catalog))
            return null;
        try
        {
            foreach (AnimationPreviewLibrary library in AnimationPreviewCatalog.Parse(catalog.text).Libraries)
            {
                if (AssetCache.Memory.TryGetValue(library.Controller, out object assetValue)
                    && assetValue is RuntimeAnimatorController controller)
                {
                    AnimationClip idle = FindIdle(controller);
                    if (idle != null) return idle;
                }
            }
        }
        catch (System.FormatException) { }
        return null;
    }

    private void FrameModel()
    {
        Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
        bool hasBounds = false;
        // This unit box at the model position is used only if no renderer qualifies.
        Bounds bounds = new Bounds(model.transform.position, Vector3.one);
        foreach (Renderer renderer in renderers)
        {
            if (!renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
            if (!hasBounds) bounds = renderer.bounds; else bounds.Encapsulate(renderer.bounds);
            hasBounds = true;
        }

        // Roots can be authored at the origin while their visible form is
        // offset or rotated. Framing the renderer volume keeps every body,
        // including Quaternius equipped props, within the authored perspective.
        model.transform.position -= bounds.center - root.transform.position;
        modelPosition = model.transform.localPosition;
        // Radius is the half-diagonal of the bounds, at least 0.5. The distance fits a sphere of
        // that radius inside the 30-degree vertical field, plus 15 percent: radius 1 gives 1 /
        // sin(15°) ≈ 3.86, times 1.15 ≈ 4.44, and a far plane of 4.44 + 3 = 7.44.
        float radius = Mathf.Max(0.5f, bounds.extents.magnitude);
        const float verticalFov = 30f * Mathf.Deg2Rad;
        float distance = radius
            / Mathf.Sin(verticalFov * 0.5f)
            * 1.15f; // Margin ensures that the round upper body is not cropped.
        camera.transform.localPosition = new Vector3(0f, 0f, distance);
        cameraFramePosition = camera.transform.localPosition;
        camera.farClipPlane = distance + radius * 3f;
    }

    /// <summary>
    /// Returns false without changes if there is no animator or valid graph, if the clip is null,
    /// or if a source-local clip set lacks the clip. Otherwise it replaces any previous playable
    /// with a paused one on output 0, so time moves only through Evaluate, and it stores the clip
    /// length.
    /// </summary>
    public bool Play(AnimationClip clip)
    {
        if (!CanAnimate || clip == null || !graph.IsValid()
            || (sourceLocalClips.Count > 0 && !sourceLocalClips.Contains(clip))) return false;
        if (playable.IsValid()) playable.Destroy();
        playable = AnimationClipPlayable.Create(graph, clip);
        playable.SetApplyFootIK(false);
        playable.Pause();
        graph.GetOutput(0).SetSourcePlayable(playable);
        Length = clip.length;
        return true;
    }

    /// <summary>
    /// Destroys the current playable, so Evaluate does nothing until the next Play, then rebinds
    /// the animator.
    /// </summary>
    public void Stop()
    {
        if (playable.IsValid()) playable.Destroy();
        if (animator != null) animator.Rebind();
    }

    /// <summary>
    /// Sets the paused playable's absolute time and evaluates with zero delta, then reapplies the
    /// stored position and yaw so that clip motion cannot shift or turn the model.
    /// </summary>
    public void Evaluate(float time)
    {
        if (!playable.IsValid()) return;
        playable.SetTime(time);
        graph.Evaluate(0f);
        model.transform.localPosition = modelPosition;
        model.transform.localRotation = Quaternion.Euler(0, yaw, 0);
    }

    public void Rotate(float degrees)
    {
        // Mathf.Repeat wraps the sum into [0, 360): 350 + 20 gives 10, and 0 - 10 gives 350. The
        // new yaw takes effect at the next Evaluate or LateUpdate.
        yaw = Mathf.Repeat(yaw + degrees, 360f);
    }

    public void SetZoom(float value)
    {
        // The framing helper clamps the zoom and turns it into a field of view; without a camera,
        // only the value is stored.
        zoom = CharacterPreviewFraming.ClampZoom(value);
        if (camera != null)
            camera.fieldOfView = CharacterPreviewFraming.FieldOfView(zoom);
    }

    public void FocusHand(bool mainHand)
    {
        // Only humanoid animators have hand bones to look up. Otherwise, or when the bone is
        // missing, focus becomes null and framing falls back to the whole body.
        focus = animator != null && animator.isHuman
            ? animator.GetBoneTransform(mainHand ? HumanBodyBones.RightHand : HumanBodyBones.LeftHand)
            : null;
        UpdateFraming();
    }

    /// <summary>
    /// Clears bone focus, resets zoom to 1 and returns the camera to the FrameModel position.
    /// </summary>
    public void ResetFraming()
    {
        focus = null;
        SetZoom(1f);
        if (camera != null) camera.transform.localPosition = cameraFramePosition;
    }

    /// <summary>Restores non-authoritative pose state after Unity Animator
    /// evaluation and repairs any world-camera masks.</summary>
    public void LateUpdate()
    {
        // Masking runs every frame so that cameras created after Load also exclude the preview
        // layer.
        if (root == null) return;
        MaskWorldCameras();
        root.transform.position = Origin;
        model.transform.localPosition = modelPosition;
        model.transform.localRotation = Quaternion.Euler(0, yaw, 0);
        UpdateFraming();
    }

    public void UpdateFraming()
    {
        if (camera == null || root == null) return;
        if (focus == null)
        {
            camera.transform.localPosition = cameraFramePosition;
            return;
        }
        // Move toward the focused bone without disturbing central framing.
        camera.transform.position = focus.position - camera.transform.forward * cameraFramePosition.z;
        camera.transform.LookAt(focus.position, root.transform.up);
    }

    public void Draw(Rect rect)
    {
        Event current = Event.current;
        // The control ID is requested on every event, so it stays the same across the layout,
        // input and repaint passes.
        int control = GUIUtility.GetControlID("CharacterModelPreviewRotation".GetHashCode(),
            FocusType.Passive, rect);
        // A drag also ends when another control holds the hot control or when the GUI is disabled.
        if (dragControl != 0
            && (GUIUtility.hotControl != dragControl || !GUI.enabled
                || (current.type == EventType.Repaint && !Input.GetMouseButton(0))))
            ReleaseDrag(); // Covers focus stealing by modals without receiving
                           // an EventType.MouseUp. A follow-up MouseDown must
                           // be allowed to start a new drag.
        if (Texture != null) GUI.DrawTexture(rect, Texture, ScaleMode.ScaleToFit, false);
        else GUI.Label(rect, Localization.Ui("character_preview_unavailable"));
        // Scroll zooms only inside the rect, and only when no control holds the hot control or
        // this preview's drag does.
        if (current.type == EventType.ScrollWheel && rect.Contains(current.mousePosition) && GUI.enabled
            && (GUIUtility.hotControl == 0 || GUIUtility.hotControl == dragControl))
        {
            SetZoom(CharacterPreviewFraming.ScrollZoom(zoom, current.delta.y));
            current.Use();
        }
        // A left press inside the rect takes the hot control and clears keyboard focus, so text
        // fields stop receiving keys during the drag.
        if (current.type == EventType.MouseDown && current.button == 0
            && rect.Contains(current.mousePosition) && GUI.enabled
            && GUIUtility.hotControl == 0)
        {
            dragControl = control;
            GUIUtility.hotControl = control;
            GUIUtility.keyboardControl = 0;
            current.Use();
        }
        else if (dragControl != 0 && GUIUtility.hotControl == dragControl
            && current.type == EventType.MouseDrag)
        {
            // Rotates 0.6 degrees per pixel of horizontal drag, so a 50-pixel move turns the model
            // 30 degrees.
            Rotate(current.delta.x * 0.6f);
            current.Use();
        }
        else if (dragControl != 0 && current.rawType == EventType.MouseUp && current.button == 0)
        {
            ReleaseDrag();
            focus = null;
            SetZoom(1f);
            if (current.type != EventType.Used) current.Use();
        }
    }

    private void ReleaseDrag()
    {
        // The hot control is cleared only while this preview still owns it, so a control that took
        // over is left alone.
        if (dragControl != 0 && GUIUtility.hotControl == dragControl)
            GUIUtility.hotControl = 0;
        dragControl = 0;
    }

    private void MaskWorldCameras()
    {
        // When at most 32 cameras exist, they are copied into the reusable buffer; otherwise
        // Camera.allCameras returns a new array. Every camera except the preview's loses bit 31.
        Camera[] buffer = Camera.allCamerasCount <= cameraBuffer.Length
            ? cameraBuffer : Camera.allCameras;
        int count = buffer == cameraBuffer ? Camera.GetAllCameras(cameraBuffer) : buffer.Length;
        for (int i = 0; i < count; i++)
            if (buffer[i] != camera)
                buffer[i].cullingMask &= ~(1 << PreviewLayer);
    }

    private static void SetLayer(Transform transform)
    {
        // Recursively assigns the preview layer to this transform and every descendant.
        transform.gameObject.layer = PreviewLayer;
        foreach (Transform child in transform) SetLayer(child);
    }

    /// <summary>
    /// Each step checks that its object exists, so Dispose also runs with nothing loaded, as Load
    /// requires. The graph is destroyed before the model it drives, and the camera drops the
    /// texture before the texture is released; yaw and zoom are not reset here.
    /// </summary>
    public void Dispose()
    {
        sourceLocalClips.Clear();
        ReleaseDrag();
        if (graph.IsValid()) graph.Destroy();
        if (camera != null) { camera.enabled = false; camera.targetTexture = null; }
        if (root != null) { root.SetActive(false); Object.Destroy(root); }
        if (Texture != null) { Texture.Release(); Object.Destroy(Texture); }
        root = model = null;
        camera = null;
        Texture = null;
        animator = null;
        HasIdle = false;
        Length = 0;
    }
}
