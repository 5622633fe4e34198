/*
 * Registers four networked gold-sword effect prefabs and spawns them with EffectData that carries
 * positions, timings and object references. A JieStormVisual on each prefab reads that data in
 * Start, then animates its instance locally every LateUpdate until its time runs out or its
 * subject is gone. Register must run before any spawn method, because fan, bolt, seal and heaven
 * stay null until it does. The geometry helpers (FlightPoint, FanPose, SealPoint, MakeSeal, Line)
 * are shared by the spawners and the visual, so both sides compute the same arcs and poses.
 */
using RoR2;
using UnityEngine;

namespace RiftSurvivor;

internal static class JieStormEffects
{
    /// <summary>
    /// Base colour for the blades, the stroke end colour, the heaven ring and the impact flash.
    /// </summary>
    internal static readonly Color Gold = new(1f, .71f, .15f);

    private static GameObject fan, bolt, seal, heaven;
    private static Material lineMaterial;
    /// <summary>
    /// Fall time in seconds for the heaven sword. The impact flash fires once age reaches it, and
    /// the ring's fade is timed from it.
    /// </summary>
    internal const float DropTime = .19f;

    internal static void Register()
    {
        fan = Register("JieGoldSwordFan", JieStormVisualKind.Fan);
        bolt = Register("JieGoldSwordBolt", JieStormVisualKind.Bolt);
        seal = Register("JieGoldTargetSeal", JieStormVisualKind.Seal);
        heaven = Register("JieFallingHeavenSword", JieStormVisualKind.Heaven);
    }

    /// <summary>
    /// Builds one prefab: an EffectComponent with applyScale off, so EffectData.scale (a radius in
    /// Drop) does not resize the object; VFXAttributes with pooling off and priority Always; and a
    /// JieStormVisual tagged with the kind. A rejected registration throws, so it fails at load and
    /// not at the first spawn.
    /// </summary>
    private static GameObject Register(string name, JieStormVisualKind kind)
    {
        var effect = CombatVisuals.EffectPrefab(name);
        effect.AddComponent<EffectComponent>().applyScale = false;
        var attributes = effect.AddComponent<VFXAttributes>();
        attributes.DoNotPool = true;
        attributes.vfxPriority = VFXAttributes.VFXPriority.Always;
        effect.AddComponent<JieStormVisual>().kind = kind;
        if (!R2API.ContentAddition.AddEffect(effect))
        {
            throw new System.InvalidOperationException($"Could not register {name}");
        }

        return effect;
    }

    /// <summary>
    /// genericFloat carries the run's fixed timestamp, so each client's visual can subtract the
    /// time already elapsed. The networked reference lets the visual find the body to follow.
    /// Passing true transmits the effect to clients.
    /// </summary>
    private static void Follow(GameObject prefab, CharacterBody body)
    {
        var data = new EffectData
        {
            origin = body.corePosition,
            genericFloat = Run.FixedTimeStamp.now.t
        };
        data.SetNetworkedObjectReference(body.gameObject);
        EffectManager.SpawnEffect(prefab, data, true);
    }

    internal static void OpenFan(CharacterBody owner) => Follow(fan, owner);
    internal static void Lock(CharacterBody target) => Follow(seal, target);

    /// <summary>
    /// scale carries the impact radius. The visual stores it in its duration field and uses it to
    /// size the ring and the sword.
    /// </summary>
    internal static void Drop(Vector3 position, float radius) =>
        EffectManager.SpawnEffect(heaven, new EffectData { origin = position, scale = radius }, true);

    /// <summary>
    /// start holds the endpoint and genericFloat the flight time. The hurt box is optional; without
    /// one the bolt flies to the fixed endpoint.
    /// </summary>
    internal static void Launch(Vector3 from, Vector3 endpoint, HurtBox target, float duration)
    {
        var data = new EffectData { origin = from, start = endpoint, genericFloat = duration };
        if (target)
        {
            data.SetHurtBoxReference(target);
        }

        EffectManager.SpawnEffect(bolt, data, true);
    }

