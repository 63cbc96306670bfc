using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using forever;
using forever.Networking.Types;
using forever.RuntimeSupport;
using forever.Terrain.Unity;
using forever.UnityLogger;
using UnityEngine;

/// <summary>
/// Applies remote entity snapshots on the main thread: creating proxies for remote players and
/// NPCs, placing them onto the local terrain and interpolating between snapshots so motion stays
/// smooth between network ticks.
/// </summary>
public static class NetEntityUpdateHandler
{
    /// <summary>Publish interval.</summary>
    public const float SendInterval = 0.1f;

    /// <summary>
    /// Render this much behind real time so there are always two snapshots to blend between.
    /// Source timestamps are preferred; otherwise playback falls back to a receive-time model.
    /// </summary>
    public const float InterpolationDelay = 0.4f;

    /// <summary>Receive-timed gaps longer than this are not stretched over by playback.</summary>
    private const float MaxSnapshotGap = 0.5f;

    /// <summary>Larger jumps are teleports, not motion.</summary>
    private const float TeleportDistance = 25f;

    private const int MaxSnapshots = 16;

    /// <summary>GOAP residents publish as this type; records without it are treated as NPCs when they carry an asset.</summary>
    public const string GoapResidentType = "GoapResident";

    /// <summary>How remote players are represented when their named body is unavailable.</summary>
    public static readonly string RemotePlayerAsset = CharacterBodyAssets.AssetPath("polytope_peasant_male");

    /// <summary>Shared by every resident whose realization fell back to the primitive capsule.</summary>
    private static Material residentMaterial;

    private const float LargeStepLogDistance = 5f;
    /// <summary>
    /// One budget shared by snapshot-step and playback-step logs; it is reset with the metrics.
    /// </summary>
    private const int MaxLargeStepLogs = 20;
    private static int largeStepLogs;

    /// <summary>
    /// Id of the locally spawned character; its server updates are not turned into a remote proxy.
    /// </summary>
    public static string LocalCharacterId;

    /// <summary>
    /// Three entry kinds: a data set is an update; null set with null id is a source boundary;
    /// otherwise a despawn id, with "npc:" marking NPCs. Entries apply in enqueue order, so a
    /// despawn or boundary lands between the updates around it.
    /// </summary>
    private static readonly ConcurrentQueue<(NetEntityDataSet set, string removedId, double receivedAt)> replicationQueue = new();

    private static readonly Dictionary<string, NpcProxy> npcs = new();
    private static readonly Dictionary<string, NpcProxy> players = new();

    /// <summary>Source-timed renders stall before the newest sample instead of extrapolating while connected.</summary>
    private static readonly SnapshotPlaybackClock playbackClock = new();

    /// <summary>
    /// Seconds from a monotonic counter, so wall-clock changes cannot reorder samples.
    /// </summary>
    private static double MonotonicTime => (double)System.Diagnostics.Stopwatch.GetTimestamp() / System.Diagnostics.Stopwatch.Frequency;

    public struct RemoteEntity
    {
        public string Id;
        public string Name;
        public Vector3 Position;
        public Quaternion Rotation;
    }

    /// <summary>
    /// Scratch list reused by every Interpolate call to avoid allocating; it is cleared at the
    /// start of each call.
    /// </summary>
    private static readonly List<string> removed = new();

    private class NpcProxy
    {
        public Transform Root;
        public Transform Body;
        public bool Confirmed;
        public bool SourceTimed;
        public double LastReceivedAt;
        public bool LastSampleMoving;
        public CharacterAnimationDriver Driver;
        /// <summary>
        /// Kept in strictly ascending Time; capacity matches the trim limit.
        /// </summary>
        public readonly List<Snapshot> Snapshots = new(MaxSnapshots);
        public string Name = "";
    }

    private struct Snapshot
    {
        public double Time;
        public Vector3 Position;
        public Quaternion Rotation;
        public Vector3 Scale;
        public int Motion;
    }

    /// <summary>
    /// Pure telemetry for a committed snapshot. Subscribers must not feed values back into
    /// playback placement.
    /// </summary>
    public static event Action<NetEntityData, double> DiagnosticSample;

    /// <summary>
    /// Pure telemetry for the final Unity target of an entity this frame. This is intentionally
    /// placement-free.
    /// </summary>
    public static event Action<string, Vector3, double, double> DiagnosticRender;

