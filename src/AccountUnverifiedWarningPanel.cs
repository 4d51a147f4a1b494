/*
 * Panel whose back button, wired in Start after the base setup runs, pops the login-notification
 * entry from the main menu's panel stack.
 */
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class AccountUnverifiedWarningPanel : XPanel
    {
        public ProxyButton BackButton;

        protected override void Start()
        {
            base.Start();
            ProxyButton.VerifySetButtonClickHandler(BackButton, onBackClicked);
        }

        void onBackClicked()
        {
            SceneSingleton<MainMenu2>.Instance.PopPanel(EPanel.LoginNotification, true, false);
        }
    }

}
