using System;
using System.Collections.Generic;
using System.Linq;
using forever.RuntimeSupport;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>The item visuals the server has confirmed, mirrored locally.
/// Only the confirmed visual is ever rendered.</summary>
public static class ItemVisualRuntime {
    static readonly Dictionary<string, ItemVisualPreset> confirmed = new Dictionary<string, ItemVisualPreset>(StringComparer.Ordinal);
    static bool installed;

    /// <summary>Fires after the confirmed presets change or the session resets.</summary>
    public static event Action Changed;

    /// <summary>Raises Changed, logging a failing handler instead of letting it escape.</summary>
    static void Notify() {
        try {
            // A throwing handler ends this raise, and handlers after it do not run.
            Changed?.Invoke();
        } catch (Exception e) {
            Debug.LogError("[ItemVisualRuntime] Changed handler failed: " + e.GetType().Name);
        }
    }

    /// <summary>Fingerprint of the confirmed mapping, as supplied with it.</summary>
    public static string Hash { get; private set; }

    /// <summary>Count of confirmed presets, not of live renderers.</summary>
    public static int Count { get { return confirmed.Count; } }

    /// <summary>Bumped on every change, so holders of a tint can tell it is stale.</summary>
    public static int Revision { get; private set; }

    /// <summary>Register the spawn hook. Idempotent.</summary>
    public static void Install() {
        if (installed) return;
        // Setting the flag first keeps the spawn hook to a single subscription.
        installed = true;
        UnityQueuedObjectSpawner.OnAfterObjectSpawned += (id, transform) => ApplyGround(transform);
    }

    /// <summary>Replaces the confirmed mirror. Every ground drop is retinted at once, so a
    /// confirmed change reaches drops already on the ground.</summary>
    public static void SetConfirmed(IReadOnlyList<ItemVisualPreset> presets, string hash) {
        confirmed.Clear();
        // A later preset with the same Item replaces an earlier one. The stored copy keeps the
        // caller's list from changing the mirror.
        foreach (ItemVisualPreset preset in presets) confirmed[preset.Item] = preset.Copy();
        Hash = hash;
        // Bumped before retinting and Notify, so drops and listeners already see the new revision.
        Revision++;
        // Objects can be null before the spawner has run. In that case only the mirror changes.
        if (UnityQueuedObjectSpawner.Objects != null) {
            foreach (Transform t in UnityQueuedObjectSpawner.Objects.Values) ApplyGround(t);
        }
        Notify();
    }

    /// <summary>Drops the mirror and notifies listeners through Changed.</summary>
    public static void ResetSession() {
        confirmed.Clear();
        Hash = null;
        Revision++;
        Notify();
    }

    /// <summary>The confirmed tint for an item, or null when none exists for it.</summary>
    public static float[] TintOf(string itemKey) {
        ItemVisualPreset preset;
        // A preset with no tint counts as no tint.
        if (itemKey == null || !confirmed.TryGetValue(itemKey, out preset) || preset.Tint == null) return null;
        /* a copy, so nobody mutates the mirror in place */
        return (float[])preset.Tint.Clone();
    }

    /// <summary>The confirmed scale, or 1 when no visual is confirmed.</summary>
    public static float ScaleOf(string itemKey) {
        ItemVisualPreset preset;
        // 1 leaves the model's size unchanged.
        if (itemKey == null || !confirmed.TryGetValue(itemKey, out preset)) return 1f;
        return preset.Scale;
    }

    /// <summary>The confirmed preset copy for an item, for per-material lookups.</summary>
    public static bool TryGet(string itemKey, out ItemVisualPreset preset) {
        preset = null;
        ItemVisualPreset found;
        if (itemKey == null || !confirmed.TryGetValue(itemKey, out found)) return false;
        preset = found.Copy();
        return true;
    }

    /// <summary>Tint a root using the confirmed mirror.</summary>
    public static void ApplyTint(GameObject root, string itemKey, bool materialSlots) {
        if (root == null) return;
        ItemVisualPreset preset;
        // Dictionary lookups throw on a null key. A miss leaves the preset null, which clears any
        // tint.
        confirmed.TryGetValue(itemKey ?? "", out preset);
        Apply(root, preset, materialSlots);
    }

