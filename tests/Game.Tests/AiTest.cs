/*
 * Runs a full free-for-all match between the two AI types on a seeded game and checks that it ends
 * with one winner. Each loop picks a player who can act and builds a fresh AI on a clone of the
 * game. That AI gets the player's own memory and a new seed, and its best action is applied to the
 * real game. The helper gives both players identical setups that differ only in AI type.
 */
using BrisaTec;
using BrisaTec.Ccg;
using Xunit;

namespace Game.Tests
{
    public class AiTest
    {
        // Practice vs AI: the game's Monte Carlo AIs, built as AI.cs builds them on the acting player's
        // limited-information clone, play a whole match against each other, each best action applied
        // as the game applies it, until the game is over.
        [Fact]
        public void AisPlayAMatchToGameOver()
        {
            TestCards.Load();
            var setup = new GameSetup { gameMode = GameMode.FreeForAll, rngSeed = 7 };
            setup.players.Add(Player("Default", AIType.Default));
            setup.players.Add(Player("Experimental", AIType.MonteCarloExperimental));
            var game = new SGame(setup, simulation: true);
            GameSimulator.SetupGame(game, DBID.Invalid);
            GameSimulator.BeginGame(game);
            var memory = new[] { new SAILongTermMemory(), new SAILongTermMemory() };

            var plays = new int[2];
            int actions = 0;
            ulong seed = 1;
            while (!game.IsGameOver)
            {
                // The cap turns a match that never ends into a failure instead of an endless loop.
                Assert.True(++actions <= 500, "no winner after 500 actions");
                // Player 0 is taken whenever it can act, otherwise player 1, which the next line
                // checks can act.
                int me = game.CanPerformAnyAction(0) ? 0 : 1;
                Assert.True(game.CanPerformAnyAction(me));
                AIData aiData = game.GetPlayer(me).SetupData.AIData;

                SGame gs = game.Clone(true, true, me);
                gs.IsPreview = false;
                gs.IsNonOmniscient = true;
                // The seed is bumped before each AI is built, so the first AI gets 2, the next 3,
                // and so on.
                SAIBase sai = aiData.aiType == AIType.MonteCarloExperimental
                    ? new SAI3(aiData, gs, me, ++seed, memory[me])
                    : new SAI2(aiData, gs, me, ++seed, memory[me]);
                sai.Think(0, aiData.AIThinkMin, new CancellationTokenSource().Token);
                Assert.True(sai.IsReady);
                Assert.Null(sai.ThinkError);
                Assert.True(sai.HasBestAction);

                GameAction action = sai.BestAction;
                // The checksum predicted by validation must equal the real game's checksum after
                // the action is applied.
                Assert.Null(GameSimulator.ValidateAction(game, me, action, out _, out uint checksum));
                Assert.Null(GameSimulator.ApplyAction(game, me, action));
                Assert.Equal(checksum, game.Checksum());
                // Each player's memory persists across turns and learns only from actions applied
                // to the real game.
                memory[me].OnPerformedAction(me, action, game);
                if (action.type != GameAction.Type.EndTurn)
                    ++plays[me];
            }

            Assert.All(plays, count => Assert.True(count > 0));
            Assert.Equal(GamePhaseT.GameOver, game.GamePhase);
            SPlayer winner = Assert.Single(game.Winners);
            Assert.True(game.GetOppositePlayer(winner.Index).IsLoser);
        }

        static PlayerSetup Player(string name, AIType aiType)
        {
            // Each deck holds two cards, eight copies of each.
            var player = new PlayerSetup { name = name, isAi = true, handsize = 4, HandCountMax = 10, health = 10 };
            player.AIData = new AIData { aiType = aiType, halfDepths = 2, AIThinkMin = 30 };
            player.deck.Add(new CardCount(new GUID(TestCards.Grunt), 8));
            player.deck.Add(new CardCount(new GUID(TestCards.Bolt), 8));
            return player;
        }
    }
}
