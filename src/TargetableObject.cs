using System;
using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Makes a scene entity (creature, lane, player, pile...) a target for the TargetingController:
	/// passes the pointer's enter, exit and click on to it while targeting, and shows the state the
	/// controller gives it through SetTargetState, which the entity sets to its own highlight code.
	/// Every live instance is registered, so the controller can refresh them all.
	/// </summary>
	public class TargetableObject : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
	{
		public enum TargetStateT
		{
			/// <summary>Not a valid target.</summary>
			Default,
			None = Default,
			Idle = Default,
			NotTargetable = Default,
			/// <summary>A valid target.</summary>
			Targetable,
			/// <summary>Selected, or under the pointer.</summary>
			Targeted,
		}

		/// <summary>
		/// Where a targeting arrow ends; this object's own transform when unset.
		/// </summary>
		public Transform destinationTransform;
		/// <summary>
		/// Canvas whose rect is the entity's pointer area in modal selection.
		/// </summary>
		public Canvas modalSelectionCanvas;

		public Action<TargetStateT> SetTargetState;

		private static readonly HashSet<TargetableObject> all = new HashSet<TargetableObject>();

		private Entity entity;

		public IEntity TargetEntity => entity != null ? entity.IEntity : null;

		public Transform DestinationTransform => destinationTransform != null ? destinationTransform : transform;

		public static IEnumerable<TargetableObject> Enumerate()
		{
			return new List<TargetableObject>(all);
		}

		/// <summary>
		/// Public, because an owner may need the object registered before Unity wakes it.
		/// </summary>
		public void Awake()
		{
			all.Add(this);
		}

		public void OnDestroy()
		{
			all.Remove(this);
		}

		public void Init(Entity entity)
		{
			this.entity = entity;
		}

		static bool isTargeting => SceneSingleton<TargetingController>.IsInstantiated && SceneSingleton<TargetingController>.Instance.IsTargeting;

		public void OnPointerEnter(PointerEventData eventData)
		{
			if (isTargeting)
				SceneSingleton<TargetingController>.Instance.OnPointerEnter(this);
		}

		public void OnPointerExit(PointerEventData eventData)
		{
			if (isTargeting)
				SceneSingleton<TargetingController>.Instance.OnPointerExit(this);
		}

		public void OnPointerClick(PointerEventData eventData)
		{
			if (isTargeting)
				SceneSingleton<TargetingController>.Instance.OnPointerClick(this);
		}
	}
}
