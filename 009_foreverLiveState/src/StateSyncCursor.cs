/*
 * Tracks the generation and revision of a synchronized state stream and sorts each incoming batch
 * into applied, ignored or resync required. A snapshot from a newer generation sets the position
 * and clears both flags. A delta advances it only by exactly one revision, and only on a cursor
 * that is not stale. A resync is requested at most once, until a snapshot, MarkStale or Reset
 * clears the pending flag.
 */
namespace forever.LiveState
{
    public sealed class StateSyncCursor
    {
        public bool Stale { get; private set; } = true;
        public long Generation { get; private set; }
        public long Revision { get; private set; }
        public bool ResyncPending { get; private set; }

        public void Reset() { Generation = Revision = 0; Stale = true; ResyncPending = false; }

        public void MarkStale()
        {
            Stale = true;
            ResyncPending = false;
        }

        public bool Invalidate()
        {
            Stale = true;
            if (ResyncPending) return false;
            ResyncPending = true;
            return true;
        }

        public StateSyncResult Accept(StateSyncBatch batch)
        {
            // Older generations are dropped, and so are same-generation revisions at or below the
            // current one: at 3/7, a batch 3/5 is ignored.
            bool known = batch.Generation == Generation && batch.Revision <= Revision;
            if (batch.Generation < Generation || known) return StateSyncResult.Ignored;
            if (batch.Snapshot)
            {
                // A snapshot must open a newer generation: at 3/7, a snapshot 3/9 is still
                // ignored.
                if (batch.Generation <= Generation) return StateSyncResult.Ignored;
                Generation = batch.Generation;
                Revision = batch.Revision;
                Stale = ResyncPending = false;
                return StateSyncResult.Applied;
            }
            // A new cursor starts stale, so its first delta always fails this check until a
            // snapshot arrives.
            bool continuous = !Stale
                && batch.Generation == Generation
                && batch.Revision == Revision + 1;
            if (!continuous)
            {
                Stale = true;
                if (ResyncPending) return StateSyncResult.Ignored;
                ResyncPending = true;
                return StateSyncResult.ResyncRequired;
            }
            Revision = batch.Revision;
            return StateSyncResult.Applied;
        }
    }
}
