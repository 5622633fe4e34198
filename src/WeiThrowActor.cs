/*
 * Drives one thrown object, either a piece of furniture or a grabbed enemy, whose motion is
 * decided only on the server. GrabMob or MakeFurnitureKind builds and spawns an actor in Held
 * mode, Launch switches it to Flying, and FixedUpdate then steers it, sweeps ahead with Sweep and
 * Consider, and hands the first contact to Land. Land deals damage, then either destroys the actor
 * or leaves furniture resting or falling until its timer runs out. While an enemy is carried its
 * AI is paused and its rigidbody may be frozen until RestorePassenger; the static claimed map ties
 * each victim to at most one actor. Clients receive mode, cargo, ids, pose and flash timing, then
 * interpolate and build the visuals locally.
 */
using System.Collections.Generic;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;

namespace RiftSurvivor
{
    public sealed class WeiThrowActor : NetworkBehaviour
    {
        /// <summary>
        /// Unity's bool conversion makes passenger and health fail for destroyed objects as well as
        /// null ones.
        /// </summary>
        internal bool CanRelease => mode == Mode.Held && passenger && health && health.alive;
        internal HealthComponent Passenger => health;
        /// <summary>
        /// Byte-sized so OnSerialize can write it as one byte; every value except Enemy has a
        /// matching FurnitureKind.
        /// </summary>
        private enum Cargo : byte { Chair, Sofa, Enemy, Table, Fridge, Lamp, Wardrobe }
        /// <summary>
        /// Mode defaults to Held, so a new furniture actor also starts Held, but with hand false,
        /// so FollowHand leaves it alone. Land briefly sets Done on furniture before Rest or
        /// StartFalling moves it on.
        /// </summary>
        private enum Mode : byte { Held, Flying, Falling, Grounded, Done }

        /// <summary>
        /// A distance of PositiveInfinity means nothing was hit; hurt is set only for enemy hits
        /// and normal only for world hits.
        /// </summary>
        private struct Contact
        {
            internal float distance;
            internal Vector3 point;
            internal Vector3 normal;
            internal HurtBox hurt;
        }

        /// <summary>
        /// Filled by Register; Make instantiates it.
        /// </summary>
        private static GameObject prefab;

        private Mode mode;
        private Cargo cargo;
        private CharacterBody owner;
        private CharacterBody passenger;
        private HealthComponent health;
        private NetworkInstanceId ownerId;
        /// <summary>
        /// The ids are serialized so peers that never had the object references can still resolve
        /// the caster and the carried mob.
        /// </summary>
        private NetworkInstanceId mobId;
        /// <summary>
        /// Holds only the brains that were enabled at grab time, so restoring does not switch on
        /// brains that were already off.
        /// </summary>
        private BaseAI[] pausedBrains;
        private Rigidbody passengerRigidbody;
        /// <summary>
        /// The rigidbody's own kinematic flag before the grab, put back by RestorePassenger.
        /// </summary>
        private bool wasKinematic;
        /// <summary>
        /// The offset from the mob's center to its root, added on every move so the body hangs at
        /// the same height it had when grabbed.
        /// </summary>
        private Vector3 centerToRoot;
        private HurtBox target;
        /// <summary>
        /// When set, targets are refilled from this combat component and turning is faster.
        /// </summary>
        private WeiCombat seeker;
        // 椅子的飞行方向在服务端直接决定位置;客户端只显示一份略有延迟的快照。
        // 速度过快或出现远跳视为不连续，直接贴近最新点，避免旋转/位移彼此追赶。
        private Vector3 lastSample;
        /// <summary>
        /// fromSample, lastSample and sampleAt are the two latest positions and the time of the
        /// newer one, used for client interpolation.
        /// </summary>
        private Vector3 fromSample;
        private float sampleAt;
        /// <summary>
        /// A nonzero batch switches the trail to the blue look and starts the flash frame.
        /// </summary>
        private uint batch;
        /// <summary>
        /// Kept in local Time.time and sent as remaining seconds.
        /// </summary>
        private float flashUntil;
        private GameObject frame;
        private TrailRenderer trail;
        private Vector3 heading;
        private float damage;
        private float radius;
        /// <summary>
        /// A single deadline in fixed time, reused per mode: 6 s flying, 8 s falling, 6 s grounded.
        /// </summary>
        private float ends;
        private float fallSpeed;
        /// <summary>
        /// Reused query buffers; a full buffer triggers an allocating re-query in Sweep.
        /// </summary>
        private readonly RaycastHit[] castHits = new RaycastHit[18];
        private readonly Collider[] overlaps = new Collider[12];
        /// <summary>
        /// Passed by ref to the portal check; set 0.3 s ahead after a transit.
        /// </summary>
        private float blockedUntil;
        private bool crit;
        private bool hand;       // 还被手拿着
        /// <summary>
        /// Records whether NetworkServer.Spawn ran, which decides between a network destroy and a
        /// local destroy.
        /// </summary>
        private bool spawned;
        private DamageTypeCombo damageType;
        // 纯客户端的表现量。
        private bool built;
        private TeamIndex ownerTeam;
        /// <summary>
        /// Each enabled actor that is not Done; read by HeldBy.
        /// </summary>
        private static readonly List<WeiThrowActor> actors = new List<WeiThrowActor>();
        // 被扔出的承载体每一刻只属于一个 Q。
        private static readonly Dictionary<HealthComponent, WeiThrowActor> claimed
            = new Dictionary<HealthComponent, WeiThrowActor>();

