/*
 * Lists side-slab terrain outcomes; numeric values do not follow declaration order, and Supported
 * is zero.
 */
using forever.Terrain;

namespace forever.Movement
{
    public enum SideSlabTerrain
    {
        Supported = 0,

        SupportGap = 3,

        TerrainAboveTop = 2,

        NoGround = 1,

        NoContact = 4,
    }
}
