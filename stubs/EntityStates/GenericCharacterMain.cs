// Stand-in for the game's EntityStates (not the game): the main body state that turns input into movement and skills.
using RoR2;
using UnityEngine;

namespace EntityStates
{
    public class GenericCharacterMain : BaseState
    {
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;
            InputBankTest bank = inputBank;
            CharacterMotor motor = characterMotor;
            CharacterBody body = characterBody;
            if (!bank) return;
            Vector3 move = bank.moveVector;
            if (motor) motor.moveDirection = move;
            if (characterDirection && move.sqrMagnitude > 1e-4f) characterDirection.forward = move;
            if (body)
            {
                if (bank.sprint.justPressed) body.isSprinting = true;
                if (move.sqrMagnitude < 1e-4f) body.isSprinting = false;
            }
            if (motor) ProcessJump();
            PerformSkills(bank);
        }

        public virtual void ProcessJump()
        {
            CharacterMotor motor = characterMotor;
            CharacterBody body = characterBody;
            if (!motor || !inputBank.jump.justPressed) return;
            int maxJumps = body ? body.maxJumpCount : 1;
            if (motor.jumpCount >= maxJumps) return;
            Vector3 velocity = motor.velocity;
            velocity.y = body ? body.jumpPower : 15f;
            motor.velocity = velocity;
            motor.jumpCount++;
            if (motor.Motor) motor.Motor.ForceUnground();
            // Every successful jump is logged through Engine.Log in this stub, which the game does
            // not do.
            StandIn.Engine.Log($"{gameObject.name} jumps");
        }

        void PerformSkills(InputBankTest bank)
        {
            SkillLocator locator = skillLocator;
            if (locator)
            {
                HandleSkill(locator.primary, bank.skill1);
                HandleSkill(locator.secondary, bank.skill2);
                HandleSkill(locator.utility, bank.skill3);
                HandleSkill(locator.special, bank.skill4);
            }
            if (bank.activateEquipment.justPressed)
            {
                EquipmentSlot equipment = GetComponent<EquipmentSlot>();
                if (equipment) equipment.ExecuteIfReady();
            }
        }

        static void HandleSkill(GenericSkill skill, InputBankTest.ButtonState button)
        {
            if (!skill || !skill.skillDef) return;
            // A key press waits until the skill takes it; the skill fires again only on a new press.
            if (!button.down || button.justPressed) skill.keyPressTaken = false;
            if (!button.down || skill.skillDef.mustKeyPress && skill.keyPressTaken) return;
            if (skill.ExecuteIfReady()) skill.keyPressTaken = true;
        }
    }
}
