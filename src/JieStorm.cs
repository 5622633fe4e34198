/*
 * Implements a special skill that records an aim direction and an optional locked target at cast
 * time, then hands the attack to a server-side volley component. The skill def writes the aim into
 * the new state, and the state carries it across the network. On the server, OnEnter validates the
 * caster, spends a charge and, for a remote caster, rechecks the sent target before it starts
 * JieGoldVolley. The volley releases 100 homing swords on a fixed schedule and retargets any sword
 * whose target dies. It then finishes with one delayed area blast through HeavenSword and
 * JieHeavenImpact, while JieStormSight shows a local target preview.
 */
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace RiftSurvivor {
    public sealed class JieStormSkillDef : SkillDef {
        /// <summary>
        /// Aim and target are recorded when the state is created, before it is entered or
        /// serialized, so peers receive the values from the moment of activation.
        /// </summary>
        public override EntityState InstantiateNextState(GenericSkill slot) {
            EntityState state = base.InstantiateNextState(slot);
            CharacterBody body = slot.characterBody;
            if (state is JieStorm storm && body && body.inputBank)
                storm.CaptureAim(body, body.inputBank.GetAimRay());
            return state;
        }
    }

    public sealed class JieStorm : EntityStates.BaseSkillState {
        internal const float Range = 60f;

        private Vector3 castDirection; // aim direction captured when the skill was cast
        private HurtBoxReference castSeal; // the caster's chosen target, sent with the state
        private HurtBox localSeal;
        internal static void Register() => JieStormEffects.Register();

        internal void CaptureAim(CharacterBody caster, Ray aim) {
            castDirection = aim.direction;
            localSeal = FindSeal(caster, aim);
            castSeal = localSeal ? HurtBoxReference.FromHurtBox(localSeal) : new HurtBoxReference();
        }

        public override void OnEnter() {
            base.OnEnter();
            GenericSkill special = skillLocator ? skillLocator.special : null;
            // Only a genuine special activation by a living caster starts the barrage.
            if (!special || special.stateMachine != outer || special.activationState.stateType != typeof(JieStorm) ||
                !healthComponent.alive || !GetComponent<JieFlight>()) return;
            Ray aim = GetAimRay();
            // A direction this short means no aim was captured or the received one was rejected,
            // so the current aim is taken instead.
            if (castDirection.sqrMagnitude < 0.5f) CaptureAim(characterBody, aim);
            aim.direction = castDirection;
            if (isAuthority && characterBody.isPlayerControlled) GetComponent<JieStormSight>().HidePreview(JieGoldVolley.Duration);
            // The rest of the method runs only on the server, and only once a charge has been
            // spent.
            if (!NetworkServer.active || !CuiServerCharges.TrySpend(characterBody, special, true)) return;
            HurtBox seal = localSeal;
            // A non-authority server is running a remote caster, so the target must come from the
            // sent reference and pass ValidRemoteSeal. If the check fails, the volley still
            // starts, just without a seal.
            if (!isAuthority) {
                seal = castSeal.rootObject ? castSeal.ResolveHurtBox() : null;
                if (!ValidRemoteSeal(characterBody, aim, seal)) seal = null;
            }
            gameObject.AddComponent<JieGoldVolley>().Begin(characterBody, seal);
        }

        // A target sent by a remote client is accepted only if it is visible, in range, close to the
        // aim ray and not behind world geometry.
        private static bool ValidRemoteSeal(CharacterBody caster, Ray aim, HurtBox hurt) {
            // The hurtbox centre is projected onto the aim ray and clamped to 0–60 m, then the
            // collider's closest point to that ray point is tested. For a target 20 m ahead and
            // 1.5 m to the side, that point lies about 20 m along the ray and at most 1.5 m off
            // it. This is inside the 2.5 m limit, so the target passes unless world geometry lies
            // in between.
            if (!CanSee(caster, hurt) || !hurt.collider) return false;
            float near = Vector3.Dot(hurt.transform.position - aim.origin, aim.direction);
            Vector3 point = hurt.collider.ClosestPoint(aim.GetPoint(Mathf.Clamp(near, 0f, Range)));
            Vector3 offset = point - aim.origin;
            near = Vector3.Dot(offset, aim.direction);
            if (near < 0f || offset.sqrMagnitude > Range * Range) return false;
            if ((point - aim.GetPoint(near)).sqrMagnitude > 2.5f * 2.5f) return false;
            return !Physics.Linecast(aim.origin, point, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        }

        public override void OnSerialize(NetworkWriter writer) {
            base.OnSerialize(writer);
            writer.Write(castDirection);
            castSeal.Write(writer);
        }
        public override void OnDeserialize(NetworkReader reader) {
            base.OnDeserialize(reader);
            Vector3 direction = reader.ReadVector3();
            castSeal.Read(reader);
            // Only a direction of roughly unit length, with squared length between 0.8 and 1.2, is
            // accepted and renormalized. Otherwise castDirection keeps its value, which OnEnter
            // then replaces.
            if (direction.sqrMagnitude > 0.8f && direction.sqrMagnitude < 1.2f) castDirection = direction.normalized;
        }
        public override void FixedUpdate() {
            base.FixedUpdate();
            // The volley component runs the barrage; this state only lasts long enough to be sent.
            if (isAuthority && fixedAge >= 0.08f) outer.SetNextStateToMain();
        }

        internal static bool CanSee(CharacterBody caster, HurtBox hurt) {
            if (!XiaoheiBallistics.IsLiveEnemy(caster, hurt)) return false;
            VisibilityLevel level = hurt.healthComponent.body.GetVisibilityLevel(caster);
            return level == VisibilityLevel.Revealed || level == VisibilityLevel.Visible;
        }

        // The first world or precise-hurtbox hit along the aim ray is the target, if it is a visible enemy.
        internal static HurtBox FindSeal(CharacterBody caster, Ray aim) {
            // One raycast up to 60 m against world and precise hurtbox layers, counting trigger
            // colliders. It stops at the first hit, so a wall in front of an enemy ends the
            // search.
            if (!Util.CharacterRaycast(caster.gameObject, aim, out RaycastHit hit, Range,
                    LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
                return null;
            HurtBox hurt = hit.collider ? hit.collider.GetComponent<HurtBox>() : null;
            return CanSee(caster, hurt) ? hurt : null;
        }

        // The falling heaven-sword: an effect now, server-owned damage after a short delay.
        internal static void HeavenSword(CharacterBody caster, Vector3 position, float radius, float coefficient) {
            if (!NetworkServer.active || !caster) return;
            JieStormEffects.Drop(position, radius);
            caster.gameObject.AddComponent<JieHeavenImpact>().Begin(caster, position, radius, coefficient);
        }
    }

    internal sealed class JieHeavenImpact : MonoBehaviour {
        private CharacterBody caster;
        private Vector3 point;
        private float radius;
        private float damage;
        private float arrives;
        private bool crit;

        /// <summary>
        /// Damage and crit are fixed here, so stat changes during the drop do not alter the blast.
        /// </summary>
        internal void Begin(CharacterBody owner, Vector3 position, float range, float coefficient) {
            caster = owner;
            point = position;
            radius = range;
            damage = owner.damage * coefficient;
            crit = owner.RollCrit();
            arrives = Time.fixedTime + JieStormEffects.DropTime;
        }

        private void FixedUpdate() {
            if (Time.fixedTime < arrives) return;
            // Disabling first stops a second firing before Destroy takes effect.
            enabled = false;
            if (NetworkServer.active && caster) {
                NarutoFx.Emit(NarutoEffect.GoldBurst, point, Vector3.zero, radius / 4f, 3.5f);
                NarutoFx.Emit(NarutoEffect.RasenShuriken, point, Vector3.zero, radius / 5f);
            }
            // With no falloff, every enemy the blast reaches takes full damage, and the caster is
            // never hit.
            if (NetworkServer.active && caster) new BlastAttack {
                attacker = caster.gameObject, inflictor = caster.gameObject, teamIndex = caster.teamComponent.teamIndex,
                position = point, radius = radius, baseDamage = damage, crit = crit, procCoefficient = 1f,
                attackerFiltering = AttackerFiltering.NeverHitSelf, damageType = DamageTypeCombo.GenericSpecial,
                losType = BlastAttack.LoSType.NearestHit,
                falloffModel = BlastAttack.FalloffModel.None
            }.Fire();
            Destroy(this);
        }
    }

    // A volley of swords that stays on the sealed target while it lives, then spreads over visible enemies.
    internal sealed class JieGoldVolley : MonoBehaviour {
        internal const float Duration = 6f;
        internal const int Swords = 100;
        internal const int FanBlades = 12;
        // Swords are released evenly from 0.3 s to 5.3 s; no flight lands after the 6 s finale.
        private readonly System.Collections.Generic.List<Shot> active = new System.Collections.Generic.List<Shot>(32);
        /// <summary>
        /// Both collections are rebuilt by each search. distinct keeps one hurtbox per
        /// HealthComponent, so a body with several hurtboxes is listed once.
        /// </summary>
        private readonly System.Collections.Generic.List<HurtBox> targets = new System.Collections.Generic.List<HurtBox>();
        private readonly System.Collections.Generic.HashSet<HealthComponent> distinct = new System.Collections.Generic.HashSet<HealthComponent>();
        private CharacterBody caster;
        private HurtBox seal;
        private float started;
        private int nextSword;
        private int nextTarget;
        private float searchTime = float.NegativeInfinity;
        /// <summary>
        /// Remembers the last landing on a target or on world geometry, the fallback spot for the
        /// finale.
        /// </summary>
        private bool hasHit;
        private Vector3 lastHit;

        /// <summary>
        /// Sword 0 leaves at 0.30 s and sword 99 at 5.30 s, with consecutive swords 5 / 99 ≈ 0.0505
        /// s apart.
        /// </summary>
        internal static float ReleaseAt(int sword) => 0.30f + 5f * sword / (Swords - 1f);
        /// <summary>
        /// Cycles through the 12 blades offset by 8: sword 0 uses slot 8, sword 4 uses slot 0, and
        /// sword 12 uses slot 8 again.
        /// </summary>
        internal static int FanSlot(int sword) => (sword + FanBlades - 4) % FanBlades;

        private sealed class Shot {
            internal HurtBox target;
            internal Vector3 from, endpoint;
            internal float fired, arrives;
            /// <summary>
            /// hasTarget records that a target was assigned, so the shot is still checked for
            /// retargeting after its target reads as null.
            /// </summary>
            internal bool hasTarget, hitsWorld;
        }

        internal void Begin(CharacterBody owner, HurtBox locked) {
            caster = owner; seal = locked; started = Time.fixedTime;
            CombatStatusHud.Storm(owner);
            JieStormEffects.OpenFan(owner);
            if (seal) JieStormEffects.Lock(seal.healthComponent.body);
        }

        private HurtBox ChooseTarget() {
            // The seal is kept while it stays a live enemy. Once it fails, it is cleared for the
            // rest of the volley.
            if (XiaoheiBallistics.IsLiveEnemy(caster, seal)) return seal;
            seal = null;
            // One search is shared by all swords released within a short window; each target is checked again before use.
            if (Time.fixedTime - searchTime >= 0.08f) {
                searchTime = Time.fixedTime;
                targets.Clear();
                distinct.Clear();
                // Forward with a 180° limit covers every direction. Results are limited to 60 m,
                // line of sight and enemy teams, nearest first.
                BullseyeSearch search = new BullseyeSearch {
                    viewer = caster, searchOrigin = caster.corePosition, searchDirection = Vector3.forward,
                    maxDistanceFilter = JieStorm.Range, maxAngleFilter = 180f, filterByLoS = true,
                    teamMaskFilter = TeamMask.GetEnemyTeams(caster.teamComponent.teamIndex),
                    sortMode = BullseyeSearch.SortMode.Distance
                };
                search.RefreshCandidates();
                foreach (HurtBox hurt in search.GetResults())
                    if (JieStorm.CanSee(caster, hurt) && distinct.Add(hurt.healthComponent)) targets.Add(hurt);
                // Wraps the round-robin index into the new list, so a shorter list never leaves it
                // out of range.
                if (targets.Count > 0) nextTarget %= targets.Count;
            }
            // Each listed target is tried at most once per call, starting after the last one used.
            // With three targets, consecutive swords go to the first, second and third, then back
            // to the first.
            for (int n = 0; n < targets.Count; n++) {
                HurtBox hurt = targets[nextTarget];
                nextTarget = (nextTarget + 1) % targets.Count;
                if (JieStorm.CanSee(caster, hurt)) return hurt;
            }
            return null;
        }

        // The sword flies toward the target's current position, or along the aim ray without one. Its flight
        // time depends on distance and is clamped between 0.07 s and 0.58 s.
        private void Aim(Shot shot, Vector3 from, HurtBox target) {
            shot.from = from;
            shot.fired = Time.fixedTime;
            shot.hasTarget = target;
            shot.target = target;
            shot.hitsWorld = false;
            if (target) shot.endpoint = target.transform.position;
            else {
                Ray aim = caster.inputBank.GetAimRay();
                shot.hitsWorld = Physics.Raycast(aim, out RaycastHit hit, JieStorm.Range, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
                shot.endpoint = shot.hitsWorld ? hit.point : aim.GetPoint(JieStorm.Range);
            }
            // Flight speed is 105 m/s: 21 m takes 0.2 s, 3 m is raised to 0.07 s, and 60 m takes
            // about 0.571 s.
            float travel = Mathf.Clamp(Vector3.Distance(from, shot.endpoint) / 105f, 0.07f, 0.58f);
            // Late flights land no later than the end of the volley.
            shot.arrives = Mathf.Min(shot.fired + travel, started + Duration);
            // The visual gets at least 0.02 s even when the volley end cuts the flight short.
            JieStormEffects.Launch(from, shot.endpoint, target, Mathf.Max(0.02f, shot.arrives - shot.fired));
        }

        private void FixedUpdate() {
            // The volley ends as soon as the caster is downed.
            if (!DownedRescue.IsUp(caster)) { Destroy(this); return; }
            float age = Time.fixedTime - started;
            // Releases every sword that is due, so one long step can release several.
            while (nextSword < Swords && age >= ReleaseAt(nextSword)) {
                int slot = FanSlot(nextSword++);
                JieStormEffects.FanPose(caster, slot, out Vector3 from, out _);
                Shot shot = new Shot(); Aim(shot, from, ChooseTarget()); active.Add(shot);
            }
            for (int n = 0; n < active.Count; n++) {
                Shot shot = active[n];
                // A sword whose target died mid-flight is redirected from its current point.
                if (shot.hasTarget && !XiaoheiBallistics.IsLiveEnemy(caster, shot.target)) {
                    // phase is how far the sword had flown, so the new flight starts from its
                    // point on the old path. With no target left, it follows the aim ray.
                    float phase = Mathf.InverseLerp(shot.fired, shot.arrives, Time.fixedTime);
                    Aim(shot, JieStormEffects.FlightPoint(shot.from, shot.endpoint, phase), ChooseTarget());
                }
                // Homing: a live target's position is read again every step until arrival.
                if (shot.target) shot.endpoint = shot.target.transform.position;
                if (Time.fixedTime < shot.arrives) continue;
                if (shot.target || shot.hitsWorld) { lastHit = shot.endpoint; hasHit = true; }
                if (shot.target) {
                    WeiBonds.DirectHit(caster, shot.target.healthComponent, shot.endpoint, DinnerStrike.Sword);
                    // Each sword deals twice the caster's damage and rolls its own crit.
                    XiaoheiBallistics.HitTarget(caster, shot.target.healthComponent, shot.target, caster.damage * 2f,
                        caster.RollCrit(), DamageTypeCombo.GenericSpecial, false);
                    NarutoFx.Emit(NarutoEffect.SixPathsSpark, shot.endpoint, shot.endpoint - shot.from, 1.3f, 0.6f, shot.target.healthComponent.gameObject, 0.1f);
                }
                // n-- keeps the loop on the shot that has moved into this index.
                active.RemoveAt(n--);
            }
            // The finale waits for the 6 s mark, for every sword to be released and for every
            // flight to land.
            if (age < Duration || active.Count != 0 || nextSword < Swords) return;
            enabled = false;
            // Finale at the seal if it is still alive, otherwise at the last landing, otherwise
            // none. Coefficient 18 means 18 times the caster's damage, over a 12 m radius.
            if (XiaoheiBallistics.IsLiveEnemy(caster, seal)) JieStorm.HeavenSword(caster, seal.transform.position, 12f, 18f);
            else if (hasHit) JieStorm.HeavenSword(caster, lastHit, 12f, 18f);
            Destroy(this);
        }
    }

    /// <summary>
    /// Client-only preview for a locally controlled player, keeping one marker on the body FindSeal
    /// would lock.
    /// </summary>
    internal sealed class JieStormSight : MonoBehaviour {
        private CharacterBody body, selected;
        private GameObject preview;
        private float poll, hideUntil;

        private void Awake() => body = GetComponent<CharacterBody>();

        internal void HidePreview(float duration) {
            hideUntil = Time.time + duration;
            selected = null;
        }

        private void LateUpdate() {
            if (!NetworkClient.active || !body.hasEffectiveAuthority || !body.isPlayerControlled) return;
            // The target search runs at most every 0.07 s, while the marker follows the selected
            // body every frame.
            if (Time.time >= poll) {
                poll = Time.time + 0.07f;
                GenericSkill skill = body.skillLocator ? body.skillLocator.special : null;
                // No target is sought while the preview is hidden after a cast, while the caster
                // is dead, or when the special slot does not activate JieStorm.
                HurtBox found = Time.time >= hideUntil && body.healthComponent && body.healthComponent.alive
                    && skill && skill.skillDef && skill.activationState.stateType == typeof(JieStorm) && body.inputBank
                    ? JieStorm.FindSeal(body, body.inputBank.GetAimRay()) : null;
                selected = found ? found.healthComponent.body : null;
            }
            // The marker is created on first need and then reused, hidden whenever no living body
            // is selected.
            if (selected && !preview) preview = JieStormEffects.MakeSeal();
            if (!preview) return;
            preview.SetActive(selected && selected.healthComponent.alive);
            if (selected) preview.transform.position = JieStormEffects.SealPoint(selected);
        }

        private void OnDisable() {
            if (preview) Destroy(preview);
            preview = null;
            selected = null;
        }
    }
}
