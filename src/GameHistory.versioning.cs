/*
 * Upgrades serialized game data, held as string-keyed dictionaries, from older format versions to
 * newer ones, and registers the top-level converters. Each converter walks its version thresholds
 * in ascending order. A step runs only when the data is older than the threshold and the target
 * reaches it, and it then moves dataVersion up to that threshold so the next step starts from
 * there. Nested objects are passed to child converters through VersionerUtil, with the threshold
 * as their target. A game history therefore flows from its node list to each node, then to the
 * node's action, and then to the action's actor and targets. GameHistoryVersioner.Context carries
 * a player-id table that is shared across every target it visits during one pass.
 */
using System.Collections.Generic;
using BrisaTec.Util;
using BrisaTec.Util.Versioner;
using BrisaTec.Ccg;

namespace BrisaTec.Ccg
{
  /// <summary>
  /// Adds the fields introduced at version 8 to a phase-state dictionary, choosing which fields to
  /// add by its "$type" entry. gamePhase is supplied by the caller and is not read from the
  /// dictionary.
  /// </summary>
  public static class PhaseStateVersioner
  {
    /// <summary>
    /// Convert a serialized DivinationPhaseState dictionary between versions.
    /// <param name="dataVersion"> Version of the data object at time of serialization. </param>
    /// <param name="targetVersion"> Target version to upgrade/downgrade the data to. </param>
    /// <param name="data"> Deserialized data from disk. </param>
    /// </summary>
    public static bool Convert(int dataVersion, int targetVersion, Dictionary<string, object> data, string gamePhase)
    {
      if (data != null)
      {
        const int addedPhaseState = 8;
        if (dataVersion < addedPhaseState && targetVersion >= addedPhaseState)
        {
          // A missing or non-string "$type" stops the conversion with false, because the phase
          // kind cannot be told.
          if (!data.TryGetValue("$type", out object typeObj))
            return false;
          string type = typeObj as string;
          if (type == null)
            return false;
          // The type name is compared ignoring case, because the third argument is true.
          if (string.Compare(type, "BrisaTec.Ccg.DivinationPhaseState", true) == 0)
          {
            // The phase name is compared case-sensitively and must be "Divination" or
            // "DivinationAndDraw". TryAdd runs only if the name matches, and it fails when a
            // "GamePhase" key already exists, so either case returns false.
            if (!XDebug.Verify((string.Compare(gamePhase, "Divination") == 0 || string.Compare(gamePhase, "DivinationAndDraw") == 0) && data.TryAdd("GamePhase", gamePhase)))
              return false;
            // Copies the acting player index into "targetPlayerIndex". TryAdd keeps any value
            // already present, and a missing source key only skips the copy.
            if (XDebug.Verify(VersionerUtil.TryGetSubobject(data, "actingPlayerIndex", out object actingPlayerIdx)))
              data.TryAdd("targetPlayerIndex", actingPlayerIdx);
            if (XDebug.Verify(VersionerUtil.TryGetSubobject(data, "actingPlayerIID", out object actingPlayerIID)))
              data.TryAdd("targetPlayerIID", actingPlayerIID);
            // "count" takes the length of the Candidates list; for example, three candidates give
            // a count of 3.
            if (XDebug.Verify(VersionerUtil.TryGetSubobject<List<object>>(data, "Candidates", out var candidates)))
              data.TryAdd("count", candidates.Count);
          }
          else
          {
            // Any type other than the two named ones is left unchanged. Even then the method
            // returns true, whatever Verify reports.
            if (XDebug.Verify(string.Compare(type, "BrisaTec.Ccg.DrawCardAndShufflePhaseState", true) == 0))
            {
              if (!XDebug.Verify(string.Compare(gamePhase, "DrawCardAndShuffle") == 0 && data.TryAdd("GamePhase", gamePhase)))
                return false;
            }
          }
          dataVersion = addedPhaseState;
        }
      }
      return true;
    }
  }
  
