/*
 * A server-simulated homing blade that flies out, sticks into an enemy hurt box or a world
 * surface, and is later recalled to dock on its owner's rack. On the server, FixedUpdate drives
 * the phases Outbound, then Attached or Planted, then Returning, Docking and finally Retired, and
 * it reports to the rack through Plant, ClaimReturnSocket and Forget. Each send carries the phase,
 * position and heading, plus socket data while attached. Clients either interpolate between
 * samples in LateUpdate or rebuild the pose from the replicated hurt box. Launch must run before
 * the first FixedUpdate, and recall starts from outside through BeginReturn.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace RiftSurvivor {
    // The +Y blade. Its flight belongs to the server. Clients do no physics: they
    // interpolate the last two authoritative samples between FixedUpdates.
    //
    // Every sample carries the heading as well as the position, so clients never
    // have to derive the blade's orientation from successive positions.
    public sealed class JieAzureSword : NetworkBehaviour {
        /// <summary>
        /// Sent as a single byte and cast back on clients, so both ends must share this member
        /// order.
        /// </summary>
        private enum Phase : byte { Outbound, Attached, Planted, Returning, Docking, Retired }

        /// <summary>
        /// Blade thickness in metres, used by every sphere cast and overlap below.
        /// </summary>
        private const float Radius = 0.085f;
        /// <summary>
        /// Speeds are in metres per second. With a 0.02 s fixed step, Outbound covers 0.94 m per
        /// tick and Returning covers 1.36 m.
        /// </summary>
        private const float OutSpeed = 47f;
        private const float ReturnSpeed = 68f;
        /// <summary>
        /// Also serves as the client interpolation window, so a new sample is fully reached 0.05 s
        /// after it arrives.
        /// </summary>
        private const float SendInterval = 0.05f;
        private Phase phase = Phase.Outbound;
        private JieSwords rack;
        private CharacterBody owner;
        private HurtBox target;
        private HurtBox attachment;
        private HurtBox recallAttachment;
        private HealthComponent attachedHealth;
        /// <summary>
        /// hadLock is true only while a lock exists; once retargeting finds nothing it drops to
        /// false and the blade flies straight.
        /// </summary>
        private bool hadLock, crit, frozen;
        private float flightTime, dockTime;
        private int dockSlot;
        private TrailRenderer[] trails;
        private Transform visual;
        /// <summary>
        /// Pose relative to the struck hurt box's transform, not world space.
        /// </summary>
        private Vector3 socketPoint, socketForward;
        private Vector3 destination;
        /// <summary>
        /// Index into the victim's hurt box group plus the victim's net id, which lets clients find
        /// the same hurt box.
        /// </summary>
        private short socketIndex;
        private NetworkInstanceId socketBody;
        /// <summary>
        /// Fixed buffers for the non-allocating queries; a completely filled buffer triggers the
        /// allocating fallback.
        /// </summary>
        private readonly Collider[] overlapBuffer = new Collider[12];
        private readonly RaycastHit[] castBuffer = new RaycastHit[24];
        /// <summary>
        /// Victims already struck during the current return, so each one takes at most one recall
        /// hit.
        /// </summary>
        private HashSet<HealthComponent> returnedHits;
        private Vector3 fromSample, lastSample;
        private float sampleAt;

        /// <summary>
        /// Non-null only while the blade is stuck in a living host.
        /// </summary>
        internal HealthComponent AttachedHealth => attachedHealth;

        /// <summary>
        /// Server-side setup. Crit is rolled once per outbound flight and rolled again in
        /// BeginReturn.
        /// </summary>
        internal void Launch(JieSwords source, CharacterBody caster, HurtBox lockTarget) {
            rack = source;
            owner = caster;
            target = lockTarget;
            hadLock = target;
            crit = owner.RollCrit();
        }

        public override void OnStartClient() {
            base.OnStartClient();
            // The visual is a child so it can be rescaled during Docking without affecting the
            // networked transform.
            visual = new GameObject("AzureBlade").transform;
            visual.SetParent(transform, false);
            visual.localScale = new Vector3(1.75f, 1.75f, 1.5f);
            JieSwordArt.Attach(visual, JieSwordArt.Jade);
            trails = JieSwordArt.Trail(transform, JieSwordArt.Jade, .30f, .23f);
        }

        public override float GetNetworkSendInterval() => SendInterval;

        /// <summary>
        /// Every call writes the full state and reports it as changed. Socket fields are appended
        /// only while Attached, and OnDeserialize reads them under the same condition after the
        /// phase byte, so the field order must match.
        /// </summary>
        public override bool OnSerialize(NetworkWriter writer, bool initialState) {
            writer.Write((byte)phase);
            writer.Write(transform.position);
            writer.Write(transform.forward);
            if (phase == Phase.Attached) {
                writer.Write(socketBody);
                writer.Write(socketIndex);
                writer.Write(socketPoint);
                writer.Write(socketForward);
            }
            return true;
        }

        public override void OnDeserialize(NetworkReader reader, bool initialState) {
            Phase old = phase;
            phase = (Phase)reader.ReadByte();
            // Interpolation starts from wherever this client currently shows the blade, not from
            // the previous sample.
            fromSample = transform.position;
            lastSample = reader.ReadVector3();
            transform.rotation = Util.QuaternionSafeLookRotation(reader.ReadVector3());
            sampleAt = Time.time;
            // A phase change or a planted blade snaps to the sample instead of gliding.
            if (initialState || phase != old || phase == Phase.Planted)
                fromSample = transform.position = lastSample;
            if (phase == Phase.Attached) {
                socketBody = reader.ReadNetworkId();
                socketIndex = reader.ReadInt16();
                socketPoint = reader.ReadVector3();
                socketForward = reader.ReadVector3();
                // Cleared so that LateUpdate resolves the hurt box again from the freshly received
                // id and index.
                attachment = null;
            }
        }

        private void LateUpdate() {
            if (visual && phase == Phase.Docking)
                visual.localScale = Vector3.Lerp(visual.localScale, Vector3.one * 1.02f, Time.deltaTime * 16f);
            if (trails != null) foreach (TrailRenderer trail in trails)
                trail.emitting = phase == Phase.Outbound || phase == Phase.Returning || phase == Phase.Docking;
            // On the server the transform is already authoritative from FixedUpdate, so only
            // visuals run here.
            if (NetworkServer.active) return;
            if (phase == Phase.Attached) {
                if (!attachment) {
                    GameObject victim = ClientScene.FindLocalObject(socketBody);
                    CharacterBody body = victim ? victim.GetComponent<CharacterBody>() : null;
                    HurtBoxGroup group = body ? body.hurtBoxGroup : null;
                    if (group && socketIndex >= 0 && socketIndex < group.hurtBoxes.Length)
                        attachment = group.hurtBoxes[socketIndex];
                }
                // A missing hurt box means the victim is gone, or not yet
                // replicated to this client. Hold the last position either way.
                if (attachment && attachment.healthComponent && attachment.healthComponent.alive) {
                    FollowAttachment();
                    return;
                }
            }
            else if (phase == Phase.Outbound || phase == Phase.Returning || phase == Phase.Docking)
                transform.position = Vector3.Lerp(fromSample, lastSample, (Time.time - sampleAt) / SendInterval);
        }

        private void FixedUpdate() {
            if (!NetworkServer.active || phase == Phase.Retired) return;
            // A dead, disabled or missing owner retires the blade in any phase.
            if (!owner || !owner.isActiveAndEnabled || !owner.healthComponent || !owner.healthComponent.alive) { Retire(); return; }
            if (phase == Phase.Attached) {
                if (attachment && attachedHealth && attachedHealth.alive) { FollowAttachment(); return; }
                // The host died or vanished: take its last pose unless frozen,
                // then stay planted there.
                if (attachment && !frozen) FollowAttachment();
                attachment = null;
                attachedHealth = null;
                phase = Phase.Planted;
                SetDirtyBit(1u);
                return;
            }
            // A planted blade stays put until it is recalled or retired.
            if (phase == Phase.Planted) return;
            if (phase == Phase.Docking) {
                dockTime += Time.fixedDeltaTime;
                JieSwordRackVisual.SocketPose(owner, dockSlot, out Vector3 point, out Quaternion rotation);
                transform.position = Vector3.MoveTowards(transform.position, point, ReturnSpeed * Time.fixedDeltaTime);
                transform.rotation = Quaternion.Slerp(transform.rotation, rotation, 16f * Time.fixedDeltaTime);
                SetDirtyBit(1u);
                // Reads as (at least 0.16 s elapsed and within 0.05 m of the socket) or 0.45 s
                // elapsed, so docking always ends.
                if (dockTime >= .16f && (transform.position - point).sqrMagnitude < .0025f || dockTime >= .45f)
                    Retire();
                return;
            }
            Vector3 origin = transform.position;
            bool returning = phase == Phase.Returning;
            Vector3 turned = returning ? (destination - origin).normalized : TurnToTarget(origin);
            // The return step is clamped to the remaining distance so the blade lands exactly on
            // the destination. Example: with 0.5 m left, 1.36 m becomes 0.5 m, which lets the
            // check below switch to Docking.
            float step = returning ? Mathf.Min(ReturnSpeed * Time.fixedDeltaTime, Vector3.Distance(origin, destination)) : OutSpeed * Time.fixedDeltaTime;
            // A degenerate heading, such as a zero vector when already at the destination, keeps
            // the current facing.
            if (turned.sqrMagnitude > .5f) transform.rotation = Util.QuaternionSafeLookRotation(turned);
            else turned = transform.forward;
            Advance(origin, turned, step, returning);
            if (phase == Phase.Outbound) {
                flightTime += Time.fixedDeltaTime;
                // An outbound blade that strikes nothing retires after 4 s.
                if (flightTime >= 4f) Retire();
            }
            if (phase == Phase.Returning && (transform.position - destination).sqrMagnitude < 1e-5f) {
                phase = Phase.Docking;
                SetDirtyBit(1u);
            }
        }

        // When the locked target is no longer a live enemy, pick a new one along
        // the blade's current heading instead of steering toward a dead entry.
        private Vector3 TurnToTarget(Vector3 origin) {
            Vector3 heading = transform.forward;
            // A dead lock is replaced by a search along the current heading. If the search finds
            // nothing, hadLock goes false and no further searches happen.
            if (hadLock && !XiaoheiBallistics.IsLiveEnemy(owner, target)) {
                target = JieSwords.FindTarget(owner, new Ray(origin, heading), true);
                hadLock = target;
            }
            if (!target) return heading;
            Vector3 toTarget = target.transform.position - origin;
            if (toTarget.sqrMagnitude < .0001f) return heading;
            // Beyond 3 m the blade turns toward the target at a limited rate;
            // closer than that it aims straight at it.
            if (toTarget.sqrMagnitude >= 9f)
                return Vector3.RotateTowards(heading, toTarget.normalized, 13f * Time.fixedDeltaTime, 0f).normalized;
            return toTarget.normalized;
        }

        private void Advance(Vector3 origin, Vector3 heading, float step, bool returning) {
            Ray ray = new Ray(origin, heading);
            // Starting inside world geometry: a returning blade retires, and an outbound blade
            // plants where it stands.
            if (Physics.CheckSphere(origin, .008f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) {
                if (returning) Retire();
                else Plant(null, origin, heading);
                return;
            }
            bool spherical = Physics.SphereCast(ray, Radius, out RaycastHit sphericalWorld, step, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            // SphereCast's touching-contact distance is unreliable when a fast
            // blade grazes a tree. Keep the narrow centre ray as an independent
            // world limit and still retain the actual sphere hits below.
            bool linear = Physics.Raycast(ray, out RaycastHit linearWorld, step, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            bool world = spherical || linear;
            // Travel is limited by the nearer of the two world hits, then pulled back 5 mm so the
            // blade rests just off the surface.
            float worldDistance = Mathf.Min(spherical ? sphericalWorld.distance : step, linear ? linearWorld.distance : step);
            if (world) worldDistance = Mathf.Max(0f, worldDistance - .005f);
            int mask = LayerIndex.entityPrecise.mask;
            Collider[] stationary = overlapBuffer;
            // Enemies already touching the start point are tested first, because a sphere cast
            // does not report colliders that the sphere overlaps at its origin.
            int stationaryCount = Physics.OverlapSphereNonAlloc(origin, Radius, stationary, mask, QueryTriggerInteraction.Collide);
            if (stationaryCount == stationary.Length) { stationary = Physics.OverlapSphere(origin, Radius, mask, QueryTriggerInteraction.Collide); stationaryCount = stationary.Length; }
            for (int i = 0; i < stationaryCount; i++) {
                Collider instant = stationary[i];
                if (Contact(instant, instant.ClosestPoint(origin), origin, heading, returning)) return;
            }
            // The entity sweep stops at worldDistance, so nothing behind a wall can be hit.
            if (worldDistance > 1e-5f) {
                RaycastHit[] struck = castBuffer;
                int hits = Physics.SphereCastNonAlloc(ray, Radius, struck, worldDistance, mask, QueryTriggerInteraction.Collide);
                if (hits == struck.Length) { struck = Physics.SphereCastAll(ray, Radius, worldDistance, mask, QueryTriggerInteraction.Collide); hits = struck.Length; }
                // Sorted nearest first, so an outbound blade sticks in the first enemy along its
                // path.
                Array.Sort(struck, 0, hits, DistanceComparer.Instance);
                for (int i = 0; i < hits; i++) {
                    RaycastHit hit = struck[i];
                    // Hits at zero distance overlap at the start and carry no usable point, so the
                    // closest point on the collider is used.
                    Vector3 point = hit.distance > 1e-5f ? hit.point : hit.collider.ClosestPoint(origin);
                    if (Contact(hit.collider, point, origin, heading, returning)) return;
                }
            }
            // The blade moves even on a world hit, so it plants or retires at the surface rather
            // than at the origin.
            transform.position = origin + heading * worldDistance;
            if (world) {
                if (returning) Retire();
                else Plant(null, transform.position, heading);
            }
            else SetDirtyBit(1u);
        }

        /// <summary>
        /// Returns true only when an outbound blade plants in an enemy, which ends Advance.
        /// Returning hits return false, so the blade passes through and can strike several enemies
        /// in one sweep. The linecast rejects contacts that lie behind world geometry.
        /// </summary>
        private bool Contact(Collider collider, Vector3 point, Vector3 origin, Vector3 heading, bool returning) {
            HurtBox hurt = collider ? collider.GetComponent<HurtBox>() : null;
            if (!XiaoheiBallistics.IsLiveEnemy(owner, hurt) || Physics.Linecast(origin, point, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return false;
            if (returning) { ReturnHit(hurt, point); return false; }
            Plant(hurt, point, heading);
            WeiBonds.DirectHit(owner, hurt.healthComponent, point, DinnerStrike.Sword);
            XiaoheiBallistics.HitTarget(owner, hurt.healthComponent, hurt, owner.damage * 1.6f, crit, DamageTypeCombo.GenericPrimary, false);
            HitFlash(point, heading);
            NarutoFx.Emit(NarutoEffect.MinatoSpark, point, heading, 1f, .3f, owner.gameObject, .06f);
            return true;
        }

        private void Plant(HurtBox hurt, Vector3 point, Vector3 flight) {
            // The rack's slot number drives the fan spin below.
            int slot = rack.Plant(this);
            // Each planted blade is spun 40 degrees further about its flight axis
            // and tilted toward that spin, so grips planted along the same line
            // fan out instead of stacking.
            Vector3 across = Vector3.Cross(Mathf.Abs(flight.y) > .95f ? Vector3.forward : Vector3.up, flight).normalized;
            float spin = slot * Mathf.PI / 4.5f;
            Vector3 spun = across * Mathf.Cos(spin) + Vector3.Cross(flight, across) * Mathf.Sin(spin);
            Vector3 up = (flight + .55f * spun).normalized;
            transform.SetPositionAndRotation(point, Util.QuaternionSafeLookRotation(up));
            phase = hurt ? Phase.Attached : Phase.Planted;
            attachment = hurt;
            if (hurt) {
                attachedHealth = hurt.healthComponent;
                socketBody = attachedHealth.body.netId;
                socketIndex = hurt.indexInGroup;
                // Stored in the hurt box's local space so FollowAttachment tracks the hurt box as
                // it animates.
                socketPoint = hurt.transform.InverseTransformPoint(point);
                socketForward = hurt.transform.InverseTransformDirection(up);
            }
            SetDirtyBit(1u);
        }

        private void FollowAttachment() {
            transform.SetPositionAndRotation(attachment.transform.TransformPoint(socketPoint), Util.QuaternionSafeLookRotation(attachment.transform.TransformDirection(socketForward)));
        }

        /// <summary>
        /// Takes the current pose once and sets frozen, so later steps stop re-reading a dying
        /// body's transform.
        /// </summary>
        internal void FreezeAtDeath(HealthComponent victim) {
            if (phase != Phase.Attached || attachedHealth != victim || !attachment) return;
            FollowAttachment();
            frozen = true;
        }

        internal void BeginReturn(Vector3 endpoint) {
            // The blade leaves from its current stuck pose. The host it was in is kept as
            // recallAttachment for HitAttachment.
            if (phase == Phase.Attached && attachment && !frozen) FollowAttachment();
            recallAttachment = attachment;
            attachment = null;
            attachedHealth = null;
            destination = endpoint;
            // Without a rack, docking targets slot 0.
            dockSlot = rack ? rack.ClaimReturnSocket() : 0;
            returnedHits = new HashSet<HealthComponent>();
            crit = owner.RollCrit();
            phase = Phase.Returning;
            Vector3 toward = destination - transform.position;
            if (toward.sqrMagnitude > 1e-5f) transform.rotation = Util.QuaternionSafeLookRotation(toward);
            SetDirtyBit(1u);
        }

        /// <summary>
        /// Strikes the host the blade was recalled from. Because this goes through ReturnHit, that
        /// host is not hit a second time by the sweep.
        /// </summary>
        internal void HitAttachment() {
            if (XiaoheiBallistics.IsLiveEnemy(owner, recallAttachment)) ReturnHit(recallAttachment, transform.position);
            recallAttachment = null;
        }

        private void ReturnHit(HurtBox hurt, Vector3 point) {
            HealthComponent victim = hurt.healthComponent;
            // A duplicate victim is ignored, including one reached again through a different hurt
            // box.
            if (!returnedHits.Add(victim)) return;
            WeiBonds.DirectHit(owner, victim, point, DinnerStrike.Sword);
            // Recall hits use a 1.8× multiplier, compared with 1.6× for the outbound hit.
            XiaoheiBallistics.HitTarget(owner, victim, hurt, owner.damage * 1.8f, crit, DamageTypeCombo.GenericSecondary, true);
            JieBonds.OnRecallHit(owner, victim, point);
            HitFlash(point, transform.forward);
            NarutoFx.Emit(NarutoEffect.SenkoSlash, point, transform.forward, 1.2f, 1f, victim.gameObject, .12f);
        }

        private static void HitFlash(Vector3 point, Vector3 heading) {
            if (JieSwords.Impact) EffectManager.SimpleImpactEffect(JieSwords.Impact, point, heading, true);
        }

        internal void Retire() {
            // Repeat calls do nothing, so paths such as the docking timeout and an owner death in
            // the same tick cannot destroy the blade twice.
            if (phase == Phase.Retired) return;
            phase = Phase.Retired;
            if (rack) rack.Forget(this);
            NetworkServer.Destroy(gameObject);
        }

        /// <summary>
        /// Also informs the rack when the object is destroyed by some path other than Retire.
        /// </summary>
        private void OnDestroy() { if (NetworkServer.active && rack) rack.Forget(this); }

        /// <summary>
        /// Sorts hits by ascending distance. The shared instance avoids creating a comparer for
        /// every sort.
        /// </summary>
        private sealed class DistanceComparer : IComparer<RaycastHit> {
            internal static readonly DistanceComparer Instance = new DistanceComparer();
            public int Compare(RaycastHit a, RaycastHit b) => a.distance.CompareTo(b.distance);
        }
    }
}
