/*
 * Developer options panel that exposes fields and buttons for granting currency, cards and
 * purchases and for adjusting missions and timers. Of these, the code here wires only the
 * login-on-disk toggle. Each Show copies the current value from the ClientController singleton
 * into the toggle and adds a listener that sends the user's changes back through SetLoginOnDisk.
 */
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg {
    public class OptionsDevPanel : XPanel {
        #region External links

        public InputField AddGoldField;
        public Button AddGoldButton;
        public InputField AddEssenceField;
        public Button AddEssenceButton;
        public InputField AddExpField;
        public Button AddExpButton;
        public Button GrantAllCardsButton;
        public Button ClearPlayerDataButton;
        public InputField DailyMissionSetName;
        public InputField DailyMissionSetIndex;
        public Button DailyMissionSetButton;
        public InputField DailyMissionSetProgressName;
        public InputField DailyMissionSetProgressValue;
        public Button DailyMissionSetProgressButton;
        public InputField DailyMissionTimerDelta;
        public Button DailyMissionTimerButton;
        public InputField EmblemSetInputField;
        public Button EmblemSetButton;
        public Button WeeklyChestCooldownResetButton;
        public Toggle LoginOnDiskToggle;
        public Button DevMenuButton;

        public ProxyInputField GrantPurchaseOptionInputField;
        public ProxyButton GrantPurchaseOptionButton;

        #endregion

        #region Unity Hooks Up

        public override void Show(bool immediate = false) {
            base.Show(immediate);
            if (XDebug.Verify(LoginOnDiskToggle != null)) {
                // Refreshed on every show, so the toggle reflects any change made elsewhere while
                // the panel was hidden.
                LoginOnDiskToggle.isOn = GlobalSingleton<ClientController>.Instance.LoginOnDisk;
                LoginOnDiskToggle.onValueChanged.AddListener(value => GlobalSingleton<ClientController>.Instance.SetLoginOnDisk(value));
            }
        }

        /// <summary>
        /// Adds nothing to the base hide; the toggle listener is left attached.
        /// </summary>
        public override void Hide(bool immediate = false) {
            base.Hide(immediate);
        }

        #endregion
    }
}
