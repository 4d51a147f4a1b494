/*
 * Runs an interactive targeting session for card actions. A start call records the mode, style,
 * validity predicate and callbacks, activates this object, begins the pointer arrow and sets the
 * Targeting modal state. Pointer enter, exit, click and release events on targetable objects then
 * update the hovered sticky target and the list of selected targets. When the selected count
 * reaches DesiredTargets, or the session is cancelled, the matching end callback runs once and
 * OnTargetingCancelled tears the session down through the modal state's end function. Hand,
 * graveyard and library abilities run in two phases: an ordinary session picks a zone, then a card
 * wheel picks cards from it and reports them with an error continuation that puts the cards back.
 */
using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using XDebug = BrisaTec.XDebug;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// A scene singleton whose Awake deactivates its game object. As a result, Update only polls
    /// for cancellation between startTargeting activating the object and OnTargetingCancelled
    /// deactivating it again.
    /// </summary>
    public class TargetingController : SceneSingleton<TargetingController>
    {
        /// <summary>
        /// The arrow that follows the pointer from Source during a session. startTargeting begins
        /// it, UsePointerTargetingArrows shows or hides it, and OnTargetingCancelled ends it.
        /// Selected targets get their own separate arrow instances instead of this one.
        /// </summary>
        public TargetingArrowBase TargetingArrow;
        /// <summary>
        /// Instantiated from the database prefab the first time a session allows declining. After
        /// that it is reused: shown by initializeDeclineButton and hidden by OnTargetingCancelled.
        /// </summary>
        private DeclineActionPanel DeclineActionPanel;
        public XPanel DeclinePanel;
        public ProxyButton DeclineButton;
        /// <summary>
        /// When false, the pointer arrow is never given a sticky destination. StickyTarget is still
        /// tracked, though, and drag or touch release still selects it.
        /// </summary>
        public bool IsStickyTargeting = true;

        /// <summary>
        /// Set by each start call. While it is null, IsValidTarget returns false, so nothing is
        /// highlighted or selectable.
        /// </summary>
        private Predicate<IEntity> isValidTargetFn;

        /// <summary>
        /// Single and DragSingle sessions report through this callback; Toggle sessions use
        /// onEndMultiTargetFn. Each start overload assigns only its own callback.
        /// CancelTargeting(false) nulls both, so teardown then reports nothing.
        /// </summary>
        private Action<TargetingEndParams> onEndTargetingFn;
        private Action<TargetingEndMultiParams> onEndMultiTargetFn;
        private Action<IEntity> onEnterTargetFn;
        private Action<IEntity> onExitTargetFn;
        /// <summary>
        /// An opaque caller value returned in the end params. It is cleared when a session
        /// completes or is cancelled; the cancel path copies it first so the callback still
        /// receives it.
        /// </summary>
        private object targetingParam;
        
        /// <summary>
        /// Arrows shown for casts, keyed by source id. A source can own several arrows, and
        /// CancelCastingArrows removes all of them together. These arrows are independent of the
        /// targeting session.
        /// </summary>
        private Dictionary<IID, List<TargetingArrowBase>> castingArrows = new Dictionary<IID, List<TargetingArrowBase>>();

        public object TargetingParam { get { return targetingParam; } }

        /// <summary>
        /// When true and the source is still in the scene, each selected target gets its own arrow
        /// from the source. That arrow lives until the target is unselected or Clear runs.
        /// </summary>
        public bool UseSelectedTargetingArrows = true;

        /// <summary>
        /// Selected targets in selection order. TargetEntity reads the first entry, and each entry
        /// owns its optional arrow, which Target.Destroy removes.
        /// </summary>
        private readonly List<Target> Targets = new List<Target>();

        /// <summary>
        /// The valid object currently under the pointer, if any. It is cleared on pointer exit and
        /// at session start.
        /// </summary>
        private TargetableObject stickyTarget;

        public TargetableObject StickyTarget
        {
            get { return stickyTarget; }
            // Only a real change has any effect. A change retargets the pointer arrow and raises
            // OnStickyTargetChanged with the old and new values; assigning the current value again
            // does nothing.
            set
            {
                if (stickyTarget != value)
                {
                    TargetableObject oldValue = stickyTarget;
                    stickyTarget = value;
                    // Clearing the target, or having IsStickyTargeting off, hands the arrow null,
                    // so it has no sticky destination.
                    TargetingArrow.StickyTarget = IsStickyTargeting && stickyTarget != null ? stickyTarget.DestinationTransform : null;
                    OnStickyTargetChanged?.Invoke(this, new ItemReplaced<TargetableObject>(oldValue, value));
                }
            }
        }
        public event EventHandler<ItemReplaced<TargetableObject>> OnStickyTargetChanged;

        public TargetingStyle Style { get; private set; }

        public bool IsTargeting { get; private set; }
        public IEntity Source { get; private set; }
        public TargetingMode TargetingMode { get; private set; }
        /// <summary>
        /// The selection count that completes a session: 1 for Single and DragSingle, and the
        /// caller's value for Toggle. SelectTarget compares with equality, so the count must be hit
        /// exactly.
        /// </summary>
        public int DesiredTargets { get; private set; }
        /// <summary>
        /// Decided per session by startTargeting. It gates both the right-click check in Update and
        /// the touch release cancel in OnDelayedSingleDragTargetingPointerUp.
        /// </summary>
        public bool AllowRightClickCancel { get; private set; }
        /// <summary>
        /// True only for the ActivateTargetedAbilityCancellable style. It decides whether the
        /// decline panel is shown and whether onClickDecline acts.
        /// </summary>
        public bool CanDeclineActivation { get; private set; }

        private bool usePointerTargetingArrows;
        /// <summary>
        /// Only a real change calls UpdateUsePointerTargetingArrow. startTargeting also calls that
        /// method directly afterwards, so the arrow is refreshed at session start even when the
        /// value did not change.
        /// </summary>
        public bool UsePointerTargetingArrows
        {
            get { return usePointerTargetingArrows; }
            set
            {
                // Determine if we need to update
                if (usePointerTargetingArrows != value)
                {
                    usePointerTargetingArrows = value;
                    UpdateUsePointerTargetingArrow();
                }
            }
        }

        /// <summary>
        /// Null when nothing is selected; otherwise the entity of the first selected object. Single
        /// modes report this value as the result.
        /// </summary>
        public IEntity TargetEntity
        {
            get
            {
                return Targets.Count <= 0 ? null : Targets[0].TargetableObject.TargetEntity;
            }
        }

        /// <summary>
        /// Builds a new list on every read. A selected object whose entity is null fails the Verify
        /// and is skipped, so the list can be shorter than Targets.
        /// </summary>
        public List<IEntity> TargetEntities
        {
            get
            {
                var result = new List<IEntity>();
                foreach (Target target in Targets)
                {
                    if (XDebug.Verify(target.TargetableObject.TargetEntity != null))
                        result.Add(target.TargetableObject.TargetEntity);
                }
                return result;
            }
        }

        // --------------------------

        void Start()
        {
            // Syncs the arrow's active state with the field's initial value, which is false unless
            // set before Start.
            UpdateUsePointerTargetingArrow();
        }

        /// <summary>
        /// Removes the drag release handler in case the object is destroyed during a drag session.
        /// The unsubscribe is skipped when no input controller instance exists.
        /// </summary>
        public override void OnDestroy()
        {
            if (GlobalSingleton<InputController>.Instance != null)
            {
                GlobalSingleton<InputController>.Instance.OnPointerUp -= DragTargetingPointerUp;
            }
            base.OnDestroy();
        }

        /// <summary>
        /// Shows or hides the pointer arrow to match the flag.
        /// </summary>
        private void UpdateUsePointerTargetingArrow()
        {
            TargetingArrow.gameObject.SetActive(usePointerTargetingArrows);
            // Calls the arrow's Update straight away, so it reflects the new state immediately
            // after being activated or deactivated.
            TargetingArrow.Update();
        }

        /// <summary>
        /// Objects whose entity is not valid are ignored. Any valid hover becomes the sticky
        /// target, but only single modes also play the hover sound, mark the object Targeted and
        /// call onEnterTargetFn. In Toggle mode the Targeted look comes from selection and the
        /// sticky target through UpdateTargetable.
        /// </summary>
        public void OnPointerEnter(TargetableObject obj)
        {
            if (IsValidTarget(obj.TargetEntity))
            {
                StickyTarget = obj;
                if (TargetingMode == TargetingMode.Single || TargetingMode == TargetingMode.DragSingle)
                {
                    GlobalSingleton<AudioData>.Instance.GameplayTargetHover?.Play2D();
                    obj.SetTargetState(TargetableObject.TargetStateT.Targeted);
                    onEnterTargetFn?.Invoke(obj.TargetEntity);
                }
            }
        }

        /// <summary>
        /// Unlike enter, there is no validity check here. In single modes the exit always
        /// recomputes the object's state through UpdateTargetable, after the sticky target has been
        /// cleared, and then calls onExitTargetFn.
        /// </summary>
        public void OnPointerExit(TargetableObject obj)
        {
            if (obj == StickyTarget)
            {
                StickyTarget = null;
            }

            if (TargetingMode == TargetingMode.Single || TargetingMode == TargetingMode.DragSingle)
            {
                UpdateTargetable(obj);
                onExitTargetFn?.Invoke(obj.TargetEntity);
            }
        }

        /// <summary>
        /// Clicking toggles selection of a valid object. In single modes the first selection
        /// already reaches DesiredTargets of 1 and ends the session, so unselecting matters mainly
        /// in Toggle mode.
        /// </summary>
        public void OnPointerClick(TargetableObject obj)
        {
            if (IsValidTarget(obj.TargetEntity))
            {
                if (isSelected(obj))
                {
                    UnselectTarget(obj);
                }
                else
                {
                    SelectTarget(obj);
                }
            }
        }

        /// <summary>
        /// Compares by object reference against every selected entry.
        /// </summary>
        private bool isSelected(TargetableObject obj)
        {
            return Targets.Exists(t => t.TargetableObject == obj);
        }

        /// <summary>
        /// Returns false outside a session, before any predicate is set, or for a null entity.
        /// Otherwise it defers to the session's predicate.
        /// </summary>
        public bool IsValidTarget(IEntity entity)
        {
            if (!IsTargeting || isValidTargetFn == null)
            {
                return false;
            }

            if ( !XDebug.Verify(entity != null) )
            {
                return false;
            }

            return isValidTargetFn(entity);
        }

        //Handles targeting for summons where they may choose 1 or multiple possible seats.
        public void StartTargeting(int actingPlayer, IEntity source, TargetingStyle style, bool cancellable, Predicate<IEntity> isValidTargetFn, Action<TargetingEndParams> onEndTargetingFn, Action<IEntity> onEnterTargetFn = null, Action<IEntity> onExitTargetFn = null, object param = null)
        {
            // Single mode: one target, reported through TargetingEndParams. The callback and
            // parameter are stored before startTargeting, which sets up the rest of the session.
            DesiredTargets = 1;
            this.onEndTargetingFn = onEndTargetingFn;
            targetingParam = param;
            startTargeting(TargetingMode.Single, actingPlayer, source, style, cancellable, isValidTargetFn, onEnterTargetFn, onExitTargetFn);
        }

        /// <summary>
        /// Toggle mode reports a list through TargetingEndMultiParams. The session completes only
        /// when exactly desiredTargets objects are selected. With a value of zero or less the
        /// count, which is at least 1 after any selection, never matches, so cancelling is the only
        /// way out.
        /// </summary>
        public void StartTargeting(int actingPlayer, IEntity source, TargetingStyle style, bool cancellable, int desiredTargets, Predicate<IEntity> isValidTargetFn, Action<TargetingEndMultiParams> onEndTargetingFn, Action<IEntity> onEnterTargetFn = null, Action<IEntity> onExitTargetFn = null, object param = null)
        {
            DesiredTargets = desiredTargets;
            onEndMultiTargetFn = onEndTargetingFn;
            targetingParam = param;
            startTargeting(TargetingMode.Toggle, actingPlayer, source, style, cancellable, isValidTargetFn, onEnterTargetFn, onExitTargetFn);
        }

        /// <summary>
        /// Works like the single overload, but it also subscribes to the global pointer release.
        /// Releasing over a sticky target selects it; releasing anywhere else cancels. Clear
        /// removes the subscription during teardown.
        /// </summary>
        public void StartDragTargeting(int actingPlayer, IEntity source, TargetingStyle style, bool cancellable, Predicate<IEntity> isValidTargetFn, Action<TargetingEndParams> onEndTargetingFn, Action<IEntity> onEnterTargetFn = null, Action<IEntity> onExitTargetFn = null, object param = null)
        {
            DesiredTargets = 1;
            this.onEndTargetingFn = onEndTargetingFn;
            targetingParam = param;
            startTargeting(TargetingMode.DragSingle, actingPlayer, source, style, cancellable, isValidTargetFn, onEnterTargetFn, onExitTargetFn);
            GlobalSingleton<InputController>.Instance.OnPointerUp += DragTargetingPointerUp;
        }

        /// <summary>
        /// With no valid object under the pointer at release, the whole drag session is cancelled
        /// with the end callback invoked.
        /// </summary>
        private void DragTargetingPointerUp(object sender, EventArgs args)
        {
            if (StickyTarget != null)
            {
                SelectTarget(StickyTarget);
            }
            else
            {
                CancelTargeting();
            }
        }

        /// <summary>
        /// Shared setup for all start calls. Style must be assigned before TargetingArrow.Begin,
        /// because the arrow color is read from Style. IsTargeting must be true before
        /// UpdateTargetables runs at the end, or every object would evaluate as invalid.
        /// </summary>
        private void startTargeting(TargetingMode targetingMode, int actingPlayer, IEntity source, TargetingStyle style, bool cancellable, Predicate<IEntity> isValidTargetFn, Action<IEntity> onEnterTargetFn = null, Action<IEntity> onExitTargetFn = null)
        {
            // Expects no session to be running already. The returned flag is not acted on here.
            XDebug.Verify(!IsTargeting);

            // The game state's acting player is set to the caller's player for the length of the
            // session.
            SceneSingleton<GameController>.Instance.SGame.ActingPlayer = actingPlayer;

            TargetingMode = targetingMode;
            Style = style;
            Source = source;
            this.isValidTargetFn = isValidTargetFn;
            this.onEnterTargetFn = onEnterTargetFn;
            this.onExitTargetFn = onExitTargetFn;

            IsTargeting = true;
            // Clearing the sticky target here raises OnStickyTargetChanged if a stale hover
            // remained from an earlier session.
            StickyTarget = null;

            // Activating the object is what lets Update poll for right-click cancel.
            gameObject.SetActive(true);

            // The pointer arrow starts at the source with no fixed destination, colored by Style.
            TargetingArrow.Begin(targetingArrowColor, Source.Transform, null);

            // With a mouse, the pointer arrow is shown for drag mode or for the listed styles.
            // Without a mouse, only drag mode shows it. For example, a Toggle session with the
            // Summon style and a mouse gets false, so no pointer arrow appears until something
            // else turns it on.
            if (Input.mousePresent)
            {
                UsePointerTargetingArrows = targetingMode == TargetingMode.DragSingle
                    || style == TargetingStyle.SpellAbilitySecondPhase
                    || style == TargetingStyle.SummonSecondPhase
                    || style == TargetingStyle.ActivateTargetedAbility
                    || style == TargetingStyle.ActivateTargetedAbilityCancellable
                    || style == TargetingStyle.Default;
            }
            else
            {
                UsePointerTargetingArrows = targetingMode == TargetingMode.DragSingle;
            }

            // Refreshes the arrow even when the property assignment above did not change the
            // value.
            UpdateUsePointerTargetingArrow();

            // If a card is currently zoomed, clear it
            if (ModalStates.Instance.IsActive(ModalState.CardZoom))
            {
                // Any zoomed card is cleared before targeting starts.
                ModalStates.Instance.Clear(ModalState.CardZoom);
            }

            // The end function registered here makes any clearing of the Targeting state run
            // teardown as a local UI cancel. CancelTargeting swaps in its own end function before
            // clearing, which is how it passes isLocalUIAction through.
            ModalStates.Instance.Set(ModalState.Targeting, null, () => OnTargetingCancelled(true));

            AllowRightClickCancel = cancellable;
            // Reset for every session. Only the activation styles below can turn it on.
            CanDeclineActivation = false;

            if (style == TargetingStyle.ActivateTargetedAbility || style == TargetingStyle.ActivateTargetedAbilityCancellable)
            {
                // Must target, cannot cancel
                AllowRightClickCancel = false;
                // These styles always leave AllowRightClickCancel false, so the check below
                // disables click-to-clear as well.
                ModalStates.Instance.DisableClickToClear(ModalState.Targeting);

                // Can decline to target
                CanDeclineActivation = style == TargetingStyle.ActivateTargetedAbilityCancellable;
            }

            if (!AllowRightClickCancel)
            {
                // When a session is not cancellable, clicking can't clear the modal state either,
                // so only selection, the decline button or CancelTargeting end it.
                ModalStates.Instance.DisableClickToClear(ModalState.Targeting);
            }

            // Must run after CanDeclineActivation is decided, because it does nothing otherwise.
            initializeDeclineButton();

            // If targeting an ability that should dim the background, set modal state for it
            if (targetingMode != TargetingMode.DragSingle && 
                (style == TargetingStyle.SpellAbilitySecondPhase || 
                style == TargetingStyle.ActivateTargetedAbility || 
                style == TargetingStyle.ActivateTargetedAbilityCancellable))
                ModalStates.Instance.Set(ModalState.TargetingDarken);

            // HACK: Single targeting on handheld platforms uses drag-like behavior but should allow cancelation after pointer up
            if (targetingMode == TargetingMode.Single && !Input.mousePresent)
            {
                // On touch devices, single mode shows the arrow while a finger is down and selects
                // or cancels on release. Clear removes both handlers.
                SceneSingleton<FullScreenOverlay>.Instance.OnPointerDownEvent += OnDelayedSingleDragTargetingPointerDown;
                SceneSingleton<FullScreenOverlay>.Instance.OnPointerUpEvent += OnDelayedSingleDragTargetingPointerUp;
            }

            // Recomputes every targetable's enabled flag and look against the new predicate.
            UpdateTargetables();
        }

        /// <summary>
        /// Only acts for declinable sessions. If the prefab or parent is missing, it returns
        /// without showing anything or suspending social notifications.
        /// </summary>
        void initializeDeclineButton()
        {
            if (CanDeclineActivation)
            {
                if (DeclineActionPanel == null)
                {
                    var prefab = GlobalSingleton<GameDatabase>.Instance?.prefabs?.DeclineActionPanel;
                    var parent = SceneSingleton<GameController>.Instance.DeclineActionPanelTarget;
                    if (!XDebug.Verify(prefab != null) || !XDebug.Verify(parent != null))
                    {
                        return;
                    }

                    DeclineActionPanel = Instantiate(prefab, parent);
                }

                // The panel is shown first and its button then configured fresh each session,
                // replacing the click and hover actions.
                DeclineActionPanel.Show(false);
                if (XDebug.Verify(DeclineActionPanel.Button != null) && XDebug.Verify(DeclineActionPanel.Button.Instance != null))
                {
                    DeclineActionPanel.Button.Instance.Interactable = true;
                    DeclineActionPanel.Button.Text = "No Target";
                    DeclineActionPanel.Button.LocalizeText = true;
                    DeclineActionPanel.Button.Instance.SetClickAction(onClickDecline);
                    DeclineActionPanel.Button.Instance.SetPointerEnterAction(onDeclineEnter);
                    DeclineActionPanel.Button.Instance.SetPointerExitAction(onDeclineExit);
                }

                // Social notifications stay suspended while the decline panel is up.
                // OnTargetingCancelled resumes them when it hides an active panel.
                SceneSingleton<GameController>.Instance.SocialNotification.Suspend(true);
            }
        }

        /// <summary>
        /// Maps Style to a color from the UI data. Styles not listed, such as Default, keep the
        /// default color.
        /// </summary>
        private Color targetingArrowColor
        {
            get
            {
                Color targetingArrowColor = GlobalSingleton<GameDatabase>.Instance.uiData.DefaultTargetingArrowColor;
                switch (Style)
                {
                    case TargetingStyle.Summon:
                    case TargetingStyle.SummonSecondPhase:
                        targetingArrowColor = GlobalSingleton<GameDatabase>.Instance.uiData.SummonTargetingArrowColor;
                        break;
                    case TargetingStyle.StandardAction:
                        targetingArrowColor = GlobalSingleton<GameDatabase>.Instance.uiData.StandardActionTargetingArrowColor;
                        break;
                    case TargetingStyle.SpellAbility:
                    case TargetingStyle.SpellAbilitySecondPhase:
                    case TargetingStyle.ActivateTargetedAbility:
                    case TargetingStyle.ActivateTargetedAbilityCancellable:
                        targetingArrowColor = GlobalSingleton<GameDatabase>.Instance.uiData.SpellAbilityTargetingArrowColor;
                        break;
                }
                return targetingArrowColor;
            }
        }

        /// <summary>
        /// Hovering the decline button hides the pointer arrow, so it does not point at something
        /// while the player is about to decline.
        /// </summary>
        private void onDeclineEnter(PointerEventData eventData)
        {
            UsePointerTargetingArrows = false;
        }

        private void onDeclineExit(PointerEventData eventData)
        {
            // onDeclineExit is called for various reasons.
            // Only reset targeting arrows to mouse/stick position if we leave while active to un-hover Decline Action button
            if (ModalStates.Instance.IsActive(ModalState.Targeting))
            {
                UsePointerTargetingArrows = true;
            }
        }

        /// <summary>
        /// Declining cancels the session through the normal path, so the end callback receives the
        /// cancel result.
        /// </summary>
        private void onClickDecline()
        {
            if (XDebug.Verify(CanDeclineActivation))
            {
                CancelTargeting();
            }
        }

        /// <summary>
        /// Does nothing unless the Targeting modal state is active. Otherwise it replaces that
        /// state's end function so OnTargetingCancelled receives isLocalUIAction, then clears the
        /// state, which is what runs the teardown. With callEndTargetingFxn false, both callbacks
        /// are dropped first, so teardown runs without reporting.
        /// </summary>
        public void CancelTargeting(bool callEndTargetingFxn = true, bool isLocalUIAction = true)
        {
            // Even if we don't call the end targeting function, we still have to notify native (action attempted, targetting end)
            if ( !callEndTargetingFxn )
            {
                onEndTargetingFn = null;
                onEndMultiTargetFn = null;
            }

            if (ModalStates.Instance.IsActive(ModalState.Targeting))
            {
                ModalStates.Instance.SetEndFunction(ModalState.Targeting, () => OnTargetingCancelled(isLocalUIAction));
                ModalStates.Instance.Clear(ModalState.Targeting);
            }
        }

        /// <summary>
        /// Records a selection, optionally with its own arrow. When the selection count reaches
        /// DesiredTargets, it reports the result and ends the session.
        /// </summary>
        private void SelectTarget(TargetableObject targetableObject)
        {
            var targetEntity = targetableObject.TargetEntity;

            TargetingArrowBase targetArrowInstance = null;
            // A permanent arrow is only created when the feature is on and the source still exists
            // in the scene; otherwise the entry stores a null arrow.
            if (UseSelectedTargetingArrows && Source.ExistsInScene())
            {
                targetArrowInstance = Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.TargetingArrow);
                targetArrowInstance.Begin(GlobalSingleton<GameDatabase>.Instance.uiData.DefaultTargetingArrowColor, Source.Transform, targetableObject.DestinationTransform);
            }

            Targets.Add(new Target(targetableObject, targetArrowInstance));

            // Exact equality: in Toggle mode with DesiredTargets of 3, the third selection
            // completes the session, while the first two only add entries.
            if (Targets.Count == DesiredTargets)
            {
                // Only some modes will support directly triggering the callback upon reaching DesiredTargets.
                switch (TargetingMode)
                {
                    case TargetingMode.Single:
                    case TargetingMode.DragSingle:
                        // Single modes report the first selected entity as a local UI action,
                        // together with the caller's parameter.
                        onEndTargetingFn?.Invoke(new TargetingEndParams { isLocalUIAction = true, target = TargetEntity, targetingParam = targetingParam });
                        break;
                    case TargetingMode.Serial:
                    case TargetingMode.Toggle:
                        // The Serial and Toggle branch; only Toggle is set by StartTargeting in
                        // this class.
                        onEndMultiTargetFn?.Invoke(new TargetingEndMultiParams { isLocalUIAction = true, target = TargetEntities, targetingParam = targetingParam });
                        break;
                    default:
                        break;
                }
                // IsTargeting is set to false before CancelTargeting, so OnTargetingCancelled
                // skips its cancel callbacks and sound. The caller is then told once, with the
                // selection rather than a null result, while the arrow, panel, targets and
                // subscriptions are still torn down.
                IsTargeting = false;
                // Cleared here because the cancel path would otherwise copy the parameter.
                targetingParam = null;

                // Passing false also nulls both callbacks, as a second guard against a cancel
                // report after a completed selection.
                CancelTargeting(false);
            }
        }

        /// <summary>
        /// Removes the first entry for this object and destroys its arrow. An object that is not
        /// selected leaves the list unchanged.
        /// </summary>
        private void UnselectTarget(TargetableObject targetableObject)
        {
            // The instance will actually just be the first one found - which will be what we want in this scenario.
            for (int i = 0; i < Targets.Count; ++i)
            {
                if (Targets[i].TargetableObject == targetableObject)
                {
                    Targets[i].Destroy();
                    Targets.RemoveAt(i);
                    break;
                }
            }
        }

        /// <summary>
        /// Destroys every selection arrow and empties the list, then removes all three pointer
        /// handlers. In C#, removing a delegate that was never added has no effect, so this is fine
        /// whichever mode the session used.
        /// </summary>
        public void Clear()
        {
            foreach (var target in Targets)
            {
                target.Destroy();
            }

            Targets.Clear();

            GlobalSingleton<InputController>.Instance.OnPointerUp -= DragTargetingPointerUp;
            SceneSingleton<FullScreenOverlay>.Instance.OnPointerDownEvent -= OnDelayedSingleDragTargetingPointerDown;
            SceneSingleton<FullScreenOverlay>.Instance.OnPointerUpEvent -= OnDelayedSingleDragTargetingPointerUp;
        }

        /// <summary>
        /// The object starts inactive; startTargeting activates it for each session.
        /// </summary>
        public override bool Awake()
        {
            XDebug.Verify(base.Awake());
            gameObject.SetActive(false);
            return true;
        }

        /// <summary>
        /// Polls for the right mouse button, which is index 1 in GetMouseButtonDown, only during a
        /// cancellable session with a mouse present.
        /// </summary>
        public void Update()
        {
            if (!IsTargeting)
            {
                return;
            }

            if (AllowRightClickCancel && Input.mousePresent)
            {
                if (Input.GetMouseButtonDown(1))
                {
                    CancelTargeting();
                    return;
                }
            }
        }
        
        /// <summary>
        /// The single-target result. On cancel, target is NullEntity.Instance rather than null.
        /// </summary>
        public struct TargetingEndParams
        {
            public bool                 isLocalUIAction;
            public IEntity              target;
            public object               targetingParam;
        }
        /// <summary>
        /// The multi-target result. On cancel, target is null instead of a list.
        /// </summary>
        public struct TargetingEndMultiParams
        {
            public bool                 isLocalUIAction;
            public List<IEntity>        target;
            public object               targetingParam;
        }

        /// <summary>
        /// Teardown that runs as the Targeting modal state's end function. It reports a cancel only
        /// if the session is still open. Every other step runs regardless, including after a
        /// completed selection.
        /// </summary>
        private void OnTargetingCancelled(bool isLocalUIAction)
        {
            ModalStates.Instance.Clear(ModalState.TargetingDarken);
            // Ends the pointer arrow whether the session completed or was cancelled.
            TargetingArrow.End();
            if ( IsTargeting )
            {
                IsTargeting = false;
                // The parameter is copied before the field is cleared, so it is not left over for
                // a later session while the callback still gets its value.
                object targetingParamCopy = targetingParam;
                targetingParam = null;
                switch ( TargetingMode )
                {
                    case TargetingMode.Single:
                    case TargetingMode.DragSingle:
                        if (onEndTargetingFn != null)
                        {
                            // The cancel sound plays only when a callback exists to receive the
                            // cancel.
                            onEndTargetingFn(new TargetingEndParams { isLocalUIAction = isLocalUIAction, target = NullEntity.Instance, targetingParam = targetingParamCopy });
                            GlobalSingleton<AudioData>.Instance.GameplayCancelTargeting?.Play2D();
                        }
                        break;
                    case TargetingMode.Toggle:
                        if (onEndMultiTargetFn != null)
                        {
                            // In Toggle mode a cancel reports a null list, even if some targets
                            // were already selected.
                            onEndMultiTargetFn( new TargetingEndMultiParams { isLocalUIAction = isLocalUIAction, target = null, targetingParam = targetingParamCopy });
                            GlobalSingleton<AudioData>.Instance.GameplayCancelTargeting?.Play2D();
                        }
                        break;
                    default:
                        break;
                }
            }

            // Hides the decline panel only when it is showing, and resumes the social
            // notifications suspended in initializeDeclineButton in the same branch.
            if (DeclineActionPanel != null && DeclineActionPanel.IsActive())
            {
                ProxyButton.VerifySetButtonInteractable(DeclineActionPanel.Button, false);
                DeclineActionPanel.Hide(false);
                // re-enable social notifications
                SceneSingleton<GameController>.Instance.SocialNotification.Suspend(false);
            }

            // Clear runs before UpdateTargetables. With IsTargeting now false, IsValidTarget fails
            // for every object, so each one is disabled and set to Default.
            Clear();
            UpdateTargetables();

            // Deactivating the object stops Update until the next session starts.
            gameObject.SetActive(false);
        }

        /// <summary>
        /// On a touch device, pressing anywhere shows the pointer arrow.
        /// </summary>
        private void OnDelayedSingleDragTargetingPointerDown(object sender, EventArgs args)
        {
            UsePointerTargetingArrows = true;
        }

        /// <summary>
        /// Releasing hides the arrow again. If a sticky target exists, it is selected. Otherwise
        /// the session is cancelled only if cancellable; a non-cancellable session stays open for
        /// another try.
        /// </summary>
        private void OnDelayedSingleDragTargetingPointerUp(object sender, EventArgs args)
        {
            UsePointerTargetingArrows = false;
            if (StickyTarget != null)
            {
                SelectTarget(StickyTarget);
            }
            else if (AllowRightClickCancel)
            {
                CancelTargeting();
            }
        }

        /// <summary>
        /// Called to refresh those that should be targetable or not.
        /// </summary>
        private void UpdateTargetables()
        {
            // Refreshes every registered targetable that still exists in the scene.
            foreach ( var targetable in TargetableObject.Enumerate() )
            {
                if ( targetable.ExistsInScene() )
                {
                    UpdateTargetable( targetable );
                }
            }
        }

        /// <summary>
        /// Sets the object's enabled flag and look from validity. Invalid gives Default and
        /// disabled. Valid gives Targetable. Valid and either selected or sticky gives Targeted. A
        /// selected object that later turns invalid therefore shows Default.
        /// </summary>
        public void UpdateTargetable(TargetableObject targetable)
        {
            bool valid = IsValidTarget(targetable.TargetEntity);
            bool selected = valid && (isSelected(targetable) || (StickyTarget == targetable));

            targetable.enabled = valid;
            // Without a state setter, enabled has still been updated, but the look is left
            // unchanged.
            if ( !XDebug.Verify( targetable.SetTargetState != null ) )
            {
                return;
            }
            targetable.SetTargetState(selected ? TargetableObject.TargetStateT.Targeted : valid ? TargetableObject.TargetStateT.Targetable : TargetableObject.TargetStateT.Default);
        }

        /// <returns>Whether actual hand targeting was started (if there are no valid targets, targeting will end silently).</returns>
        public bool BeginHandTargeting(int actingPlayer, IEntity actingEntity, SCardAbility ability, int abilityIndex, Player targetPlayer, Action<SCardAbility, int, List<IEntity>, Action<string>> onTargetsSelected)
        {
            // With targetPlayer null, this runs phase one, a session to pick a player's zone, and
            // returns true at once; the zone pick re-enters with the chosen player. With a player,
            // it opens the card wheel over that hand's eligible cards and returns false when
            // nothing can be shown.
            SGame game = SceneSingleton<GameController>.Instance.SGame;
            // A finished game starts nothing and reports false.
            if (game.IsGameOver)
            {
                return false;
            }

            SPlayer actingPlayerController = game.players[actingEntity.PlayerIdx];
            if (targetPlayer != null)
            {
                // Second phase: actual card selection
                var sactingEntity = game.GetEntity(actingEntity.Iid);
                // The acting entity must still exist in the game state for eligibility checks.
                if (sactingEntity == null)
                {
                    return false;
                }

                var wheel = SceneSingleton<GameController>.Instance.CardWheel;
                if (XDebug.Verify(wheel != null))
                {
                    // An already open wheel is not replaced, and false is returned.
                    if (!wheel.IsActive)
                    {
                        SPlayer targetSPlayer = game.GetPlayer(targetPlayer.Index);
                        game.ActingPlayer = actingPlayer;
                        // Min and max target counts come from the ability's source against the
                        // target player, after the acting player is set for the evaluation.
                        SAbilities.GetTargetCounts(game, sactingEntity, Trigger.Activate, targetSPlayer, out var minTargetsRequired, out var maxTargetsPossible);

                        var eligibleCards = new List<Card>();
                        // A hand card is eligible when the ability would trigger with that card as
                        // the target.
                        foreach (var card in targetPlayer.Hand.Cards)
                        {
                            var sourceCard = game.GetEntity(card.Iid);
                            SActivationContext context = new SActivationContext(game, sactingEntity, Trigger.Activate, sourceCard);
                            if (ability.IsTriggeredOnTarget(context))
                            {
                                // Eligible cards are activated so the wheel can display them.
                                card.SetActive(true);
                                eligibleCards.Add(card);
                            }
                        }

                        // At least one eligible card is required here, whatever the minimum is.
                        if (eligibleCards.Count > 0)
                        {
                            // Any earlier wheel state is cancelled and cleared before the new one
                            // is configured.
                            wheel.Cancel();
                            wheel.ClearValues();
                            wheel.ControlFlags = CardWheelControlFlags.Ok | CardWheelControlFlags.Cancel;
                            // The wheel uses Single only when exactly one target is required and
                            // allowed, for example min 1, max 1. Any range such as min 0, max 2
                            // uses Toggle.
                            wheel.TargetingMode = minTargetsRequired == maxTargetsPossible && maxTargetsPossible == 1 ? TargetingMode.Single : TargetingMode.Toggle;
                            wheel.TargetsMax = maxTargetsPossible;
                            wheel.SetInstructions(ability.Data.WheelTitle, ability.CardGuid, minTargetsRequired, maxTargetsPossible);

                            // The validator checks the selection count against the min and max.
                            // The Okay button asks it for validity, and a change in validity tells
                            // the wheel to re-check.
                            var validator = new SelectionCountValidator(wheel, minTargetsRequired, maxTargetsPossible);
                            wheel.IsOkayValid = () => validator.IsValid;
                            validator.IsValidChanged += (sender, args) => { wheel.OnOkayValidatorChanged(); };
                            // Two close handlers: the first reports the selection, the second
                            // disposes the validator.
                            wheel.OnClose += (sender, args) =>
                            {
                                OnEndHandTargeting(onTargetsSelected, ability, abilityIndex, wheel, args);
                            };
                            wheel.OnClose += (s, e) => validator.Dispose();
                            
                            // The predicate passed to Show rebuilds the activation context per
                            // card, as the eligibility loop did.
                            wheel.Show(CardWheelType.HandTargeting, targetPlayer.Hand, eligibleCards, card =>
                            {
                                var cardEntity = game.GetEntity(card.Iid);

                                // ActingPlayer needs to be set for wheel.IsGlowing callback
                                game.ActingPlayer = actingPlayer;
                                SActivationContext context = new SActivationContext(game, sactingEntity , Trigger.Activate, cardEntity);
                                return ability.IsTriggeredOnTarget(context);
                            });
                            // True means the wheel is open and the result will arrive through
                            // OnEndHandTargeting.
                            return true;
                        }
                    }
                }
                // Reached when the wheel is missing, already active, or there are no eligible
                // cards.
                return false;
            }

            // First phase: targeting the player's hand
            ActivateAbilityTargetHand(actingEntity, ability, targetedPlayer =>
            {
                // If targetedPlayer is null, player canceled targeting.
                if (targetedPlayer != null)
                {
                    // If null, there are no valid targets.
                    if (!BeginHandTargeting(actingPlayer, actingEntity, ability, abilityIndex, targetedPlayer, onTargetsSelected))
                    {
                        // Phase two could not start, so the caller is given null targets and no
                        // error continuation.
                        onTargetsSelected(ability, abilityIndex, null, null);
                    }
                }
                else
                {
                    // A cancelled zone pick is reported the same way as a failed phase two.
                    onTargetsSelected(ability, abilityIndex, null, null);
                }
            });
            // Returns true even though the zone pick is still pending; the result always arrives
            // through onTargetsSelected.
            return true;
        }

        /// <summary>
        /// Runs when the hand wheel closes. It puts unselected cards back, marks selected cards
        /// pending, and reports them with a continuation that undoes the pending state on error.
        /// </summary>
        private void OnEndHandTargeting(Action<SCardAbility, int, List<IEntity>, Action<string>> onTargetsSelected, SCardAbility ability, int abilityIndex, CardWheel cardWheel, CardWheel.SelectionEventArgs args)
        {
            // Closed, possibly due to selection
            bool isOkay = args.SelectionControlFlags == CardWheelControlFlags.Ok;
            
            // Return non-selected cards to hand, destroy non-existant cards
            cardWheel.RemoveAll(CardState.IdleInHand, false, true);

            // These stay null on cancel, so the caller receives a null target list.
            List<IEntity> targets = null;
            List<IID> targetiids = null;
            if (isOkay)
            {
                targets = new List<IEntity>();
                targetiids = new List<IID>();
                foreach (var card in cardWheel.SelectedCards)
                {
                    // Selected cards stay in the PendingTarget state until the caller either
                    // accepts them or reports an error.
                    card.SetState(CardState.PendingTarget);
                    targets.Add(card);
                    targetiids.Add(card.Iid);
                }
            }

            // On error, each selected card that is still pending and still logically in a hand
            // goes back to the idle state in its own hand slot.
            onTargetsSelected(ability, abilityIndex, targets, err =>
            {
                if (err != null && targets != null)
                {
                    foreach (var iid in targetiids)
                    {
                        var card = SceneSingleton<GameController>.Instance.GetObject<Card>(iid);
                        if (card != null && card.State == CardState.PendingTarget && card.LogicalContainer is BaseHand)
                        {
                            card.SetState(CardState.IdleInHand);
                            card.SetVisualContainer(card.LogicalContainer, card.LogicalContainer.LogicalIndex(card));
                        }
                    }
                }
            });
        }

        //This is used when targeting an ability that targets the player's hand
        public void ActivateAbilityTargetHand(IEntity actingEntity, SCardAbility ability, Action<Player> onTargetedGraveyard )
        {
            // Starts a single, cancellable session whose predicate accepts entities with the
            // Player action target type that the ability's relation flags allow, relative to the
            // acting entity's player. The end callback passes on the owner of a Graveyard target
            // and null for any other result, including the value sent on cancel.
            SGame game = SceneSingleton<GameController>.Instance.SGame;
            SPlayer passingTargetPlayerController = game.players[actingEntity.PlayerIdx];

            StartTargeting(GameController.GetActiveController(actingEntity), actingEntity, TargetingStyle.SpellAbilitySecondPhase, true,
                entity => entity.ActionTargetType == ActionTarget.Type.Player &&
                ability.Data.targetFlags.CanTargetRelation(game.GetRelation(
                        passingTargetPlayerController.GetPlayerIdx(game), entity.PlayerIdx)),
                x =>
                {
                    if (XDebug.Verify(x.target is Graveyard) && x.target is Graveyard playerHand)
                    {
                        onTargetedGraveyard(playerHand.Owner);
                    }
                    else
                    {
                        onTargetedGraveyard(null);
                    }
                });
        }

        /// <summary>
        /// Same two-phase flow as BeginHandTargeting, with the graveyard as the card source. A
        /// blocked graveyard presentation channel also refuses to start. No game-over check is made
        /// here.
        /// </summary>
        public bool BeginGraveyardTargeting(int actingPlayer, IEntity actingEntity, SCardAbility ability, int abilityIndex, Player targetPlayer, Action<SCardAbility, int, List<IEntity>, Action<string>> onTargetsSelected)
        {
            SGame game = SceneSingleton<GameController>.Instance.SGame;
            SPlayer actingPlayerController = game.players[actingEntity.PlayerIdx];
            if (targetPlayer != null)
            {
                // Second phase: actual card selection
                var sactingEntity = game.GetEntity(actingEntity.Iid);
                if (sactingEntity == null)
                {
                    return false;
                }

                // While the target player's graveyard presentation is blocked, the wheel is not
                // opened.
                if (PresentationQueue.Instance.IsBlocked(targetPlayer.Iid, PresentationChannel.Graveyard))
                {
                    return false;
                }

                var wheel = SceneSingleton<GameController>.Instance.CardWheel;
                if (XDebug.Verify(wheel != null))
                {
                    if (!wheel.IsActive)
                    {
                        SPlayer targetSPlayer = game.GetPlayer(targetPlayer.Index);
                        game.ActingPlayer = actingPlayer;
                        SAbilities.GetTargetCounts(game, sactingEntity, Trigger.Activate, targetSPlayer, out var minTargetsRequired, out var maxTargetsPossible);

                        var eligibleCards = new List<Card>();
                        foreach (var card in targetPlayer.Graveyard.Cards)
                        {
                            // A graveyard card is eligible when the ability would trigger with
                            // that card as the target.
                            var sourceCard = game.GetEntity(card.Iid);
                            SActivationContext context = new SActivationContext(game, sactingEntity, Trigger.Activate, sourceCard);
                            if (ability.IsTriggeredOnTarget(context))
                            {
                                card.SetActive(true);
                                eligibleCards.Add(card);
                            }
                        }

                        if (eligibleCards.Count > 0)
                        {
                            // Reverse card order so first card is on top
                            eligibleCards.Reverse();
                            
                            // Any earlier wheel state is cancelled and cleared before the new one
                            // is configured.
                            wheel.Cancel();
                            wheel.ClearValues();
                            wheel.ControlFlags = CardWheelControlFlags.Ok | CardWheelControlFlags.Cancel;
                            // Single only when exactly one target is both required and allowed;
                            // every other range uses Toggle.
                            wheel.TargetingMode = minTargetsRequired == maxTargetsPossible && maxTargetsPossible == 1 ? TargetingMode.Single : TargetingMode.Toggle;
                            wheel.TargetsMax = maxTargetsPossible;
                            wheel.SetInstructions(ability.Data.WheelTitle, ability.CardGuid, minTargetsRequired, maxTargetsPossible);
                            
                            var validator = new SelectionCountValidator(wheel, minTargetsRequired, maxTargetsPossible);
                            wheel.IsOkayValid = () => validator.IsValid;
                            validator.IsValidChanged += (sender, args) => { wheel.OnOkayValidatorChanged(); };
                            wheel.OnClose += (sender, args) =>
                            {
                                OnEndGraveyardTargeting(onTargetsSelected, ability, abilityIndex, wheel, args);
                            };
                            wheel.OnClose += (s, e) => validator.Dispose();
                            // Labels the left side as the graveyard top, matching the reversed
                            // order.
                            wheel.SetLeftRightLabels(Localization.Get("GraveyardTop"), null);
                            // Passes false as an extra Show argument, which the hand variant does
                            // not pass.
                            wheel.Show(CardWheelType.GraveyardTargeting, targetPlayer.Graveyard, eligibleCards, card =>
                            {
                                var cardEntity = game.GetEntity(card.Iid);

                                // ActingPlayer needs to be set for wheel.IsGlowing callback
                                game.ActingPlayer = actingPlayer;
                                SActivationContext context = new SActivationContext(game, sactingEntity, Trigger.Activate, cardEntity);
                                return ability.IsTriggeredOnTarget(context);
                            }, false);
                            return true;
                        }
                    }
                }
                return false;
            }

            // First phase: targeting the player's graveyard
            ActivateAbilityTargetGraveyard(actingEntity, ability, targetedPlayer =>
            {
                // If targetedPlayer is null, player canceled targeting.
                if (targetedPlayer != null)
                {
                    // If null, there are no valid targets.
                    if (!BeginGraveyardTargeting(actingPlayer, actingEntity, ability, abilityIndex, targetedPlayer, onTargetsSelected))
                    {
                        onTargetsSelected(ability, abilityIndex, null, null);
                    }
                }
                else
                {
                    onTargetsSelected(ability, abilityIndex, null, null);
                }
            });
            return true;
        }

        /// <summary>
        /// Runs when the graveyard wheel closes. It restores or detaches each displayed card, then
        /// reports the selection with a continuation that returns pending cards to the graveyard on
        /// error.
        /// </summary>
        private void OnEndGraveyardTargeting(Action<SCardAbility, int, List<IEntity>, Action<string>> onTargetsSelected, SCardAbility ability, int abilityIndex, CardWheel cardWheel, CardWheel.SelectionEventArgs args)
        {
            // Closed, possibly due to selection
            bool isOkay = args.SelectionControlFlags == CardWheelControlFlags.Ok;

            // Every card on the wheel is handled. A card no longer in the wheel's visual container
            // triggers an unzoom first.
            foreach (var card in cardWheel.Cards)
            {
                if (XDebug.Verify(card != null))
                {
                    if (!XDebug.Verify(card.VisualContainer == cardWheel))
                    {
                        GameController.ZoomTarget.Unzoom();
                    }

                    // On a cancel, or for a card that was not selected, the card goes back to its
                    // owner's graveyard.
                    if (!isOkay || !cardWheel.IsSelected(card))
                    {
                        // Restore to graveyard
                        if (XDebug.Verify(card.Owner != null))
                        {
                            card.Owner.AddCardToGraveyard(card, false);
                        }
                    }
                    else
                    {
                        // Targeting removes from contianer
                        card.SetVisualContainer(null, 0);
                    }
                }
            }

            List<IEntity> targets = null;
            List<IID> targetiids = null;
            if (isOkay)
            {
                targets = new List<IEntity>();
                targetiids = new List<IID>();
                // Confirmed selections are marked pending, and their ids are kept for the error
                // continuation.
                foreach (var card in cardWheel.SelectedCards)
                {
                    card.SetState(CardState.PendingTarget);
                    targets.Add(card);
                    targetiids.Add(card.Iid);
                }
            }

            onTargetsSelected(ability, abilityIndex, targets, err =>
            {
                // On error, every still-pending card that is still logically in a graveyard is put
                // back in its owner's graveyard. TryGetObject is used, so missing cards are
                // skipped.
                if (err != null && targetiids != null)
                {
                    foreach (var iid in targetiids)
                    {
                        var card = SceneSingleton<GameController>.Instance.TryGetObject<Card>(iid);
                        if (card != null && card.State == CardState.PendingTarget && card.LogicalContainer is Graveyard)
                        {
                            if (XDebug.Verify(card.Owner != null))
                            {
                                card.Owner.AddCardToGraveyard(card, false);
                            }
                        }
                    }
                }
            });
        }

        //This is used when targeting an ability that targets the player's graveyard
        public void ActivateAbilityTargetGraveyard(IEntity actingEntity, SCardAbility ability, Action<Player> onTargetedGraveyard)
        {
            // Starts a single, cancellable session that accepts Graveyard entities the ability's
            // relation flags allow, relative to the acting entity's player. A Graveyard result
            // passes its owner on; anything else, including a cancel, passes null.
            SGame game = SceneSingleton<GameController>.Instance.SGame;
            SPlayer passingTargetPlayerController = game.players[actingEntity.PlayerIdx];

            StartTargeting(GameController.GetActiveController(actingEntity), actingEntity, TargetingStyle.SpellAbilitySecondPhase, true,
                entity => entity.ActionTargetType == ActionTarget.Type.Graveyard &&
                   ability.Data.targetFlags.CanTargetRelation(game.GetRelation(
                        passingTargetPlayerController.GetPlayerIdx(game), entity.PlayerIdx)),
                x =>
                {
                    if (XDebug.Verify(x.target is Graveyard) && x.target is Graveyard playerHand)
                    {
                        onTargetedGraveyard(playerHand.Owner);
                    }
                    else
                    {
                        onTargetedGraveyard(null);
                    }
                });
        }

        /// <summary>
        /// Same two-phase flow for the library. Eligibility is read from the game state's library
        /// entries, and display cards are drawn for the wheel. Results are ActionTargets keyed from
        /// those display cards rather than entities.
        /// </summary>
        public bool BeginLibraryTargeting(int actingPlayer, IEntity actingEntity, SCardAbility ability, int abilityIndex, Player targetPlayer, Action<SCardAbility, int, List<ActionTarget>, Action<string>> onTargetsSelected)
        {
            SGame game = SceneSingleton<GameController>.Instance.SGame;
            SPlayer actingPlayerController = game.players[actingEntity.PlayerIdx];
           
            if (targetPlayer != null)
            {
                // Second phase: actual card selection
                var sactingEntity = game.GetEntity(actingEntity.Iid);
                if (sactingEntity == null)
                {
                    return false;
                }

                // While the target player's library presentation is blocked, the wheel is not
                // opened.
                if (PresentationQueue.Instance.IsBlocked(targetPlayer.Iid, PresentationChannel.Library))
                {
                    return false;
                }
                var wheel = SceneSingleton<GameController>.Instance.CardWheel;
                if (XDebug.Verify(wheel != null))
                {
                    if (!wheel.IsActive)
                    {
                        SPlayer targetSPlayer = game.GetPlayer(targetPlayer.Index);
                        game.ActingPlayer = actingPlayer;
                        SAbilities.GetTargetCounts(game, sactingEntity, Trigger.Activate, targetSPlayer, out var minTargetsRequired, out var maxTargetsPossible);

                        var eligibleCards = new List<Card>();
                        // Maps each temporary display card to the library ActionTarget it stands
                        // for; OnEndLibraryTargeting stores and reads this map.
                        var cardToLibCardActionTarget = new Dictionary<Card, ActionTarget>();
                        // Iterate over actual library cards since wheel SEntities do not have library state (redacted)
                        for (int i = 0; i < targetSPlayer.library.Count; ++i)
                        {
                            SLibCard sourceCard = targetSPlayer.library[i];
                            SActivationContext context = new SActivationContext(game, sactingEntity, Trigger.Activate, targetSPlayer.library.GetLibCardEntity(i));
                            // A library entry is eligible when its id is valid, its action target
                            // type may be targeted in the library zone, and the ability's trigger
                            // condition passes for that entry.
                            if (sourceCard.iid != IID.Invalid 
                                    && ability.Data.targetFlags.CanTargetType(TargetZone.Library, sourceCard.Data.ActionTargetType) 
                                    && CardAbilityData.EvaluateConditionEval(ability.Data.triggerConditionEval, ref context))
                            {
                                // The knowledge value is computed for the acting player from the
                                // entry's reveal state and passed to the drawn card.
                                uint Knowledge = SPlayer.Reveal(sourceCard.revealed, actingPlayerController.Index, true);
                                // Draws a display card for the eligible entry, so the wheel has a
                                // Card to show.
                                var card = targetPlayer.Library.DrawCard(sourceCard.iid, sourceCard.Guid, sourceCard.BurnState, Knowledge, Knowledge, sourceCard.Flags, true);
                                eligibleCards.Add(card);
                                cardToLibCardActionTarget.Add(card, ActionTarget.BuildLibraryCard(sourceCard.iid, targetPlayer.Index, sourceCard.Guid));
                            }
                        }

                        // Unlike hand and graveyard, this checks against the minimum rather than
                        // requiring at least one card. With a minimum of 0 and no eligible cards,
                        // the wheel still opens empty.
                        if (eligibleCards.Count >= minTargetsRequired)
                        {
                            // Clears the wheel without the Cancel call the hand and graveyard
                            // variants make first.
                            wheel.ClearValues();
                            wheel.ControlFlags = CardWheelControlFlags.Ok | CardWheelControlFlags.Cancel;
                            wheel.TargetingMode = minTargetsRequired == maxTargetsPossible && maxTargetsPossible == 1 ? TargetingMode.Single : TargetingMode.Toggle;
                            wheel.TargetsMax = maxTargetsPossible;
                            wheel.SetInstructions(ability.Data.WheelTitle, ability.CardGuid, minTargetsRequired, maxTargetsPossible);

                            var validator = new SelectionCountValidator(wheel, minTargetsRequired, maxTargetsPossible);
                            wheel.IsOkayValid = () => validator.IsValid;
                            validator.IsValidChanged += (sender, args) => { wheel.OnOkayValidatorChanged(); };
                            // Returns null to allow another pick. Once the validator says no more
                            // can be added, it returns the localized max-selected message.
                            wheel.CanTarget = (card) => validator.CanAdd ? null : Localization.Get("MaxCardsSelected");
                            wheel.OnClose += (sender, args) =>
                            {
                                OnEndLibraryTargeting(onTargetsSelected, ability, abilityIndex, targetPlayer, cardToLibCardActionTarget, wheel, args);
                            };
                            wheel.OnClose += (s, e) => validator.Dispose();
                            wheel.SetLeftRightLabels(null, Localization.Get("LibraryTop"));
                            // No card glows in the library wheel, because the predicate always
                            // returns false.
                            wheel.Show(CardWheelType.LibraryTargeting, targetPlayer.Library, eligibleCards, cc => false, false);
                            return true;
                        }
                        // Too few qualify: the temporary display cards go back to the library, as
                        // on a cancel.
                        foreach (var card in eligibleCards)
                        {
                            // Too few cards qualified, so every drawn display card is animated
                            // back onto the top of the library.
                            targetPlayer.Library.AnimateAddCardTop(card, GlobalSingleton<GameDatabase>.Instance.uiData.UnzoomTime);
                        }
                    }
                }
                // Reached when the wheel is missing or active, or too few cards qualified.
                return false;
            }

            // First phase: targeting the player's library
            ActivateAbilityTargetLibrary(actingEntity, ability, targetedPlayer =>
            {
                // If targetedPlayer is null, player canceled targeting.
                if (targetedPlayer != null)
                {
                    // If null, there are no valid targets.
                    if (!BeginLibraryTargeting(actingPlayer, actingEntity, ability, abilityIndex, targetedPlayer, onTargetsSelected))
                    {
                        onTargetsSelected(ability, abilityIndex, null, null);
                    }
                }
                else
                {
                    onTargetsSelected(ability, abilityIndex, null, null);
                }
            });
            return true;
        }

        //This is used when targeting an ability that targets the player's library
        private void ActivateAbilityTargetLibrary(IEntity actingEntity, SCardAbility ability, Action<Player> onTargetedLibrary )
        {
            // Starts a single, cancellable session that accepts Library entities the ability's
            // relation flags allow. The chosen library's player, or null on any other result, goes
            // to the callback.
            SGame game = SceneSingleton<GameController>.Instance.SGame;
            SPlayer passingTargetPlayerController = game.players[actingEntity.PlayerIdx];

            StartTargeting(GameController.GetActiveController(actingEntity), actingEntity, TargetingStyle.SpellAbilitySecondPhase, true,
                entity => entity.ActionTargetType == ActionTarget.Type.Library &&
                ability.Data.targetFlags.CanTargetRelation(game.GetRelation(
                        passingTargetPlayerController.GetPlayerIdx(game), entity.PlayerIdx)),
                x =>
                {
                    if (XDebug.Verify(x.target is Library) && x.target is Library playerLibrary)
                    {
                        onTargetedLibrary(playerLibrary.Player);
                    }
                    else
                    {
                        onTargetedLibrary(null);
                    }
                });
        }

        /// <summary>
        /// Runs when the library wheel closes. It stores the card-to-target map on the player,
        /// restores unselected cards to the library top, detaches selected ones and reports their
        /// ActionTargets.
        /// </summary>
        private void OnEndLibraryTargeting(Action<SCardAbility, int, List<ActionTarget>, Action<string>> onTargetsSelected, SCardAbility ability, int abilityIndex, Player targetPlayer, Dictionary<Card, ActionTarget> cardToLibCardActionTarget, CardWheel cardWheel, CardWheel.SelectionEventArgs args)
        {
            // The map is stored on the player before anything else, so cleanup through
            // TryCleanupLibraryCardTargets can reach it.
            targetPlayer.LibraryCardTargets = cardToLibCardActionTarget;
            // Closed, possibly due to selection
            bool isOkay = args.SelectionControlFlags == CardWheelControlFlags.Ok;
            foreach (var card in cardWheel.Cards)
            {
                if (XDebug.Verify(card != null))
                {
                    if (!XDebug.Verify(card.VisualContainer == cardWheel))
                    {
                        GameController.ZoomTarget.Unzoom();
                    }

                    // On a cancel, or for a card that was not selected, the card is animated back
                    // onto its owner's library top.
                    if (!isOkay || !cardWheel.IsSelected(card))
                    {
                        // Restore to library
                        if (XDebug.Verify(card.Owner != null))
                        {
                            card.Owner.Library.AnimateAddCardTop(card, GlobalSingleton<GameDatabase>.Instance.uiData.UnzoomTime);
                        }
                    }
                    else
                    {
                        // Targeting removes from contianer
                        card.SetVisualContainer(null, 0);
                    }
                }
            }

            List<ActionTarget> targets = null;
            if (isOkay)
            {
                targets = new List<ActionTarget>();
                foreach (var card in cardWheel.SelectedCards)
                {
                    // Stops at the first selected card without a map entry and calls
                    // TryCleanupLibraryCardTargets; only the targets collected before that card
                    // are passed on.
                    if (cardToLibCardActionTarget.TryGetValue(card, out var t))
                    {
                        targets.Add(t);
                    }
                    else
                    {
                        targetPlayer.TryCleanupLibraryCardTargets();
                        break;
                    }
                }
            }

            onTargetsSelected(ability, abilityIndex, targets, err =>
            {
                // On error after a confirmed selection, the library card targets are cleaned up on
                // the player.
                if (err != null && targets != null)
                {
                    targetPlayer.TryCleanupLibraryCardTargets();
                }
            });
        }

        /// <summary>
        /// Finds a player modifier slot for casting toCast. If one is free, the callback gets it
        /// immediately. If none is free, a targeting session lets the player pick an occupied slot
        /// of their own to replace.
        /// </summary>
        public void GetArtifactCastTarget(Player controller, IEntity source, CardData toCast, bool cancellable, Action<PlayerModifierSlot> callback)
        {
            var gameState = SceneSingleton<GameController>.Instance.SGame;
            int pmIndex = gameState.GetPlayer(controller.Index).GetCastPlayerModifierSlotIndex(toCast.EffectFlags, toCast);

            // No slot available
            if (pmIndex < 0)
            {
                // The instruction is shown with a duration of float.MaxValue, so it stays until
                // the session's callback hides it.
                int instructionId = SceneSingleton<GameController>.Instance.DisplayInstruction(Localization.Get("MaxPlayerModifierChooseReplacement"), float.MaxValue);

                StartTargeting(GameController.GetActiveController(controller), source, TargetingStyle.SpellAbility, cancellable, target => IsValidArtifactReplacementSlot(target, controller.Index), args =>
                {
                    SceneSingleton<GameController>.Instance.HideInstruction(instructionId);
                    // The callback receives the chosen entity cast to PlayerModifierSlot, which is
                    // null when the result is not a slot.
                    callback(args.target as PlayerModifierSlot);
                });
            }
            else    // Slot available
            {
                PlayerModifierSlot pmSlot = controller.GetPlayerModifierSlot(pmIndex);
                if (XDebug.Verify(pmSlot != null))
                {
                    callback(pmSlot);
                }
                else
                {
                    // A slot index that resolves to no slot is reported as null.
                    callback(null);
                }
            }
        }

        /// <summary>
        /// A replacement target must be a slot that already holds a modifier and belongs to the
        /// given player index.
        /// </summary>
        private static bool IsValidArtifactReplacementSlot(IEntity target, int playerIndex)
        {
            PlayerModifierSlot pmSlot = target as PlayerModifierSlot;
            return pmSlot != null && pmSlot.PlayerModifier != null && pmSlot.PlayerIdx == playerIndex;
        }

        /// <summary>
        /// Creates an extra arrow from the source to the target and files it under the source id. A
        /// null target gives the arrow no destination; such an arrow is flagged to destroy itself,
        /// going by DestroyIfNullTarget.
        /// </summary>
        public void CreateCastingArrow(Color color, IEntity source, IEntity target)
        {
            if ( !XDebug.Verify(source != null && TargetingArrow != null) )
            {
                return;
            }
            TargetingArrowBase instance = Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.TargetingArrow, transform.parent);
            if ( !XDebug.Verify(instance != null))
            {
                return;
            }

            Transform destination = null;
            if (target != null)
            {
                destination = target.Transform;
                // For a player target, the arrow points at the portrait image instead of the
                // player's own transform.
                if ( target.ActionTargetType == ActionTarget.Type.Player)
                {
                    Player p = target as Player;
                    if ( XDebug.Verify( p != null && p.Portrait != null && p.Portrait.portraitImage ))
                    {
                        destination = p.Portrait.portraitImage.transform;
                    }
                }
            }
            instance.Begin(color, source.Transform, destination);
            instance.DestroyIfNullTarget = true;

            List<TargetingArrowBase> arrows = null;
            // A new list is created when the id has no entry or maps to null.
            if (!castingArrows.TryGetValue(source.Iid, out arrows) || arrows == null )
            {
                castingArrows[source.Iid] = arrows = new List<TargetingArrowBase>();
            }
            arrows.Add(instance);
        }

        /// <summary>
        /// Ends and destroys every arrow filed under the id, skipping destroyed ones, then removes
        /// the entry. An unknown id does nothing.
        /// </summary>
        public void CancelCastingArrows(IID iid)
        {
            List<TargetingArrowBase> arrows = null;
            if (castingArrows.TryGetValue(iid, out arrows))
            {
                if (arrows != null)
                {
                    foreach (var arrow in arrows)
                    {
                        if ( arrow != null )
                        {
                            arrow.End();
                            UnityEngine.Object.Destroy(arrow.gameObject);
                        }
                    }
                }
                castingArrows.Remove(iid);
            }

        }

        /// <summary>
        /// One selection: the selected object and the arrow created for it, which may be null.
        /// </summary>
        struct Target
        {
            public readonly TargetableObject    TargetableObject;
            public readonly TargetingArrowBase  TargetingArrow;

            public Target(TargetableObject targetableObject, TargetingArrowBase targetingArrow)
            {
                TargetableObject = targetableObject;
                TargetingArrow = targetingArrow;
            }

            /// <summary>
            /// Destroys only the arrow's game object; the selected object itself is left alone.
            /// </summary>
            public void Destroy()
            {
                if (TargetingArrow != null)
                {
                    UnityEngine.Object.Destroy(TargetingArrow.gameObject);
                }
            }
        }
    }
}
