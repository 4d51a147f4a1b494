using System.Collections;
using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;
using BrisaTec;

namespace BrisaTec.Ccg {

public class Letterbox : MonoBehaviour
{
	/// <summary>
	/// The minimum screen width / height ratio.
	/// 
	/// Narrower screens are cropped vertically.
	/// 
	/// Default value of 1.25 represents an exact 5:4 ratio.
	/// </summary>
	public float MinRatio = 5f/4f;
	
	/// <summary>
	/// The maximum screen width / height ratio.
	/// 
	/// Wider screens are cropped horizontally.
	/// 
	/// Default value of 2.7777777 represents a 25:9 ratio.
	/// </summary>
	public float MaxRatio = 2.7777777f;

	/// <summary>
	/// The letterboxing camera:
	/// 
	/// It is enabled while the background is shown.
	/// </summary>
	public Camera	LetterboxCamera;

	/// <summary>
	/// The background RawImage of the letterboxing camera:
	/// 
	/// The background uses a RawImage to act as a tiled fill
	/// in the screen to fill out the additional space.
	/// </summary>
	public RawImage Background;
	
	/// <summary>
	/// The background tile size in pixels, clamped to a minimum of 1.
	/// </summary>
	public Vector2 TileXY;
	
	/// <summary>
	/// A list of Cameras to apply the calculations to.
	/// 
	/// These are obtained by performing a find in the Start() callback.
	/// </summary>
	private List<Camera> cameras = new List<Camera>();
	
	/// <summary>
	/// Remember the ratio so we only have to perform the calculation when we need to.
	/// </summary>
	private float screenRatio;
	
	/// <summary>
	/// The coroutine handle so we can keep track of the letterboxing background lifespan.
	/// </summary>
	private Coroutine disableLetterboxCameraCoroutine;
	
	// Use this for initialization
	void Start () 
	{
		// Get all of the cameras
		foreach (var camera in MonoBehaviourUtil.FindObjectsOfType<Camera>(true))
		{
			// Skips the camera on this object itself, so the letterbox camera keeps its own full
			// rect.
			if (camera.transform != transform)
			{
				// Only include those with no targetTexture as we cannot crop those and make them fit.
				if (camera.targetTexture == null && camera.transform.GetComponent<ImposterRenderer>() == null)
				{
					cameras.Add(camera);
				}
			}
		}
		
		XDebug.Log(string.Format("Letterbox: {0} cameras found.", cameras.Count));
	}
	
	// Update is called once per frame
	void Update () 
	{
		update ();
	}
	
	/// <summary>
	/// Recomputes camera viewports only when the aspect ratio changes, keeping the game view
	/// between MinRatio and MaxRatio.
	/// </summary>
	void update()
	{
		// Don't update while the screen has no size.
		if (Screen.width == 0)
		{
			return;
		}
		
		// Calculate the screen ratio.
		float currentScreenRatio = (float)Screen.width / (float)Screen.height;
		
		// Early out if there is very little change in the screen ratio.
		if (XMath.Approximately(currentScreenRatio, screenRatio))
		{
			return;
		}

		// Capture our new and our previous ratio to determined state change.
		bool wasInRange = screenRatio >= MinRatio && screenRatio <= MaxRatio;
		screenRatio = currentScreenRatio;
		bool isInRange = screenRatio >= MinRatio && screenRatio <= MaxRatio;
	
		// If we stayed within range, just hide the background.
		if (wasInRange && isInRange)
		{
			enableBackground(false);
			return;
		}

		// In the event that we're within range, update the cameras to maximize their viewport rect.
		if (isInRange)
		{
			// Coming back into range from outside, the camera rects must be restored to the full
			// screen. The background is left for the pending coroutine to hide.
			updateCameras(new Rect(0, 0, 1, 1));
			return;
		}
		
		// Show the background and set the coroutine to disable it after a bit.
		enableBackground(true);
		// This runs after enableBackground(true), which stops any pending hide coroutine. Starting
		// it here means each out-of-range resize restarts the one-second hide timer instead of
		// being cancelled by it.
		MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref disableLetterboxCameraCoroutine, disableCouroutine());

		// Minimum constraint compare:
		if (screenRatio < MinRatio)
		{
			// The proportion of the screen height covered.
			float proportion = screenRatio / MinRatio;
			// Narrow screen: the viewport keeps full width and is centred vertically. For example,
			// a 4:3 screen (ratio 1.333) is taller than MinRatio allows, but 1.333 is above 1.25,
			// so it stays in range. At ratio 1.0 the height proportion is 1.0/1.25 = 0.8, giving a
			// y offset of 0.1.
			updateCameras(new Rect(0, (1 - proportion)/2, 1, proportion));
			return;
		}
		else
		{	
			// The proportion of the screen width covered.
			float proportion = MaxRatio / screenRatio;
			// Wide screen: the viewport keeps full height and is centred horizontally. At ratio
			// 3.5 the width proportion is 2.7778/3.5 ≈ 0.794, giving an x offset of ≈ 0.103.
			updateCameras(new Rect((1 - proportion)/2, 0, proportion, 1));
			return;
		}
	}
	
	IEnumerator disableCouroutine()
	{
		// Disable the letterbox camera after a second.
		yield return new WaitForSecondsRealtime(1.0f);
		enableBackground(false);
	}

	void enableBackground(bool value)
	{
		// Enable the camera.
		if (LetterboxCamera != null)
		{
			LetterboxCamera.enabled = value;
		}
		
		// Enable or disable the background.
		if (Background != null)
		{
			Background.gameObject.SetActive(value);
			if (value)
			{
				// Clamp to a minimum of 1.
				float xt = XMath.Max(TileXY.x, 1f);
				float yt = XMath.Max(TileXY.y, 1f);
				
				// The uvRect size counts how many tiles span the screen. For example, 1920 px / 64
				// px tiles gives 30 repeats across.
				Background.uvRect = new Rect(0, 0, Screen.width / xt, Screen.height / yt);
				// Stops an earlier hide timer so it cannot hide the background that was just
				// shown.
				MonoBehaviourUtil.SafeStopCoroutine(this, ref disableLetterboxCameraCoroutine);
			}
		}
	}
	
	void updateCameras(Rect rect)
	{
		foreach(var camera in cameras)
		{
			camera.rect = rect;
		}
	}
}

} // namespace BrisaTec.Ccg
