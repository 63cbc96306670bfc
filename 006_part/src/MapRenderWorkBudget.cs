using System;
using System.Threading;
using forever.RuntimeSupport;

/// <summary>Pure repaint/request scheduling for streamed map textures; independent of Unity and the room shell.</summary>
public sealed class MapRenderWorkBudget
{
    public const int DetailSize = 256;
    public const int InteractionSize = 64;
    public const float InteractionInterval = .25f, SettleSeconds = .15f;
    float lastMotion = float.NegativeInfinity;
    float nextSample;
    int lastSampleSize;
    int lastRepaint = -1;
    double lastProjection = double.NegativeInfinity, nextProjection;

    /// <summary>Caps projections at 30 per second without sleeping the state/GUI logic.</summary>
    public bool ProjectionDue(double now)
    {
        // The strict comparison stops two projections at the same timestamp.
        return now > lastProjection && now >= nextProjection;
    }

    public void RecordProjection(double now)
    {
        const double interval = 1 / 30.0;
        // When more than two intervals behind, the schedule restarts from now instead of bursting
        // to catch up. Otherwise it advances on a fixed grid, so 1.0 becomes 1.0333.
        nextProjection = now - nextProjection >= interval * 2 ? now : nextProjection;
        nextProjection += interval;
        lastProjection = now;
    }

    /// <summary>True movement (drag or actual zoom value), not hover-only repaints.</summary>
    public void ObserveMotion(float now, bool moving) { if (moving) lastMotion = now; }

    public bool IsInteracting(float now) => now - lastMotion < SettleSeconds;
    /// <summary>Lower-resolution samples while interacting; full quality once settled.</summary>
    public int SampleSize(float now) => IsInteracting(now) ? InteractionSize : DetailSize;

    /// <summary>One newest sample only; an old in-flight frame no longer gates newly changed data.</summary>
    public bool TryStartSample(float now, bool pending, bool dirty, int displayedSize)
    {
        // A pending sample or clean data never starts another sample.
        if (pending || !dirty) return false;
        // Crossing the settle boundary must be one full-quality sample, not delayed behind the 4 FPS interaction clock.
        if (!IsInteracting(now) && displayedSize == InteractionSize && lastSampleSize == InteractionSize) { lastSampleSize = SampleSize(now); nextSample = now + InteractionInterval; return true; }
        // The 0.25 s interval allows at most 4 samples per second.
        if (now < nextSample) return false;
        lastSampleSize = SampleSize(now);
        nextSample = now + InteractionInterval;
        return true;
    }

    public bool TryRepaint(int frame, bool repaint)
    {
        // This allows at most one repaint per frame number.
        if (!repaint || frame == lastRepaint) return false;
        lastRepaint = frame; return true;
    }

    /// <summary>Interactive cap, while a settled map can still repaint at its area's full resolution.</summary>
    public int ProjectionSize(float now, float displayedSize)
    {
        // The size is at most 384 while interacting and 768 once settled, and never above
        // MapInteractionBudget's size.
        return Math.Min(IsInteracting(now) ? 384 : 768, MapInteractionBudget.ProjectionSize(displayedSize));
    }

    /// <summary>Bounded CPU sample that respects the room/page cancellation token.</summary>
    public static T[] Sample<T>(int size, CancellationToken cancellation, Func<int, int, T> sample)
    {
        var result = new T[size * size];
        for (int z = 0; z < size; z++)
        {
            // Cancellation is checked once per row of size samples. The result is row-major at z *
            // size + x.
            cancellation.ThrowIfCancellationRequested();
            for (int x = 0; x < size; x++) result[z * size + x] = sample(x, z);
        }
        return result;
    }
}
