/*
 * Scene singleton holding the tooltip parent and tooltip transforms.
 */
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class TooltipTarget : SceneSingleton<TooltipTarget>
	{
		public Transform tooltipParent;
		public Transform tooltipTransform;
	}
}
