/*
 * Holds the whole state of one card-game match: its setup, seeded random generator, an IID-keyed
 * entity lookup, two teams, the player list, turn counter, current player and a list of phase
 * states whose first entry is the active phase. The game mode drives all seat, team and lane
 * arithmetic; in two-headed giant, seats 0 and 1 form team 0, seats 2 and 3 form team 1, and lane
 * 6 of 13 is shared. Clone builds copies for simulation, validation or a single player's limited
 * view. Checksum and Print fold the same fields in the same order into a CRC32, so two games can
 * be compared and a mismatch traced. After JSON loading, OnAfterJsonDeserialize rebuilds the teams
 * and runs the player and phase hooks in two passes, in a fixed order.
 */
using System;
using System.Text;
using System.Collections.Generic;
using UnityEngine;
using ThreadTask = System.Threading.Tasks.Task<bool>;
using BrisaTec;
using BrisaTec.Util;
using static BrisaTec.Util.Json;

namespace BrisaTec.Ccg {
  #region ObjectEditor
  [Serializable]
  public partial class SGame: IJsonSerializeReceiver { // Class instance definition
    private static int fieldCount = Extensions.GetFieldCount(typeof(SGame)) - 2;

    /// <summary>
    /// The low three bits are a small number field for the acting player rather than a flag; every
    /// other member is a single boolean bit.
    /// </summary>
    [Flags]
    private enum GameFlag {
      /// <summary>
      /// Stores the acting player index plus one, so 0 means no acting player (-1) and indices 0 to
      /// 6 fit.
      /// </summary>
      ActingPlayer = 0x7,
      Preview = 0x8,
      NonOmniscient = 0x10,
      Retry = 0x20,
      IsValidateAction = 0x40,
      PopulateOnReload = 0x80,
      Simulation = 0x100,
    }

    // data:
    [OmitFromChecksum]
    [SerializeToJson]
    private GameSetup gameSetup;
    /// <summary>
    /// Only read by validateLookup for logging; kept out of the checksum.
    /// </summary>
    [OmitFromChecksum]
    public string LastAction;
    /// <summary>
    /// While PhaseStates has entries, Push/PopPhaseState keep this equal to the first entry's
    /// phase.
    /// </summary>
    public GamePhaseT GamePhase;
    /// <summary>
    /// Seeded in the constructor and copied by Clone, so a clone continues the same random
    /// sequence; not folded into Checksum.
    /// </summary>
    public Rng rng;
    /// <summary>
    /// Clone creates this empty and only copies entities not already registered by the team and
    /// player clones, and only when cloneLookupEntities is set.
    /// </summary>
    [OmitFromChecksum]
    private SortedList<IID, SEntity> entityLookup;
    /// <summary>
    /// Not serialized; OnAfterJsonDeserialize always recreates exactly two teams.
    /// </summary>
    [NonSerialized]
    public STeam[] teams;
    public List<SPlayer> players = new List<SPlayer>();
    /// <summary>
    /// Incremented by one in NextTurn; GetNextTurn and the shared-lane rule in getPlayerIdx both
    /// read it.
    /// </summary>
    public int turn;
    public int curPlayerIdx;
    /// <summary>
    /// The most recently issued IID; GenerateIID increments it before returning, and RestoreEntity
    /// can raise it.
    /// </summary>
    public IID curIid;
    /// <summary>
    /// Set from the winner of the initiative roll.
    /// </summary>
    public int StartingTeam;
    /// <summary>
    /// Index 0 is the active phase state; null and empty are treated alike by Checksum and
    /// CurrentPhaseState.
    /// </summary>
    public List<PhaseState> PhaseStates;

    /// <summary>
    /// Clone copies this only for non-simulation requests; CloneForValidation copies it explicitly.
    /// </summary>
    [SerializeToJson]
    private ScenarioScript scenarioScript;
    /// <summary>
    /// Not serialized and not copied by Clone, so every clone starts with an empty queue.
    /// </summary>
    [NonSerialized]
    private Queue<TriggerQueueNode> triggerQueue = new Queue<TriggerQueueNode>();
    /// <summary>
    /// Kept free of duplicates by SchedulePendingOnAddRemoveAbilities; not copied by Clone.
    /// </summary>
    [NonSerialized]
    private List<IID> pendingOnAddRemoveAbilities = new List<IID>();
    /// <summary>
    /// Not serialized; Clone copies every bit except Simulation, which the clone's constructor
    /// sets.
    /// </summary>
    [NonSerialized]
    private GameFlag flags;

    /// <summary>
    /// Not copied by Clone, unlike EffectInvocationId below.
    /// </summary>
    [NonSerialized]
    public GameAction CurrentGameAction;
    [NonSerialized]
    public int EffectInvocationId;

    // ctor:
    private SGame() {
      // Only the lookup and the two-slot teams array are created; gameSetup, rng and curIid stay
      // at defaults.
      entityLookup = new SortedList<IID, SEntity>();
      teams = new STeam[2];
    }

    /// <summary>
    /// A rngSeed of 0 means a clock seed and a non-repeatable game; any other seed makes the random
    /// sequence reproducible. The two team slots start empty and players start as an empty list.
    /// </summary>
    public SGame(GameSetup gameSetup, bool simulation = false) {
      this.gameSetup = gameSetup;
      curIid = Globals.InitialIid;
      if (gameSetup.rngSeed == 0) {
        this.rng = new Rng(Rng.GetClockSeed());
      } else {
        this.rng = new Rng(0);
        this.rng.SetSeed(gameSetup.rngSeed);
      }
      entityLookup = new SortedList<IID, SEntity>();
      teams = new STeam[2];
      this.flags = (simulation ? GameFlag.Simulation : 0);
    }

    // property:
    public GameSetup GameSetup => gameSetup;
    public GameMode GameMode => GameSetup.gameMode;
    public MatchType MatchType => GameSetup.MatchType;
    public DBID GameId => GameSetup.id;

    /// <summary>
    /// Used by Clone, which assigns the entity lookup itself, so none is created here.
    /// </summary>
    private SGame(bool simulation) {
      teams = new STeam[2];
      this.flags = (simulation ? GameFlag.Simulation : 0);
    }

    public int Turn => turn;
    public int CurrentPlayerIdx => curPlayerIdx;
    /// <summary>
    /// Assumes players split evenly into two teams: with four players, index 3 gives 3 / 2 = 1;
    /// with two players, index 1 gives 1 / 1 = 1.
    /// </summary>
    public int CurrentTeam => curPlayerIdx / (players.Count / 2);
    /// <summary>
    /// Two-headed giant uses 13 lanes per side: 0 to 5 for the left seat, 6 shared, 7 to 12 for the
    /// right seat.
    /// </summary>
    public int LanesPerSide => GameMode != GameMode.TwoHeadedGiant ? 7 : 13;
    /// <summary>
    /// Increments first, so IIDs are handed out in rising order and each call returns a value one
    /// above the last.
    /// </summary>
    public IID GenerateIID() {
      curIid.Increment();
      return curIid;
    }

    /// <summary>
    /// One bit per player: four players give (1 &lt;&lt; 4) - 1 = 0xF.
    /// </summary>
    public uint AllPlayersRevealedFlags =>
      CalculateAllPlayersRevealedFlags(players.Count);

    public static uint CalculateAllPlayersRevealedFlags(int playerCount) =>
      (1u << playerCount) - 1u;

    /// <summary>
    /// Same value as AllPlayersRevealedFlags.
    /// </summary>
    public uint RevealedMask => (1u << players.Count) - 1u;

    public bool IsFourPlayer => GameSetup.IsFourPlayer;

    public bool IsGameStarted => GamePhase != GamePhaseT.None;
    public bool IsGameOver => GamePhase == GamePhaseT.GameOver;
    public bool IsGameOn =>
      GamePhase != GamePhaseT.None && !IsGameOver;
    public bool IsNormalPlayGamePhase =>
      GamePhase == GamePhaseT.Play || GamePhase == GamePhaseT.GameOver;

    public bool IsValidPlayerIndex(int index) =>
      0 <= index && index < players.Count;

    public bool IsValidLaneIndex(int index) =>
      0 <= index && index < LanesPerSide;

