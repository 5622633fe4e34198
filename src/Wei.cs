/*
 * Implements a furniture-throwing kit: a primary that launches catalog furniture on a cadence, a
 * secondary that grabs a nearby mob and throws it when the key is released, and a special that
 * fires a swarm of 100 pieces at enemies. Skill states check that they own their slot, then call
 * WeiCombat on the server, which picks targets through WeiAim and hands objects to WeiThrowActor.
 * Secondary and special charges are spent on the server. For a remote owner, a hidden stacking
 * buff is bumped as a receipt, and the owning client reads it to deduct its own stock. WeiBonds
 * holds server-only follow-ups that thrown objects and team members trigger.
 */
using EntityStates;
using R2API;
using RoR2;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RiftSurvivor
{
    internal static class WeiBonds
    {
        /// <summary>
        /// Server-only. Records a strike of the given kind on the victim's active marks, if any.
        /// Attackers without a team component are ignored.
        /// </summary>
        internal static void DirectHit(CharacterBody attacker, HealthComponent victim, Vector3 point, DinnerStrike strike)
        {
            if (!NetworkServer.active || !attacker || !attacker.teamComponent) return;
            XiaoheiMarks marks = XiaoheiCombat.ActiveMarks(victim);
            if (marks) marks.DinnerHit(attacker, strike, point);
        }

        internal static void OnThrowHit(
            CharacterBody wei,
            HealthComponent victim,
            Vector3 point,
            Vector3 direction,
            bool furniture)
        {
            // Every throw hit counts as a Throw strike. Only furniture hits go on to trigger the
            // follow-up from each matching owner found on the victim for Wei's team.
            if (!NetworkServer.active || !wei || !victim || !victim.body) return;
            DirectHit(wei, victim, point, DinnerStrike.Throw);
            if (!furniture) return;
            WeiVitals weiVitals = wei.GetComponent<WeiVitals>();
            if (!weiVitals) return;
            List<CharacterBody> jies = new List<CharacterBody>();
            JieSwords.FindOwner(victim, wei.teamComponent.teamIndex, jies);
            foreach (CharacterBody jie in jies)
            {
                // ClaimInstallation decides per owner whether this hit may start a follow-up. An
                // owner that is refused is skipped, and the others are still tried.
                if (!weiVitals.ClaimInstallation(jie)) continue;
                // The coroutine runs on Wei's WeiVitals component, so in Unity it stops if that
                // component is destroyed or its object is deactivated before the wait ends.
                weiVitals.StartCoroutine(Installation(jie, victim, victim.body.corePosition, direction));
            }
        }

        /// <summary>
        /// Waits one physics step, then deals 3.2 times the owner's damage to the victim if it is
        /// still alive. It then pierces a line from the victim's core position and draws a tracer
        /// up to where the pierce ended.
        /// </summary>
        private static IEnumerator Installation(CharacterBody jie, HealthComponent victim, Vector3 point, Vector3 direction)
        {
            // The hit position and direction were captured before this wait, so the pierce starts
            // where the victim's core was at impact time.
            yield return new WaitForFixedUpdate();
            if (!jie || !NetworkServer.active) yield break;
            if (victim && victim.alive) XiaoheiBallistics.HitTarget(jie, victim, victim.body.mainHurtBox,
                jie.damage * 3.2f, jie.RollCrit(), DamageTypeCombo.Generic, false);
            // A near-zero throw direction cannot give a line, so the owner's facing is used
            // instead.
            if (direction.sqrMagnitude < 0.001f) direction = jie.transform.forward;
            Vector3 end = JieBonds.PierceLine(jie, point, direction, 10f, 3.2f, victim, JieSwords.Impact);
            XiaoheiBallistics.Trace(JieSwords.PierceTracer, point, end);
        }

        internal static void TryCatch(CharacterBody shooter, HealthComponent victim, Vector3 point)
        {
            if (!NetworkServer.active || !shooter || !victim) return;
            XiaoheiCombat xiaohei = shooter.GetComponent<XiaoheiCombat>();
            // Nothing happens unless the shooter has XiaoheiCombat and the intercept succeeds, so
            // a failed catch costs no highlight and plays no lines.
            if (!xiaohei || !WeiThrowActor.TryIntercept(shooter, victim, point)) return;
            xiaohei.AddHighlight();
            XiaoheiCombat.Speak("WEIGE_PASS");
            XiaoheiCombat.Speak("WEIGE_CATCH");
        }

        internal static void OnCuiThroughDoor(CharacterBody wei, CharacterBody traveler)
        {
            // Applies only on the server, to a living traveler that has CuiVitals and is on Wei's
            // team.
            if (!NetworkServer.active || !wei || !traveler ||
                !traveler.GetComponent<CuiVitals>() || !DownedRescue.IsUp(traveler) ||
                wei.teamComponent.teamIndex != traveler.teamComponent.teamIndex) return;
            // The barrier is 12% of full health. For example, 500 full health gives a 60 barrier.
            traveler.healthComponent.AddBarrier(traveler.healthComponent.fullHealth * 0.12f);
            WeiVitals.GrantStack(wei);
            XiaoheiCombat.Speak("WEIGE_COACH");
            XiaoheiCombat.Speak("WEIGE_SHARING");
        }
    }

    /// <summary>
    /// Result of aiming a throw. Either door is set with doorPoint, or target may hold the chosen
    /// hurt box; the ray is kept as a fallback direction.
    /// </summary>
    internal struct WeiAim
    {
        internal Ray ray;
        internal HurtBox target;
        internal bool door;
        internal Vector3 doorPoint;

        /// <summary>
        /// A door aim wins outright and skips the enemy search. Otherwise the search keeps enemies
        /// within 60 m and 12 degrees that are in line of sight, sorted by angle. The best-aligned
        /// one that passes JieStorm.CanSee and is not the excluded health component becomes the
        /// target.
        /// </summary>
        internal static WeiAim Resolve(CharacterBody caster, Ray ray, HealthComponent exclude)
        {
            WeiAim aim = new WeiAim { ray = ray };
            if (WeiPortal.TryAim(caster, ray, out aim.doorPoint))
            {
                aim.door = true;
                return aim;
            }
            BullseyeSearch search = new BullseyeSearch
            {
                viewer = caster,
                searchOrigin = ray.origin,
                searchDirection = ray.direction,
                maxDistanceFilter = 60f,
                maxAngleFilter = 12f,
                filterByLoS = true,
                teamMaskFilter = TeamMask.GetEnemyTeams(caster.teamComponent.teamIndex),
                sortMode = BullseyeSearch.SortMode.Angle
            };
            search.RefreshCandidates();
            foreach (HurtBox box in search.GetResults())
            {
                if (!JieStorm.CanSee(caster, box) || box.healthComponent == exclude) continue;
                aim.target = box;
                break;
            }
            return aim;
        }

        internal Vector3 Direction(Vector3 origin)
        {
            // Aim priority is door point, then target position, then a point 120 m down the ray.
            Vector3 point = door ? doorPoint : target ? target.transform.position : ray.GetPoint(120f);
            // If the aim point is within 0.01 m of the origin, normalizing would give a zero
            // vector, so the ray direction is returned instead.
            return (point - origin).sqrMagnitude < 0.0001f ? ray.direction : (point - origin).normalized;
        }
    }

    public sealed class WeiCombat : MonoBehaviour
    {
        /// <summary>
        /// A grab candidate. distance holds the squared distance from the body's core.
        /// </summary>
        private struct Candidate
        {
            internal CharacterBody mob;
            internal float distance;
        }

        /// <summary>
        /// At 50 pieces per second, a full swarm of 100 takes about two seconds.
        /// </summary>
        private const int SwarmSize = 100;
        private const float SwarmPerSecond = 50f;
        /// <summary>
        /// Hidden stacking buffs used as counters. Their stack count replicates to the owning
        /// client, which reads it as a receipt of server-side spending.
        /// </summary>
        private static BuffDef pasteReceipt, selectReceipt;
        /// <summary>
        /// Shared by every instance, so each swarm batch id is unique across all Wei bodies.
        /// </summary>
        private static uint nextBatch;
        private CharacterBody body;
        private WeiThrowActor held;
        private readonly List<Candidate> selection = new List<Candidate>();
        private readonly List<HurtBox> swarmTargets = new List<HurtBox>();
        private bool initialSlam;
        private int nextFurniture;
        private Ray grabAim;
        private float grabbedAt, previewAt;
        private double nextM1;
        private RemoteCadence remoteM1;
        private int lastPaste, lastSelect;
        private bool trackPaste, trackSelect;
        private GameObject preview;
        private HurtBox previewTarget;
        private int swarmLeft, swarmIndex, swarmCursor;
        private float swarmCredit, nextSwarmScan;
        private uint swarmBatch;
        private Ray swarmAim;

        /// <summary>
        /// The server knows the held actor directly. Clients have no held reference and ask
        /// WeiThrowActor instead.
        /// </summary>
        internal bool Carrying => NetworkServer.active ? held && held.CanRelease : WeiThrowActor.HeldBy(body);

        /// <summary>
        /// Must run during content setup, before any body uses the receipt buffs. Registration
        /// failure throws.
        /// </summary>
        internal static void Register()
        {
            pasteReceipt = Counter("WeiAcceptedPaste");
            selectReceipt = Counter("WeiAcceptedSelection");
            WeiThrowActor.Register();
        }

        internal static void Install(GameObject prefab)
        {
            prefab.AddComponent<WeiCombat>();
            prefab.AddComponent<WeiAutoFire>();
        }

        private static BuffDef Counter(string name)
        {
            BuffDef b = ScriptableObject.CreateInstance<BuffDef>();
            b.name = name;
            b.isHidden = b.canStack = b.ignoreGrowthNectar = true;
            if (!ContentAddition.AddBuffDef(b)) throw new InvalidOperationException("Cannot register " + name);
            return b;
        }

        private void Awake() => body = GetComponent<CharacterBody>();

        /// <summary>
        /// Server-only. Moves the held object to the owner's hand each time it is called.
        /// </summary>
        internal static void UpdateHeldPose(CharacterBody owner)
        {
            WeiCombat wei = owner ? owner.GetComponent<WeiCombat>() : null;
            if (NetworkServer.active && wei && wei.held) wei.held.FollowHand();
        }

        internal static Vector3 Hand(CharacterBody owner, float radius) => Hand(owner, radius, owner.inputBank.aimDirection);

        /// <summary>
        /// The hand sits ahead of the body and to its right. Facing is flattened onto the ground
        /// plane; aiming straight up or down flattens to zero, so body forward is used. For owner
        /// radius 1 and object radius 0.2 the offset is 1.62 forward, 0.34 right and 0.57 up, then
        /// pulled clear of walls.
        /// </summary>
        private static Vector3 Hand(CharacterBody owner, float radius, Vector3 facing)
        {
            Vector3 facingDirection = Vector3.ProjectOnPlane(facing, Vector3.up).normalized;
            if (facingDirection.sqrMagnitude < 0.5f) facingDirection = owner.transform.forward;
            Vector3 desired = facingDirection * (owner.radius + radius + 0.42f) +
                Vector3.Cross(Vector3.up, facingDirection) * 0.34f + Vector3.up * (0.52f + radius * 0.25f);
            return ClearOf(owner.corePosition, desired, radius);
        }

        private static Vector3 ClearOf(Vector3 center, Vector3 offset, float radius)
        {
            Ray path = new Ray(center, offset.normalized);
            // A sphere sweep of the object's radius stops 0.06 short of any world hit, so the
            // object does not spawn inside geometry. The distance is clamped at zero when the hit
            // is immediate.
            if (Physics.SphereCast(path, radius, out RaycastHit hit, offset.magnitude,
                LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                return path.GetPoint(Mathf.Max(0f, hit.distance - 0.06f));
            return center + offset;
        }

        /// <summary>
        /// Called by WeiDelivery on the server with interval equal to the state's duration. It
        /// returns false without throwing while carrying, or while the cadence has not allowed a
        /// new shot.
        /// </summary>
        internal bool Deliver(Ray ray, float interval, HurtBox automaticTarget = null)
        {
            double now = Time.fixedTimeAsDouble;
            if (Carrying) return false;
            if (body.hasEffectiveAuthority)
            {
                if (nextM1 > now + 0.0001) return false;
                // Carries leftover time forward so steady firing does not drift: last due 1.00,
                // now 1.02, interval 0.5 gives 1.50. A due time a whole interval stale is raised to
                // now first, so idle time does not bank extra shots.
                nextM1 = (nextM1 + interval > now ? nextM1 : now - 0.0001) + interval;
            }
            else if (!remoteM1.TryAccept(now, interval)) return false;
            WeiAim aim; Vector3 hand; float speed;
            // An automatic target aims the ray and the hand straight at that hurt box, bypassing
            // aim resolution.
            if (automaticTarget)
            {
                Vector3 toTarget = automaticTarget.transform.position - body.aimOrigin;
                aim = new WeiAim { ray = new Ray(body.aimOrigin, toTarget.normalized), target = automaticTarget };
                hand = Hand(body, 0.2f, toTarget);
            }
            else
            {
                aim = WeiAim.Resolve(body, ray, null);
                hand = Hand(body, 0.2f);
            }
            // A successful WeiVitals spend raises the throw speed from 3.2 to 4.
            speed = WeiVitals.TrySpend(body) ? 4f : 3.2f;
            WeiThrowActor.MakeFurnitureKind(body, hand, (FurnitureKind)nextFurniture)
                .Launch(body, aim, speed, DamageTypeCombo.GenericPrimary, false, 0u, null);
            // Furniture kinds cycle in catalog order. With 5 kinds the sequence is 0, 1, 2, 3, 4,
            // 0.
            nextFurniture = (nextFurniture + 1) % FurnitureCatalog.Count;
            return true;
        }

        internal static bool Grabbable(CharacterBody caster, CharacterBody mob)
        {
            // hasEffectiveAuthority restricts grabs to bodies this machine controls. Players,
            // bosses, champions, BeetleQueen-hull bodies, mobs already held by a throw actor and
            // unseen mobs are refused.
            return mob && mob != caster && mob.healthComponent && mob.healthComponent.alive && mob.hasEffectiveAuthority &&
                !mob.isPlayerControlled && !mob.isBoss && !mob.isChampion && mob.hullClassification != HullClassification.BeetleQueen &&
                !WeiThrowActor.Occupied(mob.healthComponent) && JieStorm.CanSee(caster, mob.mainHurtBox);
        }

        /// <summary>
        /// True when no world geometry blocks the segment.
        /// </summary>
        private static bool Line(Vector3 from, Vector3 to) =>
            !Physics.Linecast(from, to, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);

        /// <summary>
        /// Fills selection with grabbable mobs within 25 m (compared as 625 squared) that have a
        /// clear line from the aim origin. The aimed body is held apart and added only when no
        /// other candidate qualifies. Sorting puts the nearest first.
        /// </summary>
        private void Collect(WeiAim aim)
        {
            selection.Clear();
            Vector3 core = body.corePosition;
            CharacterBody exact = aim.target ? aim.target.healthComponent.body : null;
            Candidate first = new Candidate();
            foreach (CharacterBody mob in CharacterBody.readOnlyInstancesList)
            {
                if (!Grabbable(body, mob)) continue;
                Vector3 position = mob.corePosition, delta = position - core;
                float distance = delta.sqrMagnitude;
                if (distance > 25f * 25f || !Line(body.aimOrigin, position)) continue;
                Candidate candidate = new Candidate { mob = mob, distance = distance };
                if (mob == exact) first = candidate;
                else selection.Add(candidate);
            }
            if (selection.Count == 0 && first.mob) selection.Add(first);
            selection.Sort((a, b) => a.distance.CompareTo(b.distance));
        }

        internal void Cut(Ray ray)
        {
            // Cut only checks that a secondary charge is available. The charge is spent later, in
            // Paste.
            if (held || body.skillLocator.secondary.stock < 1) return;
            WeiAim aim = WeiAim.Resolve(body, ray, null);
            Collect(aim);
            if (selection.Count == 0) return;
            CharacterBody mob = selection[0].mob;
            // initialSlam is true only when the grabbed mob is the one under the crosshair. Paste
            // needs this to allow a slam.
            initialSlam = aim.target && aim.target.healthComponent.body == mob;
            grabAim = ray;
            grabbedAt = Time.fixedTime;
            // GrabMob can return null, which leaves nothing held and makes Paste a no-op.
            held = WeiThrowActor.GrabMob(body, mob);
        }

        internal void Paste(Ray ray)
        {
            if (!held) return;
            WeiThrowActor actor = held;
            // held is cleared before any check, so every exit path leaves nothing carried. A
            // failed release or unpaid charge cancels the actor.
            held = null;
            if (!actor.CanRelease || !TryPay(false)) { actor.Cancel(); return; }
            // The passenger is excluded so the carried mob cannot be chosen as its own target.
            WeiAim aim = WeiAim.Resolve(body, ray, actor.Passenger);
            // Aim counts as unchanged when the origin moved less than 2 m and the direction turned
            // less than about 12 degrees (dot product above 0.9781).
            bool sameAim = (grabAim.origin - ray.origin).sqrMagnitude < 4f && Vector3.Dot(grabAim.direction, ray.direction) > 0.9781f;
            // A slam needs an initial aimed grab and no new door or target at release. The release
            // must also come within 0.24 s of the grab, or with the aim unchanged.
            bool slam = initialSlam && !aim.door && !aim.target && (Time.fixedTime - grabbedAt < 0.24f || sameAim);
            actor.Launch(body, aim, WeiVitals.TrySpend(body) ? 7.5f : 6f, DamageTypeCombo.GenericSecondary, slam, 0u, null);
        }

        internal void SummonSwarm(Ray ray)
        {
            // Only one swarm runs at a time. The special charge is spent before anything is
            // emitted.
            if (swarmLeft > 0 || !TryPay(true)) return;
            SkillSpectacle.Emit(SpectacleKind.SelectAll, body.footPosition + Vector3.up * 0.12f, Vector3.up, 4.5f, 0u);
            // Batch id zero is skipped when the shared counter wraps. Deliver and Paste launch
            // with zero.
            swarmBatch = nextBatch = nextBatch + 1u;
            if (swarmBatch == 0u) swarmBatch = nextBatch = nextBatch + 1u;
            swarmAim = ray;
            swarmLeft = SwarmSize;
            swarmIndex = 0;
            // Starting credit at 1 and the scan time at 0 makes the first step launch at once with
            // a fresh target list.
            swarmCredit = 1f;
            nextSwarmScan = 0f;
        }

        private void AdvanceSwarm()
        {
            // Going down cancels the rest of the swarm.
            if (!DownedRescue.IsUp(body)) { swarmLeft = 0; return; }
            // Credit builds at 50 per second and each launch spends 1. At a 1/60 s step, credit
            // runs 1.83, then 1.67, and so on, giving one piece per step with an extra piece now
            // and then.
            swarmCredit += Time.fixedDeltaTime * SwarmPerSecond;
            while (swarmCredit >= 1f && swarmLeft > 0)
            {
                FurnitureKind kind = (FurnitureKind)(swarmIndex % FurnitureCatalog.Count);
                // Pieces are spread on a golden-angle spiral around the body, 2.5 to 6.1 m out and
                // 1.5 to 5.1 m up. Index 6 lands at 105 degrees, 4.9 m out and 2.4 m up.
                Vector3 desired = Quaternion.AngleAxis(swarmIndex * 137.508f, Vector3.up) *
                    Vector3.forward * (2.5f + swarmIndex % 4 * 1.2f) + Vector3.up * (1.5f + swarmIndex % 5 * 0.9f);
                swarmIndex++;
                WeiAim aim = new WeiAim { ray = swarmAim, target = NextSwarmTarget() };
                WeiThrowActor.MakeFurnitureKind(body, ClearOf(body.corePosition, desired, FurnitureCatalog.Radius(kind)), kind)
                    .Launch(body, aim, 4f, DamageTypeCombo.GenericSpecial, false, swarmBatch, this);
                swarmCredit--; swarmLeft--;
            }
        }

        /// <summary>
        /// Rebuilds the candidate list at most every 0.15 s. It then walks a round-robin cursor so
        /// successive calls spread across targets, and returns the first live enemy. It returns
        /// null when the list is empty or no entry is alive; an empty list skips the loop, so the
        /// modulo never divides by zero.
        /// </summary>
        internal HurtBox NextSwarmTarget()
        {
            if (Time.fixedTime >= nextSwarmScan)
            {
                nextSwarmScan = Time.fixedTime + 0.15f;
                swarmTargets.Clear();
                foreach (CharacterBody mob in CharacterBody.readOnlyInstancesList)
                {
                    HurtBox box = mob ? mob.mainHurtBox : null;
                    if (box && WeiAutoFire.Valid(body, box)) swarmTargets.Add(box);
                }
            }
            for (int checks = swarmTargets.Count; checks > 0; checks--)
            {
                swarmCursor = (swarmCursor + 1) % swarmTargets.Count;
                HurtBox box = swarmTargets[swarmCursor];
                if (XiaoheiBallistics.IsLiveEnemy(body, box)) return box;
            }
            return null;
        }

        /// <summary>
        /// Spends through CuiServerCharges on the server. For a body whose authority is a remote
        /// client, the receipt count cycles 1 to 127 (126 becomes 127, 127 becomes 1), so it never
        /// returns to zero once a payment is made.
        /// </summary>
        private bool TryPay(bool special)
        {
            GenericSkill slot = special ? body.skillLocator.special : body.skillLocator.secondary;
            if (!CuiServerCharges.TrySpend(body, slot, false)) return false;
            if (!body.hasEffectiveAuthority)
            {
                BuffDef receipt = special ? selectReceipt : pasteReceipt;
                body.SetBuffCount(receipt.buffIndex, body.GetBuffCount(receipt) % 127 + 1);
            }
            return true;
        }

        /// <summary>
        /// Records the receipt count once, as the baseline, before the first deduction is read.
        /// </summary>
        internal void AwaitReceipt(bool special)
        {
            if (special && !trackSelect) { lastSelect = body.GetBuffCount(selectReceipt); trackSelect = true; }
            if (!special && !trackPaste) { lastPaste = body.GetBuffCount(pasteReceipt); trackPaste = true; }
        }

        private void Receive(GenericSkill slot, BuffDef buff, Type expected, ref int previous)
        {
            int current = body.GetBuffCount(buff);
            // Steps are counted modulo 127. Going from 126 to 2 passes 127 and 1, so (2 - 126 +
            // 127) % 127 = 3. A count of zero means no receipt has arrived yet.
            int delta = current == 0 ? 0 : (current - previous + 127) % 127;
            previous = current;
            // Stock is deducted only while the slot still shows the expected skill, and never
            // below zero.
            if (delta > 0 && slot && slot.activationState.stateType == expected)
                slot.DeductStock(Mathf.Min(slot.stock, delta));
        }

        private void FixedUpdate()
        {
            if (NetworkServer.active && swarmLeft > 0) AdvanceSwarm();
            if (NetworkServer.active && held)
            {
                EntityState secondary = body.skillLocator.secondary.stateMachine.state;
                // The grab is dropped if the body goes down or the secondary machine leaves both
                // WeiCut and WeiPaste.
                if (!DownedRescue.IsUp(body) || (!(secondary is WeiCut) && !(secondary is WeiPaste)))
                { held.Cancel(); held = null; }
                // While something is held, the server returns early, so the swarm above keeps
                // advancing but receipt handling below is skipped.
                return;
            }
            // Receipts are read only on an owning client that is not the server, because the
            // server deducted its own stock when it paid.
            if (NetworkServer.active || !body.hasEffectiveAuthority) return;
            if (trackPaste) Receive(body.skillLocator.secondary, pasteReceipt, typeof(WeiCut), ref lastPaste);
            if (trackSelect) Receive(body.skillLocator.special, selectReceipt, typeof(WeiSelectAll), ref lastSelect);
        }

        private void LateUpdate()
        {
            // The preview frame is only for the local owning player while up. In any other case it
            // is hidden.
            if (!NetworkClient.active || !body.hasEffectiveAuthority || !body.isPlayerControlled ||
                !body.inputBank || !DownedRescue.IsUp(body))
            {
                if (preview) preview.SetActive(false);
                return;
            }
            // Aim is re-resolved every 0.06 s, excluding the held mob, to limit searches.
            if (Time.time >= previewAt)
            {
                previewAt = Time.time + 0.06f;
                WeiAim aim = WeiAim.Resolve(body, body.inputBank.GetAimRay(), WeiThrowActor.HeldBy(body));
                previewTarget = aim.target;
            }
            if (previewTarget && !preview) preview = WeiFurnitureArt.Frame(false);
            if (!preview) return;
            bool visible = previewTarget && previewTarget.healthComponent && previewTarget.healthComponent.alive &&
                previewTarget.healthComponent.body;
            preview.SetActive(visible);
            if (!visible) return;
            CharacterBody mob = previewTarget.healthComponent.body;
            preview.transform.position = mob.corePosition;
            // Frame scale is 1.6 times the mob radius, clamped to 0.8..7. Radius 1 gives 1.6, and
            // radius 0.3 gives 0.48, raised to 0.8.
            preview.transform.localScale = Vector3.one * Mathf.Clamp(mob.radius * 1.6f, 0.8f, 7f);
        }

        private void OnDisable()
        {
            if (preview) Destroy(preview);
            if (NetworkServer.active && held) held.Cancel();
        }
    }

    /// <summary>
    /// Base for the four skill states. It verifies that the slot is owned and equipped, fixes one
    /// aim direction that is shared with the network, then calls Begin.
    /// </summary>
    public abstract class WeiThrowState : BaseSkillState
    {
        internal Vector3 direction;
        protected abstract SkillSlot Slot { get; }
        protected WeiCombat Combat { get; private set; }
        protected Ray Aim { get; private set; }
        protected virtual System.Type Equipped => GetType();
        protected virtual float Duration => 0.17f;
        protected virtual bool UsesAimMode => true;

        public override void OnEnter()
        {
            base.OnEnter();
            GenericSkill slot = skillLocator ? skillLocator.GetSkill(Slot) : null;
            // If this state is not the active skill of its slot, or the body cannot act, Begin
            // never runs and Combat stays null.
            if (!slot || slot.stateMachine != outer || slot.activationState.stateType != Equipped ||
                !inputBank || !healthComponent || !healthComponent.alive) return;
            Combat = GetComponent<WeiCombat>(); if (!Combat) return;
            Ray ray = GetAimRay();
            // A direction set before entry (deserialized or passed in) overrides the aim ray.
            // Otherwise the ray's own direction is stored so it serializes.
            if (direction.sqrMagnitude > 0.5f) ray.direction = direction; else direction = ray.direction;
            Aim = ray; if (UsesAimMode) StartAimMode(ray, 0.5f); Begin();
        }

        protected abstract void Begin();

        public override void OnSerialize(UnityEngine.Networking.NetworkWriter writer)
        { base.OnSerialize(writer); writer.Write(direction); }

        public override void OnDeserialize(UnityEngine.Networking.NetworkReader reader)
        {
            base.OnDeserialize(reader); Vector3 value = reader.ReadVector3();
            // Only roughly unit vectors are accepted. Anything else leaves direction at zero, so
            // the receiver falls back to its own aim ray.
            if (value.sqrMagnitude > 0.5f && value.sqrMagnitude < 1.5f) direction = value.normalized;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the authority ends the state, after Duration has elapsed.
            if (isAuthority && fixedAge >= Duration) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }

    public sealed class WeiDelivery : WeiThrowState
    {
        private bool automatic;
        private HurtBoxReference target;

        protected override SkillSlot Slot => SkillSlot.Primary;
        /// <summary>
        /// The duration is the inverse of attack speed, with attack speed floored at 0.1, so at
        /// most 10 s. It also sets the server's cadence interval.
        /// </summary>
        protected override float Duration => 1f / Mathf.Max(0.1f, attackSpeedStat);
        protected override bool UsesAimMode => !automatic;

        internal void SetAutomaticTarget(HurtBox selected)
        {
            automatic = true;
            target = HurtBoxReference.FromHurtBox(selected);
        }

        /// <summary>
        /// Write order (direction, flag, then target only when automatic) must match OnDeserialize.
        /// </summary>
        public override void OnSerialize(UnityEngine.Networking.NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(automatic);
            if (automatic) target.Write(writer);
        }

        public override void OnDeserialize(UnityEngine.Networking.NetworkReader reader)
        {
            base.OnDeserialize(reader);
            automatic = reader.ReadBoolean();
            if (automatic) target.Read(reader);
        }

        protected override void Begin()
        {
            if (NetworkServer.active)
            {
                HurtBox exact = null;
                if (automatic)
                {
                    WeiAutoFire policy = GetComponent<WeiAutoFire>();
                    // Automatic shots need the auto-fire component ready and a WeiDeliverySkillDef
                    // primary. The target is revalidated, or a new one acquired, before firing.
                    if (!policy || !policy.BodyReady() || !(skillLocator.primary.skillDef is WeiDeliverySkillDef)) return;
                    exact = WeiAutoFire.ValidateOrAcquire(characterBody, target.ResolveHurtBox());
                    if (!exact) return;
                }
                // A shot the server rejects returns before the cadence notice and the sound.
                if (!Combat.Deliver(Aim, Duration, exact)) return;
            }
            if (isAuthority && characterBody.isPlayerControlled)
                GetComponent<WeiAutoFire>().ShotStarted(Duration);
            Util.PlaySound("Play_commando_M2_grenade_throw", gameObject);
        }
    }

    public sealed class WeiCut : WeiThrowState
    {
        protected override SkillSlot Slot => SkillSlot.Secondary;
        /// <summary>
        /// An infinite duration keeps the base class from ending the state. It ends through the
        /// paste transition instead.
        /// </summary>
        protected override float Duration => float.PositiveInfinity;
        protected override bool UsesAimMode => false;

        protected override void Begin()
        {
            // On the server the grab happens immediately. An owning client only starts watching
            // for the paste receipt.
            if (NetworkServer.active) { Combat.Cut(Aim); return; }
            if (isAuthority) Combat.AwaitReceipt(false);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;
            // Without Combat (a failed OnEnter) or while downed, the state returns to main.
            if (!Combat || !DownedRescue.IsUp(characterBody)) { outer.SetNextStateToMain(); return; }
            // A player holding the key keeps carrying. Once released, or for non-player bodies on
            // the next step, the state moves to WeiPaste with the current aim direction.
            if (characterBody.isPlayerControlled && IsKeyDownAuthority())
            {
                if (Combat.Carrying) StartAimMode(0.25f);
                return;
            }
            outer.SetNextState(new WeiPaste { direction = GetAimRay().direction });
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    public sealed class WeiPaste : WeiThrowState
    {
        protected override SkillSlot Slot => SkillSlot.Secondary;
        /// <summary>
        /// The secondary slot's activation state is WeiCut, so OnEnter checks against that type.
        /// </summary>
        protected override System.Type Equipped => typeof(WeiCut);
        protected override void Begin()
        {
            if (NetworkServer.active) Combat.Paste(Aim);
        }
    }

    public sealed class WeiSelectAll : WeiThrowState
    {
        protected override SkillSlot Slot => SkillSlot.Special;

        protected override void Begin()
        {
            // On the server the swarm starts at once. An owning client only starts watching for
            // the select receipt.
            if (NetworkServer.active) { Combat.SummonSwarm(Aim); return; }
            if (isAuthority) Combat.AwaitReceipt(true);
        }
    }
}
