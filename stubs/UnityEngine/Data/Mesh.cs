// Stand-in for UnityEngine (not Unity): Mesh, BoneWeight.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    [Serializable]
    public struct BoneWeight : IEquatable<BoneWeight>
    {
        public int boneIndex0 { get; set; }
        public int boneIndex1 { get; set; }
        public int boneIndex2 { get; set; }
        public int boneIndex3 { get; set; }
        public float weight0 { get; set; }
        public float weight1 { get; set; }
        public float weight2 { get; set; }
        public float weight3 { get; set; }
        public bool Equals(BoneWeight o) => boneIndex0 == o.boneIndex0 && boneIndex1 == o.boneIndex1 && boneIndex2 == o.boneIndex2
            && boneIndex3 == o.boneIndex3 && weight0 == o.weight0 && weight1 == o.weight1 && weight2 == o.weight2 && weight3 == o.weight3;
        public override bool Equals(object o) => o is BoneWeight b && Equals(b);
        public override int GetHashCode() => HashCode.Combine(boneIndex0, boneIndex1, weight0, weight1);
    }

    public sealed class Mesh : Object
    {
        Vector3[] verts = Array.Empty<Vector3>();
        Vector3[] norms = Array.Empty<Vector3>();
        Vector4[] tans = Array.Empty<Vector4>();
        Vector2[] uv0 = Array.Empty<Vector2>(), uv1 = Array.Empty<Vector2>();
        Color[] cols = Array.Empty<Color>();
        BoneWeight[] weights = Array.Empty<BoneWeight>();
        Matrix4x4[] binds = Array.Empty<Matrix4x4>();
        List<int[]> subs = new() { Array.Empty<int>() };

        public Mesh() { }

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public bool isReadable { get; private set; } = true;
        public Bounds bounds { get; set; }
        public int vertexCount => verts.Length;

        // Arrays come back as copies, as Unity's do.
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = Copy(value); }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = Copy(value); }
        public Vector2[] uv { get => (Vector2[])uv0.Clone(); set => uv0 = Copy(value); }
        public Color[] colors { get => (Color[])cols.Clone(); set => cols = Copy(value); }
        public Color32[] colors32
        {
            get => cols.Select(c => (Color32)c).ToArray();
            set => cols = value == null ? Array.Empty<Color>() : value.Select(c => (Color)c).ToArray();
        }
        public BoneWeight[] boneWeights { get => (BoneWeight[])weights.Clone(); set => weights = Copy(value); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])binds.Clone(); set => binds = Copy(value); }
        public int[] triangles
        {
            get => subs.SelectMany(s => s).ToArray();
            // Unlike Unity, assigning triangles here does not recalculate bounds (SetTriangles
            // does) and checks neither the length nor the vertex indices.
            set { subs = new List<int[]> { Copy(value) }; }
        }
        public int subMeshCount
        {
            get => subs.Count;
            set { while (subs.Count < value) subs.Add(Array.Empty<int>()); if (subs.Count > value) subs.RemoveRange(value, subs.Count - value); }
        }
        static T[] Copy<T>(T[] a) => a == null ? Array.Empty<T>() : (T[])a.Clone();

        public void SetVertices(List<Vector3> v) => verts = v.ToArray();
        public void SetNormals(List<Vector3> v) => norms = v.ToArray();
        public void SetColors(List<Color> v) => cols = v.ToArray();
        public void SetColors(List<Color32> v) => cols = v.Select(c => (Color)c).ToArray();
        /// <summary>
        /// Only channels 0 and 1 are kept and others are dropped silently; Unity accepts UV
        /// channels 0 to 7.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> v) { if (channel == 0) uv0 = v.ToArray(); else if (channel == 1) uv1 = v.ToArray(); }
        public void SetTriangles(List<int> t, int submesh) => SetTriangles(t.ToArray(), submesh);
        public void SetTriangles(int[] t, int submesh)
        {
            if (subs.Count <= submesh) subMeshCount = submesh + 1;
            subs[submesh] = Copy(t);
            RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            Vector3 mn = verts[0], mx = verts[0];
            foreach (var v in verts) { mn = Vector3.Min(mn, v); mx = Vector3.Max(mx, v); }
            var b = new Bounds(); b.SetMinMax(mn, mx); bounds = b;
        }

        // Area-weighted face normals summed per vertex.
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            foreach (var s in subs)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    Vector3 f = Vector3.Cross(verts[s[i + 1]] - verts[s[i]], verts[s[i + 2]] - verts[s[i]]);
                    n[s[i]] += f; n[s[i + 1]] += f; n[s[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }
        /// <summary>
        /// Only clears the flag: the arrays stay readable here, where Unity refuses access to a
        /// mesh whose isReadable is false.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }

        public void Clear()
        {
            verts = Array.Empty<Vector3>(); norms = Array.Empty<Vector3>(); tans = Array.Empty<Vector4>();
            uv0 = Array.Empty<Vector2>(); uv1 = Array.Empty<Vector2>(); cols = Array.Empty<Color>();
            weights = Array.Empty<BoneWeight>(); subs = new List<int[]> { Array.Empty<int>() }; bounds = default;
        }

        internal Mesh CopyFrom(Mesh m)
        {
            verts = m.verts; norms = m.norms; tans = m.tans; uv0 = m.uv0; uv1 = m.uv1; cols = m.cols;
            weights = m.weights; binds = m.binds; subs = m.subs.ToList(); bounds = m.bounds; indexFormat = m.indexFormat;
            return this;
        }
    }
}
