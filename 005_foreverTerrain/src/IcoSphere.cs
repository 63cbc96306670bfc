using System;
using System.Collections.Generic;

namespace forever.Terrain
{
    /// <summary>
    /// Icosahedron footprint, face indexing and quadtree geometry for the
    /// planet terrain. Every method works on the unit sphere around the
    /// planet centre; callers scale by their own radius.
    /// </summary>
    public static class IcoSphere
    {
        // Edge length of the regular icosahedron inscribed in the unit sphere.
        public const double BaseEdge = 1.0514622242382672;

        // Query boundaries are exact in the real arithmetic of the caller, while
        // a finite renderer origin and aggregate distance can differ by a few
        // double ulps. Keep this tolerance tiny and symmetric so no boundary
        // chunk can be omitted by ordinary precision noise.
        const double QueryBoundaryEpsilon = 1e-12;

        static readonly Vec3d[] Vertices;
        static readonly int[] Faces;

        static IcoSphere()
        {
            double phi = (1 + Math.Sqrt(5)) / 2;
            Vertices = new[]
            {
                new Vec3d(-1,  phi, 0), new Vec3d(1,  phi, 0), new Vec3d(-1, -phi, 0), new Vec3d(1, -phi, 0),
                new Vec3d(0, -1, phi),  new Vec3d(0, 1,  phi), new Vec3d(0, -1,-phi),  new Vec3d(0, 1, -phi),
                new Vec3d(phi, 0, -1),  new Vec3d(phi, 0,  1), new Vec3d(-phi, 0,-1),  new Vec3d(-phi, 0, 1),
            };
            // Corners are unit vectors, so every later cross, dot and angle works on the unit
            // sphere.
            for (int i = 0; i < Vertices.Length; i++) Vertices[i] = Vertices[i].Normalized();

            // Triangle strips around the vertex-0/vertex-3 poles.
            Faces = new[]
            {
                0, 11, 5,   0, 5, 1,    0, 1, 7,    0, 7, 10,   0, 10, 11,
                1, 5, 9,    5, 11, 4,   11, 10, 2,  10, 7, 6,   7, 1, 8,
                3, 9, 4,    3, 4, 2,    3, 2, 6,    3, 6, 8,    3, 8, 9,
                4, 9, 5,    2, 4, 11,   6, 2, 10,   8, 6, 7,    9, 8, 1,
            };

            // Normalise every face to positive winding about its centroid so
            // the edge-function membership test can assume one sign.
            for (int f = 0; f < 20; f++)
            {
                Vec3d a = Vertices[Faces[3 * f]], b = Vertices[Faces[3 * f + 1]], c = Vertices[Faces[3 * f + 2]];
                // A positive dot means the face normal points away from the planet centre.
                // Flipping b and c makes every face wind the same way, which keeps InsideScore
                // positive inside all faces.
                if (Vec3d.Dot(Vec3d.Cross(b - a, c - a), a + b + c) < 0)
                {
                    int t = Faces[3 * f + 1];
                    Faces[3 * f + 1] = Faces[3 * f + 2];
                    Faces[3 * f + 2] = t;
                }
            }
        }

        public static void FaceCornerIndices(int face, out int a, out int b, out int c)
        {
            a = Faces[3 * face];
            b = Faces[3 * face + 1];
            c = Faces[3 * face + 2];
        }

        public static void FaceCorners(int face, out Vec3d a, out Vec3d b, out Vec3d c)
        {
            a = Vertices[Faces[3 * face]];
            b = Vertices[Faces[3 * face + 1]];
            c = Vertices[Faces[3 * face + 2]];
        }

        /// <summary>Spherical midpoint subdivision: child 3 is the central triangle.</summary>
        public static void ChildCorners(int child, Vec3d a, Vec3d b, Vec3d c,
            out Vec3d ca, out Vec3d cb, out Vec3d cc)
        {
            // Edge midpoints are pushed back onto the sphere, so children are spherical rather
            // than flat quarters.
            Vec3d ab = (a + b).Normalized(), bc = (b + c).Normalized(), ca_ = (c + a).Normalized();
            switch (child)
            {
                // Children 0-2 keep corners a, b and c and child 3 is the centre. All four keep
                // the parent's winding, so InsideScore stays valid at every level.
                case 0: ca = a;  cb = ab; cc = ca_; break;
                case 1: ca = b;  cb = bc; cc = ab; break;
                case 2: ca = c;  cb = ca_; cc = bc; break;
                default: ca = ab; cb = bc; cc = ca_; break;
            }
        }

        public static void Corners(ChunkKey key, out Vec3d a, out Vec3d b, out Vec3d c)
        {
            FaceCorners(key.Face, out a, out b, out c);
            for (int level = 0; level < key.Depth; level++)
                ChildCorners(key.ChildIndexAt(level), a, b, c, out a, out b, out c);
        }

