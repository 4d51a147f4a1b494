/*
 * Scene-wide overlay that blurs and darkens the screen and raises C# events for full-screen
 * pointer input. Darkening runs through ScreenDarken's on/off lerp. The ForceBlur, ForceDarken and
 * ForceDarkenAlpha setters apply at once using the database darken time. SetBlurAndDarken, FadeIn
 * and FadeOutScene share one coroutine handle passed to SafeStartSingleCoroutine. Awake caches the
 * canvas camera, so a canvas moved above the overlay can later be restored. IsClickEnabled is
 * simply Touchable's active state, which SetClickEnabled toggles.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;

using BrisaTec.Util;
using System;

namespace BrisaTec.Ccg
{
	[ScriptOrder(-200)]
	public class FullScreenOverlay : SceneSingleton<FullScreenOverlay>, IPointerClickHandler, IPointerUpHandler, IPointerDownHandler
	{
		public event EventHandler OnPointerClickEvent;
		public event EventHandler OnPointerUpEvent;
		public event EventHandler OnPointerDownEvent;

		public LerpToggleImage ScreenDarken;
		public LerpToggleBlur BlurAnimator;
		public TouchableGraphic Touchable;

		private Canvas canvas;
		private Camera canvasCamera;

		public override bool Awake()
		{
			// When the singleton base rejects this instance, setup is skipped and false is passed
			// on.
			if(!base.Awake())
			{
				return false;
			}
			canvas = GetComponent<Canvas>();
			// The original camera is saved so setBlurAndDarken can restore it after aboveOverlay
			// has switched the canvas to OverlayCamera.
			canvasCamera = canvas.worldCamera;
			return true;
		}

		private bool forceBlur;
		public bool ForceBlur
		{
			get { return forceBlur; }
			set
			{
				forceBlur = value;
				updateBlurDarkenStatus();
			}
		}

		private bool forceDarken;
		public bool ForceDarken
		{
			get { return forceDarken; }
			set
			{
				forceDarken = value;
				updateBlurDarkenStatus();
			}
		}

		private float forceDarkenAlpha = 1f;
		public float ForceDarkenAlpha
		{
			get { return forceDarkenAlpha; }
			set
			{
				forceDarkenAlpha = value;
				updateBlurDarkenStatus();
			}
		}

		public bool IsClickEnabled { get { return Touchable.gameObject.activeSelf; } }

		private bool isInitialized = false;
		/// <summary>
		/// Guarded by isInitialized, so calling it early and again from Start is harmless. It hides
		/// Touchable and the darken object and sets the darken alpha mode and transition time.
		/// </summary>
		public void Init()
		{
			if(isInitialized)
			{
				return;
			}
			isInitialized = true;
			if(XDebug.Verify(Touchable != null))
			{
				Touchable.gameObject.SetActive(false);
			}

			if( ScreenDarken != null )
			{
				ScreenDarken.AlphaAffected = true;
				ScreenDarken.TransitionSec = GameDatabase.UiData.DarkenTime;
				ScreenDarken.gameObject.SetActive(false);
			}
			if ( BlurAnimator != null )
			{
				BlurAnimator.UseGameDatabaseValues = true;
			}
		}

		public void Start()
		{
			Init();
		}

		private void getBlurDarkenStatus(out bool blur, out bool darken, out float darkenAlpha)
		{
			blur = forceBlur;
			darken = forceDarken;
			// The alpha only matters while darkening; otherwise it is 0, so the off state is fully
			// transparent.
			darkenAlpha = forceDarken ? forceDarkenAlpha : 0;
		}

		private void updateBlurDarkenStatus()
		{
			getBlurDarkenStatus(out bool blur, out bool darken, out float darkenAlpha);
			if( BlurAnimator != null )
			{
				BlurAnimator.IsOn = blur;
			}
			if( ScreenDarken != null )
			{
				if(darken)
				{
					ScreenDarken.AlphaAffected = true;
					ScreenDarken.TransitionSec = GameDatabase.UiData.DarkenTime;
					// The old AlphaOn is read before it is overwritten, so
					// AdjustConversionAfterEndpointChange receives both the old 0-to-old and the
					// new 0-to-new endpoint ranges.
					float currentAlphaOn = ScreenDarken.AlphaOn;
					ScreenDarken.AlphaOff = 0;
					ScreenDarken.AlphaOn = darkenAlpha;
					ScreenDarken.AdjustConversionAfterEndpointChange(0, currentAlphaOn, 0, ScreenDarken.AlphaOn);
				}
				// The darken object is activated even when turning off, so the fade-out lerp can
				// run. The completion callback clears itself and deactivates the object only after
				// the lerp to off finishes.
				ScreenDarken.gameObject.SetActive(true);
				ScreenDarken.ClearOnLerpComplete();
				ScreenDarken.SetIsOnWithComplete(darken, (s, a) =>
				{
					ScreenDarken.ClearOnLerpComplete();
					if(!darken)
					{
						ScreenDarken.gameObject.SetActive(false);
					}
				});
			}
		}

		/// <summary>
		/// Shared by OnPointerClick and Click, so pointer clicks and inspector-wired OnClick raise
		/// the same event.
		/// </summary>
		public void onClick()
		{
			OnPointerClickEvent?.Invoke(this, EventArgs.Empty);
		}

		public static void SetClickEnabled(bool enableClick)
		{
			// Static and a no-op when no instance exists in the scene.
			if(Instance != null)
			{
				if(XDebug.Verify(Instance.Touchable != null))
				{
					Instance.Touchable.gameObject.SetActive(enableClick);
				}
			}
		}

		public void OnPointerClick(PointerEventData eventData)
		{
			onClick();
		}

		public void OnPointerUp(PointerEventData eventData)
		{
			OnPointerUpEvent?.Invoke(this, EventArgs.Empty);
		}

		public void OnPointerDown(PointerEventData eventData)
		{
			OnPointerDownEvent?.Invoke(this, EventArgs.Empty);
		}

		//	For OnClick Event
		public void Click()
		{
			onClick();
		}

		Coroutine setBlurAndDarkenCoroutine;
		private IEnumerator setBlurAndDarken(float delay, float fadeTime, bool blur, bool darken, float darkenAlpha, bool aboveOverlay)
		{
			if(delay > 0)
			{
				yield return new WaitForSeconds(delay);
			}
			if(XDebug.Verify(canvas != null))
			{
				// With aboveOverlay, the canvas moves to the AboveOverlay layer, the OverlayCamera
				// and sorting order 10000. Otherwise it returns to the UI layer, the cached
				// camera, the FullScreenOverlay sorting layer and order 0.
				canvas.gameObject.layer = aboveOverlay ? Layers.AboveOverlay : Layers.UI;
				canvas.worldCamera = aboveOverlay ? SceneSingleton<OverlayCamera>.Instance.Camera : canvasCamera;
				canvas.sortingLayerID = aboveOverlay ? SortingLayers.AboveOverlay : SortingLayers.FullScreenOverlay;
				canvas.sortingOrder = aboveOverlay ? 10000 : 0;
			}
			
			if( BlurAnimator != null )
			{
				BlurAnimator.IsOn = blur;
			}
			
			if(ScreenDarken != null)
			{
				if(darken)
				{
					ScreenDarken.AlphaAffected = true;
					ScreenDarken.TransitionSec = fadeTime;
					float currentAlphaOn = ScreenDarken.AlphaOn;
					ScreenDarken.AlphaOff = 0;
					ScreenDarken.AlphaOn = darkenAlpha;
					ScreenDarken.AdjustConversionAfterEndpointChange(0, currentAlphaOn, 0, ScreenDarken.AlphaOn);
				}
				ScreenDarken.gameObject.SetActive(true);
				ScreenDarken.ClearOnLerpComplete();
				ScreenDarken.SetIsOnWithComplete(darken, (s, a) =>
				{
					ScreenDarken.ClearOnLerpComplete();
					if(!darken)
					{
						ScreenDarken.gameObject.SetActive(false);
					}
				});
			}
		}

		public void SetBlurAndDarken(float delay, float fadeTime, bool blur, bool darken, float darkenAlpha, bool aboveOverlay = false)
		{
			this.SafeStartSingleCoroutine(ref setBlurAndDarkenCoroutine, setBlurAndDarken(delay, fadeTime, blur, darken, darkenAlpha, aboveOverlay));
		}

		public bool IsFadedOut()
		{
			// A fade still in progress counts as not faded out, because the lerp must be complete
			// and the darken object on and active.
			return ScreenDarken != null && ScreenDarken.gameObject.activeInHierarchy && ScreenDarken.IsOn && ScreenDarken.IsLerpComplete;
		}

		public void FadeOutScene(Action action)
		{
			float delay = 0;
			if(!IsFadedOut())
			{
				// Fades only when not already faded: blur on, alpha 1, above the overlay. The
				// action waits for the fade time, or runs after a zero delay if already faded.
				SetBlurAndDarken(0, GameDatabase.UiData.SceneFadeOutTime, true, true, 1, true);
				delay = GameDatabase.UiData.SceneFadeOutTime;
			}
			if(action != null)
			{
				this.DoAfterDelay(delay, action);
			}
		}

		public void FadeInScene()
		{
			FadeIn(GameDatabase.UiData.SceneFadeInDelay, GameDatabase.UiData.SceneFadeInTime, 1, 0, true);
		}

		public void FadeIn(float delay, float darkenTime, float initialDarkenAlpha, float endDarkenAlpha, bool aboveOverlay)
		{
			this.SafeStartSingleCoroutine(ref setBlurAndDarkenCoroutine, fadeIn(delay, darkenTime, initialDarkenAlpha, endDarkenAlpha, aboveOverlay));
		}
		/// <summary>
		/// Reuses the darken endpoints: AlphaOn holds the starting alpha and AlphaOff the final
		/// one. It snaps fully on, waits, then lerps off and deactivates. FadeInScene passes 1 and
		/// 0, going from black to clear. Equal alphas change only the sorting layer.
		/// </summary>
		public IEnumerator fadeIn(float delay, float darkenTime, float initialDarkenAlpha, float endDarkenAlpha, bool aboveOverlay)
		{
			if(XDebug.Verify(canvas != null))
			{
				canvas.sortingLayerID = aboveOverlay ? SortingLayers.AboveOverlay : SortingLayers.FullScreenOverlay;
			}

			if(ScreenDarken != null && initialDarkenAlpha != endDarkenAlpha)
			{
				ScreenDarken.gameObject.SetActive(true);
				ScreenDarken.AlphaOn = initialDarkenAlpha;
				ScreenDarken.AlphaOff = endDarkenAlpha;
				ScreenDarken.SnapTo(1);

				if(delay > 0)
				{
					yield return new WaitForSeconds(delay);
				}

				ScreenDarken.TransitionSec = darkenTime;
				ScreenDarken.ClearOnLerpComplete();
				ScreenDarken.SetIsOnWithComplete(false, (s, a) =>
				{
					ScreenDarken.ClearOnLerpComplete();
					ScreenDarken.gameObject.SetActive(false);
				});
			}
		}
	}
}
