/*
 * Builds shared rendering resources for combat visuals: body surface materials, additive radiance
 * materials for strokes and particles, generated alpha masks, smoothed mesh normals, vertex-color
 * palette surfaces, empty effect prefabs and sword trails. Shaders load synchronously through
 * Addressables on first use and are cached in static fields. Initialize forces the two surface
 * shaders to load and fails loudly if either is missing. Surface and PaletteSurface both end in
 * ApplyReadability. That method replaces a material's readable main texture with a cached,
 * shadow-lifted copy and, where the shader has an emission slot, writes a per-material fill
 * texture.
 */
using R2API;

using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;

namespace RiftSurvivor {
    internal static class CombatVisuals {
        static Shader vertexShader, textureShader, radianceShader;
        static Material trailMaterial;
        static Texture2D ribbonMask, moteMask;
        /// <summary>
        /// Maps each source texture to its lifted copy and each copy to itself. A second pass over
        /// the same material therefore reuses the copy instead of lifting it again.
        /// </summary>
        static readonly Dictionary<Texture2D, Texture2D> readablePalettes = new();

        /// <summary>
        /// WaitForCompletion blocks on the first access. Later accesses return the cached shader.
        /// </summary>
        internal static Shader VertexShader => vertexShader
            ? vertexShader : vertexShader = Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGVertexOnly.shader").WaitForCompletion();
        internal static Shader TextureShader => textureShader
            ? textureShader : textureShader = Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader").WaitForCompletion();

        /// <summary>Lifts the dark end of a material's own readable palette and fills its shadows through emission.</summary>
        internal static void ApplyReadability(Material material, Texture emission = null, float glow = 0f) {
            var source = material.mainTexture as Texture2D;
            // Materials whose main texture is not a CPU-readable Texture2D are left unchanged,
            // with no emission fill either.
            if (!source || !source.isReadable) return;
            if (!readablePalettes.TryGetValue(source, out var palette)) {
                var pixels = source.GetPixels32();
                for (int i = 0; i < pixels.Length; i++) {
                    Color color = pixels[i];
                    // shade is 1 where the brightest channel is at or below 0.35, 0 at or above
                    // 0.8, and smooth in between, so only dark pixels move.
                    float shade = 1f - Mathf.SmoothStep(0.35f, 0.8f, Mathf.Max(color.r, color.g, color.b));
                    // For a channel at 0.2 in a pixel whose max is 0.2, shade is 1 and the target
                    // is 0.065 + 0.97 × 0.2^0.85 ≈ 0.31. Pure black lifts to 0.065, and the result
                    // is capped at 0.985.
                    color.r = Mathf.Lerp(color.r, Mathf.Min(0.985f, 0.065f + 0.97f * Mathf.Pow(color.r, 0.85f)), shade);
                    color.g = Mathf.Lerp(color.g, Mathf.Min(0.985f, 0.065f + 0.97f * Mathf.Pow(color.g, 0.85f)), shade);
                    color.b = Mathf.Lerp(color.b, Mathf.Min(0.985f, 0.065f + 0.97f * Mathf.Pow(color.b, 0.85f)), shade);
                    pixels[i] = color;
                }
                palette = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false) {
                    name = source.name + "Readable", filterMode = source.filterMode, wrapMode = source.wrapMode };
                palette.SetPixels32(pixels); palette.Apply(false, false);
                readablePalettes.Add(source, palette);
                readablePalettes.Add(palette, palette);
            }
            // This also runs when the cache already held the palette, so every material sharing a
            // source gets the same copy.
            material.mainTexture = palette;
            if (!material.HasProperty("_EmTex")) return;
            // Unlike the palette, the fill texture is created anew on every call and is never
            // cached.
            var albedo = palette.GetPixels32();
            var glowTexture = emission as Texture2D;
            var glowPixels = glowTexture && glowTexture.isReadable ? glowTexture.GetPixels32() : null;
            // power is never below 1. For example, glow 4 gives 5, which is written to _EmPower
            // below.
            float power = Mathf.Max(1f, glow * 1.25f);
            var fill = new Color32[albedo.Length];
            for (int i = 0; i < fill.Length; i++) {
                Color color = albedo[i];
                float shade = 1f - Mathf.SmoothStep(0.35f, 0.8f, Mathf.Max(color.r, color.g, color.b));
                Color lit = color.linear;
                // Emission texels are read by index only from a readable texture. Indices past its
                // length, or an unreadable texture, count as black.
                Color own = glowPixels != null && i < glowPixels.Length ? ((Color)glowPixels[i]).linear : Color.black;
                // Works in linear space: the dark albedo is scaled by 0.16 with a floor of 0.008,
                // weighted by shade and divided by power. A brighter own-emission texel wins
                // through Max. A shade-1 texel with linear red 0.05 and power 1 gives 0.008.
                lit.r = Mathf.Max(Mathf.Max(0.008f, lit.r * 0.16f) * shade / power, own.r);
                lit.g = Mathf.Max(Mathf.Max(0.008f, lit.g * 0.16f) * shade / power, own.g);
                lit.b = Mathf.Max(Mathf.Max(0.008f, lit.b * 0.16f) * shade / power, own.b);
                lit.a = 1f;
                // Converted back to gamma because the texture stores 8-bit sRGB-style values.
                fill[i] = lit.gamma;
            }
            var fillTexture = new Texture2D(palette.width, palette.height, TextureFormat.RGBA32, false) {
                name = material.name + "ReadabilityFill", filterMode = palette.filterMode, wrapMode = palette.wrapMode };
            fillTexture.SetPixels32(fill); fillTexture.Apply(false, false);
            material.SetTexture("_EmTex", fillTexture);
            if (material.HasProperty("_EmColor")) material.SetColor("_EmColor", Color.white);
            if (material.HasProperty("_EmPower")) material.SetFloat("_EmPower", power);
        }

