/*
 * Keeps two static maps keyed by character id: the last confirmed hand list, and the renderer
 * component of that character's body. Apply stores a changed list and renders it if a body is
 * registered, while Attach registers a body and renders any stored list, so either call may come
 * first. Render destroys the previous models, checks the catalog, the asset cache and the humanoid
 * bone for each hand, and creates and places a model through EquipmentVisuals. Torches get fire
 * effects and, when their preset asks for it, a torch pose that is evaluated every LateUpdate.
 * ResetSession empties both maps.
 */
using System;
using System.Collections.Generic;
using forever.Networking.Equipment;
using forever.RuntimeSupport;
using UnityEngine;

/// <summary>Attaches confirmed single-hand catalog models to the actor's animated wrist bones.</summary>
[DisallowMultipleComponent]
[DefaultExecutionOrder(200)]
public sealed class CharacterEquipmentRenderer : MonoBehaviour
{
    private static readonly Dictionary<Guid, List<EquipmentHand>> states = new Dictionary<Guid, List<EquipmentHand>>();
    private static readonly Dictionary<Guid, CharacterEquipmentRenderer> bodies = new Dictionary<Guid, CharacterEquipmentRenderer>();
    private readonly List<GameObject> models = new List<GameObject>();
    /// <summary>
    /// Maps each slot to the item id of a model actually created in the last Render;
    /// HasRenderedHand reads it.
    /// </summary>
    private readonly Dictionary<string, Guid> renderedHands = new Dictionary<string, Guid>();
    private Guid characterId;
    private Animator animator;
    private string bodyKey;
    private EquipmentTorchPose torchPose;
    private bool mainTorch, offTorch;

    /// <summary>
    /// While enabled, the stored hands are re-rendered whenever item visuals change.
    /// </summary>
    private void OnEnable() { ItemVisualRuntime.Changed += RefreshItemVisuals; }
    private void OnDisable() { ItemVisualRuntime.Changed -= RefreshItemVisuals; }

    private void RefreshItemVisuals()
    {
        List<EquipmentHand> hands;
        if (states.TryGetValue(characterId, out hands)) Render(hands);
    }

    public static bool HasRenderedHand(Guid characterId, string slot, Guid itemId)
    {
        CharacterEquipmentRenderer body;
        Guid rendered;
        // The Unity null check makes a destroyed component that is still in the map report false.
        return bodies.TryGetValue(characterId, out body) && body != null &&
            body.renderedHands.TryGetValue(slot, out rendered) && rendered == itemId;
    }

    public static bool TryTorchPose(Guid characterId, string slot, out string metrics)
    {
        // The not-rendered marker is set before any check, so every early false return carries it.
        metrics = "equipment_torch_pose_not_rendered";
        CharacterEquipmentRenderer body;
        if (!EquipmentKeys.IsSlot(slot) || !bodies.TryGetValue(characterId, out body) || body == null ||
            !(slot == "main_hand" ? body.mainTorch : body.offTorch) || body.torchPose == null)
            return false;
        metrics = body.torchPose.DiagnosticSnapshot;
        // The diagnostic snapshot is returned even when the pose is not ready, but the result is
        // true only when it is ready and has measurements.
        return body.torchPose.Ready && body.torchPose.HasMeasurements;
    }

    public static void Attach(GameObject body, string id, string bodyAsset = null)
    {
        Guid parsed;
        // An unparsable or empty id is ignored silently.
        if (body == null || !Guid.TryParse(id, out parsed) || parsed == Guid.Empty)
            return;
        var renderer = body.GetComponent<CharacterEquipmentRenderer>();
        // Children are searched for an existing renderer only when no bodyAsset is given.
        if (renderer == null && bodyAsset == null)
            renderer = body.GetComponentInChildren<CharacterEquipmentRenderer>(true);
        if (renderer == null)
            renderer = body.AddComponent<CharacterEquipmentRenderer>();
        renderer.characterId = parsed;
        renderer.animator = renderer.GetComponentInChildren<Animator>();
        // A valid explicit bodyAsset always wins; otherwise a key identified earlier is kept, and
        // identification by name happens only once.
        if (CharacterBodyAssets.IsValidKey(bodyAsset))
            renderer.bodyKey = bodyAsset;
        else if (string.IsNullOrEmpty(renderer.bodyKey))
            renderer.bodyKey = IdentifyBody(renderer.gameObject);
        // The latest Attach for an id replaces any earlier registration.
        bodies[parsed] = renderer;
        List<EquipmentHand> hands;
        if (states.TryGetValue(parsed, out hands)) renderer.Render(hands);
    }

    private static string IdentifyBody(GameObject body)
    {
        // A body matches a prefab when its name equals the prefab name, with or without "(Clone)";
        // when nothing matches, a fixed fallback key is returned.
        foreach (string key in CharacterPreviewCatalog.AvailableBodies(path => AssetCache.Memory.ContainsKey(path)))
        {
            var prefab = AssetCache.Memory[CharacterBodyAssets.AssetPath(key)] as GameObject;
            // The cast compares the reference itself, so only entries that are missing or not
            // GameObjects are skipped.
            if ((object)prefab == null)
                continue;
            if (body.name == prefab.name || body.name == prefab.name + "(Clone)")
                return key;
        }
        return "polytope_peasant_male";
    }

