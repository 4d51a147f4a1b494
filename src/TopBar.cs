/*
 * Drives the shared top bar of the menu scenes. It is a scene singleton that callers set up
 * through the static Init, which activates it, wires one navigation button, sets the title and
 * shows or hides the currency panel. Showing the currency panel registers handlers with the
 * ClientController for inventory and property changes; these feed the animated booster, essence,
 * gold and premium counters and the bonus pool bar, and hiding the panel or OnDestroy unregisters
 * them. Panel clicks route to the store, pack opening or card collection. Update forwards Escape
 * to the callback given to Init, and a coroutine refreshes the clock on each minute boundary.
 */
using System;
using System.Collections;
using BrisaTec;
using BrisaTec.Util;
using Moona;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/*
 * SHARED TOP BAR
 *
 * Global officer for main menus, still requires adjustments per scene.
 */
namespace BrisaTec.Ccg {
public class TopBar : SceneSingleton<TopBar> {
    #region DEFINES

    public float DefaultHeight = 38f;

    #endregion // DEFINES

    #region MEMBERS

    #region PERSISTED

    // component references
    public RectTransform Background;
    public RectTransform SafeArea;
    public XButton SettingsButton;
    public XButton BackButton;
    public GameObject TitlePanel;
    public TextMeshProUGUI Title;
#pragma warning disable 0114
    public AnimatedNumberCounter BoosterCounter;
    public AnimatedNumberCounter EssenceCounter;
    public AnimatedNumberCounter GoldCounter;
    public AnimatedNumberCounter PremiumCounter;
#pragma warning restore
    public GameObject BoosterIcon;
    public GameObject EssenceIcon;
    public GameObject GoldIcon;
    public GameObject PremiumIcon;
    public GameObject BoostersPanel;
    public GameObject EssencePanel;
    public GameObject GoldPanel;
    public GameObject PremiumPanel;
    public GameObject BonusPoolPanel;
    public GameObject BatteryIndicator;
    public BonusPoolProgressBar BonusPoolProgressBar;
    public Text ClockText;

    public LerpToggleBase LerpToggle;
    public CanvasGroup CanvasGroup;
    #endregion // PERSISTED

    // transient
    private bool showBatteryIndicator;
    /// <summary>
    /// Selects which of BackButton and SettingsButton the NavButton property returns; it is set
    /// only in setNavButton.
    /// </summary>
    private NavButtonType navButtonType;
    /// <summary>
    /// Set by init after ShowCurrencyPanel runs, so the first init always registers or unregisters
    /// the currency handlers, whatever the panels' current state.
    /// </summary>
    private bool initialized;
    /// <summary>
    /// Callback that Update runs on Escape; while it is null the key does nothing.
    /// </summary>
    private Action onEscape;

    /// <summary>
    /// Each flag marks that its counter has had a first value; until then an incoming value goes to
    /// DisplayValue as well as TargetValue. The flags are never reset, so after handlers are
    /// registered again only TargetValue moves.
    /// </summary>
    private bool boostersInitialized;
    private bool essenceInitialized;
    private bool goldInitialized;
    private bool premiumInitialized;

    #endregion // MEMBERS

    #region MEMBER ACCESSORS

    /// <summary>
    /// Switches input for every control under the CanvasGroup; TryPressBackButton reads the same
    /// flag back through Interactable.
    /// </summary>
    public void SetInteractable(bool value) {
        this.CanvasGroup.interactable = value;
    }

    public bool Interactable {
        get {
            return this.CanvasGroup.interactable;
        }
    }

    #endregion // MEMBER ACCESSORS

    #region MONOBEHAVIOR

    /// <summary>
    /// Calls ClientController.ApplicationInitialize before starting the clock coroutine, which runs
    /// for as long as this component does.
    /// </summary>
    public void Start() {
        ClientController.ApplicationInitialize();
        this.StartCoroutine(this.updateClock());
    }

