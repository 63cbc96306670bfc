/*
 * Maps crafted asset names to the inventory item keys they place, and decides whether a placement
 * transform counts as ordinary or authored. TryGetItem trims the name and drops its directory and
 * extension before a lookup that ignores case.
 */
using System;
using System.Collections.Generic;

namespace forever.Goap.Authority
{
    public static class CraftedPlacement
    {
        public const int ItemsPerPlacement = 1;
        private static readonly Dictionary<string, string> itemByAsset =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "designer_campfire", "Campfire" },
            };

        public static IReadOnlyDictionary<string, string> ItemByAsset => itemByAsset;

        public static bool TryGetItem(string assetName, out string itemKey)
        {
            itemKey = "";
            if (string.IsNullOrWhiteSpace(assetName)) return false;
            // Example: " props/designer_campfire.prefab " becomes "designer_campfire", which maps
            // to "Campfire".
            string key = System.IO.Path.GetFileNameWithoutExtension(assetName.Trim());
            if (!itemByAsset.TryGetValue(key, out string found)) return false;
            itemKey = found;
            return true;
        }

        /// <summary>
        /// Exact float comparisons are used, so a scale of 1.0001 counts as authored.
        /// </summary>
        public static bool IsOrdinaryTransform(float scale, float placementHeight)
        {
            // Scale 0 counts as unspecified and 1 as explicit; any other transform or a
            // non-zero height is authored.
            return (scale == 0.0f || scale == 1.0f) && placementHeight == 0.0f;
        }
    }
}
