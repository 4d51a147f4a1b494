/*
 * Defines the network message classes for the card game, covering single and multiplayer game
 * start, resume, matchmaking and ready checks, in-game actions, errors and events, replays,
 * drafting and the gauntlet, arena and crucible modes. Every class derives from NetMessage and
 * hands its EMessage code to the base constructor. Most also take a ulong Token, either passed to
 * the base or assigned to the inherited Token field. Each class keeps a private or protected
 * parameterless constructor that sets only the code, while public constructors copy their
 * arguments into public fields. Request and reply classes often share one EMessage code, so the
 * class, not the code, tells them apart. Most classes ending in _ClFe carry a Readable attribute
 * with a MaxLen.
 */
using System.Xml.Serialization;
using BrisaTec;
using BrisaTec.Util;
using System.Collections.Generic;

#pragma warning disable 1591 // disables no xmldoc being available
namespace BrisaTec.Ccg {
/// <summary>
/// Carries everything needed to begin a single-player game in one message: the account, its
/// GameSetup and the SGame value. The public constructor chains to the private one, so the
/// StartSinglePlayerGame code is set before the fields are assigned.
/// </summary>
public class StartSinglePlayerGameMessage_FeCl : NetMessage {
	 public DBID AccountId;
	 public GameSetup GameSetup;
	 public SGame Game;
	private StartSinglePlayerGameMessage_FeCl() : base(EMessage.StartSinglePlayerGame) { }
  public StartSinglePlayerGameMessage_FeCl(DBID accountId, GameSetup gameSetup, SGame game) : this() {
    this.AccountId = accountId;
    this.GameSetup = gameSetup;
    this.Game = game;
  }
}
        

/// <summary>
/// Asks to resume a game of the given MatchType. Unlike most requests here, the public constructor
/// calls the base without a token and then assigns Token itself. The private and public
/// constructors therefore each name the ResumeGame code.
/// </summary>
[Readable(MaxLen = 50)]
public class ResumeGameMessage_ClFe : NetMessage {
    public MatchType MatchType;

    private ResumeGameMessage_ClFe() : base(EMessage.ResumeGame) { }

    public ResumeGameMessage_ClFe(ulong token, MatchType matchType)
        : base(EMessage.ResumeGame) {
        this.Token = token;
        this.MatchType = matchType;
    }
}

/// <summary>
/// Per-player timing values sent in ResumeGameMessage_FeCl and GameEndTurnPlayerUpdate_FeCl. As a
/// struct it is copied on assignment, and a default instance has both TimeSpans at zero.
/// </summary>
public struct PlayerGameAuxInfo {
    public System.TimeSpan DisconnectedGracePeriodRemaining;
    public System.TimeSpan EndTurnBonusTime;

    public PlayerGameAuxInfo(System.TimeSpan disconnectedGracePeriodRemaining, System.TimeSpan endTurnBonusTime) {
        DisconnectedGracePeriodRemaining = disconnectedGracePeriodRemaining;
        EndTurnBonusTime = endTurnBonusTime;
    }
};

/// <summary>
/// Game-wide timing state, a turn number and two pause durations, carried by the resume, disconnect
/// and reconnect messages. Being a struct, a message that never assigns it sends Turn 0 and zero
/// durations.
/// </summary>
public struct GameAuxInfo {
    public int Turn;
    public System.TimeSpan DisconnectedEndTurnPauseTime;
    public System.TimeSpan EndTurnPauseTime;

    public GameAuxInfo(int turn, System.TimeSpan disconnectedEndTurnPauseTime, System.TimeSpan endTurnPauseTime) {
        Turn = turn;
        DisconnectedEndTurnPauseTime = disconnectedEndTurnPauseTime;
        EndTurnPauseTime = endTurnPauseTime;
    }
}

/// <summary>
/// Reply to ResumeGameMessage_ClFe under the same ResumeGame code. It returns the game's id and
/// GameRecord together with both timing structs. Here the token goes to the base constructor rather
/// than being assigned afterwards.
/// </summary>
public class ResumeGameMessage_FeCl : NetMessage {
    public DBID GameId;
    public GameRecord GameRecord;
    public long TurnTimeOffset;
    public GameAuxInfo GameAuxInfo;
    public PlayerGameAuxInfo PlayerGameAuxInfo;

    private ResumeGameMessage_FeCl() : base(EMessage.ResumeGame) { }

    public ResumeGameMessage_FeCl(ulong token, DBID gameId, GameRecord gameRecord, long turnTimeOffset, GameAuxInfo gameAuxInfo, PlayerGameAuxInfo playerGameAuxInfo)
        : base(EMessage.ResumeGame, token) {
        this.GameId = gameId;
        this.GameRecord = gameRecord;
        this.TurnTimeOffset = turnTimeOffset;
        this.GameAuxInfo = gameAuxInfo;
        this.PlayerGameAuxInfo = playerGameAuxInfo;
    }
}

/// <summary>
/// Request to join matchmaking with a chosen deck, with MatchFlags passed along unchanged. The
/// reply EnterMatchmakingQueue_FeCl echoes MatchType and DeckId next to a MatchSessionId.
/// </summary>
[Readable(MaxLen = 120)]
public class EnterMatchmakingQueue_ClFe : NetMessage {
    public MatchType MatchType;
    public DBID DeckId;
    public MatchFlags MatchFlags;

