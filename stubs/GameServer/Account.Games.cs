// Game server stand-in (not the real server): the account state of games against the AI that PlayerData has no
// field for, and the account as the game's reward code reads it.
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Ccg;

namespace GameServer
{
    public partial class Account
    {
        // The history of the saved puzzle (PlayerData keeps the puzzle's state, SavedPuzzleState).
        public GameHistory SavedPuzzleHistory;

        // The account's daily missions and achievements as the game's event dispatcher fires them (built on first
        // use over PlayerData's states; the games vs AI take them from Server.AccountProgress, the online games
        // from here).
        SGameEventDispatcher gameEvents;
        SDailyMissionCollection dailyMissions;

        public SGameEventDispatcher GameEvents
        {
            get
            {
                if (gameEvents == null)
                {
                    if (Data.DailyMissionStateCollection == null)
                    {
                        Data.DailyMissionStateCollection = new SDailyMissionStateCollection();
                    }
                    if (Data.AchievementStateCollection == null)
                    {
                        Data.AchievementStateCollection = new List<AchievementState>();
                    }
                    gameEvents = new SGameEventDispatcher();
                    dailyMissions = new SDailyMissionCollection(XDebug.LogInstance, gameEvents, Data.DailyMissionStateCollection);
                    gameEvents.InitializeRefereneces(new SAchievementCollection(Data.AchievementStateCollection), dailyMissions);
                }
                return gameEvents;
            }
        }

        // PlayerData as the game's IPlayerData with the account's daily missions (PlayerData's own throws for them).
        public IPlayerData PlayerData
        {
            get { return new AccountPlayerData(Data, GameEvents != null ? dailyMissions : null, null); }
        }
    }
}
