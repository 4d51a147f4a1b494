using BrisaTec.Util;
using UnityEngine;



namespace BrisaTec.Ccg
{
  public class AITutorial01 : ScriptAI
  {
    public AITutorial01( AIData aiData, SGame sgame, int playerIndex, ulong rngseed ) : 
      base( aiData, sgame, playerIndex, rngseed ) {}


    /// <summary>
    /// Scripted moves keyed on the game turn number; only turns 0, 2 and 4 act, and any other turn
    /// returns Invalid.
    /// </summary>
    protected override GameAction Think( SGame sgame ) {
      // the AI player that has the turn
      var splayer = sgame.GetPlayer( PlayerIndex );
      var team = splayer.Team;
      // the human player in this tutorial match
      int opIndex = sgame.GetOppositePlayerIndex( PlayerIndex );
      var opponent = sgame.GetPlayer( opIndex );
      var opponentTeam = opponent.Team;
      // Both players are read before these checks, so a null player fails at Team, not here.
      if ( !XDebug.Verify( splayer != null ) ) {
        return GameAction.Invalid;
      }
      if ( !XDebug.Verify( opponent != null ) ) {
        return GameAction.Invalid;
      }
      switch ( sgame.turn ) {
      case 0:
        // AI burns card
        if ( splayer.IsBurnActionAvailable ) {
          const int kCardInHandIndex = 0; // the card at index 0
          SCard cardIn0 = splayer.GetCardInHand( kCardInHandIndex );
          XDebug.Verify( cardIn0 != null );
          if ( cardIn0 != null ) {
            return GameAction.BuildBurn( cardIn0 );
          }
        }
        // or
        // AI summons the first card in hand
        else if ( splayer.mana[6] > 0 ) {
          const int kCardInHandIndex = 0; // the card at index 0
          SCard cardIn0 = splayer.GetCardInHand( kCardInHandIndex );
          // place it on the left end, lane 0
          const int kLane = 0;
          if ( XDebug.Verify( splayer.CanSummonInLane( cardIn0, kLane ) ) ) {
            return GameAction.BuildSummon( cardIn0, splayer.TeamIndex, kLane );
          }
        }

        return GameAction.BuildEndTurn( splayer, EndTurnStage.Ready ); // end turn

      case 2:
        // burn a card if a burn is available
        if ( splayer.IsBurnActionAvailable ) {
          const int kCardInHandIndex = 0; // the card at index 0
          SCard cardIn0 = splayer.GetCardInHand( kCardInHandIndex );
          XDebug.Verify( cardIn0 != null );
          if ( cardIn0 != null ) {
            return GameAction.BuildBurn( cardIn0 );
          }
        }
        // attack the opponent's hero
        else {
          int myLane = 0; // creature at lane 0 is the one we have available to attack
          var allyCreature = team.GetCreatureFromLane( myLane );
          // CanAttack checks the acting player, which must be this AI for the check to pass during
          // Think.
          sgame.ActingPlayer = PlayerIndex; // have to manually change this value
          // Lane 0 may be empty if the turn-0 creature was destroyed; then the turn simply ends.
          if ( allyCreature != null && allyCreature.CanAttack( sgame ) ) { // verify we can attack
            // look for the first available target
            var targetCreature = opponentTeam.GetCreatureFromLane( 0 ); // opponent creature in lane 0
            if ( targetCreature == null ) {
              targetCreature = opponentTeam.GetCreatureFromLane( 1 ); // opponent creature in lane 1
            }
            // if no valid opponent target, attack the opponent
            if ( targetCreature == null ) { // if no opponent creature is in the lane
              return GameAction.BuildAttack( allyCreature, ActionTarget.BuildPlayer( opponent, 0 ) ); // attack his player
            }
          }
        }

        return GameAction.BuildEndTurn( splayer, EndTurnStage.Ready ); // end turn

      case 4:
        // when hurt, summon a creature opposite an opponent creature
        if ( splayer.CurHealth < splayer.InitialHealth ) {
          return TeachBlocking( splayer, opponent );
        }
        // if we have no creature in lane 0
        else if ( team.GetCreatureFromLane( 0 ) == null ) {
          // burn out a card
          if ( splayer.IsBurnActionAvailable ) {
            const int kCardInHandIndex = 0; // the card at index 0
            SCard cardIn0 = splayer.GetCardInHand( kCardInHandIndex );
            XDebug.Verify( cardIn0 != null );
            if ( cardIn0 != null ) {
              return GameAction.BuildBurn( cardIn0 );
            }
          }

          return GameAction.BuildEndTurn( splayer, EndTurnStage.Ready ); // end turn
        }
        // Falls through to Invalid when a creature already holds lane 0 and the AI is unhurt.
        break; // case 4
      }

      return GameAction.Invalid;
    }


    /// <summary>
    /// Summons the first hand card opposite the lowest-index occupied opponent lane it can legally
    /// use; ends the turn with an empty hand or no such lane.
    /// </summary>
    private GameAction TeachBlocking( SPlayer splayer, SPlayer opponent ) {
      int cardInHandIndex = 0;
      if ( splayer.HandCount > 0 ) {
        SCard cardIn0 = splayer.GetCardInHand( cardInHandIndex );

        // place it in a lane where it can block
        var opponentTeam = opponent.Team;
        for ( int i = 0; i < opponentTeam.lanes.Count; ++i ) {
          if ( opponentTeam.GetCreatureFromLane( i ) != null ) {
            if ( splayer.CanSummonInLane( cardIn0, i ) ) {
              return GameAction.BuildSummon( cardIn0, splayer.TeamIndex, i );
            }
          }
        }

        return GameAction.BuildEndTurn( splayer, EndTurnStage.Ready );
      }

      return GameAction.BuildEndTurn( splayer, EndTurnStage.Ready );
    }
  }
}
