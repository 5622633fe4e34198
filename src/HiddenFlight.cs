/*
 * Toggles a free-flight mode for a locally controlled player body. Register hooks PollToggle into
 * the app update loop. On an X press it finds the first eligible keyboard user, then adds, enables
 * or disables this component on that user's body. While enabled, FixedUpdate checks ownership on
 * every physics step and asks MovementSkillOwnsMotor whether a skill or state is driving the body.
 * SetControl then grants or releases anti-gravity and flight, and the flight velocity goes through
 * the first motor type the body has. SkillStarted and the utilityLane field let utility skills
 * keep control until their state machine settles.
 */
using UnityEngine;
using RoR2;

namespace RiftSurvivor
{
    // 按 X 开关飞行：开启后 W/S 沿瞄准方向、A/D 横向飞行；位移技能执行期间把移动交还给角色。
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(40)]
    public sealed class HiddenFlight : MonoBehaviour
    {
        LocalUser owner;
        CharacterBody body;
        CharacterMotor motor;
        RigidbodyMotor rigidMotor;
        Rigidbody rigid;
        CharacterController capsule;
        IPhysMotor physicsMotor;
        EntityStateMachine main, slide, utilityLane;
        /// <summary>
        /// controlling records whether the gravity/flight grants are currently applied, so
        /// SetControl adds and removes each of them exactly once. restoreRigidGravity remembers
        /// whether the rigidbody had gravity before flight turned it off.
        /// </summary>
        bool controlling, restoreRigidGravity;
        /// <summary>
        /// The last flight speed; MovementSkillOwnsMotor uses it as the baseline so flight's own
        /// velocity does not look like a skill launch.
        /// </summary>
        float steeredSpeed;
        static bool registered;
        /// <summary>
        /// A body with moveSpeed 7 flies at 15.4 units per second.
        /// </summary>
        internal const float SpeedMultiplier = 2.2f;
        internal static float Speed(CharacterBody body) => body.moveSpeed * SpeedMultiplier;

        internal static void Register()
        {
            // Guarding with the static flag means repeated Register calls subscribe PollToggle
            // only once.
            if (registered) return; registered = true;
            RoR2Application.onUpdate += PollToggle;
        }
        /// <summary>
        /// True only when the game is focused, running and unpaused, no chat, console or UI has
        /// focus, the cursor is hidden, and any camera rig allows control outside a cutscene.
        /// </summary>
        internal static bool CanReadKeys(LocalUser user)
            => user != null && Application.isFocused && Time.timeScale > 0f && !PauseManager.isPaused && !PauseManager.PauseScreenIsOpen() &&
               !RoR2.UI.ChatBox.IsActive && !RoR2.UI.ConsoleWindow.IsShown() && !user.isUIFocused &&
               !(user.eventSystem && user.eventSystem.isCursorVisible) && (!user.cameraRigController || (user.cameraRigController.isControlAllowed && !user.cameraRigController.isCutscene));

        static void PollToggle()
        {
            if (!Run.instance || !Input.GetKeyDown(KeyCode.X)) return;
            foreach (var user in LocalUserManager.readOnlyLocalUsersList)
            {
                // Only the first eligible user is handled per key press, because each branch
                // returns.
                var mine = user.cachedBody;
                if (user.inputPlayer != null && user.inputPlayer.controllers.hasKeyboard && mine && mine.isPlayerControlled && mine.hasEffectiveAuthority && mine.healthComponent && DownedRescue.IsUp(mine) && mine.inputBank && CanReadKeys(user))
                {
                    var existing = mine.GetComponent<HiddenFlight>();
                    if (existing && existing.enabled)
                    {
                        existing.enabled = false;
                        Chat.AddMessage(Language.GetString("WEIGE_FLIGHT_OFF"));
                        return;
                    }
                    // AddComponent runs Awake, which leaves the component disabled until it is
                    // switched on below.
                    if (!existing) existing = mine.gameObject.AddComponent<HiddenFlight>();
                    // If the body has none of the motion means FixedUpdate can drive, the
                    // component stays disabled and no message is shown.
                    if (!existing.motor && existing.physicsMotor == null && !existing.rigid && !existing.capsule) return;
                    existing.owner = user;
                    existing.enabled = true;
                    Chat.AddMessage(Language.GetString("WEIGE_FLIGHT_ON"));
                    return;
                }
            }
        }
        void Awake()
        {
            // The cached references fix which movement path FixedUpdate takes for the life of this
            // component.
            body = GetComponent<CharacterBody>(); motor = body.characterMotor; rigid = body.rigidbody; capsule = GetComponent<CharacterController>(); rigidMotor = GetComponent<RigidbodyMotor>(); physicsMotor = GetComponent<IPhysMotor>();
            main = EntityStateMachine.FindByCustomName(gameObject, "Body"); slide = EntityStateMachine.FindByCustomName(gameObject, "Slide");
            // Disabling here means flight begins only after PollToggle has assigned an owner.
            enabled = false;
        }

        internal static bool IsEnabled(CharacterBody body)
        {
            var flight = body ? body.GetComponent<HiddenFlight>() : null;
            return flight && flight.enabled;
        }

        /// <summary>
        /// Returns true when flight should hand movement back. In order, these trigger it: an
        /// active slide, a main machine that is spawning, stunned, frozen or dying, fast velocity
        /// during a non-main state, disabled air control, root motion outside the allowed
        /// main-state case, and a running utility skill.
        /// </summary>
        bool MovementSkillOwnsMotor()
        {
            if (slide && slide.state != null && !slide.IsInMainState()) return true;
            bool movementAnimation = main && main.state != null && !main.IsInMainState();
            if (movementAnimation && (main.IsInInitialState() || main.state is EntityStates.StunState || main.state is EntityStates.FrozenState || main.state is EntityStates.GenericCharacterDeath || main.state is EntityStates.GenericCharacterSpawnState)) return true;
            // The velocity check uses a factor of about 1.149 on speed, since 1.32 applies to the
            // squared value. With a baseline of 10, speeds above about 11.49 count as a launch.
            float normalSpeed = Mathf.Max(body.moveSpeed, steeredSpeed);
            if (movementAnimation && motor && motor.velocity.sqrMagnitude > normalSpeed * normalSpeed * 1.32f) return true;
            if (motor && motor.disableAirControlUntilCollision) return true;
            if (motor && motor.rootMotion.sqrMagnitude > 1e-6f)
            {
                var primary = body.skillLocator ? body.skillLocator.primary : null;
                var primaryMachine = primary ? primary.stateMachine : null;
                // Motor root motion is allowed only when the body permits it in its main state, no
                // animation state is running and the primary skill is idle.
                if (!body.rootMotionInMainState || movementAnimation || (primaryMachine && !primaryMachine.IsInMainState())) return true;
            }
            if (rigidMotor && rigidMotor.rootMotion.sqrMagnitude > 1e-6f) return true;
            // Missile painting, bubble shield and wall preparation don't move the body,
            // so flight keeps control while they run.
            var utilitySkill = body.skillLocator ? body.skillLocator.utility : null;
            var utilityMachine = utilitySkill ? utilitySkill.stateMachine : null;
            var utilityActivation = utilitySkill ? utilitySkill.activationState.stateType : null;
            if (utilityActivation == typeof(EntityStates.Engi.EngiMissilePainter.Paint) || utilityActivation == typeof(EntityStates.Engi.EngiWeapon.FireBubbleShield) || utilityActivation == typeof(EntityStates.Mage.Weapon.PrepWall))
            {
                utilityLane = null;
                return false;
            }
            // The utility machine is latched when it is running exactly the state its skill
            // activates. It stays owning while it is out of its main state or has a pending state.
            if (utilityMachine && utilityMachine.state != null && !utilityMachine.IsInMainState() && utilityActivation == utilityMachine.state.GetType()) utilityLane = utilityMachine;
            if (!utilityLane) return false;
            if (!utilityLane.IsInMainState() || utilityLane.HasPendingState()) return true;
            utilityLane = null; return false;
        }

        void FixedUpdate()
        {
            // If the owner has switched bodies, lost the keyboard or authority, or the body is
            // downed, the component disables itself; OnDisable then releases control.
            if (owner == null || owner.cachedBody != body || owner.inputPlayer == null || !owner.inputPlayer.controllers.hasKeyboard || !body.hasEffectiveAuthority || !body.isPlayerControlled || !DownedRescue.IsUp(body))
            {
                enabled = false;
                return;
            }
            bool free = !MovementSkillOwnsMotor();
            // Clearing main-state root motion while free stops it from adding to the flight
            // velocity.
            if (free && motor && body.rootMotionInMainState) motor.rootMotion = Vector3.zero;
            SetControl(free);
            // While yielding, steeredSpeed drops to zero so the skill-speed baseline falls back to
            // moveSpeed.
            if (!free) { steeredSpeed = 0f; return; }

            var direction = Vector3.zero;
            // While keys cannot be read, direction stays zero and the body hovers in place.
            if (CanReadKeys(owner))
            {
                var stick = body.inputBank.rawMoveData;
                var camera = owner.cameraRigController ? owner.cameraRigController.sceneCam : null;
                direction = FlightDirection(body.inputBank.aimDirection, camera ? camera.transform.right : transform.right, stick.y, stick.x);
            }
            var velocity = direction * Speed(body);
            steeredSpeed = velocity.magnitude;
            // Movement is driven through the first available path: character motor, then physics
            // motor, capsule controller, dynamic rigidbody, and finally a swept kinematic move.
            // The rigidbody motor's moveVector is set as well, without returning.
            if (motor)
            {
                motor.moveDirection = direction;
                motor.velocity = velocity;
                return;
            }
            if (rigidMotor) rigidMotor.moveVector = direction;

            if (physicsMotor != null)
            {
                physicsMotor.velocityAuthority = velocity;
                return;
            }
            if (capsule && capsule.enabled)
            {
                capsule.Move(velocity * Time.fixedDeltaTime);
                return;
            }
            if (rigid && !rigid.isKinematic)
            {
                rigid.velocity = velocity;
                return;
            }
            if (rigid && velocity.sqrMagnitude > 1e-5f)
            {
                float step = velocity.magnitude * Time.fixedDeltaTime;
                // The move stops 0.015 short of any hit, e.g. a 0.5 step with a hit at 0.3 becomes
                // 0.285.
                if (rigid.SweepTest(direction, out var hit, step, QueryTriggerInteraction.Ignore)) step = Mathf.Max(0f, hit.distance - 0.015f);
                rigid.MovePosition(rigid.position + direction * step);
            }
        }

        internal static Vector3 FlightDirection(Vector3 aim, Vector3 cameraRight, float forward, float side)
        {
            // W flies along the aim; A/D strafe across it, falling back to the camera's right when aiming straight up or down.
            aim = aim.normalized;
            // Right is horizontal and perpendicular to the aim. Clamping to length 1 keeps
            // diagonal input, such as W+D at length √2, from flying faster than straight input.
            var right = Vector3.Cross(Vector3.up, aim);
            if (right.sqrMagnitude < 1e-4f) right = Vector3.ProjectOnPlane(cameraRight, aim);
            return Vector3.ClampMagnitude(aim * forward + right.normalized * side, 1f);
        }

        void SetControl(bool on)
        {
            // Because of this guard, each increment of the motor's grant counters is matched by
            // exactly one decrement.
            if (controlling == on) return;
            controlling = on;
            if (motor)
            {
                int delta = on ? 1 : -1;
                var gravity = motor.gravityParameters; gravity.channeledAntiGravityGranterCount += delta; motor.gravityParameters = gravity;
                var flight = motor.flightParameters; flight.channeledFlightGranterCount += delta; motor.flightParameters = flight;
                // When a grounded body is freed, it is forced off the ground with a small upward
                // root-motion nudge so flight can lift it.
                if (on && motor.Motor && motor.isGrounded) { motor.Motor.ForceUnground(0.1f); motor.rootMotion += Vector3.up * 0.15f; }
            }
            else if (rigid)
            {
                if (on)
                {
                    restoreRigidGravity = rigid.useGravity;
                    if (restoreRigidGravity) rigid.useGravity = false;
                }
                else if (restoreRigidGravity) rigid.useGravity = true;
            }
        }

        void OnEnable()
        {
            if (body) body.onSkillActivatedAuthority += SkillStarted;
        }

        /// <summary>
        /// Activating the utility skill latches its state machine. Any other skill that starts on
        /// the same machine clears the latch, so the utility no longer holds control.
        /// </summary>
        void SkillStarted(GenericSkill skill)
        {
            if (!skill || !body.skillLocator) return;
            if (skill == body.skillLocator.utility)
            {
                utilityLane = skill.stateMachine;
                return;
            }
            if (utilityLane == skill.stateMachine) utilityLane = null;
        }

        /// <summary>
        /// Unsubscribes, clears the tracking state, releases the grants and drops the owner, so the
        /// next enable has to go through PollToggle again.
        /// </summary>
        void OnDisable()
        {
            if (body) body.onSkillActivatedAuthority -= SkillStarted;
            utilityLane = null;
            steeredSpeed = 0f;
            SetControl(false);
            owner = null;
        }
    }
}
