/*
 * Produces one weather reading for a surface point and a clock time. Noise coordinates are the
 * point rotated about Y by elapsed hours, so cloud systems drift, while terrain height, moisture
 * and base temperature come from the unrotated point. Cloudiness from two noise scales plus
 * humidity drives precipitation, season and sun exposure shift temperature, wind comes from a
 * WindField over the same terrain, and a chain of thresholds picks the kind. A clock override then
 * replaces kind, cloudiness and precipitation with Preset values and keeps temperature consistent
 * with them.
 */
using System;

namespace forever.Terrain
{
    /// <summary>
    /// Deterministic weather: slowly drifting weather systems (simplex noise in a rotating globe
    /// frame), temperature from terrain, season and sun exposure, and clock-driven overrides.
    /// </summary>
    public sealed class WeatherModel
    {
        /// <summary>Rotation rate of the noise frame in which weather systems drift.</summary>
        public double DriftDegreesPerHour = 0.6;
        /// <summary>Cloudiness above which precipitation starts.</summary>
        public double PrecipitationThreshold = 0.7;

        private readonly PlanetTerrain terrain;
        private readonly SimplexNoise systems;
        private readonly SimplexNoise detail;
        private readonly WindField wind;

        public WeatherModel(PlanetTerrain terrain)
        {
            this.terrain = terrain ?? throw new ArgumentNullException(nameof(terrain));
            int seed = terrain.Parameters.Seed;
            systems = new SimplexNoise(seed, 901);
            detail = new SimplexNoise(seed, 902);
            wind = new WindField(terrain);
        }

        public WeatherSample Sample(Vec3d position, WorldClock clock)
        {
            // Terrain, clock and wind all see the unit point, so scaled positions give the same
            // weather.
            Vec3d p = position.Normalized();
            double hours = clock.ElapsedHours;
            // Rotating frame: noise coordinates turn over time, so systems drift.
            double angle = -hours * DriftDegreesPerHour * Math.PI / 180.0;
            double cos = Math.Cos(angle);
            double sin = Math.Sin(angle);
            Vec3d q = new Vec3d(p.X * cos + p.Z * sin, p.Y, -p.X * sin + p.Z * cos);

            double height = terrain.Height(p);
            double humidity = terrain.Moisture(p);
            double temp = terrain.Temperature(p, height);

            WindSample w = wind.Sample(p, clock);
            // Synoptic noise at scale 3 also drifts slowly in Y; local detail at scale 9 drifts
            // faster in X.
            double synoptic = systems.Sample(q.X * 3.0, q.Y * 3.0 + hours * 0.004, q.Z * 3.0);
            double local = detail.Sample(q.X * 9.0 + hours * 0.03, q.Y * 9.0, q.Z * 9.0);
            // Each 0.1 of humidity above 0.5 adds 0.05 cloudiness, and each 0.1 below removes it.
            double cloudiness = Clamp01(0.45 + 0.55 * synoptic + 0.2 * local + 0.5 * (humidity - 0.5));

            double latitude = WorldClock.Latitude(p);
            // Guards the division below against zero tilt.
            double tiltSafe = Math.Max(0.001, Math.Abs(clock.AxialTiltDegrees));
            // Example: at 45° latitude with declination equal to the tilt, 14 × 0.707 × 1 × 1 ≈
            // 9.9 °C; the term is 0 on the equator and scaled down within 24° of it.
            double seasonal = 14.0 * Math.Sin(latitude * Math.PI / 180.0) *
                (clock.SolarDeclinationDegrees / tiltSafe) *
                Math.Min(1.0, Math.Abs(latitude) / 30.0 + 0.2);
            double exposure = clock.SunExposure(p);
            // Night cooling is floored at exposure -0.6, which is -3 °C, and cloud cover damps the
            // swing by up to 60%.
            double diurnal = 5.0 * Math.Max(-0.6, exposure) * (1.0 - 0.6 * cloudiness);
            double temperature = temp + seasonal + diurnal;

            // Example: cloudiness 0.85 with the default threshold 0.7 gives 0.5; air with humidity
            // below 0.15 never precipitates.
            double precipitation = humidity < 0.15
                ? 0.0
                : Clamp01((cloudiness - PrecipitationThreshold) / (1.0 - PrecipitationThreshold));
            // Precipitation adds up to 6 m/s to the reported wind, and this speed also gates fog
            // below.
            double speed = w.SpeedMetersPerSecond + 6.0 * precipitation;

            WeatherKind kind;
            // Order matters: any precipitation wins over fog, and fog needs high humidity,
            // exposure between -0.15 and 0.25, light wind and cloudiness under 0.65 before the
            // cloud tiers apply.
            if (precipitation > 0.02)
            {
                if (temperature < 1.0)
                {
                    kind = WeatherKind.Snow;
                }
                else if (precipitation > 0.65 && temperature > 16.0)
                {
                    kind = WeatherKind.Thunderstorm;
                }
                else
                {
                    kind = precipitation < 0.25 ? WeatherKind.Drizzle : WeatherKind.Rain;
                }
            }
            else if (humidity > 0.62 && exposure > -0.15 && exposure < 0.25 && speed < 4.0 && cloudiness < 0.65)
            {
                kind = WeatherKind.Fog;
            }
            else if (cloudiness < 0.25)
            {
                kind = WeatherKind.Clear;
            }
            else if (cloudiness < 0.45)
            {
                kind = WeatherKind.Fair;
            }
            else if (cloudiness < 0.62)
            {
                kind = WeatherKind.Cloudy;
            }
            else
            {
                kind = WeatherKind.Overcast;
            }

            if (clock.TryGetWeatherOverride(out WeatherKind forced))
            {
                kind = forced;
                // Speed is recomputed from the preset precipitation, and temperature is clamped so
                // forced snow is below freezing while forced rain, drizzle, thunderstorms or fog
                // stay above it.
                Preset(forced, out cloudiness, out precipitation);
                speed = w.SpeedMetersPerSecond + 6.0 * precipitation;
                if (forced == WeatherKind.Snow)
                {
                    temperature = Math.Min(temperature, -1.0);
                }
                else if (precipitation > 0.0 || forced == WeatherKind.Fog)
                {
                    temperature = Math.Max(temperature, 1.0);
                }
            }

            return new WeatherSample
            {
                Kind = kind,
                TemperatureC = temperature,
                Cloudiness = cloudiness,
                Precipitation = precipitation,
                WindDirection = w.Direction,
                WindMetersPerSecond = speed,
                Season = clock.Season(p),
            };
        }

