/*
 * Removes things from play and resolves creature attacks on the simulated game state (SGame),
 * then, when the game is in presentation mode, schedules matching view animations. The pattern
 * repeats throughout: a Simulate or validation step changes the state first and returns an error
 * string (null on success). Only after it succeeds is a Presentation built and sequences queued.
 * Their callbacks look up view objects (Creature, Card, Player, LaneEnchantment) by IID and
 * animate from values captured before the callback was queued. Banish dispatches on entity type to
 * the enchantment, player modifier, hand/graveyard card or library card paths, or to killCreature
 * for creatures. ResolveAttack and ResolveAttackPlayer share one order of steps: validate, consume
 * the action, reveal stealth, run pre-combat, present, then resolve combat.
 */
using System.Collections.Generic;
using System.Linq;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public partial class GameSimulator
    {
        #region Priviate/C# can see from other instances of this class, but not from outside of this class

        /// <summary>
        /// Any error from SimulateDestroyEnchantment stops the method before anything is presented,
        /// so the view is only animated for a removal the simulation accepted.
        /// </summary>
        static string destroyEnchantment(SGame sgame, SLaneEnchantment slaneEnchantment, bool banish = false)
        {
            string error = SimulateDestroyEnchantment(sgame, slaneEnchantment, banish);

            if (error != null)
                return error;

            if (sgame.IsPresentation)
            {
                using (Presentation presentation = Presentation.Build(sgame, "GameSimulator.destroyEnchantment"))
                {
                    SPlayer controller = sgame.players[slaneEnchantment.GetPlayerIdx(sgame)];
                    // Ephemeral enchantments take the banish path even when banish is false, so
                    // they never reach the graveyard.
                    bool removeFromPlay = banish || slaneEnchantment.IsEphemeral;
                    int controllerIdx = controller.Index;
                    IID echantmentIid = slaneEnchantment.Iid;
                    // The abilities are cloned now, so the graveyard card is given this snapshot
                    // rather than whatever the simulation holds when the callback runs.
                    SAbilities abilities = slaneEnchantment.Abilities.Clone();

                    // The graveyard case adds the graveyard time on top of the fade. For example,
                    // with a fade of 0.5 and a graveyard time of 0.3, the length is 0.5 + 0.3 +
                    // 0.1 = 0.9 seconds, but only 0.6 when banished.
                    float enchFadeLength = GameDatabase.Instance.uiData.LaneEnchFadePeriod + (removeFromPlay ? 0 : GameDatabase.Instance.uiData.GraveyardAddTimeSec) + 0.1f;

                    presentation.Sequence(echantmentIid, PresentationChannel.Position, 0, enchFadeLength,

                        () =>
                        {
                            Player playerController = GameController.GetPlayer(controllerIdx);
                            LaneEnchantment laneEnch = GameController.Instance.GetObject<LaneEnchantment>(echantmentIid);

                            // If either view object cannot be found, the callback does nothing and
                            // the simulation result stands unanimated.
                            if (laneEnch != null && playerController != null)
                            {
                                if (removeFromPlay)
                                {
                                    laneEnch.BanishFromGame();
                                }
                                else
                                {
                                    // The enchantment is taken out of its lane before its
                                    // abilities are overwritten and it is moved to the graveyard.
                                    playerController.RemoveEnchantmentFromLane(laneEnch);
                                    laneEnch.OverwriteAbilities(abilities);
                                    laneEnch.SendToGraveyard();
                                }
                            }
                        });
                }
            }

            return null;
        }

        /** Destroys a player modifier and shifts the rest in the stack
         * @param toDestroy - pass null, ownership is taken of the array */
        public static string SimulateDestroyPlayerModifier(SGame sgame, SPlayerModifier splayerModifier, bool banish, bool destroyStack, ref List<SPlayerModifier.PlayerModifierToDestroy> toDestroy)
        {
            // A null modifier is a no-op that returns null and leaves toDestroy as it was.
            if (splayerModifier != null)
            {
                // The modifier stacked beneath this one is read before anything is removed,
                // because it is reinstalled into the same slot once this one is gone.
                SPlayerModifier subEntity = splayerModifier.SubEntity as SPlayerModifier;
                int playerModifierSlot = splayerModifier.SlotIndex;
                SPlayer controller = sgame.players[splayerModifier.GetPlayerIdx(sgame)];

                if (controller == null)
                    return "SimulateDestroyPlayerModifier() null controller";
                // The slot index must be valid in both the slot list and the modifier list. The
                // next check also requires the modifier to be the one currently in that slot, so
                // only the top of a stack can be destroyed here.
                if (!XDebug.Verify(controller.PlayerModifierSlots.IsValidIdx(playerModifierSlot) && controller.PlayerModifiers.IsValidIdx(playerModifierSlot)))
                    return "SimulateDestroyPlayerModifier() slot index invalid.";
                if (!XDebug.Verify(controller.PlayerModifiers[playerModifierSlot] == splayerModifier))
                    return "SimulateDestroyPlayerModifier() player modifier was not top of stack";

                // A modifier whose action target type is not PlayerModifier is always banished,
                // which also keeps the Death trigger out of the set below.
                if (splayerModifier.ActionTargetType != ActionTarget.Type.PlayerModifier)
                    banish = true;

                // LeavePlay always fires, and Death is added only when not banishing. For example,
                // banish=false gives {LeavePlay, Death}, while a non-PlayerModifier target gives
                // {LeavePlay} alone.
                TriggerSet situationalTriggers = new TriggerSet(Trigger.LeavePlay);
                if (!banish)
                    situationalTriggers |= Trigger.Death;

                // Triggers run before the slot is cleared or the card moved, so the abilities
                // still see the modifier in play. A failure returns before any state has been
                // removed.
                string error = SAbilities.TriggerAbilities(new SActivationContext(sgame, splayerModifier, situationalTriggers, splayerModifier));
                if (error != null)
                    return "invalid OnDeath action: " + error;

                // The list is created on first use. Each destroyed modifier is appended with a
                // clone of its abilities, top of stack first, for the presentation to replay
                // later.
                toDestroy = XList.GetAndCreateIfNull(ref toDestroy);
                toDestroy.Add(new SPlayerModifier.PlayerModifierToDestroy(splayerModifier.Iid, splayerModifier.Abilities.Clone()));

                // The slot is emptied before the card leaves play and before the entity is removed
                // from the game.
                controller.SetPlayerModifier(sgame, null, playerModifierSlot);

                SCard enchantingSCard = splayerModifier.SCard;
                // Unlike the banish flag passed on to recursion, removeFromPlay also covers
                // ephemeral modifiers for this one entry.
                bool removeFromPlay = banish || splayerModifier.IsEphemeral;

                // When populating on reload, the card tracker is told whether the card ended up
                // banished or in the graveyard, using the same choice as the branch below.
                if (sgame.IsPopulateOnReload && enchantingSCard != null)
                {
                    GameController.TrackCard(enchantingSCard.owner, enchantingSCard.owner, enchantingSCard.iid, enchantingSCard.cardguid,
                                                enchantingSCard.BurnState, enchantingSCard.Flags, sgame.AllPlayersRevealedFlags,
                                                removeFromPlay ? CardTracker.TrackedZone.Banished : CardTracker.TrackedZone.Graveyard);
                }

                if (removeFromPlay)
                {
                    // A banished card gets the Banished zone and is removed from the game
                    // entirely. Otherwise it goes to the graveyard of the modifier's owner, not of
                    // its controller.
                    enchantingSCard.Zone = TargetZone.Banished;
                    sgame.RemoveEntity(enchantingSCard.Iid);
                }
                else
                {
                    sgame.GetPlayer(splayerModifier.OwnerIndex).SendCardToGraveyard(sgame, enchantingSCard);
                }

                sgame.RemoveEntity(splayerModifier.Iid);

                // The modifier that was beneath this one takes over the emptied slot.
                if (subEntity != null)
                {
                    controller.SetPlayerModifier(sgame, subEntity, playerModifierSlot);
                }

                // With destroyStack, the reinstalled sub-entity is now top of its slot and passes
                // the check above. For a stack A over B over C, A, B and C are destroyed in turn,
                // toDestroy becomes [A, B, C], and ShiftPlayerModifiers runs once, at C.
                if (subEntity != null && destroyStack)
                {
                    error = SimulateDestroyPlayerModifier(sgame, subEntity, banish, destroyStack, ref toDestroy);
                    if (error != null)
                        return error;
                }
                else
                {
                    // Reached when there is no sub-entity or when destroyStack is false, so the
                    // shift also runs after a reinstalled sub-entity has filled the slot.
                    controller.ShiftPlayerModifiers();
                }
            }
            return null;
        }

        static string destroyPlayerModifier(SGame sgame, SPlayerModifier playerModifier, bool banish = false)
        {
            if (!XDebug.Verify(playerModifier != null))
                return "destroyPlayerModifier - null player modifier";

            // The controller index is taken before the simulation clears the modifier's slot and
            // removes its entity.
            int controllerIdx = playerModifier.GetPlayerIdx(sgame);
            // The simulation banishes ephemeral modifiers and those not targeted as PlayerModifier,
            // so the presentation uses the same choice.
            bool presentBanish = banish || playerModifier.IsEphemeral || playerModifier.ActionTargetType != ActionTarget.Type.PlayerModifier;

            // destroyStack is false, so on success toDestroy holds exactly one entry: this
            // modifier with its cloned abilities.
            List<SPlayerModifier.PlayerModifierToDestroy> toDestroy = null;
            string error = SimulateDestroyPlayerModifier(sgame, playerModifier, banish, false, ref toDestroy);
            if (error != null)
                return error;

            if (sgame.IsPresentation)
            {
                using (Presentation presentation = Presentation.Build(sgame, "destroyPlayerModifier"))
                {
                    // false is passed where DestroyPlayerModifier passes its playGenericDestroyFx
                    // flag.
                    PlayerModifier.SequenceDestroyPlayerModifier(sgame, controllerIdx, toDestroy, presentBanish, presentation, false);
                }
            }

            return null;
        }

        /// <summary>
        /// The checks run in order and the first failure's message is returned. The owner index
        /// must lie in [0, players.Count), so with two players an owner of 2 or -1 is rejected. The
        /// slot index is checked only against PlayerModifiers; there is no top-of-stack check.
        /// </summary>
        public static string ValidateDestroyPlayerModifier(SGame sgame, SPlayerModifier splayerModifier)
        {
            if (splayerModifier == null)
                return "invalid player modifier";
            if (splayerModifier.SCard == null)
                return "player modifier null card";
            if (splayerModifier.SCard.owner < 0 || splayerModifier.SCard.owner >= sgame.players.Count)
                return "player modifier card invalid owner";

            SPlayer splayer = sgame.GetPlayer(splayerModifier.GetPlayerIdx(sgame));

            if (splayer == null)
                return "invalid splayer";

            if (!splayer.PlayerModifiers.IsValidIdx(splayerModifier.SlotIndex))
                return "invalid player modifier slot index";

            return null;
        }

        /// <summary>
        /// Unlike SimulateDestroyPlayerModifier, this removes the modifier through
        /// RemovePlayerModifier instead of emptying a slot and handling a stack. The validation
        /// also does not require the modifier to be top of its slot.
        /// </summary>
        static string SimulateDestroyArtifact(SGame sgame, SPlayerModifier playerModifier, bool banish = false)
        {
            string validityCheck = ValidateDestroyPlayerModifier(sgame, playerModifier);
            if (validityCheck != null)
                return validityCheck;

            SPlayer controller = sgame.players[playerModifier.GetPlayerIdx(sgame)];
            if (controller == null)
                return "SimulateDestroyArtifact null controller";

            SCard playerModifierCard = playerModifier.SCard;

            // Only the banish parameter decides whether Death fires. An ephemeral modifier still
            // counts as removed from play below, and DestroyPlayerModifier sets banish for
            // ephemeral modifiers before calling here.
            TriggerSet situationalTriggers = new TriggerSet(Trigger.LeavePlay);
            if (!banish)
                situationalTriggers |= Trigger.Death;

            // Here the card is tracked before triggers run, whereas SimulateDestroyPlayerModifier
            // tracks after them. The zone uses the same banish-or-ephemeral choice as the removal
            // below.
            if (sgame.IsPopulateOnReload && playerModifierCard != null)
            {
                GameController.TrackCard(playerModifierCard.owner, playerModifierCard.owner, playerModifierCard.iid, playerModifierCard.cardguid, 
                                            playerModifierCard.BurnState, playerModifierCard.Flags, sgame.AllPlayersRevealedFlags,
                                            banish || playerModifier.IsEphemeral ? CardTracker.TrackedZone.Banished : CardTracker.TrackedZone.Graveyard);
            }

            // Triggers fire while the modifier is still held by its controller. An error returns
            // with the tracking above already recorded and nothing removed.
            string error = SAbilities.TriggerAbilities(new SActivationContext(sgame, playerModifier, situationalTriggers, playerModifier));
            if (error != null)
                return "invalid OnDeath action: " + error;

            controller.RemovePlayerModifier(sgame, playerModifier);

            if (banish || playerModifier.IsEphemeral)
            {
                playerModifierCard.Zone = TargetZone.Banished;
                sgame.RemoveEntity(playerModifierCard.Iid);
            }
            else
            {
                // The card goes to the graveyard of its owner as read from the card, which
                // ValidateDestroyPlayerModifier has confirmed is a valid player index.
                sgame.players[playerModifierCard.owner].SendCardToGraveyard(sgame, playerModifierCard);
            }

            return null;
        }
        public static string DestroyPlayerModifier(SGame sgame, SPlayerModifier sartifact, bool banish = false, bool playGenericDestroyFx = false)
        {
            // Forcing banish for ephemeral modifiers keeps Death out of the triggers and makes the
            // presentation banish rather than show a graveyard move.
            if (sartifact != null && sartifact.IsEphemeral)
                banish = true;

            // The controller index is read before the simulation removes the modifier.
            int controllerIdx = sartifact.GetPlayerIdx(sgame);

            string error = SimulateDestroyArtifact(sgame, sartifact, banish);
            if (error != null)
                return error;

            // A one-entry list is built after the simulation, from the modifier's Iid and a clone
            // of its current abilities, in the form SequenceDestroyPlayerModifier expects.
            List<SPlayerModifier.PlayerModifierToDestroy> toDestroyGraveyard = new List<SPlayerModifier.PlayerModifierToDestroy>();
            toDestroyGraveyard.Add(new SPlayerModifier.PlayerModifierToDestroy(sartifact.Iid, sartifact.Abilities.Clone()));

            if (sgame.IsPresentation)
            {
                using (Presentation presentation = Presentation.Build(sgame, "DestroyPlayerModifier"))
                {
                    // The sequence is queued only when the built presentation is active, even
                    // though the game is in presentation mode.
                    if (presentation.IsActive)
                        PlayerModifier.SequenceDestroyPlayerModifier(sgame, controllerIdx, toDestroyGraveyard, banish, presentation, playGenericDestroyFx);
                }
            }

            return null;
        }

        static string banishCard(SGame sgame, SCard scard)
        {
            // Both checks go through XDebug.Verify and return an error string on failure, before
            // any state changes.
            if (!XDebug.Verify(scard.owner >= 0 && scard.owner < sgame.players.Count))
                return "banishCard invalid owner.";

            if (!XDebug.Verify(scard.CanBeBanished))
                return "banishCard invalid card type";

            SPlayer splayer = sgame.players[scard.owner];

            // The card is looked for in its owner's hand first. If it is not there, it is taken to
            // be in the graveyard and removed from it.
            if (!splayer.TryRemoveCardFromHand(scard.Iid))
            {
                splayer.graveyard.Remove(sgame, scard);
            }

            // The presentation is built in every mode. Only presentation mode queues animations,
            // and only the populate-on-reload case (when not presenting) records tracking.
            using (Presentation presentation = Presentation.Build(sgame, "GameSimulator.banishCard"))
            {
                if (sgame.IsPresentation)
                {
                    GameDatabase.UIData uiData = GameDatabase.Instance.uiData;

                    IID cardIid = scard.Iid;

                    // The player's focus-card channel is blocked and the card's position and
                    // property channels are sequenced for the same length: show time plus banish
                    // time plus 0.1 seconds.
                    float time = uiData.ShowPlayedCardTime + uiData.CardBanishTime + 0.1f;
                    presentation.Block(splayer.Iid, PresentationChannel.FocusCard, 0, time);
                    presentation.Sequence(cardIid, PresentationChannel.Position | PresentationChannel.Property, 0, time, () =>
                    {
                        Card cardController = GameController.Instance.GetObject<Card>(cardIid);
                        if (cardController != null)
                            cardController.AnimateBanishFromGame(false);
                    });
                }
                else if (sgame.IsPopulateOnReload)
                {
                    GameController.TrackCard(scard.owner, scard.owner, scard.iid, scard.Guid, scard.BurnState, scard.Flags, sgame.AllPlayersRevealedFlags, 
                        CardTracker.TrackedZone.Banished);
                }

                // The zone change and entity removal happen in both modes, after the animation is
                // queued with the card's Iid captured beforehand.
                scard.Zone = TargetZone.Banished;
                sgame.RemoveEntity(scard.Iid);
            }
            return null;
        }
        static string banishCard(SGame sgame, SLibCardEntity libcard)
        {
            // For a library card, the controller's library is searched, not the owner's.
            int controllerIdx = libcard.GetPlayerIdx(sgame);
            if (!XDebug.Verify(controllerIdx >= 0 && controllerIdx < sgame.players.Count))
                return "banishLibCard invalid owner.";

            SPlayer controller = sgame.players[controllerIdx];
            SLibCard slibcard = new SLibCard();
            SCardAbility[] abilities = null;

            bool success = false;
            // A linear search by Iid. The card's abilities are recalled from the library before
            // the entry is removed, because RemoveAt drops it from the list the recall reads from.
            for (int i = 0; i < controller.library.Count; i++)
            {
                slibcard = controller.library[i];
                if (slibcard.iid == libcard.Iid)
                {
                    abilities = controller.library.Recall(slibcard.iid);
                    controller.library.RemoveAt(i);
                    success = true;
                    break;
                }
            }

            // If no entry matches, nothing has changed and an error is returned.
            if (!success)
            {
                return "banishLibCard not found.";
            }

            using (Presentation presentation = Presentation.Build(sgame, "GameSimulator.banishLibCard"))
            {
                if (sgame.IsPresentation)
                {
                    // The known-card list is presented before the banish animation is queued.
                    Library.PresentKnownList(presentation, controller, 0);

                    GameDatabase.UIData uiData = GameDatabase.Instance.uiData;

                    IID cardIid = libcard.Iid;
                    uint revealedFlags = sgame.AllPlayersRevealedFlags;
                    CardFlags flags = slibcard.Flags;
                    // Unlike the hand/graveyard path, no 0.1 seconds is added to this length.
                    float time = uiData.ShowPlayedCardTime + uiData.CardBanishTime;

                    presentation.Block(controller.Iid, PresentationChannel.FocusCard, 0, time);
                    presentation.Sequence(cardIid, PresentationChannel.Position | PresentationChannel.Property, 0, time, () =>
                    {
                        Player player = GameController.GetPlayer(controllerIdx);
                        if (XDebug.Verify(player != null))
                        {
                            // The view draws the card out of its library using the found entry's
                            // guid, burn state and flags, passing the revealed flags for both
                            // revealed arguments. It then plays the banish animation with the
                            // recalled abilities.
                            Card card = player.Library.DrawCard(cardIid, slibcard.Data.guid, slibcard.BurnState, revealedFlags, revealedFlags, flags);
                            if (card != null)
                            {
                                card.AnimateBanishFromGame(true, abilities);
                            }
                        }
                    });
                }
                else if (sgame.IsPopulateOnReload)
                {
                    // With no presentation, the tracker records the card as banished under the
                    // controller for both player arguments.
                    GameController.TrackCard(controllerIdx, controllerIdx, slibcard.iid, slibcard.Guid, slibcard.BurnState, slibcard.Flags,
                        sgame.AllPlayersRevealedFlags, CardTracker.TrackedZone.Banished);
                }
            }

            return null;
        }

        #endregion Locals

        /// <summary>
        /// Use for kill creatures or banish
        /// </summary>
        public static string KillCreature(SGame sgame, SCreature creature, bool banish = false)
        {
            // Forwards to killCreature and discards its success result.
            bool success;
            return killCreature(sgame, creature, banish, out success);
        }

        /// <summary>
        /// Use for kill creatures or banish
        /// </summary>
        public static string KillCreature(SGame sgame, SCreature creature, out bool success, bool banish = false)
        {
            // Same as the overload above, but passes killCreature's success result back to the
            // caller.
            return killCreature(sgame, creature, banish, out success);
        }

        /// <summary>
        /// Use for destroying lane enchantments
        /// </summary>
        public static string DestroyEnchantment(SGame sgame, SLaneEnchantment laneEnchantment, bool banish = false)
        {
            // Forwards unchanged to destroyEnchantment.
            return destroyEnchantment(sgame, laneEnchantment, banish);
        }

        /// <summary>
        /// Send card to banished (removed from game)
        /// </summary>
        public static string Banish(SGame sgame, ISEntity entity, bool perform)
        {
            SCreature creatureEnt;
            SLaneEnchantment laneEnchantEnt;
            SCard cardEnt;
            SLibCardEntity libCardEnt;
            SPlayerModifier playerModifierEnt;

            // Types are tested in this order, so an entity matching more than one is handled by
            // the first branch. With perform false, a handled type returns null without changing
            // state. An unhandled type returns the error whatever perform is.
            if ((creatureEnt = entity as SCreature) != null)
            {
                if (!perform)
                    return null;

                bool success;
                // Creatures are banished through killCreature with banish true, and its success
                // result is ignored here.
                string impact = killCreature(sgame, creatureEnt, true, out success);
                if (impact != null)
                    return impact;
            }
            else if ((laneEnchantEnt = entity as SLaneEnchantment) != null)
            {
                if (!perform)
                    return null;

                string impact = destroyEnchantment(sgame, laneEnchantEnt, true);
                if (impact != null)
                    return impact;
            }
            else if ((playerModifierEnt = entity as SPlayerModifier) != null)
            {
                if (!perform)
                    return null;

                string impact = destroyPlayerModifier(sgame, playerModifierEnt, true);
                if (impact != null)
                    return impact;
            }
            else if ((cardEnt = entity as SCard) != null)
            {
                if (!perform)
                    return null;

                string impact = banishCard(sgame, cardEnt);
                if (impact != null)
                    return impact;
            }
            else if ((libCardEnt = entity as SLibCardEntity) != null)
            {
                if (!perform)
                    return null;

                string impact = banishCard(sgame, libCardEnt);
                if (impact != null)
                    return impact;
            }
            else
            {
                return "Banish() - unhandled entity type";
            }

            return null;
        }

        /// <summary>
        /// Nothing is queued unless the creature is still in play and either its health changed or
        /// damage was reduced. The return is the time added: CreatureHealthModifySec when a
        /// sequence was queued, otherwise 0.
        /// </summary>
        static float dealCombatDamageToCreature(SGame sgame, Presentation presentation, SCreature screature, SCreature sattacker, int newHealth, int healthDelta, int damageTaken, int damageReduced, int lifeStolen, bool attackedByDeadly, float sequenceTime = 0f)
        {
            IID creatureIid = screature.Iid;
            IID attackerIid = sattacker != null ? sattacker.Iid : IID.Invalid;
            IID cardIid = IID.Invalid;

            if (screature.HasCard)
            {
                 cardIid = screature.SCard.Iid;
            }

            float healthUpdateLength = GameDatabase.Instance.uiData.CreatureHealthModifySec;

            float totalTime = 0;

            if (screature.IsInPlay(sgame))
            {
                if (healthDelta != 0 || damageReduced > 0)
                {
                    presentation.Sequence(creatureIid, PresentationChannel.Property, sequenceTime, healthUpdateLength, 
                        () =>
                        {
                            // The attacker view is fetched with TryGetObject and may be absent, so
                            // the life-steal effect is skipped then. The defender view is required
                            // by the Verify below.
                            Creature attacker = GameController.Instance.TryGetObject<Creature>(attackerIid);
                            Creature controller = GameController.Instance.GetObject<Creature>(creatureIid);

                            if (XDebug.Verify(controller != null))
                            {
                                if (healthDelta != 0)
                                    controller.ModifyHealth(newHealth, healthUpdateLength);

                                if (lifeStolen > 0)
                                {
                                    if (attacker != null)
                                        attacker.PlayFxFromPrefab(GameDatabase.Instance.prefabs.CreatureLifeStealFxDefault, controller, lifeStolen);
                                }

                                if (damageReduced > 0)
                                {
                                    controller.PlayFxFromPrefab(GameDatabase.Instance.prefabs.ThickSkinnedFx, attacker, damageReduced);
                                }

                                if (attackedByDeadly)
                                {
                                    controller.PlayFxFromPrefab(GameDatabase.Instance.prefabs.DeathByDeadlyFx, attacker, damageReduced);
                                }
                            }

                            // The card's health is set only when the creature has a card and its
                            // health actually changed. This is done outside the Verify on the
                            // creature view.
                            if (cardIid.IsValid && healthDelta != 0)
                            {
                                GameController.Instance.GetObject<Card>(cardIid).SetHealth(newHealth);
                            }
                        });

                    totalTime += healthUpdateLength;
                    sequenceTime += healthUpdateLength;
                }
            }

            return totalTime;
        }
        static float dealCombatDamageToPlayer(Presentation presentation, SPlayer splayer, int newHealth, int healthDelta, List<SCardAbility> savingAbilities, float sequenceTime, bool overrun = false)
        {
            int playerIndex = splayer.Index;
            float totalTime = 0;

            // A sequence is queued when health changes or there are saving abilities to show, with
            // a fixed length of 0.5 seconds, which is also the returned time. Otherwise the return
            // is 0.
            if (healthDelta != 0 || (savingAbilities != null && savingAbilities.Count > 0))
            {
                presentation.Sequence(splayer.Iid, PresentationChannel.PlayerHealth, sequenceTime, 0.5f, 
                    () =>
                    {
                        Player player = GameController.GetPlayer(playerIndex);

                        if (XDebug.Verify(player != null))
                        {
                            if (healthDelta != 0)
                            {
                                player.ModifyHealth(newHealth, healthDelta);
                            }

                            // Called whenever the player view exists, with the list as given,
                            // which may be null or empty when only health changed.
                            player.PresentSavedByCantTakeDamageBelowOne(savingAbilities);
                        }
                    });

                totalTime += 0.5f;
            }

            return totalTime;
        }
        

        /** Returns the lanes that this attacker / defender combination will attack/defend */
        public static List<int> GetAttackLanes(SCreature attacker, STeam defendingTeam, int lane)
        {
            List<int> lanes = new List<int>();

            // Trident attackers cover their own lane and one on each side, kept only where the
            // defending team has that lane. For example, with three lanes, lane 0 gives [0, 1] and
            // lane 1 gives [0, 1, 2]. These are centred on the attacker's lane, not the lane
            // argument.
            if (attacker.HasEffectFlag(CardEffectFlag.TridentAttack))
            {
                for (int laneToCheck = attacker.Lane - 1; laneToCheck < attacker.Lane + 2; laneToCheck++)
                {
                    if (defendingTeam.lanes.IsValidIdx(laneToCheck))
                        lanes.Add(laneToCheck);
                }
            }
            else
            {
                // Without TridentAttack, the returned list is just the given lane, unchecked.
                lanes.Add(lane);
            }

            return lanes;
        }
        static string ResolveAttack(SGame sgame, SPlayer attPlayer, SCreature attacker, ActionTarget target, Presentation presentation, bool isLocalUIAction)
        {
            // The defender must exist, must still be in the targeted lane, and must belong to a
            // team the attacker may attack in that lane. Only then is the attack action spent, so
            // a rejected attack costs nothing.
            SCreature defender = GetTargetCreature(sgame, target);
            if (defender == null)
                return "invalid Attack action: invalid creature defender";
            if (defender.lane != target.index)
                return "invalid Attack action: defender wasn't in expected lane";

            STeam defendingTeam = defender.Team;
            if (defendingTeam == null)
                return "invalid Attack action: invalid defender team";

            if (!attacker.CanAttackLane(sgame, defendingTeam.TeamIndex, defender.lane))
                return "invalid Attack action: attacker cannot target defender";

            attacker.ConsumeAttackAction();

            CombatContext combatContext = new CombatContext(sgame, attPlayer, attacker, defendingTeam, defender.lane, GetAttackLanes(attacker, defendingTeam, defender.lane));

            List<SCreature> revealedCreatures = null;

            // Stealth is revealed for the attacker first, then for each defender, all into one
            // list.
            tryRevealCreatureStealth(sgame, attacker, ref revealedCreatures);
            resolveCombatPrepareDefenders(sgame, ref combatContext, ref revealedCreatures);

            if (presentation.IsActive && revealedCreatures != null)
            {
                float time = 0;
                // Reveal animations are timed to the longest single reveal, and the presentation
                // clock is advanced by that before combat is shown.
                foreach(SCreature rcreature in revealedCreatures)
                    time = XMath.Max(time, Creature.PresentStealthCreatureReveal(sgame, rcreature, presentation));

                presentation.IncrementCurrentTime(time);
            }

            // The lanes are recorded before pre-combat resolution, so the attack animation starts
            // from where the creatures stood when the attack was declared.
            int preCombatAttackerLane = attacker.Lane;
            int preCombatDefenderLane = defender.Lane;

            combatContext.ResolvePreCombatAttack();
            // Presentation produced during pre-combat resolution is merged before the attack
            // animation is queued.
            presentation.MergeChildren();

            combatContext.CalculatePresentationAtackBuffs();

            if (presentation.IsActive)
            {
                IID attackerIid = attacker.Iid;
                IID defenderIid = defender.Iid;

                // The attacker's flags and action counts are read after ConsumeAttackAction, so
                // the view shows the spent action when the attack starts.
                SCreature.CreatureFlags creatureFlags = attacker.flags;
                Creature.PresentationFlag presentationFlags = attacker.GetPresentationFlags(sgame);
                ushort standardActions = attacker.StandardActions;
                ushort moveActions = attacker.MoveActions;
                int animationAttackPower = combatContext.PresentationAttack + combatContext.PresentationAttackModifier;
                bool attackBonus = combatContext.PresentationAttackModifier > 0;
                
                float beginAttackLength = Combat.GetAttackCreatureTime(animationAttackPower);
                presentation.Sequence(attackerIid, PresentationChannel.All, 0, beginAttackLength, () =>
                {
                    Creature attackerController = GameController.Instance.GetObject<Creature>(attackerIid);
                    Creature defenderController = GameController.Instance.GetObject<Creature>(defenderIid);

                    if (XDebug.Verify(attackerController != null && defenderController != null, "ResolveAttack() either attacking or defending creature were null prior to BeginAttackCreature()"))
                    {
                        // The C# lambda captures the combatContext variable itself, so
                        // overrunDamage is read when the callback runs, not when it is queued. The
                        // Verify checks that the animation length matches the predicted
                        // beginAttackLength.
                        XDebug.Verify(XMath.Approximately(Combat.BeginAttackCreature(attackerController, defenderController, preCombatAttackerLane, preCombatDefenderLane, animationAttackPower, combatContext.overrunDamage > 0), beginAttackLength), "ResolveAttack() animLength != beginAttackLength");

                        attackerController.Flags = creatureFlags;
                        attackerController.PresentationFlags = presentationFlags;
                        attackerController.StandardActions = standardActions;
                        attackerController.MoveActions = moveActions;
                        if (attackerController.Controller != null)
                            attackerController.Controller.UpdateCreatureActionIndicators();
                        attackerController.SetAttackBuff(animationAttackPower, attackBonus);

                        FxUtil.Play(attackerController?.CardData?.AttackFx, attackerController);
                    }
                });

                float beginDefendLength = Combat.GetDefendCreatureTime(animationAttackPower);
                if (combatContext.defenders.Length > 0)
                {
                    for (int i = 0; i < combatContext.defenders.Length; i++)
                    {
                        SCreature defCreature = combatContext.defenders[i].Defender;

                        if (defCreature != null)
                        {
                            IID defid = defCreature.Iid;
                            int defatk = combatContext.defenders[i].PresentationAttack + combatContext.defenders[i].PresentationAttackModifier;
                            bool defatkmod = combatContext.defenders[i].PresentationAttackModifier > 0;
                            int deflane = combatContext.defenders[i].LaneIndex;

                            // For a local UI action, each defender view's pending-defend count is
                            // raised now and lowered when its defend callback runs.
                            if (isLocalUIAction)
                            {
                                Creature defenderController = GameController.Instance.GetObject<Creature>(defid);
                                if (defenderController != null)
                                    defenderController.PendingDefendCount++;
                            }

                            // Defend sequences also start at time 0, so they run alongside the
                            // attack animation on the defenders' own channels.
                            presentation.Sequence(defid, PresentationChannel.All, 0, beginDefendLength, () =>
                            {
                                Creature attackerController = GameController.Instance.GetObject<Creature>(attackerIid);
                                Creature defenderController = GameController.Instance.GetObject<Creature>(defid);

                                if (XDebug.Verify(attackerController != null && defenderController != null, "ResolveAttack() either attacking or defending creature were null prior to BeginDefend()"))
                                {
                                    if (isLocalUIAction)
                                        defenderController.PendingDefendCount--;

                                    defenderController.SetAttackBuff(defatk, defatkmod);

                                    XDebug.Verify(XMath.Approximately(Combat.BeginDefend(defenderController, attackerController, deflane, preCombatAttackerLane, animationAttackPower), beginDefendLength));

                                    FxUtil.Play(defenderController?.CardData?.DefendFx, defenderController);
                                }
                            });
                        }
                    }
                }

                // The clock is set to the end of the attack animation, so presentation produced by
                // ResolveCombat starts after it.
                presentation.SetCurrentTime(beginAttackLength);
            }

            combatContext.ResolveCombat();
            // Soft end-turn is cancelled after combat has resolved.
            cancelSoftEndTurn(sgame, attPlayer, presentation);

            return null;
        }

        static string ResolveAttackPlayer(SGame sgame, SPlayer splayer, SCreature attacker, ActionTarget target, Presentation presentation)
        {
            int defendingTeamIndex;
            // Teams are indexed 0 and 1. Any non-zero attacking team defends against team 0, and
            // team 0 attacks team 1.
            if (splayer.TeamIndex != 0)
            {
                defendingTeamIndex = 0;
            }
            else
            {
                defendingTeamIndex = 1;
            }

            STeam defendingTeam = sgame.GetTeam(defendingTeamIndex);
            if (defendingTeam == null)
                return "invalid Attack action: invalid team.";

            int lane = target.index;
            if (!attacker.CanAttackLane(sgame, defendingTeam.TeamIndex, lane))
                return "invalid Attack action: attacker cannot target defender";

            // The defending player is chosen per lane, and the callback uses this index to find
            // the player view.
            int defendingPlayerIndex = STeam.GetDefendingPlayer(sgame, splayer.Index, lane);

            // As in ResolveAttack, the action is spent only after the team and lane checks pass.
            attacker.ConsumeAttackAction();

            CombatContext combatContext = new CombatContext(sgame, splayer, attacker, defendingTeam, target.index, GetAttackLanes(attacker, defendingTeam, target.index));
            List<SCreature> revealedCreatures = null;

            tryRevealCreatureStealth(sgame, attacker, ref revealedCreatures);
            resolveCombatPrepareDefenders(sgame, ref combatContext, ref revealedCreatures);

            if (presentation.IsActive && revealedCreatures != null)
            {
                float time = 0;
                foreach (SCreature rcreature in revealedCreatures)
                    time = XMath.Max(time, Creature.PresentStealthCreatureReveal(sgame, rcreature, presentation));

                presentation.IncrementCurrentTime(time);
            }

            combatContext.ResolvePreCombatAttack();
            presentation.MergeChildren();

            combatContext.CalculatePresentationAtackBuffs();

            if (presentation.IsActive)
            {
                int animationAttackPower = combatContext.PresentationAttack + combatContext.PresentationAttackModifier;
                bool animationAttackBonus = combatContext.PresentationAttackModifier > 0;

                IID attackerIid = attacker.Iid;
                SCreature.CreatureFlags creatureFlags = attacker.flags;
                Creature.PresentationFlag presentationFlags = attacker.GetPresentationFlags(sgame);
                ushort standardActions = attacker.StandardActions;
                ushort moveActions = attacker.MoveActions;
                float beginAttackLength = Combat.GetAttackPlayerTime(animationAttackPower);

                presentation.Sequence(attackerIid, PresentationChannel.All, 0, beginAttackLength, () =>
                {
                    Player defenderController = GameController.GetPlayer(defendingPlayerIndex);
                    Creature attackerController = GameController.Instance.GetObject<Creature>(attackerIid);

                    if (XDebug.Verify(defenderController != null && attackerController != null))
                    {
                        // Unlike ResolveAttack, a length mismatch only logs a warning, and no
                        // defender sequences are queued for a player attack.
                        if (!XMath.Approximately(Combat.BeginAttackPlayer(attackerController, defenderController, animationAttackPower, lane), beginAttackLength))
                            XDebug.LogWarning("ResolveAttackPlayer() - unexpected attack animation length");

                        attackerController.Flags = creatureFlags;
                        attackerController.PresentationFlags = presentationFlags;
                        attackerController.StandardActions = standardActions;
                        attackerController.MoveActions = moveActions;
                        attackerController.Controller.UpdateCreatureActionIndicators();
                        attackerController.SetAttackBuff(animationAttackPower, animationAttackBonus);
                        FxUtil.Play(attackerController.CardData?.AttackFx, attackerController);
                    }
                });

                // The clock is moved past the attack animation before ResolveCombat adds its
                // presentation.
                presentation.SetCurrentTime(beginAttackLength);
            }

            combatContext.ResolveCombat();
            cancelSoftEndTurn(sgame, splayer, presentation);
            return null;
        }

        /// <summary>
        /// Each defender's stealth is revealed into the same list as the attacker's. The context is
        /// passed by ref, so the caller's context is used directly.
        /// </summary>
        static void resolveCombatPrepareDefenders(SGame sgame, ref CombatContext context, ref List<SCreature> revealedCreatures)
        {
            foreach (CombatContext.DefenderContext defContext in context.defenders)
            {
                tryRevealCreatureStealth(sgame, defContext.Defender, ref revealedCreatures);
            }
        }
    }
}
