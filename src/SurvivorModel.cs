using System.Collections.Generic;
using System.IO;
using System.Linq;
using RoR2;
using R2API;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using System;
using UnityEngine.Rendering;
using EntityStates;
using UnityEngine.UI;
using RoR2.UI;
using static RoR2.CameraTargetParams;
using Rewired;
using KinematicCharacterController;
namespace RiftSurvivor
{
/// <summary>
/// The high execution order makes this LateUpdate run after most other scripts in the frame, so its
/// mesh, bone and material reassertions land last.
/// </summary>
[DefaultExecutionOrder(30000)]
public sealed class SurvivorModel : MonoBehaviour
{
    /// <summary>
    /// These statics are shared by every instance. Geometry, palette material and mesh are built
    /// once and reused.
    /// </summary>
    private static Geometry geometry;

    private static Material paletteMaterial;

    private static Mesh costume;

    private static Vector3[] pivots;

    private static bool loggedFailure;

    private CharacterModel model;

    private CharacterBody body;

    private SkinnedMeshRenderer target;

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

        public float[] pivot;

        public float[] color;

        public float[] colorEnd;

        public float[] shade;

        public float[] vertices;

        public int[] triangles;

        [NonSerialized]
        public float firstU;

        [NonSerialized]
        public float lastU;

        /// <summary>
        /// Single-colour parts sample their one texel. Gradient parts slide from firstU to lastU by
        /// the vertex's shade. V is 0.5 because the palette is one row high.
        /// </summary>
        public Vector2 PaletteUV(int vertex) => new Vector2((firstU == lastU) ? firstU : Mathf.Lerp(firstU, lastU, shade[vertex]), 0.5f);
    }

    internal static void Install(GameObject prefab)
    {
        OriginalModelGuard.Prepare(prefab);
        CharacterModel componentInChildren = prefab.GetComponentInChildren<CharacterModel>(includeInactive: true);
        Animator componentInChildren2 = prefab.GetComponentInChildren<Animator>(includeInactive: true);
        // The host is the CharacterModel object, else the Animator object, else the prefab root.
        // CuiMotion is added first so that Bind later finds it on the same object.
        GameObject gameObject = componentInChildren ? componentInChildren.gameObject : (componentInChildren2 ? componentInChildren2.gameObject : prefab);
        gameObject.AddComponent<CuiMotion>();
        gameObject.AddComponent<SurvivorModel>();
    }

    private void Awake()
    {
        model = GetComponent<CharacterModel>();
        body = GetComponentInParent<CharacterBody>();
        SkinnedMeshRenderer[] componentsInChildren = GetComponentsInChildren<SkinnedMeshRenderer>(includeInactive: true);
        // Prefer the renderer named CommandoMesh, then the model's main renderer, then whichever
        // skinned renderer has the most bones.
        target = Array.Find(componentsInChildren, r => string.Equals(r.name, "CommandoMesh", StringComparison.OrdinalIgnoreCase));
        if (!target && model)
        {
            target = model.mainSkinnedMeshRenderer;
        }
        if (!target)
        {
            target = componentsInChildren.OrderByDescending(r => r.bones.Length).FirstOrDefault();
        }
        // Running once here swaps the skin before the first rendered frame.
        LateUpdate();
    }

