/*
 * Removes cards from players' hands, sends each to its owner's graveyard or, if the card is
 * ephemeral, banishes it, and fires Discard triggers. Activate and CanTarget both run
 * InternalActivate, which branches on the method fixed at construction. Discard and Random remove
 * cards at once; DiscardeeChooses and DiscarderChooses instead push a DiscardEffectPhaseState so a
 * player picks the cards later. That pending state is opened by ActivatePhaseState and shown as a
 * card wheel by PresentDiscardChoices. The wheel's close sends a discard action, which
 * ApplyDiscardEffectAction checks, performs and then pops. UI work is queued on a Presentation as
 * blocks and delayed sequences, so the display catches up after the simulation has already
 * changed.
 */
using System.Collections.Generic;
using BrisaTec.Util;
using System;
using UnityEngine;
using BrisaTec;

namespace BrisaTec.Ccg
{
public class DiscardEffect : CardEffect
{
  /// <summary>
  /// Set once in the constructor and never reassigned; it picks the branch InternalActivate takes
  /// on every activation and check.
  /// </summary>
  private readonly DiscardEffectMethod Method;
  
  public DiscardEffect(DiscardEffectMethod discardMethod)
    : base()
  {
    this.Method = discardMethod;
  }

  public override TargetFlagSet ValidTargetFlags { get { return TargetFlagPreset.AnyRelation | TargetFlag.Card; } }

  //-------------------------------------------------------------------------------------------------------------------
  public override bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex,
                                 bool evaluateForTriggerScheduling
    )
  {
    // Runs the full activation logic with perform false, so only validation runs and no card
    // moves. The effect counts as targetable exactly when no Error comes back. A NoTargets or
    // GameOver result still counts as targetable here.
    return InternalActivate(ref context, ability, effectIndex, false).Error == null;
  }


