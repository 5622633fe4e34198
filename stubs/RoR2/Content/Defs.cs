// Stand-in for the game (not the game): content definitions and the catalogs that registration fills.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public enum BuffIndex { None = -1 }

    public class BuffDef : ScriptableObject
    {
        public Sprite iconSprite;
        public Color buffColor = Color.white;
        public bool canStack;
        public bool isDebuff;
        public bool isHidden;
        public bool ignoreGrowthNectar;
        public BuffIndex buffIndex = BuffIndex.None;
    }

    public static class BuffCatalog
    {
        static readonly List<BuffDef> defs = new List<BuffDef>();
        public static int buffCount => defs.Count;
        public static BuffDef GetBuffDef(BuffIndex index) => (int)index >= 0 && (int)index < defs.Count ? defs[(int)index] : null;
        public static BuffIndex FindBuffIndex(string name) => defs.FirstOrDefault(d => d.name == name)?.buffIndex ?? BuffIndex.None;

        public static bool Register(BuffDef def)
        {
            if (def.buffIndex != BuffIndex.None) return false;
            def.buffIndex = (BuffIndex)defs.Count;
            defs.Add(def);
            return true;
        }
    }

    public static class RoR2Content
    {
        public static class Buffs
        {
            public static readonly BuffDef Slow80 = Vanilla("bdSlow80", true);

            static BuffDef Vanilla(string name, bool debuff)
            {
                var def = ScriptableObject.CreateInstance<BuffDef>();
                def.name = name; def.isDebuff = debuff;
                BuffCatalog.Register(def);
                return def;
            }
        }
    }

    public class SurvivorDef : ScriptableObject
    {
        public string cachedName;
        public GameObject bodyPrefab;
        public GameObject displayPrefab;
        public Color primaryColor;
        public string displayNameToken;
        public string descriptionToken;
        public string outroFlavorToken;
        public string mainEndingEscapeFailureFlavorToken;
        public float desiredSortPosition;
    }

    public static class SurvivorCatalog
    {
        internal static readonly List<SurvivorDef> defs = new List<SurvivorDef>();
        public static IEnumerable<SurvivorDef> allSurvivorDefs => defs;
        public static SurvivorDef FindSurvivorDef(string name) => defs.FirstOrDefault(d => d.cachedName == name);
    }

    public static class BodyCatalog
    {
        internal static readonly List<GameObject> prefabs = new List<GameObject>();
        public static IEnumerable<GameObject> allBodyPrefabs => prefabs;
    }

    public static class MasterCatalog
    {
        internal static readonly List<GameObject> prefabs = new List<GameObject>();
        // The monster master whose bodyPrefab is the given body.
        public static GameObject FindMasterForBody(GameObject body) =>
            prefabs.FirstOrDefault(p => p.GetComponent<CharacterMaster>() is var m && m && m.bodyPrefab == body);
    }

    public static class SkillCatalog
    {
        internal static readonly List<Skills.SkillDef> skills = new List<Skills.SkillDef>();
        internal static readonly List<Skills.SkillFamily> families = new List<Skills.SkillFamily>();
    }

    public static class EntityStateCatalog
    {
        internal static readonly HashSet<Type> states = new HashSet<Type>();
    }

    public static class Language
    {
        static readonly Dictionary<(string, string), string> strings = new Dictionary<(string, string), string>();
        public static string currentLanguageName = "en";

        public static void SetString(string language, string token, string text) => strings[(language, token)] = text;
        public static string GetString(string token) => GetString(token, currentLanguageName);
        public static string GetString(string token, string language) =>
            token != null && (strings.TryGetValue((language, token), out var text) || strings.TryGetValue(("en", token), out text))
                ? text : token;
    }

    public static class ViewablesCatalog
    {
        public class Node
        {
            public readonly string name;
            public readonly bool isFolder;
            public Node parent { get; private set; }
            public readonly List<Node> children = new List<Node>();

            public Node(string name, bool isFolder, Node parent = null)
            {
                this.name = name; this.isFolder = isFolder; this.parent = parent;
                parent?.children.Add(this);
            }
        }
    }

    public enum NetworkSoundEventIndex { Invalid = -1 }

    public class NetworkSoundEventDef : ScriptableObject
    {
        public string eventName;
        public NetworkSoundEventIndex index = NetworkSoundEventIndex.Invalid;
    }
}

namespace RoR2.ContentManagement
{
    [Serializable]
    public class AssetOrDirectReference<T> where T : UnityEngine.Object
    {
        public T directRef;
        public UnityEngine.AddressableAssets.AssetReference address;
    }
}
