/*
 * Bounds checks, identity lookups and batch planning for rendering vegetation instances.
 * VegetationPickBroadPhase gives a cheap, conservative sphere-versus-ray test that rules out
 * instances before the exact collider test. VegetationRenderSnapshot records which instances were
 * uploaded, so a later lookup can confirm that a live instance still matches its uploaded copy.
 * VegetationSubmissionPacking first plans how variable-length per-model arrays fill fixed-size
 * draw batches, then copies the data along that plan.
 */
using System;
using System.Collections.Generic;

namespace forever.Terrain
{
    /// <summary>
    /// Scale-relative bounds test for the renderer's single shared vegetation collider.
    /// </summary>
    public static class VegetationPickBroadPhase
    {
        /// <summary>
        /// The absolute margin covers small scenes and the relative margin grows with coordinate
        /// magnitude, so rounding error at large distances cannot wrongly reject a real hit.
        /// </summary>
        public const double AbsoluteMargin = 0.05;
        public const double RelativeMargin = 0.0001;

        /// <summary>
        /// Scales below this value, or a NaN scale, make CanSkip return false, so the caller falls
        /// through to the exact test.
        /// </summary>
        public const double MinimumScale = 0.01;

        /// <summary>
        /// The bounding sphere reaches from the local origin past the local centre plus the extents
        /// length, plus any sink depth, all scaled. For example, scale 2, sink -0.5, centre length
        /// 1 and extents length 1.5 give 2 × (0.5 + 1 + 1.5) = 6.
        /// </summary>
        public static double PlacedRadius(double scale, double maximumSink, double localCenterLength, double localExtentsLength)
            => scale * (Math.Abs(maximumSink) + localCenterLength + localExtentsLength);

        /// <summary>
        /// Returns true only when the ray surely misses the inflated sphere. Any doubtful input
        /// gives false, and false means "run the exact test", not "hit".
        /// </summary>
        public static bool CanSkip(Vec3d rayOrigin, Vec3d rayDirection, Vec3d center, double scale, double radius, double maximumDistance)
        {
            // An infinite maximumDistance is allowed and means the ray has no far limit; only NaN
            // is rejected.
            if (!(scale >= MinimumScale) || !Finite(scale) || !Finite(radius) || radius < 0
                || !Finite(rayOrigin) || !Finite(rayDirection) || !Finite(center) || double.IsNaN(maximumDistance))
                return false;
            double directionLength = rayDirection.Length;
            // The direction must already be almost unit length (within 0.001). Dividing by the
            // length then only removes small drift and cannot rescue a zero or wildly scaled
            // vector.
            if (!(directionLength > 0.5) || Math.Abs(directionLength - 1) > 0.001) return false;
            Vec3d direction = rayDirection / directionLength;

            Vec3d toCenter = center - rayOrigin;
            // For example, origin and centre each 1000 units from the world origin and radius 5
            // give 0.05 + 0.0001 × 2005 = 0.2505.
            double margin = AbsoluteMargin + RelativeMargin * (rayOrigin.Length + center.Length + radius);
            double enlargedRadius = radius + margin;
            double projection = Vec3d.Dot(toCenter, direction);

            // Skip only when the inflated sphere lies wholly behind the origin, beyond the
            // maximum distance, or off the ray.
            if (projection + enlargedRadius < 0) return true;
            // The comparison is inclusive, so a sphere whose near edge sits exactly at
            // maximumDistance is skipped.
            if (projection - enlargedRadius >= maximumDistance) return true;
            // Squared perpendicular distance from the centre to the ray line. For example, a ray
            // from the origin along +X and a centre at (10, 3, 0) with radius 2 give about 9 >
            // 2.05², so the instance is skipped.
            return (toCenter - direction * projection).LengthSquared > enlargedRadius * enlargedRadius;
        }

        private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
        private static bool Finite(Vec3d value) => Finite(value.X) && Finite(value.Y) && Finite(value.Z);
    }

    /// <summary>Identity index for the model instances actually committed to GPU storage.</summary>
    public sealed class VegetationRenderSnapshot
    {
        /// <summary>
        /// Keyed by cell, layer and per-cell instance index. Dictionary.Add in AddCell throws if
        /// the same key is uploaded twice before Clear.
        /// </summary>
        private readonly Dictionary<(ChunkKey Cell, VegetationLayer Layer, int Index), VegetationInstance> instances = new();
        /// <summary>
        /// Packed as species × 256 + variant, so species 3 variant 2 is stored as 770.
        /// </summary>
        private readonly HashSet<int> visiblePrototypes = new();

        public void Clear()
        {
            instances.Clear();
            visiblePrototypes.Clear();
        }

