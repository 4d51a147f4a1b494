/*
 * Handles four player actions on the simulated game state: activating a creature's ability,
 * summoning a creature from hand, enchanting a lane, and starting an attack. It also holds the
 * helpers that kill a creature and destroy a lane enchantment. Each handler checks its inputs
 * first and returns an error string, or null on success. It then pays costs, changes the SGame,
 * SPlayer and STeam state, and triggers abilities in a fixed order. When a presentation is active,
 * it queues UI callbacks that read only values copied out beforehand, so the visuals show the
 * state at the moment they were queued. Summon and lane enchant each have in-turn and out-of-turn
 * entry points that share one common path. That path then calls SummonCreature or EnchantLane to
 * create the entity without firing cast triggers.
 */
using BrisaTec;
using System.Collections.Generic;
using System;
using UnityEngine;
using System.Linq;

namespace BrisaTec.Ccg
{
  public partial class GameSimulator
  {
    /////////////////////////////////////////////////////////////////////////////
    //
    // ACTIVATE ABILITY
    //
    /////////////////////////////////////////////////////////////////////////////

    static string ApplyActivateCreatureAbilityAction(SGame sgame, SPlayer activatingPlayer, SCreature screature, GameAction action, Presentation presentation, bool isLocalUIAction)
    {
      // Validate creature
      if (screature == null)
      {
        // The creature and ability-index checks return before anything in the game state has
        // changed.
        return "invalid ActivateAbility action: invalid creature";
      }

      // action.value0 indexes the list returned here and is compared against its length. For
      // example, with three abilities, indexes 0 to 2 pass this check.
      var sabilities = screature.Abilities.GetAbilities(screature.CardData);
      if (action.value0 >= sabilities.Length)
      {
        return "invalid ActivateAbility action: invalid ability index";
      }
      var sabilityData = sabilities[action.value0];
      var abilityData = sabilityData.Data;
      var abilityIdx = action.value0;
      // The ability entry and its index are both passed, so the check can depend on the ability's
      // position as well as its data.
      if (!screature.CanActivateAbility(sgame, activatingPlayer, sabilities[action.value0], action.value0))
      {
        return "invalid ActivateAbility action: creature cannot activate ability";
      }

      // Validate target
      var targets = GetEntitiesFromActionTargets(sgame, action.targets);
      // Every entry in action.targets must resolve to an entity. A result shorter than the request
      // means at least one target did not resolve, and the action is rejected.
      if (targets == null || targets.Length != action.targets.Length)
      {
        return "invalid ActivateAbility action: unable to resolve target";
      }

      // Revealing happens before the wind-up is queued, so any reveal presentation plays ahead of
      // the activation animation.
      screature.TryRevealStealthAndPresent(sgame, presentation);

      if (presentation.IsActive)
      {
        presentation.DebugDesc = "ApplyActivateAbilityAction";
        var creatureIid = screature.Iid;
        // The wind-up lasts the attack wind-up time plus half a second. For example, a 0.4 s
        // wind-up gives 0.9 s, and the current time then advances by that amount so later
        // presentation starts after it.
        var animLength = Util.GlobalSingleton<GameDatabase>.Instance.uiData.CombatAnimationBase.AttackWindUpTime + 0.5f;
        presentation.Block(activatingPlayer.Iid, PresentationChannel.ManaBar, 0.0f, 0.1f);
        presentation.Sequence(creatureIid, PresentationChannel.Position, 0.0f, animLength, delegate
        {
          // Only the IID is captured, so the callback looks up the scene object when it runs and
          // does nothing if the creature is gone by then.
          var creature = Util.SceneSingleton<GameController>.Instance.GetObject<Creature>(creatureIid);
          if (creature != null)
          {
            creature.BeginActivateAbility(abilityData, targets, isLocalUIAction);
          }
        });
        presentation.IncrementCurrentTime(animLength);
      }

      // Activating user pays cost first
      ACTargets acTargets;
      int targetLane;
      // The first target's lane becomes the target lane. With no targets, the null entity is used
      // and the lane is -1.
      if (targets != null && targets.Length > 0)
      {
        acTargets = new ACTargets(targets);
        targetLane = targets[0].Lane;
      }
      else
      {
        acTargets = new ACTargets(NullSEntity.Instance);
        targetLane = -1;
      }
      // The same target set and the same lane pair are passed for both of the paired argument
      // positions.
      SActivationContext context = new SActivationContext(sgame, screature, Trigger.Activate, acTargets, acTargets, screature.Lane, targetLane, screature.Lane, targetLane, null);
      // This copy happens before payment because PayAbilityCost receives the context by ref and
      // can read these values.
      CopyActionValueStoreToContext(action, ref context);
      // The player's cost is paid before the creature's own cost, and both results are passed
      // through XDebug.Verify.
      BrisaTec.XDebug.Verify(activatingPlayer.PayAbilityCost(sgame, screature, sabilityData, ref context));
      BrisaTec.XDebug.Verify(screature.PayAbilityCost(sgame, activatingPlayer, sabilityData));

      // If creature was killed from paying ability cost, kill it now; the ability still resolves.
      if (screature.CurHealth <= 0)
      {
        // banish is passed as false, so the death triggers and the death finalize path apply.
        KillCreature(sgame, screature, false);
      }

      // triggerSuccess decides below whether the ability is consumed. An error returned here comes
      // after both costs have already been paid.
      string errorStr = screature.scard.abilities.TriggerAbility(screature.CardData, context, abilityIdx, out bool triggerSuccess);
      if (errorStr != null)
      {
        return "invalid ActivateAbility action: " + errorStr;
      }

      // Only a creature that survived and is still in play gets the unwind animation. For example,
      // a creature killed by its own cost skips this block.
      if (presentation.IsActive && screature.IsAlive && screature.IsInPlay(sgame))
      {
        var creatureIid = screature.Iid;
        var animLength = Util.GlobalSingleton<GameDatabase>.Instance.uiData.CombatAnimationBase.AttackUnwindTime;
        // The flags and a clone of the abilities are taken now, so the callback restores the
        // creature's visuals to the state right after the trigger.
        var creaturePresentationFlags = screature.flags;
        var sabilitiesClone = screature.Abilities.Clone();
        presentation.Block(screature.scard.Iid, PresentationChannel.Property, 0.0f, 0.0f);
        presentation.Sequence(creatureIid, PresentationChannel.Position, 0.0f, animLength, delegate
        {
          var creature = Util.SceneSingleton<GameController>.Instance.GetObject<Creature>(creatureIid);
          if (creature != null)
          {
            creature.EndActivateAbility(animLength);
            creature.Flags = creaturePresentationFlags;
            creature.OverwriteAbilities(sabilitiesClone);
            TutorialController.OnAbility(creature);
          }
        });
      }

      if (triggerSuccess)
      {
        // A successful trigger removes the ability from its recorded source. The abilities clone
        // for the unwind callback was taken before this removal.
        screature.RemoveAbility(ref context, abilityData, sabilityData.Source);
      }

      // This runs only after a successful activation, for the activating player.
      cancelSoftEndTurn(sgame, activatingPlayer, presentation);

      return null;
    }

