/*
 * Draws a toggleable, read-only text panel describing the local character and the nearest resident
 * NPC. Update flips IsOpen on the bound key and, while the panel is open, rebuilds the text at
 * most every half second through Describe, which fills one reused StringBuilder. OnGUI only shows
 * the cached string, and only in the Play state. Resident details come from the latest server
 * inspect packet, matched by id and ignored once older than five seconds. Many need and capability
 * lines are printed as not implemented.
 */
using System;
using System.Globalization;
using System.Text;
using forever.Goap.Protocol;
using KinematicCharacterController.Examples;
using UnityEngine;

/// <summary>
/// Visual diagnostics: own state and, separately,
/// state of one nearby resident supplied by a server inspection.
/// </summary>
public sealed class CharacterInfoPanel : MonoBehaviour
{
    /// <summary>
    /// Supplies the position. When it is null, territory, own sites and the nearest resident are
    /// all skipped.
    /// </summary>
    public ExampleCharacterController Character;
    public static KeyCode ToggleKey => KeyBindings.Get("characterInfo");
    public static bool IsOpen { get; private set; }

    private const float RefreshSeconds = .5f;
    private const float InspectStaleSeconds = 5f;
    private const float NpcRadius = 15f;

    private const string Window = "character_info";
    /// <summary>
    /// Unscaled time of the next rebuild. Zeroing it on toggle makes the same Update rebuild at
    /// once.
    /// </summary>
    private float nextRefresh;
    private string text = "";
    private readonly StringBuilder sb = new StringBuilder(1024);
    private Vector2 scroll;

    private void Update()
    {
        KeyCode key = ToggleKey;
        // The toggle is ignored while a keyboard modal is open, the shortcut is unavailable or
        // designer text is being edited.
        if (ClientFunctionKeys.GetKeyDown(key) && !ClientInputFocus.HasKeyboardModal && ClientInputFocus.CanUseShortcut(key) && !DesignerBuildPanel.IsEditingText)
        {
            IsOpen = !IsOpen;
            nextRefresh = 0f;
        }

        // Unscaled time keeps the refresh running when timeScale is 0.
        if (!IsOpen || Time.unscaledTime < nextRefresh) return;
        nextRefresh = Time.unscaledTime + RefreshSeconds;
        text = Describe();
    }

    /// <summary>
    /// Closes the panel whenever the component is disabled, so IsOpen never stays true without it.
    /// </summary>
    private void OnDisable() => IsOpen = false;

    private void OnGUI()
    {
        if (!IsOpen || UnitySceneManager.GameState != ForeverGameState.Play) return;

        float width = Mathf.Min(420f, Screen.width - 24f);
        // Anchored 12 pixels from the right edge and 48 from the top. The height is capped at 560
        // and leaves at least 48 pixels below.
        Rect area = new Rect(Screen.width - width - 12f, 48f, width, Mathf.Min(560f, Screen.height - 96f));
        ClientWindowLayout.MarkArea(Window, area);
        UiTheme.BeginPanel(area);
        GUILayout.Label(L("title"));
        scroll = GUILayout.BeginScrollView(scroll);
        GUILayout.Label(text);
        GUILayout.EndScrollView();
        GUILayout.Label(string.Format(CultureInfo.InvariantCulture, L("hint"), ToggleKey));
        GUILayout.EndArea();
    }

    private string Describe()
    {
        sb.Clear();
        // Null when no character is assigned. Both describe steps check for it.
        Vector3? position = Character != null ? (Vector3?)Character.transform.position : null;

        DescribeOwn(position);
        sb.Append('\n');
        DescribeNearestResident(position);

        return sb.ToString();
    }

    private void DescribeOwn(Vector3? position)
    {
        Heading("own_character");
        Line("name", Known(GameClient.LocalCharacterName));
        Line("character_id", Known(NetEntityUpdateHandler.LocalCharacterId));
        if (position.HasValue)
        {
            SettlementView territory = GoapClientView.TerritoryAt(position.Value);
            Line("territory", territory != null ? Known(territory.Name) : L("no_territory"));
            Line("own_sites", OwnSites(position.Value));
        }
        NotImplemented("settlement_membership");

        Heading("needs");
        foreach (string need in new[] { "need_food", "need_water", "need_sleep", "need_warmth", "need_social" })
            NotImplemented(need);
        DescribeUnimplementedCapabilities();
    }

