// Stand-in for the game's assets (not the game's): the few vanilla prefabs, shaders and sound events src/ loads,
// built out of the scene on first load.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EntityStates;
using KinematicCharacterController;
using RoR2.CharacterAI;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public static class GameAssets
    {
        const string Base = "RoR2/Base/";
        static readonly string[] Effects =
        {
            "Loader/ImpactLoaderFistSmall", "Loader/LoaderGroundSlam", "Merc/OmniImpactVFXSlashMerc",
            "Huntress/TracerHuntressSnipe", "Common/VFX/OmniImpactVFX", "Common/VFX/Muzzleflash1",
        };
        static readonly string[] Shaders = { "HGStandard", "HGVertexOnly", "HGCloudRemap" };
        static GameObject commandoBody;

        /// <summary>
        /// A path that is not listed gives null here. Every listed path except the body builds a
        /// new object on each call, so loading an effect twice makes and registers two prefabs, and
        /// loading the master twice makes two masters. The game's asset loading instead gives back
        /// the same asset each time for the same key.
        /// </summary>
        public static UnityEngine.Object Load(string path)
        {
            if (!path.StartsWith(Base)) return null;
            string key = path.Substring(Base.Length);
            if (key == "Commando/CommandoBody.prefab") return commandoBody ??= BuildCommandoBody();
            if (key == "Commando/CommandoMonsterMaster.prefab") return BuildCommandoMaster((GameObject)Load(Base + "Commando/CommandoBody.prefab"));
            if (key == "Loader/nseLoaderM2Impact.asset")
            {
                var sound = ScriptableObject.CreateInstance<NetworkSoundEventDef>();
                sound.name = sound.eventName = "nseLoaderM2Impact";
                // The index is fixed at 0 here, with no catalog behind it, while the game gives
                // each sound event its index when it registers the event.
                sound.index = (NetworkSoundEventIndex)0;
                return sound;
            }
            foreach (string shader in Shaders)
                if (key == "Shaders/" + shader + ".shader") return Shader.Find("Hopoo Games/" + shader);
            foreach (string effect in Effects)
                if (key == effect + ".prefab") return BuildEffect(effect.Substring(effect.LastIndexOf('/') + 1));
            return null;
        }

        static GameObject Prefab(string name) => StandIn.Engine.NewPrefab(name);

        static GameObject Child(GameObject parent, string name, Vector3 localPosition)
        {
            var child = StandIn.Engine.NewPrefab(name);
            child.transform.SetParent(parent.transform, false);
            child.transform.localPosition = localPosition;
            return child;
        }

        static GameObject BuildEffect(string name)
        {
            GameObject prefab = Prefab(name);
            prefab.AddComponent<EffectComponent>().applyScale = true;
            prefab.AddComponent<VFXAttributes>().vfxPriority = VFXAttributes.VFXPriority.Medium;
            prefab.AddComponent<DestroyOnTimer>().duration = 1f;
            EffectCatalog.Register(prefab);
            return prefab;
        }

        static readonly FieldInfo familyField =
            typeof(GenericSkill).GetField("_skillFamily", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        static GenericSkill Skill(GameObject body, string name, string machine, float recharge)
        {
            var skill = ScriptableObject.CreateInstance<SkillDef>();
            skill.name = skill.skillName = "Commando" + name;
            skill.skillNameToken = "COMMANDO_" + name.ToUpperInvariant() + "_NAME";
            // Every skill here activates Idle, so firing one does nothing, unlike the game's
            // Commando skills, which each start their own attack or roll state.
            skill.activationState = new SerializableEntityStateType(typeof(Idle));
            skill.activationStateMachineName = machine;
            skill.baseRechargeInterval = recharge;
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = "Commando" + name + "Family";
            family.variants = new[] { new SkillFamily.Variant { skillDef = skill } };
            var slot = body.AddComponent<GenericSkill>();
            familyField.SetValue(slot, family);
            return slot;
        }

        static EntityStateMachine Machine(GameObject body, string name, Type initial, Type main)
        {
            var machine = body.AddComponent<EntityStateMachine>();
            machine.customName = name;
            machine.initialStateType = new SerializableEntityStateType(initial);
            machine.mainStateType = new SerializableEntityStateType(main);
            return machine;
        }

        static GameObject BuildCommandoBody()
        {
            GameObject body = Prefab("CommandoBody");
            body.layer = LayerIndex.defaultLayer.intVal;
            body.AddComponent<NetworkIdentity>();
            var capsule = body.AddComponent<CapsuleCollider>();
            capsule.radius = 0.5f; capsule.height = 1.82f;
            body.AddComponent<Rigidbody>().isKinematic = true;
            body.AddComponent<KinematicCharacterMotor>().Capsule = capsule;
            var stats = body.AddComponent<CharacterBody>();
            stats.baseNameToken = "COMMANDO_BODY_NAME";
            stats.subtitleNameToken = "COMMANDO_BODY_SUBTITLE";
            stats.bodyColor = new Color(0.93f, 0.8f, 0.35f);
            stats.baseMaxHealth = 110f; stats.levelMaxHealth = 33f;
            stats.baseRegen = 1f; stats.levelRegen = 0.2f;
            stats.baseMoveSpeed = 7f; stats.levelMoveSpeed = 0f;
            stats.baseDamage = 12f; stats.levelDamage = 2.4f;
            stats.baseAttackSpeed = 1f; stats.levelAttackSpeed = 0f;
            stats.baseCrit = 1f; stats.levelCrit = 0f;
            stats.baseArmor = 0f; stats.levelArmor = 0f;
            stats.autoCalculateLevelStats = true;
            body.AddComponent<CharacterMotor>();
            body.AddComponent<InputBankTest>();
            body.AddComponent<TeamComponent>();
            var health = body.AddComponent<HealthComponent>();
            body.AddComponent<Interactor>();
            body.AddComponent<EquipmentSlot>();
            body.AddComponent<CameraTargetParams>();

            // No initial state: the body starts in its main state (a clone's own main type), as it ends up after spawning.
            EntityStateMachine main = Machine(body, "Body", null, typeof(GenericCharacterMain));
            EntityStateMachine weapon = Machine(body, "Weapon", typeof(Idle), typeof(Idle));
            EntityStateMachine slide = Machine(body, "Slide", typeof(Idle), typeof(Idle));
            body.AddComponent<NetworkStateMachine>().stateMachines = new[] { main, weapon, slide };
            var death = body.AddComponent<CharacterDeathBehavior>();
            death.deathStateMachine = main;
            death.deathState = new SerializableEntityStateType(typeof(GenericCharacterDeath));
            death.idleStateMachine = new[] { weapon, slide };
            var hurt = body.AddComponent<SetStateOnHurt>();
            hurt.targetStateMachine = main;
            hurt.idleStateMachine = new[] { weapon, slide };
            stats.vehicleIdleStateMachine = new[] { weapon };

            var locator = body.AddComponent<SkillLocator>();
            locator.primary = Skill(body, "FirePistol", "Weapon", 0f);
            locator.secondary = Skill(body, "FireFMJ", "Weapon", 3f);
            locator.utility = Skill(body, "Roll", "Slide", 4f);
            locator.special = Skill(body, "Barrage", "Weapon", 9f);

            // Model: ModelBase/mdlCommandoDualies with an armature, the skinned body mesh, two guns and the hurt box.
            GameObject modelBase = Child(body, "ModelBase", new Vector3(0f, -0.91f, 0f));
            GameObject model = Child(modelBase, "mdlCommandoDualies", Vector3.zero);
            body.AddComponent<CharacterDirection>().targetTransform = modelBase.transform;
            var modelLocator = body.AddComponent<ModelLocator>();
            modelLocator.modelTransform = model.transform;
            model.AddComponent<Animator>();
            var skin = model.AddComponent<ModelSkinController>();
            skin.animatorControllerRef = new ContentManagement.AssetOrDirectReference<RuntimeAnimatorController>();
            skin.avatarRef = new ContentManagement.AssetOrDirectReference<Avatar>();

            GameObject armature = Child(model, "CommandoArmature", Vector3.zero);
            GameObject root = Child(armature, "ROOT", Vector3.zero);
            GameObject pelvis = Child(root, "pelvis", new Vector3(0f, 0.95f, 0f));
            GameObject chest = Child(Child(pelvis, "stomach", new Vector3(0f, 0.2f, 0f)), "chest", new Vector3(0f, 0.3f, 0f));
            GameObject head = Child(chest, "head", new Vector3(0f, 0.4f, 0f));
            var bones = new List<Transform> { root.transform, pelvis.transform, chest.transform, head.transform };
            foreach (string side in new[] { "l", "r" })
            {
                float x = side == "l" ? -1f : 1f;
                GameObject thigh = Child(pelvis, "thigh." + side, new Vector3(0.15f * x, -0.05f, 0f));
                GameObject foot = Child(Child(thigh, "calf." + side, new Vector3(0f, -0.45f, 0f)), "foot." + side, new Vector3(0f, -0.4f, 0f));
                GameObject toe = Child(foot, "toe." + side, new Vector3(0f, -0.05f, 0.15f));
                GameObject hand = Child(Child(chest, "upper_arm." + side, new Vector3(0.25f * x, 0.2f, 0f)), "hand." + side, new Vector3(0.05f * x, -0.5f, 0f));
                bones.AddRange(new[] { thigh.transform, foot.transform.parent, foot.transform, toe.transform, hand.transform.parent, hand.transform });
            }

            // The body's look is a single box mesh skinned wholly to the pelvis, plus two box
            // guns, in place of the game's modelled character and its full skeleton.
            Material material = new Material(Shader.Find("Hopoo Games/HGStandard")) { name = "matCommando" };
            GameObject meshObject = Child(model, "CommandoMesh", Vector3.zero);
            var skinned = meshObject.AddComponent<SkinnedMeshRenderer>();
            skinned.sharedMesh = BoxMesh("CommandoMesh", new Vector3(0f, 0.925f, 0f), new Vector3(0.6f, 1.85f, 0.4f),
                bones.Select(b => b.worldToLocalMatrix * meshObject.transform.localToWorldMatrix).ToArray());
            skinned.bones = bones.ToArray();
            skinned.rootBone = root.transform;
            skinned.sharedMaterial = material;
            var infos = new List<CharacterModel.RendererInfo> { new CharacterModel.RendererInfo { renderer = skinned, defaultMaterial = material } };
            foreach (string gun in new[] { "GunMeshL", "GunMeshR" })
            {
                GameObject gunObject = Child(model, gun, Vector3.zero);
                gunObject.AddComponent<MeshFilter>().sharedMesh = BoxMesh(gun, Vector3.zero, new Vector3(0.05f, 0.1f, 0.25f), null);
                var renderer = gunObject.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = material;
                infos.Add(new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = material });
            }
            var characterModel = model.AddComponent<CharacterModel>();
            characterModel.body = stats;
            characterModel.mainSkinnedMeshRenderer = skinned;
            characterModel.baseRendererInfos = infos.ToArray();

            GameObject hurtObject = Child(model, "MainHurtBox", new Vector3(0f, 0.91f, 0f));
            hurtObject.layer = LayerIndex.entityPrecise.intVal;
            var hurtCapsule = hurtObject.AddComponent<CapsuleCollider>();
            hurtCapsule.radius = 0.5f; hurtCapsule.height = 1.82f;
            var hurtBox = hurtObject.AddComponent<HurtBox>();
            var group = model.AddComponent<HurtBoxGroup>();
            hurtBox.healthComponent = health;
            hurtBox.hurtBoxGroup = group;
            hurtBox.isBullseye = true;
            group.hurtBoxes = new[] { hurtBox };
            group.mainHurtBox = hurtBox;
            stats.mainHurtBox = hurtBox;
            return body;
        }

        static Mesh BoxMesh(string name, Vector3 center, Vector3 size, Matrix4x4[] bindposes)
        {
            var mesh = new Mesh { name = name };
            var vertices = new Vector3[8];
            for (int i = 0; i < 8; i++)
                vertices[i] = center + Vector3.Scale(size * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
            mesh.vertices = vertices;
            mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            if (bindposes != null)
            {
                mesh.bindposes = bindposes;
                mesh.boneWeights = Enumerable.Repeat(new BoneWeight { boneIndex0 = 1, weight0 = 1f }, 8).ToArray();
            }
            mesh.RecalculateBounds();
            return mesh;
        }

        static GameObject BuildCommandoMaster(GameObject bodyPrefab)
        {
            GameObject master = Prefab("CommandoMonsterMaster");
            master.AddComponent<NetworkIdentity>();
            var characterMaster = master.AddComponent<CharacterMaster>();
            characterMaster.bodyPrefab = bodyPrefab;
            characterMaster.teamIndex = TeamIndex.Monster;
            master.AddComponent<BaseAI>();
            var skills = bodyPrefab.GetComponent<SkillLocator>();
            (SkillSlot slot, GenericSkill skill, float max)[] drivers =
            {
                (SkillSlot.Special, skills.special, 30f), (SkillSlot.Utility, skills.utility, 20f),
                (SkillSlot.Secondary, skills.secondary, 40f), (SkillSlot.Primary, skills.primary, 60f),
            };
            foreach (var (slot, skill, max) in drivers)
            {
                var driver = master.AddComponent<AISkillDriver>();
                driver.customName = slot.ToString();
                driver.skillSlot = slot;
                driver.requiredSkill = ((SkillFamily)familyField.GetValue(skill)).variants[0].skillDef;
                driver.movementType = AISkillDriver.MovementType.StrafeMovetarget;
                driver.minDistance = 0f;
                driver.maxDistance = max;
            }
            return master;
        }
    }

    public class DestroyOnTimer : MonoBehaviour
    {
        public float duration = 1f;
        float age;

        void FixedUpdate()
        {
            age += Time.fixedDeltaTime;
            if (age >= duration) Destroy(gameObject);
        }
    }
}