        /// <summary>
        /// Enemy falls through to Chair here.
        /// </summary>
        private FurnitureKind Furniture => cargo == Cargo.Sofa ? FurnitureKind.Sofa
            : cargo == Cargo.Table ? FurnitureKind.Table : cargo == Cargo.Fridge ? FurnitureKind.Fridge
            : cargo == Cargo.Lamp ? FurnitureKind.Lamp : cargo == Cargo.Wardrobe ? FurnitureKind.Wardrobe : FurnitureKind.Chair;

        /// <summary>
        /// True only if the victim is claimed and its actor object still exists.
        /// </summary>
        internal static bool Occupied(HealthComponent victim)
            => claimed.TryGetValue(victim, out var actor) && actor;

        /// <summary>
        /// Returns the live enemy that this caster currently holds. When health is not set locally,
        /// the mob is resolved from the replicated mobId instead.
        /// </summary>
        internal static HealthComponent HeldBy(CharacterBody caster)
        {
            foreach (var actor in actors)
            {
                if (!actor || actor.mode != Mode.Held || actor.cargo != Cargo.Enemy || actor.ownerId != caster.netId) continue;
                if (actor.health) return actor.health.alive ? actor.health : null;
                var found = ClientScene.FindLocalObject(actor.mobId);
                var mob = found ? found.GetComponent<HealthComponent>() : null;
                if (mob && mob.alive) return mob;
            }
            return null;
        }

        internal static void Register()
        {
            prefab = PrefabAPI.CreateEmptyPrefab("WeiTelekinesisPayload", true);
            prefab.AddComponent<WeiThrowActor>();
        }

        /// <summary>
        /// OnDisable sets Done, so an actor that is re-enabled is destroyed instead of being
        /// registered again.
        /// </summary>
        private void OnEnable()
        {
            if (mode != Mode.Done) actors.Add(this);
            else if (NetworkServer.active && spawned) NetworkServer.Destroy(gameObject);
            else UnityEngine.Object.Destroy(gameObject);
        }

        /// <summary>
        /// Only instantiates the prefab, without spawning it, so callers can fill fields before
        /// Spawn and the first serialization carries them.
        /// </summary>
        private static WeiThrowActor Make(CharacterBody caster, Vector3 point, Cargo kind)
        {
            var instance = UnityEngine.Object.Instantiate(prefab, point, Quaternion.identity);
            var a = instance.GetComponent<WeiThrowActor>();
            a.owner = caster;  a.ownerId = caster.netId;  a.ownerTeam = caster.teamComponent.teamIndex;  a.cargo = kind;
            return a;
        }

