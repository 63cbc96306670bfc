/*
 * Identifies a region as a ChunkKey of face, depth and path, with depth limited to 1..12.
 * RegionLayout fixes one depth, maps positions to regions and enumerates all of them. Because the
 * constructor rejects depth 0, the default RegionId with an all-zero key serves as the empty
 * value.
 */
using forever.Terrain;

namespace forever.LiveState;

public readonly partial struct RegionId : IEquatable<RegionId>, IComparable<RegionId>
{
    public readonly ChunkKey Key;
    public RegionId(ChunkKey key)
    {
        // Only the default value can carry depth 0; every constructed id has depth 1..12.
        if (key.Depth is < RegionLayout.MinDepth or > RegionLayout.MaxDepth)
            throw new ArgumentOutOfRangeException(nameof(key), "region_depth_invalid");
        Key = key;
    }
    public bool IsEmpty => Key.Depth == 0 && Key.Face == 0 && Key.Path == 0;
    public int Depth => Key.Depth;
    public static bool TryParse(string id, out RegionId region)
    {
        region = default;
        if (!ChunkKey.TryParse(id, out ChunkKey key)) return false;
        if (key.Depth is < RegionLayout.MinDepth or > RegionLayout.MaxDepth) return false;
        // The parsed key must print back as exactly the input, compared ordinally, so only the
        // canonical spelling of an id is accepted.
        if (!string.Equals(key.Id, id, StringComparison.Ordinal)) return false;
        region = new RegionId(key);
        return true;
    }
    public static RegionId Parse(string id) =>
        TryParse(id, out RegionId region) ? region : throw new FormatException("region_id_invalid");
    public override bool Equals(object? obj) => obj is RegionId other && Equals(other);
    public static bool operator ==(RegionId left, RegionId right) => left.Equals(right);
    public static bool operator !=(RegionId left, RegionId right) => !left.Equals(right);
    public override string ToString() => Id;
}

public sealed class RegionLayout
{
    public const int MinDepth = 1;
    public const int MaxDepth = 12;
    public const int DefaultDepth = 4;
    public RegionLayout(int depth)
    {
        if (depth is < MinDepth or > MaxDepth) throw new ArgumentOutOfRangeException(nameof(depth));
        Depth = depth;
    }
    public int Depth { get; }
    /// <summary>
    /// 20 faces times 4^Depth paths each: depth 4 gives 20 &lt;&lt; 8 = 5,120 regions.
    /// </summary>
    public long RegionCount => 20L << (2 * Depth);
    public RegionId Locate(Vec3d position)
    {
        // The zero vector has no direction to locate a region from.
        if (position.X == 0 && position.Y == 0 && position.Z == 0)
            throw new ArgumentException("position_at_planet_center", nameof(position));
        return new RegionId(IcoSphere.Locate(position, Depth));
    }
    /// <summary>
    /// Only depth is compared.
    /// </summary>
    public bool Contains(RegionId region) => region.Depth == Depth;
    /// <summary>
    /// Lazily yields faces 0..19, each with paths 0 to 4^Depth − 1, so the count equals
    /// RegionCount.
    /// </summary>
    public IEnumerable<RegionId> All()
    {
        ulong perFace = 1UL << (2 * Depth);
        for (int face = 0; face < 20; face++)
            for (ulong path = 0; path < perFace; path++)
                yield return new RegionId(new ChunkKey(face, Depth, path));
    }
}
