/*
 * Cleans invalid league ids out of a season info save at version 12. Convert reads the season
 * Index and the Tiers map, parses each tier key as a RankTier, and hands each tier's dictionary to
 * convertTierInfo with that season and tier. convertTierInfo removes every league whose Dbid fails
 * SeasonInfo.IsValidLeagueDbid for the season, the tier and the league's own Index. The conversion
 * fails on a missing Index, Tiers or Leagues, an unparsable tier name, or a league that is not a
 * dictionary.
 */
using System.Collections.Generic;
using BrisaTec.Util;
using BrisaTec.Util.Versioner;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// v 11 -> v 12 : cleanup junk league dbids
    /// </summary>
    public static class SeasonInfoVersioner
    {
        public static bool Convert(int dataVersion, int targetVersion, Dictionary<string, object> data)
        {
            if (data != null)
            {
                int newVersion = 12;
                if (dataVersion < newVersion && targetVersion >= newVersion)
                {
                    int datav = dataVersion;

                    if (!XDebug.Verify(VersionerUtil.TryGetSubobject(data, "Index", out int expectedSeason)))
                        return false;

                    if (!XDebug.Verify(VersionerUtil.TryGetSubobject(data, "Tiers", out Dictionary<string, object> tiers)))
                        return false;

                    foreach (KeyValuePair<string, object> kvp in tiers)
                    {
                        // Tier keys are RankTier names as text. One that does not parse stops the
                        // conversion, and tiers already processed stay cleaned.
                        if (!XDebug.Verify(EnumUtil.TryParse(kvp.Key, out RankTier tier)))
                            return false;

                        // A tier value that is not a dictionary reaches convertTierInfo as null,
                        // which treats it as nothing to clean and reports success.
                        if (!XDebug.Verify(convertTierInfo(datav, targetVersion, expectedSeason, tier, kvp.Value as Dictionary<string, object>)))
                            return false;
                    }

                    dataVersion = newVersion;
                }
            }

            return true;
        }

        static bool convertTierInfo(int dataVersion, int targetVersion, int season, RankTier tier, Dictionary<string, object> data)
        {
            if (data != null)
            {
                int newVersion = 12;
                if (dataVersion < newVersion && targetVersion >= newVersion)
                {
                    if (!XDebug.Verify(VersionerUtil.TryGetSubobject(data, "Leagues", out Dictionary<string, object> leagues)))
                        return false;

                    // Keys are collected first and removed only after the loop, so the leagues
                    // dictionary is not changed while the foreach walks it.
                    List<string> removeKeys = new List<string>();
                    foreach (KeyValuePair<string, object> kvp in leagues)
                    {
                        Dictionary<string, object> league;
                        if (!XDebug.Verify((league = kvp.Value as Dictionary<string, object>) != null))
                            return false;

                        if (!XDebug.Verify(VersionerUtil.TryGetSubobject(league, "Index", out int leagueIndex)))
                            return false;

                        // The league's stored Index is checked together with the season and the
                        // tier taken from the enclosing Tiers entry, so a league filed under the
                        // wrong tier is removed too.
                        if (!SeasonInfo.IsValidLeagueDbid(league.GetDbId("Dbid"), season, tier, leagueIndex))
                        {
                            removeKeys.Add(kvp.Key);
                        }
                    }

                    foreach (string k in removeKeys)
                    {
                        leagues.TryDeleteKey(k);
                    }

                    dataVersion = newVersion;
                }
            }

            return true;
        }

    }
}