    /// <summary>Playback maxima and counters; cleared by <see cref="ResetPlaybackMetrics"/>.</summary>
    public static float MaxFrameStep { get; private set; }
    public static float MaxSnapshotStep { get; private set; }
    public static int SourceTimedSnapshots { get; private set; }
    public static int LegacyTimedSnapshots { get; private set; }
    public static double MaxQueueAgeMs { get; private set; }
    public static long MovingPoseEvaluations { get; private set; }
    public static long BufferUnderrunEvaluations { get; private set; }
    public static double MaxMovingSourceGapMs { get; private set; }
    public static double MaxPlaybackLagMs { get; private set; }
    public static long RenderedMovingFrames { get; private set; }
    public static long StalledMovingFrames { get; private set; }
    public static long BufferOverrunEvaluations { get; private set; }

    public static void ResetPlaybackMetrics()
    {
        SourceTimedSnapshots = LegacyTimedSnapshots = 0;
        MaxQueueAgeMs = MaxFrameStep = MaxSnapshotStep = 0;
        BufferUnderrunEvaluations = MovingPoseEvaluations = 0;
        MaxMovingSourceGapMs = MaxPlaybackLagMs = 0;
        RenderedMovingFrames = StalledMovingFrames = BufferOverrunEvaluations = 0;
        largeStepLogs = 0;
    }

    public static int NpcCount => npcs.Count;

    /// <summary>
    /// Dictionary lookups throw on a null key, hence the explicit check.
    /// </summary>
    public static bool HasNpc(string worldEntityId) => worldEntityId != null && npcs.ContainsKey(worldEntityId);

    public static int RemotePlayerCount => players.Count;

    public static IEnumerable<RemoteEntity> Npcs() => Enumerate(npcs);

    public static IEnumerable<RemoteEntity> RemotePlayers() => Enumerate(players);

    private static IEnumerable<RemoteEntity> Enumerate(Dictionary<string, NpcProxy> proxies)
    {
        foreach (KeyValuePair<string, NpcProxy> entry in proxies)
        {
            // Entries with a destroyed body are skipped here and removed by Interpolate.
            if (entry.Value.Body == null) continue;
            yield return new RemoteEntity
            {
                Id = entry.Key,
                Name = entry.Value.Name,
                Position = entry.Value.Body.position,
                Rotation = entry.Value.Body.rotation,
            };
        }
    }

    /// <summary>Subscribes to replication. Safe to call once the client is connected.</summary>
    public static void Initialize()
    {
        NetworkClientPacketHandler.OnNetEntityUpdate += NetworkClientPacketHandler_OnNetEntityUpdate;
        UnityQueuedObjectSpawner.OnAfterNpcSpawned += UnityQueuedObjectSpawner_OnAfterNpcSpawned;

        NetworkClientPacketHandler.OnDeSpawnPlayer += id => replicationQueue.Enqueue((null, id.ToString(), MonotonicTime));
        NetworkClientPacketHandler.OnDeSpawnNpc += id => replicationQueue.Enqueue((null, "npc:" + id, MonotonicTime));

        UnityQueuedObjectSpawner.OnAfterPlayerSpawned += (id, _) => LocalCharacterId = id;
    }

    /// <summary>
    /// Drops all cross-session state so the next connection starts from the server's snapshot.
    /// </summary>
    public static void ResetSession()
    {
        foreach (var proxy in npcs.Values)
        {
            if (proxy.Root != null) UnityEngine.Object.Destroy(proxy.Root.gameObject);
        }
        foreach (var proxy in players.Values)
        {
            if (proxy.Root != null) UnityEngine.Object.Destroy(proxy.Root.gameObject);
        }

        npcs.Clear();
        players.Clear();

        // Pending updates and despawns are discarded, so nothing from the old session is applied
        // later.
        while (replicationQueue.TryDequeue(out _)) { }

        removed.Clear();
        LocalCharacterId = null;
        ResetPlaybackMetrics();
        largeStepLogs = 0;
        playbackClock.Reset();

        if (residentMaterial != null) UnityEngine.Object.Destroy(residentMaterial);
        residentMaterial = null;
    }

    /// <summary>True when a disconnect left no replication residue outside the server snapshot.</summary>
    public static bool IsSessionClear =>
        npcs.Count == 0 && players.Count == 0 &&
        replicationQueue.IsEmpty && LocalCharacterId == null;

