// Stand-in for UnityEngine (not Unity): Physics queries against the colliders in the scene, plus an optional flat floor.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    [Flags] public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        internal Collider hitCollider;
        public Collider collider => hitCollider;
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2, DefaultRaycastLayers = ~IgnoreRaycastLayer, AllLayers = ~0;
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers = true;
        // Host switches: an infinite solid floor (everything below floorHeight) on floorLayer.
        public static bool floorEnabled;
        public static int floorLayer = 11;
        public static float floorHeight;
        static FloorCollider floor;

        const float MaxRange = 1e6f, Touch = 1e-4f;

        // All colliders a query may see: in the scene, enabled, active, on a layer of the mask, triggers per qti.
        static List<Collider> Candidates(int layerMask, QueryTriggerInteraction qti)
        {
            if (floorEnabled && !floor) floor = new GameObject("Floor").AddComponent<FloorCollider>();
            if (!floorEnabled && floor) { Object.DestroyImmediate(floor.gameObject); floor = null; }
            if (floor) floor.gameObject.layer = floorLayer;
            bool triggers = qti == QueryTriggerInteraction.Collide || (qti == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            var list = new List<Collider>();
            foreach (var c in Object.FindObjectsOfType<Collider>())
            {
                if (!c || !c.enabled || !c.gameObject.activeInHierarchy) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0 || (c.isTrigger && !triggers)) continue;
                list.Add(c);
            }
            return list;
        }

        // Sweeps the capsule (a, b, radius) along dir; hits sorted by distance. Starting overlaps are left out
        // unless keepStarting (then distance 0, point zero, normal -dir, as Unity's *All forms give them).
        static List<RaycastHit> Sweep(Vector3 a, Vector3 b, float radius, Vector3 dir, float maxDistance, int mask,
            QueryTriggerInteraction qti, bool keepStarting, ICollection<Collider> skip = null)
        {
            var hits = new List<RaycastHit>();
            if (dir.sqrMagnitude < 1e-12f) return hits;
            dir = dir.normalized;
            // Infinite or very long casts are cut at 1e6 units here, while Unity casts
            // Mathf.Infinity with no length limit.
            float range = float.IsInfinity(maxDistance) || maxDistance > MaxRange ? MaxRange : maxDistance;
            if (range < 0f) return hits;
            Vector3 mid = (a + b) * 0.5f;
            float half = (a - b).magnitude * 0.5f;
            foreach (var c in Candidates(mask, qti))
            {
                if (skip != null && skip.Contains(c)) continue;
                if (c.Bounding(out Vector3 bc, out float br) && SegmentPointDistance(mid, mid + dir * range, bc) > br + radius + half) continue;
                float t = 0f, f = c.SegmentDistance(a, b, out _, out _) - radius;
                if (f <= Touch)
                {
                    if (keepStarting) hits.Add(new RaycastHit { hitCollider = c, normal = -dir });
                    continue;
                }
                bool hit = false;
                // Each step moves forward by the current clearance f, so the shape is never passed
                // through; the loop gives up after 400 steps with no hit, a limit Unity's casts do
                // not have, so a long grazing cast can miss here and hit in Unity.
                for (int i = 0; i < 400; i++)
                {
                    t += f;
                    if (t > range) break;
                    float next = c.SegmentDistance(a + dir * t, b + dir * t, out _, out _) - radius;
                    if (next <= Touch) { hit = true; break; }
                    if (next >= f) break; // convex: moving away from here on
                    f = next;
                }
                if (!hit) continue;
                c.SegmentDistance(a + dir * t, b + dir * t, out _, out Vector3 point);
                float back = Mathf.Min(t, 0.01f);
                c.SegmentDistance(a + dir * (t - back), b + dir * (t - back), out Vector3 q, out Vector3 p);
                Vector3 n = q - p;
                hits.Add(new RaycastHit { hitCollider = c, distance = t, point = point, normal = n.sqrMagnitude > 1e-12f ? n.normalized : -dir });
            }
            // Hits come back nearest first; Unity promises no order for RaycastAll, SphereCastAll
            // or the NonAlloc forms, so code that sorts their results behaves the same with both.
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            return hits;
        }

        static bool First(List<RaycastHit> hits, out RaycastHit hitInfo)
        {
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        static int Fill<T>(List<T> found, T[] results)
        {
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }

        internal static float SegmentPointDistance(Vector3 a, Vector3 b, Vector3 p) => (ClosestOnSegment(a, b, p) - p).magnitude;

        internal static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float len = ab.sqrMagnitude;
            return len < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
        }

        // Raycast
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(Sweep(origin, origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Sweep(origin, origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false).ToArray();
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        // Linecast
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Linecast(start, end, out _, layerMask, queryTriggerInteraction);

        // SphereCast
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(Sweep(origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SphereCast(ray.origin, radius, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Sweep(origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();
        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SphereCastAll(ray.origin, radius, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        public static int SphereCastNonAlloc(Ray ray, float radius, RaycastHit[] results, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Sweep(ray.origin, ray.origin, radius, ray.direction, maxDistance, layerMask, queryTriggerInteraction, true), results);

        // CapsuleCast
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(Sweep(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

        // Overlaps
        static List<Collider> Overlap(Vector3 a, Vector3 b, float radius, int mask, QueryTriggerInteraction qti)
        {
            var found = new List<Collider>();
            foreach (var c in Candidates(mask, qti))
                if (c.SegmentDistance(a, b, out _, out _) <= radius) found.Add(c);
            return found;
        }
        public static Collider[] OverlapSphere(Vector3 position, float radius,
            int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlap(position, position, radius, layerMask, queryTriggerInteraction).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results,
            int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Overlap(position, position, radius, layerMask, queryTriggerInteraction), results);
        public static bool CheckSphere(Vector3 position, float radius,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlap(position, position, radius, layerMask, queryTriggerInteraction).Count > 0;
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlap(start, end, radius, layerMask, queryTriggerInteraction).Count > 0;

        // Sweep of a rigidbody's own colliders (Rigidbody.SweepTest / CharacterController.Move).
        internal static List<RaycastHit> SweepBody(GameObject owner, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction qti)
        {
            var own = new HashSet<Collider>(owner.GetComponentsInChildren<Collider>());
            var best = new List<RaycastHit>();
            foreach (var c in own)
            {
                if (c.isTrigger || !c.enabled || !c.SweepShape(out Vector3 a, out Vector3 b, out float r)) continue;
                best.AddRange(Sweep(a, b, r, direction, maxDistance, mask, qti, false, own));
            }
            best.Sort((x, y) => x.distance.CompareTo(y.distance));
            return best;
        }
    }
}
