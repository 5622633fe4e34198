/*
 * Builds and animates a translucent celestial figure behind a character. It has a procedural mesh
 * body, line-drawn crown and robe strokes, a rotating mandala of rings and runes, and 48 swords
 * orbiting in two counter-rotating rings. The mesh and its material are static and built once, and
 * each renderer's world and overlay material sets are cached after Start builds the hierarchy.
 * Every LateUpdate checks whether the owner is a local player's body with a scene camera. If so,
 * it swaps to overlay materials that draw on top of the scene and poses itself in front of that
 * camera; otherwise it sits at its parent's origin. Alpha fades in over 0.26 s and out over the
 * last 0.42 s of JieGoldVolley.Duration, and drives the figure tint, line colours and sword scale.
 * Call Initialize before Start, or the start time falls back to Start and no owner is ever matched
 * to a local view.
 */
using RoR2;
using UnityEngine;

namespace RiftSurvivor
{
    /// <summary>
    /// Within each Unity callback phase, this runs after scripts at the default order of 0.
    /// </summary>
    [DefaultExecutionOrder(100)]
    internal sealed class JieCelestialAvatar : MonoBehaviour
    {
        /// <summary>
        /// Indices 0 to 23 form the larger gold outer ring, and 24 to 47 the smaller jade inner
        /// ring.
        /// </summary>
        readonly Transform[] orbit = new Transform[48];
        /// <summary>
        /// Reused every frame, so only the tint colour changes.
        /// </summary>
        readonly MaterialPropertyBlock fade = new MaterialPropertyBlock();
        Transform mandala;
        MeshRenderer figureRenderer;
        LineRenderer[] lines;
        /// <summary>
        /// The colours captured in Start. LateUpdate multiplies their alpha each frame, so fading
        /// never compounds.
        /// </summary>
        Color[] lineColors;
        CharacterBody owner;
        float started;
        bool initialized;
        /// <summary>
        /// Shared by all instances and built on first use by BuildImmortal.
        /// </summary>
        static Mesh immortal;
        static Material ghost;
        Renderer[] presentationRenderers;
        /// <summary>
        /// Parallel to presentationRenderers: one material array per renderer for each mode.
        /// </summary>
        Material[][] worldMaterials;
        Material[][] localMaterials;
        bool[] worldDynamicOcclusion;
        bool localPresentation;
        /// <summary>
        /// False means the next SetLocalPresentation must apply materials even if the mode flag
        /// looks unchanged.
        /// </summary>
        bool materialModeApplied;

        /// <summary>
        /// Must come before Start, or Start replaces the start time with Time.time.
        /// </summary>
        internal void Initialize(CharacterBody body, float began)
        {
            owner = body;
            started = began;
            initialized = true;
        }