        public static Vec3d Center(ChunkKey key)
        {
            Corners(key, out Vec3d a, out Vec3d b, out Vec3d c);
            return (a + b + c).Normalized();
        }

        /// <summary>
        /// Edge length halves with each level. Example: radius 1000 at depth 3 gives 1051.46 / 8 ≈
        /// 131.4.
        /// </summary>
        public static double EdgeLength(int depth, double radius) => BaseEdge * radius / (1UL << depth);

        /// <summary>Mesh depth whose edge, split into `segments`, lies nearest to `spacing`.</summary>
        public static int DepthForSpacing(double radius, int segments, double spacing)
        {
            // Example: radius 1000, 16 segments, spacing 1 gives log2(1051.46 / 16) ≈ 6.04, so
            // depth 6. The result is clamped to 0..MaxDepth.
            double d = Math.Log(BaseEdge * radius / (segments * spacing), 2);
            return Math.Max(0, Math.Min(ChunkKey.MaxDepth, (int)Math.Round(d)));
        }

        // ----- location ---------------------------------------------------

        static double InsideScore(Vec3d p, Vec3d a, Vec3d b, Vec3d c)
            => Math.Min(Vec3d.Dot(Vec3d.Cross(a, b), p),
                Math.Min(Vec3d.Dot(Vec3d.Cross(b, c), p), Vec3d.Dot(Vec3d.Cross(c, a), p)));

        /// <summary>The deterministic leaf containing a unit direction.</summary>
        public static ChunkKey Locate(Vec3d direction, int depth)
        {
            // The highest minimum edge score wins, so a point on a shared edge, or pushed slightly
            // outside by rounding, still gets one face. Ties go to the lowest index.
            Vec3d p = direction.Normalized();
            int face = 0;
            double best = double.NegativeInfinity;
            for (int f = 0; f < 20; f++)
            {
                FaceCorners(f, out var a, out var b, out var c);
                double s = InsideScore(p, a, b, c);
                if (s > best) { best = s; face = f; }
            }
            var key = new ChunkKey(face, 0, 0);
            FaceCorners(face, out var ca, out var cb, out var cc);
            for (int level = 0; level < depth; level++)
            {
                // As with faces, ties between children resolve to the lowest index because the
                // comparison is strict.
                int child = 3;
                best = double.NegativeInfinity;
                for (int i = 0; i < 4; i++)
                {
                    ChildCorners(i, ca, cb, cc, out var ta, out var tb, out var tc);
                    double s = InsideScore(p, ta, tb, tc);
                    if (s > best) { best = s; child = i; }
                }
                ChildCorners(child, ca, cb, cc, out ca, out cb, out cc);
                key = key.Child(child);
            }
            return key;
        }

        /// <summary>
        /// Depth-limited branch-and-bound spatial query. Every cap is rejected
        /// as soon as the angular distance to its centre exceeds the query
        /// radius plus the cap's exact angular radius about that centre, so
        /// detail beyond the query radius is never enumerated.
        /// </summary>
        public static void Query(Vec3d direction, double angularRadius, int depth, List<ChunkKey> result)
        {
            ValidateQuery(direction, angularRadius, depth, result);
            // Both budgets are effectively unlimited here, so this path enumerates every cap
            // within range.
            long capacity = long.MaxValue;
            long visitedNodes = long.MaxValue;
            if (!QueryFaces(direction.Normalized(), angularRadius, depth, result, ref capacity, ref visitedNodes))
                throw new InvalidOperationException("icosphere_query_capacity");
        }

        /// <summary>
        /// Bounded query with candidate and node budgets. A rejected query
        /// leaves `result` unchanged, keeping allocation independent of
        /// caller-controlled radius or observer placement.
        /// </summary>
        public static bool TryQuery(Vec3d direction, double angularRadius, int depth,
            int maximumCandidates, int maximumVisitedNodes, List<ChunkKey> result)
        {
            ValidateQuery(direction, angularRadius, depth, result);
            if (maximumCandidates < 0) throw new ArgumentOutOfRangeException(nameof(maximumCandidates));
            if (maximumVisitedNodes < 0) throw new ArgumentOutOfRangeException(nameof(maximumVisitedNodes));
            // Only entries appended by this call are rolled back. Entries already in `result`
            // stay.
            int start = result.Count;
            bool complete = false;
            try
            {
                long capacity = maximumCandidates;
                long visitedNodes = maximumVisitedNodes;
                complete = QueryFaces(direction.Normalized(), angularRadius, depth,
                    result, ref capacity, ref visitedNodes);
                return complete;
            }
            finally
            {
                // This runs on exceptions too, so a failed or partial query never leaves partial
                // output.
                if (!complete) result.RemoveRange(start, result.Count - start);
            }
        }

