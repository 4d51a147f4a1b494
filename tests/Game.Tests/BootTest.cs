using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BrisaTec.Ccg;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Game.Tests
{
    public class BootTest
    {
        // The start boots as the engine does. InitialLoadController, run by frames, loads the
        // asset bundles, then PostDownloadInitialLoad (the GameDatabase object), runs
        // ApplicationInitialize and loads MainMenu2; nothing on the way logs an error.
        [Fact]
        public void TheStartBootsToTheMainMenuScene()
        {
            using (var boot = new BootScope(Start.Program.FindRoot()))
            {
                Assert.True(boot.StepUntil(() => SceneManager.GetActiveScene().name == Globals.MainMenu2SceneName));
                Assert.Equal(new[] { "InitialLoad", "PostDownloadInitialLoad", "MainMenu2" }, boot.Scenes);
                Assert.True(BootScope.ApplicationInitialized);
                Assert.True(ClientController.IsInstantiated);
                Assert.True(GameDatabase.IsInstantiated);
                Assert.True(CardDatabase.IsInstantiated && WorldDatabase.IsInstantiated);
                Assert.Empty(boot.Errors);
            }
        }

        // With no bundle manifest under streamingAssetsPath the boot stops at InitialLoad: the error
        // dialog shows with Quit and Retry, and no further scene loads; Retry starts InitialLoad over.
        [Fact]
        public void WithoutTheBundleManifestTheErrorDialogShowsAndNothingLoads()
        {
            string emptyRoot = Path.Combine(Path.GetTempPath(), "GameTests-" + Path.GetRandomFileName());
            Directory.CreateDirectory(emptyRoot);
            try
            {
                using (var boot = new BootScope(emptyRoot))
                {
                    GameDialog dialog = null;
                    Assert.True(boot.StepUntil(() => (dialog = UnityEngine.Object.FindObjectOfType<GameDialog>()) != null));
                    boot.StepUntil(() => false, 30);
                    Assert.Equal(new[] { "InitialLoad" }, boot.Scenes);
                    Assert.False(BootScope.ApplicationInitialized);
                    Assert.Equal("Network Error.", dialog.Text.text);
                    Assert.Equal(new[] { "Quit", "Retry" }, dialog.Buttons.Select(b => b.Text));
                    Assert.True(dialog.Buttons.All(b => b.gameObject.activeSelf));

                    // Retry loads InitialLoad again, which tries the bundles again.
                    dialog.Buttons[1].Instance.Click();
                    Assert.True(boot.StepUntil(() => dialog == null && UnityEngine.Object.FindObjectOfType<GameDialog>() != null));
                    Assert.Equal(new[] { "InitialLoad", "InitialLoad" }, boot.Scenes);
                }
            }
            finally
            {
                Directory.Delete(emptyRoot, true);
            }
        }

        // A bundle that cannot be read stops the boot at the error dialog; once it can, Retry loads
        // it beside the bundles already loaded and the boot goes on to MainMenu2.
        [Fact]
        public void RetryAfterAMissingBundleBootsToTheMainMenuScene()
        {
            string shipped = Path.Combine(Start.Program.FindRoot(), "start", "StreamingAssets");
            string root = Path.Combine(Path.GetTempPath(), "GameTests-" + Path.GetRandomFileName());
            string assets = Path.Combine(root, "start", "StreamingAssets");
            Directory.CreateDirectory(assets);
            Directory.CreateSymbolicLink(Path.Combine(root, "src"), Path.Combine(Start.Program.FindRoot(), "src"));
            Directory.CreateSymbolicLink(Path.Combine(assets, "AssetBundles"), Path.Combine(shipped, "AssetBundles"));
            Directory.CreateSymbolicLink(Path.Combine(assets, "prefabs"), Path.Combine(shipped, "prefabs"));
            try
            {
                using (var boot = new BootScope(root))
                {
                    GameDialog dialog = null;
                    Assert.True(boot.StepUntil(() => (dialog = UnityEngine.Object.FindObjectOfType<GameDialog>()) != null));
                    Directory.CreateSymbolicLink(Path.Combine(assets, "scenes"), Path.Combine(shipped, "scenes"));
                    dialog.Buttons[1].Instance.Click();
                    Assert.True(boot.StepUntil(() => SceneManager.GetActiveScene().name == Globals.MainMenu2SceneName));
                }
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }
    }

    // A boot through Start.Program.Boot as a new process makes it: the game's singletons and its
    // ApplicationInitialize flag start unset, PlayerPrefs go to a folder of the boot's own. Records the
    // scenes loaded and the errors logged; when disposed, destroys what the boot made and puts the
    // singletons, the flag and the paths back as found, so tests that load their own cards find them,
    // and leaves an empty scene active.
    sealed class BootScope : IDisposable
    {
        public readonly List<string> Scenes = new List<string>();
        public readonly List<string> Errors = new List<string>();

        static readonly FieldInfo initializedField = typeof(ClientController).GetField("applicationInitialized", BindingFlags.NonPublic | BindingFlags.Static);
        // WorldDatabase loads once a process (a second load is refused).
        static readonly FieldInfo worldLoadingField = typeof(WorldDatabase).GetField("isLoadingFromResource", BindingFlags.NonPublic | BindingFlags.Static);
        readonly bool oldInitialized = ApplicationInitialized;
        readonly object oldWorldLoading = worldLoadingField.GetValue(null);
        readonly Dictionary<FieldInfo, object> oldSingletons = new Dictionary<FieldInfo, object>();
        readonly HashSet<GameObject> oldObjects = new HashSet<GameObject>(UnityEngine.Object.FindObjectsOfType<GameObject>(true));
        readonly string oldDataPath = Application.dataPath, oldPersistentDataPath = Application.persistentDataPath, oldStreamingAssetsPath = Application.streamingAssetsPath;
        readonly string persistentDataPath = Path.Combine(Path.GetTempPath(), "GameTests-" + Path.GetRandomFileName());

        public static bool ApplicationInitialized => (bool)initializedField.GetValue(null);

        public BootScope(string root)
        {
            // The databases (MTSingleton) and the persistent objects (GlobalSingleton) other tests
            // made are set aside; those objects stay, but the boot makes its own.
            foreach (Type type in typeof(ClientController).Assembly.GetTypes())
            {
                if (type.ContainsGenericParameters)
                {
                    continue;
                }
                Type singleton = null;
                if (type.IsClass && !type.IsAbstract && typeof(ISingleton).IsAssignableFrom(type))
                {
                    singleton = typeof(MTSingleton<>).MakeGenericType(type);
                }
                else if (type.BaseType != null && type.BaseType.IsGenericType && type.BaseType.GetGenericTypeDefinition() == typeof(GlobalSingleton<>))
                {
                    singleton = type.BaseType;
                }
                if (singleton != null)
                {
                    // A GlobalSingleton also keeps its prefab (creationParams), which is made again.
                    foreach (string name in new[] { "instance", "creationParams" })
                    {
                        FieldInfo field = singleton.GetField(name, BindingFlags.NonPublic | BindingFlags.Static);
                        if (field != null)
                        {
                            oldSingletons[field] = field.GetValue(null);
                            field.SetValue(null, null);
                        }
                    }
                }
            }
            initializedField.SetValue(null, false);
            worldLoadingField.SetValue(null, false);
            SceneManager.sceneLoaded += onSceneLoaded;
            Application.logMessageReceived += onLog;
            Start.Program.Boot(root, persistentDataPath);
        }

        // Runs frames of 0.1 s until the condition holds, at most maxFrames of them.
        public bool StepUntil(Func<bool> condition, int maxFrames = 300)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                if (condition())
                {
                    return true;
                }
                EngineHost.Step(0.1f);
            }
            return condition();
        }

        void onSceneLoaded(Scene scene, LoadSceneMode mode) => Scenes.Add(scene.name);

        void onLog(string condition, string stackTrace, LogType type)
        {
            if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert)
            {
                Errors.Add(condition);
            }
        }

        public void Dispose()
        {
            SceneManager.sceneLoaded -= onSceneLoaded;
            Application.logMessageReceived -= onLog;
            foreach (GameObject go in UnityEngine.Object.FindObjectsOfType<GameObject>(true))
            {
                if (go != null && go.transform.parent == null && !oldObjects.Contains(go))
                {
                    UnityEngine.Object.DestroyImmediate(go);
                }
            }
            foreach (KeyValuePair<FieldInfo, object> singleton in oldSingletons)
            {
                singleton.Key.SetValue(null, singleton.Value);
            }
            initializedField.SetValue(null, oldInitialized);
            worldLoadingField.SetValue(null, oldWorldLoading);
            EngineHost.SetPaths(oldDataPath, oldPersistentDataPath, oldStreamingAssetsPath);
            Directory.Delete(persistentDataPath, true);
            // The active scene goes back to an empty one, as a new process starts.
            SceneManager.LoadScene(string.Empty);
            EngineHost.Step();
        }
    }
}
