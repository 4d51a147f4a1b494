/*
 * Excludes this group at initialization unless IsTopBarAvailableConsidered is set and whether the
 * TopBar scene singleton exists matches IsTopBarAvailable.
 */
using BrisaTec.Util;
using XDebug = BrisaTec.XDebug;

namespace BrisaTec.Ccg
{
	public class EnableIfFx : FxGroup
	{
		public bool IsTopBarAvailableConsidered;
		public bool IsTopBarAvailable;

		protected override bool OnInitialize(FxRoot fxRoot)
		{
			if (!base.OnInitialize(fxRoot))
			{
				XDebug.LogWarning("Failed to initialize base");
				return false;
			}

			if (!IsTopBarAvailableConsidered || SceneSingleton<TopBar>.IsInstantiated != IsTopBarAvailable)
			{
				// Initialize still succeeds, and StartFx then returns early for Excluded.
				Status = StatusT.Excluded;
			}

			return true;
		}
	}
}
