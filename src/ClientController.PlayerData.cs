/*
 * Handles in-game server messages and the local player's data. Game errors can trigger a delayed
 * reload of the combat scene from a game record. Game events are either performed live or passed
 * to the recorder. Results update decks, stats, ranking and match history. The setters and
 * retrievers branch on loadLocal: in standalone mode they edit LocalPlayerSave and call SaveLocal,
 * otherwise they update playerData and send a request, often after registering a response handler
 * whose token travels in the request. onPlayerDataReset republishes player values to listeners
 * after the data changes.
 */
using BrisaTec.Util;
using System;

using UnityEngine;
using UnityEngine.SceneManagement;

using Log = BrisaTec.XDebug;

namespace BrisaTec.Ccg
{
	public partial class ClientController : GlobalSingleton<ClientController>
	{
		/// <summary>
		/// Returns false when any guard fails: not in a game, a different game id, no
		/// GamePerformer, or a replay that is not live. Otherwise it hands the error to the
		/// performer and, if a game record is attached, may resync. It returns true whether or not
		/// the resync runs.
		/// </summary>
		private bool handleGameErrorMessage(GameErrorMessage_FeCl message)
		{
			if (!Log.Verify(gameState == GameState.InGame)) { return false; }
			if (!Log.Verify(GameId == message.GameId)) { return false; }

			var gamePerformer = GamePerformer.Instance;
			if (!Log.Verify(gamePerformer != null)) { return false; }

			if (!Log.Verify(ReplayType == ReplayType.Live)) { return false; }

            gamePerformer.GameError(
				message.Token,
				message.Error,
				message.Index,
				message.Player,
				message.Action,
				message.PreChecksum,
				message.PostChecksum,
				message.GameRecord);

			var gameRecord = message.GameRecord;
			if (gameRecord != null)
			{
				// The resync runs only when the message counter equals the local one, and the
				// local counter is then incremented. Example: local 3 and message 3 reload the
				// scene and make the local counter 4; a later message still carrying 3 is only
				// logged.
				if (message.GameSyncCounter == GameSyncCounter)
				{
					Log.Log("Resync game. messagecounter:{0} clientcounter:{1}", message.GameSyncCounter, GameSyncCounter);
					GameSyncCounter++;

					// The blackout modal is set first and the reload waits SceneFadeOutTime, so
					// the screen is covered before the scene is rebuilt from the record's state
					// and history.
					ModalStates.Instance.Set(ModalState.WinLoseBlackout);
					MonoBehaviourUtil.DoAfterDelay(this, GameDatabase.UiData.SceneFadeOutTime, () =>
					{
						Instance.ReloadCombatScene(
							ReplayType.Live,
							gameRecord.GameState,
							gameRecord.History,
							Instance.AccountId);
						// The notice is deferred one frame and checks IsInstantiated, so it is
						// skipped if no GameController exists at that point.
						MonoBehaviourUtil.DoNextFrame(Instance, () =>
						{
							if (GameController.IsInstantiated)
							{
								GameController.Instance.DisplayInstruction(Localization.Get("GameSyncError"), 6);
							}
						});
					});
				}
				else
				{
					Log.Log("Resync game ignored. messagecounter:{0} clientcounter:{1}", message.GameSyncCounter, GameSyncCounter);
				}
			}

			return true;
		}

		/// <summary>
		/// In a live game the event is performed at once. Otherwise it goes to GameRecorder instead
		/// of being shown. It returns false when any guard fails.
		/// </summary>
		private bool handleGameEventMessage(GameEventMessage message)
		{
			if (!Log.Verify(gameState == GameState.InGame)) { return false; }
			if (!Log.Verify(GameController.IsInstantiated)) { return false; }
			if (!Log.Verify(GamePerformer.IsInstantiated)) { return false; }
			if (!Log.Verify(GameId == message.GameId)) { return false; }

            if (GameController.Instance.IsLive)
            {
                GamePerformer.Instance.Perform(message.GameEvent, false);
            }
            else
            {
                GameRecorder.Instance.AddGameEvent(message.GameEvent);
            }

            return true;
        }