  //-------------------------------------------------------------------------------------------------------------------
  private ActivationResult InternalActivate(ref SActivationContext context, SCardAbility ability, int effectIndex,
                                            bool perform
    )
  {
    // Shared by CanTarget (perform false) and Activate (perform true). The state-changing steps
    // sit behind perform, so the same checks produce the same errors in both modes.
    switch(Method)
    {
      //-----------------------------------------
      case DiscardEffectMethod.Discard:
      {
        {
          string error;
          // Every target is confirmed to be a card in its holder's hand before any card is
          // discarded. A bad target anywhere in the list therefore aborts before any state
          // changes.
          if ((error = verifyTargetsInHand(ref context)) != null)
          { return new ActivationResult(ActivationResultType.Error, error); }
        }
        // To tally up and present discards
        Dictionary<int, List<STuple<IID, bool>>> discardList = context.sgame.IsPresentation
          ? new Dictionary<int, List<STuple<IID, bool>>>()
          : null;

        // The type check is repeated per target because verifyTargetsInHand only checks
        // ActionTargetType, and the cast to SCard can still fail.
        foreach(ISEntity target in context.GetTargets())
        {
          SCard scard = target as SCard;
          if(scard == null)
          { return new ActivationResult(ActivationResultType.Error, "DiscardEffect: invalid target"); }
          // The player is the card's holder according to GetPlayerIdx. discardCard removes the
          // card from this player's hand but sends it to the graveyard of scard.owner.
          SPlayer splayer = context.sgame.GetPlayer(scard.GetPlayerIdx(context.sgame));
          if(splayer == null)
          { return new ActivationResult(ActivationResultType.Error, "DiscardEffect: invalid target player"); }
          if(perform)
          {
            bool banish;
            {
              string error;
              if ((error = discardCard(context.sgame, splayer, scard, out banish)) != null)
              { return new ActivationResult(ActivationResultType.Error, error); }
            }
            // Groups the discarded card under its holder's index. This is a no-op when discardList
            // is null, which happens outside presentation.
            addToDiscardList(discardList, splayer, scard, banish);
          }
        }
        // One presentation covers every player's discards once the loop has finished. An error
        // partway through returns early, so nothing is presented for cards that were already
        // discarded.
        if(perform && context.sgame.IsPresentation)
        { presentDiscards(context.sgame, discardList); }
        break;
      }
      //----------------------------------
      case DiscardEffectMethod.Random:
      {
        // Random needs the single STarget to be a player; this branch ignores the card target list
        // entirely.
        SPlayer splayer = context.STarget as SPlayer;
        if(splayer == null)
        { return new ActivationResult(ActivationResultType.Error, "simulate DiscardEffect: invalid target player"); }
        // This result is what the branch returns, even after discards are made. The only other way
        // this branch can fail is an error from discardCard.
        ActivationResult result = InitializeAndTryRevealStealthAndPresent(
          context.sgame, context.sactor, ability, context.STarget, null, perform
        );
        if(perform)
        {
          // The discard count is evaluated only when performing, so CanTarget never evaluates the
          // value expression for this method.
          int count = ability.Values[effectIndex].EvaluateInteger(ref context);
          // To tally up and present discards
          List<STuple<IID, bool>> discardList = context.sgame.IsPresentation
            ? new List<STuple<IID, bool>>()
            : null;

          // The loop stops once the hand is empty. For example, a count of 3 against a 2-card hand
          // gives two discards. Each pick is drawn against the current HandCount, which shrinks as
          // discardCard removes the chosen card.
          for(int i = 0; (splayer.HandCount > 0) && (i < count); ++i)
          {
            SCard scard = splayer.GetCardInHand(context.sgame.rng.GenerateInt(splayer.HandCount));
            bool banish;
            {
              string error;
              if((error = discardCard(context.sgame, splayer, scard, out banish)) != null)
              { return new ActivationResult(ActivationResultType.Error, error); }
            }
            if(discardList != null)
            { discardList.Add(new STuple<IID, bool>(scard.Iid, banish)); }
          }
          // Presents the list even when no card was discarded, such as when the hand started empty
          // or the count was zero or less.
          if(context.sgame.IsPresentation)
          { presentDiscards(context.sgame, splayer, discardList); }
        }
        return result;
      }
      //----------------------------------
      case DiscardEffectMethod.DiscardeeChooses:
      {
        // The context's acting player picks from each target player's hand. A separate phase state
        // is pushed for each target.
        if(context.TargetCount == 0)
        { return new ActivationResult(ActivationResultType.NoTargets, null); }
        ActivationResult result = new ActivationResult(ActivationResultType.Success, null);

        foreach(ISEntity target in context.GetTargets())
        {
          SPlayer discardeeSplayer = target as SPlayer;
          // A target that is not a player casts to null, and DiscardPhaseState turns that into an
          // error that ends the loop.
          ActivationResult phaseResult = DiscardPhaseState(
            ref context, ability, effectIndex, context.ActingPlayer, discardeeSplayer, perform
          );
          if(phaseResult.Error != null)
          { return phaseResult; }
          // Combines stealth reveal outcomes across all targets into the one result returned to
          // the caller.
          CardEffect.MergeStealthActivationResult(ref result, phaseResult.Type);
        }
        return result;
      }
      //-----------------------------------------
      case DiscardEffectMethod.DiscarderChooses:
      {
        if(context.TargetCount == 0)
        { return new ActivationResult(ActivationResultType.NoTargets, null); }
        ActivationResult result = new ActivationResult(ActivationResultType.Success, null);

        foreach(ISEntity target in context.GetTargets())
        {
          SPlayer discarderSplayer = target as SPlayer;
          // The target player is both chooser and discardee, so they pick from their own hand.
          ActivationResult phaseResult = DiscardPhaseState(
            ref context, ability, effectIndex, discarderSplayer, discarderSplayer, perform
          );
          if(phaseResult.Error != null)
          { return phaseResult; }
          CardEffect.MergeStealthActivationResult(ref result, phaseResult.Type);
        }
        return result;
      }
      //-----------------------------------------
      default:
      {
        // Any method value without a case lands here.
        XDebug.Verify(false, "Unhandled discard method: {0}", Method);
        return new ActivationResult(ActivationResultType.Error, "simulate DiscardEffect: not implemented");
      }
    }
    // Only the Discard case breaks out of the switch; every other case returns directly.
    return new ActivationResult(ActivationResultType.Success, null);
  }


  //-------------------------------------------------------------------------------------------------------------------
  private ActivationResult DiscardPhaseState(
    ref SActivationContext context, SCardAbility ability, int effectIndex, SPlayer actingPlayer,
    SPlayer discardeeSplayer, bool perform)
  {
    // Builds the pending choice for one discardee. The result starts as NoTargets and turns into
    // Success only when at least one card will be discarded. If the game is missing or over, it
    // returns GameOver before any count is evaluated.
    if(actingPlayer == null)
    { return new ActivationResult(ActivationResultType.Error, "simulate DiscardEffect: invalid acting splayer"); }
    if(discardeeSplayer == null)
    { return new ActivationResult(ActivationResultType.Error, "simulate DiscardeeEffect: invalid target splayer"); }
    if(context.sgame == null || context.sgame.IsGameOver)
    { return new ActivationResult(ActivationResultType.GameOver, null); }

    ActivationResult result = new ActivationResult(ActivationResultType.NoTargets, null);
    CardEffect.InitializeActivationResultStealth(ref result, context.sactor, ability);

    int count = ability.Values[effectIndex].EvaluateInteger(ref context);
    // Keeps the count between zero and the current hand size. A value of 5 against a 3-card hand
    // gives 3; a negative value gives 0, so nothing is pushed and the result stays NoTargets.
    count = XMath.Clamp(count, 0, discardeeSplayer.hand.Count);
    if(count > 0)
    {
      // Stealth is revealed only when a discard will actually happen.
      CardEffect.TryRevealStealthAndPresent(ref result, context.sgame, context.sactor, context.STarget, null, perform);
      if(perform)
      {
        // The acting player picks the cards from the discardee's hand.
        DiscardEffectPhaseState phaseState = new DiscardEffectPhaseState(
          context.sgame.GenerateIID(), actingPlayer, discardeeSplayer, ability.CardGuid, ability.Data.guid, count
        );
        // The phase state holds the clamped count, the two players and the ability guids. It stays
        // current until ApplyDiscardEffectAction pops it after a valid choice.
        context.sgame.PushPhaseState(phaseState);
      }
      result.NoTargets = false;
      result.Success = true;
    }
    return result;
  }


