using System.Collections.Generic;
using BrisaTec.Util;
using BrisaTec.Util.Versioner;

namespace BrisaTec.Ccg
{
  public static class LeagueInfoVersioner
  {
    /// <summary>
    /// Ladder RP and match player RP are capped at 39999 by the version 40 step. For example, 45000
    /// becomes 39999.
    /// </summary>
    private const int MaxRPSeason0 = 39999;
    /// <summary>
    /// Convert a league info dictionary between versions.
    /// <param name="dataVersion"> Version of the data object at time of serialization </param>
    /// <param name="targetVersion"> Target version to upgrade/downgrade the data to. </param>
    /// <param name="data"> Deserialized dictionary object from disk. </param>
    /// </summary>
    public static bool Convert(int dataVersion, int targetVersion, Dictionary<string, object> data)
    {
      if (data != null)
      {
        const int ladderEntryHasValidPrevious = 12;
        if (dataVersion < ladderEntryHasValidPrevious && targetVersion >= ladderEntryHasValidPrevious)
        {
          VersionerUtil.ConvertSubobjectList(dataVersion, ladderEntryHasValidPrevious, data, "Ladder", convertLadderEntry, false);
          dataVersion = ladderEntryHasValidPrevious;
        }
        const int addCrcToNodes = 19;
        if (dataVersion < addCrcToNodes && targetVersion >= addCrcToNodes)
        {
          // entryVersion keeps the container's version at the start of this step, so ladder and
          // match entries are converted from the same starting point.
          int entryVersion = dataVersion;
          VersionerUtil.ConvertSubobjectList(entryVersion, addCrcToNodes, data, "Ladder", convertLadderEntry, false);
          VersionerUtil.ConvertSubobjectList(entryVersion, addCrcToNodes, data, "Matches", convertMatchEntry, false);
          dataVersion = addCrcToNodes;
        }
        const int immutableMatchHistory = 40;
        if (dataVersion < immutableMatchHistory && targetVersion >= immutableMatchHistory)
        {
          int entryVersion = dataVersion;
          // Season is dropped from the league info at version 40.
          data.TryDeleteKey("Season");
          VersionerUtil.ConvertSubobjectList(entryVersion, immutableMatchHistory, data, "Ladder", convertLadderEntry, false);
          VersionerUtil.ConvertSubobjectList(entryVersion, immutableMatchHistory, data, "Matches", convertMatchEntry, false);
          dataVersion = immutableMatchHistory;
        }
      }
      return true; // in case this is used as the root serialization version callback
    }

    private static bool convertLadderEntry(int dataVersion, int targetVersion, Dictionary<string, object> data)
    {
      if (data != null)
      {
        const int ladderEntryHasValidPrevious = 12;
        if (dataVersion < ladderEntryHasValidPrevious && targetVersion >= ladderEntryHasValidPrevious)
        {
          // An entry without an integer Prev returns true right away, so it also skips the version
          // 19 and 40 steps on this call.
          if (!VersionerUtil.TryGetSubobject(data, "Prev", out int prev))
            return true; // this indicates loaded data was populated with something for maybe mods/secret beta builds

          // fix -1 prev pointers, happens only in ladder 0
          if (prev < 0)
            data["Prev"] = 0;
          dataVersion = ladderEntryHasValidPrevious;
        }
        const int addCrcToNodes = 19;
        if (dataVersion < addCrcToNodes && targetVersion >= addCrcToNodes)
        {
          // Rank is dropped from ladder entries at version 19.
          data.TryDeleteKey("Rank");
          dataVersion = addCrcToNodes;
        }
        const int immutableMatchHistory = 40;
        if (dataVersion < immutableMatchHistory && targetVersion >= immutableMatchHistory)
        {
          if (VersionerUtil.TryGetSubobject(data, "RP", out int rp) &&
              rp > MaxRPSeason0)
          {
            data["RP"] = MaxRPSeason0;
          }
          dataVersion = immutableMatchHistory;
        }
      }
      return true; // in case this is used as the root serialization version callback
    }

    private static bool convertMatchEntry(int dataVersion, int targetVersion, Dictionary<string, object> data)
    {
      if (data != null)
      {
        const int immutableMatchHistory = 40;
        if (dataVersion < immutableMatchHistory && targetVersion >= immutableMatchHistory)
        {
          // A failed player conversion fails the match entry. Nothing in
          // LeagueInfoVersioner.Convert checks that result.
          if (!VersionerUtil.ConvertSubobjectListOptional(dataVersion, immutableMatchHistory, data, "Players", convertMatchEntryPlayer, true))
            return false;
          dataVersion = immutableMatchHistory;
        }
      }
      return true; // in case this is used as the root serialization version callback
    }

    private static bool convertMatchEntryPlayer(int dataVersion, int targetVersion, Dictionary<string, object> data)
    {
      if (data != null)
      {
        const int immutableMatchHistory = 40;
        if (dataVersion < immutableMatchHistory && targetVersion >= immutableMatchHistory)
        {
          if (VersionerUtil.TryGetSubobject(data, "RP", out int rp) &&
              rp > MaxRPSeason0)
          {
            data["RP"] = MaxRPSeason0;
          }
          dataVersion = immutableMatchHistory;
        }
      }
      return true; // in case this is used as the root serialization version callback
    }
  }
  
  public static class MatchHistoryVersioner
  {
    private const int MaxRPSeason0 = 39999;
    /// <summary>
    /// Convert a serialized match history version dictionary between versions.
    /// <param name="dataVersion"> Version of the data object at time of serialization. </param>
    /// <param name="targetVersion"> Target version to upgrade/downgrade the data to. </param>
    /// <param name="data"> Deserialized data from disk. </param>
    /// </summary>
    public static bool Convert(int dataVersion, int targetVersion, Dictionary<string, object> data)
    {
      if (data != null)
      {
        const int immutableMatchHistory = 40;
        if (dataVersion < immutableMatchHistory && targetVersion >= immutableMatchHistory)
        {
          // Matches is required here, while in LeagueInfoVersioner the Players list is optional.
          // This list converter uses false as its last argument.
          VersionerUtil.ConvertSubobjectList(dataVersion, immutableMatchHistory, data, "Matches", convertMatchEntry, false);
          dataVersion = immutableMatchHistory;
        }
      }
      return true; // in case this is used as the root serialization version callback
    }

    private static bool convertMatchEntry(int dataVersion, int targetVersion, Dictionary<string, object> data)
    {
      if (data != null)
      {
        const int immutableMatchHistory = 40;
        if (dataVersion < immutableMatchHistory && targetVersion >= immutableMatchHistory)
        {
          VersionerUtil.ConvertSubobjectList(dataVersion, immutableMatchHistory, data, "Players", convertMatchEntryPlayer, false);
          dataVersion = immutableMatchHistory;
        }
      }
      return true; // in case this is used as the root serialization version callback
    }
    
    private static bool convertMatchEntryPlayer(int dataVersion, int targetVersion, Dictionary<string, object> data)
    {
      if (data != null)
      {
        const int immutableMatchHistory = 40;
        if (dataVersion < immutableMatchHistory && targetVersion >= immutableMatchHistory)
        {
          // An RP value that is missing or not an integer is left unchanged.
          if (VersionerUtil.TryGetSubobject(data, "RP", out int rp) &&
              rp > MaxRPSeason0)
          {
            data["RP"] = MaxRPSeason0;
          }
          dataVersion = immutableMatchHistory;
        }
      }
      return true; // in case this is used as the root serialization version callback
    }
  }
}
