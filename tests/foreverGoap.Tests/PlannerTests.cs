/*
 * Tests GoapPlanner.Search on a small wood domain. It checks the least-cost plan, the node and
 * depth budgets with their reason codes, a goal that already holds, an unreachable goal, and the
 * domain's checks on states and action ids. Plan renders a result as its action ids joined by ">".
 */
using forever.Goap.Planning;

namespace foreverGoap.Tests;

public class PlannerTests
{
    // Two hand gathers (cost 6) are the shortest plan to 4 wood; an axe and two chops (cost 4) the cheapest.
    static GoapDomain WoodDomain(int goalWood) => new("wood-1",
        new[] { new FactDefinition("wood", FactKind.Int, 0, 4), new FactDefinition("axe", FactKind.Bool, 0, 1) },
        new[]
        {
            new ActionDefinition("gather", "gather", "wood", 2, 3, Array.Empty<FactCondition>(), new[] { new FactEffect("wood", EffectKind.Add, 2) }),
            new ActionDefinition("make_axe", "craft", "axe", 1, 2, new[] { new FactCondition("axe", Comparison.Equal, 0) }, new[] { new FactEffect("axe", EffectKind.Set, 1) }),
            new ActionDefinition("chop", "gather", "wood", 2, 1, new[] { new FactCondition("axe", Comparison.AtLeast, 1) }, new[] { new FactEffect("wood", EffectKind.Increase, 2) }),
        },
        new GoalDefinition("wood", new[] { new FactCondition("wood", Comparison.AtLeast, goalWood) }));

    static string Plan(PlanResult result) => string.Join(">", result.Actions.Select(a => a.Id));

    [Fact]
    public void SearchFindsTheLeastCostPlanWithinItsBudget()
    {
        var domain = WoodDomain(4);
        var empty = domain.CreateState(new Dictionary<string, int> { ["wood"] = 0, ["axe"] = 0 });
        // Under the default budget the axe plan costs 2+1+1 = 4, against 3+3 = 6 for two gathers,
        // so least cost wins over fewer steps.
        var found = GoapPlanner.Search(domain, empty);
        Assert.Equal(PlanStatus.Found, found.Status);
        Assert.Equal("make_axe>chop>chop", Plan(found));
        // The depth bound keeps the plan short even when a longer one is cheaper.
        Assert.Equal("gather>gather", Plan(GoapPlanner.Search(domain, empty, new SearchBudget(512, 2, 1000))));
        // A budget of one node stops after a single expansion with NoEvidence, not NoPlan. With a
        // depth of 1, no single action reaches 4 wood, because one gather adds 2, so the reason is
        // depth_budget_exhausted.
        var stopped = GoapPlanner.Search(domain, empty, new SearchBudget(1, 8, 1000));
        Assert.Equal((PlanStatus.NoEvidence, "node_budget_exhausted", 1L), (stopped.Status, stopped.ReasonCode, stopped.ExpandedNodes));
        Assert.Equal("depth_budget_exhausted", GoapPlanner.Search(domain, empty, new SearchBudget(512, 1, 1000)).ReasonCode);
        // A start state that already meets the goal is Found with an empty action list.
        var done = GoapPlanner.Search(domain, domain.CreateState(new Dictionary<string, int> { ["wood"] = 4, ["axe"] = 0 }));
        Assert.Equal((PlanStatus.Found, 0), (done.Status, done.Actions.Count));
    }

    [Fact]
    public void UnreachableGoalGivesNoPlan()
    {
        // Wood cannot pass its maximum of 4: every reachable state is searched, none holds 5.
        var domain = WoodDomain(5);
        var result = GoapPlanner.Search(domain, domain.CreateState(new Dictionary<string, int> { ["wood"] = 0, ["axe"] = 0 }));
        // An exhaustive search that ends without a plan gives NoPlan, unlike the budget stops
        // above, which give NoEvidence.
        Assert.Equal((PlanStatus.NoPlan, "goal_unreachable"), (result.Status, result.ReasonCode));
    }

    [Fact]
    public void DomainRefusesStatesAndActionsItDoesNotDeclare()
    {
        var domain = WoodDomain(4);
        // CreateState needs exactly the declared facts, each within its range. A missing fact, a
        // wood value above 4 or an undeclared fact all throw ArgumentException, and so does
        // GetAction for an unknown id.
        Assert.Throws<ArgumentException>(() => domain.CreateState(new Dictionary<string, int> { ["wood"] = 0 }));
        Assert.Throws<ArgumentException>(() => domain.CreateState(new Dictionary<string, int> { ["wood"] = 5, ["axe"] = 0 }));
        Assert.Throws<ArgumentException>(() => domain.CreateState(new Dictionary<string, int> { ["wood"] = 0, ["saw"] = 0 }));
        Assert.Throws<ArgumentException>(() => domain.GetAction("saw"));
    }
}
