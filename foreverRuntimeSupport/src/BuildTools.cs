using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace forever.RuntimeSupport;

/// <summary>
/// The pose of a construction component being placed: offsets from the aimed point in metres
/// and yaw, pitch and roll in degrees. With Snap the world position keeps to a half-metre grid.
/// </summary>
public sealed class BuildingComponentDraft
{
    public const double GridStep = .5;

    public double OffsetX { get; set; }
    public double OffsetY { get; set; }
    public double OffsetZ { get; set; }
    public double Yaw { get; set; }
    public double Pitch { get; set; }
    public double Roll { get; set; }
    public bool Snap { get; set; }

    /// <summary>An angle wrapped into [-180, 180).</summary>
    public double Angle(double degrees) => BuildPlacementControls.Wrap(degrees);

    /// <summary>One world coordinate, on the grid while snapping.</summary>
    public double Position(double coordinate) => Snap ? Math.Round(coordinate / GridStep) * GridStep : coordinate;

    public void Reset()
    {
        OffsetX = OffsetY = OffsetZ = Yaw = Pitch = Roll = 0;
        Snap = false;
    }

    /// <summary>The request to attach this component at the position, to a building (or a new one) and its supporting host site.</summary>
    public BuildingClientRequest Request(Guid id, string worksite, Guid building, Guid host, double x, double y, double z) => new BuildingClientRequest
    {
        Id = id, Action = BuildingClientAction.AttachComponent, Worksite = worksite, Building = building, Site = host,
        X = x, Y = y, Z = z, Yaw = (float)Angle(Yaw), Pitch = (float)Angle(Pitch), Roll = (float)Angle(Roll)
    };
}

public enum BuildAssignmentKind
{
    New,
    Extension,
    Ambiguous
}

/// <summary>Which building a placed component joins: a new one, an existing one, or unclear.</summary>
public sealed class BuildAssignment
{
    public BuildAssignment(BuildAssignmentKind kind, Guid building, bool acknowledged)
    {
        Kind = kind; Building = building; Acknowledged = acknowledged;
    }

    public BuildAssignmentKind Kind { get; }
    public Guid Building { get; }
    /// <summary>The player chose it; not inferred from what the component touches.</summary>
    public bool Acknowledged { get; }
}

public enum BuildCursorState
{
    Inactive,
    OverWindow,
    Crosshair,
    Pointer
}

public enum BuildRotationAxis
{
    None,
    Yaw,
    Pitch,
    Roll,
    Flip
}

/// <summary>The placement keys, steps, snapping switches and cursor rules of the build tools.</summary>
public static class BuildPlacementControls
{
    static readonly Dictionary<string, (BuildRotationAxis Axis, int Direction)> Keys = new Dictionary<string, (BuildRotationAxis, int)>
    {
        ["Insert"] = (BuildRotationAxis.Yaw, 1), ["Delete"] = (BuildRotationAxis.Yaw, -1),
        ["Home"] = (BuildRotationAxis.Pitch, 1), ["End"] = (BuildRotationAxis.Pitch, -1),
        ["PageUp"] = (BuildRotationAxis.Roll, 1), ["PageDown"] = (BuildRotationAxis.Roll, -1),
        ["F"] = (BuildRotationAxis.Flip, 0)
    };

    /// <summary>The axis a key turns and in which direction; None for other keys and keys bound to an action.</summary>
    public static BuildRotationAxis Map(string? key, out int direction, HashSet<string> boundKeys)
    {
        direction = 0;
        if (key == null || boundKeys.Contains(key) || !Keys.TryGetValue(key, out var mapped)) return BuildRotationAxis.None;
        direction = mapped.Direction;
        return mapped.Axis;
    }

    /// <summary>One step of an angle: 15° (90° coarse) onto that grid while snapping, else 1° (15° coarse); wrapped.</summary>
    public static double Step(double degrees, int direction, bool snap, bool coarse)
    {
        double step = snap ? (coarse ? 90 : 15) : (coarse ? 15 : 1);
        return Wrap(snap ? (Math.Round(degrees / step) + Math.Sign(direction)) * step : degrees + Math.Sign(direction) * step);
    }

    public static double Flip(double yaw) => Wrap(yaw + 180);

    internal static double Wrap(double degrees) => ((degrees + 180) % 360 + 360) % 360 - 180;

    /// <summary>A snapping switch acts when it is on, can act here and no modifier suspends it.</summary>
    public static bool Effective(bool enabled, bool available, bool suspended) => enabled && available && !suspended;

    /// <summary>A modifier counts as held only by a key that is not bound to another action.</summary>
    public static bool ModifierHeld(bool leftDown, bool rightDown, bool leftBound, bool rightBound) =>
        leftDown && !leftBound || rightDown && !rightBound;

    public static BuildCursorState Resolve(bool placing, bool cursorLocked, bool overWindow) =>
        !placing ? BuildCursorState.Inactive : overWindow ? BuildCursorState.OverWindow
        : cursorLocked ? BuildCursorState.Crosshair : BuildCursorState.Pointer;

