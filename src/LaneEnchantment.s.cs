/*
 * Models a non-card entity that sits in a lane and wraps exactly one SCard, taking its name,
 * abilities, tags and value store from that card. The constructor links the card to this entity
 * and registers the entity with the SGame. Each ability change builds an AddOrRemoveAbilityContext
 * and lets the card apply it. When the card reports success, onAddOrRemoveAbilities schedules the
 * abilities-changed handling, and in a presentation game it queues a step that updates the client
 * LaneEnchantment. Checksum and Print hash the same fields in the same order. JSON loading runs in
 * two phases, OnAfterJsonDeserialize1Self and then OnAfterJsonDeserialize2Post.
 */
using BrisaTec;
using BrisaTec.Util;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Sample non-card entity located in a lane.
    /// </summary>
    [Serializable]
    public class SLaneEnchantment : SEntity, ISEntity
    {
        /// <summary>
        /// Kept out of checksums. Constructor, Clone and deserialization phase one each set it.
        /// </summary>
        [OmitFromChecksum]
        private SGame sgame;
        public IID iid;
        public SCard scard;

        /// <summary>
        /// Team index of the controlling side. GetTeamIndex, TeamIndex and Team all read it.
        /// Checksum and Print hash it as a byte, so only its low 8 bits affect the crc.
        /// </summary>
        [SerializeToJson]
        private int controller;  // team index

        public override ISEntity ISEntity { get { return this; } }

        public IID Iid { get { return iid; } }

        public string Desc { get { return string.Format("SLaneEnchantment [{0} (IID:{1})]", Name, Iid); } }

        /// <summary>
        /// Asks the game to map the controlling team and lane to a player index. It passes
        /// PreviousOrCurrentLane, so the lookup still has a lane once the enchantment is out of
        /// play.
        /// </summary>
        public int GetPlayerIdx(SGame sgame)
        {
            return sgame.getPlayerIdx(ActionTarget.Type.LaneEnchantment, controller, PreviousOrCurrentLane);
        }

        public int GetTeamIndex(SGame sgame)
        {
            return controller;
        }

        public bool HasCard { get { return true; } }
        public SCard SCard { get { return scard; } }
        public GUID CardGuid { get { return scard.Guid; } }
        public CardData CardData { get { return scard.CardData; } }
        public TargetZone Zone { get { return TargetZone.InPlay; } }
        public SAbilities Abilities { get { return scard.Abilities; } }
        public SCardAbility.Flags AbilityFlags { get { return Abilities.GetAbilityFlags(CardData); } }

        public int lane = -1;  // 0 through 4, 10 through 19, or -1 out of play, -2 truesight lane
        // SLaneEnchantment always has a card, and its SCard belongs to the owner's deck.

        public int Lane { get { return lane; } }
        /// <summary>
        /// Moves negative lane codes into a non-negative range by adding 20. For example, -1 (out
        /// of play) gives 19 and -2 (truesight lane) gives 18, while lanes 0 and above pass through
        /// unchanged.
        /// </summary>
        public int PreviousOrCurrentLane
        {
            get 
            {
                if (lane < 0)
                    return lane + 20;
                return lane; 
            }
        }

        public ActionTarget.Type ActionTargetType { get { return ActionTarget.Type.LaneEnchantment; } }

        public ActionTarget BuildActionTarget()
        {
            return ActionTarget.BuildLaneEnchantment(this);
        }

        public void OnAddOrRemoveAbilities(ref AddOrRemoveAbilityContext context)
        {
            onAddOrRemoveAbilities(ref context);
        }

        /// <summary>
        /// True only while a card is attached. The two value-store getters below return a default
        /// SValueStore when there is no card.
        /// </summary>
        public bool ImplementsValuesStore
        {
            get { return scard != null; }
        }

        public SValueStore ValueStoreImmutable
        {
            get { return scard == null ? default(SValueStore) : scard.ValueStore; }
        }

        public SValueStore ValueStoreMutable
        {
            get { return scard == null ? default(SValueStore) : scard.ValueStoreMutable; }
        }

        public string Name { get { return scard.CardData.name; } }

        public SGame SGame { get { return sgame; } }

        public int TeamIndex
        {
            get { return controller; }
            set { controller = value; }
        }
        public STeam Team { get { return sgame.GetTeam(controller); } }
        /// <summary>
        /// Reports -1 without a card. Otherwise it is the owner recorded on the card, which is read
        /// separately from the controller team index.
        /// </summary>
        public int OwnerIndex { get { return scard == null ? -1 : scard.owner; } }
        public bool HasEffectFlag(CardEffectFlagSet flags) { return ISEntityExtensions.HasEffectFlag(this, flags); }

        /// <summary>
        /// Without a card, returns the default for the cache slot, taken from EffectCacheDefaults
        /// indexed by the enum's integer value.
        /// </summary>
        public int GetCachedValue(CardEffect.EffectCache cacheIndex)
        {
            return scard == null ? CardEffect.EffectCacheDefaults[(int)cacheIndex] : scard.GetCachedValue(cacheIndex);
        }
        public HashSet<string> Tags { get { return SCard.Tags; } }

        public bool IsEphemeral { get { return scard.IsEphemeral; } }
        public bool IsPawn { get { return scard.IsPawn; } }

        /// <summary>
        /// Only real lanes, 0 and above, count as alive. Out of play (-1) and the truesight lane
        /// (-2) do not.
        /// </summary>
        public bool IsAlive
        {
            get { return lane >= 0; }
        }

        /// <summary>
        /// Leaves every field at its default. Clone fills them in directly afterwards.
        /// </summary>
        private SLaneEnchantment() { }

        /// <summary>
        /// The iid must be assigned before setSCard, because setSCard writes Iid into the card's
        /// ParentEntityIid. The lane stays -1 until it is set elsewhere.
        /// </summary>
        public SLaneEnchantment(SGame sgame, IID iid, SCard scard, int teamIndex)
        {
            this.sgame = sgame;
            this.iid = iid;
            setSCard(scard);
            this.controller = teamIndex;

            sgame.AddEntity(iid, this);
        }

        /// <summary>
        /// Valid only when the enchantment exists and SCard.IsValid accepts its card.
        /// </summary>
        public static bool IsValid(SLaneEnchantment enchantment)
        {
            return enchantment != null && SCard.IsValid(enchantment.scard);
        }

        /// <summary>
        /// Detaches any previous card by clearing its parent link, then links the new card to this
        /// entity's IID and moves it to the InPlay zone. A null value just leaves the enchantment
        /// without a card.
        /// </summary>
        private void setSCard(SCard value)
        {
            if (scard != null)
            {
                scard.ParentEntityIid = IID.Invalid;
            }
            scard = value;
            if (scard != null)
            {
                scard.ParentEntityIid = Iid;
                scard.Zone = TargetZone.InPlay;
            }
        }

        /// <summary>
        /// Clones the card into the target game first and returns null if that fails. The clone
        /// assigns scard directly instead of calling setSCard, so the card's parent link and zone
        /// are not rewritten. The clone is registered with AddEntityClone only when a target game
        /// is given.
        /// </summary>
        public SLaneEnchantment Clone(SGame sgame)
        {
            SCard scard = this.scard.Clone(sgame);
            if (!XDebug.Verify(scard != null))
                return null;
            SLaneEnchantment clone = new SLaneEnchantment();
            clone.sgame = sgame;
            clone.iid = iid;
            clone.scard = scard;
            clone.controller = controller;
            clone.lane = lane;
            if (sgame != null)
                sgame.AddEntityClone(iid, clone);
            return clone;
        }

        /// <summary>
        /// Hashes the IID (unless IgnoreIid is set), the card, the controller as a byte and then
        /// the lane as uint. Lane -1 is hashed as 4294967295. Print must follow this exact order
        /// for its final crc to match.
        /// </summary>
        public uint Checksum(uint crc, ChecksumFlags checksumFlags)
        {
            if ((checksumFlags & ChecksumFlags.IgnoreIid) == 0)
                crc = CRC32.Add((uint)Iid, crc);
            crc = scard.Checksum(crc, checksumFlags);
            crc = CRC32.Add((byte)controller, crc);
            crc = CRC32.Add((uint)lane, crc);
            return crc;
        }

        /// <summary>
        /// Writes each field together with the running crc, in hex, after that field is added. The
        /// order matches Checksum, so a mismatch between two games can be traced to the first field
        /// that differs.
        /// </summary>
        public uint Print(StringBuilder strb, uint crc, ChecksumFlags checksumFlags)
        {
            if ((checksumFlags & ChecksumFlags.IgnoreIid) == 0)
                strb.AppendFormat("iid: {0} [{1:x}]\n", (uint)Iid, crc = CRC32.Add((uint)Iid, crc));
            crc = scard.Print(strb, crc, checksumFlags);
            strb.AppendFormat("controller: {0} [{1:x}]\n", controller, crc = CRC32.Add((byte)controller, crc));
            strb.AppendFormat("lane: {0} [{1:x}]\n", lane, crc = CRC32.Add((uint)lane, crc));
            return crc;
        }

        /// <summary>
        /// Copies every value into locals before queueing, because the sequence runs later and must
        /// show the state at call time. It also clones the abilities, so later server changes do
        /// not leak into the presentation.
        /// </summary>
        public void Present(SGame sgame, Presentation presentation)
        {
            int playerIndex = GetPlayerIdx(sgame);
            IID cardIid = SCard.Iid;
            CardData cardData = SCard.CardData;
            IID enchantmentIid = Iid;
            int lane = Lane;
            BurnState burnState = SCard.BurnState;
            UInt32 revealed = SCard.revealed;
            UInt32 revealedStealth = SCard.revealedStealth;
            CardFlags cardFlags = SCard.Flags;
            SAbilities laneAbilities = Abilities.Clone();

            presentation.Sequence(enchantmentIid, 0f,
                () =>
                {
                    // Builds a client card, places it InPlay but inactive, records it with the
                    // card tracker, and attaches it to the player's lane. The snapshot abilities
                    // are then applied to the resulting enchantment's card.
                    Player p = GameController.GetPlayer(playerIndex);
                    Card c = Card.Instantiate(cardData);
                    if (XDebug.Verify(p != null && c != null))
                    {
                        c.Init(cardIid, cardData, burnState, playerIndex, cardFlags, revealed, revealedStealth, false, true);
                        c.SetState(CardState.InPlay);
                        c.SetActive(false);
                        GameController.TrackCard(p.Index, playerIndex, c.Iid, c.CardGuid, c.BurnState, c.CardFlags, c.RevealedAndRevealedStealthFlags, CardTracker.TrackedZone.InPlay);
                        LaneEnchantment laneEnchantment = p.Enchant(enchantmentIid, c, p.GetLaneByIndex(lane));
                        if (XDebug.Verify(laneEnchantment != null && laneEnchantment.Card != null))
                        {
                            laneEnchantment.Card.OverwriteAbilities(laneAbilities);
                        }
                    }
                }
            );
        }

        /// <summary>
        /// Called when this lane enchantment's abilities have been added or removed.
        /// Schedules the ability change and updates the presentation.
        /// </summary>
        /// <param name="context">Context of the ability change.</param>
        private void onAddOrRemoveAbilities(ref AddOrRemoveAbilityContext context)
        {
            // Scheduling the abilities-changed handling happens in every game. The presentation
            // step is added only when the game is a presentation game.
            SGame sgame = context.ActivationContext.sgame;
            SAbilities.TryScheduleOnAbilitiesChanged(ref context, this);

            if (sgame.IsPresentation)
            {
                using (Presentation presentation = new Presentation("LaneEnchantment.onAddOrRemoveAbilities"))
                {
                    IID laneEnchantmentIid = Iid;
                    // Takes snapshots of the abilities and the condition-eval GUID sets now, so
                    // the delayed step uses the values from this change.
                    SAbilities enchantmentAbilities = Abilities.Clone();
                    HashSet<GUID> addedConditionEvalAbilities = context.AddedConditionEvalAbilities;
                    HashSet<GUID> removedConditionEvalAbilities = context.RemovedConditionEvalAbilities;

                    presentation.Sequence(laneEnchantmentIid, PresentationChannel.Property, 0f,
                        () =>
                        {
                            // Finds the client object by IID. Condition-eval effects still play
                            // when the object has no card, and only the ability overwrite is
                            // skipped.
                            LaneEnchantment laneEnchantment = SceneSingleton<GameController>.Instance.GetObject<LaneEnchantment>(laneEnchantmentIid);
                            if (XDebug.Verify(laneEnchantment != null))
                            {
                                if (laneEnchantment.Card != null)
                                {
                                    laneEnchantment.OverwriteAbilities(enchantmentAbilities);
                                    laneEnchantment.Card.OnAddOrRemoveAbilities(null);
                                }

                                CardAbilities.TryPlayConditionEvalAbilitiesFx(addedConditionEvalAbilities, laneEnchantment, true);
                                CardAbilities.TryPlayConditionEvalAbilitiesFx(removedConditionEvalAbilities, laneEnchantment, false);
                            }
                        }
                    );
                }
            }
        }

        /// <summary>
        /// The card applies the change itself. The shared handler runs only when the card reports
        /// success, so a false result schedules nothing and presents nothing.
        /// </summary>
        public bool AddAbility(ref SActivationContext activationContext, SCardAbility ability)
        {
            AddOrRemoveAbilityContext context = new AddOrRemoveAbilityContext(ref activationContext, this);
            if (!scard.AddAbility(ability, ref context))
                return false;
            OnAddOrRemoveAbilities(ref context);
            return true;
        }

        public bool RemoveAbility(ref SActivationContext activationContext, CardAbilityData abilityData, IID sourceIid)
        {
            AddOrRemoveAbilityContext context = new AddOrRemoveAbilityContext(ref activationContext, this);
            if (!scard.RemoveAbility(abilityData, sourceIid, ref context))
                return false;
            OnAddOrRemoveAbilities(ref context);
            return true;
        }

        public bool RemoveExpiredAbilities(ref SActivationContext activationContext, SCardAbility.Flags mask, ISEntity source)
        {
            AddOrRemoveAbilityContext context = new AddOrRemoveAbilityContext(ref activationContext, this);
            if (!scard.abilities.RemoveExpiredAbilities(mask, source, ref context))
                return false;
            OnAddOrRemoveAbilities(ref context);
            return true;
        }

        /// <summary>
        /// Uses NullSEntity.Instance as the source for callers that have no specific source entity.
        /// </summary>
        public bool RemoveExpiredAbilities(ref SActivationContext activationContext, SCardAbility.Flags mask)
        {
            return RemoveExpiredAbilities(ref activationContext, mask, NullSEntity.Instance);
        }

        /// <summary>
        /// Add temporary abilities that exist while in opponent's threat zone to card of this entity.
        /// </summary>
        public bool AddMovingIntoRangeAbilities(ref SActivationContext context)
        {
            // A separate context variable is needed because the parameter is already named
            // context. The added abilities are temporary, for as long as the enchantment is in the
            // opponent's threat zone.
            AddOrRemoveAbilityContext context2 = new AddOrRemoveAbilityContext(ref context, this);
            if (!scard.abilities.AddMovingIntoRangeAbilities(ref context2))
                return false;
            OnAddOrRemoveAbilities(ref context2);
            return true;
        }

        public void SuppressSourcedAbilities(ref SActivationContext activationContext, IID source, HashSet<GUID> abilityGuids)
        {
            AddOrRemoveAbilityContext context = new AddOrRemoveAbilityContext(ref activationContext, this);
            // Unlike the add and remove methods above, this method and the two below call the
            // private handler directly and return no result.
            if (!scard.abilities.SuppressSourcedAbilities(this, source, abilityGuids, ref context))
                return;
            onAddOrRemoveAbilities(ref context);
        }

        public void UnsuppressSourcedAbilities(ref SActivationContext activationContext, IID source, HashSet<GUID> abilityGuids)
        {
            AddOrRemoveAbilityContext context = new AddOrRemoveAbilityContext(ref activationContext, this);
            if (!scard.abilities.UnsuppressSourcedAbilities(this, source, abilityGuids, ref context))
                return;
            onAddOrRemoveAbilities(ref context);
        }

        public void RemoveSourcedAbilities(ref SActivationContext activationContext, IID source, HashSet<GUID> abilityGuids)
        {
            AddOrRemoveAbilityContext context = new AddOrRemoveAbilityContext(ref activationContext, this);
            // Sets the acting entity on this context copy to the enchantment before the card
            // removes the sourced abilities.
            context.ActivationContext.sactor = this;

            if (!scard.abilities.RemoveSourcedAbilities(this, source, abilityGuids, ref context))
                return;
            onAddOrRemoveAbilities(ref context);
        }

        /// <summary>
        /// Can this enchantment new fully activate the given ability?
        /// Determines if this enchantment has sufficient ep, and if the ability is OncePerTurn, 
                        /// that it has not already been activated this turn. Used to determine if a green highlight appears around the ability icon.
        /// </summary>
        /// <param name="gs"></param>
        /// <param name="player"></param>
        /// <param name="ability"></param>
        /// <param name="abilityIndex"></param>
        /// <returns></returns>
        public bool CanActivateAbility(SGame gs, SPlayer player, SCardAbility ability, int abilityIndex)
        {
            // Each check can reject on its own. The once-per-turn test compares the turn the
            // ability was last used with the game's current turn.
            if (!ability.IsAlive)
                return false;
            if (!ability.IsTriggered(Trigger.Activate))
                return false;
            if (!CanPayAbilityCost(ability))
                return false;
            if (!player.CanPayAbilityCost(this, ability))
                return false;
            if (ability.OncePerTurn && ability.usedOnTurn == gs.Turn)
                return false;
            return true;
        }

        /// <summary>
        /// Determines if an enchantment has the EP necessary to cover the cost of the given ability.
        /// </summary>
        /// <param name="ability"></param>
        /// <returns></returns>
        public bool CanPayAbilityCost(SCardAbility ability)
        {
            SCardAbilityCost cost = ability.Cost;
            return true;
        }

        /// <summary>
        /// Called by SPlayer.BeginPlayPhase(). 
        /// All lane enchantments belonging to player activate their Trigger.BeginPlayPhase ability (if active turn),
        /// or Trigger.BeginOpponentPlayPhase ability (if opponent turn).
        /// </summary>
        /// <param name="sgame"></param>
        /// <param name="activeTurn">Whether it is the active turn of the enchantment's player.</param>
        /// <returns></returns>
        public bool BeginPlayPhase(SGame sgame, bool activeTurn)
        {
            // Fires the active-turn or opponent-turn trigger first, then strips abilities that
            // expire at the beginning of the turn.
            if (activeTurn)
                SAbilities.TriggerAbilities(new SActivationContext(sgame, this, Trigger.BeginPlayPhase, this));
            else
                SAbilities.TriggerAbilities(new SActivationContext(sgame, this, Trigger.BeginOpponentPlayPhase, this));

            SActivationContext context = new SActivationContext(sgame, this, Trigger.DealCombatDamageToPlayer, this);
            // The method returns the expiry removal's result, not anything from the trigger step.
            return RemoveExpiredAbilities(ref context, SCardAbility.Flags.ExpiresAtBeginningOfTurn);
        }

        /// <summary>
        /// Called by SPlayer.EndPlayPhase(). 
        /// All lane enchantments belonging to player activate their Trigger.EndPlayPhase ability (if active turn),
        /// or Trigger.EndOpponentPlayPhase ability (if opponent turn).
        /// </summary>
        /// <param name="sgame"></param>
        /// <param name="isActiveTurn">Whether it is the active turn of the enchantment's player.</param>
        public void EndPlayPhase(SGame sgame, bool isActiveTurn)
        {
            if (isActiveTurn)
                SAbilities.TriggerAbilities(new SActivationContext(sgame, this, Trigger.EndPlayPhase, this));
            else
                SAbilities.TriggerAbilities(new SActivationContext(sgame, this, Trigger.EndOpponentPlayPhase, this));

            // The context carries both end-of-phase triggers whichever turn it is. The removal
            // result is not used.
            SActivationContext context = new SActivationContext(sgame, this, new TriggerSet(Trigger.EndPlayPhase, Trigger.EndOpponentPlayPhase), this);
            RemoveExpiredAbilities(ref context, SCardAbility.Flags.ExpiresAtEndOfTurn);
        }

        private void removeInPlayAbilities(ref AddOrRemoveAbilityContext context)
        {
            // The card removes the abilities, and the shared handler then schedules the change and
            // presents it.
            scard.RemoveInPlayAbilities(ref context);
            OnAddOrRemoveAbilities(ref context);
        }

        public bool ReturnFromPlay(SActivationContext activationContext)
        {
            if (!HasCard)
                return false;

            // Detaches the enchantment from its team's lane while GetPlayerIdx can still resolve
            // it. Ability removal and unregistering the entity from the game follow in that order.
            activationContext.sgame.GetPlayer(GetPlayerIdx(activationContext.sgame)).
                Team.RemoveEnchantmentFromLane(this);

            AddOrRemoveAbilityContext context = new AddOrRemoveAbilityContext(ref activationContext, this);
            removeInPlayAbilities(ref context);
            activationContext.sgame.RemoveEntity(Iid);

            if (activationContext.sgame.IsPresentation)
            {
                using (Presentation presentation = new Presentation("LaneEnchantment.ReturnFromPlay"))
                {
                    IID laneEnchantmentIid = Iid;
                    IID cardIid = SCard.Iid;
                    // Snapshots the abilities that remain after the in-play ones are removed, so
                    // the client object receives that reduced set.
                    var postReturnAbilities = Abilities.Clone();
                    presentation.Sequence(iid, 0f, 0f,
                        () =>
                        {
                            LaneEnchantment laneEnchantment = SceneSingleton<GameController>.Instance.GetObject<LaneEnchantment>(laneEnchantmentIid);
                            if (XDebug.Verify(laneEnchantment != null))
                            {
                                laneEnchantment.ReturnFromPlay(postReturnAbilities);
                            }
                        }
                    );
                }
            }
            return true;
        }

        /// <summary>
        /// Each check returns false on failure, before the game reference is set and before the
        /// entity is restored. The card is forced InPlay and loaded first. Then the IID must not
        /// already be registered, the controller must match the player's team, and the player's
        /// lane slot must hold this very object.
        /// </summary>
        public bool OnAfterJsonDeserialize1Self(SGame sgame, SPlayer splayer)
        {
            if (!XDebug.Verify(scard != null, "Lane enchantment deserialization null scard"))
                return false;

            scard.Zone = TargetZone.InPlay;
            if (!scard.OnAfterJsonDeserialize1Self(sgame, this, sgame.AllPlayersRevealedFlags, sgame.AllPlayersRevealedFlags))
                return false;

            if (!XDebug.Verify(sgame.GetEntity<SEntity>(Iid) == null, "Lane enchantment deserialization Iid duplication"))
                return false;

            if (!XDebug.Verify(controller == sgame.GetTeamIndex(splayer.Index), "Lane enchantment deserialization controller mismatch"))
                return false;

            if (!XDebug.Verify((object)splayer.OwnLanes.GetEnchantment(lane) == this, "Lane enchantment deserialization lane mismatch"))
                return false;

            this.sgame = sgame;
            sgame.RestoreEntity(Iid, this);

            return true;
        }

        public bool OnAfterJsonDeserialize2Post(SGame sgame, SPlayer splayer)
        {
            // Phase two only delegates to the card, passing this entity as its parent.
            if (!scard.OnAfterJsonDeserialize2Post(sgame, this))
                return false;
            return true;
        }

        public override string ToString()
        {
            // Falls back to GUID.Invalid when there is no card.
            GUID cardGuid = GUID.Invalid;
            if (SCard != null)
                cardGuid = SCard.Guid;
            return string.Format("SLaneEnchantment({0}[{1}])@{2}", Name ?? "(null)", cardGuid, Iid);
        }
    }
}
