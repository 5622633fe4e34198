/*
 * Holds the lookup tables and on-hit logic for each FurnitureKind. The lookups are pure
 * conditional chains on kind. Status applies a per-kind debuff, and Burst plays impact visuals
 * and, for two kinds, deals area damage. Status and Burst act only on the server.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace RiftSurvivor
{
    // Per-kind stats, colours, on-hit statuses and impact bursts for the falling furniture pieces.
    internal static class FurnitureCatalog
    {
        #region gameplay rules
        /// <summary>
        /// Six matches the kinds handled below: Chair, Sofa, Table, Fridge, Lamp and Wardrobe.
        /// </summary>
        internal const int Count = 6;
        internal static float Multiplier(FurnitureKind kind)
        {
            // Sofa, and any kind not listed such as Chair, get 1.
            return kind == FurnitureKind.Wardrobe ? 1.5f : kind == FurnitureKind.Table ? 1.1f : kind == FurnitureKind.Lamp ? 0.8f : kind == FurnitureKind.Sofa ? 1f : kind == FurnitureKind.Fridge ? 0.9f : 1f;
        }
        internal static float Radius(FurnitureKind kind) =>
            kind == FurnitureKind.Wardrobe || kind == FurnitureKind.Sofa ? 0.48f : kind == FurnitureKind.Fridge ? 0.42f : 0.3f;
        /// <summary>
        /// Chair takes the final fallback of 0.49.
        /// </summary>
        internal static float HalfHeight(FurnitureKind kind) => kind == FurnitureKind.Wardrobe ? 0.95f : kind == FurnitureKind.Fridge ? 0.85f : kind == FurnitureKind.Lamp ? 0.9f : kind == FurnitureKind.Table ? 0.5f : kind == FurnitureKind.Sofa ? 0.44f : 0.49f;
        #endregion presence colors
        internal static Color ColorFor(FurnitureKind kind)
        {
            // Chair and the fallback share one colour, so Sofa draws in Chair's colour.
            return kind == FurnitureKind.Wardrobe ? new Color(1f, 0.65f, 0.15f) : kind == FurnitureKind.Table ? new Color(1f, 0.28f, 0.24f) : kind == FurnitureKind.Chair ? new Color(0.35f, 1f, 0.75f) : kind == FurnitureKind.Fridge ? new Color(0.25f, 0.85f, 1f) : kind == FurnitureKind.Lamp ? new Color(0.7f, 0.38f, 1f) : new Color(0.35f, 1f, 0.75f);
        }
        internal static void Status(CharacterBody owner, HealthComponent victim, FurnitureKind kind)
        {
            // Only live victims with a body are affected, and only on the server; Sofa and Lamp
            // have no status here.
            if (!NetworkServer.active || !owner || !victim || !victim.alive || !victim.body) return;
            CharacterBody body = victim.body;
            switch (kind)
            {
                case FurnitureKind.Chair:
                case FurnitureKind.Wardrobe:
                    // Only stun what can be stunned: chair 0.45s, wardrobe 1s.
                    SetStateOnHurt stun = body.GetComponent<SetStateOnHurt>();
                    if (stun && stun.canBeStunned) stun.SetStun(kind == FurnitureKind.Wardrobe ? 1f : 0.45f);
                    break;
                case FurnitureKind.Fridge: body.AddTimedBuff(RoR2Content.Buffs.Slow80, 2f); break; // 2s -80% speed.
                case FurnitureKind.Table: // 0.5× bleed over 3s.
                    InflictDotInfo bleed = new()
                    {
                        victimObject = victim.gameObject,
                        attackerObject = owner.gameObject,
                        hitHurtBox = body.mainHurtBox,
                        dotIndex = DotController.DotIndex.Bleed,
                        duration = 3f,
                        damageMultiplier = 0.5f
                    };
                    DotController.InflictDot(ref bleed);
                    break;
            }
        }

        #region impact effects
        /// <summary>
        /// Visual only: each kind sends its own effect, size and duration, with the owner as
        /// source.
        /// </summary>
        static void ImpactJutsu(CharacterBody owner, Vector3 point, FurnitureKind kind)
        {
            switch (kind)
            {
                case FurnitureKind.Chair: NarutoFx.Emit(NarutoEffect.Impact, point, Vector3.zero, 1f, 0.6f, owner.gameObject, 0.1f); break;
                case FurnitureKind.Sofa: NarutoFx.Emit(NarutoEffect.Rasengan, point, Vector3.zero, 1.6f, 1.4f, owner.gameObject, 0.1f); break;
                case FurnitureKind.Table: NarutoFx.Emit(NarutoEffect.Cut, point, Vector3.zero, 1.6f, 0.6f, owner.gameObject, 0.1f); break;
                case FurnitureKind.Fridge: NarutoFx.Emit(NarutoEffect.Shatter, point, Vector3.zero, 1.4f, 0.6f, owner.gameObject, 0.1f); break;
                case FurnitureKind.Lamp: NarutoFx.Emit(NarutoEffect.Chidori, point, Vector3.zero, 1.2f, 0.8f, owner.gameObject, 0.1f); break;
                case FurnitureKind.Wardrobe: NarutoFx.Emit(NarutoEffect.Slam, point, Vector3.zero, 1.8f, 1.8f, owner.gameObject, 0.1f); break;
            }
        }
        #endregion

        // Sofa: 4m splash at 0.55× with knockback; lamp: 7m arc that chains to at most two enemies.
        internal static void Burst(CharacterBody owner, HealthComponent direct, Vector3 point, float damage, bool crit, FurnitureKind kind)
        {
            if (!NetworkServer.active || !owner) return;
            // The spectacle size matches Sofa's 4m splash; the kind travels as a byte.
            SkillSpectacle.Emit(SpectacleKind.Furniture, point, Vector3.up, kind == FurnitureKind.Sofa ? 4f : 1.8f, (byte)kind);
            ImpactJutsu(owner, point, kind);
            // Every kind other than Sofa and Lamp stops after the visuals.
            if (kind != FurnitureKind.Sofa && kind != FurnitureKind.Lamp) return;
            HashSet<HealthComponent> hit = new(); // the direct target and each enemy are hit only once.
            if (direct) hit.Add(direct);
            int chain = 0;
            // Triggers are included so hurt boxes set up as triggers are still found.
            foreach (Collider collider in Physics.OverlapSphere(point, kind == FurnitureKind.Sofa ? 4f : 7f, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                HurtBox victim = collider.GetComponent<HurtBox>();
                // An enemy with several hurt boxes is damaged once, because its health component
                // is added to the set on first contact.
                if (!XiaoheiBallistics.IsLiveEnemy(owner, victim) || !hit.Add(victim.healthComponent)) continue;
                if (Physics.Linecast(point, victim.transform.position, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue; // world geometry blocks the splash.
                HealthComponent target = victim.healthComponent;
                DamageInfo secondary = new()
                {
                    attacker = owner.gameObject, inflictor = owner.gameObject,
                    damage = damage * 0.55f, crit = crit, position = victim.transform.position,
                    procCoefficient = 0.35f, damageType = DamageTypeCombo.GenericPrimary,
                    force = kind == FurnitureKind.Sofa ? (victim.transform.position - point).normalized * 800f + Vector3.up * 200f : Vector3.zero
                };
                target.TakeDamage(secondary);
                // On-hit events fire only for accepted damage.
                if (!secondary.rejected && GlobalEventManager.instance)
                {
                    GlobalEventManager.instance.OnHitEnemy(secondary, target.gameObject);
                    GlobalEventManager.instance.OnHitAll(secondary, target.gameObject);
                }
                if (kind == FurnitureKind.Lamp)
                {
                    SkillSpectacle.Arc(point, victim.transform.position);
                    // Lamp targets are taken in the order the overlap returns them, not nearest
                    // first, and the loop ends after the second.
                    if (++chain == 2) break;
                }
            }
        }
    }
}
