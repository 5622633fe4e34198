/*
 * Entity state for a team-heal special. The server spends a charge, heals every standing ally, and
 * passes the heal fraction to DownedRescue. The owning client instead waits for the server's
 * receipt. Both play a drink animation, and the state ends after 0.65 s.
 */
using System.Collections.Generic;
using RoR2;
using EntityStates;
using UnityEngine.Networking;
using UnityEngine;

namespace RiftSurvivor
{
    public sealed class ShakerAim : BaseSkillState
    {
        internal const float NormalHeal = 0.3f, EmpoweredHeal = 0.5f;
        internal static bool Equipped(GenericSkill slot)
            => slot && slot.skillDef && slot.activationState.stateType == typeof(ShakerAim);
        bool accepted;
        public override void OnEnter()
        {
            base.OnEnter();
            var vitals = characterBody ? characterBody.GetComponent<CuiVitals>() : null;
            var special = vitals ? skillLocator.special : null;
            // It proceeds only when entered from the equipped special on its own Weapon machine.
            // Any failed check leaves accepted false, so the authority exits on its first
            // FixedUpdate without spending anything or animating.
            if (!characterBody || !healthComponent || !healthComponent.alive || !vitals || !Equipped(special) ||
                !ReferenceEquals(special.stateMachine, outer) ||
                outer.customName != "Weapon") return;
            if (NetworkServer.active)
            {
                // Without a charge, the server returns before healing and accepted stays false.
                if (!CuiServerCharges.TrySpend(characterBody, special, false)) return;
                // When this succeeds, the heal rises from 30% to 50% of each body's full health,
                // for example 500 instead of 300 at 1000.
                bool empowered = CuiVitals.TrySpendFull(characterBody);
                HealTeam(characterBody, empowered);
                CuiVitals.ConfirmShaker(characterBody);
            }
            else if (isAuthority) vitals.AwaitShakerReceipt();
            accepted = true;
            CuiMotion.Play(characterBody, "drink", .65f);
            Util.PlaySound("Play_item_use_fruit", gameObject);
        }
        internal static int HealTeam(CharacterBody caster, bool empowered)
        {
            if (!NetworkServer.active || !caster || !caster.teamComponent ||
                !caster.healthComponent || !caster.healthComponent.alive) return 0;
            var allies = new List<CharacterBody>();
            foreach (var member in TeamComponent.GetTeamMembers(caster.teamComponent.teamIndex))
            {
                var body = member.body;
                if (DownedRescue.IsUp(body)) allies.Add(body);
            }
            // The caster is added even if not up, but the IsUp check in the loop still skips them
            // in that case.
            if (!allies.Contains(caster)) allies.Add(caster);
            int healed = 0;
            foreach (var body in allies)
            {
                if (!DownedRescue.IsUp(body)) continue;
                body.healthComponent.Heal(body.healthComponent.fullHealth * (empowered ? EmpoweredHeal : NormalHeal), default, true);
                SkillSpectacle.Emit(SpectacleKind.Supply, body.corePosition, Vector3.up, empowered ? 3f : 2f);
                // OnCup runs for allies only, never for the caster.
                if (!ReferenceEquals(body, caster)) XiaoheiCombat.OnCup(body);
                healed++;
            }
            DownedRescue.ApplySupply(caster, empowered ? EmpoweredHeal : NormalHeal);
            return healed;
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the authority ends the state, either at once when not accepted or after 0.65 s.
            if (isAuthority && (!accepted || fixedAge >= .65f)) outer.SetNextStateToMain();
        }
        public override void OnExit()
        {
            CuiMotion.Stop(characterBody, "drink"); base.OnExit();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
