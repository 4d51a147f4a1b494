/*
 * Advances the active presentation's current time by Seconds; an inactive presentation is left
 * unchanged.
 */
namespace BrisaTec.Ccg
{
	public class GameScriptActionWaitForSeconds : IGameScriptAction
	{
		public float Seconds;

		public void Initialize(GameScriptTrigger trigger, bool isSessionTrigger) { }

		public void Execute(ref GameScriptContext context)
		{
			if (context.Presentation.IsActive)
			{
				context.Presentation.IncrementCurrentTime(Seconds);
			}
		}
	}
}
