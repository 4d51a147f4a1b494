using System;
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class Hand : BaseHand, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
    {
        public float arcOffset;
        public RectTransform RiffleZone;            // Visibly a rect that makes up the riffle zone, logically a child of hand and is used to communicate the largest riffle zone size
        public RectTransform RiffleZoneBounds;      // A child RectTransform used solely to dictate the arbitrary bounds of the riffle zone
        public RectTransform MinimizedRect;

        public bool IsDraggingCard { get; private set; }

        private bool minimized;

        private int insertionIdx;

        private Vector3 previousPointerPosition;
        private Vector3 anchorPosition;             // Stores a stopped anchor position for riffling mode to work off of
        private Coroutine UpdateAnchorCoroutine;

        private Coroutine MinimizeHideCoroutine = null;

        // Press and Release Logic
        private Vector3 capturePosition;
        private float lastScrubLocalPointerPosX;        // Stores the last scrub zone-local x position of the mouse to help calculate the continued world position of the riffle cursor
        private float normalizedScrubCardPosX = 0f;     // Stores the current exact position of the virtual cursor when flipping cards
        private bool riffleMode;                            // In riffle mode, pointer input will scrub across the hand and alter the base position

        // Touch-specific input variables
        private Card touchDragCard;
        private float touchDownTime = 0f;
        private bool touchedSelectedCard = false;

        private float selectionDelay;                       // See SetSelectionDelay
        public const float PresentTime = 0.1f;
        private TouchableGraphic touchableGraphic;

        private void Awake()
        {
            XDebug.Verify((touchableGraphic = GetComponent<TouchableGraphic>()) != null);
        }

        public void Init(Player player, bool minimized)
        {
            Init(player);
            updateRiffleZoneHeight();
            this.minimized = minimized;

            if (player.HandButton != null)
            {
                player.HandButton.SetClickAction(minimizeClick);
            }

            if (minimized)
            {
                if (XDebug.Verify(touchableGraphic != null))
                {
                    touchableGraphic.raycastTarget = false;
                }
                gameObject.SetActive(false);
            }
        }

        protected override void Start()
        {
            base.Start();

            insertionIdx = -1;
        }

        private void Update()
        {
            if (!GameController.IsGameValid)
            {
                return;
            }

            // Reposition the hand if the dimensions on screen have changed (e.g. UI canvas scale changed via settings)
            updateHandDimensions();
            updateRiffleZoneHeight();

            if (!Application.isFocused || ModalStates.Instance.IsActive(ModalState.CardZoom))
            {
                return;
            }

            // A captured pointer is released if interaction stops or on right click. Any drag is
            // cancelled so the card returns to the hand.
            if (PointerCaptured)
            {
                // Cancel dragging a card if interaction is no longer allowed or on right click
                if (!IsInteractionAllowed || Input.GetMouseButtonDown(1)) // detect right mouse click
                {
                    PointerCaptured = false;
                    riffleMode = false;
                    CancelDragCard();
                    GlobalSingleton<AudioData>.Instance.GameplayCancelTargeting?.Play2D();
                }
            }

            // Moving the pointer takes control back from keyboard selection.
            if (Input.mousePosition != previousPointerPosition)
            {
                keyboardSelection = false;
            }

            if (!keyboardSelection)
            {
                onPointerUpdate(Input.mousePosition);
                previousPointerPosition = Input.mousePosition;
            }

            Card selectedCard = SelectedCard;
            // Only the hand that visually holds the card drives the drag, so a card is never moved
            // twice per frame.
            if (selectedCard != null && selectedCard.Dragging && selectedCard.VisualContainer == this)
            {
                selectedCard.OnDrag(Input.mousePosition);
            }

            UpdateTooltips();
        }

        public override void SetSelectionDelay(float delay)
        {
            // Stored as an absolute time. Pointer selection is ignored until Time.time passes it.
            selectionDelay = Time.time + delay;
        }

        private bool isAtDesiredPosition(Card card)
        {
            card.VisualContainer.GetCardPosition(
                card, out Vector3 pos, out Quaternion rot, out Vector3 sca);
            return card.transform.position == pos &&
                card.transform.rotation == rot &&
                card.transform.localScale == sca;
        }

        protected override void onAddVisual(Card card, int index)
        {
            // if we don't have focus on a card in this hand, set the
            // visual front card index to be the same as what it is
            // trying to logically become
            if (!PointerCaptured)
            {
                // Without a captured pointer, the front card follows the newly added card. During
                // interaction the current front card is left alone.
                FrontCardIdx = index;
            }
            base.onAddVisual(card, index);
        }

        protected override int getCardFanCount()
        {
            int count = base.getCardFanCount();
            // While a dragged card is held outside the hand (no insertion slot), it takes no place
            // in the fan, so the other cards close the gap.
            int sub = (IsDraggingCard && insertionIdx < 0) ? 1 : 0;
            return count - sub;
        }

        private void stopUpdateAnchorCoroutine()
        {
            MonoBehaviourUtil.SafeStopCoroutine(this, ref UpdateAnchorCoroutine);
        }
        private IEnumerator updateAnchor()
        {
            // Wait a grace period before updating the anchor and riffle zone position
            yield return new WaitForSeconds(GlobalSingleton<GameDatabase>.Instance.uiData.HandAnchorDelay);
            // Update the anchor position
            anchorPosition = previousPointerPosition;
            // Update the riffle zone position
            setClampedRiffleZonePosition(previousPointerPosition.y);
            // Riffling ends once the pointer has stayed still for the grace period. The next
            // movement must qualify again from the new anchor.
            riffleMode = false;
        }

        private void setAnchorPosition(Vector3 position)
        {
            anchorPosition = position;
        }

        private void setClampedRiffleZonePosition(float y)
        {
            // Only the front player's riffle zone follows the pointer.
            if (Player == SceneSingleton<GameController>.Instance.FrontPlayer)
            {
                if (XDebug.Verify(RiffleZoneBounds != null) && XDebug.Verify(RiffleZone != null))
                {
                    Camera camera = Camera.main;
                    Vector3[] bounds = TempObject.FourCorners;
                    Vector3[] riffleZone = TempObject.FourCorners2;
                    RiffleZoneBounds.GetScreenCorners(camera, bounds);
                    RiffleZone.GetScreenCorners(camera, riffleZone);

                    // Uses the screen-space corners, where index 0 is bottom-left and index 2 is
                    // top-right.
                    float riffleZoneHalfHeight = (riffleZone[2].y - riffleZone[0].y) / 2f;
                    // Keeps the whole riffle zone, not just its centre, inside the bounds rect.
                    // For example, with bounds 0 to 300 and a half-height of 40, y is limited to
                    // 40 to 260.
                    y = Mathf.Clamp(y, bounds[0].y + riffleZoneHalfHeight, bounds[2].y - riffleZoneHalfHeight);

                    Vector3 updatedPos;
                    RectTransformUtility.ScreenPointToWorldPointInRectangle(RiffleZoneBounds, new Vector2(0f, y), camera, out updatedPos);
                    updatedPos.x = RiffleZone.transform.position.x;
                    RiffleZone.transform.position = updatedPos;
                }
            }
        }

        private void updateRiffleZone(Vector3 position)
        {
            if (RiffleZoneBounds == null || RiffleZone == null)
            {
                return;
            }

            // This logic gets a normalized parameter from the angle of movement, 1 for horizontal and 0 for vertical movement
            // The riffle zone then moves towards the pointer weighted by that parameter
            Camera camera = Camera.main;
            Vector3[] cornersRiffleZone = TempObject.FourCorners;
            RiffleZone.GetScreenCorners(camera, cornersRiffleZone);

            Vector3 deltaFromPreviousPositionProjected = position - previousPointerPosition;
            float slope = float.PositiveInfinity;
            if (deltaFromPreviousPositionProjected.x != 0f)
            {
                slope = Mathf.Abs(deltaFromPreviousPositionProjected.y / deltaFromPreviousPositionProjected.x);
            }
            // atan(slope) lies in [0, π/2], so this maps pure horizontal movement to 1 and pure
            // vertical movement (infinite slope) to 0. A 45° move gives 0.5.
            float normalizedSlope = 1 - ((Mathf.Atan(slope) / Mathf.PI) * 2);                                       // A normalized value between 0 and 1 based on the slope of movement
            float deltaFromRiffleZoneCenter = (cornersRiffleZone[2].y + cornersRiffleZone[0].y) / 2;
            // Moves the zone centre toward the pointer's y by a fraction that depends on frame
            // time. Because the step is scaled by Time.deltaTime, the catch-up rate stays the same
            // at any frame rate.
            float updatedRiffleZonePosition = deltaFromRiffleZoneCenter + ((position.y - deltaFromRiffleZoneCenter) * normalizedSlope * GlobalSingleton<GameDatabase>.Instance.uiData.RiffleZoneAdjustWeight * Time.deltaTime);
            setClampedRiffleZonePosition(updatedRiffleZonePosition);
        }

        private void updateRiffleZoneHeight()
        {
            if (RiffleZone != null)
            {
                float multiplier = GlobalSingleton<GameDatabase>.Instance.uiData.RiffleZoneHeightMultiplier;
                int threshold = EventSystem.current.pixelDragThreshold;
                // The zone height scales with the drag threshold, so riffling stays reachable when
                // the threshold is raised. It is capped to the bounds height.
                float height = (multiplier * threshold) / 100f;
                float maxHeight = XMath.Max(0, RiffleZoneBounds.rect.height);
                RiffleZone.sizeDelta = new Vector2(RiffleZone.sizeDelta.x, XMath.Clamp(height, 0, maxHeight));
            }
        }

        protected override int adjustIndexForInsertion(int index)
        {
            // hide selected card in hand when dragging
            Card selectedCard = SelectedCard;
            if (selectedCard != null && VisualContains(selectedCard) && IsDraggingCard)
            {
                int cardIndex = GetVisualIndexInHand(selectedCard);
                // The dragged card is hidden, so every card after it moves one slot left.
                if (cardIndex >= 0 && index >= cardIndex)
                {
                    index--;
                }
            }

            // adjusting for insertion
            if (insertionIdx >= 0 && index >= insertionIdx)
            {
                index++;
            }

            return index;
        }

        public override void GetPositionInHand(int index, out Vector3 pos, out Quaternion rot, out Vector3 sca, bool selected, bool revealed)
        {
            if (minimized)
            {
                GetMinimizedPositionInHand(index, out pos, out rot, out sca, selected, revealed);
                return;
            }

            int count = getCardFanCount();

            var sign = XMath.Sign(arcOffset);

            float angle;

            Vector3 p = Vector3.zero;

            if (count > 1)
            {
                float x;
                if (count * cardwidth <= handRect.width)
                {
                    x = -(count - 1) * cardwidth / 2f;
                }
                else
                {
                    x = -(handRect.width - cardwidth) / 2f;
                }
                float multiplier = 1f;
                float effectiveArcOffset = arcOffset * multiplier;
                float y = effectiveArcOffset + (cardwidth / GlobalSingleton<GameDatabase>.Instance.uiData.CardAspectRatio) / 2f * sign;
                float t1 = Mathf.Atan2(y, x);                                // Radian value of the first card's angle
                // Angular step between neighbouring card centres. With three cards and x = -100,
                // the fan runs from atan2(y, -100) to atan2(y, 100), so the span is split into two
                // steps. The count > 1 branch keeps this divisor from reaching zero.
                float t2 = (Mathf.Atan2(y, -x) - t1) / (count - 1);         // Radian delta between neighbouring card positions
                float sideMultiplier = back ? -1 : 1;

                // This must happen after t1 and t2 are computed from the reduced fan count, so the
                // adjusted indices land on the same arc.
                index = adjustIndexForInsertion(index);
                angle = t1 + t2 * index;
                p = new Vector3(effectiveArcOffset * Mathf.Cos(angle) * sideMultiplier, sign * (effectiveArcOffset * Mathf.Sin(angle) - XMath.Abs(effectiveArcOffset)), 0);
                if (selected)
                {
                    p.y = 0;
                }
            }
            else
            {
                angle = Mathf.PI / 2 * sign;
            }
            // p.z adjustment for visual occlusion in fan
            int m = Math.Max(count - FrontCardIdx, FrontCardIdx);
            int ordering = AutoArrangeHandOverride || GlobalSingleton<ClientController>.Instance.AutoArrangeHand ? index : m - Math.Abs(index - FrontCardIdx);
            // The extra half step breaks depth ties between cards equally far from the front card
            // on either side, putting the right-hand one further back.
            p.z += GlobalSingleton<GameDatabase>.Instance.uiData.HandZMagic * cardscale.z * (ordering + (index > FrontCardIdx ? 0.5f : 0f));
            pos = transform.TransformPoint(p);
            if (selected)
            {
                Camera camera = Camera.main;
                if (Player.IsBackPlayer)
                {
                    pos += (camera.transform.position - Vector3.zero).normalized * GlobalSingleton<GameDatabase>.Instance.uiData.SelectionOffsetBackZ;
                }
                else
                {
                    pos = camera.ProjectToCameraPlane(pos, Card.GetSelectionCameraPlaneOffset());
                    float cardHalfHeight = GlobalSingleton<GameDatabase>.Instance.uiData.CardSize.y / 2f;
                    Vector3 bottomOfCard = pos + (camera.transform.rotation * Vector3.down * cardHalfHeight);
                    Vector3 viewportPoint = camera.WorldToViewportPoint(bottomOfCard);
                    viewportPoint.y = GlobalSingleton<GameDatabase>.Instance.uiData.SelectionOffsetBottom;
                    // Pins the selected card's bottom edge to a fixed viewport height, then moves
                    // back up half a card so the card's centre lands above it.
                    pos = camera.ViewportToWorldPoint(viewportPoint) + (camera.transform.rotation * Vector3.up * cardHalfHeight);
                }
            }
            rot = getCardRotation(selected, revealed, angle, sign);
            sca = cardscale;
        }

        public void GetMinimizedPositionInHand(int index, out Vector3 pos, out Quaternion rot, out Vector3 sca, bool selected, bool revealed)
        {
            if (!XDebug.Verify(MinimizedRect != null))
            {
                pos = Vector3.zero;
                rot = Quaternion.identity;
                sca = cardscale;
                return;
            }

            pos = MinimizedRect.position;
            rot = MinimizedRect.rotation;
            sca = cardscale;
        }

        public override void AdjustCardPositions(bool instant = false)
        {
            base.AdjustCardPositions(instant);

            float adjustTime = instant ? 0f : GlobalSingleton<GameDatabase>.Instance.uiData.HandAdjustTime;
            Card selected = SelectedCard;
            if (selected != null && isActiveAndEnabled) // Starting a coroutine while disabled is not possible
            {
                StartCoroutine(checkLastFullySelectedCard(adjustTime, SelectedCardStart, selected));
            }
        }
        /// <summary>
        /// Runs once the hand's adjust animation has finished. It records the card as the touch
        /// drag candidate, so a later touch drag can pick it up without a new hit test.
        /// </summary>
        private IEnumerator checkLastFullySelectedCard(float adjustTime, float selectedCardStart, Card selectedCard)
        {
            yield return new WaitForSeconds(adjustTime);
            Card c = SelectedCard;
            // Acts only if the same selection survived the whole adjust period. Both the start
            // stamp and the card must still match, and the card must be idle in hand.
            if (SelectedCardStart == selectedCardStart && c == selectedCard && selectedCard.IdleInHand)
            {
                touchDragCard = selectedCard;
            }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (!GameController.IsGameValid)
            {
                return;
            }

            // don't process anything if mouse is down on some other object but us
            if (eventData.pointerPress != null && eventData.pointerPress != touchableGraphic.gameObject)
            {
                return;
            }

            raiseOnPointerEvent(new PointerEventArgs(PointerEventType.Enter, eventData));
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (!GameController.IsGameValid)
            {
                return;
            }

            raiseOnPointerEvent(new PointerEventArgs(PointerEventType.Exit, eventData));
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            if (!GameController.IsGameValid)
            {
                return;
            }

            if (eventData.button != PointerEventData.InputButton.Left ||
                !IsInteractionAllowed)
            {
                return;
            }

            // Touch mode is set again on every press, so mixed mouse and touch input follows
            // whichever was used last.
            touchMode = Input.touchCount > 0;
            PointerCaptured = true;
            riffleMode = false;

            capturePosition = eventData.position;
            setAnchorPosition(eventData.position);
            // The zone is re-centred on the press point, so riffling starts around where the
            // finger landed.
            setClampedRiffleZonePosition(eventData.position.y);

            if (touchMode)
            {
                Card sCard = SelectedCard;
                Card hCard = getCardFromHitTest(capturePosition);
                touchDownTime = Time.time;
                touchedSelectedCard = false;
                touchDragCard = hCard;

                if (hCard == null)
                {
                    tryUnselectFromUi();
                    return;
                }
                else if (hCard == sCard)
                {
                    touchedSelectedCard = true;
                    // The virtual cursor is re-based on every press, so scrubbing continues
                    // smoothly from the pressed card.
                    recenterScrubZone(hCard, capturePosition);
                    return;
                }

                trySelectFromUi(hCard);
                recenterScrubZone(hCard, capturePosition);
            }
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left ||
                !IsInteractionAllowed)
            {
                return;
            }

            PointerCaptured = false;
            riffleMode = false;
            Card sCard = SelectedCard;
            if (sCard == null)
            {
                return;
            }

            if (sCard.Dragging)
            {
                Hand HomeHand = sCard.LogicalContainer as Hand;
                if (HomeHand != null)
                {
                    // A card can be dragged over a hand other than its logical one. In that case
                    // the release is forwarded to its home hand, which owns the end-of-drag logic.
                    if (HomeHand == this)
                    {
                        onEndDragCard(sCard);
                        return;
                    }
                    else
                    {
                        // Forwarding reruns OnPointerUp on the home hand. This calls onEndDragCard
                        // there only because that hand is the card's logical container.
                        HomeHand.OnPointerUp(eventData);
                    }
                }

                return;
            }

            OnPointerClick(eventData, sCard);
        }

        private void OnPointerClick(PointerEventData eventData, Card card)
        {
            if (!GameController.IsGameValid)
            {
                return;
            }

            // A count of 2 means a double click or tap. It toggles zoom on the card.
            if (SelectionController.FrontPlayer.CheckDoubleClick(card, InputNormalizer.DoublePressTimeSensitivity) == 2)
            {
                if (card.CanBeZoomed())
                {
                    card.Zoom();
                }
                else if (card.Zoomed || card.Unzooming)
                {
                    card.Unzoom();
                }
            }
            else if (touchMode && !card.IsZoomed && (touchedSelectedCard || Time.time - touchDownTime >= InputNormalizer.LongPressSeconds))
            {
                tryUnselectFromUi();
            }
        }

        private void onPointerUpdate(Vector3 pointerPosition)
        {
            if (!GameController.IsGameValid || !IsInteractionAllowed)
            {
                return;
            }

            Card localSelected = LocalUiSelectedCard;
            stopUpdateAnchorCoroutine();

            if (localSelected != null && localSelected.Dragging && localSelected.VisualContainer == this)
            {
                updateInsertionIndex(localSelected, pointerPosition);
                // selection handled by this already
                return;
            }

            Card pointedCard = null;
            if (touchMode)
            {
                // Clear the selected card if a touch is active outside of it and the hand
                if (Input.touchCount > 0 && localSelected != null && !localSelected.IsPointerInside() && !PointerCaptured)
                {
                    if (!IsPointerDirectlyOverHand() || !IsPointerInScrubZone(pointerPosition))
                    {
                        tryUnselectFromUi();
                        return;
                    }
                }

                if (PointerCaptured)
                {
                    if (riffleMode)
                    {
                        if (IsPointerInScrubZone(pointerPosition))
                        {
                            pointedCard = scrubThroughHand(pointerPosition);
                        }
                    }
                    else if (VisualContains(localSelected))
                    {
                        pointedCard = localSelected;
                    }

                    // Begin card drag only if card is being dragged and outside the riffle zone
                    bool shouldBeginCardDrag = false;
                    // The drag threshold is measured from the anchor, which updateAnchor moves
                    // after a pause while riffling. Measuring from the anchor lets a fresh move
                    // start a drag again.
                    Vector3 posDiff = pointerPosition - anchorPosition;
                    int threshold = EventSystem.current.pixelDragThreshold;
                    if (posDiff.sqrMagnitude > (threshold * threshold))
                    {
                        // Update riffle zone on movement in the hand
                        updateRiffleZone(pointerPosition);

                        if (isInRiffleZone(pointerPosition))
                        {
                            //Check that we're riffling by checking the slope of movement
                            float horizontalMovement = Math.Abs(posDiff.x);
                            float verticalMovement = Math.Abs(posDiff.y);
                            // Only mostly horizontal movement inside the riffle zone counts as
                            // riffling. Steeper movement is left to start a drag once it leaves
                            // the zone. A zero horizontal change is excluded, which avoids
                            // dividing by zero.
                            if (horizontalMovement > 0f && (verticalMovement / horizontalMovement) < GlobalSingleton<GameDatabase>.Instance.uiData.RiffleSlope)
                            {
                                riffleMode = true;
                                // Restart coroutine for updating anchor
                                UpdateAnchorCoroutine = StartCoroutine(updateAnchor());
                            }
                        }
                        else
                        {
                            riffleMode = false;
                            if (touchDragCard != null && VisualContains(touchDragCard))
                            {
                                pointedCard = touchDragCard;
                            }
                            shouldBeginCardDrag = pointedCard != null && VisualContains(pointedCard) && IsPlayable;
                        }
                    }

                    // Because of the first clause, the second clause only excludes a null
                    // selection. The block clears the selection when nothing is pointed at.
                    if (pointedCard == null && pointedCard != localSelected)
                    {
                        tryUnselectFromUi();
                    }
                    else if (pointedCard != null && pointedCard != localSelected && Time.time > selectionDelay)
                    {
                        trySelectFromUi(pointedCard);
                    }

                    if (shouldBeginCardDrag)
                    {
                        onBeginDragCard(pointedCard);
                    }
                }
                return;
            }
            //Non Touch based scenario including Mouse
            else
            {
                if (localSelected != null)
                {
                    // Existing selection will continue to persist as hand does not contain pointer
                    if (!localSelected.IsPointerInside() && !PointerCaptured)
                    {
                        if (!IsPointerDirectlyOverHand() || !IsPointerInScrubZone(pointerPosition))
                        {
                            tryUnselectFromUi();
                            return;
                        }
                    }
                }

                if (PointerCaptured)
                {
                    // card drag
                    bool beginDragging = false;
                    Vector3 posDiff = pointerPosition - anchorPosition;
                    int threshold = EventSystem.current.pixelDragThreshold;
                    if (IsPlayable && VisualContains(localSelected) && posDiff.sqrMagnitude > (threshold * threshold))
                    {
                        beginDragging = true;
                    }
                    if (beginDragging)
                    {
                        onBeginDragCard(localSelected);
                    }
                    return;
                }

                if (Time.time < selectionDelay || !isPointWithinHandRect(pointerPosition))
                {
                    return;
                }

                if (localSelected == null)
                {
                    if (IsPointerDirectlyOverHand() && isPointWithinHandArc(pointerPosition))
                    {
                        pointedCard = getCardFromHitTest(pointerPosition);
                        if (pointedCard != null)
                        {
                            recenterScrubZone(pointedCard, pointerPosition);
                        }
                    }
                }
                else
                {
                    pointedCard = scrubThroughHand(pointerPosition);
                }

                if (pointedCard != null && pointedCard != localSelected)
                {
                    trySelectFromUi(pointedCard);
                }
            }
        }

        private void OnApplicationFocus(bool hasFocus)
        {
            // Losing focus mid-press releases the capture. A drag from this hand is cancelled,
            // because the pointer-up will not be received.
            if (!hasFocus && PointerCaptured && IsInteractionAllowed)
            {
                PointerCaptured = false;
                riffleMode = false;

                Card card = LocalUiSelectedCard;
                if (card != null && card.Dragging && card.LogicalContainer as Hand == this)
                {
                    CancelDragCard();
                }
            }
        }


        private bool isPointWithinHandRect(Vector2 point)
        {
            return RectTransformUtility.RectangleContainsScreenPoint(rectTransform, point, Camera.main);
        }

        private bool isPointWithinHandArc(Vector2 point)
        {
            Rect rect = rectTransform.rect;
            Vector2 rectPoint = getLocalPointerPosition(point);
            if (!rect.Contains(rectPoint))
            {
                return false;
            }

            // The arc's centre sits arcOffset beyond the hand's top edge for the front team, or
            // beyond its bottom edge otherwise. Points count only if they fall inside the arc
            // radius.
            float arcAnchorY = Player.IsOnFrontTeam ? rect.yMax - arcOffset : rect.yMin - arcOffset;

            Vector2 centerPosition = new Vector2((rect.xMin + rect.xMax) / 2f, arcAnchorY);
            float arcRadius = arcOffset - PresentTime;
            return Vector2.SqrMagnitude(rectPoint - centerPosition) < arcRadius * arcRadius;
        }

        public Rect GetScrubZoneRect()
        {
            /**
             * Returns "riffle rect". Meant to denote the rect within the rect that
             * riffle mode will be scrubbing through.
             */
            Rect rect = rectTransform.rect;
            float totalCardWidth = cards.Count * cardwidth;
            // A hand narrower than its rect is centred, so the scrub range is limited to the
            // cards' actual width.
            if (totalCardWidth < rect.width)
            {
                // If we're in a small hand, we're considered "centered"
                // so we should shift the rect and shrink it to scrub only
                // within the small rect.
                rect.xMin += (rect.width - totalCardWidth) / 2;
                rect.width = totalCardWidth;
            }
            return rect;
        }

        public bool IsPointerInScrubZone(Vector3 pointerPosition)
        {
            Vector2 pointerLocalPos = getLocalPointerPosition(pointerPosition);
            return GetScrubZoneRect().Contains(pointerLocalPos);
        }

        private void recenterScrubZone(Card card, Vector3 pointerPosition)
        {
            /**
             * When we select a new card or are just starting to use riffle mode
             * we don't start within a card, so we recenter the virtual cursor.
             * We do this by determining the distance between the center of the start
             * card and the point in the riffle zone where we initialized the virtual
             * cursor, and then move it so its centered.
             * 
             * Why do we recenter here instead of just moving to compute the
             * normalized position of the virtual cursor on selection?
             * 
             * Because we may first have a card selected and be flipping ie:
             * - Card 0
             * - Card 1
             * - Card 2 [initial start card]
             * 
             * In this scenario, Card 2 would select, but the virtual cursor wouldn't actually be
             * centered correctly because the position that it is supposed to be at
             * corresponds to what it would've been had the cursor been going through
             * the normal fan compute behavior (which treats the set of selections like an "Undo").
             * 
             * Recentering allows us to select card 2 but initialize the virtual x coordinate
             * to what it would be from card 1, in this scenario, so that riffle mode behaves as expected.
             */
            int visualIdx = GetVisualIndexInHand(card);
            if (visualIdx < 0)
            {
                return;
            }

            lastScrubLocalPointerPosX = getLocalPointerPosition(pointerPosition).x;
            Rect riffleRect = GetScrubZoneRect();

            // Each card gets an equal share of the scrub rect. For example, a rect 500 wide
            // holding 5 cards gives 100 per card. This must match the per-card width that
            // scrubThroughHand implies.
            float scaledCardWidth = riffleRect.width / VisualCount; // Card size is based on the hand size, not static
            float cardLocalPos = riffleRect.xMin + (visualIdx * scaledCardWidth);
            float cursorOffsetInsideCard = lastScrubLocalPointerPosX - cardLocalPos;
            float normalizedCursorOffset = cursorOffsetInsideCard / scaledCardWidth;    // A value within [0, 1]
            // Keeping the start inside the middle half means a small jitter cannot immediately
            // cross into a neighbouring card. For example, an offset of 0.9 becomes 0.75.
            normalizedCursorOffset = Mathf.Clamp(normalizedCursorOffset, 0.25f, 0.75f); // Limit the cursor within the middle half of the card path (prevent toggling of neighboring cards just by touching them)...
            normalizedScrubCardPosX = visualIdx + normalizedCursorOffset;
        }

        private Card scrubThroughHand(Vector3 pointerPosition)
        {
            /** When we're in riffle mode, we iterate through the hand
             * based on how far the cursor has moved relative to the
             * remaining distance towards the edge of the scrub zone.
             * 
             * We do this by keeping track of:
             *  - Where the mouse was previously (lastScrubLocalPointerPosX)
             *  - Where the actual, logical cursor-indexed card is the hand (normalizedScrubCardPosX)
             * 
             * Moving the pointer scales the logical card position by the ratio of the
             * remaining distance to the edge of the scrub zone. So, if you move the pointer
             * halfway towards the edge, the logical position (normalizedScrubCardPosX) also
             * moves halfway towards the first or last card.
             */
            float currentScrubLocalPointerPosX = getLocalPointerPosition(pointerPosition).x;
            Rect riffleRect = GetScrubZoneRect();

            if (currentScrubLocalPointerPosX <= lastScrubLocalPointerPosX)
            {
                // Scales the virtual cursor toward card 0 in proportion to the pointer's remaining
                // distance to the left edge. For example, moving from 200 to 100 with xMin 0 gives
                // a factor of 0.5, so a cursor at 3.0 becomes 1.5. If the last x equals xMin, the
                // divisor is zero.
                float leftFactor = (currentScrubLocalPointerPosX - riffleRect.xMin) / (lastScrubLocalPointerPosX - riffleRect.xMin);
                normalizedScrubCardPosX *= leftFactor;
            }
            else
            {
                // Moving mouse to the right
                float rightFactor = (riffleRect.xMax - currentScrubLocalPointerPosX) / (riffleRect.xMax - lastScrubLocalPointerPosX);
                // Mirrors the left case against VisualCount. For example, with 5 cards, a cursor
                // at 2.0 and a factor of 0.5, the result is 5 - 3 * 0.5 = 3.5.
                normalizedScrubCardPosX = VisualCount - ((VisualCount - normalizedScrubCardPosX) * rightFactor);
            }

            lastScrubLocalPointerPosX = currentScrubLocalPointerPosX;
            // The cursor can reach VisualCount at the right edge, so it is clamped back to a valid
            // visual index before truncation.
            int cursorIdx = (int)Mathf.Clamp(normalizedScrubCardPosX, 0, VisualCount - 1);

            Card retCard = GetVisualCard(cursorIdx);
            return retCard;
        }

        private bool isInRiffleZone(Vector3 position)
        {
            if (RiffleZone == null)
            {
                return false;
            }

            Vector2 localPosition = getLocalPointerPosition(position);
            Rect riffleRect = GetScrubZoneRect();
            if (localPosition.x < riffleRect.xMin || localPosition.x > riffleRect.xMax)
            {
                return false;
            }

            Vector3[] riffleZoneCorners = TempObject.FourCorners;
            RiffleZone.GetScreenCorners(Camera.main, riffleZoneCorners);
            return position.y >= riffleZoneCorners[0].y && position.y <= riffleZoneCorners[2].y;
        }

        protected Card getCardFromHitTest(Vector3 screenPos)
        {
            Ray ray = Camera.main.ScreenPointToRay(screenPos);
            RaycastHit[] hits = TempObject.GetRaycastHitBuffer(100);
            int count = Physics.RaycastNonAlloc(ray, hits);
            // A full buffer may mean some hits were cut off, so the buffer is doubled and the ray
            // cast again until there is spare room.
            while (count >= hits.Length)
            {
                // we reached the limit, which means there might be more results
                // we will increase the max capacity and try again
                hits = TempObject.GetRaycastHitBuffer(count * 2);
                count = Physics.RaycastNonAlloc(ray, hits);
            }
            Card retCard = null;
            float dist = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = hits[i];
                float d = hit.distance;
                if (d >= dist)
                {
                    continue;
                }
                Card c = hit.collider.transform.parent?.gameObject.GetComponent<Card>();
                // Cards that are being drawn or dragged are ignored. Of the cards left, the
                // nearest hit wins.
                if (c != null && (c.IdleInHand || c.Adjusting))
                {
                    retCard = c;
                    dist = d;
                }
            }
            return retCard;
        }

        protected int getCardIndexFromLocalXY(Vector2 pos, bool forInsertion = false)
        {
            // compute angle from arc offset
            int cardCt = forInsertion ? cards.Count : getCardFanCount();
            if (cardCt == 0)
            {
                return -1;
            }

            float x;
            if (cardCt * cardwidth <= handRect.width)
            {
                x = -(cardCt * cardwidth) / 2f;
            }
            else
            {
                x = -handRect.width / 2f;
            }
            const float multiplier = 1f;
            float effectiveArcOffset = arcOffset * multiplier;
            float y = effectiveArcOffset + (cardwidth / GlobalSingleton<GameDatabase>.Instance.uiData.CardAspectRatio) / 2f * XMath.Sign(effectiveArcOffset);
            float t1 = Mathf.Atan2(y, x);               // Radian value of the first card's angle
            // Unlike the fan layout, this divides by cardCt and starts x a full half-width further
            // left, so each card owns a slot of width t2. The pointer angle then falls inside the
            // slot for its card.
            float t2 = (Mathf.Atan2(y, -x) - t1) / cardCt; // Radian delta between neighbouring card positions

            // Take computed t2 value from arc offset and compute a radian value from the touch based off the y calculation in the rotation code
            // This value is then divided by t2 to find out which card it touches
            // The -0.5 is done for rounding purposes, you want to make sure that you're picking your card as close to the half as possible

            int cardIndex = Mathf.RoundToInt((Mathf.Atan2(pos.y + y, pos.x) - t1) / t2 - 0.5f);

            if (forInsertion)
            {
                // Insertion allows cardCt itself, meaning append after the last card. Plain
                // hit-testing returns the raw index, which can be negative or past the end, and
                // getCardFromLocalXY range-checks it.
                cardIndex = Mathf.Clamp(cardIndex, 0, cardCt);
            }
            return cardIndex;
        }

        protected Card getCardFromLocalXY(Vector2 pos)
        {
            int cardIndex = getCardIndexFromLocalXY(pos);

            if (cardIndex >= 0 && cardIndex < VisualCount)
            {
                Card card = GetVisualCard(cardIndex);
                if (card == null || card.Drawing)
                {
                    return null;
                }
                return card;
            }

            return null;
        }

        public override void CancelDragCard()
        {
            Card card = SelectedCard;
            // Only a card that is physically parented to this hand is cancelled. The drop action
            // is cleared so no drop runs and the card returns to its place.
            if (card != null &&
                card.Dragging &&
                card.transform.parent == transform)
            {
                card.SetDropAction(null);
                onEndDragCard(card);
                PointerCaptured = false;
            }
        }

        private void onBeginDragCard(Card card)
        {
            if (GetVisualIndexInHand(card) < 0)
            {
                return;
            }

            if (!card.OnBeginDrag())
            {
                return;
            }

            // The drag state and the relayout apply only if the card actually entered the dragging
            // modal state.
            if (ModalStates.Instance.IsActive(ModalState.CardDragging))
            {
                IsDraggingCard = true;
                GlobalSingleton<AudioData>.Instance.GameplayCardUnsnap?.Play(card.transform.position);
                card.HideTooltipCollection(true);
                AdjustCardPositions(false);
            }
        }

        private void onEndDragCard(Card card)
        {
            // A slot of cards.Count (append) is pulled back to the last visual index. -1 stays -1,
            // and no move is performed.
            int idx = System.Math.Min(insertionIdx, VisualCount - 1);
            stopUpdateAnchorCoroutine();
            insertionIdx = -1;
            IsDraggingCard = false;

            if (card.IsInHand)
            {
                // perform move if no card was dropped on it
                if (card.DropAction == null)
                {
                    GlobalSingleton<AudioData>.Instance.GameplayCardSnap?.Play(card.transform.position);
                    int origIdx = GetVisualIndexInHand(card);
                    if (idx >= 0 && origIdx != idx)
                    {
                        IID predecesorIid = IID.Invalid;
                        // calculate predecessor index
                        int predecesorIdx = idx < origIdx ? idx - 1 : idx;
                        if (predecesorIdx >= 0)
                        {
                            Card predecesor = GetVisualCard(predecesorIdx);
                            if (predecesor != null)
                            {
                                predecesorIid = predecesor.Iid;
                            }
                        }
                        GamePerformer.Instance.Perform(new HandCardMove(card, idx, predecesorIid), true);
                    }
                }
                card.OnEndDrag();
            }

            raiseOnPointerEvent(new PointerEventArgs(PointerEventType.EndDrag, null));
        }

        private void updateInsertionIndex(Card card, Vector3 position)
        {
            if (!IsPointerDirectlyOverHand())
            {
                if (insertionIdx != -1)
                {
                    GlobalSingleton<AudioData>.Instance.GameplayCardShift?.Play(card.transform.position);
                    insertionIdx = -1;
                    AdjustCardPositions(false);
                }
                return;
            }
            int idx = getCardIndexFromLocalXY(getLocalPointerPosition(position), true);

            // if pointer is over mana zone, change to remove index
            ManaBarDropZone mbdz = Player.ManaBar.dropZone;
            if (mbdz != null)
            {
                UnityEngine.UI.Image image = mbdz.gameObject.GetComponent<UnityEngine.UI.Image>();
                if (image != null && image.Raycast(position, Camera.main))
                {
                    // Dropping on the mana bar is not a reorder, so the insertion slot is cleared
                    // and the hand closes its gap.
                    idx = -1;
                }
            }

            // Sound and relayout happen only when the slot actually changes, not on every pointer
            // update.
            if (idx != insertionIdx)
            {
                GlobalSingleton<AudioData>.Instance.GameplayCardShift?.Play(card.transform.position);
                insertionIdx = idx;
                AdjustCardPositions(false);
            }
        }

        private void minimizeClick()
        {
            SetMinimized(!minimized);
            // The allied player's hand is set to the opposite of this hand's new state.
            Player player = SceneSingleton<GameController>.Instance.GetAlliedPlayer(Player.Index);
            if (XDebug.Verify(player != null && player.Hand != null))
            {
                Hand hand = player.Hand as Hand;
                if(hand != null)
                {
                    hand.SetMinimized(!minimized);
                }
            }
        }

        public void SetMinimized(bool value)
        {
            // Re-enabling first makes sure the relayout and hide coroutine can run.
            gameObject.SetActive(true);    // coroutines cannot be started on an inactive object
            minimized = value;
            if (XDebug.Verify(touchableGraphic != null))
            {
                touchableGraphic.raycastTarget = !minimized;
            }
            if (Player.PartnerHandLabel != null)
            {
                if (Player.Index != SceneSingleton<GameController>.Instance.FrontPlayerIdx)
                {
                    Player.PartnerHandLabel.UpdateMinimized(minimized);
                }
            }

            AdjustCardPositions(false);
            if (value)
            {
                // The object is hidden only after the cards have animated into the minimised rect.
                MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref MinimizeHideCoroutine, onHideOnMinimized());
            }
        }

        private IEnumerator onHideOnMinimized()
        {
            yield return new WaitForSeconds(GlobalSingleton<GameDatabase>.Instance.uiData.HandAdjustTime);
            // Re-checks after the wait, so un-minimising during the animation keeps the hand
            // visible.
            if (minimized && isActiveAndEnabled)
            {
                gameObject.SetActive(false);
            }

            MinimizeHideCoroutine = null;
        }
    }
}
