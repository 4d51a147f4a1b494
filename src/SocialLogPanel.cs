/*
 * Keeps a scrollable log of social notifications, built from entry prefabs instantiated under
 * Content. Show creates the single panel instance from a prefab on first use, and initialize then
 * clears Content and replays the notifications held by ClientSocialManager through
 * AddNotification. AddNotification routes a network message by its message type to a per-type
 * overload. That overload picks a prefab and localization key for each SocialNotify value, skips
 * several kinds when the other account is blocked, and wires accept or watch actions onto entry
 * buttons. Entries are stored with their ticket so RemoveNotification can find and destroy them
 * later.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	using EMessage = BrisaTec.EMessage;
	using NetMessage = BrisaTec.NetMessage;

	public class SocialLogPanel : XPanel
	{
		public static SocialLogPanel Instance;
		public static bool IsInstantiated
		{
			get
			{
				return Instance != null;
			}
		}
		public static SocialLogPanel Show( SocialLogPanel prefab, Transform parent)
		{
			// A new panel is built and initialized only when ExistsInScene reports no instance.
			// Later calls just reactivate the existing panel, so its entries are not rebuilt from
			// the manager.
			if( !Instance.ExistsInScene())
			{
				if( !XDebug.Verify( prefab != null))
					return null;

				Instance = UnityEngine.Object.Instantiate<SocialLogPanel>( prefab, parent, false);
				Instance.SetActive( true);
				Instance.initialize();
				if( XDebug.Verify( Instance.CanvasGroupLerpToggle != null))
				{
					Instance.CanvasGroupLerpToggle.IsOn = true;
				}

				return Instance;
			}

			Instance.SetActive( true);
			Instance.CanvasGroupLerpToggle.IsOn = true;

			return Instance;
		}
		private void SetActive( bool active)
		{
			this.gameObject.SetActive( active);
		}


		public LerpToggleBase CanvasGroupLerpToggle;
		public ScrollRect ScrollView;
		public RectTransform Content;
		public SocialLogEntry ActionPrefab;
		public SocialLogEntry LoginPrefab;
		public SocialLogEntry LogoutPrefab;
		public SocialLogEntry FightingPrefab;
		public SocialLogEntry ChallengePrefab;
		public SocialLogEntry FightMePrefab;
		public SocialLogEntry InEmojiPrefab;
		public SocialLogEntry OutEmojiPrefab;
		public ProxyInputField InputField;
		public SocialContextMenu ContextMenu;

		public const int InputLimit = 100;

		/// <summary>
		/// Holds every entry created by addEntry, in creation order; RemoveNotification searches it
		/// by ticket.
		/// </summary>
		List<SocialLogEntry> entries = new List<SocialLogEntry>();

		private void initialize()
		{
			if( XDebug.Verify( this.ScrollView != null))
			{
				InputNormalizer.Normalize( ScrollView, 1f);
			}

			if( XDebug.Verify( this.Content != null))
			{
				// Clearing Content first means the replay below builds the whole log from
				// ClientSocialManager's stored notifications.
				this.Content.DestroyChildren();

				if( ClientSocialManager.IsInstantiated)
				{
					var notifications = ClientSocialManager.Instance.Notifications;
					if( notifications != null)
					{
						foreach( var notification in notifications)
						{
							AddNotification( notification.Message, notification.Time);
						}
						// A vertical normalized position of 0 is the bottom of the scroll content.
						this.ScrollView.verticalNormalizedPosition = 0;
					}
				}
			}

			if( XDebug.Verify( this.InputField != null))
			{
				InputField.Instance.InputField.keyboardType = TouchScreenKeyboardType.Default;
				InputField.Instance.InputField.caretColor = Color.white;

				InputField.Instance.characterLimit = InputLimit;
				// inputValidate passes each character through unchanged.
				InputField.Instance.onValidateInput = inputValidate;

				// Removing the listeners first stops repeated initialization from registering
				// inputEnd twice.
				InputField.Instance.onEndEdit.RemoveAllListeners();
				InputField.Instance.onEndEdit.AddListener( inputEnd);
			}
		}

		public void UpdateData()
		{

		}

		/// <summary>
		/// Returns null when any reference is missing or the relation has no name. Otherwise it
		/// instantiates the prefab under Content, tags the entry with ticket and type, formats the
		/// localized string with the other player's name, and records the entry in entries.
		/// </summary>
		private SocialLogEntry addEntry ( UInt64 ticket, SocialLogEntry prefab, SocialNotify notifyType, string formatStr, ClientSocialRelation csr)
		{
			if( !XDebug.Verify( ScrollView != null && Content != null && prefab != null && csr != null && !string.IsNullOrEmpty( csr.Name)))
			{
				return null;
			}

			var entry = UnityEngine.Object.Instantiate( prefab, Content);
			if( !XDebug.Verify( entry != null && entry.Text != null))
			{
				return null;
			}

			entry.transform.localRotation = Quaternion.identity;
			entry.Ticket = ticket;
			entry.Type = notifyType;
			entry.Text.text = Localization.GetFormatted( formatStr, csr.Name);

			entries.Add( entry);

			// Gives the scroll view a vertical velocity of 250 so it keeps moving after each new
			// entry.
			ScrollView.velocity = new Vector2( 0, 250);

			return entry;
		}

		private SocialLogEntry addActionEntry ( UInt64 ticket, SocialNotify notifyType, string formatStr, ClientSocialRelation csr)
		{
			 return addEntry( ticket, ActionPrefab, notifyType, formatStr, csr);
		}

		/// <summary>
		/// Replaces any listeners already on the button, so the button runs only this action. A
		/// null entry, which addEntry returns on failure, leaves nothing wired.
		/// </summary>
		private void setButtonBehavior ( SocialLogEntry entry, Action onClickAction)
		{
			if( !XDebug.Verify( entry != null && entry.Button != null && onClickAction != null))
			{
				return;
			}

			entry.Button.onClick.RemoveAllListeners();
			entry.Button.onClick.AddListener(
				() =>
				{
					onClickAction();
				});
		}

		/// <summary>
		/// The as casts give null on a type mismatch, and the overloads' checks then return. Any
		/// other message type only logs a warning.
		/// </summary>
		public void AddNotification( NetMessage notification, DateTime time)
		{
			if( !XDebug.Verify( notification != null))
				return;

			switch( notification.EMessage)
			{
				case EMessage.TourneyNotify:
					addNotification( notification as TourneyNotify_FeCl, time); break;
				case EMessage.SocialNotify:
					addNotification( notification as SocialNotify_FeCl, time); break;
				default:
					XDebug.LogWarning( "SocialLogPanel.AddNotification() - Unhandled message type");
					break;
			}
		}
		/// <summary>
		/// Each case maps a notification type to a prefab and a localization key. The Type stored
		/// on the entry is usually the case's own value, but Challenged1v1By stores Challenge1v1
		/// and both 2v2 challenged cases store Challenge2v2.
		/// </summary>
		private void addNotification( SocialNotify_FeCl notification, DateTime time)
		{
			if( !XDebug.Verify( notification != null && Content != null))
				return;

			switch( notification.Type)
			{
				case SocialNotify.Follow:
					addActionEntry( notification.Token, SocialNotify.Follow, "SocialNotify_Following", notification.Other);
					break;
				case SocialNotify.Unfollow:
					addActionEntry( notification.Token, SocialNotify.Unfollow, "SocialNotify_Unfollowing", notification.Other);
					break;
				case SocialNotify.FollowedBy:
					// FollowedBy, Login, Logout, EnterGame, ExitGame, the challenged-by cases and
					// CancelChallengeBy are dropped when the local player blocks the other
					// account. Actions such as Follow, Block or Favorite are not filtered.
					if( ClientSocialManager.Instance.IsBlocking( notification.Other.AccountId))
						break;
					addActionEntry( notification.Token, SocialNotify.FollowedBy, "SocialNotify_FollowedBy", notification.Other);
					break;

				case SocialNotify.Block:
					addActionEntry( notification.Token, SocialNotify.Block, "SocialNotify_Blocking", notification.Other);
					break;
				case SocialNotify.Unblock:
					addActionEntry( notification.Token, SocialNotify.Unblock, "SocialNotify_Unblocking", notification.Other);
					break;

				case SocialNotify.Favorite:
					addActionEntry( notification.Token, SocialNotify.Favorite, "SocialNotify_Favoriting", notification.Other);
					break;
				case SocialNotify.Unfavorite:
					addActionEntry( notification.Token, SocialNotify.Unfavorite, "SocialNotify_Unfavoriting", notification.Other);
					break;

				case SocialNotify.Login:
					if( ClientSocialManager.Instance.IsBlocking( notification.Other.AccountId))
						break;
					addEntry( notification.Token, LoginPrefab, SocialNotify.Login, "SocialNotify_Login", notification.Other);
					break;
				case SocialNotify.Logout:
					if( ClientSocialManager.Instance.IsBlocking( notification.Other.AccountId))
						break;
					addEntry( notification.Token, LogoutPrefab, SocialNotify.Logout, "SocialNotify_Logout", notification.Other);
					break;
				case SocialNotify.EnterGame:
					if( ClientSocialManager.Instance.IsBlocking( notification.Other.AccountId))
						break;
					{
						// EnterGame needs a ClientSocialFriend to read the match type; any other
						// relation returns without an entry.
						var friend = notification.Other as ClientSocialFriend;
						if( !XDebug.Verify( friend != null))
							return;

						// Every listed match type maps to FightingPrefab, while None or an
						// unlisted type gives null and no entry.
						var prefab = getEnterGamePrefab( friend.MatchType);
						if( !XDebug.Verify( prefab != null))
							return;

						var localizedString = SocialNotification.GetMatchTypeFormatString( "SocialNotify_EnterGame", friend.MatchType);
						if( !XDebug.Verify( localizedString != null))
							return;

						var entry = addEntry( notification.Token, prefab, SocialNotify.EnterGame, localizedString, friend);
						// The click action captures this local, which is read once when the entry
						// is created.
						var accountId = friend.AccountId;

						setButtonBehavior( entry,
							() =>
							{
								ClientSocialManager.Instance.WatchMatch( accountId);
							});
					}
					break;
				case SocialNotify.ExitGame:
					if( ClientSocialManager.Instance.IsBlocking( notification.Other.AccountId))
						break;
					addEntry( notification.Token, LogoutPrefab, SocialNotify.ExitGame, "SocialNotify_ExitGame", notification.Other);
					break;
				case SocialNotify.Challenge1v1:
					{
						var otherFriend = notification.Other as ClientSocialFriend;
						if( !XDebug.Verify( otherFriend != null))
							return;

						// Outgoing challenges reuse LoginPrefab and get no button action.
						addEntry( notification.Token, LoginPrefab, SocialNotify.Challenge1v1, "SocialNotify_Challenge1v1", otherFriend);
					}
					break;
				case SocialNotify.Challenged1v1By:
					if( ClientSocialManager.Instance.IsBlocking( notification.Other.AccountId))
						break;
					{
						var otherFriend = notification.Other as ClientSocialFriend;
						if( !XDebug.Verify( otherFriend != null))
							return;

						var entry = addEntry( notification.Token, ChallengePrefab, SocialNotify.Challenge1v1, "SocialNotify_Challenged1v1By", otherFriend);
						var accountId = otherFriend.AccountId;

						setButtonBehavior( entry,
							() => { ClientSocialManager.Instance.AcceptChallenge( accountId); });
					}
					break;
				case SocialNotify.Challenged2v2By:
				case SocialNotify.Challenged2v2AllyBy:
					if( ClientSocialManager.Instance.IsBlocking( notification.Other.AccountId))
						break;
					{
						var otherFriend = notification.Other as ClientSocialFriend;
						if( !XDebug.Verify( otherFriend != null))
							return;

						// Ally and non-ally 2v2 challenges share ChallengePrefab and the accept
						// action; only the localization key differs.
						var notifyType = notification.Type == SocialNotify.Challenged2v2AllyBy
							? "SocialNotify_Challenged2v2AllyBy" : "SocialNotify_Challenged2v2By";
						
						var entry = addEntry( notification.Token, ChallengePrefab, SocialNotify.Challenge2v2, notifyType, otherFriend);
						var accountId = otherFriend.AccountId;

						setButtonBehavior( entry,
							() => { ClientSocialManager.Instance.AcceptChallenge( accountId); });
					}
					break;
				case SocialNotify.CancelChallenge:
					{
						var otherFriend = notification.Other as ClientSocialFriend;
						if( !XDebug.Verify( otherFriend != null))
							return;

						addEntry( notification.Token, LoginPrefab, SocialNotify.CancelChallenge, "SocialNotify_CancelChallenge", otherFriend);
					}
					break;
				case SocialNotify.CancelChallengeBy:
					if( ClientSocialManager.Instance.IsBlocking( notification.Other.AccountId))
						break;
					{
						var otherFriend = notification.Other as ClientSocialFriend;
						if( !XDebug.Verify( otherFriend != null))
							return;

						addEntry( notification.Token, LoginPrefab, SocialNotify.CancelChallengeBy, "SocialNotify_CancelChallengeBy", otherFriend);					
					}
					break;
				case SocialNotify.DeclineChallengeBy:
					{
						var otherFriend = notification.Other as ClientSocialFriend;
						if( !XDebug.Verify( otherFriend != null))
							return;

						addEntry( notification.Token, LogoutPrefab, SocialNotify.DeclineChallengeBy, "SocialNotify_DeclineChallengeBy", otherFriend);
					}
					break;
				case SocialNotify.AcceptChallengeBy:
					{
						var otherFriend = notification.Other as ClientSocialFriend;
						if( !XDebug.Verify( otherFriend != null))
							return;

						addEntry( notification.Token, LogoutPrefab, SocialNotify.AcceptChallengeBy, "SocialNotify_AcceptChallengeBy", otherFriend);
					}
					break;
				// These types are recognized but produce no entry, unlike unknown values, which
				// log an error.
				case SocialNotify.SpectatorEnter:
				case SocialNotify.SpectatorLeave:
				case SocialNotify.Challenge2v2:
				case SocialNotify.Challenge2v2Ally:
				case SocialNotify.BeginChallenge:
				case SocialNotify.BeginChallengeBy:
				case SocialNotify.ChallengePending:
				case SocialNotify.MatchInQueue:
				case SocialNotify.MatchOnDeck:
					break;
				default:
					XDebug.LogError( "Unhandled SocialNotify: {0}", notification.Type);
					break;
			}
		}

		/// <summary>
		/// Only the default SocialNotify value is accepted, and it adds nothing. Every other type
		/// logs an error, so tourney messages never create entries here.
		/// </summary>
		private void addNotification( TourneyNotify_FeCl notification, DateTime time)
		{
			if( !XDebug.Verify( notification != null && Content != null))
				return;

			switch( notification.Type)
			{
				case default( SocialNotify):
					break;
				default:
					XDebug.LogError( "Unhandled SocialNotify: {0}", notification.Type);
					break;
			}
		}

		/// <summary>
		/// Removes only the first entry with the given ticket, and an unknown ticket does nothing.
		/// The entry is detached from Content before Destroy because Destroy takes effect at the
		/// end of the frame, and detaching removes the entry from Content's children right away.
		/// </summary>
		public void RemoveNotification( UInt64 ticket)
		{
			if( !XDebug.Verify( Content != null && this.entries != null))
				return;

			var index = this.entries.FindIndex( entry => entry.Ticket == ticket);
			if( index < 0 || index >= this.entries.Count)
				return;
				
			var entry = this.entries[index];
			if( XDebug.Verify( entry != null))
			{
				this.entries.RemoveAt( index);
				entry.transform.SetParent( null);
				UnityEngine.Object.Destroy( entry.gameObject);
			}
		}

		private char inputValidate( string text, int charIndex, char inchar)
		{
			return inchar;
		}

		/// <summary>
		/// Clears the field only when the edit ended through Return or the Submit button this
		/// frame; ending the edit any other way keeps the text.
		/// </summary>
		private void inputEnd( string value)
		{
			if( !XDebug.Verify( InputField != null))
				return;

			if( Input.GetKeyDown( KeyCode.Return) || Input.GetButtonDown( "Submit"))
			{
				InputField.Instance.text = "";
			}
		}

		/// <summary>
		/// MatchType.None falls into the default branch, so it returns null, as any unlisted value
		/// does.
		/// </summary>
		public SocialLogEntry getEnterGamePrefab( MatchType matchType)
		{
			switch ( matchType)
			{
				case MatchType.Demo: 		return FightingPrefab;
				case MatchType.Story: 		return FightingPrefab;
				case MatchType.Practice: 	return FightingPrefab;
				case MatchType.Brawl: 		return FightingPrefab;
				case MatchType.Gauntlet: 	return FightingPrefab;
				case MatchType.Versus: 		return FightingPrefab;
				case MatchType.Ranked: 		return FightingPrefab;
				case MatchType.Arena: 		return FightingPrefab;
				case MatchType.TwoHG: 		return FightingPrefab;
				case MatchType.Puzzle: 		return FightingPrefab;
				case MatchType.Trials: 		return FightingPrefab;
				case MatchType.None:
				default: break;
			}
			return null;
		}
	}
}
