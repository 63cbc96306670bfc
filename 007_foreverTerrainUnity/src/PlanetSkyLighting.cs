using System;
using System.Threading;
using UnityEngine;
using UnityEngine.Rendering;

namespace forever.Terrain.Unity;

/// <summary>
/// Planet-local sun/moon/ambient presentation. The clock is advanced by the
/// simulation worker; this Unity object smooths its snapshots and never becomes
/// part of simulation state.
/// </summary>
public sealed class PlanetSkyLighting : MonoBehaviour
{
    static readonly int ZenithColorId = Shader.PropertyToID("_ZenithColor");
    static readonly int SunColorId = Shader.PropertyToID("_SunColor");
    static readonly int FogFocusId = Shader.PropertyToID("_ForeverFogFocus");
    static readonly int FogNearFractionId = Shader.PropertyToID("_ForeverFogNearFraction");
    static readonly int RadialFogId = Shader.PropertyToID("_ForeverFog");
    static readonly int UnderwaterId = Shader.PropertyToID("_ForeverUnderwater");
    static readonly int UnderwaterAbsorbId = Shader.PropertyToID("_ForeverUnderwaterAbsorb");
    static readonly int UnderwaterColorId = Shader.PropertyToID("_ForeverUnderwaterColor");
    static readonly int LocalUpId = Shader.PropertyToID("_LocalUp");
    static readonly int SunDirId = Shader.PropertyToID("_SunDir");
    static readonly int MoonDirId = Shader.PropertyToID("_MoonDir");
    static readonly int MoonColorId = Shader.PropertyToID("_MoonColor");
    static readonly int StarVisibilityId = Shader.PropertyToID("_StarVisibility");
    static readonly int CloudStateId = Shader.PropertyToID("_CloudState");
    static readonly int CloudOriginId = Shader.PropertyToID("_CloudOrigin");
    static readonly int CloudColorId = Shader.PropertyToID("_CloudColor");

    /// <summary>Peak sunlight intensity.</summary>
    public float SunMaxIntensity = 1.15f;

    /// <summary>Peak moonlight intensity — dim.</summary>
    public float MoonMaxIntensity = 0.22f;

    /// <summary>
    /// Sun exposure range either side of the horizon over which the light
    /// rises and sets.
    /// </summary>
    public float TwilightBand = 0.12f;

    /// <summary>Sun exposure at which daylight is registered as full.</summary>
    public float FullDaylightExposure = 0.35f;

    /// <summary>Warm white daytime sun colour.</summary>
    public Color SunDayColor = new Color(1.0f, 0.96f, 0.9f);

    /// <summary>Sun colour near the horizon.</summary>
    public Color SunTwilightColor = new Color(1.0f, 0.74f, 0.48f);

    /// <summary>Cool pale blue moonlight colour.</summary>
    public Color MoonColor = new Color(0.62f, 0.7f, 0.86f);

    /// <summary>Renderer procedural sky day zenith colour.</summary>
    public Color DaySkyColor = new Color(0.6f, 0.77f, 0.9f);

    /// <summary>Renderer procedural sky twilight zenith colour.</summary>
    public Color TwilightSkyColor = new Color(0.79f, 0.59f, 0.4f);

    /// <summary>Renderer procedural sky night zenith colour.</summary>
    public Color NightSkyColor = new Color(0.04f, 0.06f, 0.11f);

    /// <summary>Atmospheric horizon haze.</summary>
    public Color DayHazeColor = new Color(0.8f, 0.85f, 0.9f);

    /// <summary>Fraction of the fog end distance at which haze starts.</summary>
    public float FogStartFraction = 0.55f;

    /// <summary>Day-side ambient colour.</summary>
    public Color DayAmbientColor = new Color(0.62f, 0.67f, 0.74f);

    /// <summary>Night-side ambient colour.</summary>
    public Color NightAmbientColor = new Color(0.1f, 0.12f, 0.17f);

