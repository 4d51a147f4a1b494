/*
 * A band panel that fills a container with instances of an item prefab and keeps them in a list.
 * It can clear that list and move the navigation selection left or right, wrapping at either end.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;
using BrisaTec;
using BrisaTec.Util;
using BrisaTec.Ccg;

namespace BrisaTec.Ccg {
public class MainMenuBuffetPanel<T> : XBandPanel<T> where T : MainMenuBuffetPanel<T> {
	[SerializeField] [FormerlySerializedAs("ItemTemplate")]
	public GameObject ItemPrefab;

	[SerializeField]
	public RectTransform ItemContainer;

	[SerializeField]
	public int Tooltip2Size = 18;

	protected override void Awake() {
		base.Awake();
	}

	public override void Show(bool immediate = false, object param = null) {
		base.Show(immediate, param);
	}

	private void selectItem(int itemIndex) {
		if (XDebug.Verify(itemIndex >= 0 && itemIndex < items.Count)) {
			UiNavigation.SetCurrent(items[itemIndex].GetComponentInChildren<ProxyButton>().Instance);
		}
	}

	private void onPageLeft() {
		if (items.Count == 0) {
			return;
		}
		// Adding items.Count keeps the dividend non-negative, because C# % keeps the dividend's
		// sign. With 3 items and index 0 highlighted, (0 - 1 + 3) % 3 = 2 selects the last item.
		// With nothing highlighted, selection starts at the last item.
		int selectedIndex = items.FindIndex(gameObject => gameObject.GetComponentInChildren<MainMenuProxyButton>().Instance.CurrentSelectionState == XButton.EState.Highlighted);
		if (selectedIndex < 0) {
			selectItem(items.Count - 1);
		} else {
			selectItem((selectedIndex - 1 + items.Count) % items.Count);
		}
	}

	private void onPageRight() {
		if (items.Count == 0) {
			return;
		}
		int selectedIndex = items.FindIndex(gameObject => gameObject.GetComponentInChildren<ProxyButton>().Instance.CurrentSelectionState == XButton.EState.Highlighted);
		if (selectedIndex < 0) {
			selectItem(0);
		} else {
			// With 3 items and index 2 highlighted, (2 + 1) % 3 = 0 wraps to the first. With
			// nothing highlighted, selection starts at the first.
			selectItem((selectedIndex + 1) % items.Count);
		}
	}

	public void ClearItems() {
		foreach (GameObject g in items) {
			// Unity destroys the objects at the end of the frame, but the list is emptied at once,
			// so the paging methods immediately see zero items.
			Object.Destroy(g);
		}
		items.Clear();
	}

	public MainMenuProxyButton AddItem(UnityAction onClick) {
		// The new item is parented under ItemContainer and tracked for ClearItems and paging. The
		// method returns null if instantiation yields nothing.
		GameObject newItem = Object.Instantiate(ItemPrefab, ItemContainer);
		if (XDebug.Verify(newItem != null)) {
			items.Add(newItem);
			MainMenuProxyButton proxyButton = newItem.GetComponentInChildren<MainMenuProxyButton>();
			ProxyButton.VerifySetButtonClickHandler(proxyButton, onClick);
			return proxyButton;
		}
		return null;
	}

	/// <summary>
	/// Adds the item, then sets its label, art and optional second line, using this panel's
	/// Tooltip2Size as the font size.
	/// </summary>
	public MainMenuProxyButton AddItem(UnityAction onClick, string label, Texture2D artTexture, Texture2D highlightTexture, string tooltip2 = "", Color tooltip2Color = default (Color)) {
		MainMenuProxyButton proxyButton = AddItem(onClick);
		proxyButton.UpdateItem(label, artTexture, highlightTexture, tooltip2, tooltip2Color, Tooltip2Size);
		return proxyButton;
	}

	private List<GameObject> items = new List<GameObject>();
}
}
