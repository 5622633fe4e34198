/*
 * Builds registered effect prefabs and animates them as gunshot visuals, one prefab per shot kind.
 * Each spawned instance reads its start and origin points from EffectData in Start. Start sets a
 * duration from the shot length, then either sets up a moving round for the seeker or builds two
 * line renderers: a colored streak and a thinner core on a child object. LateUpdate turns elapsed
 * time into a progress value from 0 to 1 and passes it to MoveRound or DrawStreak. It destroys the
 * object once progress reaches 1.
 */
using System;
using R2API;
using RoR2;
using UnityEngine;

namespace RiftSurvivor {
  enum XiaoheiShotKind {
    Pistol,
    Replay,
    Seeker
  }
  // Three shot effects: the pistol is a fast tracer with a white core; the seeker is a round
  // that arcs toward its target; the replay is a softer tracer.
  sealed class XiaoheiShotVisual : MonoBehaviour {
    internal static GameObject Prefab(string name, XiaoheiShotKind kind) {
      var effect = CombatVisuals.EffectPrefab(name);
      effect.AddComponent<EffectComponent>().applyScale = false;
      var attributes = effect.AddComponent<VFXAttributes>();
      attributes.DoNotPool = true;
      attributes.vfxPriority = VFXAttributes.VFXPriority.Always;
      effect.AddComponent<XiaoheiShotVisual>().kind = kind;
      // A failed registration throws with the effect name instead of returning a prefab the game
      // does not know about.
      if (!ContentAddition.AddEffect(effect)) throw new InvalidOperationException("Cannot register " + name);
      return effect;
    }

    [SerializeField] private XiaoheiShotKind kind;
    private Vector3 muzzle, endpoint, arc;
    private Transform target;
    private LineRenderer streak, core;
    private float began, duration, span;

    private void Start() {
      var data = GetComponent<EffectComponent>().effectData;
      muzzle = data.start;
      endpoint = data.origin;
      began = Time.time;
      var line = endpoint - muzzle;
      float length = line.magnitude;
      if (kind == XiaoheiShotKind.Seeker) {
        // A positive genericFloat both marks a networked seeker and gives its flight time;
        // otherwise the time is length/380 clamped, so 19 m gives 0.05 s and 76 m gives 0.2 s,
        // which clamps to 0.095 s.
        bool networkedSeeker = data.genericFloat > 0f;
        duration = networkedSeeker ? data.genericFloat : Mathf.Clamp(length / 380f, 0.035f, 0.095f);
        if (networkedSeeker) {
          GameObject hurtBox = data.ResolveHurtBoxReference();
          if (hurtBox) target = hurtBox.transform;
          // Only networked seekers get an arc, so other seekers fly straight. The arc leans
          // sideways, perpendicular to the shot, and upward; a near-vertical shot makes the cross
          // product tiny, so world right is used instead. Its scale is 9% of length, capped at
          // 1.45, so a 10 m shot uses 0.9.
          var lift = Vector3.Cross(Vector3.up, line.normalized);
          if (lift.sqrMagnitude < 0.01f) lift = Vector3.right;
          arc = (lift.normalized * 0.55f + Vector3.up * 0.8f) * Mathf.Min(length * 0.09f, 1.45f);
        }
        MoveRound(0f);
        // The speed handed to the round art is length over duration.
        XiaoheiRoundArt.Attach(transform, length / duration);
        return;
      }
      bool replay = kind == XiaoheiShotKind.Replay;
      // Tracers last length/360 seconds, clamped to 0.12–0.2. The visible span is 32% of length,
      // at least 0.7 and at most 4.5 for replay or 6.5 for pistol, so a 10 m shot gets 3.2.
      duration = Mathf.Clamp(length / 360f, 0.12f, 0.2f);
      span = Mathf.Clamp(length * 0.32f, 0.7f, replay ? 4.5f : 6.5f);
      streak = gameObject.AddComponent<LineRenderer>();
      streak.sharedMaterial = XiaoheiRoundArt.Glow;
      streak.useWorldSpace = true;
      streak.positionCount = 2;
      streak.startWidth = replay ? 0.065f : 0.075f;
      streak.endWidth = replay ? 0.16f : 0.19f;
      streak.startColor = replay ? new Color(0.5f, 0.7f, 0.79f, 0.07f) : new Color(0.16f, 0.84f, 0.92f, 0.22f);
      streak.endColor = replay ? new Color(0.72f, 0.87f, 0.94f, 0.62f) : XiaoheiRoundArt.Core;
      streak.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
      streak.receiveShadows = false;
      streak.numCapVertices = 4;
      // The core lives on a child object because a GameObject holds only one renderer, and it is
      // destroyed along with the parent.
      var coreObj = new GameObject("ShotWhiteCore");
      coreObj.transform.SetParent(transform, false);
      core = coreObj.AddComponent<LineRenderer>();
      core.sharedMaterial = XiaoheiRoundArt.Glow;
      core.positionCount = 2;
      core.useWorldSpace = true;
      core.startWidth = replay ? 0.015f : 0.022f;
      core.endWidth = replay ? 0.038f : 0.046f;
      core.startColor = new Color(0.75f, 1f, 0.94f, 0.1f);
      core.endColor = new Color(0.88f, 1f, 0.97f, 0.95f);
      core.numCapVertices = 4;
      core.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
      core.receiveShadows = false;
      DrawStreak(0f);
    }
    private void LateUpdate() {
      // Duration is never zero, because every path either clamps it or requires a positive
      // genericFloat.
      float t = Mathf.Clamp01((Time.time - began) / duration);
      if (kind == XiaoheiShotKind.Seeker) MoveRound(t);
      else DrawStreak(t);
      if (t >= 1f) Destroy(gameObject);
    }
    private void MoveRound(float t) {
      if (target) endpoint = target.position;   // follow the target while it moves
      // Position is the straight lerp plus the arc scaled by 4t(1−t), which is 0 at both ends and
      // 1 at t = 0.5. The heading adds that curve's derivative, arc·(4−8t), so the round faces
      // along its path, tilting up early and down late.
      var heading = endpoint - muzzle + arc * (4f - 8f * t);
      transform.position = Vector3.Lerp(muzzle, endpoint, t)
        + arc * (4f * t * (1f - t));
      if (heading.sqrMagnitude > 0.000001f) transform.rotation = Util.QuaternionSafeLookRotation(heading);
    }
    private void DrawStreak(float t) {
      Vector3 d = endpoint - muzzle;
      // Head runs from −0.75·span to length+0.25·span, so the clamped segment slides in from the
      // muzzle and collapses at the endpoint. For length 10 and span 3.2 at t = 0.5, head is
      // 6.6−2.4 = 4.2, drawing 4.2 to 7.4 m.
      float length = d.magnitude, head = t * (length + span) - span * 0.75f;
      Vector3 dir = d.normalized;
      streak.SetPosition(0, muzzle + dir * Mathf.Clamp(head, 0f, length));
      streak.SetPosition(1, muzzle + dir * Mathf.Clamp(head + span, 0f, length));
      if (core) {
        core.SetPosition(0, streak.GetPosition(0));
        core.SetPosition(1, streak.GetPosition(1));
        // Alpha holds until t = 0.55 and then eases to zero, so t = 0.775 gives fade 0.5. This
        // overrides the end alphas set in Start.
        float fade = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.55f, 1f, t));
        var c = core.endColor; c.a = 0.95f * fade; core.endColor = c;
        var s = streak.endColor; s.a = (kind == XiaoheiShotKind.Replay ? 0.55f : 0.85f) * fade; streak.endColor = s;
      }
    }
  }
}
