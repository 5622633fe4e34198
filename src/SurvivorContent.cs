/*
 * Builds survivors from cloned base-game prefabs and registers them through R2API. Register clones
 * Commando's body and monster master and sets the body's names and stats. It adds components and
 * skills, builds a lobby display with the same model installer, and registers body, master and
 * SurvivorDef, throwing if any is refused. ConfigureRangedStats and RegisterRangedSurvivor apply
 * the same kind of setup to a body, master and display supplied by the caller. LoadPrefab resolves
 * names under the Commando folder synchronously.
 */
namespace RiftSurvivor;

using System;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.AddressableAssets;

internal static class SurvivorContent
{
    const string BaseAssetPath = "RoR2/Base/Commando/";
    /// <summary>
    /// Applied only in ConfigureRangedStats, to the move speed the caller passes.
    /// </summary>
    const float GroundSpeedBoost = 2.7f;

    internal static void Register()
    {
        SurvivorLanguage.Register();
        CuiVitals.Register();
        GameObject commandoBody = LoadPrefab("CommandoBody");
        GameObject commandoMaster = LoadPrefab("CommandoMonsterMaster");

        // The true argument registers the clone for networking.
        GameObject body = PrefabAPI.InstantiateClone(commandoBody, "RiftRunnerBody", true);
        CharacterBody bodyInfo = body.GetComponent<CharacterBody>();
        bodyInfo.baseNameToken = "RIFTRUNNER_NAME";
        bodyInfo.subtitleNameToken = "RIFTRUNNER_SUBTITLE";
        // Also reused below as the survivor's primary colour.
        bodyInfo.bodyColor = new Color32(100, 222, 217, 255);
        bodyInfo.portraitIcon = SurvivorArt.Portrait;
        bodyInfo.baseMaxHealth = 140f;
        bodyInfo.levelMaxHealth = 42f;
        bodyInfo.baseMoveSpeed = 21.6f;
        bodyInfo.baseAttackSpeed = 10f;
        CuiVitals.Install(body);

        DirectSkillKillReset killReset = body.AddComponent<DirectSkillKillReset>();
        killReset.slot = SkillSlot.Utility;
        SurvivorSkills.Configure(body);
        // Installed after the skills are configured.
        SurvivorModel.Install(body);

        GameObject master = PrefabAPI.InstantiateClone(
            commandoMaster, "RiftRunnerMonsterMaster", true);
        // The cloned master now spawns the new body instead of Commando's.
        master.GetComponent<CharacterMaster>().bodyPrefab = body;
        SurvivorSkills.ConfigureAI(master);

        SurvivorDef survivor = ScriptableObject.CreateInstance<SurvivorDef>();
        survivor.cachedName = "RiftRunner";
        survivor.bodyPrefab = body;
        // The display is filled by the same installer as the body, so both get the same model
        // setup.
        survivor.displayPrefab = SurvivorDisplay.Create(
            "RiftRunnerDisplay", SurvivorModel.Install);
        survivor.primaryColor = bodyInfo.bodyColor;
        survivor.displayNameToken = bodyInfo.baseNameToken;
        survivor.descriptionToken = "RIFTRUNNER_DESCRIPTION";
        survivor.outroFlavorToken = "RIFTRUNNER_OUTRO";
        survivor.mainEndingEscapeFailureFlavorToken = "RIFTRUNNER_OUTRO_FAILURE";
        survivor.desiredSortPosition = 100f;

        // The adds short-circuit: a refused body skips the other two, and anything already added
        // stays registered when the exception is thrown.
        if (!ContentAddition.AddBody(body) || !ContentAddition.AddMaster(master) ||
            !ContentAddition.AddSurvivorDef(survivor))
        {
            throw new InvalidOperationException(
                "R2API could not register the RiftRunner survivor. See the ContentManagement log for details.");
        }
    }

    internal static void ConfigureRangedStats(
        CharacterBody character, float health, float healthGrowth, float moveSpeed)
    {
        // Turned off so the growth values written below are kept rather than derived.
        character.autoCalculateLevelStats = false;
        character.baseMaxHealth = health;
        character.levelMaxHealth = healthGrowth;
        character.baseDamage = 12f;
        character.levelDamage = 2.4f;
        // Scales the caller's speed, e.g. 7 becomes 7 × 2.7 = 18.9.
        character.baseMoveSpeed = moveSpeed * GroundSpeedBoost;
        character.levelMoveSpeed = 0f;
        character.baseRegen = 1f;
        character.levelRegen = 0.2f;
        character.baseAttackSpeed = 10f;
        character.levelAttackSpeed = 0f;
        // The chained assignment zeros both base and level armor.
        character.baseArmor = character.levelArmor = 0f;
        character.baseCrit = 1f;
        character.levelCrit = 0f;
    }

    internal static void RegisterRangedSurvivor(
        string id,
        string token,
        float position,
        CharacterBody character,
        GameObject master,
        GameObject display)
    {
        GameObject body = character.gameObject;
        master.GetComponent<CharacterMaster>().bodyPrefab = body;
        foreach (AISkillDriver driver in master.GetComponents<AISkillDriver>())
        {
            // Clears the skill requirement on every driver, so no driver is gated on a specific
            // skill definition.
            driver.requiredSkill = null;
        }
        SurvivorDef survivor = ScriptableObject.CreateInstance<SurvivorDef>();
        survivor.cachedName = id;
        survivor.bodyPrefab = body;
        survivor.displayPrefab = display;
        survivor.primaryColor = character.bodyColor;
        survivor.displayNameToken = character.baseNameToken;
        // Tokens come from the prefix, e.g. "FOO" gives FOO_DESCRIPTION, FOO_OUTRO and
        // FOO_OUTRO_FAILURE; the name token comes from the body.
        survivor.descriptionToken = token + "_DESCRIPTION";
        survivor.outroFlavorToken = token + "_OUTRO";
        survivor.mainEndingEscapeFailureFlavorToken = token + "_OUTRO_FAILURE";
        survivor.desiredSortPosition = position;
        if (!ContentAddition.AddBody(body) || !ContentAddition.AddMaster(master) ||
            !ContentAddition.AddSurvivorDef(survivor))
            throw new InvalidOperationException("Could not register " + id);
    }

    internal static GameObject LoadPrefab(string name)
    {
        // E.g. "CommandoBody" resolves to "RoR2/Base/Commando/CommandoBody.prefab".
        string path = $"{BaseAssetPath}{name}.prefab";
        // Blocks until the load completes.
        GameObject prefab = Addressables.LoadAssetAsync<GameObject>(path).WaitForCompletion();
        if (!prefab)
        {
            throw new InvalidOperationException("Missing base-game prefab: " + path);
        }
        return prefab;
    }
}
