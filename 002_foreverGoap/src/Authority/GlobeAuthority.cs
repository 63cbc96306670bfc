/*
 * Serves globe snapshots to service peers. Receive validates and throttles a request and enqueues
 * it, and Pump, called by the owner, drains up to RequestsPerPump requests, builds a GlobeSnapshot
 * with optional terrain and markers, and sends it. Per-peer RequestState lives in a
 * ConditionalWeakTable keyed by the peer object and holds the next allowed time plus a pending
 * flag, so each peer has at most one queued request. The terrain raster is generated on the thread
 * pool and cached. It is regenerated after the previous run finished and the source identity or
 * hydrology flag changed, and until it is ready snapshots report "preparing".
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using forever.RuntimeSupport;

namespace forever.Goap.Authority
{
    /// <summary>
    /// Identity is compared by reference to decide whether the cached raster still matches the
    /// source.
    /// </summary>
    public readonly struct GlobeTerrainSource
    {
        public GlobeTerrainSource(object identity, bool hasHydrology,
            Func<byte[]> raster)
        {
            Identity = identity ?? throw new ArgumentNullException("identity");
            HasHydrology = hasHydrology;
            Raster = raster ?? throw new ArgumentNullException("raster");
        }
        public object Identity { get; }
        public bool HasHydrology { get; }
        public Func<byte[]> Raster { get; }
    }

    public sealed class GlobeAuthority
    {
        public const int RequestsPerPump = 16;
        /// <summary>
        /// Each instance is used as its own lock. Next is the earliest time another request is
        /// accepted, and Pending is true while a request is queued.
        /// </summary>
        private sealed class RequestState
        {
            public DateTime Next;
            public bool Pending;
        }

        private readonly Action<string> warn;
        private readonly Action<string> error;
        private readonly Func<DateTime> now;
        private readonly ConditionalWeakTable<IServicePeer,
            RequestState> states = new ConditionalWeakTable<IServicePeer,
            RequestState>();
        private readonly ConcurrentQueue<(IServicePeer Peer,
            bool Terrain)> requests =
            new ConcurrentQueue<(IServicePeer, bool)>();
        private Task<byte[]> terrainTask;
        private object sampledIdentity;
        private bool sampledHydrology;

        public GlobeAuthority(Action<string> warn, Action<string> error,
            Func<DateTime> now = null)
        {
            this.warn = warn ?? throw new ArgumentNullException("warn");
            this.error = error ?? throw new ArgumentNullException("error");
            this.now = now ?? (() => DateTime.UtcNow);
        }

        public bool Receive(IServicePeer peer, bool permitted, byte[] payload)
        {
            if (peer == null || !peer.Authenticated || !permitted) return false;
            // The payload must be exactly one byte, 0 or 1. A value of 1 asks for terrain.
            if (payload == null || payload.Length != 1 || payload[0] > 1)
            {
                warn("[Globe] Invalid request.");
                return false;
            }
            var state = states.GetOrCreateValue(peer);
            lock (state)
            {
                var moment = now();
                // Example: a request accepted at t=0 sets Next to 0.9s, so another at t=0.5s
                // returns false with no warning. Any request is also refused while the earlier one
                // is still queued, however late it arrives.
                if (state.Pending || moment < state.Next) return false;
                state.Next = moment.AddSeconds(0.9);
                state.Pending = true;
            }
            requests.Enqueue((peer, payload[0] == 1));
            return true;
        }

        public void Pump(Func<IServicePeer, bool> permitted,
            Func<GlobeTerrainSource?> terrain,
            Action<List<GlobeMarker>> markers,
            Func<string> markerError = null)
        {
            for (var i = 0; i < RequestsPerPump
                && requests.TryDequeue(out var request); i++)
            {
                var state = states.GetOrCreateValue(request.Peer);
                // Pending is cleared before the permission check, so a peer that is skipped here
                // can request again after its cooldown.
                lock (state) state.Pending = false;
                if (!request.Peer.Authenticated || !permitted(request.Peer))
                    continue;
                var snapshot = new GlobeSnapshot();
                if (request.Terrain)
                    Terrain(snapshot, terrain());
                // A non-null marker error replaces the marker list in the snapshot, and markers is
                // then not called.
                var failure = markerError?.Invoke();
                if (failure == null) markers(snapshot.Markers);
                else snapshot.Error = failure;
                byte[] payload;
                // Encode throws InvalidDataException when the snapshot exceeds protocol limits. In
                // that case the peer receives a snapshot carrying only the "snapshot_limit" error.
                try { payload = GlobeProtocol.Encode(snapshot); }
                catch (InvalidDataException rejected)
                {
                    warn("[Globe] Snapshot rejected: " + rejected.Message);
                    payload = GlobeProtocol.Encode(new GlobeSnapshot
                    { Error = "snapshot_limit" });
                }
                request.Peer.Send(ServiceReply.GlobeSnapshot, payload);
            }
        }

        /// <summary>
        /// Drops all queued requests and clears their pending flags. Next times and the terrain
        /// cache are left unchanged.
        /// </summary>
        public void Clear()
        {
            while (requests.TryDequeue(out var request))
            {
                var state = states.GetOrCreateValue(request.Peer);
                lock (state) state.Pending = false;
            }
        }

        private void Terrain(GlobeSnapshot snapshot, GlobeTerrainSource? available)
        {
            if (!available.HasValue)
            {
                snapshot.Error = "terrain_unavailable";
                return;
            }
            var source = available.Value;
            // A new task starts only when none exists, or when the previous one has finished and
            // the source changed. A change that arrives while a task runs yields "preparing" until
            // that task ends and the replacement starts, so a stale raster is never returned. A
            // faulted task with an unchanged source is kept, so later terrain requests repeat
            // terrain_failed.
            if (terrainTask == null || (terrainTask.IsCompleted &&
                (sampledHydrology != source.HasHydrology ||
                    !ReferenceEquals(sampledIdentity, source.Identity))))
            {
                sampledHydrology = source.HasHydrology;
                sampledIdentity = source.Identity;
                terrainTask = Task.Run(source.Raster);
            }
            if (!terrainTask.IsCompleted)
            {
                snapshot.Error = "preparing";
            }
            else if (terrainTask.Status == TaskStatus.RanToCompletion)
            {
                snapshot.Terrain = terrainTask.Result;
            }
            else
            {
                error("[Globe] Terrain generation failed: " +
                    terrainTask.Exception?.GetBaseException().Message);
                snapshot.Error = "terrain_failed";
            }
        }
    }
}
