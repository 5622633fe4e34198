// Stand-in for R2API (not R2API): content registration, language tokens and prefab copies.
using System;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace R2API
{
    public static class ContentAddition
    {
        public static bool AddBody(GameObject bodyPrefab) => AddPrefab(BodyCatalog.prefabs, bodyPrefab);
        public static bool AddMaster(GameObject masterPrefab) => AddPrefab(MasterCatalog.prefabs, masterPrefab);
        public static bool AddEffect(GameObject effectPrefab) => EffectCatalog.Register(effectPrefab);
        public static bool AddBuffDef(BuffDef buffDef) => buffDef && BuffCatalog.Register(buffDef);

        public static bool AddSurvivorDef(SurvivorDef survivorDef)
        {
            if (!survivorDef || SurvivorCatalog.defs.Contains(survivorDef)) return false;
            SurvivorCatalog.defs.Add(survivorDef);
            return true;
        }

        public static bool AddSkillDef(SkillDef skillDef)
        {
            if (!skillDef || SkillCatalog.skills.Contains(skillDef)) return false;
            SkillCatalog.skills.Add(skillDef);
            return true;
        }

        public static bool AddSkillFamily(SkillFamily skillFamily)
        {
            if (!skillFamily || SkillCatalog.families.Contains(skillFamily)) return false;
            SkillCatalog.families.Add(skillFamily);
            return true;
        }

        public static SerializableEntityStateType AddEntityState<T>(out bool wasAdded) where T : EntityState
        {
            wasAdded = !typeof(T).IsAbstract && EntityStateCatalog.states.Add(typeof(T));
            return new SerializableEntityStateType(typeof(T));
        }

        static bool AddPrefab(System.Collections.Generic.List<GameObject> catalog, GameObject prefab)
        {
            if (!prefab || catalog.Contains(prefab)) return false;
            catalog.Add(prefab);
            return true;
        }
    }

    public static class LanguageAPI
    {
        public static void Add(string key, string value) => Language.SetString("en", key, value);
        public static void Add(string key, string value, string language) => Language.SetString(language, key, value);
    }

    public static class PrefabAPI
    {
        // A copy of the hierarchy, like Object.Instantiate, that stays out of the scene (no lifecycle).
        public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork = true)
        {
            // registerNetwork is ignored in this stub, unlike R2API, which registers the copy as a
            // network prefab when it is true.
            return StandIn.Engine.ClonePrefab(g, nameToSet);
        }

        public static GameObject CreateEmptyPrefab(string name, bool registerNetwork = true)
        {
            var prefab = StandIn.Engine.NewPrefab(name);
            if (registerNetwork) prefab.AddComponent<UnityEngine.Networking.NetworkIdentity>();
            return prefab;
        }
    }
}

namespace R2API.Utils
{
    public enum CompatibilityLevel { NoNeedForSync, EveryoneMustHaveMod }
    public enum VersionStrictness { DifferentModVersionsAreOk, EveryoneNeedSameModVersion }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly)]
    public sealed class NetworkCompatibility : Attribute
    {
        public CompatibilityLevel CompatibilityLevel { get; }
        public VersionStrictness VersionStrictness { get; }
        public NetworkCompatibility(CompatibilityLevel compatibility = CompatibilityLevel.EveryoneMustHaveMod,
            VersionStrictness versionStrictness = VersionStrictness.EveryoneNeedSameModVersion)
        {
            CompatibilityLevel = compatibility; VersionStrictness = versionStrictness;
        }
    }
}
