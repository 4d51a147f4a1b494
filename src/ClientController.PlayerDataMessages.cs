/*
 * Applies server messages about login, reconnection and the player's account to the controller,
 * copying their contents into playerData, the persisted LoginInfo and the mission and achievement
 * wrappers. Most handlers check their input with XDebug.Verify and return false when a required
 * object is missing. A full PlayerDataMessage snapshot and the single-section messages
 * (collection, deck list, inventory, gauntlet, arena) share the same set* helpers, so a section is
 * stored the same way whichever message carries it. Per-deck messages need playerData.DeckList, so
 * a deck list has to arrive before individual decks can be stored.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public partial class ClientController : GlobalSingleton<ClientController> 
	{ 
        /// <summary>
        /// Passes the update to AchievementCollection. That collection is created only by
        /// setAchievementCollection from a player data snapshot, so updates that arrive earlier are
        /// not applied.
        /// </summary>
        private bool handleAchievementProgressUpdate(AchievementProgressUpdate_FeCl message)
        {
            // A null message fails the check and returns false, and no state is touched.
            if (!XDebug.Verify(message != null, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\ClientController.cs", 3257))
                return false;

            // With no collection yet, the update is skipped but still reported as handled with
            // true.
            if (AchievementCollection == null)
                return true;

            return AchievementCollection.HandleAchievementProgressUpdate(message);
        }

        /// <summary>
        /// Stores the login alert and the server announcement. Each Changed event is raised only
        /// when the new value differs from the stored one, so a repeated greeting with the same
        /// text does not notify listeners again.
        /// </summary>
        private bool handleGreetingsMessage(GreetingsMessage message)
        {
            if (LoginAlert != message.LoginAlert)
            {
                LoginAlert = message.LoginAlert;
                // The property is assigned before the event fires, so handlers read the new value.
                LoginAlertChanged?.Invoke(this, EventArgs.Empty);
            }

            if (ServerAnnouncement != message.ServerAnnouncement)
            {
                ServerAnnouncement = message.ServerAnnouncement;
                ServerAnnouncementChanged?.Invoke(this, EventArgs.Empty);
            }

            return true;
        }

        /// <summary>
        /// Branches on the exact Result text from the server. After the loginParams precondition
        /// passes, every branch returns true, including the failure branches; the outcome is
        /// reported through connectAndLoginSuccess or connectAndLoginFail instead.
        /// </summary>
        private bool handleLoginResponseMessage(LoginResponseMessage message)
        {
            // Without loginParams there is no login action to check and no TFA callback to call,
            // so the connection is dropped and false is returned.
            if (!XDebug.Verify(loginParams != null, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\ClientController.cs", 3283))
            {
                Disconnect();
                return false;
            }

            // Two-factor branch: the state moves to LoggingInTFA and the callback is notified. No
            // account data is stored until a later "Login OK" arrives.
            if (string.Compare(message.Result, "Login TFA") == 0)
            {
                ConnectionState = ConnectionState.LoggingInTFA;
                phaseUpdate(LoginParameters.ELoginPhase.AwaitingTFA);
                loginParams.OnTFA?.Invoke();
            }
            else if (string.Compare(message.Result, "Login OK") == 0)
            {
                // Success branch. It sets ConnectionState first, then fills the player fields and
                // the persisted info, and calls connectAndLoginSuccess only at the very end.
                ConnectionState = ConnectionState.LoggedIn;
                playerData.AccountId = message.Id;
                setPlayerName(message.Name);
                
                playerData.Portrait = message.Portrait;
                // The check only reports a zero token. Execution continues, and the token is
                // stored whatever its value.
                XDebug.Verify(message.ReconnectToken != 0, "handleLoginResponseMessage() reconnect token is 0", "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\ClientController.cs", 3298);
                ReconnectToken = message.ReconnectToken;

                // If LoginInfo is missing, a new PersistedLoginInfo is created so the writes below
                // have a target.
                if (!XDebug.Verify(LoginInfo != null, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\ClientController.cs", 3300))
                    LoginInfo = new PersistedLoginInfo();

                // The email is kept for password logins and cleared for any action other than
                // password or token. For LoginWithToken the previously persisted email is left as
                // it was.
                if (loginParams.LoginAction == LoginParameters.ELoginAction.LoginWithPassword)
                    LoginInfo.Email = loginParams.Email;
                else if(loginParams.LoginAction != LoginParameters.ELoginAction.LoginWithToken)
                    LoginInfo.Email = null;
                    
                // With RememberMe, each field is copied only when the response value passes its
                // check, so an invalid value leaves the field already saved in LoginInfo as it
                // was. SaveLoginInfo then persists the result. Without RememberMe,
                // ClearLoginInfoExceptEmail is called and nothing is saved.
                if (RememberMe)
                {                    
                    if (XDebug.Verify(message.Id.IsValid, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\ClientController.cs", 3317))
                        LoginInfo.AccountId = message.Id;
                    
                    if (XDebug.Verify(message.Portrait.IsValid, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\ClientController.cs", 3321))
                        LoginInfo.Portrait = message.Portrait;

                    if (XDebug.Verify(!string.IsNullOrEmpty(message.Name), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\ClientController.cs", 3325))
                        LoginInfo.PlayerName = message.Name;
                    
                    // Token precedence: a non-empty token used for this token login comes first,
                    // then a non-empty ValidationToken from the server. If neither is present, the
                    // existing LoginInfo.Token stays.
                    if (loginParams.LoginAction == LoginParameters.ELoginAction.LoginWithToken && !string.IsNullOrEmpty(loginParams.Token))
                        LoginInfo.Token = loginParams.Token;
                    else if (!string.IsNullOrEmpty(message.ValidationToken))
                        LoginInfo.Token = message.ValidationToken;
                        
                    SaveLoginInfo();
                }
                else
                    ClearLoginInfoExceptEmail();

                LogToServer(LogLevel.Info, "Graphics Device={0}", UnityEngine.SystemInfo.graphicsDeviceName);

                // Called last, so success listeners see the LoggedIn state, the account id, the
                // name and the saved login info already in place.
                connectAndLoginSuccess();
            }
            else if (string.Compare(message.Result, "Login InvalidToken") == 0)
            {
                // Invalid token: the state drops back to Connected, and the stored token is
                // cleared and saved so a later attempt does not reuse it. The failure is then
                // reported as "InvalidToken".
                XDebug.Log("Login InvalidToken", "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\ClientController.cs", 3364);
                ConnectionState = ConnectionState.Connected;

                LoginInfo.Token = null;
                SaveLoginInfo();

                connectAndLoginFail(ConnectionState.ConnectFailed, "InvalidToken");
            }            
            else
            {
                // Any result text not matched above is logged and reported as
                // "UnexpectedResponse"; the handler still returns true.
                XDebug.LogError("Unhandled login response {0}", message.Result, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\ClientController.cs", 3378);
                connectAndLoginFail(ConnectionState.ConnectFailed, "UnexpectedResponse");
            }

            return true;
        }

        /// <summary>
        /// Accepted only while ConnectionState is LoggingInReconnect. "Reconnect Pending" returns
        /// true with no change, which leaves the state waiting for a later response. Any other
        /// status except "Reconnect OK" fails the reconnect and uses the status text as the reason.
        /// </summary>
        private bool handleReconnectResponseMessage(ReconnectResponseMessage message)
        {
            if (!XDebug.Verify(ConnectionState == ConnectionState.LoggingInReconnect, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\ClientController.cs", 3387))
                return false;
            
            if (string.Compare(message.Status, "Reconnect Pending") == 0)
                return true;
            
            if (string.Compare(message.Status, "Reconnect OK") != 0)
            {
                reconnectFailed(message.Status);
                return false;
            }

            // AckSeq from the server marks which reliable messages it received, and the buffer
            // drops them. If the buffer reports false, the reconnect fails with a sequence error
            // before anything is resent.
            if (!netMessageReliableBuffer.RemoveAcknowledgedReliableMessages(message.AckSeq))
            {
                reconnectFailed("Net message sequence error");
                return false;
            }

            XDebug.Verify(message.ReconnectToken != 0, "handleReconnectResponseMessage() reconnect token is 0", "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\ClientController.cs", 3405);
            // Resending runs after the acknowledged entries are removed, so only messages the
            // server has not confirmed go out again over clientConnection.
            netMessageReliableBuffer.ResendUnacknowledgedMessages<ClientServerConnection>(clientConnection);
            ConnectionState = ConnectionState.LoggedIn;
            ReconnectToken = message.ReconnectToken;
            // Queue activity flags are reset to zero on every successful reconnect.
            // OnReconnectSuccess is raised last, after the state and the new token are set.
            MatchQueueActivityFlags = 0;
            OnReconnectSuccess?.Invoke(message);

            return true;
        }

        /// <summary>
        /// Stores the collection and derives CardsInCollection from its Count, cast to int. A null
        /// collection is rejected and the previous one is kept.
        /// </summary>
        void setCollection(CardCollection collection)
        {
            if (!XDebug.Verify(collection != null, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\ClientController.cs", 3421))
                return;

            playerData.Collection = collection;
            // This overwrites any CardsInCollection value copied from a snapshot earlier in the
            // same handler.
            playerData.CardsInCollection = (int)collection.Count;
        }

        /// <summary>
        /// Replaces the deck list and resets the record of which decks have been fetched. It then
        /// requests the equipped deck if it is not already held.
        /// </summary>
        void setDecklist(DeckList decklist)
        {
            if (XDebug.Verify(decklist != null, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\ClientController.cs", 3431))
            {
                // Clearing RetrievedDecks marks every deck as not fetched. handleDeckDataMessage
                // and handleGetAllDecksMessage add ids back as decks arrive.
                playerData.RetrievedDecks.Clear();
                playerData.DeckList = decklist;
                if (playerData.DeckList.Decks != null)
                {
                    foreach (var deck in playerData.DeckList.Decks)
                    {
                        // Each deck id is only checked. A deck with an invalid id stays in the
                        // list.
                        XDebug.Verify(deck.Dbid != DBID.Invalid, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\ClientController.cs", 3441);
                    }
                }

                // CurrentDeck takes the equipped id as it was when the list arrived.
                // handleSetEquippedDeckMessage changes DeckList.Equipped but not CurrentDeck.
                playerData.CurrentDeck = decklist.Equipped;

                // For example, if the equipped id is valid and HasDeck returns false for it,
                // RetrieveDeck asks for it with no callback. The DeckDataMessage reply is then
                // written to disk by handleDeckDataMessage, because that deck is the equipped one.
                if (decklist.Equipped != DBID.Invalid && !HasDeck(decklist.Equipped))
                    RetrieveDeck(decklist.Equipped, null);
            }
        }

        void setInventory(Inventory inventory)
        {
            if (!XDebug.Verify(inventory != null, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\ClientController.cs", 3455))
                return;

            playerData.Inventory = inventory;
        }

        void setMissionState(MissionState missionState)
        {
            if (!XDebug.Verify(missionState != null, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\ClientController.cs", 3464))
                return;

            playerData.Missions = missionState;
        }

        void setGauntletState(GauntletState gauntletState)
        {
            if (!XDebug.Verify(gauntletState != null, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\ClientController.cs", 3473))
                return;

            // PostReceiveFixup runs before the object is stored, so this setter never places
            // un-processed gauntlet state in playerData. setArenaState follows the same order.
            gauntletState.PostReceiveFixup();
            playerData.GauntletState = gauntletState;
        }

        void setArenaState(ArenaState arenaState)
        {
            if (!XDebug.Verify(arenaState != null, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\ClientController.cs", 3483))
                return;

            arenaState.PostReceiveFixup();
            playerData.ArenaState = arenaState;
        }

        void setDailyMissionCollection(SDailyMissionStateCollection collection)
        {
            if (!XDebug.Verify(collection != null, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\ClientController.cs", 3493))
                return;

            // A new wrapper is built on each call and replaces any earlier DailyMissionCollection;
            // nothing is merged from the old one.
            DailyMissionCollection = new CDailyMissionCollection(collection);
        }
             
        void setAchievementCollection(List<AchievementState> collection)
        {
            if (!XDebug.Verify(collection != null, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\ClientController.cs", 3502))
                return;

            // Same as the daily missions: the previous CAchievementCollection is replaced, so
            // progress updates from then on go to the new one.
            AchievementCollection = new CAchievementCollection(collection);
        }

        /// <summary>
        /// Applies a full account snapshot. It is rejected when Data is null or belongs to a
        /// different account than AccountId; the account check is only a warning-level check.
        /// Sub-sections that are missing keep their earlier values, and onPlayerDataReset runs once
        /// at the end.
        /// </summary>
        private bool handlePlayerDataMessage(PlayerDataMessage message)
        {
            if (!XDebug.Verify(message.Data != null, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\ClientController.cs", 3511))
                return false;

            if (!XDebug.VerifyWarn(message.Data.AccountId == AccountId, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\ClientController.cs", 3515))
                return false;
            
            setPlayerName(message.Data.Name);
            playerData.Email = message.Data.Email;
            
            // The portrait is applied only if ArtDatabase has a framing for it. Otherwise the
            // current portrait stays.
            if (XDebug.VerifyWarn(ArtDatabase.Instance.ContainsFraming(message.Data.Portrait), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\ClientController.cs", 3527))
                playerData.Portrait = message.Data.Portrait;            

            // The warning check allows 0 to MaxPlayerLevel, but the clamp below uses 1 as its
            // lower bound. With a maximum of 50, a level of 0 passes the check and is stored as 1,
            // and a level of 70 triggers the warning and is stored as 50.
            XDebug.VerifyWarn(message.Data.Level >= 0 && message.Data.Level <= WorldDatabase.Instance.MaxPlayerLevel, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\ClientController.cs", 3531);
            playerData.Level = Mathf.Clamp(message.Data.Level, 1, WorldDatabase.Instance.MaxPlayerLevel);

            playerData.Experience = message.Data.Experience;
            playerData.Maat = message.Data.Maat;
            playerData.Ranking = message.Data.Ranking;

            playerData.Gold = message.Data.Gold;
            playerData.Premium = message.Data.Premium;
            playerData.Emblems = message.Data.Emblems;
     
            playerData.WeeklyChestSeed = message.Data.WeeklyChestSeed;
            playerData.WeeklyChestLastOpen = message.Data.WeeklyChestLastOpen;
            playerData.WeeklyChestEnergyTimestamp = message.Data.WeeklyChestEnergyTimestamp;

            playerData.LastBonusRefreshTime = message.Data.LastBonusRefreshTime;
            playerData.PveBonusEarnedToday = message.Data.PveBonusEarnedToday;
            playerData.PvpBonusEarnedToday = message.Data.PvpBonusEarnedToday;
            playerData.PersistentBonusEarnedToday = message.Data.PersistentBonusEarnedToday;
            playerData.PersistentBonus = message.Data.PersistentBonus;
            playerData.Difficulty = message.Data.Difficulty;
            playerData.Essence = message.Data.Essence;            
            playerData.CardsInCollection = message.Data.CardsInCollection;
            playerData.Flags = message.Data.Flags;
            playerData.CardCompletion = message.Data.CardCompletion;
            
            playerData.GuestRegisterToken = message.Data.GuestRegisterToken;
            
            playerData.InProgressGuid = message.Data.InProgressGuid;
            playerData.InProgressPuzzleGuid = message.Data.InProgressPuzzleGuid;
            playerData.PuzzleProgress = message.Data.PuzzleProgress;   
            playerData.ClaimedLevelRewards = message.Data.ClaimedLevelRewards;
            playerData.ClaimedMaatRewards = message.Data.ClaimedMaatRewards;
            playerData.StoreSkuToLimitedOfferData = message.Data.StoreSkuToLimitedOfferData;

            // A missing Hints object becomes an empty SHints, so playerData.Hints is not null
            // after a snapshot.
            playerData.Hints = message.Data.Hints != null ? message.Data.Hints : new SHints();

            playerData.FavoriteCard = message.Data.FavoriteCard;
            playerData.FavoriteCardback = message.Data.FavoriteCardback;            

            playerData.ArenaEnergy = message.Data.ArenaEnergy;
            playerData.ArenaEnergyTimeStamp = message.Data.ArenaEnergyTimeStamp;
            playerData.DailyWins = message.Data.DailyWins;
            // The same defaulting applies to UserSettings. OnReceive is then called on whichever
            // object was stored, including a new default.
            playerData.UserSettings = message.Data.UserSettings != null ? message.Data.UserSettings : new UserSettings();
            playerData.UserSettings.OnReceive();

            playerData.TourneyState = message.Data.TourneyState;
            playerData.Creation = message.Data.Creation;
            playerData.TotalTimePlayed = message.Data.TotalTimePlayed;
            // Records the local receipt time in XTime.Milliseconds, not a time from the server.
            playerData.DataReceiveTime = XTime.Milliseconds;
            playerData.PlayerActivityLog = message.Data.PlayerActivityLog;
            // A null PlayerModifiers in the snapshot keeps the modifiers already held.
            if (XDebug.VerifyWarn(message.Data.PlayerModifiers != null, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\ClientController.cs", 3573))
                playerData.PlayerModifiers = message.Data.PlayerModifiers;

            // Each section is applied only when present. setCollection runs after the scalar
            // copies above, so when a collection is included its Count replaces the
            // CardsInCollection value from the snapshot.
            if (message.Data.DeckList != null)
                setDecklist(message.Data.DeckList);
            if (message.Data.Collection != null)
                setCollection(message.Data.Collection);
            if (message.Data.Inventory != null)
                setInventory(message.Data.Inventory);
            if (message.Data.Missions != null)
                setMissionState(message.Data.Missions);
            if (message.Data.GauntletState != null)
                setGauntletState(message.Data.GauntletState);
            if (message.Data.DailyMissionStateCollection != null)
                setDailyMissionCollection(message.Data.DailyMissionStateCollection);
            if (message.Data.AchievementStateCollection != null)
                setAchievementCollection(message.Data.AchievementStateCollection);
            // The new history is stored first and then handed to the social manager through
            // updatePlayerDataMatchHistory.
            if (message.Data.MatchHistory != null)
            {
                playerData.MatchHistory = message.Data.MatchHistory;
                updatePlayerDataMatchHistory();
            }
                            
            playerData.PlayerSurvey = message.Data.PlayerSurvey;
            playerData.PlayStats = message.Data.PlayStats;
            
            playerData.UnlockedPlayerPortraits = message.Data.UnlockedPlayerPortraits;
            playerData.UnlockedCardbacks = message.Data.UnlockedCardbacks;
            playerData.LinkedOAuthProviders = message.Data.LinkedOAuthProviders;
            
            // A non-guest snapshot sets HasRegisteredLoggedIn. This handler never clears it for
            // guest accounts.
            if (!playerData.IsGuestAccount)
                HasRegisteredLoggedIn = true;            

            // Called once, after every field and section has been updated, so listeners see a
            // complete snapshot.
            onPlayerDataReset();            

            return true;
        }

        /// <summary>
        /// A null or empty name triggers a warning and is ignored. Both playerData.Name and the
        /// crash reporter's username keep their previous values.
        /// </summary>
        private void setPlayerName(string name)
        {
            if (!XDebug.VerifyWarn(!string.IsNullOrEmpty(name), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\ClientController.cs", 3628))
                return;

            playerData.Name = name;
            ClientCrashReporter.Instance.SetUsername(name);
        }

        /// <summary>
        /// Shared by the snapshot handler and handleGetMatchHistory, so both routes deliver the
        /// current history to ClientSocialManager in the same way.
        /// </summary>
        private void updatePlayerDataMatchHistory()
        {
            if(!XDebug.Verify(playerData != null && playerData.MatchHistory != null, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\ClientController.cs", 3638))
                return;

            ClientSocialManager.Instance.ProcessMatchHistory(playerData.MatchHistory);
           
        }

        /// <summary>
        /// Only history for the local account is stored. Messages for other accounts, and a null
        /// history, are not applied but still return true.
        /// </summary>
        private bool handleGetMatchHistory(GetMatchHistoryMessage_FeCl message)
        {
            if (message.Account == AccountId)
            {
                if (!XDebug.Verify(message.MatchHistory != null, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\ClientController.cs", 3647))
                    return true;

                playerData.MatchHistory = message.MatchHistory;
                updatePlayerDataMatchHistory();
            }

            return true;
        }

        /// <summary>
        /// Replaces only the card collection, through the same setter the full snapshot uses.
        /// </summary>
        private bool handleCollectionDataMessage(CollectionDataMessage message)
        {
            if (!XDebug.Verify(message.Collection != null, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\ClientController.cs", 3658))
                return false;

            setCollection(message.Collection);
            return true;
        }

        private bool handleDeckListDataMessage(DeckListDataMessage message)
        {
            if (!XDebug.Verify(message.DeckList != null, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\ClientController.cs", 3669))
                return false;

            setDecklist(message.DeckList);

            // Reads the equipped deck back through playerData.DeckList, which setDecklist has just
            // assigned.
            XDebug.Log("updateLoggedIn(): Received GetDeckList. Equipped:({0}[{1}]).", playerData.DeckList.Equipped, playerData.DeckList.GetDeckName(playerData.DeckList.Equipped), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\ClientController.cs", 3674);
            return true;
        }

        /// <summary>
        /// Stores one deck and marks it as fetched. It needs a deck list to exist already, and the
        /// deck is written to disk only when it is the equipped one.
        /// </summary>
        private bool handleDeckDataMessage(DeckDataMessage message)
        {
            if (!XDebug.Verify(message.Deck != null, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\ClientController.cs", 3682))
                return false;

            if (!XDebug.Verify(playerData.DeckList != null, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\ClientController.cs", 3686))
                return false;

            XDebug.Log("updateLoggedIn(): Received GetDeck. Equipped:({0}[{1}]). Deck:({2})", playerData.DeckList.Equipped, playerData.DeckList.GetDeckName(playerData.DeckList.Equipped), message.Deck.Dbid, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\ClientController.cs", 3691);
            playerData.SetDeck(message.Deck);
            playerData.RetrievedDecks.Add(message.Deck.Dbid);

            if (playerData.DeckList.Equipped == message.Deck.Dbid)
                WriteDeckToDisk(message.Deck);

            return true;
        }

        /// <summary>
        /// Writes the deck's human-readable export to LocalData/curdeck.txt under the persistent
        /// data path, creating the directory first if needed. The file name is fixed, so the file
        /// holds one deck at a time.
        /// </summary>
        public void WriteDeckToDisk(Deck deck)
        {
            if (!XDebug.Verify(deck != null, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\ClientController.cs", 3707))
                return;

            string localDataDirectory = FileSystem.PersistentDataPath + "/LocalData";
            FileSystem.VerifyDirectoryExists(localDataDirectory);
            string filePath = localDataDirectory + "/curdeck.txt";
            var fileContents = deck.ExportHumanReadable();

            FileSystem.WriteAllTextRobust(filePath, fileContents);
        }

        /// <summary>
        /// A null Decks list returns false without the verification warning. Each deck that arrives
        /// is stored and marked as fetched; these decks are not written to disk.
        /// </summary>
        private bool handleGetAllDecksMessage(AllDecksDataMessage message)
        {
            if (!XDebug.Verify(message != null, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\ClientController.cs", 3721))
                return false;

            if (message.Decks == null)
                return false;

            if (!XDebug.Verify(playerData.DeckList != null, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\ClientController.cs", 3729))
                return false;

            XDebug.Log("updateLoggedIn(): Received GetAllDecks.", "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\ClientController.cs", 3734);

            if (message.Decks != null)
            {
                foreach (var newDeck in message.Decks)
                {
                    playerData.SetDeck(newDeck);
                    playerData.RetrievedDecks.Add(newDeck.Dbid);
                }
            }

            return true;
        }

        /// <summary>
        /// Updates the equipped id in place. Unlike setDecklist, it does not request the deck,
        /// write it to disk or change CurrentDeck. It returns false when no deck list is held.
        /// </summary>
        private bool handleSetEquippedDeckMessage(SetEquippedDeckMessage message)
        {
            if (playerData.DeckList == null)
                return false;

            playerData.DeckList.Equipped = message.DeckId;

            return true;
        }
        
        /// <summary>
        /// Clears the record of one deck. It returns false when the deck list is missing or empty,
        /// or when GetDeck finds no deck with the id.
        /// </summary>
        private bool handleClearDeckRecordMessage(ClearDeckRecordMessage message)
        {
            if (!XDebug.Verify(playerData.DeckList != null, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\ClientController.cs", 3760))
                return false;
            
            if (!XDebug.Verify(playerData.DeckList.Decks != null, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\ClientController.cs", 3764))
                return false;

            if (!XDebug.Verify(playerData.DeckList.Decks.Count > 0, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\ClientController.cs", 3768))
                return false;

            var deck = GetDeck(message.DeckId);
            if (!XDebug.Verify(deck != null, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\ClientController.cs", 3773))
                return false;

            deck.Record = null;
            return true;
        }

        /// <summary>
        /// Only a valid GUID replaces LoginNotificationGuid; an invalid one leaves the previous
        /// value.
        /// </summary>
        private bool handleLoginNotification(LoginNotificationMessage_FeCl message)
        {
            if (XDebug.Verify(message.LoginNotificationDataGuid.IsValid, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\ClientController.cs", 3784))
                LoginNotificationGuid = message.LoginNotificationDataGuid;

            return true;
        }

        private bool handleDailyMissionClaimMessage(DailyMissionClaimResponse_FeCl message)
        {
            // The response is forwarded only when a daily mission collection exists. Otherwise it
            // is not applied, and the handler returns true either way.
            if (XDebug.Verify(message != null, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\ClientController.cs", 3794))
            {
                if (HasDailyMissionCollection)
                    DailyMissionCollection.HandleDailyMissionClaimResponse(message);
            }

            return true;
        }

        private bool handleDailyMissionRerollResponseMessage(DailyMissionRerollResponse_FeCl message)
        {
            // Same guard as the claim response: the reroll goes nowhere until
            // setDailyMissionCollection has built the collection.
            if (XDebug.Verify(message != null, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\ClientController.cs", 3804))
            {
                if (HasDailyMissionCollection)
                    DailyMissionCollection.HandleDailyMissionRerollResponseMessage(message);
            }

            return true;
        }

        private bool handleNotificationBroadcastMessage(NotificationBroadcastMessage message)
        {
            // The broadcast is shown only when the social manager exists and the text is
            // non-empty. Otherwise nothing is done.
            if (ClientSocialManager.IsInstantiated && !string.IsNullOrEmpty(message.Message))
                ClientSocialManager.Instance.NotifyNotificationBroadcast(message.Localize, message.Message);

            return true;
        }

        private bool handleJoinLeagueMessage(JoinLeague_FeCl message)
        {
            HandleJoinLeague(message.Season, message.League, message.Name, message.RP);
            return true;
        }        

        /// <summary>
        /// In standalone mode the acknowledgement is applied directly to playerData and saved
        /// locally. Otherwise the acknowledgement is sent to the server.
        /// </summary>
        public void AcknowledgeLoginNotification(GUID loginNotificationGuid)
        {
            if (IsStandAlone)
            {
                SLoginNotificationController.AcknowledgeNotification(XDebug.LogInstance, loginNotificationGuid, playerData);
                SaveLocal(false, true);
            }
            else
            {
                Send(new LoginNotificationAcknowledged_ClFe(loginNotificationGuid));
            }
        }
        
        private bool handleGetInventoryMessage(InventoryGetResponse_FeCl message)
        {
            // A null inventory is rejected by the setter's check, but this handler still returns
            // true.
            setInventory(message.Inventory);
            return true;
        }

        private bool handleGetGauntletState(GetGauntletState_FeCl message)
        {
            // As with the inventory, a null state is rejected inside setGauntletState and true is
            // returned regardless.
            setGauntletState(message.GauntletState);
            return true;
        }

        private bool handleGauntletAction(GauntletAction_FeCl message)
        {
            // Returns false when no gauntlet state has been received; otherwise it returns true
            // and changes nothing.
            if (!XDebug.Verify(playerData.GauntletState != null, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\ClientController.cs", 3903))
                return false;

            return true;
        }

        private bool handleGetArenaState(GetArenaState_FeCl message)
        {
            setArenaState(message.ArenaState);
            return true;
        }

        private bool handleArenaAction(ArenaAction_FeCl message)
        {
            if (!XDebug.Verify(playerData.ArenaState != null, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\ClientController.cs", 3921))
                return false;

            // Only the Result action is sent on, with the message cast to the bout result type.
            // Every other action returns true with no change.
            switch (message.Action)
            {
				case ArenaState.EAction.Result:
                    return handleArenaActionResult(message as ArenaActionBoutResult_FeCl);
                default:
                    break;
            }

            return true;
        }

        private bool handleArenaActionResult(ArenaActionBoutResult_FeCl message)
        {
            // The arena state is checked again here, and the result of HandleBoutResult becomes
            // this handler's return value.
            if (!XDebug.Verify(playerData.ArenaState != null, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\ClientController.cs", 3938))
                return false;

            return playerData.ArenaState.HandleBoutResult(message);
        }

        private bool handleSetPlayerProfileData(SetPlayerProfileDataMessage message)
        {
            // The portrait is applied only when it is not GUID.Invalid and a player name is
            // already set. Unlike the snapshot handler, it is not checked against ArtDatabase.
            // onPlayerDataReset then tells listeners about the change.
            if (message.Portrait != GUID.Invalid)
            {
                if (XDebug.Verify(!string.IsNullOrEmpty(playerData.Name), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\ClientController.cs", 3948))
                {
                    playerData.Portrait = message.Portrait;
                    onPlayerDataReset();
                }
            }

            return true;
        }

        private bool handleSetPlayerFlag(SetPlayerFlagMessage message)
        {
            // The whole flag set is replaced, not merged with the current flags.
            if (playerData != null)
                playerData.Flags = message.Flags;

            return true;
        }
        
        private bool handleGuestAccountRegisterPending(GuestAccountRegisterPendingMessage message)
        {
            setPlayerName(message.PlayerName);
            playerData.Email = message.PendingEmail;
            // OR adds the pending-verification flag and keeps every other flag already set.
            playerData.Flags |= PlayerDataStatusFlags.IsAccountPendingVerification;
            
            raiseGuestAccountRegistrationStatusChanged();
            return true;
        }

        private bool handleGuestAccountRegistered(GuestAccountRegisteredMessage message)
        {
            onGuestAccountRegistered();
            return true;
        }
        
        /// <summary>
        /// Clears both the pending and the guest flags and marks the account as having logged in as
        /// registered. It raises the same status event used for the pending step.
        /// </summary>
        private void onGuestAccountRegistered()
        {
            playerData.SetFlag(PlayerDataStatusFlags.IsAccountPendingVerification, false);
            playerData.SetFlag(PlayerDataStatusFlags.IsGuestAccount, false);
            HasRegisteredLoggedIn = true;

            raiseGuestAccountRegistrationStatusChanged();
        }
        
        private void raiseGuestAccountRegistrationStatusChanged()
        {                       
            GuestAccountRegistrationStatusChanged?.Invoke(this, EventArgs.Empty);
        }

        private bool handleExitGameMessage(ExitGameMessage_FeCl message)
        {
            // The game id is cleared only when the exiting account is the local one.
            // GameController is told about every exit, including exits by other accounts.
            if (message.AccountId == AccountId)            
                ClearGameId();
                
            if (GameController.IsInstantiated)
                GameController.Instance.HandleExitGame(message.AccountId);

            return true;
        }

        /// <summary>
        /// Clears the saved state for the given match type, or for all types when it is None. Brawl
        /// and Story share SavedGameState and SavedGameHistory, so clearing either one also removes
        /// the other's save.
        /// </summary>
        void clearInProgressGames(MatchType matchType)
		{
			if (matchType == MatchType.None || matchType == MatchType.Brawl)
			{
                PlayerData.SetFlag(PlayerDataStatusFlags.BrawlGameInProgress, false);
				PlayerData.SavedGameState = null;
				PlayerData.SavedGameHistory = null;
			}

			if (matchType == MatchType.None || matchType == MatchType.Story)
			{
				PlayerData.SetFlag(PlayerDataStatusFlags.StoryGameInProgress, false);
				PlayerData.SavedGameState = null;
				PlayerData.SavedGameHistory = null;
                // Only the Story branch also resets InProgressGuid; the Brawl branch leaves it.
                PlayerData.InProgressGuid = GUID.Invalid;
			}

			if (matchType == MatchType.None || matchType == MatchType.Puzzle)
			{
				PlayerData.SetFlag(PlayerDataStatusFlags.PuzzleGameInProgress, false);
				PlayerData.SavedPuzzleState = null;
				PlayerData.InProgressPuzzleGuid = GUID.Invalid;
			}

			// Whatever the match type, the history is pruned when one is held.
			if (PlayerData.MatchHistory != null)
				PlayerData.MatchHistory.Prune(3100);

			// Runs last, after the flags and saved states for the chosen types have been cleared.
			resetSaveState(true);
		}
		
        /// <summary>
        /// Without player data nothing is cleared, but true is still returned. MatchType.None
        /// clears the Brawl, Story and Puzzle saves together.
        /// </summary>
        private bool handleResetSaveStateMessage(ResetSaveStateMessage message)
        {
            if (!XDebug.Verify(HasPlayerData, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\ClientController.cs", 4055))
                return true;

            clearInProgressGames(message.MatchType);
            return true;
        }
    }
}
