// Stand-in for the Unity engine: profiling (inert: no samples are recorded) and jobs (a scheduled
// IJob runs its Execute at once on the calling thread, so its handle is complete).
using System;

namespace Unity.Profiling
{
    public enum ProfilerRecorderOptions { None = 0, Default = 24, WrapAroundWhenCapacityReached = 2, SumAllSamplesInFrame = 4 }

    public struct ProfilerCategory
    {
        public string Name { get; }
        public ProfilerCategory(string name) { Name = name; }
        public static ProfilerCategory Render => new ProfilerCategory("Render");
        public static ProfilerCategory Scripts => new ProfilerCategory("Scripts");
        public static ProfilerCategory Physics => new ProfilerCategory("Physics");
        public static ProfilerCategory Memory => new ProfilerCategory("Memory");
        public static ProfilerCategory Internal => new ProfilerCategory("Internal");
    }

    public struct ProfilerMarker
    {
        public ProfilerMarker(string name) { }
        public AutoScope Auto() => default;

        public struct AutoScope : IDisposable
        {
            public void Dispose() { }
        }
    }

    public struct ProfilerRecorderSample
    {
        public long Value { get; set; }
        public long Count { get; set; }
    }

    /// <summary>Never valid: the stand-in has no profiler counters.</summary>
    public struct ProfilerRecorder : IDisposable
    {
        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default) => default;
        public bool Valid => false;
        public int Count => 0;
        public long LastValue => 0;
        public ProfilerRecorderSample GetSample(int index) => default;
        public void Dispose() { }
    }
}

namespace UnityEngine.Profiling
{
    public sealed class Profiler
    {
        public static bool enabled { get; set; }
        public static bool enableBinaryLog { get; set; }
        public static string logFile { get; set; } = "";
        public static void BeginSample(string name) { }
        public static void EndSample() { }
    }
}

namespace UnityEngine
{
    public struct FrameTiming
    {
        public double cpuMainThreadFrameTime;
        public double cpuRenderThreadFrameTime;
        public double gpuFrameTime;
        public ulong frameStartTimestamp;
    }

    public static class FrameTimingManager
    {
        public static void CaptureFrameTimings() { }
        /// <summary>
        /// Always returns 0 and leaves timings untouched. Unity fills the array with up to
        /// numFrames captured frames and returns how many it wrote.
        /// </summary>
        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings) => 0;
    }
}

namespace Unity.Jobs
{
    public interface IJob
    {
        void Execute();
    }

    public struct JobHandle
    {
        public bool IsCompleted => true;
        public void Complete() { }
    }

    public static class IJobExtensions
    {
        public static JobHandle Schedule<T>(this T jobData, JobHandle dependsOn = default) where T : struct, IJob
        {
            jobData.Execute();
            return default;
        }
    }
}
