/*
 * Builds a multi-line text summary of the world at the character's position and draws it as a box
 * in the upper-left corner. While the HUD is visible, Update rebuilds the cached text at most once
 * per refresh interval, and OnGUI only measures and draws that string. Describe reads the clock,
 * terrain, weather, territory and server status from static sources. Each part falls back to a
 * placeholder when its source is missing.
 */
using System;
using UnityEngine;
using KinematicCharacterController.Examples;
using forever.LiveState;
using forever.Terrain;
using forever.Terrain.Unity;
using forever.RuntimeSupport;
using forever.Goap.Protocol;

/// <summary>
/// Per Taste umschaltbare Weltübersicht: Datum, Ortszeit, Jahreszeit, Biom, Temperatur,
/// Wind, Koordinaten und Höhe über dem Planetenradius.
/// </summary>
public class WorldHud : MonoBehaviour
{
    public static KeyCode ToggleKey => KeyBindings.Get("worldHud");
    public bool Visible = true;
    private string text = "";
    public string Text => text;
    /// <summary>
    /// This uses unscaled time, so refreshes continue when Time.timeScale is zero. The text changes
    /// at most four times per second.
    /// </summary>
    private const float RefreshSeconds = 0.25f;

    public ExampleCharacterController Character;
    private float nextRefresh;
    private PlanetTerrain weatherTerrain;
    private WeatherModel weather;
    private GUIStyle style;
    /// <summary>
    /// OnGUI returns at once whenever this budget's TryRepaint refuses the current frame and event.
    /// </summary>
    private readonly MapRenderWorkBudget drawBudget = new MapRenderWorkBudget();

    private void Update()
    {
        if (ClientFunctionKeys.GetKeyDown(ToggleKey)) Visible = !Visible;
        // The key is checked before this early return, so a hidden HUD still reacts to it. Because
        // nextRefresh then lies in the past, the first visible frame refreshes immediately.
        if (!Visible || Time.unscaledTime < nextRefresh) return;

        nextRefresh = Time.unscaledTime + RefreshSeconds;
        // Without a character or motor the text becomes empty, and OnGUI then draws nothing.
        text = Character != null && Character.Motor != null
            ? Describe(FloatingOrigin.ToWorldVector3(Character.Motor.TransientPosition))
            : "";
    }

    private string Describe(Vector3 position)
    {
        var point = new Vec3d(position.x, position.y, position.z);
        var builder = new System.Text.StringBuilder(256);
        WorldClock clock = MapManager.Clock;
        if (clock != null)
        {
            builder.Append(clock.DateText).Append(" | ").Append(clock.LocalTimeText(point))
                .Append(" Ortszeit | ").Append(WeatherModel.Name(clock.Season(point)));
            if (clock.IsFastForwarding)
                builder.Append(FormattableString.Invariant($" | Schnellvorlauf ({clock.FastForwardRemainingHours:F1} h)"));
        }
        else builder.Append("Weltzeit: –");
        builder.Append('\n');

        PlanetTerrain terrain = MapManager.Terrain;
        if (terrain != null && clock != null)
        {
            // The weather model is rebuilt only when MapManager supplies a different terrain
            // instance. The comparison is by reference, so every new terrain gets its own model.
            if (!ReferenceEquals(weatherTerrain, terrain))
            {
                weatherTerrain = terrain;
                weather = new WeatherModel(terrain);
            }
            TerrainSample sample = terrain.Sample(point);
            WeatherSample current = weather.Sample(point, clock);
            // The biome is an index into the terrain catalog. A negative or out-of-range index
            // shows "?" instead of throwing.
            string biome = sample.Biome >= 0 && sample.Biome < terrain.Catalog.Count
                ? Localization.Translate("biome", terrain.Catalog[sample.Biome].Id) : "?";
            builder.Append("Biom: ").Append(biome)
                .Append(FormattableString.Invariant($" | {current.TemperatureC:F1} °C | {current.KindText} | Wind {current.WindMetersPerSecond:F1} m/s"))
                .Append('\n');
            if (ClientPermissions.Has("world.geo"))
                builder.Append(FormattableString.Invariant($"Lat {WorldClock.Latitude(point):F3} Lon {WorldClock.Longitude(point):F3} | "));
            // Height is the distance from the planet centre minus the terrain radius. For example,
            // a magnitude of 1250.5 with radius 1000 shows 250.5 m.
            builder.Append(FormattableString.Invariant($"Höhe {(position.magnitude - terrain.Radius):F1} m"));
        }
        else
        {
            builder.Append("Biom: – | Wetter: –\n");
            // Without terrain or a clock no surface radius is known, so the coordinates line shows
            // the raw distance from the centre instead of a height.
            if (ClientPermissions.Has("world.geo")) builder.Append(
                FormattableString.Invariant($"Lat {WorldClock.Latitude(point):F3} Lon {WorldClock.Longitude(point):F3} | Radius {position.magnitude:F1} m"));
        }
        // This is appended to the current last line, after the height or coordinates. If no
        // settlement territory covers the position, it shows "Wildnis".
        SettlementView territory = GoapClientView.TerritoryAt(position);
        builder.Append(" | Gebiet: ").Append(territory != null ? territory.Name : "Wildnis");
        builder.Append(FormattableString.Invariant($" | NPCs {NetEntityUpdateHandler.NpcCount} | {Localization.Ui("Players")} {ServerPerfPanel.StatusValue("players")}"));
        builder.Append(" | " + Localization.Ui("SimulationSpeed") + " " + ServerPerfPanel.SimulationSpeedText);
        if (ServerPerfPanel.StatusIsStale) builder.Append(" | ").Append(Localization.Ui("ServerStatusStale"));
        return builder.ToString();
    }

    private void OnGUI()
    {
        // The budget is consulted before the visibility test. It receives the frame number and
        // whether this is a Repaint event, since OnGUI runs for several events per frame.
        if (!drawBudget.TryRepaint(Time.frameCount, Event.current.type == EventType.Repaint)) return;

        if (!Visible || text.Length == 0) return;
        // The style is created lazily because GUI.skin can only be read inside OnGUI.
        if (style == null)
            style = new GUIStyle(GUI.skin.box) { alignment = TextAnchor.UpperLeft, fontSize = 13, richText = false, wordWrap = false };

        var content = new GUIContent(text);
        Vector2 size = style.CalcSize(content);
        // The box sits 10 px from the left and 36 px from the top, sized to the measured text plus
        // 8 px and 4 px of padding. It is registered as "world_hud" with the window layout.
        var rect = new Rect(10f, 36f, size.x + 8f, size.y + 4f);
        ClientWindowLayout.MarkArea("world_hud", rect);
        GUI.Box(rect, content, style);
    }
}
