// Stand-in for the game's RoR2 (not the game): the character motor (velocity, root motion, gravity, ground), its parameters and the plain motors.
using KinematicCharacterController;
using UnityEngine;

namespace RoR2
{
    public interface IPhysMotor
    {
        Vector3 velocityAuthority { get; set; }
    }

    public struct CharacterGravityParameters
    {
        public int environmentalAntiGravityGranterCount;
        public int antiGravityNeutralizerCount;
        public int channeledAntiGravityGranterCount;

        public bool CheckShouldUseGravity() =>
            channeledAntiGravityGranterCount <= 0 && (environmentalAntiGravityGranterCount <= 0 || antiGravityNeutralizerCount > 0);
    }

    public struct CharacterFlightParameters
    {
        public int channeledFlightGranterCount;
        public bool CheckShouldUseFlight() => channeledFlightGranterCount > 0;
    }

    // Moves last in the step, so the velocity and root motion that states and scripts set this step apply now.
    [DefaultExecutionOrder(200)]
    public class CharacterMotor : MonoBehaviour, IPhysMotor
    {
        public KinematicCharacterMotor Motor;
        public Vector3 velocity;
        public Vector3 rootMotion;
        public Vector3 moveDirection;
        public int jumpCount;
        public bool disableAirControlUntilCollision;
        public float airControl = 0.25f;
        public float acceleration = 80f;
        public float mass = 100f;
        public bool netIsGrounded;
        public Vector3 estimatedGroundNormal = Vector3.up;
        public CharacterGravityParameters gravityParameters { get; set; }
        public CharacterFlightParameters flightParameters { get; set; }
        CharacterBody body;

        // ForceUnground on the motor lifts the body off the ground at once, until this motor's next step finds ground.
        public bool isGrounded { get => grounded && (!Motor || Motor.GroundingStatus.IsStableOnGround); private set => grounded = value; }
        bool grounded;
        public bool useGravity => gravityParameters.CheckShouldUseGravity();
        public bool isFlying => flightParameters.CheckShouldUseFlight();
        public float walkSpeed => (body ? body : body = GetComponent<CharacterBody>()) ? body.moveSpeed : 7f;
        public Vector3 velocityAuthority { get => velocity; set => velocity = value; }

        void Awake()
        {
            if (!Motor) Motor = GetComponent<KinematicCharacterMotor>();
        }

        public void ApplyForce(Vector3 force, bool alwaysApply = false, bool disableAirControlUntilCollision = false)
        {
            if (isGrounded && !alwaysApply && force.y < mass * 5f) force.y = 0f;
            velocity += force / mass;
            if (velocity.y > 0f) isGrounded = false;
            this.disableAirControlUntilCollision |= disableAirControlUntilCollision;
        }

        // Distance from the transform down to the feet.
        float FootOffset()
        {
            CapsuleCollider capsule = Motor ? Motor.Capsule : GetComponent<CapsuleCollider>();
            return capsule ? capsule.height * 0.5f - capsule.center.y : 0f;
        }

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            Vector3 target = moveDirection * walkSpeed;
            float accel = acceleration * (isGrounded || isFlying ? 1f : airControl);
            if (disableAirControlUntilCollision && !isGrounded) accel = 0f;
            if (isFlying)
                velocity = Vector3.MoveTowards(velocity, target, accel * dt);
            else
            {
                Vector3 flat = Vector3.MoveTowards(new Vector3(velocity.x, 0f, velocity.z), new Vector3(target.x, 0f, target.z), accel * dt);
                float y = velocity.y;
                if (useGravity && !isGrounded) y += Physics.gravity.y * dt;
                velocity = new Vector3(flat.x, y, flat.z);
            }

            Vector3 position = transform.position;
            Vector3 next = position + velocity * dt + rootMotion;
            rootMotion = Vector3.zero;
            bool wasGrounded = isGrounded;
            isGrounded = false;
            if (velocity.y <= 0.01f && !isFlying)
            {
                float foot = FootOffset();
                float snap = wasGrounded ? 0.05f : 0f;
                float top = Mathf.Max(position.y, next.y) + 0.5f;
                float length = top - (next.y - foot) + snap;
                if (Physics.Raycast(new Vector3(next.x, top, next.z), Vector3.down, out RaycastHit hit, length, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    next.y = hit.point.y + foot;
                    velocity.y = 0f;
                    isGrounded = true;
                    estimatedGroundNormal = hit.normal;
                    if (!wasGrounded) jumpCount = 0;
                    disableAirControlUntilCollision = false;
                }
            }
            if (Motor) Motor.GroundingStatus.IsStableOnGround = grounded;
            netIsGrounded = isGrounded;
            // The body jumps straight to the new position, and only the downward ray is checked,
            // so walls and ceilings never stop it. The game's motor instead moves through the
            // kinematic character controller and collides.
            transform.position = next;
        }
    }

    public class RigidbodyMotor : MonoBehaviour, IPhysMotor
    {
        public Vector3 moveVector;
        public Vector3 rootMotion;
        public Vector3 velocity { get; set; }
        public Vector3 velocityAuthority { get => velocity; set => velocity = value; }

        void FixedUpdate()
        {
            // moveVector is ignored and the transform is moved directly. The game's RigidbodyMotor
            // drives a rigidbody with forces toward moveVector.
            transform.position += velocity * Time.fixedDeltaTime + rootMotion;
            rootMotion = Vector3.zero;
        }
    }

    public class CharacterDirection : MonoBehaviour
    {
        public Transform targetTransform;
        Vector3 facing = Vector3.forward;

        void Awake() => forward = (targetTransform ? targetTransform : transform).forward;

        // The flat facing; turning rotates the model base, as the body root does not turn.
        public Vector3 forward
        {
            get => facing;
            set
            {
                value.y = 0f;
                if (value.sqrMagnitude < 1e-6f) return;
                facing = value.normalized;
                // The facing snaps to the new direction at once. The game's CharacterDirection
                // turns toward it at a limited turn speed.
                if (targetTransform) targetTransform.rotation = Quaternion.LookRotation(facing, Vector3.up);
            }
        }
    }
}