        void Start()
        {
            if (!initialized) started = Time.time;
            Color accent = JieStormEffects.Gold;
            // Unity's null check means the mesh is rebuilt if it was destroyed.
            if (!immortal) BuildImmortal();

            var dharma = new GameObject("SwordImmortalDharmaBody");
            dharma.transform.SetParent(transform, false);
            dharma.transform.localScale = Vector3.one * 1.2f;
            dharma.transform.localPosition = new Vector3(0f, 0f, -1.5f);
            dharma.AddComponent<MeshFilter>().sharedMesh = immortal;
            figureRenderer = dharma.AddComponent<MeshRenderer>();
            figureRenderer.sharedMaterial = ghost;
            figureRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            figureRenderer.receiveShadows = false;

            var figure = dharma.AddComponent<RadiantGeometry>();
            figure.Ring("ImmortalCrown", accent, 1.12f, 0.055f, Quaternion.identity,
                new Vector3(0f, 9.4f, -0.1f), 64);
            figure.Ring("ImmortalCrownCore", new Color(1f, 0.94f, 0.7f, 0.7f), 0.98f, 0.024f,
                Quaternion.identity, new Vector3(0f, 9.4f, -0.1f), 64);
            // Each stroke is drawn once for side -1 and once for side 1, mirroring it across x.
            foreach (int side in new[] { -1, 1 })
            {
                figure.Stroke("RobeContour", new Color(1f, 0.78f, 0.3f, 0.65f), 0.045f, new[] {
                    new Vector3(side * 0.40f, 8.5f, 0.15f), new Vector3(side * 1.42f, 7.9f, 0.2f),
                    new Vector3(side * 1.15f, 5.3f, 0.3f), new Vector3(side * 2.45f, 0.8f, 0.1f) });
                // flowing sleeve silhouettes, never rigid armour plates
                figure.Stroke("ImmortalSleeve", accent, 0.055f, new[] {
                    new Vector3(side * 1.4f, 7.8f, 0.2f), new Vector3(side * 2.5f, 6.5f, 0.25f),
                    new Vector3(side * 3.15f, 7.7f, 0.4f)
                });
                // visible inlays and folds without a large rectangular dress
                figure.Stroke("RobeInlay", new Color(0.35f, 1f, 0.88f, 0.55f), 0.029f, new[] {
                    new Vector3(side * 0.66f, 8.05f, 0.6f), new Vector3(0f, 6.9f, 0.83f),
                    new Vector3(side * 0.55f, 3.1f, 0.99f), new Vector3(side * 1.6f, 1f, 0.7f)
                });
                figure.Stroke("RobeGoldFold", new Color(1f, 0.84f, 0.47f, 0.38f), 0.023f, new[] {
                    new Vector3(side * 0.5f, 5.3f, 0.72f), new Vector3(side * 0.94f, 2.9f, 0.94f),
                    new Vector3(side * 1.35f, 0.9f, 0.85f)
                });
                figure.Stroke("ImmortalEye", new Color(1f, 0.95f, 0.78f, 0.9f), 0.031f, new[] {
                    new Vector3(side * 0.14f, 9.44f, 0.61f), new Vector3(side * 0.36f, 9.49f, 0.57f)
                });
            }
            figure.Stroke("CrownBlade", accent, 0.04f, new[] { new Vector3(0f, 10.2f, 0f),
                new Vector3(0f, 10.75f, 0f) });

            // Its rings lie in the local XY plane, centred 5 up and 2.2 behind the root.
            mandala = new GameObject("CelestialSwordMandala").transform;
            mandala.SetParent(transform, false);
            mandala.localPosition = new Vector3(0f, 5f, -2.2f);
            var gate = mandala.gameObject.AddComponent<RadiantGeometry>();
            gate.Ring("OuterCelestialCircle", new Color(1f, 0.73f, 0.19f, 0.55f), 6.2f, 0.045f,
                Quaternion.identity, Vector3.zero, 128);
            gate.Ring("InnerCelestialCircle", new Color(1f, 0.84f, 0.4f, 0.48f), 5.85f, 0.02f,
                Quaternion.identity, Vector3.zero, 128);
            gate.Ring("JadeCelestialCircle", new Color(0.2f, 1f, 0.8f, 0.32f), 4.1f, 0.032f,
                Quaternion.identity, Vector3.zero, 96);
            // 24 runes spaced 15° apart. Each is a small chevron with its sides at radius 5.72,
            // 0.1 either way along the tangent, and its tip at 6.02.
            for (int i = 0; i < 24; i++)
            {
                float angle = i * Mathf.PI * 2f / 24f;
                var radial = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
                var tangent = new Vector3(-radial.y, radial.x, 0f);
                gate.Stroke("CelestialRune", new Color(1f, 0.8f, 0.3f, 0.72f), 0.034f, new[] {
                    radial * 5.72f - tangent * 0.1f, radial * 6.02f, radial * 5.72f + tangent * 0.1f
                });
            }
            // The swords are parented to the root, not to the mandala, so the mandala's spin does
            // not carry them. LateUpdate places them itself.
            for (int i = 0; i < orbit.Length; i++)
            {
                var instance = new GameObject("CelestialOrbitSword").transform;
                instance.SetParent(transform, false);
                bool outer = i < 24;
                instance.localScale = Vector3.one * (outer ? 1.55f : 1.15f);
                JieSwordArt.Attach(instance, outer ? accent : JieSwordArt.Jade);
                orbit[i] = instance;
            }

            // Collects every LineRenderer under the object once all geometry, including the sword
            // art, has been added.
            lines = GetComponentsInChildren<LineRenderer>();
            lineColors = new Color[lines.Length];
            for (int i = 0; i < lines.Length; i++) lineColors[i] = lines[i].startColor;
            CachePresentationMaterials();
            // Applies any mode requested before Start, when the caches did not yet exist.
            SetLocalPresentation(localPresentation);
        }

