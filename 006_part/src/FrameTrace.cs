using System.Diagnostics;
using UnityEngine;

/// <summary>
/// Milliseconds spent per frame in the client's traced sections (packet queues, GOAP view, spawner,
/// UI, camera, chat, minimap, terrain streaming, map data and render). Last holds the previous
/// frame's sums, which the frame capture adds up.
/// </summary>
public static class FrameTrace
{
    /// <summary>The sections ClientUpdateLoop times; FramePhase, FrameSlot, FrameTimer and FrameTraceLane name the others.</summary>
    public static class Phase
    {
        public const int PacketQueues = 0, GoapProcess = 1, SpawnerFilesystem = 2, RadarUi = 3;
    }

    public const int Count = 15;

    public static readonly string[] Names =
    {
        "packet_queues", "goap_process", "spawner_filesystem", "radar_ui", "camera", "chat", "minimap",
        "terrain_stream", "map_data", "map_render", "10", "11", "12", "13", "14"
    };

    private static readonly double[] current = new double[Count];
    private static double[] last = new double[Count];
    private static int frame = -1;

    /// <summary>The previous frame's milliseconds per section.</summary>
    public static double[] Last { get { Roll(); return last; } }

    public static long Begin() => Stopwatch.GetTimestamp();

    public static void End(int section, long started)
    {
        Roll();
        if (section < 0 || section >= Count) return;
        current[section] += (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency;
    }

    private static void Roll()
    {
        int now = Time.frameCount;
        if (now == frame) return;
        last = (double[])current.Clone();
        if (now != frame + 1) System.Array.Clear(last, 0, Count);
        System.Array.Clear(current, 0, Count);
        frame = now;
    }
}

/// <summary>The frame trace section of the chat window.</summary>
public static class FrameTimer
{
    public const int Chat = 5;
}

/// <summary>The frame trace section of the minimap.</summary>
public static class FrameTraceLane
{
    public const int Map = 6;
}
