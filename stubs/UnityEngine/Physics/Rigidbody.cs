// Stand-in for UnityEngine (not Unity): Rigidbody (plain state; the host does no rigid-body simulation).
namespace UnityEngine
{
    public class Rigidbody : Component
    {
        public bool isKinematic, useGravity = true;
        public Vector3 velocity, angularVelocity;

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public void MovePosition(Vector3 target) => transform.position = target;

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
