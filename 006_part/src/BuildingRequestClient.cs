/*
 * Keeps a durable outbox of building requests for each identity and matches server results against
 * it. Submit writes a request into the BuildingRequestJournal and refuses any different request
 * while a record remains. Each Process call moves results queued by Receive into the journal,
 * resends pending requests every 5 seconds, acknowledges successful results automatically and
 * opens a modal for other terminal results. DrawResultDialog renders that modal until the player
 * acknowledges or defers it. All state is static and tied to one identity scope and generation.
 * When either changes, or storage fails, CloseJournal drops the journal and its per-journal state,
 * and non-forced reopening waits out a 5 second backoff.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Threading;
using forever.Networking.NetworkPacket;
using forever.RuntimeSupport;
using forever.UnityLogger;
using UnityEngine;

public static class BuildingRequestClient
{
    /// <summary>
    /// True when the journal held a non-terminal record at the last Process pass, and also set by a
    /// successful new Submit. CloseJournal resets it to false.
    /// </summary>
    public static bool HasPendingRequest { get; private set; }
    public static bool IsResultDialogOpen => dialogOpen;

    /// <summary>
    /// Returns true only when the request is in the journal and due for an immediate send. A
    /// request whose Id already exists is added again. It is then either resent at once or, if that
    /// record already has a result, surfaced to the player and refused. Any other record in the
    /// journal blocks a new submission.
    /// </summary>
    public static bool Submit(BuildingClientRequest request)
    {
        if (!GameClient.IsConnected || GameClient.NetworkClient == null)
        {
            SimpleChatHandler.AddError(Localization.Ui("building_request_disconnected"));
            return false;
        }
        if (!GoapClientView.BuildingRightsActive)
        {
            SimpleChatHandler.AddError(Localization.Ui("building_request_not_active"));
            return false;
        }
        if (!TryCurrentIdentity(out var identity, out var generation))
        {
            SimpleChatHandler.AddError(Localization.Ui("building_request_character_required"));
            return false;
        }
        if (request == null)
        {
            SimpleChatHandler.AddError(Localization.Ui("building_request_invalid"));
            return false;
        }
        // A value of 0 is treated as unset and stamped with the current UTC ticks; any non-zero
        // value is kept as given.
        if (request.IssuedUtcTicks == 0)
        {
            request.IssuedUtcTicks = DateTime.UtcNow.Ticks;
        }
        byte[] encoded;
        // Encoding happens before the journal is opened, so a malformed request is refused without
        // touching storage.
        try { encoded = request.Encode(); }
        catch (FormatException) { SimpleChatHandler.AddError(Localization.Ui("building_request_invalid")); return false; }
        // With create and force both true, the journal is created for this identity if absent and
        // the 5 second reopen backoff is bypassed.
        if (!EnsureJournal(identity, generation, true, true)) return false;
        try
        {
            IReadOnlyList<BuildingRequestRecord> records = journal.ReadAll();
            foreach (BuildingRequestRecord existing in records)
            {
                if (existing.Id != request.Id) continue;
                // The add goes through the journal even for a known id, so any exception it raises
                // for the repeat is handled by the catches below.
                journal.Add(encoded);
                // A record that already has a result is not resent. It leaves the deferred set so
                // ShowTerminalIfPossible may reopen its dialog, and the caller gets false.
                if (existing.IsTerminal)
                {
                    deferred.Remove(existing.Id);
                    ShowTerminalIfPossible(records);
                    SimpleChatHandler.AddWarning(Localization.Ui("building_request_review_result"));
                    return false;
                }
                // Zero makes the resend due on the next Process pass, since realtimeSinceStartup
                // is never below 0.
                nextRetry[existing.Id] = 0f;
                return true;
            }
            // Any other record, pending or terminal, blocks the new request. Terminal ones are
            // taken out of deferred so their dialog can be shown again instead of staying
            // dismissed.
            if (records.Count > 0)
            {
                foreach (BuildingRequestRecord existing in records)
                {
                    if (existing.IsTerminal)
                    {
                        deferred.Remove(existing.Id);
                    }
                }
                ShowTerminalIfPossible(records);
                WaitHint();
                return false;
            }
            // Only reached with an empty journal, so this path never holds two distinct request
            // ids at once.
            journal.Add(encoded);
            nextRetry[request.Id] = 0f;
            HasPendingRequest = true;
            UnityLogger.Info($"[BuildingRequestClient] submitted request={request.Id:D} action={request.Action} worksite={request.Worksite} building={request.Building:D}");
            return true;
        }
        catch (BuildingRequestCapacityException)
        {
            SimpleChatHandler.AddError(Localization.Ui("building_request_busy"));
            return false;
        }
        catch (InvalidOperationException)
        {
            SimpleChatHandler.AddError(Localization.Ui("building_request_conflict"));
            return false;
        }
        catch (Exception error) when (IsStorageError(error))
        {
            StorageFailed(error);
            return false;
        }
    }

    /// <summary>
    /// Decides whether a building write made outside this outbox may proceed. It returns true only
    /// when no outbox record exists for the current identity. Without a verified identity, it
    /// allows the write only while connected with a session, building rights are inactive and no
    /// identity has been stored in the default journal directory.
    /// </summary>
    public static bool PermitLegacyWrite()
    {
        if (!TryCurrentIdentity(out var identity, out var generation))
        {
            if (!GameClient.IsConnected || GameClient.NetworkClient == null || !GameClient.NetworkClient.HasSession)
            {
                SimpleChatHandler.AddError(Localization.Ui("building_request_disconnected"));
                return false;
            }
            try
            {
                if (!GoapClientView.BuildingRightsActive && !BuildingRequestJournal.HasAnyIdentity(BuildingRequestJournal.DefaultDirectory())) return true;
            }
            catch (Exception error) when (IsStorageError(error))
            {
                StorageFailed(error);
                return false;
            }
            SimpleChatHandler.AddError(Localization.Ui("building_request_character_required"));
            return false;
        }
        // Because create is false, an identity with no journal on disk leaves journal null, and
        // the next line allows the write.
        if (!EnsureJournal(identity, generation, false, true)) return false;
        if (journal == null) return true;
        try
        {
            // Any storage exception from Verify blocks the write through the catch below instead
            // of letting the outbox be read as empty.
            journal.Verify();
            IReadOnlyList<BuildingRequestRecord> records = journal.ReadAll();
            if (records.Count == 0) return true;
            foreach (BuildingRequestRecord record in records)
            {
                if (record.IsTerminal)
                {
                    deferred.Remove(record.Id);
                }
            }
            ShowTerminalIfPossible(records);
            WaitHint();
            return false;
        }
        catch (Exception error) when (IsStorageError(error))
        {
            StorageFailed(error);
            return false;
        }
    }

    /// <summary>
    /// Limits the wait warning to one per 4 seconds of real time. nextWaitHint starts at 0, so the
    /// first call always shows it.
    /// </summary>
    static void WaitHint()
    {
        if (UnityEngine.Time.realtimeSinceStartup < nextWaitHint) return;
        nextWaitHint = UnityEngine.Time.realtimeSinceStartup + 4f;
        SimpleChatHandler.AddWarning(Localization.Ui("building_request_wait_existing"));
    }

    /// <summary>
    /// Only validates and queues a result frame; decoding and journal writes wait for Process. Each
    /// frame is tagged with the scope and generation current at receipt, so Process can drop frames
    /// from an earlier login. Bad lengths and overflow only set flags, and Process turns them into
    /// chat messages.
    /// </summary>
    public static void Receive(byte[] payload)
    {
        if (!ClientLogin.TryGetBuildingIdentity(out var identity, out var generation)) return;
        // Frames shorter than 52 or longer than 180 bytes are dropped and flagged; a 40 byte
        // frame, for example, sets invalidResults and is never queued.
        if (payload == null || payload.Length < 52 || payload.Length > 180)
        {
            Interlocked.Exchange(ref invalidResults, 1);
            return;
        }
        // The counter is raised before enqueueing so concurrent calls cannot together pass 128.
        // When a frame would be the 129th outstanding one, the increment is undone and the frame
        // is flagged as overflow.
        if (Interlocked.Increment(ref queuedResults) > MaxQueuedResults)
        {
            Interlocked.Decrement(ref queuedResults);
            Interlocked.Exchange(ref overflowResults, 1);
            return;
        }
        // The payload is cloned so later reuse of the caller's buffer cannot alter a queued frame.
        results.Enqueue(new Incoming { Payload = (byte[])payload.Clone(), Scope = identity.Scope, Generation = generation });
    }

    /// <summary>
    /// Stores the latest refusal detail for each request id, for the result dialog. Once 64 details
    /// are held, the whole table is cleared rather than one entry evicted, so a new detail can
    /// discard details still waiting to be shown.
    /// </summary>
    public static void ReceiveDetail(byte[] payload)
    {
        if (!ClientLogin.TryGetBuildingIdentity(out _, out _)) return;
        BuildingClientResultDetail detail;
        try { detail = BuildingClientResultDetail.Decode(payload); }
        catch (FormatException) { UnityLogger.Warn("[BuildingRequestClient] ignored malformed result detail"); return; }
        if (details.Count >= MaxDetails) details.Clear();
        details[detail.Id] = detail;
    }

    /// <summary>
    /// Builds refusal text from a detail in three parts: a localized category summary, then a hint
    /// for the blocker or the category, then one line per missing need. A lookup that returns its
    /// own key counts as untranslated and is skipped. Returns an empty string for null or a None
    /// category.
    /// </summary>
    internal static string DescribeDetail(BuildingClientResultDetail detail)
    {
        if (detail == null || detail.Category == BuildingRefusalCategory.None) return "";
        string reasonKey = "building_refusal_" + detail.Category.ToString().ToLowerInvariant();
        string summary = Localization.Ui(reasonKey);
        if (summary == reasonKey) summary = "";
        // Substring(17) strips the 17-character "building_refusal_" prefix; a category lowercased
        // to "x" gives the keys building_refusal_x and building_hint_x.
        string hintKey = detail.Blocker.Length > 0 ? "building_blocker_" + detail.Blocker : "building_hint_" + reasonKey.Substring(17);
        string hint = Localization.Ui(hintKey);
        // The hint follows the summary after ": ", or stands alone when the summary was
        // untranslated.
        if (hint != hintKey) summary = summary.Length == 0 ? hint : summary + ": " + hint;
        foreach (BuildingResultNeed need in detail.Missing)
        {
            string line;
            // A tool need lists every acceptable item, joined by a localized separator. A material
            // need shows a count and only its first item.
            if (need.Tool)
            {
                var names = new List<string>();
                foreach (string item in need.Items) names.Add(Localization.Item(item));
                line = string.Format(CultureInfo.CurrentCulture, Localization.Ui("building_missing_tool"), string.Join(Localization.Ui("building_missing_tool_separator"), names));
            }
            else
            {
                line = string.Format(CultureInfo.CurrentCulture, Localization.Ui("building_missing_material"), need.Count, Localization.Item(need.Items[0]));
            }
            summary = summary.Length == 0 ? line : summary + "\n" + line;
        }
        return summary;
    }

    /// <summary>
    /// Moves queued results into the journal, then shows or auto-confirms terminal records and
    /// resends pending ones. Losing the verified identity closes the journal and discards queued
    /// frames. create follows building rights, so without rights an existing journal is reopened
    /// but none is created. force is false, so reopening respects the storage backoff.
    /// </summary>
    public static void Process()
    {
        if (!TryCurrentIdentity(out var identity, out var generation))
        {
            CloseJournal();
            ClearResults();
            return;
        }
        if (!EnsureJournal(identity, generation, GoapClientView.BuildingRightsActive, false)) return;
        // Exchange reads and clears each flag in one step, so a burst of bad or overflowing frames
        // from Receive yields one message per pass.
        if (Interlocked.Exchange(ref invalidResults, 0) != 0)
        {
            SimpleChatHandler.AddWarning(Localization.Ui("building_request_bad_result"));
        }
        if (Interlocked.Exchange(ref overflowResults, 0) != 0)
        {
            SimpleChatHandler.AddError(Localization.Ui("building_request_result_overflow"));
        }
        // Peeking before dequeueing keeps a frame at the head when storage fails, so a later pass
        // can still handle it.
        while (results.TryPeek(out Incoming incoming))
        {
            // Result frames for an older scope/generation are discarded before touching the active durable queue.
            if (incoming.Generation != generation || incoming.Scope != identity.Scope || journal == null)
            {
                DequeueResult();
                continue;
            }
            BuildingClientResult result;
            try { result = BuildingRequestJournal.DecodeResponse(incoming.Payload); }
            catch (FormatException)
            {
                SimpleChatHandler.AddWarning(Localization.Ui("building_request_bad_result"));
                DequeueResult();
                continue;
            }
            try
            {
                bool wasPending = journal.RecordResult(incoming.Payload);
                // A transport status is evidence to retain, never a terminal the player is allowed to acknowledge.
                if (!wasPending && (!result.Final || BuildingRequestJournal.IsAmbiguousReason(result.Reason)) && ResultIsPending(result.Id))
                {
                    if (!pendingReasons.TryGetValue(result.Id, out var previousReason) || previousReason != result.Reason)
                    {
                        pendingReasons[result.Id] = result.Reason;
                        UnityLogger.Info($"[BuildingRequestClient] pending request={result.Id:D} reason={result.Reason} final={result.Final}");
                        // An interim "ok" is logged but not shown in chat.
                        if (result.Reason != "ok") SimpleChatHandler.AddWarning(Localization.Ui("building_request_pending") + " " + DescribeReason(result.Reason));
                    }
                }
                // A true return ends tracking for that id, so a later interim reason warns again.
                if (wasPending) pendingReasons.Remove(result.Id);
                DequeueResult();
            }
            catch (InvalidOperationException error)
            {
                // Only the journal's result-conflict message gets its own text; any other
                // InvalidOperationException is reported as an unmatched result. In both cases the
                // frame is dropped.
                SimpleChatHandler.AddError(Localization.Ui(error.Message == "building_request_result_conflict" ? "building_request_result_conflict" : "building_request_unmatched_result"));
                DequeueResult();
            }
            catch (Exception error) when (IsStorageError(error))
            {
                StorageFailed(error);
                // Returning leaves the frame queued; the journal is closed and its reopening waits
                // out the backoff.
                return;
            }
        }
        if (journal == null) return;
        try
        {
            IReadOnlyList<BuildingRequestRecord> records = journal.ReadAll();
            // ShowTerminalIfPossible skips confirmed records, so a dialog opened here never
            // targets a record that AutoConfirm then acknowledges.
            ShowTerminalIfPossible(records);
            bool anyPending = false;
            foreach (BuildingRequestRecord record in records)
            {
                if (record.IsTerminal)
                {
                    AutoConfirm(record);
                    continue;
                }
                anyPending = true;
                // A record with no retry entry, such as one restored from disk, is sent at once.
                // After each send the next attempt is due 5 seconds of real time later.
                if (GoapClientView.BuildingRightsActive && (!nextRetry.TryGetValue(record.Id, out float retryAt) || Time.realtimeSinceStartup >= retryAt))
                {
                    // The identity is checked again before every send. The pass stops if it no
                    // longer matches the journal's scope and generation, so a request is never
                    // sent under another login.
                    if (!TryCurrentIdentity(out BuildingRequestIdentity sendIdentity, out long sendGeneration) || sendIdentity.Scope != identity.Scope || sendGeneration != generation) return;
                    // Any storage exception from Verify ends the pass before the send.
                    journal.Verify();
                    nextRetry[record.Id] = Time.realtimeSinceStartup + 5f;
                    try
                    {
                        GameClient.NetworkClient.Send(new NetworkPacket
                        {
                            PacketType = 73,
                            Flags = 1,
                            PacketData = record.RequestBytes
                        });
                    }
                    catch (Exception error) when (error is IOException || error is SocketException || error is ObjectDisposedException || error is InvalidOperationException)
                    {
                        // Transport errors are only logged. The retry time is already set, so the
                        // send is tried again after 5 seconds.
                        UnityLogger.Warn("[BuildingRequestClient] send interrupted: " + error.GetType().Name);
                    }
                }
            }
            // The wait-for-server warning appears once per stretch without building rights and is
            // re-armed when rights return.
            if (anyPending && !GoapClientView.BuildingRightsActive && !inactiveWarning)
            {
                inactiveWarning = true;
                SimpleChatHandler.AddWarning(Localization.Ui("building_request_wait_server"));
            }
            if (GoapClientView.BuildingRightsActive) inactiveWarning = false;
            HasPendingRequest = anyPending;
        }
        catch (Exception error) when (IsStorageError(error))
        {
            StorageFailed(error);
        }
    }

    /// <summary>
    /// A record counts as confirmed only when it is terminal and not conflicted, and its stored
    /// response decodes as final with reason "ok".
    /// </summary>
    static bool IsConfirmed(BuildingRequestRecord record)
    {
        if (!record.IsTerminal || record.IsConflicted) return false;
        BuildingClientResult result = BuildingRequestJournal.DecodeResponse(record.ResponseBytes);
        return result.Final && result.Reason == "ok";
    }

    /// <summary>
    /// Acknowledges a confirmed record without showing the dialog: journal first, then the server
    /// ack, then local cleanup. The request is kept for AutomationAcknowledge in a queue of at most
    /// 16, and the oldest entry is dropped when the queue is full.
    /// </summary>
    static void AutoConfirm(BuildingRequestRecord record)
    {
        if (!IsConfirmed(record)) return;
        BuildingClientRequest request = BuildingClientRequest.Decode(record.RequestBytes);
        journal.Acknowledge(record.Id);
        SendServerAck(record.Id);
        deferred.Remove(record.Id);
        if (dialogId == record.Id) CloseDialog();
        UnityLogger.Info($"[BuildingRequestClient] confirmed request={record.Id:D} action={request.Action} worksite={request.Worksite} building={request.Building:D} reason=ok acknowledged=auto");
        if (autoConfirmed.Count >= MaxAutoConfirmed) autoConfirmed.Dequeue();
        autoConfirmed.Enqueue((request, "ok"));
    }

    /// <summary>
    /// Draws the IMGUI result dialog and returns true while it is shown. It closes the dialog and
    /// returns false when its record is gone or not terminal. With no dialog open, a translucent
    /// running label is drawn during Repaint while a request is pending.
    /// </summary>
    public static bool DrawResultDialog()
    {
        if (!dialogOpen && HasPendingRequest && journal != null && Event.current.type == EventType.Repaint)
        {
            var style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 12 };
            style.normal.textColor = new Color(1f, 1f, 1f, 0.75f);
            GUI.Label(new Rect(Screen.width * 0.5f - 160f, Screen.height - 58, 320f, 20f), Localization.Ui("building_request_running"), style);
        }
        if (!dialogOpen || journal == null) return false;
        try
        {
            BuildingRequestRecord record = null;
            foreach (BuildingRequestRecord candidate in journal.ReadAll())
            {
                if (candidate.Id == dialogId && candidate.IsTerminal)
                {
                    record = candidate;
                    break;
                }
            }
            if (record == null)
            {
                CloseDialog();
                return false;
            }
            BuildingClientResult result = BuildingRequestJournal.DecodeResponse(record.ResponseBytes);
            BuildingClientRequest request = BuildingClientRequest.Decode(record.RequestBytes);
            string actionKey = "building_action_" + request.Action.ToString().ToLowerInvariant();
            string action = Localization.Ui(actionKey);
            if (action == actionKey) action = request.Action.ToString();
            // Width is 460 or the screen width minus 30, whichever is smaller; a 400 pixel wide
            // screen gives a 370 pixel box.
            float width = Mathf.Min(460, Screen.width - 30);
            float height = 220f;
            string outcome = DescribeOutcome(result, record.IsConflicted);
            // Detail text is added only for a final refusal whose stored detail carries the same
            // reason, so a detail from another result is not attached.
            if (!record.IsConflicted && result.Final && result.Reason != "ok" && details.TryGetValue(record.Id, out BuildingClientResultDetail detail) && detail.Reason == result.Reason)
            {
                string description = DescribeDetail(detail);
                if (description.Length > 0)
                {
                    outcome += "\n" + description;
                    // Height grows by 58 plus 18 per missing need; two needs give 220 + 58 + 36 =
                    // 314.
                    height += 58f + 18f * detail.Missing.Count;
                }
            }
            if (UserSettings.Get("ui", "showTargetBounds") == "true") outcome += "\n" + record.Id.ToString("D");
            var rect = new Rect((Screen.width - width) / 2f, (Screen.height - height) / 2f, width, height);
            GUI.Box(rect, Localization.Ui("building_request_result_title"));
            var text = new GUIStyle(GUI.skin.label) { wordWrap = true };
            GUI.Label(new Rect(rect.x + 14f, rect.y + 32f, rect.width - 28f, height - 110f), action + "\n" + outcome, text);
            // Conflicted records get no acknowledge button, only Later, so this dialog never
            // removes them from the journal.
            if (!record.IsConflicted && GUI.Button(new Rect(rect.x + 14f, rect.yMax - 64f, rect.width - 28f, 25f), Localization.Ui("building_request_acknowledge")))
            {
                journal.Acknowledge(record.Id);
                SendServerAck(record.Id);
                details.TryRemove(record.Id, out _);
                CloseDialog();
                ClientInputFocus.ConsumeGameplayFrame();
            }
            if (GUI.Button(new Rect(rect.x + 14f, rect.yMax - 34f, rect.width - 28f, 25f), Localization.Ui("building_request_later")))
            {
                // Later only adds the id to deferred. ShowTerminalIfPossible skips it until
                // Submit, PermitLegacyWrite or CloseJournal removes it from that set.
                deferred.Add(record.Id);
                CloseDialog();
                ClientInputFocus.ConsumeGameplayFrame();
            }
            return true;
        }
        catch (Exception error) when (IsStorageError(error))
        {
            StorageFailed(error);
            return false;
        }
    }

    /// <summary>
    /// A conflict outranks every other state. An ambiguous reason is shown as pending even when the
    /// result is final.
    /// </summary>
    static string DescribeOutcome(BuildingClientResult result, bool conflicted)
    {
        if (conflicted) return Localization.Ui("building_request_result_conflict");
        if (!result.Final || BuildingRequestJournal.IsAmbiguousReason(result.Reason)) return Localization.Ui("building_request_pending");
        return Localization.Ui(result.Reason == "ok" ? "building_request_confirmed" : "building_request_rejected") + "\n" + DescribeReason(result.Reason);
    }

    /// <summary>
    /// Tries the building_result_ key, then the reason itself as a key, and finally falls back to
    /// the raw reason text.
    /// </summary>
    static string DescribeReason(string reason)
    {
        string key = "building_result_" + reason;
        string message = Localization.Ui(key);
        if (message != key) return message;
        string citizen = Localization.Ui(reason);
        return citizen != reason ? citizen : reason;
    }

    /// <summary>
    /// An id missing from the journal counts as not pending.
    /// </summary>
    static bool ResultIsPending(Guid id)
    {
        foreach (BuildingRequestRecord record in journal.ReadAll())
        {
            if (record.Id == id) return !record.IsTerminal;
        }
        return false;
    }

    /// <summary>
    /// Sends an ack for a single id. When disconnected, nothing is sent or kept for later, even
    /// though callers have already acknowledged the record in the journal.
    /// </summary>
    static void SendServerAck(Guid id)
    {
        if (!GameClient.IsConnected || GameClient.NetworkClient == null) return;
        try
        {
            GameClient.NetworkClient.Send(new NetworkPacket { PacketType = 77, Flags = 1, PacketData = BuildingClientAck.Encode(new Guid[] { id }) });
        }
        catch (Exception error) when (error is IOException || error is SocketException || error is ObjectDisposedException || error is InvalidOperationException)
        {
            UnityLogger.Warn("[BuildingRequestClient] ack interrupted: " + error.GetType().Name);
        }
    }

    /// <summary>
    /// Clearing currentScope and currentGeneration makes the next EnsureJournal treat any identity
    /// as new. Clearing lastStorageError lets the next storage failure be reported again.
    /// </summary>
    public static void ResetSession()
    {
        CloseJournal();
        ClearResults();
        Interlocked.Exchange(ref invalidResults, 0);
        Interlocked.Exchange(ref overflowResults, 0);
        lastStorageError = null;
        currentScope = null;
        currentGeneration = 0;
    }

    public static void OnBuildUiDestroyed() { CloseDialog(); }

    /// <summary>
    /// Hands automation one finished request per call. Queued auto-confirmations come first.
    /// Otherwise it takes the first terminal, non-conflicted record in journal order and
    /// acknowledges it here, whether its reason was ok or a refusal.
    /// </summary>
    internal static bool AutomationAcknowledge(out BuildingClientRequest request, out string reason)
    {
        request = null;
        reason = null;
        if (autoConfirmed.Count > 0)
        {
            (request, reason) = autoConfirmed.Dequeue();
            return true;
        }
        if (journal == null) return false;
        try
        {
            foreach (BuildingRequestRecord record in journal.ReadAll())
            {
                if (!record.IsTerminal || record.IsConflicted) continue;
                request = BuildingClientRequest.Decode(record.RequestBytes);
                reason = BuildingRequestJournal.DecodeResponse(record.ResponseBytes).Reason;
                journal.Acknowledge(record.Id);
                SendServerAck(record.Id);
                deferred.Remove(record.Id);
                if (dialogId == record.Id) CloseDialog();
                return true;
            }
        }
        catch (Exception error) when (IsStorageError(error))
        {
            StorageFailed(error);
        }
        return false;
    }

    /// <summary>
    /// A storage error returns true rather than reporting an empty outbox.
    /// </summary>
    internal static bool HasOpenRecords
    {
        get
        {
            try { return autoConfirmed.Count > 0 || journal != null && journal.ReadAll().Count > 0; }
            catch (Exception error) when (IsStorageError(error)) { StorageFailed(error); return true; }
        }
    }

    /// <summary>
    /// Succeeds only when the login's building identity matches the live session: the local
    /// character id, the player name (trimmed, case-insensitive), the server host and the port. On
    /// false the outputs carry no meaning, since the login lookup may already have filled them.
    /// </summary>
    internal static bool TryCurrentIdentity(out BuildingRequestIdentity identity, out long generation)
    {
        identity = null;
        generation = 0;
        if (!GameClient.IsConnected || GameClient.NetworkClient == null || !GameClient.NetworkClient.HasSession ||
            !ClientLogin.TryGetBuildingIdentity(out identity, out generation) ||
            !Guid.TryParse(NetEntityUpdateHandler.LocalCharacterId, out Guid character) || character != identity.Character ||
            GameClient.LocalPlayer == null || string.IsNullOrWhiteSpace(GameClient.LocalPlayer.Name) ||
            !string.Equals(GameClient.LocalPlayer.Name.Trim(), identity.Account, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(NetworkingDefaults.ServerHostname.Trim(), identity.Host, StringComparison.OrdinalIgnoreCase) ||
            NetworkingDefaults.ServerPort != identity.Port)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Opens the journal for an identity and resets all per-journal state when the scope or
    /// generation changed. With create false and no stored identity, it returns true but leaves
    /// journal null, which callers treat as an empty outbox. force skips the 5 second reopen
    /// backoff; a failed open leaves the journal closed and sets the backoff.
    /// </summary>
    static bool EnsureJournal(BuildingRequestIdentity identity, long generation, bool create, bool force)
    {
        if (currentScope != identity.Scope || currentGeneration != generation)
        {
            CloseJournal();
            currentScope = identity.Scope;
            currentGeneration = generation;
            nextOpenAttempt = 0f;
            lastStorageError = null;
        }
        if (journal != null) return true;
        if (!force && Time.realtimeSinceStartup < nextOpenAttempt) return false;
        try
        {
            string directory = BuildingRequestJournal.DefaultDirectory();
            if (!create && !BuildingRequestJournal.HasIdentity(directory, identity)) return true;
            journal = new BuildingRequestJournal(directory, identity, MaxDetails);
            nextOpenAttempt = 0f;
            lastStorageError = null;
            IReadOnlyList<BuildingRequestRecord> records = journal.ReadAll();
            foreach (BuildingRequestRecord record in records)
            {
                // warned limits the restored warning to one per pending record until the journal
                // closes.
                if (!record.IsTerminal && warned.Add(record.Id)) SimpleChatHandler.AddWarning(Localization.Ui("building_request_restored"));
            }
            return true;
        }
        catch (BuildingRequestCapacityException)
        {
            SimpleChatHandler.AddError(Localization.Ui("building_request_busy"));
            nextOpenAttempt = Time.realtimeSinceStartup + 5f;
            return false;
        }
        catch (Exception error) when (IsStorageError(error))
        {
            StorageFailed(error);
            return false;
        }
    }

    /// <summary>
    /// Opens the modal for the first terminal record that is neither deferred nor confirmed. It
    /// does so only while no dialog is open and ClickToBuild.Active is set; otherwise the record
    /// waits for a later call.
    /// </summary>
    static void ShowTerminalIfPossible(IReadOnlyList<BuildingRequestRecord> records)
    {
        if (dialogOpen || ClickToBuild.Active == null) return;
        foreach (BuildingRequestRecord record in records)
        {
            // A confirmation is evidence, not a prompt. Only problems and uncertainty interrupt the player.
            if (!record.IsTerminal || deferred.Contains(record.Id) || IsConfirmed(record)) continue;
            // The modal flag and the unlocked, visible cursor are set together so the dialog
            // buttons can be clicked.
            ClientInputFocus.PrepareModalSwitch(true);
            dialogId = record.Id;
            dialogOpen = true;
            ClientInputFocus.BuildingRequestModalOpen = true;
            UnityEngine.Cursor.lockState = CursorLockMode.None;
            UnityEngine.Cursor.visible = true;
            return;
        }
    }

    /// <summary>
    /// Calling this with no dialog open does nothing. Otherwise it clears the modal state and
    /// restores the cursor to Locked, undoing the unlock made when the dialog opened.
    /// </summary>
    static void CloseDialog()
    {
        if (!dialogOpen) return;
        dialogOpen = false;
        ClientInputFocus.BuildingRequestModalOpen = false;
        dialogId = Guid.Empty;
        ClientInputFocus.RestoreCursor(CursorLockMode.Locked, false);
    }

    /// <summary>
    /// Disposes the journal and clears every per-journal collection and flag. Details and queued
    /// result frames survive here; ClearResults clears them instead.
    /// </summary>
    static void CloseJournal()
    {
        CloseDialog();
        journal?.Dispose();
        journal = null;
        nextRetry.Clear();
        warned.Clear();
        deferred.Clear();
        pendingReasons.Clear();
        autoConfirmed.Clear();
        HasPendingRequest = false;
        inactiveWarning = false;
    }

    /// <summary>
    /// Picks the corrupt message for InvalidDataException and the failed message otherwise. It
    /// reports only when the key differs from the last one shown, so repeated failures of one kind
    /// do not flood chat. CloseJournal does not clear lastStorageError, so this suppression lasts
    /// across reopen attempts.
    /// </summary>
    static void StorageFailed(Exception error)
    {
        string key = error is InvalidDataException ? "building_request_storage_corrupt" : "building_request_storage_failed";
        if (lastStorageError != key)
        {
            lastStorageError = key;
            SimpleChatHandler.AddError(Localization.Ui(key));
            UnityLogger.Warn("[BuildingRequestClient] durable outbox unavailable: " + error.GetType().Name);
        }
        CloseJournal();
        nextOpenAttempt = Time.realtimeSinceStartup + 5f;
    }

    /// <summary>
    /// Lists the exception types treated as a broken outbox; each of them closes the journal
    /// through StorageFailed. Derived types such as ArgumentNullException also match the is checks.
    /// </summary>
    static bool IsStorageError(Exception error)
    {
        return error is InvalidDataException || error is IOException || error is UnauthorizedAccessException || error is SecurityException ||
            error is CryptographicException || error is NotSupportedException || error is ArgumentException || error is DllNotFoundException ||
            error is EntryPointNotFoundException || error is BadImageFormatException;
    }

    /// <summary>
    /// Both helpers decrement queuedResults once per item actually removed, keeping it equal to the
    /// queue length that Receive checks against 128.
    /// </summary>
    static void DequeueResult() { if (results.TryDequeue(out _)) Interlocked.Decrement(ref queuedResults); }
    static void ClearResults() { while (results.TryDequeue(out _)) Interlocked.Decrement(ref queuedResults); details.Clear(); }

    /// <summary>
    /// Holds a frame together with the scope and generation that were current when Receive got it.
    /// </summary>
    sealed class Incoming
    {
        public byte[] Payload;
        public string Scope;
        public long Generation;
    }

    /// <summary>
    /// Filled by Receive and drained by Process; queuedResults tracks its length.
    /// </summary>
    static readonly ConcurrentQueue<Incoming> results = new();
    /// <summary>
    /// Realtime second at which each pending id may be resent; 0 means on the next pass.
    /// </summary>
    static readonly Dictionary<Guid, float> nextRetry = new();
    static readonly HashSet<Guid> warned = new();
    /// <summary>
    /// Ids the player sent to Later, which ShowTerminalIfPossible skips.
    /// </summary>
    static readonly HashSet<Guid> deferred = new();
    /// <summary>
    /// Last interim reason reported for each id, so the same reason warns only once.
    /// </summary>
    static readonly Dictionary<Guid, string> pendingReasons = new();
    /// <summary>
    /// Refusal details by request id, capped at 64 by clearing the whole table.
    /// </summary>
    static readonly ConcurrentDictionary<Guid, BuildingClientResultDetail> details = new();
    /// <summary>
    /// Auto-confirmed requests waiting for AutomationAcknowledge.
    /// </summary>
    static readonly Queue<(BuildingClientRequest Request, string Outcome)> autoConfirmed = new();
    const int MaxAutoConfirmed = 16;

    /// <summary>
    /// Scope and generation the open journal belongs to; a mismatch in EnsureJournal closes it.
    /// </summary>
    static string currentScope;
    static long currentGeneration;
    static BuildingRequestJournal journal;
    /// <summary>
    /// Realtime second before which a non-forced open is not attempted.
    /// </summary>
    static float nextOpenAttempt;
    static int queuedResults;
    /// <summary>
    /// Set to 1 by Receive and cleared by Process with Interlocked.Exchange.
    /// </summary>
    static int invalidResults;
    static int overflowResults;
    /// <summary>
    /// Key of the last storage message shown, used to suppress repeats.
    /// </summary>
    static string lastStorageError;
    static float nextWaitHint;
    static bool inactiveWarning;
    static bool dialogOpen;
    static Guid dialogId;
    const int MaxQueuedResults = 128;
    const int MaxDetails = 64;
}