  //-------------------------------------------------------------------------------------------------------------------
  public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
  {
    // Activate is the performing counterpart of CanTarget and shares all of InternalActivate's
    // checks.
    return InternalActivate(ref context, ability, effectIndex, true);
  }


  //-------------------------------------------------------------------------------------------------------------------
  public static string ActivatePhaseState(SGame sgame)
  {
    // Opens a pushed discard phase state. It checks that the phase and state types match, that the
    // state is still pending, and that each stored player index resolves to a player whose IID
    // matches the stored one. It returns null on success and an error string otherwise.
    if(sgame.GamePhase != GamePhaseT.DiscardEffect)
    { return "Expected game phase to be DiscardEffect"; }

    DiscardEffectPhaseState phaseState = sgame.CurrentPhaseState as DiscardEffectPhaseState;
    if(phaseState == null)
    { return "Null DiscardEffectGamePhase"; }
    if(!phaseState.Pending)
    { return "Expected DiscardEffectGamePhase to be pending"; }
    SPlayer actingPlayer = sgame.GetPlayer(phaseState.actingPlayerIndex);
    if(actingPlayer == null || actingPlayer.Iid != phaseState.actingPlayerIID)
    { return "Unable to get acting player"; }
    SPlayer targetPlayer = sgame.GetPlayer(phaseState.targetPlayerIndex);
    if(targetPlayer == null || targetPlayer.Iid != phaseState.targetPlayerIID)
    { return "Unable to get target player"; }
    if(phaseState.count < 0)
    { return "Expected count >= 0"; }
    // Pending is cleared before the hand check, so a state cancelled for an empty hand is not
    // activated a second time.
    phaseState.Pending = false;

    if(targetPlayer.hand.Count <= 0)
    {
      phaseState.Cancel(sgame);
      return null;
    }

    if(sgame.IsPresentation)
    {
      // Presents the choice for the first time (isReload false) inside its own Presentation, which
      // is disposed at the end of the using block.
      using(Presentation presentation = Presentation.Build(sgame, "DiscardEffect.InternalActivate"))
      { phaseState.Present(sgame, presentation, false); }
    }
    return null;
  }


  //-------------------------------------------------------------------------------------------------------------------
  public class PresentationCardInfo
  {
    /// <summary>
    /// A snapshot of a card's identity and reveal flags taken when the choice is built. The delayed
    /// callback in PresentDiscardChoices reads Revealed and RevealedStealth from it to set the card
    /// UI's reveal state.
    /// </summary>
    public IID Iid;
    public GUID Guid;
    public BurnState BurnState;
    public int PlayerIndex;
    public uint Revealed;
    public uint RevealedStealth;
    public CardFlags Flags;

    public PresentationCardInfo(
      IID iid, int playerIndex, GUID guid, BurnState burnState, uint revealed, uint revealedStealth, CardFlags flags)
    {
      Iid = iid;
      PlayerIndex = playerIndex;
      Guid = guid;
      BurnState = burnState;
      Revealed = revealed;
      RevealedStealth = revealedStealth;
      Flags = flags;
    }
  }


