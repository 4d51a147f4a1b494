// Engine stand-in: the host a start program calls. Run() runs the frame loop until Application.Quit;
// Step() runs one frame (for tests); SetPaths, AddScene and AddPrefab set up the folders, the scenes and the prefabs.
using System;
using System.Diagnostics;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineHost
    {
        const float DefaultDeltaTime = 1f / 60f;
        const float MaximumDeltaTime = 1f / 3f;

        // Folders for Application.dataPath, persistentDataPath and streamingAssetsPath (null keeps the default).
        public static void SetPaths(string dataPath, string persistentDataPath, string streamingAssetsPath = null)
        {
            if (dataPath != null) Application.dataPath = dataPath;
            if (persistentDataPath != null) Application.persistentDataPath = persistentDataPath;
            if (streamingAssetsPath != null) Application.streamingAssetsPath = streamingAssetsPath;
        }

        // What SceneManager.LoadScene(name) builds (the GameObjects of the scene).
        public static void AddScene(string name, Action build) => SceneManager.s_Builders[name] = build;

        // What an asset bundle's prefab entry of that name loads as: build adds the components and children to the
        // prefab's GameObject (built once, kept inactive as an asset).
        public static void AddPrefab(string name, Action<GameObject> build) => AssetBundle.s_PrefabBuilders[name] = build;

        public static bool QuitRequested => Application.s_QuitRequested;

        // Runs one frame, then advances the time by deltaTime (default: 1/60 s).
        public static void Step(float deltaTime = DefaultDeltaTime) => PlayerLoop.Frame(deltaTime);

        // Runs frames at Application.targetFrameRate (60 when unset) until Application.Quit, then shuts down.
        public static void Run()
        {
            var clock = Stopwatch.StartNew();
            double last = 0;
            PlayerLoop.SendToAll("OnApplicationFocus", true);
            while (!Application.s_QuitRequested)
            {
                int rate = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
                double now = clock.Elapsed.TotalSeconds;
                // The time the frame took is known once it has run: the last frame's length stands in for it.
                float delta = last == 0 ? 1f / rate : (float)Math.Min(now - last, MaximumDeltaTime);
                last = now;
                PlayerLoop.Frame(delta);
                double wait = last + 1.0 / rate - clock.Elapsed.TotalSeconds;
                if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
            }
            Shutdown();
        }

        // OnApplicationQuit, then every object is destroyed.
        public static void Shutdown()
        {
            PlayerLoop.Shutdown();
            PlayerPrefs.Save();
        }
    }
}