    public SortedList<IID, SEntity> Entities => entityLookup;
    public Queue<TriggerQueueNode> TriggerQueue => triggerQueue;
    public List<IID> PendingOnAddRemoveAbilities => pendingOnAddRemoveAbilities;

    public ScenarioScript ScenarioScript => scenarioScript;

    /// <summary>
    /// The exact inverse of IsSimulation; presentEndPhaseState only builds presentations when this
    /// is true.
    /// </summary>
    public bool IsPresentation => (flags & GameFlag.Simulation) == 0;

    /// <summary>
    /// This and the following boolean properties each set or clear one bit, leaving the
    /// ActingPlayer bits and the other flags untouched.
    /// </summary>
    public bool IsSimulation {
      get => (flags & GameFlag.Simulation) != 0;
      set {
        if (value)
          flags |= GameFlag.Simulation;
        else
          flags &= ~GameFlag.Simulation;
      }
    }

    public bool IsPreview {
      get => (flags & GameFlag.Preview) != 0;
      set {
        if (value)
          flags |= GameFlag.Preview;
        else
          flags &= ~GameFlag.Preview;
      }
    }

    public bool IsNonOmniscient {
      get => (flags & GameFlag.NonOmniscient) != 0;
      set {
        if (value)
          flags |= GameFlag.NonOmniscient;
        else
          flags &= ~GameFlag.NonOmniscient;
      }
    }

    public bool Retry {
      get => (flags & GameFlag.Retry) != 0;
      set {
        if (value)
          flags |= GameFlag.Retry;
        else
          flags &= ~GameFlag.Retry;
      }
    }

    public bool IsValidateAction {
      get => (flags & GameFlag.IsValidateAction) != 0;
      set {
        if (value)
          flags |= GameFlag.IsValidateAction;
        else
          flags &= ~GameFlag.IsValidateAction;
      }
    }

    public bool IsPopulateOnReload {
      get => (flags & GameFlag.PopulateOnReload) != 0;
      set {
        if (value)
          flags |= GameFlag.PopulateOnReload;
        else
          flags &= ~GameFlag.PopulateOnReload;
      }
    }

    /// <summary>
    /// Uses each player's own Index, not its list position, to look up liveness; FindIndex returns
    /// -1 when nobody is dead.
    /// </summary>
    public bool AreAllPlayersAlive() =>
      players.FindIndex(x => !IsPlayerAlive(x.Index)) < 0;

    /// <summary>
    /// Getter subtracts one, so cleared bits read as -1. Setter clears the three bits and stores
    /// value + 1 masked to three bits: 2 is stored as 3, -1 as 0, and 7 wraps to 0 and reads back
    /// as -1.
    /// </summary>
    public int ActingPlayer {
      get => (int)(GameFlag.ActingPlayer & flags) - 1;
      set {
        flags &= ~GameFlag.ActingPlayer;
        flags |= (GameFlag)((value + 1) & (int)GameFlag.ActingPlayer);
      }
    }

    public void SetScenarioScript(ScenarioScript scenarioScript) {
      this.scenarioScript = scenarioScript;
    }

    /// <summary>
    /// Lazy: filters players by IsWinner at enumeration time, so results reflect state when
    /// iterated.
    /// </summary>
    public IEnumerable<SPlayer> Winners {
      get {
        foreach (var player in this.players) {
          if (player.IsWinner)
            yield return player;
        }
      }
    }
    public IEnumerable<SPlayer> Losers {
      get {
        foreach (var player in this.players) {
          if (player.IsLoser)
            yield return player;
        }
      }
    }

    // operations:
    private static void validateLookup(SGame original, SGame clone) {
      // Logs both lookup sizes and then checks the key sets in both directions, warning for each
      // IID present on one side only.
      XDebug.Log("validateLookup: original:{0}  clone:{1}",
        original.entityLookup.Count, clone.entityLookup.Count);
      XDebug.Log("Last Action: {0}", original.LastAction);
      foreach (var o in original.entityLookup) {
        var iter = clone.entityLookup.ContainsKey(o.Key);
        if (!iter) {
          XDebug.LogWarning("Entity: {0} missing in clone.", ((ISEntity)o.Value).Desc);
        }
      }
      foreach (var o in clone.entityLookup) {
        var iter = original.entityLookup.ContainsKey(o.Key);
        if (!iter) {
          XDebug.LogWarning("Entity: {0} missing in original.", ((ISEntity)o.Value).Desc);
        }
      }
    }

    /// <summary>
    /// Builds a copy that shares gameSetup by reference. limitedInformation and povPlayer are
    /// passed to each player clone; if any player clone returns null, the whole clone is abandoned
    /// and null is returned. The result is a simulation if either the argument or this game says
    /// so.
    /// </summary>
    public SGame Clone(bool simulation = false, bool limitedInformation = false,
        int povPlayer = -1, bool cloneLookupEntities = false) {
      var game = new SGame(simulation || IsSimulation);
      game.gameSetup = this.gameSetup;
      game.GamePhase = GamePhase;
      // A copied generator, so the clone draws the same numbers this game would.
      game.rng = new Rng(this.rng);
      game.entityLookup = new SortedList<IID, SEntity>(this.entityLookup.Count);
      // Teams are cloned before players, and both before cloneEntityLookup, which skips IIDs
      // already present in the clone's lookup.
      for (var team = 0; team < teams.Length; ++team)
        game.teams[team] = teams[team].Clone(game);
      game.players = new List<SPlayer>(this.players.Count);
      foreach (var player in players) {
        var splayer = player.Clone(game, limitedInformation, povPlayer);
        if (splayer == null) {
          // Player filter failed.
          return null;
        }
        game.players.Add(splayer);
      }
      game.turn = this.turn;
      game.curPlayerIdx = this.curPlayerIdx;
      game.StartingTeam = this.StartingTeam;
      game.curIid = this.curIid;
      game.EffectInvocationId = this.EffectInvocationId;
      // An empty list becomes null in the clone; Checksum gives the same result for both.
      if (this.PhaseStates != null && this.PhaseStates.Count > 0) {
        game.PhaseStates = new List<PhaseState>();
        foreach (var state in PhaseStates) {
          if (XDebug.Verify(state != null)) {
            game.PhaseStates.Add(state.Clone(game));
          }
        }
      }
      // Simulation clones drop the scenario script.
      if (!simulation && scenarioScript != null) {
        game.scenarioScript = scenarioScript.Clone();
      }
      // OR is enough because the constructor set at most the Simulation bit; this also carries
      // over the acting player.
      game.flags |= (flags & ~GameFlag.Simulation);
      if (cloneLookupEntities) {
        this.cloneEntityLookup(game);
      }
      return game;
    }

    /// <summary>
    /// A simulation clone that still keeps its own copy of the scenario script.
    /// </summary>
    public SGame CloneForValidation() {
      var game = Clone(true);
      if (scenarioScript != null) {
        game.scenarioScript = scenarioScript.Clone();
      }
      return game;
    }

    /// <summary>
    /// Two passes. The first collects the IIDs of cards held by creatures, lane enchantments and
    /// player modifiers (following nested modifier sub-entities), considering only entities the
    /// clone lacks. The second clones every remaining missing entity by its type, so held cards are
    /// not cloned separately from their holders. The Clone results are discarded here.
    /// </summary>
    private void cloneEntityLookup(SGame clone) {
      var subentities = new HashSet<IID>();
      foreach (var sentity in this.entityLookup.Values) {
        if (!clone.entityLookup.TryGetValue(sentity.ISEntity.Iid,
            out _)) {
          buildSubEntities(subentities, sentity.ISEntity, 0);
        }
      }
      foreach (var sentity in this.entityLookup.Values) {
        if (!clone.entityLookup.TryGetValue(sentity.ISEntity.Iid,
            out _) && !subentities.Contains(sentity.ISEntity.Iid)) {
          switch (sentity) {
            case SCard scard:
              scard.Clone(clone);
              break;
            case SCreature screature:
              screature.Clone(clone);
              break;
            case SLaneEnchantment slaneEnchantment:
              slaneEnchantment.Clone(clone);
              break;
            case SPlayerModifier splayerModifier:
              splayerModifier.Clone(clone);
              break;
            default:
              XDebug.LogWarning($"Unhandled sentity: {sentity}");
              break;
          }
        }
      }
    }

