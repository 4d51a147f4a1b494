/*
 * Drives the end-of-match screen: WinLose classifies the result from the front player's side as
 * win, loss or tie, shows the animated banner and headline, and waits for game results. Once
 * results are in, either at once or through OnGameResultsReceived, ShowRewardsDelayed plays the
 * rewards and then ShowButtonPanel. If no results come within FailsafeDelay, FailsafeExit sets
 * failsafe and shows the buttons directly, and any later results are then ignored. ShowButtonPanel
 * picks a left, center and right button layout for the match type. Most exit paths go through end,
 * which ends combat, hides the UI and fades out before running the chosen action.
 */
using System.Collections;
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    using TMPro;

using UnityEngine.UI;

public class WinLoseController : MonoBehaviour {

		/// <summary>
		/// Seconds after show() before rewards appear; measured from showTimestamp, so time already
		/// spent waiting for results counts toward it.
		/// </summary>
		public float RewardsDelay = 3f;
		/// <summary>
		/// Wait before the button panel, and before the tap-to-continue text, appear.
		/// </summary>
		public float Delay = 1.5f;
		/// <summary>
		/// Seconds to wait for game results before giving up and showing the buttons without
		/// rewards.
		/// </summary>
		public float FailsafeDelay = 15f;

		public TextMeshProUGUI Text;
		public LerpToggleTypogenic TapToContinueText;
		public LerpToggleBase LerpToggleButtonPanel;
		public LerpToggleBase LerpToggleButtonBackground;
		public ProxyButton ButtonLeft;
		public ProxyButton ButtonRight;
		public ProxyButton ButtonCenter;
		public ProxyButton HideButton;
		public ProxyButton GoodGameButton;
		public Transform StartTarget;
		public Transform EndTarget;
		public Animator Animator;
		public SocialNotification SocialNotification;

		/// <summary>
		/// Result from the front player's side; Win is also the fallback branch in the switch
		/// helpers below.
		/// </summary>
		private enum Type {Tie, Lose, Win};
		private Type type = Type.Win;

		/// <summary>
		/// Time.time captured in show(); ShowRewardsDelayed measures RewardsDelay from it.
		/// </summary>
		private float showTimestamp;
		/// <summary>
		/// Set in ShowRewardsDelayed; when true, ShowTapToContinueDelayed clears the GameEnd modal
		/// right away.
		/// </summary>
		private bool hadRewards;
		/// <summary>
		/// Latched by FailsafeExit; once true, OnGameResultsReceived no longer starts the rewards
		/// sequence, so the button panel is not shown a second time by that path.
		/// </summary>
		private bool failsafe;

		/// <summary>
		/// Target of the rematch counter in HandlePlayAgain and disabled by requestRematch; both
		/// skip it when null.
		/// </summary>
		private ProxyButton playAgainButton;

		/// <summary>
		/// Animator trigger name for the result, fired at the end of show().
		/// </summary>
		private string getAnimation() {

			switch (type) {
				case Type.Tie:
					return "draw";
				case Type.Lose:
					return "lose";
				default:
					return "win";
			}
		}

		/// <summary>
		/// Clip name whose length hideGraphic looks up; ties and wins share the same clip.
		/// </summary>
		private string getClickOffAnimation() {
			switch (type) {
				case Type.Tie:
					return "ClickOff";
				case Type.Lose:
					return "ClickOffLose";
				default:
					return "ClickOff";
			}
		}

		/// <summary>
		/// In four-player games it names the winning pair: the back player and ally on a loss, the
		/// front player and ally on a win. Live games show a plain You Win or You Lose; otherwise
		/// the single winning player is named. A failed Verify on a missing player yields an empty
		/// string rather than throwing.
		/// </summary>
		private string getText() {
			switch (this.type) {
				case Type.Tie:
					return Localization.Get("Tie");
				case Type.Lose:
					if (SceneSingleton<GameController>.Instance.IsFourPlayer) {
						Player backPlayer = SceneSingleton<GameController>.Instance.BackPlayer;
						Player alliedPlayer = (backPlayer != null) ? SceneSingleton<GameController>.Instance.GetAlliedPlayer(backPlayer.Index) : null;
						if (!XDebug.Verify(backPlayer != null && alliedPlayer != null)) {
							return "";
						}
						return Localization.GetFormatted("2PlayerWins", backPlayer.Name, alliedPlayer.Name);
					}
					if (SceneSingleton<GameController>.Instance.IsLive) {
						return Localization.Get("You Lose");
					}
					Player back = SceneSingleton<GameController>.Instance.BackPlayer;
					if (!XDebug.Verify(back != null)) {
						return "";
					}
					return Localization.GetFormatted("PlayerWins", back.Name);
				default:
					if (SceneSingleton<GameController>.Instance.IsFourPlayer) {
						Player frontPlayer = SceneSingleton<GameController>.Instance.FrontPlayer;
						Player alliedPlayer = (frontPlayer != null) ? SceneSingleton<GameController>.Instance.GetAlliedPlayer(frontPlayer.Index) : null;
						if (!XDebug.Verify(frontPlayer != null && alliedPlayer != null)) {
							return "";
						}
						return Localization.GetFormatted("2PlayerWins", frontPlayer.Name, alliedPlayer.Name);
					}
					if (SceneSingleton<GameController>.Instance.IsLive) {
						return Localization.Get("You Win");
					}
					if (!XDebug.Verify(SceneSingleton<GameController>.Instance.FrontPlayer != null)) {
						return "";
					}
					return Localization.GetFormatted("PlayerWins", SceneSingleton<GameController>.Instance.FrontPlayer.Name);
			}
		}

