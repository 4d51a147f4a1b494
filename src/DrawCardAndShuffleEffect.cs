/*
 * Runs a draw-then-put-back effect as a phase. First the target player draws, then the acting
 * player picks cards from the target's hand, and the picked cards are shuffled into the target's
 * library. InternalActivate, called through Activate, validates the target and pushes a
 * DrawCardAndShufflePhaseState that holds the players, the ability, the effect index and the pick
 * counts. While that state is pending, ActivatePhaseState draws the cards and either presents the
 * choice or cancels the phase when the hand is empty. PresentDrawAndShuffleChoices opens the card
 * wheel on the target's hand; closing it sends a shuffle action through OnCardsSelected, and
 * ApplyShuffleHandCardsIntoLibraryAction checks that action against the phase state, moves the
 * cards and pops the state.
 */
using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
  /// <summary>
  /// Draw a specified number of cards. Then select cards from the hand to shuffle back into the library. Draw -> select -> shuffle.
  /// </summary>
  public class DrawCardAndShuffleEffect : CardEffect
  {
    private bool ShuffleEntireLibraryAfter;

    public DrawCardAndShuffleEffect( bool shuffleEntireLibraryAfter, bool notTop )
    {
      ShuffleEntireLibraryAfter = shuffleEntireLibraryAfter;
    }

    public override TargetFlagSet ValidTargetFlags { get { return TargetFlagPreset.AnyPlayer; } }

    public override bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex, bool evaluateForTriggerScheduling)
    {
      // Targeting only needs the validation in InternalActivate to pass; with perform false, no
      // phase state is pushed.
      return InternalActivate(ref context, ability, effectIndex, false).Error == null;
    }

    public static void PresentDrawAndShuffleChoices(Presentation presentation, SGame sgame, DrawCardAndShufflePhaseState phaseState, bool isReload)
    {
      if (!XDebug.Verify(presentation != null && phaseState != null))
      {
        return;
      }

      // Both counts come from the phase state; a zero minimum, or a maximum below the minimum,
      // presents nothing.
      if (!XDebug.Verify(phaseState.minCount > 0 && !(phaseState.maxCount < phaseState.minCount)))
      {
        return;
      }

      if (presentation.IsActive)
      {
        var targetPlayer = sgame.GetPlayer(phaseState.targetPlayerIndex);
        if (XDebug.Verify(targetPlayer != null))
        {
          if (sgame.IsGameOver)
          {
            return;
          }

          BrisaTec.IID actingPlayerIid = phaseState.actingPlayerIID;
          BrisaTec.IID targetPlayerIid = phaseState.targetPlayerIID;
          int minCount = phaseState.minCount;
          int maxCount = phaseState.maxCount;

          var cardWheel = GameController.Instance.CardWheel;

          var time = cardWheel.AnimateInTime;

          // During the wheel's animate-in time, the acting player's focus-card channel and the
          // position channel of every card in the target's hand are blocked while the wheel opens.
          presentation.Block(actingPlayerIid, PresentationChannel.FocusCard, 0f, time);

          foreach (var zCard in targetPlayer.hand)
          {
            presentation.Block(zCard.iid, PresentationChannel.Position, 0f, time);
          }

          // On reload the wheel waits 1.1 seconds before opening.
          float delay = isReload ? 1.1f : 0f;

          presentation.Sequence(targetPlayerIid, PresentationChannel.FocusCard | PresentationChannel.Library, delay, time, () =>
          {
            // The callback runs later, so both players are fetched again and must still match the
            // IIDs stored in the phase state.
            var actingPlayer = GameController.GetPlayer(phaseState.actingPlayerIndex);
            if (!XDebug.Verify(actingPlayer != null && actingPlayer.Iid == phaseState.actingPlayerIID))
            {
              return;
            }

            var targetPlayer_ = GameController.GetPlayer(phaseState.targetPlayerIndex);
            if (!XDebug.Verify(targetPlayer_ != null && targetPlayer_.Iid == phaseState.targetPlayerIID))
            {
              return;
            }

            // The wheel opens only when the acting player's UI is visible; otherwise the callback
            // does nothing.
            if (actingPlayer.IsUiVisible)
            {
              // Cancel and ClearValues reset any earlier wheel state before the new settings and
              // handlers are attached.
              cardWheel.Cancel();
              cardWheel.ClearValues();

              cardWheel.ControlFlags = CardWheelControlFlags.Ok;
              cardWheel.OverlayClickCancels = false;
              // A minimum of 1 selects a single card; any larger minimum lets the player toggle
              // several.
              cardWheel.TargetingMode = minCount == 1 ? TargetingMode.Single : TargetingMode.Toggle;
              cardWheel.TargetsMax = maxCount;
              cardWheel.ControllingPlayer = actingPlayer;

              // The default title key is replaced by the ability's own wheel title when that title
              // is non-empty.
              string title = "PickShuffleIntoDeck";

              if (phaseState.abilityGuid != BrisaTec.GUID.Invalid)
              {
                var cardAbilityData = MTSingleton<CardAbilityDatabase>.Instance.GetCardAbilityData(phaseState.abilityGuid);
                if (XDebug.Verify(cardAbilityData != null) && !string.IsNullOrEmpty(cardAbilityData.WheelTitle))
                {
                  title = cardAbilityData.WheelTitle;
                }
              }

              cardWheel.SetInstructions(title, phaseState.cardGuid, minCount, maxCount);

              // The validator is built from the wheel and both counts, and its IsValid decides
              // whether Ok is enabled; changes to it are forwarded to the wheel.
              var validator = new SelectionCountValidator(cardWheel, minCount, maxCount);

              cardWheel.IsOkayValid = () => { return validator.IsValid; };

              validator.IsValidChanged += (object sender, EventArgs args) =>
                {
                  cardWheel.OnOkayValidatorChanged();
                };

              cardWheel.OnClose += (object sender, CardWheel.SelectionEventArgs args) =>
              {
                OnCardsSelected(cardWheel, actingPlayer, targetPlayer_, maxCount, args);
              };

              var closeValidator = validator;
              // This handler is registered after the selection handler, so the validator is
              // disposed only after the selection has been handled.
              cardWheel.OnClose += (object sender, CardWheel.SelectionEventArgs args) =>
              {
                closeValidator.Dispose();
              };

              // The target player's hand is passed as both card lists the wheel shows.
              cardWheel.Show(CardWheelType.DrawCardAndShuffle, targetPlayer_.Hand, targetPlayer_.Hand, null, false);
            }
          });
        }
      }
    }

    private ActivationResult InternalActivate(ref SActivationContext context, SCardAbility ability, int effectIndex, bool perform)
    {
      // With no game, or once the game is over, the result is GameOver rather than an error.
      if (context.sgame == null || context.sgame.IsGameOver)
      {
        return new ActivationResult( ActivationResultType.GameOver, null );
      }

      SPlayer actingPlayer = context.ActingPlayer;
      if (actingPlayer == null)
      {
        return new ActivationResult( ActivationResultType.Error, "simulate DrawCardAndShuffleEffect: invalid acting splayer" );
      }

      if (context.STarget.ActionTargetType != ActionTarget.Type.Player)
      {
        return new ActivationResult( ActivationResultType.Error, "simulate DrawCardAndShuffleEffect: invalid target type" );
      }

      var targetPlayer = context.STarget as SPlayer;
      if (targetPlayer == null)
      {
        return new ActivationResult( ActivationResultType.Error, "simulate DrawCardAndShuffleEffect: invalid target splayer" );
      }

      int count = ability.Values[ effectIndex ].EvaluateInteger( ref context );
      // A zero or negative count succeeds with no targets and pushes nothing.
      if (count <= 0)
      {
        return new ActivationResult(ActivationResultType.NoTargets | ActivationResultType.Success, null);
      }

      int cardSelectMinCount = count;
      int cardSelectMaxCount = count;

      // Only a count of 1 passes, so the pushed state has a minimum and maximum of 1; a count of
      // 2, for example, returns an error before any state is pushed.
      if (count != 1)
      {
        return new ActivationResult( ActivationResultType.Error, "simulate DrawCardAndShuffleEffect: multiple cards not supported" );
      }

      var ar = InitializeAndTryRevealStealthAndPresent(context.sgame, context.sactor, ability, context.STarget, null, perform);

      if (perform)
      {
        // The draw itself does not happen here; it happens later in ActivatePhaseState, which
        // reads the counts and effect index stored in this state.
        var phaseState = new DrawCardAndShufflePhaseState(context.sgame.GenerateIID(), actingPlayer, context.sactor.Iid, targetPlayer, ability.CardGuid, ability.Data.guid, effectIndex, cardSelectMinCount, cardSelectMaxCount);
        context.sgame.PushPhaseState(phaseState);
      }

      return ar;
    }

    private static void OnCardsSelected(CardWheel cardWheel, Player actingPlayer, Player targetPlayer, int targetCount, CardWheel.SelectionEventArgs args)
    {
      List<Card> selectedCards = new List<Card>();
      // When the wheel holds no more cards than may be picked, all of them are taken even without
      // Ok; for example, one card in hand with a count of 1 is always shuffled back. Otherwise the
      // selection counts only when the wheel closed with Ok.
      if (cardWheel.CardCount <= targetCount)
      {
        selectedCards.AddRange(cardWheel.Cards);
      }
      else if (args.SelectionControlFlags == CardWheelControlFlags.Ok)
      {
        selectedCards.AddRange(cardWheel.SelectedCards);
      }

      // The wheel is emptied before the action is performed.
      cardWheel.RemoveAll( CardState.None, true, true );

      if (selectedCards != null && selectedCards.Count > 0)
      {
        // When nothing is selected, no action is sent.
        var action = GameAction.BuildShuffleHandCardsIntoLibrary(actingPlayer, selectedCards); 

        GamePerformer.Instance.Perform( actingPlayer, action, true, true, 0u, 0u, false, 0, null);
      }
    }

    public static string ApplyShuffleHandCardsIntoLibraryAction(SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction)
    {
      if (presentation.IsActive)
      {
        presentation.DebugDesc = "ApplyShuffleHandCardsIntoLibraryAction";
      }

      // Returns null on success and an error string otherwise; every check below runs before any
      // card is moved, so a rejected action changes nothing.
      if (sgame.GamePhase != GamePhaseT.DrawCardAndShuffle)
      {
        return string.Format("ShuffleHandCardsIntoLibrary action not allowed in GamePhase {0}.", sgame.GamePhase);
      }

      var phaseState = sgame.CurrentPhaseState as DrawCardAndShufflePhaseState;
      if (phaseState == null)
      {
        return string.Format("Failed to cast {0} as {1}.", sgame.CurrentPhaseState, typeof(DrawCardAndShufflePhaseState));
      }

      var entity = sgame.GetEntity(phaseState.actorIid);
      if (entity == null)
      {
        return "invalid ShuffleHandCardsIntoLibrary action: invalid phaseStateActor";
      }

      var cardAbilities = entity.Abilities.GetAbilities(entity.CardData);
      if (cardAbilities == null)
      {
        return "invalid ShuffleHandCardsIntoLibrary action: failed to get abilities";
      }

      // The ability is found on the phase state's actor using the GUID stored in the phase state.
      int index = entity.Abilities.GetFirstAbilityWithGuid(entity.CardData, phaseState.abilityGuid);
      if (index < 0 || index >= cardAbilities.Length)
      {
        return "invalid ShuffleHandCardsIntoLibrary action: failed to find ability";
      }

      CardAbilityData.EffectData effectData = null;
      // The first effect in that ability with one of the three draw-and-shuffle types decides how
      // cards go back into the library.
      foreach (var curEffectData in cardAbilities[index].Data.effects)
      {
        if (curEffectData.effectType == Type.DrawCardAndShuffle || curEffectData.effectType == Type.DrawCardAndShuffleNotTop || curEffectData.effectType == Type.DrawCardAndShuffleLibrary)
        {
          effectData = curEffectData;
          break;
        }
      }

      if (effectData == null)
      {
        return "invalid ShuffleHandCardsIntoLibrary action: failed to find effect";
      }

      var actor = sgame.GetEntity(action.actor.iid);
      if (actor == null)
      {
        return "invalid ShuffleHandCardsIntoLibrary action: invalid actor";
      }

      var actingPlayer = GameSimulator.GetActingPlayerAndCheckTurn(sgame, action);
      if (actingPlayer == null)
      {
        return "invalid ShuffleHandCardsIntoLibrary action: invalid acting player";
      }

      if (action.targets == null || action.targets.Length < 1)
      {
        return "invalid ShuffleHandCardsIntoLibrary action: missing target";
      }

      // Between 1 and the phase's maximum number of cards may be returned.
      if (action.targets.Length > phaseState.maxCount)
      {
        return "invalid ShuffleHandCardsIntoLibrary action: too many targets";
      }

      var targetPlayer = sgame.GetPlayer(action.targets[0].PlayerIdx);
      if (targetPlayer == null)
      {
        return "invalid ShuffleHandCardsIntoLibrary action: null target player";
      }

      // The target player must be the one recorded in the phase state, matched by both index and
      // IID.
      if (targetPlayer.Index != phaseState.targetPlayerIndex || targetPlayer.Iid != phaseState.targetPlayerIID)
      {
        return "invalid ShuffleHandCardsIntoLibrary action: target player does not match phase state";
      }

      foreach (var target in action.targets)
      {
        if (target.PlayerIdx != targetPlayer.Index)
        {
          return "invalid ShuffleHandCardsIntoLibrary action: cards don't all have same owner";
        }

        // Every target must belong to that player and be found by that player's GetCardFromIid.
        if (targetPlayer.GetCardFromIid(sgame, target.iid) == null)
        {
          return "invalid ShuffleHandCardsIntoLibrary action: failed to find card in owners hand";
        }
      }

      int totalShuffleCount = action.targets.Length;
      float animateToLibraryInTotalTime = 0f;
      float animLength = 0f;
      float animBetweenDelay = 0f;
      if (presentation.IsActive)
      {
        phaseState.PresentPreEndPhaseState(presentation);

        animLength = GameDatabase.Instance.uiData.WheelToLibraryTime;
        animBetweenDelay = GameController.Instance.CardWheel.AnimateBetweenCardDelay;

        // The card animations start one after another, so the total is one gap per card plus one
        // animation length; for example, a gap of 0.1 s, 2 cards and a length of 0.5 s give 0.7 s.
        animateToLibraryInTotalTime = animBetweenDelay * totalShuffleCount + animLength;
        var targetPlayerControllingIid = targetPlayer.Iid;
        int targetPlayerIdx = targetPlayer.Index;
        int actingPlayerIdx = actingPlayer.Index;

        presentation.Block(targetPlayerControllingIid, PresentationChannel.Library, 0f, animateToLibraryInTotalTime);

        // The first sequenced step closes the wheel and lays out the remaining hand again, before
        // the per-card animations run.
        presentation.Sequence(targetPlayerControllingIid, PresentationChannel.All, 0f, () =>
        {
          Player player = GameController.GetPlayer(targetPlayerIdx);
          if (XDebug.Verify(player != null))
          {
            var cardWheel = GameController.Instance.CardWheel;
            if (cardWheel != null)
            {
              cardWheel.Cancel();
              cardWheel.RemoveAll(CardState.None, true, true);
            }

            player.Hand.AdjustCardPositions(false);
          }
        });
      }

      for (int idx = 0; idx < action.targets.Length; ++idx)
      {
        var target = action.targets[idx];

        var card = targetPlayer.GetCardFromIid(sgame, target.iid);
        if (XDebug.Verify(card != null))
        {
          targetPlayer.TryRemoveCardFromHand(card);

          // When more than one card is returned, each one loses its revealed state.
          if (action.targets.Length > 1)
          {
            card.revealed = 0;
          }

          // The NotTop variant inserts the card at a shuffled position other than the top; the
          // other variants use a plain shuffled insert.
          if (effectData.effectType == Type.DrawCardAndShuffleNotTop)
          {
            targetPlayer.library.AddCardShuffledNotTop(sgame.rng, card);
          }
          else
          {
            targetPlayer.library.AddCardShuffled(sgame.rng, card);
          }

          // The card entity is removed from the game once the card is in the library.
          sgame.RemoveEntity( card.Iid );
        }

        if (presentation.IsActive)
        {
          int targetPlayerIdx = targetPlayer.Index;
          int actingPlayerIdx = actingPlayer.Index;
          var targetCardIid = target.iid;

          // Ephemeral cards animate as banished and do not add to the library count.
          bool banish = card.IsEphemeral;
          bool addcount = !banish;

          PresentationNode pnode = null;
          // Each card's animation starts animBetweenDelay later than the one before it.
          pnode = presentation.Sequence(targetCardIid, PresentationChannel.All, animBetweenDelay * idx, animLength, false, () =>
          {
            Player player = GameController.GetPlayer(targetPlayerIdx);
            if (XDebug.Verify(player != null))
            {
              Card targetCard = GameController.Instance.TryGetObject<Card>(targetCardIid);
              if (targetCard != null)
              {
                player.Hand.Remove(targetCard);
                player.Library.AnimateAddCardShuffled( targetCard, animLength, addcount, banish, pnode );
              }
            }
          });
        }
        else if (sgame.IsPopulateOnReload)
        {
          GameController.TrackCard(card.owner, targetPlayer.Index, card.Iid, card.CardGuid, card.BurnState, card.Flags, card.revealedStealth, CardTracker.TrackedZone.Library);
        }
      }

      // The library variant also shuffles the whole library after the inserts.
      if (effectData.effectType == Type.DrawCardAndShuffleLibrary)
      {
        targetPlayer.library.Shuffle(sgame.rng);
      }

      // The known-card list is presented after the total move-animation time.
      Library.PresentKnownList(presentation, targetPlayer, animateToLibraryInTotalTime);

      // Popping the phase state ends the draw-and-shuffle phase.
      sgame.PopPhaseState();

      return null;
    }

    public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
    {
      return InternalActivate(ref context, ability, effectIndex, true);
    }

    public static string ActivatePhaseState(SGame sgame)
    {
      if (sgame.GamePhase != GamePhaseT.DrawCardAndShuffle)
      {
        return "Expected game phase to be DrawCardAndShuffle";
      }

      var phaseState = sgame.CurrentPhaseState as DrawCardAndShufflePhaseState;
      if (phaseState == null)
      {
        return "Null DrawCardAndShufflePhaseState";
      }

      // Pending is cleared before drawing, so a second call on the same state returns this error
      // instead of drawing again.
      if (!phaseState.Pending)
      {
        return "Expected DrawCardAndShufflePhaseState to be pending";
      }

      var actingPlayer = sgame.GetPlayer(phaseState.actingPlayerIndex);
      if (actingPlayer == null || actingPlayer.Iid != phaseState.actingPlayerIID)
      {
        return "Unable to get acting player";
      }

      var targetPlayer = sgame.GetPlayer(phaseState.targetPlayerIndex);
      if (targetPlayer == null || targetPlayer.Iid != phaseState.targetPlayerIID)
      {
        return "Unable to get target player";
      }

      // The minimum and maximum must be equal and not negative, and the minimum is the number of
      // cards drawn.
      if (phaseState.minCount != phaseState.maxCount || phaseState.minCount < 0)
      {
        return "Error in count";
      }

      var cardAbilityData = MTSingleton<CardAbilityDatabase>.Instance.GetCardAbilityData(phaseState.abilityGuid);
      if (cardAbilityData == null)
      {
        return "Invalid ability guid DrawCardAndShufflePhaseState";
      }

      if (!cardAbilityData.effects.IsValidIdx(phaseState.effectIndex))
      {
        return "Invalid effect index DrawCardAndShufflePhaseState";
      }

      var effectData = cardAbilityData.effects[ phaseState.effectIndex ];

      int count = phaseState.minCount;

      phaseState.Pending = false;

      // Draws the stored count from the target's library, passing the effect's secondary VFX and
      // the actor's IID.
      var list = targetPlayer.DrawCardsFromLibrary(sgame, count, effectData.secondaryEffectVfx2, phaseState.actorIid);

      // If the hand is empty after drawing there is nothing to pick, so the phase is cancelled
      // instead of presented.
      if (targetPlayer.hand.Count > 0)
      {
        if (sgame.IsPresentation)
        {
          using (var presentation = Presentation.Build(sgame, "DrawCardAndShuffleEffect.ActivatePhaseState"))
          {
            phaseState.Present(sgame, presentation, false);
          }
        }
      }
      else
      {
        phaseState.Cancel(sgame);
      }

      return null;
    }
  }
}
