/*
 * Drives a UI panel that first appears centered with a title, name, button label and background
 * art, then docks itself after a delay. Show fills the widgets through update, shows the base
 * panel and, while State is Center, schedules a delayed Dock. Dock keeps at most one pending timer
 * in waitingToDockCoroutine. It reschedules instead of docking while preventDock is set, which
 * pointer hover and the go button raise. Docking reparents the panel under DockTarget and marks it
 * Docking, and OnMoveEnd later marks it Docked.
 */
using BrisaTec;
using BrisaTec.Net;
using BrisaTec.Util;
using Moona;
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class QuickLaunchPanel : XPanel, IPointerEnterHandler, IPointerExitHandler
    {
        public enum EState
        {
            Center,
            Docking,
            Docked,
        }

        public EState State { get; private set; }
        public bool IsCentered { get { return State == EState.Center; } }

        public float DockTime = 20.0f;
        public float MoveTime = 0.45f;
        public RawImage Background;
        public Text TitleLabel;
        public Text NameLabel;
        public ProxyButton GoButton;
        public float BackgroundAspectRatio = 1.8461539f;
        public RectTransform InTarget;
        public QuickDock DockTarget;

        private Action onGoAction;
        private bool preventDock;
        private Coroutine waitingToDockCoroutine;

        protected override void Start()
        {
            State = EState.Center;
            base.Start();
            ProxyButton.VerifySetButtonClickHandler(GoButton, onClickGoButton);
        }

        /// <summary>
        /// Each label changes only when its widget exists and the new key is non-empty, so a null
        /// or empty title or name keeps the old text. The button text is assigned as given, without
        /// Localization.Get. The background changes only if its texture loads. The action replaces
        /// any earlier one.
        /// </summary>
        public void update(string title, string name, string button, GUID background, Action action, bool immediate = false)
        {
            if (XDebug.Verify(TitleLabel != null && !String.IsNullOrEmpty(title)))
            {
                TitleLabel.text = Localization.Get(title);
            }

            if (XDebug.Verify(NameLabel != null && !String.IsNullOrEmpty(name)))
            {
                NameLabel.text = Localization.Get(name);
            }

            GoButton.Text = button;

            if (XDebug.Verify(Background != null && background != GUID.Invalid))
            {
                var tex = CardUtil.LoadTexture(background);
                if (tex != null)
                {
                    Background.texture = tex;
                    Background.uvRect = ArtDatabase.Instance.GetUVRect(background, tex, BackgroundAspectRatio);
                }
            }

            onGoAction = action;
        }

        public void Show(string title, string name, string button, GUID background, Action action, bool immediate = false)
        {
            gameObject.SetActive(true);

            update(title, name, button, background, action);

            base.Show(immediate);

            // Only a centered panel schedules a dock, so showing a Docking or Docked panel again
            // does not schedule another.
            if (State == EState.Center)
            {
                Dock(true);
            }
        }

        public void Refresh(string title, string name, string button, GUID background, Action action)
        {
            if (!IsActive())
            {
                return;
            }
            update(title, name, button, background, action);
        }


        public override void Hide(bool immediate = false)
        {
            base.Hide(immediate);
        }

        public void Dock(bool delayed)
        {
            // While preventDock is set, each call just pushes the dock out by another DockTime, so
            // a hovered panel stays centered until a timer fires after the pointer leaves.
            // Stopping the old coroutine first keeps one timer pending.
            if (preventDock || delayed)
            {
                MonoBehaviourUtil.SafeStopCoroutine(this, ref waitingToDockCoroutine);
                waitingToDockCoroutine = MonoBehaviourUtil.DoAfterDelay(this, DockTime, () => Dock(false));
                return;
            }

            if (XDebug.Verify(InTarget != null && DockTarget != null))
            {
                MonoBehaviourUtil.SafeStopCoroutine(this, ref waitingToDockCoroutine);

                State = EState.Docking;

                transform.SetParent(DockTarget.transform);

                AudioData.Instance.UiNextMissionMove?.Play2D();
            }
        }

        public override void OnMoveEnd()
        {
            State = EState.Docked;
            base.OnMoveEnd();
        }

        void onClickGoButton()
        {
            if (onGoAction != null)
            {
                // Raising preventDock before running the action stops a pending timer from docking
                // the panel, and OnPointerExit clears it again.
                preventDock = true;
                onGoAction();
            }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            preventDock = true;
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            preventDock = false;
        }
    }
}
