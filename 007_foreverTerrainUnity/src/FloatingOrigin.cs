/*
 * Holds a single global Offset shared by all callers. ToLocal subtracts it and ToWorld adds it
 * back. ShiftTo moves the offset by a rounded local delta, and Reset returns it to zero. Both
 * raise Shifted with the applied delta so listeners can move their objects to match.
 */
using System;
using UnityEngine;

namespace forever.Terrain.Unity;

/// <summary>
/// Planet coordinates stay in double precision. Unity coordinates are camera/player-relative and
/// shifted only by integer meters to keep the algebra exact.
/// </summary>
public static class FloatingOrigin {
    public static bool Enabled { get; set; }
    public static Vec3d Offset { get; private set; } = Vec3d.Zero;
    public const double GridSize = 256.0;
    public static event Action<Vector3>? Shifted;
    /// <summary>
    /// Counts only ShiftTo shifts; Reset does not increment it.
    /// </summary>
    public static int ShiftCount { get; private set; }

    public static Vector3 ToLocal(Vec3d world) {
        return new((float)(world.X - Offset.X), (float)(world.Y - Offset.Y), (float)(world.Z - Offset.Z));
    }

    public static Vector3 ToLocal(Vector3 world) =>
        new((float)(world.x - Offset.X), (float)(world.y - Offset.Y), (float)(world.z - Offset.Z));

    public static Vec3d ToWorld(Vector3 local) =>
        new(local.x + Offset.X, local.y + Offset.Y, local.z + Offset.Z);

    public static Vector3 ToWorldVector3(this Vector3 local) => TerrainConvert.ToVector3(ToWorld(local));

    /// <summary>
    /// Rounds each axis to the nearest multiple of 256; for example, 300 becomes 256.
    /// </summary>
    public static Vec3d Snap(Vec3d world) => new(Math.Round(world.X / GridSize) * GridSize,
        Math.Round(world.Y / GridSize) * GridSize, Math.Round(world.Z / GridSize) * GridSize);

    public static bool IsNearCenter(Vector3 local, double radius = 1) => ToWorld(local).LengthSquared < radius * radius;

    /// <summary>
    /// Gives the radial direction from the world origin, falling back to Vector3.up very near it.
    /// </summary>
    public static Vector3 Up(Vector3 local) {
        var world = ToWorld(local);
        double length = world.Length;
        return length > 1e-9 ? TerrainConvert.ToVector3(world / length) : Vector3.up;
    }

    public static Vector3 ShiftTo(Vector3 local) {
        // Rounding to whole meters keeps Offset integral; a zero delta returns early with no
        // event.
        var delta = new Vector3(Mathf.Round(local.x), Mathf.Round(local.y), Mathf.Round(local.z));
        if (delta == Vector3.zero) return delta;
        Offset = new(Offset.X + delta.x, Offset.Y + delta.y, Offset.Z + delta.z);
        ShiftCount++;
        // Raised after Offset is updated, so handlers see the new value.
        Shifted?.Invoke(delta);
        return delta;
    }

    public static void Reset() {
        if (Offset.Equals(Vec3d.Zero)) return;
        var delta = -TerrainConvert.ToVector3(Offset);
        Offset = Vec3d.Zero;
        Shifted?.Invoke(delta);
    }
}