		// Called by GameController in the PlaybackWin state.
		public string WinLose(int winnerIndex) {
			this.SocialNotification.Initialize();
			
			SceneSingleton<GameController>.Instance.DisableHints();
			// Activated before the StartCoroutine calls below, since Unity cannot start coroutines
			// on an inactive object.
			gameObject.SetActive(true);

			string debugText;
			Player winner = null;

			// A negative index means no winner; an index that does not resolve to a player also
			// falls through to a tie.
			if (winnerIndex >= 0) {
				winner = GameController.GetPlayer(winnerIndex);
				XDebug.Verify(winner != null);
			}

			if (winner == null) {
				debugText = "Game End: Tie";
				this.type = Type.Tie;
			} else {
				debugText = string.Format("Game End: {0} wins.", winner.Name);
				// The outcome is judged by the front player's relation to the winner, so a winning
				// ally counts as a Win. Example: in a four-player game where the front player's
				// ally wins, the relation is not hostile and type becomes Win.
				bool IsFrontHostile = GlobalExt.IsRelationHostile(SceneSingleton<GameController>.Instance.GetRelation(SceneSingleton<GameController>.Instance.FrontPlayerIdx, winnerIndex));
				if (IsFrontHostile) {
					this.type = Type.Lose;
				} else {
					this.type = Type.Win;
				}
			}

			if (XDebug.Verify(SceneSingleton<GameController>.Instance.StoryController != null)) {
				SceneSingleton<GameController>.Instance.StoryController.Stop();
			}

            // The GameEnd modal state must be set before OnGameResultsReceived runs, since it
            // returns early unless GameEnd is active; type must also be set before show(), which
            // reads it.
            CardTooltipController.HideAll();
            ModalStates.Instance.Set(ModalState.GameEnd);
            show();

			// With results already in, or none expected, rewards start at once; otherwise the
			// failsafe timer runs, and a later OnGameResultsReceived call can still start rewards
			// before it fires.
			if (SceneSingleton<GameController>.Instance.ReceivedGameResults || SceneSingleton<GameController>.Instance.DontExpectResults) {
				OnGameResultsReceived();
			} else {
				failsafeCoroutine = StartCoroutine(FailsafeExit());
			}

			return debugText;
		}

		/// <summary>
		/// Entry point when results arrive after WinLose. Ignored outside the GameEnd modal state
		/// and after the failsafe has already shown the buttons.
		/// </summary>
		public void OnGameResultsReceived() {
			if (!ModalStates.Instance.IsActive(ModalState.GameEnd)) {
				return;
			}
			if (!failsafe) {
				showRewardsCoroutine = StartCoroutine(ShowRewardsDelayed());
			}
		}

		private Coroutine showRewardsCoroutine;
		private Coroutine failsafeCoroutine;

		/// <summary>
		/// After FailsafeDelay, shows the buttons only if results never arrived, and sets failsafe
		/// so the rewards path stays blocked.
		/// </summary>
		IEnumerator FailsafeExit() {

			yield return new WaitForSeconds(FailsafeDelay);

			if (!SceneSingleton<GameController>.Instance.ReceivedGameResults) {
				failsafe = true;
				StartCoroutine(ShowButtonPanel());
			}
		}

		/// <summary>
		/// Waits until RewardsDelay seconds after show(). Example: show at 10.0s, RewardsDelay 3
		/// and results at 11.5s give a 1.5s wait; results at 14s give a negative wait, so no
		/// further delay is added.
		/// </summary>
		private IEnumerator ShowRewardsDelayed() {

			yield return new WaitForSeconds(showTimestamp + RewardsDelay - Time.time);

			if (Text != null) {
				Text.gameObject.SetActive(false);
			}

			// RewardsController is invoked even when rewards is null or empty; OnRewardsShown is
			// its completion callback, which leads on to the button panel.
			Rewards rewards = SceneSingleton<GameController>.Instance.GetRewards();
			
			XDebug.Log("ShowRewardsDelayed: {0}", rewards == null ? "null" : rewards.Count.ToString());

			hadRewards = rewards != null && !rewards.Empty;

			if (hadRewards) {
				if (XDebug.Verify(Animator != null)) {
					Animator.SetTrigger("clickRewards");
				}
			}

			RewardsController.InstantiateAndShow(null, rewards, OnRewardsShown);
		}

		/// <summary>
		/// Completion callback: hides the rewards UI, tells the Animator rewards are done, then
		/// runs the delayed button panel.
		/// </summary>
		private void OnRewardsShown() {
			if (SceneSingleton<RewardsController>.Instance != null) {
				SceneSingleton<RewardsController>.Instance.Hide();
			}

			if (XDebug.Verify(Animator != null)) {
				Animator.SetTrigger("rewardsComplete");
			}

			StartCoroutine(ShowButtonPanel());
		}