    private EnterMatchmakingQueue_ClFe() : base(BrisaTec.EMessage.EnterMatchmakingQueue) { }

    public EnterMatchmakingQueue_ClFe(ulong token, MatchType matchType, DBID deckId, MatchFlags matchFlags)
        : this() {
        this.Token = token;
        this.MatchType = matchType;
        this.DeckId = deckId;
        this.MatchFlags = matchFlags;
    }
}

/// <summary>
/// Demo form of the queue request. The sender supplies the MatchSessionId itself and names the deck
/// by GUID instead of DBID. There is no token parameter.
/// </summary>
[Readable(MaxLen = 120)]
public class EnterMatchmakingQueueDemo_ClFe : NetMessage {
    public DBID MatchSessionId;
    public MatchType MatchType;
    public GUID DemoDeckId;
    
    private EnterMatchmakingQueueDemo_ClFe() : base(BrisaTec.EMessage.EnterMatchmakingQueueDemo) { }

    public EnterMatchmakingQueueDemo_ClFe(DBID matchSessionId, MatchType matchType, GUID demoDeckId) : this() {
        this.MatchSessionId = matchSessionId;
        this.MatchType = matchType;
        this.DemoDeckId = demoDeckId;
    }
}

/// <summary>
/// Reply to a queue request. MatchSessionId is the same kind of id that
/// MatchmakingUpdatePreferences_ClFe, CancelMatchmakingQueue_ClFe, MatchmakingQueueUpdate_FeCl and
/// MatchOnDeck_FeCl carry, so it ties those messages to this session.
/// </summary>
public class EnterMatchmakingQueue_FeCl : NetMessage {
    public DBID MatchSessionId;
    public MatchType MatchType;
    public long TimeEstimate;
    public DBID DeckId;

    private EnterMatchmakingQueue_FeCl() : base(BrisaTec.EMessage.EnterMatchmakingQueue) { }

    public EnterMatchmakingQueue_FeCl(ulong token, DBID matchSessionId, MatchType matchType, long timeEstimate, DBID deckId)
        : this() {
        this.Token = token;
        this.MatchSessionId = matchSessionId;
        this.MatchType = matchType;
        this.TimeEstimate = timeEstimate;
        this.DeckId = deckId;
    }
}

/// <summary>
/// Changes preferences for an existing session by MatchSessionId. Its code is
/// MatchmakingQueueUpdatePreferences, which is distinct from the MatchmakingQueueUpdate code used
/// by the status message.
/// </summary>
[Readable(MaxLen = 200)]
public class MatchmakingUpdatePreferences_ClFe : NetMessage {
    public DBID MatchSessionId;
    public MatchmakingPreferences Preferences;

    private MatchmakingUpdatePreferences_ClFe() : base(BrisaTec.EMessage.MatchmakingQueueUpdatePreferences) { }

    public MatchmakingUpdatePreferences_ClFe(ulong token, DBID matchSessionId, MatchmakingPreferences preferences)
        : this() {
        this.Token = token;
        this.MatchSessionId = matchSessionId;
        this.Preferences = preferences;
    }
}

/// <summary>
/// Two constructors serve two outcomes. The first fills the group, challenger and deck ids and
/// leaves Error null. The second sets only Error and leaves the three ids at their default values.
/// A non-null Error therefore marks the second form, as long as that constructor is never given
/// null.
/// </summary>
public class QueueChallengeGame_FeCl : NetMessage {
    public DBID MatchGroupId;
    public DBID ChallengerId;
    public DBID DeckId;
    public string Error;

    private QueueChallengeGame_FeCl() : base(EMessage.QueueChallengeGame) { }

    public QueueChallengeGame_FeCl(ulong token, DBID matchGroupId, DBID challengerId, DBID deckId)
        : this() {
        this.Token = token;
        this.MatchGroupId = matchGroupId;
        this.ChallengerId = challengerId;
        this.DeckId = deckId;
    }

    public QueueChallengeGame_FeCl(ulong token, string error)
        : this() {
        this.Token = token;
        this.Error = error;
    }
}

/// <summary>
/// Request naming only the match group. The reply QueueChallengeGame_FeCl adds the challenger and
/// deck, or an error string.
/// </summary>
[Readable(MaxLen = 120)]
public class QueueChallengeGame_ClFe : NetMessage {
    public DBID MatchGroupId;

    private QueueChallengeGame_ClFe() : base(EMessage.QueueChallengeGame) { }

    public QueueChallengeGame_ClFe(ulong token, DBID matchGroupId)
        : this() {
        this.Token = token;
        this.MatchGroupId = matchGroupId;
    }
}

/// <summary>
/// Uses the MatchmakingQueueUpdate code, separate from the preferences code. Status travels as a
/// raw ulong, with Removed as its own flag.
/// </summary>
public class MatchmakingQueueUpdate_FeCl : NetMessage {
    public DBID MatchSessionId;
    public ulong Status;
    public bool Removed;

    private MatchmakingQueueUpdate_FeCl() : base(BrisaTec.EMessage.MatchmakingQueueUpdate) { }

