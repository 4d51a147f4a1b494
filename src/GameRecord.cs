using System;
using System.Collections.Generic;
using BrisaTec.Util;


namespace BrisaTec.Ccg
{
	[Serializable]
	public class GameRecord : IPersistenceData
	{
		public SGame GameState;
		public GameHistory History;

		GameRecord() { }
		
		public GameRecord(SGame sgame, GameHistory history)
		{
			this.GameState = sgame;
			this.History = history;
		}


		/// <summary>
		/// Returns null on an unparseable or too-old version, a parse failure, or a missing game
		/// state or setup; callers only need to check for null.
		/// </summary>
		public static GameRecord Parse(string data, Json.OptionFlags flags = Json.OptionFlags.PerformVersioning)
		{
			var gameRecord = new GameRecord();

			// verify the version is parse-able and the correct version
			string responseMessage;
			int gameStateVersion = Json.ParseVersion(data, out responseMessage, flags);
			// A version below XVersion.Zero means the version itself could not be read, which is
			// logged as an error rather than quietly discarded.
			if (gameStateVersion < XVersion.Zero)
			{
				XDebug.LogError("Error parsing game state version:\n {0}", responseMessage);
				return null;
			}

			// Records older than the minimum are dropped with a plain log, not an error, since
			// they parse but cannot be trusted to replay.
			if (gameStateVersion < XVersion.MinimumValidGameState)
			{
				XDebug.Log("Discarded game state with version: {0} (less than minimum)", gameStateVersion);
				return null;
			}

			// attempt to parse the game state
			if (!Json.Parse<GameRecord>(data, out gameRecord, out responseMessage, flags))
			{
				XDebug.LogError("Error parsing game state:\n {0}", responseMessage);
				return null;
			}

			// Each Verify logs its message when the check fails, so the early return needs no log
			// of its own.
			if (!XDebug.Verify(gameRecord.GameState != null, "Game state missing game state."))
			{
				return null;
			}

			if (!XDebug.Verify(gameRecord.GameState.GameSetup != null, "Game state missing setup."))
			{
				return null;
			}

			return gameRecord;
		}


		/// <summary>Constructs the game state and replays all actions from the game history.</summary>
		/// <param name="gameSetup">Information used to create SGame.</param>
		/// <param name="history">Game actions.</param>
		/// <param name="localController">The controller of the 'local' player.</param>
		/// <param name="endGameActionIndex">Number of game actions to replay; -1 replays all of them.</param>
		/// <param name="ignoreChecksums">Used mostly for testing.</param>
		/// <returns>The validated game state.</returns>
		public static SGame Validate(GameSetup gameSetup, GameHistory history, DBID localController, int endGameActionIndex = -1, bool ignoreChecksums = false)
		{
			if (!XDebug.Verify(gameSetup != null))
			{
				return null;
			}
			
			// construct the initial game state
			var sgame = new SGame(gameSetup, true);
			
			if (!XDebug.Verify(sgame != null && sgame.GameSetup != null))
			{
				return null;
			}

			GameSimulator.SetupGame(sgame, localController, false);
			GameSimulator.BeginGame(sgame);

			// preChecksum is carried across iterations: it starts as the state after BeginGame and
			// becomes the previous action's computed post-state.
			uint postChecksum = 0, preChecksum = sgame.Checksum(0);

			// replay the game from the players moves
			if (history != null)
			{
				// An end index beyond the history is capped; for example 50 with 12 recorded
				// actions replays 12. Values below -1 replay nothing.
				endGameActionIndex = (endGameActionIndex == -1) ? history.GameActionCount : XMath.Min(endGameActionIndex, history.GameActionCount);
				for (int ii = 0; ii < endGameActionIndex; ++ii)
				{
					var node = history.GameAction(ii);

					// make sure the game state is up to date
					postChecksum = preChecksum;
					// A stored checksum of zero means none was recorded and skips the comparison,
					// so a state whose real checksum is zero is never checked.
					if (node.PreChecksum != 0 && postChecksum != node.PreChecksum)
					{
						if (ignoreChecksums)
						{
							XDebug.Log(string.Format("GameHistory.Validate() Prechecksum Mismatch. Index:{0}  Expected:{1}  Computed:{2}", ii, node.PreChecksum, postChecksum));
							// With ignoreChecksums the node is rewritten to the computed value,
							// which changes the history passed in.
							node.PreChecksum = postChecksum;
						}
						else
						{
							XDebug.LogWarning("GameRecord.Validate(). Prechecksum mismatch in node {0}.", ii);
							return null;
						}
					}

					// see if the player can even do this action
					var playerIndex = sgame.GetPlayer(node.AccountId);
					if (playerIndex < 0)
					{
						XDebug.LogWarning("GameRecord.Validate(). Invalid player in node {0}.", ii);
						return null;    // it more or less failed
					}

					// see if the action is valid
					uint playerDataChecksum;
					SGame errorSGame;
					// Validation runs against the unchanged sgame; only the clone below is
					// modified, so a failure leaves the last good state untouched.
					string resultString = GameSimulator.ValidateAction(sgame, playerIndex, node.Action, out errorSGame, out playerDataChecksum);
					if (resultString != null)
					{
						XDebug.LogWarning("GameRecord.Validate(). ValidateAction error node {0}. Error={1}.", ii, resultString);
						return null;    // it more or less failed
					}

					// run apply with all details
					var sgameAfter = sgame.CloneForValidation();
					resultString = GameSimulator.ApplyAction(sgameAfter, playerIndex, node.Action, false);
					if (resultString != null)
					{
						XDebug.LogWarning("GameRecord.Validate(). ApplyAction error node {0}. Error={1}.", ii, resultString);
						return null;    // it more or less failed
					}

					// The post-state checksum is stored in preChecksum because it is the expected
					// pre-state of the next action.
					preChecksum = sgameAfter.Checksum(0);
					if (node.PostChecksum != 0 && preChecksum != node.PostChecksum)
					{
						if (ignoreChecksums)
						{
							XDebug.Log(string.Format("GameHistory.Validate() Postchecksum Mismatch. Index:{0}  Expected:{1}  Computed:{2}", ii, node.PostChecksum, preChecksum));
							node.PostChecksum = preChecksum;
						}
						else
						{
							XDebug.LogWarning("GameRecord.Validate(). Postchecksum mismatch in node {0}.", ii);
							sgameAfter.DebugLog("LocallyReplayingEachGameActionSGame");
							return null;
						}
					}

					// assign the validated after state to sgame
					sgame = sgameAfter;
				}
			}

			return sgame;
		}
	}


