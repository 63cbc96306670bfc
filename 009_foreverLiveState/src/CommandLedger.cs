namespace forever.LiveState;

using System;
using System.Collections.Generic;
using forever.Terrain;
using Wire = forever.Codec.Wire;

/// <summary>
/// ExpectedSequence is reported with every outcome, so a caller can resynchronise after a stale,
/// gap or duplicate result.
/// </summary>
public readonly struct Admission {
    public Admission(AdmissionKind kind, Receipt? receipt, long expectedSequence) { Kind = kind; Receipt = receipt; ExpectedSequence = expectedSequence; }
    public AdmissionKind Kind { get; }
    public Receipt? Receipt { get; }
    public long ExpectedSequence { get; }
}

/// <summary>Applied idempotency ledger. Pending is transport-only, not stored here.</summary>
public sealed class CommandLedgerSnapshot {
    public List<Receipt> Receipts { get; } = new List<Receipt>();
    public Dictionary<EntityId, long> SessionSequences { get; } = new Dictionary<EntityId, long>();
    /// <summary>Per-command content fingerprint.</summary>
    public Dictionary<CommandId, byte[]> Fingerprints { get; } = new Dictionary<CommandId, byte[]>();
    /// <summary>Per-command issue time in UTC ticks.</summary>
    public Dictionary<CommandId, long> IssuedUtcTicks { get; } = new Dictionary<CommandId, long>();
    /// <summary>Expiry horizon: pruning advances this to the latest pruned issue time (Migration §6).</summary>
    public long ExpiredUpToUtcTicks { get; set; } = -1;
}

/// <summary>Idempotency merge for authority migration: receipts, acceptance fingerprints, and
/// expiry horizons merge; monotonic per-session sequences resume past the covered age (§6).</summary>
public sealed class LedgerMerge {
    /// <summary>
    /// Added keeps the order nodes so undo can unlink each one directly. A null in PriorSequences
    /// means the entity had no sequence before the merge.
    /// </summary>
    internal bool Undone;
    internal readonly List<LinkedListNode<CommandId>> Added = new List<LinkedListNode<CommandId>>();
    internal readonly Dictionary<EntityId, long?> PriorSequences = new Dictionary<EntityId, long?>();
    internal LedgerMerge(long priorHorizon) { PriorHorizon = priorHorizon; }
    internal long PriorHorizon { get; }
    /// <summary>Receipts actually added by this merge (duplicates skipped, Migration §6).</summary>
    public int AddedReceipts => Added.Count;
    /// <summary>Covered final receipts a budgeted merge skipped instead of retaining.</summary>
    public int SkippedCoveredReceipts { get; internal set; }
}

/// <summary>A checkpoint-time ledger reservation that cannot be satisfied by a retained snapshot
/// from another ledger lifetime at the same reconstructed sequence.</summary>
public sealed class LedgerCheckpointCut {
    /// <summary>
    /// Foreign holds receipt object references. Promotion needs ReferenceEquals, so a receipt that
    /// was removed and re-added after capture is a new object and stays unpromoted.
    /// </summary>
    internal readonly CommandLedger Owner;
    internal readonly Dictionary<CommandId, Receipt> Foreign;
    internal LedgerCheckpointCut(CommandLedger owner, EventSequence upTo, ShardId localShard,
        Dictionary<CommandId, Receipt> foreign) { Owner = owner; UpTo = upTo; LocalShard = localShard; Foreign = foreign; }
    public EventSequence UpTo { get; }
    public ShardId LocalShard { get; }
    public int ForeignReceipts => Foreign.Count;
}

/// <summary>An identity binding created under the owning authority lifetime and still request scoped.</summary>
public sealed class LedgerReceiptBinding {
    internal readonly CommandLedger Owner;
    internal readonly Receipt Receipt;
    internal readonly byte[] Fingerprint;
    /// <summary>
    /// This clone is taken at bind time. IsCurrent compares the live receipt with it, so any later
    /// content change voids the binding. Durability is not compared, so promotions keep the binding
    /// valid.
    /// </summary>
    internal readonly Receipt Expected;
    internal LedgerReceiptBinding(CommandLedger owner, Receipt receipt, byte[] fingerprint) {
        Owner = owner; Receipt = receipt; Fingerprint = fingerprint; Expected = receipt.Clone();
    }
    public CommandId CommandId => Expected.CommandId;
}