        internal static WeiThrowActor MakeFurniture(CharacterBody caster, Vector3 point, bool sofa)
            => MakeFurnitureKind(caster, point, sofa ? FurnitureKind.Sofa : FurnitureKind.Chair);

        /// <summary>
        /// Any kind not matched earlier maps to Wardrobe. The radius comes from the catalog, and
        /// the object is spawned at once.
        /// </summary>
        internal static WeiThrowActor MakeFurnitureKind(CharacterBody caster, Vector3 point, FurnitureKind kind)
        {
            var cargo = kind == FurnitureKind.Sofa ? Cargo.Sofa : kind == FurnitureKind.Table ? Cargo.Table
                : kind == FurnitureKind.Fridge ? Cargo.Fridge : kind == FurnitureKind.Lamp ? Cargo.Lamp
                : kind == FurnitureKind.Chair ? Cargo.Chair : Cargo.Wardrobe;
            var a = Make(caster, point, cargo);
            a.radius = FurnitureCatalog.Radius(kind);
            a.Spawn();
            return a;
        }

        private void Spawn()
        {
            spawned = true;
            NetworkServer.Spawn(gameObject);
        }

        /// <summary>
        /// claimed.Add throws on a victim already in the map; Occupied reports that case. Pausing
        /// comes before FollowHand, and Spawn comes last so the first snapshot has the hand
        /// position.
        /// </summary>
        internal static WeiThrowActor GrabMob(CharacterBody caster, CharacterBody mob)
        {
            if (!WeiCombat.Grabbable(caster, mob)) return null;
            var a = Make(caster, mob.corePosition, Cargo.Enemy);
            a.passenger = mob;  a.health = mob.healthComponent;  a.mobId = mob.netId;
            // 抓取时贴地读脚底到中心的偏移,之后整程按这条常量高度挂在手上。
            a.centerToRoot = mob.transform.position - mob.corePosition;
            // Example: a mob radius of 1 gives 0.72; a radius of 2 gives 1.44, clamped to 0.84; a
            // radius of 0.1 gives 0.072, raised to 0.2.
            a.radius = Mathf.Clamp(mob.radius * 0.72f, 0.2f, 0.84f);
            a.hand = true;  claimed.Add(a.health, a);
            a.SuspendPassenger();
            a.FollowHand();  a.Spawn();
            return a;
        }

        private void SuspendPassenger()
        {
            // 移动和朝向是 BaseAI 在写,而不是 CharacterMotor。
            var brains = passenger.master ? passenger.master.GetComponents<BaseAI>() : null;
            if (brains != null) { var paused = new List<BaseAI>();  foreach (var b in brains) if (b.enabled) { b.enabled = false;  paused.Add(b); }  pausedBrains = paused.ToArray(); }
            // 给 SetStateOnHurt 一个 0.25s 的短眩晕。
            var stun = passenger.GetComponent<SetStateOnHurt>();
            if (stun && stun.canBeStunned) stun.SetStun(0.25f);
            // Only bodies without a CharacterMotor are moved through their rigidbody; making it
            // kinematic stops physics from pulling them off the hand.
            if (!passenger.characterMotor && passenger.rigidbody)
            {
                passengerRigidbody = passenger.rigidbody;
                wasKinematic = passengerRigidbody.isKinematic;
                // A rigidbody that was already kinematic is left as it is, and restoring sets it
                // back to true.
                if (!wasKinematic)
                {
                    passengerRigidbody.velocity = Vector3.zero;
                    passengerRigidbody.angularVelocity = Vector3.zero;
                    passengerRigidbody.isKinematic = true;
                }
            }
        }

