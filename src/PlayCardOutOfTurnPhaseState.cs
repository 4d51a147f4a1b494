/*
 * Gives one player a window to play a card out of turn or to decline. CanPerform admits only the
 * four out-of-turn play types and NoActionOutOfTurn, and they must also pass the base check.
 * CanPlayCard further limits cards to those owned by the acting player while that player is alive.
 * The decline button submits a NoActionOutOfTurn action through GamePerformer. HardClose drops the
 * window without acting. Other players see a marquee whose text depends on their relation to the
 * acting player.
 */
using System.Text;
using System;

using Util = BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class PlayCardOutOfTurnPhaseState : BasePhaseState
    {
        /// <summary>
        /// Clone copies this field as it stands; it is not hashed by Checksum.
        /// </summary>
        public DeclineActionPanel DeclineActionPanel;

        private PlayCardOutOfTurnPhaseState()
        {
        }

        public PlayCardOutOfTurnPhaseState(IID iid, SPlayer actingPlayer)
            : base(iid, GamePhaseT.PlayCardOutOfTurn, actingPlayer)
        {
        }

        public override PhaseState Clone(SGame sgame)
        {
            var that = new PlayCardOutOfTurnPhaseState();

            that.clone(this);

            that.MarqueeId = this.MarqueeId;
            that.DeclineActionPanel = this.DeclineActionPanel;

            return that;
        }

        public override uint Checksum(uint crc, ChecksumFlags checksumFlags = ChecksumFlags.None)
        {
            // The result is exactly the base checksum, and PrintInternal likewise prints only base
            // fields.
            crc = base.Checksum(crc, checksumFlags);

            return crc;
        }

        protected override uint PrintInternal(StringBuilder strb, uint crc, ChecksumFlags checksumFlags = ChecksumFlags.None)
        {
            crc = base.PrintInternal(strb, crc, checksumFlags);

            return crc;
        }

        public override void Activate(SGame sgame)
        {
            PlayCardOutOfTurnEffect.ActivatePhaseState(sgame);
        }

        /// <summary>
        /// Unlike the discard state, closing chooses no action for the player: it pops the phase
        /// stack and always reports success.
        /// </summary>
        public override string HardClose(SGame sgame, bool isLocalUIAction)
        {
            this.Pending = false; // prevents pre/post effects from being resolved

            sgame.PopPhaseState();

            return null;
        }

        public override void Present(SGame sgame, Presentation presentation, bool isReload)
        {
            base.Present(sgame, presentation, isReload);
            PlayCardOutOfTurnEffect.Present(sgame, presentation, this, isReload);
        }

        public void OnClickDeclineButton()
        {
            // The player comes from GameController rather than SGame; if found, a
            // NoActionOutOfTurn action is submitted, a type CanPerform accepts.
            Player player = GameController.GetPlayer(actingPlayerIndex);
            if (XDebug.Verify(player != null))
            {
                GameAction gameAction = GameAction.BuildNoActionOutOfTurn(player);
                GamePerformer.Instance.Perform(player, gameAction, true, true);
            }
        }

        public override CastError CanPlayCard(SGame sgame, SCard scard)
        {
            ParamGuard g = default(ParamGuard);
            // Null arguments give InternalError before any owner check. For example, a card owned
            // by player 2 while player 1 acts gives OwnerCantPlay.
            if (!XDebug.Verify(sgame != null, g) || !XDebug.Verify(scard != null, g))
            {
                return CastError.InternalError;
            }
            if (scard.owner != actingPlayerIndex || !sgame.IsPlayerAlive(scard.owner))
            {
                return CastError.OwnerCantPlay;
            }
            return CastError.None;
        }

        public override bool CanPerform(SGame sgame, GameAction gameAction)
        {
            // The type test runs first, so gameAction must be non-null, and an action of an
            // allowed type must still pass the base check.
            return (gameAction.type == GameAction.Type.CastArtifactOutOfTurn
                || gameAction.type == GameAction.Type.CastSpellOutOfTurn
                || gameAction.type == GameAction.Type.SummonOutOfTurn
                || gameAction.type == GameAction.Type.EnchantLaneOutOfTurn
                || gameAction.type == GameAction.Type.NoActionOutOfTurn)
                && base.CanPerform(sgame, gameAction);
        }

        protected override void PresentAnotherPlayerIsMakingDecision(Presentation presentation)
        {
            Player player = Util.SceneSingleton<GameController>.Instance.LocalPlayer;
            if (XDebug.Verify(player != null))
            {
                // The text is chosen inside the delegate, when the sequence runs rather than when
                // it is queued.
                presentation.Sequence(player.Iid, PresentationChannel.Marquee, 0, 0, delegate
                {

                    Player actingPlayer = GameController.GetPlayer(actingPlayerIndex);

                    if (XDebug.Verify(actingPlayer != null))
                    {
                        string text;
                        // Relation of the acting player to the local player; an Owner relation
                        // means the local player is the one acting.
                        Relation relation = Util.SceneSingleton<GameController>.Instance.GetRelation(actingPlayer.Index, Util.SceneSingleton<GameController>.Instance.LocalPlayer.Index);
                        switch (relation)
                        {
                        case Relation.Owner:
                            text = Localization.Get("PlayCardOutOfTurn");
                            break;
                        case Relation.Ally:
                            text = Localization.Get("PlayCardOutOfTurnAlly");
                            break;
                        case Relation.Opponent:
                        case Relation.OpponentAlly:
                            text = Localization.Get("PlayCardOutOfTurnOpponent");
                            break;
                        // An unlisted relation logs a warning, and the marquee is still shown with
                        // empty text.
                        default:
                            XDebug.LogWarning(string.Format("Unhandled relation: {0}", (object)relation));
                            text = string.Empty;
                            break;
                        }
                        // Shown with an infinite duration, and its id is kept in MarqueeId, which
                        // Clone also copies.
                        MarqueeId = Util.SceneSingleton<GameController>.Instance.Marquee.Display(text, UnityEngine.TextAnchor.MiddleCenter, UnityEngine.Color.white, float.PositiveInfinity);
                    }
                });
            }
        }
    }
}
