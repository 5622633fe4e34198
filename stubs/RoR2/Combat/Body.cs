// Stand-in for the game (not the game): CharacterBody with its stats, buffs and combat timers.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using StandIn;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum HullClassification { Human, Golem, BeetleQueen, Count }

    public enum VisibilityLevel { Invisible, Cloaked, Revealed, Visible }

    public class CharacterBody : NetworkBehaviour
    {
        static readonly List<CharacterBody> instancesList = new List<CharacterBody>();
        static readonly ReadOnlyCollection<CharacterBody> readOnlyInstances = new ReadOnlyCollection<CharacterBody>(instancesList);
        public static ReadOnlyCollection<CharacterBody> readOnlyInstancesList { get { instancesList.RemoveAll(b => !b); return readOnlyInstances; } }

        public static event Action<CharacterBody> onBodyStartGlobal;
        public static event Action<CharacterBody, BuffDef> onBuffFirstStackGained;
        public event Action<GenericSkill> onSkillActivatedAuthority;

        public string baseNameToken, subtitleNameToken;
        public Color bodyColor = Color.white;
        public Texture portraitIcon;
        public HullClassification hullClassification;
        public bool isChampion, rootMotionInMainState, autoCalculateLevelStats;
        public Transform coreTransform, aimOriginTransform;
        public EntityStateMachine[] vehicleIdleStateMachine = new EntityStateMachine[0];
        public HurtBox mainHurtBox;
        public HurtBoxGroup hurtBoxGroup;

        public float baseMaxHealth = 100f, levelMaxHealth, baseRegen = 1f, levelRegen, baseMaxShield, levelMaxShield;
        public float baseMoveSpeed = 7f, levelMoveSpeed, baseJumpPower = 15f, levelJumpPower;
        public float baseDamage = 12f, levelDamage, baseAttackSpeed = 1f, levelAttackSpeed, baseCrit = 1f, levelCrit;
        public float baseArmor, levelArmor, sprintingSpeedMultiplier = 1.45f;
        public int baseJumpCount = 1;

        public float level { get; set; } = 1f;
        public float maxHealth { get; private set; }
        public float regen { get; private set; }
        public float maxShield { get; private set; }
        public float moveSpeed { get; set; }
        public float jumpPower { get; private set; }
        public int maxJumpCount { get; set; }
        public float damage { get; private set; }
        public float attackSpeed { get; private set; }
        public float crit { get; private set; }
        public float critMultiplier { get; private set; } = 2f;
        public float armor { get; private set; }
        public float maxBarrier { get; set; }
        public float barrierDecayRate { get; private set; }
        public bool isBoss { get; set; }
        public bool allSkillsDisabled { get; set; }
        /// <summary>
        /// Always true in this stub; in the game it holds only on the side with authority over the
        /// body's network object.
        /// </summary>
        public bool hasEffectiveAuthority => true;
        public float radius { get; private set; } = 0.5f;
        public float height { get; private set; } = 2f;

        bool sprinting;
        public bool isSprinting { get => sprinting; set { if (sprinting != value) { sprinting = value; statsDirty = true; } } }

        public HealthComponent healthComponent { get; private set; }
        public TeamComponent teamComponent { get; private set; }
        public InputBankTest inputBank { get; private set; }
        public SkillLocator skillLocator { get; private set; }
        public CharacterMotor characterMotor { get; private set; }
        public CharacterDirection characterDirection { get; private set; }
        public ModelLocator modelLocator { get; private set; }
        public Rigidbody rigidbody { get; private set; }

        // Set by CharacterMaster when it spawns this body.
        public GameObject masterObject { get; set; }
        public CharacterMaster master => masterObject ? masterObject.GetComponent<CharacterMaster>() : null;
        public bool isPlayerControlled { get { var m = master; return m && m.playerCharacterMasterController; } }

        float outOfCombatStopwatch = 100f, outOfDangerStopwatch = 100f;
        public bool outOfCombat => outOfCombatStopwatch >= 5f;
        public bool outOfDanger => outOfDangerStopwatch >= 7f;

        readonly Dictionary<BuffIndex, int> buffs = new Dictionary<BuffIndex, int>();
        readonly List<(BuffIndex index, float timer)> timedBuffs = new List<(BuffIndex, float)>();
        bool statsDirty, started;

        public Vector3 corePosition => coreTransform ? coreTransform.position : transform.position;
        public Vector3 footPosition
        {
            get
            {
                var capsule = GetComponent<CapsuleCollider>();
                return capsule ? transform.TransformPoint(capsule.center) - transform.up * (height * 0.5f) : transform.position;
            }
        }
        public Vector3 aimOrigin => aimOriginTransform ? aimOriginTransform.position : corePosition;

        void Awake()
        {
            healthComponent = GetComponent<HealthComponent>();
            teamComponent = GetComponent<TeamComponent>();
            inputBank = GetComponent<InputBankTest>();
            skillLocator = GetComponent<SkillLocator>();
            characterMotor = GetComponent<CharacterMotor>();
            characterDirection = GetComponent<CharacterDirection>();
            modelLocator = GetComponent<ModelLocator>();
            rigidbody = GetComponent<Rigidbody>();
            var capsule = GetComponent<CapsuleCollider>();
            if (capsule) { radius = capsule.radius; height = capsule.height; }
            if (!hurtBoxGroup) hurtBoxGroup = GetComponentInChildren<HurtBoxGroup>();
            if (!mainHurtBox) mainHurtBox = hurtBoxGroup && hurtBoxGroup.mainHurtBox ? hurtBoxGroup.mainHurtBox : GetComponentInChildren<HurtBox>();
            if (autoCalculateLevelStats)
            {
                levelMaxHealth = baseMaxHealth * 0.3f; levelMaxShield = baseMaxShield * 0.3f;
                levelRegen = baseRegen * 0.2f; levelDamage = baseDamage * 0.2f;
            }
        }

        void OnEnable() { if (!instancesList.Contains(this)) instancesList.Add(this); }
        void OnDisable() => instancesList.Remove(this);

        void Start()
        {
            started = true;
            RecalculateStats();
            onBodyStartGlobal?.Invoke(this);
        }

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            outOfCombatStopwatch += dt;
            outOfDangerStopwatch += dt;
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                var (index, timer) = timedBuffs[i];
                timer -= dt;
                if (timer > 0f) { timedBuffs[i] = (index, timer); continue; }
                timedBuffs.RemoveAt(i);
                RemoveBuff(index);
            }
            if (statsDirty) RecalculateStats();
        }

        internal void OnTookDamage() => outOfCombatStopwatch = outOfDangerStopwatch = 0f;
        internal void OnDealtDamage() => outOfCombatStopwatch = 0f;

        // Called by GenericSkill when a skill is activated.
        public void OnSkillActivated(GenericSkill skill)
        {
            if (skill.isCombatSkill) outOfCombatStopwatch = 0f;
            onSkillActivatedAuthority?.Invoke(skill);
        }

        public void RecalculateStats() => On.RoR2.CharacterBody.InvokeRecalculateStats(this, b => b.RecalculateStatsCore());

        /// <summary>
        /// Only level growth, sprinting and the Slow80 buff feed the stats in this stub, and
        /// maxJumpCount is always baseJumpCount; the game's recalculation also counts items and
        /// many other buffs.
        /// </summary>
        void RecalculateStatsCore()
        {
            statsDirty = false;
            float oldMax = maxHealth, lv = level - 1f;
            maxHealth = baseMaxHealth + levelMaxHealth * lv;
            maxShield = baseMaxShield + levelMaxShield * lv;
            regen = baseRegen + levelRegen * lv;
            moveSpeed = (baseMoveSpeed + levelMoveSpeed * lv) * (isSprinting ? sprintingSpeedMultiplier : 1f);
            if (HasBuff(RoR2Content.Buffs.Slow80)) moveSpeed *= 0.2f;
            jumpPower = baseJumpPower + levelJumpPower * lv;
            maxJumpCount = baseJumpCount;
            damage = baseDamage + levelDamage * lv;
            attackSpeed = baseAttackSpeed + levelAttackSpeed * lv;
            crit = baseCrit + levelCrit * lv;
            armor = baseArmor + levelArmor * lv;
            maxBarrier = maxHealth + maxShield;
            barrierDecayRate = maxBarrier / 30f;
            // A raised maximum heals by the difference (so a new body starts full); a lowered one caps health.
            if (healthComponent && started)
            {
                if (maxHealth > oldMax) healthComponent.Networkhealth = Mathf.Min(maxHealth, healthComponent.health + maxHealth - oldMax);
                else if (healthComponent.health > maxHealth) healthComponent.Networkhealth = maxHealth;
            }
        }

        public string GetUserName() => Language.GetString(baseNameToken);
        public bool RollCrit() => UnityEngine.Random.value * 100f < crit;
        /// <summary>
        /// Every observer sees the body as Visible in this stub, where the game gives cloaked
        /// bodies a lower level for observers of other teams.
        /// </summary>
        public VisibilityLevel GetVisibilityLevel(CharacterBody observer) => VisibilityLevel.Visible;

        static BuffDef Def(BuffIndex index) => BuffCatalog.GetBuffDef(index);

        public int GetBuffCount(BuffIndex index) => buffs.TryGetValue(index, out int n) ? n : 0;
        public int GetBuffCount(BuffDef def) => def ? GetBuffCount(def.buffIndex) : 0;
        public bool HasBuff(BuffIndex index) => GetBuffCount(index) > 0;
        public bool HasBuff(BuffDef def) => GetBuffCount(def) > 0;

        public void SetBuffCount(BuffIndex index, int count)
        {
            if (index == BuffIndex.None) return;
            int old = GetBuffCount(index);
            var def = Def(index);
            if (def && !def.canStack) count = Mathf.Min(count, 1);
            count = Mathf.Max(0, count);
            if (count == old) return;
            buffs[index] = count;
            statsDirty = true;
            // Changes to buffs that are not hidden are logged through Engine.Log, which the game
            // does not do.
            if (def && !def.isHidden) Engine.Log($"{name} buff {def.name} {old} -> {count}");
            if (old == 0 && count > 0) onBuffFirstStackGained?.Invoke(this, def);
        }

        public void AddBuff(BuffIndex index) => SetBuffCount(index, GetBuffCount(index) + 1);
        public void RemoveBuff(BuffIndex index) => SetBuffCount(index, GetBuffCount(index) - 1);

        public void AddTimedBuff(BuffDef def, float duration)
        {
            if (!def) return;
            BuffIndex index = def.buffIndex;
            if (!def.canStack && HasBuff(index))
            {
                // A non-stacking buff only has its timer refreshed.
                int i = timedBuffs.FindIndex(t => t.index == index);
                if (i >= 0) timedBuffs[i] = (index, Mathf.Max(timedBuffs[i].timer, duration));
                else timedBuffs.Add((index, duration));
                return;
            }
            timedBuffs.Add((index, duration));
            AddBuff(index);
        }

        public void AddTimedBuff(BuffDef def, float duration, int maxStacks)
        {
            if (!def) return;
            if (GetBuffCount(def) < maxStacks) { AddTimedBuff(def, duration); return; }
            // At the cap the stack closest to expiring is renewed.
            int oldest = -1;
            for (int i = 0; i < timedBuffs.Count; i++)
                if (timedBuffs[i].index == def.buffIndex && (oldest < 0 || timedBuffs[i].timer < timedBuffs[oldest].timer)) oldest = i;
            if (oldest >= 0) timedBuffs[oldest] = (def.buffIndex, duration);
        }
    }
}
