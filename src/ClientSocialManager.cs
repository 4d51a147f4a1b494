/*
 * Keeps a client-side cache of other players' names, portraits, match state and last-seen times,
 * keyed by account id. The cache is filled from game setups, match history, league data and server
 * social messages. Register merges each report into one Node per account, keeping whichever data
 * has the higher sequence number or, on a tie, the later time. The cache is then synced both ways
 * with the ClientSocial following, blocking and followers lists. Outgoing social requests are sent
 * from here, and server replies update challenge state and the UI panels. A capped, oldest-first
 * notification list is mirrored into the social log panel and a single registered popup.
 */
using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
	public class ClientSocialManager : GlobalSingleton<ClientSocialManager>
	{
		#region Fields

		/// <summary>
		/// Compared with Unity's Time.time in CanChallenge: while a challenge is already open, a
		/// new one is refused if no more than 30 seconds have passed since this value.
		/// </summary>
		private float lastChallengeTime;
		/// <summary>
		/// One Node per account id. Register adds an entry or merges into the existing one; Clear
		/// empties the dictionary.
		/// </summary>
		private Dictionary<DBID, Node> lookup = new Dictionary<DBID, Node>();

		/// <summary>
		/// Last notification token handed out. addNotification pre-increments it, so the first
		/// token is 1, and Clear sets it back to 0 so tokens start over.
		/// </summary>
		private ulong curNotification = 0;
		/// <summary>
		/// Ordered oldest to newest: addNotification appends to the end, and cullNotifications
		/// removes from the front.
		/// </summary>
		private List<Notification> notifications = new List<Notification>();
		public List<Notification> Notifications { get { return notifications; } }
		/// <summary>
		/// The one popup that receives Popup-flagged notifications. It is set by RegisterPopup and
		/// stays null when no popup is registered.
		/// </summary>
		private SocialNotification notificationPopup;
		/// <summary>
		/// The list is culled back below this count before each add, so it holds at most this many
		/// plus one entries.
		/// </summary>
		private const int NotificationBuffer = 200;

		#region SocialActionResponse
		/// <summary>
		/// Raised by the handler that registerResponseHandler sets up for each outgoing request. It
		/// passes the reply's action, game id, other party and error text.
		/// </summary>
		public event Action<SocialAction, DBID, ClientSocialRelation, string> SocialActionResponse;
		#endregion

		#endregion

		#region Misc
		/// <summary>
		/// Resets the cache, the notification list and the token counter. The registered popup and
		/// any panel contents are left as they are.
		/// </summary>
		public void Clear()
		{
			this.lookup.Clear();
			notifications.Clear();
			curNotification = 0;
		}

		/// <summary>
		/// Determines if the given user ID is blocking the current user.
		/// </summary>
		/// <param name="id">The account ID</param>
		/// <returns>True if we are blocked by the given user ID</returns>
		public bool IsBlocking(DBID id)
		{
			// Returns false when the ClientSocial object has not been created yet, instead of
			// throwing.
			return ClientController.Instance.Social != null && ClientController.Instance.Social.IsBlocking(id);
		}
		#endregion

		#region Lookup
		private Node lookupByAccountId(DBID id)
		{
			Node result;
			// TryGetValue leaves result null for an unknown id, so every Lookup overload can test
			// for null.
			this.lookup.TryGetValue(id, out result);
			return result;
		}

		/// <summary>
		/// Obtains name corresponding to the given user ID.
		/// </summary>
		/// <param name="id">The account ID</param>
		/// <param name="name">The found name</param>
		/// <returns>True if name was found, otherwise false</returns>
		public bool Lookup(DBID id, out string name)
		{
			// On a miss, every out value is set to a null or invalid default and false is
			// returned. The other overloads follow the same pattern.
			Node node = lookupByAccountId(id);
			if (node == null)
			{
				name = null;
				return false;
			}
			name = node.Name;
			return true;
		}
		
		public bool Lookup(DBID id, out string name, out DateTime lastOnline)
		{
			Node node = lookupByAccountId(id);
			if (node == null)
			{
				name = null;
				// DateTime.MinValue stands for "never seen" when the account is not cached.
				lastOnline = DateTime.MinValue;
				return false;
			}
			name = node.Name;
			lastOnline = node.Time;
			return true;
		}

		public bool Lookup(DBID id, out string name, out GUID pic, out long seq)
		{
			Node node = lookupByAccountId(id);
			if (node == null)
			{
				name = null;
				// seq is reported as 0 when the account is not cached, which matches the value
				// Register stores for a long.MaxValue sequence.
				pic = GUID.Invalid;
				seq = 0;
				return false;
			}
			name = node.Name;
			pic = node.Pic;
			seq = node.Seq;
			return true;
		}

		public bool Lookup(DBID id, out string name, out GUID pic, out MatchType matchType, out DBID gameId)
		{
			Node node = lookupByAccountId(id);
			if (node == null)
			{
				name = null;
				pic = GUID.Invalid;
				matchType = MatchType.None;
				gameId = DBID.Invalid;
				return false;
			}
			name = node.Name;
			pic = node.Pic;
			matchType = node.MatchType;
			gameId = node.GameId;
			return true;
		}

		public PlayerEntryContext GetPlayerEntryContext(DBID id)
		{
			// Builds a new context object from the cached node on each call, and returns null for
			// an account that is not cached.
			Node node = lookupByAccountId(id);
			if (node == null)
			{
				return null;
			}
			return new PlayerEntryContext(id, node.Name, node.Pic, 0, node.Time);
		}
		#endregion

		#region Register
		/// <summary>
		/// The merged record for one account. Seq and Time decide which of two reports wins in
		/// Register, and updateClientSocialFriend can change them directly.
		/// </summary>
		class Node
		{
			public DBID Id;
			public string Name;
			public GUID Pic;
			public MatchType MatchType;
			public DBID GameId;
			
			public long Seq;
			public System.DateTime Time;

			public Node(DBID id, string name, GUID pic, MatchType matchType, DBID gameId, long seq, DateTime time)
			{
				Id = id;
				Name = name;
				Pic = pic;
				MatchType = matchType;
				GameId = gameId;

				Seq = seq;
				Time = time;
			}
		}
		
		public void Register(DBID id, string name, GUID pic, MatchType matchType, DBID gameId, long seq, DateTime dateTime)
		{
			if (!this.lookup.ContainsKey(id))
			{
				// A first report is stored as given, except that a long.MaxValue sequence is saved
				// as 0. Any later real server sequence above 0 can therefore still count as newer.
				this.lookup.Add(id, new Node(id, name, pic, matchType, gameId, seq != long.MaxValue ? seq : 0, dateTime));
				return;
			}

			// Set when the incoming report should overwrite the stored one. Example: stored seq 5
			// and incoming seq 5 with a later time gives true; stored seq 5 and incoming seq 3
			// gives false.
			bool thisSeqIs_newer = false;

			Node n = this.lookup[id];
			
			//special SeqId case - in both ClientSocialManager and GameSetup
			//seqId is assigned either directly from server on update
			//or explicitly set to long.MaxValue if the info came from either GameController or some notification event
			//since those are both newer, we can simply set both creatorSeq and role reference to long.MaxValue and profit
			//long.MaxValue is also max value of any long, so it can be backcompatible since that value is assigned as well
			if (     (        n.Seq <  seq                  )
				|| ( (n.Seq == seq) && (n.Time < dateTime) ) )
				thisSeqIs_newer = true;

			// A missing stored name is always filled in. A stored name is replaced only by a newer
			// report that carries a non-empty name, so an empty newer report cannot wipe it.
			if ((string.IsNullOrEmpty(n.Name)) || ( (thisSeqIs_newer) && (!string.IsNullOrEmpty(name)) ) )
				n.Name = name;

			// Same rule as the name: an invalid stored portrait is always filled, and a newer
			// report replaces a valid one only with a valid one.
			if ((n.Pic == GUID.Invalid) || ((thisSeqIs_newer) && (pic != GUID.Invalid) ) )
				n.Pic = pic;

			//these participate 1 of 1, no replacing empty with a value
			if (thisSeqIs_newer)
			{
				// Match type and game id are copied even when the newer report has None or
				// Invalid. This is how a player leaving a match clears the stored game.
				n.MatchType = matchType;
				n.GameId = gameId;

				// A long.MaxValue sequence wins the comparison but is not saved. Example: stored
				// 5, incoming MaxValue, result stays 5, so a later server update with seq 6 still
				// counts as newer.
				if (seq != long.MaxValue)
					n.Seq = seq;

				// Time moves forward only with a newer report, so it remains the tie-breaker for
				// the next report with the same sequence.
				n.Time = dateTime;
			}
		}

		public void Register(DBID id, string name, GUID pic, DateTime dateTime)
		{
			// Uses sequence 0, so against an existing node with seq above 0 this call only fills
			// an empty name or portrait. Against seq 0 it wins only with a later time.
			Register(id, name, pic, MatchType.None, DBID.Invalid, 0, dateTime);
		}

		public void ReceiveSocial()
		{
			// Public entry point that re-syncs the whole ClientSocial lists with the cache.
			updateSocial();
		}

		// Set state of people I'm following, blocking, and being followed by - especially 'lastOnline' for
		// people I'm following. This lets me link to go to the CommunityPanel from my friends list, or
		// display if a person is online if I'm looking at them from the match details screen.
		void updateSocial()
		{
			// In standalone mode nothing is synced.
			if (ClientController.Instance.IsStandAlone)
				return;

			// A null social object or null list is logged through XDebug.Verify and skipped
			// instead of throwing.
			ClientSocial social = ClientController.Instance.Social;
			if (!XDebug.Verify(social != null))
				return;

			// Uses live=false, so each list entry is either registered into the cache when
			// unknown, or receives newer cached data. The cache itself is not overwritten by the
			// entry.
			if (XDebug.Verify(social.Following != null))
				foreach (KeyValuePair<DBID, ClientSocialFriend> pair in social.Following)
					updateClientSocialFriend(pair.Value, false);

			if (XDebug.Verify(social.Blocking != null))
				foreach (KeyValuePair<DBID, ClientSocialRelation> pair in social.Blocking)
					updateClientSocialRelation(pair.Value, false);

			if (XDebug.Verify(social.Followers != null))
				foreach (KeyValuePair<DBID, ClientSocialFriend> pair in social.Followers)
					updateClientSocialFriend(pair.Value, false);
		}

		// Update a single entry in my friends, blocking, or followers list. Saves time when responding to individual
		// ClientSocialFriend messages.
		void updateSocial(DBID accountId)
		{
			// Pushes cached data onto every list that holds this account. forceUpdate copies
			// without comparing sequences, so the cache wins outright.
			ClientSocial social = ClientController.Instance.Social;
			if (!XDebug.Verify(social != null))
				return;

			ClientSocialFriend friend;
			// The same account may appear in Following, Blocking and Followers at once, so all
			// three lists are checked rather than stopping at the first hit.
			if (XDebug.Verify(social.Following != null) && social.Following.TryGetValue(accountId, out friend))
				forceUpdate(friend);

			ClientSocialRelation blocked;
			if (XDebug.Verify(social.Blocking != null) && social.Blocking.TryGetValue(accountId, out blocked))
				forceUpdate(blocked);

			ClientSocialFriend fan;
			if (XDebug.Verify(social.Followers != null) && social.Followers.TryGetValue(accountId, out fan))
				forceUpdate(fan);
		}
		#endregion

		#region Messages
		public void ProcessGameSetup(GameSetup gameSetup)
		{
			// Skips the local player. Sequence long.MaxValue makes the setup data beat any stored
			// entry whose sequence is below long.MaxValue.
			if (gameSetup != null && gameSetup.players != null)
				foreach (PlayerSetup pd in gameSetup.players)
					if (pd != null && pd.id != ClientController.Instance.AccountId)
						Register(pd.id, pd.name, pd.portrait, gameSetup.MatchType, gameSetup.id, long.MaxValue, DateTime.UtcNow);
		}

		public void ProcessMatchHistory(MatchHistory matchHistory)
		{
			if (matchHistory != null && matchHistory.Matches != null)
			{
				foreach (MatchEntry me in matchHistory.Matches)
				{
					if (me != null && me.Players != null)
					{
						foreach (BaseMatchEntry.Player p in me.Players)
						{
							if (p.Id != ClientController.Instance.AccountId)
							{
								// A live match registers with the match's type and game id, but
								// with sequence 0 it wins only over entries still at sequence 0. A
								// finished match registers just name and portrait, timed at the
								// match's own time.
								if (me.IsLive)
									Register(p.Id, p.Name, p.Pic, me.MatchType, me.GameId, 0, DateTime.UtcNow);
								else
									Register(p.Id, p.Name, p.Pic, me.Time);
							}
						}
					}
				}
				// Runs once after all players are registered, so the social lists pick up the new
				// names and portraits in a single pass.
				updateSocial();
			}
		}

		public void ProcessLeagueInfo(LeagueInfo leagueInfo)
		{
			if (leagueInfo != null)
			{
				// Ladder entries carry only name, portrait and a last-seen time, so they go
				// through the short Register overload.
				if (leagueInfo.Ladder != null)
					foreach (LeagueInfo.LadderEntry le in leagueInfo.Ladder)
						if (le.Id != ClientController.Instance.AccountId)
							Register(le.Id, le.Name, le.Pic, le.Last);

				if (leagueInfo.Matches != null)
				{
					foreach (RnkMatchEntry me in leagueInfo.Matches)
					{
						if (me != null && me.Players != null)
						{
							foreach (BaseMatchEntry.Player p in me.Players)
							{
								if (p.Id != ClientController.Instance.AccountId)
								{
									if (me.IsLive)
										Register(p.Id, p.Name, p.Pic, MatchType.Versus, me.GameId, long.MaxValue, DateTime.Now);
									else
										Register(p.Id, p.Name, p.Pic, DateTime.Now);
								}
							}
						}
					}
				}
				// As in ProcessMatchHistory, the lists are synced once after the whole league
				// payload has been merged.
				updateSocial();
			}
		}

		public void PerformSocialAction(SocialAction action, string name, DBID id, GUID pic, DateTime dateTime, MatchType matchType, DBID gameId)
		{
			// Routes a UI action to its request method. Only the target id, the action and, for a
			// cancel, the game id go into the outgoing message. The remaining arguments are
			// accepted for a uniform signature.
			switch (action)
			{
				case SocialAction.Follow:
					Follow(name, id, pic, dateTime, matchType, gameId);
					break;
				case SocialAction.Unfollow:
					Unfollow(name, id, pic, dateTime, matchType, gameId);
					break;
				case SocialAction.Block:
					Block(name, id, pic, dateTime);
					break;
				case SocialAction.Unblock:
					Unblock(name, id, pic, dateTime);
					break;
				case SocialAction.Favorite:
					Favorite(name, id, pic, dateTime, matchType, gameId);
					break;
				case SocialAction.Unfavorite:
					Unfavorite(name, id, pic, dateTime, matchType, gameId);
					break;
				case SocialAction.Challenge1v1:
				case SocialAction.Challenge2v2:
				case SocialAction.Challenge2v2Ally:
					Challenge(action, name, id, pic);
					break;
				case SocialAction.CancelChallenge:
					CancelChallenge(name, id, pic, gameId);
					break;
				default:
					// An action with no request method is only logged, and nothing is sent.
					XDebug.LogError("Unexpected social action: {0}", action);
					break;
			}
		}

		public void PerformSocialAction(SocialAction action, string name, DBID id, GUID pic, DateTime dateTime)
		{
			// For actions that carry no match context: MatchType.None and an invalid game id are
			// passed through.
			PerformSocialAction(action, name, id, pic, dateTime, MatchType.None, DBID.Invalid);
		}

		private ulong registerResponseHandler()
		{
			// Each request gets its own handler, and the returned stamp travels in the outgoing
			// message so the reply can be matched to this callback. A reply that is not a
			// SocialAction_FeCl is ignored.
			return ClientController.Instance.RegisterMessageHandler(this, (untypedResponse, callbackContext) =>
			{
				SocialAction_FeCl response = untypedResponse as SocialAction_FeCl;
				if (response != null)
				{
					// Checked because no one may be subscribed; the event is then not raised.
					if (SocialActionResponse != null)
						SocialActionResponse(response.Action, response.GameId, response.Other, response.Error);
				}
			});
		}

		public void Follow(string name, DBID id, GUID pic, DateTime dateTime, MatchType matchType, DBID gameId)
		{
			// Register the handler before Send so that a fast reply already finds its callback.
			ulong stamp = registerResponseHandler();
			ClientController.Instance.Send(new SocialAction_ClFe(stamp, id, SocialAction.Follow));
		}

		public void Unfollow(string name, DBID id, GUID pic, DateTime dateTime, MatchType matchType, DBID gameId)
		{
			ulong stamp = registerResponseHandler();
			ClientController.Instance.Send(new SocialAction_ClFe(stamp, id, SocialAction.Unfollow));
		}

		public void Block(string name, DBID id, GUID pic, DateTime dateTime)
		{
			ulong stamp = registerResponseHandler();
			ClientController.Instance.Send(new SocialAction_ClFe(stamp, id, SocialAction.Block));
		}

		public void Unblock(string name, DBID id, GUID pic, DateTime dateTime)
		{
			ulong stamp = registerResponseHandler();
			ClientController.Instance.Send(new SocialAction_ClFe(stamp, id, SocialAction.Unblock));
		}

		public void Favorite(string name, DBID id, GUID pic, DateTime dateTime, MatchType matchType, DBID gameId)
		{
			ulong stamp = registerResponseHandler();
			ClientController.Instance.Send(new SocialAction_ClFe(stamp, id, SocialAction.Favorite));
		}

		public void Unfavorite(string name, DBID id, GUID pic, DateTime dateTime, MatchType matchType, DBID gameId)
		{
			ulong stamp = registerResponseHandler();
			ClientController.Instance.Send(new SocialAction_ClFe(stamp, id, SocialAction.Unfavorite));
		}

		public void Challenge(SocialAction action, string name, DBID id, GUID pic)
		{
			ulong stamp = registerResponseHandler();
			// The action is passed through unchanged. From PerformSocialAction it is one of
			// Challenge1v1, Challenge2v2 or Challenge2v2Ally.
			ClientController.Instance.Send(new SocialAction_ClFe(stamp, id, action));
		}

		public void CancelChallenge(string name, DBID id, GUID pic, DBID gameId)
		{
			ulong stamp = registerResponseHandler();
			ClientController.Instance.Send(new SocialAction_ClFe(stamp, id, SocialAction.CancelChallenge, gameId));
		}

		public void CancelChallenge(DBID matchGroupId)
		{
			ulong stamp = registerResponseHandler();
			// Cancels a whole match group rather than one opponent, so the target account is sent
			// as DBID.Invalid.
			ClientController.Instance.Send(new SocialAction_ClFe(stamp, DBID.Invalid, SocialAction.CancelChallenge, matchGroupId));
		}

		// Player has queued in a match pool, so notify them we're looking for a match for them.
		public void NotifyChallengePending(MatchType matchType)
		{
			// The localized text depends on the match type through the format-string helper.
			string matchString = Localization.Get(SocialNotification.GetMatchTypeFormatString("SocialNotify_ChallengePending", matchType));
			// When a ChallengePending notification already exists, only its popup text is
			// refreshed. A new one is Popup-only, so it never reaches the social log.
			if (!updateNotification(ii => ii.Type == SocialNotify.ChallengePending, matchString))
				addNotification(SocialNotify.ChallengePending, null, matchString, null, NotificationFlag.Popup);
		}

		// Player is in the match queue, so notify them how long they've been waiting since joining the queue.
		public void NotifyMatchInQueue(MatchType matchType, long timeInQueue, int playerCount, Action clickAction)
		{
			// Milliseconds from the server. Example: 125000 ms gives (int)TotalMinutes = 2 and
			// Seconds = 5, so the format receives 2 and 5.
			TimeSpan timeSpan = TimeSpan.FromMilliseconds(timeInQueue);
			string message;
			// A player count other than 1 uses the string that also takes the count as a third
			// argument.
			if (playerCount == 1) // Simple case, standard string.
				message = Localization.GetFormatted(SocialNotification.GetMatchTypeFormatString("SocialNotify_MatchInQueue", matchType), (int)timeSpan.TotalMinutes, timeSpan.Seconds);
			else // More complicated case, require player order, which isn't guaranteed at the moment.
				message = Localization.GetFormatted(SocialNotification.GetMatchTypeFormatString("SocialNotify_MatchInQueueWithCount", matchType), (int)timeSpan.TotalMinutes, timeSpan.Seconds, playerCount);
			// Only one MatchInQueue notification is kept. Later calls update its text and click
			// action in the popup instead of adding a new entry.
			if (!updateNotification(ii => ii.Type == SocialNotify.MatchInQueue, message, clickAction))
				addNotification(SocialNotify.MatchInQueue, null, message, clickAction, NotificationFlag.Popup);
		}

		// Player is On Deck so notify them, and give them a timeout for their response.
		public void NotifyMatchOnDeck(MatchType matchType, long timeOnDeckExpiry, Action clickAction)
		{
			// Same minute and second split as NotifyMatchInQueue, applied to the time left to
			// respond.
			TimeSpan timeSpan = TimeSpan.FromMilliseconds(timeOnDeckExpiry);
			string message = Localization.GetFormatted(SocialNotification.GetMatchTypeFormatString("SocialNotify_MatchOnDeck", matchType), (int)timeSpan.TotalMinutes, timeSpan.Seconds);
			if (!updateNotification(ii => ii.Type == SocialNotify.MatchOnDeck, message, clickAction))
				addNotification(SocialNotify.MatchOnDeck, null, message, clickAction, NotificationFlag.Popup);
		}

		// Show a message to all players, typically from being in the lobby.
		public void NotifyNotificationBroadcast(bool localize, string message)
		{
			// When localize is true, the incoming text is treated as a localization key.
			if (localize)
				message = Localization.Get(message);
			// Broadcasts are always added as new entries, never merged into an earlier one, and
			// they go to the popup only.
			addNotification(SocialNotify.NotificationBroadcast, null, message, null, NotificationFlag.Popup);
		}

		bool handleTypedMessage<T>(NetMessage message, Func<T, bool> handler) where T : NetMessage
		{
			bool result = false;
			// If the message is not of the subclass this challenge action needs, the cast gives
			// null: Verify logs it, the handler is skipped and false is returned.
			T typedMessage = message as T;
			if (XDebug.Verify(typedMessage != null))
			{
				result = handler(typedMessage);
			}
			return result;
		}

		public bool HandleSocialActionMessage(SocialAction_FeCl message)
		{
			// Every handler below uses ClientController.Instance.Social without a null check, so
			// this guard must run first.
			if (!XDebug.Verify(ClientController.Instance.Social != null))
				return false;
			// Any non-null error text sends the message to handleError, whatever its action.
			if (message.Error != null)
				return handleError(message);
			switch (message.Action)
			{
				case SocialAction.Follow:
					return handleFollowMessage(message);
				case SocialAction.Unfollow:
					return handleUnfollowMessage(message);
				case SocialAction.Block:
					return handleBlockMessage(message);
				case SocialAction.Unblock:
					return handleUnblockMessage(message);
				case SocialAction.Blocked:
					return handleBlockedMessage(message);
				case SocialAction.Favorite:
					return handleFavoriteMessage(message, true);
				case SocialAction.Unfavorite:
					return handleFavoriteMessage(message, false);
				case SocialAction.FollowedBy:
					return handleFollowedByMessage(message);
				case SocialAction.UnfollowedBy:
					return handleUnfollowedByMessage(message);
				case SocialAction.FollowedByLink:
					return handleFollowedByLinkMessage(message);
				case SocialAction.BlockedBy:
					return handleBlockedByMessage(message);
				case SocialAction.UnblockedBy:
					return handleUnblockedByMessage(message);
				case SocialAction.Challenge1v1:
					// Challenge replies arrive as SocialActionChallenge_FeCl, which carries the
					// deck id, so they are cast before dispatch.
					return handleTypedMessage(message, (SocialActionChallenge_FeCl msg) => handleChallengeMessage(msg, msg.Action, MatchType.Versus, SocialNotify.Challenge1v1));
				case SocialAction.Challenge2v2:
					return handleTypedMessage(message, (SocialActionChallenge_FeCl msg) => handleChallengeMessage(msg, msg.Action, MatchType.TwoHG, SocialNotify.Challenge2v2));
				case SocialAction.Challenge2v2Ally:
					return handleTypedMessage(message, (SocialActionChallenge_FeCl msg) => handleChallengeMessage(msg, msg.Action, MatchType.TwoHG, SocialNotify.Challenge2v2Ally));
				case SocialAction.Challenge1v1By:
					return handleChallengedByMessage(message, message.Action, MatchType.Versus, SocialNotify.Challenged1v1By);
				case SocialAction.Challenge2v2By:
					return handleChallengedByMessage(message, message.Action, MatchType.TwoHG, SocialNotify.Challenged2v2By);
				case SocialAction.Challenge2v2AllyBy:
					return handleChallengedByMessage(message, message.Action, MatchType.TwoHG, SocialNotify.Challenged2v2AllyBy);
				case SocialAction.CancelChallenge:
					return handleCancelChallengeMessage(message);
				case SocialAction.CancelChallengeBy:
					return handleCancelChallengeByMessage(message);
				case SocialAction.DeclineChallenge:
					return handleDeclineChallengeMessage(message);
				case SocialAction.DeclineChallengeBy:
					return handleDeclineChallengeByMessage(message);
				case SocialAction.AcceptChallenge:
					// Accept replies also carry a deck id and need the
					// SocialActionAcceptChallenge_FeCl subclass.
					return handleTypedMessage(message, (SocialActionAcceptChallenge_FeCl msg) => handleAcceptChallengeMessage(msg));
				case SocialAction.AcceptChallengeBy:
					return handleAcceptChallengeByMessage(message, message.Action);
				case SocialAction.BeginChallenge:
					return handleBeginChallengeMessage(message);
				default:
					XDebug.LogError("Unexpected social action: {0}", message.Action);
					break;
			}
			// Only the unexpected-action path reaches this line; every listed case returns
			// directly.
			return false;
		}
		
		private bool handleError(SocialAction_FeCl message)
		{
			// Reports the message as unhandled and changes no state.
			return false;
		}

		// Update a ClientSocialFriend with current data - helps avoid some stupid cases where I follow and block someone
		// at nearly the same time, and the friend info is very out of date.
		// Also, copy new data IN from Lookup - passed name doesn't have 'live' info.
		private void updateClientSocialFriend(ClientSocialFriend csf, bool live)
		{
			Node node;
			// An account the cache does not know yet is registered from this entry, and the entry
			// itself is left unchanged.
			if (!this.lookup.TryGetValue(csf.AccountId, out node))
			{
				// Doesn't exist - add it.
				Register(csf.AccountId, csf.Name, csf.Pic, csf.MatchType, csf.GameId, csf.Seq, csf.LastOnline);
				return;
			}

			// Exists - update it.
			if (live)
			{
				// In a live message the entry is pushed into the cache. The sequence only ever
				// rises, and name and portrait are overwritten only when present, but time, match
				// type and game id are taken as given.
				if (csf.Seq > node.Seq)
					node.Seq = csf.Seq;
				if (!string.IsNullOrEmpty(csf.Name))
					node.Name = csf.Name;
				if (csf.Pic != GUID.Invalid)
					node.Pic = csf.Pic;
				node.Time = csf.LastOnline;
				node.MatchType = csf.MatchType;
				node.GameId = csf.GameId;
				
				// Pushes the just-updated node onto every social list entry for this account. It
				// runs before the copy-back below, so the lists already match the cache when this
				// entry is fixed up.
				updateSocial(csf.AccountId);
			}

			// The cache name is copied onto the entry when the entry has none, or when the cache
			// has one and a higher sequence. Example: node seq 7 named, entry seq 4, so the entry
			// takes the node's name.
			if (string.IsNullOrEmpty(csf.Name) ||
				(!string.IsNullOrEmpty(node.Name) && (node.Seq > csf.Seq)))
				csf.Name = node.Name;

			if (csf.Pic == GUID.Invalid ||
				(node.Pic != GUID.Invalid && (node.Seq > csf.Seq)))
				csf.Pic = node.Pic;
			
			// After a live update node.Seq is at least csf.Seq, so this copies only when the cache
			// was already ahead. It then also raises the entry's sequence, so both agree.
			if (node.Seq > csf.Seq)
			{
				csf.MatchType = node.MatchType;
				csf.GameId = node.GameId;

				csf.Seq = node.Seq;
			}
		}

		// Update a ClientSocialRelation with current data - helps avoid some stupid cases where I follow and block someone
		// at nearly the same time, and the friend info is very out of date.
		// Also, copy new data IN from Lookup - passed name doesn't have 'live' info.
		private void updateClientSocialRelation(ClientSocialRelation csr, bool live)
		{
			Node node;
			// An unknown account is registered with just its name. The invalid portrait and
			// MinValue time let any later report fill or beat them.
			if (!this.lookup.TryGetValue(csr.AccountId, out node))
			{
				// Doesn't exist - add it.
				Register(csr.AccountId, csr.Name, GUID.Invalid, DateTime.MinValue);
				return;
			}

			// Same name rule as for friends: the cache wins when the entry is empty, or when the
			// cache is named and has a higher sequence.
			if (string.IsNullOrEmpty(csr.Name) ||
				(!string.IsNullOrEmpty(node.Name) && node.Seq > csr.Seq))
				csr.Name = node.Name;
			if (node.Seq > csr.Seq)
				csr.Seq = node.Seq;
		}

		private void forceUpdate(ClientSocialFriend csf)
		{
			Node node;
			// With no cached node there is nothing to copy, and the entry is left as it is.
			if (!this.lookup.TryGetValue(csf.AccountId, out node))
				return;

			// Unlike updateClientSocialFriend, no sequence check is made: a non-empty cached name
			// or valid portrait always overwrites the entry.
			if (!string.IsNullOrEmpty(node.Name))
				csf.Name = node.Name;
			if (node.Pic != GUID.Invalid)
				csf.Pic = node.Pic;
			
			// Match type, game id and last-online time are copied even when None, Invalid or
			// MinValue, so a cleared match state reaches the list.
			csf.MatchType = node.MatchType;
			csf.GameId = node.GameId;

			csf.LastOnline = node.Time;
		}

		private void forceUpdate(ClientSocialRelation csf)
		{
			Node node;
			if (!this.lookup.TryGetValue(csf.AccountId, out node))
				return;

			// Relations carry only a name, so the name is all that is copied.
			if (!string.IsNullOrEmpty(node.Name))
				csf.Name = node.Name;
		}
		
		private void updateCommunityPanel()
		{
			// Each panel is refreshed only if it already exists, so these calls never create UI.
			if (CommunityPanel.IsInstantiated)
				CommunityPanel.Instance.UpdateData();

			if (SocialLogPanel.IsInstantiated)
				SocialLogPanel.Instance.UpdateData();
		}

		private void updateChallengePanel()
		{
			if (Casual2v2Panel.IsInstantiated)
				Casual2v2Panel.Instance.RefreshChallengeState();

			// The profile is also checked for null, because the main menu can exist without one.
			if (MainMenu2.IsInstantiated && MainMenu2.Instance.PlayerProfile != null)
				MainMenu2.Instance.PlayerProfile.UpdateCues();
		}

		public bool handleFollowMessage(SocialAction_FeCl message)
		{
			// Follow replies must carry the full friend record. A plain relation fails the cast
			// and is rejected.
			ClientSocialFriend csf = message.Other as ClientSocialFriend;
			if (!XDebug.Verify(csf != null))
				return false;
			// Merged before AddFollowing so the stored entry already carries the latest cached
			// name, portrait and match state.
			updateClientSocialFriend(csf, true);
			ClientController.Instance.Social.AddFollowing(csf);
			addNotification(SocialNotify.Follow, csf, null, null, NotificationFlag.All);
			return true;
		}

		public bool handleUnfollowMessage(SocialAction_FeCl message)
		{
			ClientSocialRelation csr = message.Other;
			if (!XDebug.Verify(csr != null))
				return false;
			updateClientSocialRelation(csr, true);
			ClientController.Instance.Social.RemoveFollowing(csr);
			addNotification(SocialNotify.Unfollow, csr, null, null, NotificationFlag.All);
			return true;
		}
		
		public bool handleBlockMessage(SocialAction_FeCl message)
		{
			ClientSocialRelation csr = message.Other;
			if (!XDebug.Verify(csr != null))
				return false;
			updateClientSocialRelation(csr, true);
			ClientController.Instance.Social.AddBlocking(csr);
			addNotification(SocialNotify.Block, csr, null, null, NotificationFlag.All);
			
			// Blocking during a live game also mutes that player at once, without waiting for the
			// game to react.
			if (GameController.IsGameValid && GameController.Instance.IsLive)
				GameController.Instance.MutePlayer(csr.AccountId);

			return true;
		}

		public bool handleUnblockMessage(SocialAction_FeCl message)
		{
			ClientSocialRelation csr = message.Other;
			if (!XDebug.Verify(csr != null))
				return false;
			updateClientSocialRelation(csr, true);
			ClientController.Instance.Social.RemoveBlocking(csr);
			addNotification(SocialNotify.Unblock, csr, null, null, NotificationFlag.All);
			return true;
		}

		public bool handleBlockedMessage(SocialAction_FeCl message)
		{
			// The server reports that a challenged player is blocked, so that player's slot is
			// dropped from the open challenge.
			ClientSocialRelation csr = message.Other;
			if (!XDebug.Verify(csr != null))
				return false;
			
			ClientSocial social = ClientController.Instance.Social;
			// Applies only to the challenge currently open with the same match group. A reply for
			// an old or different group is ignored and returns false.
			if (social.CurrentChallenge == null || social.CurrentChallenge.MatchGroupId != message.GameId)
				return false;
			
			if (!social.CurrentChallenge.Remove(csr.AccountId))
				return false;
			// Removing the last opponent closes the challenge completely.
			if (social.CurrentChallenge.IsEmpty)
				social.CurrentChallenge = null;

			updateClientSocialRelation(csr, true);
			updateCommunityPanel();
			updateChallengePanel();
			return true;
		}

		public bool handleFavoriteMessage(SocialAction_FeCl message, bool value)
		{
			ClientSocialFriend csf = message.Other as ClientSocialFriend;
			if (!XDebug.Verify(csf != null))
				return false;
			updateClientSocialFriend(csf, true);
			// Favorite and unfavorite both go through AddFollowing, which stores the refreshed
			// friend record. Only the notification type differs.
			ClientController.Instance.Social.AddFollowing(csf);
			addNotification(value ? SocialNotify.Favorite : SocialNotify.Unfavorite, csf, null, null, NotificationFlag.All);
			return true;
		}

		public bool handleFollowedByMessage(SocialAction_FeCl message)
		{
			ClientSocialFriend csf = message.Other as ClientSocialFriend;
			if (!XDebug.Verify(csf != null))
				return false;
			updateClientSocialFriend(csf, true);
			ClientController.Instance.Social.AddFollower(csf);
			addNotification(SocialNotify.FollowedBy, csf, null, null, NotificationFlag.All);
			return true;
		}

		/// <summary>
		/// Same list update as FollowedBy but with no notification, only a refresh of the community
		/// panel.
		/// </summary>
		public bool handleFollowedByLinkMessage(SocialAction_FeCl message)
		{
			ClientSocialFriend csf = message.Other as ClientSocialFriend;
			if (!XDebug.Verify(csf != null))
				return false;
			updateClientSocialFriend(csf, true);
			ClientController.Instance.Social.AddFollower(csf);
			updateCommunityPanel();
			return true;
		}

		public bool handleUnfollowedByMessage(SocialAction_FeCl message)
		{
			ClientSocialFriend csf = message.Other as ClientSocialFriend;
			if (!XDebug.Verify(csf != null))
				return false;
			updateClientSocialFriend(csf, true);
			ClientController.Instance.Social.RemoveFollower(csf);
			updateCommunityPanel();
			return true;
		}

		public bool handleBlockedByMessage(SocialAction_FeCl message)
		{
			ClientSocialFriend csf = message.Other as ClientSocialFriend;
			if (!XDebug.Verify(csf != null))
				return false;
			updateClientSocialFriend(csf, true);
			// Being blocked by someone drops them from the followers list. Their cache entry
			// stays.
			ClientController.Instance.Social.RemoveFollower(csf);
			updateCommunityPanel();
			return true;
		}

		public bool handleUnblockedByMessage(SocialAction_FeCl message)
		{
			ClientSocialFriend csf = message.Other as ClientSocialFriend;
			if (!XDebug.Verify(csf != null))
				return false;
			updateClientSocialFriend(csf, true);
			updateCommunityPanel();
			return true;
		}
		
		public bool handleChallengeMessage(SocialActionChallenge_FeCl message, SocialAction challengeAction, MatchType matchType, SocialNotify notifyType)
		{
			ClientSocialFriend csf = message.Other as ClientSocialFriend;
			if (!XDebug.Verify(csf != null))
				return false;
			updateClientSocialFriend(csf, true);
			
			ClientSocial social = ClientController.Instance.Social;
			// A reply for a new match group replaces any open challenge. The new challenge lists
			// the local player with this reply's deck.
			if (social.CurrentChallenge == null || social.CurrentChallenge.MatchGroupId != message.GameId)
				social.CurrentChallenge = new Challenge(matchType, message.GameId, new NameIdPair(ClientController.Instance.AccountId, ClientController.Instance.PlayerName), message.DeckId);
			// If the slot cannot be added, Verify logs it and the handler stops before notifying.
			if (!XDebug.Verify(social.CurrentChallenge.Add(challengeAction, new NameIdPair(csf.AccountId, csf.Name))))
				return false;
			
			addNotification(notifyType, csf, null, null, NotificationFlag.All);
			updateChallengePanel();

			return true;
		}

		public bool handleChallengedByMessage(SocialAction_FeCl message, SocialAction challengeAction, MatchType matchType, SocialNotify notifyType)
		{
			ClientSocialFriend csf = message.Other as ClientSocialFriend;
			if (!XDebug.Verify(csf != null))
				return false;
			updateClientSocialFriend(csf, true);

			ClientSocial social = ClientController.Instance.Social;
			// There is one pending challenger per account: a newer challenge from the same player
			// replaces the earlier one.
			if (social.Challengers == null)
				social.Challengers = new Dictionary<DBID, Challenger>();
			else
				social.Challengers.Remove(csf.AccountId);

			bool isAlly = false;

			// Logged only; an invalid group id still gets stored.
			XDebug.Verify(message.GameId != DBID.Invalid);

			if (challengeAction == SocialAction.Challenge2v2AllyBy)
				isAlly = true;

			// The deck is unknown until the challenger accepts; handleAcceptChallengeMessage fills
			// it in.
			Challenger challenger = new Challenger(matchType, message.GameId, new NameIdPair(csf.AccountId, csf.Name), isAlly, DBID.Invalid);
			social.Challengers.Add(csf.AccountId, challenger);

			addNotification(notifyType, csf, null, null, NotificationFlag.All);
			updateCommunityPanel();
			updateChallengePanel();

			return true;
		}

		public bool handleCancelChallengeMessage(SocialAction_FeCl message)
		{
			ClientSocial social = ClientController.Instance.Social;
			// The cancel must match the open challenge's group, or nothing changes.
			if (social.CurrentChallenge == null || social.CurrentChallenge.MatchGroupId != message.GameId)
				return false;
			
			ClientSocialFriend csf = message.Other as ClientSocialFriend;
			// With a named opponent only that slot is removed; without one the whole challenge is
			// dropped.
			if (csf != null)
			{
				updateClientSocialFriend(csf, true);
				if (!social.CurrentChallenge.Remove(csf.AccountId))
					return false;
				addNotification(SocialNotify.CancelChallenge, csf, null, null, NotificationFlag.All);
				if (social.CurrentChallenge.IsEmpty)
					social.CurrentChallenge = null;
			}
			else
			{
				// Cleanup if someone closes the game while in matchmaking.
				social.CurrentChallenge = null;
			}

			updateCommunityPanel();
			updateChallengePanel();
			return true;
		}

		public bool handleCancelChallengeByMessage(SocialAction_FeCl message)
		{
			ClientSocialFriend csf = message.Other as ClientSocialFriend;
			if (!XDebug.Verify(csf != null))
				return false;
			updateClientSocialFriend(csf, true);
			
			ClientSocial social = ClientController.Instance.Social;
			Challenger challenger;
			if (social.Challengers != null &&
				social.Challengers.TryGetValue(csf.AccountId, out challenger) &&
				challenger.MatchGroupId == message.GameId)
			{
				social.Challengers.Remove(csf.AccountId);
				// The incoming "challenged by" notification is removed before the cancel
				// notification is added, so the log does not keep an offer that can no longer be
				// accepted.
				removeChallengeByNotification(csf.AccountId);
				addNotification(SocialNotify.CancelChallengeBy, csf, null, null, NotificationFlag.All);
				updateChallengePanel();
			}

			return true;
		}

		public bool handleDeclineChallengeMessage(SocialAction_FeCl message)
		{
			ClientSocialFriend csf = message.Other as ClientSocialFriend;
			if (!XDebug.Verify(csf != null))
				return false;
			updateClientSocialFriend(csf, true);
			
			ClientSocial social = ClientController.Instance.Social;
			Challenger challenger;
			if (social.Challengers != null &&
				social.Challengers.TryGetValue(csf.AccountId, out challenger) &&
				challenger.MatchGroupId == message.GameId)
			{
				// Confirms our own decline. ChallengeResponse already removed the notification, so
				// only the entry and the panels are updated.
				social.Challengers.Remove(csf.AccountId);
				updateCommunityPanel();
				updateChallengePanel();
			}

			return true;
		}

		public bool handleDeclineChallengeByMessage(SocialAction_FeCl message)
		{
			ClientSocialFriend csf = message.Other as ClientSocialFriend;
			if (!XDebug.Verify(csf != null))
				return false;
			updateClientSocialFriend(csf, true);
			
			ClientSocial social = ClientController.Instance.Social;
			// Remove runs only after the group check passes, because || stops at the first true
			// test.
			if (social.CurrentChallenge == null || social.CurrentChallenge.MatchGroupId != message.GameId || !social.CurrentChallenge.Remove(csf.AccountId))
				return false;

			if (social.CurrentChallenge.IsEmpty)
				social.CurrentChallenge = null;

			addNotification(SocialNotify.DeclineChallengeBy, csf, null, null, NotificationFlag.All);
			updateChallengePanel();

			return true;
		}

		public bool handleAcceptChallengeMessage(SocialActionAcceptChallenge_FeCl message)
		{
			ClientSocialFriend csf = message.Other as ClientSocialFriend;
			if (!XDebug.Verify(csf != null))
				return false;
			updateClientSocialFriend(csf, true);
			
			ClientSocial social = ClientController.Instance.Social;
			Challenger challenger;
			if (social.Challengers != null &&
				social.Challengers.TryGetValue(csf.AccountId, out challenger) &&
				challenger.MatchGroupId == message.GameId)
			{
				// Marks that our acceptance went through and stores the deck from the reply.
				// CanAcceptChallenge then returns false for this player.
				challenger.Accepted = true;
				challenger.DeckId = message.DeckId;

				updateCommunityPanel();
				updateChallengePanel();

				//This is the fastest way to get team mode rankings for matches
				//since other rankings will be updated upon browsing the same list
				if (MainMenu2.IsInstantiated &&
					challenger.MatchType == MatchType.TwoHG )
				{	
					MainMenu2.Instance.ShowPanel(EPanel.Casual2v2, false);
				}
			}

			return true;
		}

		public bool handleAcceptChallengeByMessage(SocialAction_FeCl message, SocialAction challengeAction)
		{
			ClientSocialFriend csf = message.Other as ClientSocialFriend;
			if (!XDebug.Verify(csf != null))
				return false;
			updateClientSocialFriend(csf, true);
			
			ClientSocial social = ClientController.Instance.Social;
			// Accept is tried only for the open challenge with a matching group; a failed Accept
			// returns false with no notification.
			if (social.CurrentChallenge == null || social.CurrentChallenge.MatchGroupId != message.GameId || !social.CurrentChallenge.Accept(csf.AccountId))
				return false;

			addNotification(SocialNotify.AcceptChallengeBy, csf, null, null, NotificationFlag.All);
			updateChallengePanel();

			return true;
		}

		public bool handleBeginChallengeMessage(SocialAction_FeCl message)
		{
			DBID matchGroupId = message.GameId;
			ClientSocial social = ClientController.Instance.Social;

			// The first branch covers a challenge we sent. The else branch covers one we received,
			// matched by the sender's account and group.
			if (social.CurrentChallenge != null && social.CurrentChallenge.MatchGroupId == matchGroupId)
			{
				// We are starting a game with another client with this match group ID. The game has not started
				// yet, but the back end has deleted some matchmaking tables, so we delete our record of it.
				social.CurrentChallenge = null;

				addNotification(SocialNotify.BeginChallenge, null, null, null, NotificationFlag.All);
			}
			else
			{
				ClientSocialFriend csf = message.Other as ClientSocialFriend;
				if (!XDebug.Verify(csf != null))
					return false;
				updateClientSocialFriend(csf, true);

				Challenger challenger;
				if (social.Challengers != null && social.Challengers.TryGetValue(csf.AccountId, out challenger) && challenger.MatchGroupId == matchGroupId)
				{
					// We are starting a game with another client with this match group id. The game has not
					// started yet. This includes a challenging game where we are the "challengee" and the
					// result just isn't finished yet, but also games accepted from lobby join icons.
					social.Challengers.Remove(csf.AccountId);

					addNotification(SocialNotify.BeginChallengeBy, csf, null, null, NotificationFlag.All);
				}
			}
			
			// Runs in every path that gets this far, even when no challenge matched, so the panel
			// always reflects the current state.
			updateChallengePanel();
			return true;
		}

		public bool HandleSocialChallengeStateUpdateMessage(SocialChallengeStateUpdate_FeCl message)
		{
			ClientSocial social = ClientController.Instance.Social;
			Challenger challenger;
			// The state is stored only for a known challenger whose group matches. The method
			// returns true either way.
			if (social != null && social.Challengers != null && social.Challengers.TryGetValue(message.ChallengerId, out challenger) && challenger.MatchGroupId == message.GameId)
			{
				challenger.ChallengeState = message.ChallengeState;
				updateChallengePanel();
			}
			return true;
		}

		#endregion Messages
		#region Notifications
		public bool HandleSocialNotifyMessage(SocialNotify_FeCl message)
		{
			switch (message.Type)
			{
				// All six presence types share one handler that merges the friend data and adds a
				// notification of the incoming type.
				case SocialNotify.Login:
				case SocialNotify.Logout:
				case SocialNotify.EnterGame:

				case SocialNotify.ExitGame:
				case SocialNotify.SpectatorEnter:
				case SocialNotify.SpectatorLeave:
					return handleSocialNotifyFriend(message);

				default:
					// Any other type is logged and reported as unhandled.
					XDebug.LogError("Unexpected social notify type: {0}", message.Type);
					break;
			}
			return false;
		}

		public bool HandleTourneyNotifyMessage(TourneyNotify_FeCl message)
		{
			switch (message.Type)
			{
				// Text is the only tourney notification type handled; any other is logged and
				// returns false.
				case SocialNotify.Text:
					return handleNotifyText(message);

				default:
					XDebug.LogError("Unexpected tourney notify type: {0}", message.Type);
					break;
			}
			return false;
		}

		private bool handleSocialNotifyFriend(SocialNotify_FeCl message)
		{
			// Two checks so the log shows whether Other was missing or only of the wrong type.
			if (!XDebug.Verify(message.Other != null))
				return false;
			ClientSocialFriend csf = message.Other as ClientSocialFriend;
			if (!XDebug.Verify(csf != null))
				return false;
			updateClientSocialFriend(csf, true);
			addNotification(message.Type, csf, null, null, NotificationFlag.All);
			return true;
		}
		
		private bool handleNotifyText(TourneyNotify_FeCl message)
		{
			// Empty tourney text is rejected and no notification is added.
			if (!XDebug.Verify(!string.IsNullOrEmpty(message.Text)))
				return false;
			addNotification(message.Type, null, message.Text, null, NotificationFlag.All);
			return true;
		}

		/// <summary>
		/// A list entry that pairs a message with when it was added and where it was sent. Type is
		/// copied from the message on construction.
		/// </summary>
		public class Notification 
		{
			public NetMessage Message;
			public SocialNotify Type;
			public DateTime Time;
			public NotificationFlag Flags;

			public Notification(SocialNotify_FeCl msg, DateTime time, NotificationFlag flags)
			{
				Type = msg.Type;
				Message = msg;
				Time = time;
				Flags = flags;
			}

			public Notification(TourneyNotify_FeCl msg, DateTime time, NotificationFlag flags)
			{
				Type = msg.Type;
				Message = msg;
				Time = time;
				Flags = flags;
			}

			/// <summary>
			/// Returns null when the stored message is a tourney notification; TourneyNotify does
			/// the reverse.
			/// </summary>
			public SocialNotify_FeCl SocialNotify { get { return Message as SocialNotify_FeCl; } }

			public TourneyNotify_FeCl TourneyNotify { get { return Message as TourneyNotify_FeCl; } }

		}

		public void RegisterPopup(SocialNotification popup)
		{
			// Replaces any earlier popup; only the latest one receives notifications.
			notificationPopup = popup;
		}

		public void UnregisterPopup(SocialNotification popup)
		{
			// Only clears if the caller is the registered popup, so an old popup that unregisters
			// late does not detach a newer one.
			if (notificationPopup == popup)
			{
				notificationPopup = null;
			}
		}

		private void cullNotifications()
		{
			if (notifications.Count <= NotificationBuffer)
				return;
			
			// The loop runs Count - NotificationBuffer + 1 times. Example: 201 entries gives i = 1
			// and 0, removing 2 and leaving 199, then the add brings the list to 200.
			for (int i = notifications.Count - NotificationBuffer; i >= 0; --i)
			{
				// Always takes index 0, which is the oldest entry. Each removal is also passed by
				// token to the log and popup so they drop the same item.
				Notification n = notifications[0];
				notifications.RemoveAt(0);
				if (SocialLogPanel.IsInstantiated)
					SocialLogPanel.Instance.RemoveNotification(n.Message.Token);
				if (notificationPopup != null)
					notificationPopup.RemoveNotification(n.Message.Token);
			}
		}
		
		void addNotification(SocialNotify type, ClientSocialRelation rel, string customText = null, Action clickAction = null, NotificationFlag flags = NotificationFlag.All)
		{
			// Culls before adding, so the entry being added is never removed in the same call.
			cullNotifications();
			
			// The token is the id the log and popup use to update or remove this entry later.
			SocialNotify_FeCl msg = new SocialNotify_FeCl(type, rel) { Token = ++curNotification };
			DateTime now = DateTime.UtcNow;
			notifications.Add(new Notification(msg, now, flags));
			// Every notification goes into the list, but the flags decide whether the social log
			// and the popup see it. NotifyChallengePending, for example, uses Popup only.
			if ((flags & NotificationFlag.SocialLog) != 0 && SocialLogPanel.IsInstantiated)
				SocialLogPanel.Instance.AddNotification(msg, now);
			if ((flags & NotificationFlag.Popup) != 0 && notificationPopup != null)
				notificationPopup.AddNotification(msg, now, customText, clickAction);
			// Always refreshed, whatever the flags, so community and log panel data stay current.
			updateCommunityPanel();
		}
		#endregion Notifications

		#region Action
		public void ConfirmBlock(DBID accountId, System.Action blockAction)
		{
			if (!XDebug.Verify(blockAction != null))
				return;
			string name;
			// Without a cached name no dialog can be built, so the block request is dropped
			// silently.
			if (!Lookup(accountId, out name) || name == null)
				return;
			GameDialog.Show(Localization.GetFormatted("BlockConfirmation", name), Localization.Get("OK"), tok =>
			{
				// The action runs before the dialog is hidden.
				blockAction();
				GameDialog.Hide(tok);
			}, Localization.Get("Cancel"), tok =>
			{
				GameDialog.Hide(tok);
			});
		}
		
		public void ConfirmChallenge(DBID accountId, Action<SocialAction> challengeAction)
		{
			if (!XDebug.Verify(challengeAction != null))
				return;
			// CanChallenge runs first, so a throttled, offline or blocked target never gets a
			// dialog.
			if (!CanChallenge(accountId))
				return;
			string name;
			if (!Lookup(accountId, out name) || name == null)
				return;
			ClientSocial social = ClientController.Instance.Social;
			if (!XDebug.Verify(social != null))
				return;

			// Display a popup if we will exceed the daily coin cap.
			int coinReward = 0;
			bool infiniteCoins;
			int potentialBonusCoinsWin;
			int potentialBonusCoinsLose;
			int potentialProgressGainLose;
			// The rewards preview is always for a Versus match, because this dialog only offers a
			// 1v1 challenge.
			BaseGameMode.GetRewardsPreview(StandaloneSettingsHandle.Instance.ServerSettings, MatchType.Versus, ClientController.Instance.PlayerData,
				true, out coinReward, out infiniteCoins, out potentialBonusCoinsWin, out potentialBonusCoinsLose, out potentialProgressGainLose);
			// The dialogs appear only if the coin-limit warning is accepted or not needed.
			CoinLimitWarning.ShowIfNeeded(coinReward, MainMenu2.Instance.LoadInPanelParent, continueAnyway => {
				if (continueAnyway)
				{
					// With no open challenge the normal confirmation is shown. With an open Versus
					// challenge the override text is shown. With an open challenge of another type
					// no dialog appears.
					if (social.CurrentChallenge == null)
					{
						GameDialog.Show(Localization.GetFormatted("ChallengeConfirmation", name), Localization.Get("Challenge1v1"), tok =>
						{
							challengeAction(SocialAction.Challenge1v1);
							GameDialog.Hide(tok);
						}, Localization.Get("Cancel"), tok =>
						{
							GameDialog.Hide(tok);
						});
					}
					else if (social.CurrentChallenge.MatchType == MatchType.Versus)
					{
						GameDialog.Show(Localization.GetFormatted("ChallengeConfirmationOverride", name), Localization.Get("Challenge1v1"), tok =>
						{
							challengeAction(SocialAction.Challenge1v1);
							GameDialog.Hide(tok);
						}, Localization.Get("Cancel"), tok =>
						{
							GameDialog.Hide(tok);
						});
					}
				}
			});
		}

		public bool CanWatch(DBID accountId)
		{
			ClientSocial social = ClientController.Instance.Social;
			if (social == null)
				return false;
			ClientSocialFriend csf = null;
			// Following is searched before Followers. If the account is in neither, the player
			// cannot be watched.
			if (social.Following == null || !social.Following.TryGetValue(accountId, out csf))
				if (social.Followers == null || !social.Followers.TryGetValue(accountId, out csf))
					return false;
			if (csf == null)
				return false;
			// A valid game id on the list entry means the player is in a game that can be watched.
			return csf.GameId != DBID.Invalid;
		}

		public bool TryGetChallengeInfo(DBID accountId, out MatchType matchType, out bool isAlly, out bool hasAccepted)
		{
			ClientSocial social = ClientController.Instance.Social;
			if (social == null)
			{
				matchType = MatchType.None;
				isAlly = false;
				hasAccepted = false;
				return false;
			}
			Challenger challenger;
			// A challenge we received is checked before our own open challenge, so it wins if both
			// mention this player.
			if (social.Challengers != null && social.Challengers.TryGetValue(accountId, out challenger))
			{
				matchType = challenger.MatchType;
				isAlly = challenger.IsAlly;
				hasAccepted = challenger.Accepted;
				return true;
			}
			Challenge.ChallengeSlot slot;
			// In our own challenge the ally and accepted flags come from that opponent's slot; the
			// match type comes from the challenge.
			if (social.CurrentChallenge != null && social.CurrentChallenge.TryGetOther(accountId, out slot))
			{
				matchType = social.CurrentChallenge.MatchType;
				isAlly = slot.IsAlly;
				hasAccepted = slot.Accepted;
				return true;
			}
			matchType = MatchType.None;
			isAlly = false;
			hasAccepted = false;
			return false;
		}

		public bool IsBeingChallengedBy(DBID accountId)
		{
			ClientSocial social = ClientController.Instance.Social;
			if (social == null || social.Challengers == null)
				return false;
			return social.Challengers.ContainsKey(accountId);
		}

		public bool CanAcceptChallenge(DBID accountId)
		{
			ClientSocial social = ClientController.Instance.Social;
			if (social == null || social.Challengers == null)
				return false;
			Challenger challenger;
			// A challenger already marked Accepted cannot be accepted again. Acceptance also needs
			// a usable equipped deck and must happen outside a game.
			if (!social.Challengers.TryGetValue(accountId, out challenger) || challenger.Accepted)
				return false;
			return ClientController.Instance.IsEquippedDeckUsable && !ClientController.Instance.IsInGame;
		}

		public bool CanDeclineChallenge(DBID accountId)
		{
			return IsBeingChallengedBy(accountId);
		}

		public bool CanChallenge(DBID accountId)
		{
			ClientSocial social = ClientController.Instance.Social;
			if (social == null)
				return false;
			// A player already in our open challenge cannot be challenged again.
			if (social.CurrentChallenge != null && social.CurrentChallenge.ContainsOther(accountId))
				return false;
			// dont allow challenging if we are pushing too many challenges at once
			if ((Time.time - lastChallengeTime <= 30) && social.CurrentChallenge != null)
			    return false;

			// The target must be in Following or Followers, since the online check below needs
			// their list entry.
			ClientSocialFriend csf = null;
			if (social.Following == null || !social.Following.TryGetValue(accountId, out csf))
				if (social.Followers == null || !social.Followers.TryGetValue(accountId, out csf))
					return false;
			if (csf == null)
				return false;
			// Only an entry whose LastOnline equals DateTime.MaxValue passes; any real timestamp
			// refuses the challenge.
			if (csf.LastOnline != DateTime.MaxValue)
				return false;
			// Checks our own block list; a player we block cannot be challenged.
			if (social.IsBlocking(accountId))
				return false;
			return true;
		}
		
		public bool IsChallenging(DBID accountId)
		{
			ClientSocial social = ClientController.Instance.Social;
			if (social == null)
				return false;
			if (social.CurrentChallenge == null)
				return false;
			return social.CurrentChallenge.ContainsOther(accountId);
		}

		public bool CanCancelChallenge(DBID accountId)
		{
			return IsChallenging(accountId);
		}

		public void WatchMatch(DBID accountId)
		{
			// Nothing is sent when standalone, logged out, or given an invalid id.
			if (ClientController.Instance.IsStandAlone
				|| !ClientController.Instance.IsLoggedIn
				|| !XDebug.Verify(accountId != DBID.Invalid))
				return;

			string name;
			GUID pic;
			MatchType matchType;
			DBID gameId;
			// The game id comes from the cache, so the player must have been registered with a
			// live match first.
			if (!Lookup(accountId, out name, out pic, out matchType, out gameId) || gameId == DBID.Invalid)
				return;
			
			// The handler accepts only a Replay or an Error reply; anything else is logged through
			// Verify.
			ulong stamp = ClientController.Instance.RegisterMessageHandler(this, (untypedResponse, callbackContext) =>
				{
					EMessage msgType = untypedResponse.EMessage;
					switch (msgType)
					{
						case EMessage.Replay:
							ClientController.Instance.HandleReplayMessage(untypedResponse as Replay_FeCl, accountId);
							break;

						case EMessage.Error:
							{
								ErrorMessage errorMessage = untypedResponse as ErrorMessage;
								// An Error reply that fails the cast is still logged, with fixed
								// text in place of the server's.
								string error = errorMessage == null ? "Cast error" : errorMessage.Error;
								XDebug.Verify(false, "Error={0}", error);
							}
							break;

						default:
							XDebug.Verify(false, "Unexpected response");
							break;
					}
				});
			ClientController.Instance.Send(new Replay_ClFe(stamp, gameId));
		}

		public void AcceptChallenge(DBID accountId)
		{
			if( !CanAcceptChallenge( accountId ) )
			{
				return;
			}

			// Display a popup if we will exceed the daily coin cap.
			int coinReward = 0;
			ClientSocial social = ClientController.Instance.Social;
			Challenger challenger;
			if (social != null && social.Challengers != null && social.Challengers.TryGetValue(accountId, out challenger))
			{
				bool infiniteCoinsIgnore;
				int potentialBonusCoinsWinIgnore, potentialBonusCoinsLoseIgnore, potentialProgressGainLoseIgnore;
				// The preview uses the challenger's match type, so a 2v2 challenge is checked
				// against 2v2 rewards.
				BaseGameMode.GetRewardsPreview(StandaloneSettingsHandle.Instance.ServerSettings, challenger.MatchType, ClientController.Instance.PlayerData,
					true, out coinReward, out infiniteCoinsIgnore, out potentialBonusCoinsWinIgnore, out potentialBonusCoinsLoseIgnore, out potentialProgressGainLoseIgnore);
			}
			CoinLimitWarning.ShowIfNeeded(coinReward, MainMenu2.Instance.LoadInPanelParent, continueAnyway => {
				if (continueAnyway)
				{
					// The accept is sent only after the coin-limit warning is accepted or skipped.
					ChallengeResponse(accountId, SocialAction.AcceptChallenge);
				}
			});
		}

		public void DeclineChallenge(DBID accountId)
		{
			if( !CanDeclineChallenge( accountId ) )
			{
				return;
			}

			ChallengeResponse( accountId, SocialAction.DeclineChallenge );
		}

		public void ChallengeResponse(DBID accountId, SocialAction action)
		{
			if (ClientController.Instance.IsStandAlone ||
				!ClientController.Instance.IsLoggedIn ||
				!XDebug.Verify(accountId != DBID.Invalid))
				return;
			ClientSocial social = ClientController.Instance.Social;
			if (social == null)
				return;
			// A response needs the challenger's stored group id; without an entry nothing is sent.
			if (social.Challengers == null)
				return;
			Challenger challenger;
			if (!social.Challengers.TryGetValue(accountId, out challenger))
				return;

			// Registers an error-only handler, so replies to accept or decline do not raise
			// SocialActionResponse. The server's later social messages update the state instead.
			ulong stamp = ClientController.Instance.RegisterErrorMessageHandler();
			ClientController.Instance.Send(new SocialAction_ClFe(stamp, accountId, action, challenger.MatchGroupId));

			// The challenged-by notification is removed as soon as the response is sent, without
			// waiting for the server. The Challenger entry itself stays until a reply message
			// removes it.
			removeChallengeByNotification(accountId);
		}

		private void removeChallengeByNotification(DBID accountId)
		{
			removeNotification(ii =>
			{
				// Matches all three "challenged by" notification types whose Other is the given
				// account.
				if (ii.Type == SocialNotify.Challenged1v1By || ii.Type == SocialNotify.Challenged2v2By || ii.Type == SocialNotify.Challenged2v2AllyBy)
				{
					SocialNotify_FeCl message = ii.SocialNotify;
					if (XDebug.Verify(message != null) && message.Other != null && message.Other.AccountId == accountId)
						return true;
				}
				return false;
			});
		}

		public void RemoveNotificationsOfType(SocialNotify socialNotify)
		{
			// Removes every entry of that type from the list, the log and the popup.
			removeNotification(ii => ii.Type == socialNotify);
		}

		bool updateNotification(Func<Notification, bool> predicate, string text, Action onClick = null)
		{
			// Scans newest first and stops at the first match. Only that one notification is
			// updated.
			for (int i = notifications.Count - 1; i >= 0; --i)
			{
				Notification n = notifications[i];
				if (predicate(n))
				{
					ulong token = n.Message.Token;
					// The text and click action are sent only to the popup, and the list entry is
					// left unchanged. If the popup no longer has the token, it is re-added with
					// its original time.
					if (notificationPopup != null && !notificationPopup.UpdateNotification(token, text, onClick))
						notificationPopup.AddNotification(n.Message, n.Time, text, onClick);
					// Returns true when a matching entry exists, even if no popup is registered,
					// so callers do not add a duplicate.
					return true;
				}
			}
			return false;
		}

		void removeNotification(Func<Notification, bool> predicate)
		{
			// Iterates backwards so RemoveAt does not shift entries that have not been checked
			// yet; every matching entry is removed.
			for (int i = notifications.Count - 1; i >= 0; --i)
			{
				Notification n = notifications[i];
				if (predicate(n))
				{
					notifications.RemoveAt(i);
					// Each removed token is also passed to the log panel and the popup so all
					// three stay in step.
					if (SocialLogPanel.IsInstantiated)
						SocialLogPanel.Instance.RemoveNotification(n.Message.Token);
					if (notificationPopup != null)
						notificationPopup.RemoveNotification(n.Message.Token);
				}
			}
		}
		#endregion Action
	}
}
