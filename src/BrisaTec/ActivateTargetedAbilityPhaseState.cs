/*
 * Holds a pending choice of targets for a triggered targeted ability, and resolves it with random
 * picks when it is closed without player input. The constructor snapshots the actor's IID,
 * controller, lane, card and burn state and stores a clone of the ability, so the state still
 * describes its source after the actor leaves play. Activate and Present hand off to
 * TriggeredTargetedAbilityEffect. HardClose builds an activate-triggered-ability GameAction and
 * runs it through GameSimulator.ApplyAction. Clone, Checksum and PrintInternal walk the same
 * fields so that copies checksum and print alike.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

using BrisaTec.Util;
using System.Text;

namespace BrisaTec {
    namespace Ccg {

        /// <summary>
        /// Represents a state where a player can select targets for a triggered targeted ability
        /// </summary>
        public class ActivateTargetedAbilityPhaseState : BasePhaseState {
            /// <summary>
            /// Captured when the state is built, and used as the key for the entity lookup and the
            /// presentation sequence in HardClose.
            /// </summary>
            public IID actorIID;
            public int actorController;
            public int actorLane;
            public GUID cardGuid;
            public BurnState burnState;
            public SCardAbility ability;
            /// <summary>
            /// The public constructor does not set this, yet Clone, Checksum and PrintInternal all
            /// dereference it, so it must be assigned before any of them runs.
            /// </summary>
            public SValueStore ValueStore;

            // private constructor used for cloning
            private ActivateTargetedAbilityPhaseState() : base() {
            }

            /// <summary>
            /// The ability is stored as a clone, so later changes to the actor's own ability object
            /// do not reach this state.
            /// </summary>
            public ActivateTargetedAbilityPhaseState(IID iid, SGame sgame, SPlayer actingPlayer, ISEntity actor, SCardAbility ability) : base(iid, GamePhaseT.ActivateTargetedAbility, actingPlayer) {
                actorIID = actor.Iid;
                actorController = actor.GetPlayerIdx(sgame);
                actorLane = actor.Lane;
                cardGuid = actor.CardGuid;
                // An actor with no card gets BurnState.Unburnable.
                burnState = actor.HasCard ? actor.SCard.BurnState : BurnState.Unburnable;
                this.ability = ability.Clone(false);
            }

            /// <summary>
            /// The base fields are copied through clone, then each field here, with the ability and
            /// value store cloned rather than shared by reference.
            /// </summary>
            public override PhaseState Clone(SGame sgame) {
                ActivateTargetedAbilityPhaseState clone = new ActivateTargetedAbilityPhaseState();
                clone.clone(this);

                clone.actorIID = actorIID;
                clone.actorController = actorController;
                clone.actorLane = actorLane;
                clone.cardGuid = cardGuid;
                clone.burnState = burnState;
                clone.ability = ability.Clone(false);
                clone.ValueStore = ValueStore.Clone();
                return clone;
            }

            public override uint Checksum(uint crc, ChecksumFlags checksumFlags = ChecksumFlags.None) {
                crc = base.Checksum(crc, checksumFlags);

                // With IgnoreIid set, the actor IID is left out, so two states that differ only in
                // instance ids checksum equal; PrintInternal skips it under the same flag.
                if ((checksumFlags & ChecksumFlags.IgnoreIid) == 0) {
                    crc = CRC32.Add((uint)actorIID, crc);
                }

                crc = CRC32.Add((uint)actorController, crc);
                crc = CRC32.Add((uint)actorLane, crc);
                crc = CRC32.Add((ulong)cardGuid, crc);
                crc = CRC32.Add((uint)burnState, crc);

                crc = ability.Checksum(crc, checksumFlags);
                crc = ValueStore.Checksum(crc, checksumFlags);

                return crc;
            }

            /// <summary>
            /// Writes each field next to the running CRC after adding it, following the same order
            /// and casts as Checksum, so the printed trace can be laid against a Checksum result to
            /// find where two states diverge.
            /// </summary>
            protected override uint PrintInternal(StringBuilder strb, uint crc, ChecksumFlags checksumFlags = ChecksumFlags.None) {
                crc = base.PrintInternal(strb, crc, checksumFlags);

                if ((checksumFlags & ChecksumFlags.IgnoreIid) == 0) {
                    strb.AppendFormat("actorIID:{0} [{1:x}]\n", actorIID, crc = CRC32.Add((uint)actorIID, crc));
                }

                strb.AppendFormat("actorController:{0} [{1:x}]\n", actorController, crc = CRC32.Add((uint)actorController, crc));
                strb.AppendFormat("actorLane:{0} [{1:x}]\n", actorLane, crc = CRC32.Add((uint)actorLane, crc));
                strb.AppendFormat("cardGuid:{0} [{1:x}]\n", cardGuid, crc = CRC32.Add((ulong)cardGuid, crc));
                strb.AppendFormat("burnState:{0} [{1:x}]\n", burnState, crc = CRC32.Add((uint)burnState, crc));
                crc = ability.Print(strb, crc, checksumFlags);
                crc = ValueStore.Print(strb, crc, checksumFlags);

                return crc;
            }

            /// <summary>
            /// This is the first deserialization pass: base fields, then the stored ability. Any
            /// false aborts the load.
            /// </summary>
            public override bool OnAfterJsonDeserialize1Self(SGame sgame) {
                if (!base.OnAfterJsonDeserialize1Self(sgame))
                    return false;

                if (!ability.OnAfterJsonDeserialize1Self())
                    return false;

                return true;
            }

            /// <summary>
            /// This is the second pass, with the same order and the same early return as the first.
            /// </summary>
            public override bool OnAfterJsonDeserialize2Post(SGame sgame) {
                if (!base.OnAfterJsonDeserialize2Post(sgame))
                    return false;

                if(!ability.OnAfterJsonDeserialize2Post())
                    return false;

                return true;
            }

            public override void Activate(SGame sgame) {
                TriggeredTargetedAbilityEffect.ActivatePhaseState(sgame);
            }

            /// <summary>
            /// Rebuilds a source entity from the snapshotted fields, so HardClose can still find
            /// the ability once the actor is no longer in the game.
            /// </summary>
            public ISEntity BuildUntypedSource() {
                return new ActivatedTargtedAbilitySourceSEntity(actorIID, cardGuid, actorController, actorLane, ability);
            }

            public override string HardClose(SGame sgame, bool isLocalUIAction) {
                SPlayer actingPlayer = sgame.GetPlayer(actingPlayerIndex);
                if (actingPlayer == null) {
                    return "invalid acting player in activate targeted ability state";
                }

                // A null result means the actor is gone, and the built source lets resolution
                // continue with the captured identity.
                ISEntity actor = sgame.GetEntity(actorIID);
                if (actor == null) {
                    actor = BuildUntypedSource();
                }

                // The ability is found by its data guid on the actor's ability list. A negative
                // index means the actor no longer has it, and nothing is applied.
                int abilityIndex = actor.Abilities.GetFirstAbilityWithGuid(actor.CardData, ability.Data.guid);
                if (abilityIndex < 0) {
                    return "unable to find ability in actor in activate targeted ability state";
                }

                // When presenting, an open targeting UI is cancelled only if its phaseStateIid
                // matches this state's Iid, so targeting that belongs to another phase state is
                // left alone.
                if (sgame.IsPresentation) {
                    using (Presentation presentation = Presentation.Build(sgame, "ActivateTargetedAbilityPhaseState.HardClose")) {
                        if (presentation.IsActive) {
                            presentation.Sequence(actorIID, PresentationChannel.All, 0, () => {
                                TargetingController controller = SceneSingleton<TargetingController>.Instance;
                                if (controller.IsTargeting && controller.TargetingParam is TriggeredTargetedAbilityEffect.TargetingParams) {
                                    TriggeredTargetedAbilityEffect.TargetingParams targetingParams = (TriggeredTargetedAbilityEffect.TargetingParams)(controller.TargetingParam);
                                    if (targetingParams != null && targetingParams.phaseStateIid == Iid) {
                                        controller.CancelTargeting(true, isLocalUIAction);
                                    }
                                }
                            });
                        }
                    }
                }

                // Determine the targeted player.
                Picker<int> targetingPlayers = new Picker<int>();
                // Collects each player whose relation to the actor the ability's target flags
                // allow, then picks one at random with the game rng. For example, flags that allow
                // only opponents in a two-player game leave one candidate.
                foreach (SPlayer player in sgame.players) {
                    if (ability.Data.targetFlags.CanTargetRelation(sgame.GetRelation(actor, player))) 
                        targetingPlayers.Add(player.Index);
                }

                if (targetingPlayers.Count <= 0) {
                    return "unable to get target player for triggered targeted ability effect";
                }
                int playerTargetIndex = targetingPlayers.Pick(sgame.rng);

                // totalActionTargetAmount sizes both the list and the pick loop below; the second
                // out value is discarded.
                if (!XDebug.Verify(TriggeredTargetedAbilityEffect.GetTargetCounts(sgame, this, playerTargetIndex, out var totalActionTargetAmount, out _))) {
                    return "unable to get target counts for triggered targeted ability effect";
                }
                List<ISEntity> chosenTargets = new List<ISEntity>(totalActionTargetAmount);

                // Randomly choose targets.
                if (!ability.Data.CanDeclineActivation) {
                    // Only abilities that cannot be declined get random targets. For a declinable
                    // ability the list stays empty and the action goes out with no targets. Picks
                    // do not repeat and are capped by what is available: 5 targetables and a total
                    // of 2 yield 2 distinct targets, while 1 targetable yields 1.
                    Picker<ISEntity> targetables = new Picker<ISEntity>();
                    targetables.AddRange(sgame.GetTargets(actingPlayer, actor, ability, abilityIndex, ValueStore));
                    for (int i = 0, iEnd = Math.Min(targetables.Count, totalActionTargetAmount); i < iEnd; i++) {
                        chosenTargets.Add(targetables.PickAndRemove(sgame.rng));
                    }
                }

                // The actor is also passed to ApplyAction. Any error text is wrapped and returned,
                // and null means the ability resolved.
                GameAction gameAction = GameAction.BuildActivateTriggeredAbility(actor.BuildActionTarget(), chosenTargets.ToActionTargetArray(), abilityIndex);
                string error = GameSimulator.ApplyAction(sgame, actingPlayer.Index, gameAction, isLocalUIAction, actor);
                if (error != null) {
                    return "failed to resolve active activate triggered ability action: " + error;
                }

                return null;
            }

            public override void Present(SGame sgame, Presentation presentation, bool isReload) {
                base.Present(sgame, presentation, isReload);

                // The base shows the waiting marquee first, then the effect draws its targeting
                // presentation for this state.
                TriggeredTargetedAbilityEffect.PresentTriggeredTargeting(sgame, presentation, this, isReload);
            }
        }
    }
}
