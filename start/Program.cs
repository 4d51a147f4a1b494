using System;
using System.IO;
using BrisaTec.Ccg;
using BrisaTec.Util;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Start
{
	/// <summary>
	/// The start: does the engine's part and no more. It points the engine at the shipped folders,
	/// builds what the InitialLoad scene and the PostDownloadInitialLoad scene hold for the scripts
	/// (their components and settings, no art), loads InitialLoad and runs the frame loop. The
	/// InitialLoadController of that scene then boots the game to MainMenu2.
	/// </summary>
	public static class Program
	{
		/// <summary>
		/// Where PlayerPrefs and the game's other saved files go when no folder is given: outside
		/// the repository, in the user's local application data.
		/// </summary>
		public static string DefaultPersistentDataPath
		{
			get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrisaTec.Ccg"); }
		}

		/// <summary>
		/// Sets the paths, adds the scenes and loads InitialLoad; the caller then runs the frames
		/// (EngineHost.Run, or EngineHost.Step in a test). root is the repository root: the game's
		/// Resources ship under src/, the asset bundles under start/StreamingAssets.
		/// </summary>
		public static void Boot(string root, string persistentDataPath = null)
		{
			string persistent = persistentDataPath ?? DefaultPersistentDataPath;
			Directory.CreateDirectory(persistent);
			EngineHost.SetPaths(Path.Combine(root, "src"), persistent, Path.Combine(root, "start", "StreamingAssets"));
			EngineHost.AddScene(Globals.InitialLoadSceneName, buildInitialLoad);
			EngineHost.AddScene("PostDownloadInitialLoad", buildPostDownloadInitialLoad);
			EngineHost.AddPrefab("ClientController", buildClientController);

			// A process boots once; a second boot in one process (tests) starts the load over as a
			// new process would, with a loader that reads the bundles from the paths just set.
			if (AssetBundleLoader.IsInstantiated)
			{
				UnityEngine.Object.DestroyImmediate(AssetBundleLoader.Instance.gameObject);
			}
			SceneManager.LoadScene(Globals.InitialLoadSceneName);
		}

		static void Main(string[] args)
		{
			// The player build the game logs it is ("Development build is OFF."): the crash reporter sends.
			Debug.isDebugBuild = false;
			SceneManager.sceneLoaded += (scene, mode) => Debug.Log("Scene loaded: " + scene.name + " (" + (scene.path == scene.name ? "built in" : scene.path) + ")");
			// Ctrl+C closes the player as its window would: the frame loop ends and the engine shuts down.
			Console.CancelKeyPress += (sender, e) =>
			{
				e.Cancel = true;
				Application.Quit();
			};
			Boot(FindRoot());
			EngineHost.Run();
		}

		/// <summary>
		/// The repository root: the folder above the program that holds src/Game.csproj.
		/// </summary>
		public static string FindRoot()
		{
			for (DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
			{
				if (File.Exists(Path.Combine(dir.FullName, "src", "Game.csproj")))
				{
					return dir.FullName;
				}
			}
			return Environment.CurrentDirectory;
		}

		/// <summary>
		/// The InitialLoad scene: the controller with its scene values and the plain UI objects it
		/// reads.
		/// </summary>
		static void buildInitialLoad()
		{
			Transform canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas)).transform;

			// The button prefab the error dialog's proxy buttons instantiate, kept inactive like an
			// asset.
			GameObject prefabs = new GameObject("Prefabs");
			prefabs.SetActive(false);
			GameObject buttonPrefab = newChild("Button", prefabs.transform, typeof(XButton));
			newChild("Text", buttonPrefab.transform, typeof(TextMeshProUGUI));

			LerpToggleRawImage logo = newChild("Logo", canvas, typeof(RawImage), typeof(LerpToggleRawImage)).GetComponent<LerpToggleRawImage>();
			Text loadingText = newChild("LoadingText", canvas, typeof(Text)).GetComponent<Text>();

			ProgressBar progressBar = newChild("ProgressBar", canvas, typeof(ProgressBar)).GetComponent<ProgressBar>();
			progressBar.Background = (RectTransform)newChild("Background", progressBar.transform).transform;
			progressBar.Fill = (RectTransform)newChild("Fill", progressBar.transform).transform;
			progressBar.Filled = (RectTransform)newChild("Filled", progressBar.Fill).transform;

			GameObject errorDialogObject = newChild("ErrorDialog", canvas);
			errorDialogObject.SetActive(false);
			GameDialog errorDialog = errorDialogObject.AddComponent<GameDialog>();
			errorDialog.Text = newChild("Text", errorDialogObject.transform, typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
			errorDialog.Buttons = new ProxyButton[2];
			for (int i = 0; i < errorDialog.Buttons.Length; i++)
			{
				errorDialog.Buttons[i] = newChild("Button" + i, errorDialogObject.transform, typeof(ProxyButton)).GetComponent<ProxyButton>();
				errorDialog.Buttons[i].Prefab = buttonPrefab;
			}

			InitialLoadController controller = new GameObject("InitialLoadController").AddComponent<InitialLoadController>();
			controller.NextScene = Globals.MainMenu2SceneName;
			controller.PostDownloadInitialLoad = "PostDownloadInitialLoad";
			controller.Logo = logo;
			controller.LoadingText = loadingText;
			controller.ProgressBar = progressBar;
			controller.SplashImages = new Texture2D[0];
			controller.ErrorDialog = errorDialog;
		}

		/// <summary>
		/// What PostDownloadInitialLoad holds for the scripts: the GameDatabase object with its
		/// settings at their defaults. Of its prefabs only the one ApplicationInitialize
		/// instantiates is there (ClientCrashReporter.Initialize), kept inactive and past scene
		/// loads like an asset.
		/// </summary>
		static void buildPostDownloadInitialLoad()
		{
			GameObject prefabs = new GameObject("Prefabs");
			prefabs.SetActive(false);
			UnityEngine.Object.DontDestroyOnLoad(prefabs);
			GameDatabase database = new GameObject("GameDatabase").AddComponent<GameDatabase>();
			database.prefabs = new GameDatabase.Prefabs();
			database.prefabs.ClientCrashReporter = newChild("ClientCrashReporter", prefabs.transform, typeof(ClientCrashReporter)).GetComponent<ClientCrashReporter>();
			database.uiData = new GameDatabase.UIData();
			database.gameData = new GameData();
			database.worldData = new WorldData();
		}

		/// <summary>
		/// The ClientController prefab ApplicationInitialize instantiates from the bundles: the
		/// controller and its PaymentHandler child, whose Steam handler prefab sits beside it.
		/// </summary>
		static void buildClientController(GameObject prefab)
		{
			prefab.AddComponent<ClientController>();
			GameObject steamPaymentHandler = new GameObject("SteamPaymentHandler");
			steamPaymentHandler.transform.SetParent(prefab.transform.parent, false);
			GameObject paymentHandler = new GameObject("PaymentHandler");
			paymentHandler.transform.SetParent(prefab.transform, false);
			paymentHandler.AddComponent<PaymentHandler>().SteamPaymentHandlerPrefab = steamPaymentHandler.AddComponent<SteamPaymentHandler>();
		}

		static GameObject newChild(string name, Transform parent, params Type[] components)
		{
			GameObject go = new GameObject(name, typeof(RectTransform));
			go.transform.SetParent(parent, false);
			foreach (Type component in components)
			{
				go.AddComponent(component);
			}
			return go;
		}
	}
}