    /// <summary>
    /// The worker writes the newest snapshot here and Advance takes it. A snapshot not yet taken is
    /// replaced by the next one, so only the latest is ever applied.
    /// </summary>
    WorldClock pending;
    bool headless;
    Material skyMaterial;
    SceneEnvironmentEffects sceneEffects;
    bool ownsSceneEffects;
    Func<Vector3?> focus;
    Vector3? explicitFocus;
    Vector3? mediumFocus;
    float cloudTarget, precipTarget, fogTarget;
    float cloud, precip, flash, nextLightning;
    float fogBlend;
    double cloudVelocity, precipVelocity, fogVelocity;
    Vector3 cloudWind;
    Vec3d cloudTravel;
    bool thunder;
    float underwaterDepth;
    bool underwaterFresh;
    bool underwaterLava;

    /// <summary>
    /// Planet-surface time this Unity object is displaying — a presentation
    /// mirror, never authoritative, advanced between the simulation worker's
    /// <see cref="Synchronize"/> snapshots.
    /// </summary>
    public WorldClock Clock { get; private set; }

    /// <summary>The sun's directional light, once created.</summary>
    public Light Sun { get; private set; }

    /// <summary>The moon's directional light, once created.</summary>
    public Light Moon { get; private set; }

    /// <summary>Current scalar light level — also the HUD's fallback readout.</summary>
    public float LightLevel { get; private set; }

    /// <summary>
    /// Viewer position from the last update: the main camera, otherwise the
    /// requested focus.
    /// </summary>
    public Vector3 ViewerPosition { get; private set; }

    /// <summary>Whether radial horizon atmospheric fog is currently enabled.</summary>
    public bool HorizonFog { get; private set; }

    /// <summary>Radial fog near distance, metres.</summary>
    public float FogStart => RenderSettings.fogStartDistance;

    /// <summary>Radial fog far distance, metres.</summary>
    public float FogEnd => RenderSettings.fogEndDistance;

    /// <summary>
    /// Focus used by the current medium: the requested focus when usable,
    /// otherwise the viewer position.
    /// </summary>
    public Vector3 MediumFocus { get; private set; }

    /// <summary>Whether <see cref="MediumFocus"/> came from the requested focus.</summary>
    public bool MediumFocusIsCharacter { get; private set; }

    /// <summary>Whether a camera has an installed deferred whole-scene composite.</summary>
    public bool WholeSceneMediumAvailable => sceneEffects != null && sceneEffects.Available;

    /// <summary>
    /// Creates the presentation object under an optional parent.
    /// </summary>
    /// <param name="clock">Initial smoothed clock.</param>
    /// <param name="focus">Focus provider; the viewer is the fallback.</param>
    /// <param name="parent">Optional parent transform.</param>
    public static PlanetSkyLighting Create(
        WorldClock clock, Func<Vector3?> focus, Transform parent = null)
    {
        var owner = new GameObject("PlanetSkyLighting");
        if (parent != null)
        {
            owner.transform.SetParent(parent, false);
        }
        PlanetSkyLighting lighting = owner.AddComponent<PlanetSkyLighting>();
        lighting.Clock = clock ?? new WorldClock();
        lighting.focus = focus;
        return lighting;
    }

    /// <summary>
    /// Publishes the simulation worker's authoritative clock.
    /// The main thread advances its mirror between publications.
    /// </summary>
    public void Synchronize(WorldClock snapshot)
    {
        if (snapshot != null)
        {
            // The mirror receives a clone, not the caller's instance. Null snapshots are ignored,
            // and the mirror then keeps advancing locally.
            Volatile.Write(ref pending, snapshot.Clone());
        }
    }

