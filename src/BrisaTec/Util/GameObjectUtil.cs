using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace BrisaTec.Util
{
	/// <summary>
	/// Null-safe helpers for game objects and their hierarchy.
	/// </summary>
	public static class GameObjectUtil
	{
		/// <summary>
		/// Destroys the whole game object of a component (or the game object, or the object) and
		/// clears the ref.
		/// </summary>
		public static void SafeDestroy<T>(ref T obj) where T : UnityEngine.Object
		{
			if (obj != null)
			{
				Component component = obj as Component;
				UnityEngine.Object target = component != null ? component.gameObject : (UnityEngine.Object)obj;
				UnityEngine.Object.Destroy(target);
			}
			obj = null;
		}

		public static void SafeDestroyMaterial(ref Material material)
		{
			if (material != null)
			{
				UnityEngine.Object.Destroy(material);
			}
			material = null;
		}

		/// <summary>
		/// The names from the root down to the object, separated by '/'.
		/// </summary>
		public static string HierarchyPath(this GameObject gameObject)
		{
			if (gameObject == null)
			{
				return "null";
			}
			var strb = new StringBuilder(gameObject.name);
			for (Transform t = gameObject.transform.parent; t != null; t = t.parent)
			{
				strb.Insert(0, '/');
				strb.Insert(0, t.name);
			}
			return strb.ToString();
		}

		/// <summary>
		/// The first descendant of root (depth first) with the name.
		/// </summary>
		public static Transform FindTransform(Transform root, string name)
		{
			if (root == null)
			{
				return null;
			}
			for (int i = 0; i < root.childCount; i++)
			{
				Transform child = root.GetChild(i);
				if (child.name == name)
				{
					return child;
				}
				Transform found = FindTransform(child, name);
				if (found != null)
				{
					return found;
				}
			}
			return null;
		}

		/// <summary>
		/// A loaded game object with the name, active or not; searches every object, so it is slow.
		/// </summary>
		public static GameObject SlowFindByNameIncludeInactive(string name)
		{
			foreach (Transform t in UnityEngine.Object.FindObjectsOfType<Transform>(true))
			{
				if (t.name == name)
				{
					return t.gameObject;
				}
			}
			return null;
		}

		/// <summary>
		/// Calls functor on every active component below and on gameObject that implements T.
		/// </summary>
		public static void ExecuteInChildren<T>(this GameObject gameObject, object data, Action<T, object> functor)
		{
			if (gameObject == null)
			{
				return;
			}
			foreach (T handler in gameObject.GetComponentsInChildren<T>(false))
			{
				functor(handler, data);
			}
		}

		/// <summary>
		/// The T components of the descendants, leaving out gameObject's own.
		/// </summary>
		public static void GetComponentsInChildrenOnly<T>(this GameObject gameObject, bool includeInactive, List<T> results)
		{
			results.Clear();
			Transform transform = gameObject.transform;
			for (int i = 0; i < transform.childCount; i++)
			{
				results.AddRange(transform.GetChild(i).gameObject.GetComponentsInChildren<T>(includeInactive));
			}
		}

		public static void DestroyChildren(this GameObject gameObject)
		{
			if (gameObject != null)
			{
				DestroyChildren(gameObject.transform);
			}
		}

		public static void DestroyChildren(this Component component)
		{
			if (component == null)
			{
				return;
			}
			Transform transform = component.transform;
			for (int i = transform.childCount - 1; i >= 0; i--)
			{
				UnityEngine.Object.Destroy(transform.GetChild(i).gameObject);
			}
		}

		/// <summary>
		/// Destroys the other children of gameObject's parent.
		/// </summary>
		public static void DestroySiblings(this GameObject gameObject)
		{
			Transform parent = gameObject != null ? gameObject.transform.parent : null;
			if (parent == null)
			{
				return;
			}
			for (int i = parent.childCount - 1; i >= 0; i--)
			{
				Transform sibling = parent.GetChild(i);
				if (sibling != gameObject.transform)
				{
					UnityEngine.Object.Destroy(sibling.gameObject);
				}
			}
		}
	}
}
