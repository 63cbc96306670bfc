// Stand-in for the game server: crafting, part of the items job. The recipes a player may craft
// (in the inventory, or at an own worksite in reach) and the plan of a craft are the settlement
// world's (AgentWorld.PlayerCraftSitesNear, PlanPlayerInventoryCraft, PlanPlayerCraft), which the
// settlements job runs in this process on its own thread and lends through `withAgents`; its
// answers are sent from there. A started craft runs for the
// plan's seconds; then its inputs leave the backpack and its outputs arrive in one exchange of the
// Business Central resource store, whose command id is the craft's, so a start that arrives again
// (the client's journal resends it until it has a final result) is never crafted twice. Requests
// and answers are RuntimeSupport's crafting messages as the client reads them: PlayerCraftRequest
// on CraftRequest 64 answered by a PlayerCraftCatalog on CraftResponse 65, journaled
// CraftClientIntents on 78 answered by CraftClientIntentResults under 64 and acknowledged on 80,
// the current job as a PlayerCraftStatus on CraftStatus 61.
using forever.Goap.Agents;
using forever.Goap.Protocol;
using forever.Networking.NetworkPacket;
using forever.RuntimeSupport;

namespace forever.Stubs.GameServer;

public sealed partial class GameServer
{
    /// <summary>
    /// Runs an action with the settlement world on that world's thread (the settlements job sets
    /// it, e.g. to its host's Post); null while no settlement world runs.
    /// </summary>
    private Action<Action<AgentWorld>>? withAgents;
    private readonly Dictionary<Guid, CraftJob> crafts = new();
    /// <summary>Intents whose plan the settlement world is still making.</summary>
    private readonly HashSet<Guid> planning = new();
    private Timer? craftClock;

    /// <summary>A craft of one player: its plan, the intent that asked for it (if any), and how it stands.</summary>
    private sealed class CraftJob
    {
        public required Session Session { get; set; }
        public required PlayerCraftPlan Plan;
        public byte[]? Intent;
        public DateTime Started;
        public PlayerCraftPhase Phase = PlayerCraftPhase.Working;
        public string Reason = "";
        public bool Active => Phase == PlayerCraftPhase.Working;
    }

    private void StartCrafting()
    {
        Route(PacketType.CraftRequest, OnCraftRequest);
        Route(PacketType.CraftIntent, OnCraftIntent);
        Route(PacketType.CraftIntentAck, (session, packet) =>
        {
            foreach (var id in BuildingClientAck.Decode(packet.PacketData))
                if (crafts.TryGetValue(id, out var job) && job.Session.Character == session.Character && !job.Active) crafts.Remove(id);
        });
        Route(PacketType.CraftStatusRequest, (session, _) => SendCraftStatus(session));
        craftClock = new Timer(_ => { lock (world) if (!stopping.IsCancellationRequested) AdvanceCrafts(); }, null, 1000, 1000);
    }

    /// <summary>CraftRequest 64: list the recipes with what the player holds, start one, or cancel the running job.</summary>
    private void OnCraftRequest(Session session, NetworkPacket packet)
    {
        var request = PlayerCraftRequest.Decode(packet.PacketData);
        if (!session.InWorld) return;
        var answer = new PlayerCraftCatalog { Action = request.Action, Context = request.Context, SiteId = request.SiteId };
        void Answer(string reason)
        {
            answer.Reason = reason;
            log($"[GameServer] session {session.Id}: craft {request.Action} {request.Recipe} -> {reason}");
            session.Send(PacketType.CraftResponse, answer.Encode());
        }
        switch (request.Action)
        {
            case PlayerCraftAction.List:
                var (held, at, player) = (Held(session), V(session.Player!.State.Position), session.DisplayName);
                WithAgents(Answer, settlement => Answer(List(settlement, player, at, held, request, answer)));
                break;
            case PlayerCraftAction.Start:
                StartCraft(session, request.Context, request.SiteId, request.Recipe, request.Cycles, Guid.NewGuid(), null, null, Answer);
                break;
            default:
                var running = crafts.Values.FirstOrDefault(j => j.Session.Character == session.Character && j.Active);
                if (running != null) Finish(running, PlayerCraftPhase.Cancelled, "cancelled");
                Answer(running == null ? "no_job" : "ok");
                break;
        }
    }

