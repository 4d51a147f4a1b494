using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BrisaTec.Util
{
	/// <summary>
	/// A convenience class for objects which need a Singleton, but especially those which need to be physical objects in the world.
	/// 
	/// Derive from this class, passing your class in as the generic parameter using CRG (CuriouslyRecurringGSingleton = GlobalSingleton)
	///		public class Foo<Foo>...
	/// 
	/// Optionally implement a public class GetCreationParams() method providing your own CreationParams
	///		public static CreationParams GetCreationParams() puremethod
	///		{
	///			CreationParams oInfo = new CreationParams();
	///			oInfo...
	///			return oInfo;
	///		}
	/// 
	/// Optionally provide an Awake() for your own initialization, return false if not initialized properly *before calling base.Awake*
	///		public virtual bool Awake() if(!GlobalSingleton::Awake()) return false;
	/// </summary>
	/// <typeparam name="T">An object derived via the CRG pattern</typeparam>
	public class GlobalSingleton<T> : MonoBehaviour where T : GlobalSingleton<T>
	{
		public class CreationParams
		{
			public bool AutoInstantiate;
			public T DefaultPrefab; // If AutoInstantiate, provide a default prefab
		}

		private string previousSceneName;
		private static CreationParams creationParams;
		private static T instance;

		/// <summary>
		/// Returns null, without creating anything, unless the creation params ask for
		/// auto-instantiation.
		/// </summary>
		public static T Instance
		{
			get
			{
				if (instance != null)
				{
					return instance;
				}

				cacheCreationParams();
				return creationParams.AutoInstantiate ? GetOrCreateInstance() : null;
			}
		}

		// Method to check if the object instance is created
		public static bool IsInstantiated
		{
			get
			{
				return instance != null;
			}
		}

		// Method to provide a specific MonoBehavior to use (will Destroy() itself immediately if this singleton is already instantiated)
		public static T GetOrCreateInstance()
		{
			if (instance != null)
			{
				return instance;
			}

			cacheCreationParams();

			// Create a new instance of the GlobalSingleton object
			if (creationParams.DefaultPrefab != null)
			{
				var newObj = Instantiate(creationParams.DefaultPrefab);
				if (!XDebug.Verify(newObj != null))
				{
					return null; // Probably ran out of memory, or something
				}

				if (newObj != null && newObj.gameObject.activeSelf == false)
				{
					newObj.gameObject.SetActive(true);
				}
			}
			else
			{
				GameObject newObj = new GameObject
				{
					name = typeof(T).Name
				};

				// Use our specific implementation if one is requested
				newObj.AddComponent<T>();
			}

			// instance is set by Awake, which Unity runs during Instantiate or AddComponent, so it
			// is filled by this point.
			return instance;
		}

		private static void cacheCreationParams()
		{
			if (creationParams != null)
			{
				return;
			}

			creationParams = new CreationParams();

			// Looks up a public static GetCreationParams on T by reflection. Missing, or returning
			// null, leaves the default params, which never auto-instantiate.
			MethodInfo info = typeof(T).GetMethod("GetCreationParams");
			if (info == null)
			{
				return;
			}

			CreationParams newParams = info.Invoke(null, null) as CreationParams;
			if (!XDebug.Verify(newParams != null))
			{
				return;
			}
			creationParams = newParams;
		}

		// Override-able method to allow a child class to use its own implementation of Awake(oConfirmingGuard), but use base.Awake() as a safety
		//	base.Awake() returns false if you must back out your own Awake() implementation early
		public virtual bool Awake()
		{
			// The first awake object becomes the instance; any later copy is destroyed and returns
			// false so derived Awake code can stop.
			if (instance == null || instance.gameObject == null)
			{
				//Our variable has lost track of our Instantiated Singleton during a Scene change, so we
				// need to cache off our instantiated singleton instance again
				instance = (T)this;

				//If this instance is totally new, then the instance is still null and we need to populate
				// the Singleton instance. In either case, we drop through and update the variable
				if (Application.isPlaying)
				{
					// Unity only keeps root objects across loads, hence the warning for a parent.
					DontDestroyOnLoad(this.gameObject);

					if (this.gameObject.transform.parent != null)
					{
						XDebug.LogWarning("GlobalSingleton objects must be root level. {0}", gameObject.name);
					}
				}

				SceneManager.sceneUnloaded += OnSceneUnloaded;
				SceneManager.activeSceneChanged += OnActiveSceneChanged;

				return true;
			}

			if (Application.isEditor)
			{
				DestroyImmediate(this.gameObject);
				return false;
			}

			Destroy(this.gameObject);
			return false;
		}

		public virtual void OnDestroy()
		{
			SceneManager.sceneUnloaded -= OnSceneUnloaded;
			SceneManager.activeSceneChanged -= OnActiveSceneChanged;
			if (instance == this)
			{
				instance = null; // important to reset in OnDestroy() in the case of DestroyImmediate() being called
			}
		}

		#region MonoBehavior - Delegates
		private void OnSceneUnloaded(Scene prevScene)
		{
			previousSceneName = prevScene.name;
		}

		private void OnActiveSceneChanged(Scene prevScene, Scene newScene)
		{
			if (prevScene.IsValid())
			{
				previousSceneName = prevScene.name;
			}
			// Only the live instance may destroy itself; derived classes choose through
			// DestroyAfterSceneChange.
			if (instance == this && DestroyAfterSceneChange(previousSceneName, newScene))
			{
				previousSceneName = null;
				instance = null;
				Destroy(this.gameObject);
			}
		}
		#endregion  // MonoBehavior - Delegates

		#region MonoBehavior - Interface
		/// <summary>
		/// This method is called after a new scene is loaded so the singleton can
		/// determine whether some data specific to the scene needs to be re-loaded.
		/// </summary>
		/// <param name="prevSceneName"></param>
		/// <param name="newScene"></param>
		protected virtual bool DestroyAfterSceneChange(string prevSceneName, Scene newScene)
		{
			return false;
		}
		#endregion  // MonoBehavior - Interface
	}
}
