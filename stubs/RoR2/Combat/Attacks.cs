// Stand-in for the game (not the game): BlastAttack, BulletAttack and BullseyeSearch over the hurt boxes in the scene.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public class BlastAttack
    {
        public enum FalloffModel { None, Linear, SweetSpot }
        public enum LoSType { None, NearestHit }

        public struct HitPoint
        {
            public HurtBox hurtBox;
            public Vector3 hitPosition, hitNormal;
            public float distanceSqr;
        }

        public struct Result
        {
            public int hitCount;
            public HitPoint[] hitPoints;
        }

        public struct BlastAttackDamageInfo
        {
            public GameObject attacker, inflictor;
            public bool crit;
            public float damage, procCoefficient;
            public HealthComponent hitHealthComponent;
            public Vector3 position, force;
            public DamageTypeCombo damageType;
            public ProcChainMask procChainMask;
        }

        public delegate void ModifyOutgoingBlastInfoCallback(ref BlastAttackDamageInfo damageInfo, HitPoint hitPoint);

        public GameObject attacker, inflictor;
        public TeamIndex teamIndex;
        public AttackerFiltering attackerFiltering;
        public Vector3 position, bonusForce;
        public float radius, baseDamage, baseForce, procCoefficient = 1f;
        public bool crit;
        public FalloffModel falloffModel = FalloffModel.Linear;
        public DamageTypeCombo damageType;
        public ProcChainMask procChainMask;
        public LoSType losType;
        public ModifyOutgoingBlastInfoCallback modifyOutgoingBlastInfoCallback;

        public Result Fire()
        {
            // The nearest hurt box of each HealthComponent within the radius.
            var nearest = new Dictionary<HealthComponent, HitPoint>();
            foreach (HurtBox hurtBox in HurtBox.live.ToArray())
            {
                HealthComponent health = hurtBox.healthComponent;
                if (!hurtBox.isActiveAndEnabled || !health || !health.alive) continue;
                bool self = attacker && health.gameObject == attacker;
                if (self && attackerFiltering == AttackerFiltering.NeverHitSelf) continue;
                if (!(self && attackerFiltering == AttackerFiltering.AlwaysHitSelf) && attackerFiltering != AttackerFiltering.AlwaysHit
                    && teamIndex != TeamIndex.None && hurtBox.teamIndex == teamIndex) continue;
                Vector3 point = hurtBox.ClosestPoint(position);
                float distanceSqr = (point - position).sqrMagnitude;
                if (distanceSqr > radius * radius) continue;
                if (losType == LoSType.NearestHit && Physics.Linecast(position, point, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                if (nearest.TryGetValue(health, out HitPoint old) && old.distanceSqr <= distanceSqr) continue;
                nearest[health] = new HitPoint { hurtBox = hurtBox, hitPosition = point, hitNormal = (point - position).normalized, distanceSqr = distanceSqr };
            }
            HitPoint[] hits = nearest.Values.OrderBy(h => h.distanceSqr).ToArray();
            foreach (HitPoint hit in hits)
            {
                HealthComponent health = hit.hurtBox.healthComponent;
                if (!health || !health.alive) continue;
                float distance = Mathf.Sqrt(hit.distanceSqr), scale = 1f;
                if (falloffModel == FalloffModel.Linear) scale = 1f - Mathf.Clamp01(distance / radius);
                else if (falloffModel == FalloffModel.SweetSpot) scale = 1f - (distance > radius / 2f ? 0.75f : 0f);
                var info = new BlastAttackDamageInfo
                {
                    attacker = attacker, inflictor = inflictor, crit = crit, damage = baseDamage * scale,
                    procCoefficient = procCoefficient, hitHealthComponent = health, position = hit.hitPosition,
                    force = hit.hitNormal * baseForce * scale + bonusForce, damageType = damageType, procChainMask = procChainMask,
                };
                modifyOutgoingBlastInfoCallback?.Invoke(ref info, hit);
                var damageInfo = new DamageInfo
                {
                    attacker = info.attacker, inflictor = info.inflictor, crit = info.crit, damage = info.damage,
                    procCoefficient = info.procCoefficient, position = info.position, force = info.force,
                    damageType = info.damageType, procChainMask = info.procChainMask, inflictedHurtbox = hit.hurtBox,
                };
                info.hitHealthComponent.TakeDamage(damageInfo);
                GlobalEventManager.instance.OnHitEnemy(damageInfo, info.hitHealthComponent.gameObject);
                GlobalEventManager.instance.OnHitAll(damageInfo, info.hitHealthComponent.gameObject);
            }
            return new Result { hitCount = hits.Length, hitPoints = hits };
        }
    }

    public class BulletAttack
    {
        public enum FalloffModel { None, DefaultBullet, Buckshot }

        public struct BulletHit
        {
            public Vector3 direction, point, surfaceNormal;
            public float distance;
            public Collider collider;
            public HurtBox hitHurtBox;
            public HurtBox.DamageModifier damageModifier;
            public HurtBox hurtBox => hitHurtBox;
        }

        public delegate bool HitCallback(BulletAttack bulletAttack, ref BulletHit hitInfo);
        public delegate void ModifyOutgoingDamageCallback(BulletAttack bulletAttack, ref BulletHit hitInfo, DamageInfo damageInfo);

        public static readonly HitCallback defaultHitCallback = DefaultHitCallbackImplementation;

        public GameObject owner, weapon, hitEffectPrefab;
        public Vector3 origin, aimVector;
        public float maxDistance = 200f, radius, damage, procCoefficient = 1f, force;
        public uint bulletCount = 1;
        public DamageTypeCombo damageType;
        public ProcChainMask procChainMask;
        /// <summary>
        /// smartCollision is never read in this stub, while the game changes how the bullet's hits
        /// are found when it is set.
        /// </summary>
        public bool isCrit, smartCollision;
        public FalloffModel falloffModel = FalloffModel.DefaultBullet;
        public LayerMask stopperMask = LayerIndex.world.mask | LayerIndex.entityPrecise.mask;
        public QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal;
        public HitCallback hitCallback { get; set; } = defaultHitCallback;
        public ModifyOutgoingDamageCallback modifyOutgoingDamageCallback;

        TeamIndex ownerTeam => owner && owner.GetComponent<TeamComponent>() ? owner.GetComponent<TeamComponent>().teamIndex : TeamIndex.None;

        public void Fire()
        {
            Vector3 direction = aimVector.normalized;
            // Every bullet of bulletCount flies along the same aimVector here; this stub has no
            // spread, unlike the game's BulletAttack, which scatters each bullet between minSpread
            // and maxSpread.
            for (int i = 0; i < bulletCount; i++) FireSingle(direction);
        }

        void FireSingle(Vector3 direction)
        {
            var hits = new List<BulletHit>();
            var ray = new Ray(origin, direction);
            // The world stops the bullet along its thin centre line; bodies are reached through their hurt boxes, with the radius.
            foreach (RaycastHit hit in Physics.RaycastAll(ray, maxDistance, stopperMask, queryTriggerInteraction))
            {
                if (!hit.collider || hit.collider.GetComponent<HurtBox>() || hit.collider.GetComponentInParent<CharacterBody>()) continue;
                hits.Add(new BulletHit { direction = direction, point = hit.distance > 0f ? hit.point : origin, surfaceNormal = hit.normal, distance = hit.distance, collider = hit.collider });
            }
            TeamIndex team = ownerTeam;
            var seen = new HashSet<HealthComponent>();
            foreach (HurtBox hurtBox in HurtBox.live.ToArray())
            {
                HealthComponent health = hurtBox.healthComponent;
                if (!hurtBox.isActiveAndEnabled || !health || !health.alive || health.gameObject == owner) continue;
                if (team != TeamIndex.None && hurtBox.teamIndex == team) continue;
                // Nearest approach of the ray to the hurt box, refined once against its surface.
                Vector3 point = hurtBox.ClosestPoint(origin + direction * Mathf.Clamp(Vector3.Dot(hurtBox.transform.position - origin, direction), 0f, maxDistance));
                float along = Mathf.Clamp(Vector3.Dot(point - origin, direction), 0f, maxDistance);
                point = hurtBox.ClosestPoint(origin + direction * along);
                along = Mathf.Clamp(Vector3.Dot(point - origin, direction), 0f, maxDistance);
                if ((point - (origin + direction * along)).magnitude > radius + 0.05f) continue;
                if (!seen.Add(health)) continue;
                hits.Add(new BulletHit { direction = direction, point = point, surfaceNormal = -direction, distance = along, collider = hurtBox.collider, hitHurtBox = hurtBox, damageModifier = hurtBox.damageModifier });
            }
            foreach (BulletHit found in hits.OrderBy(h => h.distance))
            {
                BulletHit hit = found;
                if (!hitCallback(this, ref hit)) break;
            }
        }

        float Falloff(float distance) => falloffModel switch
        {
            FalloffModel.DefaultBullet => 0.5f + Mathf.Clamp01(Mathf.InverseLerp(60f, 25f, distance)) * 0.5f,
            FalloffModel.Buckshot => 0.25f + Mathf.Clamp01(Mathf.InverseLerp(25f, 7f, distance)) * 0.75f,
            _ => 1f,
        };

        static bool DefaultHitCallbackImplementation(BulletAttack bullet, ref BulletHit hit)
        {
            GameObject hitObject = hit.collider ? hit.collider.gameObject : hit.hitHurtBox ? hit.hitHurtBox.gameObject : null;
            bool goOn = !hitObject || ((1 << hitObject.layer) & bullet.stopperMask) == 0;
            if (bullet.hitEffectPrefab) EffectManager.SimpleImpactEffect(bullet.hitEffectPrefab, hit.point, hit.surfaceNormal, true);
            HealthComponent health = hit.hitHurtBox ? hit.hitHurtBox.healthComponent : null;
            if (health && health.alive)
            {
                var info = new DamageInfo
                {
                    damage = bullet.damage * bullet.Falloff(hit.distance), crit = bullet.isCrit, attacker = bullet.owner,
                    inflictor = bullet.weapon, position = hit.point, force = hit.direction * bullet.force,
                    procChainMask = bullet.procChainMask, procCoefficient = bullet.procCoefficient,
                    damageType = bullet.damageType, inflictedHurtbox = hit.hitHurtBox,
                };
                info.ModifyDamageInfo(hit.damageModifier);
                bullet.modifyOutgoingDamageCallback?.Invoke(bullet, ref hit, info);
                health.TakeDamage(info);
                GlobalEventManager.instance.OnHitEnemy(info, health.gameObject);
                GlobalEventManager.instance.OnHitAll(info, health.gameObject);
            }
            return goOn;
        }
    }

    public class BullseyeSearch
    {
        public enum SortMode { None, Distance, Angle, DistanceAndAngle }

        public CharacterBody viewer;
        public Vector3 searchOrigin, searchDirection;
        public float minDistanceFilter, maxDistanceFilter = float.PositiveInfinity, minAngleFilter, maxAngleFilter = 180f;
        public TeamMask teamMaskFilter = TeamMask.all;
        public bool filterByLoS = true;
        public QueryTriggerInteraction queryTriggerInteraction;
        public SortMode sortMode = SortMode.Distance;
        List<(HurtBox hurtBox, float distance, float angle)> candidates = new List<(HurtBox, float, float)>();

        public void RefreshCandidates()
        {
            candidates.Clear();
            foreach (HurtBox hurtBox in HurtBox.readOnlyBullseyesList)
            {
                if (!hurtBox.isActiveAndEnabled || !hurtBox.healthComponent || !hurtBox.healthComponent.alive) continue;
                if (!teamMaskFilter.HasTeam(hurtBox.teamIndex)) continue;
                Vector3 to = hurtBox.transform.position - searchOrigin;
                float distance = to.magnitude;
                float angle = searchDirection == Vector3.zero ? 0f : Vector3.Angle(searchDirection, to);
                if (distance < minDistanceFilter || distance > maxDistanceFilter || angle < minAngleFilter || angle > maxAngleFilter) continue;
                if (filterByLoS && Physics.Linecast(searchOrigin, hurtBox.transform.position, LayerIndex.world.mask, queryTriggerInteraction)) continue;
                candidates.Add((hurtBox, distance, angle));
            }
            if (sortMode == SortMode.Distance) candidates = candidates.OrderBy(c => c.distance).ToList();
            else if (sortMode == SortMode.Angle) candidates = candidates.OrderBy(c => c.angle).ToList();
            else if (sortMode == SortMode.DistanceAndAngle) candidates = candidates.OrderBy(c => c.distance * c.angle).ToList();
        }

        public IEnumerable<HurtBox> GetResults() => candidates.Select(c => c.hurtBox).ToList();
    }
}