    private static void UnityQueuedObjectSpawner_OnAfterNpcSpawned(string worldEntityId, Transform transform)
    {
        // On the client an NPC is a puppet. Remove only its local simulation driver.
        KinematicCharacterController.KinematicCharacterMotor motor = transform.GetComponentInChildren<KinematicCharacterController.KinematicCharacterMotor>();
        // Playback moves this body, while scale is applied to the root.
        Transform body = motor != null ? motor.transform : transform;
        if (motor != null)
        {
            foreach (KinematicCharacterController.Examples.ExampleCharacterController component in body.GetComponents<KinematicCharacterController.Examples.ExampleCharacterController>())
                UnityEngine.Object.DestroyImmediate(component);
            UnityEngine.Object.DestroyImmediate(motor);
            foreach (Collider collider in body.GetComponents<Collider>()) UnityEngine.Object.DestroyImmediate(collider);
        }

        NpcProxy proxy = new() { Root = transform, Body = body };
        NpcTarget.Attach(body, worldEntityId, isPlayer: false);
        // Seed pose so the proxy has something to hold until its first update. Confirmed stays
        // false, so that update replaces this seed.
        proxy.Snapshots.Add(new Snapshot { Time = MonotonicTime, Position = body.position, Rotation = body.rotation, Scale = transform.localScale });
        if (npcs.TryGetValue(worldEntityId, out NpcProxy earlier) && earlier.Root != null && earlier.Root != transform)
            UnityEngine.Object.Destroy(earlier.Root.gameObject);
        npcs[worldEntityId] = proxy;

        UnityLogger.Verbose($"[NetEntityUpdateHandler] Registered NPC proxy {worldEntityId}");
    }

    private static void NetworkClientPacketHandler_OnNetEntityUpdate(NetEntityDataSet dataSet)
    {
        // Stamp arrival time at enqueue, so time spent waiting in the queue is not counted as part
        // of the snapshot's receive time.
        replicationQueue.Enqueue((dataSet, null, MonotonicTime));
    }

    /// <summary>Invalidates queued pre-despawn snapshots while preserving their deterministic order.</summary>
    public static void ResetSourceGeneration()
    {
        // The marker is queued rather than applied directly, so updates already queued ahead of it
        // are applied first and then discarded by it.
        replicationQueue.Enqueue((null, null, MonotonicTime));
    }

    /// <summary>Drains queued updates and updates interpolation.</summary>
    public static void ProcessQueues()
    {
        while (replicationQueue.TryDequeue(out var entry))
        {
            if (entry.set != null)
            {
                // Example: received at 10.000 and drained at 10.035 gives an age of 35 ms.
                MaxQueueAgeMs = Math.Max(MaxQueueAgeMs, (MonotonicTime - entry.receivedAt) * 1000d);
                AddSnapshots(entry.set, entry.receivedAt);
            }
            else if (entry.removedId == null)
            {
                // Transition boundary: keep only the first object of the new source epoch.
                playbackClock.Reset();
                // Buffers are cleared but proxies keep their current transform. Interpolate skips
                // empty buffers, so each proxy stays put until its first snapshot of the new
                // epoch.
                foreach (var proxy in npcs.Values)
                {
                    proxy.Confirmed = false;
                    proxy.Snapshots.Clear();
                }
                foreach (var proxy in players.Values)
                {
                    proxy.Confirmed = false;
                    proxy.Snapshots.Clear();
                }
            }
            else if (entry.removedId.StartsWith("npc:", StringComparison.Ordinal))
                RemoveNpc(entry.removedId.Substring(4));
            else
                RemovePlayer(entry.removedId);
        }

        double now = MonotonicTime;
        // Until the clock has seen a source timestamp, source-timed proxies render at the same
        // receive-based time as legacy ones.
        double sourceRenderTime = playbackClock.IsInitialized ? playbackClock.RenderTime(now, InterpolationDelay) : now - InterpolationDelay;
        Interpolate(npcs, sourceRenderTime, now - InterpolationDelay, now);
        Interpolate(players, sourceRenderTime, now - InterpolationDelay, now);
    }