    void Awake()
    {
        // With a null graphics device, no lights or sky material are made. Advance still moves the
        // clock and LightLevel, then stops before touching rendering.
        headless = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
        if (headless)
        {
            return;
        }
        Sun = CreateLight("Sun", LightShadows.Soft);
        Moon = CreateLight("Moon", LightShadows.None);
        RenderSettings.sun = Sun;
        // The skybox stays empty until Advance assigns the procedural material above water.
        RenderSettings.skybox = null;
        // Flat ambient matches Advance, which sets a single ambientLight colour every frame.
        RenderSettings.ambientMode = AmbientMode.Flat;
        EnsureSkyMaterial();
    }

    void EnsureSkyMaterial()
    {
        if (skyMaterial != null)
        {
            return;
        }
        // If the shader is missing or unsupported, skyMaterial stays null and the camera clears to
        // the fog colour.
        Shader shader = Resources.Load<Shader>("ForeverPlanetSky");
        if (shader != null && shader.isSupported)
        {
            skyMaterial = new Material(shader) { name = "ForeverPlanetSky" };
        }
    }

    /// <summary>Enables smooth atmospheric distance haze around a viewer.</summary>
    public void SetHorizon(float viewDistance)
    {
        // Non-positive distances leave fog settings as they are. Nothing here ever turns
        // HorizonFog off again.
        if (headless || viewDistance <= 0f)
        {
            return;
        }
        if (!HorizonFog)
        {
            HorizonFog = true;
            EnsureSkyMaterial();
        }
        // Heavy rain pulls the horizon in. With viewDistance 1000 and precip 1, end = 1000 * 0.95
        // * 0.55 = 522.5.
        float end = viewDistance * 0.95f * Mathf.Lerp(1f, 0.55f, precip);
        // Full fog caps the end at 150 m but never raises it. In the example above, fogBlend 1
        // gives an end of 150 and a start of 150 * 0.55 = 82.5.
        float comfortableEnd = Mathf.Lerp(end, Mathf.Min(end, 150f), fogBlend);
        RenderSettings.fogMode = FogMode.Linear;
        RenderSettings.fogEndDistance = comfortableEnd;
        // Haze starts at a fixed fraction of the end distance.
        RenderSettings.fogStartDistance = comfortableEnd * Mathf.Clamp(FogStartFraction, 0.05f, 0.95f);
    }

    /// <summary>Destroys the runtime-created sky material.</summary>
    void OnDestroy()
    {
        if (skyMaterial != null)
        {
            Destroy(skyMaterial);
        }
    }

    // Clear the shader globals so the underwater tint and weather occlusion
    // do not persist once this object stops rendering.
    void OnDisable()
    {
        ReleaseSceneEffects();
        Shader.SetGlobalVector(UnderwaterId, Vector4.zero);
        Shader.SetGlobalVector("_ForeverWeatherOcclusion", Vector4.zero);
    }

    void ReleaseSceneEffects()
    {
        // Only a component this object added is destroyed; one already on the camera is left in
        // place.
        if (ownsSceneEffects && sceneEffects != null)
        {
            Destroy(sceneEffects);
        }
        sceneEffects = null;
        ownsSceneEffects = false;
    }

    void EnsureSceneEffects(Camera camera)
    {
        // The component is kept while the main camera is unchanged. Switching cameras releases the
        // previous one first.
        if (sceneEffects != null && sceneEffects.gameObject == camera.gameObject)
        {
            return;
        }
        ReleaseSceneEffects();
        sceneEffects = camera.GetComponent<SceneEnvironmentEffects>();
        if (sceneEffects == null)
        {
            sceneEffects = camera.gameObject.AddComponent<SceneEnvironmentEffects>();
            ownsSceneEffects = true;
        }
    }

    /// <summary>Current lightning flash contribution, zero when there is none.</summary>
    public float Flash => flash;

    /// <summary>Smoothed cloud amount read by the atmosphere pass.</summary>
    public float Cloudiness => cloud;

