/*
 * Reads and changes per-world player permission records through the BusinessCentralHttp client
 * that each instance owns. LoadAsync reads groups, group grants and player assignments as three
 * paged reads, one after the other, and folds them into one PermissionSnapshot. AssignAsync and
 * RemoveAsync change one player's assignment, keyed by player name. They check the name first,
 * because it is pasted into the resource path. Dispose releases the shared client, so no call may
 * follow it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace forever.Goap.Authority;

/// <summary>Server-owned permission state store. Player names are untrusted and validated before use.</summary>
public sealed class BusinessCentralPermissionStore : System.IDisposable
{
    /// <summary>
    /// Passed as the page size to every paged read in LoadAsync.
    /// </summary>
    private const int PageSize = 500;
    private readonly BusinessCentralHttp http;

    public BusinessCentralPermissionStore(
        BusinessCentralOptions options,
        HttpMessageHandler? handler = null)
    {
        http = new BusinessCentralHttp(options, handler, true);
    }

    /// <summary>Loads the complete current permission snapshot: groups, matrix and assignments.</summary>
    public async Task<PermissionSnapshot> LoadAsync(CancellationToken ct)
    {
        // The three reads run one after the other on the same client, and the snapshot is built
        // only after all have finished.
        List<JObject> groups = await http.GetAllAsync(
            http.WorldPath + "permissionGroups", PageSize, ct).ConfigureAwait(false);
        List<JObject> grants = await http.GetAllAsync(
            http.WorldPath + "groupPermissions", PageSize, ct).ConfigureAwait(false);
        List<JObject> assignments = await http.GetAllAsync(
            http.WorldPath + "playerPermissionGroups", PageSize, ct).ConfigureAwait(false);
        // The first group flagged isDefault wins; if none is flagged, or its code is missing, the
        // default group is null.
        var defaultGroup = groups.FirstOrDefault(g => g.Value<bool?>("isDefault") == true)
            ?.Value<string>("code");
        // Missing codes or names become empty strings in grants and assignments, while known
        // groups drop empty codes entirely.
        return new PermissionSnapshot(
            grants: grants.Select(g => (g.Value<string>("groupCode") ?? "", g.Value<string>("permissionCode") ?? "")),
            assignments: assignments.Select(
                p => (p.Value<string>("playerName") ?? "", p.Value<string>("groupCode") ?? "")),
            defaultGroup: defaultGroup,
            knownGroups: groups.Select(g => g.Value<string>("code") ?? "").Where(g => g.Length > 0));
    }

    /// <summary>Assigns the validated player to exactly one permission group.</summary>
    public async Task AssignAsync(string player, string group, CancellationToken ct)
    {
        // Validation runs before any request, so the name can later sit inside the quoted key
        // literal built by AssignmentPath.
        RequireValidName(player);
        var body = new JObject { ["playerName"] = player, ["groupCode"] = group };
        using (HttpResponseMessage create = await http.SendAsync(
            HttpMethod.Post,
            http.WorldPath + "playerPermissionGroups",
            body,
            ct).ConfigureAwait(false))
        {
            // Only a successful create returns early; any other status disposes this response and
            // falls through to update the existing assignment.
            if (create.IsSuccessStatusCode)
            {
                return;
            }
        }
        // Fall back to PATCH when the create is rejected.
        using HttpResponseMessage patched = await http.SendAsync(
            new HttpMethod("PATCH"),
            AssignmentPath(player),
            new JObject { ["groupCode"] = group },
            ct, 0, true, false, false).ConfigureAwait(false);
        // The PATCH response is handed to ReadResponseAsync, unlike the create response, whose
        // failure is absorbed by the fallback.
        await BusinessCentralHttp.ReadResponseAsync(patched).ConfigureAwait(false);
    }

    /// <summary>Deletes the current group assignment, allowing the default group to apply again.</summary>
    public async Task<bool> RemoveAsync(string player, CancellationToken ct)
    {
        RequireValidName(player);
        using HttpResponseMessage response = await http.SendAsync(
            HttpMethod.Delete, AssignmentPath(player), null, ct, 0, true, false, false)
            .ConfigureAwait(false);
        // A missing assignment gives false without reading the body, so removing an unassigned
        // player is not an error.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return false;
        }
        await BusinessCentralHttp.ReadResponseAsync(response).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// The player name is placed inside single quotes as a key; only names passing
    /// IsValidPlayerName reach this method, so no quote can appear in it.
    /// </summary>
    private string AssignmentPath(string player) =>
        http.WorldPath + "playerPermissionGroups('" + player + "')";

    private static void RequireValidName(string player)
    {
        if (!IsValidPlayerName(player))
        {
            throw new System.ArgumentException("invalid player name", nameof(player));
        }
    }

    /// <summary>Player names are 3 to 24 ASCII letters, digits, underscores or hyphens.</summary>
    public static bool IsValidPlayerName(string name) =>
        name is not null && name.Length >= 3 && name.Length <= 24 && name.All(
            c => c < 128 && (char.IsLetterOrDigit(c) || c == '_' || c == '-'));

    public void Dispose() => http.Dispose();
}
