// Stand-in for UnityEngine (not Unity): Renderer, MeshFilter, MeshRenderer, SkinnedMeshRenderer, LineRenderer, TrailRenderer.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        [field: SerializeField] public bool enabled { get; set; } = true;
        [field: SerializeField] public bool forceRenderingOff { get; set; }
        [field: SerializeField] public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        [field: SerializeField] public bool receiveShadows { get; set; } = true;
        [field: SerializeField] public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        [field: SerializeField] public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        [field: SerializeField] public bool allowOcclusionWhenDynamic { get; set; } = true;
        [SerializeField] Material[] mats = Array.Empty<Material>();
        [SerializeField] MaterialPropertyBlock block;

        public Material sharedMaterial
        {
            get => mats.Length > 0 ? mats[0] : null;
            set { if (mats.Length == 0) mats = new Material[1]; mats[0] = value; }
        }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = (Material[])(value ?? Array.Empty<Material>()).Clone(); }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            block ??= new MaterialPropertyBlock();
            if (properties == null) block.Clear(); else properties.CopyTo(block);
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest) { if (block != null) block.CopyTo(dest); else dest.Clear(); }

        // World-space axis-aligned box of the drawn geometry.
        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBounds(out Transform space);
                if (space == null) return local.size == Vector3.zero ? new Bounds(transform.position, Vector3.zero) : local;
                Vector3 c = local.center, e = local.extents;
                var b = new Bounds(space.TransformPoint(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(space.TransformPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return b;
            }
        }
        public Bounds localBounds { get => LocalBounds(out _); set => SetLocalBounds(value); }
        internal virtual Bounds LocalBounds(out Transform space) { space = null; return default; }
        internal virtual void SetLocalBounds(Bounds b) { }
    }

    public sealed class MeshFilter : Component
    {
        [field: SerializeField] public Mesh sharedMesh { get; set; }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds LocalBounds(out Transform space)
        {
            var m = GetComponent<MeshFilter>()?.sharedMesh;
            space = m ? transform : null;
            return m ? m.bounds : default;
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        [field: SerializeField] public Mesh sharedMesh { get; set; }
        [field: SerializeField] public Transform rootBone { get; set; }
        [field: SerializeField] public bool updateWhenOffscreen { get; set; }
        [SerializeField] Transform[] boneList = Array.Empty<Transform>();
        [SerializeField] Bounds ownBounds;
        [SerializeField] bool hasOwnBounds;

        public Transform[] bones { get => (Transform[])boneList.Clone(); set => boneList = (Transform[])(value ?? Array.Empty<Transform>()).Clone(); }

        internal override Bounds LocalBounds(out Transform space)
        {
            space = rootBone ? rootBone : transform;
            return hasOwnBounds ? ownBounds : sharedMesh ? sharedMesh.bounds : default;
        }
        internal override void SetLocalBounds(Bounds b) { ownBounds = b; hasOwnBounds = true; }

        // Linear blend skinning of the shared mesh into 'into', in this renderer's local space.
        public void BakeMesh(Mesh into)
        {
            if (!sharedMesh) { into.Clear(); return; }
            into.CopyFrom(sharedMesh);
            // Only positions and normals are skinned below, whereas Unity's BakeMesh also applies
            // blend shape weights and skins tangents.
            Vector3[] v = sharedMesh.vertices, n = sharedMesh.normals;
            BoneWeight[] w = sharedMesh.boneWeights;
            Matrix4x4[] bind = sharedMesh.bindposes;
            if (w.Length != v.Length || bind.Length == 0 || boneList.Length == 0) return;
            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            var skin = new Matrix4x4[Math.Min(bind.Length, boneList.Length)];
            for (int i = 0; i < skin.Length; i++)
                skin[i] = boneList[i] ? toLocal * boneList[i].localToWorldMatrix * bind[i] : Matrix4x4.identity;
            var ov = new Vector3[v.Length];
            var on = new Vector3[n.Length];
            for (int i = 0; i < v.Length; i++)
            {
                BoneWeight b = w[i];
                Add(skin, b.boneIndex0, b.weight0, v, n, i, ov, on); Add(skin, b.boneIndex1, b.weight1, v, n, i, ov, on);
                Add(skin, b.boneIndex2, b.weight2, v, n, i, ov, on); Add(skin, b.boneIndex3, b.weight3, v, n, i, ov, on);
            }
            into.vertices = ov;
            if (on.Length == ov.Length) { for (int i = 0; i < on.Length; i++) on[i] = on[i].normalized; into.normals = on; }
            into.RecalculateBounds();
        }
        static void Add(Matrix4x4[] skin, int bone, float weight, Vector3[] v, Vector3[] n, int i, Vector3[] ov, Vector3[] on)
        {
            if (weight <= 0f || bone < 0 || bone >= skin.Length) return;
            ov[i] += skin[bone].MultiplyPoint3x4(v[i]) * weight;
            if (i < n.Length && n.Length == on.Length) on[i] += skin[bone].MultiplyVector(n[i]) * weight;
        }
    }

    // Shared width/colour settings of lines and trails.
    public abstract class LineLikeRenderer : Renderer
    {
        /// <summary>
        /// Unity has no shared base like this: LineRenderer and TrailRenderer derive from Renderer
        /// directly, so code that tests for this type has no Unity counterpart.
        /// </summary>
        [field: SerializeField] public AnimationCurve widthCurve { get; set; } = new(new Keyframe(0f, 1f));
        [field: SerializeField] public float widthMultiplier { get; set; } = 1f;
        [field: SerializeField] public Gradient colorGradient { get; set; } = new();
        [field: SerializeField] public int numCapVertices { get; set; }
        [field: SerializeField] public int numCornerVertices { get; set; }

        public float startWidth { get => widthCurve.Evaluate(0f) * widthMultiplier; set => SetWidth(value, endWidth); }
        public float endWidth { get => widthCurve.Evaluate(1f) * widthMultiplier; set => SetWidth(startWidth, value); }
        void SetWidth(float s, float e)
        {
            widthMultiplier = 1f;
            widthCurve = AnimationCurve.Linear(0f, s, 1f, e);
        }
        public Color startColor { get => colorGradient.Evaluate(0f); set => SetColors(value, endColor); }
        public Color endColor { get => colorGradient.Evaluate(1f); set => SetColors(startColor, value); }
        void SetColors(Color s, Color e)
        {
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(s, 0f), new GradientColorKey(e, 1f) }, new[] { new GradientAlphaKey(s.a, 0f), new GradientAlphaKey(e.a, 1f) });
            colorGradient = g;
        }
    }

    public sealed class LineRenderer : LineLikeRenderer
    {
        [field: SerializeField] public bool useWorldSpace { get; set; } = true;
        [field: SerializeField] public bool loop { get; set; }
        [SerializeField] List<Vector3> points = new() { Vector3.zero, new Vector3(0f, 0f, 1f) };

        public int positionCount
        {
            get => points.Count;
            set { while (points.Count < value) points.Add(Vector3.zero); if (points.Count > value) points.RemoveRange(value, points.Count - value); }
        }
        public void SetPosition(int index, Vector3 p) => points[index] = p;
        public Vector3 GetPosition(int index) => points[index];
        /// <summary>
        /// This stub resizes the line to the array's length, whereas Unity's SetPositions leaves
        /// positionCount unchanged and expects it to be set beforehand.
        /// </summary>
        public void SetPositions(Vector3[] ps) { positionCount = ps.Length; for (int i = 0; i < ps.Length; i++) points[i] = ps[i]; }

        internal override Bounds LocalBounds(out Transform space)
        {
            // null space: the box is already in world space
            space = useWorldSpace ? null : transform;
            if (points.Count == 0) return default;
            var b = new Bounds(points[0], Vector3.zero);
            foreach (var p in points) b.Encapsulate(p);
            return b;
        }
    }

    // Records the path its transform walks while emitting; points older than 'time' fade out.
    public sealed class TrailRenderer : LineLikeRenderer
    {
        [field: SerializeField] public float time { get; set; } = 5f;
        [field: SerializeField] public float minVertexDistance { get; set; } = 0.1f;
        [field: SerializeField] public bool emitting { get; set; } = true;
        readonly List<(Vector3 p, float t)> points = new();

        public void Clear() => points.Clear();

        void LateUpdate()
        {
            float now = Time.time;
            points.RemoveAll(x => now - x.t > time);
            if (!emitting) return;
            Vector3 p = transform.position;
            if (points.Count == 0 || (points[^1].p - p).magnitude >= minVertexDistance) points.Add((p, now));
        }
    }
}