        /// <summary>
        /// Records each renderer's world materials and occlusion flag, and builds a matching
        /// overlay material for each slot.
        /// </summary>
        void CachePresentationMaterials()
        {
            presentationRenderers = GetComponentsInChildren<Renderer>(true);
            worldMaterials = new Material[presentationRenderers.Length][];
            worldDynamicOcclusion = new bool[presentationRenderers.Length];
            localMaterials = new Material[presentationRenderers.Length][];
            for (int i = 0; i < presentationRenderers.Length; i++)
            {
                // Kept so that leaving local presentation restores the renderer's own occlusion
                // setting.
                worldDynamicOcclusion[i] = presentationRenderers[i].allowOcclusionWhenDynamic;
                var originals = presentationRenderers[i].sharedMaterials;
                worldMaterials[i] = originals;
                var overlays = new Material[originals.Length];
                for (int slot = 0; slot < originals.Length; slot++)
                {
                    var original = originals[slot];
                    if (!original) continue;
                    // The static cache reuses one overlay per source material across instances,
                    // and rebuilds it if the overlay was destroyed.
                    if (!projectionMaterials.TryGetValue(original, out var overlay) || !overlay)
                    {
                        // Materials sharing ghost's shader are copied. Other materials get a
                        // Radiance material with a faint gold tint.
                        if (original.shader == ghost.shader)
                        {
                            overlay = new Material(original) { name = original.name + "LocalProjection" };
                        }
                        else
                        {
                            overlay = CombatVisuals.Radiance(original.name + "LocalProjection");
                            overlay.SetColor("_TintColor", new Color(1f, 0.78f, 0.32f, 0.16f));
                        }
                        // ZTest Always, no depth write and queue Transparent+50 (3050) make the
                        // overlay draw over scene geometry and after ordinary transparents.
                        overlay.SetFloat("_ZTest", (float)UnityEngine.Rendering.CompareFunction.Always);
                        if (overlay.HasProperty("_ZWrite")) overlay.SetFloat("_ZWrite", 0f);
                        overlay.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent + 50;
                        projectionMaterials[original] = overlay;
                    }
                    overlays[slot] = overlay;
                }
                localMaterials[i] = overlays;
            }
            // Fresh caches have not been applied yet, so the next call must not short-circuit.
            materialModeApplied = false;
        }

        internal void SetLocalPresentation(bool enabled)
        {
            // Before Start there is nothing to swap, so only the request is stored.
            if (presentationRenderers == null) { localPresentation = enabled; return; }
            // Skips the swap when the requested mode is already applied.
            if (materialModeApplied && localPresentation == enabled) return;
            localPresentation = enabled;
            var selected = enabled ? localMaterials : worldMaterials;
            for (int i = 0; i < presentationRenderers.Length; i++)
            {
                if (!presentationRenderers[i]) continue;
                presentationRenderers[i].sharedMaterials = selected[i];
                // A stationary/dynamic occlusion test can draw a precomputed
                // renderer visibility list from last frame's world camera.
                // Keep the first-person avatar independent of that list.
                presentationRenderers[i].allowOcclusionWhenDynamic = !enabled && worldDynamicOcclusion[i];
            }
            materialModeApplied = true;
        }

        void OnDisable()
        {
            // Puts the world materials and occlusion flags back when the component is disabled.
            SetLocalPresentation(false);
        }

        /// <summary>
        /// Places the avatar ahead of the camera, shifted left and down, at a distance that scales
        /// with FOV and aspect.
        /// </summary>
        internal static void LocalViewPose(Camera camera, out Vector3 position, out Quaternion rotation)
        {
            // FOV is clamped to 5–160° before taking the tangent of half of it.
            float half = Mathf.Tan(Mathf.Clamp(camera.fieldOfView, 5f, 160f)
                * 0.5f * Mathf.Deg2Rad);
            float aspect = Mathf.Max(0.1f, camera.aspect);
            // Closest projection keeping the body and both rings in the current
            // viewport, independent of FOV/aspect.
            float fit = Mathf.Max(new[] {
                12f, 15.5f / (2f * half * 0.8f), 16.5f / (half * aspect * 0.86f)
            });
            float distance = fit + 3f;
            float halfWidth = fit * half * aspect;
            var camTransform = camera.transform;
            position = camTransform.position + camTransform.forward * distance
                - camTransform.right * (8.3f + halfWidth * 0.045f) - camTransform.up * 5f;
            rotation = camTransform.rotation;
        }

