/*
 * Fetches item asset metadata from the server and publishes it to the preview resolver under
 * "item-models". RequestIfNeeded sends one request, Receive feeds the reply payloads into a shared
 * assembler until it reports a final result, and ResetSession clears everything for a new session.
 * All three take the same lock, so the flags and the assembler always change together.
 */
using System;
using System.Net.Sockets;
using forever.Networking.Assets;
using forever.Networking.NetworkPacket;
using forever.UnityLogger;

/// <summary>
/// Loads the complete original BigClient asset metadata once for item/equipment rendering.
/// The dataset is client-local and never saved or returned to the server.
/// </summary>
public static class ItemAssetMetadataClient
{
    private static readonly object gate = new object();
    private static readonly ItemAssetMetadataAssembler assembler = new ItemAssetMetadataAssembler();
    private static bool requested;
    private static bool complete;
    private static DateTime requestedAt = DateTime.MinValue;

    public static void RequestIfNeeded()
    {
        lock (gate)
        {
            DateTime now = DateTime.UtcNow;
            // Sends only with a live connection and a local character, and only while no catalog
            // is complete. A pending request blocks resends until TransferTimeout passes, and any
            // two requests are at least 10 seconds apart, even after a failed send. Because
            // requestedAt starts at MinValue, the first call passes the time checks.
            if (!GameClient.IsConnected || GameClient.NetworkClient == null
                || string.IsNullOrEmpty(NetEntityUpdateHandler.LocalCharacterId)
                || complete || (requested
                    && now - requestedAt < ItemAssetMetadataProtocol.TransferTimeout)
                || now - requestedAt < TimeSpan.FromSeconds(10)) return;
            // Clearing the assembler first drops chunks left over from any earlier, timed-out
            // transfer.
            assembler.Reset();
            requestedAt = now;
            requested = true;
            try
            {
                GameClient.NetworkClient.Send(new NetworkPacket
                {
                    PacketType = (byte)PacketType.AssetMetadataRequest,
                    PacketData = ItemAssetMetadataProtocol.EncodeRequest(),
                    Flags = 1
                });
            }
            catch (System.Exception failure) when (
                failure is System.IO.IOException
                || failure is SocketException
                || failure is ObjectDisposedException
                || failure is System.InvalidOperationException)
            {
                // Clearing requested makes Receive ignore stray payloads, while requestedAt stays
                // set, so the next attempt still waits 10 seconds.
                requested = false;
                UnityLogger.Warn("[ItemAssetMetadata] request send failed: " + failure.Message);
            }
        }
    }

    public static void Receive(byte[] payload)
    {
        lock (gate)
        {
            if (!requested || !GameClient.IsConnected) return;
            ItemAssetMetadataResult result = assembler.Accept(payload, DateTime.UtcNow);
            // Chunks of a stale transfer are ignored without ending the current request.
            if (result.Status == ItemAssetMetadataStatus.WaitingForMore
                || result.Reason == "stale_transfer") return;
            requested = false;
            if (result.Status == ItemAssetMetadataStatus.Complete && result.Assets != null)
            {
                AssetPreviewResolver.ReplaceCatalog("item-models", result.Assets.Assets);
                complete = true;
                UnityLogger.Info("[ItemAssetMetadata] authoritative catalog complete: "
                    + result.Assets.Assets.Count + " original BC assets.");
            }
            else
            {
                // Never render a partially received catalog.
                AssetPreviewResolver.ReplaceCatalog("item-models", new NetAssetData[0]);
                // A Complete status with null assets is logged as malformed_content, and any other
                // failure logs the assembler's reason.
                UnityLogger.Warn("[ItemAssetMetadata] transfer=" + result.TransferId
                    + ";validation_failed=" + (result.Status == ItemAssetMetadataStatus.Complete
                        ? "malformed_content" : result.Reason));
            }
        }
    }

    public static void ResetSession()
    {
        lock (gate)
        {
            assembler.Reset(); requested = complete = false;
            // Resetting to MinValue removes the 10-second spacing, so the next session can request
            // at once.
            requestedAt = DateTime.MinValue;
            AssetPreviewResolver.ReplaceCatalog("item-models", new NetAssetData[0]);
        }
    }
}
