/*
 * Keeps a per-instance record of game cards and shows one chosen player's cards as a scrolling
 * list of slugs, grouped by base card. InitLibrary and TrackCard feed the record dictionary after
 * shouldTrackCard filters each card, and they set a dirty flag only when a change touches the
 * player being viewed. Update rebuilds the list only while the panel is shown and dirty. A rebuild
 * builds either zone sections under headers or one flat list with deck counts. It reuses old slug
 * objects that match a display guid, destroys the rest, then sorts the slugs and reorders them as
 * siblings under Content. The buttons cycle the viewed player and the sort style, which is saved
 * in PlayerPrefs, slide the panel in or out, and page the scroll view.
 */
using System.Collections.Generic;
using System.Linq;
using BrisaTec.Util;
using Moona;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using static BrisaTec.Ccg.CardTracker.TrackedZone;

namespace BrisaTec.Ccg {

public class CardTracker : XPanel {

	public RectTransform SubPanel;

	public RectTransform Content => ScrollRect.content;

	public ScrollRect ScrollRect;
	public LerpToggleBase ScrollUpButtonLerpToggle;
	public LerpToggleBase ScrollDownButtonLerpToggle;
	/// <summary>
	/// Distance in content units from either scroll end inside which the matching scroll button is
	/// switched off by updateScrollButtonVisibility.
	/// </summary>
	public float ScrollButtonFadeThreshold = 30.0f;

	public Text Name;
	public XUIEventHandler LeftButton;
	public XUIEventHandler RightButton;

	public Text Sort;
	public XUIEventHandler SortButton;
	/// <summary>
	/// Last is only an end marker and never a chosen style: PlayerPrefsSortOrder clamps to Last - 1
	/// and onClickSort wraps when it reaches Last.
	/// </summary>
	private enum SortingStyle {
		Default,
		Cost,
		Alpha,
		Last
	};

	public Text DeckCount;

	public XButton SideButton;

	/// <summary>
	/// Scaled by viewport height / 500 in pageScrollVelocity; MaxPageScrollVelocity caps the
	/// velocity that repeated page presses build up.
	/// </summary>
	public float PageScrollVelocity = 2000f;
	public float MaxPageScrollVelocity = 10000f;

	public float SlugScale = 1.0f;
	public CardTrackerCardSlug CardTrackerCardSlugPrefab;
	public CardTrackerSectionHeader SectionHeaderPrefab;

	public Transform CardTooltipTarget;

	private List<CardTrackerCardSlug> slugs = new List<CardTrackerCardSlug>();
	private List<CardTrackerSectionHeader> headers = new List<CardTrackerSectionHeader>();

	/// <summary>
	/// Lets changes made while the panel is hidden pile up into a single rebuild; Update clears it
	/// just before rebuilding.
	/// </summary>
	private bool slugsDirty = false;
	/// <summary>
	/// Stays -1 until Start reads the front player, and while it is -1 no card matches the owner or
	/// controller checks.
	/// </summary>
	private int currentPlayerIndex = -1;
	private SortingStyle sort = SortingStyle.Default;
	private bool zones = false;
	private bool panelShown = false;

	/// <summary>
	/// Mutable record for one card instance; the CardGuid setter also refreshes BaseCardGuid from
	/// the database, even when called from the constructor, so grouping follows guid changes.
	/// </summary>
	private class CardStatus {
		public IID Iid;
		private GUID _CardGuid;
		public GUID CardGuid {
			get => _CardGuid;
			set {
				_CardGuid = value;
				BaseCardGuid = MTSingleton<CardDatabase>.Instance.GetBaseCard(value);
			}
		}
		public GUID BaseCardGuid { get; private set; }
		public int Owner;
		public int Controller;
		public BurnState BurnState;
		public CardFlags Flags;
		public TrackedZone Zone;
		public CardStatus(IID iid, GUID cardguid, int owner, int controller, BurnState burnState, CardFlags flags, TrackedZone zone) {
			Iid              = iid;
			CardGuid         = cardguid;
			Owner            = owner;
			Controller       = controller;
			BurnState        = burnState;
			Flags            = flags;
			Zone             = zone;
		}
	}