    /// <summary>
    /// 1 is the shown end of LerpToggle: immediate snaps there, otherwise it animates. Without a
    /// LerpToggle only the XDebug.Verify check runs.
    /// </summary>
    public void Show(bool immediate = false) {
        if (XDebug.Verify(this.LerpToggle != null)) {
            if (immediate) {
                this.LerpToggle.SnapTo(1);
            } else {
                this.LerpToggle.LerpTo(1);
            }
        }
    }

    /// <summary>
    /// Mirror of Show, driving LerpToggle to 0.
    /// </summary>
    public void Hide(bool immediate = false) {
        if (XDebug.Verify(this.LerpToggle != null)) {
            if (immediate) {
                this.LerpToggle.SnapTo(0);
            } else {
                this.LerpToggle.LerpTo(0);
            }
        }
    }

    public void Update() {
        // Escape is acted on only while the application has focus, and only on the frame the key
        // goes down.
        if (Application.isFocused && Input.GetKeyDown(KeyCode.Escape)) {
            onEscape?.Invoke();
        }
    }

    /// <summary>
    /// Unregisters the ClientController handlers before the base cleanup, so the controller stops
    /// calling into a destroyed bar.
    /// </summary>
    public override void OnDestroy() {
        this.CleanupHandlers();
        base.OnDestroy();
    }

    private void CleanupHandlers() {
        // Skipped when no ClientController exists. The same method is called from
        // ShowCurrencyPanel(false).
        if (GlobalSingleton<ClientController>.IsInstantiated) {
            GlobalSingleton<ClientController>.Instance.MessageHandler.Unregister(EMessage.GetInventory, this.onInventoryRetrieved);
            GlobalSingleton<ClientController>.Instance.UnregisterPropertyChangeHandler(Property.Gold, this.onGoldChanged);
            GlobalSingleton<ClientController>.Instance.UnregisterPropertyChangeHandler(Property.Essence, this.onEssenceChanged);
            GlobalSingleton<ClientController>.Instance.UnregisterPropertyChangeHandler(Property.Mythril, this.onMythrilChanged);
            GlobalSingleton<ClientController>.Instance.UnregisterPropertyChangeHandler(Property.PveBonusEarnedToday, this.onPveBonusChanged);
            GlobalSingleton<ClientController>.Instance.UnregisterPropertyChangeHandler(Property.PvpBonusEarnedToday, this.onPvpBonusChanged);
            GlobalSingleton<ClientController>.Instance.UnregisterPropertyChangeHandler(Property.PersistentBonus, this.onPersistentBonusChanged);
        }
    }

    #endregion // MONOBEHAVIOR

    #region STATICS

    /// <summary>
    /// Should be called by anyone wanting to use the Common Top Bar.
    /// </summary>
    public static void Init(string titleKey, bool showCurrencyPanel, NavButtonType navButtonType, UnityAction onNavButtonClick, Action onEscape) {
        // When no TopBar is in the scene the call is dropped after the XDebug.Verify check; the
        // other static entry points use the same guard.
        if (XDebug.Verify(SceneSingleton<TopBar>.IsInstantiated)) {
            SceneSingleton<TopBar>.Instance.init(titleKey, showCurrencyPanel, navButtonType, onNavButtonClick, onEscape);
        }
    }

    /// <summary>
    /// Used by everyone to update nav button value.
    /// </summary>
    public static void SetNavButton(NavButtonType navButtonType, UnityAction onNavButtonClick) {
        if (XDebug.Verify(SceneSingleton<TopBar>.IsInstantiated)) {
            SceneSingleton<TopBar>.Instance.setNavButton(navButtonType, onNavButtonClick);
        }
    }

    public static void SetNavButtonInteractable(bool value) {
        if (XDebug.Verify(SceneSingleton<TopBar>.IsInstantiated)) {
            SceneSingleton<TopBar>.Instance.setNavButtonInteractable(value);
        }
    }

