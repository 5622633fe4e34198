// Stand-in for UnityEngine (not Unity): Camera (perspective projection).

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        [field: SerializeField] public float fieldOfView { get; set; } = 60f;
        [field: SerializeField] public float aspect { get; set; } = 16f / 9f;

        // Set by whoever renders; null outside a render, as in Unity.
        public static Camera current { get; set; }

        // x, y in 0..1 across the view; z is the depth along the camera's forward (negative behind it).
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float half = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            if (Mathf.Abs(p.z) < 1e-6f) p.z = 1e-6f;
            return new Vector3(0.5f + 0.5f * p.x / (p.z * half * aspect), 0.5f + 0.5f * p.y / (p.z * half), p.z);
        }
    }
}
