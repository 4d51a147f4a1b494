/*
 * Shows a pop-up list of labelled actions for a context value; MatchHistoryContextMenu binds it to
 * MatchEntryContext. Show refuses to open a second menu, registers a ContextMenu modal state whose
 * callback hides the list, fills one row per tuple, places the list at pos, pulls it inside the
 * screen margins and makes the parent panel non-interactive. Clicking a row clears the modal state
 * and runs that row's action with the stored context. Hide makes the parent interactive again.
 */
using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
	public class MatchHistoryContextMenu : ContextMenu<MatchEntryContext>
	{
	}

	public class ContextMenu<T> : XScrollList
	{
		/// <summary>
		/// Maps each row's index, passed to AddItem as the item value, to its action; onClickItem
		/// looks actions up by item.Value.
		/// </summary>
		private Dictionary<int, Action<T>> actionLookup = new Dictionary<int, Action<T>>();
		private T Context { get; set; }

		public void Show(Vector3 pos, T context, IEnumerable<STuple<string, Action<T>, bool>> items)
		{
			if(!XDebug.Verify(items!=null && !ModalStates.Instance.IsActive(ModalState.ContextMenu),
				"D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameUi\\MatchHistoryContextMenu.cs",34))
				return;

			Context = context;
			ModalStates.Instance.Set(ModalState.ContextMenu, null, () => { Hide(); });

			// Both collections are cleared before refilling so the indices start again at 0 and
			// match the new rows.
			actionLookup.Clear();
			ClearItems();

			var count = 0;
			foreach (var item in items)
			{
				AddItem(item.Item1, count,item.Item3);
				actionLookup.Add(count, item.Item2);
				count++;
			}

			OnClick = onClickItem;
			Fit();

			transform.position = pos;
			base.Show();

			clampToScreen();

			setParentInteractable(false);
		}

		private void clampToScreen()
		{
			if(!XDebug.Verify(transform.parent!=null,
				"D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameUi\\MatchHistoryContextMenu.cs",61))
				return;

			// The menu is clamped against the nearest RectTransform at or above its parent.
			var parentRect = transform.parent.GetComponentInParent<RectTransform>();
			if (parentRect == null)
				return;

			var rect = GetComponent<RectTransform>();
			if(!XDebug.Verify(rect!=null,
				"D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameUi\\MatchHistoryContextMenu.cs",71))
				return;

			var canvas = GetComponentInParent<Canvas>();
			if (!XDebug.Verify(canvas!=null,
				"D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameUi\\MatchHistoryContextMenu.cs",77))
				return;
			
			var canvasRect = canvas.GetComponent<RectTransform>();

			var margins = TooltipManager<UITooltip>.GetMargins();
			
			var pixelMin = new Vector2(margins.left, margins.bottom);
			var pixelMax = new Vector2(Screen.width - margins.right, Screen.height - margins.top);

			Vector2 localMin, localMax;
			// The screen corners inset by the tooltip margins are converted into the parent's
			// local space. Subtracting the parent rect's position then measures them from the
			// parent's lower-left corner.
			RectTransformUtility.ScreenPointToLocalPointInRectangle(parentRect, pixelMin, canvas.worldCamera, out localMin);
			RectTransformUtility.ScreenPointToLocalPointInRectangle(parentRect, pixelMax, canvas.worldCamera, out localMax);

			localMin -= parentRect.rect.position;
			localMax -= parentRect.rect.position;

			var offset = Vector2.zero;
			var r = rect.rect;
			r.width *= rect.localScale.x;
			r.height *= rect.localScale.y;
			r.position += rect.anchoredPosition;
	
			// The left edge wins over the right. For example, with r.xMin -20 and localMin.x 10,
			// the offset becomes +30, and the right edge is not checked.
			if (r.xMin < localMin.x)
			{
				offset.x += (localMin.x - r.xMin);
			}
			else if (r.xMax > localMax.x)
			{
				offset.x -= (r.xMax - localMax.x);
			}

			// Vertically, the top edge is checked first, so a menu taller than the area keeps its
			// top visible.
			if (r.yMax > localMax.y)
			{
				offset.y -= (r.yMax - localMax.y);
			}
			else if (r.yMin < localMin.y)
			{
				offset.y += (localMin.y - r.yMin);
			}

			if (offset != Vector2.zero)
			{
				rect.anchoredPosition += offset;
			}
		}

		public override void Hide(bool immediate = false)
		{
			base.Hide(immediate);
			setParentInteractable(true);
		}

		private void setParentInteractable(bool value)
		{
			if (XDebug.Verify(ParentPanel != null,"D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameUi\\MatchHistoryContextMenu.cs",132))
			{
				var g = ParentPanel.GetComponent<CanvasGroup>();
				if (XDebug.Verify(g != null,"D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameUi\\MatchHistoryContextMenu.cs",135))
				{
					g.interactable = value;
					g.blocksRaycasts = value;
				}
			}
		}

		private void onClickItem(XScrollListItem item)
		{
			// The modal state is cleared before the action runs.
			ModalStates.Instance.Clear(ModalState.ContextMenu);
			Action<T> action;
			if (XDebug.Verify(actionLookup.TryGetValue(item.Value, out action),"D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameUi\\MatchHistoryContextMenu.cs",148))
			{
				if (XDebug.Verify(action != null,"D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameUi\\MatchHistoryContextMenu.cs",150))
				{
					action(Context);
				}
			}
		}
	}
}
