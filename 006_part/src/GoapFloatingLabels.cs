/*
 * Draws floating text labels over NPC residents and buildings from the latest GOAP inspect packet,
 * using Unity's immediate-mode GUI. On each repaint, OnGUI checks visibility, open modals,
 * permission and packet age. It rebuilds two id lookups only when a new packet object arrives,
 * then projects each matched resident or building to the screen and draws a boxed label with an
 * optional progress bar. The StringBuilder, style and background texture are reused across frames,
 * and the style is built lazily because GUI.skin is only usable inside OnGUI.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using forever.Goap.Protocol;
using forever.Terrain.Unity;
using UnityEngine;

public class GoapFloatingLabels : MonoBehaviour
{
    public bool Visible = true;
    public static KeyCode ToggleKey => KeyBindings.Get("goapLabels");
    /// <summary>
    /// A packet older than StaleSeconds hides every label; MaxDistance both culls labels and sets
    /// how far they fade.
    /// </summary>
    private const float StaleSeconds = 5f, MaxDistance = 60f, ResidentHeight = 2.3f, LabelWidth = 230f;
    private GUIStyle style;
    private Texture2D background;
    private GoapInspectPacket indexed;
    private readonly Dictionary<Guid, ResidentInspect> residents = new();
    private readonly Dictionary<Guid, BuildingInspect> buildings = new();
    private readonly StringBuilder sb = new(256);

    private void Update()
    {
        // Keep this independent of the stream status.
        if (ClientFunctionKeys.GetKeyDown(ToggleKey) && ClientInputFocus.CanUseShortcut(ToggleKey))
        {
            Visible = !Visible;
        }
    }

    private void OnDestroy()
    {
        if (background != null) Destroy(background);
    }

    private void OnGUI()
    {
        // OnGUI runs several times per frame, so skipping the Layout and input passes builds and
        // draws each label once per frame.
        if (!Visible || Event.current.type != EventType.Repaint) return;
        // Keep the overlay under modals and full-screen boards.
        if (ClientInputFocus.HasKeyboardModal || UnityUI.ShowInventory || WorldMap.IsOpen) return;
        GoapInspectPacket inspect = GoapClientView.Inspect;
        Camera camera = Camera.main;
        if (inspect == null || camera == null ||
            !ClientPermissions.Has("ui.goap") ||
            Time.unscaledTime - GoapClientView.InspectReceivedAt > StaleSeconds) return;
        Index(inspect);
        EnsureStyle();
        Vector3 eye = camera.transform.position;
        foreach (NetEntityUpdateHandler.RemoteEntity npc in NetEntityUpdateHandler.Npcs())
        {
            // NPC ids arrive as strings; any that fail to parse or are missing from the packet get
            // no label.
            if (!Guid.TryParse(npc.Id, out Guid id) ||
                !residents.TryGetValue(id, out ResidentInspect resident)) continue;
            Vector3 up = FloatingOrigin.Up(npc.Position);
            Draw(camera, eye, npc.Position + up * ResidentHeight, Describe(resident), resident.StepProgress);
        }
        foreach (KeyValuePair<Guid, BuildingInspect> pair in buildings)
        {
            if (!GoapClientView.TryGetBuilding(pair.Key, out GameObject building)) continue;
            Vector3 up = building.transform.up;
            // The label goes half the local Y scale plus 0.8 along the building's up axis; with
            // localScale.y of 4 it sits 2.8 units above the pivot.
            Vector3 world = building.transform.position + up * (building.transform.localScale.y * 0.5f + 0.8f);
            // Completed buildings pass -1, which Draw reads as no progress bar.
            Draw(camera, eye, world, Describe(pair.Value), pair.Value.Completed ? -1f : pair.Value.Progress);
        }
    }

    private void Index(GoapInspectPacket packet)
    {
        // Only a different packet instance triggers re-indexing; with duplicate ids, the later
        // entry overwrites the earlier one.
        if (ReferenceEquals(packet, indexed)) return;
        indexed = packet;
        residents.Clear(); buildings.Clear();
        foreach (ResidentInspect r in packet.Residents) residents[r.Id] = r;
        foreach (BuildingInspect b in packet.Buildings) buildings[b.Id] = b;
    }

    private void Draw(Camera camera, Vector3 eye, Vector3 world, string text, float progress)
    {
        float distance = Vector3.Distance(eye, world);
        if (distance > MaxDistance) return;
        Vector3 screen = camera.WorldToScreenPoint(world);
        // A non-positive z means the point is behind the camera, where the projection would mirror
        // onto the screen.
        if (screen.z <= 0f) return;
        GUIContent content = new(text);
        float height = style.CalcHeight(content, LabelWidth);
        float barHeight = progress >= 0f ? 5f : 0f;
        // GUI y grows downward while screen y grows upward, hence the flip; subtracting height and
        // bar height puts the bar's bottom edge on the anchor point, centred horizontally.
        Rect rect = new(screen.x - LabelWidth / 2f,
            Screen.height - screen.y - height - barHeight, LabelWidth, height);
        // Alpha stays at 1 up to 30 units and then falls linearly: at 45 units it is 1.5 - 0.75 =
        // 0.75, and at 60 it is 0.5.
        GUI.color = new Color(1f, 1f, 1f, Mathf.Clamp01(1.5f - distance / MaxDistance));
        GUI.Box(rect, content, style);
        if (progress >= 0f)
        {
            Rect bg = new(rect.x, rect.yMax, LabelWidth, barHeight);
            GUI.DrawTexture(bg, Texture2D.blackTexture);
            // The fill keeps the distance fade alpha set above.
            GUI.color = new Color(0.3f, 0.9f, 0.3f, GUI.color.a);
            GUI.DrawTexture(new Rect(bg.x, bg.y, bg.width * Mathf.Clamp01(progress), bg.height), Texture2D.whiteTexture);
        }
        // Resetting GUI.color keeps later GUI drawing from inheriting the tint.
        GUI.color = Color.white;
    }

    private string Describe(ResidentInspect r)
    {
        sb.Clear();
        sb.Append("<b>").Append(r.Name).Append("</b>");
        // A negative age counts as unknown and is omitted; otherwise it is floored, so 34.9 shows
        // as 34.
        if (r.EquivalentAgeYears >= 0f) sb.Append(" (").Append(Math.Floor(r.EquivalentAgeYears).ToString("0", CultureInfo.InvariantCulture)).Append(')');
        if (r.IsChild) sb.Append(" (").Append(Localization.Ui("child")).Append(')');
        if (!string.IsNullOrEmpty(r.JobId)) sb.Append(" · ").Append(Localization.Job(r.JobId));
        if (!string.IsNullOrEmpty(r.Settlement)) sb.Append(" · ").Append(r.Settlement);
        sb.Append('\n').Append(r.Sleeping ? Localization.Ui("sleeps") : Localization.Activity(r.Activity));
        if (!string.IsNullOrEmpty(r.Task)) sb.Append(" [").Append(Localization.Task(r.Task)).Append(']');
        if (!string.IsNullOrEmpty(r.Goal)) sb.Append('\n').Append(Localization.Ui("goal")).Append(": ").Append(r.Goal);
        sb.Append('\n').Append(Localization.Ui("hunger")).Append(' ').Append(Pct(r.Hunger)).Append("  ")
          .Append(Localization.Ui("energy")).Append(' ').Append(Pct(r.Energy));
        if (!string.IsNullOrEmpty(r.Carry)) sb.Append('\n').Append(Localization.Ui("carries")).Append(": ").Append(Carry(r.Carry));
        // An extra line appears only for residents without a home or with a partner; the partner
        // is shown by name, or by id as 32 hex digits when the name is blank.
        if (!r.HasHome || r.HasPartner)
            sb.Append('\n').Append(r.HasHome ? "" : Localization.Ui("no_home") + " ")
              .Append(r.HasPartner ? "♥ " + Localization.Ui("partner") + ": " +
                (!string.IsNullOrWhiteSpace(r.PartnerName) ? r.PartnerName : "ID " + r.PartnerId.ToString("N")) : "");
        return sb.ToString();
    }

    private static string Carry(string carry)
    {
        // Splitting at the last " x" localizes only the item name and keeps the count, so "wood
        // x3" becomes Item("wood") + " x3"; with no match, or a match at index 0, the whole string
        // is localized.
        int mark = carry.LastIndexOf(" x", StringComparison.Ordinal);
        return mark <= 0 ? Localization.Item(carry) : Localization.Item(carry.Substring(0, mark)) + carry.Substring(mark);
    }

    private string Describe(BuildingInspect b)
    {
        sb.Clear();
        sb.Append("<b>").Append(Localization.Building(b.WorksiteId)).Append("</b>");
        if (!string.IsNullOrEmpty(b.Settlement)) sb.Append(" · ").Append(b.Settlement);
        if (!b.Completed) sb.Append('\n').Append(Localization.Ui("under_construction")).Append(' ').Append(Pct(b.Progress));
        if (!string.IsNullOrEmpty(b.Detail)) sb.Append('\n').Append(Localization.BuildingDetail(b.Detail));
        return sb.ToString();
    }

    /// <summary>
    /// The value is clamped to 0..1 and then rounded, so 0.456 gives "46%" and 1.2 gives "100%".
    /// </summary>
    private static string Pct(float v) =>
        (Mathf.RoundToInt(Mathf.Clamp01(v) * 100f)).ToString(CultureInfo.InvariantCulture) + "%";

    private void EnsureStyle()
    {
        if (style != null) return;
        // This component owns the texture and destroys it in OnDestroy.
        background = new Texture2D(1, 1);
        background.SetPixel(0, 0, new Color(0f, 0f, 0f, 0.6f));
        background.Apply();
        style = new GUIStyle(GUI.skin.box)
        {
            richText = true, wordWrap = true, fontSize = 11,
            alignment = TextAnchor.UpperLeft, padding = new RectOffset(5, 5, 3, 3)
        };
        style.normal.background = background;
        style.normal.textColor = Color.white;
    }
}