  //-------------------------------------------------------------------------------------------------------------------
  public static void PresentDiscardChoices(
    SGame sgame, Presentation presentation, DiscardEffectPhaseState phaseState, bool isReload)
  {
    // Finds the ability by the phase state's guid and locates that ability's DiscardEffect
    // instance, so the wheel's close can reach that instance's onCardSelected. Any failed lookup
    // returns quietly with nothing shown.
    if(!XDebug.Verify(presentation != null && phaseState != null))
    { return; }
    if(sgame.IsGameOver)
    { return; }

    CardAbilityData abilityData = MTSingleton<CardAbilityDatabase>.Instance.GetCardAbilityData(phaseState.abilityGuid);
    if(!XDebug.Verify(abilityData != null))
    { return; }
    int effectIndex = -1;
    DiscardEffect effect = abilityData.FindEffectAndIndex<DiscardEffect>(out effectIndex);
    if(!XDebug.Verify(effectIndex >= 0 && effect != null))
    { return; }

    int actingPlayerIndex = phaseState.actingPlayerIndex;
    int targetPlayerIndex = phaseState.targetPlayerIndex;
    SPlayer actingPlayer = sgame.GetPlayer(actingPlayerIndex);
    SPlayer targetPlayer = sgame.GetPlayer(targetPlayerIndex);
    if(!XDebug.Verify(actingPlayer != null && targetPlayer != null))
    { return; }

    // The minimum and maximum are equal, so the chooser must pick an exact number. For example, a
    // count of 3 against a 2-card hand requires exactly 2 picks.
    int targetsMin = Math.Min(phaseState.count, targetPlayer.HandCount);
    int targetsMax = targetsMin;

    if(presentation.IsActive)
    {
      // So discarder has correct data
      PresentationCardInfo[] presentationCards = new PresentationCardInfo[targetPlayer.hand.Count];
      // Hide targets until deck zoom finished
      float delay = GameDatabase.Instance.uiData.DrawZoomStart;
      // Every card in the target's hand is revealed to the acting player's team and blocked until
      // the zoom delay ends. Its reveal flags are snapshotted after the reveal, so the callback
      // sees the revealed state.
      for(int iCard = 0; iCard < targetPlayer.hand.Count; ++iCard)
      {
        SCard scard = targetPlayer.hand[iCard];
        scard.RevealCardFaceAndStealthToTeam(sgame, phaseState.actingPlayerIndex);
        presentationCards[iCard] =
          new PresentationCardInfo(
            scard.Iid, scard.owner, scard.CardGuid, scard.BurnState, scard.revealed, scard.revealedStealth, scard.Flags);
        presentation.Block(scard.Iid, PresentationChannel.All, 0.0f, delay);
      }
      // After the delay, builds the wheel on the acting player's channel. It works from player
      // indices and snapshots rather than simulation objects held across the wait.
      presentation.Sequence(
        phaseState.actingPlayerIID, PresentationChannel.All, 0.0f, delay, () =>
        {
          Player actingPlayerUi = GameController.GetPlayer(actingPlayerIndex);
          if(!XDebug.Verify(actingPlayerUi != null))
          { return; }
          Player targetPlayerUi = GameController.GetPlayer(targetPlayerIndex);
          if(!XDebug.Verify(targetPlayerUi != null))
          { return; }

          // Get card UI's here, rather than in presentation, as cards could be banished before sequence gets here
          List<Card> targetsUi = new List<Card>();
          foreach(PresentationCardInfo cardInfo in presentationCards)
          {
            Card card = GameController.Instance.TryGetObject<Card>(cardInfo.Iid);
            if(XDebug.Verify(card != null))
            {
              card.SetReveal(
                cardInfo.Revealed, cardInfo.RevealedStealth,
                SPlayer.IsRevealedToOpposingTeam(sgame, cardInfo.Revealed, card.PlayerIdx)
              );
              // Inserting at index zero reverses the hand order in the wheel. A card UI that
              // cannot be found is left out, after the Verify fails.
              targetsUi.Insert(0, card);
            }
          }
          // Set turn timer accordingly
          if(!actingPlayerUi.IsCurrentTurn && GameController.Instance.IsTurnTimerActive())
          {
            actingPlayerUi.SetDecisionTimer(
              (float)ClientController.Instance.GameSettings.OutOfTurnDecisionTimeLimit.TotalSeconds);
          }
          // Show wheel if UI visible
          if(actingPlayerUi.IsUiVisible)
          {
            CardWheel cardWheel = GameController.Instance.CardWheel;
            cardWheel.Cancel();
            cardWheel.ClearValues();
            cardWheel.ControlFlags = CardWheelControlFlags.Ok;
            cardWheel.OverlayClickCancels = false;
            string wheelTitle = "PickDiscard";
            // The title defaults to "PickDiscard". When the phase state carries a valid ability
            // guid, the ability's WheelTitle replaces it, and a warning is logged if that title is
            // empty.
            if(phaseState.abilityGuid != GUID.Invalid)
            {
              if(!String.IsNullOrEmpty(abilityData.WheelTitle))
              { wheelTitle = abilityData.WheelTitle; }
              else
              {
                XDebug.LogWarning(
                  "{0}[{1}] is missing WheelTitle", abilityData.name, abilityData.guid);
              }
            }
            // The instructions show targetsMin and targetsMax. The targeting mode below follows
            // targetsMax alone: 0 means none, 1 means single, and more means toggle.
            cardWheel.SetInstructions(wheelTitle, phaseState.cardGuid, targetsMin, targetsMax);
            // Not this one's job to check if # targets is fine for discarder guy
            if(targetsMax == 0)
            { cardWheel.TargetingMode = TargetingMode.None; }
            else if(targetsMax == 1)
            { cardWheel.TargetingMode = TargetingMode.Single; }
            else
            { cardWheel.TargetingMode = TargetingMode.Toggle; }
            cardWheel.TargetsMax = targetsMax;
            cardWheel.ControllingPlayer = actingPlayerUi;

            // Selection validation and the close handlers are attached only in live games;
            // otherwise the wheel is shown without them.
            if(GameController.Instance.IsLive)
            {
              SelectionCountValidator targetsValidator =
                new SelectionCountValidator(cardWheel, targetsMin, targetsMax);
              // OK is enabled only while the number of selected cards is within the min and max.
              // The validator's change event refreshes the OK button's state.
              cardWheel.IsOkayValid = delegate () { return targetsValidator.IsValid; };
              targetsValidator.IsValidChanged += delegate (object sender, EventArgs args)
              { cardWheel.OnOkayValidatorChanged(); };
              // Returning null allows the card to be picked. Once the validator refuses more
              // additions, the localized max-selected message is returned instead.
              cardWheel.CanTarget = delegate (Card card)
              {
                if(targetsValidator.CanAdd) return null;
                else return Localization.Get("MaxCardsSelected");
              };
              // The two close handlers are added in order: the first sends the selection as an
              // action, and the second releases the validator.
              cardWheel.OnClose += delegate (object sender, CardWheel.SelectionEventArgs args)
              { effect.onCardSelected(cardWheel, actingPlayerUi, args); };
              cardWheel.OnClose += delegate (object sender, CardWheel.SelectionEventArgs args)
              { targetsValidator.Dispose(); };
            }
            cardWheel.Show(CardWheelType.Divination, targetPlayerUi.Hand, targetsUi, delegate (Card cc) { return false; }, true);
          }
        }
        );
    }
  }


