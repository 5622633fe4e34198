/*
 * Builds one procedural sword mesh on first use, dresses it with per-colour materials, and adds
 * paired glowing trails. Build puts every vertex into three triangle lists and also fills the
 * shared swatch palette and its texture, so Attach must run Build before it reads paletteColors or
 * makes the gilt fittings material from palette. Each colour gets one cached material triple whose
 * order matches the mesh's submeshes: tinted steel for the blade and inlays, untinted fittings for
 * hilt parts, and bloom for the radiant planes. Trail reuses one lazily made trail material.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace RiftSurvivor
{
    // A procedural sword: an engraved blade, gilt hilt fittings and a radiant inlay. The three
    // submeshes let the blade steel, the fittings and the bloom take separate materials.
    internal static class JieSwordArt
    {
        internal static readonly Color Jade = new Color(0.12f, 0.94f, 0.79f);
        /// <summary>
        /// One mesh shared by every sword. Build also fills palette and paletteColors, so those are
        /// set once this is.
        /// </summary>
        private static Mesh sword;
        private static Material fittings;
        /// <summary>
        /// Material triples keyed by exact colour equality, so a colour that differs in any channel
        /// gets its own entry. Every sword of one colour shares the same three material objects.
        /// </summary>
        private static readonly Dictionary<Color, Material[]> finishes = new Dictionary<Color, Material[]>();
        private static Material trailMaterial;
        private static Texture2D palette;
        private static Color32[] paletteColors;

        internal static void Attach(Transform parent, Color color)
        {
            // Must come first, because Build is what fills palette and paletteColors, which the
            // next line and the tinting below read.
            if (!sword) sword = Build();
            if (!fittings) fittings = CombatVisuals.Surface("JieSwordGiltFittings", palette,
                0.76f, null, 0f);
            if (!finishes.TryGetValue(color, out Material[] materials))
            {
                // Cloned so that tinting leaves the shared palette untouched. The fittings
                // material keeps the original swatches.
                Color32[] swatches = (Color32[])paletteColors.Clone();
                // Every entry stays transparent black except the inlay at index 4, so in the steel
                // material only inlay-coloured surfaces glow.
                Color32[] emissive = new Color32[swatches.Length];
                // Warm red hues tint the blade steel more strongly; all other colours keep a
                // light 12% tint.
                bool vermillion = color.r > 0.8f && color.g < 0.85f;
                // For pure red (1, 0, 0) the vermillion test passes and each face swatch moves 38%
                // toward red. Jade (0.12, 0.94, 0.79) fails it and moves only 12%. Swatches past
                // index 4, the hilt colours, are left unchanged.
                for (int i = 0; i < 4; i++)
                    swatches[i] = Color.Lerp(swatches[i], color, vermillion ? 0.38f : 0.12f);
                // The inlay swatch takes the colour itself, pale and glowing.
                swatches[4] = Color.Lerp(color, Color.white, 0.32f);
                // For jade this gives an emissive of about (0.23, 0.95, 0.82), nearer the pure
                // colour than the lit swatch, which is pushed 32% toward white.
                emissive[4] = Color.Lerp(color, Color.white, 0.12f);
                Material steel = CombatVisuals.Surface("JieSwordPolishedSteel", FriendSkin.Palette(
                    "JieSwordSteelFinish", swatches), 0.82f, FriendSkin.Palette(
                    "JieSwordLuminousInlay", emissive), 2.7f);
                if (steel.HasProperty("_SpecularStrength")) steel.SetFloat("_SpecularStrength", 0.55f);
                Material bloom = CombatVisuals.Radiance("JieSwordInlayBloom");
                if (bloom.HasProperty("_TintColor")) bloom.SetColor("_TintColor", color);
                // The order must match the submesh indices Build assigns: 0 for blade and inlays,
                // 1 for hilt fittings, 2 for radiant planes.
                materials = new[] { steel, fittings, bloom };
                finishes.Add(color, materials);
            }
            // Components are added on every call, so the parent must not already have a MeshFilter
            // or MeshRenderer.
            parent.gameObject.AddComponent<MeshFilter>().sharedMesh = sword;
            MeshRenderer bladeRenderer = parent.gameObject.AddComponent<MeshRenderer>();
            bladeRenderer.sharedMaterials = materials;
            bladeRenderer.shadowCastingMode = ShadowCastingMode.Off;
            bladeRenderer.receiveShadows = false;
        }

        // Two trails follow the point: a wide coloured mist and a narrower, shorter white core.
        internal static TrailRenderer[] Trail(Transform parent, Color color, float width,
            float lifetime)
        {
            if (!trailMaterial) trailMaterial = CombatVisuals.SoftRadiance("JieSwordSoftFlightTrail", true);
            // Index 0 is the mist and index 1 the white core, and callers get both back in that
            // order.
            TrailRenderer[] result = new TrailRenderer[2];
            for (int layer = 0; layer < result.Length; layer++)
            {
                GameObject host = new GameObject(layer == 0 ? "SwordMistTrail" : "SwordWhiteCoreTrail");
                host.transform.SetParent(parent, false);
                TrailRenderer trail = host.AddComponent<TrailRenderer>();
                trail.sharedMaterial = trailMaterial;
                // With width 0.5 and lifetime 0.4, the mist is 0.5 wide and lasts 0.4 s, while the
                // core is 0.1 wide and lasts 0.26 s.
                trail.time = lifetime * (layer == 0 ? 1f : 0.65f);
                trail.minVertexDistance = 0.055f;
                trail.widthMultiplier = width * (layer == 0 ? 1f : 0.2f);
                // The trail is 68% wide at the point, swells to full width just behind it, and
                // tapers to nothing at the tail.
                trail.widthCurve = new AnimationCurve(new Keyframe(0f, 0.68f), new Keyframe(0.12f, 1f), new Keyframe(1f, 0f));
                Color bright = layer == 0 ? color : Color.Lerp(color, Color.white, 0.8f);
                // Both layers fade to 0.14 alpha by mid-length and vanish at the tail. The core
                // starts far more opaque (0.86 against 0.32), and its head is 80% of the way to
                // white.
                trail.colorGradient = new Gradient
                {
                    colorKeys = new[] { new GradientColorKey(bright,0f), new GradientColorKey(color,1f) },
                    alphaKeys = new[] { new GradientAlphaKey(layer==0?0.32f:0.86f,0f),
                        new GradientAlphaKey(0.14f,0.55f), new GradientAlphaKey(0f,1f) }
                };
                trail.numCapVertices = trail.numCornerVertices = 4;
                trail.shadowCastingMode = ShadowCastingMode.Off;
                trail.receiveShadows = false;
                result[layer] = trail;
            }
            return result;
        }

        private static Mesh Build()
        {
            // A rhombic blade cross-section: two edges and a ridge on each face.
            Vector3[] Section(float z, float width, float ridge) => new[] {
                new Vector3(-width,0,z),new Vector3(0,ridge,z),new Vector3(width,0,z),new Vector3(0,-ridge,z) };
            // p, c and uv are parallel per-vertex lists that grow together in Quad and
            // BuildRadiance. t, furniture and radiance hold the indices for submeshes 0, 1 and 2.
            var p = new List<Vector3>();
            var c = new List<Color>();
            var uv = new List<Vector2>();
            // Holds distinct colours in first-use order. A vertex's uv.x holds its swatch index
            // until the remap below.
            var swatches = new List<Color32>();
            var t = new List<int>();
            var furniture = new List<int>();
            var radiance = new List<int>();
            // Blade from the hilt to the point: a wider ricasso, then one straight taper.
            var sections = new[] {
                Section(-.23f, .047f, .016f), Section(-.13f, .068f, .024f),
                Section(.39f, .043f, .018f),
                Section(.61f, .025f, .011f), Section(.79f, 0f, 0f),
            };
            var faceColors = new[]{new Color(.91f,.99f,1f),new Color(.39f,.56f,.63f),
                new Color(.66f,.82f,.88f),new Color(.96f,1f,1f)};
            // The face colours must stay at indices 0-3 and the inlay at index 4, because Attach
            // tints by those indices.
            foreach (Color swatch in faceColors) swatches.Add(swatch);
            Color inlay = new Color(.22f, .91f, .81f);
            swatches.Add(inlay);
            // Face n uses faceColors[n]. The last section has zero width, so the final segment
            // closes to the point.
            for (int face = 0; face < 4; face++)
                for (int section = 0; section < sections.Length - 1; section++)
                    Quad(t, faceColors[face], sections[section][face],
                        sections[section + 1][face], sections[section + 1][(face + 1) % 4],
                        sections[section][(face + 1) % 4]);
            // A jade inlay rib on each face of the blade, crossed by four chevron strokes.
            foreach (int side in new[] { -1, 1 })
            {
                // The rib is a five-point fan at ridge height that narrows toward z 0.58. Like
                // every inlay piece it goes into submesh 0, where the steel material's emission
                // lights it.
                Quad(t,inlay,new Vector3(-.007f,side*.025f,-.12f),new Vector3(.007f,side*.025f,-.12f),
                    new Vector3(.005f,side*.019f,.38f),new Vector3(0,side*.013f,.58f),new Vector3(-.005f,side*.019f,.38f));
                for (int stroke = 0; stroke < 4; stroke++)
                {
                    float z = .015f+stroke*.095f;
                    // y follows the falling ridge height. The strokes sit at z 0.015, 0.11, 0.205
                    // and 0.3, so the first gets y = 0.025 − 0.009 × 0.135 ≈ 0.0238 and the last
                    // about 0.0212.
                    float y = side*(.025f - .009f*(z + .12f));
                    Quad(t, inlay,new Vector3(-.016f,y,z),new Vector3(0,y+.001f*side,z+.024f),
                        new Vector3(.016f,y,z),new Vector3(0,y+.001f*side,z+.041f));
                }
            }
            // Grip: a dark core wrapped in eight garnet bands, then a gilt collar.
            var garnet = new Color(.54f, .33f, .12f);
            var gilt = new Color(.98f, .78f, .36f);
            var lapis = new Color(.045f, .12f, .14f);
            // Every Prism goes into the furniture submesh. On first use the swatches gain index 5
            // for lapis, 6 for garnet and 7 for gilt, making eight in all.
            Prism(-.59f, -.29f, .024f, .029f, lapis);
            for (int band = 0; band < 8; band++)
            {
                // The bands run from z −0.572 to −0.334 in steps of 0.034, and each is 0.006 long.
                float z = -.572f + band*.034f;
                Prism(z, z + .006f, .028f, .028f, garnet);
            }
            Prism(-.325f, -.215f, .035f, .037f, gilt);
            // Pommel, then two curved guard horns with small jade inlays on both faces.
            Prism(-.685f, -.635f, .005f, .049f, gilt);
            Prism(-.635f, -.59f, .049f, .024f, garnet);
            foreach (int side in new[] { -1, 1 })
            {
                Vector2[] outline = { new Vector2(0, -.225f), new Vector2(.080f, -.210f),
                    new Vector2(.165f, -.135f), new Vector2(.185f, -.150f),
                    new Vector2(.152f, -.244f), new Vector2(.055f, -.285f), new Vector2(0, -.285f) };
                // The outline is mirrored in x by side and extruded into two plates 0.05 apart.
                Vector3[] outer = new Vector3[outline.Length], inner = new Vector3[outline.Length];
                for (int point = 0; point < outline.Length; point++)
                {
                    Vector2 vertex = outline[point];
                    outer[point] = new Vector3(side * vertex.x, .025f, vertex.y);
                    inner[point] = new Vector3(side * vertex.x, -.025f, vertex.y);
                }
                // Each plate fans from outline point 0, which lies on the centre line.
                Quad(furniture, gilt, outer); Quad(furniture, gilt, inner);
                for (int edge = 0; edge < outer.Length; edge++)
                {
                    // The index wraps so that the last wall closes back to the first point.
                    int next = (edge + 1) % outer.Length;
                    Quad(furniture, garnet, outer[edge], inner[edge], inner[next], outer[next]);
                }
                // These inlays sit at y ±0.027, just outside the plates at ±0.025, and go into
                // submesh 0 rather than furniture so that they glow.
                foreach (int lobe in new[] { -1, 1 })
                    Quad(t, inlay, new Vector3(side * .064f, lobe * .027f, -.244f),
                        new Vector3(side * .090f, lobe * .027f, -.231f),
                        new Vector3(side * .131f, lobe * .027f, -.203f),
                        new Vector3(side * .105f, lobe * .027f, -.244f));
            }
            // Four radiant planes around the blade form the bloom submesh.
            BuildRadiance(Quaternion.identity);
            // Turning the plane about the blade axis by 0, 180, 90 and 270 degrees puts one above,
            // one below and one on each side.
            BuildRadiance(Quaternion.Euler(0f, 0f, 180f));
            BuildRadiance(Quaternion.Euler(0f, 0f, 90f));
            BuildRadiance(Quaternion.Euler(0f, 0f, 270f));
            var mesh = new Mesh { name = "JieCelestialForgedSword", subMeshCount = 3 };
            mesh.SetVertices(p);
            mesh.SetColors(c);
            // The remap needs the final swatch count, so it runs after every vertex exists. Index
            // i becomes (i + 0.5) / N, so inlay index 4 of 8 gives 0.5625, the centre of the fifth
            // of eight equal columns.
            for (int vertex = 0; vertex < uv.Count; vertex++)
                uv[vertex] = new Vector2((uv[vertex].x + .5f) / swatches.Count, .5f);
            mesh.SetUVs(0, uv);
            paletteColors = swatches.ToArray();
            palette = FriendSkin.Palette("JieSwordMetalPalette", paletteColors);
            mesh.SetTriangles(t, 0);
            mesh.SetTriangles(furniture, 1);
            mesh.SetTriangles(radiance, 2);
            // Quad gives each polygon its own vertices, so the recalculated normals stay faceted
            // instead of smoothing across edges.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;

            void Quad(List<int> triangles, Color tint, params Vector3[] vertices)
            {
                // IndexOf converts tint to Color32, so swatches match by their 8-bit channels. The
                // fan below makes n − 2 triangles from the first vertex, so vertices must be
                // listed in order around the outline.
                int i = p.Count, swatch = swatches.IndexOf(tint);
                if (swatch < 0) { swatch = swatches.Count; swatches.Add(tint); }
                foreach (var v in vertices) { p.Add(v); c.Add(tint); uv.Add(new Vector2(swatch, .5f)); }
                for (int v = 1; v + 1 < vertices.Length; v++)
                { triangles.Add(i); triangles.Add(i + v); triangles.Add(i + v + 1); }
            }

            void Prism(float z0,float z1,float r0,float r1,Color tint)
            {
                // There are twelve segments, each a side quad plus one triangle in each end cap
                // fanned to the axis. P(12, …) lands back on P(0, …), so the ring closes.
                for (int a=0;a<12;a++)
                {
                    Quad(furniture,tint,P(a,z0,r0),P(a+1,z0,r0),P(a+1,z1,r1),P(a,z1,r1));
                    Quad(furniture,tint,P(a,z0,r0),new Vector3(0,0,z0),P(a+1,z0,r0));
                    Quad(furniture,tint,P(a+1,z1,r1),new Vector3(0,0,z1),P(a,z1,r1));
                }
            }

            // Gives point i of a 12-gon of radius r at depth z, with points 30° apart.
            Vector3 P(int i,float z,float r)
                => new Vector3(Mathf.Cos(i*2f*Mathf.PI/12)*r,Mathf.Sin(i*2f*Mathf.PI/12)*r,z);

            void BuildRadiance(Quaternion rotation)
            {
                int b = p.Count;
                float[] x = { -.055f,-.009f,.009f,.055f };
                // The outer columns and the whole last row, which sits at z 0.7 squeezed to 12%
                // width, have zero alpha. Each plane therefore glows along its centre strip and
                // fades at the sides and toward the point.
                float[] alpha = { 0,.42f,.42f,0 };
                for (int a=0;a<3;a++) for (int i=0;i<4;i++)
                {
                    float z=a==0?-.13f:a==1?.35f:.7f;
                    p.Add(rotation*new Vector3(x[i]*(a==2?.12f:1f),.029f,z));
                    c.Add(new Color(1,1,1,alpha[i]*(a==2?0:1))); uv.Add(new Vector2(0,.5f));
                }
                for (int e=0;e<2;e++) for (int s=0;s<3;s++)
                {
                    // For row e and column s, the quad joins i and i+1 to i+4 and i+5 in the next
                    // row, giving six quads per plane.
                    int i=b+e*4+s;
                    radiance.AddRange(new[]{i,i+4,i+1,i+1,i+4,i+5});
                }
            }
        }
    }
}
