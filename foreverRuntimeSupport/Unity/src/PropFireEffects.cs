using UnityEngine;
using UnityEngine.Rendering;

namespace forever.RuntimeSupport
{
    /// <summary>
    /// The fire of a torch (placed or in hand) or a campfire: flame particles and a warm,
    /// flickering point light on a child "Fire", at the top of a torch's meshes or low in the
    /// middle of a campfire's, in the model's own axes so that it follows a tilted torch and a
    /// prop on the curved ground. The seed (an entity or character id hash) sets the flicker's
    /// phase, so that fires side by side do not pulse in step.
    /// </summary>
    public static class PropFireEffects
    {
        static Material flameMaterial;

        public static void Attach(GameObject target, bool campfire, int seed)
        {
            Bounds bounds = ModelInspection.MeshBounds(target.transform);
            var fire = new GameObject("Fire");
            fire.transform.SetParent(target.transform, false);
            fire.transform.localPosition = new Vector3(bounds.center.x, campfire ? bounds.min.y + bounds.size.y * 0.3f : bounds.max.y, bounds.center.z);

            var flames = fire.AddComponent<ParticleSystem>();
            var main = flames.main;
            main.loop = true;
            // World space leaves a trail behind a torch that is carried.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = campfire ? 0.9f : 0.5f;
            main.startSpeed = campfire ? 0.9f : 0.5f;
            main.startSize = campfire ? 0.45f : 0.14f;
            main.startColor = new Color(1f, 0.62f, 0.2f, 0.9f);
            main.maxParticles = campfire ? 120 : 40;
            var emission = flames.emission;
            emission.rateOverTime = campfire ? 60f : 25f;
            // The cone emits along its local z; turned by -90° about x it rises along the prop's up.
            var shape = flames.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.rotation = new Vector3(-90f, 0f, 0f);
            shape.scale = campfire ? new Vector3(0.3f, 0.3f, 1f) : new Vector3(0.05f, 0.05f, 1f);
            var colour = flames.colorOverLifetime;
            colour.enabled = true;
            var fade = new Gradient();
            fade.SetKeys(new[] { new GradientColorKey(new Color(1f, 0.85f, 0.4f), 0f), new GradientColorKey(new Color(0.9f, 0.25f, 0.05f), 1f) },
                new[] { new GradientAlphaKey(0.9f, 0f), new GradientAlphaKey(0f, 1f) });
            colour.color = fade;
            var size = flames.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.2f));
            var renderer = fire.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = FlameMaterial();
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            flames.Play();

            var light = fire.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.6f, 0.25f);
            light.range = campfire ? 10f : 6f;
            light.shadows = LightShadows.None;
            var flicker = fire.AddComponent<PropFireFlicker>();
            flicker.lamp = light;
            flicker.brightness = campfire ? 1.8f : 1.2f;
            flicker.phase = (seed & 1023) * 0.1f;
        }

        /// <summary>One shared material: a soft round spot, tinted by each particle's colour.</summary>
        static Material FlameMaterial()
        {
            if (flameMaterial != null) return flameMaterial;
            var spot = new Texture2D(32, 32, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    float falloff = 1f - Mathf.Clamp01(new Vector2(x - 15.5f, y - 15.5f).magnitude / 16f);
                    spot.SetPixel(x, y, new Color(1f, 1f, 1f, falloff * falloff));
                }
            spot.Apply();
            return flameMaterial = new Material(Shader.Find("Sprites/Default")) { name = "PropFire", mainTexture = spot };
        }
    }

    /// <summary>Moves a fire light's intensity around its brightness with two unrelated waves.</summary>
    sealed class PropFireFlicker : MonoBehaviour
    {
        public Light lamp;
        public float brightness, phase;

        void Update()
        {
            float t = Time.time;
            lamp.intensity = brightness * (0.85f + 0.1f * Mathf.Sin(t * 11f + phase) + 0.05f * Mathf.Sin(t * 23.7f + phase * 1.7f));
        }
    }
}
