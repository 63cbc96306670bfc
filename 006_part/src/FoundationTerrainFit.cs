using System;
using System.Globalization;
using UnityEngine;

/// Display-free judgement of where a foundation plate would rest on terrain.
/// The ground under the plate is sampled with raycasts along its own up axis;
/// only the procedural terrain colliders count as ground, and a plate is refused
/// when a sample misses, hits something else, or the ground is too uneven.
public static class FoundationTerrainFit
{
    public const string FoundationModuleId = "construction.module.foundation.v1";

    /// How far the finished plate is sunk into its ground.
    public const float SlabSink = 0.1f;

    /// The largest height difference between samples a round plate accepts.
    public const float MaxSpread = 0.3f;

    /// Distance between neighbouring ground samples.
    public const float SampleStep = 0.35f;

    /// Extra reach of the round sample area beyond the plate's half diagonal.
    public const float RimMargin = 0.12f;

    /// How far the face of a rectangle sits above its slab top, and the margin
    /// a sample must clear to count as contact.
    public const float RectangleFaceMargin = 0.06f;

    /// Extra reach of the rectangle's sample grid beyond its footprint.
    public const float RectangleRimMargin = 0.05f;

    /// Extra height difference a rectangle tolerates on top of its thickness.
    public const float MaximumSupportGap = 0.70f;

    /// At least this share of a rectangle's samples must touch the ground.
    public const float MinimumContactFraction = 0.30f;

    /// Only a terrain collider of the procedural view counts as ground.
    public static bool IsTerrainCollider(Collider collider)
    {
        if (collider == null || MapManager.ProceduralView == null)
        {
            return false;
        }

        // Only direct children of the procedural view qualify; deeper descendants fail even with
        // the right name.
        if (collider.transform.parent != MapManager.ProceduralView.transform)
        {
            return false;
        }

        // The prefix match is ordinal, so it is case-sensitive.
        return collider.name.StartsWith("TerrainCollider_", StringComparison.Ordinal);
    }

    /// Radius of the round sample area: half the plate's diagonal plus the rim margin.
    public static float SampleRadius(float sizeX, float sizeZ)
    {
        // Example: a 2 × 2 plate gives sqrt(8) × 0.5 + 0.12 ≈ 1.53.
        return (Mathf.Sqrt((sizeX * sizeX) + (sizeZ * sizeZ)) * 0.5f) + RimMargin;
    }

