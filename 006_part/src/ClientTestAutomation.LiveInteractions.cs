/*
 * Runs a staged live-state check in which each stage sends a request or polls, waits for an
 * authoritative reply, then advances or fails. UpdateLiveInteractions is the per-frame driver. It
 * waits until liveNext, then starts the stage once: it clears queued packets, sets a 90-second
 * deadline and calls StartLiveStage. After that it feeds observed packets to liveReceive and
 * checks livePoll and the deadline. LiveEquipment and BeginLiveHarvest install reply handlers,
 * while SeekLiveHarvest and SeekLiveGround steer the character through liveSeekForward and
 * liveSeekRotation. LiveAdvance resets the per-stage fields so the next stage starts half a second
 * later.
 */
using System;
using System.Linq;
using forever.Goap;
using forever.Goap.Protocol;
using forever.LiveState;
using forever.Networking.Assets;
using forever.Networking.Equipment;
using forever.Networking.NetworkPacket;
using forever.Networking;
using forever.RuntimeSupport;
using forever.Terrain;
using forever.Terrain.Unity;
using Newtonsoft.Json;
using UnityEngine;
using FloatingOrigin = forever.Terrain.Unity.FloatingOrigin;
using Vec3d = forever.Terrain.Vec3d;

/// <summary>Owns one client's automated playthrough and its packet/input adapters.</summary>
public sealed partial class ClientTestAutomation : MonoBehaviour
{
    private void LiveSend(PacketType type, byte[] bytes = null)
    {
        // A null payload is sent as an empty array, so PacketData is never null.
        GameClient.NetworkClient.Send(new NetworkPacket { PacketType = (int)type, PacketData = bytes ?? Array.Empty<byte>() });
    }
    private void LiveAdvance()
    {
        interactionResults.Add($"live_state_verified stage={LiveStageName}");
        Debug.Log($"[ClientAutomation] live_state_verified stage={LiveStageName}");
        // Clearing liveStarted makes the next update start the incremented stage, and clearing
        // liveReceive and livePoll keeps the old stage's handlers from acting on the new stage's
        // packets.
        liveStage++; liveStarted = false; liveReceive = null; livePoll = null; liveNext = Time.realtimeSinceStartup + .5f;
    }
    private void LiveRequire(bool condition, string reason, InputClient input)
    {
        // This only ever fails the run, so callers that continue afterwards must check finished
        // themselves.
        if (!condition) Finish(false, $"Live-State stage {LiveStageName}: {reason}", input);
    }
    private int LiveQuantity(string key, string role = "backpack")
    {
        // Sums over every container with the role, so 3 in one container and 2 in another gives 5;
        // before any inventory arrives it gives 0.
        return liveInventory?.Containers.Where(c => c.Role == role).SelectMany(c => c.Entries)
            .Where(e => e.ItemKey == key).Sum(e => e.Quantity) ?? 0;
    }
    private EquipmentEntry LiveEntry(string key, string role = "backpack")
    {
        // Unlike LiveQuantity, this throws when there is no inventory, when there is not exactly
        // one container with the role, or when no entry has a positive quantity.
        return liveInventory.Containers.Single(c => c.Role == role).Entries
            .First(e => e.ItemKey == key && e.Quantity > 0);
    }
    private void LiveEquipment(EquipmentRequest request, Action<EquipmentResponse, InputClient> verify = null)
    {
        // The same new id goes on the request and into liveRequest, so the handler ignores replies
        // to any other request.
        liveRequest = request.Id = Guid.NewGuid();
        liveReceive = (packet, input) =>
        {
            if (packet.PacketType != (int)PacketType.EQUIPMENT_RESPONSE) return;
            var response = EquipmentResponse.Decode(packet.PacketData);
            // A confirmation_pending reply is interim, so the handler keeps waiting for the final
            // reply until the deadline.
            if (response.Id != liveRequest || response.Reason == "confirmation_pending") return;
            if (!response.Success) { Finish(false, $"Live-State equipment {request.Action}: {response.Reason}", input); return; }
            // The reply replaces liveInventory, so later LiveQuantity calls read server state;
            // verify may call Finish, and the finished check stops the run from advancing past
            // that failure.
            liveInventory = response; verify?.Invoke(response, input); if (!finished) LiveAdvance();
        };
        LiveSend(PacketType.EQUIPMENT_REQUEST, request.Encode());
    }
    private void UpdateLiveInteractions(InputClient input)
    {
        // The buildable metadata timeout is checked only during the first stage.
        if (liveStage == 0 && automationBuildables.CheckTimeout(DateTime.UtcNow) is { } metadataFault)
        {
            Finish(false, "Buildable metadata: " + metadataFault.Reason, input);
            return;
        }
        if (Time.realtimeSinceStartup < liveNext) return;
        if (!liveStarted)
        {
            // Draining here means a handler only sees packets that arrive after its stage starts.
            while (observedPackets.TryDequeue(out _)) { }
            liveStarted = true;
            liveDeadline = Time.realtimeSinceStartup + 90f;
            // An exception while starting a stage fails the run as a fixture fault instead of
            // escaping the update.
            try { StartLiveStage(input); }
            catch (Exception error) { Finish(false, $"Live-State fixture invalid: {error.GetType().Name}: {error.Message}", input); }
        }
        // Starting can already finish the run, or clear liveStarted so the stage restarts.
        if (finished || !liveStarted) return;
        while (observedPackets.TryDequeue(out var packet))
        {
            try { liveReceive?.Invoke(packet, input); }
            catch (Exception error) { Finish(false, $"Live-State response invalid: {error.GetType().Name}: {error.Message}", input); }
            // Packets still queued after an advance or a failure are dropped when the next stage
            // starts.
            if (finished || !liveStarted) return;
        }
        // Both seek polls always return false, so they work only through side effects such as
        // BeginLiveHarvest or clearing liveStarted.
        if (livePoll != null && livePoll(input)) { LiveAdvance(); return; }
        if (Time.realtimeSinceStartup > liveDeadline)
        {
            // For building_place the message also lists the placement id and up to eight visible
            // building targets.
            Finish(false, $"Live-State stage {LiveStageName} timed out (no authoritative confirmation)." +
                (LiveStageName == "building_place" ? $" PlacementId={liveSite};worksite={liveBlueprint.WorksiteId};visibleSites={string.Join(",", FindObjectsOfType<GoapBuildingTarget>().Take(8).Select(b => b.Id + ":" + b.WorksiteId))}" : ""), input);
        }
    }
    private void BeginLiveHarvest()
    {
        liveReceive = OnHarvestReply;
        GameClient.RequestDestroyWorldEntity(VegetationId.Format(harvestCell, harvestLayer, harvestIndex));
    }
    private bool SeekLiveHarvest(InputClient input)
    {
        // Once a target is in reach, seeking stops and the harvest request goes out; returning
        // false leaves advancing to OnHarvestReply.
        if (TryFindHarvestTarget(input)) { liveSeeking = false; liveSeekForward = 0f; livePoll = null; BeginLiveHarvest(); return false; }
        var vegetation = MapManager.ProceduralView?.Vegetation;
        // Forward speed is reset on every poll, so the character stops whenever no candidate is
        // found.
        liveSeekForward = 0f;
        if (vegetation == null) return false;
        var position = input.Character.Motor.TransientPosition;
        var layers = new[] { VegetationLayer.Trees, VegetationLayer.Rocks, VegetationLayer.Details };
        VegetationInstance nearest = default;
        // Searches within 100 units, skipping unharvestable species and those that cannot be
        // harvested now, and writes the harvestCell and harvestLayer that BeginLiveHarvest uses.
        var found = vegetation.FindNearest(FloatingOrigin.ToWorld(position), 100d, layers,
            candidate => !unharvestableSpecies.Contains(vegetation.Catalog[(int)candidate.Species].Id) &&
                ClickToBuild.CanHarvestNow(vegetation.Catalog[(int)candidate.Species].Layer.ToString(),
                    vegetation.Catalog[(int)candidate.Species].Id), out harvestCell, out harvestLayer, out nearest);
        if (!found) return false;
        var up = FloatingOrigin.Up(position);
        var toTarget = Vector3.ProjectOnPlane(FloatingOrigin.ToLocal(nearest.Position) - position, up);
        // The character walks at 0.6 until the horizontal distance is 2 units or less, and it
        // turns only for a nonzero offset so LookRotation never gets a zero vector.
        liveSeekForward = toTarget.magnitude > 2f ? 0.6f : 0f;
        if (toTarget.sqrMagnitude > 0.001f) liveSeekRotation = Quaternion.LookRotation(toTarget, up);
        return false;
    }
    private void SeekLiveGround(InputClient input)
    {
        var position = input.Character.Motor.TransientPosition;
        // No free ground within build reach is not a fixture fault by itself: with no
        // cover in the walk radius a stage must claim air (remote structure), and the
        // open-air plot is just a walk away. Walk to dry land and re-poll from there.
        var dry = FindNearestDryLand(FloatingOrigin.ToWorldVector3(position)) ?? moveStart;
        if (dry == null) throw new InvalidOperationException("No free ground in reach and no dry land nearby.");
        Debug.Log($"[ClientAutomation] live_state_seek_ground stage={LiveStageName} target={dry.Value}");
        liveSeeking = true;
        // Walking to land can take longer, so this stage's deadline is extended to 300 seconds.
        liveDeadline = Time.realtimeSinceStartup + 300f;
        liveSeekRotation = input.Character.Motor.TransientRotation;
        livePoll = current =>
        {
            if (TryFindFreeBuildPoint(current.Character.Motor, out _))
            {
                // Clearing liveStarted makes the next update restart the same stage from the new
                // position.
                liveSeeking = false; liveSeekForward = 0f; livePoll = null; liveStarted = false;
                return false;
            }
            var here = current.Character.Motor.TransientPosition;
            var up = FloatingOrigin.Up(here);
            var toward = Vector3.ProjectOnPlane(FloatingOrigin.ToLocal(dry.Value) - here, up);
            // Getting within 1.5 units of the dry point without finding free build ground fails
            // the run.
            if (toward.magnitude < 1.5f)
            {
                Finish(false, "Live-State fixture invalid: no free ground in reach at the dry land target.", current);
                return false;
            }
            liveSeekForward = 1f;
            liveSeekRotation = Quaternion.LookRotation(toward, up);
            return false;
        };
    }
    /// <summary>The nearest standable land from <paramref name="world"/>: walks outward
    /// ring-by-ring from the straight-up vertical until a sample sits above the terrain
    /// AND its water (a lagoon's basin is land too), or returns null.</summary>
    private static Vector3? FindNearestDryLand(Vector3 world)
    {
        if (!MapManager.IsProcedural || MapManager.Terrain == null) return null;
        var terrain = MapManager.Terrain;
        // The world position is treated as an offset from the planet centre, so its direction is
        // local up.
        var up = world.normalized;
        // The helper axis is picked so it is not parallel to up, which keeps the cross product a
        // nonzero tangent.
        var side = Vector3.Cross(up, Mathf.Abs(up.y) < .9f ? Vector3.up : Vector3.right).normalized;
        // Rings grow by 8 up to 400 with 16 samples each, 22.5 degrees apart, so at most 50 × 16 =
        // 800 samples are tried.
        for (var radius = 8f; radius <= 400f; radius += 8f)
            for (var k = 0; k < 16; k++)
            {
                var point = Quaternion.AngleAxis(k * 22.5f, up) * side;
                // Moving along the tangent and then normalising gives a surface direction near the
                // starting point.
                var sample = new Vec3d(world.x + point.x * radius, world.y + point.y * radius,
                    world.z + point.z * radius).Normalized();
                var ground = terrain.Height(sample);
                var water = terrain.Hydrology != null ? StandingWater.WaterLevelAt(terrain, sample) : 0.0;
                // Ground must stand at least one unit above the water, which counts as 0 without
                // hydrology; the result lies at radius plus height along the sample direction.
                if (ground >= water + 1d) { var p = sample * (terrain.Radius + ground); return new Vector3((float)p.X, (float)p.Y, (float)p.Z); }
            }
        return null;
    }
}