    /// <summary>
    /// Only player modifiers recurse, through SubEntity; the depth cap of 1000 stops a chain that
    /// leads back on itself. Creatures, enchantments and modifiers without a card add nothing.
    /// </summary>
    void buildSubEntities(HashSet<IID> subentities, ISEntity sentity,
        int recursionCount) {
      if (recursionCount > 1000) {
        XDebug.LogWarning("Recursion max exceeded.");
        return;
      }
      switch (sentity) {
        case SCard scard:
          // nothing to do
          break;
        case SCreature screature when screature.HasCard:
          subentities.Add(screature.SCard.Iid);
          break;
        case SLaneEnchantment slaneEnchantment when slaneEnchantment.HasCard:
          subentities.Add(slaneEnchantment.SCard.Iid);
          break;
        case SPlayerModifier splayerModifier when splayerModifier.HasCard:
          subentities.Add(splayerModifier.SCard.Iid);
          var subSentity = splayerModifier.SubEntity as ISEntity;
          if (subSentity != null) {
            buildSubEntities(subentities, subSentity, recursionCount + 1);
          }
          break;
        default:
          XDebug.LogWarning($"Unhandled sentity: {sentity}");
          break;
      }
    }

    // Clone the GameSetup. Game may share a reference to the same
    // GameSetup. To modify the GameSetup, first ensure that you have your
    // own private clone.
    public void CloneGameSetup() {
      gameSetup = gameSetup.Clone();
    }

    /// <summary>
    /// Kinds of fixed IIDs laid out in the numeric range below the IIDs that GenerateIID hands out.
    /// </summary>
    public enum StaticIIDType {
      Lane,
      PlayerModifier,
      Library,
      Graveyard,
      Player,
      BoardLR,
    }

    /// <summary>
    /// Fixed layout: library 1 plus pot (1 to 4 for four pots), graveyard 5 plus pot, player
    /// modifiers 9 plus 5 per pot (9 to 28), lanes 29 plus 13 per pot (29 to 54 for two pots),
    /// players 55 plus pot, board halves 59 and 60.
    /// </summary>
    private const uint staticIID_libraryBegin = 0x1;
    private const uint staticIID_librarySpace = 0x1;
    private const uint staticIID_graveyardBegin = 0x5;
    private const uint staticIID_graveyardSpace = 0x1;
    private const uint staticIID_playerModifierBegin = 0x9;
    private const uint staticIID_playerModifierSpace = 0x5;
    private const uint staticIID_lanesBegin = 0x1d;
    private const uint staticIID_lanesSpace = 0xd;
    private const uint staticIID_playerBegin = 0x37;
    private const uint staticIID_playerSpace = 0x1;
    private const uint staticIID_boardBegin = 0x3b;
    private const uint staticIID_boardLRBegin = 0x3b;
    private const uint staticIID_boardLRSpace = 0x2;
    /// <summary>
    /// pot selects the block and index the slot inside it. Example: Lane, pot 1, index 2 gives 29 +
    /// 13 + 2 = 44. Library, Graveyard and Player ignore index; BoardLR ignores pot and uses 59 +
    /// index. An unknown type logs an error and returns IID.Invalid.
    /// </summary>
    public IID CreateStaticIID(StaticIIDType type, int pot, int index = 0) {
      switch (type) {
        case StaticIIDType.Lane:
          return new IID(staticIID_lanesBegin +
            (uint)pot * staticIID_lanesSpace + (uint)index);
        case StaticIIDType.PlayerModifier:
          return new IID(staticIID_playerModifierBegin +
            (uint)pot * staticIID_playerModifierSpace + (uint)index);
        case StaticIIDType.Library:
          return new IID(staticIID_libraryBegin +
            (uint)pot * staticIID_librarySpace);
        case StaticIIDType.Graveyard:
          return new IID(staticIID_graveyardBegin +
            (uint)pot * staticIID_graveyardSpace);
        case StaticIIDType.Player:
          return new IID(staticIID_playerBegin + (uint)pot * staticIID_playerSpace);
        case StaticIIDType.BoardLR:
          return new IID((uint)(staticIID_boardLRBegin + index));
      }
      XDebug.LogError("Unknown static IID type");
      return IID.Invalid;
    }
    /// <summary>
    /// Index 0 for a team's primary seat and 1 for the other: in two-headed giant, player 3 has
    /// primary 2, so it gets 59 + 1 = 60. In free-for-all the primary is always the player itself,
    /// so every player gets 59.
    /// </summary>
    public IID GetBoardLRIid(int playerIndex) {
      return CreateStaticIID(StaticIIDType.BoardLR,
        GetTeamIndex(playerIndex),
        GetPrimaryPlayerIndex(playerIndex) == playerIndex ? 0 : 1);
    }


    /// <summary>
    /// Rejects an invalid IID, null, or the shared NullSEntity through XDebug.Verify without adding
    /// anything; a duplicate IID makes SortedList.Add throw.
    /// </summary>
    public void AddEntityClone(IID iid, SEntity entity) {
      if (XDebug.Verify(iid.IsValid && entity != null && !ReferenceEquals(entity, NullSEntity.Instance))) {
        this.entityLookup.Add(iid, entity);
      }
    }
    public void AddEntity(IID iid, SEntity entity) {
      if (XDebug.Verify(iid.IsValid && entity != null && !ReferenceEquals(entity, NullSEntity.Instance))) {
        this.entityLookup.Add(iid, entity);
      }
    }
    /// <summary>
    /// Raises curIid to a restored IID above it, so later GenerateIID calls cannot reuse it: with
    /// curIid 100, restoring 120 makes the next generated IID 121.
    /// </summary>
    public void RestoreEntity(IID iid, SEntity entity) {
      this.AddEntity(iid, entity);
      if (iid.value > curIid.value) {
        curIid = iid;
      }
    }
    /// <summary>
    /// A missing IID is reported through XDebug.Verify instead of throwing.
    /// </summary>
    public void RemoveEntity(IID iid) {
      XDebug.Verify(this.entityLookup.Remove(iid),
        "Failed to remove entity: {0}", iid);
    }
    /// <summary>
    /// Null both when the IID is absent and when the entity is not a T.
    /// </summary>
    public T GetEntity<T>(IID iid) where T : SEntity =>
      GetEntity(iid) as T;
    public ISEntity GetEntity(IID iid) =>
      entityLookup.TryGetValue(iid, out SEntity entity) ? entity as ISEntity : null;
    /// <summary>
    /// True only in free-for-all.
    /// </summary>
    public bool SinglularEnemy {
      get {
        switch (GameMode) {
          case GameMode.FreeForAll:
            return true;
          case GameMode.TwoHeadedGiant:
            return false;
          default:
            return false;
        }
      }
    }

    // Get the index of an opponent player.
    public static int GetOppositePlayerIndex(GameSetup gameSetup, int player) {
      // With no setup, no player list or fewer than two players, the answer is fixed at 1.
      if (gameSetup == null || gameSetup.players == null ||
          gameSetup.players.Count <= 1) {
        return 1;
      }
      switch (gameSetup.gameMode) {
        case GameMode.FreeForAll:
          // Free-for-all takes the next seat: with three players, seat 2 gives 0.
          return (player + 1) % gameSetup.players.Count;
        case GameMode.TwoHeadedGiant:
          // Two-headed giant faces the same seat on the other team: 1 gives 3 and 3 gives 1.
          return (player + 2) % gameSetup.players.Count;
        default:
          return -1;
      }
    }
    public int GetOppositePlayerIndex(int player) =>
      GetOppositePlayerIndex(gameSetup, player);
    /// <summary>
    /// Returns null for an unknown mode; GetPlayer also returns null for an out-of-range index.
    /// </summary>
    public SPlayer GetOppositePlayer(int player) {
      int opponent = GetOppositePlayerIndex(player);
      return opponent < 0 ? null : GetPlayer(opponent);
    }

