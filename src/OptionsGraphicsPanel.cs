/*
 * Builds the graphics options screen from three parts: a resolution list drawn from the display's
 * supported modes plus the current window, a windowed switch, and toggles that write straight into
 * QualitySettingsManager. init runs once at Start and wires the controls, while Show rebuilds the
 * resolution list each time the panel opens. A resolution change goes through two dialogs: first a
 * confirmation, then applyResolutionChange sets the mode and asks the player to keep it, restoring
 * the previous mode on No. The resolutionChanged and windowedChanged flags are reset on each
 * rebuild and decide whether the apply button is enabled.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using UnityEngine;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine.UI;

namespace BrisaTec.Ccg {
	public partial class OptionsGraphicsPanel : XPanel {
		public RectTransform ResolutionPanel;
		public Dropdown ResolutionDropdown;
		public ProxyButton ResolutionApplyButton;

		public ProxyToggle WindowedToggle;

		public ProxyToggle AntiAliasingToggle;
		public ProxyToggle AnisotropicToggle;
		public ProxyToggle ShadowsEnabledToggle;
		public ProxyToggle ShadowQualityToggle;
		public ProxyToggle SoftParticlesToggle;
		public ProxyToggle HighDefinitionToggle;

		public ProxyToggle ShowFPSToggle;
		public ProxyToggle ThrottleFramerateToggle;

		public ScrollRect OptionsScroll;

		/// <summary>
		/// Sorted by width then height, largest first, with no duplicate sizes; dropdown indices
		/// map one to one onto this list.
		/// </summary>
		private List<structResolution> resolutions = new List<structResolution>();
		/// <summary>
		/// Set when the player picks another dropdown entry; cleared only by populateResolutions.
		/// </summary>
		private bool resolutionChanged = false;
		/// <summary>
		/// True only while the windowed toggle differs from the current screen mode.
		/// </summary>
		private bool windowedChanged = false;

		/// <summary>
		/// Called only from GetWindowBorders, after a Windows platform check, since this library
		/// exists only there.
		/// </summary>
		[DllImport("UxTheme.dll")]
		private static extern int GetThemeSysSize(IntPtr htheme, int iSizeId);

		// What the window frame adds to the client size: a sizing frame on each side across, the
		// caption and a frame at top and bottom down (zero off Windows).
		private static void GetWindowBorders(out int borderWidth, out int borderHeight) {
			borderWidth = 0;
			borderHeight = 0;
			if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
				return;
			const int SM_CYCAPTION = 4, SM_CXSIZEFRAME = 32, SM_CYSIZEFRAME = 33, SM_CXPADDEDBORDER = 92;
			int padding = GetThemeSysSize(IntPtr.Zero, SM_CXPADDEDBORDER);
			borderWidth = 2 * (GetThemeSysSize(IntPtr.Zero, SM_CXSIZEFRAME) + padding);
			borderHeight = GetThemeSysSize(IntPtr.Zero, SM_CYCAPTION) + 2 * (GetThemeSysSize(IntPtr.Zero, SM_CYSIZEFRAME) + padding);
		}

		protected override void Start() {
			init();
		}

		public override void Show(bool immediate = false) {
			base.Show(immediate);

			populateResolutions();
		}


		/// <summary>
		/// Forces and locks windowed mode when the selected entry cannot be full screen, then
		/// enables apply if either flag is set. An index past the end of the list skips the
		/// windowed check.
		/// </summary>
		private void updateResolutionApplyButton() {
			if (ResolutionDropdown != null) {
				if (ResolutionDropdown.value < resolutions.Count) {
					if (!resolutions[ResolutionDropdown.value].AllowFullScreen) {
						// select windowed
						WindowedToggle.isOn = true;
						WindowedToggle.interactable = false;
					} else {
						WindowedToggle.interactable = true;
					}
				}
			}

			ProxyButton.VerifySetButtonInteractable(ResolutionApplyButton, resolutionChanged || windowedChanged);
		}

		private void populateResolutions() {
			// Cleared first so a freshly shown panel starts with apply disabled; the early return
			// below still leaves them cleared.
			resolutionChanged = false;
			windowedChanged = false;

			if (!XDebug.Verify(ResolutionDropdown != null && WindowedToggle != null)) {
				return;
			}

			resolutions.Clear();
			// Insertion into descending order: the scan skips larger entries, stops at the first
			// smaller one, and marks an equal size with -1, so refresh-rate variants of one size
			// are added once. Example: with 1920x1080 and 1280x720 listed, 1600x900 passes index
			// 0, breaks at index 1 and is inserted there. A size smaller than all entries leaves
			// index at Count and is appended.
			foreach (var res in Screen.resolutions) {
				var index = 0;
				for (index = 0; index < resolutions.Count; ++index) {
					if (resolutions[index].Width > res.width) {
						continue;
					}
					if (resolutions[index].Width < res.width) {
						break;
					}

					if (resolutions[index].Height > res.height) {
						continue;
					}
					if (resolutions[index].Height < res.height) {
						break;
					}

					index = -1;
					break;
				}

				if (index >= 0) {
					resolutions.Insert(index, new structResolution(res.width, res.height, true));
				}
			}

			// Drops entries narrower than 640 unless they equal the current screen size; the loop
			// stops before index 0, so the largest mode is kept even if narrow.
			for (int i = resolutions.Count - 1; i > 0; --i) {
				if (resolutions[i].Width >= 640) {
					continue;
				}
				if (resolutions[i].Width == Screen.width && resolutions[i].Height == Screen.height) {
					continue;
				}

				resolutions.RemoveAt(i);
			}

			int width = Screen.width;
			int height = Screen.height;
			bool fullscreen = Screen.fullScreen;

			// A windowed screen reports its client area, so the frame is added back to compare it
			// with list entries, but only on an axis still smaller than the display;
			// applyResolutionChange reverses this. Example: with a 1920x1080 display and borders
			// of 16 and 39, a 1904x1041 window becomes 1920x1080 and matches that entry.
			if (!fullscreen) {
				int borderWidth;
				int borderHeight;
				GetWindowBorders(out borderWidth, out borderHeight);

				if (width < Screen.currentResolution.width) {
					width += borderWidth;
				}
				if (height < Screen.currentResolution.height) {
					height += borderHeight;
				}
			}

			bool foundResolution = false;
			foreach (var res in resolutions) {
				if (res.Width == width && res.Height == height) {
					foundResolution = true;
					break;
				}
			}
			// A current size missing from the list is put first; when windowed it gets
			// AllowFullScreen false, so selecting it forces the windowed toggle on.
			if (!foundResolution) {
				resolutions.Insert(0, new structResolution(width, height, fullscreen));
			}

			ResolutionDropdown.ClearOptions();
			List<Dropdown.OptionData> options = new List<Dropdown.OptionData>();
			for (int i = 0; i < resolutions.Count; ++i) {
				options.AddOption(Localization.GetFormatted("ResolutionFmt", resolutions[i].Width, resolutions[i].Height));
			}
			ResolutionDropdown.AddOptions(options);

			// The selection is found by the same formatted text as the options, built here from
			// the unadjusted screen size.
			ResolutionDropdown.SetValue(Localization.GetFormatted("ResolutionFmt", Screen.width, Screen.height));
			WindowedToggle.isOn = !Screen.fullScreen;

			updateResolutionApplyButton();
		}

		/// <summary>
		/// Windowed requests at or above the display size lose the frame so the whole window fits;
		/// in the example above 1920x1080 becomes 1904x1041. The adjusted width and height are what
		/// the Yes handler saves, and the mode captured first is what No restores.
		/// </summary>
		private void applyResolutionChange(int width, int height, bool fullscreen) {
			int prevWidth = Screen.width;
			int prevHeight = Screen.height;
			bool prevFullscreen = Screen.fullScreen;

			if (!fullscreen) {
				int borderWidth;
				int borderHeight;
				GetWindowBorders(out borderWidth, out borderHeight);

				if (width >= Screen.currentResolution.width) {
					width -= borderWidth;
				}
				if (height >= Screen.currentResolution.height) {
					height -= borderHeight;
				}
			}

			// Set before the mode switch and cleared by either answer, so the key stays only if
			// neither handler runs.
			PlayerPrefs.SetInt("ResolutionPending", 1);

			Screen.SetResolution(width, height, fullscreen);

			GameDialog.Show(Localization.Get("AcceptResolutionPrompt"), Localization.Get("Yes"), (int tok) => {
				PlayerPrefs.SetString("Resolution", String.Format("{0},{1}", width, height));
				PlayerPrefs.SetInt("FullScreen", fullscreen ? 1 : 0);

				PlayerPrefs.DeleteKey("ResolutionPending");
				GameDialog.Hide(tok);
				Show(false);
			}, Localization.Get("No"), (int tok) => {
				Screen.SetResolution(prevWidth, prevHeight, prevFullscreen);
				PlayerPrefs.DeleteKey("ResolutionPending");
				GameDialog.Hide(tok);
				Show(false);
			}, -1f, 10f);

			// Hide panel until accept dialog is responded to, in case prompt is offscreen.
			Hide(false);
		}

		/// <summary>
		/// Does nothing unless the chosen entry differs from the current size or windowed state.
		/// Resolution only carries width and height into the dialog callback, and full screen is
		/// read from the toggle when Yes is pressed.
		/// </summary>
		private void onApplyResolutionChange() {
			if (!resolutionChanged && !windowedChanged) {
				return;
			}

			bool apply = false;
			var newResolution = new Resolution();
			if (resolutions != null && ResolutionDropdown.value >= 0 && ResolutionDropdown.value < resolutions.Count) {
				structResolution resolution = resolutions[ResolutionDropdown.value];
				if (resolution.Width != Screen.width || resolution.Height != Screen.height || WindowedToggle.isOn != !Screen.fullScreen) {
					newResolution.width = resolution.Width;
					newResolution.height = resolution.Height;
					apply = true;
				}
			}

			if (apply) {
				GameDialog.Show(Localization.Get("ChangeResolutionPrompt"), Localization.Get("Yes"), (int tok) => {
					GameDialog.Hide(tok);
					applyResolutionChange(newResolution.width, newResolution.height, !WindowedToggle.isOn);
				}, Localization.Get("No"), (int tok) => {
					GameDialog.Hide(tok);
					Show(false);
				}, -1f, 0f);

				// Hide panel until change dialog is responded to, in case prompt is offscreen.
				Hide(false);
			}
		}

		/// <summary>
		/// Runs once from Start: fills the list before adding listeners, then sets each quality
		/// toggle from QualitySettingsManager.
		/// </summary>
		private void init() {
			populateResolutions();

			if (XDebug.Verify(ResolutionDropdown != null)) {
				ResolutionDropdown.onValueChanged.AddListener((int val) => {
					resolutionChanged = true;
					updateResolutionApplyButton();
				});

				// The dropdown's popup list has its own Canvas; giving it the parent canvas's
				// layer and sorting layer keeps it drawn with the panel.
				var canvas = ResolutionDropdown.template.GetComponent<Canvas>();
				if (XDebug.Verify(canvas != null)) {
					var parent = GetComponentInParent<Canvas>();
					if (XDebug.Verify(parent != null)) {
						canvas.gameObject.layer = parent.gameObject.layer;
						canvas.sortingLayerID = parent.sortingLayerID;
					}
				}
			}

			if (XDebug.Verify(WindowedToggle != null)) {
				WindowedToggle.SetValueChanged((bool val) => {
					// Compares with the actual mode, so toggling back to it clears the flag
					// instead of leaving apply enabled.
					windowedChanged = WindowedToggle.isOn != !Screen.fullScreen;
					updateResolutionApplyButton();
				});
			}

			ProxyButton.VerifySetButtonClickHandler(ResolutionApplyButton, onApplyResolutionChange);

			if (XDebug.Verify(AntiAliasingToggle != null)) {
				AntiAliasingToggle.SetValueChanged((bool value) => {
					onGraphicsAntiAliasingChanged(value);
				});
				AntiAliasingToggle.isOn = QualitySettingsManager.Instance.AntiAliasLevel == AntiAliasLevelT.MSAAx4;
				AntiAliasingToggle.interactable = true;
			}

			if (XDebug.Verify(AnisotropicToggle != null)) {
				AnisotropicToggle.SetValueChanged((bool value) => {
					onGraphicsAnisotropicChanged(value);
				});
				AnisotropicToggle.isOn = QualitySettingsManager.Instance.AnisoLevel == AnisoLevelT.ForceOn;
				AnisotropicToggle.interactable = true;
			}

			if (XDebug.Verify(ShadowsEnabledToggle != null)) {
				ShadowsEnabledToggle.isOn = QualitySettingsManager.Instance.ShadowQuality != ShadowQualityT.Disabled;
				ShadowsEnabledToggle.interactable = true;
				ShadowsEnabledToggle.SetValueChanged((bool value) => {
					onGraphicsShadowEnabledChanged(value);
				});
			}

			if (XDebug.Verify(ShadowQualityToggle != null)) {
				ShadowQualityToggle.isOn = QualitySettingsManager.Instance.ShadowQuality == ShadowQualityT.High;

				// Shadow quality can only change while shadows are on;
				// onGraphicsShadowEnabledChanged keeps this in step.
				ShadowQualityToggle.interactable = QualitySettingsManager.Instance.ShadowQuality != ShadowQualityT.Disabled;
				ShadowQualityToggle.SetValueChanged((bool value) => {
					onGraphicsShadowQualityChanged(value);
				});
			}

			if (XDebug.Verify(SoftParticlesToggle != null)) {
				SoftParticlesToggle.SetValueChanged((bool value) => {
					onGraphicsSoftParticlesChanged(value);
				});
				SoftParticlesToggle.isOn = QualitySettingsManager.Instance.SoftParticles;
				SoftParticlesToggle.interactable = true;
			}

			if (XDebug.Verify(HighDefinitionToggle != null)) {
				HighDefinitionToggle.SetValueChanged((bool value) => {
					onGraphicsHighDefinitionChanged(value);
				});
				HighDefinitionToggle.isOn = QualitySettingsManager.Instance.DpiLevel == DpiLevelT.High;
				// Hidden entirely when the native resolution is already at standard DPI.
				var useToggle = !QualitySettingsManager.IsNativeResolutionAtStandardDpi();
				HighDefinitionToggle.interactable = useToggle;
				HighDefinitionToggle.gameObject.SetActive(useToggle);
			}

			if (XDebug.Verify(ShowFPSToggle != null)) {
				ShowFPSToggle.SetValueChanged((bool value) => {
					onGraphicsShowFPSChanged(value);
				});
				// Off when no PerformanceTracker exists, and onGraphicsShowFPSChanged then does
				// nothing.
				ShowFPSToggle.isOn = PerformanceTracker.IsInstantiated ? PerformanceTracker.Instance.IsVisible() : false;
				ShowFPSToggle.interactable = true;
				ShowFPSToggle.gameObject.SetActive(true);
			}

			if (XDebug.Verify(ThrottleFramerateToggle != null)) {
				// Hidden, and no handler is attached.
				ThrottleFramerateToggle.gameObject.SetActive(false);
			}
		}

		private void onGraphicsAntiAliasingChanged(bool value) {
			QualitySettingsManager.Instance.AntiAliasLevel = value ? AntiAliasLevelT.MSAAx4 : AntiAliasLevelT.Disabled;
		}

		private void onGraphicsAnisotropicChanged(bool value) {
			QualitySettingsManager.Instance.AnisoLevel = value ? AnisoLevelT.ForceOn : AnisoLevelT.Disabled;
		}

		/// <summary>
		/// Turning shadows on starts at Low whatever the quality toggle shows; turning them off
		/// unchecks and locks the quality toggle. GameController is told only if one exists.
		/// </summary>
		private void onGraphicsShadowEnabledChanged(bool value) {
			if (ShadowQualityToggle.isOn && !value) {
				ShadowQualityToggle.isOn = false;
			}
			ShadowQualityToggle.interactable = value;

			if (value) {
				QualitySettingsManager.Instance.ShadowQuality = ShadowQualityT.Low;
			} else {
				QualitySettingsManager.Instance.ShadowQuality = ShadowQualityT.Disabled;
			}

			if (GameController.IsInstantiated) {
				GameController.Instance.ChangedShadowQuality();
			}
		}

		void onGraphicsShadowQualityChanged(bool value) {
			// On maps to High and off to Low; disabling shadows goes through the enabled toggle
			// instead.
			QualitySettingsManager.Instance.ShadowQuality = value ? ShadowQualityT.High : ShadowQualityT.Low;

			if (GameController.IsInstantiated) {
				GameController.Instance.ChangedShadowQuality();
			}
		}

		void onGraphicsSoftParticlesChanged(bool value) {
			QualitySettingsManager.Instance.SoftParticles = value;
		}

		void onGraphicsHighDefinitionChanged(bool value) {
			if (XDebug.Verify(HighDefinitionToggle != null)) {
				// Reads the toggle's state rather than the value argument.
				QualitySettingsManager.Instance.DpiLevel = HighDefinitionToggle.isOn ? DpiLevelT.High : DpiLevelT.Standard;
			}
		}

		void onGraphicsShowFPSChanged(bool value) {
			if (XDebug.Verify(ShowFPSToggle != null) && PerformanceTracker.IsInstantiated) {
				PerformanceTracker.Instance.SetVisible(value);
			}
		}

		/// <summary>
		/// Stores the window size only while windowed and the saved FullScreen is 0, which also
		/// holds when that key was never set, since GetInt defaults to 0. The size saved is the
		/// client area, matching what the accept handler saves.
		/// </summary>
		public static void SaveResolutionOnQuit() {
			if (!Screen.fullScreen && PlayerPrefs.GetInt("FullScreen") == 0) {
				PlayerPrefs.SetString("Resolution", String.Format("{0},{1}", Screen.width, Screen.height));
			}
		}

		/// <summary>
		/// AllowFullScreen is true for every mode taken from Screen.resolutions and false only for
		/// an inserted windowed size.
		/// </summary>
		private struct structResolution {
			public int Width;
			public int Height;
			public bool AllowFullScreen;

			public structResolution(int width, int height, bool allowFullScreen) {
				Width = width;
				Height = height;
				AllowFullScreen = allowFullScreen;
			}
		}
	}

}
