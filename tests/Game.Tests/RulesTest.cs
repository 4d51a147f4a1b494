using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Ccg;
using Xunit;

using static Game.Tests.TestGame;

namespace Game.Tests
{
    // The rules a match rests on, through GameSimulator.ApplyAction as the game applies actions.
    public class RulesTest
    {
        // An illegal action is refused with an error string that says why and leaves the game as it
        // was: acting out of turn, summoning without the gem, casting at a target the spell can't
        // take, burning twice in a turn, attacking with a creature summoned this turn.
        [Fact]
        public void IllegalActionsAreRefusedAndChangeNothing()
        {
            SGame game = NewGame(8, 10, 6, 10);
            SPlayer first = game.GetPlayer(game.CurrentPlayerIdx);
            SPlayer second = game.GetOppositePlayer(first.Index);

            Refused(game, second, GameAction.BuildBurn(InHand(second, TestCards.Grunt)), "invalid acting player");
            Refused(game, first, GameAction.BuildSummon(InHand(first, TestCards.Grunt), first.TeamIndex, 2), "cannot cast card");

            Act(game, first, GameAction.BuildBurn(InHand(first, TestCards.Grunt)));
            Refused(game, first, GameAction.BuildCastSpell(InHand(first, TestCards.Bolt), ActionTarget.BuildLane(second.TeamIndex, 2)), "no abilities activated");
            Refused(game, first, GameAction.BuildBurn(InHand(first, TestCards.Bolt)), "may not burn");

            Act(game, first, GameAction.BuildSummon(InHand(first, TestCards.Grunt), first.TeamIndex, 2));
            SCreature grunt = first.Team.GetCreatureFromLane(2);
            Refused(game, first, GameAction.BuildAttack(grunt, ActionTarget.BuildPlayer(second, grunt.lane)), "cannot attack");
        }

        // A player who ends the turn may not discard below the hand limit, and a hard end with too
        // many cards discards the excess down to HandCountMax into the graveyard.
        [Fact]
        public void EndOfTurnDiscardsDownToHandCountMax()
        {
            SGame game = NewGame(8, 5, 6, 10);
            SPlayer first = game.GetPlayer(game.CurrentPlayerIdx);
            Assert.Equal(8, first.HandCount);

            var four = new List<ActionTarget>();
            for (int i = 0; i < 4; ++i)
                four.Add(ActionTarget.BuildCard(first.hand[i]));
            Refused(game, first, GameAction.BuildDiscard(first, four.ToArray(), true), "below the hand limit");

            EndTurn(game, first);
            Assert.False(game.IsPlayersTurn(first.Index));
            Assert.Equal(5, first.HandCount);
            Assert.Equal(3, first.Graveyard.Count);
        }

        // Each draw from an empty library deals depletion damage, doubling each time.
        [Fact]
        public void DrawingFromAnEmptyLibraryHurtsThePlayer()
        {
            SGame game = NewGame(4, 10, 2, 10);
            SPlayer first = game.GetPlayer(game.CurrentPlayerIdx);
            SPlayer second = game.GetOppositePlayer(first.Index);
            Assert.Equal(0, second.library.Count);

            EndTurn(game, first);
            Assert.Equal(9, second.CurHealth);
            EndTurn(game, second);
            Assert.Equal(9, first.CurHealth);
            EndTurn(game, first);
            Assert.Equal(7, second.CurHealth);
        }