	/// <summary>
	/// Contains a history of all game actions and game events.
	/// </summary>
	[Serializable]
	public class GameHistory : IJsonSerializeReceiver
	{
		/// <summary>
		/// Supported node types.
		/// </summary>
		public enum NodeType
		{
			GameAction,
			EndTurn,
			GameEvent
		}

		/// <summary>
		/// Nodes added to the GameHistory implement this interface.
		/// </summary>
		public interface INode
		{
			NodeType NodeType { get; }
			INode Clone();
			int Time { get; }
		}

		// the 'true' game history
		[SerializeToJson]
		List<INode> history							= new List<INode>();

		// the game history (only game action history)
		[NonSerialized]
		List<GameActionNode> gameActionHistory		= new List<GameActionNode>();
		
		/// <summary>
		/// The numbers of nodes in the history.
		/// Use the indexer to examine an individual node.
		/// </summary>
		public int Count { get { return history.Count; } }
		
		/// <summary>
		/// The number of game actions in the history.  There may be other nodes that are not game actions.
		/// Use method GameAction(int ii) to examine an individual game action.
		/// </summary>
		public int GameActionCount { get { return gameActionHistory.Count; } }

		public INode this[int index]
		{
			get
			{
				// Indices past the end give null instead of throwing; a negative index still
				// throws from the list.
				if (index >= history.Count)
				{
					return null;
				}
				return history[index];
			}
		}

		/// <summary>
		/// client turning on some additional tracking time because each node
		/// is not normally aware of timing off-client
		/// </summary>
		[NonSerialized]
		long beginTime;
		

		/// <summary>
		/// Time at which tracking of this history began, in milliseconds.
		/// </summary>
		public long BeginTime { get { return beginTime; } }

		
		/// <summary>
		/// How long it has been since the last action.
		/// </summary>
		public long TimeSinceLastNode { get { return XTime.Milliseconds - beginTime - lastNodeTimeOrZero(); } }

		/// <summary>
		/// Prepare the GameHistory to receive new game actions.
		/// </summary>
		/// <param name="timeOffset">
		/// Calculate a negative time duration, that should be the time since the first action.
		/// Time duration = CurrentTime - timeOffset.
		/// </param>
		public void Init(long timeOffset = 0)
		{
			// beginTime is moved back by the last action's time so new nodes continue that
			// timeline after a load. For example, a last node at 5000 ms and a timeOffset of 0 put
			// the next node at about 5000 ms.
			beginTime = XTime.Milliseconds;
			beginTime -= lastNodeTimeOrZero();
			beginTime -= timeOffset;
		}

		public GameActionNode GameAction(int ii)
		{
			if (!XDebug.Verify(gameActionHistory.IsValidIdx(ii)))
			{
				return null;
			}
			return gameActionHistory[ii];
		}
		
		/// <summary>
		/// Time of the last game action node, or zero if there is none.
		/// </summary>
		long lastNodeTimeOrZero() { return LastGameActionNode?.Time ?? 0; }
		
