using forever.Goap;
using forever.Goap.Authority;
using forever.Goap.Protocol;
using forever.Movement;
using forever.LiveState;
using forever.Networking.Assets;
using forever.Networking.Equipment;
using forever.Networking.Serializers;
using forever.RuntimeSupport;
using forever.Terrain;
using forever.Terrain.Unity;
using forever.UnityLogger;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

public class ClickToBuild : MonoBehaviour
{
    /// <summary>
    /// Camera used for every screen ray and as the heading reference for blueprint yaw, the initial
    /// component yaw and designer placement rotation.
    /// </summary>
    public Camera LocalUserCharacterCamera;
    /// <summary>
    /// Designer build mode flag; ToggleMode flips it, and entering blueprint mode or starting
    /// crafted placement turns it off, so designer and blueprint modes are never on together.
    /// </summary>
    public static bool buildModeEnabled = false;
    /// <summary>
    /// Index into _buildable.Assets; ApplyBuildables resets it to 0 when a new set is shorter, and
    /// SelectedAssetName clamps it again on every read.
    /// </summary>
    private static int selectedObjectIndexToBuild = 0;
    /// <summary>
    /// Server asset path of the crafted item being placed; non-null means crafted placement is
    /// active and overrides SelectedAssetName until one request is sent or Escape is pressed.
    /// </summary>
    private static string craftedAsset;

    public static bool CraftedPlacementActive => craftedAsset != null;
    /// <summary>
    /// Set in Awake and cleared in OnDestroy only if it still points at the instance being
    /// destroyed.
    /// </summary>
    public static ClickToBuild Active { get; private set; }
    public int SelectedIndex => selectedObjectIndexToBuild;
    /// <summary>
    /// The network callback only enqueues here; Update dequeues on Unity's frame loop, so
    /// _buildable and the selection index are changed in one place.
    /// </summary>
    private readonly ConcurrentQueue<NetAssetDataSet> receivedBuildables = new();
    public IReadOnlyList<NetAssetData> Buildable => _buildable?.Assets;
    private NetAssetDataSet _buildable;
    private string[] buildRows = new string[0];
    /// <summary>
    /// Last error reported, so each change of the transfer error is logged and shown in chat once
    /// instead of every frame.
    /// </summary>
    private string lastBuildableError = "";
    /// <summary>
    /// Position in the list returned by SelectableBlueprints, or -1 for none; because that list is
    /// rebuilt on each call, this index follows list order, not a particular blueprint.
    /// </summary>
    private static int selectedBlueprint = -1;
    /// <summary>
    /// Distance limit for designer and crafted placement, harvesting and removal; it is also the
    /// upper bound of the component offset sliders.
    /// </summary>
    public const float BuildReach = 12f;
    private const float CameraRayDistance = 52f;
    private InputClient _input;
    /// <summary>
    /// Pickup searches look only at the Details vegetation layer.
    /// </summary>
    private static readonly VegetationLayer[] PickupLayers = { VegetationLayer.Details };
    public const double PickupRadius = 3;
    /// <summary>
    /// Shared hit buffer for IsInSight; at most 16 hits along one sight ray are examined.
    /// </summary>
    private static readonly RaycastHit[] sightHits = new RaycastHit[16];
    /// <summary>
    /// Eye offset along the local up vector from the character's position, used as the start of
    /// sight rays.
    /// </summary>
    private const float BuildRequestEyeHeight = 1.6f;
    /// <summary>
    /// True when requests create a new building; false means an extension must come from
    /// extensionBuilding or the automatic assignment.
    /// </summary>
    private static bool newBuildingSelected = false;
    /// <summary>
    /// True when the player chose a new building on purpose (key 1 or the button), which stops
    /// EffectiveExtension from turning the placement into an automatic extension.
    /// </summary>
    private static bool newBuildingExplicit;
    /// <summary>
    /// Building chosen as the extension target, or Guid.Empty; setting it clears componentHost in
    /// the selection methods.
    /// </summary>
    private static Guid extensionBuilding = Guid.Empty;
    /// <summary>
    /// Raw component-mode flag; it only takes effect while blueprint mode is on (see
    /// ComponentModeEnabled).
    /// </summary>
    private static bool componentMode;
    /// <summary>
    /// Completed building hit directly by the latest free aim; reset at the start of each
    /// TryComponentPlacement.
    /// </summary>
    private static Guid componentAimBuilding = Guid.Empty;
    public static string BlueprintAimStatus { get; set; } = "";
    /// <summary>
    /// GoapBuildingTarget.Id of the supporting host picked with key 3, sent with free component
    /// requests; Guid.Empty means no host.
    /// </summary>
    private static Guid componentHost = Guid.Empty;
    /// <summary>
    /// Once set, later aims keep the draft yaw; it is cleared on entering component mode so the
    /// first aim takes the camera heading.
    /// </summary>
    private static bool componentYawInitialized;
    /// <summary>
    /// Building session generation captured when component mode is switched on; a mismatch makes
    /// Update leave component mode and makes PlacementKeysAvailable false.
    /// </summary>
    private static long componentGeneration;
    /// <summary>
    /// Frame number of the latest slider, button or key adjustment, or -1;
    /// ComponentAdjustedThisFrame compares it with Time.frameCount.
    /// </summary>
    private static int componentAdjustedFrame = -1;
    /// <summary>
    /// Remembers that the Alt modifier, not the player, turned grid snap off, so releasing Alt
    /// turns it back on.
    /// </summary>
    private static bool gridSuspendedByModifier;
    /// <summary>
    /// Set by the flip key; TrySocketPlacement mirrors socket yaw while it is on, and the pose
    /// label shows it.
    /// </summary>
    private static bool componentFlipped;
    private static Vector2 componentScroll;
    /// <summary>
    /// Building ids the latest aim touches; the same id may appear more than once, while
    /// assignmentCandidates receives each building only once per id.
    /// </summary>
    private static readonly List<Guid> touchedBuildings = new();
    private static readonly List<GoapBuildingTarget> assignmentCandidates = new();
    /// <summary>
    /// Overlap buffer for CollectTouchedBuildings; at most 32 colliders are examined.
    /// </summary>
    private static readonly Collider[] touchedColliders = new Collider[32];
    /// <summary>
    /// Free-placement pose (offsets, yaw, pitch, roll, grid snap) edited by sliders and keys and
    /// sent unchanged with free component requests.
    /// </summary>
    private static readonly BuildingComponentDraft componentDraft = new();
    /// <summary>
    /// Player toggle for socket snapping; SocketSnapActive also turns it off while the Ctrl
    /// modifier suspends snapping.
    /// </summary>
    private static bool socketSnap = true;
    public static string ComponentAimProblem { get; private set; } = "";
    public static string ComponentAimDetail { get; private set; } = "";
    /// <summary>
    /// Frame of the latest placement-site computation; starting at -10 keeps the two-frame ring
    /// rule in TryRangeRing false until an aim happens.
    /// </summary>
    private static int placementSiteFrame = -10;
    /// <summary>
    /// Time before which site requests are ignored; each request pushes it 0.5 seconds ahead,
    /// limiting requests to two per second.
    /// </summary>
    private float _nextSiteRequest;
    /// <summary>
    /// Maximum distance from character to component site in ReachProblem, and the ring radius shown
    /// for pending placements.
    /// </summary>
    private static readonly float ComponentWorkReach = 8f;
    /// <summary>
    /// Host and yaw from the last socket placement; PlaceBlueprint sends a socket request with only
    /// this yaw as its pose.
    /// </summary>
    private static GoapBuildingTarget componentSocketHost;
    private static double componentSocketYaw;
    /// <summary>
    /// Local-space site of the latest aim, followed by the range ring.
    /// </summary>
    private static Vector3 placementSite;
    /// <summary>
    /// The character's body is treated as a cylinder 0.5 in radius and 2 tall for clearance checks
    /// against module boxes.
    /// </summary>
    private const float ComponentBodyRadius = 0.5f;
    private const float ComponentBodyHeight = 2f;
    /// <summary>
    /// Data-module kind that may only attach to a foundation's entry edge.
    /// </summary>
    private const string EntryStepsKind = "entry-steps";
    /// <summary>
    /// Reused buffer; SelectableBlueprints clears and refills it, so a list obtained earlier
    /// changes when the method is called again.
    /// </summary>
    private static readonly List<BlueprintOption> selectableBlueprints = new();

    /// <summary>
    /// Builds the list shown in blueprint mode in two passes, modules first and facilities second,
    /// dropping null entries, entries with a blank WorksiteId and modules not bound to the current
    /// module catalog. Example: blueprints [F1, M1, F2, M2 unbound] give [M1, F1, F2].
    /// </summary>
    private static IReadOnlyList<BlueprintOption> SelectableBlueprints()
    {
        selectableBlueprints.Clear();
        for (var pass = 0; pass < 2; pass++)
            foreach (var option in GoapClientView.Blueprints)
                if (option != null && !string.IsNullOrWhiteSpace(option.WorksiteId)
                    && IsModule(option) == (pass == 0)
                    && (!IsModule(option) || ConstructionModuleVisuals.IsBoundModule(
                        option.WorksiteId,
                        GoapClientView.ModuleCatalogId,
                        GoapClientView.ModuleCatalogHash)))
                    selectableBlueprints.Add(option);
        return selectableBlueprints;
    }

    /// <summary>
    /// Returns the localization key explaining an empty list, checked in this order: view not
    /// received yet, no blueprints at all (split by building rights), modules present but the
    /// catalog not bound, and otherwise a generic no-selectable reason.
    /// </summary>
    public static string EmptyBlueprintReason()
    {
        if (!GoapClientView.ViewReceived)
            return "building_list_loading";

        // Module presence is gathered over all blueprints, not the filtered list, because unbound
        // modules are exactly the ones filtered out.
        var hasParts = false;
        foreach (var option in GoapClientView.Blueprints)
            hasParts |= IsModule(option);

        if (GoapClientView.Blueprints.Count == 0)
            return GoapClientView.BuildingRightsActive
                ? "building_list_none_known"
                : "building_list_not_released";

        if (hasParts && !ConstructionModuleVisuals.IsBoundCatalog(
            GoapClientView.ModuleCatalogId, GoapClientView.ModuleCatalogHash))
            return "building_list_catalog_mismatch";

        return "building_list_no_selectable";
    }

    /// <summary>
    /// Out-of-range indexes are ignored; a valid one also switches component mode to match whether
    /// the chosen entry is a module.
    /// </summary>
    private static void SelectBlueprint(int index)
    {
        var options = SelectableBlueprints();
        if (index < 0 || index >= options.Count)
            return;

        selectedBlueprint = index;
        SyncComponentMode();
    }

    /// <summary>
    /// Keeps component mode equal to "selected blueprint is a module"; it does nothing outside
    /// blueprint mode or without building rights, and SetComponentMode only resets the draft when
    /// the mode actually changes.
    /// </summary>
    private static void SyncComponentMode()
    {
        if (!BlueprintModeEnabled || !GoapClientView.BuildingRightsActive)
            return;

        var module = IsModule(SelectedBlueprint);
        if (module != componentMode)
            SetComponentMode(module);
    }

    /// <summary>
    /// Null outside blueprint mode or when the stored index does not fit the current list.
    /// </summary>
    public static BlueprintOption SelectedBlueprint
    {
        get
        {
            if (!BlueprintModeEnabled)
                return null;
            IReadOnlyList<BlueprintOption> options = SelectableBlueprints();
            return selectedBlueprint < 0 || selectedBlueprint >= options.Count
                ? null : options[selectedBlueprint];
        }
    }

    /// <summary>
    /// Moves the selection one step with wraparound. Example: 3 entries, index 0, direction -1
    /// gives (0 - 1 + 3) % 3 = 2. An invalid index lands on the first entry going forward and the
    /// last going back.
    /// </summary>
    private static void CycleBlueprint(int direction)
    {
        var count = SelectableBlueprints().Count;
        if (count == 0)
            return;

        if (selectedBlueprint < 0 || selectedBlueprint >= count)
            selectedBlueprint = direction > 0 ? 0 : count - 1;
        else
            selectedBlueprint =
                (selectedBlueprint + (direction > 0 ? 1 : -1) + count) % count;

        SyncComponentMode();
    }

    /// <summary>
    /// Returns the signed angle in degrees, around the local up vector, from the reference heading
    /// (world forward tilted so world up meets local up) to the camera direction flattened onto the
    /// local horizontal plane; a camera looking straight along up gives 0.
    /// </summary>
    public static float BlueprintYaw(Vector3 position, Vector3 cameraForward)
    {
        var up = FloatingOrigin.Up(position);
        var zero = Quaternion.FromToRotation(Vector3.up, up) * Vector3.forward;
        var flat = Vector3.ProjectOnPlane(cameraForward, up);
        return flat.sqrMagnitude < 1e-6f ? 0f : Vector3.SignedAngle(zero, flat, up);
    }

