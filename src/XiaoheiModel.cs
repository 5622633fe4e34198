/*
 * Replaces a character's skinned mesh with Xiaohei's mesh bound to a CuiRig and poses that rig
 * procedurally every frame from movement, aim and recoil. Install attaches the component. Awake
 * picks the renderer to take over, and the first LateUpdate builds the rig, loads the shared mesh,
 * material, palette and pivots once into static fields, and creates a muzzle under the right hand.
 * Later LateUpdates reassert the mesh and material and run Pose. Static helpers find an owner's
 * instance to expose the muzzle or kick recoil, and build glowing copies: a giant replay figure
 * from the rest mesh, or a faded snapshot of the current pose. XiaoheiEchoMesh fades such copies
 * and owns their meshes.
 */
using RoR2;
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace RiftSurvivor;

[DisallowMultipleComponent]
[DefaultExecutionOrder(30100)]
public sealed class XiaoheiModel : MonoBehaviour
{
    internal static Texture2D Portrait { get; } = FriendSkin.Portrait("Xiaohei");
    private static Mesh skin;
    private static Material cloth;
    private static Material echoCloth;
    private static Texture2D echoPalette;
    private static Vector3[] pivots;
    private float walkDirection = 1f;
    /// <summary>
    /// Shared by all instances, so a fitting failure is logged once per session rather than once
    /// per character.
    /// </summary>
    private static bool reported;
    private CharacterModel model;
    private CharacterBody body;
    private SkinnedMeshRenderer target;
    private CuiRig rig;
    private Transform muzzle;
    private float gait, stride, recoil, pitch, yaw;
    private Vector3 previousPosition;
    private bool sampledPosition;

    internal static void Install(GameObject prefab)
    {
        OriginalModelGuard.Prepare(prefab);
        CharacterModel model = prefab.GetComponentInChildren<CharacterModel>(true);
        Animator anim = prefab.GetComponentInChildren<Animator>(true);
        // Prefers the CharacterModel's object, then the Animator's, then the prefab root.
        GameObject mount = model ?
            model.gameObject :
            anim ? anim.gameObject : prefab;
        mount.AddComponent<XiaoheiModel>();
    }

    private void Awake()
    {
        model = GetComponent<CharacterModel>();
        body = GetComponentInParent<CharacterBody>();
        var meshes = GetComponentsInChildren<SkinnedMeshRenderer>(true);
        target = Array.Find(meshes, r => r.name == "CommandoMesh");
        if (!target && model) target = model.mainSkinnedMeshRenderer;
        if (!target && meshes.Length > 0) target = meshes[0];
        // Runs the swap immediately so the first rendered frame already shows the new mesh.
        LateUpdate();
    }

    private void LateUpdate()
    {
        if (!target) return;
        CharacterModel.RendererInfo[] infos = model ? model.baseRendererInfos : null;
        // Index of the target in the model's renderer infos, or -1 when it is not listed or there
        // is no CharacterModel.
        int slot = -1;
        for (int i = 0; infos != null && i < infos.Length; i++)
        {
            if (infos[i].renderer == target)
            {
                slot = i;
                break;
            }
        }

        if (rig == null)
        {
            try
            {
                Shader shader = SurvivorModel.FindSkinShader(target,
                    slot >= 0 ? infos[slot].defaultMaterial : null);
                // If no shader is found yet, rig stays null and the whole setup is retried next
                // frame.
                if (!shader) return;
                if (!skin) LoadSkin(shader);
                rig = new CuiRig(transform, target, body, pivots);
                rig.Root.name = "XiaoheiRig";

                muzzle = new GameObject("XiaoheiMuzzle").transform;
                muzzle.SetParent(rig.Bones["RightHand"], false);
                // The muzzle point is given in mesh space and converted to an offset from the
                // pivot at index 8, the hand bone's origin.
                muzzle.localPosition = new Vector3(0.246f, 1.381f, 0.609f) - pivots[8];
                foreach (MeshRenderer renderer in GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (renderer.name.StartsWith("GunMesh", StringComparison.Ordinal))
                        renderer.forceRenderingOff = true;
                }
            }
            catch (Exception error)
            {
                if (!reported)
                    Debug.LogError("[RiftSurvivor] Could not fit Xiaohei's skin: " + error);
                reported = true;
                // A failed fit disables only this component and leaves the original renderer
                // untouched.
                enabled = false;
                return;
            }
        }

        Material intended = SurvivorDisplay.DisplayMaterial(cloth, body);
        // Something else may reset the renderer, so the bones, mesh, material and fixed bounds are
        // reapplied whenever the mesh or root bone no longer match.
        if (target.sharedMesh != skin || target.rootBone != rig.Root)
        {
            target.bones = rig.OrderedBones;
            target.rootBone = rig.Root;
            target.sharedMesh = skin;
            target.sharedMaterial = intended;
            target.localBounds = new Bounds(Vector3.up, new Vector3(2.4f, 2.6f, 2.5f));
        }
        // A listed renderer gets its material through CharacterModel's default material plus the
        // dirty flag, so the model applies it itself. An unlisted renderer is set directly.
        if (slot >= 0 && infos[slot].defaultMaterial != intended)
        {
            infos[slot].defaultMaterial = intended;
            model.materialsDirty = true;
        }
        else if (slot < 0 && target.sharedMaterial != intended)
        {
            target.sharedMaterial = intended;
        }
        OriginalModelGuard.Reveal(target);
        // Without a body, for example on a display model, unscaled time keeps the pose animating.
        Pose(body ? Time.deltaTime : Time.unscaledDeltaTime);
    }

