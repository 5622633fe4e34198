/*
 * Adds a glow to a character's two hand joints. Each hand gets a mesh cut from the skinned body
 * mesh, a camera-facing halo quad and a strike trail, all parented to the joint. Bind must run
 * first: it builds the shared static meshes and materials once, creates the per-hand objects, and
 * appends their renderers to the model's baseRendererInfos. Show stores the current animation cue
 * and its normalized time. LateUpdate combines that cue with a smoothed pump count to set the
 * tint, halo size, trail emission and visibility each frame. OnDestroy unregisters and destroys
 * the created objects.
 */
using RoR2;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace RiftSurvivor {
[DisallowMultipleComponent]
[DefaultExecutionOrder(31100)]
internal sealed class CuiFistGlow : MonoBehaviour {
    static readonly int Tint = Shader.PropertyToID("_TintColor");
    /// <summary>
    /// Static, so each hand mesh is extracted once from the first renderer bound and reused by
    /// every later instance. Index 0 is the left hand and index 1 the right.
    /// </summary>
    static readonly Mesh[] handMeshes = new Mesh[2];
    static Mesh haloMesh;
    static Material surfaceMaterial, haloMaterial;
    readonly Hand[] hands = new Hand[2];
    CharacterModel owner;
    CharacterBody body;
    SkinnedMeshRenderer bodyRenderer;
    /// <summary>
    /// Holds the array this component last wrote to owner.baseRendererInfos. It is compared by
    /// reference so that RegisterRenderers rebuilds only when something else has replaced that
    /// array.
    /// </summary>
    CharacterModel.RendererInfo[] registered;
    string cue;
    float cueTime, pump;
    internal void Bind(CuiRig rig, SkinnedMeshRenderer renderer, CharacterModel model, CharacterBody character) {
        // Returns before creating anything in batch mode or without a graphics device. If this is
        // the first Bind, bodyRenderer stays null and LateUpdate does nothing.
        if (Application.isBatchMode || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null ||
            rig == null || !rig.Root || !renderer || !renderer.sharedMesh) return;
        // Rebinding to a different model first strips this component's entries from the previous
        // model.
        if (owner && owner != model) RemoveRenderers();
        owner = model; body = character; bodyRenderer = renderer;
        surfaceMaterial = surfaceMaterial ? surfaceMaterial : CombatVisuals.Radiance("CuiFistSurfaceLight");
        haloMaterial = haloMaterial ? haloMaterial : CombatVisuals.SoftRadiance("CuiFistSoftBloom", false);
        // Builds a unit quad centred on the origin in the XY plane. Its size comes from the halo's
        // localScale.
        if (!haloMesh) {
            haloMesh = new Mesh { name = "CuiFistBloomQuad" };
            haloMesh.vertices = new[] {
                new Vector3(-.5f, -.5f, 0), new Vector3(.5f, -.5f, 0),
                new Vector3(.5f, .5f, 0), new Vector3(-.5f, .5f, 0)
            };
            haloMesh.uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up };
            haloMesh.colors = new[] { Color.white, Color.white, Color.white, Color.white };
            haloMesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            // UploadMeshData(true) drops the CPU-side copy, so these meshes can no longer be read
            // or edited from script.
            haloMesh.RecalculateBounds(); haloMesh.UploadMeshData(true);
        }
        for (int index = 0; index < hands.Length; index++) {
            string joint = index == 0 ? "LeftHand" : "RightHand";
            if (!(rig.Bones.TryGetValue(joint, out Transform parent) && parent)) continue;
            // The bone index is the joint's position in CuiRig.Names, which must match the order
            // of the mesh's bindposes.
            handMeshes[index] = handMeshes[index] ? handMeshes[index] : ExtractHand(renderer.sharedMesh, Array.IndexOf(CuiRig.Names, joint));
            Hand hand = hands[index];
            // Hand objects are created only on the first Bind. Later Binds only move the existing
            // objects onto the new joints.
            if (hand == null) {
                hand = hands[index] = new Hand();
                hand.surface = View(joint + "GoldenSkin", handMeshes[index], surfaceMaterial, parent);
                hand.halo = View(joint + "SoftGlow", haloMesh, haloMaterial, parent);
                hand.halo.gameObject.AddComponent<CuiFistBillboard>();
                // The hand mesh is built in bone space, so its bounds centre is already a local
                // position under the joint.
                hand.halo.transform.localPosition = handMeshes[index].bounds.center;
                hand.halo.transform.localScale = Vector3.one * .27f;
                Transform trailRoot = new GameObject(joint + "StrikeTrail").transform;
                trailRoot.gameObject.layer = renderer.gameObject.layer;
                trailRoot.SetParent(parent, false);
                trailRoot.localPosition = handMeshes[index].bounds.center;
                CombatVisuals.Trail(trailRoot, new Color(1, .64f, .12f, .72f), .065f, .11f);
                hand.trail = trailRoot.GetComponent<TrailRenderer>();
                // The trail material is cached here so RegisterRenderers can list it as the
                // trail's default material.
                hand.trailMaterial = hand.trail.sharedMaterial;
                hand.trail.minVertexDistance = .012f;
                hand.trail.widthCurve = new AnimationCurve(new Keyframe(0, 1), new Keyframe(.5f, .65f), new Keyframe(1, 0));
                hand.trail.emitting = false;
            }
            hand.joint = parent;
            hand.surface.transform.SetParent(parent, false);
            hand.halo.transform.SetParent(parent, false);
            hand.trail.transform.SetParent(parent, false);
        }
        RegisterRenderers();
    }
    internal void Show(string animation, float normalizedTime) { cue = animation; cueTime = normalizedTime; }
    void LateUpdate() {
        if (!bodyRenderer) return;
        RegisterRenderers();
        // The hands show only when the cue is not "death", the body renderer is not forced off,
        // the model has no invisibility (or the renderer is enabled when there is no model), and
        // the health component, if any, is alive.
        bool visible = cue != "death" && !bodyRenderer.forceRenderingOff &&
            (owner ? owner.invisibilityCount <= 0 : bodyRenderer.enabled) &&
            (body && body.healthComponent ? body.healthComponent.alive : true);
        // Without a body, the effect uses unscaled time, so it keeps animating while
        // Time.timeScale is 0.
        float time = body ? Time.time : Time.unscaledTime, delta = body ? Time.deltaTime : Time.unscaledDeltaTime;
        // This is frame-rate-independent smoothing toward PumpCount/6. At 60 fps the step is about
        // 0.14 of the remaining gap; with 3 pumps the target is 0.5.
        pump = Mathf.Lerp(pump, CuiVitals.PumpCount(body) / 6f, 1 - Mathf.Exp(-9 * delta));
        bool punching = cue is "jab" or "cross" or "uppercut";
        // The glow fades in as cueTime goes from .08 to .3 and fades out from .48 to .85. For
        // example, at cueTime .2 the fade-in gives about .57 and the fade-out factor is still 1.
        float cueGlow = punching ? Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.08f, .3f, cueTime)) *
            (1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.48f, .85f, cueTime))) : 0;
        bool charge = cue is "slamHeavy" or "ready";
        for (int index = 0; index < hands.Length; index++) {
            Hand hand = hands[index];
            if (hand == null || !hand.joint) continue;
            // A jab lights the left hand only, while a cross or uppercut lights the right.
            bool active = punching && (cue == "jab" ? index == 0 : index == 1);
            float glow = active ? cueGlow : charge ? .3f : 0, pulse = .96f + .04f * Mathf.Sin(time * 2.5f + index * .4f);
            // The pulse swings between .92 and 1. With pump .5, glow 1 and pulse 1, brightness is
            // .48 + .36 + 1.65 = 2.49, so values above 1 are expected.
            float brightness = (.48f + pump * .72f + glow * 1.65f) * pulse;
            hand.surface.GetPropertyBlock(hand.surfaceBlock);
            hand.surfaceBlock.SetColor(Tint, new Color(brightness, brightness, brightness));
            hand.surface.SetPropertyBlock(hand.surfaceBlock);
            hand.halo.GetPropertyBlock(hand.haloBlock);
            hand.haloBlock.SetColor(Tint, new Color(1, .56f + glow * .18f, .085f + glow * .15f, .075f + pump * .085f + glow * .15f));
            hand.halo.SetPropertyBlock(hand.haloBlock);
            hand.halo.transform.localScale = Vector3.one * (.27f + pump * .035f + glow * .045f);
            hand.surface.forceRenderingOff = hand.halo.forceRenderingOff = hand.trail.forceRenderingOff = !visible;
            // The trail is cleared while hidden and on the first visible frame after hiding.
            // Otherwise the trail would draw a streak from the old position to the new one.
            if (!visible || !hand.visible) hand.trail.Clear();
            // Emission is limited to the middle of the strike, between normalized time .15 and
            // .61.
            hand.trail.emitting = visible && active && cueTime > .15f && cueTime < .61f;
            // Trail width follows the joint's world Y scale, with a floor of .01 so a zero or
            // mirrored scale does not collapse it.
            hand.trail.widthMultiplier = .065f * Mathf.Max(.01f, Mathf.Abs(hand.joint.lossyScale.y));
            hand.visible = visible;
        }
    }
    MeshRenderer View(string name, Mesh mesh, Material material, Transform joint) {
        GameObject view = new GameObject(name) { layer = bodyRenderer.gameObject.layer };
        view.transform.SetParent(joint, false);
        view.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer renderer = view.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.lightProbeUsage = LightProbeUsage.Off;
        renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
        return renderer;
    }
    /// <summary>
    /// Keeps only vertices whose primary weight is at least .999 on the given bone. It moves them
    /// into bone space through the bindpose, pushes them .0015 out along the normal, and colours
    /// them by height. A triangle is kept only when all three of its vertices were kept.
    /// </summary>
    static Mesh ExtractHand(Mesh source, int bone) {
        Vector3[] vertices = source.vertices, normals = source.normals;
        BoneWeight[] weights = source.boneWeights;
        Matrix4x4 bind = source.bindposes[bone];
        int[] map = new int[vertices.Length];
        List<Vector3> handVertices = new List<Vector3>();
        List<Color> handColors = new List<Color>();
        List<int> handTriangles = new List<int>();
        for (int i = 0; i < vertices.Length; i++) {
            map[i] = -1;
            if (weights[i].boneIndex0 != bone || weights[i].weight0 < .999f) continue;
            map[i] = handVertices.Count;
            Vector3 point = bind.MultiplyPoint3x4(vertices[i]), normal = bind.MultiplyVector(normals[i]).normalized;
            handVertices.Add(point + normal * .0015f);
            // The metal factor is 0 at bone-space y of .025 or above and 1 at -.1 or below, which
            // raises the green, blue and alpha of lower vertices.
            float metal = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.025f, -.1f, point.y));
            handColors.Add(new Color(1, .6f + metal * .18f, .12f + metal * .15f, .16f + metal * .44f));
        }
        int[] triangles = source.triangles;
        for (int i = 0; i < triangles.Length; i += 3) {
            int a = map[triangles[i]], b = map[triangles[i + 1]], c = map[triangles[i + 2]];
            if (a < 0 || b < 0 || c < 0) continue;
            handTriangles.Add(a); handTriangles.Add(b); handTriangles.Add(c);
        }
        // Bind does not catch this, so a bone with no matching geometry makes the whole Bind call
        // throw.
        if (handVertices.Count == 0 || handTriangles.Count == 0) throw new InvalidOperationException("Cui hand has no matching vertices.");
        Mesh result = new Mesh { name = "CuiFistGlow_" + CuiRig.Names[bone] };
        result.SetVertices(handVertices); result.SetColors(handColors); result.SetTriangles(handTriangles, 0);
        result.RecalculateNormals(); result.RecalculateBounds(); result.UploadMeshData(true);
        return result;
    }
    void RegisterRenderers() {
        // Does nothing when the model's current array is the one written last.
        if (!owner || owner.baseRendererInfos == null || owner.baseRendererInfos == registered) return;
        List<CharacterModel.RendererInfo> infos = new List<CharacterModel.RendererInfo>(owner.baseRendererInfos);
        void Include(Renderer renderer, Material material) {
            // Skips renderers already listed, so repeated calls never duplicate entries.
            if (infos.Exists(info => info.renderer == renderer)) return;
            infos.Add(new CharacterModel.RendererInfo {
                renderer = renderer, defaultMaterial = material,
                defaultShadowCastingMode = ShadowCastingMode.Off, ignoreOverlays = true, hideOnDeath = true
            });
        }
        foreach (Hand hand in hands) if (hand != null) {
            Include(hand.surface, surfaceMaterial); Include(hand.halo, haloMaterial);
            Include(hand.trail, hand.trailMaterial);
        }
        // When nothing was added, the original array is kept so the reference check above will
        // match it.
        registered = infos.Count == owner.baseRendererInfos.Length ? owner.baseRendererInfos : infos.ToArray();
        owner.baseRendererInfos = registered; owner.materialsDirty = true;
    }
    void RemoveRenderers() {
        if (!owner || owner.baseRendererInfos == null) return;
        List<CharacterModel.RendererInfo> infos = new List<CharacterModel.RendererInfo>(owner.baseRendererInfos);
        // Removes any entry whose renderer belongs to one of this component's hands, whichever
        // model it was registered on.
        infos.RemoveAll(info => Array.Exists(hands, hand => hand != null &&
            (info.renderer == hand.surface || info.renderer == hand.halo || info.renderer == hand.trail)));
        owner.baseRendererInfos = infos.ToArray();
        owner.materialsDirty = true;
        registered = null;
    }
    /// <summary>
    /// Hides the hands but keeps the objects, since LateUpdate stops while the component is
    /// disabled. Setting visible to false makes the first frame after re-enabling clear the trail.
    /// </summary>
    void OnDisable() {
        foreach (Hand hand in hands) if (hand != null) {
            if (hand.surface) hand.surface.forceRenderingOff = true;
            if (hand.halo) hand.halo.forceRenderingOff = true;
            if (hand.trail) { hand.trail.emitting = false; hand.trail.Clear(); }
            hand.visible = false;
        }
    }
    void OnDestroy() {
        RemoveRenderers();
        foreach (Hand hand in hands) if (hand != null) {
            if (hand.surface) Destroy(hand.surface.gameObject);
            if (hand.halo) Destroy(hand.halo.gameObject);
            if (hand.trail) Destroy(hand.trail.gameObject);
        }
    }
    /// <summary>
    /// Holds one hand's objects plus property blocks that are reused every frame to avoid
    /// allocation.
    /// </summary>
    sealed class Hand {
        internal Transform joint;
        internal MeshRenderer surface, halo;
        internal TrailRenderer trail;
        internal Material trailMaterial;
        internal bool visible;
        internal readonly MaterialPropertyBlock surfaceBlock = new MaterialPropertyBlock();
        internal readonly MaterialPropertyBlock haloBlock = new MaterialPropertyBlock();
    }
}
/// <summary>
/// Turns the halo to match the rotation of each camera just before that camera renders it.
/// </summary>
internal sealed class CuiFistBillboard : MonoBehaviour {
    void OnWillRenderObject() {
        Camera camera = Camera.current;
        if (camera) transform.rotation = camera.transform.rotation;
    }
}
}