	/// <summary>
	/// NoChange is the last value and has two jobs: in TrackCard it means "keep the current zone",
	/// and elsewhere it is the count of real zones, which sizes the per-zone arrays and bounds the
	/// loops.
	/// </summary>
	public enum TrackedZone {
		Library,
		Hand,
		InPlay,
		Graveyard,
		Stolen,
		Banished,
		NoChange
	}

	private struct CardInZone {
		public GUID displayCardGuid;
		public uint burnedCount;
		public uint totalCount;
		public CardInZone(GUID displayCardGuid, uint burnedCount, uint totalCount) {
			this.displayCardGuid = displayCardGuid;
			this.burnedCount     = burnedCount;
			this.totalCount      = totalCount;
		}
	}

	/// <summary>
	/// deckCount holds only the copies in the viewed player's library that the player controls;
	/// totalCount holds every owned copy.
	/// </summary>
	private struct CardUnzoned {
		public GUID displayCardGuid;
		public uint deckCount;
		public uint burnedCount;
		public uint totalCount;
		public CardUnzoned(GUID displayCardGuid, uint deckCount, uint burnedCount, uint totalCount) {
			this.displayCardGuid = displayCardGuid;
			this.deckCount       = deckCount;
			this.burnedCount     = burnedCount;
			this.totalCount      = totalCount;
		}
	}

	/// <summary>
	/// Keyed by instance id; an entry is removed only when TrackCard sees a generated card being
	/// banished.
	/// </summary>
	private Dictionary<IID, CardStatus> data = new Dictionary<IID, CardStatus>();

	/// <summary>
	/// Records every library card that passes shouldTrackCard as owned and controlled by
	/// playerIndex. If the id is already recorded, the Verify fails and the existing record is
	/// kept.
	/// </summary>
	public void InitLibrary(int playerIndex, List<SLibCard> library, List<CardCount> deck) {
		foreach (var card in library) {
			// A card that fails the filter is skipped; later cards in the list are still checked.
			if (!shouldTrackCard(playerIndex, card.iid, card.Guid, 0, TrackedZone.Library))
				continue;
			CardStatus status;
			if (!XDebug.Verify(!data.TryGetValue(card.iid, out status)))
				continue;
			status = new CardStatus(card.iid, card.Guid, playerIndex, playerIndex, card.BurnState, card.Flags, TrackedZone.Library);
			data.Add(card.iid, status);
		}
		slugsDirty |= (currentPlayerIndex == playerIndex);
	}

	/// <summary>
	/// The first sighting creates a record; later calls overwrite any field that differs. With zone
	/// NoChange the stored zone is kept, and an unseen card is not created at all.
	/// </summary>
	public void TrackCard(int ownerIndex, int controllerIndex, IID iid, GUID cardGuid, BurnState burnState, CardFlags flags, uint revealed, TrackedZone zone = TrackedZone.NoChange) {
		if (!shouldTrackCard(controllerIndex, iid, cardGuid, revealed, zone))
			return;
		CardStatus card;
		if (!data.TryGetValue(iid, out card)) {
			if (zone           == TrackedZone.NoChange)
				return;
			// A generated card entering Banished is never recorded; if it is already recorded, the
			// branch below deletes it instead.
			if (zone           == TrackedZone.Banished && (flags & CardFlags.Generated) != 0)
				return;
			card = new CardStatus(iid, cardGuid, ownerIndex, controllerIndex, burnState, flags, zone);
			data.Add(iid, card);
			slugsDirty |= (currentPlayerIndex == ownerIndex || currentPlayerIndex == controllerIndex);
		} else {
			if (zone == TrackedZone.Banished && (flags & CardFlags.Generated) != 0) {
				slugsDirty |= (currentPlayerIndex == card.Owner || currentPlayerIndex == card.Controller);
				data.Remove(iid);
				return;
			}
			bool updated = false;
			if (card.CardGuid != cardGuid) {
				card.CardGuid = cardGuid;
				updated       = true;
			}
			if (card.Owner != ownerIndex) {
				// Marks the view dirty when the viewed player was the old owner and loses the
				// card; the new owner is covered by the check at the end.
				slugsDirty |= (currentPlayerIndex == card.Owner);
				card.Owner =  ownerIndex;
				updated    =  true;
			}
			if (card.Controller != controllerIndex) {
				slugsDirty     |= (currentPlayerIndex == card.Controller);
				card.Controller =  controllerIndex;
				updated         =  true;
			}
			if (card.BurnState != burnState) {
				card.BurnState = burnState;
				updated        = true;
			}
			if (card.Flags != flags) {
				card.Flags = flags;
				updated    = true;
			}
			if (zone != TrackedZone.NoChange && card.Zone != zone) {
				card.Zone = zone;
				updated   = true;
			}
			// Rebuilds only when at least one field changed and the new owner or controller is the
			// viewed player.
			slugsDirty |= (updated && (currentPlayerIndex == ownerIndex || currentPlayerIndex == controllerIndex));
		}
	}