    public static void RefreshPresets()
    {
        foreach (KeyValuePair<Guid, CharacterEquipmentRenderer> entry in bodies)
        {
            List<EquipmentHand> hands;
            if (entry.Value != null && states.TryGetValue(entry.Key, out hands)) entry.Value.Render(hands);
        }
    }

    public static void Apply(Guid characterId, List<EquipmentHand> hands)
    {
        List<EquipmentHand> previous;
        // The comparison ignores order: the counts must match and each new hand must have a
        // previous entry with the same slot, item id and asset key. ItemKey is not compared.
        if (states.TryGetValue(characterId, out previous) && previous.Count == hands.Count)
        {
            bool unchanged = true;
            foreach (EquipmentHand hand in hands)
            {
                EquipmentHand current = hand;
                if (!previous.Exists(p => p.Slot == current.Slot && p.ItemId == current.ItemId && p.AssetKey == current.AssetKey))
                {
                    unchanged = false;
                    break;
                }
            }
            if (unchanged) return;
        }
        // A copy is stored, so later changes to the caller's list do not alter the saved state.
        states[characterId] = new List<EquipmentHand>(hands);
        CharacterEquipmentRenderer body;
        if (bodies.TryGetValue(characterId, out body) && body != null) body.Render(hands);
    }

    public static void ResetSession()
    {
        states.Clear();
        foreach (CharacterEquipmentRenderer body in bodies.Values)
        {
            if (body != null) body.Clear();
        }
        bodies.Clear();
    }

    private void Render(List<EquipmentHand> hands)
    {
        // Clearing first means an empty list, or a failed check, leaves no stale models behind.
        Clear();
        if (hands.Count == 0)
            return;
        if (animator == null || !animator.isHuman)
        {
            Debug.LogError("[CharacterEquipment] Equipped body has no supported humanoid avatar: " + characterId);
            return;
        }
        foreach (EquipmentHand hand in hands)
        {
            EquippableItem item;
            // The confirmed asset key must equal the catalog's HandAssetKey for that item.
            if (!EquipmentCatalog.TryGet(hand.ItemKey, out item) || hand.AssetKey != item.HandAssetKey)
            {
                Debug.LogError("[CharacterEquipment] Unsupported confirmed hand asset: " + hand.AssetKey);
                continue;
            }
            // The path is lowercased; for example the key "Torch" becomes
            // .../generated/torch.prefab.
            string path = "assets/thirdparty/designer/generated/" + hand.AssetKey.ToLowerInvariant() + ".prefab";
            object asset;
            if (!AssetCache.Memory.TryGetValue(path, out asset) || !(asset is GameObject))
            {
                Debug.LogError("[CharacterEquipment] Confirmed equipment asset is missing: " + hand.AssetKey);
                continue;
            }
            // Any slot other than "main_hand" is placed on the left hand.
            HumanBodyBones bone = hand.Slot == "main_hand" ? HumanBodyBones.RightHand : HumanBodyBones.LeftHand;
            if (animator.GetBoneTransform(bone) == null)
            {
                Debug.LogError("[CharacterEquipment] Required hand bone is missing: " + hand.Slot);
                continue;
            }
            GameObject model = EquipmentVisuals.Create(animator, hand.ItemKey, hand.Slot);
            if (model == null)
                continue;
            string basis;
            EquipmentVisualPreset preset = EquipmentVisuals.Resolve(animator, bodyKey, hand.ItemKey, hand.Slot, out basis);
            EquipmentVisuals.Apply(model, preset);
            if (basis == "equipment_visual_basis_unavailable")
                Debug.LogWarning("[CharacterEquipment] No derived palm basis: " + bodyKey + "/" + hand.Slot);
            models.Add(model);
            // The slot is recorded only after the model exists, so HasRenderedHand reflects what
            // is actually shown.
            renderedHands.Add(hand.Slot, hand.ItemId);
            if (hand.ItemKey == "Torch")
            {
                // Every torch gets fire effects, whether or not its preset requests the torch
                // pose.
                PropFireEffects.Attach(model, false, characterId.GetHashCode());
                if (preset.TorchPose)
                {
                    // The flags are OR-ed, so torches in both hands each set their own flag.
                    mainTorch |= hand.Slot == "main_hand";
                    offTorch |= hand.Slot == "off_hand";
                }
            }
        }
        if (mainTorch || offTorch)
        {
            // A single pose object covers both hands, and it is built after the loop once the
            // flags are final.
            torchPose = new EquipmentTorchPose(animator, bodyKey);
            if (!torchPose.Ready)
                Debug.LogError("[CharacterEquipment] " + torchPose.Status + ": " + bodyKey);
        }
    }

    private void LateUpdate()
    {
        if (torchPose != null) torchPose.Evaluate(mainTorch, offTorch, Time.deltaTime);
    }

    private void Clear()
    {
        // The pose is disposed before being dropped, and the flags are reset so LateUpdate stops
        // evaluating.
        if (torchPose != null) torchPose.Dispose();
        torchPose = null;
        mainTorch = offTorch = false;
        foreach (GameObject model in models)
        {
            if (model != null) Destroy(model);
        }
        models.Clear();
        renderedHands.Clear();
    }

    private void OnDestroy()
    {
        CharacterEquipmentRenderer body;
        // The map entry is removed only when it still points at this component, so a newer Attach
        // for the same id stays registered.
        if (bodies.TryGetValue(characterId, out body) && body == this)
            bodies.Remove(characterId);
        Clear();
    }
}
