/*
 * Replaces a character model's skinned mesh with one mesh built from embedded JSON parts, each
 * part bound to a CuiRig joint and coloured by sampling a one-row palette texture. Install puts
 * CuiMotion and this component on the prefab's model object. Awake picks the renderer to reskin
 * and tries setup at once. Setup loads the geometry and palette material, builds the mesh, creates
 * the rig, hides gun, pistol and jetpack renderers, attaches the skin and binds CuiMotion;
 * geometry, material, mesh and pivots are built once and shared by all instances. After that, each
 * LateUpdate reattaches the skin if something replaced it and keeps the display material in the
 * renderer's slot.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RoR2;
using UnityEngine;
using System;
using UnityEngine.Rendering;
namespace RiftSurvivor
{
/// <summary>
/// The high execution order runs this LateUpdate after components with lower order, so the mesh,
/// bones and material set here override changes they make in the same frame.
/// </summary>
[DefaultExecutionOrder(30000)]
public sealed class SurvivorModel : MonoBehaviour
{
    /// <summary>
    /// Null until LoadGeometry finishes without throwing, so a non-null value means the palette
    /// material is ready too.
    /// </summary>
    private static Geometry geometry;

    private static Material paletteMaterial;

    /// <summary>
    /// Built by the first instance that finishes setup and reused by every later one.
    /// </summary>
    private static Mesh costume;

    /// <summary>
    /// Joint positions indexed like CuiRig.Names and filled by BuildMesh; a joint no part names
    /// stays at zero.
    /// </summary>
    private static Vector3[] pivots;

    /// <summary>
    /// Static, so only the first setup failure in the process is logged, whichever instance hits
    /// it.
    /// </summary>
    private static bool loggedFailure;

    private CharacterModel model;

    private CharacterBody body;

    private SkinnedMeshRenderer target;

    /// <summary>
    /// Stays null until setup succeeds; while it is null, each LateUpdate tries setup again, for
    /// example while no shader can be found.
    /// </summary>
    private CuiRig rig;

    [Serializable]
    private sealed class Geometry
    {
        public Part[] parts;
    }

    [Serializable]
    private sealed class Part
    {
        public string bone;

        /// <summary>
        /// Three floats giving the joint position in mesh space; BuildMesh uses its negative as the
        /// bind pose.
        /// </summary>
        public float[] pivot;

        public float[] color;

        /// <summary>
        /// Optional second RGB colour; it must come together with shade, one value per vertex.
        /// </summary>
        public float[] colorEnd;

        public float[] shade;

        /// <summary>
        /// Flat x, y, z triples; triangle indices refer to them relative to this part.
        /// </summary>
        public float[] vertices;

        public int[] triangles;

        [NonSerialized]
        public float firstU;

        [NonSerialized]
        public float lastU;

        /// <summary>
        /// For a two-colour part, shade moves U between the two texel centres. Example: with 3
        /// texels and this part on texels 1 and 2, firstU is 0.5 and lastU about 0.833; shade 0.5
        /// gives about 0.667, where bilinear filtering mixes the two colours equally. V 0.5 is the
        /// centre of the single row.
        /// </summary>
        public Vector2 PaletteUV(int vertex) => new Vector2((firstU == lastU) ? firstU : Mathf.Lerp(firstU, lastU, shade[vertex]), 0.5f);
    }

    /// <summary>
    /// Picks the CharacterModel's object, else the Animator's, else the prefab root. CuiMotion must
    /// share that object, because setup fetches it with GetComponent.
    /// </summary>
    internal static void Install(GameObject prefab)
    {
        OriginalModelGuard.Prepare(prefab);
        CharacterModel characterModel = prefab.GetComponentInChildren<CharacterModel>(includeInactive: true);
        Animator animator = prefab.GetComponentInChildren<Animator>(includeInactive: true);
        GameObject host = characterModel ? characterModel.gameObject : (animator ? animator.gameObject : prefab);
        host.AddComponent<CuiMotion>();
        host.AddComponent<SurvivorModel>();
    }

    /// <summary>
    /// Renderer choice: one named CommandoMesh in any case, else the model's main skinned renderer,
    /// else the renderer with the most bones. If none exists, target stays null and LateUpdate does
    /// nothing.
    /// </summary>
    private void Awake()
    {
        model = GetComponent<CharacterModel>();
        body = GetComponentInParent<CharacterBody>();
        SkinnedMeshRenderer[] renderers = GetComponentsInChildren<SkinnedMeshRenderer>(includeInactive: true);
        target = Array.Find(renderers, r => string.Equals(r.name, "CommandoMesh", StringComparison.OrdinalIgnoreCase));
        if (!target && model)
        {
            target = model.mainSkinnedMeshRenderer;
        }
        if (!target)
        {
            target = renderers.OrderByDescending(r => r.bones.Length).FirstOrDefault();
        }
        // Called directly so the swap is tried at creation instead of waiting for the first frame.
        LateUpdate();
    }

    private void LateUpdate()
    {
        if (!target)
        {
            return;
        }
        // Slot index of target in the model's base renderer infos, or -1 when there is no model or
        // target isn't listed; at -1 the material goes straight onto the renderer.
        CharacterModel.RendererInfo[] rendererInfos = model ? model.baseRendererInfos : null;
        int rendererIndex = -1;
        if (rendererInfos != null)
        {
            for (int i = 0; i < rendererInfos.Length; i++)
            {
                if (rendererInfos[i].renderer == target)
                {
                    rendererIndex = i;
                    break;
                }
            }
        }
        if (rig == null)
        {
            try
            {
                // A shader is required before anything is built; without one setup returns with
                // rig still null.
                Shader shader = FindSkinShader(target, rendererIndex >= 0 ? rendererInfos[rendererIndex].defaultMaterial : null);
                if (!shader)
                {
                    return;
                }
                // Order matters: BuildMesh reads the loaded geometry and fills pivots, and the
                // CuiRig constructor takes those pivots.
                LoadGeometry(shader);
                if (!costume)
                {
                    costume = BuildMesh();
                }
                body = model && model.body ? model.body : GetComponentInParent<CharacterBody>();
                rig = new CuiRig(transform, target, body, pivots);
                HideOriginalGear();
                AttachSkin();
                // AttachSkin needs rig first for its bones, and CuiMotion is bound only after the
                // skin is in place.
                GetComponent<CuiMotion>().Bind(rig, model, body, target);
            }
            catch (Exception ex)
            {
                if (!loggedFailure)
                {
                    UnityEngine.Debug.LogError("[RiftSurvivor] Could not attach Cui Ge's animated model: " + ex);
                }
                loggedFailure = true;
                enabled = false;
                return;
            }
        }
        Material material = SurvivorDisplay.DisplayMaterial(paletteMaterial, body);
        // Another component may have swapped the mesh or root bone back, so the skin is reapplied
        // whenever either differs.
        if (target.sharedMesh != costume || target.rootBone != rig.Root)
        {
            AttachSkin();
        }
        // The slot path writes defaultMaterial and marks materials dirty so CharacterModel applies
        // it again; comparing first avoids marking them dirty every frame.
        if (rendererIndex >= 0 && rendererInfos[rendererIndex].defaultMaterial != material)
        {
            rendererInfos[rendererIndex].defaultMaterial = material;
            model.materialsDirty = true;
        }
        else if (rendererIndex < 0 && target.sharedMaterial != material)
        {
            target.sharedMaterial = SurvivorDisplay.DisplayMaterial(paletteMaterial, body);
        }
        OriginalModelGuard.Reveal(target);
    }

    /// <summary>
    /// Tries the slot material's shader, then CombatVisuals.TextureShader, then the renderer's
    /// current shader. The result can be null, which the caller treats as not ready yet.
    /// </summary>
    internal static Shader FindSkinShader(Renderer renderer, Material slotMaterial)
    {
        if (slotMaterial && slotMaterial.shader)
        {
            return slotMaterial.shader;
        }
        Shader textureShader = CombatVisuals.TextureShader;
        if (textureShader)
        {
            return textureShader;
        }
        Material sharedMaterial = renderer.sharedMaterial;
        if (!sharedMaterial || !sharedMaterial.shader)
        {
            return CombatVisuals.TextureShader;
        }
        return sharedMaterial.shader;
    }

    private void AttachSkin()
    {
        target.sharedMesh = costume;
        target.bones = rig.OrderedBones;
        target.rootBone = rig.Root;
        target.sharedMaterial = SurvivorDisplay.DisplayMaterial(paletteMaterial, body);
        // A fixed box, 3 by 3.3 by 3 and centred 1 unit up and 0.15 forward, replaces the previous
        // mesh's bounds for culling.
        target.localBounds = new Bounds(new Vector3(0f, 1f, 0.15f), new Vector3(3f, 3.3f, 3f));
    }

    /// <summary>
    /// Matches mesh or skinned renderers other than target, outside any ItemDisplay, whose
    /// lowercased name contains gun, pistol or jetpack; forceRenderingOff stops them drawing
    /// without removing them. It runs only at setup, so renderers added later are not hidden.
    /// </summary>
    private void HideOriginalGear()
    {
        foreach (Renderer renderer in from r in GetComponentsInChildren<Renderer>(includeInactive: true)
                                  where r != target
                                  where r is MeshRenderer || r is SkinnedMeshRenderer
                                  where !r.GetComponentInParent<ItemDisplay>()
                                  let name = r.name.ToLowerInvariant()
                                  where name.Contains("gun") || name.Contains("pistol") || name.Contains("jetpack")
                                  select r)
        {
            renderer.forceRenderingOff = true;
        }
    }

    private static void LoadGeometry(Shader shader)
    {
        if (geometry != null)
        {
            return;
        }
        using Stream stream = typeof(SurvivorModel).Assembly.GetManifestResourceStream("RiftSurvivor.model.json");
        using StreamReader streamReader = new StreamReader(stream ?? throw new InvalidDataException("Embedded model missing."));
        Geometry loaded = JsonUtility.FromJson<Geometry>(streamReader.ReadToEnd());
        if (loaded?.parts == null || loaded.parts.Length == 0)
        {
            throw new InvalidDataException("Model has no geometry.");
        }
        // CreatePalette also validates every part, so bad data throws before any material exists.
        Texture2D palette = CreatePalette(loaded.parts);
        paletteMaterial = new Material(shader) { name = "RiftRunnerCloth" };
        paletteMaterial.SetTexture("_MainTex", palette);
        // Each property is set only if the shader declares it, so any shader returned by
        // FindSkinShader can be used.
        if (paletteMaterial.HasProperty("_Color"))
        {
            paletteMaterial.SetColor("_Color", Color.white);
        }
        if (paletteMaterial.HasProperty("_Cull"))
        {
            paletteMaterial.SetFloat("_Cull", (float)CullMode.Off);
        }
        if (paletteMaterial.HasProperty("_NormalStrength"))
        {
            paletteMaterial.SetFloat("_NormalStrength", 0f);
        }
        if (paletteMaterial.HasProperty("_Smoothness"))
        {
            paletteMaterial.SetFloat("_Smoothness", 0.08f);
        }
        if (paletteMaterial.HasProperty("_SpecularStrength"))
        {
            paletteMaterial.SetFloat("_SpecularStrength", 0f);
        }
        CombatVisuals.ApplyReadability(paletteMaterial, null, 0f);
        // Assigned last, so a throw above leaves geometry null and a later call loads again.
        geometry = loaded;
    }

    private static Texture2D CreatePalette(Part[] parts)
    {
        // One texel per part, plus one more for each part with an end colour, laid out in part
        // order. Example: a single-colour part, then a two-colour part, gives 3 texels; the first
        // part's U is 0.5/3, about 0.167, and the second spans 1.5/3 to 2.5/3.
        int texelCount = parts.Length + parts.Count(part => part.colorEnd != null && part.colorEnd.Length != 0);
        Color32[] texels = new Color32[texelCount];
        int texel = 0;
        foreach (Part part in parts)
        {
            bool hasColorEnd = part.colorEnd != null && part.colorEnd.Length != 0;
            bool hasShade = part.shade != null && part.shade.Length != 0;
            // Each part needs a 3-float colour. End colour and shade must both be present or both
            // absent; when present, the end colour has 3 floats and the vertex array has 3 floats
            // per shade value.
            if (part.color?.Length != 3 || hasColorEnd != hasShade || (hasColorEnd && (part.colorEnd.Length != 3 || part.vertices?.Length != 3 * part.shade.Length)))
            {
                throw new InvalidDataException($"Invalid model palette or vertex shading on {part.bone}");
            }
            part.firstU = (texel + 0.5f) / texelCount;
            part.lastU = part.firstU;
            texels[texel++] = new Color(part.color[0], part.color[1], part.color[2], 1f);
            if (hasColorEnd)
            {
                part.lastU = (texel + 0.5f) / texelCount;
                texels[texel++] = new Color(part.colorEnd[0], part.colorEnd[1], part.colorEnd[2], 1f);
            }
        }
        Texture2D palette = new Texture2D(texelCount, 1, TextureFormat.RGBA32, mipChain: false, linear: false);
        palette.name = "RiftRunnerPalette";
        // Bilinear filtering blends neighbouring texels for shaded parts, and clamping stops
        // samples near the ends from wrapping to the opposite end.
        palette.filterMode = FilterMode.Bilinear;
        palette.wrapMode = TextureWrapMode.Clamp;
        palette.SetPixels32(texels);
        palette.Apply(updateMipmaps: false, makeNoLongerReadable: false);
        return palette;
    }

    private static Mesh BuildMesh()
    {
        List<Vector3> vertices = new List<Vector3>();
        List<Vector2> uvs = new List<Vector2>();
        List<BoneWeight> weights = new List<BoneWeight>();
        List<int> triangles = new List<int>();
        // The bind pose and pivot arrays are sized by the rig's joint list; if two parts name the
        // same joint, the later part's pivot wins.
        Matrix4x4[] bindposes = new Matrix4x4[CuiRig.Names.Length];
        pivots = new Vector3[CuiRig.Names.Length];
        foreach (Part part in geometry.parts)
        {
            int boneIndex = Array.IndexOf(CuiRig.Names, part.bone);
            if (boneIndex < 0)
            {
                throw new InvalidDataException("Unknown animated model joint: " + part.bone);
            }
            pivots[boneIndex] = Vector(part.pivot);
            bindposes[boneIndex] = Matrix4x4.Translate(-pivots[boneIndex]);
            // Only upper-arm vertices get a second influence; every other vertex follows its own
            // joint with weight 1.
            bool isUpperArm = part.bone == "LeftUpperArm" || part.bone == "RightUpperArm";
            int firstVertex = vertices.Count;
            for (int offset = 0; offset < part.vertices.Length; offset += 3)
            {
                Vector3 position = Vector(part.vertices, offset);
                vertices.Add(position);
                BoneWeight weight = new BoneWeight
                {
                    boneIndex0 = boneIndex,
                    weight0 = 1f
                };
                if (isUpperArm)
                {
                    // The chest share falls from 0.78 to 0 as abs(x) goes from 0.158 to 0.284.
                    // Example: abs(x) = 0.221 gives t = 0.5, smoothstep 0.5, share 0.39, so the
                    // arm gets 0.61 and the chest 0.39. The larger weight always goes in slot 0.
                    float share = 0.78f * (1f - Mathf.SmoothStep(0f, 1f, (Mathf.Abs(position.x) - 0.158f) / 0.126f));
                    int chest = 1;
                    weight.boneIndex0 = share > 0.5f ? chest : boneIndex;
                    weight.boneIndex1 = share > 0.5f ? boneIndex : chest;
                    weight.weight0 = Mathf.Max(share, 1f - share);
                    weight.weight1 = 1f - weight.weight0;
                }
                weights.Add(weight);
                uvs.Add(part.PaletteUV(offset / 3));
            }
            foreach (int index in part.triangles)
            {
                // Part triangle indices are local to the part, so they are shifted by the number
                // of vertices already added.
                triangles.Add(firstVertex + index);
            }
        }
        Mesh mesh = new Mesh { name = "CuiGeSkin" };
        // 16-bit indices address at most 65535 vertices, so larger meshes switch to 32-bit.
        mesh.indexFormat = vertices.Count > ushort.MaxValue ? IndexFormat.UInt32 : IndexFormat.UInt16;
        mesh.SetVertices(vertices);
        mesh.SetUVs(0, uvs);
        mesh.SetTriangles(triangles, 0);
        mesh.bindposes = bindposes;
        mesh.boneWeights = weights.ToArray();
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        mesh.UploadMeshData(markNoLongerReadable: false);
        return mesh;
    }

    private static Vector3 Vector(float[] xyz, int offset = 0) => new Vector3(xyz[offset], xyz[offset + 1], xyz[offset + 2]);
}
}