    /////////////////////////////////////////////////////////////////////////////
    //
    // SUMMON
    //
    /////////////////////////////////////////////////////////////////////////////

    static string ApplySummonAction(SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction)
    {
      // The in-turn entry point requires the acting player to hold the turn. ApplySummonOutOfTurn
      // takes the player directly and skips that check.
      var splayer = GetActingPlayerAndCheckTurn(sgame, action);
      if (splayer == null)
      {
        return "invalid Summon action: invalid acting player";
      }

      return ApplySummonActionCommon(sgame, splayer, action, presentation, isLocalUIAction);
    }

    public static string ApplySummonOutOfTurn(SGame sgame, SPlayer splayer, GameAction action, Presentation presentation, bool isLocalUIAction)
    {
      if (splayer == null)
      {
        return "invalid SummonOutOfTurn action: invalid acting player";
      }

      return ApplySummonActionCommon(sgame, splayer, action, presentation, isLocalUIAction);
    }

    static string ApplySummonActionCommon(SGame sgame, SPlayer splayer, GameAction action, Presentation presentation, bool isLocalUIAction)
    {
      // Both entry points already reject a null player, but the common path repeats the check so
      // it holds on its own.
      if (splayer == null)
      {
        return "invalid Summon action: invalid acting player";
      }

      // Validate team
      STeam steam = sgame.GetTeam(splayer.TeamIndex);
      if (steam == null)
      {
        return "invalid Summon action: invalid team";
      }

      // Validate card
      var scard = GetTargetCard(splayer, action.actor, true);
      if (scard == null)
      {
        return "invalid Summon action: invalid card";
      }

      // The hand index is read here because the PreEnterPlay context below needs it, and the card
      // leaves the hand before that context is built.
      int indexInHand = splayer.GetIndexInHand(scard);
      if (indexInHand < 0)
      {
        XDebug.Log("Error: invalid Summon action: card [{0}] is not in hand. GameId={1}", scard.Name, sgame.GameId);
        return "invalid Summon action: card is not in hand";
      }

      // The card must be both affordable and of creature type. A lane enchantment is rejected here
      // even when its cost can be paid.
      if (!splayer.CanPayCastingCost(scard) || scard.CardData.type != CardType.Creature)
      {
        return "invalid Summon action: cannot cast card";
      }

      // Validate target
      var targetLaneIdx = GetTargetLaneIdx(splayer, action.Target);
      // A target that does not map to a lane gives null. A lane the team cannot control for this
      // player is also rejected.
      if (targetLaneIdx == null || !steam.CanControl(sgame, splayer.Index, targetLaneIdx.Value))
      {
        return "invalid Summon action: invalid target lane";
      }

      // Validate that the card can be summoned in the specific lane
      if (!splayer.CanSummonInLane(scard, targetLaneIdx.Value))
      {
        return "invalid Summon action: failed CanSummonInLane() check";
      }

      // remove the card from the hand to avoid conflict with target validation
      splayer.TryRemoveCardFromHand(scard);

      // 'PreEnterPlay' triggers run before the card is summoned, and are for abilities that
      // need to modify the summoned creature right away, e.g. reveal ability, or channel enhancement.
      string strError = SAbilities.TriggerAbilities(new SActivationContext(sgame, scard, Trigger.PreEnterPlay, scard, indexInHand, targetLaneIdx.Value));
      if (strError != null)
      {
        return "invalid PreEnterPlay TriggerAbilities action: " + strError;
      }

      // This is called after the PreEnterPlay triggers and before the casting cost is paid.
      scard.InitializeAbilityRevealForCreatureSummon(sgame);

      // pay the casting cost and trigger 'OnCast' abilities
      SActivationContext context = new SActivationContext(sgame, scard, Trigger.PlayCard, splayer);
      // The cost is paid into the same PlayCard context, by ref, before the PlayCard abilities are
      // triggered with it.
      splayer.PayCastingCost(sgame, scard, ref context);
      strError = SAbilities.TriggerAbilities(context);
      if (strError != null)
      {
        return "invalid TriggerAbilities action: " + strError;
      }
      // The PlayCard scenario event fires after the PlayCard triggers but before the trigger queue
      // is processed.
      ScenarioScript.FireEvent(GameScriptContext.PlayCard(sgame, splayer, scard, presentation));

      // Before summoning, process other 'OnCast' triggers and add to the trigger queue
      strError = ProcessTriggerQueue(sgame);
      if (strError != null)
      {
        // Queue errors are returned as they are, without a summon prefix.
        return strError;
      }

      // create a new IID for the creature about to be summoned.
      var creatureIid = sgame.GenerateIID();

      // Present the card being cast from the hand.
      if (presentation.IsActive)
      {
        presentation.DebugDesc = "ApplySummonAction";
        var playerIndex = splayer.Index;
        var cardIid = scard.Iid;
        var creatureData = scard.CardData;
        var laneId = targetLaneIdx.Value;
        var laneLine = scard.GetLaneLine();
        var revealed = scard.revealed;
        var revealedStealth = scard.revealedStealth;
        var abilities = scard.Abilities.Clone();
        // The reveal icon shows only for a stealth card that is already revealed to the opposing
        // team.
        var showRevealIcon = scard.HasStealth && SPlayer.IsRevealedToOpposingTeam(sgame, revealedStealth, playerIndex);
        var uiData = Util.GlobalSingleton<GameDatabase>.Instance.uiData;
        var displayTargetTime = uiData.CreatureSummonToDisplayTargetTime;
        var displayPauseTime = uiData.CreatureSummonDisplayPauseTime;
        // The total emit time is the display, pause, travel and delay times added together. For
        // example, 0.3 + 0.5 + 0.4 + 0.1 gives 1.3 s.
        float emitTime = displayTargetTime + displayPauseTime + uiData.CreatureSummonToBattleMat + uiData.CreatureSummonDelay;
        // A local UI action uses the shorter local timings and does not block the acting player's
        // FocusCard channel.
        if (isLocalUIAction)
        {
          displayTargetTime = uiData.CreatureSummonLocalToDisplayTargetTime;
          displayPauseTime = uiData.CreatureSummonLocalDisplayPauseTime;
          emitTime = displayTargetTime + displayPauseTime + uiData.CreatureSummonToBattleMat + uiData.CreatureSummonDelay;
        }
        else
        {
          presentation.Block(splayer.Iid, PresentationChannel.FocusCard, displayTargetTime, displayPauseTime);
        }

        // The new creature is blocked on every channel until the card reaches the mat, so its own
        // summon presentation cannot start earlier.
        presentation.Block(creatureIid, PresentationChannel.All, 0.0f, emitTime);

        presentation.Sequence(scard.Iid, PresentationChannel.Position, 0.0f, delegate
        {
          var player = GameController.GetPlayer(playerIndex);
          var card = Util.SceneSingleton<GameController>.Instance.GetObject<Card>(cardIid);

          if (XDebug.Verify(player != null && card != null))
          {
            card.PrepareToCastOrBurn();
            player.Hand.Remove(card);
            card.SetData(creatureData);
            card.OverwriteAbilities(abilities);
            card.SetReveal(revealed, revealedStealth, showRevealIcon);
            card.Summon(player.GetLaneByIndex(laneId), laneLine, isLocalUIAction);
          }
        });
        // This sets an absolute time rather than adding to the current time, so what follows is
        // placed at the emit time.
        presentation.SetCurrentTime(emitTime);
      }
      else
      {
        if (sgame.IsPopulateOnReload)
        {
          // Without a presentation, a game being repopulated on reload records the card as in play
          // directly.
          GameController.TrackCard(scard.owner, splayer.Index, scard.Iid, scard.CardGuid, scard.BurnState, scard.Flags, scard.revealedStealth, CardTracker.TrackedZone.InPlay);
        }
      }
      strError = SummonCreature(sgame, creatureIid, scard, splayer, targetLaneIdx.Value, presentation);
      if (strError != null)
      {
        return strError;
      }

      cancelSoftEndTurn(sgame, splayer, presentation);

      return null;
    }

