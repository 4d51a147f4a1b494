/*
 * A scroll view specialised to hold PortraitSlug items; it adds nothing to the generic
 * SlugScrollView.
 */
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
	public class PortraitScrollView : SlugScrollView<PortraitSlug>
	{
	}
}
