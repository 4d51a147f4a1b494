/*
 * Shows one deck's win/loss/tie records for four game modes, plus its last-played and
 * last-modified times, in a dialog that is only ever created once. InstantiateAndShow builds the
 * dialog from a prefab on first use and wires the close button. Every call then goes through show,
 * which stores the deck, fills the labels through updateStats, and registers with ModalStates the
 * callback that hides the panel. The clear button sends a request to the client controller and
 * refreshes the labels when it replies.
 */
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
  public class DeckStatsDialog : MonoBehaviour
  {
    public XPanel Panel;
    public GameObject DeckSlugContainer;
    public Text CasualVsAiWLT, CasualVsHuWLT, RankedVsAiWLT, RankedVsHuWLT;
    public Text CasualVsAiStrk, CasualVsHuStrk, RankedVsAiStrk, RankedVsHuStrk;
    public Text LastPlayed, LastModified;
    public ProxyButton ClearButton;
    public ProxyButton CloseButton;
    public Color LegalDeckNameColor;
    public Color InvalidDeckNameColor;
    public Material LegalDeckArtMaterial;
    public Material InvalidDeckArtMaterial;
    public CanvasGroup DeckStatsGroup;
    public CanvasGroup InfoGroup;
    public TMPro.TextMeshProUGUI InfoText;

    public Deck Deck { get; private set; }
    private DeckSlug deckSlug;

    static public DeckStatsDialog instance;
    static public DeckStatsDialog Instance { get { return instance; } }
    static public bool IsInstantiated { get { return Instance != null; } }

    void Awake()
    {
      if (XDebug.Verify(DeckSlugContainer != null))
        this.deckSlug = DeckSlugContainer.gameObject.GetComponentInChildrenCreateProxies<DeckSlug>();
    }

    static public bool InstantiateAndShow(DeckStatsDialog prefab, bool immediate, Deck deck)
    {
      if (!IsInstantiated)
      {
        // The instance is created with no parent, and initialize runs only when the instance is
        // new, so repeated calls simply reuse the existing dialog with a new deck.
        instance = Instantiate(prefab, null, false);
        instance.initialize();
      }
      Instance.show(deck, immediate);
      return true;
    }

    void initialize()
    {
      ProxyButton.VerifySetButtonActive(CloseButton, true);
      ProxyButton.VerifySetButtonClickHandler(CloseButton, onClickClose);
    }

    void show(Deck deck, bool immediate)
    {
      MonoBehaviourUtil.SetGameObjectActive(this, true);
      this.Deck = deck;

      // Featured decks get the info text in place of the stats group. updateStats still runs for
      // them, so the hidden labels are filled anyway.
      if (this.Deck.IsFeatured)
      {
        MonoBehaviourUtil.SetGameObjectActive(this.DeckStatsGroup, false);
        MonoBehaviourUtil.SetGameObjectActive(this.InfoGroup, true);
        UITextUtility.VerifySetText(this.InfoText, Localization.Get("DeckStats_Featured"));
      }
      else
      {
        MonoBehaviourUtil.SetGameObjectActive(this.DeckStatsGroup, true);
        MonoBehaviourUtil.SetGameObjectActive(this.InfoGroup, false);
      }

      updateStats();

      if (XDebug.Verify(Panel != null))
      {
        // ModalStates keeps this lambda, which hides the panel and then deactivates the whole
        // GameObject through onHide.
        ModalStates.Instance.Set(ModalState.DeckStatsDialog, this, () =>
        {
          Panel.Hide(onHide, false);
        });
        Panel.Show(immediate);
      }
    }

    void onHide()
    {
      MonoBehaviourUtil.SetGameObjectActive(this, false);
    }

    void updateStats()
    {
      if (!XDebug.Verify(Deck != null))
        return;

      if (XDebug.Verify(this.deckSlug != null))
      {
        // A deck counts as legal only if it is standard-legal and not phantom. A standard-legal
        // phantom deck still gets the invalid color and material.
        bool isLegal = this.Deck.IsStandardLegal && !this.Deck.IsPhantom;
        Color color = isLegal ? LegalDeckNameColor : InvalidDeckNameColor;
        Material material = isLegal ? LegalDeckArtMaterial : InvalidDeckArtMaterial;
        this.deckSlug.Init(null, Deck.Dbid, Deck.Name, color, Deck.Art, material, Deck.PathPlayerModifier, Deck.PowerPlayerModifier, Deck.CardColorFlags);
      }

      // Each initRecord call fills its own labels whatever the earlier results were. The OR makes
      // hasStats true if at least one mode has a nonzero win, loss or tie count.
      bool hasStats = false;
      hasStats |= initRecord(CompactGameMode.CAi, CasualVsAiWLT, CasualVsAiStrk);
      hasStats |= initRecord(CompactGameMode.CHu, CasualVsHuWLT, CasualVsHuStrk);
      hasStats |= initRecord(CompactGameMode.RAi, RankedVsAiWLT, RankedVsAiStrk);
      hasStats |= initRecord(CompactGameMode.RHu, RankedVsHuWLT, RankedVsHuStrk);
      initTime(LastPlayed, Deck.LastUsed);
      initTime(LastModified, Deck.LastModified);

      // The clear button is enabled only when some record is nonzero, and the enabled state is
      // worked out again on each refresh.
      ProxyButton.VerifySetButtonInteractable(ClearButton, hasStats);
      ProxyButton.VerifySetButtonClickHandler(ClearButton, onClickClearRecord);
    }

    /// <summary>
    /// Returns false when the mode has no record, or when W, L and T are all zero, whatever the
    /// streak values are. A missing record is replaced by an empty WinLossTie so the labels still
    /// get formatted.
    /// </summary>
    bool initRecord(CompactGameMode cgm, Text wlt, Text strk)
    {
      bool hasStats = true;
      WinLossTie record = null;
      if (XDebug.Verify(Deck != null) && Deck.Record != null)
        Deck.Record.TryGetValue(cgm, out record);
      if (record == null)
      {
        record = new WinLossTie();
        hasStats = false;
      }
      else if (record.W == 0 && record.L == 0 && record.T == 0)
        hasStats = false;

      if (XDebug.Verify(wlt != null))
        wlt.text = Localization.GetFormatted("DeckStatsWLT", record.W, record.L, record.T);

      if (XDebug.Verify(strk != null))
        strk.text = Localization.GetFormatted("DeckStatsStreak", record.S, record.mS);

      return hasStats;
    }

    /// <summary>
    /// The time is in seconds, and values below 100, including 0, show a dash instead of a date.
    /// </summary>
    void initTime(Text label, long sec)
    {
      if (XDebug.Verify(label != null))
        label.text = sec < 100 ? "-" : Localization.GetFormatted("DeckStatsDateLong", XTime.TimestampSecondsToDateTime(sec));
    }

    void onClickClose()
    {
      if (XDebug.Verify(Panel != null))
      {
        // Closing clears the modal state instead of calling Panel.Hide directly.
        ModalStates.Instance.Clear(ModalState.DeckStatsDialog);
      }
    }

    void onClickClearRecord()
    {
      // The button is disabled before the request goes out. If the deck check fails it stays
      // disabled, and otherwise only the updateStats in the reply can enable it again.
      ProxyButton.VerifySetButtonInteractable(ClearButton, false);
      if (!XDebug.Verify(Deck != null && Deck.Dbid != DBID.Invalid))
        return;

      // The reply ignores the dbid it receives. It refreshes the deck manager's stats if that
      // panel exists, then refreshes this dialog.
      GlobalSingleton<ClientController>.Instance.ClearDeckRecord(Deck, (dbid) =>
      {
        if (XBandPanel<DeckManager>.IsInstantiated)
          XBandPanel<DeckManager>.Instance.UpdateDeckStats();
        updateStats();
      });
    }
  }
}
