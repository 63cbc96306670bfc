/*
 * Keeps per-cell vegetation changes, suppression masks and a synchronised clock, and hands out
 * string ids for individual plants. Deltas and masks sit in one CellDeltas per cell and layer
 * behind one lock. Every change calls Touch, which drops that cell's cached snapshot and gives it
 * a new version. Changed events fire after the lock is released, so handlers can call back into
 * the set. The clock fields have their own lock; Now and GrowthStamp read them, and the maturity,
 * respawn and expiry queries compare stamps against a time the caller supplies.
 */
using System;
using System.Collections.Generic;

namespace forever.Terrain
{
    public static class VegetationId
    {
        public const string Prefix = "veg:";

        /// <summary>
        /// Produces "veg:&lt;cell id&gt;:&lt;layer number&gt;:&lt;index&gt;". TryParse reverses
        /// this only if the cell id text contains no colon, because it splits on ':' and expects
        /// exactly three parts.
        /// </summary>
        public static string Format(ChunkKey cell, VegetationLayer layer, int index)
        {
            return $"{Prefix}{cell.Id}:{(int)layer}:{index}";
        }

        public static bool IsVegetation(string id)
        {
            return id != null && id.StartsWith(Prefix, StringComparison.Ordinal);
        }

        public static bool TryParse(string id, out ChunkKey cell, out VegetationLayer layer, out int index)
        {
            // Outputs are set to defaults first, so every early false return leaves them in a
            // known state.
            cell = default; layer = VegetationLayer.Trees; index = -1;
            if (!IsVegetation(id) || id.Length > 64) return false;
            string[] parts = id.Substring(Prefix.Length).Split(':');
            if (parts.Length != 3 || !ChunkKey.TryParse(parts[0], out cell)) return false;
            // Only layer numbers 0 to 4 are accepted.
            if (!int.TryParse(parts[1], out int rawLayer) || rawLayer < 0 || rawLayer > 4) return false;
            if (!int.TryParse(parts[2], out index) || index < 0) return false;
            layer = (VegetationLayer)rawLayer;
            return true;
        }
    }

    /// <summary>
    /// Thread-safe store of vegetation changes per cell and layer, with suppression masks
    /// layered over them.
    /// </summary>
    public sealed class VegetationDeltaSet
    {
        private readonly object sync = new();
        private readonly Dictionary<(ChunkKey, VegetationLayer), CellDeltas> cells = new();
        private int versionClock;
        /// <summary>
        /// When extrapolating, this holds the offset from local UTC milliseconds to the
        /// synchronised time. Otherwise it holds the fixed time itself.
        /// </summary>
        private long clockValue;
        private readonly object clockLock = new();
        private bool clockExtrapolates = true;
        private double clockRate = 1;
        public event Action<ChunkKey, VegetationLayer> Changed;

        public long Now
        {
            get
            {
                // The rate is not applied here; only GrowthStamp reads it. A frozen clock returns
                // the same value until the next SynchronizeClock.
                lock (clockLock) return clockExtrapolates ? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + clockValue : clockValue;
            }
        }
        public void SynchronizeClock(long serverNow) { SynchronizeClock(serverNow, true); }
        public void SynchronizeClock(long now, bool extrapolateWallTime) { SynchronizeClock(now, extrapolateWallTime, 1); }
        public void SynchronizeClock(long now, bool extrapolateWallTime, double millisecondsPerRealMillisecond)
        {
            if (double.IsNaN(millisecondsPerRealMillisecond) || double.IsInfinity(millisecondsPerRealMillisecond) || millisecondsPerRealMillisecond < 0)
                throw new ArgumentOutOfRangeException(nameof(millisecondsPerRealMillisecond), millisecondsPerRealMillisecond, "Clock rate must be finite and non-negative.");
            lock (clockLock)
            {
                clockExtrapolates = extrapolateWallTime;
                // For example, server time 1000500 received when local UTC reads 1000000 stores an
                // offset of 500. Now then moves forward with the local wall clock.
                clockValue = extrapolateWallTime ? now - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() : now;
                clockRate = millisecondsPerRealMillisecond;
            }
        }
        /// <summary>
        /// A rate of 0 makes GrowthStampAt return the time unchanged.
        /// </summary>
        public double ClockRate { get { lock (clockLock) return clockRate; } }

        public long GrowthStamp(long realIntervalMs)
        {
            return GrowthStamp(realIntervalMs, out _);
        }

        /// <summary>
        /// Reads time and rate together under the clock lock, so the stamp uses one consistent pair
        /// even if SynchronizeClock runs at the same time.
        /// </summary>
        public long GrowthStamp(long realIntervalMs, out long now)
        {
            if (realIntervalMs <= 0) throw new ArgumentOutOfRangeException(nameof(realIntervalMs), realIntervalMs, "Interval must be positive.");
            double rate;
            lock (clockLock)
            {
                now = clockExtrapolates ? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + clockValue : clockValue;
                rate = clockRate;
            }
            return GrowthStampAt(now, rate, realIntervalMs);
        }

