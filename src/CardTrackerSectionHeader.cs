/*
 * Labels one card tracker section, recording its tracked zone and showing the localized text for
 * the given key.
 */
using BrisaTec;
using UI = UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class CardTrackerSectionHeader : UnityEngine.MonoBehaviour
	{
		public CardTracker.TrackedZone	Zone { get; set; }
		public UI.Text					Text;

		public void Init(CardTracker.TrackedZone zone, string key)
		{
			Zone = zone;

			if (XDebug.Verify(Text != null))
			{
				Text.text = Localization.Get(key);
			}
		}
	}
}