        /// <summary>
        /// Deterministic sky/precipitation preset for each overridable kind.
        /// </summary>
        public static void Preset(WeatherKind kind, out double cloudiness, out double precipitation)
        {
            switch (kind)
            {
                case WeatherKind.Clear: cloudiness = 0.05; precipitation = 0.0; break;
                case WeatherKind.Fair: cloudiness = 0.35; precipitation = 0.0; break;
                case WeatherKind.Cloudy: cloudiness = 0.55; precipitation = 0.0; break;
                case WeatherKind.Overcast: cloudiness = 0.8; precipitation = 0.0; break;
                case WeatherKind.Fog: cloudiness = 0.4; precipitation = 0.0; break;
                case WeatherKind.Drizzle: cloudiness = 0.8; precipitation = 0.15; break;
                case WeatherKind.Rain: cloudiness = 0.9; precipitation = 0.5; break;
                case WeatherKind.Thunderstorm: cloudiness = 0.97; precipitation = 0.9; break;
                // The default branch covers Snow and any value not listed.
                default: cloudiness = 0.9; precipitation = 0.5; break; // Snow
            }
        }

        /// <summary>
        /// Display names; values not listed fall back to the enum name.
        /// </summary>
        public static string Name(WeatherKind kind) => kind switch
        {
            WeatherKind.Clear => "Klar",
            WeatherKind.Fair => "Heiter",
            WeatherKind.Cloudy => "Bewölkt",
            WeatherKind.Overcast => "Bedeckt",
            WeatherKind.Fog => "Nebel",
            WeatherKind.Drizzle => "Nieselregen",
            WeatherKind.Rain => "Regen",
            WeatherKind.Thunderstorm => "Gewitter",
            WeatherKind.Snow => "Schnee",
            _ => kind.ToString(),
        };

        public static string Name(WorldSeason season) => season switch
        {
            WorldSeason.Spring => "Frühling",
            WorldSeason.Summer => "Sommer",
            WorldSeason.Autumn => "Herbst",
            WorldSeason.Winter => "Winter",
            _ => season.ToString(),
        };

        private static double Clamp01(double v) => v < 0.0 ? 0.0 : (v > 1.0 ? 1.0 : v);
    }
}