        /// <summary>
        /// Rounds now down to a multiple of the world-time length of one real interval. Rate 0.5
        /// and 3000 ms give an interval of 1500, so now = 10700 becomes 10500.
        /// </summary>
        public static long GrowthStampAt(long now, double rate, long realIntervalMs)
        {
            if (realIntervalMs <= 0)
                throw new ArgumentOutOfRangeException(nameof(realIntervalMs), realIntervalMs, "Interval must be positive.");
            if (double.IsNaN(rate) || double.IsInfinity(rate) || rate < 0)
                throw new ArgumentOutOfRangeException(nameof(rate), rate, "Clock rate must be finite and non-negative.");
            if (rate == 0) return now;
            // Each interval spans at least one world millisecond.
            double requested = Math.Ceiling(realIntervalMs * rate);
            // The interval is at least 1, and it is capped at 2^52 so the cast from double stays
            // in range.
            long interval = requested >= 4503599627370496.0 ? 4503599627370496L : Math.Max(1L, (long)requested);
            long stamp = now / interval;
            // Integer division truncates toward zero, so negative times step down once more to
            // round down. For example, -100 with interval 1500 gives -1500.
            if (now % interval < 0) stamp--;
            return stamp * interval;
        }

        public int Count
        {
            // Counts only real deltas; suppression masks are not included.
            get { lock (sync) { int c = 0; foreach (var cell in cells.Values) c += cell.ByIndex.Count; return c; } }
        }

        public void Apply(VegetationDelta delta)
        {
            lock (sync)
            {
                var key = (delta.Cell, delta.Layer);
                if (!cells.TryGetValue(key, out CellDeltas cell)) cells.Add(key, cell = new CellDeltas());
                // Overwrites any delta already stored at this index.
                cell.ByIndex[delta.Index] = delta;
                Touch(cell);
            }
            Changed?.Invoke(delta.Cell, delta.Layer);
        }

        public bool Remove(ChunkKey cell, VegetationLayer layer, int index)
        {
            lock (sync)
            {
                if (!cells.TryGetValue((cell, layer), out CellDeltas deltas) || !deltas.ByIndex.Remove(index)) return false;
                // A cell is dropped only once it has no deltas and no masks. If masks remain, the
                // cell is touched so its snapshot is rebuilt without the removed delta.
                if (deltas.ByIndex.Count == 0 && deltas.Suppressed.Count == 0) cells.Remove((cell, layer)); else Touch(deltas);
            }

            Changed?.Invoke(cell, layer);
            return true;
        }

        /// <summary>
        /// Replaces all retained deltas atomically and raises Changed for each cell that differs.
        /// </summary>
        public void ReplaceAll(IEnumerable<VegetationDelta> deltas)
        {
            var changedCells = new HashSet<(ChunkKey, VegetationLayer)>();
            lock (sync)
            {
                // When the input has two deltas for the same cell, layer and index, the later one
                // wins.
                var replacement = new Dictionary<(ChunkKey, VegetationLayer), CellDeltas>();
                foreach (VegetationDelta delta in deltas)
                {
                    (ChunkKey, VegetationLayer) key = (delta.Cell, delta.Layer);
                    if (!replacement.TryGetValue(key, out CellDeltas cell)) replacement.Add(key, cell = new CellDeltas());
                    cell.ByIndex[delta.Index] = delta;
                }
                // Cells missing from the input are reported as changed and disappear entirely,
                // masks included.
                foreach ((ChunkKey, VegetationLayer) key in cells.Keys) if (!replacement.ContainsKey(key)) changedCells.Add(key);
                var unchanged = new List<(ChunkKey, VegetationLayer)>();
                // A cell counts as unchanged only if it has no masks and the same deltas field by
                // field. A cell with masks always takes the fresh object, so no suppression mask
                // survives this call.
                foreach (KeyValuePair<(ChunkKey, VegetationLayer), CellDeltas> pair in replacement)
                    if (cells.TryGetValue(pair.Key, out CellDeltas current) && current.Suppressed.Count == 0 && SameDeltas(current.ByIndex, pair.Value.ByIndex))
                        unchanged.Add(pair.Key); else changedCells.Add(pair.Key);
                // Unchanged cells keep their existing object, so their cached snapshot and version
                // stay valid for readers.
                foreach ((ChunkKey, VegetationLayer) key in unchanged) replacement[key] = cells[key];
                foreach ((ChunkKey, VegetationLayer) key in changedCells)
                    if (replacement.TryGetValue(key, out CellDeltas assigned)) Touch(assigned);
                cells.Clear();
                foreach (KeyValuePair<(ChunkKey, VegetationLayer), CellDeltas> pair in replacement) cells.Add(pair.Key, pair.Value);
            }
            foreach ((ChunkKey cell, VegetationLayer layer) in changedCells) Changed?.Invoke(cell, layer);
        }

