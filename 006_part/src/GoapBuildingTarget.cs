using System;
using forever.Terrain;
using forever.Terrain.Unity;
using UnityEngine;

/// <summary>
/// Data record of one zone's state, mounted on a building (or material-pile) component root.
/// No GoapTarget inheritance: these never participate in targeting.
/// </summary>
public class GoapBuildingTarget : MonoBehaviour
{
    public Guid Id;
    public Guid BuildingId;
    public Guid OwnerId;
    public string WorksiteId; // empty for pure material-pile zones without a supply job
    // Player-owned component sites are named by their owner.
    public string OwnerPlayer = string.Empty;
    /// <summary>
    /// Sites without an owner name count as non-player sites.
    /// </summary>
    public bool IsPlayerSite => !string.IsNullOrEmpty(OwnerPlayer);
    public bool Completed;
    public float Progress; // 0..1 across stock (materials) then labour
    // Original draft pose.
    public Vec3d Origin;
    public Vec3d Up;
    public float Yaw;
    public float Pitch;
    public float Roll;
    public Vec3d Size;
    public bool HasPose;

    /// <summary>
    /// The reach depends only on the X and Z size and is recomputed on each access.
    /// </summary>
    public float WorkReach => (float)forever.LiveState.WorkReach.SiteFromSize(Size.X, Size.Z);

    /// <summary>True local-space site origin; positional distance checks require this, not Transform.position.</summary>
    public Vector3 LocalOrigin => FloatingOrigin.ToLocal(Origin);

    public bool InWorkReach(Vector3 actor, out float distance)
    {
        // The actor position must also be in local space, or the distance mixes coordinate frames.
        distance = Vector3.Distance(actor, LocalOrigin);
        // A distance exactly equal to the reach still counts as in reach.
        return distance <= WorkReach;
    }

    /// <summary>Request id of this site, prefixed with "goap:".</summary>
    public string RequestId => "goap:" + Id;

    /// <summary>
    /// A completed site always reads as done, whatever its Progress. Otherwise Progress 0.456 is
    /// shown as "46 %".
    /// </summary>
    public string Describe()
    {
        if (Completed)
        {
            return Localization.Building(WorksiteId) + " (" + Localization.Ui("done") + ")";
        }
        // HasPose selects the construction-site wording. Without a pose the site is described as
        // under construction.
        return HasPose
            ? string.Format("{0} ({1}, {2:0} %)", Localization.Building(WorksiteId), Localization.Ui("construction_site"), Progress * 100f)
            : string.Format("{0} ({1} {2:0} %)", Localization.Building(WorksiteId), Localization.Ui("under_construction"), Progress * 100f);
    }

}
