// Engine stand-in: scene loading. A scene is built by what the start program registered for its name
// (EngineHost.AddScene); a scene that nothing provides loads empty. Loads complete in a later frame.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        internal static readonly Dictionary<string, Action> s_Builders = new Dictionary<string, Action>(StringComparer.OrdinalIgnoreCase);
        internal static readonly Scene DontDestroyOnLoadScene = Scene.Create("DontDestroyOnLoad", "");
        static Scene s_ActiveScene = Scene.Create("", "");
        static Scene? s_LoadingScene;
        internal static readonly List<Scene> s_Loaded = new List<Scene> { s_ActiveScene };

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene() => s_ActiveScene;

        // New objects go to the scene being built, else to the active one.
        internal static Scene SceneForNewObjects => s_LoadingScene ?? s_ActiveScene;

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => LoadSceneAsync(sceneName, mode);

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        /// <summary>
        /// Never gives null here; Unity logs an error and returns null for a scene it cannot load.
        /// </summary>
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            var operation = new AsyncOperation();
            operation.m_Poll = op =>
            {
                if (!op.allowSceneActivation)
                {
                    op.progress = 0.9f;
                    return false;
                }
                Load(sceneName, mode);
                return true;
            };
            PlayerLoop.AddOperation(operation);
            return operation;
        }

        static void Load(string sceneName, LoadSceneMode mode)
        {
            string name = Path.GetFileNameWithoutExtension(sceneName);
            Scene oldActive = s_ActiveScene;
            if (mode == LoadSceneMode.Single)
            {
                foreach (GameObject go in GameObject.s_All.ToArray())
                    if (!go.m_Destroyed && go.transform.parent == null && go.m_Scene != DontDestroyOnLoadScene)
                        PlayerLoop.DestroyNow(go);
                foreach (Scene old in s_Loaded.ToArray())
                {
                    s_Loaded.Remove(old);
                    sceneUnloaded?.Invoke(old);
                }
            }
            Scene scene = Scene.Create(name, sceneName);
            s_Loaded.Add(scene);
            if (mode == LoadSceneMode.Single) s_ActiveScene = scene;
            s_LoadingScene = scene;
            try
            {
                // A name with no builder still loads an empty scene here; Unity refuses a scene
                // missing from the build.
                if (s_Builders.TryGetValue(sceneName, out Action build) || s_Builders.TryGetValue(name, out build)) build();
            }
            finally
            {
                s_LoadingScene = null;
            }
            if (mode == LoadSceneMode.Single) activeSceneChanged?.Invoke(oldActive, scene);
            sceneLoaded?.Invoke(scene, mode);
        }
    }
}