        // A creature attacking the creature facing it deals its attack and takes the other's back;
        // a creature whose health reaches 0 dies and goes to its owner's graveyard.
        [Fact]
        public void CreaturesFightBothWaysAndDie()
        {
            SGame game = NewGame(8, 10, 6, 10);
            SPlayer first = game.GetPlayer(game.CurrentPlayerIdx);
            SPlayer second = game.GetOppositePlayer(first.Index);

            Act(game, first, GameAction.BuildBurn(InHand(first, TestCards.Bolt)));
            Act(game, first, GameAction.BuildSummon(InHand(first, TestCards.Grunt), first.TeamIndex, 2));
            EndTurn(game, first);
            Act(game, second, GameAction.BuildBurn(InHand(second, TestCards.Bolt)));
            Act(game, second, GameAction.BuildSummon(InHand(second, TestCards.Grunt), second.TeamIndex, 2));
            EndTurn(game, second);

            SCreature mine = first.Team.GetCreatureFromLane(2);
            SCreature theirs = second.Team.GetCreatureFromLane(2);
            Act(game, first, GameAction.BuildAttack(mine, ActionTarget.BuildCreature(theirs)));
            Assert.Equal(1, mine.CurHealth);
            Assert.Equal(1, theirs.CurHealth);
            Assert.Equal(10, second.CurHealth);
            EndTurn(game, first);

            theirs = second.Team.GetCreatureFromLane(2);
            Act(game, second, GameAction.BuildAttack(theirs, ActionTarget.BuildCreature(first.Team.GetCreatureFromLane(2))));
            Assert.Null(first.Team.GetCreatureFromLane(2));
            Assert.Null(second.Team.GetCreatureFromLane(2));
            Assert.Contains(first.Graveyard.Cards, c => c.CardGuid == new GUID(TestCards.Grunt));
            Assert.Contains(second.Graveyard.Cards, c => c.CardGuid == new GUID(TestCards.Grunt));
            Assert.False(game.IsGameOver);
        }

        // An artifact cast from hand into a modifier slot stays there as a modifier holding its
        // card, and is not sent to the graveyard.
        [Fact]
        public void AnArtifactIsCastIntoItsModifierSlot()
        {
            const ulong IronIdol = 0xC00B; // an artifact for one orange gem and three gems in all
            SGame game = NewGame(8, 10, 6, 10, IronIdol);
            SPlayer first = game.GetPlayer(game.CurrentPlayerIdx);
            SPlayer second = game.GetOppositePlayer(first.Index);

            Act(game, first, GameAction.BuildBurn(InHand(first, IronIdol)));
            EndTurn(game, first);
            EndTurn(game, second);
            Act(game, first, GameAction.BuildBurn(InHand(first, TestCards.Grunt)));
            EndTurn(game, first);
            EndTurn(game, second);
            Act(game, first, GameAction.BuildBurn(InHand(first, TestCards.Grunt)));

            SCard idol = InHand(first, IronIdol);
            Act(game, first, GameAction.BuildCastArtifact(idol, first.PlayerModifierSlots[0]));
            SPlayerModifier modifier = first.PlayerModifiers[0];
            Assert.Equal(new GUID(IronIdol), modifier.CardGuid);
            Assert.Equal(modifier.Iid, modifier.SCard.ParentEntityIid);
            Assert.DoesNotContain(first.Graveyard.Cards, c => c.CardGuid == new GUID(IronIdol));
        }

        // A started 1v1 game, each deck holding `copies` of each test card and of `extra` when given.
        static SGame NewGame(int handsize, int handCountMax, uint copies, int health, ulong extra = 0)
        {
            TestCards.Load();
            var setup = new GameSetup { gameMode = GameMode.FreeForAll, rngSeed = 42 };
            for (int i = 0; i < 2; ++i)
            {
                var player = new PlayerSetup { name = "P" + i, isAi = true, handsize = handsize, HandCountMax = handCountMax, health = health };
                player.deck.Add(new CardCount(new GUID(TestCards.Grunt), copies));
                player.deck.Add(new CardCount(new GUID(TestCards.Bolt), copies));
                if (extra != 0)
                    player.deck.Add(new CardCount(new GUID(extra), copies));
                setup.players.Add(player);
            }
            var game = new SGame(setup, simulation: true);
            GameSimulator.SetupGame(game, DBID.Invalid);
            GameSimulator.BeginGame(game);
            return game;
        }

        // As GamePerformer.Perform refuses an action: validated on a clone of the game first.
        static void Refused(SGame game, SPlayer player, GameAction action, string why)
        {
            uint before = game.Checksum();
            string error = GameSimulator.ValidateAction(game, player.Index, action, out _, out _);
            Assert.NotNull(error);
            Assert.Contains(why, error);
            Assert.Equal(before, game.Checksum());
        }
    }
}