    /// <summary>
    /// Simulates a click with null event data. It does this only when the CanvasGroup is
    /// interactable, Back is the current nav type and BackButton is assigned, and it returns
    /// whether a press happened.
    /// </summary>
    public bool TryPressBackButton() {
        if (Interactable && this.navButtonType == NavButtonType.Back && BackButton != null) {
            BackButton.OnPointerClick(null);
            return true;
        }
        return false;
    }

    public static void InvokeNavButton() {
        if (XDebug.Verify(SceneSingleton<TopBar>.IsInstantiated)) {
            // Clicks whichever button navButtonType selects, without checking Interactable.
            SceneSingleton<TopBar>.Instance.NavButton.OnPointerClick(null);
        }
    }

    #endregion // STATICS

    #region BUTTONS

    private void openStore() {
        // If MainMenu2 is already in the scene, its StoreMenuClick handles the request. Otherwise
        // a MainMenu2 entry with Store is pushed before LoadLastScene is called.
        if (MainMenu2.StoreMenuValidateEnabled()) {
            if (SceneSingleton<MainMenu2>.IsInstantiated) {
                SceneSingleton<MainMenu2>.Instance.StoreMenuClick();
            } else {
                GlobalSingleton<ClientController>.Instance.PushScene("MainMenu2", "Store");
                GlobalSingleton<ClientController>.Instance.LoadLastScene();
            }
        }
    }

    public void OnClickBonusPool() {
        if (!GlobalSingleton<ClientController>.IsInstantiated) {
            return;
        }

        // Turns the server's current UTC time into the last rewards refresh time, then into device
        // local time formatted like "9:05 PM". That time goes into the localized hint along with
        // the daily PvE and PvP bonus sizes.
        DateTime now = GlobalSingleton<ClientController>.Instance.ServerTimeUtc;
        DateTime refreshTimeUtc = GlobalSingleton<ClientController>.Instance.GameSettings.GetLastRewardsRefreshTime(now);
        DateTime localTime = refreshTimeUtc.ToLocalTime();
        GameDialog.ShowOk(Localization.GetFormatted("Hint_BonusPoolDetail", localTime.ToString("h:mm tt"), GlobalSingleton<ClientController>.Instance.GameSettings.PveBonusPerDay, GlobalSingleton<ClientController>.Instance.GameSettings.PvpBonusPerDay));
    }

    public void OnClickPacks() {
        // Inventory.Count counts any items, not only boosters. With items present and outside
        // PackOpening, PackOpening loads when the packs menu is enabled; an empty or missing
        // inventory falls back to the store.
        if (GlobalSingleton<ClientController>.Instance.HasInventory && GlobalSingleton<ClientController>.Instance.Inventory.Count > 0 && !GlobalSingleton<ClientController>.Instance.IsCurrentScene("PackOpening")) {
            if (MainMenu2.PacksMenuValidateEnabled()) {
                GlobalSingleton<ClientController>.Instance.LoadScene("PackOpening");
            }
        } else {
            this.openStore();
        }
    }

    public void OnClickEssence() {
        // Does nothing inside CardCollection or DeckEditor; ShowCurrencyPanel also makes the
        // essence panel non-interactable in those scenes.
        if (MainMenu2.CardsMenuValidateEnabled() && !GlobalSingleton<ClientController>.Instance.IsCurrentScene("CardCollection") && !GlobalSingleton<ClientController>.Instance.IsCurrentScene("DeckEditor")) {
            GlobalSingleton<ClientController>.Instance.ShowCardCollection();
        }
        // scene changing handled by state machine
    }

    public void OnClickGold() {
        this.openStore();
    }

    public void OnClickMythril() {
        this.openStore();
    }

    #endregion // BUTTONS

    #region MEMBER FUNCTIONS

