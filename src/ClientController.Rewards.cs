/*
 * Handles the reward side of the client controller: starting gauntlet, arena and crucible runs,
 * settling finished standalone games, applying reward lists to the player's data, and checking for
 * rewards or daily missions still waiting to be collected. Online requests follow one pattern:
 * RegisterMessageHandler returns a request id, the outgoing message carries that id, and the
 * registered lambda runs the caller's callback when the matching response arrives. In standalone
 * mode, crucible and end-of-game work runs against LocalPlayerSave, which is loaded with loadLocal
 * and persisted with SaveLocal. ApplyRewards walks a reward list by index and can insert derived
 * LevelUp, MaatUp or RankUp entries directly after the current one. The fromServer flag separates
 * rewards the server has already applied from rewards computed locally.
 */
using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public partial class ClientController : GlobalSingleton<ClientController> {
        /// <summary>
        /// Sends a gauntlet Start action, passing 0 when gold is true and 1 otherwise. onComplete
        /// gets false at once when not logged in. The response handler does not set
        /// playerData.GauntletState itself. It reports success only if the response is a
        /// GetGauntletState_FeCl and, by then, playerData.GauntletState and its DraftState are both
        /// non-null; in that case it also sets GauntletInProgress.
        /// </summary>
        public void StartGauntlet(bool gold, Action<bool> onComplete) {
            if( !XDebug.Verify( IsLoggedIn ) ) {
                doOnComplete( onComplete, false );
                return;
            }

            // The returned id is placed in the outgoing message so the response can be routed back
            // to this lambda.
            var requestId = RegisterMessageHandler( this, (untypedResponse, callbackContext) => {
                bool success = false;
                if( XDebug.Verify( untypedResponse is GetGauntletState_FeCl ) ) {
                    if( XDebug.Verify( playerData.GauntletState != null && playerData.GauntletState.DraftState != null ) ) {
                        GauntletInProgress = true;
                        success = true;
                    }
                }

                doOnComplete( onComplete, success );
            } );

            Send( new GauntletAction_ClFe( requestId, GauntletState.EAction.Start, gold ? 0 : 1 ) );
        }

        /// <summary>
        /// Same request pattern as StartGauntlet, using the arena messages and passing mode through
        /// unchanged. On success it also resets ArenaEnergy to 0 and stamps ArenaEnergyTimeStamp
        /// with the current UTC time, so energy is counted from the moment the run starts.
        /// </summary>
        public void StartArena( int mode, Action<bool> onComplete ) {
            if( !XDebug.Verify( IsLoggedIn ) ) {
                doOnComplete( onComplete, false );
                return;
            }

            var requestId = RegisterMessageHandler( this, (untypedResponse, callbackContext) => {
                bool success = false;
                if( XDebug.Verify( untypedResponse is GetArenaState_FeCl ) ) {
                    if( XDebug.Verify( playerData.ArenaState != null && playerData.ArenaState.DraftState != null ) ) {
                        ArenaInProgress = true;
                        success = true;
                        // Starting a run empties the arena energy on the client side.
                        playerData.ArenaEnergy = 0;
                        playerData.ArenaEnergyTimeStamp = DateTime.UtcNow;
                    }
                }

                doOnComplete( onComplete, success );
            } );

            Send( new ArenaAction_ClFe( requestId, ArenaState.EAction.Start, mode ) );
        }

        /// <summary>
        /// Switches the "MainMenu2" scene to the requested subscene before showing the draft UI.
        /// The pick and done actions go straight to Draft.ShowDraft.
        /// </summary>
        public void LoadDraft(SDraft draftState, string subscene, object sceneval, string title, Action pickAction, Action<Draft> doneAction) {
            sceneStack.SetSubscene( "MainMenu2", subscene, sceneval );
            Draft.ShowDraft(draftState, title, pickAction, doneAction);
        }

        /// <summary>
        /// In standalone mode it reads the local save. An expired crucible is cleared and saved,
        /// and the callback then gets a null state plus an id/name list of every local deck to pick
        /// from; otherwise the deck list is null. Online, the cached crucibleState is reused unless
        /// it is expired, in which case it is fetched, cached and passed on with the server's deck
        /// list. The callback is never called when neither standalone nor logged in, or when the
        /// response has the wrong type.
        /// </summary>
        public void GetCrucibleState(Action<CrucibleState, List<STuple<DBID, string>>> callback) {
            if(IsStandAlone) {
                loadLocal();
                List<STuple<DBID, string>> decks = null;
                // After this check the save's state is either still valid or has been set to null
                // and written to disk.
                if(SCrucible.IsExpired(LocalPlayerSave.CrucibleState)) {
                    LocalPlayerSave.CrucibleState = null;
                    SaveLocal();
                    decks = new List<STuple<DBID, string>>();
                    foreach(var deck in LocalPlayerSave.decks) {
                        decks.Add(STuple.Create(deck.Dbid, deck.Name));
                    }
                }
                callback(LocalPlayerSave.CrucibleState, decks);
            }
            else if(IsLoggedIn) {
                if(SCrucible.IsExpired(crucibleState)) {
                    var requestId = RegisterMessageHandler( this, (untypedResponse, callbackContext) => {
                        // Verify only reports a mismatch. The second `is` test binds response and
                        // is what actually guards the branch.
                        if( XDebug.Verify( untypedResponse is CrucibleGetStateResponse_FeCl ) && untypedResponse is CrucibleGetStateResponse_FeCl response ) {
                            crucibleState = response.CrucibleState;
                            callback(response.CrucibleState, response.Decks);
                        }
                    } );
                    Send( new CrucibleGetState_ClFe( requestId ) );
                }
                else {
                    callback(crucibleState, null);
                }
            }
        }

        /// <summary>
        /// Standalone: builds a fresh SCrucible from a new RNG, crucibleContext and the chosen
        /// local deck, stores its state in the save and writes it out. A missing deck gives the
        /// error key "Crucible_FailedToFindDeck" with a null state. Online: the server's state and
        /// error string are forwarded unchanged. The local variable crucibleState shadows the field
        /// of the same name, so neither branch updates the cached field.
        /// </summary>
        public void StartCrucible(DBID deckId, Action<CrucibleState, string> callback) {
            if(IsStandAlone) {
                loadLocal();
                var deck = LocalPlayerSave.GetDeck(deckId);
                if(XDebug.Verify(deck != null)) {
                    var crucible = new SCrucible(CreateRng(), crucibleContext, deck);
                    var crucibleState = crucible.State;
                    LocalPlayerSave.CrucibleState = crucibleState;
                    SaveLocal();
                    callback(crucibleState, null);
                }
                else {
                    callback(null, "Crucible_FailedToFindDeck");
                }
            }
            else if(IsLoggedIn) {
                var requestId = RegisterMessageHandler( this, (untypedResponse, callbackContext) => {
                    if( XDebug.Verify( untypedResponse is CrucibleStartResponse_FeCl ) && untypedResponse is CrucibleStartResponse_FeCl response ) {
                        callback(response.CrucibleState, response.Error);
                    }
                } );
                Send( new CrucibleStart_ClFe( requestId, deckId ) );
            }
        }

        /// <summary>
        /// Standalone: rebuilds the crucible from the saved state, starts match slot 0 at nodeId,
        /// saves, and copies the save's player name into the first player's setup. Online: sends
        /// crucibleId and nodeId and uses the server's GameSetup. In both branches the "Crucible"
        /// scene is pushed before the callback, so the callback runs with that scene already on the
        /// stack.
        /// </summary>
        public void StartCrucibleMatch(DBID crucibleId, int nodeId, Action<GameSetup, string> callback) {
            if(IsStandAlone) {
                loadLocal();

                if(XDebug.Verify(LocalPlayerSave != null)) {
                    var crucible = new SCrucible(crucibleContext, LocalPlayerSave.CrucibleState);
                    var setup = crucible.StartMatch(0, nodeId);
                    SaveLocal();
                    setup.GameSetup.players[0].name = LocalPlayerSave.name;
                    PushScene("Crucible");
                    callback(setup.GameSetup, setup.Error);
                }
            }
            else if(IsLoggedIn) {
                var requestId = RegisterMessageHandler( this, (untypedResponse, callbackContext) => {
                    if( XDebug.Verify( untypedResponse is CrucibleStartMatchResponse_ClFe ) && untypedResponse is CrucibleStartMatchResponse_ClFe response ) {
                        PushScene("Crucible");
                        callback(response.GameSetup, response.Error);
                    }
                } );
                Send( new CrucibleStartMatch_ClFe( requestId, crucibleId, nodeId ) );
            }
        }

        /// <summary>
        /// Hands the pending crucible messages to the caller and swaps in a fresh list only when
        /// some are pending. The caller therefore owns a non-empty returned list, while an empty
        /// result is the same instance the controller still holds.
        /// </summary>
        public IEnumerable<NetMessage> GetCrucibleMessages() {
            var messages = crucibleNetMessages;
            if(messages.Count > 0) {
                crucibleNetMessages = new List<NetMessage>();
            }
            return messages;
        }

        /// <summary>
        /// Runs only in standalone mode with a GameController present. It builds a GameResult by
        /// pairing GameSetup.players[i] with players[i] by index, so both lists are assumed to line
        /// up. For a live game it clears the matching in-progress flag and saved state, computes
        /// rewards locally, applies them with fromServer false, applies the result, saves, and
        /// hands the rewards to the GameController. ApplyRewards does not forward rewards to the
        /// GameController in standalone mode, which is why this method does it. A game that is not
        /// live only sets ReceivedGameResults.
        /// </summary>
        public void OnGameEnd() {
            if(IsStandAlone && GameController.IsInstantiated) {
                var sgame = GameController.Instance.SGame;
                var result = new GameResult(sgame.GameId, sgame.MatchType, sgame.turn);
                for(int i = 0; i < sgame.players.Count; ++i) {
                    var psetup = sgame.GameSetup.players[i];
                    var player = sgame.players[i];
                    result.Add(new GameResultPlayer(
                            psetup.id,
                            psetup.flags,
                            psetup.MatchType,
                            psetup.name,
                            psetup.portrait,
                            psetup.mobGuid,
                            psetup.deckId,
                            psetup.RP,
                            psetup.Level,
                            player.IsWinner,
                            player.IsLoser,
                            false, null));
                }

                var gameSetup = GetGameSetup();
                if(gameSetup != null && GameController.Instance.IsLive) {
                    // Story, Practice and Brawl clear the saved game state and history. Puzzle
                    // clears only the saved puzzle state. Any other match type keeps its flags and
                    // saved state.
                    switch(gameSetup.MatchType) {
                    case MatchType.Story:
                        SetPlayerDataFlag( PlayerDataStatusFlags.StoryGameInProgress, false );
                        SavedGameState = null;
                        SavedGameHistory = null;
                        break;
                    case MatchType.Practice:
                        SetPlayerDataFlag( PlayerDataStatusFlags.PracticeGameInProgress, false );
                        SavedGameState = null;
                        SavedGameHistory = null;
                        break;
                    case MatchType.Brawl:
                        SetPlayerDataFlag(PlayerDataStatusFlags.BrawlGameInProgress, false);
                        SavedGameState = null;
                        SavedGameHistory = null;
                        break;
                    case MatchType.Puzzle:
                        SetPlayerDataFlag( PlayerDataStatusFlags.PuzzleGameInProgress, false );
                        SavedPuzzleState = null;
                        break;
                    }

                    var rewards = BaseGameMode.GetRewards(Rng, gameSetup, MTSingleton<StandaloneSettingsHandle>.Instance.ServerSettings, ServerTimeUtc, result, playerData);

                    // The local player's own match type picks how rewards apply. If no result
                    // entry has this account id, Story is used.
                    var player = result.Players.Find( ps => ps.AccountId == playerData.AccountId );
                    var matchType = player?.MatchType ?? MatchType.Story;
                    ApplyRewards(rewards, matchType, false);

                    applyGameResult(result, false);
                    SaveLocal();

                    if(GameController.IsInstantiated) {
                        GameController.Instance.ReceiveReward(rewards);
                        GameController.Instance.ReceivedGameResults = true;
                    }
                }
                else {
                    GameController.Instance.ReceivedGameResults = true;
                }
            }
        }

        /// <summary>
        /// Raises RankingUpdated with empty args; with no subscribers nothing happens.
        /// </summary>
        public void OnUpdateRanking() {
            RankingUpdated?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Adds a capped counter reward in place. Server rewards return true without any change.
        /// Otherwise the entry's amount is clamped to the room left, so the entry shows what was
        /// really granted. Example: cap 50000, current 49900, reward 300 gives room 100, the entry
        /// becomes 100, current becomes 50000, and the result is true. A full counter or a
        /// non-positive amount leaves the entry at 0 and returns false.
        /// </summary>
        bool applyReward(Rewards.Reward entry, ref int current, int maxValue, Property property, bool fromServer) {
            if(fromServer) { // server has already applied these
                return true;
            }

            var spaceLeft = maxValue - current;
            entry.value.iValue = XMath.Clamp(entry.value.iValue, 0, spaceLeft);

            if(entry.value.iValue <= 0) {
                return false;
            }

            var oldValue = current;
            current = XMath.Clamp(current + entry.value.iValue, 0, maxValue);
            if( oldValue != current ) {
                // Change listeners fire only when the stored value actually moved.
                PropertyChangeHandler.Activate( property, current );
            }
            return true;
        }

        /// <summary>
        /// The entry holds the new RP total in jValue and the change in iValue, so the old total is
        /// jValue minus iValue; for example jValue 1050 and iValue 30 give old 1020 and new 1050.
        /// The entry is rejected if there is no ranking for the current season, or for index -1
        /// when no season data exists. Only local rewards write Data[0], keeping HighestRP as a
        /// running maximum. A rank-up entry is added on any change of tier or level, in either
        /// direction and even for server rewards.
        /// </summary>
        bool applyRP(Rewards rewards, int ii, Rewards.Reward entry, bool fromServer) {
            var seasonData = MTSingleton<WorldDatabase>.Instance.GetSeasonData();
            int currentSeason = seasonData?.Index ?? -1;
            if( !XDebug.Verify( Ranking.HasRanking( Ranking, currentSeason ) ) ) {
                return false;
            }

            int oldRP = entry.value.jValue - entry.value.iValue;
            int newRP = entry.value.jValue;

            if( !fromServer ) { // server has already applied these
                Ranking.Data[0] = new Ranking.Node( Ranking.Data[0].Season, Ranking.Data[0].League, newRP, Math.Max( Ranking.Data[0].HighestRP, newRP ) );
                if( entry.value.iValue > 0 ) {
                    PropertyChangeHandler.Activate( Property.RP, newRP );
                }
            }

            var oldTier = Ranking.GetRankTierFromRP( oldRP );
            var oldLevel = Ranking.GetRankLevelFromRP( oldRP );
            var newTier = Ranking.GetRankTierFromRP( newRP );
            var newLevel = Ranking.GetRankLevelFromRP( newRP );

            if( oldTier != newTier || oldLevel != newLevel ) {
                var reward = new Rewards.Reward( Rewards.Type.RankUp );
                reward.value.ulValue = (ulong)oldRP;
                reward.value.iValue = newRP;
                // Putting the RankUp entry at ii + 1 means the ApplyRewards loop meets it next. It
                // has no case there, so it is passed over and stays only for presentation.
                rewards.Insert( ii + 1, reward ); // add RankUp reward immediately afterwards for presentation
            }

            return true;
        }




        /// <summary>
        /// Entry layout: ulValue is the card GUID, iValue the copies to add to the collection (1 to
        /// 4), and jValue the copies to add to the equipped deck. For server rewards, kValue packs
        /// the expected counts from before the reward: the low byte is the collection count and the
        /// next byte the deck count. For example, kValue 0x0201 means collection 1 and deck 2.
        /// Local rewards read those counts from the loaded collection and deck, which is why they
        /// must be present.
        /// </summary>
        bool applyCardRewards(Rewards.Reward entry, bool fromServer) {
            if(!XDebug.Verify(entry.type == Rewards.Type.Cards)) { return false; }

            var cardguid = new GUID(entry.value.ulValue);
            if(!XDebug.Verify(cardguid != GUID.Invalid && entry.value.iValue > 0)) {
                return false;
            }

            if(!fromServer) {
                if( !XDebug.Verify( HasCollection && HasDecklist && HasDeck( playerData.DeckList.Equipped ) ) ) {
                    return false;
                }
            }

            // The expected collection count works as a guard: the copies are added only if the
            // current count still matches it, so the same reward is not added twice.
            uint collectionCount = (fromServer ? ((uint)(entry.value.kValue & 0xff)) : Collection.GetCardCount(cardguid));
            uint addToCollectionCount = (uint)entry.value.iValue;

            uint deckCount = (fromServer ? ((uint)((entry.value.kValue >> 8) & 0xff)) : GetDeck(playerData.DeckList.Equipped).GetCardCount(cardguid));
            uint addToDeck = (uint)entry.value.jValue;

            if(!XDebug.Verify(addToCollectionCount <= 4) || addToCollectionCount == 0) { return false; }

            bool result = true;
            // result is reassigned only if this callback runs before RetrieveCollection returns;
            // otherwise true is returned. The deck is updated only when jValue is positive and the
            // deck's current count still matches the expected deck count.
            RetrieveCollection(cardlist => {
                if(XDebug.Verify(HasCollection)) {
                    if(playerData.Collection.GetCardCount(cardguid) == collectionCount) {
                        result = AddCardToCollection(cardguid, count: addToCollectionCount);
                    }

                    if(addToDeck > 0) {
                        RetrieveDecklist(decklist => {
                            if(XDebug.Verify(HasDecklist)) {
                                RetrieveDeck(playerData.DeckList.Equipped, (bool success) => {
                                    var deck = playerData.DeckList.EquippedDeck;
                                    if(XDebug.Verify(deck != null) && deck.GetCardCount(cardguid) == deckCount) {
                                        deck.AddCard(cardguid, addToDeck);
                                    }
                                });
                            }
                        });
                    }
                }
            });

            return result;
        }

        /// <summary>
        /// Add runs first, so the GUID is recorded in every case. The result is false only for a
        /// server reward whose portrait was already unlocked. Unlike the cardback and modifier
        /// versions, iValue is left unchanged on false.
        /// </summary>
        bool applyPortraitReward(Rewards.Reward entry, bool fromServer) {
            if(!XDebug.Verify(entry.type == Rewards.Type.Portrait, "applyPortraitReward: not a portrait")) { return false; }
            var guid = new GUID(entry.value.ulValue);
            if(!XDebug.Verify(guid != GUID.Invalid, string.Format("applyPortraitReward: GUID={0}", guid)) || entry.value.iValue <= 0) { return false; }
            if(playerData.UnlockedPlayerPortraits.Add(guid) || !fromServer) { // server has already applied these, just return true
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same rule as portraits, but a rejected server duplicate also has its iValue set to 0.
        /// </summary>
        bool applyCardbackReward(Rewards.Reward entry, bool fromServer) {
            if(!XDebug.Verify(entry.type == Rewards.Type.Cardback)) { return false; }
            var guid = new GUID(entry.value.ulValue);
            if(!XDebug.Verify(guid != GUID.Invalid) || entry.value.iValue <= 0) { return false; }
            if(playerData.UnlockedCardbacks.Add(guid) || !fromServer) { // server has already applied these, just return true
                return true;
            }
            entry.value.iValue = 0;
            return false;
        }

        /// <summary>
        /// Same as the cardback version, except an invalid GUID is rejected silently, without a
        /// Verify report.
        /// </summary>
        bool applyPlayerModifierReward(Rewards.Reward entry, bool fromServer) {
            if( !XDebug.Verify( entry.type == Rewards.Type.PlayerModifier ) ) { return false; }
            var guid = new GUID(entry.value.ulValue);
            if(guid == GUID.Invalid || entry.value.iValue <= 0) { return false; }
            if(playerData.PlayerModifiers.Add(guid) || !fromServer) { // server has already applied these, just return true
                return true;
            }
            entry.value.iValue = 0;
            return false;
        }

        /// <summary>
        /// Returns false for a null or empty list. Otherwise it returns whether any entry actually
        /// granted something. The loop bound is read on every pass, so entries inserted at i+1 are
        /// visited next. LevelUp, MaatUp and RankUp have no case and are passed over, and other
        /// unlisted types are skipped too. Entries may be changed in place to show the amounts
        /// really applied.
        /// </summary>
        public bool ApplyRewards(Rewards rewards, MatchType matchType = MatchType.None, bool fromServer = true) {
            if(rewards == null || rewards.Count == 0) { return false; }
            bool hadReward = false;
            if(XDebug.Verify(playerData != null)) {
                for(int i = 0; i < rewards.Count; ++i) {
                    var reward = rewards[i];
                    switch(reward.type) {
                    case Rewards.Type.MissionGuid: {
                            var guid = new GUID(reward.value.ulValue);
                            if(guid == GUID.Invalid) { break; }
                            // Missing mission data, a zero iValue or a mission already completed
                            // all skip the entry without counting it.
                            if(!XDebug.Verify(playerData.Missions != null) || reward.value.iValue == 0 || playerData.Missions.IsComplete(guid)) { break; }
                            MissionController.Complete(playerData.Missions, guid);
                            hadReward = true;
                        } break;

                    case Rewards.Type.PuzzleGuid: {
                            var guid = new GUID(reward.value.ulValue);
                            if(guid == GUID.Invalid || reward.value.iValue == 0) { break; }
                            // The GUID goes into PuzzleCompleted only when Complete returns true,
                            // but the entry counts as a reward either way.
                            var result = Puzzle.Complete(playerData, guid);
                            if(result) {
                                PuzzleCompleted.Add(guid);
                            }
                            hadReward = true;
                        } break;

                    case Rewards.Type.GauntletStage: {
                            int stageNumber = reward.value.iValue;
                            var guid = new DBID(reward.value.ulValue);
                            // jValue 1 means a win and 0 a forfeit; any other value passes both as
                            // false.
                            bool wins = (reward.value.jValue == 1);
                            bool forfeit = (reward.value.jValue == 0);
                            if(guid == DBID.Invalid) { break; }
                            if(!XDebug.Verify(playerData.GauntletState != null, "ClientController.ApplyRewards() - null gauntlet state")) { break; }
                            playerData.GauntletState.Complete(stageNumber, guid, wins, forfeit);
                            hadReward = true;
                        } break;

                    case Rewards.Type.GauntletLevel: {
                            int stageNumber = reward.value.iValue;
                            var guid = new DBID(reward.value.ulValue);
                            if(guid == DBID.Invalid) { break; }
                            if(!XDebug.Verify(PlayerData.GauntletState != null)) { break; }
                            PlayerData.GauntletState.CompleteLevel(stageNumber, guid);
                            hadReward = true;
                        } break;

                    case Rewards.Type.Experience: {
                            if(fromServer) { break; } // server has already applied these
                            // Before adding XP, jValue and kValue keep the old experience and
                            // level for presentation. iValue is passed by ref, so the XP call can
                            // change the granted amount.
                            reward.value.jValue = PlayerData.Experience; // in case we want to play a level-up animation in presentation
                            var oldLevel = reward.value.kValue = PlayerData.Level;
                            if(MTSingleton<WorldDatabase>.Instance.AddXpAndCheckPlayerLevel(ref playerData.Level, ref playerData.Experience, ref reward.value.iValue, rewards, i)) {
                                // add level-up rewards immediately afterwards for presentation
                                var levelup = new Rewards.Reward(Rewards.Type.LevelUp);
                                // The LevelUp entry carries the old level in ulValue and the new
                                // level in iValue.
                                levelup.value.ulValue = (ulong)oldLevel;
                                levelup.value.iValue = playerData.Level;
                                rewards.Insert(i+1, levelup);
                            }
                            hadReward = true;
                        } break;
                    case Rewards.Type.Maat: {
                            if(fromServer) { break; } // server has already applied this
                            // Local only. The Maat value and the entry's amount are passed by ref;
                            // on a true result a MaatUp marker is inserted after this entry.
                            if(MTSingleton<WorldDatabase>.Instance.AddAndCheckMaat(ref playerData.Maat, ref reward.value.iValue)) {
                                // add maat-up rewards immediately afterwards for presentation
                                var maatUpReward = new Rewards.Reward(Rewards.Type.MaatUp);
                                rewards.Insert(i+1, maatUpReward);
                            }
                            hadReward = true;
                        } break;
                    case Rewards.Type.Gold: {
                            const int GoldCap = 50000;
                            hadReward |= applyReward(reward, ref playerData.Gold, GoldCap, Property.Gold, fromServer);
                        } break;

                    case Rewards.Type.Essence: {
                            const int EssenceCap = 100000;
                            hadReward |= applyReward(reward, ref playerData.Essence, EssenceCap, Property.Essence, fromServer);
                        } break;

                    case Rewards.Type.Premium: {
                            const int PremiumCap = 100000;
                            // Premium currency reports its change through Property.Mythril.
                            hadReward |= applyReward(reward, ref playerData.Premium, PremiumCap, Property.Mythril, fromServer);
                        } break;

                    case Rewards.Type.Emblem: {
                            // Server emblems break out here, so applyReward always gets fromServer
                            // false for this type. The cap is 5.
                            if(fromServer) { break; }  // server has already applied these
                            const int emblemsCap = 5;
                            hadReward |= applyReward(reward, ref playerData.Emblems, emblemsCap, Property.Emblems, fromServer);
                        } break;

                    case Rewards.Type.RP: {
                            hadReward |= applyRP(rewards, i, reward, fromServer);
                        } break;

                    case Rewards.Type.Cards: {
                            hadReward |= applyCardRewards(reward, fromServer);
                        } break;

                    // Items change nothing in either case and never set hadReward.
                    case Rewards.Type.Item: {
                            if(fromServer) { break; }        // server has already applied these
                        } break;

                    case Rewards.Type.DailyMissionsUnlocked: {
                            // Counts only the first time; if the flag is already set the entry is
                            // ignored.
                            if((PlayerData.Flags & PlayerDataStatusFlags.DailyMissionsUnlocked) != 0) { break; }
                            PlayerData.SetFlag(PlayerDataStatusFlags.DailyMissionsUnlocked, true);
                            hadReward = true;
                        } break;

                    case Rewards.Type.Portrait: {
                            hadReward |= applyPortraitReward(reward, fromServer);
                        } break;

                    case Rewards.Type.Cardback: {
                            hadReward |= applyCardbackReward(reward, fromServer);
                        } break;
                    case Rewards.Type.PlayerModifier: {
                            hadReward |= applyPlayerModifierReward( reward, fromServer );
                        } break;

                    // Local offers record the current UTC time against the offer GUID, creating
                    // the map on first use. hadReward is not set for this type.
                    case Rewards.Type.LimitedStoreOffer: {
                            if( !fromServer ) {
                                if( PlayerData.StoreSkuToLimitedOfferData == null ) {
                                    PlayerData.StoreSkuToLimitedOfferData = new Dictionary< GUID, DateTime >();
                                }
                                PlayerData.StoreSkuToLimitedOfferData[ new GUID( reward.value.ulValue ) ] = System.DateTime.UtcNow;
                            }
                        } break;
                    }
                }
            }

            // Only online rewards go to a running game here. Verify is evaluated last, so a local
            // reward list reaching this point online is reported rather than forwarded.
            if(!IsStandAlone && GameController.IsInstantiated && XDebug.Verify(fromServer)) {
                GameController.Instance.ReceiveReward(rewards);
            }

            return hadReward;
        }

        /// <summary>
        /// True as soon as one daily or breadcrumb mission that exists in the mission database is
        /// complete.
        /// </summary>
        public bool HasDailyMissionsToCollect() {
            if(ClientController.Instance.HasDailyMissionCollection) {
                foreach(var mission in ClientController.Instance.DailyMissionCollection.DailyAndBreadcrumbMissions) {
                    if(MTSingleton<DailyMissionDatabase>.Instance.ByGuid.TryGetValue(mission.Guid, out var _) && mission.IsComplete) {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Checks levels 1 up to the smaller of the player's level and the maximum level. A level
        /// counts if it has rewards and its claimed bit is not set, or if there is no claimed
        /// record at all. Example: at level 3, with rewards at levels 1 and 3 and only level 1
        /// claimed, the loop returns true at level 3.
        /// </summary>
        public bool HasLevelUpRewardsToCollect() {
            int maxLevel = XMath.Min(PlayerLevel, MTSingleton<WorldDatabase>.Instance.MaxPlayerLevel);
            var claimed = PlayerData.ClaimedLevelRewards;
            for(int level = 1; level <= maxLevel; ++level) { // reminder that level starts at 1, NOT 0
                var levelData = MTSingleton<WorldDatabase>.Instance.GetPlayerLevelData(level);
                if(levelData == null) { continue; }
                if(levelData.Rewards != null && levelData.Rewards.Count > 0) {
                    if(claimed == null || !claimed.Get(level)) {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Same scan as the level-up check, over Maat indices from 1 up to the smaller of the
        /// current and maximum index.
        /// </summary>
        public bool HasMaatRewardsToCollect() {
            int maxMaat = XMath.Min(MaatIndex, MTSingleton<WorldDatabase>.Instance.MaxMaatIndex);
            var claimed = PlayerData.ClaimedMaatRewards;
            for(int maat = 1; maat <= maxMaat; ++maat) { // reminder that maat starts at 1, NOT 0
                var maatData = MTSingleton<WorldDatabase>.Instance.GetPlayerMaatData(maat);
                if(maatData == null) { continue; }
                if(maatData.Rewards != null && maatData.Rewards.Count > 0) {
                    if(claimed == null || !claimed.Get(maat)) {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// True for any mission known to the database with a valid GUID, whether or not it is
        /// complete.
        /// </summary>
        public bool HasDailyMissionsInProgress() {
            if( ClientController.Instance.HasDailyMissionCollection ) {
                foreach( var mission in ClientController.Instance.DailyMissionCollection.DailyAndBreadcrumbMissions ) {
                    if( MTSingleton<DailyMissionDatabase>.Instance.ByGuid.TryGetValue( mission.Guid, out var _ ) && mission.Guid != GUID.Invalid ) {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this is true when rewards can be collected, or when
        /// missions are in progress and their checksum differs from the last viewed one.
        /// </summary>
        public bool CueDailyMissions {
            get {
                return HasDailyMissionsToCollect() || HasDailyMissionsInProgress() && !( CurrentDailyMissionsChecksum == LastViewedDailyMissions );
            }
        }

        /// <summary>
        /// 0 when no daily mission collection is loaded.
        /// </summary>
        public uint CurrentDailyMissionsChecksum {
            get {
                if( HasDailyMissionCollection ) {
                    return DailyMissionCollection.Checksum(0);
                }
                return 0;
            }
        }

        /// <summary>
        /// Standalone only. Rejects a negative price or one above the saved balance. The chained
        /// assignment subtracts from the save and copies the new balance into playerData.Gold,
        /// keeping both in step. It does not call SaveLocal itself.
        /// </summary>
        public bool LocalSpendGold(int price) {
            if(!XDebug.Verify(IsStandAlone && LocalPlayerSave != null)) { return false; }
            if(!XDebug.Verify(price >= 0)) { return false; }
            if(!XDebug.Verify(LocalPlayerSave.Gold >= price)) { return false; }
            playerData.Gold = LocalPlayerSave.Gold -= price;
            PropertyChangeHandler.Activate( Property.Gold, LocalPlayerSave.Gold );
            return true;
        }
    }
}
