/*
 * Drives the crafting panel for one selected EditorCard. It shows a Make button whose cost depends
 * on the selected mode (essence, wild card or mythril prestige upgrade), an Unmake button that
 * pays out essence, and an animated counter for each currency. Init or Show call updateInfo, which
 * picks a valid mode, rewrites button texts and interactability, and restarts a coroutine that
 * refreshes the cost texts every half second. Make and unmake requests go to ClientController
 * while the Crafting modal state is set. On success a VFX plays, and at its contact time a delayed
 * step updates the card, calls updateFn and clears pendingCraft. Hide and OnDisable run any
 * delayed step that is still waiting at once.
 */
using System;
using System.Collections;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg {

/// <summary>
/// Crafting panel UI made up of the Make and Unmake buttons, cost toggles
/// for Essence, Wild cards and Mythril, and counters for each of them.
/// </summary>
public class CraftingPanel : XPanel
{
  /// <summary>
  /// Hidden by updateInfo when the card's type is Wild, since such cards get no Make button.
  /// </summary>
  public GameObject MakeButtonPanel;
  public ProxyButton MakeButton;
  public GameObject UnmakeButtonPanel;
  public ProxyButton UnmakeButton;
  public LerpToggleBase LerpToggle;
  public CanvasGroup CanvasGroup;
  public float Spacing;
  public XPanel CraftingTooltipsButtonPanel;
  public ProxyButton CraftingTooltipsToggleButton;
  public XToggle EssenceButton;
  public XToggle WildButton;
  public XToggle MythrilButton;
  public AnimatedNumberCounter EssenceNumberCounter;
  public Image EssenceIcon;
  public AnimatedNumberCounter WildCounter;
  public Image WildIcon;
  public AnimatedNumberCounter MythrilCounter;
  public Image MythrilIcon;
  /// <summary>
  /// Font size for the second, cost line of the two-line button texts.
  /// </summary>
  public int DetailTextSize = 20;
  public Color MakeAmountColor = Color.red;
  public Color UnmakeAmountColor = Color.green;

  /// <summary>
  /// Called after a craft finishes with the card and false for make or true for unmake.
  /// </summary>
  private Action<EditorCard, bool> updateFn;
  private Coroutine confirmUnmakeCoroutine;
  private Coroutine updateCardAfterMakeCoroutine;
  private Coroutine updateCardAfterUnmakeCoroutine;
  private Coroutine updateValuesCoroutine;
  /// <summary>
  /// Tracks whether the panel is meant to be shown, apart from Enabled; the Interactable setter and
  /// the button states depend on it.
  /// </summary>
  private bool visible;
  /// <summary>
  /// Set while a make or unmake is in flight, so an animated Hide keeps the GameObject active until
  /// clearPendingCraft runs.
  /// </summary>
  private bool pendingCraft;
  private bool initialized;
  /// <summary>
  /// Passed by reference to the top bar's essence counter when its animation is re-enabled.
  /// </summary>
  private int essenceCounterToken;
  /// <summary>
  /// Card data seen by the last updateInfo call; a change makes the counters snap instead of
  /// animate.
  /// </summary>
  private CardData prevData;
  private Mode mode = Mode.Wild;
  /// <summary>
  /// Seconds between refreshes of the button cost texts.
  /// </summary>
  private const float updateValuesTick = 0.5f;

  private enum Mode
  {
    Essence = 0,
    Wild = 1,
    PrestigeUpgrade = 2,
  }

  public EditorCard Card { get; set; }

  public bool OverlapsTooltips { get; set; }

  public bool Enabled { get; set; }

  public CardInfoPanel InfoPanel { get; set; }

  /// <summary>
  /// The setter only allows interaction while visible: setting true while hidden still leaves the
  /// canvas group non-interactable.
  /// </summary>
  public override bool Interactable
  {
    get { return CanvasGroup.interactable; }
    set { CanvasGroup.interactable = visible && value; }
  }

  protected override void Awake()
  {
    // Each toggle reacts only when switched on, so a toggle turning off never changes the mode.
    if (EssenceButton.Verify()) {
      EssenceButton.onValueChanged.AddListener(value => {
        if (value)
          onClickCost(Mode.Essence);
      });
    }
    if (WildButton.Verify()) {
      WildButton.onValueChanged.AddListener(value => {
        if (value)
          onClickCost(Mode.Wild);
      });
    }
    if (MythrilButton.Verify()) {
      MythrilButton.onValueChanged.AddListener(value => {
        if (value)
          onClickCost(Mode.PrestigeUpgrade);
      });
    }
  }

  protected override void Start()
  {
    base.Start();
    // Replaces any inspector-assigned CanvasGroup with the one on this GameObject.
    XDebug.Verify((CanvasGroup = GetComponent<CanvasGroup>()) != null);
  }

  protected override void OnDisable()
  {
    // Runs any pending after-craft step now, because disabling the object stops its coroutines and
    // the delayed call would never fire.
    updateCardAfterMake(Card);
    updateCardAfterUnmake(Card);
    if (SceneSingleton<TopBar>.Instance != null)
      SceneSingleton<TopBar>.Instance.EssenceCounter.ReenableAnimation(ref essenceCounterToken);
  }

  public void ClearCard()
  {
    // Stops the refresh coroutine before Card is cleared, since that coroutine reads
    // Card.CardData.
    MonoBehaviourUtil.SafeStopCoroutine(this, ref updateValuesCoroutine);
    Card = null;
  }

  public void Clear()
  {
    if (LerpToggle.Verify()) {
      LerpToggle.ClearOnLerpComplete();
      LerpToggle.SnapTo(0f);
    }
    gameObject.SetActive(false);
    if (CraftingTooltipsButtonPanel.Verify())
      CraftingTooltipsButtonPanel.Hide(true);
  }

  /// <summary>
  /// Init runs updateInfo with resetMode before setting initialized, so the first call snaps the
  /// counters and picks Wild when wild cards apply, else Essence.
  /// </summary>
  public void Init(CardInfoPanel infoPanel, EditorCard card, Action<EditorCard, bool> updateFn)
  {
    InfoPanel = infoPanel;
    Card = card;
    visible = true;
    mode = Mode.Wild;
    updateInfo(true);
    this.updateFn = updateFn;
    initialized = true;
  }

  /// <summary>
  /// Places the tooltips toggle button just below the current card.
  /// </summary>
  private void position()
  {
    if (!Card.Verify())
      return;
    if (!XDebug.Verify(InfoPanel != null && InfoPanel.Canvas != null))
      return;
    if (CraftingTooltipsButtonPanel.Verify()) {
      // Offset points down the card's rotated up axis by half its scaled collider height; with
      // lossyScale.y 2 and collider height 1.5 that is 1.5 units, the card's bottom edge.
      var offset = Card.transform.rotation * -Vector3.up * Card.transform.lossyScale.y * Card.Collider.size.y * 0.5f;
      CraftingTooltipsButtonPanel.AnchoredPosition = XPanel.WorldToCanvasPosition(Card.transform.position + offset, InfoPanel.Canvas);
    }
  }

  public override void Show(bool immediate = false)
  {
    position();
    // Enabled chooses between crafting and tooltips: enabled shows the crafting controls, disabled
    // fades them out and, when they would overlap, shows the card's tooltips instead.
    if (Enabled) {
      visible = true;
      gameObject.SetActive(true);
      updateInfo(true);
      LerpToggle.ClearOnLerpComplete();
      LerpToggle.IsOn = true;
      // When crafting overlaps the tooltips, the card's tooltips are hidden and the button offers
      // to show them; the early return keeps that button panel visible.
      if (OverlapsTooltips) {
        if (XDebug.Verify(CraftingTooltipsButtonPanel != null && Card != null)) {
          CraftingTooltipsButtonPanel.Show(immediate);
          CraftingTooltipsToggleButton.Text = "Crafting_ShowTooltips";
          ProxyButton.VerifySetButtonClickHandler(CraftingTooltipsToggleButton, onTooltipsButtonClicked);
          Card.ShowTooltipCollection(false, false);
          return;
        }
      }
      if (CraftingTooltipsButtonPanel.IsActive())
        CraftingTooltipsButtonPanel.Hide(immediate);
    } else {
      visible = false;
      LerpToggle.ClearOnLerpComplete();
      // The GameObject is deactivated only once the fade-out finishes.
      LerpToggle.SetIsOnWithComplete(false, (s, a) => {
        gameObject.SetActive(false);
      });
      if (OverlapsTooltips) {
        if (XDebug.Verify(CraftingTooltipsButtonPanel != null && Card != null)) {
          CraftingTooltipsButtonPanel.Show(immediate);
          CraftingTooltipsToggleButton.Text = "Crafting_ShowCrafting";
          ProxyButton.VerifySetButtonClickHandler(CraftingTooltipsToggleButton, onCraftingButtonClicked);
          Card.ShowTooltipCollection(true, true);
        }
      }
    }
  }

  private void onCraftingButtonClicked()
  {
    // Already in crafting view, nothing to do; otherwise flags both panels enabled and asks
    // InfoPanel to show again.
    if (Enabled)
      return;
    Enabled = true;
    if (InfoPanel.Verify()) {
      InfoPanel.Enabled = true;
      InfoPanel.Show(false);
    }
  }

  private void onTooltipsButtonClicked()
  {
    // Switching to tooltips is refused while crafting controls are non-interactable, such as
    // during a pending craft or an open dialog.
    if (!Enabled || !Interactable)
      return;
    Enabled = false;
    if (InfoPanel.Verify()) {
      InfoPanel.Enabled = false;
      InfoPanel.Show(false);
    }
  }

  public void FadeInOut(bool fadeIn)
  {
    // Fading in moves the lerp toggle only when crafting is enabled; fading out always does.
    if (Enabled || !fadeIn) {
      if (LerpToggle.Verify())
        LerpToggle.IsOn = fadeIn;
    }
    if (CraftingTooltipsButtonPanel != null) {
      // The tooltips button panel comes back on fade-in only if it overlaps the tooltips, and is
      // always hidden on fade-out.
      if (fadeIn) {
        if (OverlapsTooltips)
          CraftingTooltipsButtonPanel.Show(false);
      } else {
        CraftingTooltipsButtonPanel.Hide(false);
      }
    }
  }

  public override void Hide(bool immediate = false)
  {
    MonoBehaviourUtil.SafeStopCoroutine(this, ref updateValuesCoroutine);
    // Runs any waiting after-craft step first so the card is updated before the panel goes away.
    updateCardAfterMake(Card);
    updateCardAfterUnmake(Card);
    visible = false;
    Interactable = false;
    if (LerpToggle.Verify()) {
      LerpToggle.ClearOnLerpComplete();
      if (immediate) {
        LerpToggle.SnapTo(0f);
        gameObject.SetActive(false);
      } else {
        // If a craft is still pending, deactivation is left to clearPendingCraft.
        LerpToggle.SetIsOnWithComplete(false, (s, a) => {
          if (!pendingCraft)
            gameObject.SetActive(false);
        });
      }
    }
    MonoBehaviourUtil.SafeStopCoroutine(this, ref confirmUnmakeCoroutine);
    if (CraftingTooltipsButtonPanel.Verify() && CraftingTooltipsButtonPanel.IsActive())
      CraftingTooltipsButtonPanel.Hide(immediate);
  }

  protected override void OnDestroy()
  {
    MonoBehaviourUtil.SafeStopCoroutine(this, ref updateValuesCoroutine);
    base.OnDestroy();
  }

  /// <summary>
  /// Deactivates the object only if a hide already happened and its fade has finished; e.g. Hide
  /// during a craft leaves it active, then this runs after the VFX and turns it off.
  /// </summary>
  private void clearPendingCraft()
  {
    pendingCraft = false;
    if (!visible && LerpToggle.IsLerpComplete)
      gameObject.SetActive(false);
  }

  /// <summary>
  /// Called when the user clicks the Make button. Sets up the necessary
  /// VFX and calls <see cref="ClientController.MakeCard"/>, and then
  /// calls <see cref="updateCardAfterMake"/> after the server responds.
  /// </summary>
  /// <param name="card"></param>
  private void make(EditorCard card)
  {
    if (!card.Verify())
      return;
    // Stops the text refresh so it does not rewrite the buttons while the craft is in flight.
    MonoBehaviourUtil.SafeStopCoroutine(this, ref updateValuesCoroutine);
    Interactable = false;
    pendingCraft = true;
    // Mode and card data are captured before the request, so a later mode or card change cannot
    // alter how the response is shown.
    var useWild = mode == Mode.Wild;
    var prestigeUpgrade = mode == Mode.PrestigeUpgrade;
    var carddata = card.CardData;
    ModalStates.Instance.Set(ModalState.Crafting, null, () => {});
    GlobalSingleton<ClientController>.Instance.MakeCard(card.Guid, useWild, prestigeUpgrade, error => {
      ModalStates.Instance.Clear(ModalState.Crafting, null);
      if (error != null) {
        // If the server returns an error, just bail out
        clearPendingCraft();
        updateInfo();
        return;
      }
      // Counters animate toward the values ClientController holds after the response.
      if (EssenceNumberCounter.Verify())
        EssenceNumberCounter.TargetValue = GlobalSingleton<ClientController>.Instance.Essence;
      if (WildCounter.Verify()) {
        var count = GlobalSingleton<ClientController>.Instance.GetApplicableWildCardCount(carddata);
        WildCounter.TargetValue = (int) count;
      }
      if (MythrilCounter.Verify())
        MythrilCounter.TargetValue = GlobalSingleton<ClientController>.Instance.Mythril;
      FxRoot vfx;
      Image source;
      // Vanity cards use the prestige effect, flying from the mythril icon for an upgrade or the
      // essence icon otherwise; other cards use the wild or plain make effect by mode.
      if (carddata.IsVanity) {
        vfx = GlobalSingleton<GameDatabase>.Instance.prefabs.MakePrestigeFx;
        source = prestigeUpgrade ? MythrilIcon : EssenceIcon;
      } else if (useWild) {
        vfx = GlobalSingleton<GameDatabase>.Instance.prefabs.MakeWildFx;
        source = WildIcon;
      } else {
        vfx = GlobalSingleton<GameDatabase>.Instance.prefabs.MakeFx;
        source = EssenceIcon;
      }
      if (XDebug.Verify(vfx != null && source != null)) {
        var fxparams = new FxParams(card.gameObject, source.gameObject);
        var fx = FxRoot.PlayFromPrefab(vfx, fxparams);
        // The card is updated when the effect reaches it, at ContactTime, not when the response
        // arrives.
        updateCardAfterMakeCoroutine = MonoBehaviourUtil.DoAfterDelay(this, fx.ContactTime, () => {
          updateCardAfterMake(card);
        });
      }
    });
		
  }

  /// <summary>
  /// Updates the info in the given card, just after
  /// the server responds to the Make request sent by <see cref="make"/>.
  /// </summary>
  /// <param name="card"></param>
  private void updateCardAfterMake(EditorCard card)
  {
    // The coroutine field acts as a once-only guard: whichever of the delayed call, Hide or
    // OnDisable arrives first does the update, and later calls return here.
    if (updateCardAfterMakeCoroutine == null)
      return;
    updateCardAfterMakeCoroutine = null;
    var count = GlobalSingleton<ClientController>.Instance.Collection.GetCardCount(card.Guid);
    // A made card is marked new and its new-card VFX is set up again; unmaking clears the flag
    // instead.
    card.IsNew = true;
    card.SetupNewVfx();
    if (updateFn != null)
      updateFn(card, false);
    clearPendingCraft();
    updateInfo();
  }

  private void confirmUnmake(EditorCard card)
  {
    // Unmaking needs at least one owned copy.
    if (!card.Verify(c => c.Count != 0u))
      return;
    Interactable = false;
    confirmUnmakeCoroutine = StartCoroutine(ConfirmUnmakeCoroutine(card));
  }

  private IEnumerator ConfirmUnmakeCoroutine(EditorCard card)
  {
    var gotResponse = false;
    // All decks are fetched first so the check below sees current deck contents; the coroutine
    // waits until the callback reports true.
    GlobalSingleton<ClientController>.Instance.RetrieveAllDecks(gotAllResponses => {
      gotResponse = gotAllResponses;
    });
    yield return new WaitUntil(() => gotResponse);
    var dialogNeeded = false;
    // A warning is needed if any listed deck cannot be loaded, or a non-featured deck holds at
    // least as many copies as are owned; e.g. 2 owned and 2 in a deck means unmaking one leaves
    // that deck short.
    foreach (var digests in GlobalSingleton<ClientController>.Instance.DeckDigests) {
      var deck = GlobalSingleton<ClientController>.Instance.GetDeck(digests.Dbid);
      if (deck.Verify()==false) {
        dialogNeeded = true;
        break;
      }
      if (!deck.IsFeatured && deck.GetCardCount(card.Guid) >= card.Count) {
        dialogNeeded = true;
        break;
      }
    }
    if (!dialogNeeded) {
      unmake(card);
    } else {
      GameDialog.Show(Localization.Get("UnmakeWarning"), Localization.Get("UnmakeConfirm"), tok => {
        GameDialog.Hide(tok);
        unmake(card);
      }, Localization.Get("UnmakeCancel"), tok => {
        GameDialog.Hide(tok);
        // Cancelling only restores interaction; no request is sent.
        Interactable = true;
      }, -1f);
    }
  }

  private void unmake(EditorCard card)
  {
    if (!card.Verify(c => c.Count != 0u))
      return;
    MonoBehaviourUtil.SafeStopCoroutine(this, ref updateValuesCoroutine);
    pendingCraft = true;
    Interactable = false;
    ModalStates.Instance.Set(ModalState.Crafting, null, () => {});
    GlobalSingleton<ClientController>.Instance.UnmakeCard(card.Guid, error => {
      ModalStates.Instance.Clear(ModalState.Crafting, null);
      if (error != null) {
        // If the server returns an error, just bail out
        clearPendingCraft();
        updateInfo();
        return;
      }
      // Only essence changes on unmake, so only its counter is updated here.
      if (EssenceNumberCounter.Verify())
        EssenceNumberCounter.TargetValue = GlobalSingleton<ClientController>.Instance.Essence;
      var vfx = GlobalSingleton<GameDatabase>.Instance.prefabs.UnmakeFx;
      // The unmake effect always flies from the card to the essence icon.
      var fxparams = new FxParams(card.gameObject, EssenceIcon.gameObject);
      var fx = FxRoot.PlayFromPrefab(vfx, fxparams);
      updateCardAfterUnmakeCoroutine = MonoBehaviourUtil.DoAfterDelay(this, fx.ContactTime, () => {
        updateCardAfterUnmake(card);
      });
    });
  }

  private void updateCardAfterUnmake(EditorCard card)
  {
    if (updateCardAfterUnmakeCoroutine == null)
      return;
    updateCardAfterUnmakeCoroutine = null;
    // Re-enables the top bar's essence counter animation using the stored token before the card is
    // refreshed.
    SceneSingleton<TopBar>.Instance.EssenceCounter.ReenableAnimation(ref essenceCounterToken);
    var count = GlobalSingleton<ClientController>.Instance.Collection.GetCardCount(card.Guid);
    card.IsNew = false;
    card.SetupNewVfx();
    if (updateFn != null)
      updateFn(card, true);
    clearPendingCraft();
    updateInfo();
  }

  /// <summary>
  /// Returns how many wild cards and essence are required
  /// to make one card of a given <see cref="CardData"/>.
  /// </summary>
  /// <param name="carddata"></param>
  /// <param name="opindex"></param>
  /// <returns>-1 if there is any error (i.e., insufficient
  /// resources) with making this card, and the amount
  /// otherwise.</returns>
  public static int GetMakeAmount(CardData carddata, out int opindex)
  {
    // An op found in the collection with a positive amount takes precedence; otherwise opindex is
    // -1 and ClientController supplies the amount.
    if (GlobalSingleton<ClientController>.Instance.Collection != null) {
      var opinfo = GlobalSingleton<ClientController>.Instance.Collection.FindOp(CardOp.Unmake, carddata);
      opindex = opinfo.Item1;
      if (opindex >= 0 && opinfo.Item2 > 0) {
        return opinfo.Item2;
      }
    }
    opindex = -1;
    return GlobalSingleton<ClientController>.Instance.GetMakeAmount(carddata);
  }

  /// <summary>
  /// Returns how much <see cref="Essence"/> is given when
  /// unmaking one card of a given <see cref="CardData"/>.
  /// </summary>
  /// <param name="carddata"></param>
  /// <returns>-1 if there is any error, and the amount
  /// otherwise.</returns>
  public static int GetUnmakeAmount(CardData carddata, out int opindex)
  {
    // Same lookup order as GetMakeAmount: a matching collection op with a positive amount wins,
    // else ClientController's value with opindex -1.
    if (GlobalSingleton<ClientController>.Instance.Collection != null) {
      var opinfo = GlobalSingleton<ClientController>.Instance.Collection.FindOp(CardOp.MakeEss, carddata);
      opindex = opinfo.Item1;
      if (opindex >= 0 && opinfo.Item2 > 0) {
        return opinfo.Item2;
      }
    }
    opindex = -1;
    return GlobalSingleton<ClientController>.Instance.GetUnmakeAmount(carddata);
  }

  /// <summary>
  /// Returns how much <see cref="Mythril"/> is required
  /// to prestige upgrade a card of a given <see cref="CardData"/>.
  /// </summary>
  /// <param name="cardData"></param>
  /// <returns>-1 if there is any error, and the amount
  /// otherwise.</returns>
  public static int GetPrestigeUpgradeAmount(CardData cardData)
  {
    return GlobalSingleton<ClientController>.Instance.GetPrestigeUpgradeAmount(cardData);
  }

  private string generateDoubleLineButtonText(string textA, string textB, Color color)
  {
    // E.g. "Make" and "-40<sprite name=essence>" in red with size 20 give
    // "Make\n<size=20><color=#FF0000>-40<sprite name=essence></color></size>".
    return $"{textA}\n<size={DetailTextSize}><color=#{ColorUtility.ToHtmlStringRGB(color)}>{textB}</color></size>";
  }

  /// <summary>
  /// Updates the UI to reflect the latest actual values, as well as
  /// the contents of <see cref="Card"/>.
  /// </summary>
  private void updateInfo(bool resetMode = false)
  {
    if (Card == null || !Card.CardData.Verify())
      return;
    // Counters snap to their values on the first call and when the card changes
    var noCounterAnim = !initialized || Card.CardData != prevData;
    prevData = Card.CardData;

    // Buttons stay locked while a craft is pending.
    Interactable = !pendingCraft;

    var isWild = Card.CardData.type == CardType.Wild;
    var opindex = -1;
    var makeAmnt = GetMakeAmount(Card.CardData, out opindex);
    // opindex from both calls is not used here.
    var cardAmnt = GetUnmakeAmount(Card.CardData, out opindex);
    // Wild-type cards never count as at maximum; others are capped by the per-deck maximum for
    // their rarity.
    var atMaxCards = !isWild && Card.Count >= GameDatabase.GetMaxCountInDeckByRarity(Card.CardData.rarity);
    // True when the player has at least the make amount in essence.
    var noPhaseUp = GlobalSingleton<ClientController>.Instance.Essence >= makeAmnt;

    if (WildIcon.Verify()) {
      var wildSprite = GlobalSingleton<GameDatabase>.Instance.GetWildCardIcon(CardSet.Core, Card.CardData.rarity, Card.CardData.burn);
      if (wildSprite.Verify()) {
        WildIcon.sprite = wildSprite;
      }
    }
    var wildCount = GlobalSingleton<ClientController>.Instance.GetApplicableWildCardCount(Card.CardData);
    // Wild-type cards cannot be made with wild cards, and a zero applicable count disables that
    // option.
    var interactableWildcard = !isWild && wildCount != 0;

    var prestigeUpgradeAmnt = GetPrestigeUpgradeAmount(Card.CardData);
    // Prestige needs at least one copy of the base card owned and a positive upgrade cost.
    var isPrestigeable = GlobalSingleton<ClientController>.Instance.Collection.GetCardCount(CardDatabase.Instance.GetBaseCard(Card.Guid)) > 0 && prestigeUpgradeAmnt > 0;
    var prestigeUpgradeInteractable = isPrestigeable && GlobalSingleton<ClientController>.Instance.Mythril >= prestigeUpgradeAmnt;

    // resetMode picks Wild when available, else Essence, and never PrestigeUpgrade; without it, a
    // mode whose currency no longer applies falls back to Essence.
    if (resetMode) {
      if (interactableWildcard)
        mode = Mode.Wild;
      else
        mode = Mode.Essence;
    } else if (!interactableWildcard && mode == Mode.Wild) {
      mode = Mode.Essence;
    } else if (!isPrestigeable && mode == Mode.PrestigeUpgrade) {
      mode = Mode.Essence;
    }

    if (XDebug.Verify(MakeButton != null && MakeButtonPanel != null)) {
      if (!isWild) {
        MonoBehaviourUtil.SetGameObjectActive(MakeButtonPanel, true);
        // Handlers read Card when clicked, so they act on whatever card is current then.
        ProxyButton.VerifySetButtonClickHandler(MakeButton, () => confirmMake(Card));
        var canBuy = false;
        var costStr = string.Empty;
        switch (mode) {
          case Mode.Essence:
          {
            canBuy = noPhaseUp;
            costStr = $"-{makeAmnt}<sprite name=essence>";
            break;
          }
          case Mode.Wild:
          {
            canBuy = interactableWildcard;
            costStr = Localization.Get("Crafting_Wild");
            break;
          }
          case Mode.PrestigeUpgrade:
          {
            canBuy = prestigeUpgradeInteractable;
            costStr = $"-{prestigeUpgradeAmnt}<sprite name=mythril>";
            break;
          }
        }
        // Only the prestige mode changes the label; Essence and Wild both read as Make.
        var makeStr = mode == Mode.PrestigeUpgrade ? Localization.Get("Crafting_Upgrade") : Localization.Get("Crafting_Make");
        MakeButton.Text = generateDoubleLineButtonText(makeStr, costStr, MakeAmountColor);

        // Make needs the panel visible, the card below its maximum, and enough of the chosen
        // currency.
        MakeButton.Instance.Interactable = visible && !atMaxCards && canBuy;
      }
      else {
        MonoBehaviourUtil.SetGameObjectActive(MakeButtonPanel, false);
      }
    }

    if (XDebug.Verify(UnmakeButton != null)) {
      // Unmake needs player level 1 or higher and at least one owned copy.
      var enoughCards = GlobalSingleton<ClientController>.Instance.PlayerLevel >= 1 && Card.Count != 0;
      UnmakeButton.Instance.Interactable = visible && enoughCards;
      ProxyButton.VerifySetButtonClickHandler(UnmakeButton, () => confirmUnmake(Card));
      UnmakeButton.Text = generateDoubleLineButtonText(Localization.Get("Crafting_Unmake"), $"+{cardAmnt}<sprite name=essence>", UnmakeAmountColor);
    }

    if (XDebug.Verify(EssenceNumberCounter != null && EssenceButton != null)) {
      MonoBehaviourUtil.SetGameObjectActive(EssenceButton, true);
      EssenceButton.isOn = mode == Mode.Essence;
      EssenceButton.interactable = true;
      var val = GlobalSingleton<ClientController>.Instance.Essence;
      // On the first call or a new card the display snaps to the value; otherwise it animates from
      // the old value to the target.
      if (noCounterAnim) {
        EssenceNumberCounter.DisplayValue = val;
      }
      EssenceNumberCounter.TargetValue = val;
    }

    if (XDebug.Verify(WildCounter != null && WildButton != null)) {
      // The wild toggle is shown only when wild cards apply, and its counter updates only then.
      MonoBehaviourUtil.SetGameObjectActive(WildButton, interactableWildcard);
      if (interactableWildcard) {
        WildButton.isOn = mode == Mode.Wild;
        WildButton.interactable = true;
        if (noCounterAnim) {
          WildCounter.DisplayValue = (int) wildCount;
        }
        WildCounter.TargetValue = (int) wildCount;
      }
    }

    if (XDebug.Verify(MythrilCounter != null && MythrilButton != null)) {
      // The mythril toggle is shown only for prestigeable cards.
      MonoBehaviourUtil.SetGameObjectActive(MythrilButton, isPrestigeable);
      if (isPrestigeable) {
        MythrilButton.isOn = mode == Mode.PrestigeUpgrade;
        MythrilButton.interactable = true;
        var mythril = GlobalSingleton<ClientController>.Instance.Mythril;
        if (noCounterAnim) {
          MythrilCounter.DisplayValue = mythril;
        }
        MythrilCounter.TargetValue = mythril;
      }
    }

    // Restarts the single refresh coroutine, replacing any earlier one.
    MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref updateValuesCoroutine, updateButtonValuesCoroutine());
  }

  private IEnumerator updateButtonValuesCoroutine()
  {
    while (true) {
      yield return new WaitForSeconds(updateValuesTick);
      // The loop ends once the panel is inactive; updateInfo starts it again.
      if (gameObject == null || gameObject.activeInHierarchy == false) {
        yield break;
      }
      // Skipped while a craft is pending, the panel is locked, or no card has been shown yet.
      if (pendingCraft || !Interactable || prevData == null)
        continue;

      // Only the essence cost text of Make is refreshed, and only when the button is usable, so
      // amounts that change over time stay current.
      if (XDebug.Verify(MakeButton != null && MakeButtonPanel != null) &&
          MakeButton.Instance.Interactable &&
          mode == Mode.Essence) {
        var makeStr = Localization.Get("Crafting_Make");
        int opindex;
        var makeAmnt = GetMakeAmount(Card.CardData, out opindex);
        var costStr = $"-{makeAmnt}<sprite name=essence>";
        MakeButton.Text = generateDoubleLineButtonText(makeStr, costStr, MakeAmountColor);
      }

      if (XDebug.Verify(UnmakeButton != null)) {
        if (UnmakeButton.Instance.Interactable) {
          var makeStr = Localization.Get("Crafting_Unmake");
          int opindex;
          var cardAmnt = GetUnmakeAmount(Card.CardData, out opindex);
          var costStr = $"+{cardAmnt}<sprite name=essence>";
          UnmakeButton.Text = generateDoubleLineButtonText(makeStr, costStr, UnmakeAmountColor);
        }
      }
    }
  }

  private void confirmMake(EditorCard card)
  {
    if (!card.Verify())
      return;
    // Spending wild cards or mythril asks for confirmation first; essence makes at once.
    if (mode == Mode.Wild) {
      Interactable = false;
      GameDialog.Show(Localization.Get("WildMakeWarning"), Localization.Get("MakeConfirm"), tok => {
        GameDialog.Hide(tok);
        make(card);
      }, Localization.Get("Cancel"), tok => {
        GameDialog.Hide(tok);
        Interactable = true;
      }, -1f);
    } else if (mode == Mode.PrestigeUpgrade) {
      Interactable = false;
      GameDialog.Show(Localization.Get("PrestigeUpgradeWarning"), Localization.Get("PrestigeUpgradeConfirm"), tok => {
        GameDialog.Hide(tok);
        make(card);
      }, Localization.Get("Cancel"), tok => {
        GameDialog.Hide(tok);
        Interactable = true;
      }, -1f);
    } else {
      make(card);
    }
  }

  private void onClickCost(Mode target)
  {
    if (Card == null || !Card.CardData.Verify())
      return;
    // updateInfo may override the choice, e.g. picking Wild with no applicable wild cards falls
    // back to Essence.
    mode = target;
    updateInfo();
  }

}

}
