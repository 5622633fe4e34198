// Stand-in for the game's EntityStates (not the game): the state base classes and the stock states src/ names.
using System;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Stun, Frozen, Vehicle, Death }

    // Kept as the type's name, as the game serializes it, so copies of prefabs keep it.
    [Serializable]
    public struct SerializableEntityStateType
    {
        [SerializeField] private string _typeName;
        public SerializableEntityStateType(Type stateType) { _typeName = stateType?.AssemblyQualifiedName; }
        public Type stateType
        {
            get
            {
                Type type = string.IsNullOrEmpty(_typeName) ? null : Type.GetType(_typeName);
                return type != null && typeof(EntityState).IsAssignableFrom(type) ? type : null;
            }
            set => _typeName = value?.AssemblyQualifiedName;
        }
    }

    public interface ISkillState
    {
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        public float age;
        public float fixedAge;

        protected GameObject gameObject => outer.gameObject;
        protected Transform transform => outer.transform;
        /// <summary>
        /// Always true in this stub, so every state acts as if it owns the body; in the game it
        /// holds only where this side has network authority over the object.
        /// </summary>
        protected bool isAuthority => true;
        protected CharacterBody characterBody => GetComponent<CharacterBody>();
        protected HealthComponent healthComponent => GetComponent<HealthComponent>();
        protected SkillLocator skillLocator => GetComponent<SkillLocator>();
        protected InputBankTest inputBank => GetComponent<InputBankTest>();
        protected CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        protected CharacterDirection characterDirection => GetComponent<CharacterDirection>();

        protected T GetComponent<T>() => outer ? outer.GetComponent<T>() : default;

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() { }
        public virtual void Update() { }
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;

        protected Ray GetAimRay() => inputBank ? inputBank.GetAimRay() : new Ray(transform.position, transform.forward);
    }

    public class BaseState : EntityState
    {
        protected float attackSpeedStat = 1f;
        protected float critStat;
        protected float moveSpeedStat;

        public override void OnEnter()
        {
            base.OnEnter();
            CharacterBody body = characterBody;
            if (!body) return;
            attackSpeedStat = body.attackSpeed;
            critStat = body.crit;
            moveSpeedStat = body.moveSpeed;
        }

        protected bool RollCrit() => characterBody && UnityEngine.Random.Range(0f, 100f) < critStat;

        protected void StartAimMode(float duration = 2f, bool snap = false) => StartAimMode(GetAimRay(), duration, snap);

        /// <summary>
        /// Duration and snap are ignored here: this stub only turns the character direction to the
        /// aim, while the game also keeps the body in aim mode for the given time.
        /// </summary>
        protected void StartAimMode(Ray aimRay, float duration = 2f, bool snap = false)
        {
            CharacterDirection direction = characterDirection;
            if (direction) direction.forward = aimRay.direction;
        }
    }

    public class BaseSkillState : BaseState, ISkillState
    {
        public GenericSkill activatorSkillSlot { get; set; }

        // True while the button of the slot that started this state is held.
        protected bool IsKeyDownAuthority()
        {
            SkillLocator locator = skillLocator;
            InputBankTest bank = inputBank;
            if (!locator || !bank || !activatorSkillSlot) return false;
            switch (locator.FindSkillSlot(activatorSkillSlot))
            {
                case SkillSlot.Primary: return bank.skill1.down;
                case SkillSlot.Secondary: return bank.skill2.down;
                case SkillSlot.Utility: return bank.skill3.down;
                case SkillSlot.Special: return bank.skill4.down;
                default: return false;
            }
        }
    }

    public class Uninitialized : EntityState { }

    public class Idle : EntityState { }

    // Holds the state for a while, then goes back to the main state.
    public abstract class TimedState : BaseState
    {
        protected virtual float StateDuration => 1f;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= StateDuration) outer.SetNextStateToMain();
        }
    }

    public class GenericCharacterSpawnState : TimedState
    {
        public static float duration = 0.5f;
        protected override float StateDuration => duration;
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    public class StunState : TimedState
    {
        public float stunDuration = 0.35f;
        protected override float StateDuration => stunDuration;
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Stun;
    }

    public class FrozenState : TimedState
    {
        public float freezeDuration = 0.35f;
        protected override float StateDuration => freezeDuration;
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Frozen;
    }

    public class GenericCharacterDeath : BaseState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}

namespace EntityStates.Engi.EngiMissilePainter
{
    public class Paint : BaseSkillState { }
}

namespace EntityStates.Engi.EngiWeapon
{
    public class FireBubbleShield : BaseState { }
}

namespace EntityStates.Mage.Weapon
{
    public class PrepWall : BaseSkillState { }
}
