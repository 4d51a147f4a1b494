using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Util {
	/// <summary>
	/// A panel listing rows made from ListItemPrefab under Content. Cleared rows are kept for reuse,
	/// so Reserve can make them all up front.
	/// </summary>
	public class XScrollList : XPanel {
		public XScrollListItem ListItemPrefab;
		public RectTransform Content;
		// Made non-interactable while a context menu list is up
		public GameObject ParentPanel;

		public Action<XScrollListItem> OnClick;

		readonly List<XScrollListItem> items = new List<XScrollListItem>();
		readonly List<XScrollListItem> spare = new List<XScrollListItem>();
		ScrollRect scrollRect;
		float scrollTarget = -1f;
		float scrollStep;
		Action onScrolledIntoView;

		public List<XScrollListItem> Items {
			get { return items; }
		}

		public ScrollRect ScrollRect {
			get {
				if (scrollRect == null)
					scrollRect = GetComponentInChildren<ScrollRect>(true);
				return scrollRect;
			}
		}

		public XScrollListItem GetItem(int index) {
			return index >= 0 && index < items.Count ? items[index] : null;
		}

		public XScrollListItem AddItem(string text, int value, bool interactable = true) {
			if (!XDebug.Verify(ListItemPrefab != null && Content != null))
				return null;
			XScrollListItem item;
			if (spare.Count > 0) {
				item = spare[spare.Count - 1];
				spare.RemoveAt(spare.Count - 1);
			} else
				item = Instantiate(ListItemPrefab, Content, false);
			item.transform.SetAsLastSibling();
			item.gameObject.SetActive(true);
			item.Init(this, text, value);
			item.Interactable = interactable;
			items.Add(item);
			return item;
		}

		public void ClearItems() {
			foreach (XScrollListItem item in items) {
				item.gameObject.SetActive(false);
				spare.Add(item);
			}
			items.Clear();
		}

		// Makes rows so that count of them exist
		public void Reserve(int count) {
			if (!XDebug.Verify(ListItemPrefab != null && Content != null))
				return;
			for (int i = items.Count + spare.Count; i < count; ++i) {
				XScrollListItem item = Instantiate(ListItemPrefab, Content, false);
				item.gameObject.SetActive(false);
				spare.Add(item);
			}
		}

		public void Click(XScrollListItem item) {
			OnClick?.Invoke(item);
		}

		/// <summary>
		/// Sizes the list to its rows, as laid out by the content's layout.
		/// </summary>
		public void Fit() {
			if (Content == null)
				return;
			LayoutRebuilder.ForceRebuildLayoutImmediate(Content);
			float height = LayoutUtility.GetPreferredHeight(Content);
			RectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
		}

		/// <summary>
		/// Scrolls until the item is centred as far as the list allows, moving the normalized
		/// position by at most velocity each frame; onDone runs once it is there.
		/// </summary>
		public void ScrollIntoView(XScrollListItem item, float velocity, Action onDone = null) {
			// A scroll cut short by a new one still ends with its action.
			Action pending = onScrolledIntoView;
			onScrolledIntoView = null;
			pending?.Invoke();
			if (item == null || ScrollRect == null || Content == null) {
				onDone?.Invoke();
				return;
			}
			onScrolledIntoView = onDone;
			RectTransform viewport = ScrollRect.viewport != null ? ScrollRect.viewport : (RectTransform)ScrollRect.transform;
			RectTransform itemRect = (RectTransform)item.transform;
			Vector3 local = Content.InverseTransformPoint(itemRect.TransformPoint(itemRect.rect.center));
			if (ScrollRect.horizontal) {
				float free = Content.rect.width - viewport.rect.width;
				scrollTarget = free > 0f ? Mathf.Clamp01((local.x - Content.rect.xMin - viewport.rect.width / 2f) / free) : 0f;
			} else {
				float free = Content.rect.height - viewport.rect.height;
				scrollTarget = free > 0f ? Mathf.Clamp01((local.y - Content.rect.yMin - viewport.rect.height / 2f) / free) : 0f;
			}
			scrollStep = velocity > 0f ? velocity : 1f;
		}

		protected virtual void Update() {
			if (scrollTarget < 0f || ScrollRect == null)
				return;
			float position;
			if (ScrollRect.horizontal) {
				position = Mathf.MoveTowards(ScrollRect.horizontalNormalizedPosition, scrollTarget, scrollStep);
				ScrollRect.horizontalNormalizedPosition = position;
			} else {
				position = Mathf.MoveTowards(ScrollRect.verticalNormalizedPosition, scrollTarget, scrollStep);
				ScrollRect.verticalNormalizedPosition = position;
			}
			if (position == scrollTarget) {
				scrollTarget = -1f;
				Action done = onScrolledIntoView;
				onScrolledIntoView = null;
				done?.Invoke();
			}
		}
	}
}