	/// <summary>
	/// Rejects invalid ids, guids with no card data, and card types whose value is 5 or more. For
	/// Library it adds the controller's bit to the revealed mask, and the ally's bit in four-player
	/// games, before asking IsRevealedToLocalPlayer. Example: controller 2 gives revealed |= 4.
	/// </summary>
	private static bool shouldTrackCard(int controllerIndex, IID iid, GUID cardGuid, uint revealed, TrackedZone zone) {
		if (iid == IID.Invalid || cardGuid == GUID.Invalid)
			return false;
		CardData cardData = MTSingleton<CardDatabase>.Instance.GetCardData(cardGuid);
		if (cardData == null || (int) cardData.type >= 5)
			return false;
		if (zone           == TrackedZone.Library) {
			revealed |= 1u << controllerIndex;
			if (SceneSingleton<GameController>.IsInstantiated && SceneSingleton<GameController>.Instance.IsFourPlayer) {
				int alliedIndex = SceneSingleton<GameController>.Instance.GetAlliedPlayerIndex(controllerIndex);
				revealed |= 1u << alliedIndex;
			}
		}
		return Player.IsRevealedToLocalPlayer(revealed);
	}

	/// <summary>
	/// Slides between fully off-screen to the left by the panel's own width and the origin over 0.3
	/// s. SubPanel is activated before opening, and OnMoveEnd deactivates it once closing has
	/// finished. The side button image's x scale sign flips with the state.
	/// </summary>
	public void ToggleShow() {
		Vector2 closed = new Vector2(-RectTransform.rect.width, 0);
		Vector2 open   = Vector2.zero;
		panelShown = !panelShown;
		if (panelShown) {
			if(XDebug.Verify(SubPanel != null))
				SubPanel.gameObject.SetActive(true);
			MoveTo(closed, open, 0.3f);
			slugsDirty = true;
		} else {
			MoveTo(open, closed, 0.3f);
		}
		if(XDebug.Verify(SideButton != null))
			SideButton.image.transform.localScale = new Vector3( Mathf.Abs(SideButton.image.transform.localScale.x) * (panelShown ? 1 : -1), SideButton.image.transform.localScale.y, SideButton.image.transform.localScale.z);
	}


	public override void OnMoveBegin() {
		base.OnMoveBegin();
		MSound panelTransitionMinor = GlobalSingleton<AudioData>.Instance.UiPanelTransitionMinor;
		// The cast to object turns this into a plain reference comparison and skips any overloaded
		// == operator.
		if((object) panelTransitionMinor != null)
			panelTransitionMinor.Play2D();
	}

	public override void OnMoveEnd() {
		base.OnMoveEnd();
		if (!panelShown && XDebug.Verify(SubPanel != null))
			SubPanel.gameObject.SetActive(false);
	}

