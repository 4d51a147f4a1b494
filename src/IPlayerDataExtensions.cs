using System;

using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public static class IPlayerDataExtensions
    {
        // --------------------------------------------------------------------------------------------
        //                                     DATA MANAGEMENT
        // --------------------------------------------------------------------------------------------

        /// <summary>
        /// Updates the last refresh state and resets player stats that refresh daily
        /// </summary>
        public static bool RefreshDailyRewards( this IPlayerData playerData, DateTime serverTimeUtc, GameSettings gameSettings )
        {
            // Any more recent resets (we loaded from an old savefile or something)
            DateTime lastRefreshTime = gameSettings.GetLastRewardsRefreshTime(serverTimeUtc);
            // A refresh runs at most once per reset period: a stored time at or after the latest
            // reset time means this period was already handled.
            if(playerData.LastBonusRefreshTime >= lastRefreshTime)
            {
                return false;
            }

            // OK we should actually refresh:
            playerData.LastBonusRefreshTime = lastRefreshTime;

            // And actually do it
            playerData.PveBonusEarnedToday = 0;
            playerData.PvpBonusEarnedToday = 0;
            playerData.PersistentBonusEarnedToday = 0;
            
            // Returns true only when counters were reset, so the caller can tell whether data
            // changed.
            playerData.DailyWins = 0;

            return true;
        }
    }
}
