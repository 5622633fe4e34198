/*
 * Draws and deals the bond interactions between Jie, Cui and Xiaohei's marks. JieBondEffect is a
 * short visual spawned through the effect manager, and the effect data's genericBool chooses
 * between a camera-facing four-corner frame and an expanding ground ring. JieBonds holds the
 * server-side hooks: a recall hit or a heavy slam calls SwordBond on any marked victim, and the
 * slam also fires a blast on behalf of the nearest hit's owner. Pierce and PierceLine fire one
 * bullet that passes through enemies, damaging each health component at most once, and return
 * where the trace ended. Register must run before Emit, because Emit spawns the prefab that
 * Register stores.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace RiftSurvivor
{
    internal sealed class JieBondEffect : MonoBehaviour
    {
        /// <summary>
        /// Shared by every Emit call. Register sets it.
        /// </summary>
        static GameObject prefab;
        bool frame;
        float age;
        LineRenderer[] strokes;
        internal static void Register()
        {
            prefab = CombatVisuals.EffectPrefab("JieGeBondEffect");
            // Scale is not taken from the effect data, because Draw sets transform.localScale
            // itself every frame.
            prefab.AddComponent<EffectComponent>().applyScale = false;
            var attributes = prefab.AddComponent<VFXAttributes>();
            attributes.vfxPriority = VFXAttributes.VFXPriority.Always;
            // Update destroys each instance when its animation ends, so instances are not pooled.
            attributes.DoNotPool = true;
            prefab.AddComponent<JieBondEffect>();
            // Throws so that a failed registration stops loading instead of leaving Emit with an
            // unregistered prefab.
            if (!R2API.ContentAddition.AddEffect(prefab))
                throw new System.InvalidOperationException("Could not register Jie Ge's bond effect.");
        }
        /// <summary>
        /// The last argument transmits the effect to clients. genericBool carries the frame-or-ring
        /// choice that Start reads back.
        /// </summary>
        internal static void Emit(Vector3 position, bool frame) =>
            EffectManager.SpawnEffect(prefab, new EffectData { origin = position, genericBool = frame }, true);
        void Start()
        {
            var data = GetComponent<EffectComponent>().effectData;
            frame = data.genericBool;
            transform.position = data.origin;
            // Frame mode builds four L-shaped corner brackets on a billboard, one for each sign
            // pair of x and y.
            if (frame)
            {
                gameObject.AddComponent<Billboard>();
                strokes = new LineRenderer[4];
                for (int i = 0; i < strokes.Length; i++)
                {
                    // i=0 gives (-1,-1), i=1 gives (1,-1), i=2 gives (-1,1) and i=3 gives (1,1).
                    // For i=3 the bracket runs (1,0.24), (1,0.56), (0.61,0.56).
                    float x = i % 2 == 0 ? -1f : 1f;
                    float y = i < 2 ? -1f : 1f;
                    strokes[i] = MakeStroke(0.075f, new[] { new Vector3(x, y * 0.24f),
                        new Vector3(x, y * 0.56f), new Vector3(x * 0.61f, y * 0.56f) });
                }
            }
            else
            {
                // 49 points with a divisor of 48 put the last point at angle 2π, on top of the
                // first, which closes the loop. The ring lies flat in the XZ plane.
                var circle = new Vector3[49];
                for (int i = 0; i < circle.Length; i++)
                {
                    float angle = i * Mathf.PI * 2f / (circle.Length - 1);
                    circle[i] = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                }
                strokes = new[] { MakeStroke(0.12f, circle) };
            }
            // Applies the starting scale and colour before the first rendered frame.
            Draw(0f);
        }
        LineRenderer MakeStroke(float width, Vector3[] points)
        {
            var line = JieStormEffects.Line(transform, width);
            line.positionCount = points.Length;
            line.SetPositions(points);
            return line;
        }
        void Update()
        {
            if (strokes == null) return;
            age += Time.deltaTime;
            // t runs from 0 to 1 over 0.75 s for the frame and 0.36 s for the ring.
            float t = Mathf.Clamp01(age / (frame ? 0.75f : 0.36f));
            Draw(t);
            if (t >= 1f) Destroy(gameObject);
        }
        void Draw(float t)
        {
            // The frame shrinks from 1.35 to 1 during the first quarter of t and then holds. The
            // ring eases out quadratically from 0.8 to 8: at t=0.5 the factor is 0.75, giving
            // 0.8+0.75×7.2=6.2.
            float scale = frame ? Mathf.Lerp(1.35f, 1f, Mathf.Min(t * 4f, 1f))
                : Mathf.Lerp(0.8f, 8f, 1f - (1f - t) * (1f - t));
            transform.localScale = Vector3.one * scale;
            var color = frame ? new Color(1f, 0.85f, 0.39f) : new Color(0.42f, 1f, 0.84f);
            // Alpha stays at 1 until t=2/3 and then falls linearly to 0. At t=0.9 it is 0.3.
            color.a = Mathf.Clamp01((1f - t) * 3f);
            foreach (var stroke in strokes) stroke.startColor = stroke.endColor = color;
        }
    }

    internal static class JieBonds
    {
        /// <summary>
        /// Runs only on the server with a live Jie. Victims without active marks are ignored, and
        /// marked ones bond at the contact point and above the body.
        /// </summary>
        internal static void OnRecallHit(CharacterBody jie, HealthComponent victim, Vector3 contact)
        {
            if (!NetworkServer.active || !jie) return;
            var marks = XiaoheiCombat.ActiveMarks(victim);
            if (marks) marks.SwordBond(jie, JieBondTrigger.Recall, contact, Above(victim.body));
        }

        /// <summary>
        /// Picks the owned direct hit nearest Cui's feet and fires a blast credited to that
        /// victim's owner. Then it bonds every owned, marked hit, whichever is nearest.
        /// </summary>
        internal static void OnHeavySlam(CharacterBody cui, System.Collections.Generic.List<HealthComponent> directHits)
        {
            if (!NetworkServer.active || !cui || !cui.teamComponent) return;
            Vector3 center = cui.footPosition;
            CharacterBody owner = null;
            HealthComponent nearestTarget = null;
            // Squared distances are enough here, because they are only compared with each other.
            float nearest = float.PositiveInfinity;
            var stormTargets = new System.Collections.Generic.List<(XiaoheiMarks marks, CharacterBody owner, Vector3 position, Vector3 framePosition)>();
            foreach (var victim in directHits)
            {
                if (!victim || !victim.body) continue;
                // A victim with no owner on Cui's team neither competes for nearest nor joins the
                // storm targets.
                CharacterBody candidate = JieSwords.FindOwner(victim, cui.teamComponent.teamIndex, null);
                if (!candidate) continue;
                Vector3 position = victim.body.corePosition;
                var marks = XiaoheiCombat.ActiveMarks(victim);
                // Recorded before the distance test, so marked hits that are not the nearest still
                // bond.
                if (marks) stormTargets.Add((marks, candidate, position, Above(victim.body)));
                float distance = (position - center).sqrMagnitude;
                if (distance > nearest) continue;
                // deterministic tie break: the lowest stable NetId wins.
                if (distance == nearest && nearestTarget &&
                    victim.body.netId.Value >= nearestTarget.body.netId.Value) continue;
                nearestTarget = victim;
                owner = candidate;
                nearest = distance;
            }
            // With no owned hit there is no pump, no effect and no blast.
            if (!owner) return;
            CuiVitals.GainPump(cui);
            JieBondEffect.Emit(center + Vector3.up * 0.15f, false);
            // Attacker, inflictor, team, damage and crit all come from the owner, not from Cui.
            // The blast uses an 8-unit radius and 3.6× the owner's damage with no falloff.
            new BlastAttack {
                attacker = owner.gameObject,
                inflictor = owner.gameObject,
                teamIndex = owner.teamComponent.teamIndex,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                position = center,
                radius = 8f,
                baseDamage = owner.damage * 3.6f,
                crit = owner.RollCrit(),
                procCoefficient = 1f,
                falloffModel = BlastAttack.FalloffModel.None,
                damageType = DamageTypeCombo.Generic,
                losType = BlastAttack.LoSType.NearestHit
            }.Fire();
            // Marks and owner are tested again with Unity's null check, because the objects may
            // have been destroyed since they were collected.
            foreach (var target in stormTargets)
                if (target.marks && target.owner)
                    target.marks.SwordBond(target.owner, JieBondTrigger.HeavySlam,
                        target.position, target.framePosition);
        }
        /// <summary>
        /// The point sits above the core by the body's radius plus 0.8.
        /// </summary>
        static Vector3 Above(CharacterBody body) =>
            body.corePosition + Vector3.up * (body.radius + 0.8f);

        /// <summary>
        /// Fires a 4.5× pierce from the muzzle toward the contact point, then draws the tracer to
        /// wherever the trace ended.
        /// </summary>
        internal static void Pierce(CharacterBody shooter, Vector3 contact)
        {
            Vector3 origin = XiaoheiBallistics.Muzzle(shooter);
            Vector3 direction = contact - origin;
            // A contact within 0.01 units of the muzzle gives no usable direction, so the aim
            // direction is used instead.
            if (direction.sqrMagnitude < 0.0001f) direction = shooter.inputBank.aimDirection;
            Vector3 end = PierceLine(shooter, origin, direction, XiaoheiBallistics.Range,
                4.5f, null, XiaoheiCombat.Impact);
            XiaoheiBallistics.Trace(XiaoheiCombat.PistolTracer, origin, end);
        }

        /// <summary>
        /// Returns the end point: full range along the direction, unless a hit without a hurtbox
        /// moves it. alreadyHit is never damaged again.
        /// </summary>
        internal static Vector3 PierceLine(CharacterBody shooter, Vector3 origin, Vector3 direction,
            float range, float coefficient, HealthComponent alreadyHit, GameObject impact)
        {
            // Normalised because end is computed as origin + direction × maxDistance.
            direction.Normalize();
            // Only the world layer stops the bullet. Character hits are routed through the hit
            // callback set below.
            var attack = new BulletAttack {
                owner = shooter.gameObject,
                weapon = shooter.gameObject,
                origin = origin,
                aimVector = direction,
                maxDistance = range,
                bulletCount = 1,
                radius = 0.22f,
                damage = shooter.damage * coefficient,
                isCrit = shooter.RollCrit(),
                procCoefficient = 1f,
                damageType = DamageTypeCombo.Generic,
                smartCollision = false,
                stopperMask = LayerIndex.world.mask,
                queryTriggerInteraction = QueryTriggerInteraction.Collide,
                falloffModel = BulletAttack.FalloffModel.None,
                hitEffectPrefab = impact
            };
            // Keyed by health component, so a body with several hurtboxes takes damage only once.
            var touched = new System.Collections.Generic.HashSet<HealthComponent>();
            if (alreadyHit) touched.Add(alreadyHit);
            Vector3 end = origin + direction * attack.maxDistance;
            // The default callback is kept so that real damage and impact handling still go
            // through it.
            var native = attack.hitCallback ?? BulletAttack.defaultHitCallback;
            attack.hitCallback = (BulletAttack bullet, ref BulletAttack.BulletHit hit) => {
                var box = hit.hitHurtBox ? hit.hitHurtBox : hit.hurtBox;
                // A hit without a hurtbox returns the default callback's result, and when that
                // result is false the hit point becomes the returned end.
                if (!box) {
                    bool stop = native(bullet, ref hit);
                    if (!stop) end = hit.point;
                    return stop;
                }
                // Exactly one pass per live enemy; ally and invalid hits neither
                // damage nor react.
                if (XiaoheiBallistics.IsLiveEnemy(shooter, box) && touched.Add(box.healthComponent))
                    native(bullet, ref hit);
                return true;
            };
            // end is read after Fire, so it holds whatever the callback last wrote.
            attack.Fire();
            return end;
        }

        /// <summary>
        /// Shows the frame effect at framePosition, then calls HeavenSword at the contact point.
        /// </summary>
        internal static void FinishReplay(CharacterBody jie, Vector3 contact, Vector3 framePosition)
        {
            JieBondEffect.Emit(framePosition, true);
            JieStorm.HeavenSword(jie, contact, 8f, 9f);
        }
    }
}
