/*
 * Enumerates hosted socket kinds; None is zero, so an unset field of this type reads as None.
 */
namespace forever.Movement
{
    public enum HostedSocketKind
    {
        None = 0,
        TopCenter = 1,
        TopEdge = 2,
        PanelTopEdge = 3,
        PanelTopStack = 4,
        FoundationSide = 5,
        PlateSide = 6,
        StairsEdge = 7,
        EntryEdge = 8,
    }
}