    /// <summary>
    /// Activates the object first so the later calls act on an active bar. initialized is set only
    /// after ShowCurrencyPanel, so that call still sees the first-time state.
    /// </summary>
    private void init(string titleKey, bool showCurrencyPanel, NavButtonType navButtonType, UnityAction onNavButtonClick, Action onEscape) {
        this.gameObject.SetActive(true);
        this.setNavButton(navButtonType, onNavButtonClick);
        this.setTitle(titleKey);
        this.ShowCurrencyPanel(showCurrencyPanel);
        this.initBatteryIndicator();
        this.initialized = true;
        this.onEscape = onEscape;
    }

    /// <summary>
    /// Back yields BackButton; every other type, not just Settings, yields SettingsButton.
    /// </summary>
    private XButton NavButton {
        get {
            return this.navButtonType == NavButtonType.Back ? BackButton : SettingsButton;
        }
    }

    private void setNavButton(NavButtonType navButtonType, UnityAction onNavButtonClick) {
        if (XDebug.Verify(SettingsButton != null && BackButton != null)) {
            this.navButtonType = navButtonType;
            // Both click actions are cleared before the new one is attached, so the hidden button
            // keeps no earlier callback. Only the button matching Back or Settings is made active.
            SettingsButton.SetClickAction(null);
            BackButton.SetClickAction(null);
            BackButton.gameObject.SetActive(navButtonType == NavButtonType.Back);
            SettingsButton.gameObject.SetActive(navButtonType == NavButtonType.Settings);
            // The wrapper plays the UiBack sound when one is set, then calls onNavButtonClick with
            // no null check, so the callback must be non-null.
            this.NavButton.SetClickAction(()=>{
                GlobalSingleton<AudioData>.Instance.UiBack?.Play2D();
                onNavButtonClick.Invoke();
            });
        }
    }

    private void setNavButtonInteractable(bool value) {
        // Affects only the current nav button; after setNavButton switches type, the other button
        // keeps its last interactable value.
        this.NavButton.interactable = value;
    }

    private void setTitle(string titleKey) {
        if (XDebug.Verify(Title != null)) {
            // A null key hides TitlePanel; a non-null key sets the text but does not reactivate a
            // panel hidden earlier.
            if (titleKey != null) {
                Title.text = Localization.Get(titleKey);
            } else if (XDebug.Verify(TitlePanel != null)) {
                TitlePanel.gameObject.SetActive(false);
            }
        }
    }

    public void ShowCurrencyPanel(bool value) {
        // BoostersPanel.activeSelf stands for the panel's current state. Handlers are registered
        // or removed only when the requested state differs or on the first init; without a
        // BoostersPanel, only the first init does this.
        if (((BoostersPanel != null && BoostersPanel.gameObject.activeSelf != value) || !this.initialized)) {
            if (value) {
                this.initCurrencyValues();
            } else {
                this.CleanupHandlers();
            }
        }

        // theirTurn stays false, so the bonus pool panel is deactivated and set non-interactable
        // on each call.
        bool theirTurn = false;
        SetActiveIfNotNull(BonusPoolPanel, theirTurn);
        SetActiveIfNotNull(BoostersPanel, value);
        SetActiveIfNotNull(EssencePanel, value);
        SetActiveIfNotNull(GoldPanel, value);
        SetActiveIfNotNull(PremiumPanel, value);

        bool bonusPoolInteractable = theirTurn;
        bool boostersInteractable = true;
        bool essenceInteractable = true;
        bool goldInteractable = true;
        bool premiumInteractable = true;
        // The Draft scene, a draft deck editor or a GameController in the scene lock all four
        // currency panels.
        if (GlobalSingleton<ClientController>.Instance.IsCurrentScene("Draft") ||
            (SceneSingleton<DeckEditorUi>.IsInstantiated && SceneSingleton<DeckEditorUi>.Instance.IsDraft) ||
            SceneSingleton<GameController>.IsInstantiated) {
            boostersInteractable = false;
            essenceInteractable = false;
            goldInteractable = false;
            premiumInteractable = false;
        }
        // In CardCollection or DeckEditor only essence is locked, because OnClickEssence does
        // nothing in those scenes.
        if (GlobalSingleton<ClientController>.Instance.IsCurrentScene("CardCollection") ||
            GlobalSingleton<ClientController>.Instance.IsCurrentScene("DeckEditor")) {
            essenceInteractable = false;
        }

        SetInteractableIfNotNull(BonusPoolPanel, bonusPoolInteractable);
        SetInteractableIfNotNull(BoostersPanel, boostersInteractable);
        SetInteractableIfNotNull(EssencePanel, essenceInteractable);
        SetInteractableIfNotNull(GoldPanel, goldInteractable);
        SetInteractableIfNotNull(PremiumPanel, premiumInteractable);
    }