    private void LateUpdate()
    {
        if (!target)
        {
            return;
        }
        CharacterModel.RendererInfo[] array = model ? model.baseRendererInfos : null;
        // This stays -1 when the target is not listed in baseRendererInfos. In that case the
        // material is written straight to the renderer.
        int num = -1;
        if (array != null)
        {
            for (int i = 0; i < array.Length; i++)
            {
                if (array[i].renderer == target)
                {
                    num = i;
                    break;
                }
            }
        }
        if (rig == null)
        {
            try
            {
                Shader shader = FindSkinShader(target, num >= 0 ? array[num].defaultMaterial : null);
                if (!shader)
                {
                    // With no shader found, rig stays null, so the next frame tries again.
                    return;
                }
                LoadGeometry(shader);
                if (!costume)
                {
                    costume = BuildMesh();
                }
                body = model && model.body ? model.body : GetComponentInParent<CharacterBody>();
                rig = new CuiRig(transform, target, body, pivots);
                HideOriginalGear();
                AttachSkin();
                GetComponent<CuiMotion>().Bind(rig, model, body, target);
            }
            catch (Exception ex)
            {
                // Only the first failure in the process is logged. Each failing instance disables
                // itself so it does not retry every frame.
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
        // If anything swapped the mesh or root bone back, the costume is reattached.
        if (target.sharedMesh != costume || target.rootBone != rig.Root)
        {
            AttachSkin();
        }
        // Listed renderers get the material through defaultMaterial plus materialsDirty, so
        // CharacterModel applies it itself.
        if (num >= 0 && array[num].defaultMaterial != material)
        {
            array[num].defaultMaterial = material;
            model.materialsDirty = true;
        }
        else if (num < 0 && target.sharedMaterial != material)
        {
            target.sharedMaterial = SurvivorDisplay.DisplayMaterial(paletteMaterial, body);
        }
        OriginalModelGuard.Reveal(target);
    }

    internal static Shader FindSkinShader(Renderer renderer, Material slotMaterial)
    {
        // Order is: the slot's material shader, then CombatVisuals.TextureShader, then the
        // renderer's own material shader.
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
        // Fixed bounds of 3 x 3.3 x 3 units centred 1 unit up, so culling does not depend on the
        // moving bones.
        target.localBounds = new Bounds(new Vector3(0f, 1f, 0.15f), new Vector3(3f, 3.3f, 3f));
    }

    private void HideOriginalGear()
    {
        // Only plain or skinned renderers whose names contain gun, pistol or jetpack are hidden.
        // Renderers under an ItemDisplay are left alone.
        foreach (Renderer item in from r in GetComponentsInChildren<Renderer>(includeInactive: true)
                                  where r != target
                                  where r is MeshRenderer || r is SkinnedMeshRenderer
                                  where !r.GetComponentInParent<ItemDisplay>()
                                  let name = r.name.ToLowerInvariant()
                                  where name.Contains("gun") || name.Contains("pistol") || name.Contains("jetpack")
                                  select r)
        {
            item.forceRenderingOff = true;
        }
    }

    private static void LoadGeometry(Shader shader)
    {
        // The material keeps the shader from the first successful call. Later calls ignore their
        // argument.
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
        Texture2D texture2D = CreatePalette(loaded.parts);
        paletteMaterial = new Material(shader) { name = "RiftRunnerCloth" };
        paletteMaterial.SetTexture("_MainTex", texture2D);
        if (paletteMaterial.HasProperty("_Color"))
        {
            paletteMaterial.SetColor("_Color", Color.white);
        }
        if (paletteMaterial.HasProperty("_Cull"))
        {
            paletteMaterial.SetFloat("_Cull", 0f);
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
        // geometry is set only after every step succeeds, so a throw above leaves it null and a
        // later instance retries.
        geometry = loaded;
    }

    private static Texture2D CreatePalette(Part[] parts)
    {
        // The palette has one texel per part, plus one more for each gradient part. For example, 5
        // parts with 2 gradients give 7 texels.
        int num = parts.Length + parts.Count(part => part.colorEnd != null && part.colorEnd.Length != 0);
        Color32[] array = new Color32[num];
        int num2 = 0;
        foreach (Part part in parts)
        {
            bool flag = part.colorEnd != null && part.colorEnd.Length != 0;
            bool flag2 = part.shade != null && part.shade.Length != 0;
            // Rules: color has 3 values. colorEnd and shade are both present or both absent. A
            // gradient part has 3 colorEnd values and exactly one shade per vertex.
            if (part.color?.Length != 3 || flag != flag2 || (flag && (part.colorEnd.Length != 3 || part.vertices?.Length != 3 * part.shade.Length)))
            {
                throw new InvalidDataException($"Invalid model palette or vertex shading on {part.bone}");
            }
            // Texel centres sit at (i + 0.5) / count. With 7 texels, texel 0 is at about 0.071, so
            // bilinear sampling of a solid part reads only its own colour.
            part.firstU = (num2 + 0.5f) / num;
            part.lastU = part.firstU;
            array[num2++] = new Color(part.color[0], part.color[1], part.color[2], 1f);
            if (flag)
            {
                part.lastU = (num2 + 0.5f) / num;
                array[num2++] = new Color(part.colorEnd[0], part.colorEnd[1], part.colorEnd[2], 1f);
            }
        }
        Texture2D texture2D = new Texture2D(num, 1, TextureFormat.RGBA32, mipChain: false, linear: false);
        texture2D.name = "RiftRunnerPalette";
        texture2D.filterMode = FilterMode.Bilinear;
        texture2D.wrapMode = TextureWrapMode.Clamp;
        texture2D.SetPixels32(array);
        texture2D.Apply(updateMipmaps: false, makeNoLongerReadable: false);
        return texture2D;
    }

    private static Mesh BuildMesh()
    {
        List<Vector3> list = new List<Vector3>();
        List<Vector2> list2 = new List<Vector2>();
        List<BoneWeight> list3 = new List<BoneWeight>();
        List<int> list4 = new List<int>();
        Matrix4x4[] array = new Matrix4x4[CuiRig.Names.Length];
        // Bones without a part keep a zero pivot and a default bind pose.
        pivots = new Vector3[CuiRig.Names.Length];
        foreach (Part part in geometry.parts)
        {
            // Bone names must match an entry in CuiRig.Names exactly, or loading stops.
            int num = Array.IndexOf(CuiRig.Names, part.bone);
            if (num < 0)
            {
                throw new InvalidDataException("Unknown animated model joint: " + part.bone);
            }
            pivots[num] = Vector(part.pivot);
            array[num] = Matrix4x4.Translate(-pivots[num]);
            bool flag = part.bone == "LeftUpperArm" || part.bone == "RightUpperArm";
            int firstVertex = list.Count;
            for (int num2 = 0; num2 < part.vertices.Length; num2 += 3)
            {
                Vector3 vector = Vector(part.vertices, num2);
                list.Add(vector);
                BoneWeight item = new BoneWeight
                {
                    boneIndex0 = num,
                    weight0 = 1f
                };
                if (flag)
                {
                    // Upper-arm vertices share weight with bone 1 near the body. The share is 0.78
                    // for |x| <= 0.158, fading to 0 at |x| >= 0.284. At |x| = 0.221 the share is
                    // 0.39, so the arm bone keeps 0.61 in slot 0.
                    float num3 = 0.78f * (1f - Mathf.SmoothStep(0f, 1f, (Mathf.Abs(vector.x) - 0.158f) / 0.126f));
                    int pivot = 1;
                    item.boneIndex0 = num3 > 0.5f ? pivot : num;
                    item.boneIndex1 = num3 > 0.5f ? num : pivot;
                    item.weight0 = Mathf.Max(num3, 1f - num3);
                    item.weight1 = 1f - item.weight0;
                }
                list3.Add(item);
                list2.Add(part.PaletteUV(num2 / 3));
            }
            foreach (int num5 in part.triangles)
            {
                // Each part's triangle indices are local, so they are shifted by that part's first
                // vertex.
                list4.Add(firstVertex + num5);
            }
        }
        Mesh mesh = new Mesh { name = "CuiGeSkin" };
        // Above 65535 vertices, 16-bit indices cannot address every vertex.
        mesh.indexFormat = list.Count > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16;
        mesh.SetVertices(list);
        mesh.SetUVs(0, list2);
        mesh.SetTriangles(list4, 0);
        mesh.bindposes = array;
        mesh.boneWeights = list3.ToArray();
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        mesh.UploadMeshData(markNoLongerReadable: false);
        return mesh;
    }

    private static Vector3 Vector(float[] xyz, int offset = 0) => new Vector3(xyz[offset], xyz[offset + 1], xyz[offset + 2]);
}
}
