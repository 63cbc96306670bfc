using System;
using forever.RuntimeSupport;

/// <summary>
/// Client-side roster and draft state for character selection and creation:
/// the selection, the draft creation fields an editor writes, and the preview mapping.
/// </summary>
public sealed class CharacterSelectionState
{
    /// <summary>
    /// Never null, since a null roster is replaced with an empty array.
    /// </summary>
    CharacterSummary[] characters = Array.Empty<CharacterSummary>();
    CharacterSummary selected;

    /// <summary>The selected character's id, empty when there is no roster.</summary>
    public string SelectedId => selected?.Id ?? "";

    /// <summary>Whether the creation form is shown instead of a selection.</summary>
    public bool Creating { get; private set; }

    /// <summary>The draft name a form edits, kept so a rebuild does not lose it.</summary>
    public string DraftName { get; set; } = "";

    /// <summary>The draft look a form edits, kept so a rebuild does not lose it.</summary>
    public CharacterAppearance DraftAppearance { get; set; } = new CharacterAppearance();

    /// <summary>The look the preview shows: the draft while creating, otherwise the selection.</summary>
    public CharacterAppearance PreviewAppearance
        => Creating ? DraftAppearance : selected?.Appearance;

    /// <summary>Replaces the roster, keeping the selection when that id is still there.</summary>
    public void SetRoster(CharacterSummary[] roster)
    {
        characters = roster ?? Array.Empty<CharacterSummary>();
        // The old id must be read before selected is replaced, because SelectedId derives from it.
        // If that id is gone, the first entry is used. An empty roster leaves no selection.
        string keep = SelectedId;
        selected = Array.Find(characters, item => item.Id == keep);
        if (selected == null && characters.Length != 0) selected = characters[0];
    }

    /// <summary>Selects the roster entry with that id; false when it is not there.</summary>
    public bool Select(string id)
    {
        CharacterSummary next = Array.Find(characters, item => item.Id == id);
        // On a miss, both the selection and the creation mode stay unchanged.
        if (next == null) return false;
        selected = next;
        Creating = false;
        return true;
    }

    /// <summary>Flips between selecting and creating.</summary>
    public void ToggleCreation()
    {
        // The draft fields are kept across toggles, not reset.
        Creating = !Creating;
    }
}