        /// <summary>
        /// Applies one finished game to the data for AccountId and returns early when the result
        /// has no entry for this account. fromServer only matters when no MatchHistory exists: a
        /// local result creates one, a server result does not.
        /// </summary>
        private void applyGameResult(GameResult gameResult, bool fromServer)
        {
            GameResultPlayer gameResultPlayer = gameResult.GetPlayerResult(AccountId);
            if (gameResultPlayer == null)
            {
                return;
            }

            Deck playerDeck = DeckList.Get(gameResultPlayer.DeckId);
            if (playerDeck != null)
            {
                playerDeck.ApplyGameResult(gameResultPlayer);
            }

            // Wins use the player entry's MatchType, while the brawl loss check reads
            // gameResult.MatchType. Losses outside brawl record nothing in PlayStats.
            if (gameResultPlayer.IsWinner)
            {
                PlayerData.PlayStats.RecordWin(gameResultPlayer.MatchType);
            }
            else if (gameResult.MatchType == MatchType.Brawl)
            {
                PlayerData.PlayStats.RecordBrawlLoss();
            }

            // The ranked counters on Data[0] change only when Ranking.HasRanking accepts the
            // ranking for the current season. A missing season gives index -1. A result that is
            // neither a win nor a loss counts as a tie.
            if (gameResultPlayer.MatchType == MatchType.Ranked)
            {
                var ranking = PlayerData.Ranking;
                var seasonIndex = WorldDatabase.Instance.GetSeasonData()?.Index ?? -1;
                if (Ranking.HasRanking(ranking, seasonIndex))
                {
                    if (gameResultPlayer.IsWinner)
                    {
                        ranking.Data[0].W++;
                    }
                    else if (gameResultPlayer.IsLoser)
                    {
                        ranking.Data[0].L++;
                    }
                    else
                    {
                        ranking.Data[0].T++;
                    }
                }
            }

            if (this.PlayerData.MatchHistory == null && !fromServer)
            {
                this.PlayerData.MatchHistory = new MatchHistory(this.AccountId);
            }

            // History is recorded whenever it exists, and updatePlayerDataMatchHistory then pushes
            // the change on.
            if (this.PlayerData.MatchHistory != null)
            {
                this.PlayerData.MatchHistory.RecordResult(gameResult, gameResultPlayer);
                this.updatePlayerDataMatchHistory();
            }
        }

        /// <summary>
        /// Ignores the message when no GameController exists or the game id differs; Verify logs a
        /// null result or Players list. Rewards are applied before the result. ReceivedGameResults
        /// is set even when this account has no entry. It always returns true.
        /// </summary>
        private bool handleGameResultMessage(GameResultMessage_FeCl message)
		{
			if (GameController.IsInstantiated && Log.Verify(message.GameResult != null && message.GameResult.Players != null))
			{
				var gameResult = message.GameResult;
				if (gameResult.GameId == GameId)
				{
					GameResultPlayer gameResultPlayer = gameResult.GetPlayerResult(AccountId);
					if (gameResultPlayer != null)
                    {
                        ApplyRewards(gameResultPlayer.Rewards, gameResultPlayer.MatchType);
                        applyGameResult(gameResult, true);
					}

					GameController.Instance.ReceivedGameResults = true;
				}
			}			

			return true;
		}

		/// <summary>
		/// Copies the server's disconnect grace period and end-turn bonus for one player,
		/// converting each TimeSpan to float seconds. An index outside Players is logged and
		/// skipped. Apart from the guards, it returns true.
		/// </summary>
		private bool handleGameEndTurnPlayerUpdate(GameEndTurnPlayerUpdate_FeCl message)
		{
			if (!Log.Verify(gameState == GameState.InGame)) { return false; }
			if (!Log.Verify(GameId == message.GameId)) { return false; }
			if (GameController.IsInstantiated)
			{
				if (Log.Verify(GameController.Instance.Players.IsValidIdx(message.Player)))
				{
					var player = GameController.GetPlayer(message.Player);
					player.DisconnectedGracePeriodRemaining = (float)message.PlayerGameAuxInfo.DisconnectedGracePeriodRemaining.TotalSeconds;
					player.EndTurnBonusTime = (float)message.PlayerGameAuxInfo.EndTurnBonusTime.TotalSeconds;
				}
			}

			return true;
		}

