namespace forever.Networking.Character
{
    /// <summary>
    /// The client imports this namespace. A namespace reaches another assembly only through a
    /// type in it, so this empty class holds it.
    /// </summary>
    internal static class CharacterNamespace
    {
    }
}
