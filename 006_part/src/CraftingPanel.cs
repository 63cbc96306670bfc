/*
 * Runs a client-side crafting window for one worksite building or for inventory-only crafting, and
 * sends list, start and cancel requests to the server. Server answers arrive through Receive into
 * a static bounded queue tagged with the session generation and connection. Update drains that
 * queue each frame, applies matching answers to the single live instance, and drops the rest. A
 * session generation counter and a per-instance connection snapshot make answers and GUI actions
 * from an earlier login or reconnect harmless. Only one request is in flight at a time, tracked by
 * pending and cleared by a matching answer or a 10-second timeout. RunProbe drives the same paths
 * from text commands and checks their results.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Threading;
using forever.Networking.NetworkPacket;
using forever.RuntimeSupport;
using UnityEngine;

// Small server-authored craft menu for a completed worksite. It never grants
// resources: the server validates site, materials, occupancy and cancellation.
public sealed class CraftingPanel : MonoBehaviour
{
    private const string WindowId = "crafting";
    private const string InventoryWindowId = "crafting_inventory";
    private const float RequestTimeout = 10f;
    /// <summary>
    /// Process-wide session counter; ResetSession increments it atomically and SessionGeneration
    /// reads it with Volatile.
    /// </summary>
    private static int generation;
    /// <summary>
    /// Decoded answers waiting for Update, as (generation at receive, connection at receive,
    /// catalog); capped at 16 entries by Receive.
    /// </summary>
    private static readonly ConcurrentQueue<(int, long, PlayerCraftCatalog)> received =
        new ConcurrentQueue<(int, long, PlayerCraftCatalog)>();
    // Worksite-id texts from real catalog answers. Absence means unknown.
    private static readonly System.Collections.Generic.Dictionary<string, bool> recipeHints =
        new System.Collections.Generic.Dictionary<string, bool>(
            StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The most recently awakened panel; every static entry point works through it and does nothing
    /// useful while it is null.
    /// </summary>
    private static CraftingPanel instance;

    public static int SessionGeneration => Volatile.Read(ref generation);

    /// <summary>
    /// Generation and connection captured in Awake and re-captured by Update after a change;
    /// SessionIsCurrent and the queue filter compare against these.
    /// </summary>
    private int sessionGeneration;
    private long sessionConnection;

    // The authority validates the answer's connection too; this local check
    // stops GUI code from opening a reconnecting client's control surface.
    private bool SessionIsCurrent =>
        GameClient.IsConnected &&
        sessionGeneration == SessionGeneration &&
        ClientLogin.TryGetBuildingIdentity(out _, out var connection) &&
        sessionConnection == connection;
    /// <summary>
    /// open is true between Show/ShowInventory and Hide; target and siteId are set only in worksite
    /// context, and siteId stays Guid.Empty for inventory crafting.
    /// </summary>
    private bool open;
    private string worksiteId = "";
    private GoapBuildingTarget target;
    private PlayerCraftContext context;
    private bool showAssetInfo;
    private Guid siteId;
    /// <summary>
    /// Last catalog accepted by Apply; null until the first usable List answer, which the GUI shows
    /// as loading.
    /// </summary>
    private PlayerCraftCatalog catalog;
    private string selected = "";
    /// <summary>
    /// Craft cycles for the selected recipe, kept within 1 to 10 by the +/- buttons and the select
    /// probe.
    /// </summary>
    private int cycles = 1;
    /// <summary>
    /// Action of the one request in flight, or None; Send refuses new requests while it is set.
    /// </summary>
    private PlayerCraftAction pending;
    /// <summary>
    /// Time.unscaledTime when the request was sent, so the timeout still counts while the game is
    /// paused or time-scaled.
    /// </summary>
    private float sentAt;
    private string message = "";
    private bool messageIsError;
    /// <summary>
    /// Result of the last start or cancel, kept apart from message so a list refresh does not wipe
    /// it.
    /// </summary>
    private string actionMessage = "";
    private bool actionMessageIsError;
    /// <summary>
    /// Job id and phase seen on the previous frame; WatchJob compares against them to spot a
    /// finished or changed job.
    /// </summary>
    private Guid watchedJob;
    private PlayerCraftPhase watchedPhase;
    /// <summary>
    /// Cursor state from before the window opened, restored by Hide.
    /// </summary>
    private CursorLockMode previousLock;
    private bool previousVisible;
    private PlayerCraftAction lastAction;
    private string lastReason = "";
    /// <summary>
    /// Number of answers applied this session, shown only in DiagnosticSnapshot.
    /// </summary>
    private int answers;
    /// <summary>
    /// Latest reason per action; Send removes an action's entry so a probe cannot read an answer
    /// from before the current request.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<PlayerCraftAction, string>
        answerByAction = new System.Collections.Generic.Dictionary<PlayerCraftAction, string>();
    /// <summary>
    /// Scroll positions persist between OnGUI passes, so they are fields and not locals.
    /// </summary>
    private Vector2 listScroll;
    private Vector2 detailScroll;
    private GUIStyle rich;

    /// <summary>
    /// The panel counts as open only while the session is still current, so a stale instance reads
    /// as closed without being hidden yet.
    /// </summary>
    public static bool IsOpen => instance != null && instance.open && instance.SessionIsCurrent;
    public static bool IsInventoryOpen => IsOpen && instance.context == PlayerCraftContext.Inventory;

    /// <summary>
    /// Null in inventory context, while closed, or once the worksite target is gone.
    /// </summary>
    public static GoapBuildingTarget ActiveWorksite =>
        IsOpen && instance.context == PlayerCraftContext.Worksite && instance.target != null
            ? instance.target
            : null;

    public static bool HasPendingRequest =>
        instance != null && instance.SessionIsCurrent && instance.pending != PlayerCraftAction.None;

    // Whether this worksite hosts a craft, from the real catalog answer recorded
    // per worksite. Unknown = absent, never a wrong positive.
    public static bool? HasRecipeFor(string worksiteId)
    {
        // Returns null for no panel, a stale session, an empty id or a worksite not yet answered;
        // only recorded answers give true or false.
        if (instance == null || !instance.SessionIsCurrent || string.IsNullOrEmpty(worksiteId) ||
            !recipeHints.TryGetValue(worksiteId, out bool crafts))
            return null;
        return crafts;
    }

    // Test-only diagnostic. Keep it scalar so no inventory/session object is
    // copied or emitted by PROBE responses.
    public static string DiagnosticSnapshot => instance == null ? "crafting=none" :
        FormattableString.Invariant($"open={instance.open};context={instance.context};site={instance.siteId};recipes={instance.catalog?.Recipes.Count ?? -1};known={instance.catalog?.InventoryKnown ?? false};pending={instance.pending};selected={instance.selected};cycles={instance.cycles};answers={instance.answers};last={instance.lastAction}:{instance.lastReason};list={instance.AnswerOf(PlayerCraftAction.List)};start={instance.AnswerOf(PlayerCraftAction.Start)};cancel={instance.AnswerOf(PlayerCraftAction.Cancel)};{AssetPreviewResolver.ItemPaintSummary(WindowId)}");

    /// <summary>
    /// Returns "-" when no answer for the action has arrived since the last send or clear.
    /// </summary>
    private string AnswerOf(PlayerCraftAction action) =>
        answerByAction.TryGetValue(action, out var answer) ? answer : "-";

    /// <summary>
    /// Matches the building near the given point that is completed and owned by the given owner,
    /// case-insensitive. An empty owner never matches, and an empty worksite id accepts any
    /// worksite type.
    /// </summary>
    public static bool TryFindOwnedSite(string owner, Vector3 near, string worksite,
        out GoapBuildingTarget site)
    {
        return GoapClientView.TryFindBuilding(near, t => t.Completed &&
            !string.IsNullOrEmpty(owner) &&
            string.Equals(t.OwnerPlayer, owner, StringComparison.OrdinalIgnoreCase) &&
            (string.IsNullOrEmpty(worksite) || string.Equals(t.WorksiteId, worksite, StringComparison.OrdinalIgnoreCase)),
            out site);
    }

    /// <summary>
    /// Runs a text command against the live panel and returns false with a message on failure.
    /// open, open_inventory and close work while the window is closed. verify_icon and
    /// verify_answer need it open, and every other command also needs no request pending.
    /// </summary>
    public static bool RunProbe(string[] args, out string error)
    {
        error = "";
        var panel = instance;
        if (panel == null || !panel.SessionIsCurrent)
        { error = "Crafting panel missing or disconnected."; return false; }
        if (args == null || args.Length == 0) { error = "Empty crafting probe."; return false; }
        if (args[0] == "open" && args.Length == 2)
        {
            GoapBuildingTarget building = null;
            // The argument must parse as a Guid and name a known building object that has a
            // GoapBuildingTarget component; otherwise the probe fails with the raw argument.
            if (Guid.TryParse(args[1], out var id) && GoapClientView.TryGetBuilding(id, out var go))
                building = go.GetComponent<GoapBuildingTarget>();
            if (building is null)
            { error = "Unknown building " + args[1]; return false; }
            if (!Open(building))
            { error = "Building cannot be opened for crafting: " + building.Describe(); return false; }
            return true;
        }
        if (args[0] == "open_inventory" && args.Length == 1)
        {
            if (!OpenInventory())
            { error = "Inventory crafting cannot be opened."; return false; }
            return true;
        }
        if (args[0] == "close" && args.Length == 1) { ClosePanel(); return true; }
        // Every command below here needs the window open, so a closed window fails with the full
        // snapshot.
        if (!panel.open) { error = "Crafting window not open: " + DiagnosticSnapshot; return false; }
        // Item-art verification must see the actual destinations because
        // unrelated overlays (for example the palette) may be open elsewhere.
        if (args[0] == "verify_icon" && args.Length == 3)
        {
            return AssetPreviewResolver.VerifyItemPaint(WindowId, args[1], args[2], out error);
        }
        if (args[0] == "verify_answer" && args.Length == 3)
        {
            // && binds tighter than ||, so Fail runs only when any check is false. Fail sets error
            // and returns false, making the expression the probe's result. The answer must match
            // exactly, with nothing pending.
            return panel.pending == PlayerCraftAction.None && Enum.TryParse(args[1], true, out PlayerCraftAction a) &&
                   a != PlayerCraftAction.None && panel.answerByAction.TryGetValue(a, out var r) && r == args[2] ||
                Fail(out error, "Unexpected crafting answer: " + DiagnosticSnapshot);
        }
        // From here on a request must not be in flight, because each command either sends one or
        // reads state a pending answer could still change.
        if (panel.pending != PlayerCraftAction.None)
        { error = "Crafting request still pending: " + DiagnosticSnapshot; return false; }
        switch (args[0])
        {
            case "refresh":
                // A wrong argument count breaks out of the switch and falls through to the second
                // switch, whose default reports an invalid command.
                if (args.Length != 1) break;
                panel.RequestList();
                // Send can refuse silently or with a message, so success is judged by whether
                // pending became List.
                return panel.pending == PlayerCraftAction.List ||
                       Fail(out error, "List request not sent: " + panel.message);
            case "verify_no_recipes":
                if (args.Length != 1) break;
                return panel.catalog != null && panel.catalog.Reason == "no_recipes" &&
                       panel.catalog.Recipes.Count == 0 ||
                       Fail(out error, "Expected no_recipes: " + DiagnosticSnapshot);
            case "verify_catalog":
                if (args.Length != 2) break;
                return panel.catalog != null && panel.catalog.Succeeded &&
                       panel.catalog.SiteId == panel.siteId && panel.catalog.Context == panel.context &&
                       panel.catalog.InventoryKnown && panel.catalog.Recipes.Exists(r => r.Id == args[1]) ||
                       Fail(out error, "Catalog not verified for " + args[1] + ": " + DiagnosticSnapshot);
        }
        // For select the recipe is looked up by its argument; every other command uses the
        // currently selected recipe. Without a catalog this is null.
        var recipe = panel.catalog?.Recipes.Find(r =>
            r.Id == (args[0] == "select" && args.Length == 3 ? args[1] : panel.selected));
        switch (args[0])
        {
            case "select":
                // goto default turns a wrong argument count into the generic invalid-command
                // error.
                if (args.Length != 3) goto default;
                // Same 1 to 10 range the GUI buttons allow; for example "select plank 11" fails
                // even when the recipe exists.
                if (recipe == null || !int.TryParse(args[2], out var chosen) ||
                    chosen < 1 || chosen > 10)
                { return Fail(out error, "Cannot select " + args[1] + " x" + args[2] + ": " + DiagnosticSnapshot); }
                panel.selected = recipe.Id; panel.cycles = chosen; return true;
            case "verify_owned":
                if (args.Length != 3) goto default;
                // Inputs are searched before tools, so a key present in both reports the input's
                // owned count.
                var observed = (recipe?.Inputs.Find(i => string.Equals(i.Key, args[1], StringComparison.OrdinalIgnoreCase)) ??
                     recipe?.Tools.Find(i => string.Equals(i.Key, args[1], StringComparison.OrdinalIgnoreCase)));
                return observed != null && int.TryParse(args[2], out var owned) &&
                       observed.Owned == owned ||
                    Fail(out error, "Owned " + args[1] + " mismatch (shown " + (observed != null ? observed.Owned.ToString() : "none") + "): " + DiagnosticSnapshot);
            case "start":
                if (args.Length != 1) goto default;
                if (!panel.CanStart(recipe)) return Fail(out error, "Start not enabled (materials/job/catalog): " + DiagnosticSnapshot);
                panel.StartSelected(recipe);
                // CanStart was checked first, so a false result here means Send refused or the
                // submit handoff returned false.
                return panel.pending == PlayerCraftAction.Start ||
                       Fail(out error, "Start request not sent: " + panel.message);
            case "cancel":
                if (args.Length != 1) goto default;
                if (!panel.CanCancel()) return Fail(out error, "No cancellable craft job: " + DiagnosticSnapshot);
                panel.CancelJob();
                return panel.pending == PlayerCraftAction.Cancel ||
                       Fail(out error, "Cancel request not sent: " + panel.message);
            default:
                error = "Invalid crafting probe command."; return false;
        }
    }

    /// <summary>
    /// Sets the out error and returns false, so a failure fits on the right side of || in a single
    /// return expression.
    /// </summary>
    private static bool Fail(out string error, string text)
    {
        error = text; return false;
    }

    /// <summary>
    /// Captures the current generation and connection, so answers queued before this point no
    /// longer match this instance.
    /// </summary>
    void Awake() { sessionGeneration = SessionGeneration; sessionConnection = ClientLogin.BuildingSessionGeneration; instance = this; }

    /// <summary>
    /// Only the registered instance clears the static reference, so destroying an older duplicate
    /// leaves the newer panel working.
    /// </summary>
    void OnDestroy()
    {
        if (instance != this) return;
        ClosePanel();
        instance = null;
    }

    public static bool Open(GoapBuildingTarget building)
    {
        // Rejects a missing panel, a stale session, a null building or one without an id. An
        // unfinished building also shows a chat warning.
        if (instance == null || !instance.SessionIsCurrent || building == null || building.Id == Guid.Empty)
            return false;
        if (!building.Completed)
        {
            SimpleChatHandler.AddWarning(Localization.Ui("craft_reason_no_site"));
            return false;
        }
        instance.Show(building);
        return true;
    }

    public static bool OpenInventory()
    {
        if (instance == null || !instance.SessionIsCurrent) return false;
        instance.ShowInventory();
        return true;
    }

    public static void ClosePanel() { if (instance != null) instance.Hide(); }

    // Queued answers carry the generation captured at receive time. Bumping
    // this value makes every older answer harmless after reconnect/login reset.
    public static void ResetSession()
    {
        // Bumping the generation makes queued answers and in-flight Receive calls from before this
        // point fail their generation check.
        Interlocked.Increment(ref generation);
        while (received.TryDequeue(out _)) { }
        recipeHints.Clear();
        if (instance != null)
        {
            instance.Hide();
            instance.Clear();
        }
        // Both window ids are passed to Release, so neither context keeps its layout across
        // sessions.
        ClientWindowLayout.Release(WindowId);
        ClientWindowLayout.Release(InventoryWindowId);
    }

    public static void Receive(byte[] payload, int panelGeneration, long connection)
    {
        // Answers whose generation or connection no longer match are dropped here; Update checks
        // both again when it dequeues.
        if (panelGeneration != SessionGeneration ||
            !ClientLogin.TryGetBuildingIdentity(out _, out var active) ||
            connection != active) return;
        try
        {
            var answer = PlayerCraftCatalog.Decode(payload);
            // At most 16 answers wait at once; further answers are dropped until Update drains the
            // queue.
            if (received.Count < 16) received.Enqueue((panelGeneration, connection, answer));
        }
        catch (FormatException ex) { Debug.LogError("[CraftingPanel] Rejected invalid crafting response: " + ex.Message); }
    }

    void Show(GoapBuildingTarget building)
    {
        ClientInputFocus.PrepareModalSwitch(true);
        // Cursor state is saved only on the first open, so switching sites or contexts while open
        // still restores the state from before the window appeared.
        if (!open)
        {
            previousLock = Cursor.lockState;
            previousVisible = Cursor.visible;
        }
        // Reopening the same site keeps its catalog and selection; a different site or coming from
        // inventory starts empty.
        if (siteId != building.Id || context != PlayerCraftContext.Worksite)
            Clear();
        open = true;
        context = PlayerCraftContext.Worksite;
        target = building;
        siteId = building.Id;
        worksiteId = building.WorksiteId ?? "";
        Activate();
    }

    void ShowInventory()
    {
        ClientInputFocus.PrepareModalSwitch(true);
        if (!open)
        {
            previousLock = Cursor.lockState;
            previousVisible = Cursor.visible;
        }
        // Only a change of context clears state, since inventory crafting has no site to compare.
        if (context != PlayerCraftContext.Inventory)
            Clear();
        open = true;
        context = PlayerCraftContext.Inventory;
        target = null;
        siteId = Guid.Empty;
        worksiteId = "";
        Activate();
    }

    void Activate()
    {
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        var current = PlayerCraftPanel.Current;
        // Seeds the watched job with the current one so WatchJob does not treat an already
        // finished job as a new change on the first frame.
        watchedJob = current?.JobId ?? Guid.Empty;
        watchedPhase = current?.Phase ?? PlayerCraftPhase.None;
        // Each open asks for a fresh list; if a request is already pending, Send drops this one.
        RequestList();
        ClientInputFocus.ConsumeGameplayFrame();
    }

    void Hide()
    {
        // Returns early when already hidden, so the cursor is not restored twice and the layout
        // release runs once per close.
        if (!open) return;
        open = false;
        target = null;
        // Passes the layout id of the current context, so only this window's entry is released.
        ClientWindowLayout.Release(LayoutId);
        ClientInputFocus.RestoreCursor(previousLock, previousVisible);
        ClientInputFocus.ConsumeGameplayFrame();
    }

    void Clear()
    {
        // Resets pending too, so after a clear a late answer can no longer match a request and the
        // buttons are enabled at once.
        catalog = null; selected = ""; cycles = 1; pending = PlayerCraftAction.None;
        lastAction = PlayerCraftAction.None; lastReason = ""; answerByAction.Clear(); message = ""; messageIsError = false;
        actionMessage = ""; actionMessageIsError = false; showAssetInfo = false;
    }

    // The two contexts are different scene surfaces, so moving them should not
    // overwrite one another's geometry.
    string LayoutId => context == PlayerCraftContext.Inventory ? InventoryWindowId : WindowId;

    void RequestList()
    {
        Send(new PlayerCraftRequest
        {
            Action = PlayerCraftAction.List,
            SiteId = siteId,
            Context = context
        });
    }

    void Send(PlayerCraftRequest request)
    {
        // Only one request is in flight; later calls are silently ignored until an answer or the
        // timeout clears pending.
        if (pending != PlayerCraftAction.None) return;
        // A missing session sets an error message but leaves pending untouched, so the user can
        // retry.
        if (!SessionIsCurrent || GameClient.NetworkClient == null || !GameClient.NetworkClient.HasSession)
        {
            SetMessage(Localization.Ui("craft_reason_unavailable"), true);
            return;
        }
        // Start uses the acknowledged v2 intent path. List/cancel remain legacy.
        if (request.Action == PlayerCraftAction.Start && catalog?.CraftV2Available == true)
        {
            // Atomic handoff: do not fall back to the legacy packet on a
            // mid-send disconnect, otherwise reconnect could duplicate.
            if (!CraftRequestClient.Submit(new CraftClientIntent
            {
                Context = request.Context, SiteId = request.SiteId, Recipe = request.Recipe,
                Cycles = request.Cycles, DefinitionHash = catalog.DefinitionHash
            })) return;
        }
        else
        {
            // List, cancel and start without a usable catalog flag go out as an encoded request
            // packet on the network client.
            GameClient.NetworkClient.Send(new NetworkPacket
            {
                PacketType = 64,
                PacketData = request.Encode()
            });
        }
        // pending is set only after a successful handoff; a refused Submit returns above with no
        // pending request and no loading message.
        pending = request.Action;
        answerByAction.Remove(request.Action);
        // A list refresh keeps the last start/cancel result visible; only new actions clear it.
        if (request.Action != PlayerCraftAction.List)
        {
            actionMessage = ""; actionMessageIsError = false;
        }
        sentAt = Time.unscaledTime;
        SetMessage(Localization.Ui("loading"), false);
    }

    void SetMessage(string text, bool error) { message = text; messageIsError = error; }

    void Update()
    {
        var current = SessionGeneration;
        var connection = ClientLogin.BuildingSessionGeneration;
        // A new generation or connection hides the window and adopts the new values, so GUI state
        // from a previous session never reaches the new one.
        if (sessionGeneration != current || sessionConnection != connection)
        {
            Hide(); sessionGeneration = current; sessionConnection = connection; Clear();
            recipeHints.Clear();
        }
        // The queue is drained every frame, even while closed, so recipe hints and catalogs stay
        // current. Entries must match both the adopted snapshot and the live connection.
        while (received.TryDequeue(out var value))
            if (value.Item1 == sessionGeneration && value.Item2 == sessionConnection &&
                value.Item2 == ClientLogin.BuildingSessionGeneration) Apply(value.Item3);
        if (!open) return;
        // Unity's overloaded == treats a destroyed target component as null, so destroying the
        // building closes the worksite window.
        if ((context == PlayerCraftContext.Worksite && target == null) ||
            UnitySceneManager.GameState != ForeverGameState.Play)
        { Hide(); return; }
        // Escape closes the window only when no chat, console or feedback overlay may be using the
        // key.
        if (!SimpleChatHandler.IsTyping && !ConsoleController.IsOpen &&
            !FeedbackPanel.IsOpen && !FeedbackHistoryPanel.IsOpen &&
            Input.GetKeyDown(KeyCode.Escape))
        { Hide(); return; }
        // After 10 unscaled seconds without an answer, pending is dropped so buttons work again; a
        // late answer is still applied but cannot clear a newer request.
        if (pending != PlayerCraftAction.None && Time.unscaledTime - sentAt > RequestTimeout)
        {
            pending = PlayerCraftAction.None;
            SetMessage(Localization.Ui("craft_reason_timeout"), true);
        }
        WatchJob();
    }

    /// <summary>
    /// Applies one server answer: it clears pending when the action matches, records the reason for
    /// probes, and then updates either the catalog (List) or the action message (Start/Cancel).
    /// </summary>
    void Apply(PlayerCraftCatalog answer)
    {
        if (answer.Action == pending) pending = PlayerCraftAction.None;
        lastAction = answer.Action;
        lastReason = answer.Reason; answers++;
        if (answer.Action is PlayerCraftAction.List or PlayerCraftAction.Start or PlayerCraftAction.Cancel)
            answerByAction[answer.Action] = answer.Reason ?? "";
        // Answers for another site or context are ignored. Cancel is exempt, matching CancelJob,
        // which sends no site id.
        if (answer.Action != PlayerCraftAction.Cancel && (answer.SiteId != siteId || answer.Context != context))
        {
            // If a mismatched answer arrives while nothing has loaded and nothing is pending, a
            // new list is requested for the current site.
            if (open && catalog == null && pending == PlayerCraftAction.None) RequestList();
            return;
        }
        if (answer.Action == PlayerCraftAction.List)
        {
            // A failed empty answer keeps the previous catalog, so a transient error does not
            // blank the list.
            if (answer.Recipes.Count > 0 || answer.Succeeded) catalog = answer;
            if (!string.IsNullOrEmpty(answer.WorksiteId))
            {
                worksiteId = answer.WorksiteId;
                // Record the real outcome (not a guess). Bounded map; unknown
                // is simply absent rather than a wrong positive.
                if (answer.Reason == "no_recipes") recipeHints[answer.WorksiteId] = false;
                else if (answer.Recipes.Count > 0 && recipeHints.Count < 256)
                    recipeHints[answer.WorksiteId] = true;
            }
            // no_recipes replaces the catalog even when unsuccessful, so the list shows the
            // no-recipes label instead of loading.
            if (answer.Reason == "no_recipes") catalog = answer;
            // If the selection vanished from the new catalog, the first recipe is selected, or
            // nothing when the catalog is empty.
            if (catalog != null && catalog.Recipes.FindIndex(r => r.Id == selected) < 0)
                selected = catalog.Recipes.Count > 0 ? catalog.Recipes[0].Id : "";
            if (answer.Succeeded)
                SetMessage(answer.InventoryKnown ? "" : Localization.Ui("craft_inventory_unknown"), !answer.InventoryKnown);
            else SetMessage(Reason(answer.Reason), true);
            return;
        }
        // Start and cancel answers clear the loading text and report through actionMessage.
        SetMessage("", false);
        actionMessage = answer.Succeeded
            ? Localization.Ui(answer.Action == PlayerCraftAction.Start ? "craft_started" : "craft_cancelled")
            : Reason(answer.Reason);
        actionMessageIsError = !answer.Succeeded;
    }

    /// <summary>
    /// Maps a server reason to a localization key by prefix, e.g. "no_site" becomes
    /// "craft_reason_no_site"; production_provenance_required shares the authority_unavailable
    /// text.
    /// </summary>
    static string Reason(string reason)
    {
        return Localization.Ui("craft_reason_"
            + (reason == "production_provenance_required" ? "authority_unavailable" : reason));
    }

    /// <summary>
    /// Requests a fresh list when a job has stopped being active with a real phase and its id or
    /// phase changed since the last frame, so owned counts follow finished or cancelled crafts.
    /// </summary>
    void WatchJob()
    {
        var current = PlayerCraftPanel.Current;
        if (current == null) return;
        if (!current.Active && current.Phase != PlayerCraftPhase.None &&
            (current.JobId != watchedJob || watchedPhase != current.Phase))
        {
            // While a request is pending it returns before updating the watched values, so the
            // change is seen again next frame and retried.
            if (pending != PlayerCraftAction.None) return;
            RequestList();
        }
        watchedJob = current.JobId; watchedPhase = current.Phase;
    }

    void OnGUI()
    {
        // Runs before the visibility check, so it is called on every GUI pass even while the
        // window is closed.
        AssetPreviewResolver.BeginItemPaint(WindowId);
        if (!open || !SessionIsCurrent || UnitySceneManager.GameState != ForeverGameState.Play) return;
        // Created lazily because GUI.skin is only usable inside OnGUI.
        rich ??= new GUIStyle(GUI.skin.label) { richText = true, wordWrap = true };
        bool inventory = context == PlayerCraftContext.Inventory;
        // Each context passes its own default rectangle and the same minimum size of 460 by 300 to
        // the layout helper.
        var rect = inventory
            ? ClientWindowLayout.Apply(InventoryWindowId, new Rect(790f, 100f, 640f, 460f),
                new Vector2(460f, 300f))
            : ClientWindowLayout.Apply(WindowId, new Rect(60f, 110f, 680f, 430f),
                new Vector2(460f, 300f));
        UiTheme.DrawPanel(rect, UiTheme.PanelBackground, true);
        GUI.Label(new Rect(rect.x + 8f, rect.y + 1f, rect.width - 44f, 22f),
            inventory
                ? Localization.Ui("craft_window_inventory")
                : Localization.Ui("craft_window") + " – " + Localization.Building(worksiteId));
        // Returning right after Hide skips BeginArea, so no layout group is left unbalanced.
        if (GUI.Button(new Rect(rect.xMax - 28f, rect.y + 1f, 26f, 21f), "X")) { Hide(); return; }
        GUILayout.BeginArea(new Rect(rect.x + 8f, rect.y + 28f, rect.width - 16f, rect.height - 56f));
        // Refresh is disabled while any request is pending, matching Send's single-request rule.
        GUI.enabled = pending == PlayerCraftAction.None;
        if (GUILayout.Button(Localization.Ui("craft_refresh"))) RequestList();
        GUI.enabled = true;
        GUILayout.BeginHorizontal();
        // The recipe list takes 36% of the window width; details fill the rest.
        DrawList(rect.width * 0.36f);
        DrawDetail();
        GUILayout.EndHorizontal();
        DrawJob();
        if (!string.IsNullOrEmpty(actionMessage)) GUILayout.Label(Colored(actionMessage, actionMessageIsError ? UiTheme.Error : UiTheme.NeonGreen), rich);
        if (!string.IsNullOrEmpty(message)) GUILayout.Label(Colored(message, messageIsError ? UiTheme.Error : UiTheme.NeonGreen), rich);
        GUILayout.EndArea();
        ClientWindowLayout.DrawGrip(rect);
    }

    void DrawList(float width)
    {
        listScroll = GUILayout.BeginScrollView(listScroll, GUILayout.Width(width));
        if (catalog == null || catalog.Recipes.Count == 0)
        {
            GUILayout.Label(catalog == null ? Localization.Ui("loading") : Localization.Ui("craft_no_recipes"), rich);
        }
        else foreach (var recipe in catalog.Recipes)
        {
            var old = GUI.contentColor;
            // Yellow when owned counts are unknown, green when one cycle is affordable, red
            // otherwise.
            GUI.contentColor = !catalog.InventoryKnown
                ? UiTheme.Warning
                : recipe.HasAll(1) ? UiTheme.NeonGreen : UiTheme.Error;
            string label = (recipe.Id == selected ? "> " : "") + Localization.Item(recipe.Id);
            // The first output's key supplies the icon. Clicking a recipe resets cycles to 1 and
            // collapses the asset info.
            if (AssetPreviewResolver.Button(AssetPreviewResolver.Item(recipe.Outputs[0].Key, label), recipe.Outputs[0].Key))
            { selected = recipe.Id; cycles = 1; showAssetInfo = false; }
            GUI.contentColor = old;
        }
        GUILayout.EndScrollView();
    }

    void DrawDetail()
    {
        detailScroll = GUILayout.BeginScrollView(detailScroll);
        var recipe = catalog?.Recipes.Find(r => r.Id == selected);
        if (recipe == null)
        {
            GUILayout.EndScrollView();
            return;
        }
        GUILayout.Label("<b>" + UiTheme.Escape(Localization.Item(recipe.Id)) + "</b>", rich);
        GUILayout.Label(Localization.Ui("craft_produces") + ": " + Describe(recipe.Outputs, cycles), rich);
        foreach (var output in recipe.Outputs)
            ItemRow(output.Key, UiTheme.Escape((long)output.Amount * cycles + "× " +
                Localization.Item(output.Key)));
        // Total time is rounded to whole seconds, e.g. 4.2 s per cycle × 3 shows 13 s.
        GUILayout.Label(FormattableString.Invariant($"{Localization.Ui("craft_duration")}: {recipe.SecondsPerCycle * cycles:0} s"), rich);
        GUILayout.Label(Localization.Ui("materials") + " (" + Localization.Ui("craft_owned_needed") + ")", rich);
        foreach (var input in recipe.Inputs) ItemRow(input.Key, Line(recipe, input, false));
        if (recipe.Tools.Count > 0)
        {
            GUILayout.Label(Localization.Ui("craft_tools"), rich);
            foreach (var tool in recipe.Tools) ItemRow(tool.Key, Line(recipe, tool, true));
        }
        showAssetInfo = GUILayout.Toggle(showAssetInfo, Localization.Ui("designer_model_info"), GUI.skin.button);
        if (showAssetInfo)
            GUILayout.TextArea(AssetPreviewResolver.ItemDetails(recipe.Outputs[0].Key),
                GUILayout.Height(110f));
        GUILayout.BeginHorizontal();
        GUILayout.Label(Localization.Ui("craft_amount") + ": " + cycles, GUILayout.Width(110f));
        // The buttons are enabled only inside 1 to 10, so cycles cannot leave that range from the
        // GUI.
        GUI.enabled = cycles > 1;
        if (GUILayout.Button("-", GUILayout.Width(28f))) cycles--;
        GUI.enabled = cycles < 10;
        if (GUILayout.Button("+", GUILayout.Width(28f))) cycles++;
        GUI.enabled = true;
        GUILayout.EndHorizontal();
        bool busy = PlayerCraftPanel.Current?.Active == true;
        GUI.enabled = CanStart(recipe);
        if (GUILayout.Button(Localization.Ui("craft_start"))) StartSelected(recipe);
        GUI.enabled = true;
        // A running job takes precedence over the missing-materials warning, which appears only
        // when counts are known.
        if (busy) GUILayout.Label(Colored(Localization.Ui("craft_busy"), UiTheme.Warning), rich);
        else if (catalog.InventoryKnown && !recipe.HasAll(cycles))
            GUILayout.Label(Colored(Localization.Ui("craft_missing"), UiTheme.Error), rich);
        GUILayout.EndScrollView();
    }

    void DrawJob()
    {
        var job = PlayerCraftPanel.Current; if (job == null || job.Phase == PlayerCraftPhase.None) return;
        GUILayout.BeginHorizontal();
        // The phase key is "craft_" plus the lowercased enum name, e.g. Completing becomes
        // "craft_completing".
        string phase = Localization.Ui("craft_" + job.Phase.ToString().ToLowerInvariant());
        // Progress is shown as a whole percentage, so 0.456 shows as 46.
        GUILayout.Label(FormattableString.Invariant($"{Localization.Item(job.Recipe)} ×{job.Cycles}: {phase} ({job.Progress:P0})"), rich);
        GUI.enabled = CanCancel();
        if (job.Active && GUILayout.Button(Localization.Ui("craft_cancel"), GUILayout.Width(120f))) CancelJob();
        GUI.enabled = true;
        GUILayout.EndHorizontal();
    }

    void ItemRow(string itemKey, string richText)
    {
        var asset = AssetPreviewResolver.Item(itemKey, "");
        var area = GUILayoutUtility.GetRect(GUIContent.none, rich, GUILayout.Height(28f),
            GUILayout.ExpandWidth(true));
        if (asset.image != null)
        {
            // The 26-pixel icon sits at the left and the label moves 30 pixels right; without an
            // image the label uses the full row.
            GUI.DrawTexture(new Rect(area.x, area.y + 1f, 26f, 26f), asset.image,
                ScaleMode.ScaleToFit, true);
            // The paint record always uses WindowId, in both contexts, matching BeginItemPaint and
            // the verify_icon probe.
            AssetPreviewResolver.RecordItemPaint(WindowId, itemKey, asset);
            area.xMin += 30f;
        }
        GUI.Label(area, new GUIContent(richText, asset.tooltip), rich);
    }

    /// <summary>
    /// Start needs a recipe, no pending request, no active job, and a catalog with known inventory
    /// that covers the current cycle count.
    /// </summary>
    bool CanStart(PlayerCraftRecipeView recipe) => recipe != null && pending == PlayerCraftAction.None &&
        PlayerCraftPanel.Current?.Active != true && catalog != null && catalog.InventoryKnown && recipe.HasAll(cycles);

    void StartSelected(PlayerCraftRecipeView recipe)
    {
        Send(new PlayerCraftRequest
        {
            Action = PlayerCraftAction.Start,
            SiteId = siteId,
            Recipe = recipe.Id,
            Cycles = cycles,
            Context = context
        });
    }
    /// <summary>
    /// Cancel needs an active job that is not already completing, and no request in flight.
    /// </summary>
    bool CanCancel() { var job = PlayerCraftPanel.Current; return pending == PlayerCraftAction.None && job != null && job.Active && job.Phase != PlayerCraftPhase.Completing; }
    /// <summary>
    /// Only action and context are sent; no site or recipe goes with a cancel.
    /// </summary>
    void CancelJob() { Send(new PlayerCraftRequest { Action = PlayerCraftAction.Cancel, Context = context }); }

    /// <summary>
    /// Builds one owned/needed line. Tools need 1 regardless of cycles; inputs need amount ×
    /// cycles, e.g. 3 × 4 = 12. A negative owned count shows "?" in yellow.
    /// </summary>
    string Line(PlayerCraftRecipeView recipe, PlayerCraftItem item, bool tool)
    {
        long needed = tool ? 1 : (long)item.Amount * cycles;
        string owned = item.Owned < 0 ? "?" : item.Owned.ToString(CultureInfo.InvariantCulture);
        Color color = item.Owned < 0 ? UiTheme.Warning
            : recipe.IsMissing(item, tool, cycles) ? UiTheme.Error : UiTheme.NeonGreen;
        return Colored(FormattableString.Invariant($"{Localization.Item(item.Key)}: {owned}/{needed}"), color);
    }
    /// <summary>
    /// Joins outputs with commas, scaling each amount by cycles; at 3 cycles, outputs of 2 and 5
    /// give "6× …, 15× …".
    /// </summary>
    static string Describe(System.Collections.Generic.List<PlayerCraftItem> items, int cycles)
    {
        var b = new StringBuilder();
        foreach (var item in items)
        {
            if (b.Length > 0) b.Append(", ");
            b.Append(UiTheme.Escape(FormattableString.Invariant($"{(long)item.Amount * cycles}× {Localization.Item(item.Key)}")));
        }
        return b.ToString();
    }
    /// <summary>
    /// Escapes the text and wraps it in a rich-text color tag, so it needs a style with richText
    /// enabled, such as rich.
    /// </summary>
    static string Colored(string text, Color color) => "<color=" + UiTheme.Hex(color) + ">" + UiTheme.Escape(text) + "</color>";
}