    private static void SetInteractableIfNotNull(GameObject gameObject, bool interactable) {
        if (gameObject != null) {
            // Only the first ProxyButton found on the object or its children is updated.
            ProxyButton button = gameObject.GetComponentInChildren<ProxyButton>();
            if (button != null) {
                ProxyButton.VerifySetButtonInteractable(button, interactable);
            }
        }
    }

    private static void SetActiveIfNotNull(GameObject gameObject, bool isActive) {
        if (gameObject != null) {
            gameObject.SetActive(isActive);
        }
    }

    private void initBatteryIndicator() {
        if (XDebug.Verify(this.BatteryIndicator != null)) {
            this.BatteryIndicator.SetActive(this.showBatteryIndicator);
        }
    }

    private void initCurrencyValues() {
        if (XDebug.Verify(BoosterCounter != null)) {
            // The inventory handler is registered before the current inventory is applied or
            // requested, so the reply to GetInventory(false) reaches it.
            GlobalSingleton<ClientController>.Instance.MessageHandler.Register(EMessage.GetInventory, this.onInventoryRetrieved);

            if (GlobalSingleton<ClientController>.Instance.HasInventory) {
                this.onInventoryRetrieved(GlobalSingleton<ClientController>.Instance.Inventory);
            } else {
                GlobalSingleton<ClientController>.Instance.GetInventory(false);
            }
        }

        if (XDebug.Verify(EssenceCounter != null)) {
            // NOTE: This value can change outside of MainMenu, so need to reinit this display accordingly.
            GlobalSingleton<ClientController>.Instance.RegisterPropertyChangeHandler(Property.Essence, this.onEssenceChanged);
        }

        if (XDebug.Verify(GoldCounter != null)) {
            GlobalSingleton<ClientController>.Instance.RegisterPropertyChangeHandler(Property.Gold, this.onGoldChanged);
        }

        if (XDebug.Verify(PremiumCounter != null)) {
            GlobalSingleton<ClientController>.Instance.RegisterPropertyChangeHandler(Property.Mythril, this.onMythrilChanged);
        }

        // The bonus bar listens to three properties, and each handler updates one pool.
        if (XDebug.Verify(this.BonusPoolProgressBar != null)) {
            GlobalSingleton<ClientController>.Instance.RegisterPropertyChangeHandler(Property.PveBonusEarnedToday, this.onPveBonusChanged);
            GlobalSingleton<ClientController>.Instance.RegisterPropertyChangeHandler(Property.PvpBonusEarnedToday, this.onPvpBonusChanged);
            GlobalSingleton<ClientController>.Instance.RegisterPropertyChangeHandler(Property.PersistentBonus, this.onPersistentBonusChanged);
        }
    }

    private void onGoldChanged(Property property, int value) {
        if (XDebug.Verify(this.GoldCounter != null)) {
            if (!this.goldInitialized) {
                this.GoldCounter.DisplayValue = value;
                this.goldInitialized = true;
            }
            this.GoldCounter.TargetValue = value;
        }
    }

