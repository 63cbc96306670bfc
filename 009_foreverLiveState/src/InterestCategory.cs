/*
 * Fixed numeric codes for five kinds of world entity.
 */
namespace forever.LiveState
{
    public enum InterestCategory
    {
        Player = 0,
        Npc = 1,
        GroundItem = 2,
        Building = 3,
        Resource = 4
    }
}
