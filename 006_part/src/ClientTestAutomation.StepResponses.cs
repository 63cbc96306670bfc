/*
 * Decides, for each automation step, whether that step has succeeded. IsAdminStepComplete is
 * polled and reads local client state such as teleport counters, grounding, the clock, NPC
 * positions and the GOAP client view. IsExpectedResponse is fed each incoming packet and judges it
 * as a server reply. Both read and change the same step state: step, stepStartedAt, retryPlaceAt,
 * stepRetryNotBefore and the various attempt counters. A rejection either ends the run through
 * Finish(false, …) or sets those fields so the step is tried again. HudReady, SurfaceOffset and
 * BotWorkloadObserved are the readiness, altitude and bot-workload checks they and the rest of the
 * class use.
 */
using UnityEngine;

using forever.Networking;

using forever.Networking.Types;

using NetworkPacket = forever.Networking.NetworkPacket.NetworkPacket;

using forever.Networking.Serializers;

using Object = UnityEngine.Object;

using System;

using System.Collections.Generic;

using System.Linq;

using forever.Networking.Assets;
using forever.Goap.Protocol;
using forever.Terrain;
using forever.Terrain.Unity;


/// <summary>
/// Scripted in-game walkthrough of the gameplay that a human would otherwise test by hand: admin commands,
/// building, destroying, harvesting, fruit pickup, the settlement (GOAP) views, talking to an NPC and
/// placing, supplying and removing a player construction site.
/// 
/// Gameplay is driven entirely through the same packets the keyboard produces, so the test
/// cannot pass without the server side acting on it.
/// </summary>
public sealed partial class ClientTestAutomation : MonoBehaviour
{
	/// <summary>
	/// A WorldMap that exists but is not Visible is reported as null, so callers see only an open
	/// map.
	/// </summary>
	private static WorldMap WorldMapOpen
	{
		get
		{
			var map = Object.FindObjectOfType<WorldMap>();
			return map != null && map.Visible ? map : null;
		}
	}

