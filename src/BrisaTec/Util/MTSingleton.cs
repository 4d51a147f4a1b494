using System;

namespace BrisaTec.Util
{
	/// <summary>
	/// Thread-safe singleton for plain objects such as the databases. The first use of Instance (or
	/// Instantiate) creates a T and keeps what its ISingleton.Init returns; other threads wait for
	/// that. While Init runs, a loader may publish the object it is building with
	/// setPendingInstance, so that lookups made during its post-processing reach it.
	/// </summary>
	/// <typeparam name="T">An object derived via the CRG pattern</typeparam>
	public class MTSingleton<T> where T : class, ISingleton
	{
		private static readonly object sync = new object();
		private static volatile T instance;
		private static T pendingInstance;

		public static T Instance
		{
			get
			{
				T obj = instance;
				if (obj != null)
				{
					return obj;
				}
				return Instantiate();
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
		/// Creates and initializes the instance unless it exists; returns it.
		/// </summary>
		public static T Instantiate()
		{
			lock (sync)
			{
				if (instance != null)
				{
					return instance;
				}
				// Init of this same thread is running: hand out what it has published.
				if (pendingInstance != null)
				{
					return pendingInstance;
				}

				T obj = (T)Activator.CreateInstance(typeof(T), true);
				T result = obj.Init() as T;
				if (!XDebug.Verify(result != null, "{0}.Init() failed", typeof(T).Name))
				{
					pendingInstance = null;
					return null;
				}
				instance = result;
				pendingInstance = null;
				return instance;
			}
		}

		public static void setPendingInstance(T obj)
		{
			lock (sync)
			{
				pendingInstance = obj;
			}
		}
	}
}
