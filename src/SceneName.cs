/*
 * Scene names for loading, each taken from its Globals constant.
 */
namespace BrisaTec.Ccg {
	public static class SceneName {
		public const string MainMenu2 = Globals.MainMenu2SceneName;
		public const string PackOpening = Globals.PackOpeningSceneName;
	}
}
