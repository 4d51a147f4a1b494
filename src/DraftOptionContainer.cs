using System;
using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg {
	/// <summary>
	/// The row of cards offered in a draft round. Clicking one picks it: the draft sends the pick
	/// and flies the card to the picks; slots already picked this round are left empty.
	/// </summary>
	public class DraftOptionContainer : MonoBehaviour, IEditorCardContainer {
		public Vector3 CardScale = Vector3.one;
		// Distance between the centres of neighbouring options
		public float Spacing = 1.2f;

		readonly List<BaseEditorCard> cards = new List<BaseEditorCard>();
		BaseEditorCard selectedCard;
		BaseEditorCard lastSelectedCard;

		Draft draft {
			get {
				Draft d = GetComponentInParent<Draft>();
				return d != null ? d : FindObjectOfType<Draft>();
			}
		}

		/// <summary>
		/// currentPicks has a bit set for each option slot already picked this round.
		/// </summary>
		public void Show(List<GUID> options, uint currentPicks, int concurrentPicks) {
			clearCards();
			if (options == null)
				return;
			for (int i = 0; i < options.Count; ++i) {
				if ((currentPicks & (1u << i)) != 0 || options[i] == GUID.Invalid)
					continue;
				BaseEditorCard card = createCard(options[i], i);
				if (card == null)
					continue;
				// Slots keep their place, centred on the container.
				card.transform.localPosition = new Vector3((i - (options.Count - 1) * 0.5f) * Spacing, 0f, 0f);
				cards.Add(card);
			}
		}

		BaseEditorCard createCard(GUID guid, int index) {
			var info = new EditorCardInfo(guid, 1, true, ClientController.IsInstantiated && ClientController.Instance.Collection != null && ClientController.Instance.Collection.GetCardCount(guid) != 0);
			if (!XDebug.Verify(info.Data != null))
				return null;
			BaseEditorCard card = info.Data.UsePathCard
				? (BaseEditorCard)Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.EditorPathCard, transform, false)
				: EditorCard.InstantiateEditorCard(info.Data.IsFullArt, transform);
			if (!XDebug.Verify(card != null))
				return null;
			info.index = index;
			card.container = this;
			card.info = info;
			card.transform.localScale = CardScale;
			card.Setup(false, true);
			return card;
		}

		public void OnAnimatePickFinish(BaseEditorCard card) {
			cards.Remove(card);
			if (selectedCard == card)
				selectedCard = null;
		}

		/// <summary>
		/// Removes the options and tells the draft's owner the draft is done.
		/// </summary>
		public void Clear(Action<Draft> done) {
			clearCards();
			done?.Invoke(draft);
		}

		void clearCards() {
			Select(null);
			foreach (BaseEditorCard card in cards) {
				if (card != null)
					Destroy(card.gameObject);
			}
			cards.Clear();
		}

		public BaseEditorCard SelectedCard {
			get { return selectedCard; }
		}

		public BaseEditorCard LastSelectedCard {
			get { return lastSelectedCard; }
		}

		public void Select(BaseEditorCard card) {
			if (selectedCard == card)
				return;
			if (selectedCard != null)
				selectedCard.Unselect();
			selectedCard = card;
			if (selectedCard != null) {
				selectedCard.Select();
				lastSelectedCard = selectedCard;
			}
		}

		public void OnPointerEnter(PointerEventData eventData, BaseEditorCard card) {
			Select(card);
		}

		public void OnPointerExit(PointerEventData eventData, BaseEditorCard card) {
			if (selectedCard == card)
				Select(null);
		}

		// A left click picks the card while the draft takes picks.
		public void OnPointerClick(PointerEventData eventData, BaseEditorCard card) {
			if (eventData.button != PointerEventData.InputButton.Left || !cards.Contains(card))
				return;
			Draft d = draft;
			if (d == null || !d.CanPick)
				return;
			Select(null);
			d.AnimatePick(card, card.Index);
		}

		public void OnInitializePotentialDrag(PointerEventData eventData, BaseEditorCard card) { }
		public void OnBeginDrag(PointerEventData eventData, BaseEditorCard card) { }
		public void OnDrag(PointerEventData eventData, BaseEditorCard card) { }
		public void OnEndDrag(PointerEventData eventData, BaseEditorCard card) { }
		public void OnPointerDown(PointerEventData eventData, BaseEditorCard card) { }
		public void OnPointerUp(PointerEventData eventData, BaseEditorCard card) { }
		public void OnUnzoomed(BaseEditorCard card) { }

		// All options are on screen at once.
		public bool IsFullyInView(BaseEditorCard card) {
			return true;
		}

		public bool IsDraggingCard {
			get { return false; }
		}

		public void ScrollToTarget(BaseEditorCard card, bool instant) { }

		public void SetLastSelectedCard(BaseEditorCard card) {
			lastSelectedCard = card;
		}

		public BaseEditorCard GetPrevCard(BaseEditorCard card, bool row, bool wrap) {
			int i = cards.IndexOf(card);
			if (i < 0 || cards.Count == 0)
				return null;
			return i > 0 ? cards[i - 1] : (wrap ? cards[cards.Count - 1] : null);
		}

		public BaseEditorCard GetNextCard(BaseEditorCard card, bool row, bool wrap) {
			int i = cards.IndexOf(card);
			if (i < 0 || cards.Count == 0)
				return null;
			return i < cards.Count - 1 ? cards[i + 1] : (wrap ? cards[0] : null);
		}

		public float GetCanvasScaleFactor() {
			return 1f;
		}

		public ParticleSystem NewCardVfx {
			get { return null; }
		}
	}
}
