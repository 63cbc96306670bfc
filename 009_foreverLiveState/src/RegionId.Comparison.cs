using forever.Terrain;

namespace forever.LiveState;

/// <summary>Identity and order of a region: its chunk key, ordered by face, depth, then path
/// (the order RegionLayout.All yields).</summary>
public readonly partial struct RegionId
{
    public string Id => Key.Id;
    public bool Equals(RegionId other) => Key.Equals(other.Key);
    public override int GetHashCode() => Key.GetHashCode();
    public int CompareTo(RegionId other)
    {
        int order = Key.Face.CompareTo(other.Key.Face);
        if (order == 0) order = Key.Depth.CompareTo(other.Key.Depth);
        return order != 0 ? order : Key.Path.CompareTo(other.Key.Path);
    }
}
