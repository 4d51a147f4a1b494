/*
 * Fills one friend row of the community list from a ClientSocialFriend: the name, the portrait, an
 * empty guild field, a localized status line and an optional favorite toggle. The status comes
 * first from any pending challenge, then from online state, then offline. Clicking favorite
 * disables the button and sends a Favorite or Unfavorite social action, depending on the row's
 * current IsFavorite.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class CommunityFriendEntry : CommunityRelationEntry
	{
		public RawImage Portrait;
		public Text Guild;
		public Text Status;			// Online, Offline...
		public Button Favorite;
		public bool IsFavorite { get; set; }

		public void SetData(ClientSocialFriend csf, bool canFav)
		{
			AccountId = csf.AccountId;
			if (XDebug.Verify(Name != null))
			{
				Name.text = (csf.Name != null) ? csf.Name : "";
			}
			if (XDebug.Verify(Portrait != null))
			{
				// With an invalid pic the portrait is cleared rather than keeping the previous entry's texture.
				if (csf.Pic != GUID.Invalid)
				{
					if (CardUtil.LoadTexture(csf.Pic) is var tex && XDebug.Verify(tex != null))
					{
						Portrait.texture = tex;
					}
				}
				else
				{
					Portrait.texture = null;
				}
			}
			if (XDebug.Verify(Guild != null))
			{
				Guild.text = "";
			}
			if (XDebug.Verify(Status != null))
			{
				Status.text = getStatus(csf);
			}
			if (XDebug.Verify(Favorite != null))
			{
				Favorite.gameObject.SetActive(canFav);
				if (canFav)
				{
					if (XDebug.Verify(CommunityPanel.Instance != null && CommunityPanel.Instance.FavoriteOn != null && CommunityPanel.Instance.FavoriteOff != null))
					{
						IsFavorite = (csf.Flags & SocialFlags.Favorite) != 0;
						setFavoriteIcon(IsFavorite);
						// Old listeners are removed first so a reused row doesn't pile up click
						// handlers.
						Favorite.onClick.RemoveAllListeners();
						Favorite.interactable = true;
						Favorite.onClick.AddListener(() => onClickFavorite());
					}
				}
			}
			setContextMenu();
		}

		string getStatus(ClientSocialFriend csf)
		{
			string s = "";
			// A challenge status wins over online or offline status. If its localization token is
			// missing, the normal status is used instead.
			if (ClientSocialManager.Instance.TryGetChallengeInfo(csf.AccountId, out MatchType mt, out bool toAlly, out bool accepted))
			{
				if (Localization.TryGet(accepted ? "SocialStatus_Accepted" : (toAlly ? "SocialStatus_ChallengingAlly" : "SocialStatus_Challenging"), out s))
				{
					// For 2v2 challenges, the 2v2 text is appended to the challenge text.
					if (mt == MatchType.TwoHG)
					{
						s += Localization.Get("SocialStatus_2v2");
					}
					return s;
				}
			}
			// A LastOnline of MaxValue marks the friend as online right now.
			if (csf.LastOnline == DateTime.MaxValue)
			{
				if (csf.GameId != DBID.Invalid)
				{
					// A game id with no match type is shown as spectating.
					if (csf.MatchType != MatchType.None)
					{
						if (Localization.TryGet(SocialNotification.GetMatchTypeFormatString("SocialStatus_InGame", csf.MatchType), out s))
						{
							return s;
						}
					}
					else
					{
						if (Localization.TryGet("SocialStatus_Spectating", out s))
						{
							return s;
						}
					}
				}
	
				Localization.TryGet("SocialStatus_Online", out s);
				return s;
			}
			if (csf.LastOnline >= DateTime.MinValue)
			{
				Localization.TryGet("SocialStatus_Offline", out s);
				return s;
			}
			return s;
		}

		void setFavoriteIcon(bool isFavorite)
		{
			if (Favorite.image is Image image)
			{
				image.sprite = (isFavorite ? CommunityPanel.Instance.FavoriteOn : CommunityPanel.Instance.FavoriteOff);
			}
		}

		void onClickFavorite() // via on-click
		{
			if (!XDebug.Verify(!ClientController.Instance.IsStandAlone))
				return;
			// The button stays non-interactive until SetData makes it interactable again.
			Favorite.interactable = false;
			// The handle and picture from the lookup are passed along with the action.
			ClientSocialManager.Instance.Lookup(AccountId, out string handle, out GUID pic, out long lv);
			SocialAction action = (IsFavorite ? SocialAction.Unfavorite : SocialAction.Favorite);
			ClientSocialManager.Instance.PerformSocialAction(action, handle, AccountId, pic, DateTime.UtcNow);
		}
	}
}
