/*
 * Implements a heal-over-time and the skill state that delivers it, as a drink on the caster or a
 * bottle thrown to an ally. ShakerCast carries a target id, a self-drink flag and a release
 * direction across the network. On entry the server checks the caster and the throw, spends a
 * charge, then hands the target to CuiShakerHealing.Serve, which schedules the heals. An
 * authoritative client only waits for the server's receipt.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace RiftSurvivor
{
    internal sealed class CuiShakerHealing : MonoBehaviour
    {
        private CharacterBody recipient;
        private int ticks;
        private float nextTick;
        private float fraction;
        private float endsAt;
        /// <summary>
        /// Recasting on a target reuses its existing component, so the window and tick count
        /// restart rather than stack. Because nextTick is set to now, the first heal lands at once.
        /// Eight ticks at 10% can restore up to 80% of full health, or 48% at 6%.
        /// </summary>
        internal static void Serve(CharacterBody target, bool empowered)
        {
            var component = target.GetComponent<CuiShakerHealing>();
            if (!(bool)component) { component = target.gameObject.AddComponent<CuiShakerHealing>(); }
            component.recipient = target;
            component.fraction = empowered ? .1f : .06f;
            component.nextTick = Time.fixedTime;
            component.endsAt = Time.fixedTime + 8f;
            component.ticks = 8;
            target.AddTimedBuff(CuiVitals.ShakerRecovery, 8f, 1);
            component.HealIfDue();
        }

        private void FixedUpdate()
        {
            // Turns the component off when not on the server, when the recipient is gone or dead,
            // or after the 8-second window; Serve turns it back on through HealIfDue.
            if (!NetworkServer.active || !recipient || !recipient.healthComponent.alive || Time.fixedTime >= endsAt) {
                enabled = false;
                return;
            }
            HealIfDue();
        }
        private void HealIfDue()
        {
            enabled = true;
            if (ticks <= 0 || Time.fixedTime < nextTick) { return; }
            ticks--;
            // Advancing from the previous tick time rather than from now keeps later ticks from
            // drifting after a late frame.
            nextTick += 1f;
            recipient.healthComponent.Heal(recipient.healthComponent.fullHealth * fraction, default, true);
        }
    }
    public sealed class ShakerCast : BaseSkillState
    {
        internal NetworkInstanceId targetId;
        internal bool selfDrink;
        internal Vector3 releaseDirection;
        private float duration;
        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer); writer.Write(targetId); writer.Write(selfDrink); writer.Write(releaseDirection);
        }
        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader); targetId = reader.ReadNetworkId(); selfDrink = reader.ReadBoolean(); releaseDirection = reader.ReadVector3();
        }
        public override void OnEnter()
        {
            base.OnEnter(); duration = selfDrink ? .95f : .65f;
            GameObject o = NetworkServer.active ? NetworkServer.FindLocalObject(targetId) : ClientScene.FindLocalObject(targetId);
            var target = o ? o.GetComponent<CharacterBody>() : null;
            if (!target) { return; }
            if (NetworkServer.active)
            {
                // Rejects the cast unless the caster is alive, has CuiVitals and has the shaker in
                // its special slot, and this state runs on that slot's "Weapon" machine.
                if (!characterBody || !healthComponent.alive || !characterBody.GetComponent<CuiVitals>() || !ShakerAim.Equipped(skillLocator.special) || skillLocator.special.stateMachine != outer || outer.customName != "Weapon") { return; }
                // A drink must target the caster itself, and a throw must pass ValidThrow.
                if (selfDrink ? target != characterBody : !ValidThrow(target)) { return; }
                if (!CuiServerCharges.TrySpend(characterBody, skillLocator.special, false)) { return; }
                bool fullUse = CuiVitals.TrySpendFull(characterBody);
                CuiShakerHealing.Serve(target, fullUse);
                if (!selfDrink) { XiaoheiCombat.OnCup(target); }
                CuiVitals.ConfirmShaker(characterBody);
            }
            else if (isAuthority) { characterBody.GetComponent<CuiVitals>().AwaitShakerReceipt(); }
            CuiMotion.Play(characterBody, selfDrink ? "drink" : "throw", duration);
            if (!selfDrink) { CuiMotion.ThrowBottle(characterBody, target, .273f); }
            Util.PlaySound(selfDrink ? "Play_item_use_fruit" : "Play_commando_M2_grenade_throw", gameObject);
        }
        private bool ValidThrow(CharacterBody target)
        {
            if (!ShakerAim.IsAlly(characterBody, target)) { return false; }
            Vector3 source = inputBank.aimOrigin, toward = target.corePosition - source;
            float length = releaseDirection.sqrMagnitude;
            // The release direction must be close to unit length. The target must be within 45
            // units (2025 is 45 squared) and within 12 degrees of that direction. The release must
            // also lie within 60 degrees of the aim, with a clear line to the target.
            return length >= .98f && length <= 1.02f && toward.sqrMagnitude > .000001f
                && toward.sqrMagnitude <= 2025f && Vector3.Dot(releaseDirection.normalized, toward.normalized) >= Mathf.Cos(12f * Mathf.Deg2Rad)
                && Vector3.Dot(releaseDirection.normalized, inputBank.aimDirection.normalized) >= .5f
                && ShakerAim.HasLine(source, target.corePosition);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the authority ends the state, after 0.95 s for a drink or 0.65 s for a throw.
            if (isAuthority && fixedAge >= duration) { outer.SetNextStateToMain(); }
        }
        public override void OnExit()
        {
            CuiMotion.Stop(characterBody, selfDrink ? "drink" : "throw"); base.OnExit();
        }
        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Skill;
        }
    }
}
