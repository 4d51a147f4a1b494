/*
 * Displays one social relation entry in a community list and forwards Unity pointer events to
 * delegates that can be assigned from outside. SetData stores the account id and shows the name,
 * then wires the click delegate. A context-button click on the background then passes the account,
 * the background's RectTransform and the event to the community panel's player handler. Each of
 * the five pointer interface methods calls its matching delegate only when that delegate is set.
 */
using BrisaTec.Util;
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Holds a tab index and a scroll position, both fixed by the constructor.
    /// </summary>
    public class CommunityPanelParams
    {
        public int Tab;
        public float ScrollPos;

        public CommunityPanelParams(int tab, float scrollPos)
        {
            Tab = tab;
            ScrollPos = scrollPos;
        }
    }

    public class CommunityRelationEntry : XPanel,
        IPointerClickHandler,
        IPointerEnterHandler,
        IPointerExitHandler,
        IPointerDownHandler, 
        IPointerUpHandler
    {
        public Image Background;
        public Text Name;
        public Color NormalColor;
        public Color HighlightColor;

        /// <summary>
        /// Set by SetData and later passed to the community panel when the entry is
        /// context-clicked.
        /// </summary>
        public DBID AccountId { get; set; }

        public Action<PointerEventData> onPointerEnter { get; set; }
        public Action<PointerEventData> onPointerExit { get; set; }
        public Action<PointerEventData> onPointerDown { get; set; }
        public Action<PointerEventData> onPointerUp { get; set; }
        public Action<PointerEventData> onPointerClick { get; set; }

        public void SetData(ClientSocialRelation data)
        {
            AccountId = data.AccountId;
            // A null relation name is shown as an empty string. If the label is missing, the text
            // is skipped and the click wiring still runs.
            if (XDebug.Verify(Name != null))
                Name.text = null != data.Name ? data.Name : "";

            // The click delegate is assigned rather than added to, so calling SetData again
            // replaces the handler instead of stacking a second one.
            setContextMenu();
        }

        /// <summary>
        /// Changes only the name label's color and does nothing when the label is missing.
        /// </summary>
        protected void setTextColor(Color color)
        {
            if (XDebug.Verify(Name != null))
                Name.color = color;
        }

        protected void setContextMenu()
        {
            if (XDebug.Verify(Background != null))
            {
                // Enabling raycastTarget makes the background receive pointer events, which the
                // click handler depends on.
                Background.raycastTarget = true;
                // The lambda looks up the RectTransform each time a click arrives instead of
                // caching it.
                onPointerClick = (data) => onClick(Background.GetComponent<RectTransform>(), data);
            }
        }

        private void onClick(RectTransform clickedTransform, PointerEventData data)
        {
            // Clicks with any other button do nothing. Because of short-circuiting, CommunityPanel
            // is checked only when the MainMenu2 scene singleton exists.
            if (InputNormalizer.IsContextButtonClicked(data))
                if (SceneSingleton<MainMenu2>.IsInstantiated && XDebug.Verify(CommunityPanel.IsInstantiated))
                    CommunityPanel.Instance.OnClickPlayer(AccountId, clickedTransform, data);
        }

        public void OnPointerEnter(PointerEventData eventData) { if (onPointerEnter != null) onPointerEnter(eventData); }
        public void OnPointerExit(PointerEventData eventData) { if (onPointerExit != null) onPointerExit(eventData); }
        public void OnPointerDown(PointerEventData eventData) { if (onPointerDown != null) onPointerDown(eventData); }
        public void OnPointerUp(PointerEventData eventData) { if (onPointerUp != null) onPointerUp(eventData); }
        public void OnPointerClick(PointerEventData eventData) { if (onPointerClick != null) onPointerClick(eventData); }
    }
}
