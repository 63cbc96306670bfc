/*
 * Places volcanoes once, in the constructor, and then answers terrain queries against that fixed
 * set. It scans 30000 evenly spread sphere directions and scores each by how strongly a nearby
 * convergent boundary with at least one oceanic plate favours an arc. It jitters the scores with a
 * seeded generator, sorts them, and keeps the strongest candidates that are far enough apart, up
 * to TargetCount, each with seeded size and crater. HeightAt and Nearest only read the arrays the
 * constructor filled.
 */
using System;
using System.Collections.Generic;

namespace forever.Terrain
{
    /// <summary>
    /// Global deterministic volcano placement. Candidates are taken from Fibonacci-ish planet
    /// directions, ranked by arc-boundary influence, filtered with a world angular separation, and
    /// stored in descending ranked-influence order.
    /// </summary>
    public sealed class VolcanoField
    {
        public const int MinTarget = 12;
        public const int MaxTarget = 40;
        private const int Candidates = 30000;
        private const double MaxSummitSlope = 0.90;

        private readonly Volcano[] volcanoes;
        private readonly double[] cosBase;
        private readonly double radius;

        public VolcanoField(int seed, double radius, TectonicPlates plates, double strength, double reliefScale)
        {
            this.radius = radius;
            SplitMix64 countRandom = new SplitMix64(SplitMix64.Mix(seed, 28700));
            // Drawn before the strength check, so the count depends only on the seed; a disabled
            // field keeps it while Count and MaxHeight stay 0.
            TargetCount = MinTarget + countRandom.NextInt(1 + MaxTarget - MinTarget);
            if (strength <= 0.0 || reliefScale <= 0.0)
            {
                volcanoes = Array.Empty<Volcano>();
                cosBase = Array.Empty<double>();
                return;
            }
            double halfWide = Math.Max(30.0, 0.3 * plates.BoundaryWidth);
            double ovalWidth = 0.5 * plates.BoundaryWidth;
            List<(double Influence, Vec3d Direction, VolcanoKind Kind, int Plate)> ranked =
                new List<(double, Vec3d, VolcanoKind, int)>();
            Span<PlateEdge> boundaries = stackalloc PlateEdge[16];
            double golden = Math.PI * (3.0 - Math.Sqrt(5.0));
            for (int i = 0; i < Candidates; i++)
            {
                // Fibonacci sphere: z steps evenly so the points cover equal areas, longitude
                // advances by the golden angle, the pole lies on Y, and each direction has unit
                // length since r² + z² = 1.
                double z = 1.0 - (i + 0.5) * 2.0 / Candidates;
                double r = Math.Sqrt(Math.Max(0.0, 1.0 - z * z));
                Vec3d direction = new Vec3d(Math.Cos(i * golden) * r, z, Math.Sin(i * golden) * r);
                PlateSample plate = plates.Sample(direction, boundaries, out int count);
                double best = 0.0;
                VolcanoKind kind = VolcanoKind.ContinentalArc;
                for (int b = 0; b < count; b++)
                {
                    PlateEdge edge = boundaries[b];
                    double levels = PlanetTerrain.SmoothStep(0.1, 0.4, edge.Convergence) * edge.Envelope;
                    // && binds tighter than ||, so this skips edges with no convergence weight or
                    // envelope and edges where both plates are continental.
                    if (levels <= 0.0 || edge.OceanicA == edge.OceanicB && !edge.OceanicA)
                    {
                        continue;
                    }
                    double across = edge.Across / ovalWidth;
                    double influence;
                    VolcanoKind candidateKind;
                    if (edge.OceanicA && edge.OceanicB)
                    {
                        // Two oceanic plates: influence is symmetric in across and centred on the
                        // boundary line itself.
                        influence = levels * Peak(across / 0.2);
                        candidateKind = VolcanoKind.IslandArc;
                    }
                    else
                    {
                        // Mirrors the band so it is centred at across +0.45 when B is oceanic and
                        // -0.45 when A is. Example: ovalWidth 100, Across 45 and oceanic B give
                        // Peak(0), so influence equals levels.
                        double offset = edge.OceanicA ? -across : across;
                        influence = levels * Peak((offset - 0.45) / 0.15);
                        candidateKind = VolcanoKind.ContinentalArc;
                    }
                    if (influence > best)
                    {
                        best = influence;
                        kind = candidateKind;
                    }
                }
                // The 0.5 cut uses the raw influence; the seeded factor only reorders the
                // candidates already accepted.
                if (best >= 0.5)
                {
                    ranked.Add((best * (0.25 + 0.75 * countRandom.NextDouble()), direction, kind, plate.Plate));
                }
            }
            ranked.Sort((a, b) => b.Influence.CompareTo(a.Influence));
            // Arc length turned into an angle. Example: halfWide 60 on radius 6000 gives 0.04 rad.
            double minSeparationAngle = 4.0 * halfWide / radius;
            double cosSeparation = Math.Cos(Math.Min(Math.PI, minSeparationAngle));
            List<Volcano> chosen = new List<Volcano>();
            foreach ((double influence, Vec3d direction, VolcanoKind kind, int plate) in ranked)
            {
                // Greedy in ranked order, so stronger candidates claim space first; fewer than
                // TargetCount remain when the separated candidates run out.
                if (chosen.Count >= TargetCount)
                {
                    break;
                }
                bool separated = true;
                foreach (Volcano other in chosen)
                {
                    // Both vectors have unit length, so a dot above cosSeparation means an angle
                    // below the minimum separation.
                    if (Vec3d.Dot(other.Direction, direction) > cosSeparation)
                    {
                        separated = false;
                        break;
                    }
                }
                if (!separated)
                {
                    continue;
                }
                double baseRadius = halfWide * (0.75 + 0.5 * countRandom.NextDouble());
                double height = strength * reliefScale * (120.0 + 200 * countRandom.NextDouble());
                // Keeps height at most 0.6 of the base radius; the island-arc boost comes after,
                // so island arcs can reach 1.2 times that cap.
                height = Math.Min(height, MaxSummitSlope * baseRadius / 1.5);
                if (kind == VolcanoKind.IslandArc)
                {
                    height *= 1.2;
                }
                double crater = baseRadius * (0.1 + 0.06 * countRandom.NextDouble());
                double depth = Math.Min(height * (0.15 + 0.15 * countRandom.NextDouble()), 0.5 * crater);
                chosen.Add(new Volcano(direction, kind, plate, height, baseRadius, crater, depth));
            }
            volcanoes = chosen.ToArray();
            cosBase = new double[volcanoes.Length];
            for (int i = 0; i < volcanoes.Length; i++)
            {
                // Cosine of each base's angular radius lets HeightAt reject a volcano with a
                // single dot product; the Min keeps the angle within π.
                cosBase[i] = Math.Cos(Math.Min(Math.PI, volcanoes[i].BaseRadius / radius));
                MaxHeight = Math.Max(MaxHeight, volcanoes[i].Height);
            }
        }