    public static bool AllowsPlacementClick(BuildCursorState state) => state == BuildCursorState.Crosshair || state == BuildCursorState.Pointer;

    /// <summary>
    /// A chosen building wins; a chosen new building stays new; otherwise the one building the
    /// component touches is extended, none means new, and several are ambiguous.
    /// </summary>
    public static BuildAssignment Assign(Guid chosenExtension, bool newBuildingChosen, List<Guid> touched)
    {
        if (chosenExtension != Guid.Empty) return new BuildAssignment(BuildAssignmentKind.Extension, chosenExtension, true);
        if (newBuildingChosen) return new BuildAssignment(BuildAssignmentKind.New, Guid.Empty, true);
        Guid[] buildings = touched.Where(id => id != Guid.Empty).Distinct().ToArray();
        return buildings.Length == 0 ? new BuildAssignment(BuildAssignmentKind.New, Guid.Empty, false)
            : buildings.Length == 1 ? new BuildAssignment(BuildAssignmentKind.Extension, buildings[0], false)
            : new BuildAssignment(BuildAssignmentKind.Ambiguous, Guid.Empty, false);
    }
}

/// <summary>How far a character's body is from a tree trunk's surface.</summary>
public static class TrunkReach
{
    const float BodyHeight = 1.8f;

    /// <summary>
    /// The shortest distance between the character's upright axis (feet to BodyHeight along
    /// up) and the trunk's axis (base to height along trunkUp), less the trunk's radius; 0 when
    /// touching.
    /// </summary>
    public static double Distance(Vector3 position, Vector3 up, Vector3 trunkBase, Vector3 trunkUp, float radius, float height)
    {
        Vector3 d1 = up * BodyHeight, d2 = trunkUp * height, r = position - trunkBase;
        float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r), c = Vector3.Dot(d1, r), b = Vector3.Dot(d1, d2);
        float s = 0f, t = 0f;
        if (a > 1e-9f && e > 1e-9f)
        {
            float denominator = a * e - b * b;
            s = denominator > 1e-9f ? Math.Clamp((b * f - c * e) / denominator, 0f, 1f) : 0f;
            t = (b * s + f) / e;
            if (t < 0f) { t = 0f; s = Math.Clamp(-c / a, 0f, 1f); }
            else if (t > 1f) { t = 1f; s = Math.Clamp((b - c) / a, 0f, 1f); }
        }
        else if (e > 1e-9f) t = Math.Clamp(f / e, 0f, 1f);
        else if (a > 1e-9f) s = Math.Clamp(-c / a, 0f, 1f);
        return Math.Max(0.0, Vector3.Distance(position + d1 * s, trunkBase + d2 * t) - radius);
    }
}

/// <summary>
/// Which tools harvest which vegetation (layers by their VegetationLayer names): trees need an
/// axe, boulders a pickaxe or stone hammer; everything else comes by hand. Tools are listed in
/// the order they are preferred.
/// </summary>
public static class HarvestTools
{
    static readonly string[] Axes = { "PrimitiveStoneAxe", "Axe" };
    static readonly string[] Picks = { "Pickaxe", "PrimitiveStoneHammer" };

    public static IReadOnlyList<string> AcceptedFor(string layer, string species) =>
        layer == "Trees" ? Axes : layer == "Rocks" && species == "boulder" ? Picks : Array.Empty<string>();

    public static bool ByHand(string? layer, string species) => AcceptedFor(layer ?? "", species).Count == 0;

    /// <summary>The tool whose action a harvest of the layer shows, or "" for the hands.</summary>
    public static string RequiredFor(string? layer) => layer == "Trees" ? Axes[0] : layer == "Rocks" ? Picks[0] : "";

    /// <summary>The first accepted tool that is equipped, else in the backpack, and known; null without one.</summary>
    public static string? UsableTool(string layer, string species, Func<string, bool> equipped, Func<string, bool> inBackpack, Func<string, bool> known)
    {
        IReadOnlyList<string> accepted = AcceptedFor(layer, species);
        return accepted.FirstOrDefault(tool => known(tool) && equipped(tool)) ?? accepted.FirstOrDefault(tool => known(tool) && inBackpack(tool));
    }
}

/// <summary>The ring that shows a site's work reach.</summary>
public static class WorkRangeRing
{
    /// <summary>While active, with a reach, and the character within twice the reach of the site.</summary>
    public static bool ShouldShow(bool active, float radius, float distance) =>
        active && radius > 0f && float.IsFinite(radius) && distance >= 0f && distance <= 2f * radius;
}

/// <summary>A player's request to plant a seed or sapling of a species at a world position.</summary>
public sealed class ResourcePlantRequest : WireMessage<ResourcePlantRequest>
{
    public Guid Id { get; set; }
    public string Species { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }

    internal override bool Valid() =>
        Id != Guid.Empty && Wire.Key(Species, 1, 64) && Wire.Finite(X) && Wire.Finite(Y) && Wire.Finite(Z);
}
