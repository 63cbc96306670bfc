/*
 * Drives a scripted client session. It sends chat and admin commands, places blueprints, and
 * matches the server's chat replies back to them. SendAutomationChat and SendAutomationBlueprint
 * stamp each request with an id from one shared counter under commandReplyGate.
 * ObserveAutomationPacket sorts incoming packets, and ObserveAutomationChat queues each chat line
 * as an AutomationReply carrying that id. DrainAutomationReplies later decides which replies are
 * rejections and records the first failure. UpdateCommandConfirmation then either verifies the
 * pending command, with teleport position where needed, or ends the run through Finish. Script
 * directives such as @expect-reject must come before the slash command they qualify, because
 * BeginCommandConfirmation consumes them.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Threading;
using forever.Networking;
using forever.Networking.Character;
using forever.Networking.Equipment;
using forever.Networking.NetworkPacket;
using forever.Networking.Serializers;
using forever.Goap.Protocol;
using forever.LiveState;
using forever.Terrain;
using forever.RuntimeSupport;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Opt-in offline client acceptance robot.  The normal -batchmode server test
/// remains its authority; this client flow reaches its actual Unity menu over a
/// deterministic-keyboard virtual display.  It is not a default CI gate.
/// </summary>
public sealed partial class ClientTestAutomation : MonoBehaviour
{
    /// <summary>
    /// ObserveInitialAuthoritativeState keeps answering Waiting until this many seconds have passed
    /// since its first call that saw no state; after that it answers TimedOut.
    /// </summary>
    const float InitialAuthoritativeStateWaitSeconds = 15f;
    /// <summary>
    /// BeginCommandConfirmation gives every slash command this long to get a correlated system
    /// reply; if none arrives, UpdateCommandConfirmation finishes the run as failed.
    /// </summary>
    const float CommandReplyTimeout = 40f;
    const float CommandPositionTimeout = 15f;
    /// <summary>
    /// A teleport is verified only when both the received teleport target and the authoritative
    /// position lie within this distance of the commanded target.
    /// </summary>
    const float TeleportPositionTolerance = 3f;
    /// <summary>
    /// These keys escape the final catch-all in IsAutomationRejection. Membership only matters at
    /// that last step. A listed key that the earlier failure-word checks already catch is still a
    /// rejection. For example, demolition_unavailable matches the _unavailable suffix before this
    /// set is consulted.
    /// </summary>
    static readonly HashSet<string> AffirmativeAutomationReplyKeys =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "additional_free_build_budget", "admin_tools", "assigned",
            "blueprint_kind_info", "blueprint_status", "blueprints", "built",
            "can_deliver_to_site", "chunked_file", "ownership_transfer_proposed",
            "construction_ready", "construction_rate", "deliver", "demolish", "demolite_collect",
            "demolite_collect_failed", "demolite_collect_inventory_full",
            "demolite_collect_player", "demolite_collect_replaced",
            "demolite_collect_site", "demolite_collected", "demolite_distance",
            "demolite_filtered", "demolition_blueprint", "demolition_blueprint_info",
            "demolition_unavailable", "demolition_zone",
            "deposit", "deposit_is_behind", "deposit_is_close", "deposit_is_far",
            "deposit_is_left", "deposit_is_right", "deposit_is_to_your_back",
            "deposit_is_to_your_left", "deposit_is_to_your_right",
            "deposit_on_left_forward", "deposit_on_right_forward",
            "deposit_south_of_you", "discover", "farm_plot_active", "farm_plot_defined",
            "farm_plot_import_prepared",
            "map_population", "available_rng_seed", "budget_percentage", "call_for_users",
            "chat_managers_call", "command_admin",
            "command_alias_disabled", "command_alias_enabled", "command_aliases", "climate", "carbon_admin",
            "cyclone_protection_count", "demolite_admin_granted",
            "demolite_admin_revoked", "economy",
            "economy_admin", "economy_administration", "economy_cycles",
            "economy_globals", "econ_lagging_jobs", "generation_now",
            "generation_fulfilled", "tax_change", "tax_increase",
            "stamina_cost_type", "permit_decision", "permit_revoked", "public_administration",
            "populate", "population_refreshed", "management_permission",
            "management_power", "administration_delegated", "management_revoked",
            "farm_plot_import", "favorites", "file_name_constraints",
            "file_number_limit_constraints", "file_constraints",
            "file_saved", "file_size_limit_constraints",
            "file_type", "file_type_constraints", "forager_cooldowns",
            "garage_can_take_items", "garage_cannot_take_items",
            "garages", "god_mode_enabled", "god_mode_disabled", "guestbook",
            "game_version", "highway_creation_permission",
            "identification", "idle_farmers", "inspect", "inspect_beggar",
            "inspect_mendicant", "inventory", "job_counts", "jobs",
            "keep_all", "keep_none", "keep_some", "keep_remaining",
            "request_no_longer_relevant", "machine_name", "management_permissions",
            "map_displayed", "map", "materials",
            "materials_tile_list", "ministry_settings", "ministries",
            "moderators", "move_zone", "municipal_building_width_depth_information",
            "natural_challenge", "open_chest", "open_forager",
            "admin_cooldown", "conditional_cooldown", "accepted",
            "player_count", "personal_message", "player_credentials",
            "player_credentials_changed", "player_credentials_unchanged", "playing_since",
            "pids", "profile_match_count", "regions", "regional_manager_required", "rainfall",
            "random_seed_information", "random_seed_invalid_information",
            "random_seed_setting", "reality_anchor", "reality_anchor_cleared",
            "reality_anchor_invalid", "read_text", "registry_corrected", "repairs",
            "region_creation_permission", "reload_identity",
            "reported", "residents", "role_already_held", "role_granted",
            "role_is_not_available", "role_revoked", "roles",
            "server_announcement", "simultaneous_admin_tools_max_wage",
            "soak_report",
            "share_management_access", "soils",
            "speed_mode_enabled", "speed_mode_disabled", "stamina_mode_enabled", "stamina_mode_disabled", "stamina_mode_off", "stamina_mode_on",
            "store_all", "store_some", "store_some_done", "store_some_failed", "store_some_no_items", "store_to_garage", "tax_rate", "terrain_regeneration_status",
            "tile_inspected", "time_slip", "time_slip_amount", "time_warp",
            "tax_status", "taxes", "text_restored", "text_saved", "ubi_toggled", "unnamed",
            "visible_counts", "wall_bounce_mode_disabled", "wall_bounce_mode_enabled",
            "wand", "worksites_allotted", "worksites_allotted_to",
            "fast_forward_active", "fast_forward_finished", "fast_forward_started",
            "available_actions", "login_failed", "login_required",
            "character", "demolition_allocation",
            "live_state_installed", "live_state_ready"
        };
    /// <summary>Client-applied peer acknowledgement for each admin command.</summary>
    int lastAutomationCommandId;
    /// <summary>
    /// One counter serves both chat commands and blueprint placements, so their ids never collide.
    /// It is incremented only under commandReplyGate.
    /// </summary>
    int nextAutomationCommandId;
    /// <summary>
    /// Only one placement is tracked at a time. A second SendAutomationBlueprint call before its
    /// reply arrives overwrites this id and its label.
    /// </summary>
    int pendingAutomationPlacementId;
    /// <summary>
    /// Holds a label of the form "PlaceBlueprint &lt;worksite&gt;". It is null when no placement
    /// reply is awaited; ObserveAutomationChat clears it as soon as a matching site_placed or
    /// rejection reply arrives.
    /// </summary>
    string pendingAutomationPlacement;
    /// <summary>
    /// Set after each slash chat and cleared by the next system reply, so only that first system
    /// reply is marked Correlated through this flag.
    /// </summary>
    bool awaitingAutomationChatReply;
    /// <summary>
    /// Set by BeginCommandConfirmation with Id 0. The next SendAutomationChat assigns it that
    /// message's id, so the confirmation must begin before the command is sent.
    /// </summary>
    PendingAutomationCommand pendingAutomationCommand;
    string expectedCommandRejection;
    /// <summary>
    /// Holds the first failure found while draining replies. Later failures do not overwrite it,
    /// and UpdateCommandConfirmation ends the run with this text.
    /// </summary>
    string commandConfirmationFailure;
    Vector3? expectedPosition;
    float expectedPositionTolerance;
    float expectedPositionDeadline;
    // Authoritative-tick and TP-marker baselines captured when a position
    // assertion is declared, so a later-landing command teleport counts.
    int expectedPositionTick;
    int expectedPositionTeleports;

    /// <summary>
    /// At most one capture can be active. BeginFrameCapture throws if this field is already set,
    /// and EndFrameCapture or OnDisable clears it.
    /// </summary>
    FrameCapture frameCapture;
    /// <summary>
    /// Indexed by liveStage. Any index past the end also reads as "complete" through LiveStageName.
    /// </summary>
    static readonly string[] LiveStageNames =
    {
        "projected_asset_authority", "smoke_projection_authority",
        "placement_gap", "top_snap", "side_snap", "budget_full", "invalid_snap",
        "additional_budget", "sustainable_consume", "completion",
        "expired_seed_cleanup", "selected_chunk_dispatch",
        "live_state_projection", "city_hall_reachable", "site_hand_clear",
        "login_provisioning", "territory_row_culling", "physics_visual_split",
        "complete"
    };
    /// <summary>
    /// Index into LiveStageNames; it may run past the last entry, which LiveStageName tolerates.
    /// </summary>
    int liveStage;
    bool liveStarted;
    bool liveInteractionsDone;
    /// <summary>
    /// A one-shot flag consumed by UpdateLiveReconnect once the scene is back at the server-address
    /// state.
    /// </summary>
    bool liveReconnectRequested;
    float liveDeadline;
    float liveNext;
    Func<InputClient, bool> livePoll;
    Action<NetworkPacket, InputClient> liveReceive;
    Guid liveRequest;
    Guid liveCharacter;
    Guid liveGround;
    Guid liveChest;
    Guid liveJobBefore;
    EquipmentResponse liveInventory;
    PlayerCraftRecipeView liveRecipe;
    BlueprintOption liveBlueprint;
    Guid liveSite;
    int liveAxeBefore;
    int liveHarvestBefore;
    int liveHandClears;
    string liveClearSlot;
    long liveGeneration;
    /// <summary>
    /// The endpoint UpdateLiveReconnect connects back to.
    /// </summary>
    IPEndPoint liveEndpoint;
    HashSet<Guid> liveExisting;
    Vector3 liveChestPoint;
    bool liveSeeking;
    float liveSeekForward;
    Quaternion liveSeekRotation;
    /// <summary>
    /// Upper bound on site placement attempts during the live run.
    /// </summary>
    const int MaxLiveSiteAttempts = 6;
    /// <summary>
    /// Both keys are ones IsAutomationRejection always counts as rejections. Listing them here lets
    /// a site attempt be retried instead of being treated as final.
    /// </summary>
    static readonly HashSet<string> RetryableSiteReplies =
        new HashSet<string>(StringComparer.Ordinal) { "out_of_range", "rate_limited" };
    int liveSiteAttempts;
    // Bound candidate-species retries accumulated across gather visits.
    const int MaxUnharvestableSpecies = 8;

    // Injected-key state (-autoJump): held continuously from the first frame
    // until the client leaves connection/play. Virtual Display drops the first
    // key events; releasing on the client's own play-scene exit makes the
    // retry-until-play loop safe (a top-level keypress on the online scene
    // would sit in the search-field text box and corrupt the later login).
    static bool jumpRequested;

    // One tracked NPC prefix (-autoTraceNpc); see ObserveTracedNpcs().
    string tracedNpc;

    // True once the trace hit the runtime entity's observation cap; reported
    // in soak.report and trace.csv because a silent partial trace would make a
    // disappeared resident look like a mass removal.
    bool npcTraceTruncated;

    /// <summary>
    /// Log prefix. Some log lines in this class spell the same prefix out literally rather than
    /// using the constant.
    /// </summary>
    const string Tag = "[ClientAutomation] ";
    static ClientTestAutomation instance;

    /// <summary>
    /// SendAutomationChat strips a leading "&lt;playerName&gt;: " from outgoing text so that the
    /// recorded command matches what later replies are compared against.
    /// </summary>
    string playerName;
    float moveSeconds;
    int expectedNpcs;
    int npcUpdates;
    float quitSeconds;
    string reportPath;

    bool loginSubmitted;
    Vector3? moveStart;
    float movedDistance;
    bool moveFinished;
    // The client collides, so a walk end point floating above lowered ground
    // falls during the run.  The movement test moves AWAY from the smoke
    // position by so many metres (gravity would rest the avatar back on it,
    // cancelling every step), so: let it land for a few seconds and freeze
    // there, then record the distance actually travelled.
    const float LandingSeconds = 3f;
    float lastProbeAt;
    bool finished;
    string moderationProbe;
    float moderationProbeStarted;
    float moderationAscentUntil;
    Vector3 moderationAscentStart;
    int moderationAscentTick;
    Vector3? moderationReturnPosition;

    int errors;
    int warnings;
    string firstError;

    // The three-hour fast-forward probe. 3 h of in-game time is
    // 3/24 = 12.5% of the 24-h day.
    const float FastForwardHours = 3f;

    // Cave-carve authority probe: a /probe logged by the server while
    // below this depth is the geometry intrusion test failing through
    // the client's chat channel.
    const float FallGuardDepth = 25f;

    // Authority time before the advance: the server's logical clock,
    // which must agree between client and server to the second.
    double timeBefore;

    // Administrative teleports landed on before the current one: a TP marker
    // straggler (queued before login) can snap the position first and then
    // fail the 3-second probe, which the diagnostics then report as "timed
    // out" with an up-to-date authority position. The broadened marker clears
    // queued traffic, but the fall-guard test tolerates stragglers anyway.
    int teleportsBefore;

    // The exact landing point, for secondary verification: the streaming-gated
    // authority position latches on loader loads around the landing, so it can
    // trail a correct landing for longer than the primary probe allows — that
    // case is reported as unconfirmed, never as a confirmed fall.
    Vector3 teleportGoal;
    Vector3 adminStart;

    // Server action-success replies are broadcast as "[Server] <reply>", while
    // system notices themselves carry no sender delimiter.
    const string ServerReplyPrefix = "[Server] ";

    // "/tp NAME" target, held accessible until login provides its name.
    string teleportToPlayer;
    string observePlayer;
    ObserverStage observerStage;
    const float RemotePlayerReach = 6f;
    const float VisitSeconds = 2f;

    // "/gather" fruit probe: the first matching resource harvests
    // at the given cell, layer and instance index; the reply must be a clean
    // confirmation without a nearby-list fallback.
    ChunkKey harvestCell;
    VegetationLayer harvestLayer;
    int harvestIndex;
    string harvestSpecies;
    const double HarvestSearchRadius = 9.0;
    const string HarvestPrefix = "[Ernte] ";

    const float StepTimeout = 15f;
    const float GoapViewTimeout = 90f;
    const float BusinessCentralStepTimeout = 35f;
    bool expectGoap;
    bool expectVersionMismatch;
    string goapNpc;
    string goapNpcId;
    float inspectRequestedAt;
    int inspectResidents;
    int inspectBuildings;
    const string BuildReplyPrefix = "[Bauen] ";
    const int MaxPlaceAttempts = 6;
    int placeAttempts;
    bool cleaningSites;
    const float StaleSiteRadius = 15f;
    Guid playerSiteId;
    string playerSiteWorksite;
    bool deliverSent;
    const float NpcWaitSeconds = 60f;
    bool interactionsEnabled;

    Step step;
    float stepRetryNotBefore;
    int adminRateRetries;
    int buildRetries;
    VegetationInstance? fruitTarget;
    string chatToken;
    string npcTalkReply;
    const int MaxTalkAttempts = 3;
    int talkAttempts;
    bool talkRetryRequested;
    bool talkTeleportPending;
    float talkSentAt;
    const float TalkResendSeconds = 5f;
    const float VisitedNpcReach = 30f;
    string buildAsset;
    Vector3 buildPoint;
    Guid builtEntityId;
    Vector3? equipmentChestPoint;
    Guid equipmentChestId;
    Quaternion designerExpectedRotation;
    Vector3 designerExpectedScale;
    Vector3? craftedPoint;
    Guid craftedId;
    const float CraftFixtureTimeout = 90f;
    const float CraftFixtureReach = 12f;
    /// <summary>
    /// Set in DrainAutomationReplies from the site_placed reply that carries
    /// craftFixturePlacementId, but only when the reported site is not already in
    /// craftFixtureKnownSites.
    /// </summary>
    Guid craftFixtureSite;
    /// <summary>
    /// Zero means no fixture placement is being tracked, and in that state DrainAutomationReplies
    /// skips the fixture check.
    /// </summary>
    int craftFixturePlacementId;
    bool craftFixturePlaced;
    Guid craftJobBeforeStart;
    NetworkClient observedClient;

    /// <summary>
    /// This field and chunkUnloads are incremented with Interlocked in ObserveAutomationPacket, so
    /// the counts stay exact when packets are observed outside the frame loop.
    /// </summary>
    int chunksReceived;
    int chunkUnloads;

    // Spawn/physics durations: the spawn observation window.
    const float SpawnObservationSeconds = 6.0f;

    // Spawn must be calm: no step turns the render orientation past this.
    const float MaxSpawnRotationStep = 45.0f;

    // Spawn must be calm: the rendered "up" leans at most this far from up.
    const float MaxSpawnUpDeviation = 30.0f;
    Quaternion? lastRenderedRotation;
    float maxSpawnRotationStep;
    float maxSpawnUpDeviation;

    // The two map probes. Globe motion: the web map must drag and
    // rotate; the authority must not move and no unload may occur.
    Vector3? mapMovementStart;
    Vector3 mapAuthorityStart;
    Vector3 mapCenterStart;
    int mapAuthorityTick;
    float mapProbeStarted;
    int globeDrawBaseline;
    float globeDrawStarted;

    // Acceptance robot.
    string botProfile;
    float botPlaySeconds;
    string botStopFile;
    bool botPassed;
    string botReason;
    bool botHadPlay;
    float botPlayedSeconds;

    /// <summary>
    /// When a command list is present, any unexpected system rejection fails the run, even one not
    /// tied to the pending command.
    /// </summary>
    string[] autoCommands;
    int commandsSent;
    /// <summary>
    /// Moved two seconds ahead after every verified command or position, which spaces out the
    /// scripted commands.
    /// </summary>
    float nextCommandAt;
    float? graphicsGrassBefore;
    float? graphicsObjectBefore;
    float sessionLeaveAt;
    float sessionProbeTimeout;
    const float SessionLeaveTimeout = 20.0f;
    const float SessionAwaitDisconnectTimeout = 90.0f;
    const float SessionEvidenceSeconds = 2.0f;
    const float CommandIntervalSeconds = 2.0f;
    ClientBotDriver bot;
    string autoBots;
    bool botsRequested;
    int botsRequestedCount;
    float nextBotsRequestAt;
    const int MaxPlayFrames = 200000;
    bool recordingFrames;
    bool recordingMotion;
    int motionRollFrames;
    int motionAirFrames;
    Vector3 motionStart;
    float motionDistance;
    /// <summary>
    /// Together with the next two fields, this records the overlay and its original enabled state
    /// on the first SetTargetingOverride call, so RestoreTargetingOverride can put it back.
    /// </summary>
    bool targetingOverrideActive;
    bool targetingWasEnabled;
    TargetingOverlay targetingOverrideOverlay;
    int probeLookFrames;
    int probeLeftDown;
    int probeRightDown;
    int probeMiddleDown;
    int probeLeftHeld;
    int probeRightHeld;
    int probeMiddleHeld;
    int probeLockedFrames;
    int probeFirstFrame;
    int probeMovingFrames;
    float probeDistance;
    double probeFrameTotalMs;
    Vector3 probePosition;
    InputClient probeInput;
    double globeLatitudeStart;
    double globeLongitudeStart;
    int globeTextureBaseline;

    // Physics motion acceptance: roll must stay suppressed
    // across forward/backward steps and across a jump's ground/jump/land
    // sequence, with position advancing along real motion.
    const float MaxFixtureReach = 7.5f;

    // Chunks whose apparent spokes depend on their view angle (the sky loads
    // with a 30° pitch) legitimately span up to 3 m; the spawn-morphology
    // invariant is the 7.5 m health bound against a ~290 m projection.
    const float MaxRadialDelta = 3.0f;

    // Motion distances: unload/boundary coverage only counts above this, so
    // the step test radius of 9 around the unchanged focus stays inside the
    // 19-chunk window.
    const float MinDistanceForUnload = 150.0f;
    const float MinNpcUpdatesPerSecond = 3.0f;

    /// <summary>
    /// Extends the build reply prefix with the rejection marker, so text starting with this prefix
    /// is the rejected form of a build reply.
    /// </summary>
    const string BuildRejectPrefix = "[Bauen] Abgelehnt: ";

    /// <summary>
    /// With a positive count, returns Received at once, whatever time has passed. Otherwise it
    /// starts the wait clock on first use. Example: the first call with 0 states at now=100 stores
    /// 100; at 114.9 it returns Waiting; at 115 it returns TimedOut, because 15 is not less than
    /// 15.
    /// </summary>
    InitialAuthorityState ObserveInitialAuthoritativeState(int statesReceived, float now)
    {
        if (statesReceived > 0)
            return InitialAuthorityState.Received;
        // A negative start value means the wait has not begun. The first call with zero states
        // fixes the baseline, and later calls do not move it.
        if (initialAuthoritativeStateWaitStarted < 0f) initialAuthoritativeStateWaitStarted = now;
        return now - initialAuthoritativeStateWaitStarted < InitialAuthoritativeStateWaitSeconds
            ? InitialAuthorityState.Waiting : InitialAuthorityState.TimedOut;
    }

    /// <summary>
    /// Example: playerName "Bob" and text "Bob: /tp 1 2 3" record the body "/tp 1 2 3", while the
    /// full original text is still what gets broadcast.
    /// </summary>
    void SendAutomationChat(string text)
    {
        string prefix = playerName + ": ";
        string body = text.StartsWith(prefix, StringComparison.Ordinal)
            ? text.Substring(prefix.Length) : text;
        // All reply-correlation state is written under commandReplyGate, because
        // ObserveAutomationChat reads and clears the same fields under that lock.
        lock (commandReplyGate)
        {
            lastAutomationChat = body;
            lastAutomationCommandId = ++nextAutomationCommandId;
            // Only slash commands expect a system reply; plain chat clears the flag, so a stray
            // notice is not credited to the last command.
            awaitingAutomationChatReply = body.StartsWith("/", StringComparison.Ordinal);
            // Attaches the pending confirmation to this message's id. That is why
            // BeginCommandConfirmation has to run before the send for the reply to correlate.
            if (pendingAutomationCommand != null && pendingAutomationCommand.Id == 0)
                pendingAutomationCommand.Id = lastAutomationCommandId;
        }
        // The broadcast happens outside the lock and sends the unstripped text.
        GameClient.SendChatBroadcast(text);
    }

    /// <summary>
    /// Returns the allocated id so the caller can recognise the matching reply later, as
    /// DrainAutomationReplies does with craftFixturePlacementId.
    /// </summary>
    int SendAutomationBlueprint(string worksite, Vector3 position, float yaw)
    {
        int id;
        lock (commandReplyGate)
        {
            pendingAutomationPlacementId = id = ++nextAutomationCommandId;
            pendingAutomationPlacement = "PlaceBlueprint " + worksite;
        }
        GameClient.RequestPlaceBlueprint(worksite, position, yaw);
        return id;
    }

    /// <summary>
    /// Classifies one chat packet and queues it without judging it. The rejection decision is made
    /// later in DrainAutomationReplies. Non-system lines are still queued, but with id 0, an empty
    /// command and key, and Correlated false.
    /// </summary>
    void ObserveAutomationChat(NetworkPacket packet)
    {
        string text = UnitySerializer.Deserialize<string>(packet.PacketData);
        string body = AutomationReplyBody(text);
        string key = AutomationReplyKey(body);
        bool system = IsAutomationSystemReply(text);
        lock (commandReplyGate)
        {
            // If the text equals the robot's own last plain (non-slash) chat, it is an echo, not
            // an answer, so it is downgraded from system reply.
            if (body == lastAutomationChat && !lastAutomationChat.StartsWith("/", StringComparison.Ordinal))
                system = false;
            // && binds tighter than ||, so any system site_placed counts as a placement reply. A
            // rejection counts as one only while a placement is pending. A site_placed that
            // arrives with nothing pending gets id 0, an empty command and Correlated false.
            bool placementReply = system && (key == "site_placed"
                || pendingAutomationPlacement != null && IsAutomationRejection(key, text));
            // An ordinary system reply is correlated when a slash command is still waiting, or
            // when the pending confirmation already carries the latest command id.
            receivedAutomationReplies.Enqueue(new AutomationReply
            {
                CommandId = placementReply ? (pendingAutomationPlacement != null ? pendingAutomationPlacementId : 0)
                    : (system ? lastAutomationCommandId : 0),
                Command = placementReply ? pendingAutomationPlacement ?? ""
                    : (system ? lastAutomationChat : ""),
                ReplyKey = system ? key : "",
                Timestamp = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                Text = text,
                SystemReply = system,
                Correlated = placementReply ? pendingAutomationPlacement != null
                    : (system && (awaitingAutomationChatReply
                       || (pendingAutomationCommand != null
                           && pendingAutomationCommand.Id == lastAutomationCommandId)))
            });
            // Clearing after the first match means each placement or slash command correlates with
            // exactly one reply; later replies arrive uncorrelated.
            if (placementReply)
                pendingAutomationPlacement = null;
            else if (system)
                awaitingAutomationChatReply = false;
        }
    }

    /// <summary>
    /// Example: "[Server] site_placed X" becomes "site_placed X". Text without the prefix is
    /// returned unchanged.
    /// </summary>
    static string AutomationReplyBody(string text)
    {
        // Positive server action feedback uses the sender syntax with the
        // distinct name [Server].
        if (text.StartsWith(ServerReplyPrefix, StringComparison.Ordinal))
            return text.Substring(ServerReplyPrefix.Length);
        return text;
    }

    /// <summary>
    /// Presence and shutdown notices never count. Anything else counts when it has the [Server]
    /// prefix, has no ": " sender delimiter, or starts with "usage:" in any case. So "Alice: hi" is
    /// player chat, while "permission_denied" is a system reply.
    /// </summary>
    static bool IsAutomationSystemReply(string text)
    {
        string body = AutomationReplyBody(text);
        return !IsPresenceNotice(body) && !IsShutdownNotice(body)
            && (text.StartsWith(ServerReplyPrefix, StringComparison.Ordinal)
            || body.IndexOf(": ", StringComparison.Ordinal) < 0
            || body.StartsWith("usage:", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// When the text parses as a keyed reply, only the four join/leave keys count, and the fallback
    /// is not tried. Otherwise the fallback accepts "&lt;name&gt; connected" where the name has no
    /// spaces: "Alice connected" has its first space at 5 = 15 − 10, while "Al B connected" fails.
    /// </summary>
    static bool IsPresenceNotice(string body)
    {
        string key;
        Dictionary<string, string> arguments;
        if (ServerReplyKeys.TryParse(body, out key, out arguments))
            return key == "player_joined" || key == "player_left"
                || key == "player_left_connection_lost" || key == "player_left_server_closed";

        const string suffix = " connected";
        return body.EndsWith(suffix, StringComparison.Ordinal) && body.Length > suffix.Length
            && body.IndexOf(' ') == body.Length - suffix.Length;
    }

    /// <summary>
    /// Requires server_stopping with exactly one argument, named seconds. NumberStyles.None accepts
    /// only plain digits, so signs, spaces and overflowing values make the whole check false.
    /// </summary>
    static bool IsShutdownNotice(string body)
    {
        string key;
        Dictionary<string, string> arguments;
        string raw;
        int seconds;
        return ServerReplyKeys.TryParse(body, out key, out arguments)
            && key == "server_stopping" && arguments.Count == 1
            && arguments.TryGetValue("seconds", out raw)
            && int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out seconds)
            && seconds >= 0;
    }

    /// <summary>
    /// Example: "usage: /tp X Y Z" gives "usage", and "permission_denied" is returned whole because
    /// it has no separator.
    /// </summary>
    static string AutomationReplyKey(string body)
    {
        int boundary = body.IndexOfAny(new[] { ' ', ':', '\r', '\n' });
        return boundary >= 0 ? body.Substring(0, boundary) : body;
    }

    /// <summary>
    /// Accepts a lowercase letter followed by lowercase letters, digits or underscores.
    /// "site_placed" passes, while "Fehler", "" and "9x" do not.
    /// </summary>
    static bool IsAutomationKey(string key)
    {
        if (string.IsNullOrEmpty(key) || key[0] < 'a' || key[0] > 'z') return false;
        foreach (char character in key)
            if ((character < 'a' || character > 'z') && (character < '0' || character > '9')
                && character != '_') return false;
        return true;
    }

    // Translates a server reply into failure of the current protocol command.
    // This is deliberately exact (words/suffixes, not substrings): a status or
    // a positive use of a word such as "pending" must remain nonfatal.
    static bool IsAutomationRejection(string key, string text)
    {
        // A site_placed reply counts as a rejection only when its site id cannot be parsed (see
        // TryAutomationPlacedSite).
        if (key == "site_placed") { Guid ignored; return !TryAutomationPlacedSite(text, out ignored); }
        if (key == "usage" || key == "command_unknown" || key == "permission_denied"
            || key == "rate_limited" || key == "invalid_request" || key == "not_permitted"
            || key == "out_of_range" || key == "occupied" || key == "unknown_item"
            || key == "not_harvestable" || key == "goap_inactive")
            return true;
        // Each failure word must be a whole underscore-separated token at the start, the end or
        // the middle of the key. "permission_denied" matches through _denied. A key that merely
        // contains the letters, such as "spending", does not match.
        foreach (string failure in new[] { "denied", "required", "paused", "invalid", "rejected",
            "failed", "unavailable", "missing", "unknown", "not_found", "not_allowed",
            "not_permitted", "out_of_range", "busy", "pending", "usage", "conflict",
            "stale", "insufficient", "unauthorized", "forbidden", "error" })
        {
            if (key == failure || key.StartsWith(failure + "_", StringComparison.Ordinal)
                || key.EndsWith("_" + failure, StringComparison.Ordinal)
                || key.Contains("_" + failure + "_"))
                return true;
        }
        // These checks look at the raw text rather than the key, to catch error replies that do
        // not use the keyed form.
        if (IsUnknownCommand(text) || text.StartsWith(ServerReplyPrefix + "Fehler", StringComparison.Ordinal)
            || text.Contains("nicht gefunden"))
            return true;
        // The catch-all: any well-formed key that is not affirmative and lacks the _committed,
        // _status or _info suffix is a rejection. "built" passes, but an unlisted new key would
        // fail the run. Free text that is not a key, such as a capitalised sentence, falls through
        // as not rejected.
        return IsAutomationKey(key)
            && !AffirmativeAutomationReplyKeys.Contains(key)
            && !key.EndsWith("_committed", StringComparison.Ordinal)
            && !key.EndsWith("_status", StringComparison.Ordinal)
            && !key.EndsWith("_info", StringComparison.Ordinal);
    }

    /// <summary>
    /// Needs exactly "site_placed " followed by a hyphenated ("D" format) GUID and nothing after
    /// it. Trailing text, another GUID format or Guid.Empty all make it return false.
    /// </summary>
    static bool TryAutomationPlacedSite(string text, out Guid site)
    {
        string body = AutomationReplyBody(text);
        site = Guid.Empty;
        return body.StartsWith("site_placed ", StringComparison.Ordinal)
            && Guid.TryParseExact(body.Substring("site_placed ".Length),
                "D", out site) && site != Guid.Empty;
    }

    /// <summary>
    /// A null site or an empty id never matches. Both the id and the worksite must agree, and the
    /// completed flag additionally requires site.Completed.
    /// </summary>
    static bool MatchesAutomationSite(GoapBuildingTarget site, Guid id, string worksite, bool completed)
    {
        return site != null && id != Guid.Empty && site.Id == id && site.WorksiteId == worksite
            && (!completed || site.Completed);
    }

    /// <summary>
    /// Sends at most one delivery per caller-held flag. It skips sites that do not match or are
    /// already complete, and returns true only on the call that actually sent.
    /// </summary>
    static bool TrySendAutomationSiteDelivery(GoapBuildingTarget site, Guid id, string worksite, ref bool sent)
    {
        if (sent || !MatchesAutomationSite(site, id, worksite, false) || site.Completed)
            return false;
        GameClient.RequestDeliverToSite(id.ToString("D"));
        sent = true;
        return true;
    }

    /// <summary>
    /// Empties the reply queue filled by ObserveAutomationChat. For each reply it decides
    /// rejection, checks the crafting fixture acknowledgement, settles the pending command, and
    /// then records and logs the reply.
    /// </summary>
    void DrainAutomationReplies()
    {
        AutomationReply reply;
        while (receivedAutomationReplies.TryDequeue(out reply))
        {
            // Only system replies can be rejections; player chat is never judged.
            reply.Rejected = reply.SystemReply && IsAutomationRejection(reply.ReplyKey, reply.Text);
            // The fixture acknowledgement must name a site not already known. Otherwise the
            // placement did not create a new site, and the run is marked failed.
            if (craftFixturePlacementId > 0 && reply.Correlated
                && reply.CommandId == craftFixturePlacementId && reply.ReplyKey == "site_placed")
            {
                Guid acknowledgedSite;
                if (!TryAutomationPlacedSite(reply.Text, out acknowledgedSite)
                    || craftFixtureKnownSites.Contains(acknowledgedSite))
                    commandConfirmationFailure = "Crafting fixture invalid placement acknowledgement: "
                        + reply.Text;
                else
                    craftFixtureSite = acknowledgedSite;
            }
            // The reference is read once into a local, so this whole block acts on one consistent
            // command object.
            PendingAutomationCommand pending = pendingAutomationCommand;
            if (reply.Correlated && pending != null && reply.CommandId == pending.Id)
            {
                // An expected rejection must match the reply key exactly. Any other rejection, or
                // an acceptance, fails the expectation.
                reply.ExpectedRejection = reply.Rejected
                    && pending.ExpectedRejection == reply.ReplyKey;
                if (pending.ExpectedRejection != null)
                {
                    if (!reply.ExpectedRejection)
                        commandConfirmationFailure = "Expected rejection " + pending.ExpectedRejection
                            + " for " + pending.Command + ", received " + reply.ReplyKey + ".";
                    else pending.ReplyAccepted = true;
                }
                else if (reply.Rejected)
                    commandConfirmationFailure = "Command " + pending.Command + " rejected: "
                        + reply.ReplyKey + ".";
                else
                {
                    // The first acceptance of a verified teleport restarts the deadline at 15
                    // seconds for the position check, so the total wait can be the reply time plus
                    // 15.
                    if (!pending.ReplyAccepted && pending.VerifyTeleport)
                        pending.Deadline = Time.realtimeSinceStartup + CommandPositionTimeout;
                    pending.ReplyAccepted = true;
                }
            }
            // With scripted commands active, a rejection that was not expected fails the run even
            // if it is not tied to the pending command. An earlier failure message is kept.
            if (autoCommands != null && reply.Rejected && !reply.ExpectedRejection
                && commandConfirmationFailure == null)
                commandConfirmationFailure = "Unexpected system rejection: " + reply.ReplyKey
                    + ";command=" + reply.Command;
            automationReplies.Add(reply);
            Debug.Log("[ClientAutomation] command_reply " + JsonUtility.ToJson(reply));
        }
    }

    /// <summary>
    /// Plain chat needs no confirmation and returns true straight away. Any "@" text that reaches
    /// here is an unknown directive and ends the run as failed.
    /// </summary>
    bool BeginCommandConfirmation(string command, InputClient input, float now)
    {
        if (command.StartsWith("@", StringComparison.Ordinal))
        {
            Finish(false, "Unknown automation directive: " + command, input);
            return false;
        }
        if (!command.StartsWith("/", StringComparison.Ordinal)) return true;
        string[] parts = command.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        bool teleport = parts[0].Equals("/tp", StringComparison.OrdinalIgnoreCase)
            || parts[0].Equals("/teleport", StringComparison.OrdinalIgnoreCase);
        // A remote move, e.g. "/tp move Alice …", relocates someone else, so the robot's own
        // position is not checked.
        bool remoteObserved = parts.Length > 2 && parts[1].Equals("move", StringComparison.OrdinalIgnoreCase)
            && !parts[2].Equals("me", StringComparison.OrdinalIgnoreCase);
        // Teleport verification is skipped when a rejection is expected, because no movement
        // should follow. TeleportsBefore is the baseline that proves a new teleport landed.
        var pending = new PendingAutomationCommand
        {
            Command = command,
            Deadline = now + CommandReplyTimeout,
            ExpectedRejection = expectedCommandRejection,
            VerifyTeleport = teleport && !remoteObserved && expectedCommandRejection == null,
            TeleportsBefore = input.Teleports
        };
        Vector3 target;
        // A target is stored only for the form "/tp X Y Z". For example, "/tp 10 20 30" yields
        // (10,20,30), while "/tp Alice" leaves it null.
        if (teleport && parts.Length == 4 && TryAutomationPosition(parts, 1, out target))
            pending.Target = target;
        // Consumed here so an @expect-reject covers only this one slash command.
        expectedCommandRejection = null;
        lock (commandReplyGate) pendingAutomationCommand = pending;
        return true;
    }

    /// <summary>
    /// Returns true whenever the text is an expectation directive, including after a usage failure,
    /// and false for anything else.
    /// </summary>
    bool TryCommandExpectation(string command, InputClient input, float now)
    {
        const string rejectPrefix = "@expect-reject";
        const string posPrefix = "@expect-pos";
        if (command.StartsWith(rejectPrefix, StringComparison.Ordinal))
        {
            string[] parts = command.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // A second @expect-reject before a slash command is refused. The check parts[0] !=
            // rejectPrefix also refuses run-on forms such as "@expect-rejectx".
            if (parts.Length != 2 || parts[0] != rejectPrefix || !IsAutomationKey(parts[1])
                || expectedCommandRejection != null)
                Finish(false, "Usage: @expect-reject <reply_key> (one expectation per slash command).", input);
            else expectedCommandRejection = parts[1];
            return true;
        }
        if (!command.StartsWith(posPrefix, StringComparison.Ordinal)) return false;
        string[] p = command.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        Vector3 target;
        float tolerance;
        // Example: "@expect-pos 10 0 5 2" gives target (10,0,5), tolerance 2 and a deadline 15
        // seconds out.
        if (p.Length != 5 || p[0] != posPrefix || !TryAutomationPosition(p, 1, out target)
            || !TryAutomationFloat(p[4], out tolerance) || tolerance < 0f)
            Finish(false, "Usage: @expect-pos X Y Z TOL (finite world coordinates, nonnegative tolerance).", input);
        else
        {
            expectedPosition = target;
            expectedPositionTolerance = tolerance;
            expectedPositionDeadline = now + CommandPositionTimeout;
            // Stores the tick and teleport baselines now, so that only a position reported after
            // this point can satisfy the assertion.
            expectedPositionTick = input.LastServerTick;
            expectedPositionTeleports = input.Teleports;
        }
        return true;
    }

    /// <summary>
    /// InvariantCulture makes "1.5" parse the same under any locale. Strings such as "NaN" or
    /// "Infinity" parse, but are then refused.
    /// </summary>
    static bool TryAutomationFloat(string text, out float value)
    {
        return float.TryParse(text, NumberStyles.Float,
            CultureInfo.InvariantCulture, out value) && !float.IsNaN(value) && !float.IsInfinity(value);
    }

    /// <summary>
    /// Reads three tokens starting at start. Callers check the array length first (4 or 5 entries)
    /// so these indexes exist.
    /// </summary>
    static bool TryAutomationPosition(string[] parts, int start, out Vector3 target)
    {
        target = Vector3.zero;
        float x, y, z;
        if (!TryAutomationFloat(parts[start], out x) || !TryAutomationFloat(parts[start + 1], out y)
            || !TryAutomationFloat(parts[start + 2], out z)) return false;
        target = new Vector3(x, y, z);
        return true;
    }

    /// <summary>
    /// Returns true when it took charge of this frame: a failure, a pending command, or a pending
    /// position. That holds off the next scripted command. It returns false only when nothing is
    /// outstanding.
    /// </summary>
    bool UpdateCommandConfirmation(InputClient input, float now)
    {
        if (commandConfirmationFailure != null)
        {
            Finish(false, commandConfirmationFailure, input);
            return true;
        }
        PendingAutomationCommand pending = pendingAutomationCommand;
        if (pending != null)
        {
            // Example: target (10,20,30), received target (10,20,31) and authority (11,20,30) give
            // distances of 1 and 1, both within 3, so the command is verified once the teleport
            // count has risen. Without a Target, the first distance compares the received target
            // with itself.
            if (pending.ReplyAccepted && (!pending.VerifyTeleport
                || input.Teleports > pending.TeleportsBefore
                    && Vector3.Distance(input.LastTeleportTarget, pending.Target ?? input.LastTeleportTarget) <= TeleportPositionTolerance
                    && Vector3.Distance(input.LastAuthoritativePosition, pending.Target ?? input.LastTeleportTarget) <= TeleportPositionTolerance))
            {
                string evidence = "command_verified " + pending.Command
                    + (pending.ExpectedRejection == null ? "" : " expected_rejection=" + pending.ExpectedRejection);
                if (pending.VerifyTeleport) evidence += " authority=" + input.LastAuthoritativePosition
                    + ";target=" + (pending.Target ?? input.LastTeleportTarget);
                interactionResults.Add(evidence);
                Debug.Log(Tag + evidence);
                // Cleared under the lock because SendAutomationChat and ObserveAutomationChat read
                // this field under commandReplyGate.
                lock (commandReplyGate) pendingAutomationCommand = null;
                nextCommandAt = now + CommandIntervalSeconds;
            }
            else if (now > pending.Deadline)
            {
                // The message shows which wait ran out: the reply or the position. For teleports
                // it appends counts and positions to aid diagnosis.
                Finish(false, (pending.ReplyAccepted
                    ? "Command " + pending.Command + " has no verified authoritative teleport position."
                    : "Command " + pending.Command + " has no system reply within "
                        + CommandReplyTimeout.ToString(CultureInfo.InvariantCulture) + " seconds.")
                    + (pending.VerifyTeleport ? System.FormattableString.Invariant(
                        $" teleports={pending.TeleportsBefore}->{input.Teleports};target={pending.Target ?? input.LastTeleportTarget};receivedTarget={input.LastTeleportTarget};authority={input.LastAuthoritativePosition};serverTick={input.LastServerTick};tolerance={TeleportPositionTolerance}") : ""), input);
            }
            return true;
        }
        if (!expectedPosition.HasValue) return false;
        // Fresh means the tick has advanced or a teleport has landed since the assertion, so a
        // position already held before the assertion cannot satisfy it by itself.
        bool fresh = input.LastServerTick > expectedPositionTick
            || input.Teleports > expectedPositionTeleports;
        if (fresh && Vector3.Distance(input.LastAuthoritativePosition, expectedPosition.Value) <= expectedPositionTolerance)
        {
            string evidence = "position_verified target=" + expectedPosition.Value
                + ";authority=" + input.LastAuthoritativePosition
                + ";tolerance=" + expectedPositionTolerance;
            interactionResults.Add(evidence);
            Debug.Log(Tag + evidence);
            expectedPosition = null;
            nextCommandAt = now + CommandIntervalSeconds;
        }
        else if (now > expectedPositionDeadline)
            Finish(false, "Authoritative position verification timed out: target=" + expectedPosition.Value
                + ";actual=" + input.LastAuthoritativePosition + ";fresh=" + fresh
                + ";tolerance=" + expectedPositionTolerance, input);
        return true;
    }

    /// <summary>
    /// Does nothing without -autoFrameDirectory. Profiled captures need a debug build, and the
    /// capture starts from probeFirstFrame.
    /// </summary>
    void BeginFrameCapture()
    {
        if (frameCapture != null) throw new InvalidOperationException("A frame capture is already active.");
        string[] arguments = Environment.GetCommandLineArgs();
        string directory = RuntimePaths.Option(arguments, "-autoFrameDirectory");
        if (directory == null) return;
        bool profile = RuntimePaths.Option(arguments, "-autoFrameProfile") == "true";
        if (profile && !Debug.isDebugBuild) throw new InvalidOperationException("Binary frame captures require a Development player.");
        frameCapture = new FrameCapture(directory, probeFirstFrame, profile);
    }

    void RecordFrameCapture()
    {
        var capture = frameCapture;
        if (capture != null) capture.Record();
    }

    /// <summary>
    /// The field is cleared before writing, and a finally block disposes the capture, so a throwing
    /// Write still releases it and leaves no active capture behind.
    /// </summary>
    void EndFrameCapture(string label)
    {
        var capture = frameCapture;
        frameCapture = null;
        if (capture == null) return;
        try { capture.Write(label); }
        finally { capture.Dispose(); }
    }

    void OnDisable()
    {
        // The state is copied first because RestoreTargetingOverride clears these fields on
        // success.
        bool overrideActive = targetingOverrideActive;
        TargetingOverlay overlay = targetingOverrideOverlay;
        bool restored = RestoreTargetingOverride();
        // Unity's overloaded equality makes a destroyed overlay compare equal to null. The
        // override is dropped silently in that case.
        if (overrideActive && overlay == null)
        {
            // The session owned a reference to a scene-scoped component that is
            // being destroyed. There is no object left to restore; do not let
            // destruction order raise a Unity native-object callback.
            targetingOverrideActive = false;
            targetingOverrideOverlay = null;
        }
        else if (overrideActive && !restored)
            Debug.LogWarning("[ClientAutomation] targeting_probe restore failed during automation teardown");
        // The capture is disposed without Write, so teardown produces no capture output.
        var capture = frameCapture;
        frameCapture = null;
        if (capture != null) capture.Dispose();
    }

    /// <summary>
    /// The first call remembers the current overlay and its original state. Later calls keep using
    /// that same overlay even if TargetingOverlay.Instance changes, and return false once it is
    /// destroyed. The result reports whether the requested state actually took effect.
    /// </summary>
    bool SetTargetingOverride(bool enabled)
    {
        var instance = TargetingOverlay.Instance;
        if (instance == null) return false;
        if (!targetingOverrideActive)
        {
            targetingOverrideOverlay = instance;
            targetingWasEnabled = instance.enabled;
            targetingOverrideActive = true;
        }
        else if (targetingOverrideOverlay == null) return false;
        targetingOverrideOverlay.enabled = enabled;
        return targetingOverrideOverlay.enabled == enabled;
    }

    /// <summary>
    /// Returns true when no override is active. If the overlay has been destroyed it returns false
    /// and leaves the fields set for OnDisable to clear; otherwise it clears them only after
    /// confirming the restore.
    /// </summary>
    bool RestoreTargetingOverride()
    {
        if (!targetingOverrideActive) return true;
        var overlay = targetingOverrideOverlay;
        if (overlay == null) return false;
        overlay.enabled = targetingWasEnabled;
        if (overlay.enabled != targetingWasEnabled) return false;
        targetingOverrideActive = false;
        targetingOverrideOverlay = null;
        return true;
    }

    string LiveStageName
    {
        get
        {
            // Indexes past the table read as "complete", so advancing liveStage beyond the last
            // name never throws.
            return liveStage < LiveStageNames.Length ? LiveStageNames[liveStage] : "complete";
        }
    }

    void ObserveAutomationPacket(NetworkPacket packet)
    {
        // Chat is classified here and not returned early, so it also reaches observedPackets below
        // unless the queue is full.
        if (packet.PacketType == Packets.ChatMessage)
            ObserveAutomationChat(packet);
        if (packet.PacketType == Packets.ServerStopping)
        {
            lock (automationSyncGate) automationCursor.MarkStale();
        }
        if (packet.PacketType == Packets.StateSync)
        {
            lock (automationSyncGate)
            {
                try
                {
                    StateSyncBatch batch = StateSyncBatch.Decode(packet.PacketData);
                    // A batch the cursor does not apply is dropped whole. Only snapshot batches
                    // are queued as packets in their own right.
                    if (automationCursor.Accept(batch) != StateSyncResult.Applied) return;
                    if (batch.Snapshot) observedPackets.Enqueue(packet);
                    // Each operation is re-dispatched as its own packet, so the counters and
                    // queues see unpacked traffic. C# lock re-enters on the same thread, so a
                    // nested batch does not deadlock.
                    foreach (StateSyncOperation operation in batch.Operations)
                        ObserveAutomationPacket(new NetworkPacket { PacketType = operation.PacketType, PacketData = operation.Payload });
                }
                catch (FormatException) { }
            }
            return;
        }
        if (packet.PacketType == Packets.TerrainEcologyData)
            Interlocked.Increment(ref chunksReceived);
        if (packet.PacketType == Packets.TerrainChunkUnload)
            Interlocked.Increment(ref chunkUnloads);
        if (packet.PacketType == Packets.NpcUpdate)
            Interlocked.Increment(ref npcUpdates);
        // The high-frequency projections would drown the queue.
        if (packet.PacketType == Packets.EntityMoved
            || packet.PacketType == Packets.NpcUpdate
            || packet.PacketType == Packets.TerrainEcologyData
            || observedPackets.Count >= 4096) return;
        observedPackets.Enqueue(packet);
    }

    /// <summary>
    /// Acts only once per request, and only after the scene has returned to the server-address
    /// state. It resets automationCursor under the same gate ObserveAutomationPacket uses before
    /// reconnecting to liveEndpoint.
    /// </summary>
    void UpdateLiveReconnect()
    {
        if (!liveReconnectRequested || UnitySceneManager.GameState != ForeverGameState.AskForServerIP) return;
        liveReconnectRequested = false;
        lock (automationSyncGate) automationCursor.Reset();
        // A failed connect ends the run, passing null for the input.
        if (!GameClient.Connect(liveEndpoint, 0, true))
            Finish(false, "Live-State reconnect transport failed.", null);
    }
}