	/// <summary>
	/// Wires the buttons, loads the saved sort, and replaces any listeners already on the scroll
	/// buttons, so page up and page down run once per click.
	/// </summary>
	protected override void Start() {
		base.Start();
		if (GameController.IsGameValid)
			currentPlayerIndex = SceneSingleton<GameController>.Instance.FrontPlayerIdx;
		if (XDebug.Verify(LeftButton != null))
			LeftButton.OnClick = onClickNameLeft;
		if (XDebug.Verify(RightButton != null))
			RightButton.OnClick = onClickNameRight;

		sort = PlayerPrefsSortOrder;
		zones = PlayerPrefsSortZones;

		if (XDebug.Verify(SortButton != null))
			SortButton.OnClick = onClickSort;

		if (XDebug.Verify(ScrollUpButtonLerpToggle != null && ScrollDownButtonLerpToggle != null)) {
			var scrollUpButton = ScrollUpButtonLerpToggle.GetComponentInChildren<Button>();
			var scrollDownButton = ScrollDownButtonLerpToggle.GetComponentInChildren<Button>();
			if (XDebug.Verify(scrollUpButton != null && scrollDownButton != null)) {
				scrollUpButton.onClick.RemoveAllListeners();
				scrollUpButton.onClick.AddListener(() => pageUp());
				scrollDownButton.onClick.RemoveAllListeners();
				scrollDownButton.onClick.AddListener(() => pageDown());
			}
		}

		if (XDebug.Verify(SubPanel != null))
			SubPanel.gameObject.SetActive(panelShown);
		slugsDirty = true;
	}

	private void onClickNameRight() {
		if (!SceneSingleton<GameController>.IsInstantiated || SceneSingleton<GameController>.Instance.Players.Count <= 0)
			return;
		// Wraps forward. Example with 4 players: 3 goes to 0, and -1 goes to 0. clearSlugs then
		// destroys all slugs, so the next rebuild instantiates new ones.
		currentPlayerIndex = (currentPlayerIndex + 1) % SceneSingleton<GameController>.Instance.Players.Count;
		clearSlugs();
		slugsDirty = true;
	}

	private void onClickNameLeft() {
		if (!SceneSingleton<GameController>.IsInstantiated || SceneSingleton<GameController>.Instance.Players.Count <= 0)
			return;
		// Count is added before subtracting so the left operand stays non-negative; C# % keeps the
		// sign. Example with 4 players: 0 gives (0+4-1)%4 = 3.
		currentPlayerIndex = (currentPlayerIndex + SceneSingleton<GameController>.Instance.Players.Count - 1) % SceneSingleton<GameController>.Instance.Players.Count;
		clearSlugs();
		slugsDirty = true;
	}

	private void onClickSort() {
		// Cycles Default, Cost, Alpha; after Alpha it returns to Default and flips zones, giving
		// six states in all.
		if((int) sort + 1 >= (int) SortingStyle.Last) {
			sort = SortingStyle.Default;
			zones = !zones;
		} else {
			sort = (SortingStyle) ((int) sort + 1);
		}
		PlayerPrefsSortOrder = sort;
		PlayerPrefsSortZones = zones;
		slugsDirty = true;
	}

	private SortingStyle PlayerPrefsSortOrder {
		// The clamp keeps a stored out-of-range value from producing an invalid style. The zoned
		// layout defaults to on.
		get => (SortingStyle) Mathf.Clamp(PlayerPrefs.GetInt("DeckTrackerSort", (int) SortingStyle.Default), (int) SortingStyle.Default, (int) SortingStyle.Last - 1);
		set => PlayerPrefs.SetInt("DeckTrackerSort", (int) value);
	}

	private bool PlayerPrefsSortZones {
		get => PlayerPrefs.GetInt("DeckTrackerZoned", 1) != 0;
		set => PlayerPrefs.SetInt("DeckTrackerZoned", value ? 1 : 0);
	}

	/// <summary>
	/// F2 toggles the panel even when it is not focused.
	/// </summary>
	public void Update() {
		if (panelShown && slugsDirty) {
			slugsDirty = false;
			updateSlugs();
		}
		if (Input.GetKeyDown(KeyCode.F2))
			ToggleShow();
	}

	protected override void OnDestroy() {
		base.OnDestroy();
		CardTooltipController.Hide(this);
	}

	/// <summary>
	/// Always hides the current tooltip first, then shows one, delayed or at once, only when show
	/// is true and slug is non-null.
	/// </summary>
	void ShowCardTooltip(CardTrackerCardSlug slug, bool show, bool delay = true, bool lerp = true) {
		CardTooltipController.Hide(this, lerp);
		if (show && (slug != null))
			if (delay)
				CardTooltipController.ShowDelayed(this, CardTooltipTarget, slug.CardData, currentPlayerIndex);
			else
				CardTooltipController.Show(this, CardTooltipTarget, slug.CardData, currentPlayerIndex);
	}