    // Get the index of an allied player.
    public static int GetAlliedPlayerIndex(GameSetup gameSetup, int player) {
      switch (gameSetup.gameMode) {
        case GameMode.TwoHeadedGiant:
          // Flips the low bit within the pair: 2 gives 3 and 1 gives 0.
          return (player / 2) * 2 + (1 - (player % 2));
      }
      XDebug.LogError("No allied player for this game mode.");
      return -1;
    }
    public int GetAlliedPlayerIndex(int player) =>
      GetAlliedPlayerIndex(gameSetup, player);
    public SPlayer GetAlliedPlayer(int player) {
      int ally = GetAlliedPlayerIndex(player);
      return ally < 0 ? null : GetPlayer(ally);
    }

    /// <summary>
    /// Negative indices give Invalid, and an unhandled mode treats any pair as Owner.
    /// </summary>
    public Relation GetRelation(int player1, int player2) {
      if (player1 < 0 || player2 < 0) {
        return Relation.Invalid;
      }
      switch (GameMode) {
        case GameMode.FreeForAll:
          return player1 == player2 ? Relation.Owner : Relation.Opponent;
        case GameMode.TwoHeadedGiant: {
            // Seats in the same pair share a team. Across teams, matching parity means the facing
            // seat (0 and 2 are Opponent), and differing parity means the diagonal seat (0 and 3
            // are OpponentAlly).
            if (player1 / 2 == player2 / 2) // A match
              return player1 == player2 ? Relation.Owner : Relation.Ally;
            // else, no match. Both opposing players or both allied.
            return player1 % 2 != player2 % 2 ? Relation.OpponentAlly : Relation.Opponent;
          }
        default:
          return Relation.Owner;
      }
    }

    /// <summary>
    /// Maps a board position to the player who owns it. In two-headed giant, lanes 0 to 5 belong to
    /// the team's even seat and 7 to 12 to its odd seat. Shared lane 6 goes to the acting player if
    /// that player is on this team, to the acting player's same-side seat on this team if not, and
    /// with no acting player to the seat given by (turn / 2) % 2. Example: team 1, lane 6, acting
    /// player 0 gives 2; no acting player at turn 3 gives 3.
    /// </summary>
    internal int getPlayerIdx(ActionTarget.Type type, int team, int lane) {
      if (!XDebug.Verify(type == ActionTarget.Type.Creature ||
          type == ActionTarget.Type.LaneEnchantment || type == ActionTarget.Type.Lane)) {
        return -1;
      }
      switch (this.GameMode) {
        case GameMode.TwoHeadedGiant:
          if (lane < 6) return team * 2;
          if (6 < lane) return team * 2 + 1;
          var actPlayerIdx = ActingPlayer;
          if (0 <= actPlayerIdx) {
            if (actPlayerIdx / 2 == team)
              return actPlayerIdx;
            return team * 2 + actPlayerIdx % 2;
          }
          return team * 2 + (turn / 2) % 2;
        default:
          // Outside two-headed giant, team and player index coincide.
          return team;
      }
    }

    /// <summary>
    /// Each entity resolves its own player index, and the pair is then compared with the integer
    /// overload; entities without a target type give Invalid.
    /// </summary>
    public Relation GetRelation(ISEntity entity1, ISEntity entity2) {
      if (entity1 == null || entity2 == null ||
          entity1.ActionTargetType == ActionTarget.Type.None ||
          entity2.ActionTargetType == ActionTarget.Type.None) {
        return Relation.Invalid;
      }

      var player1 = entity1.GetPlayerIdx(this);
      var player2 = entity2.GetPlayerIdx(this);

      return GetRelation(player1, player2);
    }

    public Relation GetRelation(int player1, ISEntity entity2) {
      if (!XDebug.Verify(entity2 != null) ||
          entity2.ActionTargetType == ActionTarget.Type.None) {
        return Relation.Invalid;
      }
      var player2 = entity2.GetPlayerIdx(this);
      return GetRelation(player1, player2);
    }
    /// <summary>
    /// teams always has two slots, so only 0 and 1 are usable here.
    /// </summary>
    public STeam GetTeam(int team) {
      return teams[team];
    }
    /// <summary>
    /// Goes through GetOppositePlayer, so in an unhandled game mode that call yields null before
    /// the team lookup.
    /// </summary>
    public STeam GetOpposingTeamFromPlayerIndex(int playerIdx) {
      return GetTeam(GetOppositePlayer(playerIdx).TeamIndex);
    }

    public void AddPlayer(SPlayer pl) {
      players.Add(pl);
    }
    /// <summary>
    /// Reports a bad index through XDebug.Verify and returns null rather than throwing.
    /// </summary>
    public SPlayer GetPlayer(int idx) {
      if (!XDebug.Verify(this.players != null)) {
        return null;
      }
      if (!XDebug.Verify(0 <= idx && idx < this.players.Count,
            "Invalid player index:{0}", idx)) {
        return null;
      }
      return this.players[idx];
    }
    /// <summary>
    /// Searches GameSetup.players rather than players, so the result is a player index only while
    /// both lists share order; -1 when the account is absent.
    /// </summary>
    public int GetPlayer(DBID accountId) {
      int idx = -1;
      if (XDebug.Verify(this.players != null)) {
        idx = this.GameSetup.players.FindIndex(ii => ii.id == accountId);
        XDebug.Verify(idx >= 0);
      }
      return idx;
    }

    public int GetTeamIndex(int playerIndex) {
      switch(GameMode) {
        case GameMode.TwoHeadedGiant:
          return playerIndex / 2;
        default:
          return playerIndex;
      }
    }

    /// <summary>
    /// In two-headed giant, lane 6 is the middle of the 13 lanes.
    /// </summary>
    public bool IsSharedLane(int laneIndex) {
      switch (GameMode) {
        case GameMode.TwoHeadedGiant:
          return laneIndex == 6;
        default:
          return false;
      }
    }

    // Can a player control a particular lane or ability.
    public bool CanControl(int player, int lanePlayer, int laneTeam, int laneIndex) {
      // Example in two-headed giant: player 1 on team 0's shared lane 6 is not the lane player 0,
      // but both are team 0, so control is allowed.
      if (player == lanePlayer) { // Do you own this lane?
        return true; // Yes you own it.
      }
      // No you don't own it individually.
      if (!IsSharedLane(laneIndex)) {
        return false; // This lane cannot be shared.
      }
      var playerTeam = GetTeamIndex(player);
      return playerTeam == laneTeam; // Can you share it with your teammate.
    }
    // Can a player control a particular lane.
    public bool CanControlLane(int player, int team, int lane) {
      switch (GameMode) {
        case GameMode.TwoHeadedGiant:
          if (player / 2 != team)
            return false; // Opposing lane.
          if (lane < 6) {
            // Left hand lane only for left hand player.
            return player == team * 2;
          }
          // Shared lane for both, right hand lane only for right hand player.
          return lane <= 6 || player == team * 2 + 1;
        default:
          return team == player;
      }
    }
    // Can a player applied an ownership effect against another with a
    // particular lane.
    public bool CanApplyPersistentOwnerAbility(int sourceLane, int targetLane) {
      switch (GameMode) {
        case GameMode.TwoHeadedGiant:
          if (sourceLane == 6 || targetLane == 6)
            return true;
          return (sourceLane < 6) == (targetLane < 6);
        default:
          return true;
      }
    }
    // Get the index of the primary player for this player's team.
    public int GetPrimaryPlayerIndex(int playerIndex) {
      // The team's even seat: 3 gives 2 and 1 gives 0.
      switch (GameMode) {
        case GameMode.FreeForAll:
          return playerIndex;
        case GameMode.TwoHeadedGiant:
          return playerIndex / 2 * 2;
        default:
          XDebug.LogError("Invalid game mode");
          return -1;
      }
    }
    private SPlayer getPrimaryPlayer(int playerIndex) {
      switch (GameMode) {
        case GameMode.FreeForAll:
          return GetPlayer(playerIndex);
        case GameMode.TwoHeadedGiant:
          return GetPlayer(playerIndex / 2 * 2);
        default:
          XDebug.LogError("Invalid game mode");
          return null;
      }
    }
    /// <summary>
    /// Indexes players directly, so a bad index throws, unlike GetPlayer.
    /// </summary>
    public bool IsPlayerAlive(int playerIndex) {
      return players[playerIndex].IsAlive;
    }

