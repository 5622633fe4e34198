// Stand-in for KinematicCharacterController (not that library): the motor holds the capsule and places the body;
// RoR2.CharacterMotor does the moving.
using UnityEngine;

namespace KinematicCharacterController
{
    public struct CharacterGroundingReport
    {
        public bool IsStableOnGround;
    }

    [RequireComponent(typeof(CapsuleCollider))]
    public class KinematicCharacterMotor : MonoBehaviour
    {
        [SerializeField] CapsuleCollider capsule;
        public CharacterGroundingReport GroundingStatus;

        public CapsuleCollider Capsule
        {
            get => capsule ? capsule : (capsule = GetComponent<CapsuleCollider>() ?? gameObject.AddComponent<CapsuleCollider>());
            set => capsule = value;
        }

        public void SetPosition(Vector3 position, bool bypassInterpolation = true) => transform.position = position;

        // Lifts the motor off the ground: it is not stable on it until it lands again.
        public void ForceUnground(float time = 0.1f) => GroundingStatus.IsStableOnGround = false;
    }
}