    public MatchmakingQueueUpdate_FeCl(ulong token, DBID matchSessionId, ulong status, bool removed)
        : this() {
        this.Token = token;
        this.MatchSessionId = matchSessionId;
        this.Status = status;
        this.Removed = removed;
    }
}

/// <summary>
/// Both constructors call the base directly with the same code rather than chaining, and neither
/// takes a token.
/// </summary>
[Readable(MaxLen = 120)]
public class CancelMatchmakingQueue_ClFe : NetMessage {
    public DBID MatchSessionId;

    private CancelMatchmakingQueue_ClFe() : base(BrisaTec.EMessage.CancelMatchmakingQueue) {}

    public CancelMatchmakingQueue_ClFe(DBID matchSessionId) : base(BrisaTec.EMessage.CancelMatchmakingQueue) {
        this.MatchSessionId = matchSessionId;
    }
}

/// <summary>
/// Announces a match for a queued session. PlayerTotal counts the participants, and AllowAutoReady
/// is passed through as given. The answer, MatchOnDeck_ClFe, carries this GameId with a Ready flag.
/// </summary>
public class MatchOnDeck_FeCl : NetMessage {
    public DBID MatchSessionId;
    public DBID GameId;
    public MatchType MatchType;
    public int PlayerTotal;
    public long ExpirationPeriod;
    public bool AllowAutoReady;

    private MatchOnDeck_FeCl() : base(EMessage.MatchOnDeck) { }

    public MatchOnDeck_FeCl(ulong token, DBID matchSessionId, DBID gameId, MatchType matchType, int playerTotal, long expirationPeriod, bool allowAutoReady) 
        : this() {
        this.Token = token;
        this.MatchSessionId = matchSessionId;
        this.GameId = gameId;
        this.MatchType = matchType;
        this.PlayerTotal = playerTotal;
        this.ExpirationPeriod = expirationPeriod;
        this.AllowAutoReady = allowAutoReady;
    }
}

/// <summary>
/// Answers by GameId only, not by session id. Ready is a single bool and no token is taken.
/// </summary>
[Readable(MaxLen = 80)]
public class MatchOnDeck_ClFe : NetMessage {
    public DBID GameId;
    public bool Ready;

    private MatchOnDeck_ClFe() : base(EMessage.MatchOnDeck) { }

    public MatchOnDeck_ClFe(DBID gameId, bool ready) 
        : this() {
        this.GameId = gameId;
        this.Ready = ready;
    }
}

/// <summary>
/// Progress of the ready check, given as ReadyCount out of PlayerTotal, for example 1 of 2.
/// ReturnToQueue is copied as given, and MatchType repeats the one from MatchOnDeck_FeCl.
/// </summary>
public class MatchOnDeckUpdate_FeCl : NetMessage {
    public DBID GameId;
    public MatchType MatchType;
    public int ReadyCount;
    public int PlayerTotal;
    public bool ReturnToQueue;
    
    private MatchOnDeckUpdate_FeCl() : base(EMessage.MatchOnDeckUpdate) { }

    public MatchOnDeckUpdate_FeCl(ulong token, DBID gameId, MatchType matchType, int readyCount, int playerTotal, bool returnToQueue)
        : this() {
        this.Token = token;
        this.GameId = gameId;
        this.MatchType = matchType;
        this.ReadyCount = readyCount;
        this.PlayerTotal = playerTotal;
        this.ReturnToQueue = returnToQueue;
    }
}

/// <summary>
/// Packs activity for several queue types into one uint. The value is built with MakeFlag and
/// tested with HasFlag.
/// </summary>
public class MatchQueueActivityUpdate_FeCl : NetMessage {
    public uint MatchQueueActivityFlags;

    private MatchQueueActivityUpdate_FeCl() : base(EMessage.MatchQueueActivityUpdate) { }

    public MatchQueueActivityUpdate_FeCl(uint matchQueueActivityFlags)
        : this() {
        MatchQueueActivityFlags = matchQueueActivityFlags;
    }

    /// <summary>
    /// Sets bit (int)queueType for a plain queue, or bit (int)queueType + 5 when mmr is true. For
    /// example, queue type 2 gives 1u &lt;&lt; 2 = 4, or 1u &lt;&lt; 7 = 128 with mmr, and several
    /// results are OR-ed together. The two ranges stay apart only while the type value is below 5:
    /// type 5 without mmr and type 0 with mmr both give bit 5. C# also takes a uint shift count
    /// modulo 32.
    /// </summary>
    public static uint MakeFlag(MatchQueueType queueType, bool mmr) { return 1u << ((int)queueType + (mmr ? 5 : 0)); }
    /// <summary>
    /// Masks both bits of the queue type, so it is true if either the plain or the mmr flag is set
    /// and cannot tell which. For example, type 2 builds the mask 4 | 128 = 132, and flags of 128
    /// give 128 &amp; 132 = 128, which is non-zero.
    /// </summary>
    public static bool HasFlag(uint flags, MatchQueueType queueType) { return (flags & ((1u << (int)queueType) | (1u << ((int)queueType + 5)))) != 0; }
}

/// <summary>
/// Carries nothing besides the token. Its code is JoinRanked, shared with JoinLeague_FeCl.
/// </summary>
[Readable(MaxLen = 50)]
public class JoinLeague_ClFe : NetMessage {
    private JoinLeague_ClFe() : base(BrisaTec.EMessage.JoinRanked) { }
    public JoinLeague_ClFe(ulong token) : base(BrisaTec.EMessage.JoinRanked, token) { }
}

/// <summary>
/// Requests the replay of one game by id, with the token passed to the base constructor.
/// </summary>
[Readable(MaxLen = 80)]
public class Replay_ClFe : NetMessage {
    public DBID GameId;

