/*
 * Records statistics for one game and each of its turns, then at the end logs a summary, sends a
 * gameOver analytics event and logs per-player turn counts, turn times and action counts.
 * BeginGame starts a fresh record only while GameRecorder.IsLive holds. BeginTurn, PerformAction
 * and EndTurn fill a turn list indexed by game.turn, which turnFixup grows on demand. EndGame
 * closes the last turn through EndTurn before it totals anything.
 */
using System;
using System.Collections.Generic;
using BrisaTec;
using UnityEngine.Analytics;

namespace BrisaTec.Ccg
{
    /*= class GameMetrics =========================================================================*/
    public class GameMetrics
    {
        /// <summary>
        /// Starts non-null, so the null checks in the turn methods pass even before any BeginGame;
        /// while recording is not live, turn data goes into this object or into the previous game's
        /// record.
        /// </summary>
        private GameData gameData = new GameData();


        //-- local types --------------------------------

        private class PlayerData
        {
            public string name;
            public int index;
        }

        private class TurnData
        {
            public int turn;
            /// <summary>
            /// For example, a turn shared by players 0 and 2 stores 1 | 4 = 5.
            /// </summary>
            public uint curPlayer; // bit corresponds to player
            /// <summary>
            /// Incremented once per PerformAction call for this turn.
            /// </summary>
            public int actions;
            public DateTime beginTime;
            public DateTime endTime;
        }

        private class GameData
        {
            public DBID dbid;
            public DateTime beginTime;
            public DateTime endTime;
            public List<PlayerData> players = new List<PlayerData>();
            public List<TurnData> turns = new List<TurnData>();
        }


        //-- object --------------------------------

        public void BeginGame(SGame game)
        {
            // When this returns early, gameData keeps its earlier contents, and a later EndGame
            // reports on that older record.
            if (!GameRecorder.IsLive) { return; }

            gameData = new GameData();
            gameData.dbid = game.GameId;
            gameData.beginTime = DateTime.UtcNow;

            for (int p = 0; p < game.players.Count; ++p)
            {
                PlayerData pd = new PlayerData();
                pd.name = game.players[p].Name;
                pd.index = p;
                gameData.players.Add(pd);
            }
        }

        public void EndGame(SGame sgame, int winnerIndex)
        {
            // EndTurn stamps turns[game.turn - 1], so with game.turn 5 it closes turns[4]. It runs
            // before the null check below and does its own check.
            EndTurn(sgame, true); // handle the last turn first
            if (gameData == null) { return; }
            gameData.endTime = DateTime.UtcNow;

            TimeSpan elapsedTime = gameData.endTime - gameData.beginTime;
            // The "c" format prints the elapsed time as hh:mm:ss with fractions, and adds days
            // when the game ran a day or longer.
            XDebug.Log("Game [{0}] ended.  Turns: {1}  Elapsed time: {2:c}", gameData.dbid, gameData.turns.Count, elapsedTime);

            // send summary event
            Dictionary<string, object> parameters = new Dictionary<string, object>() { { "winner", winnerIndex },
                                                                                        { "turns", gameData.turns.Count },
                                                                                        { "time", string.Format("{0:c}", elapsedTime) } };
            for (int i = 0; i < gameData.players.Count; i++)
            {
                parameters.Add(string.Format("player{0}", i), gameData.players[i].name);
            }
            // Logs the AnalyticsResult returned by the send, so a failed send appears in the log
            // but does not stop the per-player report.
            XDebug.Log("Analytics: {0}", Analytics.CustomEvent("gameOver", parameters));

            for (int p = 0; p < gameData.players.Count; ++p)
            {
                int count = 0;
                TimeSpan elapsed = TimeSpan.Zero;
                TimeSpan maxElapsed = TimeSpan.Zero;
                int actions = 0;
                int maxActions = 0;
                foreach (var td in gameData.turns)
                {
                    // A turn with several bits set counts once for each of those players.
                    if ((td.curPlayer & (1 << p)) != 0) // player had a turn
                    {
                        ++count;
                        TimeSpan t = td.endTime - td.beginTime;

                        // A turn that was never ended keeps endTime at its default, which makes t
                        // negative. Such a turn is left out of the time totals but still adds to
                        // count and actions, so it lowers the mean turn time.
                        if (t > TimeSpan.Zero)
                        {
                            elapsed += t;
                            if (t > maxElapsed)
                                maxElapsed = t;
                        }

                        actions += td.actions;
                        if (td.actions > maxActions)
                            maxActions = td.actions;
                    }
                }
                // Takes the mean with integer division on ticks, and a count of 0 gives zero. For
                // example, 3 turns totalling 90 s give 30 s.
                TimeSpan meanElapsed = new TimeSpan(count > 0 ? elapsed.Ticks / count : 0);
                // For example, 7 actions over 2 turns give 3.5.
                float meanActions = count > 0 ? (float)actions / count : 0;


                // Argument {1} is the name and {0} is the index, so the line reads "[name] index".
                XDebug.Log("  Player: [{1}] {0}  Turns: {2}  Mean Turn Time: {3:c}  Max Turn Time: {4:c}  Mean Moves: {5}  Max Moves: {6}",
                           p, gameData.players[p].name, count, meanElapsed, maxElapsed, meanActions, maxActions);
            }
        }

        private void turnFixup(int turn)
        {
            // get array ready for turn data
            if (turn >= gameData.turns.Count)
            {
                // Appends entries from the current count up to turn inclusive, so each entry's
                // turn equals its index. For example, with a count of 2 and turn 4, it adds
                // entries 2, 3 and 4.
                for (int i = gameData.turns.Count; i <= turn; ++i)
                {
                    TurnData td = new TurnData();
                    td.turn = i;
                    gameData.turns.Add(td);
                }
            }
        }

        public void BeginTurn(SGame game, bool resume)
        {
            if (gameData == null) { return; }
            turnFixup(game.turn);
            var td = gameData.turns[game.turn];
            td.beginTime = DateTime.UtcNow;
            // Cleared before the bits are set again, so resuming a turn records only the players
            // whose turn it is now.
            td.curPlayer = 0;
            for (int p = 0; p < game.players.Count; ++p)
            {
                if (game.IsPlayersTurn(p))
                    td.curPlayer |= (uint)(1 << p);
            }
        }

        public void PerformAction(SGame game, SPlayer player, GameAction action)
        {
            if (gameData == null) { return; }
            turnFixup(game.turn);
            // Calls turnFixup first, so an action that arrives before BeginTurn for this turn
            // still finds an entry.
            gameData.turns[game.turn].actions++;
        }

        public void EndTurn(SGame game, bool endOfGame = false)
        {
            if (gameData == null) { return; }
            // With game.turn at 0 there is no earlier turn to close.
            if (game.turn < 1) { return; } // nothing to do
            turnFixup(game.turn - 1);
            gameData.turns[game.turn - 1].endTime = DateTime.UtcNow;
        }
    }
}
