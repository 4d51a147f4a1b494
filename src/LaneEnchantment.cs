/*
 * Shows a card in play as a lane enchantment: lane-masked card art with a collider that handles
 * pointer input, selection, zoom, targeting layers and tooltips. It also defines Lanes, which
 * groups one team's lanes. Init binds the card, player and lane, builds the art and registers the
 * entity with GameController. The private State field gates zooming, selection and tooltips.
 * Leaving play goes through ReturnFromPlay, RemoveFromGame, BanishFromGame or SendToGraveyard;
 * each clears fx, changes State, adds the Iid to PendingDestruction and schedules the GameObject
 * for destruction, the last three only after a fade-out.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using System.Collections;
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{

/// <summary>
/// Awake fetches this component, and selection toggles its Selected flag, so it must be present on
/// the same GameObject.
/// </summary>
[RequireComponent(typeof(HighlightSelector))]
public class LaneEnchantment : Entity, IEntity, ICardContainer, ISelectableObject, IZoomableObject,
	IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerClickHandler
{
	public MeshRenderer art;
	public MeshCollider meshCollider;
	
	public HighlightSelector HighlightSelector { get; private set; }
	
	public override IEntity IEntity
	{ 
		get { return this; } 
	}

	IID iid;	
	public IID Iid
	{
		get { return iid; }
	}
	public string Desc
	{
		// string.Format renders a null Name as empty, so an enchantment without a card still
		// yields a string such as " [id]".
		get { return string.Format("{0} [{1}]", Name, Iid); }
	}
	
	private Player player;
	public int PlayerIdx
	{
		// Dereferences the player stored by Init, so Controller, Owner and SetupArt all need Init
		// to have supplied a non-null player.
		get { return player.Index; }
	}
	
	private Card card;
	public bool HasCard
	{
		get { return card != null; }
	}
	public BaseCard Card
	{
		get { return card; }
	}

	public GUID CardGuid
	{
		// Yields GUID.Invalid once the card is gone, for example after RemoveLogical clears it.
		get { return card != null ? card.CardGuid : GUID.Invalid; }
	}

	public CardData CardData
	{
		get { return card == null ? null : card.CardData; }
	}

	public Lane lane;
	public Lane previousLane;	// Cached for SendToGraveyard for animation purposes.
	public int Lane
	{
		// Gives -1 while no lane is set, so callers can tell an unplaced enchantment from lane 0.
		get { return lane != null ? lane.Index : -1; }
	}

	public SAbilities Abilities
	{
		// With no card it returns a fresh, empty SAbilities rather than null, so
		// FxUtil.UpdatePersistentFx always gets a value.
		get { return card != null ? card.Abilities : new SAbilities(); }
	}

	public ActionTarget.Type ActionTargetType
	{
		get { return ActionTarget.Type.LaneEnchantment; }
	}

	public ActionTarget BuildActionTarget()
	{
		return ActionTarget.BuildLaneEnchantment(this);
	}
	
	public MonoBehaviour ToMonoBehaviour()
	{
		return this;
	}

	public Transform Transform
	{
		get { return transform; }
	}

	public string Name
	{
		get { return this.Card?.Name; }
	}

	public Player Controller
	{
		get { return GameController.GetPlayer(PlayerIdx); }
	}

	public Player Owner
	{
		get { return GameController.GetPlayer(PlayerIdx); }
	}

	public bool HasEffectFlag(CardEffectFlagSet flag)
	{
		return Card != null && Card.HasEffectFlag(flag);
	}

	public int GetCachedValue(CardEffect.EffectCache cacheIndex)
	{
		// Without a card it falls back to the default table, indexed by the same enum value.
		return Card != null ? Card.GetCachedValue(cacheIndex) : CardEffect.EffectCacheDefaults[(int)cacheIndex];
	}

	public enum State
	{
		IdleInPlay,
		Targeting,
		ActivatingAbility,
		Dying,
		ReturningFromPlay,
		GoingToGraveyard,
	}
	private State state;
	public bool IdleInPlay
	{
		get { return state == State.IdleInPlay; }
	}
	public bool Targeting
	{
		get { return state == State.Targeting; }
	}
	public bool ActivatingAbility
	{
		get { return state == State.ActivatingAbility; }
	}
	public bool Dying
	{
		get { return state == State.Dying; }
	}
	public bool Alive
	{
		// ReturningFromPlay still counts as alive; only Dying and GoingToGraveyard do not.
		get { return state != State.Dying  && state != State.GoingToGraveyard; }
	}
	
	/// <summary>
	/// Rebuilt from Abilities in Init and OverwriteAbilities, and emptied by FxUtil.RemoveAllFxs on
	/// every path out of play.
	/// </summary>
	private List<FxRoot> persistentFxs = new List<FxRoot>();

	public bool Zoomed
	{
		// Dereferences card, so a card must be held whenever the state is IdleInPlay; any of the
		// three card zoom phases counts as zoomed.
		get { return IdleInPlay 
				&& (card.Zooming || card.Zoomed || card.Unzooming); }
	}

	private void Awake()
	{
		this.HighlightSelector = GetComponent<HighlightSelector>();
		
		Init();
	}

	void EnableCollider(bool value)
	{
		meshCollider.enabled = value;
	}

	/// <summary>
	/// card and player are stored before SetupArt runs, because SetupArt reads card.ArtMaterial and
	/// Owner, which resolves through player.
	/// </summary>
	public void Init(IID iid, Card card, Player player, Lane lane)
	{
		this.iid = iid;
		this.card = card;
		this.player = player;
		// Makes this the card's container at index 0, matching LogicalIndex and VisualIndex;
		// ReturnFromPlay undoes this by passing null.
		card.SetContainerZoomAware(this, 0);
		
		updateBlended();
		
		// Setup art.
		SetupArt(card.CardData, lane);
		
		EnableCollider(true);
		GameController.AddEntity(this);
		
		// The player registers the enchantment with the lane only when both a player and a lane
		// are supplied.
		if (player != null && lane != null)
		{
			player.AddEnchantmentToLane(this, lane);
		}
		
		TargetableObject to = GetComponent<TargetableObject>();
		// Routes target-state changes from the TargetableObject to setTargetState, which moves
		// this object between render layers.
		if (XDebug.Verify(to != null))
		{
			to.SetTargetState = setTargetState;
		}
		
		FxUtil.UpdatePersistentFx(this, this.Abilities, ref persistentFxs);
	}
	
	public void OnDestroy()
	{
		// Hides any tooltip owned by this object and removes the Iid from GameController, so
		// lookups by id stop finding the destroyed object.
		CardTooltipController.Hide(this, true);
		GameController.RemoveEntity(Iid);
	}

	public void SetState(State state)
	{
		// Every state other than IdleInPlay hides the tooltip, so it cannot linger during
		// targeting, zooming or removal.
		this.state = state;
		
		// Hide tooltip when no longer idle.
		if (state != State.IdleInPlay)
			ShowCardTooltip(false);
	}

	public void SetupArt(CardData carddata, Lane lane)
	{
		// Sorting order follows the lane index.
		art.sortingOrder = lane.Index * 2 + 2;

		// Default.
		Texture2D overrideTex = (Texture2D)card.ArtMaterial.mainTexture;
		GUID framing;
		bool flipX = lane.EnchantmentMaskFlipX;

		// The owner's team picks the framing, the material and the mask flips.
		if (Owner.IsOnFrontTeam)
		{
			// Lane-specific framing from the card's token.
			framing = ArtDatabase.Instance.GetSpecialLaneFraming(carddata.token, lane.Index, false);

			art.material = GameDatabase.Instance.uiData.LaneEnchFrontCardArtMaterial;
		}
		else
		{
			// The back team uses the lane-specific framing of the back token,
			// falling back to the regular token.
			framing = ArtDatabase.Instance.GetSpecialLaneFraming(carddata.backtoken, lane.Index, true);
			// If the back token has no lane-specific framing, the regular token is used.
			if ( ! framing.IsValid)
			{
				framing = carddata.token;
			}

			art.material = GameDatabase.Instance.uiData.LaneEnchBackCardArtMaterial;
			
			// On the back team's side, flip the mask horizontally.
			flipX = !flipX;
		}

		// If the framing resolves to different art, load its texture instead.
		ArtData artData = ArtDatabase.Instance.GetArtDataFromFraming(carddata.art, carddata.name);
		ArtData overrideArtData = ArtDatabase.Instance.GetArtDataFromFraming(framing, carddata.name);
		// A separate texture is loaded only when the framing resolves to different art data;
		// otherwise the card's own main texture is kept.
		if (artData != overrideArtData)
		{
			overrideTex = CardUtil.LoadTexture(framing, ArtTextureQuality.Default);
		}

		// Use shader properties instead of generating new materials for each lane enchantment.
		art.material.SetTexture("_MainTex", overrideTex);
		art.material.SetTexture("_MaskTex", lane.EnchantmentMask);
		art.material.SetFloat("_MaskFlipX", flipX ? 1f : 0f);
		// Unlike X, the Y flip depends only on team: 0 for the front team and 1 for the back team.
		art.material.SetFloat("_MaskFlipY", Owner.IsOnFrontTeam ? 0f : 1f);
		ArtDatabase.Instance.SetMaterialOffsetScale(art.material, overrideTex, framing, GameDatabase.Instance.uiData.LaneEnchArtInverseAspectRatio);

		// Rotation of the art to the lane's reading orientation.
		art.transform.localRotation = lane.GetReadingOrientation();
	}

	#region ICardContainer Implementation
	
	Transform ICardContainer.transform
	{
		get { return transform; }
	}

	/// <summary>
	/// Intentionally empty; the held card is set by Init, not through the container interface.
	/// </summary>
	public void AddLogical(BaseCard card)
	{
	}

	public void AddVisual(BaseCard card, int index)
	{
		card.transform.SetParent(transform);
	}

	public void RemoveLogical(BaseCard card)
	{
		// After this, HasCard is false, CardGuid is invalid, Abilities is empty and the
		// card-dependent lookups take their fallbacks.
		this.card = null;
	}

	public void RemoveVisual(BaseCard card)
	{
		// Unparents the card to the scene root.
		card.transform.SetParent(null);
	}

	public void Select(BaseCard card, SelectionController selector)
	{
	}

	public void Unselect(BaseCard card, SelectionController selector)
	{
	}

	public bool SelectNext(int dir)
	{
		return false;
	}

	public int LogicalIndex(BaseCard card)
	{
		// A single-slot container: the held card is at index 0, and any other card gets -1.
		return Card == card ? 0 : -1;
	}

	public int VisualIndex(BaseCard card)
	{
		return Card == card ? 0 : -1;
	}

	public Transform PlaceholderParent
	{
		get { return transform; }
	}
	
	#endregion
	
	#region IZoomableObject
	
	public bool IsZoomed
	{
		get { return Zoomed; }
	}
	
	public bool CanBeZoomed()
	{
		// Only allowed while idle and while the card is in no zoom phase, so it is never true at
		// the same time as Zoomed.
		return IdleInPlay 
			&& ! card.Zooming
			&& ! card.Zoomed 
			&& ! card.Unzooming;
	}
	
	public bool CanBeUnzoomed()
	{
		return Zoomed;
	}
	
	#endregion
	
	#region ISelectableObject
	
	public bool IsSelectable(SelectionController controller)
	{
		// While targeting is active, only enchantments that the targeting controller accepts as
		// valid targets can be selected.
		return IdleInPlay
			&& (! TargetingController.Instance.IsTargeting 
				|| TargetingController.Instance.IsValidTarget(this));
	}
	
	void ISelectableObject.OnSelected(SelectionController controller)
	{
		HighlightSelector.EnableFlags(HighlightStyleFlags.Selected, true);
	}
	void ISelectableObject.OnUnselected(SelectionController controller)
	{
		HighlightSelector.EnableFlags(HighlightStyleFlags.Selected, false);
		
		// When the enchantment loses selection while zoomed, clearing the CardZoom modal state
		// ends the zoom; Unzoom() makes the same call.
		var zoomable = this as IZoomableObject;
		if (zoomable.IsZoomed)
		{
			ModalStates.Instance.Clear(ModalState.CardZoom);
		}
	}
	
	#endregion

	/// <summary>
	/// Targetable or Targeted with the TargetingDarken modal active moves the object to
	/// AboveOverlay; any other combination, such as Targeted without the darken, moves it to
	/// Default. Layers are rewritten recursively only when they change.
	/// </summary>
	void setTargetState(TargetableObject.TargetStateT targetState)
	{
		// Targeted enchantments need to be above the overlay used for glowing.
		int layer = (targetState == TargetableObject.TargetStateT.Targetable ||
					 targetState == TargetableObject.TargetStateT.Targeted) &&
					 ModalStates.Instance.IsActive(ModalState.TargetingDarken) ? Layers.AboveOverlay : Layers.Default;
		
		if (gameObject.layer != layer)
		{
			gameObject.SetLayerRecursively(layer);
		}
	}
	
	#region Zooming
	
	public void Zoom()
	{
		card.SetActive(true);
		card.SetPosition(transform.position);
		// The lane's reading orientation is composed with this object's rotation, so the zoomed
		// card faces the same way as the lane art.
		card.transform.rotation = transform.rotation * lane.GetReadingOrientation();
		card.Zoom();
	}

	/// <summary>
	/// Unzoom the card and return it to idle in play.
	/// </summary>
	public void Unzoom(BaseCard card)
	{
		if (XDebug.Verify(card != null))
		{
			// Unzooms onto the Default layer, and the completion callback returns the card to idle
			// in play.
			card.Unzoom(Layers.Default, true, delegate()
				{
					card.GoIdleInPlay();
				});
		}
	}

	/// <summary>
	/// Only clears the CardZoom modal state; it does not act on the card directly.
	/// </summary>
	public void Unzoom()
	{
		ModalStates.Instance.Clear(ModalState.CardZoom);
	}
	
	public void AltZoom()
	{
		card.AltZoom();
	}
	
	#endregion

	#region Tooltip
	
	public Transform CardTooltipTarget
	{
		get { return transform; }
	}

	private void ShowCardTooltip(bool show)
	{
		if (show)
		{
			CardTooltipController.ShowDelayed(this,
					CardTooltipTarget,
					this.Card,
					clone: false,
					stillShow: delegate()
						{
							// The tooltip is still shown only while the enchantment is not zoomed,
							// so a zoom that starts during the delay suppresses it.
							return ! Zoomed;
						},
					checkModalStateSelectionDisabled: true);
		}
		else 
		{
			CardTooltipController.Hide(this);
		}
	}

	#endregion
	
	#region Handlers
	
	public void OnPointerEnter(PointerEventData eventData)
	{
		// Input is ignored without a GameController instance or a front player; OnPointerExit
		// checks IsGameValid instead.
		if (!GameController.IsInstantiated || SelectionController.FrontPlayer == null)
			return;
		
		SelectionController.FrontPlayer.TrySelect(this);

		// Show the tooltip only when idle in play and selected.
		if (IdleInPlay && SelectionController.FrontPlayer.SelectedObject == this)
		{
			ShowCardTooltip(true);
		}
	}

	public void OnPointerExit(PointerEventData eventData)
	{
		if (!GameController.IsGameValid || SelectionController.FrontPlayer == null)
		{
			return;
		}
		
		// While zoomed, the selection is kept, because unselecting would call OnUnselected and
		// clear the zoom.
		if (!Zoomed)
		{
			SelectionController.FrontPlayer.Unselect(this);

			// Hide tooltip.
			ShowCardTooltip(false);
		}
	}
	
	public void OnPointerDown(PointerEventData eventData)
	{
		if (!GameController.IsInstantiated || SelectionController.FrontPlayer == null)
		{
			return;
		}
		
		SelectionController.FrontPlayer.TrySelect(this);
	}
	
	public void OnPointerClick(PointerEventData eventData)
	{
		if (!GameController.IsInstantiated || SelectionController.FrontPlayer == null)
		{
			return;
		}

		// Requires the controller to be able to take normal turn actions with its UI enabled, and
		// no targeting mode to be active.
		var canPerformNormalTurnActions = GameController.CanPerformNormalTurnActions(Controller.Index) && Controller.IsUiEnabled;
		canPerformNormalTurnActions &= ModalStates.Instance.Mode != ModalState.Targeting;

		// Stays 0 for input other than a left click or a first tap, so such input can never zoom.
		int clicks = 0;

		if (InputController.IsLMBOrTap0(eventData))
		{
			float windowTime = InputNormalizer.DoublePressTimeSensitivity;
			clicks = SelectionController.FrontPlayer.CheckDoubleClick(this, windowTime);
		}

		if (!InputController.IsRMB(eventData))
		{
			// clicks == 2 always passes this test, so a left-button double click toggles the zoom
			// whatever canPerformNormalTurnActions is. Single clicks and right clicks do nothing
			// here.
			if ( ! canPerformNormalTurnActions || clicks != 1)
			{
				if (clicks == 2)
				{
					if (CanBeZoomed())
					{
						Zoom();
					}
					else if (CanBeUnzoomed())
					{
						Unzoom();
					}
				}
			}
		}
	}
	
	#endregion
	
	public void GetCardPosition(BaseCard card, out Vector3 pos, out Quaternion rot, out Vector3 sca)
	{
		// Position is based off of the lane, falling back to the previous lane.
		Lane l = lane ?? previousLane;
		if (XDebug.Verify(l != null))
		{
			l.GetEnchantmentPosition(out pos, out rot, out sca);
			
			// Composes the lane's reading orientation onto the slot rotation, the same way Zoom
			// orients the card.
			rot = rot * l.GetReadingOrientation();
		}
		else
		{
			// With no lane at all, the card falls back to the origin with identity rotation and
			// unit scale.
			pos = Vector3.zero;
			rot = Quaternion.identity;
			sca = Vector3.one;
		}
	}
	
	public void GetCardPosition(Placeholder placeholder, out Vector3 pos, out Quaternion rot, out Vector3 sca)
	{
		XDebug.Verify(placeholder.card != null);
		// Delegates to the card overload, so the placeholder is positioned exactly where its card
		// would be.
		GetCardPosition(placeholder.card, out pos, out rot, out sca);
	}

	public void OverwriteAbilities(SAbilities source)
	{
		if (Card != null)
		{
			Card.OverwriteAbilities(source);
		}
		
		// Fx are refreshed even without a card, from the empty Abilities fallback.
		FxUtil.UpdatePersistentFx(this, this.Abilities, ref persistentFxs);
	}

	/// <summary>
	/// Unlike the other exit paths, the GameObject is scheduled for destruction at once with no
	/// fade. The card is reset and detached first so it survives the destruction; this requires a
	/// held card.
	/// </summary>
	public void ReturnFromPlay(SAbilities postReturnAbilities)
	{
		// Safety hide tooltip.
		ShowCardTooltip(false);
		
		// Set state.
		SetState(State.ReturningFromPlay);
		
		// Hide fxs immediately.
		FxUtil.RemoveAllFxs(ref persistentFxs);

		// Unset logical lane immediately.
		Controller.RemoveEnchantmentFromLane(this);

		// A zoom-locked card keeps its current scale and position instead of snapping back to the
		// enchantment.
		if ( ! card.ZoomLocked)
		{
			// Set back to normal scale and move to this enchantment's position.
			card.ShowCard(1f);
			card.SetPosition(transform.position);
		}
		
		// Force any abilities to return to normal.
		card.OverwriteAbilities(postReturnAbilities);
		
		// Clear card info and detach from this container.
		card.Setup(null);
		card.SetContainerZoomAware(null, 0);

		// Track that we're destroying this entity so clients aren't able to reference it anymore.
		GameController.Instance.PendingDestruction.Add(Iid);
		GameController.Instance.ScheduleForDestruction(gameObject);
	}
	
	public void BanishFromGame()
	{
		if (Card != null)
		{
			// The local card shadows the field. Only a concrete Card is recorded as Banished in
			// the tracker; the removal below runs either way.
			var card = Card as Card;
			if (card != null)
			{
				GameController.TrackCard(card.OwnerIndex, card.OwnerIndex, card.Iid, card.CardGuid, card.BurnState, card.CardFlags, GameController.Instance.SGame.AllPlayersRevealedFlags, CardTracker.TrackedZone.Banished);
			}
		}

		RemoveFromGame();
	}

	/// <summary>
	/// Removal order: the card is removed, fx are cleared, selection is blocked by the Dying state,
	/// the disabled collider and unselecting for every player, and the lane is released. The object
	/// is destroyed only after the fade-out finishes.
	/// </summary>
	public void RemoveFromGame()
	{
		if (card != null)
		{
			card.RemoveFromGame();
		}
		
		// Hide fxs immediately.
		FxUtil.RemoveAllFxs(ref persistentFxs);

		// Set state.
		SetState(State.Dying);
		
		// Disable
		EnableCollider(false);
		SelectionController.AllPlayersUnselect(this);
		
		// Unset logical lane immediately.
		Controller.RemoveEnchantmentFromLane(this);
		
		// Track that we're destroying this entity so clients aren't able to reference it anymore.
		GameController.Instance.PendingDestruction.Add(iid);
		
		StartFadeAnimation(false, delegate()
			{
				GameController.Instance.ScheduleForDestruction(gameObject);
			});
	}

	/// <summary>
	/// The collider is disabled and the Iid is marked pending at once, but the lane and the
	/// selection are left untouched here.
	/// </summary>
	public void SendToGraveyard()
	{
		// Hide fxs immediately.
		FxUtil.RemoveAllFxs(ref persistentFxs);
		
		// Set state.
		SetState(State.Dying);
		SetState(State.GoingToGraveyard);
		
		// Disable
		EnableCollider(false);
		
		// Track that we're destroying this entity so clients aren't able to reference it anymore.
		GameController.Instance.PendingDestruction.Add(iid);
		
		StartFadeAnimation(false, delegate()
			{
				// Runs only once the art alpha has reached 0.
				card.SendToGraveyard();
				GameController.Instance.ScheduleForDestruction(gameObject);
			});
	}
	
	/// <summary>
	/// Passing true fades in (alpha 0 to 1) and false fades out (alpha 1 to 0); endFn runs after
	/// the final frame is written.
	/// </summary>
	public void StartFadeAnimation(bool fadeInOrOut, System.Action endFn = null)
	{
		StartCoroutine(AnimateFadeCoroutine(fadeInOrOut, endFn));
	}
	
	IEnumerator AnimateFadeCoroutine(bool fadeInOrOut, System.Action endFn)
	{
		float startTime = Time.time;
		
		for (;;)
		{
			var mat = art.materials[0];
			
			// Calculate progress and alpha values.
			float progressT = (Time.time - startTime) / GameDatabase.Instance.uiData.LaneEnchFadePeriod;
			progressT = XMath.Clamp(progressT, 0f, 1f);
			float alphaT = fadeInOrOut ? progressT : (1.0f - progressT);
			
			// Set material property.
			mat.SetFloat("_AlphaT", alphaT);

			// End condition.
			if (progressT == 1.0f)
			{
				break;
			}

			yield return null;
		}
		
		if (endFn != null)
		{
			endFn();
		}
	}

	#region Update

	void updateBlended()
	{
		var uid		= GameDatabase.Instance.uiData;
		// A single global UI flag picks between the blended and unblended scale; this runs once,
		// from Init.
		if (uid.LaneEnchIsBlending)
		{
			art.transform.localScale	= uid.LaneEnchBlendedScale;
		}
		else
		{
			art.transform.localScale	= uid.LaneEnchUnblendedScale;
		}
	}

	#endregion

}

/// <summary>
/// Holds one team's lanes, in lane-index order, in LaneList; Get, GetCreature, GetEnchantment and
/// Validate all treat the list position as the lane index.
/// </summary>
public class Lanes : MonoBehaviour
{
	[Tooltip("Offset position for creatures")]
	public Vector3 LaneCreatureOffset = new Vector3(0, 0, -0.03f);

	[Tooltip("Offset position in lanes for backline creatures")]
	public Vector3 LaneBacklineOffset = new Vector3(0, 0.1f, 0);
	
	[Tooltip("Offset position for lane enchantments")]
	public Vector3 LaneEnchantmentOffset = new Vector3(0, 0, -0.02f);

	public List<Lane> LaneList;

	public Team Team { get; private set; }
	
	public bool Back;
	
	public int Count
	{
		get { return LaneList.Count; }
	}

	public bool Front
	{
		get { return ! Back; }
	}

	public void Init(Team team, int laneCount)
	{
		this.Team = team;
		
		// The list comes from serialized data; laneCount is only checked against it here, and the
		// list is not resized.
		XDebug.Verify(LaneList.Count == laneCount);
	}

	public bool IsSharedLane(int laneIndex)
	{
		return this.Team.IsSharedLane(laneIndex);
	}

	/// <summary>
	/// Lazily walks the lanes on each enumeration, skipping empty lanes.
	/// </summary>
	public IEnumerable<Creature> Creatures
	{
		get
		{
			foreach (Lane l in LaneList)
			{
				Creature c = l.CreatureInLane;
				if (c != null)
				{
					yield return c;
				}
			}
		}
	}

	public IEnumerable<LaneEnchantment> LaneEnchantments
	{
		get
		{
			foreach (Lane l in LaneList)
			{
				LaneEnchantment e = l.Enchantment;
				if (e != null)
				{
					yield return e;
				}
			}
		}
	}

	public Lane Get(int index)
	{
		// Returns null for an out-of-range index without a check; GetCreature and GetEnchantment
		// also return null but run it through XDebug.Verify.
		if (index >= 0 && index < LaneList.Count)
		{
			return LaneList[index];
		}
		return null;
	}
	
	public Creature GetCreature(int index)
	{
		if (XDebug.Verify(index >= 0 && index < LaneList.Count))
		{
			return LaneList[index].CreatureInLane;
		}
		
		return null;
	}

	public LaneEnchantment GetEnchantment(int index)
	{
		if (XDebug.Verify(index >= 0 && index < LaneList.Count))
		{
			return LaneList[index].Enchantment;
		}
		
		return null;
	}
	
	public bool Contains(Lane lane)
	{
		return LaneList.IndexOf(lane) >= 0;
	}

	public void OnBeginDragCreature(Creature creature)
	{
		foreach (Lane lane in LaneList)
		{
			lane.OnBeginDragCreature(creature);
		}
	}
	
	public void OnEndDragCreature(Creature creature)
	{
		foreach (Lane lane in LaneList)
		{
			lane.OnEndDragCreature(creature);
		}
	}
	
	public bool TryCreatureActionTargeting(Creature creature)
	{
		bool result = false;

		foreach (Lane lane in LaneList)
		{
			// The non-short-circuit |= lets every lane attempt targeting even after one has
			// succeeded.
			result |= lane.TryCreatureActionTargeting(creature);
		}

		return result;
	}

	public void EndCreatureActionTargeting(Creature creature)
	{
		foreach (Lane lane in LaneList)
		{
			lane.EndCreatureActionTargeting(creature);
		}
	}
	
	public int OnSelectCreature(Creature creature)
	{
		int result = 0;

		foreach (Lane lane in LaneList)
		{
			// Adds up the per-lane results across all lanes.
			result += lane.OnSelectCreature(creature);
		}

		return result;
	}
	
	public void OnUnselectCreature(Creature creature)
	{
		foreach (Lane lane in LaneList)
		{
			lane.OnUnselectCreature(creature);
		}
	}


	/// <summary>
	/// Walks each lane index and requires creatures and enchantments to be present in both the
	/// presentation and the simulation, or in neither. Creatures are then validated in depth, while
	/// enchantments are checked for presence only. The first mismatch returns false, so a visual
	/// creature in lane 2 with none in the simulation stops the check there.
	/// </summary>
	public bool Validate(SLanes slanes)
	{
		for (int i = 0; i < LaneList.Count; i++)
		{
			SCreature simulationcreature = slanes.GetCreature(i);
			Creature visualcreature = GetCreature(i);
			if ( ! XDebug.Verify(
					visualcreature == null && simulationcreature == null
						|| visualcreature != null && simulationcreature != null,
					"Creature in lane mismatch for {0} lane:{1} (Presentation:{2} Simulation:{3}",
					Team,
					i,
					visualcreature == null ? "null" : visualcreature.Desc,
					simulationcreature == null ? "null" : simulationcreature.Desc))
			{
				return false;
			}

			if (visualcreature != null)
			{
				if ( ! visualcreature.Validate(simulationcreature, i))
				{
					return false;
				}
			}

			SLaneEnchantment simulationlaneenchantment = slanes.GetEnchantment(i);
			LaneEnchantment visualenchantmentinlane = GetEnchantment(i);
			if ( ! XDebug.Verify(
					visualenchantmentinlane == null && simulationlaneenchantment == null
						|| visualenchantmentinlane != null && simulationlaneenchantment != null,
					"LaneEnchantment in lane mismatch for {0} lane:{1} (Presentation:{2} Simulation:{3}",
					Team,
					i,
					visualenchantmentinlane == null ? "null" : visualenchantmentinlane.Desc,
					simulationlaneenchantment == null ? "null" : simulationlaneenchantment.Desc))
			{
				return false;
			}
		}
		
		return true;
	}
}

}
