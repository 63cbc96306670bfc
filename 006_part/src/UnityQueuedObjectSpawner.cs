/*
 * Turns network spawn and despawn events into Unity GameObjects and spreads the work across
 * frames. GameClient handlers push operations onto a concurrent queue. ProcessQueues drains at
 * most two operations per call, then retries one spawn that was parked because its prefab was not
 * yet in AssetCache. Generic objects are tracked in Objects by entity Guid, while recently
 * despawned Guids are kept as bounded tombstones so that a spawn arriving after its despawn is
 * dropped. Initialize must run before any event is raised or ProcessQueues is called, since it
 * creates Objects and the queue.
 */
using forever.Networking.Types;
using forever.RuntimeSupport;
using forever.Terrain.Unity;
using forever.UnityLogger;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

public static class UnityQueuedObjectSpawner
{
    public delegate void ObjectSpawned(string worldEntityId, Transform transform);

    public static event ObjectSpawned OnAfterObjectSpawned;
    public static event ObjectSpawned OnAfterPlayerSpawned;
    public static event ObjectSpawned OnAfterNpcSpawned;

    /// <summary>
    /// Pending work where a null Data marks a despawn; Snapshot records whether the spawn arrived
    /// while ClientStateSync.ApplyingRevision was set, which lets it override a tombstone.
    /// </summary>
    private static ConcurrentQueue<(Guid Id, SpawnObjectData Data, bool Snapshot)> operations;
    /// <summary>
    /// Spawns parked until their prefab loads, keyed by Guid; newer data for an id replaces older
    /// data, and waitingOrder keeps the retry order, including entries that have since been
    /// replaced or removed.
    /// </summary>
    private static readonly Dictionary<Guid, SpawnObjectData> waiting = new Dictionary<Guid, SpawnObjectData>();
    private static readonly Queue<SpawnObjectData> waitingOrder = new Queue<SpawnObjectData>();
    /// <summary>
    /// Tombstones of despawned ids, mapped to the sequence number of their latest removal;
    /// removedOrder is the FIFO used to cap them at MaxRemembered.
    /// </summary>
    private static readonly Dictionary<Guid, long> removed = new Dictionary<Guid, long>();
    private static readonly Queue<(Guid Id, long Sequence)> removedOrder = new Queue<(Guid Id, long Sequence)>();
    private static long removalSequence;
    private const int MaxRemembered = 4096;
    private const int OperationsPerFrame = 2;

    public static ConcurrentDictionary<Guid, Transform> Objects { get; private set; }

    public static void Initialize()
    {
        Objects = new ConcurrentDictionary<Guid, Transform>();
        operations = new ConcurrentQueue<(Guid Id, SpawnObjectData Data, bool Snapshot)>();
        GameClient.OnSpawnObject += EnqueueSpawnObject;
        GameClient.OnDeSpawnObject += EnqueueDeSpawnObject;
    }

    private static void EnqueueSpawnObject(SpawnObjectData spawnObjectData)
    {
        // An unparsable id leaves id as Guid.Empty, but the data is still queued;
        // ProcessSpawnObjectQueue parses the string again itself.
        Guid.TryParse(spawnObjectData.WorldEntityId, out Guid id);
        operations.Enqueue((id, spawnObjectData, ClientStateSync.ApplyingRevision));
    }

    private static void EnqueueDeSpawnObject(Guid worldEntityId)
        => operations.Enqueue((worldEntityId, null, false));

    public static void ResetSession()
    {
        // Drops tracked references and all pending work; the GameObjects referenced by Objects are
        // not destroyed here.
        Objects.Clear();
        while (operations.TryDequeue(out _)) { }
        waiting.Clear();
        waitingOrder.Clear();
        removed.Clear();
        removedOrder.Clear();
    }

    /// <summary>
    /// Tombstones in removed are not part of this check.
    /// </summary>
    public static bool IsSessionClear => Objects.IsEmpty && operations.IsEmpty && waiting.Count == 0;

    public static void ProcessQueues()
    {
        // At most OperationsPerFrame (2) operations run per call, so a burst of 10 events takes 5
        // calls; the rest stay queued in order.
        for (int i = 0; i < OperationsPerFrame && operations.TryDequeue(out var operation); i++)
        {
            if (operation.Data == null)
                Despawn(operation.Id);
            else
            {
                // A snapshot spawn clears the tombstone first, so a state resync can bring back an
                // object despawned earlier in the session.
                if (operation.Snapshot)
                    removed.Remove(operation.Id);
                ProcessSpawnObjectQueue(operation.Data);
            }
        }
        // One parked spawn is retried per call, after the queued operations.
        RetryWaiting();
    }

    public static void DespawnAll()
    {
        // Keys are copied with ToList, and the despawns take effect only as ProcessQueues works
        // through them, two per call; parked spawns in waiting are not included.
        foreach (var key in Objects.Keys.ToList())
            operations.Enqueue((key, null, false));
    }

