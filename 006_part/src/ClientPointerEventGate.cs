// SKELETON
public static class ClientPointerEventGate
{
    public struct FrameCounts { public long Drags, Dropped, Leaks; public double CycleMs, DispatchMs; }
    public static FrameCounts ForFrame(int frame) => default;
}