        /// <summary>
        /// Safe to call more than once. The claim is removed only if this actor still owns it; it
        /// is called from Land, Cancel, TryIntercept and OnDisable.
        /// </summary>
        private void RestorePassenger()
        {
            if (health != null && claimed.TryGetValue(health, out var owned) && owned == this)
                claimed.Remove(health);
            if (passengerRigidbody) passengerRigidbody.isKinematic = wasKinematic;
            passengerRigidbody = null;
            if (pausedBrains != null) { foreach (var b in pausedBrains) if (b) b.enabled = true;  pausedBrains = null; }
            hand = false;
        }

        /// <summary>
        /// Moves the actor and then the passenger, offset by centerToRoot, through the motor, the
        /// rigidbody or the transform, whichever exists first. The teleported flag runs
        /// TeleportHelper first for large jumps.
        /// </summary>
        private void MoveTo(Vector3 point, bool teleported = false)
        {
            transform.position = point;
            if (!passenger || !health.alive) return;
            var target = point + centerToRoot;
            if (teleported) TeleportHelper.TeleportGameObject(passenger.gameObject, target);
            var motor = passenger.characterMotor;
            if (motor && motor.Motor)
            {   // 丢掉地面并清空速度,免得下一次 character tick 把它拉回去。
                motor.Motor.ForceUnground();
                motor.moveDirection = motor.velocity = Vector3.zero;
                motor.Motor.SetPosition(target);
            }
            else if (passengerRigidbody) passengerRigidbody.position = target;
            else passenger.transform.position = target;
        }

        /// <summary>
        /// A hand more than 4 m away (squared distance above 16) counts as a teleport; for example,
        /// 5 m gives 25.
        /// </summary>
        internal void FollowHand()
        {
            if (mode != Mode.Held || !hand || !owner || !passenger) return;
            var target = WeiCombat.Hand(owner, radius);
            MoveTo(target, (target - transform.position).sqrMagnitude > 16f);
            SetDirtyBit(1u);
        }

