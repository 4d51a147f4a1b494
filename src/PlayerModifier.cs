/*
 * Presents one artifact or brand card that sits in a player's modifier slot, and lets the player
 * use it. Init binds the card, slot and player, then fills in the art and the energy, durability
 * and stack badges. Hover, click, long-press and drag input lead into ability activation, which
 * may pass through a TargetingController phase before a GameAction built from the simulation
 * entity with the same IID goes to GamePerformer. The static Sequence methods read values from the
 * SGame and schedule presentation callbacks that later update the matching on-screen modifiers.
 * Stacked modifiers form a chain through SubEntity in which only the top one stays active.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System;
using BrisaTec;
using BrisaTec.Util;
using BrisaTec.Ccg;

namespace BrisaTec.Ccg
{
    /////////////////////////////////////////////////////
    //
    //  PlayerModifier
    //

    public class PlayerModifier : Entity, ISubEntity, IEntity, ICardContainer, ISelectableObject, IZoomableObject,
        IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler,
        IBeginDragHandler, IDragHandler, IEndDragHandler {
        //
        //  Identity & Init
        //

        public override IEntity IEntity { get { return this; } }

        /// <summary>
        /// Holds the value passed to Init; the simulation entity with this IID is looked up each
        /// time activation, preview or target checks run.
        /// </summary>
        public IID Iid { get { return iid; } }

        /// <summary>
        /// Formats the IID into a label used only for display.
        /// </summary>
        public string Desc { get { return string.Format("Player Modifier [IID:{0}]", Iid); } }

        /// <summary>
        /// Reads through Player, so it is valid only once Init or the Player setter has run.
        /// </summary>
        public int PlayerIdx { get { return Player.Index; } }

        public bool HasCard { get { return card != null; } }

        /// <summary>
        /// Assigned by Init. Several methods skip their slot work when it is null, but
        /// BeginActivateAbilityTargeting, EndActivateAbilityTargeting, ReturnFromPlay and
        /// StealArtifact use it directly.
        /// </summary>
        public PlayerModifierSlot Slot;

        public BaseCard Card { get { return card; } }
        /// <summary>
        /// Returns GUID.Invalid when no card is bound, so callers can compare it without a null
        /// check.
        /// </summary>
        public GUID CardGuid { get { return card == null ? GUID.Invalid : card.CardGuid; } }
        public CardData CardData { get { return card == null ? null : card.CardData; } }

        public int Lane { get { return -1; } }
        /// <summary>
        /// Only an Artifact card makes this a PlayerModifier target. Any other card type, and also
        /// no card, gives Brand. For example, an Artifact card gives Type.PlayerModifier and a
        /// non-artifact card gives Type.Brand.
        /// </summary>
        public ActionTarget.Type ActionTargetType { get { return card != null && card.CardData.type == CardType.Artifact ? ActionTarget.Type.PlayerModifier : ActionTarget.Type.Brand; } }
        /// <summary>
        /// Uses the same test as ActionTargetType, so the built target always agrees with the
        /// reported type.
        /// </summary>
        public ActionTarget BuildActionTarget() { return card != null && card.CardData.type == CardType.Artifact ? ActionTarget.BuildPlayerModifier(this) : ActionTarget.BuildBrand(this); }

        public MonoBehaviour ToMonoBehaviour() { return this; }
        public Transform Transform { get { return transform; } }

        /// <summary>
        /// Found by Init as the child transform named CombatPreviewTarget; the combat preview text
        /// and symbol are created under it on first use.
        /// </summary>
        public Transform CombatPreviewTarget { get; private set; }

        /// <summary>
        /// Toggles the whole GameObject. Stacked sub-entities are kept inactive through this, so
        /// only the top of a stack is seen.
        /// </summary>
        public void SetActive(bool isActive) {
            gameObject.SetActive(isActive);
        }

        /// <summary>
        /// Clones the PlayerModifier prefab held by GameDatabase. The parent and the world-space
        /// flag are passed straight to Unity's Instantiate.
        /// </summary>
        public static PlayerModifier Instantiate(Transform parent = null, bool instantiateInWorldSpace = true)
        {
            return Instantiate(GameDatabase.Instance.prefabs.PlayerModifier, parent, instantiateInWorldSpace);
        }

        /// <summary>
        /// Fields are stored first because SetupArt, the badge updates and the fx setup all read
        /// card and CardData. card must be non-null because it is dereferenced at once. When
        /// isPresenting is true, persistent ability fx are not started.
        /// </summary>
        public void Init(Player player, IID iid, BaseCard card, PlayerModifierSlot slot, int index, bool isPresenting = false) {
            this.player = player;
            this.iid = iid;
            this.card = card;
            this.Slot = slot;
            this.index = index;

            // Registers this entity with GameController before any of the visuals below are built.
            GameController.AddEntity(this);
            SetupArt();
            // Makes this modifier the card's container at index 0, which matches LogicalIndex and
            // VisualIndex returning 0 only for the bound card.
            card.SetContainerZoomAware(this, 0);
            UpdateEnergy(CardData.Energy);
            // Current and max durability both start at CardData.health. Later values come through
            // UpdateDurability, for example from SequenceModifyDurability.
            UpdateDurability(CardData.health, CardData.health);
            UpdateStackCount();
            // A new modifier starts with its action available. The Actionable highlight still
            // shows only when HasValidTargets also passes.
            UpdateHasAction(true);
            highlightSelector = GetComponent<HighlightSelector>();
            // Hands this entity to the TargetableObject and routes its target-state changes to
            // setTargetState, so the targeting visuals appear on this modifier's highlight and
            // slot canvas.
            if (XDebug.Verify(TargetableObject != null)) {
                TargetableObject.Init(this);
                TargetableObject.SetTargetState = setTargetState;
            }
            if (!isPresenting) {
                UpdatePersistentFx();
            }
            // The Find runs inside the Verify call, so the property is assigned even when the
            // child is missing; Verify then only reports the miss.
            XDebug.Verify((CombatPreviewTarget = transform.Find("CombatPreviewTarget")) != null);
        }

        /// <summary>
        /// Builds a stack chain from the front of the nested list and removes each entry from the
        /// caller's list as it is used. Every link uses this modifier's slot index. For example,
        /// two entries A and B give this.SubEntity = A and A.SubEntity = B, leaving the list empty.
        /// If a creation fails, that link is set to null and the remaining entries stay in the
        /// list.
        /// </summary>
        public void InstantiateSubEntities(Player player, List<SPlayerModifier.NestedArtifactData> nested) {
            PlayerModifier m = this;
            while (m != null && nested != null && nested.Count > 0) {
                PlayerModifier pm = instantiateSubEntity(player, index, nested[0]);
                m.SubEntity = pm;
                if (!XDebug.Verify(pm != null)) { return; }
                m = pm;
                nested.RemoveAt(0);
            }
        }

        /// <summary>
        /// Returns null when the player, the slot index or the nested data fails validation, or
        /// when the card GUID has no CardData. Otherwise it builds the card, then a hidden,
        /// initialized modifier inside the player's slot at slotIndex.
        /// </summary>
        public static PlayerModifier instantiateSubEntity(Player player, int slotIndex, SPlayerModifier.NestedArtifactData nestedData) {
            if (!XDebug.Verify(player != null && player.PlayerModifierSlots != null
                && nestedData != null && slotIndex >= 0 && slotIndex < player.PlayerModifierSlots.Length)) { return null; }

            CardData cardData = CardDatabase.Instance.GetCardData(nestedData.cardGuid);
            if (!XDebug.Verify(cardData != null)) { return null; }

            BaseCard card;
            // Path cards are built through PathCard. Only the normal Card branch records the card
            // with the tracker as InPlay.
            if (cardData.UsePathCard) {
                PathCard pathCard = PathCard.Instantiate();
                card = pathCard;
                pathCard.Init(nestedData.cardIid, cardData, nestedData.owner, nestedData.cardFlags, addToGame: true);
            } else {
                var normal = BrisaTec.Ccg.Card.Instantiate(cardData);
                card = normal;
                normal.Init(nestedData.cardIid, cardData, nestedData.burnState, nestedData.owner, nestedData.cardFlags,
                    nestedData.revealed, nestedData.revealedStealth, showRevealIcon: false, addToGame: true);
                GameController.TrackCard(nestedData.owner, player.Index, normal.Iid, normal.CardGuid, normal.BurnState,
                    normal.CardFlags, normal.RevealedAndRevealedStealthFlags, CardTracker.TrackedZone.InPlay);
            }

            // The saved abilities and the InPlay state are applied before Setup. The card is then
            // kept hidden; removeCard and ReturnFromPlay show it again when it leaves the
            // modifier.
            card.OverwriteAbilities(nestedData.abilities);
            card.SetState(CardState.InPlay);
            card.SetActive(false);
            card.Setup();

            PlayerModifierSlot slot = player.PlayerModifierSlots[slotIndex];
            // Created under the slot with worldPositionStays false so it takes the slot's local
            // space. SetAsLastSibling orders it after the slot's existing children.
            PlayerModifier pm = Instantiate(GameDatabase.Instance.prefabs.PlayerModifier, slot.transform, false);
            pm.transform.SetParent(slot.transform, false);
            pm.transform.SetAsLastSibling();
            // Player and Index are set before Init, which assigns the same player and slot index
            // again.
            pm.Player = player;
            pm.Index = slotIndex;
            pm.Init(player, nestedData.iid, card, slot, slotIndex, false);
            // Stays inactive because it sits beneath another modifier. StealArtifact activates a
            // sub-entity when it is promoted to fill a slot.
            pm.SetActive(false);
            return pm;
        }

        //  OnDestroy
        //

        public void OnDestroy() {
            // SetupArt gives each instance its own cloned material. Destroying it here, and then
            // clearing the reference, keeps the clone from outliving the component.
            if (XDebug.Verify(Art != null)) {
                GameObject.DestroyImmediate(Art.material);
                Art.material = null;
                
            }
            // Any tooltip owned by this modifier is hidden so it does not stay on screen after the
            // object is gone.
            CardTooltipController.Hide(this, true);
        }

        //  SetupArt
        //

        private new void SetupArt() {
            // Runs only when the Art field is set and the card data has a valid token. The
            // material is cloned before the offset and scale are set, so the change does not reach
            // other users of the prefab's material.
            if (XDebug.Verify(Art != null, "Missing art") && this.Card.CardData.token != GUID.Invalid) {
                Texture2D tex = CardUtil.LoadTexture(this.Card.CardData.token);
                if (XDebug.Verify(tex != null)) {
                    Art.texture = tex;
                    Material mat = GameObject.Instantiate(Art.material);
                    ArtDatabase.Instance.SetMaterialOffsetScale(mat, tex, this.Card.CardData.token, GameDatabase.Instance.uiData.ArtifactArtInverseAspectRatio);
                    Art.material = mat;
                    Art.color = Color.white;
                }
            }
        }

        /// <summary>
        /// Writes the value to the card first, so the card's own text and the Energy property
        /// agree. The badge shows only when CardData.HasEnergy is true and energy is 0 or more. For
        /// example, 3 shows "3", while -1 hides both the badge and the text.
        /// </summary>
        public void UpdateEnergy(int energy) {
            card.Energy = energy;
            card.UpdateText();
            if (XDebug.Verify(EnergyBackground != null && EnergyText != null && EnergyText.ExistsInScene())) {
                if (CardData.HasEnergy && energy >= 0) {
                    EnergyBackground.gameObject.SetActive(true);
                    EnergyText.gameObject.SetActive(true);
                    EnergyText.text = string.Format("{0}", energy);
                } else {
                    EnergyBackground.gameObject.SetActive(false);
                    EnergyText.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Stores both values locally, then shows only the current value, and only when
        /// CardData.HasDurability is true. It is forwarded to the card only when that card is a
        /// Card; a PathCard does not receive it.
        /// </summary>
        public void UpdateDurability(int curdur, int maxdur) {
            curDurability = curdur;
            maxDurability = maxdur;
            if (XDebug.Verify(DurabilityBackground != null && DurabilityText != null && DurabilityText.ExistsInScene())) {
                if (CardData.HasDurability) {
                    DurabilityBackground.gameObject.SetActive(true);
                    DurabilityText.gameObject.SetActive(true);
                    DurabilityText.text = string.Format("{0}", curDurability);
                } else {
                    DurabilityBackground.gameObject.SetActive(false);
                    DurabilityText.gameObject.SetActive(false);
                }
            }
            if (card != null) {
                Card c = card as Card;
                if (c != null) {
                    c.SetDurability(curdur, maxdur);
                }
            }
        }

        /// <summary>
        /// A badge appears only for a stacking artifact with more than one modifier in its chain.
        /// For example, a chain this → A → B gives StackCount 3 and shows "3", while a lone
        /// modifier hides the badge.
        /// </summary>
        public void UpdateStackCount() {
            if (!XDebug.Verify(StackCountBackground != null && StackCountText != null)) { return; }
            if (IsStacking && StackCount > 1) {
                StackCountBackground.SetActive(true);
                StackCountText.gameObject.SetActive(true);
                StackCountText.text = string.Format("{0}", StackCount);
            } else {
                StackCountBackground.SetActive(false);
                StackCountText.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Stores the flag and refreshes the highlights at once, so callers need no second call.
        /// </summary>
        public void UpdateHasAction(bool hasAction) {
            this.hasAction = hasAction;
            UpdateActionIndicators();
        }

        /// <summary>
        /// The Actionable highlight requires both an available action and at least one valid
        /// target. It is applied to the slot's selector and, when present, to this modifier's own
        /// selector.
        /// </summary>
        public void UpdateActionIndicators() {
            bool visualize = hasAction && HasValidTargets();
            if (Slot != null) {
                if (XDebug.Verify(Slot.HighlightSelector.ExistsInScene())) {
                    Slot.HighlightSelector.EnableFlags(HighlightStyleFlags.Actionable, visualize);
                }
            }
            if (highlightSelector != null) {
                highlightSelector.EnableFlags(HighlightStyleFlags.Actionable, visualize);
            }
        }


        /// <summary>
        /// FxUtil receives the list by ref and may create or replace it, so the field always holds
        /// what is currently playing for the current abilities.
        /// </summary>
        public void UpdatePersistentFx() {
            var playerModifierAbilities = Abilities;
            FxUtil.UpdatePersistentFx(this, playerModifierAbilities, ref persistentFxs);
        }

        //  HasValidTargets
        //

        public bool HasValidTargets() {
            // Returns false outside normal turn actions for this player, when the simulation
            // entity is missing, or when it cannot activate. Otherwise it returns true on the
            // first non-null target found, scanning every ability index of the simulation entity
            // in order and passing that index to GetTargets.
            if (!GameController.CanPerformNormalTurnActions(player.Index)) { return false; }
            
            SGame sgame = SceneSingleton<GameController>.Instance.SGame;
            SPlayer splayer = sgame.GetPlayer(Player.Index);
            SPlayerModifier spm = sgame.GetEntity<SPlayerModifier>(Iid);
            if (!XDebug.Verify(sgame != null && splayer != null)) { return false; }
            if (spm == null) { return false; }
            if (!spm.CanActivate(sgame)) { return false; }
            SCardAbility[] spmAbilities = spm.Abilities.GetAbilities(spm.CardData);
            for (int a = 0; a < spmAbilities.Length; a++) {
                foreach (ISEntity t in sgame.GetTargets(splayer, spm, spmAbilities[a], a)) {
                    if (t != null) {
                        return true;
                    }
                }
            }
            return false;
        }

        //  ShowCardTooltip
        //

        public void ShowCardTooltip(bool show, bool lerp = false) {
            // Showing needs a slot, because the tooltip is placed at the slot's tooltip target,
            // which is refreshed first. The delayed show is given a condition that is false while
            // this modifier is zoomed. Hiding passes lerp through.
            if (show) {
                if (Slot != null) {
                    Slot.UpdateTooltipTargetPositionAndRotation();
                    CardTooltipController.ShowDelayed(this, Slot.TooltipTarget, card, false, () => !IsZoomed);
                }
            } else {
                CardTooltipController.Hide(this, lerp);
            }
        }

        //  setTargetState
        //  - Support to allow targeting to use any MonoBehaviour
        //

        private void setTargetState(TargetableObject.TargetStateT targetState) {
            // Targetable is set for every state except NotTargetable, and Targeted only for
            // Targeted. The slot canvas overrides sorting only while this modifier is targetable
            // or targeted under the TargetingDarken modal state. The sorting layer is always set,
            // but it takes effect only while the override is on.
            if (XDebug.Verify(highlightSelector != null)) {
                highlightSelector.EnableFlags(HighlightStyleFlags.Targetable, targetState != TargetableObject.TargetStateT.NotTargetable);
                highlightSelector.EnableFlags(HighlightStyleFlags.Targeted, targetState == TargetableObject.TargetStateT.Targeted);
            }
            if (Slot != null) {
                Canvas canvas = Slot.gameObject.GetComponent<Canvas>();
                if (XDebug.Verify(canvas != null)) {
                    bool overrideSort = (targetState == TargetableObject.TargetStateT.Targetable || targetState == TargetableObject.TargetStateT.Targeted)
                        && ModalStates.Instance.IsActive(ModalState.TargetingDarken);
                    canvas.overrideSorting = overrideSort;
                    canvas.sortingLayerID = SortingLayers.AboveOverlay;
                }
            }
        }

        //  IsSelectable
        //

        public bool IsSelectable(SelectionController controller) { return true; }

        /// <summary>
        /// Selection shows the tooltip and marks the slot as Selected; OnUnselected reverses both.
        /// OnPointerEnter and OnPointerExit drive this through SelectionController.
        /// </summary>
        void ISelectableObject.OnSelected(SelectionController controller) {
            ShowCardTooltip(true, true);
            if (Slot != null) { Slot.HighlightSelector.EnableFlags(HighlightStyleFlags.Selected, true); }
        }

        void ISelectableObject.OnUnselected(SelectionController controller) {
            ShowCardTooltip(false, true);
            if (Slot != null) { Slot.HighlightSelector.EnableFlags(HighlightStyleFlags.Selected, false); }
        }

        #region IZoomableObject

        /// <summary>
        /// Zooming and unzooming are always allowed here, so the long-press and pointer-down checks
        /// for zoom are decided by the targeting modal state.
        /// </summary>
        public bool CanBeZoomed() { return true; }
        public bool CanBeUnzoomed() { return true; }

        /// <summary>
        /// When the tooltip is not already showing the card, the card is first moved to this
        /// modifier's position, so the zoom starts from the slot.
        /// </summary>
        public void Zoom() {
            if (!CardTooltipController.CardShown(card)) {
                card.SetPosition(transform.position);
            }
            card.Zoom();
        }

        /// <summary>
        /// Acts on the card passed in, not on the bound card field. After unzooming, that card
        /// returns to its idle in-play state.
        /// </summary>
        public void Unzoom(BaseCard card) {
            if (XDebug.Verify(card != null)) {
                card.Unzoom(Layers.Default, true, () => card.GoIdleInPlay());
            }
        }

        /// <summary>
        /// Only clears the CardZoom modal state.
        /// </summary>
        public void Unzoom() {
            ModalStates.Instance.Clear(ModalState.CardZoom);
        }

        #endregion

        #region UI handling

        //  OnPointerEnter
        //

        public void OnPointerEnter(PointerEventData eventData) {
            // Hover selects this modifier, which shows its tooltip through OnSelected. It also
            // walks the SubEntity chain so that every stacked modifier's abilities get hover fx.
            if (!GameController.IsInstantiated || SelectionController.FrontPlayer == null) { return; }
            SelectionController.FrontPlayer.TrySelect(this);
            {
                PlayerModifier m = this;
                while (m != null) {
                    FxUtil.UpdateHoverFx(m, m.Abilities, ref hoverFxs);
                    m = m.SubEntity as PlayerModifier;
                }
            }
            // The hover sound plays only when the player can act on this modifier and no targeting
            // is in progress.
            if (player.IsUiEnabled && CanActivate) {
                if (!ModalStates.Instance.IsActive(ModalState.Targeting)) {
                    GlobalSingleton<AudioData>.Instance.GameplayButtonHover?.Play2D();
                }
            }
        }

        /// <summary>
        /// Mirrors OnPointerEnter: it unselects, then removes hover fx along the whole SubEntity
        /// chain.
        /// </summary>
        public void OnPointerExit(PointerEventData eventData) {
            if (!GameController.IsGameValid || SelectionController.FrontPlayer == null) { return; }
            SelectionController.FrontPlayer.Unselect(this);
            {
                PlayerModifier m = this;
                while (m != null) {
                    FxUtil.RemoveAllFxs(ref m.hoverFxs);
                    m = m.SubEntity as PlayerModifier;
                }
            }
        }

        //  OnPointerDown
        //

        public void OnPointerDown(PointerEventData eventData) {
            // Starts the long-press timer. SafeStartSingleCoroutine with the ref handle keeps at
            // most one timer running. OnPointerUp stops it, so a short press never zooms.
            if (CanBeZoomed() && !ModalStates.Instance.IsActive(ModalState.Targeting)) {
                this.SafeStartSingleCoroutine(ref tooltipLongClickCoroutine, ShowCardTooltipDelayed());
            }

            // Only a left press plays the click sound; activation itself happens in
            // OnPointerClick.
            if (eventData.button == PointerEventData.InputButton.Left && player.IsUiEnabled && CanActivate
                && !ModalStates.Instance.IsActive(ModalState.Targeting)) {
                GlobalSingleton<AudioData>.Instance.GameplayButtonClick?.Play2D();
            }
        }

        //  OnPointerUp
        //

        public void OnPointerUp(PointerEventData eventData) {
            this.SafeStopCoroutine(ref tooltipLongClickCoroutine);
        }

        /// <summary>
        /// After LongPressSeconds it checks the game controller, the front player and the targeting
        /// state again, since any of them may have changed during the wait. It then selects and
        /// zooms.
        /// </summary>
        IEnumerator ShowCardTooltipDelayed() {
            yield return new WaitForSeconds(InputNormalizer.LongPressSeconds);
            if (!SceneSingleton<GameController>.IsInstantiated || SelectionController.FrontPlayer == null) {
                yield break;
            }
            if (CanBeZoomed() && !ModalStates.Instance.IsActive(ModalState.Targeting)) {
                SelectionController.FrontPlayer.TrySelect(this);
                Zoom();
            }
        }

        //  OnPointerClick
        //

        public void OnPointerClick(PointerEventData eventData) {
            // Only a left click on an activatable modifier, outside targeting, starts activation.
            // The tooltip is hidden first so it does not cover the targeting.
            PointerEventData.InputButton btn = eventData.button;
            if (btn == PointerEventData.InputButton.Left && player.IsUiEnabled && CanActivate
                && !ModalStates.Instance.IsActive(ModalState.Targeting)) {
                ShowCardTooltip(false, false);
                ActivateAbilityFromUi();
            }
        }

        #endregion UI handling

        #region Ability Activation Handling

        //  findFirstTriggeredAbility
        //

        private int findFirstTriggeredAbility(TriggerSet trigger, out SCardAbility ability) {
            // Returns the index of the first card ability for which IsTriggered(Trigger.Activate)
            // is true, with that ability in the out parameter. It returns -1 with a null ability
            // when none match. For example, abilities [passive, activated] give index 1.
            ability = null;
            int abilityIndex = -1;
            SCardAbility[] cardAbilities = card.Abilities.GetAbilities(card.CardData);
            for (int a = 0; a < cardAbilities.Length; a++) {
                if (cardAbilities[a].IsTriggered(Trigger.Activate)) {
                    ability = cardAbilities[a];
                    abilityIndex = a;
                    break;
                }
            }
            return abilityIndex;
        }

        //  ActivateAbilityFromUi
        //
        //  - Start the activation process, which starts targeting if necessary
        //

        private void ActivateAbilityFromUi() {
            // Cases are tried in order. An inferable target is acted on at once. Next come
            // library, graveyard and hand targeting, each used only when its flag is set and a
            // target player can be deduced; -1 moves on to the next case. Last is general entity
            // targeting.
            SCardAbility ability;
            int abilityIndex = findFirstTriggeredAbility(Trigger.Activate, out ability);
            if (abilityIndex == -1) { return; }

            SGame sgame = SceneSingleton<GameController>.Instance.SGame;
            SPlayer splayer = sgame.GetPlayer(player.Index);
            SPlayerModifier spm = sgame.GetEntity<SPlayerModifier>(Iid);
            if (!XDebug.Verify(splayer != null && spm != null)) { return; }

            ActionTarget inferrableTarget;
            // When the ability can infer its own target, no targeting UI is shown and the action
            // is performed directly.
            if (ability.GetInferredTarget(sgame, spm, splayer, out inferrableTarget)) {
                PerformActivateAbility(ability, abilityIndex, inferrableTarget);
                return;
            }

            if (ability.Data.targetFlags.HasAnyFlags(TargetFlagPreset.CardsInLibrary)) {
                int playerIdx = ability.GetDeducedTargetPlayer(sgame, spm, splayer);
                if (playerIdx != -1) {
                    Player targetPlayer = GameController.GetPlayer(playerIdx);
                    // When zone targeting begins, the casting presentation starts too. If it does
                    // not begin, the method still returns, so general targeting is not tried as a
                    // fallback.
                    bool valid = SceneSingleton<TargetingController>.Instance.BeginLibraryTargeting(PlayerIdx, this, ability, abilityIndex, targetPlayer, OnEndLibraryTargeting);
                    if (valid) {
                        BeginActivateAbilityTargeting(animLength: 0.1f, targets: null);
                    }
                    return;
                }
            }
            if (ability.Data.targetFlags.HasAnyFlags(TargetFlagPreset.CardsInGraveyard)) {
                int playerIdx = ability.GetDeducedTargetPlayer(sgame, spm, splayer);
                if (playerIdx != -1) {
                    Player targetPlayer = GameController.GetPlayer(playerIdx);
                    bool valid = SceneSingleton<TargetingController>.Instance.BeginGraveyardTargeting(PlayerIdx, this, ability, abilityIndex, targetPlayer, OnEndGraveyardTargeting);
                    if (valid) {
                        BeginActivateAbilityTargeting(animLength: 0.1f, targets: null);
                    }
                    return;
                }
            }
            if (ability.Data.targetFlags.HasAnyFlags(TargetFlagPreset.CardsInHand)) { 
                int playerIdx = ability.GetDeducedTargetPlayer(sgame, spm, splayer);
                if (playerIdx != -1) {
                    Player targetPlayer = GameController.GetPlayer(playerIdx);
                    bool valid = SceneSingleton<TargetingController>.Instance.BeginHandTargeting(PlayerIdx, this, ability, abilityIndex, targetPlayer, OnEndHandTargeting);
                    if (valid) {
                        BeginActivateAbilityTargeting(animLength: 0.1f, targets: null);
                    }
                    return;
                }
            }
            // The fallback for abilities that target entities on the board rather than cards in a
            // zone.
            BeginActivateAbilityTargeting(player, abilityIndex);
        }

        /// <summary>
        /// Sets the PlayerModifierActivateTargeting modal state, which onEndActiveAbilityTargeting
        /// clears. It then starts the casting presentation and a cancellable second-phase targeting
        /// session whose filter, end, enter and exit callbacks all carry the chosen ability index.
        /// </summary>
        private void BeginActivateAbilityTargeting(Player player, int abilityIndex) {
            if (!XDebug.Verify(player != null)) { return; }

            ModalStates.Instance.Set(ModalState.PlayerModifierActivateTargeting);
            BeginActivateAbilityTargeting(animLength: 0.1f, targets: null);
            SceneSingleton<TargetingController>.Instance.StartTargeting(player.Index, this, TargetingStyle.SpellAbilitySecondPhase, cancellable: true, 
                target => AbilityCanTargetEntity(player, abilityIndex, target),
                x => onEndActiveAbilityTargeting(player, abilityIndex, x.target),
                tgt => onEnterTargetFn(abilityIndex, tgt), 
                tgt => onExitTargetFn(tgt));
        }

        private void onEnterTargetFn(int abilityIndex, IEntity target) {
            // Preview runs only when ExtendedCombatPreview is enabled and a target is under the
            // pointer.
            if (!GlobalSingleton<ClientController>.Instance.ExtendedCombatPreview || target == null) { return; }

            SGame sgame = SceneSingleton<GameController>.Instance.SGame;
            SPlayerModifier spm = sgame.GetEntity<SPlayerModifier>(Iid);
            if (!XDebug.Verify(spm != null)) { return; }

            // A target whose type is None is mapped to NullSEntity, so the preview still runs for
            // it.
            ISEntity starget = target.ActionTargetType == ActionTarget.Type.None ? NullSEntity.Instance : sgame.GetEntity(target.Iid);
            if (starget == null) { return; }

            // The acting player is set on the live SGame to the simulation entity's controller
            // before the preview action is applied.
            sgame.ActingPlayer = spm.controller;
            var tmpActionPreview = new GameActionPreview(sgame, sgame.ActingPlayer, starget.Lane, true);
            
            GameAction ga = GameAction.BuildActivateAbility(spm, starget.BuildActionTarget(), abilityIndex);
            tmpActionPreview.SpecificOnly = false;
            // A non-null error means the preview could not be applied. It is logged as a warning
            // and nothing is shown.
            string error = tmpActionPreview.ApplyAction(PlayerIdx, ga);
            if (!XDebug.VerifyWarn(error == null, "Failed to preview activate player modifier: {0}", error)) {
                return;
            }

            tmpActionPreview.Show();
        }

        /// <summary>
        /// Removes every keyed persistent fx whose key starts with "$preview_", then hides the
        /// shared action preview. Exit, end of targeting and EndActivateAbilityTargeting all use
        /// this.
        /// </summary>
        private void hidePreview() {
            GameController.Instance.RemoveKeyedPersistentFx(key => key.StartsWith("$preview_"));
            GameActionPreview.Hide();
        }

        private void onExitTargetFn(IEntity target) {
            hidePreview();
        }

        private void onEndActiveAbilityTargeting(Player player, int abilityIndex, IEntity target) {
            // The preview is hidden and the modal state cleared before anything else, so both are
            // done even when the method returns early.
            hidePreview();
            
            if (!XDebug.Verify(player != null)) { return; }
            ModalStates.Instance.Clear(ModalState.PlayerModifierActivateTargeting);
            // A target of type None means targeting was cancelled, so the casting presentation is
            // ended.
            if (target.ActionTargetType == ActionTarget.Type.None) { CancelActivateAbilityTargeting(); return; }

            SGame sgame = SceneSingleton<GameController>.Instance.SGame;
            SPlayerModifier spm = sgame.GetEntity<SPlayerModifier>(Iid);
            if (spm == null) { return; }

            int playerIndex = player.Index;
            sgame.ActingPlayer = playerIndex;

            // A target with no simulation entity is replaced by NullSEntity, so the checks below
            // always get a non-null entity.
            ISEntity starget = sgame.GetEntity(target.Iid);
            if (starget == null) {
                starget = NullSEntity.Instance;
            }

            SCardAbility[] sabilities = spm.Abilities.GetAbilities(spm.CardData);
            // Rejects an ability index that is out of range for the simulation entity's current
            // abilities.
            if (!XDebug.Verify(sabilities != null && sabilities.IsValidIdx(abilityIndex))) {
                return;
            }

            // When the chosen entity leads to a player's library or graveyard, a second targeting
            // phase opens in that zone. Its result reaches PerformActivateAbility through the zone
            // callbacks; any other target is acted on directly.
            if (AbilityCanTargetCardInTargetLibrary(sgame, playerIndex, sabilities, abilityIndex, starget)) {
                Player libraryPlayer = GameController.GetPlayer(starget.GetPlayerIdx(sgame));
                SceneSingleton<TargetingController>.Instance.BeginLibraryTargeting(playerIndex, this, sabilities[abilityIndex], abilityIndex, libraryPlayer, OnEndLibraryTargeting);
            } else if (AbilityCanTargetCardInTargetGraveyard(sgame, playerIndex, spm, sabilities, abilityIndex, starget)) {
                Player graveyardPlayer = GameController.GetPlayer(starget.GetPlayerIdx(sgame));
                SceneSingleton<TargetingController>.Instance.BeginGraveyardTargeting(playerIndex, this, sabilities[abilityIndex], abilityIndex, graveyardPlayer, OnEndGraveyardTargeting);
            } else {
                PerformActivateAbility(sabilities[abilityIndex], abilityIndex, target);
            }
        }

        //  OnBeginDrag
        //
        //  - We're going to handle drag as if it were a pointer down, switching to targeting mode
        //

        public void OnBeginDrag(PointerEventData eventData) {
            // Runs only when the player can act on an activatable modifier. Setting pointerDrag to
            // null drops the drag, so no further drag events reach this object for that gesture.
            // Unlike the click path, this path does not set the PlayerModifierActivateTargeting
            // modal state.
            SCardAbility ability;
            int abilityIndex = findFirstTriggeredAbility(Trigger.Activate, out ability);
            if (player.IsUiEnabled && CanActivate) {
                CardTargetingStyle style = card.GetTargetingStyle(Trigger.Activate, out var targetingController);
                switch (style) {
                    case CardTargetingStyle.TargetingController:
                    BeginActivateAbilityTargeting(animLength: 0.1f, targets: null);
                    SceneSingleton<TargetingController>.Instance.StartDragTargeting(GameController.GetActiveController(this), this, TargetingStyle.SpellAbility, true,
                        (entity) => AbilityCanTargetEntity(player, abilityIndex, entity),
                        args => onEndActiveAbilityTargeting(player, abilityIndex, args.target), tgt => onEnterTargetFn(abilityIndex, tgt), tgt => onExitTargetFn(tgt));
                    break;
                    case CardTargetingStyle.CardInGraveyard:
                    // When the card reports a targeting controller for graveyard targeting, the
                    // drag is dropped. Otherwise this uses the same drag targeting as the
                    // TargetingController case.
                    if (targetingController != null) {
                        eventData.pointerDrag = null;
                    } else {
                        BeginActivateAbilityTargeting(animLength: 0.1f, targets: null);
                        SceneSingleton<TargetingController>.Instance.StartDragTargeting(GameController.GetActiveController(this), this, TargetingStyle.SpellAbility, true,
                            (entity) => AbilityCanTargetEntity(player, abilityIndex, entity),
                            args => onEndActiveAbilityTargeting(player, abilityIndex, args.target), tgt => onEnterTargetFn(abilityIndex, tgt), tgt => onExitTargetFn(tgt));
                    }
                    break;
                    case CardTargetingStyle.None:
                    case CardTargetingStyle.CardInHand:
                    eventData.pointerDrag = null;
                    break;
                    default:
                    XDebug.LogWarning("Unhandled targeting style: {0}", style);
                    eventData.pointerDrag = null;
                    break;
                }
            } else {
                eventData.pointerDrag = null;
            }
        }

        /// <summary>
        /// Kept even though empty, because Unity's EventSystem picks the drag receiver by
        /// IDragHandler; without it OnBeginDrag would not be routed here.
        /// </summary>
        public void OnDrag(PointerEventData eventData) {} //Do nothing, Targeting Controller does this for us

        public void OnEndDrag(PointerEventData eventData) {} //Do nothing, Targeting Controller does this for us

        //  BeginActivateAbilityTargeting
        //
        //  - Start the targeting presentation, but do not execute game actions
        //

        public void BeginActivateAbilityTargeting(float animLength, IEnumerable<ISEntity> targets = null, bool isLocalUIAction = false) {
            // Turns on the slot's Casting highlight; EndActivateAbilityTargeting turns it off.
            // Casting arrows are drawn only for non-local actions, when the game shows casting
            // arrows and the card data asks for a targeting line.
            Slot.HighlightSelector.EnableFlags(HighlightStyleFlags.Casting, true);
            if (!isLocalUIAction && GameController.Instance.ShowCastingArrows && this.CardData.TargetingLine) {
                ShowTargetingLines(player, targets);
            }
        }

        //  EndActivateAbilityTargeting
        //
        //  - End the targeting presentation
        //

        public void EndActivateAbilityTargeting(float animLength) {
            // Undoes BeginActivateAbilityTargeting. It also cancels any casting arrows keyed by
            // this modifier's IID and hides the preview.
            Slot.HighlightSelector.EnableFlags(HighlightStyleFlags.Casting, false);
            SceneSingleton<TargetingController>.Instance.CancelCastingArrows(Iid);
            hidePreview();
        }

        //  CancelActivateAbilityTargeting
        //
        //  - Animate the cancel activate ability targeting
        //

        public void CancelActivateAbilityTargeting() {
            EndActivateAbilityTargeting(0.1f);
        }

        //  OnEndHandTargeting
        //
        //  - Callback from TargetingController composite when the user has finished selecting targets in a player's hand
        //

        private void OnEndHandTargeting(SCardAbility ability, int abilityIndex, List<IEntity> targets, Action<string> onFail) {
            // A null list from the targeting controller means the player backed out, so the
            // presentation is cancelled instead of performing.
            if (targets != null) {
                PerformActivateAbility(ability, abilityIndex, targets, onFail);
            } else {
                CancelActivateAbilityTargeting();
            }
        }

        //  OnEndGraveyardTargeting
        //
        //  - Callback from TargetingController composite when the user has finished selecting targets in a player's graveyard
        //

        private void OnEndGraveyardTargeting(SCardAbility ability, int abilityIndex, List<IEntity> targets, Action<string> onFail) {
            if (targets != null) {
                PerformActivateAbility(ability, abilityIndex, targets, onFail);
            } else {
                CancelActivateAbilityTargeting();
            }
        }

        //  OnEndLibraryTargeting
        //
        //  - Callback from TargetingController composite when the user has finished selecting targets in a player's library
        //

        private void OnEndLibraryTargeting(SCardAbility ability, int abilityIndex, List<ActionTarget> targets, Action<string> onFail) {
            // Library targets arrive as ActionTargets already, so they go to the
            // IEnumerable<ActionTarget> overload without an entity lookup.
            if (targets != null) {
                PerformActivateAbility(ability, abilityIndex, targets, onFail);
            } else {
                CancelActivateAbilityTargeting();
            }
        }

        //  PerformActivateAbility
        //
        //  - Execute the ability action
        //

        private void PerformActivateAbility(SCardAbility ability, int abilityIndex, IEntity target) {
            // Turns the chosen entity into an ActionTarget and performs with no failure callback.
            PerformActivateAbility(ability, abilityIndex, target.BuildActionTarget(), null);
        }
        /// <summary>
        /// Sets the acting player to this modifier's active controller before the activate-ability
        /// action is built from the simulation entity. It stops with a logged Verify when that
        /// entity no longer exists.
        /// </summary>
        private void PerformActivateAbility(SCardAbility ability, int abilityIndex, ActionTarget target, Action<string> onFail = null) {
            SGame sgame = SceneSingleton<GameController>.Instance.SGame;
            SPlayerModifier spm = SceneSingleton<GameController>.Instance.SGame.GetEntity<SPlayerModifier>(Iid);
            if (!XDebug.Verify(spm != null)) { return; }
            sgame.ActingPlayer = GameController.GetActiveController(this);
            GameAction ga = GameAction.BuildActivateAbility(spm, target, abilityIndex: abilityIndex);
            GamePerformer.Instance.Perform(Player, ga, true, true, onFail: onFail);
        }
        /// <summary>
        /// Maps each view entity to its simulation entity by IID. Entities with no match are logged
        /// and dropped, so fewer targets may be sent. For example, three selected targets with one
        /// missing give two ActionTargets.
        /// </summary>
        private void PerformActivateAbility(SCardAbility ability, int abilityIndex, List<IEntity> targets, Action<string> onFail) {
            List<ISEntity> entities = new List<ISEntity>(targets.Count);
            foreach (IEntity tgt in targets) {
                ISEntity entity = SceneSingleton<GameController>.Instance.SGame.GetEntity(tgt.Iid);
                if (XDebug.Verify(entity != null)) {
                    entities.Add(entity);
                }
            }
            PerformActivateAbility(ability, abilityIndex, entities.ToArray().BuildActionTargets(), onFail);
        }
        private void PerformActivateAbility(SCardAbility ability, int abilityIndex, IEnumerable<ActionTarget> targets, Action<string> onFail) {
            PerformActivateAbility(ability, abilityIndex, targets.ToArray(), onFail);
        }
        /// <summary>
        /// Builds the action from this modifier's simulation entity as the source and the given
        /// target array, then passes any failure to onFail.
        /// </summary>
        private void PerformActivateAbility(SCardAbility ability, int abilityIndex, ActionTarget[] targets, Action<string> onFail) {
            SPlayerModifier spm = SceneSingleton<GameController>.Instance.SGame.GetEntity<SPlayerModifier>(Iid);
            if (!XDebug.Verify(spm != null)) { return; }
            GameAction ga = GameAction.BuildActivateAbility(spm.BuildActionTarget(), targets, abilityIndex: abilityIndex);
            GamePerformer.Instance.Perform(player, ga, true, true, onFail: onFail);
        }

        #endregion Ability Activation Handling

        #region ICardContainer

        /// <summary>
        /// Holds exactly one card at index 0. Logical add and remove, selection and SelectNext do
        /// nothing. Adding visually parents the card to the slot's tooltip target, and removing it
        /// unparents the card.
        /// </summary>
        void ICardContainer.AddLogical(BaseCard card) { }
        void ICardContainer.RemoveLogical(BaseCard card) { }
        void ICardContainer.AddVisual(BaseCard card, int index) { card.transform.SetParent(Slot.TooltipTarget); }
        void ICardContainer.RemoveVisual(BaseCard card) { card.transform.SetParent(null); }
        int ICardContainer.LogicalIndex(BaseCard card) { return this.card == card ? 0 : -1; }
        int ICardContainer.VisualIndex(BaseCard card) { return this.card == card ? 0 : -1; }
        void ICardContainer.Select(BaseCard card, SelectionController selector) { }
        void ICardContainer.Unselect(BaseCard card, SelectionController selector) { }
        bool ICardContainer.SelectNext(int dir) { return false; }
        /// <summary>
        /// Without a slot, the card is placed on this modifier's own transform; its scale is always
        /// 1.
        /// </summary>
        void ICardContainer.GetCardPosition(BaseCard card, out Vector3 pos, out Quaternion rot, out Vector3 sca) {
            if (Slot != null) {
                Slot.GetTooltipTargetPositionAndRotation(out pos, out rot);
            } else {
                pos = transform.position;
                rot = transform.rotation;
            }
            sca = Vector3.one;
        }
        /// <summary>
        /// Placeholders always use this modifier's transform and a fixed scale.
        /// </summary>
        void ICardContainer.GetCardPosition(Placeholder placeholder, out Vector3 pos, out Quaternion rot, out Vector3 sca) {
            pos = transform.position;
            rot = transform.rotation;
            sca = new Vector3(70f, 55f, 1f);
        }
        Transform ICardContainer.PlaceholderParent { get { return transform; } }

        #endregion ICardContainer

        //  BaseGuid
        //
        //  - Get the card's prototype, which is the "base" of all copies & subsequent states
        //

        public GUID BaseGuid { get { return CardDatabase.Instance.GetBaseCard(CardGuid); } }

        //  CanActivate
        //
        //  - Check if this player modifier can currently be activated
        //

        public bool CanActivate {
            // Recomputed on every read. It is false outside normal turn actions for this player or
            // when the simulation entity is gone; otherwise the simulation entity decides.
            get {
                bool canActivate = false;
                if (GameController.CanPerformNormalTurnActions(player.Index)) {
                    SGame sgame = SceneSingleton<GameController>.Instance.SGame;
                    SPlayerModifier spm = sgame.GetEntity<SPlayerModifier>(Iid);
                    canActivate = spm != null && spm.CanActivate(sgame);
                }
                return canActivate;
            }
        }

        //  OverwriteAbilities
        //
        //  - Overwrite card's abilities
        //

        public void OverwriteAbilities(SAbilities source) {
            // After the card's abilities are replaced, persistent fx are rebuilt from the new set.
            // The fx step reads card.Abilities, so it needs a bound card.
            if (Card != null) { Card.OverwriteAbilities(source); }
            {
                FxUtil.UpdatePersistentFx(this, Abilities, ref persistentFxs);
            }
        }

        //  SequenceModifyDurability
        //

        public static void SequenceModifyDurability(SGame sgame, SPlayerModifier sartifact, int delta, int dur, Presentation presentation) {
            // Nothing is queued when the presentation is inactive or the artifact is null. Values
            // are read from the SGame now, and the callback then re-checks the player and slot. It
            // walks the slot's chain from its head and updates only the modifier whose IID
            // matches, even a hidden stacked one.
            if (presentation.IsActive && sartifact != null) {
                int splayerIdx = sartifact.GetPlayerIdx(sgame);
                IID playerIID = sgame.GetPlayer(splayerIdx).Iid;
                IID artifactIid = sartifact.Iid;
                int slotIndex = sartifact.SlotIndex;
                int maxdur = sartifact.MaxDurability;
                const float ANIM_LENGTH = 0.5f;
                presentation.Sequence(playerIID, PresentationChannel.PlayerModifiers, 0.0f, ANIM_LENGTH, () => {
                    if (XDebug.Verify(GameController.Instance.Players.IsValidIdx(splayerIdx))) {
                        Player player = GameController.GetPlayer(splayerIdx);
                        if (player != null && XDebug.Verify(player.PlayerModifierSlots != null)) {
                            if (XDebug.Verify(player.PlayerModifierSlots.IsValidIdx(slotIndex))) {
                                if (XDebug.Verify(player.PlayerModifiers != null)) {
                                    if (XDebug.Verify(player.PlayerModifiers.IsValidIdx(slotIndex))) {
                                        PlayerModifier pm = player.GetPlayerModifier(slotIndex);
                                        while (pm != null && pm.HasCard) {
                                            if (pm.Iid == artifactIid) {
                                                pm.UpdateDurability(dur, maxdur);
                                                // A negative delta always plays the damage fx. A
                                                // positive delta plays the repair fx only when that
                                                // prefab exists, and a delta of 0 plays neither.
                                                if (delta < 0) {
                                                    FxRoot.PlayFromPrefab(GameDatabase.Instance.prefabs.ArtifactDamageFx, new FxParams(pm, pm));
                                                } else if (delta > 0 && GameDatabase.Instance.prefabs.ArtifactRepairFx != null) {
                                                    FxRoot.PlayFromPrefab(GameDatabase.Instance.prefabs.ArtifactRepairFx, new FxParams(pm, pm));
                                                }
                                            }
                                            pm = pm.SubEntity as PlayerModifier;
                                        }
                                    }
                                }
                            }
                        }
                    }
                });
            }
        }

        public static void SequenceDestroyPlayerModifier(SGame sgame, int playerIndex, List<SPlayerModifier.PlayerModifierToDestroy> toDestroy, bool banish, Presentation presentation, bool playGenericDestroyFx = false) {
            // Nothing is queued for a null or empty list or an inactive presentation. In the
            // callback, each entry is found by IID and must belong to playerIndex. Visuals are
            // only touched on active modifiers, so a hidden stacked one is still removed with no
            // fx. ShiftPlayerModifiers runs once after every entry is handled.
            if (presentation.IsActive && toDestroy != null && toDestroy.Count > 0) {
                IID playerIID = sgame.GetPlayer(playerIndex).Iid;
                const float ANIM_LENGTH = 0.5f;
                presentation.Sequence(playerIID, PresentationChannel.PlayerModifiers, 0.0f, ANIM_LENGTH, () => {
                    if (!XDebug.Verify(GameController.Instance.Players.IsValidIdx(playerIndex))) {
                        return;
                    }
                    Player player = GameController.GetPlayer(playerIndex);
                    if (!XDebug.Verify(player != null && player.PlayerModifierSlots != null && player.PlayerModifiers != null)) {
                        return;
                    }
                    foreach (SPlayerModifier.PlayerModifierToDestroy pmdestroy in toDestroy) {
                        PlayerModifier pm = SceneSingleton<GameController>.Instance.TryGetObject<PlayerModifier>(pmdestroy.iid);
                        if (XDebug.Verify(pm != null && pm.Iid == pmdestroy.iid)) {
                            if (XDebug.Verify(pm.PlayerIdx == playerIndex)) {
                                if (pm.isActiveAndEnabled) {
                                    if (pm.HasDurability) {
                                        pm.DurabilityText.text = "0";
                                    }
                                    if (playGenericDestroyFx) {
                                        FxRoot.PlayFromPrefab(GameDatabase.Instance.prefabs.ArtifactDestroyFx, new FxParams(pm, pm));
                                    }
                                }
                                // banish sends the modifier through BanishFromGame; otherwise it
                                // goes to the graveyard with the abilities recorded for that
                                // entry.
                                if (banish) {
                                    pm.BanishFromGame();
                                }
                                else {
                                    pm.SendToGraveyard(pmdestroy.abilities);
                                }
                            }
                        }
                    }
                    player.ShiftPlayerModifiers();
                });
            }
        }

        public static void SequenceAddPlayerModifier(IID iid, IID cardIid, SPlayer splayer, int slotIndex, Presentation presentation) {
            // Unlike the other Sequence methods, this one checks presentation for null before
            // using it.
            if (!XDebug.Verify(splayer != null && presentation != null)) { return; }
            if (presentation.IsActive) {
                int playerIndex = splayer.Index;
                const float ANIM_LENGTH = 0.1f;
                // Blocks the player's modifier channel and all channels of the card for the same
                // length as the sequence keyed by the new modifier's IID. The callback places the
                // modifier only when the player and the card object both exist.
                presentation.Block(splayer.Iid, PresentationChannel.PlayerModifiers, 0.0f, ANIM_LENGTH);
                presentation.Block(cardIid, PresentationChannel.All, 0.0f, ANIM_LENGTH);
                presentation.Sequence(iid, PresentationChannel.All, 0.0f, ANIM_LENGTH, () => {
                    if (XDebug.Verify(GameController.Instance.Players.IsValidIdx(playerIndex))) {
                        Player player = GameController.GetPlayer(playerIndex);
                        BaseCard card = SceneSingleton<GameController>.Instance.GetObject<BaseCard>(cardIid);
                        if (XDebug.Verify(player != null)) {
                            if (XDebug.Verify(card != null)) {
                                player.SetPlayerModifier(iid, cardIid, slotIndex);
                            }
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Only a Card is recorded as Banished. The owner index is used for both player indices,
        /// with the all-players revealed flags. Removal then goes through RemoveFromGame.
        /// </summary>
        public void BanishFromGame() {
            if (card != null) {
                Card c = card as Card;
                if (c != null) {
                    GameController.TrackCard(c.OwnerIndex, c.OwnerIndex, c.Iid, c.CardGuid, c.BurnState, c.CardFlags,
                        SceneSingleton<GameController>.Instance.SGame.AllPlayersRevealedFlags, CardTracker.TrackedZone.Banished);
                }
            }
            RemoveFromGame();
        }

        /// <summary>
        /// Removes the fx first, then asks the player to drop this modifier while keeping the card
        /// object. Only a Card is then told to leave the game.
        /// </summary>
        public void RemoveFromGame() {
            FxUtil.RemoveAllFxs(ref persistentFxs);
            FxUtil.RemoveAllFxs(ref hoverFxs);
            if (Player != null) {
                Player.DestroyPlayerModifier(this, destroyCard: false);
            }
            if (card != null) {
                Card c = card as Card;
                if (c != null) {
                    c.RemoveFromGame();
                }
            }
        }

        /// <summary>
        /// A zoom-locked card is left where it is. Otherwise the card is shown again and moved to
        /// this modifier's position before it is detached from this container.
        /// </summary>
        private void removeCard() {
            ShowCardTooltip(false, false);
            if (!card.ZoomLocked) {
                card.ShowCard(1f);
                card.SetPosition(transform.position);
            }
            card.SetContainerZoomAware(null, 0);
        }

        /// <summary>
        /// Abilities are overwritten and the card is moved out of the modifier before the Card
        /// itself is sent to the graveyard. Only a Card goes through these steps.
        /// </summary>
        public void SendToGraveyard(SAbilities abilities) {
            FxUtil.RemoveAllFxs(ref persistentFxs);
            FxUtil.RemoveAllFxs(ref hoverFxs);
            if (Player != null) {
                Player.DestroyPlayerModifier(this, destroyCard: false);
            }
            if (card != null) {
                Card c = card as Card;
                if (c != null) {
                    OverwriteAbilities(abilities);
                    removeCard();
                    c.SendToGraveyard();
                }
            }
        }

        /// <summary>
        /// The modifier is removed from its player and the slots are shifted before the card is
        /// shown. The card then gets the abilities it has after the return, is set up, and is
        /// detached from this container.
        /// </summary>
        public void ReturnFromPlay(SAbilities postReturnAbilities) {
            int slotIndex = Slot.SlotIndex;
            ShowCardTooltip(false, false);
            Player.DestroyPlayerModifier(this, destroyCard: false);
            Player.ShiftPlayerModifiers();
            if (!card.ZoomLocked) {
                if (XDebug.Verify(card.gameObject != null)) {
                    card.ShowCard(1f);
                    card.SetPosition(transform.position);
                }
            }
            OverwriteAbilities(postReturnAbilities);
            Card.Setup();
            Card.SetContainerZoomAware(null, 0);
        }

        /// <summary>
        /// Moves a modifier to another controller's slot. Its stacked sub-entity, if any, is
        /// activated and fills the old slot. The new slot's current occupant, if any, is stacked
        /// beneath the moved modifier. For example, old slot pm → S and new slot N end as old slot
        /// S and new slot pm → N, with N hidden under pm's transform.
        /// </summary>
        public static void StealArtifact(int oldControllerIndex, int newControllerIndex, int slotIndex, IID iid, SAbilities abilities, bool action, int energy, 
            IID newSubEntityIid, IID subPlayerModifierIid, SAbilities subPlayerModifierAbilities)
        {
            Player oldController = GameController.GetPlayer(oldControllerIndex);
            Player newController = GameController.GetPlayer(newControllerIndex);
            PlayerModifier pm = SceneSingleton<GameController>.Instance.GetObject<PlayerModifier>(iid);
            PlayerModifier newPlayerModifierSlotEntity = SceneSingleton<GameController>.Instance.TryGetObject<PlayerModifier>(newSubEntityIid);
            // Nothing changes when the modifier, either controller is missing, or the modifier is
            // not currently owned by the old controller.
            if (XDebug.Verify(pm != null && oldController != null && newController != null && pm.PlayerIdx == oldControllerIndex)) {
                PlayerModifier subPlayerModifier = null;
                if (subPlayerModifierIid.IsValid) {
                    subPlayerModifier = SceneSingleton<GameController>.Instance.GetObject<PlayerModifier>(subPlayerModifierIid);
                    if (subPlayerModifier != null) {
                        subPlayerModifier.SetActive(true);
                        subPlayerModifier.OverwriteAbilities(subPlayerModifierAbilities);
                    }
                }
                if (newPlayerModifierSlotEntity != null) {
                    newController.SetPlayerModifier(null, slotIndex);
                }
                // The old slot is cleared before the modifier is placed in the new slot, and only
                // then refilled with the promoted sub-entity, so the moved modifier is never
                // referenced by two slots at once.
                int oldSlotIndex = pm.Slot.SlotIndex;
                oldController.SetPlayerModifier((PlayerModifier)null, oldSlotIndex);
                newController.SetPlayerModifier(pm, slotIndex);
                oldController.SetPlayerModifier(subPlayerModifier, oldSlotIndex);
                oldController.ShiftPlayerModifiers();
                pm.UpdateHasAction(action);
                pm.UpdateEnergy(energy);
                pm.Player.UpdateCreatureActionIndicators();
                pm.Player.UpdatePlayerModifierActionIndicators();
                pm.OverwriteAbilities(abilities);
                // The chain is cut before any relink, so the moved modifier never keeps its former
                // sub-entity, which now sits in the old slot.
                pm.SubEntity = null;
                if (newPlayerModifierSlotEntity != null) {
                    pm.SubEntity = newPlayerModifierSlotEntity;
                    newPlayerModifierSlotEntity.transform.SetParent(pm.transform);
                    newPlayerModifierSlotEntity.SetActive(false);
                }
                pm.UpdateStackCount();
            }
        }

        /// <summary>
        /// Stealth shows an unknown label. If the modifier is gone, hand or library shows bounce,
        /// graveyard shows death, and anything else shows banish. A surviving one with a new card
        /// GUID shows transform. A durability change shows text only when it is negative, or
        /// positive with showPositive, for example "-3" or "+2". A dead one shows death, and no
        /// change shows nothing.
        /// </summary>
        public void ShowCombatPreview(SGame beforeSGame, SPlayerModifier before, SGame afterSGame, SPlayerModifier after, bool showPositive, bool stealthCreatureExists) {
            if (stealthCreatureExists) {
                ShowCombatPreviewText(Localization.Get("CombatPreviewUnknown"));
                return;
            }
            IID iid = before.SCard.Iid;
            int spayerIndex = before.SCard.owner;
            if (after == null) {
                SPlayer splayer = afterSGame.GetPlayer(spayerIndex);
                if (splayer != null) {
                    if (splayer.hand.FindIndex(ii => ii.Iid == iid) >= 0 || splayer.Library.Contains(iid)) {
                        ShowCombatPreviewSymbol(GameDatabase.Instance.uiData.CombatPreviewBounce);
                        return;
                    } else if (splayer.Graveyard.Contains(iid)) {
                        ShowCombatPreviewSymbol(GameDatabase.Instance.uiData.Death);
                        return;
                    }
                }
                ShowCombatPreviewSymbol(GameDatabase.Instance.uiData.Banish);
                return;
            }
            if (after.IsAlive) {
                if (before.SCard.CardData.guid != after.SCard.CardData.guid) {
                    ShowCombatPreviewSymbol(GameDatabase.Instance.uiData.Transform);
                    return;
                }
                int durDiff = after.Durability - before.Durability;
                if (durDiff < 0 || (durDiff > 0 && showPositive)) {
                    ShowCombatPreviewText(durDiff > 0 ? "+" + durDiff : durDiff.ToString());
                    return;
                }
            }
            else {
                ShowCombatPreviewSymbol(GameDatabase.Instance.uiData.Death);
            }
        }

        /// <summary>
        /// Creates the text once under CombatPreviewTarget and reuses it afterwards. It is raised
        /// by half its computed height along its local up.
        /// </summary>
        private void ShowCombatPreviewText(string text) {
            TypogenicText typogenicText = GameDatabase.Instance.prefabs.CombatPreviewText;
            if (combatPreviewText == null) {
                combatPreviewText = Instantiate<TypogenicText>(typogenicText, CombatPreviewTarget, false);
            }
            combatPreviewText.gameObject.layer = Layers.AboveOverlay;
            combatPreviewText.Text = text;
            combatPreviewText.ComputeTypogenicTextHeight(out float textHeight);
            combatPreviewText.transform.localPosition = typogenicText.transform.position + (combatPreviewText.transform.localRotation * new Vector3(0, textHeight / 2, 0));
            combatPreviewText.gameObject.SetActive(true);
            // The fade-in is skipped when HideCombatPreview ran in this same frame, so hiding and
            // showing again within one frame does not replay the fade.
            LerpToggle.TryEnable(combatPreviewText.GetComponent<LerpToggleTypogenic>(), activeOnLerp: true, doLerp: combatPreviewDisableFrame != Time.frameCount);
        }

        /// <summary>
        /// Creates the symbol renderer under CombatPreviewTarget on first use and returns the same
        /// one afterwards.
        /// </summary>
        private MeshRenderer GetOrCreateCombatPreviewSymbol() {
            if (combatPreviewSymbol == null) { combatPreviewSymbol = Instantiate<MeshRenderer>(GameDatabase.Instance.prefabs.CombatPreviewSymbol, CombatPreviewTarget, false); }
            return combatPreviewSymbol;
        }

        private void ShowCombatPreviewSymbol(Material material) {
            GetOrCreateCombatPreviewSymbol();
            combatPreviewSymbol.gameObject.layer = Layers.AboveOverlay;
            combatPreviewSymbol.material = material;
            // Uses the same same-frame check as the text, so a re-shown symbol appears without a
            // fade.
            LerpToggle.TryEnable(combatPreviewSymbol.GetComponent<LerpToggleMesh>(), true, doLerp: combatPreviewDisableFrame != Time.frameCount);
            combatPreviewSymbol.gameObject.SetActive(true);
        }

        /// <summary>
        /// Records the frame it ran in. The Show methods compare this to the current frame to
        /// decide whether to fade.
        /// </summary>
        public void HideCombatPreview() {
            combatPreviewText.SetActiveIfNotNull(false);
            combatPreviewSymbol.SetActiveIfNotNull(false);
            combatPreviewDisableFrame = Time.frameCount;
        }

        //  ToString
        //
        //  - Return the string representation
        //

        public override string ToString() {
            // Falls back to a fixed name and GUID.Invalid when no card is bound; the IID is always
            // included.
            string name = "UnknownPlayerModifier";
            GUID guid = GUID.Invalid;
            if (card != null) {
                name = card.Name;
                guid = card.CardGuid;
            }
            return string.Format("PlayerModifier({0}[{1}])@{2}", name, guid, iid);
        }

        //
        //  Inherited Data
        //

        public bool IsZoomed {
            // Set from outside this class. ShowCardTooltip's delayed condition reads it so the
            // tooltip does not appear while zoomed.
            get => isZoomed;
            set => isZoomed = value;
        }

        Transform ICardContainer.transform {
            get => transform;
        }

        // from CardData
        public int Energy {
            // Reads the card's value, which UpdateEnergy writes, so it needs a bound card.
            get => card.Energy;
        }

        /// <summary>
        /// Setting this changes only the stored number; the badge and the card update only through
        /// UpdateDurability.
        /// </summary>
        public int CurDurability {
            get { return curDurability; }
            set { curDurability = value; }
        }

        public int MaxDurability {
            get { return maxDurability; }
            set { maxDurability = value; }
        }

        /// <summary>
        /// True only with a card whose data has health above 0. SequenceDestroyPlayerModifier uses
        /// it to set the badge text to zero.
        /// </summary>
        public bool HasDurability {
            get { return HasCard && CardData.health > 0; }
        }

        public int StackCount {
            get {
                // Counts this modifier plus each PlayerModifier along the SubEntity chain,
                // stopping at the first null or non-PlayerModifier link. For example, this → A → B
                // gives 3.
                int stackCount = 1;
                PlayerModifier sub = SubEntity as PlayerModifier;
                while (sub != null) {
                    stackCount++;
                    sub = sub.SubEntity as PlayerModifier;
                }
                return stackCount;
            }
        }

        public bool HasAction { get { return hasAction; } }

        public RectTransform PointerHitRect {
            get {
                // Returns the RectTransform of the targetable object's modal selection canvas, or
                // null when either is missing.
                if (XDebug.Verify(TargetableObject != null)) {
                    if (XDebug.Verify(TargetableObject.modalSelectionCanvas != null)) {
                        var rect = TargetableObject.modalSelectionCanvas.GetComponent<RectTransform>();
                        XDebug.Verify(rect != null); //Should be true since modalSelectionCanvas is 'RectTransform modalSelectionCanvas;' but still
                        return rect;
                    }
                }
                return null;
            }
        }

        public bool IsStacking {
            get {
                // False without a card. Otherwise it depends on the StackingArtifact effect flag
                // of the current abilities, so it can change when abilities are overwritten.
                if (!HasCard) {
                    return false;
                }
                CardEffectFlagSet flags = Abilities.GetEffectFlags(CardData);
                return flags.HasFlags(CardEffectFlag.StackingArtifact);
            }
        }

        //
        //  Detail
        //

        private BrisaTec.IID iid;
        /// <summary>
        /// Set by Init or the Player setter. Most input and activation methods dereference it.
        /// </summary>
        private Player player;
        private BaseCard card;
        /// <summary>
        /// The slot index given to Init; InstantiateSubEntities reuses it for every stacked link.
        /// </summary>
        private int index;
        private int curDurability;
        private int maxDurability;

        /// <summary>
        /// Only read and written through the Locked property here.
        /// </summary>
        private bool locked;
        private bool isZoomed;
        private bool hasAction;
        private HighlightSelector highlightSelector;
        /// <summary>
        /// Both lists are passed by ref to FxUtil, which fills and clears them. Removal methods
        /// clear both before the modifier leaves play.
        /// </summary>
        private List<FxRoot> persistentFxs;
        private List<FxRoot> hoverFxs;
        /// <summary>
        /// The Time.frameCount of the last HideCombatPreview call, and 0 before any hide.
        /// </summary>
        private int combatPreviewDisableFrame;

        private MeshRenderer combatPreviewSymbol;
        private TypogenicText combatPreviewText;

        /// <summary>
        /// Handle for the long-press timer, so OnPointerUp can stop the single running instance.
        /// </summary>
        private Coroutine tooltipLongClickCoroutine;

        /// <summary>
        /// The next modifier stacked beneath this one, or null. StackCount, the hover fx,
        /// SequenceModifyDurability and StealArtifact walk or relink this chain.
        /// </summary>
        public ISubEntity SubEntity;

        public Player Player {
            get {
                return player;
            }
            set {
                player = value;
            }
        }

        public int Index {
            get {
                return index;
            }
            set {
                index = value;
            }
        }

        public SAbilities Abilities {
            get {
                // Taken from the bound card, so it needs a card. HasValidTargets and CanActivate
                // use the simulation entity's abilities instead.
                return card.Abilities;
            }
        }

        public bool Locked {
            get => locked;
            set => locked = value;
        }

        public string LocalizedName {
            // The card's Name is used as the localization key.
            get { return Localization.Get(this.Card.Name); }
        }

        /// <summary>
        /// Scene references set on the prefab. Init and the Update methods check them with Verify
        /// before use.
        /// </summary>
        public RawImage Art;
        public GameObject DurabilityBackground;
        public Text DurabilityText;
        public GameObject EnergyBackground;
        public Text EnergyText;
        public GameObject StackCountBackground;
        public Text StackCountText;
        public TargetableObject TargetableObject;
    }
}