    public static bool IsDespawnQueueEmpty()
    {
        // Queued spawns also count, not only despawns.
        return operations.IsEmpty;
    }

    /// <summary>
    /// A tracked object is destroyed, or else a parked spawn for the id is discarded; either way
    /// the id is tombstoned, so a later non-snapshot spawn of it is ignored.
    /// </summary>
    private static void Despawn(Guid id)
    {
        if (Objects.TryRemove(id, out var transform))
        {
            // A Transform already destroyed by Unity compares equal to null, so its Destroy call
            // is skipped.
            if (transform != null)
                UnityEngine.Object.Destroy(transform.gameObject);
        }
        else if (!waiting.Remove(id))
            UnityLogger.Verbose($"[UnityQueuedObjectSpawner] despawn of unknown object {id} remembered");
        Remember(id);
    }

    private static void Remember(Guid id)
    {
        // Each removal gets a fresh sequence so that eviction can tell stale queue entries apart:
        // if id A is removed at sequence 5 and again at 4200, dequeuing (A, 5) finds removed[A] is
        // 4200 and keeps the tombstone.
        long sequence = ++removalSequence;
        removed[id] = sequence;
        removedOrder.Enqueue((id, sequence));
        // Once more than 4096 removals are queued, the oldest entries are evicted until 4096
        // remain.
        while (removedOrder.Count > MaxRemembered)
        {
            var old = removedOrder.Dequeue();
            if (removed.TryGetValue(old.Id, out long current) && current == old.Sequence)
                removed.Remove(old.Id);
        }
    }

    private static void RetryWaiting()
    {
        if (waitingOrder.Count == 0)
            return;
        SpawnObjectData data = waitingOrder.Dequeue();
        // The entry counts only if it is still the exact object stored for its id; entries
        // replaced by newer data or cleared by a despawn are dequeued and dropped without a retry.
        if (Guid.TryParse(data.WorldEntityId, out Guid id) &&
            waiting.TryGetValue(id, out SpawnObjectData current) && ReferenceEquals(current, data))
        {
            waiting.Remove(id);
            // If the prefab is still missing, ProcessSpawnObjectQueue parks the entry again at the
            // back of the queue.
            ProcessSpawnObjectQueue(data);
        }
    }

