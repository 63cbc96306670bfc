/*
 * Computes a deterministic sea and lake surface from position, time, wind and per-body factors.
 * BodyResponse turns a water body's class and fetch into a floor and a response, Agitation
 * combines those with wind speed, and WaveHeight sums tangent-plane sine waves scaled by agitation
 * and depth. Height adds a near-shore swell and serves collision, while RenderedHeight uses fewer
 * layers, no swell and a wrapped time, so the two can differ. Foam, FoamResponse and
 * CameraImmersionDepth are separate helpers for shading and camera state.
 */
using System;

namespace forever.Terrain
{
    /// <summary>
    /// Shared, deterministic water surface field. It depends only on position, time, wind and
    /// the water body's response.
    /// </summary>
    public static class WaterSurface
    {
        public const int LayerCount = 4;
        public const double MaxAmplitude = 1.6;
        public const double FullWind = 15.0;
        public const double Gravity = 9.81;
        public const double SurfDepth = 8.0;
        public const double SurfWavelength = 14.0;
        public static readonly double[] Wavelength = { 58.0, 23.0, 9.0, 3.5 };
        public static readonly double[] Share = { 1.0, 0.45, 0.2, 0.08 };
        public static readonly double[] AngleDegrees = { 0.0, 22.0, -31.0, 57.0 };

        public static void BodyResponse(WaterBodyClass bodyClass, double fetch,
            double radius, out float floor, out float response)
        {
            // Fetch as a share of the planet circumference; a radius below 1 is treated as 1.
            double coverage = fetch / (2.0 * Math.PI * Math.Max(radius, 1.0));
            switch (bodyClass)
            {
                case WaterBodyClass.Ocean: floor = 0.45f; response = 1f; break;
                case WaterBodyClass.MarginalSea: floor = 0.3f; response = 1f; break;
                case WaterBodyClass.InlandSea: floor = 0.15f; response = 0.9f; break;
                case WaterBodyClass.LargeLake: floor = 0.05f; response = 0.8f; break;
                case WaterBodyClass.MediumLake: floor = 0f; response = 0.6f; break;
                case WaterBodyClass.SmallLake: floor = 0f; response = 0.4f; break;
                default: floor = 0f; response = 0.2f; break;
            }
            // Lake waves need fetch even in strong wind.
            if (bodyClass >= WaterBodyClass.LargeLake)
            {
                // Applies to LargeLake and every class whose enum value is above it. Example:
                // coverage 0.05 gives a factor of 0.65, and from about 0.108 on the response is
                // left unchanged.
                response *= (float)Math.Min(1.0, 0.35 + 6.0 * coverage);
            }
        }

        public static double Agitation(double windSpeed, double floor, double response)
        {
            double wind = Math.Min(1.0, Math.Max(0.0, windSpeed / FullWind));
            // The floor keeps waves moving in still air. Example: 7.5 m/s with response 0.6 gives
            // 0.3, which an ocean raises to its floor of 0.45.
            return Math.Max(floor, wind * response);
        }

        /// <summary>Full wave elevation, including the near-shore swell, used for collision.</summary>
        public static double Height(Vec3d position, double time, Vec3d windDirection,
            double windSpeed, double floor, double response, double depth)
        {
            return WaveHeight(position, time, windDirection, windSpeed, floor, response, depth, false);
        }

        /// <summary>Render translation only. Collision must keep using Height.</summary>
        public static double RenderedHeight(Vec3d position, double seconds, Vec3d windDirection,
            double windSpeed, double floor, double response, double depth)
        {
            // Time wraps every 86400 s and is rounded to float, and only two layers are summed, so
            // this stays near Height but not equal to it.
            return WaveHeight(position, (float)(seconds % 86400.0), windDirection, windSpeed,
                floor, response, depth, true);
        }

        /// <summary>
        /// Extra signed water column above the lowest near-plane point. While already submerged,
        /// a small positive depth is kept until that point rises slightly above the surface.
        /// </summary>
        public static double CameraImmersionDepth(double signedDepth, double lowestNearPlaneOffset, bool submerged)
        {
            if (double.IsNaN(signedDepth) || double.IsInfinity(signedDepth) ||
                double.IsNaN(lowestNearPlaneOffset) || double.IsInfinity(lowestNearPlaneOffset))
            {
                throw new ArgumentOutOfRangeException(nameof(signedDepth));
            }
            // Only a near-plane point below the camera, a negative offset, adds water. Example:
            // depth 0.05 with offset -0.1 gives 0.15.
            double physical = signedDepth - Math.Min(0.0, lowestNearPlaneOffset);
            if (physical > 0.0)
            {
                return physical;
            }
            // Once submerged, the result stays positive until the point is more than 0.08 above
            // the surface, so small bobbing does not toggle the state.
            return submerged && physical >= -0.08 ? 0.001 : 0.0;
        }

