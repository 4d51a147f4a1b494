/*
 * Handles server messages for the client's account links, social challenges, matchmaking,
 * starting, resuming and replaying games, and the actions played inside a game. Most handlers
 * check the message against the client's current state (account, game id, queue session) and
 * return false, or quietly ignore the message, when it does not match. The queue state lives in
 * the shared matchMakingData record: the queue, on-deck and challenge handlers update it, the two
 * Clear methods reset it, and listeners learn of each change through OnMatchMakingDataChanged. A
 * coroutine polls this state once a second to show or remove the matching social notifications.
 * Game actions that arrive before the combat scene has started are held in pregameActionQueue and
 * replayed in arrival order once the game is running.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	//====================================================================================================================
	/// ...The controller for the client part of the system. This is essentially where all of the client logic control
	/// ...happens at a high level.
	public partial class ClientController : GlobalSingleton<ClientController>
	{
		//----------------------------------------------------------------------------------------------------------------
		private void tryUpdateRankedPanel()
		{
			// Does nothing unless the ranked panel exists and is currently active.
			if (XBandPanel<RankedPanel>.IsInstantiated && XBandPanel<RankedPanel>.Instance.IsActive())
				XBandPanel<RankedPanel>.Instance.OnReceiveLeagueData();
		}

		//----------------------------------------------------------------------------------------------------------------
		private bool handleLinkOAuthProviderBrowserLinked(LinkOAuthProviderBrowserLinked_FeCl message)
		{
			// GetOrCreate allocates the provider set on the first link, so a null set and a
			// non-empty set are the only two states the code produces.
			XHashSet.GetOrCreate(ref PlayerData.LinkedOAuthProviders).Add(message.OAuthProvider);
			// Linking a provider is followed by the same step used when a guest account is
			// registered.
			onGuestAccountRegistered();
			return true;
		}

		//----------------------------------------------------------------------------------------------------------------
		private bool handleOAuthProviderUnlinked(UnlinkOAuthProvider_FeCl message)
		{
			// Unlinking when no set exists is ignored and still returns true.
			if (PlayerData.LinkedOAuthProviders != null)
			{
				PlayerData.LinkedOAuthProviders.Remove(message.OAuthProvider);
				// The empty set is dropped back to null, so "no linked providers" is always
				// represented by null, matching the lazy creation in the link handler.
				if (PlayerData.LinkedOAuthProviders.Count == 0)
					PlayerData.LinkedOAuthProviders = null;
			}
			return true;
		}

		//----------------------------------------------------------------------------------------------------------------
		private bool handleClientSocialMessage(ClientSocial_FeCl message)
		{
			// Social data addressed to a different account is rejected before anything is
			// replaced.
			if (!XDebug.Verify(message.AccountId == AccountId))
				return false;
			if (!XDebug.Verify(message.Social != null))
				return false;

			// The whole social state is replaced, and the fixup runs before the manager is
			// notified, so the manager sees the fixed-up object.
			Social = message.Social;
			Social.PostDeserializeFixup();

			ClientSocialManager.Instance.ReceiveSocial();
			return true;
		}

		//----------------------------------------------------------------------------------------------------------------
		private bool handleQueueChallengeGame(QueueChallengeGame_FeCl message)
		{
			// A queue-challenge message cannot be matched without social data, and a message
			// carrying any error text is rejected.
			if (Social == null)
				return false;
			if (!string.IsNullOrEmpty(message.Error))
				return false;

			// First route: the match group belongs to the challenge this client sent. The match
			// type comes from the stored challenge, not from the message.
			if (Social.CurrentChallenge != null && Social.CurrentChallenge.MatchGroupId == message.MatchGroupId)
			{
				// Any existing queue is cancelled before the challenge queue begins, so the client
				// is never in two queues.
				CancelMatchQueue();
				beginMatchmakingQueueChallenge(Social.CurrentChallenge.MatchType, message.MatchGroupId, message.DeckId);
				// matchType is read after beginMatchmakingQueueChallenge, so listeners get
				// whatever type that call left in matchMakingData.
				OnMatchMakingDataChanged?.Invoke(MatchMakingEvent.StatusUpdate, matchMakingData.matchType);
				return true;
			}
			Challenger challenger;
			// Second route: an incoming challenger, looked up by ChallengerId, whose group id also
			// matches the message.
			if (Social.Challengers != null && Social.Challengers.TryGetValue(message.ChallengerId, out challenger) &&
				challenger.MatchGroupId == message.MatchGroupId)
			{
				CancelMatchQueue();
				beginMatchmakingQueueChallenge(challenger.MatchType, message.MatchGroupId, message.DeckId);
				OnMatchMakingDataChanged?.Invoke(MatchMakingEvent.StatusUpdate, matchMakingData.matchType);
				return true;
			}
			// Neither the sent challenge nor any received challenge has this group id.
			return false;
		}

		//----------------------------------------------------------------------------------------------------------------
		private bool handleSocialChallengeStateUpdate(SocialChallengeStateUpdate_FeCl message)
		{
			return ClientSocialManager.Instance.HandleSocialChallengeStateUpdateMessage(message);
		}

		//----------------------------------------------------------------------------------------------------------------
		private bool handleEndBroadcastMessage(EndBroadCast_FeCl message)
		{
			// End-of-broadcast messages that arrive with no recorder or game controller, or for
			// another game, are consumed without effect.
			if (!GameRecorder.IsInstantiated || !GameController.IsInstantiated)
				return true;
			if (GameController.Instance.SGame.GameId != message.GameId)
				return true;

			GameRecorder.Instance.EndBroadcast();
			return true;
		}

		//----------------------------------------------------------------------------------------------------------------
		private int getPlayerIndex(GameSetup gameSetup, DBID pov)
		{
			// A missing setup yields index 0, not -1.
			if (!XDebug.Verify(gameSetup != null && gameSetup.players != null))
				return 0;
			// DBID.Invalid means "from the local account's point of view".
			if (pov == DBID.Invalid)
				pov = AccountId;
			// FindIndex gives the position of the matching player, or -1 if none matches. Example:
			// players [A, B] with pov B returns 1.
			return gameSetup.players.FindIndex(
				(PlayerSetup player) =>
				{
					return player.id == pov;
				}
				);
		}

		//----------------------------------------------------------------------------------------------------------------
		private bool handleStartSinglePlayerGameMessage(StartSinglePlayerGameMessage_FeCl message)
		{
			if (!XDebug.Verify(AccountId == message.AccountId))
				return false;

			SGame game = message.Game;
			// A full game state in the message takes precedence, and its setup is used; otherwise
			// the standalone setup starts a fresh game.
			GameSetup gameSetup = message.Game != null ? message.Game.GameSetup : message.GameSetup;
			if (!XDebug.Verify(gameSetup != null || game != null))
				return false;

			// Saved state is reset before the new game's in-progress flags are set below.
			resetSaveState();

			string panelString;
			object panelParams = null;
			// Each single-player type sets its in-progress flag and picks the panel name passed on
			// with the combat scene load. Story and Puzzle also record the mission guid, and
			// Puzzle passes that guid as the panel parameter. Types not listed fall back to
			// PlayMenu and set no flag.
			switch (gameSetup.MatchType)
			{
				case MatchType.Story:
					GlobalSingleton<ClientController>.Instance.SetPlayerDataFlag(PlayerDataStatusFlags.StoryGameInProgress, true);
					playerData.InProgressGuid = gameSetup.MissionGuid;
					panelString = EPanel.Story.ToString();
					break; ;
				case MatchType.Practice:
					GlobalSingleton<ClientController>.Instance.SetPlayerDataFlag(PlayerDataStatusFlags.PracticeGameInProgress, true);
					panelString = EPanel.DeckSelect.ToString();
					break;
				case MatchType.Brawl:
					GlobalSingleton<ClientController>.Instance.SetPlayerDataFlag(PlayerDataStatusFlags.BrawlGameInProgress, true);
					panelString = EPanel.Brawl.ToString();
					break;
				case MatchType.Puzzle:
					GlobalSingleton<ClientController>.Instance.SetPlayerDataFlag(PlayerDataStatusFlags.PuzzleGameInProgress, true);
					playerData.InProgressPuzzleGuid = gameSetup.MissionGuid;
					panelString = EPanel.Puzzle.ToString();
					panelParams = gameSetup.MissionGuid;
					break;
				case MatchType.Trials:
					GlobalSingleton<ClientController>.Instance.SetPlayerDataFlag(PlayerDataStatusFlags.TrialsInProgress, true);
					panelString = EPanel.PlayMenu.ToString();
					break;
				default:
					panelString = EPanel.PlayMenu.ToString();
					break;
			}

			// Any buffered actions left from an earlier game are dropped before the new scene
			// loads.
			pregameActionQueue = null;

			// With only a setup, the scene is built for the local player's index; with a game
			// state, the setup is stored with -1 where the resume path passes a history count.
			if (game == null)
				loadCombatScene(gameSetup, panelString, panelParams, getPlayerIndex(gameSetup, AccountId));
			else
			{
				SetGameSetup(gameSetup, -1);
				LoadCombatScene(panelString, panelParams, game, null);
			}

			return true;
		}

		//----------------------------------------------------------------------------------------------------------------
		private bool handleResumeGameMessage(ResumeGameMessage_FeCl message)
		{
			// Every link from message to GameSetup is checked, because each is dereferenced below.
			if (!XDebug.Verify((message != null) && (message.GameRecord != null) && (message.GameRecord.GameState != null)
				&& (message.GameRecord.GameState.GameSetup != null)))
				return false;

			SGame game = message.GameRecord.GameState;
			GameHistory history = message.GameRecord.History;

			// The application is initialized before the setup is stored and the history validated.
			ApplicationInitialize();

			// A missing history counts as zero actions.
			int historyCount = history != null ? history.GameActionCount : 0;
			SetGameSetup(game.GameSetup, historyCount);

			game.ValidateHistory(history);

			// By default the combat scene returns to the current scene's sub-scene and value;
			// Gauntlet, Arena and Brawl override this below.
			string panelString = CurrentScene != null ? CurrentScene.SubScene : null;
			object panelParams = CurrentScene != null ? CurrentScene.Value : null;

			if (game.GameSetup.MatchType == MatchType.Gauntlet)
			{
				// The gauntlet state is requested only when it is not already held; the scene load
				// does not wait for the reply.
				if (PlayerData.GauntletState == null)
					Send(new GetGauntletState_ClFe(0));
				panelString = EPanel.Gauntlet.ToString();
				panelParams = null;
			}
			else if (game.GameSetup.MatchType == MatchType.Arena)
			{
				if (PlayerData.ArenaState == null)
					Send(new GetArenaState_ClFe(0));
				panelString = EPanel.Arena.ToString();
				panelParams = null;
			}
			else if (game.GameSetup.MatchType == MatchType.Brawl)
			{
				panelString = EPanel.Brawl.ToString();
				panelParams = null;
			}

			// The timing values are stored on the shared parameters object before the scene load
			// that follows. TimeSpans become float seconds, so a 90-second grace period becomes
			// 90f.
			CombatSceneParameters combatParams = GlobalSingleton<CombatSceneParameters>.GetOrCreateInstance();
			combatParams.PlayerDisconnectedGracePeriodRemaining = (float)message.PlayerGameAuxInfo.DisconnectedGracePeriodRemaining.TotalSeconds;
			combatParams.PlayerEndTurnBonusTime = (float)message.PlayerGameAuxInfo.EndTurnBonusTime.TotalSeconds;
			combatParams.ResumeDisconnectedEndTurnPauseTime = message.GameAuxInfo.DisconnectedEndTurnPauseTime;
			combatParams.ResumeEndTurnPauseTime = message.GameAuxInfo.EndTurnPauseTime;
			combatParams.ResumeTurnTimeOffset = message.TurnTimeOffset;
			LoadCombatScene(panelString, panelParams, game, history);

			return true;
		}

		//----------------------------------------------------------------------------------------------------------------
		public bool HandleReplayMessage(Replay_FeCl message, DBID pov)
		{
			// The message may be null when the cast to Replay_FeCl fails, hence the "Cast error"
			// text.
			if (!XDebug.Verify(message != null, "Cast error"))
				return false;
			if (!XDebug.Verify(message.GameRecord != null, "Null game record"))
				return false;

			GameRecord gameRecord;
			// The game record arrives as JSON text and is parsed into a GameRecord here.
			if (!XDebug.Verify(Json.Parse(message.GameRecord, out gameRecord), "Error parsing game record"))
				return false;
			if (!XDebug.Verify(gameRecord.GameState != null && gameRecord.GameState.GameSetup != null && gameRecord.History != null, "Invalid game record"))
				return false;

			// Extra history nodes are appended after the recorded history, in the order given.
			if (message.AdditionalHistory != null)
			{
				foreach (var historyNode in message.AdditionalHistory)
					gameRecord.History.Add(historyNode);
			}

			// Card versions must match; the flag is passed by name so the strict setting is
			// visible.
			bool allowDifferentCardVersions = false;
			// A null result from Validate means the record cannot be replayed; the dialog's OK
			// button hides the dialog by its token.
			if (GameRecord.Validate(gameRecord.GameState.GameSetup, gameRecord.History, DBID.Invalid, -1, allowDifferentCardVersions) == null)
			{
				GameDialog.Show(Localization.Get("ReplayError"), Localization.Get("OK"),
					(int tok) =>
					{
						GameDialog.Hide(tok);
					}
					);
				return false;
			}

			string panelString = null;
			object panelParams = null;

			// The panel to return to is the first one found in the menu's panel stack, in the
			// order Ranked, PlayerProfileMenu, Community. If none is found, both values stay null.
			if (MainMenu2.IsInstantiated)
			{
				if (PanelStack.Contains(EPanel.Ranked) && XBandPanel<RankedPanel>.IsInstantiated)
				{
					panelString = EPanel.Ranked.ToString();
					panelParams = XBandPanel<RankedPanel>.Instance.GetPanelParams();
				}
				else if (PanelStack.Contains(EPanel.PlayerProfileMenu) && PlayerProfileDetailsPanel.IsInstantiated)
				{
					panelString = EPanel.PlayerProfileMenu.ToString();
					panelParams = PlayerProfileDetailsPanel.Instance.GetPanelParams();
				}
				else if (PanelStack.Contains(EPanel.Community) && CommunityPanel.IsInstantiated)
				{
					panelString = EPanel.Community.ToString();
					panelParams = CommunityPanel.Instance.GetPanelParams();
				}
			}

			// Live messages open as spectating; others open as a replay, always at Short speed.
			ReplayType replayType = message.Live ? ReplayType.Spectate : ReplayType.Replay;
			SetGameId(message.GameId, replayType);
			LoadCombatSceneReplay(panelString, panelParams, gameRecord.GameState, gameRecord.History, pov, replayType, ReplaySpeed.Short);
			return true;
		}

		//----------------------------------------------------------------------------------------------------------------
		public void ClearMatchMakingData()
		{
			// Full reset of the queue state. playerCount starts at 1 because it includes the local
			// player.
			matchMakingData.matchSessionId = DBID.Invalid;
			matchMakingData.matchQueueEnterTime = 0;
			matchMakingData.matchType = MatchType.None;

			matchMakingData.matchGroupId = DBID.Invalid;
			matchMakingData.matchDeckId = DBID.Invalid;

			matchMakingData.allowAutoReady = false;
			matchMakingData.triggerAutoReady = false;
			matchMakingData.onDeckGameId = DBID.Invalid;
			matchMakingData.onDeckExpiry = 0;
			matchMakingData.localPlayerReady = false;
			matchMakingData.playerCount = 1;
			matchMakingData.readyCount = 0;
		}

		//----------------------------------------------------------------------------------------------------------------
		public void ClearMatchMakingDataReturnToQueue()
		{
			// Partial reset: the on-deck match and ready counts are cleared, but the session,
			// match type, enter time, group, deck and allowAutoReady are kept, so the client stays
			// in the same queue.
			matchMakingData.onDeckGameId = DBID.Invalid;
			matchMakingData.onDeckExpiry = 0;
			matchMakingData.triggerAutoReady = false;
			matchMakingData.localPlayerReady = false;
			matchMakingData.playerCount = 1;
			matchMakingData.readyCount = 0;
		}

		//----------------------------------------------------------------------------------------------------------------
		private bool handleEnterMatchmakingQueueMessage(EnterMatchmakingQueue_FeCl message)
		{
			// During a multiplayer game the server's queue entry is cancelled straight back by
			// session id. Single-player games allow queueing.
			if (IsInGame)
			{
				GameSetup gameSetup = GetGameSetup();
				if (XDebug.Verify(gameSetup != null) && !GameSetup.IsSinglePlayerFromMatchType(gameSetup.MatchType))
				{
					BrisaTec.XDebug.Log("handleEnterMatchmakingQueueMessage - ignored message (in multi-player game, now allowed in queue)");
					Send(new CancelMatchmakingQueue_ClFe(message.MatchSessionId));
					return true;
				}
			}

			// When not yet queued, the message's type, session, time and deck are adopted. After
			// that, the checks below can only reject a message that conflicts with an existing
			// queue.
			if (!InMatchQueue)
			{
				matchMakingData.matchType = message.MatchType;
				matchMakingData.matchSessionId = message.MatchSessionId;
				matchMakingData.matchQueueEnterTime = XTime.Milliseconds;
				matchMakingData.matchDeckId = message.DeckId;
			}
			// Example: queued for Ranked, then a Versus message arrives; it is logged, ignored and
			// still counted as handled.
			if (matchMakingData.matchType != message.MatchType)
			{
				XDebug.Log(string.Format("handleEnterMatchmakingQueueMessage - ignored message {0} expected {1})",
					message.MatchType, matchMakingData.matchType));
				return true;
			}
			// Same type but a different valid session: for example, stored S1 and message S2 is
			// ignored. An invalid stored session accepts the message's session.
			if (matchMakingData.matchSessionId.IsValid && matchMakingData.matchSessionId != message.MatchSessionId)
			{
				XDebug.Log(string.Format("handleEnterMatchmakingQueueMessage - ignored message {0} expected {1})",
					message.MatchSessionId, matchMakingData.matchSessionId));
				return true;
			}

			matchMakingData.matchSessionId = message.MatchSessionId;
			OnMatchMakingDataChanged?.Invoke(MatchMakingEvent.StatusUpdate, matchMakingData.matchType);
			return true;
		}

		//----------------------------------------------------------------------------------------------------------------
		private bool allowMatchmakingNotification(MatchType matchType)
		{
			// If the corresponding MainMenu2 panel is active, we don't need to show a notification...
			bool allowNotification = true;
			// Notifications are suppressed only when the main menu exists and the panel for that
			// match type is active; other match types are always allowed.
			if (MainMenu2.IsInstantiated)
			{
				switch (matchType)
				{
					case MatchType.Arena:
						allowNotification &= !XBandPanel<ArenaPanel>.IsInstantiated || !XBandPanel<ArenaPanel>.Instance.IsActive();
						break;
					case MatchType.Ranked:
						allowNotification &= !XBandPanel<RankedPanel>.IsInstantiated || !XBandPanel<RankedPanel>.Instance.IsActive();
						break;
					case MatchType.TwoHG:
						allowNotification &= !XBandPanel<Casual2v2Panel>.IsInstantiated || !XBandPanel<Casual2v2Panel>.Instance.IsActive();
						break;
					case MatchType.Versus:
						allowNotification &= !XBandPanel<Casual1v1Panel>.IsInstantiated || !XBandPanel<Casual1v1Panel>.Instance.IsActive();
						break;
				}
			}
			return allowNotification;
		}

		//----------------------------------------------------------------------------------------------------------------
		IEnumerator matchMakingNotificationUpdate()
		{
			// A single WaitForSeconds is reused; the loop polls once a second for as long as the
			// coroutine runs.
			WaitForSeconds delay = new WaitForSeconds(1.0f);
			while (true)
			{
				if (ClientSocialManager.IsInstantiated)
				{
					if (InMatchQueue && allowMatchmakingNotification(MatchQueueMatchType))
					{
						// An on-deck match with a positive expiry replaces the in-queue
						// notification.
						if (IsMatchOnDeck && MatchOnDeckExpiry > 0)
						{
							ClientSocialManager.Instance.RemoveNotificationsOfType(SocialNotify.MatchInQueue);
							ClientSocialManager.Instance.NotifyMatchOnDeck(matchMakingData.matchType, MatchOnDeckExpiry, onClickNotificationMatchOnDeck);
						}
						else
							ClientSocialManager.Instance.NotifyMatchInQueue(matchMakingData.matchType, TimeInMatchQueue, matchMakingData.playerCount, MainMenu2.IsInstantiated ? onClickNotificationInMatchQueue : (Action)null);
					}
					else
					{
						// When not queued, or when a panel already shows the state, both queue
						// notifications are removed, and a pending challenge may be shown instead.
						ClientSocialManager.Instance.RemoveNotificationsOfType(SocialNotify.MatchInQueue);
						ClientSocialManager.Instance.RemoveNotificationsOfType(SocialNotify.MatchOnDeck);

						Challenge challenge;
						Challenger challenger;
						if (GetActiveChallengeState(out challenge, out challenger, MatchType.None))
						{
							// The sent challenge supplies the type when present; otherwise the
							// received challenger does.
							MatchType matchType = challenge != null ? challenge.MatchType : challenger.MatchType;
							if (allowMatchmakingNotification(matchType))
								ClientSocialManager.Instance.NotifyChallengePending(matchType);
						}
					}
				}
				yield return delay;
			}
		}

		//----------------------------------------------------------------------------------------------------------------
		void onClickNotificationInMatchQueue()
		{
			if (MainMenu2.IsInstantiated)
				MainMenu2.Instance.ShowMatchQueuePanel();
		}

		//----------------------------------------------------------------------------------------------------------------
		void onClickNotificationMatchOnDeck()
		{
			// The click does nothing once the match is no longer on deck. Otherwise it sets
			// triggerAutoReady and then navigates: the queue panel in the menu, leaving the
			// current game, or pressing the top bar's back button.
			if (IsMatchOnDeck)
			{
				matchMakingData.triggerAutoReady = true;
				if (MainMenu2.IsInstantiated)
					MainMenu2.Instance.ShowMatchQueuePanel();
				else if (GameController.IsInstantiated)
					GameController.Instance.ExitGameAfterFade();
				else if (TopBar.IsInstantiated)
					TopBar.Instance.TryPressBackButton();
			}
		}

		//----------------------------------------------------------------------------------------------------------------
		private bool handleMatchmakingQueueUpdateMessage(MatchmakingQueueUpdate_FeCl message)
		{
			// Updates for any other session, or when not queued, are ignored.
			if (InMatchQueue && matchMakingData.matchSessionId == message.MatchSessionId)
			{
				if (message.Removed)
				{
					// The type is saved first because ClearMatchMakingData resets it to None
					// before the event fires.
					MatchType matchType = matchMakingData.matchType;
					ClearMatchMakingData();

					OnMatchMakingDataChanged?.Invoke(MatchMakingEvent.Cancelled, matchType);
				}
				else if (XDebug.Verify(!IsMatchOnDeck))
				{
					// Example: Status 3 gives playerCount 4. Counts are not updated once a match
					// is on deck.
					matchMakingData.playerCount = (int)message.Status + 1; // server sends us the players in queue count, we want to include "us" in that count which is why we add one
					OnMatchMakingDataChanged?.Invoke(MatchMakingEvent.StatusUpdate, matchMakingData.matchType);
				}
			}
			return true;
		}

		//----------------------------------------------------------------------------------------------------------------
		private bool handleMatchOnDeckMessage(MatchOnDeck_FeCl message)
		{
			// A message with an invalid game id is rejected.
			if (!XDebug.Verify(message.GameId != DBID.Invalid))
				return false;

			// The offer is declined by replying false when the client is not queued, already has a
			// match on deck, or is in a different session.
			if (!InMatchQueue || IsMatchOnDeck || matchMakingData.matchSessionId != message.MatchSessionId)
			{
				Send(new MatchOnDeck_ClFe(message.GameId, false));
				return true;
			}

			// Matchmaking music fades out before the match-found cue plays.
			if (GlobalSingleton<AudioData>.Instance.MusicController.MusicMode == MusicController.MusicModeT.Matchmaking)
			{
				GlobalSingleton<AudioData>.Instance.MusicController.Stop(GlobalSingleton<AudioData>.Instance.MusicFadeOutTime);
			}

			GlobalSingleton<AudioData>.Instance.MusicController.PlayMatchFound();

			matchMakingData.allowAutoReady = message.AllowAutoReady;
			matchMakingData.onDeckGameId = message.GameId;
			// The expiry is stored as an absolute time in ms. Example: now 10000 and period 15000
			// give 25000.
			matchMakingData.onDeckExpiry = XTime.Milliseconds + message.ExpirationPeriod;
			matchMakingData.playerCount = message.PlayerTotal;

			// display match on deck on game controller (in case we're already in a game?)
			if (GameController.IsInstantiated && GameController.Instance.marquee != null)
				GameController.Instance.marquee.Display(Localization.Get("MatchOnDeckMarquee"), TextAnchor.MiddleCenter, GameDatabase.UiData.MarqueeHintColor, 4.0f);

			OnMatchMakingDataChanged?.Invoke(MatchMakingEvent.MatchOnDeck, matchMakingData.matchType);
			return true;
		}

		//----------------------------------------------------------------------------------------------------------------
		private bool handleMatchOnDeckUpdateMessage(MatchOnDeckUpdate_FeCl message)
		{
			// Updates for a game other than the one on deck are logged and rejected.
			if (!IsMatchOnDeck || message.GameId != MatchOnDeckGameId)
			{
				XDebug.Log(string.Format("handleMatchOnDeckUpdateMessage - ignored message for game {0} current game is {1}", message.GameId, matchMakingData.onDeckGameId));
				return false;
			}

			// A total of zero ends the on-deck match. A sent challenge or received challenger tied
			// to the same match group is cancelled or declined first.
			if (message.PlayerTotal == 0)
			{
				if (GetActiveChallengeState(out Challenge challenge, out Challenger challenger, MatchType.None))
				{
					if (challenge != null && challenge.MatchGroupId == matchMakingData.matchGroupId)
						ClientSocialManager.Instance.CancelChallenge(challenge.MatchGroupId);
					if (challenger != null && challenger.MatchGroupId == matchMakingData.matchGroupId)
						ClientSocialManager.Instance.DeclineChallenge(challenger.Other.AccountId);
				}

				if (message.ReturnToQueue)
				{
					// The type is captured before the reset because the listeners receive it after
					// the data changes.
					MatchType matchType = matchMakingData.matchType;
					ClearMatchMakingDataReturnToQueue();
					OnMatchMakingDataChanged?.Invoke(MatchMakingEvent.ReturnToQueue, matchType);
				}
				else
				{
					MatchType matchType = matchMakingData.matchType;
					ClearMatchMakingData();
					OnMatchMakingDataChanged?.Invoke(MatchMakingEvent.Cancelled, matchType);
				}
			}
			else
			{
				// Otherwise the ready and player counts are refreshed.
				matchMakingData.readyCount = message.ReadyCount;
				matchMakingData.playerCount = message.PlayerTotal;
				OnMatchMakingDataChanged?.Invoke(MatchMakingEvent.StatusUpdate, matchMakingData.matchType);
			}
			return true;
		}

		//----------------------------------------------------------------------------------------------------------------
		void startMultiplayerGame(GameSetup gameSetup)
		{
			// The return panel is the first active one, in the order Ranked, Arena, Casual1v1,
			// Casual2v2; "MultiPlayer" is used when none is active.
			string startPanelString = "MultiPlayer";
			if (XBandPanel<RankedPanel>.IsInstantiated && XBandPanel<RankedPanel>.Instance.IsActive())
				startPanelString = "Ranked";
			else if (XBandPanel<ArenaPanel>.IsInstantiated && XBandPanel<ArenaPanel>.Instance.IsActive())
				startPanelString = "Arena";
			else if (XBandPanel<Casual1v1Panel>.IsInstantiated && XBandPanel<Casual1v1Panel>.Instance.IsActive())
				startPanelString = "Casual1v1";
			else if (XBandPanel<Casual2v2Panel>.IsInstantiated && XBandPanel<Casual2v2Panel>.Instance.IsActive())
				startPanelString = "Casual2v2";

			// Buffered actions are dropped before the new scene loads, as on the single-player
			// path.
			pregameActionQueue = null;

			loadCombatScene(gameSetup, startPanelString, null, getPlayerIndex(gameSetup, AccountId));
		}

		//----------------------------------------------------------------------------------------------------------------
		private bool handleStartMultiplayerGameMessage(StartMultiplayerGame_FeCl message)
		{
			// A null setup still returns true, but no game starts.
			if (!XDebug.Verify(AccountId == message.AccountId))
				return false;

			GameSetup gameSetup = message.GameSetup;
			if (XDebug.Verify(gameSetup != null))
				startMultiplayerGame(gameSetup);
			return true;
		}

		//----------------------------------------------------------------------------------------------------------------
		private bool handleMatchQueueActivityUpdateMessage(MatchQueueActivityUpdate_FeCl message)
		{
			// The flags are stored before listeners are notified, so they read the new value.
			MatchQueueActivityFlags = message.MatchQueueActivityFlags;

			OnMatchQueueActvityFlagsChanged?.Invoke();
			return true;
		}

		//----------------------------------------------------------------------------------------------------------------
		private bool handleDisconnectMessage(DisconnectMessage_FeCl message)
		{
			// Only checks that a game is in progress; failure is a warning here, not an error as
			// on reconnect.
			if (!XDebug.VerifyWarn(gameState == GameState.InGame))
				return false;
			return true;
		}

		//----------------------------------------------------------------------------------------------------------------
		private bool handleReconnectOtherMessage(ReconnectOtherMessage_FeCl message)
		{
			if (!XDebug.Verify(gameState == GameState.InGame))
				return false;
			return true;
		}

		//----------------------------------------------------------------------------------------------------------------
		private bool handleGameActionMessage(GameActionMessage_FeCl message)
		{
			// Actions for any game other than the current one are rejected.
			if (gameState != GameState.InGame || message.GameId != GameId)
				return false;

			// Before the controller exists and the game has started, actions are buffered; the
			// queue is created on first use.
			if (GameController.IsInstantiated == false || GameController.Instance.IsGameStarted == false)
			{
				// We haven't even started the game yet, so just queue up the messages to play at the start of the game
				if (pregameActionQueue == null)
					pregameActionQueue = new Queue<GameActionMessage_FeCl>();
				pregameActionQueue.Enqueue(message);
				return true;
			}
			else
			{
				// Buffered actions are replayed first, so they run before this newer one and
				// arrival order is kept.
				FlushPregameActionQueue();
				return handleGameActionMessageEx(message);
			}
		}

		//----------------------------------------------------------------------------------------------------------------
		public void FlushPregameActionQueue()
		{
			// Drains in arrival order and then drops the queue. Individual handler results are not
			// checked.
			if (XDebug.Verify(GameController.IsInstantiated && GameController.Instance.IsGameStarted) && pregameActionQueue != null)
			{
				while (pregameActionQueue.Count > 0)
				{
					GameActionMessage_FeCl m = pregameActionQueue.Dequeue();
					handleGameActionMessageEx(m);
				}

				pregameActionQueue = null;
			}
		}

		//----------------------------------------------------------------------------------------------------------------
		private bool handleGameActionMessageEx(GameActionMessage_FeCl message)
		{
			// The sending player is resolved through GameController; an unknown player rejects the
			// action.
			Player player = GameController.GetPlayer(message.Player);
			if (!XDebug.Verify(player != null))
				return false;

			GameAction action = message.Action;

			// The local player's own actions are skipped unless TrueClientServer is set.
			if (TrueClientServer || !player.IsLocal)
			{
				// In a live game the action is performed with its checksums; only the local front
				// player informs the opponent. A non-zero token clears the matching on-fail
				// action.
				if (GameController.Instance.IsLive && XDebug.Verify(GamePerformer.Instance != null))
				{
					XDebug.Log("Perform. Index: {0}", message.Index);
					bool informOpponent = player.IsLocal && player.IsFrontPlayer;
					GamePerformer.Instance.Perform(player, action, false, informOpponent, message.PreChecksum, message.PostChecksum);
					if (message.Token != 0)
						GamePerformer.Instance.ClearOnFailAction(message.Token);
				}
				else if (XDebug.Verify(GameRecorder.IsInstantiated))
				{
					// When the game is not live, the action is added to the recorder's history at
					// its index instead of being performed.
					XDebug.Log("AddHistory. Index: {0}", message.Index);
					GameRecorder.Instance.AddHistory(message.Index, player.Index, player.AccountId, action, message.PreChecksum, message.PostChecksum);
				}
			}

			return true;
		}
	}
}
