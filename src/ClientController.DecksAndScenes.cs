/*
 * Handles deck retrieval and editing, gauntlet and arena state requests, and scene and menu
 * transitions, including entry into the combat scene. In standalone mode the deck operations go to
 * LocalPlayerSave; otherwise they send messages, and replies come back through callbacks
 * registered with RegisterMessageHandler. Scene changes go through LoadScene, which may first fade
 * out via FullScreenOverlay, then clears callbacks, removes the scene from sceneStack and loads
 * the scene's asset path. Combat loads first fill the shared CombatSceneParameters instance and
 * then record a subscene under "MainMenu2" on sceneStack, from where LoadLastScene can later pick
 * it up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BrisaTec;
using BrisaTec.Util;
using Microsoft.Win32;
using static Moona.MUtil;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Debug = BrisaTec.XDebug;
using static BrisaTec.Ccg.AssetBundleLoader;
using Object = UnityEngine.Object;

namespace BrisaTec.Ccg
{
	public partial class ClientController : GlobalSingleton<ClientController> {
		#region Decks
		// Notification that all decks are up to date
		private void getAllDecksHasDecklist(Action<bool> onRetrieveDecks = null) {
			if (!Debug.Verify(IsLoggedIn) && onRetrieveDecks != null) {
				onRetrieveDecks(false);
			}
			if (HasAllDecks) {
				onRetrieveDecks?.Invoke(true);
			}
			// The reply handler reports true when every listed deck is already retrieved or when
			// the reply is an AllDecksDataMessage; any other reply type reports false.
			GetAllDecksMessage getAllDecksMessage = new GetAllDecksMessage(RegisterMessageHandler(this,
				(msg, issuetime) => {
					if (onRetrieveDecks != null) {
						AllDecksDataMessage s = msg as AllDecksDataMessage;
						onRetrieveDecks(HasAllDecks || s != null);
					}
				}
			));

			// Put all the known decks into the list
			foreach (var addId in playerData.RetrievedDecks) {
				getAllDecksMessage.Known.Add(addId);
			}
			Send(getAllDecksMessage);
		}

		/// <summary>
		/// Runs in up to three stages: a local load, then the decklist fetch through
		/// getDeckListAndDo, then the full deck request in getAllDecksHasDecklist. If
		/// getDeckListAndDo returns false, the caller gets false at once.
		/// </summary>
		public void RetrieveAllDecks(Action<bool> onRetrieveDecks = null) {
			// They might already be local
			if (loadLocal()) {
				onRetrieveDecks?.Invoke(HasAllDecks);
				return;
			}
			if (!getDeckListAndDo(() => {
				if (!BrisaTec.XDebug.Verify(HasDecklist)) {
					onRetrieveDecks?.Invoke(false);
				}
				else {
					getAllDecksHasDecklist(onRetrieveDecks);
				}
			})) {
				onRetrieveDecks?.Invoke(false);
			}
		}

		/// <summary>
		/// A deck with no digest counts as usable; only a digest found with IsEquippable false
		/// makes this return false.
		/// </summary>
		public bool IsDeckUsable(DBID deckId) {
			if (!BrisaTec.XDebug.Verify(HasDecklist)) {
				return false;
			}
			DeckDigest digest = DeckDigests.Find((ii) => ii.Dbid == deckId);
			return digest == null || digest.IsEquippable;
		}
		/// <summary>
		/// Gives false when there is no equipped digest, because null never equals true.
		/// </summary>
		public bool IsEquippedDeckUsable => EquippedDigest?.IsEquippable == true;
		public bool HasDigest(DBID deckId) => DeckList != null && DeckList.FindIndex(deckId) >= 0;
		public bool HasDeck(DBID deckId) => playerData.RetrievedDecks.Contains(deckId);
		/// <summary>
		/// Gives false for a missing decklist. Gives true when every listed deck id is in
		/// RetrievedDecks, which includes an empty Decks list.
		/// </summary>
		public bool HasAllDecks {
			get {
				if (playerData.DeckList == null || playerData.DeckList.Decks == null) {
					return false;
				}
				foreach (Deck d in playerData.DeckList.Decks) {
					if (!playerData.RetrievedDecks.Contains(d.Dbid)) {
						return false;
					}
				}
				return true;
			}
		}

		public void RetrievePlayerModifiers() {
			if (loadLocal()) {
				return;
			}
			BrisaTec.XDebug.LogError("RetrievePlayerModifiers: NYI");
		}

		/// <summary>
		/// In online mode the new deck carries DBID.Invalid and invalid GUIDs. Nothing here stores
		/// it; it must be passed to SaveDeck.
		/// </summary>
		public Deck CreateDeck(string name) {
			if (IsStandAlone) {
				return LocalPlayerSave.CreateDeck(name);
			}
			Deck deck = new Deck(
				DBID.Invalid,
				name,
				Globals.NewDeckArt,
				new DeckCardback(),
				0,
				XTime.Seconds,
				0,
				DeckFlags.None,
				BrisaTec.GUID.Invalid,
				BrisaTec.GUID.Invalid,
				0,
				null);
			deck.CheckDefaultEquippedPlayerModifiers();
			return deck;
		}

		public bool CopyDeck(int index, string name) {
			if (IsStandAlone) {
				// LocalPlayerSave.CopyDeck gives a negative value on failure, so any index of 0 or
				// more counts as success.
				return (LocalPlayerSave.CopyDeck(index, name) >= 0) ? true : false;
			}
			BrisaTec.XDebug.LogError("CopyDeck: NYI");
			return false;
		}

		/// <summary>
		/// In standalone mode the deck is validated and time-stamped before saving. Its id is then
		/// added to RetrievedDecks, so HasAllDecks and HasDeck count it without a server round
		/// trip.
		/// </summary>
		public void SaveDeck(Deck deck, Action onComplete = null) {
			if (IsStandAlone) {
				deck.Validate(XDebug.LogInstance, AccountId, IPlayerData, null, null, true, IsMob, GameSettings);
				deck.LastModified = XTime.Seconds;
				LocalPlayerSave.SaveDeck(deck);
				SaveLocal(true, true);
				playerData.RetrievedDecks.Add(deck.Dbid);
				onComplete?.Invoke();
			}
			else if (Debug.Verify(deck != null)) {
				// onComplete runs for any reply, even a null one or one of another type.
				// LastEditedDeck changes only for a SaveDeck reply with a valid DeckId. If deck is
				// null, nothing is sent and onComplete never runs.
				var context = RegisterMessageHandler(
					this,
					(untypedMessage, callbackContext) => {
						if (untypedMessage != null && untypedMessage.EMessage == EMessage.SaveDeck) {
							SaveDeckMessage_FeCl message = untypedMessage as SaveDeckMessage_FeCl;
							if (Debug.Verify(message != null && message.DeckId != DBID.Invalid)) {
								LastEditedDeck = message.DeckId;
							}
						}
						onComplete?.Invoke();
					}
				);
				var message = new SaveDeckMessage_ClFe(context, deck);
				Send(message);
			}
		}

		public void SaveLocal(bool saveMob = false, bool triggerUpdate = true) {
		}

		/// <summary>
		/// Returns true on every path. Online, the deck is removed from the local decklist straight
		/// after sending, without waiting for a reply.
		/// </summary>
		public bool DeleteDeck(DBID deckId) {
			if (IsStandAlone) {
				LocalPlayerSave.DeleteDeck(deckId);
			}
			else if (BrisaTec.XDebug.Verify(deckId != DBID.Invalid)) {
				Send(new DeleteDeckMessage(deckId));
				if (PlayerData.DeckList != null) {
					PlayerData.DeckList.Remove(deckId);
				}
			}
			return true;
		}

		/// <summary>
		/// An invalid id is rejected before either mode touches LocalPlayerSave or the decklist.
		/// </summary>
		public bool SetEquippedDeck(DBID deckId) {
			if (deckId == DBID.Invalid) {
				return false;
			}
			if (IsStandAlone) {
				if (XDebug.Verify(LocalPlayerSave != null)) {
					bool result = LocalPlayerSave.SetEquippedDeck(deckId);
					playerData.DeckList.Equipped = deckId;
					SaveLocal();
					LastEditedDeck = deckId;
					return result;
				}
			}
			else if (XDebug.Verify(playerData.DeckList != null && playerData.DeckList.Decks != null)) {
				if ((deckId == DBID.Invalid) || playerData.DeckList.HasDeck(deckId)) {
					playerData.DeckList.Equipped = deckId;
					LastEditedDeck = deckId;
					// The equipped id is set locally before the message is sent, so local reads
					// see the new deck at once.
					Send(new SetEquippedDeckMessage(0, deckId));
					// A deck whose contents were never retrieved is requested from the server; one
					// already held is written to disk as the equipped deck.
					bool hasDeck = playerData.RetrievedDecks.Contains(deckId);
					if (!hasDeck)
					{
						XDebug.Log<DBID>("SetEquippedDeckIndex(): Send GetDeckMessage({0}).", deckId);
						Send(new GetDeckMessage(deckId));
					}
					else
					{
						WriteDeckToDisk(playerData.DeckList.EquippedDeck);
					}
				}
			}
			return false;
		}

		/// <summary>
		/// The deck must have a valid Dbid, or nothing happens and onComplete never runs.
		/// </summary>
		public void ClearDeckRecord(Deck deck, Action<DBID> onComplete = null) {
			if (!BrisaTec.XDebug.Verify(deck != null && deck.Dbid != DBID.Invalid)) {
				return;
			}
			if (IsStandAlone) {
				deck.Record = null;
				LocalPlayerSave.SaveDeck(deck);
				SaveLocal(true, true);
				onComplete?.Invoke(deck.Dbid);
			}
			else {
				var response = RegisterMessageHandler(
					this,
					(untypedMessage, callbackContext) => {
						// onComplete receives DBID.Invalid unless the reply is a
						// ClearDeckRecordMessage.
						DBID deckId = DBID.Invalid;
						if (untypedMessage != null && untypedMessage.EMessage == EMessage.ClearDeckRecord) {
							ClearDeckRecordMessage clearMsg = untypedMessage as ClearDeckRecordMessage;
							if (BrisaTec.XDebug.Verify(clearMsg != null)) {
								deckId = clearMsg.DeckId;
							}
						}
						onComplete?.Invoke(deckId);
					});
				Send(new ClearDeckRecordMessage(response, deck.Dbid));
			}
		}
		#endregion Decks

		#region Gauntlet
		/// <summary>
		/// Returns true only on the local path, where the callback is deferred to the end of the
		/// frame. Online it returns false even after sending; the callback then runs only if the
		/// reply is a GetGauntletState_FeCl, after GauntletState has been stored.
		/// </summary>
		public bool RetrieveGauntletState(Action callback) {
			if (!BrisaTec.XDebug.Verify(callback != null)) {
				return false;
			}
			if (loadLocal()) {
				MonoBehaviourUtil.DoAtEndOfFrame(this, () => callback());
				return true;
			}
			if (!BrisaTec.XDebug.Verify(IsLoggedIn)) {
				return false;
			}
			var response = RegisterMessageHandler(
				this,
				(untypedResponse, callbackContext) => {
					GetGauntletState_FeCl message = untypedResponse as GetGauntletState_FeCl;
					if (BrisaTec.XDebug.Verify(message != null)) {
						playerData.GauntletState = message.GauntletState;
						callback();
					}
				});
			GetGauntletState_ClFe m = new GetGauntletState_ClFe(response);
			Send(m);
			return false;
		}
		#endregion Gauntlet

		#region Arena
		/// <summary>
		/// Unlike the gauntlet request, there is no local path. The request is sent whenever
		/// callback is non-null, and the method returns false.
		/// </summary>
		public bool RetrieveArenaState(Action callback) {
			if (!BrisaTec.XDebug.Verify(callback != null)) {
				return false;
			}
			var response = RegisterMessageHandler(
				this,
				(untypedResponse, callbackContext) => {
					GetArenaState_FeCl message = untypedResponse as GetArenaState_FeCl;
					if (BrisaTec.XDebug.Verify(message != null)) {
						playerData.ArenaState = message.ArenaState;
						callback();
					}
				});
			GetArenaState_ClFe m = new GetArenaState_ClFe(response);
			Send(m);
			return false;
		}
		#endregion Arena

		public void ClearSceneStack() {
			// Registered callbacks are cleared before the stack is emptied.
			clearCallbacks();
			while (!sceneStack.IsEmpty()) {
				sceneStack.Pop();
			}
		}

		public void ResetPanelStack() {
			PanelStack.Clear();
		}
		/// <summary>
		/// Reuses an existing modal state for the same actor by unsuppressing it. Otherwise it
		/// registers a close action that pops the panel from MainMenu2 when that menu exists, and
		/// calls closeAction only when it does not.
		/// </summary>
		public static void SetModalStateForPanel(EPanel panel, ModalState modalState, MonoBehaviour actor, bool pushed,
			Action closeAction = null) {
			if (ModalStates.Instance.IsActive(modalState, actor)) {
				ModalStates.Instance.Unsuppress(modalState, actor);
			}
			else {
				ModalStates.Instance.Set(modalState, actor, () => {
					if (MainMenu2.IsInstantiated) {
						MainMenu2.Instance.PopPanel(panel);
					}
					else {
						closeAction?.Invoke();
					}
				});
			}
		}

		/// <summary>
		/// Pairs with SetModalStateForPanel: a popped panel clears its modal state, while a panel
		/// only covered is suppressed, so it can be unsuppressed later.
		/// </summary>
		public static void ClearOrSuppressModalStateForPanel(ModalState modalState, MonoBehaviour actor, bool popped) {
			if (popped) {
				ModalStates.Instance.Clear(modalState, actor);
			}
			else {
				ModalStates.Instance.Suppress(modalState, actor);
			}
		}

		public void ResetMenuState() {
			ModalStates.Instance.HardReset();
			ResetPanelStack();
		}
		/// <summary>
		/// The scene stack is emptied just before LoadLastScene, so that call falls to its
		/// "MainMenu2" branch when Pop yields null.
		/// </summary>
		public void LoadMainMenu() {
			ClearGameId();
			ResetMenuState();
			ClearSceneStack();
			LoadLastScene();
		}

		public bool IsCurrentScene(string scene) {
			// The name comparison ignores case, so "Combat" matches "combat".
			return (String.Compare(SceneManager.GetActiveScene().name, scene, true) == 0);
		}

		public void LoadScene(string scene) {
			// The flag is set before any fade and is cleared only by OnSceneLoaded at the end of
			// the frame after the load.
			IsSceneChanging = true;
			if (FullScreenOverlay.IsInstantiated) {
				FullScreenOverlay.Instance.FadeOutScene(() => {
					loadSceneAfterFadeOut(scene);
				});
			}
			else {
				loadSceneAfterFadeOut(scene);
			}
		}

		private void loadSceneAfterFadeOut(string scene) {
			clearCallbacks();
			// The target scene is removed from sceneStack so it does not stay there while it is
			// active.
			sceneStack.Remove(scene);
			BeforeSceneLoad?.Invoke(this, new SceneLoadArgs(scene));
			ResetMenuState();

			string scenePath = AssetBundleLoader.Instance.GetSceneAssetPathForScene(scene);
			// If AssetBundleLoader has no path for the scene, no load happens and IsSceneChanging
			// stays true.
			if (BrisaTec.XDebug.Verify(!string.IsNullOrEmpty(scenePath))) {
				SceneManager.LoadScene(scenePath);
			}
		}

		public void LoadLastScene() {
			SceneNode node = sceneStack.Pop();
			// currentScene paired with node is a subscene.
			if (node != null) {
				currentScene = node;
				LoadScene(node.Scene);
			}
			else {
				currentScene = null;
				LoadScene("MainMenu2");
			}
		}

		/// <summary>
		/// When sgame has a setup, its values are copied into CombatSceneParameters. A negative
		/// player index from getPlayerIndex is clamped, so -1 becomes 0. Without sgame, the setup
		/// read next must already be in the parameters, as SetGameSetup leaves it.
		/// </summary>
		private bool loadCombatScene(
				string subscene,
				object sceneval,
				SGame sgame,
				GameHistory history,
				DBID pov,
				ReplayType replayType = ReplayType.Live,
				ReplaySpeed replaySpeed = ReplaySpeed.Original,
				int targetGameActionIndex = -1,
				int replayToTurn = -1,
				bool ignoreChecksums = false) {
			CombatSceneParameters cp = CombatSceneParameters.GetOrCreateInstance();
			if (sgame != null && sgame.GameSetup != null) {
				SetGameId(sgame.GameSetup.id, replayType);
				cp.SGame = sgame;
				cp.History = history;
				cp.ReplayType = replayType;
				cp.ReplaySpeed = replaySpeed;
				cp.TargetGameActionIndex = targetGameActionIndex;
				cp.ReplayToTurn = replayToTurn;
				cp.IgnoreChecksums = ignoreChecksums;
				cp.GameSetup = sgame.GameSetup;
				cp.PlayerIndex = Math.Max(0, getPlayerIndex(sgame.GameSetup, pov));
			}

			GameSetup gameSetup = GetGameSetup();
			if (!BrisaTec.XDebug.Verify(gameSetup != null)) {
				return false;
			}
			// If this game is the one already on deck, only the matchmaking data is cleared. A
			// different live multiplayer game instead cancels the queue, any active challenge and
			// any accepted incoming challenge.
			if (InMatchQueue) {
				if (MatchOnDeckGameId.IsValid && MatchOnDeckGameId == gameSetup.id) {
					ClearMatchMakingData();
				}
				else {
					if (!GameSetup.IsSinglePlayerFromMatchType(gameSetup.MatchType) &&
					    replayType == ReplayType.Live) {
						CancelMatchQueue();
						Challenge activeChallenge;
						Challenger activeChallenger;
						if (GetActiveChallengeState(out activeChallenge, out activeChallenger)) {
							if (activeChallenge != null) {
								// An active challenge is like being on deck.  We clear it.
								ClientSocialManager.Instance.CancelChallenge(activeChallenge.MatchGroupId);
							}

							if (activeChallenger?.Accepted == true) {
								ClientSocialManager.Instance.DeclineChallenge(activeChallenger.Other.AccountId);
							}
						}
					}
				}
			}
			// The subscene and its value are stored under "MainMenu2" before the combat scene
			// loads.
			sceneStack.SetSubscene("MainMenu2", subscene, sceneval);
			LoadCombatScene();
			return true;
		}
		public bool LoadCombatScene(
				string subscene,
				object sceneval = null,
				SGame sgame = null,
				GameHistory history = null
				) {
			// The local account is the point of view.
			return loadCombatScene(subscene, sceneval, sgame, history, AccountId);
		}
		// Load Combat in MP based on gamesetup
		private void loadCombatScene(GameSetup gameSetup, string subscene, object sceneval, int playerIndex) {
			// Because && short-circuits, SetGameSetup runs only after the null and range checks
			// pass. Its result stores the setup, which the later call reads, since it passes a
			// null sgame.
			if (XDebug.Verify(gameSetup != null &&
			                  gameSetup.players != null &&
			                  playerIndex < gameSetup.players.Count &&
			                  SetGameSetup(gameSetup, -1, playerIndex))) {
				loadCombatScene(subscene, sceneval, null, null, gameSetup.players[playerIndex].id);
			}
		}

		public bool LoadCombatSceneReplay(
				string subscene,
				object sceneval,
				SGame sgame,
				GameHistory history,
				DBID pov,
				ReplayType replayType,
				ReplaySpeed replaySpeed = ReplaySpeed.Original,
				int targetGameActionIndex = -1,
				int replayToTurn = -1,
				bool ignoreChecksums = false) {
			return loadCombatScene(
				subscene,
				sceneval,
				sgame,
				history,
				pov,
				replayType,
				replaySpeed,
				targetGameActionIndex,
				replayToTurn,
				ignoreChecksums);
		}

		/// <summary>
		/// Music and home-screen ambience fade out over MusicFadeOutTime, and gameState becomes
		/// InGame before the scene load begins.
		/// </summary>
		public void LoadCombatScene() {
			AudioData.Instance.MusicController.Stop(AudioData.Instance.MusicFadeOutTime);
			AudioData.Instance.UiHomeScreenAmbient?.Stop(StopMode.FadeOut, AudioData.Instance.MusicFadeOutTime);
			gameState = GameState.InGame;
			LoadScene("combat");
		}

		/// <summary>
		/// Reloads combat in place. GameController is deactivated first, and only the replay type,
		/// game, history, setup, player index and target action are replaced. The scene stack and
		/// game id are left as they are.
		/// </summary>
		public bool ReloadCombatScene(ReplayType replayType, SGame sgame, GameHistory history, DBID pov, int targetGameActionIndex = -1) {
			if (!Debug.Verify(CombatSceneParameters.IsInstantiated)) {
				return false;
			}
			if (!Debug.Verify(gameState == GameState.InGame)) {
				return false;
			}
			if (!Debug.Verify(sgame != null && sgame.GameSetup != null)) {
				return false;
			}
			GameController.IsActive = false;
			CombatSceneParameters cp = CombatSceneParameters.Instance;
			cp.ReplayType = replayType;
			cp.SGame = sgame;
			cp.History = history;
			cp.GameSetup = sgame.GameSetup;
			cp.PlayerIndex = Math.Max(0, getPlayerIndex(sgame.GameSetup, pov));
			cp.TargetGameActionIndex = targetGameActionIndex;
			LoadScene("combat");
			return true;
		}

		/// <summary>
		/// In standalone mode the local save is reloaded first. The crucible advances only when its
		/// current node is valid and its stored game id matches the game that just ended.
		/// </summary>
		public void EndCombat() {
			if (!IsStandAlone) {
				SendExitGame();
			}
			else if (IsStandAlone && GameController.IsInstantiated) {
				// In a standalone game.
				// The game save comes from the game being concluded.
				SGame endedSGame = GameController.Instance.SGame;
				loadLocal();
				if (LocalPlayerSave.CrucibleState != null
				    && LocalPlayerSave.CrucibleState.Nodes.IsValidIdx(LocalPlayerSave.CrucibleState.CurrentNodeId)
				    && endedSGame.GameId == LocalPlayerSave.CrucibleState.CurrentSGameId) {
					SCrucible schrucible = new SCrucible(crucibleContext, LocalPlayerSave.CrucibleState);
					schrucible.OnSGameEnd(endedSGame);
					SaveLocal();
				}
			}
		}

		private void OnSceneLoaded(Scene scene, LoadSceneMode mode) {
			// Deferred to the end of the frame so it runs after the new scene's Awake and Start
			// calls. Subscribers are dropped after one call, so each one fires once per load.
			MonoBehaviourUtil.DoAtEndOfFrame(this,
				() => {
					// At this point, all the Awakes and Starts for the loaded scene have finished.
					AfterSceneStarted?.Invoke(this, EventArgs.Empty);
					AfterSceneStarted = null;
					// m/c3 hack: somehow LoadingMask.isChanging is still true
					IsSceneChanging = false;
				}
				);
		}

		/// <summary>
		/// The collection UI opens only if a collection exists after retrieval.
		/// </summary>
		public void ShowCardCollection() {
			RetrieveCollection((header) => {
				if (HasCollection) {
					CardCollectionUi.ShowCardCollection(Collection);
				}
			});
		}

		/// <summary>
		/// Path cards are allowed only when they are among the unlocked relics. Other cards need a
		/// nonzero count in the collection, and either check fails while its data is absent.
		/// </summary>
		public bool AllowGallery(GUID cardguid) {
			if (cardguid == BrisaTec.GUID.Invalid) {
				return false;
			}
			CardData cd = BrisaTec.Util.MTSingleton<CardDatabase>.Instance.GetCardData(cardguid);
			if (!Debug.Verify(cd != null)) {
				return false;
			}
			if (cd.UsePathCard) {
				if (!HasRelics) {
					return false;
				}
				return UnlockedRelics.Contains(cardguid);
			}
			else {
				if (!HasCollection) {
					return false;
				}
				return Collection.GetCardCount(cardguid) != 0;
			}
		}

		public void ShowEditor(EditorSettings settings) {
			DeckEditorUi.ShowDeckEditor(settings);
		}
		/// <summary>
		/// Resets per-game timing in the shared parameters for a fresh live game. The disconnect
		/// grace period is used only when auto-concede is enabled; for example, a
		/// DisconnectedGracePeriod of 90 seconds gives 90f. A null setup sets the game id to
		/// DBID.Invalid.
		/// </summary>
		public bool SetGameSetup(GameSetup gameSetup, int targetGameActionIndex = -1, int playerIndex = 0) {
			CombatSceneParameters cp = CombatSceneParameters.GetOrCreateInstance();
			if (!BrisaTec.XDebug.Verify(cp != null)) {
				return false;
			}

			// Standalone setups get StandAloneSaveAdapter, but only when no save function was
			// already assigned.
			if (IsStandAlone && gameSetup != null && gameSetup.SaveFunc == null) {
				gameSetup.SaveFunc = StandAloneSaveAdapter;
			}

			SetGameId(gameSetup != null ? gameSetup.id : DBID.Invalid, ReplayType.Live);
			cp.ReplayType = ReplayType.Live;
			cp.GameSetup = gameSetup;
			cp.PlayerIndex = playerIndex;
			cp.PlayerDisconnectedGracePeriodRemaining =
				gameSetup != null && gameSetup.DisconnectedAutoConcedeEnabled ? (float) GameSettings.DisconnectedGracePeriod.TotalSeconds : 0f;
			cp.PlayerEndTurnBonusTime = 0f;
			cp.TargetGameActionIndex = targetGameActionIndex;
			cp.ResumeDisconnectedEndTurnPauseTime = TimeSpan.Zero;
			cp.ResumeEndTurnPauseTime = TimeSpan.Zero;
			cp.ResumeTurnTimeOffset = 0;
			return true;
		}
		public GameSetup GetGameSetup() {
			CombatSceneParameters cp = CombatSceneParameters.GetOrCreateInstance();
			if (!BrisaTec.XDebug.Verify(cp != null)) {
				return null;
			}
			return cp.GameSetup;
		}
		/// <summary>
		/// The start message is sent only if the decklist arrives while gameState is still
		/// StartingGame_SP.
		/// </summary>
		private bool getDeckAndStartGame(Action sendStartMessage) {
			bool getDeckResult = getDeckListAndDo(() => {
				if (XDebug.Verify(HasDecklist && gameState == GameState.StartingGame_SP)) {
					sendStartMessage();
				}
			});
			return getDeckResult;
		}

		/// <summary>
		/// In standalone mode the callback runs at once. Online it runs for any reply, and Verify
		/// only logs when the reply is not a GameSettingsMessage.
		/// </summary>
		public void GetGameSettings(Action callback) {
			if (IsStandAlone) {
				callback?.Invoke();
				return;
			}

			var response = RegisterMessageHandler(
				this,
				(untypedResponse, callbackContext) => {
					XDebug.Verify(untypedResponse is GameSettingsMessage);
					callback?.Invoke();
				});
			GameSettingsMessage m = new GameSettingsMessage(response);
			Send(m);
		}

		public void GetSiteConfig(Action<SiteConfig, string> callback) {
			// Passes one attempt and a zero delay to getSiteConfig.
			StartCoroutine(getSiteConfig(1, TimeSpan.Zero, callback));
		}

		public void GetSiteConfigRetry(Action<SiteConfig, string> callback, int retryMax = 10) {
			// Passes retryMax and a three-second delay to getSiteConfig.
			StartCoroutine(getSiteConfig(retryMax, TimeSpan.FromSeconds(3), callback));
		}

	}
}
