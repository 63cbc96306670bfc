/*
 * Runs the client-side probes and observers that a test scenario checks on each update, and ends
 * the run through Finish with either a failure text or success. ProbeGraphics sets and verifies
 * graphics distances, UpdateSessionProbe checks the menu after leaving a session, and
 * UpdateMovement with EvaluateMovement measures a timed walk. UpdateObserver and
 * UpdateInteractions advance enum-ordered stages or steps, draining the shared observedPackets
 * queue, and ObservePackets attaches the handler whose callback is ObserveAutomationPacket.
 * FinishWithChecks runs last and chains every final condition into one failure message. Progress
 * lines are collected in interactionResults and logged with Tag.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using forever.Networking.Assets;
using forever.RuntimeSupport;
using forever.Terrain.Unity;
using forever.Networking.NetworkPacket;
using forever.Networking.Serializers;
using forever.Networking.Types;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Drives the real client through a scenario and verifies what the server sent.
/// </summary>
public sealed partial class ClientTestAutomation : MonoBehaviour
{
    // '@graphics max' records the live distances and pins both to the schema maximum;
    // '@graphics verify' checks that the consumers apply the expected distances, then
    // restores the recorded values.
    string ProbeGraphics(string probe)
    {
        // These two keys are used both to read the live value through GraphicsDistance and to
        // write it through UserSettings.Set.
        const string grass = "grassDistance", objects = "objectDistance";
        if (probe == "max")
        {
            // These nullable fields are the only link to 'verify', which refuses to run while they
            // are empty. Running 'max' again overwrites them with whatever values are live at that
            // moment.
            graphicsGrassBefore = UserSettings.GraphicsDistance(grass);
            graphicsObjectBefore = UserSettings.GraphicsDistance(objects);
            foreach (string key in new[] { grass, objects })
            {
                // The bounds come from the schema for each key, so every key is tested against its
                // own range.
                float minimum = GraphicsDistances.Min(key), maximum = GraphicsDistances.Max(key);
                // Outside the schema: rejected.
                foreach (float rejected in new[] { minimum - 0.1f, maximum + 0.1f })
                {
                    // The transport text is not used. Only the boolean result of Set matters for
                    // the rejection check.
                    string transport;
                    // If Set accepts a value 0.1 outside a bound, the probe fails at once. For
                    // example, with a minimum of 10 it tries 9.9. InvariantCulture keeps the
                    // decimal point independent of the machine locale.
                    if (UserSettings.Set("graphics", key,
                        rejected.ToString(System.Globalization.CultureInfo.InvariantCulture), out transport))
                        return string.Format("{0}={1} accepted outside {2}..{3}", key, rejected, minimum, maximum);
                }
                string error;
                // The minimum is written and read back before the maximum. This order leaves the
                // key pinned at its maximum when the loop ends.
                if (!UserSettings.Set("graphics", key,
                    minimum.ToString(System.Globalization.CultureInfo.InvariantCulture), out error))
                    return error;
                // The check is an exact float comparison, so any change to the stored value counts
                // as "not stored".
                if (UserSettings.GraphicsDistance(key) != minimum)
                    return key + " minimum not stored";
                if (!UserSettings.Set("graphics", key,
                    maximum.ToString(System.Globalization.CultureInfo.InvariantCulture), out error))
                    return error;
                if (UserSettings.GraphicsDistance(key) != maximum)
                    return key + " maximum not stored";
            }
            // Logs the pinned values as they are actually stored after both keys passed.
            Debug.Log(Tag + string.Format("graphics_max grass={0};objects={1}",
                UserSettings.GraphicsDistance(grass), UserSettings.GraphicsDistance(objects)));
            // Across this method, null means success and any non-null string is the failure
            // message.
            return null;
        }
        if (probe == "verify")
        {
            // Both recorded values must exist, because they are restored at the end of this
            // branch.
            if (!graphicsGrassBefore.HasValue || !graphicsObjectBefore.HasValue)
                return "'@graphics max' must run first";
            if (MapManager.ProceduralView == null) return "procedural terrain view missing";
            // The length of the live Ranges array decides how many vegetation layers are compared.
            float[] actual = MapManager.ProceduralView.VegetationView.Ranges;
            float[] expected = new float[actual.Length];
            // The expected ranges are computed from the fixed inputs 5000 and 500, not from the
            // current settings. The check therefore only passes when the consumers were driven by
            // those values.
            GraphicsDistances.LayerRanges(5000f, 500f, expected);
            for (int layer = 0; layer < expected.Length; layer++)
            {
                // Each layer may differ by at most 0.01 from its expected range.
                if (Mathf.Abs(actual[layer] - expected[layer]) > 0.01f)
                    return string.Format("vegetation layer {0} range {1} != {2}", layer, actual[layer], expected[layer]);
            }
            // Building visibility must equal 5000 exactly, with no tolerance.
            if (GoapClientView.VisibilityDistance != 5000f)
                return string.Format("building visibility {0} != {1}", GoapClientView.VisibilityDistance, 5000f);
            // Indices 0 and 4 are reported as trees and grass, so Ranges must hold at least five
            // entries here.
            string result = string.Format("graphics_verified trees={0};grass={1};buildings={2};visibleBuildings={3}/{4}",
                actual[0], actual[4], GoapClientView.VisibilityDistance,
                GoapClientView.VisibleBuildingCount, GoapClientView.BuildingCount);
            string error;
            // The original settings are restored before the result is recorded. If a restore
            // fails, the result line is never added.
            if (!UserSettings.Set("graphics", grass, graphicsGrassBefore.Value.ToString(System.Globalization.CultureInfo.InvariantCulture), out error))
                return error;
            if (!UserSettings.Set("graphics", objects, graphicsObjectBefore.Value.ToString(System.Globalization.CultureInfo.InvariantCulture), out error))
                return error;
            interactionResults.Add(result);
            Debug.Log(Tag + result);
            return null;
        }
        // Any other probe name is reported back with the accepted names.
        return "unknown probe '" + probe + "' (max|verify)";
    }

    // '@session leave' waits for the teardown and verifies the menu state afterwards.
    void UpdateSessionProbe()
    {
        // A negative sessionLeaveTeardowns means no leave probe is armed. Otherwise it holds the
        // baseline teardown count that the check below compares against.
        if (sessionLeaveTeardowns < 0 || finished) return;
        // Once verification has succeeded, every later update only waits out the evidence hold,
        // then reports success.
        if (sessionVerifiedAt >= 0f)
        {
            // Hold briefly so the verification screenshot shows the menu backdrop.
            if (Time.realtimeSinceStartup - sessionVerifiedAt >= SessionEvidenceSeconds) Finish(true, "");
            return;
        }
        // The timeout counts from sessionLeaveAt. The failure text snapshots the state, the
        // teardowns, the leftovers and the unload flag for diagnosis.
        if (Time.realtimeSinceStartup - sessionLeaveAt > sessionProbeTimeout)
        {
            Finish(false, string.Format("Session leave probe timed out: state={0};teardowns={1};left={2};assetsUnloaded={3}.",
                UnitySceneManager.GameState, ClientWorldSession.TeardownCount, ClientWorldSession.Leftovers(),
                ClientWorldSession.AssetsUnloaded)); return;
        }
        // Nothing is checked until the client is back in the server-address menu state.
        if (UnitySceneManager.GameState != ForeverGameState.AskForServerIP) return;
        // After a new teardown, the probe waits until three frames have passed. For example, a
        // teardown at frame 100 is first checked at frame 103.
        if (ClientWorldSession.TeardownCount > sessionLeaveTeardowns
            && Time.frameCount < ClientWorldSession.LastTeardownFrame + 3) return;
        // Exactly one teardown must have happened since the baseline. Zero or two or more fail the
        // probe.
        if (ClientWorldSession.TeardownCount != sessionLeaveTeardowns + 1)
        {
            Finish(false, string.Format("Expected one teardown, got {0}.", ClientWorldSession.TeardownCount - sessionLeaveTeardowns)); return;
        }
        // While assets are still unloading, the probe keeps polling until the timeout.
        if (!ClientWorldSession.AssetsUnloaded) return;
        // An empty leftovers string means no world state remains.
        string leftovers = ClientWorldSession.Leftovers();
        if (leftovers.Length > 0) { Finish(false, "World state left after leaving: " + leftovers + "."); return; }
        if (!UnitySceneManager.MenuBackdropVisible)
        { Finish(false, "Menu backdrop is not visible after leaving."); return; }
        if (Cursor.lockState != CursorLockMode.None || !Cursor.visible)
        { Finish(false, "Menu cursor is not released after leaving."); return; }
        // The menu counts as usable only if some button named btnQuit is interactable.
        if (!UnityEngine.Object.FindObjectsOfType<Button>().Any(button => button.name == "btnQuit" && button.interactable))
        { Finish(false, "Menu quit button is unavailable after leaving."); return; }
        if (GameClient.IsConnected) { Finish(false, "Still connected after leaving."); return; }
        if (GameObject.FindObjectOfType<InputClient>() != null)
        { Finish(false, "Local character still exists after leaving."); return; }
        string line = string.Format("session_left teardowns={0};destroyedRoots={1};state={2}",
            ClientWorldSession.TeardownCount, ClientWorldSession.LastDestroyedRoots, UnitySceneManager.GameState);
        interactionResults.Add(line); Debug.Log(Tag + line);
        // Setting this timestamp switches every later update into the hold branch above.
        sessionVerifiedAt = Time.realtimeSinceStartup;
        // The visual proof capture, then a brief hold before exit.
        ClientScreenshotter.CaptureNow();
    }

    /// <summary>
    /// Returns whether the named moderation probe's condition holds right now. The only state it
    /// changes is the visible-name set used by the last branch.
    /// </summary>
    bool ModerationProbeComplete(InputClient input, string probe)
    {
        // Both the local character and the last authoritative state must agree on flying.
        if (probe == "verifyfly on") return input.Character.Flying && input.LastAuthoritativeFlying;
        if (probe == "verifyfly off") return !input.Character.Flying && !input.LastAuthoritativeFlying && input.Character.Motor.GroundingStatus.IsStableOnGround;
        if (probe == "verifyascent")
        {
            // Ascent compares distances from the origin, not heights along an axis. For example, a
            // start magnitude of 1000 needs a server position above 1002, with the server tick at
            // least two past moderationAscentTick.
            var serverPosition = input.LastAuthoritativePosition;
            return input.Character.Flying && input.LastAuthoritativeFlying &&
                input.LastServerTick > moderationAscentTick + 1 &&
                serverPosition.magnitude - moderationAscentStart.magnitude > 2f;
        }
        // A return position must be recorded, and the grounded, non-flying character must be
        // within 3 units of it.
        if (probe == "verifyreturn")
            return moderationReturnPosition.HasValue && !input.Character.Flying &&
                input.Character.Motor.GroundingStatus.IsStableOnGround &&
                Vector3.Distance(moderationReturnPosition.Value, input.Character.Motor.TransientPosition.ToWorldVector3()) < 3f;
        // The local character, its active camera and its follow point must all exist.
        if (probe == "verifyown")
            return input.Character.gameObject.activeInHierarchy &&
                input.CharacterCamera.Camera != null && input.CharacterCamera.Camera.isActiveAndEnabled &&
                input.Character.CameraFollowPoint != null;
        // Every remaining probe is read as a prefix followed by a player name: "verifyvisible " is
        // 14 characters, and any other prefix is cut at 13.
        bool ensure = probe.StartsWith("verifyvisible ", StringComparison.Ordinal);
        string name = probe.Substring(ensure ? 14 : 13);
        bool published = NetEntityUpdateHandler.RemotePlayers().Any(player =>
            string.Equals(player.Name, name, StringComparison.OrdinalIgnoreCase));
        // Names seen as published are remembered, so the absence form passes only for a player who
        // was visible earlier.
        if (ensure && published) moderationSeenPlayers.Add(name);
        return ensure ? published : moderationSeenPlayers.Contains(name) && !published;
    }

    void UpdateMovement(InputClient input)
    {
        // The motor position is converted to world coordinates, so distances compare across the
        // floating origin.
        Vector3 current = input.Character.Motor.transform.position.ToWorldVector3();
        // The first 2 seconds after entering play are skipped before the start position is
        // recorded.
        if (moveStart == null)
        {
            if (Time.realtimeSinceStartup - playEnteredAt < 2f) return;
            moveStart = current;
            Debug.Log("[ClientAutomation] move_started position=" + current);
            return;
        }
        // The probe line is logged at most every 0.5 seconds.
        if (Time.realtimeSinceStartup - lastProbeAt >= 0.5f) {
            lastProbeAt = Time.realtimeSinceStartup;
            var motor = input.Character.Motor;
            Debug.Log(Tag + string.Format("move_probe position={0};velocity={1};grounded={2};",
                current, motor.BaseVelocity, motor.GroundingStatus.IsStableOnGround) +
                string.Format("up={0};rotation={1};states={2};serverTick={3};corrections={4}",
                    motor.CharacterUp, motor.TransientRotation.eulerAngles,
                    input.StatesReceived, input.LastServerTick, input.Corrections));
        }
        // The walk ends moveSeconds after the 2-second settle. For example, with 10 seconds it
        // ends 12 seconds after playEnteredAt.
        if (Time.realtimeSinceStartup - playEnteredAt - 2f < moveSeconds) return;
        // moveFinished plus the landing deadline bound how long EvaluateMovement may wait for
        // grounding.
        moveFinished = true;
        // Measure only after settling, with a bound: check on every update until grounded.
        landingDeadline = Time.realtimeSinceStartup + LandingSeconds;
        EvaluateMovement(input);
    }

    void EvaluateMovement(InputClient input)
    {
        Vector3 current = input.Character.Motor.transform.position.ToWorldVector3();
        // Swimming counts as being on the ground for this check.
        bool onGround = input.Character.Motor.GroundingStatus.IsStableOnGround || input.Character.Swimming;
        // While airborne and before the deadline, it returns to try again. After the deadline it
        // evaluates anyway and reports that the character is not grounded.
        if (!onGround && Time.realtimeSinceStartup < landingDeadline) return;
        // Resetting the deadline to -1 marks the evaluation as done.
        landingDeadline = -1f;
        movedDistance = Vector3.Distance(moveStart.Value, current);
        // Change in SurfaceOffset between the start and end positions measures how far the
        // character left the surface.
        float radialDelta = SurfaceOffset(current) - SurfaceOffset(moveStart.Value);
        Debug.Log(Tag + string.Format("move_finished position={0};distance={1:F2};radialDelta={2:F2};grounded={3}", current, movedDistance, radialDelta, onGround));
        // The checks run in priority order. A distance of 0.5 or less wins first, so moving 0.3
        // while airborne reports the threshold failure.
        string failure = movedDistance <= 0.5f ? "Movement below threshold."
            : Mathf.Abs(radialDelta) > MaxRadialDelta ? string.Format("Character left the surface (radial delta {0:F2}).", radialDelta)
            : !onGround ? "Character not grounded after movement." : "";
        // Success does not finish the run here. The scenario continues.
        if (failure.Length > 0) Finish(false, failure, input);
    }

    void ObserveSpawnRotation()
    {
        // Observation lasts SpawnObservationSeconds from the first frame on which a character was
        // found.
        if (spawnSeenAt >= 0f && Time.realtimeSinceStartup - spawnSeenAt > SpawnObservationSeconds) return;
        InputClient input = GameObject.FindObjectOfType<InputClient>();
        if (input == null || input.Character == null || input.Character.Motor == null) return;
        if (spawnSeenAt < 0f) spawnSeenAt = Time.realtimeSinceStartup;
        // The mesh root is preferred because it is the rotation that is actually rendered. The
        // character transform is the fallback.
        Transform rendered = input.Character.MeshRoot != null ? input.Character.MeshRoot : input.Character.transform;
        // The first sample has no previous rotation, so its step counts as 0.
        float rotationStep = lastRenderedRotation.HasValue ? Quaternion.Angle(lastRenderedRotation.Value, rendered.rotation) : 0f;
        // Deviation is the angle between the rendered up axis and the surface up that
        // FloatingOrigin gives at that position.
        float upDeviation = Vector3.Angle(rendered.up, FloatingOrigin.Up(rendered.position));
        lastRenderedRotation = rendered.rotation;
        // "Worse" is judged against the old maxima plus 1 degree before they are raised. With a
        // maximum step of 5, a new 5.8 raises the maximum but keeps the old note.
        bool worse = rotationStep > maxSpawnRotationStep + 1f || upDeviation > maxSpawnUpDeviation + 1f;
        maxSpawnRotationStep = Mathf.Max(maxSpawnRotationStep, rotationStep);
        maxSpawnUpDeviation = Mathf.Max(maxSpawnUpDeviation, upDeviation);
        if (!worse) return;
        // The note describes the sample that last set a new worst value. FinishWithChecks quotes
        // it in the rotation failures.
        spawnRotationNote = string.Format("t={0:F2}s state={1} step={2:F1} up={3:F1} ",
            Time.realtimeSinceStartup - spawnSeenAt, UnitySceneManager.GameState, rotationStep, upDeviation) +
            string.Format("gravity={0} motorUp={1}", input.Character.Gravity, input.Character.Motor.CharacterUp);
        Debug.Log("[ClientAutomation] spawn_rotation " + spawnRotationNote);
    }

    void ObservePackets()
    {
        NetworkClient observed = GameClient.NetworkClient;
        // The handler is attached once per NetworkClient instance, so a replaced client gets a new
        // subscription.
        if (observed == null || observed == observedClient) return;
        observedClient = observed;
        observed.NetworkPacketReceived += (sender, e) => ObserveAutomationPacket(e.Packet);
    }

    void UpdateObserver(InputClient input)
    {
        // The stage timer starts on the first update of each stage and is restarted after every
        // advance.
        if (observerStageAt < 0f) observerStageAt = Time.realtimeSinceStartup;
        float waited = Time.realtimeSinceStartup - observerStageAt;
        bool advance = false;
        switch (observerStage)
        {
            // Queued packets are discarded before sending, so older replies cannot be taken as the
            // answer.
            case ObserverStage.SendCommand:
                NetworkPacket leftover;
                while (observedPackets.TryDequeue(out leftover));
                SendAutomationChat(playerName + ": /time +1");
                advance = true;
                break;
            // Only type 1 packets whose decoded text is a server reply or an unknown-command reply
            // are considered. An unknown-command reply passes, and any other reply fails.
            case ObserverStage.AwaitRejection:
                NetworkPacket packet;
                while (!advance && observedPackets.TryDequeue(out packet))
                {
                    if (packet.PacketType != 1) continue;
                    string text = packet.PacketData.ToSString();
                    if (!text.StartsWith(ServerReplyPrefix) && !IsUnknownCommand(text)) continue;
                    Debug.Log("[ClientAutomation] observer_reply text=" + text);
                    if (!IsUnknownCommand(text))
                    { Finish(false, "Observer: admin command was not rejected: " + text, input); return; }
                    // Even after a rejection, this observer must not hold the world.geo or ui.goap
                    // permissions.
                    if (ClientPermissions.Has("world.geo") || ClientPermissions.Has("ui.goap"))
                    { Finish(false, "Observer (no admin) holds privileged permissions: " + string.Join(",", ClientPermissions.All), input); return; }
                    advance = true;
                }
                // The observer gets 15 seconds, counted from the stage start, to receive the
                // rejection.
                if (!advance && waited > 15f)
                { Finish(false, "Observer: no admin rejection from the server.", input); return; }
                break;
            // This stage follows the same drain-then-send pattern as the /time command.
            case ObserverStage.SendWaterCommand:
                while (observedPackets.TryDequeue(out leftover));
                SendAutomationChat(playerName + ": /water");
                advance = true;
                break;
            // This stage has the same reply filter, with /water and world.water.inspect as the
            // forbidden command and permission.
            case ObserverStage.AwaitWaterRejection:
                while (!advance && observedPackets.TryDequeue(out packet))
                {
                    if (packet.PacketType != 1) continue;
                    string text = packet.PacketData.ToSString();
                    if (!text.StartsWith(ServerReplyPrefix) && !IsUnknownCommand(text)) continue;
                    Debug.Log("[ClientAutomation] observer_water_reply text=" + text);
                    if (!IsUnknownCommand(text))
                    { Finish(false, "Observer: /water was not rejected: " + text, input); return; }
                    if (ClientPermissions.Has("world.water.inspect"))
                    { Finish(false, "Observer (no admin) holds world.water.inspect.", input); return; }
                    advance = true;
                }
                if (!advance && waited > 15f)
                { Finish(false, "Observer: no /water rejection from the server.", input); return; }
                break;
            // These waiting stages have no timeout of their own here. They advance when the named
            // remote player appears.
            case ObserverStage.AwaitRemotePlayer:
                foreach (var remote in NetEntityUpdateHandler.RemotePlayers())
                    if (remote.Name == observePlayer)
                    {
                        Debug.Log(Tag + string.Format("observer_remote_player name={0};distance={1:F1}", remote.Name, Vector3.Distance(remote.Position, input.Character.Motor.TransientPosition)));
                        advance = true;
                    }
                break;
            case ObserverStage.AwaitDeparture:
                // float.MaxValue makes this a pure presence test, so it advances once the player
                // is absent at any distance.
                advance = !RemotePlayerVisible(observePlayer, float.MaxValue, input);
                break;
            case ObserverStage.AwaitVisit:
                // The visit counts only within RemotePlayerReach of the local character.
                advance = RemotePlayerVisible(observePlayer, RemotePlayerReach, input);
                break;
            case ObserverStage.AwaitRemoval:
                advance = !RemotePlayerVisible(observePlayer, float.MaxValue, input);
                break;
            // The Done stage never advances. It hands every update to FinishWithChecks.
            case ObserverStage.Done:
                FinishWithChecks(input);
                return;
        }
        if (!advance) return;
        // Each line records the stage name and how long the stage took.
        interactionResults.Add(string.Format("Observer{0}:ok:{1:F2}s", observerStage, waited));
        Debug.Log(Tag + string.Format("observer_ok stage={0};seconds={1:F2}", observerStage, waited));
        // Incrementing moves to the next declared enum value, so declaration order is the stage
        // sequence.
        observerStage++;
        observerStageAt = Time.realtimeSinceStartup;
    }

    /// <summary>
    /// Name matching is case-sensitive, and the distance must be strictly below maxDistance.
    /// </summary>
    static bool RemotePlayerVisible(string name, float maxDistance, InputClient input)
    {
        foreach (var remote in NetEntityUpdateHandler.RemotePlayers())
            if (remote.Name == name && Vector3.Distance(remote.Position, input.Character.Motor.TransientPosition) < maxDistance) return true;
        return false;
    }

    void UpdateInteractions(InputClient input)
    {
        // The metadata timeout is checked on every update of this step, independent of the step
        // timer.
        if (step == Step.BuildableAssets)
        {
            ItemAssetMetadataResult metadataTimeout = automationBuildables.CheckTimeout(DateTime.UtcNow);
            if (metadataTimeout != null)
            { Finish(false, "Buildable metadata: " + metadataTimeout.Reason, input); return; }
        }
        // A negative stepStartedAt means the current step has not started yet. Retries are held
        // until stepRetryNotBefore.
        if (stepStartedAt < 0f)
        {
            if (Time.realtimeSinceStartup < stepRetryNotBefore) return;
            // The booked steps keep whatever is already queued. Every other step starts from an
            // empty queue.
            if (step != Step.HarvestBooked && step != Step.FruitBooked)
            {
                NetworkPacket stale;
                while (observedPackets.TryDequeue(out stale));
            }
            // If StartStep returns false, the same step is tried again on a later update.
            if (!StartStep(input)) return;
            stepStartedAt = Time.realtimeSinceStartup;
        }
        Transform built;
        // BuildVisible completes once the spawned entity has at least one non-trigger collider.
        bool done = step == Step.BuildVisible && UnityQueuedObjectSpawner.Objects.TryGetValue(builtEntityId, out built) &&
            built != null && built.GetComponentsInChildren<Collider>().Any(collider => !collider.isTrigger);
        if (!done) done = IsAdminStepComplete(input);
        NetworkPacket packet;
        // Packets are drained only until the first expected one, so the rest stay queued for the
        // next step.
        while (!done && observedPackets.TryDequeue(out packet))
            done = IsExpectedResponse(packet);
        // Both values are checked again after the completion tests, so a finished run or a reset
        // step is neither counted nor timed.
        if (finished) return;
        if (stepStartedAt < 0f) return;
        if (done)
        {
            float seconds = Time.realtimeSinceStartup - stepStartedAt;
            interactionResults.Add(string.Format("{0}:ok:{1:F2}s", step, seconds));
            Debug.Log(Tag + string.Format("interaction_ok step={0};seconds={1:F2}", step, seconds));
            // Incrementing the enum advances the step, and the reset timer makes the next update
            // start it.
            step++;
            stepStartedAt = -1f;
            return;
        }
        // BuildableAssets gets 90 seconds, GoapView and the business-central steps have their own
        // limits, and every other step uses StepTimeout.
        float limit = step == Step.BuildableAssets ? 90f
            : step == Step.GoapView ? GoapViewTimeout
            : IsBusinessCentralStep(step) ? BusinessCentralStepTimeout : StepTimeout;
        if (Time.realtimeSinceStartup - stepStartedAt > limit)
        {
            interactionResults.Add(string.Format("{0}:timeout", step));
            // A GoapView timeout reports counts of what arrived instead of a generic "no response"
            // message.
            Finish(false, step == Step.GoapView
                ? string.Format("Interaction GoapView: settlements={0} buildings={1} dashboard={2} npcs={3} after {4}s.",
                    GoapClientView.Settlements.Count, GoapClientView.BuildingCount, GoapClientView.Dashboard != null,
                    NetEntityUpdateHandler.NpcCount, limit)
                : string.Format("Interaction {0}: no server response within {1}s.{2}", step, limit, TimeoutDetail(input)), input);
        }
    }

    void FinishWithChecks(InputClient input)
    {
        // Bots are requested in batches of at most 20, 3 seconds apart, and only with the cmd.bots
        // permission. For example, 45 expected bots are requested as 20, 20 and 5.
        if (autoBots != null && botsRequestedCount < ExpectedBots &&
            Time.realtimeSinceStartup >= nextBotsRequestAt &&
            ClientPermissions.Has("cmd.bots"))
        {
            string[] arguments = autoBots.Split(' ');
            int batch = Math.Min(20, ExpectedBots - botsRequestedCount);
            // The resources come from the second and third words of autoBots. For example, "bots
            // stone 4" gives "stone 4". One extra word gets " 2" appended, and none gives "wood
            // 2".
            string resources = arguments.Length >= 3 ? arguments[1] + " " + arguments[2]
                : (arguments.Length == 2 ? arguments[1] + " 2" : "wood 2");
            SendAutomationChat(string.Format("{0}: /bots {1} {2}", playerName, batch, resources));
            botsRequestedCount += batch;
            nextBotsRequestAt = Time.realtimeSinceStartup + 3f;
            botsRequested = botsRequestedCount >= ExpectedBots;
            Debug.Log(Tag + "bots_requested " + batch + " " + resources + " (" +
                botsRequestedCount + "/" + ExpectedBots + ")");
        }
        // The run waits until every batch is requested, at least one bot has started and none is
        // still alive.
        if (autoBots != null && (!botsRequested || HeadlessBotLauncher.Started == 0 ||
            HeadlessBotLauncher.Alive > 0)) return;
        // Once the NPC count is reached, the run waits for the rate window to become ready or
        // frozen.
        if (expectedNpcs > 0 && NetEntityUpdateHandler.NpcCount >= expectedNpcs && !npcRate.Ready && !npcRate.Frozen) return;
        InitialAuthorityState initial = ObserveInitialAuthoritativeState(input.StatesReceived, Time.realtimeSinceStartup);
        // While the initial authoritative state is still pending, the check is repeated on the
        // next update.
        if (initial == InitialAuthorityState.Waiting) return;
        int errorCount; string firstEntry;
        // The error count and first entry are read together under logLock, so they form a
        // consistent pair.
        lock (logLock) { errorCount = errors; firstEntry = firstError; }
        // The first matching condition wins, so this order sets the priority of failures. An empty
        // string means every check passed.
        string failure =
            errorCount > 0 ? string.Format("{0} errors in the client log (also from network threads); first: {1}", errorCount, firstEntry) :
            initial == InitialAuthorityState.TimedOut ? "No authoritative server state received." :
            input.Snaps > 0 ? string.Format("{0} prediction snaps (client and server diverged).", input.Snaps) :
            maxSpawnRotationStep > MaxSpawnRotationStep ? string.Format("Character rotated {0:F0} degrees in one frame after spawn ({1}).", maxSpawnRotationStep, spawnRotationNote) :
            maxSpawnUpDeviation > MaxSpawnUpDeviation ? string.Format("Character up axis deviated {0:F0} degrees from the surface normal after spawn ({1}).", maxSpawnUpDeviation, spawnRotationNote) :
            expectedNpcs > 0 && NetEntityUpdateHandler.NpcCount < expectedNpcs ? string.Format("Only {0} of {1} NPCs are tracked by the client.", NetEntityUpdateHandler.NpcCount, expectedNpcs) :
            expectedNpcs > 0 && !npcRate.Ready ? string.Format("NPC update observation lasted only {0:F1}s (expected >= {1}).", npcRate.Seconds, NpcUpdateRateWindow.MinimumSeconds) :
            expectedNpcs > 0 && NpcUpdatesPerSecond < MinNpcUpdatesPerSecond ? string.Format("Only {0:F1} NPC update packets/s (expected >= {1}).", NpcUpdatesPerSecond, MinNpcUpdatesPerSecond) :
            !MapManager.IsProcedural && movedDistance > MinDistanceForUnload && System.Threading.Volatile.Read(ref chunkUnloads) == 0 ? string.Format("Moved {0:F0} units but the server unloaded no terrain chunks.", movedDistance) :
            MapManager.IsProcedural && movedDistance > MinDistanceForUnload && TerrainColliders != null && TerrainColliders.Chunks.TotalBuilt <= TerrainColliders.Chunks.LoadedCount ? string.Format("Moved {0:F0} units but no terrain collider chunk was unloaded.", movedDistance) :
            MapManager.IsProcedural && MapManager.ProceduralView.Lod.ShownCount == 0 ? "No procedural terrain LOD chunk is visible." :
            MapManager.Sky == null || MapManager.Clock == null ? "No sky lighting or world time from the server." :
            !HudReady(out var hudFailure) ? hudFailure :
            MapManager.IsProcedural && (!ClientExploration.HasData || ClientExploration.ExploredCount == 0) ? "No explored area received from the server (fog of war)." :
            WorldMapOpen != null && !WorldMapOpen.HasTexture ? "World map (-worldMap open) built no texture." :
            expectGoap && !string.IsNullOrEmpty(observePlayer) && GoapClientView.Dashboard != null ? "Observer (no admin) received the GOAP dashboard." :
            expectGoap && !string.IsNullOrEmpty(observePlayer) && GoapClientView.Inspect != null ? "Observer (no admin) received GOAP floating-label details." :
            autoBots != null && HeadlessBotLauncher.Started < ExpectedBots ? string.Format("Only {0} of {1} bots started.", HeadlessBotLauncher.Started, ExpectedBots) :
            ClientPermissions.Has("ui.perf.server") && ServerPerfPanel.SamplesReceived == 0 ? "Admin client received no server performance samples." :
            !ClientPermissions.Has("ui.perf.server") && ServerPerfPanel.Status.ContainsKey("processes") ? "Client without ui.perf.server received process details." : "";
        // The run succeeds exactly when no failure text was produced.
        Finish(failure.Length == 0, failure, input);
    }
}
