using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg {
	/// <summary>
	/// A ScrollRect inside another: a drag that runs more across its scroll direction than along it
	/// moves the outer one instead. ScrollHandler hears every scroll position change.
	/// </summary>
	public class NestedScrollRect : ScrollRect {
		public Action<Vector2> ScrollHandler;

		ScrollRect parent;
		bool routeToParent;

		protected override void Start() {
			base.Start();
			onValueChanged.AddListener(value => ScrollHandler?.Invoke(value));
			if (transform.parent != null)
				parent = transform.parent.GetComponentInParent<ScrollRect>();
		}

		public override void OnBeginDrag(PointerEventData eventData) {
			Vector2 delta = eventData.delta;
			routeToParent = parent != null
				&& ((vertical && !horizontal && Mathf.Abs(delta.x) > Mathf.Abs(delta.y))
					|| (horizontal && !vertical && Mathf.Abs(delta.y) > Mathf.Abs(delta.x)));
			if (routeToParent)
				parent.OnBeginDrag(eventData);
			else
				base.OnBeginDrag(eventData);
		}

		public override void OnDrag(PointerEventData eventData) {
			if (routeToParent)
				parent.OnDrag(eventData);
			else
				base.OnDrag(eventData);
		}

		public override void OnEndDrag(PointerEventData eventData) {
			if (routeToParent)
				parent.OnEndDrag(eventData);
			else
				base.OnEndDrag(eventData);
			routeToParent = false;
		}
	}
}