    private Replay_ClFe() : base(BrisaTec.EMessage.Replay) {}

    public Replay_ClFe(ulong token, DBID gameId)
        : base(BrisaTec.EMessage.Replay, token) {
        GameId = gameId;
    }
}

/// <summary>
/// Here GameRecord is a string, not the GameRecord type used by the resume and error messages.
/// AdditionalHistory defaults to null and Live to false, so callers that omit them send no extra
/// history nodes and Live false.
/// </summary>
public class Replay_FeCl : NetMessage {
    public DBID GameId;
    public string GameRecord;
    public List<GameHistory.GameActionNode> AdditionalHistory;
    public bool Live;
    private Replay_FeCl() : base(BrisaTec.EMessage.Replay) { }
    public Replay_FeCl(ulong token, DBID gameId, string gameRecord, List<GameHistory.GameActionNode> additionalHistory = null, bool live = false)
        : base(BrisaTec.EMessage.Replay, token) {
        GameId = gameId;
        GameRecord = gameRecord;
        AdditionalHistory = additionalHistory;
        Live = live;
    }
}

/// <summary>
/// Names only the game, under the EndBroadcast code, and takes no token.
/// </summary>
public class EndBroadCast_FeCl : NetMessage {
    public DBID GameId;

    private EndBroadCast_FeCl() : base(EMessage.EndBroadcast) { }
    public EndBroadCast_FeCl(DBID gameId) : this() {
        GameId = gameId;
    }
}

/// <summary>
/// Reply under the shared JoinRanked code with season, league id, name and RP value. Status is
/// optional and stays null when omitted.
/// </summary>
public class JoinLeague_FeCl : NetMessage {
    public int Season;
    public DBID League;
    public string Name;
    public int RP;
    public string Status;

    private JoinLeague_FeCl() : base(BrisaTec.EMessage.JoinRanked) { }

    public JoinLeague_FeCl(ulong token, int season, DBID league, string name, int rp, string status = null)
        : this() {
        this.Token = token;
        this.Season = season;
        this.League = league;
        this.Name = name;
        this.RP = rp;
        this.Status = status;
    }
}
/// <summary>
/// The argument order is GameSetup then AccountId, the reverse of
/// StartSinglePlayerGameMessage_FeCl. Because the two types differ, a swapped call fails to compile
/// rather than mixing values. Unlike the single-player message, it carries no SGame.
/// </summary>
public class StartMultiplayerGame_FeCl : NetMessage {
    public DBID AccountId;
    public GameSetup GameSetup;
    
    private StartMultiplayerGame_FeCl() : base(BrisaTec.EMessage.StartMultiPlayerGame) { }
    
    public StartMultiplayerGame_FeCl(GameSetup gameSetup, DBID accountId) : this() {
        this.GameSetup = gameSetup;
        this.AccountId = accountId;
    }
}
/// <summary>
/// Has no suffix and carries only a game id under the EnterGame code.
/// </summary>
[Readable(MaxLen = 80)]
public class EnterGameMessage : NetMessage {
    public DBID GameId;

    private EnterGameMessage() : base(EMessage.EnterGame) {
    }

    public EnterGameMessage(DBID gameId) : this() {
        this.GameId = gameId;
    }
}

/// <summary>
/// Wraps one GameResult value under the GameResult code, with no token.
/// </summary>
public class GameResultMessage_FeCl : NetMessage {
	public GameResult GameResult;
  
	private GameResultMessage_FeCl() : base(BrisaTec.EMessage.GameResult) { }
	
	public GameResultMessage_FeCl(GameResult gameResults) : this() {
		this.GameResult = gameResults;
	}
}

/// <summary>
/// The exit request names a game, while the reply ExitGameMessage_FeCl names an account instead,
/// both under the ExitGame code.
/// </summary>
[Readable(MaxLen = 90)]
public class ExitGameMessage_ClFe : NetMessage {
    public DBID GameId;

    private ExitGameMessage_ClFe() : base(BrisaTec.EMessage.ExitGame) {}
    
    public ExitGameMessage_ClFe(ulong token, DBID gameId) 
        : base(BrisaTec.EMessage.ExitGame, token) {
        GameId = gameId;
    }
}

public class ExitGameMessage_FeCl : NetMessage {
    public DBID AccountId;

    private ExitGameMessage_FeCl() : base(BrisaTec.EMessage.ExitGame) {}