    /// <summary>
    /// Takes a team index: in two-headed giant the team's turn is when its even seat is current. An
    /// unhandled mode is reported through XDebug.Verify, and its result is returned.
    /// </summary>
    public bool IsTeamsTurn(int idx) {
      switch (GameMode) {
        case GameMode.FreeForAll:
          return curPlayerIdx == idx;
        case GameMode.TwoHeadedGiant:
          return curPlayerIdx == idx * 2;
      }
      return XDebug.Verify(false);
    }

    /// <summary>
    /// Takes a player index: both seats of a pair share the turn because curPlayerIdx only lands on
    /// even seats in two-headed giant (initiative snaps to them and NextTurn steps by 2).
    /// </summary>
    public bool IsPlayersTurn(int idx) {
      switch (GameMode) {
        case GameMode.FreeForAll:
          return curPlayerIdx == idx;
        case GameMode.TwoHeadedGiant:
          return curPlayerIdx == idx / 2 * 2;
      }
      return XDebug.Verify(false);
    }

    // Return the next turn number given the passed player index.
    public int GetNextTurn(int playerIndex) {
      switch (GameMode) {
        case GameMode.FreeForAll:
        case GameMode.TwoHeadedGiant:
          // Sides alternate, so a player whose turn it is now plays again two turns later: at turn
          // 5 that gives 7, and otherwise 6.
          return IsPlayersTurn(playerIndex) ? Turn + 2 : Turn + 1;
        default:
          return Turn;
      }
    }

    /// <summary>
    /// Each player rolls 1 to 20 plus their bonus, in seat order, which fixes the order of random
    /// draws. Ties keep the earlier seat because only a strictly higher total takes the lead.
    /// </summary>
    private void rollInitiativeFFA() {
      curPlayerIdx = 0;
      int max = rng.GenerateInt(1, 20) + players[0].InitiativeBonus;
      for (var idx = 1; idx < players.Count; ++idx) {
        var r = rng.GenerateInt(1, 20) + players[idx].InitiativeBonus;
        if (r > max) {
          curPlayerIdx = idx;
          max = r;
        }
      }
      StartingTeam = GetTeamIndex(curPlayerIdx);
    }

    /// <summary>
    /// The best individual roll decides the team, and the start moves to that team's even seat, so
    /// seat 3 winning starts seat 2.
    /// </summary>
    private void rollInitiative2HG() {
      rollInitiativeFFA();
      if (curPlayerIdx == 1)
        curPlayerIdx = 0;
      else if (curPlayerIdx == 3)
        curPlayerIdx = 2;
      this.StartingTeam = GetTeamIndex(curPlayerIdx);
    }

    /// <summary>
    /// Game modes other than the two handled here leave the current player and starting team
    /// unchanged.
    /// </summary>
    public void RollInitiative() {
      switch (GameMode) {
        case GameMode.FreeForAll: {
            rollInitiativeFFA();
            return;
          }
        case GameMode.TwoHeadedGiant: {
            rollInitiative2HG();
            return;
          }
      }
    }

    /// <summary>
    /// Two-headed giant steps two seats (0, 2, 0 with four players); free-for-all steps one seat,
    /// wrapping around the player count.
    /// </summary>
    public void NextTurn() {
      turn += 1;
      curPlayerIdx += GameMode == GameMode.TwoHeadedGiant ? 2 : 1;
      curPlayerIdx %= players.Count;
    }

    /// <summary>
    /// Iterator: the ActingPlayer assignment runs only when enumeration starts and stays set
    /// afterwards. Abilities without an activation trigger yield nothing, a target-less ability
    /// yields the NullSEntity placeholder, and fixed targets yield a single player or the
    /// activator. Otherwise it yields zone targets of each player whose relation the flags allow,
    /// then board entities of both teams.
    /// </summary>
    public IEnumerable<ISEntity> GetTargets(SPlayer splayer, ISEntity sactor,
        SCardAbility ability, int abilityIndex, IDictionary<string, object> valueStore = null) {
      ActingPlayer = splayer.Index;
      if (!ability.IsTriggered(new TriggerSet(Trigger.Activate, Trigger.TriggeredActivation))) {
        yield break;
      }

      if (ability.Data.targetFlags == TargetFlagPreset.None) {
        yield return NullSEntity.Instance;
      } else if (ability.Data.targetFlags.TargetsEffectController) {
        yield return splayer;
      } else if (ability.Data.targetFlags.TargetsOpposingPlayer) {
        yield return this.GetPlayer(GetOppositePlayerIndex(splayer.Index));
      } else if (ability.Data.targetFlags.TargetsActivator) {
        // The activator is offered only if its own target type is allowed.
        if (ability.Data.targetFlags.IsValidActivatorTarget(sactor.ActionTargetType)) {
          yield return sactor;
        }
      } else {
        TriggerSet triggers = ability.Data.triggerFlags;
        TargetFlagSet targetFlags = ability.Data.targetFlags;
        foreach (var player in players) {
          var relation = GetRelation(splayer.Index, player.Index);
          if (!targetFlags.CanTargetRelation(relation)) {
            continue;
          }
          foreach (var sentity in GetTargets(player, targetFlags,
              (ISEntity sentity) => ability.IsTriggeredOnTarget(
                new SActivationContext(this, sactor, triggers, sentity,
                  relation, valueStore: valueStore)))) {
            yield return sentity;
          }
        }

        // The board scan is skipped unless some board entity type is targetable.
        if (targetFlags.HasAnyFlags(
          TargetFlag.Creature, TargetFlag.LaneEnchantment, TargetFlag.Lane)) {
          foreach (var team in teams) {
            foreach (var sentity in GetTargets(this, splayer.Index,
                team, targetFlags,
                (sentity, relation) => ability.IsTriggeredOnTarget(
                  new SActivationContext(this, sactor, triggers, sentity,
                    new ACTargets(sentity),
                    relation,
                    sactor.Lane, sentity.Lane, sactor.Lane, sentity.Lane,
                    valueStore: valueStore)))) {
              yield return sentity;
            }
          }
        }
      }
    }

    /// <summary>
    /// Merges the target flags of every alive ability carrying the trigger, both overall and split
    /// by the relation each ability can target. No flags yields only the NullSEntity placeholder. A
    /// union that is exactly the controller-player or opposing-player preset yields that one
    /// player. Otherwise each player is scanned with the flags for their relation to the card's
    /// owner, then both teams' boards with the overall flags.
    /// </summary>
    public IEnumerable<ISEntity> GetTargets(SCard scard, Trigger trigger) {
      TargetFlagSet aggregateTargetFlags = TargetFlagPreset.None;
      TargetFlagSet ownerTargetFlags = TargetFlagPreset.None;
      TargetFlagSet allyTargetFlags = TargetFlagPreset.None;
      TargetFlagSet opponentTargetFlags = TargetFlagPreset.None;
      TargetFlagSet opponentAllyTargetFlags = TargetFlagPreset.None;

      foreach (var ability in scard.GetAbilities()) {
        if (ability.IsAlive && ability.Data.triggerFlags.HasTrigger(trigger)) {
          aggregateTargetFlags |= ability.Data.targetFlags;
          if (ability.Data.targetFlags.CanTargetRelation(Relation.Owner)) {
            ownerTargetFlags |= ability.Data.targetFlags;
          }
          if (ability.Data.targetFlags.CanTargetRelation(Relation.Ally)) {
            allyTargetFlags |= ability.Data.targetFlags;
          }
          if (ability.Data.targetFlags.CanTargetRelation(Relation.Opponent)) {
            opponentTargetFlags |= ability.Data.targetFlags;
          }
          if (ability.Data.targetFlags.CanTargetRelation(Relation.OpponentAlly)) {
            opponentAllyTargetFlags |= ability.Data.targetFlags;
          }
        }
      }

      if (aggregateTargetFlags == TargetFlagPreset.None) {
        yield return NullSEntity.Instance;
        yield break;
      }

      // The card's owner field is used as a player index.
      SPlayer ownerPlayer = this.players[scard.owner];

      if (aggregateTargetFlags.TargetsEffectController && aggregateTargetFlags ==
          new TargetFlagSet(new[] { TargetFlag.EffectController, TargetFlag.Owner, TargetFlag.Player })) {
        yield return ownerPlayer;
        yield break;
      } else if (aggregateTargetFlags.TargetsOpposingPlayer && aggregateTargetFlags ==
          new TargetFlagSet(new[] { TargetFlag.OpposingPlayer, TargetFlag.Opponent, TargetFlag.Player })) {
        yield return this.players[GetOppositePlayerIndex(scard.owner)];
        yield break;
      }

      foreach (var player in players) {
        TargetFlagSet playerTargetFlagSet;
        switch (GetRelation(player.Index, ownerPlayer.Index)) {
          default:
            playerTargetFlagSet = TargetFlagPreset.None;
            break;
          case Relation.Owner:
            playerTargetFlagSet = ownerTargetFlags;
            break;
          case Relation.Ally:
            playerTargetFlagSet = allyTargetFlags;
            break;
          case Relation.Opponent:
            playerTargetFlagSet = opponentTargetFlags;
            break;
          case Relation.OpponentAlly:
            playerTargetFlagSet = opponentAllyTargetFlags;
            break;
        }
        if (playerTargetFlagSet == TargetFlagPreset.None) {
          continue;
        }
        foreach (var sentity in GetTargets(player, playerTargetFlagSet,
            (ISEntity sentity) => scard.CanTarget(this, sentity))) {
          yield return sentity;
        }
      }

      foreach (var team in teams) {
        foreach (var sentity in GetTargets(this, scard.owner, team,
            aggregateTargetFlags,
            (ISEntity sentity, Relation relation) =>
              scard.CanTarget(this, sentity))) {
          yield return sentity;
        }
      }
    }

