// SKELETON
using System.Collections.Generic;
using UnityEngine;

public class TargetingOverlay : MonoBehaviour
{
    public enum FocusKind { None, Building, Entity, Npc, Pickup, Vegetation }

    public class Focus
    {
        public FocusKind Kind;
        public GoapBuildingTarget Building;
        public NpcTarget Npc;
        public WorldEntityComponent Entity;
        public bool InReach;
        public string ResourceId;
        public string Species;
        public Matrix4x4 BoxToWorld = Matrix4x4.identity;
        public Bounds LocalBox;
    }

    public static TargetingOverlay Instance { get; private set; }
    public ClickToBuild Builder;
    public void Resolve(RaycastHit hit) { }
    public static bool TryGetFocus(out Focus focus) { focus = null; return false; }
    public static IReadOnlyList<string> AcceptedTools(Focus focus) => new List<string>();
    public static string DisplayName(Focus focus) => "";
    public static Material CreateMaterial(bool highlight) => null;
}