    private void onEssenceChanged(Property property, int value) {
        if (XDebug.Verify(this.EssenceCounter != null)) {
            if (!this.essenceInitialized) {
                this.EssenceCounter.DisplayValue = value;
                this.essenceInitialized = true;
            }
            this.EssenceCounter.TargetValue = value;
        }
    }

    private void onMythrilChanged(Property property, int value) {
        if (XDebug.Verify(this.PremiumCounter != null)) {
            if (!this.premiumInitialized) {
                this.PremiumCounter.DisplayValue = value;
                this.premiumInitialized = true;
            }
            this.PremiumCounter.TargetValue = value;
        }
    }

    private void onInventoryRetrieved(NetMessage untypedMessage) {
        InventoryGetResponse_FeCl message;
        // Messages that are not InventoryGetResponse_FeCl fail the Verify check and are ignored.
        if (XDebug.Verify((message = untypedMessage as InventoryGetResponse_FeCl) != null)) {
            this.onInventoryRetrieved(message.Inventory);
        }
    }

    private void onInventoryRetrieved(Inventory inventory) {
        if (!this.ExistsInScene()) {
            // NOTE: Call can be stale.
            return;
        }

        if (XDebug.Verify(this.BoosterCounter != null) && inventory != null) {
            // NOTE: Right now will only count boosters.
            int numPacks = 0;
            // Sums Quantity over booster items only. For example, booster stacks of 3 and 2 plus
            // one non-booster item give 5.
            foreach (Item item in inventory.Items) {
                if (Item.IsBooster(item.ItemTypeGuid)) {
                    numPacks += item.Quantity;
                }
            }

            // The first count also goes to DisplayValue, so the counter starts there; later counts
            // change only TargetValue.
            if (!this.boostersInitialized) {
                this.BoosterCounter.DisplayValue = numPacks;
                this.boostersInitialized = true;
            }
            this.BoosterCounter.TargetValue = numPacks;
        }
    }

    private void onPveBonusChanged(Property property, int value) {
        if (XDebug.Verify(this.BonusPoolProgressBar != null)) {
            // Shows what is left of the daily PvE bonus, clamped at zero. With 100 per day, 30
            // earned gives 70 and 120 earned gives 0.
            int pveBonusRemaining = XMath.Max(GlobalSingleton<ClientController>.Instance.GameSettings.PveBonusPerDay - value, 0);
            this.BonusPoolProgressBar.PvePool = pveBonusRemaining;
        }
    }

    private void onPvpBonusChanged(Property property, int value) {
        if (XDebug.Verify(this.BonusPoolProgressBar != null)) {
            // Same clamped remainder for the daily PvP bonus.
            int pvpBonusRemaining = XMath.Max(GlobalSingleton<ClientController>.Instance.GameSettings.PvpBonusPerDay - value, 0);
            this.BonusPoolProgressBar.PvpPool = pvpBonusRemaining;
        }
    }

    private void onPersistentBonusChanged(Property property, int value) {
        if (XDebug.Verify(this.BonusPoolProgressBar != null)) {
            // The persistent bonus is shown as received, with nothing subtracted.
            this.BonusPoolProgressBar.PersistentPool = value;
        }
    }

    #region COROUTINE

    private IEnumerator updateClock() {
        // Without ClockText the coroutine ends at once.
        if (this.ClockText != null) {
            while (true) {
                this.ClockText.text = XTime.ShortLocalTimeString;
                // Waits until the next whole minute. At 10:15:42.300, next becomes 10:16:42.300,
                // then 10:16:00.300, then 10:16:00.000, giving a 17.7 s wait.
                // WaitForSecondsRealtime keeps this independent of Time.timeScale.
                DateTime now = DateTime.Now;
                DateTime next = now.AddMinutes(1);
                next = next.AddSeconds(-next.Second);
                next = next.AddMilliseconds(-next.Millisecond);
                yield return new WaitForSecondsRealtime((float)(next - now).TotalSeconds);
            }
        }
    }
    #endregion // COROUTINE

    #endregion // MEMBER FUNCTIONS
}
}