    private static NpcProxy CreatePlayerProxy(NetEntityData data)
    {
        // Server positions are converted into floating-origin local space. Buffered snapshots are
        // stored in that space, which is why ShiftOrigin must rebase them.
        Vector3 position = FloatingOrigin.ToLocal(new Vector3(data.positionX, data.positionY, data.positionZ));
        Quaternion rotation = Normalize(new Quaternion(data.rotationX, data.rotationY, data.rotationZ, data.rotationW));

        // The named body, or the default remote player body, from the asset cache.
        UnityEngine.GameObject source = TryGetBodyPrefab(data.bodyAsset, out GameObject body, exact: false) ? body : null;
        GameObject instance;
        if (source != null)
            instance = UnityEngine.Object.Instantiate(source, position, rotation);
        else
        {
            // No body is available; fall back to a primitive.
            instance = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            instance.transform.SetPositionAndRotation(position, rotation);
        }
        instance.name = $"RemotePlayer-{data.displayName}-{data.worldEntityId}";

        // Remote players never simulate locally — no collider that could fight the transform,
        // and no controller to read input from a keyboard that belongs to someone else.
        foreach (Collider collider in instance.GetComponentsInChildren<Collider>()) collider.enabled = false;
        foreach (KinematicCharacterController.KinematicCharacterMotor motor in instance.GetComponentsInChildren<KinematicCharacterController.KinematicCharacterMotor>())
            motor.enabled = false;
        foreach (KinematicCharacterController.Examples.ExampleCharacterController controller in instance.GetComponentsInChildren<KinematicCharacterController.Examples.ExampleCharacterController>())
            controller.enabled = false;

        NpcTarget.Attach(instance.transform, data.worldEntityId, isPlayer: true);
        // Appearance is applied only to a real body, never to the primitive capsule.
        if (source != null) CharacterAppearanceRenderer.Apply(instance, data.appearanceJson, data.bodyAsset);

        // Null when the body has no usable animation.
        CharacterAnimationDriver driver = CharacterAnimationDriver.AttachIfAnimated(instance);

        CharacterEquipmentRenderer.Attach(instance, data.worldEntityId, data.bodyAsset);

        NpcProxy proxy = new()
        {
            Root = instance.transform,
            Body = instance.transform,
            Name = data.displayName ?? "",
            Driver = driver,
        };

        UnityLogger.Info($"[NetEntityUpdateHandler] remote player '{proxy.Name}' ({data.worldEntityId}) appeared at {position}");
        return proxy;
    }

    /// <summary>
    /// A GOAP resident from the server's plan. A named body is used when it is cached; otherwise
    /// the resident is shown as a shared-material capsule.
    /// </summary>
    private static NpcProxy CreateResidentProxy(NetEntityData data)
    {
        Vector3 position = FloatingOrigin.ToLocal(new Vector3(data.positionX, data.positionY, data.positionZ));
        Quaternion rotation = Normalize(new Quaternion(data.rotationX, data.rotationY, data.rotationZ, data.rotationW));

        GameObject parent = new($"GoapResident-{data.displayName}-{data.worldEntityId}");
        parent.transform.SetPositionAndRotation(position, rotation);

        // Exact only: an empty or uncached body name gives the capsule and never the player
        // default.
        UnityEngine.GameObject source = string.IsNullOrEmpty(data.bodyAsset) ? null : TryGetBodyPrefab(data.bodyAsset, out GameObject body, exact: true) ? body : null;
        if (source != null)
        {
            GameObject model = UnityEngine.Object.Instantiate(source, parent.transform, false);
            model.transform.localPosition = Vector3.up;
            foreach (Collider c in model.GetComponentsInChildren<Collider>()) UnityEngine.Object.Destroy(c);
            CharacterAppearanceRenderer.Apply(model, data.appearanceJson, data.bodyAsset, data.worldEntityId);
            CharacterAnimationDriver driver = CharacterAnimationDriver.AttachIfAnimated(model);
            CharacterEquipmentRenderer.Attach(model, data.worldEntityId, data.bodyAsset);
            NpcTarget.Attach(parent.transform, data.worldEntityId, isPlayer: false);
            // Root and Body are the same parent, so position, rotation and scale all land on the
            // parent while the model stays raised one unit.
            return new NpcProxy { Root = parent.transform, Body = parent.transform, Name = data.displayName ?? "", Driver = driver };
        }

        // No usable body: a primitive capsule.
        GameObject visual = GameObject.CreatePrimitive(PrimitiveType.Capsule);
        UnityEngine.Object.Destroy(visual.GetComponent<Collider>());

        // One shared material, not a clone per resident.
        Renderer r = visual.GetComponent<Renderer>();
        // Created once from the first capsule's material. ResetSession destroys it along with the
        // proxies.
        if (residentMaterial == null) residentMaterial = new Material(r.sharedMaterial) { color = new Color(0.85f, 0.7f, 0.35f) };
        r.sharedMaterial = residentMaterial;

        visual.transform.SetParent(parent.transform, false);
        visual.transform.localPosition = Vector3.up;

        NpcTarget.Attach(parent.transform, data.worldEntityId, isPlayer: false);

        return new NpcProxy { Root = parent.transform, Body = parent.transform, Name = data.displayName ?? "" };
    }