    /// <summary>
    /// Scans one player's zones in a fixed order: graveyard cards, library cards and hand cards,
    /// and then only if in-play entities are targetable, the player, modifiers, brands, slots,
    /// path, power and the graveyard and library zones. The zone entities are offered only when
    /// their cards are not targetable.
    /// </summary>
    static IEnumerable<ISEntity> GetTargets(SPlayer splayer,
        TargetFlagSet targetFlags, Func<ISEntity, bool> canTarget) {
      var canTargetCardInGraveyard = targetFlags.HasAnyFlags(
        TargetFlagPreset.CardsInGraveyard);
      if (canTargetCardInGraveyard) {
        foreach (var scard in splayer.Graveyard.Cards) {
          if (canTarget(scard)) {
            yield return scard;
          }
        }
      }

      var canTargetCardInLibrary = targetFlags.HasAnyFlags(
        TargetFlagPreset.CardsInLibrary);
      if (canTargetCardInLibrary) {
        foreach (var slibCardEntity in splayer.library.LibCardEntities) {
          if (slibCardEntity.CardData == null ||
              slibCardEntity.CardData == CardData.Invalid) {
            // Blank card data - we've gone past the end of the list.
            break;
          }
          if (canTarget(slibCardEntity)) {
            yield return slibCardEntity;
          }
        }
      }

      if (targetFlags.HasAnyFlags(TargetFlagPreset.CardsInHand)) {
        for (int ii=0; ii<splayer.hand.Count; ++ii) {
          if (canTarget(splayer.hand[ii])) {
            yield return splayer.hand[ii];
          }
        }
      }

      if (!targetFlags.HasAnyFlags(TargetFlagPreset.EntitiesInPlay)) {
        yield break;
      }
      if (targetFlags.CanTargetType(TargetZone.InPlay, ActionTarget.Type.Player)) {
        if (canTarget(splayer)) {
          yield return splayer;
        }
      }

      if (targetFlags.CanTargetType(TargetZone.InPlay, ActionTarget.Type.PlayerModifier)) {
        foreach (var sentity in splayer.PlayerModifiers) {
          // PlayerModifiers holds both modifiers and brands; the target type separates them here
          // and in the next block.
          if (sentity != null && sentity.ActionTargetType == ActionTarget.Type.PlayerModifier && canTarget(sentity)) {
            yield return sentity;
          }
        }
      }
      if (targetFlags.CanTargetType(TargetZone.InPlay, ActionTarget.Type.Brand)) {
        foreach (var sentity in splayer.PlayerModifiers) {
          if (sentity != null && sentity.ActionTargetType == ActionTarget.Type.Brand && canTarget(sentity)) {
            yield return sentity;
          }
        }
      }
      if (targetFlags.CanTargetType(TargetZone.InPlay, ActionTarget.Type.PlayerModifierSlot)) {
        foreach (var sentity in splayer.PlayerModifierSlots) {
          if (canTarget(sentity)) {
            yield return sentity;
          }
        }
      }
      if (targetFlags.CanTargetType(TargetZone.InPlay, ActionTarget.Type.Path)) {
        if (splayer.Path != null && canTarget(splayer.Path)) {
          yield return splayer.Path;
        }
      }
      if (targetFlags.CanTargetType(TargetZone.InPlay, ActionTarget.Type.Power)) {
        if (splayer.Power != null && canTarget(splayer.Power)) {
          yield return splayer.Power;
        }
      }
      if (!canTargetCardInGraveyard && targetFlags.CanTargetType (TargetZone.InPlay, ActionTarget.Type.Graveyard)) {
        if (canTarget(splayer.Graveyard)) {
          yield return splayer.Graveyard;
        }
      }
      if (!canTargetCardInLibrary && targetFlags.CanTargetType (TargetZone.InPlay, ActionTarget.Type.Library)) {
        if (canTarget(splayer.Library)) {
          yield return splayer.Library;
        }
      }
      yield break;
    }
    /// <summary>
    /// Scans one team's lanes for creatures, then enchantments, then the lanes themselves. Each
    /// candidate's relation to the acting player must be allowed by the flags before canTarget is
    /// asked.
    /// </summary>
    static IEnumerable<ISEntity> GetTargets(SGame sgame,
        int actingPlayer, STeam team, TargetFlagSet targetFlags,
        Func<ISEntity, Relation, bool> canTarget) {
      if (targetFlags.CanTargetType(TargetZone.InPlay, ActionTarget.Type.Creature)) {
        for (int j = 0; j < team.lanes.Count; ++j) {
          // Null both for an empty lane and for a lane occupant that is not an SCreature.
          var screature = team.lanes[j].creature as SCreature;
          if (screature == null) {
            continue;
          }
          var relation = sgame.GetRelation(actingPlayer, screature);
          if (!targetFlags.CanTargetRelation(relation)) {
            continue;
          }
          if (canTarget(screature, relation)) {
            yield return screature;
          }
        }
      }
      if (targetFlags.CanTargetType(TargetZone.InPlay, ActionTarget.Type.LaneEnchantment)) {
        for (int j = 0; j < team.lanes.Count; ++j) {
          var laneEnchantment = team.lanes[j].enchantment;
          if (laneEnchantment == null) {
            continue;
          }
          var relation = sgame.GetRelation(actingPlayer, laneEnchantment);
          if (!targetFlags.CanTargetRelation(relation)) {
            continue;
          }
          if (canTarget(team.lanes[j].enchantment, relation)) {
            yield return team.lanes[j].enchantment;
          }
        }
      }
      if (targetFlags.CanTargetType(TargetZone.InPlay, ActionTarget.Type.Lane)) {
        for (int j = 0; j < team.lanes.Count; ++j) {
          // Every lane index is considered, whether or not it holds anything.
          var lentityEnchantment = team.GetLaneEntity(j);
          var relation = sgame.GetRelation(actingPlayer, lentityEnchantment);
          if (!targetFlags.CanTargetRelation(relation)) {
            continue;
          }
          if (canTarget(lentityEnchantment, relation)) {
            yield return lentityEnchantment;
          }
        }
      }
    }
    /// <summary>
    /// Attacks on a lane hit its valid creature if there is one, and otherwise go to the defending
    /// player for that lane.
    /// </summary>
    public static ActionTarget GetAttackTarget(SPlayer defendingPlayer, int lane) {
      var screature = defendingPlayer.Team.GetCreatureFromLane(lane);
      if (SCreature.IsValid(screature)) {
        return ActionTarget.BuildCreature(screature);
      }
      return ActionTarget.BuildPlayer(defendingPlayer, lane);
    }

