namespace BrisaTec.Ccg
{
	using UnityEngine;
	using UnityEngine.UI;
	
	// This class defines a scroll view that contains story slugs.
	public class StorySlugScrollView : SlugScrollView<StorySlug>
	{
	
	};
}
