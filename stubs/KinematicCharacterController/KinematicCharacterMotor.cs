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
        float ungroundUntil = -1f;

        public CapsuleCollider Capsule
        {
            get => capsule ? capsule : (capsule = GetComponent<CapsuleCollider>() ?? gameObject.AddComponent<CapsuleCollider>());
            set => capsule = value;
        }

        public void SetPosition(Vector3 position, bool bypassInterpolation = true) => transform.position = position;

        // Keeps the motor from snapping to the ground for the given time.
        public void ForceUnground(float time = 0.1f)
        {
            ungroundUntil = Time.fixedTime + time;
            GroundingStatus.IsStableOnGround = false;
        }
    }
}
