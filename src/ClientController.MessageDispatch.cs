/*
 * Routes each message the server sends while the client is logged in to a handler for its type,
 * and keeps the client's copy of settings, currencies, collection and daily missions in line with
 * it. handleMessageLoggedIn switches on EMessage and uses handleTypedMessage to cast the
 * NetMessage to the expected subtype before calling the matching handler. Every non-null message
 * then goes on to handleMessage. OnGameSettingsChanged rebuilds the set of disabled match types
 * and reloads string tables after settings change. checkDisconnectWhileLoggedIn chooses between
 * reconnecting and rebooting the connection, based on how recently a ping response arrived.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public partial class ClientController : GlobalSingleton<ClientController>
	{
		#region Private Methods

		/// <summary>
		/// Handler return values are discarded here, so a false from any handler changes nothing
		/// about the flow; routing is fixed by EMessage alone.
		/// </summary>
		private void handleMessageLoggedIn(NetMessage message)
		{
			// A null message returns before the switch, so it also never reaches handleMessage at
			// the end.
			if (message == null)
			{
				return;
			}

			switch (message.EMessage)
			{
				case EMessage.GetPlayerData:
					handleTypedMessage<PlayerDataMessage>(message, handlePlayerDataMessage);
					break;


				case EMessage.GetMatchHistory:
					handleTypedMessage<GetMatchHistoryMessage_FeCl> (message, handleGetMatchHistory);
					break;

				case EMessage.GetCollection:
					handleTypedMessage<CollectionDataMessage>(message, handleCollectionDataMessage);
					break;

				case EMessage.GetDeckList:
					handleTypedMessage<DeckListDataMessage>(message, handleDeckListDataMessage);
					break;

				case EMessage.GetDeck:
					handleTypedMessage<DeckDataMessage>(message, handleDeckDataMessage);
					break;

				case EMessage.GetAllDecks:
					handleTypedMessage<AllDecksDataMessage>(message, handleGetAllDecksMessage);
					break;

				case EMessage.SetEquippedDeck:
					handleTypedMessage<SetEquippedDeckMessage>(message, handleSetEquippedDeckMessage);
					break;
				
				case EMessage.GetInventory:
					handleTypedMessage<InventoryGetResponse_FeCl>(message, handleGetInventoryMessage);
					break;

				case EMessage.StartSinglePlayerGame:
					handleTypedMessage<StartSinglePlayerGameMessage_FeCl>(message, handleStartSinglePlayerGameMessage);
					break;

				case EMessage.ResumeGame:
					handleTypedMessage<ResumeGameMessage_FeCl>(message, handleResumeGameMessage);
					break;

				case EMessage.EnterMatchmakingQueue:
					handleTypedMessage<EnterMatchmakingQueue_FeCl>(message, handleEnterMatchmakingQueueMessage);
					break;

				case EMessage.MatchmakingQueueUpdate:
					handleTypedMessage<MatchmakingQueueUpdate_FeCl>(message, handleMatchmakingQueueUpdateMessage);
					break;

				case EMessage.MatchOnDeck:
					handleTypedMessage<MatchOnDeck_FeCl>(message, handleMatchOnDeckMessage);
					break;

				case EMessage.MatchOnDeckUpdate:
					handleTypedMessage<MatchOnDeckUpdate_FeCl>(message, handleMatchOnDeckUpdateMessage);
					break;

				case EMessage.StartMultiPlayerGame:
					handleTypedMessage<StartMultiplayerGame_FeCl>(message, handleStartMultiplayerGameMessage);
					break;

				case EMessage.MatchQueueActivityUpdate:
					handleTypedMessage<MatchQueueActivityUpdate_FeCl>(message, handleMatchQueueActivityUpdateMessage);
					break;

				case EMessage.Disconnect:
					handleTypedMessage<DisconnectMessage_FeCl>(message, handleDisconnectMessage);
					break;

				case EMessage.ReconnectOther:
					handleTypedMessage<ReconnectOtherMessage_FeCl>(message, handleReconnectOtherMessage);
					break;

				case EMessage.GameAction:
					handleTypedMessage<GameActionMessage_FeCl> (message, handleGameActionMessage);
					break;

				case EMessage.GameError:
					handleTypedMessage<GameErrorMessage_FeCl> (message, handleGameErrorMessage);
					break;

				case EMessage.GameEvent:
					handleTypedMessage<GameEventMessage> (message, handleGameEventMessage);
					break;

				case EMessage.GameResult:
					handleTypedMessage<GameResultMessage_FeCl> (message, handleGameResultMessage);
					break;

				case EMessage.GameEndTurnPlayerUpdate:
					handleTypedMessage<GameEndTurnPlayerUpdate_FeCl> (message, handleGameEndTurnPlayerUpdate);
					break;

				// Both crucible message types are only appended to crucibleNetMessages here; this
				// method neither reads nor clears that list.
				case EMessage.CrucibleEventRewardGold:
				case EMessage.CrucibleNodeComplete:
					crucibleNetMessages.Add(message);
					break;

				case EMessage.UnmakeCard:
					handleTypedMessage<UnmakeCard_FeCl>(message, handleUnmakeCardMessage);
					break;

				case EMessage.MakeCard:
					handleTypedMessage<MakeCard_FeCl> (message, handleMakeCardMessage);
					break;

				case EMessage.PropertyChange:
					handleTypedMessage<PropertyChange_FeCl> (message, handlePropertyChangeMessage);
					break;

				case EMessage.DailyMissionProgressUpdate:
					handleTypedMessage<DailyMissionProgressUpdate_FeCl>(message, handleDailyMissionProgressUpdate);
					break;

				case EMessage.DailyMissionsAdded:
					handleTypedMessage<DailyMissionsAdded_FeCl>(message, handleDailyMissionsAdded);
					break;

				case EMessage.DailyMissionsRemoved:
					handleTypedMessage<DailyMissionsRemoved_FeCl>(message, handleDailyMissionsRemoved);
					break;

				case EMessage.DailyMissionReset:
					handleTypedMessage<DailyMissionsReset_FeCl>(message, handleDailyMissionsReset);
					break;

				case EMessage.AchievementProgressUpdate:
					handleTypedMessage<AchievementProgressUpdate_FeCl>(message, handleAchievementProgressUpdate);
					break;

				case EMessage.GauntletGetState:
					handleTypedMessage<GetGauntletState_FeCl>(message, handleGetGauntletState);
					break;

				case EMessage.GauntletAction:
					handleTypedMessage<GauntletAction_FeCl>(message, handleGauntletAction);
					break;

				case EMessage.ArenaGetState:
					handleTypedMessage<GetArenaState_FeCl>(message, handleGetArenaState);
					break;

				case EMessage.ArenaAction:
					handleTypedMessage<ArenaAction_FeCl>(message, handleArenaAction);
					break;

				case EMessage.SetPlayerProfileData:
					handleTypedMessage<SetPlayerProfileDataMessage>(message, handleSetPlayerProfileData);
					break;

				case EMessage.SetPlayerFlag:
					handleTypedMessage<SetPlayerFlagMessage>(message, handleSetPlayerFlag);
					break;

				case EMessage.GuestAccountRegisterPending:
					handleTypedMessage<GuestAccountRegisterPendingMessage>(message, handleGuestAccountRegisterPending);
					break;

				case EMessage.GuestAccountRegistered:
					handleTypedMessage<GuestAccountRegisteredMessage>(message, handleGuestAccountRegistered);
					break;

				case EMessage.ExitGame:
					handleTypedMessage<ExitGameMessage_FeCl>(message, handleExitGameMessage);
					break;

				case EMessage.ResetSaveState:
					handleTypedMessage<ResetSaveStateMessage>(message, handleResetSaveStateMessage);
					break;

				case EMessage.LinkOAuthProviderBrowserLinked:
					handleTypedMessage<LinkOAuthProviderBrowserLinked_FeCl>(message, handleLinkOAuthProviderBrowserLinked);
					break;

				case EMessage.UnlinkOAuthProvider:
					handleTypedMessage<UnlinkOAuthProvider_FeCl>(message, handleOAuthProviderUnlinked);
					break;

				case EMessage.PaymentConfig:
					// The lambda adapts the static PaymentHandler call to the Func<T, bool> shape
					// that handleTypedMessage expects.
					handleTypedMessage<PaymentConfig_FeCl>(message, m => PaymentHandler.HandlePaymentConfigMessage(m));
					break;

				case EMessage.EndBroadcast:
					handleTypedMessage<EndBroadCast_FeCl>(message, handleEndBroadcastMessage);
					break;

				case EMessage.SocialAdd:
					handleTypedMessage<ClientSocial_FeCl>(message, handleClientSocialMessage);
					break;

				case EMessage.SocialAction:
					// ClientSocialManager.Instance is read each time one of these messages
					// arrives, so the handler is bound to whatever instance exists at dispatch
					// time.
					handleTypedMessage<SocialAction_FeCl>(message, ClientSocialManager.Instance.HandleSocialActionMessage);
					break;

				case EMessage.SocialNotify:
					handleTypedMessage<SocialNotify_FeCl>(message, ClientSocialManager.Instance.HandleSocialNotifyMessage);
					break;

				case EMessage.TourneyNotify:
					handleTypedMessage<TourneyNotify_FeCl>(message, ClientSocialManager.Instance.HandleTourneyNotifyMessage);
					break;

				case EMessage.QueueChallengeGame:
					handleTypedMessage<QueueChallengeGame_FeCl>(message, handleQueueChallengeGame);
					break;

				case EMessage.SocialChallengeUpdate:
					handleTypedMessage<SocialChallengeStateUpdate_FeCl>(message, handleSocialChallengeStateUpdate);
					break;

				case EMessage.ClearDeckRecord:
					handleTypedMessage<ClearDeckRecordMessage>(message, handleClearDeckRecordMessage);
					break;

				case EMessage.LoginNotification:
					handleTypedMessage<LoginNotificationMessage_FeCl>(message, handleLoginNotification);
					break;

				case EMessage.SetOption:
					handleTypedMessage<SetOptionMessage>(message, handleSetOptionMessage);
					break;

				case EMessage.DailyMissionClaim:
					handleTypedMessage<DailyMissionClaimResponse_FeCl>(message, handleDailyMissionClaimMessage);
					break;

				case EMessage.DailyMissionReroll:
					handleTypedMessage<DailyMissionRerollResponse_FeCl>(message, handleDailyMissionRerollResponseMessage);
					break;

				case EMessage.NotificationBroadcast:
					handleTypedMessage<NotificationBroadcastMessage>(message, handleNotificationBroadcastMessage);
					break;

				case EMessage.JoinRanked:
					handleTypedMessage<JoinLeague_FeCl>(message, handleJoinLeagueMessage);
					break;

				// The payload of these two ranked messages is not read here; their arrival only
				// triggers a ranked panel refresh.
				case EMessage.GetRanked:
				case EMessage.GetRankedSeason:
					tryUpdateRankedPanel();
					break;

				// These types get no type-specific handling and skip defaultMessageHandler, but
				// like every other non-null message they still reach handleMessage below.
				case EMessage.Error:
				case EMessage.LinkOAuthProviderBrowser:
				case EMessage.GetPlayerProfile:
				case EMessage.GetTwitchToken:
				case EMessage.SaveDeck:
				case EMessage.AutoUnmake:
				case EMessage.BuyStoreItem:
				case EMessage.RedeemCode:
				case EMessage.OpenPack:
				case EMessage.OpenWeeklyChest:
				case EMessage.Replay:
				case EMessage.BuyStoreItemWithXsolla:
				case EMessage.BuyStoreItemWithSteam:
				case EMessage.SteamFinalizePurchase:
				case EMessage.FulfillExternalTxn:
				case EMessage.DraftPick:
				case EMessage.TourneySetup:
				case EMessage.LevelUpRewardClaim:
				case EMessage.MaatRewardClaim:
				case EMessage.SocialFindPlayer:
					break;

				default:
					// Only types not named in any case above reach defaultMessageHandler.
					defaultMessageHandler(message);
					break;
			}

			// Runs after the switch for every non-null message, including buffered crucible
			// messages and those sent to defaultMessageHandler.
			handleMessage(message);
		}

		/// <summary>
		/// Acts only when the connection is closed and the state is not already ConnectFailed.
		/// Setting ConnectFailed below makes later calls do nothing until the state changes.
		/// </summary>
		private void checkDisconnectWhileLoggedIn()
		{
			if (clientConnection.IsClosed && ConnectionState != ConnectionState.ConnectFailed)
			{
				// The time since the last ping response is clamped at zero so that a backward
				// clock step cannot go negative. For example, a last response at 10,000 ms with
				// now at 12,500 ms gives 2,500. That triggers a reconnect if it is below
				// ReconnectExpiry, otherwise a reboot.
				if (Math.Max(0, XTime.Milliseconds - ping.LastReceivedPingResponse) < ReconnectExpiry)
				{
					XDebug.Log("Detected disconnection while logged in");
					// The state is set before OnDisconnect and the reconnect, so a re-entrant or
					// repeated check cannot start a second reconnect.
					ConnectionState = ConnectionState.ConnectFailed;
					if (OnDisconnect != null)
					{
						OnDisconnect();
					}
					// The closed connection is replaced with a new one before ConnectAndLogin, so
					// the login runs on a fresh connection object.
					clientConnection = new ClientServerConnection(Json.OptionFlags.DoNotMask | Json.OptionFlags.Transmit);
					ConnectAndLogin(LoginParameters.LoginReconnect());
				}
				else
				{
					rebootConnection("Abandon reconnect attempt due to receive ping timeout.");
				}
			}
		}

		/// <summary>
		/// Casting with 'as' yields null on a type mismatch. In that case the handler is not called
		/// and false is returned; otherwise the handler's own result is returned.
		/// </summary>
		private bool handleTypedMessage<T>(NetMessage message, Func<T, bool> handler) where T : NetMessage
		{
			bool result = false;
			T msg = message as T;
			if (XDebug.Verify(msg != null))
			{
				result = handler(msg);
			}
			return result;
		}

		/// <summary>
		/// Replaces the whole settings object. A message without settings leaves the previous
		/// settings in place and still returns true.
		/// </summary>
		private bool handleGameSettingsMessage(GameSettingsMessage message)
		{
			if (XDebug.Verify(message.GameSettings != null))
			{
				GameSettingsHandleInternal.GameSettings = message.GameSettings;
			}
			return true;
		}

		/// <summary>
		/// Applies an incremental change set, unlike handleGameSettingsMessage, which replaces
		/// everything.
		/// </summary>
		private bool handleGameSettingsChangedMessage(GameSettingsChangedMessage message)
		{
			if (XDebug.Verify(message.SettingChanged != null))
			{
				GameSettingsHandleInternal.ApplyChanges(message.SettingChanged);
			}
			return true;
		}

		/// <summary>
		/// First points the crash reporter at the current host and environment, then walks the
		/// change list. Language tables needing a download are gathered in a dictionary keyed by
		/// language, so several changes to the same language lead to one load.
		/// </summary>
		private void OnGameSettingsChanged(object sender, SettingsChangedArgs args)
		{
			GlobalSingleton<ClientCrashReporter>.Instance.SetErrorReportHost(GameSettings.CrashReportHost);
			GlobalSingleton<ClientCrashReporter>.Instance.SetEnvironment(GameSettings.Environment);
			GameSettings gameSettings = GameSettings;
			Dictionary<string, DirtyLanguageTableRecord> dirtyLanguageTables = null;
			foreach (SettingChanged change in args.Changes)
			{
				// A Reset with an empty Path stands for a wholesale replacement and is treated as
				// a change to every path tested below.
				bool wholesale = change.ChangeType == SettingChangedType.Reset && change.Path == string.Empty;
				if (wholesale || change.Path.StartsWith("DisabledGameModes"))
				{
					// The set is rebuilt only when the raw string differs from the cached copy in
					// disabledMatchTypeStr.
					if (disabledMatchTypeStr != GameSettings.DisabledGameModes)
					{
						disabledMatchTypeStr = GameSettings.DisabledGameModes;
						DisabledMatchTypes = new HashSet<MatchType>();
						if (!string.IsNullOrEmpty(disabledMatchTypeStr))
						{
							// Split() with no arguments splits on whitespace, so "Ranked Casual"
							// yields two entries. A token that fails to parse as a MatchType is
							// logged and skipped.
							foreach (string matchTypeStr in disabledMatchTypeStr.Split())
							{
								if (EnumUtil.TryParse(matchTypeStr.Trim(), out MatchType matchType))
								{
									DisabledMatchTypes.Add(matchType);
								}
								else
								{
									XDebug.LogWarning("Failed to parse disabled match type: " + matchTypeStr);
								}
							}
						}
						// An empty set is stored as null, so readers of DisabledMatchTypes see
						// null when nothing is disabled.
						if (DisabledMatchTypes.Count == 0)
						{
							DisabledMatchTypes = null;
						}
					}
				}
				// Turning remote data on marks English_US for download from the current hashes.
				// Turning it off reloads local string tables at once.
				bool localizationChanged = wholesale || change.Path == nameof(GameSettings.RemoteGameDataEnabled);
				if (localizationChanged)
				{
					if (gameSettings.RemoteGameDataEnabled)
					{
						DictionaryExtensions.GetOrCreate(ref dirtyLanguageTables)["English_US"] = new DirtyLanguageTableRecord("English_US", gameSettings.English_US_StringTableHash, gameSettings.English_US_WorldStringsHash, gameSettings.English_US_ServerStringsHash);
					}
					else
					{
						Localization.Instance.LoadStringTables(gameSettings.RemoteGameDataEnabled);
					}
				}
				// A change to any English_US hash also marks English_US dirty. The record is
				// rebuilt from the current settings and overwrites the same key, so repeated marks
				// collapse into one entry.
				localizationChanged = wholesale
					|| change.Path == nameof(GameSettings.English_US_StringTableHash)
					|| change.Path == nameof(GameSettings.English_US_WorldStringsHash)
					|| change.Path == nameof(GameSettings.English_US_ServerStringsHash);
				if (localizationChanged)
				{
					DictionaryExtensions.GetOrCreate(ref dirtyLanguageTables)["English_US"] = new DirtyLanguageTableRecord("English_US", gameSettings.English_US_StringTableHash, gameSettings.English_US_WorldStringsHash, gameSettings.English_US_ServerStringsHash);
				}
			}
			// Downloads happen only if remote data is enabled after all changes are applied; with
			// it off, dirty records are gathered but nothing is loaded.
			if (dirtyLanguageTables != null && gameSettings.RemoteGameDataEnabled)
			{
				foreach (DirtyLanguageTableRecord record in dirtyLanguageTables.Values)
				{
					Localization.Instance.LoadFromHttp(HttpAccessFactory.Get(), gameSettings.GameDataUrlBase, record.Language, record.BaseHash, record.WorldHash, record.ServerHash, true);
				}
			}
			// Runs after every settings change, whatever paths changed.
			refreshDailyRewards();
		}

		/// <summary>
		/// The message's Pl value is saved as the reported player count before the ping itself is
		/// processed. The result of ping.Receive is returned.
		/// </summary>
		private bool handlePingMessage(PingMessage_FeCl message)
		{
			LastReportedPlayerCount = message.Pl;
			return ping.Receive(message);
		}

		private bool handleSeqAckMessage(SeqAckMessage message)
		{
			// Sequence acknowledgements go straight to the reliable message buffer, whose result
			// becomes this handler's result.
			return netMessageReliableBuffer.Receive(message);
		}

		private bool handleForcedLogout(ForcedLogout message)
		{
			// Auto-connect is turned off before disconnecting, so the forced disconnect is not
			// followed by an automatic reconnect driven by that flag.
			AllowAutoConnect = false;
			ForceDisconnect();
			return true;
		}

		/// <summary>
		/// Generic helper that writes the typed value through ref. If the message's value type does
		/// not match T, the target is left unchanged and false is returned, which stops the
		/// caller's notification.
		/// </summary>
		private bool handlePropertyChangeMessage<T>(PropertyChange_FeCl baseMessage, ref T value)
		{
			PropertyChange_FeCl<T> message = baseMessage as PropertyChange_FeCl<T>;
			if (!XDebug.Verify(message != null))
			{
				return false;
			}
			value = message.Value;
			return true;
		}

		/// <summary>
		/// A negative Count is ignored, though the method still returns true. Only a count of zero
		/// or more is cast to uint, which keeps the cast from wrapping. The card is marked not new,
		/// and decks are revalidated because owned counts changed.
		/// </summary>
		private bool handleUnmakeCardMessage(UnmakeCard_FeCl message)
		{
			if (!XDebug.Verify(message != null))
			{
				return false;
			}
			if (message.Count >= 0)
			{
				Collection.SetCardCount(message.CardGuid, (uint)message.Count);
				Collection.SetIsNew(message.CardGuid, false);

				validateDecks();
			}
			return true;
		}

		/// <summary>
		/// Same flow as unmaking, except that a made card is flagged as new.
		/// </summary>
		private bool handleMakeCardMessage(MakeCard_FeCl message)
		{
			if (!XDebug.Verify(message != null))
			{
				return false;
			}
			if (message.Count >= 0)
			{
				Collection.SetCardCount(message.CardGuid, (uint)message.Count);
				Collection.SetIsNew(message.CardGuid, true);

				validateDecks();
			}
			return true;
		}

		/// <summary>
		/// Simple properties are written straight into playerData fields through the generic
		/// helper, and PropertyChangeHandler is notified only when that write succeeded. A null
		/// message skips the switch and returns true.
		/// </summary>
		private bool handlePropertyChangeMessage(PropertyChange_FeCl message)
		{
			if (XDebug.Verify(message != null))
			{
				switch (message.Property)
				{
					case Property.Gold:
						if (handlePropertyChangeMessage(message, ref playerData.Gold))
						{
							PropertyChangeHandler.Activate(message.Property, playerData.Gold);
						}
						break;

					case Property.PveBonusEarnedToday:
						if (handlePropertyChangeMessage(message, ref playerData.PveBonusEarnedToday))
						{
							PropertyChangeHandler.Activate(message.Property, playerData.PveBonusEarnedToday);
						}
						break;

					case Property.PvpBonusEarnedToday:
						if (handlePropertyChangeMessage(message, ref playerData.PvpBonusEarnedToday))
						{
							PropertyChangeHandler.Activate(message.Property, playerData.PvpBonusEarnedToday);
						}
						break;

					case Property.PersistentBonusEarnedToday:
						if (handlePropertyChangeMessage(message, ref playerData.PersistentBonusEarnedToday))
						{
							PropertyChangeHandler.Activate(message.Property, playerData.PersistentBonusEarnedToday);
						}
						break;
					case Property.PersistentBonus:
						if (handlePropertyChangeMessage(message, ref playerData.PersistentBonus))
						{
							PropertyChangeHandler.Activate(message.Property, playerData.PersistentBonus);
						}
						break;

					case Property.DailyWins:
						if (handlePropertyChangeMessage(message, ref playerData.DailyWins))
						{
							PropertyChangeHandler.Activate(message.Property, playerData.DailyWins);
						}
						break;

					case Property.Essence:
						if (handlePropertyChangeMessage(message, ref playerData.Essence))
						{
							PropertyChangeHandler.Activate(message.Property, playerData.Essence);
						}
						break;

					case Property.Mythril:
						// Mythril is stored in the Premium field of playerData.
						if (handlePropertyChangeMessage(message, ref playerData.Premium))
						{
							PropertyChangeHandler.Activate(message.Property, playerData.Premium);
						}
						break;

					// The server sends the new total, and the delta is worked out against local
					// experience. For example, local 900 and server 1,000 give a delta of 100,
					// which AddXpAndCheckPlayerLevel applies and which may raise Level. A delta of
					// zero or less changes nothing and sends no notification.
					case Property.Experience:
						PropertyChange_FeCl<int> xpMessage = message as PropertyChange_FeCl<int>;
						if (!XDebug.Verify(xpMessage != null))
						{
							return false;
						}
						int xp = playerData.Experience;
						int delta = xpMessage.Value - xp;
						if (delta > 0)
						{
							MTSingleton<WorldDatabase>.Instance.AddXpAndCheckPlayerLevel(ref playerData.Level, ref playerData.Experience, ref delta, null, 0);
							PropertyChangeHandler.Activate(message.Property, playerData.Experience);
						}
						break;

					// Unlike experience, any nonzero Maat delta is applied, including a negative
					// one.
					case Property.Maat:
						PropertyChange_FeCl<int> maatMessage = message as PropertyChange_FeCl<int>;
						if (!XDebug.Verify(maatMessage != null))
						{
							return false;
						}
						int maat = playerData.Maat;
						int maatDelta = maatMessage.Value - maat;
						if (maatDelta != 0)
						{
							MTSingleton<WorldDatabase>.Instance.AddAndCheckMaat(ref playerData.Maat, ref maatDelta);
							PropertyChangeHandler.Activate(message.Property, playerData.Maat);
						}
						break;

					case Property.Emblems:
						if (handlePropertyChangeMessage(message, ref playerData.Emblems))
						{
							PropertyChangeHandler.Activate(message.Property, playerData.Emblems);
						}
						break;

					// RP is written only if season data exists and the player has a ranking for
					// that season index. The value goes into the first ranking entry, and
					// OnUpdateRanking runs before listeners are notified.
					case Property.RP:
						PropertyChange_FeCl<int> rpMessage = message as PropertyChange_FeCl<int>;
						if (!XDebug.Verify(rpMessage != null))
						{
							return false;
						}
						SeasonData season = MTSingleton<WorldDatabase>.Instance.GetSeasonData();
						if (season == null)
						{
							return false;
						}

						if (!XDebug.Verify(Ranking.HasRanking(PlayerData.Ranking, season.Index)))
						{
							return false;
						}

						int rp = rpMessage.Value;
						PlayerData.Ranking.Data[0].RP = rp;
						PlayerData.OnUpdateRanking();
						PropertyChangeHandler.Activate(message.Property, rp);
						break;

					// MMR is set directly on the ranking, with no season check.
					case Property.MMR:
						PropertyChange_FeCl<int> mmrMessage = message as PropertyChange_FeCl<int>;
						if (!XDebug.Verify(mmrMessage != null))
						{
							return false;
						}
						int mmr = mmrMessage.Value;
						PlayerData.Ranking.MMR = mmr;
						PropertyChangeHandler.Activate(message.Property, mmr);
						break;

					default:
						// An unknown property is logged and returns false without touching player
						// data.
						XDebug.LogWarning("Unhandled property type: {0}", message.Property);
						return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Returns true when the message is null or no mission collection exists, so only the
		/// collection's own result can make this return false.
		/// </summary>
		private bool handleDailyMissionProgressUpdate(DailyMissionProgressUpdate_FeCl message)
		{
			return !XDebug.Verify(message != null) || !HasDailyMissionCollection || DailyMissionCollection.HandleDailyMissionProgressUpdate(message);
		}

		private bool handleDailyMissionsAdded(DailyMissionsAdded_FeCl message)
		{
			return !XDebug.Verify(message != null) || !HasDailyMissionCollection || DailyMissionCollection.HandleDailyMissionsAdded(message);
		}

		private bool handleDailyMissionsRemoved(DailyMissionsRemoved_FeCl message)
		{
			return !XDebug.Verify(message != null) || !HasDailyMissionCollection || DailyMissionCollection.HandleDailyMissionsRemoved(message);
		}

		/// <summary>
		/// Replaces the mission collection with the one in the message and reinitializes the
		/// missions panel only if it is present in the scene. The method returns true even when
		/// playerData is null.
		/// </summary>
		private bool handleDailyMissionsReset(DailyMissionsReset_FeCl message)
		{
			if (XDebug.Verify(playerData != null))
			{
				setDailyMissionCollection(message.DailyMissionStateCollection);
				if (DailyMissionsPanel.Instance.ExistsInScene())
				{
					DailyMissionsPanel.Instance.Reinitialize();
				}
			}
			return true;
		}

		#endregion
	}
}
