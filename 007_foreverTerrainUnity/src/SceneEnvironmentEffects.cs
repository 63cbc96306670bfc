/*
 * Composites whole-scene weather and underwater effects by blitting the camera's opaque image
 * through a material built from the ForeverSceneEnvironment shader, fed world-space frustum corner
 * rays so the shader can rebuild positions from the depth texture. OnEnable creates that material
 * only with a real graphics device, no scriptable pipeline and a supported shader; otherwise
 * Available stays false and each frame is copied unchanged. The global composite flag is raised in
 * OnPreCull and lowered after the blit, after rendering and on disable, so it reads 1 only during
 * this camera's frame.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace forever.Terrain.Unity;

/// <summary>
/// Whole-scene weather/underwater compositor for the Built-in renderer, applied
/// as an opaque image effect using the camera's depth and frustum corner rays.
/// </summary>
[ExecuteInEditMode]
[RequireComponent(typeof(Camera))]
public sealed class SceneEnvironmentEffects : MonoBehaviour
{
    static readonly int CompositeId = Shader.PropertyToID("_ForeverSceneComposite");
    static readonly int RayBL = Shader.PropertyToID("_EnvironmentRayBL");
    static readonly int RayBR = Shader.PropertyToID("_EnvironmentRayBR");
    static readonly int RayTL = Shader.PropertyToID("_EnvironmentRayTL");
    static readonly int RayTR = Shader.PropertyToID("_EnvironmentRayTR");
    readonly Vector3[] corners = new Vector3[4];
    Camera target;
    Material material;
    bool addedDepth;

    /// <summary>Whether the opaque camera currently has a usable deferred composite.</summary>
    public bool Available => material != null;

    void OnEnable()
    {
        target = GetComponent<Camera>();
        if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
        {
            return;
        }
        if (GraphicsSettings.currentRenderPipeline != null)
        {
            Debug.LogWarning("[" + nameof(SceneEnvironmentEffects)
                + "] Whole-scene medium unavailable: active SRP is unsupported; "
                + "the Built-in camera composite cannot run. Imported buildings "
                + "and characters may remain unobscured.");
            return;
        }
        Shader shader = Resources.Load<Shader>("ForeverSceneEnvironment");
        if (shader == null)
        {
            Debug.LogWarning("[" + nameof(SceneEnvironmentEffects)
                + "] Whole-scene medium unavailable: Resources shader "
                + "'ForeverSceneEnvironment' is missing. Check packaged Terrain "
                + "Resources; imported buildings and characters may remain "
                + "unobscured.");
            return;
        }
        if (!shader.isSupported)
        {
            Debug.LogWarning("[" + nameof(SceneEnvironmentEffects)
                + "] Whole-scene medium unavailable: shader "
                + $"'ForeverSceneEnvironment' is unsupported on {SystemInfo.graphicsDeviceType}. "
                + "Check native shader/compiler logs; imported buildings and "
                + "characters may remain unobscured.");
            return;
        }
        material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
        // Records whether the depth flag was off beforehand, so OnDisable clears only a flag this
        // component set and leaves one another component requested.
        addedDepth = (target.depthTextureMode & DepthTextureMode.Depth) == 0;
        target.depthTextureMode |= DepthTextureMode.Depth;
    }

    void OnPreCull()
    {
        Shader.SetGlobalFloat(CompositeId, Available ? 1f : 0f);
    }

    [ImageEffectOpaque]
    void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        try
        {
            if (!Available)
            {
                // An image effect must still write its destination, so without a material the
                // source is copied through untouched.
                Graphics.Blit(source, destination);
                return;
            }
            SetFrustumRays();
            Graphics.Blit(source, destination, material);
        }
        finally
        {
            // The finally block lowers the flag even if the blit throws, so it cannot stay raised
            // for later cameras.
            Shader.SetGlobalFloat(CompositeId, 0f);
        }
    }

    void SetFrustumRays()
    {
        // The corners are view-space points at distance 1, returned bottom-left, top-left,
        // top-right, bottom-right; rotating them without translating gives world-space ray
        // directions that the shader can scale by depth.
        target.CalculateFrustumCorners(new Rect(0f, 0f, 1f, 1f), 1f,
            Camera.MonoOrStereoscopicEye.Mono, corners);
        Quaternion rotation = target.transform.rotation;
        material.SetVector(RayBL, rotation * corners[0]);
        material.SetVector(RayTL, rotation * corners[1]);
        material.SetVector(RayTR, rotation * corners[2]);
        material.SetVector(RayBR, rotation * corners[3]);
    }

    void OnPostRender()
    {
        Shader.SetGlobalFloat(CompositeId, 0f);
    }

    void OnDisable()
    {
        Shader.SetGlobalFloat(CompositeId, 0f);
        if (addedDepth && target != null)
        {
            target.depthTextureMode &= ~DepthTextureMode.Depth;
        }
        addedDepth = false;
        if (material != null)
        {
            // The material was created with HideAndDontSave, so it is not released with the scene
            // and must be destroyed here.
            Destroy(material);
        }
        material = null;
    }
}
