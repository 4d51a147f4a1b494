/*
 * Moves the current player's first burned library card to the last index of the library, at once
 * rather than through the presentation. If no card is burned, verification fails and the library
 * is untouched.
 */
using System.Linq;

namespace BrisaTec.Ccg
{
	class GameScriptActionTutorialBurntCardShuffle : IGameScriptAction
	{
		public void Execute(ref GameScriptContext context)
		{
			SPlayer player = context.SGame.GetPlayer(context.SGame.CurrentPlayerIdx);
			if (XDebug.Verify(player != null))
			{
				int burnCardIndex = player.library.FindIndex((SLibCard libcard) => libcard.BurnState == BurnState.Burned);
				if (XDebug.Verify(burnCardIndex >= 0))
				{
					player.library.MoveCardAt(burnCardIndex, player.library.Count() - 1);
				}
			}
		}

		public void Initialize(GameScriptTrigger trigger, bool isSessionTrigger)	{ }
	}
}