        static void ValidateQuery(Vec3d direction, double angularRadius, int depth,
            List<ChunkKey> result)
        {
            if (result == null) throw new ArgumentNullException(nameof(result));
            if (depth < 0 || depth > ChunkKey.MaxDepth) throw new ArgumentOutOfRangeException(nameof(depth));
            // The negated comparison also rejects NaN.
            if (!(angularRadius >= 0) || double.IsInfinity(angularRadius))
                throw new ArgumentOutOfRangeException(nameof(angularRadius));
            double len = direction.LengthSquared;
            // Rejects a zero, NaN or infinite direction before it is normalised.
            if (!(len > 0) || double.IsInfinity(len)) throw new ArgumentOutOfRangeException(nameof(direction));
        }

        static bool QueryFaces(Vec3d p, double angularRadius, int depth, List<ChunkKey> result,
            ref long remainingCandidates, ref long remainingNodes)
        {
            // Each of the 20 roots uses one node from the budget even when pruned, so a node
            // budget below 20 always fails.
            for (int face = 0; face < 20; face++)
            {
                FaceCorners(face, out var a, out var b, out var c);
                if (!QueryNode(new ChunkKey(face, 0, 0), a, b, c, p, angularRadius, depth,
                    result, ref remainingCandidates, ref remainingNodes)) return false;
            }
            return true;
        }

        /// <summary>
        /// Runs `Query` and returns its leaves nearest-first, each with a
        /// squared chord distance from the observer derived from the angular
        /// gap between the observer direction and the cap, reduced by the
        /// cap's angular radius and a 1e-10 angular margin.
        /// </summary>
        public static List<(ChunkKey key, double distSqr)> QueryNearest(Vec3d position, double angularRadius, int depth)
        {
            var keys = new List<ChunkKey>();
            Query(position, angularRadius, depth, keys);
            var list = new List<(ChunkKey key, double distSqr)>(keys.Count);
            // The observer's distance from the centre scales the angular gap. The direction alone
            // picks the caps.
            double obsRadius = position.Length;
            var dir = position.Normalized();
            foreach (var key in keys)
            {
                Corners(key, out var a, out var b, out var c);
                var center = (a + b + c).Normalized();
                double capAngle = Math.Max(Vec3d.Angle(center, a),
                    Math.Max(Vec3d.Angle(center, b), Vec3d.Angle(center, c)));
                // Leaves whose cap reaches the observer direction clamp to a gap of 0.
                double gap = Math.Max(0.0, Vec3d.Angle(dir, center) - capAngle - 1e-10);
                // The gap is capped at 90°, so distSqr stays in 0..obsRadius². Example: obsRadius
                // 100 and gap 0.1 rad give 100·sin 0.1 ≈ 9.98, so distSqr ≈ 99.7.
                double chord = obsRadius * Math.Sin(Math.Min(Math.PI / 2, gap));
                list.Add((key, chord * chord));
            }
            // List.Sort is not stable, so leaves with equal distance come back in no fixed order.
            list.Sort((x, y) => x.distSqr.CompareTo(y.distSqr));
            return list;
        }

        static bool QueryNode(ChunkKey key, Vec3d a, Vec3d b, Vec3d c, Vec3d p,
            double angularRadius, int depth, List<ChunkKey> result,
            ref long remainingCandidates, ref long remainingNodes)
        {
            // The node is charged before the prune test, so rejected caps also use up the budget.
            if (remainingNodes == 0) return false;
            remainingNodes--;
            Vec3d center = (a + b + c).Normalized();
            double capAngle = Math.Max(Vec3d.Angle(center, a),
                Math.Max(Vec3d.Angle(center, b), Vec3d.Angle(center, c)));
            // Pruning is conservative: a cap is skipped only if no point within capAngle of its
            // centre can be within angularRadius of p.
            if (Vec3d.Angle(p, center) > angularRadius + capAngle + QueryBoundaryEpsilon) return true;
            // A leaf that would exceed the candidate budget fails the whole query instead of being
            // dropped.
            if (key.Depth == depth) { if (remainingCandidates == 0) return false; result.Add(key); remainingCandidates--; return true; }
            for (int i = 0; i < 4; i++)
            {
                ChildCorners(i, a, b, c, out var ca, out var cb, out var cc);
                if (!QueryNode(key.Child(i), ca, cb, cc, p, angularRadius, depth,
                    result, ref remainingCandidates, ref remainingNodes)) return false;
            }
            return true;
        }

        /// <summary>Exact angular radius of a cap about its arithmetic-mean centre.</summary>
        public static double CapRadius(ChunkKey key)
        {
            // Must match the cap radius used in QueryNode so callers see the same pruning bound.
            Corners(key, out var a, out var b, out var c);
            var center = (a + b + c).Normalized();
            return Math.Max(Vec3d.Angle(center, a), Math.Max(Vec3d.Angle(center, b), Vec3d.Angle(center, c)));
        }

        public static IReadOnlyList<Vec3d> CornerDirections => Vertices;
    }
}