	/// <summary>
	/// Returns true only once the current step's condition holds. Several cases also send chat
	/// commands or requests as side effects, so it has to be polled repeatedly while the step is
	/// active. Position checks use the motor's backend position converted to world space through
	/// FloatingOrigin.
	/// </summary>
	private bool IsAdminStepComplete(InputClient input)
	{
		var backendPosition = input.Character.Motor.TransientPosition;
		var position = FloatingOrigin.ToWorldVector3(backendPosition);
		switch (step)
		{
			case Step.AdminTime:
				// Allows 0.05 hours of slack and waits until fast-forwarding has stopped. For
				// example, with timeBefore 10 and FastForwardHours 6, it passes at 15.95 elapsed
				// hours.
				return MapManager.Clock != null && !MapManager.Clock.IsFastForwarding && MapManager.Clock.ElapsedHours >= this.timeBefore + FastForwardHours - 0.05;
			case Step.AdminTeleport:
				// The angle test compares directions from the world origin, so a teleport counts
				// whatever its altitude. On procedural maps the player must also end within 3
				// units of the surface.
				return input.Teleports > this.teleportsBefore && Vector3.Angle(position, this.teleportGoal) < 0.5f
					&& input.Character.Motor.GroundingStatus.IsStableOnGround
					&& (!MapManager.IsProcedural || Mathf.Abs(SurfaceOffset(position)) < 3f);
			case Step.FallGuard:
				// FallGuard needs at least two teleports since the step began, and the player may
				// be no more than 1 unit below the surface.
				return input.Teleports >= this.teleportsBefore + 2 && SurfaceOffset(position) > -1f
					&& input.Character.Motor.GroundingStatus.IsStableOnGround;
			case Step.AdminReturn:
				return input.Teleports > this.teleportsBefore && Vector3.Distance(position, this.adminStart) < TeleportPositionTolerance
					&& input.Character.Motor.GroundingStatus.IsStableOnGround;
			case Step.FruitDrop:
				if (this.TryFindFruit(backendPosition))
				{
					return true;
				}

				// This path sends at most four drops, each waiting 3.5 s longer than the last: the
				// first goes at once, then after 3.5, 7 and 10.5 s. Out-of-sight rejections in
				// IsExpectedResponse also raise fruitDrops, which can use up this budget.
				if (this.fruitDrops < 4 && Time.realtimeSinceStartup - this.stepStartedAt > this.fruitDrops * 3.5f)
				{
					this.fruitDrops++;
					this.SendAutomationChat(this.playerName + ": /fruit 3");
				}

				return false;
			case Step.GoapView:
				return GoapClientView.Settlements.Count > 0 && GoapClientView.BuildingCount > 0
					&& GoapClientView.Dashboard != null;
			case Step.GoapTeleportCity:
				if (input.Teleports <= this.teleportsBefore
					|| !input.Character.Motor.GroundingStatus.IsStableOnGround
					|| GoapClientView.Dashboard == null)
				{
					return false;
				}

				// Takes the first dashboard agent whose name resolves to an NPC id near the
				// player. The id is stored in canonical "D" form so the later string comparisons
				// with Guid.ToString("D") match.
				foreach (var status in GoapClientView.Dashboard.Agents)
				{
					string npcId;
					if (NetEntityUpdateHandler.TryFindNpcId(status.Name, input.Character.Motor.TransientPosition, out npcId) &&
						Guid.TryParse(npcId, out Guid parsed))
					{
						this.goapNpc = status.Name;
						this.goapNpcId = parsed.ToString("D");
						return true;
					}
				}

				return false;
			case Step.GoapTeleportNpc:
				// 900 is 30 squared, so the player must land within 30 units of the NPC.
				return input.Teleports > this.teleportsBefore
					&& input.Character.Motor.GroundingStatus.IsStableOnGround
					&& NetEntityUpdateHandler.TryGetNpcPosition(this.goapNpcId, out Vector3 npcPosition)
					&& (npcPosition - input.Character.Motor.TransientPosition).sqrMagnitude < 900f;
			case Step.GoapInspect:
				var inspect = GoapClientView.Inspect;
				// An inspect reply received before the request was sent is stale and ignored.
				if (inspect == null || GoapClientView.InspectReceivedAt <= this.inspectRequestedAt)
				{
					return false;
				}

				// The counts are recorded even when the NPC is not among the residents and the
				// step keeps waiting.
				this.inspectResidents = inspect.Residents.Count;
				this.inspectBuildings = inspect.Buildings.Count;
				return inspect.Residents.Any(r => r.Id.ToString("D") == this.goapNpcId);
			// Never completes here; success comes from the NPC's reply in IsExpectedResponse. Each
			// poll does one thing: it performs a requested re-teleport, sends the talk request
			// once that teleport has landed, or resends the talk request after TalkResendSeconds
			// while attempts remain below MaxTalkAttempts.
			case Step.GoapTalk:
				if (this.talkRetryRequested)
				{
					this.talkRetryRequested = false;
					// While this flag is set, IsExpectedResponse does not request another retry on
					// a "too far" reply.
					this.talkTeleportPending = true;
					this.teleportsBefore = input.Teleports;
					this.stepStartedAt = Time.realtimeSinceStartup;
					this.SendAutomationChat(this.playerName + ": /tp npc " + this.goapNpcId);
				}
				else if (this.talkTeleportPending)
				{
					if (input.Teleports > this.teleportsBefore
						&& input.Character.Motor.GroundingStatus.IsStableOnGround
						&& NetEntityUpdateHandler.TryGetNpcPosition(this.goapNpcId, out Vector3 retriedPosition))
					{
						this.talkTeleportPending = false;
						this.talkAttempts++;
						this.stepStartedAt = Time.realtimeSinceStartup;
						this.talkSentAt = this.stepStartedAt;
						GameClient.RequestNpcTalk(this.goapNpcId);
					}
				}
				else if (this.talkAttempts < MaxTalkAttempts && Time.realtimeSinceStartup - this.talkSentAt > TalkResendSeconds
					&& NetEntityUpdateHandler.TryGetNpcPosition(this.goapNpcId, out Vector3 pokedPosition))
				{
					this.talkAttempts++;
					this.talkSentAt = Time.realtimeSinceStartup;
					Debug.Log(Tag + $"npc_talk_resend attempt={this.talkAttempts}");
					GameClient.RequestNpcTalk(this.goapNpcId);
				}

				return false;
			case Step.PlayerBlueprint:
				// Works in two phases: first any queued stale sites are removed, then a site is
				// placed. A retryPlaceAt of -1 means no retry is scheduled, which is why the later
				// test requires it to be positive.
				if (this.cleaningSites && Time.realtimeSinceStartup >= this.retryPlaceAt)
				{
					this.stepStartedAt = Time.realtimeSinceStartup;
					if (this.staleSites.Count > 0)
					{
						// Remove the stale sites first, one per retry interval, before placing a new one.
						var stale = this.staleSites.Dequeue();
						Debug.Log(Tag + $"player_site_cleanup remove={stale}");
						GameClient.RequestDestroyWorldEntity("goap:" + stale);
						this.retryPlaceAt = Time.realtimeSinceStartup + 1.2f;
					}
					else
					{
						this.cleaningSites = false;
						this.retryPlaceAt = -1f;
						this.RequestPlayerSite(input);
					}

					return false;
				}

				if (this.retryPlaceAt > 0f && Time.realtimeSinceStartup >= this.retryPlaceAt)
				{
					this.retryPlaceAt = -1f;
					this.stepStartedAt = Time.realtimeSinceStartup;
					this.RequestPlayerSite(input);
				}

				return false;
			case Step.PlayerDeliver:
				// TrySendAutomationSiteDelivery sets deliverSent through the ref. A rate-limited
				// reply clears the flag and pushes retryPlaceAt forward, so the delivery is sent
				// again after that delay.
				if (!this.deliverSent && Time.realtimeSinceStartup >= this.retryPlaceAt
					&& GoapClientView.TryGetBuilding(this.playerSiteId, out GameObject delivered)
					&& TrySendAutomationSiteDelivery(delivered.GetComponent<GoapBuildingTarget>(),
						this.playerSiteId, this.playerSiteWorksite, ref this.deliverSent))
				{
					Debug.Log(Tag + $"player_site_deliver site={this.playerSiteId};worksite={this.playerSiteWorksite}");
				}

				return false;
			case Step.PlayerSiteRemove:
				// The step completes as soon as the client no longer knows the building, whether
				// or not the destroy request was resent.
				if (this.retryPlaceAt > 0f && Time.realtimeSinceStartup >= this.retryPlaceAt)
				{
					this.retryPlaceAt = -1f;
					GameClient.RequestDestroyWorldEntity("goap:" + this.playerSiteId);
				}

				return !GoapClientView.TryGetBuilding(this.playerSiteId, out _);
			case Step.AdminTeleportPlayer:
				// Also waits 2 s after the step started, in addition to the remote player being
				// visible within RemotePlayerReach.
				return input.Teleports > this.teleportsBefore
					&& RemotePlayerVisible(this.teleportToPlayer, RemotePlayerReach, input)
					&& Time.realtimeSinceStartup - this.stepStartedAt > 2f;
		}

		return false;
	}

