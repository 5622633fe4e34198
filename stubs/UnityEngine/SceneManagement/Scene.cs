// Stand-in for UnityEngine.SceneManagement (not Unity): the one scene the stand-in runs.
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name => "stand-in";
        public bool isLoaded => true;
    }
}