    /// <summary>
    /// Samples a disc of sampleRadius around center. The first ray that misses or lands on anything
    /// but terrain ends the fit. In that case root stays default and spread stays infinite.
    /// </summary>
    public static bool TryFit(
        Vector3 center,
        Vector3 up,
        float   sampleRadius,
        out Vector3 root,
        out float spread,
        out string why,
        out string detail)
    {
        root = default;
        why = "";
        detail = "";
        spread = float.PositiveInfinity;

        // The plate's own horizontal axes, perpendicular to `up`; every sample is
        // read along `up`, not along the world's vertical.
        Vector3 axisX = Vector3.Cross(up, Mathf.Abs(Vector3.Dot(up, Vector3.right)) < 0.9f ? Vector3.right : Vector3.forward).normalized;
        Vector3 axisZ = Vector3.Cross(axisX, up).normalized;

        float minHeight = float.PositiveInfinity;
        float maxHeight = float.NegativeInfinity;
        bool  gotCenter = false;
        Vector3 centerPoint = default;

        // Example: a radius of 1.0 gives ceil(2.86) = 3 steps of about 0.333, a 7 × 7 grid whose
        // points outside the disc are skipped. A zero radius still gives one step, so every sample
        // falls on the centre.
        int steps = Mathf.Max(1, Mathf.CeilToInt(sampleRadius / SampleStep));
        float step = sampleRadius / steps;

        for (int ix = -steps; ix <= steps; ix++)
        for (int iz = -steps; iz <= steps; iz++)
        {
            float dx = ix * step;
            float dz = iz * step;
            // The small tolerance keeps points lying exactly on the rim, such as (steps, 0),
            // despite rounding.
            if ((dx * dx) + (dz * dz) > (sampleRadius * sampleRadius) + 0.0001f)
            {
                continue; // corners of the square lie beyond a round slab
            }

            // Rays start 20 above the centre along up and reach 40, so ground is found only within
            // 20 either side. The nearest non-trigger hit is taken, so any solid collider above
            // the terrain fails the spot.
            Vector3 start = center + (axisX * dx) + (axisZ * dz) + (up * 20f);
            if (!Physics.Raycast(start, -up, out RaycastHit hit, 40f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                why = "no_hit";
                return false;
            }

            if (!IsTerrainCollider(hit.collider))
            {
                why = "not_terrain";
                detail = "collider="
                    + hit.collider.name
                    + ";parent="
                    + (hit.collider.transform.parent != null ? hit.collider.transform.parent.name : "-");
                return false;
            }

            // Heights are signed distances from center along up, positive above it.
            float height = Vector3.Dot(hit.point - center, up);
            minHeight = Mathf.Min(minHeight, height);
            maxHeight = Mathf.Max(maxHeight, height);

            if (ix == 0 && iz == 0)
            {
                gotCenter = true;
                centerPoint = hit.point;
            }
        }

        spread = maxHeight - minHeight;

        // Invariant culture keeps a decimal point in the detail string whatever the player's
        // locale.
        detail = "spread=" + spread.ToString("F2", CultureInfo.InvariantCulture);

        // A spread exactly equal to the limit is refused.
        if (spread >= MaxSpread)
        {
            why = "uneven";
            return false;
        }

        if (!gotCenter)
        {
            why = "no_center_hit";
            return false;
        }

        // The plate stands at the lowest sample, sunk a little into the earth.
        root = centerPoint - (up * ((Vector3.Dot(centerPoint - center, up) - minHeight) + SlabSink));
        return true;
    }

    /// <summary>
    /// Thickness less the face margin twice, plus the support gap. Example: thickness 0.5 allows
    /// 0.5 − 0.12 + 0.70 = 1.08.
    /// </summary>
    public static float MaxRectangleSpread(float thickness)
    {
        return thickness - RectangleFaceMargin + MaximumSupportGap - RectangleFaceMargin;
    }

    /// <summary>
    /// Fits a plate spanned by axisX and axisZ. Unlike TryFit it samples the full rectangle and
    /// rests the slab on the highest sample, demanding enough samples near it.
    /// </summary>
    public static bool TryFitRectangle(
        Vector3 center,
        Vector3 up,
        Vector3 axisX,
        Vector3 axisZ,
        float   sizeX,
        float   sizeZ,
        float   thickness,
        out Vector3 root,
        out float spread,
        out string why,
        out string detail)
    {
        root = default;
        why = "";
        detail = "";
        spread = float.PositiveInfinity;

        // Example: sizeX 3 gives halfX 1.55, nx = ceil(4.43) = 5 and a spacing of 0.31. The outer
        // samples lie exactly on ±halfX.
        float halfX = (sizeX * 0.5f) + RectangleRimMargin;
        float halfZ = (sizeZ * 0.5f) + RectangleRimMargin;

        // A uniform grid over the footprint, extended by the rim margin.
        int nx = Mathf.Max(1, Mathf.CeilToInt(halfX / SampleStep));
        int nz = Mathf.Max(1, Mathf.CeilToInt(halfZ / SampleStep));
        int count = ((2 * nx) + 1) * ((2 * nz) + 1);
        var sampled = new float[count];

        float minHeight = float.PositiveInfinity;
        float maxHeight = float.NegativeInfinity;
        int sampledCount = 0;
        for (int ix = -nx; ix <= nx; ix++)
        for (int iz = -nz; iz <= nz; iz++)
        {
            Vector3 ox = axisX * (halfX * ix / nx);
            Vector3 oz = axisZ * (halfZ * iz / nz);

            Vector3 start = center + ox + oz + (up * 20f);
            if (!Physics.Raycast(start, -up, out RaycastHit hit, 40f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                why = "no_hit";
                return false;
            }

            if (!IsTerrainCollider(hit.collider))
            {
                why = "not_terrain";
                detail = "collider="
                    + hit.collider.name
                    + ";parent="
                    + (hit.collider.transform.parent != null ? hit.collider.transform.parent.name : "-");
                return false;
            }

            float height = Vector3.Dot(hit.point - center, up);
            sampled[sampledCount++] = height;
            minHeight = Mathf.Min(minHeight, height);
            maxHeight = Mathf.Max(maxHeight, height);
        }

        spread = maxHeight - minHeight;

        // The slab top sits the face margin above the highest sample, lowered by
        // the plate's thickness.
        float slabTop = maxHeight + RectangleFaceMargin - thickness;
        // A sample counts as contact when it lies at most thickness − 2 × RectangleFaceMargin
        // below the highest one. Example: thickness 0.5 accepts samples down to 0.38 below it.
        int contacts = 0;
        foreach (float h in sampled)
        {
            if (h >= slabTop + RectangleFaceMargin)
            {
                contacts++;
            }
        }
        // Every grid point has been sampled by now, since a miss returns early.
        float contactFraction = (float)contacts / count;
        detail = "spread=" + spread.ToString("F2", CultureInfo.InvariantCulture)
               + ";contact=" + contactFraction.ToString("F2", CultureInfo.InvariantCulture);

        float rectangleSpreadLimit = MaxRectangleSpread(thickness);
        // The spread test comes first, so a spot both uneven and lacking contact reports "uneven".
        if (spread >= rectangleSpreadLimit)
        {
            why = "uneven";
            return false;
        }

        if (contactFraction < MinimumContactFraction)
        {
            why = "no_contact";
            return false;
        }

        // root lies on the line through the plate centre along up, not at a hit point.
        root = center + (up * slabTop);
        return true;
    }

    /// Terrain heights under a placed slab, measured along `up` from `root`, on a
    /// grid slightly inset from the slab's footprint. Buildings, characters and
    /// everything below `ignore` are skipped; the nearest remaining hit must be
    /// terrain.
    public static bool TrySampleFixedSlab(
        Vector3 root,
        Vector3 up,
        Vector3 axisX,
        Vector3 axisZ,
        float   sizeX,
        float   sizeZ,
        Transform ignore,
        out double[] heights,
        out string why,
        out string detail)
    {
        why = "";
        detail = "";
        heights = null;

        // The grid is inset 0.02 inside the footprint, but never below 0.01, so sizes of 0.04 or
        // less still give a grid.
        float halfX = Mathf.Max(0.01f, (sizeX * 0.5f) - 0.02f);
        float halfZ = Mathf.Max(0.01f, (sizeZ * 0.5f) - 0.02f);
        int nx = Mathf.Max(1, Mathf.CeilToInt(halfX / SampleStep));
        int nz = Mathf.Max(1, Mathf.CeilToInt(halfZ / SampleStep));
        var sampled = new double[((2 * nx) + 1) * ((2 * nz) + 1)];
        int sampledCount = 0;
        for (int ix = -nx; ix <= nx; ix++)
        for (int iz = -nz; iz <= nz; iz++)
        {
            Vector3 origin = root + (axisX * (halfX * ix / nx)) + (axisZ * (halfZ * iz / nz));
            // RaycastAll returns hits in no defined order, so the nearest usable one is picked
            // below.
            RaycastHit[] all = Physics.RaycastAll(origin + (up * 20f), -up, 40f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);

            RaycastHit? chosen = null;
            foreach (RaycastHit candidate in all)
            {
                if (IsBuildingOrCharacter(candidate.collider, ignore))
                {
                    continue;
                }

                if (!chosen.HasValue || candidate.distance < chosen.Value.distance)
                {
                    chosen = candidate;
                }
            }

            // This also covers a ray that met only buildings, characters or the ignored object.
            if (!chosen.HasValue)
            {
                why = "no_hit";
                return false;
            }

            if (!IsTerrainCollider(chosen.Value.collider))
            {
                why = "not_terrain";
                Collider c = chosen.Value.collider;
                detail = "collider=" + c.name + ";parent=" + (c.transform.parent != null ? c.transform.parent.name : "-");
                return false;
            }

            // Heights are stored with ix outermost, at index (ix + nx) × (2nz + 1) + (iz + nz).
            // They are signed along up from root. On failure heights stays null.
            sampled[sampledCount++] = Vector3.Dot(chosen.Value.point - root, up);
        }

        heights = sampled;
        return true;
    }

    /// True when a box of the given size standing on `root` overlaps a building;
    /// `blocker` then names it as worksite and id.
    public static bool OverlapsBuilding(
        Vector3 root,
        Vector3 up,
        Quaternion rotation,
        float   sizeX,
        float   sizeY,
        float   sizeZ,
        out string blocker)
    {
        blocker = "";
        Vector3 half = new Vector3(
            Mathf.Max(0.001f, sizeX * 0.5f - 0.02f),
            Mathf.Max(0.001f, sizeY * 0.5f - 0.02f),
            Mathf.Max(0.001f, sizeZ * 0.5f - 0.02f));

        // The box is raised by half its height so its bottom stands on root.
        Vector3 center = root + (up * (sizeY * 0.5f));

        // The box is shrunk slightly so touching neighbours do not count; trigger
        // colliders are included.
        foreach (Collider col in Physics.OverlapBox(center, half, rotation, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Collide))
        {
            // The first collider under a building wins. With several buildings, which one is named
            // follows the unordered overlap results.
            GoapBuildingTarget other = col.GetComponentInParent<GoapBuildingTarget>();
            if (other == null)
            {
                continue;
            }

            blocker = other.WorksiteId + ":" + other.Id;
            return true;
        }

        return false;
    }

    /// <summary>
    /// True for colliders the slab sampling must look past. IsChildOf is also true for ignore's own
    /// transform.
    /// </summary>
    private static bool IsBuildingOrCharacter(Collider collider, Transform ignore)
    {
        // A null collider is skipped like a character. Any CharacterController counts as a
        // character.
        if (collider == null || collider is CharacterController)
        {
            return true;
        }

        // Everything belonging to the ignored object is skipped as well.
        if (ignore != null && collider.transform.IsChildOf(ignore))
        {
            return true;
        }

        return collider.GetComponentInParent<GoapBuildingTarget>() != null;
    }
}
