using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;

namespace forever.Terrain
{
    /// <summary>Global exploration map: the sphere is partitioned by the icosphere quadtree into equal-count
    /// cells at a radius-scaled depth; a bitset records where players have been.
    /// Cell index = face * 4^depth + quad path.</summary>
    public sealed class ExplorationMap
    {
        public const int FormatVersion = 1;
        /// <summary>Target cell edge length (metres).</summary>
        public const double TargetCellSize = 50.0;
        public const int MinDepth = 2, MaxDepth = 8;

        readonly byte[] bits;
        readonly object gate = new object();
        int explored;

        public int Depth { get; private set; }
        public int CellCount { get; private set; }
        public string WorldKey { get; private set; }

        public ExplorationMap(int depth, string worldKey)
        {
            if (depth < MinDepth || depth > MaxDepth) throw new ArgumentOutOfRangeException("depth");
            Depth = depth;
            WorldKey = worldKey ?? "";
            // There are 20 faces, each split into 4^depth cells. Depth 2 gives 320 cells (40
            // bytes) and depth 8 gives 1,310,720 (163,840 bytes). Both are multiples of 8.
            CellCount = 20 << (2 * depth);
            bits = new byte[(CellCount + 7) / 8];
        }

        /// <summary>Depth keeping cell edge length near TargetCellSize across world radii, within the
        /// clamped depth range: edge(depth, R) ≈ 1.0515 * R / 2^depth.</summary>
        public static int DepthFor(double radius)
        {
            // For radius 97000: 1.0515 * 97000 / 50 ≈ 2040, log2 ≈ 10.99, rounded to 11 and
            // clamped to 8. For radius 1000 the result is about 4.39, so 4.
            double d = Math.Log(IcoSphere.BaseEdge * radius / TargetCellSize, 2.0);
            return Math.Max(MinDepth, Math.Min(MaxDepth, (int)Math.Round(d)));
        }

        /// <summary>The canonical world identity: map files from a different world are discarded.</summary>
        public static string WorldKeyFor(WorldParameters parameters)
        {
            if (parameters == null) return "";
            // The round-trip "R" format gives equal radii identical text regardless of culture.
            return parameters.Seed.ToString(CultureInfo.InvariantCulture) + ":"
                + parameters.Radius.ToString("R", CultureInfo.InvariantCulture);
        }

        public static ExplorationMap For(WorldParameters parameters)
        {
            return new ExplorationMap(DepthFor(parameters.Radius), WorldKeyFor(parameters));
        }

        public int ExploredCount { get { lock (gate) return explored; } }

        /// <summary>Cell index containing the direction (sphere centre at origin): face * 4^depth + quad path.</summary>
        public int CellIndex(Vec3d direction)
        {
            ChunkKey key = IcoSphere.Locate(direction, Depth);
            // The quad path fills the low 2 * Depth bits and the face sits above them.
            return (key.Face << (2 * Depth)) | (int)key.Path;
        }

        public bool IsExplored(int cell)
        {
            // The unsigned compare also rejects negative cells.
            if ((uint)cell >= (uint)CellCount) return false;
            lock (gate) return (bits[cell >> 3] & (1 << (cell & 7))) != 0;
        }

        public bool IsExplored(Vec3d direction) { return IsExplored(CellIndex(direction)); }

        public bool Reveal(int cell)
        {
            if ((uint)cell >= (uint)CellCount) return false;
            lock (gate)
            {
                int mask = 1 << (cell & 7);
                // True is returned only on the first reveal, so explored counts each cell once.
                if ((bits[cell >> 3] & mask) != 0) return false;
                bits[cell >> 3] |= (byte)mask;
                explored++;
                return true;
            }
        }

        /// <summary>Reveals all cells sampled within the reveal radius of a player position
        /// (radius measured in the sphere surface tangent plane). Returns the number of newly
        /// explored cells; their indices are reported through the added list.</summary>
        public int RevealAround(Vec3d position, double revealRadius, double sphereRadius, List<int> added)
        {
            double len = position.Length;
            // Written as !(x > y) so NaN inputs are rejected too.
            if (!(len > 1e-6) || !(revealRadius >= 0) || !(sphereRadius > 0)) return 0;
            Vec3d dir = position / len;
            // Tangent basis at the player.
            Vec3d east = Vec3d.Cross(dir, Math.Abs(dir.Y) < 0.9 ? new Vec3d(0, 1, 0) : new Vec3d(1, 0, 0)).Normalized();
            Vec3d north = Vec3d.Cross(dir, east);
            // Sampling at half a cell edge, never below 1 m, avoids skipping cells. For example,
            // radius 100 with step 25 gives a 9 x 9 grid clipped to the disc.
            double step = Math.Max(1.0, IcoSphere.EdgeLength(Depth, sphereRadius) * 0.5);
            int steps = (int)Math.Ceiling(revealRadius / step);
            int newly = 0;
            for (int i = -steps; i <= steps; i++)
            {
                for (int j = -steps; j <= steps; j++)
                {
                    double a = i * step, b = j * step;
                    if (a * a + b * b > revealRadius * revealRadius) continue;
                    // The sample lies in the tangent plane, not on the sphere. CellIndex only uses
                    // its direction.
                    Vec3d sample = dir * sphereRadius + east * a + north * b;
                    int cell = CellIndex(sample);
                    // The lock is taken per cell, so readers may observe a partly applied reveal.
                    if (Reveal(cell))
                    {
                        if (added != null) added.Add(cell);
                        newly++;
                    }
                }
            }
            return newly;
        }

