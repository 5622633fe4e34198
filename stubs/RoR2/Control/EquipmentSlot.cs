// Stand-in for the game's RoR2 (not the game): the equipment slot and the interactor, both run through their hooks.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class EquipmentSlot : NetworkBehaviour
    {
        public CharacterBody characterBody => GetComponent<CharacterBody>();

        // No equipment is held: the original does nothing.
        public bool ExecuteIfReady() => On.RoR2.EquipmentSlot.InvokeExecuteIfReady(this, self => false);
    }

    public class Interactor : MonoBehaviour
    {
        public float maxInteractionDistance = 1f;

        public void AttemptInteraction(GameObject interactableObject) => PerformInteraction(interactableObject);

        public void PerformInteraction(GameObject interactableObject) =>
            On.RoR2.Interactor.InvokePerformInteraction(this, interactableObject, (self, target) =>
            {
                if (target) StandIn.Engine.Log($"{self.name} interacts with {target.name}");
            });
    }
}
