/*
 * Game-mode rules for puzzles. Per-player progress is a map from puzzle group to a 64-bit mask
 * with one bit per puzzle subindex; IsUnlocked and IsCompleted read it, and Complete writes it.
 * Puzzle order follows each entry's index in the puzzle database, which HasNextPuzzle and
 * GetNextPuzzle step through. BuildGame turns a puzzle's saved game into a fresh playable copy
 * whose MissionGuid lets GetRewards find the puzzle again when the game ends; rewards are granted
 * only while the puzzle is not yet completed.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{

    public class Puzzle : BaseGameMode
    {
        public static bool PuzzleHasCue(Dictionary<int, ulong> puzzleProgress, int playerLevel)
        {
            // Players below level 3 never get a puzzle cue.
            if (playerLevel < 3) return false;

            var pdb = WorldDatabase.PuzzleDatabase;
            if (!XDebug.Verify(pdb != null)) return false;

            // With no progress recorded, any puzzle in the database is enough to show a cue.
            if (puzzleProgress == null)
                return pdb.Data != null && pdb.Data.Count > 0;

            foreach (var puzzle in pdb.Data)
            {
                // A cue needs a puzzle whose cue level the player has reached and that is unlocked
                // but not yet completed.
                if (playerLevel >= puzzle.cue && IsUnlocked(puzzleProgress, puzzle.guid) && !IsCompleted(puzzleProgress, puzzle.guid))
                    return true;
            }

            return false;
        }

        public static bool HasNextPuzzle(GUID guid)
        {
            var puzzleData = WorldDatabase.GetPuzzleData(guid);
            if (!XDebug.Verify(puzzleData != null)) return false;

            var pdb = WorldDatabase.PuzzleDatabase;
            if (!XDebug.Verify(pdb != null)) return false;

            // The next puzzle is the following entry in database order, so the last entry has
            // none.
            return puzzleData.index + 1 < pdb.Data.Count;
        }

        public static bool IsUnlocked(Dictionary<int, ulong> puzzleProgress, GUID guid)
        {
            var puzzleData = WorldDatabase.GetPuzzleData(guid);
            if (!XDebug.Verify(puzzleData != null)) return false;

            // A puzzle that is already completed counts as unlocked, whatever the group rules say.
            if (puzzleProgress != null && puzzleProgress.ContainsKey(puzzleData.group) && ((long)puzzleProgress[puzzleData.group] & (1L << puzzleData.subindex)) != 0)
                return true;

            if (!XDebug.Verify(WorldDatabase.Instance.puzzledb.Rules != null)) return false;

            // Groups without a rule, or with a threshold of 0 or less, are open to everyone.
            if (!WorldDatabase.Instance.puzzledb.Rules.ContainsKey(puzzleData.group))
                return true;

            int threshold = WorldDatabase.Instance.puzzledb.Rules[puzzleData.group];
            if (threshold <= 0)
                return true;

            if (puzzleProgress == null || !puzzleProgress.ContainsKey(puzzleData.group - 1))
                return false;

            // Otherwise the player needs at least threshold completed puzzles in the previous
            // group: a threshold of 3 with mask 0b1011 there unlocks, since three bits are set.
            return BitMath.CountSetBits(puzzleProgress[puzzleData.group - 1]) >= threshold;
        }

        public static bool IsCompleted(Dictionary<int, ulong> puzzleProgress, GUID guid)
        {
            if (puzzleProgress == null)
                return false;

            var puzzleData = WorldDatabase.GetPuzzleData(guid);
            if (!XDebug.Verify(puzzleData != null)) return false;

            if (!puzzleProgress.ContainsKey(puzzleData.group))
                return false;

            return ((long)puzzleProgress[puzzleData.group] & (1L << puzzleData.subindex)) != 0;
        }

        /// <summary>
        /// Completes a puzzle, updating the player's puzzle progress
        /// </summary>
        /// <param name="playerData">Player data with mapping of completed puzzles</param>
        /// <param name="guid">Puzzle to mark as complete</param>
        /// <returns>true if the puzzle was not completed before</returns>       
        public static bool Complete(IPlayerData playerData, GUID guid)
        {
            if (!XDebug.Verify(playerData != null && guid != BrisaTec.GUID.Invalid)) return false;

            var puzzleData = WorldDatabase.GetPuzzleData(guid);
            // The subindex must fit in the 64-bit group mask.
            if (!XDebug.Verify(puzzleData != null && puzzleData.subindex < 64)) return false;

            if (playerData.PuzzleProgress == null)
                playerData.PuzzleProgress = new Dictionary<int, ulong>();

            UInt64 puzzleBitMask = 1UL << puzzleData.subindex;

            if (!playerData.PuzzleProgress.ContainsKey(puzzleData.group))
            {
                playerData.PuzzleProgress.Add(puzzleData.group, puzzleBitMask);
                // The first completion in a group creates that group's mask with just this bit
                // set.
                return true;
            }

            var old = playerData.PuzzleProgress[puzzleData.group];
            // If the bit is already set, the puzzle was completed before, so nothing changes.
            if ((old & puzzleBitMask) != 0)
                return false;

            // Example: an old mask of 0b0101 with subindex 1 stores 0b0111.
            playerData.PuzzleProgress[puzzleData.group] = old | puzzleBitMask;
            return true;
        }

        public static GUID GetNextPuzzle(GUID guid)
        {
            var puzzleData = WorldDatabase.GetPuzzleData(guid);
            if (!XDebug.Verify(puzzleData != null)) return GUID.Invalid;

            var pdb = WorldDatabase.PuzzleDatabase;
            if (!XDebug.Verify(pdb != null)) return GUID.Invalid;

            if (puzzleData.index + 1 >= pdb.Data.Count)
                return GUID.Invalid;

            return pdb.Data[puzzleData.index + 1].guid;
        }

        public static SGame LoadGame(PuzzleData puzzleData)
        {
            // Reads the puzzle's game from the Puzzles resources with versioning enabled.
            var sgame = Json.FromJsonResouceFile<SGame>(
                "Puzzles/" + puzzleData.name,
                true,
                Json.OptionFlags.PerformVersioning);

            // MissionGuid links the game back to its puzzle, and GetRewards reads it.
            if (sgame?.GameSetup != null)
                sgame.GameSetup.MissionGuid = puzzleData.guid;

            return sgame;
        }

        public static SGame BuildGame(IRng rng, PuzzleData puzzleData, DBID accountId, string locale)
        {
            if (!XDebug.Verify(puzzleData != null)) return null;

            var srcSGame = puzzleData.sgame;
            // The loaded template is cached on puzzleData; under the lock the first stored
            // template wins and a concurrent loader switches to it, so every caller shares one
            // template.
            if (srcSGame == null)
            {
                srcSGame = LoadGame(puzzleData);
                if (!XDebug.Verify(srcSGame != null && srcSGame.GameSetup != null)) return null;
                lock (puzzleData)
                {
                    if (puzzleData.sgame == null)
                        puzzleData.sgame = srcSGame;
                    else
                        srcSGame = puzzleData.sgame;
                }
            }

            // Each game works on a clone, so the cached template is never modified.
            var sgame = srcSGame.Clone();
            sgame.CloneGameSetup();

            // Setup entries and players are paired by index below, so both lists must exist and
            // have the same length.
            if (!XDebug.Verify(sgame.GameSetup != null &&
                               sgame.GameSetup.players != null &&
                               sgame.GameSetup.players.Count > 0 &&
                               sgame.GameSetup.players[0] != null &&
                               sgame.players != null &&
                               sgame.players.Count == sgame.GameSetup.players.Count))
            {
                return null;
            }

            // Each build gets a new game id even though the template is shared.
            sgame.GameSetup.id = DBID.Generate(DBID.Class.Game);   // change gameId for each game
            sgame.GameSetup.players[0].id = accountId;
            for (int i = 0; i < sgame.GameSetup.players.Count; ++i)
            {
                var gameSetup = sgame.GameSetup.players[i];
                // Every seat, not just the first, is controlled by the requesting account.
                gameSetup.controller = accountId;

                var player = sgame.players[i];
                player.SetupData = gameSetup;
                if (player.hand != null)
                    Algorithm.Shuffle(player.hand, rng);
            }

            return sgame;
        }

        public static Rewards GetRewards(IRng rng, GameSetup gameSetup, IServerSettings serverSettings, IPlayerData playerData, GameResult gameResult)
        {
            var guid = gameSetup.MissionGuid;
            if (!XDebug.Verify(guid.IsValid)) return null;

            // A missing player or an already completed puzzle yields no rewards at all, so rewards
            // come only up to the first win.
            if (!XDebug.Verify(playerData != null) || IsCompleted(playerData.PuzzleProgress, guid))
                return null;

            var rewards = new Rewards();

            bool won = gameResult.IsWinner(playerData.AccountId);

            if (won)
            {
                var puzzleData = WorldDatabase.GetPuzzleData(guid);
                if (XDebug.Verify(puzzleData != null) && puzzleData.Rewards != null)
                    rewards = puzzleData.Rewards.Clone();
            }

            // A loss still returns a Rewards object, empty apart from the puzzle guid marked as
            // not won.
            rewards.AddPuzzleGuid(guid, won);

            return rewards;
        }

        static public string ApplyEndTurnAction(SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction)
        {
            return "invalid end turn action";

        }

        static public void OnClickEndTurn(int playerIndex)
        {
            Player frontPlayer = GameController.Instance.FrontPlayer;
            // In puzzles, ending the turn performs a retry action for the front player.
            var action = GameAction.BuildRetry(frontPlayer, Localization.GetWeightedIndex("PuzzleConcede"));
            GamePerformer.Instance.Perform(frontPlayer, action);
        }
    }
}
