/*
 * Builds and attaches low-poly furniture models out of bevelled boxes, handing chairs and sofas to
 * WeiFurnitureArt. On the first request for a kind, Attach collects geometry into a MeshData
 * buffer through repeated Box calls, turns it into a Mesh, and stores that mesh and a palette
 * material in two static dictionaries keyed by kind. Later requests for the same kind reuse the
 * cached pair. Box breaks each box into faces, edge bevels and corner caps, and passes each piece
 * to Quad, which makes its winding consistent and appends vertices, colours and fan triangles.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RiftSurvivor
{
    internal static class ExtendedFurnitureArt
    {
        internal static void Attach(Transform root, FurnitureKind kind)
        {
            // Chair and Sofa are passed to WeiFurnitureArt with a flag for Sofa, and nothing is
            // cached here for them.
            if (kind == FurnitureKind.Chair || kind == FurnitureKind.Sofa)
            {
                WeiFurnitureArt.Attach(root, kind == FurnitureKind.Sofa);
                return;
            }
            // On a cache miss the geometry for this kind is built once; every later root of the
            // same kind shares the same Mesh and Material objects.
            if (!meshes.TryGetValue(kind, out var mesh))
            {
                // Vertices and colours are added together and stay parallel, one colour per
                // vertex; tris holds indices into v.
                var parts = new MeshData { v = new List<Vector3>(), tris = new List<int>(), colors = new List<Color>() };
                var woodLight = new Color(0.52f, 0.31f, 0.15f); var wood = new Color(0.18f, 0.13f, 0.11f); var white = new Color(0.80f, 0.87f, 0.91f);
                if (kind == FurnitureKind.Table)
                {
                    // Table: a thick top, a thinner lighter inlay just above it, four legs and an
                    // apron under the top.
                    Box(ref parts, new Vector3(0, 0.40f, 0), new Vector3(1.65f, 0.16f, 1.05f), woodLight, tilt: 0);
                    Box(ref parts, new Vector3(0, 0.49f, 0), new Vector3(1.52f, 0.025f, 0.92f), new Color(0.72f, 0.52f, 0.28f), 0.025f);
                    // The side/end loops place the four legs at the corners (±0.65, ±0.36) in the
                    // horizontal plane.
                    foreach (int side in new[] { -1, 1 })
                        foreach (int end in new[] { -1, 1 })
                            Box(ref parts, new Vector3(side * 0.65f, -0.06f, end * 0.36f), new Vector3(0.12f, 0.88f, 0.12f), wood);
                    Box(ref parts, new Vector3(0f, 0.28f, 0f), new Vector3(1.4f, 0.15f, 0.82f), wood);
                }
                else if (kind == FurnitureKind.Fridge)
                {
                    Box(ref parts, Vector3.zero, new Vector3(0.85f, 1.7f, 0.75f), white);
                    Box(ref parts, new Vector3(0, 0.52f, 0.39f), new Vector3(0.79f, 0.58f, 0.07f), new Color(0.65f, 0.77f, 0.82f));
                    Box(ref parts, new Vector3(0, -0.31f, 0.39f), new Vector3(0.79f, 1.02f, 0.07f), white);
                    Box(ref parts, new Vector3(0.28f, 0.50f, 0.46f), new Vector3(0.045f, 0.28f, 0.05f), wood);
                    Box(ref parts, new Vector3(0.28f, -0.17f, 0.46f), new Vector3(0.045f, 0.42f, 0.05f), wood);
                    Box(ref parts, new Vector3(-0.16f, 0.55f, 0.435f), new Vector3(0.19f, 0.12f, 0.015f), new Color(0.15f, 0.70f, 1.0f));
                    // Seven thin slats on the back face, evenly spaced 0.16 apart from y = -0.45
                    // up to y = 0.51, with a very small bevel.
                    for (int i = 0; i < 7; i++) Box(ref parts, new Vector3(0, -0.45f + i * 0.16f, -0.39f), new Vector3(0.65f, 0.045f, 0.025f), wood, 0.006f);
                    Box(ref parts, new Vector3(0, 0.70f, -0.40f), new Vector3(0.3f, 0.08f, 0.025f), new Color(0.2f, 0.8f, 1.0f), 0.006f);
                }
                else if (kind == FurnitureKind.Lamp)
                {
                    Box(ref parts, new Vector3(0, -0.85f, 0), new Vector3(0.58f, 0.10f, 0.58f), wood);
                    Box(ref parts, new Vector3(0, -0.14f, 0), new Vector3(0.065f, 1.4f, 0.065f), new Color(0.8f, 0.66f, 0.3f));
                    Box(ref parts, new Vector3(0, 0.64f, 0), new Vector3(0.64f, 0.48f, 0.64f), new Color(0.97f, 0.82f, 0.48f));
                    Box(ref parts, new Vector3(0, 0.90f, 0), new Vector3(0.12f, 0.06f, 0.12f), wood);
                }
                else
                {
                    // Any kind that is not Table, Fridge or Lamp falls through to this tall
                    // cabinet body with paired front and back panels.
                    Box(ref parts, Vector3.zero, new Vector3(1.2f, 1.9f, 0.65f), wood);
                    foreach (int side in new[] { -1, 1 })
                    {
                        Box(ref parts, new Vector3(side * 0.29f, 0, 0.35f), new Vector3(0.55f, 1.74f, 0.08f), woodLight);
                        Box(ref parts, new Vector3(side * 0.08f, 0.05f, 0.415f), new Vector3(0.04f, 0.24f, 0.05f), new Color(1f, 0.81f, 0.35f));
                        Box(ref parts, new Vector3(side * 0.29f, 0.03f, 0.4f), new Vector3(0.44f, 1.44f, 0.02f), new Color(0.62f, 0.4f, 0.21f));
                    }
                    Box(ref parts, new Vector3(0, 0.91f, 0), new Vector3(1.32f, 0.13f, 0.75f), woodLight);
                    foreach (int side in new[] { -1, 1 })
                    {
                        Box(ref parts, new Vector3(side * 0.29f, 0, -0.34f), new Vector3(0.5f, 1.7f, 0.045f), woodLight);
                    }
                    Box(ref parts, new Vector3(0f, -0.85f, -0.37f), new Vector3(1.1f, 0.07f, 0.04f), new Color(0.8f, 0.62f, 0.28f));
                }
                mesh = new Mesh { name = "Wei" + kind.ToString() };
                // SetTriangles comes after SetVertices because Unity checks triangle indices
                // against the current vertex count; the colour list has the same length as the
                // vertex list.
                mesh.SetVertices(parts.v); mesh.SetColors(parts.colors); mesh.SetTriangles(parts.tris, 0);
                mesh.RecalculateNormals(); mesh.RecalculateBounds();
                // The mesh and its material are added together, and the materials[kind] lookup
                // below depends on that.
                meshes.Add(kind, mesh);
                materials.Add(kind, CombatVisuals.PaletteSurface(mesh, "Wei" + kind.ToString() + "Finish", 0.3f));
            }
            root.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = root.gameObject.AddComponent<MeshRenderer>(); r.sharedMaterial = materials[kind];
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        }
        static readonly Dictionary<FurnitureKind, Mesh> meshes = new Dictionary<FurnitureKind, Mesh>();
        static readonly Dictionary<FurnitureKind, Material> materials = new Dictionary<FurnitureKind, Material>();
        struct MeshData { public List<Vector3> v; public List<Color> colors; public List<int> tris; }
        struct BoxFrame { public Color color; public Vector3 center; public Quaternion rotation; }
        /// <summary>
        /// The bevel is capped at 38% of the smallest half-extent, so thin parts stay valid; for a
        /// 0.12-wide leg, half is 0.06 and b = min(0.025, 0.0228) = 0.0228. Each box produces 6
        /// face quads, 12 edge quads and 8 corner triangles, which is 96 unshared vertices, so
        /// recalculated normals stay flat per facet.
        /// </summary>
        static void Box(ref MeshData data, Vector3 center, Vector3 size, Color color, float bevel = 0.025f, float tilt = 0f)
        {
            var frame = new BoxFrame { color = color, center = center };
            Vector3 half = size * 0.5f; float b = Mathf.Min(bevel, half.x * 0.38f, half.y * 0.38f, half.z * 0.38f);
            // Tilt rotates the box about its own X axis; Quad applies the rotation to each point
            // before offsetting by the centre.
            frame.rotation = Quaternion.Euler(tilt, 0, 0);
            for (int axis = 0; axis < 3; axis++)
            {
                // a and c are the two other axes in cyclic order; each face lies on the plane
                // ±half[axis] and is inset by b along a and c.
                int a = (axis + 1) % 3, c = (axis + 2) % 3;
                foreach (int sign in new[] { -1, 1 })
                {
                    Vector3 face = Axis(axis, half[axis] * sign), u = Axis(a, half[a] - b), v = Axis(c, half[c] - b);
                    Quad(new Vector3[] { face - u - v, face + u - v, face + u + v, face - u + v }, ref data, ref frame);
                }
            }
            // For each axis, this pass fills the four bevel strips that run parallel to it. Each
            // strip joins the inset edge of the face on axis a to the inset edge of the face on
            // axis c.
            for (int axis = 0; axis < 3; axis++)
            {
                int a = (axis + 1) % 3, c = (axis + 2) % 3;
                foreach (int normal in new[] { -1, 1 }) foreach (int along in new[] { -1, 1 })
                {
                    Vector3 edge = Axis(a, half[a] * normal) + Axis(c, (half[c] - b) * along), other = Axis(a, (half[a] - b) * normal) + Axis(c, half[c] * along), u = Axis(axis, half[axis] - b);
                    Quad(new Vector3[] { edge - u, other - u, other + u, edge + u }, ref data, ref frame);
                }
            }
            // One corner triangle per octant connects the three bevel strips that meet at that
            // corner.
            foreach (int x in new[] { -1, 1 }) foreach (int y in new[] { -1, 1 }) foreach (int z in new[] { -1, 1 })
            {
                Vector3 cap = Vector3.Scale(half - Vector3.one * b, new Vector3(x, y, z));
                Quad(new Vector3[] { cap + Axis(0, x * b), cap + Axis(1, y * b), cap + Axis(2, z * b) }, ref data, ref frame);
            }
        }

        internal static Vector3 Axis(int axis, float value) { Vector3 v = Vector3.zero; v[axis] = value; return v; }
        /// <summary>
        /// Points are relative to the box centre, so the box is convex around the origin. If the
        /// cross-product normal points toward the origin (negative dot with the centroid), the
        /// order is reversed so every piece faces outward. Triangulation is a fan from the first
        /// point: 4 points give (0,1,2) and (0,2,3), 3 points give one triangle.
        /// </summary>
        static void Quad(Vector3[] points, ref MeshData data, ref BoxFrame frame)
        {
            Vector3 normal = Vector3.Cross(points[1] - points[0], points[2] - points[0]), centroid = Vector3.zero;
            foreach (var point in points) centroid += point / points.Length;
            if (Vector3.Dot(normal.normalized, centroid) < 0) Array.Reverse(points);
            // Storing the colour as Color32 quantises it to 8 bits per channel before it goes back
            // into the Color list.
            int start = data.v.Count; Color32 color = frame.color;
            foreach (var point in points) { data.v.Add(frame.center + frame.rotation * point); data.colors.Add(color); }
            for (int i = 1; i + 1 < points.Length; i++) { data.tris.Add(start); data.tris.Add(start + i); data.tris.Add(start + i + 1); }
        }
    }
}
