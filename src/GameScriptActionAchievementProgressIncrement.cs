/*
 * Script action that adds to a player's achievement progress by the amount its value expression
 * returns. Progress is counted only when the player has a server-side player, the game is not over
 * and the current action is not a validation pass. Initialize has nothing to set up because all
 * inputs come through the constructor.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
	internal class GameScriptActionAchievementProgressIncrement : IGameScriptAction
	{
		private readonly PlayerSetup PlayerSetup;
		private readonly GUID AchievementGuid;
		private readonly IEval<long> ValueEval;

		private GameScriptActionAchievementProgressIncrement(){}

		public GameScriptActionAchievementProgressIncrement(PlayerSetup playerSetup, GUID dailyMissionGuid, IEval<long> valueEval)
		{
			PlayerSetup = playerSetup;
			AchievementGuid = dailyMissionGuid;
			ValueEval = valueEval;
		}

		public void Execute(ref GameScriptContext context)
		{
			SActivationContext sActivationContext = context.SActivationContext;

			if (PlayerSetup != null && PlayerSetup.ServerPlayer != null &&
				!context.SGame.IsGameOver && !context.SGame.IsValidateAction)
			{
				PlayerSetup.ServerPlayer.AchievementProgressIncrement(AchievementGuid, ValueEval.Evaluate(ref sActivationContext));
			}
		}

		public void Initialize(GameScriptTrigger trigger, bool isSessionTrigger)
		{
		}
	}
}
