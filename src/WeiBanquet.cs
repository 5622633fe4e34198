/*
 * Drops a delayed area blast: TryReserve allows one drop per team every 20 s on the server, Drop
 * creates a landing object and spawns the effect, and the object fires an 8-unit blast after
 * FallTime and then destroys itself. DinnerCredit stores the owner's team and damage at creation,
 * so the blast still resolves if the owner is gone by then.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
namespace RiftSurvivor
{
readonly struct DinnerCredit
{
    internal readonly CharacterBody Wei;
    internal readonly TeamIndex Team; internal readonly float Damage;

    internal DinnerCredit(CharacterBody owner) => (Wei, Team, Damage) = (owner, owner.teamComponent.teamIndex, owner.damage);
}

sealed class WeiBanquet : MonoBehaviour
{
    internal const float FallTime = 0.36f;
    static readonly Dictionary<TeamIndex, float> nextByTeam = new Dictionary<TeamIndex, float>(); static GameObject effect;
    DinnerCredit credit; float landsAt, damage; bool crit;
    internal static void Register()
    {
        effect = CombatVisuals.EffectPrefab("WeiDinnerForFour");
        effect.AddComponent<EffectComponent>().applyScale = false;
        VFXAttributes attributes = effect.AddComponent<VFXAttributes>();
        attributes.vfxPriority = VFXAttributes.VFXPriority.Always;
        attributes.DoNotPool = true;
        effect.AddComponent<WeiDinnerTable>(); if (!R2API.ContentAddition.AddEffect(effect)) throw new System.InvalidOperationException("Cannot register dinner table.");
        // Team cooldowns are cleared when each run starts.
        Run.onRunStartGlobal += _ => nextByTeam.Clear();
    }
    internal static bool TryReserve(TeamIndex team)
    {
        // Always false off the server. Example: a reservation at t = 100 refuses the same team
        // until t = 120.
        if (!NetworkServer.active || (nextByTeam.TryGetValue(team, out float until) && Time.fixedTime < until)) return false;
        nextByTeam[team] = Time.fixedTime + 20f; return true;
    }
    internal static void Drop(DinnerCredit credit, Vector3 point)
    {
        WeiBanquet landing = new GameObject("WeiBanquetLanding").AddComponent<WeiBanquet>();
        // Damage is 10 times the owner's current damage, or the stored value if the owner no
        // longer exists; crit is rolled at drop time and is false without an owner.
        landing.transform.position = point; landing.credit = credit; landing.damage = (credit.Wei ? credit.Wei.damage : credit.Damage) * 10f; landing.crit = credit.Wei && credit.Wei.RollCrit();
        landing.landsAt = Time.fixedTime + FallTime; EffectManager.SpawnEffect(effect, new EffectData { origin = point }, true);
    }
    void FixedUpdate()
    {
        if (Time.fixedTime < landsAt) return;
        // Disabled first so the blast fires only once even if destruction is delayed.
        enabled = false;
        GameObject attacker = credit.Wei ? credit.Wei.gameObject : null;
        // Only the server deals damage: full damage across the radius with no falloff, and a null
        // attacker when the owner is gone.
        if (NetworkServer.active) new BlastAttack { attacker = attacker, inflictor = attacker, teamIndex = credit.Team, attackerFiltering = AttackerFiltering.NeverHitSelf, position = transform.position, radius = 8f, baseDamage = damage, crit = crit, procCoefficient = 1f, damageType = DamageType.Generic, falloffModel = BlastAttack.FalloffModel.None, losType = BlastAttack.LoSType.NearestHit }.Fire();
        Destroy(gameObject);
    }
}
}