  //-------------------------------------------------------------------------------------------------------------------
  private void onCardSelected(CardWheel cardWheel, Player player, CardWheel.SelectionEventArgs args)
  {
    // A hard close, which ApplyDiscardEffectAction also triggers, cancels the timer and clears the
    // wheel without sending anything.
    if(args.SelectionControlFlags.HasFlag(CardWheelControlFlags.HardClose))
    {
      player.CancelDecisionTimer();
      cardWheel.RemoveAll(CardState.None, true, true);
      return;
    }

    List<ActionTarget> targets = new List<ActionTarget>();
    foreach(Card card in cardWheel.SelectedCards)
    { targets.Add(card.BuildActionTarget()); }
    // The selection is converted into action targets before the wheel is cleared. An empty
    // selection still sends an action, which ApplyDiscardEffectAction rejects for missing targets.
    cardWheel.RemoveAll(CardState.None, true, true);
    GameAction action = GameAction.BuildDiscardEffect(player, targets.ToArray());
    GamePerformer.Instance.Perform(player, action);
  }


  //-------------------------------------------------------------------------------------------------------------------
  public static string ApplyDiscardEffectAction(
    SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction
    )
  {
    // Resolves the chooser's action. It checks the acting player and turn, that targets are
    // present, the phase, the phase state, the actor and the exact count, in that order, and
    // returns the first error as a string. Null means success.
    if(presentation.IsActive)
    { presentation.DebugDesc = "ApplyDiscardEffect"; }

    SPlayer actingPlayer = GameSimulator.GetActingPlayerAndCheckTurn(sgame, action);
    if(actingPlayer == null)
    { return "invalid DiscardEffect action: invalid acting player"; }
    // Get targets
    if(action.targets == null || action.targets.Length == 0)
    { return "invalid DiscardEffect action: missing card targets"; }
    // Check game phase
    if(sgame.GamePhase != GamePhaseT.DiscardEffect)
    { return "invalid DiscardEffect action: invalid GamePhase. Expected GamePhaseT.DiscardEffect"; }
    DiscardEffectPhaseState phaseState = sgame.CurrentPhaseState as DiscardEffectPhaseState;
    if(phaseState == null)
    { return "invalid DiscardEffect action: expected DiscardEffectGamePhase phase state"; }
    // This one should be from the target
    if(action.actor.iid != phaseState.actingPlayerIID)
    { return "invalid DivinationChoice action: actor doesn't match divination state"; }
    // For example, a phase state count of 2 with one chosen card returns "Expected discard 2, but
    // actually got 1".
    if(phaseState.count != action.TargetCount)
    {
      return
        string.Format(
          "invalid DiscardEffect action: Expected discard {0}, but actually got {1}",
          phaseState.count, action.TargetCount)
        ;
    }

  //-------------------------------------
  // Validate target cards, reveal, and get card iids
  // This should protect against whether # targets is less than allowed, e.g. 1 allowed, but [No Targets] chosen
  // Let the target player do the discarding based on what they chose prior, so this works more like behind the scenes
    List<SCard> targetsList = new List<SCard>();
    // Each card must exist, be owned by the phase state's target player, and currently sit in its
    // holder's hand. All cards are checked before any is discarded.
    foreach(ActionTarget target in action.targets)
    {
      SCard scard = sgame.GetEntity<SCard>(target.iid);
      if(scard == null)
      { return string.Format("invalid DiscardEffect action: failed to find scard with iid: {0}", target.iid); }
      if(scard.owner != phaseState.targetPlayerIndex)
      {
        return
          string.Format(
            "invalid DiscardEffect action: {0} is not owned by target player: {1}",
            scard, phaseState.targetPlayerIndex
            );
      }
      string handError = verifyTargetInHand(sgame, scard);
      if(handError != null)
      { return "invalid DiscardEffect action: " + handError; }
      targetsList.Add(scard);
    }

    //--------------------------------------
    // Perform
    //--------------------------------------
    float pauseBetweenCards = 0.0f;
    float cardAnimTime = 0.0f;

    // With three cards, a 0.2s pause and a 0.6s card animation, multiTargetTime is 2 × 0.2 + 0.6 =
    // 1.0, so each card is blocked for 1.1s. The card animation time is 0.1s plus the longer of
    // the graveyard-add and banish times.
    if(presentation.IsActive)
    {
      phaseState.PresentPreEndPhaseState(presentation);

      // Wait for card zoom in own channel 
      cardAnimTime =
        0.1f + XMath.Max(GameDatabase.Instance.uiData.GraveyardAddTimeSec, GameDatabase.Instance.uiData.CardBanishTime)
        ;
      pauseBetweenCards = GameController.Instance.CardWheel.AnimateBetweenCardDelay;
      float multiTargetTime = XMath.Max(0, targetsList.Count - 1) * pauseBetweenCards + cardAnimTime;

      foreach(SCard scard in targetsList)
      { presentation.Block(scard.Iid, PresentationChannel.All, 0.0f, multiTargetTime + 0.1f); }
      int actingPlayerIndex = actingPlayer.Index;
      // After one pause, closes the wheel, but only if this acting player is the one controlling
      // it and their UI is visible.
      presentation.Sequence(
        actingPlayer.Iid, PresentationChannel.All, 0.0f, pauseBetweenCards, () =>
        {
          if(GameController.GetPlayer(actingPlayerIndex).IsUiVisible)
          {
            CardWheel cardWheel = GameController.Instance.CardWheel;
            if(XDebug.Verify(cardWheel != null) && cardWheel.ControllingPlayer.Index == actingPlayerIndex)
            {
              cardWheel.RemoveAll(CardState.None, true, true);
              cardWheel.HardClose();
            }
          }
        }
        );
    }

    // The public DiscardCard builds a separate presentation for each card. An error returns before
    // PopPhaseState, leaving the phase state current and any earlier cards already discarded.
    foreach(SCard scard in targetsList)
    {
      string error = DiscardCard(sgame, actingPlayer, scard);
      if(error != null)
      { return "invalid Discard action: " + error; }
    }

    if(presentation.IsActive)
    {
      Player actingPlayerUi = GameController.GetPlayer(actingPlayer.Index);
      if(XDebug.Verify(actingPlayerUi != null))
      { actingPlayerUi.CancelDecisionTimer(); }
    }
    // The phase state is popped only after every chosen card has been discarded.
    sgame.PopPhaseState();
    return null;
  }


