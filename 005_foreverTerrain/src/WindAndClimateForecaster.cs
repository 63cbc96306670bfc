using System.Numerics;
using forever.Terrain;

namespace forever.Terrain;

public struct WindSample
{
    /// <summary>Unit vector pointing downwind.</summary>
    public Vec3d Direction;
    public double SpeedMetersPerSecond;
    /// <summary>True when inside a low-wind pocket.</summary>
    public bool IsCalm;
    public bool IsStorm;
}

/// <summary>
/// Explicit byte values keep each season's stored number fixed if members are reordered.
/// </summary>
public enum WorldSeason : byte
{
    Spring = 0,
    Summer = 1,
    Autumn = 2,
    Winter = 3,
}
