/*
 * Identifies a terrain chunk by root face 0–19, depth 0–30 and a ulong path with two bits per
 * subdivision level, level 0 lowest. Child, Parent and IsAncestorOf edit or compare that path with
 * shifts and masks, and Id and TryParse convert to and from the face-dash-digits text form.
 */
using System;
using System.Text;

namespace forever.Terrain
{
    /// <summary>
    /// Canonical way to identify a terrain chunk across the network and save
    /// files: root icosahedron face plus quadtree branch path.
    /// </summary>
    public readonly struct ChunkKey : IEquatable<ChunkKey>
    {
        /// <summary>
        /// Thirty levels of two bits use 60 of the path's 64 bits.
        /// </summary>
        public const int MaxDepth = 30;
        public readonly byte Face;
        public readonly byte Depth;
        /// <summary>
        /// Only the low 2*Depth bits carry child indices; level i sits in bits 2i and 2i+1.
        /// </summary>
        public readonly ulong Path;

        public ChunkKey(int face, int depth, ulong path)
        {
            if (face < 0 || face >= 20) throw new ArgumentOutOfRangeException(nameof(face));
            if (depth < 0 || depth > MaxDepth) throw new ArgumentOutOfRangeException(nameof(depth));
            Face = (byte)face;
            Depth = (byte)depth;
            Path = path;
        }

        public int ChildIndexAt(int level) => (int)((Path >> (2 * level)) & 3);

        /// <summary>
        /// Puts the index in the two bits just above the current path: depth 1, path 2, child 3
        /// gives depth 2, path 2 | 3&lt;&lt;2 = 14.
        /// </summary>
        public ChunkKey Child(int index)
            => new ChunkKey(Face, Depth + 1, Path | ((ulong)index << (2 * Depth)));

        /// <summary>
        /// Clears the deepest level's two bits: depth 2, path 14 gives depth 1, path 14 &amp; 3 =
        /// 2. A root returns itself.
        /// </summary>
        public ChunkKey Parent => Depth == 0
            ? this
            : new ChunkKey(Face, Depth - 1, Path & ((1UL << (2 * (Depth - 1))) - 1));

        /// <summary>True when `this` is a strict proper ancestor of `other`.</summary>
        public bool IsAncestorOf(ChunkKey other)
        {
            if (other.Face != Face || other.Depth <= Depth) return false;
            // A root's mask is zero, so it is an ancestor of every deeper key on its face.
            ulong mask = Depth == 0 ? 0UL : (1UL << (2 * Depth)) - 1;
            return (other.Path & mask) == Path;
        }

        /// <summary>Stable text id, e.g. `0-3210`: face then child digits, oldest first.</summary>
        public string Id
        {
            get
            {
                var sb = new StringBuilder(4 + Depth);
                sb.Append(Face);
                sb.Append('-');
                // Digits run from level 0 onward, so face 0, depth 2, path 14 prints as "0-23".
                for (int i = 0; i < Depth; i++) sb.Append((char)('0' + ChildIndexAt(i)));
                return sb.ToString();
            }
        }

        public static bool TryParse(string id, out ChunkKey key)
        {
            key = default;
            if (string.IsNullOrEmpty(id)) return false;
            int dash = id.IndexOf('-');
            if (dash <= 0 || !int.TryParse(id.Substring(0, dash), out int face)
                || face < 0 || face >= 20) return false;
            // Every character after the first dash is one level, so "7-" is the face-7 root and
            // more than 30 digits fail.
            int depth = id.Length - dash - 1;
            if (depth > MaxDepth) return false;
            ulong path = 0;
            for (int i = 0; i < depth; i++)
            {
                int v = id[dash + 1 + i] - '0';
                // Any character other than '0' to '3' rejects the whole id.
                if (v < 0 || v > 3) return false;
                path |= (ulong)v << (2 * i);
            }
            key = new ChunkKey(face, depth, path);
            return true;
        }

        public bool Equals(ChunkKey other) => Face == other.Face && Depth == other.Depth && Path == other.Path;
        public override bool Equals(object obj) => obj is ChunkKey other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(Face, Depth, Path);
        public static bool operator ==(ChunkKey a, ChunkKey b) => a.Equals(b);
        public static bool operator !=(ChunkKey a, ChunkKey b) => !a.Equals(b);
        public override string ToString() => Id;
    }
}