        /// <summary>
        /// Fires a held enemy or a piece of furniture. Example damage: caster damage 12,
        /// coefficient 3 and furniture multiplier 1.5 give 54, while an enemy ignores the
        /// multiplier and gives 36.
        /// </summary>
        internal void Launch(CharacterBody caster, WeiAim aim, float coefficient,
            DamageTypeCombo type, bool slam, uint selectionBatch,
            WeiCombat retargetFrom = null)
        {
            seeker = retargetFrom;
            owner = caster;  ownerId = caster.netId;  ownerTeam = caster.teamComponent.teamIndex;
            damage = caster.damage * coefficient * (cargo == Cargo.Enemy ? 1f : FurnitureCatalog.Multiplier(Furniture));
            damageType = type;
            crit = caster.RollCrit();
            target = slam || aim.door ? null : aim.target;
            batch = selectionBatch;
            if (slam)
            {
                // A slam first lifts the object by up to 1.4 m, stopping 0.04 m below any ceiling;
                // a ceiling hit at 1.0 m lifts it 0.96 m.
                float gap = 1.4f;
                if (Physics.SphereCast(transform.position, radius, Vector3.up, out var ceiling, 1.4f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    gap = Mathf.Max(0f, ceiling.distance - 0.04f);
                MoveTo(transform.position + Vector3.up * gap);
            }
            if (aim.door)
            {
                // The && binds tighter, so this applies when carried in hand or when held
                // furniture is fired. If the door point is not ahead along the aim ray (dot at
                // most 0.05), the flight restarts from the ray origin.
                if ((hand || cargo != Cargo.Enemy && mode == Mode.Held)
                    && Vector3.Dot(aim.doorPoint - transform.position, aim.ray.direction) <= 0.05f)
                    MoveTo(aim.ray.origin);
            }
            hand = false;  // 抛出去的就不算手持了
            mode = Mode.Flying;
            heading = slam ? Vector3.down : aim.Direction(transform.position);
            transform.rotation = Util.QuaternionSafeLookRotation(heading);
            ends = Time.fixedTime + 6f;
            blockedUntil = 0f;
            if (batch != 0u) flashUntil = Time.time + 0.36f;
            if (!spawned) Spawn();
            SetDirtyBit(1u);
        }

        /// <summary>
        /// Server only. Grounded and Falling are handled before the owner check, so landed
        /// furniture outlives a downed owner, while held or flying cargo is cancelled.
        /// </summary>
        private void FixedUpdate()
        {
            if (!NetworkServer.active || mode == Mode.Done) return;
            if (mode == Mode.Grounded) { if (Time.fixedTime >= ends) Cancel();  return; }
            if (mode == Mode.Falling) { Fall();  return; }
            if (!DownedRescue.IsUp(owner) || (cargo == Cargo.Enemy && (!health || !health.alive))) { Cancel();  return; }
            if (mode == Mode.Held) { FollowHand();  return; }
            if (Time.fixedTime >= ends)
            {   // 超时未命中:敌人直接放回,家具开始下坠
                if (cargo == Cargo.Enemy) Cancel();  else StartFalling();
                return;
            }
            // When the current target stops being a live enemy, the seeker supplies the next one
            // and the heading snaps straight to it.
            if (seeker && !XiaoheiBallistics.IsLiveEnemy(owner, target))
            {
                target = seeker.NextSwarmTarget();
                if (target)
                    heading = Util.QuaternionSafeLookRotation(target.transform.position - transform.position) * Vector3.forward;
            }
            if (target && XiaoheiBallistics.IsLiveEnemy(owner, target))
            {
                var error = target.transform.position - transform.position;
                // Turning is capped at 14 rad/s with a seeker and 4.3 rad/s without; with a 0.02 s
                // step that is 0.28 or 0.086 rad per tick.
                if (error.sqrMagnitude > 0.001f)
                    heading = Vector3.RotateTowards(heading, error.normalized,
                        (seeker ? 14f : 4.3f) * Time.fixedDeltaTime, 0f).normalized;
            }
            // Speeds are 32 m/s for an enemy and 38 m/s for furniture, so 0.64 m or 0.76 m per
            // 0.02 s step.
            float step = (cargo == Cargo.Enemy ? 32f : 38f) * Time.fixedDeltaTime;
            Travel(step);
        }

        /// <summary>
        /// A portal is taken only if its crossing comes no later than the first contact. After the
        /// exit, the rest of the step is swept again along the new heading, and homing is dropped.
        /// </summary>
        private void Travel(float step)
        {
            var start = transform.position;
            Contact impact = Sweep(start, heading, step);
            if (WeiPortal.TryTransit(owner, start, start + heading * step, ref blockedUntil, out var portalPos,
                out var portalHeading, out var clearedDistance)
                && clearedDistance <= impact.distance + 0.001f)
            {
                blockedUntil = Time.fixedTime + 0.3f;
                heading = portalHeading.normalized;
                target = null;
                MoveTo(portalPos, true);
                start = portalPos;
                step = Mathf.Max(0f, step - clearedDistance);
                impact = Sweep(start, heading, step);
            }
            transform.rotation = Util.QuaternionSafeLookRotation(heading);
            if (impact.distance <= step)
            {
                // Stops 0.02 m short of the contact.
                MoveTo(start + heading * Mathf.Max(0f, impact.distance - 0.02f));
                Land(impact);
            }
            else MoveTo(start + heading * step);
            SetDirtyBit(1u);
        }

        // 同一拍完成:中心起点体积、地形、附属 collider 都要看。
        private Contact Sweep(Vector3 from, Vector3 dir, float step)
        {
            // Checks world geometry with a sphere and a ray, then enemy hurtboxes already
            // overlapping the start, then enemy hurtboxes along the cast; the nearest result wins.
            var best = new Contact { distance = float.PositiveInfinity };
            var ray = new Ray(from, dir);
            // A start point inside world geometry counts as an immediate contact. Its normal faces
            // back along the heading, so Land drops furniture instead of resting it on a wall.
            if (Physics.CheckSphere(from, 0.008f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return new Contact { distance = 0f, point = from, normal = -dir };
            if (Physics.SphereCast(ray, radius, out var hit, step, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                best = new Contact { distance = hit.distance, point = hit.point, normal = hit.normal };
            if (Physics.Raycast(ray, out hit, step, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                && hit.distance < best.distance)
                best = new Contact { distance = hit.distance, point = hit.point, normal = hit.normal };
            var nearby = overlaps;
            int count = Physics.OverlapSphereNonAlloc(from, radius, nearby,
                LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            // A full buffer may mean results were cut off, so the query is repeated with
            // allocation.
            if (count == nearby.Length)
            {
                nearby = Physics.OverlapSphere(from, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
                count = nearby.Length;
            }
            for (int i = 0; i < count; i++) Consider(nearby[i], 0f, nearby[i].ClosestPoint(from), from, ref best);
            // An enemy already touching needs no cast.
            if (best.distance <= 1e-4f) return best;
            var hits = castHits;
            // The cast stops at the nearest world hit, so enemies behind it are ignored.
            float castDistance = Mathf.Min(step, best.distance);
            count = Physics.SphereCastNonAlloc(ray, radius, hits, castDistance,
                LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            if (count == hits.Length)
            {
                hits = Physics.SphereCastAll(ray, radius, castDistance,
                    LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
                count = hits.Length;
            }
            for (int i = 0; i < count; i++)
            {
                var contact = hits[i];
                Consider(contact.collider, contact.distance,
                    contact.distance > 1e-4f ? contact.point : contact.collider.ClosestPoint(from), from, ref best);
            }
            return best;
        }

        /// <summary>
        /// Rejects hits no nearer than the current best, anything that is not a live enemy hurtbox,
        /// the carried enemy itself, and targets with world geometry between them and the start.
        /// </summary>
        private void Consider(Collider col, float distance, Vector3 point, Vector3 from, ref Contact best)
        {
            if (distance >= best.distance) return;
            var hurt = col ? col.GetComponent<HurtBox>() : null;
            if (!XiaoheiBallistics.IsLiveEnemy(owner, hurt) || hurt.healthComponent == health
                || Physics.Linecast(from, point, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return;
            best = new Contact { distance = distance, point = point, hurt = hurt };
        }

        /// <summary>
        /// Guarded by Flying and set to Done first, so it runs only once. The mob is captured
        /// before RestorePassenger; a thrown enemy damages both the struck target and itself.
        /// </summary>
        private void Land(Contact impact)
        {
            if (mode != Mode.Flying) return;
            mode = Mode.Done;
            var mob = health;  var hurt = impact.hurt;
            if (passenger) RestorePassenger();
            if (hurt) Direct(hurt.healthComponent, hurt, impact.point);
            if (cargo != Cargo.Enemy)
                FurnitureCatalog.Burst(owner, hurt ? hurt.healthComponent : null, impact.point, damage, crit, Furniture);
            if (mob && mob.alive) Direct(mob, passenger.mainHurtBox, transform.position);
            if (cargo == Cargo.Enemy)
            {
                NarutoFx.Emit(NarutoEffect.Impact, impact.point, Vector3.zero, 1.6f, 1.4f, owner ? owner.gameObject : null);
                NetworkServer.Destroy(gameObject);
                return;
            }
            // 没砸中敌人且落在近水平面上就停在那里,否则继续下坠。
            if (!hurt && impact.normal.y > 0.48f) Rest(impact.point);
            else StartFalling();
        }

        private void Direct(HealthComponent victim, HurtBox hurt, Vector3 point)
        {
            if (!victim || !victim.alive) return;
            WeiBonds.OnThrowHit(owner, victim, point, heading, cargo != Cargo.Enemy);
            XiaoheiBallistics.HitTarget(owner, victim, hurt, damage, crit, damageType, false);
            if (cargo != Cargo.Enemy) FurnitureCatalog.Status(owner, victim, Furniture);
        }

        /// <summary>
        /// A same-team shot on a flying carried enemy ends the throw. It hits that victim and each
        /// other live enemy within 6 m once, because the HashSet starts with the victim and skips
        /// duplicates.
        /// </summary>
        internal static bool TryIntercept(CharacterBody shooter, HealthComponent victim, Vector3 point)
        {
            if (!NetworkServer.active || !shooter || !victim || !claimed.TryGetValue(victim, out var a) || !a
                || a.mode != Mode.Flying || !a.owner || !shooter.teamComponent || a.ownerTeam != shooter.teamComponent.teamIndex) return false;
            a.mode = Mode.Done;  a.RestorePassenger();
            var hit = new HashSet<HealthComponent> { victim };  var hurtBoxes = new List<HurtBox>();
            foreach (var col in Physics.OverlapSphere(point, 6f, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                var hurtBox = col.GetComponent<HurtBox>();
                if (XiaoheiBallistics.IsLiveEnemy(a.owner, hurtBox) && hit.Add(hurtBox.healthComponent)) hurtBoxes.Add(hurtBox);
            }
            if (victim.alive) XiaoheiBallistics.HitTarget(a.owner, victim, victim.body.mainHurtBox, a.damage, a.crit, a.damageType, false);
            foreach (var hurtBox in hurtBoxes)
                if (hurtBox && hurtBox.healthComponent.alive)
                    XiaoheiBallistics.HitTarget(a.owner, hurtBox.healthComponent, hurtBox, a.damage, a.crit, a.damageType, false);
            if (JieSwords.Impact) EffectManager.SpawnEffect(JieSwords.Impact,
                new EffectData { origin = point, scale = 4f }, true);
            NetworkServer.Destroy(a.gameObject);
            return true;
        }

        /// <summary>
        /// Starts at 0.5 m/s and is cancelled after 8 s if nothing is found below.
        /// </summary>
        private void StartFalling()
        {
            mode = Mode.Falling;  fallSpeed = 0.5f;  ends = Time.fixedTime + 8f;
            LevelFurniture();  SetDirtyBit(1u);
        }

        private void Fall()
        {
            if (Time.fixedTime >= ends) { Cancel();  return; }
            // Gravity of 19.6 m/s² reaches the 35 m/s cap after about 1.76 s.
            fallSpeed = Mathf.Min(35f, fallSpeed + 19.6f * Time.fixedDeltaTime);
            float step = fallSpeed * Time.fixedDeltaTime;
            float halfHeight = FurnitureCatalog.HalfHeight(Furniture);
            // The ray starts 0.2 m up and reaches this step's drop plus the half height; for
            // example, a half height of 0.5 and a step of 0.1 give 0.8 m.
            if (Physics.Raycast(transform.position + Vector3.up * 0.2f, Vector3.down,
                out var ground, step + halfHeight + 0.2f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                Rest(ground.point);
            }
            else transform.position += Vector3.down * step;
            SetDirtyBit(1u);
        }

        // 把朝向压平到水平面。
        private void LevelFurniture()
        {
            // A straight-down heading flattens to zero, so Vector3.forward is used.
            var flat = Vector3.ProjectOnPlane(heading, Vector3.up);
            transform.rotation = Util.QuaternionSafeLookRotation(flat.sqrMagnitude < 0.001f ? Vector3.forward : flat);
        }

        private void Rest(Vector3 floor)
        {
            LevelFurniture();
            // Places the center one half height above the floor point.
            transform.position = floor + Vector3.up * FurnitureCatalog.HalfHeight(Furniture);
            mode = Mode.Grounded;  ends = Time.fixedTime + 6f;  SetDirtyBit(1u);
        }

        /// <summary>
        /// Does nothing if already Done; otherwise releases the passenger and destroys the object
        /// by whichever path matches how it was created.
        /// </summary>
        internal void Cancel()
        {
            if (mode == Mode.Done) return;
            mode = Mode.Done;
            RestorePassenger();
            if (spawned) NetworkServer.Destroy(gameObject);
            else UnityEngine.Object.Destroy(gameObject);
        }

        public override float GetNetworkSendInterval()
        {
            // Matches the 0.05 divisor in the LateUpdate interpolation.
            return 0.05f;
        }

        public override bool OnSerialize(NetworkWriter writer, bool initialState)
        {
            // The field order must match OnDeserialize. The flash is sent as remaining seconds
            // clamped to 0–0.36, so peer clocks need not agree.
            writer.Write((byte)mode);  writer.Write((byte)cargo);  writer.Write(ownerId);  writer.Write(mobId);
            writer.Write(transform.position);  writer.Write(transform.rotation);
            writer.Write(batch);  writer.Write(Mathf.Clamp(flashUntil - Time.time, 0f, 0.36f));
            return true;
        }

        public override void OnDeserialize(NetworkReader reader, bool initialState)
        {
            var oldMode = mode;
            mode = (Mode)reader.ReadByte();  cargo = (Cargo)reader.ReadByte();
            ownerId = reader.ReadNetworkId();  mobId = reader.ReadNetworkId();
            // The previous target becomes the start of the next interpolation.
            fromSample = transform.position;  lastSample = reader.ReadVector3();
            transform.rotation = reader.ReadQuaternion();  batch = reader.ReadUInt32();
            flashUntil = Time.time + reader.ReadSingle();
            // Snaps instead of interpolating on the first state, on a mode change, while grounded,
            // or after a jump over 4 m, and clears the trail so it draws no streak.
            if (initialState || oldMode != mode || mode == Mode.Grounded
                || (fromSample - lastSample).sqrMagnitude > 16f)
            {
                transform.position = fromSample = lastSample;
                if (trail) trail.Clear();
            }
            sampleAt = Time.time;
        }

        // ===== 纯客户端表现 ===== //

        private void LateUpdate()
        {
            // On a host the server already places the object, so only pure clients interpolate.
            // Vector3.Lerp clamps t, so the object holds at the newest sample once 0.05 s have
            // passed.
            if (!NetworkClient.active) return;
            if (!NetworkServer.active)
                transform.position = Vector3.Lerp(fromSample, lastSample, (Time.time - sampleAt) / 0.05f);
            // Built once, on the first frame, so cargo is already known when choosing the art.
            if (!built)
            {
                built = true;
                if (cargo != Cargo.Enemy) ExtendedFurnitureArt.Attach(transform, Furniture);
                trail = WeiFurnitureArt.Trail(transform, cargo == Cargo.Enemy);
                if (cargo != Cargo.Enemy)
                {
                    trail.startColor = FurnitureCatalog.ColorFor(Furniture);
                    trail.startWidth = 0.42f;  trail.time = 0.32f;
                    var halo = new GameObject("FurnitureElementHalo").transform;  halo.SetParent(transform, false);
                    halo.gameObject.AddComponent<RadiantGeometry>().Ring("CargoRune", FurnitureCatalog.ColorFor(Furniture),
                        FurnitureCatalog.Radius(Furniture) + 0.25f, 0.045f, Quaternion.identity, Vector3.zero, 32);
                }
            }
            trail.emitting = mode == Mode.Flying;
            // Overrides the furniture colours every frame while the batch is nonzero.
            if (batch != 0u)
            {
                trail.startColor = new Color(0.3f, 1.2f, 2f, 0.9f);
                trail.endColor = new Color(0.35f, 0.5f, 1.8f, 0f);
                trail.startWidth = 0.8f;  trail.time = 0.5f;
            }
            // The frame is created once and afterwards only shown or hidden.
            if (flashUntil > Time.time && !frame)
            {
                frame = WeiFurnitureArt.Frame(false);
                frame.transform.SetParent(transform, false);
                frame.transform.localScale = Vector3.one * 1.4f;
            }
            if (frame) frame.SetActive(Time.time < flashUntil);
        }

        /// <summary>
        /// Setting Done here makes a later OnEnable destroy the object.
        /// </summary>
        private void OnDisable()
        { actors.Remove(this); RestorePassenger();  mode = Mode.Done; }
    }
}