    /// <summary>
    /// Tilts world up onto the local up, then turns by yaw around that up; it uses the same zero
    /// heading as BlueprintYaw, so the returned yaw reproduces the camera heading.
    /// </summary>
    public static Quaternion BlueprintRotation(Vector3 position, float yaw)
    {
        var up = FloatingOrigin.Up(position);
        return Quaternion.AngleAxis(yaw, up) * Quaternion.FromToRotation(Vector3.up, up);
    }

    /// <summary>
    /// Pitch and roll apply first in the up-aligned frame, then the tilt onto local up, then the
    /// yaw around it, so yaw stays a turn about the surface normal whatever the tilt.
    /// </summary>
    public static Quaternion ComponentRotation(
        Vector3 up,
        float yaw,
        float pitch,
        float roll) =>
        Quaternion.AngleAxis(yaw, up) * Quaternion.FromToRotation(Vector3.up, up)
            * Quaternion.Euler(pitch, 0f, roll);

    /// <summary>
    /// Costs are read as semicolon-separated key=amount pairs; entries that do not split into
    /// exactly two parts are skipped. Example: "wood=4;stone=2" becomes "4× wood, 2× stone" with
    /// localized names, and no valid pair gives the "free" text. Semicolon-separated tools follow
    /// after a bar.
    /// </summary>
    private static string CostText(BlueprintOption option)
    {
        var parts = new List<string>();
        foreach (var cost in (option.Costs ?? "").Split(';'))
        {
            var pair = cost.Split('=');
            if (pair.Length == 2)
                parts.Add(pair[1] + "× " + Localization.Item(pair[0]));
        }
        var text = parts.Count > 0 ? string.Join(", ", parts) : Localization.Ui("free");
        if (!string.IsNullOrEmpty(option.Tools))
            text += " | " + Localization.Ui("tools") + ": "
                + string.Join(", ", Array.ConvertAll(option.Tools.Split(';'), Localization.Item));
        return text;
    }

    /// <summary>
    /// Builds the site-need tooltip; it returns empty for null or completed sites, without building
    /// rights, without a building identity, or when no blueprint shares the site's WorksiteId (the
    /// first match is used).
    /// </summary>
    public static string SiteNeedText(GoapBuildingTarget site)
    {
        if (site == null || site.Completed || !GoapClientView.BuildingRightsActive
            || site.BuildingId == Guid.Empty)
            return "";
        BlueprintOption option = null;
        foreach (var candidate in GoapClientView.Blueprints)
            if (candidate != null && candidate.WorksiteId == site.WorksiteId)
            { option = candidate; break; }
        if (option == null)
            return "";
        var costs = new List<string>();
        foreach (var cost in (option.Costs ?? "").Split(';'))
        {
            var pair = cost.Split('=');
            if (pair.Length != 2)
                continue;

            // A negative backpack quantity suppresses the in-backpack note, so only known counts
            // are shown.
            var available = EquipmentPanel.BackpackQuantity(pair[0]);
            costs.Add(pair[1] + "× " + Localization.Item(pair[0])
                + (available >= 0 ? $" ({Localization.Ui("building_site_in_backpack")} {available})" : ""));
        }

        var text = Localization.Ui("building_site_total_need") + " "
            + (costs.Count > 0 ? string.Join(", ", costs) : Localization.Ui("free"));
        if (!string.IsNullOrEmpty(option.Tools))
            text += " · " + Localization.Ui("tools") + ": "
                + string.Join(", ", Array.ConvertAll(option.Tools.Split(';'), Localization.Item));
        return text + "\n" + Localization.Ui("building_site_next_step");
    }

    public static string BlueprintHint(BlueprintOption option) =>
        Localization.Building(option.WorksiteId) + " (" + CostText(option) + ")";

    /// <summary>
    /// Registers this instance as Active and adds the helper components it relies on; the overlay
    /// gets its Builder reference only when it is added here.
    /// </summary>
    private void Awake()
    {
        Active = this;
        if (GetComponent<DesignerBuildPanel>() == null)
            gameObject.AddComponent<DesignerBuildPanel>();
        if (GetComponent<TargetingOverlay>() == null)
            gameObject.AddComponent<TargetingOverlay>().Builder = this;
        if (GetComponent<ObjectInteractionMenu>() == null)
            gameObject.AddComponent<ObjectInteractionMenu>();
        // Unsubscribed in OnDestroy so a destroyed instance stops receiving asset sets.
        NetworkClientPacketHandler.OnBuildableAssetsReceived += NetworkClientPacketHandler_OnBuildableAssetsReceived;
    }

    /// <summary>
    /// Static state is reset only if this is still the Active instance, so destroying an older
    /// duplicate does not wipe the modes of the one in use.
    /// </summary>
    private void OnDestroy()
    {
        NetworkClientPacketHandler.OnBuildableAssetsReceived -= NetworkClientPacketHandler_OnBuildableAssetsReceived;
        if (Active == this)
        {
            BuildingAccessPanel.ResetSession();
            BuildingRequestClient.OnBuildUiDestroyed();
            SetComponentMode(false);
            Active = null;
            craftedAsset = null;
            buildModeEnabled = false;
            BlueprintModeEnabled = false;
            selectedBlueprint = -1;
            newBuildingSelected = false;
            extensionBuilding = Guid.Empty;
            ClientWindowLayout.Release("building_bar");
            UnityUI.ShowBuildMenu = false;
        }
    }

    /// <summary>
    /// Enabling designer mode needs the world.design permission, while disabling is always allowed.
    /// Entering cancels crafted placement, component and blueprint modes and frees the cursor;
    /// leaving restores the locked cursor. The asset list is requested only when none has been
    /// received yet.
    /// </summary>
    public static void ToggleMode()
    {
        if (Active == null)
        {
            SimpleChatHandler.AddWarning(Localization.Ui("build_unavailable"));
            return;
        }

        if (!buildModeEnabled && !ClientPermissions.Has("world.design"))
        {
            SimpleChatHandler.AddError(Localization.Ui("designer_permission_denied"));
            return;
        }

        craftedAsset = null;
        buildModeEnabled = !buildModeEnabled;
        if (buildModeEnabled)
        {
            SetComponentMode(false);
            BlueprintModeEnabled = false;
            ClientInputFocus.RememberCursor();
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
        else
        {
            ClientInputFocus.RestoreCursor(CursorLockMode.Locked, false);
        }

        UnityUI.ShowBuildMenu = buildModeEnabled;
        if (!buildModeEnabled)
            ClientWindowLayout.Release("build");
        if (buildModeEnabled && !Active.HasAssetData)
            NetworkClientPacketHandler.RequestBuildableAssets();
    }

    /// <summary>
    /// Runs from the network handler; the set is only queued here and applied in Update.
    /// </summary>
    private void NetworkClientPacketHandler_OnBuildableAssetsReceived(NetAssetDataSet data)
    {
        receivedBuildables.Enqueue(data);
    }

    /// <summary>
    /// Replaces the whole buildable set; the selection falls back to 0 when it no longer fits, and
    /// an empty set is reported in chat.
    /// </summary>
    private void ApplyBuildables(NetAssetDataSet data)
    {
        _buildable = data;
        buildRows = data.Assets.Select(asset => asset.Name).ToArray();
        if (selectedObjectIndexToBuild >= data.Assets.Count)
            selectedObjectIndexToBuild = 0;
        if (data.Assets.Count == 0)
            SimpleChatHandler.AddWarning(Localization.Ui("build_empty"));
        UnityLogger.Info("[ClickToBuild] NetworkClientPacketHandler_OnAssetsDataReceived");
    }

    public bool HasAssetData => _buildable != null;

    /// <summary>
    /// Ignores indexes outside the current set and tells the designer panel the new selection.
    /// </summary>
    public void SelectAsset(int index)
    {
        if (_buildable == null || index < 0 || index >= _buildable.Assets.Count)
            return;
        selectedObjectIndexToBuild = index;
        DesignerBuildPanel.Selected(SelectedAssetName);
    }

    /// <summary>
    /// Crafted placement uses a default preset, otherwise the designer panel's. The position is
    /// lifted along local up by the preset height; the rotation faces the camera heading and then
    /// applies the preset pitch, yaw and roll in that frame.
    /// </summary>
    public void PlacementTransform(Vector3 anchor, out Vector3 position, out Quaternion rotation)
    {
        var p = CraftedPlacementActive ? new PlacementPreset() : DesignerBuildPanel.Current;
        position = anchor + FloatingOrigin.Up(anchor) * p.Height;
        rotation = BlueprintRotation(anchor, BlueprintYaw(
            anchor,
            LocalUserCharacterCamera.transform.forward))
            * Quaternion.Euler(p.Pitch, p.Yaw, p.Roll);
    }

    public static string UsageHint => Localization.Ui("build_usage");

    /// <summary>
    /// Holding either Alt key makes the build key open designer mode instead of blueprint mode.
    /// </summary>
    public static bool DesignerModifierHeld =>
        Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);

    public static void ToggleBuildMenu()
    {
        if (DesignerModifierHeld)
            ToggleMode();
        else
            ToggleBlueprintMode();
    }

    /// <summary>
    /// Crafted placement wins; otherwise the lowercased name of the clamped selected asset, or null
    /// while no data or an empty set is loaded.
    /// </summary>
    public string SelectedAssetName
    {
        get
        {
            if (craftedAsset != null)
                return craftedAsset;
            if (!HasAssetData || _buildable.Assets.Count <= 0)
                return null;
            return _buildable.Assets[Mathf.Clamp(selectedObjectIndexToBuild,
                0, _buildable.Assets.Count - 1)].Name.ToLower();
        }
    }

    /// <summary>
    /// Finds the asset whose mapped item key equals itemKey (the first match wins) and requires its
    /// generated prefab path to be in the asset cache already. On success it leaves designer,
    /// component and blueprint modes and stores the path, which starts crafted placement.
    /// </summary>
    public static bool StartCraftedPlacement(string itemKey)
    {
        if (Active == null)
        {
            SimpleChatHandler.AddWarning(Localization.Ui("build_unavailable"));
            return false;
        }

        string asset = null;
        foreach (var entry in CraftedPlacement.ItemByAsset)
            if (entry.Value == itemKey) { asset = entry.Key; break; }
        if (asset == null)
        {
            SimpleChatHandler.AddError(Localization.Ui("crafted_not_placeable"));
            return false;
        }

        string serverPath = "assets/thirdparty/designer/generated/" + asset + ".prefab";
        if (!AssetCache.Memory.ContainsKey(serverPath))
        {
            SimpleChatHandler.AddError(Localization.Ui("crafted_asset_missing"));
            return false;
        }

        if (buildModeEnabled)
            ToggleMode();
        SetComponentMode(false);
        BlueprintModeEnabled = false;
        craftedAsset = serverPath;
        ClientInputFocus.ConsumeGameplayFrame();
        return true;
    }

    public Transform Character => LocalCharacter;

    /// <summary>
    /// With no character it reports in reach with distance 0. Otherwise it converts both positions
    /// and up vectors to System.Numerics, measures with TrunkReach.Distance and compares with
    /// BuildReach.
    /// </summary>
    public bool InTrunkReach(Vector3 trunkBase, Vector3 trunkUp, float radius, float height,
        out float distance)
    {
        var character = LocalCharacter;
        distance = 0f;
        if (character == null)
            return true;

        var up = FloatingOrigin.Up(character.position);
        distance = (float)TrunkReach.Distance(
            ToNumerics(character.position), ToNumerics(up),
            ToNumerics(trunkBase), ToNumerics(trunkUp),
            radius, height);
        return distance <= BuildReach;
    }

    private static System.Numerics.Vector3 ToNumerics(Vector3 v) => new(v.x, v.y, v.z);

    /// <summary>
    /// Straight-line check against BuildReach; true when no character is found.
    /// </summary>
    public bool InReach(Vector3 point)
    {
        var character = LocalCharacter;
        return character == null
            || Vector3.Distance(character.position, point) <= BuildReach;
    }

    /// <summary>
    /// Looks up the InputClient once and caches it; while none exists the scene search repeats on
    /// every read.
    /// </summary>
    private Transform LocalCharacter
    {
        get
        {
            if (_input == null)
                _input = FindObjectOfType<InputClient>();
            return _input != null && _input.Character != null ? _input.Character.transform : null;
        }
    }