        /// <summary>Requested count, achieved only when enough separated candidates exist.</summary>
        public int TargetCount { get; }
        public int Count => volcanoes.Length;
        public Volcano this[int index] => volcanoes[index];
        public double MaxHeight { get; }

        /// <summary>
        /// Finds the first volcano whose base contains this direction. Influence is its linear
        /// flank, 1 at the summit centre and 0 at the base boundary, for biome rings.
        /// </summary>
        public double HeightAt(Vec3d dir, out int volcano, out double influence)
        {
            volcano = -1;
            influence = 0.0;
            // Expects dir of unit length, since it does not normalize as Nearest does; returns the
            // first volcano in array order whose base contains dir, else 0 with volcano -1.
            for (int i = 0; i < volcanoes.Length; i++)
            {
                double dot = Vec3d.Dot(dir, volcanoes[i].Direction);
                if (dot <= cosBase[i])
                {
                    continue;
                }
                Volcano v = volcanoes[i];
                double distance = Math.Acos(Math.Min(1.0, dot)) * radius;
                // Distances inside the crater are clamped to its radius, which flattens the cone
                // there. Example: base 60, crater 8 and distance 30 give rounded 0.5 and a height
                // of about 0.354 of Height.
                double rounded = 1.0 - Math.Max(distance, v.CraterRadius) / v.BaseRadius;
                double height = v.Height * rounded * Math.Sqrt(rounded);
                if (distance < v.CraterRadius)
                {
                    // The bowl removes the full depth at the centre and nothing at the rim, where
                    // t = 1, so the surface stays continuous; at t = 0.5 it removes 0.5625 of the
                    // depth.
                    double t = distance / v.CraterRadius;
                    double bowl = 1.0 - t * t;
                    height -= v.CraterDepth * bowl * bowl;
                }
                volcano = i;
                influence = 1.0 - distance / v.BaseRadius;
                return height;
            }
            return 0.0;
        }

        public int Nearest(Vec3d direction, out double distance)
        {
            Vec3d unit = direction.Normalized();
            int found = -1;
            // Starts below any possible dot product, so the first volcano is always taken; with no
            // volcanoes, found stays -1 and distance is infinite.
            double cos = -2.0;
            for (int i = 0; i < volcanoes.Length; i++)
            {
                double value = Vec3d.Dot(unit, volcanoes[i].Direction);
                if (value > cos)
                {
                    cos = value;
                    found = i;
                }
            }
            distance = found < 0 ? double.PositiveInfinity : Math.Acos(Math.Max(-1.0, Math.Min(1.0, cos))) * radius;
            return found;
        }

        private static double Peak(double x) => 1.0 - PlanetTerrain.SmoothStep(0.0, 1.0, Math.Abs(x));
    }
}