    // Cast from hand, without triggering on cast abilities.
    public static string SummonCreature(SGame sgame, IID creatureIid, SCard scard, SPlayer splayer, int laneIdx, Presentation presentation)
    {
      // SummonCreature is public and called with a card directly, so it rechecks the card type and
      // the team itself.
      if (scard.CardData.type != CardType.Creature)
      {
        return "invalid creature scard";
      }

      // Validate team
      STeam steam = sgame.GetTeam(splayer.TeamIndex);
      if (steam == null)
      {
        return "invalid Summon action: invalid team";
      }

      // Validate lane index. Not the card data id
      splayer.GetLaneIndexes(out int frontLane, out int rearLane);
      // Both lane bounds are inclusive. For example, front 0 and rear 2 accept lanes 0, 1 and 2.
      if (laneIdx < frontLane || laneIdx > rearLane)
      {
        return "invalid lane index";
      }

      // Create game object
      SCreature screature = new SCreature(sgame, creatureIid, scard, steam.TeamIndex);
      screature.IsEnteringPlay = true; // Prevent immediate attacks
      // This counter grows for each creature created through this method, including creatures
      // summoned without a cast.
      splayer.CreaturesCreatedThisTurnCount++;
      steam.AddCreatureToLane(screature, laneIdx);

      if (presentation.IsActive)
      {
        presentation.MergeChildren();
        var playerIndex = splayer.Index;
        var cardIid = scard.Iid;
        var laneLine = screature.GetLaneLine();
        // Only the flags inside PresentMask reach the UI. The stats are copied now because
        // triggers below can change them.
        var creaturePresentationFlags = screature.flags & SCreature.CreatureFlags.PresentMask;
        var seflagsPresentation = screature.GetPresentationFlags(sgame);
        var creatureStandardActions = screature.StandardActions;
        var creatureMoveActions = screature.MoveActions;
        var creatureAttack = screature.Attack;
        var creatureHealth = screature.CurHealth;
        var creatureMaxHealth = screature.MaxHealth;
        TutorialController.OnSummonBegin();

        var animDelay = Util.GlobalSingleton<GameDatabase>.Instance.uiData.CreatureSummonRelease;
        // The visual creature is created after the release delay on every channel, and its awaken
        // effect plays only if its card data resolves.
        presentation.Sequence(creatureIid, PresentationChannel.All, 0.0f, animDelay, delegate
        {
          var player = GameController.GetPlayer(playerIndex);
          var lane = player.GetLaneByIndex(laneIdx);
          var card = Util.SceneSingleton<GameController>.Instance.GetObject<Card>(cardIid);

          if (XDebug.Verify(player != null && card != null && lane != null))
          {
            // Create visual card
            var creature = player.Summon(creatureIid, card, lane, laneLine, creatureStandardActions, creatureMoveActions, creaturePresentationFlags, seflagsPresentation, creatureAttack, creatureHealth, creatureMaxHealth);

            if (XDebug.Verify(creature != null) && XDebug.Verify(creature.CardDataOrStealthCardData != null))
            {
              FxUtil.Play(creature.CardDataOrStealthCardData.AwakenFx, creature);
            }
            TutorialController.OnSummonEnd(player, creature);
          }
        });
      }

      // Summon and EnterPlay fire together in one pass, with the new creature as both source and
      // subject.
      string strError = SAbilities.TriggerAbilities(new SActivationContext(sgame, screature, new TriggerSet(Trigger.Summon, Trigger.EnterPlay), screature));
      if (strError != null)
      {
        return "invalid TriggerAbilities action: " + strError;
      }

      // After 'OnEnterPlay' abilities have been added to the trigger queue, schedule an
      // action to finalize all ready cards after reaching step of the queue.
      sgame.Schedule(TriggerQueueNode.Type.FinalizeEnterPlay, new SActivationContext(sgame, screature, TriggerSet.None, NullSEntity.Instance));

      if (presentation.IsActive)
      {
        // Presentation produced by the triggered abilities is merged into the current one.
        presentation.MergeChildren();
      }

      // The Summon scenario event fires after the triggers. A creature cast from hand therefore
      // raises PlayCard first, then Summon.
      ScenarioScript.FireEvent(GameScriptContext.Summon(sgame, scard, screature, presentation));
      return null;
    }