    /// <summary>
    /// Publishes the simulation's current weather without advancing weather.
    /// </summary>
    public void SetWeather(WeatherSample sample)
    {
        cloudTarget = (float)sample.Cloudiness;
        precipTarget = (float)sample.Precipitation;
        // Fog is only ever on or off as a target. The smoothing in Advance makes the visible
        // change gradual.
        fogTarget = sample.Kind == WeatherKind.Fog ? 1f : 0f;
        thunder = sample.Kind == WeatherKind.Thunderstorm;
        // Wind velocity is integrated into cloudTravel each frame to drift the clouds.
        cloudWind = (TerrainConvert.ToVector3(sample.WindDirection)
            * (float)sample.WindMetersPerSecond);
    }

    /// <summary>
    /// Sets an explicit scene-medium focus, such as a character origin; a focus
    /// too far from the camera falls back to the viewer itself.
    /// </summary>
    public void SetMediumFocus(Vector3 position)
    {
        // An explicit focus takes priority over the focus provider from now on; nothing here
        // clears it.
        explicitFocus = mediumFocus = position;
        if (!headless)
        {
            PushMediumFocus(Camera.main);
        }
    }

    /// <summary>
    /// Simulation-owned underwater state for the viewer. Kept as presentation data
    /// only; this never feeds back into gameplay or persistent state.
    /// </summary>
    public void SetUnderwater(double depthMetres, bool freshWater, bool lava = false)
    {
        // Any positive depth counts as submerged. Zero or a negative depth removes the underwater
        // tint on the next Advance.
        underwaterDepth = (float)depthMetres;
        underwaterFresh = freshWater;
        underwaterLava = lava;
    }

    Light CreateLight(string lightName, LightShadows shadows)
    {
        var source = new GameObject(lightName);
        source.transform.SetParent(transform, false);
        var light = source.AddComponent<Light>();
        light.type = LightType.Directional;
        light.shadows = shadows;
        light.shadowBias = 0.05f;
        light.shadowNormalBias = 0.4f;
        return light;
    }

    void Update()
    {
        Advance(Time.deltaTime);
    }

