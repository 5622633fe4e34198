/*
 * Builds a character's skinned mesh, cloth material and portrait texture from resources embedded
 * in the assembly. The constructor reads a JSON model of joints and coloured parts, maps each
 * joint and each part to a caller-supplied bone list, and merges all parts into one mesh with
 * every part rigidly weighted to its bone. Each part's colour becomes one cell of a one-row
 * palette texture, and every vertex of that part samples the centre of its cell, so the material
 * needs no other colour texture.
 */
using UnityEngine;

namespace RiftSurvivor {
    internal sealed class FriendSkin {
        internal readonly Mesh Mesh;
        internal readonly Material Material;
        internal readonly Vector3[] Pivots;
        internal readonly Color32[] Colors;

        /// <summary>
        /// Resource names are the "RiftSurvivor." prefix, the lower-cased name, a hyphen and the
        /// suffix, so name "Ab" with suffix "model.json" looks up "RiftSurvivor.ab-model.json". A
        /// missing resource throws rather than returning null.
        /// </summary>
        private static System.IO.Stream Resource(string name, string suffix) =>
            typeof(FriendSkin).Assembly.GetManifestResourceStream("RiftSurvivor." + name.ToLowerInvariant() + "-" + suffix)
            ?? throw new System.IO.InvalidDataException("Missing " + name + " " + suffix);

        /// <summary>
        /// JsonUtility fills these by public field name, so the names must match the keys in the
        /// model JSON. Pivots and vertex data are flat float arrays read three at a time.
        /// </summary>
        [System.Serializable] private sealed class Sculpt { public Joint[] joints; public Part[] parts; }
        [System.Serializable] private sealed class Joint { public string name; public float[] pivot; }
        /// <summary>
        /// Vertices and normals are parallel xyz triples, triangles index the part's own vertices
        /// from zero, and tint needs at least three channel values.
        /// </summary>
        [System.Serializable] private sealed class Part {
            public string bone;
            public int[] tint;
            public int[] triangles;
            public float[] vertices;
            public float[] normals;
        }

        /// <summary>
        /// LoadImage takes a byte array, so the stream is copied into memory first. The 2×2 size is
        /// replaced by the image's own size, and undecodable data throws.
        /// </summary>
        internal static Texture2D Portrait(string name) {
            using (System.IO.Stream stream = Resource(name, "portrait.png"))
            using (System.IO.MemoryStream image = new System.IO.MemoryStream()) {
                stream.CopyTo(image);
                Texture2D portrait = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: false);
                portrait.name = name + "Portrait";
                portrait.wrapMode = TextureWrapMode.Clamp;
                if (!ImageConversion.LoadImage(portrait, image.ToArray()))
                    throw new System.IO.InvalidDataException("Invalid portrait for " + name);
                return portrait;
            }
        }

        /// <summary>
        /// One pixel per colour in a single row. Point filtering and clamping make a UV at a cell's
        /// centre return exactly that colour, with no blending from neighbouring cells.
        /// </summary>
        internal static Texture2D Palette(string name, Color32[] colors) {
            Texture2D palette = new Texture2D(colors.Length, 1, TextureFormat.RGBA32, mipChain: false);
            palette.name = name;
            palette.filterMode = FilterMode.Point;
            palette.wrapMode = TextureWrapMode.Clamp;
            palette.SetPixels32(colors);
            palette.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            return palette;
        }

        private static Vector3 Vector(float[] xyz, int n) => new Vector3(xyz[n], xyz[n + 1], xyz[n + 2]);