		public GameActionNode LastGameActionNode
		{
			get
			{
				if (gameActionHistory.Count <= 0)
				{
					return null;
				}
				else
				{
					return gameActionHistory[gameActionHistory.Count - 1];
				}
			}
		}


		public void Add(
			ulong token, 
			DBID accountId, 
			GameAction action,
			uint preChecksum,
			uint postChecksum,
			SGame sgame,
			int movesConsidered = 0)
		{
			var lastNode = LastGameActionNode;
			if (lastNode != null)
			{
				// Consecutive actions must chain checksums; a mismatch is only reported through
				// Verify and the node is still added.
				XDebug.Verify(preChecksum == lastNode.PostChecksum);
			}

			var node = new GameActionNode(
				history.Count, 
				token, 
				accountId, 
				action,
				preChecksum,
				postChecksum,
				sgame,
				movesConsidered,
				(int)(XTime.Milliseconds - beginTime));

			history.Add(node);
			gameActionHistory.Add(node);
		}


		public void AddEndTurn(int turnNumber)
		{
			history.Add(new EndTurnNode(history.Count, turnNumber));
		}

		
		public void Add(IGameEvent gameEvent)
		{
			history.Add(new GameEventNode(history.Count, gameEvent, (int)(XTime.Milliseconds - beginTime)));
		}


		/// <summary>
		/// Copies keep the source's index and time but drop the game state snapshot and the
		/// moves-considered count.
		/// </summary>
		public void Add(GameActionNode other)
		{
			var node = new GameActionNode(other.Index, other.Token, other.AccountId, other.Action, other.PreChecksum, other.PostChecksum, null, 0, other.Time);
			history.Add(node);
			gameActionHistory.Add(node);
		}

		
		/// <summary>
		/// See if the last action this player submitted is the same as the input parameters.
		/// </summary>
		public bool MatchesPlayersLastAction(DBID accountId, GameAction action, uint preChecksum, uint postChecksum)
		{
			// Only the most recent action by this account is compared; older matching actions are
			// ignored.
			for (int ii = gameActionHistory.Count - 1; ii >= 0; --ii)
			{
				var node = gameActionHistory[ii];
				if (accountId == node.AccountId)
				{
					return preChecksum == node.PreChecksum && postChecksum == node.PostChecksum && action == node.Action;
				}
			}
			return false;
		}

		
		/// <summary>
		/// Create a clone of this GameHistory. For portions of a GameHistory.
		/// </summary>
		/// <param name="gameActionStart">The GameAction index to start with. The node at the requested index will be included.</param>
		/// <param name="gameActionEnd">The GameAction index to end at. The node at the requested index is not included; a negative value means the last one.</param>
		public GameHistory Clone(int gameActionStart, int gameActionEnd)
		{
			var other = new GameHistory();

			if (history != null)
			{
				if (gameActionEnd < 0)
				{
					// this means 'last'
					gameActionEnd = GameActionCount;
				}
				gameActionEnd = XMath.Min(gameActionEnd, GameActionCount);
				gameActionStart = XMath.Clamp(gameActionStart, 0, gameActionEnd);

				// clone the nodes covering the requested game actions
				int ii = 0;
				// ii walks all nodes while jj counts action nodes, so non-action nodes between
				// actions in the range are copied too. Non-action nodes before the first action in
				// range are skipped.
				for (int jj = 0; jj < gameActionEnd; )
				{
					var node = history[ii];
					if (jj >= gameActionStart)
					{
						var clone = node.Clone();
						other.history.Add(clone);

						var gameAction = clone as GameActionNode;
						if (gameAction != null)
						{
							other.gameActionHistory.Add(gameAction);
						}
					}

					if (node is GameActionNode)
					{
						++jj;
					}
					++ii;
				}

				// trailing nodes up to the next game action node
				for (; ii < history.Count; ++ii)
				{
					var node = history[ii];
					if (node is GameActionNode)
					{
						break;
					}

					var clone = node.Clone();
					other.history.Add(clone);
				}
			}

			return other;
		}


		public GameHistory Clone()
		{
			// Non-action nodes before the first action are copied as well as those between and
			// after actions.
			return Clone(0, GameActionCount);
		}


		public void TruncateAtNode(int nodeIndex)
		{
			if (nodeIndex >= 0 && nodeIndex < history.Count)
			{
				history.RemoveRange(nodeIndex, history.Count - nodeIndex);
				// Matching is by each node's stored Index, which must equal its position in
				// history for the two lists to stay consistent.
				gameActionHistory.RemoveAll((node) => { return node.Index >= nodeIndex; });
			}
		}


		/// <summary>
		/// The maximum time between consecutive game actions after loading.
		/// </summary>
		private static int MaxTimeDifference = 30000;


		public abstract class BaseNode : INode
		{
			public int Index;
			public abstract NodeType NodeType { get; }