public sealed class CommandLedger {
    /// <summary>
    /// receipts, fingerprints, issued and order always hold the same command ids, and lookups index
    /// them directly. scopes has entries only for commands admitted here; merged or imported
    /// receipts have none.
    /// </summary>
    private readonly Dictionary<CommandId, Receipt> receipts = new Dictionary<CommandId, Receipt>();
    private readonly LinkedList<CommandId> order = new LinkedList<CommandId>();
    private readonly Dictionary<EntityId, long> sessionSequences = new Dictionary<EntityId, long>();
    private readonly Dictionary<CommandId, byte[]> fingerprints = new Dictionary<CommandId, byte[]>();
    private readonly Dictionary<CommandId, long> issued = new Dictionary<CommandId, long>();
    private readonly Dictionary<CommandId, KeyValuePair<EntityId, EntityId>> scopes =
        new Dictionary<CommandId, KeyValuePair<EntityId, EntityId>>();
    /// <summary>
    /// -1 means nothing has expired. Issue ticks are never negative, so no command counts as
    /// expired until the first prune or merge.
    /// </summary>
    public long ExpiredUpToUtcTicks { get; private set; } = -1;
    public CommandLedger(int retainedCheckpointedReceipts = 100000) {
        if (retainedCheckpointedReceipts < 0) throw new ArgumentOutOfRangeException(nameof(retainedCheckpointedReceipts));
        RetainedCheckpointedReceipts = retainedCheckpointedReceipts;
    }
    public int RetainedCheckpointedReceipts { get; }
    public int Count => receipts.Count;
    /// <summary>
    /// True when the command is at or below the horizon and has no receipt, meaning its record may
    /// have been pruned. Such a command cannot be told apart from a new one.
    /// </summary>
    public bool IsExpired(CommandEnvelope command) =>
        command != null && command.IssuedUtcTicks <= ExpiredUpToUtcTicks && !receipts.ContainsKey(command.CommandId);
    public bool TryGet(CommandId id, out Receipt? receipt) {
        // A clone is returned so callers cannot mutate the stored receipt.
        if (receipts.TryGetValue(id, out Receipt? found)) { receipt = found!.Clone(); return true; }
        receipt = null; return false;
    }
    public AdmissionKind Match(CommandEnvelope command, out Receipt? receipt) {
        if (command == null) throw new ArgumentNullException(nameof(command));
        receipt = null;
        if (!receipts.TryGetValue(command.CommandId, out Receipt? existing)) return AdmissionKind.New;
        if (!CommandBinding.SameFingerprint(fingerprints[command.CommandId], CommandBinding.Fingerprint(command)))
            return AdmissionKind.IdConflict;
        receipt = existing!.Clone(); return AdmissionKind.Duplicate;
    }
    /// <summary>Issue edge only: increments the expected sequence, never a target revision.</summary>
    public long ExpectedSequence(EntityId actor) => sessionSequences.TryGetValue(actor, out long current) ? current + 1 : 1;
    public Admission Admit(CommandEnvelope command) {
        if (command == null) throw new ArgumentNullException(nameof(command));
        AdmissionKind matched = Match(command, out Receipt? existing);
        // Duplicates and id conflicts leave the sequence untouched and record nothing.
        if (matched != AdmissionKind.New) return new Admission(matched, existing, ExpectedSequence(command.Actor));
        long expected = ExpectedSequence(command.Actor);
        // Zero skips session ordering entirely, but the command is still recorded.
        if (command.SessionSequence > 0) {
            if (command.Actor.IsEmpty) throw new ArgumentException("sequenced_command_without_actor", nameof(command));
            // Stale and gap results return before any mutation, so nothing is stored.
            if (command.SessionSequence < expected) return new Admission(AdmissionKind.SequenceStale, null, expected);
            if (command.SessionSequence > expected) return new Admission(AdmissionKind.SequenceGap, null, expected);
            sessionSequences[command.Actor] = command.SessionSequence;
            // The returned value is the next one to send. For example, with 4 stored, admitting 5
            // returns 6.
            expected++;
        }
        // A new receipt starts Accepted, which is open, and Complete may replace it.
        Receipt receipt = Receipt.For(command.CommandId, CommandOutcome.Accepted);
        receipts[command.CommandId] = receipt;
        fingerprints[command.CommandId] = CommandBinding.Fingerprint(command);
        issued[command.CommandId] = command.IssuedUtcTicks;
        scopes[command.CommandId] = new KeyValuePair<EntityId, EntityId>(command.Actor, command.Target);
        order.AddLast(command.CommandId);
        return new Admission(AdmissionKind.New, null, expected);
    }
    /// <summary>
    /// Open receipts are replaced wholesale. A final receipt keeps its outcome, and only its
    /// durability may rise; a different outcome throws.
    /// </summary>
    public void Complete(Receipt receipt) {
        if (receipt == null) throw new ArgumentNullException(nameof(receipt));
        if (!receipts.TryGetValue(receipt.CommandId, out Receipt? existing)) throw new InvalidOperationException("command_not_admitted");
        if (existing!.IsFinal) {
            if (existing.Outcome != receipt.Outcome) throw new InvalidOperationException("final_receipt_immutable");
            if (receipt.Durability > existing.Durability) existing.Durability = receipt.Durability;
            return;
        }
        // Storing a new object voids any binding or checkpoint-cut reservation that holds the old
        // one, since both compare by reference.
        receipts[receipt.CommandId] = receipt.Clone();
    }
    /// <summary>Bind the exact durably-admitted request to its committed transaction result. Returns
    /// null on every mismatch or mutation; no cross-lifetime receipt is forged from equal IDs.</summary>
    public LedgerReceiptBinding? BindExecutedReceipt(CommandEnvelope command, Receipt? transactionReceipt) {
        // An Executed receipt must name an event range starting at 1 or above, with LastEvent not
        // before FirstEvent.
        if (command == null || transactionReceipt == null || transactionReceipt.CommandId != command.CommandId ||
            transactionReceipt.Outcome != CommandOutcome.Executed || transactionReceipt.FirstEvent.Value <= 0 ||
            transactionReceipt.LastEvent < transactionReceipt.FirstEvent ||
            !receipts.TryGetValue(command.CommandId, out Receipt? live) || !SameReceipt(live!, transactionReceipt) ||
            !CommandBinding.SameFingerprint(fingerprints[command.CommandId], CommandBinding.Fingerprint(command))) return null;
        // The binding keeps its own fingerprint copy, independent of the ledger's array.
        return new LedgerReceiptBinding(this, live!, (byte[])fingerprints[command.CommandId].Clone());
    }
    /// <summary>Bind the exact current request to an outcome committed by the transaction journal.
    /// Returns null on every mismatch or post-commit mutation; neither value is fabricated on failure.</summary>
    public LedgerReceiptBinding? BindRejectedReceipt(CommandEnvelope command, Receipt? transactionReceipt) {
        // Rejected and StaleEpoch receipts carry no events and need a non-empty reason key within
        // MaxReasonKeyLength.
        if (command == null || transactionReceipt == null || transactionReceipt.CommandId != command.CommandId ||
            (transactionReceipt.Outcome != CommandOutcome.Rejected && transactionReceipt.Outcome != CommandOutcome.StaleEpoch) ||
            transactionReceipt.FirstEvent.Value != 0 || transactionReceipt.LastEvent.Value != 0 || string.IsNullOrEmpty(transactionReceipt.ReasonKey) ||
            transactionReceipt.ReasonKey.Length > Receipt.MaxReasonKeyLength ||
            !receipts.TryGetValue(command.CommandId, out Receipt? live) || !SameReceipt(live!, transactionReceipt) ||
            !CommandBinding.SameFingerprint(fingerprints[command.CommandId], CommandBinding.Fingerprint(command))) return null;
        return new LedgerReceiptBinding(this, live!, (byte[])fingerprints[command.CommandId].Clone());
    }
    /// <summary>One-way local-journal promotion for an unchanged committed receipt.</summary>
    public bool MarkLocalJournal(LedgerReceiptBinding binding) {
        if (!IsCurrent(binding)) return false;
        Receipt receipt = binding!.Receipt;
        // This only raises durability; a level already above LocalJournal is kept.
        if (receipt.Durability < Durability.LocalJournal) receipt.Durability = Durability.LocalJournal;
        return true;
    }
    /// <summary>A binding is current only for the same retained instance, content, and request tuple.</summary>
    public bool IsCurrent(LedgerReceiptBinding? binding, CommandEnvelope? command = null) =>
        binding != null && ReferenceEquals(binding.Owner, this) &&
        receipts.TryGetValue(binding.Expected.CommandId, out Receipt? live) && ReferenceEquals(live, binding.Receipt) &&
        SameReceipt(live!, binding.Expected) &&
        fingerprints.TryGetValue(binding.Expected.CommandId, out byte[]? recorded) &&
        CommandBinding.SameFingerprint(recorded!, binding.Fingerprint) &&
        (command == null || (command.CommandId == binding.Expected.CommandId &&
            CommandBinding.SameFingerprint(binding.Fingerprint, CommandBinding.Fingerprint(command))));
    private static bool SameReceipt(Receipt a, Receipt b) =>
        a.SchemaVersion == b.SchemaVersion && a.CommandId == b.CommandId && a.Outcome == b.Outcome &&
        string.Equals(a.ReasonKey, b.ReasonKey, StringComparison.Ordinal) && a.Shard == b.Shard &&
        a.Epoch == b.Epoch && a.Revision == b.Revision && a.FirstEvent == b.FirstEvent && a.LastEvent == b.LastEvent;
    /// <summary>
    /// Only Executed receipts with events are promoted. LastEvent 0 means no events. upTo is
    /// inclusive, and durability never lowers.
    /// </summary>
    public int MarkDurable(EventSequence upTo, Durability durability) {
        int changed = 0;
        foreach (Receipt receipt in receipts.Values) {
            if (receipt.Outcome == CommandOutcome.Executed && receipt.Durability < durability &&
                receipt.LastEvent.Value != 0 && receipt.LastEvent.CompareTo(upTo) <= 0) {
                receipt.Durability = durability; changed++;
            }
        }
        return changed;
    }
    /// <summary>Immediately before the event-coverage horizon advances, reserve merge coverage for
    /// committed local receipts. A receipt produced by another authority identity cannot be promoted
    /// by this snapshot; its owning authority supplies its own sequence lifetime proof in a migration.</summary>
    public LedgerCheckpointCut CaptureCheckpointCut(EventSequence upTo, ShardId localShard) {
        // Local-shard receipts are not reserved here; MarkCheckpointDurable checks them against
        // upTo at promotion time. Receipts from other shards are reserved by object reference now.
        var foreign = new Dictionary<CommandId, Receipt>();
        foreach (KeyValuePair<CommandId, Receipt> pair in receipts) {
            Receipt receipt = pair.Value;
            if (receipt.Outcome == CommandOutcome.Executed && receipt.Durability < Durability.Checkpoint &&
                receipt.LastEvent.Value != 0 && receipt.Shard != localShard) foreign.Add(pair.Key, receipt);
        }
        return new LedgerCheckpointCut(this, upTo, localShard, foreign);
    }
    /// <summary>Promote receipts covered either by this authority identity now, or by a cut that was
    /// reserved while the same receipt object was still retained. Return value is the promotion count.</summary>
    public int MarkCheckpointDurable(LedgerCheckpointCut cut) {
        if (cut == null) throw new ArgumentNullException(nameof(cut));
        if (!ReferenceEquals(cut.Owner, this)) throw new ArgumentException("ledger_checkpoint_cut_foreign", nameof(cut));
        int changed = 0;
        foreach (KeyValuePair<CommandId, Receipt> pair in receipts) {
            Receipt receipt = pair.Value;
            if (receipt.Outcome != CommandOutcome.Executed || receipt.Durability >= Durability.Checkpoint || receipt.LastEvent.Value == 0) continue;
            // Local receipts are covered up to upTo inclusive. Other shards' receipts are covered
            // only if this exact object was reserved in the cut.
            bool covered = receipt.Shard == cut.LocalShard
                ? receipt.LastEvent.Value <= cut.UpTo.Value
                : cut.Foreign.TryGetValue(pair.Key, out Receipt? reserved) && ReferenceEquals(reserved, receipt);
            if (!covered) continue;
            receipt.Durability = Durability.Checkpoint; changed++;
        }
        return changed;
    }
    /// <summary>Expire final checkpointed or event-less receipts beyond the retained local bound
    /// (Migration §6). Pinned commands are skipped and kept. Each pruned receipt's issue time folds
    /// into the expiry horizon. Returns removals.</summary>
    public int Prune(Func<CommandId, bool>? isPinned = null) {
        // The walk goes oldest first and stops once Count is at most the bound. Ineligible
        // receipts are passed over, not a stopping point. For example, with bound 100000 and
        // 100003 receipts, it removes the first 3 eligible ones. A bound of 0 prunes every
        // eligible receipt.
        int removed = 0;
        LinkedListNode<CommandId>? node = order.First;
        while (node != null && receipts.Count > RetainedCheckpointedReceipts) {
            LinkedListNode<CommandId>? next = node.Next;
            Receipt receipt = receipts[node.Value];
            if (receipt.IsFinal && (receipt.Durability == Durability.Checkpoint || receipt.LastEvent.Value == 0) &&
                (isPinned == null || !isPinned(node.Value))) {
                // The horizon only moves forward. Issue times need not rise along order, so a kept
                // receipt can sit below the horizon. IsExpired still treats it as known because
                // its receipt exists.
                if (issued[node.Value] > ExpiredUpToUtcTicks) ExpiredUpToUtcTicks = issued[node.Value];
                receipts.Remove(node.Value); fingerprints.Remove(node.Value); issued.Remove(node.Value);
                scopes.Remove(node.Value); order.Remove(node); removed++;
            }
            node = next;
        }
        Removals += removed;
        return removed;
    }
    /// <summary>Monotonic count of receipt removals (bounded pruning and merge undo). An
    /// agreement verifier pairs it with the expiry horizon to attribute a state transition
    /// either to an accepted expiry or to corruption (Migration §12).</summary>
    public long Removals { get; private set; }

