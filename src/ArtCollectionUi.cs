/*
 * Shows the player's card art as a scrollable grid of slugs, with locked art marked hidden and a
 * revealed/total count. Start fetches the collection, keeps one card per distinct square art id,
 * sorts the cards by localized name and builds the grid through refreshSlugs. Resolution and
 * layout changes only set slugsDirty, and Update rebuilds the grid on the next frame. Scrolling
 * turns rows on or off by whether they overlap the viewport. Moving to the next or previous slug
 * in the gallery closes the open view first and opens the target only after the close finishes.
 */
using BrisaTec.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg {
  public class ArtCollectionUi : BaseScrollView,
      IResolutionChangeHandler {

    /// <summary>
    /// Square art ids whose galleryUnlock card is owned or is an unlocked relic; rebuilt on each
    /// collection fetch.
    /// </summary>
    private HashSet<GUID> revealedArt = new HashSet <GUID>();
    /// <summary>
    /// One entry per distinct square, in localized-name order; slugs are created in this same
    /// order, so slug indices follow it.
    /// </summary>
    private List<CardData> cards = new List<CardData >();
    /// <summary>
    /// One layout group per row; on refresh each group's parent "Row" object is destroyed along
    /// with it.
    /// </summary>
    private List<HorizontalLayoutGroup> groups = new List<HorizontalLayoutGroup>();
    private List<ArtCollectionSlug> slugs = new List<ArtCollectionSlug>();

    /// <summary>
    /// Card spacing is the spacing between cards in screen pixels.
    /// </summary>
    /// 
    /// <remarks>
    /// NOTE: this is not a normalized number. When the resolution of the game is changed,
    /// this number will remain the same.
    /// </remarks>
    public float CardSpacing = 10f;

    public ArtCollectionSlug ArtCollectionSlugPrefab;
    public RectTransform FilterBarContainer;
    public RectTransform TopBarOverlay;
    public Text CompletionText;

    /// <summary>
    /// Defers the rebuild to Update, so several change events within one frame cause a single
    /// refreshSlugs.
    /// </summary>
    private bool slugsDirty = false;
    /// <summary>
    /// Starts at zero, so the first Update always sees a change and marks the grid dirty.
    /// </summary>
    private int resolutionWidth;
    private int resolutionHeight;

    public IGalleryCard DefaultGalleryCardPrefab { get; private set; }

    public static void ShowArtCollection()
    {
      GlobalSingleton<CollectionSceneParameters>.Instance.Mode = CollectionSceneParameters.CollectionMode.ArtCollection;
      GlobalSingleton<ClientController>.Instance.LoadScene("CardCollection");
    }

    public override void Awake()
    {
      base.Awake();
      // Set before the mode check, so the property is filled even when this object then
      // deactivates itself.
      DefaultGalleryCardPrefab = new ArtCollectionGalleryCard(ArtCollectionSlugPrefab);
      if (GlobalSingleton<CollectionSceneParameters>.Instance.Mode != CollectionSceneParameters.CollectionMode.ArtCollection)
      {
        gameObject.SetActive(false);
        return;
      }

      if (XDebug.Verify(FilterBarContainer != null))
        MonoBehaviourUtil.SetGameObjectActive(FilterBarContainer, false);
      if (XDebug.Verify(TopBarOverlay != null))
        MonoBehaviourUtil.SetGameObjectActive(TopBarOverlay, false);
      if (XDebug.Verify(CompletionText != null))
        MonoBehaviourUtil.SetGameObjectActive(CompletionText, true);

      InputNormalizer.Normalize(ScrollRect, 5f);
    }

    public void Start()
    {
      TopBar.Init("Title_Gallery", false, NavButtonType.Back, OnBackButtonPressed, EscapeKeyHandler);
      GlobalSingleton <ClientController>.Instance.RetrieveCollection(collection =>
      {
        if (XDebug.Verify(GlobalSingleton<ClientController>.Instance.HasCollection))
        {
          revealedArt = new HashSet<GUID>();
          Dictionary<GUID, CardData> uniqueGalleryCards = new Dictionary<GUID, CardData>();
          // Only cards with both a valid square and a valid galleryUnlock are considered.
          List<CardData> possibleCards = new List<CardData>(MTSingleton<CardDatabase>.Instance.byguid.Values.Where(cardData => filterCardCollection(cardData)));
          foreach (CardData possibleCard in possibleCards)
          {
            if (GlobalSingleton<ClientController>.Instance.Collection.GetCardCount(possibleCard.galleryUnlock) > 0
                || GlobalSingleton<ClientController>.Instance.UnlockedRelics.Contains(possibleCard.galleryUnlock))
            {
              revealedArt.Add(possibleCard.square);
            }
            // The reveal check runs for every card, but TryAdd keeps only the first card seen per
            // square. If cards A and B share square S and only B's unlock is owned, S is still
            // revealed, and its slug uses whichever of A or B was enumerated first.
            uniqueGalleryCards.TryAdd(possibleCard.square, possibleCard);
          }
          cards = new List<CardData>(uniqueGalleryCards.Values);
          cards.Sort(sortCardCollection);
          refreshSlugs();
        }
      });
    }

    private int sortCardCollection(CardData a, CardData b)
    {
      string aName = Localization.Get(a.name);
      string bName = Localization.Get(b.name);
      // Case-sensitive comparison under the localization culture, applied to the translated names
      // rather than the keys.
      return string.Compare(aName, bName, false, Localization.CultureInfo);
    }

    private bool filterCardCollection(CardData cardData)
    {
      if (!cardData.square.IsValid)
        return false;

      if (!cardData.galleryUnlock.IsValid)
        return false;

      return true;
    }

    public void OnBackButtonPressed()
    {
      GlobalSingleton<ClientController>.Instance.LoadLastScene();
    }

    public void EscapeKeyHandler()
    {
      // Escape is ignored while the application is unfocused.
      if (!Application.isFocused)
        return;

      // An open modal consumes escape first, so back navigation only happens when nothing else
      // handles it.
      if (ModalStates.TryEscape())
        return;

      OnBackButtonPressed();
    }

    #region Monobehaviour

    private void detectResolutionChange()  
    {
      if (Screen.width != resolutionWidth || Screen.height != resolutionHeight)
      {
        OnResolutionChange();
        resolutionWidth = Screen.width;
        resolutionHeight = Screen.height;
      }
    }

    public void Update() {
      detectResolutionChange();

      if (slugsDirty)
      {
        refreshSlugs();
        slugsDirty = false;
      }

      // Arrow keys work only while a gallery controller exists and the Gallery modal state is
      // active.
      if (SceneSingleton<GalleryController>.IsInstantiated && ModalStates.Instance.IsActive(ModalState.Gallery))
        handleInput();
    }

    private void handleInput() {
      if (Input.GetKeyDown(KeyCode.LeftArrow))
        selectGalleryInDirection(-1);

      if (Input.GetKeyDown(KeyCode.RightArrow))
        selectGalleryInDirection(1);
    }

    private void scrollToSlug(int slugIndex) {
      if (XDebug.Verify(slugIndex >= 0 && slugIndex < slugs.Count)) {
        int slugsPerRow = SlugsPerRow;
        // With 4 slugs per row, slug 9 is in row 2. With 5 rows this gives 1 - 2/4 = 0.5, and a
        // single row gives 0. The clamp keeps the value just inside the ends of the range.
        int rowForSlugIndex = slugIndex / slugsPerRow;
        float newNormalizedVerticalScroll = groups.Count > 1
            ? 1f - rowForSlugIndex / (groups.Count - 1f)
            : 0f;
        ScrollRect.verticalNormalizedPosition = Mathf.Clamp(newNormalizedVerticalScroll, 0.0001f, 0.9999f);
      }
    }

    private void selectGalleryInDirection(int dir) {
      if (SceneSingleton<GalleryController>.Instance.CurrentCard != null) {
        ArtCollectionGalleryCard artCollectionGalleryCardCast = SceneSingleton<GalleryController>.Instance.CurrentCard as ArtCollectionGalleryCard;
        if (artCollectionGalleryCardCast != null) {
          ArtCollectionSlug artCollectionSlug = artCollectionGalleryCardCast.Card;
          // IndexOf gives -1 for a slug that is not in the list. The index lookup then returns -1
          // and nothing happens.
          int slugIndex = slugs.IndexOf(artCollectionSlug);
          int slugNextIndex = getSelectGalleryInDirectionIndex(dir, slugIndex);
          if (slugNextIndex >= 0) {
            // The handler clears itself before it runs, so it fires only once. The next slug opens
            // only after the current gallery view has finished ending.
            SceneSingleton<GalleryController>.Instance.OnGalleryEndFinished = () => {
              SceneSingleton<GalleryController>.Instance.OnGalleryEndFinished = null;
              finishSelectGalleryInDirection(slugNextIndex);
            };
            SceneSingleton<GalleryController>.Instance.GalleryEnd(true);
          }
        }
      }
    }

    private int getSelectGalleryInDirectionIndex(int dir, int slugIndex) {
      int slugNextIndex = -1;

      if (dir > 0) {
        if (XDebug.Verify(slugIndex >= 0) && slugIndex + 1 < slugs.Count) {
          // Skips hidden slugs and slugs without a valid framing, returning -1 when none remains
          // toward the end.
          slugNextIndex = slugs.FindIndex(slugIndex + 1, slug => slug.Framing.IsValid && !slug.Hidden);
        }
      } else {
        if (XDebug.Verify(slugIndex >= 0) && slugIndex > 0) {
          // FindLastIndex searches backward from the slot just before the current one.
          slugNextIndex = slugs.FindLastIndex(slugIndex - 1, slug => slug.Framing.IsValid && !slug.Hidden);
        }
      }

      return slugNextIndex;
    }

    private void finishSelectGalleryInDirection(int slugIndex) {
      if (XDebug.Verify(slugIndex >= 0 && slugIndex < slugs.Count)) {
        scrollToSlug(slugIndex);
        ArtCollectionSlug slug = slugs[slugIndex];
        SceneSingleton<GalleryController>.Instance.Enable(new ArtCollectionGalleryCard(slug), Localization.Get(slug.Name), true);
      }
    }

    #endregion

    #region IResolutionChangeHandler overrides

    public void OnResolutionChange() {
      slugsDirty = true;
    }

    #endregion

    private void OnRectTransformDimensionsChange()
    {
      if (!slugsDirty)
        slugsDirty = true;
    }

    #region INavigationButtonHandler
    /// <summary>
    /// Locked (hidden) slugs ignore clicks. An open view installs the prev and next callbacks that
    /// arrow navigation also uses.
    /// </summary>
    public void OnPointerClick(ArtCollectionSlug slug) {
        if (!slug.Hidden) {
      SceneSingleton<GalleryController>.Instance.OnGalleryPrev = () => selectGalleryInDirection(-1);
      SceneSingleton<GalleryController>.Instance.OnGalleryNext = () => selectGalleryInDirection(1);
      SceneSingleton<GalleryController>.Instance.Enable(new ArtCollectionGalleryCard(slug), Localization.Get(slug.Name), false);
    }
    }
    #endregion

    #region ScrollView implementation

    private float SlugWidth { 
      get { return (ArtCollectionSlugPrefab.transform as RectTransform).rect.width; } 
    }    
    private float SlugHeight { 
      get {
        var slugTransform = (ArtCollectionSlugPrefab.transform as RectTransform);
        var h = slugTransform.rect.height;
        return h;
      } 
    }

    /// <summary>
    /// For example, with content 1000 wide, slugs 230 wide and spacing 10, floor(1000 / 240) gives
    /// 4 per row. A very narrow content area still yields 1.
    /// </summary>
    private int SlugsPerRow {
      get {
        float slugWidthLocal = SlugWidth;
        // Assumes that slug width == card width
        float gridWidth = Content.rect.width;
        int slugsPerRow = Math.Max(1, Mathf.FloorToInt(gridWidth / (slugWidthLocal + CardSpacing)));
        return slugsPerRow;
      }
    }

    private void refreshSlugs() {
      // The gallery is closed first because the slugs it was built from are about to be destroyed.
      if (SceneSingleton<GalleryController>.Instance.IsActive)
        SceneSingleton<GalleryController>.Instance.GalleryEnd(true);

      // Destroy any groups which already exist, and clear out the slug data.
      foreach (HorizontalLayoutGroup hlg in groups) {
        Transform parent = hlg.transform.parent;
        // Destroying the Row parent also removes the Layout child and every slug instantiated
        // under it.
        MonoBehaviourUtil.SafeDestroyGameObject(ref parent);
      }
      groups.Clear();
      slugs.Clear();

      int cardsRevealed = 0;
      int cardsTotal = 0;

      // The row height is tied to card height
      float rowHeight = SlugHeight;
      // We'll use a Horizontal Layout Group to help position
      int slugsPerRow = SlugsPerRow;

      // We need to create a layout group (HLG) for each row.

      int i = 0;

      // Each outer pass creates one row, and only the inner loop advances cardIndex, taking at
      // most slugsPerRow cards. Ten cards at 4 per row give rows of 4, 4 and 2. With no cards, no
      // rows are built and the text reads 0/0.
      for (int cardIndex = 0; cardIndex < cards.Count; i++) {
        GameObject groupObject = new GameObject("Row", new Type[] { typeof(RectTransform) });
        groupObject.transform.SetParent(Content, false);
        (groupObject.GetComponent<RectTransform>()).SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, rowHeight);

        GameObject contentObject = new GameObject("Layout", new Type[] { typeof(RectTransform), typeof(HorizontalLayoutGroup) });
        RectTransform contentTransform = contentObject.GetComponent<RectTransform>();
        contentTransform.anchorMin = Vector2.zero;
        contentTransform.anchorMax = Vector2.one;
        contentTransform.sizeDelta = Vector2.zero;
        contentTransform.SetParent(groupObject.transform, false);

        HorizontalLayoutGroup hlg = contentObject.GetComponent<HorizontalLayoutGroup>();
        hlg.childControlHeight = false;
        hlg.childForceExpandHeight = false;
        hlg.childControlWidth = false;
        hlg.childForceExpandWidth = false;
        hlg.spacing = CardSpacing;
        hlg.childAlignment = TextAnchor.UpperCenter;

        // Rows start inactive. refreshGroupVisibility activates only those that overlap the
        // viewport.
        MonoBehaviourUtil.SetGameObjectActive(hlg, false);

        for (int k = 0; k < slugsPerRow && cardIndex < cards.Count; k++, cardIndex++) {
          ArtCollectionSlug slug = GameObject.Instantiate(ArtCollectionSlugPrefab, hlg.transform);
          CardData card = cards[cardIndex];
          bool isUnlocked = revealedArt.Contains(card.square);
          // A slug is hidden exactly when its square is not in revealedArt.
          slug.Init(this, card.square, !isUnlocked, card.name);
          slugs.Add(slug);
          cardsRevealed += (isUnlocked ? 1 : 0);
          cardsTotal++;
        }

        groups.Add(hlg);
      }

      if (CompletionText != null)
        CompletionText.text = string.Format("{0}/{1}", cardsRevealed, cardsTotal);

      // Deferred to the end of the frame so the new rows have been laid out before their screen
      // rects are measured.
      MonoBehaviourUtil.DoAtEndOfFrame(this, refreshGroupVisibility);
    }

    public override void OnScroll(Vector2 delta)
    {
      base.OnScroll(delta);
      // Every scroll re-checks which rows overlap the viewport.
      refreshGroupVisibility();
    }

    private void refreshGroupVisibility()
    {
      Rect screenRect = Geometry.RectTransformToScreenSpace(ScrollRect.viewport);
      foreach (HorizontalLayoutGroup hlg in groups)
      {
        Rect hlgRect = Geometry.RectTransformToScreenSpace(hlg.transform as RectTransform);
        // Passing true to Overlaps also accepts rects with negative width or height.
        bool shouldBeVisible = hlgRect.Overlaps(screenRect, true);
        // SetActive is called only when the state actually changes.
        if (shouldBeVisible != hlg.gameObject.activeSelf)
          hlg.gameObject.SetActive(shouldBeVisible);
      }
    }
    #endregion
  }
}