		/// <summary>
		/// After Delay, fades in the tap-to-continue text and makes the GameEnd modal clearable by
		/// click with exitGame as its end function; if rewards were shown, the modal is cleared at
		/// once.
		/// </summary>
		IEnumerator ShowTapToContinueDelayed()
		{
			yield return new WaitForSeconds(Delay);

			if (XDebug.Verify(TapToContinueText != null))
			{
				TapToContinueText.gameObject.SetActive(true);
				TapToContinueText.Initialize();
				// Reset to 0 before turning on so the text lerps in from hidden.
				TapToContinueText.ConversionProportion = 0f;
				TapToContinueText.IsOn = true;
			}

			ModalStates.Instance.SetEndFunction(ModalState.GameEnd, exitGame);
			ModalStates.Instance.EnableClickToClear(ModalState.GameEnd);

			if (hadRewards)
			{
				ModalStates.Instance.Clear(ModalState.GameEnd);
			}
		}

		/// <summary>
		/// Configures a button by text key: a null key hides it, while any other key, the empty
		/// string included, shows it with that text and click handler. Example:
		/// initButton(ButtonLeft, null) hides the left button; initButton(HideButton, "",
		/// hideWinLose) shows it with empty text.
		/// </summary>
		private static void initButton(ProxyButton proxyButton, string key, UnityEngine.Events.UnityAction action = null) {
			if (XDebug.Verify(proxyButton != null)) {
				if (key != null) {
					proxyButton.gameObject.SetActive(true);
					proxyButton.Text = key;
					proxyButton.SetButtonClickHandler(action);
				} else {
					proxyButton.gameObject.SetActive(false);
				}
			}
		}

		/// <summary>
		/// Like initButton but for text that is already localized: LocalizeText is turned off so
		/// the text is shown as given, and the action is set on the underlying Instance.
		/// </summary>
		private static void initButtonLocalized(ProxyButton proxyButton, string text, UnityEngine.Events.UnityAction action = null) {
			if (XDebug.Verify(proxyButton != null)) {
				if (text != null) {
					proxyButton.gameObject.SetActive(true);
					proxyButton.LocalizeText = false;
					proxyButton.Text = text;
					proxyButton.Instance.SetClickAction(action);
				} else {
					proxyButton.gameObject.SetActive(false);
				}
			}
		}

		/// <summary>
		/// Only once the coin-limit warning is accepted does it end the match and start the next
		/// mission; declining leaves the screen as it is. A missing current scene gives chapter 0.
		/// </summary>
		private void nextStoryMission(GUID nextMission) {
			StoryPanel.ShowCoinLimitWarningIfNeeded(nextMission, SceneSingleton<OverlayCamera>.Instance?.Canvas?.transform, 
				(bool continueAnyway) =>
				{
					if (continueAnyway)
					{
						var chapter = GlobalSingleton<ClientController>.Instance.CurrentScene != null ? GlobalSingleton<ClientController>.Instance.CurrentScene.IntValue : 0;
						end(() => GlobalSingleton<ClientController>.Instance.BeginStoryMission(nextMission, chapter));
					}
				});
		}

		/// <summary>
		/// Retries the current mission; if the mission data cannot be found it passes GUID.Invalid
		/// to RetryStoryMission.
		/// </summary>
		private void retryStoryMission() {
			var missionData = getCurrentMissionData();
			var missionGuid = missionData != null ? missionData.Guid : GUID.Invalid;
			var chapter = GlobalSingleton<ClientController>.Instance.CurrentScene != null ? GlobalSingleton<ClientController>.Instance.CurrentScene.IntValue : 0;
			end(() => GlobalSingleton<ClientController>.Instance.RetryStoryMission(missionGuid, chapter));
		}

		private void anotherBrawl() {
			BrawlPanel.ShowCoinLimitWarningIfNeeded(SceneSingleton<OverlayCamera>.Instance?.Canvas?.transform, (bool continueAnyway) =>
			{
				if (continueAnyway)
				{
					end(() => GlobalSingleton<ClientController>.Instance.BeginSinglePlayerBrawl());
				}
			});
		}

		/// <summary>
		/// Replays with PracticeDeckId; initButtonPanelPractice only offers this when that id is
		/// valid.
		/// </summary>
		private void anotherPractice() {
			DeckManager.ShowCoinLimitWarningIfNeeded(SceneSingleton<OverlayCamera>.Instance?.Canvas?.transform, (bool continueAnyway) =>
			{
				if (continueAnyway)
				{
					end(() => GlobalSingleton<ClientController>.Instance.BeginSinglePlayerPractice(GlobalSingleton<ClientController>.Instance.PracticeDeckId));
				}
			});
		}

		/// <summary>
		/// Unlike most replay paths, this does not go through end(), so there is no fade-out before
		/// BeginArenaBout.
		/// </summary>
		private void requeueArena() {
			GlobalSingleton<ClientController>.Instance.EndCombat();

			GlobalSingleton<ClientController>.Instance.BeginArenaBout(0);
		}

		/// <summary>
		/// Rejoins matchmaking with the same deck once the coin-limit warning is accepted; like
		/// requeueArena, it does not go through end().
		/// </summary>
		private void requeueVersus(MatchType matchType, DBID deckId) {
			RankedPanel.ShowCoinLimitWarningIfNeeded(matchType, SceneSingleton<OverlayCamera>.Instance?.Canvas?.transform, (bool continueAnyway) =>
			{
                if (continueAnyway)
                {
                    GlobalSingleton<ClientController>.Instance.EndCombat();
                    GlobalSingleton<ClientController>.Instance.JoinMatchmakingQueue(matchType, 0, null, deckId);
                }
			});
		}