    /////////////////////////////////////////////////////////////////////////////
    //
    // ENCHANT LANE
    //
    /////////////////////////////////////////////////////////////////////////////

    static string ApplyEnchantLaneAction(SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction)
    {
      // This is the in-turn entry point for lane enchantments and mirrors the summon pair: the
      // out-of-turn variant skips the turn check.
      var splayer = GetActingPlayerAndCheckTurn(sgame, action);
      if (splayer == null)
      {
        return "invalid enchant lane action: invalid acting player";
      }

      return ApplyEnchantLaneActionCommon(sgame, splayer, action, presentation, isLocalUIAction);
    }

    public static string ApplyEnchantLaneOutOfTurn(SGame sgame, SPlayer splayer, GameAction action, Presentation presentation, bool isLocalUIAction)
    {
      if (splayer == null)
      {
        return "invalid enchant lane action: invalid acting player";
      }

      return ApplyEnchantLaneActionCommon(sgame, splayer, action, presentation, isLocalUIAction);
    }

    static string ApplyEnchantLaneActionCommon(SGame sgame, SPlayer splayer, GameAction action, Presentation presentation, bool isLocalUIAction)
    {
      if (splayer == null)
      {
        return "invalid enchant lane action: invalid acting player";
      }

      string strError;

      // Validate team
      STeam steam = sgame.GetTeam(splayer.TeamIndex);
      if (steam == null)
      {
        return "invalid enchant lane action: invalid team";
      }

      // Validate card
      SCard scard = GetTargetCard(splayer, action.actor, true);
      if (scard == null)
      {
        return "invalid enchant lane action: invalid card";
      }

      if (splayer.GetIndexInHand(scard) < 0)
      {
        XDebug.Log("Error: invalid EnchantLane action: card [{0}] is not in hand. GameId={1}", scard.Name, sgame.GameId);
        return "invalid EnchantLane action: card is not in hand";
      }

      // Only cards of the lane enchantment type pass this check.
      if (!splayer.CanPayCastingCost(scard) || scard.CardData.type != CardType.LaneEnchantment)
      {
        return "invalid enchant lane action: cannot cast card";
      }

      // Validate target
      int? targetLaneIdx = GetTargetLaneIdx(splayer, action.Target);
      // A lane index is required, and the team must be able to control that lane for this player.
      if (targetLaneIdx == null || !steam.CanControl(sgame, splayer.Index, (int)targetLaneIdx))
      {
        return "invalid enchant lane action: invalid target lane";
      }

      // Validate that the card can be enchanted in the specific lane
      if (!splayer.CanEnchantLane(scard, targetLaneIdx.Value))
      {
        return "invalid enchant lane action: failed CanEnchantLane() check";
      }

      // remove the card from the hand to avoid conflict with target validation
      splayer.TryRemoveCardFromHand(scard);

      // reveal to both players
      scard.RevealAll(sgame);

      // pay the casting cost
      SActivationContext context = new SActivationContext(sgame, scard, Trigger.PlayCard, splayer);
      // The cost is paid now, but unlike summon the PlayCard abilities fire only after the cast
      // presentation has been queued.
      splayer.PayCastingCost(sgame, scard, ref context);
      // This IID is for the new enchantment entity, separate from the card's own IID.
      var scardIid = sgame.GenerateIID();

      // Present the card being cast from the hand.
      if (presentation.IsActive)
      {
        presentation.MergeChildren();
        presentation.DebugDesc = "ApplyEnchantLaneAction";
        var playerIndex = splayer.Index;
        var cardIid = scard.Iid;
        var enchantmentData = scard.CardData;
        var laneIdx = targetLaneIdx.Value;
        var revealed = scard.revealed;
        var revealedStealth = scard.revealedStealth;
        // The timings are fixed: a remote cast animates for 1.5 s and blocks the acting player's
        // FocusCard channel from 0.6 s for 1.3 s. A local cast takes 1.0 s.
        float animLength = 1.5f;
        if (isLocalUIAction)
        {
          animLength = 1.0f;
        }
        else
        {
          presentation.Block(splayer.Iid, PresentationChannel.FocusCard, 0.6f, 1.0f + 0.3f);
        }

        // The created enchantment overlaps the card as it is being cast, so block it from any other presentation until after the card has finished being cast.
        presentation.Block(scardIid, PresentationChannel.All, 0.0f, animLength);

        presentation.Sequence(cardIid, PresentationChannel.Position, 0.0f, animLength, delegate
        {
          var player = GameController.GetPlayer(playerIndex);
          var card = Util.SceneSingleton<GameController>.Instance.GetObject<Card>(cardIid);

          if (XDebug.Verify(player != null && card != null))
          {
            card.PrepareToCastOrBurn();
            player.Hand.Remove(card);
            card.SetReveal(revealed, revealedStealth, false);
            card.SetData(enchantmentData);
            card.Enchant(player.GetLaneByIndex(laneIdx), animLength, isLocalUIAction);
          }
        });
        presentation.SetCurrentTime(animLength);
      }
      else
      {
        if (sgame.IsPopulateOnReload)
        {
          GameController.TrackCard(scard.owner, splayer.Index, scard.Iid, scard.CardGuid, scard.BurnState, scard.Flags, scard.revealedStealth, CardTracker.TrackedZone.InPlay);
        }
      }

      strError = SAbilities.TriggerAbilities(context);
      if (strError != null)
      {
        // Failing here cancels the presentation queued above. The cost has already been paid and
        // the card has left the hand.
        presentation.Cancel();
        return "invalid enchant lane action - TriggerAbilities(CastSpell): " + strError;
      }

      // The enchantment is created and its enter triggers fire only after the PlayCard triggers
      // have succeeded.
      strError = EnchantLane(sgame, scardIid, scard, splayer, targetLaneIdx.Value);
      if (strError != null)
      {
        presentation.Cancel();
        return "invalid enchant lane action - TriggerAbilities(EnterPlay): " + strError;
      }

      cancelSoftEndTurn(sgame, splayer, presentation);
      // For lane enchantments, the PlayCard scenario event fires last, after the enchantment is in
      // place.
      ScenarioScript.FireEvent(GameScriptContext.PlayCard(sgame, splayer, scard, presentation));

      return null;
    }

