using System;
using System.Collections.Generic;
using forever.Goap.Authority;
using forever.RuntimeSupport;
using forever.Terrain;
using UnityEngine;

/// <summary>
/// What the player aims at. Each frame the builder's camera ray is resolved into a focus (vegetation
/// to pick up or harvest, an NPC or player, a building site, a world entity) that the interact key,
/// the context menu and the panels act on. Under the aim it shows the target's name, its default
/// action and whether it is out of reach; with the "showTargetBounds" setting also the box reach is
/// measured to, green in reach and orange out of it. Disabled, it has no focus.
/// </summary>
public class TargetingOverlay : MonoBehaviour
{
    /// <summary>None is the kind of the empty focus handed out when nothing is aimed at.</summary>
    public enum FocusKind { None, Building, Entity, Npc, Pickup, Vegetation }

    /// <summary>
    /// One resolved target: the object, the id requests name it by (resource id, entity id,
    /// "goap:" site id or NPC id), and its box, in BoxToWorld's space, that reach is measured to.
    /// </summary>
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

    private static readonly Focus NoFocus = new Focus();
    private static Mesh boxMesh;
    public static TargetingOverlay Instance { get; private set; }
    public ClickToBuild Builder;
    private Focus current;
    private WorldEntityComponent boxedEntity;
    private Bounds entityBox;
    private Material inReachMaterial, outOfReachMaterial;
    private GUIStyle labelStyle;

    private void Awake() { Instance = this; }

