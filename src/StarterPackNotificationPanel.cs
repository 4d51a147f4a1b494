/*
 * Panel whose Go button pops the login-notification entry and then opens the store with a request
 * carrying the starter pack display name.
 */
using BrisaTec.Util;

using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class StarterPackNotificationPanel : XPanel
    {
        public ProxyButton GoButton;

        /// <summary>
        /// Name placed in the ShowStoreRequest that the store panel receives.
        /// </summary>
        public const string StarterPackDisplayName = "StarterPack";

        protected override void Start()
        {
            base.Start();

            ProxyButton.VerifySetButtonClickHandler(GoButton, OnGoButtonClicked);
        }

        void OnGoButtonClicked()
        {
            SceneSingleton<MainMenu2>.Instance.PopPanel(EPanel.LoginNotification, true, false);

            ShowStoreRequest showStoreRequest = new ShowStoreRequest(StarterPackDisplayName);
            SceneSingleton<MainMenu2>.Instance.ShowPanel(EPanel.Store, false, showStoreRequest);
        }
    }
}
