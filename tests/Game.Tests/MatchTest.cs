using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Ccg;
using UnityEngine;
using Xunit;

using static Game.Tests.TestGame;

namespace Game.Tests
{
    public class MatchTest
    {
        // Two players with small decks play a simulated match through the game's own rules:
        // burn for mana, summon, end turn, attack and cast a damage spell until one player dies.
        [Fact]
        public void MatchIsPlayedUntilAPlayerDies()
        {
            TestCards.Load();
            var setup = new GameSetup { gameMode = GameMode.FreeForAll, rngSeed = 42 };
            setup.players.Add(Player("P0"));
            setup.players.Add(Player("P1"));
            var game = new SGame(setup, simulation: true);
            GameSimulator.SetupGame(game, DBID.Invalid);
            GameSimulator.BeginGame(game);

            SPlayer first = game.GetPlayer(game.CurrentPlayerIdx);
            SPlayer second = game.GetOppositePlayer(first.Index);

            // Turn 1: a red gem from a burned spell pays for a creature in lane 0.
            Act(game, first, GameAction.BuildBurn(InHand(first, TestCards.Bolt)));
            Act(game, first, GameAction.BuildSummon(InHand(first, TestCards.Grunt), first.TeamIndex, 0));
            EndTurn(game, first);

            // Turn 2: the second player only burns a card.
            Assert.True(game.IsPlayersTurn(second.Index));
            Act(game, second, GameAction.BuildBurn(InHand(second, TestCards.Grunt)));
            EndTurn(game, second);

            // Turn 3: a second gem, the creature hits the player for 2, the spell deals the last 2.
            Assert.True(game.IsPlayersTurn(first.Index));
            Act(game, first, GameAction.BuildBurn(InHand(first, TestCards.Grunt)));
            SCreature grunt = first.Team.GetCreatureFromLane(0);
            Assert.NotNull(grunt);
            Act(game, first, GameAction.BuildAttack(grunt, ActionTarget.BuildPlayer(second, grunt.lane)));
            Assert.Equal(2, second.CurHealth);
            Act(game, first, GameAction.BuildCastSpell(InHand(first, TestCards.Bolt), ActionTarget.BuildPlayer(second)));

            Assert.True(second.CurHealth <= 0);
            Assert.Equal(GamePhaseT.GameOver, game.GamePhase);
            Assert.True(game.IsGameOver);
            Assert.Equal(new List<SPlayer> { first }, new List<SPlayer>(game.Winners));
            Assert.True(second.IsLoser);
        }

        static PlayerSetup Player(string name)
        {
            var player = new PlayerSetup { name = name, isAi = true, handsize = 8, HandCountMax = 10, health = 4 };
            // 8 cards drawn from 6 + 6 hold at least two of each.
            player.deck.Add(new CardCount(new GUID(TestCards.Grunt), 6));
            player.deck.Add(new CardCount(new GUID(TestCards.Bolt), 6));
            return player;
        }
    }
}
