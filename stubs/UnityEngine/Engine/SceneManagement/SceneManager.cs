// Stands in for the Unity engine: SceneManager. The program has one scene, which the host sets up;
// no scene is ever loaded, so sceneLoaded is never raised.
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }

    public struct Scene
    {
        public string name { get { return "Main"; } }
    }

    public static class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene()
        {
            return new Scene();
        }

        internal static void ClearListeners()
        {
            sceneLoaded = null;
        }
    }
}
