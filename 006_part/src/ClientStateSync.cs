/*
 * Feeds server state-sync batches to the client: each payload is decoded, refused whole if any
 * operation's packet type is outside Allowed, passed to a cursor that decides whether it applies,
 * and then replayed operation by operation through the caller's apply callback. One lock
 * serializes Receive, the settlement checks, Reset and MarkStale. Entities that carry a positive
 * despawn type are remembered, so a later snapshot can despawn any of them it no longer lists. The
 * generation of the last batch holding a type-24 operation is compared against the cursor by the
 * settlement methods. Any decode, validation or cursor failure marks the state stale and may send
 * an empty type-70 packet.
 */
using System;
using System.Collections.Generic;
using forever.LiveState;
using forever.Networking.NetworkPacket;
using forever.Networking.Serializers;
using UnityEngine;

public static class ClientStateSync {
  static readonly object Gate = new object();
  static readonly StateSyncCursor Cursor = new StateSyncCursor();
  static readonly Dictionary<Guid, int> Entities = new Dictionary<Guid, int>();
  static long settlementGeneration;
  static volatile bool enabled;
  static volatile bool stale;
  /// <summary>
  /// Thread-static, so only code running inside apply on the thread that called Receive sees true
  /// and the batch generation.
  /// </summary>
  [ThreadStatic] static bool applying;
  [ThreadStatic] static long applyingGeneration;

  public static bool IsStale => enabled && stale;
  public static bool Enabled => enabled;
  public static bool ApplyingRevision => applying;
  public static long ApplyingGeneration => applyingGeneration;

  public static void Reset() {
    lock (Gate) {
      Cursor.Reset();
      Entities.Clear();
      settlementGeneration = 0;
      enabled = false;
      stale = false;
    }
  }

  public static void MarkStale() {
    lock (Gate) {
      enabled = true;
      stale = true;
      Cursor.MarkStale();
    }
  }

  public static void RequestSettlementResyncAfter(long observedGeneration) {
    if (observedGeneration <= 0) throw new ArgumentOutOfRangeException(nameof(observedGeneration));
    lock (Gate) {
      // Because && binds tighter than ||, this returns when sync is off, or when the cursor is
      // past the observed generation, not stale and matches the settlement generation; e.g.
      // observed 5, cursor 6, settlement 6 returns.
      if (!enabled || Cursor.Generation > observedGeneration && !Cursor.Stale &&
          settlementGeneration == Cursor.Generation) return;
      RequestResync();
    }
  }

  public static bool ApplySettlementIfCurrent(long generation, Action apply) {
    if (generation < 0) throw new ArgumentOutOfRangeException(nameof(generation));
    if (apply == null) throw new ArgumentNullException(nameof(apply));
    lock (Gate) {
      // Generation 0 applies only while sync is disabled; a positive generation needs sync
      // enabled, a non-stale cursor and an exact match with the cursor's generation.
      if (generation == 0 ? enabled : !enabled || Cursor.Stale || Cursor.Generation != generation) return false;
      apply();
      return true;
    }
  }

  public static void Receive(byte[] payload, Action<NetworkPacket> apply) {
    lock (Gate) {
      StateSyncResult result;
      StateSyncBatch batch;
      try { batch = StateSyncBatch.Decode(payload); } catch (FormatException) {
        RequestResync();
        return;
      }
      // The server rejects unsupported envelopes before processing. A mixed old-server batch
      // is terminal, so nothing from it is staged or sent to the normal packet handlers.
      foreach (var operation in batch.Operations) if (!Allowed(operation.PacketType)) {
        RequestResync();
        return;
      }
      // Set before Accept, so a batch the cursor rejects still switches sync on.
      enabled = true;
      result = Cursor.Accept(batch);
      stale = Cursor.Stale;
      // Passing true skips Cursor.Invalidate, since the cursor itself reported the need.
      if (result == StateSyncResult.ResyncRequired) RequestResync(true);
      if (result != StateSyncResult.Applied) return;
      if (batch.Snapshot) {
        settlementGeneration = 0;
        NetEntityUpdateHandler.ResetSourceGeneration();
        var current = new HashSet<Guid>();
        // Only operations with a positive despawn type count as present in the snapshot.
        foreach (var operation in batch.Operations) if (operation.Entity != Guid.Empty && operation.DespawnType > 0) current.Add(operation.Entity);
        // Entities outside a complete/continued interest set become legal
        // retirement only after the same verified snapshot proves their
        // absence. They still run through the normal despawn renderer path.
        foreach (var entity in Entities)
          if (!current.Contains(entity.Key))
            apply(new NetworkPacket { PacketType = entity.Value, PacketData = UnitySerializer.Serialize(entity.Key) });
        Entities.Clear();
      }
      foreach (var operation in batch.Operations) {
        if (operation.Entity != Guid.Empty) {
          // A negative despawn type forgets the entity, a positive one records the packet type
          // later used to despawn it, and zero leaves the record as it is.
          if (operation.DespawnType < 0) Entities.Remove(operation.Entity);
          else if (operation.DespawnType > 0) Entities[operation.Entity] = operation.DespawnType;
        }
        // The lock is re-entrant, so apply may call Receive again on this thread; saving and
        // restoring keeps the outer values intact.
        bool oldApplying = applying;
        long oldGeneration = applyingGeneration;
        applying = true;
        applyingGeneration = batch.Generation;
        try { apply(new NetworkPacket { PacketType = operation.PacketType, PacketData = operation.Payload }); }
        finally { applying = oldApplying; applyingGeneration = oldGeneration; }
        if (operation.PacketType == 24) settlementGeneration = batch.Generation;
      }
    }
  }

  static bool Allowed(int type) =>
    type == 7 || type == 9 || type == 10 || type == 12 || type == 14 || type == 13 || type == 22 || type == 63 || type == 6 || // live facts
    type == 24; // settlement commits

  static void RequestResync(bool requestedByCursor = false) {
    enabled = true;
    stale = true;
    // Without the cursor's request, the packet is sent only if Cursor.Invalidate returns true.
    if (!requestedByCursor && !Cursor.Invalidate()) return;
    GameClient.NetworkClient?.Send(new NetworkPacket { PacketType = 70, PacketData = Array.Empty<byte>() });
  }

  [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
  static void InitializeIndicator() {
    // Runs once after the first scene loads; the indicator object survives later scene changes.
    var indicator = new GameObject("ShardStateIndicator");
    UnityEngine.Object.DontDestroyOnLoad(indicator);
    indicator.AddComponent<ShardStateIndicator>();
  }
}