    /// <summary>Merge a migration snapshot without winning-creator policy (Migration §6): unknown
    /// receipts add; an existing final receipt is never replaced; acceptance fingerprints must match;
    /// expiry horizons merge by maximum and incoming session sequences are adopted. Returns an exact undo handle.</summary>
    public LedgerMerge MergeMigration(CommandLedgerSnapshot incoming, IEnumerable<EntityId> sessionEntities) =>
        MergeMigration(incoming, sessionEntities, false, null);
    /// <summary>Budgeted merge: when <paramref name="skipCovered"/> is true, final
    /// receipts inside the current horizon that fail the caller's pin predicate are skipped
    /// rather than retained. <paramref name="isPinned"/> must cover every retained receipt
    /// that needs its own record; an unpinned covered receipt is already representable by the
    /// horizon. Sequences and the horizon still merge for every skipped receipt's session and age.</summary>
    public LedgerMerge MergeMigration(CommandLedgerSnapshot incoming, IEnumerable<EntityId> sessionEntities, bool skipCovered, Func<CommandId, bool>? isPinned) {
        if (incoming == null) throw new ArgumentNullException(nameof(incoming));
        if (sessionEntities == null) throw new ArgumentNullException(nameof(sessionEntities));
        // Validate and plan the whole snapshot before changing any ledger member (§6): a rejected
        // merge is indistinguishable from one that never ran. Scratch structures stand in for the
        // add-time checks so a rejected merge allocates no ledger-visible entry.
        Dictionary<CommandId, byte[]>? plannedFingerprints = null;
        var additions = new List<Receipt>();
        int skipped = 0;
        foreach (Receipt incomingReceipt in incoming.Receipts) {
            if (!incoming.Fingerprints.TryGetValue(incomingReceipt.CommandId, out byte[]? snapshotFingerprint) ||
                snapshotFingerprint == null || snapshotFingerprint.Length != 32) throw new InvalidOperationException("ledger_snapshot_fingerprint_missing");
            // The id is checked against both the ledger and earlier entries in this snapshot. With
            // a matching fingerprint it is skipped, and any existing receipt, open or final, is
            // kept as is.
            if (fingerprints.TryGetValue(incomingReceipt.CommandId, out byte[]? existingFingerprint) ||
                (plannedFingerprints != null && plannedFingerprints.TryGetValue(incomingReceipt.CommandId, out existingFingerprint))) {
                if (!CommandBinding.SameFingerprint(existingFingerprint!, snapshotFingerprint))
                    throw new InvalidOperationException("migration_command_collision");
                continue;
            }
            if (!incoming.IssuedUtcTicks.TryGetValue(incomingReceipt.CommandId, out long issueTicks) ||
                issueTicks < 0 || issueTicks > CommandEnvelope.MaxIssuedUtcTicks)
                throw new InvalidOperationException("ledger_snapshot_issued_invalid");
            // Skipping is tested against the pre-merge horizon, which already covers these issue
            // times. Skipped ids are not planned, so a repeat later in the snapshot is evaluated
            // again.
            if (skipCovered && issueTicks <= ExpiredUpToUtcTicks && incomingReceipt.IsFinal &&
                (incomingReceipt.Durability == Durability.Checkpoint || incomingReceipt.LastEvent.Value == 0) &&
                (isPinned == null || !isPinned(incomingReceipt.CommandId))) { skipped++; continue; }
            (plannedFingerprints ??= new Dictionary<CommandId, byte[]>()).Add(incomingReceipt.CommandId, snapshotFingerprint);
            additions.Add(incomingReceipt);
        }
        var prospective = new List<KeyValuePair<EntityId, long>>();
        // Only the listed entities' sequences are taken. Each is adopted as is, even when it is
        // lower than the local value.
        foreach (EntityId entity in sessionEntities) if (incoming.SessionSequences.TryGetValue(entity, out long incomingSequence)) {
            if (incomingSequence < 0) throw new InvalidOperationException("ledger_snapshot_sequence_invalid");
            prospective.Add(new KeyValuePair<EntityId, long>(entity, incomingSequence));
        }
        // The merged horizon is validated here, before any mutation.
        long priorHorizon = Math.Max(ExpiredUpToUtcTicks, incoming.ExpiredUpToUtcTicks);
        if (priorHorizon > CommandEnvelope.MaxIssuedUtcTicks) throw new InvalidOperationException("ledger_snapshot_horizon_invalid");
        var merge = new LedgerMerge(ExpiredUpToUtcTicks) { SkippedCoveredReceipts = skipped };
        foreach (KeyValuePair<EntityId, long> sequence in prospective) {
            // sessionEntities may repeat an entity. Only its first occurrence records the true
            // prior; a later one would record the already-overwritten value.
            if (!merge.PriorSequences.ContainsKey(sequence.Key))
                merge.PriorSequences.Add(sequence.Key, sessionSequences.TryGetValue(sequence.Key, out long current) ? (long?)current : null);
            sessionSequences[sequence.Key] = sequence.Value;
        }
        // Mutation starts only after every check has passed. Merged receipts get no scope entry.
        foreach (Receipt receipt in additions) {
            receipts[receipt.CommandId] = receipt.Clone();
            fingerprints[receipt.CommandId] = (byte[])plannedFingerprints![receipt.CommandId].Clone();
            issued[receipt.CommandId] = incoming.IssuedUtcTicks[receipt.CommandId];
            merge.Added.Add(order.AddLast(receipt.CommandId));
        }
        ExpiredUpToUtcTicks = priorHorizon;
        return merge;
    }
    /// <summary>Restore the exact prior ledger state if a merge's authoritative step failed:
    /// removes only this merge's receipts and restores the observed sequences
    /// and expiry horizon.</summary>
    public void UndoMerge(LedgerMerge merge) {
        if (merge == null) throw new ArgumentNullException(nameof(merge));
        if (merge.Undone) throw new InvalidOperationException("ledger_merge_already_undone");
        merge.Undone = true;
        // This increments once per undo, however many receipts the undo removes.
        Removals++;
        // Removal runs in reverse of addition. scopes.Remove does nothing for merged ids.
        for (int index = merge.Added.Count - 1; index >= 0; index--) {
            LinkedListNode<CommandId> node = merge.Added[index];
            receipts.Remove(node.Value); fingerprints.Remove(node.Value);
            issued.Remove(node.Value); scopes.Remove(node.Value); order.Remove(node);
        }
        foreach (KeyValuePair<EntityId, long?> prior in merge.PriorSequences) {
            // A null prior means the entity had no sequence, so its entry is removed.
            if (prior.Value.HasValue) sessionSequences[prior.Key] = prior.Value!.Value;
            else sessionSequences.Remove(prior.Key);
        }
        ExpiredUpToUtcTicks = merge.PriorHorizon;
    }

