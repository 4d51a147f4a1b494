/*
 * Loads Unity asset bundles from the streaming assets folder, with an optional second folder, and
 * indexes their assets so callers can fetch them by short name. A single coroutine started by
 * UpdateAndLoadAssetBundlesAsync loads the manifest bundle first, then each bundle it lists
 * outside "dynamic/", passing each one to addAssetsToDictionaries. That method maps assets under
 * the configured directories to their bundle, and scene file names to scene paths. Load and
 * LoadAssetWithSubAssets refuse to work until State is Ready. CompletionPercent combines the
 * number of finished bundles with the progress of the current one, and Reset returns State to
 * NotLoaded so a later call reloads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.Networking;

namespace BrisaTec.Ccg
{
	public class AssetBundleLoader : GlobalSingleton<AssetBundleLoader>
	{
		/// <summary>
		/// Set by the load coroutine: NotLoaded, then Loading, then Ready, or Error on the first
		/// failure; Reset returns it to NotLoaded.
		/// </summary>
		public enum EState
		{
			NotLoaded,
			Loading,
			Ready,
			Error
		}

		/// <summary>
		/// Where a short resource name lives: the bundle that holds it and the full asset path
		/// inside that bundle.
		/// </summary>
		public struct BundledResourceLocator
		{
			public AssetBundle assetBundle;

			public string assetName;
		}

		/// <summary>
		/// assetBundle may be null, so readers check it before use.
		/// </summary>
		private struct LoadedAssetBundle
		{
			public AssetBundle assetBundle;
		}

		public const string ManifestAssetBundleName = "AssetBundles";

		/// <summary>
		/// Only assets whose path starts with one of these prefixes, in any case, are indexed,
		/// under the rest of the path without its extension.
		/// </summary>
		private static readonly string[] resourceBundleDirectories = new string[2]
		{
			"assets/resourcebundles/",
			"assets/audio/moona/data/msound/"
		};

		/// <summary>
		/// Second root folder, tried only when loading from the streaming assets path fails.
		/// </summary>
		public string StreamingAssetPathFallback;

		private bool initialized;

		private string streamingAssetPath;

		private AssetBundleManifest assetBundleManifest;

		/// <summary>
		/// Keys ignore case, so "Cards/Fire" and "cards/fire" find the same asset.
		/// </summary>
		private Dictionary<string, BundledResourceLocator> bundledResourceDictionary = new Dictionary<string, BundledResourceLocator>(StringComparer.OrdinalIgnoreCase);

		private Dictionary<string, LoadedAssetBundle> loadedAssetBundles = new Dictionary<string, LoadedAssetBundle>();

		/// <summary>
		/// Keyed by scene file name without extension; Dictionary.Add throws if two indexed scenes
		/// share that name.
		/// </summary>
		private Dictionary<string, string> sceneAssetLookup = new Dictionary<string, string>();

		/// <summary>
		/// When true, bundles load through LoadFromFile and the web request path is skipped.
		/// </summary>
		private bool synchronousLoad;

		private int numLoadedBundles;

		/// <summary>
		/// Starts at 1 so the progress division has a nonzero divisor before the manifest gives the
		/// real count.
		/// </summary>
		private int numBundlesToLoad = 1;

		/// <summary>
		/// Non-null while the load coroutine runs; the coroutine clears it at its end, whether it
		/// succeeds or fails.
		/// </summary>
		private Coroutine DoUpdateAndLoadAssetBundlesAsyncCoroutine;

		public EState State { get; private set; }

		public float CompletionPercent { get; private set; }

		public float BundleCompletionPercent { get; private set; }

		public bool IsDownloading { get; private set; }

		public XResultError Error { get; private set; }

		public bool UseAssetBundles => true;

		/// <summary>
		/// Initialize runs only when the base Awake returns true.
		/// </summary>
		public override bool Awake()
		{
			if (!base.Awake())
			{
				return false;
			}
			Initialize();
			return true;
		}

		/// <summary>
		/// Safe to call repeatedly, since only the first call caches the streaming assets path; the
		/// coroutine also calls it in case Awake has not run yet.
		/// </summary>
		public void Initialize()
		{
			if (!initialized)
			{
				initialized = true;
				streamingAssetPath = Application.streamingAssetsPath;
			}
		}

		public bool IsValidBundledAsset(string assetName)
		{
			if (UseAssetBundles)
			{
				return true;
			}
			return bundledResourceDictionary.ContainsKey(assetName);
		}

		/// <summary>
		/// Loaded bundles and their indexes are kept, so the next load re-indexes them and skips
		/// loading them again.
		/// </summary>
		public void Reset()
		{
			MonoBehaviourUtil.SafeStopCoroutine(this, ref DoUpdateAndLoadAssetBundlesAsyncCoroutine);
			State = EState.NotLoaded;
			Error = null;
		}

		/// <summary>
		/// Does nothing while a load is already running.
		/// </summary>
		public void UpdateAndLoadAssetBundlesAsync()
		{
			if (DoUpdateAndLoadAssetBundlesAsyncCoroutine == null)
			{
				MonoBehaviourUtil.SafeStartCoroutine(this, ref DoUpdateAndLoadAssetBundlesAsyncCoroutine, DoUpdateAndLoadAssetBundlesAsync());
			}
		}

		private IEnumerator DoUpdateAndLoadAssetBundlesAsync()
		{
			Initialize();
			if (State == EState.NotLoaded)
			{
				State = EState.Loading;
				// The indexes are rebuilt from bundles that are already loaded, because a load
				// after Reset must see them too.
				bundledResourceDictionary.Clear();
				sceneAssetLookup.Clear();
				foreach (LoadedAssetBundle registeredBundle in loadedAssetBundles.Values)
				{
					if (registeredBundle.assetBundle != null)
					{
						addAssetsToDictionaries(registeredBundle.assetBundle);
					}
				}
				if (UseAssetBundles)
				{
					// Starts as an error so that a callback that never runs still counts as a
					// failure.
					XResult<AssetBundle> manifestLoadResult = XResult<AssetBundle>.FromError("InternalError");
					yield return loadAssetBundleAsync("AssetBundles", null, delegate(XResult<AssetBundle> result)
					{
						manifestLoadResult = result;
					});
					if (manifestLoadResult.Success)
					{
						assetBundleManifest = manifestLoadResult.Result.LoadAsset<AssetBundleManifest>("assetbundlemanifest");
						// Unloading with false frees the bundle but keeps the manifest object that
						// was just loaded from it.
						manifestLoadResult.Result.Unload(unloadAllLoadedObjects: false);
						string[] allAssetBundles = assetBundleManifest.GetAllAssetBundles();
						List<string> list = new List<string>();
						string[] array = allAssetBundles;
						foreach (string text in array)
						{
							// Bundles under "dynamic/" are left out of both the startup load and
							// the progress count.
							if (!text.StartsWith("dynamic/"))
							{
								list.Add(text);
							}
						}
						numLoadedBundles = 0;
						numBundlesToLoad = list.Count;
						IEnumerator<string> enumerator = list.GetEnumerator();
						while (enumerator.MoveNext())
						{
							string current = enumerator.Current;
							// Bundles kept from an earlier load count as done without being
							// reloaded.
							if (loadedAssetBundles.ContainsKey(current))
							{
								numLoadedBundles++;
								continue;
							}
							XResult result = XResult.FromError("InternalError");
							yield return LoadAssetBundleAsync(current, delegate(XResult r)
							{
								result = r;
							});
							// The first failure stops the loop, and the check after it leaves
							// State at Error.
							if (result.IsFaulted)
							{
								Error = result.Error;
								State = EState.Error;
								break;
							}
							// The count is raised only after this line. Example: with 3 of 10
							// already done and the current bundle at 1, the progress is (3+1)/10 =
							// 0.4.
							CompletionPercent = Mathf.Clamp01((float)(numLoadedBundles + BundleCompletionPercent) / (float)numBundlesToLoad);
							numLoadedBundles++;
						}
					}
					else
					{
						State = EState.Error;
						Error = manifestLoadResult.Error;
					}
				}
				// Only a load still in Loading becomes Ready, so Error stays. The counters reset
				// so later single loads report against a count of 1.
				if (State == EState.Loading)
				{
					State = EState.Ready;
					numLoadedBundles = 0;
					numBundlesToLoad = 1;
					CompletionPercent = 1f;
				}
			}
			DoUpdateAndLoadAssetBundlesAsyncCoroutine = null;
		}

		/// <summary>
		/// Precondition: the manifest is loaded, because its hash for the bundle is needed. If the
		/// name is already loaded, the method stops without calling resultFxn.
		/// </summary>
		public IEnumerator LoadAssetBundleAsync(string assetBundleName, Action<XResult> resultFxn = null)
		{
			if (!XDebug.Verify(!loadedAssetBundles.ContainsKey(assetBundleName)))
			{
				yield break;
			}
			XResult result = XResult.FromError("InternalError");
			if (UseAssetBundles)
			{
				XResult<AssetBundle> loadResult = XResult<AssetBundle>.FromError("InternalError");
				Hash128 assetBundleHash = assetBundleManifest.GetAssetBundleHash(assetBundleName);
				yield return loadAssetBundleAsync(assetBundleName, assetBundleHash, delegate(XResult<AssetBundle> r)
				{
					loadResult = r;
				});
				if (loadResult.Success)
				{
					LoadedAssetBundle value = default(LoadedAssetBundle);
					value.assetBundle = loadResult.Result;
					LoadedAssetBundle value2 = value;
					loadedAssetBundles.Add(assetBundleName, value2);
					addAssetsToDictionaries(loadResult.Result);
					result = XResult.SuccessInstance;
				}
				else
				{
					result = XResult.FromError(loadResult.Error);
				}
			}
			else
			{
				loadedAssetBundles.Add(assetBundleName, default(LoadedAssetBundle));
				result = XResult.SuccessInstance;
			}
			resultFxn?.Invoke(result);
		}

		/// <summary>
		/// Removes every short-name and scene entry that points at the bundle, then unloads with
		/// true, which also destroys objects already loaded from it. An unknown name only logs a
		/// warning.
		/// </summary>
		public void UnloadAssetBundle(string assetBundleName)
		{
			if (!loadedAssetBundles.TryGetValue(assetBundleName, out var value))
			{
				XDebug.LogWarning("UnloadAssetBundle - Failed to find asset bundle " + assetBundleName + ".");
				return;
			}
			if (value.assetBundle != null)
			{
				List<string> list = new List<string>();
				foreach (KeyValuePair<string, BundledResourceLocator> item in bundledResourceDictionary)
				{
					if (item.Value.assetBundle == value.assetBundle)
					{
						list.Add(item.Key);
					}
				}
				bundledResourceDictionary.RemoveAll(list);
				if (value.assetBundle.isStreamedSceneAssetBundle)
				{
					foreach (string scenePath in value.assetBundle.GetAllScenePaths())
					{
						sceneAssetLookup.Remove(Path.GetFileNameWithoutExtension(scenePath));
					}
				}
				value.assetBundle.Unload(unloadAllLoadedObjects: true);
			}
			loadedAssetBundles.Remove(assetBundleName);
		}

		/// <summary>
		/// Requires State Ready and a non-empty name. Example:
		/// "assets/resourcebundles/cards/fire.png" is indexed as "cards/fire", so
		/// Load&lt;Texture2D&gt;("Cards/Fire") loads it.
		/// </summary>
		public T Load<T>(string name) where T : UnityEngine.Object
		{
			if (!XDebug.Verify(State == EState.Ready))
			{
				return null;
			}
			if (!XDebug.Verify(!string.IsNullOrEmpty(name)))
			{
				return null;
			}
			if (!bundledResourceDictionary.TryGetValue(name, out var value))
			{
				XDebug.LogError("Asset missing from resource bundles: {0} ({1})", name, typeof(T).Name);
				return null;
			}
			if (UseAssetBundles)
			{
				return value.assetBundle.LoadAsset<T>(value.assetName);
			}
			return null;
		}

		/// <summary>
		/// Same lookup as Load, but an empty or null name is not checked first.
		/// </summary>
		public UnityEngine.Object[] LoadAssetWithSubAssets(string name)
		{
			if (!XDebug.Verify(State == EState.Ready))
			{
				return null;
			}
			if (!bundledResourceDictionary.TryGetValue(name, out var value))
			{
				XDebug.LogError("Asset with subassets missing from resource bundles: {0}", name);
				return null;
			}
			if (UseAssetBundles)
			{
				return value.assetBundle.LoadAssetWithSubAssets(value.assetName);
			}
			return null;
		}

		/// <summary>
		/// Returns null when no indexed scene has that name.
		/// </summary>
		public string GetSceneAssetPathForScene(string sceneName)
		{
			if (UseAssetBundles)
			{
				sceneAssetLookup.TryGetValue(sceneName, out var value);
				return value;
			}
			return sceneName;
		}

		/// <summary>
		/// When two assets share a short name, the first one indexed wins; later ones only log a
		/// warning.
		/// </summary>
		private void addAssetsToDictionaries(AssetBundle assetBundle)
		{
			foreach (string item in assetBundle.GetAllAssetNames())
			{
				string bundledResourceName = getBundledResourceName(item);
				if (bundledResourceName == null)
				{
					continue;
				}
				if (!bundledResourceDictionary.ContainsKey(bundledResourceName))
				{
					BundledResourceLocator value = default(BundledResourceLocator);
					value.assetBundle = assetBundle;
					value.assetName = item;
					bundledResourceDictionary.Add(bundledResourceName, value);
					continue;
				}
				BundledResourceLocator bundledResourceLocator = bundledResourceDictionary[bundledResourceName];
				XDebug.LogWarning("Asset '{0}' in asset bundle {1} conflicts with {2} in asset bundle {3}.", item, assetBundle.name, bundledResourceLocator.assetName, bundledResourceLocator.assetBundle.name);
			}
			if (assetBundle.isStreamedSceneAssetBundle)
			{
				string[] allScenePaths = assetBundle.GetAllScenePaths();
				foreach (string text in allScenePaths)
				{
					sceneAssetLookup.Add(Path.GetFileNameWithoutExtension(text), text);
				}
			}
		}

		/// <summary>
		/// Example: "assets/audio/moona/data/msound/hit.bank" matches the second prefix and yields
		/// "hit". With no dot, the name runs to the end of the path; with no matching prefix, it
		/// returns null.
		/// </summary>
		private static string getBundledResourceName(string assetName)
		{
			string[] array = resourceBundleDirectories;
			foreach (string text in array)
			{
				if (assetName.IndexOf(text, StringComparison.InvariantCultureIgnoreCase) == 0)
				{
					int num = assetName.LastIndexOf(".");
					if (num == -1)
					{
						num = assetName.Length;
					}
					int startIndex = text.Length;
					return assetName.Substring(startIndex, num - startIndex);
				}
			}
			return null;
		}

		/// <summary>
		/// The fallback path is computed whenever it is set, so the warning can name both paths.
		/// </summary>
		private IEnumerator loadAssetBundleAsync(string name, Hash128? hash, Action<XResult<AssetBundle>> resultFxn)
		{
			XResult<AssetBundle> assetBundle = XResult<AssetBundle>.FromError("InternalError");
			Action<XResult<AssetBundle>> saveResultFxn = delegate(XResult<AssetBundle> result)
			{
				assetBundle = result;
			};
			string path = Path.Combine(streamingAssetPath, name);
			yield return loadAssetBundleAsyncImpl(path, hash, saveResultFxn);
			string fallbackPath = null;
			if (StreamingAssetPathFallback != null)
			{
				fallbackPath = Path.Combine(StreamingAssetPathFallback, name);
				if (assetBundle.IsFaulted)
				{
					yield return loadAssetBundleAsyncImpl(fallbackPath, hash, saveResultFxn);
				}
			}
			if (assetBundle.IsFaulted)
			{
				XDebug.LogWarning($"AssetBundleLoader failed to load: {path} and {fallbackPath}: {assetBundle.Error}");
			}
			resultFxn?.Invoke(assetBundle);
		}

		private IEnumerator loadAssetBundleAsyncImpl(string path, Hash128? hash, Action<XResult<AssetBundle>> resultFxn)
		{
			AssetBundle assetBundle = null;
			XResultError xResultError = null;
			if (Application.platform != RuntimePlatform.WebGLPlayer && (path.Contains("file://") || path.Contains("jar:file//") || !path.Contains("://")))
			{
				if (synchronousLoad)
				{
					assetBundle = AssetBundle.LoadFromFile(path);
				}
				else
				{
					AssetBundleCreateRequest fileRequest = AssetBundle.LoadFromFileAsync(path);
					while (!fileRequest.isDone)
					{
						BundleCompletionPercent = Mathf.Clamp01(fileRequest.progress);
						CompletionPercent = Mathf.Clamp01((float)(numLoadedBundles + BundleCompletionPercent) / (float)numBundlesToLoad);
						yield return new WaitForSeconds(0.02f);
					}
					yield return fileRequest;
					BundleCompletionPercent = 1f;
					CompletionPercent = Mathf.Clamp01((float)(numLoadedBundles + BundleCompletionPercent) / (float)numBundlesToLoad);
					assetBundle = fileRequest.assetBundle;
				}
			}
			// A failed file load falls through to a web request, unless synchronous mode is on.
			if (assetBundle == null && !synchronousLoad)
			{
				// Passing the manifest hash lets Unity cache the download by version; a crc of 0
				// skips the CRC check.
				UnityWebRequest webRequest = ((!hash.HasValue) ? UnityWebRequestAssetBundle.GetAssetBundle(path) : UnityWebRequestAssetBundle.GetAssetBundle(path, hash.Value, 0u));
				using (webRequest)
				{
					UnityWebRequestAsyncOperation asyncWebRequest = SafeSendWebRequest(webRequest);
					if (asyncWebRequest != null)
					{
						while (!webRequest.isDone)
						{
							BundleCompletionPercent = Mathf.Clamp01(webRequest.downloadProgress);
							CompletionPercent = (float)(numLoadedBundles + BundleCompletionPercent) / (float)numBundlesToLoad;
							CompletionPercent = Mathf.Clamp01(CompletionPercent);
							// True only while a download is partly done, not before bytes arrive
							// or after it finishes.
							IsDownloading = webRequest.downloadProgress > 0f && webRequest.downloadProgress < 1f;
							yield return new WaitForSeconds(0.02f);
						}
						yield return asyncWebRequest;
						BundleCompletionPercent = 1f;
						CompletionPercent = (float)(numLoadedBundles + BundleCompletionPercent) / (float)numBundlesToLoad;
						CompletionPercent = Mathf.Clamp01(CompletionPercent);
						IsDownloading = false;
						if (webRequest.isNetworkError)
						{
							xResultError = new XResultError("NetworkError");
						}
						else if (webRequest.isHttpError)
						{
							xResultError = new XResultErrorHttp((int)webRequest.responseCode);
						}
						else
						{
							assetBundle = DownloadHandlerAssetBundle.GetContent(webRequest);
						}
					}
				}
				// If the first request gave no bundle, one more identical request is sent, this
				// time without progress reporting.
				if (assetBundle == null)
				{
					webRequest = ((!hash.HasValue) ? UnityWebRequestAssetBundle.GetAssetBundle(path) : UnityWebRequestAssetBundle.GetAssetBundle(path, hash.Value, 0u));
					using (webRequest)
					{
						UnityWebRequestAsyncOperation asyncWebRequest = SafeSendWebRequest(webRequest);
						if (asyncWebRequest != null)
						{
							yield return asyncWebRequest;
							if (webRequest.isNetworkError)
							{
								xResultError = new XResultError("NetworkError");
							}
							else if (webRequest.isHttpError)
							{
								xResultError = new XResultErrorHttp((int)webRequest.responseCode);
							}
							else
							{
								assetBundle = DownloadHandlerAssetBundle.GetContent(webRequest);
							}
						}
					}
				}
			}
			// Makes sure a missing bundle always comes with an error, even when no request
			// reported one.
			if (xResultError == null && assetBundle == null)
			{
				xResultError = new XResultError("Failed to load " + path);
			}
			XResult<AssetBundle> obj = ((xResultError == null) ? XResult.FromResult(assetBundle) : XResult<AssetBundle>.FromError(xResultError));
			resultFxn?.Invoke(obj);
		}

		/// <summary>
		/// Returns null if the request is null or SendWebRequest throws; callers then skip waiting
		/// and report a failure.
		/// </summary>
		private static UnityWebRequestAsyncOperation SafeSendWebRequest(UnityWebRequest webRequest)
		{
			UnityWebRequestAsyncOperation result = null;
			try
			{
				if (webRequest != null)
				{
					result = webRequest.SendWebRequest();
				}
				return result;
			}
			catch (Exception ex)
			{
				XDebug.LogWarning("webRequest.SendWebRequest threw {0}", ex);
				return result;
			}
		}
	}
}
