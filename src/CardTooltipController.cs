using System;
using System.Collections;
using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
	public class CardTooltipController : SceneSingleton<CardTooltipController>
	{
		public static Vector3 Offset => GameDatabase.UiData.TooltipOffset;

		private Coroutine showCardDelayedCoroutine;
		private Coroutine showTooltipsDelayedCoroutine;
		private bool recursionGuard;

		#region Info and init
		private class Node
		{
			public MonoBehaviour behaviour;
			public Transform target;
			public BaseCard card;
			public Func<bool> stillShow;
			public bool reposition;
			public bool checkModalStateSelectionDisabled;
			public bool temp;
		}

		public float ShowCardDelay => GameDatabase.UiData.TooltipDelay;
		public float ShowTooltipsDelay => GameDatabase.UiData.SecondaryTooltipDelay;

		private Node cur;

		private enum CardPrefabType
		{
			None,
			Card,
			CardEx,
			PathCard,
			DepletionCard
		}

		private Dictionary<CardPrefabType, List<GameObject>> cardCache = new Dictionary<CardPrefabType, List<GameObject>>();
		private List<BaseCard> hiding = new List<BaseCard>();

		#endregion

		#region Card set

		private static CardPrefabType getCardType(CardData cardData)
		{
			if (cardData.UsePathCard)
				return CardPrefabType.PathCard;
			// The depletion card is told apart by guid, because it needs its own prefab. The
			// database entry may be null, so that is checked before the guid is compared.
			if (cardData.type == CardType.Event && MTSingleton<CardDatabase>.Instance.DepletionCardData != null && cardData.guid == MTSingleton<CardDatabase>.Instance.DepletionCardData.guid)
				return CardPrefabType.DepletionCard;
			
			// Fallback
			if (cardData.IsFullArt)
				return CardPrefabType.CardEx;
			else
				return CardPrefabType.Card;
		}

		/// <summary>
		/// Classifies a live card by its components rather than by its data. A card with neither
		/// PathCard nor Card gives None and is never cached.
		/// </summary>
		private static CardPrefabType getCardType (BaseCard baseCard)
		{
			if (!XDebug.Verify (baseCard != null))
				return CardPrefabType.None;

			var go = baseCard.gameObject;
			if (go.GetComponent<PathCard> () != null)
				return CardPrefabType.PathCard;
			else if (go.GetComponent<Card> () != null)
			{
				if (!XDebug.Verify (baseCard.CardData != null))
					return CardPrefabType.Card;
				if (baseCard.CardData.type == CardType.Event && MTSingleton<CardDatabase>.Instance.DepletionCardData != null && baseCard.CardData.guid == MTSingleton<CardDatabase>.Instance.DepletionCardData.guid)
					return CardPrefabType.DepletionCard;

				// Fallback
				if (baseCard.CardData.IsFullArt)
					return CardPrefabType.CardEx;
				else
					return CardPrefabType.Card;
			}
			return CardPrefabType.None;
		}

		private static BaseCard instantiateCard(CardPrefabType cardPrefabType)
		{
			switch (cardPrefabType)
			{
				case CardPrefabType.Card:
					{
						var card = Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.card);
						// IID.Invalid and -1 mark a preview card that is not bound to any game
						// entity or owner.
						card.Init (IID.Invalid, -1);
						return card;
					}
				case CardPrefabType.CardEx:
					{
						var card = Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.CardEx);
						card.Init (IID.Invalid, -1);
						return card;
					}
				case CardPrefabType.PathCard:
					{
						var pathCard = PathCard.Instantiate ();
						pathCard.Init (IID.Invalid, null, -1, CardFlags.None, false); // NOTE: pathCardSprite is not assigned
						return pathCard;
					}
				case CardPrefabType.DepletionCard:
					{
						var card = Card.Instantiate (MTSingleton<CardDatabase>.Instance.DepletionCardData);
						card.Init (IID.Invalid, null, -1, CardFlags.None, false); // NOTE: pathCardSprite is not assigned
						return card;
					}
			}

			XDebug.LogWarning ("CardTooltipController.instantiateCard() unhandled CardPrefabType.");
			return null;
		}

		private BaseCard getOrCreateCard(Transform parent, CardData cardData)
		{
			// See if a same-type cached card exists. If so, reuse it.
			var cardType = getCardType (cardData);
			List<GameObject> cardsOfType;
			// The cache is a pool of hidden cards per prefab type. The first entry is taken and
			// removed so that one instance is never shared by two previews.
			if (cardCache.TryGetValue (cardType, out cardsOfType) && cardsOfType != null && cardsOfType.Count > 0)
			{
				var card = cardsOfType [0];
				cardsOfType.RemoveAt (0);
				if (XDebug.Verify (card != null))
				{
					var baseCard = card.GetComponent<BaseCard> ();
					if (XDebug.Verify (baseCard != null))
					{
						// Team, player index, and reveal state are only necessary to display in card.
						baseCard.Clear ();
						return baseCard;
					}
					
					// Destroy bad component quietly
					UnityEngine.Object.Destroy (card);
				}
			}

			// Instantiate a new card
			var newCard = instantiateCard (cardType);
			if (!XDebug.Verify (newCard != null))
				return null;

			return newCard;
		}

		private static void setCardParent (BaseCard card, Transform parent)
		{
			if (!XDebug.Verify (card != null))
				return;
			
			card.transform.SetParent (parent);
			card.transform.localPosition = Vector3.zero;
			card.transform.localRotation = Quaternion.identity;
			card.transform.localScale = Vector3.one;
		}

		private static void setCardData(BaseCard baseCard, CardData cardData, int playerIndex)
		{
			if (!XDebug.Verify (baseCard != null && cardData != null))
				return;

			baseCard.SetOwnerIndex (playerIndex);
			baseCard.SetData (cardData);

			// See if we're a Card (CardEx, DepletionCard). If so, do additional card setup
			var card = baseCard as Card;
			if (card != null)
			{
				var revealedFlags = SceneSingleton<GameController>.Instance.SGame.AllPlayersRevealedFlags;
				card.SetReveal (revealedFlags, revealedFlags, false);
			}

			baseCard.SetDisplayOnly (null);
			baseCard.SetPrestigeShowText (BaseCard.PrestigeShowTextOption.Show, true);
			baseCard.RebuildFaceImposter ();
			// Left inactive on purpose. It is activated later through ShowCard when the delay ends
			// or on an immediate show.
			baseCard.gameObject.SetActive (false);
		}

		private static void setCardData (BaseCard baseCard, ISEntity sentity)
		{
			if (!XDebug.Verify (baseCard != null && sentity != null))
				return;

			var scard = sentity.SCard;
			if (!XDebug.Verify (scard != null && scard.CardData != null))
				return;

			baseCard.SetIid (scard.Iid);
			baseCard.SetOwnerIndex (scard.GetPlayerIdx(scard.SGame));
			baseCard.SetData (scard);
			baseCard.CardFlags = scard.Flags;

			// See if we're a Card (CardEx, DepletionCard). If so, do additional card setup
			var card = baseCard as Card;
			if (card != null)
			{
				var revealedFlags = SceneSingleton<GameController>.Instance.SGame.AllPlayersRevealedFlags;
				// Passing the sentity lets reveal state reflect this entity rather than only the
				// card data.
				card.SetReveal (revealedFlags, revealedFlags, false, sentity);
				card.BurnState = scard.BurnState;

				switch (sentity.ActionTargetType) // Grab stats for updating card
				{
					case ActionTarget.Type.Creature:
						var creature = sentity as SCreature;
						if (XDebug.Verify (creature != null))
						{
							// The unclamped attack is used so the preview shows the real value
							// even when it is negative or above the normal range.
							card.Attack = creature.UnclampedAttack;
							card.SetHealth(creature.CurHealth, creature.MaxHealth);
						}
						break;
				}
			}

			baseCard.OverwriteAbilities (scard);	// Copy SEntity's Abilities over overriding a real Card.
			baseCard.Setup (scard);					// Set up Tooltip Collections based on our SEntity (will try to copy over onto card).
			baseCard.SetDisplayOnly(scard);			// BindArea/Ally visuals differ from both Hand and Zones
			baseCard.SetPrestigeShowText (BaseCard.PrestigeShowTextOption.Show, true);
			baseCard.RebuildFaceImposter ();
			baseCard.gameObject.SetActive (false);
		}

		private static void setCardData (BaseCard baseCard, BaseCard other)
		{
			if (!XDebug.Verify (baseCard != null && other != null))
				return;
			
			if (!XDebug.Verify (other.CardData != null))
				return;

			baseCard.SetIid (other.Iid);
			baseCard.SetOwnerIndex (other.Owner.Index);
			baseCard.SetData (other.CardData);
			baseCard.CardFlags = other.CardFlags;

			// See if we're a Card (CardEx, DepletionCard). If so, do additional card setup
			var card = baseCard as Card;
			if (card != null)
			{
				var revealedFlags = SceneSingleton<GameController>.Instance.SGame.AllPlayersRevealedFlags;
				card.SetReveal (revealedFlags, revealedFlags, false);

				// We're setting up a Card from another card that is actively in gameplay.
				var otherCard = other as Card;
				if (XDebug.Verify (otherCard != null))
				{
					card.BurnState = otherCard.BurnState;
				}
			}

			// The abilities are cloned so edits to the preview cannot change the live card's
			// abilities.
			baseCard.OverwriteAbilities (other.Abilities.Clone());	// Copy given Abilities over overriding a real Card.
			baseCard.Setup (null);	// Clears Tooltip Collections set up by SentityBase, preparing for the editor to be set.
			baseCard.SetDisplayOnly (null);
			baseCard.SetPrestigeShowText (BaseCard.PrestigeShowTextOption.Show, true);
			baseCard.RebuildFaceImposter ();
			baseCard.gameObject.SetActive (false);
		}

		private bool isShowing (MonoBehaviour behaviour, IID iid, CardData cardData)
		{
			// A card counts as already showing when the same behaviour shows it with the same IID,
			// or with the same CardData. This check lets repeated hover events each frame return
			// early.
			if (cur == null || cur.behaviour != behaviour || cur.card == null)
				return false;
			// IID.Invalid is used for data-only previews, so it never matches by id.
			if (iid != IID.Invalid && cur.card.Iid == iid)
				return true;
			if (cur.card.CardData == cardData)
				return true;

			return false;
		}

		#endregion

		/// <summary>
		/// Begins showing the specified card immediately.
		/// </summary>
		public static void Show (MonoBehaviour behaviour, Transform target, BaseCard card, bool reposition = true)
		{
			if (!SceneSingleton<CardTooltipController>.IsInstantiated ||
				!XDebug.Verify (behaviour != null && target != null && card != null))
				return;

			// Is this already showing?
			if (SceneSingleton<CardTooltipController>.Instance.isShowing (behaviour, card.Iid, card.CardData))
				return;

			SceneSingleton<CardTooltipController>.Instance.show (behaviour, target, card, false, reposition);
		}

		/// <summary>
		/// Begins showing the cardData with the specified player index immediately. CALL ONLY FOR EDITOR CARD PREVIEWS.
		/// </summary>
		public static void Show (MonoBehaviour behaviour, Transform target, CardData cardData, int playerIndex, bool reposition = true)
		{
			if (!SceneSingleton<CardTooltipController>.IsInstantiated ||
				!XDebug.Verify (behaviour != null && target != null && cardData != null))
				return;

			// Is this already showing?
			if (SceneSingleton<CardTooltipController>.Instance.isShowing (behaviour, IID.Invalid, cardData))
				return;

			// Set up our card
			var card = SceneSingleton<CardTooltipController>.Instance.getOrCreateCard (target, cardData);
			if (!XDebug.Verify (card != null))
				return;

			setCardParent (card, target);
			setCardData (card, cardData, playerIndex);
			SceneSingleton<CardTooltipController>.Instance.show (behaviour, target, card, true, reposition);
		}

		/// <summary>
		/// Begins showing the card after a brief delay.
		/// </summary>
		public static void ShowDelayed (MonoBehaviour behaviour, Transform target, BaseCard card, bool clone = false, Func<bool> stillShow = null, bool checkModalStateSelectionDisabled = true, bool reposition = true)
		{
			if (!SceneSingleton<CardTooltipController>.IsInstantiated ||
				!XDebug.Verify (behaviour != null && target != null && card != null))
				return;

			// Is this already showing?
			if (SceneSingleton<CardTooltipController>.Instance.isShowing (behaviour, card.Iid, card.CardData))
				return;
			
			// With clone set, a pooled copy is shown and marked temp, so hiding it returns the
			// copy to the pool and leaves the caller's card alone.
			if (clone)
			{
				var oldCard = card;
				card = SceneSingleton<CardTooltipController>.Instance.getOrCreateCard (target, oldCard.CardData);
				if (!XDebug.Verify (card != null))
					return;
				
				setCardParent (card, target);
				setCardData (card, oldCard);
			}

			SceneSingleton<CardTooltipController>.Instance.showDelayed (behaviour, target, card, clone, stillShow, checkModalStateSelectionDisabled, reposition);
		}

		/// <summary>
		/// Begins showing the cardData with the specified player index after a brief delay.
		/// </summary>
		public static void ShowDelayed (MonoBehaviour behaviour, Transform target, CardData cardData, int playerIndex, Func<bool> stillShow = null, bool checkModalStateSelectionDisabled = true, bool reposition = true)
		{
			if (!SceneSingleton<CardTooltipController>.IsInstantiated ||
				!XDebug.Verify (behaviour != null && target != null && cardData != null))
				return;

			if (SceneSingleton<CardTooltipController>.Instance.isShowing (behaviour, IID.Invalid, cardData))
				return;

			// Set up our card
			var card = SceneSingleton<CardTooltipController>.Instance.getOrCreateCard (target, cardData);
			if (!XDebug.Verify (card != null))
				return;

			setCardParent (card, target);
			setCardData (card, cardData, playerIndex);
			SceneSingleton<CardTooltipController>.Instance.showDelayed (behaviour, target, card, true, stillShow, checkModalStateSelectionDisabled, reposition);
		}

		/// <summary>
		/// Begins showing the sentity after a brief delay.
		/// </summary>
		public static void ShowDelayed (MonoBehaviour behaviour, Transform target, ISEntity sentity, Func<bool> stillShow = null, bool checkModalStateSelectionDisabled = true, bool reposition = true)
		{
			if (!SceneSingleton<CardTooltipController>.IsInstantiated ||
				!XDebug.Verify (behaviour != null && target != null && sentity != null))
				return;

			var scard = sentity.SCard;
			if (!XDebug.Verify (scard != null))
				return; // We shouldn't be showing IEntities - only card sEntities!

			if (SceneSingleton<CardTooltipController>.Instance.isShowing (behaviour, scard.Iid, scard.CardData))
				return;
			
			// Set up our card
			var card = SceneSingleton<CardTooltipController>.Instance.getOrCreateCard (target, scard.CardData);
			if (!XDebug.Verify (card != null))
				return;

			setCardParent (card, target);
			setCardData (card, sentity);
			SceneSingleton<CardTooltipController>.Instance.showDelayed (behaviour, target, card, true, stillShow, checkModalStateSelectionDisabled, reposition);
		}

		/// <summary>
		/// Updates an existing card current in the tooltip. CALL ONLY FOR EDITOR CARD PREVIEWS.
		/// </summary>
		public static void UpdateCard (MonoBehaviour behaviour, Transform target, CardData cardData, int playerIndex)
		{
			if (!SceneSingleton<CardTooltipController>.IsInstantiated ||
				!XDebug.Verify (behaviour != null && target != null && cardData != null))
				return;

			SceneSingleton<CardTooltipController>.Instance.updateCard (behaviour, target, cardData, playerIndex);
		}

		/// <summary>
		/// Updates an existing card current in the tooltip.
		/// </summary>
		public static void UpdateCard (MonoBehaviour behaviour, Transform target, ISEntity sentity)
		{
			if (!SceneSingleton<CardTooltipController>.IsInstantiated ||
				!XDebug.Verify (behaviour != null && target != null && sentity != null))
				return;

			SceneSingleton<CardTooltipController>.Instance.updateCard (behaviour, target, sentity);
		}

		/// <summary>
		/// Updates an existing card current in the tooltip.
		/// </summary>
		public static void UpdateCard (MonoBehaviour behaviour, Transform target, BaseCard card)
		{
			if (!SceneSingleton<CardTooltipController>.IsInstantiated ||
				!XDebug.Verify (behaviour != null && target != null && card != null))
				return;

			SceneSingleton<CardTooltipController>.Instance.updateCard (behaviour, target, card);
		}

		/// <summary>
		/// If card is being shown by its IID or as the given cardData, refreshes that card's text. If not, does nothing.
		/// </summary>
		public static void RefreshCardText (MonoBehaviour behaviour, IID iid, CardData cardData)
		{
			if (!SceneSingleton<CardTooltipController>.IsInstantiated || 
				!XDebug.Verify (behaviour != null && cardData != null))
				return;

			SceneSingleton<CardTooltipController>.Instance.refreshCardText (behaviour, iid, cardData);
		}

		/// <summary>
		/// VisualHistory.HideTooltip may call back into this controller. The guard stops that from
		/// re-entering, and the finally block makes sure it is cleared even if the call throws.
		/// </summary>
		private void hideOthers ()
		{
			if (recursionGuard)
				return;
			try
			{
				recursionGuard = true;
				if (SceneSingleton<VisualHistory>.IsInstantiated)
					SceneSingleton<VisualHistory>.Instance.HideTooltip ();
			}
			finally
			{
				recursionGuard = false;
			}
		}

		private void show (MonoBehaviour behaviour, Transform target, BaseCard card, bool temp, bool reposition)
		{
			// Any other tooltip and the current preview are cleared before cur is replaced, so the
			// old card is hidden and a temp one pooled.
			hideOthers ();
			hideAll ();

			cur = new Node ();
			cur.behaviour = behaviour;
			cur.target = target;
			cur.reposition = reposition;
			cur.card = card;
			cur.temp = temp;
			showInternal ();
		}

		private void showDelayed (MonoBehaviour behaviour, Transform target, BaseCard card, bool temp, Func<bool> stillShow = null, bool checkModalStateSelectionDisabled = true, bool reposition = true)
		{
			// Ignore if we're already trying to show this
			if (cur != null && cur.behaviour == behaviour)
				return;

			hideOthers ();
			hideAll ();

			cur = new Node ();
			cur.behaviour = behaviour;
			cur.card = card;
			cur.temp = temp;
			cur.target = target;
			cur.stillShow = stillShow;
			cur.checkModalStateSelectionDisabled = checkModalStateSelectionDisabled;
			cur.reposition = reposition;
			MonoBehaviourUtil.SafeStartSingleCoroutine (this, ref showCardDelayedCoroutine, doShowCardDelayed());
		}

		private void updateCard (MonoBehaviour behaviour, Transform target, CardData cardData, int playerIndex)
		{
			// See if this instance is currently showing the card
			if (cur == null || cur.behaviour != behaviour)
				return;

			if (!XDebug.Verify (cardData != null))
				return;

			var card = cur.card;
			if (card == null || card.gameObject == null)
				return;

			setCardParent (card, target);
			setCardData (card, cardData, playerIndex); // Careful - if you change how you set someting up in try editor, set it here too!
		}

		private void updateCard (MonoBehaviour behaviour, Transform target, ISEntity sentity)
		{
			// See if this instance is currently showing the card
			if (cur == null || cur.behaviour != behaviour)
				return;

			if (!XDebug.Verify (sentity != null))
				return;

			var card = cur.card;
			if (card == null || card.gameObject == null)
				return;

			setCardParent (card, target);
			setCardData (card, sentity); // Careful - if you change how you set someting up in try editor, set it here too!
		}

		private void updateCard (MonoBehaviour behaviour, Transform target, BaseCard other)
		{
			// See if this instance is currently showing the card
			if (cur == null || cur.behaviour != behaviour)
				return;

			if (!XDebug.Verify (other != null))
				return;

			var card = cur.card;
			if (card == null || card.gameObject == null)
				return;

			setCardParent (card, target);
			setCardData (card, other); // Careful - if you change how you set someting up in try editor, set it here too!
		}

		private void refreshCardText (MonoBehaviour behaviour, IID iid, CardData cardData)
		{
			// See if this instance is currently showing the card
			if (cur == null || cur.behaviour != behaviour)
				return;

			if (!XDebug.Verify (cardData != null))
				return;

			var card = cur.card;
			if (card == null || card.gameObject == null)
				return;

			// A matching IID is required only when a valid one is given. With IID.Invalid,
			// matching CardData alone is enough.
			if (card.CardData != cardData || (iid != IID.Invalid && card.Iid != iid))
				return;

			(card as Card)?.RefreshCardText (null);
		}

		public static void HideAll ()
		{
			if (!SceneSingleton<CardTooltipController>.IsInstantiated)
				return;
			
			SceneSingleton<CardTooltipController>.Instance.hideAll ();
			CardTooltipCollection.HideAll ();
		}

		public static void Hide (MonoBehaviour behaviour, bool lerp = true)
		{
			if (!SceneSingleton<CardTooltipController>.IsInstantiated)
				return;

			SceneSingleton<CardTooltipController>.Instance.hide (behaviour, lerp);
		}

		private void hideAll (bool lerp = true)
		{
			hideOthers ();
			if (cur != null)
				hide (cur.behaviour, lerp);
		}

		private void hide (MonoBehaviour behaviour, bool lerp)
		{
			// Ignore if we're not the last showName
			if (cur == null || cur.behaviour != behaviour)
				return;

			MonoBehaviourUtil.SafeStopCoroutine (this, ref showCardDelayedCoroutine);
			MonoBehaviourUtil.SafeStopCoroutine (this, ref showTooltipsDelayedCoroutine);

			var card = cur.card;
			if (card != null)
			{
				// Add to hiding list
				if (cur.temp)
					hiding.Add (card);
				
				card.HideTooltipCollection (true);
				// Hiding is skipped while the card is zoom-locked, so the zoomed view is not
				// collapsed from under the player.
				if (XDebug.VerifyWarn (!card.ZoomLocked) && XDebug.VerifyWarn (card.gameObject != null))
					card.ShowCard (0f, lerp);
			}

			cur = null;
		}

		#region Cache
		private void Update ()
		{
			// Walks backwards so RemoveAt(i) does not shift entries that have not been visited
			// yet. A temp card moves into the cache only once its GameObject has gone inactive
			// (the hide lerp has finished), so a card still fading out is never handed back to a
			// new preview.
			for (var i = hiding.Count - 1; i >= 0; i--)
			{
				var card = hiding [i];
				if (card == null)
					hiding.RemoveAt (i);
				else if (card.gameObject == null || !card.gameObject.activeSelf)
				{
					hiding.RemoveAt (i);

					// The type is recomputed from the card's components and data. It must match
					// what getCardType(CardData) returns for the same data, or cached cards land
					// in a list that getOrCreateCard never looks in.
					var cardType = getCardType (card); // Not very efficient, but we don't store this to avoid complexity
					if (cardType != CardPrefabType.None)
					{
						List<GameObject> cardsOfType;
						if (!cardCache.TryGetValue (cardType, out cardsOfType))
						{
							cardsOfType = new List<GameObject> ();
							cardCache.Add (cardType, cardsOfType);
						}
						cardsOfType.Add (card.gameObject);
						// Reparents the cached card under the controller so it stays alive when
						// the previous target is destroyed.
						card.transform.SetParent (transform);
					}
				}
			}
		}
		#endregion Cache
		
		#region Delayed Showing
		private BaseCard getCard ()
		{
			if (cur == null)
				return null;

			var card = cur.card;
			// ExistsInScene rules out prefab assets and destroyed objects before the card is
			// touched.
			if (card == null || !card.ExistsInScene() || card.gameObject == null)
				return null;

			return card;
		}

		private bool stillShow ()
		{
			if (cur == null)
				return false;
			if (cur.checkModalStateSelectionDisabled && ModalStates.Instance.IsSelectionDisabled ())
				return false;
			if (cur.stillShow != null && !cur.stillShow ())
				return false;

			return true;
		}

		private IEnumerator doShowCardDelayed ()
		{
			yield return new WaitForSeconds (ShowCardDelay);
			showCardDelayedCoroutine = null;

			var card = getCard ();
			if (card == null || card.gameObject == null)
				yield break;
			
			// The conditions may have changed during the delay. A temp card that will not be shown
			// still goes to the hiding list so it returns to the pool instead of leaking.
			if (!stillShow ())
			{
				// cur cannot be null here: getCard returned a card, and it returns null whenever
				// cur is null.
				if (cur.temp)
					hiding.Add (card);

				yield break;
			}

			showInternal ();
		}		

		private void showInternal ()
		{
			// Previews are suppressed while the game-end modal is up.
			if (ModalStates.Instance.IsActiveAndUnsuppressed (ModalState.GameEnd))
				return;

			var card = getCard ();
			if (card == null || card.gameObject == null)
				return;
			
			// The target can be destroyed while the delay runs. A temp card is then queued for
			// pooling and nothing is shown.
			if (cur.target == null)
			{
				if (cur.temp)
					hiding.Add (card);

				return; // Too late, something has already closed it.
			}
			// Positioning projects through the main camera, so without one the card cannot be
			// placed. It is queued for pooling the same way.
			if (Camera.main == null)
			{
				if (cur.temp)
					hiding.Add (card);

				return; // Huh? All three of these conditions should error/assert before (example: debug configuration issue), but this is a failsafe.
			}

			if (cur.reposition)
				getCardPosition (card, cur.target, out var _, out var _, out var _);
			
			card.SetCastsShadows (false);
			card.UpdateFaceActive ();
			card.ShowCard (1f);

			if (card.HasTooltipCollection)
			{
				// Tooltips start hidden and are only shown after the second delay, so a quick
				// sweep of the pointer does not flash them.
				card.HideTooltipCollection (false);

				// Kick off tooltips coroutine
				MonoBehaviourUtil.SafeStartSingleCoroutine (this, ref showTooltipsDelayedCoroutine, doShowTooltipsDelayed());
			}
		}

		private IEnumerator doShowTooltipsDelayed ()
		{
			yield return new WaitForSeconds (ShowTooltipsDelay);
			showTooltipsDelayedCoroutine = null;
			
			// Checked again after the delay, because the pointer may have left or a modal may have
			// disabled selection.
			var card = getCard ();
			if (card == null || !stillShow ())
				yield break;

			card.ShowTooltipCollection (card.IsZoomed);
		}
		#endregion Delayed Showing

		public static float CameraZOffset => Card.GetSelectionCameraPlaneOffset();

		public static void GetCardPosition(BaseCard card, Transform target, out Vector3 position, out Quaternion rotation, out Vector3 localScale)
		{
			// Without a controller instance, identity values are returned so callers always get
			// defined out parameters.
			if (!SceneSingleton<CardTooltipController>.IsInstantiated)
			{
				position = Vector3.zero;
				localScale = Vector3.one;
				rotation = Quaternion.identity;
				return;
			}

			SceneSingleton<CardTooltipController>.Instance.getCardPosition (card, target, out position, out rotation, out localScale);
		}

		private void getCardPosition (BaseCard card, Transform target, out Vector3 position, out Quaternion rotation, out Vector3 localScale)
		{
			var camera = Camera.main;
			if (camera == null || card == null || !card.ExistsInScene () ||
				card.CardData == null || target == null)
			{
				position = Vector3.zero;
				localScale = Vector3.one;
				rotation = Quaternion.identity;
				return;
			}

			// Projection plane
			var desiredScreenPositionWithZ = camera.ProjectToCameraPlane(target.position, CameraZOffset);
			// Scale and rotation are reset first so that the collider size used by PositionCard is
			// measured facing the camera at unit scale.
			card.transform.localScale = Vector3.one;			
			card.transform.rotation = camera.transform.rotation;

			var cardData = card.CardData;
			var posParams = new CardPositioningParams{
				AllowNudgeY = false // Matches old behaviour
			};
			card.TooltipPosition = CardPositioning.PositionCard (card.gameObject, cardData, card.Abilities, card.Energy, false, false, desiredScreenPositionWithZ, Offset, new CardPosition(card), card.Collider.size, card.HasOrAddCustomTooltips, posParams);

			position = card.transform.position;
			localScale = card.transform.localScale;
			rotation = card.transform.rotation;
		}

		public static bool CardShown(BaseCard card)
		{
			// A ConversionProportion of 0 still counts as shown. Only a negative value or an
			// inactive object counts as hidden.
			return card.LerpToggleCard.ConversionProportion >= 0.0f && card.gameObject.activeSelf;
		}

		public bool CardShownOrPendingShow (BaseCard card)
		{
			// Also true while the card waits on the show delay, because cur already holds it.
			return (card.LerpToggleCard.ConversionProportion >= 0.0f && card.gameObject.activeSelf) || (cur != null && cur.card == card);
		}

		public bool IsCurrentCard(BaseCard card)
		{
			return cur != null && cur.card == card;
		}
	}
}
