/*
 * Hides a character's own body when the view camera comes close to its eye, as in first person. In
 * that state the body still casts shadows. Renderer states are captured once in Start and restored
 * when the camera moves away or the component is disabled.
 */
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Execution order 1000 runs LateUpdate after scripts at the default order, so the distance check
/// sees camera positions set earlier in the frame.
/// </summary>
[DefaultExecutionOrder(1000)]
public sealed class FirstPersonVisibility : MonoBehaviour
{
    public Camera ViewCamera;
    public Transform Eye;
    private Renderer[] renderers;
    private ShadowCastingMode[] original;
    private bool[] originallyOff;
    private bool hidden;
    public bool IsHidden => hidden;

    private void Start()
    {
        renderers = GetComponentsInChildren<Renderer>(true);
        original = new ShadowCastingMode[renderers.Length];
        originallyOff = new bool[renderers.Length];
        for (var i = 0; i < renderers.Length; i++)
        {
            original[i] = renderers[i].shadowCastingMode;
            originallyOff[i] = renderers[i].forceRenderingOff;
        }
    }

    private void LateUpdate()
    {
        if (ViewCamera == null || Eye == null || renderers == null) return;
        var value = Vector3.Distance(ViewCamera.transform.position, Eye.position) < 0.65f;
        // SetHidden runs only when the state changes, not every frame.
        if (value == hidden) return;
        SetHidden(value);
    }

    private void SetHidden(bool value)
    {
        hidden = value;
        for (var i = 0; i < renderers.Length; i++)
        {
            if (renderers[i] == null) continue;
            // Hidden renderers switch to shadows only, except those that never cast shadows. Those
            // would draw nothing useful, so they are forced off instead.
            renderers[i].shadowCastingMode = value
                ? (original[i] == ShadowCastingMode.Off ? ShadowCastingMode.Off : ShadowCastingMode.ShadowsOnly)
                : original[i];
        }
        for (var i = 0; i < renderers.Length; i++)
        {
            if (renderers[i] == null) continue;
            renderers[i].forceRenderingOff = originallyOff[i] || (value && original[i] == ShadowCastingMode.Off);
        }
    }

    private void OnDisable()
    {
        if (hidden && renderers != null) SetHidden(false);
    }
}