        void LateUpdate()
        {
            if (!mandala) return;
            Camera localView = null;
            // The first local user whose body is the owner and who has a scene camera supplies the
            // view.
            if (owner)
                foreach (var user in LocalUserManager.readOnlyLocalUsersList)
                    if (user.cachedBody == owner && user.cameraRigController && user.cameraRigController.sceneCam) {
                        localView = user.cameraRigController.sceneCam;
                        break;
                    }
            // The Camera converts through Unity's implicit bool, so local presentation is on
            // exactly when a view was found.
            SetLocalPresentation(localView);
            if (localView)
            {
                LocalViewPose(localView, out Vector3 p, out Quaternion r);
                transform.SetPositionAndRotation(p, r);
            }
            else
            {
                // Without a local view, the avatar returns to its parent's origin and orientation.
                transform.localPosition = Vector3.zero;
                transform.localRotation = Quaternion.identity;
            }
            float age = Time.time - started;
            // At age 0.13 s, enter is SmoothStep of 0.5, which is 0.5. leave stays at 1 until 0.42
            // s before Duration and reaches 0 at Duration.
            float enter = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / 0.26f));
            float leave = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((JieGoldVolley.Duration - age) / 0.42f));
            float alpha = enter * leave;
            // A settling presence rather than a freeze-frame zoom.
            transform.localScale = Vector3.one * Mathf.Lerp(0.94f, 1.0f, alpha);
            // Set through a property block, because ghost is a shared material.
            fade.SetColor("_TintColor", new Color(1, 1, 1, alpha));
            figureRenderer.SetPropertyBlock(fade);
            for (int i = 0; i < lines.Length; i++)
            {
                var color = lineColors[i];
                color.a *= alpha;
                lines[i].startColor = lines[i].endColor = color;
            }
            float seconds = Time.time;
            // Spins 5° per second about the local z axis.
            mandala.localRotation = Quaternion.Euler(0f, 0f, seconds * 5f);
            for (int i = 0; i < orbit.Length; i++)
            {
                bool outer = i < 24;
                // Slot i%24 is spaced 15° apart. The outer ring advances 0.19 rad/s and the inner
                // ring reverses at 0.26 rad/s, at radii 6.65 and 4.6 around (0,5,-2.1).
                float baseAngle = (i % 24) * Mathf.PI * 2f / 24f
                    + seconds * (outer ? 0.19f : -0.26f);
                var radial = new Vector3(Mathf.Cos(baseAngle), Mathf.Sin(baseAngle), 0f);
                orbit[i].localPosition = new Vector3(0f, 5f, -2.1f)
                    + radial * (outer ? 6.65f : 4.6f);
                // The sword's forward points outward along the radius, with its up toward local z.
                orbit[i].localRotation = Quaternion.LookRotation(radial, Vector3.forward);
                // Alpha goes through SmoothStep again, so the swords grow in more softly than the
                // lines fade.
                orbit[i].localScale = Vector3.one * (outer ? 1.55f : 1.15f)
                    * Mathf.SmoothStep(0f, 1f, alpha);
            }
        }

        /// <summary>
        /// Builds the body as 7 elliptical rings of 41 vertices, the last duplicating the seam,
        /// joined by quads. Ellipsoids are appended to the same lists.
        /// </summary>
        static void BuildImmortal()
        {
            var vertices = new System.Collections.Generic.List<Vector3>();
            var indices = new System.Collections.Generic.List<int>();
            var colors = new System.Collections.Generic.List<Color>();
            int bodyStart = vertices.Count;
            float[] heights = { 0.55f, 1.2f, 3.1f, 5.25f, 6.35f, 7.75f, 8.2f };
            float[] widths = { 2.52f, 2.35f, 1.72f, 1.04f, 1.18f, 1.47f, 0.66f };
            float[] depths = { 0.94f, 1.0f, 0.9f, 0.64f, 0.7f, 0.68f, 0.45f };
            for (int y = 0; y < heights.Length; y++)
                for (int radial = 0; radial <= 40; radial++)
                {
                    float angle = radial * Mathf.PI * 2f / 40f;
                    // A 10-lobe ripple of 5.5% at the lowest ring that shrinks with height: at y=6
                    // it is 0.055/7.
                    float scale = 1f + 0.055f * Mathf.Cos(angle * 10f) * (1f - (float)y / heights.Length);
                    vertices.Add(new Vector3(Mathf.Cos(angle) * widths[y] * scale,
                        heights[y], Mathf.Sin(angle) * depths[y] * scale));
                    // Alpha runs from 0.045 to 0.07 and is highest at the sides along x, where
                    // |cos| is 1.
                    colors.Add(new Color(1f, 0.66f, 0.17f,
                        0.045f + 0.025f * Mathf.Pow(Mathf.Abs(Mathf.Cos(angle)), 3f)));
                }
            for (int y = 0; y < heights.Length - 1; y++)
                for (int radial = 0; radial < 40; radial++)
                {
                    // Each ring is 41 vertices apart. For y=0 and radial=0 the triangles are
                    // (0,1,41) and (1,42,41).
                    int index = bodyStart + y * 41 + radial;
                    indices.AddRange(new[] { index, index + 1, index + 41, index + 1, index + 42, index + 41 });
                }

            Ellip(new Vector3(0f, 9.4f, 0f), new Vector3(0.58f, 0.87f, 0.55f),
                Quaternion.identity, 0.105f, ref vertices, ref indices, ref colors);
            Ellip(new Vector3(0f, 10.15f, -0.1f), new Vector3(0.33f, 0.45f, 0.3f),
                Quaternion.identity, 0.09f, ref vertices, ref indices, ref colors);
            Ellip(new Vector3(0f, 8.6f, 0f), new Vector3(0.32f, 0.38f, 0.3f),
                Quaternion.identity, 0.07f, ref vertices, ref indices, ref colors);
            foreach (int side in new[] { -1, 1 })
            {
                Ellip(new Vector3(side * 1.9f, 7.2f, 0f), new Vector3(0.55f, 1.12f, 0.53f),
                    Quaternion.Euler(0f, 0f, side * 45f), 0.07f, ref vertices, ref indices, ref colors);
                Ellip(new Vector3(side * 2.75f, 7.15f, 0.1f), new Vector3(0.43f, 1f, 0.46f),
                    Quaternion.Euler(0f, 0f, -side * 24f), 0.07f, ref vertices, ref indices, ref colors);
                Ellip(new Vector3(side * 3.13f, 8.06f, 0.31f), new Vector3(0.25f, 0.37f, 0.16f),
                    Quaternion.identity, 0.11f, ref vertices, ref indices, ref colors);
                // a narrow ceremonial fingered hand
                for (int i = 0; i < 4; i++)
                    Ellip(new Vector3(side * (2.97f + i * 0.105f), 8.47f, 0.34f),
                        new Vector3(0.044f, 0.26f - i * 0.025f, 0.058f),
                        Quaternion.Euler(0f, 0f, side * (i - 1) * 6f), 0.085f,
                        ref vertices, ref indices, ref colors);
            }
            // 287 body vertices plus 17 ellipsoids of 273 give 4928 vertices, within the default
            // 16-bit index range.
            immortal = new Mesh { name = "JieSculptedCelestialDharma" };
            immortal.SetVertices(vertices);
            immortal.SetColors(colors);
            immortal.SetTriangles(indices, 0);
            immortal.RecalculateNormals();
            immortal.RecalculateBounds();
            ghost = CombatVisuals.Radiance("JieCelestialTranslucentGold");
        }

        static readonly System.Collections.Generic.Dictionary<Material, Material> projectionMaterials =
            new System.Collections.Generic.Dictionary<Material, Material>();

        /// <summary>
        /// Appends a UV sphere of 13 latitude rows by 21 longitude columns, the seam duplicated,
        /// scaled by radius, rotated and offset. Alpha runs from 55% to 100% of opacity toward the
        /// x extremes.
        /// </summary>
        static void Ellip(Vector3 center, Vector3 radius, Quaternion rotation,
            float opacity, ref System.Collections.Generic.List<Vector3> vertices,
            ref System.Collections.Generic.List<int> indices,
            ref System.Collections.Generic.List<Color> colors)
        {
            int start = vertices.Count;
            for (int y = 0; y <= 12; y++)
                for (int x = 0; x <= 20; x++)
                {
                    float v = y * Mathf.PI / 12f;
                    float u = x * Mathf.PI * 2f / 20f;
                    var p = new Vector3(Mathf.Sin(v) * Mathf.Cos(u), Mathf.Cos(v), Mathf.Sin(v) * Mathf.Sin(u));
                    vertices.Add(center + rotation * Vector3.Scale(p, radius));
                    colors.Add(new Color(1f, 0.69f, 0.22f, opacity * Mathf.Lerp(0.55f, 1f, Mathf.Abs(p.x))));
                }
            for (int y = 0; y < 12; y++)
                for (int x = 0; x < 20; x++)
                {
                    // Rows are 21 vertices apart, so each quad splits into (i, i+21, i+1) and
                    // (i+1, i+21, i+22).
                    int i = start + y * 21 + x;
                    indices.AddRange(new[] { i, i + 21, i + 1, i + 1, i + 21, i + 22 });
                }
        }
    }
}
