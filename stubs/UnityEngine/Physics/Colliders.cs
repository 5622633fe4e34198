// Stand-in for UnityEngine (not Unity): colliders (capsule, box, character controller, the host floor) with exact closest points.
namespace UnityEngine
{
    public class Collider : Component
    {
        [SerializeField] bool enabledField = true;
        public bool enabled { get => enabledField; set => enabledField = value; }
        public bool isTrigger;

        // The point of the collider nearest to position; position itself when inside.
        public virtual Vector3 ClosestPoint(Vector3 position) => transform.position;

        // Distance from segment a-b to the collider: q is the segment point, p the collider point.
        // Golden-section search works because the distance to a convex shape is convex along a segment.
        internal virtual float SegmentDistance(Vector3 a, Vector3 b, out Vector3 q, out Vector3 p)
        {
            float lo = 0f, hi = 1f;
            if ((b - a).sqrMagnitude > 1e-10f)
                for (int i = 0; i < 32; i++)
                {
                    float m1 = lo + (hi - lo) * 0.382f, m2 = lo + (hi - lo) * 0.618f;
                    if (PointDistance(Vector3.Lerp(a, b, m1)) <= PointDistance(Vector3.Lerp(a, b, m2))) hi = m2; else lo = m1;
                }
            q = Vector3.Lerp(a, b, (lo + hi) * 0.5f);
            p = ClosestPoint(q);
            return (q - p).magnitude;
        }

        float PointDistance(Vector3 x) => (x - ClosestPoint(x)).magnitude;

        // A sphere holding the collider, to skip it quickly; false when unbounded.
        internal virtual bool Bounding(out Vector3 center, out float radius)
        {
            center = transform.position; radius = 0f; return true;
        }

        // The shape this collider sweeps as (segment + radius), for Rigidbody.SweepTest.
        internal virtual bool SweepShape(out Vector3 a, out Vector3 b, out float radius)
        {
            Bounding(out a, out radius); b = a; return true;
        }

        internal static float MaxAbs(float x, float y) => Mathf.Max(Mathf.Abs(x), Mathf.Abs(y));
    }

    // What capsule-shaped colliders share: the closest point, bounds and sweep of a segment with a radius.
    public abstract class CapsuleShape : Collider
    {
        internal abstract void Segment(out Vector3 a, out Vector3 b, out float r);

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Segment(out var a, out var b, out float r);
            Vector3 s = Physics.ClosestOnSegment(a, b, position), d = position - s;
            return d.magnitude <= r ? position : s + d.normalized * r;
        }

        internal override bool Bounding(out Vector3 c, out float r)
        {
            Segment(out var a, out var b, out float rad);
            c = (a + b) * 0.5f; r = (a - b).magnitude * 0.5f + rad; return true;
        }

        internal override bool SweepShape(out Vector3 a, out Vector3 b, out float r) { Segment(out a, out b, out r); return true; }
    }

    public class CapsuleCollider : CapsuleShape
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
        public int direction = 1; // 0 x, 1 y, 2 z

        internal override void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale, axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            float along = direction == 0 ? Mathf.Abs(s.x) : direction == 2 ? Mathf.Abs(s.z) : Mathf.Abs(s.y);
            r = radius * (direction == 0 ? MaxAbs(s.y, s.z) : direction == 2 ? MaxAbs(s.x, s.y) : MaxAbs(s.x, s.z));
            float half = Mathf.Max(0f, height * along * 0.5f - r);
            Vector3 c = transform.TransformPoint(center), w = transform.TransformDirection(axis) * half;
            a = c + w; b = c - w;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        Vector3 Half { get { var s = transform.lossyScale; return new Vector3(Mathf.Abs(s.x * size.x), Mathf.Abs(s.y * size.y), Mathf.Abs(s.z * size.z)) * 0.5f; } }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 c = transform.TransformPoint(center), h = Half;
            Quaternion rot = transform.rotation;
            Vector3 l = Quaternion.Inverse(rot) * (position - c);
            var clamped = new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z));
            return clamped == l ? position : c + rot * clamped;
        }

        internal override bool Bounding(out Vector3 c, out float r) { c = transform.TransformPoint(center); r = Half.magnitude; return true; }
    }

    // A capsule standing along y; Move slides the transform and stops at what it would hit.
    public class CharacterController : CapsuleShape
    {
        public Vector3 center = Vector3.up;
        public float radius = 0.5f, height = 2f, skinWidth = 0.08f;
        public bool isGrounded { get; private set; }

        internal override void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            var s = transform.lossyScale;
            r = radius * MaxAbs(s.x, s.z);
            float half = Mathf.Max(0f, height * Mathf.Abs(s.y) * 0.5f - r);
            Vector3 c = transform.TransformPoint(center);
            a = c + Vector3.up * half; b = c - Vector3.up * half;
        }

        public CollisionFlags Move(Vector3 motion)
        {
            var flags = CollisionFlags.None;
            float distance = motion.magnitude;
            if (distance > 1e-6f)
            {
                var hits = Physics.SweepBody(gameObject, motion, distance + skinWidth, RoR2.LayerIndex.world.mask | 1, QueryTriggerInteraction.Ignore);
                if (hits.Count > 0)
                {
                    distance = Mathf.Max(0f, hits[0].distance - skinWidth);
                    flags |= hits[0].normal.y > 0.7f ? CollisionFlags.Below : hits[0].normal.y < -0.7f ? CollisionFlags.Above : CollisionFlags.Sides;
                }
                // The controller stops at the first hit and drops the rest of the motion, where
                // Unity's CharacterController slides the remaining motion along the surface it
                // touched.
                transform.position += motion.normalized * distance;
            }
            if (Physics.floorEnabled)
            {
                Segment(out _, out var bottom, out float r);
                float low = bottom.y - r;
                if (low <= Physics.floorHeight + 1e-3f)
                {
                    transform.position += Vector3.up * (Physics.floorHeight - low);
                    flags |= CollisionFlags.Below;
                }
            }
            isGrounded = (flags & CollisionFlags.Below) != 0;
            return flags;
        }
    }

    // The host floor: everything at or below Physics.floorHeight.
    internal sealed class FloorCollider : Collider
    {
        public override Vector3 ClosestPoint(Vector3 position)
            => position.y <= Physics.floorHeight ? position : new Vector3(position.x, Physics.floorHeight, position.z);

        internal override float SegmentDistance(Vector3 a, Vector3 b, out Vector3 q, out Vector3 p)
        {
            q = a.y <= b.y ? a : b;
            p = ClosestPoint(q);
            return Mathf.Max(0f, q.y - Physics.floorHeight);
        }

        internal override bool Bounding(out Vector3 c, out float r) { c = default; r = 0f; return false; }
        internal override bool SweepShape(out Vector3 a, out Vector3 b, out float r) { a = b = default; r = 0f; return false; }
    }
}
