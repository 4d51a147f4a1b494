/*
 * Represents one cardback entry in the selection scroll view: the DeckCardback it draws, the
 * renderer it draws on, and a lock overlay shown while IsLocked is true. Init sets all three, and
 * SetCardback redraws without touching the lock.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg
{
    public class CardbackSlug : MonoBehaviour, ISlug 
    {
        public DeckCardback Cardback;
        public Renderer Art;
        public GameObject Lock;
        public bool IsLocked;

        public GameObject GameObject { get { return gameObject; } }

        public Transform Transform { get { return transform; } }

        private SlugState _State = SlugState.Normal;
        public SlugState State
        {
            get { return _State; }
            set {
                _State = value;
                onUpdateState();
            }
        }

        private bool _Selected = false;
        public Boolean Selected
        {
            get { return _Selected; }
            set
            {
                _Selected = value;
                onUpdateState();
            }
        }

        private bool _Invalid = false;
        public Boolean Invalid
        {
            get { return _Invalid; }
            set
            {
                _Invalid = value;
                onUpdateState();
            }
        }

        private void onUpdateState()
        {
        }

        /// <summary>
        /// Applies IsLocked to the lock overlay, matching whatever the inspector or an earlier Init
        /// set.
        /// </summary>
        public void Start()
        {
            if( Lock != null )
            {
                Lock.SetActive(IsLocked);
            }
        }

        /// <summary>
        /// When no Art is assigned it falls back to a Renderer on the same object. IsLocked is the
        /// inverse of unlocked.
        /// </summary>
        public void Init(DeckCardback cardback, bool unlocked)
        {
            Cardback = cardback;
            IsLocked = !unlocked;
            if (Art == null)
                Art = GetComponent<Renderer>();

            CardUtil.SetupCardback(cardback, Art);

            if( XDebug.Verify(Lock != null ) )
            {
                Lock.SetActive(IsLocked);
            }
        }

        /// <summary>
        /// Unlike Init, this leaves IsLocked and the lock overlay unchanged and draws with Art as
        /// already set. CardbackSelectionUi calls it on its preview slug.
        /// </summary>
        public void SetCardback(DeckCardback cardback)
        {
            Cardback = cardback;
            CardUtil.SetupCardback(cardback, Art);
        }

        public void OnPointerClick(PointerEventData eventData)
        {
        }
    }
}