    /// <summary>
    /// A straight lerp plus a parabolic lift 4t(1-t) that is zero at both ends and peaks at t = .5.
    /// Example: at 10 units apart lift = 1.2, so the midpoint is raised by 1.2; at 40 units, 4.8 is
    /// capped to 3.2.
    /// </summary>
    internal static Vector3 FlightPoint(Vector3 from, Vector3 to, float t)
    {
        var lift = Mathf.Min(3.2f, Vector3.Distance(from, to) * .12f);
        return Vector3.Lerp(from, to, t) + Vector3.up * (4f * t * (1f - t) * lift);
    }

    internal static void FanPose(CharacterBody body, int index, out Vector3 position, out Quaternion rotation)
    {
        // Flattened aim direction. It falls back to the body's forward when there is no input bank
        // or the aim is nearly vertical.
        var forward = body.inputBank ? Vector3.ProjectOnPlane(body.inputBank.aimDirection, Vector3.up) : Vector3.zero;
        if (forward.sqrMagnitude < .001f)
        {
            forward = body.transform.forward;
        }

        forward.Normalize();
        var right = Vector3.Cross(Vector3.up, forward);
        // ring (index % 3) pushes a blade further back and further out. Parity of index / 3 picks
        // the side, and index / 6 sets the tilt from vertical in 30° steps starting at 15°.
        // Example: index 7 gives ring 1, left side, angle -45°, so it sits .74 back and 4.15 out.
        var ring = index % 3;
        var angle = (index / 3 % 2 == 0 ? -1f : 1f) * (index / 6 + .5f) * 30f * Mathf.Deg2Rad;
        // A unit vector in the right/up plane; angle 0 points straight up.
        var bloom = right * Mathf.Sin(angle) + Vector3.up * Mathf.Cos(angle);
        position = body.corePosition - forward * (.58f + .16f * ring) + Vector3.up +
                   bloom * (3.1f + 1.05f * ring);
        // Each blade points outward along bloom, tipped slightly forward, with forward as its up
        // vector.
        rotation = Quaternion.LookRotation((bloom + forward * .17f).normalized, forward);
    }

    /// <summary>
    /// Always at least 1.2 above the core; bodies with a radius above .6 raise it further.
    /// </summary>
    internal static Vector3 SealPoint(CharacterBody body) =>
        body.corePosition + Vector3.up * (Mathf.Max(.6f, body.radius) + .6f);

    /// <summary>
    /// Draws a billboarded glyph from strokes in the local XY plane: a looped diamond outline,
    /// three inner strokes, and four corner ticks mirrored across both axes by the nested loops.
    /// </summary>
    internal static GameObject MakeSeal()
    {
        var root = new GameObject("JieGoldSeal");
        root.AddComponent<Billboard>();
        Stroke(root.transform, .036f, true, new(0, .45f), new(.39f, 0), new(0, -.45f), new(-.39f, 0));
        Stroke(root.transform, .033f, false, new(-.18f, .03f), new(0, .21f), new(.18f, .03f));
        Stroke(root.transform, .027f, false, new(-.04f, .06f), new(.025f, 0));
        Stroke(root.transform, .028f, false, new(-.13f, -.04f), new(.13f, -.04f), new(.018f, -.15f), new(.06f, -.21f));
        foreach (var side in new float[] { -1f, 1f })
        {
            foreach (var vertical in new float[] { -1f, 1f })
            {
                Stroke(root.transform, .012f, false, new(side * .25f, vertical * .37f),
                    new(side * .33f, vertical * .30f), new(side * .37f, vertical * .23f));
            }
        }

        return root;
    }

    private static void Stroke(Transform parent, float width, bool loop, params Vector2[] points)
    {
        var line = Line(parent, width);
        line.loop = loop;
        // 2D points are placed at z = 0 so that the billboard shows them flat toward the camera.
        var positions = System.Array.ConvertAll(points, p => new Vector3(p.x, p.y, 0f));
        line.positionCount = positions.Length;
        line.SetPositions(positions);
    }

    internal static LineRenderer Line(Transform parent, float width)
    {
        var line = new GameObject("GoldStroke").AddComponent<LineRenderer>();
        line.transform.SetParent(parent, false);
        // The material is created lazily and then shared by every stroke. Unity's null check means
        // it is recreated if it has been destroyed.
        lineMaterial = lineMaterial ? lineMaterial : CombatVisuals.Stroke("JieGoldStroke");
        line.sharedMaterial = lineMaterial;
        // Local space lets strokes follow their parent's transform; the heaven ring is sized
        // through its localScale this way.
        line.useWorldSpace = false;
        line.startWidth = line.endWidth = width;
        line.startColor = new Color(1f, .9f, .41f);
        line.endColor = Gold;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.receiveShadows = false;
        line.numCapVertices = line.numCornerVertices = 4;
        return line;
    }
}