		/// <summary>
		/// Does nothing when no ClientController instance exists. The text is formatted once with
		/// SafeFormatArgs and logged locally at the chosen level; Off logs nothing locally.
		/// </summary>
		public static void LogToServer(LogLevel logLevel, string format, params object[] args)
		{
            if (GlobalSingleton<ClientController>.Instance == null)
			{
				return;
			}

			string logToServerString = Log.SafeFormatArgs(format, args);

			switch (logLevel)
			{
				case LogLevel.Off: break;
				case LogLevel.Info: Log.Log("LogToServer: {0}", logToServerString); break;
				case LogLevel.Warning: Log.LogWarning("LogToServer: {0}", logToServerString); break;
				case LogLevel.Error: Log.LogError("LogToServer: {0}", logToServerString); break;
			}

            // Sending does not depend on the level, so when not standalone even LogLevel.Off
            // reaches the server.
            if (!GlobalSingleton<ClientController>.Instance.IsStandAlone)
            {
                GlobalSingleton<ClientController>.Instance.Send(new LogMessage(logToServerString));
            }
		}

        /// <summary>
        /// Sends the credentials with a response token and waits until either the handler has run
        /// or cancel fires. The callback then gets the error text, or null on success or
        /// cancellation.
        /// </summary>
        public void LinkRegisterRhinoAccount(string email, string password, CancellationToken cancel, Action<string> callback)
        {
            YieldInstructionBasic responseHandledYieldInstruction = new YieldInstructionBasic(true);
            string errorMessage = null;

            ulong token = this.RegisterMessageHandler(this
                , (untypedResponse, callbackContext) =>
                {
                    // After cancellation a late response changes nothing. On SuccessMessage, Rhino
                    // is added to LinkedOAuthProviders, and the set is created if missing.
                    if (!cancel.IsCancellationRequested)
                    {
                        if (untypedResponse is SuccessMessage)
                        {
                            XHashSet.GetOrCreate(ref this.PlayerData.LinkedOAuthProviders).Add(OAuthProvider.Rhino);
                        }
                        else if (untypedResponse is ErrorMessage error)
                        {
                            errorMessage = error.Error;
                        }
                    }

                    // Cleared for every response, including unexpected types, so any reply ends
                    // the wait.
                    responseHandledYieldInstruction.keepWaiting = false;
                });
            this.Send(
                new LinkRegisterRhinoAccount_ClFe(
                    token,
                    email,
                    password
                ));

            WaitAndCall(
                new AnyYieldInstruction(
                    responseHandledYieldInstruction,
                    YieldInstructionAdapter.Create(cancel)),
                () =>
                {
                    callback?.Invoke(errorMessage);
                });
        }

        /// <summary>
        /// Refreshes state derived from player data: ranking, the activity coroutine and missions.
        /// It also drops StandAloneRewardsController. Then it republishes the whole
        /// PlayerDataMessage and each currency and bonus value so listeners hold current values.
        /// </summary>
        void onPlayerDataReset()
        {
            PlayerData.OnUpdateRanking();

            StartUpdateActivityCoroutine();

            StandAloneRewardsController = null;

            MissionController.OnLoad(playerData);

            // Dispatch messages for data changes.
            MessageHandler.Activate(new PlayerDataMessage(0, playerData));
            PropertyChangeHandler.Activate(Property.Gold, playerData.Gold);
            refreshDailyRewards();
            PropertyChangeHandler.Activate(Property.PveBonusEarnedToday, playerData.PveBonusEarnedToday);
            PropertyChangeHandler.Activate(Property.PvpBonusEarnedToday, playerData.PvpBonusEarnedToday);
            PropertyChangeHandler.Activate(Property.PersistentBonusEarnedToday, playerData.PersistentBonusEarnedToday);
            PropertyChangeHandler.Activate(Property.PersistentBonus, playerData.PersistentBonus);
            PropertyChangeHandler.Activate(Property.DailyWins, playerData.DailyWins);
            PropertyChangeHandler.Activate(Property.Essence, playerData.Essence);
            // Mythril is published from playerData.Premium.
            PropertyChangeHandler.Activate(Property.Mythril, playerData.Premium);
            PropertyChangeHandler.Activate(Property.Experience, playerData.Experience);
            PropertyChangeHandler.Activate(Property.Maat, playerData.Maat);
            PropertyChangeHandler.Activate(Property.Emblems, playerData.Emblems);
        }