    /// <summary>
    /// Receipts are exported in admission order, along with the horizon and every session sequence.
    /// Receipts and fingerprints are copies.
    /// </summary>
    public CommandLedgerSnapshot Export() {
        var snapshot = new CommandLedgerSnapshot();
        foreach (CommandId id in order) { snapshot.Receipts.Add(receipts[id].Clone()); snapshot.Fingerprints[id] = (byte[])fingerprints[id].Clone(); snapshot.IssuedUtcTicks[id] = issued[id]; }
        snapshot.ExpiredUpToUtcTicks = ExpiredUpToUtcTicks;
        foreach (KeyValuePair<EntityId, long> pair in sessionSequences) snapshot.SessionSequences[pair.Key] = pair.Value;
        return snapshot;
    }
    /// <summary>Export only receipts outside the donor's loss-free incremental base
    /// plus every session sequence: the canonical base reconstructs the rest,
    /// and pins plus pruning conventions keep donor receipt expiry and local pruning aligned.</summary>
    public CommandLedgerSnapshot ExportExcept(HashSet<CommandId> known) {
        // known filters receipts only; the horizon and all session sequences are still exported.
        if (known == null) throw new ArgumentNullException(nameof(known));
        var snapshot = new CommandLedgerSnapshot();
        foreach (CommandId id in order) if (!known.Contains(id)) { snapshot.Receipts.Add(receipts[id].Clone()); snapshot.Fingerprints[id] = (byte[])fingerprints[id].Clone(); snapshot.IssuedUtcTicks[id] = issued[id]; }
        snapshot.ExpiredUpToUtcTicks = ExpiredUpToUtcTicks;
        foreach (KeyValuePair<EntityId, long> pair in sessionSequences) snapshot.SessionSequences[pair.Key] = pair.Value;
        return snapshot;
    }

