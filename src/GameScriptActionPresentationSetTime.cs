/*
 * Sets the active presentation's current time to CurrentTime; an inactive presentation is left
 * unchanged.
 */
namespace BrisaTec.Ccg
{
	public class GameScriptActionPresentationSetTime : IGameScriptAction
	{
		public float CurrentTime;

		public void Initialize(GameScriptTrigger trigger, bool isSessionTrigger) { }

		public void Execute(ref GameScriptContext context)
		{
			if (context.Presentation.IsActive)
			{
				context.Presentation.SetCurrentTime(CurrentTime);
			}
		}
	}
}
