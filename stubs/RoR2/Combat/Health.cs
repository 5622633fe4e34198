// Stand-in for the game (not the game): HealthComponent, damage, death events, damage over time, stun.
using System;
using System.Collections.Generic;
using EntityStates;
using StandIn;
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// Imitates the game's damage path: TakeDamage passes through a hookable wrapper into a core
    /// step that lets incoming-damage receivers change or reject the hit, applies crit and armor,
    /// drains barrier, then shield, then health, raises the damage event and, at zero health, runs
    /// death behaviour and the death event, while DotController feeds stacked damage-over-time
    /// ticks through the same path.
    /// </summary>
    [Flags]
    public enum DamageType : uint
    {
        Generic = 0, NonLethal = 1 << 0, BypassArmor = 1 << 1, DoT = 1 << 4, WeakPointHit = 1 << 5,
    }

    [Flags]
    public enum DamageSource : byte { NoneSpecified = 0, Primary = 1, Secondary = 2, Utility = 4, Special = 8 }

    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageSource damageSource;

        public DamageTypeCombo(DamageType damageType, DamageSource damageSource) { this.damageType = damageType; this.damageSource = damageSource; }

        public static DamageTypeCombo Generic => new DamageTypeCombo(DamageType.Generic, DamageSource.NoneSpecified);
        public static DamageTypeCombo GenericPrimary => new DamageTypeCombo(DamageType.Generic, DamageSource.Primary);
        public static DamageTypeCombo GenericSecondary => new DamageTypeCombo(DamageType.Generic, DamageSource.Secondary);
        public static DamageTypeCombo GenericUtility => new DamageTypeCombo(DamageType.Generic, DamageSource.Utility);
        public static DamageTypeCombo GenericSpecial => new DamageTypeCombo(DamageType.Generic, DamageSource.Special);

        public static implicit operator DamageTypeCombo(DamageType type) => new DamageTypeCombo(type, DamageSource.NoneSpecified);
        public static DamageTypeCombo operator |(DamageTypeCombo a, DamageType b) => new DamageTypeCombo(a.damageType | b, a.damageSource);
        public static DamageType operator &(DamageTypeCombo a, DamageType b) => a.damageType & b;
        public bool Has(DamageType type) => (damageType & type) != 0;
    }

    public struct ProcChainMask { }

    public interface IOnIncomingDamageServerReceiver { void OnIncomingDamageServer(DamageInfo damageInfo); }

    public class DamageInfo
    {
        public float damage;
        public bool crit;
        public GameObject attacker, inflictor;
        public Vector3 position, force;
        public bool rejected;
        public float procCoefficient = 1f;
        public DamageTypeCombo damageType;
        public ProcChainMask procChainMask;
        public HurtBox inflictedHurtbox;

        public void ModifyDamageInfo(HurtBox.DamageModifier damageModifier)
        {
            if (damageModifier == HurtBox.DamageModifier.Weak) damageType |= DamageType.WeakPointHit;
        }
    }

    public class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly HealthComponent victim;
        public readonly CharacterBody victimBody, attackerBody;
        public readonly CharacterMaster victimMaster;
        public readonly GameObject attacker;
        public readonly TeamIndex victimTeamIndex;
        public readonly float damageDealt;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            this.damageDealt = damageDealt;
            victimBody = victim ? victim.body : null;
            victimMaster = victimBody ? victimBody.master : null;
            victimTeamIndex = victimBody && victimBody.teamComponent ? victimBody.teamComponent.teamIndex : TeamIndex.None;
            attacker = damageInfo.attacker;
            attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
        }
    }

    public class HealthComponent : MonoBehaviour
    {
        public CharacterBody body { get; private set; }
        public float health, shield, barrier;
        public bool godMode;
        public float ospTimer;
        public Run.FixedTimeStamp lastHitTime;
        public IOnIncomingDamageServerReceiver[] onIncomingDamageReceivers = new IOnIncomingDamageServerReceiver[0];

        public bool alive => health > 0f;
        public float fullHealth => body ? body.maxHealth : 0f;
        public float fullShield => body ? body.maxShield : 0f;
        public float fullBarrier => body ? body.maxBarrier : 0f;
        public float fullCombinedHealth => fullHealth + fullShield;
        public float combinedHealth => health + shield + barrier;
        public float combinedHealthFraction => fullCombinedHealth > 0f ? combinedHealth / fullCombinedHealth : 0f;
        public float Networkhealth { get => health; set => health = value; }
        public float Networkbarrier { get => barrier; set => barrier = value; }

        void Awake() => body = GetComponent<CharacterBody>();

        void FixedUpdate()
        {
            if (!alive) return;
            float dt = Time.fixedDeltaTime;
            // ospTimer is only counted down here, and no step in this stub grants one-shot
            // protection, which the game's health component applies to players.
            if (ospTimer > 0f) ospTimer -= dt;
            if (barrier > 0f) barrier = Mathf.Max(0f, barrier - GetBarrierDecayRate() * dt);
            if (body && body.regen > 0f && health < fullHealth) health = Mathf.Min(fullHealth, health + body.regen * dt);
            // Shield jumps to full the moment the body is out of danger in this stub, whereas the
            // game recharges it gradually over time.
            if (body && body.outOfDanger && shield < fullShield) shield = fullShield;
        }

        public void AddOnIncomingDamageServerReceiver(IOnIncomingDamageServerReceiver receiver)
        {
            if (Array.IndexOf(onIncomingDamageReceivers, receiver) >= 0) return;
            Array.Resize(ref onIncomingDamageReceivers, onIncomingDamageReceivers.Length + 1);
            onIncomingDamageReceivers[onIncomingDamageReceivers.Length - 1] = receiver;
        }

        public float GetBarrierDecayRate() => On.RoR2.HealthComponent.InvokeGetBarrierDecayRate(this, h => h.body ? h.body.barrierDecayRate : 0f);

        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
        {
            if (!alive || amount <= 0f) return 0f;
            float healed = Mathf.Min(amount, Mathf.Max(0f, fullHealth - health));
            health += healed;
            if (nonRegen && healed > 0f) Engine.Log($"{name} healed {healed:0.#}, health {health:0.#}/{fullHealth:0.#}");
            return healed;
        }

        public void AddBarrier(float value)
        {
            if (!alive || value <= 0f) return;
            barrier = Mathf.Min(barrier + value, fullBarrier);
            Engine.Log($"{name} barrier +{value:0.#} -> {barrier:0.#}");
        }

        public void ForceShieldRegen() => shield = fullShield;

        public void TakeDamage(DamageInfo damageInfo) => TakeDamageProcess(damageInfo);

        public void TakeDamageProcess(DamageInfo damageInfo) =>
            On.RoR2.HealthComponent.InvokeTakeDamageProcess(this, damageInfo, (self, info) => self.TakeDamageCore(info));

        void TakeDamageCore(DamageInfo info)
        {
            if (!alive || godMode) return;
            foreach (var receiver in onIncomingDamageReceivers) receiver.OnIncomingDamageServer(info);
            string source = info.attacker ? info.attacker.name : "world";
            if (info.rejected) { Engine.Log($"{source} -> {name} rejected"); return; }
            var attackerBody = info.attacker ? info.attacker.GetComponent<CharacterBody>() : null;
            float amount = info.damage;
            if (info.crit) amount *= attackerBody ? attackerBody.critMultiplier : 2f;
            if (body && !info.damageType.Has(DamageType.BypassArmor))
            {
                float armor = body.armor;
                amount *= armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
            }
            if (amount > 0f) amount = Mathf.Max(1f, amount);
            float before = combinedHealth, rest = amount;
            float fromBarrier = Mathf.Min(barrier, rest); barrier -= fromBarrier; rest -= fromBarrier;
            float fromShield = Mathf.Min(shield, rest); shield -= fromShield; rest -= fromShield;
            health -= rest;
            if (info.damageType.Has(DamageType.NonLethal) && health < 1f) health = Mathf.Min(1f, before);
            if (health < 0f) health = 0f;
            lastHitTime = Run.FixedTimeStamp.now;
            if (body) body.OnTookDamage();
            if (attackerBody) attackerBody.OnDealtDamage();
            if (info.force != Vector3.zero && body && body.characterMotor) body.characterMotor.ApplyForce(info.force);
            Engine.Log($"{source} -> {name} {amount:0.#} damage{(info.crit ? " (crit)" : "")}, health {health:0.#}/{fullHealth:0.#}" +
                (barrier > 0f ? $" barrier {barrier:0.#}" : ""));
            var report = new DamageReport(info, this, amount);
            GlobalEventManager.ServerDamageDealt(report);
            if (!alive) Die(report);
        }

        public void Suicide(GameObject killerOverride = null, GameObject inflictorOverride = null, DamageTypeCombo damageType = default)
        {
            if (!alive) return;
            float before = combinedHealth;
            var info = new DamageInfo { damage = before, attacker = killerOverride, inflictor = inflictorOverride, position = transform.position, damageType = damageType, procCoefficient = 0f };
            health = shield = barrier = 0f;
            Engine.Log($"{name} was killed");
            Die(new DamageReport(info, this, before));
        }

        void Die(DamageReport report)
        {
            Engine.Log($"{name} died");
            var death = GetComponent<CharacterDeathBehavior>();
            if (death) death.OnDeath();
            GlobalEventManager.instance.OnCharacterDeath(report);
        }
    }

    public class GlobalEventManager : MonoBehaviour
    {
        static GlobalEventManager current;
        public static GlobalEventManager instance => current ? current : current = new GameObject("GlobalEventManager").AddComponent<GlobalEventManager>();

        public static event Action<DamageReport> onCharacterDeathServer;
        public static event Action<DamageReport> onServerDamageDealt;

        public static void ServerDamageDealt(DamageReport report) => onServerDamageDealt?.Invoke(report);
        public void OnCharacterDeath(DamageReport report) => onCharacterDeathServer?.Invoke(report);
        // No items exist in the stand-in, so nothing procs on hit.
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim) { }
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) { }
    }

    public struct InflictDotInfo
    {
        public GameObject victimObject, attackerObject;
        public HurtBox hitHurtBox;
        public DotController.DotIndex dotIndex;
        public float duration, damageMultiplier;
    }

    public class DotController : MonoBehaviour
    {
        public enum DotIndex { None = -1, Bleed }

        const float Interval = 0.25f, Coefficient = 0.2f;
        readonly List<(GameObject attacker, float damage, float remaining)> stacks = new List<(GameObject, float, float)>();
        float tick;

        public static void InflictDot(ref InflictDotInfo info)
        {
            if (!info.victimObject || info.dotIndex == DotIndex.None) return;
            var health = info.victimObject.GetComponent<HealthComponent>();
            if (!health || !health.alive) return;
            var dots = info.victimObject.GetComponent<DotController>();
            if (!dots) dots = info.victimObject.AddComponent<DotController>();
            var attacker = info.attackerObject ? info.attackerObject.GetComponent<CharacterBody>() : null;
            float perTick = (attacker ? attacker.damage : 0f) * Coefficient * info.damageMultiplier;
            dots.stacks.Add((info.attackerObject, perTick, info.duration));
            Engine.Log($"{info.victimObject.name} afflicted with {info.dotIndex} for {info.duration:0.#}s");
        }

        void FixedUpdate()
        {
            tick += Time.fixedDeltaTime;
            if (tick < Interval) return;
            tick -= Interval;
            var health = GetComponent<HealthComponent>();
            for (int i = stacks.Count - 1; i >= 0; i--)
            {
                var (attacker, damage, remaining) = stacks[i];
                if (health && health.alive && damage > 0f)
                    health.TakeDamage(new DamageInfo { attacker = attacker, damage = damage, position = transform.position, damageType = DamageType.DoT, procCoefficient = 0f });
                remaining -= Interval;
                if (remaining <= 0f) stacks.RemoveAt(i); else stacks[i] = (attacker, damage, remaining);
            }
            if (stacks.Count == 0) Destroy(this);
        }
    }

    public class SetStateOnHurt : MonoBehaviour
    {
        public EntityStateMachine targetStateMachine;
        public EntityStateMachine[] idleStateMachine = new EntityStateMachine[0];
        public bool canBeStunned = true;

        public void SetStun(float duration)
        {
            if (!canBeStunned || !targetStateMachine) return;
            Engine.Log($"{name} stunned for {duration:0.##}s");
            targetStateMachine.SetInterruptState(new StunState { stunDuration = duration }, InterruptPriority.Pain);
            foreach (var machine in idleStateMachine) if (machine) machine.SetNextState(new Idle());
        }
    }

    public class CharacterDeathBehavior : MonoBehaviour
    {
        public EntityStateMachine deathStateMachine;
        public SerializableEntityStateType deathState;
        public EntityStateMachine[] idleStateMachine = new EntityStateMachine[0];

        public void OnDeath()
        {
            if (deathStateMachine && deathState.stateType != null)
                deathStateMachine.SetNextState((EntityState)Activator.CreateInstance(deathState.stateType));
            foreach (var machine in idleStateMachine) if (machine) machine.SetNextState(new Idle());
        }
    }
}
