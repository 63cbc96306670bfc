/*
 * Maps stable English keys to display text per section, loading one JSON resource per language the
 * first time it is needed. Translate returns the key itself when nothing matches, so unknown data
 * stays readable, while Lookup returns null so renderers can tell when an entry is missing.
 * ServerMessage tries NPC speech keys first, then server reply keys, then a "[Grant] " prefix.
 * Setting Language drops the loaded tables, so the next lookup reloads them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using forever.Goap.Protocol;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>
/// UI-only presentation of stable keys from the server protocol.
/// German is the current product baseline. Every protocol/save identifier stays
/// English and authoritative; unknown data remains readable as its raw key.
/// </summary>
public static class Localization
{
    public const string DefaultLanguage = "de";
    static string language = DefaultLanguage;
    static Dictionary<string, Dictionary<string, string>> tables;

    public static string Language
    {
        get { return language; }
        // Blank input falls back to "de", and trimming and lowercasing make "DE " equal "de".
        set { language = string.IsNullOrWhiteSpace(value) ? DefaultLanguage : value.Trim().ToLowerInvariant(); tables = null; }
    }

    public static string Translate(string section, string key)
    {
        // Null becomes "", and an empty key returns without loading the tables.
        if (string.IsNullOrEmpty(key)) return key ?? "";
        EnsureLoaded();
        Dictionary<string, string> table;
        string value;
        return tables.TryGetValue(section, out table) && table.TryGetValue(key, out value) ? value : key;
    }

    public static string Item(string key) { return Translate("item", key); }
    public static string Building(string worksiteId) { return Translate("building", worksiteId); }
    public static string Job(string jobId) { return Translate("job", jobId); }
    public static string Activity(string activity) { return Translate("activity", activity); }
    public static string Task(string kind) { return Translate("task", kind); }
    public static string Ui(string key) { return Translate("ui", key); }

    /// <summary>Translates dynamic NPC/server vocabulary at the presentation boundary.</summary>
    public static string ServerMessage(string message)
    {
        string textKey;
        Dictionary<string, string> values;
        // The parsed text key is concatenated with the values rendered through Lookup.
        if (NpcSpeechKeys.TryParse(message, out textKey, out values)) return textKey + NpcSpeechKeys.Render(values, Lookup);
        string replyKey;
        Dictionary<string, string> replyValues;
        string replyText;
        // A reply is used only when Render returns non-null; otherwise handling falls through to
        // the grant check.
        if (ServerReplyKeys.TryParse(message, out replyKey, out replyValues)
            && (replyText = ServerReplyKeys.Render(replyKey, replyValues, Lookup)) != null)
            return "[Server] " + replyText;
        if (message == null || !message.StartsWith("[Grant] ", StringComparison.Ordinal)) return message ?? "";
        var rest = message.Substring("[Grant] ".Length);
        int space = rest.IndexOf(' ');
        // Only the first word after the prefix is translated: "[Grant] gold 50" becomes "[Grant] "
        // + Translate("grant", "gold") + " 50".
        string qualifier = space < 0 ? rest : rest.Substring(0, space);
        return "[Grant] " + Translate("grant", qualifier) + (space < 0 ? "" : rest.Substring(space));
    }

    public static string Lookup(string section, string key)
    {
        // Unlike Translate, this returns null for an empty key or a missing entry.
        if (string.IsNullOrEmpty(key)) return null;
        EnsureLoaded();
        Dictionary<string, string> table;
        string value;
        return tables.TryGetValue(section, out table) && table.TryGetValue(key, out value) ? value : null;
    }

    /// <summary>Renders structured worksite inventory details for UI/log presentation only.</summary>
    public static string BuildingDetail(string detail)
    {
        string textKey;
        List<KeyValuePair<string, string>> rows;
        // Unparseable detail is returned unchanged, and null becomes "".
        if (!BuildingDetailKeys.TryParse(detail, out textKey, out rows)) return detail ?? "";
        var text = new System.Text.StringBuilder(Translate("detail", textKey)).Append(": ");
        for (int i = 0; i < rows.Count; i++)
        {
            if (i > 0) text.Append(", ");
            // Rows with an empty key show only the value, giving text such as "Label: Wood 3, 5".
            if (rows[i].Key.Length > 0) text.Append(Item(rows[i].Key)).Append(' ');
            text.Append(rows[i].Value);
        }
        return text.ToString();
    }

    static void EnsureLoaded()
    {
        if (tables != null) return;
        // Tables are assigned before reading, so a missing file or a parse error leaves them empty
        // with no retry until Language changes, and every lookup then falls back.
        tables = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        var file = Resources.Load<TextAsset>("Localization/" + language);
        if (file == null) return;
        try
        {
            var root = JObject.Parse(file.text);
            foreach (var section in root)
            {
                var obj = section.Value as JObject;
                if (obj == null) continue;
                // Keys inside a section match case-insensitively, while section names match
                // exactly.
                var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Sections that are not objects are skipped above, values are converted with the
                // invariant culture, and a later duplicate key overwrites the earlier one.
                foreach (var item in obj) values[item.Key] = Convert.ToString(item.Value, CultureInfo.InvariantCulture);
                tables[section.Key] = values;
            }
        }
        catch (Exception ex) { Debug.LogWarning("[Localization] '" + language + "' could not be read: " + ex.Message); }
    }
}
