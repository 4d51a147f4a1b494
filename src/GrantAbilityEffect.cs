/*
 * Grants a secondary ability, taken from one effect entry of the activating ability, to the
 * activation target. Activate forwards to GrantAbility with this instance's freezeValues.
 * GrantAbility resolves the secondary ability data through GetSecondaryAbility and branches on the
 * target's ActionTargetType. setupGrantedAbility builds the new SCardAbility, and
 * isImmediatelyExpiringAbility drops it if it would expire at once. Otherwise the activator's
 * stealth is revealed, the ability is attached, and scheduleActivationImmediateIfNeeded fires an
 * EnterPlay trigger that has already passed. SetupTriggeredAbility separately clones a triggering
 * ability's runtime state onto secondary data, and PostProcess prepares the secondary ability's
 * own effects alongside the granting card.
 */
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg {

/// <summary>
/// Registered under both grant effect types; the instance's only state is the freezeValues flag
/// passed to the constructor.
/// </summary>
[CardEffect(CardEffect.Type.GrantAbility)]
[CardEffect(CardEffect.Type.GrantAbilityFreezeValues)]
public class GrantAbilityEffect : CardEffect
{
  public GrantAbilityEffect(bool freezeValues)
  {
    this.freezeValues = freezeValues;
  }

  public override TargetFlagSet ValidTargetFlags { 
    get {
      return TargetFlagPreset.AnyRelation | TargetFlag.Creature; // same as damage effect
    }
  }

  public override string ToString() {
    return "GrantAbilityEffect";
  }

  /// <summary>
  /// Builds the granted ability without attaching it, deriving flags, source, tag requirements,
  /// values, expiry, range and the condition-failure mark from effect entry effectIndex of the
  /// granting ability and from the current context.
  /// </summary>
  private static SCardAbility setupGrantedAbility(SActivationContext context, SCardAbility ability, int effectIndex, CardAbilityData secondaryAbility, bool freezeValues) {
    ISEntity target = context.STarget;
    ISEntity activator = context.sactor;

    // The starting flags are the effect entry's secondaryAbilityFlags; every later step sets or
    // clears bits on this local value only.
    SCardAbility.Flags SecondaryAbilityFlags = ability.Data.effects[effectIndex].secondaryAbilityFlags;
    // If the ability being granted is suppressed, the new ability carries the
    // suppression over from the ability that grants it.
    if ((ability.AbilityFlags & (SCardAbility.Flags.SuppressedSourceAbility | SCardAbility.Flags.Suppressed | SCardAbility.Flags.Removed)) != 0) {
      // A grantor that is itself an ability source passes on just SuppressedSourceAbility; any
      // other grantor passes on whichever of SuppressedSourceAbility and Suppressed it carries.
      // For example, a grantor flagged only Removed and not AbilitySource adds nothing, because
      // the masked bits are zero.
      if ((ability.AbilityFlags & SCardAbility.Flags.AbilitySource) != 0) {
        SecondaryAbilityFlags |= SCardAbility.Flags.SuppressedSourceAbility;
      } else {
        SecondaryAbilityFlags |= ability.AbilityFlags & (SCardAbility.Flags.SuppressedSourceAbility | SCardAbility.Flags.Suppressed);
      }
    }

    // Granted abilities that have a Power can cause stack overflow through infinite recursion
    // when needing to evaluate whether they can activate after being granted.
    // ex. U4-021, U4-042, U4-044
    // The existing mod revision of the Power ability doesn't quite change the
    // timing on this. clear the flag after checking for expiry on the initial ability.
    if ((SecondaryAbilityFlags & (SCardAbility.Flags.ExpiresWhenSourceLeaves)) != 0
      && activator.Iid == target.Iid) {
      // When the activator grants to itself (same Iid) and ExpiresWhenSourceLeaves is set, all
      // four source-based expiry bits are cleared. If ExpiresWhenSourceLeaves is absent, the other
      // three bits are left untouched.
      SecondaryAbilityFlags &= ~(
        SCardAbility.Flags.ExpiresWhenSourceLeaves
        | SCardAbility.Flags.ExpiresWhenSourceNotOwner
        | SCardAbility.Flags.ExpiresWhenSourceNotAlly
        | SCardAbility.Flags.ExpiresWhenSourceNotEnemy
      );
    }
    
    // The granted ability's source is the activator, unless the Unsourced bit makes it
    // IID.Invalid.
    IID sourceIid = activator.Iid;
    if ((SecondaryAbilityFlags & SCardAbility.Flags.Unsourced) != 0) {
      sourceIid = IID.Invalid;
    }

    // CONDITIONAL GRANT ABILITY: copy over target tags
    var effectTags = ability.Data.effects[effectIndex].effectTargetTags;
    var secondaryEffectTags = ability.Data.effects[effectIndex].secondaryEffectTargetTags;

    // Stays null when both tag lists are null or empty. GetOrCreate allocates it on first use, and
    // the union collapses tags present in both lists. The result, possibly null, is handed to
    // SetTagRequirements.
    HashSet<string> taglist = null;
    
    // Conditional effect tags
    if (effectTags != null && effectTags.Count > 0) {
      XHashSet.GetOrCreate(ref taglist).UnionWith(effectTags);
    }
    
    // Abilities granted by the ability tags
    if (secondaryEffectTags != null && secondaryEffectTags.Count > 0) {
      XHashSet.GetOrCreate(ref taglist).UnionWith(secondaryEffectTags);
    } 

    // When freeze values (Say "Grant ability, then freeze values" in a card),
    // need ToString to work compare unit tests pass, trigger some side effects required by client.
    var values = ability.Data.effects[effectIndex].Values != null ? ability.Data.effects[effectIndex].Values : ability.Values;
    if (freezeValues) {
      bool allValues = true;
      // Freezing evaluates each long or string evaluator now, in the granting context, and stores
      // a constant evaluator plus its text. For example, a long evaluator yielding 3 becomes
      // EvalConstant 3 with String "3", so later evaluation on the grantee still gives 3. Entries
      // with neither evaluator stay default in the new array.
      var newValues = new AbilityValue[values.Length];
      for (int i = 0; i < values.Length; i++) {
        // allValues ends true only if every entry is constant, and then the original array is
        // kept. An empty array also keeps the original.
        allValues &= values[i].IsConstant;
        if (values[i].EvalLong != null) {
          long value = values[i].EvaluateLong(ref context);
          newValues[i].EvalLong = new EvalConstant<long>(value); // EvalConstant is immutable, no need to copy
          newValues[i].String = value.ToString();
        } else if (values[i].EvalString != null) {
          string str = values[i].EvaluateString(ref context);
          newValues[i].EvalString = new EvalConstant<string>(str);
          newValues[i].String = str;
        }
      }

      // Optimization: because evaluators are immutable, we can clone the array,
      // or if they are all constants, just use the original array.
      if (!allValues) {
        values = newValues;
      }
    }
    
    // BD-9: TargetFlags for duration conditions
    if (ability.Data.effects[effectIndex].secondaryEffectType != CardEffect.Type.GrantAbilityFreezeValues) {
      // skip changing the flags for 'freeze values' (grant ability type) since it's still a WIP
      
      SCardAbility.Flags sflags = ability.Data.effects[effectIndex].secondaryAbilityFlags;
      TargetFlagSet sTargetFlags = ability.Data.effects[effectIndex].secondaryTargetFlags;
      
      // The flags read here come from the effect entry, not from the local copy adjusted above.
      // For sourced grants whose secondary target flags lack Card, the Owner, Ally and Opponent
      // flags each add the matching ExpiresWhenSource bit. Because this runs after the self-grant
      // clearing, these bits are added even when activator and target are the same.
      if ((sflags & SCardAbility.Flags.SourcedMask) != 0 && !sTargetFlags.HasFlags(TargetFlag.Card)) {
        // if the effect target flags are anything more than "TargetFlag.Card," do not
        // apply the source's target flags for the presence condition check
        
        if (sTargetFlags.HasFlags(TargetFlag.Owner))
          SecondaryAbilityFlags |= SCardAbility.Flags.ExpiresWhenSourceNotOwner;
          
        if (sTargetFlags.HasFlags(TargetFlag.Ally))
          SecondaryAbilityFlags |= SCardAbility.Flags.ExpiresWhenSourceNotAlly;
          
        if (sTargetFlags.HasFlags(TargetFlag.Opponent))
        {
          // Opponent is expected to be accompanied by OpponentAlly; the verify does not stop the
          // expiry bit from being added.
          XDebug.Verify(sTargetFlags.HasFlags(TargetFlag.OpponentAlly));
          SecondaryAbilityFlags |= SCardAbility.Flags.ExpiresWhenSourceNotEnemy; 
        }
      }
    } // BD-9

    // Defaults to every player's revealed flags. These are replaced by the activator card's own
    // revealed flags when the target is stealthed, the secondary ability is not, and the activator
    // has a card.
    var revealedFlags = context.sgame.AllPlayersRevealedFlags;
    // Since we're granting an ability to another creature, it breaks stealth since the activator is in stealth
    // but the target effect is not stealth. Allow opponenet to determine disabletargeting on the remote target
    // for non-stealth card effects on targets that granted an ability to something while in stealth.
    if (!secondaryAbility.effectFlags.HasFlags(CardEffectFlag.Stealth) && target.HasEffectFlag(CardEffectFlag.Stealth) && activator.HasCard) {
      revealedFlags = activator.SCard.revealed;
    }

    // The new Iid is generated from the final flags and the granting ability's Iid.
    SCardAbility addedAbility = new SCardAbility(secondaryAbility,
                                                 ability.CardGuid,
                                                 ability.Data.effects[effectIndex].secondaryCost,
                                                 SecondaryAbilityFlags,
                                                 values,
                                                 sourceIid,
                                                 context.sgame.GenerateAbilityIid(SecondaryAbilityFlags, ability.Iid),
                                                 revealedFlags);
    // Expiry is computed from the activator's and the target's player indices.
    addedAbility.SetExpiry(context.sgame, activator.GetPlayerIdx(context.sgame), target.GetPlayerIdx(context.sgame));
    addedAbility.SetTagRequirements(taglist);
    if (ability.Data.effects[effectIndex].SecondaryPersistWhileEval != null) {
      addedAbility.PersistWhileEval = ability.Data.effects[effectIndex].SecondaryPersistWhileEval;
    }
    // A range is only recorded when the final flags include ExpiresWhenSourceOutOfRange.
    if ((SecondaryAbilityFlags & SCardAbility.Flags.ExpiresWhenSourceOutOfRange) != 0) {
      addedAbility.setRange(ability.Data.effects[effectIndex].SecondaryTargetMaxRange);
    }

    // BD-8.2 Grant ability with Max Range
    // > Evaluates the GrantAbility AbilityPowerCondition against the newly ranged ability. Basically checks whether the grantee has the condition (e.g. has Surge)
    if (addedAbility.Data.conditionEval != null) {
      // The condition is evaluated in a fresh context built from the game and the target, with the
      // new ability set on it. A zero result only marks FailedConditionEval; the ability is still
      // returned and attached by the caller.
      SActivationContext check = new SActivationContext(context.sgame, context.STarget);
      check.Ability = addedAbility;
      bool passedCondition = addedAbility.Data.conditionEval.Evaluate(ref check) != 0;
      if (!passedCondition) {
        addedAbility.setFlag(SCardAbility.Flags.FailedConditionEval);
      }
    }

    return addedAbility;
  }
  
  /// <summary>
  /// Builds an ability from the database entry named by the effect's secondaryAbility and the
  /// effect's secondary cost. Flags, values, source, Iid, expiry and range are copied from the
  /// triggering ability rather than derived; the Iid is reused, not generated.
  /// </summary>
  public static SCardAbility SetupTriggeredAbility(SGame sgame, CardData carddata, SCardAbility triggeringAbility, int effectIndex) {
    CardAbilityData.EffectData data = triggeringAbility.Data.effects[effectIndex];
    CardAbilityData secondaryabilitydata = MTSingleton<CardAbilityDatabase>.Instance.GetCardAbilityData(data.secondaryAbility); 
    SCardAbilityCost cost = data.secondaryCost;
    SCardAbility.Flags SecondaryAbilityFlags = triggeringAbility.AbilityFlags;
    AbilityValue[] values = triggeringAbility.Values;
    SCardAbility addedAbility = new SCardAbility(secondaryabilitydata,
                                                 triggeringAbility.CardGuid,
                                                 cost,
                                                 SecondaryAbilityFlags,
                                                 values,
                                                 triggeringAbility.Source, 
                                                 triggeringAbility.Iid,
                                                 sgame.AllPlayersRevealedFlags);
    addedAbility.setExpiry(triggeringAbility.Expiry);
    addedAbility.setRange(triggeringAbility.Range);
    return addedAbility;
  }
  /// <summary>
  /// Reports whether the ability would be gone as soon as it is added, so callers can skip
  /// attaching it. It returns true in three cases: an unoccupied-expiry ability whose source is not
  /// a lane enchantment, or whose lane holds no creature of the controller's team; a source-leaves
  /// ability whose source is null or no longer alive; and tag requirements the target does not
  /// meet.
  /// </summary>
  private static bool isImmediatelyExpiringAbility(SPlayer controller, ISEntity target, ref SCardAbility ability, ISEntity abilitySource) {
    if ((ability.AbilityFlags & SCardAbility.Flags.ExpiresWhenSourceUnoccupied) != 0) {
      SLaneEnchantment le = abilitySource as SLaneEnchantment;
      if (le == null || controller.Team.GetCreatureFromLane(le.Lane) == null) {
        return true;
      }
    }
    if (ability.ExpiresWhenSourceLeaves) {
      if (abilitySource == null) {
        return true;
      }
      // Lane and Player sources, and types not listed, never count as gone here. A source whose
      // type does not match its class counts as gone.
      switch (abilitySource.ActionTargetType) {
        case ActionTarget.Type.Lane:
        case ActionTarget.Type.Player:
          break;
        case ActionTarget.Type.Creature:
          SCreature creature = abilitySource as SCreature;
          if (creature == null || !creature.IsAlive) {
            return true;
          }
          break;
        case ActionTarget.Type.LaneEnchantment:
          SLaneEnchantment laneEnchantment = abilitySource as SLaneEnchantment;
          if (laneEnchantment == null || !laneEnchantment.IsAlive) {
            return true;
          }
          break;
        case ActionTarget.Type.PlayerModifier:
        // Brand sources are checked as SPlayerModifier.
        case ActionTarget.Type.Brand:
          SPlayerModifier playerModifier = abilitySource as SPlayerModifier;
          if (playerModifier == null || !playerModifier.IsAlive) {
            return true;
          }
          break;
      }
    }
    
    // abilities with mismatched TagRequirements don't count
    if (ability.TagRequirements != null && !target.HasTags(ability.TagRequirements)) {
      return true;
    }
    return false;
  }

  /// <summary>
  /// Returns Error for an invalid effect index or a target whose class does not match its type, and
  /// NoTargets for the null entity. Otherwise it returns the stealth-initialized Success result,
  /// including when the ability expires immediately and is therefore not attached.
  /// </summary>
  public static ActivationResult GrantAbility(ref SActivationContext context, SCardAbility ability, int effectIndex, bool freezeValues) {
    CardAbilityData secondaryAbility = GetSecondaryAbility(ability.Data, effectIndex);
    if (secondaryAbility == null) {
      return new ActivationResult(ActivationResultType.Error, "simulate GrantAbilityEffect: invalid ability");
    }

    // The activator's player serves as controller for the unoccupied-lane check.
    SPlayer actor = context.sgame.GetPlayer(context.sactor.GetPlayerIdx(context.sgame));
    ActivationResult activation = new ActivationResult(ActivationResultType.Success);
    CardEffect.InitializeActivationResultStealth(ref activation, context.sactor, ability);

    if (context.STarget == NullSEntity.Instance) {
      return new ActivationResult(ActivationResultType.NoTargets);
    }
    else if (context.STarget.ActionTargetType == ActionTarget.Type.Creature) {
      SCreature targetCreature = context.STarget as SCreature;
      if (targetCreature == null) {
        return new ActivationResult(ActivationResultType.Error, "simulate GrantAbilityEffect: invalid target creature");
      }
      SCardAbility addedAbility = setupGrantedAbility(context, 
                                                      ability, 
                                                      effectIndex,
                                                      secondaryAbility, 
                                                      freezeValues);

      // Each target branch follows the same order: build the ability, check for immediate expiry,
      // reveal stealth unless the ability says otherwise, attach, then schedule any missed
      // EnterPlay trigger. A scheduling error is returned as Error, while the ability stays
      // attached.
      if (!isImmediatelyExpiringAbility(actor, context.STarget, ref addedAbility, context.sactor)) {
        if (!ability.DoesntBreakStealth) {
          CardEffect.TryRevealStealthAndPresent(ref activation, context.sgame, context.sactor, context.STarget, null, true);
        }
        targetCreature.AddAbility(ref context, addedAbility);

        // The added ability might be a triggeredability with a trigger that already
        // fired. Schedule and activate immediately.
        string immediateActivationError = scheduleActivationImmediateIfNeeded(context, targetCreature, addedAbility);
        if (immediateActivationError != null) {
          return new ActivationResult(ActivationResultType.Error,
                                      $"simulate GrantAbilityEffect: immediate activation error: {immediateActivationError}");
        }
      }
    }
    else if (context.STarget.ActionTargetType == ActionTarget.Type.LaneEnchantment) {
      SLaneEnchantment targetEnchantment = context.STarget as SLaneEnchantment;
      if (targetEnchantment == null) {
        return new ActivationResult(ActivationResultType.Error, "simulate GrantAbilityEffect: invalid target lane enchantment");
      }
      SCardAbility addedAbility = setupGrantedAbility(context, 
                                                      ability, 
                                                      effectIndex,
                                                      secondaryAbility, 
                                                      freezeValues);
      if (!isImmediatelyExpiringAbility(actor, context.STarget, ref addedAbility, context.sactor)) {
        if (!ability.DoesntBreakStealth) {
          CardEffect.TryRevealStealthAndPresent(ref activation, context.sgame, context.sactor, context.STarget, null, true);
        }
        targetEnchantment.AddAbility(ref context, addedAbility);

        // The added ability might be a triggeredability with a trigger that already
        // fired. Schedule and activate immediately.
        string immediateActivationError = scheduleActivationImmediateIfNeeded(context, targetEnchantment, addedAbility);
        if (immediateActivationError != null) {
          return new ActivationResult(ActivationResultType.Error,
                                      $"simulate GrantAbilityEffect: immediate activation error: {immediateActivationError}");
        }
      }
      
    }
    else if (context.STarget.ActionTargetType == ActionTarget.Type.Card) {
      SCard targetCard = context.STarget as SCard;
      if (targetCard == null) {
        return new ActivationResult(ActivationResultType.Error, "simulate GrantAbilityEffect: invalid target card");
      }
      SCardAbility addedAbility = setupGrantedAbility(context, 
                                                      ability, 
                                                      effectIndex,
                                                      secondaryAbility, 
                                                      freezeValues);
      if (!isImmediatelyExpiringAbility(actor, context.STarget, ref addedAbility, context.sactor)) {
        if (!ability.DoesntBreakStealth) {
          CardEffect.TryRevealStealthAndPresent(ref activation, context.sgame, context.sactor, context.STarget, null, true);
        }
        // Cards take the ability first and the context second, unlike the creature and enchantment
        // overloads.
        targetCard.AddAbility(addedAbility, ref context);

        // The added ability might be a triggeredability with a trigger that already
        // fired. Schedule and activate immediately.
        string immediateActivationError = scheduleActivationImmediateIfNeeded(context, targetCard, addedAbility);
        if (immediateActivationError != null) {
          return new ActivationResult(ActivationResultType.Error,
                                      $"simulate GrantAbilityEffect: immediate activation error: {immediateActivationError}");
        }
      }
    }
    else if (context.STarget.ActionTargetType == ActionTarget.Type.Player) {
      SPlayer targetPlayer = context.STarget as SPlayer;

      if (targetPlayer == null) {
        return new ActivationResult(ActivationResultType.Error, "simulate GrantAbilityEffect: invalid target player");
      }

      SCardAbility addedAbility = setupGrantedAbility(context, ability, effectIndex,
                                                      secondaryAbility, freezeValues);
      if (!isImmediatelyExpiringAbility(actor, context.STarget, ref addedAbility, context.sactor)) {
        if (!ability.DoesntBreakStealth) {
          CardEffect.TryRevealStealthAndPresent(ref activation, context.sgame, context.sactor, context.STarget, null, true);
        }
        // Players, player modifiers and relics receive the ability through an
        // AddOrRemoveAbilityContext wrapping the activation context.
        AddOrRemoveAbilityContext cntx = new AddOrRemoveAbilityContext(ref context, targetPlayer);
        
        targetPlayer.AddAbility(addedAbility, ref cntx);

        // The added ability might be a triggeredability with a trigger that already
        // fired. Schedule and activate immediately.
        string immediateActivationError = scheduleActivationImmediateIfNeeded(context, targetPlayer, addedAbility);
        if (immediateActivationError != null) {
          return new ActivationResult(ActivationResultType.Error,
                                      $"simulate GrantAbilityEffect: immediate activation error: {immediateActivationError}");
        }
      }
    }
    else if (context.STarget.ActionTargetType == ActionTarget.Type.PlayerModifier) {
      SPlayerModifier targetModifier = context.STarget as SPlayerModifier;

      if (targetModifier == null) {
        return new ActivationResult(ActivationResultType.Error, "simulate GrantAbilityEffect: invalid target player modifier");
      }

      SCardAbility addedAbility = setupGrantedAbility(context, ability, effectIndex,
                                                      secondaryAbility,  freezeValues);
      if (!isImmediatelyExpiringAbility(actor, context.STarget, ref addedAbility, context.sactor)) {
        if (!ability.DoesntBreakStealth) {
          CardEffect.TryRevealStealthAndPresent(ref activation, context.sgame, context.sactor, context.STarget, null, true);
        }
        AddOrRemoveAbilityContext cntx = new AddOrRemoveAbilityContext(ref context, targetModifier);
        
        targetModifier.AddAbility(addedAbility, ref cntx);

        // The added ability might be a triggeredability with a trigger that already
        // fired. Schedule and activate immediately.
        string immediateActivationError = scheduleActivationImmediateIfNeeded(context, targetModifier, addedAbility);
        if (immediateActivationError != null) {
          return new ActivationResult(ActivationResultType.Error,
                                      $"simulate GrantAbilityEffect: immediate activation error: {immediateActivationError}");
        }
      }
    }
    else if (context.STarget.ActionTargetType == ActionTarget.Type.Path || context.STarget.ActionTargetType == ActionTarget.Type.Power) {
      // Path and Power targets are both expected to be SRelic instances.
      SRelic targetRelic = context.STarget as SRelic;

      if (targetRelic == null) {
        return new ActivationResult(ActivationResultType.Error, "simulate GrantAbilityEffect: invalid target path and power");
      }

      SCardAbility addedAbility = setupGrantedAbility(context, ability, effectIndex,
                                                      secondaryAbility,  freezeValues);
      if (!isImmediatelyExpiringAbility(actor, context.STarget, ref addedAbility, context.sactor)) {
        if (!ability.DoesntBreakStealth) {
          CardEffect.TryRevealStealthAndPresent(ref activation, context.sgame, context.sactor, context.STarget, null, true);
        }
        AddOrRemoveAbilityContext cntx = new AddOrRemoveAbilityContext(ref context, targetRelic);
        
        targetRelic.AddAbility(addedAbility, ref cntx);

        // The added ability might be a triggeredability with a trigger that already
        // fired. Schedule and activate immediately.
        string immediateActivationError = scheduleActivationImmediateIfNeeded(context, targetRelic, addedAbility);
        if (immediateActivationError != null) {
          return new ActivationResult(ActivationResultType.Error,
                                      $"simulate GrantAbilityEffect: immediate activation error: {immediateActivationError}");
        }
      }
    }
    else if (context.STarget.ActionTargetType == ActionTarget.Type.LibraryCard) {
      // In this branch the ability is built before the player, library and entity checks, so any
      // of those errors discards it. The branch has no immediate-expiry check, stealth reveal or
      // EnterPlay scheduling. After attaching the ability, the entity is passed to the library's
      // Remember.
      SCardAbility addedAbility = setupGrantedAbility(context, ability, effectIndex,
                                                secondaryAbility, freezeValues);
      SPlayer targetPlayer = context.sgame.GetPlayer(context.STarget.GetPlayerIdx(context.sgame));
      if (targetPlayer == null) {
        return new ActivationResult(ActivationResultType.Error, "simulate GrantAbilityEffect: invalid target player");
      }
      if (targetPlayer.library == null) {
        return new ActivationResult(ActivationResultType.Error, "simulate GrantAbilityEffect: null library");
      }
      SLibCardEntity libCardEntityTarget = context.STarget as SLibCardEntity;
      if (libCardEntityTarget == null) {
        return new ActivationResult(ActivationResultType.Error, "simulate GrantAbilityEffect: null libcard");
      }
      if (!libCardEntityTarget.Iid.IsValid) {
        // ActionTarget didn't resolve to a valid card, but GrantAbility has not yet been updated to suport
        // that. Pretend effect succeeded and return.
        return activation;
      }

      AddOrRemoveAbilityContext cntx = new AddOrRemoveAbilityContext(ref context, libCardEntityTarget);
      libCardEntityTarget.AddAbility(addedAbility, ref cntx);
      targetPlayer.library.Remember(libCardEntityTarget);
    }
    else {
      return new ActivationResult(ActivationResultType.Error, "simulate GrantAbilityEffect: invalid target type");
    }
    return activation;
  }

  /// <summary>
  /// Uses the freeze setting fixed at construction.
  /// </summary>
  public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex) {
    return GrantAbility(ref context, ability, effectIndex, freezeValues);
  }
  
  /// <summary>
  /// Acts only on abilities triggered by EnterPlay that target their activator. For those, it runs
  /// or schedules an activation whose context names the grantee twice with that trigger. It returns
  /// the scheduler's error string, or null when nothing was scheduled.
  /// </summary>
  private static string scheduleActivationImmediateIfNeeded(SActivationContext context, ISEntity grantee, SCardAbility grantedAbility) {
    if (
      grantedAbility.IsTriggered(Trigger.EnterPlay) &&
      grantedAbility.Data.targetFlags.HasFlags(TargetFlag.Activator)
    ) {
      // If the card was otherwise already in play when the powers are applied,
      // the ENTER_PLAY trigger will have already fired and the ability won't be activated.
      string err = context.sgame.ExecuteOrScheduleTriggeredActivation(
        new SActivationContext(
          context.sgame,
          grantee,
          Trigger.EnterPlay,
          grantee
        ),
        grantedAbility
      );

      return err;
    }
    return null;
  }

  /// <summary>
  /// An out-of-range index logs a warning and yields null. An entry without a SecondaryAbility
  /// falls back to the database's AttackHealthModifier ability.
  /// </summary>
  private static CardAbilityData GetSecondaryAbility(CardAbilityData abilityData, int effectIndex) {
    if (effectIndex < 0 || effectIndex >= abilityData.effects.Length) {
      XDebug.LogWarning("Invalid effect index: {0} for ability: {1} effects.Length: {2}", effectIndex, abilityData, abilityData.effects.Length);
      return null;
    }

    return abilityData.effects[effectIndex].SecondaryAbility ?? MTSingleton<CardAbilityDatabase>.Instance.AttackHealthModifier;
  }

  /// <summary>
  /// After the base step, it post-processes each effect of the secondary ability with the outer
  /// card and ability index but the secondary ability's own effect index. A secondary that itself
  /// grants abilities recurses further through this method.
  /// </summary>
  public override void PostProcess(CardData cardData, int abilityIndex, CardAbilityData abilityData, int effectIndex) {
    base.PostProcess(cardData, abilityIndex, abilityData, effectIndex);

    CardAbilityData secondaryAbility = GetSecondaryAbility(abilityData, effectIndex);
    if (XDebug.Verify(secondaryAbility != null, "{0}.effect[{1}] GrantAbility has a null secondary ability", cardData.Abilities[abilityIndex], effectIndex)) {
      for (int i = 0; i < secondaryAbility.effects.Length; i++) {
        secondaryAbility.effects[i].Effect.PostProcess(cardData, abilityIndex, secondaryAbility, i);
      }
    }
  }

  /// <summary>
  /// Set once by the constructor and read only by Activate.
  /// </summary>
  private bool freezeValues;
}


} // namespace BrisaTec.Ccg