    /// <summary>Runs the action with the settlement world on its thread, or refuses without one.</summary>
    private void WithAgents(Action<string> refuse, Action<AgentWorld> action)
    {
        if (withAgents == null) refuse("authority_unavailable");
        else withAgents(action);
    }

    /// <summary>The recipes of the inventory or of the player's worksite in reach, with the player's counts; the reason.</summary>
    private static string List(AgentWorld settlement, string player, Vec3 at, Dictionary<string, int> held, PlayerCraftRequest request, PlayerCraftCatalog answer)
    {
        List<CraftRecipe> recipes;
        if (request.Context == PlayerCraftContext.Inventory) recipes = settlement.InventoryCraftRecipes();
        else
        {
            var site = settlement.PlayerCraftSitesNear(player, at, Reach, true).FirstOrDefault(s => s.Id == request.SiteId);
            if (site.Id == Guid.Empty) return "no_site";
            answer.WorksiteId = site.WorksiteId;
            recipes = site.Recipes;
        }
        int Owned(string key) => held.TryGetValue(key, out int count) ? count : 0;
        answer.Recipes = recipes.Select(r => new PlayerCraftRecipeView
        {
            Id = r.Id, SecondsPerCycle = r.Seconds,
            Inputs = r.Inputs.Select(i => new PlayerCraftItem { Key = i.Key, Amount = i.Value, Owned = Owned(i.Key) }).ToList(),
            Tools = r.Tools.Select((t, n) => new PlayerCraftItem { Key = t, Amount = 1, Owned = ToolOptions(t, r.ToolOptions, n).Sum(Owned) }).ToList(),
            Outputs = r.Outputs.Select(o => new PlayerCraftItem { Key = o.Key, Amount = o.Value, Owned = Owned(o.Key) }).ToList()
        }).ToList();
        (answer.InventoryKnown, answer.CraftV2Available, answer.DefinitionHash) = (true, true, settlement.Catalog.Version);
        return answer.Recipes.Count == 0 ? "no_recipes" : "ok";
    }

    /// <summary>CraftIntent 78: a journaled start. A known id is answered with how its craft stands, never started again.</summary>
    private void OnCraftIntent(Session session, NetworkPacket packet)
    {
        var intent = CraftClientIntent.Decode(packet.PacketData);
        if (!session.InWorld || planning.Contains(intent.Id)) return;
        void Answer(bool final, string reason) =>
            session.Send(PacketType.CraftRequest, CraftClientIntentResult.Answer(packet.PacketData, intent.Id, final, reason).Encode());
        if (crafts.TryGetValue(intent.Id, out var known))
        {
            // After a reconnect the job reports to the player's new session.
            if (known.Session.Character != session.Character) return;
            known.Session = session;
            Answer(!known.Active, known.Active ? "ok" : known.Reason);
            return;
        }
        StartCraft(session, intent.Context, intent.SiteId, intent.Recipe, intent.Cycles, intent.Id, packet.PacketData, intent.DefinitionHash, reason =>
        {
            log($"[GameServer] session {session.Id}: craft intent {intent.Id} {intent.Recipe} -> {reason}");
            Answer(reason != "ok", reason);
        });
    }

    /// <summary>
    /// The settlement world's plan, refused while a job runs, for other recipes than the intent
    /// was chosen from, without the inputs or without a tool; a planned job starts at once.
    /// </summary>
    private void StartCraft(Session session, PlayerCraftContext context, Guid site, string recipe, int cycles, Guid id, byte[]? intent,
        string? definition, Action<string> answer)
    {
        if (crafts.Values.Any(j => j.Session.Character == session.Character && j.Active))
        {
            answer("busy");
            return;
        }
        var (held, at, player) = (Held(session), V(session.Player!.State.Position), session.DisplayName);
        planning.Add(id);
        WithAgents(reason => { planning.Remove(id); answer(reason); }, settlement =>
        {
            PlayerCraftPlan plan = new();
            string reason = definition != null && definition != settlement.Catalog.Version ? "craft_definition_mismatch"
                : Plan(settlement, context, player, at, site, recipe, cycles, held, out plan);
            lock (world)
            {
                planning.Remove(id);
                if (reason == "ok")
                {
                    plan.Id = id;
                    crafts[id] = new CraftJob { Session = session, Plan = plan, Intent = intent, Started = DateTime.UtcNow };
                    SendCraftStatus(session);
                }
                answer(reason);
            }
        });
    }

