/*
 * Adds helpers over UI raycast result lists: a membership test by GameObject, and a nearest-result
 * pick filtered by whether the hit object has a 2D Graphic or a 3D Collider.
 */
using BrisaTec;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using UnityEngine.Purchasing;

namespace BrisaTec.Ccg
{
	public static class RaycastResultExtensions
	{
		public static bool ContainsGameObject(this List<RaycastResult> results, GameObject obj)
		{
			foreach (var result in results)
			{
				// The loop returns on the first match; an empty list gives false.
				if (result.gameObject == obj)
				{
					return true;
				}
			}
			return false;
		}

		public static RaycastResult GetNearest(this List<RaycastResult> results, GraphicRaycaster.BlockingObjects blockingObjects = GraphicRaycaster.BlockingObjects.TwoD | GraphicRaycaster.BlockingObjects.ThreeD)
		{
			var nearestIndex = -1;
			for (int i = 0; i < results.Count;i++)
			{
				// Only strictly nearer results replace the current pick, so with equal distances
				// the earlier result wins.
				if (nearestIndex != -1 && results[i].distance >= results[nearestIndex].distance)
				{
					// don't care
				}
				else if (blockingObjects == GraphicRaycaster.BlockingObjects.TwoD && results[i].gameObject.GetComponent<Graphic>() == null)
				{
					// don't care
				}
				else if (blockingObjects == GraphicRaycaster.BlockingObjects.ThreeD && results[i].gameObject.GetComponent<Collider>() == null)
				{
					// don't care
				}
				else
				{
					// Filters apply only when blockingObjects is exactly TwoD or exactly ThreeD;
					// the default TwoD|ThreeD, like None, accepts every result.
					nearestIndex = i;
				}
			}
			// When no result qualifies, a default RaycastResult is returned, whose gameObject is
			// null.
			return nearestIndex == -1 ? new RaycastResult() : results[nearestIndex];
		}
	}
}