  /// <summary>
  /// Upgrades a game history by re-running the node converter over its "history" list at each
  /// threshold.
  /// </summary>
  public static class GameHistoryVersioner
  {
    /// <summary>
    /// Convert a serialized game history dictionary between versions.
    /// <param name="dataVersion"> Version of the data object at time of serialization </param>
    /// <param name="targetVersion"> Target version to upgrade/downgrade the data to. </param>
    /// <param name="data"> Deserialized dictionary object from disk. </param>
    /// </summary>
    public static bool Convert(int dataVersion, int targetVersion, Dictionary<string, object> data)
    {
      if (data != null)
      {
        const int addCrcToNodes = 19;
        if (dataVersion < addCrcToNodes && targetVersion >= addCrcToNodes)
        {
          // A new Context is made for each step, so player ids recorded during the version-19 pass
          // are not visible to the version-26 pass.
          Context context = new Context();
          // The result of the version-19 pass is ignored; only a failure in the version-26 pass
          // makes Convert return false.
          VersionerUtil.ConvertSubobjectListOptional(dataVersion, addCrcToNodes, data, "history", context.NodeVersioner, false);
          dataVersion = addCrcToNodes;
        }
        const int gameActionChangeType = 26;
        if (dataVersion < gameActionChangeType && targetVersion >= gameActionChangeType)
        {
          Context context = new Context();
          if (!XDebug.Verify(VersionerUtil.ConvertSubobjectListOptional(dataVersion, gameActionChangeType, data, "history", context.NodeVersioner, false)))
            return false;
          dataVersion = gameActionChangeType;
        }
      }
      return true;
    }

    /// <summary>
    /// Holds per-pass state for the node converters. Its methods are instance methods so that every
    /// action target in one pass shares playerIids.
    /// </summary>
    public class Context
    {
      /// <summary>
      /// Maps a player index to the first "iid" seen for it in this pass. There are four slots, so
      /// indices 0 to 3.
      /// </summary>
      public string[] playerIids = new string[4];
      public bool NodeVersioner(int dataVersion, int targetVersion, Dictionary<string, object> data)
      {
        if (data != null)
        {
          const int addCrcToNodes = 19;
          if (dataVersion < addCrcToNodes && targetVersion >= addCrcToNodes)
          {
            // Both checksums are overwritten with 0 whether or not they already existed.
            data["PreChecksum"] = 0;
            data["PostChecksum"] = 0;
            // Forwards the "Action" subobject at each threshold, from the node's current version.
            VersionerUtil.ConvertSubobject(dataVersion, addCrcToNodes, data, "Action", GameActionVersioner);
            dataVersion = addCrcToNodes;
          }
          const int gameActionChangeType = 26;
          if (dataVersion < gameActionChangeType && targetVersion >= gameActionChangeType)
          {
            if (!XDebug.Verify(VersionerUtil.ConvertSubobject(dataVersion, gameActionChangeType, data, "Action", GameActionVersioner)))
              return false;
            dataVersion = gameActionChangeType;
          }
        }
        return true;
      }

      /// <summary>
      /// Converts an action's "actor" and its optional "targets" list with the same target
      /// converter. Because they share it, actor and targets all read and fill the same playerIids
      /// table.
      /// </summary>
      private bool GameActionVersioner(int dataVersion, int targetVersion, Dictionary<string, object> data)
      {
        if (data != null)
        {
          const int addCrcToNodes = 19;
          if (dataVersion < addCrcToNodes && targetVersion >= addCrcToNodes)
          {
            VersionerUtil.ConvertSubobject(dataVersion, addCrcToNodes, data, "actor", ActionTargetVersioner);
            VersionerUtil.ConvertSubobjectListOptional(dataVersion, addCrcToNodes, data, "targets", ActionTargetVersioner, false);
            dataVersion = addCrcToNodes;
          }
          const int gameActionChangeType = 26;
          if (dataVersion < gameActionChangeType && targetVersion >= gameActionChangeType)
          {
            // The && stops at the first failure, so a failed actor conversion leaves "targets"
            // unconverted, and false is returned.
            if (!(XDebug.Verify(VersionerUtil.ConvertSubobject(dataVersion, gameActionChangeType, data, "actor", ActionTargetVersioner)) &&
                  XDebug.Verify(VersionerUtil.ConvertSubobjectListOptional(dataVersion, gameActionChangeType, data, "targets", ActionTargetVersioner, false))))
              return false;
            dataVersion = gameActionChangeType;
          }
        }
        return true;
      }