    private static bool TryGetBodyPrefab(string bodyAsset, out UnityEngine.GameObject prefab, bool exact = false)
    {
        prefab = null;
        string exactPath = CharacterBodyAssets.AssetPath(bodyAsset);
        // The named path is tried before the default.
        foreach (string path in exact ? new[] { exactPath } : new[] { exactPath, RemotePlayerAsset })
        {
            if (AssetCache.Memory.TryGetValue(path, out object cached) && cached is GameObject value) { prefab = value; return true; }
        }
        return false;
    }

    /// <summary>
    /// The server-published display name for the NPC with <paramref name="id"/>, as stored on
    /// its proxy.
    /// </summary>
    public static bool TryGetNpcName(string id, out string name)
    {
        name = null;
        if (string.IsNullOrEmpty(id) || !npcs.TryGetValue(id, out NpcProxy proxy)) return false;
        name = proxy.Name;
        return true;
    }

    /// <summary>
    /// The server-published display name for the remote player with <paramref name="id"/>.
    /// </summary>
    public static bool TryGetPlayerName(string id, out string name)
    {
        name = null;
        if (string.IsNullOrEmpty(id) || !players.TryGetValue(id, out NpcProxy proxy)) return false;
        name = proxy.Name;
        return true;
    }

    /// <summary>Finds an NPC id by name alone.</summary>
    public static bool TryFindNpcId(string name, out string id)
    {
        return TryFindNpcId(name, null, out id);
    }

    /// <summary>
    /// The interpolated Unity-local position currently driving an NPC proxy.
    /// </summary>
    public static bool TryGetNpcPosition(string id, out Vector3 position)
    {
        position = default;
        if (id == null || !npcs.TryGetValue(id, out NpcProxy proxy) || proxy.Root == null) return false;
        position = proxy.Root.position;
        return true;
    }

    /// <summary>
    /// Finds an NPC id by name; with <paramref name="near"/>, the matching proxy closest to that
    /// position wins.
    /// </summary>
    public static bool TryFindNpcId(string name, Vector3? near, out string id)
    {
        id = null; float best = float.MaxValue;
        foreach (KeyValuePair<string, NpcProxy> entry in npcs)
        {
            if (entry.Value.Name != name) continue;
            // Without near, the first name match returns at once. With near, a match whose Root is
            // destroyed is kept only as a fallback, because any live match has a finite distance
            // and replaces it.
            if (near == null || entry.Value.Root == null) { if (id == null) id = entry.Key; if (near != null) continue; return true; }
            // Squared distance ranks the same as distance without a square root. On a tie, the
            // earlier entry in enumeration order keeps the win.
            float d = (entry.Value.Root.position - near.Value).sqrMagnitude;
            if (d < best) { best = d; id = entry.Key; }
        }
        return id != null;
    }

    private static void RemoveNpc(string id)
    {
        if (!npcs.TryGetValue(id, out NpcProxy proxy)) return;
        npcs.Remove(id);
        if (proxy.Root != null) UnityEngine.Object.Destroy(proxy.Root.gameObject);
    }

    private static void RemovePlayer(string id)
    {
        if (!players.TryGetValue(id, out NpcProxy proxy)) return;
        players.Remove(id);
        if (proxy.Root != null)
        {
            // Deactivate before the deferred destroy so Unity teardown cannot touch stale renderers.
            proxy.Root.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(proxy.Root.gameObject);
        }
        UnityLogger.Info($"[NetEntityUpdateHandler] remote player '{proxy.Name}' ({id}) removed");
    }

