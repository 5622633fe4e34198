/*
 * Runs the utility skill's hold-to-charge aim phase and hands off to ShoulderCharge. On entry it
 * claims the utility slot. If the slot is refused, the authority returns to the main state and the
 * other callbacks do nothing. The server brackets the phase with CuiVitals' BeginCharge and
 * EndChargeWindup calls. Clients show a growing, spinning aura. The authority ends the hold on key
 * release, at MaxHold, or at once for bodies not controlled by a player.
 */
using RoR2;

using UnityEngine;
using UnityEngine.Networking;

namespace RiftSurvivor {
    /// <summary>Cui's committed, measurable aim mode.</summary>
    public sealed class CuiChargeWindup : AimedMeleeState {
        internal const float MaxHold = 2f;
        bool accepted;
        GameObject aura;
        /// <summary>
        /// Capped at 2 s, so a 3 s hold reports 2. CombatStatusHud also reads this value.
        /// </summary>
        internal float HeldSeconds => Mathf.Min(fixedAge, MaxHold);
        public override void OnEnter() {
            base.OnEnter();
            accepted = AcceptSlot(skillLocator ? skillLocator.utility : null, true);
            if (!accepted) {
                // Only the authority may change state. Other peers simply stay inert for this
                // state's lifetime.
                if (isAuthority) outer.SetNextStateToMain();
                return;
            }
            // The server begins the charge here, and OnExit ends it only when accepted was set.
            if (NetworkServer.active) GetComponent<CuiVitals>().BeginCharge();
            StartAimMode(2.3f, false);
            CuiMotion.Play(characterBody, "aim", MaxHold);
            if (NetworkClient.active) {
                aura = new GameObject("CuiChargeWindupAura");
                aura.transform.SetParent(characterBody.coreTransform, false);
                var geometry = aura.AddComponent<RadiantGeometry>();
                geometry.Arc("ChargeGatheringRing", new Color(1f, .65f, .08f, .65f), .7f, .065f, 20f, 135f);
                geometry.Arc("ChargeGatheringOrbit", new Color(1f, .92f, .65f, .65f), .64f, .025f, 200f, 135f);
            }
        }
        public override void FixedUpdate() {
            base.FixedUpdate();
            if (!accepted) return;
            if (aura) {
                float progress = Mathf.Clamp01(fixedAge / MaxHold);
                // Scales from 0.65 to 1.25 over the hold, reaching 0.95 at one second.
                aura.transform.localScale = Vector3.one * Mathf.Lerp(.65f, 1.25f, progress);
                // Faces the aim direction and spins 100 degrees per second around it.
                aura.transform.rotation = Util.QuaternionSafeLookRotation(GetAimRay().direction) *
                    Quaternion.Euler(0f, 0f, fixedAge * 100f);
            }
            if (!isAuthority) return;
            // The lightning carapace braces its weight and damps external momentum while charging.
            if (characterMotor) characterMotor.velocity *= 0.85f;
            // A body that is not player-controlled fails this check on its first authority tick
            // and charges with almost no hold time.
            if (!IsKeyDownAuthority() || fixedAge >= MaxHold || !characterBody.isPlayerControlled)
                outer.SetNextState(new ShoulderCharge { heldSeconds = HeldSeconds });
        }
        public override void OnExit() {
            // Only an accepted state started a charge, so a refused one skips this.
            if (accepted && NetworkServer.active && characterBody)
                GetComponent<CuiVitals>().EndChargeWindup();
            if (aura) Object.Destroy(aura);
            CuiMotion.Stop(characterBody, "aim");
            base.OnExit();
        }
        /// <summary>
        /// Only skill-level or stronger interrupts can cut the hold short.
        /// </summary>
        public override EntityStates.InterruptPriority GetMinimumInterruptPriority() => EntityStates.InterruptPriority.PrioritySkill;
    }
}