		private void exitToMainMenu() {
			GlobalSingleton<ClientController>.Instance.EndCombat();
			SceneSingleton<GameController>.Instance.ExitGame();
		}

		/// <summary>
		/// False when no game is valid or the mission GUID is invalid; otherwise asks Puzzle
		/// whether another puzzle follows this one.
		/// </summary>
		private bool hasNextPuzzle {
			get {
				if (!GameController.IsGameValid) {
					return false;
				}

				var currentPuzzle = SceneSingleton<GameController>.Instance.SGame.GameSetup.MissionGuid;
				if (!XDebug.Verify(currentPuzzle != GUID.Invalid)) {
					return false;
				}

				return Puzzle.HasNextPuzzle(currentPuzzle);
			}
		}

		/// <summary>
		/// Each failed check falls back to end(exitGame), so the button still leaves the match; the
		/// GUID is captured before end so the delayed lambda uses it after the fade.
		/// </summary>
		private void retryPuzzle() {
			if (!XDebug.Verify(GameController.IsGameValid)) {
				end(exitGame);
				return;
			}

			var puzzleGuid = SceneSingleton<GameController>.Instance.SGame.GameSetup.MissionGuid;
			if (!XDebug.Verify(puzzleGuid != GUID.Invalid)) {
				end(exitGame);
				return;
			}

			end(() => GlobalSingleton<ClientController>.Instance.BeginPuzzleGame(puzzleGuid));
		}

		/// <summary>
		/// Looks up the following puzzle with the same fallbacks as retryPuzzle; the coin-limit
		/// warning gates the actual start.
		/// </summary>
		private void nextPuzzle() {
			if (!XDebug.Verify(GameController.IsGameValid)) {
				end(exitGame);
				return;
			}

			var puzzleGuid = Puzzle.GetNextPuzzle(SceneSingleton<GameController>.Instance.SGame.GameSetup.MissionGuid);
			if (!XDebug.Verify(puzzleGuid != GUID.Invalid)) {
				end(exitGame);
				return;
			}
			
			PuzzlePanel.ShowCoinLimitWarningIfNeeded(puzzleGuid, SceneSingleton<OverlayCamera>.Instance?.Canvas?.transform, (bool continueAnyway) =>
			{
				if (continueAnyway)
				{
					end(() => GlobalSingleton<ClientController>.Instance.BeginPuzzleGame(puzzleGuid));
				}
			});
		}

		private void nextTrial() {
			end(exitGame);
		}

		private void nextGauntletBout() {
			// Fallback to the main menu if we can't reenter gauntlet for any reason.
			end(() => GlobalSingleton<ClientController>.Instance.BeginGauntletBout(delegate(bool success) {
				if (success) {
					// On success, loads the combat scene for the next bout; on failure, ends
					// combat and exits the game.
					GlobalSingleton<ClientController>.Instance.LoadCombatScene("Gauntlet", null, null, null);
				} else {
					GlobalSingleton<ClientController>.Instance.EndCombat();
					SceneSingleton<GameController>.Instance.ExitGame();
				}
			}));
		}

		/// <summary>
		/// Resolves the current mission from the game setup's mission GUID; each missing link
		/// returns null, which callers treat as no mission.
		/// </summary>
		private MissionData getCurrentMissionData()
		{
			if (!XDebug.Verify(SceneSingleton<GameController>.Instance.SGame != null))
			{
				return null;
			}

			var gameSetup = SceneSingleton<GameController>.Instance.SGame.GameSetup;
			if (!XDebug.Verify(gameSetup != null))
			{
				return null;
			}

			if (!XDebug.Verify(gameSetup.MissionGuid != GUID.Invalid))
			{
				return null;
			}

			return MTSingleton<WorldDatabase>.Instance.GetMission(gameSetup.MissionGuid);
		}

		// This is the story-specific outro path.
		// The AIStory would like to play a scripted sequence before exiting to the main menu.
		private void showStorySequenceOutro(GUID missionGuid, StoryTriggerEvent storyTriggerEvent) {
			// Hides the panel and banner and fades out audio and screen, then plays the outro
			// sequence; onStorySequenceOutroEnd rebuilds the buttons afterward, or immediately if
			// there is no StoryController.
			if (LerpToggleButtonPanel != null) {
				LerpToggleButtonPanel.IsOn = false;
			}

			if (Animator != null) {
				Animator.SetTrigger("clickOff");
			}
			
			showHideButton(false);

			fadeOut(1, delegate {

				if (XDebug.Verify(SceneSingleton<GameController>.Instance.StoryController != null))
				{
					SceneSingleton<GameController>.Instance.StoryController.Show(missionGuid, storyTriggerEvent, delegate {
						onStorySequenceOutroEnd();
					});
				}
				else
				{
					onStorySequenceOutroEnd();
				}
			});
		}

		private void showHideButton(bool value) {
			if (XDebug.Verify(HideButton != null && HideButton.transform.parent != null)) {
				HideButton.transform.parent.gameObject.SetActive(value);
			}
		}

