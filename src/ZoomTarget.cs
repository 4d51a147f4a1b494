/*
 * Acts as a card container with two display slots for zoomed cards: the main slot at index 0 on
 * this object and the alt slot at index 1 under AltZoomTarget. Cards enter and leave through
 * AddVisual and RemoveVisual, which set the slot properties and reparent the card, while SetMain
 * and SetAlt go through each card's SetVisualContainer. Logical membership, selection and
 * navigation do nothing here. A click swaps the two cards when both are zoomed, Unzoom empties
 * both slots, and the gallery callbacks registered in Start toggle clicking and call ShowCard on
 * the alt card.
 */
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg
{
    public class ZoomTarget : MonoBehaviour, IPointerClickHandler, ICardContainer
    {
        /// <summary>
        /// Slot indices passed to SetVisualContainer and returned by VisualIndex.
        /// </summary>
        const int MainZoomIndex = 0;
        const int AltZoomIndex = 1;

        public GameObject modalSelectionCanvas;
        public Transform AltZoomTarget;
        public Transform PathTarget;

        public BaseCard MainZoom { get; set; }
        public BaseCard AltZoom { get; set; }

        public Transform PlaceholderParent { get { return transform; } }

        Transform ICardContainer.transform { get { return transform; } }

        /// <summary>
        /// Callbacks are registered only when a GalleryController exists at Start; without one, the
        /// gallery handlers never run.
        /// </summary>
        public void Start()
        {
            if (XDebug.Verify(GalleryController.IsInstantiated))
            {
                GalleryController.Instance.OnEnabledCallback = OnGalleryEnabled;
                GalleryController.Instance.OnDisabledCallback = OnGalleryDisabled;
            }
        }

        public void AddLogical(BaseCard card)
        {
        }

        public void RemoveLogical(BaseCard card)
        {
        }

        /// <summary>
        /// Index 0 fills the main slot; any other index fills the alt slot.
        /// </summary>
        public void AddVisual(BaseCard card, int index)
        {
            if (index == MainZoomIndex)
            {
                MainZoom = card;
                card.transform.SetParent(transform);
            }
            else
            {
                AltZoom = card;
                card.transform.SetParent(AltZoomTarget);
            }
        }

        /// <summary>
        /// Clears whichever slot holds the card, or both slots if it is in both, and unparents the
        /// card unless it is already destroyed.
        /// </summary>
        public void RemoveVisual(BaseCard card)
        {
            if (MainZoom == card)
                MainZoom = null;
            if (AltZoom == card)
                AltZoom = null;
            if (!card.IsDestroyed)
            {
                card.transform.SetParent(null);
            }
        }

        public void Select(BaseCard card, SelectionController selector)
        {
            // Override select to do nothing
        }

        public void Unselect(BaseCard card, SelectionController selector)
        {
            // Override unselect to do nothing
        }

        public bool SelectNext(int dir)
        {
            return false;
        }

        /// <summary>
        /// Cards are never logically held here, so this always returns -1.
        /// </summary>
        public int LogicalIndex(BaseCard card)
        {
            return -1;
        }

        /// <summary>
        /// Returns the slot index, or -1 for a card that is in neither slot.
        /// </summary>
        public int VisualIndex(BaseCard card)
        {
            if (MainZoom == card)
                return MainZoomIndex;
            if (AltZoom == card)
                return AltZoomIndex;
            return -1;
        }

        /// <summary>
        /// Only the main card gets the main position; any other card, even one not held here, gets
        /// the alt position.
        /// </summary>
        public void GetCardPosition(BaseCard card, out Vector3 pos, out Quaternion rot, out Vector3 sca)
        {
            if (MainZoom == card)
            {
                GetMainCardPosition(out pos, out rot, out sca);
            }
            else
            {
                GetAltCardPosition(out pos, out rot, out sca);
            }
        }

        public void GetCardPosition(Placeholder placeholder, out Vector3 pos, out Quaternion rot, out Vector3 sca)
        {
            GetCardPosition(placeholder.card, out pos, out rot, out sca);
        }

        public void Unzoom(BaseCard card)
        {
            XDebug.LogError("Unzoom() not implemented for ZoomTarget");
        }

        /// <summary>
        /// Path and Power cards go to PathTarget when it is assigned. Every other case, including
        /// an empty main slot, uses this object's transform.
        /// </summary>
        public void GetMainCardPosition(out Vector3 pos, out Quaternion rot, out Vector3 sca)
        {
            if (MainZoom != null)
            {
                if ((MainZoom.CardType == CardType.Path || MainZoom.CardType == CardType.Power) && PathTarget != null)
                {
                    getCardPosition(PathTarget, out pos, out rot, out sca);
                    return;
                }
            }
            getCardPosition(transform, out pos, out rot, out sca);
        }

        public void GetAltCardPosition(out Vector3 pos, out Quaternion rot, out Vector3 sca)
        {
            getCardPosition(AltZoomTarget, out pos, out rot, out sca);
        }

        /// <summary>
        /// Scale is always 1 on every axis, whatever the target's own scale.
        /// </summary>
        public void getCardPosition(Transform target, out Vector3 pos, out Quaternion rot, out Vector3 sca)
        {
            pos = target.position;
            rot = target.rotation;
            sca = new Vector3(1f, 1f, 1f);
        }

        /// <summary>
        /// SetMain assigns no slot itself; within this class, MainZoom and AltZoom are written only
        /// in AddVisual and RemoveVisual. The current main card is detached before the new card is
        /// attached, and a null card just empties the slot.
        /// </summary>
        public void SetMain(BaseCard card)
        {
            if (MainZoom != null)
                MainZoom.SetVisualContainer(null, MainZoomIndex);
            if (card != null)
                card.SetVisualContainer(this, MainZoomIndex);
        }

        /// <summary>
        /// Follows the same detach-then-attach order as SetMain, applied to the alt slot.
        /// </summary>
        public void SetAlt(BaseCard card)
        {
            if (AltZoom != null)
                AltZoom.SetVisualContainer(null, 0);
            if (card != null)
                card.SetVisualContainer(this, AltZoomIndex);
        }

        /// <summary>
        /// True only when a selection canvas is assigned and active; EnableClick toggles that same
        /// canvas.
        /// </summary>
        public bool ClickEnabled
        {
            get { return modalSelectionCanvas != null && modalSelectionCanvas.gameObject.activeSelf; }
        }

        public void EnableClick(bool active)
        {
            if (modalSelectionCanvas != null)
            {
                modalSelectionCanvas.gameObject.SetActive(active);
            }
        }

        /// <summary>
        /// Does nothing without a running game or a front player selection. The swap happens only
        /// when the main card reports Zoomed and the alt card reports AltZoomed. Both slots are
        /// emptied before they are refilled crosswise, each card is told its new role, and the new
        /// main card is then selected.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            if (!GameController.IsInstantiated || SelectionController.FrontPlayer == null)
                return;
            if (MainZoom != null && MainZoom.Zoomed && AltZoom != null && AltZoom.AltZoomed)
            {
                if (!XDebug.Verify(MainZoom != null && AltZoom != null))
                    return;
                var altTmp = MainZoom;
                var mainTmp = AltZoom;
                SetMain(null);
                SetAlt(null);
                SetMain(mainTmp);
                SetAlt(altTmp);

                mainTmp.SwapToMainZoom();
                altTmp.SwapToAltZoom();

                SelectionController.FrontPlayer.Select(mainTmp, true);
            }
        }

        /// <summary>
        /// Turns off clicking on the zoom target held by GameController.
        /// </summary>
        public void OnUnzoom(BaseCard card)
        {
            GameController.ZoomTarget.EnableClick(false);
        }

        /// <summary>
        /// Each card is taken out of its slot before its own unzoom call runs; the zoom hint is
        /// then disabled if a game is running.
        /// </summary>
        public void Unzoom()
        {
            if (MainZoom != null)
            {
                var card = MainZoom;
                SetMain(null);
                card.MainUnzoom();
            }
            if (AltZoom != null)
            {
                var card = AltZoom;
                SetAlt(null);
                card.AltUnzoom();
            }
            if (GameController.IsInstantiated)
            {
                var zoomHint = GameController.Instance.Hints.GetHintControl<ZoomHint>();
                if (zoomHint != null)
                    zoomHint.Disable();
            }
        }

        /// <summary>
        /// While the gallery is open, clicks are off and the alt card gets ShowCard with 0.
        /// </summary>
        void OnGalleryEnabled()
        {
            EnableClick(false);
            if (AltZoom != null && XDebug.Verify(AltZoom.gameObject != null))
            {
                AltZoom.ShowCard(0.0f, true);
            }
        }

        /// <summary>
        /// Clicks come back only when both slots are filled, since a swap needs two cards; the alt
        /// card gets ShowCard with 1.
        /// </summary>
        void OnGalleryDisabled()
        {
            if (MainZoom != null && AltZoom != null)
            {
                EnableClick(true);
            }
            if (AltZoom != null && XDebug.Verify(AltZoom.gameObject != null))
            {
                AltZoom.ShowCard(1.0f, true);
            }
        }
    }
}