      /// <summary>
      /// Rewrites the iid of a player-type target at version 19. Every other target passes through
      /// unchanged and still returns true.
      /// </summary>
      private bool ActionTargetVersioner(int dataVersion, int targetVersion, Dictionary<string, object> data)
      {
        if (data != null)
        {
          const int addCrcToNodes = 19;
          if (dataVersion < addCrcToNodes && targetVersion >= addCrcToNodes)
          {
            // All three lookups must succeed: "type" must be exactly "Player", "playerIdx" an int
            // and "iid" a string; otherwise nothing is rewritten.
            if (VersionerUtil.TryGetSubobject(data, "type", out string type) && string.Compare(type, "Player") == 0 &&
                VersionerUtil.TryGetSubobject(data, "playerIdx", out int playerIdx) &&
                VersionerUtil.TryGetSubobject(data, "iid", out string iid))
            {
              // The && checks playerIdx < 4 before the array is read, so index 4 or more is
              // skipped. An index whose slot already holds a different iid is also skipped and
              // keeps its own iid.
              if (XDebug.Verify(playerIdx < 4 && (playerIids[playerIdx] == null || string.Compare(playerIids[playerIdx], iid) == 0)))
              {
                // The iid becomes 55 plus the index as text; for example, index 2 gives "57".
                data["iid"] = (55 + playerIdx).ToString();
                // The first iid seen for an index is stored, so later targets with that index must
                // carry the same iid to be rewritten.
                if (playerIids[playerIdx] == null)
                  playerIids[playerIdx] = iid;
              }
            }
            dataVersion = addCrcToNodes;
          }
        }
        return true;
      }
    }
  }

  /// <summary>
  /// At version 19, removes the "Rewards" key. Data without that key is left unchanged.
  /// </summary>
  public static class ScenarioScriptVersioner
  {
    /// <summary>
    /// Convert a serialized ScenarioScript dictionary between versions.
    /// <param name="dataVersion"> Version of the data object at time of serialization. </param>
    /// <param name="targetVersion"> Target version to upgrade/downgrade the data to. </param>
    /// <param name="data"> Deserialized data from disk. </param>
    /// </summary>
    public static bool Convert(int dataVersion, int targetVersion, Dictionary<string, object> data)
    {
      if (data != null)
      {
        const int addedCrcAndPhaseState = 19;
        if (dataVersion < addedCrcAndPhaseState && targetVersion >= addedCrcAndPhaseState)
        {
          data.TryDeleteKey("Rewards");
          dataVersion = addedCrcAndPhaseState;
        }
      }
      return true;
    }
  }
  
  /// <summary>
  /// Converts each entry of the required "players" list at versions 19 and 29. The nested results
  /// are ignored, so this converter always returns true.
  /// </summary>
  public static class GameSetupVersioner
  {
    /// <summary>
    /// Convert a serialized GameSetup dictionary between versions.
    /// <param name="dataVersion"> Version of the data object at time of serialization. </param>
    /// <param name="targetVersion"> Target version to upgrade/downgrade the data to. </param>
    /// <param name="data"> Deserialized data from disk. </param>
    /// </summary>
    public static bool Convert(int dataVersion, int targetVersion, Dictionary<string, object> data)
    {
      if (data != null)
      {
        const int addedCrc = 19;
        if (dataVersion < addedCrc && targetVersion >= addedCrc)
        {
          VersionerUtil.ConvertSubobjectList(dataVersion, addedCrc, data, "players", convertPlayerSetup, false);
          dataVersion = addedCrc;
        }
        const int changePlayerMatchGroup = 29;
        if (dataVersion < changePlayerMatchGroup && targetVersion >= changePlayerMatchGroup)
        {
          VersionerUtil.ConvertSubobjectList(dataVersion, changePlayerMatchGroup, data, "players", convertPlayerSetup, false);
          dataVersion = changePlayerMatchGroup;
        }
      }
      return true;
    }