			public abstract INode Clone();

			// interface INode
			int INode.Time { get { return 0; }}

			BaseNode() { }

			protected BaseNode(int index)
			{
				this.Index = index;
			}
			
			protected void CloneInternal(BaseNode other)
			{
				other.Index = this.Index;
			}
		}


		public class GameActionNode : BaseNode, INode
		{
			public override NodeType NodeType { get { return NodeType.GameAction; } }

			public ulong Token;
			public DBID AccountId;
			public GameAction Action;
			public uint PreChecksum;
			public uint PostChecksum;
			public int MovesConsidered;
			public int Time;

			[NonSerialized]
			public SGame SGame;

			// interface INode
			int INode.Time { get { return Time; } }

			GameActionNode() : base(-1) { }

			public GameActionNode(
				int index,
				ulong token,
				DBID accountId,
				GameAction action,
				uint preChecksum,
				uint postChecksum,
				SGame sgame,
 				int movesConsidered,
				int time) : base(index)
			{
				this.Token = token;
				this.AccountId = accountId;
				this.Action = action;
				this.PreChecksum = preChecksum;
				this.PostChecksum = postChecksum;
				// The node keeps its own snapshot, so later changes to the live game are not
				// reflected in it.
				this.SGame = (sgame != null ? sgame.Clone() : null);
				this.MovesConsidered = movesConsidered;
				this.Time = time;
			}

			/// <summary>
			/// Clones leave the SGame snapshot out and keep it null.
			/// </summary>
			public override INode Clone()
			{
				var clone = new GameActionNode();
				CloneInternal(clone);
				return clone;
			}

			protected void CloneInternal(GameActionNode other)
			{
				base.CloneInternal(other);

				other.Token = this.Token;
				other.AccountId = this.AccountId;
				other.Action = this.Action;
				other.PreChecksum = this.PreChecksum;
				other.PostChecksum = this.PostChecksum;
				other.MovesConsidered = this.MovesConsidered;
				other.Time = this.Time;
			}
		}


		public class EndTurnNode : BaseNode, INode
		{
			public override NodeType NodeType { get { return NodeType.EndTurn; } }

			public int Turn;

			EndTurnNode() : base(-1) { }

			public EndTurnNode(int index, int turn) : base(index)
			{
				this.Turn = turn;
			}

			// interface INode
			int INode.Time { get { return 0; } }

			public override INode Clone()
			{
				var clone = new EndTurnNode();
				CloneInternal(clone);
				return clone;
			}
			protected void CloneInternal(EndTurnNode other)
			{
				base.CloneInternal(other);
				other.Turn = this.Turn;
			}
		}


		public class GameEventNode : BaseNode, INode
		{
			public override NodeType NodeType { get { return NodeType.GameEvent; } }

			public IGameEvent Event;
			public int Time;

			// interface INode
			int INode.Time { get { return Time; } }

			GameEventNode() : base(-1) { }

			public GameEventNode(int index, IGameEvent ev, int time) : base(index)
			{
				this.Event = ev;
				this.Time = time;
			}

			public override INode Clone()
			{
				var clone = new GameEventNode();
				CloneInternal(clone);
				return clone;
			}

			protected void CloneInternal(GameEventNode other)
			{
				base.CloneInternal(other);
				// Events are deep-copied, so a null Event makes cloning throw.
				other.Event = this.Event.Clone();
				other.Time = this.Time;
			}
		}

		public void OnBeforeJsonSerialize(Json.OptionFlags flags) { }

		/// <summary>
		/// gameActionHistory is not serialized and must be rebuilt here from history after every
		/// load.
		/// </summary>
		public void OnAfterJsonDeserialize(Json.OptionFlags flags)
		{
			// fill gameActionHistory from the history array
			if (history != null)
			{
				XList.GetAndCreateIfNull(ref gameActionHistory);
				gameActionHistory.Clear();

				foreach (var node in history)
				{
					var gameActionNode = node as GameActionNode;
					if (gameActionNode != null)
					{
						// Times are only normalized when loading, not for transmitted data. Each
						// action is kept no earlier than the previous one and at most 30 s after
						// it. For example, times 1000 then 90000 become 1000 then 31000.
						if ((flags & Json.OptionFlags.Transmit) == 0 && gameActionHistory.Count > 0)
						{
							var prevNode = gameActionHistory[gameActionHistory.Count - 1];

							if (gameActionNode.Time < prevNode.Time)
							{
								gameActionNode.Time = prevNode.Time;
							}
							else if (gameActionNode.Time - prevNode.Time > MaxTimeDifference)
							{
								gameActionNode.Time = prevNode.Time + MaxTimeDifference;
							}
						}

						gameActionHistory.Add(gameActionNode);
					}
				}
			}
		}
	}
}
