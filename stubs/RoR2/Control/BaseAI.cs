// Stand-in for the game's RoR2.CharacterAI (not the game): the AI brain running its master's skill drivers.
using RoR2.Skills;
using UnityEngine;

namespace RoR2.CharacterAI
{
    public class AISkillDriver : MonoBehaviour
    {
        public enum MovementType { Stop, ChaseMoveTarget, StrafeMovetarget, FleeMoveTarget }

        public string customName;
        public SkillSlot skillSlot = SkillSlot.None;
        public SkillDef requiredSkill;
        public bool requireSkillReady = true;
        public float minDistance;
        public float maxDistance = float.PositiveInfinity;
        public float minUserHealthFraction = float.NegativeInfinity;
        public float maxUserHealthFraction = float.PositiveInfinity;
        public MovementType movementType = MovementType.ChaseMoveTarget;
        public bool shouldSprint;
        public float moveInputScale = 1f;
    }

    public class BaseAI : MonoBehaviour
    {
        public CharacterMaster master;
        public CharacterBody body;
        public InputBankTest bodyInputBank;
        public AISkillDriver[] skillDrivers = new AISkillDriver[0];
        public AISkillDriver selectedSkilldriver;

        void Awake()
        {
            master = GetComponent<CharacterMaster>();
            skillDrivers = GetComponents<AISkillDriver>();
        }

        void FixedUpdate()
        {
            body = master ? master.GetBody() : null;
            bodyInputBank = body ? body.inputBank : null;
            if (!bodyInputBank) return;
            CharacterBody target = FindTarget();
            AISkillDriver driver = target ? Choose(target) : null;
            if (driver != selectedSkilldriver && driver)
                StandIn.Engine.Log($"{body.name} AI: {driver.customName ?? driver.skillSlot.ToString()}");
            selectedSkilldriver = driver;

            Vector3 toTarget = target ? target.corePosition - body.corePosition : Vector3.zero;
            Vector3 flat = new Vector3(toTarget.x, 0f, toTarget.z).normalized;
            Vector3 move = Vector3.zero;
            if (driver)
                switch (driver.movementType)
                {
                    case AISkillDriver.MovementType.ChaseMoveTarget: move = flat; break;
                    case AISkillDriver.MovementType.FleeMoveTarget: move = -flat; break;
                    case AISkillDriver.MovementType.StrafeMovetarget: move = Vector3.Cross(Vector3.up, flat); break;
                }
            // The move goes straight along the flat line to the target, or across it when
            // strafing, with no path finding. The game's AI instead steers through its node graph.
            bodyInputBank.moveVector = move * (driver ? driver.moveInputScale : 1f);
            if (target) bodyInputBank.aimDirection = toTarget;
            SkillSlot held = driver ? driver.skillSlot : SkillSlot.None;
            bodyInputBank.skill1.PushState(held == SkillSlot.Primary);
            bodyInputBank.skill2.PushState(held == SkillSlot.Secondary);
            bodyInputBank.skill3.PushState(held == SkillSlot.Utility);
            bodyInputBank.skill4.PushState(held == SkillSlot.Special);
            bodyInputBank.sprint.PushState(driver && driver.shouldSprint);
        }

        // The nearest living body of another team.
        CharacterBody FindTarget()
        {
            CharacterBody best = null;
            float bestDistance = float.PositiveInfinity;
            TeamIndex team = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.None;
            foreach (CharacterBody other in CharacterBody.readOnlyInstancesList)
            {
                if (!other || other == body || !other.healthComponent || !other.healthComponent.alive) continue;
                if (other.teamComponent && other.teamComponent.teamIndex == team) continue;
                float distance = (other.corePosition - body.corePosition).sqrMagnitude;
                if (distance < bestDistance) { bestDistance = distance; best = other; }
            }
            return best;
        }

        // The first driver whose conditions hold.
        AISkillDriver Choose(CharacterBody target)
        {
            float distance = Vector3.Distance(body.corePosition, target.corePosition);
            float health = body.healthComponent ? body.healthComponent.combinedHealthFraction : 1f;
            foreach (AISkillDriver driver in skillDrivers)
            {
                if (!driver || !driver.enabled) continue;
                if (distance < driver.minDistance || distance > driver.maxDistance) continue;
                if (health < driver.minUserHealthFraction || health > driver.maxUserHealthFraction) continue;
                if (driver.skillSlot != SkillSlot.None)
                {
                    GenericSkill skill = body.skillLocator ? body.skillLocator.GetSkill(driver.skillSlot) : null;
                    if (!skill) continue;
                    if (driver.requiredSkill && skill.skillDef != driver.requiredSkill) continue;
                    if (driver.requireSkillReady && !skill.IsReady()) continue;
                }
                return driver;
            }
            return null;
        }
    }
}