/// <summary>
/// Drives one effect instance of any kind. Each kind uses only some of the fields below.
/// </summary>
internal sealed class JieStormVisual : MonoBehaviour
{
    /// <summary>
    /// Set on the prefab and serialized, so each spawned copy keeps it.
    /// </summary>
    [SerializeField] internal JieStormVisualKind kind;
    private CharacterBody followed;
    private HurtBox target;
    private Transform[] blades;
    private Transform prop;
    private LineRenderer ring;
    private Vector3 start, endpoint;
    private float began, duration;
    /// <summary>
    /// Number of fan blades already hidden, always counted from index 0.
    /// </summary>
    private int discharged;
    private bool impactShown;

    private void Start()
    {
        var data = GetComponent<EffectComponent>().effectData;
        start = data.origin;
        endpoint = data.start;
        began = Time.time;
        if (kind is JieStormVisualKind.Fan or JieStormVisualKind.Seal)
        {
            var source = data.ResolveNetworkedObjectReference();
            followed = source ? source.GetComponent<CharacterBody>() : null;
            if (!followed)
            {
                Destroy(gameObject);
                return;
            }

            // Moves began back by the time elapsed since the server spawn, so a client that
            // receives the effect late joins the fan or seal at the right phase. The clamp keeps
            // age between 0 and the volley duration.
            began -= Mathf.Clamp(Run.FixedTimeStamp.now.t - data.genericFloat, 0f, JieGoldVolley.Duration);
        }

        switch (kind)
        {
        case JieStormVisualKind.Fan:
            blades = new Transform[JieGoldVolley.FanBlades];
            for (var i = 0; i < blades.Length; i++)
            {
                blades[i] = Sword(1.65f);
            }

            var celestialRoot = new GameObject("CelestialAvatarPresentation");
            celestialRoot.transform.SetParent(transform, false);
            celestialRoot.AddComponent<JieCelestialAvatar>().Initialize(followed, began);
            break;
        case JieStormVisualKind.Bolt:
            var source = data.ResolveHurtBoxReference();
            target = source ? source.GetComponent<HurtBox>() : null;
            // The floor keeps the progress division away from zero.
            duration = Mathf.Max(.02f, data.genericFloat);
            prop = Sword(1.8f);
            JieSwordArt.Trail(prop, new(1f, .78f, .27f), .26f, .22f);
            break;
        case JieStormVisualKind.Seal:
            prop = JieStormEffects.MakeSeal().transform;
            prop.SetParent(transform, false);
            break;
        case JieStormVisualKind.Heaven:
            // The radius (minimum 1) also sizes the sword: 14 at radius 8 or below, 19 at 12 or
            // above; a radius of 10 gives 16.5.
            duration = Mathf.Max(1f, data.scale);
            prop = Sword(Mathf.Lerp(14f, 19f, Mathf.InverseLerp(8f, 12f, duration)));
            ring = JieStormEffects.Line(transform, .14f);
            ring.loop = true;
            // A unit circle in XZ; the real radius comes later from the transform scale.
            ring.positionCount = 56;
            for (var i = 0; i < ring.positionCount; i++)
            {
                var angle = Mathf.PI * 2f * i / ring.positionCount;
                ring.SetPosition(i, new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)));
            }

