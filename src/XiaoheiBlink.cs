/*
 * Implements a blink utility that can leave a temporary origin and later recall to it, plus a
 * short input-driven slide and networked recharge rewards. On the owner, the input state waits
 * briefly to choose between blink and recall. TryTravel then checks the path, moves the body and
 * returns a travel state that is serialized to other peers, whose OnEnter replays ShowTravel to
 * draw rays and record the same origin. The first blink of a chain stores its departure as the
 * origin for up to 3 s; later blinks keep that origin and a recall consumes it. Rewards apply at
 * once when the server owns the body; otherwise hidden receipt buffs carry them, and the owning
 * client diffs those each tick.
 */
using System;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace RiftSurvivor {
  /// <summary>Preserves the authentic Blink's first charge in moving chains.</summary>
  public sealed class XiaoheiBlinkSkillDef : SkillDef {
    private static bool Available(GenericSkill slot) {
      var blink = slot.GetComponent<XiaoheiBlink>();
      // A live origin keeps the skill ready and executable at zero stock, so a recall remains
      // possible after the last charge is spent.
      return slot.stock > 0 || (blink && blink.HasOrigin);
    }
    public override bool IsReady(GenericSkill slot) { return Available(slot) && base.IsReady(slot); }
    public override bool CanExecute(GenericSkill slot) { return Available(slot) && base.CanExecute(slot); }
  }

  /// <summary>Holding the utility offers a Unity-clock Recall after links.</summary>
  public sealed class XiaoheiBlinkInput : BaseSkillState {
    /// <summary>
    /// Holding past this time chooses recall; releasing sooner chooses a normal blink.
    /// </summary>
    private const float RecallHold = .25f;
    private XiaoheiBlink blink;
    private bool offeredRecall;

    public override void OnEnter() {
      base.OnEnter();
      blink = GetComponent<XiaoheiBlink>();
      // Recall is offered only if an origin is live on entry and the body is player controlled;
      // otherwise the first authority tick blinks at once.
      offeredRecall = blink && blink.HasOrigin && characterBody.isPlayerControlled;
    }

    public override void FixedUpdate() {
      base.FixedUpdate();
      if (!isAuthority) return;
      bool held = IsKeyDownAuthority();
      // While the key is still held before the threshold, the state waits and re-checks each tick.
      if (offeredRecall && held && fixedAge < RecallHold) return;
      bool recall = offeredRecall && fixedAge >= RecallHold;
      XiaoheiBlinkTravel travel;
      // A failed travel, such as a blocked path or an expired origin, returns to the main state
      // before any stock is deducted.
      if (blink && blink.TryTravel(recall, out travel)) outer.SetNextState(travel);
      else outer.SetNextStateToMain();
    }

    public override InterruptPriority GetMinimumInterruptPriority() {
      return InterruptPriority.PrioritySkill;
    }
  }

  /// <summary>Networked owner teleport; fairy rays hide its unavoidable change.</summary>
  public sealed class XiaoheiBlinkTravel : BaseState {
    internal Vector3 departure;
    internal Vector3 destination;
    internal bool recall;
    internal bool first;
    /// <summary>
    /// Run fixed timestamp at creation, which lets receiving peers shorten the origin lifetime by
    /// the time the state spent in transit.
    /// </summary>
    internal float started;

    public override void OnEnter() {
      base.OnEnter();
      // The authority already ran ShowTravel inside TryTravel, so only other peers run it here,
      // using the deserialized fields.
      if (!isAuthority) {
        var proxy = GetComponent<XiaoheiBlink>();
        if (proxy) proxy.ShowTravel(this);
      }
      Util.PlaySound("Play_huntress_shift_mini_blink", gameObject);
    }

    public override void FixedUpdate() {
      base.FixedUpdate();
      // The move already happened in TryTravel, so the authority leaves after one tick.
      if (isAuthority) outer.SetNextStateToMain();
    }

    public override void OnSerialize(NetworkWriter writer) {
      base.OnSerialize(writer);
      // Write order must match OnDeserialize exactly.
      writer.Write(departure); writer.Write(destination);
      writer.Write(recall); writer.Write(first); writer.Write(started);
    }

    public override void OnDeserialize(NetworkReader reader) {
      base.OnDeserialize(reader);
      departure = reader.ReadVector3(); destination = reader.ReadVector3();
      recall = reader.ReadBoolean(); first = reader.ReadBoolean();
      started = reader.ReadSingle();
    }
  }

  /// <summary>Swordsman links, first origin, and capped exact movement.</summary>
  public sealed class XiaoheiBlink : MonoBehaviour {
    private const float OriginLifetime = 3f, BlinkDistance = 12f, SlideDistance = 6f;
    private const float SlideSpeed = 36f, Skin = .025f;
    private static BuffDef shortenReceipt, chargeReceipt;
    /// <summary>
    /// Last receipt counts seen by Receive; 0 means nothing has been seen yet.
    /// </summary>
    private int lastShorten, lastCharge;
    private CharacterBody body;
    private Vector3 origin;
    private float expires;
    private GameObject echo;
    private Vector3 slideDirection, slideEnd;
    private float slideRemaining;
    /// <summary>
    /// ClearOrigin ends the origin by zeroing expires.
    /// </summary>
    internal bool HasOrigin { get { return Time.fixedTime < expires; } }
    internal float OriginRemaining { get { return Mathf.Max(0f, expires - Time.fixedTime); } }

    internal static void Register() {
      shortenReceipt = Receipt("XiaoheiBlinkShortened");
      chargeReceipt = Receipt("XiaoheiBlinkRestocked");
    }
    private static BuffDef Receipt(string name) {
      var buff = ScriptableObject.CreateInstance<BuffDef>(); buff.name = name;
      buff.isHidden = buff.ignoreGrowthNectar = buff.canStack = true;
      if (!R2API.ContentAddition.AddBuffDef(buff))
        throw new InvalidOperationException("Cannot register " + name);
      return buff;
    }

    private void Awake() { body = GetComponent<CharacterBody>(); }

    internal static void ShortenRecharge(CharacterBody recipient) {
      Reward(recipient, false);
    }
    internal static void GrantCharge(CharacterBody recipient) {
      Reward(recipient, true);
    }
    /// <summary>
    /// Needs the server and a body that carries this component. A server-owned body is rewarded at
    /// once; for any other body the matching hidden receipt advances through 1 to 127 for its
    /// owning client to apply.
    /// </summary>
    private static void Reward(CharacterBody recipient, bool wholeCharge) {
      if (!NetworkServer.active || !recipient || !recipient.GetComponent<XiaoheiBlink>()) return;
      if (recipient.hasEffectiveAuthority) {
        ApplyReward(recipient.skillLocator.utility, wholeCharge);
        return;
      }
      var receipt = wholeCharge ? chargeReceipt : shortenReceipt;
      recipient.SetBuffCount(receipt.buffIndex,
        (recipient.GetBuffCount(receipt) % 127) + 1);
    }
    private static void ApplyReward(GenericSkill slot, bool wholeCharge) {
      // Only a XiaoheiBlink skill below full stock benefits, so a reward arriving at full stock
      // has no effect.
      if (!slot || !(slot.skillDef is XiaoheiBlinkSkillDef)
        || slot.stock >= slot.maxStock) return;
      // A shortened recharge adds 1 s while time would still remain; otherwise it completes a
      // charge. With a 4 s interval and 3.5 s elapsed, stock rises and the stopwatch resets to 0.
      if (!wholeCharge && slot.rechargeStopwatch + 1f < slot.finalRechargeInterval) {
        slot.rechargeStopwatch += 1f;
        return;
      }
      float elapsed = slot.rechargeStopwatch;
      // A whole charge keeps the running reload clock; a shortened one restarts it.
      slot.AddOneStock();
      // Stock 0 of 2 with 2 s elapsed gains a charge and keeps the 2 s; reaching full stock resets
      // the stopwatch to 0.
      slot.rechargeStopwatch = wholeCharge && slot.stock < slot.maxStock
        ? elapsed : 0f;
    }

    private void Receive(BuffDef receipt, ref int previous, bool wholeCharge) {
      int current = body.GetBuffCount(receipt);
      // Counts increments since the last tick across the wrap: from 126 to 2 gives (2 - 126 + 127)
      // % 127 = 3. An unchanged count gives 0, and the first observation counts every stack
      // present.
      int stacks = previous == 0 ? current : (current - previous + 127) % 127;
      previous = current;
      // previous is updated before the authority check, so a non-owner builds no backlog to replay
      // later.
      if (current == 0 || !body.hasEffectiveAuthority) return;
      for (int i = 0; i < stacks; i++)
        ApplyReward(body.skillLocator.utility, wholeCharge);
    }

    internal static void BeginSlide(CharacterBody source) {
      if (!source || !source.hasEffectiveAuthority || !source.inputBank
        || !source.characterMotor) return;
      var blink = source.GetComponent<XiaoheiBlink>(); if (!blink) return;
      // Without movement input there is no slide; otherwise the slide aims at a fixed end point 6
      // m ahead.
      if (source.inputBank.moveVector.sqrMagnitude < .001f) return;
      blink.slideDirection = blink.TravelDirection(source.inputBank.moveVector);
      blink.slideEnd = source.transform.position + blink.slideDirection * SlideDistance;
      blink.slideRemaining = SlideDistance;
    }

    private Vector3 TravelDirection(Vector3 move) {
      var motor = body.characterMotor;
      // Grounded, nearly horizontal input is laid onto the ground plane so travel follows slopes;
      // airborne or vertical input is used as given.
      if (motor.isGrounded && Mathf.Abs(move.y) < .05f) {
        Vector3 level = Vector3.ProjectOnPlane(move, motor.estimatedGroundNormal);
        if (level.sqrMagnitude > .001f) move = level;
      }
      return move.normalized;
    }

    private void FixedUpdate() {
      // While the body is not up, any origin is cleared and any slide is stopped.
      if (!DownedRescue.IsUp(body)) { ClearOrigin(); slideRemaining = 0f; return; }
      // Only clients read receipts; the server already applied its own rewards inside Reward.
      if (!NetworkServer.active) {
        Receive(shortenReceipt, ref lastShorten, false);
        Receive(chargeReceipt, ref lastCharge, true);
      }
      if (slideRemaining <= 0f || !body.hasEffectiveAuthority) return;
      // Clamps the remaining distance to what is left toward slideEnd along the direction, so
      // motion from elsewhere shortens the slide and it never passes the end point.
      slideRemaining = Mathf.Min(slideRemaining,
        Vector3.Dot(slideEnd - transform.position, slideDirection));
      if (slideRemaining <= 0f) return;
      // Each tick moves at most 36 m/s times the step, 0.72 m at a 0.02 s step, so the full 6 m
      // takes nine ticks.
      float step = Mathf.Min(slideRemaining, SlideSpeed * Time.fixedDeltaTime);
      body.characterMotor.rootMotion += slideDirection * step;
      slideRemaining -= step;
    }

    internal bool TryTravel(bool recall, out XiaoheiBlinkTravel travel) {
      travel = null;
      var motor = body.characterMotor;
      var skill = body.skillLocator.utility;
      if (!body.hasEffectiveAuthority || !motor || !motor.Motor
        || !(skill.skillDef is XiaoheiBlinkSkillDef) || !body.healthComponent.alive)
        return false;
      // A recall needs a live origin but costs no stock; a blink needs at least one charge.
      if (recall ? !HasOrigin : skill.stock < 1) return false;

      Vector3 departure = transform.position;
      var capsule = motor.Motor.Capsule;
      if (!capsule) return false;
      // KCC capsules can be scaled independently: inflate the round end by its
      // maximum cross-section, then use only the central-axis shortfall.
      Vector3 scale = capsule.transform.lossyScale;
      float radius = capsule.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
      // With radius 0.5, scale (1, 2, 1) and height 2, the radius stays 0.5 and the shortfall is
      // 1.5, so the swept segment spans 1.5 on each side of the center.
      float shortfall = Mathf.Max(0f, capsule.height * Mathf.Abs(scale.y) * .5f - radius);
      Vector3 center = capsule.transform.TransformPoint(capsule.center);
      Vector3 top = center + capsule.transform.up * shortfall;
      Vector3 bottom = center - capsule.transform.up * shortfall;
      // Queries use a radius shrunk by Skin, never below 0.01, so a capsule resting against a
      // surface is not reported as blocked.
      float queryRadius = Mathf.Max(.01f, radius - Skin);
      Vector3 destination = origin, direction;
      if (!recall) {
        Vector3 move = body.inputBank.moveVector;
        if (move.sqrMagnitude <= .001f) {
          // Without movement input the blink follows the aim direction.
          direction = body.inputBank.aimDirection.normalized;
        } else direction = TravelDirection(move);
        if (direction.sqrMagnitude < .001f) return false;
        float distance = BlinkDistance;
        RaycastHit wall;
        // The hit distance is backed off by Skin, so a wall 5 m away gives 4.975 m; under 0.05 m
        // the blink is refused.
        if (Physics.CapsuleCast(top, bottom, queryRadius, direction, out wall,
            BlinkDistance + Skin, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
          distance = Mathf.Min(distance, wall.distance - Skin);
        if (distance < .05f) return false;
        destination = departure + direction * distance;
      }
      Vector3 offset = destination - departure;
      // Blink and recall are both refused if the capsule would overlap world geometry at the
      // destination, before any stock is spent.
      if (Physics.CheckCapsule(top + offset, bottom + offset, queryRadius,
          LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return false;

      // first is computed before ShowTravel runs, since ShowTravel changes the origin state that
      // HasOrigin reads.
      travel = new XiaoheiBlinkTravel { departure = departure, destination = destination,
        recall = recall, first = !recall && !HasOrigin, started = Run.FixedTimeStamp.now.t };
      ShowTravel(travel);
      if (!recall) skill.DeductStock(1);
      // Clearing the slide, velocity and root motion stops leftover movement from carrying the
      // body off the destination.
      slideRemaining = 0f; motor.velocity = motor.rootMotion = Vector3.zero;
      motor.Motor.SetPosition(destination);
      return true;
    }

    internal void ShowTravel(XiaoheiBlinkTravel travel) {
      if (NetworkClient.active) {
        // Rays are drawn between body core points rather than feet positions.
        Vector3 headOffset = body.corePosition - transform.position;
        SkillBlinkVisual.Show(travel.departure + headOffset,
          travel.destination + headOffset, false, travel.recall);
      }
      if (travel.recall) ClearOrigin();
      if (!travel.first) return;
      ClearOrigin();
      // A state started at 100.0 and shown at 100.4 leaves 2.6 s of origin; the authority's own
      // call keeps the full 3 s.
      float remaining = OriginLifetime
        - Mathf.Max(0f, Run.FixedTimeStamp.now.t - travel.started);
      if (remaining <= 0f || remaining > OriginLifetime) return;
      origin = travel.departure; expires = Time.fixedTime + remaining;
      // The echo exists only where a client is active; ClearOrigin destroys it.
      if (NetworkClient.active)
        echo = XiaoheiModel.CreateEcho(body, origin - transform.position, remaining);
    }

    private void ClearOrigin() {
      expires = 0f;
      if (echo) UnityEngine.Object.Destroy(echo);
      echo = null;
    }
    private void OnDisable() { ClearOrigin(); }
  }
}
