/*
 * Drives one client through a scripted series of interaction steps and supplies the helpers those
 * steps need. StartStep turns the current `step` into a request: a chat command, a raw packet, a
 * spawn or destroy request, or an NPC talk. Before sending, it stores baselines such as
 * `teleportsBefore`, `timeBefore`, `adminStart` and the harvest cell/layer/index, which later
 * checks compare against. RunCraftFixture carries out crafting-fixture commands, and
 * CraftFixtureReady reports whether the condition a command waits on holds. The search helpers
 * find build ground, a harvest target or a fruit drop, and IsHarvestDelta matches vegetation delta
 * packets against the stored harvest target.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using KinematicCharacterController;
using forever.Networking.NetworkPacket;
using forever.Networking.Serializers;
using forever.RuntimeSupport;
using forever.Terrain;
using forever.Terrain.Unity;
using forever.Goap.Protocol;
using forever.Networking.Types;

public sealed partial class ClientTestAutomation : MonoBehaviour
{
    /// <summary>
    /// Returns true after logging `interaction_started` once a step's request has gone out, or when
    /// the step needs nothing sent. It returns false when no request went out: either Finish has
    /// already reported a failure, or one or more steps were marked skipped and `step` was advanced
    /// past them. Some preconditions (no player inventory, no clock or permission) also return
    /// false without calling Finish.
    /// </summary>
    bool StartStep(InputClient input)
    {
        // A step with no case here, such as GoapInspect's neighbours handled elsewhere, sends
        // nothing and falls through to the log line and a true result.
        switch (step)
        {
            case Step.Chat:
                // The client does not echo chat back to its sender, so an
                // accepted line is invisible on this client's screen: the
                // echo log and the server log together are the proof.
                chatToken = $"e2e chat {playerName} {UnityEngine.Random.Range(100000, 999999)}";
                SendAutomationChat(chatToken);
                break;

            case Step.BuildableAssets:
                // Cleared before the request goes out, so whatever is collected afterwards answers
                // this request.
                automationBuildables.Reset();
                NetworkClientPacketHandler.RequestBuildableAssets();
                break;

            case Step.Inventory:
                // Takes the first InventoryComponent flagged IsPlayer among loaded objects. When
                // there is none, nothing is sent and the step does not start.
                var inventory = Array.Find(FindObjectsOfType<InventoryComponent>(), c => c.IsPlayer);
                if (inventory == null)
                {
                    return false;
                }
                // Built as a raw packet: the type is RequestInventory and the payload is the
                // serialized inventory Id.
                GameClient.NetworkClient.Send(new NetworkPacket
                {
                    PacketType = (int)PacketType.RequestInventory,
                    PacketData = UnitySerializer.Serialize(inventory.Id),
                });
                break;

            case Step.BuildRejected:
                // The target point is the motor's transient position plus 60 m along its forward.
                // It is converted to world coordinates before serializing, the same conversion the
                // other spawn requests use.
                var motor = input.Character.Motor;
                // Request a spawn 60 m ahead, out of reach.
                GameClient.RequestSpawnObject(buildAsset,
                    UnitySerializer.ToSVector3(FloatingOrigin.ToWorldVector3(motor.TransientPosition + motor.CharacterForward * 60f)),
                    UnitySerializer.ToSQuaternion(motor.TransientRotation),
                    1f, 0f, storage: false, consumeItem: false);
                break;

            case Step.DestroyRejected:
                // A fresh guid cannot be placed anywhere, so authority rejects the removal.
                GameClient.RequestDestroyWorldEntity(Guid.NewGuid().ToString());
                break;

            case Step.Build:
                // Searches the ring of probe points around the character. With no terrain hit, the
                // run is finished as a failure rather than sending a spawn at an arbitrary spot.
                if (!TryFindFreeBuildPoint(input.Character.Motor, out var buildHit))
                {
                    Finish(false, "Interaction Build: no free terrain around the character.", input);
                    return false;
                }
                // Stored in world coordinates for later use. The rotation turns world up onto the
                // terrain normal, so the object sits flush with the slope.
                buildPoint = FloatingOrigin.ToWorldVector3(buildHit.point);
                GameClient.RequestSpawnObject(buildAsset,
                    UnitySerializer.ToSVector3(buildPoint),
                    UnitySerializer.ToSQuaternion(Quaternion.FromToRotation(Vector3.up, buildHit.normal)),
                    1f, 0f, storage: false, consumeItem: false);
                break;

            case Step.Destroy:
                GameClient.RequestDestroyWorldEntity(builtEntityId.ToString());
                break;

            case Step.HarvestRejected:
                // TryFindHarvestTarget fills `harvestCell`, `harvestLayer`, `harvestIndex` and
                // `harvestSpecies`. Without a target, SkipHarvest marks the whole harvest block
                // skipped and advances `step`.
                if (!TryFindHarvestTarget(input))
                {
                    return SkipHarvest();
                }
                // An index never present in the cell: nothing there to remove.
                GameClient.RequestDestroyWorldEntity(
                    VegetationId.Format(harvestCell, harvestLayer, 999999));
                break;

            case Step.Harvest:
                // No new search here: this reuses the target found during HarvestRejected, so the
                // rejected request must come first in Step order.
                GameClient.RequestDestroyWorldEntity(
                    VegetationId.Format(harvestCell, harvestLayer, harvestIndex));
                break;

            case Step.AdminTime:
                // The GM account `tester` bypasses every server permission check
                // and every gameplay rule. Both the clock and teleports are
                // verified through authoritative feedback rather than assumed.
                if (MapManager.Clock is null || !ClientPermissions.Has("world.geo"))
                {
                    return false;
                }
                // Baseline for the clock check that follows the `/time` command.
                timeBefore = MapManager.Clock.ElapsedHours;
                // InvariantCulture keeps the decimal separator a dot whatever the machine's locale
                // is, so the server can parse the command.
                SendAutomationChat(playerName + ": /time +" + FastForwardHours.ToString(CultureInfo.InvariantCulture));
                break;

            case Step.AdminTeleport:
            {
                var position = FloatingOrigin.ToWorldVector3(input.Character.Motor.TransientPosition);
                // Latitude/longitude of the current spot, teleported 20 degrees:
                // north below 60, south above 60. The terrain-chosen course is
                // verified against the received position.
                var latitude = Math.Asin(Mathf.Clamp(position.normalized.y, -1f, 1f)) * 180 / Math.PI;
                var longitude = Math.Atan2(position.x, position.z) * 180 / Math.PI;
                var goalLatitude = latitude + (latitude > 60 ? -20 : 20);
                var latitudeRadians = goalLatitude * Math.PI / 180;
                var longitudeRadians = longitude * Math.PI / 180;
                // Inverse of the conversion above: `teleportGoal` is the unit direction of the
                // goal latitude/longitude, and TimeoutDetail reports the angle between it and the
                // current position.
                teleportGoal = new Vector3(
                    (float)(Math.Cos(latitudeRadians) * Math.Sin(longitudeRadians)),
                    (float)Math.Sin(latitudeRadians),
                    (float)(Math.Cos(latitudeRadians) * Math.Cos(longitudeRadians)));
                // `teleportsBefore` lets later checks see that a new teleport arrived.
                // `adminStart` is the spot AdminReturn sends the character back to.
                teleportsBefore = input.Teleports;
                adminStart = position;
                npcRate.Freeze();
                SendAutomationChat(string.Format(CultureInfo.InvariantCulture,
                    "{0}: /tp geo {1:F4} {2:F4}", playerName, goalLatitude, longitude));
                break;
            }

            case Step.FallGuard:
            {
                // Below the starting position but outside debug-noclip range:
                // the server applies a real transient, and every view except
                // this client's own loses sight of the character until the
                // return — which is exactly the invariant under test. The
                // spot is the normal above the character, so the offset
                // invariant is exact rather than angle-sensitive.
                var before = FloatingOrigin.ToWorldVector3(input.Character.Motor.TransientPosition);
                // Same direction from the world centre, but FallGuardDepth closer to it. Example:
                // before = (0, 1000, 0) with depth d gives (0, 1000 − d, 0).
                var guard = before - before.normalized * FallGuardDepth;
                teleportsBefore = input.Teleports;
                SendAutomationChat(string.Format(CultureInfo.InvariantCulture,
                    "{0}: /tp {1:F2} {2:F2} {3:F2}", playerName, guard.x, guard.y, guard.z));
                break;
            }

            case Step.AdminReturn:
                // Half a metre above the starting ground: terrain regenerates
                // slightly differently at the round-tripped position, so the
                // exact spot can land a hair too deep and lose the snap.
                var back = adminStart + adminStart.normalized * 0.5f;
                teleportsBefore = input.Teleports;
                SendAutomationChat(string.Format(CultureInfo.InvariantCulture,
                    "{0}: /tp {1:F2} {2:F2} {3:F2}", playerName, back.x, back.y, back.z));
                break;

            case Step.WaterInfo:
                // Only this one step is skipped. Incrementing `step` here is what moves the
                // sequence on, because false means nothing was sent.
                if (!MapManager.IsProcedural)
                {
                    interactionResults.Add($"{step}:skipped:legacy_terrain");
                    step++;
                    return false;
                }
                // The map was filled with water at world creation; any player
                // may ask for the local body of water.
                SendAutomationChat(playerName + ": /water");
                break;

            case Step.FruitDrop:
                if (!MapManager.IsProcedural)
                {
                    // On legacy terrain every step from FruitDrop through GoapView inclusive is
                    // recorded as skipped, one result line each.
                    while (step <= Step.GoapView)
                    {
                        interactionResults.Add($"{step}:skipped:legacy_terrain");
                        step++;
                    }
                    return false;
                }
                SendAutomationChat(playerName + ": /fruit 3");
                break;

            case Step.FruitPickup:
                // Uses the harvest fields again. TryFindFruit overwrites them with the
                // cell/layer/index parsed from the fruit's id.
                GameClient.RequestDestroyWorldEntity(
                    VegetationId.Format(harvestCell, harvestLayer, harvestIndex));
                break;

            case Step.GoapView:
                // GoapView sends nothing. When GOAP is disabled, every step from here through
                // GoapTalk is marked skipped instead.
                if (!expectGoap)
                {
                    while (step <= Step.GoapTalk)
                    {
                        interactionResults.Add($"{step}:skipped:goap_disabled");
                        step++;
                    }
                    return false;
                }
                break;

            case Step.GoapStatus:
                SendAutomationChat(playerName + ": /goap status");
                break;

            case Step.GoapTeleportCity:
                // A null Dashboard short-circuits the whole chain to null, which lands in the same
                // failure as an empty settlement list.
                var city = GoapClientView.Dashboard?.Settlements
                    .FirstOrDefault()?.Name;
                if (string.IsNullOrEmpty(city))
                {
                    Finish(false,
                        "Interaction GoapTeleportCity: the dashboard lists no settlement.",
                        input);
                    return false;
                }
                teleportsBefore = input.Teleports;
                SendAutomationChat(playerName + ": /tp city " + city);
                break;

            case Step.GoapTeleportNpc:
                teleportsBefore = input.Teleports;
                SendAutomationChat(playerName + ": /tp npc " + goapNpcId);
                break;

            case Step.GoapInspect:
                // Only the start time is recorded, with unscaled time so that time scaling does
                // not stretch the wait.
                inspectRequestedAt = Time.unscaledTime;
                break;

            case Step.GoapTalk:
                var talkNpc = goapNpcId;
                // The resident must already have a position proxy on this client. The talk retry
                // state is then reset, so each run starts at attempt 1 with no retry or teleport
                // pending.
                if (!NetEntityUpdateHandler.TryGetNpcPosition(talkNpc, out _))
                {
                    Finish(false, "Interaction GoapTalk: no proxy for resident '" + goapNpc + "'.", input);
                    return false;
                }
                talkAttempts = 1;
                talkRetryRequested = false;
                talkTeleportPending = false;
                talkSentAt = Time.realtimeSinceStartup;
                GameClient.RequestNpcTalk(talkNpc);
                break;

            case Step.PlayerBlueprint:
                // Cleared first, so PlayerDeliver cannot act on a site left over from an earlier
                // placement.
                playerSiteId = Guid.Empty;
                playerSiteWorksite = null;
                // The server hands out the allowed blueprints, so an empty
                // list means missing recipes.
                if (GoapClientView.Blueprints.Count == 0)
                {
                    Finish(false,
                        "Interaction PlayerBlueprint: the server sent no blueprints.", input);
                    return false;
                }
                // Counter and retry clock used by RequestPlayerSite. `placeAttempts` carries over
                // between its calls until this reset.
                placeAttempts = 0;
                retryPlaceAt = -1f;
                staleSites.Clear();
                // Sites of other tester accounts near the character are queued
                // for removal before the new site is placed.
                foreach (var stale in GoapClientView.FindPlayerSites(
                    owner => owner != playerName &&
                        owner.StartsWith("tester", StringComparison.Ordinal),
                    input.Character.Motor.TransientPosition, radius: StaleSiteRadius))
                {
                    staleSites.Enqueue(stale);
                }
                // While stale sites remain, no placement is sent now: `retryPlaceAt` is set to the
                // current time and the step still reports started. Without stale sites, placement
                // happens immediately.
                cleaningSites = staleSites.Count > 0;
                if (cleaningSites)
                {
                    Debug.Log(Tag + $"player_site_cleanup stale={staleSites.Count}");
                    retryPlaceAt = Time.realtimeSinceStartup;
                }
                else if (!RequestPlayerSite(input))
                {
                    return false;
                }
                break;

            case Step.PlayerDeliver:
                // Both values must be filled in by the placement acknowledgement.
                // RequestPlayerSite itself sets only the worksite.
                if (playerSiteId == Guid.Empty || string.IsNullOrEmpty(playerSiteWorksite))
                {
                    Finish(false, "Interaction PlayerDeliver: no acknowledged placement ID/worksite.", input);
                    return false;
                }
                // The delivery request is sent later. This flag starts false so TimeoutDetail can
                // tell which reply is awaited.
                deliverSent = false;
                break;

            case Step.PlayerSiteRemove:
                retryPlaceAt = -1f;
                // GOAP sites are removed through the generic destroy request, using a
                // `goap:`-prefixed id.
                GameClient.RequestDestroyWorldEntity("goap:" + playerSiteId);
                break;

            case Step.AdminTeleportPlayer:
                if (string.IsNullOrEmpty(teleportToPlayer))
                {
                    // No second account was in the world: the step cannot be
                    // exercised, and a skip is a subtest result, not a failure.
                    interactionResults.Add(step + ":skipped:no_second_client");
                    step++;
                    return false;
                }
                teleportsBefore = input.Teleports;
                SendAutomationChat(playerName + ": /tp player " + teleportToPlayer);
                break;
        }

        Debug.Log(Tag + $"interaction_started step={step}");
        return true;
    }

    /// <summary>
    /// Extra text for a timeout message. For PlayerDeliver it gives site, worksite, whether the
    /// delivery was sent and whether the site view exists. For the three teleport steps it gives
    /// the teleport counter against the baseline, the angle to `teleportGoal`, grounding state,
    /// surface offset and position. Every other step gets an empty string.
    /// </summary>
    string TimeoutDetail(InputClient input)
    {
        if (step == Step.PlayerDeliver)
        {
            return $" site={playerSiteId};worksite={playerSiteWorksite};deliverySent={deliverSent}" +
                $";siteViewPresent={GoapClientView.TryGetBuilding(playerSiteId, out _)}" +
                (deliverSent ? ";waiting=authoritative_delivery_reply" : ";waiting=matching_authoritative_site_view");
        }
        if (step != Step.AdminTeleport && step != Step.FallGuard && step != Step.AdminReturn) return "";
        var position = FloatingOrigin.ToWorldVector3(input.Character.Motor.TransientPosition);
        var status = input.Character.Motor.GroundingStatus;
        // The angle is measured against `teleportGoal` for all three steps, but only AdminTeleport
        // sets that goal.
        return $" teleports={input.Teleports}/{teleportsBefore} angle={Vector3.Angle(position, teleportGoal):F2}" +
            $" found={status.FoundAnyGround}" + $" stable={status.IsStableOnGround} offset={SurfaceOffset(position):F1}" +
            $" position={position}";
    }

    /// <summary>
    /// Takes an existing workbench site as the crafting fixture instead of building one. It refuses
    /// when a fixture is already tracked, the id does not parse, or the building is unknown. Only
    /// on success does it set `craftFixtureSite` and `craftFixturePlaced`.
    /// </summary>
    void AdoptCraftFixture(string site, InputClient input)
    {
        Guid requested;
        GameObject target;
        GoapBuildingTarget building;
        Renderer renderer;
        Collider collider;
        Vector3 characterPosition;
        float distance;
        string detail;
        if (craftFixtureSite != Guid.Empty || craftFixturePlaced)
        {
            Finish(false, "A crafting fixture is already active: " + craftFixtureSite, input);
            return;
        }
        // `building` is assigned inside the condition, so short-circuiting means it is only read
        // after both the parse and the lookup succeed.
        if (!Guid.TryParse(site, out requested) || !GoapClientView.TryGetBuilding(requested, out target) || (building = target.GetComponent<GoapBuildingTarget>()) is null)
        {
            Finish(false, "Workbench to adopt is not known to the client: " + site, input);
            return;
        }
        renderer = target.GetComponent<Renderer>();
        collider = target.GetComponent<Collider>();
        characterPosition = input.Character.Motor.TransientPosition;
        // With a collider, distance is measured to its nearest surface point, so a large workbench
        // counts as near once its edge is within reach. Without one, the object's pivot is used.
        distance = Vector3.Distance(characterPosition, collider == null ? target.transform.position : collider.ClosestPoint(characterPosition));
        // Every condition must hold: rendered and enabled, completed, the expected worksite, a
        // known local character owning it (case-insensitive) and within CraftFixtureReach.
        if (renderer == null || !renderer.enabled || !building.Completed || building.WorksiteId != craftFixtureWorksite
            || string.IsNullOrEmpty(GameClient.LocalCharacterName)
            || !string.Equals(building.OwnerPlayer, GameClient.LocalCharacterName, StringComparison.OrdinalIgnoreCase) || distance > CraftFixtureReach)
        {
            // The failure text lists every checked value, so one log line shows which condition
            // failed.
            Finish(false, FormattableString.Invariant($"Cannot adopt {requested}: rendered={renderer != null && renderer.enabled};completed={building.Completed};") +
                FormattableString.Invariant($"worksite={building.WorksiteId};owner={building.OwnerPlayer};character={GameClient.LocalCharacterName};account={playerName};distance={distance:0.0}"), input);
            return;
        }
        craftFixtureSite = requested; craftFixturePlaced = true;
        // The adoption proves this exact object was reconstructed, not merely
        // acknowledged, before the crafting panel can use it as a target.
        detail = FormattableString.Invariant($"crafting_fixture adopted {craftFixtureSite} distance={distance:0.0}");
        interactionResults.Add(detail);
        Debug.Log(Tag + detail);
    }

    /// <summary>
    /// Wait conditions for crafting-fixture commands. Any command without a case is ready at once,
    /// so it never blocks.
    /// </summary>
    bool CraftFixtureReady(string command, InputClient input)
    {
        switch (command)
        {
            // Ready once the tracked site exists on this client and matches the expected site id
            // and worksite.
            case "await_workbench_site": return GoapClientView.TryGetBuilding(craftFixtureSite, out var site) && MatchesAutomationSite(site.GetComponent<GoapBuildingTarget>(), craftFixtureSite, craftFixtureWorksite, false);
            case "await_workbench_completed": return craftFixtureSite != Guid.Empty && GoapClientView.TryGetBuilding(craftFixtureSite, out var completed) && completed.GetComponent<GoapBuildingTarget>() is { } building && building.Completed;
            // Also ready when no fixture is tracked at all, so removal never waits on an empty id.
            case "await_workbench_removed": return craftFixtureSite == Guid.Empty || !GoapClientView.TryGetBuilding(craftFixtureSite, out _);
            // Ready when there is no current panel or its job is not active.
            case "await_job_end": return PlayerCraftPanel.Current is not { Active: true };
            case "await_job_completed":
                var status = PlayerCraftPanel.Current;
                // A finished job must have a non-empty id that differs from `craftJobBeforeStart`,
                // so a job left from before the start cannot satisfy the wait. It must also be
                // inactive with a phase past Idle.
                return status is not null && status.JobId != Guid.Empty && status.JobId != craftJobBeforeStart
                    && !status.Active && status.Phase != PlayerCraftPhase.Idle;
            default: return true;
        }
    }

    /// <summary>
    /// Returns true for every known command, including those that end in Finish. Returns false only
    /// for a command this switch does not handle.
    /// </summary>
    bool RunCraftFixture(string command, InputClient input)
    {
        switch (command)
        {
            case "build_workbench":
                // Placement is refused when a fixture is already placed, the server offers no
                // blueprint for the worksite, or no probe point finds free terrain.
                if (craftFixturePlaced || !GoapClientView.Blueprints.Any(b => b.WorksiteId == craftFixtureWorksite)
                    || !TryFindFreeBuildPoint(input.Character.Motor, out var fixtureHit))
                {
                    Finish(false, "Crafting fixture already placed, blueprint not offered or no free ground: " + craftFixtureWorksite, input);
                    return true;
                }
                // Records the ids of every building present before placement, so a site that
                // appears afterwards can be told apart from old ones.
                craftFixtureKnownSites.Clear();
                foreach (var site in FindObjectsOfType<GoapBuildingTarget>()) craftFixtureKnownSites.Add(site.Id);
                craftFixturePlaced = true;
                // The facing is the horizontal direction from character to ground point. If that
                // is shorter than about 3 cm (squared length 0.001), the character's forward is
                // used instead.
                var fixtureDirection = Vector3.ProjectOnPlane(fixtureHit.point - input.Character.Motor.TransientPosition, input.Character.Motor.CharacterUp);
                craftFixturePlacementId = SendAutomationBlueprint(craftFixtureWorksite, FloatingOrigin.ToWorldVector3(fixtureHit.point),
                    ClickToBuild.BlueprintYaw(fixtureHit.point, fixtureDirection.sqrMagnitude > 0.001f ? fixtureDirection.normalized : input.Character.Motor.CharacterForward));
                interactionResults.Add("crafting_fixture_place " + craftFixtureWorksite);
                return true;
            case "await_workbench_site":
            case "await_workbench_completed":
            case "await_job_end":
                // These commands only log and record the tracked site. The condition each waits on
                // is the matching case in CraftFixtureReady.
                interactionResults.Add(string.Format("crafting_fixture {0} site={1}", command, craftFixtureSite));
                Debug.Log(Tag + string.Format("crafting_fixture {0} site={1}", command, craftFixtureSite));
                return true;
            case "await_job_completed":
                var status = PlayerCraftPanel.Current;
                // Stricter than the wait condition: here only the Done phase passes, while the
                // wait accepts any phase past Idle.
                if (status is null || status.Phase != PlayerCraftPhase.Done)
                {
                    Finish(false, "Craft job did not complete: " + PlayerCraftPanel.DiagnosticSnapshot, input);
                    return true;
                }
                interactionResults.Add("crafting_fixture await_job_completed " + PlayerCraftPanel.DiagnosticSnapshot);
                return true;
            case "deliver_workbench":
                if (craftFixtureSite == Guid.Empty)
                {
                    Finish(false, "No placed crafting fixture to supply.", input);
                    return true;
                }
                GameClient.RequestDeliverToSite(craftFixtureSite.ToString());
                return true;
            case "open_workbench":
                // On failure `opened` carries the probe's message, which goes into the failure
                // text.
                if (!CraftingPanel.RunProbe(new[] { "open", craftFixtureSite.ToString() }, out var opened))
                {
                    Finish(false, "Crafting probe failed: " + opened, input);
                    return true;
                }
                interactionResults.Add("crafting_probe open_workbench;" + CraftingPanel.DiagnosticSnapshot);
                return true;
            case "remove_workbench":
                if (craftFixtureSite == Guid.Empty)
                {
                    Finish(false, "No crafting fixture to remove.", input);
                    return true;
                }
                // The panel is closed before the removal request, so it is not left targeting a
                // site that is going away.
                CraftingPanel.ClosePanel();
                GameClient.RequestDestroyWorldEntity("goap:" + craftFixtureSite);
                return true;
            case "await_workbench_removed":
                interactionResults.Add("crafting_fixture_removed " + craftFixtureSite);
                // All fixture state is cleared, so a later build_workbench starts from scratch.
                craftFixtureSite = Guid.Empty; craftFixturePlacementId = 0; craftFixturePlaced = false;
                craftFixtureKnownSites.Clear();
                return true;
        }
        return false;
    }

    /// <summary>
    /// Requests one blueprint near the character.
    /// </summary>
    bool RequestPlayerSite(InputClient input)
    {
        // CharacterForward stays on its first-build forward while the move
        // controller steers, so the path comes from the current heading: walk
        // around the character and finish with distance control, because a
        // hard timeout with a stale past-target distance would place the site
        // beyond the crafting reach.
        var position = input.Character.Motor.TransientPosition;
        var up = FloatingOrigin.Up(position);
        var heading = Vector3.ProjectOnPlane(input.Character.transform.forward, up).normalized;
        RaycastHit hit = default;
        var direction = heading;
        var found = false;
        // Up to 8 probes per call. Because `placeAttempts` persists between calls, a retry
        // continues the spiral instead of repeating it. The distance is 5 m for attempts 0–1, 5.5
        // m for 2–3, 6 m for 4–5, 6.5 m for 6–7, and capped at 7 m from attempt 8. The direction
        // turns 137° per attempt: 0°, 137°, 274°, and so on.
        for (var attempt = 0; attempt < 8 && !found; attempt++)
        {
            var distance = Mathf.Min(7f, 5f + 0.5f * (placeAttempts / 2));
            direction = Quaternion.AngleAxis(placeAttempts * 137f, up) * heading;
            // The ray starts 20 m above the probe point and reaches 40 m down, so ground up to 20
            // m below the character's level is still found. Trigger colliders are ignored.
            var probe = position + direction * distance + up * 20f;
            placeAttempts++;
            found = Physics.Raycast(probe, -up, out hit, 40f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                    && ClickToBuild.IsInSight(position, hit.point, 0.6f)
                    && Vector3.Distance(position, hit.point) <= MaxFixtureReach;
        }
        if (!found)
        {
            Finish(false, "Interaction PlayerBlueprint: no ground next to the character.", input);
            return false;
        }

        // Prefer the house, then a blueprint without a tool condition: a fresh
        // account starts with bare hands.
        var worksite = GoapClientView.Blueprints
            .FirstOrDefault(b => b.WorksiteId == "House")
            ?? GoapClientView.Blueprints.FirstOrDefault(b => string.IsNullOrEmpty(b.Tools))
            ?? GoapClientView.Blueprints[0];
        Debug.Log(Tag + $"player_site_place blueprint={worksite.WorksiteId};attempt={placeAttempts};distance={Vector3.Distance(position, hit.point):F1}");
        // Only the worksite is known when the request is sent. `playerSiteId` stays empty until
        // the placement is acknowledged.
        playerSiteWorksite = worksite.WorksiteId;
        SendAutomationBlueprint(worksite.WorksiteId, FloatingOrigin.ToWorldVector3(hit.point),
            ClickToBuild.BlueprintYaw(hit.point, direction));
        return true;
    }

    /// <summary>
    /// Tries 24 points: 8 directions 45° apart from the character's forward, on rings at 4, 7 and
    /// 10 m. `firstProbe` rotates the starting point. Example: n = 10 gives 2 × 45 = 90° on the 7 m
    /// ring. A hit counts only on a collider named `TerrainCollider_…` that is within
    /// MaxFixtureReach and in sight. On failure `hit` is reset to default.
    /// </summary>
    static bool TryFindFreeBuildPoint(KinematicCharacterController.KinematicCharacterMotor motor,
        out RaycastHit hit, int firstProbe = 0)
    {
        var up = motor.CharacterUp;

        // Wall placement validates that the client supplied a surface normal:
        // any hit on terrain works for both kinds.
        for (var probe = 0; probe < 24; probe++)
        {
            var n = (probe + firstProbe) % 24;
            var direction = Quaternion.AngleAxis((n % 8) * 45f, up) * motor.CharacterForward;
            var from = motor.TransientPosition + direction * (4f + (n / 8) * 3f) + up * 5f;
            // Each ray starts 5 m above the probe point and reaches 20 m down.
            if (Physics.Raycast(from, -up, out hit, 20f)
                && hit.collider.name.StartsWith("TerrainCollider_", StringComparison.Ordinal)
                && Vector3.Distance(motor.TransientPosition, hit.point) <= MaxFixtureReach
                && ClickToBuild.IsInSight(motor.TransientPosition, hit.point, 0.6f))
            {
                return true;
            }
        }

        hit = default;
        return false;
    }

    /// <summary>
    /// Same rule as the preview, hover reach and click (which must share one
    /// contract, or greying, aiming and the server disagree): the nearest
    /// instance to the camera ray of a harvestable, reachable type with
    /// unobstructed line of sight, so the first eligible candidate is the
    /// best one.
    /// </summary>
    bool TryFindHarvestTarget(InputClient input)
    {
        // Without a procedural view and its vegetation there is nothing to search, so the caller
        // skips harvesting.
        var view = MapManager.ProceduralView;
        if (view == null || view.Vegetation is null)
        {
            return false;
        }

        // Only trees, bushes and rocks are searched. Other layers are never picked as a harvest
        // target.
        var layers = new[]
        {
            VegetationLayer.Trees,
            VegetationLayer.Bushes, VegetationLayer.Rocks,
        };
        var position = input.Character.Motor.TransientPosition;
        // Line of sight is judged from an eye point 1.6 m above the character along local up.
        var eye = position + FloatingOrigin.Up(position) * 1.6f;
        if (!view.Vegetation.FindNearest(
            FloatingOrigin.ToWorld(position), HarvestSearchRadius, layers,
            candidate =>
            {
                // A candidate is rejected if its species is excluded or cannot be harvested now.
                // Otherwise it must be visible at a point on its trunk.
                var species = view.Vegetation.Catalog[(int)candidate.Species];
                if (unharvestableSpecies.Contains(species.Id)) return false;
                if (!ClickToBuild.CanHarvestNow(species.Layer.ToString(), species.Id)) return false;
                var local = FloatingOrigin.ToLocal(candidate.Position);
                var up = FloatingOrigin.Up(local);
                // The aim height is the eye height clamped to the scaled collider height, with a
                // 0.3 m minimum, and the aim point sits 0.2 m below that. Example: collider height
                // 4 at scale 0.5 gives 2 m; an eye 1.6 m above the base gives along = 1.6, so the
                // aim point is 1.4 m up. The allowed miss is the scaled radius plus 1 m.
                var height = Mathf.Max(species.ColliderHeight * candidate.Scale,
                    0.3f);
                var along = Mathf.Clamp(Vector3.Dot(eye - local, up), 0.1f, height);
                return ClickToBuild.IsInSight(position,
                    local + up * along - up * 0.2f, species.ColliderRadius * candidate.Scale + 1f);
            },
            out harvestCell, out harvestLayer, out var target))
        {
            return false;
        }

        // FindNearest writes `harvestCell` and `harvestLayer` directly. The index and species id
        // come from the returned target.
        harvestIndex = target.Index;
        harvestSpecies = view.Vegetation.Catalog[(int)target.Species].Id;
        Debug.Log("[ClientAutomation] harvest_target id="
            + VegetationId.Format(harvestCell, harvestLayer, harvestIndex) + ";species=" + harvestSpecies);

        return true;
    }

    /// <summary>
    /// Picks the nearest apple or cherry drop that has not been rejected yet.
    /// </summary>
    bool TryFindFruit(Vector3 position)
    {
        // Only apple and cherry drops qualify. A drop counts as already rejected only if both its
        // index and its position match an entry in `rejectedFruit`.
        if (!ClickToBuild.TryFindPickup(
            position, out var id, out var species, out var found,
            s => s == "apple" || s == "cherry",
            candidate => !rejectedFruit.Exists(
                r => r.Index == candidate.Index && r.Position.Equals(candidate.Position))))
        {
            return false;
        }

        fruitTarget = found;
        // Parsing the pickup id fills the same harvest fields the FruitPickup request uses.
        if (!VegetationId.TryParse(id, out harvestCell, out harvestLayer, out harvestIndex))
        {
            return false;
        }

        harvestSpecies = species;
        Debug.Log($"[ClientAutomation] fruit_target id={id};species={species}");
        return true;
    }

    /// <summary>
    /// Marks the remaining harvest steps per reason: a procedural world
    /// without a target is distinguishable from legacy terrain.
    /// </summary>
    bool SkipHarvest()
    {
        // `no_target` means a procedural world where TryFindHarvestTarget found nothing, and
        // `legacy_terrain` means a non-procedural map.
        var reason = MapManager.IsProcedural ? "no_target" : "legacy_terrain";
        // Every step from the current one through FruitBooked (the booking of the fruit pickup) is
        // skipped, so the Step order defines the harvest block. It returns false because step has
        // already advanced past the skipped steps.
        while (step <= Step.FruitBooked)
        {
            interactionResults.Add($"{step}:skipped:{reason}");
            step++;
        }

        Debug.Log(Tag + $"interaction_skipped harvest;reason={reason}");
        return false;
    }

    /// <summary>
    /// True only for a VegetationDelta packet that holds an entry matching the stored cell, layer
    /// and index together. Any other packet type returns false before decoding.
    /// </summary>
    bool IsHarvestDelta(NetworkPacket packet)
    {
        if (packet.PacketType != (int)PacketType.VegetationDelta)
        {
            return false;
        }

        // A fresh list is used on every call, so entries from earlier packets never match.
        var entries = new List<VegetationDeltaCodec.Entry>();
        VegetationDeltaCodec.Decode(packet.PacketData, out _, out _, entries);

        return entries.Exists(e =>
            e.Delta.Cell == harvestCell && e.Delta.Layer == harvestLayer
            && e.Delta.Index == harvestIndex);
    }
}
