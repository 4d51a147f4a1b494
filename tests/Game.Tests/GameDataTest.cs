using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    // The shipped tables the start does not load (ApplicationInitialize, see BootTest): each read by
    // its own loader when its mode starts.
    public class GameDataTest
    {
        // The tutorial setups (their decks of known cards), the puzzle, the draft parameters and the loot tables load with nothing
        // logged; the puzzle, built as the puzzle mode builds it, is won in its one turn by the moves
        // its guide names (burn a card for a red gem, Flame Bolt at the opponent).
        [Fact]
        public void LaterTablesLoadAndThePuzzleIsWonInOneTurn()
        {
            TestCards.Load();
            var logged = new List<string>();
            Application.LogCallback onLog = (text, stackTrace, type) =>
            {
                if (type != LogType.Log)
                    logged.Add(type + ": " + text);
            };
            Application.logMessageReceived += onLog;
            try
            {
                for (int level = 1; level <= 5; ++level)
                {
                    GameSetup setup = GameSetup.LoadFromResource(TutorialMenuController.GetTutorialBaseName(level));
                    Assert.Equal(2, setup.players.Count);
                    foreach (PlayerSetup playerSetup in setup.players)
                        foreach (CardCount card in playerSetup.deck)
                            Assert.NotNull(CardDatabase.Instance.GetCardData(card.cardguid));
                }
                Assert.NotNull(SDraftParameters.GetOrLoadFromResource("DraftParameters"));
                Assert.NotNull(LootTableDatabase.Instance.Get(LootTableDatabase.Instance.CoreBoosterTable));

                PuzzleData puzzle = Assert.Single(PuzzleDatabase.LoadFromResource(null).Data);
                SGame game = Puzzle.BuildGame(new Rng(3), puzzle, new DBID(77), "English_US").Clone(true);
                SPlayer player = game.GetPlayer(game.CurrentPlayerIdx);
                TestGame.Act(game, player, GameAction.BuildBurn(TestGame.InHand(player, TestCards.Grunt)));
                TestGame.Act(game, player, GameAction.BuildCastSpell(TestGame.InHand(player, TestCards.Bolt), ActionTarget.BuildPlayer(game.GetOppositePlayer(player.Index))));
                Assert.True(game.IsGameOver);
                Assert.True(player.IsWinner);
            }
            finally
            {
                Application.logMessageReceived -= onLog;
            }
            Assert.Empty(logged);
        }
    }
}