    public bool Verify(SGame other, string thisGameLabel, string otherGameLabel) {
      // Both checksums start from 0; on a mismatch both full states are dumped under their labels
      // so they can be compared.
      if (Checksum(0) == other.Checksum(0)) {
        return true;
      }
      DebugLog(thisGameLabel);
      other.DebugLog(otherGameLabel);
      return false;
    }

    public bool IsTriggerQueueEmpty => TriggerQueue.Count == 0;

    /// <summary>
    /// FIFO: nodes run in the order they were scheduled.
    /// </summary>
    public void Schedule(TriggerQueueNode.Type type, SActivationContext context) {
      var node = new TriggerQueueNode(type, context);
      TriggerQueue.Enqueue(node);
    }

    /// <summary>
    /// Immediate abilities run at once; if one succeeds and asks to be removed, it is removed, and
    /// the first error string is returned. Other abilities are queued behind existing nodes, and
    /// null means success or deferred.
    /// </summary>
    public string ExecuteOrScheduleTriggeredActivation(SActivationContext context,
        SCardAbility ability) {
      if (ability.IsExecuteImmediate) {
        string errorMsg = ability.Activate(context, out bool shouldRemove);
        if (errorMsg == null && shouldRemove) {
          errorMsg = GameSimulator.RemoveAbility(ref context, ability.Data,
            ability.Source);
        }
        return errorMsg;
      }

      var node = new TriggerQueueNodeActivateAbility(context, ability);
      TriggerQueue.Enqueue(node);
      return null;
    }
    public void ScheduleUpdateAbilityId(TriggerQueueNode.Type type, ISEntity source,
        HashSet<GUID> abilityGuids) {
      var node = new TriggerQueueNodeUpdateAbilities(type,
        new SActivationContext(this, source), source.Iid, abilityGuids);
      TriggerQueue.Enqueue(node);
    }

    public void ScheduleDamageArtifacts(ISEntity sactor, ISEntity starget, int damage) {
      var node = new TriggerQueueNodeDamageArtifacts(new SActivationContext(this,
        sactor, TriggerSet.None, starget), damage);
      TriggerQueue.Enqueue(node);
    }

    /// <summary>
    /// Linear search keeps the list free of duplicates; adding an IID already present does nothing.
    /// </summary>
    public void SchedulePendingOnAddRemoveAbilities(IID iid) {
      var index = pendingOnAddRemoveAbilities.IndexOf(iid);
      if (index < 0) {
        pendingOnAddRemoveAbilities.Add(iid);
      }
    }
    public bool TryRemovePendingOnAddRemoveAbilities(IID iid) {
      var index = pendingOnAddRemoveAbilities.IndexOf(iid);
      if (index >= 0) {
        pendingOnAddRemoveAbilities.RemoveAt(index);
        return true;
      }
      return false;
    }
    /// <summary>
    /// Hands the current list to the caller and starts an empty one, so IIDs scheduled while the
    /// caller works go into the new list.
    /// </summary>
    public List<IID> ExchangePendingOnAddRemoveAbilities() {
      var ret = pendingOnAddRemoveAbilities;
      pendingOnAddRemoveAbilities = new List<IID>();
      return ret;
    }

    /// <summary>
    /// Folds the phase, teams, players, turn, current player, curIid (unless IgnoreIid) and phase
    /// states, in that order; rng, flags, StartingTeam and the omitted fields do not contribute.
    /// Print must fold in the same order.
    /// </summary>
    public uint Checksum(uint cur = 0,
        ChecksumFlags checksumFlags = ChecksumFlags.None) {
      uint crc32 = cur;
      crc32 = CRC32.Add((uint)GamePhase, crc32);
      for (var ii=0; ii<teams.Length; ++ii) {
        crc32 = teams[ii].Checksum(crc32, checksumFlags);
      }
      for (var ii=0; ii < players.Count; ++ii) {
        crc32 = players[ii].Checksum(crc32, checksumFlags);
      }
      crc32 = CRC32.Add((uint)turn, crc32);
      crc32 = CRC32.Add((uint)curPlayerIdx, crc32);
      if ((checksumFlags & ChecksumFlags.IgnoreIid) == 0) {
        crc32 = CRC32.Add((uint)curIid, crc32);
      }
      if (PhaseStates != null) {
        foreach (var state in PhaseStates) {
          if (XDebug.Verify(state != null)) {
            crc32 = state.Checksum(crc32, checksumFlags);
          }
        }
      }
      return crc32;
    }

    public void DebugLog(string label, ChecksumFlags checksumFlags =
        ChecksumFlags.None) {
      var strb = new StringBuilder();
      strb.AppendFormat("=========================" +
          "=====================================\n{0}:\n", label);
      this.Print(strb, 0, checksumFlags);
      XDebug.Log(strb.ToString());
    }

    /// <summary>
    /// Mirrors Checksum step by step, printing each value beside the running CRC in hex, so
    /// comparing two dumps shows where they first diverge. The final check catches any drift
    /// between the two methods.
    /// </summary>
    public uint Print(StringBuilder strb, uint cur,
        ChecksumFlags checksumFlags = ChecksumFlags.None) {
      var crc32 = cur;
      strb.AppendFormat("GamePhase: {0} [{1:x}]\n", this.GamePhase,
          crc32 = CRC32.Add((uint)GamePhase, crc32));
      for (var ii=0; ii<teams.Length; ++ii) {
        strb.AppendFormat("Team: {0}\n", ii);
        crc32 = teams[ii].Print(strb, crc32, checksumFlags);
        strb.Append("\n");
      }
      for (var ii=0; ii<players.Count; ++ii) {
        strb.AppendFormat("Player: {0}\n", ii);
        crc32 = players[ii].Print(strb, crc32, checksumFlags);
        strb.Append("\n");
      }
      strb.AppendFormat("turn: {0} [{1:x}]\n", turn,
        crc32 = CRC32.Add((uint)turn, crc32));
      strb.AppendFormat("curPlayerIdx: {0} [{1:x}]\n", curPlayerIdx,
        crc32 = CRC32.Add((uint)curPlayerIdx, crc32));
      if ((checksumFlags & ChecksumFlags.IgnoreIid) == 0) {
        strb.AppendFormat("CurIid: {0} [{1:x}]\n", curIid,
          crc32 = CRC32.Add((uint)curIid, crc32));
      }
      strb.AppendFormat("PhaseStates:");
      if (PhaseStates == null || PhaseStates.Count == 0) {
        strb.AppendFormat(" null\n");
      } else {
        foreach (var state in PhaseStates) {
          if (XDebug.Verify(state != null)) {
            strb.Append("  ");
            crc32 = state.Print(strb, crc32, checksumFlags);
          }
        }
      }
      // Flags are shown for diagnosis but are not part of the checksum.
      strb.AppendFormat("Game Flags: {0}", flags);
      XDebug.Verify(crc32 == Checksum(cur, checksumFlags),
        "Checksum mismatch in Print");
      return crc32;
    }

    // A game save callback if any.
    public bool SaveState(GameHistory history) {
      // False when recording is not live or no save function is set; otherwise the save function's
      // result.
      if (!GameRecorder.IsLive) {
        return false;
      }
      return GameSetup.SaveFunc != null &&
        GameSetup.SaveFunc(this, history);
    }

    /// <summary>
    /// True for the phases listed, each waiting on a choice; every other phase, including Play, is
    /// false.
    /// </summary>
    public bool IsDecisionPending {
      get {
        switch (GamePhase) {
          case GamePhaseT.Divination:
          case GamePhaseT.DivinationAndDraw:
          case GamePhaseT.DrawCardAndShuffle:
          case GamePhaseT.ActivateTargetedAbility:
          case GamePhaseT.Pillage:
          case GamePhaseT.PlayCardOutOfTurn:
            return true;
          default:
            return false;
        }
      }
    }

