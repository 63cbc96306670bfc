/*
 * Builds a capsule collider for one placed vegetation instance and tests other capsules against
 * it, either at a single position or along a straight translation. TryDimensions scales a species'
 * collider radius and height. TryCreate then places the capsule's core segment along the collider
 * chunk's center direction. OverlapsCapsule compares the squared distance between the two core
 * segments with the squared sum of the radii. CheckSweptCapsule samples the moving capsule at
 * fractions 0, 1 and 0.5, then builds up to nine axes with outward-rounded bounds and bisects the
 * unit interval until every piece is proven separated, a sample overlaps, or a limit makes the
 * answer Indeterminate.
 */
using System;
using System.Runtime.CompilerServices;

namespace forever.Terrain
{
    public readonly struct VegetationColliderCapsule
    {
        /// <summary>
        /// Upper bound for the caller's intervalLimit in CheckSweptCapsule.
        /// </summary>
        const int MaximumSweepIntervals = 8192;
        /// <summary>
        /// Deepest bisection level CheckSweptCapsule descends to. Each level pops one interval and
        /// pushes two, so depth-first order leaves at most 49 pending intervals, which is why the
        /// work stack holds MaximumSweepDepth + 1 entries.
        /// </summary>
        const int MaximumSweepDepth = 48;

        /// <summary>
        /// Private, so instances come only from TryCreate. A default(VegetationColliderCapsule) has
        /// Radius 0, which both query methods reject with InvalidOperationException.
        /// </summary>
        VegetationColliderCapsule(Vec3d lower, Vec3d upper, double radius)
        {
            Lower = lower;
            Upper = upper;
            Radius = radius;
        }

        /// <summary>
        /// Lower and Upper are the ends of the core segment; the capsule is every point within
        /// Radius of that segment.
        /// </summary>
        public Vec3d Lower { get; }

        public Vec3d Upper { get; }

        public double Radius { get; }

        /// <summary>
        /// Rejects a null species, a non-positive or infinite radius, a negative or infinite
        /// height, and a non-positive or infinite scale. The !(x &gt; 0) form also rejects NaN.
        /// </summary>
        public static bool TryDimensions(
            VegetationSpecies? species,
            float scale,
            out VegetationColliderDimensions dimensions)
        {
            dimensions = default;
            if (species == null || !(species.ColliderRadius > 0f) ||
                float.IsInfinity(species.ColliderRadius) ||
                !(species.ColliderHeight >= 0f) ||
                float.IsInfinity(species.ColliderHeight) ||
                !(scale > 0f) || float.IsInfinity(scale))
            {
                return false;
            }

            // Height is raised to at least the diameter so the core length Height - 2*Radius is
            // never negative. The products are checked again because float multiplication can
            // overflow to infinity or underflow to zero. Example: radius 0.5, height 3 and scale 2
            // give radius 1 and height 6.
            float radius = species.ColliderRadius * scale;
            float height = Math.Max(
                species.ColliderHeight * scale,
                2f * radius);
            if (!(radius > 0f) || float.IsInfinity(radius) ||
                !(height > 0f) || float.IsInfinity(height))
            {
                return false;
            }

            // CenterOffset puts the capsule's middle half the height above the instance, less 0.3
            // radius, so the bottom sits 0.3 radius below the position. With radius 1 and height 6
            // the offset is 2.7, and the capsule spans -0.3 to 5.7 in units of the up vector.
            dimensions = new VegetationColliderDimensions(
                radius,
                height,
                height * 0.5f - radius * 0.3f);
            return true;
        }

        /// <summary>
        /// Fails unless all of these hold: the species index is inside the catalog; the chunk depth
        /// is at most 30 and equals the terrain's collider depth; the position is finite and
        /// nonzero; the position locates to exactly colliderChunk; and TryDimensions succeeds.
        /// Short-circuit order means the depth bound is tested before IcoSphere.Locate is called
        /// with it.
        /// </summary>
        public static bool TryCreate(
            VegetationScatter? scatter,
            in VegetationInstance instance,
            ChunkKey colliderChunk,
            out VegetationColliderCapsule capsule)
        {
            capsule = default;
            if (scatter == null || instance.Species < 0 ||
                instance.Species >= scatter.Catalog.Count ||
                colliderChunk.Depth > 30 ||
                !IsFinite(instance.Position) ||
                colliderChunk.Depth != scatter.Terrain.Parameters.ColliderDepth ||
                instance.Position.LengthSquared <= 0d ||
                double.IsInfinity(instance.Position.LengthSquared) ||
                IcoSphere.Locate(instance.Position, colliderChunk.Depth)
                    != colliderChunk ||
                !TryDimensions(scatter.Catalog[instance.Species], instance.Scale,
                    out var dimensions))
            {
                return false;
            }

            // The chunk's center vector serves as the capsule axis, so every instance in one chunk
            // shares one axis direction.
            Vec3d up = IcoSphere.Center(colliderChunk);
            Vec3d center = instance.Position + up * dimensions.CenterOffset;
            // Half the core segment length; the hemispherical caps of Radius supply the rest of
            // Height. Example: height 6 and radius 1 give axial 2, so the segment runs from center
            // - 2*up to center + 2*up.
            double axial = dimensions.Height * 0.5f - dimensions.Radius;
            Vec3d lower = center - up * axial;
            Vec3d upper = center + up * axial;
            // Adding scaled vectors to a large position can overflow, so both ends are checked
            // before the capsule is built.
            if (!IsFinite(lower) || !IsFinite(upper))
            {
                return false;
            }

            capsule = new VegetationColliderCapsule(
                lower,
                upper,
                dimensions.Radius);
            return true;
        }

        /// <summary>
        /// Touching counts as overlap, because the test is distance squared &lt;= (Radius +
        /// radius)^2. A zero query radius tests a plain segment.
        /// </summary>
        public bool OverlapsCapsule(
            Vec3d lower,
            Vec3d upper,
            double radius)
        {
            if (!(Radius > 0d) || double.IsInfinity(Radius))
            {
                throw new InvalidOperationException(
                    "vegetation_capsule_uninitialized");
            }
            if (!IsFinite(lower))
            {
                throw new ArgumentOutOfRangeException(nameof(lower),
                    "capsule_geometry_invalid");
            }
            if (!IsFinite(upper))
            {
                throw new ArgumentOutOfRangeException(nameof(upper),
                    "capsule_geometry_invalid");
            }
            if (!(radius >= 0d) || double.IsInfinity(radius))
            {
                throw new ArgumentOutOfRangeException(nameof(radius),
                    "capsule_geometry_invalid");
            }

            // Squaring can overflow even when both radii are finite. That case, and a non-finite
            // segment distance, are reported as invalid geometry.
            double reach = Radius + radius;
            double touchingReach = reach * reach;
            double distanceSquared = SegmentDistanceSquared(
                Lower, Upper, lower, upper);
            if (double.IsInfinity(touchingReach) ||
                double.IsNaN(distanceSquared) ||
                double.IsInfinity(distanceSquared))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(radius), "capsule_geometry_invalid");
            }
            return distanceSquared <= touchingReach;
        }

        /// <summary>
        /// Sweeps the capsule lower-upper, with the given radius, from its start position to start
        /// + translation. OverlapAtSample sets overlapFraction to the fraction where an overlapping
        /// sample was found. Clear means every part of the sweep was proven separated.
        /// Indeterminate means a non-finite value, the depth cap or intervalLimit stopped the
        /// proof. In every case except OverlapAtSample, overlapFraction stays NaN.
        /// </summary>
        public VegetationCapsuleSweepResult CheckSweptCapsule(
            Vec3d lower,
            Vec3d upper,
            Vec3d translation,
            double radius,
            out double overlapFraction,
            int intervalLimit = 4096)
        {
            overlapFraction = double.NaN;
            if (!(Radius > 0d) || double.IsInfinity(Radius))
            {
                throw new InvalidOperationException(
                    "vegetation_capsule_uninitialized");
            }
            if (!IsFinite(lower))
            {
                throw new ArgumentOutOfRangeException(nameof(lower),
                    "capsule_geometry_invalid");
            }
            if (!IsFinite(upper))
            {
                throw new ArgumentOutOfRangeException(nameof(upper),
                    "capsule_geometry_invalid");
            }
            if (!IsFinite(translation))
            {
                throw new ArgumentOutOfRangeException(nameof(translation),
                    "capsule_geometry_invalid");
            }
            if (!(radius >= 0d) || double.IsInfinity(radius))
            {
                throw new ArgumentOutOfRangeException(nameof(radius),
                    "capsule_geometry_invalid");
            }
            // intervalLimit counts interval tests including the whole-sweep projection test, so a
            // limit of 1 allows only that test.
            if (intervalLimit <= 0 ||
                intervalLimit > MaximumSweepIntervals)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(intervalLimit),
                    "capsule_sweep_limit_invalid");
            }

            // Both ends and the middle are sampled before any axis work. The reported fraction is
            // therefore the first of 0, 1 and 0.5 that overlaps, and need not be the earliest
            // contact along the sweep.
            if (!TrySweepSample(lower, upper, translation, radius, 0d,
                    out bool overlap))
            {
                return VegetationCapsuleSweepResult.Indeterminate;
            }
            if (overlap)
            {
                overlapFraction = 0d;
                return VegetationCapsuleSweepResult.OverlapAtSample;
            }
            if (!TrySweepSample(lower, upper, translation, radius, 1d,
                    out overlap))
            {
                return VegetationCapsuleSweepResult.Indeterminate;
            }
            if (overlap)
            {
                overlapFraction = 1d;
                return VegetationCapsuleSweepResult.OverlapAtSample;
            }
            if (!TrySweepSample(lower, upper, translation, radius, 0.5d,
                    out overlap))
            {
                return VegetationCapsuleSweepResult.Indeterminate;
            }
            if (overlap)
            {
                overlapFraction = 0.5d;
                return VegetationCapsuleSweepResult.OverlapAtSample;
            }

            // Nine slots match the most axes TrySweepProjections can build: three coordinate axes,
            // three directions and three cross products.
            Span<SweepProjection> projections =
                stackalloc SweepProjection[9];
            if (!TrySweepProjections(
                    lower,
                    upper,
                    translation,
                    radius,
                    projections,
                    out int projectionCount,
                    out bool separatedAtStart))
            {
                return VegetationCapsuleSweepResult.Indeterminate;
            }
            // One axis separated the whole sweep [0, 1], so no bisection is needed.
            if (separatedAtStart)
            {
                return VegetationCapsuleSweepResult.Clear;
            }

            if (intervalLimit == 1)
            {
                return VegetationCapsuleSweepResult.Indeterminate;
            }

            // Depth-first bisection with an explicit stack. The two halves around the
            // already-sampled 0.5 start at depth 1. The upper half is pushed first so the lower
            // half is popped first, keeping the search in increasing fraction order.
            Span<SweepInterval> work =
                stackalloc SweepInterval[MaximumSweepDepth + 1];
            int count = 0;
            work[count++] = new SweepInterval(0.5d, 1d, 1);
            work[count++] = new SweepInterval(0d, 0.5d, 1);
            // tested starts at 1 to count the whole-interval test already done. Each pop
            // increments it, and reaching intervalLimit returns Indeterminate before that interval
            // is examined. Example: intervalLimit 3 allows the whole-sweep test plus two popped
            // intervals.
            int tested = 1;
            while (count > 0)
            {
                if (tested++ == intervalLimit)
                {
                    return VegetationCapsuleSweepResult.Indeterminate;
                }
                var current = work[--count];
                ReadOnlySpan<SweepProjection> activeProjections =
                    projections[..projectionCount];
                // An interval that any axis proves separated is dropped without sampling.
                if (Separates(activeProjections,
                        current.Start,
                        current.End))
                {
                    continue;
                }

                // The midpoint is written as start plus half the width so it stays within the
                // interval.
                double midpoint = current.Start +
                    (current.End - current.Start) * 0.5d;
                if (!TrySweepSample(lower, upper, translation, radius,
                        midpoint, out overlap))
                {
                    return VegetationCapsuleSweepResult.Indeterminate;
                }
                if (overlap)
                {
                    overlapFraction = midpoint;
                    return VegetationCapsuleSweepResult.OverlapAtSample;
                }
                // At the depth cap, or when the interval is too narrow for its midpoint to differ
                // from an end in double precision, no further split can make progress, so the
                // sweep cannot be proven clear.
                if (current.Depth == MaximumSweepDepth ||
                    midpoint == current.Start || midpoint == current.End)
                {
                    return VegetationCapsuleSweepResult.Indeterminate;
                }
                work[count++] = new SweepInterval(
                    midpoint, current.End, current.Depth + 1);
                work[count++] = new SweepInterval(
                    current.Start, midpoint, current.Depth + 1);
            }
            return VegetationCapsuleSweepResult.Clear;
        }

        /// <summary>
        /// True when any single axis separates the moving capsule from this one over [start, end];
        /// an empty span returns false.
        /// </summary>
        static bool Separates(
            ReadOnlySpan<SweepProjection> projections,
            double start,
            double end)
        {
            foreach (SweepProjection projection in projections)
            {
                if (projection.Separates(start, end))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Tests the capsule moved by fraction times the translation. It returns false rather than
        /// throwing when the moved ends are not finite or OverlapsCapsule rejects the geometry, and
        /// CheckSweptCapsule turns that into Indeterminate. InvalidOperationException is not caught
        /// here, but CheckSweptCapsule has already checked Radius.
        /// </summary>
        bool TrySweepSample(
            Vec3d lower,
            Vec3d upper,
            Vec3d translation,
            double radius,
            double fraction,
            out bool overlap)
        {
            overlap = false;
            Vec3d offset = translation * fraction;
            Vec3d sampleLower = lower + offset;
            Vec3d sampleUpper = upper + offset;
            if (!IsFinite(sampleLower) || !IsFinite(sampleUpper))
            {
                return false;
            }
            try
            {
                overlap = OverlapsCapsule(sampleLower, sampleUpper, radius);
                return true;
            }
            catch (ArgumentOutOfRangeException)
            {
                return false;
            }
        }

        /// <summary>
        /// Fills projections with one conservative bound per candidate axis. It stops early with
        /// separated true as soon as one axis separates the full sweep [0, 1], and projectionCount
        /// then covers only the axes built so far. Returns false when any bound is not finite.
        /// </summary>
        bool TrySweepProjections(
            Vec3d lower,
            Vec3d upper,
            Vec3d translation,
            double radius,
            Span<SweepProjection> projections,
            out int projectionCount,
            out bool separated)
        {
            projectionCount = 0;
            separated = false;
            // obstacle is this capsule's segment direction; movement is the moving capsule's
            // segment direction, not its translation.
            Vec3d obstacle = Upper - Lower;
            Vec3d movement = upper - lower;
            if (!IsFinite(obstacle) || !IsFinite(movement))
            {
                return false;
            }

            Span<Vec3d> axes = stackalloc Vec3d[9];
            axes[0] = new Vec3d(1d, 0d, 0d);
            axes[1] = new Vec3d(0d, 1d, 0d);
            axes[2] = new Vec3d(0d, 0d, 1d);
            int axisCount = 3;
            // Zero-length or non-finite directions are skipped, as are cross products of parallel
            // directions, so axisCount ranges from 3 to 9.
            bool hasObstacle = TryNormalize(obstacle, out Vec3d obstacleUnit);
            bool hasMovement = TryNormalize(movement, out Vec3d movementUnit);
            bool hasTranslation =
                TryNormalize(translation, out Vec3d translationUnit);
            if (hasObstacle)
            {
                axes[axisCount++] = obstacleUnit;
            }
            if (hasMovement)
            {
                axes[axisCount++] = movementUnit;
            }
            if (hasTranslation)
            {
                axes[axisCount++] = translationUnit;
            }
            if (hasObstacle && hasMovement &&
                TryNormalize(Vec3d.Cross(obstacleUnit, movementUnit),
                    out Vec3d obstacleMovement))
            {
                axes[axisCount++] = obstacleMovement;
            }
            if (hasObstacle && hasTranslation &&
                TryNormalize(Vec3d.Cross(obstacleUnit, translationUnit),
                    out Vec3d obstacleTranslation))
            {
                axes[axisCount++] = obstacleTranslation;
            }
            if (hasMovement && hasTranslation &&
                TryNormalize(Vec3d.Cross(movementUnit, translationUnit),
                    out Vec3d movementTranslation))
            {
                axes[axisCount++] = movementTranslation;
            }

            // The combined radius is rounded up one step so the padding never falls short.
            double reach = Up(Radius + radius);
            if (!IsFinite(reach) ||
                !TryCoordinateRoundoff(lower.X, upper.X, translation.X,
                    out double xError) ||
                !TryCoordinateRoundoff(lower.Y, upper.Y, translation.Y,
                    out double yError) ||
                !TryCoordinateRoundoff(lower.Z, upper.Z, translation.Z,
                    out double zError))
            {
                return false;
            }

            for (int i = 0; i < axisCount; i++)
            {
                Vec3d axis = axes[i];
                // Every position is projected relative to this capsule's Lower, so the obstacle's
                // own projection runs from 0 to its Upper - Lower bound. The moving segment's two
                // ends and the translation are kept as separate bounds so Separates can add the
                // translation times any fraction.
                if (!TryProjectDifference(lower, Lower, axis,
                        out DirectedBounds movementProjection) ||
                    !TryProjectDifference(upper, Lower, axis,
                        out DirectedBounds upperMovementProjection) ||
                    !TryProjectDifference(Upper, Lower, axis,
                        out DirectedBounds obstacleProjection) ||
                    !TryProject(translation, axis,
                        out DirectedBounds translationProjection))
                {
                    return false;
                }

                // The padding scales the reach by the axis's rounded length, which is near but not
                // exactly 1 after normalization. It then adds a roundoff term that weights each
                // coordinate's error bound by that axis component.
                double unitNorm = Up(Up(Up(axis.X * axis.X) +
                    Up(axis.Y * axis.Y)) + Up(axis.Z * axis.Z));
                double projectionError = Up(reach *
                    Up(Math.Sqrt(unitNorm)));
                double coordinateError = Up(Up(Up(
                    Math.Abs(axis.X) * xError) + Up(Math.Abs(axis.Y) * yError)) +
                    Up(Math.Abs(axis.Z) * zError));
                projectionError = Up(projectionError + coordinateError);
                if (!IsFinite(projectionError))
                {
                    return false;
                }
                projections[projectionCount++] = new SweepProjection(
                    movementProjection,
                    upperMovementProjection,
                    translationProjection,
                    obstacleProjection,
                    projectionError);
                // One axis separating [0, 1] is enough, so the remaining axes are not built.
                if (projections[projectionCount - 1].Separates(0d, 1d))
                {
                    separated = true;
                    return true;
                }
            }
            return true;
        }

        /// <summary>
        /// Divides by the largest absolute component first so the length computation cannot
        /// overflow or underflow. For example, (1e200, 0, 0) would square to infinity but scales to
        /// (1, 0, 0). Fails for zero or non-finite input.
        /// </summary>
        static bool TryNormalize(Vec3d value, out Vec3d direction)
        {
            direction = Vec3d.Zero;
            double scale = Math.Max(
                Math.Abs(value.X),
                Math.Max(Math.Abs(value.Y), Math.Abs(value.Z)));
            if (!(scale > 0d) || !IsFinite(scale))
            {
                return false;
            }
            Vec3d scaled = value / scale;
            double length = scaled.Length;
            if (!(length > 0d) || !IsFinite(length))
            {
                return false;
            }
            direction = scaled / length;
            return IsFinite(direction);
        }

        /// <summary>
        /// Bounds the rounding error of positions along the sweep for one coordinate. It takes the
        /// outward-rounded range covered by both segment ends and the translation, then adds one
        /// unit in the last place of its largest magnitude and one of the translation's magnitude,
        /// each measured as Up(m) - m.
        /// </summary>
        static bool TryCoordinateRoundoff(
            double lower,
            double upper,
            double translation,
            out double error)
        {
            double closedLower = Down(Math.Min(lower, upper) +
                Math.Min(0d, translation));
            double closedUpper = Up(Math.Max(lower, upper) +
                Math.Max(0d, translation));
            double magnitude = Math.Max(Math.Abs(closedLower),
                Math.Abs(closedUpper));
            double translationMagnitude = Math.Abs(translation);
            error = Up(Up(Up(magnitude) - magnitude) +
                Up(Up(translationMagnitude) - translationMagnitude));
            return IsFinite(closedLower) && IsFinite(closedUpper) &&
                IsFinite(error);
        }

        /// <summary>
        /// Rounds each component of the difference outward one step, covering the rounding of the
        /// subtraction itself, before projecting.
        /// </summary>
        static bool TryProjectDifference(
            Vec3d value,
            Vec3d origin,
            Vec3d axis,
            out DirectedBounds result)
        {
            Vec3d difference = value - origin;
            if (!IsFinite(difference))
            {
                result = default;
                return false;
            }
            return TryProject(
                new DirectedBounds(Down(difference.X), Up(difference.X)),
                new DirectedBounds(Down(difference.Y), Up(difference.Y)),
                new DirectedBounds(Down(difference.Z), Up(difference.Z)),
                axis,
                out result);
        }

        /// <summary>
        /// Treats the vector as exact, so each component's bounds collapse to a single value.
        /// </summary>
        static bool TryProject(
            Vec3d value,
            Vec3d axis,
            out DirectedBounds result)
        {
            var exact = new DirectedBounds(value.X, value.X);
            return TryProject(
                exact,
                new DirectedBounds(value.Y, value.Y),
                new DirectedBounds(value.Z, value.Z),
                axis,
                out result);
        }

        /// <summary>
        /// Dot product of interval components with the axis. Every product and sum is rounded
        /// outward, so the result contains the true projection.
        /// </summary>
        static bool TryProject(
            DirectedBounds x,
            DirectedBounds y,
            DirectedBounds z,
            Vec3d axis,
            out DirectedBounds result)
        {
            DirectedBounds xTerm = Multiply(x, axis.X);
            DirectedBounds yTerm = Multiply(y, axis.Y);
            DirectedBounds zTerm = Multiply(z, axis.Z);
            double lower = Down(Down(xTerm.Lower + yTerm.Lower) +
                zTerm.Lower);
            double upper = Up(Up(xTerm.Upper + yTerm.Upper) + zTerm.Upper);
            result = new DirectedBounds(lower, upper);
            return IsFinite(lower) && IsFinite(upper);
        }

        /// <summary>
        /// A negative factor reverses order, so the upper bound times the factor becomes the new
        /// lower bound. Example: [1, 2] times -3 gives [-6, -3] before outward rounding.
        /// </summary>
        static DirectedBounds Multiply(DirectedBounds value, double factor)
        {
            return factor >= 0d
                ? new DirectedBounds(
                    Down(value.Lower * factor), Up(value.Upper * factor))
                : new DirectedBounds(
                    Down(value.Upper * factor), Up(value.Lower * factor));
        }

        /// <summary>
        /// Returns the next double toward positive infinity by stepping the IEEE bit pattern:
        /// positive values gain one in their integer representation, and negative values lose one,
        /// which moves them toward zero. Zero steps to the smallest subnormal, while NaN and
        /// positive infinity pass through unchanged.
        /// </summary>
        static double Up(double value)
        {
            if (double.IsNaN(value) || value == double.PositiveInfinity)
            {
                return value;
            }
            if (value == 0d)
            {
                return double.Epsilon;
            }
            long bits = BitConverter.DoubleToInt64Bits(value);
            return BitConverter.Int64BitsToDouble(
                value > 0d ? bits + 1L : bits - 1L);
        }

        /// <summary>
        /// Next double toward negative infinity, by symmetry with Up.
        /// </summary>
        static double Down(double value) => -Up(-value);

        /// <summary>
        /// Squared distance between segment a-b (parameter s) and segment c-d (parameter t), taken
        /// at the closest pair of parameters clamped to [0, 1]. Non-finite intermediate values
        /// throw ArgumentOutOfRangeException, which TrySweepSample catches through OverlapsCapsule.
        /// </summary>
        static double SegmentDistanceSquared(
            Vec3d a,
            Vec3d b,
            Vec3d c,
            Vec3d d)
        {
            Vec3d obstacle = b - a;
            Vec3d target = d - c;
            Vec3d offset = a - c;
            double obstacleLength =
                Vec3d.Dot(obstacle, obstacle);
            double targetLength = Vec3d.Dot(target, target);
            double obstacleTarget = Vec3d.Dot(obstacle, target);
            double obstacleOffset = Vec3d.Dot(obstacle, offset);
            double targetOffset = Vec3d.Dot(target, offset);
            if (!IsFinite(obstacleLength) || !IsFinite(targetLength) ||
                !IsFinite(obstacleTarget) || !IsFinite(obstacleOffset) ||
                !IsFinite(targetOffset))
            {
                throw new ArgumentOutOfRangeException(nameof(c),
                    "capsule_geometry_invalid");
            }

            // Both segments are single points.
            if (obstacleLength == 0d && targetLength == 0d)
            {
                return offset.LengthSquared;
            }

            double obstacleParameter;
            double targetParameter;
            // When one segment is a point, the other's parameter is that point's projection onto
            // it, clamped.
            if (obstacleLength == 0d)
            {
                obstacleParameter = 0d;
                targetParameter = Clamp(targetOffset / targetLength);
            }
            else if (targetLength == 0d)
            {
                targetParameter = 0d;
                obstacleParameter = Clamp(-obstacleOffset / obstacleLength);
            }
            else
            {
                // |obstacle x target|^2 equals obstacleLength*targetLength - obstacleTarget^2,
                // which is zero for parallel segments. In that case s is fixed at 0 and t is found
                // from it.
                Vec3d normal = Vec3d.Cross(obstacle, target);
                double normalLength = Vec3d.Dot(normal, normal);
                double numerator = Vec3d.Dot(
                    Vec3d.Cross(target, offset), normal);
                if (!IsFinite(normalLength) || !IsFinite(numerator))
                {
                    throw new ArgumentOutOfRangeException(nameof(c),
                        "capsule_geometry_invalid");
                }
                obstacleParameter = normalLength > 0d
                    ? Clamp(numerator / normalLength)
                    : 0d;
                // t is the best target parameter for the chosen s. If it falls outside [0, 1], it
                // is clamped and s is recomputed against that end of the target segment.
                targetParameter = (obstacleTarget * obstacleParameter +
                    targetOffset) / targetLength;
                if (!IsFinite(targetParameter))
                {
                    throw new ArgumentOutOfRangeException(nameof(c),
                        "capsule_geometry_invalid");
                }
                if (targetParameter < 0d)
                {
                    targetParameter = 0d;
                    obstacleParameter =
                        Clamp(-obstacleOffset / obstacleLength);
                }
                else if (targetParameter > 1d)
                {
                    targetParameter = 1d;
                    obstacleParameter =
                        Clamp((obstacleTarget - obstacleOffset) /
                            obstacleLength);
                }
            }

            return (offset + obstacle * obstacleParameter -
                target * targetParameter).LengthSquared;
        }

        static double Clamp(double value)
        {
            return Math.Max(0d, Math.Min(1d, value));
        }

        static bool IsFinite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        static bool IsFinite(Vec3d value)
        {
            return IsFinite(value.X) && IsFinite(value.Y) && IsFinite(value.Z);
        }

        /// <summary>
        /// A pending fraction range of the sweep, with the bisection depth it was created at.
        /// </summary>
        readonly struct SweepInterval
        {
            public SweepInterval(double start, double end, int depth)
            {
                Start = start;
                End = end;
                Depth = depth;
            }

            public double Start { get; }

            public double End { get; }

            public int Depth { get; }
        }

        /// <summary>
        /// A closed range [Lower, Upper] meant to contain a value computed with rounding.
        /// </summary>
        readonly struct DirectedBounds
        {
            public DirectedBounds(double lower, double upper)
            {
                Lower = lower;
                Upper = upper;
            }

            public double Lower { get; }

            public double Upper { get; }
        }

        /// <summary>
        /// Bounds along one axis, all relative to the obstacle's Lower. Lower and Upper hold the
        /// moving segment's ends, Movement the translation, Obstacle the obstacle's far end, and
        /// Extent the padded combined radius.
        /// </summary>
        readonly struct SweepProjection
        {
            public SweepProjection(
                DirectedBounds lower,
                DirectedBounds upper,
                DirectedBounds movement,
                DirectedBounds obstacle,
                double extent)
            {
                Lower = lower;
                Upper = upper;
                Movement = movement;
                Obstacle = obstacle;
                Extent = extent;
            }

            DirectedBounds Lower { get; }

            DirectedBounds Upper { get; }

            DirectedBounds Movement { get; }

            DirectedBounds Obstacle { get; }

            double Extent { get; }

            /// <summary>
            /// An end's position is linear in the fraction, so the translation's contribution over
            /// [start, end] lies between its values at start and at end. The moving capsule covers
            /// the hull of both ends plus that contribution, and the obstacle covers 0 to its far
            /// end. Separation holds if either range, widened by Extent, stays strictly below the
            /// other. Example: moving span [5, 6], obstacle span [0, 2] and Extent 1 give 2 + 1
            /// &lt; 5, so the axis separates.
            /// </summary>
            public bool Separates(double start, double end)
            {
                double movementLower = Down(Math.Min(
                    Movement.Lower * start, Movement.Lower * end));
                double movementUpper = Up(Math.Max(
                    Movement.Upper * start, Movement.Upper * end));
                double lower = Down(Math.Min(Lower.Lower, Upper.Lower) +
                    movementLower);
                double upper = Up(Math.Max(Lower.Upper, Upper.Upper) +
                    movementUpper);
                double obstacleLower = Math.Min(0d, Obstacle.Lower);
                double obstacleUpper = Math.Max(0d, Obstacle.Upper);
                return Up(upper + Extent) < obstacleLower ||
                    Up(obstacleUpper + Extent) < lower;
            }
        }
    }
}