    private static string Plan(AgentWorld settlement, PlayerCraftContext context, string player, Vec3 at, Guid site, string recipe, int cycles,
        Dictionary<string, int> held, out PlayerCraftPlan plan)
    {
        bool planned = context == PlayerCraftContext.Inventory
            ? settlement.PlanPlayerInventoryCraft(player, recipe, cycles, out plan, out string error)
            : settlement.PlanPlayerCraft(player, at, Reach, recipe, cycles, out plan, out error, site);
        var (give, tools, options) = (plan.Give, plan.Tools, plan.ToolOptions);
        return !planned ? error
            : give.Any(g => (held.TryGetValue(g.Key, out int count) ? count : 0) < g.Value) ? "missing_items"
            : tools.Where((t, n) => !ToolOptions(t, options, n).Any(held.ContainsKey)).Any() ? "missing_tools" : "ok";
    }

    /// <summary>Each second: running jobs report their progress; a job whose time is up exchanges its inputs for its outputs.</summary>
    private void AdvanceCrafts()
    {
        foreach (var job in crafts.Values.Where(j => j.Active).ToList())
        {
            // A job goes on while its player reconnects; only the report waits for the player.
            if ((DateTime.UtcNow - job.Started).TotalSeconds < job.Plan.Seconds) SendCraftStatus(job.Session);
            else
            {
                var result = Wait(resources.ExchangeAsync(job.Plan.ToExchange(job.Session.Character), stopping.Token));
                string reason = result.Succeeded ? "ok" : result.ReasonCode;
                Finish(job, result.Succeeded ? PlayerCraftPhase.Completed : PlayerCraftPhase.Failed, reason);
                log($"[GameServer] session {job.Session.Id}: craft {job.Plan.RecipeId} x{job.Plan.Cycles} -> {reason}");
                if (result.Succeeded) Push(job.Session);
            }
        }
    }

    private void Finish(CraftJob job, PlayerCraftPhase phase, string reason)
    {
        (job.Phase, job.Reason) = (phase, reason);
        if (job.Intent != null)
            job.Session.Send(PacketType.CraftRequest, CraftClientIntentResult.Answer(job.Intent, job.Plan.Id, true, reason).Encode());
        SendCraftStatus(job.Session);
    }

    /// <summary>CraftStatus 61: the player's latest job, or none.</summary>
    private void SendCraftStatus(Session session)
    {
        var job = crafts.Values.Where(j => j.Session.Character == session.Character).MaxBy(j => j.Started);
        var status = new PlayerCraftStatus();
        if (job != null)
        {
            double elapsed = Math.Min(job.Plan.Seconds, (DateTime.UtcNow - job.Started).TotalSeconds);
            status = new PlayerCraftStatus
            {
                JobId = job.Plan.Id, Active = job.Active, Phase = job.Phase, Recipe = job.Plan.RecipeId, Cycles = job.Plan.Cycles,
                Worksite = job.Plan.WorksiteId, ElapsedSeconds = elapsed, DurationSeconds = job.Plan.Seconds,
                Progress = job.Plan.Seconds > 0 ? (float)(elapsed / job.Plan.Seconds) : 1,
                Inputs = string.Join(", ", job.Plan.Give.Select(g => g.Value + " " + g.Key)),
                Outputs = string.Join(", ", job.Plan.Take.Select(t => t.Value + " " + t.Key))
            };
        }
        if (session.InWorld) session.Send(PacketType.CraftStatus, status.Encode());
    }

    /// <summary>What the player holds, in the backpack and the hands, by item.</summary>
    private Dictionary<string, int> Held(Session session) => Snapshot(session, Guid.Empty).Rows
        .GroupBy(r => r.ItemKey, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.Sum(r => r.Quantity), StringComparer.OrdinalIgnoreCase);

    /// <summary>A tool slot's interchangeable items (the preferred one first).</summary>
    private static IEnumerable<string> ToolOptions(string tool, List<string[]> options, int slot) =>
        new[] { tool }.Concat(slot < options.Count ? options[slot] : Array.Empty<string>()).Distinct(StringComparer.OrdinalIgnoreCase);
}
