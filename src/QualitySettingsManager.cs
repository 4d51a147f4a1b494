/*
 * Holds the player's graphics options (anti-aliasing, anisotropic filtering, shadows, soft
 * particles and DPI level), saves each to PlayerPrefs when it is set, and pushes them into Unity's
 * QualitySettings and cameras. Init loads the saved values once, checking each against its enum,
 * then applies them. Start calls Init and then launches a coroutine that tracks window focus.
 * Update re-applies the settings every frame and raises QualitySettingsChangedEvent only when an
 * engine value actually differed. While the window is unfocused or minimized, the focus coroutine
 * slows the frame loop with thread sleeps.
 */
using System.Collections;
using System.Threading;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class QualitySettingsManager : GlobalSingleton<QualitySettingsManager>
    {
        /// <summary>
        /// Init overwrites these with the engine's current vSync count and target frame rate.
        /// </summary>
        private int defaultVSyncCount = 1;
        private int defaultTargetFrameRate = -1;

        private const AntiAliasLevelT defaultAntiAliasLevel = AntiAliasLevelT.Disabled;
        private const AnisoLevelT defaultAnisoLevel = AnisoLevelT.ForceOn;
        private const ShadowQualityT defaultShadowQuality = ShadowQualityT.High;
        private const bool defaultSoftParticles = false;

        /// <summary>
        /// The setter only stores and saves the value; the engine sees it on the next Update, when
        /// applyQualitySettings compares and writes it.
        /// </summary>
        public AntiAliasLevelT AntiAliasLevel
        {
            get => antiAliasLevel;
            set
            {
                antiAliasLevel = value;
                PlayerPrefs.SetInt("AntiAliasLevel", (int)antiAliasLevel);
            }
        }

        public AnisoLevelT AnisoLevel
        {
            get => anisoLevel;
            set
            {
                anisoLevel = value;
                PlayerPrefs.SetInt("AnisoLevel", (int)anisoLevel);
            }
        }

        public ShadowQualityT ShadowQuality
        {
            get => shadowQuality;
            set
            {
                shadowQuality = value;
                PlayerPrefs.SetInt("ShadowQuality", (int)shadowQuality);
            }
        }

        public bool SoftParticles
        {
            get => softParticles;
            set
            {
                softParticles = value;
                PlayerPrefs.SetInt("SoftParticles", softParticles ? 1 : 0);
            }
        }

        public DpiLevelT DpiLevel
        {
            get => dpiLevel;
            set
            {
                dpiLevel = value;
                PlayerPrefs.SetInt("DpiLevel", (int)dpiLevel);
            }
        }
        
        const int UnfocusedTargetFrameRate = 60;
        /// <summary>
        /// XTime.Milliseconds timestamp of the last throttled unfocused frame, used to size the
        /// next sleep.
        /// </summary>
        long lastRenderFrame;
        ApplicationFocusState appFocusState;

        AntiAliasLevelT antiAliasLevel;
        AnisoLevelT anisoLevel;
        ShadowQualityT shadowQuality;
        bool softParticles;
        DpiLevelT dpiLevel;

        bool initialized;

        Camera[] cameraArray;

        public static bool IsNativeResolutionAtStandardDpi()
        {
            return true;
        }

        public static DpiLevelT GetDefaultDpiLevel()
        {
            return DpiLevelT.High;
        }

        public void Init()
        {
            // The guard makes Init idempotent, so Start can call it even if another caller already
            // has.
            if (initialized)
            {
                return;
            }

            initialized = true;

            var antiAliasLevelInt = PlayerPrefs.GetInt("AntiAliasLevel", 0);
            // A stored integer outside the enum is ignored and the field keeps its zero value. The
            // same rule applies to each setting below.
            if (System.Enum.IsDefined(typeof(AntiAliasLevelT), antiAliasLevelInt))
                antiAliasLevel = (AntiAliasLevelT)antiAliasLevelInt;

            var anisoLevelInt = PlayerPrefs.GetInt("AnisoLevel", 2);
            if (System.Enum.IsDefined(typeof(AnisoLevelT), anisoLevelInt))
                anisoLevel = (AnisoLevelT)anisoLevelInt;

            var shadowQualityInt = PlayerPrefs.GetInt("ShadowQuality", 2);
            if (System.Enum.IsDefined(typeof(ShadowQualityT), shadowQualityInt))
                shadowQuality = (ShadowQualityT)shadowQualityInt;

            var dpiLevelInt = PlayerPrefs.GetInt("DpiLevel", (int)GetDefaultDpiLevel());
            if (System.Enum.IsDefined(typeof(DpiLevelT), dpiLevelInt))
                dpiLevel = (DpiLevelT)dpiLevelInt;

            softParticles = 0 != PlayerPrefs.GetInt("SoftParticles", 0);
            
            // These are captured after the prefs are read but before applyQualitySettings changes
            // anything.
            defaultVSyncCount = QualitySettings.vSyncCount;
            defaultTargetFrameRate = Application.targetFrameRate;

            applyQualitySettings();
        }

        public void Start()
        {
            Init();
            StartCoroutine(updateApplicationFocusState());
        }

        public void Update()
        {
            // applyQualitySettings runs every frame, so a setter's change takes effect within one
            // frame. The event fires only on frames where a QualitySettings value or a camera's
            // depth mode was actually rewritten.
            if (applyQualitySettings())
            {
                QualitySettingsChangedEvent?.Invoke();
            }
        }

        public bool applyQualitySettings()
        {
            bool changed = false;

            int msaaQualityLevel;
            // Any level other than MSAAx2 or MSAAx4 maps to 0, which turns MSAA off.
            switch (AntiAliasLevel)
            {
                case AntiAliasLevelT.MSAAx2:
                    msaaQualityLevel = 2;
                    break;
                case AntiAliasLevelT.MSAAx4:
                    msaaQualityLevel = 4;
                    break;
                default:
                    msaaQualityLevel = 0;
                    break;
            }
            // Each value is written only when it differs, so changed reports real changes and
            // unchanged frames cost only comparisons.
            if (QualitySettings.antiAliasing != msaaQualityLevel)
            {
                QualitySettings.antiAliasing = msaaQualityLevel;
                changed = true;
            }

            AnisotropicFiltering anisoFilteringLevel;
            switch (AnisoLevel)
            {
                case AnisoLevelT.PerTexture:
                    anisoFilteringLevel = AnisotropicFiltering.Enable;
                    break;
                case AnisoLevelT.ForceOn:
                    anisoFilteringLevel = AnisotropicFiltering.ForceEnable;
                    break;
                default:
                    anisoFilteringLevel = AnisotropicFiltering.Disable;
                    break;
            }
            if (QualitySettings.anisotropicFiltering != anisoFilteringLevel)
            {
                QualitySettings.anisotropicFiltering = anisoFilteringLevel;
                changed = true;
            }

            ShadowQuality unityShadowQuality;
            // Low, and any unlisted value, falls through to hard shadows only.
            switch (shadowQuality)
            {
                case ShadowQualityT.High:     unityShadowQuality = UnityEngine.ShadowQuality.All; break;
                case ShadowQualityT.Disabled: unityShadowQuality = UnityEngine.ShadowQuality.Disable; break;
                case ShadowQualityT.Low:
                default:                      unityShadowQuality = UnityEngine.ShadowQuality.HardOnly; break;
            }
            if (QualitySettings.shadows != unityShadowQuality)
            {
                QualitySettings.shadows = unityShadowQuality;
                changed = true;
            }

            // Only High gets high shadow resolution; Low and Disabled both get Medium.
            ShadowResolution shadowRes = shadowQuality == ShadowQualityT.High ? 
                ShadowResolution.High : ShadowResolution.Medium;
            if (QualitySettings.shadowResolution != shadowRes)
            {
                QualitySettings.shadowResolution = shadowRes;
                changed = true;
            }

            if (QualitySettings.softParticles != SoftParticles)
            {
                QualitySettings.softParticles = SoftParticles;
                changed = true;
            }

            // Soft particles need scene depth, so every camera gets a depth texture when they are
            // on and none when they are off.
            DepthTextureMode depthTextureMode = SoftParticles ? DepthTextureMode.Depth : DepthTextureMode.None;

            var allCamCount = Camera.allCamerasCount;
            // The buffer grows only when there are more cameras than slots and is never shrunk.
            // With 3 cameras and then 2, the length stays 3 and the loop visits only the first 2,
            // bounded by allCamCount.
            if (cameraArray == null || allCamCount > cameraArray.Length)
            {
                cameraArray = new Camera[allCamCount];
            }
    
            // Filling a reused array avoids allocating a new camera list every frame.
            Camera.GetAllCameras(cameraArray);

            for (int i = 0; i < allCamCount; ++i)
            {
                Camera camera = cameraArray[i];
                if (camera.depthTextureMode != depthTextureMode)
                {
                    camera.depthTextureMode = depthTextureMode;
                    changed = true;
                }
            }

            return changed;
        }

        public event System.Action QualitySettingsChangedEvent;

        public ApplicationFocusState ApplicationFocusState
        {
            get => appFocusState;
            set
            {
                // Writes before Init are dropped, so the state keeps its default until
                // initialization.
                if (initialized && appFocusState != value)
                {
                    appFocusState = value;
                }
            }
        }

        IEnumerator updateApplicationFocusState()
        {
            while (true)
            {
                // Each pass runs once per frame, after rendering has finished.
                yield return new WaitForEndOfFrame();

                if (Windows.IsMinimized())
                {
                    ApplicationFocusState = ApplicationFocusState.Minimized;
                }
                else
                {
                    ApplicationFocusState = Application.isFocused ? ApplicationFocusState.Focused : ApplicationFocusState.Unfocused;
                }

                switch (appFocusState)
                {
                    case ApplicationFocusState.Unfocused:
                    {
                        // This pads each unfocused frame to about 50 ms since the last one,
                        // roughly 20 fps. For example, after 30 ms it sleeps 20 ms, and after 70
                        // ms it sleeps 0. Thread.Sleep blocks the main thread.
                        long now = XTime.Milliseconds;
                        long stallMilliseconds = (now - lastRenderFrame);
                        Thread.Sleep((int)XMath.Max(50 - stallMilliseconds, 0L));
                        // The timestamp is taken after the sleep, so the next stall is measured
                        // from the end of this frame.
                        lastRenderFrame = XTime.Milliseconds;
                        break;
                    }
                    case ApplicationFocusState.Minimized:
                        // A minimized window sleeps a fixed 250 ms per frame, capping it near 4
                        // frames per second. lastRenderFrame is not updated here, so the first
                        // unfocused frame afterwards sees a large stall and does not sleep.
                        Thread.Sleep(250);
                        break;
                    default:
                        break;
                }
            }
        }

    }
}
