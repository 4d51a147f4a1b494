using System;
using System.Linq;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Scales this canvas according to the screen size.
	/// Can grow and optionally shrink.
	/// </summary>
	[RequireComponent(typeof(Canvas))]
	[DisallowMultipleComponent]
	[ScriptOrder(-100)]
	public class ScreenSizeCanvasScaler : MonoBehaviour
	{
		public Vector2 ReferenceResolution = new Vector3(1600.0f, 1000.0f);
		public Vector2 MinimumResolution = new Vector3(800.0f, 600.0f);
		public float ReferenceDpi = 96.0f;

		[Tooltip("UI is scaled up by this rate multiplied by the ratio of the actual screen size to the ideal size.")]
		[Range(0.0f, 1.0f)]
		public float GrowthRate = 0.8f;

		[Tooltip("UI can be scaled up by at most this factor when the window size exceeds the ideal size.")]
		[Range(1.0f, 12.0f)]
		public float MaxGrowthFactor = 4.0f;

		/// <summary>
		/// E.g. 0.25 means no shrinking until the viewport is below 75% of the reference size in
		/// inches.
		/// </summary>
		[Tooltip("UI will resist shrinking until the shrinkage factor is greater than than this amount. This can be thought of as the percentage of screen space that the UI can grow into as the window shrinks.")]
		[Range(0.0f, 1.0f)]
		public float ShrinkResistance = 0.25f;

		public bool ScaleCanvasRect;

		public float CanvasScaleFactor { get; private set; }

		Canvas canvas;
		RectTransform rectTransform;

		int viewportWidth;
		int viewportHeight;
		float viewportDpi;

		bool dirtyRectTransform;

		// PUBLICS

		public static float EstimateViewportDpi()
		{
			float dpi = Screen.dpi;

			// Workaround bug in Unity 5.3.0 and above where Screen.dpi
			// reports incorrect values in fullscreen windowed mode. This
			// code is temporary until the bug has been fixed in a future
			// version of Unity.

			if (dpi > 0.0f && Screen.fullScreen)
			{
				// Cached values are recalculated when size, DPI or orientation change, or after
				// evdEstimatePeriodSecs.
				long utcNow = XTime.Seconds;
				if (Screen.width != evdScreenWidth || 
				    Screen.height != evdScreenHeight || 
				    dpi != evdScreenDpi ||
				    Screen.orientation != evdScreenOrientation ||
				    utcNow - evdLastEstimate > evdEstimatePeriodSecs)
				{
					evdScreenWidth = Screen.width;
					evdScreenHeight = Screen.height;
					evdScreenDpi = dpi;
					evdScreenOrientation = Screen.orientation;
					evdLastEstimate = utcNow;

					evdDpi = dpi;

					Resolution[] resolutions = Screen.resolutions;

					// Refer to Unity documentation, Nov. 15 2016:
					// https://docs.unity3d.com/ScriptReference/Screen-dpi.html
					// "On some Windows platforms when Fullscreen is set to true 
					//   and Screen.resolutions are matching the Display aspect ratio,
					//   dpi is measured against the resolution's width instead of the 
					//   screen's width, resulting into an incorrect (reduced) dpi value. 
					//   [Workaround] You can solve this by finding your screen's native 
					//   resolution from available Screen.resolutions."
					if (resolutions != null && resolutions.Length > 0)
					{
						// get the max horizontal resolution
						var maxWidth = resolutions.Max(r => r.width);
						if (maxWidth > 1)
						{
							// The width is an int, so integer division applies; a narrower screen
							// truncates to 0 and the line below then keeps the raw dpi.
							evdDpi = evdScreenWidth / maxWidth * dpi;
						}
					}
				}

				dpi = evdDpi == 0.0f ? dpi : evdDpi;
			}
			// ENDWORKAROUND

			// If DPI is 0.0 (e.g on iPad?) assume a DPI.
			// Android specified 160.0f but our display warped significantly
			if (dpi == 0.0f)
			{
				dpi = 96.0f;
				// Logged once per session to avoid a warning every frame, since Update calls this.
				if (!dpiWarningLogged)
				{
					XDebug.LogWarning("UnityEngine.Screen.dpi is 0. Assuming 96.");
					dpiWarningLogged = true;
				}
			}
			return dpi;
		}

		public static float ScreenDiagonal
		{
			get { return screenDiagonal; }
		}

		public void Awake()
		{
			canvas = GetComponent<Canvas>();
			rectTransform = GetComponent<RectTransform>();
			UpdateCanvasScaleFactor();
		}

		void OnEnable()
		{
			dirtyRectTransform = true;
		}

		public void Update()
		{
			// Update if the viewport details have changed since last update
			if (viewportWidth != Screen.width ||
				viewportHeight != Screen.height ||
				viewportDpi != EstimateViewportDpi() ||
				dirtyRectTransform)
			{
				UpdateCanvasScaleFactor();
				dirtyRectTransform = false;
			}
		}

		public void OnRectTransformDimensionsChange()
		{
			dirtyRectTransform = true;
		}

		public void UpdateCanvasScaleFactor()
		{
			if (canvas == null)
				canvas = GetComponent<Canvas>();

			if (canvas != null)
			{
				// Update cached viewport details
				viewportWidth = Screen.width;
				viewportHeight = Screen.height;
				viewportDpi = EstimateViewportDpi();

				// If we scale the Canvas and its RectTransform (via 
				// Canvas.scaleFactor we affect how RectTransform stretch modes 
				// work. That is OK for non-Root canvases; their UI behaves nicer
				// when the RectTransform matches the screen size. The Root Canvas,
				// however, doesn't stretch to match the screen while its scale 
				// factor is increased. Monobehaviours on Unity forums mention 
				// Canvas.scaleFactor used for dynamic resolution scaling on UI 
				// applications (e.g. mobile).

				// Calculate the width/height as expressed in inches
				float viewportWidthInches = viewportWidth / viewportDpi;
				float viewportHeightInches = viewportHeight / viewportDpi;
				float referenceWidthInches = ReferenceResolution.x / ReferenceDpi;
				float referenceHeightInches = ReferenceResolution.y / ReferenceDpi;

				// Determine the shrink and/or growth factor
				// factor < 1: shrink, factor == 1: nothing, factor > 1: grow
				float shrinkFactorX = viewportWidthInches / referenceWidthInches;
				float shrinkFactorY = viewportHeightInches / referenceHeightInches;
				// The tighter axis decides, so the UI fits both dimensions.
				float shrinkFactor = Mathf.Min(shrinkFactorX, shrinkFactorY);

				// scale the canvas and the RectTransform by the specified amount
				CanvasScaleFactor = 1.0f;
				if (shrinkFactor > 1.0f)
				{
					// Scale up the UI only by a fraction of the actual available space. This 
					// provides more consistent UI over many window sizes
					CanvasScaleFactor = 1.0f + (shrinkFactor - 1.0f) * GrowthRate;

					// We should only consume a portion of the window size for UI elements (that is, we don't want the UI to consume the entire screen)
					CanvasScaleFactor = Mathf.Min(CanvasScaleFactor, MaxGrowthFactor);
				}
				else if (shrinkFactor < (1.0f - ShrinkResistance))
				{
					// We resist scaling down the UI until we significantly exceed 
					// the reference screen size by some amount. This keeps our UI 
					// from shrinking too small (at least in the current UI design)
					float shrinkFactorX2 = viewportWidthInches / (referenceWidthInches * (1.0f - ShrinkResistance));
					float shrinkFactorY2 = viewportHeightInches / (referenceHeightInches * (1.0f - ShrinkResistance));
					CanvasScaleFactor = Mathf.Min(shrinkFactorX2, shrinkFactorY2);
				}

				// Apply estimation of relative dpi to real pixes (1rd inch != 96 pixels)
				CanvasScaleFactor *= viewportDpi / ReferenceDpi;

				// Never go below our specified minimum resolution.
				if (MinimumResolution.x > 0 && MinimumResolution.y > 0)
				{
					float shrinkFactorX2 = viewportWidth / MinimumResolution.x;
					float shrinkFactorY2 = viewportHeight / MinimumResolution.y;
					// Caps the factor so the scaled UI never has less than MinimumResolution
					// units; e.g. 1600x1200 pixels against 800x600 allows at most 2.
					CanvasScaleFactor = Mathf.Min(CanvasScaleFactor, Mathf.Min(shrinkFactorX2, shrinkFactorY2));
				}

				// record screendiagonal for later use
				screenDiagonal = Mathf.Sqrt(viewportWidthInches * viewportWidthInches + viewportHeightInches * viewportHeightInches);

				if (canvas.isRootCanvas)
				{
					// Implementation Note: a root canvas always stretches to
					// match the screen size, so there is no point to scaling 
					// the rect + canvas
					if (canvas.scaleFactor != CanvasScaleFactor)
					{
						canvas.scaleFactor = CanvasScaleFactor;
					}
				}
				else
				{
					// Scale the RectTransform so that the canvas appears at the scaled size
					float scaleRatio = CanvasScaleFactor / canvas.scaleFactor;
					rectTransform.localScale = new Vector3(scaleRatio, scaleRatio, scaleRatio);

					// The Epsilon check avoids dividing by zero when the ratio collapses.
					if (ScaleCanvasRect && scaleRatio > Mathf.Epsilon)
					{
						// Resize the rect so that the scale doesn't change its real size
						Rect parentRect = rectTransform.parent.GetComponent<RectTransform>().rect;
						rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, parentRect.width / scaleRatio);
						rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, parentRect.height / scaleRatio);
					}
				}
			}
		}

		static bool dpiWarningLogged;
		static float screenDiagonal;

		// See comment in EstimateViewportDpi()
		const long evdEstimatePeriodSecs = 10;
		static long evdLastEstimate;
		static int evdScreenWidth;
		static int evdScreenHeight;
		static float evdScreenDpi;
		static float evdDpi;
		static ScreenOrientation evdScreenOrientation;
	}
}