    private static void ProcessSpawnObjectQueue(SpawnObjectData spawnObjectData)
    {
        // Construction-prefixed types are neither spawned nor parked here.
        if (spawnObjectData.WorldEntityType?.StartsWith("construction:", StringComparison.Ordinal) == true)
        {
            return;
        }
        bool hasId = Guid.TryParse(spawnObjectData.WorldEntityId, out Guid id);
        // Players (type 1) and NPCs (type 2) bypass the tombstone check; a missing NetEntityData
        // counts as neither, so it is checked.
        if (spawnObjectData.NetEntityData?.Type is not 1 and not 2 && hasId && removed.ContainsKey(id))
        {
            UnityLogger.Verbose($"[UnityQueuedObjectSpawner] object {id} was already despawned; late spawn ignored");
            return;
        }
        string pathToPrefab = UnityAssetPaths.PrefabPath(spawnObjectData.AssetName);
        string fileName = Path.GetFileNameWithoutExtension(pathToPrefab);

        // Only a non-null cached entry counts as loaded; anything else falls through to parking.
        if (AssetCache.Memory.TryGetValue(pathToPrefab, out object resource) && resource != null)
        {
            GameObject prefab = (GameObject)resource;
            switch (spawnObjectData.NetEntityData.Type)
            {
                case 1:
                    // This method does not add players to Objects; the spawned GameObject comes
                    // back through the out parameter for the event.
                    PlayerSpawner.SpawnPlayer(prefab, spawnObjectData, out GameObject playerSpawn, 1);
                    UnityLogger.Verbose($"[UnityQueuedObjectSpawner] ProcessSpawnObjectQueue(): Spawned Player with WorldEntityId {spawnObjectData.WorldEntityId}");
                    OnAfterPlayerSpawned?.Invoke(spawnObjectData.WorldEntityId, playerSpawn.transform);
                    return;
                case 2:
                    // NPC duplicates are detected through NetEntityUpdateHandler rather than
                    // through Objects.
                    if (NetEntityUpdateHandler.HasNpc(spawnObjectData.WorldEntityId))
                    {
                        UnityLogger.Verbose($"[UnityQueuedObjectSpawner] NPC {spawnObjectData.WorldEntityId} already spawned, duplicate ignored.");
                        return;
                    }
                    GameObject npcSpawn = NpcSpawner.SpawnNpc(prefab, spawnObjectData, 1);
                    UnityLogger.Verbose($"[UnityQueuedObjectSpawner] ProcessSpawnObjectQueue(): Spawned NPC with WorldEntityId {spawnObjectData.WorldEntityId}");
                    OnAfterNpcSpawned?.Invoke(spawnObjectData.WorldEntityId, npcSpawn.transform);
                    return;
                case 0:
                default:
                    // Type 0 and any unknown type take the generic path, where an id already in
                    // Objects marks a repeat spawn.
                    if (Guid.TryParse(spawnObjectData.WorldEntityId, out var localPlayerGuid) && Objects.ContainsKey(localPlayerGuid))
                    {
                        UnityLogger.Verbose($"[UnityQueuedObjectSpawner] object {spawnObjectData.WorldEntityId} already spawned, duplicate ignored.");
                        return;
                    }
                    // The server position goes through FloatingOrigin.ToLocal to get the scene
                    // position; the rotation components are used as they are.
                    Vector3 spawnPoint = FloatingOrigin.ToLocal(new Vector3(
                        spawnObjectData.NetEntityData.positionX,
                        spawnObjectData.NetEntityData.positionY,
                        spawnObjectData.NetEntityData.positionZ));
                    Quaternion spawnRotation = new Quaternion(
                        spawnObjectData.NetEntityData.rotationX,
                        spawnObjectData.NetEntityData.rotationY,
                        spawnObjectData.NetEntityData.rotationZ,
                        spawnObjectData.NetEntityData.rotationW);
                    GameObject gameObject;
                    // The ChestSpawner path does not use spawnPoint or spawnRotation, and it gets
                    // no renaming or WorldEntityComponent from this method.
                    if (prefab.name == "Apfelbox")
                    {
                        ChestSpawner.SpawnChest(prefab, spawnObjectData, out GameObject chest);
                        gameObject = chest;
                    }
                    else
                    {
                        gameObject = UnityEngine.Object.Instantiate(prefab, spawnPoint, spawnRotation);
                        gameObject.name = $"{spawnObjectData.WorldEntityId}-{gameObject.name}";
                        // Guid.Parse throws if the id string is not a valid Guid.
                        gameObject.AddComponent<WorldEntityComponent>().Id = Guid.Parse(spawnObjectData.WorldEntityId);
                    }
                    // A Scale of 0 keeps the prefab scale; any other value multiplies it, so a
                    // prefab at (2,2,2) with Scale 1.5 ends at (3,3,3).
                    if (spawnObjectData.Scale != 0f)
                        gameObject.transform.localScale *= spawnObjectData.Scale;
                    WorldObjectColliders.Ensure(gameObject);
                    // The component is looked up instead of reused so that the chest path is
                    // covered too; if it is null, the metadata is skipped.
                    var worldEntity = gameObject.GetComponent<WorldEntityComponent>();
                    if (worldEntity != null)
                    {
                        worldEntity.AssetKey = fileName.ToLowerInvariant();
                        worldEntity.DeclaredStorage = spawnObjectData.IsStorage;
                        worldEntity.EntityType = spawnObjectData.WorldEntityType ?? "";
                    }
                    if (fileName == "designer_campfire" || fileName == "designer_torch")
                        PropFireEffects.Attach(gameObject, fileName == "designer_campfire",
                            Guid.Parse(spawnObjectData.WorldEntityId).GetHashCode());
                    // If the add fails, the method logs and returns before OnAfterObjectSpawned is
                    // raised.
                    if (!TryAddObject(spawnObjectData.WorldEntityId, gameObject.transform))
                    {
                        UnityLogger.Error($"[UnityQueuedObjectSpawner] FATAL unable to add spawned entity to object cache!");
                        return;
                    }
                    OnAfterObjectSpawned?.Invoke(spawnObjectData.WorldEntityId, gameObject.transform);
                    return;
            }
        }

        // Prefab resource not ready yet - retry this exact event later.
        UnityLogger.Warn($"[UnityGameServer] WARNING AssetCache.Memory.TryGetValue({pathToPrefab}) failed!");
        // Without a parsable id the spawn cannot be keyed, so it is dropped rather than parked.
        if (hasId)
        {
            waiting[id] = spawnObjectData;
            waitingOrder.Enqueue(spawnObjectData);
        }
    }

    /// <summary>
    /// Removes one trailing occurrence of value: "rock.prefab".TrimEnd(".prefab") gives "rock",
    /// because Remove cuts from the last match, which here is the suffix.
    /// </summary>
    public static string TrimEnd(this string source, string value)
    {
        if (!source.EndsWith(value)) return source;
        return source.Remove(source.LastIndexOf(value));
    }

    /// <summary>
    /// Removes only one leading occurrence: "abcabc".TrimStart("abc") gives "abc".
    /// </summary>
    public static string TrimStart(this string source, string value)
    {
        if (!source.StartsWith(value)) return source;
        return source[value.Length..];
    }

    /// <summary>
    /// Guid.Parse throws on a malformed id string.
    /// </summary>
    private static bool TryAddObject(string id, Transform transform)
        => TryAddObject(Guid.Parse(id), transform);

    private static bool TryAddObject(Guid id, Transform transform)
        => Objects.TryAdd(id, transform);
}