    /// <summary>
    /// Presentation step: takes any latest simulation-worker snapshot, keeps
    /// time locally between publications, and applies one smooth frame.
    /// </summary>
    public void Advance(float deltaTime)
    {
        if (Clock == null)
        {
            Clock = new WorldClock();
        }
        // Exchange takes and clears the snapshot in one step, so each one is applied exactly once.
        // It replaces the mirror outright, with no blending.
        WorldClock snapshot = Interlocked.Exchange(ref pending, null);
        if (snapshot != null)
        {
            Clock = snapshot;
        }
        else
        {
            Clock.Advance(deltaTime);
        }

        Camera camera = Camera.main;
        Vector3? requested = explicitFocus ?? focus?.Invoke();
        // The camera wins. Without one, the requested focus is used, and failing that, Vector3.up.
        Vector3 viewer = camera != null ? camera.transform.position : (requested ?? Vector3.up);
        ViewerPosition = viewer;
        Vec3d up = FloatingOrigin.ToWorld(viewer);
        // A position at the origin gives no up direction, so world Y is used instead.
        if (up.LengthSquared < 1e-6)
        {
            up = Vec3d.UnitY;
        }
        Vector3 localUp = TerrainConvert.ToVector3(up.Normalized());
        float sun = (float)Clock.SunExposure(up);
        float moon = (float)Clock.MoonExposure(up);
        float day = (float)EnvironmentalLighting.Daylight(sun, TwilightBand, FullDaylightExposure);
        // Moonlight ramps in as moon exposure goes from -0.05 to 0.25. It is scaled by phase:
        // phase 0 gives a quarter of the strength, phase 1 all of it.
        float night = Smooth(Mathf.InverseLerp(-0.05f, 0.25f, moon))
            * (0.25f + 0.75f * (float)Clock.MoonPhase);
        // Twilight peaks at sun exposure 0 and reaches 0 at |sun| >= TwilightBand; the floor of
        // 0.01 guards a zero band. For example, a band of 0.12 and a sun of 0.06 give 0.5.
        float twilight = Smooth(1f - Mathf.Abs(sun) / Mathf.Max(0.01f, TwilightBand));
        const double weatherTime = 4.0;
        cloud = (float)EnvironmentVisibility.SmoothDamp(
            cloud, cloudTarget, ref cloudVelocity, weatherTime, deltaTime);
        precip = (float)EnvironmentVisibility.SmoothDamp(
            precip, precipTarget, ref precipVelocity, weatherTime, deltaTime);
        fogBlend = (float)EnvironmentVisibility.SmoothDamp(
            fogBlend, fogTarget, ref fogVelocity, weatherTime, deltaTime);
        // This runs after precipitation is smoothed, because lightning reads the smoothed value.
        UpdateLightning(deltaTime);
        // Full cloud leaves 30% of the sunlight: cloud 1 gives a factor of 0.3.
        float sunFactor = 1f - 0.7f * Smooth(cloud);
        day *= sunFactor;

        Apply(Sun, TerrainConvert.ToVector3(Clock.SunDirection),
            SunMaxIntensity * day, Color.Lerp(SunTwilightColor, SunDayColor,
                Smooth(Mathf.InverseLerp(0f, FullDaylightExposure, sun))),
            (float)EnvironmentalLighting.SunShadowStrength(day), localUp);
        Apply(Moon, TerrainConvert.ToVector3(Clock.MoonDirection),
            MoonMaxIntensity * night, MoonColor, 0f, localUp);
        // This is set before the headless return so the HUD readout still works without a graphics
        // device.
        LightLevel = Mathf.Clamp01(Mathf.Max(day, night * 0.35f));
        if (headless)
        {
            return;
        }

        if (camera != null)
        {
            EnsureSceneEffects(camera);
        }
        // Refreshed every frame from the explicit focus or the provider, so the focus follows a
        // moving character.
        mediumFocus = requested;
        PushMediumFocus(camera);
        cloudTravel += new Vec3d(cloudWind.x, cloudWind.y, cloudWind.z) * deltaTime;
        RenderSettings.ambientLight = Color.Lerp(NightAmbientColor, DayAmbientColor, LightLevel)
            * Mathf.Lerp(1f, 0.8f, cloud) + Color.white * (flash * 0.6f);
        RenderSettings.reflectionIntensity = Mathf.Lerp(0.2f, 1f, LightLevel);
        Color sky = Color.Lerp(NightSkyColor, TwilightSkyColor,
            Mathf.Max(twilight, night * 0.2f) * (1f - day));
        sky = Color.Lerp(sky, DaySkyColor, day);
        // A floor of 0.04 keeps overcast sky from going fully black at night. The channels lean
        // slightly blue.
        float overcast = Mathf.Max(0.04f, LightLevel) * 0.62f;
        sky = Color.Lerp(sky, new Color(overcast, overcast * 1.03f, overcast * 1.08f),
            Smooth(cloud) * 0.8f);
        sky = Color.Lerp(sky, Color.white, flash * 0.7f);
        Color fogColor = HorizonFog
            ? Color.Lerp(sky, DayHazeColor, 0.5f * day * (1f - cloud))
            : sky;
        fogColor = Color.Lerp(
            fogColor, new Color(overcast * 1.1f, overcast * 1.12f, overcast * 1.15f),
            fogBlend * 0.9f);
        RenderSettings.fogColor = fogColor;
        RenderSettings.fog = HorizonFog;
        Shader.SetGlobalVector(RadialFogId, HorizonFog
            ? new Vector4(RenderSettings.fogStartDistance, RenderSettings.fogEndDistance, 1f, 0f)
            : Vector4.zero);
        // The underwater settings run after the sky and fog and override what was set above,
        // including blending the ambient just assigned.
        bool submerged = underwaterDepth > 0f;
        if (submerged)
        {
            float depth = underwaterDepth;
            Color water = underwaterFresh
                ? new Color(0.08f, 0.38f, 0.34f)
                : new Color(0.04f, 0.28f, 0.52f);
            // Light fades with depth: LightLevel 1 at 10 m gives exp(-0.45), about 0.64, of the
            // tint.
            float lightTint = (0.12f + 0.88f * LightLevel)
                * Mathf.Exp(-depth * 0.045f);
            Color underwater = water * lightTint;
            underwater.a = 1f;
            Vector3 absorption = underwaterFresh
                ? new Vector3(0.22f, 0.07f, 0.09f)
                : new Vector3(0.16f, 0.05f, 0.03f);
            // Lava replaces both the colour and the absorption, whatever underwaterFresh says.
            if (underwaterLava)
            {
                underwater = new Color(0.9f, 0.12f, 0.015f, 1f);
                absorption = new Vector3(1.5f, 3f, 5f);
            }
            Shader.SetGlobalVector(UnderwaterId, new Vector4(1f, 0f, 0f, 0f));
            Shader.SetGlobalVector(UnderwaterAbsorbId,
                new Vector4(absorption.x, absorption.y, absorption.z, 0f));
            Shader.SetGlobalColor(UnderwaterColorId, underwater);
            RenderSettings.ambientLight = Color.Lerp(RenderSettings.ambientLight, underwater, 0.6f);
            // Lava hides light to a fixed 5%. In water, 10 m deep leaves exp(-0.9), about 0.41.
            float hiddenLight = underwaterLava
                ? 0.05f
                : Mathf.Exp(-depth * 0.09f);
            if (Sun != null)
            {
                // This scales the intensity Apply set earlier this frame. Apply resets it next
                // frame, so the reduction does not compound.
                Sun.intensity *= hiddenLight;
            }
            if (Moon != null)
            {
                Moon.intensity *= hiddenLight;
            }
            fogColor = underwater;
            RenderSettings.fogColor = underwater;
            // When the whole-scene composite is active it already applies the
            // underwater medium, so draw-order fog is turned off while submerged.
            if (WholeSceneMediumAvailable)
            {
                RenderSettings.fog = false;
            }
        }
        else
        {
            Shader.SetGlobalVector(UnderwaterId, Vector4.zero);
        }
        // While submerged, the sky material is left unchanged and the camera clears to the
        // underwater colour instead.
        if (skyMaterial != null && !submerged)
        {
            // Subtracting accumulated travel shifts the cloud pattern with the wind.
            Vec3d cloudOrigin = up - cloudTravel;
            skyMaterial.SetVector(CloudOriginId, new Vector4(
                (float)cloudOrigin.X, (float)cloudOrigin.Y, (float)cloudOrigin.Z, 0f));
            skyMaterial.SetVector(CloudStateId, new Vector4(
                (float)EnvironmentalLighting.CloudThreshold(cloud), cloud, precip, 0f));
            Color cloudColor = Color.Lerp(
                new Color(0.09f, 0.11f, 0.16f), new Color(0.94f, 0.96f, 1f), LightLevel);
            cloudColor = Color.Lerp(
                cloudColor, SunTwilightColor, twilight * 0.25f)
                * Mathf.Lerp(1f, 0.55f, precip);
            skyMaterial.SetColor(CloudColorId, cloudColor + Color.white * (flash * 0.7f));
            skyMaterial.SetColor(ZenithColorId, sky);
            skyMaterial.SetVector(LocalUpId, localUp);
            skyMaterial.SetVector(SunDirId,
                TerrainConvert.ToVector3(Clock.SunDirection).normalized);
            Color sunColor = Sun != null ? Sun.color : SunDayColor;
            // Alpha carries the day strength to the sky shader.
            sunColor.a = day;
            skyMaterial.SetColor(SunColorId, sunColor);
            skyMaterial.SetVector(MoonDirId,
                TerrainConvert.ToVector3(Clock.MoonDirection).normalized);
            var moonColor = new Color(0.86f, 0.88f, 0.94f, Mathf.Lerp(1f, 0.35f, day));
            skyMaterial.SetColor(MoonColorId, moonColor);
            // Stars fade in with darkness and are hidden by cloud.
            skyMaterial.SetFloat(StarVisibilityId, Smooth(1f - day * 1.6f - twilight * 0.6f)
                * (1f - Smooth(cloud)));
            RenderSettings.skybox = skyMaterial;
        }
        if (camera != null)
        {
            // Use the procedural skybox when available above water; otherwise
            // clear to the fog colour.
            camera.clearFlags = skyMaterial != null && !submerged
                ? CameraClearFlags.Skybox : CameraClearFlags.Color;
            // When submerged, fogColor already holds the underwater colour.
            camera.backgroundColor = fogColor;
        }
    }

