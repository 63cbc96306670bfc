using System;
using forever.RuntimeSupport;

namespace forever.Goap.Authority;

/// <summary>A character roster: its limit and the characters in it.</summary>
public sealed class CharacterRoster
{
    /// <summary>
    /// The roster starts with a limit of five and an empty array rather than null.
    /// </summary>
    public int Limit { get; set; } = 5;
    public CharacterSummary[] Characters { get; set; } = Array.Empty<CharacterSummary>();
}