    private static void LoadSkin(Shader shader)
    {
        FriendSkin look = new FriendSkin("Xiaohei", shader, CuiRig.Names);
        Color32[] swatches = Array.ConvertAll(look.Colors, swatch =>
        {
            // The square root lifts dark tones. A grayscale of 0.25 maps to 0.5, the midpoint of
            // the teal-to-mint ramp used for echoes.
            float luma = Mathf.Sqrt(((Color)swatch).grayscale);
            return (Color32)Color.Lerp(new Color(0.02f, 0.32f, 0.4f), new Color(0.77f, 1f, 0.91f), luma);
        });
        echoPalette = FriendSkin.Palette("XiaoheiEchoPalette", swatches);
        cloth = look.Material;
        pivots = look.Pivots;
        skin = look.Mesh;
    }

    private void Pose(float dt)
    {
        Transform[] bone = rig.OrderedBones;
        float time = body ? Time.time : Time.unscaledTime;
        Vector3 position = body ? body.transform.position : transform.position;
        Vector3 move = position - previousPosition;
        previousPosition = position;
        // Horizontal speed from the frame's displacement. It is zero on the first sample, for tiny
        // dt, or when the body moved a metre or more in one frame, which treats teleports as
        // standing still.
        float speed = body && sampledPosition && dt > 0.0001f && move.sqrMagnitude < 1f ?
               Vector3.ProjectOnPlane(move, Vector3.up).magnitude / dt : 0f;
        sampledPosition = true;
        bool airborne = body && body.characterMotor && !body.characterMotor.isGrounded;
        // Stride is speed over 6.5, clamped to 0–1, and changes by at most 8 per second. At 3.25
        // m/s it settles at 0.5, and the gait then advances about 8.25 rad/s.
        stride = Mathf.MoveTowards(stride, Mathf.Clamp01(speed / 6.5f), dt * 8f);
        if (speed > 0.05f)
            walkDirection = Vector3.Dot(move, rig.Root.forward) < 0f ? -1f : 1f;
        gait += dt * Mathf.Lerp(5.5f, 11f, stride) * walkDirection;
        float step = Mathf.Sin(gait) * stride;
        float breath = Mathf.Sin(time * 2.2f);
        float targetPitch = 0f, targetYaw = 0f;
        if (body && body.inputBank)
        {
            Vector3 localAim = rig.Root.InverseTransformDirection(body.inputBank.aimDirection);
            // Negated so aiming upward gives a negative x rotation. Yaw is limited to ±65° so the
            // upper body does not over-twist.
            targetPitch = -Mathf.Asin(Mathf.Clamp(localAim.y, -1f, 1f)) * Mathf.Rad2Deg;
            targetYaw = Mathf.Clamp(Mathf.Atan2(localAim.x, localAim.z) * Mathf.Rad2Deg, -65f, 65f);
        }
        // Frame-rate independent smoothing. At 60 fps about 23% of the remaining gap closes each
        // frame.
        float response = 1f - Mathf.Exp(-16f * dt);
        pitch = Mathf.Lerp(pitch, targetPitch, response);
        yaw = Mathf.Lerp(yaw, targetYaw, response);
        // A Recoil kick of 1 decays to zero in about 0.13s.
        recoil = Mathf.MoveTowards(recoil, 0f, dt * 7.5f);

        // The root position is rebuilt from its pivot each frame, so the bob never accumulates.
        bone[0].localPosition = pivots[0] + Vector3.up *
               (0.003f * breath + 0.017f * Mathf.Abs(step));
        bone[0].localRotation = Quaternion.Euler(airborne ? 7f : 2f * stride,
               step * 4f, -step * 2f);
        bone[1].localRotation = Quaternion.Euler(0.16f * pitch + breath * 0.5f,
               0.5f * yaw, 0f);
        bone[2].localRotation = Quaternion.Euler(0.4f * pitch, 0.3f * yaw, -0.8f);
        bone[3].localRotation = Quaternion.Euler(-18f * step - 0.9f * breath, 0f, 0f);
        // Bone 5 is never written here and keeps whatever the rig gives it.
        bone[4].localRotation = Quaternion.Euler(-10f * stride - 9 * Mathf.Max(0f, step), 0f, 0f);

        // Bones 6–8 take the aim pitch and yaw and pull back with recoil.
        bone[6].localRotation = Quaternion.Euler(0.64f * pitch - 4 * recoil,
            0.48f * yaw, 0f);
        bone[7].localRotation = Quaternion.Euler(0.17f * pitch - 6 * recoil, 0f, 0f);
        bone[8].localRotation = Quaternion.Euler(-3 * recoil, 0f, 0f);

        // Two three-bone chains, 9–11 and 12–14, swing in opposite phase. The middle joint bends
        // only on the backswing, and in the air both take fixed tucked angles.
        for (int side = 0; side < 2; side++)
        {
            int start = 9 + side * 3;
            float swing = side == 0 ? step : -step;
            float lift = Mathf.Max(0f, -swing) * 48f;
            if (airborne)
            {
                swing = side == 0 ? 0.58f : -0.32f;
                lift = side == 0 ? 34f : 57f;
            }
            bone[start].localRotation = Quaternion.Euler(-33f * swing, 0f, 0f);
            bone[start + 1].localRotation = Quaternion.Euler(lift, 0f, 0f);
            bone[start + 2].localRotation = Quaternion.Euler(
                -0.45f * lift + 12f * swing, 0f, 0f);
        }
    }