		private void showGoodGameButton(bool value) {
			if (XDebug.Verify(GoodGameButton != null && GoodGameButton.transform.parent != null)) {
				GoodGameButton.transform.parent.gameObject.SetActive(value);
				// Rewires the button to goodGame on every call, whether the button is being shown
				// or hidden.
				initButton(GoodGameButton, "", goodGame);
			}
		}

		/// <summary>
		/// After the outro, shows the non-outro story buttons; the background snaps to full so only
		/// the panel lerps in.
		/// </summary>
		private void onStorySequenceOutroEnd() {
			MissionData missionData = getCurrentMissionData();
			initButtonPanelStoryMode(missionData);
			
			if (LerpToggleButtonPanel != null && LerpToggleButtonBackground != null)
			{
				LerpToggleButtonBackground.SnapTo(1f);
				LerpToggleButtonPanel.IsOn = true;
			}

		}

		/// <summary>
		/// Story layout without an outro. A win with a following mission offers Next Mission, as
		/// the only centered button for early missions (chapter 1 or less, episode 2 or less) whose
		/// follow-up is not complete. Example: a win in chapter 1, episode 2 with an incomplete
		/// follow-up shows just Next Mission. Wins with no follow-up show only Main Menu; losses
		/// and ties show Main Menu and Retry.
		/// </summary>
		private void initButtonPanelStoryMode(MissionData missionData)
		{
			if (type == Type.Win)
			{
				if (missionData != null && missionData.FollowedBy != GUID.Invalid)
				{
					if (missionData.Chapter <= 1 && missionData.Episode <= 2 && !GlobalSingleton<ClientController>.Instance.MissionState.IsComplete(missionData.FollowedBy))
					{
						// The next available mission will unlock stuff going forwards, we don't want patch players
						// to miss any important stuff later on.
						initButton(ButtonCenter, "WinLose_NextMission", () => nextStoryMission(missionData.FollowedBy));
						initButton(ButtonLeft, null);
						initButton(ButtonRight, null);
					}
					else
					{
						initButton(ButtonCenter, null);
						initButton(ButtonLeft, "WinLose_MainMenu", exitGame);
						initButton(ButtonRight, "WinLose_NextMission", () => nextStoryMission(missionData.FollowedBy));
					}
				}
				else
				{
					initButton(ButtonCenter, "WinLose_MainMenu", exitGame);
					initButton(ButtonLeft, null);
					initButton(ButtonRight, null);
				}
			}
			else
			{
				initButton(ButtonCenter, null);
				initButton(ButtonLeft, "WinLose_MainMenu", exitGame);
				initButton(ButtonRight, "WinLose_Retry", retryStoryMission);
			}
		}

		/// <summary>
		/// When the mission has an outro sequence for this result, a single Continue button plays
		/// it first; otherwise the direct story buttons are used.
		/// </summary>
		private void initButtonPanelStoryMode()
		{
			MissionData missionData = getCurrentMissionData();

			StorySequence storySequence = null;
			// Any result other than a win, ties included, looks up the OutroLose story sequence.
			var storyTriggerEvent = type == Type.Win ? StoryTriggerEvent.OutroWin : StoryTriggerEvent.OutroLose;

			if (missionData != null && missionData.Guid != GUID.Invalid)
			{
				storySequence = MTSingleton<WorldDatabase>.Instance.storydb.GetStorySequence(missionData.Guid, storyTriggerEvent);
			}

			if (storySequence != null) {
				initButton(ButtonCenter, "WinLose_Continue", () => showStorySequenceOutro(missionData.Guid, storyTriggerEvent));
				initButton(ButtonLeft, null);
				initButton(ButtonRight, null);
			} else {
				initButtonPanelStoryMode(missionData);
			}
		}

		private void initButtonPanelPractice()
		{
			initButton(ButtonCenter, null);
			initButton(ButtonLeft, "WinLose_MainMenu", exitGame);
			// Play Again is only offered when a practice deck id is known.
			if (GlobalSingleton<ClientController>.Instance.PracticeDeckId != DBID.Invalid)
			{
				initButton(ButtonRight, "WinLose_PlayAgain", anotherPractice);
			}
			else
			{
				initButton(ButtonRight, null);
			}
		}

		private void initButtonPanelBrawl()
		{
			initButton(ButtonCenter, null);
			initButton(ButtonLeft, "WinLose_MainMenu", exitGame);
			initButton(ButtonRight, "WinLose_PlayAgain", anotherBrawl);
		}

		/// <summary>
		/// Only wins with another bout get a next-bout button; everything else, a null gauntlet
		/// state included, gets the default Main Menu layout.
		/// </summary>
		private void initButtonPanelGauntlet()
		{
			GauntletState gauntlet = GlobalSingleton<ClientController>.Instance.GauntletState;

			if (this.type == WinLoseController.Type.Win)
			{
				if (XDebug.Verify(gauntlet != null, "WinLoseController - null gauntlet state") && gauntlet.HasNextBout)
				{
					// More rounds available
					initButton(ButtonCenter, null);
					initButton(ButtonLeft, "WinLose_MainMenu", exitGame);
					// Example: with StageCount 4, stages 0 to 2 use WinLose_NextBout0 to
					// WinLose_NextBout2 and stage 3 uses WinLose_FinalBout.
					string nextKey = gauntlet.Stage < gauntlet.StageCount - 1 ? $"WinLose_NextBout{gauntlet.Stage}" : "WinLose_FinalBout";
					initButton(ButtonRight, nextKey, nextGauntletBout);
					return;
				}
			}

			initButtonPanelDefault();
		}