    private static void AddSnapshots(NetEntityDataSet dataSet, double receivedAt)
    {
        foreach (NetEntityData data in dataSet.Entities)
        {
            // A corrupt receipt has no trustworthy ordering. Drop it rather than taking whichever
            // branch NaN comparisons or a negative timestamp happen to choose.
            if (double.IsNaN(data.sampleTime) || double.IsInfinity(data.sampleTime) || data.sampleTime < 0)
            {
                UnityLogger.Error($"[NetEntityUpdateHandler] invalid_snapshot_time id={data.worldEntityId}");
                continue;
            }

            // A sampleTime of zero means the record is receive-timed and must not move the source
            // clock.
            if (data.sampleTime > 0) playbackClock.Observe(data.sampleTime, receivedAt);

            NpcProxy proxy;
            // Type 1 records go to the player table; everything else is looked up as an NPC.
            if (data.Type == 1)
            {
                if (!players.TryGetValue(data.worldEntityId, out proxy))
                {
                    // The local character is already spawned locally; don't add a remote proxy for it.
                    if (GameClient.LocalPlayer != null && data.worldEntityId == LocalCharacterId) continue;

                    players[data.worldEntityId] = proxy = CreatePlayerProxy(data);
                }
                // An empty display name keeps the name already known.
                if (!string.IsNullOrEmpty(data.displayName)) proxy.Name = data.displayName;
                AddSnapshot(proxy, data, receivedAt);
                continue;
            }

            // Other unknown records create a proxy only as a resident or with a body asset. The
            // rest wait for the spawner to register them.
            if (!npcs.TryGetValue(data.worldEntityId, out proxy))
            {
                // GOAP residents are created by the server's plan, not the spawn queue, so this
                // is their point of first appearance.
                if (data.worldEntityType == GoapResidentType || !string.IsNullOrEmpty(data.bodyAsset))
                    npcs[data.worldEntityId] = proxy = CreateResidentProxy(data);
            }
            if (proxy == null)
            {
                UnityLogger.Verbose($"[NetEntityUpdateHandler] Update for unknown entity {data.worldEntityId} ignored (not spawned yet).");
                continue;
            }
            if (!string.IsNullOrEmpty(data.displayName)) proxy.Name = data.displayName;

            AddSnapshot(proxy, data, receivedAt);
        }
    }

    private static void AddSnapshot(NpcProxy proxy, NetEntityData data, double receivedAt)
    {
        DiagnosticSample?.Invoke(data, receivedAt);
        // Zero sampleTime falls back to the local receive time as the snapshot time.
        bool sourceTimed = data.sampleTime > 0;
        if (sourceTimed) SourceTimedSnapshots++; else LegacyTimedSnapshots++;
        double sampleTime = sourceTimed ? data.sampleTime : receivedAt;
        proxy.LastReceivedAt = receivedAt;

        Snapshot snapshot = new()
        {
            Time = sampleTime,
            Position = FloatingOrigin.ToLocal(new Vector3(data.positionX, data.positionY, data.positionZ)),
            Rotation = Normalize(new Quaternion(data.rotationX, data.rotationY, data.rotationZ, data.rotationW)),
            Scale = new Vector3(data.scaleX, data.scaleY, data.scaleZ),
            Motion = data.motionState,
        };

        List<Snapshot> buffer = proxy.Snapshots;

        // The first sample after creation or after a source boundary restarts the buffer. So does
        // a switch between source timing and receive timing, because the two time bases cannot be
        // mixed in one buffer.
        if (!proxy.Confirmed || proxy.SourceTimed != sourceTimed)
        {
            proxy.Confirmed = true;
            proxy.SourceTimed = sourceTimed;
            buffer.Clear();

            // Anchor one delay behind the first snapshot so playback is a hold before blending in,
            // rather than extrapolating across the silence before this one.
            snapshot.Time = sampleTime - InterpolationDelay;
            buffer.Add(snapshot);
            return;
        }

        Snapshot last = buffer[buffer.Count - 1];

        // Duplicate, equal-time and out-of-order samples are dropped, which keeps the buffer
        // strictly ascending in Time.
        if (sampleTime <= last.Time) return;

        float step = Vector3.Distance(last.Position, snapshot.Position);
        // Moving means a step over 0.02 units that is not a teleport. Teleports are also kept out
        // of the step maximum below.
        proxy.LastSampleMoving = step > 0.02f && step <= TeleportDistance;
        if (proxy.LastSampleMoving)
        {
            MaxMovingSourceGapMs = Math.Max(MaxMovingSourceGapMs, (sampleTime - last.Time) * 1000d);
        }
        if (step <= TeleportDistance) MaxSnapshotStep = Mathf.Max(MaxSnapshotStep, step);

        // Bounded logging of large per-snapshot steps without flooding the game log.
        if (step > LargeStepLogDistance && largeStepLogs < MaxLargeStepLogs)
        {
            largeStepLogs++;
            UnityLogger.Info($"[NetEntityUpdateHandler] large_npc_step id={data.worldEntityId};step={step:F2};" +
                $"dt={(sampleTime - last.Time):F2};from={last.Position};to={snapshot.Position};snapshots={buffer.Count}");
        }

        // A teleport clears the buffer, leaving the new snapshot alone. Interpolate then places
        // the proxy on it in the next frame instead of sliding it across the jump.
        if (step > TeleportDistance)
        {
            buffer.Clear();
            snapshot.Time = sampleTime - InterpolationDelay;
        }
        else if (!sourceTimed && sampleTime - last.Time > MaxSnapshotGap)
        {
            // A silent gap would stretch playback over the whole blackout. Shorten it so new
            // motion resumes roughly when it was last seen.
            last.Time = sampleTime - NetEntityUpdateHandler.SendInterval;
            buffer.Clear();
            buffer.Add(last);
        }

        buffer.Add(snapshot);
        while (buffer.Count > MaxSnapshots) buffer.RemoveAt(0);
    }