        private static double WaveHeight(Vec3d position, double time, Vec3d windDirection,
            double windSpeed, double floor, double response, double depth, bool rendered)
        {
            double a = Agitation(windSpeed, floor, response);
            if (a <= 0.0 || depth <= 0.0)
            {
                return 0.0;
            }
            Vec3d n = position.Normalized();
            Vec3d along = Tangent(windDirection, n);
            // along and across form a unit tangent frame at n, so each layer direction d is the
            // wind direction turned by its AngleDegrees within the tangent plane.
            Vec3d across = Vec3d.Cross(n, along);
            double h = 0.0;
            int layers = rendered ? 2 : LayerCount;
            for (int i = 0; i < layers; i++)
            {
                double rad = AngleDegrees[i] * Math.PI / 180.0;
                Vec3d d = along * Math.Cos(rad) + across * Math.Sin(rad);
                double k = 2.0 * Math.PI / Wavelength[i];
                // Deep-water dispersion: the 58 m layer has k ≈ 0.108 and omega ≈ 1.03 rad/s.
                double omega = Math.Sqrt(Gravity * k);
                // Shallow water damps longer waves first, but never below 0.35 of the wave until
                // depth falls under 1. Example: depth 2 on the 58 m layer gives 0.35 rather than
                // 0.069.
                double surf = Math.Max(Math.Min(1.0, depth / (0.5 * Wavelength[i])),
                    0.35 * Math.Min(1.0, depth));
                h += MaxAmplitude * a * Share[i] * surf *
                    Math.Sin(k * Vec3d.Dot(d, position) - omega * time + i * 1.7);
            }
            // Near-shore swell grows as depth decreases through the surf zone, fades out over the
            // last 0.3 m and is omitted from the rendered mesh.
            double surfFade = (1.0 - Math.Min(1.0, depth / SurfDepth)) *
                Math.Min(1.0, depth / 0.3);
            double kSurf = 2.0 * Math.PI / SurfWavelength;
            if (!rendered && surfFade > 0.0)
            {
                h += 0.8 * MaxAmplitude * a * surfFade *
                    Math.Sin(kSurf * depth + 2.2 * time);
            }
            return h;
        }

        public static double Foam(double depth, double waveHeight, double windSpeed,
            double agitation, double bodyFoam = 1.0)
        {
            double surf = 1.0 - Smooth(0.1, 0.9 + 1.5 * agitation, depth + 0.6 * waveHeight);
            double breaking = Smooth(10.0, 20.0, windSpeed) *
                Smooth(0.6, 1.0, waveHeight / Math.Max(0.8, 0.001));
            return Math.Min(1.0, (surf + 0.7 * breaking) * bodyFoam);
        }

        public static float FoamResponse(WaterBodyClass kind, double fetch, double radius)
        {
            if (kind == WaterBodyClass.Ocean || kind == WaterBodyClass.MarginalSea)
            {
                return 1f;
            }
            double scale = kind switch
            {
                WaterBodyClass.SmallLake => 0.03,
                WaterBodyClass.MediumLake => 0.15,
                WaterBodyClass.LargeLake => 0.4,
                WaterBodyClass.InlandSea => 0.75,
                _ => 0.005,
            };
            // Negative fetch counts as 0. Example: a MediumLake covering 0.05 of the circumference
            // gets 0.15 × 0.5 = 0.075.
            return (float)(scale * Math.Min(1.0, 0.2 +
                6.0 * Math.Max(0.0, fetch) / (2.0 * Math.PI * Math.Max(1.0, radius))));
        }

        private static Vec3d Tangent(Vec3d wind, Vec3d normal)
        {
            Vec3d t = wind - normal * Vec3d.Dot(wind, normal);
            double m = t.Length;
            if (m < 1e-9)
            {
                // Wind that is zero or parallel to the normal has no tangent part, so a fixed axis
                // is crossed with the normal instead, switching to X near the Y poles where Y
                // would be degenerate.
                t = Vec3d.Cross(Math.Abs(normal.Y) < 0.9 ? Vec3d.UnitY : new Vec3d(1,0,0), normal);
                m = t.Length;
            }
            return t / m;
        }

        private static double Smooth(double a, double b, double x)
        {
            double t = Math.Min(1.0, Math.Max(0.0, (x - a) / (b - a)));
            return t * t * (3.0 - 2.0 * t);
        }
    }
}
