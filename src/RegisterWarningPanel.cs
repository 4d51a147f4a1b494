/*
 * Login-notification panel that offers a guest player ways to register: a website registration
 * page, or Google and Facebook OAuth links. While no link code is stored, each Show requests a
 * browser link code and disables the OAuth buttons until the code arrives. The OAuth buttons get
 * their URLs from a callback that goes through the profile details panel using that code. The back
 * button and the website button both pop the login-notification entry.
 */
using BrisaTec.Util;

using System.Text;

using UnityEngine;

namespace BrisaTec.Ccg
{
    public class RegisterWarningPanel : XPanel
    {
        public ProxyButton BackButton;
        public ProxyButton RegisterButton;
        public ProxyButton RegisterGoogleButton;
        public ProxyButton RegisterFacebookButton;

        /// <summary>
        /// Fixed notification GUID used to request this panel through LoginNotificationPanel.
        /// </summary>
        private static readonly GUID NotificationGuid = new GUID(1087711092680551396);

        /// <summary>
        /// Null until LinkOAuthBrowser succeeds; while it is null, each Show requests a new code.
        /// </summary>
        private string linkCode;

        public static void ShowPanel()
        {
            LoginNotificationPanel.TryShow(NotificationGuid);
        }

        protected override void Start()
        {
            base.Start();

            ProxyButton.VerifySetButtonClickHandler(BackButton, onBackClicked);
            ProxyButton.VerifySetButtonClickHandler(RegisterButton, onRegisterButtonClicked);

            ProxyButton.VerifySetOpenUrl(RegisterGoogleButton, () => getRegisterOAuthUrl(OAuthProvider.Google));
            ProxyButton.VerifySetOpenUrl(RegisterFacebookButton, () => getRegisterOAuthUrl(OAuthProvider.Facebook));
        }

        #region Callbacks

        void onRegisterButtonClicked()
        {
            onRegisterButtonPointerClick();
            SceneSingleton<MainMenu2>.Instance.PopPanel(EPanel.LoginNotification, true, false);
        }

        /// <summary>
        /// Creates the profile details panel and loads the current profile data into it, because
        /// the OAuth link URL is obtained from that panel with the stored link code.
        /// </summary>
        string getRegisterOAuthUrl(OAuthProvider oauthProvider)
        {
            PlayerProfileDetailsPanel.Instantiate(SceneSingleton<MainMenu2>.Instance.PlayerProfileDetailsPanelPrefab, SceneSingleton<MainMenu2>.Instance.LoadInPanelParent, 
                EPanel.PlayerProfileDetails, ModalState.MainMenuLoadInPanel, null);
            PlayerProfileDetailsPanel.Instance.UpdateProfileData(GlobalSingleton<ClientController>.Instance.GetPlayerProfileData(), "CollectionPanel");

            return PlayerProfileDetailsPanel.Instance.GetOAuthLinkUrl(oauthProvider, linkCode);
        }

        void OnLinkOAuthBrowserLinkCodeReceived(XResult<string> linkResult)
        {
            // On failure the OAuth buttons stay disabled and linkCode stays null, so the next Show
            // tries again.
            if (linkResult.IsFaulted)
            {
                return;
            }

            linkCode = linkResult.Result;

            ProxyButton.VerifySetButtonInteractable(RegisterGoogleButton, true);
            ProxyButton.VerifySetButtonInteractable(RegisterFacebookButton, true);
        }
        #endregion

        void onBackClicked()
        {
            SceneSingleton<MainMenu2>.Instance.PopPanel(EPanel.LoginNotification, true, false);
        }

        public override void Show(bool immediate)
        {
            if (linkCode == null)
            {
                GlobalSingleton<ClientController>.Instance.LinkOAuthBrowser(OnLinkOAuthBrowserLinkCodeReceived);

                ProxyButton.VerifySetButtonInteractable(RegisterGoogleButton, false);
                ProxyButton.VerifySetButtonInteractable(RegisterFacebookButton, false);
            }

            base.Show(immediate);
        }

        /// <summary>
        /// Appends the local player's account id and guest register token as key-value pairs after
        /// the "?" of the website's guest registration path, then opens the resulting URL.
        /// </summary>
        void onRegisterButtonPointerClick()
        {
            PlayerData localPlayer = GlobalSingleton<ClientController>.Instance.PlayerData;
            var builder = new StringBuilder();
            HttpUtil.AppendUrlKeyValue(builder, "accountId", localPlayer.AccountId.value.ToString());
            HttpUtil.AppendUrlKeyValue(builder, "guestRegisterToken", localPlayer.GuestRegisterToken);
            string url = SiteConfig.Instance.GetWebsiteUrl("/Account/RegisterGuest?") + builder.ToString();

            GlobalSingleton<ClientController>.Instance.OpenUrl(url);
        }
    }
}