  //-------------------------------------------------------------------------------------------------------------------
  private static string verifyTargetsInHand(ref SActivationContext context)
  { return verifyTargetsInHand(context.sgame, context.GetTargets()); }
  
  /// <summary>
  /// Returns the first target's error, or null when all targets pass or the sequence is empty.
  /// </summary>
  private static string verifyTargetsInHand(SGame sgame, IEnumerable<ISEntity> targets)
  {
    foreach(ISEntity target in targets)
    {
      string error;
      if ((error = verifyTargetInHand(sgame, target)) != null)
      { return error; }
    }
    return null;
  }
  
  /// <summary>
  /// Looks for the card by reference in the hand of the player that GetPlayerIdx reports, so a card
  /// held by that player but found elsewhere fails as an invalid card.
  /// </summary>
  private static string verifyTargetInHand(SGame sgame, ISEntity target)
  {
    if(target.ActionTargetType != ActionTarget.Type.Card)
    { return "DiscardEffect: invalid target"; }
    SPlayer owner = sgame.GetPlayer(target.GetPlayerIdx(sgame));
    if(owner == null)
    { return "DiscardEffect: invalid target player"; }
    bool found = false;
    foreach(SCard scard in owner.hand)
    {
      if(scard == target)
      {
        found = true;
        break;
      }
    }
    if(!found)
    { return "DiscardEffect: invalid card"; }
    
    return null;
  }