	/// <summary>
	/// Recognises both the prose reply and the keyed form "command_unknown".
	/// </summary>
	private static bool IsUnknownCommand(string reply)
	{
		string key;
		Dictionary<string, string> values;
		return reply.Contains("Unbekannter Befehl")
			|| (ServerReplyKeys.TryParse(reply, out key, out values) && key == "command_unknown");
	}

	/// <summary>
	/// Returns true when the packet confirms the current step. It may instead end the run through
	/// Finish or schedule a retry. The order of the checks matters: the fruit out-of-sight case
	/// must come before the generic rejection below, or it would fail the run.
	/// </summary>
	private bool IsExpectedResponse(NetworkPacket packet)
	{
		// An out-of-sight rejection marks that fruit as rejected and sends the run back to
		// FruitDrop instead of failing. This only happens while fewer than 7 drops have been made
		// in total.
		if (this.step == Step.FruitPickup && packet.PacketType == (byte)PacketTypes.Log && this.fruitTarget.HasValue
			&& this.fruitDrops < 7)
		{
			var fruitText = UnitySerializer.ToSString(packet.PacketData);
			if (fruitText.StartsWith(BuildRejectPrefix) && fruitText.Contains("nicht im Blickfeld"))
			{
				this.rejectedFruit.Add(this.fruitTarget.Value);
				Debug.Log(Tag + $"fruit_out_of_sight index={this.fruitTarget.Value.Index}; dropping again");
				this.fruitDrops++;
				this.step = Step.FruitDrop;
				this.stepStartedAt = -1f;
				return false;
			}
		}

		if (this.step == Step.Build || this.step == Step.Destroy || this.step == Step.Harvest || this.step == Step.FruitPickup)
		{
			if (packet.PacketType == (byte)PacketTypes.Log)
			{
				var failure = UnitySerializer.ToSString(packet.PacketData);
				if (failure.StartsWith(BuildRejectPrefix))
				{
					// The server's reach check can lag behind the client's position: wait briefly and try again.
					if (this.step == Step.Build && failure.Contains("zu weit entfernt") && this.buildRetries++ < 4)
					{
						Debug.Log(Tag + $"build_retry attempt={this.buildRetries};text={failure}");
						this.stepStartedAt = -1f;
						this.stepRetryNotBefore = Time.realtimeSinceStartup + 1.5f;
						return false;
					}

					this.Finish(false, $"Interaction {this.step}: rejected by the server: {failure}");
					return false;
				}
			}
		}

		// The admin steps answer with a server log message.
		if (this.step >= Step.AdminTime && packet.PacketType == (byte)PacketTypes.Log)
		{
			var reply = UnitySerializer.ToSString(packet.PacketData);
			// Logs that are not automation system replies are ignored for every step from
			// AdminTime on.
			if (!IsAutomationSystemReply(reply))
			{
				return false;
			}
			if (reply.StartsWith(ServerReplyPrefix))
			{
				Debug.Log(Tag + $"admin_reply step={this.step};text={reply}");
			}

			// Outside the player-site steps, rate_limited is retried five times and the sixth
			// falls through to the checks below. The player-site steps handle their own
			// rate_limited key further down.
			if (reply == "rate_limited" && (this.step < Step.PlayerBlueprint || this.step > Step.PlayerSiteRemove))
			{
				if (this.adminRateRetries++ < 5)
				{
					Debug.Log(Tag + $"admin_rate_limited step={this.step};retry={this.adminRateRetries}");
					this.stepStartedAt = -1f;
					this.stepRetryNotBefore = Time.realtimeSinceStartup + 1.2f;
					return false;
				}
			}

			// replyKey is empty for prose replies, so the key comparisons below cannot match them.
			var replyKey = ServerReplyKeys.TryParse(reply, out string parsedKey, out _) ? parsedKey : "";
			if (IsUnknownCommand(reply) || reply.Contains("nicht gefunden") || reply.StartsWith($"{ServerReplyPrefix}Fehler")
				|| replyKey == "npc_not_found"
				|| replyKey == "npc_teleport_failed")
			{
				this.Finish(false, $"Interaction {this.step}: {reply}");
			}

			if (this.step == Step.GoapStatus && (reply.StartsWith($"{ServerReplyPrefix}GOAP-Agenten sind nicht aktiv")
				|| replyKey == "goap_inactive"))
			{
				this.Finish(false, $"Interaction {this.step}: {reply}");
			}

			// The status step succeeds on either the prose prefix or the keyed goap_status reply.
			if (this.step == Step.GoapStatus && (reply.StartsWith($"{ServerReplyPrefix}GOAP ") || replyKey == "goap_status"))
			{
				return true;
			}

			if (this.step == Step.WaterInfo && reply.StartsWith("[Server] water: "))
			{
				Debug.Log($"{ClientTestAutomation.Tag}water_info text={reply}");
				// Any water reply other than land fails the step, because spawn must be on land.
				if (reply.StartsWith("[Server] water: land"))
				{
					return true;
				}

				this.Finish(false, $"Interaction {this.step}: spawn is not on land: {reply}");
				return false;
			}

			if (this.step == Step.WaterInfo && reply.StartsWith($"{ServerReplyPrefix}Gewässerkarte"))
			{
				this.Finish(false, $"Interaction {this.step}: {reply}");
				return false;
			}

			// NPC speech arrives prefixed with the NPC's name in brackets. A keyed reply succeeds
			// on any rule except too_far; a prose reply succeeds on the greeting text.
			if (this.step == Step.GoapTalk
				&& reply.StartsWith("[" + this.goapNpc + "] "))
			{
				Debug.Log(ClientTestAutomation.Tag + $"npc_talk text={reply}");
				var keyed = NpcSpeechKeys.TryParse(reply, out string speechKey, out var speechParams);
				var rule = keyed ? speechParams["rule"] : "";
				if (keyed ? rule != "too_far" : reply.Contains("Hallo, mein Name ist"))
				{
					this.npcTalkReply = reply;
					return true;
				}

				if ((keyed ? rule == "too_far" : reply.Contains("zu weit entfernt")) && this.talkAttempts < MaxTalkAttempts && !this.talkTeleportPending)
				{
					// The NPC moved away — get back and ask again.
					Debug.Log(ClientTestAutomation.Tag + $"npc_talk_retry attempt={this.talkAttempts}");
					this.talkRetryRequested = true;
					return false;
				}

				this.Finish(false, $"Interaction {this.step}: {reply}");
				return false;
			}

			if (this.step == Step.PlayerBlueprint && this.cleaningSites)
			{
				// Replies to the automation's own cleanup are never mistaken for the placement outcome.
				Debug.Log($"{ClientTestAutomation.Tag}player_site_cleanup_reply text={reply}");
				return false;
			}

			// The player-site steps answer with structured reply keys; prose replies are handled below.
			string siteKey = reply.Split(' ')[0];
			// Structured replies start with a word made only of lowercase letters and underscores,
			// such as "site_placed …". A prose reply such as "[Server] …" begins with '[' and
			// fails this test.
			if (this.step >= Step.PlayerBlueprint && this.step <= Step.PlayerSiteRemove && siteKey.Length > 0
				&& siteKey.All(ch => char.IsLower(ch) || ch == '_'))
			{
				Debug.Log($"{ClientTestAutomation.Tag}player_site_reply step={this.step};key={reply}");
				if (this.step == Step.PlayerBlueprint && siteKey == "site_placed")
				{
					// TryAutomationPlacedSite writes the new site's id into playerSiteId, which
					// the deliver and remove steps use later.
					if (!TryAutomationPlacedSite(reply, out this.playerSiteId))
					{
						this.Finish(false, $"Interaction PlayerBlueprint: invalid placement acknowledgement: {reply}");
						return false;
					}

					return true;
				}

				if (siteKey == "rate_limited")
				{
					if (this.step == Step.PlayerBlueprint)
					{
						this.placeAttempts--; // rate limiting is no real placement attempt — try again
					}
					else if (this.step == Step.PlayerDeliver)
					{
						this.deliverSent = false;
					}

					this.retryPlaceAt = Time.realtimeSinceStartup + 1.2f;
					return false;
				}

				// Placement conflicts schedule another placement until placeAttempts reaches
				// MaxPlaceAttempts; after that the reply ends the run below.
				if (this.step == Step.PlayerBlueprint && (siteKey == "occupied"
					|| siteKey == "site_invalid" || siteKey == "out_of_range")
					&& this.placeAttempts < MaxPlaceAttempts)
				{
					// try the next free spot
					this.retryPlaceAt = Time.realtimeSinceStartup + 1.2f;
					return false;
				}

				// Accepted only after a delivery was sent, so a reply that arrives before the send
				// does not complete the step.
				if (this.step == Step.PlayerDeliver && this.deliverSent
					&& (siteKey == "ok" || siteKey == "nothing_to_deliver"))
				{
					this.playerSiteReply = reply;
					return true;
				}

				if (this.step == Step.PlayerSiteRemove && siteKey == "ok")
				{
					return false; // the step completes once the building is gone
				}

				this.Finish(false, $"Interaction {this.step}: {reply}");
				return false;
			}

			if (this.step >= Step.PlayerBlueprint && this.step <= Step.PlayerSiteRemove
				&& reply.StartsWith(BuildReplyPrefix))
			{
				// Prose replies to the player-site steps.
				Debug.Log(ClientTestAutomation.Tag + $"player_site_reply step={this.step};text={reply}");
				if (this.step == Step.PlayerBlueprint && reply.Contains("platziert"))
				{
					return true;
				}

				// Same retry handling as the rate_limited key, but for the prose wording. The
				// removal step is excluded from it.
				if (reply.Contains("kurz warten") && this.step != Step.PlayerSiteRemove)
				{
					if (this.step == Step.PlayerBlueprint)
					{
						this.placeAttempts--; // rate-limited, not a real placement attempt — try again
					}
					else
					{
						this.deliverSent = false;
					}

					this.retryPlaceAt = Time.realtimeSinceStartup + 1.2f;
					return false;
				}

				if (this.step == Step.PlayerBlueprint && reply.Contains("kein Platz") && this.placeAttempts < MaxPlaceAttempts)
				{
					this.retryPlaceAt = Time.realtimeSinceStartup + 1.2f;
					return false;
				}

				if (this.step == Step.PlayerDeliver && (reply.Contains("Geliefert") || reply.Contains("nichts dabei")))
				{
					this.playerSiteReply = reply;
					return true;
				}

				// Only a rejection or a missing permission ends the removal step.
				if (this.step == Step.PlayerSiteRemove && !reply.StartsWith(BuildRejectPrefix) && !reply.Contains("Keine Berechtigung"))
				{
					return false;
				}

				if (this.step == Step.PlayerSiteRemove && reply.Contains("nicht im Blickfeld"))
				{
					// Out of sight: record the step as skipped and go on.
					this.interactionResults.Add($"{this.step}:skipped:no_line_of_sight");
					// Advances to the next Step value directly and resets stepStartedAt without
					// finishing the run.
					this.step++;
					this.stepStartedAt = -1f;
					return false;
				}

				this.Finish(false, $"Interaction {this.step}: {reply}");
				return false;
			}

			// FruitBooked falls through to the switch below; for every other step, a system log
			// left unmatched by this point is ignored.
			if (this.step != Step.FruitBooked)
			{
				return false;
			}
		}

		switch (this.step)
		{
			case Step.Chat:
				return packet.PacketType == (byte)PacketTypes.Log && UnitySerializer.ToSString(packet.PacketData) == this.chatToken;
			case Step.BuildableAssets:
				if (packet.PacketType != (byte)PacketTypes.BuildableAssets)
				{
					return false;
				}

				// Metadata can arrive over several packets. Only Complete continues, Corrupt ends
				// the run, and any other status waits for more.
				var buildables = this.automationBuildables.Accept(packet.PacketData, DateTime.UtcNow);
				if (buildables.Status == ItemAssetMetadataStatus.Corrupt)
				{
					this.Finish(false, $"Buildable metadata: {buildables.Reason}");
					return false;
				}

				if (buildables.Status != ItemAssetMetadataStatus.Complete)
				{
					return false;
				}

				foreach (var asset in buildables.Assets.Assets)
				{
					// Uses the first buildable whose lowercased name is already in
					// AssetCache.Memory, and keeps that name for the Build step.
					if (AssetCache.Memory.ContainsKey(asset.Name.ToLower()))
					{
						this.buildAsset = asset.Name.ToLower();
						return true;
					}
				}

				this.Finish(false, $"Interaction BuildableAssets: none of {buildables.Assets.Assets.Count} buildable assets is in the asset cache.");
				return false;
			case Step.Inventory:
				return packet.PacketType == (byte)PacketTypes.AddInventoryItems;
			case Step.BuildRejected:
				if (packet.PacketType == (byte)PacketTypes.TrySpawnObject)
				{
					this.Finish(false, "Interaction BuildRejected: the server built an object out of reach.");
					return false;
				}

				if (packet.PacketType == (byte)PacketTypes.Log)
				{
					return UnitySerializer.ToSString(packet.PacketData).StartsWith(BuildRejectPrefix);
				}

				return false;
			case Step.Build:
				if (packet.PacketType != (byte)PacketTypes.TrySpawnObject)
				{
					return false;
				}

				var spawn = UnitySerializer.Deserialize<SpawnObjectData>(packet.PacketData);
				var spawnPosition = new Vector3(spawn.NetEntityData.positionX, spawn.NetEntityData.positionY, spawn.NetEntityData.positionZ);
				// A spawn counts only for the chosen asset and within 0.1 units of buildPoint, so
				// unrelated spawns nearby are ignored.
				if (spawn.AssetName != this.buildAsset || Vector3.Distance(spawnPosition, this.buildPoint) > 0.1f)
				{
					return false;
				}

				this.builtEntityId = Guid.Parse(spawn.WorldEntityId);
				return true;
			case Step.DestroyRejected:
				if (packet.PacketType == (byte)PacketTypes.DespawnGameObject)
				{
					this.Finish(false, "Interaction DestroyRejected: the server despawned an object for an unknown id.");
					return false;
				}

				if (packet.PacketType == (byte)PacketTypes.Log)
				{
					return UnitySerializer.ToSString(packet.PacketData).StartsWith(BuildRejectPrefix);
				}

				return false;
			case Step.Destroy:
				if (packet.PacketType == (byte)PacketTypes.DespawnGameObject)
				{
					// Only the despawn of the entity created in the Build step completes this
					// step.
					return UnitySerializer.Deserialize<Guid>(packet.PacketData) == this.builtEntityId;
				}

				return false;
			case Step.HarvestRejected:
				if (packet.PacketType == (byte)PacketTypes.Log)
				{
					return UnitySerializer.ToSString(packet.PacketData).StartsWith(BuildRejectPrefix);
				}

				return false;
			case Step.Harvest:
				return this.IsHarvestDelta(packet);
			case Step.HarvestBooked:
			case Step.FruitBooked:
				if (packet.PacketType != (byte)PacketTypes.Log)
				{
					return false;
				}

				var harvestText = UnitySerializer.ToSString(packet.PacketData);
				if (!harvestText.StartsWith(HarvestPrefix))
				{
					return false;
				}

				// A harvest log that starts with the refusal marker fails the run; any other
				// harvest log completes the step.
				if (harvestText.StartsWith($"{HarvestPrefix}Abgelehnt"))
				{
					this.Finish(false, $"Interaction {this.step}: Business Central refused the harvest: {harvestText}");
					return false;
				}

				Debug.Log(ClientTestAutomation.Tag + $"harvest_booked species={this.harvestSpecies};message={harvestText}");
				return true;
			case Step.FruitPickup:
				return this.IsHarvestDelta(packet);
			default:
				return false;
		}
	}

