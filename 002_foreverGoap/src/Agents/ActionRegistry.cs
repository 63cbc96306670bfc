/*
 * Catalogs every known action kind together with its scope and an ordered list of phase names.
 * Each descriptor works out its scope from its kind when it is built, and the static table builds
 * one descriptor per kind. All gives the full set, and TryGet looks up a single kind by exact,
 * case-sensitive text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace forever.Goap.Agents
{
    public sealed class ActionDescriptor
    {
        public string Kind { get; }
        public ActionScope Scope { get; }
        /// <summary>
        /// Both flags are constant true for every descriptor and cannot be set per kind.
        /// </summary>
        public bool Durable => true;
        public bool IdempotentReplay => true;
        public IReadOnlyList<string> RestorePhases { get; }
        internal ActionDescriptor(string kind, params string[] phases)
        {
            Kind = kind;
            // The resident check runs first, so a kind that IntentKinds matches as both resident
            // and town gets Resident. A kind that matches neither falls through to Settlement.
            Scope = IntentKinds.IsResidentKind(kind) ? ActionScope.Resident : IntentKinds.IsTownKind(kind) ? ActionScope.Town : ActionScope.Settlement;
            // Kinds declared without phases, such as "migrate", get an empty list rather than
            // null.
            RestorePhases = Array.AsReadOnly(phases);
        }
    }

    public static class ActionRegistry
    {
        /// <summary>
        /// ToDictionary throws on a duplicate kind. Because this runs during static initialization,
        /// one repeated entry makes the whole type fail to initialize. The ordinal comparer makes
        /// lookups exact, so "Eat" does not find "eat".
        /// </summary>
        private static readonly Dictionary<string, ActionDescriptor> entries = new[]
        {
            new ActionDescriptor("found_settlement", "search", "site_ready", "applied"),
            new ActionDescriptor("migrate"),
            new ActionDescriptor("pioneer"),
            new ActionDescriptor("spawn_resident"),
            new ActionDescriptor("assign_job"),
            new ActionDescriptor("release_job"),
            new ActionDescriptor("place_building", "search", "site_ready", "applied"),
            new ActionDescriptor("set_order"),
            new ActionDescriptor("reproduce"),
            new ActionDescriptor("upgrade"),
            new ActionDescriptor("eat", "eating", "consume"),
            new ActionDescriptor("withdraw", "approach_storage", "take"),
            new ActionDescriptor("deposit", "approach_storage", "deposit"),
            new ActionDescriptor("gather", "searching", "approach_source", "gather_work", "local_harvest", "harvest_pending", "harvest_receipt", "gather_applied"),
            new ActionDescriptor("produce", "approach_worksite", "produce_ready", "producing"),
            new ActionDescriptor("construct", "to_storage", "to_worksite", "delivering"),
            new ActionDescriptor("sleep", "approach", "resting"),
            new ActionDescriptor("socialize", "social_approach", "social_participating", "social_applied"),
            new ActionDescriptor("wander", "wandering", "loitering"),
            new ActionDescriptor("travel", "travel_prepare", "travel_moving", "travel_search", "travel_site", "travel_arrived", "travel_following"),
            new ActionDescriptor("attend_market", "market_approach", "attending"),
            new ActionDescriptor("trade", "market_prepare", "market_withdrawn", "market_dealing", "market_return", "market_storing", "market_stored")
        }.ToDictionary(x => x.Kind, StringComparer.Ordinal);

        /// <summary>
        /// Built once from the dictionary's values. The order follows the dictionary's enumeration,
        /// which the API does not promise to match declaration order.
        /// </summary>
        public static IReadOnlyList<ActionDescriptor> All { get; } = Array.AsReadOnly(entries.Values.ToArray());

        public static bool TryGet(string kind, out ActionDescriptor descriptor)
        {
            // A null kind throws ArgumentNullException from the dictionary. An unknown kind
            // returns false with a null descriptor.
            return entries.TryGetValue(kind, out descriptor);
        }
    }
}