        public void AddCell(ChunkKey cell, VegetationLayer layer, IEnumerable<VegetationInstance> uploaded)
        {
            foreach (VegetationInstance instance in uploaded)
                instances.Add((cell, layer, instance.Index), instance);
        }

        /// <summary>Adds a species/variant family represented in the current registry.</summary>
        public void AddVisiblePrototype(int species, int variant) => visiblePrototypes.Add(species * 256 + variant);

        /// <summary>
        /// Scale is compared here on top of the identity checks in TryGetUploaded, so a rescaled
        /// instance counts as not uploaded.
        /// </summary>
        public bool Contains(ChunkKey cell, VegetationLayer layer, in VegetationInstance instance)
            => TryGetUploaded(cell, layer, instance, out VegetationInstance current) && current.Scale == instance.Scale;

        /// <summary>
        /// True only if an entry exists for the index, its prototype is still visible, and species,
        /// variant, position and yaw all match. The out value comes from the dictionary even when a
        /// later check fails.
        /// </summary>
        public bool TryGetUploaded(ChunkKey cell, VegetationLayer layer, in VegetationInstance instance, out VegetationInstance uploaded)
            => instances.TryGetValue((cell, layer, instance.Index), out uploaded)
               && visiblePrototypes.Contains(instance.Species * 256 + instance.Variant)
               && uploaded.Species == instance.Species && uploaded.Variant == instance.Variant && uploaded.Position.Equals(instance.Position)
               && uploaded.Yaw == instance.Yaw;
    }

    /// <summary>
    /// Host-independent packing policy for the fixed Graphics.DrawMeshInstanced batch.
    /// Keeping model/variant segments contiguous avoids interleaving records per draw while
    /// leaving variable counts, tile boundaries, and model groups unrestricted.
    /// </summary>
    public static class VegetationSubmissionPacking
    {
        public const int MaxInstancesPerCall = 1023;

        public readonly struct Segment
        {
            public readonly int Source;
            public readonly int SourceStart;
            public readonly int Target;
            public readonly int TargetStart;
            public readonly int Count;
            public Segment(int source, int sourceStart, int target, int targetStart, int count)
            {
                Source = source; SourceStart = sourceStart; Target = target; TargetStart = targetStart; Count = count;
            }
        }

        /// <summary>
        /// Fills targets of `capacity` slots in order, splitting a source across targets where
        /// needed. Counts [700, 500, 0, 900] with capacity 1023 give targets [1023, 1023, 54] and
        /// returns 3. Zero counts add no segments. Both lists are cleared first; a negative count
        /// throws after earlier sources have been planned.
        /// </summary>
        public static int Plan(IReadOnlyList<int> counts, int capacity, List<Segment> segments, List<int> targetCounts)
        {
            if (capacity <= 0 || capacity > MaxInstancesPerCall) throw new ArgumentOutOfRangeException(nameof(capacity));
            segments.Clear();
            targetCounts.Clear();
            // Starting at -1 with a "full" current target makes the first non-empty source open
            // target 0, so all-zero input returns 0 targets.
            int target = -1;
            int targetCount = capacity;
            for (int source = 0; source < counts.Count; source++)
            {
                int sourceCount = counts[source];
                if (sourceCount < 0) throw new ArgumentOutOfRangeException(nameof(counts));
                for (int start = 0; start < sourceCount;)
                {
                    if (targetCount == capacity) { target++; targetCount = 0; targetCounts.Add(0); }
                    // Takes whichever is smaller: the room left in the current target or the part
                    // of the source not yet placed.
                    int count = Math.Min(capacity - targetCount, sourceCount - start);
                    segments.Add(new Segment(source, start, target, targetCount, count));
                    start += count; targetCount += count; targetCounts[target] = targetCount;
                }
            }
            return targetCounts.Count;
        }

        /// <summary>
        /// Expects segments from Plan over the same sources, and target arrays at least as long as
        /// the matching targetCounts entries.
        /// </summary>
        public static void Copy<T>(IReadOnlyList<T[]> sources, List<Segment> segments, IReadOnlyList<T[]> targets)
        {
            foreach (Segment segment in segments) Array.Copy(sources[segment.Source], segment.SourceStart, targets[segment.Target], segment.TargetStart, segment.Count);
        }

        /// <summary>
        /// Compares by reference position by position, so equal-valued but distinct objects, or the
        /// same objects in another order, count as different.
        /// </summary>
        public static bool SameSequence<T>(List<T> a, List<T> b) where T : class
        {
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++) if (!ReferenceEquals(a[i], b[i])) return false;
            return true;
        }
    }
}