    public ExitGameMessage_FeCl(ulong token, DBID accountId) 
        : base(BrisaTec.EMessage.ExitGame, token) {
        AccountId = accountId;
    }
}

/// <summary>
/// Sends one player's timing struct for a game. Player is an int here, unlike the NameIdPair used
/// by the disconnect and reconnect messages.
/// </summary>
public class GameEndTurnPlayerUpdate_FeCl : NetMessage {
    public DBID GameId;
    public int Player;
    public PlayerGameAuxInfo PlayerGameAuxInfo;
    private GameEndTurnPlayerUpdate_FeCl() : base(EMessage.GameEndTurnPlayerUpdate) { }
    public GameEndTurnPlayerUpdate_FeCl(DBID gameId, int player, PlayerGameAuxInfo playerGameAuxInfo) : base(EMessage.GameEndTurnPlayerUpdate) {
        this.GameId = gameId;
        this.Player = player;
        this.PlayerGameAuxInfo = playerGameAuxInfo;
    }
}


/// <summary>
/// Carries one GameAction with its Index, the acting Player and a pair of checksums.
/// GameSyncCounter, MovesConsidered and Msecs are extra fields that GameActionMessage_FeCl does not
/// have. Msecs defaults to 0 when omitted.
/// </summary>
[Readable(MaxLen = 1000)]
public class GameActionMessage : NetMessage {
    public DBID GameId;
    public int Index;
    public int Player;
    public GameAction Action;
    public uint PreChecksum;
    public uint PostChecksum;

    public int GameSyncCounter;
    public int MovesConsidered;

    public long Msecs;

    private GameActionMessage() : base(BrisaTec.EMessage.GameAction) { }

    public GameActionMessage(ulong token, DBID gameId, int index, int player, GameAction action, uint preChecksum, uint postChecksum, 
                int gameSyncCounter, int movesConsidered, long msecs = 0L)
        : this() {
        this.Token = token;
        this.GameId = gameId;
        this.Index = index;
        this.Player = player;
        this.Action = action;
        this.PreChecksum = preChecksum;
        this.PostChecksum = postChecksum;
        this.GameSyncCounter = gameSyncCounter;
        this.MovesConsidered = movesConsidered;
        this.Msecs = msecs;
    }
}

/// <summary>
/// Shares the GameAction code with GameActionMessage and repeats its game, index, player, action
/// and checksum fields. It drops the counter, moves and timing fields and passes the token to the
/// base.
/// </summary>
public class GameActionMessage_FeCl : NetMessage {
    public DBID GameId;
    public int Index;
    public int Player;
    public GameAction Action;
    public uint PreChecksum;
    public uint PostChecksum;

    private GameActionMessage_FeCl() : base(EMessage.GameAction) { }

    public GameActionMessage_FeCl(ulong token, DBID gameId, int index, int player, GameAction action, uint preChecksum, uint postChecksum)
        : base(EMessage.GameAction, token) {
        this.GameId = gameId;
        this.Index = index;
        this.Player = player;
        this.Action = action;
        this.PreChecksum = preChecksum;
        this.PostChecksum = postChecksum;
    }
}

/// <summary>
/// Mirrors the Index, PreChecksum, PostChecksum and GameSyncCounter fields of GameActionMessage
/// under the GameError code, but leaves out the action and player.
/// </summary>
[Readable(MaxLen = 250)]
public class GameErrorMessage_ClFe : NetMessage {
    public DBID GameId;
    public int Index;
    public uint PreChecksum;
    public uint PostChecksum;

    public int GameSyncCounter;

    private GameErrorMessage_ClFe() : base(EMessage.GameError) { }

    public GameErrorMessage_ClFe(ulong token, DBID gameId, int index, uint preChecksum, uint postChecksum, int gameSyncCounter)
        : this() {
        this.Token = token;
        this.GameId = gameId;
        this.Index = index;
        this.PreChecksum = preChecksum;
        this.PostChecksum = postChecksum;
        this.GameSyncCounter = gameSyncCounter;
    }
}

/// <summary>
/// Reply under the same GameError code. Besides the index, checksums and counter, it adds an error
/// string, the player and action, and a full GameRecord.
/// </summary>
public class GameErrorMessage_FeCl : NetMessage {
    public DBID GameId;
    public string Error;
    public int Index;
    public int Player;
    public GameAction Action;
    public uint PreChecksum;
    public uint PostChecksum;

    public int GameSyncCounter;

    public GameRecord GameRecord;

    private GameErrorMessage_FeCl() : base(EMessage.GameError) { }

    public GameErrorMessage_FeCl(ulong token, DBID gameId, string error, int index, int player, GameAction action, uint preChecksum, uint postChecksum, int gameSyncCounter, GameRecord gameRecord)
        : this() {
        this.Token = token;
        this.GameId = gameId;
        this.Error = error;
        this.Index = index;
        this.Player = player;
        this.Action = action;
        this.PreChecksum = preChecksum;
        this.PostChecksum = postChecksum;
        this.GameSyncCounter = gameSyncCounter;
        this.GameRecord = gameRecord;
    }
}

/// <summary>
/// GameEvent is typed as the IGameEvent interface, so any implementation can be passed in.
/// </summary>
[Readable(MaxLen = 256)]
public class GameEventMessage : NetMessage {
    public DBID GameId;
    public IGameEvent GameEvent;

    private GameEventMessage() : base(EMessage.GameEvent) { }