	/// <summary>
	/// Hides instead of updating when there is no slug, no card data, or no viewed player.
	/// </summary>
	private void setTooltipCard(CardTrackerCardSlug slug) {
		if (slug == null || slug.CardData == null || currentPlayerIndex < 0) {
			ShowCardTooltip(null, false);
			return;
		}
		CardTooltipController.UpdateCard(this, CardTooltipTarget, slug.CardData, currentPlayerIndex);
	}

	/// <summary>
	/// When slug is null the Verify fails and ShowCardTooltip ends up only hiding.
	/// </summary>
	private void showCardTooltip(CardTrackerCardSlug slug, bool delay) {
		if(XDebug.Verify(slug != null))
			setTooltipCard(slug);
		ShowCardTooltip(slug, true, delay);
	}

	private void hideCardTooltip(CardTrackerCardSlug slug) {
		ShowCardTooltip(null, false);
	}

	public void OnPointerEnter(CardTrackerCardSlug slug) {
		showCardTooltip(slug, true);
	}

	/// <summary>
	/// While the CardTrackerZoom modal is active, the tooltip stays up when the pointer leaves.
	/// </summary>
	public void OnPointerExit(CardTrackerCardSlug slug) {
		if (!ModalStates.Instance.IsActive(ModalState.CardTrackerZoom))
			hideCardTooltip(slug);
	}

	public void OnPointerClick(CardTrackerCardSlug slug) {
	}

	/// <summary>
	/// Destroys every slug and empties the list; the section headers are kept.
	/// </summary>
	private void clearSlugs() {
		foreach (CardTrackerCardSlug c in slugs) {
			CardTrackerCardSlug d = c;
			GameObjectUtil.SafeDestroy(ref d);
		}
		slugs.Clear();
	}

	private void updateHeader() {
		Player player = GameController.GetPlayer(currentPlayerIndex);
		if (XDebug.Verify(player != null)) {
			if (XDebug.Verify(Name != null))
				Name.text = player.Name;
			if (XDebug.Verify(DeckCount != null && player.Library != null))
				DeckCount.text = player.Library.Count.ToString();
		}
		if (XDebug.Verify(Sort != null))
			switch (sort) {
				case SortingStyle.Default:
					Sort.text = Localization.Get(zones ? "DeckTrackerSort_Zf" : "DeckTrackerSort_F1");
					break;
				case SortingStyle.Cost:
					Sort.text = Localization.Get(zones ? "DeckTrackerSort_Z1" : "DeckTrackerSort_1");
					break;
				case SortingStyle.Alpha:
					Sort.text = Localization.Get(zones ? "DeckTrackerSort_Za" : "DeckTrackerSort_A");
					break;
			}
	}

	private void updateSlugs() {
		updateHeader();
		if(zones)
			updateSlugsZoned();
		else
			updateSlugsUnzoned();
	}

	/// <summary>
	/// Runs once. Headers must be added in enum order, because updateSlugsZoned indexes headers by
	/// (int)zone.
	/// </summary>
	private void initHeaders() {
		if (headers.Count != 0)
			return;
		initHeader(TrackedZone.Library, "DeckTrackerZone_Library");
		initHeader(TrackedZone.Hand, "DeckTrackerZone_Hand");
		initHeader(TrackedZone.InPlay, "DeckTrackerZone_InPlay");
		initHeader(TrackedZone.Graveyard, "DeckTrackerZone_Graveyard");
		initHeader(TrackedZone.Stolen, "DeckTrackerZone_Stolen");
		initHeader(TrackedZone.Banished, "DeckTrackerZone_Banished");
	}

	private void initHeader(TrackedZone zone, string key) {
		CardTrackerSectionHeader header = Instantiate(SectionHeaderPrefab, Content);
		header.Init(zone, key);
		headers.Add(header);
	}