    /// <summary>
    /// On the first push, the new state goes first; if the game was not in Play, a state recording
    /// the current phase is added behind it so popping returns there. Later pushes append when the
    /// last entry is a BasePhaseState and otherwise insert just before the last entry. GamePhase
    /// always ends up equal to the first entry's phase.
    /// </summary>
    public void PushPhaseState(PhaseState state) {
      if (!XDebug.Verify(state != null)) {
        return;
      }
      XList.GetAndCreateIfNull(ref PhaseStates);
      if (PhaseStates.Count == 0) {
        PhaseStates.Add(state);
        if (GamePhase != GamePhaseT.Play) {
          PhaseStates.Add(new PhaseState(GenerateIID(), GamePhase, true));
        }
        GamePhase = state.GamePhase;
      } else if (PhaseStates[PhaseStates.Count - 1] is BasePhaseState) {
        PhaseStates.Add(state);
      } else {
        PhaseStates.Insert(PhaseStates.Count - 1, state);
      }
      GamePhase = PhaseStates[0].GamePhase;
    }

    /// <summary>
    /// Appends an EndTurn state unless the last entry is already a BasePhaseState for EndTurn, so
    /// repeated calls add only one.
    /// </summary>
    public void PushEndTurnPhaseState() {
      XList.GetAndCreateIfNull(ref PhaseStates);
      if (PhaseStates.Count == 0 ||
          !(PhaseStates[PhaseStates.Count - 1] is BasePhaseState stat) ||
          stat.GamePhase != GamePhaseT.EndTurn) {
        PhaseStates.Add(new PhaseState(GenerateIID(), GamePhaseT.EndTurn, true));
      }
    }

    public PhaseState CurrentPhaseState =>
        PhaseStates == null || PhaseStates.Count == 0 ? null : PhaseStates[0]; // Return null if none.

    /// <summary>
    /// Removes the active state and adopts the next one's phase. With none left, the game returns
    /// to Play, except that exiting EndTurn or GameOver keeps that phase. The end presentation for
    /// the removed state runs after the phase has changed.
    /// </summary>
    public void PopPhaseState() {
      if (!XDebug.Verify(PhaseStates != null && PhaseStates.Count > 0)) return;
      var ePhase = PhaseStates[0].GamePhase; // Get exiting phase.
      var exitingPhase = CurrentPhaseState;
      PhaseStates.RemoveAt(0);
      if (PhaseStates.Count > 0) {
        GamePhase = PhaseStates[0].GamePhase; // get new phase if there is one still.
      } else {
        GamePhase = ePhase != GamePhaseT.EndTurn && ePhase != GamePhaseT.GameOver ?
          GamePhaseT.Play : ePhase;
      }
      presentEndPhaseState(exitingPhase);
    }

    /// <summary>
    /// Does nothing in simulations; otherwise sequences the state's end presentation on the game
    /// IID across all channels and refreshes the action indicators.
    /// </summary>
    public void presentEndPhaseState(PhaseState phaseState) {
      if (IsPresentation) {
        using (var presentation = Presentation.Build(this, "PresentEndPhaseState")) {
          if (presentation.IsActive) {
            presentation.Sequence(Globals.GameIid,
              PresentationChannel.All, 0, 0, () => {
                phaseState.PresentEnd(presentation);
                SceneSingleton<GameController>.Instance.UpdateActionIndicators();
              });
          }
        }
      }
    }

    /// <summary>
    /// An active phase state alone decides. Without one, the player must be current and alive, and
    /// the phase must be Play, GameOver or EndTurn.
    /// </summary>
    public bool CanPerformAnyAction(int playerIndex) {
      if (!IsGameStarted)
        return false;
      if (!IsValidPlayerIndex(playerIndex))
        return false;
      var phase = CurrentPhaseState;
      if (phase != null) {
        return phase.CanAct(this, playerIndex);
      } else if (!IsPlayersTurn(playerIndex) || !IsPlayerAlive(playerIndex)) {
        return false; // can only end turn on your turn.
      } else if (GamePhase != GamePhaseT.Play && GamePhase != GamePhaseT.GameOver &&
          GamePhase != GamePhaseT.EndTurn) {
        return false;
      }
      return true;
    }

    /// <summary>
    /// Stricter than CanPerformAnyAction: any active phase state blocks, and EndTurn is not
    /// allowed.
    /// </summary>
    public bool CanPerformNormalTurnActions(int playerIndex) {
      if (!IsGameStarted) {
        return false;
      }
      if (!IsValidPlayerIndex(playerIndex)) {
        return false;
      }
      var phase = CurrentPhaseState;
      if (phase != null) {
        return false;
      } else if (!IsPlayersTurn(playerIndex) || !IsPlayerAlive(playerIndex)) {
        return false; // can only end turn on your turn.
      } else if (GamePhase != GamePhaseT.Play && GamePhase != GamePhaseT.GameOver) {
        return false;
      }
      return true;
    }

    public uint RevealMask(int playerIndex) {
      return 1u << playerIndex;
    }

    /// <summary>
    /// Two-headed giant reveals to both seats of the pair: player 3 gives pair 1 and 3 &lt;&lt; 2 =
    /// 0xC. Other modes reveal to the player alone.
    /// </summary>
    public uint TeamRevealMask(int playerIndex) {
      switch (GameMode) {
        case GameMode.TwoHeadedGiant:
          var primaryIdx = playerIndex / 2;
          return 3u << primaryIdx * 2;

        default:
          return 1u << playerIndex;
      }
    }

    public int GetDefaultPlayerIndexFromTeamAndLaneIndex(int teamIndex, int laneIndex) {
      switch (GameMode) {
        case GameMode.TwoHeadedGiant:
          // The shared lane 6 defaults to the even seat, along with lanes 0 to 5.
          return laneIndex <= 6 ?
            teamIndex * 2
            : teamIndex * 2 + 1;
        default:
          return teamIndex;
      }
    }

    /// <summary>
    /// Abilities reuse their source's IID unless the AbilityIid flag is set; only then is a new IID
    /// drawn from the counter.
    /// </summary>
    public IID GenerateAbilityIid(SCardAbility.Flags flags, IID sourceIid) =>
      (flags & SCardAbility.Flags.AbilityIid) == 0 ?
        sourceIid : GenerateIID();

    public void OnBeforeJsonSerialize(OptionFlags flags) {}

    /// <summary>
    /// Rebuilds both teams and runs their hooks, then player pass one, phase pass one, player pass
    /// two and phase pass two. Each step relies on the previous ones, and any failure stops the
    /// remaining steps. Phase pass two results are not checked, and the version is stamped only
    /// when every earlier step succeeded.
    /// </summary>
    public void OnAfterJsonDeserialize(OptionFlags flags) {
      if (!XDebug.Verify(this.GameSetup != null)) {
        return;
      }
      teams = new STeam[2];
      for (var ii = 0; ii < teams.Length; ++ii) {
        teams[ii] = new STeam(this, ii);
      }
      for (var ii = 0; ii < teams.Length; ++ii) {
        if (!teams[ii].OnAfterJsonDeserialize(this, ii)) {
          return;
        }
      }

      foreach (var player in players) {
        if (!XDebug.Verify(player != null) || !player.OnAfterJsonDeserialize1Self(this)) {
          return;
        }
      }
      if (this.PhaseStates != null) {
        foreach (var phase in this.PhaseStates) {
          if (XDebug.Verify(phase != null) && !phase.OnAfterJsonDeserialize1Self(this)) {
            return;
          }
        }
      }
      foreach (var player in players) {
        if (!XDebug.Verify(player != null) || !player.OnAfterJsonDeserialize2Post(this)) {
          return;
        }
      }
      if (this.PhaseStates != null) {
        foreach (var phase in this.PhaseStates) {
          if (XDebug.Verify(phase != null)) {
            phase.OnAfterJsonDeserialize2Post(this);
          }
        }
      }
      GameSetup.Version = XVersion.Current;
    }

    /// <summary>
    /// An empty history is valid only at turn 0. Otherwise every recorded action must be present
    /// and the current checksum must equal the last action's PostChecksum.
    /// </summary>
    public bool ValidateHistory(GameHistory history) {
      if (history == null || history.GameActionCount == 0) {
        return XDebug.Verify(this.turn == 0);
      }
      for (int ii = 0; ii < history.GameActionCount; ++ii) {
        if (!XDebug.Verify(history[ii] != null)) {
          return false;
        }
      }
      return XDebug.Verify(Checksum(0) == history.GameAction(history.GameActionCount - 1).PostChecksum);
    }
  }
  #endregion // ObjectEditor
}
