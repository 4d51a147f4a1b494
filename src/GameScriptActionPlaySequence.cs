/*
 * Shows the story sequence for this trigger event in the current mission. The sequence is looked
 * up in the world database by mission GUID and scheduled at the presentation's last node end time,
 * spanning the sequence's computed length.
 */
namespace BrisaTec.Ccg
{
	public class GameScriptActionPlaySequence : IGameScriptAction
	{
		public StoryTriggerEvent Trigger;

		public void Initialize(GameScriptTrigger trigger, bool isSessionTrigger) { }

		public void Execute(ref GameScriptContext context)
		{
			var gameGUID = context.SGame.GameSetup.MissionGuid;
			StoryTriggerEvent storyTrigger = Trigger;
			StorySequence storySequence = null;
			// With an invalid mission GUID no lookup is made, so the sequence stays null and only
			// a warning is logged.
			if (gameGUID != GUID.Invalid)
			{
				storySequence = Util.MTSingleton<WorldDatabase>.Instance.storydb.GetStorySequence(gameGUID, storyTrigger);
			}

			if (XDebug.VerifyWarn(storySequence != null, "Missing story sequence for mission guid='{0}' trigger='{1}", gameGUID, storyTrigger))
			{
				context.Presentation.Sequence(IID.Invalid, context.Presentation.GetLastNodeEndTime(), storySequence.CalcSequenceLength(), () =>
				{
					Util.SceneSingleton<GameController>.Instance.StoryController.Show(gameGUID, storyTrigger);
				});
			}
		}
	}
}
