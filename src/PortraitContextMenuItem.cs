/*
 * A context menu row that stores whether it is interactable in its TouchableGraphic's
 * raycastTarget flag, and recolors its label to show the enabled or disabled state.
 */
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
	public class PortraitContextMenuItem : XScrollListItem
	{
		public Color EnabledColor = Color.white;

		public Color DisabledColor = Color.gray;

		public override bool Interactable
		{
			get
			{
				// Reading returns false when no TouchableGraphic is attached. Setting tolerates a
				// missing graphic or label and updates whichever exists.
				TouchableGraphic component = GetComponent<TouchableGraphic>();
				return XDebug.Verify(component != null, default(ParamGuard), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameUi\\PortraitContextMenuItem.cs", 26) && component.raycastTarget;
			}
			set
			{
				TouchableGraphic component = GetComponent<TouchableGraphic>();
				if (component != null)
				{
					component.raycastTarget = value;
				}
				if (Label != null)
				{
					Label.Color = (value ? EnabledColor : DisabledColor);
				}
			}
		}
	}
}
