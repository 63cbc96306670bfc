/*
 * Chooses and applies how an equipment model sits in a humanoid hand and how it is tinted. Resolve
 * prefers a confirmed preset matched by body, item and slot, and otherwise returns the bare key,
 * possibly with a rotation derived from the hand's finger bones. Create places the item prefab
 * under the hand bone with its physics turned off, and Apply then sets its local pose and
 * per-material colors through property blocks. TintTargets and MaterialPath name material slots in
 * the same path-and-index form that Apply's lookup expects. SetConfirmed replaces the whole
 * confirmed set, and ResetSession empties it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using forever.Networking.Equipment;
using forever.RuntimeSupport;
using KinematicCharacterController.Examples;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class EquipmentVisuals
{
    /// <summary>
    /// Keys come from EquipmentVisualPresets.Key and values are stored as copies; Resolve also
    /// returns copies, so callers never change the stored presets.
    /// </summary>
    private static readonly Dictionary<string, EquipmentVisualPreset> confirmed = new(StringComparer.Ordinal);
    public static void SetConfirmed(IReadOnlyList<EquipmentVisualPreset> presets)
    {
        EquipmentVisualPresets.Encode(presets);
        // Dictionary.Add throws if two presets share a key, which leaves the set partly filled and
        // skips the refresh below.
        confirmed.Clear();
        foreach (var p in presets) confirmed.Add(EquipmentVisualPresets.Key(p), p.Copy());
        CharacterEquipmentRenderer.RefreshPresets();
    }

    public static void ResetSession() => confirmed.Clear();

    public static EquipmentVisualPreset Resolve(Animator animator, string body, string item, string slot, out string basis)
    {
        var key = new EquipmentVisualPreset { Body = body, Item = item, Slot = slot };
        if (confirmed.TryGetValue(EquipmentVisualPresets.Key(key), out var confirmedPreset))
        {
            basis = "equipment_visual_bc_confirmed";
            return confirmedPreset.Copy();
        }
        basis = "equipment_visual_basis_unavailable";
        if (animator == null || !animator.isHuman) return key;

        // Any slot other than "main_hand" uses the left hand.
        var ownerMain = slot == "main_hand";
        var wrist = animator.GetBoneTransform(ownerMain ? HumanBodyBones.RightHand : HumanBodyBones.LeftHand);
        var index = animator.GetBoneTransform(ownerMain ? HumanBodyBones.RightIndexProximal : HumanBodyBones.LeftIndexProximal);
        var little = animator.GetBoneTransform(ownerMain ? HumanBodyBones.RightLittleProximal : HumanBodyBones.LeftLittleProximal);
        var middle = animator.GetBoneTransform(ownerMain ? HumanBodyBones.RightMiddleProximal : HumanBodyBones.LeftMiddleProximal);
        if (wrist == null || index == null || little == null || middle == null) return key;

        // The axes are taken in the wrist's local space because the model is parented to the hand
        // bone. Forward runs from the little-finger knuckle to the index knuckle, and up is the
        // cross product of the wrist-to-middle direction with forward.
        var forward = wrist.InverseTransformVector(index.position - little.position).normalized;
        var toward = wrist.InverseTransformVector(middle.position - wrist.position);
        var up = Vector3.Cross(toward.normalized, forward).normalized;
        // Coincident or parallel bones produce zero vectors, which stay zero after normalizing. A
        // squared length under 0.9 therefore marks a basis that cannot be used, and the key comes
        // back with the basis still unavailable.
        if (forward.sqrMagnitude < 0.9f || up.sqrMagnitude < 0.9f) return key;

        // The model's z axis points along the palm normal and its y axis toward the index side.
        var euler = Quaternion.LookRotation(up, forward).eulerAngles;
        key.Rotation = new[] { Signed(euler.x), Signed(euler.y), Signed(euler.z) };
        basis = "equipment_visual_derived_palm_basis_unverified";
        return key;
    }

    /// <summary>
    /// Maps Unity's 0..360 Euler output into -180..180, so 270 becomes -90 and 180 stays 180.
    /// </summary>
    private static float Signed(float angle)
        => angle <= 180f ? angle : angle - 360f;

    public static bool TryPrefab(string item, out GameObject prefab)
    {
        prefab = null;
        // prefab is assigned inside the condition. It ends up non-null only when the catalog has
        // the item and the cached asset at the lowercased hand asset path is a GameObject.
        return EquipmentCatalog.TryGet(item, out var entry)
            && AssetCache.Memory.TryGetValue(("assets/thirdparty/designer/generated/" + entry.HandAssetKey.ToLowerInvariant() + ".prefab"),
                out var value) && !ReferenceEquals(prefab = value as GameObject, null);
    }

    public static GameObject Create(Animator animator, string item, string slot)
    {
        if (animator == null || !animator.isHuman || !TryPrefab(item, out var prefab)) return null;
        var bone = animator.GetBoneTransform(slot == "main_hand" ? HumanBodyBones.RightHand : HumanBodyBones.LeftHand);
        if (bone == null) return null;
        // With worldPositionStays false, the prefab keeps its local offset relative to the hand
        // bone until Apply overwrites it.
        var model = UnityEngine.Object.Instantiate(prefab, bone, false);
        model.name = "Equipment-" + slot + "-" + item;
        // Colliders and rigidbodies, inactive ones included, are turned off so the held model
        // neither collides nor is moved by forces.
        foreach (var collider in model.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
        foreach (var body in model.GetComponentsInChildren<Rigidbody>(true))
        {
            body.isKinematic = true;
            body.detectCollisions = false;
        }
        return model;
    }

    public static void Apply(GameObject model, EquipmentVisualPreset preset)
    {                                                 
        if (model == null) return;
        // Position, Rotation and Scale each need at least three entries, and Rotation holds Euler
        // degrees in the form Resolve produces.
        model.transform.localPosition = Vector(preset.Position);
        model.transform.localRotation = Quaternion.Euler(Vector(preset.Rotation));
        model.transform.localScale = Vector(preset.Scale);
        var block = new MaterialPropertyBlock();
        foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer is ParticleSystemRenderer) continue;
            for (var i = 0; i < renderer.sharedMaterials.Length; i++)
            {
                var material = renderer.sharedMaterials[i];
                if (material == null) continue;
                renderer.GetPropertyBlock(block, i);
                // Clearing drops any tint left by an earlier Apply, so a slot that resolves no
                // color is written back with no override.
                block.Clear();
                var path = MaterialPath(model.transform, renderer.transform);
                var target = preset.Materials.FirstOrDefault(t => t.Path == path && t.Material == i);
                // The per-slot target color wins, then the preset-wide Tint, then the item's
                // runtime tint. A matching target whose Color is null leaves the slot untinted,
                // because ?? applies only in the else branch.
                var color = target != null ? target.Color : preset.Tint ?? ItemVisualRuntime.TintOf(preset.Item);
                if (color != null)
                {
                    // The array is read as RGBA and needs four entries.
                    var value = new Color(color[0], color[1], color[2], color[3]);
                    if (material.HasProperty("_BaseColor")) block.SetColor("_BaseColor", value);
                    if (material.HasProperty("_Color")) block.SetColor("_Color", value);
                }
                renderer.SetPropertyBlock(block, i);
            }
        }
    }

    public static string MaterialPath(Transform root, Transform child)
    {
        // Indices are pushed from the child upward, so the stack yields root-side indices first.
        // For example, the second child of root's first child gives "0/1", and root itself gives
        // an empty string.
        var stack = new Stack<int>();
        for (var current = child; current != null && current != root; current = current.parent)
            stack.Push(current.GetSiblingIndex());
        return string.Join("/", stack);
    }

    public static List<(string Label, string Path, int Material)> TintTargets(GameObject model)
    {
        var result = new List<(string Label, string Path, int Material)>();
        if (model == null) return result;
        foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer is ParticleSystemRenderer) continue;
            for (var i = 0; i < renderer.sharedMaterials.Length; i++)
            {
                var material = renderer.sharedMaterials[i];
                if (material == null) continue;
                if (!material.HasProperty("_BaseColor") && !material.HasProperty("_Color")) continue;
                // Only slots Apply can color, those with _BaseColor or _Color, are listed. The
                // label is for display, while the path and index are what Apply matches on.
                result.Add(($"{renderer.name} / {material.name} [{i}]",
                    MaterialPath(model.transform, renderer.transform), i));
            }
        }
        return result;
    }

    public static bool SupportsTint(GameObject model)
    {
        if (model == null) return false;
        foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer is ParticleSystemRenderer) continue;
            foreach (var material in renderer.sharedMaterials)
                if (material != null && (material.HasProperty("_BaseColor") || material.HasProperty("_Color"))) return true;
        }
        return false;
    }

    private static Vector3 Vector(float[] value) => new(value[0], value[1], value[2]);
}