        /// <summary>
        /// Returns true only in standalone mode. Otherwise it clears LocalPlayerSave and returns
        /// false, so every online call through here also discards the local save.
        /// </summary>
        private bool loadLocal()
        {
            if (!IsStandAlone)
            {
                ClearLocalPlayerSave();
                return false;
            }

            return true;
        }

        public void ClearLocalPlayerSave()
        {
            LocalPlayerSave = null;
        }

		public void ClearPlayerData()
		{
			playerData.Clear();
		}

		/// <summary>
		/// Nothing happens in standalone mode. Online, the request is sent only when logged in, and
		/// only when no player data is held yet or force is set.
		/// </summary>
		public void RetrievePlayerData(bool force = false)
		{
			if (!loadLocal())
			{
				if (Log.Verify(IsLoggedIn))
				{
					if (force || !this.HasPlayerData)
					{
						Send(new GetPlayerDataMessage(0));
					}
				}
			}
		}

		/// <summary>
		/// Returns early when the difficulty is unchanged. Standalone writes both playerData and
		/// the local save, then saves. Online sets playerData if present and sends
		/// SetDifficultyMessage even when playerData is null.
		/// </summary>
		public void SetDifficulty(GameDifficulty difficulty)
		{
			if (this.Difficulty == difficulty)
			{
				return;
			}

			if (loadLocal())
			{
				playerData.Difficulty = LocalPlayerSave.Difficulty = difficulty;
				SaveLocal();
			}
			else
			{
				if (Log.Verify(playerData != null))
				{
					playerData.Difficulty = difficulty;
				}
				Send(new SetDifficultyMessage(difficulty));
			}
		}

        /// <summary>
        /// These flag properties test bits in playerData.Flags and are false without player data.
        /// </summary>
        public bool IsDeveloper { get { return playerData != null && (playerData.Flags & PlayerDataStatusFlags.Developer) != 0; } }

        public bool IsPartner { get { return playerData != null && (playerData.Flags & PlayerDataStatusFlags.Partner) != 0; } }

        /// <summary>
        /// Also requires GameSettings.QModeEnabled, so a server flag alone is not enough.
        /// </summary>
        public bool QModeAvailable { get { return playerData != null && (playerData.Flags & PlayerDataStatusFlags.QModeAvailable) != 0 && this.GameSettings.QModeEnabled; } }

        /// <summary>
        /// The setter does not change the flag locally. When q mode is available and the client is
        /// online, it sends the option to the server; the flag changes only when a "qmode"
        /// SetOptionMessage is handled. In standalone mode the setter does nothing.
        /// </summary>
        public bool QModeEnabled
        {
            get { return this.QModeAvailable && playerData.GetFlag(PlayerDataStatusFlags.QMode); }
            set
            {
                if (this.QModeAvailable && !this.IsStandAlone)
                {
                    this.Send(new SetOptionMessage("qmode", value ? 1 : 0));
                }
            }
        }

        public event EventHandler OnQModeEnableChanged;

        public bool UsedNameChange
        {
            get { return playerData != null && (playerData.Flags & PlayerDataStatusFlags.UsedNameChange) != 0; }
            // Sets or clears the bit; ignored when there is no player data.
            set
            {
                if (playerData != null)
                {
                    if (value)
                    {
                        playerData.Flags |= PlayerDataStatusFlags.UsedNameChange;
                    }
                    else
                    {
                        playerData.Flags &= ~PlayerDataStatusFlags.UsedNameChange;
                    }
                }
            }
        }

