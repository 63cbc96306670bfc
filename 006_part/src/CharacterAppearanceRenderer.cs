/*
 * Applies an appearance JSON to a model by showing or hiding part renderers and colouring them. If
 * parsing fails, a resident's appearance is used only when its body matches. TryResolve then gives
 * the selected part names and colours. Renderers named after the body's parts are enabled only
 * when selected, and all colours are written through a MaterialPropertyBlock. Any failure before
 * the renderer loop returns false and leaves the renderers untouched.
 */
using System.Collections.Generic;
using forever.RuntimeSupport;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>Unity adapter for the closed appearance selection contracts.</summary>
public static class CharacterAppearanceRenderer
{
    public static bool Apply(GameObject model, string appearanceJson, string bodyAsset = null, string residentId = null)
    {
        if (model == null)
            return false;
        CharacterAppearance appearance = Parse(appearanceJson);
        if (appearance == null && residentId != null)
        {
            CharacterAppearance resident = CharacterAppearanceParts.ResidentAppearance(residentId);
            // The resident appearance is used only when its Body equals bodyAsset exactly.
            if (resident.Body == bodyAsset)
                appearance = resident;
        }
        if (appearance == null || bodyAsset != null && appearance.Body != bodyAsset)
            return false;
        string[] selected;
        AppearanceColor[] colors;
        if (!CharacterAppearanceParts.TryResolve(appearance, out selected, out colors))
            return false;
        var owned = new HashSet<string>(CharacterAppearanceParts.Find(appearance.Body).AllParts());
        var active = new HashSet<string>(selected);
        var block = new MaterialPropertyBlock();
        foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true))
        {
            string name = renderer.gameObject.name;
            if (!owned.Contains(name))
                continue;
            renderer.enabled = active.Contains(name);
            if (colors.Length == 0)
                continue;
            // The existing block is read first, so properties already set on the renderer are
            // kept; one block object is reused for every renderer.
            renderer.GetPropertyBlock(block);
            foreach (AppearanceColor color in colors)
                block.SetColor(color.Property, new Color(color.R, color.G, color.B, 1.0f));
            renderer.SetPropertyBlock(block);
        }
        return true;
    }

    private static CharacterAppearance Parse(string json)
    {
        if (string.IsNullOrEmpty(json))
            return null;
        // Malformed JSON yields null and takes the resident fallback instead of throwing.
        try { return JsonConvert.DeserializeObject<CharacterAppearance>(json); }
        catch (JsonException) { return null; }
    }
}
