// Stand-in for UnityEngine (not Unity): Animator, Avatar, RuntimeAnimatorController.
namespace UnityEngine
{
    public class RuntimeAnimatorController : Object { }
    public class Avatar : Object { }

    public sealed class Animator : Behaviour
    {
        [field: SerializeField] public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        [field: SerializeField] public Avatar avatar { get; set; }
    }
}