		/// <summary>
		/// Winning with bouts left puts Main Menu in the center and Requeue on the right; Requeue
		/// deactivates its own button on click before requeueing.
		/// </summary>
		private void initButtonPanelArena()
		{
			ArenaState arena = GlobalSingleton<ClientController>.Instance.ArenaState;

			if (type == Type.Win)
			{
				if (XDebug.Verify(arena != null, "WinLoseController - null arena state") && arena.HasNextBout)
				{
					// More rounds available
					initButton(ButtonCenter, "WinLose_MainMenu", exitGame);
					initButton(ButtonLeft, null);
					initButton(ButtonRight, "WinLose_Requeue", () =>
					{
						ProxyButton.VerifySetButtonActive(ButtonRight, false);
						requeueArena();
					});
					return;
				}
			}

			initButtonPanelDefault();
		}

		private void initButtonPanelVersus()
		{
			PlayerSetup FrontPlayerSetup = SceneSingleton<GameController>.Instance.FrontPlayerSetup;

			if (FrontPlayerSetup.MatchGroupId.IsValid)
			{
				// If a rematch was successful, there are no more buttons to choose from,
				// the rematch system will automatically launch the game when both players
				// are ready.
				initButton(ButtonCenter, null);
				initButton(ButtonLeft, "WinLose_MainMenu", exitGame);
				initButton(ButtonRight, null);
				return;
			}

			// Any match type other than Ranked requeues as Versus.
			var matchType = FrontPlayerSetup.MatchType == MatchType.Ranked ? MatchType.Ranked : MatchType.Versus;
			DBID deckId = FrontPlayerSetup.deckId;

			initButton(ButtonCenter, null);
			initButton(ButtonLeft, "WinLose_MainMenu", exitGame);
			initButton(ButtonRight, "WinLose_Requeue", () =>
			{
				ProxyButton.VerifySetButtonActive(ButtonRight, false);
				requeueVersus(matchType, deckId);
			});
		}

		/// <summary>
		/// A successful rematch falls to the default layout with Main Menu centered, unlike Versus,
		/// which puts Main Menu on the left.
		/// </summary>
		private void initButtonPanelTwoHG()
		{
			PlayerSetup FrontPlayerSetup = SceneSingleton<GameController>.Instance.FrontPlayerSetup;

			if (FrontPlayerSetup.MatchGroupId.IsValid)
			{
				// If a rematch was successful, there are no more buttons to choose from,
				// the rematch system will automatically launch the game when both players
				// are ready.
				initButtonPanelDefault();
				return;
			}

			DBID deckId = FrontPlayerSetup.deckId;

			initButton(ButtonCenter, null);
			initButton(ButtonLeft, "WinLose_MainMenu", exitGame);
			initButton(ButtonRight, "WinLose_Requeue", () =>
			{
				ProxyButton.VerifySetButtonActive(ButtonRight, false);
				requeueVersus(MatchType.TwoHG, deckId);
			});
		}

		/// <summary>
		/// Losses and ties get Retry, wins with a next puzzle get the next-puzzle button, and a win
		/// on the last puzzle gets the default layout.
		/// </summary>
		private void initButtonPanelPuzzle() {
			if (type != Type.Win || hasNextPuzzle) {
				initButton(ButtonCenter, null);
				initButton(ButtonLeft, "WinLose_MainMenu", exitGame);
				if (type != Type.Win) {
					initButton(ButtonRight, "WinLose_Retry", retryPuzzle);
				} else {
					initButton(ButtonRight, "WinLose_Puzzle", nextPuzzle);
				}
			} else {
				initButtonPanelDefault();
			}
		}

		/// <summary>
		/// Same shape as the gauntlet layout, but the final-bout label is picked by IsFinalBout and
		/// the next button just leaves the match.
		/// </summary>
		private void initButtonPanelTrials() {
			var tc = GlobalSingleton<ClientController>.Instance.Trials;

			if (this.type == WinLoseController.Type.Win) {
				if (XDebug.Verify(tc != null) && tc.HasNextBout) {
					// More rounds available
					initButton(ButtonCenter, null);
					initButton(ButtonLeft, "WinLose_MainMenu", exitGame);
					string nextKey = !tc.IsFinalBout ? $"WinLose_NextBout{tc.Stage}" : "WinLose_FinalBout";
					initButton(ButtonRight, nextKey, nextTrial);
					return;
				}
			}

			initButtonPanelDefault();
		}

		private void initButtonPanelDefault() {
			initButton(ButtonCenter, "WinLose_MainMenu", exitGame);
			initButton(ButtonLeft, null);
			initButton(ButtonRight, null);
		}