    private static XiaoheiModel Find(CharacterBody owner)
    {
        Transform mount = owner && owner.modelLocator ? owner.modelLocator.modelTransform : null;
        return mount ? mount.GetComponentInChildren<XiaoheiModel>(true) : null;
    }

    internal static Transform Muzzle(CharacterBody owner)
    {
        XiaoheiModel model = Find(owner);
        return model ? model.muzzle : null;
    }

    internal static void Recoil(CharacterBody owner)
    {
        XiaoheiModel model = Find(owner);
        if (model) model.recoil = 1f;
    }

    internal static Vector3 ReplayMuzzle(float height)
    {
        if (!skin) LoadSkin(CombatVisuals.TextureShader);
        // Shifts the muzzle so the mesh's lowest point is at zero, then scales it to the requested
        // height. A 2-unit-tall mesh at height 8 scales by 4.
        return (new Vector3(0.246f, 1.381f, 0.609f) - Vector3.up * skin.bounds.min.y) *
               (height / skin.bounds.size.y);
    }

    internal static GameObject CreateReplayFigure(float height, float lifetime)
    {
        if (!skin) LoadSkin(CombatVisuals.TextureShader);
        // A copy is coloured so the shared skin keeps its own vertex data.
        Mesh mesh = UnityEngine.Object.Instantiate(skin);
        mesh.name = "XiaoheiGiantReplayPose";
        Vector2[] uvs = mesh.uv;
        Color[] colors = new Color[mesh.vertexCount];
        for (int i = 0; i < colors.Length; i++)
        {
            // Brightness is sampled from the echo palette's first row at each vertex's u
            // coordinate. It blends a dim blue into an over-bright cyan, with alpha rising from
            // 0.30 to 0.48.
            float luma = echoPalette.GetPixel(
                Mathf.Clamp((int)(uvs[i].x * echoPalette.width), 0, echoPalette.width - 1), 0).grayscale;
            colors[i] = Color.Lerp(new Color(0.28f, 0.38f, 1.5f, 0.30f),
                                    new Color(0.70f, 1.8f, 2.3f, 0.48f), luma);
        }
        mesh.colors = colors;
        if (!echoCloth) echoCloth = CombatVisuals.Radiance("XiaoheiSpectralEcho");
        var ghost = new GameObject("XiaoheiGiantReplayBody");
        float scale = height / mesh.bounds.size.y;
        ghost.transform.localScale = Vector3.one * scale;
        // Raised so the mesh's lowest point sits at the origin of whatever the figure is placed
        // under.
        ghost.transform.localPosition = Vector3.down * mesh.bounds.min.y * scale;
        ghost.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer view = ghost.AddComponent<MeshRenderer>();
        view.sharedMaterial = echoCloth;
        view.shadowCastingMode = ShadowCastingMode.Off;
        view.receiveShadows = false;
        XiaoheiEchoMesh echo = ghost.AddComponent<XiaoheiEchoMesh>();
        echo.mesh = mesh;
        // The fade stays off because Initialize is never called. The component is still there so
        // the cloned mesh is destroyed with the figure.
        echo.enabled = false;
        UnityEngine.Object.Destroy(ghost, lifetime);
        return ghost;
    }

