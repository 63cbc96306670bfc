using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

/// <summary>
/// Per-frame figures of the pointer drags in the play UI (item drags in the equipment panel, window
/// moves and resizes) for the frame capture: drag events handled, gestures that ended in a release
/// (dropped) or without one (leaks: focus loss, an unseen release, a closed window), how long those
/// gestures lasted from press to end (cycle) and how long the drag events took to handle (dispatch).
/// Main thread only, as IMGUI is.
/// </summary>
public static class ClientPointerEventGate
{
    public struct FrameCounts { public long Drags, Dropped, Leaks; public double CycleMs, DispatchMs; }

    /// <summary>A few recent frames, so the capture can read the previous one; a slot whose frame is
    /// another is empty for the asked frame.</summary>
    private static readonly FrameCounts[] counts = new FrameCounts[4];
    private static readonly int[] frames = { -1, -1, -1, -1 };
    private static readonly Dictionary<string, double> pressedAt = new Dictionary<string, double>();

    public static FrameCounts ForFrame(int frame) => frames[frame & 3] == frame ? counts[frame & 3] : default;

    /// <summary>A drag gesture of owner starts (the button went down on something draggable).</summary>
    public static void Press(string owner) => pressedAt[owner] = Time.realtimeSinceStartupAsDouble;

    /// <summary>The timestamp a drag event's handling starts at, for <see cref="Drag"/>.</summary>
    public static long Begin() => Stopwatch.GetTimestamp();

    /// <summary>A drag event was handled, from <paramref name="started"/> (<see cref="Begin"/>) until now.</summary>
    public static void Drag(long started)
    {
        ref var now = ref Current();
        now.Drags++;
        now.DispatchMs += (Stopwatch.GetTimestamp() - started) * 1000d / Stopwatch.Frequency;
    }

    /// <summary>The owner's gesture ends, by its release or without one; nothing if none was pressed.</summary>
    public static void End(string owner, bool released)
    {
        if (!pressedAt.Remove(owner, out double at)) return;
        ref var now = ref Current();
        if (released) now.Dropped++; else now.Leaks++;
        now.CycleMs += (Time.realtimeSinceStartupAsDouble - at) * 1000d;
    }

    private static ref FrameCounts Current()
    {
        int frame = Time.frameCount, slot = frame & 3;
        if (frames[slot] != frame) { frames[slot] = frame; counts[slot] = default; }
        return ref counts[slot];
    }
}
