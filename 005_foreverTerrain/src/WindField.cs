/*
 * Gives wind direction and speed at a surface point for a clock time. Noise is sampled in a frame
 * rotated about Y by elapsed hours, direction comes from an east and north flow on the local
 * tangent frame, and speed from two noise scales is scaled by SurfaceExposure. That exposure reads
 * terrain height and vegetation and, when hydrology exists, the water body at the point. Speeds
 * under CalmThreshold become exactly 0, which is what IsCalm tests.
 */
using System;

namespace forever.Terrain
{
    /// <summary>
    /// Prevailing wind with synoptic variation from deterministic simplex fields in a rotating
    /// globe frame, reduced by altitude, vegetation shelter and small water bodies.
    /// </summary>
    public sealed class WindField
    {
        /// <summary>Rotation rate of the noise frame in which the wind field drifts.</summary>
        public double DriftDegreesPerHour = 0.6;
        /// <summary>Speeds below this are reported as calm.</summary>
        public double CalmThreshold = 1.5;
        /// <summary>Speeds at or above this count as storm force.</summary>
        public double StormThreshold = 20.0;

        private readonly PlanetTerrain terrain;
        private readonly SimplexNoise eastNoise;
        private readonly SimplexNoise northNoise;
        private readonly SimplexNoise speedNoise;
        private readonly SimplexNoise gustNoise;

        public WindField(PlanetTerrain terrain)
        {
            if (terrain == null)
            {
                throw new ArgumentNullException(nameof(terrain));
            }
            this.terrain = terrain;
            int seed = terrain.Parameters.Seed;
            eastNoise = new SimplexNoise(seed, 904);
            northNoise = new SimplexNoise(seed, 905);
            speedNoise = new SimplexNoise(seed, 906);
            gustNoise = new SimplexNoise(seed, 907);
        }

        public WindSample Sample(Vec3d position, WorldClock clock)
        {
            if (clock == null)
            {
                throw new ArgumentNullException(nameof(clock));
            }
            Vec3d p = position.Normalized();
            double hours = clock.ElapsedHours;
            // Rotating frame: noise coordinates turn over time, so the field drifts.
            double angle = -hours * DriftDegreesPerHour * Math.PI / 180.0;
            double cos = Math.Cos(angle);
            double sin = Math.Sin(angle);
            Vec3d q = new Vec3d(p.X * cos + p.Z * sin, p.Y, -p.X * sin + p.Z * cos);

            Vec3d east = Vec3d.Cross(Vec3d.UnitY, p);
            // At the poles Y is parallel to p, so X is used to build the tangent frame.
            if (east.LengthSquared < 1e-8)
            {
                east = Vec3d.Cross(new Vec3d(1, 0, 0), p);
            }
            east = east.Normalized();
            Vec3d north = Vec3d.Cross(p, east).Normalized();

            // The constant 4 biases the flow eastward, while the north component has no bias.
            double toEast = 4.0 + 6.0 * eastNoise.Sample(q.X * 2.5, q.Y * 2.5, q.Z * 2.5);
            double toNorth = 5.0 * northNoise.Sample(q.X * 2.5 + 19.0, q.Y * 2.5, q.Z * 2.5);
            Vec3d flow = east * toEast + north * toNorth;
            Vec3d direction = flow.Normalized();

            double speedField = speedNoise.Sample(q.X * 2.0, q.Y * 2.0 + hours * 0.002, q.Z * 2.0);
            double gustField = gustNoise.Sample(q.X * 7.0, q.Y * 7.0, q.Z * 7.0 + hours * 0.01);
            // Example: speedField 0.5 and gustField 0 give 14 m/s before exposure; the result
            // stays within 0 to 32.
            double speed = Clamp(10.0 + 8.0 * speedField + 6.0 * gustField, 0.0, 32.0);
            speed *= SurfaceExposure(p);
            // Calm is applied after exposure, so sheltered ground reaches zero more often.
            if (speed < CalmThreshold)
            {
                speed = 0.0;
            }

            return new WindSample
            {
                Direction = direction,
                SpeedMetersPerSecond = speed,
                IsCalm = speed == 0.0,
                IsStorm = speed >= StormThreshold,
            };
        }
        private double SurfaceExposure(Vec3d direction)
        {
            TerrainSample local = terrain.Sample(direction);
            // Equivalent to 1 - height / 2400: 600 m gives 0.75, the 0.55 floor is reached at 1080
            // m, and heights below 0 count as 0.
            double altitude = Clamp(1.0 - Math.Max(0.0, local.Height) /
                1200.0 * 0.5, 0.55, 1.0);
            // Shelter is floored at 0.55 as well, so land exposure never falls below about 0.3.
            double shelter = Clamp(1.0 - 0.22 * local.TreeDensity -
                0.12 * local.BushDensity - 0.05 * local.GrassDensity, 0.55, 1.0);
            double dryBase = altitude * shelter;
            HydrologyMap hydrology = terrain.Hydrology;
            if (hydrology == null)
            {
                return dryBase;
            }
            HydrologySample where = hydrology.Query(direction);
            // Dry ground, or a body index out of range, keeps the land factors.
            if (!where.IsWater || where.Body < 0 || where.Body >= hydrology.Bodies.Count)
            {
                return dryBase;
            }
            WaterBody body = hydrology.Bodies[where.Body];
            if (body.Class == WaterBodyClass.Ocean || body.Class == WaterBodyClass.MarginalSea ||
                body.Class == WaterBodyClass.InlandSea)
            {
                // Open seas ignore altitude and shelter and get full exposure.
                return 1.0;
            }
            double fetchShare = Clamp(body.Fetch / Math.Max(1.0, terrain.Radius), 0.0, 1.0);
            // Lakes range from 0.72 to 1 with fetch relative to planet radius. Example: a fetch of
            // half the radius gives 0.86.
            return 0.72 + 0.28 * fetchShare;
        }

        private static double Clamp(double value, double min, double max) =>
            Math.Max(min, Math.Min(max, value));
    }
}
