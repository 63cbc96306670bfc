/*
 * Builds and parses single-line server reply messages of the form "key field=value;field=value",
 * and turns a parsed reply into display text through a caller-supplied lookup from (section, key)
 * to a template or label. Format and TryParse are inverses for field names that satisfy IsKey.
 * Render then fills a template's placeholders, translating some field values through other lookup
 * sections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace forever.Goap.Protocol
{
    public static class ServerReplyKeys
    {
        public const string Section = "server";
        public const string CommandUnknown = "command_unknown";
        public const string NpcNotFound = "npc_not_found";
        public const string NpcTeleported = "npc_teleported";
        public const string NpcTeleportFailed = "npc_teleport_failed";
        public const string GoapInactive = "goap_inactive";
        public const string GoapStatus = "goap_status";
        public const string GoapSettlements = "goap_settlements";
        public const string GoapAgents = "goap_agents";
        public const string PlayerJoined = "player_joined";
        public const string PlayerLeft = "player_left";
        public const string PlayerLeftConnectionLost = "player_left_connection_lost";
        public const string PlayerLeftServerClosed = "player_left_server_closed";

        /// <summary>
        /// Empty or null values are dropped and fields are ordered by name, so the same fields
        /// always give the same text. For example, fields b="x y" and a="" on key k give "k
        /// b=x%20y". Escaping keeps ' ', ';' and '=' out of the values so TryParse can split on
        /// them.
        /// </summary>
        public static string Format(string key, params (string Field, string Value)[] fields)
        {
            var text = new StringBuilder(key);
            var first = true;
            foreach (var field in fields.Where(f => !string.IsNullOrEmpty(f.Value)).OrderBy(f => f.Field, StringComparer.Ordinal))
            {
                text.Append(first ? ' ' : ';'); first = false;
                text.Append(field.Field).Append('=').Append(Uri.EscapeDataString(field.Value));
            }
            return text.ToString();
        }

        /// <summary>
        /// Rejects a key or field name that fails IsKey, a trailing space with no fields, a second
        /// space, and any part without a non-empty name before '='. A repeated field name keeps its
        /// last value. On failure, key is "" and fields may be partly filled.
        /// </summary>
        public static bool TryParse(string line, out string key, out Dictionary<string, string> fields)
        {
            fields = new Dictionary<string, string>(StringComparer.Ordinal);
            key = "";
            if (string.IsNullOrEmpty(line)) return false;
            var split = line.IndexOf(' ');
            var parsedKey = split < 0 ? line : line.Substring(0, split);
            if (!IsKey(parsedKey)) return false;
            if (split >= 0)
            {
                var raw = line.Substring(split + 1);
                if (raw.Length == 0 || raw.IndexOf(' ') >= 0) return false;
                foreach (var part in raw.Split(';'))
                {
                    var equals = part.IndexOf('=');
                    if (equals <= 0 || !IsKey(part.Substring(0, equals))) return false;
                    fields[part.Substring(0, equals)] = Uri.UnescapeDataString(part.Substring(equals + 1));
                }
            }
            key = parsedKey;
            return true;
        }

        /// <summary>Renders a reply through the supplied lookup; unknown keys return null.</summary>
        public static string Render(string key, IReadOnlyDictionary<string, string> fields, Func<string, string, string> lookup)
        {
            // The key's template comes from the "server" section; each {name} placeholder is then
            // replaced with its field's value. Placeholders with no matching field stay in the
            // text.
            var value = lookup(Section, key);
            if (value == null) return null;
            foreach (var field in fields)
            {
                var replacement = field.Value;
                // Field values are translated by field name: item and currency use the "item"
                // section, reason uses the "server" section, action uses the "task" section, and
                // agents gets entry-by-entry handling. Any lookup that returns null keeps the raw
                // value.
                if (field.Key == "agents") replacement = AgentList(replacement, lookup);
                else if (field.Key == "item" || field.Key == "currency") replacement = lookup("item", replacement) ?? replacement;
                else if (field.Key == "reason") replacement = lookup(Section, replacement) ?? replacement;
                else if (field.Key == "action") replacement = lookup("task", replacement) ?? replacement;
                value = value.Replace("{" + field.Key + "}", replacement);
            }
            return value;
        }

        /// <summary>
        /// Expects entries joined by " | ", each shaped "name: goals (doing)". An entry without ":
        /// ", without a " (" after it, or not ending in ')' is returned unchanged.
        /// </summary>
        static string AgentList(string value, Func<string, string, string> lookup) =>
            string.Join(" | ", value.Split(new[] { " | " }, StringSplitOptions.None).Select(entry =>
            {
                var separator = entry.IndexOf(": ", StringComparison.Ordinal);
                var paren = entry.LastIndexOf(" (", StringComparison.Ordinal);
                if (separator < 0 || paren < separator || !entry.EndsWith(")", StringComparison.Ordinal)) return entry;
                var goals = entry.Substring(separator + 2, paren - separator - 2);
                var doing = entry.Substring(paren + 2, entry.Length - paren - 3);
                var chain = goals.Split(':');
                // A three-part "work:job:goal" chain is shown as translated work, job and goal
                // labels joined by ": ". Any other goals text is split on '/', and each part is
                // looked up as a goal, then as a task.
                if (chain.Length == 3 && chain[0] == "work")
                    goals = (lookup("goal", "work") ?? "work") + ": " + (lookup("job", chain[1]) ?? chain[1]) + ": " + (lookup("goal", chain[2]) ?? chain[2]);
                else goals = string.Join("/", goals.Split('/').Select(part => lookup("goal", part) ?? lookup("task", part) ?? part));
                return entry.Substring(0, separator + 2) + goals + " (" + (lookup("task", doing) ?? doing) + ")";
            }));

        /// <summary>
        /// Accepts only a lowercase ASCII letter followed by lowercase letters, digits or '_':
        /// "npc_2" passes, "Npc" and "2x" fail.
        /// </summary>
        static bool IsKey(string s) => s.Length > 0 && s[0] >= 'a' && s[0] <= 'z' &&
            s.All(c => (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_');
    }
}
