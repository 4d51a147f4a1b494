using UnityEngine;

namespace BrisaTec.Ccg {
	/// <summary>
	/// Stands in a layout for an instance of Prefab: the instance is made as a child of the proxy
	/// when the proxy is enabled or Instance is first used, and InitializeInstance then hands it
	/// its settings.
	/// </summary>
	public abstract class ProxyPrefabBase<T> : MonoBehaviour, IProxyPrefab where T : Component {
		public GameObject Prefab;

		T instance;
		bool creating;

		/// <summary>
		/// Null when no prefab is set.
		/// </summary>
		public T Instance {
			get {
				if (instance == null)
					CreateProxyInstance();
				return instance;
			}
		}

		public bool IsInstantiated {
			get { return instance != null; }
		}

		protected virtual void OnEnable() {
			if (!IsInstantiated)
				CreateProxyInstance();
		}

		public virtual void RefreshProxyInstance() {
			DestroyInstance();
			CreateProxyInstance();
		}

		public void EnsureProxyInstance() {
			if (!IsInstantiated)
				CreateProxyInstance();
		}

		protected void CreateProxyInstance() {
			if (creating || instance != null || Prefab == null)
				return;
			creating = true;
			GameObject proxyInstance = Instantiate(Prefab, transform, false);
			proxyInstance.name = Prefab.name;
			// A UI instance fills the proxy's rect.
			RectTransform rt = proxyInstance.transform as RectTransform;
			if (rt != null) {
				rt.anchorMin = Vector2.zero;
				rt.anchorMax = Vector2.one;
				rt.offsetMin = Vector2.zero;
				rt.offsetMax = Vector2.zero;
			}
			InitializeInstance(proxyInstance);
			creating = false;
		}

		protected virtual void InitializeInstance(GameObject proxyInstance) {
			instance = proxyInstance.GetComponent<T>();
			if (instance == null)
				instance = proxyInstance.GetComponentInChildren<T>(true);
		}

		protected void DestroyInstance() {
			if (instance == null)
				return;
			GameObject old = instance.gameObject;
			instance = null;
			if (Application.isPlaying)
				Destroy(old);
			else
				DestroyImmediate(old);
		}
	}

	public interface IProxyPrefab {
		bool IsInstantiated { get; }
		void EnsureProxyInstance();
	}

	public static class ProxyPrefabExtensions {
		/// <summary>
		/// Makes the instances of every proxy below, inactive ones included, then looks for T.
		/// </summary>
		public static T GetComponentInChildrenCreateProxies<T>(this GameObject gameObject) where T : Component {
			CreateProxies(gameObject);
			return gameObject.GetComponentInChildren<T>(true);
		}

		public static T GetComponentInChildrenCreateProxies<T>(this Component component) where T : Component {
			return component.gameObject.GetComponentInChildrenCreateProxies<T>();
		}

		public static T[] GetComponentsInChildrenCreateProxies<T>(this GameObject gameObject) where T : Component {
			CreateProxies(gameObject);
			return gameObject.GetComponentsInChildren<T>(true);
		}

		public static T[] GetComponentsInChildrenCreateProxies<T>(this Component component) where T : Component {
			return component.gameObject.GetComponentsInChildrenCreateProxies<T>();
		}

		static void CreateProxies(GameObject gameObject) {
			// Instances can hold proxies of their own, so search again while new instances appear.
			bool created = true;
			while (created) {
				created = false;
				foreach (MonoBehaviour behaviour in gameObject.GetComponentsInChildren<MonoBehaviour>(true)) {
					var proxy = behaviour as IProxyPrefab;
					if (proxy == null || proxy.IsInstantiated)
						continue;
					proxy.EnsureProxyInstance();
					created |= proxy.IsInstantiated;
				}
			}
		}
	}
}
