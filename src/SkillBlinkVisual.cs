/*
 * Draws short-lived teleport and slide trails. Show rejects bad routes, then puts a host at the
 * start point facing the destination so that Build can lay every stroke along local +Z. Build adds
 * wake strokes, two mirrored slipstreams and a shock ring at each end, plus shrinking sword echoes
 * for sword blinks. XiaoheiSlideVisual rides on a body for 0.22 seconds and leaves a fading streak
 * for each frame's movement.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RiftSurvivor;

/// <summary>
/// Shared teleport visual: a rift line, a soft wake, shock rings at both ends,
/// and sword echoes along the route for sword blinks.
/// </summary>
internal sealed class SkillBlinkVisual : MonoBehaviour
{
    /// <summary>
    /// The strokes, the endpoint rings and the echo shrink all use this same duration.
    /// </summary>
    internal const float Lifetime = 0.58f;
    float began;
    readonly List<Transform> blades = new();

    internal static GameObject? Show(Vector3 from, Vector3 to, bool sword, bool recall)
    {
        var route = to - from;
        // Accepts routes from 0.05 to 80 units long, since the limits are squared. Written as !(x
        // > min), the test also rejects NaN. Callers get null when the route is refused.
        if (!(route.sqrMagnitude > 0.0025f) || float.IsInfinity(route.sqrMagnitude) || route.sqrMagnitude > 6400f)
            return null;
        var host = new GameObject(sword ? "JieSwordBlink" : "XiaoheiRiftBlink");
        // LookRotation aligns local +Z with the route, so Vector3.forward * length reaches the
        // destination exactly.
        host.transform.SetPositionAndRotation(from, Quaternion.LookRotation(route));
        host.AddComponent<SkillBlinkVisual>().Build(route.magnitude, sword, recall);
        return host;
    }

    void Build(float length, bool sword, bool recall)
    {
        began = Time.time;
        Color primary = sword ? new(0.12f, 1.7f, 1.2f, 0.8f) : recall ? new(1.3f, 0.6f, 1.8f, 0.85f) : new(0.35f, 0.9f, 2.0f, 0.9f);
        var geometry = gameObject.AddComponent<RadiantGeometry>();
        // Zero growth stops the line from scaling past the destination point.
        geometry.Growth = 0f;
        geometry.Stroke("BlinkSoftWake", new(primary.r, primary.g, primary.b, 0.22f), 0.85f, Vector3.zero, Vector3.forward * length);
        geometry.Stroke("BlinkEnergyCore", primary, 0.22f, Vector3.zero, Vector3.forward * length);
        geometry.Stroke("BlinkWhiteFilament", new(1.8f, 1.9f, 2.0f, 0.9f), 0.055f, Vector3.zero, Vector3.forward * length);
        // side takes only -1 and 1, giving two mirrored curves.
        for (int side = -1; side <= 1; side += 2)
        {
            var points = new Vector3[25];
            for (int i = 0; i < points.Length; i++)
            {
                float t = i / 24f;
                // x bulges to 0.65 at the midpoint and y runs one full sine wave, so both ends
                // return to the straight line.
                points[i] = new(side * Mathf.Sin(t * Mathf.PI) * 0.65f, Mathf.Sin(t * Mathf.PI * 2f) * 0.18f, t * length);
            }
            geometry.Stroke("SplitSlipstream", primary, 0.09f, points);
        }
        // Each ring gets its own child, so its growth scales around its own endpoint and not
        // around the host.
        foreach (float distance in new[] { 0f, length })
        {
            var endpoint = new GameObject("BlinkEndpoint");
            endpoint.transform.SetParent(transform, false);
            endpoint.transform.localPosition = Vector3.forward * distance;
            var ring = endpoint.AddComponent<RadiantGeometry>();
            ring.Growth = 0.55f;
            ring.Ring("RiftShockRing", primary, 1.1f, 0.16f, Quaternion.identity, Vector3.zero, 64);
            ring.Ring("RiftWhiteRim", new(1.6f, 1.8f, 2.0f, 0.85f), 0.94f, 0.035f, Quaternion.identity, Vector3.zero, 64);
            for (int i = 0; i < 4; i++) ring.Arc("BrokenRiftArc", primary, 1.45f, 0.085f, i * 90f, 48f);
            SkillVfxParticles.Burst(endpoint.transform, primary, 24, 0.75f, 3f, 0.48f, false);
            ring.Expire(Lifetime);
        }
        if (sword)
        {
            for (int i = 0; i < 4; i++)
            {
                var echo = new GameObject("BlinkSwordEcho").transform;
                echo.SetParent(transform, false);
                // Echoes sit at 1/5 through 4/5 of the route; for length 10 that is 2, 4, 6 and 8.
                echo.localPosition = Vector3.forward * length * (i + 1) / 5f;
                JieSwordArt.Attach(echo, primary);
                // Update overwrites this scale every frame from the same 1.3 base.
                echo.localScale = Vector3.one * 1.3f;
                blades.Add(echo);
            }
        }
        // Destroying the host also removes the endpoints and echoes under it.
        geometry.Expire(Lifetime);
    }

    void Update()
    {
        float alpha = Mathf.Clamp01((Time.time - began) / Lifetime);
        // The shrink is quadratic: at half lifetime the scale is 1.3 × 0.75 = 0.975, and it
        // reaches zero at the end.
        foreach (var blade in blades) blade.localScale = Vector3.one * (1.3f * (1f - alpha * alpha));
    }
}

internal sealed class XiaoheiSlideVisual : MonoBehaviour
{
    RoR2.CharacterBody? body;
    Vector3 previous;
    float ends;

    internal static void Begin(RoR2.CharacterBody owner)
    {
        var slide = owner.gameObject.AddComponent<XiaoheiSlideVisual>();
        // The wake lasts 0.22 seconds, and previous starts at the body's current position.
        slide.body = owner; slide.previous = owner.corePosition; slide.ends = Time.time + 0.22f;
    }

    void LateUpdate()
    {
        // Destroys only this component. Spawned streaks keep their own timers.
        if (!body || !body.healthComponent.alive || Time.time >= ends) { Destroy(this); return; }
        var current = body.corePosition; float sqrDistance = (current - previous).sqrMagnitude;
        // A streak is drawn only for moves of 0.3 to 3 units. Smaller moves keep the old anchor so
        // they add up over frames. Jumps of 3 or more move the anchor without drawing, so
        // teleports leave no line.
        if (sqrDistance > 0.09f && sqrDistance < 9f)
        {
            var flash = new GameObject("XiaoheiSkillSlideWake").AddComponent<RadiantGeometry>();
            // The host has no rotation, so the world offset current - previous works directly as
            // the local end point.
            flash.transform.position = previous; flash.Growth = 0f;
            flash.Stroke("SlideCore", new(0.35f, 0.85f, 1.8f, 0.65f), 0.23f, Vector3.zero, current - previous);
            flash.Expire(0.24f);
            previous = current;
        }
        else if (sqrDistance >= 9f) previous = current;
    }
}
