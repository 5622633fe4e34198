/*
 * Builds and registers a ranged survivor. It clones the stock commando body and monster master,
 * then renames and recolors the body and sets its ranged stats. It attaches the blink, combat and
 * kill-reset components, assigns a passive and four skills, and installs the model and a display.
 * The helper systems register before the body is built, and the skills are configured before the
 * model is installed.
 */
using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace RiftSurvivor;

internal static class XiaoheiContent
{
    internal static void Register()
    {
        XiaoheiLanguage.Register();
        XiaoheiBlink.Register();
        XiaoheiCombat.Register();

        // The true flag registers the clone for networking.
        var prefab = PrefabAPI.InstantiateClone(SurvivorContent.LoadPrefab("CommandoBody"),
            "XiaoheiBody", true);
        var body = prefab.GetComponent<CharacterBody>();
        body.baseNameToken = "XIAOHEI_NAME";
        body.subtitleNameToken = "XIAOHEI_SUBTITLE";
        body.bodyColor = new Color32(112, 207, 251, 255);
        body.portraitIcon = XiaoheiModel.Portrait;
        SurvivorContent.ConfigureRangedStats(body, 110f, 33f, 7.5f);
        prefab.AddComponent<XiaoheiBlink>();
        XiaoheiCombat.Install(prefab);
        prefab.AddComponent<DirectSkillKillReset>();
        ConfigureSkills(prefab);
        XiaoheiModel.Install(prefab);

        var master = PrefabAPI.InstantiateClone(SurvivorContent.LoadPrefab("CommandoMonsterMaster"),
            "XiaoheiMonsterMaster", true);
        var display = SurvivorDisplay.Create("XiaoheiDisplay", XiaoheiModel.Install);
        SurvivorContent.RegisterRangedSurvivor("Xiaohei", "XIAOHEI", 101f,
            body, master, display);
    }

    private static void ConfigureSkills(GameObject body)
    {
        // Creates the Replay machine that the special is assigned to below.
        SurvivorSkills.AddIdleMachine(body, "Replay", true);
        var skills = body.GetComponent<SkillLocator>();
        skills.passiveSkill = new SkillLocator.PassiveSkill
        {
            enabled = true,
            icon = GymIcons.Get("xh-highlight"),
            skillNameToken = "XIAOHEI_HIGHLIGHT_NAME",
            skillDescriptionToken = "XIAOHEI_HIGHLIGHT_DESC"
        };
        Add<XiaoheiPrimary>(skills.primary, "PISTOL", "xh-pistol", "Weapon", 0f,
            InterruptPriority.Any);
        Add<XiaoheiSecondary>(skills.secondary, "SEEKER", "xh-seeker", "Weapon", 4f,
            InterruptPriority.Skill);
        // The blink passes its own SkillDef subtype, which is how Add recognises it.
        Add<XiaoheiBlinkInput>(skills.utility, "BLINK", "xh-blink", "Slide",
            2f, InterruptPriority.Skill,
            ScriptableObject.CreateInstance<XiaoheiBlinkSkillDef>());
        // The travel state is not any slot's activation state, so it is registered here on its
        // own.
        SurvivorSkills.Register<XiaoheiBlinkTravel>();
        Add<XiaoheiReplay>(skills.special, "REPLAY", "xh-replay", "Replay", 10f,
            InterruptPriority.Skill);
    }

    private static void Add<T>(GenericSkill slot, string token, string icon,
        string machine, float cooldown, InterruptPriority priority,
        SkillDef skill = null) where T : EntityStates.EntityState, new()
    {
        // Only a passed XiaoheiBlinkSkillDef counts as the blink. Every other call gets a plain
        // SkillDef.
        var blink = skill is XiaoheiBlinkSkillDef;
        if (!skill)
        {
            skill = ScriptableObject.CreateInstance<SkillDef>();
        }
        // The blink holds two stocks and neither requires nor consumes any on use.
        skill.baseMaxStock = blink ? 2 : 1;
        skill.rechargeStock = 1;
        skill.requiredStock = blink ? 0 : 1;
        // For example, the primary with cooldown 0 consumes none, the secondary with 4 consumes
        // one, and the blink consumes none.
        skill.stockToConsume = blink || cooldown == 0f ? 0 : 1;
        skill.baseRechargeInterval = cooldown;
        skill.fullRestockOnAssign = true;
        skill.beginSkillCooldownOnSkillEnd = false;
        skill.resetCooldownTimerOnUse = !blink;
        // Only the zero-cooldown primary repeats while held.
        skill.mustKeyPress = cooldown > 0f;
        skill.cancelSprintingOnActivation = !blink;
        skill.isCombatSkill = !blink;
        // Names come from the token. For example, PISTOL gives XiaoheiPISTOL and XIAOHEI_PISTOL.
        SurvivorSkills.Assign(slot, skill, "Xiaohei" + token, "XIAOHEI_" + token,
            icon, machine, SurvivorSkills.Register<T>(), priority);
    }
}
