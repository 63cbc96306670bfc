/*
 * Defines optional per-species data, observer snapshots, an aggro state machine and the stored mob
 * record. LocalMobAggro.Update is called repeatedly with the mob's position, home and observers.
 * It returns true with a chase target, or false with home as target, keeping its acquire, chase
 * and return state in TargetId and Returning. LocalMob.DirectionAt derives the mob's idle position
 * only from time, as a 72-second loop around three points near Home.
 */
using System;

namespace forever.Terrain
{
    /// <summary>Optional mob-specific constants. Null preserves the old generic motion.</summary>
    public sealed class LocalMobSpecies
    {
        public string Id;
        public string Body;
        public double Weight = 1;
        public CreatureHabitatProfile Habitat = CreatureHabitatProfile.Land;
        public float Speed = 0.9f;
    }
    public readonly struct MobObserver
    {
        public readonly Vec3d Position; public readonly double Radius; public readonly int Id;
        public MobObserver(Vec3d position, double radius, int id = 0)
        { Position = position; Radius = radius; Id = id; }
    }
    /// <summary>Deterministic pull/release/leash state for local monsters. Transport and combat are external.</summary>
    public sealed class LocalMobAggro
    {
        /// <summary>
        /// Distances are compared squared against positions in the same units as Update's
        /// arguments.
        /// </summary>
        public const double PullDistance = 10, TargetReleaseDistance = 30, HomeLeashDistance = 60;
        public const float MaximumChaseSpeed = 5f, ReturnSpeed = 5.5f;
        public int? TargetId { get; private set; }
        public bool Returning { get; private set; }
        public bool Update(Vec3d position, Vec3d home, System.Collections.Generic.IReadOnlyList<MobObserver> observers, out Vec3d target)
        {
            target = home; double homeDistanceSqr = (position - home).LengthSquared;
            // While returning, observers are ignored until the mob is within 8 of home.
            if (Returning) { if (homeDistanceSqr <= 8 * 8) Returning = false; return false; }
            if (TargetId != null)
            {
                // The target is kept only while it is still in the list, the mob is within 60 of
                // home and the target within 30. Otherwise the mob drops it and heads home.
                foreach (var observer in observers)
                    if (observer.Id == TargetId && homeDistanceSqr < HomeLeashDistance * HomeLeashDistance &&
                        (observer.Position - position).LengthSquared < TargetReleaseDistance * TargetReleaseDistance)
                    { target = observer.Position; return true; }
                TargetId = null; Returning = true; return false;
            }
            double bestSqr = PullDistance * PullDistance;
            // The leash is checked before acquiring, so a mob 60 or more from home never picks a
            // new target.
            if (homeDistanceSqr >= HomeLeashDistance * HomeLeashDistance) { Returning = true; return false; }
            foreach (var observer in observers)
            {
                double sqr = (observer.Position - position).LengthSquared;
                // Picks the nearest observer strictly inside 10; on equal distances the first one
                // listed wins.
                if (sqr >= bestSqr) continue;
                bestSqr = sqr; TargetId = observer.Id; target = observer.Position;
            }
            return TargetId != null;
        }
        public LocalMobAggro() {}
    }
    /// <summary>A stored local monster. Position remains solely on the terrain sphere.</summary>
    public readonly struct LocalMob
    {
        private readonly LocalMobSpecies Species;
        internal LocalMob(System.Guid id, string kind, Vec3d home, Vec3d forward, double radius, double phase, LocalMobSpecies species = null)
        { Species = species; Id = id; Kind = kind; Home = home; Forward = forward; PlanetRadius = radius; Phase = phase; }
        public readonly System.Guid Id;
        public readonly string Kind;
        /// <summary>
        /// Species data overrides the body chosen from Kind when present.
        /// </summary>
        public string Body => Species?.Body ?? (Kind == "Skeleton" ? "polytope_skeleton" : Kind == "Goat" ? "ursa_goat" : "ursa_sheep");
        public bool Hostile => Kind == "Skeleton";
        public CreatureHabitatProfile Habitat => Species?.Habitat ?? CreatureHabitatProfile.Land;
        public float Speed => Species?.Speed ?? 0.9f;
        public readonly Vec3d Home, Forward;
        public readonly double PlanetRadius, Phase;
        public Vec3d DirectionAt(double seconds, out Vec3d facing)
        {
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0)
                throw new ArgumentOutOfRangeException(nameof(seconds));
            Vec3d right = Vec3d.Cross(Home, Forward).Normalized();
            // The loop lasts 72 seconds with three 24-second legs. Phase plus time 50 gives leg 2,
            // local 2, moving from corner 2 toward corner 0 one eighth of the way.
            double cycle = (seconds + Phase) % 72;
            int leg = (int)(cycle / 24);
            double local = cycle - leg * 24;
            Vec3d from = Corner(leg, right), to = Corner((leg + 1) % 3, right);
            // Walks for 16 seconds, then stands at the corner while facing turns toward right at
            // 0.35 radians per second.
            double pause = Math.Min(1, local / 16);
            Vec3d direction = (from * (1 - pause) + to * pause).Normalized();
            facing = (to - from).Normalized();
            if (local > 16) facing = (facing * Math.Cos((local - 16) * 0.35) + right * Math.Sin((local - 16) * 0.35)).Normalized();
            return direction;
        }
        Vec3d Corner(int index, Vec3d right)
        {
            double angle = index * Math.PI * 2 / 3;
            // Corners are 120 degrees apart, offset from Home by 8/PlanetRadius. When Home is a
            // unit direction, that is about 8 units on the planet's surface.
            return (Home + (Forward * Math.Cos(angle) + right * Math.Sin(angle)) * (8 / PlanetRadius)).Normalized();
        }
    }
}