	/// <summary>
	/// Stolen is computed, not stored: it holds cards owned by the viewed player but controlled by
	/// a player who is neither that player nor an ally, in any zone. Every other zone holds the
	/// cards stored there and controlled by the viewed player, plus, for InPlay, cards controlled
	/// by an ally. Copies are tallied per base card. Example: three copies with one burned give
	/// total 3, burned 1.
	/// </summary>
	private Dictionary<GUID, CardInZone> getCardsInZone(TrackedZone zone) {
		Dictionary<GUID, CardInZone> trackedCards = new Dictionary<GUID, CardInZone>();
		SGame sGame = SceneSingleton<GameController>.Instance.SGame;
		foreach(CardStatus card in data.Values) {
			if(zone == TrackedZone.Stolen) {
				if(card.Owner != currentPlayerIndex || card.Controller == currentPlayerIndex)
					continue;
				if( Relation.Ally == sGame.GetRelation(card.Controller, currentPlayerIndex))
					continue;
			} else {
				// && binds tighter than ||: a card is skipped if its zone differs, or if someone
				// else controls it and it is not an ally's card in InPlay.
				if(card.Zone != zone || card.Controller != currentPlayerIndex && (zone != TrackedZone.InPlay || Relation.Ally != sGame.GetRelation(card.Controller, currentPlayerIndex)))
					continue;
			}
			CardInZone cardInZoneInDb;
			if(trackedCards.TryGetValue(card.BaseCardGuid, out cardInZoneInDb)) {
				GUID newDisplayGuid = cardInZoneInDb.displayCardGuid;
				// The slug shows the last vanity copy met; if there is none, it shows the first
				// copy's guid.
				if(MTSingleton<CardDatabase>.Instance.GetCardData(card.CardGuid).IsVanity)
					newDisplayGuid = card.CardGuid;
				trackedCards[card.BaseCardGuid] = new CardInZone(newDisplayGuid, cardInZoneInDb.burnedCount + (card.BurnState == BurnState.Burned ? (uint) 1 : 0), cardInZoneInDb.totalCount + 1);
			} else {
				trackedCards.Add(card.BaseCardGuid, new CardInZone(card.CardGuid, card.BurnState == BurnState.Burned ? (uint) 1 : 0, 1u));
			}
		}
		return trackedCards;
	}

	/// <summary>
	/// The old slug list becomes a store that getOrCreateSlug takes reusable slugs from. Each slug
	/// taken is removed from the store, so a card shown in two zones gets a separate slug for each
	/// zone. Whatever is left in the store is destroyed.
	/// </summary>
	private void updateSlugsZoned() {
		initHeaders();
		List<CardTrackerCardSlug> oldslugs = slugs;
		slugs = new List<CardTrackerCardSlug>();
		List<CardTrackerCardSlug>[] zonedSlugs = new List<CardTrackerCardSlug>[(int) TrackedZone.NoChange];
		for(TrackedZone i = 0; i < TrackedZone.NoChange; ++i) {
			List<CardTrackerCardSlug> list = new List<CardTrackerCardSlug>();
			var cardsInZone = getCardsInZone(i);
			foreach (var kvp in cardsInZone) {
				if (XDebug.Verify(kvp.Value.totalCount != 0)) {
					CardData card = MTSingleton<CardDatabase>.Instance.GetCardData(kvp.Value.displayCardGuid);
					if (XDebug.Verify(card != null)) {
						CardTrackerCardSlug cardTrackerCardSlug = getOrCreateSlug(oldslugs, slugs, kvp.Value.displayCardGuid);
						cardTrackerCardSlug.UpdateData(card, false, kvp.Value.totalCount, kvp.Value.burnedCount, kvp.Value.totalCount);
						list.Add(cardTrackerCardSlug);
					}
				}
			}
			zonedSlugs[(int) i] = list;
			sortSlugs(list);
		}
		destroyStore(oldslugs);
		int siblingIndex = 0;
		// Lays out the children as header, its sorted slugs, next header, and so on; a zone with
		// no slugs has its header hidden and takes no index.
		for (TrackedZone zone = TrackedZone.Library; zone < TrackedZone.NoChange; ++zone) {
			CardTrackerSectionHeader header = headers[(int) zone];
			List<CardTrackerCardSlug> zonedSlug = zonedSlugs[(int) zone];
			if (zonedSlug.Count == 0) {
				header.SetGameObjectActive(false);
				continue;
			}
			header.SetGameObjectActive(true);
			header.transform.SetSiblingIndex(siblingIndex++);
			siblingIndex = setSiblingIndeces(zonedSlug, siblingIndex);
		}
	}

