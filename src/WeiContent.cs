/*
 * Registers the WeiGe survivor by cloning the Commando body and master, giving the body its
 * tokens, stats, components, extra state machines and four skills, and supplies procedural art for
 * it: a falling dinner-table effect, bevelled chair and sofa meshes, trails and selection frames.
 * Register first registers the helper systems, then builds the body, adds the Select and Carry
 * state machines before assigning the skills that run on them, and registers the survivor last.
 * Meshes and materials are built on first use and kept in static fields, so all instances share
 * one copy.
 */
using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace RiftSurvivor
{
    internal static class WeiContent
    {
        internal static void Register()
        {
            WeiLanguage.Register();
            WeiVitals.Register();
            WeiCombat.Register();
            WeiPortal.Register();
            WeiBanquet.Register();
            // The clone inherits every component of the Commando body, including the SkillLocator
            // whose four slots are filled below.
            var body = PrefabAPI.InstantiateClone(SurvivorContent.LoadPrefab("CommandoBody"), "WeiGeBody");
            var b = body.GetComponent<CharacterBody>();
            b.baseNameToken = "WEIGE_NAME"; b.subtitleNameToken = "WEIGE_SUBTITLE";
            b.bodyColor = new Color32(104, 196, 252, 255); b.portraitIcon = WeiModel.Portrait;
            SurvivorContent.ConfigureRangedStats(b, 120f, 36f, 7f);
            body.AddComponent<WeiVitals>();
            WeiCombat.Install(body);
            WeiPortal.Install(body);
            // Secondary runs on Carry, special on Select and utility on Slide, so those skills get
            // state machines apart from the primary's Weapon machine.
            SurvivorSkills.AddIdleMachine(body, "Select", true);
            SurvivorSkills.AddIdleMachine(body, "Carry", true);
            var skills = body.GetComponent<SkillLocator>();
            skills.passiveSkill = new SkillLocator.PassiveSkill { enabled = true, icon = GymIcons.Get("wei-steps"),
                skillNameToken = "WEIGE_STEPS_NAME", skillDescriptionToken = "WEIGE_STEPS_DESC" };
            // The primary is the only skill with zero cooldown, so Add makes it holdable and gives
            // it InterruptPriority.Any; it keeps its custom WeiDeliverySkillDef type.
            Add<WeiDelivery>(skills.primary, "DELIVERY", "wei-delivery", "Weapon", 0f,
                ScriptableObject.CreateInstance<WeiDeliverySkillDef>());
            Add<WeiCut>(skills.secondary, "CUT", "wei-cut", "Carry", 5f);
            // WeiPaste is registered as an entity state but is assigned to no skill slot here.
            SurvivorSkills.Register<WeiPaste>();
            Add<WeiPortalCast>(skills.utility, "PORTAL", "wei-portal", "Slide", 7f);
            Add<WeiSelectAll>(skills.special, "SELECT", "wei-select", "Select", 18f);
            WeiModel.Install(body);
            var master = PrefabAPI.InstantiateClone(SurvivorContent.LoadPrefab("CommandoMonsterMaster"), "WeiGeMonsterMaster");
            // The display model is built by the same WeiModel.Install that dresses the body.
            var display = SurvivorDisplay.Create("WeiGeDisplay", WeiModel.Install);
            SurvivorContent.RegisterRangedSurvivor("WeiGe", "WEIGE", 103f, b, master, display);
        }

        /// <summary>
        /// Fills one skill slot with a single-charge def running state T on the named machine; when
        /// skill is null a plain SkillDef is created, otherwise the passed instance is configured
        /// in place.
        /// </summary>
        private static void Add<T>(GenericSkill slot, string token, string icon, string machine, float cooldown, SkillDef skill = null)
            where T : EntityState, new()
        {
            // Unity's object truth test, so a null or destroyed def is replaced.
            if (!skill) skill = ScriptableObject.CreateInstance<SkillDef>();
            skill.baseMaxStock = skill.requiredStock = skill.rechargeStock = 1; skill.stockToConsume = 0;
            skill.baseRechargeInterval = cooldown; skill.fullRestockOnAssign = true;
            skill.beginSkillCooldownOnSkillEnd = false; skill.resetCooldownTimerOnUse = false;
            // Results per skill: DELIVERY is combat and keeps sprint; PORTAL is not combat and
            // keeps sprint; CUT and SELECT are combat and cancel sprint. Any positive cooldown
            // makes a skill press-only.
            skill.mustKeyPress = cooldown > 0f; skill.isCombatSkill = token != "PORTAL"; skill.cancelSprintingOnActivation = skill.isCombatSkill && token != "DELIVERY";
            // Register<T>() supplies the state to run; zero cooldown gives InterruptPriority.Any,
            // any other cooldown gives InterruptPriority.Skill.
            SurvivorSkills.Assign(slot, skill, "WeiGe" + token, "WEIGE_" + token, icon, machine, SurvivorSkills.Register<T>(), cooldown == 0f ? InterruptPriority.Any : InterruptPriority.Skill);
        }
    }

    /// <summary>
    /// Effect that drops a table set for four through a glowing rectangular door at height 7, sends
    /// out an expanding ring when it lands, then shrinks the table away and destroys itself after
    /// 1.05 seconds.
    /// </summary>
    internal sealed class WeiDinnerTable : MonoBehaviour
    {
        /// <summary>
        /// Built once by the first instance and shared by all later ones.
        /// </summary>
        private static Mesh tableMesh;
        private static Material paint;
        private Transform table;
        private LineRenderer door, shock;
        /// <summary>
        /// Seconds since the effect started, advanced in Update and read by Animate.
        /// </summary>
        private float age;

        private void Start()
        {
            // Requires an EffectComponent on the same object; the effect sits at the origin given
            // by its effect data.
            transform.position = GetComponent<EffectComponent>().effectData.origin;
            if (!tableMesh) tableMesh = BuildTable();
            if (!paint) paint = CombatVisuals.PaletteSurface(tableMesh, "WeiDinnerFinish", 0.26f);
            table = new GameObject("FourPlaceSettings").transform; table.SetParent(transform, false);
            table.gameObject.AddComponent<MeshFilter>().sharedMesh = tableMesh;
            var r = table.gameObject.AddComponent<MeshRenderer>();
            r.sharedMaterial = paint; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            door = JieStormEffects.Line(transform, 0.1f); door.startColor = door.endColor = new Color(0.25f, 0.83f, 1f);
            // A 5.2 by 3.4 loop at height 7, the same height the table falls from.
            door.loop = true; door.positionCount = 4; door.SetPositions(new[] { new Vector3(-2.6f, 7f, -1.7f), new Vector3(2.6f, 7f, -1.7f), new Vector3(2.6f, 7f, 1.7f), new Vector3(-2.6f, 7f, 1.7f) });
            // Sixty points on a unit circle just above the ground; Animate grows the ring by
            // scaling its transform.
            shock = JieStormEffects.Line(transform, 0.14f); shock.loop = true; shock.positionCount = 60;
            for (int i = 0; i < shock.positionCount; i++)
            {
                float a = Mathf.PI * 2f * i / shock.positionCount;
                shock.SetPosition(i, new Vector3(Mathf.Cos(a), 0.03f, Mathf.Sin(a)));
            }
            // Posing once here means the first rendered frame already shows the table at the door
            // and not at the origin.
            Animate();
        }

        private void Update()
        {
            age += Time.deltaTime;
            if (table) Animate();
            // The lifetime is fixed and does not scale with WeiBanquet.FallTime.
            if (age > 1.05f) Destroy(gameObject);
        }

        private void Animate()
        {
            // The value is drop progress from 0 to 1.
            float drop = Mathf.Clamp01(age / WeiBanquet.FallTime);
            // Quadratic ease-in from 7 to 0: at drop 0.5 the height is 7 × 0.75 = 5.25, and it
            // reaches the ground at drop 1.
            table.localPosition = Vector3.up * 7f * (1f - drop * drop);
            // Yaw eases from -10° to 0° and roll from 12° to 0°, so the table settles flat as it
            // lands.
            table.localRotation = Quaternion.Euler(0f, -10f + 10f * drop, (1f - drop) * 12f);
            door.enabled = drop < 1f;
            // Time since landing; zero for the whole fall.
            float shockTime = Mathf.Max(0f, age - WeiBanquet.FallTime);
            shock.enabled = shockTime > 0f && shockTime < 0.33f;
            // Ease-out growth from scale 0.1 to 8 over 0.33 seconds: at pulse 0.5 the factor is
            // 0.75, giving 0.1 + 7.9 × 0.75 ≈ 6.03.
            float pulse = Mathf.Clamp01(shockTime / 0.33f); shock.transform.localScale = Vector3.one * Mathf.Lerp(0.1f, 8f, 1f - (1f - pulse) * (1f - pulse));
            shock.startColor = shock.endColor = new Color(0.35f, 0.85f, 1f, (1f - pulse) * (1f - pulse));
            // Door stays opaque until drop 0.6, then fades out smoothly by the landing.
            var c = new Color(0.25f, 0.83f, 1f, 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.6f, 1f, drop)));
            // Table scale holds at 1 until 0.42 seconds after landing, then shrinks linearly to 0
            // over the next 0.25 seconds.
            door.startColor = door.endColor = c; table.localScale = Vector3.one * (1f - Mathf.Clamp01((shockTime - 0.42f) / 0.25f));
        }

        /// <summary>
        /// Builds the vertex-coloured table mesh; no vertices are shared between faces, so
        /// RecalculateNormals gives flat shading.
        /// </summary>
        private static Mesh BuildTable()
        {
            var vertices = new System.Collections.Generic.List<Vector3>();
            var indices = new System.Collections.Generic.List<int>();
            var colors = new System.Collections.Generic.List<Color32>();
            var cedar = new Color32(145, 78, 53, 255);
            var cedarDark = new Color32(88, 50, 41, 255);
            var crimson = new Color32(185, 66, 48, 255);
            var jade = new Color32(113, 162, 177, 255);
            var rice = new Color32(251, 241, 203, 255);
            void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color32 color)
            {
                // Two triangles per quad, (a,b,c) and (a,c,d), so the four points must be given in
                // winding order.
                int i = vertices.Count; vertices.Add(a); vertices.Add(b); vertices.Add(c); vertices.Add(d);
                for (int j = 0; j < 4; j++) colors.Add(color);
                indices.Add(i); indices.Add(i + 1); indices.Add(i + 2); indices.Add(i); indices.Add(i + 2); indices.Add(i + 3);
            }
            void Cap(Vector3 a, Vector3 b, Vector3 c)
            {
                int i = vertices.Count; vertices.Add(a); vertices.Add(b); vertices.Add(c);
                colors.Add(rice); colors.Add(rice); colors.Add(rice); indices.Add(i); indices.Add(i + 1); indices.Add(i + 2);
            }
            void Box(Vector3 center, Vector3 extent, Color32 top, Color32 edge)
            {
                var p = new Vector3[8];
                // Corner index bits pick the sign per axis: bit 0 for x, bit 1 for y, bit 2 for z;
                // p[7] is the +x +y +z corner.
                for (int i = 0; i < 8; i++) p[i] = center + new Vector3((i & 1) == 0 ? -extent.x : extent.x, (i & 2) == 0 ? -extent.y : extent.y, (i & 4) == 0 ? -extent.z : extent.z);
                // Corners 2, 3, 6 and 7 all have bit 1 set, so this is the upper face and the only
                // one given the top colour.
                Quad(p[2], p[6], p[7], p[3], top); Quad(p[0], p[1], p[5], p[4], edge);
                Quad(p[0], p[2], p[3], p[1], edge); Quad(p[4], p[5], p[7], p[6], edge);
                Quad(p[0], p[4], p[6], p[2], edge); Quad(p[1], p[3], p[7], p[5], edge);
            }
            var brush = new Color32(228, 188, 128, 255);
            // Tabletop spans heights 1.06 to 1.30, with a thin crimson runner laid over its
            // centre.
            Box(new Vector3(0f, 1.18f, 0f), new Vector3(2.05f, 0.12f, 1.24f), cedar, cedarDark);
            Box(new Vector3(0f, 1.31f, 0f), new Vector3(0.48f, 0.012f, 1.25f), crimson, crimson);
            for (int x = -1; x <= 1; x += 2)
                for (int z = -1; z <= 1; z += 2)
                {
                    // Legs reach from the floor to 1.08, just under the tabletop.
                    Box(new Vector3(x * 1.76f, 0.54f, z * 0.98f), new Vector3(0.1f, 0.54f, 0.1f), cedar, cedarDark);
                    // A low bowl of 16 segments with a mound of rice on top.
                    var center = new Vector3(x * 0.99f, 1.3f, z * 0.7f);
                    for (int s = 0; s < 16; s++)
                    {
                        // Sixteen steps of π/8 cover the full circle.
                        float a = s * Mathf.PI / 8f; float b = (s + 1) * Mathf.PI / 8f;
                        var an = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)); var bn = new Vector3(Mathf.Cos(b), 0f, Mathf.Sin(b));
                        // Bowl wall flares from radius 0.13 at its base to 0.32 at its rim, 0.2
                        // higher.
                        Quad(center + an * 0.13f, center + an * 0.32f + Vector3.up * 0.2f, center + bn * 0.32f + Vector3.up * 0.2f, center + bn * 0.13f, jade);
                        // The rice surface slopes inward from the rim to radius 0.17, where the
                        // cap fan meets it at an apex 0.31 above the bowl centre.
                        Quad(center + bn * 0.32f + Vector3.up * 0.2f, center + an * 0.32f + Vector3.up * 0.2f, center + an * 0.17f + Vector3.up * 0.27f, center + bn * 0.17f + Vector3.up * 0.27f, rice);
                        Cap(center + an * 0.17f + Vector3.up * 0.27f, center + Vector3.up * 0.31f, center + bn * 0.17f + Vector3.up * 0.27f);
                    }
                    // Two thin bars lie beside each bowl, 0.067 apart.
                    for (int i = 0; i < 2; i++) Box(center + new Vector3(0.42f + i * 0.067f, 0.036f, 0f), new Vector3(0.02f, 0.022f, 0.36f), brush, brush);
                }
            var m = new Mesh { name = "WeiFamilyDinner" }; m.SetVertices(vertices); m.SetColors(colors); m.SetTriangles(indices, 0); m.RecalculateNormals(); m.RecalculateBounds(); return m;
        }
    }

    /// <summary>
    /// Builds and caches procedural chair and sofa meshes with palette materials, and creates trail
    /// renderers and billboarded bracket frames that share one stroke material.
    /// </summary>
    internal static class WeiFurnitureArt
    {
        private static Mesh chair, sofa;
        private static Material chairFinish, sofaFinish;
        private static Material material;
        /// <summary>
        /// Created on first read and reused by every trail and frame.
        /// </summary>
        private static Material Paint => material ? material : material = CombatVisuals.Stroke("WeiFurniturePaint");
        /// <summary>
        /// Each mesh and its finish are built on first request for that kind, so a chair is never
        /// built just because a sofa was asked for.
        /// </summary>
        internal static void Attach(Transform root, bool couch)
        {
            if (couch && !sofa) sofa = Build(true, out sofaFinish);
            if (!couch && !chair) chair = Build(false, out chairFinish);
            root.gameObject.AddComponent<MeshFilter>().sharedMesh = couch ? sofa : chair;
            var renderer = root.gameObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = couch ? sofaFinish : chairFinish; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            renderer.receiveShadows = true;
        }

        /// <summary>
        /// Assembles the piece from bevelled boxes; each colour becomes a swatch in a palette
        /// texture and each vertex points into it through its UV.
        /// </summary>
        private static Mesh Build(bool couch, out Material finish)
        {
            var verts = new System.Collections.Generic.List<Vector3>();
            var swatches = new System.Collections.Generic.List<Color32>();
            var colorIndices = new System.Collections.Generic.List<int>();
            var indices = new System.Collections.Generic.List<int>();
            var cedar = new Color(0.44f, 0.25f, 0.12f); var cedarDark = new Color(0.23f, 0.14f, 0.1f);
            var accent = new Color(0.87f, 0.74f, 0.5f); var woven = new Color(0.41f, 0.69f, 0.63f);
            var shadow = new Color(0.1f, 0.35f, 0.35f);
            // Adds one bevelled box: tilt rotates it about the x axis around its own centre before
            // it is moved to center.
            void Form(Vector3 center, Vector3 size, Color color, float bevel = 0.025f, float tilt = 0f)
            {
                var rot = Quaternion.Euler(tilt, 0f, 0f); var half = size * 0.5f;
                // The bevel is capped at 38% of the smallest half-extent: a 0.012-wide post has
                // half 0.006, so a 0.003 bevel becomes 0.00228.
                float max = Mathf.Min(bevel, half.x * 0.38f, half.y * 0.38f, half.z * 0.38f);
                // 6 faces, 12 bevelled edges and 8 corner triangles.
                for (int axis = 0; axis < 3; axis++)
                {
                    int a = (axis + 1) % 3, b = (axis + 2) % 3;
                    // Each face rectangle is inset by the bevel on both of its in-plane axes.
                    foreach (int sa in new[] { -1, 1 }) { Vector3 n = Cube(axis, half[axis] * sa), d1 = Cube(a, half[a] - max), d2 = Cube(b, half[b] - max);
                        Add(new[] { n - d1 - d2, n + d1 - d2, n + d1 + d2, n - d1 + d2 }); }
                }
                for (int axis = 0; axis < 3; axis++)
                {
                    int a = (axis + 1) % 3, b = (axis + 2) % 3;
                    foreach (int sa in new[] { -1, 1 })
                        foreach (int sb in new[] { -1, 1 })
                        {
                            // Edge strip joining the inset borders of the two faces that meet
                            // along this axis.
                            var p1 = Cube(a, half[a] * sa) + Cube(b, (half[b] - max) * sb); var p2 = Cube(a, (half[a] - max) * sa) + Cube(b, half[b] * sb);
                            var along = Cube(axis, half[axis] - max); Add(new[] { p1 - along, p2 - along, p2 + along, p1 + along });
                        }
                }
                for (int sx = -1; sx <= 1; sx += 2) for (int sy = -1; sy <= 1; sy += 2) for (int sz = -1; sz <= 1; sz += 2)
                            { var p = Vector3.Scale(half - Vector3.one * max, new Vector3(sx, sy, sz)); Add(new[] { p + Cube(0, sx * max), p + Cube(1, sy * max), p + Cube(2, sz * max) }); }
                // Corner points are given in either winding; any polygon whose normal points back
                // toward the box centre is reversed, so all faces point outward.
                void Add(Vector3[] points)
                {
                    var normal = Vector3.Cross(points[1] - points[0], points[2] - points[0]).normalized;
                    var average = Vector3.zero; foreach (var point in points) average += point / points.Length;
                    if (Vector3.Dot(normal, average) < 0f) System.Array.Reverse(points);
                    // Equal colours share one swatch index, so the palette holds each colour once.
                    int start = verts.Count; var key = (Color32)color; int colorIndex = swatches.IndexOf(key);
                    if (colorIndex < 0) { colorIndex = swatches.Count; swatches.Add(key); }
                    foreach (var point in points) { verts.Add(center + rot * point); colorIndices.Add(colorIndex); }
                    // Fan triangulation from the first point: a quad yields two triangles, a
                    // corner triangle one.
                    for (int i = 1; i + 1 < points.Length; i++) { indices.Add(start); indices.Add(start + i); indices.Add(start + i + 1); }
                }
            }
            // Sofa: four feet, a base, two seat cushions, two backrests tilted -9°, two arms, trim
            // strips and one pillow tilted -15°.
            if (couch)
            {
                foreach (int sx in new[] { -1, 1 }) foreach (int sz in new[] { -1, 1 }) Form(new Vector3(sx * 0.73f, -0.37f, sz * 0.3f), new Vector3(0.12f, 0.14f, 0.13f), cedarDark, 0.025f);
                Form(new Vector3(0f, -0.18f, 0f), new Vector3(1.8f, 0.26f, 0.87f), shadow, 0.08f);
                Form(new Vector3(0f, -0.12f, 0.435f), new Vector3(1.7f, 0.028f, 0.026f), woven, 0.025f);
                foreach (int sx in new[] { -1, 1 })
                {
                    Form(new Vector3(sx * 0.385f, -0.025f, 0.07f), new Vector3(0.74f, 0.15f, 0.64f), woven, 0.09f);
                    Form(new Vector3(sx * 0.385f, 0.19f, -0.3f), new Vector3(0.755f, 0.51f, 0.2f), shadow, 0.07f, -9f);
                    Form(new Vector3(sx * 0.83f, 0.052f, 0f), new Vector3(0.17f, 0.29f, 0.81f), shadow, 0.055f);
                }
                foreach (int sx in new[] { -1, 1 })
                {
                    Form(new Vector3(sx * 0.385f, 0.19f, -0.408f), new Vector3(0.012f, 0.38f, 0.009f), woven, 0.003f, -9f);
                    Form(new Vector3(sx * 0.385f, 0.39f, -0.335f), new Vector3(0.6f, 0.009f, 0.014f), woven, 0.003f, -9f);
                    Form(new Vector3(sx * 0.385f, 0.17f, -0.42f), new Vector3(0.035f, 0.035f, 0.009f), shadow, 0.008f);
                    Form(new Vector3(sx * 0.385f, 0.053f, 0.377f), new Vector3(0.66f, 0.009f, 0.012f), accent, 0.003f);
                }
                Form(new Vector3(-0.47f, 0.18f, -0.12f), new Vector3(0.31f, 0.25f, 0.16f), accent, 0.055f, -15f);
            }
            else
            {
                // Chair legs tilt ±4° by their z side so front and back pairs splay apart.
                foreach (int sx in new[] { -1, 1 })
                    foreach (int sz in new[] { -1, 1 })
                        Form(new Vector3(sx * 0.21f, -0.265f, sz * 0.2f), new Vector3(0.062f, 0.45f, 0.067f), cedarDark, 0.012f, sz * 4f);
                Form(new Vector3(0f, -0.05f, 0f), new Vector3(0.57f, 0.08f, 0.56f), cedar, 0.045f);
                Form(new Vector3(0f, 0.006f, 0.018f), new Vector3(0.54f, 0.06f, 0.5f), accent, 0.055f);
                foreach (int sx in new[] { -1, 1 }) Form(new Vector3(sx * 0.218f, 0.22f, -0.235f), new Vector3(0.065f, 0.52f, 0.064f), cedarDark, 0.012f, -7f);
                Form(new Vector3(0f, 0.396f, -0.267f), new Vector3(0.57f, 0.15f, 0.061f), cedar, 0.025f, -7f);
                Form(new Vector3(0f, 0.215f, -0.248f), new Vector3(0.49f, 0.06f, 0.047f), cedar, 0.016f, -7f);
                foreach (int sz in new[] { -1, 1 })
                {
                    Form(new Vector3(sz * 0.21f, -0.19f, 0f), new Vector3(0.028f, 0.034f, 0.4f), cedar, 0.007f);
                    Form(new Vector3(sz * 0.255f, 0.039f, 0.018f), new Vector3(0.008f, 0.008f, 0.46f), woven, 0.002f);
                }
                Form(new Vector3(0f, -0.18f, 0.2f), new Vector3(0.42f, 0.034f, 0.028f), cedar, 0.007f);
                Form(new Vector3(0f, 0.039f, 0.255f), new Vector3(0.5f, 0.008f, 0.008f), woven, 0.002f);
            }
            // Each UV points at the centre of its swatch's texel: with three swatches, index 1
            // gives u = 1.5 / 3 = 0.5.
            var m = new Mesh { name = couch ? "WeiTwoSeatSofa" : "WeiDiningChair" }; m.SetVertices(verts); m.SetUVs(0, colorIndices.ConvertAll(i => new Vector2((i + 0.5f) / swatches.Count, 0.5f))); m.SetTriangles(indices, 0);
            // Normals are smoothed only after all the geometry is in place.
            CombatVisuals.SmoothNormals(m, 52f); m.RecalculateBounds();
            // The sofa finish uses 0.18 and the chair 0.26, and the palette is built from the
            // swatches in the order they were first met.
            finish = CombatVisuals.Surface(m.name + "Finish", FriendSkin.Palette(m.name + "Palette", swatches.ToArray()), couch ? 0.18f : 0.26f); return m;
        }
        /// <summary>
        /// The mob variant lasts 0.26 seconds and starts 0.38 wide and nearly opaque; the other
        /// lasts 0.18 seconds and is thinner and fainter. Both fade to transparent blue.
        /// </summary>
        internal static TrailRenderer Trail(Transform root, bool mob)
        {
            var trail = root.gameObject.AddComponent<TrailRenderer>(); trail.sharedMaterial = Paint; trail.time = mob ? 0.26f : 0.18f;
            trail.minVertexDistance = 0.1f; trail.startWidth = mob ? 0.38f : 0.21f; trail.endWidth = 0.015f;
            trail.startColor = mob ? new Color(0.27f, 0.87f, 1f, 0.92f) : new Color(0.58f, 0.98f, 0.85f, 0.65f);
            // The trail starts with emitting off, so the caller must turn it on.
            trail.endColor = new Color(0.1f, 0.46f, 0.9f, 0f); trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; trail.emitting = false; return trail;
        }
        /// <summary>
        /// Returns a camera-facing object with one three-point bracket in each of its four corners.
        /// </summary>
        internal static GameObject Frame(bool automatic = false)
        {
            var go = new GameObject(automatic ? "WeiAutomaticLock" : "WeiSelectionFrame"); go.AddComponent<RoR2.Billboard>();
            foreach (int sx in new[] { -1, 1 }) foreach (int sy in new[] { -1, 1 })
                {
                    var child = new GameObject("Bracket").AddComponent<LineRenderer>(); child.transform.SetParent(go.transform, false);
                    child.sharedMaterial = Paint; child.useWorldSpace = false; child.positionCount = 3;
                    // The automatic brackets are straight diagonal strokes across each corner,
                    // which together outline a diamond; the default ones are L shapes with
                    // 0.23-long arms at the corners of a unit square.
                    if (automatic) { child.SetPositions(new[] { new Vector3(sx * 0.11f, sy * 0.34f, 0f), new Vector3(sx * 0.225f, sy * 0.225f, 0f), new Vector3(sx * 0.34f, sy * 0.11f, 0f) }); }
                    else child.SetPositions(new[] { new Vector3(sx * 0.27f, sy * 0.5f, 0f), new Vector3(sx * 0.5f, sy * 0.5f, 0f), new Vector3(sx * 0.5f, sy * 0.27f, 0f) });
                    child.startWidth = child.endWidth = 0.047f; child.startColor = child.endColor = automatic ? new Color(0.55f, 0.88f, 1f) : new Color(0.18f, 0.83f, 1f);
                    child.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; child.receiveShadows = false;
                }
            return go;
        }
        /// <summary>
        /// Vector with value on the given axis (0 for x, 1 for y, 2 for z) and zero on the others.
        /// </summary>
        internal static Vector3 Cube(int axis, float value) { var v = Vector3.zero; v[axis] = value; return v; }
    }
}
