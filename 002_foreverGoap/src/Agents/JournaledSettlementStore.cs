/*
 * Keeps a crash-recovery journal in front of a wrapped settlement store: each saved or
 * checkpointed snapshot goes to a local file first, then to the wrapped store, and the file is
 * deleted once that save returns with no newer checkpoint written meanwhile. Checkpoint appends
 * component deltas to a write-ahead log of checksummed binary frames, Save rewrites it as one base
 * frame, and revision-zero snapshots go to a plain JSON journal. Load replays any leftover journal
 * into the wrapped store before loading from it. Reads pass strict JSON, contract and identity
 * checks; saveGate serialises saves and loads while gate guards the file and its bookkeeping.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace forever.Goap.Agents
{
    /// <summary>
    /// The receipt archive comes straight from the wrapped store, and disposing this store disposes
    /// the wrapped one when it is disposable.
    /// </summary>
    public sealed class JournaledSettlementStore : ISettlementStore, IWorldCommandReceiptArchiveProvider, IDisposable
    {
        private const int FormatVersion = 1;
        /// <summary>
        /// Every WAL file starts with these eight bytes; Read compares only the first byte to
        /// choose between WAL and JSON journal, and ReadWal then requires all eight.
        /// </summary>
        private static readonly byte[] WalMagic = Encoding.ASCII.GetBytes("FGWAL002");
        /// <summary>
        /// A single resolver instance is shared by every WAL serializer created below, so Json.NET
        /// builds each type's contract once rather than once per serializer.
        /// </summary>
        private static readonly Newtonsoft.Json.Serialization.IContractResolver WalContracts =
            new RequiredWalContracts();
        /// <summary>
        /// Header layout: sequence (8), world seed (4), revision (8), kind (1), payload length (8),
        /// 29 bytes in all. A frame then holds the JSON payload, a 32-byte SHA-256 digest of header
        /// plus payload and the 4-byte commit marker; those trailing 36 bytes are the 36 used in
        /// ReadWal.
        /// </summary>
        private const int FrameHeaderBytes = 8 + 4 + 8 + 1 + 8;
        /// <summary>
        /// The first frame of a file must be BaseFrame and every later frame a delta;
        /// LegacyDeltaFrame payloads are decoded into Delta, and ComponentDeltaFrame payloads, the
        /// kind AppendDelta writes, into ComponentDelta.
        /// </summary>
        private const byte BaseFrame = 0, LegacyDeltaFrame = 1, ComponentDeltaFrame = 2;
        private const uint FrameCommit = 0x32574157; // WAW2 little-endian
        /// <summary>
        /// Once 128 deltas follow the last base, or the log reaches 64 MiB (64 &lt;&lt; 20 =
        /// 67,108,864 bytes), the next checkpoint writes a fresh single-frame log instead of
        /// appending, which bounds the replay work in ReadWal.
        /// </summary>
        private const int MaxDeltaFrames = 128;
        private const long MaxWalBytes = 64L << 20;
        /// <summary>
        /// Follows nested journal layers: true when the innermost wrapped store, reached through
        /// any JournaledSettlementStore wrappers, is the authority store type tested here.
        /// </summary>
        public bool HasBusinessCentralAuthority
        {
            get { return inner is BusinessCentralSettlementStore || (inner as JournaledSettlementStore)?.HasBusinessCentralAuthority == true; }
        }
        /// <summary>
        /// Every method here that takes both locks takes saveGate first, then gate. Checkpoint
        /// takes only gate, and SaveCore releases gate while the wrapped store saves, which is what
        /// lets checkpoints run during a save.
        /// </summary>
        private readonly object saveGate = new object();
        private readonly object gate = new object();
        private readonly ISettlementStore inner;
        private readonly string path;
        private readonly int worldSeed;
        /// <summary>
        /// The last snapshot staged, read from the journal or loaded from the wrapped store: the
        /// source of every delta and the floor for revision checks. Stage stores the caller's
        /// object itself, and CreateDelta compares residents and scheduler events by reference
        /// against it.
        /// </summary>
        private AgentWorldSnapshot boundary;
        /// <summary>
        /// writeFaulted is set when a journal write throws and blocks further staging until Load or
        /// Discard clears it; initialized stops EnsureInitialized from reading the file again.
        /// </summary>
        private bool initialized, disposed, writeFaulted;
        /// <summary>
        /// SHA-256 digests of the frames in the current WAL file, in file order; ReadWal with
        /// validateOnly compares the file's frames against this list before a base rewrite or a
        /// same-revision checkpoint trusts the file.
        /// </summary>
        private List<byte[]> validatedFrameHashes = new List<byte[]>();
        /// <summary>
        /// sequence is the number of the last frame written or read and keeps rising across base
        /// rewrites; walLength is the size this instance expects the WAL to have, 0 meaning no WAL
        /// to append to; boundaryGeneration counts successful writes so SaveCore can tell whether a
        /// checkpoint wrote during its wrapped save.
        /// </summary>
        private long sequence, walLength, boundaryGeneration;
        /// <summary>
        /// Delta frames written or read since the last base frame, compared against MaxDeltaFrames.
        /// </summary>
        private int deltaFrames;
        /// <summary>
        /// Only checks arguments; the path is made absolute here so a later change of working
        /// directory does not move the journal, and the file is first touched by Load or the first
        /// staged write.
        /// </summary>
        public JournaledSettlementStore(ISettlementStore inner, string path, int worldSeed)
        {
            this.inner = inner ?? throw new ArgumentNullException(nameof(inner));
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Journal path is empty.", nameof(path));
            this.path = Path.GetFullPath(path);
            this.worldSeed = worldSeed;
        }
        public string JournalPath { get { return path; } }
        public bool SupportsConcurrentCheckpoints { get { return true; } }
        public SimulationPerformance Performance { get; set; }
        /// <summary>
        /// Counts Load calls that found a journal and replayed it into the wrapped store.
        /// </summary>
        public int Replays { get; private set; }
        public string Description { get { return inner.Description + " + journal " + path; } }
        public double LastJournalWriteMs { get; private set; }
        public long LastJournalBytes { get; private set; }
        /// <summary>
        /// LastJournalBytes is the journal file size just after staging; LastSaveElapsedMs is set
        /// in SaveCore's finally block, so it also covers lock waits, superseded returns and failed
        /// saves.
        /// </summary>
        public double LastSaveElapsedMs { get; private set; }
        // Forward save telemetry when a journal wraps the authority.
        public int LastSaveWrites { get { return (inner as BusinessCentralSettlementStore)?.LastSaveWrites ?? 0; } }
        /// <summary>
        /// These forwarders return 0 when the inner store is any other type, including a nested
        /// journal.
        /// </summary>
        public int LastSaveFailures { get { return (inner as BusinessCentralSettlementStore)?.LastSaveFailures ?? 0; } }
        public long LastSaveBatchRequests { get { return (inner as BusinessCentralSettlementStore)?.LastSaveBatchRequests ?? 0; } }
        public long LastSaveBatchBytes { get { return (inner as BusinessCentralSettlementStore)?.LastSaveBatchBytes ?? 0; } }
        public double LastSaveBatchMs { get { return (inner as BusinessCentralSettlementStore)?.LastSaveBatchMs ?? 0; } }
        public double LastSaveBatchRequestMs { get { return (inner as BusinessCentralSettlementStore)?.LastSaveBatchRequestMs ?? 0; } }
        public double LastSaveDurationMs { get { return (inner as BusinessCentralSettlementStore)?.LastSaveDurationMs ?? 0; } }
        public IWorldCommandReceiptArchive ReceiptArchive
        {
            // Null when the wrapped store does not provide a receipt archive.
            get { return (inner as IWorldCommandReceiptArchiveProvider)?.ReceiptArchive; }
        }
        /// <summary>
        /// Receives each Report line; null leaves recovery and load timings unreported.
        /// </summary>
        public Action<string> Diagnostics { get; set; }
        public double LastRecoveryReadMs { get; private set; }
        public double LastRecoveryPrepareMs { get; private set; }
        public double LastRecoverySaveMs { get; private set; }
        public double LastLoadAuthorityMs { get; private set; }
        public int LastRecoveryReceipts { get; private set; }
        /// <summary>
        /// Recovers any leftover journal before loading: the journal snapshot is replayed into the
        /// wrapped store with Save, the file is deleted, and only then is the wrapped store loaded
        /// and returned. Both locks are held throughout, so no save or checkpoint can interleave
        /// with recovery. A journal that cannot be read, or has another world seed, throws before
        /// the wrapped store is touched.
        /// </summary>
        public AgentWorldSnapshot Load()
        {
            lock (saveGate) lock (gate)
            {
                ThrowIfDisposed();
                // Timings are zeroed first so a load without a journal reports zero recovery work
                // rather than the previous run's numbers.
                LastRecoveryPrepareMs = LastRecoverySaveMs = LastRecoveryReadMs = 0;
                LastRecoveryReceipts = 0;
                var stopwatch = Stopwatch.StartNew();
                // When the file is a WAL, Read also refreshes sequence, walLength, deltaFrames and
                // the frame digests.
                var journal = Read();
                LastRecoveryReadMs = stopwatch.Elapsed.TotalMilliseconds;
                if (journal != null)
                {
                    // For a JSON journal this is the only seed check; WAL frames were already
                    // checked one by one in ReadWal.
                    if (journal.WorldSeed != worldSeed)
                        throw new InvalidOperationException(
                            string.Format("Journal {0} belongs to world seed {1}, not {2}; move it away after checking.",
                                path, journal.WorldSeed, worldSeed));

                    // The wrapped store works on a clone, while the journal's own snapshot becomes
                    // the boundary below.
                    var recovered = AgentWorldSnapshots.Clone(journal.Snapshot);
                    LastRecoveryReceipts = recovered.CommandReceipts.Count;
                    Report("journal read " + LastRecoveryReadMs.ToString("F0") + " ms (revision "
                        + recovered.SnapshotRevision + ", " + recovered.Residents.Count + " residents, "
                        + recovered.CommandReceipts.Count + " receipts)");
                    // Recovery preparation and the recovery save are timed separately, and both
                    // count as authority save time in Performance.
                    using (Performance?.Measure(SimulationStage.AuthoritySave))
                    {
                        stopwatch.Restart();
                        (inner as ISettlementRecoveryPreparation)?.PrepareRecovery(recovered);
                        LastRecoveryPrepareMs = stopwatch.Elapsed.TotalMilliseconds;
                        Report("recovery prepare " + LastRecoveryPrepareMs.ToString("F0") + " ms" + AuthorityLoadDetail());
                        stopwatch.Restart();
                        // The journal is replayed as one full save of its latest snapshot, not
                        // frame by frame; if PrepareRecovery or Save throws, the file stays in
                        // place for the next Load.
                        inner.Save(recovered);
                        LastRecoverySaveMs = stopwatch.Elapsed.TotalMilliseconds;
                        Report("recovery save " + LastRecoverySaveMs.ToString("F0") + " ms" + AuthoritySaveDetail());
                    }
                    // Deleting only after the wrapped save returned means a crash between the two
                    // replays the same snapshot again on the next Load.
                    File.Delete(path);
                    boundary = journal.Snapshot;
                    initialized = true;
                    // walLength 0 makes the next checkpoint write a fresh base; clearing
                    // writeFaulted re-enables staging after a failed write.
                    walLength = 0; writeFaulted = false;
                    ++Replays;
                }

                stopwatch.Restart();
                // The wrapped store is loaded and its snapshot returned even after a replay, so
                // callers see what the authority holds.
                var loaded = inner.Load();
                LastLoadAuthorityMs = stopwatch.Elapsed.TotalMilliseconds;
                Report("authority load " + LastLoadAuthorityMs.ToString("F0") + " ms ("
                    + loaded.CommandReceipts.Count + " hot receipts)" + AuthorityLoadDetail());
                // The loaded snapshot becomes the boundary when there is none, when it is newer,
                // or when it equals a replayed journal's revision. Example: a journal at revision
                // 10 replayed and a load returning 10 swaps in the loaded copy; a load returning 9
                // keeps the journal's revision-10 boundary, so later stages must still be at least
                // 10.
                if (boundary == null || loaded.SnapshotRevision > boundary.SnapshotRevision
                    || (journal != null && loaded.SnapshotRevision == boundary.SnapshotRevision))
                    boundary = AgentWorldSnapshots.Clone(loaded);
                // Setting initialized here keeps EnsureInitialized from reading a file that Load
                // has already handled.
                initialized = true;
                return loaded;
            }
        }
        private void Report(string message) { Diagnostics?.Invoke("[GOAP] store " + message); }
        /// <summary>
        /// Both detail builders return an empty string unless the inner store is the authority type
        /// whose counters they read.
        /// </summary>
        private string AuthorityLoadDetail()
        {
            BusinessCentralSettlementStore store = inner as BusinessCentralSettlementStore;
            return store == null ? "" : "; receipt index " + store.LastLoadReceiptIndexRows + " rows in "
                + store.LastLoadReceiptIndexMs.ToString("F0") + " ms, " + store.LastLoadHotReceipts
                + " hot, " + store.ArchivedReceiptCount + " archived";
        }
        private string AuthoritySaveDetail()
        {
            BusinessCentralSettlementStore store = inner as BusinessCentralSettlementStore;
            return store == null ? "" : "; " + store.LastSaveWrites + " writes, " + store.LastSaveFailures
                + " failures, " + store.LastSaveArchivedVerified + " archived receipts verified in "
                + store.LastSaveArchiveVerifyMs.ToString("F0") + " ms, " + store.LastSaveReceiptsArchived + " archived";
        }
        /// <summary>
        /// Journals the snapshot as a compact base, saves it to the wrapped store, then drops the
        /// journal; a snapshot older than the boundary throws from Stage.
        /// </summary>
        public void Save(AgentWorldSnapshot snapshot)
        {
            SaveCore(snapshot, false);
        }

        /// <summary>
        /// Like Save, but returns false without writing when a newer revision has already been
        /// staged, so an out-of-date save can be skipped.
        /// </summary>
        public bool TrySaveLatest(AgentWorldSnapshot snapshot)
        {
            return SaveCore(snapshot, true);
        }

        /// <summary>
        /// Runs under saveGate so saves are serialised, but holds gate only around the journal
        /// write and the final cleanup; the wrapped store's Save runs between them with gate free,
        /// so Checkpoint can append newer frames meanwhile. The generation captured after staging
        /// tells the cleanup whether that happened.
        /// </summary>
        private bool SaveCore(AgentWorldSnapshot snapshot, bool skipSuperseded)
        {
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
            var totalStopwatch = Stopwatch.StartNew();
            try
            {
                lock (saveGate)
                {
                    long generation;
                    lock (gate)
                    {
                        ThrowIfDisposed(); EnsureInitialized();
                        // Only for TrySaveLatest. Example: with the boundary at revision 7,
                        // TrySaveLatest at 6 returns false, while Save at 6 throws from Stage. A
                        // negative revision is not skipped here and reaches Stage's check.
                        if (skipSuperseded && snapshot.SnapshotRevision >= 0
                            && boundary != null && snapshot.SnapshotRevision < boundary.SnapshotRevision)
                            return false;
                        LastJournalWriteMs = LastJournalBytes = 0;
                        var journalStopwatch = Stopwatch.StartNew();
                        // compact true rewrites the whole file as one base frame, or as a JSON
                        // journal at revision zero, so before the wrapped save the file holds
                        // exactly this snapshot.
                        Stage(snapshot, true);
                        // Captured under the same lock as the write, so it is exactly the
                        // generation this save produced.
                        generation = boundaryGeneration;
                        journalStopwatch.Stop();
                        LastJournalWriteMs = journalStopwatch.Elapsed.TotalMilliseconds;
                        LastJournalBytes = new FileInfo(path).Length;
                    }
                    // The wrapped store gets a clone so it does not share objects with the
                    // snapshot the journal just took as its boundary.
                    using (Performance?.Measure(SimulationStage.AuthoritySave))
                        inner.Save(AgentWorldSnapshots.Clone(snapshot));
                    lock (gate)
                    {
                        // A checkpoint that failed during the wrapped save leaves the journal in
                        // an unknown state, so the save is not acknowledged even though the
                        // wrapped store accepted it.
                        if (writeFaulted)
                            throw new InvalidOperationException("Concurrent journal write failed; recover it before acknowledging the save.");
                        // Example: staging leaves generation g; a checkpoint during the wrapped
                        // save moves it to g + 1, and the file, now holding a newer revision than
                        // the wrapped store, is kept. With no such checkpoint the file is deleted
                        // and walLength reset, so the next checkpoint starts a new base.
                        if (boundaryGeneration == generation) { File.Delete(path); walLength = 0; }
                    }
                    return true;
                }
            }
            finally
            {
                totalStopwatch.Stop();
                LastSaveElapsedMs = totalStopwatch.Elapsed.TotalMilliseconds;
            }
        }
        /// <summary>
        /// Journals a snapshot without compaction, appending a delta when possible; it never
        /// touches the wrapped store and takes only gate, so it can run during a save.
        /// </summary>
        public void Checkpoint(AgentWorldSnapshot snapshot)
        {
            lock (gate) { ThrowIfDisposed(); Stage(snapshot, false); }
        }
        /// <summary>
        /// Deletes a leftover journal without replaying it and clears a write fault; returns false
        /// when no file exists. The boundary is kept, so later stages still may not go below it.
        /// </summary>
        public bool Discard()
        {
            lock (saveGate) lock (gate)
            {
                ThrowIfDisposed();
                if (!File.Exists(path)) return false;
                File.Delete(path); walLength = 0; writeFaulted = false; return true;
            }
        }
        /// <summary>
        /// Idempotent; the journal file is left on disk, and Load, Save, TrySaveLatest, Checkpoint
        /// and Discard then throw ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            lock (saveGate) lock (gate)
            {
                if (disposed) return;
                disposed = true;
                (inner as IDisposable)?.Dispose();
            }
        }
        /// <summary>
        /// Writes one snapshot to the journal under gate: checks its revision against the boundary,
        /// validates it, then writes a JSON journal (revision 0), a single-frame base, or a delta
        /// appended to the current WAL. compact forces the base rewrite for revisions above zero; a
        /// repeated revision with the same content is only re-verified when not compacting.
        /// boundary and boundaryGeneration move only after the write succeeds.
        /// </summary>
        private void Stage(AgentWorldSnapshot snapshot, bool compact)
        {
            using (Performance?.Measure(SimulationStage.JournalSerialization))
            {
            if (snapshot == null) throw new ArgumentNullException("snapshot");
            // Once a write has failed the file may hold a partial frame or differ from the digests
            // kept here, so all staging stops until Load or Discard resets the flag.
            if (writeFaulted) throw new InvalidOperationException("Journal write failed; recover and validate it before writing again.");
            EnsureInitialized();
            // Revisions may not go backwards, and revision 0 is accepted only while the boundary
            // is absent or also 0. Example: a boundary at 5 rejects 4 and 0, takes 5 through the
            // same-revision path and writes 6.
            if (snapshot.SnapshotRevision < 0
                || (boundary != null && (snapshot.SnapshotRevision < boundary.SnapshotRevision
                    || (boundary.SnapshotRevision > 0 && snapshot.SnapshotRevision == 0))))
                throw new InvalidOperationException("Snapshot revision is older than the journal boundary.");
            // Revisions above zero get the full identity and scheduler checks; a revision-zero
            // snapshot only has its resident and action state versions checked.
            if (snapshot.SnapshotRevision > 0)
            {
                using (Performance?.Measure(SimulationStage.JournalValidation)) ValidateSnapshot(snapshot);
            }
            else
            {
                using (Performance?.Measure(SimulationStage.JournalValidation)) ValidateResidentContracts(snapshot);
            }
            // Reusing a revision is allowed only for identical content, compared by hashing both
            // serialized snapshots.
            if (boundary != null && snapshot.SnapshotRevision == boundary.SnapshotRevision)
            {
                using (Performance?.Measure(SimulationStage.JournalValidation))
                {
                    if (!SameSnapshot(boundary, snapshot)) throw new InvalidOperationException("Snapshot revision was reused with a different payload.");
                }
                // A checkpoint of an already staged revision writes nothing; when a WAL exists it
                // is re-read in validateOnly mode, so a file changed behind this instance is
                // reported now. A compacting save falls through and rewrites the file.
                if (!compact) { if (walLength > 0) ReadWal(true); return; }
            }
            try
            {
                // Computed before writing so an overflow throws before any file changes; any
                // failure in this block sets writeFaulted and rethrows.
                long nextGeneration = checked(boundaryGeneration + 1);
                // Revision 0 goes to the JSON journal and leaves walLength 0, so the next positive
                // revision writes a base that replaces it. Otherwise a base is written when
                // compacting, when there is no boundary or WAL to extend, or when MaxDeltaFrames
                // or MaxWalBytes is reached; only then is a delta appended.
                if (snapshot.SnapshotRevision == 0)
                {
                    Write(new Journal { Version = FormatVersion, WorldSeed = worldSeed, Snapshot = snapshot });
                    walLength = 0;
                }
                else if (compact || boundary == null || walLength == 0
                    || deltaFrames >= MaxDeltaFrames || walLength >= MaxWalBytes) WriteBase(snapshot);
                else AppendDelta(snapshot);
                // The boundary advances only here, after the write returned, so after a failed
                // write deltas are still computed from the last snapshot that reached the file.
                boundary = snapshot;
                boundaryGeneration = nextGeneration;
            }
            catch { writeFaulted = true; throw; }
            }
        }
        /// <summary>
        /// Used when staging before any Load: adopts the journal's snapshot as the boundary without
        /// replaying it into the wrapped store, so new writes cannot go below what the file already
        /// holds. A missing file leaves the boundary null.
        /// </summary>
        private void EnsureInitialized()
        {
            if (initialized) return;
            var existing = Read();
            if (existing != null)
            {
                CheckSeed(existing.WorldSeed);
                boundary = existing.Snapshot;
            }
            initialized = true;
        }
        /// <summary>
        /// Used for JSON journals on first read and, through ReadWal, for every WAL frame header.
        /// </summary>
        private void CheckSeed(int seed)
        {
            if (seed != worldSeed)
                throw new InvalidOperationException(
                    string.Format("Journal {0} belongs to world seed {1}, not {2}; move it away after checking.",
                        path, seed, worldSeed));
        }
        /// <summary>
        /// Replaces the whole file with the magic bytes and one base frame, written to a temporary
        /// file first and swapped in with File.Replace or File.Move, so the journal path never
        /// holds a half-written log. Afterwards the frame count, length and digest list describe
        /// just that frame.
        /// </summary>
        private void WriteBase(AgentWorldSnapshot snapshot)
        {
            // Before overwriting, the existing log must still match the frames this instance wrote
            // or read and end at the boundary revision; a file changed by anything else throws
            // instead of being quietly replaced.
            if (walLength > 0 && ReadWal(true).Snapshot.SnapshotRevision != boundary.SnapshotRevision)
                throw new InvalidDataException("WAL boundary changed outside its writer.");
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            // Both names point to the same temporary path, shared with Write; a leftover temporary
            // file from an earlier failure is overwritten by FileMode.Create.
            string transientFile = path + ".tmp", walTempFile = transientFile;
            long nextSequence = checked(sequence + 1), length;
            byte[] digest;
            using (var stream = new FileStream(walTempFile, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            {
                stream.Write(WalMagic, 0, WalMagic.Length);
                digest = WriteFrame(stream, nextSequence, snapshot.SnapshotRevision, BaseFrame, snapshot);
                length = stream.Length;
            }
            if (File.Exists(path)) File.Replace(transientFile, path, null);
            else File.Move(transientFile, path);
            // State is updated only after the new file is in place; sequence keeps counting up
            // from the previous log, which ReadWal accepts because only frames after the first
            // must follow one another.
            sequence = nextSequence; walLength = length; deltaFrames = 0; validatedFrameHashes = new List<byte[]> { digest };
        }
        /// <summary>
        /// Appends one ComponentDeltaFrame holding the changes from the boundary to the snapshot.
        /// The file is opened without sharing and must still be exactly walLength bytes long, so an
        /// append never lands after bytes this instance did not write.
        /// </summary>
        private void AppendDelta(AgentWorldSnapshot snapshot)
        {
            ComponentDelta delta;
            using (Performance?.Measure(SimulationStage.JournalDeltaBuild))
                delta = CreateDelta(boundary, snapshot);
            long nextSequence = checked(sequence + 1);
            byte[] digest;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                if (stream.Length != walLength) throw new InvalidDataException("Journal length changed outside its writer.");
                stream.Position = walLength;
                digest = WriteFrame(stream, nextSequence, snapshot.SnapshotRevision, ComponentDeltaFrame, delta);
                walLength = stream.Length;
            }
            // The digest list grows with the file so a later validateOnly read can check this
            // frame too.
            sequence = nextSequence; ++deltaFrames; validatedFrameHashes.Add(digest);
        }
        /// <summary>
        /// Writes one frame at the stream's position and returns its digest. The payload length is
        /// unknown until the JSON is written, so a zero goes in first and is patched afterwards;
        /// the digest is then computed over bytes read back from the file. Example: a frame
        /// starting at offset 8 with a 1000-byte payload gets its length written at offset 29 (8 +
        /// 29 - 8), is hashed over 1029 bytes, and ends at 1073 after the 36-byte trailer.
        /// </summary>
        private byte[] WriteFrame(FileStream stream, long frameSequence, long revision, byte kind, object payload)
        {
            long start = stream.Position;
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                writer.Write(frameSequence); writer.Write(worldSeed); writer.Write(revision);
                // Placeholder for the payload length; BinaryWriter writes all these fields
                // little-endian.
                writer.Write(kind); writer.Write(0L);
                long afterPayload;
                byte[] digest;
                using (Performance?.Measure(SimulationStage.JournalEncoding))
                {
                    using (var textWriter = new StreamWriter(stream, new UTF8Encoding(false, true), 4096, true))
                    using (var json = new JsonTextWriter(textWriter) { CloseOutput = false })
                    {
                        // Resident simulation states may be written from their cached JSON text;
                        // see CachedStateConverter.
                        WalWriteSerializer(CachedStatePayload).Serialize(json, payload); json.Flush();
                    }
                }
                afterPayload = stream.Position;
                stream.Position = start + FrameHeaderBytes - 8; writer.Write(afterPayload - start - FrameHeaderBytes); writer.Flush();
                stream.Position = start; digest = HashSegment(stream, afterPayload - start);
                // The commit marker comes last, after the digest, so a frame cut short by a crash
                // fails ReadWal's checks instead of being read as complete.
                stream.Position = afterPayload; writer.Write(digest); writer.Write(FrameCommit); writer.Flush();
                // Flush(true) pushes the bytes through to the disk before returning, so SaveCore
                // reaches the wrapped store only after the frame is flushed.
                using (Performance?.Measure(SimulationStage.JournalFlush)) stream.Flush(true); return digest;
            }
        }
        /// <summary>
        /// Reads the log frame by frame, checking each header, digest and commit marker. In full
        /// mode each payload is decoded and applied to the running snapshot, every intermediate
        /// snapshot is validated, and sequence, walLength, deltaFrames and the digest list are
        /// replaced by what the file holds. With validateOnly nothing is decoded or changed: the
        /// frames must match validatedFrameHashes one for one and end at the boundary, which is
        /// returned.
        /// </summary>
        private Journal ReadWal(bool validateOnly = false)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var reader = new BinaryReader(stream, Encoding.UTF8, true))
            {
                // Read chose this path from the first byte only, so the remaining magic bytes are
                // checked here.
                if (!reader.ReadBytes(WalMagic.Length).SequenceEqual(WalMagic))
                    throw new InvalidDataException("Invalid WAL format.");
                AgentWorldSnapshot snapshot = null;
                long previousSequence = 0, previousRevision = 0;
                int frames = 0;
                var digests = new List<byte[]>();

                while (stream.Position < stream.Length)
                {
                    long frameStart = stream.Position;
                    // Each frame needs at least a header and the 36-byte trailer; a shorter tail,
                    // such as a frame cut off mid-write, makes the whole read throw rather than
                    // being skipped.
                    if (stream.Length - frameStart < FrameHeaderBytes + 36) throw new InvalidDataException("Truncated WAL frame.");
                    long frameSequence = reader.ReadInt64(); int frameSeed = reader.ReadInt32();
                    long revision = reader.ReadInt64(); byte kind = reader.ReadByte();
                    long payloadLength = reader.ReadInt64();
                    // The first frame must be a base; later frames must be deltas whose sequence
                    // is exactly one more than the previous frame's and whose revision is higher,
                    // while the first frame's sequence may be any positive value. The payload must
                    // also fit before the 36-byte trailer.
                    if (frameSequence <= 0 || revision <= 0 || payloadLength <= 0 || payloadLength > stream.Length - stream.Position - 36
                        || (frames == 0 ? kind != BaseFrame : (kind != LegacyDeltaFrame && kind != ComponentDeltaFrame)
                            || frameSequence != previousSequence + 1 || revision <= previousRevision))
                        throw new InvalidDataException("Invalid WAL sequence, kind or length.");
                    CheckSeed(frameSeed);
                    // The digest covers header and payload, so the stream goes back to the frame
                    // start and HashSegment reads forward to the end of the payload, leaving the
                    // stream at the stored digest.
                    long payloadStart = stream.Position, jsonEnd = payloadStart + payloadLength; stream.Position = frameStart;
                    byte[] digest = HashSegment(stream, jsonEnd - frameStart);
                    if (!reader.ReadBytes(32).SequenceEqual(digest) || reader.ReadUInt32() != FrameCommit)
                        throw new InvalidDataException("WAL checksum or commit marker is invalid.");
                    // Example: if this instance wrote three frames and something else appended a
                    // fourth, the fourth frame finds no recorded digest and the read throws.
                    if (validateOnly && (frames >= validatedFrameHashes.Count || !digest.SequenceEqual(validatedFrameHashes[frames])))
                        throw new InvalidDataException("WAL frame differs from the validated writer frame.");
                    digests.Add(digest);
                    long endOffset = stream.Position;
                    if (!validateOnly)
                    {
                        stream.Position = payloadStart;
                        // Each payload is read through a SegmentStream capped at its length, so
                        // the JSON reader cannot see the trailer or the next frame. Component
                        // deltas use the stricter serializer that also rejects unknown members and
                        // non-boolean flags.
                        using (var segment = new SegmentStream(stream, payloadLength))
                        using (var textReader = new StreamReader(segment, new UTF8Encoding(false, true), false, 4096))
                        using (var json = new JournalJsonReader(textReader))
                        {
                            using (Performance?.Measure(SimulationStage.JournalSerialization))
                            using (Performance?.Measure(SimulationStage.JournalEncoding))
                            {
                                if (kind == BaseFrame) snapshot = WalSerializer().Deserialize<AgentWorldSnapshot>(json) ?? throw new InvalidDataException("Missing WAL base.");
                                else if (kind == LegacyDeltaFrame)
                                    snapshot = ApplyDelta(snapshot,
                                        WalSerializer().Deserialize<Delta>(json) ?? throw new InvalidDataException("Missing WAL delta."), revision);
                                else snapshot = ApplyDeltaV2(snapshot,
                                    ComponentDeltaSerializer().Deserialize<ComponentDelta>(json) ?? throw new InvalidDataException("Missing WAL delta."), revision);
                            }
                        }
                        // The applied snapshot must carry the revision from the frame header, so a
                        // base frame whose header and payload disagree is rejected.
                        if (snapshot.SnapshotRevision != revision) throw new InvalidDataException("WAL revision mismatch.");
                        using (Performance?.Measure(SimulationStage.JournalValidation)) ValidateSnapshot(snapshot);
                    }
                    stream.Position = endOffset;
                    previousSequence = frameSequence; previousRevision = revision; ++frames;
                }
                if (validateOnly)
                {
                    // The file must also end where this instance expects, with the same last
                    // sequence and exactly the recorded length.
                    if (frames == 0 || frames != validatedFrameHashes.Count || boundary == null
                        || previousRevision != boundary.SnapshotRevision || previousSequence != sequence || stream.Length != walLength)
                        throw new InvalidDataException("WAL no longer matches the validated writer boundary.");
                    return new Journal { Version = FormatVersion, WorldSeed = worldSeed, Snapshot = boundary };
                }
                if (snapshot == null) throw new InvalidDataException("WAL has no committed base.");
                // deltaFrames counts every frame after the base, whichever delta kind it is.
                sequence = previousSequence; walLength = stream.Length; deltaFrames = frames - 1;
                validatedFrameHashes = digests;
                return new Journal { Version = FormatVersion, WorldSeed = worldSeed, Snapshot = snapshot };
            }
        }
        /// <summary>
        /// Reading settings shared by base and delta frames: extra content after the root value is
        /// an error, members follow RequiredWalContracts, and integers must be JSON integers that
        /// fit their target type. A new serializer is built per call, so adding converters to one
        /// result does not affect others.
        /// </summary>
        private static JsonSerializer WalSerializer()
        {
            var settings = new JsonSerializerSettings
            {
                CheckAdditionalContent = true,
                ContractResolver = WalContracts,
                // Never let JSON select types.
                TypeNameHandling = TypeNameHandling.None
            };
            settings.Converters.Add(new WalIntegerConverter());
            return JsonSerializer.Create(settings);
        }
        /// <summary>
        /// Used only to read component delta frames: unknown members throw, and booleans such as
        /// ChangesV2.Append must be real JSON booleans.
        /// </summary>
        private static JsonSerializer ComponentDeltaSerializer()
        {
            JsonSerializer serializer = WalSerializer();
            serializer.MissingMemberHandling = MissingMemberHandling.Error;
            serializer.Converters.Add(new WalBooleanConverter());
            return serializer;
        }
        /// <summary>
        /// With CanWrite false, Json.NET writes booleans itself; on read, a string or number where
        /// a bool is expected throws.
        /// </summary>
        private sealed class WalBooleanConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType) { return objectType == typeof(bool); }
            public override bool CanWrite { get { return false; } }
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) { throw new NotSupportedException(); }
            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                if (reader.TokenType != JsonToken.Boolean) throw new JsonSerializationException("WAL requires a JSON boolean.");
                return (bool)reader.Value;
            }
        }
        /// <summary>
        /// Write-only converter for resident simulation states, reached only when writing WAL
        /// frames through WalWriteSerializer.
        /// </summary>
        private sealed class CachedStateConverter : JsonConverter
        {
            private readonly Func<ResidentSimulationState, string> cachedPayload;
            private readonly JsonSerializer fallback;
            public CachedStateConverter(Func<ResidentSimulationState, string> cachedPayload, JsonSerializer fallback)
            { this.cachedPayload = cachedPayload; this.fallback = fallback; }
            public override bool CanConvert(Type objectType) { return objectType == typeof(ResidentSimulationState); }
            public override bool CanRead { get { return false; } }
            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            { throw new NotSupportedException(); }
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                ResidentSimulationState state = (ResidentSimulationState)value;
                // Cached text is used only while no global Json.NET default settings are
                // installed; otherwise, or when nothing is cached, the fallback serializer writes
                // the state. That fallback lacks this converter, so serializing the state cannot
                // call back into it.
                string payload = JsonConvert.DefaultSettings == null
                    ? cachedPayload(state) : null;
                if (payload != null) writer.WriteRawValue(payload);
                else fallback.Serialize(writer, state);
            }
        }
        /// <summary>
        /// Returns null on a cache miss, which makes CachedStateConverter use its fallback.
        /// </summary>
        private static string CachedStatePayload(ResidentSimulationState state)
        {
            string payload;
            return CheckpointActionPayloadCache.TryGetValue(state, out payload) ? payload : null;
        }
        private static JsonSerializer WalWriteSerializer(Func<ResidentSimulationState, string> cachedPayload)
        {
            JsonSerializer serializer = WalSerializer();
            serializer.Converters.Add(new CachedStateConverter(cachedPayload, WalSerializer()));
            return serializer;
        }
        /// <summary>
        /// Checks only format versions: resident simulation states must be version 1 or 2 with
        /// valid work credit, and action states must have a version ResidentActionStateRecord
        /// supports. Null lists, null records and residents without a state pass here;
        /// ValidateSnapshot rejects those for positive revisions.
        /// </summary>
        private static void ValidateResidentContracts(AgentWorldSnapshot snapshot)
        {
            if (snapshot.Residents != null)
                foreach (ResidentRecord record in snapshot.Residents)
                {
                    ResidentSimulationState state = record?.SimulationState;
                    if (state != null && (state.FormatVersion < 1 ||
                            state.FormatVersion > 2 ||
                            !state.HasValidWorkCredit))
                        throw new InvalidDataException(string.Format(
                            "Unsupported resident simulation state version {0} or invalid work credit.",
                            state.FormatVersion));
                }
            if (snapshot.ActionStates != null)
                foreach (ResidentActionStateRecord state in snapshot.ActionStates)
                    if (state != null && !ResidentActionStateRecord.IsSupportedFormatVersion(state.FormatVersion))
                        throw new InvalidDataException(string.Format(
                            "Unsupported resident action state version {0}.", state.FormatVersion));
        }
        /// <summary>
        /// Hashes the next length bytes from the stream's current position and leaves the stream
        /// just past them; disposing the SegmentStream does not close the file stream.
        /// </summary>
        private byte[] HashSegment(Stream stream, long length)
        {
            using (Performance?.Measure(SimulationStage.JournalChecksum))
            using (SHA256 algorithm = SHA256.Create())
            using (var segment = new SegmentStream(stream, length))
                return algorithm.ComputeHash(segment);
        }
        /// <summary>
        /// Reference equality short-cuts the hash; otherwise two snapshots count as the same when
        /// their WAL serializations hash equal.
        /// </summary>
        private static bool SameSnapshot(AgentWorldSnapshot left, AgentWorldSnapshot right)
        {
            return ReferenceEquals(left, right) || SnapshotHash(left).SequenceEqual(SnapshotHash(right));
        }
        /// <summary>
        /// Streams the JSON straight into SHA-256 through Stream.Null, so the serialized text is
        /// never held in memory. This serializer has no cached-state converter, so every resident
        /// state is serialized in full.
        /// </summary>
        private static byte[] SnapshotHash(AgentWorldSnapshot snapshot)
        {
            using (SHA256 algorithm = SHA256.Create())
            using (var output = new CryptoStream(Stream.Null, algorithm, CryptoStreamMode.Write))
            {
                using (var writer = new StreamWriter(output, new UTF8Encoding(false, true), 4096, true))
                using (var json = new JsonTextWriter(writer)) WalSerializer().Serialize(json, snapshot);
                // The writers above are already disposed, which flushed their buffered text into
                // the hash; FlushFinalBlock then completes it so Hash is available.
                output.FlushFinalBlock();
                return algorithm.Hash;
            }
        }
        /// <summary>
        /// Payload of LegacyDeltaFrame, only ever deserialized here: settlements, buildings,
        /// pending actions and arrivals are carried whole, while keyed lists carry changes.
        /// </summary>
        private sealed class Delta
        { public long PreviousRevision; public double SavedHours;
          public List<SettlementRecord> Settlements; public List<BuildingRecord> Buildings;
          public List<PendingWorldAction> PendingWorldActions; public List<MigrationArrivalRecord> MigrationArrivals;
          public Changes<ResidentRecord, Guid> Residents; public Changes<ResidentActionStateRecord, Guid> Actions;
          public Changes<WorldCommandReceipt, Guid> Receipts; public QueueDelta Scheduler; }
        private sealed class QueueDelta { public int SchemaVersion; public long LastRevision; public double SimulationTimeHours; public Changes<SimulationEventSnapshot, string> Events; }
        /// <summary>
        /// Order null keeps the previous order; otherwise it lists every identity of the result.
        /// </summary>
        private sealed class Changes<T, TKey>
        { public List<TKey> Order; public List<TKey> Deletes = new List<TKey>(); public List<T> Upserts = new List<T>(); }
        /// <summary>
        /// Payload of ComponentDeltaFrame: unlike Delta, settlements and buildings are also diffed,
        /// and ChangesV2 adds an Append flag so growth without reordering needs no full identity
        /// list. Pending world actions and migration arrivals are still copied whole.
        /// </summary>
        private sealed class ComponentDelta
        { public long PreviousRevision; public double SavedHours;
          public ChangesV2<SettlementRecord, Guid> Settlements; public ChangesV2<BuildingRecord, Guid> Buildings;
          public List<PendingWorldAction> PendingWorldActions; public List<MigrationArrivalRecord> MigrationArrivals;
          public ChangesV2<ResidentRecord, Guid> Residents; public ChangesV2<ResidentActionStateRecord, Guid> Actions;
          public ChangesV2<WorldCommandReceipt, Guid> Receipts; public QueueDeltaV2 Scheduler; }
        private sealed class QueueDeltaV2 { public int SchemaVersion; public long LastRevision; public double SimulationTimeHours; public ChangesV2<SimulationEventSnapshot, string> Events; }
        private sealed class ChangesV2<T, TKey>
        { public List<TKey> Order; public bool Append; public List<TKey> Deletes = new List<TKey>(); public List<T> Upserts = new List<T>(); }
        /// <summary>
        /// Builds the changes from the boundary to the new snapshot. Equality differs per list:
        /// settlements and buildings use DomainCheckpointEquality, action states compare field by
        /// field, receipts by content, but residents and scheduler events only by reference, so a
        /// resident or event changed in place while still the same instance produces no upsert.
        /// </summary>
        private static ComponentDelta CreateDelta(AgentWorldSnapshot before, AgentWorldSnapshot after)
        {
            var delta = new ComponentDelta { PreviousRevision = before.SnapshotRevision, SavedHours = after.SavedHours,
                Settlements = Diff(before.Settlements, after.Settlements, s => s.Id, DomainCheckpointEquality.Same),
                Buildings = Diff(before.Buildings, after.Buildings, b => b.Id, DomainCheckpointEquality.Same),
                PendingWorldActions = after.PendingWorldActions, MigrationArrivals = after.MigrationArrivals,
                Residents = Diff(before.Residents, after.Residents, r => r.Id, object.ReferenceEquals),
                Actions = Diff(before.ActionStates, after.ActionStates, a => a.Id, SameAction),
                Receipts = Diff(before.CommandReceipts, after.CommandReceipts, r => r.CommandId, SameReceipt),
                Scheduler = after.Scheduler == null ? null : new QueueDeltaV2 { SchemaVersion = after.Scheduler.SchemaVersion,
                    LastRevision = after.Scheduler.LastRevision, SimulationTimeHours = after.Scheduler.SimulationTimeHours,
                    Events = Diff(before.Scheduler?.Events ?? new List<SimulationEventSnapshot>(), after.Scheduler.Events, e => e.Id, object.ReferenceEquals) } };
            return delta;
        }
        private static ChangesV2<T, TKey> Diff<T, TKey>(List<T> before, List<T> after, Func<T, TKey> key, Func<T, T, bool> same)
        {
            // Fast path when the list did not shrink and the old identities still sit in the same
            // leading positions: upsert changed items, then the new tail. Example: [A, B] to [A,
            // B', C] gives upserts [B', C] and Append true; [A, B] to an unchanged [A, B] gives an
            // empty change set.
            if (after.Count < before.Count) return DiffByIdentity(before, after, key, same);
            var comparer = EqualityComparer<TKey>.Default;
            for (int i = 0; i < before.Count; i++) if (!comparer.Equals(key(before[i]), key(after[i]))) return DiffByIdentity(before, after, key, same);
            var changes = new ChangesV2<T, TKey>();
            for (int i = 0; i < before.Count; i++) if (!same(before[i], after[i])) changes.Upserts.Add(after[i]);
            for (int i = before.Count; i < after.Count; i++) changes.Upserts.Add(after[i]);
            changes.Append = after.Count > before.Count;
            return changes;
        }
        /// <summary>
        /// General path for shrinking or reordered lists. Identities must be unique on both sides.
        /// Items that are new or differ under same are upserted in their new order, and vanished
        /// identities are deleted. Order stays null and Append is set when survivors keep their
        /// relative order and all new items follow them; otherwise Order lists every identity.
        /// </summary>
        private static ChangesV2<T, TKey> DiffByIdentity<T, TKey>(List<T> before, List<T> after, Func<T, TKey> key, Func<T, T, bool> same)
        {
            var previous = new Dictionary<TKey, T>(before.Count);
            foreach (T value in before) if (!previous.TryAdd(key(value), value)) throw new InvalidDataException("Duplicate delta identity.");
            var current = new HashSet<TKey>(after.Count);
            var changes = new ChangesV2<T, TKey>();
            bool sameOrder = before.Count == after.Count;
            int position = 0;
            foreach (T value in after)
            {
                TKey identity = key(value);
                if (!current.Add(identity)) throw new InvalidDataException("Duplicate delta identity.");
                if (sameOrder && !EqualityComparer<TKey>.Default.Equals(key(before[position]), identity)) sameOrder = false;
                if (!previous.TryGetValue(identity, out T old) || !same(old, value)) changes.Upserts.Add(value);
                ++position;
            }
            foreach (T value in before) if (!current.Contains(key(value))) changes.Deletes.Add(key(value));
            if (sameOrder) return changes;
            // Example: [A, B, C] to [A, C, D] deletes B; A and C stay in order at the front and D
            // is new, so Append is set. [A, B] to [B, A] fails this walk at A and records Order
            // [B, A].
            int existing = 0; bool append = true;
            foreach (T value in before)
            {
                if (!current.Contains(key(value))) continue;
                if (!EqualityComparer<TKey>.Default.Equals(key(after[existing]), key(value))) { append = false; break; }
                ++existing;
            }
            for (int i = existing; append && i < after.Count; i++) if (previous.ContainsKey(key(after[i]))) append = false;
            if (append) changes.Append = true;
            else changes.Order = after.Select(key).ToList();
            return changes;
        }
        /// <summary>
        /// Applies a LegacyDeltaFrame to the running snapshot. The delta must start from that
        /// snapshot's revision and move forward; settlements, buildings, pending actions and
        /// arrivals are taken from the delta as they stand.
        /// </summary>
        private static AgentWorldSnapshot ApplyDelta(AgentWorldSnapshot before, Delta delta, long revision)
        {
            if (delta.PreviousRevision != before.SnapshotRevision || revision <= before.SnapshotRevision)
                throw new InvalidDataException("WAL delta source revision is invalid.");
            var snapshot = new AgentWorldSnapshot { SnapshotRevision = revision, SavedHours = delta.SavedHours,
                Settlements = delta.Settlements, Buildings = delta.Buildings,
                PendingWorldActions = delta.PendingWorldActions, MigrationArrivals = delta.MigrationArrivals,
                Residents = Apply(before.Residents, delta.Residents, r => r.Id),
                ActionStates = Apply(before.ActionStates, delta.Actions, a => a.Id),
                CommandReceipts = Apply(before.CommandReceipts, delta.Receipts, r => r.CommandId) };
            if (delta.Scheduler != null)
            {
                snapshot.Scheduler = new SimulationEventQueueSnapshot { SchemaVersion = delta.Scheduler.SchemaVersion,
                    LastRevision = delta.Scheduler.LastRevision, SimulationTimeHours = delta.Scheduler.SimulationTimeHours,
                    Events = Apply(before.Scheduler?.Events ?? new List<SimulationEventSnapshot>(), delta.Scheduler.Events, e => e.Id) };
            }
            return snapshot;
        }
        /// <summary>
        /// Same checks as ApplyDelta for a ComponentDelta, with settlements and buildings rebuilt
        /// from their changes. A null Scheduler in the delta leaves the result without a scheduler,
        /// matching a snapshot whose scheduler was null.
        /// </summary>
        private static AgentWorldSnapshot ApplyDeltaV2(AgentWorldSnapshot before, ComponentDelta delta, long revision)
        {
            if (delta.PreviousRevision != before.SnapshotRevision || revision <= before.SnapshotRevision)
                throw new InvalidDataException("WAL delta source revision is invalid.");
            var snapshot = new AgentWorldSnapshot { SnapshotRevision = revision, SavedHours = delta.SavedHours,
                Settlements = Apply(before.Settlements, delta.Settlements, s => s.Id),
                Buildings = Apply(before.Buildings, delta.Buildings, b => b.Id),
                PendingWorldActions = delta.PendingWorldActions, MigrationArrivals = delta.MigrationArrivals,
                Residents = Apply(before.Residents, delta.Residents, r => r.Id),
                ActionStates = Apply(before.ActionStates, delta.Actions, a => a.Id),
                CommandReceipts = Apply(before.CommandReceipts, delta.Receipts, r => r.CommandId) };
            if (delta.Scheduler != null)
            {
                snapshot.Scheduler = new SimulationEventQueueSnapshot { SchemaVersion = delta.Scheduler.SchemaVersion,
                    LastRevision = delta.Scheduler.LastRevision, SimulationTimeHours = delta.Scheduler.SimulationTimeHours,
                    Events = Apply(before.Scheduler?.Events ?? new List<SimulationEventSnapshot>(), delta.Scheduler.Events, e => e.Id) };
            }
            return snapshot;
        }
        private static List<T> Apply<T, TKey>(List<T> before, Changes<T, TKey> changes, Func<T, TKey> key)
        {
            if (changes == null) throw new InvalidDataException("Incomplete WAL changes.");
            return Apply(before, changes.Order, false, changes.Deletes, changes.Upserts, key);
        }
        /// <summary>
        /// Both wrappers reject a missing change set; the legacy form never uses Append.
        /// </summary>
        private static List<T> Apply<T, TKey>(List<T> before, ChangesV2<T, TKey> changes, Func<T, TKey> key)
        {
            if (changes == null) throw new InvalidDataException("Incomplete WAL changes.");
            return Apply(before, changes.Order, changes.Append, changes.Deletes, changes.Upserts, key);
        }
        /// <summary>
        /// Rebuilds a keyed list from the previous list and a change set, checking that every
        /// identity is non-null and used once: deletes must name existing identities, and upserts
        /// may not repeat or touch deleted ones. With Order null the previous order is kept and, in
        /// append mode, new items follow it; with Order set, the result follows Order, which must
        /// name every remaining identity exactly once.
        /// </summary>
        private static List<T> Apply<T, TKey>(List<T> before, List<TKey> order, bool append, List<TKey> deletes, List<T> upserts, Func<T, TKey> key)
        {
            // Append and Order describe different layouts, so a change set carrying both is
            // rejected.
            if (deletes == null || upserts == null || (append && order != null)) throw new InvalidDataException("Incomplete WAL changes.");
            if (before == null) throw new InvalidDataException("Missing WAL source entity list.");
            var byIdentity = new Dictionary<TKey, T>(before.Count);
            foreach (T value in before)
                if (value == null || !byIdentity.TryAdd(key(value), value)) throw new InvalidDataException("Invalid WAL source identity.");
            var removed = new HashSet<TKey>();
            foreach (TKey identity in deletes)
            {
                if (identity == null || !removed.Add(identity) || !byIdentity.Remove(identity))
                    throw new InvalidDataException("Invalid WAL delete.");
            }
            var changed = new HashSet<TKey>();
            var appended = new List<T>();
            foreach (T value in upserts)
            {
                if (value == null) throw new InvalidDataException("Null WAL upsert.");
                TKey identity = key(value);
                if (identity == null || !changed.Add(identity) || removed.Contains(identity))
                    throw new InvalidDataException("Invalid WAL upsert.");
                bool existing = byIdentity.ContainsKey(identity);
                // Without Order, a new identity is allowed only in append mode, and once one new
                // identity is seen every later upsert must be new too, matching how Diff and
                // DiffByIdentity list changed items before new ones.
                if (order == null && !existing)
                {
                    if (!append) throw new InvalidDataException("WAL unchanged order cannot introduce an identity.");
                    appended.Add(value);
                }
                else if (append && appended.Count > 0) throw new InvalidDataException("WAL append must list existing identities before new identities.");
                byIdentity[identity] = value;
            }
            // Append must change the identity set, and the plain unchanged-order form may not
            // delete. Example: before [A, B, C], deletes [B] and upserts [D] with Append give [A,
            // C, D].
            if (order == null)
            {
                if (append ? (deletes.Count == 0 && appended.Count == 0)
                        : deletes.Count != 0)
                    throw new InvalidDataException(append ? "WAL append changes no identity." : "WAL unchanged order cannot delete an identity.");
                var unchanged = new List<T>(before.Count - deletes.Count + appended.Count);
                foreach (T value in before) if (!removed.Contains(key(value))) unchanged.Add(byIdentity[key(value)]);
                unchanged.AddRange(appended);
                return unchanged;
            }
            var result = new List<T>(order.Count);
            var used = new HashSet<TKey>();
            foreach (TKey identity in order)
            {
                if (identity == null || !used.Add(identity) || !byIdentity.TryGetValue(identity, out T value))
                    throw new InvalidDataException("Invalid WAL order.");
                result.Add(value);
            }
            // An Order naming fewer identities than remain after deletes and upserts throws, so
            // nothing can be dropped silently.
            if (used.Count != byIdentity.Count) throw new InvalidDataException("Incomplete WAL identity set.");
            return result;
        }
        /// <summary>
        /// Compares every stored field; Equals on the double treats two NaN times as equal, where
        /// == would not.
        /// </summary>
        private static bool SameAction(ResidentActionStateRecord a, ResidentActionStateRecord b)
        { return a.FormatVersion == b.FormatVersion && a.Id == b.Id && a.ResidentId == b.ResidentId && a.CommandId == b.CommandId
            && a.Revision == b.Revision && a.IntentKind == b.IntentKind && a.IntentTarget == b.IntentTarget && a.UnitKey == b.UnitKey
            && a.Phase == b.Phase && a.Payload == b.Payload && a.SimulationTimeHours.Equals(b.SimulationTimeHours); }
        private static bool SameReceipt(WorldCommandReceipt a, WorldCommandReceipt b)
        {
            return a.SameContent(b);
        }
        /// <summary>
        /// Full check for positive revisions, run on every snapshot Stage writes and every snapshot
        /// ReadWal rebuilds: a finite SavedHours, non-null lists with unique non-empty identities,
        /// a state for every resident, history for every arrival and a scheduler that
        /// SimulationEventQueue accepts.
        /// </summary>
        private static void ValidateSnapshot(AgentWorldSnapshot snapshot)
        {
            if (snapshot.SnapshotRevision <= 0 || double.IsNaN(snapshot.SavedHours) || double.IsInfinity(snapshot.SavedHours)) throw new InvalidDataException("Invalid WAL snapshot boundary.");
            ValidateIds(snapshot.Residents, r => r.Id); ValidateIds(snapshot.Settlements, s => s.Id);
            ValidateIds(snapshot.Buildings, b => b.Id); ValidateIds(snapshot.ActionStates, a => a.Id);
            ValidateIds(snapshot.CommandReceipts, r => r.CommandId); ValidateIds(snapshot.PendingWorldActions, p => p.CommandId);
            // Keyed by settlement, so at most one arrival record per settlement is allowed.
            ValidateIds(snapshot.MigrationArrivals, m => m.SettlementId);
            foreach (ResidentRecord resident in snapshot.Residents)
            {
                if (resident.SimulationState == null) throw new InvalidDataException("Missing resident simulation state.");
            }
            ValidateResidentContracts(snapshot);
            foreach (MigrationArrivalRecord arrival in snapshot.MigrationArrivals)
                if (arrival.Hours == null) throw new InvalidDataException("Missing migration history.");
            if (snapshot.Scheduler != null)
            {
                if (snapshot.Scheduler.Events == null) throw new InvalidDataException("Missing scheduler entries.");
                string reason;
                // The event count, but at least 1, is passed as the second argument to
                // TryValidate; its reason text goes into the exception.
                if (!SimulationEventQueue.TryValidate(snapshot.Scheduler, Math.Max(1, snapshot.Scheduler.Events.Count), out reason))
                    throw new InvalidDataException("Invalid WAL scheduler: " + reason);
            }
        }
        /// <summary>
        /// Null lists, null entries, Guid.Empty and repeated identities all throw.
        /// </summary>
        private static void ValidateIds<T>(List<T> entries, Func<T, Guid> id)
        {
            if (entries == null) throw new InvalidDataException("Missing WAL entity list.");
            var seen = new HashSet<Guid>(entries.Count);
            foreach (T entry in entries) if (entry == null || id(entry) == Guid.Empty || !seen.Add(id(entry))) throw new InvalidDataException("Invalid or duplicate WAL entity identity.");
        }
        /// <summary>
        /// Wraps the text feeding JournalJsonReader and checks each character as Json.NET reads it,
        /// rejecting input Json.NET would accept but JSON forbids: leading zeros, numbers like 1.
        /// or .5, single quotes, comments, NaN, Infinity, trailing commas, unescaped control
        /// characters in strings and whitespace other than space, tab, CR and LF. Peek passes
        /// through unchecked since it consumes nothing.
        /// </summary>
        private sealed class StrictJournalTextReader : TextReader
        {
            private readonly TextReader source;
            private bool quoted, escaped;
            private char previous;
            // 0 none, 1 sign, 2-3 integer, 4-5 fraction, 6-8 exponent.
            private int numberState;
            public StrictJournalTextReader(TextReader source) { this.source = source; }
            public override int Peek() { return source.Peek(); }
            /// <summary>
            /// End of input also ends any open number, so text ending in 1e or a lone minus throws.
            /// </summary>
            public override int Read() { int value = source.Read(); if (value < 0) EndNumber(); else Validate((char)value); return value; }
            public override int Read(char[] buffer, int index, int count)
            { int read = source.Read(buffer, index, count); for (int i = index; i < index + read; ++i) Validate(buffer[i]); if (read == 0) EndNumber(); return read; }
            private void Validate(char value)
            {
                // ECMA-404 grammar: no leading zeros, hex, Infinity, NaN, comments, etc.
                if (quoted)
                {
                    if (value < (char)0x20)
                        throw new JsonReaderException("Unescaped control character in journal string.");
                    if (escaped)
                        escaped = false;
                    else if (value == '\\')
                        escaped = true;
                    else if (value == '"')
                        quoted = false;
                    return;
                }
                if (numberState != 0)
                {
                    bool digit = value >= '0' && value <= '9';
                    switch (numberState)
                    {
                        // Example: -12.5e+3 walks states 1, 3, 3, 4, 5, 6, 7, 8; -01 fails at the
                        // 1 because state 2 allows no further digit.
                        case 1: if (!digit) InvalidNumber(); numberState = value == '0' ? 2 : 3; return;
                        case 2:
                        case 3:
                            if (digit) { if (numberState == 2) InvalidNumber(); return; }
                            if (value == '.') { numberState = 4; return; }
                            if (value == 'e' || value == 'E') { numberState = 6; return; }
                            break;
                        case 4:
                        case 7:
                            if (!digit) InvalidNumber(); numberState = numberState == 4 ? 5 : 8; return;
                        case 5:
                            if (digit) return;
                            if (value == 'e' || value == 'E') { numberState = 6; return; }
                            break;
                        case 6:
                            if (value == '+' || value == '-') { numberState = 7; return; }
                            if (!digit) InvalidNumber(); numberState = 8; return;
                        case 8:
                            if (digit) return;
                            break;
                    }
                    // A character that cannot continue the number ends it; it must then be a
                    // delimiter or JSON whitespace, and it is still checked below as ordinary
                    // input, so 1,] fails as a trailing comma.
                    EndNumber();
                    if (value == ',' || value == ']' || value == '}' || Whitespace(value)) { }
                    else InvalidNumber();
                }
                // Outside strings and numbers, characters that can only begin non-JSON syntax
                // throw at once; true, false and null pass through for Json.NET to check.
                if (value == '"') quoted = true;
                else if (value == '\'' || value == '/' || value == '+' || value == '.' || value == 'N' || value == 'I')
                    throw new JsonReaderException("Non-JSON syntax in journal.");
                else if (value == '-' || (value >= '0' && value <= '9')) numberState = value == '-' ? 1 : value == '0' ? 2 : 3;
                else if ((value == '}' || value == ']') && previous == ',') throw new JsonReaderException("Trailing comma in journal.");
                else if (char.IsWhiteSpace(value) && !Whitespace(value)) throw new JsonReaderException("Non-JSON whitespace in journal.");
                // previous skips whitespace, so a comma followed by spaces and then a closing
                // bracket still counts as a trailing comma.
                if (!Whitespace(value)) previous = value;
            }
            /// <summary>
            /// States 1, 4, 6 and 7 are waiting for a digit, so a number stopping there is
            /// incomplete.
            /// </summary>
            private void EndNumber()
            {
                if (numberState == 1 || numberState == 4 || numberState == 6 || numberState == 7) InvalidNumber();
                numberState = 0;
            }
            private static bool Whitespace(char value)
            { return value == ' ' || value == '\t' || value == '\r' || value == '\n'; }
            private static void InvalidNumber() { throw new JsonReaderException("Invalid JSON number in journal."); }
        }
        /// <summary>
        /// Makes every member appear in the JSON: non-nullable value types must be present and not
        /// null, all others must be present but may be null. WorkCreditSeconds on
        /// ResidentSimulationState is the one member allowed to be missing.
        /// </summary>
        private sealed class RequiredWalContracts : Newtonsoft.Json.Serialization.DefaultContractResolver
        {
            protected override System.Collections.Generic.IList<Newtonsoft.Json.Serialization.JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                System.Collections.Generic.IList<Newtonsoft.Json.Serialization.JsonProperty> properties = base.CreateProperties(type, memberSerialization);
                foreach (var property in properties)
                    property.Required = property.PropertyType.IsValueType && Nullable.GetUnderlyingType(property.PropertyType) == null
                        ? Required.Always : Required.AllowNull;
                foreach (var property in properties)
                    if (type == typeof(ResidentSimulationState) && property.UnderlyingName == "WorkCreditSeconds")
                        property.Required = Required.Default;
                return properties;
            }
        }
        /// <summary>
        /// Shape of the JSON journal used for revision-zero snapshots and read back by ReadLegacy;
        /// WAL reads also return it to carry the seed and snapshot.
        /// </summary>
        private sealed class Journal
        {
            [JsonProperty(Required = Required.Always), JsonConverter(typeof(HeaderIntegerConverter))]
            public int Version;
            [JsonProperty(Required = Required.Always), JsonConverter(typeof(HeaderIntegerConverter))]
            public int WorldSeed;
            [JsonProperty(Required = Required.Always)]
            public AgentWorldSnapshot Snapshot = new AgentWorldSnapshot();
        }
        /// <summary>
        /// Read-only converter for the JSON journal header: a non-integer token, a number the
        /// reader does not hold as a long, or a value outside the 32-bit range throws instead of
        /// being converted.
        /// </summary>
        private sealed class HeaderIntegerConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType)
            { return objectType == typeof(int); }
            public override bool CanWrite { get { return false; } }
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            { throw new NotSupportedException(); }
            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                if (reader.TokenType != JsonToken.Integer || !(reader.Value is long)) throw new JsonSerializationException("Journal header requires a 32-bit JSON integer.");
                long value = (long)reader.Value;
                if (value < int.MinValue || value > int.MaxValue) throw new JsonSerializationException("Journal header requires a 32-bit JSON integer.");
                return (int)value;
            }
        }
        /// <summary>
        /// Read-only; on WAL reads, members of these four types must be JSON integers and
        /// conversion is checked, so 300 read into a byte throws OverflowException rather than
        /// wrapping.
        /// </summary>
        private sealed class WalIntegerConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType) { return objectType == typeof(int) || objectType == typeof(long) || objectType == typeof(uint) || objectType == typeof(byte); }
            public override bool CanWrite { get { return false; } }
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) { throw new NotSupportedException(); }
            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                if (reader.TokenType != JsonToken.Integer || !(reader.Value is long)) throw new JsonSerializationException("WAL requires a JSON integer.");
                long value = (long)reader.Value;
                if (objectType == typeof(long)) return value; if (objectType == typeof(int)) return checked((int)value); if (objectType == typeof(uint)) return checked((uint)value); return checked((byte)value);
            }
        }
        /// <summary>
        /// Json.NET reader for journal payloads: rejects repeated property names within one object,
        /// ignoring case, non-string property names, NaN or Infinity values, constructors, comments
        /// and undefined, and throws when input ends after the root value started but before it
        /// closed.
        /// </summary>
        private sealed class JournalJsonReader : JsonTextReader
        {
            private bool started, complete;
            private readonly Dictionary<int, HashSet<string>> properties = new Dictionary<int, HashSet<string>>();
            public JournalJsonReader(TextReader reader) : base(new StrictJournalTextReader(reader)) { }
            public override bool Read()
            {
                if (!base.Read())
                {
                    if (started && !complete) throw new JsonReaderException("Truncated journal JSON.");
                    return false;
                }
                switch (TokenType)
                {
                    case JsonToken.StartObject:
                        // A fresh name set per object, keyed by the depth its property names will
                        // have; a sibling object at the same depth replaces the set of the one
                        // before.
                        properties[Depth + 1] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        if (Depth == 0) started = true; break;
                    case JsonToken.StartArray:
                        if (Depth == 0) started = true; break;
                    case JsonToken.EndObject:
                    case JsonToken.EndArray:
                        if (Depth == 0) complete = true; break;
                    case JsonToken.PropertyName:
                        if (QuoteChar != '"') throw new JsonReaderException("Journal properties must be JSON strings.");
                        if (!properties[Depth].Add((string)Value)) throw new JsonReaderException("Duplicate journal property.");
                        break;
                    case JsonToken.Float:
                        if (Value is double checkedDouble && (double.IsNaN(checkedDouble) || double.IsInfinity(checkedDouble)))
                            throw new JsonReaderException("Non-JSON numeric literal in journal.");
                        break;
                    case JsonToken.StartConstructor:
                    case JsonToken.Comment:
                    case JsonToken.Undefined:
                        throw new JsonReaderException("Non-JSON content in journal.");
                }
                return true;
            }
        }
        /// <summary>
        /// Read-only window over the next length bytes of another stream from its current position;
        /// reads stop at the window's end, and disposing it leaves the wrapped stream open.
        /// </summary>
        private sealed class SegmentStream : Stream
        {
            private readonly Stream innerStream;
            private long remaining;
            public SegmentStream(Stream stream, long length) { innerStream = stream; remaining = length; }
            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            /// <summary>
            /// When the window is used up, count becomes 0 and the wrapped stream returns 0, which
            /// readers take as end of input.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count)
            { int read = innerStream.Read(buffer, offset, (int)Math.Min(count, remaining));
                remaining -= read; return read; }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
            public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
        }
        private void ThrowIfDisposed()
        { if (disposed) throw new ObjectDisposedException("JournaledSettlementStore"); }
        /// <summary>
        /// Returns null when no journal exists, otherwise the parsed journal in either format;
        /// reading a WAL also resets this instance's frame bookkeeping.
        /// </summary>
        private Journal Read()
        {
            if (!File.Exists(path)) return null;
            // The JSON journal written by Write starts with an object brace, not the WAL magic's
            // first byte, so one byte is enough to choose the reader.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                if (stream.ReadByte() == WalMagic[0]) return ReadWal();
            return ReadLegacy();
        }
        /// <summary>
        /// Reads the revision-zero JSON journal. It uses Json.NET's default serializer, which picks
        /// up any global default settings, behind the strict readers; the world seed is checked by
        /// the callers, not here.
        /// </summary>
        private Journal ReadLegacy()
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var text = new StreamReader(stream, new UTF8Encoding(false, true)))
            using (var json = new JournalJsonReader(text))
            {
                var serializer = JsonSerializer.CreateDefault();
                serializer.CheckAdditionalContent = true;
                Journal journal;
                using (Performance?.Measure(SimulationStage.JournalSerialization)) journal = serializer.Deserialize<Journal>(json);
                // Format version, presence of a snapshot and a non-negative revision are checked;
                // the version shown in the message is null when nothing was parsed.
                if (journal == null || journal.Version != FormatVersion
                    || journal.Snapshot == null || journal.Snapshot.SnapshotRevision < 0)
                    throw new InvalidDataException(string.Format(
                        "Journal {0} is unreadable (format {1}); move it away after checking.",
                        path, journal == null ? (int?)null : journal.Version));
                // Only format versions are checked, the same light check Stage applies to revision
                // zero.
                using (Performance?.Measure(SimulationStage.JournalValidation)) ValidateResidentContracts(journal.Snapshot);
                return journal;
            }
        }
        /// <summary>
        /// Writes the JSON journal to the shared temporary path, flushes it to disk and swaps it
        /// in, replacing a WAL or an older JSON journal in one step.
        /// </summary>
        private void Write(Journal journal)
        {
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            string tempFile = path + ".tmp";
            using (var stream = new FileStream(tempFile, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var textWriter = new StreamWriter(stream, new UTF8Encoding(false)))
            using (var json = new JsonTextWriter(textWriter) { CloseOutput = false })
            {
                using (Performance?.Measure(SimulationStage.JournalEncoding))
                    JsonSerializer.CreateDefault().Serialize(json, journal);
                using (Performance?.Measure(SimulationStage.JournalFlush)) { json.Flush(); textWriter.Flush(); stream.Flush(true); }
            }
            if (File.Exists(path)) File.Replace(tempFile, path, null);
            else File.Move(tempFile, path);
        }
    }
}
