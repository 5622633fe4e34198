// Stand-in for the game's RoR2 (not the game): the body's input bank, filled by the host or the AI each fixed step.
using UnityEngine;

namespace RoR2
{
    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down;
            public bool wasDown;
            public bool justPressed => down && !wasDown;
            public void PushState(bool newState)
            {
                wasDown = down;
                down = newState;
            }
        }

        public ButtonState skill1, skill2, skill3, skill4, jump, sprint, activateEquipment;
        public Vector2 rawMoveData;
        Vector3 move;
        Vector3 aim = Vector3.forward;
        CharacterBody body;

        public Vector3 moveVector
        {
            get => move;
            set => move = value;
        }

        public Vector3 aimDirection
        {
            get => aim;
            set => aim = value.sqrMagnitude > 0f ? value.normalized : aim;
        }

        public Vector3 aimOrigin
        {
            get
            {
                if (!body) body = GetComponent<CharacterBody>();
                return body ? body.aimOrigin : transform.position;
            }
        }

        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);
    }
}