    // Cast from hand, without triggering on cast abilities.
    public static string EnchantLane(SGame sgame, IID enchantmentIid, SCard scard, SPlayer splayer, int laneIdx)
    {
      // Validate lane index. Not the card data id
      splayer.GetLaneIndexes(out int frontLane, out int rearLane);
      if (laneIdx < frontLane || laneIdx > rearLane)
      {
        return "invalid lane index";
      }

      // Validate team
      STeam steam = sgame.GetTeam(splayer.TeamIndex);
      if (steam == null)
      {
        return "invalid enchant action: invalid team";
      }

      steam.GetCreatureFromLane(laneIdx);
      // An enchantment already in the lane is destroyed, not banished, with its LeavePlay and
      // Death triggers, before the new one is added.
      SLaneEnchantment existingSLaneEnchantment = steam.GetEnchantmentFromLane(laneIdx);
      if (existingSLaneEnchantment != null)
      {
        SimulateDestroyEnchantment(sgame, existingSLaneEnchantment);
      }

      // Create game object
      SLaneEnchantment slaneEnchantment = new SLaneEnchantment(sgame, enchantmentIid, scard, steam.TeamIndex);
      // The new enchantment goes into the lane only after the old one has been removed.
      steam.AddEnchantmentToLane(slaneEnchantment, laneIdx);

      if (sgame.IsPresentation)
      {
        // This method builds its own presentation scope, which is disposed when the block ends.
        using (Presentation presentation = new Presentation("GameSimulator.EnchantLane"))
        {
          SAbilities existingSLaneEnchantmentAbilities = default;
          IID existingSEnchantmentIid = IID.Invalid;
          bool existingSLaneEnchantmentEphemeral = false;
          if (existingSLaneEnchantment != null)
          {
            existingSEnchantmentIid = existingSLaneEnchantment.Iid;
            // These values are captured after the old enchantment has been destroyed in the
            // simulation, so the clone holds its abilities as of then.
            existingSLaneEnchantmentAbilities = existingSLaneEnchantment.Abilities.Clone();
            existingSLaneEnchantmentEphemeral = existingSLaneEnchantment.IsEphemeral;
          }

          var playerIndex = splayer.Index;
          var cardIid = scard.Iid;
          var animLength = Util.GlobalSingleton<GameDatabase>.Instance.uiData.LaneEnchFadePeriod;
          // The card's position is held briefly so it is not moved while the enchantment appears.
          presentation.Block(cardIid, PresentationChannel.Position, 0.0f, 0.1f);

          presentation.Sequence(enchantmentIid, 0.0f, animLength, delegate
          {
            // Push the fading enchantment behind the incoming enchantment, or it will be drawn on top of the new enchantment.
            if (existingSEnchantmentIid.IsValid)
            {
              var existingLaneEnchantment = Util.SceneSingleton<GameController>.Instance.GetObject<LaneEnchantment>(existingSEnchantmentIid);
              if (existingLaneEnchantment != null)
              {
                --existingLaneEnchantment.art.sortingOrder;
              }
            }

            var player = GameController.GetPlayer(playerIndex);
            var card = Util.SceneSingleton<GameController>.Instance.GetObject<Card>(cardIid);
            var lane = player.GetLaneByIndex(laneIdx);

            if (XDebug.Verify(player != null && card != null && lane != null))
            {
              player.Enchant(enchantmentIid, card, lane);
            }
          });

          // After the new enchantment, and some delay, fade the existing enchantment
          if (existingSEnchantmentIid.IsValid)
          {
            // The old enchantment starts fading once the new one has appeared, and lasts twice the
            // fade period plus 0.1 s. For example, a 0.5 s period starts the fade at 0.5 s and
            // runs it for 1.1 s.
            presentation.Sequence(existingSEnchantmentIid, animLength, animLength * 2.0f + 0.1f, delegate
            {
              var existingLaneEnchantment = Util.SceneSingleton<GameController>.Instance.GetObject<LaneEnchantment>(existingSEnchantmentIid);
              if (existingLaneEnchantment != null)
              {
                existingLaneEnchantment.OverwriteAbilities(existingSLaneEnchantmentAbilities);

                // Card is removed from game after being removed from lane
                if (existingSLaneEnchantmentEphemeral)
                {
                  if (existingLaneEnchantment.Card != null)
                  {
                    var card = existingLaneEnchantment.Card as Card;
                    if (card != null)
                    {
                      GameController.TrackCard(card.OwnerIndex, card.OwnerIndex,
                        card.Iid, card.CardGuid, card.BurnState, card.CardFlags,
                        Util.SceneSingleton<GameController>.Instance.SGame.AllPlayersRevealedFlags,
                        CardTracker.TrackedZone.Banished);
                    }
                  }
                  existingLaneEnchantment.RemoveFromGame();
                }
                else
                {
                  existingLaneEnchantment.SendToGraveyard();
                }
              }
            });
          }
        }
      }

      // Trigger any 'Clobber' abilities first since their 'OnEnchantEnter' reference the old enchantment after it has been removed.
      string strError = null;
      if (existingSLaneEnchantment != null)
      {
        // The new enchantment is the source and the replaced one is the subject.
        strError = SAbilities.TriggerAbilities(new SActivationContext(sgame, slaneEnchantment, new TriggerSet(Trigger.Clobber), existingSLaneEnchantment));
        if (strError != null)
        {
          return "invalid TriggerAbilities action: " + strError;
        }
      }

      // As with creatures, Summon and EnterPlay fire together with the new enchantment as both
      // source and subject.
      strError = SAbilities.TriggerAbilities(new SActivationContext(sgame, slaneEnchantment, new TriggerSet(Trigger.Summon, Trigger.EnterPlay), slaneEnchantment));
      if (strError != null)
      {
        return "invalid TriggerAbilities action: " + strError;
      }

      return null;
    }


