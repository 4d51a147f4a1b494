/*
 * Drains the game's trigger queue and routes each dequeued node, by its type tag, to the ability,
 * expiry, enter-play, death or damage routine of the actor named in the node's context. Everything
 * runs inside an outer loop. When the queue empties, entities with deferred ability add/remove
 * callbacks are processed and the queue is drained again. Once both are empty, a pending current
 * phase state is activated, and it may enqueue more nodes. The call returns null when this work
 * runs out. It returns early with a message when an ability activation fails or when a counter of
 * total dequeues passes 1000. All shared state lives on the SGame instance passed in.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;
using BrisaTec;


namespace BrisaTec.Ccg
{
    #region GameSimulator
    public partial class GameSimulator {

        /// <summary>
        /// Returns null on success, the error string of the first failing ability activation, or a
        /// fixed message when the dequeue guard trips. After an activation error, the nodes still
        /// queued are left in place, and no pending callbacks or phase state are run.
        /// </summary>
        public static string ProcessTriggerQueue(SGame sgame, bool activatePendingPhaseStates = false) {
            // Counts dequeues across every pass of the outer loop and is never reset inside the
            // call. Because the comparison uses the pre-increment value, 1001 nodes are processed
            // and the guard trips on the attempt to take the 1002nd.
            int loopGuard = 0;
            // Each pass drains the queue, then handles deferred add/remove callbacks, then a
            // pending phase state. Work produced by any of these stages sends control back through
            // the queue drain.
            while (true) {
                // Nodes enqueued by handlers during this pass are picked up by this same loop, in
                // dequeue order, before anything below runs.
                while (sgame.TriggerQueue.Count > 0) {
                    if (loopGuard++ > 1000) {
                        // Builds a diagnostic listing of every node still queued, each formatted
                        // through its string form and followed by ", ".
                        var sb = new StringBuilder();
                        foreach (var queued in sgame.TriggerQueue) {
                            sb.AppendFormat("{0}, ", queued);
                        }

                        // Reports the guard failure together with the listing, before the queue is
                        // emptied, so the listing shows what was left.
                        XDebug.Verify(false, "Trigger queue recursion guard reached! Queue: {0}", sb.ToString());
                        // Clearing drops the remaining nodes, so a later call does not resume the
                        // same runaway chain.
                        sgame.TriggerQueue.Clear();
                        return "Trigger queue recursion guard reached";
                    }

                    TriggerQueueNode tqn = sgame.TriggerQueue.Dequeue();

                    // The switch has no default, so a node whose type matches no case is dequeued
                    // and dropped without a warning.
                    switch (tqn.type) {
                        case TriggerQueueNode.Type.ActivateAbility: {
                            // The type tag and the concrete class can disagree. The 'as' cast
                            // yields null in that case, Verify reports it, and the node is
                            // skipped.
                            var node = tqn as TriggerQueueNodeActivateAbility;
                            if (XDebug.Verify(node != null)) {
                                // Activate returns null on success. Any other value aborts the
                                // whole call immediately with that value.
                                var errString = node.Activate();
                                if (errString != null) {
                                    return errString;
                                }
                            }

                            break;
                        }

                        // This case and the next two share the TriggerQueueNodeUpdateAbilities
                        // payload: a Source and a set of AbilityGuids. The node's context is
                        // passed by ref, so the SAbilities routine can write back into the node.
                        case TriggerQueueNode.Type.SuppressedSourceAbilities: {
                            var node = tqn as TriggerQueueNodeUpdateAbilities;
                            if (XDebug.Verify(node != null)) {
                                SAbilities.SuppressSourcedAbilities(ref node.context, node.Source, node.AbilityGuids);
                            }

                            break;
                        }

                        // Same payload as the suppress case. It only differs in calling the
                        // unsuppress routine for the same source and guids.
                        case TriggerQueueNode.Type.UnsuppressSourcedAbilities: {
                            var node = tqn as TriggerQueueNodeUpdateAbilities;
                            if (XDebug.Verify(node != null)) {
                                SAbilities.UnsuppressSourcedAbilities(ref node.context, node.Source, node.AbilityGuids);
                            }

                            break;
                        }

                        // Removes, rather than suppresses, the abilities identified by the node's
                        // source and guids.
                        case TriggerQueueNode.Type.RemoveSourcedAbilities: {
                            var node = tqn as TriggerQueueNodeUpdateAbilities;
                            if (XDebug.Verify(node != null)) {
                                SAbilities.RemoveSourcedAbilities(ref node.context, node.Source, node.AbilityGuids);
                            }

                            break;
                        }

                        // From here on, the cases read the actor from the node's context. Each
                        // case checks the ActionTargetType tag first, then casts to the matching
                        // class, and Verify catches a tag that disagrees with the class. Updates
                        // conditional abilities for creatures, player modifiers and players only.
                        case TriggerQueueNode.Type.UpdateConditionalEvalAbilities:
                            if (tqn.context.sactor.ActionTargetType == ActionTarget.Type.Creature) {
                                var sCreature = tqn.context.sactor as SCreature;
                                if (XDebug.Verify(sCreature != null)) {
                                    sCreature.UpdateConditionalAbilities(ref tqn.context);
                                }
                            }
                            else if (tqn.context.sactor.ActionTargetType == ActionTarget.Type.PlayerModifier) {
                                var sModifier = tqn.context.sactor as SPlayerModifier;
                                if (XDebug.Verify(sModifier != null)) {
                                    sModifier.UpdateConditionalAbilities(ref tqn.context);
                                }
                            }
                            else if (tqn.context.sactor.ActionTargetType == ActionTarget.Type.Player) {
                                var player = tqn.context.sactor as SPlayer;
                                if (XDebug.Verify(player != null)) {
                                    player.UpdateConditionalAbilities(ref tqn.context);
                                }
                            }
                            else {
                                // Any other actor type logs a warning, and the node is consumed
                                // without effect.
                                XDebug.LogWarning("Unhandled actor type for TriggerQueueNode.Type.UpdateConditionalEvalAbilities");
                            }

                            break;
                        // Only creatures and lane enchantments take moving-into-range abilities.
                        // Other actors log a warning.
                        case TriggerQueueNode.Type.AddMovingIntoRangeAbilities:
                            if (tqn.context.sactor.ActionTargetType == ActionTarget.Type.Creature) {
                                var sCreature = tqn.context.sactor as SCreature;
                                if (XDebug.Verify(sCreature != null)) {
                                    sCreature.AddMovingIntoRangeAbilities(ref tqn.context);
                                }
                            }
                            else if (tqn.context.sactor.ActionTargetType == ActionTarget.Type.LaneEnchantment) {
                                var sEnch = tqn.context.sactor as SLaneEnchantment;
                                if (XDebug.Verify(sEnch != null)) {
                                    sEnch.AddMovingIntoRangeAbilities(ref tqn.context);
                                }
                            }
                            else {
                                XDebug.LogWarning("Unhandled actor type for TriggerQueueNode.Type.AddMovingIntoRangeAbilities");
                            }

                            break;

                        // The expiry cases that follow differ mainly in the ability flag they pass
                        // to RemoveExpiredAbilities, together with the context's STarget. This one
                        // uses ExpiresWhenSourceLeaves and accepts five actor types: creature,
                        // lane enchantment, player modifier, card and player.
                        case TriggerQueueNode.Type.ExpiresWhenSourceLeavesAbilities:
                            if (tqn.context.sactor.ActionTargetType == ActionTarget.Type.Creature) {
                                var card = tqn.context.sactor as SCreature;
                                if (XDebug.Verify(card != null)) {
                                    card.RemoveExpiredAbilities(ref tqn.context, SCardAbility.Flags.ExpiresWhenSourceLeaves, tqn.context.STarget);
                                }
                            }
                            else if (tqn.context.sactor.ActionTargetType == ActionTarget.Type.LaneEnchantment) {
                                var ench = tqn.context.sactor as SLaneEnchantment;
                                if (XDebug.Verify(ench != null)) {
                                    ench.RemoveExpiredAbilities(ref tqn.context, SCardAbility.Flags.ExpiresWhenSourceLeaves, tqn.context.STarget);
                                }
                            }
                            else if (tqn.context.sactor.ActionTargetType == ActionTarget.Type.PlayerModifier) {
                                var mod = tqn.context.sactor as SPlayerModifier;
                                if (XDebug.Verify(mod != null)) {
                                    mod.RemoveExpiredAbilities(ref tqn.context, SCardAbility.Flags.ExpiresWhenSourceLeaves, tqn.context.STarget);
                                }
                            }
                            else if (tqn.context.sactor.ActionTargetType == ActionTarget.Type.Card) {
                                // The plain card branch is tested after the creature branch. A
                                // creature-tagged actor therefore takes the SCreature path, and
                                // only actors tagged Card reach this one.
                                var card = tqn.context.sactor as SCard;
                                if (XDebug.Verify(card != null)) {
                                    // Unlike the other branches, the SCard call is given an
                                    // AddOrRemoveAbilityContext built from the node's context and
                                    // the card, rather than the raw context.
                                    var ctx = new AddOrRemoveAbilityContext(ref tqn.context, card);
                                    card.RemoveExpiredAbilities(ref ctx, SCardAbility.Flags.ExpiresWhenSourceLeaves, tqn.context.STarget);
                                }
                            }
                            else if (tqn.context.sactor.ActionTargetType == ActionTarget.Type.Player) {
                                var player = tqn.context.sactor as SPlayer;
                                if (XDebug.Verify(player != null)) {
                                    player.RemoveExpiredAbilities(ref tqn.context, SCardAbility.Flags.ExpiresWhenSourceLeaves, tqn.context.STarget);
                                }
                            }
                            else {
                                // Actor types outside the five handled above log a warning and are
                                // skipped.
                                XDebug.LogWarning("Unhandled actor type for TriggerQueueNode.Type.ExpiresWhenSourceLeavesAbilities");
                            }

                            break;
                        // Same five-way dispatch as the source-leaves case, using the
                        // ExpiresWhenSourceUnoccupied flag.
                        case TriggerQueueNode.Type.ExpiresWhenSourceUnoccupiedAbilities:
                            if (tqn.context.sactor.ActionTargetType == ActionTarget.Type.Creature) {
                                var card = tqn.context.sactor as SCreature;
                                if (XDebug.Verify(card != null)) {
                                    card.RemoveExpiredAbilities(ref tqn.context, SCardAbility.Flags.ExpiresWhenSourceUnoccupied, tqn.context.STarget);
                                }
                            }
                            else if (tqn.context.sactor.ActionTargetType == ActionTarget.Type.LaneEnchantment) {
                                var ench = tqn.context.sactor as SLaneEnchantment;
                                if (XDebug.Verify(ench != null)) {
                                    ench.RemoveExpiredAbilities(ref tqn.context, SCardAbility.Flags.ExpiresWhenSourceUnoccupied, tqn.context.STarget);
                                }
                            }
                            else if (tqn.context.sactor.ActionTargetType == ActionTarget.Type.PlayerModifier) {
                                var mod = tqn.context.sactor as SPlayerModifier;
                                if (XDebug.Verify(mod != null)) {
                                    mod.RemoveExpiredAbilities(ref tqn.context, SCardAbility.Flags.ExpiresWhenSourceUnoccupied, tqn.context.STarget);
                                }
                            }
                            else if (tqn.context.sactor.ActionTargetType == ActionTarget.Type.Card) {
                                var card = tqn.context.sactor as SCard;
                                if (XDebug.Verify(card != null)) {
                                    // As in the other card branches, the card gets a wrapping
                                    // AddOrRemoveAbilityContext built from the node's context and
                                    // the card.
                                    var ctx = new AddOrRemoveAbilityContext(ref tqn.context, card);
                                    card.RemoveExpiredAbilities(ref ctx, SCardAbility.Flags.ExpiresWhenSourceUnoccupied, tqn.context.STarget);
                                }
                            }
                            else if (tqn.context.sactor.ActionTargetType == ActionTarget.Type.Player) {
                                var player = tqn.context.sactor as SPlayer;
                                if (XDebug.Verify(player != null)) {
                                    player.RemoveExpiredAbilities(ref tqn.context, SCardAbility.Flags.ExpiresWhenSourceUnoccupied, tqn.context.STarget);
                                }
                            }
                            else {
                                XDebug.LogWarning("Unhandled actor type for TriggerQueueNode.Type.ExpiresWhenSourceUnoccupiedAbilities");
                            }

                            break;
                        // Narrower than its neighbours: out-of-range expiry is handled only for
                        // creatures and lane enchantments. Player modifiers, cards and players
                        // fall to the warning.
                        case TriggerQueueNode.Type.ExpiresWhenSourceOutOfRangeAbilities:
                            if (tqn.context.sactor.ActionTargetType == ActionTarget.Type.Creature) {
                                var card = tqn.context.sactor as SCreature;
                                if (XDebug.Verify(card != null)) {
                                    card.RemoveExpiredAbilities(ref tqn.context, SCardAbility.Flags.ExpiresWhenSourceOutOfRange, tqn.context.STarget);
                                }
                            }
                            else if (tqn.context.sactor.ActionTargetType == ActionTarget.Type.LaneEnchantment) {
                                var ench = tqn.context.sactor as SLaneEnchantment;
                                if (XDebug.Verify(ench != null)) {
                                    ench.RemoveExpiredAbilities(ref tqn.context, SCardAbility.Flags.ExpiresWhenSourceOutOfRange, tqn.context.STarget);
                                }
                            }
                            else {
                                XDebug.LogWarning("Unhandled actor type for TriggerQueueNode.Type.ExpiresWhenSourceOutOfRangeAbilities");
                            }

                            break;
                        // Same five actor types as the source-leaves case, using the
                        // ExpiresWhenSourceRelationChanged flag.
                        case TriggerQueueNode.Type.ExpiresWhenSourceRelationChangedAbilities:
                            if (tqn.context.sactor.ActionTargetType == ActionTarget.Type.Creature) {
                                var card = tqn.context.sactor as SCreature;
                                if (XDebug.Verify(card != null)) {
                                    card.RemoveExpiredAbilities(ref tqn.context, SCardAbility.Flags.ExpiresWhenSourceRelationChanged, tqn.context.STarget);
                                }
                            }
                            else if (tqn.context.sactor.ActionTargetType == ActionTarget.Type.LaneEnchantment) {
                                var ench = tqn.context.sactor as SLaneEnchantment;
                                if (XDebug.Verify(ench != null)) {
                                    ench.RemoveExpiredAbilities(ref tqn.context, SCardAbility.Flags.ExpiresWhenSourceRelationChanged, tqn.context.STarget);
                                }
                            }
                            else if (tqn.context.sactor.ActionTargetType == ActionTarget.Type.PlayerModifier) {
                                var mod = tqn.context.sactor as SPlayerModifier;
                                if (XDebug.Verify(mod != null)) {
                                    mod.RemoveExpiredAbilities(ref tqn.context, SCardAbility.Flags.ExpiresWhenSourceRelationChanged, tqn.context.STarget);
                                }
                            }
                            else if (tqn.context.sactor.ActionTargetType == ActionTarget.Type.Card) {
                                var card = tqn.context.sactor as SCard;
                                if (XDebug.Verify(card != null)) {
                                    // Built the same way as the other card contexts, from the
                                    // node's context and the card.
                                    var ctx = new AddOrRemoveAbilityContext(ref tqn.context, card);
                                    card.RemoveExpiredAbilities(ref ctx, SCardAbility.Flags.ExpiresWhenSourceRelationChanged, tqn.context.STarget);
                                }
                            }
                            else if (tqn.context.sactor.ActionTargetType == ActionTarget.Type.Player) {
                                var player = tqn.context.sactor as SPlayer;
                                if (XDebug.Verify(player != null)) {
                                    player.RemoveExpiredAbilities(ref tqn.context, SCardAbility.Flags.ExpiresWhenSourceRelationChanged, tqn.context.STarget);
                                }
                            }
                            else {
                                XDebug.LogWarning("Unhandled actor type for TriggerQueueNode.Type.ExpiresWhenSourceRelationChangedAbilities");
                            }

                            break;
                        // Uses IsTagRestrictedAbility as the flag, so the tag-restricted abilities
                        // are the ones checked for expiry, across the same five actor types.
                        case TriggerQueueNode.Type.ExpireTagRestrictedAbilities:
                            if (tqn.context.sactor.ActionTargetType == ActionTarget.Type.Creature) {
                                var card = tqn.context.sactor as SCreature;
                                if (XDebug.Verify(card != null)) {
                                    card.RemoveExpiredAbilities(ref tqn.context, SCardAbility.Flags.IsTagRestrictedAbility, tqn.context.STarget);
                                }
                            }
                            else if (tqn.context.sactor.ActionTargetType == ActionTarget.Type.LaneEnchantment) {
                                var ench = tqn.context.sactor as SLaneEnchantment;
                                if (XDebug.Verify(ench != null)) {
                                    ench.RemoveExpiredAbilities(ref tqn.context, SCardAbility.Flags.IsTagRestrictedAbility, tqn.context.STarget);
                                }
                            }
                            else if (tqn.context.sactor.ActionTargetType == ActionTarget.Type.PlayerModifier) {
                                var mod = tqn.context.sactor as SPlayerModifier;
                                if (XDebug.Verify(mod != null)) {
                                    mod.RemoveExpiredAbilities(ref tqn.context, SCardAbility.Flags.IsTagRestrictedAbility, tqn.context.STarget);
                                }
                            }
                            else if (tqn.context.sactor.ActionTargetType == ActionTarget.Type.Card) {
                                var card = tqn.context.sactor as SCard;
                                if (XDebug.Verify(card != null)) {
                                    // The card branch again passes a freshly built
                                    // AddOrRemoveAbilityContext instead of the node's context.
                                    var ctx = new AddOrRemoveAbilityContext(ref tqn.context, card);
                                    card.RemoveExpiredAbilities(ref ctx, SCardAbility.Flags.IsTagRestrictedAbility, tqn.context.STarget);
                                }
                            }
                            else if (tqn.context.sactor.ActionTargetType == ActionTarget.Type.Player) {
                                var player = tqn.context.sactor as SPlayer;
                                if (XDebug.Verify(player != null)) {
                                    player.RemoveExpiredAbilities(ref tqn.context, SCardAbility.Flags.IsTagRestrictedAbility, tqn.context.STarget);
                                }
                            }
                            else {
                                XDebug.LogWarning("Unhandled actor type for TriggerQueueNode.Type.ExpireTagRestrictedAbilities");
                            }

                            break;
                        // Checks persist-while abilities through the same RemoveExpiredAbilities
                        // entry point with the PersistWhileEval flag. Only creatures, lane
                        // enchantments and player modifiers are handled, not cards or players.
                        case TriggerQueueNode.Type.CheckPersistWhileEvalAbilities:
                            if (tqn.context.sactor.ActionTargetType == ActionTarget.Type.Creature) {
                                var card = tqn.context.sactor as SCreature;
                                if (XDebug.Verify(card != null)) {
                                    card.RemoveExpiredAbilities(ref tqn.context, SCardAbility.Flags.PersistWhileEval, tqn.context.STarget);
                                }
                            }
                            else if (tqn.context.sactor.ActionTargetType == ActionTarget.Type.LaneEnchantment) {
                                var ench = tqn.context.sactor as SLaneEnchantment;
                                if (XDebug.Verify(ench != null)) {
                                    ench.RemoveExpiredAbilities(ref tqn.context, SCardAbility.Flags.PersistWhileEval, tqn.context.STarget);
                                }
                            }
                            else if (tqn.context.sactor.ActionTargetType == ActionTarget.Type.PlayerModifier) {
                                var mod = tqn.context.sactor as SPlayerModifier;
                                if (XDebug.Verify(mod != null)) {
                                    mod.RemoveExpiredAbilities(ref tqn.context, SCardAbility.Flags.PersistWhileEval, tqn.context.STarget);
                                }
                            }
                            else {
                                XDebug.LogWarning("Unhandled actor type for TriggerQueueNode.Type.CheckPersistWhileEvalAbilities");
                            }

                            break;
                        // Completes a creature's entry into play. Other actor types log a warning
                        // and are not finalized.
                        case TriggerQueueNode.Type.FinalizeEnterPlay:
                            if (tqn.context.sactor.ActionTargetType == ActionTarget.Type.Creature) {
                                var creature = tqn.context.sactor as SCreature;
                                if (XDebug.Verify(creature != null)) {
                                    creature.FinalizeEnterPlay(ref tqn.context);
                                }
                            }
                            else {
                                XDebug.LogWarning("Unhandled actor type for TriggerQueueNode.Type.FinalizeEnterPlay");
                            }
                            break;
                        // This case and FinalizeDeath below call the same creature method. They
                        // differ only in its boolean argument, which is true here and false there.
                        case TriggerQueueNode.Type.FinalizeDeathRemoveFromPlay:
                            if (tqn.context.sactor.ActionTargetType == ActionTarget.Type.Creature) {
                                var creature = tqn.context.sactor as SCreature;
                                if (XDebug.Verify(creature != null)) {
                                    creature.FinalizeDeath(ref tqn.context, true);
                                }
                            }
                            else {
                                XDebug.LogWarning("Unhandled actor type for TriggerQueueNode.Type.FinalizeDeathRemoveFromPlay");
                            }
                            break;
                        // Passes false to FinalizeDeath. That is the only difference from the
                        // RemoveFromPlay case above.
                        case TriggerQueueNode.Type.FinalizeDeath:
                            if (tqn.context.sactor.ActionTargetType == ActionTarget.Type.Creature) {
                                var creature = tqn.context.sactor as SCreature;
                                if (XDebug.Verify(creature != null)) {
                                    creature.FinalizeDeath(ref tqn.context, false);
                                }
                            }
                            else {
                                XDebug.LogWarning("Unhandled actor type for TriggerQueueNode.Type.FinalizeDeath");
                            }
                            break;
                        // A player leaving play runs the same source-leaves expiry on that player.
                        // Other actor types log a warning.
                        case TriggerQueueNode.Type.LeavePlay:
                            if (tqn.context.sactor.ActionTargetType == ActionTarget.Type.Player) {
                                var player = tqn.context.sactor as SPlayer;
                                if (XDebug.Verify(player != null)) {
                                    player.RemoveExpiredAbilities(ref tqn.context, SCardAbility.Flags.ExpiresWhenSourceLeaves, tqn.context.STarget);
                                }
                            }
                            else {
                                XDebug.LogWarning("Unhandled actor type for TriggerQueueNode.Type.LeavePlay");
                            }
                            break;
                        // For an occupied lane enchantment, its abilities are triggered with the
                        // node's context. The context is passed by value here, not by ref as in
                        // the other cases.
                        case TriggerQueueNode.Type.Occupied:
                            if (tqn.context.sactor.ActionTargetType == ActionTarget.Type.LaneEnchantment) {
                                // Only an 'is' check is needed, because the enchantment itself is
                                // not used; only the context is passed on.
                                if (XDebug.Verify(tqn.context.sactor is SLaneEnchantment)) {
                                    SAbilities.TriggerAbilities(tqn.context);
                                }
                            }
                            else {
                                XDebug.LogWarning("Unhandled actor type for TriggerQueueNode.Type.Occupied");
                            }
                            break;
                        // The damaged player comes from the context's STarget, not its actor, and
                        // the amount comes from the node. One Verify covers both casts, so a
                        // failure of either skips the damage.
                        case TriggerQueueNode.Type.DamageArtifacts:{
                            var node = tqn as TriggerQueueNodeDamageArtifacts;
                            var player = tqn.context.STarget as SPlayer;
                            if(XDebug.Verify(node != null && player != null)){
                                player.DealDamageToArtifacts(tqn.context.sgame, node.Damage);
                            }
                            break;
                        }
                    }
                }

                // This runs only once the queue is empty. Deferred add/remove ability callbacks
                // are handled here, after all queued triggers for the current chain have resolved.
                if (sgame.PendingOnAddRemoveAbilities.Count > 0) {
                    // The loop walks the collection returned by the exchange, not the live
                    // PendingOnAddRemoveAbilities property.
                    var pending = sgame.ExchangePendingOnAddRemoveAbilities();
                    foreach (var entId in pending) {
                        // The id may no longer resolve to a creature. In that case the lookup
                        // gives null and the entry is skipped.
                        var creature = sgame.GetEntity<SCreature>(entId);
                        if (creature != null){
                            // Only creatures still in play and alive get their pending callbacks.
                            // Dead or removed ones are passed over, and their entries are not kept
                            // for a later pass.
                            if(creature.IsInPlay(sgame) && creature.IsAlive){
                                creature.ProcessPendingOnAddOrRemoveAbilities(sgame); 
                            }
                        }
                    }

                    // Restarts the outer loop so triggers enqueued by the callbacks are drained,
                    // and the pending set is checked again, before any phase state is considered.
                    // A phase state is therefore activated only when both the queue and the
                    // pending set are empty.
                    continue;
                }

                // Reaching this point means the queue and the pending set are both empty. If no
                // current phase state exists, or it is not marked pending, the work is done.
                PhaseState pendingState = sgame.CurrentPhaseState;
                if (pendingState == null || !pendingState.Pending) {
                    break;
                }

                // Activating the phase state may enqueue new triggers, which the next pass drains.
                pendingState.Activate(sgame);
                // If activation enqueued nothing, the loop ends here rather than re-checking the
                // phase state. So a state that stayed pending without producing triggers is not
                // activated again within this call.
                if (sgame.TriggerQueue.Count == 0) {
                    break;
                }
            }

            // Null signals that every queued node, deferred callback and pending phase activation
            // was processed without error.
            return null;
        }

    }
 #endregion
}
