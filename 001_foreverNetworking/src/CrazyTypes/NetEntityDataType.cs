namespace forever.Networking.CrazyTypes
{
    /// <summary>
    /// Values of NetEntityData.Type: the client spawns 1 as a player, 2 as an NPC and anything
    /// else as a world object.
    /// </summary>
    public enum NetEntityDataType
    {
        Object = 0,
        Player = 1,
        Npc = 2
    }
}
