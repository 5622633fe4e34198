// Stand-in for the game's RoR2 (not the game): the equipment slot, run through its hook, and the interactor.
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
    }
}
