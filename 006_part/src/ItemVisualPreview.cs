/*
 * Builds an inert copy of an item's prefab away from the scene and renders it into a
 * RenderTexture, which an IMGUI screen draws and lets the user rotate by dragging. Load clones the
 * prefab from AssetCache under a hidden root and strips or silences components that could act. It
 * moves the whole hierarchy onto layer 31 and adds a private camera and directional light. Frame
 * then scales and centres the model so its bounds fit the camera's fixed orbit distance, storing
 * the values that Apply reuses when a preset changes scale. Draw and Rotate change yaw and pitch,
 * LateUpdate keeps other cameras blind to the layer each frame, and Dispose tears everything down
 * and also runs at the start of every Load.
 */
using forever.Networking.Equipment;
using System;
using UnityEngine;

/// <summary>Presentation-only 3D item model. Removes scripts before rendering; never runs.</summary>
public sealed class ItemVisualPreview : IDisposable
{
    /// <summary>
    /// Reserved for the preview: its camera and light cull to this layer alone, and
    /// MaskWorldCameras clears it from every other camera.
    /// </summary>
    const int PreviewLayer = 31;
    /// <summary>
    /// LateUpdate pins root back to this point every frame.
    /// </summary>
    static readonly Vector3 Origin = new Vector3(2000f, -20000f, 0f);
    GameObject root;
    GameObject model;
    Camera camera;
    /// <summary>
    /// Reused by Camera.GetAllCameras so masking allocates no array per frame while there are at
    /// most 32 cameras.
    /// </summary>
    readonly Camera[] cameraBuffer = new Camera[32];
    /// <summary>
    /// Pivot-to-bounds-centre offset in the model's own rotation frame at unit scale; it is
    /// multiplied by the current scale to recentre.
    /// </summary>
    Vector3 centerOffset;
    float yaw = 30f;
    float pitch = 15f;
    float baseScale = 1f;
    Vector3 initialScale = Vector3.one;
    /// <summary>
    /// Control ID that owns the current drag, or 0 when no drag is active.
    /// </summary>
    int dragControl;

    public RenderTexture Texture { get; private set; }
    public string ItemKey { get; private set; } = "";
    public string AssetKey { get; private set; } = "";
    public GameObject Model => model;
    /// <summary>
    /// True when the catalog gives an empty model asset key for ItemKey, even though AssetKey comes
    /// from the ground key.
    /// </summary>
    public bool IsPlaceholder => ItemModelCatalog.ModelAssetKeyOf(ItemKey).Length == 0;

