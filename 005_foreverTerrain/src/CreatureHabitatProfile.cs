/*
 * Decides where a creature family may move and spawn, and turns a surface direction into a
 * standing position. Both TryResolve overloads go through TryResolveCore, which reads bed height
 * and water level either from a PlanetTerrain or from caller delegates. It checks that spot with
 * ResolveHeight, and when ShoreClearance is positive it also requires eight nearby samples to pass
 * the same test.
 */
using System;

namespace forever.Terrain
{
    /// <summary>A creature-family habitat: where its species live and how deep an agent needs to be.</summary>
    public sealed class CreatureHabitatProfile
    {
        public static readonly CreatureHabitatProfile Land = new CreatureHabitatProfile();
        public CreatureHabitatProfile(CreatureHabitat habitat = CreatureHabitat.Land,
            CreatureHabitat spawnHabitat = CreatureHabitat.Land, double minWaterDepth = .5,
            double maxWaterDepth = double.PositiveInfinity, double waterSurfaceOffset = -.3, double shoreClearance = .5,
            double landClearance = .2, double agentRadius = .5)
        {
            // MaxWaterDepth may be infinite but not NaN or below MinWaterDepth, WaterSurfaceOffset
            // must be zero or negative, and AgentRadius must lie in (0, 32].
            if (!Enum.IsDefined(typeof(CreatureHabitat), habitat) || !Enum.IsDefined(typeof(CreatureHabitat), spawnHabitat)
                || minWaterDepth <= 0 || !Finite(minWaterDepth) || double.IsNaN(maxWaterDepth) || maxWaterDepth < minWaterDepth
                || !Finite(waterSurfaceOffset) || waterSurfaceOffset > 0 || !Finite(shoreClearance) || shoreClearance < 0
                || !Finite(landClearance) || landClearance < 0 || !Finite(agentRadius) || agentRadius <= 0 || agentRadius > 32)
                throw new ArgumentOutOfRangeException("habitat", "Invalid creature habitat constraints.");
            // Only an amphibious profile may spawn in a habitat other than the one it moves in.
            if (habitat != CreatureHabitat.Amphibious && spawnHabitat != habitat)
                throw new ArgumentException("Spawn habitat must be supported by the movement habitat.");
            Habitat = habitat; SpawnHabitat = spawnHabitat; MinWaterDepth = minWaterDepth; MaxWaterDepth = maxWaterDepth;
            WaterSurfaceOffset = waterSurfaceOffset; ShoreClearance = shoreClearance; LandClearance = landClearance; AgentRadius = agentRadius;
        }
        public CreatureHabitat Habitat { get; }
        public CreatureHabitat SpawnHabitat { get; }
        public double MinWaterDepth { get; }
        public double MaxWaterDepth { get; }
        public double WaterSurfaceOffset { get; }
        public double ShoreClearance { get; }
        public double LandClearance { get; }
        public double AgentRadius { get; }

        public bool TryResolve(PlanetTerrain terrain, Vec3d direction, bool spawning, out Vec3d position)
        { return TryResolveCore(terrain, terrain.Radius, null, null, direction, spawning, out position); }
        public bool TryResolve(double radius, Func<Vec3d, double> height, Func<Vec3d, double> waterLevel,
            Vec3d direction, bool spawning, out Vec3d position)
        { return TryResolveCore(null, radius, height, waterLevel, direction, spawning, out position); }

        bool TryResolveCore(PlanetTerrain terrain, double radius, Func<Vec3d, double> height, Func<Vec3d, double> waterLevel,
            Vec3d direction, bool spawning, out Vec3d position)
        {
            position = default(Vec3d);
            if (!Finite(radius) || radius <= 0 || !Finite(direction.Length) || direction.Length < 1e-9) return false;
            Vec3d axis = direction.Normalized();
            CreatureHabitat mode = spawning ? SpawnHabitat : Habitat;
            double altitude;
            if (!ResolveHeight(mode, terrain != null ? terrain.Height(axis) : height(axis),
                terrain != null ? StandingWater.WaterLevelAt(terrain, axis) : waterLevel(axis), out altitude)) return false;
            if (ShoreClearance > 0)
            {
                // Tangent basis at the point. Near the Y poles (|Y| ≥ .9) the X axis replaces Y,
                // so the cross product does not vanish.
                Vec3d eastish = Vec3d.Cross(axis, Math.Abs(axis.Y) < .9 ? Vec3d.UnitY : new Vec3d(1, 0, 0)).Normalized();
                Vec3d northish = Vec3d.Cross(axis, eastish).Normalized();
                for (int i = 0; i < 8; i++)
                {
                    double angle = i * Math.PI / 4;
                    // Eight 45° steps, each offset by ShoreClearance/radius along the tangent. Any
                    // failing sample rejects the spot, and the sample altitudes are thrown away.
                    Vec3d sample = (axis + (eastish * Math.Cos(angle) + northish * Math.Sin(angle)) * (ShoreClearance / radius)).Normalized();
                    double sampleAltitude;
                    if (!ResolveHeight(mode, terrain != null ? terrain.Height(sample) : height(sample),
                        terrain != null ? StandingWater.WaterLevelAt(terrain, sample) : waterLevel(sample), out sampleAltitude)) return false;
                }
            }
            position = axis * (radius + altitude); return true;
        }

        public bool ResolveHeight(CreatureHabitat mode, double bed, double water, out double altitude)
        {
            // altitude is assigned even when the test fails; the default sits .02 above the bed.
            altitude = bed + .02;
            if (!Finite(bed) || !Finite(water)) return false;
            double depth = water - bed;
            // Water must lie at least LandClearance below the bed. With a clearance of .2, bed 10
            // and water 9.9 give depth -.1, which fails.
            if (mode == CreatureHabitat.Land) return depth <= -LandClearance;
            if (mode == CreatureHabitat.Amphibious && depth < MinWaterDepth)
            {
                // Dry or shallow ground is accepted; in shallow water the agent rises toward the surface.
                if (depth > 0) altitude = Math.Max(altitude, water + WaterSurfaceOffset);
                return true;
            }
            // Other modes, and amphibious agents in deep water, need a depth within the limits and
            // sit WaterSurfaceOffset below the surface but at least .02 above the bed. Bed 0,
            // water 2 and offset -.3 give 1.7; the spot fails if that floor rises above the water.
            if (depth < MinWaterDepth || depth > MaxWaterDepth) return false;
            altitude = Math.Max(bed + .02, water + WaterSurfaceOffset); return altitude <= water;
        }

        static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
    }
}