  //-------------------------------------------------------------------------------------------------------------------
  // Discard and create card reveals and triggers
  private static string discardCard(SGame sgame, SPlayer splayer, SCard scard, out bool banish)
  {
    // Works in a fixed order: remove the card from the holder's hand, reveal it to all players,
    // fire Discard triggers with the holder as actor, then route it by its owner. Triggers
    // therefore run before the card reaches the graveyard or leaves the game. If the owner lookup
    // fails, the removal, reveal and triggers have already happened.
    if(splayer == null || scard == null)
    {
      banish = false;
      return "DiscardEffect: null player or card";
    }
    splayer.TryRemoveCardFromHand(scard);
    scard.RevealAll(sgame);
    // Trigger
    SAbilities.TriggerAbilities(new SActivationContext(sgame, splayer, Trigger.Discard, scard));
  
    SPlayer discardeeSplayer = sgame.GetPlayer(scard.owner);
    if(discardeeSplayer == null)
    {
      banish = false;
      return "simulate DiscardEffect: invalid card owner";
    }
    
    // If ephemeral, banish
    if(scard.IsEphemeral)
    {
      // An ephemeral card does not reach any graveyard: its zone becomes Banished and its entity
      // is removed from the game. The caller receives banish true so the presentation can match.
      banish = true;
      scard.Zone = TargetZone.Banished;
      sgame.RemoveEntity(scard.Iid);
    }
    else
    {
      banish = false;
      discardeeSplayer.SendCardToGraveyard(sgame, scard);
    }
    
    return null;
  }
  
  //-------------------------------------------------------------------------------------------------------------------
  private static void presentDiscards(SGame sgame, SPlayer splayer, List<STuple<IID, bool>> discardList)
  {
    // Animates one player's discards on the graveyard channel. Each card is blocked for 0.1s plus
    // the longer of the graveyard-add and banish times, which matches cardAnimTime in
    // ApplyDiscardEffectAction.
    if(sgame.IsPresentation)
    {
      using(Presentation presentation = Presentation.Build(sgame, "DiscardEffect"))
      {
        float delay = 0.1f
          + XMath.Max(GameDatabase.Instance.uiData.GraveyardAddTimeSec, GameDatabase.Instance.uiData.CardBanishTime)
          ;
        foreach(STuple<IID, bool> discard in discardList)
        { presentation.Block(discard.Item1, PresentationChannel.All, 0.0f, delay); }
        int playerIndex = splayer.Index;
        presentation.Sequence(
          splayer.Iid, PresentationChannel.Graveyard, 0.0f, delay, () =>
          {
            Player player = GameController.GetPlayer(playerIndex);
            if(XDebug.Verify(player != null))
            {
              // Every discarded card is shown as revealed to all players, with the same flags used
              // for face and stealth, because discardCard called RevealAll.
              uint revealedToTeam = sgame.AllPlayersRevealedFlags;
              // Discard
              foreach(STuple<IID, bool> discard in discardList)
              {
                IID iidCard = discard.Item1;
                bool banish = discard.Item2;
                Card card = GameController.Instance.GetObject<Card>(iidCard);
                if(XDebug.Verify(card != null))
                {
                  // Each card UI is first removed from its owner's hand, then banished or added to
                  // the graveyard, following the flag recorded during simulation. Only the acting
                  // player's display is refreshed afterwards.
                  card.Owner.Hand.Remove(card);
                  card.SetReveal(revealedToTeam, revealedToTeam, false);
                  if(banish)
                  { card.BanishFromGame(); }
                  else
                  { card.Owner.AddCardToGraveyard(card); }
                }
              }
              player.RefreshDisplay();
            }
          }
          );
      }
    }
  }


