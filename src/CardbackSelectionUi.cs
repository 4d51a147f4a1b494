/*
 * Lets the player browse and pick either the background or the trim part of a deck cardback, with
 * a large preview, a caption and a favorite toggle. Show records which part is being chosen and
 * rebuilds the scroll view: a blank entry first, then unlocked cardbacks, then locked ones. A
 * selection in the scroll view runs onSelect, which adopts the focused entry as the current
 * cardback only when it is unlocked, refreshes the preview and favorite toggle, and always
 * rewrites the caption. The favorite toggle sends a SetOptionMessage and re-reads the favorite
 * state when the matching reply arrives. Init must run before the scroll view is used; Awake and
 * Show both call it, and it only acts once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class CardbackSelectionUi : MonoBehaviour
    {
        public CardbackScrollView ScrollView;
        public CardbackSlug CardbackSlugPrefab;
        public CardbackSlug PreviewSlug;
        public LerpToggleCanvasGroup FavoriteCanvasToggle;
        public XToggle FavoriteToggle;
        public Text FavoriteText;
        public Text CardbackCaption;

        /// <summary>
        /// The cardback being edited. SetSelectedCardback seeds it and onSelect replaces it with
        /// each unlocked entry the player lands on; slugs are built from it, so picking a trim
        /// keeps the chosen background.
        /// </summary>
        private DeckCardback currentCardback;
        /// <summary>
        /// Which part the list edits, Background or Trim. It decides which field each slug
        /// overrides, which favorite option is sent and which caption key is used.
        /// </summary>
        private CardbackType currentCardbackType;
        /// <summary>
        /// Handed to ScrollView.Init. initSlugs searches this list for the entry matching
        /// currentCardback, so the index it finds depends on what the scroll view has put in it.
        /// </summary>
        private List<CardbackSlug> cardbackSlugs = new List<CardbackSlug>();
        private bool initialized = false;

        // lifecycle ---------------------------------------
        private void Awake()
        {
            Init();
        }

        // init --------------------------------------------
        public void Init()
        {
            // This guard makes the setup and the OnSelect subscription happen once, even though
            // both Awake and Show call Init. A second subscription would run onSelect twice per
            // selection.
            if (!this.initialized)
            {
                this.initialized = true;
                if (XDebug.Verify(ScrollView != null))
                {
                    ScrollView.AutoSelectOnScroll = true;
                    ScrollView.Init(cardbackSlugs);
                    ScrollView.OnSelect += onSelect;
                }

                if (XDebug.Verify(FavoriteCanvasToggle != null) )
                {
                    FavoriteCanvasToggle.SetGameObjectActive(true);
                    FavoriteCanvasToggle.SnapTo(0f);
                }
            }
        }

        // deck selection interface ------------------------
        public void SetSelectedCardback(DeckCardback cardback)
        {
            // This only sets the field and the preview and does not rebuild the list. Call it
            // before Show if the list should scroll to this cardback.
            currentCardback = cardback;

            if (XDebug.Verify(PreviewSlug != null))
            {
                PreviewSlug.SetCardback(currentCardback);
            }
        }

        public void Update()
        {
        }

        public DeckCardback SelectedCardback
        {
            get { return currentCardback; }
        }

        public void Show(CardbackType selectionType)
        {
            // Init comes first because initSlugs needs the scroll view set up. The type must be
            // stored before initSlugs because it decides which field the slugs vary.
            Init();
            currentCardbackType = selectionType;
            initSlugs();
            gameObject.SetActive(true);
        }

        public void Hide()
        {
            gameObject.SetActive(false);

            // The slugs are cleared and the favorite panel is switched off, so the next Show
            // starts from an empty list.
            this.ScrollView.Clear();
            if (XDebug.Verify(FavoriteCanvasToggle != null))
                this.FavoriteCanvasToggle.IsOn = false;
        }

        private void SelectCardbackType(CardbackType type)
        {
            currentCardbackType = type;
            initSlugs();
        }

        private void addCardbackSlugToScrollView(GUID guid, bool unlocked)
        {
            // Before it goes to the new slug, only the active part of cb is set to guid, so a trim
            // entry is drawn over the currently chosen background. With unlocked false, the slug
            // shows its lock.
            CardbackSlug slug = ScrollView.AddSlug(CardbackSlugPrefab);
            if (XDebug.Verify(slug != null))
            {
                DeckCardback cb = currentCardback;
                switch (currentCardbackType)
                {
                    case CardbackType.Background:
                        cb.CardbackBackground = guid;
                        break;
                    case CardbackType.Trim:
                        cb.CardbackTrim = guid;
                        break;
                }

                slug.Init(cb, unlocked);
            }
        }

        private void updateFavoriteButtonState()
        {
            // isFavorite compares only the active part with the stored favorite and ignores the
            // other part.
            bool isFavorite =
                (currentCardbackType == CardbackType.Background && currentCardback.CardbackBackground == ClientController.Instance.FavoriteCardback.CardbackBackground) ||
                (currentCardbackType == CardbackType.Trim && currentCardback.CardbackTrim == ClientController.Instance.FavoriteCardback.CardbackTrim);

            // hasFavorite is false only when the entry already matches the favorite and that part
            // is GUID.Invalid. Example: on the Background list, with the blank entry selected and
            // no favorite background, both sides are Invalid. That gives isFavorite true and
            // hasFavorite false, so the favorite panel is turned off.
            bool hasFavorite = !isFavorite ||
                (currentCardbackType == CardbackType.Background && currentCardback.CardbackBackground != GUID.Invalid) ||
                (currentCardbackType == CardbackType.Trim && currentCardback.CardbackTrim != GUID.Invalid);

            if (XDebug.Verify(FavoriteCanvasToggle != null))
            {
                FavoriteCanvasToggle.SetGameObjectActive(true);
                FavoriteCanvasToggle.IsOn = hasFavorite;
            }

            if (hasFavorite)
            {
                if (XDebug.Verify(FavoriteToggle != null))
                {
                    // The listener is detached while isOn is set, so showing the stored state
                    // cannot run onCardbackFavoriteToggle and send another request.
                    FavoriteToggle.onValueChanged.RemoveListener(onCardbackFavoriteToggle);
                    FavoriteToggle.isOn = isFavorite;
                    FavoriteToggle.onValueChanged.AddListener(onCardbackFavoriteToggle);
                }
            }

            if (currentCardbackType == CardbackType.Background)
            {
                UITextUtility.VerifySetText(FavoriteText, Localization.Get("FavoriteCardbackMaterial"));
            }
            else if (currentCardbackType == CardbackType.Trim)
            {
                UITextUtility.VerifySetText(FavoriteText, Localization.Get("FavoriteCardbackTrim"));
            }
        }

        // internal ---------------------------------------
        private void onCardbackFavoriteToggle(bool value)
        {
            // The toggle stays disabled until a reply reaches the handler below, which blocks a
            // second request while one is pending.
            FavoriteToggle.interactable = false;

            // The token from registering travels in the SetOptionMessage, pairing the request with
            // this handler. A reply for either favorite option recomputes the toggle from
            // ClientController.Instance.FavoriteCardback.
            ulong token =
                ClientController.Instance.RegisterMessageHandler(this, delegate (NetMessage umsg, ResponseTable.CallbackContext tok)
                {
                    FavoriteToggle.interactable = true;
                    SetOptionMessage msg = umsg as SetOptionMessage;
                    if (XDebug.Verify(msg != null))
                    {
                        if (XDebug.Verify(!String.IsNullOrEmpty(msg.Option)))
                        {
                            if (XDebug.Verify(
                            string.Compare(msg.Option, "favcardbackmaterial") == 0 ||
                            string.Compare(msg.Option, "favcardbacktrim") == 0))
                            {
                                updateFavoriteButtonState();
                            }
                        }
                    }
                });

            if (!ClientController.Instance.IsStandAlone)
            {
                switch (currentCardbackType)
                {
                    case CardbackType.Background:
                        // Turning the toggle on stores the current part's GUID and turning it off
                        // stores GUID.Invalid, the same value the blank entry uses. The GUID is
                        // sent as its value cast to long.
                        GUID cb = value ? currentCardback.CardbackBackground : GUID.Invalid;
                        ClientController.Instance.Send(new SetOptionMessage(token, "favcardbackmaterial", (long)cb.value));
                        break;
                    case CardbackType.Trim:
                        GUID ct = value ? currentCardback.CardbackTrim : GUID.Invalid;
                        ClientController.Instance.Send(new SetOptionMessage(token, "favcardbacktrim", (long)ct.value));
                        break;
                }
            }
        }

        /// <summary>
        /// Returns the GUIDs of the given type that the player may pick. With IsMob set it returns
        /// every one; otherwise it returns those in PlayerData.UnlockedCardbacks. A partner also
        /// gets the partner background or trim appended once, if it is set and not already listed.
        /// </summary>
        public static List<GUID> GetVisibleUnlockedCardbacks(CardbackType type)
        {
            // return list of all cardbacks which are valid for this user
            List<GUID> list = new List<GUID>();
            CardbackDatabase cardbacks = MTSingleton<WorldDatabase>.Instance.GetCardbacks();
            foreach (CardbackData data in cardbacks)
            {
                if (data.Type == type)
                {
                    if (ClientController.Instance.IsMob || ClientController.Instance.PlayerData.UnlockedCardbacks.Contains(data.Guid))
                    {
                        list.Add(data.Guid);
                    }
                }
            }

            if (ClientController.Instance.IsPartner)
            {
                if (type == CardbackType.Background)
                {
                    if (cardbacks.PartnerCardback != GUID.Invalid && !list.Contains(cardbacks.PartnerCardback))
                        list.Add(cardbacks.PartnerCardback);
                }

                if (type == CardbackType.Trim)
                {
                    if (cardbacks.PartnerCardtrim != GUID.Invalid && !list.Contains(cardbacks.PartnerCardtrim))
                        list.Add(cardbacks.PartnerCardtrim);
                }
            }

            return list;
        }

        /// <summary>
        /// Returns the cardbacks to show with a lock. With IsMob set it returns every cardback of
        /// the type, the same set as the unlocked list, and initSlugs drops them as duplicates.
        /// Otherwise it returns the cardbacks that are neither hidden nor unlocked.
        /// </summary>
        public static List<GUID> GetVisibleLockedCardbacks(CardbackType type)
        {
            List<GUID> list = new List<GUID>();
            CardbackDatabase cardbacks = MTSingleton<WorldDatabase>.Instance.GetCardbacks();
            foreach (CardbackData data in cardbacks)
            {
                if (data.Type == type)
                {
                    // do not display hidden cardbacks
                    if (ClientController.Instance.IsMob
                        || (!data.Hidden && !ClientController.Instance.PlayerData.UnlockedCardbacks.Contains(data.Guid))
                        )
                    {
                        list.Add(data.Guid);
                    }
                }
            }

            return list;
        }

        private void initSlugs(bool scrollToCurrent = true)
        {
            ScrollView.Clear();

            // Unlocked GUIDs are added before locked ones, and this set skips any GUID already
            // added. A GUID that appears in both lists therefore shows once, unlocked.
            HashSet<GUID> visibleGuids = new HashSet<GUID>();

            // add blank cardback back in
            CardbackSlug blank = ScrollView.AddSlug(CardbackSlugPrefab);
            if( XDebug.Verify(blank != null))
            {
                DeckCardback cb = currentCardback;
                switch (currentCardbackType)
                {
                    case CardbackType.Background:
                        cb.CardbackBackground = GUID.Invalid;
                        break;
                    case CardbackType.Trim:
                        cb.CardbackTrim = GUID.Invalid;
                        break;
                }

                blank.Init(cb, true);
            }

            {
                var slugs = GetVisibleUnlockedCardbacks(currentCardbackType);
                foreach (GUID guid in slugs)
                {
                    if (!visibleGuids.Contains(guid))
                    {
                        visibleGuids.Add(guid);
                        addCardbackSlugToScrollView(guid, true);
                    }
                }
            }

            {
                var slugs = GetVisibleLockedCardbacks(currentCardbackType);
                foreach (GUID guid in slugs)
                {
                    if (!visibleGuids.Contains(guid))
                    {
                        visibleGuids.Add(guid);
                        addCardbackSlugToScrollView(guid, false);
                    }
                }
            }

            // Finds the entry equal to currentCardback, comparing through Equals. The result is -1
            // when nothing matches, for example when the current trim is neither visible nor
            // blank, and then no snap happens.
            var selectedIndex = cardbackSlugs.FindIndex((CardbackSlug entry) =>
            {
                return entry.Cardback.Equals(currentCardback);
            });

            ScrollView.Show(true);

            if (scrollToCurrent && selectedIndex >= 0)
                ScrollView.SnapTo(selectedIndex);
        }

        private void onSelect()
        {
            // A null CurrentSlug, as on an empty list, is ignored.
            CardbackSlug slug = ScrollView.CurrentSlug;
            if (slug != null)
            {
                // Locked entries can be browsed but not chosen. currentCardback, the favorite
                // toggle and the preview keep the last unlocked choice, while the caption still
                // names the locked entry.
                if (!slug.IsLocked)
                {
                    currentCardback = slug.Cardback;

                    // update the favorite button
                    updateFavoriteButtonState();

                    if (XDebug.Verify(PreviewSlug != null))
                    {
                        // update the preview
                        PreviewSlug.SetCardback(slug.Cardback);
                    }
                }

                // set caption
                setCaption(slug.Cardback);
            }
        }

        private void setCaption(DeckCardback cardback)
        {
            if (XDebug.Verify(CardbackCaption != null))
            {
                bool trim = currentCardbackType == CardbackType.Trim;
                // Only the active part is captioned; the other part of the cardback plays no role
                // here.
                GUID id = trim ? cardback.CardbackTrim : cardback.CardbackBackground;


                var cardbackData = null as CardbackData;
                if (id != GUID.Invalid)
                {
                    MTSingleton<WorldDatabase>.Instance.TryGetCardback(id, out cardbackData);
                }

                // GUID.Invalid (the blank entry) and an id the database does not know both fall
                // back to the default name, formatted with the key for the active part.
                if (cardbackData == null)
                {
                    var defName = Localization.Get("DefaultCardback");
                    var text = Localization.GetFormatted((trim) ? "CardTrim" : "CardMaterial", defName);
                    CardbackCaption.text = text;
                    return;
                }

                string cbName = Localization.Get(cardbackData.Name);
                string name = Localization.GetFormatted((trim) ? "CardTrim" : "CardMaterial", cbName);

                // This locked rule matches the lists above: never locked for IsMob, otherwise
                // locked whenever the id is missing from UnlockedCardbacks.
                bool locked = !ClientController.Instance.IsMob
                    && !ClientController.Instance.PlayerData.UnlockedCardbacks.Contains(id);

                int rewardIndex = -1;
                if (locked)
                    rewardIndex = MTSingleton<WorldDatabase>.Instance.FindPlayerMaatReward(Rewards.Type.Cardback, id);

                // A locked cardback with a reward index of 0 or more gets that index added to its
                // caption. A negative index, whether because no reward was found or because the
                // cardback is unlocked, shows the name alone.
                if (rewardIndex >= 0)
                    CardbackCaption.text = Localization.GetFormatted("CardbackSelectionCaption", name, rewardIndex);
                else
                    CardbackCaption.text = name;
            }
        }
    }
}