    /// <summary>Export only receipts a scoped acceptance can consume: final
    /// receipts whose actor or target is outside the accepted continuation's actor scope are
    /// omitted and counted, EXCEPT receipts the caller's retained predicate still needs as an
    /// independent record (e.g. pins for commands returned later). Session sequences and the
    /// expiry horizon transfer in full. Receipts with no recorded scope export conservatively.
    /// Scoped acceptance promises no negative idempotency memory for omitted commands (Migration §16).</summary>
    public CommandLedgerSnapshot ExportScoped(Func<EntityId, bool> inScope, Func<CommandId, bool> retained, out int omitted) {
        // A final receipt is omitted only when it has a recorded scope with a non-empty id, every
        // non-empty id is out of scope, and retained does not claim it. For example, an in-scope
        // actor with an out-of-scope target is kept. Open receipts always export, and a null
        // retained claims nothing.
        if (inScope == null) throw new ArgumentNullException(nameof(inScope));
        var snapshot = new CommandLedgerSnapshot();
        omitted = 0;
        foreach (CommandId id in order) {
            Receipt receipt = receipts[id];
            if (receipt.IsFinal && scopes.TryGetValue(id, out KeyValuePair<EntityId, EntityId> scope) &&
                (!scope.Key.IsEmpty || !scope.Value.IsEmpty) &&
                (scope.Key.IsEmpty || !inScope(scope.Key)) && (scope.Value.IsEmpty || !inScope(scope.Value)) &&
                (retained == null || !retained(id))) { omitted++; continue; }
            snapshot.Receipts.Add(receipt.Clone()); snapshot.Fingerprints[id] = (byte[])fingerprints[id].Clone();
            snapshot.IssuedUtcTicks[id] = issued[id];
        }
        snapshot.ExpiredUpToUtcTicks = ExpiredUpToUtcTicks;
        foreach (KeyValuePair<EntityId, long> pair in sessionSequences) snapshot.SessionSequences[pair.Key] = pair.Value;
        return snapshot;
    }
    /// <summary>
    /// Any invalid entry throws, and the partly built ledger is discarded. The retention bound is
    /// not applied until Prune runs. Imported receipts get no scope.
    /// </summary>
    public static CommandLedger Import(CommandLedgerSnapshot snapshot, int retainedCheckpointedReceipts = 100000) {
        if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
        var ledger = new CommandLedger(retainedCheckpointedReceipts);
        foreach (Receipt receipt in snapshot.Receipts) {
            // Repeated ids are rejected here, whereas MergeMigration skips repeats whose
            // fingerprints match.
            if (ledger.receipts.ContainsKey(receipt.CommandId)) throw new InvalidOperationException("ledger_snapshot_duplicate");
            if (!snapshot.Fingerprints.TryGetValue(receipt.CommandId, out byte[]? fingerprint) || fingerprint == null || fingerprint.Length != 32)
                throw new InvalidOperationException("ledger_snapshot_fingerprint_missing");
            ledger.receipts[receipt.CommandId] = receipt.Clone();
            if (!snapshot.IssuedUtcTicks.TryGetValue(receipt.CommandId, out long issueTicks) || issueTicks < 0 || issueTicks > CommandEnvelope.MaxIssuedUtcTicks)
                throw new InvalidOperationException("ledger_snapshot_issued_invalid");
            ledger.fingerprints[receipt.CommandId] = (byte[])fingerprint.Clone();
            ledger.issued[receipt.CommandId] = issueTicks;
            ledger.order.AddLast(receipt.CommandId);
        }
        // -1 is allowed and means nothing has expired.
        if (snapshot.ExpiredUpToUtcTicks < -1 || snapshot.ExpiredUpToUtcTicks > CommandEnvelope.MaxIssuedUtcTicks)
            throw new InvalidOperationException("ledger_snapshot_horizon_invalid");
        ledger.ExpiredUpToUtcTicks = snapshot.ExpiredUpToUtcTicks;
        foreach (KeyValuePair<EntityId, long> pair in snapshot.SessionSequences) {
            if (pair.Value < 0) throw new InvalidOperationException("ledger_snapshot_sequence_invalid");
            ledger.sessionSequences[pair.Key] = pair.Value;
        }
        return ledger;
    }
}
