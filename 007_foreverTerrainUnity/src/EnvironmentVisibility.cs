/*
 * Static, stateless helpers that turn weather and terrain inputs into visibility values. Sand, fog
 * and steam strengths come from a WeatherSample plus moisture and sand levels, and fog and sand
 * together give an extinction coefficient. Distance from a focus point is turned into an optical
 * distance that stays small inside a clear radius, and that distance feeds exponential
 * transmission. SmoothDamp eases changing values toward their targets over time.
 */
using System;

namespace forever.Terrain.Unity;

public static class EnvironmentVisibility {
    public const int MaxSteamParticles = 160, MaxSandParticles = 360, LavaProbeCount = 9;
    public const double LavaProbeRadius = 24, ContextIntervalSeconds = .5, MaxFocusDistance = 60,
        MaxWeatherExtinction = .045, SandExtinction = .035, MediumSmoothSeconds = 4, ParticleSmoothSeconds = 2;
    public const double WeatherClearRadius = 12, WeatherNearFraction = .10;
    public const double WaterClearRadius = 4, WaterNearFraction = .15;
    public const double LavaClearRadius = .25, LavaNearFraction = .35;
    /// <summary>
    /// Full strength needs sand at least .8, moisture at most .1, wind at least 18 m/s and no
    /// precipitation; cold weather or temperatures under 5°C give zero.
    /// </summary>
    public static double SandStrength(WeatherSample weather, double moisture, double sand) =>
        weather.Kind == WeatherKind.Cold || weather.TemperatureC < 5 ? 0
        : Unit((sand - .35) / .45) * Unit((.35 - moisture) / .25) * Unit((weather.WindMetersPerSecond - 5) / 13)
        * (1 - Unit(weather.Precipitation));
    /// <summary>
    /// Haze, precipitation and overcast add separate terms, and the sum is capped at .025.
    /// </summary>
    public static double FogDensity(WeatherSample weather, double moisture) {
        double humidity = Unit((moisture - .35) / .40),
            fair = weather.Kind == WeatherKind.Haze ? .018 * humidity : 0,
            precipitation = .004 * Unit(weather.Precipitation),
            overcast = .003 * humidity * Unit((weather.Cloudiness - .65) / .35);
        return Math.Min(.025, fair + precipitation + overcast);
    }
    /// <summary>
    /// Sand adds up to .035 on top of fog, and the total is capped at MaxWeatherExtinction.
    /// </summary>
    public static double WeatherExtinction(double fogDensity, double sand) =>
        Math.Min(MaxWeatherExtinction, Math.Max(0, fogDensity) + SandExtinction * Unit(sand));
    /// <summary>
    /// Starts at .4, rising to 1 with precipitation, and fades linearly to zero at 40 units from
    /// lava.
    /// </summary>
    public static double SteamStrength(WeatherSample weather, double distanceToLava, bool submerged) =>
        submerged ? 0 : (.4 + .6 * Unit(weather.Precipitation)) *
            Unit(1 - Math.Max(0, distanceToLava) / 40);
    /// <summary>
    /// Lava only matters when submerged; above water the weather shape is always used.
    /// </summary>
    public static void Shape(bool submerged, bool lava, out double clearRadius, out double nearFraction) {
        if (submerged && lava) (clearRadius, nearFraction) = (LavaClearRadius, LavaNearFraction);
        else if (submerged) (clearRadius, nearFraction) = (WaterClearRadius, WaterNearFraction);
        else (clearRadius, nearFraction) = (WeatherClearRadius, WeatherNearFraction);
    }
    /// <summary>
    /// Both branches meet at d = c with equal value and slope, so fog thickens smoothly. With c=12
    /// and f=.1, d=6 gives 1.95 and d=20 gives 14.6.
    /// </summary>
    public static double OpticalDistance(double distanceFromFocus, double clearRadius, double nearFraction) {
        var d = Math.Max(0, distanceFromFocus);
        double c = Math.Max(0.001, clearRadius), f = Unit(nearFraction);
        return d >= c ? d - (1 - f) * c / 2 : f * d + (1 - f) * d * d / (2 * c);
    }
    /// <summary>
    /// Always uses an underwater shape, chosen by whether the medium is lava.
    /// </summary>
    public static double OpticalDistance(double distanceFromFocus, bool lava) {
        Shape(submerged: true, lava, out double c, out double f);
        return OpticalDistance(distanceFromFocus, c, f);
    }
    public static double Transmission(double distanceFromFocus, double absorption, bool lava) =>
        Math.Exp(-OpticalDistance(Math.Max(0, distanceFromFocus), lava) * Math.Max(0, absorption));
    public static double WeatherTransmission(double distanceFromFocus, double extinction) =>
        Math.Exp(-OpticalDistance(distanceFromFocus, WeatherClearRadius, WeatherNearFraction) * Math.Max(0, extinction));
    /// <summary>
    /// NaN fails, and any distance up to 60 passes.
    /// </summary>
    public static bool FocusUsable(double cameraToFocusDistance) =>
        !double.IsNaN(cameraToFocusDistance) && cameraToFocusDistance <= MaxFocusDistance;
    public static double SmoothDamp(double current, double target, ref double velocity, double smoothTime,
        double deltaTime) {
        if (deltaTime <= 0) return current;
        smoothTime = Math.Max(1e-4, smoothTime);
        double omega = 2 / smoothTime, x = omega * deltaTime;
        // The cubic rational term approximates exp(-x).
        double decay = 1 / (1 + x + .48 * x * x + .235 * x * x * x), offset = current - target;
        double shifted = (velocity + omega * offset) * deltaTime;
        velocity = (velocity - omega * shifted) * decay;
        double result = target + (offset + shifted) * decay;
        // If the step overshoots the target, the result snaps to it and velocity is cleared so the
        // value cannot oscillate.
        if ((target - current > 0) == (result > target)) { result = target; velocity = 0; }
        return result;
    }
    static double Unit(double value) => Math.Max(0, Math.Min(1, value));
}
