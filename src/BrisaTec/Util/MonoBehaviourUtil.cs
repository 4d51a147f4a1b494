using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace BrisaTec.Util
{
	/// <summary>
	/// Null-safe helpers for components, game objects and coroutines. Coroutines are only started on
	/// an owner that is alive and active (Unity refuses them otherwise); the ref slots passed in
	/// hold the running coroutine and are cleared when it is stopped.
	/// </summary>
	public static class MonoBehaviourUtil
	{
		public static void SetGameObjectActive(this Component component, bool active)
		{
			if (component != null)
			{
				SetGameObjectActive(component.gameObject, active);
			}
		}

		public static void SetGameObjectActive(this GameObject gameObject, bool active)
		{
			if (gameObject != null && gameObject.activeSelf != active)
			{
				gameObject.SetActive(active);
			}
		}

		private static bool canRunCoroutines(MonoBehaviour owner)
		{
			return owner != null && owner.gameObject.activeInHierarchy;
		}

		public static void SafeStopCoroutine(this MonoBehaviour owner, ref Coroutine coroutine)
		{
			if (coroutine != null && owner != null)
			{
				owner.StopCoroutine(coroutine);
			}
			coroutine = null;
		}

		/// <summary>
		/// Starts routine on owner and keeps it in coroutine; one already in the slot is left running.
		/// </summary>
		public static Coroutine SafeStartCoroutine(this MonoBehaviour owner, ref Coroutine coroutine, IEnumerator routine)
		{
			if (!canRunCoroutines(owner) || routine == null)
			{
				return null;
			}
			coroutine = owner.StartCoroutine(routine);
			return coroutine;
		}

		/// <summary>
		/// Stops the coroutine in the slot, then starts routine in its place.
		/// </summary>
		public static Coroutine SafeStartSingleCoroutine(this MonoBehaviour owner, ref Coroutine coroutine, IEnumerator routine)
		{
			SafeStopCoroutine(owner, ref coroutine);
			return SafeStartCoroutine(owner, ref coroutine, routine);
		}

		public static Coroutine DoAfterDelay(this MonoBehaviour owner, float delaySec, Action action)
		{
			if (!canRunCoroutines(owner))
			{
				return null;
			}
			return owner.StartCoroutine(doAfterDelay(delaySec, action));
		}

		public static Coroutine DoAfterDelay(this MonoBehaviour owner, TimeSpan delay, Action action)
		{
			return DoAfterDelay(owner, (float)delay.TotalSeconds, action);
		}

		private static IEnumerator doAfterDelay(float delaySec, Action action)
		{
			yield return new WaitForSeconds(delaySec);
			action?.Invoke();
		}

		public static Coroutine DoNextFrame(this MonoBehaviour owner, Action action)
		{
			if (!canRunCoroutines(owner))
			{
				return null;
			}
			return owner.StartCoroutine(doNextFrame(action));
		}

		private static IEnumerator doNextFrame(Action action)
		{
			yield return null;
			action?.Invoke();
		}

		/// <summary>
		/// Runs action next frame, unless the coroutine in the slot runs it first: a call while one
		/// is pending restarts it.
		/// </summary>
		public static Coroutine SafeDoNextFrame(this MonoBehaviour owner, ref Coroutine coroutine, Action action)
		{
			return SafeStartSingleCoroutine(owner, ref coroutine, doNextFrame(action));
		}

		public static Coroutine DoAtEndOfFrame(this MonoBehaviour owner, Action action)
		{
			if (!canRunCoroutines(owner))
			{
				return null;
			}
			return owner.StartCoroutine(doAtEndOfFrame(action));
		}

		private static IEnumerator doAtEndOfFrame(Action action)
		{
			yield return new WaitForEndOfFrame();
			action?.Invoke();
		}

		/// <summary>
		/// Destroys the whole game object of a component (or the game object itself) and clears the ref.
		/// </summary>
		public static void SafeDestroyGameObject<T>(ref T obj) where T : UnityEngine.Object
		{
			if (obj != null)
			{
				Component component = obj as Component;
				GameObject gameObject = component != null ? component.gameObject : obj as GameObject;
				UnityEngine.Object.Destroy(gameObject != null ? (UnityEngine.Object)gameObject : obj);
			}
			obj = null;
		}

		public static void SafeDestroyObject<T>(ref T obj) where T : UnityEngine.Object
		{
			if (obj != null)
			{
				UnityEngine.Object.Destroy(obj);
			}
			obj = null;
		}

		/// <summary>
		/// The T components on the direct children of parent.
		/// </summary>
		public static List<T> GetChildrenOfType<T>(Transform parent) where T : Component
		{
			var result = new List<T>();
			if (parent == null)
			{
				return result;
			}
			foreach (Transform child in parent)
			{
				T component = child.GetComponent<T>();
				if (component != null)
				{
					result.Add(component);
				}
			}
			return result;
		}

		/// <summary>
		/// The nearest T on component's object or its parents, whether active or not.
		/// </summary>
		public static T GetComponentInParent<T>(Component component) where T : Component
		{
			for (Transform t = component != null ? component.transform : null; t != null; t = t.parent)
			{
				T found = t.GetComponent<T>();
				if (found != null)
				{
					return found;
				}
			}
			return null;
		}

		/// <summary>
		/// The loaded T objects; inactive ones too when includeInactive.
		/// </summary>
		public static T[] FindObjectsOfType<T>(bool includeInactive) where T : UnityEngine.Object
		{
			return UnityEngine.Object.FindObjectsOfType<T>(includeInactive);
		}
	}
}
