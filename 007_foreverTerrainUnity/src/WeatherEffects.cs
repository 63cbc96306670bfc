using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace forever.Terrain.Unity
{
    // Weather particles and a lava mist for the scene camera. The camera is
    // the floating origin and these systems simulate in world space, so both
    // move with it and shift their live particles when the origin recentres.
    public sealed class WeatherEffects : MonoBehaviour
    {
        private ParticleSystem rain, snow, sand, steam;
        private Material material;
        private readonly ParticleSystem.Particle[] steamParticles = new ParticleSystem.Particle[EnvironmentVisibility.MaxSteamParticles];
        private WeatherSample weather;
        private float targetRain, targetSnow, targetFog, targetSand;
        private float rainIntensity, snowIntensity, fogDensity, sandIntensity;
        private double rainRate, snowRate, sandRate, fogRate, steamRate;
        private float steamIntensity;
        private double lavaDistance = double.PositiveInfinity;
        private Vec3d lavaPosition;
        private bool hasLava;
        private Vector3 windVelocity;
        private bool suppressed;

        public float RainIntensity => rainIntensity;
        public float SnowIntensity => snowIntensity;
        public float FogDensity => fogDensity;
        public float SandIntensity => sandIntensity;
        public float SteamIntensity => steamIntensity;
        public int SteamParticleCount => steam != null ? steam.particleCount : 0;
        public int LavaProbesLastSample { get; private set; }

        public static WeatherEffects Create(Transform parent)
        {
            GameObject host = new GameObject("WeatherEffects");
            if (parent != null) host.transform.SetParent(parent, false);
            return host.AddComponent<WeatherEffects>();
        }

        public void SetWeather(WeatherSample sample)
        {
            weather = sample;
            // Falling snow is a distinct forecast state with its own measured
            // input rate. Using the rain channel for both would either make snow
            // unable to accumulate or make rain falsely show flakes.
            float precipitation = (float)sample.Precipitation;
            // Snow and rain never share one sample: the precipitation value goes to exactly one
            // channel.
            bool frozenPrecipitation = sample.Kind == WeatherKind.Snow;
            targetRain = frozenPrecipitation ? 0 : precipitation;
            targetSnow = frozenPrecipitation ? precipitation : 0;
            windVelocity = TerrainConvert.ToVector3(sample.WindDirection) * (float)sample.WindMetersPerSecond;
        }

        public void SetEnvironment(PlanetTerrain terrain, Vec3d viewer)
        {
            // Near the planet centre there is no usable up direction. Returning early keeps the
            // previous fog, sand and lava state.
            if (terrain == null || viewer.LengthSquared < 1.0)
                return;
            TerrainSample landform = terrain.Sample(viewer.Normalized());
            // Dust remains a regional atmosphere: it takes visibility from the
            // horizon without replacing close terrain and the surface scatterer.
            targetFog = (float)EnvironmentVisibility.FogDensity(weather, landform.Moisture);
            targetSand = (float)EnvironmentVisibility.SandStrength(weather, landform.Moisture, landform.Sand);

            // Probe the viewer's cell and a ring around it: the camera is
            // normally a few metres above a basin floor, and the visible lava
            // itself is often one cell away from that floor.
            hasLava = false;
            lavaDistance = double.PositiveInfinity;
            LavaProbesLastSample = 0;
            // Without hydrology, lava is reported absent, but the fog and sand targets above still
            // apply.
            if (terrain.Hydrology == null || terrain.StandingWater == null)
                return;
            Vec3d up = viewer.Normalized();
            // The helper axis is Y unless up is nearly parallel to it (|y| >= 0.9). X is used
            // then, so the cross product never collapses to zero.
            Vec3d tangent = Vec3d.Cross(up, Math.Abs(up.Y) < 0.9 ? Vec3d.UnitY : new Vec3d(1, 0, 0)).Normalized();
            Vec3d bitangent = Vec3d.Cross(up, tangent);

            // Probe 0 is the viewer's own point. Probes 1 to 8 sit 24 units out in the tangent
            // plane at 45° steps.
            for (int i = 0; i < EnvironmentVisibility.LavaProbeCount; i++)
            {
                double angle = i * Math.PI / 4.0;
                Vec3d probe = viewer + (i == 0 ? Vec3d.Zero :
                    tangent * (EnvironmentVisibility.LavaProbeRadius * Math.Cos(angle)) + bitangent * (EnvironmentVisibility.LavaProbeRadius * Math.Sin(angle)));
                Vec3d sample = probe.Normalized();
                LavaProbesLastSample++;
                int cell = terrain.Hydrology.CellAt(sample);
                if (!terrain.StandingWater.MayContainLiquid(cell, LiquidKind.Lava))
                    continue;
                Lake lake = terrain.StandingWater.LakeAt(terrain, terrain.Hydrology, cell, sample,
                    terrain.Height(sample), LiquidKind.Lava);
                if (lake == null)
                    continue;
                // The mist source sits 0.3 above the lake level.
                Vec3d surface = sample * (terrain.Radius + lake.Level + 0.3);
                double d = (surface - viewer).Length;
                // Only lava within 40 units counts, and the nearest hit wins.
                if (d < lavaDistance && d < 40.0)
                {
                    hasLava = true;
                    lavaDistance = d;
                    lavaPosition = surface;
                }
            }
        }

        public void SetSuppressed(bool value)
        {
            // Runs only on the transition into suppression. Fog is not reset here and eases out
            // through Advance instead.
            if (value && !suppressed)
            {
                // Reset the measured state as well as clearing the emitters, so
                // nothing stale returns when suppression ends.
                rainIntensity = snowIntensity = sandIntensity = steamIntensity = 0;
                rainRate = snowRate = sandRate = steamRate = 0;
                if (rain != null) rain.Clear();
                if (snow != null) snow.Clear();
                if (sand != null) sand.Clear();
                if (steam != null) steam.Clear();
            }
            suppressed = value;
        }

        private void Awake()
        {
            // With no graphics device, particles cannot render, so the component switches itself
            // off.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            {
                enabled = false;
                return;
            }

            Shader shader = Resources.Load<Shader>("ForeverPrecipitation");
            if (shader == null || !shader.isSupported)
            {
                // Simulated headless backends may expose a shader without a working
                // GPU program. Particles are optional presentation and must not turn
                // that capability limitation into a failed renderer test.
                enabled = false;
                return;
            }
            material = new Material(shader) { name = "ForeverPrecipitation" };
            // Rain is long, thin streaks; snow is a larger slow flake (a point
            // sprite, not a stretched drop).
            rain = Build("Rain", new Color(0.75f, 0.82f, 0.95f, 0.45f), 0.02f, 0.9f, 22f, true);
            snow = Build("Snow", new Color(1f, 1f, 1f, 0.9f), 0.03f, 9f, 1.6f, false);
            sand = Build("Sand", new Color(0.72f, 0.53f, 0.29f, 0.5f), 0.035f, 2.0f, 0.4f, false);
            // Build places every emitter above the viewer. Sand instead fills a 24 x 12 x 24 box
            // centred on the viewer.
            var sandMain = sand.main;
            sandMain.maxParticles = EnvironmentVisibility.MaxSandParticles;
            var sandShape = sand.shape;
            sandShape.scale = new Vector3(24f, 12f, 24f);
            sandShape.position = Vector3.zero;
            // Gas-like lava mist: small, soft and short lived, drifting up and
            // expanding slowly. A point sprite (not stretched) so it reads as
            // vapour rather than a second rain, and the slow colour fade-in is
            // what makes it look embedded in the lava rather than like fog.
            // Unlike the weather volumes (which follow the viewer), the vapour
            // stays over the rim where it is produced.
            steam = Build("LavaMist", new Color(0.65f, 0.66f, 0.68f, 0.3f), 1.8f, 6f, -2.6f, false);
            var steamMain = steam.main;
            steamMain.maxParticles = EnvironmentVisibility.MaxSteamParticles;
            // Live mist particles stay in place when the host moves; OnOriginShift corrects them
            // on a recentre.
            steamMain.simulationSpace = ParticleSystemSimulationSpace.World;
            var steamShape = steam.shape;
            steamShape.scale = new Vector3(4f, 0.15f, 4f);
            // Replaces the height Build derived from the negative fall speed (-2.6 * 6 * 0.5 + 2 =
            // -5.8).
            steamShape.position = Vector3.zero;
            // World space rather than local: the emitter must not move with the
            // floating origin.
            var vomap = steam.velocityOverLifetime;
            vomap.space = ParticleSystemSimulationSpace.World;
            var som = steam.sizeOverLifetime;
            som.enabled = true;
            // The size multiplier grows from 0.4 to 2.4, so the 1.8 start size goes from 0.72 to
            // 4.32.
            som.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.4f, 1f, 2.4f));
            var cm = steam.colorOverLifetime;
            cm.enabled = true;
            Gradient g = new Gradient();
            // Alpha is 0 at birth, peaks at 0.8 at 15% of life and returns to 0 at death, so puffs
            // never pop in or out.
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.8f, 0.15f), new GradientAlphaKey(0f, 1f) });
            cm.color = g;
            // Only subscribed when Awake gets this far. OnDestroy unsubscribes either way.
            FloatingOrigin.Shifted += OnOriginShift;
        }

        private ParticleSystem Build(string name, Color color, float size, float lifetime, float fallSpeed, bool streak)
        {
            GameObject host = new GameObject(name);
            host.transform.SetParent(transform, false);
            ParticleSystem ps = host.AddComponent<ParticleSystem>();
            // A new system would otherwise start on its own. Drive alone decides when emission
            // starts.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.startLifetime = lifetime;
            main.startSpeed = 0f;
            main.startSize = size;
            main.startColor = color;
            // Unity's default pool is only 1000 particles. A storm at the top
            // of the range must not be capped.
            main.maxParticles = 6000;

            // A flat emitter high above, covering the viewer's area.
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(30f, 0.1f, 30f);
            // Half the fall distance over one lifetime plus 2. Rain gives 22 * 0.9 * 0.5 + 2 =
            // 11.9, snow 1.6 * 9 * 0.5 + 2 = 9.2.
            shape.position = new Vector3(0f, fallSpeed * lifetime * 0.5f + 2f, 0f);
            shape.rotation = Vector3.zero;

            var velocity = ps.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.Local;
            velocity.y = -fallSpeed;

            if (!streak)
            {
                // Snow drifts rather than falling dead straight.
                var noise = ps.noise;
                noise.enabled = true;
                noise.strength = 0.6f;
                noise.frequency = 0.4f;
            }

            var renderer = host.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            renderer.renderMode = streak ? ParticleSystemRenderMode.Stretch : ParticleSystemRenderMode.Billboard;
            if (streak)
            {
                renderer.velocityScale = 0.012f;
                renderer.lengthScale = 1.2f;
            }
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return ps;
        }

        private void LateUpdate()
        {
            Advance(Time.deltaTime);
        }

        public void Advance(float deltaTime)
        {
            // Advance is public and may run after Awake disabled the component; rain is null then.
            if (rain == null)
                return;
            // Precipitation establishes over seconds, not on a single-frame cut:
            // a rain volume changing density between two adjacent frames would
            // read as a strobe over the terrain. Fog establishes a touch slower
            // than precipitation, as on the ground.
            double establishTime = 2.0;
            double recedeTime = 4.0;

            // Precipitation settles over 2 s, and sand and fog over 4 s.
            rainIntensity = Damp(rainIntensity, suppressed ? 0f : targetRain, ref rainRate,
                establishTime, deltaTime);
            snowIntensity = Damp(snowIntensity, suppressed ? 0f : targetSnow, ref snowRate,
                establishTime, deltaTime);
            sandIntensity = Damp(sandIntensity, suppressed ? 0f : targetSand, ref sandRate,
                recedeTime, deltaTime);
            fogDensity = Damp(fogDensity, suppressed ? 0f : targetFog, ref fogRate,
                recedeTime, deltaTime);
            // Suppression is handed to SteamStrength rather than forcing a zero target here.
            steamIntensity = Damp(steamIntensity, hasLava
                ? (float)EnvironmentVisibility.SteamStrength(weather, lavaDistance, suppressed) : 0f,
                ref steamRate, establishTime, deltaTime);

            Camera camera = Camera.main;
            if (camera != null)
            {
                Vector3 up = PlanetUp(camera.transform.position);
                // Following the camera and aligning local up with planet up makes the local-space
                // fall point toward the ground anywhere on the sphere.
                transform.position = camera.transform.position;
                transform.rotation = Quaternion.FromToRotation(Vector3.up, up);
            }
            Drive(rain, rainIntensity, 4000f);
            Drive(snow, snowIntensity, 900f);
            // Windblown dust is driven side-on by the wind so its blowing
            // direction reads as wind travel rather than rain or snow.
            var svo = sand.velocityOverLifetime;
            // Only the horizontal wind is applied. Y keeps Build's 0.4 fall for sand.
            Vector3 localWind = transform.InverseTransformDirection(windVelocity);
            svo.x = localWind.x;
            svo.z = localWind.z;
            Drive(sand, sandIntensity, 150f);

            // The lava mist keeps its plume over the rim.
            if (hasLava)
            {
                // Without lava the mist emitter stays where it was last placed.
                steam.transform.position = FloatingOrigin.ToLocal(lavaPosition);
                steam.transform.rotation = Quaternion.FromToRotation(Vector3.up,
                    TerrainConvert.ToVector3(lavaPosition.Normalized()));
            }
            // Before any lava has been found the position is zero and has no direction, so world
            // up is used instead.
            Vector3 outward = lavaPosition.LengthSquared > 1.0
                ? TerrainConvert.ToVector3(lavaPosition.Normalized()) : Vector3.up;
            // The mist rises at 2.6 along the outward normal and takes 12% of the wind.
            Vector3 lavaVelocity = windVelocity * 0.12f + outward * 2.6f;
            var svol = steam.velocityOverLifetime;
            svol.x = lavaVelocity.x;
            svol.y = lavaVelocity.y;
            svol.z = lavaVelocity.z;
            Drive(steam, steamIntensity, 80f);

            // Use Unity's fog color, but blend toward a warm dust tint with a
            // luminance floor as the sand intensity grows.
            Shader.SetGlobalVector("_ForeverWeatherOcclusion",
                new Vector4((float)EnvironmentVisibility.WeatherExtinction(fogDensity, sandIntensity),
                    sandIntensity, 0f, 0f));
            Color natural = RenderSettings.fogColor;
            // The 0.08 floor stops the dust tint going black under dark fog. Grey fog of 0.5 gives
            // dust (0.5, 0.38, 0.215).
            float naturalLuminance = Mathf.Max(0.08f, (natural.r + natural.g + natural.b) / 3f);
            Color dustColor = new Color(naturalLuminance, naturalLuminance * 0.76f,
                naturalLuminance * 0.43f);
            Shader.SetGlobalColor("_ForeverWeatherColor",
                Color.Lerp(natural, dustColor, sandIntensity));
        }

        private static float Damp(float current, float target, ref double velocity, double smoothTime,
            float deltaTime)
        {
            return (float)EnvironmentVisibility.SmoothDamp(current, target, ref velocity, smoothTime, deltaTime);
        }

        private void OnOriginShift(Vector3 delta)
        {
            if (steam == null)
                return;
            // Spawned particles are in world space; move the live ones too so
            // the mist does not jump with the recentre.
            int count = steam.GetParticles(steamParticles);
            for (int i = 0; i < count; i++)
                steamParticles[i].position -= delta;
            steam.SetParticles(steamParticles, count);
        }

        private void OnDisable()
        {
            // Clears the extinction so other renderers stop darkening once weather is off.
            Shader.SetGlobalVector("_ForeverWeatherOcclusion", Vector4.zero);
            if (rain != null) rain.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            if (snow != null) snow.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            if (sand != null) sand.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            if (steam != null) steam.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        private static Vector3 PlanetUp(Vector3 unityPosition)
        {
            Vec3d world = FloatingOrigin.ToWorld(unityPosition);
            // A point at or near the planet centre has no outward direction, so world up is used.
            return world.LengthSquared < 1e-6 ? Vector3.up : TerrainConvert.ToVector3(world.Normalized());
        }

        private static void Drive(ParticleSystem ps, float intensity, float maxRate)
        {
            var emission = ps.emission;
            // For example, rain at intensity 0.5 emits 2000 per second.
            emission.rateOverTime = intensity * maxRate;
            // Anything at or below 0.01 counts as off. StopEmitting lets falling particles finish,
            // unlike OnDisable, which clears them.
            if (intensity > 0.01f && !ps.isPlaying)
                ps.Play();
            else if (intensity <= 0.01f && ps.isPlaying)
                ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }

        private void OnDestroy()
        {
            FloatingOrigin.Shifted -= OnOriginShift;
            if (material != null) UnityEngine.Object.Destroy(material);
        }
    }
}
