/*
 * Keeps a client-side copy of an exploration map, which network handlers either replace whole
 * (OnState) or update cell by cell (OnReveal), while readers query it from other threads. The map
 * reference is published through Volatile reads and writes. The version counter rises on each
 * reset, each accepted state and each reveal message that changed something, so consumers can
 * detect change by comparing numbers. Reveals have no effect until a state has arrived. Capture
 * pairs the current map with the bytes its Snapshot method returns, for use by a worker thread.
 */
using System;
using System.Text;
using System.Threading;
using UnityEngine;
using forever.Terrain;
using forever.UnityLogger;

/// <summary>
/// Local echo of the authority's exploration memory: a full state replaces the map,
/// reveal messages mark single cells as explored.
/// </summary>
public static class ClientExploration
{
    private static ExplorationMap map;
    private static int version;

    public static int Version { get { return Volatile.Read(ref version); } }
    public static bool HasData { get { return Volatile.Read(ref map) != null; } }
    public static int ExploredCount { get { var m = Volatile.Read(ref map); return m == null ? 0 : m.ExploredCount; } }
    public static int CellCount { get { var m = Volatile.Read(ref map); return m == null ? 0 : m.CellCount; } }

    /// <summary>Drop the remembered map when the world changes.</summary>
    public static void ResetSession()
    {
        Volatile.Write(ref map, null);
        Interlocked.Increment(ref version);
    }

    public static void OnState(byte[] data)
    {
        var world = MapManager.WorldParameters;
        if (world == null || data == null) { UnityLogger.Warn("[Exploration] state without world parameters ignored."); return; }
        var declared = ExplorationMap.For(world);
        // The depth and world key come from the current world parameters. A null result, logged as
        // invalid or foreign, leaves the previous map in place.
        var parsed = ExplorationMap.FromJson(Encoding.UTF8.GetString(data), declared.Depth, declared.WorldKey);
        if (parsed == null) { UnityLogger.Warn("[Exploration] invalid or foreign exploration state ignored."); return; }
        Volatile.Write(ref map, parsed);
        Interlocked.Increment(ref version);
        UnityLogger.Info($"[Exploration] {parsed.ExploredCount}/{parsed.CellCount} cells explored.");
    }

    public static void OnReveal(byte[] data)
    {
        var m = Volatile.Read(ref map);
        // The payload is packed 4-byte cell indices, so any length that is not a multiple of four
        // discards the whole message.
        if (m == null || data == null || data.Length % 4 != 0) return;
        bool changed = false;
        for (int o = 0; o < data.Length; o += 4)
        {
            // The bytes are read little-endian, so 0x10 0x27 0x00 0x00 gives 10000. A top byte of
            // 0x80 or more gives a negative index, which the next check skips.
            int index = data[o] | (data[o + 1] << 8) | (data[o + 2] << 16) | (data[o + 3] << 24);
            if (index >= 0 && index < m.CellCount) changed |= m.Reveal(index);
        }
        // The version rises at most once per message, and only if some Reveal call returned true.
        if (changed) Interlocked.Increment(ref version);
    }

    /// <summary>An immutable copy of the current map for the worker thread.</summary>
    public static Snapshot Capture()
    {
        var current = Volatile.Read(ref map);
        return current == null ? null : new Snapshot(current, current.Snapshot());
    }

    /// <summary>True without a map, at the origin, or where the cell is explored.</summary>
    public static bool IsExplored(Vector3 position)
    {
        var m = Volatile.Read(ref map);
        // A position whose squared length is below 1e-6 counts as explored, as does any position
        // while no map exists.
        return m == null || position.sqrMagnitude < 1e-6f || m.IsExplored(
            new Vec3d(position.x, position.y, position.z));
    }

    public sealed class Snapshot
    {
        readonly ExplorationMap layout; readonly byte[] bits;
        public Snapshot(ExplorationMap layout, byte[] bits) { this.layout = layout; this.bits = bits; }
        public bool IsExplored(Vec3d direction) => ExplorationMap.IsExplored(bits, layout.CellIndex(direction));
    }
}
