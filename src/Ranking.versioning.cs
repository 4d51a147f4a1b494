/*
 * Upgrades a ranking save dictionary in three steps. At 12 it drops league entries whose league id
 * is invalid or disagrees with the entry's season, tier range or index. At 19 it deletes the old
 * tier, rank and points keys. At 40 it caps season 0 points in each Data entry through
 * convertRankingNode. Each step runs only when the data is older than it and the target reaches
 * it.
 */
using System.Collections.Generic;
using BrisaTec.Util.Versioner;

namespace BrisaTec.Ccg
{
    public static class RankingVersioner
    {
        /// <summary>
        /// Upper bound for RP and HighestRP on season 0 entries; larger stored values are lowered
        /// to it.
        /// </summary>
        const int MaxRPSeason0 = 39999;
        public static bool Convert(int dataVersion, int targetVersion, Dictionary<string, object> data)
        {
            if (data != null)
            {
                // v 11 -> v 12 : seasons/leagues/gimmicks
                int newVersion = 12;
                if (dataVersion < newVersion && targetVersion >= newVersion)
                {
                    // jettison obsolete league data
                    if (VersionerUtil.TryGetSubobject(data, "Data", out List<object> leagues))
                    {
                        // Walks backward so that RemoveAt only shifts entries already visited;
                        // walking forward would skip the entry after each removal.
                        for (int i = leagues.Count - 1; i >= 0; --i)
                        {
                            Dictionary<string, object> league;
                            // A malformed entry fails the whole conversion, and removals already
                            // made stay in place. Malformed means not a dictionary, no Season, or
                            // a negative Season.
                            if (!XDebug.Verify((league = leagues[i] as Dictionary<string, object>) != null))
                                return false;

                            if (!XDebug.Verify(VersionerUtil.TryGetSubobject(league, "Season", out int leagueSeason)))
                                return false;
                            if (!XDebug.Verify(leagueSeason >= 0))
                                return false;

                            DBID leagueDbid = league.GetDbId("League");
                            // A league is dropped if its dbid is invalid, names a different season
                            // than the entry, has a tier outside Bronze to Champion, or has a league
                            // index above 2.
                            if (leagueDbid == DBID.Invalid)
                                leagues.RemoveAt(i);
                            else if (SeasonInfo.GetSeasonFromLeagueDbid(leagueDbid) != leagueSeason)
                                leagues.RemoveAt(i);
                            else
                            {
                                RankTier tier = SeasonInfo.GetTierFromLeagueDbid(leagueDbid);
                                if (tier < RankTier.Bronze || tier > RankTier.Champion)
                                    leagues.RemoveAt(i);
                                else if (SeasonInfo.GetIndexFromLeagueDbid(leagueDbid) > 2)
                                    leagues.RemoveAt(i);
                            }
                        }
                    }

                    // Reaching version 12 means every remaining league matches its season, has a
                    // tier from Bronze to Champion and has an index of 2 or less.
                    dataVersion = newVersion;
                }

                // v 18 -> v 19 : removed old ranking values
                newVersion = 19;
                if (dataVersion < newVersion && targetVersion >= newVersion)
                {
#pragma warning disable 612
                    data.TryDeleteKey("Tier");
                    data.TryDeleteKey("Rank");
                    data.TryDeleteKey("Points");
#pragma warning restore 612
                    dataVersion = newVersion;
                }

                // v 39 -> 40 : RP recon
                newVersion = 40;
                if (dataVersion < newVersion && targetVersion >= newVersion)
                {
#pragma warning disable 612
                    // Each Data entry is passed to convertRankingNode, and a save without Data
                    // passes through unchanged.
                    VersionerUtil.ConvertSubobjectListOptional(dataVersion, newVersion, data, "Data", convertRankingNode, false);
#pragma warning restore 612
                    dataVersion = newVersion;
                }
            }

            return true;
        }

        static bool convertRankingNode(int previousVersion, int targetVersion, Dictionary<string, object> data)
        {
            // Only entries whose Season is present and exactly 0 are touched; other seasons and
            // entries without Season keep their values.
            if (data != null 
                && VersionerUtil.TryGetSubobject(data, "Season", out int seasonIndex) && seasonIndex == 0)
            {
                // For example, RP 45000 is written back as 39999, while 39999 or less is left as
                // is. HighestRP is capped the same way, independently of RP.
                if (VersionerUtil.TryGetSubobject(data, "RP", out int points) && points > MaxRPSeason0)
                {
                    points = MaxRPSeason0;
                    data["RP"] = MaxRPSeason0;
                }

                if (VersionerUtil.TryGetSubobject(data, "HighestRP", out int highest) && highest > MaxRPSeason0)
                {
                    highest = MaxRPSeason0;
                    data["HighestRP"] = MaxRPSeason0;
                }
            }

            // The shown code returns true on every path, so this step cannot fail the ranking
            // conversion.
            return true;
        }
    }
}
