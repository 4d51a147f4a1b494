/*
 * Builds a two-player simulated game from a fixed seed, burns a Bolt and summons a Grunt so a
 * creature stands in lane 2 of the current player's team, then parses each Eval expression into an
 * AbilityValue and checks its integer result with that creature as actor and the opposing player
 * as target.
 */
using BrisaTec;
using BrisaTec.Ccg;
using Xunit;

namespace Game.Tests
{
    public class EvalTest
    {
        // An ability value written in the Eval language, parsed as card data parses it
        // (AbilityValue) and evaluated against a game: the actor is a creature in play (2/3), the
        // target the opposing player (health 10).
        [Theory]
        [InlineData(":= 1 + 2 * 3", 7)]
        [InlineData(":= (1 + 2) * 3 - 10 / 4", 7)]
        [InlineData(":= Actor.Attack + Actor.Health", 5)]
        [InlineData(":= Target.Health", 10)]
        [InlineData(":= Actor.Health < Target.Health && Actor.Attack >= 2", 1)]
        [InlineData(":= if Target.Health > 5 then 1 else 2", 1)]
        [InlineData(":= Actor == Actor", 1)]
        [InlineData(":= Actor == Target", 0)]
        [InlineData(":= Actor != Target", 1)]
        [InlineData(":= Actor != Actor", 0)]
        [InlineData(":= Actor.Controller.OpposingPlayer == Target", 1)]
        public void AbilityValueEvaluatesAgainstTheGame(string expression, long expected)
        {
            TestCards.Load();
            // The fixed rngSeed gives each run the same shuffle, so the hands searched with Find
            // below are the same every time.
            var setup = new GameSetup { gameMode = GameMode.FreeForAll, rngSeed = 42 };
            for (int i = 0; i < 2; ++i)
            {
                var player = new PlayerSetup { name = "P" + i, handsize = 8, HandCountMax = 10, health = 10 };
                // With handsize 8 drawn from 6 + 6, the hand holds at least two of each card, so
                // both Find calls below have something to find.
                player.deck.Add(new CardCount(new GUID(TestCards.Grunt), 6));
                player.deck.Add(new CardCount(new GUID(TestCards.Bolt), 6));
                setup.players.Add(player);
            }
            var game = new SGame(setup, simulation: true);
            GameSimulator.SetupGame(game, DBID.Invalid);
            GameSimulator.BeginGame(game);
            SPlayer first = game.GetPlayer(game.CurrentPlayerIdx);
            // Burning the Bolt gives the gem that pays for the Grunt. A null result from
            // ApplyAction is what these asserts take as the action being accepted.
            Assert.Null(GameSimulator.ApplyAction(game, first.Index, GameAction.BuildBurn(first.hand.Find(c => c.CardGuid == new GUID(TestCards.Bolt)))));
            // Lane 2 is the lane the activation context reads its actor from below.
            Assert.Null(GameSimulator.ApplyAction(game, first.Index, GameAction.BuildSummon(first.hand.Find(c => c.CardGuid == new GUID(TestCards.Grunt)), first.TeamIndex, 2)));

            var value = new AbilityValue(expression);
            Assert.NotNull(value.EvalLong);
            var context = new SActivationContext(game, first.Team.GetCreatureFromLane(2), TriggerSet.None, game.GetOppositePlayer(first.Index));
            // Comparisons and equality give 1 or 0, and division truncates. For example, 10 / 4 is
            // 2, so (1 + 2) * 3 - 10 / 4 is 9 - 2 = 7.
            Assert.Equal(expected, value.EvaluateLong(ref context));
        }
    }
}
