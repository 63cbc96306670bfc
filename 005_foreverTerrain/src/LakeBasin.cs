/*
 * Builds and stores a refined water mask for one lake on a flat grid tangent to the sphere at the
 * lake's centre, with Project and Direction mapping between unit directions and grid coordinates.
 * The building constructor samples terrain height at each grid point and runs a priority flood
 * inward from the grid border to find the lowest level at which water could escape. It then lowers
 * the source lake's level to just below that spill point and flood-fills connected ground below it
 * from the deepest sample. The BinaryReader constructor and Write carry the frame, grid size,
 * optional Lake and a bit-packed mask in the same field order.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace forever.Terrain
{
    /// <summary>Local gap-free refinement of an endorheic lake around the shared terrain field.</summary>
    internal sealed class LakeBasin
    {
        /// <summary>
        /// centre, east and north form an orthonormal frame; grid point (x, y) lies at minX +
        /// x*spacing along east and minY + y*spacing along north on the plane at distance radius.
        /// </summary>
        readonly Vec3d centre, east, north;
        readonly double radius, minX, minY, spacing;
        readonly int width, height;
        /// <summary>
        /// Row-major, index y*width + x; true marks a submerged sample.
        /// </summary>
        readonly bool[] wet;

        /// <summary>
        /// Stays null when no basin deep enough was found, and Contains then always returns false.
        /// </summary>
        public Lake Lake { get; }

        internal LakeBasin(BinaryReader reader)
        {
            centre = ReadVector(reader); east = ReadVector(reader); north = ReadVector(reader);
            radius = reader.ReadDouble(); minX = reader.ReadDouble(); minY = reader.ReadDouble();
            spacing = reader.ReadDouble(); width = reader.ReadInt32(); height = reader.ReadInt32();
            // Caps a stored grid at one million samples before the mask array is allocated from
            // width*height.
            if (width < 1 || height < 1 || (long)width * height > 1000000 || !(radius > 0) || !(spacing > 0))
                throw new InvalidDataException("Invalid lake basin dimensions.");
            if (reader.ReadBoolean())
                Lake = new Lake { Id = reader.ReadInt32(), Kind = (LiquidKind)reader.ReadByte(),
                    Class = (WaterBodyClass)reader.ReadByte(), Level = reader.ReadDouble(), Area = reader.ReadDouble(),
                    MaxDepth = reader.ReadDouble(), CellCount = reader.ReadInt32() };
            // The mask is packed eight samples per byte, least significant bit first, and the last
            // byte may be partly used: 10 samples read 2 bytes.
            wet = new bool[width * height];
            for (int index = 0; index < wet.Length; index += 8)
            {
                byte bits = reader.ReadByte();
                for (int bit = 0; bit < 8 && index + bit < wet.Length; bit++) wet[index + bit] = (bits & (1 << bit)) != 0;
            }
        }

        /// <summary>
        /// Field order must match the reading constructor exactly, including the presence flag
        /// before the optional Lake fields.
        /// </summary>
        internal void Write(BinaryWriter writer)
        {
            WriteVector(writer, centre); WriteVector(writer, east); WriteVector(writer, north);
            writer.Write(radius); writer.Write(minX); writer.Write(minY); writer.Write(spacing);
            writer.Write(width); writer.Write(height); writer.Write(Lake != null);
            if (Lake != null)
            {
                writer.Write(Lake.Id); writer.Write((byte)Lake.Kind); writer.Write((byte)Lake.Class);
                writer.Write(Lake.Level); writer.Write(Lake.Area); writer.Write(Lake.MaxDepth); writer.Write(Lake.CellCount);
            }
            for (int index = 0; index < wet.Length; index += 8)
            {
                byte bits = 0;
                for (int bit = 0; bit < 8 && index + bit < wet.Length; bit++) if (wet[index + bit]) bits |= (byte)(1 << bit);
                writer.Write(bits);
            }
        }

        static Vec3d ReadVector(BinaryReader reader) => new Vec3d(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble());
        static void WriteVector(BinaryWriter writer, Vec3d vector) { writer.Write(vector.X); writer.Write(vector.Y); writer.Write(vector.Z); }

        public LakeBasin(PlanetTerrain terrain, HydrologyMap map, Lake source, List<int> members)
        {
            radius = terrain.Radius;
            Vec3d mean = new Vec3d();
            foreach (int index in members) mean += map.CellDirection(index);
            centre = mean.Normalized();
            // Chooses a reference axis far from centre, so the cross product for east does not
            // collapse when the lake lies near either Y pole.
            Vec3d reference = Math.Abs(centre.Y) < 0.9 ? Vec3d.UnitY : new Vec3d(1, 0, 0);
            east = Vec3d.Cross(reference, centre).Normalized(); north = Vec3d.Cross(centre, east);
            double minimumProjectedX = double.MaxValue, maximumProjectedX = double.MinValue;
            double minimumProjectedY = double.MaxValue, maximumProjectedY = double.MinValue;
            foreach (int index in members)
            {
                Project(map.CellDirection(index), out double projectedX, out double projectedY);
                minimumProjectedX = Math.Min(minimumProjectedX, projectedX); maximumProjectedX = Math.Max(maximumProjectedX, projectedX);
                minimumProjectedY = Math.Min(minimumProjectedY, projectedY); maximumProjectedY = Math.Max(maximumProjectedY, projectedY);
            }
            // Pads the members' bounding box by two map cells on every side, so the grid border
            // lies outside the lake.
            double margin = 2 * map.CellSpacing;
            minX = minimumProjectedX - margin; minY = minimumProjectedY - margin;
            double projectedWidth = maximumProjectedX - minimumProjectedX + 2 * margin;
            double projectedHeight = maximumProjectedY - minimumProjectedY + 2 * margin;
            // Spacing is at least 8, at least an eighth of the map cell, and coarse enough to keep
            // about 65536 samples. A 4000 by 4000 box with 100-unit cells gives sqrt(16e6/65536) =
            // 15.625, so width is 256 + 1 = 257.
            spacing = Math.Max(Math.Max(8, map.CellSpacing / 8), Math.Sqrt(projectedWidth * projectedHeight / 65536));
            width = (int)Math.Ceiling(projectedWidth / spacing) + 1; height = (int)Math.Ceiling(projectedHeight / spacing) + 1;
            float[] ground = new float[width * height], spill = new float[ground.Length];
            bool[] visited = new bool[ground.Length]; wet = new bool[ground.Length];
            var queue = new StandingWater.MinHeap(1024);
            int deepest = -1; double deepestGround = double.MaxValue;
            for (int y = 0; y < height; y++) for (int x = 0; x < width; x++)
            {
                int index = y * width + x; Vec3d direction = Direction(x, y);
                ground[index] = (float)terrain.Height(direction);
                // Border samples seed the min-heap with their own height as spill level, since
                // water there can leave the grid.
                if (x == 0 || y == 0 || x == width - 1 || y == height - 1)
                {
                    visited[index] = true; spill[index] = ground[index]; queue.Push(ground[index], index);
                }
            }
            // The deepest point is searched only in a 5 by 5 sample window around each member
            // cell; the strict comparison keeps the first sample found on ties.
            foreach (int index in members)
            {
                Project(map.CellDirection(index), out double projectedX, out double projectedY);
                int centerX = (int)Math.Round((projectedX - minX) / spacing), centerY = (int)Math.Round((projectedY - minY) / spacing);
                for (int y = Math.Max(0, centerY - 2); y <= Math.Min(height - 1, centerY + 2); y++)
                    for (int x = Math.Max(0, centerX - 2); x <= Math.Min(width - 1, centerX + 2); x++)
                    {
                        int sample = y * width + x;
                        if (ground[sample] >= deepestGround) continue;
                        deepestGround = ground[sample]; deepest = sample;
                    }
            }
            // Samples pop lowest spill first, so each unvisited neighbour gets the lowest level
            // water must reach to escape: the larger of the popped level and its own ground.
            while (queue.Count > 0)
            {
                queue.Pop(out float from, out int popped);
                int x = popped % width, y = popped / width;
                void expand(int nx, int ny)
                {
                    if (nx < 0 || ny < 0 || nx >= width || ny >= height) return;
                    int index = ny * width + nx; if (visited[index]) return;
                    visited[index] = true; spill[index] = Math.Max(from, ground[index]); queue.Push(spill[index], index);
                }
                expand(x - 1, y); expand(x + 1, y); expand(x, y - 1); expand(x, y + 1);
            }
            if (deepest < 0) return;
            // Keeps the water 0.1 below both the source level and the spill level: source 120 and
            // spill 115 give 114.9.
            double surface = Math.Min(source.Level, (double)spill[deepest]) - 0.1;
            // Basins under 0.25 deep leave Lake null.
            if (surface - deepestGround < 0.25) return;
            // A breadth-first fill over four neighbours; marking before enqueueing counts each wet
            // sample once, so Area is count*spacing², and 100 samples at spacing 10 give 10000.
            var flood = new Queue<int>(); flood.Enqueue(deepest); wet[deepest] = true; int count = 0;
            void submerge(int x, int y)
            {
                if (x < 0 || y < 0 || x >= width || y >= height) return;
                int index = y * width + x; if (wet[index] || ground[index] >= surface) return;
                wet[index] = true; flood.Enqueue(index);
            }
            while (flood.Count > 0)
            {
                int popped = flood.Dequeue(); int x = popped % width, y = popped / width; count++;
                submerge(x - 1, y); submerge(x + 1, y); submerge(x, y - 1); submerge(x, y + 1);
            }
            Lake = new Lake { Id = source.Id, Kind = source.Kind, Class = source.Class, Level = surface,
                Area = count * spacing * spacing, MaxDepth = surface - deepestGround, CellCount = count };
        }

        public bool Contains(PlanetTerrain terrain, Vec3d direction, double groundHeight)
        {
            // Directions on the far hemisphere are rejected before Project, whose scale radius/dot
            // would blow up or flip sign there.
            if (Lake == null || groundHeight >= Lake.Level || Vec3d.Dot(direction, centre) <= 0) return false;
            Project(direction, out double projectedX, out double projectedY);
            // Rounds to the nearest grid sample, the same way member cells were placed during
            // construction.
            int x = (int)Math.Round((projectedX - minX) / spacing), y = (int)Math.Round((projectedY - minY) / spacing);
            if (x < 0 || y < 0 || x >= width || y >= height) return false;
            if (wet[y * width + x]) return true;
            for (int ny = Math.Max(0, y - 1); ny <= Math.Min(height - 1, y + 1); ny++)
                for (int nx = Math.Max(0, x - 1); nx <= Math.Min(width - 1, x + 1); nx++)
                {
                    if (!wet[ny * width + nx]) continue;
                    Vec3d neighbour = Direction(nx, ny);
                    // A local submerged cell is not enough when its representative
                    // point lies behind a grid ridge. Walk the shared analytic
                    // terrain between the two samples before accepting it, so the
                    // same interior bowl still appears at its true location.
                    bool lineAccepted = true;
                    // Checks the seven interior points of eight equal steps between the query
                    // direction and the neighbour sample; any at or above the lake level rejects
                    // that neighbour.
                    const int steps = 8;
                    for (int step = 1; step < steps; step++)
                        if (terrain.Height((direction * (steps - step) + neighbour * step).Normalized()) >= Lake.Level)
                        { lineAccepted = false; break; }
                    if (lineAccepted) return true;
                }
            return false;
        }

        /// <summary>
        /// Inverse of Project: Project(Direction(x, y)) yields minX + x*spacing and minY +
        /// y*spacing.
        /// </summary>
        Vec3d Direction(int x, int y) => (centre * radius + east * (minX + x * spacing) + north * (minY + y * spacing)).Normalized();
        /// <summary>
        /// Gnomonic projection: scales the direction so its component along centre equals radius,
        /// then reads its east and north offsets.
        /// </summary>
        void Project(Vec3d direction, out double x, out double y)
        {
            double frontScale = radius / Vec3d.Dot(direction, centre);
            x = Vec3d.Dot(direction, east) * frontScale; y = Vec3d.Dot(direction, north) * frontScale;
        }
    }
}
