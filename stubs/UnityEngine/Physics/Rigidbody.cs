// Stand-in for UnityEngine (not Unity): Rigidbody (plain state; the host does no rigid-body simulation).
namespace UnityEngine
{
    public class Rigidbody : Component
    {
        public bool isKinematic, useGravity = true;
        public float mass = 1f, drag, angularDrag = 0.05f;
        public Vector3 velocity, angularVelocity;

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public void MovePosition(Vector3 target) => transform.position = target;
        public void MoveRotation(Quaternion target) => transform.rotation = target;

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            float dt = Time.fixedDeltaTime;
            velocity += mode switch
            {
                ForceMode.Impulse => force / mass,
                ForceMode.VelocityChange => force,
                ForceMode.Acceleration => force * dt,
                _ => force * dt / mass,
            };
        }

        // Sweeps this body's own (non-trigger) colliders along direction against world and default layers.
        public bool SweepTest(Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Physics.SweepBody(gameObject, direction, maxDistance, RoR2.LayerIndex.world.mask | 1, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }
    }
}