    private void DescribeNearestResident(Vector3? position)
    {
        Heading("nearest_resident");
        NetEntityUpdateHandler.RemoteEntity npc;
        float distance;
        if (!position.HasValue || !TryNearestResident(position.Value, out npc, out distance))
        {
            // Formats the no_resident text with the 15-metre search radius.
            sb.Append(string.Format(CultureInfo.InvariantCulture, L("no_resident"), NpcRadius)).Append('\n');
            return;
        }

        Line("name", Known(npc.Name));
        // Rounded to whole metres, so 7.6 shows as "8 m".
        Line("distance", distance.ToString("0", CultureInfo.InvariantCulture) + " m");

        ResidentInspect resident;
        if (!TryInspect(npc.Id, out resident))
        {
            sb.Append(L("details_unavailable")).Append('\n');
            return;
        }

        Line("settlement", Known(resident.Settlement));
        Line("job", string.IsNullOrEmpty(resident.JobId) ? L("none") : Localization.Job(resident.JobId));
        Line("activity", resident.Sleeping ? Localization.Ui("sleeps") : Known(Localization.Activity(resident.Activity)));
        // A negative age is left out. Other ages are floored, so 23.9 shows as 23.
        if (resident.EquivalentAgeYears >= 0f)
            Line("age_years", Math.Floor(resident.EquivalentAgeYears).ToString("0", CultureInfo.InvariantCulture));
        if (resident.IsChild) Line("life_stage", Localization.Ui("child"));
        Line("home", resident.HasHome ? L("yes") : L("no"));
        // Shows the partner's name, or the partner id as 32 hex digits without hyphens when the
        // name is blank.
        Line("partner", !resident.HasPartner ? L("none")
            : !string.IsNullOrWhiteSpace(resident.PartnerName) ? resident.PartnerName : resident.PartnerId.ToString("N"));

        Heading("needs");
        Line("need_food", L("hunger") + " " + Pct(resident.Hunger));
        NotImplemented("need_water");
        Line("need_sleep", L("energy") + " " + Pct(resident.Energy) + (resident.Sleeping ? " · " + Localization.Ui("sleeps") : ""));
        NotImplemented("need_warmth");
        NotImplemented("need_social");
        DescribeUnimplementedCapabilities();
    }

    private void DescribeUnimplementedCapabilities()
    {
        Heading("capabilities");
        foreach (string key in new[] { "properties", "theory", "theory_queue", "techniques", "practice", "knowledge_sources", "work_effects" })
            NotImplemented(key);
    }

    /// <summary>
    /// Finished and under-construction sites of our own near the position.
    /// Identified by OwnerId, with OwnerPlayer as the fallback when either
    /// the own character id or the site's owner id is unknown.
    /// </summary>
    private string OwnSites(Vector3 position)
    {
        string own = GameClient.LocalCharacterName;
        Guid ownId;
        // A parse failure leaves ownId as Guid.Empty, which switches matching to the owner name.
        Guid.TryParse(NetEntityUpdateHandler.LocalCharacterId, out ownId);
        int completed = 0, building = 0;
        GoapClientView.TryFindBuilding(position, target =>
        {
            // Matches by id only when both ids are known. Otherwise a site counts as ours when its
            // owner name equals ours, ignoring case, and never when our name is empty.
            bool mine = ownId != Guid.Empty && target.OwnerId != Guid.Empty
                ? target.OwnerId == ownId
                : !string.IsNullOrEmpty(own) && string.Equals(target.OwnerPlayer, own, StringComparison.OrdinalIgnoreCase);
            if (mine) { if (target.Completed) completed++; else building++; }
            return false;   // keep scanning; this only counts
        }, out _);
        return string.Format(CultureInfo.InvariantCulture, L("own_sites_value"), completed, building);
    }

    /// <summary>
    /// Within <see cref="NpcRadius"/> of <paramref name="position"/>, the closest NPC.
    /// </summary>
    private static bool TryNearestResident(Vector3 position, out NetEntityUpdateHandler.RemoteEntity nearest, out float distance)
    {
        nearest = default(NetEntityUpdateHandler.RemoteEntity);
        // Starts at MaxValue so the first NPC within range is taken. Ties keep the earlier NPC,
        // because only strictly closer ones replace it.
        distance = float.MaxValue;
        foreach (NetEntityUpdateHandler.RemoteEntity npc in NetEntityUpdateHandler.Npcs())
        {
            float d = Vector3.Distance(position, npc.Position);
            // A NaN distance is skipped explicitly because it would fail both comparisons.
            if (d > NpcRadius || float.IsNaN(d) || d >= distance) continue;
            nearest = npc;
            distance = d;
        }
        // Returns false when nothing was found, because MaxValue is greater than the radius.
        return distance <= NpcRadius;
    }

    /// <summary>
    /// Matches the cached inspect payload against the remote entity by id — never
    /// by name, which isn't unique. Stale snapshots are rejected.
    /// </summary>
    private static bool TryInspect(string npcId, out ResidentInspect resident)
    {
        resident = null;
        GoapInspectPacket packet = GoapClientView.Inspect;
        Guid wanted;
        if (packet == null || !Guid.TryParse(npcId, out wanted)) return false;
        // A packet received more than five seconds ago is treated as absent.
        if (Time.unscaledTime - GoapClientView.InspectReceivedAt > InspectStaleSeconds) return false;

        foreach (ResidentInspect candidate in packet.Residents)
        {
            if (candidate.Id != wanted) continue;
            resident = candidate;
            return true;
        }
        return false;
    }

    private void Heading(string key) { sb.Append("— ").Append(L(key)).Append(" —\n"); }
    private void Line(string key, string value) { sb.Append(L(key)).Append(": ").Append(value).Append('\n'); }
    private void NotImplemented(string key) { Line(key, L("not_implemented")); }
    private static string Known(string value) { return string.IsNullOrWhiteSpace(value) ? L("unknown") : value; }
    /// <summary>
    /// Clamps to 0..1 before rounding, so 0.456 gives "46%" and 1.3 gives "100%".
    /// </summary>
    private static string Pct(float v) { return (Mathf.RoundToInt(Mathf.Clamp01(v) * 100f).ToString(CultureInfo.InvariantCulture)) + "%"; }
    /// <summary>
    /// Every panel string is looked up under the character_info prefix.
    /// </summary>
    private static string L(string key) { return Localization.Ui("character_info." + key); }
}
