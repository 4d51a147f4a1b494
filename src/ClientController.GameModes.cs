/*
 * Covers the client's game-mode flows: loading the site configuration with retries, starting
 * brawl, practice, puzzle and story matches, gauntlet and arena bouts, joining and cancelling the
 * matchmaking queue, and sending in-game actions and events. Most public entry points check login
 * and, if a game is running, call SendExitGame with a callback; the matching *Connected method
 * runs in that callback, so the start message is sent after the exit reply. Standalone mode skips
 * the server: story builds a GameSetup locally and loads the combat scene, and matchmaking fakes
 * server replies on timers. The flows share gameState, matchMakingData, playerData and the
 * event-throttle fields.
 */
using System;
using System.Collections;
using System.Linq;
using System.Text;

using UnityEngine;
using UnityEngine.Networking;

using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg {

public partial class ClientController : GlobalSingleton<ClientController>
{
	/// <summary>
	/// Coroutine that resolves a SiteConfig and reports it once, at the end, with an error key.
	/// Standalone uses the local instance and a cached ServerInstance skips the network. Otherwise
	/// it makes up to retryMax requests and waits retryDelay after each failure. With retryMax of
	/// zero or less no request is made and the callback receives (null, null).
	/// </summary>
	private IEnumerator getSiteConfig(int retryMax, System.TimeSpan retryDelay, Action<SiteConfig, string> callback)
	{
		SiteConfig siteConfig = null;
		// Stays null on success; after repeated failures it holds the key from the last attempt
		// only.
		string error = null;

		if (IsStandAlone) {
			siteConfig = SiteConfig.Instance;
		}
		else if (SiteConfig.ServerInstance != null) {
			siteConfig = SiteConfig.ServerInstance;
		}
		else {
			var query = new StringBuilder();
			// The query is built once and reused for every attempt.
			HttpUtil.AppendUrlKeyValue(query, "Version", "0.16.1.18");
			HttpUtil.AppendUrlKeyValue(query, "Platform", Application.platform.ToString());

			int retryCount = 0;
			// Example: retryMax 3 with every attempt failing gives three requests and three waits,
			// including one after the last attempt, before the callback runs.
			while (retryCount < retryMax && siteConfig == null) {

				// Rebuilt on each attempt, so it reads the current SiteConfigUrl every time.
				var uri = MTSingleton<ClientSettings>.Instance.SiteConfigUrl + "?" + query;

				XDebug.Log("Attempt get site config: {0} retry:{1}", uri, retryCount);

				// The using block disposes each request before the retry wait, whether the attempt
				// succeeded or failed.
				using (var request = UnityWebRequest.Get(uri)) {

					yield return request.SendWebRequest();

					// Network failures map to "MainMenu_ConnectFailed"; HTTP and parse failures
					// map to "InternalError".
					if (!request.isNetworkError) {
						if (!request.isHttpError) {
							var response = request.downloadHandler.text;
							string parseError;
							if (Json.Parse(response, out siteConfig, out parseError)) {
								// Caching here lets later calls take the ServerInstance branch
								// without a request; the error is also cleared so an earlier
								// failed attempt does not leak into a successful result.
								SiteConfig.ServerInstance = siteConfig;
								error = null;
								XDebug.Log("Successfully parsed site config: {0}", response);
								configureServerAddressInitial();
							}
							else {
								error = "InternalError";
								XDebug.LogWarning("Failed to parse site config: {0}", parseError);
							}
						}
						else {
							error = "InternalError";
							XDebug.LogWarning("Failed to get SiteConfig: {0} HttpError: {1}", uri, request.error);
						}
					}
					else {
						error = "MainMenu_ConnectFailed";
						XDebug.LogWarning("Failed to get SiteConfig: {0} NetworkError: {1}", uri, request.error);
					}
				}

				if (siteConfig == null) {
					yield return new WaitForSeconds((float)retryDelay.TotalSeconds);
					++retryCount;
				}
			}
		}

		if (callback != null) {
			callback(siteConfig, error);
		}
	}

	#region PvE matches
	/// <summary>
	/// Sets gameState before sending. Demo mode sends a demo start with no deck; otherwise
	/// getDeckAndStartGame runs first, and the lambda reads the equipped deck only when it runs,
	/// after the deck is available.
	/// </summary>
	private void beginSinglePlayerBrawlConnected()
	{
		gameState = GameState.StartingGame_SP;
		if (Globals.DemoMode) {
			Send(new StartSinglePlayerDemoGameMessage_ClFe(GUID.Invalid));
		}
		else {
			getDeckAndStartGame(() => {
				Send(new StartSinglePlayerGameMessage_ClFe(MatchType.Brawl, GUID.Invalid, playerData.DeckList.Equipped));
			});
		}
	}

	/// <summary>
	/// Same flow as brawl, but the start message also carries practiceDeckId.
	/// </summary>
	private void beginSinglePlayerPracticeConnected(DBID practiceDeckId)
	{
		gameState = GameState.StartingGame_SP;
		if (Globals.DemoMode) {
			Send(new StartSinglePlayerDemoGameMessage_ClFe(GUID.Invalid));
		}
		else {
			getDeckAndStartGame(() => {
				Send(new StartSinglePlayerGameMessage_ClFe(MatchType.Practice, GUID.Invalid, playerData.DeckList.Equipped, practiceDeckId));
			});
		}
	}

	/// <summary>
	/// Runs only when the puzzle data exists and the player is logged in. Unlike the brawl path it
	/// neither sets gameState nor fetches a deck; the message carries the puzzle guid with
	/// DBID.Invalid.
	/// </summary>
	public void BeginPuzzleGame(GUID puzzleGuid)
	{
		if (XDebug.Verify(WorldDatabase.GetPuzzleData(puzzleGuid) != null)) {
			if (IsLoggedIn) {
				sceneStack.SetSubscene("MainMenu2", "Puzzle", puzzleGuid);
				Send(new StartSinglePlayerGameMessage_ClFe(MatchType.Puzzle, puzzleGuid, DBID.Invalid));
			}
			else {
				XDebug.Verify(false, "startPuzzle() - Not logged in!");
			}
		}
	}

	/// <summary>
	/// Installed as gameSetup.SaveFunc for standalone story. It stores cloned snapshots of the game
	/// and its history, saves locally, then returns StandAloneSaveAdapter's result.
	/// </summary>
	private bool standAloneSaveGameStateAdapter(SGame sgame, GameHistory history)
	{
		SavedGameState = sgame.Clone();
		SavedGameHistory = history.Clone();
		SaveLocal(saveMob: true);
		return StandAloneSaveAdapter(sgame, history);
	}

	/// <summary>
	/// Keeps only the game state; the history argument is ignored and null is forwarded.
	/// </summary>
	private bool standAloneSavePuzzleStateAdapter(SGame sgame, GameHistory history)
	{
		SavedPuzzleState = sgame.Clone();
		SaveLocal(saveMob: true);
		return StandAloneSaveAdapter(sgame, null);
	}

	public void ContinueSavedGame(Action onFail)
	{
		continueSavedGameConnected(MatchType.None, onFail);
	}

	public void ContinueSavedPuzzle(Action onFail)
	{
		continueSavedGameConnected(MatchType.Puzzle, onFail);
	}

	/// <summary>
	/// Fails at once through onFail when not logged in. The registered handler reacts only to Error
	/// replies, clearing in-progress games of matchType before calling onFail; any other reply is
	/// ignored here. The token in ResumeGameMessage ties the reply to this handler.
	/// </summary>
	private void continueSavedGameConnected(MatchType matchType, Action onFail)
	{
		if (!XDebug.Verify(Instance.IsLoggedIn)) {
			if (onFail != null) {
				onFail();
			}
			return;
		}
		var callbackToken = RegisterMessageHandler(this, (untypedMessage, callbackContext) => {
			var messageType = untypedMessage.EMessage;
			switch (messageType) {
			case EMessage.Error:
				clearInProgressGames(matchType);
				if (onFail != null) {
					onFail();
				}
				break;
			}
		});
		Send(new ResumeGameMessage_ClFe(callbackToken, matchType));
	}

	/// <summary>
	/// Returns false on every path, including a successful start.
	/// </summary>
	public bool BeginSinglePlayerBrawl()
	{
		if (IsLoggedIn) {
			if (IsInGame) {
				SendExitGame((msg, t) => beginSinglePlayerBrawlConnected());
			}
			else {
				beginSinglePlayerBrawlConnected();
			}
		}
		else {
			XDebug.Verify(false, "BeginAiGame() - Not logged in!");
		}
		return false;
	}

	public bool BeginSinglePlayerPractice(DBID deckId)
	{
		// Stored before the login check, so it is updated even when the start is refused.
		PracticeDeckId = deckId;
		if (IsLoggedIn) {
			if (IsInGame) {
				SendExitGame((msg, t) => beginSinglePlayerPracticeConnected(deckId));
			}
			else {
				beginSinglePlayerPracticeConnected(deckId);
			}
		}
		else {
			XDebug.Verify(false, "BeginAiGame() - Not logged in!");
		}
		return false;
	}

	/// <summary>
	/// Returns null on mob, without mission state, or when no combat mission is in progress.
	/// </summary>
	public MissionData GetCurrentStoryMission() {
		if(IsMob || !XDebug.Verify(HasMissionState)) {
			return null;
		}
		if (playerData.Missions.HasCombatMission) {
			return playerData.Missions.GetFirstInProgress(true);
		}
		return null;
	}
	#endregion

	#region Story mode
	/// <summary>
	/// GUID.Invalid selects the first in-progress combat mission; any other guid is looked up in
	/// WorldDatabase. The mission must be in progress or complete, so finished missions can be
	/// replayed. Every failed check returns null.
	/// </summary>
	private GameSetup buildStandAloneStory(GUID mission)
	{
		if (!XDebug.Verify(HasMissionState)) {
			return null;
		}

		MissionData missionData = null;
		if (mission == GUID.Invalid) {
			if (!XDebug.Verify(playerData.Missions.HasCombatMission)) {
				return null;
			}
			missionData = playerData.Missions.GetFirstInProgress(true);
		}
		else {
			missionData = MTSingleton<WorldDatabase>.Instance.GetMission(mission);
		}
		if (!XDebug.Verify(missionData != null)) {
			return null;
		}

		// From here on the resolved guid is used, so the in-progress and complete checks see the
		// real mission even when GUID.Invalid was passed.
		mission = missionData.Guid;

		var inProgress = playerData.Missions.IsInProgress(mission);
		var complete = playerData.Missions.IsComplete(mission);
		if (!XDebug.Verify(inProgress || complete)) {
			return null;
		}

		// Each build gets a new RNG from CreateRng.
		var gameSetup = MissionController.BuildGameSetup(CreateRng(), GameSettings, AccountId, playerData.Level, playerData.Difficulty, missionData, MTSingleton<Localization>.Instance.language);
		if (!XDebug.Verify(gameSetup != null)) {
			return null;
		}
		return gameSetup;
	}

	/// <summary>
	/// Sends the mission guid as given, which is GUID.Invalid when started from the story reel.
	/// </summary>
	private void beginStoryMissionConnected(GUID mission)
	{
		gameState = GameState.StartingGame_SP;
		if (Globals.DemoMode) {
			Send(new StartSinglePlayerDemoGameMessage_ClFe(GUID.Invalid));
		}
		else {
			if (!XDebug.Verify(HasMissionState)) {
				return;
			}
			getDeckAndStartGame(() => {
				Send(new StartSinglePlayerGameMessage_ClFe(MatchType.Story, mission, DBID.Invalid));
			});
		}
	}

	//start story mission from story reel
	public bool BeginStoryMission(int sceneval) {
		return beginStoryMission(GUID.Invalid, false, sceneval);
	}


	//start story mission from in game marker
	public bool BeginStoryMission(GUID mission, int sceneval)
	{
		// continue from where you left off in a story mission by clicking the marker above the brain
		return beginStoryMission(mission, false, sceneval);
	}

	public bool BeginStoryMission(MissionData mission) {
		// The mission's Chapter is used as sceneval.
		return BeginStoryMission(mission.Guid, mission.Chapter);
	}

	public bool RetryStoryMission(GUID mission, int sceneval)
	{    
		// retry story mission has happened typically from the pause menu in game for a story mission.
		// however missions can be retried from the missions page for missions complete
		return beginStoryMission(mission, true, sceneval);
	}

	/// <summary>
	/// The retry flag is written to CombatSceneParameters, creating it if needed, before any branch
	/// runs, so it is set even when the start fails. Returns false only when the standalone build
	/// fails; the server path returns true before the server answers.
	/// </summary>
	private bool beginStoryMission(GUID mission, bool storyModeMissionRetry, int sceneval)
	{
		// Initialize mission retry status
		GlobalSingleton<CombatSceneParameters>.GetOrCreateInstance().IsStoryModeMissionRetry = storyModeMissionRetry;

		if (IsStandAlone) {
			var gameSetup = buildStandAloneStory(mission);
			if (!XDebug.Verify(gameSetup != null)) {
				return false;
			}
			// Standalone order: reset saves, flag the story game in progress, record the mission,
			// attach the save adapter, then load the combat scene with the local player's index.
			resetSaveState(false);
			Instance.SetPlayerDataFlag(PlayerDataStatusFlags.StoryGameInProgress, true);
			playerData.InProgressGuid = mission;
			gameSetup.SaveFunc = standAloneSaveGameStateAdapter;
			loadCombatScene(gameSetup, "Story", sceneval, getPlayerIndex(gameSetup, AccountId));
		}
		else if (IsInGame) {
			SendExitGame((msg, t) => beginStoryMissionConnected(mission));
		}
		else {
			beginStoryMissionConnected(mission);
		}
		return true;
	}
	#endregion

	#region Gauntlet
	/// <summary>
	/// Requires the gauntlet to be OnDeck, the stage below the level's stage count, a valid deck
	/// and a login; each failed check reports false through onComplete. Example: in a level with 5
	/// stages, stages 0–4 pass and stage 5 fails.
	/// </summary>
	public void BeginGauntletBout(Action<bool> onComplete)
	{
		if (!XDebug.Verify(Instance.HasGauntletState && Instance.GauntletState.State == GauntletState.EState.OnDeck)) {
			doOnComplete(onComplete, false);
			return;
		}
		if (!XDebug.Verify(Instance.GauntletState.Stage < MTSingleton<WorldDatabase>.Instance.gauntletdb.GetNumStagesInLevel(Instance.GauntletState.Level))) {
			doOnComplete(onComplete, false);
			return;
		}
		if (!XDebug.Verify(Instance.GauntletState.IsDeckValid)) {
			doOnComplete(onComplete, false);
			return;
		}
		
		if (XDebug.Verify(Instance.IsLoggedIn)) {
			if (IsInGame) {
				SendExitGame((msg, t) => beginGauntletBoutConnected(onComplete));
			}
			else {
				beginGauntletBoutConnected(onComplete);
			}
		}
		else {
			doOnComplete(onComplete, false);
		}
	}

	private void beginGauntletBoutConnected(Action<bool> onComplete)
	{
		// The reply counts as success only if it is GauntletActionNextBout_FeCl with Action Next
		// and non-null GameSetup, Stage and GauntletState. In that case the setup is applied and
		// the bout advanced; any other reply reports false.
		var callbackToken = Instance.RegisterMessageHandler(this, (untypedMessage, callbackContext) => {
			var message = untypedMessage as GauntletActionNextBout_FeCl;
			var success = message != null && message.Action == GauntletState.EAction.Next
				&& message.GameSetup != null && message.Stage != null && Instance.GauntletState != null;
			if (success) {
				Instance.SetGameSetup(message.GameSetup);
				Instance.GauntletState.HandleNextBout(message.Stage);
			}
			doOnComplete(onComplete, success);
		});
		Instance.Send(new GauntletAction_ClFe(callbackToken, GauntletState.EAction.Next, Instance.GauntletState.Stage));
	}
	#endregion

	#region Arena
	/// <summary>
	/// Cancels any queue and any outgoing or accepted challenge before the checks, so these are
	/// dropped even when a check then fails. Stage must be below 9, so stages 0–8 pass. Returns
	/// true once the exit or start is under way.
	/// </summary>
	public bool BeginArenaBout(ulong token)
	{
		CancelMatchQueue();
		Challenge challenge;
		Challenger challenger;
		if (GetActiveChallengeState(out challenge, out challenger)) {
			if (challenge != null) {
				GlobalSingleton<ClientSocialManager>.Instance.CancelChallenge(challenge.MatchGroupId);
			}
			if (challenger != null && challenger.Accepted) {
				GlobalSingleton<ClientSocialManager>.Instance.DeclineChallenge(challenger.Other.AccountId);
			}
		}

		if (!XDebug.Verify(HasArenaState && ArenaState.State == ArenaState.EState.OnDeck)) {
			return false;
		}
		if (!XDebug.Verify(ArenaState.Stage < 9)) {
			return false;
		}
		if (!XDebug.Verify(ArenaState.IsDeckValid)) {
			return false;
		}
		if (!XDebug.Verify(IsLoggedIn)) {
			return false;
		}
		if (IsInGame) {
			SendExitGame((msg, t) => beginArenaBoutConnected(token));
		}
		else {
			beginArenaBoutConnected(token);
		}
		return true;
	}

	private void beginArenaBoutConnected(ulong token)
	{
		// Arena bouts reuse the matchmaking data with an entry time, so they are tracked like a
		// queued match.
		ClearMatchMakingData();
		matchMakingData.matchType = MatchType.Arena;
		matchMakingData.matchQueueEnterTime = XTime.Milliseconds;
		Instance.Send(new ArenaAction_ClFe(token, ArenaState.EAction.Next, Instance.ArenaState.Stage));
	}
	#endregion

	#region Matchmaking
	/// <summary>
	/// Records a challenge match's type, entry time, group and deck without sending anything.
	/// </summary>
	private void beginMatchmakingQueueChallenge(MatchType matchType, DBID matchGroupId, DBID matchDeckId)
	{
		ClearMatchMakingData();
		matchMakingData.matchType = matchType;
		matchMakingData.matchQueueEnterTime = XTime.Milliseconds;
		matchMakingData.matchGroupId = matchGroupId;
		matchMakingData.matchDeckId = matchDeckId;
	}

	/// <summary>
	/// Clears any earlier queue or on-deck match, turns on matchmaking music, drops challenges and
	/// resets matchmaking data. Standalone fakes an enter-queue reply after 1 s and a match-on-deck
	/// reply after 2 s; each goes through handleMessageLoggedIn and then the callback.
	/// </summary>
	public void JoinMatchmakingQueue(MatchType matchType, ulong token, Action<NetMessage, ResponseTable.CallbackContext> callback, DBID deckId)
	{
		if (IsMatchOnDeck || InMatchQueue) {
			CancelMatchQueue();
		}

		GlobalSingleton<AudioData>.Instance.MusicController.SetMatchmaking(true);

		Challenge challenge;
		Challenger challenger;
		if (GetActiveChallengeState(out challenge, out challenger)) {
			if (challenge != null) {
				GlobalSingleton<ClientSocialManager>.Instance.CancelChallenge(challenge.MatchGroupId);
			}
			if (challenger != null && challenger.Accepted) {
				GlobalSingleton<ClientSocialManager>.Instance.DeclineChallenge(challenger.Other.AccountId);
			}
		}
		ClearMatchMakingData();
		matchMakingData.matchType = matchType;
		matchMakingData.matchQueueEnterTime = XTime.Milliseconds;
		// Enter the match
		if (IsStandAlone) {
			// imitate server messages on timers
			MonoBehaviourUtil.DoAfterDelay(this, 1.0f, () => {
				// The deck is chosen when the timer fires: the given deckId if valid, else the
				// equipped deck.
				matchMakingData.matchDeckId = deckId.IsValid
					? deckId
					: playerData.EquippedDeckId;
				var enterQ = new EnterMatchmakingQueue_FeCl(token, DBID.Generate(DBID.Class.Other), matchType, 4500, matchMakingData.matchDeckId);
				handleMessageLoggedIn(enterQ);
				callback(enterQ, new ResponseTable.CallbackContext(0, XTime.Milliseconds));
			});
			MonoBehaviourUtil.DoAfterDelay(this, 2.0f, () => {
				var msg = new MatchOnDeck_FeCl(token, DBID.Generate(DBID.Class.Other), DBID.Generate(DBID.Class.Game), matchType, 2, 1000, true);
				handleMessageLoggedIn(msg);
				callback(msg, new ResponseTable.CallbackContext(0, XTime.Milliseconds));
			});
		}
		else {
			if (Globals.DemoMode) {
				Send(new EnterMatchmakingQueueDemo_ClFe(DBID.Generate(DBID.Class.Other), matchType, GUID.Invalid));
			}
			else {
				// need the prebuilt deck for match making
				getDeckListAndDo(() => {
					// The deck fetch completes later; this check skips the send if the queue's
					// match type no longer equals matchType or no deck list is present.
					if (XDebug.Verify(HasDecklist && MatchQueueMatchType == matchType)) {
						matchMakingData.matchDeckId = deckId.IsValid
							? deckId
							: playerData.EquippedDeckId;
						Send(new EnterMatchmakingQueue_ClFe(token, matchType, matchMakingData.matchDeckId, GetPlayerPrefs_GetMatchFlags(matchType)));
					}
				});
			}
		}
	}
	// the player in the matchmaking queue was matched to play and must either accept or deny the match
	public void MatchReady(bool value)
	{
		if (XDebug.Verify(IsMatchOnDeck)) {
			// Set to true for both accept and decline; value is what the server receives.
			matchMakingData.localPlayerReady = true;
			Send(new MatchOnDeck_ClFe(matchMakingData.onDeckGameId, value));
		}
	}

	/// <summary>
	/// Informs the server only when connected: it declines an on-deck match the player hasn't
	/// answered, or else cancels the queue session. Music and LookingForMatchTime are updated every
	/// time. The Cancelled event fires only if something was active, with the match type captured
	/// before the data is cleared.
	/// </summary>
	public void CancelMatchQueue()
	{
		GlobalSingleton<AudioData>.Instance.MusicController.SetMatchmaking(false);
		if (!IsStandAlone && IsLoggedIn) {
			if (IsMatchOnDeck && !MatchLocalPlayerReady) {
				Send(new MatchOnDeck_ClFe(matchMakingData.onDeckGameId, false));
			}
			else if (InMatchQueue) {
				Send(new CancelMatchmakingQueue_ClFe(matchMakingData.matchSessionId));
			}
		}
		LookingForMatchTime = Time.time;
		if (IsMatchOnDeck || InMatchQueue) {
			var matchType = matchMakingData.matchType;
			ClearMatchMakingData();
			OnMatchMakingDataChanged?.Invoke(MatchMakingEvent.Cancelled, matchType);
		}
	}

	/// <summary>
	/// Checks the current outgoing challenge first, then accepted challengers with a valid account;
	/// MatchType.None matches any type. On true exactly one out value is set, so when both exist
	/// only the challenge is returned.
	/// </summary>
	public static bool GetActiveChallengeState(out Challenge challenge, out Challenger challenger, MatchType matchType = MatchType.None)
	{
		challenge = null;
		challenger = null;
		if (IsInstantiated && Instance.Social != null) {
			if (Instance.Social.CurrentChallenge != null) {
				if (matchType == MatchType.None || Instance.Social.CurrentChallenge.MatchType == matchType) {
					challenge = Instance.Social.CurrentChallenge;
					return true;
				}
			}
			if (Instance.Social.Challengers != null) {
				challenger = Instance.Social.Challengers.Values.ToList().Find(entry => {
					if (entry.Other.AccountId != DBID.Invalid) {
						if (matchType == MatchType.None || entry.MatchType == matchType) {
							return entry.Accepted;
						}
					}
					return false;
				});
				if (challenger != null) {
					return true;
				}
			}
		}
		return false;
	}
	#endregion

	/// <summary>
	/// Drops every OnDisconnect subscriber.
	/// </summary>
	private void clearCallbacks()
	{
		this.OnDisconnect = null;
	}

	public void PushScene(string scene, string subscene = null)
	{
		// Removing first keeps the scene in the stack only once, at the top.
		sceneStack.Remove(scene);
		sceneStack.Push(scene, subscene);
	}

	#region Settings callbacks
	/// <summary>
	/// Updates playerData.Email only on SuccessMessage. The callback gets null on success, the
	/// server error on ErrorMessage, and "InternalError" for any other reply.
	/// </summary>
	public void ChangeEmail(string email, Action<string> callback)
	{
		var callbackToken = RegisterMessageHandler(this, (untypedResponse, callbackContext) => {
			var success = untypedResponse as SuccessMessage;
			if (success != null) {
				playerData.Email = email;
				callback(null);
				return;
			}
			var errResponse = untypedResponse as ErrorMessage;
			if (errResponse != null) {
				callback(errResponse.Error);
				return;
			}
			XDebug.Verify(false, "Unhandled response: {0}", untypedResponse);
			callback("InternalError");
		});
		Send(new ChangeEmailMessage_ClFe(callbackToken, email, MTSingleton<Localization>.Instance.language));
	}
	#endregion

	/// <summary>
	/// Clears the flag and every card's new mark locally, then persists the change with a local
	/// save in standalone or a server message otherwise.
	/// </summary>
	public void ClearNewCards()
	{
		SetPlayerDataFlag(PlayerDataStatusFlags.HasNewCards, false);
		foreach (var entry in Collection) {
			Collection.SetIsNew(entry.Key, false);
		}
		if (IsStandAlone) {
			SaveLocal(saveMob: true);
		}
		else {
			Send(new ClearNewCardsMessage());
		}
	}

	/// <summary>
	/// Acts only while the GameController is live and the setup includes the local account. The
	/// enter message needs a login, but match history and social processing still run offline.
	/// </summary>
	public void EnterGame(GameSetup gameSetup)
	{
		if (SceneSingleton<GameController>.Instance.IsLive) {
			if (gameSetup.GetPlayer(AccountId) == null) {
				return;
			}

			if (IsLoggedIn) {
				Send(new EnterGameMessage(this.GameId));
			}

			if (PlayerData.MatchHistory != null) {
				PlayerData.MatchHistory.EnterGame(gameSetup, AccountId, false);
			}
			GlobalSingleton<ClientSocialManager>.Instance.ProcessGameSetup(gameSetup);
		}
	}

	/// <summary>
	/// Does nothing unless gameState is InGame, in which case action never runs. The token is 0
	/// when there is no action. Standalone registers the handler but sends no message; the game id
	/// is cleared either way.
	/// </summary>
	public void SendExitGame(Action<NetMessage, ResponseTable.CallbackContext> action = null)
	{
		if (gameState == GameState.InGame) {
			var callbackToken = 0ul;
			if (action != null) {
				callbackToken = RegisterMessageHandler(this, (untypedResponse, callbackContext) => {
					action(untypedResponse, callbackContext);
				});
			}
			if (!IsStandAlone) {
				Send(new ExitGameMessage_ClFe(callbackToken, this.GameId));
			}
			ClearGameId();
		}
	}

	/// <summary>
	/// Returns 0 when not in a game, otherwise the token of the sent action.
	/// </summary>
	public ulong SendGameAction(int index, int player, GameAction action, uint prechecksum, uint postchecksum, int movesConsidered)
	{
		if (!IsInGame) {
			return 0;
		}
		var token = GetResponseToken();
		Send(new GameActionMessage(token, GameId, index, player, action, prechecksum, postchecksum, GameSyncCounter, movesConsidered));
		return token;
	}

	public ulong SendGameEvent(IGameEvent gameEvent)
	{
		if (!IsInGame) {
			return 0;
		}
		// Leaky bucket: the level drains by ClientEventThrottle every 60 s of unscaled time,
		// floored at 0, and each event adds its ThrottleCost before the check, including events
		// that are then dropped. Example: with a limit of 60 the level drains 1 per second, so 61
		// cost-1 events in one instant drop the last.
		var elapsed = Time.unscaledTime - lastGameEventThrottle;
		currentGameEventThrottle = XMath.Max(0, currentGameEventThrottle - elapsed * GameSettings.ClientEventThrottle / 60f);
		lastGameEventThrottle = Time.unscaledTime;
		currentGameEventThrottle += gameEvent.ThrottleCost;

		// Throttle event if enough messages are sent too quickly
		if (currentGameEventThrottle > GameSettings.ClientEventThrottle) {
			return 0;
		}

		var token = GetResponseToken();
		// Limit unimportant game events to reduce overhead
		if (gameEvent.IsNetReliable()) {
			Send(new GameEventMessage(token, GameId, gameEvent));
		}
		else {
			SendUnreliable(new GameEventMessage(token, GameId, gameEvent));
		}
		return token;
	}

	/// <summary>
	/// Calls onComplete only when it is non-null and always returns value.
	/// </summary>
	private bool doOnComplete(Action<bool> onComplete, bool value)
	{
		if (XDebug.Verify(onComplete != null)) {
			onComplete(value);
		}
		return value;
	}
}
}
