/*
 * Caches pointer queries for the current rendered frame. The static Current property hands out one
 * shared instance per Time.frameCount and replaces it once the frame changes, so repeated physics
 * and UI raycasts under the mouse in one frame are computed once and reused. The physics hit and
 * the UI result list are each filled lazily on first request. GetPointerOverObject chooses from
 * the cached UI results, while the pointer-event lookups ask the active input module through
 * reflection on every call.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using System.Reflection;

namespace BrisaTec.Ccg
{
	public class FramePointerData
	{
		public readonly int FrameCount;

		RaycastHit raycastHit;
		/// <summary>
		/// RaycastHit is a struct that stays at its default on a miss, so a separate flag records
		/// that the raycast already ran this frame.
		/// </summary>
		bool calculatedRaycastHit;

		List<RaycastResult> raycastResults;

		FramePointerData()
		{
			this.FrameCount = Time.frameCount;
		}

		static FramePointerData currentFrameData;

		public static FramePointerData Current
		{
			get
			{
				// Comparing frame counts drops data taken in an earlier frame on the first access
				// in a new one.
				if (currentFrameData == null || currentFrameData.FrameCount != Time.frameCount)
				{
					currentFrameData = new FramePointerData();
				}

				return currentFrameData;
			}
		}

		public RaycastHit GetMainCameraPhysicsRaycastHit()
		{
			if (!this.calculatedRaycastHit)
			{
				Ray ray = Camera.main.ScreenPointToRay(Input.mousePosition);
				// The bool result is ignored; on a miss the cached hit keeps its default value,
				// whose collider is null.
				UnityEngine.Physics.Raycast(ray, out this.raycastHit);
				this.calculatedRaycastHit = true;
			}
			return this.raycastHit;
		}

		public List<RaycastResult> GetRaycastResults()
		{
			if (this.raycastResults == null)
			{
				var eventSystem = EventSystem.current;
				var eventData = new PointerEventData(eventSystem);
				eventData.position = Input.mousePosition;
				this.raycastResults = new List<RaycastResult>();
				// Without an EventSystem the list stays empty but non-null, so the raycast is not
				// retried this frame.
				eventSystem?.RaycastAll(eventData, this.raycastResults);
			}
			return this.raycastResults;
		}

		static MethodInfo getLastPointerEventDataMethodInfo;
		public PointerEventData GetLastPointerEventData(int id = -1)
		{
			var inputModule = EventSystem.current.currentInputModule as PointerInputModule;

			if (inputModule == null)
			{
				return null;
			}

			// Reflection (a bit slow, but will survive Unity updates)
			if (getLastPointerEventDataMethodInfo == null)
			{
				// The lookup result is kept in a static field, so the search runs at most once
				// while it succeeds.
				getLastPointerEventDataMethodInfo = typeof(PointerInputModule).GetMethod("GetLastPointerEventData",
				BindingFlags.Instance | BindingFlags.NonPublic);
			}
			return (PointerEventData)getLastPointerEventDataMethodInfo.Invoke(inputModule, new object[] { id });
		}

		public GameObject GetPointerOverGameObject(int id = -1)
		{
			var pointerEventData = GetLastPointerEventData(id);
			if (pointerEventData == null)
			{
				return null;
			}
			return pointerEventData.pointerEnter;
		}

		public T GetPointerOverObject<T>() where T : MonoBehaviour
		{
			GameObject ret = null;
			var closestDistance = float.PositiveInfinity;
			foreach (var hit in GetRaycastResults())
			{
				if (hit.gameObject != null)
				{
					// The first hit with a gameObject always seeds the pick; a later one replaces
					// it only when strictly nearer.
					if (ret == null || hit.distance < closestDistance)
					{
						ret = hit.gameObject;
						closestDistance = hit.distance;
					}
					else if (BrisaTec.Util.XMath.Approximately(hit.distance, closestDistance))
					{
						// On a near-tie a hit that carries T wins. For example, two results at
						// distance 5 where only the second has T select the second.
						if (ret.gameObject.GetComponent<T>() == null &&
							hit.gameObject.GetComponent<T>() != null)
						{
							ret = hit.gameObject;
							closestDistance = hit.distance;
						}
					}
				}
			}
			// This returns null when the nearest object lacks T, even if a farther hit has it.
			return ret == null ? null : ret.GetComponent<T>();
		}
	}
}