		/// <summary>
		/// After Delay, chooses the button layout by match type for live games, or the default
		/// layout otherwise, then slides the panel in.
		/// </summary>
		private IEnumerator ShowButtonPanel() {
				
			yield return new WaitForSeconds(Delay);

			if (!XDebug.Verify(SceneSingleton<GameController>.IsInstantiated && LerpToggleButtonPanel != null
			   && ButtonLeft != null && ButtonRight != null && ButtonCenter != null))
			{
				yield break; // Unity Object was destroyed
			}

			bool hideButtonState = true;

			if (SceneSingleton<GameController>.Instance.IsLive)
			{
				switch (SceneSingleton<GameController>.Instance.MatchType)
				{
					case MatchType.Story:
					{
						initButtonPanelStoryMode();
						break;
					}
					case MatchType.Practice:
					{
						initButtonPanelPractice();
						break;
					}
					case MatchType.Brawl:
					{
						initButtonPanelBrawl();
						break;
					}
					case MatchType.Gauntlet:
					{
						initButtonPanelGauntlet();
						break;
					}
					case MatchType.Arena:
					{
						initButtonPanelArena();
                        break;
					}
					case MatchType.Versus:
					{
						initButtonPanelVersus();
                        break;
					}
					case MatchType.Ranked:
					{
						// This won't normally happen, but first seen on v4.0, if a Ranked game fails to start,
						// you can get a game with MatchType.Ranked, but not MatchType.Versus.
						XDebug.LogWarning("Ranked games should have a match type of versus!");
						initButtonPanelVersus();
						break;
					}
					case MatchType.Demo:
					{
						initButtonPanelDefault();
                        break;
					}
					case MatchType.TwoHG:
					{
						initButtonPanelTwoHG();
                        break;
					}
					case MatchType.Puzzle: {
						initButtonPanelPuzzle();
                        break;
					}
					case MatchType.Trials: {
						initButtonPanelTrials();
						break;
					}
					default:
					{
						XDebug.LogError("Unhandled match type.");
						initButtonPanelDefault();
						break;
					}
				}
			}
			else
			{
				initButtonPanelDefault();
			}

			// The hide button is shown and wired to hideWinLose.
			if (XDebug.Verify(HideButton != null)) {
				showHideButton(hideButtonState);
				if (hideButtonState) {
					initButton(HideButton, "", hideWinLose);
				}
			}

			// If the panel is already on, as live vs-human games set in show(), the background
			// lerps in; otherwise it snaps to full so only the panel animates.
			if (XDebug.Verify(LerpToggleButtonBackground != null))
			{
				if (LerpToggleButtonPanel.IsOn)
				{
					LerpToggleButtonBackground.IsOn = true;
				}
				else
				{
					LerpToggleButtonBackground.SnapTo(1f);
				}
			}
			LerpToggleButtonPanel.IsOn = true;
		}

		/// <summary>
		/// Suppresses rather than clears the GameEnd modal, hides the banner and restores the hands
		/// so the finished board can be viewed, with a game-over instruction shown for
		/// float.MaxValue seconds.
		/// </summary>
		private void hideWinLose() {
            ModalStates.Instance.Suppress(ModalState.GameEnd);
            showHideButton(false);
			hideGraphic();
			setHandsVisible(true);
			SceneSingleton<GameController>.Instance.DisplayInstruction(Localization.Get("WinLose_GameOver"), float.MaxValue);
		}

		/// <summary>
		/// Live games only; the button is made non-interactable before performing the front
		/// player's Good Game emote, with a text index from Localization.GetWeightedIndex.
		/// </summary>
		private void goodGame() {
			if (SceneSingleton<GameController>.IsInstantiated) {
				if (SceneSingleton<GameController>.Instance.IsLive) {
					GoodGameButton.Interactable = false;

					int playerIdx = SceneSingleton<GameController>.Instance.FrontPlayerIdx;
					EmoteClass emoteId = EmoteClass.GoodGame;
					int emoteTextId = Localization.GetWeightedIndex("EmoteText_GG");
					GamePerformer.Instance.Perform(new EmoteEvent(playerIdx, (int) emoteId, emoteTextId));
				}
			}
		}

		/// <summary>
		/// Same pattern as goodGame but with the Play Again emote, disabling playAgainButton when
		/// present.
		/// </summary>
		private void requestRematch() {
			if (SceneSingleton<GameController>.IsInstantiated) {
				if (SceneSingleton<GameController>.Instance.IsLive) {
					if (playAgainButton != null) {
						playAgainButton.Interactable = false;
					}

					int playerIdx = SceneSingleton<GameController>.Instance.FrontPlayerIdx;
					EmoteClass emoteId = EmoteClass.PlayAgain;
					int emoteTextId = Localization.GetWeightedIndex("EmoteText_PlayAgain");

					GamePerformer.Instance.Perform(new EmoteEvent(playerIdx, (int) emoteId, emoteTextId));
				}
			}
		}

		/// <summary>
		/// Fades music and ambient audio, enters the WinLoseBlackout modal state, and runs action
		/// after delay plus the scene fade-out time. Example: end() passes 1, so with a
		/// SceneFadeOutTime of 0.5 the action runs 1.5 seconds later.
		/// </summary>
		private void fadeOut(float delay, System.Action action) {

			GlobalSingleton<AudioData>.Instance.MusicController.Stop(GlobalSingleton<AudioData>.Instance.MusicFadeOutTime);

			GlobalSingleton<AudioData>.Instance.GameplayCombatSceneAmbient?.Stop(Moona.MUtil.StopMode.FadeOut, GlobalSingleton<AudioData>.Instance.MusicFadeOutTime);

			ModalStates.Instance.Set(ModalState.WinLoseBlackout);
			this.DoAfterDelay(delay + GameDatabase.UiData.SceneFadeOutTime, action);
		}

