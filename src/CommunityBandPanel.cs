using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class CommunityBandPanel : XBandPanel<CommunityBandPanel>
	{
		/// <summary>
		/// Returns whether the band is showing; params are applied to an existing instance before
		/// it is shown, or held for a new one until it shows.
		/// </summary>
		public static bool InstantiateAndShow(CommunityBandPanel prefab, Transform parent, object panelParams, bool pushed, bool immediate = false)
		{
			// if already shown, just tweak params
			if (XBandPanel<CommunityBandPanel>.instance != null)
			{
				XBandPanel<CommunityBandPanel>.instance.panelParams = panelParams as CommunityPanelParams;
				return InstantiateAndShow(EPanel.Community, prefab, parent, pushed, immediate);
			}

			// if not shown, instantiate it
			// Params are held until the new instance shows, because instance is null until then.
			pendingParams = panelParams as CommunityPanelParams;
			if (InstantiateAndShow(EPanel.Community, prefab, parent, pushed, immediate))
			{
				pendingParams = null;
				return true;
			}

			// failed
			pendingParams = null;
			return false;
		}

		public override void Show(bool immediate = false, object param = null)
		{
			base.Show(immediate, param);

			// instantiate community panel
			if (XDebug.Verify(Container != null && CommunityPanelPrefab != null))
			{
				CommunityPanel.Show(CommunityPanelPrefab, Container, panelParams ?? pendingParams);
				pendingParams = null;
				// Params are used once; later Shows without new params pass null to
				// CommunityPanel.
				panelParams = null;
			}
			// instantiate community action panel
			if (XDebug.Verify(SocialLogContainer != null && SocialLogPrefab != null))
			{
				SocialLogPanel.Show(SocialLogPrefab, SocialLogContainer);
			}
		}

		public override void Hide(bool immediate = false)
		{
			base.Hide(immediate);

			// hide community panel
			if (XDebug.Verify(Container != null) && CommunityPanel.IsInstantiated)
			{
				CommunityPanel.Instance.Hide(immediate);
			}
		}

		// UI references

		public Transform Container;
		public Transform SocialLogContainer;

		public CommunityPanel CommunityPanelPrefab;
		public SocialLogPanel SocialLogPrefab;

		CommunityPanelParams panelParams;
		static CommunityPanelParams pendingParams;
	}
}
