/*
 * Builds lobby display prefabs and lobby-only emission materials. Create makes a bare,
 * non-networked prefab with one skinned mesh renderer registered in a CharacterModel, then calls
 * the caller's installer. DisplayMaterial makes, for each source material, a copy whose emission
 * texture is a dimmed copy of the main texture merged with the source emission texture. Two
 * dictionaries cache these copies and let SourceMaterial map each back. Materials on objects with
 * a CharacterBody pass through unchanged.
 */
namespace RiftSurvivor;

using System;
using System.Collections.Generic;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

internal static class SurvivorDisplay
{
    /// <summary>
    /// Keyed by source material; generated materials are also keys, mapping to themselves.
    /// </summary>
    static readonly Dictionary<Material, Material> displayMaterials = new();
    /// <summary>
    /// Reverse of the map above, keyed only by generated materials.
    /// </summary>
    static readonly Dictionary<Material, Material> sourceMaterials = new();

    // Maps a generated lobby material back to the material it was made from.
    internal static Material SourceMaterial(Material material)
    {
        // A null material, or one not generated here, is returned as given.
        return material && sourceMaterials.TryGetValue(material, out Material source)
            ? source : material;
    }

    // Lobby-only presentation: bodies keep the source material, while displays
    // get a neutral, dimmer emission fill built once per source material.
    internal static Material DisplayMaterial(Material source, CharacterBody body)
    {
        if (body || !source)
        {
            return source;
        }
        Material converted;
        if (displayMaterials.TryGetValue(source, out converted))
        {
            return converted;
        }
        Texture2D fill = source.mainTexture as Texture2D;
        // GetPixels32 needs a readable texture, and _EmTex is required; otherwise the source is
        // returned uncached, so the check repeats on the next call.
        if (!fill || !fill.isReadable || !source.HasProperty("_EmTex")) return source;
        Material neutral = new(source);
        neutral.name = source.name + "LobbyFill";
        // Kept at 1 or more, so dividing by it never brightens the fill.
        float power = source.HasProperty("_EmPower")
            ? Mathf.Max(1f, source.GetFloat("_EmPower")) : 1f;
        Color32[] src = fill.GetPixels32();
        Texture2D detail = source.GetTexture("_EmTex") as Texture2D;
        // A missing or unreadable emission texture leaves the detail black, so only the dimmed
        // fill remains.
        Color32[] mask = detail && detail.isReadable ? detail.GetPixels32() : null;
        Color32[] result = new Color32[src.Length];
        for (var i = 0; i < result.Length; ++i)
        {
            // Blending is done in linear space and converted back to gamma when stored.
            Color c = ((Color)src[i]).linear;
            Color detailColour = mask != null && i < mask.Length
                ? ((Color)mask[i]).linear : Color.black;
            // Keep the emission detail wherever it is brighter than the dimmed fill.
            c.r = Mathf.Max(detailColour.r, Mathf.Max(0.012f, c.r * 0.34f) / power);
            // E.g. fill red 0.5 with power 2 gives max(0.012, 0.17) / 2 = 0.085; a detail value of
            // 0.3 is brighter and is kept instead.
            c.g = Mathf.Max(detailColour.g, Mathf.Max(0.012f, c.g * 0.34f) / power);
            c.b = Mathf.Max(detailColour.b, Mathf.Max(0.012f, c.b * 0.34f) / power);
            // Forced opaque.
            c.a = 1;
            result[i] = c.gamma;
        }
        Texture2D neutralFill = new(fill.width, fill.height, TextureFormat.RGBA32, false);
        neutralFill.name = neutral.name + "NeutralFill";
        neutralFill.filterMode = fill.filterMode;
        neutralFill.wrapMode = fill.wrapMode;
        neutralFill.SetPixels32(result);
        // The second false leaves the texture readable after upload.
        neutralFill.Apply(false, false);
        // The generated fill carries the colour, so the emission tint is white.
        neutral.SetTexture("_EmTex", neutralFill);
        if (neutral.HasProperty("_EmColor"))
        {
            neutral.SetColor("_EmColor", Color.white);
        }
        if (neutral.HasProperty("_EmPower"))
        {
            // Writes back the clamped power, so a source value below 1 becomes 1.
            neutral.SetFloat("_EmPower", power);
        }
        sourceMaterials.Add(neutral, source);
        displayMaterials.Add(source, neutral);
        // The self-entry returns a generated material unchanged if it is passed in again, so no
        // copy of a copy is built and no duplicate key is added.
        displayMaterials.Add(neutral, neutral);
        return neutral;
    }

    internal static GameObject Create(string name, Action<GameObject> install)
    {
        // Clone an empty, inactive object so the display prefab starts bare.
        GameObject source = new(name);
        source.SetActive(false);
        // The false argument keeps the display out of network registration.
        GameObject display = PrefabAPI.InstantiateClone(source, name, false);
        // Only the clone is kept; the temporary source is removed at once.
        UnityEngine.Object.DestroyImmediate(source);
        display.SetActive(true);

        GameObject meshObject = new(name + "Mesh");
        meshObject.transform.SetParent(display.transform, false);
        var renderer = meshObject.AddComponent<SkinnedMeshRenderer>();
        renderer.shadowCastingMode = ShadowCastingMode.On;
        // Keeps the skinned bounds updating even when the display is off screen.
        renderer.updateWhenOffscreen = true;
        var model = display.AddComponent<CharacterModel>();
        model.mainSkinnedMeshRenderer = renderer;
        model.baseRendererInfos = new[]
        {
            new CharacterModel.RendererInfo
            {
                renderer = renderer,
                defaultShadowCastingMode = ShadowCastingMode.On,
            },
        };
        // The installer receives the display with this renderer already wired into the
        // CharacterModel.
        install(display);
        return display;
    }
}
