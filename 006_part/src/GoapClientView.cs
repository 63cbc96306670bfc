/*
 * Keeps the client's presentation of server-sent settlement views, dashboards and inspect data.
 * Network handlers registered in Initialize only enqueue raw bytes, and ProcessQueues later drains
 * the queues, filters settlement packets by building-session and state-sync generation, and
 * applies the newest one that decodes. Apply reconciles the id-keyed cube, material and model
 * dictionaries with the packet's building list: it creates, poses, tints and removes sites,
 * updates minimap markers and then republishes the movement solids. A rejected view clears this
 * state and records its sync generation, so older packets are skipped until a newer view applies
 * or the session changes, while ResetSession tears everything down.
 */
using forever.Terrain.Unity;
using forever.UnityLogger;
using forever.Networking.NetworkPacket;
using forever.Goap.Protocol;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using forever.Goap;
using forever.Networking.Types;
using UnityEngine;

/// <summary>
/// Draws every settlement's authoritative 3D sites. Planned work is a translucent
/// orange shell; complete work is solid.
/// </summary>
public static class GoapClientView
{
    /// <summary>
    /// A queued settlement view: the raw bytes, the building-session generation it arrived with,
    /// and the ClientStateSync.ApplyingGeneration read when the handler fired; a sync generation of
    /// zero marks the view as unversioned.
    /// </summary>
    private sealed class SettlementPacket
    {
        public byte[] Data;
        public long Generation;
        public long SyncGeneration;
    }

    /// <summary>
    /// Each settlement packet is kept, because ProcessQueues checks each one's generations and
    /// decodes it; the dashboard and inspect queues below are reduced to their last entry before
    /// decoding.
    /// </summary>
    private static readonly ConcurrentQueue<SettlementPacket> settlementQueue = new ConcurrentQueue<SettlementPacket>();
    private static readonly ConcurrentQueue<byte[]> dashboardQueue = new ConcurrentQueue<byte[]>();
    private static readonly ConcurrentQueue<byte[]> inspectQueue = new ConcurrentQueue<byte[]>();
    /// <summary>
    /// Replaced as a whole by Apply and emptied by RejectSettlement and ResetSession.
    /// </summary>
    public static IReadOnlyList<forever.Goap.Protocol.SettlementView> Settlements { get; private set; }
        = Array.Empty<forever.Goap.Protocol.SettlementView>();
    public static IReadOnlyList<forever.Goap.Protocol.BlueprintOption> Blueprints { get; private set; }
        = Array.Empty<forever.Goap.Protocol.BlueprintOption>();
    public static string ModuleCatalogId { get; private set; } = "";
    public static string ModuleCatalogHash { get; private set; } = "";
    /// <summary>
    /// Session generation for which the unversioned-view warning was already logged, so it is
    /// logged at most once per session; long.MinValue means not yet logged.
    /// </summary>
    private static long unversionedWarningGeneration = long.MinValue;
    public static forever.Goap.Protocol.GoapDashboardPacket Dashboard { get; private set; }
    public static float DashboardReceivedAt { get; private set; }
    public static forever.Goap.Protocol.GoapInspectPacket Inspect { get; private set; }
    public static float InspectReceivedAt { get; private set; }
    /// <summary>
    /// Rebuilt at the end of each Apply from the ids that currently wear the planned material.
    /// </summary>
    public static IReadOnlyList<GoapBuildingTarget> PlannedSites => plannedSites;
    /// <summary>
    /// Hands the position to SettlementTerritory.Owner as a protocol Vec3 together with the current
    /// settlement list.
    /// </summary>
    public static forever.Goap.Protocol.SettlementView TerritoryAt(UnityEngine.Vector3 position) =>
        forever.Goap.Protocol.SettlementTerritory.Owner(Settlements,
            new forever.Goap.Protocol.Vec3(position.x, position.y, position.z));
    /// <summary>Nearest incomplete site owned by the given player.</summary>
    public static bool TryFindPlayerSite(string owner, UnityEngine.Vector3 near, out Guid id)
    {
        // The result is signalled by id staying Guid.Empty, so the return value is false when no
        // live, incomplete site has exactly this owner string.
        id = Guid.Empty;
        float best = float.MaxValue;
        foreach (var pair in buildings)
        {
            var target = pair.Value != null ? pair.Value.GetComponent<GoapBuildingTarget>() : null;
            if (target == null || target.Completed || target.OwnerPlayer != owner)
                continue;
            // Measured from the cube's transform, whose position is the site origin lifted by half
            // the cube height, so near must be in the same scene space.
            float distance = Vector3.Distance(pair.Value.transform.position, near);
            if (distance < best)
            {
                best = distance;
                id = target.Id;
            }
        }
        return id != Guid.Empty;
    }
    /// <summary>Incomplete player-owned sites inside a radius.</summary>
    public static List<Guid> FindPlayerSites(Func<string, bool> owner, UnityEngine.Vector3 near, float radius)
    {
        // The owner predicate is only called for sites with a non-empty OwnerPlayer, and the
        // radius test is inclusive.
        var ids = new List<Guid>();
        foreach (var pair in buildings)
        {
            var target = pair.Value != null ? pair.Value.GetComponent<GoapBuildingTarget>() : null;
            if (target != null && !target.Completed && !string.IsNullOrEmpty(target.OwnerPlayer) &&
                owner(target.OwnerPlayer) && Vector3.Distance(pair.Value.transform.position, near) <= radius)
                ids.Add(target.Id);
        }
        return ids;
    }
    /// <summary>
    /// False both when the id is unknown and when the stored cube has already been destroyed by
    /// Unity.
    /// </summary>
    public static bool TryGetBuilding(Guid id, out GameObject cube) =>
        buildings.TryGetValue(id, out cube) && cube != null;
    /// <summary>Nearest site accepted by the caller's filter.</summary>
    public static bool TryFindBuilding(UnityEngine.Vector3 near, Func<GoapBuildingTarget, bool> accept, out GoapBuildingTarget found)
    {
        // The filter sees completed and planned sites alike; with the strict less-than, the first
        // of two equally near sites wins.
        found = null;
        float best = float.MaxValue;
        foreach (var pair in buildings)
        {
            var target = pair.Value != null ? pair.Value.GetComponent<GoapBuildingTarget>() : null;
            if (target == null || !accept(target))
                continue;
            float distance = Vector3.Distance(pair.Value.transform.position, near);
            if (distance < best)
            {
                best = distance;
                found = target;
            }
        }
        return found != null;
    }

