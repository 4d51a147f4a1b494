/*
 * Runs the defy-death step that ends the turn. Activate and HardClose both go through
 * ActivateInternal and differ only in the isLocalUIAction flag they pass. On the first call, while
 * Pending is set, it forces every current-turn player's end-turn stage up to Hard. It then clears
 * Pending, presents the phase's end, swaps itself for an end-turn phase state and starts the end
 * turn. Every call finalizes the end turn whenever the game's phase reads EndTurn.
 */
using System.Text;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class DefyDeathGamePhase : BasePhaseState
    {
        /// <summary>
        /// Copied by Clone and hashed by both Checksum and PrintInternal, so two copies only match
        /// when this flag agrees.
        /// </summary>
        bool    HasTriggeredEndTurn;

        private DefyDeathGamePhase()
        {
        }

        public DefyDeathGamePhase(IID iid, SPlayer actingPlayer)
            : base(iid, GamePhaseT.DefyDeath, actingPlayer)
        {
        }

        public override PhaseState Clone(SGame sgame)
        {
            var that = new DefyDeathGamePhase();

            that.clone(this);

            that.HasTriggeredEndTurn    = HasTriggeredEndTurn;

            return that;
        }

        public override uint Checksum(uint crc, ChecksumFlags checksumFlags = ChecksumFlags.None)
        {
            crc = base.Checksum(crc, checksumFlags);

            // PrintInternal adds the same value in the same order after the base, so its printed
            // running CRC equals this result.
            crc = CRC32.Add(HasTriggeredEndTurn, crc);

            return crc;
        }

        protected override uint PrintInternal(StringBuilder strb, uint crc, ChecksumFlags checksumFlags = ChecksumFlags.None)
        {
            crc = base.PrintInternal(strb, crc, checksumFlags);

            strb.AppendFormat("HasTriggeredEndTurn:{0} [{1:x}]\n", HasTriggeredEndTurn,         crc = CRC32.Add(HasTriggeredEndTurn, crc));

            return crc;
        }

        public override void Activate(SGame sgame)
        {
            ActivateInternal(sgame, false);
        }

        public override string HardClose(SGame sgame, bool isLocalUIAction)
        {
            ActivateInternal(sgame, isLocalUIAction);

            // This PhaseState will self-terminate in ActivateInternal upon end-turn completion

            return null;
        }

        private void ActivateInternal(SGame sgame, bool isLocalUIAction)
        {
            using (var presentation = Presentation.Build(sgame, "DefyDeath"))
            {
                if (this.Pending)
                {
                    foreach (var p in sgame.players)
                    {
                        // Only players below Hard are raised; a player already at Hard or beyond
                        // keeps its stage.
                        if(p.IsCurrentTurn && p.EndTurnStage < EndTurnStage.Hard)
                        {
                            p.EndTurnStage = EndTurnStage.Hard; // force complete end-turn
                        }
                    }

                    // Cleared before the state is popped, so a later call skips this block and can
                    // only reach the finalize step below.
                    this.Pending = false;

                    // present completion of defy death phase

                    PresentPreEndPhaseState(presentation);

                    // commit to progressing the end-turn

                    sgame.PopPhaseState();
                    sgame.PushEndTurnPhaseState();
                    GameSimulator.EndTurn(sgame, presentation, isLocalUIAction);
                }

                // Checked outside the Pending block, so it covers both the end turn just started
                // above and a repeat call that finds Pending already cleared.
                if (sgame.GamePhase == GamePhaseT.EndTurn)
                {
                    GameSimulator.FinalizeEndTurn(sgame, isLocalUIAction);
                }
            }
        }
    }
}