    /////////////////////////////////////////////////////////////////////////////
    //
    // ATTACK
    //
    /////////////////////////////////////////////////////////////////////////////

    static string ApplyAttackAction(SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction)
    {
      // The debug description is set before validation, so it is also set on rejected attacks.
      presentation.DebugDesc = "ApplyAttackAction";

      // Validate acting player
      var splayer = GetActingPlayerAndCheckTurn(sgame, action);
      if (splayer == null)
      {
        return "invalid Attack action: invalid acting player";
      }

      // Validate attacker
      var sattacker = GetTargetCreature(splayer, action.actor);
      if (sattacker == null)
      {
        return "invalid Attack action: invalid attacker";
      }

      // The attacker must belong to the acting player and be able to attack now.
      if (!sattacker.CanAttack(sgame))
      {
        return "invalid Attack action: attacker cannot attack";
      }

      // Validate possible attack targets
      if (action.Target.type == ActionTarget.Type.Creature)
      {
        return ResolveAttack(sgame, splayer, sattacker, action.Target, presentation, isLocalUIAction);
      }
      else if (action.Target.type == ActionTarget.Type.Player)
      {
        return ResolveAttackPlayer(sgame, splayer, sattacker, action.Target, presentation);
      }
      else
      {
        return "invalid Attack action: invalid target type";
      }
    }

