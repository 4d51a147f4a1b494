/*
 * Flips a SpriteRenderer through a frame array driven by an externally set FrameIndex, also in
 * edit mode.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
[ExecuteInEditMode]
public class LegacySpriteAnimation : MonoBehaviour 
{
	public SpriteRenderer SpriteRenderer;
	public Sprite[] Frames;
	public float FrameIndex;
	
	public void Update() 
	{
		if (SpriteRenderer != null)
		{
			// The fraction is truncated; an index outside the array clears the sprite.
			int idx = (int)FrameIndex;
			if (idx >= 0 && idx < Frames.Length)
			{				
				SpriteRenderer.sprite = Frames[idx];
			}
			else
			{	
				SpriteRenderer.sprite = null;
			}
		}
	}
	
}

} // namespace BrisaTec.Ccg
