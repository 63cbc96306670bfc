// Stand-in for the Unity engine: particles and audio. Nothing is emitted or heard; systems and
// sources hold what is set on them.
using System;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4, Box = 5, Circle = 10 }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; private set; } = Array.Empty<GradientColorKey>();
        public GradientAlphaKey[] alphaKeys { get; private set; } = Array.Empty<GradientAlphaKey>();

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }

    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constant;
            public float curveMultiplier;
            public AnimationCurve curve;

            public MinMaxCurve(float constant) { this.constant = constant; curveMultiplier = 0f; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constant = 0f; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color color;
            public Gradient gradient;
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient { color = color };
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient { gradient = gradient };
        }

        public struct Particle
        {
            public Vector3 position { get; set; }
        }

        public struct MainModule
        {
            public int maxParticles { get; set; }
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public bool loop { get; set; }
            public bool playOnAwake { get; set; }
            public MinMaxCurve startLifetime { get; set; }
            public MinMaxCurve startSpeed { get; set; }
            public MinMaxCurve startSize { get; set; }
            public MinMaxGradient startColor { get; set; }
        }

        public struct EmissionModule
        {
            public MinMaxCurve rateOverTime { get; set; }
        }

        public struct ShapeModule
        {
            public ParticleSystemShapeType shapeType { get; set; }
            public Vector3 position { get; set; }
            public Vector3 rotation { get; set; }
            public Vector3 scale { get; set; }
        }

        public struct VelocityOverLifetimeModule
        {
            public bool enabled { get; set; }
            public ParticleSystemSimulationSpace space { get; set; }
            public MinMaxCurve x { get; set; }
            public MinMaxCurve y { get; set; }
            public MinMaxCurve z { get; set; }
        }

        public struct SizeOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve size { get; set; }
        }

        public struct ColorOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxGradient color { get; set; }
        }

        public struct NoiseModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve strength { get; set; }
            public float frequency { get; set; }
        }

        /// <summary>
        /// Each module getter returns a fresh default struct, so a value set on it is lost and
        /// reads back as default, while in Unity a module writes through to its particle system.
        /// </summary>
        public MainModule main => default;
        public EmissionModule emission => default;
        public ShapeModule shape => default;
        public VelocityOverLifetimeModule velocityOverLifetime => default;
        public SizeOverLifetimeModule sizeOverLifetime => default;
        public ColorOverLifetimeModule colorOverLifetime => default;
        public NoiseModule noise => default;

        public bool isPlaying { get; private set; }
        /// <summary>
        /// No particles exist here: the count is always 0 and GetParticles copies none, where Unity
        /// reports the live particles.
        /// </summary>
        public int particleCount => 0;

        public void Play() => isPlaying = true;
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => isPlaying = false;
        public void Clear() { }
        public int GetParticles(Particle[] particles) => 0;
        public void SetParticles(Particle[] particles, int size) { }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
    }

    public class AudioClip : Object
    {
        public float length { get; set; }

        /// <summary>The length of a RIFF WAV file: its data chunk's bytes over the format's bytes per second; 0 for anything else.</summary>
        internal static float WavSeconds(byte[] wav)
        {
            if (wav.Length < 12 || System.Text.Encoding.ASCII.GetString(wav, 0, 4) != "RIFF") return 0f;
            int bytesPerSecond = 0;
            for (int at = 12; at + 8 <= wav.Length; at += 8 + BitConverter.ToInt32(wav, at + 4))
            {
                string chunk = System.Text.Encoding.ASCII.GetString(wav, at, 4);
                if (chunk == "fmt " && at + 20 <= wav.Length) bytesPerSecond = BitConverter.ToInt32(wav, at + 16);
                else if (chunk == "data" && bytesPerSecond > 0) return BitConverter.ToInt32(wav, at + 4) / (float)bytesPerSecond;
            }
            return 0f;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        /// <summary>
        /// Nothing acts on this here: an AudioSource is not a MonoBehaviour and gets no Awake, so
        /// it starts playing only through Play, unlike Unity, which plays the clip on awake.
        /// </summary>
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public bool isPlaying { get; private set; }
        /// <summary>
        /// Once true, isPlaying stays true and does not turn false when the clip's length has
        /// passed, as it does in Unity.
        /// </summary>
        public void Play() => isPlaying = clip != null;
    }

    public class AudioListener : Behaviour { }
}
