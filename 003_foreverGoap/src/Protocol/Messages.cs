/*
 * Holds view records for settlements and buildings, blueprint options, and CraftRecipe, which
 * converts recipe lists to and from a compact text form. Format writes each recipe's items,
 * duration and tool slots, and Parse reads that form back while silently dropping any row that
 * does not validate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace forever.Goap.Protocol
{
    public sealed class SettlementView
    {
        public Guid Id;
        public string Name = "";
        public string StrategyId = "";
        public Vec3 Center;
        public uint ColorRgba;
        public float TerritoryRadius;
        public float TerritoryStrength = 1f;
        public int Residents;
    }

    public sealed class BuildingView
    {
        public Guid Id;
        public Guid SettlementId;
        public Vec3 Position;
        public Vec3 Up;
        public float Yaw, Pitch, Roll;
        public Vec3 Size;
        public uint ColorRgba;
        public float Progress;
        public bool Completed;
        public Guid BuildingId;
        public Guid OwnerId;
        public string WorksiteId = "";
        public string Detail = "";
        public string OwnerPlayer = "";
        public string CatalogId = "";
        public string CatalogHash = "";
    }
    public sealed class BlueprintOption
    {
        public Vec3 Size;
        public string WorksiteId = "";
        public string Costs = "";
        public string Tools = "";
        public string Recipes = "";
    }
    // A recipe in the form id:inputs>outputs@seconds#tool/alt,tool.
    public sealed class CraftRecipe
    {
        public string Id = "";
        /// <summary>
        /// Item keys compare case-insensitively, so "Log" and "log" are the same entry.
        /// </summary>
        public Dictionary<string, int> Inputs = new (StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, int> Outputs = new (StringComparer.OrdinalIgnoreCase);
        public List<string> Tools = new();
        /// <summary>
        /// Entry i lists every accepted tool for slot Tools[i]. When built by Parse it starts with
        /// Tools[i] itself.
        /// </summary>
        public List<string[]> ToolOptions = new();
        public float Seconds;
        /// <summary>
        /// Joins recipes with "|". Seconds uses "0.##" in the invariant culture, so 2.5 gives "2.5"
        /// and 1.234 gives "1.23". The "#tools" part appears only when Tools is non-empty, with
        /// slots separated by "," and alternatives by "/".
        /// </summary>
        public static string Format(IEnumerable<CraftRecipe> recipes)
            => string.Join("|", recipes.Select(r => r.Id + ":" + Items(r.Inputs) + ">" + Items(r.Outputs)
            + "@" + r.Seconds.ToString("0.##", CultureInfo.InvariantCulture) + (r.Tools.Count > 0
            ? "#" + string.Join(",", r.Tools.Select((_, i) => string.Join("/", r.Accepted(i)))) : "")));
        /// <summary>
        /// Returns the primary tool first, then any alternatives, with duplicates removed
        /// case-insensitively. For Tools[0]="saw" and ToolOptions[0]={"saw","Axe"} it returns
        /// {"saw","Axe"}. The index must be below Tools.Count.
        /// </summary>
        public string[] Accepted(int index)
        {
            var catalog = Tools[index];
            var shared = index < ToolOptions.Count ? ToolOptions[index] : Array.Empty<string>();
            return new[] { catalog }.Concat(shared).Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
        public static List<CraftRecipe> Parse(string text)
        {
            var result = new List<CraftRecipe>();
            foreach (var row in (text ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries))
            {
                var mark = row.IndexOf(':');
                var split = row.IndexOf('>');
                var power = row.IndexOf('@');
                // Needs a non-empty id before the first ':', then a '>' and an '@' in that order.
                // Rows that fail this are skipped.
                if (mark > 0 && split >= mark && power >= split)
                {
                    // The search starts at '@', so the duration runs up to the first '#' after it.
                    var tools = row.IndexOf('#', power);
                    var amount = tools < 0 ? row[(power + 1)..]
                        : row[(power + 1)..tools];
                    if (float.TryParse(amount, NumberStyles.Float,
                        CultureInfo.InvariantCulture, out var seconds))
                    {
                        var recipe = new CraftRecipe { Id = row[..mark], Seconds = seconds };
                        // Inputs may be empty, but at least one output is required, and one bad
                        // item on either side discards the whole row.
                        if (ParseItems(row[(mark + 1)..split], recipe.Inputs) &&
                            ParseItems(row[(split + 1)..power], recipe.Outputs) &&
                            recipe.Outputs.Count > 0)
                        {
                            // Each comma-separated slot's first name becomes the primary tool, and
                            // the whole slot, primary included, is kept as its alternatives.
                            if (tools >= 0) foreach (var alts in row[(tools + 1)..].Split(
                                ',', StringSplitOptions.RemoveEmptyEntries))
                            {
                                var slot = alts.Split('/', StringSplitOptions.RemoveEmptyEntries);
                                if (slot.Length > 0) { recipe.Tools.Add(slot[0]); recipe.ToolOptions.Add(slot); }
                            }
                            result.Add(recipe);
                        }
                    }
                }
            }
            return result;
        }
        static string Items(Dictionary<string, int> items) => string.Join(",", items.Select(i =>
            i.Key + "=" + i.Value.ToString(CultureInfo.InvariantCulture)));
        /// <summary>
        /// Returns false on any item that is not exactly one name=value pair with a non-empty name
        /// and a positive invariant integer. It may have partly filled target by then.
        /// </summary>
        static bool ParseItems(string text, Dictionary<string, int> target)
        {
            foreach (var part in text.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                var pair = part.Split('=');
                if (pair.Length != 2 || pair[0].Length == 0 || !int.TryParse(pair[1],
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out var amount) || amount <= 0)
                    return false;
                target[pair[0]] = amount;
            }
            return true;
        }
    }
}
