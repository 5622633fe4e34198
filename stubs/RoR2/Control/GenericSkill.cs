// Stand-in for the game's RoR2 (not the game): skill slots, the skill locator and the slot names.
using System;
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public enum SkillSlot { None = -1, Primary, Secondary, Utility, Special }

    public class GenericSkill : MonoBehaviour
    {
        public string skillName;
        [SerializeField] private SkillFamily _skillFamily;
        public SkillDef.BaseSkillInstanceData skillInstanceData;
        public float cooldownScale = 1f;
        public float flatCooldownReduction;
        internal bool keyPressTaken;

        SkillDef assigned;
        CharacterBody body;

        public SkillDef defaultSkillDef => _skillFamily ? _skillFamily.defaultSkillDef : null;
        /// <summary>
        /// Always the family's default variant. The game's slot returns an active skill override or
        /// the chosen base skill, so loadout choices and overrides have no effect here.
        /// </summary>
        public SkillDef skillDef => defaultSkillDef;
        public CharacterBody characterBody => body ? body : body = GetComponent<CharacterBody>();
        public EntityStateMachine stateMachine { get; private set; }
        public int maxStock { get; private set; }
        public int stock { get; set; }
        public float rechargeStopwatch { get; set; }
        public float baseRechargeInterval => skillDef ? skillDef.GetRechargeInterval(this) : 0f;
        /// <summary>
        /// The game also caps this at baseRechargeInterval, so a base of 0.3 stays 0.3 there but is
        /// raised to 0.5 here.
        /// </summary>
        public float finalRechargeInterval => Mathf.Max(0.5f, baseRechargeInterval * cooldownScale - flatCooldownReduction);
        public int rechargeStock => skillDef ? skillDef.GetRechargeStock(this) : 1;
        public SerializableEntityStateType activationState => skillDef ? skillDef.activationState : default;
        public bool isCombatSkill => skillDef && skillDef.isCombatSkill;
        public Sprite icon => skillDef ? skillDef.GetCurrentIcon(this) : null;

        void Awake() => Refresh();

        // Assigns the current skill def when it changed (the family is set by reflection).
        void Refresh()
        {
            SkillDef def = skillDef;
            if (def && !stateMachine) stateMachine = EntityStateMachine.FindByCustomName(gameObject, def.activationStateMachineName);
            if (def == assigned) return;
            if (assigned) assigned.OnUnassigned(this);
            assigned = def;
            skillInstanceData = null;
            stateMachine = def ? EntityStateMachine.FindByCustomName(gameObject, def.activationStateMachineName) : null;
            if (!def) return;
            skillInstanceData = def.OnAssigned(this);
            RecalculateMaxStock();
            if (def.fullRestockOnAssign) { stock = maxStock; rechargeStopwatch = 0f; }
            else stock = Math.Min(stock, maxStock);
        }

        public void RecalculateMaxStock() => maxStock = skillDef ? skillDef.GetMaxStock(this) : 0;

        void FixedUpdate()
        {
            Refresh();
            if (!skillDef) return;
            RunRecharge(Time.fixedDeltaTime);
            skillDef.OnFixedUpdate(this);
        }

        public void RunRecharge(float dt)
        {
            if (stock >= maxStock) return;
            SkillDef def = skillDef;
            if (!def.beginSkillCooldownOnSkillEnd || !stateMachine || stateMachine.state == null || stateMachine.state.GetType() != def.activationState.stateType)
                rechargeStopwatch += dt;
            if (rechargeStopwatch >= finalRechargeInterval) RestockSteplike();
        }

        void RestockSteplike()
        {
            stock = Math.Min(maxStock, stock + rechargeStock);
            rechargeStopwatch = stock >= maxStock ? 0f : rechargeStopwatch - finalRechargeInterval;
        }

        public bool IsReady() { Refresh(); return skillDef && skillDef.IsReady(this); }

        public bool CanExecute() => On.RoR2.GenericSkill.InvokeCanExecute(this, self => self.CanExecuteOrig());
        bool CanExecuteOrig() { Refresh(); return skillDef && skillDef.CanExecute(this); }

        public bool ExecuteIfReady() => On.RoR2.GenericSkill.InvokeExecuteIfReady(this, self => self.ExecuteIfReadyOrig());
        bool ExecuteIfReadyOrig()
        {
            if (!CanExecute()) return false;
            OnExecute();
            return true;
        }

        public void OnExecute()
        {
            StandIn.Engine.Log($"{gameObject.name} uses {skillDef.skillName ?? skillDef.name} (stock {stock})");
            skillDef.OnExecute(this);
        }

        public void DeductStock(int count) => stock = Math.Max(0, stock - count);
        public void AddOneStock() => stock++;
    }

    public class SkillLocator : MonoBehaviour
    {
        [Serializable]
        public struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken;
            public string skillDescriptionToken;
            public Sprite icon;
        }

        public GenericSkill primary;
        public GenericSkill secondary;
        public GenericSkill utility;
        public GenericSkill special;
        public PassiveSkill passiveSkill;

        public GenericSkill GetSkill(SkillSlot slot)
        {
            switch (slot)
            {
                case SkillSlot.Primary: return primary;
                case SkillSlot.Secondary: return secondary;
                case SkillSlot.Utility: return utility;
                case SkillSlot.Special: return special;
                default: return null;
            }
        }

        public SkillSlot FindSkillSlot(GenericSkill skill)
        {
            if (!skill) return SkillSlot.None;
            if (skill == primary) return SkillSlot.Primary;
            if (skill == secondary) return SkillSlot.Secondary;
            if (skill == utility) return SkillSlot.Utility;
            if (skill == special) return SkillSlot.Special;
            return SkillSlot.None;
        }
    }
}
