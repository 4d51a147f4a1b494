/*
 * Shared base for phases in which one player must make a choice. It records that player by index
 * and IID, lets only them act, and reports that the phase must be closed. Subclasses call the
 * protected constructor, call clone from their own Clone, and chain Checksum and PrintInternal
 * before adding their own fields. On presentation it shows other players a decision-in-progress
 * marquee and keeps its id in MarqueeId, which both end hooks use to cancel it.
 */
using UnityEngine;
using BrisaTec.Util;
using SPlayerActionMask = System.UInt32;
using SPlayerVisionMask = System.UInt32;

namespace BrisaTec
{
    namespace Ccg
    {
        // A phase where a player is making a choice.
        public abstract class BasePhaseState : PhaseState
        {
            /// <summary>
            /// Set to -1, together with IID.Invalid, when the state is built without an acting
            /// player; in Checksum that -1 is cast to uint and added as 0xFFFFFFFF.
            /// </summary>
            public int actingPlayerIndex;
            public IID actingPlayerIID;

            // Local UI state
            [System.NonSerialized]
            protected int MarqueeId;

            protected BasePhaseState() : base()
            {
            }

            // PhaseState interface implementation.

            protected BasePhaseState(IID iid, GamePhaseT gamePhase, SPlayer actingPlayer) : base(iid, gamePhase, true)
            {
                if (actingPlayer != null)
                {
                    actingPlayerIndex = actingPlayer.Index;
                    actingPlayerIID = actingPlayer.Iid;
                }
                else
                {
                    actingPlayerIndex = -1;
                    actingPlayerIID = IID.Invalid;
                }
            }

            /// <summary>
            /// Copies MarqueeId as well, so a cloned state can cancel a marquee put up before
            /// cloning.
            /// </summary>
            protected void clone(BasePhaseState other)
            {
                base.clone(other);
                actingPlayerIndex = other.actingPlayerIndex;
                actingPlayerIID = other.actingPlayerIID;
                MarqueeId = other.MarqueeId;
            }

            /// <summary>
            /// Adds the acting player index, then the IID, in the same order and with the same
            /// casts as Checksum.
            /// </summary>
            protected override uint PrintInternal(System.Text.StringBuilder strb, uint crc, ChecksumFlags checksumFlags = ChecksumFlags.None)
            {
                crc = base.PrintInternal(strb, crc, checksumFlags);

                strb.AppendFormat("actingPlayerIndex:{0} [{1:x}]\n", actingPlayerIndex, crc = CRC32.Add((uint)actingPlayerIndex, crc));
                strb.AppendFormat("actingPlayerIID:{0} [{1:x}]\n", actingPlayerIID, crc = CRC32.Add((uint)actingPlayerIID, crc));

                return crc;
            }

            public override uint Checksum(uint crc, ChecksumFlags checksumFlags = ChecksumFlags.None)
            {
                crc = base.Checksum(crc, checksumFlags);

                crc = CRC32.Add((uint)actingPlayerIndex, crc);
                crc = CRC32.Add((uint)actingPlayerIID, crc);

                return crc;
            }

            /// <summary>
            /// An action is allowed only when the game's current acting player is this state's
            /// player and that player is alive; a null game is refused. The gameAction argument is
            /// not inspected.
            /// </summary>
            public override bool CanPerform(SGame sgame, GameAction gameAction)
            {
                return sgame != null && actingPlayerIndex == sgame.ActingPlayer && sgame.IsPlayerAlive(sgame.ActingPlayer);
            }

            /// <summary>
            /// Unlike CanPerform, this only compares indices and does not check whether the player
            /// is alive.
            /// </summary>
            public override bool CanAct(SGame sgame, int playerIndex)
            {
                return actingPlayerIndex == playerIndex;
            }

            public override bool RequiresClose
            {
                get
                {
                    return true;
                }
            }