        internal FriendSkin(string name, Shader shader, string[] boneNames) {
            using (System.IO.Stream stream = Resource(name, "model.json"))
            using (System.IO.StreamReader reader = new System.IO.StreamReader(stream)) {
                Sculpt source = JsonUtility.FromJson<Sculpt>(reader.ReadToEnd());
                // One pivot slot per bone name: a bone with no joint keeps a zero pivot, an
                // unknown joint name throws, and a repeated joint overwrites the earlier pivot.
                Pivots = new Vector3[boneNames.Length];
                foreach (Joint joint in source.joints) {
                    int bone = System.Array.IndexOf(boneNames, joint.name);
                    if (bone < 0) throw new System.IO.InvalidDataException("Unknown " + name + " joint " + joint.name);
                    Pivots[bone] = Vector(joint.pivot, 0);
                }

                Colors = new Color32[source.parts.Length];
                var vertices = new System.Collections.Generic.List<Vector3>();
                var normals = new System.Collections.Generic.List<Vector3>();
                var uv = new System.Collections.Generic.List<Vector2>();
                var weights = new System.Collections.Generic.List<BoneWeight>();
                var triangles = new System.Collections.Generic.List<int>();
                for (int p = 0; p < source.parts.Length; p++) {
                    Part part = source.parts[p];
                    int bone = System.Array.IndexOf(boneNames, part.bone);
                    if (bone < 0) throw new System.IO.InvalidDataException("Unknown " + name + " joint " + part.bone);
                    // Part indices are local, so this offset shifts them past the vertices that
                    // earlier parts already added.
                    int offset = vertices.Count;
                    // Each channel is cast to byte, keeping only its low eight bits, and alpha is
                    // always opaque.
                    Colors[p] = new Color32((byte)part.tint[0], (byte)part.tint[1], (byte)part.tint[2], 255);
                    // Centre of this part's palette cell: with 4 parts, part 1 samples u = 1.5 / 4
                    // = 0.375.
                    Vector2 paletteUv = new Vector2((p + 0.5f) / Colors.Length, 0.5f);
                    for (int v = 0; v < part.vertices.Length; v += 3) {
                        vertices.Add(Vector(part.vertices, v));
                        normals.Add(Vector(part.normals, v));
                        uv.Add(paletteUv);
                        // Full weight on one bone makes each part move rigidly, with no blending
                        // between bones.
                        weights.Add(new BoneWeight { boneIndex0 = bone, weight0 = 1 });
                    }
                    foreach (int triangle in part.triangles) triangles.Add(offset + triangle);
                }

                Material = new Material(shader);
                Material.name = name + "Cloth";
                Material.mainTexture = Palette(name + "Palette", Colors);
                Texture2D telegraphCell = null;
                if (name == "Xiaohei") {
                    // Only the pistol-coloured right-hand parts carry emission.
                    Color32[] telegraph = new Color32[Colors.Length];
                    // The emission palette keeps the colour palette's cell layout, so the mesh's
                    // UVs pick the matching cell. Cells that fail the thresholds stay black.
                    for (int p = 0; p < Colors.Length; p++) {
                        Color32 tint = Colors[p];
                        bool pistol = source.parts[p].bone == "RightHand" && tint.g > 215 && tint.b > 180 && tint.r < 190;
                        telegraph[p] = pistol ? tint : new Color32(0, 0, 0, 255);
                    }
                    telegraphCell = Palette("XiaoheiPistolCell", telegraph);
                    // Each property is set only when the shader declares it, so shaders without it
                    // still work.
                    if (Material.HasProperty("_EmTex")) Material.SetTexture("_EmTex", telegraphCell);
                    if (Material.HasProperty("_EmColor")) Material.SetColor("_EmColor", Color.white);
                    if (Material.HasProperty("_EmPower")) Material.SetFloat("_EmPower", 1.15f);
                }
                if (Material.HasProperty("_Cull")) Material.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);
                if (Material.HasProperty("_Smoothness")) Material.SetFloat("_Smoothness", 0.12f);
                // The palette-coded cloth uses no normal map or specular highlights.
                if (Material.HasProperty("_NormalStrength")) Material.SetFloat("_NormalStrength", 0f);
                if (Material.HasProperty("_SpecularStrength")) Material.SetFloat("_SpecularStrength", 0f);
                // Emission power 1.15 is passed only when the emission palette was built, and 0
                // otherwise.
                CombatVisuals.ApplyReadability(Material, telegraphCell, telegraphCell ? 1.15f : 0f);

                Mesh = new Mesh();
                Mesh.name = name + "Skin";
                // 16-bit indices cannot address more than 65535 vertices, so a larger merged mesh
                // switches to 32-bit. The format is chosen before the triangles are assigned.
                Mesh.indexFormat = vertices.Count > ushort.MaxValue ? UnityEngine.Rendering.IndexFormat.UInt32
                    : UnityEngine.Rendering.IndexFormat.UInt16;
                Mesh.SetVertices(vertices);
                Mesh.SetNormals(normals);
                Mesh.SetUVs(0, uv);
                Mesh.SetTriangles(triangles, 0);
                // One bind pose per bone name, each translating by the negative pivot, so that
                // bone's vertices are placed relative to its pivot.
                Mesh.bindposes = System.Array.ConvertAll(Pivots, p => Matrix4x4.Translate(-p));
                Mesh.boneWeights = weights.ToArray();
                Mesh.RecalculateBounds();
            }
        }
    }
}