		// NOTE! We must handle the objects manually.
		// Just moving the HUDHolder isn't the most efficient (it contains stuff like hatch hand bkgd.
		private void setHandsVisible(bool visible) {
			// Each part is verified separately, so one missing piece does not stop the others from
			// being shown or hidden.
			foreach (var player in SceneSingleton<GameController>.Instance.Players)
			{
				if (XDebug.Verify(player.ManaBar != null))
				{
					player.ManaBar.Show(visible);
					if (XDebug.Verify(player.ManaBar.ManaBubble != null))
					{
						player.ManaBar.ManaBubble.gameObject.SetActive(visible);
					}
				}

				if (XDebug.Verify(player.Power != null))
				{
					player.Power.gameObject.SetActive(visible);
				}

				if (XDebug.Verify(player.endTurnButton != null))
				{
					player.endTurnButton.gameObject.SetActive(visible);
				}

				if (XDebug.Verify(player.Hand != null))
				{
					player.Hand.Show(visible);
				}
			}
		}

		/// <summary>
		/// Takes showTimestamp for the rewards delay and hides the hands. The panel starts snapped
		/// to hidden, except in live vs-human games, where it lerps on with the Good Game button
		/// shown.
		/// </summary>
		private void show() {
			if (SceneSingleton<GameController>.IsInstantiated) {
				SceneSingleton<GameController>.Instance.ReplayUi.Hide(false);
				SceneSingleton<GameController>.Instance.TimeScale = 1f;
			}

			showTimestamp = Time.time;

			setHandsVisible(false);

			gameObject.SetActive(true);

			if (XDebug.Verify(LerpToggleButtonPanel != null && LerpToggleButtonBackground != null))
			{
				LerpToggleButtonBackground.SnapTo(0f);

				if (SceneSingleton<GameController>.Instance.IsLive && SceneSingleton<GameController>.Instance.IsVsHuman)
				{
					LerpToggleButtonPanel.IsOn = true;
					showGoodGameButton(true);
				}
				else
				{
					LerpToggleButtonPanel.SnapTo(0f);
					showGoodGameButton(false);
				}
			}

			if (XDebug.Verify(Text != null)) {
				Text.text = getText();

				if (StartTarget != null && EndTarget != null) {

					// Moves the headline from StartTarget to EndTarget over 0.6 seconds.
					AnimPath.Animate(Text.gameObject, new AnimPath.Node[] {
						new AnimPath.Node(StartTarget.position, StartTarget.rotation, StartTarget.localScale, 0f, AnimPath.FieldFlags.None),
						new AnimPath.Node(EndTarget.position, EndTarget.rotation, EndTarget.localScale, .6f, AnimPath.FieldFlags.None)
					}, null, AnimPath.PathFlags.Default);
				}
			}

			if (Animator != null) {
				Animator.gameObject.SetActive(true);
				// The winner bool is set before the trigger so the Animator sees both when the
				// state starts.
				Animator.SetBool("winner", type == Type.Win);
				Animator.SetTrigger(getAnimation());
			}
		}

        private void exitGame() {
			end(() => SceneSingleton<GameController>.Instance.ExitGame());
		}
		
		/// <summary>
		/// Returns the length in seconds of the matching click-off clip, or 0 when there is no
		/// Animator or the clip is not found.
		/// </summary>
		private float hideGraphic() {
			float result = 0f;
			if (Animator != null) {
				Animator.SetTrigger("clickOff");
				
				var animationInfo = System.Array.Find(Animator.runtimeAnimatorController.animationClips,
					ii => string.Compare(ii.name, getClickOffAnimation()) == 0);
				
				if (XDebug.Verify(animationInfo != null)) {
					result = animationInfo.length;
				}
			}
			return result;
		}

		/// <summary>
		/// Ends combat, hides the tap text, panel and banner, then fades out and runs endAction
		/// after 1 second plus the scene fade time. A null endAction still ends combat and hides
		/// the UI but schedules nothing.
		/// </summary>
		private void end(System.Action endAction) {
			GlobalSingleton<ClientController>.Instance.EndCombat();

			if (TapToContinueText != null) {
				TapToContinueText.IsOn = false;
			}

			if (LerpToggleButtonPanel != null) {
				LerpToggleButtonPanel.IsOn = false;
			}
			hideGraphic();

			if (XDebug.Verify(endAction != null)) {
				fadeOut(1f, endAction);
			}
		}

		/// <summary>
		/// With all players present, the button shows the formatted rematch count, cur of total,
		/// and requests a rematch on click; otherwise it is disabled.
		/// </summary>
		public void HandlePlayAgain(int cur, int total, bool allPresent) {
			if (playAgainButton != null) {
				if (allPresent) {

					initButtonLocalized(playAgainButton, Localization.GetFormatted("WinLose_PlayAgainX", cur, total), requestRematch);
				} else {
					playAgainButton.Interactable = false;
					playAgainButton.LocalizeText = false;
					playAgainButton.Text = "WinLose_PlayAgain";
				}
			}
		}
	}
}
