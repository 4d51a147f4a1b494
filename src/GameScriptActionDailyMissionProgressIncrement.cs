/*
 * Script action that adds to a player's daily mission progress by the amount its value expression
 * returns. It counts only when the player has a server-side player, the game is not over and the
 * current action is not a validation pass. Initialize has no work to do.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
	internal class GameScriptActionDailyMissionProgressIncrement : IGameScriptAction
	{
		private readonly PlayerSetup PlayerSetup;
		private readonly GUID DailyMissionGuid;
		private readonly IEval<long> ValueEval;

		private GameScriptActionDailyMissionProgressIncrement(){}

		public GameScriptActionDailyMissionProgressIncrement(PlayerSetup playerSetup, GUID dailyMissionGuid, IEval<long> valueEval)
		{
			PlayerSetup = playerSetup;
			DailyMissionGuid = dailyMissionGuid;
			ValueEval = valueEval;
		}

		public void Execute(ref GameScriptContext context)
		{
			SActivationContext sActivationContext = context.SActivationContext;

			if (PlayerSetup != null && PlayerSetup.ServerPlayer != null &&
				!context.SGame.IsGameOver && !context.SGame.IsValidateAction)
			{
				PlayerSetup.ServerPlayer.DailyMissionProgressIncrement(DailyMissionGuid, ValueEval.Evaluate(ref sActivationContext));
			}
		}

		public void Initialize(GameScriptTrigger trigger, bool isSessionTrigger)
		{
		}
	}
}
