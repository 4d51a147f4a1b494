/*
 * A store tile that only serves as a header: Initialize stores the panel and display data, and the
 * lifecycle, zoom and qualification callbacks do nothing.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class StoreHeader : MonoBehaviour, IStoreTile
    {
        public RectTransform animRoot;

        public bool IsActiveSelf => gameObject.activeSelf;

        public void SetActive(bool active)
        {
            gameObject.SetActive(active);
        }

        public StorePanel StorePanel { get; private set; }

        public StoreDisplayData StoreDisplayData { get; private set; }

        public MonoBehaviour MonoBehaviour => this;

        /// <summary>
        /// Not zoomable, matching the empty Zoom and Unzoom bodies.
        /// </summary>
        public bool IsZoomable => false;

        public RectTransform AnimRoot => animRoot;

        public Vector2 ZoomOffset => Vector2.zero;

        public bool IsQualifiedToShow => true;

        public void Initialize(StorePanel storePanel, StoreDisplayData storeDisplayData)
        {
            this.StorePanel = storePanel;
            this.StoreDisplayData = storeDisplayData;
        }

        public void OnStoreOpening()
        {
        }

        public void OnStoreOpened()
        {
        }

        public void OnStoreClosing()
        {
        }

        public void OnStoreClosed()
        {
        }

        /// <summary>
        /// Unlike RedemptionCodeTile, which deactivates itself here, this tile ignores the call,
        /// and its IsQualifiedToShow is always true.
        /// </summary>
        public void OnNotQualifiedToShow()
        {
        }

        public void Zoom()
        {
            // No zoom to do on this type of tile
        }

        public void Unzoom()
        {
            // No unzoom to do on this type of tile
        }
    }
}