    private void OnDisable() { current = null; }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
        if (inReachMaterial != null) Destroy(inReachMaterial);
        if (outOfReachMaterial != null) Destroy(outOfReachMaterial);
    }

    /// <summary>True with the current focus; otherwise false with an empty focus (Kind None).</summary>
    public static bool TryGetFocus(out Focus focus)
    {
        focus = Instance != null && Instance.enabled && Instance.current != null ? Instance.current : NoFocus;
        return focus != NoFocus;
    }

    private void Update()
    {
        current = null;
        if (Builder != null && UnitySceneManager.GameState == ForeverGameState.Play && Builder.TryRaycastFromCamera(out var hit))
            Resolve(hit);
        if (current != null && UserSettings.Get("ui", "showTargetBounds") == "true") DrawBox(current);
    }

    /// <summary>
    /// Makes the object under a camera-ray hit the focus, or clears it. Vegetation nearer than the
    /// hit comes first, as for removal; then what the hit collider belongs to.
    /// </summary>
    public void Resolve(RaycastHit hit)
    {
        current = null;
        var focus = new Focus();
        if (ClickToBuild.TryPickVegetation(hit, out var id, out var species, out var picked)
            && VegetationId.TryParse(id, out _, out var layer, out _)
            && VegetationPicking.TryRenderedBounds(id, picked, out var bounds, out var placement))
        {
            // Pickable details are picked up; trees, rocks and bushes are harvested.
            focus.Kind = layer == VegetationLayer.Details ? FocusKind.Pickup : FocusKind.Vegetation;
            focus.ResourceId = id;
            focus.Species = species;
            focus.BoxToWorld = placement;
            focus.LocalBox = bounds;
        }
        else if ((focus.Npc = hit.collider.GetComponentInParent<NpcTarget>()) != null)
        {
            focus.Kind = FocusKind.Npc;
            focus.ResourceId = focus.Npc.Id;
            focus.Npc.Box(out focus.BoxToWorld, out focus.LocalBox);
        }
        else if ((focus.Building = hit.collider.GetComponentInParent<GoapBuildingTarget>()) != null)
        {
            // A site is a unit cube scaled by its transform.
            focus.Kind = FocusKind.Building;
            focus.ResourceId = focus.Building.RequestId;
            focus.BoxToWorld = focus.Building.transform.localToWorldMatrix;
            focus.LocalBox = new Bounds(Vector3.zero, Vector3.one);
        }
        else if ((focus.Entity = hit.collider.GetComponentInParent<WorldEntityComponent>()) != null)
        {
            focus.Kind = FocusKind.Entity;
            focus.ResourceId = focus.Entity.Id.ToString();
            focus.BoxToWorld = focus.Entity.transform.localToWorldMatrix;
            if (boxedEntity != focus.Entity) { boxedEntity = focus.Entity; entityBox = LocalBounds(focus.Entity.transform); }
            focus.LocalBox = entityBox;
        }
        else return;
        focus.InReach = ObjectInteractionMenu.InReach(focus);
        current = focus;
    }

    /// <summary>The box round the root's renderers in its own space; a unit box without any.</summary>
    private static Bounds LocalBounds(Transform root)
    {
        var toLocal = root.worldToLocalMatrix;
        var box = new Bounds(Vector3.zero, Vector3.one);
        bool first = true;
        foreach (var renderer in root.GetComponentsInChildren<Renderer>())
        {
            var world = renderer.bounds;
            for (int corner = 0; corner < 8; corner++)
            {
                var point = toLocal.MultiplyPoint3x4(world.min + Vector3.Scale(world.size,
                    new Vector3(corner & 1, (corner >> 1) & 1, (corner >> 2) & 1)));
                if (first) { box = new Bounds(point, Vector3.zero); first = false; }
                else box.Encapsulate(point);
            }
        }
        return box;
    }

    /// <summary>The tools that harvest the focused vegetation, in order of preference; none for anything else.</summary>
    public static IReadOnlyList<string> AcceptedTools(Focus focus) =>
        focus.Kind == FocusKind.Vegetation && VegetationId.TryParse(focus.ResourceId, out _, out var layer, out _)
            ? HarvestTools.AcceptedFor(layer.ToString(), focus.Species)
            : Array.Empty<string>();

    public static string DisplayName(Focus focus)
    {
        switch (focus.Kind)
        {
            case FocusKind.Npc: return focus.Npc != null ? focus.Npc.DisplayName : "";
            case FocusKind.Building: return focus.Building != null ? focus.Building.Describe() : "";
            case FocusKind.Entity: return focus.Entity != null ? EntityName(focus.Entity) : "";
            // Species without a name in the table show their catalog id.
            case FocusKind.Pickup:
            case FocusKind.Vegetation: return Localization.Lookup("ui", "species_" + focus.Species) ?? focus.Species;
            default: return "";
        }
    }

    /// <summary>A ground item or crafted prop by its item; a chest as storage; anything else by its asset.</summary>
    private static string EntityName(WorldEntityComponent entity) =>
        entity.GroundItemKey.Length > 0 ? Localization.Item(entity.GroundItemKey)
        : CraftedPlacement.TryGetItem(entity.AssetKey, out var item) ? Localization.Item(item)
        : entity.IsStorage ? Localization.Ui("storage")
        : entity.AssetKey ?? entity.EntityType;

    /// <summary>
    /// Translucent and unlit: the highlight is green, the other orange, which is also the look of a
    /// planned site's shell.
    /// </summary>
    public static Material CreateMaterial(bool highlight)
    {
        var color = highlight ? UiTheme.NeonGreen : new Color(1f, 0.55f, 0.1f);
        color.a = highlight ? 0.25f : 0.35f;
        return new Material(Shader.Find("Sprites/Default")) { color = color, renderQueue = 3000 };
    }

    private void DrawBox(Focus focus)
    {
        if (boxMesh == null)
        {
            // The primitive's mesh is a unit cube round its origin; the object itself is not needed.
            var cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
            boxMesh = cube.GetComponent<MeshFilter>().sharedMesh;
            DestroyImmediate(cube);
        }
        if (inReachMaterial == null) inReachMaterial = CreateMaterial(true);
        if (outOfReachMaterial == null) outOfReachMaterial = CreateMaterial(false);
        var box = focus.BoxToWorld * Matrix4x4.TRS(focus.LocalBox.center, Quaternion.identity, focus.LocalBox.size);
        Graphics.DrawMesh(boxMesh, box, focus.InReach ? inReachMaterial : outOfReachMaterial, 0);
    }

    private void OnGUI()
    {
        // Drawn once per frame, and not while a window owns the keyboard or the inventory is open.
        if (current == null || Event.current.type != EventType.Repaint || ClientInputFocus.HasKeyboardModal || UnityUI.ShowInventory) return;
        var action = ObjectInteractionMenu.DefaultAction(current);
        string text = DisplayName(current)
            + (action != null ? "\n[" + KeyBindings.Get("interact") + "] " + Localization.Ui("interaction_" + action) : "")
            + (current.InReach ? "" : "\n" + Localization.Ui("interaction_out_of_reach"));
        labelStyle ??= new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 14 };
        labelStyle.normal.textColor = current.InReach ? UiTheme.NeonGreen : UiTheme.Warning;
        var size = labelStyle.CalcSize(new GUIContent(text)) + new Vector2(16f, 8f);
        // Below the aim: the screen centre while the cursor is locked, else the pointer.
        var aim = Cursor.lockState == CursorLockMode.Locked
            ? new Vector2(Screen.width * 0.5f, Screen.height * 0.5f)
            : new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
        var rect = new Rect(aim.x - size.x * 0.5f, aim.y + 24f, size.x, size.y);
        UiTheme.DrawPanel(rect, UiTheme.PanelBackground, false);
        GUI.Label(rect, text, labelStyle);
    }
}
