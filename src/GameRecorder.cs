/*
 * Drives replay and spectator playback of a recorded game. BeginReplay checks a history against
 * the game setup, builds a GameRecord holding the resulting state and history, and picks the node
 * to start from. Each Update call then plays every node that isTimeToAct says is due, through
 * GamePerformer. In spectate mode, AddHistory and AddGameEvent append incoming actions to the same
 * record, so Update keeps playing them. State lives in one lazily created instance; Reset returns
 * everything to live play, and the static properties read as live-off (false or 0) until that
 * instance exists.
 */
using System;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class GameRecorder
	{
		private static GameRecorder instance = null;

		private ReplayType replayType;
		private ReplaySpeed replaySpeed;
		private GameRecord gameRecord;
		private float lastTime;
		private bool paused;
		/// <summary>
		/// Index into actionDelays and gameSpeeds that Reset restores: 0.5 s between actions at
		/// normal game speed.
		/// </summary>
		private const int defaultSpeedSetting = 2;
		private int speed;
		private bool broadcastEnded;
		private int broadcastEndedMarqueeId;
		private int historyIndex;

		/// <summary>
		/// Indexed by speed setting 0 to 4. This is the pause between nodes in Short replay mode;
		/// for example, setting 4 waits 0.25 s.
		/// </summary>
		private static readonly float[] actionDelays = { 2.0f, 1f, 0.5f, 0.5f, 0.25f };
		/// <summary>
		/// Time scale applied while a replay is running and not paused; for example, setting 3
		/// plays at 1.5×.
		/// </summary>
		private static readonly float[] gameSpeeds = { 1.0f, 1f, 1f, 1.5f, 2.0f };

		private float timeScale = 1f;
		public static readonly string[] ReplaySpeedText =
		  { "ReplaySpeed_Slowest", "ReplaySpeed_Slow", "ReplaySpeed_Normal", "ReplaySpeed_Fast", "ReplaySpeed_Fastest" };

		private GameRecorder() { }

		/// <summary>
		/// Value to be multiplied with each entry delay to determine total delay, 1.0f is default.
		/// </summary>
		public float TimeScale
		{
			get { return timeScale; }
			// Every assignment is pushed to ClientController right away, so the new scale takes
			// effect without waiting for the next update.
			set
			{
				timeScale = value;
				ClientController.UpdateTimeScale();
			}
		}

		public static GameRecorder Instance
		{
			get
			{
				if (instance == null)
				{
					instance = new GameRecorder();
				}
				return instance;
			}
		}

		public static bool IsInstantiated
		{
			get { return instance != null; }
		}

		/// <summary>
		/// Only valid during replay or spectate.
		/// </summary>
		public GameHistory History
		{
			get { return gameRecord == null ? null : gameRecord.History; }
		}

		/// <summary>
		/// Only a replay changes TimeScale, so only a replay restores it to 1. Reset also sets
		/// every player back to local and clears the record, which makes IsLive true.
		/// </summary>
		public void Reset()
		{
			if (replayType == ReplayType.Replay)
			{
				TimeScale = 1;
			}

			replayType = ReplayType.Live;
			replaySpeed = ReplaySpeed.Original;
			gameRecord = null;
			lastTime = 0.0f;
			paused = false;
			speed = defaultSpeedSetting;
			broadcastEnded = false;
			broadcastEndedMarqueeId = -1;
			historyIndex = 0;
			foreach (Player player in GameController.Instance.Players)
			{
				player.SetLocal(true);
			}
		}

		public static bool IsLive
		{
			get { return IsInstantiated ? Instance.replayType == ReplayType.Live : false; }
		}

		public static bool IsReplay
		{
			get { return IsInstantiated ? Instance.replayType == ReplayType.Replay : false; }
		}

		public static bool IsSpectator
		{
			get { return IsInstantiated ? Instance.replayType == ReplayType.Spectate : false; }
		}

		public static bool IsPaused
		{
			get { return IsInstantiated ? Instance.paused : false; }
		}

		public static int MinSpeedSetting
		{
			get { return 0; }
		}

		public static int MaxSpeedSetting
		{
			// Returns 4 when the instance exists, because there are five delay entries.
			get { return IsInstantiated ? actionDelays.Length - 1 : 0; }
		}

		public static int SpeedSetting
		{
			get { return IsInstantiated ? Instance.speed : 0; }
			// The value is clamped to 0..4 (7 becomes 4). The time scale changes at once only
			// while a replay is playing; while paused, SetPause applies it on resume.
			set
			{
				if (IsInstantiated)
				{
					Instance.speed = XMath.Clamp(value, 0, actionDelays.Length - 1);

					if (IsReplay && !IsPaused)
					{
						Instance.TimeScale = gameSpeeds[Instance.speed];
					}
				}
			}
		}

		public static float GameSpeed
		{
			get { return IsInstantiated ? gameSpeeds[Instance.speed] : 0; }
		}

		/// <summary>
		/// Returns a new game instance populated with game history except final entry, which
		/// can be replayed by repeatedly calling Update.
		/// </summary>
		public SGame BeginReplay(SGame sgame, GameHistory history, ReplayType replayType, ReplaySpeed replaySpeed, int startAtGameActionIndex, int replayToTurn, DBID localController, bool ignoreChecksums = false)
		{
			// A negative start index picks the default: Replay starts from the first action, and
			// Spectate starts at the end of the history so only new actions are shown.
			if (sgame == null)
			{
				return null;
			}

			if (startAtGameActionIndex < 0)
			{
				switch (replayType)
				{
					case ReplayType.Replay:
						startAtGameActionIndex = 0;
						break;
					case ReplayType.Spectate:
						startAtGameActionIndex = history.GameActionCount;
						break;
					default:
						XDebug.LogWarning(String.Format("Unhandled replay type: {0}", replayType));
						exitError();
						break;
				}
			}

			// Reset must run before the new state is set up. It clears the previous session, and
			// this method sets replayType only at the end.
			Reset();
			history.TruncateAtNode(replayToTurn);

			// begin by simulating valid history to ensure internal consistency
			if (GameRecord.Validate(sgame.GameSetup, history, localController, -1, ignoreChecksums) == null)
			{
				return null;
			}

			// perform replay simulation to validate history and set final state
			SGame realState = GameRecord.Validate(sgame.GameSetup, history, localController, startAtGameActionIndex, ignoreChecksums);
			if (realState == null)
			{
				return null;
			}

			gameRecord = new GameRecord(realState, history);

			switch (replayType)
			{
				case ReplayType.Replay:
				case ReplayType.Spectate:
					// When the start index is at or beyond the last action, historyIndex points
					// past the end, so Update plays nothing until more nodes are appended.
					if (startAtGameActionIndex >= history.GameActionCount)
					{
						historyIndex = history.Count;
					}
					else if (XDebug.Verify(startAtGameActionIndex >= 0))
					{
						historyIndex = history.GameAction(startAtGameActionIndex).Index;
					}
					break;

				default:
					XDebug.LogWarning(String.Format("Unhandled replay type: {0}", replayType));
					return null;
			}

			this.replayType = replayType;
			this.replaySpeed = replaySpeed;
			lastTime = UnityEngine.Time.time;

			// Note that we cannot ResetRng here because history manually modifies the random seed for live games
			//  this would cause subsequent rands to be different.
			GamePerformer.ResetEffectInvocationBase(null);

			XDebug.Log("Begin Replay. {0} nodes in history.", history == null ? 0 : history.Count);
			return realState;
		}

		public static void SetPause(bool value)
		{
			if (!IsInstantiated || !IsReplay)
			{
				return;
			}

			Instance.paused = value;

			// Pausing drops the time scale to 1; resuming restores the scale for the current speed
			// setting.
			if (value)
			{
				Instance.TimeScale = 1f;
			}
			else
			{
				Instance.TimeScale = gameSpeeds[Instance.speed];
			}
		}

		/// <summary>
		/// Decides whether the node at index may be played now, based on seconds elapsed since
		/// lastTime. Fast mode waits a fixed 0.25 s, Short mode waits the per-speed delay, and any
		/// other mode replays the recorded gaps between nodes.
		/// </summary>
		private bool isTimeToAct(int index)
		{
			if (!GameController.IsInstantiated || !GameController.Instance.HasTurnBegun || paused || !XDebug.Verify(gameRecord != null))
			{
				return false; // not ready to act
			}
			float elapsedTime = UnityEngine.Time.time - lastTime;

			if (replaySpeed == ReplaySpeed.Fast && elapsedTime > 0.25f)
			{
				lastTime = UnityEngine.Time.time; // reset time so that we don't sneak in previous time not because of presentations
				return true;
			}

			if (replaySpeed == ReplaySpeed.Short)
			{
				if (!GamePerformer.Instance.PresentationQueueEmpty)
				{
					// if there are still presentations for lowest speed in queue, don't record the time passed
					// so that time isn't counted while presentations queue
					if (speed < 2)
					{
						lastTime = UnityEngine.Time.time;
					}
					return false;
				}

				float delay = speed >= 0 && speed < actionDelays.Length
				  ? actionDelays[speed]
				  : 0.5f;

				if (elapsedTime < delay)
				{
					return false;
				}

				lastTime = UnityEngine.Time.time;
				return true;
			}

			GameHistory.INode node = gameRecord.History[index];
			if (!XDebug.Verify(node != null))
			{
				return false;
			}

			int time = 0;
			switch (node.NodeType)
			{
				case GameHistory.NodeType.GameAction:
				case GameHistory.NodeType.GameEvent:
					time = node.Time;
					break;

				default:
					return false;
			}

			// Node times are in milliseconds. For example, a previous node at 1200 and this one at
			// 2000 give a wait of 0.8 s.
			float timeToWait = index == 0
			  ? (time / 1000.0f) // first node is a wait relative to start of turn so no need to subtract
			  : ((time - gameRecord.History[index - 1].Time) / 1000.0f);

			if (elapsedTime >= timeToWait)
			{
				// Because lastTime is reset after each node played, the next node in the same
				// Update call plays only if its recorded gap is zero or less.
				lastTime = UnityEngine.Time.time; // reset time
				return true;
			}

			return false;
		}

		private Player getPlayerForAction(GameAction action)
		{
			return GameController.GetPlayer(action.actor.PlayerIdx);
		}

		/// <summary>
		/// Called repeatedly. Live games return at once. Otherwise it plays as many due nodes as
		/// possible, in history order, advancing historyIndex past each one.
		/// </summary>
		public void Update()
		{
			if (IsLive)
			{
				return;
			}

			if (!XDebug.Verify(GameController.IsInstantiated && GameController.Instance.History != null))
			{
				Reset();
				return;
			}

			if (gameRecord == null || gameRecord.History.Count <= historyIndex)
			{
				// end of replay
				if (IsReplay && ClientController.Instance.IsStandAlone)
				{
					Reset();
				}

				// The marquee is shown once after EndBroadcast. Its id, which stays non-negative
				// until Reset, stops it from being shown again.
				if (IsSpectator && broadcastEnded && broadcastEndedMarqueeId < 0)
				{
					broadcastEndedMarqueeId = GameController.Instance.Marquee.Display("Broadcast Ended",
					  UnityEngine.TextAnchor.MiddleCenter,
					  GameDatabase.Instance.uiData.MarqueeHintColor, float.PositiveInfinity, true);
				}

				return;
			}

			while (historyIndex < gameRecord.History.Count && isTimeToAct(historyIndex))
			{
				GameHistory.INode node = gameRecord.History[historyIndex];
				if (!XDebug.Verify(node != null))
				{
					historyIndex++;
					return;
				}

				switch (node.NodeType)
				{
					case GameHistory.NodeType.GameAction:
						{
							GameHistory.GameActionNode gameActionNode = node as GameHistory.GameActionNode;
							if (!XDebug.Verify(gameActionNode != null))
							{
								return;
							}

							Player player = getPlayerForAction(gameActionNode.Action);
							if (!XDebug.Verify(player != null))
							{
								string msg = "Aborting replay with null player.";
								XDebug.LogError(msg);
								exitError();
								return;
							}

							// A non-null result from Perform is treated as an error and ends the
							// replay through the error dialog.
							if (GamePerformer.Instance.Perform(player, gameActionNode.Action, false, false, gameActionNode.PreChecksum, gameActionNode.PostChecksum) != null)
							{
								string msg = "Aborting replay because of a GamePerformer error.";
								XDebug.LogError(msg);
								exitError();
								return;
							}
						}
						break;
					case GameHistory.NodeType.GameEvent:
						{
							GameHistory.GameEventNode gameEventNode = node as GameHistory.GameEventNode;
							if (!XDebug.Verify(gameEventNode != null && gameEventNode.Event != null))
							{
								return;
							}

							GamePerformer.Instance.Perform(gameEventNode.Event);
						}
						break;

					// End-turn nodes need no playback; they only move the index forward.
					case GameHistory.NodeType.EndTurn:
						break;

					default:
						{
							string msg = string.Format("Unhandled node type: {0} {1}", node.NodeType, node.ToString());
							XDebug.LogWarning(msg);
						}
						break;
				}

				historyIndex++;
			}
		}

		private void exitError()
		{
			GameDialog.ShowOk("InternalError", GameController.Instance.ExitGameAfterFade);
		}

		public void StopReplay()
		{
			if (IsReplay)
			{
				XDebug.Log("Stop replay");
				Reset();
			}
		}

		public void EndBroadcast()
		{
			if (IsSpectator)
			{
				broadcastEnded = true;
			}
		}

		/// <summary>
		/// Makes sure a record exists so spectator data can be appended. If none exists, it builds
		/// a fresh game state from the current game setup with an empty history.
		/// </summary>
		private bool ensureGameRecord()
		{
			if (!XDebug.Verify(gameRecord != null))
			{
				if (!XDebug.Verify(GameController.IsInstantiated) || !XDebug.Verify(GameController.Instance.GameSetup != null))
				{
					exitError();
				}

				SGame state = new SGame(GameController.Instance?.GameSetup);
				GameSimulator.SetupGame(state, DBID.Invalid);
				GameSimulator.BeginGame(state);

				gameRecord = new GameRecord(state, new GameHistory());
			}

			return gameRecord != null;
		}

		public void AddHistory(int index, int player, DBID accountId, GameAction action, uint preChecksum, uint postChecksum)
		{
			if (ensureGameRecord())
			{
				// Actions must arrive in order: index must equal the number of actions already
				// recorded.
				if (XDebug.Verify(index == gameRecord.History.GameActionCount))
				{
					// The action is applied to a clone, so an action that fails leaves both the
					// recorded state and the history unchanged.
					SGame clone = gameRecord.GameState.Clone();
					string issue = GameSimulator.ApplyAction(clone, player, action);
					if (issue != null)
					{
						XDebug.LogWarning("Failed to apply game action: " + issue);
						return;
					}
					gameRecord.GameState = clone;
					gameRecord.History.Add(0, accountId, action, preChecksum, postChecksum, null);
				}
			}
		}

		public void AddGameEvent(IGameEvent gameEvent)
		{
			if (XDebug.Verify(gameEvent != null) && ensureGameRecord())
			{
				// The event acts on the recorded state and is given the recorded history, which
				// Update later reads.
				gameEvent.SPerform(gameRecord.GameState, null, gameRecord.History, false, false);
			}
		}
	}
}
