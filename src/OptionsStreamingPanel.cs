/*
 * Drives an options tab for Twitch streaming, with a toggle that writes
 * TwitchOverlayController.IsStreamingEnabled and a button that opens a website page to link the
 * account. Each Show requests a browser link code when none is held or the held one is 30 minutes
 * old, refreshes both controls, and registers for the server message sent when a browser link
 * completes. The arrival of a code, or of that message, reruns the refresh, so the UI follows the
 * player's login and linked-provider state.
 */
using System;
using System.Text;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
	public class OptionsStreamingPanel : XPanel
	{
		public ProxyToggle EnableStreaming;
		public ProxyButton LinkAccountButton;
        public CanvasGroup EnableStreamingCanvasGroup;
        public CanvasGroup StreamDetailsCanvasGroup;

		/// <summary>
		/// This stays null until the server returns a code, and the link button stays disabled
		/// while it is null.
		/// </summary>
		private string LinkCode = null;
		private DateTime LinkCodeTime;

		protected override void Awake()
		{
			base.Awake();

			// The URL is built when the button is used, so it carries whatever LinkCode is current
			// at that moment.
			ProxyButton.VerifySetOpenUrl(LinkAccountButton, getLinkAccountUrl);
			ProxyButton.VerifySetButtonInteractable(LinkAccountButton, false);

			ProxyToggle.VerifySetValueChangedAction(EnableStreaming, onEnableStreamingValueChanged);
		}

		private bool isTwitchLinkedOAuthProvider
		{
			get
			{
				return GlobalSingleton<ClientController>.IsInstantiated
					&& GlobalSingleton<ClientController>.Instance.HasPlayerData
					&& GlobalSingleton<ClientController>.Instance.PlayerData.LinkedOAuthProviders != null
					&& GlobalSingleton<ClientController>.Instance.PlayerData.LinkedOAuthProviders.Contains(OAuthProvider.Twitch);
			}
		}

		private void updateEnableStreamingToggle()
		{
			if (XDebug.Verify(EnableStreaming != null))
			{
				// The toggle can be used only when both controllers exist and player data is
				// loaded. It shows as on only when streaming is enabled, the player is logged in
				// and Twitch is linked.
				bool enableStreamingCallable = GlobalSingleton<TwitchOverlayController>.IsInstantiated
					&& GlobalSingleton<ClientController>.IsInstantiated
					&& GlobalSingleton<ClientController>.Instance.HasPlayerData;
				ProxyToggle.VerifySetInteractable(EnableStreaming, enableStreamingCallable);

				if (enableStreamingCallable)
				{
					EnableStreaming.isOn = GlobalSingleton<TwitchOverlayController>.Instance.IsStreamingEnabled
						&& GlobalSingleton<ClientController>.Instance.IsLoggedIn // (verify online)
                        && isTwitchLinkedOAuthProvider; // (if not linked, can't authenticate)
				}
			}
		}

		private void updateEnableLinkButton()
		{
			bool showLinkAccount = LinkCode != null
				&& GlobalSingleton<ClientController>.Instance.HasPlayerData
				&& GlobalSingleton<ClientController>.Instance.IsLoggedIn
            	&& !isTwitchLinkedOAuthProvider;

			ProxyButton.VerifySetButtonInteractable(LinkAccountButton, showLinkAccount);

			// Exactly one of the two groups is active: the stream details when a code is held, the
			// player is logged in and Twitch is linked, and the enable-streaming group otherwise.
			bool showStreamDetails = LinkCode != null
				&& GlobalSingleton<ClientController>.Instance.HasPlayerData
				&& GlobalSingleton<ClientController>.Instance.IsLoggedIn
				&& isTwitchLinkedOAuthProvider;

			if (XDebug.Verify(EnableStreamingCanvasGroup != null))
			{
                EnableStreamingCanvasGroup.gameObject.SetActive(!showStreamDetails);
			}

            if (XDebug.Verify(StreamDetailsCanvasGroup != null))
			{
                StreamDetailsCanvasGroup.gameObject.SetActive(showStreamDetails);
			}
        }

		public override void Show(bool immediate = false)
		{
			base.Show(immediate);

			tryGetLinkCode();
			updateEnableLinkButton();
			updateEnableStreamingToggle();

			GlobalSingleton<ClientController>.Instance.MessageHandler.Register(EMessage.LinkOAuthProviderBrowserLinked, onOAuthProviderBrowserLinked);
		}

		public override void Hide(bool immediate = false)
		{
			base.Hide(immediate);
		}

		private void tryGetLinkCode()
		{
			// A code received 10 minutes ago is reused, while one received 30 or more minutes ago
			// is requested again.
			if (LinkCode == null || DateTime.UtcNow >= LinkCodeTime + TimeSpan.FromMinutes(30))
			{
				GlobalSingleton<ClientController>.Instance.LinkOAuthBrowser(onLinkOAuthBrowserLinkCodeReceived);
			}
		}

		private void onLinkOAuthBrowserLinkCodeReceived(XResult<string> linkCode)
		{
			if (linkCode.Success)
			{
				LinkCode = linkCode.Result;
				LinkCodeTime = DateTime.UtcNow;
			}
			else
			{
				LinkCode = null;
				// Resetting the time together with the code makes the next Show request a new
				// code.
				LinkCodeTime = DateTime.MinValue;
			}

			updateEnableLinkButton();
		}

		private string getLinkAccountUrl()
		{
			string baseUrl = HttpUtil.PrefixWithHttpOrHttpsIfMissing(SiteConfig.Instance.GetWebsiteUrl("/Account/Twitch?"));
			StringBuilder url = new StringBuilder();
			HttpUtil.AppendUrlKeyValue(url, "LinkCode", LinkCode);
			return baseUrl + url.ToString();
		}

		private void onOAuthProviderBrowserLinked(NetMessage untypedMessage)
		{
			LinkOAuthProviderBrowserLinked_FeCl message = untypedMessage as LinkOAuthProviderBrowserLinked_FeCl;
			if (message != null)
			{
				updateEnableLinkButton();
				updateEnableStreamingToggle();
			}
			else
			{
				// Any other message type is only logged as a warning and changes nothing.
				XDebug.LogWarning("Unhandled message: {0}", untypedMessage);
			}
		}

		private void onEnableStreamingValueChanged(bool isOn)
		{
			GlobalSingleton<TwitchOverlayController>.Instance.IsStreamingEnabled = isOn;
		}
	}
}