    /// <summary>Spawn hook: tints a dropped item from its GroundItemKey.</summary>
    static void ApplyGround(Transform transform) {
        if (transform == null) return;
        WorldEntityComponent wec = transform.GetComponent<WorldEntityComponent>();
        if (wec == null) return;
        string key = wec.GroundItemKey;
        // One asset key is never ground-tinted, even when it has an item key.
        if (key.Length == 0 || string.Equals(wec.AssetKey, "designer_anastasita_bag_01", StringComparison.Ordinal)) return;
        ApplyTint(transform.gameObject, key, true);
    }

    /// <summary>Tint every renderer under a root using shared property-block overrides.
    /// With materialSlots set, each slot takes the preset's color for its path and slot;
    /// otherwise the preset's tint. A null preset, or no color, clears the tint.</summary>
    public static void Apply(GameObject root, ItemVisualPreset preset, bool materialSlots) {
        if (root == null) return;
        /* one block reused across every renderer, filled then SetPropertyBlock'd per slot */
        MaterialPropertyBlock block = new MaterialPropertyBlock();
        // Inactive children are included so hidden parts are already tinted when shown.
        foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true)) {
            // Particle renderers are left untouched.
            if (renderer is ParticleSystemRenderer) continue;
            Material[] materials = renderer.sharedMaterials;
            string path = MaterialPath(root.transform, renderer.transform);
            for (int i = 0; i < materials.Length; i++) {
                Material material = materials[i];
                if (material == null || !Tintable(material)) continue;
                float[] custom = preset == null ? null : materialSlots ? preset.ColorOf(path, i) : preset.Tint;
                // Fetching and then clearing replaces the slot's whole override, so a colour left
                // from an earlier preset or slot never carries over.
                renderer.GetPropertyBlock(block, i);
                block.Clear();
                if (custom != null) {
                    // The colour array must hold at least four values, read as RGBA.
                    Color color = new Color(custom[0], custom[1], custom[2], custom[3]);
                    if (material.HasProperty("_BaseColor")) block.SetColor("_BaseColor", color);
                    if (material.HasProperty("_Color")) block.SetColor("_Color", color);
                }
                renderer.SetPropertyBlock(block, i);
            }
        }
    }

    /// <summary>A material is tintable when it carries _BaseColor or _Color.</summary>
    static bool Tintable(Material material) {
        return material.HasProperty("_BaseColor") || material.HasProperty("_Color");
    }

    /// <summary>The joined sibling-index path from a root to a child. Anything that has
    /// to agree with this format calls here, never re-derives it.</summary>
    public static string MaterialPath(Transform root, Transform child) {
        Stack<int> indices = new Stack<int>();
        // Indices are pushed from the child upward, and the stack enumerates last-pushed first, so
        // the path reads root-first: a renderer at sibling 2 under the root's child 0 gives "0/2".
        // A renderer on the root itself gives an empty path.
        while (child != null && child != root) { indices.Push(child.GetSiblingIndex()); child = child.parent; }
        return string.Join("/", indices);
    }

    /// <summary>The renderers and slots a tint picker offers: every tintable
    /// slot under this instance, labeled by renderer and material name.</summary>
    public static List<(string label, string path, int slot)> TintTargets(GameObject root) {
        List<(string, string, int)> targets = new List<(string, string, int)>();
        if (root == null) return targets;
        foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true)) {
            if (renderer is ParticleSystemRenderer) continue;
            string path = MaterialPath(root.transform, renderer.transform);
            Material[] materials = renderer.sharedMaterials;
            /* skip long paths, deep sibling indices and slots past 32 */
            for (int slot = 0; slot < materials.Length && slot < 32; slot++) {
                if (materials[slot] == null || !Tintable(materials[slot]) || path.Length > 48) continue;
                // Each index may have at most three digits. An empty path splits to one empty
                // segment, so root renderers pass.
                if (!path.Split('/').All(s => s.Length <= 3)) continue;
                targets.Add((renderer.name + " / " + materials[slot].name + " [" + slot + "]", path, slot));
            }
        }
        return targets;
    }
}
