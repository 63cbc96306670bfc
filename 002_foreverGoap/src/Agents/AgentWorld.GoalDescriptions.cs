/*
 * Builds goal names that pair a resource with an optional purpose, and reads a head and a purpose
 * back out of goal strings. Gather appends the purpose after the separator only when one is given;
 * Describe looks for it after the last colon.
 */
using System;
using forever.Goap.Planning;
using forever.Goap.Protocol;

namespace forever.Goap.Agents
{
    /// <summary>Spec §22.4: resource goals name the resource AND the purpose, so a
    /// blocked lumberman never retries under a carpenter's name.</summary>
    public static class PlanIds
    {
        public const string PurposeSeparator = "_for_";

        public static string Gather(string resourceKey, string purpose) =>
            "gather_" + resourceKey + (string.IsNullOrEmpty(purpose) ? "" : PurposeSeparator + purpose);

        public static (string resourceKey, string purpose) Describe(string goal)
        {
            if (string.IsNullOrEmpty(goal)) return ("", "");
            var text = goal;
            var cut = text.IndexOfAny(new char[] { ':', '/' });
            var head = cut < 0 ? text : text.Substring(0, cut);
            var at = text.LastIndexOf(':');
            // For "a/b:gather_wood_for_mill>x", head is "a", tail is "gather_wood_for_mill" and
            // the purpose is "mill"; with no colon the purpose is empty.
            var tail = at < 0 ? "" : text.Substring(at + 1).Split('>')[0];
            var splitAt = tail.IndexOf(PurposeSeparator, StringComparison.Ordinal);
            return (head, splitAt < 0 ? "" : tail.Substring(splitAt + PurposeSeparator.Length));
        }
    }
}