    /////////////////////////////////////////////////////////////////////////////
    //
    // OTHER SUPPORTING ACTIONS
    //
    /////////////////////////////////////////////////////////////////////////////

    static string killCreature(SGame sgame, SCreature screature, bool banish, out bool success)
    {
      success = false;
      // An already destroyed or cardless creature, or one not in a valid lane, is skipped. success
      // stays false and no error is returned.
      if (screature.Destroyed || !screature.HasCard)
      {
        return null;
      }

      var steam = screature.Team;
      if (!steam.lanes.IsValidIdx(screature.lane))
      {
        return null;
      }

      success = true;

      // BanishOnKilled turns any kill into a banish. A creature on an ephemeral card is removed
      // from play even when not banished.
      banish |= screature.HasEffectFlag(CardEffectFlag.BanishOnKilled);

      bool ephemeral = banish || screature.SCard.IsEphemeral;

      using (var presentation = Presentation.Build(sgame, "GameSimulator.killCreature"))
      {
        // The player index is read before the creature leaves its lane, and it is used at the end
        // for the opponent's-turn flag.
        var playerIdx = screature.GetPlayerIdx(sgame);

        // Health is zeroed before the triggers, so LeavePlay and Death abilities see a creature
        // with no health.
        screature.TemporaryHealth = 0;
        screature.BaseHealth = 0;

        var deathTriggers = new TriggerSet(Trigger.LeavePlay);
        // LeavePlay always fires. Death is added only for a kill that is not a banish.
        if (!banish)
        {
          deathTriggers |= Trigger.Death;
        }

        // Triggers resolve while the creature is still in its lane. On an error the method returns
        // before removing it.
        string strError = SAbilities.TriggerAbilities(new SActivationContext(sgame, screature, deathTriggers, screature));
        if (strError != null)
        {
          return "invalid OnDeath action: " + strError;
        }

        // The lane is read before removal so the lane's IID can still be found for the
        // presentation block.
        var lane = screature.Lane;
        steam.RemoveCreatureFromLane(screature);

        if (sgame.IsPresentation)
        {
          XDebug.Log(string.Format("killCreature:{0}", screature));
          var creatureIid = screature.Iid;
          var laneIid = steam.GetLaneEntity(lane).Iid;
          presentation.Block(laneIid, PresentationChannel.Property);
          presentation.Block(screature.SCard.Iid, PresentationChannel.Position);
          // Zero-length step: the visual creature enters its dying state, leaves its controller's
          // lane, and plays its death effect.
          presentation.Sequence(creatureIid, PresentationChannel.Position | PresentationChannel.Property, 0.0f, 0.0f, delegate
          {
            var creature = Util.SceneSingleton<GameController>.Instance.TryGetObject<Creature>(creatureIid);
            if (creature != null)
            {
              creature.SetState(Creature.State.Dying);
              creature.Controller.RemoveCreatureFromLane(creature);
              if (creature.CardData != null)
              {
                FxUtil.Play(creature.CardData.DeathFx, creature);
              }
            }
          });
        }

        // The creature is only marked here. The queued finalize node, which depends on whether it
        // is banished, completes its removal later.
        if (ephemeral)
        {
          screature.IsMarkedForBanish = true;
          sgame.Schedule(TriggerQueueNode.Type.FinalizeDeathRemoveFromPlay, new SActivationContext(sgame, screature, TriggerSet.None, NullSEntity.Instance));
        }
        else
        {
          screature.IsMarkedForDeath = true;
          sgame.Schedule(TriggerQueueNode.Type.FinalizeDeath, new SActivationContext(sgame, screature, TriggerSet.None, NullSEntity.Instance));
        }

        ScenarioScript.FireEvent(GameScriptContext.Death(sgame, screature, presentation));

        if (!banish)
        {
          // Mark the player as having had a creature killed, but only if it was not 'removed from play',
          // and if it was not the player's turn.
          SPlayer splayer = sgame.GetPlayer(playerIdx);
          // Only a kill that is not a banish counts. For example, an ephemeral creature killed
          // without a banish still sets this flag if it dies outside its player's turn.
          if (!splayer.IsCurrentTurn)
          {
            splayer.HasCreaturedKilledDuringOpponentsTurn = true;
          }
        }
      }
      return null;
    }

