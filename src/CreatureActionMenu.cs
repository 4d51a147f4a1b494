/*
 * Shows a radial menu of a creature's activatable abilities around it on screen, splits them into
 * pages with previous and next buttons, and activates an ability when its button is clicked or a
 * drag ends on it. Init gathers the live, Activate-triggered ability indexes and calls ShowPage.
 * ShowPage rebuilds the ActionMenuTarget buttons, lays them out in a wedge below the creature and
 * sizes the card tooltip zone. The buttons report pointer events back through OnPointerEnter,
 * OnPointerExit, OnPointerClick and OnEndDrag, and currentTarget holds the hovered button until a
 * selection is made. Hovering can also show a simulated combat preview, and Disable closes the
 * menu by destroying the buttons and hiding both the menu and the tooltip zone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using BrisaTec.Util;

namespace BrisaTec.Ccg{

	[RequireComponent(typeof(RectTransform))]
	public class CreatureActionMenu : SceneSingleton<CreatureActionMenu>{
		public CreatureActionMenuTooltipZone ShowCardTooltipZone;
		public Sprite PreviousPageIcon;

		/// <summary>
		/// The menu counts as open exactly when its own GameObject is active; ShowPage activates it
		/// and Disable deactivates it.
		/// </summary>
		public bool IsActive{
			get{ return gameObject.activeSelf; }
		}

		/// <summary>
		/// Returns null while the menu is hidden, even though the creature last passed to Init is
		/// still stored.
		/// </summary>
		public Creature ActiveCreature{
			get{
				if(!IsActive) return null;
				return creature;
			}
		}

		/// <summary>
		/// Counts the activatable abilities across every page, not only those on the current page.
		/// </summary>
		public int AbilityCount{
			get{ return abilityIndexes.Count; }
		}

		/// <summary>
		/// Positions into the creature's full ability array, kept in array order, for the abilities
		/// that passed Init's filter; each page shows a slice of this list.
		/// </summary>
		readonly List<int> abilityIndexes = new List<int>();
		/// <summary>
		/// Buttons built for the current page, page buttons included, in the order they take slots
		/// around the wedge.
		/// </summary>
		readonly List<ActionMenuTarget> actionMenuTargets = new List<ActionMenuTarget>();
		ActionMenuTarget currentTarget;
		RectTransform rectTransform;

		Creature creature;
		/// <summary>
		/// Zero-based index of the page on screen; Init resets it, and ShowNextPage and
		/// ShowPreviousPage move it.
		/// </summary>
		int page;

		/// <summary>
		/// Largest number of buttons on one page, page buttons included; also the smallest number
		/// of positioning entries ShowPage accepts.
		/// </summary>
		const int MaxTargets = 5;
		/// <summary>
		/// Negative sentinels stored as a button's ability index, so selection and Update can tell
		/// page buttons from real abilities.
		/// </summary>
		const int AbilityIndexNextPage = -1;
		const int AbilityIndexPreviousPage = -2;

		/// <summary>
		/// The RectTransform is cached only when the singleton base accepts this instance.
		/// </summary>
		public override bool Awake(){
			if(!base.Awake()) return false;
			rectTransform = GetComponent<RectTransform>();
			return true;
		}

		public void Start(){
			if(creature == null){
				// We hide this on start.
				//  Creatures will set this to active when they need it.
				Disable();
			}
		}

		public void Init(Creature creature){
			this.creature = creature;
			currentTarget = null;
			page = 0;

			// The creature is stored before this check, so a null argument leaves a null creature
			// and returns without rebuilding the list.
			if(!XDebug.Verify(creature != null, new ParamGuard())) return;

			abilityIndexes.Clear();

			// Gather valid abilities to display.
			var abilities = creature.Abilities.GetAbilities(creature.card.CardData);
			for(var i = 0; i < abilities.Length; i++){
				var ability = abilities[i];
				if(!ability.IsAlive) continue;
				// Skipped abilities leave gaps, which is why the array position is stored rather
				// than a running count.
				if(!ability.IsTriggered(Trigger.Activate)) continue;

				abilityIndexes.Add(i);
			}

			ShowPage();
		}

		/// <summary>
		/// Page 0 starts at 0; each later page starts after the first page's four abilities plus
		/// three for every page in between, so page 1 starts at 4 and page 2 at 7.
		/// </summary>
		int GetAbilityIndexStartForPage(){
			if(page == 0){
				return 0;
			}
			return MaxTargets -1 + ((page -1) * (MaxTargets -2));
		}

		/// <summary>
		/// Returns an exclusive end. Page 0 holds up to five abilities when that covers them all,
		/// otherwise four plus a next button. A later page holds three abilities between its
		/// previous and next buttons, or four when that finishes the list. With 8 abilities, page 0
		/// shows 0 to 3 and page 1 shows 4 to 7. With 9, the pages show 0 to 3, then 4 to 6, then 7
		/// to 8.
		/// </summary>
		int GetAbilityIndexEndForPage(){
			if(page == 0){
				if(abilityIndexes.Count <= MaxTargets){
					return Mathf.Min(abilityIndexes.Count, MaxTargets);
				}
				return Mathf.Min(abilityIndexes.Count, MaxTargets- 1);
			}
			if(abilityIndexes.Count <= MaxTargets - 1 + (page * (MaxTargets-2)) +1){
				return abilityIndexes.Count;
			}
			return MaxTargets -1 + (page * (MaxTargets-2));
		}

		bool HasNextPage(){
			return GetAbilityIndexEndForPage() < abilityIndexes.Count;
		}

		bool HasPreviousPage(){
			return GetAbilityIndexStartForPage() > 0;
		}

		public void ShowNextPage(){
			page++;
			ShowPage();
		}

		/// <summary>
		/// The guard keeps the page from dropping below zero; when the check fails, the menu stays
		/// as it is.
		/// </summary>
		public void ShowPreviousPage(){
			if(XDebug.Verify(page > 0, new ParamGuard())){
				page--;
				ShowPage();
			}
		}

		void ShowPage() {
			var uiData = GlobalSingleton<GameDatabase>.Instance.uiData;

			if(abilityIndexes.Count > 0) {
				// The layout below indexes the positioning data by the ability slot count minus
				// one, and that count goes up to five, so fewer than five entries would overflow;
				// the menu closes instead.
				if(!XDebug.Verify(uiData.ActionMenuPositioningData.Length >= MaxTargets, new ParamGuard())){
					Disable();
					return;
				}

				// Old buttons are removed first, so the layout loop below only sees this page's
				// buttons.
				fadeOutAndDestroyTargets();

				// Pivot the action menu at the creature, but offset it slightly to the side closer
				//  to the middle of the lane.
				var cam = Camera.main;
				var creaturePos = creature.transform.position;

				var sideConfig = creature.GetSideConfig();
				// The per-lane offset applies only when the side config has an entry for the
				// creature's lane; otherwise the menu pivots on the creature itself.
				if(XDebug.Verify(sideConfig.ActionMenuDragOffsets.IsValidIdx(creature.Lane), new ParamGuard())){
					creaturePos += sideConfig.ActionMenuDragOffsets[creature.Lane];
				}

				// The viewport point is shifted so 0.5 is the centre, then scaled by the menu's
				// own rect size; viewport x 0.75 on a 1920-wide rect gives an x offset of +480.
				var viewportPos = cam.WorldToViewportPoint(creaturePos);
				rectTransform.anchoredPosition = new Vector2(
					(viewportPos.x - .5f) * rectTransform.rect.width,
					(viewportPos.y - .5f) * rectTransform.rect.height
				);

				// When a previous button is present it is created first, so it takes the wedge's
				// first slot.
				if(HasPreviousPage()){
					CreateActionMenuTarget(AbilityIndexPreviousPage, true, PreviousPageIcon);
				}

				var start = GetAbilityIndexStartForPage();
				var end = GetAbilityIndexEndForPage();
				var count = end - start;

				var abilities = creature.Abilities.GetAbilities(creature.card.CardData);

				// The slot size comes from the total ability count capped at five, not from this
				// page's button count. Every page therefore uses the same angular spacing, and a
				// short last page fills only the first slots. With a 120 degree wedge and five
				// slots, each slot is 24 degrees and slot i is centred at 210 + (i + 0.5) * 24,
				// which gives 222 to 318 degrees.
				var nonPageTargetCount = Mathf.Min(abilityIndexes.Count, MaxTargets);
				var data = uiData.ActionMenuPositioningData[nonPageTargetCount - 1];
				var degreesPerTarget = data.WedgeDegrees / nonPageTargetCount;
				// The wedge is centred on 270 degrees; rotating Vector3.right about the forward
				// axis by that angle points straight down.
				var degreesStart = 270.0f - (data.WedgeDegrees / 2.0f);
				for(var i = 0; i < count; i++){
					var abilityIndex = abilityIndexes[start + i];
					var ability = abilities[abilityIndex];
					var interactable = false;
					// A button starts interactable when any player can activate the ability and it
					// has valid targets; Update later rechecks only activation.
					interactable = GameController.Instance.ForEachPlayerUntilSuccess(delegate(Player player){
						return creature.CanActivateAbility(player, ability, abilityIndex)
							&& creature.HasValidTargets(player, ability, abilityIndex);
					}, true);
					var icon = CardAbilities.GetActionIcon(ability.Data);
					CreateActionMenuTarget(abilityIndex, interactable, icon);
				}

				if(HasNextPage()){
					// The next button reuses the previous-page sprite, mirrored horizontally by
					// negating the icon's x scale.
					var target = CreateActionMenuTarget(AbilityIndexNextPage, true, PreviousPageIcon);
					target.Icon.transform.localScale = new Vector3(target.Icon.transform.localScale.x * -1,
						target.Icon.transform.localScale.y,
						target.Icon.transform.localScale.z);
				}

				var maxRectBoundsHeight = 0f; // Used to resize the card tooltip zone.

				for(var i = 0; i < actionMenuTargets.Count; i++){
					var target = actionMenuTargets[i];

					// Position the targets around the creature in a circle.
					var quat = Quaternion.AngleAxis(degreesStart + (i + .5f) * degreesPerTarget, Vector3.forward);
					var radius = data.Radius;
					// Buttons of a creature controlled by the back player sit on a radius scaled
					// by the UI modifier.
					if(creature.Controller.IsBackPlayer){
						radius *= uiData.ActionMenuBackPlayerModifier;
					}
					target.transform.localPosition = quat * Vector3.right * radius;

					var actionMenuTargetBackgroundScreenPos = cam.WorldToScreenPoint(target.transform.position);
					// Move target from the center of the button to the top
					actionMenuTargetBackgroundScreenPos.y += target.Icon.rectTransform.rect.height * 0.5f;

					// Get the new screen to viewport position. We only care about Y in the viewport space.
					var topTargetViewportSpace = cam.ScreenToViewportPoint(actionMenuTargetBackgroundScreenPos);
					// We are going to scale the card tooltip zone in the y direction so that it is the size of the
					// farthest target.
					maxRectBoundsHeight = Mathf.Max(maxRectBoundsHeight, topTargetViewportSpace.y);
				}
				// The zone's top lands halfway between the creature's bottom vertex and the
				// highest button top, both in viewport y, scaled by the menu rect height. A bottom
				// of 0.2 and a top of 0.6 give 0.4, so on a 1080-high rect the top offset is 432.
				var creatureLaneBottomEdgePosition = creature.GetBottomVertex();
				var bottomOfCreatureViewportSpace = cam.WorldToViewportPoint(creatureLaneBottomEdgePosition);

				var showTooltipZoneTransform = ShowCardTooltipZone.GetComponent<RectTransform>();
				if(showTooltipZoneTransform != null){
					// We are going to use the middle of the distance between the creature's bottom edge and the max height
					// that any of the targets reach.
					var midPointBetweenBottomOfCreatureAndMaxBoundsHeight
						= (bottomOfCreatureViewportSpace.y + maxRectBoundsHeight) * .5f;

					// Resize and center the card tool tip on the middle of the whole wedge.
					showTooltipZoneTransform.offsetMax = new Vector2(0, midPointBetweenBottomOfCreatureAndMaxBoundsHeight * rectTransform.rect.height);
				}

				gameObject.SetActive(true);

				// Only the front player's creatures get the tooltip zone; the menu itself is shown
				// for either player.
				if(creature.Controller.Index == GameController.Instance.FrontPlayerIdx){
					ShowCardTooltipZone.gameObject.SetActive(true);
				}
			}else{
				Disable();
			}
		}

		/// <summary>
		/// Each button is parented to the menu without keeping its world position and recorded in
		/// actionMenuTargets, which both the layout and fadeOutAndDestroyTargets walk.
		/// </summary>
		ActionMenuTarget CreateActionMenuTarget(int abilityIndex, bool interactable, Sprite icon){
			var target = Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.ActionMenuTarget, transform, false);
			target.Init(this, creature, abilityIndex, interactable, icon);
			actionMenuTargets.Add(target);
			return target;
		}

		/// <summary>
		/// Works with no creature set: the tooltip and the ability highlight are cleared only when
		/// both a creature and its card exist.
		/// </summary>
		public void Disable(){
			if(this.creature != null && this.creature.card != null){
				CardTooltipController.Hide(creature, true);
				this.creature.card.HighlightAbility(-1);
			}
			fadeOutAndDestroyTargets();
			gameObject.SetActive(false);
			ShowCardTooltipZone.gameObject.SetActive(false);
		}

		/// <summary>
		/// Each frame rechecks whether any player can still activate each ability button and pushes
		/// the result only when it changed; page buttons and buttons built for another creature are
		/// skipped.
		/// </summary>
		void Update(){
			if(creature == null) return;

			foreach(var actionMenuTarget in this.actionMenuTargets) {
				var abilityIndex = actionMenuTarget.AbilityIndex;
				if(abilityIndex == AbilityIndexPreviousPage || abilityIndex == AbilityIndexNextPage) continue;
				if(actionMenuTarget.Creature != this.creature) continue;
				if(actionMenuTarget.AbilityIndex < 0) continue;
				SCardAbility ability;
				if(!GameController.IsInstantiated) continue;
				if(!creature.GetAbility(actionMenuTarget.AbilityIndex, out ability)) continue;
				var interactable = GameController.Instance.ForEachPlayerUntilSuccess(delegate(Player player){
					if(creature.CanActivateAbility(player, ability, actionMenuTarget.AbilityIndex)) {
						return true;
					}
					return false;
				}, true);
				if(interactable != actionMenuTarget.Interactable) {
					actionMenuTarget.Interactable = interactable;
				}
			}
		}

		/// <summary>
		/// Each button is detached before fading, so deactivating the menu right afterwards, as
		/// Disable does, does not also deactivate it mid-fade; the list is then emptied so those
		/// buttons are not touched again.
		/// </summary>
		void fadeOutAndDestroyTargets(){
			foreach(var actionMenuTarget in actionMenuTargets){
				actionMenuTarget.transform.SetParent(null);
				actionMenuTarget.FadeOutAndDestroy();
			}
			actionMenuTargets.Clear();
		}

		/// <summary>
		/// Remembers the hovered button for selection. When a creature with a card is set, it also
		/// shows the card tooltip if the creature can make room, highlights the ability on the card
		/// and may show a combat preview.
		/// </summary>
		public void OnPointerEnter(ActionMenuTarget target){
			if(this.creature != null && this.creature.card != null){
				var padding = getCreatureActionMenuTargetsPadding();
				// Check if the creature will move out of the way for the card.
				if(creature.PositionTooltipCard(padding)) {
					CardTooltipController.Show(this.creature, this.creature.CardTooltipTarget, this.creature.card);
				}
				this.creature.card.HighlightAbility(target.AbilityIndex);
				if(GlobalSingleton<ClientController>.Instance.ExtendedCombatPreview) {
					SCardAbility ability;
					if(GameController.IsInstantiated && creature.GetAbility(target.AbilityIndex, out ability)) {
						// The first player who can activate the ability ends the search, even when
						// no target is inferred and nothing is previewed.
						GameController.Instance.ForEachPlayerUntilSuccess(delegate(Player player){
							if(creature.CanActivateAbility(player, ability, target.AbilityIndex)) {
								var sgame = GameController.Instance.SGame;
								var screature = sgame.GetEntity<SCreature>(creature.Iid);
								var splayer = sgame.GetPlayer(player.Index);
								ActionTarget actionTarget;
								if(screature != null && ability.GetInferredTarget(sgame, screature, splayer, out actionTarget)) {
									showCombatPreview(sgame, splayer, screature, ability, target.AbilityIndex, actionTarget);
								}
								return true;
							}
							return false;
						}, true);
					}
				}
			}
			this.currentTarget = target;
		}

		/// <summary>
		/// A player target has no entity, so the null entity supplies the lane; an unknown entity
		/// id stops without a preview. The acting player is set on sgame before the preview reads
		/// it, and a failed ApplyAction logs a warning and shows nothing.
		/// </summary>
		void showCombatPreview(SGame sgame, SPlayer splayer, SCreature screature, SCardAbility ability,
			int abilityIndex, ActionTarget actionTarget
		) {
			if(!GlobalSingleton<ClientController>.Instance.ExtendedCombatPreview) return;
			var entityTarget = (actionTarget.type == ActionTarget.Type.Player)
				? (ISEntity) NullSEntity.Instance
				: (ISEntity) sgame.GetEntity(actionTarget.iid);

			if(entityTarget == null) return;
			sgame.ActingPlayer = splayer.Index;
			var preview = new GameActionPreview(sgame, sgame.ActingPlayer, entityTarget.Lane);
			preview.SpecificOnly = false;
			var action = GameAction.BuildActivateAbility(screature, actionTarget, abilityIndex);
			var err = preview.ApplyAction(splayer.Index, action);
			if(!XDebug.VerifyWarn(err == null, "Failed to preview activate creature ability: {0}", err)) return;
			preview.Show();
		}

		/// <summary>
		/// Removes every persistent effect whose key begins with the preview prefix, then hides the
		/// preview itself.
		/// </summary>
		void hidePreview() {
			GameController.Instance.RemoveKeyedPersistentFx(delegate(string key) {
				return key.StartsWith("$preview_");
			});
			GameActionPreview.Hide();
		}

		/// <summary>
		/// Reads creature.card with no checks, so Init must have run with a creature that has a
		/// card.
		/// </summary>
		public void OnPointerExit(ActionMenuTarget target){
			this.currentTarget = null;
			this.creature.card.HighlightAbility(-1);
			hidePreview();
		}

		/// <summary>
		/// Clicks pass false and drag ends pass true. The flag matters only for page buttons: after
		/// a drag, the creature re-enters modal targeting on the new page.
		/// </summary>
		public void OnPointerClick(){
			OnSelection(false);
		}

		public void OnEndDrag(){
			OnSelection(true);
		}

		/// <summary>
		/// Clears the creature dragging and action menu modal states before closing, which the
		/// public Disable does not do.
		/// </summary>
		private void disable(){
			ModalStates.Instance.Clear(ModalState.CreatureDragging);
			ModalStates.Instance.Clear(ModalState.CreatureActionMenu);
			Disable();
		}

		/// <summary>
		/// With no hovered button, the menu just closes, and a page button turns the page and keeps
		/// the menu open. An ability button activates its ability for the first player allowed to,
		/// marks the creature as having performed a targeted action and then closes the menu,
		/// whether or not activation happened.
		/// </summary>
		void OnSelection(bool beginModalTargetingOnPage){
			if(this.currentTarget == null) {
				disable();
				return;
			}

			var abilityIndex = this.currentTarget.AbilityIndex;
			if(abilityIndex == AbilityIndexPreviousPage){
				ShowPreviousPage();
				if(beginModalTargetingOnPage){
					this.creature.BeginModalTargeting();
				}
				return;
			}
			if(abilityIndex == AbilityIndexNextPage){
				ShowNextPage();
				if(beginModalTargetingOnPage){
					this.creature.BeginModalTargeting();
				}
				return;
			}

			var creature = this.currentTarget.Creature;
			SCardAbility ability;
			if(GameController.IsInstantiated && creature.GetAbility(this.currentTarget.AbilityIndex, out ability)) {
				GameController.Instance.ForEachPlayerUntilSuccess(delegate(Player player){
					if(creature.CanActivateAbility(player, ability, this.currentTarget.AbilityIndex)) {
						creature.ActivateAbilityFromUi(player, ability, this.currentTarget.AbilityIndex);
						creature.PerformedTargetedAction = true;
						return true;
					}
					return false;
				}, true);
			}
			disable();
		}

		/// <summary>
		/// Shows the tooltip the same way OnPointerEnter does, without the ability highlight or the
		/// preview.
		/// </summary>
		public void OnCardTooltipZoneEnter(PointerEventData eventData){
			if(this.creature != null && this.creature.card != null){
				var padding = getCreatureActionMenuTargetsPadding();
				if(this.creature.PositionTooltipCard(padding)) {
					CardTooltipController.Show(this.creature, this.creature.CardTooltipTarget, this.creature.Card);
				}
			}
		}

		/// <summary>
		/// We want to determine which action menu target button is furthest from the creature so that
		/// we can use that delta to compute the card tooltip zone padding, which allows the creature
		/// to move out of the way for the tooltip to preview.
		/// </summary>
		private Vector3 getCreatureActionMenuTargetsPadding() {
			// Both lower outer corners of every button are probed, and the largest distance on
			// each axis is kept before doubling.
			var maxDelta = Vector3.zero;
			foreach (var actionMenuTarget in actionMenuTargets){
				var creaturePositionToTargetEdgePositiveX =
					getCreatureToTargetEdgeWithPadding(actionMenuTarget, new Vector2(1f, -1f));
				maxDelta = new Vector3(
					XMath.Max(maxDelta.x, creaturePositionToTargetEdgePositiveX.x),
					XMath.Max(maxDelta.y, creaturePositionToTargetEdgePositiveX.y),
					XMath.Max(maxDelta.z, creaturePositionToTargetEdgePositiveX.z)
				);
				var creaturePositionToTargetEdgeNegativeX =
					getCreatureToTargetEdgeWithPadding(actionMenuTarget, new Vector2(-1f, -1f));
				maxDelta = new Vector3(
					XMath.Max(maxDelta.x, creaturePositionToTargetEdgeNegativeX.x),
					XMath.Max(maxDelta.y, creaturePositionToTargetEdgeNegativeX.y),
					XMath.Max(maxDelta.z, creaturePositionToTargetEdgeNegativeX.z)
				);
			}

			return maxDelta * 2f;
		}

		/// <summary>
		/// Get the delta between the creature's bottom edge and the bottom outside edge position of the
		/// action menu target button.
		/// </summary>
		private Vector3 getCreatureToTargetEdgeWithPadding(ActionMenuTarget actionMenuTarget, Vector2 mult) {
			var cam = Camera.main;
			var targetScreenPosition = cam.WorldToScreenPoint(actionMenuTarget.transform.position);
			var targetWorldWidth = actionMenuTarget.Background.rectTransform.rect.width * actionMenuTarget.Background.transform.lossyScale.x;
			var targetWorldHeight = actionMenuTarget.Background.rectTransform.rect.height * actionMenuTarget.Background.transform.lossyScale.x;
			// The horizontal probe reaches a full button width out from the centre, while the
			// vertical one reaches half its height, and both use the x lossy scale. A width of 0.4
			// with mult.x of 1 moves the screen point 0.4 * 2 * 0.5 * 100 = 40 pixels right.
			var targetOutterEdge = targetWorldWidth * 2;
			// Move the bottom X position of this target to the outside
			targetScreenPosition.x = targetScreenPosition.x + (((targetOutterEdge * 0.5f) * mult.x) * 100);
			targetScreenPosition.y = targetScreenPosition.y + (((targetWorldHeight * 0.5f) * mult.y) * 100);
			var positionToTargetButtonWorldSpace = cam.ScreenPointToRay(targetScreenPosition);
			// The probe ray is cast onto a plane through the creature that faces along its forward
			// axis; a miss, such as a ray parallel to the plane, returns zero and adds no padding.
			var creatureDragPlane = new Plane(creature.transform.rotation * Vector3.forward, creature.transform.position);
			float rayLength;

			if (creatureDragPlane.Raycast(positionToTargetButtonWorldSpace, out rayLength)) {
				var tooltipEdgePoint = positionToTargetButtonWorldSpace.GetPoint(rayLength);
				var xDelta = XMath.Abs(creature.transform.position.x - tooltipEdgePoint.x);
				var yDelta = XMath.Abs(creature.transform.position.y - tooltipEdgePoint.y);
				var zDelta = XMath.Abs(creature.transform.position.z - tooltipEdgePoint.z);
				return new Vector3(xDelta, yDelta, zDelta);
			}
			return Vector3.zero;
		}

		/// <summary>
		/// Only clears the modal states; it does not call Disable itself.
		/// </summary>
		public void OnCardTooltipZoneClick(PointerEventData eventData){
			ModalStates.Instance.Clear(ModalState.CreatureDragging);
			ModalStates.Instance.Clear(ModalState.CreatureActionMenu);
		}

		public void OnCardTooltipZoneExit(PointerEventData eventData){
			if(this.creature != null && this.creature.card != null){
				// Pointer exit called before click for some reason so we need to check the results
				// to make sure we are not really still in the tooltip.
				if(!FramePointerData.Current.GetRaycastResults().ContainsGameObject(ShowCardTooltipZone.gameObject)) {
					this.creature.card.TooltipPosition = null;
					CardTooltipController.Hide(this.creature, true);
				}
			}
		}
	}

}
