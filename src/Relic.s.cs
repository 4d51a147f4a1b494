/*
 * Represents a path or power card in play as a game entity. SRelic wraps an SCard and tracks the
 * relic's energy and whether it still has its action this turn. It decides whether activated
 * abilities can be used, pays their costs (spending a free activation first if one is stored), and
 * runs turn-phase triggers. In presentation games it queues presentation sequences that update the
 * matching front-end objects. It also joins the game checksum and rebuilds itself after JSON
 * deserialization in two passes. RelicsData collects path and power card data, chooses defaults,
 * and maps card guids to RelicData; PostProcess(CardData) must run for every card before
 * PostProcess(RelicDatabase) sorts the lists and builds the map.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using X = BrisaTec.XDebug;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
  /// <summary>
  /// Game-state entity for an equipped path or power: the card owns the abilities, value store and
  /// controller, and this class adds energy, the per-turn action flag and the presentation hooks.
  /// </summary>
  [Serializable]
  public class SRelic : SEntity, ISEntity, Util.IJsonSerializeReceiver
  {
    // NOTE: This default constructor required by the deserializer
    private SRelic() {}

    /// <summary>
    /// Registers the relic with the game under a freshly generated Iid. Its starting energy is
    /// copied from the card data, and the card is revealed to all players.
    /// </summary>
    public SRelic(SGame sgame, SCard scard)
    {
      this.sgame = sgame;
      this.scard = scard;
      this.Iid = sgame.GenerateIID();
      this.energy = scard.CardData.Energy;
      sgame.AddEntity(Iid, this);
      scard.RevealAll(sgame);
    }

    /// <summary>
    /// The card is cloned into the target game first, and a failed card clone yields null. The
    /// clone keeps the same iid so it stands for the same entity in the copied game. It is
    /// registered through AddEntityClone only when a game is given.
    /// </summary>
    public SRelic Clone(SGame sgame)
    {
      var cloneCard = scard.Clone(sgame);
      if (!X.Verify(cloneCard != null)) { return null; }
      var clone = new SRelic();
      clone.sgame = sgame;
      clone.iid = iid;
      clone.scard = cloneCard;
      clone.hasAction = hasAction;
      clone.energy = energy;
      if (sgame != null)
      {
        sgame.AddEntityClone(iid, clone);
      }
      return clone;
    }

    private static int fieldCount = Extensions.GetFieldCount(typeof(SRelic));

    /// <summary>
    /// All values are copied into locals before Sequence, so the deferred lambda shows the state at
    /// call time rather than whatever the relic holds when the sequence plays. Abilities are cloned
    /// for the same reason.
    /// </summary>
    public void Present(SGame sgame, Presentation presentation)
    {
      if (!X.Verify(presentation.IsActive && this.SCard != null)) { return; }
      var iid = Iid;
      var playerIndex = GetPlayerIdx(sgame);
      var cardIid = this.SCard.Iid;
      var cardData = this.SCard.CardData;
      var energy = Energy;
      var scardFlags = this.SCard.Flags;
      var sabilities = Abilities.Clone();
      // Add path card; hide front-end mana card.
      presentation.Sequence(iid, 0.0f, () =>
      {
        var player = GameController.GetPlayer(playerIndex);
        var newcard = PathCard.Instantiate();
        if (!X.Verify(player != null && newcard != null)) { return; }

        newcard.Init(cardIid, cardData, playerIndex, scardFlags, true);
        newcard.SetState(CardState.InPlay);
        newcard.Setup(null);
        newcard.SetActive(false);
        // Path cards fill the player's Path slot; every other card type falls through to the Power
        // slot. Both slots take the two-versus-two tooltip target when the game is four-player.
        if (cardData.type == CardType.Path)
        {
          var sobject = player.Path;
          if (!X.Verify(sobject != null)) { return; }
          sobject.Init(player, iid, newcard, Util.SceneSingleton<GameController>.Instance.IsFourPlayer ? player.PathCardTooltipTarget2v2 : player.PathCardTooltipTarget);
          sobject.UpdateEnergy(energy);
        }
        else
        {
          var sobject = player.Power;
          if (!X.Verify(sobject != null)) { return; }
          sobject.Init(player, iid, newcard, Util.SceneSingleton<GameController>.Instance.IsFourPlayer ? player.PathCardTooltipTarget2v2 : player.PathCardTooltipTarget);
          sobject.UpdateEnergy(energy);
        }
        newcard.OverwriteAbilities(sabilities);
      });
    }

    /// <summary>
    /// On the owner's turn the relic regains its action, the front end is told, and BeginPlayPhase
    /// abilities fire; otherwise BeginOpponentPlayPhase abilities fire. In both cases abilities
    /// flagged ExpiresAtBeginningOfTurn are then removed. The return value is true only when the
    /// card reports that something was removed.
    /// </summary>
    public bool BeginPlayPhase(SGame sgame, bool isCurrentTurn)
    {
      if (isCurrentTurn)
      {
        // Set before the presentation block so that localHasAction captures true.
        this.hasAction = true;
        
        if(sgame.IsPresentation)
        {
          // The using block disposes the presentation once the sequence has been queued.
          using (var presentation = new Presentation("Relic.BeginPlayPhase"))
          {
            var sourceIid = this.Iid;
            var localHasAction = this.hasAction;
            presentation.Sequence(sourceIid, 0.0f, () =>
            {
              var mono = GameController.Instance.GetObject<MonoBehaviour>(sourceIid);
              if (X.Verify(mono != null))
              {
                // A missing object fails the verify, but an object that is not a RelicObject is
                // skipped silently.
                var sobject = mono as RelicObject;
                if (sobject != null)
                {
                  sobject.UpdateHasAction(localHasAction);
                }
              }
            });
          }
        }

        SAbilities.TriggerAbilities(new SActivationContext(sgame, this, Trigger.BeginPlayPhase, this));
      }
      else
      {
        SAbilities.TriggerAbilities(new SActivationContext(sgame, this, Trigger.BeginOpponentPlayPhase, this));
      }

      var activationContext = new SActivationContext(sgame, this, Trigger.DealCombatDamageToPlayer, this);
      return RemoveExpiredAbilities(ref activationContext, SCardAbility.Flags.ExpiresAtBeginningOfTurn);
    }

    /// <summary>
    /// On the owner's turn, EndPlayPhase abilities fire while the action flag is still set, and
    /// only then is the action cleared. Any stored free activations are dropped so they do not
    /// carry into the next turn. Whoever's turn it was, abilities flagged ExpiresAtEndOfTurn are
    /// removed using a trigger set covering both end-phase triggers.
    /// </summary>
    public void EndPlayPhase(SGame sgame, bool wasCurrentTurn)
    {
      if (wasCurrentTurn)
      {
        SAbilities.TriggerAbilities(new SActivationContext(sgame, this, Trigger.EndPlayPhase, this));

        this.hasAction = false;

        long freeActivations = 0L;
        ValueStoreImmutable.TryGetValue("FreePowerActivation", out freeActivations);
        // The key is removed only when a positive count is stored.
        if (freeActivations > 0L)
        {
          ValueStoreMutable.Remove("FreePowerActivation");
        }

        if (sgame.IsPresentation)
        {
          using (var presentation = new Presentation("Relic.EndPlayPhase"))
          {
            var sourceIid = this.Iid;
            var localHasAction = this.hasAction;
            presentation.Sequence(sourceIid, 0.0f, () =>
            {
              var mono = GameController.Instance.GetObject<MonoBehaviour>(sourceIid);
              if (X.Verify(mono != null))
              {
                var sobject = mono as RelicObject;
                if (sobject != null)
                {
                  sobject.UpdateHasAction(localHasAction);
                }
              }
            });
          }
        }
      }
      else
      {
        SAbilities.TriggerAbilities(new SActivationContext(sgame, this, Trigger.EndOpponentPlayPhase, this));
      }

      SActivationContext activationContext = new SActivationContext(sgame, this, new TriggerSet(Trigger.EndPlayPhase, Trigger.EndOpponentPlayPhase), this);
      RemoveExpiredAbilities(ref activationContext, SCardAbility.Flags.ExpiresAtEndOfTurn);
    }

    /// <summary>
    /// Wraps the activation context so the card's ability set can record changes. Presentation
    /// updates and change scheduling run only when the card reports a removal.
    /// </summary>
    public bool RemoveExpiredAbilities(ref SActivationContext activationContext, SCardAbility.Flags mask, ISEntity source)
    {
      AddOrRemoveAbilityContext context = new AddOrRemoveAbilityContext(ref activationContext, this);
      if (!scard.RemoveExpiredAbilities(ref context, mask, source)) { return false; }
      OnAddOrRemoveAbilities(ref context);
      return true;
    }

    /// <summary>
    /// Same removal, with the null entity as the source.
    /// </summary>
    public bool RemoveExpiredAbilities(ref SActivationContext context, SCardAbility.Flags mask) { return RemoveExpiredAbilities(ref context, mask, NullSEntity.Instance); }

    /// <summary>
    /// Uses the first ability with an Activate trigger. The out value gets its unmodified Clear
    /// mana cost, and the return adds the cached cost modifier, clamped at zero: raw 2 with
    /// modifier -3 gives max(-1, 0) = 0. An ability without a cost returns 0 but still reports its
    /// raw cost. With no Activate ability, both values are 0.
    /// </summary>
    public int CastingCostClear(SGame sgame, out int unmodifiedCastingCost)
    {
      unmodifiedCastingCost = 0;
      int modCastingCost = Abilities.GetCachedValue(CardData, CardEffect.EffectCache.ManaCastingCostClear);
      foreach (SCardAbility ability in Abilities.GetAbilities(CardData))
      {
        if (ability.Data.triggerFlags.HasTrigger(Trigger.Activate))
        {
          unmodifiedCastingCost = ability.GetManaCost(ManaType.Clear);
          if (!ability.HasCost) return 0;
          return XMath.Max(unmodifiedCastingCost + modCastingCost, 0);
        }
      }
      return 0;
    }

    /// <summary>
    /// False outside the controller's turn. Otherwise true as soon as one Activate ability passes
    /// every check in CanActivateAbility.
    /// </summary>
    public bool CanActivateAnyAbilities(SGame sgame)
    {
      if (!sgame.IsPlayersTurn(GetPlayerIdx(sgame))) return false;
      var sabilities = Abilities;
      foreach (var ability in sabilities.GetAbilities(CardData))
      {
        if (ability.Data.triggerFlags.HasTrigger(Trigger.Activate) && CanActivateAbility(sgame, ability))
          return true;
      }
      return false;
    }

    /// <summary>
    /// An Activate ability counts as used when its usedOnTurn equals the game's current turn
    /// number; outside the controller's turn this is always false.
    /// </summary>
    public bool HasUsedAbilityThisTurn(SGame sgame)
    {
      if (!sgame.IsPlayersTurn(GetPlayerIdx(sgame))) return false;
      foreach (var ability in Abilities.GetAbilities(CardData))
      {
        if (ability.Data.triggerFlags.HasTrigger(Trigger.Activate) && ability.usedOnTurn == sgame.Turn)
          return true;
      }
      return false;
    }

    /// <summary>
    /// The count lives in the card's value store under "FreePowerActivation". Reads go through the
    /// immutable store and writes through the mutable one, and the stored long is narrowed to int.
    /// Setting zero or a negative value removes the key instead of storing it.
    /// </summary>
    public int FreeActivations { get {
      {
        long freeActivations = 0L;
        ValueStoreImmutable.TryGetValue("FreePowerActivation", out freeActivations);
        return (int)freeActivations;
      }
    } set {
      if(value > 0)
      {
        ValueStoreMutable.Add("FreePowerActivation", (long)value);
      }
      else
      {
        ValueStoreMutable.Remove("FreePowerActivation");
      }
    } }

    /// <summary>
    /// Checks run cheapest first. While any free activation is stored, the cost check is skipped
    /// entirely. Once-per-turn abilities are refused when usedOnTurn matches this turn. Abilities
    /// that target graveyard cards need at least one valid graveyard target. An activation
    /// condition that evaluates to 0 blocks the ability.
    /// </summary>
    public bool CanActivateAbility(SGame sgame, SCardAbility ability)
    {
      if (!sgame.IsPlayersTurn(GetPlayerIdx(sgame))) return false;
      if (!ability.IsAlive) { return false; }
      if (!ability.IsTriggered(Trigger.Activate)) return false;
      if (FreeActivations <= 0 && !CanPayAbilityCost(ability)) return false;
      if (ability.OncePerTurn && ability.usedOnTurn == sgame.Turn) { return false; }
      if (ability.Data.targetFlags.HasAnyFlags(TargetFlagPreset.CardsInGraveyard) && !ability.HasGraveyardTargets(sgame, this, Trigger.Activate)) { return false; }
      if (ability.Data.activationConditionEval != null)
      {
        var context = new SActivationContext(sgame, this);
        if (ability.Data.activationConditionEval.Evaluate(ref context) == 0) { return false; }
      }
      return true;
    }

    public bool IsTriggeredOnTarget(SGame sgame, ISEntity target, Trigger trigger) { return scard.IsTriggeredOnTarget(sgame, target, trigger); }

    /// <summary>
    /// A null cost is always payable, and so is any cost while a free activation is stored.
    /// Otherwise energy must cover costEnergy (cost 3 with energy 2 fails), the action must still
    /// be available if the cost needs it, and the controlling player must accept the remaining
    /// cost. This uses the stored game, not a passed one.
    /// </summary>
    public bool CanPayAbilityCost(SCardAbility ability)
    {
      if (ability.Cost == null) return true;
      if (FreeActivations <= 0)
      {
        if (ability.Cost.costEnergy > Energy) return false;
        if (ability.Cost.costAction && !HasAction) return false;
        var sp = sgame.GetPlayer(GetPlayerIdx(sgame));
        if (!X.Verify(sp != null)) return false;
        if (!sp.CanPayAbilityCost(this, ability)) return false;
      }
      return true;
    }

    /// <summary>
    /// Rechecks payability before spending anything. A free activation decrements the stored count
    /// (2 becomes 1) and leaves energy and the action untouched. Otherwise the player pays first,
    /// and only after that succeeds is the action cleared and the energy reduced.
    /// </summary>
    public bool PayAbilityCost(ref SActivationContext context, SCardAbility ability, Presentation presentation)
    {
      if (ability.Cost == null) return true;
      if (!CanPayAbilityCost(ability)) return false;
      var freeActivations = FreeActivations;
      if (freeActivations > 0)
      {
        FreeActivations = freeActivations - 1;
      }
      else
      {
        var sp = sgame.GetPlayer(GetPlayerIdx(sgame));
        if (!X.Verify(sp != null)) { return false; }
        if (!X.Verify(sp.PayAbilityCost(sgame, this, ability, ref context))) { return false; }
        if (ability.Cost.costAction) { hasAction = false; }
        energy -= ability.Cost.costEnergy;
      }

      if (presentation.IsActive)
      {
        // Captured after payment so the front end shows the relic's post-payment energy and action
        // state.
        var localHasAction = HasAction;
        var localEnergy = Energy;
        presentation.Sequence(Iid, PresentationChannel.Property, 0.0f, 0.2f, () =>
        {
          var sobject = GameController.Instance.GetObject<RelicObject>(Iid);
          if (X.Verify(sobject))
          {
            sobject.UpdateEnergy(localEnergy);
            sobject.UpdateHasAction(localHasAction);
            sobject.UpdateFreeActivations(freeActivations);
          }
        });
      }

      return true;
    }

    /// <summary>
    /// Only a successful add to the card's ability set triggers the presentation update and change
    /// scheduling.
    /// </summary>
    public bool AddAbility(SCardAbility ability, ref AddOrRemoveAbilityContext context)
    {
      if (scard.abilities.AddAbility(CardData, ability, ref context))
      {
          OnAddOrRemoveAbilities(ref context);
          return true;
      }
      return false;
    }

    /// <summary>
    /// Soft removal of the ability matching this data and source; the change notification runs only
    /// if something was removed.
    /// </summary>
    public bool RemoveAbility(ref SActivationContext activationContext, CardAbilityData abilityData, IID sourceIid)
    {
      var context = new AddOrRemoveAbilityContext(ref activationContext, this);
      if (scard.abilities.RemoveAbilitySoft(CardData, abilityData, sourceIid, ref context))
      {
        OnAddOrRemoveAbilities(ref context);
        return true;
      }
      return false;
    }

    /// <summary>
    /// Suppression and unsuppression are delegated to the card's abilities for the given source and
    /// guids, and the change notification runs only when the set changes.
    /// </summary>
    public void SuppressSourcedAbilities(ref SActivationContext activationContext, IID source, HashSet<GUID> abilityGuids)
    {
      var context = new AddOrRemoveAbilityContext(ref activationContext, this);
      if (scard.abilities.SuppressSourcedAbilities(this, source, abilityGuids, ref context))
      {
        OnAddOrRemoveAbilities(ref context);
      }
    }

    public void UnsuppressSourcedAbilities(ref SActivationContext activationContext, IID source, HashSet<GUID> abilityGuids)
    {
      var context = new AddOrRemoveAbilityContext(ref activationContext, this);
      if (scard.abilities.UnsuppressSourcedAbilities(this, source, abilityGuids, ref context))
      {
        OnAddOrRemoveAbilities(ref context);
      }
    }

    public void RemoveSourcedAbilities(ref SActivationContext activationContext, IID source, HashSet<GUID> abilityGuids)
    {
      var context = new AddOrRemoveAbilityContext(ref activationContext, this);
      // Only this removal path sets the relic as the actor on the wrapped context before
      // delegating.
      context.ActivationContext.sactor = this;
      if (scard.abilities.RemoveSourcedAbilities(this, source, abilityGuids, ref context))
      {
        OnAddOrRemoveAbilities(ref context);
      }
    }


    /// <summary>
    /// Re-evaluates conditional abilities on the card and notifies only when that re-evaluation
    /// changes the ability set.
    /// </summary>
    public void UpdateConditionalAbilities(ref SActivationContext activationContext)
    {
      var context = new AddOrRemoveAbilityContext(ref activationContext, this);
      if (scard.abilities.UpdateConditionalAbilities(this, ref context))
      {
        OnAddOrRemoveAbilities(ref context);
      }
    }

    /// <summary>
    /// In presentation games, queues an overwrite of the front-end abilities with a cloned
    /// snapshot; TryGetObject lets a missing object pass without error. Change scheduling runs
    /// whether or not the game is presenting.
    /// </summary>
    void onAddOrRemoveAbilities(ref AddOrRemoveAbilityContext context)
    {
      if (context.ActivationContext.sgame.IsPresentation)
      {
        using (var presentation = new Presentation("Player.OnAddOrRemoveAbilities"))
        {
          var iid = Iid;
          var abilities = Abilities.Clone();
          presentation.Sequence(Iid, PresentationChannel.Property, 0.0f, () =>
          {
            var relicObject = GameController.Instance.TryGetObject<RelicObject>(iid);
            if (relicObject != null)
            {
              relicObject.OverwriteAbilities(abilities);
            }
          });
        }
      }

      SAbilities.TryScheduleOnAbilitiesChanged(ref context, this);
    }

    public SCardAbility[] GetAbilities()
    {
      return Abilities.GetAbilities(CardData);
    }

    /// <summary>
    /// Filtering is lazy: each ability is tested only as the caller enumerates.
    /// </summary>
    public IEnumerable<SCardAbility> GetAbilitiesTriggeredOnTargets(SActivationContext context)
    {
      foreach(SCardAbility ability in GetAbilities())
      {
        if(ability.IsTriggeredOnTarget(context))
        {
          yield return ability;
        }
      }
    }

    public override ISEntity ISEntity { get { return this; } }
    public              IID Iid { get { return iid; } private set { iid = value; } }
    public string Desc { get { return string.Format("{0} [{1}]", SCard.Name, Iid); } }
    public SGame SGame => sgame;
    public int GetPlayerIdx(SGame sgame) { return SCard.GetPlayerIdx(sgame); }
    public int GetTeamIndex(SGame sgame) { return SCard.GetTeamIndex(sgame); }
    public bool HasCard { get { return scard != null; } }
    public SCard SCard { get { return scard; } }
    public GUID CardGuid { get { return SCard.CardGuid; } }
    public CardData CardData { get { return SCard.CardData; } }
    public TargetZone Zone => TargetZone.InPlay;
    public SAbilities Abilities { get { return SCard.Abilities; } }
    public bool HasEffectFlag(CardEffectFlagSet flags) { return ISEntityExtensions.HasEffectFlag(this, flags); }
    public int Lane => -1;
    /// <summary>
    /// A missing card or any non-Path card type is targeted as a Power.
    /// </summary>
    public ActionTarget.Type ActionTargetType { get { return (scard == null || scard.CardData.type != CardType.Path) ? ActionTarget.Type.Power : ActionTarget.Type.Path; } }
    public ActionTarget BuildActionTarget() { return ActionTarget.BuildRelic(this); }
    public void OnAddOrRemoveAbilities(ref AddOrRemoveAbilityContext context) { onAddOrRemoveAbilities(ref context); }
    public int Energy { get { return energy; } set { energy = value; } }
    public bool HasAction => hasAction;
    /// <summary>
    /// Without a card, Tags is null and both value stores return their default value.
    /// </summary>
    public HashSet<string> Tags { get { return scard == null ? null : scard.Tags; } }
    public bool ImplementsValuesStore { get { return scard != null; } }
    public SValueStore ValueStoreImmutable { get { return scard == null ? default : scard.ValueStore; } }
    public SValueStore ValueStoreMutable { get { return scard == null ? default : scard.ValueStoreMutable; } }
    public string Name { get { return HasCard ? scard.CardData.name : "no card"; } }
    public string LocalizedName => Localization.Get(SCard.Name);

    /// <summary>
    /// Excluded from JSON and the checksum; OnAfterJsonDeserialize1Self sets it again after
    /// loading.
    /// </summary>
    [NonSerialized, OmitFromChecksum]
    private SGame sgame;
    [SerializeToJson]
    private IID iid;
    [SerializeToJson]
    private SCard scard;
    [SerializeToJson]
    private int energy;
    /// <summary>
    /// A relic starts with its action available until the owner's turn ends.
    /// </summary>
    [SerializeToJson]
    private bool hasAction = true;

    /// <summary>
    /// Chains CRC32 over the iid (unless IgnoreIid is set), then the card, the energy and hasAction
    /// encoded as 1.0f or 0.0f. Reordering these steps changes every resulting checksum.
    /// </summary>
    public uint Checksum(uint cur, ChecksumFlags checksumFlags)
    {
      uint checksum = cur;
      if ((checksumFlags & ChecksumFlags.IgnoreIid) == 0)
      {
        checksum = CRC32.Add((uint)iid, checksum);
      }
      checksum = scard.Checksum(checksum, checksumFlags);
      checksum = CRC32.Add((uint)energy, checksum);
      checksum = CRC32.Add(hasAction ? 1.0f : 0.0f, checksum);
      return checksum;
    }

    /// <summary>
    /// Follows the same CRC32 sequence as Checksum and logs energy and hasAction with the running
    /// checksum in hex. The two methods must stay in step for the printed values to match.
    /// </summary>
    public uint Print(StringBuilder strb, uint cur, ChecksumFlags checksumFlags)
    {
      uint checksum = cur;
      if ((checksumFlags & ChecksumFlags.IgnoreIid) == 0)
      {
        checksum = CRC32.Add((uint)iid, checksum);
      }
      checksum = scard.Print(strb, checksum, checksumFlags);
      checksum = CRC32.Add((uint)energy, checksum);
      strb.AppendFormat("energy: {0} [{1:x}]\n", energy, checksum);
      checksum = CRC32.Add(hasAction ? 1.0f : 0.0f, checksum);
      strb.AppendFormat("hasAction: {0} [{1:x}]\n", hasAction, checksum);
      return checksum;
    }

    /// <summary>
    /// Without a card, the name reads "UnknownRelic" and the guid is formatted from null.
    /// </summary>
    public override string ToString()
    {
      string cardName = "UnknownRelic";
      object cardGuid = null;
      if (scard != null)
      {
        cardName = scard.Name;
        cardGuid = scard.CardGuid;
      }
      return string.Format("SRelic({0}[{1}])@{2}", cardName, cardGuid, iid);
    }

    public void OnBeforeJsonSerialize(Json.OptionFlags flags)
    {
    }

    public void OnAfterJsonDeserialize(Json.OptionFlags flags)
    {
    }

    /// <summary>
    /// First deserialization pass. It rejects an iid already registered, a card controlled by
    /// another player, or a null card. The card's zone is forced to InPlay before the card's own
    /// pass runs. Only after every check passes are the game reference restored and the entity
    /// registered.
    /// </summary>
    public bool OnAfterJsonDeserialize1Self(SGame sgame, SPlayer splayer)
    {
      if (!X.Verify(sgame.GetEntity<SEntity>(Iid) == null, "Game state deserialization relic Iid duplication")) { return false; }
      if (!X.Verify(GetPlayerIdx(sgame) == splayer.Index, "Game state deserialization relic controller mismatch")) { return false; }
      if (!X.Verify(scard != null, "Game state deserialization relic null scard")) { return false; }
      scard.Zone = TargetZone.InPlay;
      if (!scard.OnAfterJsonDeserialize1Self(sgame, this, sgame.AllPlayersRevealedFlags, sgame.AllPlayersRevealedFlags)) { return false; }
      this.sgame = sgame;
      sgame.RestoreEntity(Iid, this);
      return true;
    }

    /// <summary>
    /// Second pass, after every entity has been restored; all of it is delegated to the card.
    /// </summary>
    public bool OnAfterJsonDeserialize2Post(SGame sgame, SPlayer splayer)
    {
      if (!scard.OnAfterJsonDeserialize2Post(sgame, this)) { return false; }
      return true;
    }
  }

  /// <summary>
  /// Relic catalog built from the card database: path and power lists, one default of each, and the
  /// RelicData for each card guid.
  /// </summary>
  [Serializable]
  public class RelicsData
  {
    public Dictionary<GUID, RelicData> ByCardGuid = new Dictionary<GUID, RelicData>();
    public CardData DefaultPath;
    public CardData DefaultPower;
    public List<CardData> Paths = new List<CardData>();
    public List<CardData> Powers = new List<CardData>();

    public bool IsDefaultRelic(GUID cardGuid)
    {
      if (DefaultPath != null && DefaultPath.guid == cardGuid) return true;
      if (DefaultPower != null && DefaultPower.guid == cardGuid) return true;
      return false;
    }

    /// <summary>
    /// Only path and power cards are recorded. A visible card with sortOrdering 0 becomes the
    /// default for its type; if several qualify, the last one processed wins.
    /// </summary>
    public void PostProcess(CardData cardData)
    {
      if (cardData.type != CardType.Path && cardData.type != CardType.Power) return;
      if (cardData.type == CardType.Path)
      {
        Paths.Add(cardData);
        if (cardData.sortOrdering == 0 && !cardData.Hide)
          DefaultPath = cardData;
      }
      else if (cardData.type == CardType.Power)
      {
        Powers.Add(cardData);
        if (cardData.sortOrdering == 0 && !cardData.Hide)
          DefaultPower = cardData;
      }
    }

    /// <summary>
    /// Sorts both lists by ascending sortOrdering, then matches each card to a RelicDatabase entry
    /// by card name. Cards without an entry log a warning and are left out of the map.
    /// Dictionary.Add throws on a duplicate guid, so this pass can run only once.
    /// </summary>
    public void PostProcess(RelicDatabase relicdb)
    {
      Util.Algorithm.InsertionSort(Paths, (a, b) => a.sortOrdering - b.sortOrdering);
      Util.Algorithm.InsertionSort(Powers, (a, b) => a.sortOrdering - b.sortOrdering);

      foreach (var path in Paths)
      {
        var entry = relicdb.data.Find(entry2 => entry2.cardname == path.name);
        if (XDebug.VerifyWarn(entry != null, "Failed to find entry for path card {0} in RelicDb.", path.name))
        {
          ByCardGuid.Add(path.guid, entry);
        }
      }
      foreach (var power in Powers)
      {
        var entry = relicdb.data.Find(entry2 => entry2.cardname == power.name);
        if (XDebug.VerifyWarn(entry != null, "Failed to find entry for path card {0} in RelicDb.", power.name))
        {
          ByCardGuid.Add(power.guid, entry);
        }
      }
    }

    /// <summary>
    /// Holds the same default guids as GetDefaultEquipped, path before power, but in a set.
    /// </summary>
    public HashSet<GUID> GetDefaultUnlocked()
    {
      var result = new HashSet<GUID>();
      if (DefaultPath != null) result.Add(DefaultPath.guid);
      if (DefaultPower != null) result.Add(DefaultPower.guid);
      return result;
    }

    public List<GUID> GetDefaultEquipped()
    {
      var result = new List<GUID>();
      if (DefaultPath != null) result.Add(DefaultPath.guid);
      if (DefaultPower != null) result.Add(DefaultPower.guid);
      return result;
    }

    /// <summary>
    /// A deck equips a path and a power: the default of each type it lacks is added.
    /// </summary>
    public static void CheckDefaultEquippedPlayerModifiers(ref List<GUID> playerModifiers)
    {
      // A type counts as covered when any listed guid resolves to card data of that type. Unknown
      // guids resolve to null and cover nothing. For example, a list holding only a power gets the
      // default path appended.
      var cardDb = MTSingleton<CardDatabase>.Instance;
      if (playerModifiers == null)
        playerModifiers = new List<GUID>();
      foreach (var relic in new[] { cardDb.Relics.DefaultPath, cardDb.Relics.DefaultPower })
      {
        if (relic != null && !playerModifiers.Exists(guid => cardDb.GetCardData(guid)?.type == relic.type))
          playerModifiers.Add(relic.guid);
      }
    }

    /// <summary>
    /// Returns null for guids that were not mapped, including relics skipped for having no database
    /// entry.
    /// </summary>
    public RelicData GetRelicData(GUID cardGuid)
    {
      RelicData data;
      if (ByCardGuid.TryGetValue(cardGuid, out data))
      {
        return data;
      }
      return null;
    }
  }
}