	/// <summary>
	/// Runs its checks in order and reports only the first failure; an empty problem means ready.
	/// For example, a HUD whose text is present but whose minimap has no ground texture yields
	/// "Minimap ground texture not built.".
	/// </summary>
	private static bool HudReady(out string problem)
	{
		var hud = Object.FindObjectOfType<WorldHud>();
		var minimap = Object.FindObjectOfType<Minimap>();
		problem = hud == null
			? "No WorldHud on the local player."
			: string.IsNullOrEmpty(hud.Text)
				? "HUD text incomplete: '" + hud.Text + "'."
				: MapManager.IsProcedural && hud.Text.Contains("Biom: –")
					? "HUD text incomplete: '" + hud.Text + "'."
					: minimap == null
						? "No Minimap on the local player."
						: !minimap.HasGroundTexture
							? "Minimap ground texture not built."
							: MapManager.IsProcedural && !minimap.IsProceduralGround
								? "Minimap shows no procedural ground colours."
								: "";
		return problem.Length == 0;
	}
	private static TerrainColliderSet TerrainColliders => MapManager.ProceduralView == null ? null : MapManager.ProceduralView.Colliders;

	/// <summary>
	/// Gives the height above the surface, negative below it. Non-procedural maps have no terrain
	/// here, so the plain distance from the origin is returned.
	/// </summary>
	private static float SurfaceOffset(Vector3 position)
	{
		if (!MapManager.IsProcedural)
		{
			return position.magnitude;
		}

		var terrain = MapManager.Terrain;
		var center = new Vec3d(position.x, position.y, position.z);
		double surface = terrain.SurfaceRadius(center);
		// Where the ground lies below the local water level, the surface is raised to that level,
		// so standing on water counts as being on the surface. The Length > 1 guard keeps
		// Normalized away from points near the origin.
		if (terrain.Hydrology != null && center.Length > 1.0)
		{
			var seaLevel = StandingWater.WaterLevelAt(terrain, center.Normalized());
			if (terrain.Height(center.Normalized()) < seaLevel)
			{
				surface = Math.Max(surface, terrain.Radius + seaLevel);
			}
		}

		return position.magnitude - (float)surface;
	}

	private float NpcUpdatesPerSecond => (float)this.npcRate.PerSecond;

	/// <summary>
	/// Each bot profile has its own evidence that it did work. With no bot, or an unknown profile,
	/// the result is false. The gather and walk profiles compare distance moved against
	/// SessionLeaveTimeout.
	/// </summary>
	private bool BotWorkloadObserved()
	{
		if (this.bot == null)
		{
			return false;
		}

		switch (this.botProfile)
		{
			case "chat":
				return this.bot.ChatsSent > 0;
			case "observe":
				return this.bot.Observations >= 4 && this.bot.RepliesReceived >= 4 && this.bot.InventoryReplies > 0;
			case "wood":
				return this.bot.Harvested > 0;
			case "house":
				return this.bot.GoalsBuilt > 0;
			case "qabuild":
			case "qainspect":
			case "qawalk":
			case "qasettle":
				return this.bot.QaPassed;
			case "travel":
				return this.bot.DistanceMoved >= 400f;
			case "gather":
			case "walk":
				return this.bot.DistanceMoved >= SessionLeaveTimeout;
			default:
				return false;
		}
	}
}
