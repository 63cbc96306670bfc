/*
 * Holds the data for resources: ResourceDef describes a resource kind, and ResourceSelector picks
 * a resource by key or by tags with an amount.
 */
using System;
using System.Collections.Generic;

namespace forever.Goap.Agents
{
    public sealed class ResourceDef
    {
        public string Key = "";
        /// <summary>
        /// Tags compare case-insensitively, so "Food" and "food" count as one tag.
        /// </summary>
        public HashSet<string> Tags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public bool IsFood;
        public int StackSize = 10;
    }

    public sealed class ResourceSelector
    {
        public string Key = "";
        public string[] Tags = Array.Empty<string>();
        public int Amount = 1;
        public string[] AlternativeKeys = Array.Empty<string>();
        /// <summary>
        /// Key "wood" with Amount 3 gives "woodx3". An empty key with tags a and b gives "[a,b]x3".
        /// </summary>
        public override string ToString() { return Key.Length > 0 ? Key + "x" + Amount : "[" + string.Join(",", Tags) + "]x" + Amount; }
    }
}
