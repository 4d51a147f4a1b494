/*
 * Shuffles a player's library with the game's random generator. It accepts either the player or
 * the library itself as the target. In presentation mode it also queues a shuffle animation and
 * the library's known-card presentation.
 */
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class ShuffleLibraryEffect : CardEffect
    {
        public override TargetFlagSet ValidTargetFlags => TargetFlagPreset.AnyPlayer | TargetFlag.Library;

        public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
        {
            // Any other target type returns an Error before anything changes.
            if ((context.STarget.ActionTargetType != ActionTarget.Type.Player) &&
                (context.STarget.ActionTargetType != ActionTarget.Type.Library))
                return new ActivationResult(ActivationResultType.Error,
                    "simulate ShuffleLibraryEffect: invalid target type");

            SLibrary library = null;

            // Both objects are found whichever one was targeted: a player gives its library and a
            // library gives its SPlayer. If either cannot be found, the result is an Error.
            SPlayer player = context.STarget as SPlayer;

            if (player != null)
                library = player.Library;

            if (library == null)
                library = context.STarget as SLibrary;

            if (library == null)
                return new ActivationResult(ActivationResultType.Error,
                    "simulate ShuffleLibraryEffect: failed to get library");

            if (player == null)
                player = library.SPlayer;

            if (player == null)
                return new ActivationResult(ActivationResultType.Error,
                    "simulate ShuffleLibraryEffect: failed to get player");

            ActivationResult result = InitializeAndTryRevealStealthAndPresent(context.sgame, context.sactor, ability,
                context.STarget);

            // The shuffle draws from sgame.rng, so the new order follows the game's own random
            // state.
            library.Shuffle(context.sgame.rng);

            if (context.sgame.IsPresentation)
            {
                using (Presentation presentation = Presentation.Build(context.sgame, "ShuffleLibraryEffect"))
                {
                    // The player index is captured instead of the player, so the lambda looks up
                    // the view-side Player when it runs.
                    int playerIndex = player.Index;

                    // pnode is declared first so that the lambda can pass its own sequence node to
                    // AnimateShuffle.
                    PresentationNode pnode = null;
                    pnode = presentation.Sequence(player.Iid, PresentationChannel.Library, 0f, 1f, false, () =>
                        {
                            Player presentedPlayer = GameController.GetPlayer(playerIndex);
                            if (XDebug.Verify(presentedPlayer != null)) presentedPlayer.Library.AnimateShuffle(pnode);
                        }
                    );

                    Library.PresentKnownList(presentation, player);
                }
            }

            return result;
        }
    }
}
