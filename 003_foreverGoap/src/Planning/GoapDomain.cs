/*
 * Defines a planning domain and the states that belong to it. The constructor copies the facts and
 * actions, gives each fact an index in declaration order, and checks that every precondition,
 * effect and goal condition names a known fact, throwing ArgumentException otherwise. A
 * PlanningState holds an int array in that index order together with the domain that made it.
 * CreateState builds a state from a complete fact map, and Values rejects a state from another
 * domain before Satisfied compares it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace forever.Goap.Planning
{
    /// <summary>
    /// An immutable planning problem: the facts with their bounds, the actions and one goal. Every
    /// condition and effect must name a declared fact, and fact and action ids are unique.
    /// </summary>
    public sealed class GoapDomain
    {
        /// <summary>
        /// Maps each fact id to its position in the state array, assigned in declaration order.
        /// </summary>
        readonly Dictionary<string, int> factIndex = new Dictionary<string, int>(StringComparer.Ordinal);
        readonly Dictionary<string, ActionDefinition> actionsById = new Dictionary<string, ActionDefinition>(StringComparer.Ordinal);

        public GoapDomain(string version, IEnumerable<FactDefinition> facts, IEnumerable<ActionDefinition> actions, GoalDefinition goal)
        {
            Version = version ?? throw new ArgumentNullException(nameof(version));
            Facts = ActionDefinition.Copy(facts, nameof(facts));
            Actions = ActionDefinition.Copy(actions, nameof(actions));
            Goal = goal ?? throw new ArgumentNullException(nameof(goal));
            foreach (var fact in Facts)
                if (!factIndex.TryAdd(fact.Id, factIndex.Count)) throw new ArgumentException("Duplicate fact: " + fact.Id, nameof(facts));
            foreach (var action in Actions)
            {
                if (!actionsById.TryAdd(action.Id, action)) throw new ArgumentException("Duplicate action: " + action.Id, nameof(actions));
                foreach (var factId in action.Preconditions.Select(c => c.FactId).Concat(action.Effects.Select(e => e.FactId)))
                    IndexOf(factId);
            }
            foreach (var condition in Goal.Conditions) IndexOf(condition.FactId);
        }

        public string Version { get; }
        public IReadOnlyList<ActionDefinition> Actions { get; }
        internal IReadOnlyList<FactDefinition> Facts { get; }
        internal GoalDefinition Goal { get; }

        public ActionDefinition GetAction(string id) =>
            id != null && actionsById.TryGetValue(id, out var action) ? action : throw new ArgumentException("Unknown action: " + id, nameof(id));

        /// <summary>
        /// The values must name every fact of the domain and no other, each within its bounds.
        /// </summary>
        public PlanningState CreateState(IReadOnlyDictionary<string, int> values)
        {
            if (values == null) throw new ArgumentNullException(nameof(values));
            // Matching counts, plus IndexOf succeeding on every distinct key, mean the map names
            // exactly the domain's facts.
            if (values.Count != Facts.Count) throw new ArgumentException("The state must give exactly the domain's facts.", nameof(values));
            var state = new int[Facts.Count];
            foreach (var pair in values)
            {
                int index = IndexOf(pair.Key);
                if (!InBounds(index, pair.Value)) throw new ArgumentException("Fact value out of bounds: " + pair.Key, nameof(values));
                state[index] = pair.Value;
            }
            return new PlanningState(this, state);
        }

        public bool IsGoalSatisfied(PlanningState state) => Satisfied(Goal.Conditions, Values(state));

        internal int IndexOf(string factId) =>
            factIndex.TryGetValue(factId, out var index) ? index : throw new ArgumentException("Unknown fact: " + factId);

        /// <summary>
        /// Takes a long, so a value outside int's range is still compared correctly against the
        /// bounds.
        /// </summary>
        internal bool InBounds(int index, long value) => value >= Facts[index].Minimum && value <= Facts[index].Maximum;

        internal bool Satisfied(IReadOnlyList<FactCondition> conditions, int[] values)
        {
            foreach (var condition in conditions)
            {
                int value = values[IndexOf(condition.FactId)];
                // Any comparison other than EqualTo or AtLeast is treated as at-most.
                bool met = condition.Comparison switch
                {
                    Comparison.EqualTo => value == condition.Value,
                    Comparison.AtLeast => value >= condition.Value,
                    _ => value <= condition.Value
                };
                // All conditions must hold, so an empty list is satisfied.
                if (!met) return false;
            }
            return true;
        }

        internal int[] Values(PlanningState state) =>
            state?.Domain == this ? state.Values : throw new ArgumentException("The state belongs to another domain.", nameof(state));
    }

    /// <summary>
    /// The fact values of one domain, in the domain's fact order. Created by GoapDomain.CreateState.
    /// </summary>
    public sealed class PlanningState
    {
        internal PlanningState(GoapDomain domain, int[] values)
        {
            Domain = domain;
            Values = values;
        }

        internal GoapDomain Domain { get; }
        internal int[] Values { get; }

        /// <summary>
        /// An unknown fact id throws ArgumentException from IndexOf.
        /// </summary>
        public int Get(string factId) => Values[Domain.IndexOf(factId)];
    }
}
