/*
 * Maps sun exposure and cloudiness to daylight, shadow strength and cloud threshold.
 */
using System;

namespace forever.Terrain.Unity;

public static class EnvironmentalLighting {
    public static double Daylight(double sunExposure, double twilightBand, double fullDaylightExposure) {
        // Smoothstep; with twilight .1, full .3 and exposure 0, value .25 gives about .156.
        double value = Clamp01((sunExposure + twilightBand) / Math.Max(.001, fullDaylightExposure + twilightBand));
        return value * value * (3 - 2 * value);
    }

    public static double SunShadowStrength(double daylight) => .85 * Clamp01(daylight);

    public static double CloudThreshold(double cloudiness) => .85 - .65 * Clamp01(cloudiness);

    static double Clamp01(double value) => Math.Max(0, Math.Min(1, value));
}