    /// <summary>
    /// The screen point is the automation override if set, else the screen centre when the cursor
    /// is locked, else the mouse. RaycastAll includes trigger colliders and does not order its
    /// hits, so they are sorted nearest first. The local character's own colliders are skipped, as
    /// are triggers that belong to neither an NPC nor a building target.
    /// </summary>
    public bool TryRaycastFromCamera(out RaycastHit result)
    {
        result = default;
        if (LocalUserCharacterCamera == null)
            return false;

        var screen = AutomationAimScreen ?? (Cursor.lockState == CursorLockMode.Locked
            ? new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f)
            : Input.mousePosition);
        var hits = Physics.RaycastAll(LocalUserCharacterCamera.ScreenPointToRay(screen),
            CameraRayDistance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Collide);
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));

        var self = LocalCharacter;
        foreach (var hit in hits)
        {
            if (self != null && hit.transform.IsChildOf(self))
                continue;
            if (hit.collider.isTrigger && hit.collider.GetComponentInParent<NpcTarget>() == null
                && hit.collider.GetComponentInParent<GoapBuildingTarget>() == null)
                continue;
            result = hit;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Warns with the reach limit in the message when the point is too far.
    /// </summary>
    private bool IsWithinReach(Vector3 point)
    {
        _ = LocalCharacter;
        if (InReach(point))
            return true;

        SimpleChatHandler.AddWarning(string.Format(CultureInfo.CurrentCulture,
            Localization.Ui("build_out_of_reach"), BuildReach));
        return false;
    }

    /// <summary>
    /// A trigger hit means a planned site or an occupied spot, so only a warning is shown. Reach is
    /// checked at the hit and again at the final lifted position, the asset must be cached, and
    /// designer drafts must be valid. The request carries a world-space position, the rotation, the
    /// preset's scale, height and storage, and whether it is a crafted placement.
    /// </summary>
    public void RequestBuild(RaycastHit hit)
    {
        if (hit.collider.isTrigger)
        {
            SimpleChatHandler.AddWarning(
                hit.collider.GetComponentInParent<GoapBuildingTarget>() != null
                    ? Localization.Ui("building_aim_planned_site")
                    : Localization.Ui("build_blocked_by_someone"));
            return;
        }

        if (!IsWithinReach(hit.point))
            return;

        var spawnAssetId = SelectedAssetName;
        if (!AssetCache.Memory.ContainsKey(spawnAssetId))
        {
            UnityLogger.Error($"[ClickToBuild] Asset '{spawnAssetId}' is not in the asset cache.");
            SimpleChatHandler.AddWarning(Localization.Ui("build_asset_not_loaded"));
            return;
        }

        if (!CraftedPlacementActive && !DesignerBuildPanel.ValidDraft)
        {
            SimpleChatHandler.AddError(Localization.Ui("designer_invalid_preset"));
            return;
        }

        PlacementTransform(hit.point, out var position, out var rotation);
        if (!IsWithinReach(position))
            return;
        // Reads the same preset source as PlacementTransform, so the sent values match the
        // computed pose.
        var preset = CraftedPlacementActive ? new PlacementPreset() : DesignerBuildPanel.Current;

        UnityLogger.Info($"[ClickToBuild] RequestSpawnObject({spawnAssetId}) at {position} [{hit.transform.root.name}]");
        GameClient.RequestSpawnObject(spawnAssetId,
            UnitySerializer.ToSVector3(FloatingOrigin.ToWorldVector3(position)),
            UnitySerializer.ToSQuaternion(rotation), preset.Scale, preset.Height,
            preset.Storage, CraftedPlacementActive);
        // Crafted placement ends after one request, whatever the server answers.
        craftedAsset = null;
    }

    /// <summary>
    /// Roots named "Level" are reported as terrain; any other root is reported by its own name.
    /// </summary>
    private static string Describe(RaycastHit hit) =>
        hit.transform.root.name == "Level" ? "Terrain" : hit.transform.root.name;

    public static bool TryPickVegetation(RaycastHit hit, out string resourceId, out string species)
        => TryPickVegetation(hit, out resourceId, out species, out _);

    /// <summary>
    /// Rebuilds the camera ray from the screen centre or mouse (without the automation override)
    /// and lets VegetationPicking match it against the hit; all outputs are default on failure.
    /// </summary>
    public static bool TryPickVegetation(RaycastHit hit, out string resourceId,
        out string species, out VegetationInstance picked)
    {
        resourceId = null;
        species = null;
        picked = default;

        var camera = Active?.LocalUserCharacterCamera;
        if (camera == null)
            return false;

        var screen = Cursor.lockState == CursorLockMode.Locked
            ? new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f)
            : Input.mousePosition;
        return VegetationPicking.TryPick(camera.ScreenPointToRay(screen),
            hit, out resourceId, out species, out picked);
    }

    public static bool TryFindPickup(Vector3 position, out string resourceId, out string species,
        Func<string, bool> speciesFilter = null)
        => TryFindPickup(position, out resourceId, out species, out _, speciesFilter);

    /// <summary>
    /// Searches the Details layer within PickupRadius of position for the nearest candidate whose
    /// catalog entry is pickable, that passes both optional filters and that IsInSight reaches from
    /// position. The resource id is formatted from chunk, layer and instance index.
    /// </summary>
    public static bool TryFindPickup(
        Vector3 position,
        out string resourceId,
        out string species,
        out VegetationInstance picked,
        Func<string, bool> speciesFilter = null,
        Func<VegetationInstance, bool> instanceFilter = null)
    {
        resourceId = null;
        species = null;
        picked = default;
        var view = MapManager.ProceduralView;
        if (view == null || view.Vegetation == null)
            return false;

        var catalog = view.Vegetation.Catalog;
        if (!view.Vegetation.FindNearest(FloatingOrigin.ToWorld(position), PickupRadius,
            PickupLayers, candidate => catalog[(int)candidate.Species].Pickable
                && (speciesFilter == null || speciesFilter(catalog[(int)candidate.Species].Id))
                && (instanceFilter == null || instanceFilter(candidate))
                && IsInSight(position, FloatingOrigin.ToLocal(candidate.Position), PickupDepth),
            out var chunk, out var layer, out var nearest))
            return false;

        resourceId = VegetationId.Format(chunk, layer, nearest.Index);
        species = catalog[(int)nearest.Species].Id;
        picked = nearest;
        return true;
    }

    /// <summary>
    /// Hits this close before the target do not count as blockers, so the ground the resource
    /// stands on does not reject it.
    /// </summary>
    private const float PickupDepth = 1.2f;

    /// <summary>
    /// Rejects pickups through solid ground: the ray from the character's eye to
    /// the resource must reach it unobstructed.
    /// </summary>
    public static bool IsInSight(Vector3 characterPosition, Vector3 point,
        float tolerance = PickupDepth)
    {
        // Both ends use their own local up: the eye sits 1.6 above the character and the target
        // 0.2 above the point.
        var up = FloatingOrigin.Up(characterPosition);
        var eye = characterPosition + up * BuildRequestEyeHeight;
        var target = point + FloatingOrigin.Up(point) * 0.2f;
        var toTarget = target - eye;
        var distance = toTarget.magnitude;
        // Points almost at eye level are treated as visible without a ray.
        if (distance < 0.05f)
            return true;

        var count = Physics.RaycastNonAlloc(eye, toTarget / distance, sightHits,
            distance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        // Hits closer than 0.5 to the eye are ignored. Example: distance 10 and tolerance 1.2 give
        // a cutoff of 8.8, so a hit at 5 blocks, a hit at 9 does not, and a hit at 0.3 is ignored.
        for (var i = 0; i < count; i++)
            if (sightHits[i].distance >= 0.5f
                && sightHits[i].distance < distance - tolerance)
                return false;

        return true;
    }

    /// <summary>
    /// Prefers the focused pickup when it is in reach; otherwise it searches around the character
    /// and warns with PickupRadius when nothing is found.
    /// </summary>
    private void Pickup()
    {
        var character = LocalCharacter;
        if (character == null)
            return;

        if (TargetingOverlay.TryGetFocus(out var focus)
            && focus.Kind == TargetingOverlay.FocusKind.Pickup
            && focus.InReach)
        {
            UnityLogger.Info($"[ClickToBuild] Pickup request {focus.ResourceId} ({focus.Species})");
            GameClient.RequestDestroyWorldEntity(focus.ResourceId);
            return;
        }

        if (!TryFindPickup(character.position, out var resourceId, out var species))
        {
            SimpleChatHandler.AddWarning(string.Format(CultureInfo.CurrentCulture,
                Localization.Ui("pickup_nothing_near"), PickupRadius));
            return;
        }

        UnityLogger.Info($"[ClickToBuild] Pickup request {resourceId} ({species})");
        GameClient.RequestDestroyWorldEntity(resourceId);
    }

    /// <summary>
    /// Tries vegetation first, with reach measured at the instance rather than the hit point, then
    /// building targets, then world entities. Buildings need the removal permission unless building
    /// rights are active, and with rights they also need a building identity; the request uses the
    /// building's RequestId.
    /// </summary>
    private void RequestDestroy(RaycastHit hit)
    {
        if (TryPickVegetation(hit, out var resourceId, out var species, out var picked))
        {
            if (!IsWithinReach(FloatingOrigin.ToLocal(picked.Position)))
                return;
            UnityLogger.Info($"[ClickToBuild] Harvest request {resourceId} ({species}) at {hit.point}");
            GameClient.RequestDestroyWorldEntity(resourceId);
            return;
        }

        var building = hit.collider.GetComponentInParent<GoapBuildingTarget>();
        if (building != null)
        {
            if (!GoapClientView.BuildingRightsActive
                && !ClientPermissions.Has("world.building.remove"))
            {
                SimpleChatHandler.AddError(Localization.Ui("build_remove_permission_missing"));
                return;
            }
            if (GoapClientView.BuildingRightsActive && building.BuildingId == Guid.Empty)
            {
                SimpleChatHandler.AddError(Localization.Ui("building_request_identity_missing"));
                return;
            }
            if (!IsWithinReach(hit.point))
                return;
            if (GameClient.RequestDestroyWorldEntity(building.RequestId))
                UnityLogger.Info(
                    $"[ClickToBuild] Remove building request {building.Id} ({building.WorksiteId})");
            return;
        }

        WorldEntityComponent component = hit.transform.GetComponentInParent<WorldEntityComponent>();
        if (component == null)
        {
            SimpleChatHandler.AddWarning(Localization.Ui("build_not_removable"));
            UnityLogger.Info($"[ClickToBuild] Destroy target '{hit.collider.name}' (root '{hit.transform.root.name}') at {hit.point} has no WorldEntityComponent.");
            return;
        }
        if (!IsWithinReach(hit.point))
            return;
        UnityLogger.Info($"[ClickToBuild] RequestDestroyWorldEntity({component.Id})");
        GameClient.RequestDestroyWorldEntity(component.Id.ToString());
    }

    public static bool BlueprintModeEnabled { get; private set; }
    // Until the first aim it is a new building, so the build bar can say so.
    public static BuildAssignment ComponentAssignment { get; private set;} = new BuildAssignment(BuildAssignmentKind.New, Guid.Empty, false);
    /// <summary>
    /// Resolved from whether any placement is active, whether the cursor is locked, and whether the
    /// pointer is over a window or an IMGUI control is held.
    /// </summary>
    public static BuildCursorState CursorState => BuildPlacementControls.Resolve(
        BlueprintModeEnabled || CraftedPlacementActive,
        Cursor.lockState == CursorLockMode.Locked,
        ClientWindowLayout.PointerOverWindow || GUIUtility.hotControl != 0);

    /// <summary>
    /// True when the key is bound to any default action other than "roll".
    /// </summary>
    private static bool BoundWhilePlacing(KeyCode key)
    {
        foreach (var action in KeyBindings.Defaults.Keys)
            if (action != "roll" && KeyBindings.Get(action) == key)
                return true;
        return false;
    }

    /// <summary>
    /// Any stored setting value other than "false" leaves the suspension enabled; it never applies
    /// while a keyboard modal is open or chat is typing, and ModifierHeld decides using whether
    /// each side's key is bound to an action.
    /// </summary>
    private static bool ModifierSuspends(string setting, KeyCode left, KeyCode right) =>
        UserSettings.Get("ui", setting) != "false"
        && !ClientInputFocus.HasKeyboardModal && !SimpleChatHandler.IsTyping
        && BuildPlacementControls.ModifierHeld(
            Input.GetKey(left), Input.GetKey(right),
            BoundWhilePlacing(left), BoundWhilePlacing(right));

    public static bool SnapSuspended => ModifierSuspends(
        "buildCtrlSuspendsSnap", KeyCode.LeftControl, KeyCode.RightControl);
    public static bool GridSuspended => ModifierSuspends(
        "buildAltSuspendsGrid", KeyCode.LeftAlt, KeyCode.RightAlt);
    /// <summary>
    /// Effective socket snap: the player toggle, turned off while Ctrl suspends snapping.
    /// </summary>
    public static bool SocketSnapActive => BuildPlacementControls.Effective(
        socketSnap, true, SnapSuspended);
    public static bool GridActive => componentDraft.Snap;
    /// <summary>
    /// Counts snap that Alt has suspended as still enabled, so the grid button shows the player's
    /// setting.
    /// </summary>
    public static bool GridEnabled => componentDraft.Snap || gridSuspendedByModifier;

    /// <summary>
    /// While Alt suspends the grid in component mode, snap is turned off once and the flag
    /// remembers it; releasing restores snap. If snap was already off when Alt went down nothing is
    /// remembered, so release leaves it off.
    /// </summary>
    private static void UpdateGridSuspension()
    {
        var suspended = ComponentModeEnabled && GridSuspended;
        if (suspended && !gridSuspendedByModifier && componentDraft.Snap)
        {
            componentDraft.Snap = false;
            gridSuspendedByModifier = true;
        }
        else if (!suspended && gridSuspendedByModifier)
        {
            componentDraft.Snap = true;
            gridSuspendedByModifier = false;
        }
    }

    /// <summary>
    /// Inverts GridEnabled and forgets any suspension. Example: during suspension Snap is false and
    /// the flag true, so GridEnabled is true and the toggle sets Snap false for good.
    /// </summary>
    private static void ToggleGrid()
    {
        var enabled = !GridEnabled;
        gridSuspendedByModifier = false;
        componentDraft.Snap = enabled;
        ClientInputFocus.ConsumeGameplayFrame();
    }
    public static HostedSocketKind ComponentSocketKind { get; private set; }

    /// <summary>
    /// Outputs the ring centre, radius and character distance; false when no character exists or no
    /// site applies.
    /// </summary>
    public static bool TryRangeRing(out Vector3 center, out float radius, out float distance)
    {
        center = placementSite;
        radius = ComponentWorkReach;
        distance = 0f;
        var character = Active != null ? Active.LocalCharacter : null;
        if (character == null)
            return false;
        // A pending placement owns the ring for a couple of frames so releasing the
        // button can't blink it off.
        if (ComponentModeEnabled && Time.frameCount - placementSiteFrame <= 2)
        {
            distance = Vector3.Distance(character.position, placementSite);
            return WorkRangeRing.ShouldShow(true, radius, distance);
        }
        // Outside the grace frames the ring follows an inspected or focused site and that site's
        // own work reach.
        var target = RangeRingSite();
        if (target == null)
            return false;
        center = target.LocalOrigin;
        radius = target.WorkReach;
        target.InWorkReach(character.position, out distance);
        return WorkRangeRing.ShouldShow(true, radius, distance);
    }

    /// <summary>The site the reach ring should follow: the inspected one, else the
    /// focused deliverable one.</summary>
    private static GoapBuildingTarget RangeRingSite()
    {
        // The crafting panel's open worksite takes precedence over the focused building.
        var open = CraftingPanel.ActiveWorksite;
        if (open != null)
            return open;

        if (TargetingOverlay.TryGetFocus(out var focus)
            && focus.Kind == TargetingOverlay.FocusKind.Building
            && IsDeliverableSite(focus.Building))
            return focus.Building;

        return null;
    }

    /// <summary>
    /// Deliverable means not completed and, with building rights, having a building identity;
    /// without rights it must be a player site.
    /// </summary>
    private static bool IsDeliverableSite(GoapBuildingTarget building)
    {
        return building != null
            && !building.Completed
            && (GoapClientView.BuildingRightsActive
                ? building.BuildingId != Guid.Empty
                : building.IsPlayerSite);
    }

    /// <summary>
    /// Returns a problem key or "". Distance beyond ComponentWorkReach fails first; hosted
    /// placements pass when the body stays clear of the module box; otherwise the flat distance
    /// must exceed half the footprint diagonal plus the body radius. Example: size X 4 and Z 3 give
    /// a diagonal of 5, so flat distances up to 3.0 are too close.
    /// </summary>
    private static string ReachProblem(
        Vector3 actor,
        Vector3 site,
        BlueprintOption option,
        bool hosted,
        Quaternion rotation)
    {
        if ((actor - site).magnitude > ComponentWorkReach)
            return "building_aim_out_of_range";

        if (hosted && BodyClearOfModule(actor - site, rotation, option))
            return "";

        var up = FloatingOrigin.Up(site);
        var flat = Vector3.ProjectOnPlane(actor - site, up);
        var footprint = Mathf.Sqrt((float)(option.Size.X * option.Size.X
            + option.Size.Z * option.Size.Z)) * 0.5f;
        if (flat.magnitude <= footprint + ComponentBodyRadius)
            return "building_aim_too_close";
        return "";
    }

    /// <summary>Whether the character's body stays clear of the module, in module space.</summary>
    private static bool BodyClearOfModule(Vector3 offset, Quaternion rotation,
        BlueprintOption option)
    {
        // The offset is rotated into module space; the body spans local y to y + 2 and the module
        // 0 to Size.Y, with the x and z half-sizes widened by the body radius. The body is clear
        // unless it overlaps in height and in both horizontal axes.
        var local = Quaternion.Inverse(rotation) * offset;
        var over = local.y < (float)option.Size.Y
            && local.y + ComponentBodyHeight > 0f;
        var within = Mathf.Abs(local.x) < (float)option.Size.X * 0.5f + ComponentBodyRadius
            && Mathf.Abs(local.z) < (float)option.Size.Z * 0.5f + ComponentBodyRadius;
        return !(over && within);
    }
    public static bool ComponentModeEnabled => componentMode && BlueprintModeEnabled;
    /// <summary>
    /// Lets other code tell that a rotation or offset change happened during this frame.
    /// </summary>
    public static bool ComponentAdjustedThisFrame => ComponentModeEnabled
        && componentAdjustedFrame == Time.frameCount;

    /// <summary>
    /// Module status comes from the reserved module id, not from catalog binding.
    /// </summary>
    private static bool IsModule(BlueprintOption option) =>
        option != null && ConstructionModuleVisuals.IsReservedModuleId(option.WorksiteId);

    /// <summary>
    /// Entering turns designer mode off, makes a new building the non-explicit default, puts an
    /// invalid selection on the first entry and syncs component mode; the cursor is locked only
    /// when no modal, inventory or map is open and not in batch mode. Leaving turns component mode
    /// off, drops the target choice and releases the building windows.
    /// </summary>
    public static void ToggleBlueprintMode()
    {
        craftedAsset = null;
        if (BlueprintModeEnabled)
            SetComponentMode(false);
        BlueprintModeEnabled = !BlueprintModeEnabled;
        if (BlueprintModeEnabled)
        {
            buildModeEnabled = false;
            UnityUI.ShowBuildMenu = false;
            newBuildingSelected = true;
            newBuildingExplicit = false;
            extensionBuilding = Guid.Empty;
            var options = SelectableBlueprints();
            if (selectedBlueprint < 0 || selectedBlueprint >= options.Count)
                selectedBlueprint = 0;
            SyncComponentMode();

            if (!ClientInputFocus.HasKeyboardModal && !UnityUI.ShowInventory
                && !WorldMap.IsOpen && !Application.isBatchMode)
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }
        }
        else
        {
            newBuildingSelected = false;
            extensionBuilding = Guid.Empty;
            ClientWindowLayout.Release("build");
            ClientWindowLayout.Release("building_bar");
            ClientWindowLayout.Release("building_help");
        }
    }

    /// <summary>
    /// Requires building rights and a building identity. It enters blueprint mode if needed, then
    /// targets the building as an extension and clears any supporting host.
    /// </summary>
    private void SelectExtension(GoapBuildingTarget target)
    {
        if (!GoapClientView.BuildingRightsActive || target == null
            || target.BuildingId == Guid.Empty)
        {
            SimpleChatHandler.AddWarning(Localization.Ui("building_request_identity_missing"));
            return;
        }
        if (!BlueprintModeEnabled)
            ToggleBlueprintMode();
        newBuildingSelected = false;
        extensionBuilding = target.BuildingId;
        componentHost = Guid.Empty;
        SimpleChatHandler.AddMessage(Localization.Ui("building_request_extension_selected"));
    }

    /// <summary>
    /// Marks the new-building choice as explicit, which also turns off automatic extension in
    /// EffectiveExtension.
    /// </summary>
    private static void SelectNewBuilding()
    {
        newBuildingSelected = true;
        newBuildingExplicit = true;
        extensionBuilding = Guid.Empty;
        componentHost = Guid.Empty;
        ClientInputFocus.ConsumeGameplayFrame();
    }

    /// <summary>
    /// Does nothing when the mode is unchanged; otherwise it clears the host and the adjusted
    /// frame. Enabling resets the draft, turns grid snap on, lets the next aim take the camera yaw
    /// and records the session generation.
    /// </summary>
    private static void SetComponentMode(bool enabled)
    {
        if (componentMode == enabled)
            return;
        componentMode = enabled;
        componentHost = Guid.Empty;
        componentAdjustedFrame = -1;
        if (enabled)
        {
            componentDraft.Reset();
            componentFlipped = false;
            gridSuspendedByModifier = false;
            componentDraft.Snap = true;
            componentYawInitialized = false;
            componentGeneration = ClientLogin.BuildingSessionGeneration;
        }
        ClientInputFocus.ConsumeGameplayFrame();
    }

    /// <summary>
    /// Picks the first list entry of the opposite kind, where modules come first, or warns that
    /// none exist.
    /// </summary>
    private static void ToggleComponentMode()
    {
        if (!BlueprintModeEnabled || !GoapClientView.BuildingRightsActive)
            return;

        var options = SelectableBlueprints();
        var wantModule = !IsModule(SelectedBlueprint);
        for (var i = 0; i < options.Count; i++)
        {
            if (IsModule(options[i]) != wantModule)
                continue;

            SelectBlueprint(i);
            ClientInputFocus.ConsumeGameplayFrame();
            return;
        }
        SimpleChatHandler.AddWarning(Localization.Ui(wantModule
            ? "building_list_no_parts" : "building_list_no_facilities"));
    }

    /// <summary>
    /// The aimed building needs both a target id and a building id; it becomes both the extension
    /// target and the supporting host.
    /// </summary>
    private void SelectComponentHost()
    {
        if (!TryRaycastFromCamera(out var hit))
        {
            SimpleChatHandler.AddWarning(Localization.Ui("building_component_no_host"));
            return;
        }
        var target = hit.collider.GetComponentInParent<GoapBuildingTarget>();
        if (target == null || target.Id == Guid.Empty || target.BuildingId == Guid.Empty)
        {
            SimpleChatHandler.AddWarning(Localization.Ui("building_component_no_host"));
            return;
        }
        newBuildingSelected = false;
        extensionBuilding = target.BuildingId;
        componentHost = target.Id;
        SimpleChatHandler.AddMessage(Localization.Ui("building_component_host_selected"));
    }

    /// <summary>
    /// Computes the preview pose for the current aim and records any problem in
    /// ComponentAimProblem. Per-aim outputs and lists are reset first, because the build bar and
    /// PlaceBlueprint read them after each call.
    /// </summary>
    public bool TryComponentPlacement(RaycastHit hit, out Vec3d position, out Quaternion rotation)
    {
        position = default;
        rotation = Quaternion.identity;
        ComponentSocketKind = HostedSocketKind.None;
        componentSocketHost = null;
        componentAimBuilding = Guid.Empty;
        ComponentAimProblem = "";
        ComponentAimDetail = "";
        touchedBuildings.Clear();
        assignmentCandidates.Clear();
        // Only these preconditions return false; every later path returns true, and problems
        // travel in ComponentAimProblem instead.
        if (!ComponentModeEnabled || hit.collider == null || LocalUserCharacterCamera == null)
            return false;
        // A socket pose always extends the socket host; foundation-side placements are not treated
        // as hosted, so they get the flat footprint clearance check.
        if (TrySocketPlacement(hit, out position, out rotation))
        {
            touchedBuildings.Add(componentSocketHost.BuildingId);
            placementSite = FloatingOrigin.ToLocal(position);
            placementSiteFrame = Time.frameCount;
            ComponentAssignment = new BuildAssignment(
                BuildAssignmentKind.Extension, componentSocketHost.BuildingId,
                acknowledged: true);
            // Foundation-side placement may already have set a terrain or overlap problem, which
            // keeps priority over reach.
            if (ComponentAimProblem == ""
                && SelectedBlueprint != null && LocalCharacter != null)
                ComponentAimProblem = ReachProblem(
                    LocalCharacter.position,
                    FloatingOrigin.ToLocal(position), SelectedBlueprint,
                    ComponentSocketKind != HostedSocketKind.FoundationSide, rotation);
            return true;
        }

        var host = hit.collider.GetComponentInParent<GoapBuildingTarget>();
        var unfinished = host != null && !host.Completed;
        // A completed building under the aim becomes an assignment candidate, except when placing
        // a foundation.
        if (host != null && host.Completed && host.BuildingId != Guid.Empty
            && SelectedBlueprint != null
            && !string.Equals(SelectedBlueprint.WorksiteId,
                "construction.module.foundation.v1", StringComparison.Ordinal))
            componentAimBuilding = host.BuildingId;

        // The first aim after entering component mode takes the camera heading; later aims keep
        // the draft yaw.
        if (!componentYawInitialized)
        {
            componentDraft.Yaw = BlueprintYaw(hit.point,
                LocalUserCharacterCamera.transform.forward);
            componentYawInitialized = true;
        }
        // Offsets are applied in the zero-yaw frame at the hit point, so they follow the local up
        // but not the draft yaw; each resulting world coordinate then passes through
        // componentDraft.Position.
        var baseRotation = BlueprintRotation(hit.point, 0f);
        var offset = new Vector3(
            (float)componentDraft.OffsetX,
            (float)componentDraft.OffsetY,
            (float)componentDraft.OffsetZ);
        var world = FloatingOrigin.ToWorld(hit.point + baseRotation * offset);
        position = new Vec3d(
            componentDraft.Position(world.X),
            componentDraft.Position(world.Y),
            componentDraft.Position(world.Z));
        var local = FloatingOrigin.ToLocal(position);

        // A free foundation is fitted onto the terrain beneath it.
        var chosenOption = SelectedBlueprint;
        // Only foundations without a supporting host are fitted to the terrain.
        if (chosenOption != null
            && componentHost == Guid.Empty
            && string.Equals(chosenOption.WorksiteId,
                "construction.module.foundation.v1", StringComparison.Ordinal))
        {
            var up = FloatingOrigin.Up(local);
            var pitch = (float)componentDraft.Angle(componentDraft.Pitch);
            var roll = (float)componentDraft.Angle(componentDraft.Roll);
            float spread;
            string fit;
            string where;
            Vector3 fitted;
            float gap;
            bool ok;
            // An untilted foundation is fitted as a yawed rectangle with its own spread limit; a
            // tilted one uses a circular sample radius from its footprint and a fixed spread of
            // 0.3 for the detail text.
            if (pitch == 0f && roll == 0f)
            {
                // Measured on its own footprint, so a yawed base spanning wider terrain
                // than the aimed centre labels itself uneven rather than off the ground.
                var yawed = ComponentRotation(
                    up, (float)componentDraft.Angle(componentDraft.Yaw), 0f, 0f);
                spread = FoundationTerrainFit
                    .MaxRectangleSpread((float)chosenOption.Size.Y);
                ok = FoundationTerrainFit.TryFitRectangle(
                    local, up,
                    yawed * Vector3.right, yawed * Vector3.forward,
                    (float)chosenOption.Size.X, (float)chosenOption.Size.Z, (float)chosenOption.Size.Y,
                    out fitted, out gap, out fit, out where);
            }
            else
            {
                spread = 0.3f;
                ok = FoundationTerrainFit.TryFit(local, up,
                    FoundationTerrainFit.SampleRadius(
                        (float)chosenOption.Size.X, (float)chosenOption.Size.Z),
                    out fitted, out gap, out fit, out where);
            }
            if (ok)
            {
                // The fitted point replaces the computed height, and the vertical offset is added
                // again along local up.
                local = fitted + up * (float)componentDraft.OffsetY;
                position = FloatingOrigin.ToWorld(local);
            }
            else
            {
                // Fit codes map to problem keys: "uneven" and "no_contact" to uneven,
                // "not_terrain" to obstructed, anything else to no ground; the gap detail appears
                // only for an uneven fit with a finite gap.
                ComponentAimProblem = fit == "uneven" || fit == "no_contact"
                    ? "building_aim_uneven"
                    : fit == "not_terrain" ? "building_aim_obstructed" : "building_aim_no_ground";
                if (fit == "uneven" && !float.IsInfinity(gap))
                    ComponentAimDetail = string.Format(
                        CultureInfo.CurrentCulture,
                        Localization.Ui("building_aim_height_difference"),
                        gap, spread);
            }
        }

        // An unfinished host is reported only when no terrain problem was found first.
        if (ComponentAimProblem == "" && unfinished)
            ComponentAimProblem = "building_aim_host_unfinished";
        rotation = ComponentRotation(FloatingOrigin.Up(local),
            (float)componentDraft.Angle(componentDraft.Yaw),
            (float)componentDraft.Angle(componentDraft.Pitch),
            (float)componentDraft.Angle(componentDraft.Roll));
        // Module-space clearance is used only with a chosen host and zero pitch and roll; any
        // other placement uses the flat footprint rule.
        if (ComponentAimProblem == "" && chosenOption != null && LocalCharacter != null)
            ComponentAimProblem = ReachProblem(
                LocalCharacter.position, local, chosenOption,
                componentHost != Guid.Empty
                    && componentDraft.Angle(componentDraft.Pitch) == 0
                    && componentDraft.Angle(componentDraft.Roll) == 0,
                rotation);
        placementSite = local;
        placementSiteFrame = Time.frameCount;
        if (componentAimBuilding != Guid.Empty)
        {
            touchedBuildings.Add(componentAimBuilding);
            assignmentCandidates.Add(host);
        }
        // Non-foundation modules also collect every building their box overlaps, which can make
        // the assignment ambiguous.
        if (chosenOption != null && !string.Equals(chosenOption.WorksiteId,
            "construction.module.foundation.v1", StringComparison.Ordinal))
            CollectTouchedBuildings(local, rotation, chosenOption);
        // Assignment comes from the explicit extension, the explicit new choice and the touched
        // buildings; an ambiguous result blocks placement unless an earlier problem was found.
        ComponentAssignment = BuildPlacementControls.Assign(
            extensionBuilding, newBuildingExplicit, touchedBuildings);
        if (ComponentAimProblem == ""
            && ComponentAssignment.Kind == BuildAssignmentKind.Ambiguous)
            ComponentAimProblem = "building_aim_choose_building";
        return true;
    }

    /// <summary>Collects whatever buildings the placed model would overlap.</summary>
    private static void CollectTouchedBuildings(
        Vector3 root,
        Quaternion rotation,
        BlueprintOption option)
    {
        // The box rises from the root along rotated up by half the height and is padded 0.05 on
        // each side; triggers are included, colliders without a building identity are skipped, and
        // each building is added as a candidate once per id.
        var half = new Vector3((float)option.Size.X, (float)option.Size.Y, (float)option.Size.Z) * 0.5f
            + Vector3.one * 0.05f;
        var center = root + rotation * Vector3.up * (float)(option.Size.Y * 0.5);
        var count = Physics.OverlapBoxNonAlloc(center, half, touchedColliders,
            rotation, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Collide);
        for (var i = 0; i < count; i++)
        {
            var building = touchedColliders[i] != null
                ? touchedColliders[i].GetComponentInParent<GoapBuildingTarget>() : null;
            if (building == null || building.BuildingId == Guid.Empty)
                continue;
            if (!touchedBuildings.Contains(building.BuildingId))
                assignmentCandidates.Add(building);
            touchedBuildings.Add(building.BuildingId);
        }
    }

    /// <summary>
    /// Screen point to aim at instead of the mouse; cleared when automation leaves
    /// blueprint mode.
    /// </summary>
    public static Vector3? AutomationAimScreen { get; set; }

    /// <summary>
    /// Enter component mode on <paramref name="worksiteId"/>.
    /// </summary>
    public static bool AutomationSelectComponent(string worksiteId)
    {
        // Requires building rights. The last entry with a matching WorksiteId is chosen, and
        // component mode is forced on; Update's SyncComponentMode turns it back off if that entry
        // is not a module.
        if (!GoapClientView.BuildingRightsActive)
            return false;

        if (!BlueprintModeEnabled)
            ToggleBlueprintMode();

        var options = SelectableBlueprints();
        var index = -1;
        for (var i = 0; i < options.Count; i++)
            if (string.Equals(options[i].WorksiteId, worksiteId, StringComparison.Ordinal))
                index = i;
        if (index < 0)
            return false;

        selectedBlueprint = index;
        if (!componentMode)
            SetComponentMode(true);
        return ComponentModeEnabled;
    }

    public static void AutomationLeaveBlueprintMode()
    {
        // Clears the aim override before leaving, so manual aiming uses the cursor again.
        AutomationAimScreen = null;
        if (BlueprintModeEnabled)
            ToggleBlueprintMode();
    }

    /// <summary>
    /// Preview the pose from the aimed screen point and transmit it exactly as a
    /// button press would.
    /// </summary>
    /// <param name="allowFree">Send a free pose that no socket is assisting. Off by
    /// default.</param>
    public bool AutomationClick(out string aim, bool allowFree = false)
    {
        // The out value is "no_ground" when no ray hit, "invalid" when placement fails, the
        // problem key when one exists, otherwise "free" or the socket kind with the host id. Free
        // poses are not sent unless allowFree is set.
        aim = "no_ground";
        if (!TryRaycastFromCamera(out var hit))
            return false;
        if (!TryComponentPlacement(hit, out _, out _))
        {
            aim = "invalid";
            return false;
        }

        aim = ComponentSocketKind == HostedSocketKind.None
            ? "free" : ComponentSocketKind + ":" + componentSocketHost.Id.ToString("D");
        if (ComponentSocketKind == HostedSocketKind.None && !allowFree)
            return false;
        if (ComponentAimProblem != "")
        {
            aim = ComponentAimProblem;
            return false;
        }

        // Clearing the throttle makes sure the automated click is not dropped by an earlier
        // request.
        _nextSiteRequest = 0f;
        PlaceBlueprint();
        return true;
    }

    /// <summary>
    /// Works only with socket snap active and a module selected. Foundations go to side placement;
    /// other modules need a posed host with both ids and zero pitch and roll.
    /// </summary>
    private static bool TrySocketPlacement(RaycastHit hit, out Vec3d position,
        out Quaternion rotation)
    {
        position = default;
        rotation = Quaternion.identity;
        var option = SelectedBlueprint;
        if (!SocketSnapActive || option == null
            || !ConstructionModuleVisuals.IsReservedModuleId(option.WorksiteId))
            return false;

        if (string.Equals(option.WorksiteId, "construction.module.foundation.v1",
            StringComparison.Ordinal))
            return TryFoundationSidePlacement(hit, option, out position, out rotation);

        var host = hit.collider.GetComponentInParent<GoapBuildingTarget>();
        if (host == null || !host.HasPose || host.Id == Guid.Empty
            || host.BuildingId == Guid.Empty || host.Pitch != 0 || host.Roll != 0)
            return false;

        var size = new Vec3d(option.Size.X, option.Size.Y, option.Size.Z);
        var up = new Vector3((float)host.Up.X, (float)host.Up.Y, (float)host.Up.Z).normalized;
        var point = FloatingOrigin.ToWorld(hit.point);

        // Entry-step modules attach only to a foundation's entry edge; flip is not applied to
        // their yaw.
        if (ConstructionModuleVisuals.IsDataModuleKind(option.WorksiteId, EntryStepsKind))
        {
            if (!string.Equals(host.WorksiteId, "construction.module.foundation.v1",
                    StringComparison.Ordinal)
                || !HostedSocketPlacement.TryEntryEdge(host.Origin, host.Up, host.Yaw,
                    host.Size, size, point, out position, out double entryYaw))
                return false;
            rotation = ComponentRotation(up, (float)entryYaw, 0f, 0f);
            ComponentSocketKind = HostedSocketKind.EntryEdge;
            componentSocketHost = host;
            componentSocketYaw = entryYaw;
            return true;
        }

        // A hit normal more than 60 degrees from up (|dot| < 0.5) tries a plate-side socket first;
        // otherwise, or if that fails, the general socket search decides the kind.
        HostedSocketKind kind;
        // A wall-hugging floor is side-only, so its underside outranks the plate rule.
        if (Mathf.Abs(Vector3.Dot(hit.normal.normalized, up)) < 0.5f
            && HostedSocketPlacement.TryPlateSide(host.Origin, host.Up, host.Yaw,
                host.Size, size, point, out position, out double sideYaw))
            kind = HostedSocketKind.PlateSide;
        else if (!HostedSocketPlacement.TryFindSocket(host.Origin, host.Up, host.Yaw,
            host.Size, size, point, out position, out sideYaw, out kind))
            return false;

        if (componentFlipped)
            sideYaw = BuildPlacementControls.Flip(sideYaw);
        rotation = ComponentRotation(up, (float)sideYaw, 0f, 0f);
        ComponentSocketKind = kind;
        componentSocketHost = host;
        componentSocketYaw = sideYaw;
        return true;
    }

    /// <summary>
    /// Returns true whenever the side pose exists, even with a problem set, so the preview shows
    /// the pose alongside the warning. The lift depends on both sizes and the draft vertical
    /// offset; overlap is checked before terrain sampling, and the sampled heights then decide
    /// support.
    /// </summary>
    private static bool TryFoundationSidePlacement(RaycastHit hit,
        BlueprintOption option, out Vec3d position, out Quaternion rotation)
    {
        position = default;
        rotation = Quaternion.identity;
        var host = hit.collider.GetComponentInParent<GoapBuildingTarget>();
        if (host == null || !host.HasPose || host.Id == Guid.Empty
            || host.BuildingId == Guid.Empty || host.Pitch != 0 || host.Roll != 0
            || !string.Equals(host.WorksiteId,
                "construction.module.foundation.v1", StringComparison.Ordinal))
            return false;

        var size = new Vec3d(option.Size.X, option.Size.Y, option.Size.Z);
        var point = FloatingOrigin.ToWorld(hit.point);
        var lift = HostedSocketPlacement.FoundationSideLift(
            host.Size, size, componentDraft.OffsetY);
        if (!HostedSocketPlacement.TryFoundationSide(host.Origin, host.Up, host.Yaw,
            host.Size, size, point, lift, out position, out double primaryYaw))
            return false;

        var localPosition = FloatingOrigin.ToLocal(position);
        var upLocal = FloatingOrigin.Up(localPosition);
        var localRotation = ComponentRotation(upLocal, (float)primaryYaw, 0f, 0f);
        var character = Active != null ? Active.LocalCharacter : null;
        if (FoundationTerrainFit.OverlapsBuilding(
            localPosition, upLocal, localRotation,
            (float)size.X, (float)size.Y, (float)size.Z, out _))
            ComponentAimProblem = "building_aim_overlap";
        else if (!FoundationTerrainFit.TrySampleFixedSlab(
            localPosition, upLocal, localRotation * Vector3.right,
            localRotation * Vector3.forward,
            (float)size.X, (float)size.Z, character, out var terrainHeights,
            out var availability, out _))
            ComponentAimProblem = availability == "not_terrain"
                ? "building_aim_obstructed" : "building_aim_no_ground";
        else switch (HostedSocketPlacement.ClassifySideSlabTerrain(
            terrainHeights, size.Y))
        {
            case SideSlabTerrain.Supported:
                break;
            case SideSlabTerrain.TerrainAboveTop:
                ComponentAimProblem = "building_aim_side_too_high";
                break;
            case SideSlabTerrain.SupportGap:
            case SideSlabTerrain.NoContact:
                ComponentAimProblem = "building_aim_side_unsupported";
                break;
            default:
                ComponentAimProblem = "building_aim_no_ground";
                break;
        }

        rotation = localRotation;
        ComponentSocketKind = HostedSocketKind.FoundationSide;
        componentSocketHost = host;
        componentSocketYaw = primaryYaw;
        return true;
    }

    /// <summary>
    /// Ignored while throttled or with no selection. Component mode re-runs placement at click
    /// time: a problem gives a warning, a socket pose sends only its yaw (foundation-side requests
    /// send no host id), and free poses send the full draft with the effective extension and the
    /// chosen host.
    /// </summary>
    private void PlaceBlueprint()
    {
        var option = SelectedBlueprint;
        if (option == null || Time.unscaledTime < _nextSiteRequest)
            return;
        if (!TryRaycastFromCamera(out var hit))
        {
            SimpleChatHandler.AddWarning(Localization.Ui("building_aim_no_ground"));
            return;
        }
        if (ComponentModeEnabled)
        {
            var shifted = TryComponentPlacement(hit, out var previewPosition, out _);
            if (shifted && ComponentAimProblem != "")
            {
                SimpleChatHandler.AddWarning(Localization.Ui(ComponentAimProblem));
                return;
            }
            if (shifted && ComponentSocketKind != HostedSocketKind.None
                && componentSocketHost != null)
            {
                _nextSiteRequest = Time.unscaledTime + 0.5f;
                var pose = new BuildingComponentDraft { Yaw = componentSocketYaw };
                UnityLogger.Info(
                    $"[ClickToBuild] RequestBuildingComponent({option.WorksiteId}) "
                    + $"socket {ComponentSocketKind} host {componentSocketHost.Id}");
                GameClient.RequestBuildingComponent(option.WorksiteId,
                    previewPosition, pose,
                    componentSocketHost.BuildingId,
                    ComponentSocketKind == HostedSocketKind.FoundationSide
                        ? Guid.Empty : componentSocketHost.Id);
                return;
            }
            if (!TryComponentPlacement(hit, out var position, out var rotation))
            {
                SimpleChatHandler.AddWarning(Localization.Ui("building_request_invalid"));
                return;
            }
            // Read before the ambiguity check so both the warning path and the request use the
            // same assignment.
            var extension = EffectiveExtension;
            if (ComponentAssignment.Kind == BuildAssignmentKind.Ambiguous)
            {
                SimpleChatHandler.AddWarning(Localization.Ui("building_aim_choose_building"));
                return;
            }
            // No request without a target: either a new building or an extension must resolve.
            if (!newBuildingSelected && extension == Guid.Empty)
            {
                SimpleChatHandler.AddWarning(Localization.Ui("building_request_choose_mode"));
                return;
            }

            _nextSiteRequest = Time.unscaledTime + 0.5f;
            UnityLogger.Info(
                $"[ClickToBuild] RequestBuildingComponent({option.WorksiteId}) "
                + $"free building {(extension == Guid.Empty ? "new" : extension.ToString("D"))} "
                + $"host {componentHost}");
            GameClient.RequestBuildingComponent(option.WorksiteId, position, componentDraft,
                extension, componentHost);
            return;
        }

        // Blueprints outside component mode cannot be placed on triggers or existing buildings.
        if (hit.collider.isTrigger
            || hit.collider.GetComponentInParent<GoapBuildingTarget>() != null)
        {
            SimpleChatHandler.AddWarning(Localization.Ui("build_no_space"));
            return;
        }
        if (!IsWithinReach(hit.point))
            return;

        // The throttle starts before the mode check below, so a refused click also delays the next
        // one by 0.5 seconds.
        _nextSiteRequest = Time.unscaledTime + 0.5f;
        var yaw = BlueprintYaw(hit.point, LocalUserCharacterCamera.transform.forward);
        UnityLogger.Info($"[ClickToBuild] RequestPlaceBlueprint({option.WorksiteId}) at {hit.point} yaw {yaw:0}");
        // With building rights the request states whether it extends a building; without them it
        // is sent as a plain placement at the hit.
        if (GoapClientView.BuildingRightsActive)
        {
            if (!newBuildingSelected && extensionBuilding == Guid.Empty)
            {
                SimpleChatHandler.AddWarning(Localization.Ui("building_request_choose_mode"));
                return;
            }
            GameClient.RequestBuildingBlueprint(option.WorksiteId,
                FloatingOrigin.ToWorld(hit.point), yaw,
                !newBuildingSelected, extensionBuilding);
        }
        else
            GameClient.RequestPlaceBlueprint(option.WorksiteId,
                FloatingOrigin.ToWorldVector3(hit.point), yaw);
    }

    /// <summary>
    /// An explicit extension wins; otherwise an automatic extension from the aim applies unless a
    /// new building was chosen on purpose; else Guid.Empty.
    /// </summary>
    private static Guid EffectiveExtension =>
        extensionBuilding != Guid.Empty ? extensionBuilding
        : !newBuildingExplicit && ComponentAssignment.Kind == BuildAssignmentKind.Extension
            ? ComponentAssignment.Building : Guid.Empty;

    /// <summary>
    /// Returns true whenever the focus is a deliverable site, even when out of reach or throttled,
    /// so callers treat the input as handled.
    /// </summary>
    private bool TryDeliverToFocusedSite()
    {
        if (!TargetingOverlay.TryGetFocus(out var focus)
            || focus.Kind != TargetingOverlay.FocusKind.Building
            || !IsDeliverableSite(focus.Building))
            return false;

        if (!focus.InReach)
        {
            SimpleChatHandler.AddWarning(string.Format(CultureInfo.CurrentCulture,
                Localization.Ui("work_out_of_reach"), focus.Building.WorkReach));
            return true;
        }
        if (Time.unscaledTime < _nextSiteRequest)
            return true;

        _nextSiteRequest = Time.unscaledTime + 0.5f;
        UnityLogger.Info($"[ClickToBuild] RequestDeliverToSite({focus.Building.Id})");
        GameClient.RequestDeliverToSite(focus.Building.Id.ToString());
        return true;
    }

    /// <summary>
    /// Each earlier panel returns early, so a result dialog or access panel hides everything below
    /// it. Crafted placement shows only its usage text.
    /// </summary>
    private void OnGUI()
    {
        if (BuildingRequestClient.DrawResultDialog())
            return;
        if (BuildingAccessPanel.Draw())
            return;
        if (CraftedPlacementActive)
        {
            GUI.Label(new Rect(20, Screen.height - 100, 650, 65),
                Localization.Ui("crafted_placement_usage"));
            return;
        }
        if (BlueprintModeEnabled)
        {
            var options = SelectableBlueprints();
            var rows = new string[options.Count];
            for (var i = 0; i < rows.Length; i++)
                rows[i] = Localization.Ui(IsModule(options[i])
                    ? "building_list_part_tag" : "building_list_facility_tag")
                    + " " + BlueprintHint(options[i]);
            // An empty list shows one reason row and is drawn disabled, so that row cannot be
            // picked.
            if (rows.Length == 0)
                rows = new[] { Localization.Ui(EmptyBlueprintReason()) };
            var selected = selectedBlueprint >= 0 && selectedBlueprint < options.Count
                ? selectedBlueprint : -1;
            var picked = UnityUI.DrawList(BlueprintListTitle(options), rows,
                selected, ref blueprintScroll, false,
                options.Count > 0);
            if (picked >= 0)
                SelectBlueprint(picked);
            if (!string.IsNullOrEmpty(BlueprintAimStatus))
            {
                var style = new GUIStyle(GUI.skin.box)
                {
                    wordWrap = true,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter
                };
                style.normal.textColor = Color.white;
                var text = Localization.Ui(BlueprintAimStatus);
                // The detail line is appended only when the banner shows the current aim problem.
                if (BlueprintAimStatus == ComponentAimProblem
                    && ComponentAimDetail != "")
                    text += "\n" + ComponentAimDetail;
                var rect = new Rect(
                    Screen.width * 0.5f - 280f, 96f, 560f,
                    ComponentAimDetail != "" ? 60f : 44f);
                GUI.color = new Color(0f, 0f, 0f, 0.85f);
                GUI.DrawTexture(rect, Texture2D.whiteTexture);
                GUI.color = Color.white;
                GUI.Box(rect, text, style);
            }
            if (GoapClientView.BuildingRightsActive)
                DrawBuildBar();
            return;
        }

        if (!buildModeEnabled || !UnityUI.ShowBuildMenu)
            return;

        DesignerBuildPanel.Draw();
    }

    /// <summary>
    /// Height is 150 outside component mode, 250 in it and 470 with the advanced panel; width is
    /// capped at 620. The warning block sits at the top with at least 46 of height, and the
    /// scrolling content fills the rest.
    /// </summary>
    private static void DrawBuildBar()
    {
        var component = ComponentModeEnabled;
        var height = component ? (showBuildAdvancedPanel ? 470f : 250f) : 150f;
        var width = Mathf.Min(620f, Screen.width - 32f);
        var bar = ClientWindowLayout.Apply("building_bar",
            new Rect((Screen.width - width) * 0.5f, Screen.height - height - 16f,
                width, height), new Vector2(420f, 140f));
        GUI.Box(bar, Localization.Ui("building_bar_title"));
        var warningStyle = new GUIStyle(GUI.skin.label)
        {
            alignment = TextAnchor.MiddleLeft,
            fontStyle = FontStyle.Bold,
            wordWrap = true,
            richText = false,
            padding = new RectOffset(8, 8, 2, 2)
        };
        warningStyle.normal.textColor = Color.black;
        var warningContent = new GUIContent(ComponentProtectionWarning());
        var warning = ComponentWarningBounds(
            bar, warningStyle.CalcHeight(warningContent, bar.width - 20f));
        // Colours are restored in finally so later IMGUI drawing is not tinted even if drawing the
        // label throws.
        var oldBackground = GUI.color;
        var oldForeground = GUI.contentColor;
        try
        {
            GUI.color = UiTheme.Warning;
            GUI.DrawTexture(warning, Texture2D.whiteTexture);
            GUI.color = Color.white;
            GUI.contentColor = Color.white;
            GUI.Label(warning, warningContent, warningStyle);
        }
        finally
        {
            GUI.color = oldBackground;
            GUI.contentColor = oldForeground;
        }
        var body = new GUIStyle(GUI.skin.label) { wordWrap = true };
        var culture = CultureInfo.CurrentCulture;
        GUILayout.BeginArea(ComponentScrollBounds(bar, warning));
        componentScroll = GUILayout.BeginScrollView(componentScroll);
        GUILayout.Label(AssignmentText(component), body);
        GUILayout.BeginHorizontal();
        if (GUILayout.Button(Localization.Ui("building_request_new")))
            SelectNewBuilding();
        if (GUILayout.Button(Localization.Ui("building_bar_auto")))
            SelectAutomaticBuilding();
        if (GUILayout.Button(Localization.Ui(showBuildHelp
            ? "building_help_close" : "building_help_open")))
        {
            showBuildHelp = !showBuildHelp;
            ClientInputFocus.ConsumeGameplayFrame();
        }
        if (component && GUILayout.Button(Localization.Ui(showBuildAdvancedPanel
            ? "building_bar_advanced_close" : "building_bar_advanced")))
        {
            showBuildAdvancedPanel = !showBuildAdvancedPanel;
            ClientInputFocus.ConsumeGameplayFrame();
        }
        GUILayout.EndHorizontal();
        // Candidate buttons appear only for an ambiguous assignment with candidates collected this
        // aim.
        if (component && ComponentAssignment.Kind == BuildAssignmentKind.Ambiguous
            && assignmentCandidates.Count > 0)
        {
            GUILayout.BeginHorizontal();
            foreach (var candidate in assignmentCandidates)
                if (candidate != null && GUILayout.Button(BuildingLabel(candidate)))
                    ChooseCandidate(candidate);
            GUILayout.EndHorizontal();
        }
        if (component)
        {
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(SwitchLabel(
                socketSnap, SnapSuspended && socketSnap, "building_component_socket_on",
                "building_component_socket_off")))
            {
                socketSnap = !socketSnap;
                ClientInputFocus.ConsumeGameplayFrame();
            }
            if (GUILayout.Button(SwitchLabel(
                GridEnabled, gridSuspendedByModifier, "building_grid_on",
                "building_grid_off")))
                ToggleGrid();
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label(string.Format(culture, Localization.Ui("building_bar_pose"),
                    componentDraft.OffsetY, componentDraft.Angle(componentDraft.Yaw),
                    componentDraft.Angle(componentDraft.Pitch),
                    componentDraft.Angle(componentDraft.Roll))
                + (componentFlipped ? " " + Localization.Ui("building_bar_flipped") : ""), body);
            if (GUILayout.Button(Localization.Ui("building_bar_reset_height"), GUILayout.Width(120f)))
                ResetComponentHeight();
            if (GUILayout.Button(Localization.Ui("building_component_reset_rotation"), GUILayout.Width(120f)))
                ResetComponentRotation();
            GUILayout.EndHorizontal();
            GUILayout.Label(Localization.Ui("building_bar_shortcuts"), body);
            // The advanced panel edits the draft directly; offsets range from -12 to BuildReach
            // and angles from -180 to 180, and only a changed yaw stops the next aim from
            // resetting it to the camera heading.
            if (showBuildAdvancedPanel)
            {
            GUILayout.Label(componentHost == Guid.Empty
                ? Localization.Ui("building_component_no_support")
                : Localization.Ui("building_component_support") + " "
                    + componentHost.ToString("D"), body);
            if (GUILayout.Button(Localization.Ui("building_component_clear_support")))
            {
                componentHost = Guid.Empty;
                ClientInputFocus.ConsumeGameplayFrame();
            }
            GUILayout.Label(Localization.Ui("building_component_grid_detail"), body);
            double value;
            bool angleChanged;
            value = ComponentSlider("building_component_offset_x",
                componentDraft.OffsetX, -12f, BuildReach, false, out _);
            componentDraft.OffsetX = value;
            value = ComponentSlider("building_component_offset_y",
                componentDraft.OffsetY, -12f, BuildReach, false, out _);
            componentDraft.OffsetY = value;
            value = ComponentSlider("building_component_offset_z",
                componentDraft.OffsetZ, -12f, BuildReach, false, out _);
            componentDraft.OffsetZ = value;
            value = ComponentSlider("building_component_yaw",
                componentDraft.Yaw, -180f, 180f, true, out angleChanged);
            if (angleChanged)
                componentYawInitialized = true;
            componentDraft.Yaw = value;
            value = ComponentSlider("building_component_pitch",
                componentDraft.Pitch, -180f, 180f, true, out _);
            componentDraft.Pitch = value;
            value = ComponentSlider("building_component_roll",
                componentDraft.Roll, -180f, 180f, true, out _);
            componentDraft.Roll = value;
            GUILayout.Label(Localization.Ui("building_component_rotation_hint"), body);
            GUILayout.Label(Localization.Ui("building_component_preview_notice"), body);
            }
        }
        GUILayout.EndScrollView();
        GUILayout.EndArea();
        ClientWindowLayout.DrawGrip(bar);
        if (showBuildHelp)
            DrawBuildHelp(bar);
    }

    /// <summary>
    /// Adds the suspended marker after the on or off text.
    /// </summary>
    private static string SwitchLabel(bool enabled, bool suspended, string onKey, string offKey) =>
        Localization.Ui(enabled ? onKey : offKey)
        + (suspended ? " " + Localization.Ui("building_bar_suspended") : "");

    /// <summary>
    /// Outside component mode the text reflects new-or-extension; in it an explicit extension, then
    /// an explicit new choice, then the automatic assignment kind decides.
    /// </summary>
    private static string AssignmentText(bool component)
    {
        if (!component)
            return newBuildingSelected
                ? Localization.Ui(newBuildingExplicit
                    ? "building_request_new_selected" : "building_request_new_default")
                : extensionBuilding != Guid.Empty
                    ? Localization.Ui("building_request_extension_selected")
                    : Localization.Ui("building_request_choose_mode");
        if (extensionBuilding != Guid.Empty)
            return Localization.Ui("building_bar_assignment_explicit_extension");
        if (newBuildingExplicit)
            return Localization.Ui("building_bar_assignment_explicit_new");
        return ComponentAssignment.Kind switch
        {
            BuildAssignmentKind.Extension => Localization.Ui("building_bar_assignment_extension_auto"),
            BuildAssignmentKind.Ambiguous => Localization.Ui("building_bar_assignment_ambiguous"),
            _ => Localization.Ui("building_bar_assignment_new_auto")
        };
    }

    /// <summary>
    /// Shows the first six hex digits of the building id, without hyphens, to tell similar
    /// buildings apart.
    /// </summary>
    private static string BuildingLabel(GoapBuildingTarget target)
    {
        var label = string.IsNullOrEmpty(target.WorksiteId)
            ? target.name : Localization.Building(target.WorksiteId);
        var id = target.BuildingId.ToString("N");
        return label + " · " + id.Substring(0, 6);
    }

    /// <summary>
    /// New by default but not explicit, so aiming at or touching a building can still turn it into
    /// an extension.
    /// </summary>
    private static void SelectAutomaticBuilding()
    {
        newBuildingSelected = true;
        newBuildingExplicit = false;
        extensionBuilding = Guid.Empty;
        componentHost = Guid.Empty;
        ClientInputFocus.ConsumeGameplayFrame();
    }

    /// <summary>
    /// Resolves ambiguity by making the chosen building an explicit extension; the supporting host
    /// is kept.
    /// </summary>
    private static void ChooseCandidate(GoapBuildingTarget target)
    {
        newBuildingSelected = false;
        newBuildingExplicit = false;
        extensionBuilding = target.BuildingId;
        ClientInputFocus.ConsumeGameplayFrame();
    }

    private static string ComponentProtectionWarning()
        => Localization.Ui("building_component_qa1_no_protection");

    private static void DrawBuildHelp(Rect anchor)
    {
        var rect = ClientWindowLayout.Apply("building_help", new Rect(
            anchor.x, anchor.yMax + 8f, 360f, 400f), new Vector2(280f, 220f));
        UiTheme.DrawPanel(rect, UiTheme.PanelBackground, true);
        var style = new GUIStyle(GUI.skin.label) { wordWrap = true, richText = false };
        GUILayout.BeginArea(new Rect(rect.x + 8f, rect.y + 8f, rect.width - 16f, rect.height - 16f));
        GUILayout.Label(Localization.Ui("building_help_title"),
            new GUIStyle(style) { fontStyle = FontStyle.Bold });
        buildHelpScroll = GUILayout.BeginScrollView(buildHelpScroll);
        GUILayout.Label(Localization.Ui("building_help_steps"), style);
        GUILayout.EndScrollView();
        GUILayout.EndArea();
        ClientWindowLayout.DrawGrip(rect);
    }

    /// <summary>
    /// A description line is added only when the translation differs from the raw id; the catalog
    /// mismatch line appears when the list is not empty, modules exist and the catalog is not
    /// bound.
    /// </summary>
    private static string BlueprintListTitle(IReadOnlyList<BlueprintOption> options)
    {
        var title = Localization.Ui("blueprint_list") + "\n"
            + Localization.Ui("blueprint_usage") + "\n"
            + Localization.Ui("building_blueprint_qa1_no_protection");
        var option = SelectedBlueprint;
        if (option != null)
        {
            var description = Localization.Translate(
                "building_description", option.WorksiteId);
            if (description != option.WorksiteId)
                title += "\n" + Localization.Building(option.WorksiteId) + ": " + description;
            title += "\n" + Localization.Ui("building_list_plan_without_materials");
        }
        var hasParts = false;
        foreach (var candidate in GoapClientView.Blueprints)
            hasParts |= IsModule(candidate);
        if (options.Count > 0 && hasParts
            && !ConstructionModuleVisuals.IsBoundCatalog(
                GoapClientView.ModuleCatalogId, GoapClientView.ModuleCatalogHash))
            title += "\n" + Localization.Ui("building_list_catalog_mismatch");
        return title;
    }

    /// <summary>
    /// Starts 26 below the panel top, under the box title, and is never shorter than 46.
    /// </summary>
    private static Rect ComponentWarningBounds(Rect panel, float textHeight) =>
        new(panel.x + 10f, panel.y + 26f, panel.width - 20f,
            Mathf.Max(46f, textHeight));

    /// <summary>
    /// Fills from 8 below the warning to 10 above the panel bottom, never negative.
    /// </summary>
    private static Rect ComponentScrollBounds(Rect panel, Rect warning) =>
        new(panel.x + 10f, warning.yMax + 8f, panel.width - 20f,
            Mathf.Max(0f, panel.yMax - warning.yMax - 18f));

    /// <summary>
    /// Angle rows get minus and plus step buttons, with shift for coarse steps; any change records
    /// the adjustment frame. Angles are displayed through Angle, so the label can differ from the
    /// raw slider value.
    /// </summary>
    private static double ComponentSlider(
        string key, double value, float min, float max, bool angle,
        out bool changed)
    {
        changed = false;
        GUILayout.BeginHorizontal();
        GUILayout.Label(Localization.Ui(key), GUILayout.Width(86f));
        if (angle && GUILayout.Button("−", GUILayout.Width(24f)))
        {
            value = StepComponentAngle(value, -1, Event.current.shift);
            changed = true;
        }
        var before = (float)value;
        var after = GUILayout.HorizontalSlider(before, min, max);
        if (after != before)
        {
            value = after;
            changed = true;
        }
        if (angle && GUILayout.Button("+", GUILayout.Width(24f)))
        {
            value = StepComponentAngle(value, 1, Event.current.shift);
            changed = true;
        }
        GUILayout.Label((angle ? componentDraft.Angle(value) : value).ToString("0.##",
            CultureInfo.InvariantCulture), GUILayout.Width(48f));
        GUILayout.EndHorizontal();
        if (changed)
            ConsumeComponentAdjustment();
        return value;
    }

    private static void ConsumeComponentAdjustment()
    {
        componentAdjustedFrame = Time.frameCount;
        ClientInputFocus.ConsumeGameplayFrame();
    }

    private static double StepComponentAngle(double value, int direction, bool coarse) =>
        BuildPlacementControls.Step(value, direction, componentDraft.Snap, coarse);

    /// <summary>
    /// Yaw stays 0 instead of being retaken from the camera on the next aim.
    /// </summary>
    private static void ResetComponentRotation()
    {
        componentDraft.Yaw = componentDraft.Pitch = componentDraft.Roll = 0;
        componentFlipped = false;
        componentYawInitialized = true;
        ConsumeComponentAdjustment();
    }

    private static void ResetComponentHeight()
    {
        componentDraft.OffsetY = 0;
        ConsumeComponentAdjustment();
    }

    /// <summary>
    /// Keys work only in component mode with building rights in the same session, and never while
    /// text, chat, window dragging, inventory or map has input.
    /// </summary>
    private static bool PlacementKeysAvailable =>
        ComponentModeEnabled && GoapClientView.BuildingRightsActive
        && componentGeneration == ClientLogin.BuildingSessionGeneration
        && !ClientInputFocus.HasKeyboardModal && !DesignerBuildPanel.IsEditingText
        && !SimpleChatHandler.IsTyping && !ClientWindowLayout.IsInteracting
        && !UnityUI.ShowInventory && !WorldMap.IsOpen;

    /// <summary>
    /// F maps to flip in component mode; designer mode skips it.
    /// </summary>
    private static readonly KeyCode[] RotationKeys =
    {
        KeyCode.Insert, KeyCode.Delete, KeyCode.Home, KeyCode.End,
        KeyCode.PageUp, KeyCode.PageDown, KeyCode.F
    };
    private static readonly HashSet<string> boundKeyNames = new();
    /// <summary>
    /// Bound key names are collected on each call so Map can avoid keys used by actions; unmapped
    /// keys return false and change nothing.
    /// </summary>
    public static bool HandleComponentRotationKey(KeyCode key, bool coarse)
    {
        if (!PlacementKeysAvailable)
            return false;
        boundKeyNames.Clear();
        foreach (var action in KeyBindings.Defaults.Keys)
            boundKeyNames.Add(KeyBindings.Get(action).ToString());
        var axis = BuildPlacementControls.Map(key.ToString(), out var direction,
            boundKeyNames);
        switch (axis)
        {
            case BuildRotationAxis.Yaw:
                componentDraft.Yaw = BuildPlacementControls.Step(
                    componentDraft.Yaw, direction, componentDraft.Snap, coarse);
                componentYawInitialized = true;
                break;
            case BuildRotationAxis.Pitch:
                componentDraft.Pitch = BuildPlacementControls.Step(
                    componentDraft.Pitch, direction, componentDraft.Snap, coarse);
                break;
            case BuildRotationAxis.Roll:
                componentDraft.Roll = BuildPlacementControls.Step(
                    componentDraft.Roll, direction, componentDraft.Snap, coarse);
                break;
            case BuildRotationAxis.Flip:
                FlipComponent();
                break;
            default:
                return false;
        }
        ConsumeComponentAdjustment();
        return true;
    }

    /// <summary>
    /// Flips the draft yaw and the socket flip together, and keeps the flipped yaw on later aims.
    /// </summary>
    private static void FlipComponent()
    {
        componentFlipped = !componentFlipped;
        componentDraft.Yaw = BuildPlacementControls.Flip(componentDraft.Yaw);
        componentYawInitialized = true;
    }

    /// <summary>
    /// Ignores player characters, warns when out of reach and allows one talk request per 0.5
    /// seconds.
    /// </summary>
    private void TalkToFocusedNpc(TargetingOverlay.Focus focus)
    {
        if (focus.Kind != TargetingOverlay.FocusKind.Npc || focus.Npc == null)
            return;
        if (focus.Npc.IsPlayer)
            return;
        if (!focus.InReach)
        {
            SimpleChatHandler.AddWarning(string.Format(CultureInfo.CurrentCulture,
                Localization.Ui("npc_talk_out_of_reach"), focus.Npc.DisplayName));
            return;
        }
        if (Time.unscaledTime < _nextTalk)
            return;

        _nextTalk = Time.unscaledTime + 0.5f;
        UnityLogger.Info($"[ClickToBuild] RequestNpcTalk({focus.Npc.Id})");
        GameClient.RequestNpcTalk(focus.Npc.Id);
    }

    private float _nextTalk;

    private Vector2 buildScroll;
    private Vector2 blueprintScroll;
    private static bool showBuildAdvancedPanel;
    private static bool showBuildHelp;
    private static Vector2 buildHelpScroll;
    private float nextToolAction;

    /// <summary>
    /// Handles only vegetation with a parseable id. It needs either bare hands or a usable tool;
    /// during the 1-second cooldown it returns true so the caller shows no warning. The animation
    /// matches hand or tool use.
    /// </summary>
    private bool UseFocusedTool(TargetingOverlay.Focus focus)
    {
        if (focus.Kind != TargetingOverlay.FocusKind.Vegetation
            || !VegetationId.TryParse(focus.ResourceId, out _, out var layer, out _))
            return false;
        var any = HarvestTools.ByHand(layer.ToString(), focus.Species);
        var tool = any ? null : UsableHarvestTool(layer.ToString(), focus.Species);
        if (!any && tool == null)
            return false;
        const float harvestTime = 1f;
        if (Time.unscaledTime < nextToolAction)
            return true;
        nextToolAction = Time.unscaledTime + harvestTime;
        GameClient.RequestDestroyWorldEntity(focus.ResourceId);
        var driver = LocalCharacter != null
            ? LocalCharacter.GetComponentInChildren<CharacterAnimationDriver>() : null;
        if (driver != null)
        {
            if (any) driver.PlayInteract();
            else driver.PlayToolAction(
                HarvestTools.RequiredFor(layer.ToString()));
        }
        return true;
    }

    /// <summary>
    /// A tool counts if equipped or in the backpack, and only if the equipment catalog knows it.
    /// </summary>
    private static string UsableHarvestTool(string layer, string species)
        => HarvestTools.UsableTool(layer, species, EquipmentPanel.HasEquippedItem,
            EquipmentPanel.HasBackpackItem, tool => EquipmentCatalog.TryGet(tool, out _));

    /// <summary>
    /// No accepted tools means the layer can be harvested by hand.
    /// </summary>
    public static bool CanHarvestNow(string layer, string species)
        => HarvestTools.AcceptedFor(layer, species).Count == 0
            || UsableHarvestTool(layer, species) != null;

    /// <summary>
    /// Cases that break instead of return play the interact animation: deliver and cancel only when
    /// the request was sent, and pickup always.
    /// </summary>
    public void Interact(TargetingOverlay.Focus focus, string action)
    {
        switch (action)
        {
            case "open":
                if (focus.Entity != null)
                    EquipmentPanel.OpenChest(focus.Entity.Id);
                return;
            case "talk":
                TalkToFocusedNpc(focus);
                return;
            case "craft":
                if (focus.Building != null)
                    CraftingPanel.Open(focus.Building);
                return;
            case "deliver":
                if (focus.Building == null
                    || !GameClient.RequestDeliverToSite(focus.Building.Id.ToString()))
                    return;
                break;
            case "cancel":
                if (focus.Building == null
                    || !GameClient.RequestCancelSite(focus.Building.Id.ToString()))
                    return;
                break;
            case "extend":
                SelectExtension(focus.Building);
                return;
            case "building_access":
                BuildingAccessPanel.Open(focus);
                return;
            case "harvest":
                if (!UseFocusedTool(focus))
                {
                    var tools = TargetingOverlay.AcceptedTools(focus);
                    SimpleChatHandler.AddWarning(
                        tools.Count == 0 ? Localization.Ui("interaction_tool_required")
                            : string.Format(Localization.Ui("interaction_tool_required_item"),
                                string.Join(" / ", tools.Select(Localization.Item))));
                    return;
                }
                return;
            case "pickup":
                GameClient.RequestDestroyWorldEntity(focus.ResourceId);
                break;
            case "remove":
                GameClient.RequestDestroyWorldEntity(focus.ResourceId);
                return;
            default:
                SimpleChatHandler.AddError(Localization.Ui("interaction_unavailable"));
                return;
        }
        var driver = LocalCharacter != null
            ? LocalCharacter.GetComponentInChildren<CharacterAnimationDriver>() : null;
        if (driver != null)
            driver.PlayInteract();
    }

    /// <summary>
    /// Order matters: session checks and queued assets come first, then mode keys, then component
    /// rotation keys before the gameplay-block check, then number keys, crafted placement,
    /// interaction and clicks.
    /// </summary>
    private void Update()
    {
        // Losing rights or starting a new building session leaves component mode and resets the
        // target to an automatic new building.
        if (ComponentModeEnabled
            && (componentGeneration != ClientLogin.BuildingSessionGeneration
                || !GoapClientView.BuildingRightsActive))
        {
            SetComponentMode(false);
            newBuildingSelected = true;
            newBuildingExplicit = false;
            extensionBuilding = Guid.Empty;
        }
        BuildingAccessPanel.Process();
        NetworkClientPacketHandler.CheckBuildableAssetsTimeout();
        var buildableError = NetworkClientPacketHandler.BuildableAssetsError;
        if (buildableError != lastBuildableError)
        {
            lastBuildableError = buildableError;
            if (buildableError.Length > 0)
            {
                UnityLogger.Warn("[ClickToBuild] buildable assets transfer: " + buildableError);
                SimpleChatHandler.AddError(Localization.Ui("buildable_assets_" + buildableError));
            }
        }
        while (receivedBuildables.TryDequeue(out var data))
            ApplyBuildables(data);

        // The build key honours the Alt modifier; the next-blueprint key toggles blueprint mode.
        if (ClientInputFocus.CanSwitchMenus && !WorldMap.IsOpen && !GlobeView.IsOpen)
        {
            if (Input.GetKeyDown(KeyBindings.Get("build")))
            {
                ClientInputFocus.PrepareModalSwitch(false);
                ToggleBuildMenu();
                return;
            }

            if (Input.GetKeyDown(KeyBindings.Get("nextBlueprint")))
            {
                ClientInputFocus.PrepareModalSwitch(false);
                ToggleBlueprintMode();
                return;
            }
        }

        // Synced every frame because the selectable list or rights can change without a selection
        // event.
        SyncComponentMode();
        UpdateGridSuspension();
        if (ComponentModeEnabled && PlacementKeysAvailable && !ClientInputFocus.SwitchedThisFrame)
        {
            var coarse = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            foreach (var rotationKey in RotationKeys)
                if (Input.GetKeyDown(rotationKey) && HandleComponentRotationKey(rotationKey, coarse))
                    return;
        }

        if (ClientInputFocus.BlocksGameplay)
            return;
        if (BlueprintModeEnabled && GoapClientView.BuildingRightsActive
            && Input.GetKeyDown(KeyCode.Alpha1))
        {
            SelectNewBuilding();
            return;
        }
        if (BlueprintModeEnabled && GoapClientView.BuildingRightsActive
            && Input.GetKeyDown(KeyCode.Alpha2))
        {
            ToggleComponentMode();
            return;
        }
        if (ComponentModeEnabled && Input.GetKeyDown(KeyCode.Alpha3))
        {
            SelectComponentHost();
            return;
        }
        if (ComponentModeEnabled && Input.GetKeyDown(KeyCode.Alpha4))
        {
            ToggleGrid();
            return;
        }
        if (ComponentModeEnabled && Input.GetKeyDown(KeyCode.Alpha5))
        {
            componentHost = Guid.Empty;
            return;
        }
        if (ComponentModeEnabled && Input.GetKeyDown(KeyCode.Alpha6))
        {
            socketSnap = !socketSnap;
            return;
        }

        // During crafted placement Escape cancels, a permitted left click places, a right click
        // opens the context menu, and nothing else runs.
        if (CraftedPlacementActive)
        {
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                craftedAsset = null;
                ClientInputFocus.ConsumeGameplayFrame();
                return;
            }
            if (Input.GetMouseButtonDown(0)
                && BuildPlacementControls.AllowsPlacementClick(CursorState)
                && TryRaycastFromCamera(out var craftedHit))
            {
                RequestBuild(craftedHit);
                return;
            }

            if (Input.GetMouseButtonDown(1))
                OpenContext();
            return;
        }

        // The interact key uses the focus's default action, else falls back to the nearest pickup.
        if (Input.GetKeyDown(KeyBindings.Get("interact")))
        {
            if (TargetingOverlay.TryGetFocus(out var focus))
            {
                if (!ObjectInteractionMenu.UseDefault(focus))
                    SimpleChatHandler.AddWarning(Localization.Ui("interaction_none"));
                return;
            }

            Pickup();
        }

        // The wheel cycles blueprints here; the designer wheel below runs only in designer mode,
        // which is never on at the same time.
        if (BlueprintModeEnabled && Input.mouseScrollDelta.y != 0f)
            CycleBlueprint(Input.mouseScrollDelta.y > 0f ? 1 : -1);

        if (SelectedBlueprint != null && Input.GetMouseButtonDown(0)
            && BuildPlacementControls.AllowsPlacementClick(CursorState))
        {
            PlaceBlueprint();
            return;
        }

        if (Input.GetMouseButtonDown(1))
        {
            OpenContext();
            return;
        }

        if (!buildModeEnabled)
            return;

        // Designer clicks report loading or an empty list before trying a ray.
        if (Input.GetMouseButtonDown(0))
        {
            if (!HasAssetData)
            {
                SimpleChatHandler.AddMessage(Localization.Ui("build_list_loading"));
            }
            else if (_buildable.Assets.Count == 0)
            {
                SimpleChatHandler.AddMessage(Localization.Ui("build_empty"));
            }
            else if (TryRaycastFromCamera(out var hit))
            {
                RequestBuild(hit);
            }
            else
            {
                SimpleChatHandler.AddWarning(Localization.Ui("building_aim_no_ground"));
            }
        }

        if (Input.mouseScrollDelta.y != 0f)
            DesignerBuildPanel.HandleWheel(Input.mouseScrollDelta.y,
                Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl),
                DesignerModifierHeld);

        foreach (var rotationKey in RotationKeys)
            if (rotationKey != KeyCode.F && Input.GetKeyDown(rotationKey))
                DesignerBuildPanel.HandleRotationKey(rotationKey);
    }

    /// <summary>
    /// Resolves the overlay's focus from the current ray before opening the menu, so it matches
    /// what is under the cursor.
    /// </summary>
    private void OpenContext()
    {
        if (TryRaycastFromCamera(out var hit) && TargetingOverlay.Instance != null)
        {
            TargetingOverlay.Instance.Resolve(hit);
            if (TargetingOverlay.TryGetFocus(out var focus))
                ObjectInteractionMenu.Open(focus);
        }
    }
}
