using System.Collections.Generic;
using BrisaTec.Util;
using BrisaTec.Util.Versioner;
using BrisaTec.Ccg;

namespace BrisaTec.Ccg
{
  public static class GauntletStateVersioner
  {
    /// <summary>
    /// Convert a GauntletState dictionary between versions.
    /// <param name="dataVersion"> Version of the data object at time of serialization </param>
    /// <param name="targetVersion"> Target version to upgrade/downgrade the data to. </param>
    /// <param name="data"> Deserialized dictionary object from disk. </param>
    /// </summary>
    public static bool Convert(int dataVersion, int targetVersion, Dictionary<string, object> data)
    {
      if (data != null)
      {
        // upgrade to version 13 by resetting data.
        const int resetInGetTopBottomOdd = 13;
        if (dataVersion < resetInGetTopBottomOdd && targetVersion >= resetInGetTopBottomOdd)
        {
          // Any gauntlet state older than 13 is wiped. Every later step then runs on an empty
          // dictionary, and the optional converters find nothing to do.
          data.Clear();
          dataVersion = resetInGetTopBottomOdd;
        }
        const int addDraftState = 15;
        if (dataVersion < addDraftState && targetVersion >= addDraftState)
        {
          VersionerUtil.ConvertSubobjectOptional(dataVersion, addDraftState, data, "DraftState", DraftVersioner.Convert);
          dataVersion = addDraftState;
        }
        // Stages are turned into a list
        const int stagesAsList = 16;
        if (dataVersion < stagesAsList && targetVersion >= stagesAsList)
        {
          // Stages is optional. If it is absent, this pass changes nothing.
          VersionerUtil.ConvertSubobjectListOptional(dataVersion, stagesAsList, data, "Stages", GauntletStageVersioner.Convert, false);
          dataVersion = stagesAsList;
        }
        // add collection and deck snapshots, start CRC for GameState
        const int addStateSnapshotsAndChecksum = 19;
        if (dataVersion < addStateSnapshotsAndChecksum && targetVersion >= addStateSnapshotsAndChecksum)
        {
          // Collection and Deck must both convert, or the run fails. The && stops early, so Deck
          // is not converted if Collection fails.
          if (!(XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(dataVersion, addStateSnapshotsAndChecksum, data, "Collection", CardListVersioner.Convert)) &&
                XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(dataVersion, addStateSnapshotsAndChecksum, data, "Deck", DeckVersioner.Convert))))
            return false;
          // The result of the stage pass at version 19 is not checked. Only a failure at version
          // 26 stops the run.
          VersionerUtil.ConvertSubobjectListOptional(dataVersion, addStateSnapshotsAndChecksum, data, "Stages", GauntletStageVersioner.Convert, false);
          dataVersion = addStateSnapshotsAndChecksum;
        }
        // move SCore to SGamePlayerState
        const int gameActionChangeType = 26;
        if (dataVersion < gameActionChangeType && targetVersion >= gameActionChangeType)
        {
          // The last argument here is true, while the earlier stage passes use false. Its meaning
          // lies in VersionerUtil.
          if (!XDebug.Verify(VersionerUtil.ConvertSubobjectListOptional(dataVersion, gameActionChangeType, data, "Stages", GauntletStageVersioner.Convert, true)))
            return false;
          dataVersion = gameActionChangeType;
        }
        const int gauntletRedesign = 36;
        if (dataVersion < gauntletRedesign && targetVersion >= gauntletRedesign)
        {
          // purple mulligan cooldown
          data.TryDeleteKey("Purple");
          dataVersion = gauntletRedesign;
        }
      }
      return true;
    }
  }

  public static class GauntletStageVersioner
  {
    /// <summary>
    /// Convert a GauntletStage dictionary between versions.
    /// <param name="dataVersion"> Version of the data object at time of serialization </param>
    /// <param name="targetVersion"> Target version to upgrade/downgrade the data to. </param>
    /// <param name="data"> Deserialized dictionary object from disk. </param>
    /// </summary>
    public static bool Convert(int dataVersion, int targetVersion, Dictionary<string, object> data)
    {
      if (data != null)
      {
        // GameState is not optional anymore
        const int addedGameState = 16;
        if (dataVersion < addedGameState && targetVersion >= addedGameState)
        {
          // GameState is upgraded separately at 16 and again at 19. Each call only covers the
          // range up to that step's version.
          VersionerUtil.ConvertSubobjectOptional(dataVersion, addedGameState, data, "GameState", SGameVersioner.Convert);
          dataVersion = addedGameState;
        }
        // store the game's history in the stage
        const int addedCrcAndPhaseState = 19;
        if (dataVersion < addedCrcAndPhaseState && targetVersion >= addedCrcAndPhaseState)
        {
          VersionerUtil.ConvertSubobjectOptional(dataVersion, addedCrcAndPhaseState, data, "GameState", SGameVersioner.Convert);
          VersionerUtil.ConvertSubobjectOptional(dataVersion, addedCrcAndPhaseState, data, "GameHistory", GameHistoryVersioner.Convert);
          dataVersion = addedCrcAndPhaseState;
        }
        // move SCore to SGamePlayerState
        const int gameActionChangeType = 26;
        if (dataVersion < gameActionChangeType && targetVersion >= gameActionChangeType)
        {
          // The && stops early, so GameHistory is not converted if GameState fails.
          if (!(XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(dataVersion, gameActionChangeType, data, "GameState", SGameVersioner.Convert)) &&
                XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(dataVersion, gameActionChangeType, data, "GameHistory", GameHistoryVersioner.Convert))))
            return false;
          dataVersion = gameActionChangeType;
        }
      }
      return true;
    }
  }
}
