using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace forever.Goap.Planning
{
    public enum PlanStatus
    {
        /// <summary>A least-cost plan was found; it is empty when the goal already holds.</summary>
        Found,
        /// <summary>Every reachable state was searched and none satisfies the goal.</summary>
        NoPlan,
        /// <summary>The budget stopped the search before it found a plan or proved there is none.</summary>
        NoEvidence
    }

    /// <summary>
    /// Limits of one search: expanded nodes, plan length in actions, and wall-clock milliseconds.
    /// </summary>
    public sealed class SearchBudget
    {
        public SearchBudget(int maxExpandedNodes, int maxDepth, int maxMilliseconds)
        {
            MaxExpandedNodes = maxExpandedNodes;
            MaxDepth = maxDepth;
            MaxMilliseconds = maxMilliseconds;
        }

        public int MaxExpandedNodes { get; }
        public int MaxDepth { get; }
        public int MaxMilliseconds { get; }
    }

    public sealed class PlanResult
    {
        internal PlanResult(PlanStatus status, string reasonCode, IReadOnlyList<ActionDefinition> actions, long expandedNodes)
        {
            Status = status;
            ReasonCode = reasonCode;
            Actions = actions;
            ExpandedNodes = expandedNodes;
        }

        public PlanStatus Status { get; }
        /// <summary>Empty when a plan was found, otherwise why the search ended.</summary>
        public string ReasonCode { get; }
        public IReadOnlyList<ActionDefinition> Actions { get; }
        public long ExpandedNodes { get; }
    }

    /// <summary>
    /// A* over the integer fact values. An action applies when its preconditions hold and every
    /// effect leaves its fact within bounds. The heuristic is the cheapest action cost while the
    /// goal is open and 0 once it holds, which never overestimates, so the first goal state taken
    /// from the queue ends a least-cost plan. Equal estimates keep insertion order, so the result
    /// is deterministic.
    /// </summary>
    public static class GoapPlanner
    {
        static readonly SearchBudget DefaultBudget = new SearchBudget(10_000, 64, 1_000);

        sealed class Node
        {
            public int[] Values = Array.Empty<int>();
            public Node? Parent;
            public ActionDefinition? Action;
            public double Cost;
            public int Depth;
        }

        public static PlanResult Search(GoapDomain domain, PlanningState state, SearchBudget? budget = null, CancellationToken cancellationToken = default)
        {
            if (domain == null) throw new ArgumentNullException(nameof(domain));
            budget ??= DefaultBudget;
            var start = new Node { Values = domain.Values(state) };
            double cheapest = domain.Actions.Count == 0 ? 0 : domain.Actions.Min(a => a.Cost);
            var clock = Stopwatch.StartNew();
            var open = new PriorityQueue<Node, (double, long)>();
            var best = new Dictionary<string, double>(StringComparer.Ordinal) { [Key(start.Values)] = 0 };
            long expanded = 0, order = 0;
            bool depthCut = false;
            open.Enqueue(start, (0, order++));
            while (open.TryDequeue(out var node, out _))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A cheaper route to this state was queued after this entry.
                if (node.Cost > best[Key(node.Values)]) continue;
                if (domain.Satisfied(domain.Goal.Conditions, node.Values))
                    return new PlanResult(PlanStatus.Found, "", Path(node), expanded);
                if (expanded >= budget.MaxExpandedNodes)
                    return new PlanResult(PlanStatus.NoEvidence, "node_budget_exhausted", Array.Empty<ActionDefinition>(), expanded);
                if (clock.ElapsedMilliseconds >= budget.MaxMilliseconds)
                    return new PlanResult(PlanStatus.NoEvidence, "time_budget_exhausted", Array.Empty<ActionDefinition>(), expanded);
                if (node.Depth >= budget.MaxDepth) { depthCut = true; continue; }
                expanded++;
                foreach (var action in domain.Actions)
                {
                    var next = Apply(domain, action, node.Values);
                    if (next == null) continue;
                    double cost = node.Cost + action.Cost;
                    string key = Key(next);
                    if (best.TryGetValue(key, out var known) && known <= cost) continue;
                    best[key] = cost;
                    double estimate = domain.Satisfied(domain.Goal.Conditions, next) ? 0 : cheapest;
                    open.Enqueue(new Node { Values = next, Parent = node, Action = action, Cost = cost, Depth = node.Depth + 1 },
                        (cost + estimate, order++));
                }
            }
            return depthCut
                ? new PlanResult(PlanStatus.NoEvidence, "depth_budget_exhausted", Array.Empty<ActionDefinition>(), expanded)
                : new PlanResult(PlanStatus.NoPlan, "goal_unreachable", Array.Empty<ActionDefinition>(), expanded);
        }

        /// <summary>
        /// Returns the successor values, or null when a precondition fails or an effect would
        /// leave its fact's bounds.
        /// </summary>
        static int[]? Apply(GoapDomain domain, ActionDefinition action, int[] values)
        {
            if (!domain.Satisfied(action.Preconditions, values)) return null;
            var next = (int[])values.Clone();
            foreach (var effect in action.Effects)
            {
                int index = domain.IndexOf(effect.FactId);
                long value = effect.Kind == EffectKind.Set ? effect.Value : (long)next[index] + effect.Value;
                if (!domain.InBounds(index, value)) return null;
                next[index] = (int)value;
            }
            return next;
        }

        static string Key(int[] values) => string.Join(",", values);

        static IReadOnlyList<ActionDefinition> Path(Node node)
        {
            var actions = new List<ActionDefinition>();
            for (var at = node; at.Action != null; at = at.Parent!) actions.Add(at.Action);
            actions.Reverse();
            return actions.AsReadOnly();
        }
    }
}