    private static void Interpolate(
        Dictionary<string, NpcProxy> proxies,
        double sourceRenderTime,
        double legacyRenderTime,
        double now)
    {
        removed.Clear();
        foreach (KeyValuePair<string, NpcProxy> entry in proxies)
        {
            NpcProxy proxy = entry.Value;

            if (proxy.Root == null || proxy.Body == null)
            {
                removed.Add(entry.Key);
                continue;
            }

            List<Snapshot> buffer = proxy.Snapshots;
            if (buffer.Count == 0) continue;

            double renderTime = proxy.SourceTimed ? sourceRenderTime : legacyRenderTime;
            // Overrun: the render time is still before the oldest buffered sample, so t clamps to
            // 0.
            if (proxy.Confirmed && renderTime < buffer[0].Time) BufferOverrunEvaluations++;

            // Count pose evaluations only while the source is movement-confirmed and fresh.
            if (proxy.Confirmed && proxy.LastSampleMoving && now - proxy.LastReceivedAt <= MaxSnapshotGap)
            {
                MovingPoseEvaluations++;
                // Underrun: the render time has passed the newest sample, so the newest pose is
                // held.
                if (renderTime > buffer[buffer.Count - 1].Time) BufferUnderrunEvaluations++;
            }

            // Keep the last known left point: with fewer than two snapshots older than the render
            // time there is nothing to blend toward.
            while (buffer.Count > 2 && buffer[1].Time <= renderTime) buffer.RemoveAt(0);

            Snapshot a = buffer[0];
            Snapshot b = buffer.Count > 1 ? buffer[1] : a;

            // With a single snapshot or equal times, t is 1 and b is used. If the render time is
            // outside the buffer, the clamp holds the oldest or newest pose and never
            // extrapolates.
            float t = b.Time > a.Time
                ? Mathf.Clamp01((float)((renderTime - a.Time) / (b.Time - a.Time)))
                : 1f;

            Vector3 target = Vector3.Lerp(a.Position, b.Position, t);
            float frameStep = Vector3.Distance(proxy.Body.position, target);
            if (proxy.Confirmed && proxy.LastSampleMoving && now - proxy.LastReceivedAt <= MaxSnapshotGap)
            {
                // Example: newest sample at 20.3 and render time at 19.9 gives a lag of 400 ms.
                MaxPlaybackLagMs = Math.Max(MaxPlaybackLagMs, (buffer[buffer.Count - 1].Time - renderTime) * 1000d);
                RenderedMovingFrames++;
                if (frameStep < 0.0001f) StalledMovingFrames++;
                if (frameStep > 0.12f && frameStep <= TeleportDistance && largeStepLogs < MaxLargeStepLogs)
                {
                    largeStepLogs++;
                    UnityLogger.Info(FormattableString.Invariant(
                        $"[NetEntityUpdateHandler] playback_step id={entry.Key};step={frameStep:F4};t={t:F3};") +
                        FormattableString.Invariant($"render={renderTime:F3};from={a.Time:F3};to={b.Time:F3};latest={buffer[buffer.Count - 1].Time:F3};count={buffer.Count}"));
                }
            }
            if (frameStep <= TeleportDistance) MaxFrameStep = Mathf.Max(MaxFrameStep, frameStep);

            // Write each Transform once from the same snapshot pair.
            proxy.Body.SetPositionAndRotation(target, Quaternion.Slerp(a.Rotation, b.Rotation, t));
            proxy.Root.localScale = Vector3.Lerp(a.Scale, b.Scale, t);
            // Motion switches to b's state only once the blend has fully arrived; until then a's
            // state is shown.
            if (proxy.Driver != null) proxy.Driver.SetRemoteMotion(t >= 1f ? b.Motion : a.Motion);

            DiagnosticRender?.Invoke(entry.Key, target, now, renderTime);
        }

        // Removal is deferred until after the loop because a Dictionary cannot be changed while it
        // is being enumerated. Proxies whose GameObjects were destroyed elsewhere are dropped
        // here.
        foreach (string id in removed) proxies.Remove(id);
    }