        /// <summary>
        /// Applies one named option and saves locally. A null message, an empty name or a bad
        /// cardback returns false. An unknown option is logged but still returns true.
        /// </summary>
        private bool handleSetOptionMessage(SetOptionMessage message)
        {
            if (!Log.Verify(message != null && !string.IsNullOrEmpty(message.Option)))
            {
                return false;
            }

            switch (message.Option)
            {
                case "qmode":
                    // The event fires only when the effective value changes. That value also
                    // depends on QModeAvailable, so a flag change while unavailable raises
                    // nothing.
                    var previouslyQModeEnabled = this.QModeEnabled;
                    playerData.SetFlag(PlayerDataStatusFlags.QMode, message.Value != 0);
                    this.SaveLocal();
                    if (this.QModeEnabled != previouslyQModeEnabled)
                    {
                        this.OnQModeEnableChanged?.Invoke(this, EventArgs.Empty);
                    }
                    break;
                case "favcard":
                    // Value is reinterpreted as a GUID. The favourite changes only if CardDatabase
                    // knows the card.
                    GUID favoriteCardId = new GUID((ulong)message.Value);
                    if (Log.Verify(CardDatabase.Instance.GetCardData(favoriteCardId) != null))
                    {
                        this.FavoriteCard = favoriteCardId;
                        this.SaveLocal();
                    }
                    break;

                case "favcardbackmaterial":
                    GUID cardback = new GUID((ulong)message.Value);
                    // GUID.Invalid skips the lookup and is stored as the favourite background. Any
                    // other id must be a known cardback of Background type.
                    if (cardback != GUID.Invalid)
                    {
                        if (!Log.Verify(WorldDatabase.Instance.TryGetCardback(cardback, out CardbackData cd), 
                            string.Format("handleSetOptionMessage() favcardbackmaterial - invalid cardback {0}.", cardback)))
                        {
                            return false;
                        }

                        if (!Log.Verify(cd.Type == CardbackType.Background,
                            string.Format("handleSetOptionMessage() favcardbackmaterial - invalid cardback type {0}.", cardback)))
                        {
                            return false;
                        }
                    }

                    if (Log.Verify(this.PlayerData != null))
                    {
                        this.setFavoriteCardback(cardback);
                        this.SaveLocal();
                    }
                    break;

                case "favcardbacktrim":
                    GUID cardbackTrim = new GUID((ulong)message.Value);
                    // As for the background, GUID.Invalid is accepted without lookup, and other
                    // ids must be known cardbacks of Trim type.
                    if (cardbackTrim != GUID.Invalid)
                    {
                        if (!Log.Verify(WorldDatabase.Instance.TryGetCardback(cardbackTrim, out CardbackData ct),
                            string.Format("handleSetOptionMessage() favcardbacktrim - invalid cardback {0}.", cardbackTrim)))
                        {
                            return false;
                        }

                        if (!Log.Verify(ct.Type == CardbackType.Trim,
                            string.Format("handleSetOptionMessage() favcardbacktrim - invalid cardback type {0}.", cardbackTrim)))
                        {
                            return false;
                        }
                    }

                    if (Log.Verify(this.PlayerData != null))
                    {
                        this.setFavoriteCardtrim(cardbackTrim);
                        this.SaveLocal();
                    }
                    break;

                default:
                    Log.LogError("handleSetOptionMessage() - unhandled option");
                    break;
            }

            return true;
        }

        /// <summary>
        /// Decks whose background equals the old favourite move to the new one and keep their trim.
        /// Example: favourite A changes to B; decks on A switch to B, and a deck on C stays on C.
        /// Nothing happens when the value is unchanged.
        /// </summary>
        private void setFavoriteCardback(GUID cardback)
        {
            var original = this.PlayerData.FavoriteCardback.CardbackBackground;
            if (original != cardback)
            {
                this.doForAllDecksInDeckList(deck =>
                {
                    if (deck.Cardback.CardbackBackground == original)
                    {
                        deck.Cardback = new DeckCardback(cardback, deck.Cardback.CardbackTrim);
                    }
                });

                this.PlayerData.FavoriteCardback = new DeckCardback(cardback, this.PlayerData.FavoriteCardback.CardbackTrim);
            }
        }

        /// <summary>
        /// Mirror of setFavoriteCardback for trims: decks using the old favourite trim take the new
        /// trim and keep their background.
        /// </summary>
        private void setFavoriteCardtrim(GUID cardtrim)
        {
            var original = this.PlayerData.FavoriteCardback.CardbackTrim;
            if (original != cardtrim)
            {
                this.doForAllDecksInDeckList(deck =>
                {
                    if (deck.Cardback.CardbackTrim == original)
                    {
                        deck.Cardback = new DeckCardback(deck.Cardback.CardbackBackground, cardtrim);
                    }
                });

                this.PlayerData.FavoriteCardback = new DeckCardback(this.PlayerData.FavoriteCardback.CardbackBackground, cardtrim);
            }
        }

        /// <summary>
        /// Runs the action for each non-null deck, and only when a decklist is loaded.
        /// </summary>
        private void doForAllDecksInDeckList(Action<Deck> action)
        {
            if (this.HasDecklist)
            {
                var decks = this.PlayerData.DeckList.Decks;
                foreach (var d in decks)
                {
                    if (d != null)
                    {
                        action.Invoke(d);
                    }
                }
            }
        }

