/*
 * Runs a scripted client test one command at a time and checks what the client and server actually
 * did after each step. On every call, UpdateCommands first lets a pending chat-command
 * confirmation or a moderation probe hold control. Otherwise it waits out a fixed interval, takes
 * the next entry from autoCommands, and acts on it. Commands starting with "@" are probes that act
 * on or inspect panels, world entities, camera, motion and telemetry. A probe either adds a line
 * to interactionResults and the log, or ends the run through Finish(false, …). Fixture fields
 * carry identities and positions between commands, so build, verify and remove commands only work
 * in that order. Any other command is sent as chat, and once the script runs out the run finishes.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using forever.RuntimeSupport;
using forever.Networking.Serializers;
using forever.Terrain.Unity;
using KinematicCharacterController;
using KinematicCharacterController.Examples;
using UnityEngine;
using UnityScreen = UnityEngine.Screen;

public sealed partial class ClientTestAutomation : MonoBehaviour {
    /// <summary>
    /// Called once per update with the live input client. It runs at most one script command per
    /// call, and a command that must wait is re-queued by rolling commandsSent back one step.
    /// </summary>
    private void UpdateCommands(InputClient input) {
        // Once Finish has run, the script stays stopped, even though this method keeps being
        // called.
        if (finished) return;
        // Real time is used so the intervals and timeouts below do not depend on Time.timeScale.
        float now = Time.realtimeSinceStartup;
        // While a slash command sent as chat is still waiting for its confirmation, nothing else
        // advances this frame.
        if (UpdateCommandConfirmation(input, now)) return;
        // A moderation verify probe set by an "@moderation verify…" command takes over every later
        // frame until it completes or times out. No new commands are issued meanwhile.
        if (moderationProbe != null) {
            // The completion result is recorded together with the flight, grounding, server tick,
            // remote player count and world position at that moment, so later log readers see the
            // state that satisfied the check.
            if (ModerationProbeComplete(input, moderationProbe)) {
                var position = FloatingOrigin.ToWorldVector3(input.Character.Motor.TransientPosition);
                var suffix = $"moderation_verified {moderationProbe};flying={input.Character.Flying};grounded={input.Character.Motor.GroundingStatus.IsStableOnGround};serverTick={input.LastServerTick};remotePlayers={NetEntityUpdateHandler.RemotePlayerCount};position={position}";
                interactionResults.Add(suffix);
                Debug.Log(Tag + suffix);
                moderationProbe = null;
                // Clearing moderationProbe hands control back to the normal command loop, one full
                // interval after the probe completed.
                nextCommandAt = now + CommandIntervalSeconds;
            } else if (now - moderationProbeStarted > 15f) Finish(false, "Moderation probe timed out: " + moderationProbe, input);
            // Returning here on both paths keeps the script frozen while the probe is still
            // pending.
            return;
        }
        // A non-positive nextCommandAt means no command has been scheduled yet. The first command
        // is therefore delayed by one interval instead of firing on the first frame.
        if (nextCommandAt <= 0f) nextCommandAt = now + CommandIntervalSeconds;
        // Only one command runs per interval. For example, with CommandIntervalSeconds = 1,
        // commands go out about one second apart unless a branch reschedules.
        if (now < nextCommandAt) return;
        // The next slot is booked before the command runs, so branches that do not touch
        // nextCommandAt keep the regular pacing.
        nextCommandAt = now + CommandIntervalSeconds;
        // Once every script entry has been consumed, control falls to the completion checks at the
        // end.
        if (commandsSent < autoCommands.Length) {
            // The post-increment advances the script. For example, with commandsSent = 3, entry 3
            // is read and the counter becomes 4. A waiting branch sets it back to 3 so that entry
            // is retried.
            var command = autoCommands[commandsSent++].Trim();
            // Designer commands wait while the designer panel has a request in flight. They retry
            // every 0.25 s and fail after 30 s measured from the first wait.
            if (command.StartsWith("@designer ", StringComparison.Ordinal) && DesignerBuildPanel.HasPendingRequest) { if (equipmentWaitStarted < 0f) equipmentWaitStarted = now; if (now - equipmentWaitStarted > 30f) { Finish(false, "Designer request did not settle: " + DesignerBuildPanel.DiagnosticSnapshot, input); return; } commandsSent--; nextCommandAt = now + 0.25f; return; }
            // Equipment commands use the same retry scheme and share the equipmentWaitStarted
            // timer with designer commands.
            if (command.StartsWith("@equipment ", StringComparison.Ordinal) && EquipmentPanel.HasPendingRequest) { if (equipmentWaitStarted < 0f) equipmentWaitStarted = now; if (now - equipmentWaitStarted > 30f) { Finish(false, "Equipment request did not settle: " + EquipmentPanel.DiagnosticSnapshot, input); return; } commandsSent--; nextCommandAt = now + 0.25f; return; }
            // The wait timer is reset only after a command gets past both pending checks. The next
            // wait therefore starts its own 30-second window.
            equipmentWaitStarted = -1f;
            // Adopts a campfire that already exists after a reconnect. Exactly one entity must
            // match the GUID and the "designer_campfire" asset key, and its world position becomes
            // craftedPoint for later verification.
            if (command.StartsWith("@equipment existing_campfire ", StringComparison.Ordinal)) { if (!Guid.TryParse(command.Substring("@equipment existing_campfire ".Length), out craftedId)) { Finish(false, "Invalid campfire fixture identity.", input); return; } var existing = UnityEngine.Object.FindObjectsOfType<WorldEntityComponent>().SingleOrDefault(entity => entity.Id == craftedId && entity.AssetKey == "designer_campfire"); if (existing == null) { Finish(false, "Confirmed campfire fixture missing after reconnect.", input); return; } craftedPoint = FloatingOrigin.ToWorldVector3(existing.transform.position); return; }
            // Placement fails if a campfire point is already recorded, if no free ground is found,
            // or if crafted placement cannot start. The hit point is stored in world coordinates
            // before the build request goes out.
            if (command == "@equipment place_campfire") { if (craftedPoint.HasValue || !TryFindFreeBuildPoint(input.Character.Motor, out var hit, 0) || !ClickToBuild.StartCraftedPlacement("Campfire")) { Finish(false, "Crafted placement fixture unavailable.", input); return; } craftedPoint = FloatingOrigin.ToWorldVector3(hit.point); ClickToBuild.Active.RequestBuild(hit); return; }
            // Exactly one campfire entity must lie within 0.2 m of the recorded world point. Its
            // server-issued id is then kept for removal.
            if (command == "@equipment verify_campfire") { var fixtures = UnityEngine.Object.FindObjectsOfType<WorldEntityComponent>().Where(entity => craftedPoint.HasValue && entity.AssetKey == "designer_campfire" && Vector3.Distance(FloatingOrigin.ToWorldVector3(entity.transform.position), craftedPoint.Value) < 0.2f).ToArray(); if (fixtures.Length != 1) { Finish(false, "Expected one authoritative crafted campfire, actual " + fixtures.Length, input); return; } craftedId = fixtures[0].Id; interactionResults.Add("crafted_campfire_verified " + craftedId); return; }
            // Only a campfire id confirmed by a verify or adopt step can be removed. The destroy
            // request is sent and the check is left to verify_campfire_removed.
            if (command == "@equipment remove_campfire") { if (craftedId == Guid.Empty) { Finish(false, "No crafted campfire fixture.", input); return; } GameClient.RequestDestroyWorldEntity(craftedId.ToString()); return; }
            // Passes only when no rendered entity still has the id. Both the id and the point are
            // cleared so a new campfire can be placed afterwards.
            if (command == "@equipment verify_campfire_removed") { if (craftedId == Guid.Empty || UnityEngine.Object.FindObjectsOfType<WorldEntityComponent>().Any(entity => entity.Id == craftedId)) { Finish(false, "Crafted campfire was not removed.", input); return; } craftedId = Guid.Empty; craftedPoint = null; interactionResults.Add("crafted_campfire_removed"); return; }
            // Captures the ghost's placement before building: the world position, the rotation the
            // placement reports, and the scale, computed as prefab scale times the draft Scale.
            // For example, a (1,1,1) prefab with draft scale 1.5 should spawn at (1.5,1.5,1.5).
            if (command == "@designer build_storage") { var placement = ClickToBuild.Active; if (placement == null || equipmentChestPoint != null || !DesignerBuildPanel.Current.Storage) { Finish(false, "Designer storage draft unavailable: " + DesignerBuildPanel.DiagnosticSnapshot, input); return; } if (!TryFindFreeBuildPoint(input.Character.Motor, out var hit, 0)) { Finish(false, "No unobstructed bare ground within placement reach.", input); return; } if (!AssetCache.Memory.TryGetValue(placement.SelectedAssetName, out var loaded) || !(loaded is GameObject prefab)) { Finish(false, "Designer selected prefab is not loaded: " + placement.SelectedAssetName, input); return; } placement.PlacementTransform(hit.point, out var position, out designerExpectedRotation); equipmentChestPoint = FloatingOrigin.ToWorldVector3(position); designerExpectedScale = prefab.transform.localScale * DesignerBuildPanel.Current.Scale; placement.RequestBuild(hit); return; }
            // The spawned entity must be the only one within 0.2 m of the ghost point, declare
            // storage, match the expected scale within 0.001 and match the rotation within 0.05
            // degrees. Its id then becomes the chest fixture shared with the equipment commands.
            if (command == "@designer verify_storage") { var fixtures=UnityEngine.Object.FindObjectsOfType<WorldEntityComponent>().Where(entity=>equipmentChestPoint!=null&&Vector3.Distance(FloatingOrigin.ToWorldVector3(entity.transform.position),equipmentChestPoint.Value)<0.2f).ToArray(); if(fixtures.Length!=1||!fixtures[0].DeclaredStorage||Vector3.Distance(fixtures[0].transform.localScale,designerExpectedScale)>0.001f||Quaternion.Angle(fixtures[0].transform.rotation,designerExpectedRotation)>0.05f){Finish(false,"Designer spawn disagrees with ghost/draft or storage declaration.",input);return;} equipmentChestId=fixtures[0].Id; interactionResults.Add("designer_verified_storage "+equipmentChestId); return; }
            // Catch-all for designer subcommands. It must stay after the specific designer cases
            // above, or those would be routed to the panel probe instead.
            if (command.StartsWith("@designer ", StringComparison.Ordinal)) { if (!DesignerBuildPanel.RunProbe(command.Substring(10).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries), out var reason)) { Finish(false, reason, input); return; } interactionResults.Add("designer " + command.Substring(10) + ";" + DesignerBuildPanel.DiagnosticSnapshot); return; }
            // Adopting a chest requires a parsable GUID and no recorded chest yet. The reach check
            // compares the entity's transform position with the motor position directly, and only
            // the stored point is converted to world coordinates.
            if(command.StartsWith("@equipment adopt_chest ", StringComparison.Ordinal)){if(!Guid.TryParse(command.Substring(23),out var id)||equipmentChestPoint!=null){Finish(false,"Explicit chest adoption requires one GUID and no existing fixture.",input);return;}var fixture=UnityEngine.Object.FindObjectsOfType<WorldEntityComponent>().SingleOrDefault(e=>e.Id==id&&e.IsStorage);if(fixture==null||Vector3.Distance(fixture.transform.position,input.Character.Motor.TransientPosition)>CraftFixtureReach){Finish(false,"Explicit rendered chest fixture is unavailable or outside reach.",input);return;}equipmentChestId=id;equipmentChestPoint=FloatingOrigin.ToWorldVector3(fixture.transform.position);interactionResults.Add("equipment_adopt_chest "+id);return;}
            // Opens the interaction menu for the confirmed chest as if targeted. The focus is
            // forced in reach and uses a unit box placed by the entity's own transform.
            if (command == "@interaction chest") { var fixture=UnityEngine.Object.FindObjectsOfType<WorldEntityComponent>().SingleOrDefault(e=>e.Id==equipmentChestId); if(fixture==null||!fixture.IsStorage){Finish(false,"Confirmed chest fixture missing.",input);return;} ObjectInteractionMenu.Open(new TargetingOverlay.Focus(){Kind=TargetingOverlay.FocusKind.Entity,Entity=fixture,ResourceId=fixture.Id.ToString(),InReach=true,BoxToWorld=fixture.transform.localToWorldMatrix,LocalBox=new Bounds(Vector3.zero,Vector3.one)}); interactionResults.Add("interaction_open "+ObjectInteractionMenu.DiagnosticSnapshot); return; }
            // Passes only if the menu is open and its snapshot lists exactly the
            // "actions=open,remove" sequence.
            if (command == "@interaction verify") { if(!ObjectInteractionMenu.IsOpen||!ObjectInteractionMenu.DiagnosticSnapshot.Contains("actions=open,remove")){Finish(false,"Chest context did not expose actual storage/designer actions: "+ObjectInteractionMenu.DiagnosticSnapshot,input);return;} interactionResults.Add("interaction_verified "+ObjectInteractionMenu.DiagnosticSnapshot); return; }
            if (command == "@interaction close") { ObjectInteractionMenu.Close(); return; }
            // Middle-button orbit must have rotated the unlocked camera on at least 5 frames and
            // by at least 10 degrees in total.
            if (command == "@orbit verify") { if(input.UnlockedOrbitFrames<5||input.UnlockedOrbitDegrees<10f){Finish(false,"Middle-button orbit did not rotate the unlocked camera.",input);return;} interactionResults.Add(string.Format("orbit_verified frames={0};degrees={1:F2}",input.UnlockedOrbitFrames,input.UnlockedOrbitDegrees)); return; }
            // Spawns the chest prefab at a free ground point, rotated so its up axis follows the
            // ground normal, at scale 1. The point is recorded before the server confirms
            // anything.
            if (command == "@equipment build_chest") { if (equipmentChestPoint != null || !TryFindFreeBuildPoint(input.Character.Motor, out var hit, 0)) { Finish(false, "Equipment chest fixture already exists or no free build ground found.", input); return; } equipmentChestPoint = FloatingOrigin.ToWorldVector3(hit.point); GameClient.RequestSpawnObject("assets/thirdparty/designer/generated/designer_chest.prefab", UnitySerializer.ToSVector3(equipmentChestPoint.Value), UnitySerializer.ToSQuaternion(Quaternion.FromToRotation(Vector3.up, hit.normal)), 1f, 0f, false, false); Debug.Log(Tag + "equipment_build_chest point=" + equipmentChestPoint.Value); return; }
            // The chest is identified by proximity (within 0.2 m) to the recorded point, and
            // exactly one storage entity may match. The equipment panel then opens on its id.
            if (command == "@equipment open_built_chest") { var fixtures = UnityEngine.Object.FindObjectsOfType<WorldEntityComponent>().Where(entity => entity.IsStorage && equipmentChestPoint != null && Vector3.Distance(FloatingOrigin.ToWorldVector3(entity.transform.position), equipmentChestPoint.Value) < 0.2f).ToArray(); if (fixtures.Length != 1) { Finish(false, "Expected one confirmed rendered equipment chest fixture, actual " + fixtures.Length, input); return; } equipmentChestId = fixtures[0].Id; if (!EquipmentPanel.RunProbe(new[] { "chest", equipmentChestId.ToString() }, out var reason)) { Finish(false, reason, input); return; } Debug.Log(Tag + "equipment_open_chest id=" + equipmentChestId); return; }
            // The equipment panel is closed before the destroy request so the panel is not left
            // bound to a chest that is being removed.
            if (command == "@equipment remove_built_chest") { if (equipmentChestId == Guid.Empty) { Finish(false, "No confirmed equipment chest fixture to remove.", input); return; } EquipmentPanel.ClosePanel(); GameClient.RequestDestroyWorldEntity(equipmentChestId.ToString()); Debug.Log(Tag + "equipment_remove_chest id=" + equipmentChestId); return; }
            // Clearing the id and point after a confirmed removal is what allows build_chest to
            // run again.
            if (command == "@equipment verify_chest_removed") { if (equipmentChestId == Guid.Empty || UnityEngine.Object.FindObjectsOfType<WorldEntityComponent>().Any(entity => entity.Id == equipmentChestId)) { Finish(false, "Equipment chest fixture was not removed by the server.", input); return; } interactionResults.Add("equipment_chest_removed " + equipmentChestId); equipmentChestId = Guid.Empty; equipmentChestPoint = null; return; }
            // Catch-all for equipment subcommands. It must stay after the specific equipment
            // cases, which would otherwise be sent to the panel probe.
            if (command.StartsWith("@equipment ", StringComparison.Ordinal)) { if (!EquipmentPanel.RunProbe(command.Substring(11).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries), out var reason)) { Finish(false, "Equipment probe failed: " + reason, input); return; } var result = "equipment_probe " + command.Substring(11) + ";" + EquipmentPanel.DiagnosticSnapshot; interactionResults.Add(result); Debug.Log(Tag + result); return; }
            // Fitting and item-browser probes wait on their own panel's pending flag, with a
            // 90-second limit on the shared craftWaitStarted timer. The substring offsets 9 and 7
            // are the prefix lengths. "runtime-torch self X" has "self" replaced by the local
            // character id.
            if (command.StartsWith("@fitting ", StringComparison.Ordinal) || command.StartsWith("@items ", StringComparison.Ordinal)) { bool fitting=command.StartsWith("@fitting ",StringComparison.Ordinal); if(fitting?EquipmentFittingPanel.HasPendingRequest:ItemBrowserPanel.HasPendingRequest){if(craftWaitStarted<0f)craftWaitStarted=now;if(now-craftWaitStarted>90f){Finish(false,"Designer preview request did not settle.",input);return;}commandsSent--;nextCommandAt=now+0.25f;return;}craftWaitStarted=-1f;var probeArguments=command.Substring(fitting?9:7).Split(new[]{' '},StringSplitOptions.RemoveEmptyEntries);if(fitting&&probeArguments.Length==3&&probeArguments[0]=="runtime-torch"&&probeArguments[1]=="self")probeArguments[1]=NetEntityUpdateHandler.LocalCharacterId;if(!(fitting?EquipmentFittingPanel.RunProbe(probeArguments,out var reason):ItemBrowserPanel.RunProbe(probeArguments,out reason))){Finish(false,"Designer preview probe failed: "+reason,input);return;}var result=(fitting?"fitting_probe ":"items_probe ")+string.Join(" ",probeArguments)+";"+(fitting?EquipmentFittingPanel.DiagnosticSnapshot:ItemBrowserPanel.DiagnosticSnapshot);interactionResults.Add(result);Debug.Log(Tag+result);return; }
            // Crafting commands share craftWaitStarted with the fitting and items probes, so only
            // one of these waits should be open at a time.
            if (command.StartsWith("@crafting ", StringComparison.Ordinal)) {
                // The command is trimmed and its prefix ends in a space, so at least one argument
                // always follows it and craftArgs[0] exists.
                string[] craftArgs = command.Substring(10).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // Single-word crafting steps also wait until CraftFixtureReady accepts them, not
                // only until the crafting panel is idle.
                if (CraftingPanel.HasPendingRequest || (craftArgs.Length == 1 && !CraftFixtureReady(craftArgs[0], input))) {
                    if (craftWaitStarted < 0f) craftWaitStarted = now;
                    // The failure message includes the current fixture site, which helps tell a
                    // stuck request apart from a fixture that never appeared.
                    if (now - craftWaitStarted > CraftFixtureTimeout) { Finish(false, $"Crafting '{craftArgs[0]}' did not settle: site={craftFixtureSite};{CraftingPanel.DiagnosticSnapshot}", input); return; }
                    // Rolling the counter back retries this same crafting entry 0.25 s later.
                    commandsSent--; nextCommandAt = now + 0.25f; return;
                }
                // Clearing the timer gives the next crafting wait a fresh timeout window.
                craftWaitStarted = -1f;
                // A worksite can be chosen only before a fixture is placed or a site is set, and
                // only if a known blueprint carries that worksite id.
                if (craftArgs.Length==2&&craftArgs[0]=="fixture_worksite") { if(craftFixturePlaced||craftFixtureSite!=Guid.Empty||!GoapClientView.Blueprints.Any(b=>b.WorksiteId==craftArgs[1])){Finish(false,"Cannot select crafting fixture worksite: "+craftArgs[1],input);return;} craftFixtureWorksite=craftArgs[1]; return; }
                // RunCraftFixture returns true when it handled the single-word step. Otherwise the
                // word continues to the generic crafting probe.
                if (craftArgs.Length==1 && RunCraftFixture(craftArgs[0], input)) return;
                // Adoption is handled entirely by AdoptCraftFixture, including any failure.
                if (craftArgs.Length==2&&craftArgs[0]=="adopt_workbench") { AdoptCraftFixture(craftArgs[1], input); return; }
                // Before "start" runs, the current craft job id is captured, or Guid.Empty when no
                // craft panel is current.
                if (craftArgs.Length==1&&craftArgs[0]=="start") craftJobBeforeStart=PlayerCraftPanel.Current?.JobId??Guid.Empty;
                // "open_nearest" with an optional filter argument is rewritten into a plain "open
                // <id>" probe. An empty string is passed when no filter is given.
                if (craftArgs.Length==1||craftArgs.Length==2)
                    if (craftArgs[0] == "open_nearest") {
                        // Fails if the client knows no own finished worksite near the character's
                        // current motor position.
                        if (!CraftingPanel.TryFindOwnedSite(GameClient.LocalCharacterName, input.Character.Motor.TransientPosition, craftArgs.Length == 2 ? craftArgs[1] : "", out var occupied)) { Finish(false, "No finished own worksite known to the client for character " + GameClient.LocalCharacterName, input); return; }
                        // Replacing the arguments means the recorded result shows the resolved
                        // site id, not the words of the script.
                        craftArgs = new[] { "open", occupied.Id.ToString() };
                    }
                // Every crafting form that gets this far, including rewritten ones, goes through
                // the panel's probe.
                if (!CraftingPanel.RunProbe(craftArgs, out var reason)) { Finish(false, "Crafting probe failed: " + reason, input); return; }
                var result = "crafting_probe " + string.Join(" ", craftArgs) + ";" + CraftingPanel.DiagnosticSnapshot; interactionResults.Add(result); Debug.Log(Tag + result); return; }
            // Only sets a flag, so the jump itself happens elsewhere on a later frame.
            if (command == "@jump") { jumpRequested = true; return; }
            // Starts a new motion window: posture frame counts, roll and air frames, start
            // position and distance are all cleared before recording resumes.
            if (command == "@motion reset") { motionFrames.Clear(); motionRollFrames = motionAirFrames = 0; motionStart = input.Character.Motor.TransientPosition; motionDistance = 0f; recordingMotion = true; Debug.Log(Tag+"motion_probe_begin"); return; }
            // "roll" and "jump" read their own counters, "crawl" maps to the Crawling posture, and
            // other names parse case-insensitively as postures. The result is recorded first, and
            // then fewer than 3 frames fails, as does a crawl that covered under 0.1 m.
            if (command.StartsWith("@motion verify ",StringComparison.Ordinal)) { var expected=command.Substring("@motion verify ".Length);int frames;if(expected=="roll")frames=motionRollFrames;else if(expected=="jump")frames=motionAirFrames;else if(expected=="crawl")motionFrames.TryGetValue(CharacterPosture.Crawling,out frames);else if(Enum.TryParse(expected,true,out CharacterPosture stance))motionFrames.TryGetValue(stance,out frames);else{Finish(false,"Unknown motion probe state: "+expected,input);return;}var result=$"Motion {expected} frames={frames};rolling={motionRollFrames};airborne={motionAirFrames};distance={motionDistance:F3};position={input.Character.Motor.TransientPosition}";interactionResults.Add(result);Debug.Log(Tag+result);if(frames<3||(expected=="crawl"&&motionDistance<.1f))Finish(false,"Actual motion was not observed: "+result,input);return; }
            // Fails if the GUID does not parse, if history has not loaded, or if the loaded own
            // history contains that report.
            if (command.StartsWith("@history exclude ",StringComparison.Ordinal)) { if(!Guid.TryParse(command.Substring(17),out var foreign)||!FeedbackHistoryPanel.Loaded||FeedbackHistoryPanel.ContainsReport(foreign)){Finish(false,"Own-history exposed another account's report or was not loaded.",input);return;}Debug.Log(Tag+"history_foreign_report_excluded");return; }
            // Needs at least one remote sound event and at least one played event.
            if (command == "@audio verify") { if(SoundPlayer.RemoteEvents<1||SoundPlayer.PlayedEvents<1){Finish(false,"Remote spatial audio probe received no confirmed audible jump.",input);return;}Debug.Log(Tag+$"audio_verified received={SoundPlayer.ReceivedEvents};remote={SoundPlayer.RemoteEvents};played={SoundPlayer.PlayedEvents};range={SoundPlayer.Distance}"); return; }
            if (command == "@feedback open") { FeedbackPanel.Open(); return; }
            // Subject and body are split at the first ';' only, so the body may itself contain
            // semicolons.
            if (command.StartsWith("@feedback verify-draft ",StringComparison.Ordinal)) { var lines=command.Substring(23).Split(new[]{';'},2); if(lines.Length!=2||!FeedbackPanel.DraftMatches(lines[0],lines[1])){Finish(false,"Native feedback subject/body focus or cursor probe failed.",input);return;}Debug.Log(Tag+"feedback_draft_verified"); return; }
            if (command.StartsWith("@feedback send ",StringComparison.Ordinal)) { FeedbackPanel.SubmitAutomation(command.Substring(15)); return; }
            // Requires the last submission to be stored. The id is written in the hyphenated "D"
            // format.
            if (command == "@feedback verify") { if(!FeedbackPanel.LastStored){Finish(false,"Feedback was not confirmed by Business Central.",input);return;}interactionResults.Add("Feedback stored "+FeedbackPanel.LastId.ToString("D"));Debug.Log(Tag+"feedback_stored id="+FeedbackPanel.LastId.ToString("D")); return; }
            // ProbeGraphics returns null on success and a failure text otherwise.
            if (command.StartsWith("@graphics ", StringComparison.Ordinal)) { var failure=ProbeGraphics(command.Substring(10)); if(failure!=null){Finish(false,"Graphics probe: "+failure,input);return;} return; }
            // Records the teardown count and start time as a baseline for the session probe, with
            // a timeout chosen per mode. Only "leave" actually asks to leave, and
            // "await-disconnect" just waits. A baseline of zero or more stops the script from
            // finishing.
            if (command == "@session leave" || command == "@session await-disconnect") { bool leave=command=="@session leave"; sessionLeaveTeardowns=ClientWorldSession.TeardownCount; sessionLeaveAt=now; sessionProbeTimeout=leave?SessionLeaveTimeout:SessionAwaitDisconnectTimeout; Debug.Log(Tag+(leave?"session_leave requested":"session_await_disconnect waiting")); if(leave)GameClient.LeaveSession(); return; }
            // "markreturn" stores the world position. "ascend N" accepts 0 < N ≤ 10 s, requires
            // flight and delays the next command until 2 s after the ascent ends. The verify forms
            // arm the probe handled at the top. Anything else, including a bad ascend value,
            // fails.
            if (command.StartsWith("@moderation ", StringComparison.Ordinal)) { var action=command.Substring(12); if(action=="markreturn"){moderationReturnPosition=FloatingOrigin.ToWorldVector3(input.Character.Motor.TransientPosition);return;} if(action.StartsWith("ascend ",StringComparison.Ordinal)&&float.TryParse(action.Substring(7),NumberStyles.Float,CultureInfo.InvariantCulture,out float ascentSeconds)&&ascentSeconds>0&&ascentSeconds<=10){if(!input.Character.Flying){Finish(false,"Ascent requires replicated flight authorization.",input);return;}moderationAscentStart=FloatingOrigin.ToWorldVector3(input.Character.Motor.TransientPosition);moderationAscentTick=input.LastServerTick;moderationAscentUntil=now+ascentSeconds;nextCommandAt=moderationAscentUntil+2f;return;} if(action=="verifyfly on"||action=="verifyfly off"||action=="verifyascent"||action=="verifyreturn"||action=="verifyown"||action.StartsWith("verifyvisible ",StringComparison.Ordinal)||action.StartsWith("verifyhidden ",StringComparison.Ordinal)){moderationProbe=action;moderationProbeStarted=now;return;} Finish(false,"Unknown moderation probe: "+action,input);return; }
            // Locking the cursor also hides it, and unlocking shows it.
            if (command == "@cursor locked" || command == "@cursor unlocked") { bool locked = command == "@cursor locked"; Cursor.lockState = locked ? CursorLockMode.Locked : CursorLockMode.None; Cursor.visible = !locked; Debug.Log(Tag + "cursor_probe " + (locked ? "locked" : "unlocked")); return; }
            // Fails if the targeting override cannot be applied. The log reports whether the
            // overlay ended up disabled.
            if (command=="@targeting off") { if(!SetTargetingOverride(false)){Finish(false,"Targeting overlay is unavailable for explicit targeting probe.",input);return;} Debug.Log(Tag+"targeting_probe disabled="+(!TargetingOverlay.Instance.enabled)); return; }
            // Restore is only valid while an override is active.
            if (command=="@targeting restore") { if(!targetingOverrideActive||!RestoreTargetingOverride()){Finish(false,"Targeting override could not be restored.",input);return;} Debug.Log(Tag+"targeting_probe restored="+TargetingOverlay.Instance.enabled); return; }
            // Clears every frame-window counter and records the input, position and first frame
            // before capture starts, so the window measures only the frames after this command.
            if (command == "@frame-window begin") { probeFrameMs.Clear(); probeLookFrames=probeLeftDown=probeRightDown=probeMiddleDown=probeLeftHeld=probeRightHeld=probeMiddleHeld=probeLockedFrames=0; probeMovingFrames=0; probeDistance=0; probeFrameTotalMs=0; probeInput=input; probePosition=input.Character.Motor.TransientPosition; probeFirstFrame=Time.frameCount; BeginFrameCapture(); recordingFrames = true; Debug.Log(Tag+"frame_window_begin"); return; }
            // Capture is stopped before the 100-frame minimum is checked. FPS is frames × 1000 /
            // total ms; for example, 200 frames over 4000 ms gives 50.00. The percentiles come
            // from the recorded frame times, with max being the 100th percentile.
            if (command.StartsWith("@frame-window end ", StringComparison.Ordinal)) { recordingFrames=false; EndFrameCapture(command.Substring("@frame-window end ".Length)); if(probeFrameMs.Count<100){Finish(false,"Frame window needs at least 100 native frames.",input);return;} var result=FormattableString.Invariant($"FrameWindow {command.Substring("@frame-window end ".Length)} frames={probeFrameMs.Count};fps={1000.0*probeFrameMs.Count/probeFrameTotalMs:F2};p50={FramePercentile(probeFrameMs,.50f):F2};p95={FramePercentile(probeFrameMs,.95f):F2};p99={FramePercentile(probeFrameMs,.99f):F2};max={FramePercentile(probeFrameMs,1f):F2};lookFrames={probeLookFrames};leftDown={probeLeftDown};rightDown={probeRightDown};middleDown={probeMiddleDown};leftHeld={probeLeftHeld};rightHeld={probeRightHeld};middleHeld={probeMiddleHeld};lockedFrames={probeLockedFrames};firstFrame={probeFirstFrame};lastFrame={Time.frameCount};movingFrames={probeMovingFrames};distance={probeDistance:F3}"); interactionResults.Add(result); Debug.Log(Tag+result); return; }
            // Clears the NPC playback counters so the verify step only sees snapshots from after
            // this point.
            if (command == "@npc-playback reset") { NetEntityUpdateHandler.ResetPlaybackMetrics(); Debug.Log(Tag+"npc_playback_reset"); return; }
            // Needs at least 40 source-timed and no legacy snapshots, a positive snapshot step,
            // lag of 500 ms or less, no overruns, and at least 200 moving evaluations with at most
            // 5% underruns. Frame step may be at most 1.25 × snapshot step + 0.02; for example, a
            // 0.1 snapshot step allows 0.145.
            if (command == "@npc-playback verify") { var result=FormattableString.Invariant($"source={NetEntityUpdateHandler.SourceTimedSnapshots};legacy={NetEntityUpdateHandler.LegacyTimedSnapshots};queueMaxMs={NetEntityUpdateHandler.MaxQueueAgeMs:F2};frameStep={NetEntityUpdateHandler.MaxFrameStep:F4};snapshotStep={NetEntityUpdateHandler.MaxSnapshotStep:F4};movingGapMaxMs={NetEntityUpdateHandler.MaxMovingSourceGapMs:F2};underflows={NetEntityUpdateHandler.BufferUnderrunEvaluations}/{NetEntityUpdateHandler.MovingPoseEvaluations};playbackLagMaxMs={NetEntityUpdateHandler.MaxPlaybackLagMs:F2};stalled={NetEntityUpdateHandler.StalledMovingFrames}/{NetEntityUpdateHandler.RenderedMovingFrames};overruns={NetEntityUpdateHandler.BufferOverrunEvaluations}"); interactionResults.Add("NpcPlayback "+result); Debug.Log(Tag+"npc_playback "+result); if(NetEntityUpdateHandler.SourceTimedSnapshots<40||NetEntityUpdateHandler.LegacyTimedSnapshots!=0||NetEntityUpdateHandler.MaxSnapshotStep<=0||NetEntityUpdateHandler.MaxPlaybackLagMs>500||NetEntityUpdateHandler.BufferOverrunEvaluations>0||NetEntityUpdateHandler.MovingPoseEvaluations<200||NetEntityUpdateHandler.BufferUnderrunEvaluations>NetEntityUpdateHandler.MovingPoseEvaluations*.05||NetEntityUpdateHandler.MaxFrameStep>NetEntityUpdateHandler.MaxSnapshotStep*1.25f+.02f){Finish(false,"NPC playback probe failed: "+result,input);return;} return; }
            // Expectation commands are handled by TryCommandExpectation, which returns true when
            // it consumed the command.
            if (TryCommandExpectation(command, input, now))
                return;
            // Negative waits clamp to zero, so the next command runs on the following frame. A
            // "@wait" whose number does not parse is not consumed here and goes on to the later
            // checks.
            if (command.StartsWith("@wait ", StringComparison.Ordinal) && float.TryParse(command.Substring(6), NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds)) { nextCommandAt = now + Mathf.Max(0f, seconds); return; }
            // Turns the camera's planar direction about the character's up axis by the given
            // degrees.
            if (command.StartsWith("@yaw ", StringComparison.Ordinal) && float.TryParse(command.Substring(5), NumberStyles.Float, CultureInfo.InvariantCulture, out float degrees)) { input.CharacterCamera.PlanarDirection = Quaternion.AngleAxis(degrees, input.Character.Motor.CharacterUp) * input.CharacterCamera.PlanarDirection; return; }
            // Any "@autorun" command not ending in "off" turns auto-run on.
            if (command.StartsWith("@autorun", StringComparison.Ordinal)) { InputClient.SetAutoRun(!command.EndsWith("off", StringComparison.Ordinal)); return; }
            // UI probes either act on a panel or check state. Every branch that does not fail
            // falls through to the shared log line below.
            if (command.StartsWith("@ui ", StringComparison.Ordinal)) {
                var mode=command.Substring(4);
                // Maps the three bot modes to the setting values "true", "false" and "default".
                // The log reads the value back after Set succeeds.
                if(mode=="bots-on"||mode=="bots-off"||mode=="bots-default"){var value=mode=="bots-on"?"true":mode=="bots-off"?"false":"default";if(!UserSettings.Set("ui","allowBots",value,out var reason)){Finish(false,"Bot opt-out probe: "+reason,input);return;}Debug.Log(Tag+"bots_setting allowBots="+UserSettings.Get("ui","allowBots"));}
                else if (mode == "build") ClickToBuild.ToggleMode();
                else if (mode == "blueprint") ClickToBuild.ToggleBlueprintMode();
                else if (mode == "inventory") { var inventory=Array.Find(UnityEngine.Object.FindObjectsOfType<InventoryComponent>(), component=>component.IsPlayer); if(inventory==null){Finish(false,"UI probe: player inventory missing.",input);return;}inventory.ToggleInventory(); }
                else if (mode == "camera") CameraSettingsPanel.Open();
                else if (mode == "history") FeedbackHistoryPanel.Open();
                else if (mode == "closehistory") FeedbackHistoryPanel.Close();
                else if (mode == "verify-history") { if(!FeedbackHistoryPanel.IsOpen||FeedbackHistoryPanel.Pending||!FeedbackHistoryPanel.Loaded||!string.IsNullOrEmpty(FeedbackHistoryPanel.ErrorCode)){Finish(false,"Own-history loading/account-isolation probe failed: "+FeedbackHistoryPanel.ErrorCode,input);return;}Debug.Log(Tag+"history_verified count="+FeedbackHistoryPanel.EntryCount); }
                else if (mode == "serverperf") UnityEngine.Object.FindObjectOfType<ServerPerfPanel>().SetVisible(true);
                else if (mode == "closeperf") UnityEngine.Object.FindObjectOfType<ServerPerfPanel>().SetVisible(false);
                else if (mode == "verify-processes") { var perf=UnityEngine.Object.FindObjectOfType<ServerPerfPanel>(); if(!ServerPerfPanel.IsVisible||perf?.ProcessSnapshot?.Rows==null||!perf.ProcessSnapshot.Rows.Any()){Finish(false,"Privileged process telemetry missing.",input);return;}Debug.Log(Tag+$"processes_verified rows={perf.ProcessSnapshot.Rows.Count()};players={ServerPerfPanel.StatusValue("players")};simSpeed={ServerPerfPanel.StatusValue("simSpeed")}"); }
                else if (mode == "verify-status") { if(!ServerPerfPanel.Status.ContainsKey("players")||!ServerPerfPanel.Status.ContainsKey("simSpeed")){Finish(false,"Authoritative player count or simulation speed missing.",input);return;}Debug.Log(Tag+"status_verified players="+ServerPerfPanel.Status["players"]+";simSpeed="+ServerPerfPanel.Status["simSpeed"]+";hud="+UnityEngine.Object.FindObjectOfType<WorldHud>()?.Text); }
                else if (mode == "map") { mapMovementStart=FloatingOrigin.ToWorldVector3(input.Character.Motor.TransientPosition); var map=UnityEngine.Object.FindObjectOfType<WorldMap>(); map.Open(); mapAuthorityStart=input.LastAuthoritativePosition;mapAuthorityTick=input.LastServerTick;mapCenterStart=map.MapCenter;mapProbeStarted=Time.realtimeSinceStartup; }
                else if (mode == "verify-map-stationary" || mode == "verify-map-panned") { var current=FloatingOrigin.ToWorldVector3(input.Character.Motor.TransientPosition); float distance=mapMovementStart.HasValue?Vector3.Distance(mapMovementStart.Value,current):float.PositiveInfinity; var map=UnityEngine.Object.FindObjectOfType<WorldMap>(); var authorityDistance=Vector3.Distance(mapAuthorityStart,input.LastAuthoritativePosition); float centerDistance=map!=null?Vector3.Distance(mapCenterStart,map.MapCenter):0; float elapsed=Time.realtimeSinceStartup-mapProbeStarted;bool fresh=input.LastServerTick>mapAuthorityTick+1;var diagnostics=$"open={WorldMap.IsOpen};blocked={ClientInputFocus.BlocksMovement};autorun={InputClient.AutoForward};distance={distance};authorityDistance={authorityDistance};centerDistance={centerDistance};elapsed={elapsed};fresh={fresh}";if(!MapInteractionBudget.VerifyStationary(map!=null&&map.Visible&&WorldMap.IsOpen,ClientInputFocus.BlocksMovement,InputClient.AutoForward,elapsed,fresh,distance,authorityDistance,mode=="verify-map-panned",centerDistance)){Finish(false,"Map stationary check failed: "+diagnostics,input);return;}Debug.Log(Tag+"map_stationary_verified "+diagnostics); }
                else if (mode == "verify-map-moving") { var current=FloatingOrigin.ToWorldVector3(input.Character.Motor.TransientPosition); float distance=mapMovementStart.HasValue?Vector3.Distance(mapMovementStart.Value,current):0; if(!WorldMap.IsOpen||!ClientInputFocus.BlocksMovement||!InputClient.AutoForward||distance<2){Finish(false,"Map interrupted movement or moved less than 2m: "+distance,input);return;}Debug.Log(Tag+"map_movement_verified distance="+distance); }
                else if (mode == "globe") UnityEngine.Object.FindObjectOfType<GlobeView>().Open();
                else if (mode == "globe-baseline") { var globe=UnityEngine.Object.FindObjectOfType<GlobeView>(); globeDrawBaseline=GlobeView.ProjectionDraws;globeDrawStarted=Time.realtimeSinceStartup;globeLatitudeStart=globe.ViewLatitude;globeLongitudeStart=globe.ViewLongitude;globeTextureBaseline=globe.ProjectionTextureCreates; }
                else if (mode == "verify-globe-rotated") { var globe=UnityEngine.Object.FindObjectOfType<GlobeView>(); int draws=GlobeView.ProjectionDraws-globeDrawBaseline;double angle=Math.Abs(globe.ViewLatitude-globeLatitudeStart)+Math.Abs(Math.IEEERemainder(globe.ViewLongitude-globeLongitudeStart,2*Math.PI));int textures=globe.ProjectionTextureCreates-globeTextureBaseline;var detail=FormattableString.Invariant($"GlobeRotation draws={draws};angle={angle:F4};textures={textures};totalTextures={globe.ProjectionTextureCreates}");interactionResults.Add(detail);if(!GlobeView.IsOpen||!globe.HasTerrain||angle<.05||draws<10||textures>1){Finish(false,"Repeated globe interaction failed: "+detail,input);return;} }
                else if (mode == "verify-globe-stationary" || mode == "verify-globe-drag-2s") { int draws=GlobeView.ProjectionDraws-globeDrawBaseline;float elapsed=Time.realtimeSinceStartup-globeDrawStarted;if(elapsed<2||draws>Mathf.CeilToInt(elapsed*30)+2||(mode=="verify-globe-stationary"?draws>1:draws<=0||draws>64)){Finish(false,$"Globe projection budget failed: draws={draws};seconds={elapsed}",input);return;}Debug.Log(Tag+$"globe_projection_verified mode={mode};draws={draws};seconds={elapsed:F2}"); }
                else if (mode == "closemaps") { UnityEngine.Object.FindObjectOfType<WorldMap>().Close(); UnityEngine.Object.FindObjectOfType<GlobeView>().Close(); }
                else if (mode == "firstperson") input.CharacterCamera.TargetDistance = 0f;
                else if (mode == "thirdperson") input.CharacterCamera.TargetDistance = 6f;
                else if (mode == "verify-firstperson" || mode == "verify-thirdperson") { var visibility=input.Character.GetComponentInChildren<FirstPersonVisibility>();bool first=mode=="verify-firstperson";if(visibility==null||visibility.IsHidden!=first||input.Character.CameraFollowPoint.localPosition.y<.7f){Finish(false,"First-person visibility or unchanged eye-height probe failed.",input);return;} }
                else if (mode == "map-max") UnityEngine.Object.FindObjectOfType<WorldMap>().ViewRadius = float.MaxValue;
                else if (mode == "verify-map") { var map=UnityEngine.Object.FindObjectOfType<WorldMap>(); if(map==null||!map.HasTexture||map.ViewRadius!=MapViewLimits.MaximumRadius(MapManager.Terrain.Parameters.Radius)){Finish(false,"Map zoom did not clamp to the local region.",input);return;}Debug.Log(Tag+"map_limit_verified radius="+map.ViewRadius); }
                else if (mode == "verify-globe") { var globe=UnityEngine.Object.FindObjectOfType<GlobeView>(); if(globe==null||!globe.HasTerrain||globe.TerrainUploads!=1||globe.SnapshotsReceived<3||globe.PlayerMarkers<2||globe.SettlementMarkers<1){Finish(false,"Globe raster/cache/player/settlement probe failed.",input);return;}Debug.Log(Tag+$"globe_verified uploads={globe.TerrainUploads};snapshots={globe.SnapshotsReceived};players={globe.PlayerMarkers};settlements={globe.SettlementMarkers}"); }
                else if (mode == "craft-status") Debug.Log(Tag + "craft_status " + PlayerCraftPanel.DiagnosticSnapshot);
                else if (mode == "verify-craft-progress" && !PlayerCraftPanel.HasFreshProgress) { Finish(false, "No fresh authoritative craft progress: " + PlayerCraftPanel.DiagnosticSnapshot, input); return; }
                else if (mode == "verify-craft-progress") Debug.Log(Tag + "craft_progress_verified " + PlayerCraftPanel.DiagnosticSnapshot);
                else if (mode == "verify-craft-confirmed" && !PlayerCraftPanel.Completed) { Finish(false, "Craft exchange is not confirmed: " + PlayerCraftPanel.DiagnosticSnapshot, input); return; }
                else if (mode == "verify-craft-confirmed") Debug.Log(Tag + "craft_confirmation_verified " + PlayerCraftPanel.DiagnosticSnapshot);
                else if (mode == "verify-window-bounds") { if(!ClientWindowLayout.VisibleBoundsValid||ClientWindowLayout.IsInteracting){Finish(false,"Window bounds or released drag-capture probe failed.",input);return;}Debug.Log(Tag+"window_bounds_verified"); }
                else if (mode == "verify") { if (!(input.CharacterCamera.MaxDistance == UserSettings.UiNumber("maxZoomDistance", CommandReplyTimeout) && input.Character.CameraFollowPoint.localPosition.y > 0.7f && UnityEngine.Object.FindObjectOfType<GoapDashboardPanel>()?.Visible == false && (!UnityUI.ShowInventory || ClientInputFocus.BlocksGameplay && ClientInputFocus.BlocksCameraScroll) && (!ClickToBuild.buildModeEnabled || ClientInputFocus.BlocksCameraScroll))) { Finish(false, "UI probe: camera, dashboard or input focus regression.", input); return; } }
                else { Finish(false, "Unknown UI probe: " + mode, input); return; }
                // Logs the inventory and build-mode state after every UI probe that did not fail.
                Debug.Log(Tag + "ui_probe " + mode + " inventory=" + UnityUI.ShowInventory + " build=" + ClickToBuild.buildModeEnabled);
                return;
            }
            // Anything that is not a local probe is treated as a chat command. If
            // BeginCommandConfirmation refuses it, nothing is sent.
            if (!BeginCommandConfirmation(command, input, now)) return;
            // The command goes out as a chat line prefixed with the player name.
            SendAutomationChat(playerName + ": " + command);
            Debug.Log(Tag + "command_sent " + command);
            return;
        }
        // While a session leave or disconnect probe is still tracking teardowns, the run is not
        // finished.
        if (sessionLeaveTeardowns >= 0) return;
        // An "@expect-reject" left armed at the end had no slash command to apply to, and that
        // counts as a failure.
        if (expectedCommandRejection != null) {
            Finish(false, "Unused @expect-reject: no following slash command.", input);
            return;
        }
        // Reached only when every command ran and no probe is left pending, so the run finishes
        // successfully with an empty message.
        Finish(true, "", input);
    }
}
