/*
 * Runs the startup scene: it applies command-line and saved display settings, shows cycling splash
 * images, and waits for the asset bundle loader to update and load while showing download
 * progress. If loading fails, it shows an error dialog with Quit and Retry and stops. Otherwise it
 * additively loads a post-download scene, calls ClientController.ApplicationInitialize, then
 * preloads the next scene and holds its activation until the minimum splash time has passed and
 * the logo has faded out. A key press at any point sets a flag that cuts the splash waits short.
 * The localization strings come from a built-in English table, and unknown keys come back as
 * "missing string[key]".
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class InitialLoadController : MonoBehaviour
	{
		/// <summary>
		/// Both scene names are turned into asset paths by the loader; an empty path skips that
		/// load step.
		/// </summary>
		public string NextScene;
		public string PostDownloadInitialLoad;

		public LerpToggleRawImage Logo;
		public Text LoadingText;
		public ProgressBar ProgressBar;
		public Texture2D[] SplashImages;
		public GameDialog ErrorDialog;

		public float SplashMinDelaySec = 2.0f;
		public float SplashIntervalSec = 4.0f;

		/// <summary>
		/// Index into SplashImages, shared by Start and the cycling coroutine.
		/// </summary>
		private int SplashImageIndex;
		/// <summary>
		/// Latched by Update; Start resets it to false before any wait reads it.
		/// </summary>
		private bool skipIntroScreen;
		private Coroutine splashImageCoroutine;

		// Called before Start() -- must set initial configs in here
		private void Awake()
		{
			string[] commandLineArgs = System.Environment.GetCommandLineArgs();
			
			// Support -resetprefs, to clear the save file.
			// The save file path is OS and User dependent, so we can't just delete our PlayerPrefs file from our build scripts
			if (commandLineArgs != null && commandLineArgs.Length > 0)
			{
				foreach (string command in commandLineArgs)
				{
					// The match is exact and case-sensitive. If the flag appears more than once,
					// the prefs are deleted again each time.
					if (string.Compare(command, "-resetprefs") == 0)
					{
						XDebug.Log("Deleting all player prefs from command line.");
						PlayerPrefs.DeleteAll();
					}
				}
			}

			// Drops the stored screen-mode and resolution keys together with the flag, so one
			// pending flag is acted on only once.
			if (PlayerPrefs.GetInt("ResolutionPending") != 0)
			{
				PlayerPrefs.DeleteKey("Screenmanager Is Fullscreen mode");
				PlayerPrefs.DeleteKey("Screenmanager Resolution Height");
				PlayerPrefs.DeleteKey("Screenmanager Resolution Width");
				PlayerPrefs.DeleteKey("ResolutionPending");
			}
		}

		// Could also be done with an animation clip, but doing with code is cooler
		IEnumerator updateSplashImage()
		{
			// With fewer than two images there is nothing to swap between, so the single image
			// stays on.
			if (SplashImages.Length < 2)
				yield break;

			while (true)
			{
				yield return new WaitForSeconds(SplashIntervalSec);
				// Waits for the fade-in to finish before starting the fade-out, then waits for the
				// fade-out before swapping textures.
				yield return new WaitUntil(() => Logo.IsLerpComplete);
				Logo.IsOn = false;
				yield return new WaitUntil(() => Logo.IsLerpComplete);
				// Wraps around, so with 3 images index 2 becomes 0.
				SplashImageIndex = (SplashImageIndex + 1) % SplashImages.Length;
				Logo.Graphic.texture = SplashImages[SplashImageIndex];
				Logo.IsOn = true;
			}
		}

		IEnumerator Start()
		{
			setResolution();

			float startTime = Time.time;
			Logo.SnapTo(0.0f);

			// Pick a random Image and Start lerping in
			if (SplashImages.Length > 0)
			{
				//docblock f4553074-f75a-407b-a97b-fcb151a677b4 Picks a random image
				System.Random rand = new System.Random();
				// The upper bound is exclusive, so the index is always valid for a non-empty
				// array.
				SplashImageIndex = rand.Next(0, SplashImages.Length);
				Logo.Graphic.texture = SplashImages[SplashImageIndex];
				splashImageCoroutine = StartCoroutine(updateSplashImage());
			}

			Logo.IsOn = true;
			skipIntroScreen = false;
			LoadingText.enabled = false;
			ProgressBar.gameObject.SetActive(false);

			// The bar uses a 0–1000 scale, so a CompletionPercent of 0.42 shows as 420.
			ProgressBar.MaximumValue = 1000f;

			Screen.sleepTimeout = SleepTimeout.NeverSleep;
			// Download Master Patch...
			AssetBundleLoader loader = GlobalSingleton<AssetBundleLoader>.GetOrCreateInstance ();

			loader.Reset ();
			loader.UpdateAndLoadAssetBundlesAsync ();

			// Polls once per frame. The error check after the yield catches a switch to Error that
			// happened during that frame.
			while (GlobalSingleton<AssetBundleLoader>.Instance.State == AssetBundleLoader.EState.Loading)
			{
				yield return 0;

				if (loader.IsDownloading)
				{
					LoadingText.enabled = true;
					LoadingText.text = InitialLoadLocalization.Instance.Get("Downloading");
				}

				ProgressBar.gameObject.SetActive(true);
				ProgressBar.CurrentValue = (int)(loader.CompletionPercent * 1000f);

				if (GlobalSingleton<AssetBundleLoader>.Instance.State == AssetBundleLoader.EState.Error)
				{
					XResultError error = GlobalSingleton<AssetBundleLoader>.Instance.Error;
					string errorText = InitialLoadLocalization.Instance.Get(error.ErrorMsg);
					// HTTP failures replace the generic message with one that includes the status
					// code.
					if (error is XResultErrorHttp httpError)
					{
						errorText = InitialLoadLocalization.Instance.GetFormatted("NetworkErrorHttp", httpError.StatusCode);
					}
					ErrorDialog.Text.text = errorText;

					// Hides every button first, so only the Quit and Retry buttons set up below
					// are visible.
					foreach (ProxyButton b in ErrorDialog.Buttons)
					{
						MonoBehaviourUtil.SetGameObjectActive(b, false);
					}

					if (XDebug.Verify(ErrorDialog.Buttons.Length > 0))
					{
						SetupErrorButton(ErrorDialog.Buttons[0], InitialLoadLocalization.Instance.Get("Quit"), delegate { Application.Quit(); });
					}

					if (XDebug.Verify(ErrorDialog.Buttons.Length > 1))
					{
						SetupErrorButton(ErrorDialog.Buttons[1], InitialLoadLocalization.Instance.Get("Retry"), delegate { DoRetry(); });
					}

					MonoBehaviourUtil.SetGameObjectActive(ErrorDialog, true);
					// The dialog stays up. Retry reloads this scene, which runs Awake and Start
					// again from the beginning.
					yield break; // stop initial load.
				}
			}


			LoadingText.enabled = false;
			ProgressBar.gameObject.SetActive(false);
			MonoBehaviourUtil.SafeStopCoroutine(this, ref this.splashImageCoroutine);
			
			// The cycling may have been stopped during a fade-out. If so, this waits for it to
			// finish, moves to the next image and fades it back in.
			if (!Logo.IsOn)
			{
				yield return new WaitUntil(() => skipIntroScreen || Logo.IsLerpComplete);
				SplashImageIndex = (SplashImageIndex + 1) % SplashImages.Length;
				Logo.Graphic.texture = SplashImages[SplashImageIndex];
				Logo.IsOn = true;
			}
			yield return new WaitUntil(() => skipIntroScreen || Logo.IsLerpComplete);

			// GlobalSingleton with AudioData component must be initialized before any sound is played, ifl/f they should be able to.
			AudioData audioData = GlobalSingleton<AudioData>.GetOrCreateInstance();

			// docblock 87551cf3-734f-4eef-8ab4-1c5c29c35eba If the asset bundle exists, load the PostDownloadInitialLoad scene (for scene specific setup)
			string postDownloadInitialLoadScenePath = GlobalSingleton<AssetBundleLoader>.Instance.GetSceneAssetPathForScene (PostDownloadInitialLoad);

			if (XDebug.Verify(!string.IsNullOrEmpty(postDownloadInitialLoadScenePath)))
			{
				// Holding activation stops the async load at 0.9 progress. Activation is then
				// allowed and awaited, so the scene is active before ApplicationInitialize runs.
				AsyncOperation postDownloadInitialLoadOperation = SceneManager.LoadSceneAsync (postDownloadInitialLoadScenePath, LoadSceneMode.Additive);

				postDownloadInitialLoadOperation.allowSceneActivation = false;

				yield return new WaitUntil (() => postDownloadInitialLoadOperation.progress >= 0.9f);

				postDownloadInitialLoadOperation.allowSceneActivation = true;

				yield return new WaitUntil (() => postDownloadInitialLoadOperation.isDone);
			}
			ClientController.ApplicationInitialize();

			// get next scene path, swap in correct shader setup, launch the game!
			string nextScenePath = GlobalSingleton<AssetBundleLoader>.Instance.GetSceneAssetPathForScene (NextScene);

			if (XDebug.Verify(!string.IsNullOrEmpty(nextScenePath)))
			{
				// A single-mode load replaces the loaded scenes, which destroys this controller
				// and triggers OnDestroy.
				AsyncOperation loadSceneOperation = SceneManager.LoadSceneAsync (nextScenePath);

				// Wait for Shaders and stuff to load so nothing hitches later on
				loadSceneOperation.allowSceneActivation = false;

				yield return new WaitUntil (() => loadSceneOperation.progress >= 0.9f);

				// Delay to show the splash screen for at least N seconds
				yield return new WaitUntil (() => skipIntroScreen || Time.time - startTime > SplashMinDelaySec);

				// Stopped before the final fade-out so the coroutine cannot turn the logo back on.
				MonoBehaviourUtil.SafeStopCoroutine (this, ref this.splashImageCoroutine);

				Logo.IsOn = false;

				yield return new WaitUntil (() => Logo.IsLerpComplete);
				loadSceneOperation.allowSceneActivation = true;
			}
		}

		/// <summary>
		/// The caller passes text that is already localized, so the button's own localization is
		/// turned off to keep the text unchanged.
		/// </summary>
		private void SetupErrorButton(ProxyButton button, string localizedText, Action clickAction)
		{
			MonoBehaviourUtil.SetGameObjectActive (button, true);
			button.LocalizeText = false;
			button.Text = localizedText;
			button.SetButtonClickHandler (new UnityEngine.Events.UnityAction (clickAction));

			//docblock 43330ac5-cf23-4633-8e42-700f186f9d53 No sound
			// Remove sounds from error dialog buttons
			button.Instance.PressSound = null;
			button.Instance.ReleaseSound = null;
			button.Instance.HoverSound = null;
		}

		private void DoRetry()
		{
			SceneManager.LoadScene("InitialLoad");
		}

		private void OnDestroy()
		{
			// Restores the sleep behaviour that Start overrode.
			Screen.sleepTimeout = SleepTimeout.SystemSetting;
		}

		public void Update()
		{
			// Uses OR so a single key press stays recorded across later frames.
			skipIntroScreen |= Input.anyKeyDown;
		}

		/// <summary>
		/// Reads a "width,height" preference. Fullscreen is applied only when the size matches one
		/// of Screen.resolutions; otherwise nothing changes. Windowed sizes are raised to at least
		/// 640 and widened to at least 4:3. For example, "800,480" becomes 800x640, then 853x640.
		/// </summary>
		private void setResolution()
		{
			string res = PlayerPrefs.GetString("Resolution");
			int fullScreen = PlayerPrefs.GetInt("FullScreen");

			if (!string.IsNullOrEmpty (res))
			{
				string[] parts = res.Split(',');

				if (parts != null && parts.Length == 2)
				{
					int w = 640;
					int h = 640;

					if (!int.TryParse(parts[0], out w) || !int.TryParse(parts[1], out h))
					{
						return;
					}

					// Any stored value other than 1, including a missing key that reads as 0,
					// takes the windowed path.
					if (fullScreen == 1)
					{
						Resolution[] possRes = Screen.resolutions;

						foreach (Resolution re in possRes)
						{
							if (re.width == w && re.height == h)
							{
								Screen.SetResolution(w, h, true);
								return;
							}
						}
					}
					else
					{
						w = Mathf.Max(w, 640);
						h = Mathf.Max(h, 640);

						if ((float)w / h < 4f/3f)
						{
							w = (int)(h * (4f/3f));
						}

						Screen.SetResolution (w, h, false);
					}
				}
			}
		}
	} // end InitialLoadController
}
