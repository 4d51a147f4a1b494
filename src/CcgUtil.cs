using System;
using UnityEngine;

namespace BrisaTec.Ccg
{
	internal static class CcgUtil
	{
		/// <summary>
		/// Objects with a Card component set their own layer and stop the walk there, so their
		/// children are left to the card.
		/// </summary>
		private static bool defaultSetLayerOverride(GameObject obj, int newLayer)
		{
			var card = obj.GetComponent<Card>();
			if (card != null)
			{
				card.SetLayer(newLayer);
				return false;	// Already set the layer for this object. No need to set the layer recursively.
			}
			else
			{
				obj.layer = newLayer;
				return true;	// Set the layer and continue setting the layer recursively.
			}
		}

		/// <summary>
		/// The override's return value decides whether to descend into children. A null root does
		/// nothing, and null children are skipped.
		/// </summary>
		public static void SetLayerRecursively(this GameObject gameObject, int newLayer, Func<GameObject, int, bool> setLayerOverride)
		{
			if (null == gameObject)
				return;

			var setLayer = setLayerOverride(gameObject, newLayer);

			if (setLayer)
			{
				foreach (Transform child in gameObject.transform)
				{
					if (null == child)
						continue;

					SetLayerRecursively(child.gameObject, newLayer, setLayerOverride);
				}
			}
		}

		public static void SetLayerRecursively(this GameObject gameObject, int newLayer)
		{
			SetLayerRecursively(gameObject, newLayer, defaultSetLayerOverride);
		}
	}
}
