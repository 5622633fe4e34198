/*
 * Registers one networked effect prefab per SpectacleKind, each carrying a SkillBurst that draws
 * it on arrival. Server-only helpers then spawn these effects for every client. Register must run
 * before Emit, Arc or Selection. Emit quietly skips a kind it cannot find, but Arc and Selection
 * index the dictionary directly and throw when registration is missing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RiftSurvivor;

internal static class SkillSpectacle
{
    static readonly Dictionary<SpectacleKind, GameObject> effects = new();
    internal static readonly Color Gold = new(1f, 0.65f, 0.08f);

    internal static void Register()
    {
        foreach (SpectacleKind kind in Enum.GetValues(typeof(SpectacleKind)))
        {
            // Enum.GetValues covers every kind, so a new SpectacleKind member gets a prefab
            // without further code.
            var prefab = CombatVisuals.EffectPrefab("Spectacle" + kind);
            prefab.AddComponent<RoR2.EffectComponent>().applyScale = false;
            var vfx = prefab.AddComponent<RoR2.VFXAttributes>(); vfx.DoNotPool = true; vfx.vfxPriority = RoR2.VFXAttributes.VFXPriority.Always;
            prefab.AddComponent<SkillBurst>().kind = kind;
            // Failure stops the loop with the earlier kinds already registered. A second Register
            // call would also throw from effects.Add on a duplicate key.
            if (!R2API.ContentAddition.AddEffect(prefab)) throw new InvalidOperationException("Cannot register " + kind);
            effects.Add(kind, prefab);
        }
    }

    internal static void Emit(SpectacleKind kind, Vector3 point, Vector3 direction, float size = 1f, uint style = 0)
    {
        // On clients this does nothing, because the server's spawn is transmitted to them.
        if (!NetworkServer.active || !effects.TryGetValue(kind, out var prefab)) return;
        RoR2.EffectManager.SpawnEffect(prefab, new()
        {
            origin = point,
            rotation = RoR2.Util.QuaternionSafeLookRotation(direction),
            scale = size,
            genericUInt = style,
        }, true);
    }

    internal static void Arc(Vector3 from, Vector3 to)
    {
        if (!NetworkServer.active) return;
        // start carries the far end, and SkillBurst draws from origin toward start.
        RoR2.EffectManager.SpawnEffect(effects[SpectacleKind.Lightning], new() { origin = from, start = to, scale = 1f }, true);
    }

    internal static void Selection(Vector3 caster, Vector3 cargo)
    {
        if (!NetworkServer.active) return;
        // The origin is the cargo, so the link is drawn from the cargo back to the caster.
        RoR2.EffectManager.SpawnEffect(effects[SpectacleKind.SelectionLink], new() { origin = cargo, start = caster, scale = 1f }, true);
    }

    internal static Color Hue(RoR2.CharacterBody body)
        => body.GetComponent<CuiVitals>() ? Gold : body.GetComponent<JieFlight>() ? new(0.12f, 1f, 0.76f) : body.GetComponent<WeiCombat>() ? new(0.3f, 0.65f, 1f) : new(0.55f, 0.3f, 1f);
}