	/// <summary>
	/// Counts every non-generated card owned by the viewed player, whatever its zone or controller.
	/// Example: three copies with two in the library, one of them burned, give deck 2, burned 1,
	/// total 3. burnedCount counts only burned copies still in the deck.
	/// </summary>
	private Dictionary<GUID, CardUnzoned> getCardsUnzoned() {
		Dictionary<GUID, CardUnzoned> dictionary = new Dictionary<GUID, CardUnzoned>();
		SGame sGame = SceneSingleton<GameController>.Instance.SGame;
		foreach (CardStatus card in data.Values) {
			if (card.Owner != currentPlayerIndex || (card.Flags & CardFlags.Generated) != 0)
				continue;
			uint inDeck = card.Controller == currentPlayerIndex && card.Zone == TrackedZone.Library ? 1u : 0;
			uint burnedInDeck = (inDeck != 0 && card.BurnState == BurnState.Burned) ? 1u : 0;
			CardUnzoned value;
			if (dictionary.TryGetValue(card.BaseCardGuid, out value)) {
				GUID displayCardGuid = value.displayCardGuid;
				if (MTSingleton<CardDatabase>.Instance.GetCardData(card.CardGuid).IsVanity) {
					displayCardGuid = card.CardGuid;
				}
				dictionary[card.BaseCardGuid] = new CardUnzoned(displayCardGuid, value.deckCount + inDeck, value.burnedCount + burnedInDeck, value.totalCount + 1);
			} else {
				dictionary.Add(card.BaseCardGuid, new CardUnzoned(card.CardGuid, inDeck, burnedInDeck, 1u));
			}
		}
		return dictionary;
	}

	/// <summary>
	/// The headers are hidden but remain children of Content, which still leaves room for the slugs
	/// in the childCount check inside setSiblingIndeces.
	/// </summary>
	private void updateSlugsUnzoned() {
		foreach (CardTrackerSectionHeader header in headers) {
			header.SetGameObjectActive(false);
		}
		List<CardTrackerCardSlug> oldslugs = slugs;
		slugs = new List<CardTrackerCardSlug>();
		var cardsUnzoned = getCardsUnzoned();
		foreach (var kvp in cardsUnzoned) {
			if (XDebug.Verify(kvp.Value.totalCount != 0)) {
				CardData card = MTSingleton<CardDatabase>.Instance.GetCardData(kvp.Value.displayCardGuid);
				if (XDebug.Verify(card != null)) {
					// deckCount == 0 is passed as the second UpdateData argument, so the slug's
					// state changes once no copy is left in the deck.
					getOrCreateSlug(oldslugs, slugs, kvp.Value.displayCardGuid).UpdateData(card, kvp.Value.deckCount == 0, kvp.Value.deckCount, kvp.Value.burnedCount, kvp.Value.totalCount);
				}
			}
		}
		destroyStore(oldslugs);
		sortSlugs(slugs);
		setSiblingIndeces(slugs, 0);
	}

	/// <summary>
	/// Cost orders by ClearCost ascending, then by the ordinal comparison of the slug's name label;
	/// Alpha uses the name label alone. The slugs are already updated at this point, so the
	/// comparers read current data.
	/// </summary>
	private void sortSlugs(List<CardTrackerCardSlug> sluglist) {
		switch (sort) {
			case SortingStyle.Default:
				sluglist.Sort((a, b) => CardData.Sort(a.CardData, b.CardData));
				break;
			case SortingStyle.Cost:
				sluglist.Sort(delegate(CardTrackerCardSlug a, CardTrackerCardSlug b) {
					int clearCost = a.CardData.ClearCost;
					int clearCost2 = b.CardData.ClearCost;
					if (clearCost != clearCost2) {
						if (clearCost < clearCost2) {
							return -1;
						}
						return 1;
					}
					return string.CompareOrdinal(a.Name.text, b.Name.text);
				});
				break;
			case SortingStyle.Alpha:
				sluglist.Sort((a, b) => string.CompareOrdinal(a.Name.text, b.Name.text));
				break;
		}
	}

