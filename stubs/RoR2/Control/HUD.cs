// Stand-in for the game's RoR2.UI (not the game): the player HUD with one skill icon a slot.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace RoR2.UI
{
    public class HUD : MonoBehaviour
    {
        public static readonly List<HUD> instancesList = new List<HUD>();

        public GameObject mainContainer;
        public CameraRigController cameraRigController;
        public CharacterMaster targetMaster;
        public SkillIcon[] skillIcons = new SkillIcon[0];

        public GameObject targetBodyObject => targetMaster ? targetMaster.GetBodyObject() : null;

        void OnEnable() => instancesList.Add(this);
        void OnDisable() => instancesList.Remove(this);

        void Update()
        {
            GameObject bodyObject = targetBodyObject;
            SkillLocator locator = bodyObject ? bodyObject.GetComponent<SkillLocator>() : null;
            foreach (SkillIcon icon in skillIcons)
                if (icon) icon.targetSkill = locator ? locator.GetSkill(icon.targetSkillSlot) : null;
        }

        // Host: builds a HUD in the scene for a master: MainContainer with four skill icons, each with an image.
        public static HUD Create(CharacterMaster target, LocalUser user = null, CameraRigController cameraRig = null)
        {
            var root = new GameObject("HUDSimple", typeof(RectTransform));
            var container = new GameObject("MainContainer", typeof(RectTransform));
            container.transform.SetParent(root.transform, false);
            var icons = new List<SkillIcon>();
            foreach (SkillSlot slot in new[] { SkillSlot.Primary, SkillSlot.Secondary, SkillSlot.Utility, SkillSlot.Special })
            {
                var iconObject = new GameObject("Skill" + ((int)slot + 1), typeof(RectTransform));
                iconObject.transform.SetParent(container.transform, false);
                var imageObject = new GameObject("IconImage", typeof(RectTransform), typeof(Image));
                imageObject.transform.SetParent(iconObject.transform, false);
                SkillIcon icon = iconObject.AddComponent<SkillIcon>();
                icon.targetSkillSlot = slot;
                icon.iconImage = imageObject.GetComponent<Image>();
                icons.Add(icon);
            }
            HUD hud = root.AddComponent<HUD>();
            hud.mainContainer = container;
            hud.targetMaster = target;
            hud.cameraRigController = cameraRig;
            hud.skillIcons = icons.ToArray();
            hud.Update();
            return hud;
        }
    }

    public class SkillIcon : MonoBehaviour
    {
        public SkillSlot targetSkillSlot;
        public GenericSkill targetSkill;
        public Image iconImage;

        void Update()
        {
            // Only the sprite is set. The game's skill icon also shows the cooldown, the stock
            // count and whether the skill can be used.
            if (iconImage) iconImage.sprite = targetSkill ? targetSkill.icon : null;
        }
    }
}
