/*
 * Builds a translucent golden fist mesh on the first call and keeps it and its material in static
 * fields, so every later call reuses them. Each call adds a filter, a renderer and a
 * RadiantGeometry with four knuckle strokes to the given transform's own GameObject.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RiftSurvivor;

/// <summary>Translucent golden clenched-fist mesh with glowing knuckle outlines.</summary>
internal static class GoldenFist
{
    /// <summary>
    /// Shared by every attached fist and created only on the first Attach.
    /// </summary>
    static Mesh? mesh;
    static Material? material;

    internal static void Attach(Transform parent)
    {
        // Unity's object test also counts a destroyed mesh as missing, so the mesh is rebuilt in
        // that case.
        if (!mesh)
        {
            var vertices = new List<Vector3>(); var indices = new List<int>(); var colors = new List<Color>();
            void Box(Vector3 center, Vector3 size)
            {
                int first = vertices.Count;
                // Bits 0, 1 and 2 of i pick the sign of x, y and z, so i=5 gives (+.5,-.5,+.5)
                // scaled by size. Green steps through .64, .70 and .76 with i%3, and alpha is
                // fixed at .46.
                for (int i=0;i<8;i++) { vertices.Add(center + Vector3.Scale(size,new(((i&1)==0)?-.5f:.5f,((i&2)==0)?-.5f:.5f,((i&4)==0)?-.5f:.5f))); colors.Add(new(1,.64f+.06f*(i%3),.1f,.46f)); }
                // Two triangles per face give twelve, with indices offset from first so several
                // boxes can share one vertex list.
                foreach (int t in new[] { 0,2,3,0,3,1,4,5,7,4,7,6,0,4,6,0,6,2,1,3,7,1,7,5,2,6,7,2,7,3,0,1,5,0,5,4 }) indices.Add(first + t);
            }
            void Round(Vector3 center, Vector3 radius)
            {
                int first = vertices.Count;
                // Builds 9 latitude rows of 13 points. Column 12 repeats column 0's position, so
                // the quads close the seam without wrapping indices.
                for (int i = 0; i <= 8; i++) for (int j = 0; j <= 12; j++)
                    {
                        float u = i * Mathf.PI / 8f, v = j * Mathf.PI * 2f / 12f;
                        Vector3 s = new(Mathf.Sin(u)*Mathf.Cos(v),Mathf.Cos(u),Mathf.Sin(u)*Mathf.Sin(v));
                        vertices.Add(center + Vector3.Scale(s,radius)); colors.Add(new(1f,.7f,.14f,.32f));
                    }
                // The row stride is 13, so a, a+13, a+1 and a+14 are the four corners of one
                // latitude/longitude cell.
                for (int i=0;i<8;i++) for (int j=0;j<12;j++) { int a=first+i*13+j; indices.AddRange(new[]{a,a+13,a+1,a+1,a+13,a+14}); }
            }
            Box(new(0,-.04f,-.3f),new(.58f,.58f,.95f));
            Round(Vector3.zero,new(.6f,.44f,.5f));
            // Four fingers, each with an upper and a lower segment, sit at x = -0.42, -0.14, 0.14
            // and 0.42.
            for (int i=0;i<4;i++) { Round(new(-.42f+i*.28f,.18f,.44f),new(.16f,.25f,.26f)); Round(new(-.42f+i*.28f,-.17f,.36f),new(.145f,.16f,.19f)); }
            Round(new(.54f,-.22f,.09f),new(.22f,.24f,.34f));
            mesh = new() { name = "CuiGoldenClenchedFist" };
            mesh.SetVertices(vertices); mesh.SetColors(colors); mesh.SetTriangles(indices,0); mesh.RecalculateNormals(); mesh.RecalculateBounds();
            material = CombatVisuals.Radiance("CuiGoldenFistGhost");
        }
        parent.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = parent.gameObject.AddComponent<MeshRenderer>(); renderer.sharedMaterial = material; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        var outline = parent.gameObject.AddComponent<RadiantGeometry>();
        // Each outline is an L of three points 0.22 wide, centred on its finger (for example -0.53
        // to -0.31 around -0.42), and placed at z .66, in front of the knuckles.
        for (int i = 0; i < 4; i++)
            outline.Stroke("GoldenKnuckle", new(1f,.85f,.25f),.045f, new(-.53f+i*.28f,-.02f,.66f), new(-.53f+i*.28f,.39f,.66f), new(-.31f+i*.28f,.39f,.66f));
    }
}
