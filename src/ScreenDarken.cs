/*
 * Fades an Image's alpha between zero and the colour it had at Awake, over fadeTime seconds. Awake
 * stores that colour, makes it transparent and deactivates the object. FadeIn and FadeOut set the
 * target and reactivate the object, Update lerps toward the target, and a finished fade-out
 * deactivates the object again.
 */
using UnityEngine;
using UnityEngine.UI;

using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class ScreenDarken : MonoBehaviour
	{
		public float fadeTime;

		Image image;

		Color onColor;
		Color endColor;
		Color startColor;
		
		float startTime;

		public void Awake()
		{
			image = transform.GetComponent<Image>();

			image.enabled = true;
			
			onColor = new Color(image.color.r, image.color.g, image.color.b, image.color.a);
			
			image.color = new Color(image.color.r,image.color.g, image.color.b, 0);

			gameObject.SetActive(false);
		}		

		public void Update()
		{
			if( image.color != endColor )
			{		
				float cmpl  = fadeTime > 0 ? XMath.Clamp( (Time.time - startTime) / fadeTime, 0f, 1f ): 1f;
				image.color = Color.Lerp( startColor, endColor, cmpl );
			}
			else
			{
				//if we are faded all the way, set active to false
				if(endColor.a == 0)
				{
					gameObject.SetActive(false);
				}
			}
		}
		
		public void FadeIn()
		{
			gameObject.SetActive(true);
			
			endColor  = onColor;
			
			startColor = onColor;
			
			startColor.a = 0;

			// Back-dating the start time resumes from the current alpha: alpha 0.5 with fadeTime 2
			// starts one second in, halfway.
			startTime = Time.time - ( image.color.a *  fadeTime );
		}

		public void FadeOut()
		{
			gameObject.SetActive(true);

			endColor  = onColor;

			endColor.a = 0;

			startColor = onColor;

			startTime = Time.time - (1f - image.color.a) * fadeTime;
		}
	}
}
