/*
 * Two skill states drive the sword skills: the primary state launches one sword along the aim ray,
 * and the secondary state recalls the planted swords to a point. On entry, each state checks that
 * it is the live activation state of its own skill slot on this state machine, and skips its work
 * if not. Server work goes through JieSwords. Only the authority ends either state. Both states
 * serialize their aim data so the server acts on the caster's direction or cast position.
 */
namespace RiftSurvivor
{
  using EntityStates;
  using RoR2;
  using UnityEngine;
  using UnityEngine.Networking;

  public sealed class JieDrawSword : BaseSkillState
  {
    private Vector3 direction;
    private float duration;

    public override void OnEnter()
    {
      base.OnEnter();
      // At attack speed 1.5 the duration is 1 / 4.5, about 0.22 s. The 0.1 attack-speed floor caps
      // it at 3.33 s, and one fixed step is the lower bound.
      duration = Mathf.Max(Time.fixedDeltaTime, 1 / (3 * Mathf.Max(.1f, attackSpeedStat)));
      JieSwords swords = GetComponent<JieSwords>();
      GenericSkill slot = skillLocator ? skillLocator.primary : null;
      if (!swords || !inputBank || !healthComponent || !healthComponent.alive ||
        !slot || slot.stateMachine != outer || slot.activationState.stateType != typeof(JieDrawSword))
        return;
      Ray aim = GetAimRay();
      // A stored direction with squared length above 0.5, normally one received through
      // OnDeserialize, replaces the local aim. Otherwise the local aim is kept and stored for
      // serialization.
      if (direction.sqrMagnitude > .5f) aim.direction = direction;
      else direction = aim.direction;
      // Keeps the body turned toward the aim for 0.3 s past the swing.
      StartAimMode(aim, duration + .3f, false);
      if (NetworkServer.active)
        swords.Launch(aim, duration);
      if (NetworkClient.active)
        Util.PlaySound("Play_merc_m1_hard_swing", gameObject);
    }

    public override void OnSerialize(NetworkWriter writer)
    {
      base.OnSerialize(writer);
      writer.Write(direction);
    }

    public override void OnDeserialize(NetworkReader reader)
    {
      base.OnDeserialize(reader);
      Vector3 sent = reader.ReadVector3();
      // Only near-unit vectors are accepted and renormalized. Anything else leaves direction at
      // zero, so OnEnter falls back to the local aim ray.
      if (sent.sqrMagnitude > .5f && sent.sqrMagnitude < 1.5f)
        direction = sent.normalized;
    }

    public override void FixedUpdate()
    {
      base.FixedUpdate();
      // Only the authority ends the state, once the attack-speed-scaled duration has passed.
      if (isAuthority && fixedAge >= duration)
        outer.SetNextStateToMain();
    }

    public override InterruptPriority GetMinimumInterruptPriority() =>
      InterruptPriority.Skill;
  }

  public sealed class JieRecallSwords : BaseSkillState
  {
    /// <summary>
    /// Set by JieRecallSkillDef when the skill fires. Null makes RecallPoint use the owner's
    /// current core position.
    /// </summary>
    internal Vector3? castPosition;

    public override void OnSerialize(NetworkWriter writer)
    {
      base.OnSerialize(writer);
      // A presence flag precedes the vector so the reader knows whether one follows.
      writer.Write(castPosition.HasValue);
      if (castPosition.HasValue)
        writer.Write(castPosition.Value);
    }

    public override void OnDeserialize(NetworkReader reader)
    {
      base.OnDeserialize(reader);
      castPosition = reader.ReadBoolean() ? (Vector3?)reader.ReadVector3() : null;
    }

    /// <summary>
    /// The authority trusts its own cast position. Elsewhere the cast position is used only if it
    /// lies within a speed-based allowance of the current core and no world geometry blocks the
    /// line between them. Otherwise the current core is used.
    /// </summary>
    private Vector3 RecallPoint()
    {
      Vector3 ownerCore = characterBody.corePosition;
      if (!castPosition.HasValue)
        return ownerCore;
      Vector3 castCore = castPosition.Value;
      if (isAuthority)
        return castCore;
      float speed = Mathf.Max(HiddenFlight.Speed(characterBody),
        characterMotor ? characterMotor.velocity.magnitude : 0f);
      // Radius 1 and speed 20 give 1 + 7 = 8 m, and the clamp keeps the allowance between 2 and 17
      // m.
      float allowance = Mathf.Clamp(
        characterBody.radius + speed * .35f, 2f, 17f);
      JieFlight flight = GetComponent<JieFlight>();
      // While a dash recall window is open, the allowance grows to cover the dash distance.
      if (flight && flight.dashRecallUntil >= Time.fixedTime)
        allowance = Mathf.Max(allowance, JieDash.Distance + characterBody.radius);
      return (castCore - ownerCore).sqrMagnitude <= allowance * allowance &&
        !Physics.Linecast(ownerCore, castCore, LayerIndex.world.mask,
        QueryTriggerInteraction.Ignore) ? castCore : ownerCore;
    }

    public override void OnEnter()
    {
      base.OnEnter();
      JieSwords swords = GetComponent<JieSwords>();
      GenericSkill slot = skillLocator ? skillLocator.secondary : null;
      if (!swords || !healthComponent || !healthComponent.alive ||
        !slot || slot.stateMachine != outer || slot.activationState.stateType != typeof(JieRecallSwords))
        return;
      // The server recalls at once. A remote authority client only starts watching for the
      // server's receipt, so that its stock is deducted later.
      if (NetworkServer.active)
      {
        swords.Recall(RecallPoint());
        return;
      }
      if (isAuthority)
        swords.AwaitConfirmation();
    }

    public override void FixedUpdate()
    {
      base.FixedUpdate();
      if (isAuthority && fixedAge >= .12f)
        outer.SetNextStateToMain();
    }

    public override InterruptPriority GetMinimumInterruptPriority() =>
      InterruptPriority.Skill;
  }
}
