/*
 * Keeps craft requests in a journal tied to the current login scope and generation, and drives
 * them on Unity's main thread. Submit encodes an intent and journals it only when every existing
 * record already has a terminal result. Receive validates result payloads from the network and
 * queues copies. Process records queued results, publishes each new reason to the crafting panel,
 * acknowledges terminal results to the server once, and resends unfinished requests at most every
 * 2 seconds. Open closes and clears everything when the session, scope or generation changes, and
 * request errors block reopening for 2 seconds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using forever.RuntimeSupport;
using UnityEngine;

/// <summary>
/// Journals craft requests and retransmits them until a terminal result is recorded.
/// </summary>
public static class CraftRequestClient
{
    /// <summary>
    /// Each result is tagged with the scope and generation current at receipt, so Process can drop
    /// results that belong to an earlier login.
    /// </summary>
    static readonly ConcurrentQueue<(string Scope, long Generation, byte[] Payload)> incoming =
        new ConcurrentQueue<(string, long, byte[])>();
    static CraftRequestJournal journal;
    static string scope;
    static long generation;
    static float reopenAt;
    /// <summary>
    /// Holds the earliest unscaled time for the next send of each request; 0 means the next Process
    /// sends it.
    /// </summary>
    static readonly Dictionary<Guid, float> retryAt = new Dictionary<Guid, float>();
    /// <summary>
    /// Holds the last reason published per request, so a repeated reason is not shown twice.
    /// </summary>
    static readonly Dictionary<Guid, string> reported = new Dictionary<Guid, string>();
    /// <summary>
    /// Holds the ids whose result acknowledgement was already sent. Close clears it, so
    /// acknowledgements are sent again after a reopen.
    /// </summary>
    static readonly HashSet<Guid> serverAcknowledged = new HashSet<Guid>();

    /// <summary>
    /// Durably journal a complete craft request and send its first transmission.
    /// Retransmissions reuse the stored bytes until a terminal result is recorded.
    /// </summary>
    public static bool Submit(CraftClientIntent intent)
    {
        if (!Open())
            return false;
        try
        {
            // A missing intent or definition hash goes through Failed, which also closes the
            // journal.
            if (intent == null || string.IsNullOrEmpty(intent.DefinitionHash))
                throw new FormatException("craft_definition_mismatch");
            // The issue time and id are filled in only when the caller left them unset.
            if (intent.IssuedUtcTicks == 0)
                intent.IssuedUtcTicks = CraftClientIntent.IssueTime(DateTime.UtcNow);
            if (intent.Id == Guid.Empty)
                intent.Id = CraftClientIntent.NewId(intent.IssuedUtcTicks);
            var requestBytes = intent.Encode();

            var records = journal.ReadAll();
            // Only one request may be pending at a time. A non-terminal record is scheduled for
            // immediate resend and the new intent is rejected.
            foreach (var record in records)
            {
                if (record.IsConflicted)
                    throw new InvalidOperationException("craft_request_result_conflict");
                if (!record.IsTerminal)
                {
                    retryAt[record.Id] = 0;
                    SimpleChatHandler.AddWarning(Localization.Ui("craft_reason_wait_existing"));
                    return false;
                }
            }
            // This point is reached only when every record is terminal; all of them are
            // acknowledged in the journal before the new request is added.
            foreach (var record in records)
                journal.Acknowledge(record.Id);

            journal.Add(requestBytes);
            // Nothing is sent here; the zero retry time makes the next Process send the first
            // transmission.
            retryAt[intent.Id] = 0;
            return true;
        }
        catch (Exception error) when (IsRequestError(error))
        {
            Failed(error);
            return false;
        }
    }

    /// <summary>
    /// Network-thread ingress is limited to validation and enqueue;
    /// durable storage happens on <see cref="Process"/>.
    /// </summary>
    public static void Receive(byte[] payload)
    {
        if (!ClientLogin.TryGetBuildingIdentity(out var identity, out var generation))
            return;
        // Payloads over 180 bytes, or arriving while 128 results are already queued, are logged
        // and dropped.
        if (payload == null || payload.Length > 180 || incoming.Count >= 128)
        {
            Debug.LogError("[CraftRequestClient] Invalid or excessive result.");
            return;
        }
        // The payload is cloned so the queued bytes do not change if the caller reuses its buffer.
        incoming.Enqueue((identity.Scope, generation, (byte[])payload.Clone()));
    }

    /// <summary>
    /// Drains inter-thread receipts on Unity's main thread and keeps every
    /// unreceipted request durable and subject to bounded retransmission.
    /// </summary>
    public static void Process()
    {
        if (!Open())
            return;
        try
        {
            while (incoming.TryDequeue(out var result))
            {
                if (result.Scope != scope || result.Generation != generation)
                    continue;
                var event_ = CraftClientIntentResult.Decode(result.Payload);
                CraftRequestRecord original = null;
                foreach (var record in journal.ReadAll())
                    if (record.Id == event_.Id)
                    {
                        original = record;
                        break;
                    }
                if (original == null)
                {
                    Debug.LogError("[CraftRequestClient] Unknown result id.");
                    continue;
                }
                // Once a request is terminal, only further final results are recorded.
                if (original.IsTerminal && !event_.Final)
                    continue;
                journal.RecordResult(result.Payload);
                string previousReason;
                // The result is still journaled above, but a reason equal to the last published
                // one is not republished.
                if (reported.TryGetValue(event_.Id, out previousReason) && previousReason == event_.Reason)
                    continue;
                reported[event_.Id] = event_.Reason;
                Publish(CraftClientIntent.Decode(original.RequestBytes), event_.Reason);
            }
            // This second pass publishes terminal results not yet reported in this open session,
            // including those journaled before a reopen cleared the reported map.
            foreach (var record in journal.ReadAll())
            {
                if (record.IsConflicted)
                    throw new InvalidOperationException("craft_request_result_conflict");
                if (record.IsTerminal)
                {
                    if (!reported.ContainsKey(record.Id))
                    {
                        var event_ = CraftClientIntentResult.Decode(record.ResponseBytes);
                        reported[record.Id] = event_.Reason;
                        Publish(CraftClientIntent.Decode(record.RequestBytes), event_.Reason);
                    }
                    if (serverAcknowledged.Add(record.Id))
                        GameClient.NetworkClient.Send(new forever.Networking.NetworkPacket.NetworkPacket
                        {
                            PacketType = forever.Networking.NetworkPacket.NetworkPacketType.BuildingResultAck,
                            PacketData = BuildingClientAck.Encode(new[] { record.Id })
                        });
                    continue;
                }
                float next;
                // Throttles resends. For example, a request sent at 10.0 is not resent before
                // 12.0.
                if (retryAt.TryGetValue(record.Id, out next) && Time.unscaledTime < next)
                    continue;
                GameClient.NetworkClient.Send(new forever.Networking.NetworkPacket.NetworkPacket
                {
                    PacketType = forever.Networking.NetworkPacket.NetworkPacketType.BuildingStructureIntent,
                    PacketData = record.RequestBytes
                });
                retryAt[record.Id] = Time.unscaledTime + 2;
            }
        }
        catch (Exception error) when (IsRequestError(error))
        {
            Failed(error);
        }
    }

    static void Publish(CraftClientIntent intent, string reason)
    {
        CraftingPanel.Receive(new PlayerCraftCatalog
        {
            Action = PlayerCraftAction.Establish,
            Context = intent.Context,
            SiteId = intent.SiteId,
            Reason = reason
        }.Encode(), CraftingPanel.SessionGeneration, generation);
    }
    static bool Open()
    {
        BuildingRequestIdentity identity;
        long nextGeneration;
        if (!GameClient.IsConnected || GameClient.NetworkClient == null ||
            !GameClient.NetworkClient.HasSession || !ClientLogin.TryGetBuildingIdentity(out identity, out nextGeneration))
        {
            Close();
            return false;
        }
        // A new scope or generation closes the old journal and clears any reopen delay.
        if (scope != identity.Scope || generation != nextGeneration)
        {
            Close();
            scope = identity.Scope;
            generation = nextGeneration;
            reopenAt = 0;
        }
        if (journal != null)
            return true;
        // After a failure, reopening waits until the delay set by Failed has passed.
        if (Time.unscaledTime < reopenAt)
            return false;
        try
        {
            journal = new CraftRequestJournal(CraftRequestJournal.DefaultDirectory(), identity, 64);
            return true;
        }
        catch (Exception error) when (IsRequestError(error))
        {
            Failed(error);
            return false;
        }
    }

    /// <summary>
    /// Exceptions of other types are not caught by the callers' filters, so they propagate.
    /// </summary>
    static bool IsRequestError(Exception error)
    {
        return error is IOException || error is UnauthorizedAccessException ||
            error is Win32Exception || error is InvalidOperationException ||
            error is FormatException || error is ArgumentException;
    }

    static void Failed(Exception error)
    {
        Debug.LogError("[CraftRequestClient] " + error.GetType().Name + ": " + error.Message);
        SimpleChatHandler.AddError(Localization.Ui("craft_reason_storage_failed"));
        Close();
        reopenAt = Time.unscaledTime + 2;
    }

    /// <summary>
    /// Disposes the journal and drops all in-memory retry, report and acknowledgement state.
    /// </summary>
    static void Close()
    {
        if (journal != null)
            journal.Dispose();
        journal = null;
        retryAt.Clear();
        reported.Clear();
        serverAcknowledged.Clear();
    }
}
