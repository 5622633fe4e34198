/*
 * Turns a runner's grounded, intended movement into endurance buff stacks, and shows a brief pulse
 * whenever the server advances a hidden door receipt. Each fixed tick the server samples position
 * and credits only plausible movement along the input direction. Every 20 m of credited movement
 * becomes one stack, capped at 3. Other code spends stacks through TrySpend or adds them with
 * GrantStack. Each door opening adds one meter and bumps the receipt, which every peer compares
 * with the count it last saw in order to time the pulse.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace RiftSurvivor {
  /// <summary>Runner endurance plus the server-recorded clone-door receipt.</summary>
  [DisallowMultipleComponent]
  public sealed class WeiVitals : MonoBehaviour {
    private const int MaxStacks = 3;
    private static BuffDef fatBurn;
    private static BuffDef doorReceipt;
    private CharacterBody body;
    /// <summary>
    /// Maps a master's net id, or the body's own net id when it has no master, to the fixed time
    /// until which ClaimInstallation refuses that target.
    /// </summary>
    private readonly Dictionary<uint, float> installationReady =
        new Dictionary<uint, float>();
    private Vector3 lastPosition;
    private Vector3 lastIntent;
    private bool wasGrounded;
    private float sampledAt;
    private float ignoreUntil;
    private float meters;
    /// <summary>
    /// Starts at negative infinity so DoorPulse clamps to 0 before any door has been seen.
    /// </summary>
    private float pulseAt = float.NegativeInfinity;
    private int lastDoor;

    internal static void Register() {
      fatBurn = CreateBuff("WeiFatBurn", false);
      doorReceipt = CreateBuff("WeiWatchDoorReceipt", true);
    }

    private static BuffDef CreateBuff(string name, bool hidden) {
      var buff = ScriptableObject.CreateInstance<BuffDef>();
      // Both buffs stack; only the receipt is hidden and ignores growth nectar, and a failed
      // registration throws.
      buff.name = name; buff.canStack = true; buff.isHidden = buff.ignoreGrowthNectar = hidden;
      buff.iconSprite = GymIcons.Get("wei-steps");
      buff.buffColor = new Color32(244, 176, 83, 255);
      if (!R2API.ContentAddition.AddBuffDef(buff))
        throw new InvalidOperationException("Cannot register " + name);
      return buff;
    }

    private void Awake() { body = GetComponent<CharacterBody>(); }

    void Start() {
      lastPosition = transform.position;
      sampledAt = Time.fixedTime;
      // Seeds the last seen receipt so a count already present when the component starts fires no
      // pulse.
      lastDoor = body.GetBuffCount(doorReceipt);
    }

    internal static int Stacks(CharacterBody owner) {
      return owner && fatBurn ? owner.GetBuffCount(fatBurn) : 0;
    }

    internal static float DoorPulse(CharacterBody owner) {
      var vitals = owner ? owner.GetComponent<WeiVitals>() : null;
      // Fades linearly from 1 at the pulse to 0 after 0.55 s; 0.2 s after a pulse it gives about
      // 0.64.
      return vitals ? Mathf.Clamp01(1f - (Time.time - vitals.pulseAt) / .55f) : 0;
    }

    internal static bool TrySpend(CharacterBody owner) {
      // Server only; returning false when no stack is left lets callers gate an action on the
      // spend.
      if (!NetworkServer.active || !owner || !owner.healthComponent.alive) return false;
      int stacks = Stacks(owner);
      if (stacks <= 0) return false;
      owner.SetBuffCount(fatBurn.buffIndex, stacks - 1);
      return true;
    }

    internal static void GrantStack(CharacterBody owner) {
      // Adds one stack on the server for a living body, never past MaxStacks.
      if (NetworkServer.active && owner && owner.healthComponent.alive)
        owner.SetBuffCount(fatBurn.buffIndex, Mathf.Min(MaxStacks, Stacks(owner) + 1));
    }

    internal bool ClaimInstallation(CharacterBody swordsman) {
      uint target = swordsman.master ? swordsman.master.netId.Value : swordsman.netId.Value;
      float until;
      // A claim at 10 s stores 14 s, so a claim at 13 s is refused and one at 14 s succeeds and
      // restarts the window.
      if (installationReady.TryGetValue(target, out until) && Time.fixedTime < until)
        return false;
      installationReady[target] = Time.fixedTime + 4f;
      return true;
    }

    internal static void OnDoorOpened(CharacterBody owner) {
      if (!NetworkServer.active || !owner) return;
      var vitals = owner.GetComponent<WeiVitals>();
      if (!vitals) return;
      vitals.AddDistance(1f);
      // The receipt cycles from 1 to 127, with 126 becoming 127 and 127 wrapping to 1, so it never
      // returns to 0 and every change shows as inequality on clients.
      owner.SetBuffCount(doorReceipt.buffIndex,
        (owner.GetBuffCount(doorReceipt) % 127) + 1);
    }

    internal static void ResetWalkSample(CharacterBody traveler) {
      var vitals = traveler ? traveler.GetComponent<WeiVitals>() : null;
      if (!vitals) return;
      vitals.wasGrounded = false;
      vitals.lastIntent = Vector3.zero;
      vitals.lastPosition = traveler.transform.position;
      // With wasGrounded false and ignoreUntil set to now, the next tick only records a fresh
      // sample, so a teleport's jump is never credited as walking.
      vitals.sampledAt = vitals.ignoreUntil = Time.fixedTime;
    }

    private void AddDistance(float distance) {
      meters += distance;
      // Converts whole 20 m blocks and keeps the remainder: with 45 m banked, 2 stacks are added
      // and 5 m is carried, though the cap can discard some of them.
      int stacks = Mathf.FloorToInt(meters / 20f);
      if (stacks <= 0) return;
      meters -= stacks * 20f;
      body.SetBuffCount(fatBurn.buffIndex, Mathf.Min(MaxStacks, Stacks(body) + stacks));
    }

    private void FixedUpdate() {
      if (!body || !body.healthComponent || !body.healthComponent.alive) return;
      int door = body.GetBuffCount(doorReceipt);
      // Runs before the server check so every peer sees the receipt change and pulses; only the
      // owning player gets the chat line.
      if (door != lastDoor) {
        lastDoor = door; pulseAt = Time.time;
        if (NetworkClient.active && body.isPlayerControlled && body.hasEffectiveAuthority)
          Chat.AddMessage(Language.GetString("WEIGE_DOOR_STEP"));
      }
      if (!NetworkServer.active) return;
      var motor = body.characterMotor; var input = body.inputBank;
      Vector3 position = transform.position;
      bool grounded = motor && (body.hasEffectiveAuthority
        ? motor.isGrounded : motor.netIsGrounded);
      Vector3 rawIntent = input ? input.moveVector : Vector3.zero;
      // Keep continuity if a one-tick timeout clears the intended direction while
      // a platform still moves Longying; extra rider output remains capped below.
      Vector3 intent = rawIntent.sqrMagnitude > .001f ? rawIntent : lastIntent;
      // Movement counts only after two consecutive grounded ticks with some intent and outside the
      // window set by ResetWalkSample.
      bool counted = grounded && wasGrounded && intent.sqrMagnitude > .001f
        && Time.fixedTime > ignoreUntil;
      Vector3 delta = position - lastPosition;
      if (counted && delta.sqrMagnitude > .000001f) {
        float seconds = Mathf.Clamp(Time.fixedTime - sampledAt,
          Time.fixedDeltaTime, .25f);
        // A delta beyond 1.65 times move speed (at least 1) plus 0.035 m is dropped, not trimmed;
        // at speed 7 over 0.02 s the limit is 0.266 m. The motor is non-null here because counted
        // requires grounded.
        if (delta.magnitude <= Mathf.Max(1f, body.moveSpeed) * seconds * 1.65f + .035f) {
          Vector3 normal = motor.estimatedGroundNormal;
          if (normal.sqrMagnitude < .5f) normal = Vector3.up;
          Vector3 direction = Vector3.ProjectOnPlane(intent, normal).normalized;
          // Credits only progress along the intent laid on the ground plane, so sideways drift
          // adds nothing and backward motion is clamped to zero.
          AddDistance(Mathf.Max(0f, Vector3.Dot(delta, direction)));
        }
      }
      // A counted but stationary tick keeps the old sample time, so the next movement is judged
      // against the longer interval, still capped at 0.25 s.
      if (!counted || delta.sqrMagnitude > .000001f) sampledAt = Time.fixedTime;
      lastPosition = position;
      lastIntent = rawIntent;
      wasGrounded = grounded && Time.fixedTime > ignoreUntil;
    }
  }
}
