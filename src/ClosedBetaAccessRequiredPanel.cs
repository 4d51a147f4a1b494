/*
 * Main-menu panel saying closed beta access is required. The static PanelStackShow and
 * PanelStackHide calls lazily create one shared instance, set or clear its game-dialog modal
 * state, and show or hide it.
 */
using BrisaTec.Util;
using UnityEngine;
using Moona;

namespace BrisaTec.Ccg
{
	public class ClosedBetaAccessRequiredPanel : XPanel
	{
		static XPanel instance;
	
		public ProxyButton GetAccessButton;
		public ProxyButton BackButton;

		protected override void Start()
		{
			base.Start();

			// The URL delegate pops this panel first, then returns the closed beta page on the
			// site.
			ProxyButton.VerifySetOpenUrl(GetAccessButton, delegate {
				SceneSingleton<MainMenu2>.Instance.PopPanel(EPanel.ClosedBetaAccessRequiredPanel);
				return SiteConfig.Instance.GetWebsiteUrl("/ClosedBeta");
			});
			
			ProxyButton.VerifySetButtonClickHandler(BackButton, delegate
			{
				SceneSingleton<MainMenu2>.Instance.PopPanel(EPanel.ClosedBetaAccessRequiredPanel);
			});
		}

		public static void PanelStackShow(bool pushed, bool immediate, object unusedParam)
		{
			if (instance == null)
			{
				// The single instance is kept in a static field and reused on later shows.
				instance = Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.ClosedBetaAccessRequiredPanel, SceneSingleton<MainMenu2>.Instance.LoadInPanelParent);
			}

			if (XDebug.Verify(instance != null))
			{
				ClientController.SetModalStateForPanel(EPanel.ClosedBetaAccessRequiredPanel, ModalState.GameDialog, instance, pushed, null);
				instance.Show(immediate);
			}
		}

		public static void PanelStackHide(bool popped, bool immediate)
		{
			if (instance != null)
			{
				ClientController.ClearOrSuppressModalStateForPanel(ModalState.GameDialog, instance, popped);

				if (instance.IsActive())
				{
					if (popped)
					{
						// The transition sound plays only when the panel is popped, not merely
						// hidden.
						GlobalSingleton<AudioData>.Instance.UiPanelTransition?.Play2D();
					}

					instance.Hide(immediate);
				}
			}
		}
	}
}
