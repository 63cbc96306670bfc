/*
 * Runs a scripted end-to-end client test against the server, one numbered stage at a time. It
 * checks the buildable catalog, equipment moves (grant, equip, drop, pickup, chest transfers),
 * crafting, harvesting, reconnecting and construction. Each stage installs one or more ways to
 * finish: a liveReceive packet handler, a livePoll predicate, or a LiveEquipment request whose
 * callback asserts through LiveRequire. Failures end the run through Finish(false, ...). Baselines
 * and identities are kept in the shared live* fields and read by later stages, so the stage order
 * must be kept.
 */
using System;
using System.Linq;
using UnityEngine;
using forever.Networking;
using forever.Networking.Equipment;
using forever.Networking.NetworkPacket;
using forever.Networking.Serializers;
using forever.RuntimeSupport;
using Debug = UnityEngine.Debug;

public sealed partial class ClientTestAutomation : MonoBehaviour {
    /// <summary>
    /// Chooses the stage's action from liveStage. Callbacks that run `liveStage -= 1` step the
    /// counter back, so the same case runs again when the stage moves forward; the hand-clearing
    /// and grant loops rely on this.
    /// </summary>
    private void StartLiveStage(InputClient input) {
        Debug.Log("[ClientAutomation] live_state_start stage=" + LiveStageName);
        switch (liveStage) {
        case 0:
            liveReceive = (packet, current) => {
                if (packet.PacketType == (int)PacketType.Message) {
                    var message = UnitySerializer.Deserialize<string>(packet.PacketData);
                    // A Message packet can't also be a BuildableAssetDataResult, so after Finish
                    // the type check below returns.
                    if (message.StartsWith("buildable_assets_", StringComparison.Ordinal)) Finish(false, message, current);
                }
                if (packet.PacketType != (int)PacketType.BuildableAssetDataResult) return;
                // Accept may need several result packets. Any status other than Failed or Decoded
                // returns without advancing, so the handler keeps waiting.
                var decoded = automationBuildables.Accept(packet.PacketData, DateTime.UtcNow);
                if (decoded.Status == forever.Networking.Assets.ItemAssetMetadataStatus.Failed) {
                    Finish(false, "Buildable metadata: " + decoded.Reason, current);
                    return;
                }
                if (decoded.Status != forever.Networking.Assets.ItemAssetMetadataStatus.Decoded) return;
                var metadata = decoded.Assets;
                LiveRequire(metadata.Assets.Count > 0, "Empty buildable metadata catalog.", current);
                // Checking finished after LiveRequire keeps a failed requirement from also
                // advancing the stage.
                if (!finished) LiveAdvance();
            };
            // Reset runs before the request, so no partial data from an earlier run is combined
            // with the new reply.
            automationBuildables.Reset();
            NetworkClientPacketHandler.RequestBuildableAssets();
            break;
        case 1:
            // Loop that empties the hands. A snapshot that finds a hand item stores its slot and
            // repeats this case. The next pass unequips that slot and repeats again, which leads
            // to a fresh snapshot. With two hand items the sequence is snapshot, unequip,
            // snapshot, unequip, then a snapshot with empty hands. A third occupied pass fails at
            // liveHandClears <= 2.
            if (liveClearSlot != null) {
                var previousSlot = liveClearSlot;
                liveClearSlot = null;
                LiveEquipment(new EquipmentRequest { Action = "unequip", TargetContainer = "backpack", Slot = previousSlot }, (_, current) => liveStage -= 1);
            } else LiveEquipment(new EquipmentRequest { Action = "snapshot" }, (response, current) => {
                liveCharacter = response.CharacterId;
                // The baseline is rewritten on every snapshot, so the value kept is from the final
                // empty-hands snapshot. It includes any axe that was just unequipped into the
                // backpack.
                liveAxeBefore = LiveQuantity("Axe", "backpack");
                if (response.Hands.Count == 0) return;
                liveHandClears += 1;
                LiveRequire(liveHandClears <= 2, "Fixture could not empty the hands by unequipping.", current);
                liveClearSlot = response.Hands[0].Slot;
                liveStage -= 1;
            });
            break;
        case 2:
            LiveEquipment(new EquipmentRequest { Action = "grant", ItemKey = "Axe", Quantity = 1, TargetContainer = "backpack" }, (response, current) => LiveRequire(LiveQuantity("Axe", "backpack") == liveAxeBefore + 1, "Grant not reflected in Live-State inventory.", current));
            break;
        case 3:
            // EntryNo comes from the backpack entry the grant produced. Success is judged only by
            // the authoritative hand list in the reply.
            LiveEquipment(new EquipmentRequest { Action = "equip", SourceContainer = "backpack", EntryNo = LiveEntry("Axe", "backpack").EntryNo, Quantity = 1, Slot = "main_hand" }, (response, current) => LiveRequire(response.Hands.Any(h => h.ItemKey == "Axe" && h.Slot == "main_hand"), "Equip missing from authoritative hands.", current));
            break;
        case 4:
            // Polls until the renderer shows the item held in main_hand. Single throws if
            // liveInventory has no main_hand entry or more than one.
            livePoll = current => CharacterEquipmentRenderer.HasRenderedHand(liveCharacter, "main_hand", liveInventory.Hands.Single(h => h.Slot == "main_hand").ItemId);
            break;
        case 5:
            // After unequip the axe is back in the backpack, so the count must again be
            // liveAxeBefore + 1.
            LiveEquipment(new EquipmentRequest { Action = "unequip", TargetContainer = "backpack", Slot = "main_hand" }, (response, current) => LiveRequire(response.Hands.Count == 0 && LiveQuantity("Axe", "backpack") == liveAxeBefore + 1, "Unequip inventory mismatch.", current));
            break;
        case 6:
            // Without a free point nothing is requested and SeekLiveGround is called instead.
            if (!TryFindFreeBuildPoint(input.Character.Motor, out RaycastHit dropHit, 0)) {
                SeekLiveGround(input);
                break;
            }
            // The hit point goes through FloatingOrigin.ToWorldVector3 before it is sent, the same
            // conversion used for the chest and site points.
            var dropPoint = forever.Terrain.Unity.FloatingOrigin.ToWorldVector3(dropHit.point);
            LiveEquipment(new EquipmentRequest { Action = "drop", SourceContainer = "backpack", ItemKey = "Axe", EntryNo = LiveEntry("Axe", "backpack").EntryNo, Quantity = 1, Target = new[] { dropPoint.x, dropPoint.y, dropPoint.z } }, (response, current) => {
                liveGround = response.GroundId;
                // Dropping the granted axe must return the backpack to the baseline and yield a
                // non-empty ground id.
                LiveRequire(liveGround != Guid.Empty && LiveQuantity("Axe", "backpack") == liveAxeBefore, "Drop identity/quantity mismatch.", current);
            });
            break;
        case 7:
            // Waits until the dropped object appears in the spawner's table.
            livePoll = current => UnityQueuedObjectSpawner.Objects != null && UnityQueuedObjectSpawner.Objects.ContainsKey(liveGround);
            break;
        case 8:
            LiveEquipment(new EquipmentRequest { Action = "pickup", ChestId = liveGround, TargetContainer = "backpack" }, (response, current) => LiveRequire(LiveQuantity("Axe", "backpack") == liveAxeBefore + 1, "Pickup credit missing.", current));
            break;
        case 9:
            // A null Objects table counts as removed, the reverse of stage 7.
            livePoll = current => UnityQueuedObjectSpawner.Objects == null || !UnityQueuedObjectSpawner.Objects.ContainsKey(liveGround);
            break;
        case 10:
            if (!TryFindFreeBuildPoint(input.Character.Motor, out RaycastHit chestHit, 0)) { SeekLiveGround(input); break; }
            liveChestPoint = forever.Terrain.Unity.FloatingOrigin.ToWorldVector3(chestHit.point);
            // Entity ids present before the spawn request are recorded, so the poll below matches
            // only the new chest.
            liveExisting = new System.Collections.Generic.HashSet<Guid>(FindObjectsOfType<WorldEntityComponent>().Select(e => e.Id));
            GameClient.RequestSpawnObject("assets/thirdparty/designer/generated/designer_chest.prefab", UnitySerializer.ToSVector3(liveChestPoint), UnitySerializer.ToSQuaternion(Quaternion.FromToRotation(Vector3.up, chestHit.normal)), 1, 0, true, false);
            livePoll = current => {
                // A candidate must be new, a storage entity and within 0.3 units of the requested
                // point. SingleOrDefault throws if two entities match.
                var chest = FindObjectsOfType<WorldEntityComponent>().SingleOrDefault(e => !liveExisting.Contains(e.Id) && e.IsStorage && Vector3.Distance(forever.Terrain.Unity.FloatingOrigin.ToWorldVector3(e.transform.position), liveChestPoint) < 0.3f);
                if (chest == null) return false;
                liveChest = chest.Id;
                return true;
            };
            break;
        case 11:
            // The open reply must list a chest container with no entries.
            LiveEquipment(new EquipmentRequest { Action = "open", ChestId = liveChest }, (response, current) => LiveRequire(response.Containers.Any(c => c.Role == "chest" && c.Entries.Count == 0), "New chest not empty/opened.", current));
            break;
        case 12:
            // One axe moves into the chest. The backpack drops back to the baseline.
            LiveEquipment(new EquipmentRequest { Action = "transfer", ChestId = liveChest, SourceContainer = "backpack", TargetContainer = "chest", EntryNo = LiveEntry("Axe", "backpack").EntryNo, Quantity = 1 }, (response, current) => LiveRequire(LiveQuantity("Axe", "chest") == 1 && LiveQuantity("Axe", "backpack") == liveAxeBefore, "Transfer to chest mismatch.", current));
            break;
        case 13:
            // The reverse transfer restores the count of stage 2: chest 0, backpack baseline + 1.
            LiveEquipment(new EquipmentRequest { Action = "transfer", ChestId = liveChest, SourceContainer = "chest", TargetContainer = "backpack", EntryNo = LiveEntry("Axe", "chest").EntryNo, Quantity = 1 }, (response, current) => LiveRequire(LiveQuantity("Axe", "chest") == 0 && LiveQuantity("Axe", "backpack") == liveAxeBefore + 1, "Transfer from chest mismatch.", current));
            break;
        case 14:
            // Only a successful "changed" reply that no longer lists a chest container ends the
            // stage. That reply replaces liveInventory, which later stages read.
            liveReceive = (packet, current) => {
                if (packet.PacketType != (int)PacketType.EquipmentReply) return;
                var response = EquipmentResponse.Decode(packet.PacketData);
                if (response.Action != "changed") return;
                if (!response.Success) { Finish(false, "Live-State equipment close: " + response.Reason, current); return; }
                if (response.Containers.Any(c => c.Role == "chest")) return;
                liveInventory = response;
                LiveAdvance();
            };
            LiveSend(PacketType.EquipmentRequest, new EquipmentRequest { Id = Guid.NewGuid(), Action = "close" }.Encode());
            break;
        case 15:
            // The chest is destroyed by id, and the poll waits until no entity with that id
            // remains.
            GameClient.RequestDestroyWorldEntity(liveChest.ToString("D"));
            livePoll = current => !FindObjectsOfType<WorldEntityComponent>().Any(e => e.Id == liveChest);
            break;
        case 16:
            liveReceive = (packet, current) => {
                if (packet.PacketType != (int)PacketType.CraftCatalog) return;
                var catalog = PlayerCraftCatalog.Decode(packet.PacketData);
                if (!catalog.Succeeded) { Finish(false, "Craft catalog: " + catalog.Reason, current); return; }
                // Recipes that take Axe as an input are skipped, which keeps the axe count used by
                // later checks. Of the rest, the fastest recipe by SecondsPerCycle wins. If none
                // is left, LiveRequire fails on null.
                liveRecipe = catalog.Recipes.Where(r => !r.Inputs.Any(i => i.Key == "Axe")).OrderBy(r => r.SecondsPerCycle).FirstOrDefault();
                LiveRequire(liveRecipe != null, "No inventory-craftable recipe offered.", current);
                if (finished) return;
                // Inputs and tools are both topped up by the shortfall. For example, Amount 3 with
                // Owned 1 grants 2. A negative Owned is treated as 0, so Owned -1 grants 3.
                foreach (var need in liveRecipe.Inputs.Concat(liveRecipe.Tools)) if (need.Owned < need.Amount) liveIngredients.Enqueue(new PlayerCraftItem { Key = need.Key, Amount = need.Amount - Math.Max(0, need.Owned) });
                LiveAdvance();
            };
            LiveSend(PacketType.CraftRequest, new PlayerCraftRequest { Action = PlayerCraftAction.Catalog, Context = PlayerCraftContext.Inventory }.Encode());
            break;
        case 17:
            // Grants one queued ingredient per pass and repeats the case until the queue is empty.
            if (liveIngredients.Count == 0) { LiveAdvance(); break; }
            var ingredient = liveIngredients.Dequeue();
            LiveEquipment(new EquipmentRequest { Action = "grant", ItemKey = ingredient.Key, Quantity = ingredient.Amount, TargetContainer = "backpack" }, (response, current) => liveStage -= 1);
            break;
        case 18:
            // Records backpack counts of each output after the ingredient grants, as the baseline
            // for stage 21.
            LiveEquipment(new EquipmentRequest { Action = "snapshot" }, (response, current) => { foreach (var output in liveRecipe.Outputs) liveCraftBefore[output.Key] = LiveQuantity(output.Key, "backpack"); });
            break;
        case 19:
            // The current job id is stored so the stage 20 poll only accepts a different job that
            // reached the Result phase.
            liveJobBefore = PlayerCraftPanel.Current?.JobId ?? Guid.Empty;
            liveReceive = (packet, current) => {
                if (packet.PacketType != (int)PacketType.CraftCatalog) return;
                var catalog = PlayerCraftCatalog.Decode(packet.PacketData);
                LiveRequire(catalog.Succeeded, "Craft rejected: " + catalog.Reason, current);
                if (!finished) LiveAdvance();
            };
            LiveSend(PacketType.CraftRequest, new PlayerCraftRequest { Action = PlayerCraftAction.RequestCraft, Context = PlayerCraftContext.Inventory, Recipe = liveRecipe.Id, Cycles = 1 }.Encode());
            break;
        case 20:
            livePoll = current => PlayerCraftPanel.Current != null && PlayerCraftPanel.Current.JobId != liveJobBefore && PlayerCraftPanel.Current.Recipe == liveRecipe.Id && PlayerCraftPanel.Current.Phase == PlayerCraftPhase.Result;
            break;
        case 21:
            LiveEquipment(new EquipmentRequest { Action = "snapshot" }, (response, current) => {
                foreach (var output in liveRecipe.Outputs) {
                    // Expected count = before + produced − consumed of the same key. A recipe that
                    // uses 2 of X and outputs 1 X, starting from 5, must leave 4.
                    var eaten = liveRecipe.Inputs.Where(i => i.Key == output.Key).Sum(i => i.Amount);
                    LiveRequire(LiveQuantity(output.Key, "backpack") == liveCraftBefore[output.Key] + output.Amount - eaten, "Craft output not atomically credited: " + output.Key, current);
                }
            });
            break;
        case 22:
            // No callback, so this equip is not verified here.
            LiveEquipment(new EquipmentRequest { Action = "equip", SourceContainer = "backpack", EntryNo = LiveEntry("Axe", "backpack").EntryNo, Quantity = 1, Slot = "main_hand" }, null);
            break;
        case 23:
            liveSeekRotation = input.Character.Motor.TransientRotation;
            liveSeekForward = 0;
            // The harvest baseline is the total quantity across all backpack entries, taken from
            // liveInventory. The seek state is set before SeekLiveHarvest becomes the poll.
            liveHarvestBefore = liveInventory.Containers.Where(c => c.Role == "backpack").SelectMany(c => c.Entries).Sum(e => e.Quantity);
            liveSeeking = true;
            livePoll = SeekLiveHarvest;
            break;
        case 24:
            // Any increase in the backpack total counts as credited harvest.
            LiveEquipment(new EquipmentRequest { Action = "snapshot" }, (response, current) => LiveRequire(response.Containers.Where(c => c.Role == "backpack").SelectMany(c => c.Entries).Sum(e => e.Quantity) > liveHarvestBefore, "Harvest success without authoritative inventory credit.", current));
            break;
        case 25:
            LiveEquipment(new EquipmentRequest { Action = "unequip", TargetContainer = "backpack", Slot = "main_hand" }, null);
            break;
        case 26:
            liveReceive = (packet, current) => {
                if (packet.PacketType != (int)PacketType.StateSync) return;
                var batch = forever.LiveState.StateSyncBatch.Decode(packet.PacketData);
                // Only full snapshots received while ClientStateSync is not stale are accepted.
                // Their generation is the reference for the reconnect check.
                if (!batch.Snapshot || ClientStateSync.IsStale) return;
                liveGeneration = batch.Generation;
                LiveAdvance();
            };
            LiveSend(PacketType.StateSnapshotRequest, null);
            break;
        case 27:
            // The endpoint and the reconnect flag are saved, and loginSubmitted is cleared, before
            // leaving the session. The handler is installed before LeaveSession, so the
            // post-reconnect snapshot can't arrive unhandled. Only a snapshot with a higher
            // generation ends the stage.
            liveEndpoint = GameClient.NetworkClient.ServerEndpoint;
            liveReconnectRequested = true;
            loginSubmitted = false;
            liveReceive = (packet, current) => { if (packet.PacketType == (int)PacketType.StateSync) { var batch = forever.LiveState.StateSyncBatch.Decode(packet.PacketData); if (batch.Snapshot && batch.Generation > liveGeneration && !ClientStateSync.IsStale) LiveAdvance(); } };
            GameClient.LeaveSession();
            break;
        case 28:
            // After reconnect the character id must match and at least baseline + 1 axes must
            // remain.
            LiveEquipment(new EquipmentRequest { Action = "snapshot" }, (response, current) => LiveRequire(response.CharacterId == liveCharacter && LiveQuantity("Axe", "backpack") >= liveAxeBefore + 1, "Reconnect lost identity or confirmed inventory.", current));
            break;

        case 29:
            // Picks the blueprint with the shortest Costs string (string length, not entry count).
            // Throws if none is offered.
            liveBlueprint = GoapClientView.Blueprints.OrderBy(b => b.Costs.Length).FirstOrDefault()
                ?? throw new InvalidOperationException("No player blueprint offered independently of GOAP diagnostics.");
            // Costs are "key=amount" pairs separated by ';'. Repeated keys are summed with
            // overflow checking, so "Wood=2;Stone=1;Wood=3" gives Wood 5 and Stone 1. A malformed
            // or non-positive entry throws FormatException.
            foreach (var pair in liveBlueprint.Costs.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)) {
                var parts = pair.Split('=');
                if (parts.Length != 2 || !int.TryParse(parts[1], out var amount) || amount <= 0) throw new FormatException("Invalid blueprint cost.");
                liveBuildingCosts[parts[0]] = liveBuildingCosts.TryGetValue(parts[0], out var existing) ? checked(existing + amount) : amount;
            }
            var material = new System.Collections.Generic.Dictionary<string, int>(liveBuildingCosts);
            // Each tool adds one to any cost already counted for that key, otherwise it needs 1. A
            // tool also costing Wood 5 needs 6.
            foreach (var tool in liveBlueprint.Tools.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)) material[tool] = Math.Max(1, material.TryGetValue(tool, out var existingTool) ? existingTool + 1 : 1);
            // Only the backpack shortfall of each required item is queued for granting.
            foreach (var need in material) if (LiveQuantity(need.Key, "backpack") < need.Value) liveIngredients.Enqueue(new PlayerCraftItem { Key = need.Key, Amount = need.Value - LiveQuantity(need.Key, "backpack") });
            LiveAdvance();
            break;
        case 30:
            // Once every grant is done, baselines are recorded for cost items only; tools are not
            // checked for consumption.
            if (liveIngredients.Count == 0) { foreach (var need in liveBuildingCosts) liveBuildBefore[need.Key] = LiveQuantity(need.Key, "backpack"); LiveAdvance(); break; }
            var grant = liveIngredients.Dequeue();
            LiveEquipment(new EquipmentRequest { Action = "grant", ItemKey = grant.Key, Quantity = grant.Amount, TargetContainer = "backpack" }, (response, current) => liveStage -= 1);
            break;
        case 31:
            // The third argument grows by 5 with each placement retry.
            if (!TryFindFreeBuildPoint(input.Character.Motor, out RaycastHit siteHit, liveSiteAttempts * 5)) { SeekLiveGround(input); break; }
            // Building ids that existed before placement are recorded. An acknowledged site with
            // one of these ids fails the run.
            liveExisting = new System.Collections.Generic.HashSet<Guid>(FindObjectsOfType<GoapBuildingTarget>().Select(b => b.Id));
            liveSite = Guid.Empty;
            SendAutomationBlueprint(liveBlueprint.WorksiteId, forever.Terrain.Unity.FloatingOrigin.ToWorldVector3(siteHit.point), 0);
            liveReceive = (packet, current) => {
                if (packet.PacketType != (int)PacketType.Message) return;
                var reply = UnitySerializer.Deserialize<string>(packet.PacketData);
                if (!IsAutomationSystemReply(reply)) return;
                var key = AutomationReplyKey(AutomationReplyBody(reply));
                // A site_placed reply only records liveSite. The poll below confirms the building
                // actually appears.
                if (key == "site_placed") {
                    if (!TryAutomationPlacedSite(reply, out liveSite) || liveExisting.Contains(liveSite)) Finish(false, "Live-State building_place invalid placement acknowledgement: " + reply, current);
                    return;
                }
                if (!IsAutomationRejection(key, reply)) return;
                Debug.Log(Tag + $"building_place_reply key={key};attempt={liveSiteAttempts}");
                // Postfix ++ compares the count before incrementing, so attempt 0 retries and
                // becomes 1. A retry clears liveStarted and sets liveNext 1.2 s ahead.
                // Non-retryable keys, or running out of attempts, fail the run.
                if (RetryableSiteReplies.Contains(key) && liveSiteAttempts++ < MaxLiveSiteAttempts) { liveStarted = false; liveNext = Time.realtimeSinceStartup + 1.2f; }
                else Finish(false, "Live-State building_place rejected: " + key, current);
            };
            livePoll = current => FindObjectsOfType<GoapBuildingTarget>().Any(b => MatchesAutomationSite(b, liveSite, liveBlueprint.WorksiteId, false));
            break;
        case 32:
            // Stage 32 waits for a plain "ok" Message reply to the delivery request.
            liveReceive = (packet, current) => { if (packet.PacketType == (int)PacketType.Message && UnitySerializer.Deserialize<string>(packet.PacketData) == "ok") LiveAdvance(); };
            GameClient.RequestDeliverToSite(liveSite.ToString("D"));
            break;
        case 33:
            livePoll = current => FindObjectsOfType<GoapBuildingTarget>().Any(b => b.Id == liveSite && b.Completed);
            break;
        case 34:
            // Each cost must be consumed exactly. A baseline of Wood 7 with cost Wood 5 must leave
            // 2.
            LiveEquipment(new EquipmentRequest { Action = "snapshot" }, (response, current) => { foreach (var need in liveBuildingCosts) LiveRequire(LiveQuantity(need.Key, "backpack") == liveBuildBefore[need.Key] - need.Value, "Construction input not atomically consumed: " + need.Key, current); });
            break;
        case 35:
            // Any fresh, non-stale snapshot is accepted here. Stage 36 then matches the site with
            // the last argument set to true.
            liveReceive = (packet, current) => { if (packet.PacketType == (int)PacketType.StateSync && forever.LiveState.StateSyncBatch.Decode(packet.PacketData).Snapshot && !ClientStateSync.IsStale) LiveAdvance(); };
            LiveSend(PacketType.StateSnapshotRequest, null);
            break;
        case 36:
            livePoll = current => FindObjectsOfType<GoapBuildingTarget>().Any(b => MatchesAutomationSite(b, liveSite, liveBlueprint.WorksiteId, true));
            break;
        default:
            // Past the last stage, the run either switches to the GOAP view with interactions
            // enabled or ends as Done.
            if (expectGoap) { step = Step.GoapView; interactionsEnabled = true; liveInteractionsDone = true; UpdateInteractions(input); }
            else { liveInteractionsDone = true; step = Step.Done; }
            break;
        }
    }
}
