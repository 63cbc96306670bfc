using UnityEngine;

/// <summary>A footprint the minimap draws: a rotated rectangle at a world position (a building).</summary>
public class MinimapMarker
{
    public Vector3 Position { get; set; }
    public Quaternion Rotation { get; set; } = Quaternion.identity;
    public Vector2 Size { get; set; }
    public Color Color { get; set; }
}