    /// <summary>
    /// Rebases buffered snapshots after the scene origin moves. They are stored in local space, so
    /// without this the first interpolation frame blends local-space values against the just-shifted
    /// proxy and visibly jolts. Covers every remote player and NPC.
    /// </summary>
    public static void ShiftOrigin(Vector3 delta)
    {
        ShiftSnapshots(npcs, delta);
        ShiftSnapshots(players, delta);
    }

    private static void ShiftSnapshots(Dictionary<string, NpcProxy> proxies, Vector3 delta)
    {
        foreach (NpcProxy proxy in proxies.Values)
        {
            List<Snapshot> buffer = proxy.Snapshots;
            for (int i = 0; i < buffer.Count; i++)
            {
                Snapshot snapshot = buffer[i];
                // Only positions move, by minus delta; rotations, scale and times are unchanged.
                snapshot.Position -= delta;
                buffer[i] = snapshot;
            }
        }
    }

    private static Quaternion Normalize(Quaternion q)
    {
        // A near-zero quaternion becomes identity instead of dividing into NaN.
        float magnitude = Mathf.Sqrt(Quaternion.Dot(q, q));

        return magnitude > 0.0001f
            ? new Quaternion(q.x / magnitude, q.y / magnitude, q.z / magnitude, q.w / magnitude)
            : Quaternion.identity;
    }
}
/// <summary>
/// Measures the NPC update packet rate over the time during which there was interest.
/// Time and packet counts must be monotonic; once frozen, samples are ignored.
/// </summary>
public sealed class NpcUpdateRateWindow
{
    public const double MinimumSeconds = 5;
    public bool Frozen { get; private set; }
    public double Seconds { get; private set; }
    public int Packets { get; private set; }
    /// <summary>
    /// Ready after 5 s of interested time has accumulated.
    /// </summary>
    public bool Ready => Seconds >= MinimumSeconds;
    /// <summary>
    /// Zero before any interested time, instead of dividing by zero.
    /// </summary>
    public double PerSecond => Seconds > 0 ? Packets / Seconds : 0;
    /// <summary>
    /// A lastTime of -1 means no baseline yet, so the first sample only sets one.
    /// </summary>
    private double lastTime = -1; private int lastPackets;
    private bool hadInterest;
    /// <summary>
    /// Packets are cumulative counts. An interval counts only when both its earlier and later
    /// samples have interest. Example: samples (0 s, 0), (2 s, 10), (3 s, 15, no interest), (4 s,
    /// 18) give 2 s and 10 packets.
    /// </summary>
    public void Observe(double now, int packets, bool hasInterest)
    {
        if (Frozen) return;
        var time = now;
        if (double.IsNaN(time) || double.IsInfinity(time) || time < 0 ||
            time < lastTime || packets < lastPackets)
            throw new ArgumentOutOfRangeException(nameof(now),
                "NPC rate samples must have monotonic time and packet counts.");
        if (lastTime >= 0 && hadInterest && hasInterest) {
            Seconds += time - lastTime; Packets += packets - lastPackets;
        }
        lastTime = time; lastPackets = packets; hadInterest = hasInterest;
    }
    public void Freeze() => Frozen = true;
}
