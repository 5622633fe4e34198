/*
 * Spawns a one-shot burst of soft motes under a parent transform, emitting every particle by hand
 * instead of through the emission module. Each call builds a new particle system object; only the
 * material is shared, created once and reused. Motes are spread on a golden-angle spiral and
 * either fly outward or rise, fading from white into the given colour and shrinking to nothing.
 * Nothing here destroys the created object.
 */
namespace RiftSurvivor;

using UnityEngine;
using UnityEngine.Rendering;

internal static class SkillVfxParticles
{
    private static Material material;

    internal static ParticleSystem Burst(
        Transform parent, Color color, int count, float radius, float speed,
        float lifetime = 0.42f, bool rising = false)
    {
        GameObject emitter = new("SkillImpactMotes");
        // Passing false keeps the local transform at zero, so the emitter sits at the parent's
        // origin.
        emitter.transform.SetParent(parent, false);
        var particles = emitter.AddComponent<ParticleSystem>();
        // The duration can only be changed while the system is stopped, so it is stopped and
        // cleared before main is configured.
        particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = particles.main;
        main.loop = false;
        main.playOnAwake = false;
        main.duration = lifetime;
        // Matches the clamp on count below, so every emitted mote fits.
        main.maxParticles = 32;
        // World space keeps motes where they were emitted when the parent moves.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startLifetime = lifetime;
        main.startSpeed = 0f;
        // Negative gravity lifts rising motes; positive gravity makes outward motes sag.
        main.gravityModifier = rising ? -0.08f : 0.12f;

        var emission = particles.emission;
        // Emission and shape are off, so only the Emit calls below produce particles.
        emission.enabled = false;
        var shape = particles.shape;
        shape.enabled = false;

        var colourOverLifetime = particles.colorOverLifetime;
        colourOverLifetime.enabled = true;
        Gradient gradient = new();
        // Colour goes from white to the tint by 22% of each mote's life; alpha fades in to 0.85 by
        // 6%, falls to 0.45 by 35% and reaches zero at the end.
        gradient.SetKeys(
            new[]
            {
                new GradientColorKey(Color.white, 0f),
                new GradientColorKey(color, 0.22f),
                new GradientColorKey(color, 1f),
            },
            new[]
            {
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(0.85f, 0.06f),
                new GradientAlphaKey(0.45f, 0.35f),
                new GradientAlphaKey(0f, 1f),
            });
        colourOverLifetime.color = gradient;

        var sizeOverLifetime = particles.sizeOverLifetime;
        sizeOverLifetime.enabled = true;
        sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(
            1f, AnimationCurve.EaseInOut(0f, 1f, 1f, 0f));

        ParticleSystemRenderer renderer = particles.GetComponent<ParticleSystemRenderer>();
        // Created only on the first burst and shared by all later ones.
        if (!material)
        {
            material = CombatVisuals.SoftRadiance("SkillSoftMotes", false);
        }
        renderer.sharedMaterial = material;
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;

        particles.Play();
        // Clamped to 1–32, e.g. a count of 0 emits one mote and 50 emits 32.
        count = Mathf.Clamp(count, 1, 32);
        for (var i = 0; i < count; ++i)
        {
            // 2.399963 radians is the golden angle, which keeps successive motes from lining up.
            float angle = i * 2.399963f;
            Vector3 ring = new(Mathf.Cos(angle), Mathf.Sin(angle), 0.18f * Mathf.Sin(i * 5.7f));
            Vector3 velocity = rising
                ? Vector3.up * speed + parent.right * Mathf.Cos(angle) * speed * 0.2f
                : parent.TransformDirection(ring) * speed * (0.6f + 0.4f * ((i * 7) % 11) / 10f);
            // Distance grows with the index, e.g. count 8 and i = 4 give 0.25 + 0.75 × 4 / 8 =
            // 62.5% of radius; size ranges from 0.055 to 0.165 and lifetime from 65% to 100% of
            // lifetime.
            particles.Emit(new ParticleSystem.EmitParams
            {
                position = parent.position + parent.TransformDirection(ring)
                    * radius * (0.25f + 0.75f * i / count),
                velocity = velocity,
                startColor = Color.white,
                startSize = 0.055f + 0.11f * ((i * 3) % 7) / 6f,
                startLifetime = lifetime * (0.65f + 0.35f * (i % 5) / 4f),
            }, 1);
        }
        return particles;
    }
}
