/*
 * Runs the pack-opening altar, taking a pack from being dropped through dealing and revealing its
 * cards to dismissing them. A drop or an automatic drag calls AnimatePackToSocketAndOpen, which
 * asks the client for the pack's card GUIDs and, at the same time, animates the pack into the
 * socket. Whichever of those two finishes last calls OpenPackAtAlterCenter. The pack's opened
 * event then deals one card into each of the six slots, and players reveal cards by hovering or
 * pressing. Update turns on the Done and Next Pack toggles once every card is revealed or a
 * delayed safety flag is set. OnDonePressed hides the cards, and OnCardsHidden clears them and
 * ends the reveal state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class PackOpenAltar : MonoBehaviour, IEditorCardContainer
	{
		/// <summary>
		/// Seconds to wait, once every slot is revealing or further, before showDoneButtonSafety is
		/// set and Done can be pressed without every card being fully revealed.
		/// </summary>
		public float UiDelayAfterPackOpen = 2.5f;

		private static readonly int animatorParamPackDragging = Animator.StringToHash("PackDragging");
		private static readonly int animatorParamThreatenOpen = Animator.StringToHash("ThreatenOpen");
		private static readonly int animatorParamOpen = Animator.StringToHash("Open");
		private static readonly int animatorParamRevealingCards = Animator.StringToHash("RevealingCards");
		private static readonly int animatorParamHidingCards = Animator.StringToHash("HidingCards");

		public Transform PackSocket;

		public PackOpenCard PackOpenCard0;
		public PackOpenCard PackOpenCard1;
		public PackOpenCard PackOpenCard2;
		public PackOpenCard PackOpenCard3;
		public PackOpenCard PackOpenCard4;
		public PackOpenCard PackOpenCard5;
		public Canvas PackOpenCardCanvas;
		public CanvasGroup PackOpenCardCanvasGroup;

		public ProxyButton DoneButton;
		public LerpToggleBase DoneLerpToggle;
		public ProxyButton NextPackButton;
		public LerpToggleBase NextPackLerpToggle;

		public Animator Animator;

		public Transform zoomTarget;

		/// <summary>
		/// Card GUIDs returned by the server for the pack being opened. It is null until they
		/// arrive, and AnimatePackToCenterFinished uses that null to know the data is still
		/// pending.
		/// </summary>
		private List<GUID> cardGuids;
		/// <summary>
		/// Slots in fixed order 0 to 5, built in Start. Index i here matches the order in which
		/// cards are dealt and added to cards.
		/// </summary>
		private PackOpenCard[] packOpenCards;
		/// <summary>
		/// Spawned editor cards in deal order, so cards[i] normally belongs to packOpenCards[i].
		/// ClearCards destroys and empties the list.
		/// </summary>
		private readonly List<EditorCard> cards = new List<EditorCard>();
		private BaseEditorCard selectedCard;
		/// <summary>
		/// Counts OnRevealing calls since the last deal began. Once it reaches the slot count, the
		/// done-button timer is tried.
		/// </summary>
		private int revealingCount = 0;
		private PackOpenCard lastClickCard;
		/// <summary>
		/// Together with lastClickCard, this detects a double click on the same revealed card.
		/// </summary>
		private float lastClickTime;
		/// <summary>
		/// Not null only while the delayed safety timer is pending, which stops a second timer from
		/// starting.
		/// </summary>
		private Coroutine doneButtonVisibleWatchDogCoroutine = null;
		private bool showDoneButtonSafety;

		/// <summary>
		/// The number of slots, which is 6 with the array built in Start.
		/// </summary>
		private int ExpectedPackCount { get { return packOpenCards.Length; } }

		public BaseEditorCard SelectedCard
		{
			get { return selectedCard; }
			set
			{
				// Only null or EditorCard values are accepted, because the value is stored through
				// an EditorCard cast.
				XDebug.Verify(value == null || value as EditorCard != null, ParamGuard.Default);
				if (selectedCard != value)
				{
					// The previous selection is kept only when the value actually changes, so
					// setting the same card twice keeps the earlier LastSelectedCard.
					LastSelectedCard = selectedCard;
					selectedCard = value as EditorCard;
				}
			}
		}
		public BaseEditorCard LastSelectedCard { get; private set; }

		bool hasAnotherPackOfSameType()
		{
			var packOpeningStack = PackOpeningController.Instance.LastPackOpeningStack;
			// True when the stack the last pack came from still has packs left. This drives
			// whether Next Pack is shown.
			return packOpeningStack != null && packOpeningStack.Quantity > 0;
		}

		private void Start()
		{
			// The slot order here fixes deal order, hide order and the wrap-around used by
			// GetPrevCard and GetNextCard.
			packOpenCards = new PackOpenCard[]
			{
				PackOpenCard0,
				PackOpenCard1,
				PackOpenCard2,
				PackOpenCard3,
				PackOpenCard4,
				PackOpenCard5
			};

			if (XDebug.Verify(DoneLerpToggle != null, ParamGuard.Default))
			{
				DoneLerpToggle.SnapTo(0);
			}

			if (XDebug.Verify(NextPackLerpToggle != null, ParamGuard.Default))
			{
				NextPackLerpToggle.SnapTo(0);
			}

			if (XDebug.Verify(PackOpenCardCanvas != null, ParamGuard.Default))
			{
				// The card canvas stays active but is made invisible and ignores clicks until a
				// pack actually opens.
				PackOpenCardCanvas.gameObject.SetActive(true);
			}

			if (XDebug.Verify(PackOpenCardCanvasGroup != null, ParamGuard.Default))
			{
				PackOpenCardCanvasGroup.interactable = false;
				PackOpenCardCanvasGroup.blocksRaycasts = false;
				PackOpenCardCanvasGroup.alpha = 0.0f;
			}
		}

		void Update()
		{
			// Done is pressable when no card is zoomed and either every slot is Revealed or the
			// delayed safety flag has fired.
			bool isDonePressable = !ModalStates.Instance.IsActive(ModalState.CardZoom) && (showDoneButtonSafety || AreAllCardsRevealed());

			// The toggle is written only when its state differs, so it is not re-triggered every
			// frame.
			if (XDebug.Verify(DoneLerpToggle != null, ParamGuard.Default) &&
				DoneLerpToggle.IsOn != isDonePressable)
			{
				DoneLerpToggle.IsOn = isDonePressable;
			}

			bool nextPackShowable = isDonePressable && hasAnotherPackOfSameType();

			if (XDebug.Verify(NextPackLerpToggle != null, ParamGuard.Default) &&
				NextPackLerpToggle.IsOn != nextPackShowable)
			{
				NextPackLerpToggle.IsOn = nextPackShowable;
			}

			// Space acts as a shortcut for Next Pack, but only after the safety delay, even if all
			// cards are already revealed.
			if (nextPackShowable && showDoneButtonSafety && Input.GetKey(KeyCode.Space))
			{
				OnDonePressed(true);
			}
		}

		
		#region IDropTarget

		public void OnDropTargetDrop(PointerEventData eventData)
		{
			// Only a stack that currently owns the CardPackDragging modal state can be opened
			// here. It is remembered as the last stack so Next Pack can draw from it.
			var packOpeningStack = ModalStates.Instance.GetActorForState<PackOpeningStack>(ModalState.CardPackDragging);
			if (packOpeningStack != null)
			{
				PackOpeningController.Instance.LastPackOpeningStack = packOpeningStack;
				AnimatePackToSocketAndOpen(packOpeningStack.DraggingPack, PackOpeningController.Instance.PackToSocketTimeDragDrop);
			}
		}
		
		#endregion

		public void AnimatePackToSocketAndOpen(CardPack pack, float animateToSocketTime)
		{
			if (XDebug.Verify(pack != null, ParamGuard.Default))
			{
				CcgUtil.SetLayerRecursively(pack.gameObject, Layers.AboveOverlay);

				// open the pack
				Animator.SetTrigger(animatorParamOpen);
				Animator.SetBool(animatorParamRevealingCards, true);
				// Cleared before the request so that, if the socket animation finishes first,
				// AnimatePackToCenterFinished sees no data and waits instead of opening with an
				// earlier pack's GUIDs.
				this.cardGuids = null;
				GlobalSingleton<ClientController>.Instance.OpenPack(pack.ItemTypeGuid, (List<GUID> cardGuids, string error) => { OnPackDataReceived(pack, cardGuids, error); }, PackOpeningController.Instance.DebugCardFetchDelay);
				pack.Opened = true;

				// set ui state
				ModalStates.Instance.Set(ModalState.PackOpening);

				// Resetting every slot before the new pack opens puts cards from a previous pack
				// back to their initial state.
				foreach (var openPackCard in packOpenCards)
				{
					openPackCard.ResetCard();
				}

				// animate the pack to the front 'socket'
				var nodes = new AnimPath.Node(PackSocket.position, PackSocket.rotation, animateToSocketTime);
				// A single node moves the pack to the socket over animateToSocketTime seconds. The
				// finish callback is also requested on destroy, disable and cancel.
				AnimPath.Animate(pack.gameObject, nodes.AsEnmerable(), () => AnimatePackToCenterFinished(pack),
					AnimPath.PathFlags.CallFinishOnDestroy | AnimPath.PathFlags.CallFinishOnDisable | AnimPath.PathFlags.CallFinishOnCancel |
					AnimPath.PathFlags.CallFinishOnAppend | AnimPath.PathFlags.DisallowAppend | AnimPath.PathFlags.DestroyOnDisable |
					AnimPath.PathFlags.EaseIn);
			}
		}

		void AnimatePackToCenterFinished(CardPack pack)
		{
			// Marks one half of the rendezvous. OnPackDataReceived checks this flag when the data
			// half arrives.
			pack.MovedToSocket = true;

			if (cardGuids != null)
			{
				OpenPackAtAlterCenter(pack);
			}
		}

		/// <summary>
		/// Reached once both the card GUIDs and the socket arrival are in. It starts the pack's
		/// open animation, whose OnOpenedEvent leads to the deal, and readies the canvas and
		/// buttons for a new reveal.
		/// </summary>
		void OpenPackAtAlterCenter(CardPack pack)
		{
			if (XDebug.Verify(pack != null, ParamGuard.Default))
			{
				// play sounds
				GlobalSingleton<AudioData>.Instance.PackOpeningDropPack?.Play2D();
				GlobalSingleton<AudioData>.Instance.PackOpeningOpenPack?.Play2D();

				Animator.SetBool(animatorParamThreatenOpen, false);
				// Unsubscribed in SpawnCardsAndMoveToPositionCoroutine, so each opening adds
				// exactly one handler for its own pack.
				pack.OnOpenedEvent += OnPackOpened;
				pack.AnimateOpen();

				// enable card canvas group, where our cards are spawned
				if (XDebug.Verify(PackOpenCardCanvasGroup != null))
				{
					PackOpenCardCanvasGroup.interactable = true;
					PackOpenCardCanvasGroup.blocksRaycasts = true;
					PackOpenCardCanvasGroup.alpha = 1.0f;
				}

				// destroy any existing cards
				ClearCards();

				// The safety flag and any pending timer are reset so Done cannot become pressable
				// early because of the previous pack.
				showDoneButtonSafety = false;
				MonoBehaviourUtil.SafeStopCoroutine(this, ref doneButtonVisibleWatchDogCoroutine);

				if (XDebug.Verify(DoneButton != null))
				{
					DoneButton.Instance.Interactable = true;
				}

				if (DoneLerpToggle)
				{
					DoneLerpToggle.SnapTo(0);
				}

				if (XDebug.Verify(NextPackButton != null))
				{
					NextPackButton.Instance.Interactable = true;
					// Next Pack is hidden entirely when the last stack has no packs left. Update
					// separately lerps its visibility.
					NextPackButton.gameObject.SetActive(hasAnotherPackOfSameType());
				}

				if (NextPackLerpToggle)
				{
					NextPackLerpToggle.SnapTo(0);
				}
			}
		}

		void OnPackDataReceived(CardPack pack, List<GUID> cardGuids, string error)
		{
			// On an error or a missing list the method returns early, so cardGuids stays null and
			// the pack is never opened.
			if (!XDebug.Verify(string.IsNullOrEmpty(error) && cardGuids != null))
			{
				return;
			}

			this.cardGuids = cardGuids;

			// randomize the order
			Algorithm.Shuffle(cardGuids, new Rng(Rng.GetClockSeed()), 0, -1);

			// make sure pack order is randomized before cards set up
			for (int i = 0; i < cardGuids.Count; ++i)
			{
				if (cards.IsValidIdx(i))
				{
					packOpenCards[i].Initialize(this, cards[i]);
				}
			}

			// was the client faster than card data fetch?
			if (pack.MovedToSocket)
			{
				OpenPackAtAlterCenter(pack);
			}
		}

		void OnPackOpened(object sender, System.EventArgs args)
		{
			StartCoroutine(
				SpawnCardsAndMoveToPositionCoroutine(sender as CardPack));
		}

		/// <summary>
		/// Deals cards one slot at a time. Each card's path holds still for its own dealDelay
		/// before moving. For example, with PackCardDelayBeforeDeal 1 and
		/// PackCardDelayBetweenDealtCards 0.2, card 0 is spawned at t=0 and moves at t=1, and card
		/// 1 is spawned at t=1 and moves at t=1.2.
		/// </summary>
		IEnumerator SpawnCardsAndMoveToPositionCoroutine(CardPack pack)
		{
			revealingCount = 0;
			Vector3 cardSpawnTarget = Vector3.zero;

			if (XDebug.Verify(pack != null, ParamGuard.Default))
			{
				cardSpawnTarget = pack.CardSpawnTarget.position;
				pack.OnOpenedEvent -= OnPackOpened;

				//
				// hide the pack. we do this because we used to let the
				// pack hang around until all cards are revealed or
				// discarded. it was deemed not right, because we might
				// get into 'cut-off' or 'too small' positions on the
				// reveals. so i think they don't want the pack being
				// visable while the cards are flipping around.
				//
				StartCoroutine(DestroyPackDelayed(pack));
			}

			// The reveal state is set before PackOpening is cleared.
			ModalStates.Instance.Set(ModalState.PackOpenRevealCards);
			ModalStates.Instance.Clear(ModalState.PackOpening);

			for (int ii = 0; ii < packOpenCards.Length; ii++)
			{
				float dealDelay = (ii == 0) ? PackOpeningController.Instance.PackCardDelayBeforeDeal : PackOpeningController.Instance.PackCardDelayBetweenDealtCards;
				SpawnCardAndMoveToPosition(
					cardSpawnTarget,
					ii,
					dealDelay);
				yield return new WaitForSeconds(dealDelay);
			}
		}

		/// <summary>
		/// Creates the editor card for slot ii from cardGuids[ii], plays it out of the pack from
		/// the spawn point to the slot's origin, and schedules the deal sound. Any failed check
		/// skips that slot.
		/// </summary>
		void SpawnCardAndMoveToPosition(Vector3 cardSpawnTarget, int ii, float dealDelay)
		{
			var packOpenCard = GetPackOpenCard(ii);
			if (XDebug.Verify(packOpenCard != null))
			{
				if (XDebug.Verify(cardGuids != null && cardGuids.IsValidIdx(ii)))
				{
					var cardData = CardDatabase.Instance.GetCardData(cardGuids[ii]);
					if (XDebug.Verify(cardData != null))
					{
						//
						// spawn the editorcard
						// 
						var editorCard = InstantiateEditorCard(cardData, cardSpawnTarget, packOpenCard);

						editorCard.info = new EditorCardInfo(cardGuids[ii]);
						editorCard.Setup(false);
						editorCard.HideCount();

						//
						// activate openpackcard object before initialize. we need to insert the
						// editorcard into the hierarchy to we can calc bounds for any effects of sub emitters.
						//
						packOpenCard.SetActive(true);
						packOpenCard.Initialize(this, editorCard);
						packOpenCard.StartAnimatingOutOfPack();

						editorCard.transform.localPosition = Vector3.zero;

						//
						// animate the card to the front and center
						//
						packOpenCard.CardRootMotion.position = cardSpawnTarget;

						// Both start and end values are read after the root is placed at the spawn
						// point. Position and rotation therefore start at the spawn point, the
						// move ends at local zero, and only the scale grows from
						// PackOpenCardScaleStart to the slot's own scale.
						var nodeStartPosition = packOpenCard.CardRootMotion.localPosition;
						var nodeStartRotation = packOpenCard.CardRootMotion.rotation;
						var nodeStartScale = Vector3.one * PackOpeningController.Instance.PackOpenCardScaleStart;
						
						var nodeEndPosition = packOpenCard.CardRootMotion.localPosition;
						var nodeEndRotation = packOpenCard.CardRootMotion.rotation;
						var nodeEndScale = packOpenCard.CardRootMotion.localScale;

						var packOpeningController = PackOpeningController.Instance;
						// Travel time is distance over speed. For example, a spawn point 300 units
						// from the slot origin with PackCardsTravelSpeed 600 gives 0.5 seconds of
						// movement after the hold.
						var duration = Vector3.Distance(nodeEndPosition, Vector3.zero) / packOpeningController.PackCardsTravelSpeed;

						// The first two nodes share a pose, so the card waits at the spawn point
						// until dealDelay, then eases to the slot by dealDelay plus duration.
						var nodes = new []
						{
							new AnimPath.Node(nodeStartPosition, nodeStartRotation, nodeStartScale, 0f),
							new AnimPath.Node(nodeStartPosition, nodeStartRotation, nodeStartScale, dealDelay),
							new AnimPath.Node(Vector3.zero, nodeEndRotation, nodeEndScale, dealDelay + duration)
						};

						AnimPath.Animate(
							packOpenCard.CardRootMotion.gameObject,
							nodes,
							packOpenCard.OnAnimatedOutOfPack,
							AnimPath.PathFlags.CallFinishOnDestroy | AnimPath.PathFlags.CallFinishOnDisable | AnimPath.PathFlags.CallFinishOnCancel |
							AnimPath.PathFlags.CallFinishOnAppend | AnimPath.PathFlags.DisallowAppend | AnimPath.PathFlags.DestroyOnDisable |
							AnimPath.PathFlags.PositionLocal | AnimPath.PathFlags.EaseIn);

						// The deal sound is offset from the moment the card starts moving by
						// PackCardDealCardSoundOffset.
						MonoBehaviourUtil.DoAfterDelay(this, dealDelay + packOpeningController.PackCardDealCardSoundOffset, () =>
							{
								GlobalSingleton<AudioData>.Instance.PackOpeningDealCard?.Play2D();
							});
					}
				}
			}
		}

		/// <summary>
		/// 
		/// The pack was released, when its done playing the open animation
		/// hide the pack.
		/// 
		/// </summary>
		IEnumerator DestroyPackDelayed(CardPack pack)
		{
			yield return new WaitForSeconds(PackOpeningController.Instance.DestroyPackAfterOpenDelay);

			if (XDebug.Verify(pack != null))
			{
				// Destroy runs only if the pack object still exists after the wait.
				Destroy(pack.gameObject);
			}
		}

		/// <summary>
		/// Builds a face-down card under the slot's CardParent with this altar as its container.
		/// The card is appended to cards, so the call order sets the card indices.
		/// </summary>
		EditorCard InstantiateEditorCard(CardData cardData, Vector3 spawnTarget, PackOpenCard packOpenCard)
		{
			var editorCard = EditorCard.InstantiateEditorCard(cardData.IsFullArt, packOpenCard.CardParent);
			editorCard.transform.localScale = Vector3.one;
			editorCard.container = this;
			editorCard.SetActive(true);

			CcgUtil.SetLayerRecursively(editorCard.gameObject, Layers.AboveOverlay);

			editorCard.HideCount();
			editorCard.SetupCardback(GlobalSingleton<ClientController>.Instance.FavoriteCardback);

			cards.Add(editorCard);

			return editorCard;
		}

		public bool AreAllCardsWaitingForRevealOrFurther()
		{
			// A null slot makes this false, and so does any slot still before WaitingForReveal.
			return packOpenCards.All(c => c != null && c.RevealState >= PackOpenCard.RevealStateT.WaitingForReveal);
		}

		public bool AreAllCardsRevealingOrFurther()
		{
			return packOpenCards.All(c => c != null && c.RevealState >= PackOpenCard.RevealStateT.Revealing);
		}

		public bool AreAllCardsRevealed()
		{
			// This is the check Update uses to allow Done without waiting for the safety timer.
			return packOpenCards.All(c => c != null && c.RevealState == PackOpenCard.RevealStateT.Revealed);
		}

		public bool AreAllCommonsAndUncommonsRevealed()
		{
			Func<PackOpenCard, bool> isCommonOrUncommon = (packOpenCard) =>
			{
				// A slot without a card counts as Epic, so it is left out of the commons
				// check.
				var rarity = packOpenCard?.EditorCard?.Rarity ?? CardRarity.Epic;
				return rarity == CardRarity.Common || rarity == CardRarity.Uncommon;
			};
			return packOpenCards
				.Where(isCommonOrUncommon)
				.All(c => c.RevealState == PackOpenCard.RevealStateT.Revealed);
		}
		
		public void OnRevealing(PackOpenCard revealedCard)
		{
			// Called once per slot that starts revealing. When the count reaches 6 the timer is
			// tried, and that try still requires every slot to be revealing or further.
			revealingCount++;
			if (revealingCount >= ExpectedPackCount)
			{
				TrySetDoneButtonVisableSafety();
			}
		}

		public void OnRevealed(PackOpenCard revealedCard)
		{
		}

		/// <summary>
		/// Any card zoom is cleared before destroying cards that can be unzoomed, so the CardZoom
		/// modal state does not outlive the card it refers to.
		/// </summary>
		void ClearCards()
		{
			// unload cards
			foreach (var card in cards)
			{
				// The zoom state is cleared before the card is destroyed so the modal does not
				// keep pointing at a destroyed card.
				if (card.CanBeUnzoomed())
				{
					ModalStates.Instance.Clear(ModalState.CardZoom);
				}
				Destroy(card.gameObject);
			}
			cards.Clear();
		}

		PackOpenCard GetPackOpenCard(int index)
		{
			if (XDebug.Verify(index >= 0))
			{
				if (XDebug.Verify(index < packOpenCards.Length))
				{
					return packOpenCards[index];
				}
			}

			return null;
		}

		/// <summary>
		/// Passing true also opens the next pack from the last stack once hiding ends. Presses made
		/// while a card is zoomed are ignored.
		/// </summary>
		public void OnDonePressed(bool nextPack)
		{
			// block clicking buttons while zoomed
			if (ModalStates.Instance.IsActive(ModalState.CardZoom))
			{
				return;
			}

			// disable buttons
			if (XDebug.Verify(DoneButton != null))
			{
				DoneButton.Instance.interactable = false;
			}
			if (XDebug.Verify(NextPackButton != null))
			{
				NextPackButton.Instance.interactable = false;
			}

			if (XDebug.Verify(Animator != null))
			{
				Animator.SetBool(animatorParamHidingCards, true);
				Animator.SetBool(animatorParamRevealingCards, false);
			}

			// Stopping the timer here keeps a late safety callback from re-arming Done while the
			// cards hide.
			showDoneButtonSafety = false;
			MonoBehaviourUtil.SafeStopCoroutine(this, ref doneButtonVisibleWatchDogCoroutine);
			StartCoroutine(HideCardsCoroutine(nextPack));
		}

		IEnumerator HideCardsCoroutine(bool nextPack)
		{
			// Each slot is hidden in order with HideDelayBetweenCards between them. The next pack
			// is requested only after the last hide plus NextPackDelay.
			foreach (var packOpenCard in packOpenCards)
			{
				packOpenCard.Hide();
				yield return new WaitForSeconds(PackOpeningController.Instance.HideDelayBetweenCards);
			}

			if (nextPack)
			{
				yield return new WaitForSeconds(PackOpeningController.Instance.NextPackDelay);

				PackOpeningController.Instance.LastPackOpeningStack?.AutoDragAndOpenPack();
			}
		}

		/// <summary>
		/// Resets the altar for the next opening: it destroys the spawned cards, lerps both buttons
		/// out, makes the card canvas invisible and unclickable, and ends the reveal modal state.
		/// </summary>
		public void OnCardsHidden()
		{
			Animator.SetBool(animatorParamHidingCards, false);

			ClearCards();

			if (XDebug.Verify(DoneLerpToggle != null))
			{
				DoneLerpToggle.LerpTo(0);
			}
			if (XDebug.Verify(NextPackLerpToggle != null))
			{
				NextPackLerpToggle.LerpTo(0);
			}

			// block card clicks
			if (XDebug.Verify(PackOpenCardCanvasGroup != null))
			{
				PackOpenCardCanvasGroup.interactable = false;
				PackOpenCardCanvasGroup.blocksRaycasts = false;
				PackOpenCardCanvasGroup.alpha = 0.0f;
			}

			// set ui state
			ModalStates.Instance.Clear(ModalState.PackOpenRevealCards);

			PackOpeningController.Instance.CleanupEmptyStacks();
		}

		public void OnPackDragBegin()
		{
			// Slots are deactivated while a new pack is dragged so leftover cards do not show
			// behind it.
			foreach (var card in packOpenCards)
			{
				card.SetActive(false);
			}

			Animator.SetBool(animatorParamPackDragging, true);
		}

		public void OnPackDragEnd()
		{
			Animator.SetBool(animatorParamPackDragging, false);
		}

		#region IDropTarget
		/// <summary>
		/// While a pack is being dragged, entering the altar sets ThreatenOpen on both the pack and
		/// this animator. Leaving clears it, and OpenPackAtAlterCenter also clears the animator
		/// flag.
		/// </summary>
		public void OnDropTargetPointerEnter(PointerEventData eventData)
		{
			var packOpeningStack = ModalStates.Instance.GetActorForState<PackOpeningStack>(ModalState.CardPackDragging);
			if (packOpeningStack != null)
			{
				var cardPack = packOpeningStack.DraggingPack;
				if (XDebug.Verify(cardPack != null))
				{
					cardPack.ThreatenOpen(true);
					OnThreatenOpen(true);
				}
			}
		}

		public void OnDropTargetPointerExit(PointerEventData eventData)
		{
			var packOpeningStack = ModalStates.Instance.GetActorForState<PackOpeningStack>(ModalState.CardPackDragging);
			if (packOpeningStack != null)
			{
				var cardPack = packOpeningStack.DraggingPack;
				if (XDebug.Verify(cardPack != null))
				{
					cardPack.ThreatenOpen(false);
					OnThreatenOpen(false);
				}
			}
		}

		public void OnThreatenOpen(bool isThreatenOpen)
		{
			Animator.SetBool(animatorParamThreatenOpen, isThreatenOpen);
		}
		#endregion

		/// <summary>
		/// Unselects the old card before selecting the new one, and passing null just clears the
		/// selection. SelectedCard is read back after assignment because the setter stores the
		/// value as an EditorCard.
		/// </summary>
		public void Select(BaseEditorCard card)
		{
			var oldSelectedCard = SelectedCard;
			SelectedCard = card;
			if (oldSelectedCard != null)
			{
				oldSelectedCard.Unselect();
			}
			if (SelectedCard != null)
			{
				SelectedCard.Select();
			} 
		}

		#region EventListener

		/// <summary>
		/// These card-level callbacks are left empty. Hover, press and click on the altar go
		/// through the OnPackOpenCard methods below.
		/// </summary>
		public void OnPointerEnter(PointerEventData eventData, BaseEditorCard card)
		{
		}

		public void OnPointerExit(PointerEventData eventData, BaseEditorCard card)
		{
		}

		public void OnPointerClick(PointerEventData eventData, BaseEditorCard card)
		{
		}

		/// <summary>
		/// Hovering selects the slot's card unless a card is zoomed or the card is still being
		/// pulled from the pack. A common or uncommon waiting for reveal flips right away, while
		/// rarer cards only show a threatened reveal.
		/// </summary>
		public void OnPackOpenCardPointerEnter(PointerEventData data, PackOpenCard packOpenCard)
		{
			if (!ModalStates.Instance.IsActive(ModalState.CardZoom) &&
				packOpenCard != null &&
				packOpenCard.RevealState != PackOpenCard.RevealStateT.PullingFromPack)
			{
				Select(packOpenCard.EditorCard);

				// only commons and uncommons always fume on hover
				if ((packOpenCard.RevealState == PackOpenCard.RevealStateT.WaitingForReveal) &&
					packOpenCard.EditorCard != null && packOpenCard.EditorCard.setupAsGuid.IsValid)
				{
					// common and uncommons are the only revealed ones that always fume on hover
					if (packOpenCard.EditorCard.Rarity < CardRarity.Rare)
					{
						var flipDirRight = true;

						Vector2 localCursor;
						// The flip direction follows the half of the slot under the cursor. For
						// example, a local x of -20 flips left. If the point cannot be mapped, the
						// flip defaults to right.
						if (RectTransformUtility.ScreenPointToLocalPointInRectangle(packOpenCard.GetComponent<RectTransform>(), data.position, Camera.main, out localCursor))
						{
							flipDirRight = (localCursor.x > 0f);
						}
						
						packOpenCard.Reveal(flipDirRight);

						// We don't care about the animation of common and uncommon card,
						// so just wait until the fume animation is finished to display button
						TrySetDoneButtonVisableSafety();
					}
					else
					{
						packOpenCard.ThreatenReveal(true);
					}
				}
			}
		}

		/// <summary>
		/// Starts at most one delayed timer, and only once every slot is revealing or further. When
		/// the timer fires, showDoneButtonSafety is set and the timer handle is cleared.
		/// </summary>
		void TrySetDoneButtonVisableSafety()
		{
			if (doneButtonVisibleWatchDogCoroutine == null)
			{
				if (AreAllCardsRevealingOrFurther())
				{
					// Some cards, which aren't commons or uncommons, take time to be revealed.
					// Display doneButton after delay to avoid click without watching all revealed cards.
					doneButtonVisibleWatchDogCoroutine = MonoBehaviourUtil.DoAfterDelay(this, UiDelayAfterPackOpen, () => DoneButtonVisableSafetyCo());
				}
			}
		}

		void DoneButtonVisableSafetyCo()
		{
			showDoneButtonSafety = true;
			doneButtonVisibleWatchDogCoroutine = null;
		}

		public void OnPackOpenCardPointerExit(PointerEventData data, PackOpenCard packOpenCard)
		{
			if (!ModalStates.Instance.IsActive(ModalState.CardZoom))
			{
				if (packOpenCard != null && packOpenCard.RevealState == PackOpenCard.RevealStateT.WaitingForReveal)
				{
					packOpenCard.ThreatenReveal(false);
				}

				Select(null);
			}
		}

		/// <summary>
		/// A press reveals a card waiting for reveal, whatever its rarity, with a fixed flip
		/// direction.
		/// </summary>
		public void OnPackOpenCardPointerDown(PointerEventData data, PackOpenCard packOpenCard)
		{
			if (!ModalStates.Instance.IsActive(ModalState.CardZoom) &&
				packOpenCard != null && packOpenCard.EditorCard != null)
			{
				if (packOpenCard.EditorCard.Guid.IsValid &&
					packOpenCard.RevealState == PackOpenCard.RevealStateT.WaitingForReveal)
				{
					packOpenCard.Reveal(false);

					TrySetDoneButtonVisableSafety();
				}
			}
		}

		/// <summary>
		/// While a card is zoomed, any click only unzooms. Otherwise, two left clicks on the same
		/// revealed card within DoublePressTimeSensitivity zoom it.
		/// </summary>
		public void OnPackOpenCardPointerClick(PointerEventData eventData, PackOpenCard packOpenCard)
		{
			if (ModalStates.Instance.IsActive(ModalState.CardZoom))
			{
				ModalStates.Instance.Clear(ModalState.CardZoom);
				return;
			}

			if (packOpenCard.RevealState == PackOpenCard.RevealStateT.Revealed)
			{
				// did the user decide to zoom on this card?
				if (XDebug.Verify(packOpenCard.EditorCard != null) && eventData.button == PointerEventData.InputButton.Left)
				{
					if (Time.time < lastClickTime + InputNormalizer.DoublePressTimeSensitivity
						&& lastClickCard == packOpenCard)
					{
						Zoom(packOpenCard);

						// Clearing the record first stops the pair that triggered the zoom from
						// counting toward another double click.
						ClearDoubleClick();
					}

					// set last click info
					lastClickTime = Time.time;
					lastClickCard = packOpenCard;
				}
			}
		}

		void OnGUI()
		{
			// Scrolling down unzooms a zoomed card. Scrolling up zooms the selected card, but only
			// if its slot is Revealed.
			if (Event.current.type == EventType.ScrollWheel)
			{
				if (Input.GetAxis("Mouse ScrollWheel") < 0)
				{
					if (ModalStates.Instance.IsActive(ModalState.CardZoom))
					{
						ModalStates.Instance.Clear(ModalState.CardZoom);
						return;
					}
				}
				else if (Input.GetAxis("Mouse ScrollWheel") > 0)
				{
					if (!ModalStates.Instance.IsActive(ModalState.CardZoom) && SelectedCard != null)
					{
						var openCard = GetPackOpenCard(SelectedCard);
						if (openCard != null)
						{
							if (openCard.RevealState == PackOpenCard.RevealStateT.Revealed)
							{
								Zoom(openCard);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Records the card's world pose and parent, then reparents it to zoomTarget while keeping
		/// its world position, and opens the CardZoom modal. The modal's close callback reparents
		/// the card back and lerps it to the recorded pose.
		/// </summary>
		void Zoom(PackOpenCard packOpenCard)
		{
			Vector3 pos = packOpenCard.EditorCard.transform.position;
			Quaternion rot = packOpenCard.EditorCard.transform.rotation;
			Vector3 sca = packOpenCard.EditorCard.transform.lossyScale;
			Transform cardParent = packOpenCard.EditorCard.transform.parent;

			packOpenCard.EditorCard.transform.SetParent(zoomTarget, true);

			ModalStates.Instance.Set(
				ModalState.CardZoom,
				packOpenCard,
				() =>
				{
					packOpenCard.EditorCard.transform.SetParent(cardParent, true);

					Action<bool> finishedAfterUnzoomLerp = (b) =>
					{
						packOpenCard.EditorCard.DisableInteractableHighlight();
						packOpenCard.SetHideEffects(false);

						// Will need to re-enable the current pointer highlight if we're still over a card
						var pointerCard = getPointerOverCard();

						if (pointerCard != null && pointerCard != SelectedCard)
						{
							OnPackOpenCardPointerEnter(
								new PointerEventData(EventSystem.current),
								pointerCard
							);
						}
					};

					packOpenCard.EditorCard.Unzoom(pos, rot, sca,
						GlobalSingleton<GameDatabase>.Instance.uiData.EditorUnzoomSpeed,
						finishedAfterUnzoomLerp);
				});

			packOpenCard.SetHideEffects(true);
			
			packOpenCard.EditorCard.Zoom(
				zoomTarget,
				null,
				GlobalSingleton<GameDatabase>.Instance.uiData.EditorZoomSpeed,
				null
			);
		}

		void ClearDoubleClick()
		{
			lastClickTime = float.NegativeInfinity;
			lastClickCard = null;
		}

		PackOpenCard getPointerOverCard()
		{
			foreach (var card in packOpenCards)
			{
				if (card.EditorCard != null && card.EditorCard.IsPointerInside())
				{
					return card;
				}
			}

			return null;
		}
		#endregion

		#region IDragListener

		/// <summary>
		/// The altar takes no part in card dragging, so these drag callbacks are left empty.
		/// </summary>
		public void OnInitializePotentialDrag(PointerEventData eventData, BaseEditorCard card)
		{
		}

		public void OnBeginDrag(PointerEventData eventData, BaseEditorCard card)
		{
		}

		public void OnDrag(PointerEventData eventData, BaseEditorCard card)
		{
		}

		public void OnEndDrag(PointerEventData eventData, BaseEditorCard card)
		{
		}
		#endregion

		#region IPointerEventListener
		public void OnPointerDown(PointerEventData eventData, BaseEditorCard card)
		{
		}

		public void OnPointerUp(PointerEventData eventData, BaseEditorCard card)
		{
		}

		/// <summary>
		/// Cards on the altar are never reported as dragging.
		/// </summary>
		public bool IsDraggingCard { get { return false; } }

		public ParticleSystem NewCardVfx { get { return null; } }
		#endregion

		#region IEditorCardContainer Implementation
		
		/// <summary>
		/// Puts an unzoomed card back at its slot origin with no rotation, on the layer drawn above
		/// the overlay.
		/// </summary>
		public void OnUnzoomed(BaseEditorCard card)
		{
			if (XDebug.Verify(card != null))
			{
				card.transform.localPosition = Vector3.zero;
				card.transform.localRotation = Quaternion.identity;

				CcgUtil.SetLayerRecursively(card.gameObject, Layers.AboveOverlay);
			}
		}

		public bool IsFullyInView(BaseEditorCard card)
		{
			return true;
		}

		public void ScrollToTarget(BaseEditorCard card, bool instant)
		{
		}

		public void SetLastSelectedCard(BaseEditorCard card)
		{
			LastSelectedCard = card;
		}

		public BaseEditorCard GetPrevCard(BaseEditorCard card, bool row, bool wrap)
		{
			return GetCardWithOffset(card, -1);
		}

		public BaseEditorCard GetNextCard(BaseEditorCard card, bool row, bool wrap)
		{
			return GetCardWithOffset(card, 1);
		}

		/// <summary>
		/// The offset wraps within the six slots. For example, slot 0 with delta -1 gives (0 - 1 +
		/// 6) % 6 = 5. A slot beyond the dealt cards, or a card not found, gives null.
		/// </summary>
		private BaseEditorCard GetCardWithOffset(BaseEditorCard card, int delta)
		{
			int index = IndexOf(card);
			if (index != -1)
			{
				int offsetIndex = (index + delta + packOpenCards.Length) % packOpenCards.Length;
				if (offsetIndex < cards.Count)
				{
					return cards[offsetIndex];
				}
			}
			return null;
		}

		/// <summary>
		/// Matches by reference against each slot's EditorCard and returns -1 for null or a card
		/// that is not found.
		/// </summary>
		private int IndexOf(BaseEditorCard card)
		{
			if (card != null)
			{
				for (int i = 0; i < packOpenCards.Length; ++i)
				{
					if (packOpenCards[i].EditorCard == card)
					{
						return i;
					}
				}
			}
			return -1;
		}

		private PackOpenCard GetPackOpenCard(BaseEditorCard card)
		{
			var index = IndexOf(card);
			if (index >= 0 && index < (packOpenCards.Length))
			{
				return packOpenCards[index];
			}
			return null;
		}

		/// <summary>
		/// The altar reports a fixed canvas scale of 1.
		/// </summary>
		public float GetCanvasScaleFactor()
		{
			return 1;
		}
		#endregion
	}
}
