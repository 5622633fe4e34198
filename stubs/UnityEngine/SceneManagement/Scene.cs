// Stand-in for UnityEngine.SceneManagement (not Unity): the namespace that src/ imports.
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
    }
}
