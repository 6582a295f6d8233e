// Stand-in for UnityEngine.SceneManagement (Scene, SceneManager), written from the game's call sites:
// the game has one scene, build index 0, which LoadScene loads again at the end of the frame (UnityEngine.StandIn.Engine).
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public int buildIndex { get; internal set; }
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => new Scene { buildIndex = 0 };

        public static void LoadScene(int i) => StandIn.Engine.reloadAsked = true;
    }
}