    internal static GameObject CreateEcho(CharacterBody owner, Vector3 offset, float lifetime)
    {
        XiaoheiModel source = Find(owner);
        // Returns null when the owner has no fitted model or the lifetime is not positive.
        if (!source || !source.target || source.rig == null || lifetime <= 0f) return null;
        SkinnedMeshRenderer live = source.target;
        Mesh snapshot = new Mesh();
        snapshot.name = "XiaoheiPoseSnapshot";
        // Copies the skin's index format before baking so the snapshot can hold the same number of
        // vertices.
        snapshot.indexFormat = skin.indexFormat;
        live.BakeMesh(snapshot);
        if (!echoCloth) echoCloth = CombatVisuals.Radiance("XiaoheiSpectralEcho");
        Vector2[] uvs = snapshot.uv;
        Color[] colors = new Color[snapshot.vertexCount];
        for (int i = 0; i < colors.Length; i++)
        {
            Color swatch = echoPalette.GetPixel(
                Mathf.Clamp((int)(uvs[i].x * echoPalette.width), 0, echoPalette.width - 1), 0);
            // Keeps the palette colour and fixes alpha at 0.22.
            colors[i] = new Color(swatch.r, swatch.g, swatch.b, 0.22f);
        }
        snapshot.colors = colors;
        var replica = new GameObject("XiaoheiEcho");
        replica.transform.SetPositionAndRotation(live.transform.position + offset,
            live.transform.rotation);
        // The live transform's position plus the offset, with its rotation and world scale,
        // because the baked mesh is in the renderer's local space.
        replica.transform.localScale = live.transform.lossyScale;
        replica.AddComponent<MeshFilter>().sharedMesh = snapshot;
        MeshRenderer view = replica.AddComponent<MeshRenderer>();
        view.sharedMaterial = echoCloth;
        view.shadowCastingMode = ShadowCastingMode.Off;
        view.receiveShadows = false;
        XiaoheiEchoMesh echo = replica.AddComponent<XiaoheiEchoMesh>();
        echo.mesh = snapshot;
        echo.Initialize(view, lifetime);
        // The object is destroyed after its lifetime, and OnDestroy below frees the baked snapshot
        // with it.
        UnityEngine.Object.Destroy(replica, lifetime);
        return replica;
    }
}

/// <summary>
/// Fades an echo copy in and out over its lifetime and destroys the mesh it was given when the
/// object goes away.
/// </summary>
public sealed class XiaoheiEchoMesh : MonoBehaviour
{
    internal Mesh mesh;
    private MeshRenderer view;
    private readonly MaterialPropertyBlock fade = new MaterialPropertyBlock();
    private float began, duration;

    internal void Initialize(MeshRenderer renderer, float lifetime)
    {
        view = renderer;
        began = Time.time;
        duration = lifetime;
    }

    private void Update()
    {
        // Does nothing until Initialize supplies a renderer and a positive duration.
        if (!view || duration <= 0f) return;
        float age = Time.time - began;
        // Fades in over 0.1s and out over min(0.28s, 30% of duration). A 3s echo fades out over
        // its last 0.28s, a 0.5s echo over its last 0.15s.
        float alpha = Mathf.SmoothStep(0f, 1f, age / 0.10f) * Mathf.SmoothStep(
                     0f, 1f, (duration - age) / Mathf.Min(0.28f, duration * 0.3f));
        fade.SetColor("_TintColor", new Color(1f, 1f, 1f, alpha));
        view.SetPropertyBlock(fade);
    }

    private void OnDestroy()
    {
        // The mesh is a per-echo copy, so it is freed here rather than left behind.
        if (mesh) Destroy(mesh);
    }
}
