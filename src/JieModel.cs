/*
 * Replaces the cloned Commando mesh with a procedurally posed Jie Ge rig. On the first LateUpdate
 * that finds a skin shader, it builds a CuiRig from one shared FriendSkin, adds a riding-sword
 * joint and hides the gun meshes. From then on, each LateUpdate reapplies the mesh, bones and
 * material, then poses the bones by hand. The walk cycle follows horizontal speed, the upper
 * joints follow the aim, and short gestures fire when the weapon or storm machine enters a draw,
 * recall or storm state. With no CharacterBody it uses unscaled time and treats the model as
 * riding.
 */
using RoR2;
using EntityStates;
using System;
using UnityEngine;

namespace RiftSurvivor {
  [DefaultExecutionOrder(30100)]
  [DisallowMultipleComponent]
  public sealed class JieModel : MonoBehaviour {
    internal static Texture2D Portrait { get; } = FriendSkin.Portrait("JieGe");
    static FriendSkin skin;
    /// <summary>
    /// CuiRig's joint names plus a final "Ride" joint; the bones array follows this order with the
    /// sword in the last slot.
    /// </summary>
    static readonly string[] Joints = MakeJointList();
    /// <summary>
    /// Shared by all instances, so a failed attach is logged once.
    /// </summary>
    static bool reported;
    CuiRig rig;
    Transform sword;
    Transform[] bones;
    CharacterModel model;
    CharacterBody body;
    SkinnedMeshRenderer target;
    Vector3 restPosition, previousPosition;
    Quaternion restRotation;
    float cycle, stride, pitch, yaw, bank;
    EntityState previousWeapon, previousStorm;
    float drawGesture, recallGesture, stormGesture;

    static string[] MakeJointList() {
      var joints = new string[CuiRig.Names.Length + 1];
      Array.Copy(CuiRig.Names, joints, CuiRig.Names.Length);
      joints[joints.Length - 1] = "Ride";
      return joints;
    }

    internal static void Install(GameObject prefab) {
      OriginalModelGuard.Prepare(prefab);
      var characterModel = prefab.GetComponentInChildren<CharacterModel>(true);
      var animator = prefab.GetComponentInChildren<Animator>(true);
      // Prefers the CharacterModel's object, then the Animator's, then the prefab root.
      var host = characterModel ? characterModel.gameObject : animator ? animator.gameObject : prefab;
      host.AddComponent<JieModel>();
    }

    void Awake() {
      model = GetComponent<CharacterModel>();
      body = GetComponentInParent<CharacterBody>();
      var renderers = GetComponentsInChildren<SkinnedMeshRenderer>(true);
      // Tries the renderer named "CommandoMesh" first, then the model's main skinned renderer,
      // then the first one found.
      target = Array.Find(renderers, r => r.name == "CommandoMesh");
      if (!target && model) target = model.mainSkinnedMeshRenderer;
      if (!target && renderers.Length > 0) target = renderers[0];
      LateUpdate();
    }

    void LateUpdate() {
      if (!target) return;
      // rendererIndex stays -1 when there is no CharacterModel or the target is not in its list.
      var infos = model ? model.baseRendererInfos : null;  int rendererIndex = -1;
      for (int i = 0; infos != null && i < infos.Length; i++)
        if (infos[i].renderer == target) { rendererIndex = i; break; }
      if (rig == null) {
        try {
          var shader = SurvivorModel.FindSkinShader(target, rendererIndex >= 0 ? infos[rendererIndex].defaultMaterial : null);
          // Without a shader the rig is not built, and the next LateUpdate tries again.
          if (!shader) return;
          skin ??= new FriendSkin("JieGe", shader, Joints);
          rig = new CuiRig(transform, target, body, skin.Pivots);
          rig.Root.name = "JieGeRig";  restPosition = rig.Root.localPosition;
          restRotation = rig.Root.localRotation; previousPosition = transform.position;
          sword = new GameObject("JieGeRidingSword").transform;
          sword.SetParent(rig.Root, false);
          bones = new Transform[Joints.Length];
          rig.OrderedBones.CopyTo(bones, 0);  bones[bones.Length - 1] = sword;
          foreach (var gun in GetComponentsInChildren<MeshRenderer>(true)) {
            if (gun.name.StartsWith("GunMesh", StringComparison.Ordinal))
              gun.forceRenderingOff = true;
          }
        }catch(Exception e){if(!reported)Debug.LogError("[RiftSurvivor] Could not attach Jie Ge's model: "+e);reported=true;enabled=false;return;}
      }
      var mat = SurvivorDisplay.DisplayMaterial(skin.Material, body);
      // Reassigned only when the mesh or root differ, which also restores them if something else
      // changed them.
      if (target.sharedMesh != skin.Mesh || target.rootBone != rig.Root) {
        target.bones = bones;  target.rootBone = rig.Root;  target.sharedMesh = skin.Mesh;
        target.sharedMaterial = mat;
        target.localBounds = new Bounds(Vector3.up, new Vector3(3.4f, 3.2f, 3.4f));
      }
      // For a listed renderer, the default material is changed and materialsDirty is set so
      // CharacterModel reapplies it; otherwise the material is set on the renderer directly.
      if (rendererIndex >= 0 && infos[rendererIndex].defaultMaterial != mat) {
        infos[rendererIndex].defaultMaterial = mat;  model.materialsDirty = true;
      } else if (rendererIndex < 0 && target.sharedMaterial != mat) target.sharedMaterial = mat;
      OriginalModelGuard.Reveal(target);
      Pose(body ? Time.deltaTime : Time.unscaledDeltaTime);
    }

