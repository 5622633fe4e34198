/*
 * RadiantGeometry gathers LineRenderer strokes in local space and records each stroke's base
 * colour and width. Once Expire is called, it fades, thins, grows and drifts the strokes until the
 * GameObject is destroyed. Ring, Arc, Rays and Flash are shape helpers built on Stroke. SkillBurst
 * is the component on each spectacle effect: in Start it reads EffectData and builds the shape for
 * its kind, and for melee kinds it also pushes forward and fades a golden fist in Update.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace RiftSurvivor;

/// <summary>Procedural LineRenderer geometry that fades, thins and grows over its lifetime.</summary>
internal sealed class RadiantGeometry : MonoBehaviour
{
    /// <summary>
    /// One additive material is created on the first Stroke and shared by all strokes of every
    /// instance.
    /// </summary>
    static Material? material;
    /// <summary>
    /// lines, colors and widths are parallel lists: index i in each refers to the same stroke.
    /// </summary>
    readonly List<LineRenderer> lines = [];
    readonly List<Color> colors = [];
    readonly List<float> widths = [];
    float began, lifetime;
    Vector3 velocity, initialScale;
    /// <summary>
    /// This is the fractional scale gain over the lifetime; 0.35 ends at 1.35×. Update reads it
    /// every frame.
    /// </summary>
    internal float Growth = 0.35f;

    internal LineRenderer Stroke(string name, Color color, float width, params Vector3[] points)
    {
        if (!material) material = CombatVisuals.SoftRadiance("RadiantSkillAdditive", true);
        var line = new GameObject(name).AddComponent<LineRenderer>();
        line.transform.SetParent(transform, false);
        // Local-space points make strokes move and scale with the host, which is what Growth and
        // velocity rely on.
        line.sharedMaterial = material; line.useWorldSpace = false; line.positionCount = points.Length; line.SetPositions(points);
        // With a flat width curve, widthMultiplier is the true width, and Update rescales it from
        // the stored base.
        line.widthMultiplier = width; line.widthCurve = AnimationCurve.Linear(0f, 1f, 1f, 1f); line.startColor = line.endColor = color;
        line.numCapVertices = 3; line.numCornerVertices = 2;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; line.receiveShadows = false;
        // The line is returned so callers can set loop or a custom width curve.
        lines.Add(line); colors.Add(color); widths.Add(width); return line;
    }

    internal void Ring(string name, Color color, float radius, float width, Quaternion rotation, Vector3 offset, int count = 64)
    {
        // Points are spaced evenly in the XY plane before rotation; with 64 points each step is
        // 5.625°. Setting loop closes the last gap.
        Vector3[] points = new Vector3[count];
        for (int i = 0; i < count; i++)
        {
            float a = i * Mathf.PI * 2f / count;
            points[i] = offset + rotation * new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f) * radius;
        }
        Stroke(name, color, width, points).loop = true;
    }

    internal void Arc(string name, Color color, float radius, float width, float from, float sweep)
    {
        // 33 points cover from to from+sweep degrees, so from 20 with sweep 150 spans 20° to 170°.
        var points = new Vector3[33];
        for (int i = 0; i <= 32; i++)
        {
            float a = (from + sweep * i / 32f) * Mathf.Deg2Rad;
            points[i] = new(Mathf.Cos(a) * radius, Mathf.Sin(a) * radius, 0f);
        }
        var line = Stroke(name, color, width, points);
        // Tapers to zero width at both ends, with the widest point a quarter of the way along.
        line.widthCurve = new(new(0f,0f), new(0.25f,1f), new(0.65f,.75f), new(1f,0f));
        line.widthMultiplier = width;
    }

    internal void Rays(Color color, int count, float radius, float length)
    {
        for (int i = 0; i < count; i++)
        {
            float a = i * Mathf.PI * 2f / count; Vector3 d = new(Mathf.Cos(a), Mathf.Sin(a), 0f);
            // Each ray runs outward from radius to radius+length along its angle.
            Stroke("EnergyRay", color, .035f, d * radius, d * (radius + length));
        }
    }

    internal void Expire(float seconds, Vector3 motion = default)
    {
        // This starts the animation. Until it is called, lifetime is 0 and Update does nothing.
        // The scale is captured here, so a localScale set later is overwritten.
        began = Time.time; lifetime = seconds; velocity = motion; initialScale = transform.localScale;
        // Removes the whole GameObject, including child strokes and anything else parented to it.
        Destroy(gameObject, seconds);
    }

    void Update()
    {
        if (lifetime <= 0f) return;
        float a = Mathf.Clamp01((Time.time - began) / lifetime);
        transform.position += velocity * Time.deltaTime;
        // Growth eases in through SmoothStep; with 0.35 at half life the scale is 1.175×.
        transform.localScale = initialScale * (1f + Mathf.SmoothStep(0f,1f,a) * Growth);
        for (int i = 0; i < lines.Count; i++)
        {
            // Alpha falls as (1-a)², so it is a quarter of the start value at half life. Width
            // thins to 30% by the end.
            var color = colors[i]; color.a *= (1f - a) * (1f - a); lines[i].startColor = lines[i].endColor = color;
            lines[i].widthMultiplier = widths[i] * (1f - a * .7f);
        }
    }

    /// <summary>
    /// Spawns a standalone halo with particles. The burst lasts 80% of the halo's time, and both
    /// are destroyed with the host.
    /// </summary>
    internal static RadiantGeometry Flash(Vector3 position, Quaternion rotation, Color color, float size, float seconds)
    {
        var host = new GameObject("SkillRadiance"); host.transform.SetPositionAndRotation(position, rotation);
        var geometry = host.AddComponent<RadiantGeometry>();
        geometry.Ring("OuterHalo", new(color.r, color.g, color.b, .7f), size, .055f, Quaternion.identity, Vector3.zero, 64);
        geometry.Ring("InnerHalo", new(1f, 1f, 1f, .45f), size * .9f, .018f, Quaternion.identity, Vector3.zero, 64);
        SkillVfxParticles.Burst(geometry.transform, color, 16, size * .5f, size, seconds * .8f, false);
        geometry.Expire(seconds);
        return geometry;
    }
}

/// <summary>
/// Byte-backed. Register walks every value, so the order and count here decide which prefabs exist.
/// </summary>
internal enum SpectacleKind : byte { Fist, Uppercut, Furniture, Wing, Sword, Blink, Lightning, Eraser, SelectionLink, SelectAll, Impact, Buff, Seeker, Replay, Supply, Slam, RisingSlash }

internal sealed class SkillBurst : MonoBehaviour
{
    /// <summary>
    /// Serialized so the value set on the prefab carries over into each spawned instance.
    /// </summary>
    [SerializeField] internal SpectacleKind kind;
    Transform? fist;
    float began;
    Vector3 baseScale;
    MaterialPropertyBlock? fade;
    MeshRenderer? fistRenderer;
    LineRenderer[]? fistLines;

    void Start()
    {
        // EffectManager fills effectData before Start, giving the origin, rotation, start, scale
        // and genericUInt sent by SkillSpectacle.
        var data = GetComponent<EffectComponent>().effectData;
        transform.SetPositionAndRotation(data.origin, data.rotation); began = Time.time;
        if (kind == SpectacleKind.SelectionLink)
        {
            // Rotation is cleared so the world offset data.start - data.origin works as a local
            // end point.
            transform.rotation = Quaternion.identity;
            var link = gameObject.AddComponent<RadiantGeometry>(); link.Growth = 0f;
            Color cyan = new(.25f,1.1f,2f,.8f);
            link.Stroke("TelekineticSelectionLink", new(.25f,.8f,2f,.45f), .16f, Vector3.zero, data.start - data.origin);
            link.Stroke("SelectionWhiteCore", new(.8f,1.7f,2f,.7f), .035f, Vector3.zero, data.start - data.origin);
            // The four x/y sign pairs give four L-shaped corner brackets.
            foreach (int x in new[] { -1, 1 }) foreach (int y in new[] { -1, 1 })
                    link.Stroke("SelectCorner", cyan, .12f, new(x*.6f,y*1.3f,0), new(x*1.3f,y*1.3f,0), new(x*1.3f,y*.6f,0));
            link.Ring("SelectedCargoSeal", cyan, 1.5f, .09f, Quaternion.Euler(90, 0, 0), Vector3.zero, 64);
            SkillVfxParticles.Burst(transform, cyan, 16, 1f, 2f, .55f, true); link.Expire(.7f); return;
        }
        if (kind == SpectacleKind.SelectAll)
        {
            transform.rotation = Quaternion.identity;
            var seal = gameObject.AddComponent<RadiantGeometry>(); seal.Growth = .3f;
            // The seal's radius is limited to 1–6 units, whatever scale was sent.
            Color blue = new(.22f,.85f,2f,.85f); float size = Mathf.Clamp(data.scale, 1f, 6f);
            seal.Ring("AdminCommandSeal", blue, size, .18f, Quaternion.Euler(90,0,0), Vector3.zero, 64);
            seal.Ring("AdminWhiteSeal", new(.75f,1.6f,2f,.8f), size*.88f, .045f, Quaternion.Euler(90,0,0), Vector3.zero, 64);
            for (int i = 0; i < 8; i++)
            {
                float a = i * Mathf.PI / 4f; Vector3 p = new Vector3(Mathf.Cos(a),0,Mathf.Sin(a))*size*.8f;
                // Eight pillars alternate heights of 4 and 2.7, and each tapers to zero width at
                // the top.
                seal.Stroke("AdminRisingPillar", new(.25f,.8f,2f,.5f), .22f, p, p + Vector3.up*(i%2 == 0 ? 4f : 2.7f)).widthCurve = AnimationCurve.Linear(0,1,1,0);
            }
            SkillVfxParticles.Burst(transform, blue, 32, size * .7f, 4f, .8f, true); seal.Expire(.9f); return;
        }
        if (kind == SpectacleKind.Lightning)
        {
            transform.rotation = Quaternion.identity; var arc = gameObject.AddComponent<RadiantGeometry>();
            var path = new Vector3[9];
            // The end points are pinned and the seven inner points jitter by up to 0.3, using sin
            // and cos of the index, so every arc has the same zigzag.
            for (int i = 0; i < path.Length; i++) path[i] = Vector3.Lerp(Vector3.zero, data.start - data.origin, i / 8f) + (i == 0 || i == 8 ? Vector3.zero : new Vector3(Mathf.Sin(i*7)*.3f, Mathf.Cos(i*5)*.3f,0));
            arc.Stroke("ElectricArc", new(.8f,.5f,1f), .12f, path); arc.Stroke("ElectricCore", Color.white,.035f,path); arc.Growth = 0; arc.Expire(.2f); return;
        }
        // Other kinds limit scale to 0.4–20.
        float scale = Mathf.Clamp(data.scale, 0.4f, 20f);
        bool melee = kind == SpectacleKind.Fist || kind == SpectacleKind.Uppercut;
        bool uppercut = kind == SpectacleKind.Uppercut;
        Color color = kind == SpectacleKind.Furniture
            ? FurnitureCatalog.ColorFor((FurnitureKind)Mathf.Clamp((int)data.genericUInt, 0, 5))
            : kind == SpectacleKind.Seeker ? new(1f,.45f,.12f) : kind == SpectacleKind.Replay ? new(.5f,.25f,1f) : kind == SpectacleKind.Supply ? new(.25f,1f,.55f) : SkillSpectacle.Gold;
        // Melee lasts 0.26 s, Supply and Buff 0.85 s, everything else 0.55 s.
        float duration = melee ? 0.26f : kind == SpectacleKind.Supply || kind == SpectacleKind.Buff ? 0.85f : 0.55f;
        var primitive = gameObject.AddComponent<RadiantGeometry>();
        primitive.Growth = melee ? 0.08f : 0.18f;
        Color strong = new(color.r, color.g, color.b, 0.65f);
        if (melee)
        {
            // An uppercut sweeps from -100° to 50°, while other melee kinds sweep from 20° to
            // 170°.
            primitive.Arc("FistSweep", strong, scale * .48f, .14f, uppercut ? -100f : 20f, 150f);
            primitive.Arc("FistSweepCore", new(1f,.94f,.7f,.7f), scale * .47f, .025f, uppercut ? -95f : 25f, 125f);
            Util.PlaySound("Play_loader_m1_swing", gameObject);
            fist = new GameObject("GiantGoldenFistEcho").transform; fist.SetParent(transform, false);
            baseScale = Vector3.one * (uppercut ? .82f : .58f); fist.localScale = baseScale;
            // The renderer, outline lines and property block are cached for Update.
            GoldenFist.Attach(fist); fistLines = fist.GetComponentsInChildren<LineRenderer>(); fistRenderer = fist.GetComponent<MeshRenderer>(); fade = new();
            SkillVfxParticles.Burst(transform, color, uppercut ? 12 : 7, scale * .22f, 2.4f, duration, false);
        }
        else if (kind == SpectacleKind.Supply || kind == SpectacleKind.Buff)
        {
            primitive.Ring("RecoveryWave", strong, scale * .68f, .055f, Quaternion.identity, Vector3.zero, 64);
            primitive.Ring("RecoveryInner", new(.8f,1,.9f,.5f), scale*.6f, .018f, Quaternion.identity, Vector3.zero, 64);
            SkillVfxParticles.Burst(transform, color, 20, scale*.55f, 1.4f, .75f, true);
        }
        else if (kind == SpectacleKind.Replay)
        {
            for (int i = 0; i < 3; i++) primitive.Arc("ReplayLens", strong, scale*(.4f+i*.12f), .045f, i*120f, 82f);
            primitive.Arc("ReplayCore", new(.8f,.85f,1f,.7f), scale*.36f, .025f, 15f, 260f);
            SkillVfxParticles.Burst(transform, color, 14, scale*.5f, .7f, .45f, true);
        }
        else if (kind == SpectacleKind.Seeker || kind == SpectacleKind.Impact)
        {
            primitive.Ring("ImpactPulse", strong, scale*.52f, .08f, Quaternion.identity, Vector3.zero, 64);
            primitive.Arc("ImpactCore", new(1f,.94f,.7f,.8f), scale*.3f, .035f, 0f, 300f);
            SkillVfxParticles.Burst(transform, color, 18, .12f, 4.5f, .48f, false);
        }
        else
        {
            primitive.Ring("GroundShockwave", strong, scale * .82f, .095f, Quaternion.identity, Vector3.zero, 64);
            primitive.Ring("GroundWaveCore", new(1f,.91f,.63f,.5f), scale * .75f, .025f, Quaternion.identity, Vector3.zero, 64);
            for (int i = 0; i < 5; i++) primitive.Arc("ImpactFragment", strong, scale*(.4f+i*.07f), .04f, i*72f, 28f);
            SkillVfxParticles.Burst(transform, color, 24, scale * .35f, 3f, .5f, false);
        }
        // Destroys the whole effect object, the fist included, when the duration ends.
        primitive.Expire(duration);
    }

    void Update()
    {
        // Only melee kinds create a fist, so every other kind returns here.
        if (!fist) return;
        // The 0.26 s matches the melee duration, so the fist finishes as the effect is destroyed.
        float a = Mathf.Clamp01((Time.time-began)/.26f);
        // The fist pushes 1.3 units forward, and an uppercut also rises by 0.8.
        fist.localPosition = new(0f, kind == SpectacleKind.Uppercut ? a * .8f : 0f, a * 1.3f);
        // A property block sets the tint alpha on this renderer alone and leaves the shared fist
        // material unchanged.
        fist.localScale = baseScale * (1f + a*.12f); fade!.SetColor("_TintColor", new(1,1,1,(1-a)*(1-a))); fistRenderer!.SetPropertyBlock(fade);
        // The fist's own RadiantGeometry never gets Expire, so its knuckle strokes are faded here
        // instead.
        foreach (var line in fistLines!) { Color c = line.startColor; c.a = .65f*(1-a)*(1-a); line.startColor = line.endColor = c; }
    }
}