    public static void Initialize()
    {
        // Guards against subscribing the handlers twice, which would enqueue every packet twice;
        // ResetSession does not clear this flag, so the subscriptions outlive sessions.
        if (initialized)
            return;
        initialized = true;

        // ApplyingGeneration is read when the event fires, so the packet remembers which sync pass
        // delivered it rather than the one current when it is processed.
        NetworkClientPacketHandler.OnSettlementView += (data, generation) => settlementQueue.Enqueue(new SettlementPacket
        {
            Data = data,
            Generation = generation,
            SyncGeneration = ClientStateSync.ApplyingGeneration
        });
        NetworkClientPacketHandler.OnGoapDashboard += data => dashboardQueue.Enqueue(data);
        NetworkClientPacketHandler.OnGoapInspect += data => inspectQueue.Enqueue(data);
    }

    public static void ProcessQueues()
    {
        // The request clients are processed first, on every call, before any queue is drained.
        BuildingRequestClient.Process();
        CraftRequestClient.Process();
        // Read once, so every packet in this pass is judged against the same session generation.
        long sessionGeneration = ClientLogin.BuildingSessionGeneration;
        // Rejection state belongs to one session: once the session generation moves on, the
        // recorded rejected version no longer blocks anything.
        if (rejectedSyncGeneration > 0L && rejectedSessionGeneration != sessionGeneration)
            rejectedSyncGeneration = rejectedSessionGeneration = 0L;
        SettlementPacket latest = null;
        SettlementViewPacket decodedSettlement = null;
        forever.Goap.Protocol.BlueprintOption[] decodedBlueprints = null;
        string decodedCatalogId = "";
        string decodedCatalogHash = "";
        while (settlementQueue.TryDequeue(out var packet))
        {
            // Views tagged with another session's generation are dropped undecoded.
            if (packet.Generation != sessionGeneration) continue;
            // While state synchronization is enabled a view without a sync generation cannot be
            // ordered against others, so it is dropped.
            if (packet.SyncGeneration == 0L && ClientStateSync.Enabled)
            {
                if (unversionedWarningGeneration != sessionGeneration)
                {
                    unversionedWarningGeneration = sessionGeneration;
                    UnityLogger.Warn("[GoapClientView] ignored unversioned settlement view while synchronization is active.");
                }
                continue;
            }
            // After a rejection only views with a higher sync generation are considered, and none
            // while ClientStateSync reports stale; for example with version 7 rejected, views 6
            // and 7 are skipped and 8 may pass.
            if (rejectedSyncGeneration > 0L)
            {
                if (packet.SyncGeneration <= rejectedSyncGeneration)
                    continue;
                if (ClientStateSync.IsStale)
                    continue;
            }
            try
            {
                var decoded = SettlementViewPacket.Deserialize(packet.Data);
                decodedSettlement = decoded;
                // Blueprints from an earlier packet are kept only if it had the same sync
                // generation: a view at sync 5 with blueprints followed by one at sync 5 without
                // keeps them, but a following view at sync 6 without blueprints drops them and
                // Blueprints stays as it was.
                if (latest != null && latest.SyncGeneration != packet.SyncGeneration)
                    decodedBlueprints = null;
                latest = packet;
                if (decoded.Blueprints.Count > 0)
                {
                    decodedBlueprints = decoded.Blueprints.ToArray();
                    decodedCatalogId = decoded.ModuleCatalogId ?? "";
                    decodedCatalogHash = decoded.ModuleCatalogHash ?? "";
                }
            }
            catch (Exception e) when (e is IOException || e is InvalidDataException || e is ArgumentException || e is FormatException || e is OverflowException)
            {
                decodedSettlement = null;
                latest = null;
                decodedBlueprints = null;
                RejectSettlement(packet, e.Message);
            }
        }
        // Compared against the current session generation, so a view is never applied into a
        // session other than its own.
        if (latest != null && latest.Generation == ClientLogin.BuildingSessionGeneration)
        {
            bool attempted = false;
            bool applied = false;
            try
            {
                // ApplySettlementIfCurrent decides whether the callback runs; the callback checks
                // the session again before touching any state.
                ClientStateSync.ApplySettlementIfCurrent(latest.SyncGeneration, () =>
                {
                    if (latest.Generation != ClientLogin.BuildingSessionGeneration)
                        return;
                    // Set before Apply so that an exception from Apply or the blueprint assignment
                    // leaves applied false and the finally block rejects the view while the
                    // exception still propagates.
                    attempted = true;
                    Apply(decodedSettlement, latest.Generation);
                    if (decodedBlueprints != null)
                    {
                        Blueprints = decodedBlueprints;
                        ModuleCatalogId = decodedCatalogId;
                        ModuleCatalogHash = decodedCatalogHash;
                    }
                    applied = true;
                    // A view newer than the rejected version has now been shown, so the rejection
                    // no longer holds.
                    if (rejectedSyncGeneration > 0L && latest.SyncGeneration > rejectedSyncGeneration)
                        rejectedSyncGeneration = rejectedSessionGeneration = 0L;
                });
            }
            finally
            {
                if (attempted && !applied)
                    RejectSettlement(latest, "view application failed");
            }
        }
        // Only the last queued dashboard is decoded; a decode failure logs a warning and keeps the
        // previous Dashboard and its timestamp.
        byte[] latestDashboard = null;
        while (dashboardQueue.TryDequeue(out var data)) latestDashboard = data;
        if (latestDashboard != null)
        {
            try
            {
                Dashboard = forever.Goap.Protocol.GoapDashboardPacket.Deserialize(latestDashboard);
                // Unscaled time, so the age of the data is not affected by Time.timeScale.
                DashboardReceivedAt = Time.unscaledTime;
            }
            catch (Exception e)
            {
                UnityLogger.Warn("[GoapClientView] dashboard packet rejected: " + e.Message);
            }
        }
        // Same latest-only handling as the dashboard, for inspect data.
        byte[] latestInspect = null;
        while (inspectQueue.TryDequeue(out var data)) latestInspect = data;
        if (latestInspect != null)
        {
            try
            {
                Inspect = forever.Goap.Protocol.GoapInspectPacket.Deserialize(latestInspect);
                InspectReceivedAt = Time.unscaledTime;
            }
            catch (Exception e)
            {
                UnityLogger.Warn("[GoapClientView] inspect packet rejected: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Clears the whole settlement presentation and, for versioned views, blocks that sync
    /// generation and asks for a resync.
    /// </summary>
    private static void RejectSettlement(SettlementPacket packet, string reason)
    {
        // Rejected content from another session must not erase the new presentation.
        if (packet.Generation != ClientLogin.BuildingSessionGeneration)
            return;
        UnityLogger.Warn("[GoapClientView] settlement packet rejected: " + reason);
        // Settlements, blueprints, catalog ids and building rights are cleared together, so
        // ViewReceived and BuildingRightsActive report false afterwards.
        Settlements = Array.Empty<forever.Goap.Protocol.SettlementView>();
        Blueprints = Array.Empty<forever.Goap.Protocol.BlueprintOption>();
        ModuleCatalogId = ModuleCatalogHash = "";
        buildingRightsActive = false;
        buildingRightsGeneration = 0L;
        // Keys are copied first because RemoveBuilding removes entries from the dictionary being
        // enumerated.
        foreach (var id in new List<Guid>(buildings.Keys)) RemoveBuilding(id);
        // Publishing an empty list removes every structure solid and bumps StructureSolidsVersion
        // if any existed.
        PublishStructureSolids(new List<forever.Goap.Protocol.BuildingView>(), null);
        // Only minimap markers with the settlement prefix are removed; markers under other keys
        // stay.
        foreach (var key in new List<string>(Minimap.Buildings.Keys))
            if (key.StartsWith(BuildingRequestPrefix, StringComparison.Ordinal)) Minimap.Buildings.Remove(key);
        long version = packet.SyncGeneration;
        // An unversioned view has no version to block or resync after, so the presentation is
        // cleared and nothing more happens.
        if (version <= 0L)
            return;
        rejectedSessionGeneration = packet.Generation;
        // The highest rejected version is kept: rejecting 7 and then 5 leaves 7.
        rejectedSyncGeneration = Math.Max(rejectedSyncGeneration, version);
        ClientStateSync.RequestSettlementResyncAfter(version);
    }

    /// <summary>
    /// Reconciles the scene with one decoded view: sites in the packet are created or updated, and
    /// sites no longer listed are removed.
    /// </summary>
    private static void Apply(forever.Goap.Protocol.SettlementViewPacket packet, long generation)
    {
        // Created lazily; ResetSession destroys the root and sets it back to null.
        if (root == null)
            root = new GameObject("GoapBuildings").transform;
        Settlements = packet.Settlements;
        buildingRightsActive = packet.BuildingRightsActive;
        buildingRightsGeneration = generation;
        // Catalogs are registered first because the bound-module checks below and in ApplyModel
        // and PublishStructureSolids consult them.
        ConstructionModuleVisuals.RegisterDataCatalogs(packet.ModuleCatalogs);
        // A packet without blueprints leaves the previous blueprint list and catalog id and hash
        // in place.
        if (packet.Blueprints.Count > 0)
        {
            Blueprints = packet.Blueprints;
            ModuleCatalogId = packet.ModuleCatalogId ?? "";
            ModuleCatalogHash = packet.ModuleCatalogHash ?? "";
        }
        // First pass: a site with a blank worksite id, or a reserved module id not bound to its
        // catalog id and hash, is removed and remembered so the second pass and the solids skip
        // it.
        HashSet<Guid> rejectedUnboundSites = null;
        foreach (var construction in packet.Buildings)
            if (string.IsNullOrWhiteSpace(construction.WorksiteId) ||
                (ConstructionModuleVisuals.IsReservedModuleId(construction.WorksiteId) &&
                 !ConstructionModuleVisuals.IsBoundModule(construction.WorksiteId, construction.CatalogId, construction.CatalogHash)))
            {
                (rejectedUnboundSites ??= new HashSet<Guid>()).Add(construction.Id);
                RemoveBuilding(construction.Id);
            }
        var activeIds = new HashSet<Guid>();
        foreach (var building in packet.Buildings)
        {
            if (rejectedUnboundSites != null && rejectedUnboundSites.Contains(building.Id))
                continue;
            activeIds.Add(building.Id);
            // A cube that was destroyed behind the dictionary's back is recreated, and its
            // materials entry is replaced.
            if (!buildings.TryGetValue(building.Id, out var cube) || cube == null)
            {
                cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
                cube.name = "GoapBuilding-" + building.WorksiteId + "-" + building.Id.ToString("N").Substring(0, 6);
                cube.transform.SetParent(root, false);
                cube.AddComponent<GoapBuildingTarget>();
                // Captured once from the first primitive, this is the stock cube material that
                // SetPlannedLook later copies for solid sites.
                if (solidTemplate == null)
                    solidTemplate = cube.GetComponent<Renderer>().sharedMaterial;
                // Renderer.material gives each cube its own instance, so tinting one site never
                // recolours another; it is stored so RemoveBuilding can destroy it.
                var material = cube.GetComponent<Renderer>().material;
                materials[building.Id] = material;
                buildings[building.Id] = cube;
            }
            var target = cube.GetComponent<GoapBuildingTarget>();
            target.Id = building.Id;
            target.BuildingId = building.BuildingId;
            target.OwnerId = building.OwnerId;
            target.WorksiteId = building.WorksiteId;
            target.Completed = building.Completed;
            target.Progress = building.Progress;
            target.OwnerPlayer = building.OwnerPlayer;
            target.Origin = new forever.Terrain.Vec3d(building.Position.X, building.Position.Y, building.Position.Z);
            target.Up = new forever.Terrain.Vec3d(building.Up.X, building.Up.Y, building.Up.Z);
            target.Yaw = building.Yaw;
            target.Pitch = building.Pitch;
            target.Roll = building.Roll;
            target.Size = new forever.Terrain.Vec3d(building.Size.X, building.Size.Y, building.Size.Z);
            // Only reserved module ids carry a full pose, and only those can be shown as planned
            // shells.
            target.HasPose = ConstructionModuleVisuals.IsReservedModuleId(building.WorksiteId);

            // pos stays in the protocol's coordinates for the minimap, while localPos is shifted
            // by FloatingOrigin for placing objects in the scene.
            Vector3 pos = ToUnity(building.Position);
            Vector3 localPos = FloatingOrigin.ToLocal(new forever.Terrain.Vec3d(
                building.Position.X, building.Position.Y, building.Position.Z));
            Vector3 up = ToUnity(building.Up);
            Vector3 normal = up.normalized;
            // A site is a planned shell when it is incomplete but posed; an incomplete site
            // without a pose is drawn as a growing block instead.
            bool planned = !building.Completed && target.HasPose;
            // Complete and planned sites use full height; others scale by progress clamped to
            // 0.1..1, so with Size.Y of 4 a progress of 0.05 gives 0.4 and 0.5 gives 2.
            float height = (float)building.Size.Y * (building.Completed || planned ? 1f
                : Mathf.Clamp(building.Progress, 0.1f, 1f));
            Quaternion footprintRotation = ClickToBuild.ComponentRotation(normal, building.Yaw, building.Pitch, building.Roll);
            // The cube's pivot is its centre, so it is raised half its height along the rotated up
            // axis to sit its base on the site origin.
            cube.transform.SetPositionAndRotation(localPos +
                footprintRotation * Vector3.up * (height * 0.5f), footprintRotation);
            cube.transform.localScale = new Vector3((float)building.Size.X, height, (float)building.Size.Z);
            // Planned shells become triggers, so they can still be hit by queries but do not block
            // movement.
            if (cube.TryGetComponent<Collider>(out var collider))
            { collider.enabled = true; collider.isTrigger = planned; }
            // Runs before tinting because it may swap the site's material, and the colour must
            // land on the material now in use.
            SetPlannedLook(building.Id, cube, planned);
            Color col = ColorOf(building.ColorRgba);
            // Planned shells are orange with alpha rising with progress, 0.28 at zero up to 0.68
            // at one (0.48 at half); unfinished unposed sites sit 35% of the way from brown toward
            // the site colour.
            if (planned)
                col = new Color(1f, 0.62f, 0.15f, 0.28f + 0.4f * Mathf.Clamp01(building.Progress));
            else if (!building.Completed)
                col = Color.Lerp(new Color(0.55f, 0.45f, 0.3f), col, 0.35f);
            materials[building.Id].color = col;
            ApplyModel(building, cube, localPos, footprintRotation, planned);

            // The key format must match RemoveBuilding and the prefix filter in RejectSettlement,
            // or markers would be left behind.
            Minimap.Buildings[BuildingRequestPrefix + building.Id.ToString()] = new MinimapMarker
            {
                Position = pos,
                Size = new Vector2((float)building.Size.X, (float)building.Size.Z),
                Rotation = footprintRotation,
                Color = col
            };
        }
        // Stale ids are gathered first because RemoveBuilding edits the dictionary being
        // enumerated.
        var stale = new List<Guid>();
        foreach (var id in buildings.Keys)
            if (!activeIds.Contains(id)) stale.Add(id);
        foreach (var id in stale) RemoveBuilding(id);
        // Rebuilt from plannedLook, so it lists exactly the live sites wearing the planned
        // material.
        plannedSites.Clear();
        foreach (var id in plannedLook)
            if (buildings.TryGetValue(id, out var site) && site != null)
                plannedSites.Add(site.GetComponent<GoapBuildingTarget>());
        // Solids are derived from the packet list itself, minus the sites rejected in the first
        // pass.
        PublishStructureSolids(packet.Buildings, rejectedUnboundSites);
    }

    /// <summary>The toggleable 3D render of a building; when the worksite's asset
    /// is missing the definition's local cube stays the fallback.</summary>
    private static void ApplyModel(forever.Goap.Protocol.BuildingView b, GameObject cube, Vector3 local,
        Quaternion rotation, bool planned)
    {
        var shown = cube.GetComponent<Renderer>();
        models.TryGetValue(b.Id, out var instance);
        // Only planned or completed sites with a bound module get a model; any other site drops
        // its model and falls back to the cube.
        if ((!planned && !b.Completed) || !ConstructionModuleVisuals.IsBoundModule(b.WorksiteId, b.CatalogId, b.CatalogHash))
        {
            RemoveModel(b.Id);
            return;
        }
        // The model is created once; it takes over the cube's current visibility, so a cube hidden
        // by UpdateVisibility leaves the new model hidden as well.
        if (instance == null && ConstructionModuleVisuals.TryCreateFromAssetCache(b.WorksiteId, b.CatalogId, b.CatalogHash, out instance))
        {
            instance.transform.SetParent(root, false);
            models[b.Id] = instance;
            // The model's own materials are saved so they can be restored after planned tinting.
            modelMaterials[b.Id] = instance.GetComponent<MeshRenderer>().sharedMaterials;
            cube.name = cube.name.Replace(FallbackSuffix, "");
            if (shown.enabled)
                shown.enabled = false;
            else
                instance.GetComponent<Renderer>().enabled = false; // hidden until requested
        }
        // No asset could be created, so the cube stays the visible render and its name is tagged
        // once with the fallback suffix.
        if (instance == null)
        {
            if (!cube.name.EndsWith(FallbackSuffix))
                cube.name += FallbackSuffix;
            return;
        }
        // Placed at the site origin itself, not at the raised centre used for the cube.
        instance.transform.SetPositionAndRotation(local, rotation);
        var renderer = instance.GetComponent<MeshRenderer>();
        var original = modelMaterials[b.Id];
        // A planned model shows the site's tint material in every slot with shadows off; the array
        // is only replaced when the slot count or first slot differs, avoiding a new assignment on
        // every view.
        if (planned)
        {
            var tint = materials[b.Id];
            var current = renderer.sharedMaterials;
            if (current.Length != original.Length || current[0] != tint)
            {
                var planning = new Material[original.Length];
                for (int i = 0; i < planning.Length; i++)
                    planning[i] = tint;
                renderer.sharedMaterials = planning;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
        }
        else if (renderer.sharedMaterials.Length == 0 || renderer.sharedMaterials[0] != original[0])
        {
            renderer.sharedMaterials = original;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        }
    }

    /// <summary>Removes a worksite's toggleable 3D model, restoring its definition
    /// cube (the always-on ownership marker and hover target) when it was hidden.</summary>
    private static void RemoveModel(Guid id)
    {
        // The cube inherits the model's enabled state, so a visible model leaves a visible cube
        // and a hidden one a hidden cube.
        models.TryGetValue(id, out var instance);
        models.Remove(id);
        modelMaterials.Remove(id);
        if (instance == null)
            return;
        if (buildings.TryGetValue(id, out var cube) && cube != null)
            cube.GetComponent<Renderer>().enabled = instance.GetComponent<Renderer>().enabled;
        // Deactivated first because Object.Destroy only takes effect at the end of the frame; this
        // hides the model at once.
        instance.SetActive(false);
        DestroyViewObject(instance);
    }

    /// <summary>The renderer the player actually sees for a building cube: its 3D
    /// model while one is shown, otherwise the definition's local cube.</summary>
    public static Renderer ShownRenderer(GameObject cube)
    {
        // Returns null for a null cube; otherwise the model's renderer while a live model exists,
        // else the cube's own.
        if (cube == null)
            return null;
        var target = cube.GetComponent<GoapBuildingTarget>();
        if (target != null && models.TryGetValue(target.Id, out var instance) && instance != null)
            return instance.GetComponent<Renderer>();
        return cube.GetComponent<Renderer>();
    }

    private static void SetPlannedLook(Guid id, GameObject cube, bool planned)
    {
        // Nothing changes when the site already has the requested look, or before the stock cube
        // material has been captured.
        if (plannedLook.Contains(id) == planned || solidTemplate == null)
            return;
        // The planned template is created once and reused; each site still receives its own copy
        // below.
        if (planned && plannedTemplate == null)
            plannedTemplate = TargetingOverlay.CreateMaterial(false);
        // A fresh copy per site keeps per-site colours independent; the previous material is
        // replaced in the dictionary and then destroyed.
        var replacement = new Material(planned ? plannedTemplate : solidTemplate);
        materials.TryGetValue(id, out var old);
        cube.GetComponent<Renderer>().sharedMaterial = replacement;
        materials[id] = replacement;
        if (old != null) DestroyViewObject(old);
        if (planned) plannedLook.Add(id); else plannedLook.Remove(id);
    }

    /// <summary>Bumped whenever the published structure solids change.</summary>
    public static int StructureSolidsVersion { get; private set; }

    // Only complete, level, authority-bound structures exist as solids.
    // Planned shells must never obstruct the player who is building them, and
    // placement-tilted walls are cosmetic.
    public static forever.Movement.MovementSolid[] StructureSolids { get; private set; } = new forever.Movement.MovementSolid[0];

    /// <summary>
    /// Only complete sites with zero pitch and roll that are not in unboundSites become solids: a
    /// data module adds all its parts or none, since a part that fails TryUpright undoes that
    /// site's earlier parts, and a single-solid module adds one box raised half its height.
    /// </summary>
    private static void PublishStructureSolids(List<forever.Goap.Protocol.BuildingView> views, HashSet<Guid> unboundSites)
    {
        var next = new List<forever.Movement.MovementSolid>();
        var solid = default(forever.Movement.MovementSolid);
        var upright = default(forever.Movement.MovementSolid);
        foreach (var v in views)
        {
            if (!v.Completed || v.Pitch != 0f || v.Roll != 0f || unboundSites != null && unboundSites.Contains(v.Id)) continue;
            var up = new forever.Terrain.Vec3d(v.Up.X, v.Up.Y, v.Up.Z);
            if (ConstructionModuleVisuals.TryDataModuleSolids(v.WorksiteId, v.CatalogId, v.CatalogHash, out var parts))
            {
                int added = next.Count;
                foreach (var part in parts)
                {
                    if (!forever.Movement.MovementSolid.TryUpright(
                        new forever.Terrain.Vec3d(v.Position.X, v.Position.Y, v.Position.Z), up, v.Yaw,
                        new forever.Terrain.Vec3d(part.Center.X, part.Center.Y, part.Center.Z),
                        new forever.Terrain.Vec3d(part.Size.X, part.Size.Y, part.Size.Z), out solid))
                    { next.RemoveRange(added, next.Count - added); break; }
                    next.Add(solid);
                }
                continue;
            }
            if (!ConstructionModuleVisuals.IsSingleSolidModule(v.WorksiteId)) continue;
            var slab = new forever.Terrain.Vec3d(v.Size.X, v.Size.Y, v.Size.Z);
            if (forever.Movement.MovementSolid.TryUpright(
                new forever.Terrain.Vec3d(v.Position.X, v.Position.Y, v.Position.Z), up, v.Yaw,
                new forever.Terrain.Vec3d(0, slab.Y * 0.5, 0), slab, out upright)) next.Add(upright);
        }
        // Unchanged solids are not republished, so StructureSolidsVersion only moves when the set
        // really changes.
        if (SameSolids(next)) return;
        StructureSolids = next.ToArray();
        StructureSolidsVersion++;
    }

    private static bool SameSolids(List<forever.Movement.MovementSolid> next)
    {
        // Order-sensitive comparison of centre, X axis and half extents; the same solids in
        // another order count as a change.
        if (next.Count != StructureSolids.Length) return false;
        for (int i = 0; i < next.Count; i++)
            if (!next[i].Center.Equals(StructureSolids[i].Center) ||
                !next[i].AxisX.Equals(StructureSolids[i].AxisX) ||
                !next[i].HalfExtents.Equals(StructureSolids[i].HalfExtents)) return false;
        return true;
    }

    private static void RemoveBuilding(Guid id)
    {
        // Guid concatenation uses the same default format as ToString in Apply, so this removes
        // the marker Apply created.
        Minimap.Buildings.Remove(BuildingRequestPrefix + id);
        // The model goes first, while the cube and its dictionary entry still exist for
        // RemoveModel to update.
        RemoveModel(id);
        buildings.TryGetValue(id, out var cube);
        materials.TryGetValue(id, out var material);
        // Deactivated before the deferred Destroy so the site disappears this frame.
        if (cube != null)
            cube.SetActive(false);
        buildings.Remove(id);
        materials.Remove(id);
        plannedLook.Remove(id);
        if (cube != null)
            DestroyViewObject(cube);
        if (material != null)
            DestroyViewObject(material);
    }

    /// <summary>
    /// Every view object is released through this one call, which destroys it at the end of the
    /// frame.
    /// </summary>
    private static void DestroyViewObject(UnityEngine.Object value) => UnityEngine.Object.Destroy(value);

    /// <summary>
    /// Shows only the sites within the given distance of the viewer; the renderer
    /// the player sees for each farther site is hidden.
    /// </summary>
    public static void UpdateVisibility(UnityEngine.Vector3 viewer, float distance)
    {
        // Squared distances avoid a square root; with distance 100 a site up to 100 units from the
        // viewer, inclusive, stays shown.
        float radiusSq = distance * distance;
        foreach (var target in buildings.Values)
        {
            if (target == null)
                continue;
            // Toggles whichever renderer is shown, the model when one exists, but measures from
            // the cube's position.
            var visual = ShownRenderer(target);
            bool shown = (target.transform.position - viewer).sqrMagnitude <= radiusSq;
            // The enabled flag is only written when it changes.
            if (visual.enabled != shown)
                visual.enabled = shown;
        }
        VisibilityDistance = distance;
    }

    /// <summary>
    /// The last distance passed to UpdateVisibility; ResetSession sets it back to zero.
    /// </summary>
    public static float VisibilityDistance { get; private set; }

    /// <summary>
    /// Counts dictionary entries, including any whose cube has already been destroyed.
    /// </summary>
    public static int BuildingCount => buildings.Count;

    /// <summary>Sites currently drawn; below <see cref="BuildingCount"/> when
    /// <see cref="UpdateVisibility"/> hides the far ones.</summary>
    public static int VisibleBuildingCount
    {
        get
        {
            // Counts live sites whose shown renderer is enabled, whether hidden by
            // UpdateVisibility or by model creation.
            int count = 0;
            foreach (var target in buildings.Values)
                if (target != null && ShownRenderer(target).enabled)
                    count++;
            return count;
        }
    }

    /// <summary>
    /// Rights apply only to the session generation of the last applied view, so they lapse when the
    /// session moves on.
    /// </summary>
    public static bool BuildingRightsActive =>
        buildingRightsActive && ClientLogin.BuildingSessionGeneration == buildingRightsGeneration;

    /// <summary>
    /// Zero means no view has been applied since the last reset or rejection; a view from an older
    /// session also reads as not received.
    /// </summary>
    public static bool ViewReceived =>
        buildingRightsGeneration != 0L && ClientLogin.BuildingSessionGeneration == buildingRightsGeneration;

    public static void ResetSession()
    {
        // Queued packets are discarded undecoded, so nothing from the old session can be applied
        // afterwards.
        while (settlementQueue.TryDequeue(out _)) { }
        while (dashboardQueue.TryDequeue(out _)) { }
        while (inspectQueue.TryDequeue(out _)) { }
        foreach (var model in models.Values)
            if (model != null)
            {
                model.SetActive(false);
                DestroyViewObject(model);
            }
        models.Clear();
        modelMaterials.Clear();
        foreach (var target in buildings.Values)
            if (target != null)
            {
                target.SetActive(false);
                DestroyViewObject(target);
            }
        foreach (var material in materials.Values)
            if (material != null)
                DestroyViewObject(material);
        buildings.Clear();
        materials.Clear();
        plannedLook.Clear();
        plannedSites.Clear();
        // Unlike RejectSettlement, this clears every minimap marker, not only those with the
        // settlement prefix.
        Minimap.Buildings.Clear();
        PublishStructureSolids(new List<forever.Goap.Protocol.BuildingView>(), null);
        if (root != null)
        {
            root.gameObject.SetActive(false);
            DestroyViewObject(root.gameObject);
        }
        root = null;
        Settlements = Array.Empty<forever.Goap.Protocol.SettlementView>();
        Blueprints = Array.Empty<forever.Goap.Protocol.BlueprintOption>();
        ModuleCatalogId = ModuleCatalogHash = "";
        buildingRightsActive = false;
        buildingRightsGeneration = 0L;
        // Rejection and warning state are cleared too, so the next session starts unblocked; the
        // material templates are kept.
        rejectedSyncGeneration = rejectedSessionGeneration = 0L;
        unversionedWarningGeneration = long.MinValue;
        Dashboard = null;
        Inspect = null;
        InspectReceivedAt = DashboardReceivedAt = 0f;
        VisibilityDistance = 0f;
    }

    /// <summary>
    /// Each component is narrowed to float.
    /// </summary>
    public static Vector3 ToUnity(forever.Goap.Protocol.Vec3 v) => new Vector3((float)v.X, (float)v.Y, (float)v.Z);

    public static Color ColorOf(uint rgba)
    {
        // The high byte is red and the low byte alpha: 0xFF8000FF gives (1, 0.502, 0, 1).
        return new Color(((rgba >> 24) & 255) / 255f, ((rgba >> 16) & 255) / 255f,
                         ((rgba >> 8) & 255) / 255f, (rgba & 255) / 255f);
    }

    /// <summary>
    /// Prefix of every minimap key this class owns, followed by the site id.
    /// </summary>
    public const string BuildingRequestPrefix = "goap:";
    /// <summary>
    /// Appended to a cube's name while no asset model could be created for it.
    /// </summary>
    private const string FallbackSuffix = "-fallback-cube";
    /// <summary>
    /// Stock cube material, copied for every site that leaves the planned look.
    /// </summary>
    private static Material solidTemplate;
    /// <summary>
    /// Created on first use from TargetingOverlay and copied for every site that enters the planned
    /// look.
    /// </summary>
    private static Material plannedTemplate;
    private static Transform root;
    /// <summary>
    /// Set by Initialize and never cleared.
    /// </summary>
    private static bool initialized;
    private static bool buildingRightsActive;
    /// <summary>
    /// Session generation of the last applied view; zero after a reset or rejection.
    /// </summary>
    private static long buildingRightsGeneration;
    /// <summary>
    /// Highest sync generation rejected in rejectedSessionGeneration; zero when nothing is blocked.
    /// </summary>
    private static long rejectedSyncGeneration;
    private static long rejectedSessionGeneration;
    /// <summary>
    /// Site id to its cube; entries may hold cubes Unity has already destroyed, which lookups treat
    /// as missing.
    /// </summary>
    private static readonly Dictionary<Guid, GameObject> buildings = new Dictionary<Guid, GameObject>();
    /// <summary>
    /// Each site's own material instance, destroyed when the site is removed or its look swapped.
    /// </summary>
    private static readonly Dictionary<Guid, Material> materials = new Dictionary<Guid, Material>();
    /// <summary>
    /// Ids of sites whose cube currently wears the planned material.
    /// </summary>
    private static readonly HashSet<Guid> plannedLook = new HashSet<Guid>();

    // The toggleable 3D render of a building, keyed by site id.
    private static readonly Dictionary<Guid, GameObject> models = new Dictionary<Guid, GameObject>();
    /// <summary>
    /// Each model's own materials, kept to restore after planned tinting and removed with the
    /// model.
    /// </summary>
    private static readonly Dictionary<Guid, Material[]> modelMaterials = new Dictionary<Guid, Material[]>();
    /// <summary>
    /// Returned by PlannedSites and refilled at the end of each Apply.
    /// </summary>
    private static readonly List<GoapBuildingTarget> plannedSites = new List<GoapBuildingTarget>();
}