    static string SimulateDestroyEnchantment(SGame sgame, SLaneEnchantment slaneEnchantment, bool banish = false)
    {
      // The controlling player is found by indexing the players array with the enchantment's
      // player index.
      var splayer = sgame.players[slaneEnchantment.GetPlayerIdx(sgame)];
      if (splayer == null)
      {
        return "destroyEnchantment null controller";
      }

      var steam = sgame.GetTeam(splayer.TeamIndex);
      if (!steam.lanes.IsValidIdx(slaneEnchantment.lane))
      {
        return "destroyEnchantment lane invalid.";
      }

      var deathTriggers = new TriggerSet(Trigger.LeavePlay);
      if (!banish)
      {
        deathTriggers |= Trigger.Death;
      }
      // The triggers fire while the enchantment is still in its lane. On an error nothing is
      // removed.
      string strError = SAbilities.TriggerAbilities(new SActivationContext(sgame, slaneEnchantment, deathTriggers, slaneEnchantment));
      if (strError != null)
      {
        return "invalid OnDeath action: " + strError;
      }

      steam.RemoveEnchantmentFromLane(slaneEnchantment);

      // A banished or ephemeral enchantment's card moves to the banished zone and its entity is
      // removed. Otherwise the card goes to its owner's graveyard.
      var ephemeral = banish || slaneEnchantment.IsEphemeral;
      var scard = slaneEnchantment.SCard;
      if (ephemeral)
      {
        scard.Zone = TargetZone.Banished;
        sgame.RemoveEntity(scard.Iid);
      }
      else
      {
        sgame.GetPlayer(slaneEnchantment.OwnerIndex).SendCardToGraveyard(sgame, scard);
      }

      // The enchantment entity itself is removed in both cases, separately from its card.
      sgame.RemoveEntity(slaneEnchantment.Iid);

      if (sgame.IsPopulateOnReload && scard != null)
      {
        // On a reload, the card is recorded in the zone chosen above, with reveal flags covering
        // all players.
        GameController.TrackCard(scard.owner, scard.owner, scard.iid, scard.cardguid, scard.BurnState, scard.Flags, sgame.AllPlayersRevealedFlags,
                                 ephemeral ? CardTracker.TrackedZone.Banished : CardTracker.TrackedZone.Graveyard);
      }

      return null;
    }
  }
}
