using UnityEngine;

namespace forever.Terrain.Unity
{
    public enum VegetationSubmissionMode
    {
        // Preserve the per-tile submission path.
        Legacy,
        CoalescedVisible
    }

    // Counters for the visible vegetation draw list.
    public struct VegetationSubmissionCounters
    {
        public long DrawFrames;
        public long CoalescedFrames;
        public long ProbeBlockedFrames;
        public long SubmittedBatches;
        public long FrustumCulledBatches;
        public long InstancedDrawCalls;
        public long CoalescedSourceBatches;
        public long CoalescedBatches;
        public long RepackedBuckets;

        // Reasons an authored vegetation batch was not emitted by one camera's
        // draw path.
        public long SkippedClimate;
        public long SkippedTransparent;
        public long SkippedShadowOutsideView;
        public long SkippedLocalLight;
        public long SkippedSingle;
        public long LocalLightQueries;
        public long LocalLightsSeen;
    }
}