        /// <summary>Immutable snapshot of the bitset for sending to a client.</summary>
        public byte[] Snapshot()
        {
            lock (gate) return (byte[])bits.Clone();
        }

        public static bool IsExplored(byte[] snapshot, int cell)
        {
            return snapshot != null && (uint)cell < (uint)(snapshot.Length * 8)
                && (snapshot[cell >> 3] & (1 << (cell & 7))) != 0;
        }

        /// <summary>Unions another map's cells into this one (client accumulation across snapshots). Ignores
        /// maps of a different depth or world.</summary>
        public void Merge(ExplorationMap other)
        {
            if (other == null || other.Depth != Depth || other.WorldKey != WorldKey) return;
            // The other map's lock is released before this one is taken, so two maps merging into
            // each other cannot deadlock.
            byte[] snapshot = other.Snapshot();
            lock (gate)
            {
                for (int i = 0; i < bits.Length; i++) bits[i] |= snapshot[i];
                // The count is recomputed rather than added because the two maps may overlap.
                explored = CountBits(bits);
            }
        }

        /// <summary>Base64-encoded raw-DEFLATE bitset.</summary>
        public string EncodeCells()
        {
            byte[] bitset = Snapshot();
            using (MemoryStream memory = new MemoryStream())
            {
                // leaveOpen keeps the memory stream usable. Disposing the deflate stream first
                // flushes the final block before ToArray.
                using (DeflateStream deflate = new DeflateStream(memory, CompressionLevel.Optimal, true))
                    deflate.Write(bitset, 0, bitset.Length);
                return Convert.ToBase64String(memory.ToArray());
            }
        }

        /// <summary>Replaces the bitset from a base64 DEFLATE string and recounts.</summary>
        public bool DecodeCells(string encoded)
        {
            if (string.IsNullOrEmpty(encoded)) return false;
            byte[] compressed;
            try { compressed = Convert.FromBase64String(encoded); }
            catch (FormatException) { return false; }
            // Decoding into a scratch buffer leaves the map unchanged when any check fails.
            byte[] bitset = new byte[bits.Length];
            try
            {
                using (DeflateStream deflate = new DeflateStream(new MemoryStream(compressed), CompressionMode.Decompress))
                {
                    int offset = 0, read;
                    while (offset < bitset.Length && (read = deflate.Read(bitset, offset, bitset.Length - offset)) > 0) offset += read;
                    // Exact size required: a trailing byte after the bitset is corruption.
                    if (offset != bitset.Length || deflate.ReadByte() != -1) return false;
                }
            }
            catch (InvalidDataException) { return false; }
            // Bits beyond CellCount in the last byte must be zero (canonical encoding).
            int padding = bits.Length * 8 - CellCount;
            // The padding is zero at every allowed depth, so this check only matters if CellCount
            // changes.
            if (padding > 0 && (bitset[bitset.Length - 1] >> (8 - padding)) != 0) return false;
            lock (gate)
            {
                Buffer.BlockCopy(bitset, 0, bits, 0, bitset.Length);
                explored = CountBits(bits);
            }
            return true;
        }

        static int CountBits(byte[] data)
        {
            int count = 0;
            foreach (byte b in data)
            {
                int v = b;
                // Each pass clears the lowest set bit.
                while (v != 0) { v &= v - 1; count++; }
            }
            return count;
        }

        /// <summary>Compact JSON serialization: cells, depth, format version and world key.</summary>
        public string ToJson()
        {
            return "{\"cells\":\"" + EncodeCells() + "\",\"depth\":" + Depth.ToString(CultureInfo.InvariantCulture)
                + ",\"v\":" + FormatVersion.ToString(CultureInfo.InvariantCulture) + ",\"world\":\"" + Escape(WorldKey) + "\"}";
        }

        public static ExplorationMap FromJson(string json, int expectedDepth, string expectedWorld)
        {
            if (string.IsNullOrEmpty(json)) return null;
            string cells = Field(json, "cells"), depthText = Field(json, "depth"),
                versionText = Field(json, "v"), worldText = Field(json, "world");
            // Fields are compared as raw text, so any formatting difference counts as a mismatch
            // and returns null.
            if (versionText != FormatVersion.ToString(CultureInfo.InvariantCulture)) return null;
            if (depthText != expectedDepth.ToString(CultureInfo.InvariantCulture)
                || worldText != (expectedWorld ?? "")) return null;
            ExplorationMap map = new ExplorationMap(expectedDepth, expectedWorld);
            if (!map.DecodeCells(cells)) return null;
            return map;
        }

        static string Escape(string value) { return value.Replace("\\", "\\\\").Replace("\"", "\\\""); }

        static string Field(string json, string name)
        {
            string key = "\"" + name + "\":";
            int index = json.IndexOf(key, StringComparison.Ordinal);
            if (index < 0) return null;
            index += key.Length;
            // A quoted value ends at the next quote. An unquoted value runs to the next comma or
            // brace and is trimmed. Only the first occurrence of the key is read.
            if (index < json.Length && json[index] == '"')
            {
                int end = json.IndexOf('"', index + 1);
                return end < 0 ? null : json.Substring(index + 1, end - index - 1);
            }
            int stop = index;
            while (stop < json.Length && json[stop] != ',' && json[stop] != '}') stop++;
            return json.Substring(index, stop - index).Trim();
        }
    }
}
