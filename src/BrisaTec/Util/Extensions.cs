using System;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace BrisaTec.Util
{
	public static class Extensions
	{
		/// <summary>
		/// The object is alive and in a loaded scene: a component's or game object's scene is
		/// valid (not a prefab, not destroyed); another engine object is not destroyed; anything
		/// else is not null.
		/// </summary>
		public static bool ExistsInScene<T>(this T obj) where T : class
		{
			UnityEngine.Object unityObject = obj as UnityEngine.Object;
			if (ReferenceEquals(unityObject, null))
			{
				return obj != null;
			}
			if (unityObject == null)
			{
				return false;
			}
			Component component = unityObject as Component;
			GameObject gameObject = component != null ? component.gameObject : unityObject as GameObject;
			return gameObject == null ? true : gameObject.scene.IsValid();
		}

		/// <summary>
		/// XDebug.Verify that the object is not null (nor a destroyed engine object).
		/// </summary>
		public static bool Verify<T>(this T obj) where T : class
		{
			UnityEngine.Object unityObject = obj as UnityEngine.Object;
			bool exists = ReferenceEquals(unityObject, null) ? obj != null : unityObject != null;
			return XDebug.Verify(exists, "{0} is null", typeof(T).Name);
		}

		/// <summary>
		/// XDebug.Verify that the object is not null and passes the check.
		/// </summary>
		public static bool Verify<T>(this T obj, Func<T, bool> predicate) where T : class
		{
			UnityEngine.Object unityObject = obj as UnityEngine.Object;
			bool exists = ReferenceEquals(unityObject, null) ? obj != null : unityObject != null;
			return XDebug.Verify(exists && predicate(obj), "{0} check failed", typeof(T).Name);
		}

		/// <summary>
		/// The number of instance fields of the type, its bases' included.
		/// </summary>
		public static int GetFieldCount(this Type type)
		{
			return type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Length;
		}

		/// <summary>
		/// AppendFormat that never throws: a bad format is logged with errorMessage and the format
		/// is appended as it is.
		/// </summary>
		public static StringBuilder TryAppendFormat(this StringBuilder strb, string errorMessage, string format, params object[] args)
		{
			try
			{
				return strb.AppendFormat(format, args);
			}
			catch (FormatException ex)
			{
				XDebug.LogError("{0}: {1}", errorMessage, ex.Message);
				return strb.Append(format);
			}
		}

		/// <summary>
		/// Typographic points (1/72 inch) as pixels of this screen.
		/// </summary>
		public static float PointsToPixels(this float points)
		{
			return points * Screen.dpi / 72f;
		}
	}
}
