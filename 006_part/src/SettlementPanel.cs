using System;
using System.Collections.Generic;
using forever.Goap.Protocol;
using forever.UnityLogger;
using UnityEngine;

/// <summary>
/// The settlement actions of the interaction menu: at a campfire, found a settlement, feed its fire
/// or ask for its status; at an NPC, recruit them. They go to the server as "/settlement" chat
/// commands, and its keyed replies come back in the chat. None is ever a default action, since each
/// one changes or costs something.
/// </summary>
public static class SettlementPanel
{
    private const string CampfireAsset = "designer_campfire";
    /// <summary>
    /// A repeat of one action on one target within this time is the same request (a double click
    /// or a retry), so the server carries it out once.
    /// </summary>
    private const float RepeatSeconds = 5f;
    private static readonly string[] CampfireActions = { "found_settlement", "settlement_fuel", "settlement_status" };
    /// <summary>Request per "action:target" key; written by the menu, ended by replies from the network thread.</summary>
    private static readonly Dictionary<string, (Guid Id, float At)> requests = new Dictionary<string, (Guid Id, float At)>(StringComparer.Ordinal);

    public static void AddActions(TargetingOverlay.Focus focus, List<string> actions)
    {
        if (focus.Kind == TargetingOverlay.FocusKind.Entity && focus.Entity != null && focus.Entity.AssetKey == CampfireAsset)
            actions.AddRange(CampfireActions);
        else if (focus.Kind == TargetingOverlay.FocusKind.Npc && focus.Npc != null && !focus.Npc.IsPlayer)
            actions.Add("recruit");
    }

    public static bool IsExplicitOnly(string action) => action == "recruit" || Array.IndexOf(CampfireActions, action) >= 0;

    /// <summary>The request id last sent for a key such as "found:&lt;campfire&gt;", or "" if none.</summary>
    public static string AutomationRequestId(string key)
    {
        lock (requests) return requests.TryGetValue(key, out var request) ? request.Id.ToString("D") : "";
    }

    /// <summary>A server reply that names a request ends it, so the next click is a new one.</summary>
    public static void Observe(string message)
    {
        if (!ServerReplyKeys.TryParse(message, out _, out var fields) || !fields.TryGetValue("request", out var named)
            || !Guid.TryParse(named, out var id)) return;
        lock (requests)
            foreach (var pair in requests)
                if (pair.Value.Id == id) { requests.Remove(pair.Key); return; }
    }

    /// <summary>Sends a settlement action; false for any other action.</summary>
    public static bool TryExecute(TargetingOverlay.Focus focus, string action)
    {
        string command;
        switch (action)
        {
            case "found_settlement": command = "found " + focus.Entity.Id + " " + Request("found:" + focus.Entity.Id); break;
            case "settlement_fuel": command = "fuel " + focus.Entity.Id + " " + Request("fuel:" + focus.Entity.Id); break;
            // Asking for the status changes nothing, so it needs no request id.
            case "settlement_status": command = "status " + focus.Entity.Id; break;
            case "recruit": command = "recruit " + focus.Npc.Id + " " + Request("recruit:" + focus.Npc.Id); break;
            default: return false;
        }
        UnityLogger.Info("[SettlementPanel] /settlement " + command);
        GameClient.SendChatBroadcast("/settlement " + command);
        return true;
    }

    /// <summary>The key's request id: the running one within RepeatSeconds of its first send, else a new one.</summary>
    private static string Request(string key)
    {
        float now = Time.unscaledTime;
        lock (requests)
        {
            if (!requests.TryGetValue(key, out var request) || now - request.At > RepeatSeconds)
                requests[key] = request = (Guid.NewGuid(), now);
            return request.Id.ToString("D");
        }
    }
}