        /// <summary>
        /// Same split as SetDifficulty, but without an early return for an unchanged value.
        /// </summary>
        public void SetPlayerSurvey(PlayerSurvey playerSurvey)
        {
            if (loadLocal())
            {
                playerData.PlayerSurvey = LocalPlayerSave.PlayerSurvey = playerSurvey;
                SaveLocal();
            }
            else
            {
                if (Log.Verify(playerData != null))
                {
                    playerData.PlayerSurvey = playerSurvey;
                }
                Send(new PlayerSurveyMessage(playerSurvey));
            }
        }

        /// <summary>
        /// Sends the stage's enum name and the response key; nothing is sent in standalone mode.
        /// </summary>
        public void SendIntroSurveyResponse(WelcomeStage welcomeStage, string responseKey)
        {
            if (!IsStandAlone)
            {
                Send(new PlayerSurveyIncrementalMessage(welcomeStage.ToString(), responseKey));
            }
        }

        public void LogStorySequence(GUID missionGuid,
                                     StoryTriggerEvent storyTriggerEvent,
                                     float sequenceTime,
                                     float sequenceLength,
                                     StorySequenceAction storySequenceAction)
        {
            // Sent only online and only during a valid live game, so replays are not reported.
            if (!IsStandAlone && GameController.IsGameValid && GameController.Instance.IsLive)
            {
                Send(new StorySequenceActionMessage(missionGuid, storyTriggerEvent,
                                                    sequenceTime, sequenceLength, storySequenceAction));
            }
        }

        /// <summary>
        /// Returns false for an invalid or unknown portrait, or when IsMob is set. Standalone
        /// stores the portrait, saves, and calls back with a SetPlayerProfileDataMessage built
        /// locally with token 0. Online, playerData is not changed here and the server reply is
        /// passed to the callback unchanged.
        /// </summary>
        public bool ChangePlayerProfile(GUID portrait, Action<NetMessage> callback = null)
        {
            if (!Log.Verify(portrait != GUID.Invalid && WorldDatabase.Instance.GetPlayerPortrait(portrait) != null))
                return false;
            if (!Log.Verify(!IsMob))
                return false;

            if (loadLocal())
            {
                playerData.Portrait = LocalPlayerSave.portrait = portrait;
                SaveLocal();
                callback?.Invoke(new SetPlayerProfileDataMessage(0, portrait));
                return true;
            }

            ulong token = RegisterMessageHandler(
                this,
                (NetMessage response, ResponseTable.CallbackContext callbackContext) =>
                {
                    callback?.Invoke(response);
                });
            Send(new SetPlayerProfileDataMessage(token, portrait));

            return true;
        }

		/// <summary>
		/// Standalone renames at once and calls back with SuccessMessage(0). Online, the name and
		/// UsedNameChange are applied only after a SuccessMessage reply, followed by
		/// onPlayerDataReset. Every reply is forwarded to the callback. Both paths return true.
		/// </summary>
		public bool ChangePlayerName(string name, Action<NetMessage> callback)
		{
            if (loadLocal())
			{
                LocalPlayerSave.name = name;
                setPlayerName(name);
                SaveLocal();
                onPlayerDataReset();
                callback?.Invoke(new SuccessMessage(0));
                return true;
			}

			ulong token = RegisterMessageHandler(
				this,
				(NetMessage response, ResponseTable.CallbackContext callbackContext) =>
				{
					if (response is SuccessMessage)
                    {
                        this.PlayerData.Name = name;
                        this.UsedNameChange = true;
                        onPlayerDataReset();
                    }

                    callback?.Invoke(response);
				});
			Send(new ChangePlayerNameMessage(token, name));

            return true;
		}