    public GameEventMessage(ulong token, DBID gameId, IGameEvent gameEvent)
        : this() {
        this.Token = token;
        this.GameId = gameId;
        this.GameEvent = gameEvent;
    }
}

/// <summary>
/// Announces a player, as a NameIdPair, with the remaining grace period. The constructor does not
/// take GameAuxInfo, so that field holds the struct default (Turn 0, zero durations) unless it is
/// assigned after construction.
/// </summary>
public class DisconnectMessage_FeCl : NetMessage {
    public NameIdPair Player;
    public System.TimeSpan DisconnectedGracePeriodRemaining;
    public GameAuxInfo GameAuxInfo;

    private DisconnectMessage_FeCl() : base(BrisaTec.EMessage.Disconnect) { }

    public DisconnectMessage_FeCl(NameIdPair player, System.TimeSpan disconnectedGracePeriodRemaining)
        : this() {
        this.Player = player;
        this.DisconnectedGracePeriodRemaining = disconnectedGracePeriodRemaining;
    }
}
/// <summary>
/// Under the ReconnectOther code, names a player and sets GameAuxInfo from the constructor, which
/// the disconnect message does not do.
/// </summary>
public class ReconnectOtherMessage_FeCl : NetMessage {
    public NameIdPair Player;
    public GameAuxInfo GameAuxInfo;

    private ReconnectOtherMessage_FeCl() : base(BrisaTec.EMessage.ReconnectOther) { }

    public ReconnectOtherMessage_FeCl(NameIdPair player, GameAuxInfo gameAuxInfo) : this() {
        this.Player = player;
        this.GameAuxInfo = gameAuxInfo;
    }
}

/// <summary>
/// Wraps a TitleTextPair under the ServerAnnouncement code, with no token.
/// </summary>
public class ServerAnnouncementMessage_FlCl : NetMessage {
    public TitleTextPair Data;

    private ServerAnnouncementMessage_FlCl() : base(EMessage.ServerAnnouncement) { }
    public ServerAnnouncementMessage_FlCl(TitleTextPair data) : this() {
        this.Data = data;
    }
}

/// <summary>
/// A pick names the Round, the card's GUID and an Index. DraftResponse_FeCl answers under the same
/// DraftPick code.
/// </summary>
[Readable(MaxLen = 80)]
public class DraftPick_ClFe : NetMessage {
    public int Round;
    public GUID CardGuid;
    public int Index;

    private DraftPick_ClFe() : base(BrisaTec.EMessage.DraftPick) { }
    public DraftPick_ClFe(ulong token, int round, GUID cardGuid, int index) : base(BrisaTec.EMessage.DraftPick, token) {
        this.Round = round;
        this.CardGuid = cardGuid;
        this.Index = index;
    }
}

public class DraftResponse_FeCl : NetMessage {
    public DraftResponse Response;
    private DraftResponse_FeCl() : base(BrisaTec.EMessage.DraftPick) { }
    public DraftResponse_FeCl(ulong token, DraftResponse response) : base(BrisaTec.EMessage.DraftPick, token) {
        this.Response = response;
    }
}

/// <summary>
/// Chains to the private constructor for the code and then assigns Token, as GetArenaState_ClFe
/// does. The crucible requests hand the token to the base instead.
/// </summary>
[Readable(MaxLen = 50)]
public class GetGauntletState_ClFe : NetMessage {
    private GetGauntletState_ClFe() : base(EMessage.GauntletGetState) { }
    public GetGauntletState_ClFe(ulong token) : this() { this.Token = token; }
}

public class GetGauntletState_FeCl : NetMessage {
    public GauntletState GauntletState;
    
    private GetGauntletState_FeCl() : base(EMessage.GauntletGetState) {}
    public GetGauntletState_FeCl(ulong token, GauntletState gauntletState) : this() {
        this.Token = token;
        this.GauntletState = gauntletState;
    }
}

/// <summary>
/// Base for gauntlet requests: Action selects the operation and Value is an optional integer
/// defaulting to 0. The protected parameterless constructor is the one the subclass's parameterless
/// constructor calls implicitly. The token is both passed to the base and assigned.
/// </summary>
[Readable(MaxLen=100)]
public class GauntletAction_ClFe : NetMessage {
    public GauntletState.EAction Action;
    public int Value;
    protected GauntletAction_ClFe() : base(EMessage.GauntletAction) { }
    public GauntletAction_ClFe(ulong token, GauntletState.EAction action, int value = 0) : base(EMessage.GauntletAction, token) {
        this.Token = token;
        this.Action = action;
        this.Value = value;
    }
}

/// <summary>
/// Sends a deck with its name, art, cardback and modifier GUIDs, and its MaxLen of 31000 is far
/// above the other requests. The base call fixes Action to EAction.Deck and Value to 0.
/// </summary>
[Readable(MaxLen = 31000)]
public class GauntletActionSendDeck_ClFe : GauntletAction_ClFe {
    public List<GUID> PlayerModifiers;
    public CardList Deck;
    public string Name;
    public GUID Art;
    public DeckCardback Cardback;