	/// <summary>
	/// Places the slugs at consecutive sibling positions and returns the next free one. Example:
	/// index 3 with 4 slugs uses 3 to 6 and returns 7. If the range would pass childCount, nothing
	/// moves and index comes back unchanged.
	/// </summary>
	private int setSiblingIndeces(List<CardTrackerCardSlug> sluglist, int index) {
		if (!XDebug.Verify(index + sluglist.Count <= Content.childCount))
			return index;
		int i = 0;
		while (i < sluglist.Count) {
			sluglist[i].transform.SetSiblingIndex(index);
			i++;
			index++;
		}
		return index;
	}

	/// <summary>
	/// The slugs parameter hides the field; callers pass the new field list. SlugScale is applied
	/// only to new slugs, so a reused slug keeps its scale.
	/// </summary>
	private CardTrackerCardSlug getOrCreateSlug(List<CardTrackerCardSlug> store, List<CardTrackerCardSlug> slugs, GUID cardguid) {
		int storeIndex = store.FindIndex((CardTrackerCardSlug ii) => ii.CardData.guid == cardguid);
		if (storeIndex == -1) {
			CardTrackerCardSlug trTarget = Instantiate(CardTrackerCardSlugPrefab, Content);
			trTarget.Init(this);
			trTarget.transform.localScale *= SlugScale;
			slugs.Add(trTarget);
			return trTarget;
		}
		CardTrackerCardSlug cardTrackerCardSlug = store[storeIndex];
		store.RemoveAt(storeIndex);
		slugs.Add(cardTrackerCardSlug);
		return cardTrackerCardSlug;
	}

	private void destroyStore(List<CardTrackerCardSlug> store) {
		foreach (CardTrackerCardSlug cardTrackerCardSlug in store) {
			Destroy(cardTrackerCardSlug.gameObject);
		}
		store.Clear();
	}

	public void OnScroll(Vector2 delta) {
		updateScrollButtonVisibility();
	}

	/// <summary>
	/// Nothing changes while the CardZoom modal is active. Example: content height 1000, viewport
	/// 400, threshold 30: the down button stays on while y &lt; 570.
	/// </summary>
	private void updateScrollButtonVisibility() {
		if (ModalStates.Instance.IsActive(ModalState.CardZoom))
			return;
		if(XDebug.Verify(ScrollUpButtonLerpToggle != null && ScrollDownButtonLerpToggle != null)) {
			ScrollUpButtonLerpToggle.IsOn = Content.localPosition.y > ScrollButtonFadeThreshold;
			ScrollDownButtonLerpToggle.IsOn = Content.localPosition.y < Content.rect.height - ScrollRect.viewport.rect.height - ScrollButtonFadeThreshold;
		}
	}

	private void setScrollRectVelocity(float velocity) {
		if (XDebug.Verify(ScrollRect != null)) {
			// Keeps the normalized position strictly between the ends before the velocity is set.
			ScrollRect.verticalNormalizedPosition = Mathf.Clamp(ScrollRect.verticalNormalizedPosition, 0.001f, 0.999f);
			ScrollRect.velocity = new Vector2(0f, velocity);
		}
	}

	/// <summary>
	/// Example: 2000 with a 500-unit viewport gives 2000; with a 250-unit viewport it gives 1000.
	/// </summary>
	private float pageScrollVelocity => PageScrollVelocity * ScrollRect.viewport.rect.height / 500f;

	private void pageUp() {
		// Keeps existing upward momentum (negative y), drops momentum in the other direction, then
		// adds one page. Example: -3000 becomes -5000, and +1500 becomes -2000, clamped to
		// -MaxPageScrollVelocity.
		float velocity = (Mathf.Min(0f, ScrollRect.velocity.y) - pageScrollVelocity).Clamp(-MaxPageScrollVelocity, 0f);
		setScrollRectVelocity(velocity);
	}

	private void pageDown() {
		// The mirror of pageUp: keeps downward (positive) momentum, adds one page and caps at
		// MaxPageScrollVelocity.
		float velocity = (Mathf.Max(0f, ScrollRect.velocity.y) + pageScrollVelocity).Clamp(0f, MaxPageScrollVelocity);
		setScrollRectVelocity(velocity);
	}

}

}