            break;
        }

        // Poses the instance at once, so its first frame is not drawn at the prefab's default
        // pose.
        Animate();
    }

    private static void ImpactFlash(Vector3 point, float radius)
    {
        RadiantGeometry.Flash(point, Quaternion.LookRotation(Vector3.up), JieStormEffects.Gold, radius, .75f);
    }

    private Transform Sword(float size)
    {
        var blade = new GameObject("GoldenBlade").transform;
        blade.SetParent(transform, false);
        blade.localScale = Vector3.one * size;
        JieSwordArt.Attach(blade, JieStormEffects.Gold);
        return blade;
    }

    private void LateUpdate() => Animate();

    private void Animate()
    {
        var age = Time.time - began;
        switch (kind)
        {
        case JieStormVisualKind.Fan:
            // The fan ends when DownedRescue.IsUp rejects the owner or the volley duration has
            // passed.
            if (!DownedRescue.IsUp(followed) || age >= JieGoldVolley.Duration)
            {
                Destroy(gameObject);
                return;
            }

            if (blades == null)
            {
                return;
            }

            var forward = followed.inputBank ? Vector3.ProjectOnPlane(followed.inputBank.aimDirection, Vector3.up) : followed.transform.forward;
            if (forward.sqrMagnitude < .001f)
            {
                forward = followed.transform.forward;
            }

            // Blades are placed in world space below, so this root pose mainly carries children
            // such as the celestial avatar.
            transform.SetPositionAndRotation(followed.corePosition - forward.normalized * 3.5f - Vector3.up, Quaternion.LookRotation(forward));
            // Hides blades in index order as each release time passes. The loop catches up if
            // several release times passed within one frame.
            while (discharged < blades.Length && age >= JieGoldVolley.ReleaseAt(88 + discharged))
            {
                blades[discharged++].gameObject.SetActive(false);
            }

            for (var i = discharged; i < blades.Length; i++)
            {
                JieStormEffects.FanPose(followed, i, out var bladePosition, out var bladeRotation);
                blades[i].SetPositionAndRotation(bladePosition, bladeRotation);
            }

            break;
        case JieStormVisualKind.Bolt:
            if (!prop)
            {
                return;
            }

            // A dead target ends the bolt. A target that was never set keeps the fixed endpoint.
            if (target && (!target.healthComponent || !target.healthComponent.alive))
            {
                Destroy(gameObject);
                return;
            }

            if (target)
            {
                endpoint = target.transform.position;
            }

            var progress = Mathf.Clamp01(age / duration);
            var position = JieStormEffects.FlightPoint(start, endpoint, progress);
            // A point slightly ahead gives the tangent. At progress 1 the two points coincide, and
            // the check below keeps the previous rotation.
            var ahead = JieStormEffects.FlightPoint(start, endpoint, Mathf.Min(1f, progress + .025f));
            var direction = ahead - position;
            prop.position = position;
            if (direction.sqrMagnitude > 1e-6f)
            {
                prop.rotation = Quaternion.LookRotation(direction);
            }

            if (age >= duration)
            {
                Destroy(gameObject);
            }

            break;
        case JieStormVisualKind.Seal:
            if (!DownedRescue.IsUp(followed) || age >= JieGoldVolley.Duration)
            {
                Destroy(gameObject);
                return;
            }

            transform.position = JieStormEffects.SealPoint(followed);
            break;
        case JieStormVisualKind.Heaven:
            if (!prop)
            {
                return;
            }

            if (!impactShown && age >= JieStormEffects.DropTime)
            {
                impactShown = true;
                ImpactFlash(start, duration);
            }

            // Squaring the fall fraction makes the drop accelerate. The sword descends from 28
            // units above to .79 of its own scale.
            var fall = Mathf.Clamp01(age / JieStormEffects.DropTime);
            prop.SetPositionAndRotation(start + Vector3.up * Mathf.Lerp(28f, .79f * prop.localScale.z, fall * fall),
                Quaternion.LookRotation(Vector3.down, Vector3.forward));
            // dwell ramps from 0 to 1 over .32 s after landing. The ring stays hidden until then,
            // then fades as (1 - dwell)², thins to a quarter of its width, and grows to the full
            // radius.
            var dwell = Mathf.Clamp01((age - JieStormEffects.DropTime) / .32f);
            ring.enabled = dwell > 0f;
            var color = JieStormEffects.Gold;
            color.a = (1f - dwell) * (1f - dwell);
            ring.startColor = ring.endColor = color;
            ring.widthMultiplier = 1f - dwell * .75f;
            if (dwell > .15f)
            {
                // This shrink is per frame, so it depends on frame rate; at 60 fps it is about 11%
                // per frame. Because the landing height above uses localScale.z, the sword also
                // sinks as it shrinks.
                prop.localScale *= Mathf.Max(0f, 1f - Time.deltaTime * 7f);
            }

            ring.transform.localScale = Vector3.one * Mathf.Max(.01f, duration * dwell);
            if (age >= JieStormEffects.DropTime + .35f)
            {
                Destroy(gameObject);
            }

            break;
        }
    }
}
