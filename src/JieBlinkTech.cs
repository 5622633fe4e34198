/*
 * Computes where a character can blink to along a direction, using capsule checks against world
 * geometry. TryDestination rebuilds the motor's capsule in world space and gives up if the capsule
 * already overlaps the world. It then casts along the path, stops a small skin short of any hit,
 * and checks that the shortened end position is clear. JieBlinkVisual only forwards the endpoints
 * to SkillBlinkVisual with fixed flags.
 */
using UnityEngine;
using RoR2;

namespace RiftSurvivor
{
    internal static class JieBlink
    {
        const float Skin = 0.025f;
        internal static bool TryDestination(CharacterMotor motor, Vector3 direction, float distance, out Vector3 destination)
        {
            // Even when it returns false, destination holds the current position (or zero when
            // there is no motor).
            destination = motor ? motor.transform.position : Vector3.zero;
            if (!motor || !motor.Motor || !motor.Motor.Capsule || direction.sqrMagnitude <= 1e-4f || float.IsInfinity(direction.sqrMagnitude) || distance <= 0f || float.IsInfinity(distance)) return false;
            direction.Normalize();
            var capsule = motor.Motor.Capsule;
            var scale = capsule.transform.lossyScale;
            // The radius is scaled by the larger horizontal scale. With radius 0.5, height 2 and
            // unit scale, halfSegment is 0.5, so the hemisphere centres sit 0.5 above and below
            // the centre.
            float radial = capsule.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
            float halfSegment = Mathf.Max(0f, capsule.height * Mathf.Abs(scale.y) * 0.5f - radial);
            var center = capsule.transform.TransformPoint(capsule.center);
            var upper = center + capsule.transform.up * halfSegment;
            var lower = center - capsule.transform.up * halfSegment;
            // Shrinking the radius by Skin keeps grazing contact with walls or floors from
            // counting as an overlap.
            float safeRadius = Mathf.Max(0.01f, radial - Skin);
            if (Physics.CheckCapsule(upper, lower, safeRadius, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return false;
            // The cast reaches Skin past the requested distance. A hit then shortens the move to
            // Skin before the hit, e.g. a 10 request with a hit at 4 becomes 3.975.
            if (Physics.CapsuleCast(upper, lower, safeRadius, direction, out var hit, distance + Skin, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) distance = Mathf.Min(distance, hit.distance - Skin);
            // A move shorter than 0.05 counts as blocked.
            if (distance < 0.05f) return false;
            var motion = direction * distance;
            if (Physics.CheckCapsule(upper + motion, lower + motion, safeRadius, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return false;
            destination = destination + motion; return true;
        }
    }

    internal static class JieBlinkVisual
    {
        internal static GameObject Show(Vector3 from, Vector3 to)
            => SkillBlinkVisual.Show(from, to, true, false);
    }
}