    void Pose(float dt) {
      bool riding = !body || JieFlight.IsRiding(body);
      sword.localScale = riding ? Vector3.one : Vector3.zero;
      float clock = body
        ? Time.time
        : Time.unscaledTime;
      // Frame-rate independent smoothing factor: at dt = 1/60, t ≈ 0.18.
      float t = 1f - Mathf.Exp(-12f * dt);
      var delta = transform.position - previousPosition;  previousPosition = transform.position;
      // Displacements of 1 m or more in one frame count as zero speed.
      float speed = dt > 0.0001f && delta.sqrMagnitude < 1f
        ? Vector3.ProjectOnPlane(delta, Vector3.up).magnitude / dt : 0f;
      // For example, 3.25 m/s gives a stride target of 0.5, reached at 8 per second; riding drops
      // it to 0.
      stride = Mathf.MoveTowards(stride, riding ? 0f : Mathf.Clamp01(speed / 6.5f), dt * 8f);
      cycle += dt * Mathf.Lerp(5f, 10.3f, stride);
      float gait = Mathf.Sin(cycle) * stride, idle = Mathf.Sin(clock * 2f);
      float targetYaw = 0f, targetPitch = 0f, targetBank = 0f;
      if (body && body.inputBank) {
        var aim = rig.Root.InverseTransformDirection(body.inputBank.aimDirection);
        targetYaw = Mathf.Clamp(Mathf.Atan2(aim.x, aim.z) * Mathf.Rad2Deg, -55f, 55f);
        targetPitch = -Mathf.Asin(Mathf.Clamp(aim.y, -1f, 1f)) * Mathf.Rad2Deg;
        // A full strafe to the right banks the root by -8 degrees.
        targetBank = -8f * Vector3.Dot(body.inputBank.moveVector, rig.Root.right);
      }
      pitch = Mathf.Lerp(pitch, targetPitch, t);  yaw = Mathf.Lerp(yaw, targetYaw, t);
      bank = Mathf.Lerp(bank, riding ? targetBank : 0f, t);
      // Perch height is 0.047 with a body and 0.16 without, plus an idle bob of ±0.018, scaled by
      // the root's y scale.
      float perch = riding ? (body ? 0.047f : 0.16f) + idle * 0.018f : 0f;
      rig.Root.localPosition = restPosition + restRotation * Vector3.up * (perch * rig.Root.localScale.y);
      rig.Root.localRotation = restRotation * Quaternion.Euler(0f, 0f, bank);
      bones[0].localPosition = skin.Pivots[0] + Vector3.up * (0.014f * Mathf.Abs(gait));
      bones[0].localRotation = Quaternion.Euler(2f * stride, gait * 3f, -gait * 1.8f);
      bones[1].localRotation = Quaternion.Euler(pitch * 0.16f + idle * 0.48f, yaw * 0.32f, 0f);
      bones[2].localRotation = Quaternion.Euler(pitch * 0.35f, yaw * 0.48f, 3f);
      if (body && body.skillLocator) {
        var weaponMachine = body.skillLocator.primary.stateMachine;
        var stormMachine = body.skillLocator.special.stateMachine;
        // Both gestures read the primary's machine because draw and recall both run on "Weapon";
        // only a new state instance restarts a gesture.
        if (weaponMachine && weaponMachine.state != previousWeapon) {
          previousWeapon = weaponMachine.state;
          if (previousWeapon is JieDrawSword) drawGesture = 1f;
          if (previousWeapon is JieRecallSwords) recallGesture = 1f;
        }
        if (stormMachine && stormMachine.state != previousStorm) {
          previousStorm = stormMachine.state;
          if (previousStorm is JieStorm) stormGesture = 1f;
        }
      }
      bones[3].localRotation = Quaternion.Euler(
        -16f * gait - 20f * stormGesture, 0f, (riding ? -idle * 2.3f : 0f) - 34f * stormGesture);
      bones[6].localRotation = Quaternion.Euler(
        8f * gait + idle * 1.3f - 18f * drawGesture,
        yaw * 0.19f + 12f * recallGesture, -1.5f - 8f * recallGesture);
      bones[7].localRotation = Quaternion.Euler(
        pitch * 0.17f + 24f * drawGesture - 25f * recallGesture, 0f, 0f);
      bones[8].localRotation = Quaternion.Euler(9f * drawGesture - 12f * recallGesture, -12f * recallGesture, 0f);
      // From 1, the draw gesture fades in 0.2 s, recall in about 0.31 s and storm in about 0.61 s.
      drawGesture = Mathf.MoveTowards(drawGesture, 0f, dt * 5f);
      recallGesture = Mathf.MoveTowards(recallGesture, 0f, dt * 3.2f);
      stormGesture = Mathf.MoveTowards(stormGesture, 0f, dt * 1.65f);
      bool airborne = body && !riding && body.characterMotor && !body.characterMotor.isGrounded;
      for (int i = 0; i < 2; i++) {
        // Two three-bone leg chains start at indices 9 and 12, with opposite gait phases.
        int start = 9 + i * 3;  float side = i == 0 ? gait : -gait;
        float lift = Mathf.Max(0, -side) * 42f;
        // In the air without riding, the legs take a fixed uneven tuck instead of the gait.
        if (airborne) {
          side = i == 0 ? 0.45f : -0.24f;  lift = i == 0 ? 32f : 44f;
        }
        bones[start].localRotation = Quaternion.Euler(-32f * side, 0f, 0f);
        bones[start + 1].localRotation = Quaternion.Euler(lift, 0f, 0f);
        bones[start + 2].localRotation = Quaternion.Euler(-0.45f * lift + 10f * side, 0f, 0f);
      }
    }
  }
}
