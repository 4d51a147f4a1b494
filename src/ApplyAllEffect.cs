/*
 * Applies a card ability's secondary effect to every matching entity in the game: players, their
 * modifiers and relics, cards in hand, graveyard and library, and the creatures, lane enchantments
 * and lanes on each team's board. Activate calls ActivateHelper, which walks all players and then
 * all teams. It first filters by the actor's relation to each player, using the effect's own
 * target flags, and then by the secondary flags and tags for each entity. Each match gets its own
 * subcontext and goes through TryActivateSecondaryEffect, which checks the optional secondary
 * condition before running the effect. The first error string stops the whole walk, and the shared
 * ValueStore is copied back after each target so later targets see earlier writes.
 */
using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
  /// <summary>
  /// The class declares no fields, so all work happens in static helpers that pass the activation
  /// context by reference and return an error string, or null when every step ran.
  /// </summary>
  public class ApplyAllEffect : CardEffect
  {
    /// <summary>
    /// Flags accepted for this effect's own targeting. The per-entity filtering in ActivateHelper
    /// uses the effect's secondary flags instead.
    /// </summary>
    public override TargetFlagSet ValidTargetFlags { get { return TargetFlagPreset.AnyBeing | TargetFlag.Library | TargetFlag.Graveyard; } }

    /// <summary>
    /// Applies the effect to one player and that player's assets without any relation filter. With
    /// ExcludeSelf and the actor being this player, the Player branch returns at once and skips
    /// every later zone. Lanes are walked with checkRelation false over the range taken from the
    /// player and lane. Each step returns the first error string it gets.
    /// </summary>
    public static string ActivateApplyAllPlayerAssets(ref SActivationContext context, SPlayer targetPlayer, int lane, SCardAbility ability, int effectIndex, bool secondaryEffect, HashSet<string> triggerTags, TargetFlagSet targetFlags, ref ActivationResult activationResult)
    {
        // With ExcludeSelf set, exclude holds the actor's id; otherwise it is IID.Invalid. The
        // zone helpers compare entity ids against it.
        IID exclude = targetFlags.HasFlags(TargetFlag.ExcludeSelf) ? context.sactor.Iid : IID.Invalid;
        
        if (targetFlags.HasFlags(TargetFlag.Player))
        {
          if (exclude == targetPlayer.Iid)
            return null;

          string errors = activateApplyAllPlayer(ref context, targetPlayer, ability, effectIndex, secondaryEffect, ref activationResult);
          if (errors != null)
            return errors;
        }

        if (targetFlags.HasAnyFlags(TargetFlag.Creature, TargetFlag.LaneEnchantment, TargetFlag.Lane))
        {
          int laneStart, laneEnd;
          // The range comes from the effect's secondary max range, and laneEnd is exclusive in the
          // lane loop.
          SCardAbility.GetRange(targetPlayer, lane, ability.Data.effects[effectIndex].SecondaryTargetMaxRange, out laneStart, out laneEnd);
          string errors = activateApplyAllLanesInRange(ref context, targetPlayer.Team, lane, laneStart, laneEnd, false, ability, effectIndex, secondaryEffect, triggerTags, targetFlags, ref activationResult);
          if (errors != null)
            return errors;
        }

        // Hand, graveyard and library are filtered inside their helpers with the effect's
        // secondaryTargetFlags, not with targetFlags.
        if (targetFlags.HasAnyFlags(TargetFlagPreset.CardsInHand))
        {
          string errors = activateApplyAllCardsInHand(ref context, targetPlayer, exclude, ability, effectIndex, secondaryEffect, ref activationResult);
          if (errors != null)
            return errors;
        }

        if (targetFlags.HasAnyFlags(TargetFlagPreset.CardsInGraveyard))
        {
          string errors = activateApplyAllCardsInGraveyard(ref context, targetPlayer, exclude, ability, effectIndex, secondaryEffect, ref activationResult);
          if (errors != null)
            return errors;
        }

        if (targetFlags.HasAnyFlags(TargetFlagPreset.CardsInLibrary))
        {
          string errors = activateApplyAllCardsInLibrary(ref context, targetPlayer, exclude, ability, effectIndex, secondaryEffect, ref activationResult);
          if (errors != null)
            return errors;
        }

        return null;
    }

    /// <summary>
    /// Per-player walk used by ActivateHelper, in this order: the player entity, modifiers and
    /// brands, hand, graveyard, library, path, then power. With ExcludeSelf and the actor being
    /// this player, the Player, Path and Power checks each return null at once. This also skips
    /// every step after the one that returned.
    /// </summary>
    private static string activateApplyAllPlayer(ref SActivationContext context, SPlayer player, SCardAbility ability, int effectIndex, bool secondaryEffect, HashSet<string> triggerTags, TargetFlagSet targetFlags, ref ActivationResult activationResult)
    {
        IID exclude = targetFlags.HasFlags(TargetFlag.ExcludeSelf) ? context.sactor.Iid : IID.Invalid;

        if (targetFlags.HasFlags(TargetFlag.Player))
        {
          if (exclude == player.Iid)
            return null;

          string errors = activateApplyAllPlayer(ref context, player, ability, effectIndex, secondaryEffect, ref activationResult);
          if (errors != null)
            return errors;
        }

        // Either flag lets modifiers through here. The helper then requires PlayerModifier for
        // artifacts and Brand for brands.
        if (targetFlags.HasAnyFlags(TargetFlag.PlayerModifier, TargetFlag.Brand))
        {
          string errors = activateApplyAllPlayerModifier(ref context, player, exclude, targetFlags, ability, effectIndex, secondaryEffect, ref activationResult);
          if (errors != null)
            return errors;
        }

        if (targetFlags.HasAnyFlags(TargetFlagPreset.CardsInHand))
        {
          string errors = activateApplyAllCardsInHand(ref context, player, exclude, ability, effectIndex, secondaryEffect, ref activationResult);
          if (errors != null)
            return errors;
        }

        if (targetFlags.HasAnyFlags(TargetFlagPreset.CardsInGraveyard))
        {
          string errors = activateApplyAllCardsInGraveyard(ref context, player, exclude, ability, effectIndex, secondaryEffect, ref activationResult);
          if (errors != null)
            return errors;
        }

        if (targetFlags.HasAnyFlags(TargetFlagPreset.CardsInLibrary))
        {
          string errors = activateApplyAllCardsInLibrary(ref context, player, exclude, ability, effectIndex, secondaryEffect, ref activationResult);
          if (errors != null)
            return errors;
        }

        if (targetFlags.HasFlags(TargetFlag.Path))
        {
          if (exclude == player.Iid)
            return null;

          // A player without a path relic is skipped and produces no error. The same holds for
          // power below.
          SRelic path = player.Path;
          if (path != null)
          {
            string errors = activateApplyAllPathOrPower(ref context, path, ability, effectIndex, secondaryEffect, ref activationResult);
            if (errors != null)
              return errors;
          }
        }

        if (targetFlags.HasFlags(TargetFlag.Power))
        {
          if (exclude == player.Iid)
            return null;

          SRelic power = player.Power;
          if (power != null)
          {
            string errors = activateApplyAllPathOrPower(ref context, power, ability, effectIndex, secondaryEffect, ref activationResult);
            if (errors != null)
              return errors;
          }
        }

        return null;
    }

    /// <summary>
    /// Applies the effect to one team's board around lane. In a four-player game a team spans two
    /// players, so the team is entered if either player's relation to the actor is targetable, and
    /// each lane is then rechecked on its own. Otherwise the primary player's relation is written
    /// to context.relation, where each subcontext copies it, and the lanes are walked without a
    /// recheck.
    /// </summary>
    private static string activateApplyAllLanes(ref SActivationContext context, STeam team, int lane, SCardAbility ability, int effectIndex, bool secondaryEffect, TargetFlagSet targetFlags, HashSet<string> triggerTags, TargetFlagSet secondaryTargetFlags, ref ActivationResult activationResult)
    {
      if (context.sgame.IsFourPlayer)
      {
        int laneStart, laneEnd;
        SCardAbility.GetRange(team, lane, ability.Data.effects[effectIndex].SecondaryTargetMaxRange, out laneStart, out laneEnd);

        // Check relevant relational lanes first
        Relation relation0 = context.sgame.GetRelation(team.PrimaryPlayerIndex, context.sactor);
        Relation relation1 = context.sgame.GetRelation(team.PrimaryPlayerIndex + 1, context.sactor);
        if (targetFlags.CanTargetRelation(relation0) || targetFlags.CanTargetRelation(relation1))
        {
          string errors = activateApplyAllLanesInRange(ref context, team, lane, laneStart, laneEnd, true, ability, effectIndex, secondaryEffect, triggerTags, secondaryTargetFlags, ref activationResult);
          if (errors != null)
            return errors;
        }
      }
      else
      {
        context.relation = context.sgame.GetRelation(team.PrimaryPlayerIndex, context.sactor);
        if (targetFlags.CanTargetRelation(context.relation))
        {
          int laneStart, laneEnd;
          SCardAbility.GetRange(team, lane, ability.Data.effects[effectIndex].SecondaryTargetMaxRange, out laneStart, out laneEnd);
          return activateApplyAllLanesInRange(ref context, team, lane, laneStart, laneEnd, false, ability, effectIndex, secondaryEffect, triggerTags, secondaryTargetFlags, ref activationResult);
        }
      }

      return null;
    }

    /// <summary>
    /// Walks lanes from laneStart up to, but not including, laneEnd. For each lane it visits the
    /// creature, the lane enchantment and the lane entity, in that order, as the flags allow. Lanes
    /// nearer to lane than SecondaryTargetMinRange are skipped: with a min range of 2 and lane 5,
    /// lanes 4, 5 and 6 are skipped and lanes 3 and 7 are kept. Each subcontext gets the actor's
    /// lane as srcLane and the visited lane as dstLane.
    /// </summary>
    private static string activateApplyAllLanesInRange(ref SActivationContext context, STeam team, int lane, int laneStart, int laneEnd, bool checkRelation, SCardAbility ability, int effectIndex, bool secondaryEffect, HashSet<string> triggerTags, TargetFlagSet targetFlags, ref ActivationResult activationResult)
    {
      bool excludeSelf = targetFlags.HasFlags(TargetFlag.ExcludeSelf);
      bool creature = targetFlags.HasFlags(TargetFlag.Creature);
      bool enchantment = targetFlags.HasFlags(TargetFlag.LaneEnchantment);
      bool lane_ = targetFlags.HasFlags(TargetFlag.Lane);
      HashSet<string> targetTags = ability.Data.effects[effectIndex].secondaryEffectTargetTags;

      for (int l = laneStart; l < laneEnd; ++l)
      {
        if (ability.Data.effects[effectIndex].SecondaryTargetMinRange > 0 && XMath.Abs(l - lane) < ability.Data.effects[effectIndex].SecondaryTargetMinRange)
          continue;

        if (creature)
        {
          SCreature target = team.GetCreatureFromLane(l);
          // A creature is skipped in three cases: ExcludeSelf is set and it is the actor, or the
          // actor is a lane enchantment in this lane and the creature belongs to the acting
          // player; the per-lane relation check fails; or it lacks the target tags. relationCheck
          // runs only when checkRelation is true, and it sets context.relation before the
          // subcontext copies it.
          if (target != null && !(
              (excludeSelf && (target == context.sactor || (context.sactor.ActionTargetType == ActionTarget.Type.LaneEnchantment && l == context.sactor.Lane && target.GetPlayerIdx(context.sgame) == context.sgame.ActingPlayer))) ||
              (checkRelation && !relationCheck(ref context, ability, effectIndex, targetFlags, team, l)) ||
              !target.HasTags(targetTags))
              )
          {

          SActivationContext subcontext = new SActivationContext(
            context.sgame, context.sactor, context.triggers, target, context.originalTargets, context.relation,
            context.sactor.Lane, l, context.originalSrcLane, context.originalLane, context.ValueStore);
          subcontext.Ability = context.Ability;

          string errors = TryActivateSecondaryEffect(ref subcontext, ref context, ability, effectIndex, secondaryEffect, ref activationResult);
          if (errors != null)
            return errors;
          }
        }

        if (enchantment)
        {
          SLaneEnchantment target = team.GetEnchantmentFromLane(l);
          if (target != null)
          {
            if (!(excludeSelf && target == context.sactor))
            {
              // A failed relation check here continues to the next lane, so this lane's lane
              // entity is not visited either.
              if (checkRelation && !relationCheck(ref context, ability, effectIndex, targetFlags, team, l))
                continue;

              SActivationContext subcontext = new SActivationContext(
                context.sgame, context.sactor, context.triggers, target, context.originalTargets, context.relation,
                context.sactor.Lane, l, context.originalSrcLane, context.originalLane, context.ValueStore);
              subcontext.Ability = context.Ability;

              string errors = TryActivateSecondaryEffect(ref subcontext, ref context, ability, effectIndex, secondaryEffect, ref activationResult);
              if (errors != null)
                return errors;
            }
          }
        }

        // Lane targets get no tag check; only the relation check can skip them.
        if (lane_)
        {
          if (checkRelation && !relationCheck(ref context, ability, effectIndex, targetFlags, team, l))
            continue;

          SActivationContext subcontext = new SActivationContext(
            context.sgame, context.sactor, context.triggers, team.GetLaneEntity(l),
            context.originalTargets, context.relation, context.sactor.Lane, l, context.originalSrcLane, context.originalLane, context.ValueStore);

          string errors = TryActivateSecondaryEffect(ref subcontext, ref context, ability, effectIndex, secondaryEffect, ref activationResult);
          if (errors != null)
            return errors;
        }
      }

      return null;
    }

    /// <summary>
    /// Decides which of the team's two players a lane belongs to and stores that player's relation
    /// to the actor in context.relation. It returns whether the flags allow that relation. Lanes
    /// above 6 map to PrimaryPlayerIndex + 1 and lanes below 6 to PrimaryPlayerIndex; for example,
    /// lane 8 uses the second player. Both players are considered for lane 6, and for any lane when
    /// the ability has AbilitySourceRanged and the actor sits in lane 6.
    /// </summary>
    private static bool relationCheck(ref SActivationContext context, SCardAbility ability, int effectIndex, TargetFlagSet targetFlags, STeam team, int lane)
    {
      bool rightLane = lane == 6;
      if ((ability.AbilityFlags & SCardAbility.Flags.AbilitySourceRanged) != 0 && context.sactor.Lane == 6)
        rightLane = true;

      if (!rightLane)
      {
        int playerIdx = team.PrimaryPlayerIndex + (lane > 6 ? 1 : 0);
        context.relation = context.sgame.GetRelation(playerIdx, context.sactor);

        return targetFlags.CanTargetRelation(context.relation);
      }
      else
      {
        Relation relation0 = context.sgame.GetRelation(team.PrimaryPlayerIndex, context.sactor);
        Relation relation1 = context.sgame.GetRelation(team.PrimaryPlayerIndex + 1, context.sactor);
        // When both relations are targetable, Owner wins if either one is Owner; otherwise the
        // primary player's relation is kept. When only one is targetable, that one is used.
        if (targetFlags.CanTargetRelation(relation0))
        {
          if (targetFlags.CanTargetRelation(relation1))
          {
            if (relation0 == Relation.Owner || relation1 == Relation.Owner)
              context.relation = Relation.Owner;
            else
              context.relation = relation0;

            return true;
          }
          else
          {
            context.relation = relation0;
            return true;
          }
        }
        else if (targetFlags.CanTargetRelation(relation1))
        {
          context.relation = relation1;
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// Targets the player entity itself. This subcontext carries no lane data, only the current
    /// relation and the value store.
    /// </summary>
    private static string activateApplyAllPlayer(ref SActivationContext context, SPlayer player, SCardAbility ability, int effectIndex, bool secondaryEffect, ref ActivationResult activationResult)
    {
      SActivationContext subcontext = new SActivationContext(context.sgame, context.sactor, context.triggers, player, context.relation, context.ValueStore);
      subcontext.Ability = context.Ability;

      return TryActivateSecondaryEffect(ref subcontext, ref context, ability, effectIndex, secondaryEffect, ref activationResult);
    }

    /// <summary>
    /// Visits modifier slots from last to first and, within each slot, follows the SubEntity chain
    /// while entries hold a card. Reaching the excluded modifier breaks out of that slot's chain
    /// only, so earlier slots still run. The slot index i is passed as dstLane. Artifacts need the
    /// PlayerModifier flag and brands need the Brand flag; other card types pass both checks.
    /// </summary>
    private static string activateApplyAllPlayerModifier(ref SActivationContext context, SPlayer player, IID exclude, TargetFlagSet targetFlags, SCardAbility ability, int effectIndex, bool secondaryEffect, ref ActivationResult activationResult)
    {
      HashSet<string> targetTags = ability.Data.effects[effectIndex].secondaryEffectTargetTags;

      for (int i = player.PlayerModifiers.Length - 1; i >= 0; --i)
        for (SPlayerModifier mod = player.PlayerModifiers[i]; mod != null && mod.HasCard; mod = mod.SubEntity as SPlayerModifier)
        {
          if (mod.Iid == exclude || !mod.HasCard)
            break;

          if (mod.HasTags(targetTags) && targetFlags.CanTargetType(TargetZone.InPlay, mod.CardData.ActionTargetType))
          {
            CardData data = mod.CardData;
            if (data.type != CardType.Artifact || targetFlags.HasFlags(TargetFlag.PlayerModifier))
            {
              if (data.type != CardType.Brand || targetFlags.HasFlags(TargetFlag.Brand))
              {
                SActivationContext subcontext = new SActivationContext(context.sgame, context.sactor, context.triggers, mod, context.originalTargets, context.relation, context.sactor.Lane, i, context.originalSrcLane, context.originalLane, context.ValueStore);
                subcontext.Ability = context.Ability;

                string errors = TryActivateSecondaryEffect(ref subcontext, ref context, ability, effectIndex, secondaryEffect, ref activationResult);
                if (errors != null)
                  return errors;
              }
            }
          }
        }

      return null;
    }

    /// <summary>
    /// Iterates a copy of the hand, so cards that the effect moves into or out of the hand during
    /// the loop don't change which cards are visited. Filtering uses the effect's
    /// secondaryTargetFlags from its data, and the subcontext keeps the caller's srcLane and
    /// dstLane.
    /// </summary>
    private static string activateApplyAllCardsInHand(ref SActivationContext context, SPlayer player, IID exclude, SCardAbility ability, int effectIndex, bool secondaryEffect, ref ActivationResult activationResult)
    {
      HashSet<string> targetTags = ability.Data.effects[effectIndex].secondaryEffectTargetTags;
      TargetFlagSet targetFlags = ability.Data.effects[effectIndex].secondaryTargetFlags;

      foreach (SCard card in new List<SCard>(player.hand))
      {
        if (card.Iid == exclude)
          continue;

        if (card.HasTags(targetTags) && targetFlags.CanTargetType(TargetZone.Hand, card.CardData.ActionTargetType))
        {
          SActivationContext subcontext = new SActivationContext(context.sgame, context.sactor, context.triggers, card, context.originalTargets, context.relation, context.srcLane, context.dstLane, context.originalSrcLane, context.originalLane, context.ValueStore);
          subcontext.Ability = context.Ability;

          string errors = TryActivateSecondaryEffect(ref subcontext, ref context, ability, effectIndex, secondaryEffect, ref activationResult);
          if (errors != null)
            return errors;
        }
      }

      return null;
    }

    /// <summary>
    /// Same pattern as the hand walk, over a copy of the graveyard's card list, with the Graveyard
    /// zone used for the type check.
    /// </summary>
    private static string activateApplyAllCardsInGraveyard(ref SActivationContext context, SPlayer player, IID exclude, SCardAbility ability, int effectIndex,  bool secondaryEffect, ref ActivationResult activationResult)
    {
      HashSet<string> targetTags = ability.Data.effects[effectIndex].secondaryEffectTargetTags;
      TargetFlagSet targetFlags = ability.Data.effects[effectIndex].secondaryTargetFlags;

      foreach (SCard card in new List<SCard>(player.Graveyard.Cards))
      {
        if (card.Iid == exclude)
          continue;

        if (card.HasTags(targetTags) && targetFlags.CanTargetType(TargetZone.Graveyard, card.CardData.ActionTargetType))
        {
          SActivationContext subcontext = new SActivationContext(context.sgame, context.sactor, context.triggers, card, context.originalTargets, context.relation, context.srcLane, context.dstLane, context.originalSrcLane, context.originalLane, context.ValueStore);
          subcontext.Ability = context.Ability;

          string errors = TryActivateSecondaryEffect(ref subcontext, ref context, ability, effectIndex, secondaryEffect, ref activationResult);
          if (errors != null)
            return errors;
        }
      }

      return null;
    }

    /// <summary>
    /// Collects the matching library cards first and applies the effect afterwards, so effects that
    /// change the library don't change the chosen set. Last takes indices from 0 upward and First
    /// takes them from the top index downward, each limited by SecondaryTargetMaxRange; -1 means
    /// the whole library. With neither flag every card is checked. Example: with 10 cards and a max
    /// range of 3, Last gives indices 0, 1, 2 and First gives 9, 8, 7.
    /// </summary>
    private static string activateApplyAllCardsInLibrary(ref SActivationContext context, SPlayer player, IID exclude, SCardAbility ability, int effectIndex,  bool secondaryEffect, ref ActivationResult activationResult)
    {
      CardAbilityData.EffectData effectData = ability.Data.effects[effectIndex];
      var targetTags = effectData.secondaryEffectTargetTags;
      var targetFlags = effectData.secondaryTargetFlags;

      List<SLibCardEntity> cards = new List<SLibCardEntity>();
      if (effectData.secondaryTargetFlags.HasFlags(TargetFlag.Last))
      {
        // Min clamps a range larger than the library. The -1 check must come after it, because Min
        // would yield -1 and the loop would visit nothing.
        int end = XMath.Min(effectData.SecondaryTargetMaxRange, player.library.Count);
        if (effectData.SecondaryTargetMaxRange == -1)
          end = player.library.Count;

        for (int i = 0; i < end; ++i)
        {
          SLibCardEntity candidate = player.library.GetLibCardEntity(i);
          TryAddLibCard(cards, candidate, exclude, targetTags, targetFlags);
        }
      }
      else if (effectData.secondaryTargetFlags.HasFlags(TargetFlag.First))
      {
        // With a max range of 3 and 10 cards, lowerBound is 7, and a range beyond the count clamps
        // to 0. The -1 case is overridden because 10 - (-1) gives 11 and no card would be visited.
        int lowerBound = XMath.Max(player.library.Count - effectData.SecondaryTargetMaxRange, 0);
        if (effectData.SecondaryTargetMaxRange == -1)
          lowerBound = 0;

        for (int i = player.library.Count - 1; i >= lowerBound; --i)
        {
          SLibCardEntity candidate = player.library.GetLibCardEntity(i);
          TryAddLibCard(cards, candidate, exclude, targetTags, targetFlags);
        }
      }
      else
      {
        for (int i = 0; i < player.library.Count; ++i)
        {
          SLibCardEntity candidate = player.library.GetLibCardEntity(i);
          TryAddLibCard(cards, candidate, exclude, targetTags, targetFlags);
        }
      }

      foreach (var card in cards)
      {
        SActivationContext subcontext = new SActivationContext(context.sgame, context.sactor, context.triggers, card, context.originalTargets, context.relation, context.srcLane, context.dstLane, context.originalSrcLane, context.originalLane, context.ValueStore);
        subcontext.Ability = context.Ability;

        string errors = TryActivateSecondaryEffect(ref subcontext, ref context, ability, effectIndex, secondaryEffect, ref activationResult);
        if (errors != null)
          return errors;
      }

      return null;
    }

    private static void TryAddLibCard(List<SLibCardEntity> cards, SLibCardEntity candidate, IID exclude, HashSet<string> targetTags, TargetFlagSet targetFlags)
    {
      // The exclusion applies only to a valid id, so IID.Invalid never filters a library card.
      if (exclude.IsValid && candidate.Iid == exclude)
        return;

      if (!candidate.HasTags(targetTags) || !targetFlags.CanTargetType(TargetZone.Library, candidate.CardData.ActionTargetType))
        return;

      cards.Add(candidate);
    }

    /// <summary>
    /// Shared by path and power: the relic becomes the subcontext target, with the caller's lanes.
    /// </summary>
    private static string activateApplyAllPathOrPower(ref SActivationContext context, SRelic path, SCardAbility ability, int effectIndex, bool secondaryEffect, ref ActivationResult activationResult)
    {
      SActivationContext subcontext = new SActivationContext(context.sgame, context.sactor, context.triggers, path, context.originalTargets, context.relation, context.srcLane, context.dstLane, context.originalSrcLane, context.originalLane, context.ValueStore);
      subcontext.Ability = context.Ability;

      return TryActivateSecondaryEffect(ref subcontext, ref context, ability, effectIndex, secondaryEffect, ref activationResult);
    }

    /// <summary>
    /// Runs the effect for one target when SecondaryConditionEval is absent or evaluates to
    /// nonzero. A false condition is not an error and leaves activationResult untouched. On success
    /// the result type is merged into activationResult, and the subcontext's ValueStore is copied
    /// back to the parent context so later targets see values stored by earlier ones. An error
    /// string from the activation is returned as is and ends the caller's walk.
    /// </summary>
    private static string TryActivateSecondaryEffect(ref SActivationContext subcontext, ref SActivationContext context, SCardAbility ability, int effectIndex, bool secondaryEffect, ref ActivationResult activationResult)
    {
      IEval<long> secondaryEval = ability.Data.effects[effectIndex].SecondaryConditionEval;
      if (secondaryEval == null || secondaryEval.Evaluate(ref subcontext) != 0)
      {
        ActivationResult result = SCardAbility.ActivateWithFx(ref subcontext, ability, effectIndex, secondaryEffect);
        if (result.Error != null)
          return result.Error;

        MergeStealthActivationResult(ref activationResult, result.Type);
        context.ValueStore = subcontext.ValueStore;
      }

      return null;
    }

    /// <summary>
    /// Picks the lane that range checks are measured from. It is the actor's lane when the flags
    /// target the activator's lane or when an Activate trigger fired on a creature actor. Otherwise
    /// it is the target's lane when the flags ask for it and the target has a type and a lane of 0
    /// or more. In every other case it is the context's dstLane.
    /// </summary>
    private static int getSourceLane(ref SActivationContext context, TargetFlagSet targetFlags)
    {
      int lane = context.dstLane;
      if (targetFlags.TargetsActivatorLane || (context.triggers.HasTrigger(Trigger.Activate) && context.sactor.ActionTargetType == ActionTarget.Type.Creature))
      {
        lane = context.sactor.Lane;
      }
      else if (targetFlags.TargetsTargetLane && context.STarget.ActionTargetType != ActionTarget.Type.None && context.STarget.Lane >= 0)
      {
        lane = context.STarget.Lane;
      }

      return lane;
    }

    /// <summary>
    /// Returns an error at once when no secondary effect is set, then works on a copy of the
    /// context, so relation changes made during the walk stay out of the caller's context. Players
    /// are walked first, each only if the effect's own target flags allow the actor's relation to
    /// them; team lanes follow. The result starts as NoTargets, each activation merges its type
    /// into it, and the value store is copied back after each player and team.
    /// </summary>
    public static ActivationResult ActivateHelper(ref SActivationContext context, SCardAbility ability, int effectIndex)
    {
      var effectData = ability.Data.effects[effectIndex];
      if (effectData.secondaryEffectType == CardEffect.Type.None || effectData.SecondaryEffect == null)
        return new ActivationResult(ActivationResultType.Error, "simulate ApplyAllEffect: missing secondary effect");

      TargetFlagSet targetFlags = effectData.effectTargetFlags;

      SActivationContext context_ = new SActivationContext(context);
      // The source lane is read once, before any relation is set, and reused for every team.
      int lane = getSourceLane(ref context_, targetFlags);
      
      ActivationResult result = new ActivationResult(ActivationResultType.NoTargets, null);
      InitializeActivationResultStealth(ref result, context.sactor, ability);

      foreach (var player in context.sgame.players)
      {
        context_.relation = context.sgame.GetRelation(context.sactor, player);
        if (targetFlags.CanTargetRelation(context_.relation))
        {
          string errors = activateApplyAllPlayer(ref context_, player, ability, effectIndex, true, effectData.effectTargetTags, effectData.secondaryTargetFlags, ref result);

          if (errors != null)
            return new ActivationResult(ActivationResultType.Error, errors);

          context.ValueStore = context_.ValueStore;
        }
      }

      foreach (var team in context.sgame.teams)
      {
        string errors = activateApplyAllLanes(ref context_, team, lane, ability, effectIndex, true, targetFlags, effectData.effectTargetTags, effectData.secondaryTargetFlags, ref result);

        if (errors != null)
          return new ActivationResult(ActivationResultType.Error, errors);

        context.ValueStore = context_.ValueStore;
      }

      return result;
    }

    /// <summary>
    /// Activation has no instance state; it is entirely the static ActivateHelper.
    /// </summary>
    public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
    {
      return ActivateHelper(ref context, ability, effectIndex);
    }
  }
}
