/*
 * A dialog asking the player to accept the terms of service and privacy policy, whose link buttons
 * open the site's legal pages.
 */
using BrisaTec.Ccg;
using BrisaTec.Util;
using UnityEngine.Events;

namespace BrisaTec.Ccg
{
    public class TermsOfServicePrivacyPolicyDialog : XPanel
    {
        public ProxyButton TermsOfService = null;
        public ProxyButton PrivacyPolicy = null;
        public ProxyButton BackButton = null;
        public ProxyButton AgreeButton = null;

        protected override void Start()
        {
            base.Start();

            // Both URLs are built by SiteConfig from site-relative paths when the dialog starts.
            string url = SiteConfig.Instance.GetWebsiteUrl("/Legal/TermsOfService");
            ProxyButton.VerifySetOpenUrl(TermsOfService, url);

            url = SiteConfig.Instance.GetWebsiteUrl("/Legal/PrivacyPolicy");
            ProxyButton.VerifySetOpenUrl(PrivacyPolicy, url);

            ProxyButton.VerifySetButtonClickHandler(BackButton, onBackButtonClicked );
            ProxyButton.VerifySetButtonClickHandler(AgreeButton, onAgreeButtonClicked );
        }

        private void onBackButtonClicked()
        {
            // Back closes this dialog and returns to the login-or-guest choice.
            MainMenu2.Instance.PopPanel(EPanel.TermsOfServicePrivacyPolicy, true, false);
            MainMenu2.Instance.ShowPanel(EPanel.LoginOrContinueAsGuest, false, null);
        }

        private void onAgreeButtonClicked()
        {
            // Agreeing closes the dialog, then creates a guest account and logs into it.
            MainMenu2.Instance.PopPanel(EPanel.TermsOfServicePrivacyPolicy, true, false);
            MainMenu2.Instance.CreateAndLoginToGuestAccount();
        }
    }
}
