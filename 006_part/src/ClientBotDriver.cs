/*
 * Drives one local player through automated test profiles. Each frame's Tick turns the current
 * state into movement intent (Forward, Right, LookRotation) for InputClient to read, along with
 * chat commands, aimed clicks and menu actions. Server replies arrive through a network event,
 * wait in a ConcurrentQueue, and are drained in Tick. There HandleReply updates counters and a
 * mirrored inventory, and the QA observers pick out teleport and settlement answers. The gameplay
 * profiles run a Phase state machine. qabuild executes an ordered QaTask plan of gather, craft,
 * equip, place, deliver, attach and walk steps; qainspect and qawalk check a finished module;
 * qasettle runs a staged campfire-settlement scenario. Every profile shares the steering helpers
 * and their progress fields, so any approach must reset lastProgressPosition and lastProgressAt
 * before it starts. Results are reported as "[Bot] " log lines and through QaFinished, QaPassed
 * and QaResult.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using forever.Goap.Protocol;
using forever.Networking.NetworkPacket;
using forever.Networking.Serializers;
using forever.RuntimeSupport;
using forever.Terrain;
using forever.Terrain.Unity;
using UnityEngine;

/// <summary>
/// Test bot that drives one real player through gameplay profiles
/// (-botProfile). It sends only what a human client could send: chat
/// commands, movement intent, aimed clicks and menu actions. Debug.Log lines
/// prefixed "[Bot] " record what actually happened.
/// </summary>
public sealed class ClientBotDriver : MonoBehaviour
{
    /// <summary>
    /// Side value for an attach task that has no fixed side. QaEffectiveSide returns it unchanged,
    /// and QaAttach then stands away from the bot and aims at the host's top instead of along a
    /// side direction.
    /// </summary>
    const int QaAnySide = -1;
    /// <summary>
    /// Sides at or above this value are counted from the host side that faces the entry module;
    /// QaSideDirection subtracts it before rotating. Plain sides 0 to 3 stay below it. QaProbe also
    /// uses it as its log period, writing every tenth failure.
    /// </summary>
    const int QaFromEntry = 10;
    const string QaBlueprint = "construction.module.foundation.v1";
    const string QaFloor = "construction.module.floor.v1";
    const string QaWall = "construction.module.wall-solid.v1";
    /// <summary>
    /// Seconds allowed for one QA build step. Gather steps get 45 s more per item, so gathering 4
    /// stone may take 420 + 180 = 600 s. It is also the whole-run limit for the qainspect and
    /// qawalk profiles.
    /// </summary>
    const float QaStepTimeout = 420f;
    const string QaEntry = "construction.module.entry-steps.v1";
    const string QaWallDoor = "construction.module.wall-door.v1";
    const string QaWallWindow = "construction.module.wall-window.v1";
    const string QaPilotRecipe = "stone_blade_knapped_with_hammer_by_hand";
    const string QaPilotWall = "construction.module.wall-medieval-05.v1";
    /// <summary>
    /// After this many ground candidates, QaPlace fails with qa_no_flat_foundation_site. Every 30th
    /// rejected candidate also sends the bot roaming 20 units further before the search continues.
    /// </summary>
    const int QaMaxCandidates = 240;

    /// <summary>
    /// Distance beyond the start town's territory radius at which the settlement spot is chosen.
    /// Each retry after landing inside a territory adds another 20 units.
    /// </summary>
    const float QaSettleSpotMargin = 60f;
    const float QaSettleFireApproach = 3f;
    const float QaSettleNpcApproach = 3.5f;
    /// <summary>
    /// Number of NPCs that may be asked to join before recruitment fails with
    /// recruit_no_eligible_npc.
    /// </summary>
    const int QaSettleMaxCandidates = 8;
    /// <summary>
    /// Seconds to wait for the server's answer to a found, fuel, status or recruit action before
    /// the stage fails or the request is repeated.
    /// </summary>
    const float QaSettleReplyTimeout = 30f;
    /// <summary>
    /// Seconds between status requests while the recruit is being observed. QaGather also passes it
    /// to Wander as the turn interval while it searches for vegetation.
    /// </summary>
    const float QaSettleStatusInterval = 20f;
    /// <summary>
    /// Seconds between two position samples of the recruited NPC in QaSettleSample.
    /// </summary>
    const float QaSettleSampleInterval = 2f;
    /// <summary>
    /// A sampled step longer than this, between two samples at most 5 s apart, fails the settlement
    /// run as npc_jump.
    /// </summary>
    const float QaSettleMaxJump = 25f;
    /// <summary>
    /// Least drop in the recruit's distance to the campfire, from the first sample to the closest
    /// one, for an arrival to count as a walk that was actually watched.
    /// </summary>
    const float QaSettleMinWalk = 10f;

    const string Tag = "[Bot] ";
    /// <summary>
    /// Seconds the bot pauses after a harvest request before it searches again or repeats the
    /// harvest.
    /// </summary>
    const float ActionInterval = 2.5f;
    /// <summary>
    /// Radius of the vegetation search in the gameplay gather and house profiles.
    /// </summary>
    const double SearchRadius = 40d;
    const float HarvestDistance = 3.5f;
    const float DeliverDistance = 6f;
    const float ApproachTimeout = 25f;
    /// <summary>
    /// IsStuck reports true once the bot has not moved more than 1 unit for this many seconds.
    /// </summary>
    const float StuckSeconds = 3f;
    const float SiteLeash = 30f;
    const float MarketReach = 7f;
    /// <summary>
    /// A marketplace farther away than this counts as unknown to FindMarket, even if one exists.
    /// </summary>
    const float MarketSearchRadius = 400f;
    /// <summary>
    /// After this many failed market visits, MarketFailed drops the goal and earning, and Decide
    /// stops looking for a market.
    /// </summary>
    const int MarketFailuresBeforeGivingUp = 3;
    /// <summary>
    /// Batch size for earning coins: the bot gathers this many of the first harvestable resource,
    /// then sells them as a trade step with a negative Amount.
    /// </summary>
    const int SellBatch = 8;
    /// <summary>
    /// Length of the gather profile's wall-clock cycle: the first 60 s head out, the last 60 s head
    /// home. QaFindSpecies also uses the same number as its search radius.
    /// </summary>
    const double GatherCycleSeconds = 120d;
    /// <summary>
    /// Arrival distance used by Travel. The gather, travel, settle and observe movements count as
    /// arrived within 8 units.
    /// </summary>
    const float GatherReach = 8f;
    /// <summary>
    /// The travel profile's far point lies this far along the surface from the anchor, at a random
    /// bearing.
    /// </summary>
    const float TravelDistance = 400f;
    /// <summary>
    /// Seconds the bot wanders on a fresh random heading after Travel or QaApproach finds it stuck,
    /// before steering toward the target again.
    /// </summary>
    const float DetourSeconds = 4f;

    /// <summary>
    /// Default QA build plan, chosen when no -qaPlan argument names house or pilot. Built once,
    /// when the class is first initialized.
    /// </summary>
    static readonly QaTask[] QaPlan = BuildQaPlan(false);
    /// <summary>
    /// The larger build requested with `-qaPlan house`: three foundations,
    /// an entry, a floor, walls with a door and a window, and an upper floor.
    /// </summary>
    static readonly QaTask[] QaHousePlan = BuildQaPlan(true);
    /// <summary>
    /// Plan chosen with -qaPlan pilot: one foundation, a knapped stone blade, one wall module, and
    /// boards to deliver into it. No step in this plan records a "floor" role, so QaAttach resolves
    /// the wall's host through its fallback, the current qaSite, which is the placed foundation.
    /// </summary>
    static readonly QaTask[] QaPilotPlan = {
        QaTask.Placed(QaBlueprint, "foundation"),
        new QaTask(QaKind.Gather, "Stone", "Stone", 1, "stone", "river_stone"),
        new QaTask(QaKind.Craft, QaPilotRecipe, "StoneBlade", 1),
        QaTask.Attached(QaPilotWall, "floor", "pilot-wall", 0),
        new QaTask(QaKind.Gather, "Wood", "Wood", 8),
        new QaTask(QaKind.Craft, "boards_with_axe_by_hand", "Boards", 1),
        new QaTask(QaKind.Craft, "boards_with_axe_by_hand", "Boards", 1),
        new QaTask(QaKind.Craft, "boards_with_axe_by_hand", "Boards", 1),
        new QaTask(QaKind.Deliver, QaPilotWall, "", 0)
    };

    /// <summary>
    /// Reply keys that QaSettleTakeReply passes over. Status and resident updates can arrive at any
    /// time, and this keeps them from being taken as the answer to a found, fuel or recruit action.
    /// </summary>
    static readonly HashSet<string> QaSettleStatusKeys = new HashSet<string>(StringComparer.Ordinal) {
        "settlement_status",
        "settlement_resident",
        "settlement_resident_waiting",
        "settlement_none"
    };

    /// <summary>
    /// Chat lines for the chat profile, sent in order using ChatsSent modulo the array length, so
    /// they repeat after the last one.
    /// </summary>
    static readonly string[] Phrases = {
        "Hallo zusammen!",
        "Schönes Wetter heute.",
        "Hat jemand Holz übrig?",
        "Ich teste nur ein wenig.",
        "Wo ist die nächste Stadt?",
        "Gleich wird es dunkel.",
        "Lastest läuft :)"
    };

    /// <summary>
    /// Matches "count× Name" pairs in server replies. For example, "3× Wood" gives group 1 "3" and
    /// group 2 "Wood"; Items adds repeated names together.
    /// </summary>
    static readonly Regex ItemList = new Regex("(\\d+)× ([A-Za-z_][A-Za-z0-9_]*)");
    /// <summary>
    /// Matches booked harvest amounts such as "+2 Wood", with the count in group 1 and the item
    /// name in group 2, in the same shape Items expects.
    /// </summary>
    static readonly Regex HarvestBooked = new Regex("\\+(\\d+) ([A-Za-z_][A-Za-z0-9_]*)");
    /// <summary>
    /// Captures the craft duration from a "(N s," fragment. HandleReply then extends the craft wait
    /// to N + 30 seconds.
    /// </summary>
    static readonly Regex CraftSeconds = new Regex("\\((\\d+) s,");
    /// <summary>
    /// Resources the chain planner may gather. Element 0 is also the resource that earning mode
    /// collects and sells.
    /// </summary>
    static readonly string[] HarvestableResources = { "Wood", "Stone" };

    /// <summary>
    /// Compared against the profile names in Tick's switch. Any other value only produces
    /// movement-free status lines.
    /// </summary>
    public string Profile;
    public string PlayerName;

    // -- QA build state ---------------------------------------------------
    QaTask[] qaSteps;
    /// <summary>
    /// Index of the current QA plan step. While it is -1, UpdateQaBuild waits for its start
    /// conditions; NextQaTask increments it, and a value at or past the plan length means the plan
    /// has run out.
    /// </summary>
    int qaIndex = -1;
    /// <summary>
    /// Sub-state inside the current QA step. Each step handler gives its own meaning to the values,
    /// and NextQaTask resets it to 0.
    /// </summary>
    int qaSub;
    float qaStepStarted;
    /// <summary>
    /// Earliest time the current QA step handler acts again. Handlers push it forward to pace
    /// clicks and give the server time to answer.
    /// </summary>
    float qaWaitUntil;
    /// <summary>
    /// Next time the backpack refresh may be requested. It is moved 2 s ahead after each accepted
    /// request, and sooner after a harvest.
    /// </summary>
    float qaRefreshAt;
    /// <summary>
    /// Time of the last accepted backpack refresh. It starts 10 s in the past, so QaEquip's
    /// half-second settling check does not hold back the first drag.
    /// </summary>
    float qaLastRefresh = -10f;
    float qaSearchAt;
    /// <summary>
    /// Backpack count of the crafted item before the craft starts. The craft counts as done once
    /// the count reaches this baseline plus the task amount.
    /// </summary>
    int qaBaseline;
    /// <summary>
    /// Shared per-step counter, reset by NextQaTask. QaProbe uses it to thin out wait logs, QaPlace
    /// counts submitted clicks (fails at 8), and QaAttach counts rejected requests (fails at 10).
    /// </summary>
    int qaAttempts;
    bool qaApproaching;
    /// <summary>
    /// Id of the module most recently placed, attached or resumed. QaDeliver delivers to it, and
    /// QaAttach falls back to it when a host role is not recorded.
    /// </summary>
    Guid qaSite;
    /// <summary>
    /// World position of the current site. QaDeliver walks back to it when the building is not in
    /// the client view. It is only valid when qaHasSiteAnchor is set.
    /// </summary>
    Vec3d qaSiteAnchor;
    bool qaHasSiteAnchor;
    string qaPlacedRequest;
    /// <summary>
    /// Teleport progress: 0 not sent, 1 waiting for a "tp_" reply, 2 arrived and waiting for
    /// streaming, 3 done.
    /// </summary>
    int qaGeoState;
    float qaGeoAt;
    string qaGeoReply;
    (Vector3 Screen, float Spread, float Yaw) qaPlaceAim;
    /// <summary>
    /// Number of foundation candidates tried. It drives the spiral angle and distance, and the
    /// periodic logs and roaming.
    /// </summary>
    int qaCandidates;
    /// <summary>
    /// True while QaPlace walks toward qaRoamTarget to try new ground. It lasts for at most 25 s.
    /// </summary>
    bool qaRoaming;
    float qaRoamStarted;
    Vector3 qaRoamTarget;
    /// <summary>
    /// Count of failed aims or clicks in the current step. QaDeliver and QaAttach fail past 40, and
    /// QaAttach also uses it to rotate a wall's aim and to shift sides.
    /// </summary>
    int qaAimTry;
    /// <summary>
    /// How many sides QaEffectiveSide skips from the task's nominal side. It rises on blocked
    /// answers or terrain aim problems, and goes up to 3 before the search stops.
    /// </summary>
    int qaSideShift;
    /// <summary>
    /// Number of new standing spots tried after reachability rejections. Even tries stand at +45°,
    /// odd ones at -45°, and every two tries step 1.5 units further out.
    /// </summary>
    int qaStandTry;
    float qaStandSince;
    Vector3 qaWalkInside;
    int qaWalkTry;
    /// <summary>
    /// Role name to module id, such as "foundation", "entry", "floor" or "wall". Later Attach tasks
    /// use it to find their host, and the walk checks use it to find their parts.
    /// </summary>
    readonly Dictionary<string, Guid> qaRoles = new Dictionary<string, Guid>(StringComparer.Ordinal);
    readonly List<string> qaCompleted = new List<string>();
    /// <summary>
    /// Host sides already used by attached modules, written as the host id in "N" format, a colon
    /// and the side number. QaEffectiveSide skips these sides.
    /// </summary>
    readonly HashSet<string> qaTakenSides = new HashSet<string>();
    /// <summary>
    /// Measurements collected during a walk check. They are joined into the step result that is
    /// added to qaCompleted.
    /// </summary>
    string qaWalkEvidence = "";
    /// <summary>
    /// Start time of a qainspect or qawalk run; -1 means the run has not started. The profile
    /// timeout is measured from it.
    /// </summary>
    float qaInspectStarted = -1f;

    // -- QA settlement state ----------------------------------------------
    QaSettleStage settleStage;
    float settleStageStarted;
    /// <summary>
    /// Earliest time the current settlement stage acts again. SettleStage sets it to the stage's
    /// start time.
    /// </summary>
    float settleWait;
    int settleSub;
    int settleAimTries;
    int settleAttempts;
    /// <summary>
    /// The town the settlement spot is measured from. Cleared to pick the spot again after landing
    /// inside a territory.
    /// </summary>
    SettlementView settleTown;
    Vector3 settleSpot;
    int settleSpotTries;
    Vector3 settlePlacePoint;
    int settlePlaceProbe;
    Guid settleFire;
    Vector3 settleFireWorld;
    /// <summary>
    /// Cached component of the placed campfire. QaSettleFireEntity searches by settleFire only
    /// while this is null.
    /// </summary>
    WorldEntityComponent settleFireEntity;
    Guid settleId;
    int settleWoodBefore;
    NpcTarget settleNpc;
    string settleNpcId;
    string settleNpcName;
    string settleRequest;
    string settleRequestSecond;
    /// <summary>
    /// Whether the current recruit is followed by a second, identical menu action to check that the
    /// request id repeats. It is planned only until one successful recruit has proven this.
    /// </summary>
    bool settleDuplicate;
    bool settleIdempotencyProven;
    string settleRecruitedId;
    string settleRecruitedName;
    float settleObserveUntil;
    float settleNextSample;
    float settleNextStatus;
    float settleMaxStep;
    Vector3 settleLastNpcWorld;
    int settleSamples;
    int settleVisibleSamples;
    /// <summary>
    /// Settlement id from the latest status reply. Resident replies that follow are attributed only
    /// while it equals settleId.
    /// </summary>
    Guid settleStatusCurrent;
    bool settleStatusSeen;
    int settleWaitBaseline;
    float settleSubStarted;
    /// <summary>
    /// Lines of the settlement run, exposed as QaStepLog. Each writer stops adding lines at 400,
    /// though the Debug.Log output continues.
    /// </summary>
    readonly List<string> settleLog = new List<string>();
    /// <summary>
    /// Parsed server replies in arrival order, capped at 64. Cleared right after each menu action,
    /// so only answers that follow the action are read.
    /// </summary>
    readonly List<KeyValuePair<string, Dictionary<string, string>>> settleInbox = new List<KeyValuePair<string, Dictionary<string, string>>>();
    /// <summary>
    /// Campfires present before placement. A campfire near the click point that is not in this set
    /// counts as the new one.
    /// </summary>
    readonly HashSet<Guid> settleKnownFires = new HashSet<Guid>();
    string settleName = "";
    readonly HashSet<string> settleAsked = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// NPCs that were lost, took more than 120 s to reach, or could not be targeted. Recruitment
    /// fails once it holds 16 ids.
    /// </summary>
    readonly HashSet<string> settleUnreachable = new HashSet<string>(StringComparer.Ordinal);
    readonly List<string> settleRecruitReplies = new List<string>();
    /// <summary>
    /// Time of the last visible sample of the recruit; -1 means none yet. A jump is checked only
    /// against a previous sample at most 5 s old.
    /// </summary>
    float settleLastSampleAt = -1f;
    /// <summary>
    /// Recruit's distance to the campfire at the first visible sample; -1 until then. The walked
    /// distance is this minus settleMinDistance.
    /// </summary>
    float settleFirstDistance = -1f;
    float settleMinDistance = float.MaxValue;
    float settleLastDistance = -1f;
    string settleRecruitState = "";
    string settleUpkeep = "";

    // -- Gameplay profiles state ------------------------------------------
    Vector3? lastWorldPosition;
    /// <summary>
    /// The NetworkClient instance whose packet event has been subscribed. A new instance triggers
    /// another subscription in ObserveReplies.
    /// </summary>
    NetworkClient observedClient;
    Phase phase;
    float phaseUntil;
    float phaseStartedAt;
    Vector3 heading;
    Vec3d target;
    string targetId;
    /// <summary>
    /// Earliest time the next planned action, search, placement or observe command may start.
    /// </summary>
    float nextActionAt;
    float nextChatAt;
    int observations;
    int inventoryReplies;
    /// <summary>
    /// Set before the observe profile sends an inventory request. It is read in the packet handler,
    /// so it is volatile, and only after it is set are type-15 packets counted.
    /// </summary>
    volatile bool requestedInventory;
    Vector3 lastProgressPosition;
    float lastProgressAt;
    int placeAttempts;
    /// <summary>
    /// Costs the current site still needs, parsed from the last delivery reply. Null means Decide
    /// uses the blueprint's full costs instead.
    /// </summary>
    Dictionary<string, int> siteMissing;
    /// <summary>
    /// Worksite the house profile is working toward. Null makes Decide call ChooseGoal again.
    /// </summary>
    string goal;
    string placeWorksite;
    string gatherItem;
    /// <summary>
    /// The last step from PlayerChainPlanner. StartAction reads its recipe, item and amount once
    /// the bot reaches the building.
    /// </summary>
    PlayerChainStep step;
    GoapBuildingTarget actionBuilding;
    float nextMarketTryAt;
    string lastGoalLine;
    int marketFailures;
    /// <summary>
    /// True while the house profile gathers and sells to get coins. It is set when a purchase lacks
    /// coins and cleared by a sale or a market failure.
    /// </summary>
    bool earning;
    /// <summary>
    /// Text of the last logged step. Log skips a step identical to it, so replanning each cycle
    /// does not repeat lines.
    /// </summary>
    string lastStep;
    Guid siteId;
    Vector3 sitePosition;
    bool hasSite;
    float lastStatusAt;
    InputClient input;
    bool started;
    /// <summary>
    /// World position at the first Tick. It is home for the gather and travel profiles and the
    /// centre of their random points.
    /// </summary>
    Vector3 anchor;
    Vector3 spreadPoint;
    Vector3 travelPoint;
    float detourUntil;
    float nextToolSkipLog;
    /// <summary>
    /// Reply texts enqueued by the packet handler and dequeued in Tick. The concurrent queue lets
    /// both sides use it without a lock.
    /// </summary>
    readonly ConcurrentQueue<string> replies = new ConcurrentQueue<string>();
    /// <summary>
    /// Position keys of vegetation that was harvested, refused or could not be reached. Every
    /// vegetation search skips them.
    /// </summary>
    readonly HashSet<string> failedTargets = new HashSet<string>();
    /// <summary>
    /// Local mirror of item counts, built only from reply texts. Keys ignore case, and AddItems
    /// never lets a count drop below zero.
    /// </summary>
    readonly Dictionary<string, int> inventory = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Time of the last placement reply. It starts far in the past so the first plan is not held
    /// back by the 10 s wait after a placement.
    /// </summary>
    float placedAt = -100f;
    bool travelOut = true;

    /// <summary>
    /// Set, together with ProfileName, only by ProfileFromArguments when a valid -botProfile is
    /// present.
    /// </summary>
    public static bool IsBot { get; private set; }
    public static string ProfileName { get; private set; }

    // Movement intent, read by InputClient.
    public float Forward { get; private set; }

    public float Right { get; private set; }
    public Quaternion? LookRotation { get; private set; }

    // Observations.
    public int Harvested { get; private set; }

    public int Deliveries { get; private set; }
    public int ChatsSent { get; private set; }
    public int SitesPlaced { get; private set; }
    public int Crafted { get; private set; }
    public int Trades { get; private set; }
    public int GoalsBuilt { get; private set; }
    public int Observations {
        get { return observations; }
    }

    /// <summary>
    /// Volatile.Read pairs with the Interlocked.Increment in the packet handler, so readers see the
    /// count written by the event callback.
    /// </summary>
    public int InventoryReplies {
        get { return Volatile.Read(ref inventoryReplies); }
    }

    public int RepliesReceived { get; private set; }
    public float DistanceMoved { get; private set; }

    public bool QaFinished { get; private set; }
    public bool QaPassed { get; private set; }
    public string QaResult { get; private set; } = "";

    /// <summary>
    /// Exposes settleLog. Only the settlement scenario writes to it, so other profiles leave it
    /// empty.
    /// </summary>
    public IReadOnlyList<string> QaStepLog {
        get { return settleLog; }
    }

    /// <summary>
    /// Reads -botProfile from the command line. Returns null when it is absent, throws
    /// ArgumentException when it is not a name BotCommand accepts, and otherwise records the static
    /// IsBot and ProfileName.
    /// </summary>
    public static string ProfileFromArguments() {
        string profile = RuntimePaths.Option(Environment.GetCommandLineArgs(), "-botProfile");
        if (profile == null)
            return null;
        if (!BotCommand.IsProfile(profile))
            throw new ArgumentException("-botProfile must be one of " + string.Join(", ", BotCommand.Profiles));
        IsBot = true;
        ProfileName = profile;
        return profile;
    }

    /// <summary>
    /// One bot step, called once per frame with the player's InputClient. That client is kept in a
    /// field, because the steering and aiming helpers read the character and camera from it.
    /// </summary>
    public void Tick(InputClient input) {
        this.input = input;
        // On the first tick the bot fixes its anchor, a spread point 80 to 250 units away at a
        // random bearing, and a travel point 400 units out, then starts wandering for up to 10
        // random seconds.
        if (!started) {
            started = true;
            anchor = FloatingOrigin.ToWorldVector3(input.Character.Motor.TransientPosition);
            spreadPoint = PointFrom(anchor, UnityEngine.Random.Range(0f, 360f), UnityEngine.Random.Range(80f, 250f));
            travelPoint = PointFrom(anchor, UnityEngine.Random.Range(0f, 360f), TravelDistance);
            StartWander(FloatingOrigin.Up(input.Character.Motor.TransientPosition), Time.realtimeSinceStartup, UnityEngine.Random.Range(0f, 10f));
        }

        // Subscribes to the current network client before the queue is drained, so a reconnected
        // client starts feeding replies.
        ObserveReplies();
        Vector3 position = input.Character.Motor.TransientPosition;
        Vector3 worldPosition = FloatingOrigin.ToWorldVector3(position);
        if (lastWorldPosition.HasValue)
            DistanceMoved += Vector3.Distance(lastWorldPosition.Value, worldPosition);
        lastWorldPosition = worldPosition;
        Vector3 up = FloatingOrigin.Up(position);
        float now = Time.realtimeSinceStartup;

        string reply;
        // Every reply goes to all three handlers whatever the profile; QaObserveReply and
        // QaSettleObserveReply filter by their own state.
        while (replies.TryDequeue(out reply)) {
            RepliesReceived++;
            HandleReply(reply);
            QaObserveReply(reply);
            QaSettleObserveReply(reply);
        }
        if (Profile == "chat" && now >= nextChatAt) {
            nextChatAt = now + UnityEngine.Random.Range(8f, 15f);
            // The first chat waits until 5 s after startup; after that one goes out every 8 to 15
            // s.
            if (ChatsSent > 0 || now > 5f) {
                GameClient.SendChatBroadcast(PlayerName + ": " + Phrases[ChatsSent % Phrases.Length]);
                ChatsSent++;
            }
        }

        switch (Profile) {
            case "walk":
            case "chat":
                Wander(position, up, now, Profile == "walk" ? 30f : 12f);
                break;
            case "wood":
                UpdateGather(position, up, now);
                break;
            case "house":
                UpdateHouse(position, up, now);
                break;
            case "qabuild":
                UpdateQaBuild(position, up, now);
                break;
            case "qainspect":
                UpdateQaInspect(position, up, now);
                break;
            case "qawalk":
                UpdateQaWalkProfile(position, up, now);
                break;
            case "qasettle":
                UpdateQaSettle(position, up, now);
                break;
            case "gather":
                // Uses the UTC time of day modulo 120 s: the first 60 s of each cycle head to
                // spreadPoint, the second 60 s head home. At 130 s past a cycle start the
                // remainder is 10, so the bot heads out.
                bool goHome = DateTime.UtcNow.TimeOfDay.TotalSeconds % GatherCycleSeconds >= 60;
                Travel(position, up, now, FloatingOrigin.ToLocal(goHome ? anchor : spreadPoint));
                break;
            case "travel":
                // Travel returns true on arrival, which flips the target between the far travel
                // point and the anchor.
                if (Travel(position, up, now, FloatingOrigin.ToLocal(travelOut ? travelPoint : anchor)))
                    travelOut = !travelOut;
                break;
            case "observe":
                Stop();
                // Every 15 s the bot sends the next of four chat commands. If a player inventory
                // component exists, it also sends a type-15 packet with that inventory's id, whose
                // replies ObserveReplies counts.
                if (now >= nextActionAt) {
                    nextActionAt = now + 15f;
                    string[] commands = { "/help", "/perms", "/recipes", "/market" };
                    GameClient.SendChatBroadcast(PlayerName + ": " + commands[observations++ % commands.Length]);
                    InventoryComponent own = Array.Find(FindObjectsOfType<InventoryComponent>(), item => item.IsPlayer);
                    if (own != null) {
                        requestedInventory = true;
                        GameClient.NetworkClient.Send(new NetworkPacket { PacketType = 15, PacketData = UnitySerializer.Serialize(own.Id) });
                    }
                }
                break;
        }

        // A full status line every 30 s, so long runs show progress even when no event is logged.
        if (now - lastStatusAt > 30f) {
            lastStatusAt = now;
            UnityEngine.Debug.Log(Tag + string.Format("status profile={0};phase={1};position={2};harvested={3};sites={4};deliveries={5};crafted={6};trades={7};goals={8};chats={9}", Profile, phase, position, Harvested, SitesPlaced, Deliveries, Crafted, Trades, GoalsBuilt, ChatsSent));
        }
    }

    /// <summary>
    /// The harvest cycle. Wander leads to FindResource, which leads to Approach. On arrival the bot
    /// sends a destroy request for the vegetation id and pauses in Harvest for ActionInterval, then
    /// wanders again. An approach that times out or gets stuck marks the target as failed.
    /// </summary>
    void UpdateGather(Vector3 position, Vector3 up, float now) {
        switch (phase) {
            case Phase.Wander:
                Wander(position, up, now, 6f);
                // A search starts only when both the wander period and the action delay have run
                // out.
                if (now >= phaseUntil && now >= nextActionAt)
                    FindResource(position, now);
                break;
            case Phase.Approach:
                if (Steer(position, up, FloatingOrigin.ToLocal(target), HarvestDistance)) {
                    Stop();
                    GameClient.RequestDestroyWorldEntity(targetId);
                    UnityEngine.Debug.Log(Tag + "harvest " + targetId);
                    SetPhase(Phase.Harvest, now, ActionInterval);
                } else if (now - phaseStartedAt > ApproachTimeout || IsStuck(position, now)) {
                    // The target is remembered as failed, so the next FindResource picks a
                    // different node instead of the one it could not reach.
                    failedTargets.Add(PositionKey(target));
                    StartWander(up, now, 4f);
                }
                break;
            case Phase.Harvest:
                Stop();
                if (now >= phaseUntil) {
                    // nextActionAt is set to now so the next Wander tick searches again at once.
                    nextActionAt = now;
                    SetPhase(Phase.Wander, now, 0f);
                }
                break;
        }
    }

    // ---------------------------------------------------------------
    // The house
    // ---------------------------------------------------------------

    void UpdateHouse(Vector3 position, Vector3 up, float now) {
        // Site tracking runs every tick before the phase switch, so Decide and the delivery phases
        // see a site that appeared or finished this frame.
        TrackSite(position);
        switch (phase) {
            case Phase.Place:
                Stop();
                if (now >= nextActionAt)
                    PlaceSite(position, up, now);
                break;

            case Phase.ToSite:
                // Arrival counts within DeliverDistance, or when NearEnough finds the bot stuck
                // within 15 units, so an obstacle next to the site does not stall delivery.
                if (Steer(position, up, FloatingOrigin.ToLocal(sitePosition), DeliverDistance) || NearEnough(position, FloatingOrigin.ToLocal(sitePosition), now)) {
                    Stop();
                    GameClient.RequestDeliverToSite(siteId.ToString());
                    UnityEngine.Debug.Log(Tag + "deliver " + siteId);
                    SetPhase(Phase.Deliver, now, 6f);
                } else if (now - phaseStartedAt > 90f)
                    StartWander(up, now, 3f);
                break;

            case Phase.Deliver:
                Stop();
                if (now >= phaseUntil)
                    SetPhase(Phase.Wander, now, 0f);
                break;

            case Phase.ToWorkshop:
            case Phase.ToMarket:
                // Unity's null check also catches a destroyed building object, so a vanished
                // workshop or market ends the trip.
                if (actionBuilding == null) {
                    SetPhase(Phase.Wander, now, 0f);
                    break;
                }
                Vector3 point = actionBuilding.transform.position;
                if (Steer(position, up, point, phase == Phase.ToMarket ? MarketReach : DeliverDistance) || NearEnough(position, point, now)) {
                    Stop();
                    StartAction(now);
                } else if (now - phaseStartedAt > 180f) {
                    UnityEngine.Debug.Log(Tag + "could not reach " + actionBuilding.WorksiteId);
                    if (phase == Phase.ToMarket)
                        MarketFailed(now);
                    StartWander(up, now, 3f);
                }
                break;

            // Craft and Trade normally end when HandleReply sees the answer. phaseUntil is only
            // the fallback deadline set by StartAction or the craft duration.
            case Phase.Craft:
            case Phase.Trade:
                Stop();
                if (now >= phaseUntil) {
                    UnityEngine.Debug.Log(Tag + phase + " timed out");
                    SetPhase(Phase.Wander, now, 0f);
                }
                break;

            case Phase.Approach:
            case Phase.Harvest:
                UpdateGather(position, up, now);
                break;

            default:
                // --- Planning --------------------------------------------------
                if (GoapClientView.Blueprints.Count == 0 || now < phaseUntil || now < nextActionAt) {
                    Wander(position, up, now, 6f);
                    break;
                }
                Decide(position, up, now);
                break;
        }
    }

    /// <summary>
    /// Adopts the first site the local character owns near the bot and records its world position.
    /// Drops the site once its building is gone or reports Completed, which also clears the
    /// remaining costs.
    /// </summary>
    void TrackSite(Vector3 position) {
        Guid id;
        if (!hasSite && GoapClientView.TryFindPlayerSite(GameClient.LocalCharacterName, position, out id) && GoapClientView.TryGetBuilding(id, out GameObject go)) {
            hasSite = true;
            siteId = id;
            sitePosition = FloatingOrigin.ToWorldVector3(go.transform.position);
            siteMissing = null;
            UnityEngine.Debug.Log(Tag + "site " + siteId + " at " + sitePosition);
        } else if (hasSite && (!GoapClientView.TryGetBuilding(siteId, out GameObject buildingGo) || buildingGo.GetComponent<GoapBuildingTarget>()?.Completed == true)) {
            UnityEngine.Debug.Log(Tag + "site " + siteId + " finished or gone");
            hasSite = false;
            siteMissing = null;
        }
    }

    /// <summary>
    /// Plans one step toward the goal and starts the phase that carries it out. Earning comes
    /// first, then delivery to an open site, then the goal's chain from PlayerChainPlanner.
    /// </summary>
    void Decide(Vector3 position, Vector3 up, float now) {
        // Once market failures reach the limit, the market search is skipped, and the market is
        // treated as unknown for the rest of the run.
        bool marketKnown = marketFailures < MarketFailuresBeforeGivingUp && FindMarket(position, out GoapBuildingTarget market);
        if (goal == null)
            goal = ChooseGoal(position, marketKnown);
        // With no goal, no open site and no earning, there is nothing to plan, so the bot looks
        // around for 30 s.
        if (goal == null && !hasSite && !earning) {
            // No cheap goal or nowhere to build: look around.
            StartWander(up, now, 30f);
            return;
        }

        IReadOnlyList<BlueprintOption> options = GoapClientView.Blueprints;
        HashSet<string> own = OwnWorkshops(position);
        if (earning) {
            // Earning coins: gather a batch of the first resource, then sell it.
            string resource = HarvestableResources[0];
            // Earning example: holding 3 Wood gives a Gather step for 5 more; holding 8 or more
            // gives a Trade step with Amount -8, which StartAction sends as a sell.
            step = Have(resource) >= SellBatch
                ? new PlayerChainStep { Action = PlayerChainAction.Trade, Item = resource, Amount = -SellBatch }
                : new PlayerChainStep { Action = PlayerChainAction.Gather, Item = resource, Amount = SellBatch - Have(resource) };
        } else if (hasSite) {
            GameObject buildingGo;
            string worksite = GoapClientView.TryGetBuilding(siteId, out buildingGo) ? buildingGo.GetComponent<GoapBuildingTarget>()?.WorksiteId : null;
            BlueprintOption blueprint = options.FirstOrDefault(o => o.WorksiteId == worksite);
            // The open site is presented to the planner as a pseudo-blueprint "__site". Its costs
            // are the site's remaining needs, or the full blueprint costs when none are known yet,
            // so the planner works backwards to a delivery.
            BlueprintOption pseudo = new BlueprintOption {
                WorksiteId = "__site",
                Costs = siteMissing == null ? blueprint?.Costs ?? "" : string.Join(";", siteMissing.Select(c => c.Key + "=" + c.Value)),
                Tools = blueprint?.Tools ?? ""
            };
            step = PlayerChainPlanner.Next(pseudo.WorksiteId, options.Append(pseudo).ToList(), inventory, HarvestableResources, own, marketKnown);
            // For the pseudo-site, a Place step means the materials are ready and should be
            // delivered.
            if (step?.Action == PlayerChainAction.Place) {
                SetPhase(Phase.ToSite, now, 0f);
                Log("deliver to site");
                return;
            }
        } else {
            // Give a freshly placed site time to show up before planning again.
            if (now - placedAt < 10f) {
                nextActionAt = now + 1f;
                return;
            }
            step = PlayerChainPlanner.Next(goal, options, inventory, HarvestableResources, own, marketKnown);
        }
        // A null step means the goal cannot be reached with what the bot has or can get. The goal
        // is dropped so ChooseGoal picks another.
        if (step == null) {
            // Nothing reachable here: look elsewhere instead of waiting.
            UnityEngine.Debug.Log(Tag + string.Format("goal {0} unreachable (market={1}); choosing another", goal, marketKnown));
            goal = null;
            StartWander(up, now, 5f);
            return;
        }
        Log(step.ToString());

        switch (step.Action) {
            case PlayerChainAction.Gather:
                gatherItem = step.Item;
                FindResource(position, now);
                break;

            // Research is carried out like placement: the worksite in the step is placed as a new
            // site.
            case PlayerChainAction.Place:
            case PlayerChainAction.Research:
                placeWorksite = step.WorksiteId;
                placeAttempts = 0;
                SetPhase(Phase.Place, now, 0f);
                break;

            case PlayerChainAction.Craft:
                // Crafting needs a completed workshop of the step's worksite owned by the local
                // character; without one the bot wanders briefly and plans again.
                if (!GoapClientView.TryFindBuilding(position, t => t.Completed && IsMine(t) && t.WorksiteId == step.WorksiteId, out actionBuilding)) {
                    StartWander(up, now, 3f);
                    break;
                }
                SetPhase(Phase.ToWorkshop, now, 0f);
                break;

            case PlayerChainAction.Trade:
                // A trade waits out the market back-off and needs a market within range; otherwise
                // the bot wanders 10 s.
                if (now < nextMarketTryAt || !FindMarket(position, out actionBuilding)) {
                    StartWander(up, now, 10f);
                    break;
                }
                SetPhase(Phase.ToMarket, now, 0f);
                break;
        }
    }

    void StartAction(float now) {
        // A workshop trip sends /craft with the recipe and amount. A market trip sends /sell with
        // the positive count when Amount is negative, and /buy otherwise.
        string command = phase == Phase.ToWorkshop ? string.Format("/craft {0} {1}", step.RecipeId, step.Amount) : step.Amount < 0 ? string.Format("/sell {0} {1}", step.Item, -step.Amount) : string.Format("/buy {0} {1}", step.Item, step.Amount);
        UnityEngine.Debug.Log(Tag + "command " + command);
        GameClient.SendChatBroadcast(command);
        // Craft waits up to 30 s and trade up to 40 s for an answer before the phase times out. A
        // craft-start reply can push the craft deadline later.
        SetPhase(phase == Phase.ToWorkshop ? Phase.Craft : Phase.Trade, now, phase == Phase.ToWorkshop ? 30f : 40f);
    }

    void Log(string text) {
        if (text == lastStep)
            return;
        lastStep = text;
        // The line lists only items with a positive count in the mirrored inventory.
        UnityEngine.Debug.Log(Tag + "step " + text + ";goal=" + goal + ";inventory=" + string.Join(",", inventory.Where(i => i.Value > 0).Select(i => i.Key + "=" + i.Value)));
    }

    /// <summary>
    /// The house is the goal when it can be planned; otherwise the next
    /// reachable workshop, preferring those the house plan needs and then
    /// the costlier ones.
    /// </summary>
    string ChooseGoal(Vector3 position, bool marketKnown) {
        // Picks the next goal worksite, or returns null when the House is already built or nothing
        // can be reached.
        IReadOnlyList<BlueprintOption> options = GoapClientView.Blueprints;
        HashSet<string> own = OwnWorkshops(position);
        // Checks whether a completed building of the worksite, owned by the local character, can
        // be found from the bot's position.
        Func<string, bool> built = worksite => GoapClientView.TryFindBuilding(position, t => t.Completed && IsMine(t) && t.WorksiteId == worksite, out GoapBuildingTarget _);
        string chosen;
        if (built("House")) {
            chosen = null;
        } else if (options.Any(o => o.WorksiteId == "House") && PlayerChainPlanner.Simulate("House", options, new Dictionary<string, int>(), HarvestableResources, own, marketKnown, 64) != null) {
            chosen = "House";
        } else {
            // If the House cannot be planned yet, a second simulation assumes a market is
            // available. It only serves to learn which research workshops the House plan would
            // need; those are preferred, then costlier blueprints.
            List<PlayerChainStep> plan = PlayerChainPlanner.Simulate("House", options, new Dictionary<string, int>(), HarvestableResources, own, true, 64);
            HashSet<string> houseWorkshops = new HashSet<string>(plan?.Where(s => s.Action == PlayerChainAction.Research).Select(s => s.WorksiteId) ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            chosen = options
                .Where(o => o.WorksiteId != "Marketplace" && o.WorksiteId != "House" && !built(o.WorksiteId) && PlayerChainPlanner.Reachable(o.WorksiteId, options, HarvestableResources, own))
                .OrderByDescending(o => houseWorkshops.Contains(o.WorksiteId))
                .ThenByDescending(o => PlayerChainPlanner.Costs(o).Values.Sum())
                .Select(o => o.WorksiteId)
                .FirstOrDefault();
        }
        string line = string.Format("goal {0} (market={1})", chosen ?? "none (waiting for a market)", marketKnown);
        // The line is logged whenever a goal is chosen, but a "none" line only when it differs
        // from the last, so repeated waiting does not flood the log.
        if (chosen != null || line != lastGoalLine)
            UnityEngine.Debug.Log(Tag + line);
        lastGoalLine = line;
        return chosen;
    }

    /// <summary>
    /// Worksites with recipes where the local character owns a completed building. The planner
    /// treats these as available for crafting.
    /// </summary>
    HashSet<string> OwnWorkshops(Vector3 position) {
        HashSet<string> own = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (BlueprintOption option in GoapClientView.Blueprints) {
            if (!string.IsNullOrEmpty(option.Recipes) && GoapClientView.TryFindBuilding(position, t => t.Completed && IsMine(t) && t.WorksiteId == option.WorksiteId, out GoapBuildingTarget _))
                own.Add(option.WorksiteId);
        }
        return own;
    }

    /// <summary>
    /// Ownership ignores case. Before the local character name is known, nothing counts as the
    /// bot's own.
    /// </summary>
    bool IsMine(GoapBuildingTarget target) {
        return !string.IsNullOrEmpty(GameClient.LocalCharacterName) && string.Equals(target.OwnerPlayer, GameClient.LocalCharacterName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Finds the nearest completed marketplace that is not the bot's own, then rejects it when it
    /// lies farther than MarketSearchRadius.
    /// </summary>
    bool FindMarket(Vector3 position, out GoapBuildingTarget market) {
        return GoapClientView.TryFindBuilding(position, t => t.Completed && t.WorksiteId == "Marketplace" && !IsMine(t), out market)
            && Vector3.Distance(position, market.transform.position) <= MarketSearchRadius;
    }

    /// <summary>
    /// Each failure blocks market trades for 60 s. The third failure also clears the goal and
    /// earning, and from then on Decide treats the market as unknown.
    /// </summary>
    void MarketFailed(float now) {
        marketFailures++;
        nextMarketTryAt = now + 60f;
        if (marketFailures >= MarketFailuresBeforeGivingUp) {
            UnityEngine.Debug.Log(Tag + "market unusable; replanning without it");
            goal = null;
            earning = false;
        }
    }

    /// <summary>
    /// True only within 15 units of the point and when IsStuck also reports no progress, meaning
    /// something blocks the last few units.
    /// </summary>
    bool NearEnough(Vector3 position, Vector3 point, float now) {
        return Vector3.Distance(position, point) < 15f && IsStuck(position, now);
    }

    int Have(string item) {
        int count;
        return inventory.TryGetValue(item, out count) ? count : 0;
    }

    /// <summary>
    /// Adds or subtracts each count according to sign, clamped at zero. A reply listing more than
    /// the mirror holds sets the item to 0.
    /// </summary>
    void AddItems(Dictionary<string, int> items, int sign) {
        foreach (KeyValuePair<string, int> item in items)
            inventory[item.Key] = Math.Max(0, Have(item.Key) + sign * item.Value);
    }

    /// <summary>
    /// Parses item counts with ItemList unless another pattern is given. Null text gives an empty
    /// map, and repeated names are added, so "2× Wood, 1× Wood" gives Wood = 3.
    /// </summary>
    static Dictionary<string, int> Items(string text, Regex pattern = null) {
        Dictionary<string, int> items = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (Match match in (pattern ?? ItemList).Matches(text ?? "")) {
            string name = match.Groups[2].Value;
            int count;
            items[name] = (items.TryGetValue(name, out count) ? count : 0) + int.Parse(match.Groups[1].Value);
        }
        return items;
    }

    /// <summary>
    /// Returns the text after the first ordinal match of marker, or an empty string when the marker
    /// is missing, which Items parses as no items.
    /// </summary>
    static string After(string text, string marker) {
        int at = text.IndexOf(marker, StringComparison.Ordinal);
        return at >= 0 ? text.Substring(at + marker.Length) : "";
    }

    /// <summary>
    /// Tries up to eight ground points on a golden-angle spiral, rotating 137° per attempt at 6
    /// units plus the attempt number. It casts down from 20 units above each point and asks the
    /// server to place the blueprint at the hit. After eight attempts it wanders for 10 s and
    /// starts over.
    /// </summary>
    void PlaceSite(Vector3 position, Vector3 up, float now) {
        if (placeAttempts >= 8) {
            StartWander(up, now, 10f);
            placeAttempts = 0;
            return;
        }
        Vector3 forward = heading.sqrMagnitude > 0.1f ? heading : Vector3.Cross(up, Vector3.right).normalized;
        Vector3 direction = Quaternion.AngleAxis(placeAttempts * 137f, up) * forward;
        Vector3 origin = position + direction * (6f + placeAttempts) + up * 20f;
        placeAttempts++;
        nextActionAt = now + 1.5f;
        RaycastHit hit;
        // The mask leaves out layer 2, Unity's Ignore Raycast layer. A miss still uses up the
        // attempt and the 1.5 s delay.
        if (!Physics.Raycast(origin, -up, out hit, 40f, ~(1 << 2), QueryTriggerInteraction.Ignore))
            return;
        // Without a planned worksite the bot places a House.
        string blueprint = placeWorksite ?? "House";
        UnityEngine.Debug.Log(Tag + string.Format("place blueprint={0};attempt={1}", blueprint, placeAttempts));
        GameClient.RequestPlaceBlueprint(blueprint, FloatingOrigin.ToWorldVector3(hit.point), ClickToBuild.BlueprintYaw(hit.point, direction));
    }

    /// <summary>
    /// Picks the nearest harvestable vegetation: rocks when Stone is wanted, trees otherwise, and
    /// then any rock, bush or detail. With no terrain view, or nothing in range, the bot wanders 5
    /// s instead.
    /// </summary>
    void FindResource(Vector3 position, float now) {
        nextActionAt = now + 1f;
        ProceduralTerrainView view = MapManager.ProceduralView;
        if (view == null || view.Vegetation == null) {
            StartWander(FloatingOrigin.Up(position), now, 5f);
            return;
        }
        Vec3d origin = FloatingOrigin.ToWorld(position);
        VegetationLayer[] layers = gatherItem == "Stone" ? new[] { VegetationLayer.Rocks } : new[] { VegetationLayer.Trees };
        if (!TryNearest(view, origin, layers) && !TryNearest(view, origin, new[] { VegetationLayer.Rocks, VegetationLayer.Bushes, VegetationLayer.Details })) {
            StartWander(FloatingOrigin.Up(position), now, 5f);
            return;
        }
        SetPhase(Phase.Approach, now, 0f);
        // Approach timing and stuck tracking start from here, so a previous phase's progress does
        // not count toward this approach.
        lastProgressPosition = position;
        lastProgressAt = now;
    }

    /// <summary>
    /// Searches the given layers within SearchRadius. It skips nodes already in failedTargets and
    /// species that ClickToBuild.CanHarvestNow refuses, and stores the id and position of the
    /// nearest remaining node.
    /// </summary>
    bool TryNearest(ProceduralTerrainView view, Vec3d origin, VegetationLayer[] layers) {
        int toolSkips = 0;
        bool found = view.Vegetation.FindNearest(origin, SearchRadius, layers, candidate => {
            if (failedTargets.Contains(PositionKey(candidate.Position)))
                return false;
            VegetationSpecies s = view.Vegetation.Catalog[(int)candidate.Species];
            if (ClickToBuild.CanHarvestNow(s.Layer.ToString(), s.Id))
                return true;
            toolSkips++;
            return false;
        }, out ChunkKey key, out VegetationLayer layer, out VegetationInstance instance);
        // Nodes skipped for a missing tool are counted on each search, but logged at most once
        // every 30 s.
        if (toolSkips > 0 && Time.realtimeSinceStartup >= nextToolSkipLog) {
            nextToolSkipLog = Time.realtimeSinceStartup + 30f;
            UnityEngine.Debug.Log(Tag + string.Format("harvest_skipped reason=tool_required count={0} layers={1}", toolSkips, string.Join(",", layers)));
        }
        if (!found)
            return false;
        targetId = VegetationId.Format(key, layer, instance.Index);
        target = instance.Position;
        return true;
    }

    /// <summary>
    /// Rounds each coordinate to one decimal place, so the same node matches from different
    /// searches. For example, (1.04, 2.0, 3.06) becomes "1;2;3.1".
    /// </summary>
    static string PositionKey(Vec3d p) {
        return string.Format("{0};{1};{2}", Math.Round(p.X, 1), Math.Round(p.Y, 1), Math.Round(p.Z, 1));
    }

    /// <summary>
    /// Updates counters, the inventory mirror and phases from one server reply. The checks run in
    /// order and each branch returns, so a rejection is handled before any success wording in the
    /// same reply is looked at.
    /// </summary>
    void HandleReply(string reply) {
        if (Profile == "observe")
            UnityEngine.Debug.Log(Tag + "observed_reply text=" + reply);
        float now = Time.realtimeSinceStartup;
        // A rejected harvest or build marks the current target as failed, but only while
        // harvesting or approaching, because target then still refers to the node the reply is
        // about.
        if (reply.StartsWith("[Ernte] Abgelehnt") || reply.StartsWith("[Bauen] Abgelehnt")) {
            if (phase == Phase.Harvest || phase == Phase.Approach)
                failedTargets.Add(PositionKey(target));
            UnityEngine.Debug.Log(Tag + "rejected: " + reply);
            return;
        }
        // A successful harvest adds the "+N Name" amounts to the mirror and marks the node as
        // done, so it is not chosen again.
        if (reply.StartsWith("[Ernte] ") && reply.Contains("geerntet")) {
            Harvested++;
            AddItems(Items(reply, HarvestBooked), 1);
            failedTargets.Add(PositionKey(target));
            return;
        }
        // A placed site sets placedAt, which makes Decide wait up to 10 s for the site to appear
        // before planning again.
        if (reply.StartsWith("[Bauen] ") && reply.Contains("platziert")) {
            SitesPlaced++;
            placedAt = now;
            phase = Phase.Wander;
            return;
        }
        if (reply.StartsWith("[Bauen] ") && reply.Contains("Geliefert")) {
            Deliveries++;
            // Only the text after the delivery marker, up to the first ". ", lists the delivered
            // items; they are subtracted from the mirror.
            AddItems(Items(After(reply, "Geliefert:").Split(new[] { ". " }, StringSplitOptions.None)[0]), -1);
            if (reply.Contains("fertig")) {
                // A finished site counts toward GoalsBuilt only when its worksite is the current
                // goal, which clears the goal. A finished site is forgotten either way.
                if (GoapClientView.TryGetBuilding(siteId, out GameObject built) && built.GetComponent<GoapBuildingTarget>()?.WorksiteId == goal) {
                    GoalsBuilt++;
                    UnityEngine.Debug.Log(Tag + "goal " + goal + " built");
                    goal = null;
                }
                hasSite = false;
                siteMissing = null;
            } else {
                // If the site is not finished, the remaining costs listed after the missing-items
                // marker replace siteMissing for the next plan.
                siteMissing = Items(After(reply, "Es fehlt noch:"));
            }
            UnityEngine.Debug.Log(Tag + "delivery: " + reply);
            return;
        }
        if (reply.StartsWith("[Bauen] ") && reply.Contains("nichts dabei")) {
            // A delivery with nothing carried means the mirror was wrong. The site's needs are
            // recorded, and each needed item is set to 0 so the planner gathers it again.
            siteMissing = Items(After(reply, "Benötigt:"));
            foreach (string item in siteMissing.Keys)
                inventory[item] = 0;
            UnityEngine.Debug.Log(Tag + "delivery: " + reply);
            return;
        }
        if (reply.StartsWith("[Herstellen] ")) {
            if (reply.Contains("Begonnen:")) {
                // A craft-start reply extends the Craft phase to the reported duration plus 30 s.
                // For "(20 s," the phase waits 50 s.
                Match match = CraftSeconds.Match(reply);
                if (match.Success)
                    phaseUntil = now + int.Parse(match.Groups[1].Value) + 30f;
            } else if (!reply.Contains("ausstehend")) {
                if (reply.Contains("Hergestellt:")) {
                    Crafted++;
                    // Only the part before "(" lists the products. The list after the consumption
                    // marker is subtracted.
                    AddItems(Items(After(reply, "Hergestellt:").Split('(')[0]), 1);
                    AddItems(Items(After(reply, "verbraucht:")), -1);
                } else if (reply.Contains("fehlen Zutaten")) {
                    foreach (string item in Items(reply).Keys)
                        inventory[item] = 0;
                }
                UnityEngine.Debug.Log(Tag + "craft: " + reply);
                if (phase == Phase.Craft)
                    SetPhase(Phase.Wander, now, 0f);
            }
        } else if (reply.StartsWith("[Markt] ") && !reply.Contains("ausstehend")) {
            if (reply.Contains("Gekauft:")) {
                Trades++;
                marketFailures = 0;
                AddItems(Items(After(reply, "Gekauft:").Split(new[] { " für " }, StringSplitOptions.None)[0]), 1);
            } else if (reply.Contains("Verkauft:")) {
                Trades++;
                earning = false;
                AddItems(Items(After(reply, "Verkauft:").Split(new[] { " für " }, StringSplitOptions.None)[0]), -1);
            } else if (reply.Contains("Nicht genug Münzen")) {
                earning = true;
            } else if (earning) {
                earning = false;
                MarketFailed(now);
            } else {
                MarketFailed(now);
            }
            UnityEngine.Debug.Log(Tag + "market: " + reply);
            if (phase == Phase.Trade)
                SetPhase(Phase.Wander, now, 0f);
        }
    }

    /// <summary>
    /// Subscribes once to each new NetworkClient instance. The handler only enqueues text and
    /// increments a counter with Interlocked; HandleReply runs later in Tick.
    /// </summary>
    void ObserveReplies() {
        NetworkClient client = GameClient.NetworkClient;
        if (client == null || ReferenceEquals(client, observedClient))
            return;
        observedClient = client;
        client.NetworkPacketReceived += (sender, e) => {
            // Type-1 packets are decoded to text and queued as replies. Type-15 packets are
            // counted only after the observe profile has asked for its inventory.
            if (e.Packet.PacketType == 1)
                replies.Enqueue(UnitySerializer.ToSString(e.Packet.PacketData));
            if (e.Packet.PacketType == 15 && requestedInventory)
                Interlocked.Increment(ref inventoryReplies);
        };
    }

    /// <summary>
    /// Keeps moving along a heading and picks a new one when there is none, when the turn interval
    /// since phaseUntil has passed, or when stuck. With phaseUntil at 100 and turnSeconds 6, the
    /// turn comes at 106; NewHeading sets phaseUntil to now, so the next turn comes at 112.
    /// </summary>
    void Wander(Vector3 position, Vector3 up, float now, float turnSeconds) {
        if (heading.sqrMagnitude < 0.1f || now >= phaseUntil + turnSeconds || IsStuck(position, now))
            NewHeading(up, now);
        // The heading is flattened onto the local ground plane every tick, because "up" changes as
        // the bot moves over the curved surface.
        heading = Vector3.ProjectOnPlane(heading, up).normalized;
        Drive(heading, up);
    }

    /// <summary>
    /// Steers toward a point and returns true on arrival within GatherReach. When stuck it takes a
    /// random heading and wanders for DetourSeconds, returning false the whole time, before
    /// steering again.
    /// </summary>
    bool Travel(Vector3 position, Vector3 up, float now, Vector3 point) {
        if (now < detourUntil) {
            Wander(position, up, now, 4f);
            return false;
        }
        if (IsStuck(position, now)) {
            NewHeading(up, now);
            detourUntil = now + DetourSeconds;
            return false;
        }
        if (!Steer(position, up, point, GatherReach))
            return false;
        Stop();
        lastProgressAt = now;
        return true;
    }

    /// <summary>
    /// Treats origin as a point on a sphere around world zero and rotates it by distance divided by
    /// radius, in radians, along the given bearing. For radius 1000 and distance 400 that is 0.4
    /// rad, about 22.9°. The Max(1) keeps a tiny radius from dividing by near zero.
    /// </summary>
    static Vector3 PointFrom(Vector3 origin, float bearingDegrees, float distance) {
        Vector3 radial = origin.normalized;
        Vector3 north = Vector3.ProjectOnPlane(Vector3.up, radial);
        // The reference direction is world up projected onto the local tangent plane. Near the
        // poles that projection vanishes, so world forward is used instead.
        if (north.sqrMagnitude < 0.01f)
            north = Vector3.ProjectOnPlane(Vector3.forward, radial);
        Vector3 direction = Quaternion.AngleAxis(bearingDegrees, radial) * north.normalized;
        Vector3 axis = Vector3.Cross(radial, direction);
        return Quaternion.AngleAxis(distance / Mathf.Max(1f, origin.magnitude) * Mathf.Rad2Deg, axis) * origin;
    }

    void StartWander(Vector3 up, float now, float seconds) {
        NewHeading(up, now);
        SetPhase(Phase.Wander, now, seconds);
    }

    /// <summary>
    /// Picks a random direction tangent to up by crossing it with a random unit vector, falling
    /// back to up × right. It also resets phaseUntil and the stuck tracking, so the new heading
    /// gets a full turn interval and a fresh StuckSeconds.
    /// </summary>
    void NewHeading(Vector3 up, float now) {
        Vector3 direction = Vector3.Cross(up, UnityEngine.Random.onUnitSphere);
        heading = direction.sqrMagnitude > 0.01f ? direction.normalized : Vector3.Cross(up, Vector3.right).normalized;
        phaseUntil = now;
        lastProgressAt = now;
        lastProgressPosition = input != null ? input.Character.Motor.TransientPosition : lastProgressPosition;
    }

    /// <summary>
    /// Distance is measured in the plane perpendicular to up, so a height difference alone never
    /// keeps the bot from arriving.
    /// </summary>
    bool Steer(Vector3 position, Vector3 up, Vector3 point, float reach) {
        Vector3 toPoint = Vector3.ProjectOnPlane(point - position, up);
        if (toPoint.magnitude <= reach)
            return true;
        Drive(toPoint.normalized, up);
        return false;
    }

    /// <summary>
    /// Faces the character along the flattened direction and turns the camera's planar direction to
    /// match, then sets full forward input. A direction that flattens to zero stops the bot
    /// instead.
    /// </summary>
    void Drive(Vector3 direction, Vector3 up) {
        Vector3 flat = Vector3.ProjectOnPlane(direction, up).normalized;
        if (flat.sqrMagnitude < 0.001f) {
            Stop();
            return;
        }
        LookRotation = Quaternion.LookRotation(flat, up);
        if (input != null && input.CharacterCamera != null)
            input.CharacterCamera.PlanarDirection = flat;
        Forward = 1f;
        Right = 0f;
    }

    void Stop() {
        Forward = 0f;
        Right = 0f;
    }

    /// <summary>
    /// Any move over 1 unit counts as progress and restarts the timer. For example, moving 0.5
    /// units in 3.2 s reports stuck, since StuckSeconds is 3.
    /// </summary>
    bool IsStuck(Vector3 position, float now) {
        if (Vector3.Distance(position, lastProgressPosition) > 1f) {
            lastProgressPosition = position;
            lastProgressAt = now;
            return false;
        }
        return now - lastProgressAt > StuckSeconds;
    }

    /// <summary>
    /// phaseUntil is the phase's deadline, or for Wander the point from which the turn interval is
    /// counted.
    /// </summary>
    void SetPhase(Phase next, float now, float seconds) {
        phase = next;
        phaseStartedAt = now;
        phaseUntil = now + seconds;
    }

    // ---------------------------------------------------------------
    // QA build plans
    // ---------------------------------------------------------------

    static QaTask[] BuildQaPlan(bool house) {
        // Every plan begins by placing a foundation, making a stone blade, rope, an axe and a
        // hammer, and equipping the axe, then gathers the foundation materials and delivers them.
        List<QaTask> plan = new List<QaTask> {
            QaTask.Placed(QaBlueprint, "foundation"),
            new QaTask(QaKind.Gather, "Stone", "Stone", 4, "stone", "river_stone"),
            new QaTask(QaKind.Craft, "stone_blade_by_hand", "StoneBlade", 1),
            new QaTask(QaKind.Gather, "PlantFiber", "PlantFiber", 6, "bush"),
            new QaTask(QaKind.Gather, "Branch", "Branch", 2, "branch"),
            new QaTask(QaKind.Craft, "primitive_rope_by_hand", "PrimitiveRope", 1),
            new QaTask(QaKind.Craft, "primitive_rope_by_hand", "PrimitiveRope", 1),
            new QaTask(QaKind.Craft, "primitive_stone_axe_by_hand", "PrimitiveStoneAxe", 1),
            new QaTask(QaKind.Craft, "primitive_stone_hammer_by_hand", "PrimitiveStoneHammer", 1),
            new QaTask(QaKind.Equip, "main_hand", "PrimitiveStoneAxe", 1)
        };
        // Foundation materials: 8 Wood for 4 Boards and 8 Stone.
        QaMaterials(plan, 0, 4, 8);
        plan.Add(new QaTask(QaKind.Deliver, QaBlueprint, "", 0));
        if (house) {
            // The house plan adds two more foundations, each attached to the previous one, with
            // their own materials and delivery.
            plan.Add(QaTask.Attached(QaBlueprint, "foundation", "foundation-east", 0));
            QaMaterials(plan, 0, 4, 8);
            plan.Add(new QaTask(QaKind.Deliver, QaBlueprint, "", 0));
            plan.Add(QaTask.Attached(QaBlueprint, "foundation-east", "foundation-west", 0));
            QaMaterials(plan, 0, 4, 8);
            plan.Add(new QaTask(QaKind.Deliver, QaBlueprint, "", 0));
        }
        // The entry goes on side 1 of the first foundation, and its role later serves as the
        // reference for the sides counted from the entry.
        plan.Add(QaTask.Attached(QaEntry, "foundation", "entry", 1));
        QaMaterials(plan, 0, 4, 2);
        plan.Add(new QaTask(QaKind.Deliver, QaEntry, "", 0));
        plan.Add(QaTask.Attached(QaFloor, "foundation", "floor", QaAnySide));
        QaMaterials(plan, 2, 6, 0);
        plan.Add(new QaTask(QaKind.Deliver, QaFloor, "", 0));
        // QaFromEntry + 2 puts this wall opposite the side facing the entry. The door (+0) faces
        // the entry, the window (+1) is turned 90°, and wall-2 (+3) is turned 270°.
        plan.Add(QaTask.Attached(QaWall, "floor", "wall", QaFromEntry + 2));
        QaMaterials(plan, 2, 6, 0);
        plan.Add(new QaTask(QaKind.Deliver, QaWall, "", 0));
        if (house) {
            plan.Add(QaTask.Attached(QaWallDoor, "floor", "door", QaFromEntry));
            // The door needs one more rope, so fibre is gathered and rope crafted before its
            // boards.
            plan.Add(new QaTask(QaKind.Gather, "PlantFiber", "PlantFiber", 3, "bush"));
            plan.Add(new QaTask(QaKind.Craft, "primitive_rope_by_hand", "PrimitiveRope", 1));
            QaMaterials(plan, 2, 7, 0);
            plan.Add(new QaTask(QaKind.Deliver, QaWallDoor, "", 0));
            plan.Add(QaTask.Attached(QaWallWindow, "floor", "window", QaFromEntry + 1));
            QaMaterials(plan, 2, 7, 0);
            plan.Add(new QaTask(QaKind.Deliver, QaWallWindow, "", 0));
            plan.Add(QaTask.Attached(QaWall, "floor", "wall-2", QaFromEntry + 3));
            QaMaterials(plan, 2, 6, 0);
            plan.Add(new QaTask(QaKind.Deliver, QaWall, "", 0));
        }
        // The walk check runs once the floor and wall are finished. In the house plan it comes
        // before the upper floor.
        plan.Add(new QaTask(QaKind.Walk, QaFloor, "", 0));
        if (house) {
            // The upper floor attaches to the first wall on any side.
            plan.Add(QaTask.Attached(QaFloor, "wall", "upper-floor", QaAnySide));
            QaMaterials(plan, 2, 6, 0);
            plan.Add(new QaTask(QaKind.Deliver, QaFloor, "", 0));
        }
        return plan.ToArray();
    }

    /// <summary>
    /// Appends gathering and crafting steps for a module's materials. Wood needed is twice the
    /// boards plus the extra wood, so (2, 6, 0) gathers 14 Wood and then crafts Boards six times.
    /// </summary>
    static void QaMaterials(List<QaTask> plan, int wood, int boards, int stone) {
        if (boards > 0 || wood > 0)
            plan.Add(new QaTask(QaKind.Gather, "Wood", "Wood", 2 * boards + wood));
        for (int i = 0; i < boards; i++)
            plan.Add(new QaTask(QaKind.Craft, "boards_with_axe_by_hand", "Boards", 1));
        if (stone > 0)
            plan.Add(new QaTask(QaKind.Gather, "Stone", "Stone", stone, "stone", "river_stone"));
    }

    static bool QaHouseRequested() {
        return QaPlanArgument("house");
    }

    static bool QaPilotRequested() {
        return QaPlanArgument("pilot");
    }

    /// <summary>
    /// Only the first -qaPlan decides, and only if an argument follows it. A different value
    /// returns false without looking further.
    /// </summary>
    static bool QaPlanArgument(string name) {
        string[] args = Environment.GetCommandLineArgs();
        for (int i = 0; i + 1 < args.Length; i++)
            if (string.Equals(args[i], "-qaPlan", StringComparison.OrdinalIgnoreCase))
                return string.Equals(args[i + 1], name, StringComparison.OrdinalIgnoreCase);
        return false;
    }

    /// <summary>
    /// The plan is chosen on first use: pilot wins over house, and the default plan is used
    /// otherwise. qasettle replaces qaSteps with its own plan before reading this property.
    /// </summary>
    QaTask[] QaSteps {
        get {
            if (qaSteps == null)
                qaSteps = QaPilotRequested() ? QaPilotPlan : QaHouseRequested() ? QaHousePlan : QaPlan;
            return qaSteps;
        }
    }

    void UpdateQaBuild(Vector3 position, Vector3 up, float now) {
        if (QaFinished) {
            Stop();
            return;
        }
        // Asks for a backpack refresh at most every 2 s, counting only requests the panel accepts.
        if (now >= qaRefreshAt && EquipmentPanel.RequestRefresh()) {
            qaRefreshAt = now + 2f;
            qaLastRefresh = now;
        }

        // Before the first step, the bot waits until the backpack is known (a quantity below 0
        // means unknown), building rights are active, and any -qaGeo teleport has finished.
        if (qaIndex < 0) {
            Stop();
            // Wait for the backpack, the building rights and the optional teleport.
            if (EquipmentPanel.BackpackQuantity("Stone") < 0 || !GoapClientView.BuildingRightsActive || !QaAtSite(now))
                return;
            // The plan label reads "house" only for the house plan and "entry" for every other
            // plan.
            UnityEngine.Debug.Log(Tag + string.Format("qa_start backpack=[{0}];position={1};plan={2};steps={3}", EquipmentPanel.BackpackSummary, FloatingOriginWorld(position), QaSteps == QaHousePlan ? "house" : "entry", QaSteps.Length));
            // A malformed resume fails the run inside QaTryResume, so nothing more happens here.
            if (!QaTryResume()) return;
            // When resuming, the current position becomes the site anchor, so QaDeliver has a
            // place to walk to before the site appears.
            if (qaSite != Guid.Empty) { qaSiteAnchor = FloatingOrigin.ToWorld(position); qaHasSiteAnchor = true; }
            NextQaTask(now);
            return;
        }
        QaTask task = QaSteps[qaIndex];
        // Gathering gets more time the more it has to collect.
        float timeout = task.Kind == QaKind.Gather ? QaStepTimeout + 45 * task.Amount : QaStepTimeout;
        if (now - qaStepStarted > timeout) {
            QaFail(string.Format("timeout step={0}:{1}:{2};sub={3}", qaIndex, task.Kind, task.Key, qaSub));
            return;
        }
        switch (task.Kind) {
            case QaKind.Gather: QaGather(task, position, up, now); break;
            case QaKind.Craft: QaCraft(task, now); break;
            case QaKind.Equip: QaEquip(task, now); break;
            case QaKind.Place: QaPlace(position, up, now); break;
            case QaKind.Deliver: QaDeliver(position, up, now); break;
            case QaKind.Attach: QaAttach(task, position, up, now); break;
            case QaKind.Walk: QaWalk(position, up, now); break;
        }
    }

    /// <summary>
    /// Returns true when there is no -qaGeo or the teleport has finished. Otherwise it moves
    /// through the teleport steps and returns false: send the teleport command, wait up to 45 s for
    /// a "tp_committed" reply, then wait 12 s at the destination.
    /// </summary>
    bool QaAtSite(float now) {
        string geo = QaGeoArgument();
        if (string.IsNullOrEmpty(geo) || qaGeoState == 3) return true;
        // The argument must be two comma-separated parts, x and z. They are trimmed and sent in
        // the /tp geo command as given.
        string[] xz = geo.Split(',');
        if (xz.Length != 2) { QaFail("qa_geo_invalid " + geo); return false; }
        if (qaGeoState == 0) {
            qaGeoReply = null;
            GameClient.SendChatBroadcast(PlayerName + ": /tp geo " + xz[0].Trim() + " " + xz[1].Trim());
            UnityEngine.Debug.Log(Tag + "qa_teleport_submitted geo=" + geo);
            qaGeoState = 1;
            qaGeoAt = now;
            return false;
        }
        if (qaGeoState == 1) {
            // Any "tp_" reply other than "tp_committed" fails the run with the reply text, as does
            // no reply within 45 s.
            if (qaGeoReply == null) { if (now - qaGeoAt > 45) QaFail("qa_teleport_no_answer"); return false; }
            if (!qaGeoReply.StartsWith("tp_committed", StringComparison.Ordinal)) { QaFail("qa_teleport_rejected " + qaGeoReply); return false; }
            qaGeoState = 2; qaGeoAt = now;
            return false;
        }
        // Give chunk streaming a short window after arrival.
        if (now - qaGeoAt < 12) return false;
        qaGeoState = 3;
        UnityEngine.Debug.Log(Tag + "qa_teleported geo=" + geo + ";reply=" + qaGeoReply);
        return true;
    }

    static string QaGeoArgument() {
        string[] args = Environment.GetCommandLineArgs();
        for (int i = 0; i + 1 < args.Length; i++)
            if (string.Equals(args[i], "-qaGeo", StringComparison.OrdinalIgnoreCase))
                return args[i + 1];
        return null;
    }

    /// <summary>
    /// Records any "tp_" reply, but only while a teleport answer is awaited, so later teleport
    /// messages are ignored.
    /// </summary>
    void QaObserveReply(string reply) {
        if (qaGeoState == 1 && reply != null && reply.StartsWith("tp_", StringComparison.Ordinal)) qaGeoReply = reply;
    }

    static string FloatingOriginWorld(Vector3 local) {
        return FloatingOrigin.ToWorldVector3(local).ToString("F1");
    }

    /// <summary>
    /// Moves to the next plan step and resets every per-step counter and timer. An index at or past
    /// the plan length means the plan is done, which QaDeliver, QaWalk and QaSettleMaterials check
    /// after calling it.
    /// </summary>
    void NextQaTask(float now) {
        qaIndex++;
        qaSub = 0;
        qaAttempts = 0;
        qaAimTry = 0;
        qaSideShift = 0;
        qaStandTry = 0;
        qaStandSince = 0;
        qaApproaching = false;
        qaStepStarted = now;
        qaWaitUntil = now;
        if (qaIndex >= QaSteps.Length)
            return;
        QaTask next = QaSteps[qaIndex];
        UnityEngine.Debug.Log(Tag + string.Format("qa_step index={0};kind={1};key={2};backpack=[{3}]", qaIndex, next.Kind, next.Key, EquipmentPanel.BackpackSummary));
    }

    /// <summary>
    /// Ends the QA run as failed. It records the reason and logs a warning with the backpack and
    /// crafting panel state.
    /// </summary>
    void QaFail(string reason) {
        Stop();
        QaFinished = true;
        QaPassed = false;
        QaResult = reason;
        UnityEngine.Debug.LogWarning(Tag + "qa_failed " + reason + ";backpack=[" + EquipmentPanel.BackpackSummary + "];crafting=" + CraftingPanel.DiagnosticSnapshot);
    }

    // ---------------------------------------------------------------
    // Gather: walk to a real node and cut it
    // ---------------------------------------------------------------

    void QaGather(QaTask task, Vector3 position, Vector3 up, float now) {
        // Compares the backpack against the target first, so items the bot already holds count and
        // an already met gather ends at once.
        int have = EquipmentPanel.BackpackQuantity(task.Item);
        if (have >= task.Amount) {
            Stop();
            UnityEngine.Debug.Log(Tag + string.Format("qa_gathered item={0};have={1}", task.Item, have));
            NextQaTask(now);
            return;
        }
        if (now < qaWaitUntil) {
            Stop();
            return;
        }
        if (!qaApproaching) {
            // The vegetation search runs at most every 2 s. Between searches the bot wanders with
            // a 20 s turn interval to reach new ground.
            if (now < qaSearchAt || !QaFindSpecies(position, task.Species)) {
                if (now >= qaSearchAt) qaSearchAt = now + 2f;
                Wander(position, up, now, QaSettleStatusInterval);
                return;
            }
            // Approach timing and stuck tracking restart here, so the bot does not give up early
            // because of time spent searching.
            qaApproaching = true;
            phaseStartedAt = now;
            lastProgressPosition = position;
            lastProgressAt = now;
            return;
        }
        // On arrival the bot sends the destroy request, marks the node as done, waits
        // ActionInterval, and moves the backpack refresh up to 0.8 s so the new count is seen
        // quickly.
        if (Steer(position, up, FloatingOrigin.ToLocal(target), HarvestDistance)) {
            Stop();
            GameClient.RequestDestroyWorldEntity(targetId);
            UnityEngine.Debug.Log(Tag + string.Format("qa_harvest id={0};item={1};have={2}", targetId, task.Item, have));
            failedTargets.Add(PositionKey(target));
            qaApproaching = false;
            qaWaitUntil = now + ActionInterval;
            qaRefreshAt = now + 0.8f;
        } else if (now - phaseStartedAt > ApproachTimeout || IsStuck(position, now)) {
            failedTargets.Add(PositionKey(target));
            qaApproaching = false;
            NewHeading(up, now);
        }
    }

    /// <summary>
    /// Finds the nearest harvestable node within GatherCycleSeconds units whose species id is in
    /// the list. An empty list accepts only trees. Nodes already in failedTargets and species the
    /// current tools cannot harvest are skipped.
    /// </summary>
    bool QaFindSpecies(Vector3 position, string[] species) {
        ProceduralTerrainView view = MapManager.ProceduralView;
        if (view == null || view.Vegetation == null)
            return false;
        HashSet<string> wanted = new HashSet<string>(species ?? Array.Empty<string>(), StringComparer.Ordinal);
        VegetationLayer[] layers = { VegetationLayer.Rocks, VegetationLayer.Bushes, VegetationLayer.Details, VegetationLayer.Trees };
        if (!view.Vegetation.FindNearest(FloatingOrigin.ToWorld(position), GatherCycleSeconds, layers, candidate => {
            if (failedTargets.Contains(PositionKey(candidate.Position)))
                return false;
            VegetationSpecies s = view.Vegetation.Catalog[(int)candidate.Species];
            if (wanted.Count > 0 ? !wanted.Contains(s.Id) : s.Layer != VegetationLayer.Trees)
                return false;
            return ClickToBuild.CanHarvestNow(s.Layer.ToString(), s.Id);
        }, out ChunkKey key, out VegetationLayer layer, out VegetationInstance instance))
            return false;
        targetId = VegetationId.Format(key, layer, instance.Index);
        target = instance.Position;
        return true;
    }

    /// <summary>
    /// Runs a client panel probe and logs a wait state on every tenth failed
    /// attempt so that retries do not bury the log.
    /// </summary>
    bool QaProbe(Func<string[], (bool Ok, string Reply)> probe, params string[] args) {
        (bool ok, string reply) = probe(args);
        // qaAttempts is read before it is incremented, so the 1st, 11th and 21st failures are
        // logged.
        if (!ok && qaAttempts++ % QaFromEntry == 0)
            UnityEngine.Debug.Log(Tag + "qa_probe_wait " + string.Join(" ", args) + ": " + reply);
        return ok;
    }

    /// <summary>
    /// Adapters that give the crafting and equipment panel probes the tuple shape QaProbe expects.
    /// </summary>
    static (bool, string) Crafting(string[] args) { string reply; return (CraftingPanel.RunProbe(args, out reply), reply); }
    static (bool, string) Equipment(string[] args) { string reply; return (EquipmentPanel.RunProbe(args, out reply), reply); }

    // ---------------------------------------------------------------
    // Craft: open the crafting panel, identify the row, set the amount,
    // craft, wait for the item to arrive in the backpack
    // ---------------------------------------------------------------

    void QaCraft(QaTask task, float now) {
        // Works through the crafting panel one sub-step every 0.5 s: open the inventory, check the
        // recipe and select it with the amount, start it, read the start answer, then wait until
        // the backpack count rises.
        Stop();
        if (now < qaWaitUntil)
            return;
        qaWaitUntil = now + 0.5f;
        switch (qaSub) {
            case 0:
                // The baseline is clamped at 0 because the backpack reports negative quantities
                // while it is unknown.
                qaBaseline = Math.Max(0, EquipmentPanel.BackpackQuantity(task.Item));
                if (QaProbe(Crafting, "open_inventory"))
                    qaSub = 1;
                break;
            case 1:
                if (QaProbe(Crafting, "verify_catalog", task.Key) && QaProbe(Crafting, "select", task.Key, task.Amount.ToString()))
                    qaSub = 2;
                break;
            case 2:
                if (QaProbe(Crafting, "start")) {
                    qaSub = 3;
                    UnityEngine.Debug.Log(Tag + "qa_craft_submitted recipe=" + task.Key);
                }
                break;
            case 3:
                // No start answer is read while the panel still has a request in flight. A "-"
                // answer means none has arrived yet, and any answer other than "ok" fails the
                // step.
                if (CraftingPanel.HasPendingRequest)
                    break;
                string start = QaStartAnswer();
                if (start == "ok") {
                    UnityEngine.Debug.Log(Tag + "qa_craft_started recipe=" + task.Key + ";" + CraftingPanel.DiagnosticSnapshot);
                    qaSub = 4;
                } else if (start != "-") {
                    QaFail("craft_rejected recipe=" + task.Key + ";reason=" + start + ";" + CraftingPanel.DiagnosticSnapshot);
                }
                break;
            case 4: {
                int have = EquipmentPanel.BackpackQuantity(task.Item);
                // With a baseline of 1 and an amount of 1, the craft completes when the backpack
                // holds 2. The panel is then closed before the next step.
                if (have >= qaBaseline + task.Amount) {
                    CraftingPanel.RunProbe(new[] { "close" }, out _);
                    UnityEngine.Debug.Log(Tag + string.Format("qa_craft_completed recipe={0};item={1};have={2}", task.Key, task.Item, have));
                    NextQaTask(now);
                }
                break;
            }
        }
    }

    /// <summary>
    /// `start=<state>` out of DiagnosticSnapshot, or "-" when there is none.
    /// </summary>
    static string QaStartAnswer() {
        // Reads the value between ";start=" and the next ";". For "...;start=ok;queue=1" it
        // returns "ok".
        string snapshot = CraftingPanel.DiagnosticSnapshot;
        int at = snapshot.IndexOf(";start=", StringComparison.Ordinal);
        if (at < 0)
            return "-";
        at += ";start=".Length;
        int end = snapshot.IndexOf(';', at);
        return end < 0 ? snapshot.Substring(at) : snapshot.Substring(at, end - at);
    }

    // ---------------------------------------------------------------
    // Equip
    // ---------------------------------------------------------------

    void QaEquip(QaTask task, float now) {
        // Checks once per second whether the item is equipped. A drag is followed by a 3 s pause
        // before checking again; if it is still missing, the drag is retried.
        Stop();
        if (now < qaWaitUntil)
            return;
        qaWaitUntil = now + 1.0f;
        if (EquipmentPanel.HasEquippedItem(task.Item)) {
            UnityEngine.Debug.Log(Tag + "qa_equipped item=" + task.Item + ";slot=" + task.Key);
            NextQaTask(now);
            return;
        }
        // Let a fresh refresh land before dragging the item from the backpack.
        if (qaSub == 0 && now - qaLastRefresh < 0.5f) {
            qaWaitUntil = now + 0.6f;
            return;
        }
        if (qaSub == 0 && QaProbe(Equipment, "equip", task.Key, task.Item)) {
            qaSub = 1;
            qaWaitUntil = now + 3.0f; // verify on a slower cycle
        } else if (qaSub == 1) {
            qaSub = 0; // the verify pass saw nothing; retry the drag
        }
    }

    // ---------------------------------------------------------------
    // Place the foundation: find fitting ground, aim at it, click once
    // ---------------------------------------------------------------

    void QaPlace(Vector3 position, Vector3 up, float now) {
        // While roaming, the bot walks to the roam target for up to 25 s, then waits 1 s and
        // continues the candidate search from the new place.
        if (qaRoaming) {
            bool arrived = Steer(position, up, FloatingOrigin.ToLocal(qaRoamTarget), 1.5f);
            if (!arrived && now - qaRoamStarted < 25) return;
            Stop();
            qaRoaming = false;
            qaWaitUntil = now + 1;
            UnityEngine.Debug.Log(Tag + string.Format("qa_site_search_moved position={0};candidates={1}", FloatingOriginWorld(position), qaCandidates));
            return;
        }
        Stop();
        if (now < qaWaitUntil)
            return;
        // Sub-step 1 waits for the server's acknowledgement of the click. Any reason other than
        // "ok" returns to the candidate search after 1 s.
        if (qaSub == 1) {
            if (!BuildingRequestClient.AutomationAcknowledge(out BuildingClientRequest answer, out string reason))
                return;
            UnityEngine.Debug.Log(Tag + string.Format("qa_place_result request={0};action={1};reason={2}", answer.Id, answer.Action, reason));
            if (reason != "ok") {
                qaSub = 0;
                qaWaitUntil = now + 1f;
                return;
            }
            qaPlacedRequest = answer.Id.ToString("D");
            qaSub = 2;
            return;
        }
        // Sub-step 2 waits until a site owned by the local character is visible. It then leaves
        // blueprint mode, records the site, its position and role, logs its geometry, takes a
        // screenshot and advances.
        if (qaSub == 2) {
            if (!GoapClientView.TryFindPlayerSite(GameClient.LocalCharacterName, position, out qaSite) || !GoapClientView.TryGetBuilding(qaSite, out GameObject qaFoundation))
                return;
            GoapBuildingTarget qaSiteTarget = qaFoundation.GetComponent<GoapBuildingTarget>();
            ClickToBuild.AutomationLeaveBlueprintMode();
            sitePosition = FloatingOrigin.ToWorldVector3(qaFoundation.transform.position);
            qaSiteAnchor = FloatingOrigin.ToWorld(qaFoundation.transform.position);
            qaHasSiteAnchor = true;
            if (QaSteps[qaIndex].Role != null) qaRoles[QaSteps[qaIndex].Role] = qaSite;
            UnityEngine.Debug.Log(Tag + string.Format("qa_site_visible site={0};worksite={1};owner={2};building={3};at={4:F1};request={5};{6}", qaSite, qaSiteTarget?.WorksiteId, qaSiteTarget?.OwnerPlayer, qaSiteTarget?.BuildingId, sitePosition, qaPlacedRequest, QaSiteGeometry(qaFoundation)));
            ClientScreenshotter.CaptureNow();
            NextQaTask(now);
            return;
        }
        // Sub-step 3 applies the stored aim again, clicks, and counts as submitted only when a
        // building request is then pending. An unsubmitted click sends the search back to sub-step
        // 0.
        if (qaSub == 3) {
            ClickToBuild.AutomationAimScreen = qaPlaceAim.Screen;
            ClientScreenshotter.CaptureNow();
            TargetingOverlay overlay = TargetingOverlay.Instance;
            if (overlay == null || overlay.Builder == null)
                return;
            string status = ClickToBuild.BlueprintAimStatus;
            bool submitted = overlay.Builder.AutomationClick(out string aimed, true) && BuildingRequestClient.HasPendingRequest;
            UnityEngine.Debug.Log(Tag + string.Format("qa_place_click blueprint={0};aim={1};status={2};submitted={3};candidate={4};spread={5:F2};yaw={6:F1};offsetY=0", QaBlueprint, aimed, status, submitted, qaCandidates, qaPlaceAim.Spread, qaPlaceAim.Yaw));
            if (!submitted) {
                qaSub = 0;
                qaWaitUntil = now + 0.5f;
                return;
            }
            qaAttempts++;
            qaSub = 1;
            qaWaitUntil = now + 1.5f;
            return;
        }
        // Eight acknowledged rejections fail the placement. Reaching the candidate limit fails the
        // search.
        if (qaAttempts >= 8) {
            QaFail("placement_rejected_8x");
            return;
        }
        if (qaCandidates >= QaMaxCandidates) {
            QaFail("qa_no_flat_foundation_site");
            return;
        }
        // Open request records are acknowledged and discarded one per tick before another
        // candidate is tried.
        if (BuildingRequestClient.HasOpenRecords) {
            BuildingRequestClient.AutomationAcknowledge(out _, out _);
            return;
        }
        // Candidates spiral around the bot by the golden angle.
        Vector3 forward = Vector3.ProjectOnPlane(input.Character.Motor.CharacterForward, up).normalized;
        if (forward.sqrMagnitude < 0.1f)
            forward = Vector3.Cross(up, Vector3.right).normalized;
        // Candidates spiral out at 137° steps, at distances cycling through 5.5, 6.25 and 7 units.
        // Candidate 4, for example, lies at 548° (188°) and 6.25 units.
        Vector3 ray = Quaternion.AngleAxis(qaCandidates * 137f, up) * forward;
        Vector3 candidate = position + ray * (5.5f + 0.75f * (qaCandidates % 3));
        qaCandidates++;
        qaWaitUntil = now + 0.1f;
        float yaw = ClickToBuild.BlueprintYaw(candidate, ray);
        BuildingComponentDraft draft = new BuildingComponentDraft { Yaw = yaw };
        // A candidate is rejected when the 4×4 footprint does not fit the terrain, when its spread
        // is below -qaMinSpread, or, in the house plan, when two more footprints 4 and 8 units to
        // its right do not fit at nearly the same height.
        if (!QaFoundationRoot(candidate, up, draft, out Vector3 root, out float spread, out string why)
            || spread < QaMinimumSpread()
            || QaSteps == QaHousePlan && !QaRowFits(candidate, up, draft, root, out why)) {
            // An empty reason, or one that only gives the spread, is marked
            // flatter_than_requested.
            if (string.IsNullOrEmpty(why) || why.StartsWith("spread=", StringComparison.Ordinal))
                why = "flatter_than_requested;" + why;
            // qaCandidates has already been incremented here, so candidates 1, 21, 41 and so on
            // are logged.
            if (qaCandidates % 20 == 1)
                UnityEngine.Debug.Log(Tag + string.Format("qa_site_candidate_rejected candidate={0};reason={1}", qaCandidates, why));
            // After every 30th rejection, the bot roams 20 units along the current ray to try
            // ground farther out.
            if (qaCandidates % 30 == 0) { qaRoaming = true; qaRoamStarted = now; qaRoamTarget = FloatingOrigin.ToWorldVector3(position + ray * 20f); }
            return;
        }
        if (!ClickToBuild.AutomationSelectComponent(QaBlueprint)) {
            qaWaitUntil = now + 1f;
            return;
        }
        // The aim point is half a unit above the fitted root. The camera is turned first, so the
        // screen projection below uses this candidate's view.
        Vector3 aimPoint = root + up * 0.5f;
        LookRotation = Quaternion.LookRotation(ray, up);
        if (input != null && input.CharacterCamera != null) {
            input.CharacterCamera.PlanarDirection = ray;
            // The view turns at once, so the aim below is seen along this ray, not the last candidate's.
            input.CharacterCamera.UpdateWithInput(0f, 0f, Vector3.zero);
        }
        Camera camera = Camera.main;
        Vector3 screen = camera != null ? camera.WorldToScreenPoint(aimPoint) : Vector3.zero;
        // A candidate whose aim point is behind the camera or off-screen is skipped; it still
        // counts as tried.
        if (camera == null || screen.z <= 0 || screen.x < 0 || screen.y < 0 || screen.x > Screen.width || screen.y > Screen.height) {
            UnityEngine.Debug.Log(Tag + string.Format("qa_place_aim_offscreen candidate={0};screen={1}", qaCandidates, screen));
            return;
        }
        ClickToBuild.AutomationAimScreen = screen;
        qaPlaceAim = (screen, spread, yaw);
        qaSub = 3;
        qaWaitUntil = now + 1.5f;
    }

    /// <summary>
    /// Builds a diagnostic string for a placed module. ground_above_bottom is the distance along
    /// the module's up axis from its bottom face to the first ground hit found casting down from 5
    /// units above its top, or "none" when nothing is hit within 12 units.
    /// </summary>
    static string QaSiteGeometry(GameObject cube) {
        Transform transform = cube.transform;
        Vector3 cubeUp = transform.up;
        float half = transform.localScale.y * 0.5f;
        Vector3 top = transform.position + cubeUp * half;
        Vector3 bottom = transform.position - cubeUp * half;
        string ground = "none";
        RaycastHit hit;
        if (Physics.Raycast(top + cubeUp * 5f, -cubeUp, out hit, 12f, ~(1 << 2), QueryTriggerInteraction.Ignore))
            ground = Vector3.Dot(hit.point - bottom, cubeUp).ToString("F3", CultureInfo.InvariantCulture);
        Collider collider = cube.GetComponent<Collider>();
        Renderer renderer = GoapClientView.ShownRenderer(cube.gameObject);
        return string.Format("size={0:F2}x{1:F2}x{2:F2};top_minus_bottom={3:F3};ground_above_bottom={4};", transform.localScale.x, transform.localScale.y, transform.localScale.z, half * 2f, ground)
            + string.Format("collider={0};trigger={1};alpha={2:F2};planned_outline={3}", collider != null && collider.enabled, collider != null && collider.isTrigger, renderer != null ? renderer.sharedMaterial.color.a : 0f, GoapClientView.PlannedSites.Count);
    }

    /// <summary>
    /// Checks two more 4×4 footprints, 4 and 8 units to the right of the candidate along the
    /// draft's rotation. Each must fit, and its root may differ from the first by at most 0.25
    /// units along up; otherwise why names the row and the cause.
    /// </summary>
    static bool QaRowFits(Vector3 center, Vector3 up, BuildingComponentDraft draft, Vector3 root, out string why) {
        Vector3 right = ClickToBuild.ComponentRotation(up, (float)draft.Angle(draft.Yaw), 0f, 0f) * Vector3.right;
        for (int row = 1; row <= 2; row++) {
            if (!QaFoundationRoot(center + right * (4f * row), up, draft, out Vector3 rowRoot, out float rowSpread, out why)) {
                why = string.Format("row_{0}_", row) + why;
                return false;
            }
            float stepHeight = Vector3.Dot(rowRoot - root, up);
            if (Mathf.Abs(stepHeight) > 0.25f) {
                why = string.Format("row_{0}_step={1:F2}", row, stepHeight);
                return false;
            }
        }
        why = null;
        return true;
    }

    /// <summary>
    /// Fits a 4×4 footprint, oriented by the draft's yaw, to the terrain and returns its root and
    /// spread. why holds the detail alone for not_terrain, the status and detail for uneven,
    /// no_contact or a fit, and only the status otherwise.
    /// </summary>
    static bool QaFoundationRoot(Vector3 center, Vector3 up, BuildingComponentDraft draft, out Vector3 root, out float spread, out string why) {
        Quaternion rotation = ClickToBuild.ComponentRotation(up, (float)draft.Angle(draft.Yaw), 0f, 0f);
        bool fitted = FoundationTerrainFit.TryFitRectangle(center, up, rotation * Vector3.right, rotation * Vector3.forward, 4f, 4f, 0.5f, out root, out spread, out string status, out string detail);
        why = status == "not_terrain" ? detail : status == "uneven" || status == "no_contact" || fitted ? status + ";" + detail : status;
        return fitted;
    }

    /// <summary>
    /// Resumes from -qaResumeSite and -qaStartStep. Both must be valid when either is present: a
    /// site Guid and a step index from 1 up to but not including the plan length.
    /// </summary>
    bool QaTryResume() {
        string site = null;
        string start = null;
        string[] args = Environment.GetCommandLineArgs();
        for (int i = 0; i + 1 < args.Length; i++) {
            if (string.Equals(args[i], "-qaResumeSite", StringComparison.OrdinalIgnoreCase))
                site = args[i + 1];
            if (string.Equals(args[i], "-qaStartStep", StringComparison.OrdinalIgnoreCase))
                start = args[i + 1];
        }
        if (site == null && start == null)
            return true;
        Guid siteGuid;
        int startStep;
        if (!Guid.TryParse(site, out siteGuid) || !int.TryParse(start, out startStep) || startStep < 1 || startStep >= QaSteps.Length) {
            QaFail("qa_resume_invalid site=" + site + ";step=" + start);
            return false;
        }
        qaSite = siteGuid;
        // The step value is the zero-based plan index to run next. For -qaStartStep 5, qaIndex
        // becomes 4, and NextQaTask moves it to step 5.
        qaIndex = startStep - 1;
        UnityEngine.Debug.Log(Tag + string.Format("qa_resume site={0};step={1}", siteGuid, startStep));
        return true;
    }

    /// <summary>
    /// Reads -qaMinSpread with the invariant culture. The default of 0 means the spread check never
    /// rejects a candidate.
    /// </summary>
    static float QaMinimumSpread() {
        string[] args = Environment.GetCommandLineArgs();
        for (int i = 0; i + 1 < args.Length; i++) {
            float value;
            if (string.Equals(args[i], "-qaMinSpread", StringComparison.OrdinalIgnoreCase) && float.TryParse(args[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return value;
        }
        return 0f;
    }

    // ---------------------------------------------------------------
    // Deliver: walk to the site, target it and use its default action
    // ---------------------------------------------------------------

    void QaDeliver(Vector3 position, Vector3 up, float now) {
        // While the site is not in the client view, the bot walks back to its last known position
        // within 3 units and waits there.
        if (!GoapClientView.TryGetBuilding(qaSite, out GameObject site)) {
            if (!qaHasSiteAnchor || QaApproach(position, up, now, FloatingOrigin.ToLocal(qaSiteAnchor), 3f))
                Stop();
            return;
        }
        qaSiteAnchor = FloatingOrigin.ToWorld(site.transform.position);
        qaHasSiteAnchor = true;
        GoapBuildingTarget target = site.GetComponent<GoapBuildingTarget>();
        // A completed site first gets a 3 s pause with the bot facing it (sub-step 10). Then a
        // screenshot is taken, the site is recorded in qaCompleted, and the step advances; if that
        // was the last step, the build completes.
        if (target != null && target.Completed) {
            Stop();
            LookRotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(site.transform.position - position, up).normalized, up);
            if (qaSub < 10) {
                qaSub = 10;
                qaWaitUntil = now + 3f;
                UnityEngine.Debug.Log(Tag + string.Format("qa_site_completed site={0};worksite={1}", qaSite, target.WorksiteId));
                return;
            }
            if (now < qaWaitUntil)
                return;
            ClientScreenshotter.CaptureNow();
            qaCompleted.Add(target.WorksiteId + "=" + qaSite.ToString("D"));
            UnityEngine.Debug.Log(Tag + string.Format("qa_module_completed site={0};building={1};worksite={2};backpack=[{3}];position={4}", qaSite, target.BuildingId, target.WorksiteId, EquipmentPanel.BackpackSummary, FloatingOriginWorld(position)));
            NextQaTask(now);
            if (qaIndex < QaSteps.Length)
                return;
            QaBuildCompleted(position);
            return;
        }
        // Until the bot is within 6 units of the site, qaWaitUntil is kept at now, so the first
        // delivery aim follows arrival without delay.
        if (!QaApproach(position, up, now, site.transform.position, 6f)) {
            qaWaitUntil = now;
            return;
        }
        Stop();
        if (now < qaWaitUntil)
            return;
        // Sub-step 1 waits for the delivery acknowledgement. After "ok" the next delivery waits 15
        // s to let progress arrive; after anything else it waits 3 s.
        if (qaSub == 1) {
            if (!BuildingRequestClient.AutomationAcknowledge(out BuildingClientRequest answer, out string reason))
                return;
            UnityEngine.Debug.Log(Tag + string.Format("qa_deliver_result request={0};reason={1};progress={2:F2};backpack=[{3}]", answer.Id, reason, target?.Progress, EquipmentPanel.BackpackSummary));
            qaSub = 0;
            qaWaitUntil = now + (reason == "ok" ? 15f : 3f);
            return;
        }
        if (BuildingRequestClient.HasOpenRecords) {
            BuildingRequestClient.AutomationAcknowledge(out _, out _);
            return;
        }
        // Aim at different spots of the site on successive tries.
        Vector3 siteUp = site.transform.up;
        Vector3 scale = site.transform.localScale;
        Vector3 point = site.transform.position + siteUp * (scale.y * 0.5f);
        int aim = qaAimTry % 5;
        if (scale.y > 1f) {
            float across = aim == 1 || aim == 3 ? 0.3f : aim != 0 ? -0.3f : 0f;
            point = site.transform.position + site.transform.right * (across * scale.x) + siteUp * ((aim <= 2 ? -0.2f : 0.2f) * scale.y);
        } else if (aim > 0) {
            float across = (aim == 1 || aim == 3 ? 0.35f : -0.35f) * scale.x;
            float along = (aim <= 2 ? 0.35f : -0.35f) * scale.z;
            point += site.transform.right * across + site.transform.forward * along;
        }
        Vector3 look = Vector3.ProjectOnPlane(point - position, up).normalized;
        if (look.sqrMagnitude > 0.1f) {
            LookRotation = Quaternion.LookRotation(look, up);
            if (input != null && input.CharacterCamera != null)
                input.CharacterCamera.PlanarDirection = look;
        }
        Camera camera = Camera.main;
        Vector3 screen = camera != null ? camera.WorldToScreenPoint(point) : Vector3.zero;
        if (camera == null || screen.z <= 0f || screen.x < 0f || screen.y < 0f || screen.x > Screen.width || screen.y > Screen.height) {
            qaWaitUntil = now + 0.5f;
            return;
        }
        ClickToBuild.AutomationAimScreen = screen;
        // The first pass only places the aim; the focus is checked on the next pass, 1 s later.
        if (qaSub != 3) {
            qaSub = 3;
            qaWaitUntil = now + 1f;
            return;
        }
        bool focused = TargetingOverlay.TryGetFocus(out TargetingOverlay.Focus focus);
        // The focus must be a building whose id is the current site. 40 misses fail the delivery
        // as not targetable.
        bool onSite = focused && focus.Kind == TargetingOverlay.FocusKind.Building && focus.Building != null && focus.Building.Id == qaSite;
        UnityEngine.Debug.Log(Tag + string.Format("qa_focus site={0};focused={1};kind={2};on_site={3};in_reach={4};", qaSite, focused, focused ? focus.Kind.ToString() : "none", onSite, focus.InReach)
            + string.Format("label={0};screen={1:F0},{2:F0};{3}", focused ? TargetingOverlay.DisplayName(focus) : "", screen.x, screen.y, QaSiteGeometry(site)));
        if (!onSite) {
            qaSub = 0;
            qaWaitUntil = now + 1f;
            if (++qaAimTry > 40)
                QaFail("deliver_site_not_targetable");
            return;
        }
        ClientScreenshotter.CaptureNow();
        bool used = ObjectInteractionMenu.UseDefault(focus);
        ClickToBuild.AutomationAimScreen = null;
        UnityEngine.Debug.Log(Tag + string.Format("qa_deliver_submitted site={0};via=focus_default_action;used={1};backpack=[{2}]", qaSite, used, EquipmentPanel.BackpackSummary));
        // When the default action was used, the next pass waits for its acknowledgement; otherwise
        // the aiming starts again.
        qaSub = used ? 1 : 0;
        qaWaitUntil = now + 1f;
    }

    /// <summary>
    /// Marks the QA build as passed. QaResult lists each completed module, each walk result and the
    /// backpack.
    /// </summary>
    void QaBuildCompleted(Vector3 position) {
        QaFinished = true;
        QaPassed = true;
        QaResult = "sites=" + string.Join(",", qaCompleted) + ";backpack=" + EquipmentPanel.BackpackSummary;
        UnityEngine.Debug.Log(Tag + "qa_build_completed " + QaResult + ";position=" + FloatingOriginWorld(position) + ";crafted_and_built=true");
    }

    /// <summary>
    /// Like Travel, but it logs each detour with the remaining distance. On arrival it resets the
    /// stuck tracking without stopping the bot, so callers decide whether to stop.
    /// </summary>
    bool QaApproach(Vector3 position, Vector3 up, float now, Vector3 point, float reach) {
        if (now < detourUntil) {
            Wander(position, up, now, 4f);
            return false;
        }
        if (IsStuck(position, now)) {
            UnityEngine.Debug.Log(Tag + string.Format("qa_approach_detour position={0};distance={1:F1}", FloatingOriginWorld(position), Vector3.ProjectOnPlane(point - position, up).magnitude));
            NewHeading(up, now);
            detourUntil = now + DetourSeconds;
            return false;
        }
        if (!Steer(position, up, point, reach))
            return false;
        lastProgressPosition = position;
        lastProgressAt = now;
        return true;
    }

    /// <summary>
    /// Aim statuses that come from the ground or from neighbours rather than from the aim itself.
    /// QaAttach moves to another side after repeated failures with one of these.
    /// </summary>
    static bool QaTerrainAimProblem(string aim) {
        return aim == "building_aim_side_unsupported"
            || aim == "building_aim_side_too_high"
            || aim == "building_aim_obstructed"
            || aim == "building_aim_no_ground"
            || aim == "building_aim_overlap"
            || aim == "building_aim_uneven";
    }

    /// <summary>
    /// For plain sides 0 to 3, returns the first side, starting at the nominal side plus
    /// qaSideShift, that is not yet taken on this host. For side 1 with "host:1" taken and shift 0,
    /// this gives side 2 and stores shift 1. If all four are taken, the nominal side is returned
    /// with shift 4.
    /// </summary>
    int QaEffectiveSide(QaTask task, Guid hostId) {
        if (task.Side < 0 || task.Side >= QaFromEntry)
            return task.Side;
        for (int shift = qaSideShift; shift < 4; shift++) {
            int side = (task.Side + shift) % 4;
            if (!qaTakenSides.Contains(hostId.ToString("N") + ":" + side)) {
                qaSideShift = shift;
                return side;
            }
        }
        qaSideShift = 4;
        return task.Side;
    }

    // ---------------------------------------------------------------
    // Attach a module to a finished host
    // ---------------------------------------------------------------

    void QaAttach(QaTask task, Vector3 position, Vector3 up, float now) {
        Stop();
        if (now < qaWaitUntil)
            return;
        Guid roleHost;
        // The host is the building recorded under the task's host role; without such a role it is
        // the current qaSite. Nothing happens until that host exists and is completed.
        if (!GoapClientView.TryGetBuilding(task.Host != null && qaRoles.TryGetValue(task.Host, out roleHost) ? roleHost : qaSite, out GameObject hostObject))
            return;
        GoapBuildingTarget host = hostObject.GetComponent<GoapBuildingTarget>();
        if (host == null || !host.Completed)
            return;
        // Sub-step 1 waits for the attach acknowledgement. Ten rejections fail the step. Blocked
        // answers move a plain side up to three times, and reachability answers choose a new
        // standing spot; either way aiming starts again after 1 s.
        if (qaSub == 1) {
            if (!BuildingRequestClient.AutomationAcknowledge(out BuildingClientRequest answer, out string reason))
                return;
            UnityEngine.Debug.Log(Tag + string.Format("qa_attach_result module={0};request={1};reason={2};site={3};at={4:F3},{5:F3},{6:F3};yaw={7:F3}", task.Key, answer.Id, reason, answer.Site, answer.X, answer.Y, answer.Z, answer.Yaw));
            if (reason != "ok") {
                if (++qaAttempts >= 10) {
                    ClickToBuild.AutomationLeaveBlueprintMode();
                    QaFail("attach_rejected module=" + task.Key + ";reason=" + reason);
                    return;
                }
                bool blocked = reason == "occupied" || reason.Contains("obstructed") || reason.Contains("overlap") || reason.Contains("terrain");
                if (blocked && task.Side >= 0 && task.Side < QaFromEntry && qaSideShift < 3) {
                    qaSideShift++;
                    UnityEngine.Debug.Log(Tag + string.Format("qa_attach_side_moved module={0};host={1};reason={2};shift={3}", task.Key, host.Id, reason, qaSideShift));
                } else if (reason == "construction_reachability_unavailable" || reason == "construction_unreachable") {
                    qaStandTry++;
                    qaStandSince = now;
                    UnityEngine.Debug.Log(Tag + string.Format("qa_attach_restand module={0};reason={1};try={2};position={3}", task.Key, reason, qaStandTry, FloatingOriginWorld(position)));
                }
                qaSub = 0;
                qaWaitUntil = now + 1f;
                return;
            }
            qaSub = 2;
            qaWaitUntil = now + 1f;
            return;
        }
        // Sub-step 2 waits for an unfinished module of this kind, owned by the local character and
        // in the host's building, to appear near the host. It then records its id, role and taken
        // side and advances.
        if (qaSub == 2) {
            if (!GoapClientView.TryFindBuilding(hostObject.transform.position, t => !t.Completed && t.WorksiteId == task.Key && t.OwnerPlayer == GameClient.LocalCharacterName && t.BuildingId == host.BuildingId, out GoapBuildingTarget placed))
                return;
            ClientScreenshotter.CaptureNow();
            ClickToBuild.AutomationLeaveBlueprintMode();
            UnityEngine.Debug.Log(Tag + string.Format("qa_attach_visible module={0};site={1};building={2};host={3};origin={4:F3},{5:F3},{6:F3};yaw={7:F3}", task.Key, placed.Id, placed.BuildingId, host.Id, placed.Origin.X, placed.Origin.Y, placed.Origin.Z, placed.Yaw));
            qaSite = placed.Id;
            if (task.Role != null)
                qaRoles[task.Role] = placed.Id;
            if (task.Side >= 0 && task.Side < QaFromEntry)
                qaTakenSides.Add(host.Id.ToString("N") + ":" + QaEffectiveSide(task, host.Id));
            NextQaTask(now);
            return;
        }
        if (BuildingRequestClient.HasOpenRecords) {
            BuildingRequestClient.AutomationAcknowledge(out _, out _);
            return;
        }
        Vector3 center = hostObject.transform.position;
        Vector3 hostUp = new Vector3((float)host.Up.X, (float)host.Up.Y, (float)host.Up.Z).normalized;
        Vector3 away = Vector3.ProjectOnPlane(position - center, up);
        if (away.sqrMagnitude < 0.01f)
            away = Vector3.ProjectOnPlane(hostObject.transform.forward, up);
        bool sided = task.Side != QaAnySide;
        int side = QaEffectiveSide(task, host.Id);
        Vector3 sideDirection = sided ? QaSideDirection(hostObject.transform, hostUp, side) : Vector3.zero;
        // Integer division makes the extra distance 0, 1.5, 1.5, 3, 3 and so on. Stand try 1
        // therefore stands 7 units out at -45° from the side direction.
        float extra = 1.5f * ((qaStandTry + 1) / 2);
        Vector3 stand = sided
            ? center + Quaternion.AngleAxis(qaStandTry % 2 == 0 ? 45f : -45f, hostUp) * sideDirection * (5.5f + extra)
            : center + away.normalized * (4.5f + extra);
        // The bot walks to the standing spot for up to 60 s from the step start or the last
        // re-stand, then aims from wherever it is.
        if (!QaApproach(position, up, now, stand, 1f) && now - Mathf.Max(qaStepStarted, qaStandSince) < 60f)
            return;
        Stop();
        if (!ClickToBuild.AutomationSelectComponent(task.Key)) {
            qaWaitUntil = now + 1f;
            return;
        }
        Vector3 top = hostObject.transform.position + hostUp * (hostObject.transform.localScale.y * 0.5f);
        Vector3 aimPoint;
        // Side modules aim 1.7 units (entry, foundation) or 1.5 units out from the host top along
        // the side. An unsided wall aims 1.5 units toward the bot, turning 90° every three aim
        // tries. Anything else aims at the top centre.
        if (sided)
            aimPoint = top + sideDirection * (task.Key == QaEntry || task.Key == QaBlueprint ? 1.7f : 1.5f);
        else if (task.Key == QaWall)
            aimPoint = top - Quaternion.AngleAxis(90f * (qaAimTry / 3 % 4), hostUp) * away.normalized * 1.5f;
        else
            aimPoint = top;
        Vector3 look = Vector3.ProjectOnPlane(aimPoint - position, up).normalized;
        if (look.sqrMagnitude > 0.1f) {
            LookRotation = Quaternion.LookRotation(look, up);
            if (input != null && input.CharacterCamera != null)
                input.CharacterCamera.PlanarDirection = look;
        }
        Camera camera = Camera.main;
        if (camera == null)
            return;
        Vector3 screen = camera.WorldToScreenPoint(aimPoint);
        // An off-screen aim point waits 0.5 s and logs every tenth occurrence. It also counts
        // toward the aim-try limit used by the wall rotation.
        if (screen.z <= 0f || screen.x < 0f || screen.y < 0f || screen.x > Screen.width || screen.y > Screen.height) {
            qaWaitUntil = now + 0.5f;
            if (++qaAimTry % 10 == 0)
                UnityEngine.Debug.Log(Tag + string.Format("qa_attach_aim_offscreen screen={0}", screen));
            return;
        }
        ClickToBuild.AutomationAimScreen = screen;
        // The first pass only sets the aim; the click follows 1.5 s later, once the preview has
        // had time to update.
        if (qaSub == 0) {
            qaSub = 3;
            qaWaitUntil = now + 1.5f;
            return;
        }
        ClientScreenshotter.CaptureNow();
        TargetingOverlay overlay = TargetingOverlay.Instance;
        if (overlay == null || overlay.Builder == null)
            return;
        bool submitted = overlay.Builder.AutomationClick(out string aimed, false);
        UnityEngine.Debug.Log(Tag + string.Format("qa_attach_click module={0};host={1};aim={2};submitted={3};screen={4:F0},{5:F0}", task.Key, host.Id, aimed, submitted, screen.x, screen.y));
        if (!submitted) {
            qaSub = 0;
            qaAimTry++;
            qaWaitUntil = now + 1f;
            // Every sixth failed click with a terrain-type aim status moves a plain side, up to
            // three times. Past 40 failed aims the step fails.
            if (task.Side >= 0 && task.Side < QaFromEntry && QaTerrainAimProblem(aimed) && qaAimTry % 6 == 0 && qaSideShift < 3) {
                qaSideShift++;
                UnityEngine.Debug.Log(Tag + string.Format("qa_attach_side_moved module={0};host={1};from={2};aim={3};shift={4}", task.Key, host.Id, side, aimed, qaSideShift));
                return;
            }
            if (qaAimTry > 40)
                QaFail("attach_no_socket aim=" + aimed);
            return;
        }
        qaSub = 1;
        qaWaitUntil = now + 1f;
    }

    /// <summary>
    /// Direction of a host side. Sides from QaFromEntry on count from the
    /// side facing the entry module.
    /// </summary>
    Vector3 QaSideDirection(Transform host, Vector3 hostUp, int side) {
        // Starts from the host's right axis flattened onto its up plane. For sides counted from
        // the entry, the start is whichever of the host's ±right or ±forward axes points most
        // directly at the entry module, and the result is then turned by 90° per side step.
        Vector3 direction = Vector3.ProjectOnPlane(host.right, hostUp);
        if (side >= QaFromEntry) {
            side -= QaFromEntry;
            if (qaRoles.TryGetValue("entry", out Guid entryId) && GoapClientView.TryGetBuilding(entryId, out GameObject entry)) {
                Vector3 toEntry = Vector3.ProjectOnPlane(entry.transform.position - host.position, hostUp);
                Vector3 right = direction.normalized;
                Vector3 forward = Vector3.Cross(right, hostUp).normalized;
                float alongRight = Vector3.Dot(toEntry, right);
                float alongForward = Vector3.Dot(toEntry, forward);
                direction = Mathf.Abs(alongRight) >= Mathf.Abs(alongForward) ? right * Mathf.Sign(alongRight) : forward * Mathf.Sign(alongForward);
            }
        }
        return (Quaternion.AngleAxis(90f * side, hostUp) * direction).normalized;
    }

    // ---------------------------------------------------------------
    // Walk: prove the built floor carries the player and walls block
    // ---------------------------------------------------------------

    void QaWalk(Vector3 position, Vector3 up, float now) {
        // Plans with an entry role run the entry walk (up the entry, onto the floor, against the
        // wall, back down). Other plans run the plain floor and wall walk.
        bool passed;
        string result;
        if (!(qaRoles.ContainsKey("entry") ? QaEntryWalkStep(position, up, now, out passed, out result) : QaWalkStep(position, up, now, out passed, out result)))
            return;
        if (!passed) {
            QaFail(result);
            return;
        }
        qaCompleted.Add(result);
        NextQaTask(now);
        if (qaIndex < QaSteps.Length)
            return;
        QaBuildCompleted(position);
    }

    /// <summary>
    /// True only when the role is recorded, its building is in view and it is completed; site is
    /// set whenever the component is found.
    /// </summary>
    bool QaRole(string role, out GoapBuildingTarget site) {
        site = null;
        if (qaRoles.TryGetValue(role, out Guid id) && GoapClientView.TryGetBuilding(id, out GameObject building)) {
            site = building.GetComponent<GoapBuildingTarget>();
            if (site != null)
                return site.Completed;
        }
        return false;
    }

    /// <summary>
    /// Returns false while the walk is in progress and true once a verdict is set. The stages are:
    /// stand 3 units outside the entry, walk onto the floor top, check the height, push toward the
    /// wall if one exists, walk back out, and check that the bot is below the foundation top.
    /// </summary>
    bool QaEntryWalkStep(Vector3 position, Vector3 up, float now, out bool passed, out string result) {
        passed = false;
        result = "";
        if (!QaRole("foundation", out GoapBuildingTarget foundation) || !QaRole("entry", out GoapBuildingTarget entry) || !QaRole("floor", out GoapBuildingTarget floor)) {
            Stop();
            return false;
        }
        Vector3 floorUp = new Vector3((float)floor.Up.X, (float)floor.Up.Y, (float)floor.Up.Z).normalized;
        Vector3 floorTop = floor.transform.position + floorUp * (floor.transform.localScale.y * 0.5f);
        Vector3 foundationTop = foundation.transform.position + floorUp * (foundation.transform.localScale.y * 0.5f);
        Vector3 outward = Vector3.ProjectOnPlane(entry.transform.position - foundation.transform.position, floorUp).normalized;
        Vector3 outside = entry.transform.position + outward * 3f;
        bool hasWall = QaRole("wall", out GoapBuildingTarget wall);
        bool hasDoor = QaRole("door", out GoapBuildingTarget door);
        switch (qaSub) {
            case 0:
                // The bot moves on to the next stage after 90 s even if it has not reached the
                // point, so the height checks decide the outcome.
                if (!Steer(position, up, outside, 1.2f) && now - qaStepStarted < 90f)
                    return false;
                Stop();
                UnityEngine.Debug.Log(Tag + string.Format("qa_entry_walk_start entry={0};height_above_foundation_top={1:F3}", entry.Id, Vector3.Dot(QaFeet(position, up) - foundationTop, floorUp)));
                qaSub = 1;
                qaStepStarted = now;
                return false;
            case 1:
                if (!Steer(position, up, floorTop, 0.5f) && now - qaStepStarted < 60f)
                    return false;
                Stop();
                qaSub = 2;
                qaWaitUntil = now + 4f;
                return false;
            case 2: {
                Stop();
                if (now < qaWaitUntil)
                    return false;
                float height = Vector3.Dot(QaFeet(position, up) - floorTop, floorUp);
                float lateral = Vector3.ProjectOnPlane(position - floorTop, floorUp).magnitude;
                // On the floor means within 1.9 units of the floor top's centre and with feet from
                // 0.15 below to 0.6 above the top. For example, feet 0.08 above and 1.2 to the
                // side pass.
                bool onFloor = lateral < 1.9f && height > -0.15f && height < 0.6f;
                ClientScreenshotter.CaptureNow();
                UnityEngine.Debug.Log(Tag + string.Format("qa_walk_on_floor site={0};via=entry;height_above_top={1:F3};lateral={2:F2};on_floor={3};door={4};position={5}", floor.Id, height, lateral, onFloor, hasDoor ? door.Id.ToString("D") : "none", FloatingOriginWorld(position)));
                if (!onFloor) {
                    result = string.Format("entry_walk_not_on_floor height={0:F3};lateral={1:F2}", height, lateral);
                    return true;
                }
                qaWalkEvidence = string.Format("entry_walk_up={0:D}:height={1:F3}", entry.Id, height) + (hasDoor ? string.Format(";door_passed={0:D}", door.Id) : "");
                qaSub = hasWall ? 3 : 4;
                qaStepStarted = now;
                return false;
            }
            case 3: {
                // The bot drives toward a point 3 units beyond the wall, away from the floor, for
                // 8 s. It counts as blocked when it is still on the floor side of the wall's
                // centre, where the signed distance is below 0.
                Vector3 through = Vector3.ProjectOnPlane(wall.transform.position - floorTop, floorUp).normalized;
                Steer(position, up, wall.transform.position + through * 3f, 0.2f);
                if (now - qaStepStarted < 8f)
                    return false;
                Stop();
                ClientScreenshotter.CaptureNow();
                float signedDistance = Vector3.Dot(position - wall.transform.position, through);
                bool blocked = signedDistance < 0f;
                UnityEngine.Debug.Log(Tag + string.Format("qa_walk_wall site={0};signed_distance_to_wall_centre={1:F3};blocked={2};position={3}", wall.Id, signedDistance, blocked, FloatingOriginWorld(position)));
                if (!blocked) {
                    result = qaWalkEvidence + string.Format(";wall_not_blocking={0:D}:signed={1:F3}", wall.Id, signedDistance);
                    return true;
                }
                qaWalkEvidence += string.Format(";wall_blocked={0:D}:signed={1:F3}", wall.Id, signedDistance);
                qaSub = 4;
                qaStepStarted = now;
                return false;
            }
            case 4:
                if (!Steer(position, up, outside, 1.2f) && now - qaStepStarted < 60f)
                    return false;
                Stop();
                qaSub = 5;
                qaWaitUntil = now + 3f;
                return false;
            default: {
                Stop();
                if (now < qaWaitUntil)
                    return false;
                float below = Vector3.Dot(foundationTop - QaFeet(position, up), floorUp);
                float fromCentre = Vector3.ProjectOnPlane(position - foundation.transform.position, floorUp).magnitude;
                // Down means the feet are more than 0.3 below the foundation top and the bot is
                // over 2.5 units from the foundation centre.
                bool down = below > 0.3f && fromCentre > 2.5f;
                ClientScreenshotter.CaptureNow();
                UnityEngine.Debug.Log(Tag + string.Format("qa_walk_down entry={0};below_foundation_top={1:F3};from_foundation_centre={2:F2};down={3};position={4}", entry.Id, below, fromCentre, down, FloatingOriginWorld(position)));
                passed = down;
                result = qaWalkEvidence + string.Format(";entry_walk_down={0}:below={1:F3}", down, below);
                return true;
            }
        }
    }

    /// <summary>
    /// Runs only the plain walk check against a floor already built, bounded by QaStepTimeout from
    /// the first tick, and discards open build requests before each step.
    /// </summary>
    void UpdateQaWalkProfile(Vector3 position, Vector3 up, float now) {
        if (QaFinished) {
            Stop();
            return;
        }
        if (qaInspectStarted < 0f) {
            qaInspectStarted = now;
            qaStepStarted = now;
            qaSub = 0;
        }
        if (now - qaInspectStarted > QaStepTimeout) {
            QaFail("qa_walk_timeout sub=" + qaSub);
            return;
        }
        if (BuildingRequestClient.HasOpenRecords) {
            Stop();
            BuildingRequestClient.AutomationAcknowledge(out _, out _);
            return;
        }
        if (!QaWalkStep(position, up, now, out bool passed, out string result))
            return;
        QaFinished = true;
        QaPassed = passed;
        QaResult = result;
        UnityEngine.Debug.Log(Tag + "qa_walk_profile " + result + ";passed=" + passed);
    }

    /// <summary>
    /// Returns the bottom of the character's capsule. With center.y 1 and height 2, that is the
    /// position itself.
    /// </summary>
    Vector3 QaFeet(Vector3 position, Vector3 up) {
        CapsuleCollider capsule = input != null && input.Character != null ? input.Character.Motor.Capsule : null;
        if (capsule != null)
            return position + up * (capsule.center.y - capsule.height * 0.5f);
        return position;
    }

    /// <summary>
    /// Finds the nearest completed floor owned by the local character and a completed wall of the
    /// same building. outward points from the floor top toward that wall, or from the floor toward
    /// the bot when there is none. Returns false while walking and true with a verdict.
    /// </summary>
    bool QaWalkStep(Vector3 position, Vector3 up, float now, out bool passed, out string result) {
        passed = false;
        result = "";
        string owner = GameClient.LocalCharacterName;
        GoapBuildingTarget floor;
        if (!GoapClientView.TryFindBuilding(position, t => t.Completed && t.WorksiteId == QaFloor && t.OwnerPlayer == owner, out floor)) {
            Stop();
            return false;
        }
        Vector3 floorUp = new Vector3((float)floor.Up.X, (float)floor.Up.Y, (float)floor.Up.Z).normalized;
        Vector3 floorTop = floor.transform.position + floorUp * (floor.transform.localScale.y * 0.5f);
        Vector3 outward = Vector3.ProjectOnPlane(position - floorTop, floorUp).normalized;
        bool hasWall = GoapClientView.TryFindBuilding(floorTop, t => t.Completed && t.WorksiteId == QaWall && t.OwnerPlayer == owner && t.BuildingId == floor.BuildingId, out GoapBuildingTarget wall);
        // signedDistance is negative while the bot is on the floor side of the wall's centre. It
        // is measured again each tick from the current position.
        if (hasWall)
            outward = -Vector3.ProjectOnPlane(floorTop - wall.transform.position, floorUp).normalized;
        float signedDistance = hasWall ? Vector3.Dot(position - wall.transform.position, outward) : 0f;
        Vector3 approach = Quaternion.AngleAxis(qaWalkTry == 0 ? 0f : qaWalkTry == 1 ? 90f : -90f, floorUp) * outward;
        switch (qaSub) {
            case 0:
                // The first approach starts 4.5 units from the floor top on the side away from the
                // wall. Retries turn the approach by +90° and then -90°.
                if (!Steer(position, up, floorTop - approach * 4.5f, 1.2f) && now - qaStepStarted < 90f)
                    return false;
                qaSub = 1;
                qaStepStarted = now;
                return false;
            case 1:
                // After 45 s without reaching the floor top, two more approach sides are tried.
                // After the third, the bot stops and the height check decides.
                if (!Steer(position, up, floorTop, 0.5f)) {
                    if (now - qaStepStarted < 45f)
                        return false;
                    if (qaWalkTry < 2) {
                        UnityEngine.Debug.Log(Tag + string.Format("qa_walk_side_blocked try={0};height_above_top={1:F3}", qaWalkTry, Vector3.Dot(QaFeet(position, up) - floorTop, floorUp)));
                        qaWalkTry++;
                        qaSub = 0;
                        qaStepStarted = now;
                        return false;
                    }
                }
                Stop();
                qaSub = 2;
                qaWaitUntil = now + 4f;
                return false;
            case 2: {
                Stop();
                if (now < qaWaitUntil)
                    return false;
                float height = Vector3.Dot(QaFeet(position, up) - floorTop, floorUp);
                float lateral = Vector3.ProjectOnPlane(position - floorTop, floorUp).magnitude;
                bool onFloor = lateral < 1.9f && height > -0.15f && height < 0.6f;
                ClientScreenshotter.CaptureNow();
                UnityEngine.Debug.Log(Tag + string.Format("qa_walk_on_floor site={0};height_above_top={1:F3};lateral={2:F2};on_floor={3};position={4}", floor.Id, height, lateral, onFloor, FloatingOriginWorld(position)));
                qaWalkEvidence = string.Format("walk_on_floor={0:D}:height={1:F3}", floor.Id, height);
                if (!onFloor) {
                    result = string.Format("walk_not_on_floor height={0:F3};lateral={1:F2}", height, lateral);
                    return true;
                }
                if (!hasWall) {
                    passed = true;
                    result = qaWalkEvidence + ";wall=none";
                    return true;
                }
                qaWalkInside = position;
                qaSub = 3;
                qaStepStarted = now;
                return false;
            }
            case 3: {
                // Drives toward a point 3 units beyond the wall for 8 s. The wall passes only if
                // the bot is still on the floor side of its centre.
                Steer(position, up, wall.transform.position + outward * 3f, 0.2f);
                if (now - qaStepStarted < 8f)
                    return false;
                Stop();
                ClientScreenshotter.CaptureNow();
                bool blocked = signedDistance < 0f;
                float heightAboveFloor = Vector3.Dot(QaFeet(position, up) - floorTop, floorUp);
                UnityEngine.Debug.Log(Tag + string.Format("qa_walk_wall site={0};signed_distance_to_wall_centre={1:F3};blocked={2};height_above_floor={3:F3};position={4}", wall.Id, signedDistance, blocked, heightAboveFloor, FloatingOriginWorld(position)));
                passed = blocked;
                result = qaWalkEvidence + string.Format(";wall_blocked={0}:{1:D}:signed={2:F3}", blocked, wall.Id, signedDistance);
                return true;
            }
            default:
                return false;
        }
    }

    // ---------------------------------------------------------------
    // Inspect: look at an owned finished module and check it is solid
    // ---------------------------------------------------------------

    void UpdateQaInspect(Vector3 position, Vector3 up, float now) {
        // Checks the nearest completed module owned by the local character from 6 units away. It
        // passes only if the collider is enabled, a downward ray hits the module's own collider,
        // the renderer is visible, and the module's centre is in the viewport.
        if (QaFinished) {
            Stop();
            return;
        }
        if (qaInspectStarted < 0f)
            qaInspectStarted = now;
        if (now - qaInspectStarted > QaStepTimeout) {
            QaFail("qa_inspect_timeout sub=" + qaSub);
            return;
        }
        if (BuildingRequestClient.HasOpenRecords) {
            Stop();
            BuildingRequestClient.AutomationAcknowledge(out _, out _);
            return;
        }
        string owner = GameClient.LocalCharacterName;
        if (!GoapClientView.TryFindBuilding(position, t => t.Completed && t.OwnerPlayer == owner && ConstructionModuleVisuals.IsReservedModuleId(t.WorksiteId), out GoapBuildingTarget site)) {
            Stop();
            return;
        }
        Transform siteTransform = site.transform;
        Vector3 center = siteTransform.position;
        Vector3 away = Vector3.ProjectOnPlane(position - center, up);
        if (away.sqrMagnitude < 0.01f)
            away = Vector3.ProjectOnPlane(siteTransform.forward, up);
        // The bot walks to a spot 6 units from the module on its own side, then waits 4 s facing
        // it before measuring.
        if (qaSub == 0 && !Steer(position, up, center + away.normalized * 6f, 1f))
            return;
        Stop();
        Vector3 look = Vector3.ProjectOnPlane(center - position, up).normalized;
        if (look.sqrMagnitude > 0.1f) {
            LookRotation = Quaternion.LookRotation(look, up);
            if (input != null && input.CharacterCamera != null)
                input.CharacterCamera.PlanarDirection = look;
        }
        if (qaSub == 0) {
            qaSub = 1;
            qaWaitUntil = now + 4f;
            return;
        }
        if (now < qaWaitUntil)
            return;
        Collider collider = siteTransform.GetComponent<Collider>();
        Renderer renderer = GoapClientView.ShownRenderer(siteTransform.gameObject);
        float half = siteTransform.localScale.y * 0.5f;
        // The ray starts 3 units above the module's top and reaches 3 units below it.
        bool hit = Physics.Raycast(center + up * (half + 3f), -up, out RaycastHit rayHit, 6f + half);
        bool hitSite = hit && rayHit.collider != null && rayHit.collider.transform == siteTransform;
        Camera camera = Camera.main;
        Vector3 viewport = camera != null ? camera.WorldToViewportPoint(center) : Vector3.zero;
        bool onScreen = camera != null && viewport.z > 0f && viewport.x > 0f && viewport.x < 1f && viewport.y > 0f && viewport.y < 1f;
        bool colliderEnabled = collider != null && collider.enabled;
        bool rendered = renderer != null && renderer.isVisible;
        ClientScreenshotter.CaptureNow();
        QaFinished = true;
        QaPassed = colliderEnabled && hitSite && rendered && onScreen;
        QaResult = string.Format("site={0};building={1};worksite={2};completed={3};", site.Id, site.BuildingId, site.WorksiteId, site.Completed)
            + string.Format("size={0:F2}x{1:F2}x{2:F2};collider={3};", siteTransform.localScale.x, siteTransform.localScale.y, siteTransform.localScale.z, colliderEnabled)
            + string.Format("raycast_hit_site={0};hit_distance={1:F2};rendered={2};", hitSite, hit ? rayHit.distance : -1f, rendered)
            + "visual=" + (renderer != null && renderer.gameObject != siteTransform.gameObject ? "model" : "fallback-cube") + ";"
            + string.Format("viewport={0:F2},{1:F2},{2:F1};backpack=[{3}]", viewport.x, viewport.y, viewport.z, EquipmentPanel.BackpackSummary);
        UnityEngine.Debug.Log(Tag + "qa_inspect " + QaResult + ";position=" + FloatingOriginWorld(position) + ";passed=" + QaPassed);
    }

    // ---------------------------------------------------------------
    // Settle: found a settlement at a campfire, fuel it, recruit a
    // resident and watch them walk over
    // ---------------------------------------------------------------

    void QaStep(string text) {
        // Stops recording at 400 lines, but logs every step to the console either way.
        string line = "qa_step " + text;
        if (settleLog.Count < 400)
            settleLog.Add(line);
        UnityEngine.Debug.Log(Tag + line);
    }

    /// <summary>
    /// Clears the aim override, records the reason in the step log, and ends the run through
    /// QaFail.
    /// </summary>
    void QaSettleFail(string reason) {
        ClickToBuild.AutomationAimScreen = null;
        if (settleLog.Count < 400)
            settleLog.Add("qa_failed " + reason);
        QaFail(reason);
    }

    /// <summary>
    /// Enters a settlement stage and resets the stage timer, the wait and the per-stage counters.
    /// It clears the aim override and logs the stage name in lower case.
    /// </summary>
    void SettleStage(QaSettleStage next, float now) {
        settleStage = next;
        settleStageStarted = now;
        settleWait = now;
        settleSub = 0;
        settleAimTries = 0;
        settleAttempts = 0;
        ClickToBuild.AutomationAimScreen = null;
        QaStep("stage " + next.ToString().ToLowerInvariant());
    }

    void UpdateQaSettle(Vector3 position, Vector3 up, float now) {
        if (QaFinished) {
            Stop();
            return;
        }
        // The backpack refresh is requested at most every 2 s, as in the build profile.
        if (now >= qaRefreshAt && EquipmentPanel.RequestRefresh()) {
            qaRefreshAt = now + 2f;
            qaLastRefresh = now;
        }
        // Setup, Materials and Observe have their own limits. ToSpot and Recruit may take 900 s
        // and every other stage 240 s, measured from the stage's start.
        if (settleStage != QaSettleStage.Observe && settleStage != QaSettleStage.Materials && settleStage != QaSettleStage.Setup) {
            float limit = settleStage == QaSettleStage.ToSpot || settleStage == QaSettleStage.Recruit ? 900f : 240f;
            if (now - settleStageStarted > limit) {
                QaSettleFail(string.Format("timeout stage={0};sub={1}", settleStage.ToString().ToLowerInvariant(), settleSub));
                return;
            }
        }
        // Once a recruit exists, its position is sampled on every tick, whatever stage is running.
        if (settleRecruitedId != null)
            QaSettleSample(now);
        switch (settleStage) {
            case QaSettleStage.Setup: QaSettleSetup(position, now); break;
            case QaSettleStage.Materials: QaSettleMaterials(position, up, now); break;
            case QaSettleStage.ToSpot: QaSettleToSpot(position, up, now); break;
            case QaSettleStage.Place: QaSettlePlace(position, up, now); break;
            case QaSettleStage.Found: QaSettleFound(position, up, now); break;
            case QaSettleStage.Fuel: QaSettleFuel(position, up, now); break;
            case QaSettleStage.Status: QaSettleStatus(position, up, now); break;
            case QaSettleStage.Recruit: QaSettleRecruit(position, up, now); break;
            case QaSettleStage.Observe: QaSettleObserve(position, up, now); break;
        }
    }

    void QaSettleSetup(Vector3 position, float now) {
        Stop();
        // Waits for a known backpack, the first client view of the world, and any -qaGeo teleport
        // before planning.
        if (EquipmentPanel.BackpackQuantity("Stone") < 0 || !GoapClientView.ViewReceived || !QaAtSite(now))
            return;
        if (QaFinished)
            return;
        // The materials plan is built from the backpack at this moment and replaces qaSteps, so
        // QaSteps returns it from now on.
        qaSteps = QaSettlePlan();
        QaStep(string.Format("start backpack=[{0}];position={1};plan_steps={2};", EquipmentPanel.BackpackSummary, FloatingOriginWorld(position), qaSteps.Length)
            + "observe_seconds=" + QaObserveSeconds().ToString("0", CultureInfo.InvariantCulture));
        // Stage and start time are set directly; NextQaTask then moves qaIndex from -1 to 0.
        settleStage = QaSettleStage.Materials;
        settleStageStarted = now;
        NextQaTask(now);
    }

    /// <summary>
    /// Skips the tool chain when an axe is equipped or carried, and always equips the axe. A
    /// campfire already carried needs only 1 Wood for fuel; otherwise 4 Wood and 4 Stone are
    /// gathered and a campfire kit crafted.
    /// </summary>
    QaTask[] QaSettlePlan() {
        List<QaTask> plan = new List<QaTask>();
        bool hasCampfire = EquipmentPanel.BackpackQuantity("Campfire") > 0;
        bool hasAxe = EquipmentPanel.HasEquippedItem("PrimitiveStoneAxe") || EquipmentPanel.BackpackQuantity("PrimitiveStoneAxe") > 0;
        if (!hasAxe) {
            plan.Add(new QaTask(QaKind.Gather, "Stone", "Stone", 4, "stone", "river_stone"));
            plan.Add(new QaTask(QaKind.Craft, "stone_blade_by_hand", "StoneBlade", 1));
            plan.Add(new QaTask(QaKind.Gather, "PlantFiber", "PlantFiber", 6, "bush"));
            plan.Add(new QaTask(QaKind.Gather, "Branch", "Branch", 2, "branch"));
            plan.Add(new QaTask(QaKind.Craft, "primitive_rope_by_hand", "PrimitiveRope", 1));
            plan.Add(new QaTask(QaKind.Craft, "primitive_rope_by_hand", "PrimitiveRope", 1));
            plan.Add(new QaTask(QaKind.Craft, "primitive_stone_axe_by_hand", "PrimitiveStoneAxe", 1));
        }
        plan.Add(new QaTask(QaKind.Equip, "main_hand", "PrimitiveStoneAxe", 1));
        plan.Add(new QaTask(QaKind.Gather, "Wood", "Wood", hasCampfire ? 1 : 4));
        if (!hasCampfire) {
            plan.Add(new QaTask(QaKind.Gather, "Stone", "Stone", 4, "stone", "river_stone"));
            plan.Add(new QaTask(QaKind.Craft, "campfire_kit_by_hand", "Campfire", 1));
        }
        return plan.ToArray();
    }

    /// <summary>
    /// Reads -qaObserveSeconds with the invariant culture, accepting only positive values. The
    /// default is 900 s.
    /// </summary>
    static float QaObserveSeconds() {
        string[] args = Environment.GetCommandLineArgs();
        for (int i = 0; i + 1 < args.Length; i++) {
            float value;
            if (string.Equals(args[i], "-qaObserveSeconds", StringComparison.OrdinalIgnoreCase) && float.TryParse(args[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value > 0f)
                return value;
        }
        return 900f;
    }

    /// <summary>
    /// Runs the materials plan with the build step handlers; any other task kind fails the run.
    /// Once the plan is done it logs the campfire and wood counts and moves to ToSpot.
    /// </summary>
    void QaSettleMaterials(Vector3 position, Vector3 up, float now) {
        if (qaIndex >= QaSteps.Length) {
            Stop();
            QaStep(string.Format("materials_ready campfire={0};wood={1};backpack=[{2}]", EquipmentPanel.BackpackQuantity("Campfire"), EquipmentPanel.BackpackQuantity("Wood"), EquipmentPanel.BackpackSummary));
            SettleStage(QaSettleStage.ToSpot, now);
            return;
        }
        QaTask task = QaSteps[qaIndex];
        // For 4 Wood the limit is 420 + 180 = 600 s.
        float timeout = task.Kind == QaKind.Gather ? QaStepTimeout + 45f * task.Amount : QaStepTimeout;
        if (now - qaStepStarted > timeout) {
            QaSettleFail(string.Format("timeout step={0}:{1}:{2};sub={3}", qaIndex, task.Kind, task.Key, qaSub));
            return;
        }
        switch (task.Kind) {
            case QaKind.Gather: QaGather(task, position, up, now); break;
            case QaKind.Craft: QaCraft(task, now); break;
            case QaKind.Equip: QaEquip(task, now); break;
            default: QaSettleFail("qa_settle_plan_invalid " + task.Kind); break;
        }
        // The gather, craft and equip handlers end a run through QaFail, which does not write to
        // settleLog, so the failure line is copied here once.
        if (QaFinished && settleLog.Count < 400 && !settleLog.Contains("qa_failed " + QaResult))
            settleLog.Add("qa_failed " + QaResult);
    }

    static Vector3 ToWorld(Vec3 v) {
        return new Vector3((float)v.X, (float)v.Y, (float)v.Z);
    }

    /// <summary>
    /// Nearest settlement to a world point, skipping the bot's own settlement and any without
    /// territory or residents.
    /// </summary>
    SettlementView QaNearestTown(Vector3 world) {
        SettlementView nearest = null;
        float best = float.MaxValue;
        foreach (SettlementView town in GoapClientView.Settlements) {
            if (town == null || town.TerritoryRadius <= 0f || town.Residents <= 0 || town.Id == settleId)
                continue;
            float distance = Vector3.Distance(ToWorld(town.Center), world);
            if (distance < best) {
                best = distance;
                nearest = town;
            }
        }
        return nearest;
    }

    /// <summary>
    /// Chooses a spot just outside the nearest town's territory, on the side facing the bot,
    /// travels there, and checks that no territory covers it. It records the campfires already
    /// present, then moves on to placement.
    /// </summary>
    void QaSettleToSpot(Vector3 position, Vector3 up, float now) {
        Vector3 world = FloatingOrigin.ToWorldVector3(position);
        if (settleTown == null) {
            settleTown = QaNearestTown(world);
            if (settleTown == null) {
                if (now - settleStageStarted > 60f) {
                    QaSettleFail("qa_no_start_town_visible");
                    return;
                }
                Stop();
                return;
            }
            Vector3 center = ToWorld(settleTown.Center);
            // radial is the town centre's direction from world zero. The spot's direction is the
            // bot's offset from the town, flattened onto the tangent plane, falling back to world
            // up and then world forward when too short. With radius 150 and no retries, the spot
            // lies 210 units from the centre along the surface.
            Vector3 radial = center.normalized;
            Vector3 direction = Vector3.ProjectOnPlane(world - center, radial);
            if (direction.sqrMagnitude < 1f)
                direction = Vector3.ProjectOnPlane(Vector3.up, radial);
            if (direction.sqrMagnitude < 0.01f)
                direction = Vector3.ProjectOnPlane(Vector3.forward, radial);
            settleSpot = QaArcPoint(center, direction.normalized, settleTown.TerritoryRadius + QaSettleSpotMargin + 20f * settleSpotTries);
            QaStep(string.Format("spot_selected town={0};town_id={1};town_radius={2:F0};", settleTown.Name, settleTown.Id, settleTown.TerritoryRadius)
                + string.Format("distance_to_centre={0:F0};distance_from_bot={1:F0};spot={2:F1}", Vector3.Distance(settleSpot, center), Vector3.Distance(settleSpot, world), settleSpot));
        }
        if (!Travel(position, up, now, FloatingOrigin.ToLocal(settleSpot)))
            return;
        Stop();
        // Landing inside any territory clears the town so a spot 20 units farther out is chosen.
        // The fourth time this happens, the run fails.
        SettlementView territory = GoapClientView.TerritoryAt(world);
        float toCentre = Vector3.Distance(world, ToWorld(settleTown.Center));
        float outsideEdge = toCentre - settleTown.TerritoryRadius;
        if (territory != null) {
            QaStep(string.Format("spot_inside_territory owner={0};outside_edge={1:F0}", territory.Name, outsideEdge));
            if (++settleSpotTries > 3) {
                QaSettleFail("qa_spot_inside_territory " + territory.Name);
                return;
            }
            settleTown = null;
            return;
        }
        QaStep(string.Format("spot_reached town={0};distance_to_centre={1:F0};outside_edge={2:F0};territory=none;position={3}", settleTown.Name, toCentre, outsideEdge, FloatingOriginWorld(position)));
        // Campfires present now are remembered so that QaSettlePlace can tell the new one apart.
        settleKnownFires.Clear();
        foreach (WorldEntityComponent entity in FindObjectsOfType<WorldEntityComponent>())
            if (entity.AssetKey == "designer_campfire")
                settleKnownFires.Add(entity.Id);
        SettleStage(QaSettleStage.Place, now);
    }

    /// <summary>
    /// Rotates origin about world zero by distance divided by radius radians, toward direction; the
    /// same rule PointFrom uses for a bearing.
    /// </summary>
    static Vector3 QaArcPoint(Vector3 origin, Vector3 direction, float distance) {
        Vector3 axis = Vector3.Cross(origin.normalized, direction);
        return Quaternion.AngleAxis(distance / Mathf.Max(1f, origin.magnitude) * Mathf.Rad2Deg, axis) * origin;
    }

    /// <summary>
    /// Turns the character and camera toward a point and sets the aim override to its screen
    /// position. Returns false, leaving the override as it was, when there is no camera or the
    /// point is behind the camera or off-screen.
    /// </summary>
    bool QaSettleAim(Vector3 localPoint, Vector3 position, Vector3 up) {
        Vector3 look = Vector3.ProjectOnPlane(localPoint - position, up).normalized;
        if (look.sqrMagnitude > 0.1f) {
            LookRotation = Quaternion.LookRotation(look, up);
            if (input != null && input.CharacterCamera != null)
                input.CharacterCamera.PlanarDirection = look;
        }
        Camera camera = Camera.main;
        if (camera == null)
            return false;
        Vector3 screen = camera.WorldToScreenPoint(localPoint);
        if (screen.z <= 0f || screen.x < 0f || screen.y < 0f || screen.x > Screen.width || screen.y > Screen.height)
            return false;
        ClickToBuild.AutomationAimScreen = screen;
        return true;
    }

    /// <summary>
    /// Tries 16 ground probes: 8 directions 45° apart, first at 3.5 units, then at 5. A probe
    /// succeeds when a downward ray hits a collider named with the "TerrainCollider_" prefix,
    /// within 6 units and in sight. settlePlaceProbe persists, so each call continues from the next
    /// probe.
    /// </summary>
    bool QaSettleGroundPoint(Vector3 position, Vector3 up, out Vector3 point) {
        Vector3 forward = Vector3.ProjectOnPlane(input.Character.Motor.CharacterForward, up).normalized;
        if (forward.sqrMagnitude < 0.1f)
            forward = Vector3.Cross(up, Vector3.right).normalized;
        for (int i = 0; i < 16; i++) {
            int probe = settlePlaceProbe++ % 16;
            Vector3 direction = Quaternion.AngleAxis(probe % 8 * 45f, up) * forward;
            RaycastHit hit;
            if (Physics.Raycast(position + direction * (3.5f + probe / 8 * 1.5f) + up * 5f, -up, out hit, 20f)
                && hit.collider.name.StartsWith("TerrainCollider_", StringComparison.Ordinal)
                && Vector3.Distance(position, hit.point) <= 6f
                && ClickToBuild.IsInSight(position, hit.point, 0.6f)) {
                point = hit.point;
                return true;
            }
        }
        point = default(Vector3);
        return false;
    }

    /// <summary>
    /// Places the campfire in four sub-steps: find and aim at free ground, start crafted placement,
    /// check that the placement ray lands on the chosen point and click, then wait for a new
    /// campfire entity there.
    /// </summary>
    void QaSettlePlace(Vector3 position, Vector3 up, float now) {
        Stop();
        if (now < settleWait)
            return;
        switch (settleSub) {
            case 0:
                if (settleAttempts >= 6) {
                    QaSettleFail("campfire_placement_failed_6x");
                    return;
                }
                if (EquipmentPanel.BackpackQuantity("Campfire") <= 0) {
                    QaSettleFail("campfire_item_missing backpack=[" + EquipmentPanel.BackpackSummary + "]");
                    return;
                }
                // After more than 40 failures to find or aim at ground, the run fails; until then
                // the bot retries every 0.5 s.
                if (!QaSettleGroundPoint(position, up, out settlePlacePoint) || !QaSettleAim(settlePlacePoint + up * 0.05f, position, up)) {
                    if (++settleAimTries > 40)
                        QaSettleFail("campfire_no_free_ground");
                    settleWait = now + 0.5f;
                    return;
                }
                settleSub = 1;
                settleWait = now + 0.6f;
                return;
            case 1:
                if (!ClickToBuild.StartCraftedPlacement("Campfire")) {
                    QaSettleFail("campfire_placement_unavailable");
                    return;
                }
                settleSub = 2;
                settleWait = now + 0.6f;
                return;
            case 2:
                QaSettleAim(settlePlacePoint + up * 0.05f, position, up);
                // The click is sent only if the placement ray hits a solid surface within 1.5
                // units of the chosen point. A miss counts as an attempt, and six attempts fail
                // the run.
                if (ClickToBuild.Active == null || !ClickToBuild.Active.TryRaycastFromCamera(out RaycastHit hit) || hit.collider.isTrigger || Vector3.Distance(hit.point, settlePlacePoint) > 1.5f) {
                    settleAttempts++;
                    QaStep(string.Format("campfire_aim_miss attempt={0}", settleAttempts));
                    settleSub = 0;
                    settleWait = now + 0.5f;
                    return;
                }
                settleWaitBaseline = EquipmentPanel.BackpackQuantity("Campfire");
                // The actual hit point replaces the chosen point, so the search for the new
                // campfire is centred where the click landed.
                settlePlacePoint = hit.point;
                ClickToBuild.Active.RequestBuild(hit);
                ClickToBuild.AutomationAimScreen = null;
                settleAttempts++;
                QaStep(string.Format("campfire_place_click via=crafted_placement;attempt={0};surface={1};point={2};", settleAttempts, hit.collider.name, FloatingOriginWorld(hit.point))
                    + string.Format("distance={0:F2};pending={1}", Vector3.Distance(position, hit.point), ClickToBuild.CraftedPlacementActive));
                ClientScreenshotter.CaptureNow();
                settleSub = 3;
                settleWait = now + 0.5f;
                settleSubStarted = now;
                return;
            default:
                // A campfire counts as the bot's own if it was not known before and lies within 2
                // units of the click point. After 25 s without one, placement starts over.
                foreach (WorldEntityComponent entity in FindObjectsOfType<WorldEntityComponent>()) {
                    if (entity.AssetKey != "designer_campfire" || settleKnownFires.Contains(entity.Id) || Vector3.Distance(entity.transform.position, settlePlacePoint) > 2f)
                        continue;
                    settleFire = entity.Id;
                    settleFireEntity = entity;
                    settleFireWorld = FloatingOrigin.ToWorldVector3(entity.transform.position);
                    QaStep(string.Format("campfire_placed campfire={0};at={1:F1};campfire_items_before={2};", settleFire, settleFireWorld, settleWaitBaseline)
                        + "territory=" + (GoapClientView.TerritoryAt(settleFireWorld)?.Name ?? "none"));
                    SettleStage(QaSettleStage.Found, now);
                    return;
                }
                if (now - settleSubStarted > 25f) {
                    QaStep(string.Format("campfire_not_confirmed attempt={0};campfire_items={1}", settleAttempts, EquipmentPanel.BackpackQuantity("Campfire")));
                    settleSub = 0;
                }
                settleWait = now + 0.5f;
                return;
        }
    }

    /// <summary>
    /// Returns the cached campfire component, searching the scene by settleFire only while the
    /// cache is empty.
    /// </summary>
    WorldEntityComponent QaSettleFireEntity() {
        if (settleFireEntity != null)
            return settleFireEntity;
        foreach (WorldEntityComponent entity in FindObjectsOfType<WorldEntityComponent>()) {
            if (entity.Id == settleFire) {
                settleFireEntity = entity;
                break;
            }
        }
        return settleFireEntity;
    }

    /// <summary>
    /// Walks to within 3 units of the campfire, aims at a point just above it, checks that the
    /// focus is on that campfire, and runs the named menu action. Returns true only on the tick the
    /// action is executed; a refused action fails the run.
    /// </summary>
    bool QaSettleCampfireAction(string action, Vector3 position, Vector3 up, float now) {
        WorldEntityComponent fire = QaSettleFireEntity();
        Vector3 point = fire != null ? fire.transform.position : FloatingOrigin.ToLocal(settleFireWorld);
        // While walking, the aim sub-step goes back to 0, so every arrival aims again before
        // checking focus.
        if (!Steer(position, up, point, QaSettleFireApproach)) {
            settleSub = 0;
            return false;
        }
        Stop();
        if (fire == null || now < settleWait)
            return false;
        if (settleSub == 0) {
            if (!QaSettleAim(point + fire.transform.up * 0.25f, position, up)) {
                settleWait = now + 0.5f;
                return false;
            }
            settleSub = 1;
            settleWait = now + 0.6f;
            return false;
        }
        bool onFire = TargetingOverlay.TryGetFocus(out TargetingOverlay.Focus focus) && focus.Kind == TargetingOverlay.FocusKind.Entity && focus.Entity != null && focus.Entity.Id == settleFire;
        if (!onFire) {
            settleSub = 0;
            settleWait = now + 0.5f;
            if (++settleAimTries > 40)
                QaSettleFail("campfire_not_targetable action=" + action);
            return false;
        }
        bool executed = ObjectInteractionMenu.AutomationExecute(focus, action, out string why);
        ClickToBuild.AutomationAimScreen = null;
        settleSub = 0;
        if (!executed) {
            QaSettleFail("menu_action_refused action=" + action + ";why=" + why);
            return false;
        }
        // The inbox is emptied right after the action, so the replies read next are those that
        // follow it.
        settleInbox.Clear();
        return true;
    }

    /// <summary>
    /// Removes and returns the first reply whose key is not a status or resident update, together
    /// with its fields. Returns null when there is none.
    /// </summary>
    string QaSettleTakeReply(out Dictionary<string, string> fields) {
        for (int i = 0; i < settleInbox.Count; i++) {
            if (QaSettleStatusKeys.Contains(settleInbox[i].Key))
                continue;
            fields = settleInbox[i].Value;
            string key = settleInbox[i].Key;
            settleInbox.RemoveAt(i);
            return key;
        }
        fields = null;
        return null;
    }

    /// <summary>
    /// Submits the found action on the campfire, then waits up to QaSettleReplyTimeout for a
    /// non-status reply. Only "settlement_founded" passes, and the settlement id and name are taken
    /// from its fields.
    /// </summary>
    void QaSettleFound(Vector3 position, Vector3 up, float now) {
        if (settleSub < 10) {
            if (!QaSettleCampfireAction("found_settlement", position, up, now))
                return;
            QaStep(string.Format("found_submitted via=menu:found_settlement;campfire={0};request={1}", settleFire, SettlementPanel.AutomationRequestId("found:" + settleFire)));
            settleSub = 10;
            settleSubStarted = now;
            return;
        }
        string key = QaSettleTakeReply(out Dictionary<string, string> fields);
        if (key == null) {
            if (now - settleSubStarted > QaSettleReplyTimeout)
                QaSettleFail("found_no_answer");
            return;
        }
        if (key != "settlement_founded") {
            QaSettleFail("found_rejected " + key);
            return;
        }
        fields.TryGetValue("settlement", out string settlement);
        // If the field is missing or malformed, Guid.TryParse leaves settleId empty. Status
        // replies then never match, and the status stage times out.
        Guid.TryParse(settlement, out settleId);
        fields.TryGetValue("name", out settleName);
        QaStep(string.Format("settlement_founded settlement={0};name={1};radius={2};campfire={3}", settleId, settleName, fields.TryGetValue("radius", out string radius) ? radius : "", settleFire));
        settleWoodBefore = EquipmentPanel.BackpackQuantity("Wood");
        SettleStage(QaSettleStage.Fuel, now);
    }

    /// <summary>
    /// Submits the fuel action (sub-steps below 10), waits for "settlement_fueled" (sub-step 10),
    /// then waits up to 20 s for the backpack wood count to drop below the count taken at
    /// submission.
    /// </summary>
    void QaSettleFuel(Vector3 position, Vector3 up, float now) {
        if (settleSub < 10) {
            if (EquipmentPanel.BackpackQuantity("Wood") < 1) {
                QaSettleFail("fuel_wood_missing backpack=[" + EquipmentPanel.BackpackSummary + "]");
                return;
            }
            if (!QaSettleCampfireAction("settlement_fuel", position, up, now))
                return;
            // The wood count is taken again right after submission, as the baseline for the
            // consumption check.
            settleWoodBefore = EquipmentPanel.BackpackQuantity("Wood");
            QaStep(string.Format("fuel_submitted via=menu:settlement_fuel;campfire={0};wood_before={1};request={2}", settleFire, settleWoodBefore, SettlementPanel.AutomationRequestId("fuel:" + settleFire)));
            settleSub = 10;
            settleSubStarted = now;
            return;
        }
        if (settleSub == 10) {
            string key = QaSettleTakeReply(out Dictionary<string, string> fields);
            if (key == null) {
                if (now - settleSubStarted > QaSettleReplyTimeout)
                    QaSettleFail("fuel_no_answer");
                return;
            }
            if (key != "settlement_fueled") {
                QaSettleFail("fuel_rejected " + key);
                return;
            }
            QaStep("settlement_fueled item=" + (fields.TryGetValue("item", out string item) ? item : "") + ";quantity=" + (fields.TryGetValue("quantity", out string quantity) ? quantity : ""));
            settleSub = 11;
            settleSubStarted = now;
            return;
        }
        int wood = EquipmentPanel.BackpackQuantity("Wood");
        if (wood < settleWoodBefore) {
            QaStep(string.Format("fuel_consumed wood_before={0};wood_after={1}", settleWoodBefore, wood));
            SettleStage(QaSettleStage.Status, now);
            return;
        }
        if (now - settleSubStarted > 20f)
            QaSettleFail(string.Format("fuel_not_consumed wood_before={0};wood_after={1}", settleWoodBefore, wood));
    }

    /// <summary>
    /// Requests the settlement status and waits up to the reply timeout for a status reply about
    /// this settlement. Recruitment starts only when its upkeep reason is active or low.
    /// </summary>
    void QaSettleStatus(Vector3 position, Vector3 up, float now) {
        if (settleSub < 10) {
            settleStatusSeen = false;
            if (!QaSettleCampfireAction("settlement_status", position, up, now))
                return;
            QaStep("status_submitted via=menu:settlement_status");
            settleSub = 10;
            settleSubStarted = now;
            return;
        }
        if (!settleStatusSeen) {
            if (now - settleSubStarted > QaSettleReplyTimeout)
                QaSettleFail("status_no_answer_for_settlement");
            return;
        }
        if (settleUpkeep != "settlement_upkeep_active" && settleUpkeep != "settlement_upkeep_low") {
            QaSettleFail("status_upkeep_not_paid " + settleUpkeep);
            return;
        }
        SettleStage(QaSettleStage.Recruit, now);
    }

    /// <summary>
    /// Parses a reply into a key and fields with ServerReplyKeys and keeps it in the inbox. Status
    /// replies for this settlement also set settleStatusSeen and the upkeep reason. Resident
    /// replies are logged, and for the recruit they update the relocation state.
    /// </summary>
    void QaSettleObserveReply(string reply) {
        if (Profile != "qasettle" || !ServerReplyKeys.TryParse(reply, out string key, out Dictionary<string, string> fields))
            return;
        if (settleInbox.Count < 64)
            settleInbox.Add(new KeyValuePair<string, Dictionary<string, string>>(key, fields));
        if (key == "settlement_status") {
            // Any status reply sets settleStatusCurrent, even one for another settlement, so
            // resident lines that follow are kept only when they belong to the bot's settlement.
            settleStatusCurrent = fields.TryGetValue("settlement", out string settlement) && Guid.TryParse(settlement, out Guid current) ? current : Guid.Empty;
            if (settleStatusCurrent != settleId || settleId == Guid.Empty)
                return;
            settleStatusSeen = true;
            fields.TryGetValue("reason", out settleUpkeep);
            QaStep(string.Format("settlement_status settlement={0};upkeep={1};hours={2};residents={3};", settleId, settleUpkeep, Field(fields, "hours"), Field(fields, "residents"))
                + "centres=" + Field(fields, "centres") + ";radius=" + Field(fields, "radius") + ";claim=status_only");
            return;
        }
        if ((key == "settlement_resident" || key == "settlement_resident_waiting") && settleStatusCurrent == settleId && settleId != Guid.Empty) {
            string resident = Field(fields, "resident");
            string reason = Field(fields, "reason");
            bool isRecruit = settleRecruitedName != null && resident == settleRecruitedName;
            if (isRecruit)
                settleRecruitState = key == "settlement_resident_waiting" ? "waiting:" + reason : reason;
            QaStep(string.Format("settlement_resident resident={0};state={1};reason={2};recruit={3};", resident, key == "settlement_resident_waiting" ? "waiting" : "relocating", reason, isRecruit)
                + "npc_distance_to_centre=" + (settleLastDistance >= 0f ? settleLastDistance.ToString("F1", CultureInfo.InvariantCulture) : "not_visible"));
        }
    }

    /// <summary>
    /// Returns the named field, or an empty string when it is absent.
    /// </summary>
    static string Field(Dictionary<string, string> fields, string name) {
        string value;
        return fields.TryGetValue(name, out value) ? value : "";
    }

    /// <summary>
    /// Finds a non-player NPC by id among the current scene objects; null when it is not loaded.
    /// </summary>
    NpcTarget QaSettleFindNpc(string id) {
        foreach (NpcTarget npc in FindObjectsOfType<NpcTarget>())
            if (npc != null && !npc.IsPlayer && npc.Id == id)
                return npc;
        return null;
    }

    /// <summary>
    /// Nearest non-player NPC to the bot whose id parses as a Guid, has not been asked and is not
    /// marked unreachable, and whose world position lies inside the start town's territory radius.
    /// </summary>
    NpcTarget QaSettleNextCandidate(Vector3 position) {
        Vector3 center = ToWorld(settleTown.Center);
        NpcTarget nearest = null;
        float best = float.MaxValue;
        foreach (NpcTarget npc in FindObjectsOfType<NpcTarget>()) {
            if (npc == null || npc.IsPlayer || !Guid.TryParse(npc.Id, out _) || settleAsked.Contains(npc.Id) || settleUnreachable.Contains(npc.Id))
                continue;
            if (Vector3.Distance(FloatingOrigin.ToWorldVector3(npc.transform.position), center) > settleTown.TerritoryRadius)
                continue;
            float distance = Vector3.Distance(npc.transform.position, position);
            if (distance < best) {
                best = distance;
                nearest = npc;
            }
        }
        return nearest;
    }

    /// <summary>
    /// Recruits one NPC. The sub-steps are: pick a candidate, walk to it, aim, check focus and run
    /// the recruit action, optionally send it a second time, then read the replies.
    /// </summary>
    void QaSettleRecruit(Vector3 position, Vector3 up, float now) {
        switch (settleSub) {
            case 0:
                if (settleAsked.Count >= QaSettleMaxCandidates) {
                    QaSettleFail(string.Format("recruit_no_eligible_npc asked={0}", settleAsked.Count));
                    return;
                }
                if (settleUnreachable.Count >= 16) {
                    QaSettleFail(string.Format("recruit_candidates_unreachable count={0}", settleUnreachable.Count));
                    return;
                }
                settleNpc = QaSettleNextCandidate(position);
                if (settleNpc == null) {
                    // With no candidate in view, the bot travels toward the town centre to bring
                    // more NPCs into range.
                    Travel(position, up, now, FloatingOrigin.ToLocal(ToWorld(settleTown.Center)));
                    return;
                }
                settleNpcId = settleNpc.Id;
                settleNpcName = settleNpc.DisplayName;
                settleSubStarted = now;
                phaseStartedAt = now;
                lastProgressPosition = position;
                lastProgressAt = now;
                QaStep(string.Format("recruit_candidate npc={0};name={1};index={2};distance={3:F1}", settleNpcId, settleNpcName, settleAsked.Count + 1, Vector3.Distance(settleNpc.transform.position, position)));
                settleSub = 1;
                return;
            case 1:
                if (settleNpc == null)
                    settleNpc = QaSettleFindNpc(settleNpcId);
                // A candidate that disappears, or is not reached within 120 s, is marked
                // unreachable and the next one is picked.
                if (settleNpc == null || now - settleSubStarted > 120f) {
                    QaStep(string.Format("recruit_candidate_lost npc={0};visible={1}", settleNpcId, settleNpc != null));
                    settleUnreachable.Add(settleNpcId);
                    settleSub = 0;
                    return;
                }
                if (IsStuck(position, now)) {
                    NewHeading(up, now);
                    detourUntil = now + DetourSeconds;
                }
                if (now < detourUntil) {
                    Wander(position, up, now, 4f);
                    return;
                }
                if (!Steer(position, up, settleNpc.transform.position, QaSettleNpcApproach))
                    return;
                Stop();
                settleSub = 2;
                settleAimTries = 0;
                return;
            case 2: {
                Stop();
                if (now < settleWait)
                    return;
                if (settleNpc == null) {
                    settleSub = 1;
                    return;
                }
                // The NPC may walk away while being aimed at. Beyond 6 units the bot goes back to
                // following it.
                if (Vector3.Distance(settleNpc.transform.position, position) > 6f) {
                    settleSub = 1;
                    return;
                }
                Vector3 aimPoint = settleNpc.Capsule != null ? settleNpc.Capsule.bounds.center : settleNpc.transform.position + up;
                if (!QaSettleAim(aimPoint, position, up)) {
                    settleWait = now + 0.3f;
                    return;
                }
                settleSub = 3;
                settleWait = now + 0.4f;
                return;
            }
            case 3: {
                Stop();
                if (now < settleWait)
                    return;
                bool onNpc = TargetingOverlay.TryGetFocus(out TargetingOverlay.Focus focus) && focus.Kind == TargetingOverlay.FocusKind.Npc && focus.Npc != null && focus.Npc.Id == settleNpcId;
                if (!onNpc) {
                    settleSub = 2;
                    // After more than 40 focus misses the candidate is marked unreachable.
                    if (++settleAimTries > 40) {
                        QaStep("recruit_candidate_not_targetable npc=" + settleNpcId);
                        settleUnreachable.Add(settleNpcId);
                        settleSub = 0;
                    }
                    return;
                }
                if (!ObjectInteractionMenu.AutomationExecute(focus, "recruit", out string why)) {
                    QaStep("recruit_menu_refused npc=" + settleNpcId + ";why=" + why);
                    settleSub = 1;
                    return;
                }
                settleAsked.Add(settleNpcId);
                settleInbox.Clear();
                settleRecruitReplies.Clear();
                settleRequest = SettlementPanel.AutomationRequestId("recruit:" + settleNpcId);
                settleRequestSecond = null;
                // Until one successful recruit has proven it, the recruit action is sent twice so
                // the two request ids can be compared.
                settleDuplicate = !settleIdempotencyProven;
                QaStep(string.Format("recruit_submitted via=menu:recruit;npc={0};name={1};request={2};duplicate_planned={3}", settleNpcId, settleNpcName, settleRequest, settleDuplicate));
                settleSub = settleDuplicate ? 4 : 5;
                settleSubStarted = now;
                settleWait = now + 0.3f;
                return;
            }
            case 4: {
                Stop();
                if (now < settleWait)
                    return;
                // The second action needs the same NPC still in focus. If it cannot be sent, only
                // one reply is expected.
                if (!TargetingOverlay.TryGetFocus(out TargetingOverlay.Focus focus) || focus.Kind != TargetingOverlay.FocusKind.Npc || focus.Npc == null || focus.Npc.Id != settleNpcId || !ObjectInteractionMenu.AutomationExecute(focus, "recruit", out _)) {
                    QaStep("recruit_duplicate_not_sent npc=" + settleNpcId);
                    settleDuplicate = false;
                    settleSub = 5;
                    return;
                }
                settleRequestSecond = SettlementPanel.AutomationRequestId("recruit:" + settleNpcId);
                QaStep(string.Format("recruit_duplicate_submitted npc={0};request={1};same_request={2}", settleNpcId, settleRequestSecond, settleRequestSecond == settleRequest));
                // A second request id that differs from the first fails the run, since the request
                // id for the same NPC is expected to repeat.
                if (settleRequestSecond != settleRequest) {
                    QaSettleFail("recruit_duplicate_new_request_id");
                    return;
                }
                settleSub = 5;
                return;
            }
            default: {
                Stop();
                ClickToBuild.AutomationAimScreen = null;
                // Waits up to QaSettleReplyTimeout for one reply, or two when the duplicate was
                // sent, and judges by the first one. A timeout with at least one reply is judged
                // on what arrived.
                int expected = settleDuplicate ? 2 : 1;
                string key;
                while (settleRecruitReplies.Count < expected && (key = QaSettleTakeReply(out Dictionary<string, string> fields)) != null) {
                    settleRecruitReplies.Add(key);
                    QaStep(string.Format("recruit_reply index={0};npc={1};request={2};key={3};", settleRecruitReplies.Count, settleNpcId, settleRequest, key)
                        + "settlement=" + Field(fields, "settlement") + ";name=" + Field(fields, "name"));
                }
                bool timedOut = now - settleSubStarted > QaSettleReplyTimeout;
                if (settleRecruitReplies.Count < expected && !timedOut)
                    return;
                if (settleRecruitReplies.Count == 0) {
                    QaSettleFail("recruit_no_answer npc=" + settleNpcId);
                    return;
                }
                string first = settleRecruitReplies[0];
                if (settleDuplicate) {
                    string second = settleRecruitReplies.Count > 1 ? settleRecruitReplies[1] : "none";
                    QaStep("recruit_idempotency npc=" + settleNpcId + ";request=" + settleRequest + ";first=" + first + ";second=" + second);
                    if (first == "settlement_recruited")
                        settleIdempotencyProven = true;
                }
                // A successful recruit starts observation with its deadline and the first status
                // request 5 s later.
                if (first == "settlement_recruited") {
                    settleRecruitedId = settleNpcId;
                    settleRecruitedName = settleNpcName;
                    QaStep(string.Format("recruited npc={0};name={1};settlement={2};request={3}", settleRecruitedId, settleRecruitedName, settleId, settleRequest));
                    SettleStage(QaSettleStage.Observe, now);
                    settleObserveUntil = now + QaObserveSeconds();
                    settleNextStatus = now + 5f;
                    return;
                }
                if (first == "settlement_recruit_choice" || first == "settlement_recruit_choose") {
                    QaSettleFail("recruit_unexpected_choice npc=" + settleNpcId);
                    return;
                }
                QaStep("recruit_reject " + first);
                // Any other answer counts as a refusal, and the next candidate is picked until the
                // ask limit is reached.
                if (settleAsked.Count >= QaSettleMaxCandidates) {
                    QaSettleFail(string.Format("recruit_no_eligible_npc asked={0};last={1}", settleAsked.Count, first));
                    return;
                }
                settleSub = 0;
                return;
            }
        }
    }

    /// <summary>
    /// Every 2 s, measures the recruit's distance to the campfire and updates the first, minimum
    /// and last distances. A step over QaSettleMaxJump between two visible samples at most 5 s
    /// apart fails the run; a longer gap while out of view is not checked. For example, 30 units in
    /// 2 s fails.
    /// </summary>
    void QaSettleSample(float now) {
        if (now < settleNextSample)
            return;
        settleNextSample = now + QaSettleSampleInterval;
        settleSamples++;
        if (settleNpc == null || settleNpc.Id != settleRecruitedId)
            settleNpc = QaSettleFindNpc(settleRecruitedId);
        if (settleNpc == null) {
            // An NPC out of view sets the last distance to -1, which status lines report as
            // not_visible.
            settleLastDistance = -1f;
            return;
        }
        Vector3 npcWorld = FloatingOrigin.ToWorldVector3(settleNpc.transform.position);
        float distance = Vector3.Distance(npcWorld, settleFireWorld);
        if (settleLastSampleAt >= 0f && now - settleLastSampleAt <= 5f) {
            float stepLength = Vector3.Distance(npcWorld, settleLastNpcWorld);
            settleMaxStep = Mathf.Max(settleMaxStep, stepLength);
            if (stepLength > QaSettleMaxJump) {
                QaStep(string.Format("npc_jump npc={0};step={1:F1};from={2:F1};to={3:F1};seconds={4:F1}", settleRecruitedId, stepLength, settleLastNpcWorld, npcWorld, now - settleLastSampleAt));
                QaSettleFail(string.Format("npc_jump step={0:F1}", stepLength));
                return;
            }
        }
        settleLastSampleAt = now;
        settleLastNpcWorld = npcWorld;
        settleLastDistance = distance;
        settleVisibleSamples++;
        if (settleFirstDistance < 0f)
            settleFirstDistance = distance;
        settleMinDistance = Mathf.Min(settleMinDistance, distance);
    }

    /// <summary>
    /// Between status requests the bot stays within 8 units of the campfire. A status request goes
    /// out every QaSettleStatusInterval. The run passes when the recruit's relocation state reports
    /// arrival after a watched walk, and fails when the observation time runs out first.
    /// </summary>
    void QaSettleObserve(Vector3 position, Vector3 up, float now) {
        if (settleSub < 10) {
            if (now < settleNextStatus) {
                WorldEntityComponent fire = QaSettleFireEntity();
                Vector3 point = fire != null ? fire.transform.position : FloatingOrigin.ToLocal(settleFireWorld);
                if (Vector3.Distance(point, position) > 8f)
                    Travel(position, up, now, point);
                else
                    Stop();
            } else if (QaSettleCampfireAction("settlement_status", position, up, now)) {
                settleStatusSeen = false;
                QaStep(string.Format("observe_status_submitted elapsed={0:F0};npc_visible={1};", now - settleStageStarted, settleLastDistance >= 0f)
                    + "npc_distance_to_centre=" + (settleLastDistance >= 0f ? settleLastDistance.ToString("F1", CultureInfo.InvariantCulture) : "not_visible") + ";"
                    + string.Format("max_step={0:F1};samples={1}/{2}", settleMaxStep, settleVisibleSamples, settleSamples));
                settleSub = 10;
                settleSubStarted = now;
            }
            if (QaFinished)
                return;
        } else if (settleStatusSeen || now - settleSubStarted > QaSettleReplyTimeout) {
            settleSub = 0;
            settleNextStatus = settleSubStarted + QaSettleStatusInterval;
        }
        bool arrived = settleRecruitState == "settlement_relocation_arrived";
        // Walked is the first distance minus the closest distance. First at 80 and closest at 12
        // gives 68, which passes; arrival with under 10 walked or fewer than 2 visible samples
        // fails.
        float walked = settleFirstDistance >= 0f ? settleFirstDistance - settleMinDistance : 0f;
        if (arrived) {
            if (settleVisibleSamples < 2 || walked < QaSettleMinWalk) {
                QaSettleFail(string.Format("walk_not_observed state={0};visible_samples={1};walked={2:F1}", settleRecruitState, settleVisibleSamples, walked));
                return;
            }
            QaSettlePass(now, walked);
            return;
        }
        if (now < settleObserveUntil)
            return;
        QaSettleFail(string.Format("relocation_not_arrived state={0};walked={1:F1};", settleRecruitState.Length > 0 ? settleRecruitState : "unknown", walked)
            + string.Format("first_distance={0:F1};last_distance={1:F1};visible_samples={2}", settleFirstDistance, settleLastDistance, settleVisibleSamples));
    }

    /// <summary>
    /// Records the passed settlement run. The rejected count is the asked NPCs minus the one who
    /// joined.
    /// </summary>
    void QaSettlePass(float now, float walked) {
        Stop();
        ClickToBuild.AutomationAimScreen = null;
        QaFinished = true;
        QaPassed = true;
        QaResult = string.Format("settlement={0};campfire={1};recruit={2};rejected={3};", settleId, settleFire, settleRecruitedId, settleAsked.Count - 1)
            + string.Format("idempotency={0};walked={1:F1};first_distance={2:F1};last_distance={3:F1};", settleIdempotencyProven, walked, settleFirstDistance, settleLastDistance)
            + string.Format("max_step={0:F1};upkeep={1}", settleMaxStep, settleUpkeep);
        QaStep("observe_finished elapsed=" + (now - settleStageStarted).ToString("F0", CultureInfo.InvariantCulture));
        if (settleLog.Count < 400)
            settleLog.Add("qa_settle_passed " + QaResult);
        UnityEngine.Debug.Log(Tag + "qa_settle_passed " + QaResult);
    }

    /// <summary>
    /// One QA plan step. Key is the recipe id, slot or module id depending on Kind; Item and Amount
    /// give the backpack target; Species filters vegetation for gathering. Host, Role and Side
    /// belong to placed and attached modules.
    /// </summary>
    readonly struct QaTask
    {
        public readonly QaKind Kind;
        public readonly string Key;
        public readonly string Item;
        public readonly int Amount;
        public readonly string[] Species;
        public readonly string Host;
        public readonly string Role;
        public readonly int Side;

        /// <summary>
        /// Step for gather, craft, equip, deliver and walk. It has no host or role, and the side is
        /// QaAnySide. An empty species list makes QaFindSpecies accept trees only.
        /// </summary>
        public QaTask(QaKind kind, string key, string item, int amount, params string[] species) {
            Kind = kind;
            Key = key;
            Item = item;
            Amount = amount;
            Species = species;
            Host = null;
            Role = null;
            Side = QaAnySide;
        }

        /// <summary>
        /// Step for placed and attached modules, created only through Placed and Attached. It
        /// carries no item target and no species.
        /// </summary>
        QaTask(QaKind kind, string key, string host, string role, int side) {
            Kind = kind;
            Key = key;
            Item = "";
            Amount = 0;
            Species = Array.Empty<string>();
            Host = host;
            Role = role;
            Side = side;
        }

        public static QaTask Placed(string module, string role) {
            return new QaTask(QaKind.Place, module, null, role, QaAnySide);
        }

        public static QaTask Attached(string module, string host, string role, int side) {
            return new QaTask(QaKind.Attach, module, host, role, side);
        }
    }

    /// <summary>
    /// Phases of the gameplay profiles. Wander is the default value, so a new bot starts in Wander.
    /// </summary>
    enum Phase
    {
        Wander,
        Approach,
        Harvest,
        Place,
        ToSite,
        Deliver,
        ToWorkshop,
        Craft,
        ToMarket,
        Trade
    }

    /// <summary>
    /// Kinds of QA plan steps; UpdateQaBuild sends each to its handler.
    /// </summary>
    enum QaKind
    {
        Gather,
        Craft,
        Equip,
        Place,
        Deliver,
        Attach,
        Walk
    }

    /// <summary>
    /// Stages of the settlement scenario, run in declared order. Setup is the default value, so a
    /// new bot starts in Setup.
    /// </summary>
    enum QaSettleStage
    {
        Setup,
        Materials,
        ToSpot,
        Place,
        Found,
        Fuel,
        Status,
        Recruit,
        Observe
    }
}
