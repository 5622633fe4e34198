/*
 * Builds the Jie Ge survivor by cloning the Commando body and monster master, adding names,
 * colour, stats, swords, flight, model and four skills, then registering it with a lobby display.
 * Flight is split across three pieces. JieFlightMain on the Body machine handles ground jumps.
 * JieHover on the added "JieFlight" machine grants anti-gravity while it is active. The JieFlight
 * component reads jump edges each fixed tick to mount, dismount and steer. JieDash blinks from the
 * "Slide" machine and then calls Mount, so a dash ends hovering, and IsRiding counts either state
 * as riding.
 */
using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace RiftSurvivor {
  internal static class JieContent {
    internal static void Register() {
      JieLanguage.Register();
      JieSwords.Register();
      JieStorm.Register();
      JieBondEffect.Register();
      // The true argument asks R2API to register the clone as a networked prefab.
      var body = PrefabAPI.InstantiateClone(SurvivorContent.LoadPrefab("CommandoBody"), "JieGeBody", true);
      var characterBody = body.GetComponent<CharacterBody>();
      characterBody.baseNameToken = "JIEGE_NAME";
      characterBody.subtitleNameToken = "JIEGE_SUBTITLE";
      characterBody.bodyColor = new Color32(137, 225, 194, 255);
      characterBody.portraitIcon = JieModel.Portrait;
      SurvivorContent.ConfigureRangedStats(characterBody, 100f, 30f, 7f);
      JieSwords.Install(body);
      body.AddComponent<DirectSkillKillReset>();
      JieFlight.Install(body);
      // The "Storm" machine is added before ConfigureSkills because the special skill is assigned
      // to a machine of that name.
      SurvivorSkills.AddIdleMachine(body, "Storm", true);
      ConfigureSkills(body.GetComponent<SkillLocator>());
      JieModel.Install(body);

      var master = PrefabAPI.InstantiateClone(SurvivorContent.LoadPrefab("CommandoMonsterMaster"),
                                              "JieGeMonsterMaster", true);
      var display = SurvivorDisplay.Create("JieGeDisplay", JieModel.Install);
      SurvivorContent.RegisterRangedSurvivor("JieGe", "JIEGE", 102f, characterBody, master, display);
    }

    static void ConfigureSkills(SkillLocator slots) {
      slots.passiveSkill = new SkillLocator.PassiveSkill {
        enabled = true,
        icon = GymIcons.Get("jie-flight"),
        skillNameToken = "JIEGE_FLIGHT_NAME",
        skillDescriptionToken = "JIEGE_FLIGHT_DESC"
      };
      // Zero cooldown and zero cost leave mustKeyPress and the use-reset off, so the primary can
      // be held and never waits on a recharge.
      Add<JieDrawSword>(slots.primary, "DRAW", "jie-draw", "Weapon", 0f, 0, InterruptPriority.Any);
      // Recall hands in its own JieRecallSkillDef, which Add fills in instead of creating a plain
      // SkillDef; it shares the "Weapon" machine with the primary.
      Add<JieRecallSwords>(slots.secondary, "RECALL", "jie-recall-0", "Weapon", 4f, 0,
        InterruptPriority.Skill, ScriptableObject.CreateInstance<JieRecallSkillDef>());
      // The dash is the only skill Add marks as non-combat, so using it does not cancel sprinting.
      Add<JieDash>(slots.utility, "DASH", "jie-dash", "Slide", 2f, 1, InterruptPriority.Skill);
      Add<JieStorm>(slots.special, "STORM", "jie-storm", "Storm", 24f, 1,
        InterruptPriority.Skill, ScriptableObject.CreateInstance<JieStormSkillDef>());
    }

    /// <summary>
    /// Applies the shared stock rules to a skill. For example, the dash call (cooldown 2, cost 1)
    /// gives one stock, one consumed per use, a 2 s recharge that restarts on use and a required
    /// key press. The primary (0, 0) consumes nothing and allows holding.
    /// </summary>
    static void Add<T>(GenericSkill slot, string token, string icon, string machine,
                       float cooldown, int cost,
                       InterruptPriority priority,
                       SkillDef skill = null)
      where T : EntityState, new() {
      // Unity's object truth test sends a null argument to a fresh plain SkillDef.
      if (!skill) skill = ScriptableObject.CreateInstance<SkillDef>();
      skill.baseMaxStock = skill.requiredStock = skill.rechargeStock = 1;
      skill.stockToConsume = cost;
      skill.baseRechargeInterval = cooldown;
      skill.fullRestockOnAssign = true;
      skill.beginSkillCooldownOnSkillEnd = false;
      skill.resetCooldownTimerOnUse = cost > 0;
      skill.mustKeyPress = cooldown > 0f;
      // Compared by exact type, so only JieDash itself is non-combat.
      skill.isCombatSkill = typeof(T) != typeof(JieDash);
      skill.cancelSprintingOnActivation = skill.isCombatSkill;
      // The dash, for example, gets the name "JieGeDASH" and the prefix "JIEGE_DASH", which match
      // the JIEGE_DASH_NAME and JIEGE_DASH_DESC strings in JieLanguage.
      SurvivorSkills.Assign(slot, skill, "JieGe" + token, "JIEGE_" + token, icon, machine,
                            SurvivorSkills.Register<T>(), priority);
    }
  }

  /// <summary>
  /// The base jump runs only from the ground and only when not riding, so airborne jump presses are
  /// left to JieFlight.
  /// </summary>
  public sealed class JieFlightMain : GenericCharacterMain {
    public override void ProcessJump() {
      if (!characterMotor.isGrounded || JieFlight.IsRiding(characterBody)) return;
      // Stamping the press time lets JieFlight ignore a press on this same tick, so jumping off
      // the ground does not also mount the sword.
      if (inputBank.jump.justPressed) GetComponent<JieFlight>().groundPressAt = Time.fixedTime;
      base.ProcessJump();
    }
  }

  /// <summary>
  /// The authority adds anti-gravity on enter. OnExit always asks to remove it, because
  /// SetAntiGravity ignores a request that matches its current flag, so a copy that never added it
  /// changes nothing.
  /// </summary>
  public sealed class JieHover : BaseState {
    public override void OnEnter() {
      base.OnEnter();
      if (isAuthority) GetComponent<JieFlight>().SetAntiGravity(true);
    }
    public override void OnExit() {
      var flight = GetComponent<JieFlight>();
      if (flight) flight.SetAntiGravity(false);
      base.OnExit();
    }
  }

  [DefaultExecutionOrder(30)]
  public sealed class JieFlight : MonoBehaviour {
    /// <summary>
    /// A jump tap released within this many seconds of its press dismounts; longer holds keep
    /// riding.
    /// </summary>
    const float HoldTime = 0.2f;
    CharacterBody body;
    EntityStateMachine flightMachine, bodyMachine, slideMachine;
    bool antiGravity, wasDown, canDismount;
    float pressedAt;
    internal float groundPressAt = float.NegativeInfinity;
    internal float dashRecallUntil = float.NegativeInfinity;

    internal static void Install(GameObject prefab) {
      EntityStateMachine.FindByCustomName(prefab, "Body").mainStateType =
        SurvivorSkills.Register<JieFlightMain>();
      SurvivorSkills.Register<JieHover>();
      SurvivorSkills.AddIdleMachine(prefab, "JieFlight", false);
      prefab.AddComponent<JieFlight>();
      prefab.AddComponent<JieStormSight>();
    }

    void Awake() {
      body = GetComponent<CharacterBody>();
      flightMachine = EntityStateMachine.FindByCustomName(gameObject, "JieFlight");
      bodyMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");
      slideMachine = EntityStateMachine.FindByCustomName(gameObject, "Slide");
    }

    internal static bool IsRiding(CharacterBody owner) {
      var flight = owner ? owner.GetComponent<JieFlight>() : null;
      return flight &&
             ((flight.flightMachine && flight.flightMachine.state is JieHover) ||
              (flight.slideMachine && flight.slideMachine.state is JieDash));
    }

    /// <summary>
    /// Runs only on the authority for a body that is up. canDismount is cleared so the release of
    /// the press that mounted cannot dismount; only a new press while hovering arms the tap check.
    /// </summary>
    internal void Mount() {
      if (!body.hasEffectiveAuthority || !DownedRescue.IsUp(body)) return;
      if (!(flightMachine.state is JieHover)) flightMachine.SetNextState(new JieHover());
      canDismount = false;
      pressedAt = Time.fixedTime;
    }

    internal void SetAntiGravity(bool on) {
      // The flag lets each component add at most one to each counter and remove only what it
      // added.
      if (antiGravity == on || !body || !body.characterMotor) return;
      var motor = body.characterMotor;
      var gravity = motor.gravityParameters;
      gravity.channeledAntiGravityGranterCount += on ? 1 : -1;
      motor.gravityParameters = gravity;
      var flight = motor.flightParameters;
      flight.channeledFlightGranterCount += on ? 1 : -1;
      motor.flightParameters = flight;
      antiGravity = on;
      if (!on) return;
      // A grounded body is lifted 0.18 and forced off the ground, and vertical velocity is zeroed
      // so an ongoing fall or jump does not carry into the hover.
      if (motor.isGrounded) motor.rootMotion += Vector3.up * 0.18f;
      motor.Motor.ForceUnground();
      var velocity = motor.velocity;
      velocity.y = 0f;
      motor.velocity = velocity;
    }

    void FixedUpdate() {
      if (!body.hasEffectiveAuthority || !DownedRescue.IsUp(body) || !body.inputBank) return;
      var motor = body.characterMotor;
      var down = body.inputBank.jump.down;
      var pressed = down && !wasDown;
      var released = !down && wasDown;
      // wasDown updates before the dash check, so a press made during a dash is not replayed once
      // the dash ends.
      wasDown = down;
      if (slideMachine.state is JieDash) return;

      if (!(flightMachine.state is JieHover)) {
        // Mounting needs a fresh press in the air, not on the tick JieFlightMain recorded a ground
        // jump, and the Body machine must be in its main state.
        if (pressed && !motor.isGrounded && groundPressAt != Time.fixedTime &&
            bodyMachine.state is JieFlightMain) {
          Mount();
        }
        return;
      }

      if (pressed) {
        pressedAt = Time.fixedTime;
        canDismount = true;
      }
      var held = Time.fixedTime - pressedAt;
      // For example, a press at 10.00 and a release at 10.12 give held 0.12 < 0.2, so the hover
      // ends; a release at 10.30 keeps riding.
      if (released && canDismount && held < HoldTime) {
        flightMachine.SetNextStateToMain();
        return;
      }

      if (HiddenFlight.IsEnabled(body)) return;
      var direction = FlightDirection(body);
      motor.moveDirection = direction;
      motor.velocity = direction * HiddenFlight.Speed(body);
    }

    /// <summary>
    /// Uses the right axis of the scene camera of the local user who controls this body, or the
    /// body's own right axis otherwise, together with the aim and the raw forward (y) and strafe
    /// (x) input.
    /// </summary>
    internal static Vector3 FlightDirection(CharacterBody owner) {
      if (!owner || !owner.inputBank) return Vector3.zero;
      var cameraRight = owner.transform.right;
      foreach (var user in LocalUserManager.readOnlyLocalUsersList) {
        if (user.cachedBody == owner && user.cameraRigController &&
            user.cameraRigController.sceneCam) {
          cameraRight = user.cameraRigController.sceneCam.transform.right;
          break;
        }
      }
      var move = owner.inputBank.rawMoveData;
      return HiddenFlight.FlightDirection(owner.inputBank.aimDirection, cameraRight, move.y, move.x);
    }

    /// <summary>
    /// Withdraws this component's grants so disabling it cannot leave the motor floating.
    /// </summary>
    void OnDisable() { SetAntiGravity(false); }
  }

  public sealed class JieDash : BaseSkillState {
    internal const float Distance = 16f;
    Vector3 departure;
    Vector3 destination;
    bool blinked;

    public override void OnEnter() {
      base.OnEnter();
      var slot = skillLocator ? skillLocator.utility : null;
      var flight = GetComponent<JieFlight>();
      // Proceeds only when this state is the utility slot's own activation on that slot's machine;
      // otherwise nothing happens and FixedUpdate returns to main.
      if (!flight || !DownedRescue.IsUp(characterBody) || !slot ||
          slot.stateMachine != outer || slot.activationState.stateType != typeof(JieDash)) return;
      if (NetworkServer.active && !CuiServerCharges.TrySpend(characterBody, slot, true)) return;
      flight.dashRecallUntil = Time.fixedTime + 0.4f;

      if (isAuthority && characterMotor && characterMotor.Motor) {
        departure = transform.position;
        var direction = JieFlight.FlightDirection(characterBody);
        // With almost no flight input (length under about 0.03), the blink follows the aim ray
        // instead.
        if (direction.sqrMagnitude < 0.001f) direction = GetAimRay().direction.normalized;
        blinked = JieBlink.TryDestination(characterMotor, direction, Distance, out destination);
        if (blinked) {
          characterMotor.velocity = characterMotor.rootMotion = Vector3.zero;
          characterMotor.Motor.ForceUnground();
          characterMotor.Motor.SetPosition(destination);
        }
        // Mount runs even when no destination was found, so a blocked dash still ends hovering.
        flight.Mount();
      }

      if (NetworkClient.active && blinked && ValidVisual(departure, destination)) {
        var offset = characterBody.corePosition - transform.position;
        JieBlinkVisual.Show(departure + offset, destination + offset);
        Util.PlaySound("Play_huntress_shift_mini_blink", gameObject);
      }
    }

    /// <summary>
    /// Accepts a finite start and a move longer than 0.01 m and no longer than 16.1 m. A 16 m blink
    /// gives 256 ≤ 259.21 and passes, while a NaN destination fails because NaN comparisons are
    /// false.
    /// </summary>
    static bool ValidVisual(Vector3 from, Vector3 to) {
      const float maximum = 16.1f;
      return !float.IsNaN(from.sqrMagnitude) && !float.IsInfinity(from.sqrMagnitude) &&
             (to - from).sqrMagnitude > 0.0001f && (to - from).sqrMagnitude <= maximum * maximum;
    }

    public override void OnSerialize(NetworkWriter writer) {
      // The write order must match OnDeserialize, which gives other clients the values for the
      // visual.
      base.OnSerialize(writer);
      writer.Write(blinked);
      writer.Write(departure);
      writer.Write(destination);
    }
    public override void OnDeserialize(NetworkReader reader) {
      base.OnDeserialize(reader);
      blinked = reader.ReadBoolean();
      departure = reader.ReadVector3();
      destination = reader.ReadVector3();
    }

    public override void FixedUpdate() {
      base.FixedUpdate();
      // The dash ends on the authority's first fixed tick, because the move already happened in
      // OnEnter.
      if (isAuthority) outer.SetNextStateToMain();
    }

    public override InterruptPriority GetMinimumInterruptPriority() {
      return InterruptPriority.PrioritySkill;
    }
  }
}
