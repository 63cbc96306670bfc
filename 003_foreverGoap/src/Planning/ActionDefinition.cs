/*
 * Immutable planner definitions, validated as they are built: an action has an executor, a target,
 * a non-negative amount, a finite non-negative cost, and copied precondition and effect lists with
 * at least one effect. A goal needs at least one condition. Both reuse FactDefinition's identifier
 * check and the shared Copy helper, so bad input throws before any object exists.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace forever.Goap.Planning
{
    public sealed class ActionDefinition
    {
        public ActionDefinition(string id, string executorKey, string targetId, int amount, double cost,
            IEnumerable<FactCondition> preconditions, IEnumerable<FactEffect> effects)
        {
            Id = FactDefinition.RequireId(id);
            ExecutorKey = FactDefinition.RequireId(executorKey);
            // Only null is rejected for TargetId, so an empty or whitespace target is accepted,
            // unlike Id and ExecutorKey.
            TargetId = targetId ?? throw new ArgumentNullException(nameof(targetId));
            // The explicit NaN check is needed because NaN < 0 is false and would otherwise slip
            // through.
            if (amount < 0 || double.IsNaN(cost) || double.IsInfinity(cost) || cost < 0)
                throw new ArgumentException("Action amount and cost must be finite and non-negative.");
            Amount = amount;
            Cost = cost;
            Preconditions = Copy(preconditions, nameof(preconditions));
            Effects = Copy(effects, nameof(effects));
            if (Effects.Count == 0)
                throw new ArgumentException("A plan action requires at least one effect.", nameof(effects));
        }

        public string Id { get; }
        public string ExecutorKey { get; }
        public string TargetId { get; }
        public int Amount { get; }
        public double Cost { get; }
        public IReadOnlyList<FactCondition> Preconditions { get; }
        public IReadOnlyList<FactEffect> Effects { get; }

        /// <summary>
        /// Enumerates the source once into a new list, so later changes to the caller's collection
        /// do not reach the definition. A null collection throws ArgumentNullException and a null
        /// element throws ArgumentException. An empty input gives an empty list, so callers that
        /// need items check Count themselves.
        /// </summary>
        internal static ReadOnlyCollection<T> Copy<T>(IEnumerable<T> values, string parameter)
            where T : class
        {
            if (values == null) throw new ArgumentNullException(parameter);
            var list = new List<T>();
            foreach (var value in values)
                list.Add(value ?? throw new ArgumentException("Null definitions are not allowed.", parameter));
            return list.AsReadOnly();
        }
    }

    public sealed class GoalDefinition
    {
        public GoalDefinition(string id, IEnumerable<FactCondition> conditions)
        {
            Id = FactDefinition.RequireId(id);
            Conditions = ActionDefinition.Copy(conditions, nameof(conditions));
            if (Conditions.Count == 0)
                throw new ArgumentException("A goal needs a target condition.");
        }

        public string Id { get; }
        public IReadOnlyList<FactCondition> Conditions { get; }
    }
}