        private static bool SameDeltas(Dictionary<int, VegetationDelta> current, Dictionary<int, VegetationDelta> replacement)
        {
            if (current.Count != replacement.Count) return false;
            foreach (KeyValuePair<int, VegetationDelta> delta in replacement)
                if (!current.TryGetValue(delta.Key, out VegetationDelta retained) || !SameDelta(retained, delta.Value)) return false;
            return true;
        }

        /// <summary>
        /// Compares every field. Scale uses ==, so a NaN scale never matches and the cell is
        /// treated as changed.
        /// </summary>
        private static bool SameDelta(in VegetationDelta a, in VegetationDelta b)
            => a.Id == b.Id && a.Cell == b.Cell && a.Layer == b.Layer && a.Index == b.Index && a.State == b.State && a.Species == b.Species
               && a.Position.Equals(b.Position) && a.Scale == b.Scale && a.PlantedAt == b.PlantedAt
               && a.MatureAt == b.MatureAt && a.RespawnAt == b.RespawnAt;

        public bool TryGet(ChunkKey cell, VegetationLayer layer, int index, out VegetationDelta delta)
        {
            lock (sync)
            {
                // Looks only at stored deltas; a suppression mask at the same index is not
                // returned here.
                if (cells.TryGetValue((cell, layer), out CellDeltas deltas) && deltas.ByIndex.TryGetValue(index, out delta)) return true;
            }
            delta = default; return false;
        }

        public bool IsRemoved(ChunkKey cell, VegetationLayer layer, int index)
        {
            // Any mask at the index counts as removed, whatever state the mask holds. Otherwise
            // the stored delta must have Removed state.
            lock (sync) return cells.TryGetValue((cell, layer), out CellDeltas deltas)
                && (deltas.Suppressed.ContainsKey(index) || (deltas.ByIndex.TryGetValue(index, out VegetationDelta delta) && delta.State == VegetationDeltaState.Removed));
        }

        public bool TryGetCell(ChunkKey cell, VegetationLayer layer, out VegetationDelta[] deltas, out int version)
        {
            lock (sync)
            {
                if (cells.TryGetValue((cell, layer), out CellDeltas entry))
                {
                    // The visible array is built once per version. Masks overwrite deltas at the
                    // same index. The cached array is returned as is, so callers share it, and the
                    // version lets them notice when it has changed.
                    if (entry.Snapshot == null)
                    {
                        var visible = new Dictionary<int, VegetationDelta>(entry.ByIndex);
                        foreach (KeyValuePair<int, VegetationDelta> mask in entry.Suppressed) visible[mask.Key] = mask.Value;
                        entry.Snapshot = new VegetationDelta[visible.Count];
                        visible.Values.CopyTo(entry.Snapshot, 0);
                    }
                    deltas = entry.Snapshot; version = entry.Version; return true;
                }
            }
            deltas = null; version = 0; return false;
        }

        /// <summary>
        /// With true, a masked delta is replaced by its mask, and masks with no delta are also
        /// listed. With false, every stored delta is returned and masks are left out.
        /// </summary>
        public List<VegetationDelta> Snapshot(bool includeSuppressed = true)
        {
            var result = new List<VegetationDelta>();
            lock (sync)
            {
                foreach (CellDeltas cell in cells.Values)
                {
                    foreach (KeyValuePair<int, VegetationDelta> delta in cell.ByIndex)
                        if (!includeSuppressed || !cell.Suppressed.ContainsKey(delta.Key)) result.Add(delta.Value);
                    if (includeSuppressed) result.AddRange(cell.Suppressed.Values);
                }
            }
            return result;
        }

        public List<VegetationDelta> SnapshotPlanted(ISet<short> species)
        {
            var result = new List<VegetationDelta>();
            lock (sync)
            {
                foreach (CellDeltas cell in cells.Values)
                {
                    foreach (KeyValuePair<int, VegetationDelta> pair in cell.ByIndex)
                        if (!cell.Suppressed.ContainsKey(pair.Key) && pair.Value.State == VegetationDeltaState.Planted && species.Contains(pair.Value.Species)) result.Add(pair.Value);
                    foreach (VegetationDelta delta in cell.Suppressed.Values) if (delta.State == VegetationDeltaState.Planted && species.Contains(delta.Species)) result.Add(delta);
                }
            }
            return result;
        }