    // The requested focus is used while it is close enough to the camera;
    // otherwise the camera position is the medium focus.
    void PushMediumFocus(Camera camera)
    {
        Vector3 viewer = camera != null ? camera.transform.position : ViewerPosition;
        // Without a camera, any requested focus is accepted. With one, the focus must pass the
        // distance check against the viewer.
        bool exactUsable = mediumFocus.HasValue && (camera == null
            || EnvironmentVisibility.FocusUsable(Vector3.Distance(mediumFocus.Value, viewer)));
        Vector3 focus = exactUsable ? mediumFocus.Value : viewer;
        MediumFocus = focus;
        MediumFocusIsCharacter = exactUsable;
        EnvironmentVisibility.Shape(
            underwaterDepth > 0f, underwaterLava, out double focusAbove, out double start);
        Shader.SetGlobalVector(FogFocusId,
            new Vector4(focus.x, focus.y, focus.z, (float)focusAbove));
        Shader.SetGlobalFloat(FogNearFractionId, (float)start);
    }

    void UpdateLightning(float deltaTime)
    {
        // The flash decays at 4 per second, so a full flash fades in 0.25 s.
        flash = Mathf.MoveTowards(flash, 0f, deltaTime * 4f);
        // Strikes happen only in thunderstorms once the smoothed rain is at least 0.5.
        if (!thunder || precip < 0.5f)
        {
            return;
        }
        if (Time.time < nextLightning)
        {
            return;
        }
        flash = 1f;
        // In 35% of cases the next strike follows within 0.18–0.3 s, giving a double flash.
        // Otherwise it waits 28 times longer, about 5.0–8.4 s.
        nextLightning = Time.time + UnityEngine.Random.Range(0.18f, 0.3f)
            * (UnityEngine.Random.value < 0.35f ? 1f : 28f);
    }