        internal static Material Surface(string name, Texture palette, float smoothness, Texture emission = null, float glow = 0f) {
            var material = new Material(TextureShader) { name = name, mainTexture = palette };
            if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
            // Culling is off, so both faces of each triangle render.
            if (material.HasProperty("_Cull")) material.SetFloat("_Cull", (float)CullMode.Off);
            if (material.HasProperty("_NormalStrength")) material.SetFloat("_NormalStrength", 0f);
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", smoothness);
            if (material.HasProperty("_SpecularStrength")) material.SetFloat("_SpecularStrength", 0.3f);
            if (emission && material.HasProperty("_EmTex")) {
                material.SetTexture("_EmTex", emission);
                // HGStandard emits as albedo multiplied by its emission texture and color. Keeping
                // white color and the texture's own RGB prevents the whole shader from flooding.
                if (material.HasProperty("_EmColor")) material.SetColor("_EmColor", Color.white);
                if (material.HasProperty("_EmPower")) material.SetFloat("_EmPower", glow);
            }
            // When the palette is readable and the shader has _EmTex, ApplyReadability overwrites
            // the emission texture set above with its fill. The fill still carries that emission
            // through its per-channel Max.
            ApplyReadability(material, emission, glow);
            return material;
        }

        /// <summary>Blends normals of coincident vertices only where their flat normals lie within the angle.</summary>
        internal static void SmoothNormals(Mesh mesh, float angle = 48f) {
            // RecalculateNormals gives each vertex the normal of its own faces, and any normals
            // the mesh had are discarded.
            mesh.RecalculateNormals();
            var vertices = mesh.vertices;
            var flat = mesh.normals;
            var smooth = new Vector3[flat.Length];
            var groups = new Dictionary<Vector3Int, List<int>>();
            for (int i = 0; i < vertices.Length; i++) {
                // Positions are quantized to 0.00001 units, so split vertices at the same point
                // share a key.
                Vector3 v = vertices[i] * 100000f;
                var key = new Vector3Int(Mathf.RoundToInt(v.x), Mathf.RoundToInt(v.y), Mathf.RoundToInt(v.z));
                if (!groups.TryGetValue(key, out var list)) groups.Add(key, list = new List<int>());
                list.Add(i);
            }
            // At the default 48°, the cutoff is about 0.669. Neighbours whose flat normals differ
            // by more than that keep a hard edge.
            float cutoff = Mathf.Cos(angle * Mathf.Deg2Rad);
            foreach (var list in groups.Values) {
                foreach (var index in list) {
                    Vector3 blend = Vector3.zero;
                    foreach (var other in list)
                        if (Vector3.Dot(flat[index], flat[other]) >= cutoff) blend += flat[other];
                    // Falls back to the flat normal when the sum is near zero, as with a
                    // degenerate face whose normal is zero.
                    smooth[index] = blend.sqrMagnitude > 0.000001f
                        ? blend.normalized : flat[index];
                }
            }
            mesh.normals = smooth;
        }