        /// <summary>
        /// Replaces the entire mask set: old masks are cleared everywhere first. A cell whose masks
        /// are cleared and which has no deltas is removed. The event fires for every cell that had
        /// or received masks.
        /// </summary>
        public void SetSuppressed(IEnumerable<VegetationDelta> masks)
        {
            var changed = new HashSet<(ChunkKey, VegetationLayer)>();
            lock (sync)
            {
                foreach (KeyValuePair<(ChunkKey, VegetationLayer), CellDeltas> pair in cells)
                    if (pair.Value.Suppressed.Count > 0) { pair.Value.Suppressed.Clear(); changed.Add(pair.Key); }
                foreach (VegetationDelta mask in masks)
                {
                    (ChunkKey, VegetationLayer) key = (mask.Cell, mask.Layer);
                    if (!cells.TryGetValue(key, out CellDeltas cell)) cells.Add(key, cell = new CellDeltas());
                    // If two masks share an index, the later one wins.
                    cell.Suppressed[mask.Index] = mask;
                    changed.Add(key);
                }
                foreach ((ChunkKey, VegetationLayer) key in changed)
                    if (cells[key].ByIndex.Count == 0 && cells[key].Suppressed.Count == 0) cells.Remove(key); else Touch(cells[key]);
            }
            foreach ((ChunkKey cell, VegetationLayer layer) in changed) Changed?.Invoke(cell, layer);
        }

        public int NextPlantedIndex(ChunkKey cell, VegetationLayer layer)
        {
            lock (sync)
            {
                // The result is one above the highest index used by a delta or mask, and never
                // less than PlantedIndexBase. Indexes base and base+4 give base+5.
                int next = VegetationDelta.PlantedIndexBase;
                if (cells.TryGetValue((cell, layer), out CellDeltas deltas))
                {
                    foreach (int index in deltas.ByIndex.Keys) if (index >= next) next = index + 1;
                    foreach (int index in deltas.Suppressed.Keys) if (index >= next) next = index + 1;
                }
                return next;
            }
        }

        public int PlantedCount(ChunkKey cell, VegetationLayer layer)
        {
            lock (sync)
            {
                int count = 0;
                if (cells.TryGetValue((cell, layer), out CellDeltas deltas))
                    foreach (VegetationDelta d in deltas.ByIndex.Values) if (d.State == VegetationDeltaState.Planted) count++;
                return count;
            }
        }

        /// <summary>
        /// Appends each cell and layer at most once (the loop breaks on the first growing delta)
        /// and does not clear the list.
        /// </summary>
        public void GrowingCells(List<(ChunkKey Cell, VegetationLayer Layer)> result, long now)
        {
            lock (sync)
            {
                foreach (KeyValuePair<(ChunkKey, VegetationLayer), CellDeltas> pair in cells)
                {
                    foreach (VegetationDelta delta in pair.Value.ByIndex.Values)
                        if (delta.IsGrowing(now)) { result.Add(pair.Key); break; }
                }
            }
        }

        /// <summary>Returns felled entries whose respawn is due.</summary>
        public void DueRespawns(List<VegetationDelta> result, long now)
        {
            lock (sync)
            {
                foreach (CellDeltas cell in cells.Values)
                    foreach (VegetationDelta delta in cell.ByIndex.Values)
                        if (delta.State == VegetationDeltaState.Felled && delta.RespawnAt > 0 && delta.RespawnAt <= now)
                            result.Add(delta);
            }
        }

        public void DueExpiries(List<VegetationDelta> result, long now)
        {
            lock (sync)
            {
                foreach (CellDeltas cell in cells.Values)
                    foreach (VegetationDelta delta in cell.ByIndex.Values)
                        if (delta.State == VegetationDeltaState.Planted && delta.RespawnAt > 0 && delta.RespawnAt <= now)
                            result.Add(delta);
            }
        }

        public int CountPlanted(short species)
        {
            int count = 0;
            lock (sync)
                foreach (CellDeltas cell in cells.Values)
                    foreach (VegetationDelta delta in cell.ByIndex.Values)
                        if (delta.State == VegetationDeltaState.Planted && delta.Species == species) count++;
            return count;
        }

        /// <summary>
        /// ByIndex holds the real deltas and Suppressed holds masks keyed by the same index.
        /// Snapshot caches the merged view built in TryGetCell, and Version identifies the last
        /// change.
        /// </summary>
        private sealed class CellDeltas
        {
            public readonly Dictionary<int, VegetationDelta> ByIndex = new();
            public readonly Dictionary<int, VegetationDelta> Suppressed = new();
            public VegetationDelta[] Snapshot;
            public int Version;
        }

        private void Touch(CellDeltas cell)
        {
            cell.Snapshot = null;
            // One counter shared by all cells, raised under the sync lock, so every change gets a
            // larger version than any earlier change in any cell.
            cell.Version = ++versionClock;
        }
    }
}
