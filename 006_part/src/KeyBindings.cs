/*
 * Maps action names to key codes: a fixed default table gives every action's key, and Reload
 * overrides each default with a value read from user settings. Get reads whichever table is
 * current. Reload builds a replacement table and only then swaps it in. Only names in the default
 * table are ever looked up in settings, so a saved entry for an unknown action is never read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class KeyBindings
{
    public static readonly IReadOnlyDictionary<string, KeyCode> Defaults = new Dictionary<string, KeyCode>
    {
        { "jump",              KeyCode.Space },
        { "roll",              KeyCode.LeftAlt },
        { "crouch",            KeyCode.C },
        { "cursorLock",        KeyCode.L },
        { "interact",          KeyCode.E },
        { "build",             KeyCode.B },
        { "nextBlueprint",     KeyCode.N },
        { "inventory",         KeyCode.I },
        { "perspective",       KeyCode.P },
        { "radialMenu",        KeyCode.Q },
        { "worldHud",          KeyCode.F3 },
        { "minimap",           KeyCode.F4 },
        { "animationPreview",  KeyCode.F5 },
        { "map",               KeyCode.M },
        { "globe",             KeyCode.G },
        { "goapDashboard",     KeyCode.F6 },
        { "goapLabels",        KeyCode.F7 },
        { "characterInfo",     KeyCode.K },
        { "serverPerf",        KeyCode.F8 },
        { "clientPerf",        KeyCode.F9 },
        { "feedback",          KeyCode.F10 },
        { "console",           KeyCode.F12 }
    };

    /// <summary>
    /// Starts as a copy of the defaults, so Get returns sensible keys before Reload is first
    /// called.
    /// </summary>
    private static Dictionary<string, KeyCode> current = new Dictionary<string, KeyCode>(
        Defaults.ToDictionary(p => p.Key, p => p.Value));

    /// <summary>
    /// Unknown or misspelled action names give KeyCode.None instead of throwing.
    /// </summary>
    public static KeyCode Get(string action) =>
        current.TryGetValue(action, out var key) ? key : KeyCode.None;

    public static void Reload()
    {
        var next = new Dictionary<string, KeyCode>();
        foreach (var pair in Defaults)
        {
            var saved = UserSettings.Get("controls", pair.Key);
            // The saved text is parsed case-insensitively, e.g. "f" becomes KeyCode.F; a missing
            // value, text that doesn't parse, or one that parses to None keeps the default key.
            next[pair.Key] = saved != null && Enum.TryParse(saved, true, out KeyCode key) && key != KeyCode.None
                ? key : pair.Value;
        }
        // The table is filled completely before the reference is replaced, so Get never sees a
        // half-built mapping.
        current = next;
    }
}
