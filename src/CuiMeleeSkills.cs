/*
 * Implements three melee entity states: a three-step punch combo, a slam that can spend a full
 * meter for a heavy version, and a charge that locks onto a target and damages everything along
 * its path. Each state picks its variant in OnEnter and writes that choice through OnSerialize:
 * the combo step, the heavy flag, or the target reference and hold time. A copy that reads it back
 * in OnDeserialize then uses the same choice. Damage runs only on the server. The server
 * re-derives a remote caster's punch step from its own per-body rhythm. BeforePortalWarp lets a
 * running charge sweep its path up to a warp and then limits how far the body may move afterwards.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace RiftSurvivor
{
    public sealed class ComboPunch : TimedMeleeStrike, SteppedSkillDef.IStepSetter
    {
        /// <summary>
        /// Combo position from 0 to 2: 0 plays the jab, 1 the cross and 2 the uppercut.
        /// </summary>
        byte step;
        /// <summary>
        /// Entries are keyed weakly by body, so a body's rhythm does not keep that body alive.
        /// </summary>
        static readonly ConditionalWeakTable<CharacterBody, Rhythm> RemoteRhythms = new();
        /// <summary>
        /// Clamped so any value maps to a known step, including an out-of-range byte from
        /// OnDeserialize: 5 becomes 2 and -1 becomes 0.
        /// </summary>
        public void SetStep(int value) => step = (byte)Mathf.Clamp(value, 0, 2);
        public override void OnEnter()
        {
            base.OnEnter();
            Accepted = AcceptSlot(skillLocator ? skillLocator.primary : null, false);
            // Applies only on a server running the state for a body it does not control. There the
            // sent step is replaced by the server's own rhythm, and presses that come too fast are
            // refused.
            if (Accepted && NetworkServer.active && !isAuthority)
            {
                var rhythm = RemoteRhythms.GetValue(characterBody, _ => new Rhythm());
                float now = Time.fixedTime;
                // A jab request or an expired rhythm restarts at 0; otherwise the server's
                // expected step wins over the sent one. For example, with expected 2 and resetAt
                // still ahead, a received step of 1 becomes 2.
                int stepToUse = step == 0 || now >= rhythm.resetAt ? 0 : rhythm.expected;
                // Minimum gap between accepted presses: 0.48 s for an uppercut and 0.32 s
                // otherwise, divided by attack speed (floored at 0.1) and never under two fixed
                // steps. For example, attack speed 2 gives 0.32 / 2 = 0.16 s; attack speed 10
                // gives 0.032 s, raised to 0.04 s when the fixed step is 0.02.
                float interval = Mathf.Max(Time.fixedDeltaTime * 2f, (stepToUse == 2 ? 0.48f : 0.32f) / Mathf.Max(0.1f, attackSpeedStat));
                // A refused press clears Accepted and leaves both step and rhythm untouched.
                if (!rhythm.cadence.TryAccept(now, interval)) Accepted = false;
                else
                {
                    step = (byte)stepToUse;
                    // Advances the cycle 0 → 1 → 2 → 0.
                    rhythm.expected = (step + 1) % 3;
                    // The combo is kept for 1.6 s after each accepted press; a press after that
                    // starts again at the jab.
                    rhythm.resetAt = now + 1.25f + 0.35f;
                }
            }
            if (step == 2) BeginStrike("uppercut", 0.48f, 1f / 3f); else BeginStrike(step == 0 ? "jab" : "cross", 0.32f, 0.28f);
        }
        /// <summary>
        /// Per-body server state: the press cadence, the time the combo lapses, and the step the
        /// next press should get.
        /// </summary>
        sealed class Rhythm { public RemoteCadence cadence; public float resetAt; public int expected; }
        /// <summary>
        /// The uppercut uses the larger value in each pair of arguments. A new victim set is made
        /// for every impact, so nothing is remembered between punches. PunchHit runs only when
        /// Sweep returns true.
        /// </summary>
        protected override void ImpactServer()
        {
            bool uppercut = step == 2;
            SkillSpectacle.Emit(uppercut ? SpectacleKind.RisingSlash : SpectacleKind.Slam,
                characterBody.corePosition + Aim * 2.8f, Aim, uppercut ? 6f : 4.4f);
            if (MeleeCombat.Sweep(characterBody, characterBody.corePosition, Aim,
                    uppercut ? 11f : 10f, uppercut ? 4.2f : 3.5f, uppercut ? 3f : 1.6f,
                    uppercut ? 560f : 120f, DamageTypeCombo.GenericPrimary, RollCrit(),
                    new HashSet<HealthComponent>(), false, false, uppercut ? NarutoEffect.Boom : NarutoEffect.Impact,
                    uppercut ? 1.1f : 1f,                                        uppercut ? 1.6f : 0.35f, uppercut ? 0.15f : 0.06f))
                CuiVitals.PunchHit(characterBody, uppercut);
        }
        /// <summary>
        /// The step goes out as one byte; OnDeserialize reads it back through SetStep's clamp.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write(step); }
        public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); SetStep(reader.ReadByte()); }
    }

    public sealed class PlateSlam : TimedMeleeStrike
    {
        bool heavy;
        /// <summary>
        /// Set once a serialized heavy flag has arrived. OnEnter then keeps the sent value instead
        /// of predicting from the meter.
        /// </summary>
        bool receivedPose;
        public override void OnEnter()
        {
            base.OnEnter(); Accepted = AcceptSlot(skillLocator ? skillLocator.secondary : null, true);
            // Empowerment and its FX decision are server-authored; the owner
            // predicts only from the already replicated fill.
            if (NetworkServer.active) heavy = Accepted && CuiVitals.TrySpendFull(characterBody);
            else if (!receivedPose) heavy = CuiVitals.IsFull(characterBody);
            BeginStrike(heavy ? "slamHeavy" : "slam", 0.65f, 0.4f);
        }
        /// <summary>
        /// Uses the heavy flag fixed at entry, so the meter is spent at most once per slam.
        /// </summary>
        protected override void ImpactServer() => MeleeCombat.Slam(characterBody, heavy, RollCrit());
        public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write(heavy); }
        public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); heavy = reader.ReadBoolean(); receivedPose = true; }
    }

    public sealed class ShoulderCharge : AimedMeleeState
    {
        /// <summary>
        /// The charge lasts between 0.48 s and 1.25 s, depending on the distance to its target.
        /// </summary>
        const float BaseDuration = 0.48f, MaxDuration = 1.25f;
        /// <summary>
        /// Range in metres and half-angle in degrees for picking a target.
        /// </summary>
        internal const float LockRange = 30f, LockAngle = 25f;
        float duration = BaseDuration;
        HurtBox target;
        HurtBoxReference targetReference;
        Vector3 chargeDirection;
        Vector3 previousCore;
        /// <summary>
        /// lastExitSampleAt stays -1 until a portal warp of a remote owner starts the post-warp
        /// movement check in SweepTravel.
        /// </summary>
        float speed, travelledDistance, lastExitSampleAt = -1f;
        /// <summary>
        /// One set is shared by every sweep of a single charge, unlike ComboPunch's per-impact set.
        /// </summary>
        readonly HashSet<HealthComponent> victims = new();
        Vector3 portalEntry; float entryRadius;
        /// <summary>
        /// guarding is true only on the server, from a clean start until EndGuard. It gates
        /// SweepTravel and the matching SetCharging(false).
        /// </summary>
        bool crit, stopped, guarding;
        internal float heldSeconds;
        /// <summary>
        /// Scales with the held fraction of MaxHold, clamped to 0..1. No hold gives 3.5, a half
        /// hold gives 8.75, and a full or longer hold gives 14.
        /// </summary>
        internal static float DamageCoefficient(float seconds)
            => Mathf.Lerp(3.5f, 14f, Mathf.Clamp01(seconds / CuiChargeWindup.MaxHold));
        public override void OnEnter()
        {
            base.OnEnter();
            var vitals = characterBody ? characterBody.GetComponent<CuiVitals>() : null;
            // The charge is valid only if this machine runs the utility skill, that skill's
            // activation state is CuiChargeWindup, and the body is alive.
            bool windowWasLive = vitals && skillLocator && skillLocator.utility &&
                ReferenceEquals(skillLocator.utility.stateMachine, outer) &&
                skillLocator.utility.activationState.stateType == typeof(CuiChargeWindup) &&
                healthComponent.alive;
            // If the windup was interrupted between its final fixed update and
            // this boundary, take the same fully updated, monotonic reading
            // that ended the source state. A no-longer-alive body rejects it.
            if (NetworkServer.active && windowWasLive) windowWasLive = vitals.ReleaseCharge(heldSeconds, out heldSeconds);
            // A refused charge only stops; the authority sends the machine back to main so the
            // state does not linger.
            if (!windowWasLive) { stopped = true; if (isAuthority) outer.SetNextStateToMain(); return; }
            // Charge speed is 3.6 times move speed, with 4 as a floor. For example, move speed 7
            // gives 25.2.
            speed = Mathf.Max(4f, moveSpeedStat * 3.6f);
            chargeDirection = Aim;
            var ray = new Ray(characterBody.aimOrigin, Aim);
            if (isAuthority)
                target = FindTarget(characterBody, ray, Mathf.Min(LockRange, speed * MaxDuration));
            else
            {
                target = targetReference.rootObject ? targetReference.ResolveHurtBox() : null;
                // A sent target is re-checked here with 5 extra degrees of angle, so small aim
                // differences between machines do not drop it.
                if (!ValidTarget(characterBody, ray, target, Mathf.Min(LockRange, speed * MaxDuration), 5f))
                    target = null;
            }
            // Keeps the chosen target in serializable form for OnSerialize.
            targetReference = target ? HurtBoxReference.FromHurtBox(target) : default;
            if (target)
            {
                Vector3 offset = TargetPoint(target, characterBody.corePosition) - characterBody.corePosition;
                if (offset.sqrMagnitude > 1e-4f) chargeDirection = offset.normalized;
                // For example, 11.6 m to the target at speed 25.2 gives (11.6 + 1) / 25.2 = 0.5 s,
                // inside the 0.48–1.25 clamp.
                duration = Mathf.Clamp((offset.magnitude + 1f) / speed, BaseDuration, MaxDuration);
            }
            previousCore = characterBody.corePosition;
            if (NetworkServer.active) SkillSpectacle.Emit(SpectacleKind.Slam, previousCore,
                chargeDirection, Mathf.Lerp(1.2f, 3f, heldSeconds / CuiChargeWindup.MaxHold));
            StartAimMode(duration);
            CuiMotion.Play(characterBody, "charge", duration);
            if (isAuthority && characterMotor)
            {
                // Aiming upward by more than 0.1 lifts the body off the ground so the climb is not
                // held to the floor. Zeroed velocity leaves rootMotion as the only movement.
                if (chargeDirection.y > 0.1f) characterMotor.Motor.ForceUnground();
                characterMotor.velocity = Vector3.zero;
            }
            if (NetworkServer.active)
            {
                crit = RollCrit();
                // Crit is rolled once for the whole charge. Guarding and damage sweeps start only
                // if there is a motor and no wall within the first step.
                if (characterMotor && !WallAhead())
                {
                    CuiVitals.SetCharging(characterBody, true);
                    guarding = true;
                }
            }
        }
        /// <summary>
        /// Uses the collider's closest point to the origin when a collider exists, otherwise the
        /// box's position.
        /// </summary>
        static Vector3 TargetPoint(HurtBox hurt, Vector3 origin)
            => hurt.collider ? hurt.collider.ClosestPoint(origin) : hurt.transform.position;
        internal static bool ValidTarget(CharacterBody caster, Ray aim, HurtBox hurt,
            float range, float angleTolerance = 0)
        {
            if (!JieStorm.CanSee(caster, hurt)) return false;
            Vector3 point = TargetPoint(hurt, aim.origin), offset = point - aim.origin;
            // Checks range by squared distance, angle against LockAngle plus tolerance, and a
            // clear world line to the closest point.
            return offset.sqrMagnitude <= range * range &&
                Vector3.Angle(aim.direction, offset) <= LockAngle + angleTolerance &&
                !Physics.Linecast(aim.origin, point, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        }
        /// <summary>
        /// Candidates come sorted by angle, and the first one that passes ValidTarget wins. The
        /// result is null when none passes.
        /// </summary>
        internal static HurtBox FindTarget(CharacterBody caster, Ray aim, float range)
        {
            var search = new BullseyeSearch
            {
                viewer = caster,
                teamMaskFilter = TeamMask.GetEnemyTeams(caster.teamComponent.teamIndex),
                searchOrigin = aim.origin,
                searchDirection = aim.direction,
                maxDistanceFilter = range,
                maxAngleFilter = LockAngle,
                filterByLoS = true,
                sortMode = BullseyeSearch.SortMode.Angle,
            };
            search.RefreshCandidates();
            foreach (var hurt in search.GetResults()) if (ValidTarget(caster, aim, hurt, range)) return hurt;
            return null;
        }
        public override void OnSerialize(NetworkWriter writer)
        {
            // Field order here must match OnDeserialize: base fields, then the target reference,
            // then heldSeconds.
            base.OnSerialize(writer); targetReference.Write(writer); writer.Write(heldSeconds);
        }
        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader); targetReference.Read(reader);
            heldSeconds = Mathf.Clamp(reader.ReadSingle(), 0f, CuiChargeWindup.MaxHold);
        }
        /// <summary>
        /// Looks ahead by 0.35 body radius plus one fixed step of travel. For example, radius 1 and
        /// speed 25.2 at a 0.02 s step gives 0.35 + 0.504 = 0.854 m.
        /// </summary>
        bool WallAhead() => Physics.SphereCast(characterBody.corePosition, characterBody.radius * 0.65f,
            chargeDirection, out _, characterBody.radius * 0.35f + speed * Time.fixedDeltaTime,
            LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        /// <summary>
        /// Runs only on the server, and only while the body's "Body" machine is in a guarding
        /// charge. It first sweeps the path up to the warp. It then moves previousCore to the
        /// destination's core, so the jump itself is never swept. For an owner on another machine,
        /// it records where the body entered and starts sampling its movement after the exit.
        /// </summary>
        internal static void BeforePortalWarp(CharacterBody traveler, Vector3 destinationRoot)
        {
            if (!NetworkServer.active) return;
            var machine = EntityStateMachine.FindByCustomName(traveler.gameObject, "Body");
            if (!machine || machine.state is not ShoulderCharge charge || !charge.guarding) return;
            charge.SweepTravel();
            charge.previousCore = destinationRoot + (traveler.corePosition - traveler.transform.position);
            if (!traveler.hasEffectiveAuthority)
            {
                // A remote owner's motor has not synchronously moved yet.
                charge.portalEntry = traveler.corePosition;
                float entryToExit = (charge.previousCore - charge.portalEntry).magnitude;
                // Radius around the entry is the smaller of half the entry-to-exit distance and
                // the body radius plus 0.1 s of charge travel.
                charge.entryRadius = Mathf.Min(entryToExit * .5f, traveler.radius + charge.speed * .1f);
                charge.lastExitSampleAt = Time.fixedTime;
            }
        }
        /// <summary>
        /// Returns false only when the post-warp check rejects a move. In that case previousCore
        /// and travelledDistance stay unchanged, and FixedUpdate skips its wall stop for that step.
        /// </summary>
        bool SweepTravel()
        {
            Vector3 core = characterBody.corePosition, offset = core - previousCore;
            float length = offset.magnitude; float travelled = travelledDistance + length;
            // Progress means the total distance stays within speed × duration + 1 and the move is
            // not backwards (dot ≥ -0.15). For example, speed 25.2 and duration 0.5 allow 13.6 m.
            bool progress = travelled <= speed * duration + 1f && Vector3.Dot(offset, chargeDirection) >= -.15f;
            if (lastExitSampleAt >= 0 && length > 1e-4f)
            {
                float entryDistance = (core - portalEntry).magnitude;
                // Allowed distance is the travel possible since the last sample plus one step,
                // plus 0.15. For example, samples in consecutive steps at speed 25.2 with a 0.02 s
                // step give 25.2 × 0.04 + 0.15 = 1.158 m.
                float allowedDistance = speed * (Time.fixedTime - lastExitSampleAt + Time.fixedDeltaTime) + .15f;
                // The move is also rejected when the body is back near the portal entry, within
                // entryRadius and closer to the entry than the move's own length.
                if (!progress || length > allowedDistance || (entryDistance < entryRadius && entryDistance < length))
                    return false;
                lastExitSampleAt = Time.fixedTime;
            }
            // Distance is counted even when this move does not deal damage, so backward or
            // overlong moves still use up the travel budget.
            travelledDistance = travelled;
            // No damage is dealt through world geometry. The sweep length adds 0.95 m ahead of the
            // move, and its force and effects scale with the held fraction.
            if (progress && !Physics.Linecast(previousCore, core, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                Vector3 direction = offset.sqrMagnitude > 1e-4f ? offset.normalized : chargeDirection;
                MeleeCombat.Sweep(characterBody, previousCore, direction,
                    length + .95f, 1.1f,
                    DamageCoefficient(heldSeconds), Mathf.Lerp(1000f, 2200f, heldSeconds / CuiChargeWindup.MaxHold),
                    DamageTypeCombo.GenericUtility, crit, victims, true, true,
                    NarutoEffect.Roar,                    Mathf.Lerp(1f, 2f, heldSeconds / CuiChargeWindup.MaxHold),
                    Mathf.Lerp(1f, 2.5f, heldSeconds / CuiChargeWindup.MaxHold), 0.2f);
            }
            previousCore = core;
            return true;
        }
        void EndGuard()
        {
            // Safe to call twice; only the first call clears the charging flag.
            if (!guarding) return;
            guarding = false;
            CuiVitals.SetCharging(characterBody, false);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (stopped) return;
            // Turns at most 10 radians per second toward a visible target with a clear line, which
            // is 0.2 rad per 0.02 s step. A target that is blocked or no longer visible is
            // dropped, and the charge goes straight on.
            if (JieStorm.CanSee(characterBody, target)) // re-aim all the way in; never curve on detection loss
            {
                Vector3 toTarget = TargetPoint(target, characterBody.corePosition) - characterBody.corePosition;
                if (!Physics.Linecast(characterBody.corePosition, TargetPoint(target, characterBody.corePosition), LayerIndex.world.mask, QueryTriggerInteraction.Ignore) && toTarget.sqrMagnitude > 1e-4f)
                    chargeDirection = Vector3.RotateTowards(chargeDirection, toTarget.normalized, 10f * Time.fixedDeltaTime, 0).normalized;
                else if (toTarget.sqrMagnitude > 1e-4f) target = null; // occluded or keep-target exit
            }
            else target = null;

            // Clients and charges that are not guarding count as swept without sweeping.
            bool swept = !NetworkServer.active || !guarding || SweepTravel();
            // The charge stops without a motor, when time is up, at a wall after a successful
            // sweep, or within 0.2 m of the target (squared distance 0.04).
            if (!characterMotor || fixedAge >= duration ||
                ((swept && WallAhead()) ||
                (target && (TargetPoint(target, characterBody.corePosition) -
                    characterBody.corePosition).sqrMagnitude < 0.04f)))
            {
                stopped = true; EndGuard(); CuiMotion.Stop(characterBody, "charge");
                if (isAuthority) outer.SetNextStateToMain();
                return;
            }
            if (isAuthority)
            {
                characterMotor.moveDirection = Vector3.zero; characterMotor.velocity = Vector3.zero;
                float step = speed * Time.fixedDeltaTime;
                // The step is capped at the remaining distance to the target, so the body does not
                // overshoot it.
                if (target)
                    step = Mathf.Min(step, Vector3.Distance(characterBody.corePosition,
                        TargetPoint(target, characterBody.corePosition)));
                if (chargeDirection.y > 0.1f) characterMotor.Motor.ForceUnground();
                characterMotor.rootMotion += chargeDirection * step;
            }
        }
        public override void OnExit()
        {
            // A last sweep on the server catches movement from the final step before the guard
            // ends.
            if (NetworkServer.active && guarding && characterBody && healthComponent && healthComponent.alive)
                SweepTravel();
            EndGuard(); CuiMotion.Stop(characterBody, "charge"); base.OnExit();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