    /// <summary>
    /// At version 19, converts the optional "AIData" subobject. At version 29, renames the
    /// match-group key when it is present.
    /// </summary>
    private static bool convertPlayerSetup(int dataVersion, int targetVersion, Dictionary<string, object> data)
    {
      if (data != null)
      {
        const int addedCrc = 19;
        if (dataVersion < addedCrc && targetVersion >= addedCrc)
        {
          VersionerUtil.ConvertSubobjectOptional(dataVersion, addedCrc, data, "AIData", convertAIData);
          dataVersion = addedCrc;
        }
        const int changePlayerMatchGroup = 29;
        if (dataVersion < changePlayerMatchGroup && targetVersion >= changePlayerMatchGroup)
        {
          data.RenameOptional("QueueGroupChallengerId", "MatchGroupId");
          dataVersion = changePlayerMatchGroup;
        }
      }
      return true;
    }
    
    /// <summary>
    /// Drops two opponent-scoring weights from AI data at version 19.
    /// </summary>
    private static bool convertAIData(int dataVersion, int targetVersion, Dictionary<string, object> data)
    {
      if (data != null)
      {
        const int addedCrc = 19;
        if (dataVersion < addedCrc && targetVersion >= addedCrc)
        {
          data.TryDeleteKey("scorePerOpponentCardInHand");
          data.TryDeleteKey("scorePerOpponentCardInLane");
          dataVersion = addedCrc;
        }
      }
      return true;
    }
  }
  
  /** --- GLOBAL --- **/
  public class GameVersioning
  {
    /// <summary>
    /// Lock object that serializes the first registration.
    /// </summary>
    private static System.Object cs_initialized = new System.Object();
    /// <summary>
    /// volatile makes a true value written inside the lock visible to the unlocked check in other
    /// threads.
    /// </summary>
    private static volatile bool initialized = false;
    public static void Init()
    {
      // Fast path: once registration has finished, callers skip the lock entirely.
      if (!initialized)
      {
        lock (cs_initialized)
        {
          // Checked again under the lock, so a thread that waited behind another does not register
          // the converters a second time.
          if (!initialized)
          {
            XVersion.RegisterVersioning<PlayerSaveData>(PlayerSaveDataVersioner.Convert);
            XVersion.RegisterVersioning<Deck>(DeckVersioner.Convert);
            XVersion.RegisterVersioning<DeckList>(DeckListVersioner.Convert);
            XVersion.RegisterVersioning<CardList>(CardListVersioner.Convert);
            XVersion.RegisterVersioning<CardList.CardInfo>(CardInfoVersioner.Convert);
            XVersion.RegisterVersioning<SLibrary>(SLibraryVersioner.Convert);
            XVersion.RegisterVersioning<SGame>(SGameVersioner.Convert);
            XVersion.RegisterVersioning<GameRecord>(GameRecordVersioner.Convert);
            XVersion.RegisterVersioning<GauntletState>(GauntletStateVersioner.Convert);
            XVersion.RegisterVersioning<ArenaState>(ArenaStateVersioner.Convert);
            XVersion.RegisterVersioning<GameSetup>(GameSetupVersioner.Convert);
            XVersion.RegisterVersioning<DbDeckList>(DbDeckListVersioner.Convert);
            XVersion.RegisterVersioning<DbDeck>(DbDeckVersioner.Convert);
            XVersion.RegisterVersioning<MatchHistory>(MatchHistoryVersioner.Convert);
            // Set only after every registration, so a caller passing the fast path never sees a
            // partly filled registry.
            initialized = true;
          }
        }
      }
    }
  }
}
