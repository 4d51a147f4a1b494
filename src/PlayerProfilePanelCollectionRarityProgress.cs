/*
 * Shows a completion proportion as a whole-number percentage label and as the fill amount of an
 * image. The setter refreshes only on a real change, and Start refreshes once so the initial
 * serialized value is displayed.
 */
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class PlayerProfilePanelCollectionRarityProgress : MonoBehaviour
	{
		public Text PercentText;

		public Image ProgressFill;

		private float proportionComplete;

		public float ProportionComplete
		{
			get
			{
				return proportionComplete;
			}
			set
			{
				if (proportionComplete != value)
				{
					proportionComplete = value;
					OnProportionChanged();
				}
			}
		}

		private void Start()
		{
			OnProportionChanged();
		}

		private void OnProportionChanged()
		{
			ParamGuard guard = default(ParamGuard);
			if (XDebug.Verify(PercentText != null, guard, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfilePanelCollectionRarityProgress.cs", 38))
			{
				// Rounds to a percentage but pins the ends. 0.004 rounds to 0 yet shows 1%, and
				// 0.996 rounds to 100 yet shows 99%, so 0% appears only at 0 or below and 100%
				// only at 1 or above.
				int num = XMath.Clamp((int)Mathf.Round(proportionComplete * 100f), 0, 100);
				if (num == 0 && proportionComplete > 0f)
				{
					num = 1;
				}
				if (num == 100 && proportionComplete < 1f)
				{
					num = 99;
				}
				PercentText.text = $"{num}%";
			}
			if (XDebug.Verify(ProgressFill != null, default(ParamGuard), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfilePanelCollectionRarityProgress.cs", 51))
			{
				// The fill receives the raw proportion, not the adjusted percentage, so it can
				// differ slightly from the label near the ends.
				ProgressFill.fillAmount = proportionComplete;
			}
		}
	}
}