    public bool Load(string itemKey, out string reason)
    {
        // Disposing first means a reload never leaves the previous root, camera or texture behind.
        Dispose(); ItemKey = itemKey ?? ""; AssetKey = ItemModelCatalog.GroundAssetKeyOf(itemKey); reason = "";
        // Fails before creating anything if the prefab is not already in memory or is not a
        // GameObject; reason is a UI key that Draw can show.
        if (!AssetCache.Memory.TryGetValue(ItemModelCatalog.PrefabPathOf(AssetKey), out var raw) || !(raw is GameObject source)) { reason = "item_model_not_loaded"; return false; }
        // Root stays inactive during setup, so scripts on the clone do not receive Awake or
        // OnEnable before they are stripped.
        root = new GameObject("ItemPreview (visual only)"); root.SetActive(false); root.transform.position = Origin;
        model = UnityEngine.Object.Instantiate(source, root.transform, false); baseScale = 1f;
        // includeInactive covers disabled children too, and DestroyImmediate removes them before
        // root is activated.
        foreach (var behaviour in model.GetComponentsInChildren<MonoBehaviour>(true)) UnityEngine.Object.DestroyImmediate(behaviour);
        foreach (var joint in model.GetComponentsInChildren<Joint>(true)) UnityEngine.Object.DestroyImmediate(joint);
        foreach (var collider in model.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(collider);
        foreach (var body in model.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(body);
        foreach (var audio in model.GetComponentsInChildren<AudioSource>(true)) UnityEngine.Object.DestroyImmediate(audio);
        foreach (var cam in model.GetComponentsInChildren<Camera>(true)) UnityEngine.Object.DestroyImmediate(cam);
        foreach (var lamp in model.GetComponentsInChildren<Light>(true)) UnityEngine.Object.DestroyImmediate(lamp);
        // Animators and particle objects are switched off rather than removed.
        foreach (var animator in model.GetComponentsInChildren<Animator>(true)) animator.enabled = false;
        foreach (var particle in model.GetComponentsInChildren<ParticleSystem>(true)) particle.gameObject.SetActive(false);
        foreach (var renderer in model.GetComponentsInChildren<Renderer>(true)) { renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false; }
        Texture = new RenderTexture(384, 384, 24) { name = "ItemPreview" };
        var cameraObject = new GameObject("ItemPreviewCamera"); cameraObject.transform.SetParent(root.transform, false);
        camera = cameraObject.AddComponent<Camera>();
        camera.cullingMask = 1 << PreviewLayer; camera.clearFlags = CameraClearFlags.SolidColor; camera.backgroundColor = UiTheme.ControlBackground;
        camera.fieldOfView = 30f; camera.nearClipPlane = .01f; camera.targetTexture = Texture; camera.depth = -100f;
        var lightObject = new GameObject("ItemPreviewLight"); lightObject.transform.SetParent(root.transform, false);
        lightObject.transform.localRotation = Quaternion.Euler(40f, 150f, 0f);
        var light = lightObject.AddComponent<Light>(); light.type = LightType.Directional; light.cullingMask = 1 << PreviewLayer;
        light.shadows = LightShadows.None; light.intensity = 1.15f;
        // Order matters: layers are set and world cameras masked before activation. Frame runs
        // last because it only counts renderers that are active in the hierarchy.
        SetLayer(root.transform); MaskWorldCameras(); root.SetActive(true); Frame(); return true;
    }

    public void Apply(forever.RuntimeSupport.ItemVisualPreset preset)
    {
        if (model == null) return;
        // Placeholder models already own their proportions and attachments. Never inherit stale catalog offsets or fixed hand props.
        if (IsPlaceholder) preset = null;
        // The preset scale multiplies the framing scale; for example, baseScale 2 and preset.Scale
        // 1.5 give three times initialScale.
        float scale = baseScale * (preset == null ? 1f : preset.Scale);
        model.transform.localScale = initialScale * scale;
        // Shifts the pivot so the scaled, rotated bounds centre lands on root, keeping the model
        // at the orbit's centre.
        model.transform.position = root.transform.position - model.transform.rotation * (centerOffset * scale);
        ItemVisualRuntime.Apply(model, preset, true);
    }

    void Frame()
    {
        // Falls back to a 0.1 cube at the pivot when no enabled, active renderer exists.
        var bounds = new Bounds(model.transform.position, Vector3.one * .1f); bool has = false;
        foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
            if (renderer.enabled && renderer.gameObject.activeInHierarchy) { if (!has) bounds = renderer.bounds; else bounds.Encapsulate(renderer.bounds); has = true; }
        initialScale = model.transform.localScale;
        // Normalises the half-diagonal to one unit; extents (0.3, 0.4, 0) give radius 0.5 and
        // baseScale 2. The 0.05 floor caps the scale at 20.
        float radius = Mathf.Max(.05f, bounds.extents.magnitude); baseScale = 1f / radius;
        centerOffset = Quaternion.Inverse(model.transform.rotation) * (bounds.center - model.transform.position);
        model.transform.localScale = initialScale * baseScale;
        model.transform.position = root.transform.position - model.transform.rotation * (centerOffset * baseScale); Place();
    }

    void Place()
    {
        if (camera == null) return;
        // Distance at which a unit-radius sphere fits half of the 30° field of view: 1/sin 15° ≈
        // 3.86, times a 1.2 margin ≈ 4.64.
        float fit = 1f / Mathf.Sin(15f * Mathf.Deg2Rad) * 1.2f; var orbit = Quaternion.Euler(pitch, yaw, 0f);
        camera.transform.localPosition = orbit * new Vector3(0f, 0f, -fit); camera.transform.localRotation = orbit; camera.farClipPlane = fit + 30f;
    }

    public void Rotate(float yawDegrees, float pitchDegrees = 0f)
    {
        // Yaw wraps into [0, 360), and pitch is clamped to ±80 so the orbit never flips over the
        // top.
        yaw = Mathf.Repeat(yaw + yawDegrees, 360f); pitch = Mathf.Clamp(pitch + pitchDegrees, -80f, 80f); Place();
    }

    public void LateUpdate()
    {
        // Masking again every frame also catches cameras created after Load.
        if (root == null) return; MaskWorldCameras(); root.transform.position = Origin;
    }

    /// <summary>Draws and manipulates the preview while its owning screen still has GUI focus. The screen owns liveness and writes no authority state.</summary>
    public void Draw(Rect rect, string missingReason)
    {
        Event e = Event.current;
        int control = GUIUtility.GetControlID((nameof(ItemVisualPreview) + "Rotation").GetHashCode(), FocusType.Passive, rect);
        if (dragControl != 0)
        {
            // Drops a stale drag when another control took hot control, the GUI is disabled, or a
            // repaint finds the button already released.
            if (GUIUtility.hotControl != dragControl || !GUI.enabled || (e.type == EventType.Repaint && !Input.GetMouseButton(0))) ReleaseDrag();
        }
        if (Texture != null) GUI.DrawTexture(rect, Texture, ScaleMode.ScaleToFit, false);
        else UiTheme.DrawPanel(rect, UiTheme.ControlBackground, true);
        if (Texture == null)
        {
            // Uses "item_no_model" when no reason is given.
            GUI.Label(rect, Localization.Ui(string.IsNullOrEmpty(missingReason) ? "item_no_model" : missingReason), new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, wordWrap = true });
            return;
        }
        if (e.type == EventType.MouseDown && e.button == 0 && rect.Contains(e.mousePosition) && GUI.enabled && GUIUtility.hotControl == 0)
        {
            // A drag starts only when no other control is hot; it clears keyboard focus and
            // consumes the click.
            dragControl = control; GUIUtility.hotControl = control; GUIUtility.keyboardControl = 0; e.Use(); return;
        }
        if (dragControl != 0 && GUIUtility.hotControl == dragControl && e.type == EventType.MouseDrag)
        {
            // Horizontal movement yaws 0.6° per pixel, and vertical movement pitches 0.4° per
            // pixel.
            Rotate(e.delta.x * 0.6f, e.delta.y * .4f); e.Use(); return;
        }
        // Catch the release even if the pointer left the preview.
        if (dragControl != 0 && e.rawType == EventType.MouseUp && e.button == 0) { ReleaseDrag(); if (e.type != EventType.Used) e.Use(); }
    }

    void ReleaseDrag()
    {
        // Clears hotControl only if this preview still holds it.
        if (dragControl != 0 && GUIUtility.hotControl == dragControl) GUIUtility.hotControl = 0;
        dragControl = 0;
    }

    void MaskWorldCameras()
    {
        // Keep the world cameras out of the private preview layer. UI still overlays.
        var cameras = Camera.allCamerasCount <= cameraBuffer.Length ? cameraBuffer : Camera.allCameras;
        // When the buffer is used, the count comes from GetAllCameras rather than the buffer
        // length.
        int count = cameras == cameraBuffer ? Camera.GetAllCameras(cameraBuffer) : cameras.Length;
        int previewMask = ~(1 << PreviewLayer);
        // Skips the preview camera and clears only bit 31, leaving the other layers intact.
        for (int i = 0; i < count; i++) if (cameras[i] != camera) cameras[i].cullingMask &= previewMask;
    }

    static void SetLayer(Transform transform)
    {
        // Recursion also reaches the camera and light objects added under root.
        transform.gameObject.layer = PreviewLayer; foreach (Transform child in transform) SetLayer(child);
    }

    public void Dispose()
    {
        ReleaseDrag();
        // Detaches the target before the texture is released below.
        if (camera != null) { camera.enabled = false; camera.targetTexture = null; }
        // Deactivates at once because Destroy only takes effect at the end of the frame.
        if (root != null) { root.SetActive(false); UnityEngine.Object.Destroy(root); }
        if (Texture != null) { Texture.Release(); UnityEngine.Object.Destroy(Texture); }
        root = model = null; camera = null; Texture = null; ItemKey = AssetKey = "";
    }
}