        /// <summary>One contract for every ion stroke: feathered, view-blended radiance.</summary>
        internal static Material Stroke(string name) => SoftRadiance(name, true);
        /// <summary>Uniform, feather-premultiplied radiance. Billboard particles use _TintColor.</summary>
        internal static Material SoftRadiance(string name, bool ribbon) {
            var material = Radiance(name);
            // The ref selects which static cache field to fill, so each mask type is generated
            // once and shared by every material of that kind.
            ref var mask = ref (ribbon ? ref ribbonMask : ref moteMask);
            if (!mask) {
                mask = new Texture2D(64, 64, TextureFormat.RGBA32, false) {
                    name = ribbon ? "SoftEnergyRibbon" : "SoftEnergyMote",
                    wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
                var pixels = new Color[64 * 64];
                for (int z = 0; z < 64; z++) for (int x = 0; x < 64; x++) {
                    // u and v are each texel centre's distance from the texture centre, from 0 at
                    // the middle to nearly 1 at the border.
                    float u = Mathf.Abs((z + 0.5f) / 64f * 2f - 1f), v = Mathf.Abs((x + 0.5f) / 64f * 2f - 1f);
                    // Ribbon u is width, v is length; particle UVs are normalized 2D disks.
                    float edge = ribbon ? u : Mathf.Sqrt(u * u + v * v);
                    // Alpha falls from 1 near the centre to 0 at the edge and is squared for a
                    // softer fringe. At edge 0.5, smoothstep gives about 0.46, so a ≈ 0.54 and the
                    // stored alpha ≈ 0.29.
                    float a = 1f - Mathf.SmoothStep(0.05f, 1f, edge);
                    pixels[z * 64 + x] = new Color(1f, 1f, 1f, a * a);
                }
                // The second argument to Apply releases the CPU copy, leaving the mask unreadable
                // after upload.
                mask.SetPixels(pixels); mask.Apply(false, true);
            }
            material.SetTexture("_MainTex", mask);
            return material;
        }

        internal static Material Radiance(string name) {
            if (!radianceShader)
                radianceShader = Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGCloudRemap.shader").WaitForCompletion();
            // A new material is made on each call, but they all share one cached shader.
            var material = new Material(radianceShader) { name = name, renderQueue = (int)RenderQueue.Transparent };
            // Base's additive fire ships its alpha in the textures, which multiply out as zero. White
            // cloud maps make this flat shader obey _TintColor; UVs and screen position supply transport.
            foreach (var property in new[] { "_MainTex", "_Cloud1Tex", "_Cloud2Tex" })
                if (material.HasProperty(property)) material.SetTexture(property, Texture2D.whiteTexture);
            if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", Color.white);
            if (material.HasProperty("_AlphaBoost")) material.SetFloat("_AlphaBoost", 1f);
            if (material.HasProperty("_AlphaBias")) material.SetFloat("_AlphaBias", 0f);
            // SrcAlpha with One gives additive blending, and with ZWrite off, overlapping strokes
            // brighten rather than occlude.
            if (material.HasProperty("_SrcBlend")) material.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
            if (material.HasProperty("_DstBlend")) material.SetFloat("_DstBlend", (float)BlendMode.One);
            if (material.HasProperty("_ZWrite")) material.SetFloat("_ZWrite", 0f);
            if (material.HasProperty("_Cull")) material.SetFloat("_Cull", (float)CullMode.Off);
            material.EnableKeyword("DISABLEREMAP"); material.EnableKeyword("VERTEXCOLOR");
            return material;
        }

        /// <summary>Maps each distinct vertex color to its own palette texel and points the mesh UVs at it.</summary>
        internal static Material PaletteSurface(Mesh mesh, string name, float smoothness) {
            var colors = new List<Color32>();
            var uvs = new Vector2[mesh.vertexCount];
            var vertexColors = mesh.colors32;
            for (int i = 0; i < vertexColors.Length; i++) {
                // IndexOf is a linear search, so each distinct color gets the next index in
                // first-seen order.
                int index = colors.IndexOf(vertexColors[i]);
                if (index < 0) { index = colors.Count; colors.Add(vertexColors[i]); }
                // x temporarily holds the palette index and is converted to a texel coordinate in
                // the next loop.
                uvs[i] = new Vector2(index, 0.5f);
            }
            // Centres each index on its texel. With 4 colors, index 2 maps to (2 + 0.5) / 4 =
            // 0.625.
            for (int i = 0; i < uvs.Length; i++) uvs[i].x = (uvs[i].x + 0.5f) / colors.Count;
            mesh.uv = uvs;
            // The color list is passed in index order, matching the coordinates written above.
            return Surface(name, FriendSkin.Palette(name + "Palette", colors.ToArray()), smoothness);
        }

        internal static void Initialize() {
            // Reading both properties triggers their synchronous loads, so a missing shader
            // surfaces at startup rather than at first use.
            if (!VertexShader || !TextureShader) throw new InvalidOperationException("Combat shaders failed to load.");
        }

        internal static GameObject EffectPrefab(string name) {
            var root = new GameObject(name);
            // The temporary root is deactivated before cloning and destroyed afterwards, leaving
            // only the clone. The clone is reactivated before being returned.
            root.SetActive(false);
            var prefab = PrefabAPI.InstantiateClone(root, name, false);
            UnityEngine.Object.Destroy(root);
            prefab.SetActive(true);
            return prefab;
        }

        internal static void Trail(Transform parent, Color color, float width, float lifetime) {
            // Every trail shares one lazily created stroke material.
            if (!trailMaterial) trailMaterial = Stroke("CombatSwordTrail");
            var trail = parent.gameObject.AddComponent<TrailRenderer>();
            trail.sharedMaterial = trailMaterial;
            trail.time = lifetime;
            trail.minVertexDistance = 0.08f;
            trail.widthMultiplier = width;
            // Width is 72% at the head, full 12% of the way along, and tapers to zero at the tail.
            trail.widthCurve = new AnimationCurve(new Keyframe(0, 0.72f), new Keyframe(0.12f, 1f), new Keyframe(1f, 0f));
            trail.startColor = color;
            // The end color keeps the hue with alpha 0, so the trail fades out.
            trail.endColor = new Color(color.r, color.g, color.b, 0f);
            trail.numCapVertices = 4;
            trail.numCornerVertices = 4;
            trail.shadowCastingMode = ShadowCastingMode.Off;
            trail.receiveShadows = false;
        }
    }
}