            public override void Present(SGame sgame, Presentation presentation, bool isReload)
            {
                XDebug.Log($"Presenting {this}");
                PresentAnotherPlayerIsMakingDecision(presentation);
            }

            /// <summary>
            /// Both this pre-end hook and PresentEnd cancel the marquee, so whichever runs first
            /// removes it. TryCancel receives MarqueeId by ref and can update the stored id.
            /// </summary>
            public override void PresentPreEndPhaseState(Presentation presentation)
            {
                base.PresentPreEndPhaseState(presentation);
                PresentEndAnotherPlayerIsMakingDecision(presentation);
            }

            public override void PresentEnd(Presentation presentation)
            {
                base.PresentEnd(presentation);
                PresentEndAnotherPlayerIsMakingDecision(presentation);
            }

            protected virtual void PresentAnotherPlayerIsMakingDecision(Presentation presentation)
            {
                Player localPlayer = GameController.Instance.LocalPlayer;
                if (localPlayer == null)
                    return;

                // We always play this sequence from the perspective of the local player,
                // who may not even be the actual actor/victim in the situation.
                presentation.Sequence(localPlayer.Iid, PresentationChannel.Marquee, 0f, 0f, () =>
                {
                    // Don't boot a bunch of null state during the game over phase.
                    if (GameController.Instance.SGame.IsGameOver)
                        return;

                    // The acting player is looked up when the sequence plays, not when it is
                    // queued.
                    Player actingPlayer = GameController.GetPlayer(actingPlayerIndex);
                    if (!XDebug.Verify(actingPlayer != null))
                        return;

                    string message = null;
                    // The acting player's relation to the local viewer picks the message. Ally or
                    // the two opponent relations get text, and Owner gets none. Any other relation
                    // logs a warning and yields an empty string, which the check below also skips.
                    Relation relation = GameController.Instance.GetRelation(actingPlayer.Index, localPlayer.Index);
                    switch (relation)
                    {
                        case Relation.Ally:
                            message = Localization.Get("AllyMakingDecision");
                            break;
                        case Relation.Opponent:
                        case Relation.OpponentAlly:
                            message = Localization.Get("OpponentMakingDecision");
                            break;
                        case Relation.Owner:
                            // We don't actually want to show "Waiting for yourself" in the TD game. Just return without
                            // displaying the marquee.
                            break;
                        default:
                            XDebug.LogWarning($"Unhandled relation: {relation}");
                            message = string.Empty;
                            break;
                    }

                    // Only show this in situations where it's not obvious you're waiting on other player.
                    bool isPlayersTurn = GameController.Instance.IsPlayersTurn(localPlayer.Index);

                    if (!string.IsNullOrEmpty(message))
                    {
                        // An opponent's decision is shown only during the local player's turn,
                        // while an ally's is shown at any time. The duration is infinite, so the
                        // marquee stays until the end hook cancels it through MarqueeId.
                        if (isPlayersTurn || relation == Relation.Ally)
                        {
                            MarqueeId = GameController.Instance.Marquee.Display(message, TextAnchor.MiddleCenter, Color.white, float.PositiveInfinity,
                                false, -1f, Marquee.EntryBehavior.FadeIn, Marquee.ExitBehavior.FadeOut);
                        }
                    }
                });
            }

            /// <summary>
            /// Uses the same local player id and Marquee channel as the sequence that displays the
            /// message.
            /// </summary>
            protected virtual void PresentEndAnotherPlayerIsMakingDecision(Presentation presentation)
            {
                Player localPlayer = GameController.Instance.LocalPlayer;
                if (localPlayer == null)
                    return;

                // We always play this sequence from the perspective of the local player,
                // who may not even be the actual actor/victim in the situation.
                presentation.Sequence(localPlayer.Iid, PresentationChannel.Marquee, 0f, 0f, () =>
                {
                    GameController.Instance.Marquee.TryCancel(ref MarqueeId);
                });
            }
        }
    }
}