  //-------------------------------------------------------------------------------------------------------------------
  private static void presentDiscards(SGame sgame, Dictionary<int, List<STuple<IID, bool>>> discardList)
  {
    // The multi-player variant blocks each player's graveyard channel and each card for the
    // graveyard-add time only, then uses one sequence for all players. Unlike the single-player
    // variant, it does not update the cards' reveal state.
    if(sgame.IsPresentation)
    {
      using(Presentation presentation = Presentation.Build(sgame, "DiscardEffect"))
      {
        float delay = GameDatabase.Instance.uiData.GraveyardAddTimeSec;
        foreach(KeyValuePair<int, List<STuple<IID, bool>>> splayerDiscards in discardList)
        {
          SPlayer splayer = sgame.GetPlayer(splayerDiscards.Key);
          presentation.Block(splayer.Iid, PresentationChannel.Graveyard, 0.0f, delay);
          foreach(STuple<IID, bool> discard in splayerDiscards.Value)
          { presentation.Block(discard.Item1, PresentationChannel.All, 0.0f, delay); }
        }
        presentation.Sequence(
          IID.Invalid, 0.0f, delay, () =>
          {
            foreach(KeyValuePair<int, List<STuple<IID, bool>>> splayerDiscards in discardList)
            {
              Player player = GameController.GetPlayer(splayerDiscards.Key);
              if(XDebug.Verify(player != null))
              {
                foreach(STuple<IID, bool> discard in splayerDiscards.Value)
                {
                  IID iidCard = discard.Item1;
                  bool banish = discard.Item2;
                  Card card = GameController.Instance.GetObject<Card>(iidCard);
                  card.Owner.Hand.Remove(card);
                  if(banish)
                  { card.BanishFromGame(); }
                  else
                  { card.Owner.AddCardToGraveyard(card); }
                }
                player.RefreshDisplay();
              }
            }
          }
          );
      }
    }
    else if(sgame.IsPopulateOnReload)
    {
      // When repopulating on reload, no animation is built. Each card that still exists is
      // registered with the card tracker, in the Banished zone if ephemeral and otherwise with no
      // zone change.
      foreach(KeyValuePair<int, List<STuple<IID, bool>>> splayerDiscards in discardList)
      {
        SPlayer splayer = sgame.GetPlayer(splayerDiscards.Key);
        if(splayer != null)
        {
          foreach(STuple<IID, bool> discard in splayerDiscards.Value)
          {
            IID iidCard = discard.Item1;
            SCard scard = sgame.GetEntity<SCard>(iidCard);
            if(scard != null)
            {
              GameController.TrackCard(
                scard.owner, splayer.Index, iidCard, scard.cardguid, scard.BurnState, scard.Flags,
                sgame.AllPlayersRevealedFlags, scard.IsEphemeral
                  ? CardTracker.TrackedZone.Banished
                  : CardTracker.TrackedZone.NoChange
              );
            }
          }
        }
      }
    }
  }


  //-------------------------------------------------------------------------------------------------------------------
  private static void addToDiscardList(
    Dictionary<int, List<STuple<IID, bool>>> discardList, SPlayer splayer, SCard scard, bool banish
  )
  {
    // Does nothing when the list is null. Otherwise it creates a player's list on that player's
    // first discard and appends the card IID with its banish flag, keeping simulation order.
    if(discardList != null)
    {
      if(!discardList.ContainsKey(splayer.Index))
      { discardList[splayer.Index] = new List<STuple<IID, bool>>(); }
      discardList[splayer.Index].Add(STuple.Create(scard.Iid, banish));
    }
  }


  //-------------------------------------------------------------------------------------------------------------------
  public static string DiscardCard(SGame sgame, SPlayer splayer, SCard scard)
  {
    // Discards a single card and, in presentation, animates it straight away as a one-card list.
    bool banish;
    string error = DiscardEffect.discardCard(sgame, splayer, scard, out banish);
    if(error != null)
    { return error; }
    if(sgame.IsPresentation)
    {
      DiscardEffect.presentDiscards(
        sgame, splayer, new List<STuple<IID, bool>>() { new STuple<IID, bool>(scard.Iid, banish) }
      );
    }
    return null;
  }


  //-------------------------------------------------------------------------------------------------------------------
  public static string DiscardCard(SGame sgame, SPlayer splayer, IEnumerable<SCard> scards)
  {
    // Batches the animation for several cards into a single presentation. It stops at the first
    // error, and cards discarded before that point are not presented. An empty sequence returns
    // null with no presentation.
    List<STuple<IID, bool>> discardList = sgame.IsPresentation ? new List<STuple<IID, bool>>() : null;
    foreach(SCard scard in scards)
    {
      bool banish;
      string error = DiscardEffect.discardCard(sgame, splayer, scard, out banish);
      if(error != null)
      { return error; }
      if(discardList != null)
      { discardList.Add(new STuple<IID, bool>(scard.iid, banish)); }
    }
    if(sgame.IsPresentation && XDebug.Verify(discardList != null) && discardList.Count > 0)
    { DiscardEffect.presentDiscards(sgame, splayer, discardList); }
    return null;
  }
}
}
