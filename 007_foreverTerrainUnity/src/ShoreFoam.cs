using System;

namespace forever.Terrain.Unity;

/// <summary>
/// Shoreline foam extent: foam fades with horizontal distance from the waterline,
/// with vertical depth below it, and when the band is narrower than a pixel.
/// Mirrors the shader's law so it can be unit-tested.
/// </summary>
public static class ShoreFoam
{
    /// <summary>
    /// Floor on the bed slope used when converting depth to horizontal
    /// distance, so a flat bed never divides by zero.
    /// </summary>
    public const double MinSlope = 0.03;

    /// <summary>Horizontal foam band width, growing with agitation.</summary>
    public static double Width(double agitation)
        => 1.2 + (1.8 * Clamp01(agitation));

    /// <summary>
    /// Deepest vertical (metres-below-surface) water still receiving foam at
    /// <paramref name="agitation"/>.
    /// </summary>
    public static double MaxVerticalDepth(double agitation)
        => 0.6 + (0.4 * Clamp01(agitation));

    /// <summary>
    /// Horizontal distance equivalent to <paramref name="verticalDepth"/>
    /// metres below the waterline under terrain sloping at
    /// <paramref name="bedSlope"/>; near-flat slopes are floored so this is
    /// always finite.
    /// </summary>
    public static double HorizontalDistance(double verticalDepth, double bedSlope)
        => Math.Max(0.0, verticalDepth) / Math.Max(Math.Abs(bedSlope), MinSlope);

    /// <summary>
    /// Foam strength, in [0, 1], at <paramref name="verticalDepth"/> metres below
    /// the waterline under a <paramref name="bedSlope"/>-sloped bed, reduced when
    /// the band is small compared with <paramref name="pixelFootprint"/>.
    /// </summary>
    public static double Edge(
        double verticalDepth, double bedSlope, double agitation, double pixelFootprint)
    {
        double width = Width(agitation);
        double distance = HorizontalDistance(verticalDepth, bedSlope);
        // The horizontal fade starts at 40% of the band. At agitation 0.5 the width is 2.1, so
        // foam fades between 0.84 m and 2.1 m from the waterline.
        double horizontal = 1.0
            - Smooth(width * 0.4, width, distance);
        // Foam fades out between 0.15 m and MaxVerticalDepth below the surface, 0.6 m to 1.0 m
        // depending on agitation.
        double vertical = 1.0 - Smooth(
            0.15, MaxVerticalDepth(agitation), verticalDepth);
        // A band narrower than a pixel is dimmed: width 2.1 over a 4 m footprint gives 0.525. The
        // 0.001 floor prevents division by zero.
        return horizontal * vertical * Clamp01(width / Math.Max(pixelFootprint, 0.001));
    }

    static double Smooth(double from, double to, double value)
    {
        // The callers always pass from < to, since width >= 1.2 and 0.15 < 0.6, so the divisor is
        // positive.
        double t = Clamp01((value - from) / (to - from));
        return t * t * (3.0 - (2.0 * t));
    }

    static double Clamp01(double value) => Math.Max(0.0, Math.Min(1.0, value));
}
