using UnityEngine;

namespace BrisaTec.Util
{
	/// <summary>
	/// Singleton for an object that lives in one scene: the first one awake becomes the Instance
	/// and it goes with its scene (unlike GlobalSingleton, it is not kept across loads). Instance is
	/// null while no such object is awake; nothing is created on demand.
	///
	/// Derive with the CRG pattern (public class Foo : SceneSingleton&lt;Foo&gt;), and override Awake
	/// and OnDestroy calling the base ones (Awake returns false on a duplicate, which is destroyed).
	/// </summary>
	/// <typeparam name="T">An object derived via the CRG pattern</typeparam>
	public class SceneSingleton<T> : MonoBehaviour where T : SceneSingleton<T>
	{
		private static T instance;

		public static T Instance
		{
			get
			{
				return instance;
			}
		}

		public static bool IsInstantiated
		{
			get
			{
				return instance != null;
			}
		}

		/// <summary>
		/// Makes obj the instance (for one created in code, whose Awake may not have run yet).
		/// </summary>
		protected static void SetInstance(T obj)
		{
			instance = obj;
		}

		public virtual bool Awake()
		{
			if (instance == null || instance == this)
			{
				instance = (T)this;
				return true;
			}

			XDebug.LogWarning("SceneSingleton {0} already exists. Destroying {1}", typeof(T).Name, gameObject.name);
			Destroy(this.gameObject);
			return false;
		}

		public virtual void OnDestroy()
		{
			if (instance == this)
			{
				instance = null;
			}
		}
	}
}
