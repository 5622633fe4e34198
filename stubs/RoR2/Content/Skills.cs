// Stand-in for RoR2.Skills (not the game): skill definitions; their runtime work is done on the GenericSkill.
using System;
using EntityStates;
using UnityEngine;

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public class BaseSkillInstanceData { }

        public string skillName;
        public string skillNameToken;
        public string skillDescriptionToken;
        public string[] keywordTokens = Array.Empty<string>();
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public string activationStateMachineName;
        public InterruptPriority interruptPriority = InterruptPriority.Any;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1;
        public int rechargeStock = 1;
        public int requiredStock = 1;
        public int stockToConsume = 1;
        public bool resetCooldownTimerOnUse;
        public bool fullRestockOnAssign = true;
        public bool beginSkillCooldownOnSkillEnd;
        public bool cancelSprintingOnActivation = true;
        public bool isCombatSkill = true;
        public bool mustKeyPress;

        public virtual BaseSkillInstanceData OnAssigned(GenericSkill skillSlot) => null;
        public virtual void OnUnassigned(GenericSkill skillSlot) { }
        public virtual Sprite GetCurrentIcon(GenericSkill skillSlot) => icon;
        public virtual int GetMaxStock(GenericSkill skillSlot) => baseMaxStock;
        public virtual float GetRechargeInterval(GenericSkill skillSlot) => baseRechargeInterval;
        public virtual int GetRechargeStock(GenericSkill skillSlot) => rechargeStock;

        protected bool HasRequiredStockAndDelay(GenericSkill skillSlot) => skillSlot.stock >= requiredStock;
        public virtual bool IsReady(GenericSkill skillSlot) => HasRequiredStockAndDelay(skillSlot);

        /// <summary>
        /// Only readiness and the machine's interrupt priority are tested here. The game's SkillDef
        /// also refuses while the state machine already has a pending next state. So here a second
        /// execution in the same step can pass while the first state is still queued.
        /// </summary>
        public virtual bool CanExecute(GenericSkill skillSlot) =>
            IsReady(skillSlot) && skillSlot.stateMachine && skillSlot.stateMachine.CanInterruptState(interruptPriority);

        public virtual EntityState InstantiateNextState(GenericSkill skillSlot)
        {
            var state = (EntityState)Activator.CreateInstance(activationState.stateType);
            if (state is BaseSkillState skillState) skillState.activatorSkillSlot = skillSlot;
            return state;
        }

        public virtual void OnExecute(GenericSkill skillSlot)
        {
            skillSlot.stateMachine.SetInterruptState(InstantiateNextState(skillSlot), interruptPriority);
            if (cancelSprintingOnActivation && skillSlot.characterBody) skillSlot.characterBody.isSprinting = false;
            skillSlot.stock -= stockToConsume;
            if (resetCooldownTimerOnUse) skillSlot.rechargeStopwatch = 0f;
            if (skillSlot.characterBody) skillSlot.characterBody.OnSkillActivated(skillSlot);
        }

        public virtual void OnFixedUpdate(GenericSkill skillSlot) { }
    }

    // A combo: each execution hands the current step to the new state, then advances it; idling past the grace resets it.
    public class SteppedSkillDef : SkillDef
    {
        public interface IStepSetter { void SetStep(int i); }

        public class InstanceData : BaseSkillInstanceData
        {
            public int step;
            public float stepResetTimer;
        }

        public int stepCount = 2;
        public float stepGraceDuration = 0.1f;

        public override BaseSkillInstanceData OnAssigned(GenericSkill skillSlot) => new InstanceData();

        public override EntityState InstantiateNextState(GenericSkill skillSlot)
        {
            EntityState state = base.InstantiateNextState(skillSlot);
            if (state is IStepSetter setter && skillSlot.skillInstanceData is InstanceData data) setter.SetStep(data.step);
            return state;
        }

        public override void OnExecute(GenericSkill skillSlot)
        {
            base.OnExecute(skillSlot);
            if (skillSlot.skillInstanceData is InstanceData data)
            {
                data.step = (data.step + 1) % stepCount;
                data.stepResetTimer = 0f;
            }
        }

        public override void OnFixedUpdate(GenericSkill skillSlot)
        {
            base.OnFixedUpdate(skillSlot);
            if (!(skillSlot.skillInstanceData is InstanceData data)) return;
            if (skillSlot.CanExecute()) data.stepResetTimer += Time.fixedDeltaTime;
            else data.stepResetTimer = 0f;
            if (data.stepResetTimer > stepGraceDuration) data.step = 0;
        }
    }

    public class SkillFamily : ScriptableObject
    {
        [Serializable]
        public struct Variant
        {
            public SkillDef skillDef;
            public ViewablesCatalog.Node viewableNode;
        }

        public Variant[] variants = Array.Empty<Variant>();
        public uint defaultVariantIndex;
        public SkillDef defaultSkillDef => variants.Length > (int)defaultVariantIndex ? variants[defaultVariantIndex].skillDef : null;
    }
}
