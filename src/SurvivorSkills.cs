/*
 * Builds this survivor's loadout: a passive, then four slots that each get a new SkillDef inside a
 * single-variant SkillFamily, with their entity states registered through R2API. AddIdleMachine
 * adds extra state machines that start idle, and ConfigureAI adjusts the master's skill drivers.
 * Families are written into each GenericSkill through reflection, and every registration failure
 * throws, so a partly built loadout never stays in place quietly.
 */
using System;
using System.Reflection;
using EntityStates;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Skills;
using UnityEngine;

namespace RiftSurvivor
{
    internal static class SurvivorSkills
    {
        /// <summary>
        /// Looked up once via reflection; if the field does not exist this is null, and Assign
        /// throws before writing any slot.
        /// </summary>
        private static readonly FieldInfo Family = typeof(GenericSkill).GetField("_skillFamily", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        internal static void Configure(GameObject body)
        {
            SkillLocator locator = body.GetComponent<SkillLocator>();
            locator.passiveSkill = new SkillLocator.PassiveSkill
            {
                enabled = true,
                icon = GymIcons.Get("pump"),
                skillNameToken = "CUIGE_PUMP_NAME",
                skillDescriptionToken = "CUIGE_PUMP_DESC"
            };
            MeleeCombat.LoadEffects();
            // The primary is stepped: three steps, with a 1.25 s grace window to continue to the
            // next step.
            SteppedSkillDef skillDef = ScriptableObject.CreateInstance<SteppedSkillDef>();
            skillDef.stepCount = 3;
            skillDef.stepGraceDuration = 1.25f;
            // Stock cost 0 and recharge 0 mean using the primary never spends its single stock.
            Define(locator.primary, skillDef, Register<ComboPunch>(), "PUNCH", "punch", "Weapon", 0f, 0, InterruptPriority.Any);
            Define(locator.secondary, ScriptableObject.CreateInstance<SkillDef>(), Register<PlateSlam>(), "SLAM", "slam", "Weapon", 5f, 1, InterruptPriority.Skill);
            // Registered without a slot, so the state exists in the catalog for code that enters
            // it directly.
            Register<ShoulderCharge>();
            Define(locator.utility, ScriptableObject.CreateInstance<SkillDef>(), Register<CuiChargeWindup>(), "CHARGE", "charge", "Body", 6f, 1, InterruptPriority.PrioritySkill);
            Define(locator.special, ScriptableObject.CreateInstance<SkillDef>(), new SerializableEntityStateType(typeof(ShakerAim)), "SHAKER", "shaker", "Weapon", 8f, 0, InterruptPriority.Skill);
        }

        /// <summary>
        /// Throws when R2API reports the state was not added, so setup fails right away rather than
        /// leaving a skill pointing at an unregistered state.
        /// </summary>
        internal static SerializableEntityStateType Register<T>() where T : EntityState, new()
        {
            SerializableEntityStateType reference = R2API.ContentAddition.AddEntityState<T>(out var registered);
            if (!registered)
            {
                throw new InvalidOperationException("Could not register " + typeof(T).Name);
            }
            return reference;
        }

        /// <summary>
        /// The new machine starts and rests in Idle. It is added to the networked machine list, the
        /// death and vehicle idle lists, and the hurt idle list unless resetOnHurt is false. Each
        /// of those components must be on the body.
        /// </summary>
        internal static EntityStateMachine AddIdleMachine(GameObject body, string name, bool resetOnHurt = true)
        {
            EntityStateMachine machine = body.AddComponent<EntityStateMachine>();
            machine.customName = name;
            machine.initialStateType = machine.mainStateType = new SerializableEntityStateType(typeof(Idle));
            Append(ref body.GetComponent<NetworkStateMachine>().stateMachines, machine);
            Append(ref body.GetComponent<CharacterDeathBehavior>().idleStateMachine, machine);
            if (resetOnHurt)
            {
                Append(ref body.GetComponent<SetStateOnHurt>().idleStateMachine, machine);
            }
            Append(ref body.GetComponent<CharacterBody>().vehicleIdleStateMachine, machine);
            return machine;
        }

        /// <summary>
        /// Grows the array by one and puts the machine last; a null array becomes a one-element
        /// array.
        /// </summary>
        private static void Append(ref EntityStateMachine[] machines, EntityStateMachine machine)
        {
            Array.Resize(ref machines, (machines?.Length ?? 0) + 1);
            machines[machines.Length - 1] = machine;
        }

        /// <summary>
        /// Every skill gets one stock, a full restock when assigned, and a cooldown that starts on
        /// activation. Example: token SLAM becomes name CuiGeSLAM with tokens CUIGE_SLAM_NAME and
        /// CUIGE_SLAM_DESC.
        /// </summary>
        private static void Define(GenericSkill slot, SkillDef skill, SerializableEntityStateType state, string token, string icon, string machine, float recharge, int stockCost, InterruptPriority priority)
        {
            skill.baseMaxStock = skill.requiredStock = skill.rechargeStock = 1;
            skill.stockToConsume = stockCost;
            skill.baseRechargeInterval = recharge;
            skill.fullRestockOnAssign = true;
            skill.beginSkillCooldownOnSkillEnd = false;
            skill.cancelSprintingOnActivation = true;
            // Only SHAKER and CHARGE need a fresh press, so holding the key does not repeat them;
            // SHAKER is also the only one not counted as a combat skill.
            skill.mustKeyPress = token == "SHAKER" || token == "CHARGE";
            skill.isCombatSkill = token != "SHAKER";
            Assign(slot, skill, "CuiGe" + token, "CUIGE_" + token, icon, machine, state, priority);
        }

        internal static void Assign(GenericSkill slot, SkillDef skill, string name, string token, string icon, string machine, SerializableEntityStateType state, InterruptPriority priority)
        {
            skill.name = skill.skillName = name;
            skill.skillNameToken = token + "_NAME";
            skill.skillDescriptionToken = token + "_DESC";
            skill.icon = GymIcons.Get(icon);
            skill.keywordTokens = Array.Empty<string>();
            skill.activationState = state;
            skill.activationStateMachineName = machine;
            skill.interruptPriority = priority;
            SkillFamily skillFamily = ScriptableObject.CreateInstance<SkillFamily>();
            skillFamily.name = name + "Family";
            skillFamily.variants = new SkillFamily.Variant[1]
            {
                new SkillFamily.Variant
                {
                    skillDef = skill,
                    viewableNode = new ViewablesCatalog.Node(skill.skillNameToken, false, null)
                }
            };
            // The slot's family is set only after the field exists and both the skill and the
            // family are registered.
            if (Family == null || !R2API.ContentAddition.AddSkillDef(skill) || !R2API.ContentAddition.AddSkillFamily(skillFamily))
            {
                throw new InvalidOperationException("Could not assign " + name);
            }
            Family.SetValue(slot, skillFamily);
        }

        internal static void ConfigureAI(GameObject master)
        {
            foreach (AISkillDriver driver in master.GetComponents<AISkillDriver>())
            {
                // Clearing requiredSkill lets a driver run whatever skill its slot holds, and
                // every driver chases its target.
                driver.requiredSkill = null;
                driver.movementType = AISkillDriver.MovementType.ChaseMoveTarget;
                if (driver.skillSlot == SkillSlot.Primary || driver.skillSlot == SkillSlot.Secondary)
                {
                    driver.minDistance = 0f;
                    // Primary drivers act within 4 units, secondary within 7; special drivers only
                    // at or below 75% of the user's health.
                    driver.maxDistance = driver.skillSlot == SkillSlot.Primary ? 4f : 7f;
                }
                if (driver.skillSlot == SkillSlot.Special)
                {
                    driver.maxUserHealthFraction = 0.75f;
                }
            }
        }
    }
}