		/// <summary>
		/// The callback gets the collection from memory, after the GetCollectionMessage reply, or
		/// null when not logged in. The reply handler ignores the message and reads
		/// this.Collection.
		/// </summary>
		public void RetrieveCollection(Action<CardCollection> onRetrieveCollection = null)
		{
			if (loadLocal())
            {
                onRetrieveCollection?.Invoke(playerData.Collection);
				return;
			}

			if (Log.Verify(IsLoggedIn))
			{
				if (!this.HasCollection)
				{
					ulong token = RegisterMessageHandler(
						this,
						(NetMessage untypedResponse, ResponseTable.CallbackContext callbackContext) =>
						{
                            onRetrieveCollection?.Invoke(this.Collection);
						});
					Send(new GetCollectionMessage(token));
				}
				else
				{
                    onRetrieveCollection?.Invoke(this.Collection);
				}
			}
			else
			{
                onRetrieveCollection?.Invoke(null);
			}
		}

		/// <summary>
		/// Returns false without running the action when not logged in or when the action is null.
		/// Otherwise it runs the action at once if the decklist is held, or after the
		/// GetDeckListMessage reply.
		/// </summary>
		private bool getDeckListAndDo(Action action)
		{
			if (!Log.Verify(IsLoggedIn && action != null))
            {
                return false;
            }

			if (this.HasDecklist)
			{
                action.Invoke();
            }
			else
			{
				ulong token = this.RegisterMessageHandler(
					this,
					(NetMessage response, ResponseTable.CallbackContext callbackContext) =>
					{
                        action.Invoke();
					});
				this.Send(new GetDeckListMessage(token));
			}

            return true;
        }

        /// <summary>
        /// The callback gets null only when getDeckListAndDo refuses. The deferred path reads
        /// playerData.DeckList after the reply.
        /// </summary>
        public void RetrieveDecklist(Action<DeckList> onRetrieveDecklist = null)
        {
            if (loadLocal())
            {
                onRetrieveDecklist?.Invoke(playerData.DeckList);
                return;
            }
            
            if (getDeckListAndDo(() =>
            {
                onRetrieveDecklist?.Invoke(playerData.DeckList);
            }))
            {
                return;
            }

            onRetrieveDecklist?.Invoke(null);
        }

		/// <summary>
		/// Returns after logging when the deck list is missing. Validates every deck except
		/// featured ones against the account, the player data and the game settings.
		/// </summary>
		private void validateDecks()
		{
			if (!Log.Verify(this.playerData.DeckList != null && this.playerData.DeckList.Decks != null))
            {
                return;
            }

			foreach (var deck in this.playerData.DeckList.Decks)
			{
				if (deck.IsFeatured)
					continue;

				deck.Validate(Log.LogInstance, this.AccountId, IPlayerData, null, null, true, isMob: this.IsMob, gameSettings: this.GameSettings);
			}
		}

        /// <summary>
        /// Reports true right away when the deck is held. When it is not, it requests that deck
        /// and, after any reply, reports whether HasDeck now finds it. When logged out it reports
        /// false.
        /// </summary>
        private void retrieveDeckHasDecklist(DBID deckId, Action<bool> onRetrieveDeck = null)
        {
            if (this.HasDeck(deckId))
            {
                onRetrieveDeck?.Invoke(true);
            }
            else if (Log.Verify(IsLoggedIn))
            {
                ulong token = this.RegisterMessageHandler(
                    this,
                    (NetMessage untypedMsg, ResponseTable.CallbackContext issuetime) =>
                    {
                        onRetrieveDeck?.Invoke(this.HasDeck(deckId));
                    });
                this.Send(new GetDeckMessage(token, deckId));
            }
            else
            {
                onRetrieveDeck?.Invoke(false);
            }
        }

		/// <summary>
		/// An invalid id reports false. Standalone answers from the decks in memory. Online, it
		/// first makes sure a decklist exists, then checks or fetches the single deck. The callback
		/// gets false when the decklist cannot be obtained.
		/// </summary>
		public void RetrieveDeck(DBID deckId, Action<bool> onRetrieveDeck = null)
		{
			if (!Log.Verify(deckId != DBID.Invalid))
			{
                onRetrieveDeck?.Invoke(false);
                return;
			}
			
			if (loadLocal())
            {
                onRetrieveDeck?.Invoke(this.HasDeck(deckId));
				return;
			}

            if (!getDeckListAndDo(() => {
                if (Log.Verify(HasDecklist))
                {
                    retrieveDeckHasDecklist( deckId, onRetrieveDeck );
                }
                else
				{
                    onRetrieveDeck?.Invoke(false);
				}
			}))
			{
                onRetrieveDeck?.Invoke(false);
			}
		}
	}
}
