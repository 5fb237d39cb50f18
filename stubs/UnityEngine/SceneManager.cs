// Stand-in for UnityEngine.SceneManagement.SceneManager: loading a scene unloads the running one, so every object not kept across loads goes.
namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>The name of the scene last loaded.</summary>
        public static string ActiveSceneName { get; private set; } = "";

        /// <summary>Unloads the running scene (every live root object not marked DontDestroyOnLoad
        /// is destroyed with its hierarchy) and makes the named scene the running one. The stand-in
        /// has no scene content of its own, so the new scene starts empty; unlike Unity, the swap
        /// happens at once rather than at the end of the frame.</summary>
        public static void LoadScene(string sceneName)
        {
            foreach (var go in Object.AllLive<GameObject>().ToList())
            {
                if (!Object.IsNull(go) && go.transform.parent is null && !go.keptAcrossLoads)
                {
                    go.DestroyNow();
                }
            }

            ActiveSceneName = sceneName ?? "";
        }
    }
}
