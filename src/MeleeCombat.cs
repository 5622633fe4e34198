using RoR2;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RiftSurvivor
{
    /// <summary>Close-range strikes that read as impacts: the loader's fist impact and metallic
    /// thump on contact, and a ground slam with its blast effects, kept in one place instead of
    /// per skill.</summary>
    internal static class MeleeCombat
    {
        private static GameObject fistImpact;
        private static GameObject slamImpact;
        private static NetworkSoundEventDef contactSound;

        /// <summary>
        /// Blocks until loaded. It must run before Sweep or Slam, or the impact prefab, sound and
        /// slam effect are missing.
        /// </summary>
        internal static void LoadEffects()
        {
            fistImpact = Addressables.LoadAssetAsync<GameObject>(
                "RoR2/Base/Loader/ImpactLoaderFistSmall.prefab").WaitForCompletion();
            slamImpact = Addressables.LoadAssetAsync<GameObject>(
                "RoR2/Base/Loader/LoaderGroundSlam.prefab").WaitForCompletion();
            contactSound = Addressables.LoadAssetAsync<NetworkSoundEventDef>(
                "RoR2/Base/Loader/nseLoaderM2Impact.asset").WaitForCompletion();
        }

        /// <summary>One blade-width sweep down the aim line. The effect lands at the first blade
        /// contact only, so a multi-target sweep does not stack contact effects.</summary>
        internal static bool Sweep(CharacterBody body, Vector3 origin, Vector3 direction,
            float reach, float radius, float coefficient, float force, DamageTypeCombo type,
            bool crit, HashSet<HealthComponent> touched, bool triggerCover = false,
            bool resetOnKill = false, NarutoEffect fx = NarutoEffect.None, float fxScale = 1f,
            float fxShake = 0f, float fxInterval = 0f)
        {
            BulletAttack.HitCallback nativeHit = null; DamageInfo directHit = null; bool landed = false;
            Vector3 firstContact = default; List<HealthComponent> coverTargets = null;
            var attack = new BulletAttack
            {
                owner = body.gameObject, weapon = body.gameObject, origin = origin,
                aimVector = direction, maxDistance = reach, radius = radius, bulletCount = 1,
                damage = body.damage * coefficient, damageType = type, isCrit = crit,
                procCoefficient = 1f, force = force,
                falloffModel = BulletAttack.FalloffModel.None, smartCollision = false,
                stopperMask = LayerIndex.world.mask, hitEffectPrefab = fistImpact
            };
            // Records each hit's damage info so a kill by this sweep can be tracked for the reset.
            if (resetOnKill)
                attack.modifyOutgoingDamageCallback = (BulletAttack shot, ref BulletAttack.BulletHit hit, DamageInfo info) =>
                {
                    directHit = info; DirectSkillKillReset.Track(info, body);
                };
            // Wraps whatever hit handling the attack already has, falling back to the default.
            nativeHit = attack.hitCallback ?? BulletAttack.defaultHitCallback;
            attack.hitCallback = (BulletAttack shot, ref BulletAttack.BulletHit hit) =>
            {
                HurtBox victim = hit.hitHurtBox ? hit.hitHurtBox : hit.hurtBox;
                // Non-hurtbox hits still get native handling. The tracked info is forgotten after
                // each hit so it never leaks into a later one.
                if (!victim)
                    try { return nativeHit(shot, ref hit); }
                    finally { DirectSkillKillReset.Forget(directHit); directHit = null; }
                HealthComponent health = victim.healthComponent;
                // A zero distance means an overlap at the start, so the origin stands in as the
                // contact point.
                Vector3 point = hit.distance > 0f ? hit.point : origin;
                // touched.Add runs last, so only a target that passes every other check is
                // recorded. The caller's set lets several sweeps hit each target once.
                if (!health || !health.alive || health == body.healthComponent ||
                    victim.teamIndex == TeamIndex.Neutral ||
                    !TeamMask.GetEnemyTeams(body.teamComponent.teamIndex).HasTeam(victim.teamIndex) ||
                    Physics.Linecast(origin, point, LayerIndex.world.mask,
                        QueryTriggerInteraction.Ignore) ||
                    !touched.Add(health))
                    return true;
                // Health plus barrier before the hit, for example 100 + 20 = 120. A hit leaving 95
                // + 0 counts as landed; one that takes nothing off does not.
                float healthBefore = health.combinedHealth + health.barrier;
                // With triggerCover the targets are handed to OnCuiImpact only after Fire, outside
                // the hit callback.
                if (!triggerCover) WeiBonds.DirectHit(body, health, point, DinnerStrike.Cui);
                bool hitResult;
                try { hitResult = nativeHit(shot, ref hit); }
                finally { DirectSkillKillReset.Forget(directHit); directHit = null; }
                bool damaged = !health || !health.alive || health.combinedHealth + health.barrier < healthBefore;
                if (damaged && !landed) firstContact = point; landed |= damaged;
                if (triggerCover && health) (coverTargets ??= new List<HealthComponent>()).Add(health);
                return hitResult;
            };
            attack.Fire(); if (coverTargets != null) foreach (HealthComponent health in coverTargets)
                    XiaoheiCombat.OnCuiImpact(body, health);
            if (landed && contactSound)
                EffectManager.SimpleSoundEffect(contactSound.index, origin, true);
            if (landed) NarutoFx.Emit(fx, firstContact, direction, fxScale, fxShake,
                body.gameObject, fxInterval);
            // True only when some target actually lost health or died.
            return landed;
        }

        /// <summary>Ground slam: a blast with an upward push around the body; marked targets it
        /// hits are covered.</summary>
        internal static void Slam(CharacterBody body, bool heavy, bool crit)
        {
            float radius = heavy ? 8f : 6f;
            SkillSpectacle.Emit(SpectacleKind.Slam, body.footPosition, Vector3.up, radius, 0u);
            // Only the heavy slam gets the large blast and crater; the ordinary slam keeps a
            // lighter burst. The effects sit at the foot plane rather than the body centre.
            if (heavy)
            {
                NarutoFx.Emit(NarutoEffect.TailedBeastBomb, body.footPosition, Vector3.zero,
                    2.2f, 3.5f, null, 0f);
                NarutoFx.Emit(NarutoEffect.Crater, body.footPosition, Vector3.zero, 2.4f, 0f, null, 0f);
            }
            else NarutoFx.Emit(NarutoEffect.Slam, body.footPosition, Vector3.zero, 2.4f, 2f,
                null, 0f);
            var result = new BlastAttack
            {
                attacker = body.gameObject, inflictor = body.gameObject,
                teamIndex = body.teamComponent.teamIndex,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                position = body.corePosition, radius = radius,
                baseDamage = body.damage * (heavy ? 11f : 6f),
                baseForce = heavy ? 1650f : 1000f, bonusForce = Vector3.up * (heavy ? 450f : 250f),
                procCoefficient = 1f,
                crit = crit, falloffModel = BlastAttack.FalloffModel.None,
                modifyOutgoingBlastInfoCallback = (ref BlastAttack.BlastAttackDamageInfo damage,
                    BlastAttack.HitPoint hit) => WeiBonds.DirectHit(
                    body, hit.hurtBox ? hit.hurtBox.healthComponent :
                    damage.hitHealthComponent, hit.hitPosition, DinnerStrike.Cui),
                damageType = DamageTypeCombo.GenericSecondary,
                losType = BlastAttack.LoSType.NearestHit
            }.Fire();
            var hits = new List<HealthComponent>(result.hitCount);
            var cuiMarks = new List<(HealthComponent, XiaoheiMarks)>();
            for (int i = 0; i < result.hitCount; i++)
            {
                HurtBox victim = result.hitPoints[i].hurtBox;
                if (victim && victim.healthComponent)
                {
                    HealthComponent health = victim.healthComponent;
                    hits.Add(health);
                    XiaoheiMarks marks = XiaoheiCombat.ActiveMarks(health);
                    if (marks) cuiMarks.Add((health, marks));
                }
            }
            // Marks are collected before the heavy-slam bonds run, so the bonds cannot erase
            // the cover.
            if (heavy) JieBonds.OnHeavySlam(body, hits);
            foreach ((HealthComponent target, XiaoheiMarks marks) in cuiMarks)
                if (marks && target && target.body) marks.Cover(body, target);
            if (slamImpact)
                EffectManager.SpawnEffect(slamImpact, new EffectData
                { origin = body.footPosition, scale = radius, rotation = Quaternion.identity }, true);
        }
    }

    /// <summary>Aim travels with the state's network data so every copy of the state resolves
    /// the identical ray.</summary>
    public abstract class AimedMeleeState : EntityStates.BaseSkillState
    {
        protected Vector3 Aim { get; private set; }

        public override void OnEnter()
        {
            base.OnEnter();
            // A received unit aim is kept. Only a missing aim is taken from input, then from
            // facing.
            if (Aim.sqrMagnitude < 0.5f && inputBank) Aim = GetAimRay().direction.normalized;
            if (Aim.sqrMagnitude < 0.5f) Aim = transform.forward;
        }

        public override void OnSerialize(UnityEngine.Networking.NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(Aim);
        }

        public override void OnDeserialize(UnityEngine.Networking.NetworkReader reader)
        {
            base.OnDeserialize(reader);
            Vector3 received = reader.ReadVector3();
            // Malformed data is ignored rather than steering a strike along a corrupt
            // direction. The sender always transmits a unit vector.
            if (received.sqrMagnitude > 0.5f && received.sqrMagnitude < 1.5f)
                Aim = received.normalized;
        }

        /// <summary>Server-side check shared by the timed strikes: alive, fired from this slot's
        /// state machine into this very state, and, when the slot spends, a real stock charge.</summary>
        protected bool AcceptSlot(GenericSkill slot, bool costsStock)
        {
            if (!characterBody || !healthComponent || !healthComponent.alive) return false;
            // Off the server only the alive check applies; the slot and stock checks below are
            // server-only.
            if (!UnityEngine.Networking.NetworkServer.active) return true;
            var vitals = characterBody.GetComponent<CuiVitals>();
            if (!vitals || !slot || !slot.skillDef || slot.stateMachine != outer ||
                slot.activationState.stateType != GetType()) return false;
            // Stock is spent last, only once every other check has passed.
            return !costsStock || CuiServerCharges.TrySpend(characterBody, slot, true);
        }
    }

    /// <summary>A strike that lands part-way through its own animation: wind-up, a server-side
    /// resolution at the contact frame, then a recovery window.</summary>
    public abstract class TimedMeleeStrike : AimedMeleeState
    {
        float duration;
        float impactTime;
        bool resolved;
        string motionCue;
        // The wind-up start time travels with the state's network data rather than waiting for
        // the first fixed update, so a strike cancelled by a chained skill before it updates
        // can still resolve. Without received data the start is stamped directly.
        float beganAt;
        bool receivedStart;

        protected abstract void ImpactServer();
        /// <summary>
        /// Must be set before BeginStrike, which skips aim and motion when it is false.
        /// </summary>
        protected bool Accepted { get; set; }

        protected void BeginStrike(string cue, float seconds, float contactFraction)
        {
            // At least two fixed steps, and attack speed is floored at 0.1. For example, 0.6 s at
            // attack speed 2 lasts 0.3 s.
            duration = Mathf.Max(Time.fixedDeltaTime * 2f, seconds/Mathf.Max(attackSpeedStat,.1f));
            // For example, 0.3 s with a contact fraction of 0.4 hits at 0.12 s.
            impactTime = duration * contactFraction;
            if (!receivedStart) beganAt = RoR2.Run.FixedTimeStamp.now.t; if (!Accepted) return;
            // Aim is held a quarter second past the strike.
            StartAimMode(duration + 0.25f, false);
            motionCue = cue;
            CuiMotion.Play(characterBody, cue, duration);
        }

        void Resolve()
        {
            // Only the server resolves, only once, and only for an accepted, living caster.
            if (!Accepted || resolved || !UnityEngine.Networking.NetworkServer.active ||
                !characterBody || !characterBody.healthComponent || !characterBody.healthComponent.alive)
                return;
            resolved = true;
            ImpactServer();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The server resolves the hit once the contact time is reached.
            if (fixedAge >= impactTime)
            {
                Resolve();
            }
            // Only the authority ends the state.
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            // A non-authority copy cancelled after its contact time still resolves on exit;
            // the resolved flag bars a second resolution.
            if (!outer.destroying && !isAuthority && receivedStart &&
                RoR2.Run.FixedTimeStamp.now.t - beganAt + Time.fixedDeltaTime >= impactTime)
                Resolve();
            // Set only for accepted strikes, so Stop pairs with the earlier Play.
            if (motionCue != null)
            {
                CuiMotion.Stop(characterBody, motionCue);
            }
            base.OnExit();
        }

        // The wind-up start time rides the state's network data so the resolution decision
        // (see Resolve above) survives state chaining before the child updates.
        public override void OnSerialize(UnityEngine.Networking.NetworkWriter writer)
        {
            base.OnSerialize(writer); writer.Write(beganAt);
        }

        public override void OnDeserialize(UnityEngine.Networking.NetworkReader reader)
        {
            base.OnDeserialize(reader);
            // Non-finite values are rejected. Finite ones are clamped to the last 0.35 s and never
            // the future; for example, 9.5 with now at 10.0 becomes 9.65.
            float wind = reader.ReadSingle(), now = RoR2.Run.FixedTimeStamp.now.t; receivedStart = !float.IsNaN(wind) &&
                !float.IsInfinity(wind); if (receivedStart) beganAt = Mathf.Clamp(wind,
                    now-.35f, now);
        }

        public override EntityStates.InterruptPriority GetMinimumInterruptPriority() =>
            EntityStates.InterruptPriority.PrioritySkill;
    }
}