    private GauntletActionSendDeck_ClFe() { }
    public GauntletActionSendDeck_ClFe(ulong token, GauntletState.EAction action, CardList deck, List<GUID> playerModifiers, string name, GUID art, DeckCardback cardback) : base(token, GauntletState.EAction.Deck, 0) {
        this.Deck = deck;
        this.PlayerModifiers = playerModifiers;
        this.Name = name; 
        this.Art = art;
        this.Cardback = cardback;
    }
}

/// <summary>
/// Base for gauntlet replies, whose subclasses choose Action and Value through their base calls.
/// </summary>
public class GauntletAction_FeCl : NetMessage {
    public GauntletState.EAction Action;
    public int Value;
    protected GauntletAction_FeCl() : base(EMessage.GauntletAction) { }
    public GauntletAction_FeCl(ulong token, GauntletState.EAction action, int value = 0) : base(EMessage.GauntletAction, token) {
        this.Action = action;
        this.Value = value;
    }
}

public class GauntletActionNextBout_FeCl : GauntletAction_FeCl {
    public GauntletState.GauntletStage Stage;
    public GameSetup GameSetup;

    private GauntletActionNextBout_FeCl() { }
    /// <summary>
    /// Value comes from stage.StageIndex in the base call, so a null stage throws before any field
    /// is set. For example, a stage with StageIndex 3 yields Action Next and Value 3.
    /// </summary>
    public GauntletActionNextBout_FeCl(ulong token, GauntletState.GauntletStage stage, GameSetup gameSetup) : base(token, GauntletState.EAction.Next, stage.StageIndex) {
        this.GameSetup = gameSetup;
        this.Stage = stage;
    }
}

public class GauntletActionRewards_FeCl : GauntletAction_FeCl {
    public Rewards Rewards;

    private GauntletActionRewards_FeCl() { }
    /// <summary>
    /// Uses Action CollectReward and Value 0, and the rewards travel in their own field.
    /// </summary>
    public GauntletActionRewards_FeCl(ulong token, Rewards rewards) : base(token, GauntletState.EAction.CollectReward, 0) {
        Rewards = rewards;
    }
}

/// <summary>
/// Arena counterpart of GetGauntletState_ClFe under the ArenaGetState code.
/// </summary>
[Readable(MaxLen = 50)]
public class GetArenaState_ClFe : NetMessage {
    private GetArenaState_ClFe() : base(EMessage.ArenaGetState) { }
    public GetArenaState_ClFe(ulong token) : this() { this.Token = token; }
}

public class GetArenaState_FeCl : NetMessage {
    public ArenaState ArenaState;

    private GetArenaState_FeCl() : base(EMessage.ArenaGetState) {}
    public GetArenaState_FeCl(ulong token, ArenaState arenaState) : this() {
        this.Token = token;
        this.ArenaState = arenaState;
    }
}

/// <summary>
/// Mirrors GauntletAction_ClFe with ArenaState actions. Its protected parameterless constructor
/// serves ArenaActionSendDeck_ClFe.
/// </summary>
[Readable(MaxLen = 80)]
public class ArenaAction_ClFe : NetMessage {
    public ArenaState.EAction Action;
    public int Value;
    protected ArenaAction_ClFe() : base(EMessage.ArenaAction) { }
    public ArenaAction_ClFe(ulong token, ArenaState.EAction action, int value = 0) : base(EMessage.ArenaAction, token) {
        this.Token = token;
        this.Action = action;
        this.Value = value;
    }
}

/// <summary>
/// Same payload as the gauntlet deck request, but with MaxLen 30000 and the field named CardBack.
/// The base call fixes Action to EAction.Deck and Value to 0.
/// </summary>
[Readable(MaxLen = 30000)]
public class ArenaActionSendDeck_ClFe : ArenaAction_ClFe {
    public CardList Deck;
    public List<GUID> PlayerModifiers;
    public string Name;
    public GUID Art;
    public DeckCardback CardBack;

    private ArenaActionSendDeck_ClFe() { }
    public ArenaActionSendDeck_ClFe(ulong token, ArenaState.EAction action, CardList deck, List<GUID> playerModifiers, string name, GUID art, DeckCardback cardback) : base(token, ArenaState.EAction.Deck, 0) {
        this.Deck = deck;
        this.PlayerModifiers = playerModifiers;
        this.Name = name; 
        this.Art = art;
        this.CardBack = cardback;
    }
}

public class ArenaAction_FeCl : NetMessage {
    public ArenaState.EAction Action;
    public int Value;
    protected ArenaAction_FeCl() : base(EMessage.ArenaAction) { }
    public ArenaAction_FeCl(ulong token, ArenaState.EAction action, int value = 0) : base(EMessage.ArenaAction, token) {
        this.Action = action;
        this.Value = value;
    }
}

public class ArenaActionNextBout_FeCl : ArenaAction_FeCl {
    public ArenaState.ArenaStage Stage;
    public GameSetup GameSetup;

    private ArenaActionNextBout_FeCl() { }
    /// <summary>
    /// As in the gauntlet version, Value is taken from stage.StageIndex, so stage must not be null.
    /// </summary>
    public ArenaActionNextBout_FeCl(ulong token, ArenaState.ArenaStage stage, GameSetup gameSetup) : base(token, ArenaState.EAction.Next, stage.StageIndex) {
        this.GameSetup = gameSetup;
        this.Stage = stage;
    }
}

public class ArenaActionBoutResult_FeCl : ArenaAction_FeCl {
    public ArenaState.ArenaStage Stage;
    public ArenaState.EState State;
    public int Wins;
    public int Losses;
    public long EnergyDelta;