    static void Apply(
        Light light, Vector3 towardsBody, float intensity, Color color,
        float shadowStrength, Vector3 viewerUp)
    {
        if (light == null)
        {
            return;
        }
        // A directional light shines along its forward axis; pick a stable up
        // vector for the rotation, falling back when it is degenerate.
        Vector3 forward = -towardsBody.normalized;
        Vector3 tangentUp = Vector3.ProjectOnPlane(viewerUp, forward);
        if (tangentUp.sqrMagnitude < 1e-6f)
        {
            tangentUp = Vector3.ProjectOnPlane(Vector3.up, forward);
        }
        if (tangentUp.sqrMagnitude < 1e-6f)
        {
            tangentUp = Vector3.right;
        }
        light.transform.rotation = Quaternion.LookRotation(forward, tangentUp.normalized);
        light.color = color;
        light.intensity = intensity;
        // Near-zero intensity disables the light. Shadows are soft only while it is enabled and
        // the strength is meaningful.
        light.enabled = intensity > 0.0001f;
        light.shadowStrength = Mathf.Clamp01(shadowStrength);
        light.shadows = light.enabled && shadowStrength > 0.001f
            ? LightShadows.Soft : LightShadows.None;
    }

    static float Smooth(float value)
    {
        value = Mathf.Clamp01(value);
        // Smoothstep 3t² - 2t³ on the clamped input, for example 0.25 gives 0.15625 and 0.5 gives
        // 0.5.
        return value * value * (3f - 2f * value);
    }
}
