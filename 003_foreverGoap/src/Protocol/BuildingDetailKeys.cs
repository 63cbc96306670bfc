/*
 * Splits a building detail string of the form kind:entries into its kind and a list of key/value
 * pairs. Three kind names sit alongside as constants.
 */
using System;
using System.Collections.Generic;

namespace forever.Goap.Protocol;

public static class BuildingDetailKeys
{
    public const string Construction = "construction";
    public const string Residents = "residents";
    public const string Storage = "storage";

    public static bool TryParse(string detail, out string kind, out List<KeyValuePair<string, string>> entries)
    {
        kind = "";
        entries = new List<KeyValuePair<string, string>>();
        if (string.IsNullOrEmpty(detail)) return false;
        int colon = detail.IndexOf(':');
        // A missing colon or one at index 0 fails, and kind stays empty.
        if (colon <= 0) return false;
        kind = detail.Substring(0, colon);
        foreach (var part in detail.Substring(colon + 1)
                     .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            int equal = part.IndexOf('=');
            // A part without '=' gets an empty key; "storage:wood=3;;x" gives kind "storage" with
            // entries (wood, 3) and ("", x), because the empty part between the semicolons is
            // dropped.
            entries.Add(equal < 0 ? new KeyValuePair<string, string>("", part)
                : new KeyValuePair<string, string>(part.Substring(0, equal), part.Substring(equal + 1)));
        }
        return true;
    }
}