    private ArenaActionBoutResult_FeCl() { }
    /// <summary>
    /// Uses Action Result and Value 0. Stage, state, win and loss counts and EnergyDelta are
    /// carried in their own fields rather than in Value.
    /// </summary>
    public ArenaActionBoutResult_FeCl(ulong token, ArenaState.ArenaStage stage, ArenaState.EState state, int wins, int losses, long energyDelta) : base(token, ArenaState.EAction.Result, 0) {
        this.Stage = stage;
        this.State = state;
        this.Wins = wins;
        this.Losses = losses;
        this.EnergyDelta = energyDelta;
    }
}

public class ArenaActionRewards_FeCl : ArenaAction_FeCl {
    public Rewards Rewards;

    private ArenaActionRewards_FeCl() { }
    /// <summary>
    /// Uses Action CollectReward and Value 0, matching the gauntlet rewards reply.
    /// </summary>
    public ArenaActionRewards_FeCl(ulong token, Rewards rewards) : base(token, ArenaState.EAction.CollectReward, 0) {
        Rewards = rewards;
    }
}

/// <summary>
/// Like the other crucible request and response classes, it passes the token to the base, and its
/// parameterless constructor passes a token of 0 explicitly.
/// </summary>
[Readable(MaxLen = 50)]
public class CrucibleGetState_ClFe : NetMessage {
    private CrucibleGetState_ClFe() : base(EMessage.CrucibleGetState, 0) { }
    public CrucibleGetState_ClFe(ulong token) : base(EMessage.CrucibleGetState, token) { }
}

public class CrucibleGetStateResponse_FeCl : NetMessage {
    public CrucibleState CrucibleState;
    public List<STuple<DBID, string>> Decks;
    
    private CrucibleGetStateResponse_FeCl() : base(EMessage.CrucibleGetState, 0) {}
    /// <summary>
    /// Returns the crucible state plus a list of pairs, each holding a DBID and a string.
    /// </summary>
    public CrucibleGetStateResponse_FeCl(ulong token, CrucibleState crucibleState, List<STuple<DBID, string>> decks) : base(EMessage.CrucibleGetState, token) {
        CrucibleState = crucibleState;
        Decks = decks;
    }
}

/// <summary>
/// DeckId is readonly, so it can be set only in the constructor and stays fixed afterwards.
/// </summary>
[Readable(MaxLen = 80)]
public class CrucibleStart_ClFe : NetMessage {
    public readonly DBID DeckId;
     
    private CrucibleStart_ClFe() : base(EMessage.CrucibleStart, 0) { }
    public CrucibleStart_ClFe(ulong token, DBID deckId) : base(EMessage.CrucibleStart, token) {
        DeckId = deckId;
    }
}

public class CrucibleStartResponse_FeCl : NetMessage {
    public CrucibleState CrucibleState;
    public string Error;
    
    private CrucibleStartResponse_FeCl() : base(EMessage.CrucibleStart, 0) {}
    /// <summary>
    /// The constructor takes both a state and an Error string, and callers choose which to fill.
    /// </summary>
    public CrucibleStartResponse_FeCl(ulong token, CrucibleState crucibleState, string error) : base(EMessage.CrucibleStart, token) {
        CrucibleState = crucibleState;
        Error = error;
    }
}

/// <summary>
/// Names a crucible by CrucibleId and one of its nodes by the int NodeId, both readonly.
/// </summary>
[Readable(MaxLen = 80)]
public class CrucibleStartMatch_ClFe : NetMessage {
    public readonly DBID CrucibleId;
    public readonly int NodeId;
     
    private CrucibleStartMatch_ClFe() : base(EMessage.CrucibleStartMatch, 0) { }
    public CrucibleStartMatch_ClFe(ulong token, DBID crucibleId, int nodeId) : base(EMessage.CrucibleStartMatch, token) {
        CrucibleId = crucibleId;
        NodeId = nodeId;
    }
}

/// <summary>
/// Answers CrucibleStartMatch under the same code with a readonly GameSetup and Error. It has no
/// Readable attribute.
/// </summary>
public class CrucibleStartMatchResponse_ClFe : NetMessage {
    public readonly GameSetup GameSetup;
    public readonly string Error;
    
    private CrucibleStartMatchResponse_ClFe() : base(EMessage.CrucibleStartMatch, 0) {}
    public CrucibleStartMatchResponse_ClFe(ulong token, GameSetup gameSetup, string error) : base(EMessage.CrucibleStartMatch, token) {
        GameSetup = gameSetup;
        Error = error;
    }
}

/// <summary>
/// Names a crucible and node under the CrucibleNodeComplete code. Unlike the other crucible
/// messages, it takes no token and its parameterless constructor passes none.
/// </summary>
public class CrucibleNodeComplete_FeCl : NetMessage {
    public readonly DBID CrucibleId;
    public readonly int NodeId;
    
    private CrucibleNodeComplete_FeCl() : base(EMessage.CrucibleNodeComplete) {}
    public CrucibleNodeComplete_FeCl(DBID crucibleId, int nodeId) : base(EMessage.CrucibleNodeComplete) {
        CrucibleId = crucibleId;
        NodeId = nodeId;
    }
}

}
#pragma warning restore 1591 // restores no xmldoc being available  
